using System;
using System.Collections.Generic;
using UnityEngine;

namespace RapBattle
{
    // One fighter, treated as a set of bones rather than a fixed chain. Bones are discovered by
    // walking the hierarchy and keyed by their path, so adding a bone never means changing code.
    //
    // A mic attached to a hand can be passed in as an extra; it lives under the reserved "@mic"
    // prefix.
    internal class PoseRig
    {
        public readonly Transform Root;
        public readonly Transform Facing;

        public readonly List<Transform> Bones = new List<Transform>();
        public readonly List<string> Paths = new List<string>();
        public readonly List<int> Depths = new List<int>();

        // Body height, used to scale stored translations.
        public float Height = 3f;

        // The clips the rig's animator holds, keyed by name; only clips with a real length count.
        public readonly List<AnimationClip> Clips = new List<AnimationClip>();

        readonly Dictionary<string, int> pathIndex = new Dictionary<string, int>();
        readonly Dictionary<string, AnimationClip> clipMap = new Dictionary<string, AnimationClip>();

        // The clip with the given name, or null when this rig's animator does not hold it.
        public AnimationClip Clip(string name)
        {
            if (string.IsNullOrEmpty(name) || !clipMap.TryGetValue(name, out var c)) return null;
            return c;
        }

        public readonly Animator Anim;
        public float FacingYaw;

        readonly Vector3[] restPos;
        readonly Quaternion[] restRot;
        readonly Vector3 rootPos, rootScale;
        readonly Vector3 animPos, animScale;
        readonly Quaternion rootRot, animRot;
        readonly bool animWasEnabled, keepWas;
        readonly Quaternion[] bufA, bufB;
        readonly Vector3[] posA, posB;
        bool frozen;
        bool sampleFailed;

        public PoseRig(Transform root, Animator anim, Transform facing)
            : this(root, anim, facing, null) { }

        public PoseRig(Transform root, Animator anim, Transform facing, Transform extra)
        {
            Root = root;
            Anim = anim;
            // Without a separate facing transform, the root's own axes define the front.
            Facing = facing != null ? facing : root;

            rootPos = root.localPosition;
            rootRot = root.localRotation;
            rootScale = root.localScale;

            // Rooted at the animator rather than the fighter when there is one.
            var skel = anim != null ? anim.transform : root;

            // What the animator's transform and state were, so Restore can put them back.
            if (anim != null)
            {
                animPos = anim.transform.localPosition;
                animRot = anim.transform.localRotation;
                animScale = anim.transform.localScale;
                animWasEnabled = anim.enabled;
                keepWas = anim.keepAnimatorStateOnDisable;

                // Clips with no real duration are skipped.
                if (anim.runtimeAnimatorController != null)
                {
                    foreach (var c in anim.runtimeAnimatorController.animationClips)
                    {
                        // Clips are matched by name, and the first clip with a given name wins.
                        if (c != null && c.length > 0.01f && !clipMap.ContainsKey(c.name))
                        {
                            clipMap[c.name] = c;
                            Clips.Add(c);
                        }
                    }
                }
            }

            // Bones are whatever the skinned meshes use, plus their parents up to the skeleton's
            // root. A rig with no skinned mesh falls back to everything down to a depth of 14.
            var skinned = new HashSet<Transform>();
            foreach (var smr in skel.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The parent walk stops at the skeleton's root or at the first transform already
                // in the set, because that transform's ancestors were added when it was. This also
                // guarantees that every skinned bone's ancestors are kept, so the recursion in
                // Walk can reach each one.
                foreach (var b in smr.bones)
                    for (var t = b; t != null && t != skel && skinned.Add(t); t = t.parent) { }
            }

            Walk(skel, "", 0, skinned);

            // A mic outside the body's hierarchy still gets bones at "@mic/...".
            if (extra != null) AddExtra(extra, "@mic/" + extra.name, 0);

            // Every per-bone array is sized here, once. Bones must not be added after this, or the
            // indexes would run past these arrays.
            restPos = new Vector3[Bones.Count];
            restRot = new Quaternion[Bones.Count];
            bufA = new Quaternion[Bones.Count];
            bufB = new Quaternion[Bones.Count];
            posA = new Vector3[Bones.Count];
            posB = new Vector3[Bones.Count];
            for (var i = 0; i < Bones.Count; i++)
            {
                restPos[i] = Bones[i].localPosition;
                restRot[i] = Bones[i].localRotation;
            }
        }

