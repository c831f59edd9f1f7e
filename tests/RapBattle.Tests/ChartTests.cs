/*
 * Loads sample charts through ChartLoader and checks how a difficulty is chosen, the minimum of
 * player notes, note parsing, avoid-note kinds, scroll speed and the Conductor's tempo maths. Song
 * builds an entry whose tempo changes from 120 to 150 bpm at 4000 ms. Load fails the test on any
 * loader error, so each test only states what the chart should hold.
 */
using System;
using System.IO;
using System.Linq;
using RapBattle;
using Xunit;

namespace RapBattle.Tests
{
    // The chart rules every battle rests on (src/Chart.cs), read from the FNF folder in data/.
    public class ChartTests
    {
        static readonly string Data = Path.Combine(AppContext.BaseDirectory, "data");
        static readonly string Warmup = Path.Combine(Data, "assets", "data", "songs", "warmup", "warmup-chart.json");
        static readonly string Overdrive = Path.Combine(Data, "mods", "stand-in-mod", "data", "songs", "overdrive", "overdrive-chart.json");

        static SongEntry Song(string chartPath)
        {
            // The song id is the chart's folder name, for example "warmup".
            var s = new SongEntry { Id = Path.GetFileName(Path.GetDirectoryName(chartPath)), ChartPath = chartPath, Source = "base game" };
            s.BpmTimes.AddRange(new[] { 0f, 4000f });
            s.Bpms.AddRange(new[] { 120f, 150f });
            return s;
        }

        static ChartData Load(string chartPath, string preferred)
        {
            // A fixed seed of 1 makes any random choice the loader makes repeat from run to run.
            ChartData chart = ChartLoader.Load(Song(chartPath), preferred, new Random(1), out string error);
            Assert.Null(error);
            return chart;
        }

        [Fact]
        public void ChoosesTheDifficulty()
        {
            Assert.Equal("hard", Load(Warmup, "hard").Difficulty);
            // "hardest" picks the erect chart, the hardest one present.
            Assert.Equal("erect", Load(Warmup, "hardest").Difficulty);
            // Missing: the fallback order starts at hard.
            Assert.Equal("hard", Load(Warmup, "nightmare").Difficulty);
            // Easy has fewer than 16 player notes, so it is never chosen.
            Assert.Equal("hard", Load(Warmup, "easy").Difficulty);
            // Random picks across 20 seeds never land on easy, because easy falls under the
            // player-note minimum.
            for (int seed = 0; seed < 20; seed++)
                Assert.NotEqual("easy", ChartLoader.Load(Song(Warmup), "random", new Random(seed), out _).Difficulty);
        }

        [Fact]
        public void RefusesAChartWithoutEnoughPlayerNotes()
        {
            // A unique temp file, so runs never share or reuse it. It is deleted in the finally
            // block.
            string path = Path.Combine(Path.GetTempPath(), "funkin-short-" + Guid.NewGuid() + ".json");
            // The sixteenth note is the opponent's: lane 5, or -1, which wraps to 7.
            foreach (int opponent in new[] { 5, -1 })
            {
                // Fifteen player notes at 0 to 1400 ms cycle through lanes 0 to 3. The sixteenth
                // note is an opponent's, which leaves the chart one short of 16.
                File.WriteAllText(path, "{\"notes\":{\"hard\":[" + string.Join(",", Enumerable.Range(0, 15).Select(i => "{\"t\":" + i * 100 + ",\"d\":" + (i % 4) + "}"))
                    + ",{\"t\":50,\"d\":" + opponent + "}]}}");
                try
                {
                    Assert.Null(ChartLoader.Load(Song(path), "hard", new Random(1), out string error));
                    // When every difficulty falls short, the result is null with this exact error
                    // text.
                    Assert.Equal("no difficulty with enough player notes", error);
                }
                finally { File.Delete(path); }
            }
        }

