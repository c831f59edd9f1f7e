using System;
using UnityEngine;

namespace RapBattle
{
    // Stage framing for a rap battle: places the player's stand-ins opposite the enemy
    // and positions and frames the camera per the chart's CAMERA_FOCUS events
    // (character focus plus offset, instant, classic follow or eased over a set duration),
    // CAMERA_ZOOM events (over time), CAMERA_SHAKE events, plus a camera bop on the beat.
    internal class BattleStage
    {
        public Vector3 CamPos { get; private set; }
        public Quaternion CamRot { get; private set; }
        public float CamFov { get; private set; }

        public V1Body V1;
        public BfSprite Bf;

        // where both characters stand: the enemy where it is, the player's
        // stand-in at a distance in front of it, on the ground below that spot
        public Vector3 EnemyPoint;   // center of the enemy, to look at
        public Vector3 V1Point;      // center of the player's stand-in
        public Vector3 V1Feet;       // where the V1 body's root actually goes (ground level)
        public Vector3 Fwd;          // player -> enemy direction (flat)
        public Vector3 Side;         // unit vector the camera stands off along (flat, perpendicular to Fwd)
        public float EnemyHeight, EnemyRadius, V1Height;
        public float StageDist;      // horizontal distance kept between the two

        private Vector3 bfFeet;      // where the Boyfriend sprite's feet go (behind the V1, away from the enemy)

        private readonly int envMask;
        private readonly Vector3 eyePos;
        private readonly Quaternion eyeRot;
        private readonly float eyeFov;

        // focus path (from -> to), per CAMERA_FOCUS events; the camera
        // follows it with classic lag unless another event overrides
        private Vector3 focusFrom, focusTo, focusCur;
        private float distFrom, distTo, distCur;
        private bool classicFollow = true;          // CLASSIC easing: smooth chase, no eased transition
        private float focusT0, focusDur;
        private Func<float, float> focusEase;

        // zoom factor per CAMERA_ZOOM events (1 = battle fov)
        private readonly FloatTween zoom = new FloatTween(1f);
        public float ZoomTarget { get { return zoom.Target; } }

        private float camBop;        // decaying on-beat kick
        private float shakeIntensity, shakeUntil;
        private float attackWeight;  // 0..1: stage shot vs attack shot
        public bool AttackShot;
        public float BaseFov;
        private Vector3 dodgeOffset;
        private float introT;        // 0..1 quick blend from the in-game camera to the stage

        // the point to focus on for a character
        public Vector3 PointFor(int character)
        {
            if (character == 0)
            {
                if (Bf != null && V1 != null) return (V1Point + Bf.Center) * 0.5f + dodgeOffset;
                if (Bf != null) return Bf.Center + dodgeOffset;
                return V1Point + dodgeOffset;
            }
            if (character == 1) return EnemyPoint;
            return (EnemyPoint + V1Point) * 0.5f;
        }

        public float DistFor(int character)
        {
            if (character == 0) return DistanceFor(V1Height);
            if (character == 1) return DistanceFor(EnemyHeight);
            return MidDistance();
        }

        public void Focus(int character, float x, float y, float durationMs, string ease, float now)
        {
            // Negative or out-of-range values frame both characters, as index 2.
            int idx = character < 0 ? 2 : Mathf.Clamp(character, 0, 2);
            float d = DistFor(idx);
            // world units per design unit at the focus distance, derived from
            // the vertical fov, so the offset behaves the same regardless of
            // the picked fov
            float worldPerUnit = 2f * d * Mathf.Tan(BaseFov * 0.5f * Mathf.Deg2Rad) / 720f;
            // offsets are measured along the screen's horizontal axis and world up
            Vector3 screenRight = Vector3.Cross(Vector3.up, -Side).normalized;
            // Offsets are in design units where 720 spans the full view height at the focus
            // distance. At BaseFov 60 and d 10 that is 2*10*tan(30°)/720 ≈ 0.016 world units per
            // unit, so x 100 moves the point about 1.6 sideways and positive y moves it down.
            Vector3 to = PointFor(idx) + screenRight * x * worldPerUnit - Vector3.up * y * worldPerUnit;
            string e = (ease ?? "CLASSIC").ToUpperInvariant();
            // A new transition starts from wherever the camera is now, so interrupting an eased
            // move does not jump.
            focusFrom = focusCur;
            distFrom = distCur;
            focusTo = to;
            distTo = d;
            // focusDur 0 keeps Tick's eased branch from moving the snapped focus.
            if (e == "INSTANT")
            {
                classicFollow = false;
                focusCur = focusTo;
                distCur = distTo;
                focusDur = 0;
                return;
            }
            // CLASSIC, a null ease, or a non-positive duration falls back to lag-follow toward the
            // new target.
            if (e == "CLASSIC" || durationMs <= 0)
            {
                classicFollow = true;
                return;
            }
            classicFollow = false;
            focusT0 = now;
            focusDur = durationMs;
            focusEase = Ease.Get(ease);
        }

