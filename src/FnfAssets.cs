using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace RapBattle
{
    /// <summary>
    /// The real Friday Night Funkin' art for the note highway: the note and
    /// strumline sprite atlases, the hold-note body art, and the sing sounds.
    /// Everything is read off the player's own game install at run time (it is
    /// never shipped with the mod), so the board is FNF's own visuals on a rap
    /// battle's stage. Every piece is optional: a missing file leaves its slot
    /// empty.
    /// </summary>
    internal static class FnfAssets
    {
        internal static Atlas Notes;
        internal static Atlas Strums;
        internal static Atlas Splashes;
        internal static Texture2D Holds;
        internal static Texture2D HealthBar;

        // The hit rating and combo counter: Funkin's own judgement art (a
        // Sick / Good / Bad / Shit popup and the 0-9 digits).
        internal static Texture2D[] Ratings = new Texture2D[4];
        internal static Texture2D[] Digits = new Texture2D[10];
        internal static Texture2D Combo;
        internal static AudioClip LossSound;

        // The countdown: Funkin's own cards and its countdown voice.
        internal static Texture2D[] Countdown = new Texture2D[3];
        internal static AudioClip[] CountdownSounds = new AudioClip[4];
        internal static AudioClip[] MissSounds = new AudioClip[3];

        // Drawn in code, so any Unity version has it: a soft radial falloff
        // for the sustain halo, and a standing ring for the strumline pads.
        internal static Texture2D Vignette;
        internal static Texture2D Ring;

        // The game's own pixel typeface, when found, drives every label.
        internal static Font Font;

        static string loadedFrom;
        static bool soundsLoaded;
        static bool fontSearched;

        /// <summary>
        /// Loads the textures off the player's own install. Textures need no
        /// coroutine, so this can run lazily the first time a match is built.
        /// Re-reads when the folder changes.
        /// </summary>
        internal static void EnsureTextures()
        {
            string folder = SongLibrary.FunkinFolder;
            // A null folder matches the initial null, so nothing loads until a folder is set, and
            // Path.Combine never sees null. Asking again for the same folder does nothing.
            if (loadedFrom == folder) return;
            // Recorded before loading, so a folder with missing art is read once, not on every
            // match build.
            loadedFrom = folder;
            // The last folder's textures are never unloaded on their own.
            var old = new List<Texture2D> { Holds, HealthBar, Combo };
            // Only each atlas's texture is destroyed; the Atlas objects themselves are simply
            // replaced.
            foreach (Atlas a in new[] { Notes, Strums, Splashes }) if (a != null) old.Add(a.Texture);
            old.AddRange(Ratings); old.AddRange(Digits); old.AddRange(Countdown);
            foreach (Texture2D t in old) if (t != null) UnityEngine.Object.Destroy(t);

            string shared = Path.Combine(Path.Combine(folder, "assets"), "shared");
            string images = Path.Combine(shared, "images");
            Notes = Atlas.Load(Path.Combine(images, "notes.png"), Path.Combine(images, "notes.xml"));
            Strums = Atlas.Load(Path.Combine(images, "noteStrumline.png"),
                Path.Combine(images, "noteStrumline.xml"));
            Splashes = Atlas.Load(Path.Combine(images, "noteSplashes.png"),
                Path.Combine(images, "noteSplashes.xml"));
            Holds = LoadTexture(Path.Combine(images, "NOTE_hold_assets.png"));
            HealthBar = LoadTexture(Path.Combine(images, "healthBar.png"));

            // The hit rating (top of the highway) is the real thing too:
            // Funkin's Sick / Good / Bad / Shit popup and the 0-9 digits of
            // the combo counter. Each is optional.
            string popup = Path.Combine(folder, Path.Combine("assets",
                Path.Combine("images", Path.Combine("ui", Path.Combine("popup", "funkin")))));
            // This order fixes the Ratings index: 0 sick, 1 good, 2 bad, 3 shit.
            string[] ratingNames = { "sick", "good", "bad", "shit" };
            for (int i = 0; i < ratingNames.Length; i++)
                Ratings[i] = LoadTexture(Path.Combine(popup, ratingNames[i] + ".png"));
            for (int d = 0; d < 10; d++)
                Digits[d] = LoadTexture(Path.Combine(popup, "num" + d + ".png"));
            Combo = LoadTexture(Path.Combine(popup, "combo.png"));

            // The countdown cards that flash over the stage at the start of a
            // battle.
            string cardsDir = Path.Combine(images,
                Path.Combine("ui", Path.Combine("countdown", "funkin")));
            string[] cardNames = { "ready", "set", "go" };
            // Index 0 ready, 1 set, 2 go. There are four countdown sounds but only three cards.
            for (int i = 0; i < 3; i++)
                Countdown[i] = LoadTexture(Path.Combine(cardsDir, cardNames[i] + ".png"));

            // Built once and reused across folder changes.
            if (Vignette == null) Vignette = MakeRadial(128, ring: false);
            if (Ring == null) Ring = MakeRadial(128, ring: true);
            if (Font == null) Font = FindFont();

            RapBattlePlugin.Log.LogInfo("FNF art: notes " + (Notes != null)
                + ", strums " + (Strums != null) + ", splashes " + (Splashes != null)
                + ", holds " + (Holds != null) + ", font "
                + (Font != null ? Font.name : "default"));
        }

        /// <summary>Loads the countdown, miss and game-over sounds.</summary>
        internal static IEnumerator EnsureSounds()
        {
            if (soundsLoaded) yield break;
            // Set before the first yield, so a second caller returns at once, even while loading
            // is still under way. Missing files leave null slots that are never retried.
            soundsLoaded = true;
            string shared = Path.Combine(Path.Combine(
                Path.Combine(SongLibrary.FunkinFolder, "assets"), "shared"), "sounds");
            string dir = Path.Combine(shared, Path.Combine("gameplay", Path.Combine("countdown", "funkin")));
            // Slots 0 to 3 hold three, two, one, go.
            string[] names = { "introTHREE", "introTWO", "introONE", "introGO" };
            for (int i = 0; i < 4; i++)
            {
                // Copied so each callback writes its own slot rather than reading the shared loop
                // variable.
                int slot = i;
                yield return LoadClip(Path.Combine(dir, names[i] + ".ogg"), false,
                    deliver => { CountdownSounds[slot] = deliver; });
            }
            for (int i = 0; i < 3; i++)
            {
                int slot = i;
                // missnote1 to missnote3 go to slots 0 to 2.
                yield return LoadClip(Path.Combine(shared, "missnote" + (i + 1) + ".ogg"),
                    false, deliver => { MissSounds[slot] = deliver; });
            }
            yield return LoadClip(Path.Combine(shared,
                Path.Combine("gameplay", Path.Combine("gameover", "fnf_loss_sfx.ogg"))),
                false, deliver => { LossSound = deliver; });
        }

        internal static Texture2D LoadTexture(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // The 2x2 size is only a placeholder; LoadImage resizes the texture to the file's
                // dimensions.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // false keeps the pixel data readable on the CPU.
                if (!t.LoadImage(File.ReadAllBytes(path), false)) return null;
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                t.hideFlags = HideFlags.HideAndDontSave;
                return t;
            }
            catch (Exception e)
            {
                RapBattlePlugin.Log.LogWarning("Could not load " + path + ": " + e.Message);
                return null;
            }
        }

        internal static IEnumerator LoadClip(string path, bool compressed,
            Action<AudioClip> done)
        {
            // An absent file reports null through done rather than an error, so callers always get
            // one callback.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                done(null);
                yield break;
            }
            using (var www = UnityWebRequestMultimedia.GetAudioClip(
                FileUrl(path), AudioType.OGGVORBIS))
            {
                var dh = www.downloadHandler as DownloadHandlerAudioClip;
                // false stores the clip decoded rather than compressed.
                if (dh != null) dh.compressed = compressed;
                yield return www.SendWebRequest();
                AudioClip clip = null;
                if (www.result == UnityWebRequest.Result.Success)
                {
                    // GetContent can throw on a file that is not valid Ogg Vorbis; that counts as
                    // no clip.
                    try { clip = DownloadHandlerAudioClip.GetContent(www); }
                    catch (Exception e)
                    {
                        RapBattlePlugin.Log.LogWarning("Could not decode " + path + ": " + e.Message);
                    }
                }
                else
                {
                    RapBattlePlugin.Log.LogWarning("Could not load " + path + ": " + www.error);
                }
                // For example, missnote1.ogg gives the clip name "missnote1".
                if (clip != null) clip.name = Path.GetFileNameWithoutExtension(path);
                done(clip);
            }
        }

        // A Windows path as a file:// URI. Each segment is escaped on its
        // own, so the "#" and apostrophes in real song names survive.
        static string FileUrl(string path)
        {
            string p = Path.GetFullPath(path).Replace('\\', '/');
            string[] parts = p.Split('/');
            var sb = new System.Text.StringBuilder("file:///");
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0) sb.Append('/');
                // The drive segment is left unescaped, since escaping its colon would give "C%3A".
                sb.Append(i == 0 && parts[i].EndsWith(":") ? parts[i] : Uri.EscapeDataString(parts[i]));
            }
            return sb.ToString();
        }

        // ---- generated art ------------------------------------------------
        static Texture2D MakeRadial(int size, bool ring)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            var px = new Color[size * size];
            // c is the pixel centre, 63.5 for size 128. r is 1 at the middle of each edge and
            // about 1.41 in the corners.
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float r = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    float a;
                    // Ring: alpha is 1 at r = 0.86 and falls linearly to 0 at 0.76 and 0.96.
                    // Vignette: alpha is 0 up to r = 0.45 and eases to 1 by r = 1.15, so the
                    // centre is clear and the corners are opaque.
                    if (ring) a = Mathf.Clamp01(1f - Mathf.Abs(r - 0.86f) / 0.1f);
                    else a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1.15f, r));
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        internal static Font GetFont()
        {
            // fontSearched makes a failed search run only once through here. EnsureTextures still
            // searches again on each folder change while Font is null.
            if (Font == null && !fontSearched)
            {
                fontSearched = true;
                Font = FindFont();
            }
            return Font;
        }

        /// <summary>The game's own VCR-style font, when one is loaded.</summary>
        static Font FindFont()
        {
            Font fallback = null;
            // Only fonts already in memory are seen. A name containing "vcr" wins at once;
            // otherwise the first "mono" or "pixel" match is used. The match ignores case.
            Font[] all = Resources.FindObjectsOfTypeAll<Font>();
            for (int i = 0; i < all.Length; i++)
            {
                string n = all[i].name.ToLowerInvariant();
                if (n.Contains("vcr")) return all[i];
                if (fallback == null && (n.Contains("mono") || n.Contains("pixel")))
                    fallback = all[i];
            }
            return fallback;
        }
    }
}
