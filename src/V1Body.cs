/*
 * Builds a separate, posed copy of the player's platformer V1 model from the PlayerTracker prefab,
 * and places a microphone in one of its hands. Create chooses a skinned mesh and clones the
 * smallest hierarchy that owns both the mesh and its rig. It then prunes children the mesh does
 * not use, strips behaviours, samples an idle clip, fits the height and finds the arm and head
 * bones by name. PlaceMic reuses those bones on each call, raising an arm through TwoBoneIK or
 * leaving it lowered. Create returns null when there is no prefab, no boned skinned mesh, or no
 * matching mesh in the clone.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RapBattle {
    internal class V1Body {
        public GameObject Root;
        public Transform Model;
        public Animator Animator;
        public GameObject Mic;
        public Transform MicBone;
        public float MicLength;
        public float Height = 3.5f;
        Transform upperR, foreR, handR, upperL, foreL, handL, head, neck;

        /// <summary>
        /// feet is where the lowest point of the mesh bounds ends up, forward is flattened by
        /// LookRotation against world up, and fallbackHeight is used only when the measured height
        /// falls outside 0.5 to 12.
        /// </summary>
        public static V1Body Create(Vector3 feet, Vector3 forward, float fallbackHeight) {
            var tracker = MonoSingleton<PlayerTracker>.Instance;
            var prefab = tracker != null ? tracker.platformerPlayerPrefab : null;
            if (prefab == null) {
                RapBattlePlugin.Log.LogInfo("No V1 model in this level.");
                return null;
            }
            SkinnedMeshRenderer source = null;
            foreach (var r in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                // Renderers without bones cannot be posed, so they are never candidates.
                if (r.bones == null || r.bones.Length == 0) {
                    continue;
                }
                // A candidate wins when nothing is chosen yet, or it has "v1" in its name and the
                // current one does not, or both agree on "v1" and it has more bones; a "V1Arms"
                // with 10 bones beats a "Body" with 40, and a later "V1Mesh" with 30 beats
                // "V1Arms".
                if (source == null
                    || (!source.name.ToLowerInvariant().Contains("v1") && r.name.ToLowerInvariant().Contains("v1"))
                    || (r.bones.Length > source.bones.Length && (r.name.ToLowerInvariant().Contains("v1") == source.name.ToLowerInvariant().Contains("v1")))) {
                    source = r;
                }
            }
            if (source == null) {
                RapBattlePlugin.Log.LogWarning("The V1 prefab has no skinned mesh.");
                return null;
            }
            // Without a root bone, the first bone stands in for the top of the rig.
            var rig = source.rootBone != null ? source.rootBone : source.bones[0];
            Animator prefabAnimator = null;
            foreach (var a in prefab.GetComponentsInChildren<Animator>(true)) {
                // Only Animators above both the rig and the mesh qualify, and a later one replaces
                // the current pick only if it sits beneath it, so the deepest such Animator wins.
                if (rig.IsChildOf(a.transform) && source.transform.IsChildOf(a.transform)
                    && (prefabAnimator == null || a.transform.IsChildOf(prefabAnimator.transform))) {
                    prefabAnimator = a;
                }
            }
            // With no Animator, the clone root is the lowest transform that contains both mesh and
            // rig; the mesh's own parent is the last fallback.
            var ownerRig = prefabAnimator != null ? prefabAnimator.transform : CommonParent(source.transform, rig);
            if (ownerRig == null) {
                ownerRig = source.transform.parent;
            }
            var body = new V1Body();
            body.Root = new GameObject("Rap Battle V1");
            // Unity does not run Awake on objects that are inactive, so nothing in the clone
            // starts running before Strip removes it.
            body.Root.SetActive(false); // The clone is built while inactive.
            var model = UnityEngine.Object.Instantiate(ownerRig.gameObject, body.Root.transform, false);
            model.name = "V1";
            model.transform.localPosition = Vector3.zero;
            // The clone is expressed relative to the prefab root, so the body faces along the
            // root's forward and not the rig's own world rotation.
            model.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * ownerRig.rotation;
            var modelScale = prefab.transform.lossyScale;
            var rigScale = ownerRig.lossyScale;
            // The ratio carries the rig's world scale over relative to the prefab; a prefab scale
            // of 2 with a rig scale of 1 gives 0.5, and Max keeps a zero scale from dividing by
            // zero.
            model.transform.localScale = new Vector3(rigScale.x / Mathf.Max(0.0001f, modelScale.x), rigScale.y / Mathf.Max(0.0001f, modelScale.y), rigScale.z / Mathf.Max(0.0001f, modelScale.z));
            SkinnedMeshRenderer mesh = null;
            foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                // The cloned mesh is found again by name and bone count, because the clone holds
                // new objects and not the prefab's.
                if (r.name == source.name && r.bones.Length == source.bones.Length) {
                    mesh = r;
                    break;
                }
            }
            if (mesh == null) {
                UnityEngine.Object.Destroy(body.Root);
                return null;
            }
            var keep = new HashSet<Transform>();
            keep.Add(model.transform);
            // A skinned mesh keeps its full bone hierarchy, including the
            // control locators parented above the rig.
            Chain(mesh.transform, model.transform, keep);
            foreach (var bone in mesh.bones) {
                Chain(bone, model.transform, keep);
            }
            if (mesh.rootBone != null) {
                Chain(mesh.rootBone, model.transform, keep);
            }
            // Everything hanging off the kept hierarchy that the mesh does
            // not use is removed.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) {
                // Only direct children of kept transforms are destroyed, which removes whole
                // unused subtrees; DestroyImmediate keeps them out of later searches, and the null
                // check skips descendants already removed with a parent.
                if (t != null && !keep.Contains(t) && t.parent != null && keep.Contains(t.parent)) {
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
            // Strip runs after pruning, so it scans only what is left.
            Strip(model);
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) {
                t.gameObject.SetActive(true);
                // Layer 0 and active objects keep the clone visible to the ordinary camera,
                // whatever layers or states the prefab used.
                t.gameObject.layer = 0;
            }
            mesh.enabled = true;
            // Updating offscreen keeps the bounds current, and the height fit below reads those
            // bounds.
            mesh.updateWhenOffscreen = true;
            mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            body.Root.transform.position = feet;
            body.Root.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            body.Root.SetActive(true);
            body.Model = model.transform;
            body.Animator = model.GetComponent<Animator>();
            if (body.Animator == null) {
                body.Animator = model.GetComponentInChildren<Animator>(true);
            }
            // Pose the clone with the first idle clip of its controller.
            if (body.Animator != null && body.Animator.runtimeAnimatorController != null) {
                foreach (var clip in body.Animator.runtimeAnimatorController.animationClips) {
                    if (clip != null && clip.name.ToLowerInvariant().Contains("idle")) {
                        try {
                            // Sampling at time 0 applies the clip's first frame; a failure leaves
                            // the bind pose, and the loop stops at the first idle clip either way.
                            clip.SampleAnimation(body.Animator.gameObject, 0f);
                        } catch (Exception) {
                        }
                        break;
                    }
                }
            }

            var bounds = mesh.bounds;
            var height = bounds.size.y;
            if (height < 0.5f || height > 12f) {
                // An out-of-range height is scaled to fallbackHeight: a 0.2 tall mesh with
                // fallback 3.5 is scaled by 17.5, and the bounds are then read again.
                model.transform.localScale *= fallbackHeight / Mathf.Max(0.01f, height);
                bounds = mesh.bounds;
                height = bounds.size.y;
            }
            body.Height = Mathf.Clamp(height, 0.5f, 12f);
            // The model is lifted or lowered so the bottom of its bounds sits exactly at feet.y.
            model.transform.position += Vector3.up * (feet.y - bounds.min.y);

            // Each name list tries several rig naming schemes, and the earlier names take
            // priority.
            body.upperR = Bone(model.transform, "upper_arm.R", "upperarm.r", "upperarm_r", "rightarm");
            body.foreR = Bone(model.transform, "forearm.R", "lowerarm.r", "lowerarm_r", "rightforearm");
            body.handR = Bone(model.transform, "hand.R", "hand_r", "righthand");
            body.upperL = Bone(model.transform, "upper_arm.L", "upperarm.l", "upperarm_l", "leftarm");
            body.foreL = Bone(model.transform, "forearm.L", "lowerarm.l", "lowerarm_l", "leftforearm");
            body.handL = Bone(model.transform, "hand.L", "hand_l", "lefthand");
            body.head = Bone(model.transform, "spine.006", "head");
            body.neck = Bone(model.transform, "spine.004", "neck");

            // The mic scales with the body: a 3.5 tall V1 gets a mic 0.595 long.
            body.MicLength = body.Height * 0.17f;
            body.Mic = MicModel.Build("Rap Battle V1 Mic", 0, body.MicLength);
            // The mic is parented under Root so it shares visibility and destruction with the
            // body, while keeping its world pose.
            body.Mic.transform.SetParent(body.Root.transform, true);
            body.MicBone = MicModel.BoneOf(body.Mic);
            RapBattlePlugin.Verbose("V1 body: '" + mesh.name + "' from '" + ownerRig.name + "', height " + body.Height.ToString("0.00") + ", " + mesh.bones.Length + " bones, arm " + (body.upperR != null && body.foreR != null && body.handR != null ? "found" : "missing") + ", head " + (body.head != null ? body.head.name : "missing"));
            return body;
        }

        /// <summary>
        /// Adds t and each ancestor up to, but not including, stop; if stop is not an ancestor, the
        /// walk goes on to the scene root.
        /// </summary>
        static void Chain(Transform t, Transform stop, HashSet<Transform> keep) {
            while (t != null && t != stop) {
                keep.Add(t);
                t = t.parent;
            }
        }

        /// <summary>
        /// Walks up from a and returns the first ancestor that b sits under; IsChildOf is true for
        /// the transform itself, so a is returned if b is a or lies below it.
        /// </summary>
        static Transform CommonParent(Transform a, Transform b) {
            for (var t = a; t != null; t = t.parent) {
                if (b.IsChildOf(t)) {
                    return t;
                }
            }
            return null;
        }

        /// <summary>
        /// Names are the outer loop, so an earlier name wins over an earlier position in the
        /// hierarchy; the hierarchy is listed again for each name, and matching ignores case.
        /// </summary>
        static Transform Bone(Transform root, params string[] names) {
            foreach (var name in names) {
                foreach (var t in root.GetComponentsInChildren<Transform>(true)) {
                    if (string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase)) {
                        return t;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps only Transforms, Animators and SkinnedMeshRenderers; the first pass removes
        /// MonoBehaviours, the second Joints, and the last two everything else, so a component
        /// another one requires, such as a Joint's Rigidbody, can go once its dependant is gone.
        /// </summary>
        static void Strip(GameObject go) {
            for (var pass = 0; pass < 4; pass++) {
                foreach (var c in go.GetComponentsInChildren<Component>(true)) {
                    if (c == null || c is Transform || c is Animator || c is SkinnedMeshRenderer) {
                        continue;
                    }
                    if (pass == 0 && !(c is MonoBehaviour)) {
                        continue;
                    }
                    if (pass == 1 && !(c is Joint)) {
                        continue;
                    }
                    try {
                        UnityEngine.Object.DestroyImmediate(c);
                    } catch (Exception) {
                    }
                }
            }
        }

        /// <summary>
        /// Root sits at the feet, so this is a point 55% of the way up the body.
        /// </summary>
        public Vector3 Center {
            get { return Root.transform.position + Vector3.up * Height * 0.55f; }
        }

        // The mic is either raised to the face by the chosen arm or held at
        // the hand of the lowered arm.
        public void PlaceMic(bool raiseArm, bool leftHand, Vector3 bodyForward) {
            if (Mic == null) {
                return;
            }
            var upper = leftHand ? upperL : upperR;
            var fore = leftHand ? foreL : foreR;
            var hand = leftHand ? handL : handR;
            var up = Vector3.up;
            var fwd = new Vector3(bodyForward.x, 0f, bodyForward.z);
            fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : Root.transform.forward;
            var right = Vector3.Cross(up, fwd);
            // side points outward from the chosen hand, so negative side terms move the mic
            // inward.
            var side = leftHand ? -right : right;
            // The mic head sits just in front of the face, tilted back toward it.
            var headPos = head != null ? head.position : Root.transform.position + up * Height * 0.86f;
            // The mic head sits slightly above and in front of the head; without a head bone, a
            // point 86% of the way up the body is used.
            var micHead = headPos + up * Height * 0.04f + fwd * Height * 0.08f;
            // The mic axis mostly points up, tilts back toward the face and a little inward.
            var micPoint = (up * 0.85f - fwd * 0.5f - side * 0.12f).normalized;
            // micRest is the grip: from just in front of the mic head, back down the axis 62% of
            // the mic length.
            var micRest = micHead + fwd * Height * 0.04f - micPoint * MicLength * 0.62f;
            if (hand == null || upper == null || fore == null) {
                // With any arm bone missing, the mic floats at the hand if one exists, otherwise
                // at the grip point.
                Mic.transform.position = hand != null ? hand.position : micRest;
                Mic.transform.rotation = Quaternion.FromToRotation(Vector3.up, micPoint);
                return;
            }
            if (raiseArm) {
                var shoulder = upper.position;
                // The pole lies below the shoulder, outward and a little back, so the elbow bends
                // down and away from the body.
                var pole = shoulder - up * Height * 0.45f + side * Height * 0.25f - fwd * Height * 0.1f;
                // The target is pulled back toward the forearm by the same 0.035 height offset
                // that is added past the hand below, so the mic lands on micRest.
                var aim = micRest - (micRest - fore.position).normalized * Height * 0.035f;
                TwoBoneIK(upper, fore, hand, aim, pole);
                Mic.transform.position = hand.position + (hand.position - fore.position).normalized * Height * 0.035f;
                Mic.transform.rotation = Quaternion.FromToRotation(Vector3.up, micPoint);
                return;
            }
            // Held at the side, along the forearm and tilted upward.
            var dir = (hand.position - fore.position).normalized;
            Mic.transform.position = hand.position + dir * Height * 0.035f;
            Mic.transform.rotation = Quaternion.FromToRotation(Vector3.up, (up * 0.8f + dir * 0.4f).normalized);
        }

        // Minimal two-bone IK: the elbow bends toward the pole and the hand
        // ends at target.
        static void TwoBoneIK(Transform upper, Transform fore, Transform hand, Vector3 target, Vector3 pole) {
            var p0 = upper.position;
            var p1 = fore.position;
            var p2 = hand.position;
            var l1 = (p1 - p0).magnitude;
            var l2 = (p2 - p1).magnitude;
            if (l1 < 1e-4f || l2 < 1e-4f) {
                return;
            }
            var targetVec = target - p0;
            // The distance is clamped to what the two bones can reach, with a small margin so the
            // cosine below stays inside its range.
            var dist = Mathf.Clamp(targetVec.magnitude, Mathf.Abs(l1 - l2) + 1e-3f, l1 + l2 - 1e-3f);
            // Bend the elbow to the angle that reaches the target distance,
            // rotating in whichever direction lands closer to that angle.
            var actualBend = Vector3.Angle(p0 - p1, p2 - p1);
            // Law of cosines: with both bones 1 long and a distance of 1, the cosine is (1+1-1)/2
            // = 0.5, giving a 60 degree elbow.
            var wanted = Mathf.Acos(Mathf.Clamp((l1 * l1 + l2 * l2 - dist * dist) / (2f * l1 * l2), -1f, 1f)) * Mathf.Rad2Deg;
            var plane = Vector3.Cross(p0 - p1, p2 - p1);
            // A straight arm has no bend plane, so the pole and then world up provide one.
            if (plane.sqrMagnitude < 1e-8f) {
                plane = Vector3.Cross(p0 - p1, pole - p1);
            }
            if (plane.sqrMagnitude < 1e-8f) {
                plane = Vector3.Cross(p0 - p1, Vector3.up);
            }
            plane.Normalize();
            var delta = wanted - actualBend;
            var rotA = Quaternion.AngleAxis(delta, plane);
            var rotB = Quaternion.AngleAxis(-delta, plane);
            var errA = Mathf.Abs(Vector3.Angle(p0 - p1, rotA * (p2 - p1)) - wanted);
            // The sign of rotation that opens or closes the elbow depends on the plane's
            // direction, so both signs are tried and the one closer to the wanted angle is kept.
            var errB = Mathf.Abs(Vector3.Angle(p0 - p1, rotB * (p2 - p1)) - wanted);
            var rot = errA <= errB ? rotA : rotB;
            fore.rotation = rot * fore.rotation;
            // The hand moved with the forearm.
            p2 = hand.position;
            // Rotates the upper arm so the line from shoulder to hand points at the target.
            upper.rotation = Quaternion.FromToRotation(p2 - p0, target - p0) * upper.rotation;
            // Rotate the arm around its own axis so the elbow faces the pole.
            var axis = (target - p0).normalized;
            var cur = Vector3.ProjectOnPlane(fore.position - p0, axis);
            var tgt = Vector3.ProjectOnPlane(pole - p0, axis);
            // The twist is skipped when the elbow or the pole lies on the shoulder-to-target axis,
            // because no angle can be measured there.
            if (cur.sqrMagnitude > 1e-6f && tgt.sqrMagnitude > 1e-6f) {
                var spin = Vector3.SignedAngle(cur, tgt, axis);
                upper.rotation = Quaternion.AngleAxis(spin, axis) * upper.rotation;
            }
        }

        /// <summary>
        /// The mic sits under Root, so it is shown or hidden together with the body.
        /// </summary>
        public void SetVisible(bool visible) {
            if (Root == null) {
                return;
            }
            foreach (var r in Root.GetComponentsInChildren<Renderer>(true)) {
                r.enabled = visible;
            }
        }

        /// <summary>
        /// Clearing Root makes SetVisible a no-op afterward and makes a second call do nothing.
        /// </summary>
        public void Destroy() {
            if (Root != null) {
                UnityEngine.Object.Destroy(Root);
            }
            Root = null;
        }
    }
}
