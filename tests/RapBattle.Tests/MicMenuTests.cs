/*
 * Tests the mic menu that N opens in a fresh level. Each test drives the menu through Host: it
 * clicks buttons by their label and types into numbered fields. It then checks the screen text,
 * the plug-in's settings and the saved .cfg file. Any setting a test changes is put back in a
 * finally block, so later tests start from the same values.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace RapBattle.Tests
{
    // The mic menu (src/MicMenu.cs), through the stand-in GUI.
    public class MicMenuTests
    {
        /// <summary>
        /// Starts a level and presses N. Every test that calls this relies on the menu opening
        /// outside a battle.
        /// </summary>
        static void Open()
        {
            Game.NewLevel();
            Game.Key(KeyCode.N);
            Assert.NotNull(MicMenu.Active);
        }

        /// <summary>
        /// A frame is stepped after each click, so Host.ScreenText shows the result of the click
        /// before the next assertion.
        /// </summary>
        static void Click(string text) { Host.Click(text); Host.Step(Game.Frame); }

        [Fact]
        public void QueuesASongForTheNextBattle()
        {
            Open();
            // While the menu is open the game is frozen (timeScale 0) and the cursor is unlocked
            // and shown. Closing the menu further down brings timeScale back to 1.
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            Assert.StartsWith("THE MIC\n1 mic left this level   |   4 songs found\nNEXT SONG\nRandom song every battle", Host.ScreenText);
            Assert.Contains("[Echo  (deep-mod)]\n[Overdrive  (Stand-in Mod)]\n[Warmup  (Base game)]\n[Warmup  (Base game, erect)]", Host.ScreenText);
            // Field 1 is the search box. Typing OVER narrows the list to the Overdrive entry, and
            // clicking that entry queues the song.
            Host.Type(1, "OVER");
            Click("Overdrive  (Stand-in Mod)");
            Assert.Contains("Queued: Overdrive  (Stand-in Mod)\n[Back to random]\nSearch\n{field 1: OVER}\n[Overdrive  (Stand-in Mod)]\nThe queued", Host.ScreenText);
            // A search that matches nothing replaces the list with No match.
            Host.Type(1, "nothing like it");
            Host.Step(Game.Frame);
            Assert.Contains("No match.", Host.ScreenText);

            // N closes the menu. A tenth of a second of game time passes before MicMenu.Active is
            // checked.
            Game.Key(KeyCode.N);
            Game.Seconds(0.1f);
            Assert.Null(MicMenu.Active);
            Assert.Equal(1f, Time.timeScale);
            int mark = Game.Mark();
            // The next battle plays the queued song, and SongLibrary.Queued is null again
            // afterwards.
            RapBattle b = Battle.Start();
            Assert.Equal("overdrive", b.Chart.Song.Id);
            Assert.Contains("Now playing: Overdrive [normal]", Game.Since(mark));
            Assert.Null(SongLibrary.Queued);
        }

        [Fact]
        public void CapturesKeysEscBackspaceAndMouseButtons()
        {
            Open();
            try
            {
                // The key buttons are labelled with their current bind, so clicking M puts the
                // throw row into key capture.
                Click("M");
                Assert.Contains("Throw mic\n[press a key...]", Host.ScreenText);
                Game.Key(KeyCode.N);                      // the menu's own key is taken, not a close
                Assert.NotNull(MicMenu.Active);
                Assert.Equal(KeyCode.N, RapBattlePlugin.MicKey.Value);
                Click("N");
                // Escape cancels the capture and leaves the bind as it was.
                Game.Key(KeyCode.Escape);
                Assert.Equal(KeyCode.N, RapBattlePlugin.MicKey.Value);
                Click("N");
                // Mouse buttons can be bound too. KeyCode.Mouse3 is shown as MOUSE 4.
                Game.Key(KeyCode.Mouse3);
                Assert.Equal(KeyCode.Mouse3, RapBattlePlugin.MicKey.Value);
                Assert.Contains("Throw mic\n[MOUSE 4]", Host.ScreenText);

                RapBattlePlugin.ParryKey.Value = KeyCode.P;
                Host.Step(Game.Frame);
                Click("P");
                // Backspace clears the parry bind to KeyCode.None, and the menu then shows it as
                // using the punch bind.
                Game.Key(KeyCode.Backspace);
                Assert.Equal(KeyCode.None, RapBattlePlugin.ParryKey.Value);
                Assert.Contains("Parry\n[your punch bind]", Host.ScreenText);
                // The new bind is written to the config file at once, under the entry name
                // ThrowKey.
                Assert.Contains("ThrowKey = Mouse3", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, RapBattlePlugin.Guid + ".cfg")));
            }
            finally { RapBattlePlugin.MicKey.Value = KeyCode.M; RapBattlePlugin.ParryKey.Value = KeyCode.None; }
        }

        [Fact]
        public void TheFolderFieldTakesTheExePath()
        {
            Open();
            int mark = Game.Mark();
            try
            {
                // Field 2 is the folder field. A quoted path to Funkin.exe is stored as the folder
                // that holds it.
                Host.Type(2, "\"" + Path.Combine(Game.Data, "Funkin.exe") + "\"");
                Click("Use this folder");
                Assert.Equal(Game.Data, RapBattlePlugin.FunkinPath.Value);
            }
            finally { Game.NewLevel(); }
            // mark was taken before the change, so Game.Since(mark) also covers the NewLevel that
            // the finally block runs.
            Assert.Contains("Found 4 FNF charts with audio in " + Game.Data, Game.Since(mark));   // the folder was scanned again
        }

        [Fact]
        public void TogglesAndSlidersWriteTheirSettings()
        {
            Open();
            try
            {
                Click("Downscroll");
                // Slider 1 is set to 6, which becomes AttacksPerMinute.
                Host.Slide(1, 6f);
                // Both is one of the choices for the player character setting.
                Click("Both");
                Assert.True(RapBattlePlugin.Downscroll.Value);
                Assert.Equal(6f, RapBattlePlugin.AttacksPerMinute.Value);
                Assert.Equal("Both", RapBattlePlugin.PlayerCharacter.Value);
                string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, RapBattlePlugin.Guid + ".cfg"));
                Assert.Contains("Downscroll = true", cfg);
                Assert.Contains("AttacksPerMinute = 6", cfg);
                // A toggle that is on is drawn with [x] in front of its label.
                Assert.Contains("[x] Downscroll", Host.ScreenText);
            }
            finally
            {
                // Puts back the values the other tests assume: downscroll off, 3 attacks per
                // minute and the V1 character.
                RapBattlePlugin.Downscroll.Value = false;
                RapBattlePlugin.AttacksPerMinute.Value = 3f;
                RapBattlePlugin.PlayerCharacter.Value = "V1";
            }
        }

        [Fact]
        public void DoesNotOpenDuringABattle()
        {
            Game.NewLevel();
            // While a battle is running, the N key does not open the menu.
            Battle.Start("warmup");
            Game.Key(KeyCode.N);
            Assert.Null(MicMenu.Active);
        }
    }
}
