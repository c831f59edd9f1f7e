/*
 * Keeps a per-scene supply of mics, shows a held mic in the player's view and throws a projectile
 * mic that starts a rap battle when it hits an enemy. OnPlayerStart refills the supply only when
 * the active scene name changes and schedules a hint message. Tick runs each frame: it keeps the
 * held model in sync and handles the throw key. OnBattleOver removes a mic after a win. ThrownMic
 * flies forward with sphere casts and either begins a battle or flies back to the camera after
 * hitting the environment or timing out. Its OnDestroy clears the controller's reference so the
 * next throw is allowed.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RapBattle {
    internal static class MicController {
        /// <summary>
        /// level is the scene name the supply was last filled for; micsLeft only matters when
        /// MicsPerLevel is positive.
        /// </summary>
        internal static NewMovement Player; private static string level; private static int micsLeft;
        private static GameObject held; private static ThrownMic thrown; private static bool loggedError;
        /// <summary>
        /// With MicsPerLevel at zero or less, HasMic is always true, whatever micsLeft holds.
        /// </summary>
        internal static bool HasMic => RapBattlePlugin.MicsPerLevel.Value <= 0 || micsLeft > 0;
        internal static int MicsLeft => micsLeft;
        internal static bool Thrown => thrown != null;

        internal static void OnPlayerStart(NewMovement nm) {
            Player = nm;
            string now = SceneManager.GetActiveScene().name;
            // A respawn in the same scene keeps the count. A new scene refills it: MicsPerLevel 3
            // gives 3, and a negative setting is clamped to 0.
            if (now != level) {
                level = now; micsLeft = Mathf.Max(0, RapBattlePlugin.MicsPerLevel.Value);
                RapBattlePlugin.Instance.StartCoroutine(Announce(level));
            }
            // The held model is dropped so that Tick rebuilds it under the current camera.
            DestroyHeld();
        }
        /// <summary>
        /// thrown is cleared at once because Object.Destroy takes effect only at the end of the
        /// frame.
        /// </summary>
        internal static void OnRespawn() { if (thrown != null) Object.Destroy(thrown.gameObject); thrown = null; }
        internal static void OnBattleOver(bool won) {
            // Only wins use up a mic: with 3 mics, two wins leave 1, and Max stops the count at 0.
            if (won && RapBattlePlugin.MicsPerLevel.Value > 0) micsLeft = Mathf.Max(0, micsLeft - 1);
        }
        private static IEnumerator Announce(string scene) {
            // Realtime wait, so a paused game still lets the hint appear; the scene check drops
            // the hint if the level changed during the wait.
            yield return new WaitForSecondsRealtime(2.5f);
            if (Player == null || SceneManager.GetActiveScene().name != scene) yield break;
            if (SongLibrary.Ready && SongLibrary.Count == 0) {
                Hud("<color=#ff4d6d>FUNKIN' IS FUEL</color> can't find Friday Night Funkin' (V-Slice).\nSet its folder in the mic menu <color=#ff4d6d>[" + RapBattlePlugin.MicMenuKey.Value + "]</color>");
                yield break;
            }
            // Unlimited mics and exactly one both read "A MIC"; 2 reads "2 MICS".
            string count = RapBattlePlugin.MicsPerLevel.Value <= 0 ? "A MIC" :
                           micsLeft == 1 ? "A MIC" : micsLeft + " MICS";
            Hud("YOU'VE BEEN HANDED " + count + "\nPress <color=#ff4d6d>[" + RapBattlePlugin.MicKey.Value + "]</color> to throw it at an enemy and start a <color=#ff4d6d>RAP BATTLE</color>");
        }
        internal static void Hud(string text) {
            // Any exception from the HUD is swallowed so that a message can never break the
            // caller.
            try { var h = MonoSingleton<HudMessageReceiver>.Instance; if (h != null) h.SendHudMessage(text, "", "", 0, false, false, true); }
            catch (System.Exception) { }
        }
        /// <summary>
        /// Only the first error is logged, so a failure repeating every frame does not flood the
        /// log.
        /// </summary>
        internal static void ReportError(System.Exception e) { if (loggedError) return; loggedError = true; RapBattlePlugin.Log.LogError("Mic update failed (further errors hidden): " + e); }

        internal static void Tick() {
            if (Player == null) { if (held != null) DestroyHeld(); return; }
            // During a battle the held mic is hidden but kept, and throwing is skipped.
            if (RapBattle.Active != null) { if (held != null) held.SetActive(false); return; }
            bool allowed = !Player.dead && !Paused() && !InputLocked();
            var cc = MonoSingleton<CameraController>.Instance;
            // The held model is built on demand, only when it should be visible.
            bool showHeld = allowed && HasMic && thrown == null && cc != null;
            if (showHeld && held == null) CreateHeld(cc);
            if (held != null) { held.SetActive(showHeld); if (showHeld) Sway(); }

            if (allowed && KeyInput.Pressed(RapBattlePlugin.MicKey.Value)) {
                if (!HasMic) { Hud("You dropped your mic. You'll get a new one next level."); return; }
                // Only one mic can be in flight; pressing the key again while thrown is set does
                // nothing.
                if (thrown == null && cc != null) Throw(cc);
            }
        }

        private static bool Paused() {
            var opt = MonoSingleton<OptionsManager>.Instance;
            if (opt != null && opt.paused) return true;
            var fc = MonoSingleton<FistControl>.Instance;
            return fc != null && fc.shopping;
        }
        private static bool InputLocked() {
            var gs = GameStateManager.Instance;
            return gs != null && gs.PlayerInputLocked;
        }

        // the held mic, parented to the camera so it sits in the view like a weapon
        private static void CreateHeld(CameraController cc) {
            // Borrowing the layer of the current weapon or arm renderer keeps the mic on the same
            // layer as the visible viewmodel; otherwise it uses AlwaysOnTop, or layer 0 if that
            // name does not exist.
            int layer = ViewmodelLayer();
            held = MicModel.Build("Rap Battle Mic (held)", layer, 0.3f);
            held.transform.SetParent(cc.cam != null ? cc.cam.transform : cc.transform, false);
            held.transform.localPosition = new Vector3(-0.42f, -0.36f, 0.75f);
            held.transform.localRotation = Quaternion.Euler(25f, 0f, -15f);
        }
        private static int ViewmodelLayer() {
            var gc = MonoSingleton<GunControl>.Instance;
            if (gc != null && gc.currentWeapon != null) {
                var r = gc.currentWeapon.GetComponentInChildren<Renderer>(true);
                if (r != null) return r.gameObject.layer;
            }
            var fc = MonoSingleton<FistControl>.Instance;
            if (fc != null && fc.currentArmObject != null) {
                var r = fc.currentArmObject.GetComponentInChildren<Renderer>(true);
                if (r != null) return r.gameObject.layer;
            }
            int aot = LayerMask.NameToLayer("AlwaysOnTop");
            return aot < 0 ? 0 : aot;
        }
        private static void Sway() {
            float t = Time.unscaledTime;
            // Adds a small idle sway around the base position: 0.008 on x at 1.3 rad/s and 0.010
            // on y at twice that rate, with z fixed.
            held.transform.localPosition = new Vector3(-0.42f + Mathf.Sin(t * 1.3f) * 0.008f,
                                                       -0.36f + Mathf.Sin(t * 2.6f) * 0.010f, 0.75f);
        }
        private static void DestroyHeld() { if (held != null) Object.Destroy(held); held = null; }

        private static void Throw(CameraController cc) {
            var lookT = cc.cam != null ? cc.cam.transform : cc.transform;
            // The thrown copy uses layer 0 at a larger scale and spawns 0.8 ahead of and 0.25
            // below the view.
            var go = MicModel.Build("Rap Battle Mic (thrown)", 0, 0.65f);
            go.transform.position = lookT.position + lookT.forward * 0.8f - lookT.up * 0.25f;
            thrown = go.AddComponent<ThrownMic>();
            thrown.Launch(lookT.forward);
            if (held != null) held.SetActive(false);
        }
        /// <summary>
        /// The identity check stops an older mic's destruction from clearing a newer one.
        /// </summary>
        internal static void OnThrownGone(ThrownMic mic) { if (thrown == mic) thrown = null; }
    }

    internal class ThrownMic : MonoBehaviour {
        /// <summary>
        /// At 65 units/s, the 1.1 s MaxTime gives an outbound range of about 71.5 units before the
        /// mic turns back.
        /// </summary>
        private const float Speed = 65f;
        private const float ReturnSpeed = 80f;
        private const float MaxTime = 1.1f;
        private const float Radius = 0.45f;

        private Vector3 velocity; private float age; private bool returning;
        internal void Launch(Vector3 direction) { velocity = direction.normalized * Speed; }

        private void Update() {
            float dt = Time.deltaTime;
            // deltaTime is zero while the time scale is zero, so the mic freezes in place during a
            // pause.
            if (dt <= 0f) return;
            age += dt;
            // Spins at 1440 degrees per second, which is four turns per second.
            transform.Rotate(Vector3.right, 1440f * dt, Space.Self);

            var nm = MicController.Player;
            if (nm == null) { Destroy(gameObject); return; }
            if (returning) {
                var cc = MonoSingleton<CameraController>.Instance;
                // The mic is destroyed once it is within 1.5 units or past 6 s of total age, which
                // counts from launch and includes the outbound flight.
                Vector3 to = (cc != null ? cc.transform.position : nm.transform.position) - transform.position;
                if (to.magnitude < 1.5f || age > 6f) { Destroy(gameObject); return; }
                // Min keeps the final step from overshooting the target.
                transform.position += to.normalized * Mathf.Min(to.magnitude, ReturnSpeed * dt);
                return;
            }
            Vector3 step = velocity * dt;
            // Sweeps a sphere along this frame's movement; at 60 fps the step is about 1.08 units.
            var hits = Physics.SphereCastAll(transform.position, Radius, step.normalized, step.magnitude,
                                             LayerMaskDefaults.Get(LMD.EnemiesAndEnvironment),
                                             QueryTriggerInteraction.Ignore);
            // The sort makes the nearest hit win when both an enemy and a wall lie in the same
            // step.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var hit in hits) {
                var enemy = EnemyOf(hit.collider);
                if (enemy != null) {
                    // Dead enemies are passed through, and the loop checks the next hit.
                    if (enemy.dead) continue;
                    RapBattle.Begin(enemy, MicController.Player);
                    Destroy(gameObject); return;
                }
                // Trigger colliders and non-environment hits do not stop the mic.
                if (!hit.collider.isTrigger && LayerMaskDefaults.IsMatchingLayer(hit.collider.gameObject.layer, LMD.Environment)) {
                    transform.position += step.normalized * Mathf.Max(0f, hit.distance - 0.1f); // stop short of the surface, not tunnel through it
                    returning = true;
                    return;
                }
            }
            transform.position += step;
            if (age > MaxTime) returning = true;
        }

        private static EnemyIdentifier EnemyOf(Collider col) {
            // A collider carrying an EnemyIdentifierIdentifier with an eid set takes priority;
            // otherwise the enemy is found by searching the collider's parents.
            var eidIdf = col.GetComponent<EnemyIdentifierIdentifier>();
            if (eidIdf != null && eidIdf.eid != null) return eidIdf.eid;
            return col.GetComponentInParent<EnemyIdentifier>();
        }
        /// <summary>
        /// Clearing the reference here covers every way the mic can be destroyed: an enemy hit, the
        /// return, a respawn or a missing player.
        /// </summary>
        private void OnDestroy() { MicController.OnThrownGone(this); }
    }
}