        public void Zoom(float value, float durationMs, string ease, float now)
        {
            value = Mathf.Clamp(value, 0.2f, 5f);
            string e = (ease ?? "").ToUpperInvariant();
            if (e == "INSTANT" || durationMs <= 0) { zoom.Set(value); return; }
            zoom.To(value, now, durationMs, Ease.Get(ease));
        }

        /// <summary>
        /// Bops stack and decay in Tick by exp(-3.1 dt), leaving about 21% after 0.5 s.
        /// </summary>
        public void Bop(float amount) { camBop += amount; }

        public void Shake(float intensity, float durationSeconds)
        {
            // An expired shake counts as zero, so a weaker new shake replaces it; while one is
            // active, the stronger intensity wins.
            shakeIntensity = Mathf.Max(shakeIntensity * (shakeUntil > Time.unscaledTime ? 1f : 0f), intensity);
            // The end time only ever extends.
            shakeUntil = Mathf.Max(shakeUntil, Time.unscaledTime + durationSeconds);
        }

        public void Dodge()
        {
            // At V1Height 3.5 this is 2.1 sideways and 0.7 back. Tick halves it about every 0.14
            // s.
            dodgeOffset = Side * V1Height * 0.6f + -Fwd * V1Height * 0.2f;
        }

        // where the camera should be around the two, per the current focus
        public void Tick(float now, float dt)
        {
            // The quick blend from the in-game view takes 0.9 s.
            introT = Mathf.Min(1f, introT + dt / 0.9f);
            if (classicFollow)
            {
                // This is frame-rate independent lag: at 60 fps a ≈ 0.040 per frame, and the gap
                // halves about every 0.28 s.
                float a = 1f - Mathf.Exp(-2.45f * dt);
                focusCur = Vector3.Lerp(focusCur, focusTo, a);
                distCur = Mathf.Lerp(distCur, distTo, a);
            }
            else if (focusDur > 0)
            {
                float t = Mathf.Clamp01((now - focusT0) / focusDur);
                float k = focusEase != null ? focusEase(t) : t;
                // The time is clamped but the lerp is not, so easing curves that overshoot can
                // carry the camera past the target.
                focusCur = Vector3.LerpUnclamped(focusFrom, focusTo, k);
                distCur = Mathf.LerpUnclamped(distFrom, distTo, k);
            }
            camBop *= Mathf.Exp(-3.1f * dt);

            // let the dodge offset wear off and move the stand-ins with it
            dodgeOffset = Vector3.Lerp(dodgeOffset, Vector3.zero, 1f - Mathf.Exp(-5f * dt));
            if (V1 != null && V1.Root != null) V1.Root.transform.position = V1Feet + dodgeOffset;
            if (Bf != null && Bf.Go != null) Bf.Go.transform.position = bfFeet + dodgeOffset;

            // The attack shot blends in over 0.25 s and out over 0.4 s.
            attackWeight = Mathf.MoveTowards(attackWeight, AttackShot ? 1f : 0f,
                dt * (AttackShot ? 4f : 2.5f));

            Vector3 camStage = focusCur + Side * distCur + Vector3.up * distCur * 0.08f;
            camStage = Unblock(focusCur, camStage, 1.2f);
            Quaternion lookStage = Quaternion.LookRotation(focusCur - camStage, Vector3.up);

            Vector3 camAtk;
            Quaternion look;
            if (attackWeight > 0.001f)
            {
                Vector3 atkLook = V1Point + dodgeOffset;
                float r = Mathf.Max(1.5f, V1Height);
                if (V1 != null || Bf != null)
                {
                    Vector3 cAtk = Unblock(atkLook, atkLook - Fwd * (0.9f * r) + Side * (0.45f * r) +
                        Vector3.up * (0.3f * r), 0.8f);
                    look = Quaternion.LookRotation(Vector3.Lerp(EnemyPoint, atkLook, 0.1f) - cAtk, Vector3.up);
                    // behind them, slightly above and to the side, looking toward what they hit
                    camAtk = cAtk;
                }
                else
                {
                    // nobody on stage: look from slightly above their spot
                    // down the line toward the enemy
                    camAtk = atkLook + Vector3.up * V1Height * 0.3f;
                    look = Quaternion.LookRotation(EnemyPoint - camAtk, Vector3.up);
                }

                float s = Mathf.SmoothStep(0f, 1f, attackWeight);
                camAtk = Vector3.Lerp(camStage, camAtk, s);
                look = Quaternion.Slerp(lookStage, look, s);
            }
            else { camAtk = camStage; look = lookStage; }

            if (shakeUntil > Time.unscaledTime && shakeIntensity > 0)
            {
                // The shake scales with distance, with 3 as the minimum. Intensity 0.05 at distCur
                // 10 gives up to 0.8 units along the camera's own x and y.
                float amp = shakeIntensity * Mathf.Max(3f, distCur) * 1.6f;
                camAtk += look * new Vector3(UnityEngine.Random.Range(-1f, 1f),
                    UnityEngine.Random.Range(-1f, 1f), 0f) * amp;
            }

            // The bop multiplies the zoom, and 0.05 keeps the divisor positive. With BaseFov 60
            // and zoom 2: 2*atan(tan 30°/2) ≈ 32.2°.
            float z = Mathf.Max(0.05f, zoom.Value(now) * (1f + camBop));
            float fov = 2f * Mathf.Atan(Mathf.Tan(BaseFov * 0.5f * Mathf.Deg2Rad) / z) * Mathf.Rad2Deg;
            fov = Mathf.Clamp(fov, 8f, 150f);

            float blend = Mathf.SmoothStep(0f, 1f, introT);
            CamPos = Vector3.Lerp(eyePos, camAtk, blend);
            CamRot = Quaternion.Slerp(eyeRot, look, blend);
            CamFov = Mathf.Lerp(eyeFov, fov, blend);
        }

