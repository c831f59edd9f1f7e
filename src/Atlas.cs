/*
 * Loads a sprite sheet texture plus its XML frame list and groups the frames into animations. Load
 * reads each SubTexture tag with regexes, turns its pixel rectangle into bottom-up UV coordinates
 * and trim offsets, and files it under its name minus trailing digits. Frames within an animation
 * are ordered by those digits. Anim and Frame then look animations up by that prefix.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace RapBattle
{
    // One frame inside the sheet, in texture space ready for Graphics.DrawTexture.
    internal class AtlasFrame
    {
        public Rect Uv;             // cropped pixels, v measured from the bottom up
        public float W, H;          // cropped pixel size
        public float OffX, OffY;    // where the cropped pixels go inside the un-cropped frame:
        public float FrameW, FrameH;// un-cropped frame size -- this is what keeps feet planted
    }

    // A Sparrow sheet off disk (.png + .xml).
    internal class Atlas
    {
        public Texture2D Texture;
        private readonly Dictionary<string, List<AtlasFrame>> anims = new Dictionary<string, List<AtlasFrame>>();

        /// <summary>
        /// Captures the attribute text of each SubTexture tag, self-closing or not; Attr then pulls
        /// only double-quoted name="value" pairs from it.
        /// </summary>
        private static readonly Regex SubTexture = new Regex(@"<SubTexture\s+([^>]*?)/?>", RegexOptions.Compiled);
        private static readonly Regex Attr = new Regex(@"(\w+)\s*=\s*""([^""]*)""", RegexOptions.Compiled);
        private static readonly Regex Spaces = new Regex(@"\s+", RegexOptions.Compiled);

        public static Atlas Load(string png, string xml)
        {
            Texture2D tex = FnfAssets.LoadTexture(png);
            // Returns null when the texture fails to load or the XML is absent, so callers must
            // handle a null atlas.
            if (tex == null || !File.Exists(xml)) return null;
            var atlas = new Atlas { Texture = tex };
            // SortedList keyed by frame index keeps frames in numeric order whatever their order
            // in the XML; a repeated index overwrites the earlier frame.
            var seen = new Dictionary<string, SortedList<int, AtlasFrame>>();
            foreach (Match m in SubTexture.Matches(File.ReadAllText(xml)))
            {
                var a = new Dictionary<string, string>();
                foreach (Match am in Attr.Matches(m.Groups[1].Value)) a[am.Groups[1].Value] = am.Groups[2].Value;
                if (!a.TryGetValue("name", out string name)) continue;
                var f = new AtlasFrame();
                float x = F(a, "x"), y = F(a, "y");
                f.W = F(a, "width"); f.H = F(a, "height");
                // Flips v because the XML y counts down from the top. Example: texture height
                // 1000, y 100, height 200 gives v = 1 - 300/1000 = 0.7 and a UV height of 0.2.
                f.Uv = new Rect(x / tex.width, 1f - (y + f.H) / tex.height, f.W / tex.width, f.H / tex.height);
                // Trimmed frames carry frameX/frameY as zero or negative, so negating gives a
                // positive offset: frameX -5 puts the pixels 5 right inside the full frame.
                f.OffX = -F(a, "frameX"); f.OffY = -F(a, "frameY");
                // Untrimmed frames lack frameWidth/frameHeight, so the full frame equals the
                // cropped size.
                f.FrameW = a.ContainsKey("frameWidth") ? F(a, "frameWidth") : f.W;
                f.FrameH = a.ContainsKey("frameHeight") ? F(a, "frameHeight") : f.H;
                // "idle dance0008" -> prefix "idle dance", index 8 (the trailing digits are the index)
                int i = 0;
                while (i < name.Length && char.IsDigit(name[name.Length - 1 - i])) i++;
                // Collapses whitespace runs and trims, so "idle  dance 0008" and "idle dance0008"
                // land under the same prefix.
                string prefix = Spaces.Replace(name.Substring(0, name.Length - i), " ").Trim();
                int index = 0;
                // A name with no trailing digits, or with digits too long for int, keeps index 0.
                if (i > 0) int.TryParse(name.Substring(name.Length - i), out index);
                if (!seen.TryGetValue(prefix, out var frames)) seen[prefix] = frames = new SortedList<int, AtlasFrame>();
                frames[index] = f;
            }
            foreach (var kv in seen) atlas.anims[kv.Key] = new List<AtlasFrame>(kv.Value.Values);
            return atlas;
        }

        /// <summary>
        /// Missing or unparsable attributes read as 0; invariant culture makes "." the decimal
        /// point.
        /// </summary>
        private static float F(Dictionary<string, string> a, string key)
            => a.TryGetValue(key, out string s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;

        public List<AtlasFrame> Anim(string prefix) => anims.TryGetValue(prefix, out var l) ? l : null;
        public AtlasFrame Frame(string prefix, int index)
        {
            List<AtlasFrame> l = Anim(prefix);
            // Clamps the index, so an index past the end returns the last frame and a negative one
            // the first.
            return l == null || l.Count == 0 ? null : l[Mathf.Clamp(index, 0, l.Count - 1)];
        }
    }

}