        [Fact]
        public void ReadsNotesDroppingDuplicatesAndShortHolds()
        {
            ChartData chart = Load(Warmup, "hard");
            // 20 player and 5 opponent notes, one duplicate dropped, then three holds (one too short), two avoid notes and an alt note.
            Assert.Equal(31, chart.Notes.Count);
            // Two copies of the 1000 ms lane 0 note leave only one behind.
            Assert.Single(chart.Notes, n => n.Time == 1000f && n.Lane == 0 && n.Player);
            // The hold that is too short is kept as a plain tap with length 0.
            Assert.Equal(0f, chart.Notes.Single(n => n.Time == 2000f && n.Lane == 1).Length);
            Assert.Equal(500f, chart.Notes.Single(n => n.Time == 6500f).Length);
            Assert.True(chart.Notes.Single(n => n.Time == 7000f).Avoid);
            Assert.True(chart.Notes.Single(n => n.Time == 7250f).Avoid);
            Assert.False(chart.Notes.Single(n => n.Time == 7500f).Avoid);
            // 24 player notes counted, against 31 notes in all.
            Assert.Equal(24, chart.PlayerNoteCount);
            Assert.Equal(7500f, chart.LastNoteTime);
            // The notes come back sorted by time.
            Assert.Equal(chart.Notes.OrderBy(n => n.Time).Select(n => n.Time), chart.Notes.Select(n => n.Time));
            Assert.False(chart.Notes.Single(n => n.Time == 1125f).Player);
            // The opponent note's lane is stored as 0, in the same 0 to 3 range as the player's
            // lanes.
            Assert.Equal(0, chart.Notes.Single(n => n.Time == 1125f).Lane);
        }

        [Fact]
        public void AvoidNoteKinds()
        {
            foreach (string kind in new[] { "hurt", "Hell Note", "mine", "BOMB", "glitchNote", "poison", "danger", "death" })
                Assert.True(ChartLoader.IsAvoidKind(kind), kind);
            // Empty, null and ordinary note kinds are not avoid notes.
            foreach (string kind in new[] { "", null, "alt", "hey", "censor" })
                Assert.False(ChartLoader.IsAvoidKind(kind), kind ?? "null");
        }

        [Fact]
        public void ScrollSpeedPerDifficultyOrOneNumber()
        {
            Assert.Equal(2.1f, Load(Warmup, "hard").ScrollSpeed);
            Assert.Equal(2.6f, Load(Warmup, "hardest").ScrollSpeed);
            // Overdrive's chart gives one scroll speed for every difficulty.
            Assert.Equal(2.4f, Load(Overdrive, "normal").ScrollSpeed);
        }

        [Fact]
        public void ConductorAcrossABpmChange()
        {
            Conductor c = Load(Warmup, "hard").Conductor;
            // At 120 bpm a beat lasts 500 ms, so 2000 ms is beat 4 and 4000 ms is beat 8. At 150
            // bpm a beat lasts 400 ms, so 1000 ms more adds 2.5 beats, reaching 10.5.
            Assert.Equal(4f, c.BeatAt(2000f), 3);
            Assert.Equal(8f, c.BeatAt(4000f), 3);
            Assert.Equal(10.5f, c.BeatAt(5000f), 3);
            Assert.Equal(2000f, c.MsAtBeat(4f), 2);
            Assert.Equal(5000f, c.MsAtBeat(10.5f), 2);
            Assert.Equal(500f, c.CrochetAt(1000f), 2);
            Assert.Equal(400f, c.CrochetAt(4500f), 2);
            Assert.Equal(150f, c.BpmAt(4000f));
            // A first time change after 0 holds from 0, and the beats run on across the next one.
            c = new Conductor(new() { 1000f, 5000f }, new() { 120f, 150f });
            // 120 bpm runs from 0 to 5000 ms. At 500 ms per beat that reaches beat 10, and
            // MsAtBeat turns it back into 5000 ms.
            Assert.Equal(10f, c.BeatAt(5000f), 3);
            Assert.Equal(5000f, c.MsAtBeat(10f), 2);
        }
    }
}
