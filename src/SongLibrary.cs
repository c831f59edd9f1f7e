/*
 * Builds the list of playable songs on a pool thread and hands out random picks from it.
 * StartIndexing snapshots the settings, bumps a generation counter and clears the list. The worker
 * then finds the game folder, scans every chart, publishes the result and finally measures note
 * density. A result is stored only if no newer StartIndexing call has started meanwhile. The list,
 * the generation, the found folder and the recent-picks list are shared under one lock. Pick and
 * PickIntense both read and extend the same recent list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace RapBattle
{
	// Finds every song that has a chart with audio, in the game or in mods, in a separate
	// copy of Friday Night Funkin' (V-Slice) found on disk.
	internal static class SongLibrary
	{
		/// <summary>
		/// Guards songs, generation, resolvedFolder and recent, which the indexing worker and
		/// callers on other threads both touch.
		/// </summary>
		static readonly object gate = new object();
		/// <summary>
		/// Null while a scan is running, so Ready is false. An empty list means the scan finished
		/// and found nothing.
		/// </summary>
		static List<SongEntry> songs;
		/// <summary>
		/// Each StartIndexing call increments this. A worker keeps its own copy and drops its
		/// results once the two differ, so an older scan can never overwrite a newer one.
		/// </summary>
		static int generation;
		static string resolvedFolder;
		/// <summary>
		/// True only while RememberFoundFolder assigns the setting. It is reset in a finally block,
		/// so a throwing setter cannot leave it set.
		/// </summary>
		internal static bool SuppressReindex;
		internal static SongEntry Queued;

		/// <summary>
		/// Keys of recently picked songs, oldest first. Only Pick trims it.
		/// </summary>
		static readonly List<string> recent = new List<string>();
		static readonly System.Random rng = new System.Random();

		internal static bool Ready { get { lock (gate) return songs != null; } }
		internal static int Count { get { lock (gate) return songs == null ? 0 : songs.Count; } }

		// The Friday Night Funkin' folder that was used, for the mic menu to show.
		internal static string FunkinFolder { get { lock (gate) return resolvedFolder ?? ""; } }

		// Stores the folder that was found in the setting, unless the setting already
		// points at a valid copy. The reindex the change would cause is suppressed.
		internal static void RememberFoundFolder()
		{
			string found = FunkinFolder;
			// There is nothing to store when no folder was resolved or the setting already holds
			// it.
			if (found.Length == 0 || RapBattlePlugin.FunkinPath.Value == found) return;
			if (FnfLocator.IsFnfFolder(RapBattlePlugin.FunkinPath.Value)) return;
			SuppressReindex = true;
			try { RapBattlePlugin.FunkinPath.Value = found; }
			finally { SuppressReindex = false; }
		}

		internal static void StartIndexing()
		{
			// The settings are read here on the calling thread, so the worker uses this snapshot
			// even if they change while it runs.
			string configured = RapBattlePlugin.FunkinPath.Value;
			bool includeBase = RapBattlePlugin.IncludeBaseGame.Value;
			bool includeMods = RapBattlePlugin.IncludeMods.Value;
			string excluded = RapBattlePlugin.ExcludedSongs.Value;
			int myGeneration;
			// Clearing the list makes Ready false and Count 0 until this scan, or a newer one,
			// publishes.
			lock (gate) { songs = null; myGeneration = ++generation; }

			ThreadPool.QueueUserWorkItem(delegate
			{
				string folder = null;
				try { folder = FnfLocator.Resolve(configured); }
				catch (Exception e) { RapBattlePlugin.Log.LogWarning("Looking for Friday Night Funkin' failed: " + e.Message); }
				// The folder is recorded only for the current generation, so a slow stale search
				// cannot replace a newer folder.
				lock (gate) { if (myGeneration == generation) resolvedFolder = folder; }

				if (folder == null)
				{
					RapBattlePlugin.Log.LogWarning("Friday Night Funkin' (V-Slice) wasn't found. " +
						"Set its folder in the mic menu or the FunkinFolder setting.");
					// An empty list is published so Ready turns true and waiting code stops
					// waiting.
					lock (gate) { if (myGeneration == generation) songs = new List<SongEntry>(); }
					return;
				}

				List<SongEntry> found;
				// A failed scan still publishes an empty list rather than leaving Ready false.
				try { found = Scan(folder, includeBase, includeMods, excluded); }
				catch (Exception e) { RapBattlePlugin.Log.LogError("Song scan failed: " + e); found = new List<SongEntry>(); }

				lock (gate)
				{
					// A newer StartIndexing call has started, so this result is discarded,
					// including the log line and the density pass.
					if (myGeneration != generation) return;
					songs = found;
				}

				var perSource = new Dictionary<string, int>();
				// Counts charts per source label for the log, giving output such as "(Base game
				// 40, SomeMod 12)".
				foreach (var s in found) { int c; perSource.TryGetValue(s.Source, out c); perSource[s.Source] = c + 1; }
				var parts = new List<string>();
				foreach (var kv in perSource) parts.Add(kv.Key + " " + kv.Value);
				RapBattlePlugin.Log.LogInfo("Found " + found.Count + " FNF charts with audio in " + folder +
					(parts.Count > 0 ? " (" + string.Join(", ", parts.ToArray()) + ")" : ""));

				// Runs after publishing, so songs can be picked at once. NotesPerSecond stays 0
				// until its chart is measured, and PickIntense ignores those entries.
				MeasureDensity(found, myGeneration);
			});
		}

		// Highest player-note rate of any difficulty in a chart, from the first note to
		// the last. Done in the background since it parses every chart.
		static void MeasureDensity(List<SongEntry> list, int myGeneration)
		{
			foreach (var entry in list)
			{
				// Stops early once a newer index replaces this list.
				if (myGeneration != generation) return;
				try
				{
					// The "notes" object maps each difficulty name to an array of notes with "t"
					// (time in ms) and "d" (direction).
					var notes = JObject.Parse(File.ReadAllText(entry.ChartPath))["notes"] as JObject;
					if (notes == null) continue;
					float best = 0f;
					foreach (var prop in notes.Properties())
					{
						var arr = prop.Value as JArray;
						if (arr == null) continue;
						int n = 0;
						float first = float.MaxValue, last = 0f;
						foreach (var note in arr)
						{
							// Only directions whose value mod 8 is 0 to 3 are counted. For
							// example, d=9 counts, while d=5 and d=13 are skipped.
							if ((int)Num(note["d"], 0) % 8 >= 4) continue;
							float t = Num(note["t"], 0);
							n++;
							if (t < first) first = t;
							if (t > last) last = t;
						}
						// At least 16 notes and a non-zero span are needed. For example, 120 notes
						// from 1000 ms to 61000 ms gives 120 / 60 = 2 notes per second.
						if (n >= 16 && last > first) best = Math.Max(best, n / ((last - first) / 1000f));
					}
					// A chart that fails to read or parse is skipped, so its NotesPerSecond keeps
					// its value.
					entry.NotesPerSecond = best;
				}
				catch (Exception) { }
			}
		}

		internal static List<SongEntry> All()
		{
			// A copy is returned so callers cannot change the shared list. It is empty while
			// indexing.
			lock (gate) return songs == null ? new List<SongEntry>() : new List<SongEntry>(songs);
		}

		// The densest songs (roughly the top third) with whatever was just played
		// taken out, so rounds that ask for a hard song keep asking for different ones.
		internal static SongEntry PickIntense(HashSet<string> skip)
		{
			// Only songs that have a measured density and are not in skip are ranked.
			var ranked = new List<SongEntry>();
			lock (gate)
			{
				if (songs == null) return null;
				foreach (var s in songs)
					if (s.NotesPerSecond > 0 && (skip == null || !skip.Contains(s.Key))) ranked.Add(s);
			}
			// With fewer than 6 measured songs, for example early in the density pass, the pick
			// falls back to any random song.
			if (ranked.Count < 6) return Pick(skip);

			ranked.Sort(delegate(SongEntry a, SongEntry b) { return b.NotesPerSecond.CompareTo(a.NotesPerSecond); });
			// The top slice holds a third of the ranked songs but never fewer than 5. For example,
			// 30 ranked gives 10, and 9 ranked gives max(5, 3) = 5.
			int cut = Math.Max(5, ranked.Count / 3);
			var candidates = new List<SongEntry>();
			lock (gate)
			{
				for (int i = 0; i < cut && i < ranked.Count; i++)
					if (!recent.Contains(ranked[i].Key)) candidates.Add(ranked[i]);
			}
			// If every song in the top slice was played recently, the whole slice is allowed
			// again.
			if (candidates.Count == 0) candidates.AddRange(ranked.GetRange(0, Math.Min(cut, ranked.Count)));
			var pick = candidates[rng.Next(candidates.Count)];
			// The pick is recorded but the list is not trimmed here. The next Pick call trims it.
			lock (gate) recent.Add(pick.Key);
			return pick;
		}

		// A random song, no repeats whilst others are available.
		internal static SongEntry Pick(HashSet<string> skip)
		{
			lock (gate)
			{
				if (songs == null || songs.Count == 0) return null;
				var candidates = new List<SongEntry>();
				foreach (var s in songs)
				{
					if (skip != null && skip.Contains(s.Key)) continue;
					if (recent.Contains(s.Key)) continue;
					candidates.Add(s);
				}
				// When skip and recent together remove everything, recent is cleared and only skip
				// is applied.
				if (candidates.Count == 0)
				{
					recent.Clear();
					foreach (var s in songs) if (skip == null || !skip.Contains(s.Key)) candidates.Add(s);
				}
				if (candidates.Count == 0) return null;
				var pick = candidates[rng.Next(candidates.Count)];
				recent.Add(pick.Key);
				// Recent holds half the library, capped at 12 and at least 1. For example, 30
				// songs keeps 12, 10 keeps 5, and 1 keeps 1.
				int keep = Math.Max(1, Math.Min(12, songs.Count / 2));
				while (recent.Count > keep) recent.RemoveAt(0);
				return pick;
			}
		}

		static List<SongEntry> Scan(string funkin, bool includeBase, bool includeMods, string excluded)
		{
			// Each root pairs a folder with a source label. The base game, when present, is added
			// first, at index 0.
			var roots = new List<KeyValuePair<string, string>>();
			var assets = Path.Combine(funkin, "assets");
			if (Directory.Exists(assets)) roots.Add(new KeyValuePair<string, string>(assets, "Base game"));
			var modsRoot = Path.Combine(funkin, "mods");
			if (Directory.Exists(modsRoot))
				foreach (var dir in Directory.GetDirectories(modsRoot))
					FindModRoots(dir, ModTitle(dir), roots, 0);

			var excludedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var piece in (excluded ?? "").Split(','))
				if (piece.Trim().Length > 0) excludedSet.Add(piece.Trim());

			var results = new List<SongEntry>();
			for (int r = 0; r < roots.Count; r++)
			{
				// Only index 0 labelled "Base game" counts as the base game. A mod titled "Base
				// game" elsewhere is still treated as a mod.
				bool isBase = r == 0 && roots[r].Value == "Base game";
				if (isBase ? !includeBase : !includeMods) continue;
				string songsDir = Path.Combine(Path.Combine(roots[r].Key, "data"), "songs");
				if (!Directory.Exists(songsDir)) continue;
				foreach (var dir in Directory.GetDirectories(songsDir))
					foreach (var file in Directory.GetFiles(dir, "*-chart*.json"))
					{
						try
						{
							var entry = ReadEntry(file, dir, roots, r);
							if (entry != null && !excludedSet.Contains(entry.Id)) results.Add(entry);
						}
						catch (Exception e) { RapBattlePlugin.Log.LogWarning("Skipping " + file + ": " + e.Message); }
					}
			}
			return results;
		}

		// Find folders with a data/ or songs/ folder inside, off a mod's root or up to two
		// folders further in, skipping folders whose names start with _ or .
		static void FindModRoots(string dir, string title, List<KeyValuePair<string, string>> roots, int depth)
		{
			// A folder holding data or songs is taken as a root, and its subfolders are not
			// searched.
			if (Directory.Exists(Path.Combine(dir, "data")) || Directory.Exists(Path.Combine(dir, "songs")))
			{
				roots.Add(new KeyValuePair<string, string>(dir, title));
				return;
			}
			// The mod folder is depth 0, so roots can sit at most two folders below it.
			if (depth >= 2) return;
			foreach (var sub in Directory.GetDirectories(dir))
			{
				var name = Path.GetFileName(sub);
				if (name.StartsWith("_") || name.StartsWith(".")) continue;
				FindModRoots(sub, title, roots, depth + 1);
			}
		}

		static string ModTitle(string dir)
		{
			// A "title" in the polymod metadata, found up to two folders deep, names the mod.
			// Otherwise the folder name is used.
			var meta = FindFile(dir, "_polymod_meta.json", 2);
			if (meta != null)
			{
				try
				{
					var o = JObject.Parse(File.ReadAllText(meta));
					var name = Str(o["title"], null);
					if (!string.IsNullOrEmpty(name)) return name;
				}
				catch (Exception) { }
			}
			return Path.GetFileName(dir);
		}

		static string FindFile(string dir, string name, int depth)
		{
			var file = Path.Combine(dir, name);
			// Depth-first search. The folder itself is checked before its subfolders, and the
			// first match wins.
			if (File.Exists(file)) return file;
			if (depth <= 0) return null;
			foreach (var sub in Directory.GetDirectories(dir))
			{
				var found = FindFile(sub, name, depth - 1);
				if (found != null) return found;
			}
			return null;
		}

		// Builds a song entry from a chart file and its metadata, or returns null when
		// no instrumental is found for it.
		static SongEntry ReadEntry(string chartPath, string songDir, List<KeyValuePair<string, string>> roots, int rootIndex)
		{
			var fileName = Path.GetFileNameWithoutExtension(chartPath);
			// For example, "bopeebo-chart-erect" gives id "bopeebo", rest "-erect" and variation
			// "erect". Plain "bopeebo-chart" gives an empty variation.
			int split = fileName.LastIndexOf("-chart", StringComparison.OrdinalIgnoreCase);
			// A name starting with "-chart" has no id, so it is skipped.
			if (split <= 0) return null;
			string id = fileName.Substring(0, split);
			string rest = fileName.Substring(split + "-chart".Length);
			if (rest.Length > 0 && rest[0] != '-') return null; // e.g. "-chartabc"
			string variation = rest.Length > 1 ? rest.Substring(1) : "";

			var s = new SongEntry();
			s.Id = id; s.Variation = variation; s.ChartPath = chartPath;
			s.Source = roots[rootIndex].Value;
			s.SongName = id;

			string suffix = variation.Length > 0 ? "-" + variation : "";
			// For example, variation "erect" looks for "bopeebo-metadata-erect.json" beside the
			// chart.
			s.MetaPath = Path.Combine(songDir, id + "-metadata" + suffix + ".json");

			string instrumental = null;
			var playerVocalNames = new List<string>();
			var opponentVocalNames = new List<string>();
			if (File.Exists(s.MetaPath))
			{
				var meta = JObject.Parse(File.ReadAllText(s.MetaPath));
				s.SongName = Str(meta["songName"], id);
				s.Artist = Str(meta["artist"], "");
				var pd = meta["playData"] as JObject;
				if (pd != null)
				{
					var diffs = pd["difficulties"] as JArray;
					if (diffs != null) foreach (var d in diffs) s.Difficulties.Add(Str(d, "").ToLowerInvariant());
					var chars = pd["characters"] as JObject;
					if (chars != null)
					{
						instrumental = Str(chars["instrumental"], null);
						AddStrings(chars["playerVocals"] as JArray, playerVocalNames);
						AddStrings(chars["opponentVocals"] as JArray, opponentVocalNames);
						// Without a playerVocals list, the player character's name is used to find
						// the vocals. The opponent works the same way.
						if (playerVocalNames.Count == 0 && chars["player"] != null) playerVocalNames.Add(Str(chars["player"], ""));
						if (opponentVocalNames.Count == 0 && chars["opponent"] != null) opponentVocalNames.Add(Str(chars["opponent"], ""));
					}
				}
				var tcs = meta["timeChanges"] as JArray;
				if (tcs != null) foreach (var tc in tcs)
				{
					// Time changes without a positive bpm are dropped, so BpmTimes and Bpms stay
					// the same length and aligned.
					float bpm = Num(tc["bpm"], 0);
					if (bpm <= 0) continue;
					s.BpmTimes.Add(Num(tc["t"], 0));
					s.Bpms.Add(bpm);
				}
			}

			// Look for the audio in this root's songs folder first, then in every other
			// root's, so a chart can use music that lives elsewhere in the game or its mods.
			var songDirs = new List<string>();
			// Each root's songs/<id> folder is tried, with the chart's own root first.
			songDirs.Add(Path.Combine(Path.Combine(roots[rootIndex].Key, "songs"), s.Id));
			for (int r = 0; r < roots.Count; r++)
				if (r != rootIndex) songDirs.Add(Path.Combine(Path.Combine(roots[r].Key, "songs"), s.Id));

			var instNames = new List<string>();
			// Instrumental names are tried in order: the named instrumental, then the variation's
			// Inst, then plain Inst.ogg.
			if (!string.IsNullOrEmpty(instrumental)) instNames.Add("Inst-" + instrumental + ".ogg");
			instNames.Add("Inst" + suffix + ".ogg");
			instNames.Add("Inst.ogg");
			foreach (var dir in songDirs)
			{
				if (!Directory.Exists(dir)) continue;
				string inst = FirstExisting(dir, instNames);
				if (inst == null) continue;
				s.InstPath = inst;

				foreach (var p in playerVocalNames) AddVoice(dir, p, suffix, s.PlayerVoices);
				foreach (var o in opponentVocalNames) AddVoice(dir, o, suffix, s.OpponentVoices);
				// Character vocals were found, so the generic Voices files are not checked.
				if (s.PlayerVoices.Count > 0 || s.OpponentVoices.Count > 0) break;

				AddIfExists(dir, "Voices" + suffix + ".ogg", s.PlayerVoices);
				// A variation never falls back to the unsuffixed Voices-Player and Voices-Opponent
				// files.
				if (s.PlayerVoices.Count > 0 || suffix.Length > 0) break;
				AddIfExists(dir, "Voices-Player.ogg", s.PlayerVoices);
				AddIfExists(dir, "Voices-Opponent.ogg", s.OpponentVoices);
				// The first folder with an instrumental ends the search, even if it has no vocals.
				break;
			}
			// A chart with no instrumental in any root is left out of the library.
			return s.InstPath == null ? null : s;
		}

		static string FirstExisting(string dir, List<string> names)
		{
			foreach (var n in names) { var f = Path.Combine(dir, n); if (File.Exists(f)) return f; }
			return null;
		}

		// Finds the vocal track for a character, dropping "-suffix" parts of its name
		// one at a time until a file is found.
		static void AddVoice(string dir, string character, string suffix, List<string> into)
		{
			var name = character;
			// For example, character "bf-pixel-holiday" with suffix "-erect" tries
			// Voices-bf-pixel-holiday-erect.ogg, then Voices-bf-pixel-erect.ogg, then
			// Voices-bf-erect.ogg.
			while (name.Length > 0)
			{
				var direct = Path.Combine(dir, "Voices-" + name + suffix + ".ogg");
				if (File.Exists(direct))
				{
					if (!into.Contains(direct)) into.Add(direct);
					return;
				}
				var dash = name.LastIndexOf('-');
				// A name with no dash, or one starting with a dash, cannot be shortened, so the
				// search stops.
				if (dash <= 0) return;
				name = name.Substring(0, dash);
			}
		}

		static void AddIfExists(string dir, string name, List<string> into)
		{
			var file = Path.Combine(dir, name);
			// Duplicate paths are not added twice.
			if (File.Exists(file) && !into.Contains(file)) into.Add(file);
		}

		static void AddStrings(JArray arr, List<string> into)
		{
			if (arr == null) return;
			foreach (var v in arr)
			{
				var s = Str(v, "");
				if (s.Length > 0) into.Add(s);
			}
		}

		internal static string Str(JToken t, string fallback)
		{
			if (t == null || t.Type == JTokenType.Null) return fallback;
			if (t.Type == JTokenType.String) return (string)t;
			// Objects and arrays have no single text value, so the fallback is returned. Numbers
			// and booleans become their text form.
			if (t.Type == JTokenType.Object || t.Type == JTokenType.Array) return fallback;
			return t.ToString();
		}

		internal static float Num(JToken t, float fallback)
		{
			if (t == null) return fallback;
			switch (t.Type)
			{
				case JTokenType.Integer:
				case JTokenType.Float:
					return (float)t;
				case JTokenType.Boolean:
					return (bool)t ? 1f : 0f;
				case JTokenType.String:
					float f;
					// The invariant culture makes "1.5" parse the same whatever the system locale.
					return float.TryParse((string)t, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : fallback;
				default:
					return fallback;
			}
		}

		internal static bool Bool(JToken t, bool fallback)
		{
			if (t == null) return fallback;
			if (t.Type == JTokenType.Boolean) return (bool)t;
			// Any non-zero number counts as true.
			if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return (float)t != 0f;
			if (t.Type == JTokenType.String)
			{
				// The text is trimmed and compared case-insensitively. Any other text returns the
				// fallback.
				var v = ((string)t).Trim().ToLowerInvariant();
				if (v == "true" || v == "1" || v == "yes") return true;
				if (v == "false" || v == "0" || v == "no") return false;
			}
			return fallback;
		}
	}
}