        // snap the camera position back toward the focus point if scenery is between
        private Vector3 Unblock(Vector3 from, Vector3 to, float minDist)
        {
            Vector3 d = to - from;
            float len = d.magnitude;
            // Too short to cast along, so it is returned unchanged.
            if (len < 0.01f) return to;
            RaycastHit hit;
            if (Physics.SphereCast(from, 0.25f, d / len, out hit, len, envMask, QueryTriggerInteraction.Ignore))
                return from + (d / len) * Mathf.Max(minDist, hit.distance - 0.1f);
            return to;
        }

        public void Destroy()
        {
            if (V1 != null) V1.Destroy();
            V1 = null;
            if (Bf != null) Bf.Destroy();
            Bf = null;
        }

        /// <summary>
        /// The current camera view is where the intro blend starts.
        /// </summary>
        private BattleStage(Camera cam)
        {
            envMask = LayerMaskDefaults.Get(LMD.Environment);
            eyePos = cam.transform.position;
            eyeRot = cam.transform.rotation;
            eyeFov = cam.fieldOfView;
            BaseFov = RapBattlePlugin.BattleFov.Value;
        }

        public BattleStage(StageLayout l, Camera cam) : this(cam)
        {
            EnemyPoint = l.EnemyPoint;
            EnemyHeight = l.EnemyHeight;
            EnemyRadius = l.EnemyRadius;
            V1Feet = l.V1Feet;
            // PlayerHeight keeps the recorded height, and Layout saves it; V1Height may be
            // replaced by the body's own height in Populate.
            PlayerHeight = V1Height = l.PlayerHeight;
            // the clone stands the same height it was when the stage was recorded
            V1Point = V1Feet + Vector3.up * (V1Height * 0.55f);
            StageDist = l.StageDist;
            Fwd = l.Fwd;
            Side = l.Side;
            // Populate must run before the midpoint is taken because it can change V1Height and
            // V1Point.
            Populate(l.HasV1, l.HasBf);
            Vector3 mid = (EnemyPoint + V1Point) * 0.5f;
            focusCur = focusFrom = focusTo = mid;
            distCur = distFrom = distTo = MidDistance();
            CamPos = eyePos;
            CamRot = eyeRot;
            CamFov = eyeFov;
        }