        void Walk(Transform t, string path, int depth, HashSet<Transform> skinned)
        {
            foreach (Transform c in t)
            {
                // A childless mesh holder that no skin uses is not a bone.
                if (c.GetComponent<Renderer>() != null && c.childCount == 0 && !skinned.Contains(c))
                    continue;
                var p = path.Length == 0 ? c.name : path + "/" + c.name;
                // In the fallback, depth counts from 0 at the skeleton's direct children, so
                // levels 0 to 13 are kept.
                var keep = skinned.Count == 0 ? depth < 14 : skinned.Contains(c);
                // Sibling transforms with the same name give the same path; only the first one
                // found becomes a bone.
                if (keep && !pathIndex.ContainsKey(p))
                {
                    pathIndex[p] = Bones.Count;
                    Bones.Add(c);
                    Paths.Add(p);
                    Depths.Add(depth);
                }
                // With skinned bones, recursion stops at any child not kept. That is safe only
                // because the set already holds every ancestor of a skinned bone.
                if (keep || skinned.Count == 0) Walk(c, p, depth + 1, skinned);
            }
        }

        void AddExtra(Transform t, string path, int depth)
        {
            if (pathIndex.ContainsKey(path)) return;
            pathIndex[path] = Bones.Count;
            Bones.Add(t);
            Paths.Add(path);
            Depths.Add(depth);
            foreach (Transform c in t)
                if (c.GetComponent<Renderer>() == null)   // rendered children are models, not bones
                    AddExtra(c, path + "/" + c.name, depth + 1);
        }

        // Marks a path as not a skeleton bone, so the two sets cannot interleave.
        public const string MicPrefix = "@mic";
        public static bool IsMicBone(string path) =>
            path.StartsWith(MicPrefix + "/", StringComparison.Ordinal);

        public Quaternion RestRot(int i) => restRot[i];

        /// <summary>
        /// Returns -1 for a path that is not a bone; callers skip those.
        /// </summary>
        public int IndexOf(string path) => pathIndex.TryGetValue(path, out var i) ? i : -1;

        // False without an animator or clips, and from the first sampling error on.
        public bool CanSample => Anim != null && Clips.Count > 0 && !sampleFailed;

        public void Freeze()
        {
            // Calling this twice does nothing. The animator's original flags were saved at
            // construction, and Restore puts those back.
            if (frozen || Anim == null) return;
            frozen = true;
            // A disabled animator keeps its bones where it left them.
            Anim.keepAnimatorStateOnDisable = true;
            Anim.enabled = false;
        }

        public void Restore()
        {
            ResetBones();
            if (Root != null)
            {
                Root.localPosition = rootPos;
                Root.localRotation = rootRot;
                Root.localScale = rootScale;
            }
            if (Anim != null)
            {
                RestoreAnimTransform();
                Anim.enabled = animWasEnabled;
                Anim.keepAnimatorStateOnDisable = keepWas;
            }
            frozen = false;
        }

        // The root back to where it started, turned by FacingYaw.
        public void ResetRoot()
        {
            if (Root == null) return;
            Root.localPosition = rootPos;
            Root.localRotation = rootRot;
            Root.localScale = rootScale;
            if (Mathf.Abs(FacingYaw) > .01f)
                Root.rotation = Quaternion.AngleAxis(FacingYaw, Facing.up) * Root.rotation;
        }

        // Every part back to its imported value.
        public void ResetBones()
        {
            for (var i = 0; i < Bones.Count; i++)
                if (Bones[i] != null)
                {
                    Bones[i].localPosition = restPos[i];
                    Bones[i].localRotation = restRot[i];
                }
        }

        private void RestoreAnimTransform()
        {
            // An animation may have moved the animator's own transform; put it back.
            if (Anim == null || Anim.transform == Root) return;
            Anim.transform.localPosition = animPos;
            Anim.transform.localRotation = animRot;
            Anim.transform.localScale = animScale;
        }

