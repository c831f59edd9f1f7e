/*
 * Loads, edits and saves per-character pose animations as JSON files under the plugin's config
 * folder. For returns a cached PoseSet and loads it through Load and FromJson only on its first
 * request; Reload drops the cache entry and loads again. Save writes ToJson output to disk and
 * puts the saved instance into the cache. The static cache is keyed by the character string as
 * passed in, and For, Reload, Save and Saved all share it. Get hides slots that cannot play, while
 * GetOrCreate adds empty slots for editing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RapBattle
{
    /// <summary>
    /// The poses authored for one character with the Pose Editor, kept as one JSON file per
    /// character. Each animation slot holds timed frames of bone rotations.
    /// </summary>
    internal class PoseSet
    {
        /// <summary>
        /// Keyed by slot name. FromJson keeps every key found in the file, not only the names
        /// listed in Slots.
        /// </summary>
        public readonly Dictionary<string, PoseAnim> Anims = new Dictionary<string, PoseAnim>();

        public string Character;
        /// <summary>
        /// Read from "facingYaw" with a default of 0, and written rounded to two decimals.
        /// </summary>
        public float FacingYaw;

        /// <summary>True when the character holds the mic in the left hand.</summary>
        public bool MicLeftHand;

        internal static string Folder
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RapBattle"), "Poses"); }
        }

        private static string FileFor(string character)
        {
            string safe = "";
            // Every character other than a letter, digit, '-' or '_' becomes '_'. For example, "V1
            // (Prime)" gives "V1__Prime_.json".
            foreach (char ch in character) safe += Char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' ? ch : '_';
            return Path.Combine(Folder, safe + ".json");
        }

        internal static bool HasFile(string character)
        {
            // An exception from building the path or checking the file is reported as no file.
            try { return File.Exists(FileFor(character)); }
            catch (Exception) { return false; }
        }

        internal static PoseSet For(string character)
        {
            PoseSet set;
            // A cache hit returns the same instance, so changes made through it are seen by every
            // later caller until Reload or Save replaces the entry.
            if (cache.TryGetValue(character, out set)) return set;

            // Load never returns null. A missing or unreadable file still yields an empty set, and
            // that set is cached, so a file created later is not read until Reload.
            set = Load(character);
            cache[character] = set;
            return set;
        }

        internal static PoseSet Reload(string character)
        {
            cache.Remove(character);
            return For(character);
        }

        private static readonly Dictionary<string, PoseSet> cache = new Dictionary<string, PoseSet>();

        /// <summary>The slot's animation, or null when there is nothing to play.</summary>
        public PoseAnim Get(string slot)
        {
            PoseAnim anim;
            // Returns null when the slot is absent, disabled or has no frames.
            return Anims.TryGetValue(slot, out anim) && anim.Enabled && anim.Frames.Count > 0 ? anim : null;
        }

        public PoseAnim GetOrCreate(string slot)
        {
            PoseAnim anim;
            // The new slot exists in Anims with no frames. ToJson leaves it out of the file until
            // it gets at least one frame.
            if (!Anims.TryGetValue(slot, out anim)) Anims[slot] = anim = new PoseAnim();
            return anim;
        }

        /// <summary>The keys of the animation slots.</summary>
        internal static readonly string[] Slots = { "idle", "left", "down", "up", "right",
            "leftMiss", "downMiss", "upMiss", "rightMiss", "hey", "attack", "hurt" };

        /// <summary>The display name of each slot.</summary>
        internal static readonly string[] SlotNames = { "Idle", "Left", "Down", "Up", "Right",
            "Left miss", "Down miss", "Up miss", "Right miss", "Hey", "Attack", "Hurt" };

        /// <summary>Per-slot help shown with the Pose Editor's slot picker.</summary>
        internal static readonly string[] SlotHelp =
        {
            "Between notes. Stretched over the dance beat (every 2 beats).",
            "Left arrow.", "Down arrow.", "Up arrow.", "Right arrow.",
            "Missed a left note.", "Missed a down note.", "Missed an up note.", "Missed a right note.",
            "\"Hey!\" events, dodges and winning.",
            "Enemy winding up an attack / V1 parrying it back.",
            "Hit by an attack or an avoid note, and losing."
        };

        /// <summary>The characters that have a pose file or cached animations.</summary>
        internal static List<string> Saved()
        {
            List<string> names = new List<string>();
            try
            {
                // Names taken from files are the sanitized file names, while cache keys are the
                // raw character strings. The two differ whenever FileFor replaced characters.
                if (Directory.Exists(Folder))
                    foreach (string file in Directory.GetFiles(Folder, "*.json"))
                        names.Add(Path.GetFileNameWithoutExtension(file));
            }
            catch (Exception) { }

            // Cached sets with no animations are left out, such as the empty set cached for a
            // character without a file.
            foreach (string name in cache.Keys)
                if (!names.Contains(name) && cache[name].Anims.Count > 0) names.Add(name);

            // Sorted ordinally without regard to case, so "idle" and "Idle" sort together.
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        public PoseSet Clone()
        {
            PoseSet clone = new PoseSet();
            clone.Character = Character;
            clone.FacingYaw = FacingYaw;
            clone.MicLeftHand = MicLeftHand;
            // Each animation goes through PoseAnim.Clone, so the clone gets its own dictionary
            // rather than sharing this one.
            foreach (KeyValuePair<string, PoseAnim> pair in Anims) clone.Anims[pair.Key] = pair.Value.Clone();
            return clone;
        }

        // ----- file ------------------------------------------------------------------

        private static PoseSet Load(string character)
        {
            PoseSet set = new PoseSet();
            set.Character = character;

            string file = FileFor(character);
            // A missing file is not an error and logs nothing.
            if (!File.Exists(file)) return set;

            try
            {
                // A parse or read failure logs a warning and falls back to the empty set, so a
                // damaged file gives no poses instead of throwing.
                return FromJson(character, File.ReadAllText(file));
            }
            catch (Exception ex)
            {
                RapBattlePlugin.Log.LogWarning("Could not read poses from " + file + ": " + ex.Message);
            }
            return set;
        }

        internal static PoseSet FromJson(string character, string json)
        {
            PoseSet set = new PoseSet();
            set.Character = character;
            // Only null or empty text returns early. Other malformed JSON throws from
            // JObject.Parse, and only Load catches that.
            if (String.IsNullOrEmpty(json)) return set;

            JObject root = JObject.Parse(json);
            set.FacingYaw = SongLibrary.Num(root["facingYaw"], 0f);
            // Only the exact string "left" sets MicLeftHand. A missing value or any other value
            // means right.
            set.MicLeftHand = SongLibrary.Str(root["micHand"], "right") == "left";

            JObject anims = root["animations"] as JObject;
            if (anims == null) return set;

            foreach (JProperty prop in anims.Properties())
            {
                JObject a = prop.Value as JObject;
                // Entries that are not JSON objects are skipped, both here and for individual
                // frames.
                if (a == null) continue;

                PoseAnim anim = new PoseAnim();
                // When the keys are absent, the defaults are enabled true, loop false and micArm
                // true.
                anim.Enabled = SongLibrary.Bool(a["enabled"], true);
                anim.Loop = SongLibrary.Bool(a["loop"], false);
                anim.MicArm = SongLibrary.Bool(a["micArm"], true);

                JArray frames = a["frames"] as JArray;
                if (frames != null)
                    foreach (JToken token in frames)
                    {
                        JObject f = token as JObject;
                        if (f == null) continue;

                        PoseFrame frame = new PoseFrame();
                        frame.Time = SongLibrary.Num(f["time"], 0f);
                        frame.Ease = SongLibrary.Str(f["ease"], "linear");
                        frame.BaseClip = SongLibrary.Str(f["baseClip"], "");
                        frame.BaseTime = SongLibrary.Num(f["baseTime"], 0f);
                        frame.RootPos = Vec(f["rootPos"]);
                        frame.RootRot = Vec(f["rootRot"]);

                        JObject bones = f["bones"] as JObject;
                        if (bones != null)
                            foreach (JProperty bp in bones.Properties()) frame.Bones[bp.Name] = Vec(bp.Value);

                        JObject moves = f["moves"] as JObject;
                        if (moves != null)
                            foreach (JProperty mp in moves.Properties()) frame.Moves[mp.Name] = Vec(mp.Value);

                        anim.Frames.Add(frame);
                    }

                // Frames are added in file order, and Sort runs once per animation after every
                // frame is read.
                anim.Sort();
                set.Anims[prop.Name] = anim;
            }
            return set;
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FileFor(Character), ToJson(true));
            // The saved instance replaces any cached one, so later For calls return it without
            // reading the file. File errors are not caught here and reach the caller.
            cache[Character] = this;
        }

        /// <summary>
        /// The character file as JSON. Animations without frames are left out; each bone and
        /// move is stored as an array of three numbers.
        /// </summary>
        public string ToJson(bool indented)
        {
            JObject animations = new JObject();
            foreach (KeyValuePair<string, PoseAnim> pair in Anims)
            {
                // A slot whose frames were all removed is dropped from the file, so after Reload
                // it is missing rather than empty.
                if (pair.Value.Frames.Count == 0) continue;

                JArray frames = new JArray();
                foreach (PoseFrame frame in pair.Value.Frames)
                {
                    JObject bones = new JObject();
                    foreach (KeyValuePair<string, Vector3> bp in frame.Bones)
                        bones[bp.Key] = Arr(bp.Value);

                    // Times are rounded to three decimals, so 0.12345 is stored as 0.123. A null
                    // BaseClip is written as "", which FromJson also uses as its default.
                    JObject f = new JObject(
                        new JProperty("time", Math.Round(frame.Time, 3)),
                        new JProperty("ease", frame.Ease),
                        new JProperty("baseClip", frame.BaseClip ?? ""),
                        new JProperty("baseTime", Math.Round(frame.BaseTime, 3)),
                        new JProperty("rootPos", Arr(frame.RootPos)),
                        new JProperty("rootRot", Arr(frame.RootRot)),
                        new JProperty("bones", bones));
                    // "moves" is written only when there are entries. FromJson treats a missing
                    // "moves" as none.
                    if (frame.Moves.Count > 0)
                    {
                        JObject moves = new JObject();
                        foreach (KeyValuePair<string, Vector3> mp in frame.Moves) moves[mp.Key] = Arr(mp.Value);
                        f["moves"] = moves;
                    }
                    frames.Add(f);
                }

                animations[pair.Key] = new JObject(
                    new JProperty("enabled", pair.Value.Enabled),
                    new JProperty("loop", pair.Value.Loop),
                    new JProperty("micArm", pair.Value.MicArm),
                    new JProperty("frames", frames));
            }

            // FromJson does not read "character" back and uses the name passed to it instead.
            JObject root = new JObject(
                new JProperty("character", Character),
                new JProperty("facingYaw", Math.Round(FacingYaw, 2)),
                new JProperty("micHand", MicLeftHand ? "left" : "right"),
                new JProperty("animations", animations));

            return root.ToString(indented ? Formatting.Indented : Formatting.None);
        }

        private static Vector3 Vec(JToken t)
        {
            JArray a = t as JArray;
            // A non-array value or one with fewer than three elements becomes the zero vector.
            // Elements past the third are ignored.
            if (a == null || a.Count < 3) return Vector3.zero;
            return new Vector3(SongLibrary.Num(a[0], 0f), SongLibrary.Num(a[1], 0f), SongLibrary.Num(a[2], 0f));
        }

        private static JArray Arr(Vector3 v)
        {
            // Each component is rounded to three decimals, matching the rounding used for times.
            return new JArray(Math.Round(v.x, 3), Math.Round(v.y, 3), Math.Round(v.z, 3));
        }
    }
}
