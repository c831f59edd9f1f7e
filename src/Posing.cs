/*
 * Chooses and plays body poses for a rhythm-battle character, either from sampled animation clips
 * or from custom pose animations. AutoClips sorts a model's clips by keywords in their names and
 * fixes which clip and normalized time each sing lane, miss, special, attack and idle uses. Poser
 * copies those picks at construction, then callers trigger poses with Sing, Hold, Miss, Hey,
 * Attack or Hurt, and Tick must run every frame to rebuild the root, pick a custom animation or
 * sample a clip, ease the lean and squash, and clear expired tints. Restore puts the rig, trails
 * and renderers back when the poser is done.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RapBattle
{
    // Decides what plays when. Named clips are preferred, but clips whose
    // names match no keyword are still eligible for posing.
    internal class AutoClips
    {
        // Sorts the clips into groups by name, shuffles them per label, and
        // hands out four sing poses, a miss, a special and an attack.
        public AutoClips(List<AnimationClip> clips, string label)
        {
            // Each clip lands in at most one group, tested in this order: excluded, idle, hurt,
            // attack, locomotion, then the rest, so a name like "idle attack" counts as idle.
            List<AnimationClip> attacks = new List<AnimationClip>();
            List<AnimationClip> reactions = new List<AnimationClip>();
            List<AnimationClip> locomotion = new List<AnimationClip>();
            List<AnimationClip> rest = new List<AnimationClip>();
            List<AnimationClip> idles = new List<AnimationClip>();
            foreach (AnimationClip c in clips)
            {
                string n = c.name.ToLowerInvariant();
                if (Has(n, Excluded)) continue;
                if (Has(n, IdleWords)) idles.Add(c);
                else if (Has(n, HurtWords)) reactions.Add(c);
                else if (Has(n, AttackWords)) attacks.Add(c);
                else if (n.Contains("walk") || n.Contains("run") || n.Contains("move") || n.Contains("fly")) locomotion.Add(c);
                else rest.Add(c);
            }
            // A clip named exactly "idle" wins over the first idle-word match; with no idle words
            // at all Idle stays null.
            Idle = idles.Count > 0 ? idles[0] : null;
            foreach (AnimationClip c in idles)
            {
                string n = c.name.ToLowerInvariant();
                if (n == "idle") { Idle = c; break; }
            }

            // Both shuffles are seeded from the label, so one label gets one fixed order, and the
            // attack and rest lists use different seeds so they are not permuted alike.
            int seed = label.GetHashCode();
            Shuffle(attacks, seed);
            Shuffle(rest, seed + 1);

            // First playable first (attacks and unclassified get pose work,
            // locomotion only as a last resort), then the fixed times.
            List<AnimationClip> playable = new List<AnimationClip>(attacks);
            // Locomotion is only added when attacks and the rest together give fewer than four
            // clips.
            playable.AddRange(rest);
            if (playable.Count < SingAt.Length) playable.AddRange(locomotion);
            // Idle is used for posing only when nothing else qualifies, and after that every clip,
            // excluded names included, so a body with any clip at all gets four sing entries.
            if (playable.Count == 0 && Idle != null) playable.Add(Idle);
            if (playable.Count == 0) playable.AddRange(clips);
            // With no clips the arrays keep nulls and zeros, Idle is null and the miss, special
            // and attack fields stay unset.
            if (playable.Count == 0) return;

            // With four or more clips every sing samples at 0.45. With fewer,
            // the same clip is reused at deliberately different times, so a
            // model with one move still gets four different poses.
            float[] spread = { 0.45f, 0.30f, 0.60f, 0.75f };
            for (int n = 0; n < 4; n++)
            {
                // The modulo wraps the list: with two clips the lanes get clips 0, 1, 0, 1 sampled
                // at 0.45, 0.30, 0.60 and 0.75.
                Sing[n] = playable[n % playable.Count];
                SingAt[n] = playable.Count >= 4 ? 0.45f : spread[n];
            }

            // Reactions first, else a sing; any attack, else a sing.
            Miss = reactions.Count > 0 ? reactions[0] : null;
            // MissAt moves to 0.95 only in this fallback, so the borrowed sing clip is shown at a
            // late moment rather than its sing time.
            if (Miss == null) { Miss = Sing[1]; MissAt = 0.95f; }
            // Attack takes the first shuffled attack clip; AttackAt keeps its 0.3 default either
            // way.
            Attack = attacks.Count > 0 ? attacks[0] : Sing[0];
            foreach (AnimationClip c in playable)
            {
                // Special is searched for in the playable list only, so a special-word clip that
                // was sorted as idle or hurt is not found here.
                if (Has(c.name.ToLowerInvariant(), SpecialWords)) { Special = c; break; }
            }
            if (Special == null) { Special = Sing[2]; SpecialAt = 0.8f; }
        }

        // Miss and Special can be missing, in which case they borrow a sing
        // clip and sample it at a different moment.
        public AnimationClip Miss;
        public AnimationClip Special;
        public AnimationClip Attack;
        public readonly AnimationClip[] Sing = new AnimationClip[4];
        public readonly float[] SingAt = new float[4];
        public float MissAt = 0.5f, SpecialAt = 0.6f, AttackAt = 0.3f;

        /// <summary>
        /// Plain substring test on the lowercased name, so "hit" also matches inside longer words.
        /// </summary>
        static bool Has(string name, string[] words)
        {
            foreach (string w in words) if (name.Contains(w)) return true;
            return false;
        }

        // Part of telling them apart is not always-pick-the-first-one.
        static void Shuffle(List<AnimationClip> list, int seed)
        {
            // Fisher-Yates shuffle: each position from the end swaps with a random index at or
            // below it.
            System.Random rng = new System.Random(seed);
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                AnimationClip t = list[i]; list[i] = list[j]; list[j] = t;
            }
        }

        // 0=left 1=down 2=up 3=right. The root rotation for a lean in that direction.
        public static Vector3 Lean(int dir, float w)
        {
            switch (dir)
            {
                // Left and right mirror each other in yaw and roll; with w 1 left gives (0, 10, 9)
                // and right (0, -10, -9), while up tips back -8 and down, also the case for any
                // other value, tips forward 10.
                case 0: return new Vector3(0, 10f * w, 9f * w);
                case 3: return new Vector3(0, -10f * w, -9f * w);
                case 2: return new Vector3(-8f * w, 0, 0);
                default: return new Vector3(10f * w, 0, 0);
            }
        }
        // The pose for a slot as a clip name, a time and a root rotation.
        // Slots: 1-4 sing, 5-8 miss, 9 special, 10 attack, 11 miss, else the
        // idle loop.
        public PoseFrame Frame(int slot)
        {
            PoseFrame f = new PoseFrame();
            AnimationClip clip = null;
            float at = 0f;
            if (slot >= 1 && slot <= 4)
            {
                // The 0.02 offset matches the end point of the sing ease in Poser.SampleAuto,
                // which runs from SingAt - 0.07 to SingAt + 0.02.
                clip = Sing[slot - 1]; at = SingAt[slot - 1] + 0.02f;
                f.RootRot = Lean(slot - 1, 1f);
            }
            else if (slot >= 5 && slot <= 8)
            {
                clip = Miss; at = MissAt;
                f.RootRot = Lean(slot - 5, 1f);
            }
            else if (slot == 9) { clip = Special; at = SpecialAt; }
            else if (slot == 10) { clip = Attack; at = AttackAt + 0.15f; }
            else if (slot == 11) { clip = Miss; at = MissAt; }
            else clip = Idle;
            // A slot with no clip gives an empty name, and the time is clamped into 0..1.
            f.BaseClip = clip != null ? clip.name : "";
            f.BaseTime = Mathf.Clamp01(at);
            return f;
        }

        public AnimationClip Idle;

        // Animations that are never posed with.
        static readonly string[] Excluded =
        {
            "death","dead","die","dying","spawn","intro","outro","ragdoll","corpse","knockdown","getup","get up","tpose","t-pose","reference","bind",
        };
        static readonly string[] AttackWords = { "attack", "swing", "shoot", "shot", "punch", "slam", "throw", "kick", "stomp", "combo", "bite", "beam", "slash", "stab", "smash", "fire", "charge", "uppercut", "spin", "cast", "summon", "jab", "strike", "lunge", "slap", "taunt", "jump", "dash", "roar", "scream", "slide", "parry", "point" };
        static readonly string[] HurtWords = { "hurt", "hit", "damage", "stagger", "stun", "flinch", "knockback", "parried", "pain", "fall", "oof" };
        static readonly string[] IdleWords = { "idle", "stand", "breath", "hover", "float", "wait" };
        static readonly string[] SpecialWords = { "taunt", "roar", "scream", "hey", "point", "laugh", "cheer", "spin" };
    }

    internal class Poser
    {
        public enum Pose
        {
            Idle = 0,
            Sing = 1,
            Miss = 2,
            Hey = 3,
            Attack = 4,
            Hurt = 5,
        }

        private readonly string label;

        /// <summary>
        /// Rig owns the transforms and clip sampling; Custom supplies hand-made animations by slot
        /// name, which take priority in Tick.
        /// </summary>
        public readonly PoseRig Rig;
        public readonly PoseSet Custom;

        private AnimationClip idle, miss, special, attack;
        private readonly AnimationClip[] sing = new AnimationClip[4];
        private readonly float[] singAt = new float[4];
        private float missAt = 0.5f, specialAt = 0.6f, attackAt = 0.3f;

        private Pose pose = Pose.Idle;
        private int dir;
        private float poseStart, poseUntil;
        /// <summary>
        /// With 2, the idle clip or custom idle animation loops once every two beats.
        /// </summary>
        public float DanceEvery = 2f;   // beats per pass through the idle clip
        public float LeanScale = 1f;
        public bool MicArmUp = true;
        /// <summary>
        /// Squash amount, set by each pose start and Bop and decayed to zero at 5 per second in
        /// Tick, so a full punch of 1 fades in 0.2 seconds.
        /// </summary>
        private float punch;
        /// <summary>
        /// Current lean strength from 0 to 1, eased in Tick and multiplied by LeanScale in
        /// ApplyLean.
        /// </summary>
        private float leanWeight;

        private readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// These three lists run parallel to renderers by index, holding the state captured at
        /// construction that SetHidden, ClearTint and Restore return to.
        /// </summary>
        private readonly List<bool> rendererWasEnabled = new List<bool>();
        private readonly List<MaterialPropertyBlock> originalBlocks = new List<MaterialPropertyBlock>();
        /// <summary>
        /// One scratch block reused for every renderer while tinting.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private bool tinted;
        private float tintUntil = -1f;
        private bool hidden;
        private readonly bool quiet;
        private readonly TrailGuard trailGuard;

        public Poser(string label, Transform root, Animator animator, Transform facing, string poseKey, bool quiet = false, PoseSet custom = null, Transform extra = null)
        {
            this.label = label;
            this.quiet = quiet;
            // The trail guard works on facing when the body sits under it, otherwise on the body
            // root itself.
            trailGuard = new TrailGuard(facing != null && root.IsChildOf(facing) ? facing : root);
            Rig = new PoseRig(root, animator, facing, extra);
            Custom = custom ?? PoseSet.For(poseKey);
            Rig.FacingYaw = Custom.FacingYaw;
            // Particle, trail and line renderers are left alone.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                renderers.Add(r);
                rendererWasEnabled.Add(r.enabled);
                MaterialPropertyBlock b = new MaterialPropertyBlock();
                r.GetPropertyBlock(b);
                originalBlocks.Add(b);
            }
            Bounds bounds;
            // Height comes from the visible bounds, with a floor of 0.5.
            if (TryBounds(out bounds)) Rig.Height = Mathf.Max(0.5f, bounds.size.y);

            // Clips are picked only when the rig can sample; the rig is frozen when either clips
            // or custom animations will drive it.
            if (Rig.CanSample) PickClips();
            if (Rig.CanSample || Custom.Anims.Count > 0) Rig.Freeze();
        }

        // Exposes the renderers' combined bounds so a stage can decorate a body -
        // e.g. scale a name plate to fit - without reaching into this class.
        // Returns false when nothing on the body is shown.
        public bool TryBounds(out Bounds bounds)
        {
            bounds = default(Bounds);
            bool has = false;
            foreach (Renderer r in renderers)
            {
                // Null, disabled or inactive renderers are skipped, so a hidden body reports no
                // bounds.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!has) { bounds = r.bounds; has = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return has;
        }

        private void PickClips()
        {
            // The poser copies every pick into its own fields, so later changes to the AutoClips
            // object have no effect.
            AutoClips picked = new AutoClips(Rig.Clips, label);
            idle = picked.Idle;
            miss = picked.Miss;
            special = picked.Special;
            attack = picked.Attack;
            for (int n = 0; n < 4; n++) { sing[n] = picked.Sing[n]; singAt[n] = picked.SingAt[n]; }
            missAt = picked.MissAt;
            specialAt = picked.SpecialAt;
            attackAt = picked.AttackAt;

            if (RapBattlePlugin.DebugLog.Value && !quiet)
            {
                List<string> names = new List<string>();
                foreach (AnimationClip c in Rig.Clips)
                {
                    names.Add(c.name + " (" + c.length.ToString("0.00") + "s)");
                }
                List<string> own = new List<string>();
                foreach (string slot in Custom.Anims.Keys)
                {
                    // Only slots whose animation actually resolves are logged as custom.
                    if (Custom.Get(slot) != null) own.Add(slot);
                }
                RapBattlePlugin.Log.LogInfo(label + " clips: " + string.Join(", ", names.ToArray()) + (own.Count > 0 ? " | custom: " + string.Join(", ", own.ToArray()) : ""));
            }
        }

        private void Start(Pose p, int lane, float nowMs, float untilMs, float squash)
        {
            // Every pose start overwrites lane, start, end and punch together, so a new trigger
            // always replaces the previous pose.
            pose = p; dir = lane;
            poseStart = nowMs; poseUntil = untilMs;
            punch = squash;
        }
        public void Sing(int lane, float nowMs, float holdMs, float stepMs)
        {
            // The pose lasts the hold plus four steps, then Tick drops it back to idle.
            Start(Pose.Sing, lane, nowMs, nowMs + holdMs + stepMs * 4f, 1f);
        }
        // Retrigger the same lane on a beat without resetting the timer, so the
        // pose holds.
        public void Hold(int lane, float nowMs, float stepMs)
        {
            if (pose != Pose.Sing || dir != lane)
            {
                // Only a new lane or pose restarts the timer, with no punch, so an ongoing hold
                // keeps its eased-in frame instead of easing again.
                Start(Pose.Sing, lane, nowMs, nowMs, 0f);
            }
            // Each beat pushes the end at least two steps ahead without ever shortening it.
            poseUntil = Mathf.Max(poseUntil, nowMs + stepMs * 2f);
        }
        public void Miss(int lane, float nowMs, float stepMs)
        {
            Start(Pose.Miss, lane, nowMs, nowMs + stepMs * 5f, 0.6f);
            // The purple flash is skipped when a custom animation exists for that miss lane.
            if (Custom.Get(PoseSet.Slots[5 + lane]) == null) Tint(new Color(0.55f, 0.35f, 1.0f), 0.45f);
        }
        public void Hey(float nowMs, float holdMs)
        {
            Start(Pose.Hey, 0, nowMs, nowMs + holdMs, 1f);
        }
        public void Special(float nowMs, float holdMs)
        {
            Hey(nowMs, holdMs);
        }
        public void Attack(float nowMs, float holdMs)
        {
            Start(Pose.Attack, 0, nowMs, nowMs + holdMs, 0.8f);
        }
        public void Hurt(float nowMs, float holdMs)
        {
            // Hurt uses lane 1 and, in sampled mode, the miss clip and timing.
            Start(Pose.Hurt, 1, nowMs, nowMs + holdMs, 1f);
            if (Custom.Get("hurt") == null) Tint(new Color(1f, 0.35f, 0.35f), 0.35f);
        }
        public void Bop()
        {
            // Bops only add squash while idle, and never lower a stronger punch already running.
            if (pose == Pose.Idle) punch = Mathf.Max(punch, 0.45f);
        }

        public void Tint(Color color, float seconds)
        {
            // Tint timing uses unscaled time, so it expires even while game time is slowed or
            // paused.
            tintUntil = Time.unscaledTime + seconds;
            for (int n = 0; n < renderers.Count; n++)
            {
                if (renderers[n] == null) continue;
                // Reading each renderer's current block first keeps its other properties and only
                // overrides _Color.
                renderers[n].GetPropertyBlock(block);
                block.SetColor("_Color", color);
                renderers[n].SetPropertyBlock(block);
            }
            tinted = true;
        }
        private void ClearTint()
        {
            for (int n = 0; n < renderers.Count; n++)
            {
                if (renderers[n] == null) continue;
                // A captured block that was empty is restored by clearing the block rather than
                // setting an empty one.
                if (originalBlocks[n].isEmpty) renderers[n].SetPropertyBlock(null);
                else renderers[n].SetPropertyBlock(originalBlocks[n]);
            }
            tinted = false;
        }

        public void SetHidden(bool hide)
        {
            hidden = hide;
            // A renderer that was disabled at construction stays disabled when shown again.
            for (int n = 0; n < renderers.Count; n++) if (renderers[n] != null) renderers[n].enabled = !hide && rendererWasEnabled[n];
        }

        // The pose file slot for the current pose.
        private string Slot()
        {
            switch (pose)
            {
                // Sing and miss lanes index into consecutive slot names, 1 to 4 and 5 to 8.
                case Pose.Sing: return PoseSet.Slots[1 + dir];
                case Pose.Miss: return PoseSet.Slots[5 + dir];
                case Pose.Hey: return "hey";
                case Pose.Attack: return "attack";
                case Pose.Hurt: return "hurt";
                default: return "idle";
            }
        }

        public void Tick(float nowMs, float beat, float dt)
        {
            if (Rig.Root == null) return;
            trailGuard.Tick();
            // An expired pose falls back to idle before anything is sampled this frame.
            if (pose != Pose.Idle && nowMs > poseUntil) pose = Pose.Idle;

            punch = Mathf.MoveTowards(punch, 0f, dt * 5f);

            // Rebuilt from scratch every frame, or every pose stacks on the last.
            Rig.ResetRoot();

            PoseAnim custom = Custom.Get(Slot());
            if (custom != null)
            {
                // Idle cues loop with the beat: DanceEvery 2 at beat 3 gives Repeat(1.5, 1) = 0.5,
                // halfway through the animation; other poses play in seconds since the pose began.
                float cue = pose == Pose.Idle
                    ? Mathf.Repeat(beat / Mathf.Max(0.25f, DanceEvery), 1f) * Mathf.Max(0.01f, custom.Length)
                    : (nowMs - poseStart) / 1000f;
                Rig.ApplyAnim(custom, cue);
                MicArmUp = custom.MicArm;
                // Zeroing the lean here means switching back to sampled poses eases the lean in
                // from nothing.
                leanWeight = 0f;
            }
            else
            {
            MicArmUp = true;

            if (Rig.CanSample)
            {
                // Bones are reset before each sample so the clip pose is not layered onto last
                // frame's.
                Rig.ResetBones();

                SampleAuto(nowMs, beat);
            }

            // The lean eases in during sing and miss poses and out otherwise.
            bool expressive = pose == Pose.Sing || pose == Pose.Miss;
            // At these rates a full lean arrives in about 33 ms and fades out over about 167 ms.
            leanWeight = Mathf.MoveTowards(leanWeight, expressive ? 1f : 0f, dt * (expressive ? 30f : 6f));
            ApplyLean();
            }
            // Squaring punch makes the squash fall off quickly; punch 1 scales the root to (1.05,
            // 0.94, 1.05).
            float s = punch * punch;
            Rig.Root.localScale = Vector3.Scale(Rig.Root.localScale, new Vector3(1f + 0.05f * s, 1f - 0.06f * s, 1f + 0.05f * s));

            if (tinted && Time.unscaledTime > tintUntil) ClearTint();
        }

        // Samples the picked clips at fixed moments, easing into each pose over
        // about 180ms.
        private void SampleAuto(float nowMs, float beat)
        {
            float age = nowMs - poseStart;
            float ease = Mathf.Clamp01(age / 180f);
            // Halfway through the 180 ms, at 90 ms, ease is already 0.75.
            ease = 1f - (1f - ease) * (1f - ease);   // ease-out: fast start, settle
            // At least 1 ms, so a zero-length attack does not divide by zero.
            float span = Mathf.Max(1f, poseUntil - poseStart);
            switch (pose)
            {
                case Pose.Sing:
                {
                    // With singAt 0.45 the time moves from 0.38 to 0.47 as ease goes from 0 to 1.
                    float t = singAt[dir] - 0.07f + 0.09f * ease;

                    // A held sing pose gets a small scrub wobble instead of a frozen frame.
                    if (age > 180f && poseUntil - nowMs > 150f) t += Mathf.Sin(Time.unscaledTime * 38f) * 0.006f;
                    Rig.Sample(sing[dir], t);
                    return;
                }
                case Pose.Miss:
                case Pose.Hurt:
                    Rig.Sample(miss, Mathf.Lerp(missAt - 0.25f, missAt, ease));
                    return;
                case Pose.Hey:
                    // The special eases over 300 ms rather than 180, from 0.30 before its time up
                    // to it.
                    Rig.Sample(special, Mathf.Lerp(specialAt - 0.30f, specialAt, Mathf.Clamp01(age / 300f)));
                    return;
                case Pose.Attack:
                    // The attack sweeps across the whole hold, from 0.05 to the attack time plus
                    // 0.15.
                    Rig.Sample(attack, Mathf.Lerp(0.05f, attackAt + 0.15f, Mathf.Clamp01(age / span)));
                    return;
                default:
                    // With no idle clip the bones stay at their reset pose.
                    if (idle != null) Rig.Sample(idle, Mathf.Repeat(beat / Mathf.Max(0.25f, DanceEvery), 1f));
                    return;
            }
        }

        // The look, scaled by leanWeight.
        private void ApplyLean()
        {
            float w = leanWeight * LeanScale;
            // Below a tiny weight nothing is applied, leaving the root as ResetRoot left it.
            if (w <= 0.001f) return;

            Vector3 turn = AutoClips.Lean(dir, w);
            Vector3 stretch = Vector3.one;
            // Up stretches the body taller and thinner, down squashes it shorter and wider; left
            // and right only turn.
            if (dir == 2) stretch = new Vector3(1f - 0.03f * w, 1f + 0.08f * w, 1f - 0.03f * w);
            else if (dir == 1) stretch = new Vector3(1f + 0.05f * w, 1f - 0.08f * w, 1f + 0.05f * w);

            // A miss adds a fast roll shake of up to 2.5 degrees at full weight.
            if (pose == Pose.Miss) turn.z += Mathf.Sin(Time.unscaledTime * 60f) * 2.5f * w;

            Rig.ApplyRoot(Vector3.zero, turn);
            Rig.Root.localScale = Vector3.Scale(Rig.Root.localScale, stretch);
        }

        public void Restore()
        {
            Rig.Restore();
            trailGuard.Restore();

            if (tinted) ClearTint();
            for (int n = 0; n < renderers.Count; n++)
            {
                // Renderers are re-enabled only when currently hidden, back to their state at
                // construction.
                if (renderers[n] != null && hidden) renderers[n].enabled = rendererWasEnabled[n];
            }
        }

        // A model file may carry several animator components. Take the one whose
        // controller has the most clips.
        public static Animator BestAnimator(GameObject go)
        {
            Animator best = null;
            int bestClips = 0;
            foreach (Animator a in go.GetComponentsInChildren<Animator>(true))
            {
                int n = a.runtimeAnimatorController != null ? a.runtimeAnimatorController.animationClips.Length : 0;
                // Strict greater-than keeps the first animator on ties, and the first one found is
                // taken even with no clips; with no animators the result is null.
                if (best == null || n > bestClips) { best = a; bestClips = n; }
            }
            return best;
        }

        // The enemy type is the key; without an identifier it is "V1".
        public static string KeyFor(EnemyIdentifier eid)
        {
            // An existing identifier uses its enemy type name as the pose key.
            return eid != null ? eid.enemyType.ToString() : "V1";
        }
    }
}
