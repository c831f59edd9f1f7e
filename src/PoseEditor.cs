using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RapBattle
{

    /// <summary>
    /// In-level pose maker. Builds animations for one character - V1 or any
    /// enemy - that save to a file and play in every rap battle the game
    /// triggers against that character.
    /// </summary>
    internal class PoseEditor : MonoBehaviour
    {
        /// <summary>
        /// Key handed to WorldFreeze when the editor opens.
        /// </summary>
        private const string StateKey = "funkinisfuel-posemaker";
        /// <summary>
        /// Index of the rest slot in PoseSet.Slots; new animations in this slot loop by default,
        /// and playback gives it a short extra pause before wrapping.
        /// </summary>
        private const int SlotRest = 0;

        /// <summary>
        /// The one open editor, or null; OpenNow refuses to make a second one and Close clears it.
        /// </summary>
        internal static PoseEditor Active;
        /// <summary>
        /// Setter for GameStateManager.CursorLocked, found by reflection; it can come back null,
        /// and SetCursorLocked then does nothing.
        /// </summary>
        private static readonly MethodInfo setCursorLocked = AccessTools.PropertySetter(typeof(GameStateManager), "CursorLocked");

        private WorldFreeze freeze;
        private PoseRig rig;
        private PoseSet set;
        private V1Body v1;
        private EnemyDummy dummy;
        private EnemyIdentifier enemy;
        private TrailGuard trails;
        private Vector3 standAt;
        private NewMovement player;
        private int frameIndex;
        private bool playing;
        private bool playAll;
        private bool closed;
        private bool dirty;
        private bool showFingers;

        /// <summary>
        /// Called from Update, LateUpdate and the Layout pass of OnGUI, so the cursor is put back
        /// several times each frame.
        /// </summary>
        internal static void ForceCursor()
        {
            // The game's cursor scripts rewrite these every frame, so they are
            // forced back while the pose maker is open.
            if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
            if (!Cursor.visible) Cursor.visible = true;
            SetCursorLocked(false);
        }

        private static void SetCursorLocked(bool locked)
        {
            // Reads the current value first so the setter only runs when the value really changes;
            // any exception from the reflected call is swallowed, leaving the cursor as it was.
            try
            {
                var gsm = GameStateManager.Instance;
                if (gsm != null && setCursorLocked != null && gsm.CursorLocked != locked)
                    setCursorLocked.Invoke(gsm, new object[] { locked });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Used by Close to give the cursor back to the game once the editor is gone.
        /// </summary>
        internal static void RelockCursor()
        {
            if (WorldFreeze.Paused) return;// the pause menu keeps the cursor
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            SetCursorLocked(true);
        }

        /// <summary>
        /// Polled once a frame from outside: the configured key toggles the editor, but not while
        /// MicMenu has its own menu open.
        /// </summary>
        internal static void TickKey()
        {
            if (!KeyInput.Pressed(RapBattlePlugin.PoseEditorKey.Value) || MicMenu.Active != null) return;
            // With a value box focused, keyboardControl is non-zero and the key press counts as
            // typing rather than closing.
            if (Active != null) { if (GUIUtility.keyboardControl == 0) Active.Close(); return; }
            OpenNow();
        }

        /// <summary>
        /// Guards: no second editor, a living player, no battle running and no pause menu.
        /// </summary>
        internal static void OpenNow()
        {
            if (Active != null) return;
            var player = MicController.Player;
            if (player == null || player.dead || RapBattle.Active != null || WorldFreeze.Paused) return;
            var go = new GameObject("FUNKIN' IS FUEL Pose Maker");
            var pm = go.AddComponent<PoseEditor>();
            // Active is set before Open runs; if Open throws, Close clears it again and destroys
            // the half-built object.
            Active = pm;
            try { pm.Open(player); }
            catch (Exception ex)
            {
                RapBattlePlugin.Log.LogError("Pose maker failed to open: " + ex);
                pm.Close();
            }
        }

        /// <summary>
        /// Defaults that Open and the Load methods replace.
        /// </summary>
        private string characterName = "V1";
        private Vector3 forward = Vector3.forward;
        private float standHeight = 3.5f;

        /// <summary>
        /// Order matters: the camera facing and ground spot are read, the view is framed and the
        /// aimed enemy is found, all before WorldFreeze takes the scene.
        /// </summary>
        private void Open(NewMovement p)
        {
            player = p;
            // Camera facing and the ground spot, taken before anything moves.
            CameraController cc = MonoSingleton<CameraController>.Instance;
            // Falls back to the controller's own transform when it has no camera reference.
            var camT = (cc.cam != null ? cc.cam.transform : cc.transform);
            forward = camT.forward;
            forward.y = 0f;
            // Only the flat heading is kept. Looking straight down gives a near-zero vector
            // (squared length at or below 0.0001), and world forward is used instead.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            standAt = p.transform.position;
            if (p.playerCollider != null)
            {
                // Collider height clamped to 1.5..6 becomes the pose height, and the stand spot
                // drops to the collider's bottom so the body stands on the ground.
                standHeight = Mathf.Clamp(p.playerCollider.bounds.size.y, 1.5f, 6f);
                standAt = new Vector3(standAt.x, p.playerCollider.bounds.min.y, standAt.z);
            }

            // Remembered so the picker can offer the same enemy again later.
            aimedAtOpen = AimedEnemy(camT);
            FrameCamera(standAt + Vector3.up * standHeight * 0.5f, standHeight, Vector3.zero, true);

            // Created after the first FrameCamera call, so pivot, yaw, pitch and distance already
            // hold a view.
            freeze = new WorldFreeze(gameObject, StateKey, true);

            // An aimed enemy is posed in place, framed from where the camera stood; with no enemy
            // the V1 body is tried, and if that fails the picker opens.
            if (aimedAtOpen != null) { LoadEnemy(aimedAtOpen, camT.position); return; }
            if (!LoadV1()) picking = true;
        }

        /// <summary>
        /// Casts a 0.6-radius sphere 250 units along the view and returns the nearest living enemy,
        /// or null.
        /// </summary>
        private static EnemyIdentifier AimedEnemy(Transform cam)
        {
            var hits = Physics.SphereCastAll(cam.position, 0.6f, cam.forward, 250f,
                LayerMaskDefaults.Get(LMD.EnemiesAndEnvironment), QueryTriggerInteraction.Collide);
            // SphereCastAll gives no order, so hits are sorted nearest first before the walk
            // below.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (var h in hits)
            {
                var idf = h.collider.GetComponent<EnemyIdentifierIdentifier>();
                // A hit collider may carry an EnemyIdentifierIdentifier pointing at its enemy;
                // otherwise the identifier is looked up on a parent.
                var eid = idf != null && idf.eid != null ? idf.eid : h.collider.GetComponentInParent<EnemyIdentifier>();
                if (eid != null && !eid.dead) return eid;
                // A solid hit on an environment or big-enemy layer ends the search, so enemies
                // behind walls are not picked; dead enemies and trigger volumes are passed over.
                if (!h.collider.isTrigger && LayerMaskDefaults.IsMatchingLayer(h.collider.gameObject.layer, LMD.EnvironmentAndBigEnemies)) return null;
            }
            return null;
        }

        /// <summary>
        /// Enemy found by AimedEnemy when the editor opened; the picker shows it as long as it is
        /// alive.
        /// </summary>
        private EnemyIdentifier aimedAtOpen;

        /// <summary>
        /// Drops the current character. Unsaved work is saved first, while set is still valid, then
        /// the rig, trails and spawned bodies are handed back and every per-character cache is
        /// cleared.
        /// </summary>
        private void Unload()
        {
            if (dirty && set != null) Save();
            // A failing Restore is swallowed so the rest of the teardown still runs.
            try { if (rig != null) rig.Restore(); } catch (Exception) { }
            if (trails != null) trails.Restore();
            if (v1 != null) v1.Destroy();
            if (dummy != null) dummy.Destroy();
            rig = null; v1 = null; dummy = null; enemy = null; trails = null;
            frameIndex = 0; boneIndex = -1; playing = playAll = false;
            // Snapshots hold copies of the old character's set and would be wrong for the next
            // one.
            undo.Clear(); redo.Clear();
            // Nulling the library and send lists makes them rebuild for the next character.
            srcChars = dstChars = null;
            currentInfo = null;
        }

        // Points the camera at the character, either from the front or from
        // where it was looked at.
        private void FrameCamera(Vector3 center, float height, Vector3 lookFrom, bool fromFront)
        {
            pivot = center;
            // Distance is 1.9 times the height, clamped to 3..150; a 3.5-unit body gives 6.65.
            distance = Mathf.Clamp(height * 1.9f, 3.0f, 150f);
            if (fromFront)
            {
                // Forward +z gives atan2(0,-1) = 180 degrees. The camera then sits on the +z side
                // looking back at the face, turned 25 degrees off straight on.
                yaw = Mathf.Atan2(-forward.x, -forward.z) * Mathf.Rad2Deg + 25f;
            }
            else
            {
                var d = lookFrom - center;
                // Puts the camera on the same side of the center as lookFrom, looking toward the
                // center.
                yaw = Mathf.Atan2(-d.x, -d.z) * Mathf.Rad2Deg;
            }
            // A slight downward look.
            pitch = 6f;
        }

        /// <summary>
        /// Returns false, with a message, when V1Body.Create gives nothing, which sends Open and
        /// the picker back to picking.
        /// </summary>
        private bool LoadV1()
        {
            v1 = V1Body.Create(standAt, forward, standHeight);
            if (v1 == null)
            {
                Info("This level has no V1 model to pose - pick an enemy instead.");
                return false;
            }
            characterName = "V1";
            // V1 animations are stored under the fixed key "V1".
            set = PoseSet.For("V1");
            // The mic bone is passed only for V1; the other rigs are built without one.
            rig = new PoseRig(v1.Model, v1.Animator, v1.Root.transform, v1.MicBone);
            rig.Height = v1.Height;
            // Freeze runs after Height is set.
            rig.Freeze();
            FrameCamera(v1.Center, v1.Height, Vector3.zero, true);
            FindParts();
            return true;
        }

        /// <summary>
        /// Poses the live enemy itself instead of a copy; TrailGuard is wrapped around its
        /// transform and ticked in Update while the enemy is edited.
        /// </summary>
        private void LoadEnemy(EnemyIdentifier eid, Vector3 lookFrom)
        {
            enemy = eid;
            trails = new TrailGuard(eid.transform);
            var anim = Poser.BestAnimator(eid.gameObject);
            rig = new PoseRig(anim != null ? anim.transform : eid.transform, anim, eid.transform);
            // Starts as a 2-unit box at the enemy, used only when no visible renderer is found;
            // otherwise the first renderer's bounds replace it and the rest are merged in.
            var bounds = new Bounds(eid.transform.position, Vector3.one * 2f);
            var any = false;
            foreach (var r in eid.GetComponentsInChildren<Renderer>())
            {
                // Particle, trail and line renderers and disabled ones are left out of the height
                // measurement.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer || !r.enabled) continue;
                if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds);
            }
            // Height is clamped to 0.5..150.
            rig.Height = Mathf.Clamp(bounds.size.y, 0.5f, 150f);
            rig.Freeze();
            string fullName = null;
            try { fullName = eid.FullName; } catch (Exception) { }
            // FullName is read inside try; when it throws or is empty, the display name is built
            // from the enemy type.
            characterName = string.IsNullOrEmpty(fullName) ? EnemyDummy.Nice(eid.enemyType) : fullName;
            // The set's key comes from Poser.KeyFor, so animations saved here are found again for
            // enemies with that key.
            set = PoseSet.For(Poser.KeyFor(eid));
            FrameCamera(bounds.center, rig.Height, lookFrom, false);
            FindParts();
        }

        private bool LoadDummy(EnemyType type)
        {
            dummy = EnemyDummy.Create(type, standAt, forward);
            if (dummy == null) { Info("Couldn't make a " + EnemyDummy.Nice(type) + " to pose."); return false; }
            // Bones are collected from the animator's transform when there is one, else from the
            // model.
            var root = dummy.Animator != null ? dummy.Animator.transform : dummy.Model;
            rig = new PoseRig(root, dummy.Animator, dummy.Root.transform);
            rig.Height = dummy.Height;
            rig.Freeze();
            characterName = EnemyDummy.Nice(type);
            set = PoseSet.For(type.ToString());
            FrameCamera(dummy.Center, dummy.Height, Vector3.zero, true);
            FindParts();
            return true;
        }

        /// <summary>
        /// The closed flag makes repeat calls harmless, including the OnDestroy that Destroy
        /// triggers at the end.
        /// </summary>
        internal void Close()
        {
            if (closed) return;
            closed = true;
            Unload();
            if (Active == this) Active = null;
            // The world is unfrozen after Unload has handed the character back, and the cursor is
            // relocked after that.
            if (freeze != null) freeze.Restore();
            RelockCursor();
            Destroy(gameObject);
        }

        /// <summary>
        /// Runs after Close, and then returns at once because closed is set.
        /// </summary>
        private void OnDestroy()
        {
            if (closed) return;
            // Destroyed while the scene is still loaded: close normally.
            if (gameObject.scene.isLoaded) { Close(); return; }
            closed = true;
            // On a scene unload the rig and bodies are not restored; only the save is attempted,
            // and errors are ignored.
            if (dirty && set != null) { try { set.Save(); } catch (Exception) { } }
            if (Active == this) Active = null;
            // Leaving the level for good: hand everything back to Unity so the
            // next level is not left frozen.
            if (freeze != null) freeze.RestoreForUnload();
        }

        /// <summary>
        /// Passes through to WorldFreeze while the editor is open; Update also calls it directly
        /// every frame.
        /// </summary>
        internal void KeepFrozen()
        {
            if (!closed && freeze != null) freeze.KeepFrozen();
        }

        /// <summary>
        /// Hands the camera pose computed in Update to WorldFreeze.
        /// </summary>
        internal void ApplyCamera()
        {
            if (!closed && freeze != null) freeze.SetCamera(camPos, camRot, 50f);
        }

        /// <summary>
        /// Shows a message in the panel and beside it for four seconds of unscaled time.
        /// </summary>
        private void Info(string text)
        {
            message = text;
            messageUntil = Time.unscaledTime + 4f;
        }

        /// <summary>
        /// dirty is cleared only after a successful save; on failure the set stays dirty and the
        /// error shows for six seconds.
        /// </summary>
        private void Save()
        {
            try { set.Save(); dirty = false; Info("Saved " + characterName + "'s animations"); }
            catch (Exception ex) { message = "Save failed: " + ex.Message; messageUntil = Time.unscaledTime + 6f; }
        }

        // ---- History ----------------------------------------------------------

        private struct Snapshot
        {
            /// <summary>
            /// The whole set, plus where the user was, so undo returns to the same slot and
            /// keyframe.
            /// </summary>
            public PoseSet Set;
            public int Slot;
            public int Frame;
        }

        /// <summary>
        /// Both lists are stacks whose last element is the newest entry.
        /// </summary>
        private readonly List<Snapshot> undo = new List<Snapshot>();
        private readonly List<Snapshot> redo = new List<Snapshot>();

        /// <summary>
        /// Calls Clone on the set, so later edits to the live set do not alter the snapshot.
        /// </summary>
        private Snapshot Take()
        {
            var s = new Snapshot();
            s.Set = set.Clone();
            s.Slot = slot;
            s.Frame = frameIndex;
            return s;
        }

        /// <summary>
        /// Refills the live set in place rather than swapping the object, so every reference to set
        /// stays valid; each animation goes through Clone so a later redo or undo does not share
        /// objects with this one.
        /// </summary>
        private void Apply(Snapshot s)
        {
            set.Anims.Clear();
            foreach (var kv in s.Set.Anims) set.Anims[kv.Key] = kv.Value.Clone();
            set.FacingYaw = s.Set.FacingYaw;
            set.MicLeftHand = s.Set.MicLeftHand;
            slot = s.Slot;
            var anim = Anim;
            // The stored frame may not exist in the restored animation, so it is clamped; with no
            // animation it becomes 0.
            frameIndex = anim != null ? Mathf.Clamp(s.Frame, 0, anim.Frames.Count - 1) : 0;
            dirty = true;
            playing = false;
        }

        /// <summary>
        /// Called before each change. The first call in an edit session stores the state from
        /// before the change; later calls in the same session store nothing, so one drag is undone
        /// in one step.
        /// </summary>
        private void Edit()
        {
            dirty = true;
            playing = false;
            playAll = false;
            // The session ends when the left button is up (Update), on undo or redo, or when a
            // slot or keyframe is picked.
            if (editSession) return;
            editSession = true;
            undo.Add(Take());
            // History holds at most 80 states; the oldest is dropped.
            if (undo.Count > 80) undo.RemoveAt(0);
            // A new change makes the redo chain invalid.
            redo.Clear();
        }

        /// <summary>
        /// The current state goes onto redo before the older one is applied, so Redo can come back
        /// to it.
        /// </summary>
        private void Undo()
        {
            if (undo.Count == 0) return;
            redo.Add(Take());
            var snapshot = undo[undo.Count - 1];
            undo.RemoveAt(undo.Count - 1);
            Apply(snapshot);
            // Ends the session so the next change records a fresh snapshot.
            editSession = false;
        }

        private void Redo()
        {
            if (redo.Count == 0) return;
            undo.Add(Take());
            var snapshot = redo[redo.Count - 1];
            redo.RemoveAt(redo.Count - 1);
            Apply(snapshot);
            editSession = false;
        }

        // ---- State ------------------------------------------------------------

        private bool showAdvanced;

        /// <summary>
        /// The animation in the selected slot, or null when the slot is missing or has no
        /// keyframes; most of the panel relies on that null.
        /// </summary>
        private PoseAnim Anim
        {
            get
            {
                PoseAnim a;
                return set != null && set.Anims.TryGetValue(PoseSet.Slots[slot], out a) && a.Frames.Count > 0 ? a : null;
            }
        }

        /// <summary>
        /// Null whenever frameIndex is outside the current keyframe list.
        /// </summary>
        private PoseFrame Frame
        {
            get
            {
                var a = Anim;
                return a != null && frameIndex >= 0 && frameIndex < a.Frames.Count ? a.Frames[frameIndex] : null;
            }
        }

        // ---- Loop --------------------------------------------------------------

        private void Update()
        {
            // After Close, any frames still running do nothing.
            if (closed) return;
            // Losing the player closes the editor.
            if (player == null || player.dead) { Close(); return; }
            // If the enemy being posed died, let go of it and fall back to the
            // picker instead of posing a husk.
            if (enemy != null && enemy.dead) { Unload(); picking = true; }
            // The pause menu has the game while it is open.
            if (WorldFreeze.Paused) return;
            freeze.KeepFrozen();
            ForceCursor();
            // dt uses unscaled time because the world is frozen, and is capped at 0.1s so a hitch
            // does not jump playback or the camera.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            var mouse = Mouse.current;
            // Releasing the left button ends the edit session, so the next drag is a new undo
            // step.
            if (mouse == null || !mouse.leftButton.isPressed) editSession = false;
            Shortcuts();
            // With no character loaded (picker open) only the camera pose is updated.
            if (rig == null) { camRot = Quaternion.Euler(pitch, yaw, 0f); camPos = pivot + camRot * Vector3.back * distance; return; }

            ViewMouse(dt);
            if (trails != null) { trails.Tick(); }
            // Facing and root are reset every frame before the pose is applied again, so poses
            // never build up.
            rig.FacingYaw = set.FacingYaw;
            rig.ResetRoot();
            bool heldHand = true;
            if (playAll)
            {
                playTime += dt;
                // Plays slots 1-4 with the rest slot between them, 0.6s each, in a 4.8s loop. At
                // playTime 1.3: p = 2, even, so slot 2 at 0.1s into it; at 1.9: p = 3, odd, so the
                // rest pose.
                int p = ((int)(playTime / 0.6f)) % 8;
                int s = (p % 2 == 0) ? 1 + p / 2 : 0;
                heldHand = PreviewSlot(s, playTime % 0.6f);
            }
            else if (playing && Anim != null)
            {
                playTime += dt;
                var a = Anim;
                // Rest slots and looping animations wrap at their length (0.2s longer for rest, at
                // least 0.3s); other animations run 0.6s past their length before wrapping, so a
                // 1.0s animation repeats every 1.6s.
                float tm = slot == SlotRest || a.Loop
                    ? Mathf.Repeat(playTime, Mathf.Max(0.3f, a.Length + (slot == SlotRest ? 0.2f : 0f)))
                    : Mathf.Repeat(playTime, a.Length + 0.6f);
                rig.ApplyAnim(a, tm);
                heldHand = a.MicArm;
            }
            else if (Frame != null) { rig.ApplyFrame(Frame); heldHand = Anim.MicArm; }
            else ShowRest();

            // V1 only: the mic is placed for the pose, using the current facing turn applied to
            // the stored forward.
            if (v1 != null) v1.PlaceMic(heldHand, set.MicLeftHand, Quaternion.AngleAxis(set.FacingYaw, Vector3.up) * forward);

            // Camera orbits the pivot: a pitch/yaw rotation, then moving back from the pivot by
            // distance.
            camRot = Quaternion.Euler(pitch, yaw, 0f);
            camPos = pivot + camRot * Vector3.back * distance;
        }

        /// <summary>
        /// Runs after the game's own scripts in the frame so the cursor ends the frame free.
        /// </summary>
        private void LateUpdate()
        {
            if (!closed && !WorldFreeze.Paused) ForceCursor();
        }

        private void Shortcuts()
        {
            var keyboard = Keyboard.current;
            // Shortcuts are ignored while a text box has focus, so Ctrl+Z inside a box does not
            // undo the pose.
            if (keyboard == null || GUIUtility.keyboardControl != 0 || set == null) return;
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            // Ctrl+Shift+Z and Ctrl+Y both redo.
            if (ctrl && keyboard.zKey.wasPressedThisFrame) { if (keyboard.shiftKey.isPressed) Redo(); else Undo(); }
            if (ctrl && keyboard.yKey.wasPressedThisFrame) Redo();
            if (ctrl && keyboard.sKey.wasPressedThisFrame) Save();
        }

        /// <summary>
        /// Handles orbit, pan, zoom and bone dragging with the mouse, then orbit and zoom keys;
        /// mouse values are divided by guiScale so they match the scaled GUI space panelRect is in.
        /// </summary>
        private void ViewMouse(float dt)
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                // Input System y counts up from the bottom while GUI y counts down, so y is
                // flipped before the panel test.
                var inPanel = panelRect.Contains(new Vector2(mouse.position.ReadValue().x / guiScale,
                    (Screen.height - mouse.position.ReadValue().y) / guiScale));
                var d = mouse.delta.ReadValue() / guiScale;
                // A drag only starts outside the panel, and keeps going, even over the panel,
                // until its button is released.
                if (mouse.rightButton.wasPressedThisFrame) orbiting = !inPanel;
                if (!mouse.rightButton.isPressed) orbiting = false;
                if (mouse.middleButton.wasPressedThisFrame) panning = !inPanel;
                if (!mouse.middleButton.isPressed) panning = false;
                // A left click outside the panel starts dragging the selected bone.
                if (mouse.leftButton.wasPressedThisFrame) dragRotating = !inPanel && !picking;
                if (!mouse.leftButton.isPressed) dragRotating = false;

                // Orbit is 0.3 degrees per GUI pixel, and pitch stays within -80..80.
                if (orbiting) { yaw += d.x * 0.3f; pitch = Mathf.Clamp(pitch - d.y * 0.3f, -80f, 80f); }
                if (panning)
                {
                    var rotation = Quaternion.Euler(pitch, yaw, 0f);
                    // The pan step grows with distance, so the view moves about the same amount on
                    // screen at any zoom.
                    pivot += (rotation * Vector3.left * d.x + rotation * Vector3.down * d.y) * distance * 0.0016f;
                }
                // Tiny mouse jitter (squared delta at or below 0.01) does not start an edit.
                if (dragRotating && boneIndex >= 0 && boneIndex < rig.Bones.Count && d.sqrMagnitude > 0.01f)
                {
                    Edit();
                    // Dragging in an empty slot first creates an animation with one keyframe, so
                    // the drag has a frame to write to.
                    EnsureAnim();
                    var f = Frame;
                    if (f != null)
                    {
                        var p = rig.Paths[boneIndex];
                        var keyboardState = Keyboard.current;
                        // Ctrl + drag moves the bone instead of turning it;
                        // Shift + drag twists it.
                        if (keyboardState != null && (keyboardState.leftCtrlKey.isPressed || keyboardState.rightCtrlKey.isPressed))
                        {
                            var rv = Quaternion.Euler(pitch, yaw, 0f);
                            // The move follows the view plane; the offset is
                            // stored in the character's body frame, scaled by
                            // its height, so the sliders agree with the drag.
                            var d3 = (rv * Vector3.right * d.x + rv * Vector3.up * d.y) * distance * 0.0016f;
                            Vector3 m;
                            f.Moves.TryGetValue(p, out m);
                            // Example: at distance 6.65 a 10-pixel drag moves 0.1064 units; on a
                            // 3.5-unit body that is stored as about 0.0304. Height below 0.1
                            // counts as 0.1.
                            SetMove(f, p, m + Quaternion.Inverse(rig.BodyFrame()) * d3 / Mathf.Max(0.1f, rig.Height));
                        }
                        else
                        {
                            Vector3 r;
                            f.Bones.TryGetValue(p, out r);
                            // Rotation is 0.5 degrees per pixel: sideways turns Y (or twists Z
                            // with Shift), and up or down turns X.
                            if (keyboardState != null && keyboardState.shiftKey.isPressed) r.z += d.x * 0.5f;
                            else { r.y += d.x * 0.5f; r.x -= d.y * 0.5f; }
                            SetBone(f, p, r);
                        }
                    }
                }

                var scroll = mouse.scroll.ReadValue().y;
                // Each wheel notch zooms in by 0.9 or out by 1.11, within 0.8..300; over the panel
                // the wheel scrolls the panel instead.
                if (!inPanel && Mathf.Abs(scroll) > 0.01f) distance = Mathf.Clamp(distance * (scroll > 0 ? 0.9f : 1.11f), 0.8f, 300f);
            }

            var keyboard = Keyboard.current;
            // Arrow and page keys work only while no text box has focus.
            if (keyboard != null && GUIUtility.keyboardControl == 0)
            {
                // Arrows turn 90 degrees a second; page keys change distance by 1.5 times dt per
                // frame.
                float z = 90f * dt;
                if (keyboard.leftArrowKey.isPressed) yaw += z;
                if (keyboard.rightArrowKey.isPressed) yaw -= z;
                if (keyboard.upArrowKey.isPressed) pitch = Mathf.Clamp(pitch + z, -80f, 80f);
                if (keyboard.downArrowKey.isPressed) pitch = Mathf.Clamp(pitch - z, -80f, 80f);
                if (keyboard.pageUpKey.isPressed) distance = Mathf.Max(0.8f, distance * (1f - dt * 1.5f));
                if (keyboard.pageDownKey.isPressed) distance = Mathf.Min(300f, distance * (1f + dt * 1.5f));
            }
        }

        // Zero means "no change" (the bone's own base applies on its own) and is
        // left out, so a frame's file only holds what was really changed.
        private static void SetBone(PoseFrame f, string path, Vector3 v)
        {
            // Rotations under about 0.01 degrees (squared length 0.0001) count as zero and the
            // entry is removed.
            if (v.sqrMagnitude < 0.0001f) f.Bones.Remove(path);
            else f.Bones[path] = v;
        }

        private static void SetMove(PoseFrame f, string path, Vector3 v)
        {
            // Moves are height-scaled fractions, far smaller than angles, so the cut-off is a
            // squared length of 1e-8, a length of 0.0001.
            if (v.sqrMagnitude < 0.00000001f) f.Moves.Remove(path);
            else f.Moves[path] = v;
        }

        // A slot without an enabled animation shows the rest pose.

        private bool PreviewSlot(int s, float t)
        {
            // Used by the L-D-U-R preview: slots with no keyframes or turned off show the rest
            // pose. The return value tells V1 whether to keep the mic at the mouth; it is true for
            // rest.
            PoseAnim a;
            if (set.Anims.TryGetValue(PoseSet.Slots[s], out a) && a.Frames.Count > 0 && a.Enabled)
            {
                rig.ApplyAnim(a, t);
                return a.MicArm;
            }
            ShowRest();
            return true;
        }

        private void ShowRest()
        {
            // Bones are reset, then the first clip whose name contains "idle" is sampled at its
            // start; with no such clip the reset pose stays.
            rig.ResetBones();
            foreach (var clip in rig.Clips)
                if (clip.name.ToLowerInvariant().Contains("idle")) { rig.Sample(clip, 0f); break; }
        }

        // ---- GUI ---------------------------------------------------------------

        private readonly Dictionary<EnemyType, bool> hasPoses = new Dictionary<EnemyType, bool>();
        /// <summary>
        /// True while the character list is shown instead of the editing panel.
        /// </summary>
        private bool picking;
        /// <summary>
        /// Playback clock, restarted by the play buttons.
        /// </summary>
        private float playTime;

        // The library panel: takes an animation from anywhere into the slot being edited.
        private bool showLibrary;
        /// <summary>
        /// Library choices: source kind, source character index, source slot, game clip index, and
        /// the source keyframe, with -1 for all keyframes.
        /// </summary>
        private int srcKind;
        private int srcChar;
        private int srcSlot = 1;
        private int srcClip;
        private int srcFrame = -1;
        /// <summary>
        /// Built on demand and set to null to force a rebuild when the character or saved files
        /// change.
        /// </summary>
        private List<string> srcChars;
        private bool showSend;
        /// <summary>
        /// Send panel choices, with the same lazy list as the library.
        /// </summary>
        private int dstChar;
        private int dstSlot = 1;
        private List<string> dstChars;

        private Vector2 boneScroll;
        private Vector2 panelScroll;
        private Vector2 pickScroll;
        private string message = "";
        private float messageUntil;
        /// <summary>
        /// Built on the first OnGUI call, where GUI.skin can be read.
        /// </summary>
        private GUIStyle header, small, wrap;

        // Edits made while the mouse button stays down share one undo entry.
        private bool editSession;

        /// <summary>
        /// Orbit camera: the point looked at, angles in degrees, and distance.
        /// </summary>
        private Vector3 pivot;
        private float yaw;
        private float pitch = 8f;
        private float distance = 8f;
        /// <summary>
        /// Result of the last Update, read by ApplyCamera.
        /// </summary>
        private Vector3 camPos;
        private Quaternion camRot = Quaternion.identity;
        /// <summary>
        /// Panel area in scaled GUI space, set each OnGUI and used by the mouse code to tell panel
        /// clicks from scene clicks.
        /// </summary>
        private Rect panelRect;
        private bool orbiting, panning, dragRotating;
        /// <summary>
        /// The GUI scale from the last OnGUI, used to convert mouse pixels into GUI space.
        /// </summary>
        private float guiScale = 1f;
        // The structure of the rig being edited, captured once for fitting
        // animations between characters.
        private RigInfo currentInfo;

        /// <summary>
        /// Recaptured only when the set's character key changes; Unload also clears it.
        /// </summary>
        private RigInfo CurrentRig()
        {
            if (currentInfo == null || currentInfo.Key != set.Character) currentInfo = RigInfo.Capture(rig, set.Character);
            return currentInfo;
        }

        private static bool IsFinger(string lower)
        {
            // Substring match, so any bone name that contains one of the words counts.
            foreach (var w in FingerWords) if (lower.Contains(w)) return true;
            return false;
        }

        /// <summary>
        /// Lower-case words matched against lower-cased bone names.
        /// </summary>
        private static readonly string[] FingerWords = { "finger", "thumb", "index", "pinky", "ring", "middle", "f_", "_end", ".end" };
        /// <summary>
        /// Ease names cycled in the advanced keyframe controls and written to PoseFrame.Ease.
        /// </summary>
        private static readonly string[] Eases = { "linear", "quadOut", "quadIn", "quadInOut", "sineInOut", "cubeOut", "backOut", "elasticOut", "bounceOut", "INSTANT" };
        /// <summary>
        /// Counterpart slot for mirroring, by slot index: 1 pairs with 4 and 5 with 8, and -1 means
        /// the slot has no counterpart.
        /// </summary>
        private static readonly int[] Opposite = { -1, 4, -1, -1, 1, 8, -1, -1, 5, -1, -1, -1 };
        /// <summary>
        /// Quick-pick buttons: a label and the bone index it selects.
        /// </summary>
        private readonly List<KeyValuePair<string, int>> parts = new List<KeyValuePair<string, int>>();

        // Per-row slider centers and the text typed into the number boxes.
        private readonly Dictionary<string, float> centers = new Dictionary<string, float>();
        /// <summary>
        /// What the user typed into each row's box while it has focus, so partial text such as "-"
        /// or "1." is not overwritten by the formatted value.
        /// </summary>
        private readonly Dictionary<string, string> buffers = new Dictionary<string, string>();

        // A number row: - and + step it, the slider's range stays centered on
        // the value while it is not being dragged, and the value can be typed.
        private float ValueRow(string id, string label, float value, float step, float span, string format)
        {
            // Returns the row's new value. The caller compares it with the old one to decide
            // whether to call Edit.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(80));
            if (GUILayout.Button("-", GUILayout.Width(22))) value -= step;
            float center;
            // While any control is held (hotControl non-zero) the stored center is kept, so the
            // slider's range does not shift under the drag; otherwise it follows the value.
            if (!centers.TryGetValue(id, out center) || GUIUtility.hotControl == 0) center = value;
            centers[id] = center;
            value = GUILayout.HorizontalSlider(value, center - span, center + span, GUILayout.Width(170));
            if (GUILayout.Button("+", GUILayout.Width(22))) value += step;
            var field = "fif-value-" + id;
            var editing = GUI.GetNameOfFocusedControl() == field;
            string text;
            // Unless the box is focused and has text in progress, it shows the current value in
            // invariant culture.
            if (!editing || !buffers.TryGetValue(id, out text)) text = value.ToString(format, CultureInfo.InvariantCulture);
            GUI.SetNextControlName(field);
            var shown = GUILayout.TextField(text, GUILayout.Width(62));
            if (GUI.GetNameOfFocusedControl() == field)
            {
                buffers[id] = shown;
                float typed;
                // Typed text changes the value only when it differs from what was shown and parses
                // as an invariant-culture number.
                if (shown != text && float.TryParse(shown, NumberStyles.Float, CultureInfo.InvariantCulture, out typed)) value = typed;
            }
            else buffers.Remove(id);
            GUILayout.EndHorizontal();
            // Values within 2% of one step snap to 0; for a 5-degree step anything under 0.1
            // becomes 0, which lets SetBone drop the entry.
            return Mathf.Abs(value) < step * 0.02f ? 0f : value;
        }

        // Quick-pick buttons for the main body parts and the mic.
        private void FindParts()
        {
            // Rebuilt after each character loads. Each body part takes the first bone that matches
            // its words in order; mic bones are added separately by exact name.
            parts.Clear();
            AddPart("Head", false, false, new[] { "head", "spine.006", "neck" });
            AddPart("Chest", false, false, new[] { "chest", "spine.003", "spine2", "spine.002" });
            AddPart("Hips", false, false, new[] { "hips", "pelvis", "spine" });
            AddPart("L arm", true, false, new[] { "upper_arm", "upperarm", "arm" });
            AddPart("R arm", false, true, new[] { "upper_arm", "upperarm", "arm" });
            AddPart("L hand", true, false, new[] { "hand" });
            AddPart("R hand", false, true, new[] { "hand" });
            AddPart("L leg", true, false, new[] { "thigh", "upleg", "upperleg", "leg" });
            AddPart("R leg", false, true, new[] { "thigh", "upleg", "upperleg", "leg" });
            var micParts = new[] { "Mic", "Mic neck", "Mic head" };
            // Only mic bones named exactly "Mic", "Mic neck" or "Mic head" get a button.
            for (int i = 0; i < rig.Bones.Count; i++)
                if (PoseRig.IsMicBone(rig.Paths[i]) && rig.Bones[i] != null && Array.IndexOf(micParts, rig.Bones[i].name) >= 0)
                    parts.Add(new KeyValuePair<string, int>(rig.Bones[i].name, i));
        }

        /// <summary>
        /// Words are tried in the order given, so "upper_arm" wins over the looser "arm"; for each
        /// word bones are scanned in rig order, and the function stops at the first fit.
        /// </summary>
        private void AddPart(string label, bool left, bool right, params string[] words)
        {
            foreach (var w in words)
            {
                for (int i = 0; i < rig.Bones.Count; i++)
                {
                    if (rig.Bones[i] == null || PoseRig.IsMicBone(rig.Paths[i])) continue;
                    var n = rig.Bones[i].name.ToLowerInvariant();
                    // Mic bones, finger bones and forearm or lower-limb bones are skipped so the
                    // button selects the upper part.
                    if (!n.Contains(w) || IsFinger(n) || n.Contains("fore") || n.Contains("lower")) continue;
                    if (left && !BodyParts.IsSide(n, true)) continue;
                    if (right && !BodyParts.IsSide(n, false)) continue;
                    // Center parts (head, chest, hips) reject any bone named for either side.
                    if (!left && !right && (BodyParts.IsSide(n, true) || BodyParts.IsSide(n, false))) continue;
                    bool used = false;
                    foreach (var x in parts) if (x.Value == i) used = true;
                    // A bone already taken by an earlier button is passed over, so "L arm" and "R
                    // arm" never share a bone.
                    if (!used) { parts.Add(new KeyValuePair<string, int>(label, i)); return; }
                }
            }
        }

        /// <summary>
        /// s is the GUI scale. The nearest bone dot within 16 GUI pixels of a left click is
        /// selected, and the event is used so nothing else reacts to it.
        /// </summary>
        private void PickBone(float s)
        {
            var e = Event.current;
            // The panel eats its own clicks - it is drawn after this, and
            // nobody expects a click on a window to pick what is behind it.
            if (panelRect.Contains(e.mousePosition)) return;
            // A click on the scene takes the focus away from a value box.
            if (e.type == EventType.MouseDown) GUIUtility.keyboardControl = 0;
            // Only a left button press picks.
            if (e.type != EventType.MouseDown || e.button != 0) return;
            int best = -1;
            // Starting distance is also the pick radius.
            float bestDist = 16f;
            var cam = freeze.Cam;
            for (int i = 0; i < rig.Bones.Count; i++)
            {
                if (rig.Bones[i] == null) continue;
                if (!showFingers && IsFinger(rig.Bones[i].name.ToLowerInvariant())) continue;
                var p = cam.WorldToScreenPoint(rig.Bones[i].position);
                // Bones behind the camera have z at or below 0 and are skipped.
                if (p.z <= 0f) continue;
                // Screen point converted to GUI space: y flipped, then divided by the scale.
                var d = Vector2.Distance(new Vector2(p.x / s, (Screen.height - p.y) / s), e.mousePosition);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            if (best >= 0) { boneIndex = best; e.Use(); }
        }

        /// <summary>
        /// Drawn only during Repaint. Selected dots are 12 pixels and yellow, changed bones green,
        /// the rest blue, each with a 1-pixel black rim.
        /// </summary>
        private void DrawBones(float s)
        {
            var cam = freeze.Cam;
            if (cam == null) return;
            // Dots for finger bones are nothing but clutter on a close-up;
            // ticking "fingers" in the bone list brings them back.
            PoseFrame f = Frame;
            for (int i = 0; i < rig.Bones.Count; i++)
            {
                if (rig.Bones[i] == null) continue;
                bool selected = i == boneIndex;
                if (!selected && !showFingers && IsFinger(rig.Bones[i].name.ToLowerInvariant())) continue;
                var p = cam.WorldToScreenPoint(rig.Bones[i].position);
                if (p.z <= 0f) continue;
                var pos = new Vector2(p.x / s, (Screen.height - p.y) / s);
                // Dots under the panel are not drawn.
                if (panelRect.Contains(pos)) continue;
                // A bone counts as changed if the current keyframe has a rotation or a move for
                // it.
                bool changed = f != null && (f.Bones.ContainsKey(rig.Paths[i]) || f.Moves.ContainsKey(rig.Paths[i]));
                float size = selected ? 12f : 7f;
                GUI.color = Color.black;
                // A black square 2 pixels bigger, drawn first, forms the rim.
                GUI.DrawTexture(new Rect(pos.x - size * 0.5f - 1, pos.y - size * 0.5f - 1, size + 2, size + 2), Texture2D.whiteTexture);
                GUI.color = selected ? new Color(1f, 0.85f, 0.2f) : changed ? new Color(0.4f, 1f, 0.5f) : new Color(0.4f, 0.8f, 1f);
                GUI.DrawTexture(new Rect(pos.x - size * 0.5f, pos.y - size * 0.5f, size, size), Texture2D.whiteTexture);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Selected slot index into PoseSet.Slots; starts at 1 rather than the rest slot.
        /// </summary>
        private int slot = 1;
        /// <summary>
        /// Selected bone index into rig.Bones, or -1 for none.
        /// </summary>
        private int boneIndex = -1;
        private string search = "";
        // Filters the character list below.
        private string pickSearch = "";

        /// <summary>
        /// Scales the whole GUI with screen height, handles scene clicks and bone dots before the
        /// panel, then draws the panel and hint text.
        /// </summary>
        private void OnGUI()
        {
            if (closed || WorldFreeze.Paused) return;
            // Cursor forcing during Layout, on top of Update and LateUpdate.
            if (Event.current.type == EventType.Layout) ForceCursor();
            // Scale is screen height / 1000, clamped to 0.75..2.5; at 1080 pixels it is 1.08, so
            // the GUI area is the screen size divided by 1.08.
            float scale = Mathf.Clamp(Screen.height / 1000f, 0.75f, 2.5f);
            guiScale = scale;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float w = Screen.width / scale, h = Screen.height / scale;
            // Panel is 470 GUI units wide and fills the height except 8-unit margins.
            panelRect = new Rect(8, 8, 470, h - 16);

            if (header == null)
            {
                header = new GUIStyle(GUI.skin.label); header.fontSize = 17; header.fontStyle = FontStyle.Bold;
                header.normal.textColor = new Color(1f, 0.45f, 0.6f);
                small = new GUIStyle(GUI.skin.label); small.fontSize = 11; small.normal.textColor = new Color(0.8f, 0.8f, 0.85f);
                wrap = new GUIStyle(small); wrap.wordWrap = true;
            }

            // Picking runs before the panel is drawn so it sees each click first; PickBone itself
            // ignores clicks inside panelRect.
            if (rig != null && !picking)
            {
                PickBone(scale);
                if (Event.current.type == EventType.Repaint) DrawBones(scale);
            }

            GUI.color = new Color(0f, 0f, 0f, 0.82f);
            GUI.DrawTexture(panelRect, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUILayout.BeginArea(new Rect(panelRect.x + 10, panelRect.y + 8, panelRect.width - 20, panelRect.height - 16));
            panelScroll = GUILayout.BeginScrollView(panelScroll);
            // An exception in the panel is shown as a line of text, and the scroll view and area
            // are still closed.
            try
            {
                if (picking || rig == null) Picker(); else Panel();
            }
            catch (Exception ex) { GUILayout.Label("Error: " + ex.Message, wrap); }
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            string tip = "Click a dot, then drag on the model to rotate it (Shift: twist, Ctrl: move)   Right-drag/arrows: orbit   Middle-drag: pan   Wheel: zoom   Ctrl+Z/Y: undo/redo   " + RapBattlePlugin.PoseEditorKey.Value + ": close";
            GUI.color = Color.white;
            // Hint bar along the bottom, to the right of the panel.
            GUI.Label(new Rect(panelRect.xMax + 12, h - 26, w - panelRect.xMax - 20, 22), tip, small);
            if (Time.unscaledTime < messageUntil) GUI.Label(new Rect(panelRect.xMax + 12, 10, w - panelRect.xMax - 20, 24), message, header);
            GUI.matrix = Matrix4x4.identity;
        }

        /// <summary>
        /// Lists V1, the aimed enemy and every type EnemyDummy can spawn, filtered by the search
        /// text; choosing one unloads the current character first, and a failed load leaves the
        /// picker open.
        /// </summary>
        private void Picker()
        {
            GUILayout.Label("WHO DO YOU WANT TO POSE?", header);
            GUILayout.Label("Animations are saved per character and used in every rap battle against (or as) them.", wrap);
            // picking stays true when LoadV1 fails.
            if (GUILayout.Button("V1")) { Unload(); picking = !LoadV1(); }
            if (aimedAtOpen != null && !aimedAtOpen.dead)
            {
                string fullName = null;
                try { fullName = aimedAtOpen.FullName; } catch (Exception) { }
                // Same naming fallback as LoadEnemy.
                if (GUILayout.Button((string.IsNullOrEmpty(fullName) ? EnemyDummy.Nice(aimedAtOpen.enemyType) : fullName) + " (the one you aimed at)"))
                { Unload(); LoadEnemy(aimedAtOpen, camPos); picking = false; }
            }
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(50));
            pickSearch = GUILayout.TextField(pickSearch ?? "");
            GUILayout.EndHorizontal();
            pickScroll = GUILayout.BeginScrollView(pickScroll, GUILayout.Height(Mathf.Max(200f, panelRect.height - 260f)));
            var filter = (pickSearch ?? "").Trim().ToLowerInvariant();
            foreach (var t in EnemyDummy.AvailableTypes())
            {
                var niceName = EnemyDummy.Nice(t);
                if (filter.Length > 0 && !niceName.ToLowerInvariant().Contains(filter)) continue;
                bool has;
                // Whether a type already has a saved file is checked once and cached; the cache is
                // cleared on "Change character" and after a send to another character. A "*" marks
                // types with a file.
                if (!hasPoses.TryGetValue(t, out has)) hasPoses[t] = has = PoseSet.HasFile(t.ToString());
                if (GUILayout.Button(niceName + (has ? "   *" : "")))
                { Unload(); picking = !LoadDummy(t); }
            }
            GUILayout.EndScrollView();
            if (rig != null && GUILayout.Button("Back")) picking = false;
            if (GUILayout.Button("Close")) Close();
            if (Time.unscaledTime < messageUntil) GUILayout.Label(message, wrap);
        }

        /// <summary>
        /// The editing panel: slot grid, undo and preview, library and send sections, then either
        /// start options or the controls for the animation, keyframe and bones, then character
        /// settings and save.
        /// </summary>
        private void Panel()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("POSE MAKER  -  " + characterName, header);
            // Picking does not unload, so "Back" in the picker returns to this character
            // unchanged.
            if (GUILayout.Button("Change character", GUILayout.Width(130))) { picking = true; hasPoses.Clear(); }
            GUILayout.EndHorizontal();

            var labels = new string[PoseSet.Slots.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                PoseAnim a;
                bool has = set.Anims.TryGetValue(PoseSet.Slots[i], out a) && a.Frames.Count > 0;
                labels[i] = PoseSet.SlotNames[i] + (has ? (a.Enabled ? " *" : " (off)") : "");
            }
            int next = GUILayout.SelectionGrid(slot, labels, 4);
            // Changing slot resets the keyframe, stops playback and ends the edit session.
            if (next != slot) { slot = next; frameIndex = 0; playing = false; playAll = false; editSession = false; }
            GUILayout.Label(PoseSet.SlotHelp[slot], wrap);

            GUILayout.BeginHorizontal();
            // Undo and redo are greyed out when their stacks are empty.
            GUI.enabled = undo.Count > 0;
            if (GUILayout.Button("Undo")) Undo();
            GUI.enabled = redo.Count > 0;
            if (GUILayout.Button("Redo")) Redo();
            GUI.enabled = true;
            if (GUILayout.Button(playAll ? "Stop" : "Play L-D-U-R")) { playAll = !playAll; playing = false; playTime = 0f; }
            GUILayout.EndHorizontal();

            if (GUILayout.Button((showLibrary ? "- " : "+ ") + "Use poses and animations you already have")) { showLibrary = !showLibrary; srcChars = null; }
            if (showLibrary) LibraryPanel();
            if (GUILayout.Button((showSend ? "- " : "+ ") + "Copy or move this animation to another slot or character")) { showSend = !showSend; dstChars = null; }
            if (showSend) SendPanel();

            GUILayout.Space(4);
            PoseAnim anim = Anim;
            if (anim == null)
            {
                GUILayout.Label("No custom animation here yet - the automatic pose is used in battles. Pick a bone and drag on the model to start one, or:", wrap);
                // Edit runs before NewAnim so the snapshot holds the state from before.
                if (GUILayout.Button("Start from the idle pose")) { Edit(); NewAnim(false); }
                if (rig.CanSample && GUILayout.Button("Start from the battle's automatic " + PoseSet.SlotNames[slot] + " pose"))
                {
                    Edit();
                    var a = set.GetOrCreate(PoseSet.Slots[slot]);
                    a.Frames.Clear();
                    a.Enabled = true;
                    a.Loop = slot == SlotRest;
                    // A one-keyframe animation built by AutoClips from the character's clips for
                    // this slot.
                    a.Frames.Add(new AutoClips(rig.Clips, characterName.ToUpperInvariant()).Frame(slot));
                    frameIndex = 0;
                }
                if (rig.Clips.Count > 0 && GUILayout.Button("Start from one of " + characterName + "'s clips"))
                {
                    Edit();
                    NewAnim(true);
                }
                // Mirroring is offered only when the counterpart slot already has keyframes.
                int opposite = Opposite[slot];
                PoseAnim src;
                if (opposite >= 0 && set.Anims.TryGetValue(PoseSet.Slots[opposite], out src) && src.Frames.Count > 0)
                    if (GUILayout.Button("Mirror " + PoseSet.SlotNames[opposite] + " into " + PoseSet.SlotNames[slot]))
                    { Edit(); MirrorInto(src, slot); }
            }
            else
            {
                AnimControls(anim);
                var f = Frame;
                if (f != null) { FrameControls(anim, f); BoneControls(f); }
            }
            BoneParts();

            GUILayout.Space(8);
            GUILayout.Label("CHARACTER", header);
            // The facing turn is stored on the whole set and applies to every slot.
            float facing = ValueRow("facing", "Facing turn", set.FacingYaw, 15f, 180f, "0");
            if (facing != set.FacingYaw) { Edit(); set.FacingYaw = facing; }
            if (v1 != null)
            {
                bool left = GUILayout.Toggle(set.MicLeftHand, " Hold the mic in the left hand");
                if (left != set.MicLeftHand) { Edit(); set.MicLeftHand = left; }
            }
            showAdvanced = GUILayout.Toggle(showAdvanced, " Show advanced options");

            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(dirty ? "Save *" : "Save")) Save();
            // Revert reloads the set from its file and drops history, since the snapshots belong
            // to the discarded set.
            if (GUILayout.Button("Revert")) { set = PoseSet.Reload(set.Character); dirty = false; frameIndex = 0; undo.Clear(); redo.Clear(); }
            if (GUILayout.Button("Close")) Close();
            GUILayout.EndHorizontal();
            if (Time.unscaledTime < messageUntil) GUILayout.Label(message, wrap);
        }

        /// <summary>
        /// Slot labels for another set, marked "*" when a slot has keyframes; unlike the panel grid
        /// it does not show "(off)".
        /// </summary>
        private static string[] SlotLabels(PoseSet s)
        {
            var labels = new string[PoseSet.Slots.Length];
            for (int i = 0; i < labels.Length; i++)
            {
                PoseAnim a;
                bool has = s.Anims.TryGetValue(PoseSet.Slots[i], out a) && a.Frames.Count > 0;
                labels[i] = PoseSet.SlotNames[i] + (has ? " *" : "");
            }
            return labels;
        }

        // A row to step through a list of choices with < >, returning the index
        // asked for. Shared by everything here that picks from a list.
        private int Cycler(string caption, int index, int count, string shown)
        {
            // index wraps both ways: with count 5, "<" from 0 gives (0 + 5 - 1) % 5 = 4. Every
            // caller passes a count of at least 1.
            GUILayout.BeginHorizontal();
            GUILayout.Label(caption, GUILayout.Width(62));
            if (GUILayout.Button("<", GUILayout.Width(24))) index = (index + count - 1) % count;
            GUILayout.Label(shown, GUILayout.Width(260));
            if (GUILayout.Button(">", GUILayout.Width(24))) index = (index + 1) % count;
            GUILayout.EndHorizontal();
            return index;
        }

        // Where to take an animation from into the slot being edited: any slot of
        // this character and of other characters' files, their automatic poses,
        // or the clips of the character's own body.

        private static readonly string[] SourceKinds = { "Saved animations", "Battle's automatic poses", "Game animations" };
        /// <summary>
        /// Values of srcKind, in the order of SourceKinds.
        /// </summary>
        private const int FromOwn = 0, FromAuto = 1, FromClip = 2;

        private void LibraryPanel()
        {
            GUILayout.Label("Take a pose or animation you already have and put it into " + PoseSet.SlotNames[slot] + ": your own (this character's or another's), the battle's automatic poses, or " + characterName + "'s game animations.", wrap);
            // Three sources: saved sets, AutoClips poses, and the rig's clips.
            srcKind = GUILayout.SelectionGrid(srcKind, SourceKinds, 3);

            bool any = false;
            if (srcKind == FromOwn)
            {
                // The current character comes first, then every saved set key not already listed.
                if (srcChars == null) { srcChars = new List<string>(); srcChars.Add(set.Character); foreach (var c in PoseSet.Saved()) if (!srcChars.Contains(c)) srcChars.Add(c); }
                srcChar = Mathf.Clamp(srcChar, 0, srcChars.Count - 1);
                srcChar = Cycler("From", srcChar, srcChars.Count, RigInfo.Nice(srcChars[srcChar]) + (srcChars[srcChar] == set.Character ? "  (this one)" : ""));
                // For the current character the live set is read, so unsaved edits are available
                // as a source.
                var src = srcChars[srcChar] == set.Character ? set : PoseSet.For(srcChars[srcChar]);
                srcSlot = GUILayout.SelectionGrid(srcSlot, SlotLabels(src), 4);
                PoseAnim a;
                int frames = src.Anims.TryGetValue(PoseSet.Slots[srcSlot], out a) ? a.Frames.Count : 0;
                any = frames > 0;
                if (frames > 1)
                    srcFrame = Cycler("Take", Mathf.Clamp(srcFrame + 1, 0, frames), frames + 1, srcFrame < 0 ? "all " + frames + " keyframes" : "keyframe " + (srcFrame + 1)) - 1;
                else srcFrame = -1;
            }
            else if (srcKind == FromAuto)
            {
                srcSlot = GUILayout.SelectionGrid(srcSlot, PoseSet.SlotNames, 4);
                any = rig.CanSample;
                if (!any) GUILayout.Label(characterName + " has no animations to make automatic poses from.", small);
            }
            else
            {
                any = rig.Clips.Count > 0;
                if (any)
                {
                    srcClip = Mathf.Clamp(srcClip, 0, rig.Clips.Count - 1);
                    var c = rig.Clips[srcClip];
                    srcClip = Cycler("Animation", srcClip, rig.Clips.Count, c.name + "  (" + c.length.ToString("0.00") + "s)");
                }
                else GUILayout.Label(characterName + " has no game animations.", small);
            }

            // Nothing to take: the action buttons are left out.
            if (!any) { if (srcKind == FromOwn) GUILayout.Label("That slot is empty.", small); return; }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Add as keyframes")) Use(UseAdd);
            if (GUILayout.Button("Replace " + PoseSet.SlotNames[slot])) Use(UseReplace);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Layer onto this keyframe")) Use(UseLayer);
            // "Put on" needs a selected bone; with none the button is greyed out and its label
            // changes.
            GUI.enabled = boneIndex >= 0 && boneIndex < rig.Bones.Count;
            if (GUILayout.Button(GUI.enabled ? "Put on " + rig.Bones[boneIndex].name + " + below" : "Put on a part (pick a bone)")) Use(UsePart);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("Add: plays it after what's there.  Replace: swaps the whole animation.  Layer: adds its bone turns on top of this keyframe.  Put on: copies its pose onto the selected bone and everything below it - pick an arm to take only the arm.", wrap);
        }


        /// <summary>
        /// Builds the chosen source as a new PoseAnim; returns null when the saved slot has no
        /// keyframes.
        /// </summary>
        private PoseAnim SourceAnim()
        {
            if (srcKind == FromOwn)
            {
                var name = srcChars[Mathf.Clamp(srcChar, 0, srcChars.Count - 1)];
                var s = name == set.Character ? set : PoseSet.For(name);
                PoseAnim a;
                if (!s.Anims.TryGetValue(PoseSet.Slots[srcSlot], out a) || a.Frames.Count == 0) return null;
                // Another character's animation is fitted to this rig from that character's
                // RigInfo; the own set's animation is cloned so edits here do not change the
                // source.
                a = name == set.Character ? a.Clone() : Retarget.Convert(a, RigInfo.For(name), CurrentRig());
                // A single chosen keyframe is moved to time 0 and becomes the whole animation.
                if (srcFrame >= 0 && srcFrame < a.Frames.Count)
                {
                    var k = a.Frames[srcFrame]; k.Time = 0f;
                    a.Frames.Clear(); a.Frames.Add(k);
                }
                return a;
            }
            if (srcKind == FromAuto)
            {
                var a = new PoseAnim();
                a.Frames.Add(new AutoClips(rig.Clips, characterName.ToUpperInvariant()).Frame(srcSlot));
                return a;
            }
            // A game clip becomes five keyframes sampled from its start to its end.
            var c = rig.Clips[Mathf.Clamp(srcClip, 0, rig.Clips.Count - 1)];
            var clipAnim = new PoseAnim();
            // Times are spread over the clip's length clamped to 0.2..3s. A 5s clip gives
            // keyframes at 0, 0.75, 1.5, 2.25 and 3s, sampling the clip at 0, 0.25, 0.5, 0.75 and
            // 1 of its length.
            float length = Mathf.Clamp(c.length, 0.2f, 3f);
            for (int k = 0; k <= 4; k++)
            {
                var f = new PoseFrame();
                f.BaseClip = c.name;
                f.BaseTime = k / 4f;
                f.Time = length * k / 4f;
                clipAnim.Frames.Add(f);
            }
            return clipAnim;
        }

        /// <summary>
        /// Actions for Use.
        /// </summary>
        private const int UseAdd = 0, UseReplace = 1, UseLayer = 2, UsePart = 3;

        /// <summary>
        /// Errors building the source are shown instead of thrown; Edit only runs once there is
        /// something to use.
        /// </summary>
        private void Use(int how)
        {
            PoseAnim src = null;
            try { src = SourceAnim(); }
            catch (Exception ex) { Info("Couldn't get that animation: " + ex.Message); return; }
            // No source keyframes: nothing is changed and no undo entry is made.
            if (src == null || src.Frames.Count == 0) { Info("Nothing there to use."); return; }
            Edit();
            if (how == UseReplace)
            {
                src.Enabled = true;
                // The source object goes straight into the slot; SourceAnim always built a new or
                // cloned one.
                set.Anims[PoseSet.Slots[slot]] = src;
                frameIndex = 0;
                Info("Replaced " + PoseSet.SlotNames[slot]);
                return;
            }
            if (how == UseAdd)
            {
                var anim = Anim;
                if (anim == null) { anim = set.GetOrCreate(PoseSet.Slots[slot]); anim.Frames.Clear(); anim.Enabled = true; anim.Loop = slot == SlotRest; }
                // Keyframes are added 0.15s after the existing end, keeping their own spacing.
                // With a 1.0s animation and source keys at 0.5 and 1.0s, they land at 1.15 and
                // 1.65s.
                float after = anim.Frames.Count > 0 ? anim.Length + 0.15f : 0f;
                float start = src.Frames[0].Time;
                PoseFrame first = null;
                foreach (var f in src.Frames)
                {
                    var c = f.Clone();
                    c.Time = after + (f.Time - start);
                    anim.Frames.Add(c);
                    if (first == null) first = c;
                }
                anim.Sort();
                // After sorting, the selection goes to the first added keyframe.
                frameIndex = anim.Frames.IndexOf(first);
                Info("Added " + src.Frames.Count + " keyframe" + (src.Frames.Count == 1 ? "" : "s"));
                return;
            }
            // Layer and Put on need a keyframe in this slot, so an empty slot gets one first.
            EnsureAnim();
            var cur = Frame;
            if (cur == null) return;
            // Only the source's first keyframe is used by both.
            if (how == UseLayer) { Layer(cur, src.Frames[0]); return; }
            PutOnPart(cur, src.Frames[0]);
        }

        // Adds the source's pose on top of the current keyframe: its local bone
        // turns when both start from the same clip frame, otherwise the net
        // rotations it gives. Moves and the root offset are added outright.
        private void Layer(PoseFrame f, PoseFrame src)
        {
            // Same base clip and base time within 0.001: the bone turns are composed directly,
            // entry by entry.
            if (src.BaseClip == f.BaseClip && Mathf.Abs(src.BaseTime - f.BaseTime) < 0.001f)
            {
                foreach (var kv in src.Bones)
                {
                    Vector3 mine;
                    f.Bones.TryGetValue(kv.Key, out mine);
                    SetBone(f, kv.Key, Retarget.Compose(mine, kv.Value));
                }
            }
            else
            {
                // Different frames: measure what the source does to the bones and
                // add that on top (as a delta, so it still works later).
                rig.ResetRoot();
                // The source pose is applied to the live rig; each bone's local rotation against
                // its rest rotation is the turn to add.
                rig.ApplyBones(src);
                for (int i = 0; i < rig.Bones.Count; i++)
                {
                    if (rig.Bones[i] == null) continue;
                    var delta = Quaternion.Inverse(rig.RestRot(i)) * rig.Bones[i].localRotation;
                    // Bones turned less than 0.05 degrees are left alone.
                    if (Quaternion.Angle(delta, Quaternion.identity) < 0.05f) continue;
                    Vector3 mine;
                    f.Bones.TryGetValue(rig.Paths[i], out mine);
                    SetBone(f, rig.Paths[i], Retarget.Euler180((Quaternion.Euler(mine) * delta).eulerAngles));
                }
            }
            Vector3 m;
            foreach (var kv in src.Moves)
            {
                f.Moves.TryGetValue(kv.Key, out m);
                SetMove(f, kv.Key, m + kv.Value);
            }
            // Root offsets and rotations are added as vectors.
            f.RootPos += src.RootPos;
            f.RootRot += src.RootRot;
            Info("Layered onto keyframe " + (frameIndex + 1));
        }

        // The source's pose on the selected bone and everything below it, left
        // alone everywhere else.
        private void PutOnPart(PoseFrame f, PoseFrame src)
        {
            // Nothing happens without a selected bone.
            if (boneIndex < 0 || boneIndex >= rig.Bones.Count) return;
            var top = rig.Paths[boneIndex];
            var picked = new List<int>();
            // Bones are matched by path: the selected one and any path under it. The "/" keeps a
            // bone from matching a sibling whose name merely starts with the same text.
            for (int i = 0; i < rig.Bones.Count; i++)
                if (rig.Bones[i] != null && (rig.Paths[i] == top || rig.Paths[i].StartsWith(top + "/", StringComparison.Ordinal))) picked.Add(i);
            // Measure the source's pose on those bones, then the frame without
            // them, and store what turns the one into the other.
            rig.ResetRoot();
            rig.ApplyBones(src);
            var wanted = new Quaternion[picked.Count];
            for (int i = 0; i < picked.Count; i++) wanted[i] = rig.Bones[picked[i]].localRotation;
            // A copy of the frame without the picked bones gives the pose they would have from
            // everything else.
            var others = f.Clone();
            foreach (var i in picked) { others.Bones.Remove(rig.Paths[i]); others.Moves.Remove(rig.Paths[i]); }
            rig.ApplyBones(others);
            for (int i = 0; i < picked.Count; i++)
            {
                var path = rig.Paths[picked[i]];
                // The turn that carries the frame's own result onto the source's; under 0.05
                // degrees it is stored as zero, which removes the entry.
                var delta = Quaternion.Inverse(rig.Bones[picked[i]].localRotation) * wanted[i];
                SetBone(f, path, Quaternion.Angle(delta, Quaternion.identity) < 0.05f ? Vector3.zero : Retarget.Euler180(delta.eulerAngles));
                Vector3 m;
                src.Moves.TryGetValue(path, out m);
                // Moves are copied from the source; a bone it has no move for gets zero, which
                // clears any move it had.
                SetMove(f, path, m);
            }
            // Count of bones below is picked minus the selected one; "bone" is singular when that
            // is exactly 1.
            Info("Put the pose on " + rig.Bones[boneIndex].name + " and " + (picked.Count - 1) + " bone" + (picked.Count == 2 ? "" : "s") + " below it");
        }

        /// <summary>
        /// The target list is the current character, then V1, then every spawnable type.
        /// </summary>
        private void SendPanel()
        {
            var anim = Anim;
            if (anim == null) { GUILayout.Label("Make an animation in " + PoseSet.SlotNames[slot] + " first.", small); return; }
            if (dstChars == null)
            {
                dstChars = new List<string>();
                dstChars.Add(set.Character);
                if (set.Character != "V1") dstChars.Add("V1");
                foreach (var t in EnemyDummy.AvailableTypes())
                    if (!dstChars.Contains(t.ToString())) dstChars.Add(t.ToString());
            }
            dstChar = Mathf.Clamp(dstChar, 0, dstChars.Count - 1);
            dstChar = Cycler("To", dstChar, dstChars.Count, RigInfo.Nice(dstChars[dstChar]) + (dstChars[dstChar] == set.Character ? "  (this one)" : ""));
            var target = dstChars[dstChar];
            dstSlot = GUILayout.SelectionGrid(dstSlot, SlotLabels(target == set.Character ? set : PoseSet.For(target)), 4);
            // Copying a slot onto itself is disabled.
            GUI.enabled = !(target == set.Character && dstSlot == slot);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Copy there")) Send(anim, target, false);
            if (GUILayout.Button("Move there")) Send(anim, target, true);
            GUILayout.EndHorizontal();
            GUI.enabled = true;
            GUILayout.Label("Another character gets it fitted to its own skeleton and saved right away. What was in that slot is replaced.", wrap);
        }

        /// <summary>
        /// Within this character the copy is undoable and stays unsaved until the next save;
        /// another character's set is fitted, written into its slot and saved at once, outside
        /// undo.
        /// </summary>
        private void Send(PoseAnim anim, string key, bool move)
        {
            string slotName = PoseSet.SlotNames[dstSlot];
            if (key == set.Character)
            {
                Edit();
                set.Anims[PoseSet.Slots[dstSlot]] = anim.Clone();
                // Moving within the character removes the old slot and follows the animation to
                // its new slot.
                if (move) { set.Anims.Remove(PoseSet.Slots[slot]); slot = dstSlot; frameIndex = 0; }
                Info((move ? "Moved" : "Copied") + " to " + slotName);
                return;
            }
            PoseAnim fitted;
            // The fit uses the cached RigInfo for this rig and the target's RigInfo; a failure
            // stops before anything is written.
            try { fitted = Retarget.Convert(anim, CurrentRig(), RigInfo.For(key)); }
            catch (Exception ex) { Info("Couldn't fit it to " + RigInfo.Nice(key) + ": " + ex.Message); return; }
            var other = PoseSet.For(key);
            other.Anims[PoseSet.Slots[dstSlot]] = fitted;
            try { other.Save(); } catch (Exception ex) { Info("Couldn't save " + RigInfo.Nice(key) + "'s animations: " + ex.Message); return; }
            // The target now has a file, so the picker's cache and the library list are rebuilt.
            hasPoses.Clear();
            srcChars = null;
            // A move deletes the local copy only after the other character's save worked.
            if (move) { Edit(); set.Anims.Remove(PoseSet.Slots[slot]); frameIndex = 0; }
            Info((move ? "Moved" : "Copied") + " to " + RigInfo.Nice(key) + "'s " + slotName + " (saved)");
        }

        /// <summary>
        /// Play, battle use, delete, the V1 mic toggle, mirror and loop, then the keyframe list and
        /// add or delete.
        /// </summary>
        private void AnimControls(PoseAnim anim)
        {
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(playing ? "Stop" : "Play")) { playing = !playing; playAll = false; playTime = 0f; }
            bool on = GUILayout.Toggle(anim.Enabled, " Use in battles");
            if (on != anim.Enabled) { Edit(); anim.Enabled = on; }
            // After deleting, the rest of the controls are skipped; the horizontal group is closed
            // first to keep GUILayout balanced.
            if (GUILayout.Button("Delete animation")) { Edit(); set.Anims.Remove(PoseSet.Slots[slot]); GUILayout.EndHorizontal(); return; }
            GUILayout.EndHorizontal();
            if (v1 != null)
            {
                bool micArm = GUILayout.Toggle(anim.MicArm, " Keep the mic at V1's mouth (off = pose the mic arm yourself)");
                if (micArm != anim.MicArm) { Edit(); anim.MicArm = micArm; }
            }
            int opposite = Opposite[slot];
            // MirrorInto calls Edit itself.
            if (opposite >= 0 && GUILayout.Button("Mirror this into " + PoseSet.SlotNames[opposite])) MirrorInto(anim, opposite);
            if (showAdvanced)
            {
                bool loop = GUILayout.Toggle(anim.Loop, " Loop");
                if (loop != anim.Loop) { Edit(); anim.Loop = loop; }
            }

            // Keyframe list.
            GUILayout.Space(4);
            GUILayout.Label("KEYFRAMES", header);
            var labels = new string[anim.Frames.Count];
            for (int i = 0; i < labels.Length; i++) labels[i] = (i + 1) + " (" + anim.Frames[i].Time.ToString("0.00") + "s)";
            // Index clamped so the grid always gets a valid selection.
            int next = GUILayout.SelectionGrid(Mathf.Clamp(frameIndex, 0, labels.Length - 1), labels, 4);
            if (next != frameIndex) { frameIndex = next; playing = false; editSession = false; }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ Keyframe"))
            {
                Edit();
                // The new keyframe copies the selected one, or the last one, and goes 0.15s after
                // the current end.
                var f = (Frame ?? anim.Frames[anim.Frames.Count - 1]).Clone();
                f.Time = anim.Length + 0.15f;
                anim.Frames.Add(f);
                anim.Sort();
                frameIndex = anim.Frames.IndexOf(f);
            }
            if (anim.Frames.Count > 1 && GUILayout.Button("Delete keyframe"))
            {
                Edit();
                anim.Frames.RemoveAt(frameIndex);
                // The last keyframe cannot be deleted; the selection is clamped back into range.
                frameIndex = Mathf.Clamp(frameIndex, 0, anim.Frames.Count - 1);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Time, ease, starting clip and clip frame, and whole-body offset for one keyframe.
        /// </summary>
        private void FrameControls(PoseAnim anim, PoseFrame f)
        {
            if (anim.Frames.Count > 1 || showAdvanced)
            {
                // Time is hidden for a single keyframe unless advanced options are on, and never
                // goes below 0.
                float t = Mathf.Max(0f, ValueRow("time", "Time (s)", f.Time, 0.05f, 1.5f, "0.00"));
                // Changing the time may reorder keyframes, so the index is found again after
                // sorting.
                if (t != f.Time) { Edit(); f.Time = t; anim.Sort(); frameIndex = anim.Frames.IndexOf(f); }
            }
            if (showAdvanced)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Ease in", GUILayout.Width(80));
                // An ease not in the list counts as index 0 (linear).
                int ei = Mathf.Max(0, Array.IndexOf(Eases, f.Ease));
                if (GUILayout.Button("<", GUILayout.Width(24))) { Edit(); f.Ease = Eases[(ei + Eases.Length - 1) % Eases.Length]; }
                GUILayout.Label(f.Ease, GUILayout.Width(90));
                if (GUILayout.Button(">", GUILayout.Width(24))) { Edit(); f.Ease = Eases[(ei + 1) % Eases.Length]; }
                GUILayout.EndHorizontal();
            }

            // Starting pose.
            GUILayout.Space(4);
            GUILayout.Label("STARTING POSE", header);
            var options = new List<string>();
            options.Add("(rest pose)");
            foreach (var c in rig.Clips) options.Add(c.name);
            // Position 0 is the rest pose, stored as an empty clip name; a name no longer among
            // the clips also shows as rest.
            int ci = string.IsNullOrEmpty(f.BaseClip) ? 0 : Mathf.Max(0, options.IndexOf(f.BaseClip));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("<", GUILayout.Width(24))) { Edit(); ci = (ci + options.Count - 1) % options.Count; f.BaseClip = ci == 0 ? "" : options[ci]; }
            GUILayout.Label(options[ci], GUILayout.Width(220));
            if (GUILayout.Button(">", GUILayout.Width(24))) { Edit(); ci = (ci + 1) % options.Count; f.BaseClip = ci == 0 ? "" : options[ci]; }
            GUILayout.EndHorizontal();
            if (ci > 0)
            {
                // Clip frame is a fraction of the clip, kept within 0..1.
                float b = Mathf.Clamp01(ValueRow("clipframe", "Clip frame", f.BaseTime, 0.05f, 0.5f, "0.00"));
                if (b != f.BaseTime) { Edit(); f.BaseTime = b; }
            }

            // Body offset.
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            GUILayout.Label("WHOLE BODY  (no limits)", header);
            if (GUILayout.Button("Reset", GUILayout.Width(60))) { Edit(); f.RootPos = Vector3.zero; f.RootRot = Vector3.zero; }
            GUILayout.EndHorizontal();
            var rp = f.RootPos;
            var rr = f.RootRot;
            rp.x = ValueRow("px", "Move right", rp.x, 0.05f, 1f, "0.00");
            rp.y = ValueRow("py", "Move up", rp.y, 0.05f, 1f, "0.00");
            rp.z = ValueRow("pz", "Move fwd", rp.z, 0.05f, 1f, "0.00");
            rr.x = ValueRow("rx", "Lean fwd", rr.x, 5f, 180f, "0");
            rr.y = ValueRow("ry", "Turn", rr.y, 5f, 180f, "0");
            rr.z = ValueRow("rz", "Tilt", rr.z, 5f, 180f, "0");
            // All six rows are read before one Edit, so a change to any of them is a single step.
            if (rp != f.RootPos || rr != f.RootRot) { Edit(); f.RootPos = rp; f.RootRot = rr; }
        }

        /// <summary>
        /// Buttons from FindParts, four to a row; the one for the selected bone is tinted.
        /// </summary>
        private void BoneParts()
        {
            if (parts.Count == 0) return;
            GUILayout.Space(4);
            GUILayout.Label("QUICK PICK", header);
            const int cols = 4;
            for (int i = 0; i < parts.Count; i += cols)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < i + cols && j < parts.Count; j++)
                {
                    GUI.color = parts[j].Value == boneIndex ? new Color(1f, 0.85f, 0.3f) : Color.white;
                    if (GUILayout.Button(parts[j].Key)) boneIndex = parts[j].Value;
                }
                GUI.color = Color.white;
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Rows for the selected bone, then a searchable bone list indented by depth.
        /// </summary>
        private void BoneControls(PoseFrame f)
        {
            GUILayout.Space(4);
            GUILayout.Label("BONES  (" + f.Bones.Count + " changed)", header);
            if (boneIndex >= 0 && boneIndex < rig.Bones.Count)
            {
                var path = rig.Paths[boneIndex];
                Vector3 v, mv;
                f.Bones.TryGetValue(path, out v);
                GUILayout.Label("Selected: " + rig.Bones[boneIndex].name + "   (or drag on the model)", small);
                var r = new Vector3(
                    ValueRow("bx", "Rotate X", v.x, 5f, 180f, "0"),
                    ValueRow("by", "Rotate Y", v.y, 5f, 180f, "0"),
                    ValueRow("bz", "Rotate Z", v.z, 5f, 180f, "0"));
                f.Moves.TryGetValue(path, out mv);
                var newMove = mv;
                // Move rows show for mic bones, in advanced mode, or when the bone already has a
                // move.
                if (PoseRig.IsMicBone(path) || showAdvanced || mv != Vector3.zero)
                    newMove = new Vector3(
                        ValueRow("mx", "Move right", mv.x, 0.01f, 0.2f, "0.000"),
                        ValueRow("my", "Move up", mv.y, 0.01f, 0.2f, "0.000"),
                        ValueRow("mz", "Move fwd", mv.z, 0.01f, 0.2f, "0.000"));
                GUILayout.BeginHorizontal();
                // Resetting to zero lets the checks below remove both entries through SetBone and
                // SetMove.
                if (GUILayout.Button("Reset bone")) { r = Vector3.zero; newMove = Vector3.zero; }
                // Everything is cleared at once; v and mv are set to one so the checks below still
                // run for the selected bone.
                if (GUILayout.Button("Reset every bone")) { Edit(); f.Bones.Clear(); f.Moves.Clear(); r = newMove = Vector3.zero; v = mv = Vector3.one; }
                GUILayout.EndHorizontal();
                // Rotation and move are compared separately so only the part that changed is
                // written.
                if (r != v) { Edit(); SetBone(f, path, r); }
                if (newMove != mv) { Edit(); SetMove(f, path, newMove); }
            }
            else GUILayout.Label("Pick a bone: click a dot on the model, use QUICK PICK, or the list.", wrap);

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(50));
            search = GUILayout.TextField(search ?? "");
            showFingers = GUILayout.Toggle(showFingers, " fingers", GUILayout.Width(70));
            GUILayout.EndHorizontal();
            boneScroll = GUILayout.BeginScrollView(boneScroll, GUILayout.Height(170));
            string q = (search ?? "").Trim().ToLowerInvariant();
            for (int i = 0; i < rig.Bones.Count; i++)
            {
                if (rig.Bones[i] == null) continue;
                string n = rig.Bones[i].name;
                string lower = n.ToLowerInvariant();
                if (q.Length > 0 && !lower.Contains(q)) continue;
                if (!showFingers && q.Length == 0 && IsFinger(lower)) continue;
                bool changed = f.Bones.ContainsKey(rig.Paths[i]) || f.Moves.ContainsKey(rig.Paths[i]);
                // Indent is two spaces per level, capped at 12 levels.
                string label = new string(' ', Mathf.Min(rig.Depths[i], 12) * 2) + n + (changed ? "  *" : "");
                GUI.color = i == boneIndex ? new Color(1f, 0.85f, 0.3f) : changed ? new Color(0.6f, 1f, 0.7f) : Color.white;
                if (GUILayout.Button(label, small)) boneIndex = i;
            }
            GUI.color = Color.white;
            GUILayout.EndScrollView();
        }

        // ---- Editing actions ---------------------------------------------------

        private void EnsureAnim()
        {
            // Makes a starter animation only when the slot has none.
            if (Anim == null) NewAnim(false);
        }

        /// <summary>
        /// Overwrites any keyframes in the slot with one keyframe starting from the first clip
        /// whose name contains "idle", or from rest when there is none.
        /// </summary>
        private void NewAnim(bool fromClip)
        {
            var anim = set.GetOrCreate(PoseSet.Slots[slot]);
            anim.Frames.Clear();
            anim.Enabled = true;
            anim.Loop = slot == SlotRest;
            var f = new PoseFrame();
            AnimationClip pick = null;
            foreach (var c in rig.Clips)
                if (c.name.ToLowerInvariant().Contains("idle")) { pick = c; break; }
            // Starting from a clip picks the clip at the slot's index, or the last clip when there
            // are fewer, sampled 0.4 of the way in.
            if (fromClip && rig.Clips.Count > 0) pick = rig.Clips[Mathf.Min(slot, rig.Clips.Count - 1)];
            f.BaseClip = pick != null ? pick.name : "";
            f.BaseTime = fromClip ? 0.4f : 0f;
            anim.Frames.Add(f);
            frameIndex = 0;
            dirty = true;
        }

        // The same animation, mirrored left/right, into another slot.
        private void MirrorInto(PoseAnim source, int target)
        {
            // Replaces the target slot with a mirrored copy of every keyframe; this works for any
            // two slots, including those in the Opposite table.
            Edit();
            var m = source.Clone();
            for (int i = 0; i < m.Frames.Count; i++) m.Frames[i] = PoseRig.Mirror(m.Frames[i]);
            set.Anims[PoseSet.Slots[target]] = m;
            Info("Mirrored into " + PoseSet.SlotNames[target] + " (check it - mirroring is approximate)");
        }
    }
}
