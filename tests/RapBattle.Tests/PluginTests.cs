/*
 * Checks the plug-in as the game sees it. Loading writes the config file, applies the Harmony
 * patches and scans the songs. A new level hands the player a mic, and throwing it at a living
 * enemy starts a battle. While a battle runs, the plug-in's hooks on time stops, pausing and
 * respawn take effect. Each test starts its own level with Game.NewLevel and puts back any setting
 * it changes.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace RapBattle.Tests
{
    // The plug-in in the stand-in game: loading, a level start, the mic throw and the game hooks.
    public class PluginTests
    {
        [Fact]
        public void LoadsSettingsPatchesAndTheSongScan()
        {
            Game.NewLevel();
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, RapBattlePlugin.Guid + ".cfg"));
            // Each default is checked as the line it writes in the config file.
            foreach (string line in new[] { "[Songs]", "FunkinFolder = " + Game.Data, "Difficulty = hard", "ThrowKey = M", "MicsPerLevel = 1",
                "BossIntensity = 1", "LeftAlt = LeftArrow", "ParryKey = None", "TimingWindowMs = 150", "BattleFov = 55", "ShareBattles = true" })
                Assert.Contains(line, cfg);
            // Exactly eight methods are patched, and the log reports no failed patch.
            Assert.Equal(8, Harmony.GetAllPatchedMethods().Count());
            Assert.DoesNotContain("Could not patch", Game.Log);
            Assert.Contains("[Info   :FUNKIN' IS FUEL] FUNKIN' IS FUEL 1.0.2 loaded. Throw your mic with M.", Game.Log);
            Assert.Contains("Found 4 FNF charts with audio in " + Game.Data + " (Base game 2, Stand-in Mod 1, deep-mod 1)", Game.Log);
        }

        [Fact]
        public void ALevelStartHandsTheMic()
        {
            int mark = Game.NewLevel();
            Assert.Equal(1, MicController.MicsLeft);
            // The hand-over message shows up after a delay, and 2.6 seconds of game time is enough
            // to see it.
            Game.Seconds(2.6f);
            Assert.Contains("[HUD] YOU'VE BEEN HANDED A MIC\nPress <color=#ff4d6d>[M]</color>", Game.Since(mark));
            Camera cam = CameraController.Instance.cam;
            // The held mic is a child of the camera. It must be active, in front of the camera (z
            // above 0) and inside the screen.
            Transform held = cam.transform.Find("Rap Battle Mic (held)");
            Assert.True(held.gameObject.activeInHierarchy);
            Vector3 onScreen = cam.WorldToScreenPoint(held.position);
            Assert.InRange(onScreen.x, 0f, Screen.width);
            Assert.InRange(onScreen.y, 0f, Screen.height);
            Assert.True(onScreen.z > 0f);
            Assert.Equal("x1\nMIC READY\n[M] THROW   [N] MIC MENU", Host.ScreenText);
        }

        [Fact]
        public void TheThrownMicStartsABattleOrComesBackFromAWall()
        {
            Game.NewLevel();
            // Turned 90 degrees away from the enemy, the mic misses, comes back within 3 seconds
            // and starts no battle.
            NewMovement.Instance.transform.Rotate(Vector3.up, 90f, Space.World);
            Game.Key(KeyCode.M);
            Assert.True(MicController.Thrown);
            Assert.Contains("MIC THROWN", Host.ScreenText);
            Assert.True(Game.Until(() => !MicController.Thrown, 3f));
            Assert.Null(RapBattle.Active);

            // Facing the enemy again, the throw starts a battle within a second and freezes the
            // game.
            NewMovement.Instance.transform.Rotate(Vector3.up, -90f, Space.World);
            int mark = Game.Mark();
            Game.Key(KeyCode.M);
            Assert.True(Game.Until(() => RapBattle.Active != null, 1f));
            Assert.Contains("Rap battle vs FILTH!", Game.Since(mark));
            Assert.Equal(0f, Time.timeScale);
        }

        [Fact]
        public void ADeadEnemyIsPassedOver()
        {
            Game.NewLevel();
            // A killed enemy is not a target, so the mic comes back with no battle.
            Game.Filth.InstaKill();
            Game.Key(KeyCode.M);
            Assert.True(Game.Until(() => !MicController.Thrown, 3f));
            Assert.Null(RapBattle.Active);
        }

        [Fact]
        public void AWinUsesUpAMicUnlessMicsAreUnlimited()
        {
            Game.NewLevel();
            // A win uses up the level's one mic. A throw after that does not happen and only tells
            // the player the mic was dropped.
            MicController.OnBattleOver(true);
            Assert.Equal(0, MicController.MicsLeft);
            int mark = Game.Mark();
            Game.Key(KeyCode.M);
            Assert.False(MicController.Thrown);
            Assert.Contains("[HUD] You dropped your mic. You'll get a new one next level.", Game.Since(mark));
            Game.Seconds(0.1f);
            Assert.StartsWith("x0\nMIC DROPPED", Host.ScreenText);
            // The next level gives the player one mic again.
            Game.NewLevel();
            Assert.Equal(1, MicController.MicsLeft);

            // With MicsPerLevel at 0, a win keeps the mic, the throw still works and the HUD shows
            // x INF.
            RapBattlePlugin.MicsPerLevel.Value = 0;
            try
            {
                Game.NewLevel();
                MicController.OnBattleOver(true);
                Assert.True(MicController.HasMic);
                Game.Key(KeyCode.M);
                Assert.True(MicController.Thrown);
                Assert.StartsWith("x INF", Host.ScreenText);
            }
            finally { RapBattlePlugin.MicsPerLevel.Value = 1; }
        }

        [Fact]
        public void TheGameHooksDuringABattle()
        {
            Game.NewLevel();
            TimeController tc = TimeController.Instance;
            // Outside a battle the game's time stops are its own.
            tc.HitStop(0.1f);
            // Outside a battle, HitStop sets timeScale to 0 until it runs out, and then it is back
            // to 1.
            Assert.Equal(0f, Time.timeScale);
            Game.Seconds(0.2f);
            Assert.Equal(1f, Time.timeScale);

            // Once the battle is playing, HitStop and SlowDown no longer change timeScale, which
            // stays at 0.
            Battle.Play(Battle.Start("warmup"), 100f, false);
            Assert.Contains(RapBattle.Active.GetComponents<AudioSource>(), s => s.isPlaying);
            tc.HitStop(0.1f);
            tc.SlowDown(0.5f);
            Game.Seconds(0.2f);
            Assert.Equal(0f, Time.timeScale);

            // Pausing the game stops the battle's audio. Unpausing resumes it and leaves the level
            // frozen.
            OptionsManager.Instance.Pause();
            Game.Seconds(0.1f);
            Assert.DoesNotContain(RapBattle.Active.GetComponents<AudioSource>(), s => s.isPlaying);
            OptionsManager.Instance.UnPause();
            Game.Seconds(0.1f);
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains(RapBattle.Active.GetComponents<AudioSource>(), s => s.isPlaying);

            int mark = Game.Mark();
            // A checkpoint respawn ends the battle early and hands timeScale back to the game's
            // own value, its timeScale times its modifier.
            NewMovement.Instance.Respawn();
            Assert.Contains("Rap battle ended early: checkpoint restart", Game.Since(mark));
            Game.Seconds(0.1f);
            Assert.Null(RapBattle.Active);
            Assert.Equal(tc.timeScale * tc.timeScaleModifier, Time.timeScale);

            // A level left frozen after the battle is unfrozen by the watchdog.
            Time.timeScale = 0f;
            // About 1.5 seconds later the watchdog has set timeScale back to 1 and logged that it
            // did so.
            Game.Seconds(1.5f);
            Assert.Equal(1f, Time.timeScale);
            Assert.Contains("The level was still frozen after a rap battle/menu closed; unfroze it.", Game.Since(mark));
        }
    }
}