        // Samples a clip onto the body. Reports whether the clip was actually written.
        public bool Sample(AnimationClip clip, float t01)
        {
            if (clip == null || Anim == null || sampleFailed) return false;
            // The root has to come out where it was after the sample.
            var rp = Root.localPosition;
            var rs = Root.localScale;
            var rr = Root.localRotation;
            try
            {
                clip.SampleAnimation(Anim.gameObject, clip.length * Mathf.Clamp01(t01));
            }
            catch (Exception e)
            {
                // Once set, this flag is never cleared. Every later Sample returns false, and
                // CanSample stays false.
                sampleFailed = true;
                RapBattlePlugin.Log.LogWarning(
                    $"Posing from animation clips failed ({e.Message}); using bone offsets only.");
                return false;
            }
            // Sampling writes every transform the clip reaches, the animator's own included.
            RestoreAnimTransform();
            Root.localPosition = rp;
            Root.localRotation = rr;
            Root.localScale = rs;
            return true;
        }

        // A frame's bones without any blending: the clip sampled at its time underneath, then the
        // frame's own rotations and translations on top.
        public void ApplyBones(PoseFrame f)
        {
            // Settled to rest first, so a bone the frame does not name is not left where the
            // frame before it put it.
            ResetBones();

            if (!string.IsNullOrEmpty(f.BaseClip))
            {
                Sample(Clip(f.BaseClip), f.BaseTime);
            }

            foreach (var kv in f.Bones)
            {
                var i = IndexOf(kv.Key);
                if (i >= 0 && Bones[i] != null)
                    Bones[i].localRotation = Bones[i].localRotation * Quaternion.Euler(kv.Value);
            }

            // Translation on top, in the body's own frame.
            if (f.Moves.Count == 0) return;
            var body = BodyFrame();
            for (var i = 0; i < Bones.Count; i++)
            {
                if (Bones[i] == null) continue;
                // Bones are visited in list order, where a parent always comes before its
                // children. A moved parent carries its children along, and each child then adds
                // its own offset. For example, d = (0, 0.1, 0) with Height 3 lifts the bone 0.3
                // world units up.
                if (f.Moves.TryGetValue(Paths[i], out var d)) Bones[i].position += body * d * Height;
            }
        }

        // The body's own frame in world space: x across, y up, z toward the fighter's front.
        public Quaternion BodyFrame()
        {
            var r = Quaternion.LookRotation(Flat(Facing.forward), Vector3.up);
            if (Mathf.Abs(FacingYaw) > .01f) r = Quaternion.AngleAxis(FacingYaw, Vector3.up) * r;
            return r;
        }

