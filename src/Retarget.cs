using System;
using System.Collections.Generic;
using UnityEngine;

namespace RapBattle;

/// <summary>What a model is made of, measured off its bones with every pose reset: each bone's rest
/// orientation relative to the body, which body part it is, and which of the rig's clips are its own.</summary>
internal class RigInfo
{
    public string Key;
    public readonly Dictionary<string, Quaternion> RestBody = new Dictionary<string, Quaternion>();

    /// <summary>Path -> body part, for every bone a name could be read from.</summary>
    public readonly Dictionary<string, string> PartOf = new Dictionary<string, string>();

    public readonly Dictionary<string, string> PathOfPart = new Dictionary<string, string>();

    public readonly HashSet<string> Clips = new HashSet<string>();
    public string IdleClip = "";

    private static readonly Dictionary<string, RigInfo> cache = new Dictionary<string, RigInfo>();

    /// <summary>
    /// Root and every bone are reset first, so a rest orientation holds no pose; each is the bone's
    /// world rotation seen from the body frame.
    /// </summary>
    public static RigInfo Capture(PoseRig rig, string key)
    {
        var ri = new RigInfo { Key = key };
        rig.ResetRoot();
        rig.ResetBones();
        Quaternion inv = Quaternion.Inverse(rig.BodyFrame());
        for (int i = 0; i < rig.Bones.Count; i++)
        {
            Transform b = rig.Bones[i];
            if (b == null) continue;
            string path = rig.Paths[i];
            ri.RestBody[path] = inv * b.rotation;
            string part = BodyParts.Of(b.name, path);
            // A part already taken by an ancestor moves one step down its chain, so a second bone
            // read as "spine" below the first becomes "chest". Taken by a non-ancestor, or past
            // the chain's end, the bone gets no part.
            while (part != null && ri.PathOfPart.TryGetValue(part, out string above))
                part = path.StartsWith(above + "/", StringComparison.Ordinal) ? BodyParts.Next(part) : null;
            if (part != null)
            {
                ri.PartOf[path] = part;
                ri.PathOfPart[part] = path;
            }
        }
        foreach (AnimationClip c in rig.Clips)
        {
            ri.Clips.Add(c.name);
            // The first clip whose name holds "idle" in any case; stays empty when none does.
            if (ri.IdleClip.Length == 0 && c.name.ToLowerInvariant().Contains("idle")) ri.IdleClip = c.name;
        }
        cache[key] = ri;
        return ri;
    }

    /// <summary>Measured once, off a throwaway instance parked far out of the way.</summary>
    public static RigInfo For(string key)
    {
        // Only a finished Capture is cached, so a key that gives null is measured again on every
        // call.
        if (cache.TryGetValue(key, out RigInfo ri)) return ri;
        var far = new Vector3(0f, -5000f, 0f);
        try
        {
            if (key == "V1")
            {
                V1Body v = V1Body.Create(far, Vector3.forward, 3.5f);
                if (v == null) return null;
                try
                {
                    return Capture(new PoseRig(v.Model, v.Animator, v.Root.transform, v.MicBone) { Height = v.Height }, key);
                }
                finally { v.Destroy(); }
            }
            if (!TryType(key, out EnemyType type)) return null;
            EnemyDummy d = EnemyDummy.Create(type, far, Vector3.forward);
            if (d == null) return null;
            try
            {
                return Capture(new PoseRig(d.Animator != null ? d.Animator.transform : d.Model, d.Animator, d.Root.transform)
                    { Height = d.Height }, key);
            }
            finally { d.Destroy(); }
        }
        catch (Exception e)
        {
            RapBattlePlugin.Log.LogWarning($"Couldn't measure {key}'s skeleton: {e.Message}");
            return null;
        }
    }

