// The host's part of FUNKIN' IS FUEL: plays ULTRAKILL and BepInEx around the mod with the stand-ins. Builds the
// stand-in level, installs the PluginConfigurator stand-in, loads the plug-in, then runs 60 frames a second and takes
// one command a line from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using BepInEx.Bootstrap;
using PluginConfig.API;
using RapBattle;
using UnityEngine;

static class Program
{
    /// <summary>
    /// Seconds per simulation step; Host.Step always gets this, whatever real time passed between
    /// iterations.
    /// </summary>
    const float Frame = 1f / 60f;

    static void Main(string[] args)
    {
        StandInLevel.Build("Level 0-1");
        PluginConfigurator.Install();
        Chainloader.Load(typeof(RapBattlePlugin));
        // With an argument, the plug-in's Songs/FunkinFolder setting is replaced before the first
        // frame; the indexer throws if the plug-in bound no such entry while loading.
        if (args.Length > 0) Chainloader.PluginInfos[RapBattlePlugin.Guid].Instance.Config["Songs", "FunkinFolder"].BoxedValue = args[0];

        var lines = new BlockingCollection<string>();
        // Console input is read on a background thread so a blocking ReadLine never stalls frames;
        // end of input marks the queue complete, and the loop quits once it is drained.
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        long frames = 0;
        KeyCode release = KeyCode.None;
        while (true)
        {
            // A key command leaves its key pending here, so it is released on the next iteration
            // instead of taking a line: it is held for one Step and released before the following
            // one.
            if (release != KeyCode.None) { Host.Release(release); release = KeyCode.None; }
            else if (lines.TryTake(out string line))
            {
                // A malformed command, such as one with a missing word or a bad number, is
                // reported and the loop goes on.
                try { if (!Run(line.Trim(), ref release)) return; }
                catch (Exception e) { Console.WriteLine("[Host] " + line + ": " + e.Message); }
            }
            else if (lines.IsCompleted) return;
            Steamworks.SteamClient.RunCallbacks();
            Host.Step(Frame);
            frames++;
            // Targets absolute time so delays don't pile up: after 3 frames the target is 50 ms,
            // so at 40 ms elapsed it sleeps 10; when behind, it skips sleeping and catches up.
            int wait = (int)(frames * Frame * 1000 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
    }

    // One command; false to quit.
    static bool Run(string line, ref KeyCode release)
    {
        // At most three words, so the last keeps its spaces: 'type 2 hello world' gives 2 and
        // 'hello world'.
        string[] w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        string rest = line.Substring(w[0].Length).Trim();
        float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
        switch (w[0])
        {
            case "key": release = Key(w[1]); Host.Press(release); break;
            case "down": Host.Press(Key(w[1])); break;
            case "up": Host.Release(Key(w[1])); break;
            case "mouse": Host.MouseTo(F(w[1]), F(w[2])); break;
            case "click":
                int n = 1;
                int space = rest.LastIndexOf(' ');
                // A trailing number picks the nth match: 'click Start Game 2' clicks the second
                // 'Start Game'; without one, n stays 1.
                if (space > 0 && int.TryParse(rest.Substring(space + 1), out int nth)) { n = nth; rest = rest.Substring(0, space); }
                Host.Click(rest, n);
                break;
            case "type": Host.Type(int.Parse(w[1]), w.Length > 2 ? w[2] : ""); break;
            case "slide": Host.Slide(int.Parse(w[1]), F(w[2])); break;
            case "screen": Console.WriteLine("--- screen ---\n" + Host.ScreenText + "\n--------------"); break;
            case "turn": NewMovement.Instance.transform.Rotate(Vector3.up, F(w[1]), Space.World); break;
            case "respawn": NewMovement.Instance.Respawn(); break;
            case "pause": OptionsManager.Instance.Pause(); break;
            case "unpause": OptionsManager.Instance.UnPause(); break;
            case "level": StandInLevel.Build(rest); break;
            case "lobby": Steamworks.SteamMatchmaking.JoinLobby(ulong.Parse(w[1])); break;
            case "set": if (!PluginConfigurator.Change(w[1], w.Length > 2 ? w[2] : "")) Console.WriteLine("[Host] no setting " + w[1]); break;
            case "quit": return false;
            default: Console.WriteLine("[Host] unknown command: " + line); break;
        }
        return true;
    }
}