        // Moves and turns the whole body, in the body's own frame.
        public void ApplyRoot(Vector3 pos, Vector3 rot)
        {
            if (Root == null) return;
            var b = BodyFrame();
            if (pos != Vector3.zero) Root.position += b * pos * Height;
            if (rot != Vector3.zero)
            {
                // Conjugating by the body frame makes rot turn about the fighter's own axes, while
                // still being applied as a world rotation.
                var r = b * Quaternion.Euler(rot) * Quaternion.Inverse(b);
                Root.rotation = r * Root.rotation;
            }
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            // A facing that points almost straight up or down has no usable flat direction, so the
            // world forward is used instead.
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        // One frame, bones and root.
        public void ApplyFrame(PoseFrame f)
        {
            ApplyBones(f);
            ApplyRoot(f.RootPos, f.RootRot);
        }

        // Plays an animation at a time in seconds, blending between its two surrounding frames.
        public void ApplyAnim(PoseAnim anim, float seconds)
        {
            var f = anim.Frames;
            if (f.Count == 0) return;

            var len = anim.Length; var t = seconds;
            // A length near zero is not wrapped, since Repeat needs a positive length.
            if (anim.Loop && len > .001f) t = Mathf.Repeat(seconds, len);

            if (f.Count == 1 || t <= f[0].Time) { ApplyFrame(f[0]); return; }
            if (t >= f[f.Count - 1].Time) { ApplyFrame(f[f.Count - 1]); return; }

            int i = 0;
            while (i < f.Count - 2 && t >= f[i + 1].Time) i++;
            var a = f[i]; var b = f[i + 1];
            // Two frames at the same time would divide by zero; the floor avoids this.
            var span = Mathf.Max(.0001f, b.Time - a.Time);
            // The ease belongs to the frame being moved toward, not the one being left.
            var k = Ease.Get(b.Ease).Invoke(Mathf.Clamp01((t - a.Time) / span));

            // Both frames are applied in full and captured, then blended bone by bone.
            ApplyBones(a);
            Capture(bufA, posA);
            ApplyBones(b);
            Capture(bufB, posB);

            for (var i2 = 0; i2 < Bones.Count; i2++)
            {
                if (Bones[i2] == null) continue;
                // Unclamped, so an ease that returns values outside 0..1 overshoots past either
                // frame instead of being cut off.
                Bones[i2].localRotation = Quaternion.SlerpUnclamped(bufA[i2], bufB[i2], k);
                Bones[i2].localPosition = Vector3.LerpUnclamped(posA[i2], posB[i2], k);
            }
            // Root offsets are blended as Euler vectors, not quaternions. ApplyRoot adds to
            // wherever the root already is, so repeated calls accumulate unless the root is reset
            // between them.
            ApplyRoot(Vector3.LerpUnclamped(a.RootPos, b.RootPos, k),
                Vector3.LerpUnclamped(a.RootRot, b.RootRot, k));
        }

        void Capture(Quaternion[] rots, Vector3[] pos)
        {
            for (var i = 0; i < Bones.Count; i++)
                if (Bones[i] != null) { rots[i] = Bones[i].localRotation; pos[i] = Bones[i].localPosition; }
        }

        public Transform Find(params string[] names)
        {
            // Earlier names take priority over bone order. Matching is on the transform's name,
            // ignoring case, not on its path.
            for (var n = 0; n < names.Length; n++)
                for (var i = 0; i < Bones.Count; i++)
                    if (Bones[i] != null
                        && string.Equals(Bones[i].name, names[n], StringComparison.OrdinalIgnoreCase))
                        return Bones[i];
            return null;
        }

        static readonly string[] pairs =
            { ".L", ".R", "_L", "_R", ".l", ".r", "_l", "_r", "Left", "Right", "left", "right" };

        public static string MirrorName(string path)
        {
            var parts = path.Split('/');
            for (var i = 0; i < parts.Length; i++) parts[i] = MirrorPart(parts[i]);
            return string.Join("/", parts);
        }

        static string MirrorPart(string n)
        {
            for (var i = 0; i < pairs.Length; i += 2)
            {
                var l = pairs[i]; var r = pairs[i + 1];
                // The order matters: exact suffixes first, then a side marker followed by a dot,
                // then Left or left anywhere. So "hand.L" becomes "hand.R", "Arm_L.001" becomes
                // "Arm_R.001", and "LeftHand" becomes "RightHand".
                if (n.EndsWith(l)) return n.Substring(0, n.Length - l.Length) + r;
                if (n.EndsWith(r)) return n.Substring(0, n.Length - r.Length) + l;
                var il = n.IndexOf(l + ".", StringComparison.Ordinal);
                var ir = n.IndexOf(r + ".", StringComparison.Ordinal);
                if (il >= 0) return n.Substring(0, il) + r + n.Substring(il + l.Length);
                if (ir >= 0) return n.Substring(0, ir) + l + n.Substring(ir + r.Length);
                if (l == "Left" || l == "left")
                {
                    // Replace swaps every occurrence in the name, not just the first.
                    if (n.Contains(l)) return n.Replace(l, r);
                    if (n.Contains(r)) return n.Replace(r, l);
                }
            }
            return n;
        }

        // Mirrors a frame about the body's own front plane: left and right bone names swap,
        // rotations flip their y and z, and translations flip across.
        public static PoseFrame Mirror(PoseFrame f)
        {
            var m = f.Clone();
            // New dictionaries are built, so f's own collections are only read and never changed.
            m.Bones = new Dictionary<string, Vector3>();
            // Two keys that mirror to the same name overwrite each other, and the later one wins.
            foreach (var kv in f.Bones) m.Bones[MirrorName(kv.Key)] = new Vector3(kv.Value.x, -kv.Value.y, -kv.Value.z);
            m.Moves = new Dictionary<string, Vector3>();
            foreach (var kv in f.Moves) m.Moves[MirrorName(kv.Key)] = new Vector3(-kv.Value.x, kv.Value.y, kv.Value.z);
            m.RootPos = new Vector3(-f.RootPos.x, f.RootPos.y, f.RootPos.z);
            m.RootRot = new Vector3(f.RootRot.x, -f.RootRot.y, -f.RootRot.z);
            return m;
        }
    }
}