        public StageLayout Layout()
        {
            return new StageLayout {
                EnemyPoint = EnemyPoint,
                EnemyHeight = EnemyHeight,
                EnemyRadius = EnemyRadius,
                V1Feet = V1Feet,
                PlayerHeight = PlayerHeight,
                StageDist = StageDist,
                Fwd = Fwd,
                Side = Side,
                HasV1 = V1 != null,
                HasBf = Bf != null
            };
        }

        public float PlayerHeight;

        public BattleStage(EnemyIdentifier eid, NewMovement nm, Camera cam, Poser enemyPoser) : this(cam)
        {
            Bounds eb;
            if (enemyPoser.TryBounds(out eb))
            {
                EnemyPoint = eb.center;
                EnemyHeight = Mathf.Clamp(eb.size.y, 1f, 150f);
                EnemyRadius = Mathf.Clamp(Mathf.Max(eb.extents.x, eb.extents.z), 0.5f, 60f);
            }
            else
            {
                Transform center = eid.GetCenter();
                EnemyPoint = center != null ? center.position : eid.transform.position;
                EnemyHeight = 3f;
                EnemyRadius = 1f;
            }
            Vector3 playerPos = nm.transform.position;

            // Enemy-to-player on the ground plane; if that is degenerate, the camera's backward
            // direction, then world back.
            Vector3 fwd = Flat(playerPos - EnemyPoint);
            if (fwd.sqrMagnitude < 0.01f) fwd = Flat(-cam.transform.forward);
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.back;   // nowhere to go
            fwd.Normalize();

            float pHeight = 3.5f;
            if (nm.playerCollider != null)
            {
                Bounds b = nm.playerCollider.bounds;
                pHeight = Mathf.Clamp(b.size.y, 1.5f, 6f);
            }
            PlayerHeight = V1Height = pHeight;
            // A radius of 2 gives 2*1.3+4 = 6.6, kept within 5..45.
            StageDist = Mathf.Clamp(EnemyRadius * 1.3f + 4f,
                5f, 45f);

            RaycastHit hit;
            Vector3 enemyOnLine = EnemyPoint;
            if (Physics.Raycast(enemyOnLine, fwd, out hit, StageDist + 1.5f, envMask, QueryTriggerInteraction.Ignore))
                StageDist = Mathf.Max(3f, hit.distance - 1.5f);

            Vector3 groundHint = enemyOnLine + fwd * StageDist;
            V1Feet = groundHint;
            float playerBottom = nm.playerCollider != null
                ? nm.playerCollider.bounds.min.y
                : playerPos.y - pHeight * 0.5f;
            // The ground search starts 2 above the spot and reaches EnemyHeight+40 down.
            if (Physics.Raycast(groundHint + Vector3.up * 2f, Vector3.down, out hit,
                EnemyHeight + 40f, envMask, QueryTriggerInteraction.Ignore))
            {
                V1Feet = hit.point;
            }
            else
            {
                // With no ground found, it takes the lower of the player's bottom and the enemy's
                // center.
                V1Feet = new Vector3(groundHint.x, Mathf.Min(playerBottom, EnemyPoint.y), groundHint.z);
            }
            V1Point = V1Feet + Vector3.up * (V1Height * 0.55f);

            // Fwd is recomputed from the final spot toward the enemy; if that is degenerate, it
            // falls back to the reverse of fwd.
            Fwd = Flat(EnemyPoint - V1Point).normalized;
            if (Fwd.sqrMagnitude < 0.01f) Fwd = -fwd;
            Side = -Vector3.Cross(Vector3.up, Fwd);
            Vector3 mid = (EnemyPoint + V1Point) * 0.5f;
            float midDist = MidDistance();
            float sideClear = Clearance(mid, Side, midDist);
            float otherClear = Clearance(mid, -Side, midDist);
            // The side is flipped only if it is blocked within 60% of the framing distance and the
            // other side is clearer by more than 1 unit.
            if (sideClear < midDist * 0.6f
                && otherClear > sideClear + 1f)
                Side = -Side;
            string who = RapBattlePlugin.PlayerCharacter.Value;
            // "Boyfriend" shows only the sprite and "Both" shows both; any other value shows only
            // the V1, and only when ShowV1 is on.
            Populate(who != "Boyfriend" && RapBattlePlugin.ShowV1.Value,
                     who == "Boyfriend" || who == "Both");
            // All three focus points start equal, so nothing moves until the first focus event.
            focusCur = focusFrom = focusTo = mid;
            distCur = distFrom = distTo = midDist;
            CamPos = eyePos;
            CamRot = eyeRot;
            CamFov = eyeFov;
        }

