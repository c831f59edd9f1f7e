using System;
using System.Collections.Generic;
using System.IO;

namespace RapBattle
{
    /// <summary>
    /// Finds the FNF install to play from: a folder whose own files make
    /// Friday Night Funkin' unmistakable (its <c>assets</c> tree with
    /// <c>Funkin.exe</c> or song data). We search the folders stores and
    /// itch actually unpack into, at a sane depth each, never opening
    /// anything but a folder's listing, so a browse is quick even on a
    /// slow drive.
    /// </summary>
    internal static class FnfLocator
    {
        // A cap on the folders one scan lists, so a vast or crawling drive
        // cannot stall it.
        const int MaxFoldersVisited = 6000;

        /// <summary>
        /// Turns a configured folder (or the game's own .exe) into an FNF
        /// install folder, or reports the one it found. Null when nothing
        /// could be played.
        /// </summary>
        internal static string Resolve(string configured)
        {
            // Null becomes empty, and surrounding whitespace and quotes are removed so a quoted
            // path still resolves.
            string cfg = (configured ?? "").Trim().Trim('"');
            // A bare file name gives an empty folder, which IsFnfFolder rejects.
            if (cfg.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                cfg = Path.GetDirectoryName(cfg);
            if (IsFnfFolder(cfg)) return cfg;

            // No configured folder worth the name: walk the folders itch
            // and stores really put games in; the first match is used.
            var roots = new List<KeyValuePair<string, int>>();
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Depth is how many levels below the root are listed: 3 reaches Downloads\a\b\c.
            Add(roots, Path.Combine(home, "Downloads"), 3);
            Add(roots, Environment.GetFolderPath(Environment.SpecialFolder.Desktop), 3);
            Add(roots, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 3);
            Add(roots, Path.Combine(Path.Combine(home, "OneDrive"), "Desktop"), 3);
            Add(roots, Path.Combine(Path.Combine(home, "OneDrive"), "Documents"), 3);
            Add(roots, Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "itch\\apps"), 2);
            Add(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), 2);
            Add(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), 2);
            Add(roots, "C:\\Program Files (x86)\\Steam\\steamapps\\common", 2);
            foreach (DriveInfo d in SafeDrives())
            {
                Add(roots, Path.Combine(d.RootDirectory.FullName, "Games"), 2);
                Add(roots, Path.Combine(d.RootDirectory.FullName, "SteamLibrary\\steamapps\\common"), 2);
            }
            // Home comes last at depth 1, so only its direct subfolders are tried after the
            // likelier places.
            Add(roots, home, 1);
            int visited = 0;
            foreach (KeyValuePair<string, int> root in roots)
            {
                string found = Search(root.Key, root.Value, ref visited);
                if (found != null)
                {
                    RapBattlePlugin.Log.LogInfo("Found Friday Night Funkin' at " + found);
                    return found;
                }
                // The visit count is shared across all roots, so the cap bounds the whole scan,
                // not each root.
                if (visited > MaxFoldersVisited) break;
            }
            return null;
        }

        /// <summary>Adds a search folder with its depth, in priority order.</summary>
        static void Add(List<KeyValuePair<string, int>> roots, string path, int depth)
        {
            if (!string.IsNullOrEmpty(path)) roots.Add(new KeyValuePair<string, int>(path, depth));
        }

        /// <summary>Every fixed drive that is actually there.</summary>
        static IEnumerable<DriveInfo> SafeDrives()
        {
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); }
            catch (Exception) { yield break; }
            foreach (DriveInfo d in drives)
            {
                bool ready;
                // IsReady can throw on a drive that vanishes, so that drive is skipped.
                try { ready = d.DriveType == DriveType.Fixed && d.IsReady; }
                catch (Exception) { ready = false; }
                if (ready) yield return d;
            }
        }

        /// <summary>True when the folder holds an FNF install.</summary>
        internal static bool IsFnfFolder(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            try
            {
                string assets = Path.Combine(path, "assets");
                if (!Directory.Exists(assets)) return false;
                return File.Exists(Path.Combine(path, "Funkin.exe"))
                    || Directory.Exists(Path.Combine(Path.Combine(assets, "data"), "songs"));
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Up to a few levels inside one search folder, with a global cap on
        /// the work done so a broken or vast drive cannot hang the scan.
        /// </summary>
        static string Search(string dir, int depth, ref int visited)
        {
            if (visited > MaxFoldersVisited) return null;
            // Counted before the existence check, so missing roots also use up the budget.
            visited++;
            try
            {
                if (!Directory.Exists(dir)) return null;
                // The install can sit right at this folder.
                if (File.Exists(Path.Combine(dir, "Funkin.exe")) && IsFnfFolder(dir)) return dir;
                if (depth <= 0) return null;
                foreach (string child in Directory.GetDirectories(dir))
                {
                    string name = Path.GetFileName(child);
                    // Hidden, system and package folders are skipped to save budget.
                    if (name.StartsWith(".") || name.StartsWith("$") ||
                        name == "node_modules" || name == "Windows") continue;
                    string found = Search(child, depth - 1, ref visited);
                    if (found != null) return found;
                }
            }
            catch (Exception) { }
            return null;
        }
    }
}
