/*
 * Parses a JSON chart into notes, events and a tempo map. ChartLoader.Load keeps only difficulties
 * with at least 16 player notes, chooses one from the requested name, "random" or "hardest",
 * builds a Conductor from the song's tempo lists, reads the scroll speed, and returns the notes
 * sorted by time with duplicates dropped. Conductor converts between milliseconds and beats across
 * tempo changes by storing, for each change, its start time and the beat count reached there. The
 * hit-state flags on NoteData are not set here and start false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace RapBattle
{
    /// <summary>
    /// Time and Length are in milliseconds, Lane is 0 to 3, and Player is true for raw directions 0
    /// to 3.
    /// </summary>
    internal class NoteData
    {
        public float Time;
        public int Lane;
        public float Length;
        public string Kind;
        public bool Player;
        public bool Avoid;
        public bool Hit;
        public bool Missed;
        public bool Holding;
        public bool Dropped;
        public bool HoldDone;
    }

    internal class EventData
    {
        public float Time;
        public string Name;
        public JToken Value;
    }

    internal class Conductor
    {
        private struct Change
        {
            public float Time;
            public float Bpm;
            public float Beat;
        }

        /// <summary>
        /// Sorted by Time with at least one entry, and the first entry's Time is never above 0.
        /// </summary>
        private readonly List<Change> changes = new List<Change>();

        /// <summary>
        /// Pairs entries up to the shorter list, drops non-positive tempos, and falls back to 100
        /// bpm from time 0 when none remain.
        /// </summary>
        public Conductor(List<float> times, List<float> bpms)
        {
            List<KeyValuePair<float, float>> pairs = new List<KeyValuePair<float, float>>();
            for (int i = 0; i < times.Count && i < bpms.Count; i++)
            {
                if (bpms[i] > 0f)
                {
                    pairs.Add(new KeyValuePair<float, float>(times[i], bpms[i]));
                }
            }
            if (pairs.Count == 0)
            {
                pairs.Add(new KeyValuePair<float, float>(0f, 100f));
            }
            pairs.Sort(delegate (KeyValuePair<float, float> a, KeyValuePair<float, float> b) { return a.Key.CompareTo(b.Key); });

            float beat = 0f;
            for (int i = 0; i < pairs.Count; i++)
            {
                if (i > 0)
                {
                    // Adds the previous segment's length in beats: at 120 bpm from 0 with a change
                    // at 2000 ms, the second change starts at beat 2000 × 120 / 60000 = 4.
                    beat += (pairs[i].Key - changes[i - 1].Time) * pairs[i - 1].Value / 60000f;
                }
                Change c = new Change();
                // The first change is moved back to time 0 if it starts later. BeatAt then counts
                // from 0 ms, so with a first entry at 500 ms, 500 ms is already a positive beat
                // rather than beat 0.
                c.Time = i == 0 ? Math.Min(0f, pairs[i].Key) : pairs[i].Key;
                c.Bpm = pairs[i].Value;
                c.Beat = beat;
                changes.Add(c);
            }
        }

        /// <summary>
        /// Linear scan for the last change whose Time is at or before ms; earlier times fall back
        /// to the first change.
        /// </summary>
        private Change At(float ms)
        {
            Change c = changes[0];
            for (int i = 1; i < changes.Count; i++)
            {
                if (changes[i].Time > ms)
                {
                    break;
                }
                c = changes[i];
            }
            return c;
        }

        public float BeatAt(float ms)
        {
            Change c = At(ms);
            // Times before the first change give negative beats by extending the first tempo
            // backwards.
            return c.Beat + (ms - c.Time) * c.Bpm / 60000f;
        }

        /// <summary>
        /// Inverse of BeatAt, finding the last change that starts at or before the given beat.
        /// </summary>
        public float MsAtBeat(float beat)
        {
            Change c = changes[0];
            for (int i = 1; i < changes.Count; i++)
            {
                if (changes[i].Beat > beat)
                {
                    break;
                }
                c = changes[i];
            }
            return c.Time + (beat - c.Beat) * 60000f / c.Bpm;
        }

        public float BpmAt(float ms) { return At(ms).Bpm; }
        /// <summary>
        /// A crochet is one beat and a step is a quarter beat: at 120 bpm, 500 ms and 125 ms.
        /// </summary>
        public float CrochetAt(float ms) { return 60000f / At(ms).Bpm; }
        public float StepAt(float ms) { return 15000f / At(ms).Bpm; }
    }

    internal class ChartData
    {
        public SongEntry Song;
        public string Difficulty;
        public Conductor Conductor;
        public float ScrollSpeed = 1f;
        public List<NoteData> Notes = new List<NoteData>();
        public List<EventData> Events = new List<EventData>();
        public HashSet<string> EventNames = new HashSet<string>();
        public float LastNoteTime;
        public int PlayerNoteCount;
    }

    internal static class ChartLoader
    {
        /// <summary>
        /// Matched as lowercase substrings by IsAvoidKind.
        /// </summary>
        private static readonly string[] AvoidKindWords = { "hell", "death", "hurt", "mine", "bomb", "glitch", "poison", "danger" };
        private static readonly string[] DifficultyOrder = { "hard", "normal", "easy", "erect", "nightmare" };
        private static readonly string[] HardestFirst = { "nightmare", "erect", "hard", "normal", "easy" };

        /// <summary>
        /// Returns null with error set when there is no notes object or no usable difficulty; an
        /// unreadable file or invalid JSON throws from File.ReadAllText or JObject.Parse instead.
        /// </summary>
        internal static ChartData Load(SongEntry song, string preferred, Random rng, out string error)
        {
            error = null;
            JObject root = JObject.Parse(File.ReadAllText(song.ChartPath));
            JObject notes = root["notes"] as JObject;
            if (notes == null)
            {
                error = "chart has no notes";
                return null;
            }

            List<string> available = new List<string>();
            foreach (JProperty p in notes.Properties())
            {
                if (p.Value as JArray == null)
                {
                    continue;
                }
                int player = 0;
                foreach (JToken n in (JArray)p.Value)
                {
                    // The double modulo maps negative directions into 0 to 7, for example -1 to 7;
                    // 0 to 3 counts as the player's side.
                    int d = ((int)SongLibrary.Num(n["d"], 0f) % 8 + 8) % 8;
                    if (d < 4)
                    {
                        player++;
                    }
                }
                if (player >= 16)
                {
                    available.Add(p.Name);
                }
            }
            if (available.Count == 0)
            {
                error = "no difficulty with enough player notes";
                return null;
            }

            // Order of choice: "random" or "hardest" if asked, then an exact case-insensitive
            // match for preferred, then DifficultyOrder, then the first usable difficulty, so
            // chosen is always set.
            string chosen = null;
            if (preferred == "random")
            {
                chosen = available[rng.Next(available.Count)];
            }
            else if (preferred == "hardest")
            {
                foreach (string want in HardestFirst)
                {
                    chosen = Find(available, want);
                    if (chosen != null)
                    {
                        break;
                    }
                }
            }
            if (chosen == null)
            {
                chosen = Find(available, preferred);
            }
            for (int i = 0; chosen == null && i < DifficultyOrder.Length; i++)
            {
                chosen = Find(available, DifficultyOrder[i]);
            }
            if (chosen == null)
            {
                chosen = available[0];
            }

            ChartData data = new ChartData();
            data.Song = song;
            data.Difficulty = chosen;
            data.Conductor = new Conductor(song.BpmTimes, song.Bpms);

            // The scroll speed is either an object keyed by difficulty or a single number.
            JObject scroll = root["scrollSpeed"] as JObject;
            if (scroll != null)
            {
                // Tries the chosen difficulty, then "default", then the first property of any
                // name.
                JToken v = scroll[chosen] ?? scroll["default"];
                if (v == null)
                {
                    foreach (JProperty p in scroll.Properties())
                    {
                        v = p.Value;
                        break;
                    }
                }
                data.ScrollSpeed = SongLibrary.Num(v, 1f);
            }
            else if (root["scrollSpeed"] != null)
            {
                data.ScrollSpeed = SongLibrary.Num(root["scrollSpeed"], 1f);
            }
            // Speeds at or below 0.1 are reset to 1.
            if (data.ScrollSpeed <= 0.1f)
            {
                data.ScrollSpeed = 1f;
            }

            HashSet<long> seen = new HashSet<long>();
            JArray list = (JArray)notes[chosen];
            foreach (JToken n in list)
            {
                NoteData note = new NoteData();
                note.Time = SongLibrary.Num(n["t"], 0f);
                int raw = (int)SongLibrary.Num(n["d"], 0f) % 8;
                if (raw < 0)
                {
                    raw += 8;
                }
                note.Lane = raw % 4;
                note.Player = raw < 4;
                note.Length = Math.Max(0f, SongLibrary.Num(n["l"], 0f));
                // Sustains shorter than 60 ms are treated as taps.
                if (note.Length < 60f)
                {
                    note.Length = 0f;
                }
                note.Kind = SongLibrary.Str(n["k"], "") ?? "";
                note.Avoid = IsAvoidKind(note.Kind);

                // Packs the rounded time with the raw direction 0 to 7 in the low bits, so a
                // second note at the same millisecond and direction is dropped and the first one
                // is kept.
                long key = ((long)Math.Round(note.Time) << 4) | (uint)raw;
                if (!seen.Add(key))
                {
                    continue;
                }

                data.Notes.Add(note);
                // Avoid notes are left out of the player count, but LastNoteTime includes opponent
                // notes and the end of each sustain.
                if (note.Player && !note.Avoid)
                {
                    data.PlayerNoteCount++;
                }
                data.LastNoteTime = Math.Max(data.LastNoteTime, note.Time + note.Length);
            }
            // Sorting happens after duplicates are removed; List.Sort is not stable, so notes with
            // equal times may change order.
            data.Notes.Sort(delegate (NoteData a, NoteData b) { return a.Time.CompareTo(b.Time); });

            JArray events = root["events"] as JArray;
            if (events != null)
            {
                foreach (JToken e in events)
                {
                    EventData ev = new EventData();
                    ev.Time = SongLibrary.Num(e["t"], 0f);
                    ev.Name = SongLibrary.Str(e["e"], "");
                    ev.Value = e["v"];
                    // Events without a name are skipped and do not go into EventNames.
                    if (ev.Name.Length == 0)
                    {
                        continue;
                    }
                    data.Events.Add(ev);
                    data.EventNames.Add(ev.Name);
                }
            }

            return data;
        }

        /// <summary>
        /// Returns the spelling stored in the list, not the one asked for.
        /// </summary>
        private static string Find(List<string> list, string name)
        {
            foreach (string s in list)
            {
                if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase))
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// For example, "Hurt Note" is lowercased to "hurt note", which contains "hurt", so it is
        /// an avoid note; null or empty is never one.
        /// </summary>
        internal static bool IsAvoidKind(string kind)
        {
            if (string.IsNullOrEmpty(kind))
            {
                return false;
            }
            string k = kind.ToLowerInvariant();
            foreach (string word in AvoidKindWords)
            {
                if (k.Contains(word))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
