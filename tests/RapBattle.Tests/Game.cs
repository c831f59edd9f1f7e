using System;
using System.IO;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using PluginConfig.API;
using UnityEngine;

namespace RapBattle.Tests
{
    // The host's part for the tests: the stand-in level with the mod loaded once per run (as the example loads it),
    // a fixed frame step, and everything the mod logs or shows on the HUD.
    internal static class Game
    {
        internal const float Frame = 1f / 60f;
        internal static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        static readonly StringBuilder log = new StringBuilder();
        static int levels;

        sealed class Tee : TextWriter
        {
            readonly TextWriter inner;
            public Tee(TextWriter inner) { this.inner = inner; }
            public override Encoding Encoding => inner.Encoding;
            /// <summary>
            /// Every character written to the console lands in the log; the lock matches the one
            /// Mark and Since read under.
            /// </summary>
            public override void Write(char value) { lock (log) log.Append(value); }
            public override void Write(string value) { lock (log) log.Append(value); }
        }

        static Game()
        {
            // Set before the plug-in loads, so its load messages are in the log too.
            Console.SetOut(new Tee(Console.Out));
            string config = Path.Combine(AppContext.BaseDirectory, "BepInEx");
            // A fresh config folder means every run starts from the default settings that
            // PluginTests checks.
            if (Directory.Exists(config)) Directory.Delete(config, true);
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            StandInLevel.Build("Level 0-0");
            PluginConfigurator.Install();
            Chainloader.Load(typeof(RapBattlePlugin));
            // Set only after the load, because the setting exists once the plug-in is loaded.
            RapBattlePlugin.FunkinPath.Value = Data;
        }

        internal static string Log { get { lock (log) return log.ToString(); } }
        internal static int Mark() { lock (log) return log.Length; }
        internal static string Since(int mark) { lock (log) return log.ToString(mark, log.Length - mark); }

        // A new level, with the song scan done and the player started; returns the log mark before it.
        internal static int NewLevel(string name = null)
        {
            int mark = Mark();
            StandInLevel.Build(name ?? "Level " + ++levels);
            // Waits up to 2000 frames, sleeping 5 ms each, so the song scan can finish off the
            // main thread.
            for (int i = 0; i < 2000 && !SongLibrary.Ready; i++) { Host.Step(Frame); Thread.Sleep(5); }
            Host.Step(Frame);
            return mark;
        }

        /// <summary>
        /// Fixed frame steps, not real time: the game clock moves only as fast as these steps.
        /// </summary>
        internal static void Seconds(float s) { for (int i = 0; i < s / Frame; i++) Host.Step(Frame); }

        internal static void Key(KeyCode key) { Host.Press(key); Host.Step(Frame); Host.Release(key); }

        internal static bool Until(Func<bool> done, float seconds)
        {
            // Done is checked before each step and once more after the last.
            for (int i = 0; i < seconds / Frame; i++) { if (done()) return true; Host.Step(Frame); }
            return done();
        }

        internal static EnemyIdentifier Filth => Array.Find(UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>(), e => e.enemyType == EnemyType.Filth);
    }
}
