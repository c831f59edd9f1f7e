/*
 * Checks how the plug-in finds the Friday Night Funkin' folder and indexes its songs. It covers
 * what each song entry holds, variations, path resolution, the home-folder search, the filter
 * settings and random picking. Rescan changes a setting, which starts a scan, then steps frames
 * until SongLibrary.Ready is true. Songs builds paths under the data folder's assets/songs, and
 * Find fetches the single entry with a given id and variation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RapBattle.Tests
{
    // Finding FNF and indexing its songs (src/FnfLocator.cs, src/SongLibrary.cs).
    public class SongTests
    {
        static string Songs(params string[] parts) => Path.Combine(new[] { Game.Data, "assets", "songs" }.Concat(parts).ToArray());

        // Changes a song setting as the player would, and waits for the rescan.
        internal static int Rescan(Action change)
        {
            Game.NewLevel();
            int mark = Game.Mark();
            change();
            // Each try steps one frame and sleeps 5 ms, for at most 2000 tries. One more frame
            // follows, so work done on the frame after Ready has run before the caller checks.
            for (int i = 0; i < 2000 && !SongLibrary.Ready; i++) { UnityEngine.Host.Step(Game.Frame); Thread.Sleep(5); }
            UnityEngine.Host.Step(Game.Frame);
            return mark;
        }

        /// <summary>
        /// The variation defaults to empty, meaning the base version. Single throws unless there is
        /// exactly one match.
        /// </summary>
        static SongEntry Find(string id, string variation = "") => SongLibrary.All().Single(s => s.Id == id && s.Variation == variation);

        [Fact]
        public void IndexesTheBaseGameAndModSongsWithTheirAudio()
        {
            // The trailing space makes the value differ, so a rescan starts, yet the log still
            // names Game.Data itself.
            int mark = Rescan(() => RapBattlePlugin.FunkinPath.Value = Game.Data + " ");
            Assert.Contains("Found 4 FNF charts with audio in " + Game.Data + " (Base game 2, Stand-in Mod 1, deep-mod 1)", Game.Since(mark));
            // warmup appears twice: once for the base song and once for its erect variation.
            Assert.Equal(new[] { "echo", "overdrive", "warmup", "warmup" }, SongLibrary.All().Select(s => s.Id).OrderBy(s => s));

            SongEntry warmup = Find("warmup");
            Assert.Equal(("Base game", "Warmup", "Stand-in Band"), (warmup.Source, warmup.SongName, warmup.Artist));
            Assert.Equal(new[] { "easy", "normal", "hard", "erect" }, warmup.Difficulties);
            Assert.Equal(Songs("warmup", "Inst.ogg"), warmup.InstPath);
            Assert.Equal(new[] { Songs("warmup", "Voices-bf.ogg") }, warmup.PlayerVoices);
            Assert.Equal(new[] { Songs("warmup", "Voices-dad.ogg") }, warmup.OpponentVoices);
            // BpmTimes and Bpms are parallel lists: 120 bpm from 0 and 150 bpm from 4000.
            Assert.Equal(new[] { 0f, 4000f }, warmup.BpmTimes);
            Assert.Equal(new[] { 120f, 150f }, warmup.Bpms);

            // A mod's chart may use the base game's audio, or another mod's.
            SongEntry overdrive = Find("overdrive");
            Assert.Equal(("Stand-in Mod", "Overdrive"), (overdrive.Source, overdrive.SongName));
            // Overdrive's instrumental file has a suffixed name, and its one voice file is used
            // for the player.
            Assert.Equal(Songs("overdrive", "Inst-overdrive-mix.ogg"), overdrive.InstPath);
            Assert.Equal(new[] { Songs("overdrive", "Voices.ogg") }, overdrive.PlayerVoices);
            SongEntry echo = Find("echo");
            Assert.Equal("deep-mod", echo.Source);
            // echo is listed under deep-mod, but its audio comes from another mod's folder.
            Assert.Equal(Path.Combine(Game.Data, "mods", "stand-in-mod", "songs", "echo", "Inst.ogg"), echo.InstPath);
            Assert.Equal(140f, overdrive.Bpms.Single());
        }

        [Fact]
        public void AVariationUsesItsOwnFilesAndTheVoiceNameFallsBack()
        {
            Game.NewLevel();
            SongEntry erect = Find("warmup", "erect");
            // The erect variation has its own difficulties, chart file and instrumental.
            Assert.Equal(new[] { "erect", "nightmare" }, erect.Difficulties);
            Assert.EndsWith("warmup-chart-erect.json", erect.ChartPath);
            Assert.Equal(Songs("warmup", "Inst-erect.ogg"), erect.InstPath);
            // "bf-car-part" drops its parts down to "bf".
            Assert.Equal(new[] { Songs("warmup", "Voices-bf-erect.ogg") }, erect.PlayerVoices);
            Assert.Equal(new[] { Songs("warmup", "Voices-dad-erect.ogg") }, erect.OpponentVoices);
            // The label adds the variation after the source.
            Assert.Equal("Warmup  (Base game, erect)", erect.Label);
        }

        [Fact]
        public void TakesTheExeOrAQuotedPath()
        {
            // Resolve strips quotes and surrounding spaces, and a path to Funkin.exe becomes the
            // folder that holds it.
            Assert.Equal(Game.Data, FnfLocator.Resolve("\"" + Path.Combine(Game.Data, "Funkin.exe") + "\""));
            Assert.Equal(Game.Data, FnfLocator.Resolve(" \"" + Game.Data + "\" "));
        }

        [Fact]
        public void SearchesTheHomeFolderAndRemembersWhatItFound()
        {
            string home = Path.Combine(Path.GetTempPath(), "funkin-home-" + Guid.NewGuid());
            string install = Path.Combine(home, "Downloads", "games", "FNF");
            string oldHome = Environment.GetEnvironmentVariable("HOME");
            try
            {
                // An empty assets folder and Funkin.exe under HOME/Downloads/games/FNF are enough
                // for Resolve to find the install when the setting is empty.
                Directory.CreateDirectory(Path.Combine(install, "assets"));
                File.WriteAllText(Path.Combine(install, "Funkin.exe"), "");
                Environment.SetEnvironmentVariable("HOME", home);
                Assert.Equal(install, FnfLocator.Resolve(""));

                // Copy the test install there: the scan finds it, and the setting takes it without a second scan.
                foreach (string f in Directory.GetFiles(Game.Data, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(install, Path.GetRelativePath(Game.Data, f));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(f, to, true);
                }
                int mark = Rescan(() => RapBattlePlugin.FunkinPath.Value = "");
                // Extra game time and a real sleep follow, so a second scan, if writing the path
                // back started one, would already have logged before the check below.
                Game.Seconds(0.5f);
                Thread.Sleep(200);
                Game.Seconds(0.1f);
                string log = Game.Since(mark);
                Assert.Contains("Found Friday Night Funkin' at " + install, log);
                Assert.Equal(install, RapBattlePlugin.FunkinPath.Value);
                Assert.Single(log.Split('\n'), l => l.Contains("FNF charts with audio"));

                // Nothing there: the warning, no songs, and the level start says so.
                Directory.Delete(install, true);
                mark = Rescan(() => RapBattlePlugin.FunkinPath.Value = "");
                // With the install removed, the scan finds nothing and warns. The next level's HUD
                // repeats the warning after its 2.6-second delay.
                Assert.Equal(0, SongLibrary.Count);
                Assert.Contains("Friday Night Funkin' (V-Slice) wasn't found.", Game.Since(mark));
                mark = Game.NewLevel();
                Game.Seconds(2.6f);
                Assert.Contains("[HUD] <color=#ff4d6d>FUNKIN' IS FUEL</color> can't find Friday Night Funkin' (V-Slice).", Game.Since(mark));
            }
            finally
            {
                // HOME is restored before the final rescan, which points the setting back at
                // Game.Data.
                Environment.SetEnvironmentVariable("HOME", oldHome);
                Rescan(() => RapBattlePlugin.FunkinPath.Value = Game.Data);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void ExclusionAndTheBaseAndModSwitchesFilterTheIndex()
        {
            try
            {
                // ExcludedSongs takes a comma-separated list of ids, and excluding warmup removes
                // both of its versions.
                Rescan(() => RapBattlePlugin.ExcludedSongs.Value = "warmup, echo");
                Assert.Equal(new[] { "overdrive" }, SongLibrary.All().Select(s => s.Id));
                Rescan(() => RapBattlePlugin.ExcludedSongs.Value = "");
                // Turning off the base game leaves the mod songs. Turning off mods as well leaves
                // none, and turning the base game back on gives base-game songs only.
                Rescan(() => RapBattlePlugin.IncludeBaseGame.Value = false);
                Assert.Equal(new[] { "echo", "overdrive" }, SongLibrary.All().Select(s => s.Id).OrderBy(s => s));
                Rescan(() => RapBattlePlugin.IncludeMods.Value = false);
                Assert.Equal(0, SongLibrary.Count);
                Rescan(() => RapBattlePlugin.IncludeBaseGame.Value = true);
                Assert.All(SongLibrary.All(), s => Assert.Equal("Base game", s.Source));
            }
            finally
            {
                // The value is set without waiting, so the rescan started by turning mods back on
                // picks it up.
                RapBattlePlugin.ExcludedSongs.Value = "test";
                Rescan(() => RapBattlePlugin.IncludeMods.Value = true);
            }
        }

        [Fact]
        public void PickingDoesNotRepeatRecentSongs()
        {
            Game.NewLevel();
            var picks = new List<string>();
            // Pick(null) chooses from all songs, and thirty picks are taken from the four keys.
            for (int i = 0; i < 30; i++) picks.Add(SongLibrary.Pick(null).Key);
            // With four songs the last two picked sit out.
            for (int i = 2; i < picks.Count; i++)
                Assert.DoesNotContain(picks[i], new[] { picks[i - 1], picks[i - 2] });
            // All four keys turn up at least once.
            Assert.Equal(4, picks.Distinct().Count());
            string only = picks[0];
            // The set passed to Pick holds every key except only, and all five picks return only.
            // The set therefore lists keys to avoid, and only is returned even if it was among the
            // last two picked.
            Assert.All(Enumerable.Range(0, 5).Select(_ => SongLibrary.Pick(new HashSet<string>(SongLibrary.All().Select(s => s.Key).Where(k => k != only))).Key),
                k => Assert.Equal(only, k));
        }
    }
}