        // put the player's duplicate and the Boyfriend sprite on the stage
        private void Populate(bool wantV1, bool wantBf)
        {
            RaycastHit hit;

            if (wantV1)
            {
                try
                {
                    // The body reports its own height, and the focus point follows it.
                    V1 = V1Body.Create(V1Feet, Fwd, V1Height);
                    if (V1 != null)
                    {
                        V1Height = V1.Height;
                        V1Point = V1Feet + Vector3.up * (V1Height * 0.55f);
                    }
                }
                catch (Exception e)
                {
                    RapBattlePlugin.Log.LogWarning("Could not put V1 on stage: " + e);
                    // A failure leaves no partly built body behind.
                    if (V1 != null) V1.Destroy();
                    V1 = null;
                }
            }

            if (wantBf)
            {
                try
                {
                    // Boyfriend stands a little behind the V1, on the ground there
                    bfFeet = V1Feet;
                    if (V1 != null)
                    {
                        // The sprite stands 0.8 heights behind the V1, on the ground found within
                        // 10 below a point 2 up; with no V1, it stands on V1Feet.
                        Vector3 bfGuess = V1Feet - Fwd * (V1Height * 0.8f) + Vector3.up * 2f;
                        bfFeet = Physics.Raycast(bfGuess, Vector3.down, out hit,
                            10f, envMask, QueryTriggerInteraction.Ignore)
                            ? hit.point : V1Feet - Fwd * (V1Height * 0.8f);
                    }
                    // Beside a V1 it is 0.9 of its height; on its own it is full height.
                    Bf = BfSprite.Create(bfFeet, V1Height * (V1 != null ? 0.9f : 1f));
                }
                catch (Exception e)
                {
                    RapBattlePlugin.Log.LogWarning("Could not put Boyfriend on stage: " + e);
                    if (Bf != null) Bf.Destroy();
                    Bf = null;
                }
            }
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        private float Clearance(Vector3 from, Vector3 dir, float max)
        {
            RaycastHit hit;
            return Physics.SphereCast(from, 0.3f, dir, out hit, max, envMask, QueryTriggerInteraction.Ignore)
                ? hit.distance : max;
        }

        // distance at which a character of the given height fits the frame
        private float DistanceFor(float height)
        {
            // Height 3.5 gives 7.95; heights under about 0.88 hit the 3.5 floor.
            return Mathf.Clamp(height * 1.7f + 2f, 3.5f, 160f);
        }

        // distance framing both: enough for their spacing and for the taller of them
        private float MidDistance()
        {
            // Example: 6.6 apart with radius 2 gives 10.6*0.95 ≈ 10.1; heights 3 and 3.5 give
            // max(7.1, 7.95)*0.85 ≈ 6.8; 10.1 is used.
            float spacing = Vector3.Distance(Flat(EnemyPoint), Flat(V1Point)) + EnemyRadius + 2f;
            return Mathf.Max(spacing * 0.95f,
                Mathf.Max(DistanceFor(EnemyHeight), DistanceFor(V1Height)) * 0.85f);
        }
    }
}