    public static bool TryType(string key, out EnemyType type)
    {
        type = default;
        try
        {
            // Checked before Parse, which would also take a number or a comma list; a null key
            // throws here and ends in false.
            if (!Enum.IsDefined(typeof(EnemyType), key)) return false;
            type = (EnemyType)Enum.Parse(typeof(EnemyType), key);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static string Nice(string key)
    {
        return TryType(key, out EnemyType t) ? EnemyDummy.Nice(t) : key;
    }
}

/// <summary>
/// Puts a pose or timeline another thing was written for onto this one, bone for bone. Bones match by
/// path, else by the body part they are, else by the bone's own name. Rotations carry by going from this
/// thing's body into the other's, so an elbow that gets bent the same way on both bends on both.
/// </summary>
internal static class Retarget
{
    public static PoseAnim Convert(PoseAnim src, RigInfo from, RigInfo to)
    {
        PoseAnim a = src.Clone();
        if (from == null || to == null || from.Key == to.Key) return a;
        for (int i = 0; i < a.Frames.Count; i++) a.Frames[i] = Convert(a.Frames[i], from, to);
        return a;
    }

    private static PoseFrame Convert(PoseFrame src, RigInfo from, RigInfo to)
    {
        PoseFrame f = src.Clone();
        f.Bones = new Dictionary<string, Vector3>();
        f.Moves = new Dictionary<string, Vector3>();
        foreach (KeyValuePair<string, Vector3> kv in src.Bones)
        {
            string path = Map(kv.Key, from, to);
            if (path == null) continue;
            if (from.RestBody.TryGetValue(kv.Key, out Quaternion fr) && to.RestBody.TryGetValue(path, out Quaternion tr))
            {
                // The rotation goes into body space through the source bone's rest, then into the
                // target bone's frame through its rest. The bend stays about the same body axis
                // whatever the bones' local axes.
                Quaternion d = fr * Quaternion.Euler(kv.Value) * Quaternion.Inverse(fr);
                f.Bones[path] = Euler180((Quaternion.Inverse(tr) * d * tr).eulerAngles);
            }
            else f.Bones[path] = kv.Value;
        }
        foreach (KeyValuePair<string, Vector3> kv in src.Moves)
        {
            string path = Map(kv.Key, from, to);
            // Offsets are copied as they are, not turned into the target bone's axes.
            if (path != null) f.Moves[path] = kv.Value;
        }
        // A base clip the target lacks falls back to its idle from the start, which is empty if it
        // has none.
        if (!string.IsNullOrEmpty(f.BaseClip) && !to.Clips.Contains(f.BaseClip))
        {
            f.BaseClip = to.IdleClip;
            f.BaseTime = 0f;
        }
        return f;
    }

    private static string Map(string path, RigInfo from, RigInfo to)
    {
        // Exact path, then same body part, then last path segment ignoring case, where the first
        // match in key order wins. Null drops the bone, and two source bones landing on one path
        // leave the later.
        if (to.RestBody.ContainsKey(path)) return path;
        if (from.PartOf.TryGetValue(path, out string part) && to.PathOfPart.TryGetValue(part, out string same)) return same;
        string name = path.Substring(path.LastIndexOf('/') + 1);
        foreach (string p in to.RestBody.Keys)
            if (string.Equals(p.Substring(p.LastIndexOf('/') + 1), name, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    /// Euler angles come back 0-360; -90° stored as 270 animates the long way round. `eulerAngles` is a
    /// normalized view of the pose, so putting them back in deltas loses nothing.
    public static Vector3 Euler180(Vector3 e)
    {
        // DeltaAngle folds each angle into -180..180: 270 becomes -90, 90 stays 90.
        return new Vector3(Mathf.DeltaAngle(0f, e.x), Mathf.DeltaAngle(0f, e.y), Mathf.DeltaAngle(0f, e.z));
    }

    /// `add` riding on top of `top`, in euler deltas. Quaternions, for the same reason Euler180 is.
    public static Vector3 Compose(Vector3 top, Vector3 add)
    {
        // `add` is multiplied on the right, so it turns in the frame `top` leaves behind.
        return Euler180((Quaternion.Euler(top) * Quaternion.Euler(add)).eulerAngles);
    }
}

/// <summary>
/// A bone's name, read down to a part of the body. Matching on family means `forearm` has to be looked
/// for before `arm` and `spine_02` before `spine`, and names holding a finger word are leaves:
/// "Spine_end", "palmIndex_L", "pinky_01_R" map to no part.
/// </summary>
internal static class BodyParts
{
    private static readonly string[] FingerWords =
        { "finger", "thumb", "index", "pinky", "ring", "middle", "_end", ".end", "nub" };

    /// Bend order, bone by bone: the same part on the next bone in the body is the next entry.
    private static readonly string[][] Chains = new[]
    {
        new[] { "spine", "chest" },
        new[] { "neck", "head" },
        new[] { "shoulder", "upperarm", "forearm", "hand" },
        new[] { "thigh", "shin", "foot", "toe" },
    };

    public static string Of(string boneName, string path)
    {
        // Bones under the mic keep their own name behind "mic/", apart from the body's parts.
        if (PoseRig.IsMicBone(path)) return "mic/" + boneName.ToLowerInvariant();
        string n = boneName.ToLowerInvariant();
        int colon = n.LastIndexOf(':');
        // Anything up to the last colon is dropped: "rig:Spine2" reads as "spine2".
        if (colon >= 0) n = n.Substring(colon + 1);
        foreach (string w in FingerWords) if (n.Contains(w)) return null;
        if (n == "spine") return "hips";                                         // Ultrakill's pelvis bone
        if (n == "spine.001" || n == "spine.002") return "spine";                // its lower back
        if (n == "spine.003") return "chest";
        if (n == "spine.004" || n == "spine.005") return "neck";
        if (n == "spine.006") return "head";
        if (n.Contains("head") && !n.Contains("top")) return "head";
        if (n.Contains("neck")) return "neck";
        if (n.Contains("pelvis") || n.Contains("hips") || n == "hip" || n == "root_hips") return "hips";
        if (n.Contains("chest") || n.Contains("torso") || n.Contains("spine2") || n.Contains("spine3")
            || n.Contains("spine_02") || n.Contains("spine_03")) return "chest";
        if (n.Contains("spine")) return "spine";
        string s = Side(n);
        // Limbs need a side; a limb name with none gives no part.
        if (s.Length == 0) return null;
        if (n.Contains("hand") || n.Contains("wrist") || n.Contains("palm")) return "hand" + s;
        if (n.Contains("forearm") || n.Contains("lowerarm") || n.Contains("lower_arm") || n.Contains("elbow")) return "forearm" + s;
        if (n.Contains("shoulder") || n.Contains("clavicle")) return "shoulder" + s;
        if (n.Contains("arm")) return "upperarm" + s;
        if (n.Contains("toe")) return "toe" + s;
        if (n.Contains("foot") || n.Contains("ankle")) return "foot" + s;
        // Shin words come before "leg", which "lowerleg" and "lower_leg" also hold.
        if (n.Contains("shin") || n.Contains("calf") || n.Contains("lowerleg") || n.Contains("lower_leg") || n.Contains("knee")) return "shin" + s;
        if (n.Contains("thigh") || n.Contains("leg")) return "thigh" + s;
        return null;
    }

    /// The same part further along its chain. Null just off either end, and for parts that don't chain.
    public static string Next(string part)
    {
        // The side is carried over: "forearm.l" gives "hand.l", while "hand.l" and "hips" give
        // null.
        string s = part.EndsWith(".l") || part.EndsWith(".r") ? part.Substring(part.Length - 2) : "";
        string name = part.Substring(0, part.Length - s.Length);
        foreach (string[] c in Chains)
        {
            int i = Array.IndexOf(c, name);
            if (i >= 0) return i + 1 < c.Length ? c[i + 1] + s : null;
        }
        return null;
    }

    private static string Side(string n)
    {
        if (IsSide(n, true)) return ".l";
        if (IsSide(n, false)) return ".r";
        return "";
    }

    internal static bool IsSide(string n, bool left)
    {
        string x = left ? "l" : "r";
        return n.EndsWith("." + x) || n.EndsWith("_" + x) || n.EndsWith(" " + x) || n.StartsWith(x + "_") || n.StartsWith(x + ".")
            || n.Contains(left ? "left" : "right") || n.Contains("." + x + ".") || n.Contains("_" + x + "_");
    }
}
