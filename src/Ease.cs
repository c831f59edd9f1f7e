using System;
using UnityEngine;

namespace RapBattle
{
    // Tiny easing library - value curves used by animated values.
    //
    // A name is a FAMILY {linear, quad, cube/cubic, quart, quint, sine, expo, circ, back,
    // elastic, bounce, smoothstep, smootherstep} plus a DIRECTION suffix {In, Out, InOut}. A bare
    // family defaults to InOut. 'classic' and 'instant' are aliases for linear.
    internal static class Ease
    {
        internal static readonly Func<float, float> Linear = t => t;

        // Resolve a name to a t in [0,1] -> value curve. Unknown names fall back to linear so
        // a typo just animates without the curve rather than breaking the field.
        internal static Func<float, float> Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return Linear;
            string s = name.Trim();
            string low = s.ToLowerInvariant();
            // 'classic' and 'instant' mean the same thing as linear.
            if (low == "linear" || low == "classic" || low == "instant") return Linear;
            // peel the direction suffix (longer suffix first)
            string dir = "InOut";
            string rest = low;
            // "inout" is tested before "out" because it also ends in "out"; the other order would
            // leave "quadin" as the family and fall back to linear.
            if (rest.EndsWith("inout")) { dir = "InOut"; rest = rest.Substring(0, rest.Length - 5); }
            else if (rest.EndsWith("out")) { dir = "Out"; rest = rest.Substring(0, rest.Length - 3); }
            else if (rest.EndsWith("in")) { dir = "In"; rest = rest.Substring(0, rest.Length - 2); }
            var inFn = In(rest);
            if (inFn == null) return Linear;
            if (rest == "smoothstep" || rest == "smootherstep")
            {
                // smoothstep's two forms are symmetric InOut curves; derive In/Out from
                // the first or second half of that curve
                var io = rest == "smoothstep" ? (Func<float, float>)(t => t * t * (3f - 2f * t))
                                              : (t => t * t * t * (t * (t * 6f - 15f) + 10f));
                // In is the first half of the curve, doubled: at t=1 smoothstep reads io(0.5) =
                // 0.5, so it ends at 1.
                if (dir == "In") return t => 2f * io(t * 0.5f);
                // Out is the second half shifted down: t=0 gives 2*0.5-1 = 0, t=1 gives 2*1-1 = 1.
                if (dir == "Out") return t => 2f * io(t * 0.5f + 0.5f) - 1f;
                return io;
            }
            if (dir == "In") return inFn;
            if (dir == "Out") return t => 1f - inFn(1f - t);
            // Each half is the In curve squeezed into half the time; with inFn(1) = 1 both halves
            // meet at 0.5 when t = 0.5.
            return t => t < 0.5f ? inFn(t * 2f) * 0.5f : 1f - inFn(2f - t * 2f) * 0.5f;
        }

        // Join a per-tween ease name with a direction: the direction is appended ONLY when
        // the name does not already carry one, and never to the linear aliases.
        internal static string Combine(string ease, string dir)
        {
            if (string.IsNullOrEmpty(ease)) return "linear";
            if (string.IsNullOrEmpty(dir)) return ease;
            string low = ease.ToLowerInvariant();
            if (low == "classic" || low == "instant" || low == "linear") return ease;
            if (low.EndsWith("in") || low.EndsWith("out")) return ease;
            return ease + dir;
        }

        // family -> raw (unmirrored) ease-in function, null if unknown
        static Func<float, float> In(string family)
        {
            switch (family)
            {
                case "quad": return t => t * t;
                case "cube":
                case "cubic": return t => t * t * t;
                case "quart": return t => t * t * t * t;
                case "quint": return t => t * t * t * t * t;
                case "sine": return t => 1f - Mathf.Cos(t * Mathf.PI * 0.5f);
                // Pinned to 0 at t=0, since 2^-10 is about 0.001, not 0.
                case "expo": return t => t <= 0f ? 0f : Mathf.Pow(2f, 10f * (t - 1f));
                case "circ": return t => 1f - Mathf.Sqrt(Mathf.Max(0f, 1f - t * t));
                // 2.70158 = 1.70158 + 1, so the value dips below 0 early on and reaches exactly 1
                // at t=1.
                case "back": return t => t * t * (2.70158f * t - 1.70158f);
                case "elastic": return t => t <= 0f || t >= 1f ? t
                    : -Mathf.Pow(2f, 10f * (t - 1f))
                        * Mathf.Sin((t - 1.075f) * (2f * Mathf.PI) / 0.3f);
                // easeOutBounce mirrored into an ease-in: 1 - out(1 - t)
                case "bounce": return t => 1f - BounceOut(1f - t);
                case "smoothstep":
                // Only a non-null placeholder so Get passes its unknown-name check; Get builds
                // these curves itself.
                case "smootherstep": return Linear;
                default: return null;
            }
        }

        static float BounceOut(float t)
        {
            // 7.5625 * (4/11)^2 = 1, so the first arc reaches 1 at t = 4/11.
            if (t < 4f / 11f) return 7.5625f * t * t;
            if (t < 8f / 11f) { t -= 6f / 11f; return 7.5625f * t * t + 0.75f; }
            if (t < 10f / 11f) { t -= 9f / 11f; return 7.5625f * t * t + 0.9375f; }
            t -= 21f / 22f;
            return 7.5625f * t * t + 0.984375f;
        }
    }

    // A float that tweens between targets, so changing a value mid-animation
    // glides instead of snapping.
    //
    // durationMs <= 0 means instant: the target is taken at once.
    internal class FloatTween
    {
        float from, to, t0, dur;
        System.Func<float, float> ease = Ease.Linear;

        public FloatTween(float value) { from = to = value; }
        public float Target { get { return to; } }
        public void Set(float value) { from = to = value; dur = 0f; }
        public void To(float target, float now, float durationMs, System.Func<float, float> curve)
        {
            // Reading Value(now) before to and t0 are overwritten starts the new tween from what
            // is shown right now, so a retarget glides.
            from = Value(now); to = target; t0 = now;
            dur = Mathf.Max(0f, durationMs); ease = curve ?? Ease.Linear;
        }
        public float Value(float now)
        {
            // Zero duration returns the target at once, which also keeps the division below away
            // from zero.
            if (dur <= 0f || now >= t0 + dur) return to;
            if (now <= t0) return from;
            return from + (to - from) * ease((now - t0) / dur);
        }
    }
}
