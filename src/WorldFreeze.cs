/*
 * Stops a scene for a rap battle or menu and later puts it back. The constructor records the
 * camera's local pose and field of view, sets the time scale to zero, mutes the mixers through
 * their allPitch value, pauses playing music, registers a GameState that locks input, and hides
 * the HUD camera. KeepFrozen reapplies the zero time scale and the muted pitch, SetCamera moves
 * the camera while frozen, and Restore or RestoreForUnload undoes the freeze once. FreezeWatchdog
 * uses ActiveCount and LastRestore: within 15 seconds of a restore, it resets time or pitch if
 * either has stayed at zero for more than a second.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using System.Reflection;
using System;

namespace RapBattle {
    // Freezes time, sound, music and input through a registered game state,
    // and puts the camera, audio and time back when restored.
    internal class WorldFreeze {
        /// <summary>
        /// The pitch is read before muting, so Restore can return to it.
        /// </summary>
        struct MixerState {
            public AudioMixer Mixer;
            public float Pitch;
        }

        /// <summary>
        /// The field is read by reflection; if it is not found, the HUD camera is left alone.
        /// </summary>
        private static readonly FieldInfo hudCameraField = AccessTools.Field(typeof(CameraController), "hudCamera");
        readonly string stateKey;
        public readonly CameraController Controller;
        public readonly Camera Cam;
        readonly Camera hudCam;
        readonly bool hudCamWasEnabled;
        readonly Transform camT;
        readonly Vector3 camLocalPos;
        readonly Quaternion camLocalRot;
        readonly float camFovBefore;
        readonly List<MixerState> mixers = new List<MixerState>();
        readonly List<AudioSource> pausedMusic = new List<AudioSource>();
        /// <summary>
        /// restored makes both restore paths run once, counted makes ActiveCount drop once per
        /// instance, and stateRegistered limits PopState to a state that was actually added.
        /// </summary>
        bool restored;
        bool counted;
        bool stateRegistered;
        internal static int ActiveCount;
        /// <summary>
        /// Starting far in the past keeps the watchdog's 15 second window closed until a restore
        /// happens.
        /// </summary>
        internal static float LastRestore = -100f;

        public WorldFreeze(GameObject owner, string key, bool showCursor) {
            stateKey = key;
            // If any step throws, Restore undoes what was done so far; flags set only after their
            // step keep it from popping or uncounting what never happened, and the exception is
            // then rethrown.
            try {
                Controller = MonoSingleton<CameraController>.Instance;
                Cam = Controller.cam != null ? Controller.cam : Controller.GetComponent<Camera>();
                camT = Cam.transform;
                camLocalPos = camT.localPosition;
                camLocalRot = camT.localRotation;
                camFovBefore = Cam.fieldOfView;
                Time.timeScale = 0f;
                FreezeSounds();
                var freeze = new GameState(key, owner);
                freeze.playerInputLock = LockMode.Lock;
                freeze.cameraInputLock = LockMode.Lock;
                // The cursor is unlocked only on request; otherwise the game state leaves it as it
                // was.
                freeze.cursorLock = showCursor ? LockMode.Unlock : LockMode.NoChange;
                freeze.timerModifier = 0f; // paired with the direct timeScale write above
                freeze.priority = 0;
                GameStateManager.Instance.RegisterState(freeze);
                stateRegistered = true;
                hudCam = hudCameraField != null ? hudCameraField.GetValue(Controller) as Camera : null;
                // The HUD camera is hidden only when it is not the main camera, and its prior
                // enabled state is kept.
                if (hudCam != null && hudCam != Cam) {
                    hudCamWasEnabled = hudCam.enabled;
                    hudCam.enabled = false;
                }
                counted = true;
                ActiveCount++;
            } catch (Exception) {
                Restore();
                throw;
            }
        }

        void FreezeSounds() {
            var mc = MonoSingleton<AudioMixerController>.Instance;
            if (mc == null) {
                return;
            }
            foreach (var mixer in new[] { mc.allSound, mc.goreSound, mc.doorSound, mc.musicSound }) {
                // Only mixers whose allPitch can be read are tracked, and so muted and restored.
                if (mixer != null && mixer.GetFloat("allPitch", out var pitch)) {
                    mixers.Add(new MixerState { Mixer = mixer, Pitch = pitch });
                }
            }
            foreach (var source in UnityEngine.Object.FindObjectsOfType<AudioSource>()) {
                if (!source.isPlaying) {
                    continue;
                }
                var group = source.outputAudioMixerGroup;
                // A playing source counts as music if it routes into the music mixer or sits under
                // a MusicManager; other sources keep their state and are silenced by the pitch.
                var music = (group != null && group.audioMixer == mc.musicSound) || source.GetComponentInParent<MusicManager>() != null;
                if (music) {
                    source.Pause();
                    pausedMusic.Add(source);
                }
            }
            KeepFrozen();
        }

        /// <summary>
        /// Does nothing once restored, so a late call cannot freeze the scene again.
        /// </summary>
        public void KeepFrozen() {
            if (restored) {
                return;
            }
            if (Time.timeScale != 0f) {
                Time.timeScale = 0f;
            }
            foreach (var m in mixers) {
                if (m.Mixer != null) {
                    m.Mixer.SetFloat("allPitch", 0f);
                }
            }
        }

        /// <summary>
        /// Positions are in world space; Restore later puts back the recorded local pose.
        /// </summary>
        public void SetCamera(Vector3 pos, Quaternion rot, float fov) {
            if (restored || camT == null) {
                return;
            }
            camT.position = pos;
            camT.rotation = rot;
            if (Cam != null) {
                Cam.fieldOfView = fov;
            }
        }

        /// <summary>
        /// An absent or failing options manager counts as not paused.
        /// </summary>
        public static bool Paused {
            get {
                try {
                    var o = MonoSingleton<OptionsManager>.Instance;
                    return o != null && o.paused;
                } catch (Exception) {
                    return false;
                }
            }
        }

        // Called while the level is going away: the scene belongs to the new
        // level, so only book-keeping may remain, and time must be left sane.
        public void RestoreForUnload() {
            if (restored) {
                return;
            }
            restored = true;
            Finish();
            foreach (var m in mixers) {
                if (m.Mixer != null) {
                    // A saved pitch of 0.01 or less was already muted when the freeze began, so 1
                    // is used; a saved 0 becomes 1.
                    m.Mixer.SetFloat("allPitch", m.Pitch <= 0.01f ? 1f : m.Pitch);
                }
            }
            Time.timeScale = 1f;
        }

        /// <summary>
        /// Stamps LastRestore with unscaled time, which opens the watchdog's window.
        /// </summary>
        void Finish() {
            if (counted) {
                counted = false;
                ActiveCount = Mathf.Max(0, ActiveCount - 1);
            }
            LastRestore = Time.unscaledTime;
        }

        public void Restore() {
            if (restored) {
                return;
            }
            restored = true;
            Finish();
            // The UI camera was disabled, never destroyed — the enabled flag
            // is the whole state, keeping the level's own value.
            if (hudCam != null) {
                // The camera ends up enabled if it was enabled before the freeze or has been
                // enabled since.
                hudCam.enabled = hudCamWasEnabled || hudCam.enabled;
            }
            if (camT != null) {
                // The local pose is put back only when the camera is a separate object from the
                // controller.
                if (Controller != null && camT != Controller.transform) {
                    camT.localPosition = camLocalPos;
                    camT.localRotation = camLocalRot;
                }
                if (Cam != null) {
                    // The controller's default field of view wins when it is above 1; otherwise
                    // the recorded value is used.
                    Cam.fieldOfView = Controller != null && Controller.defaultFov > 1f ? Controller.defaultFov : camFovBefore;
                }
            }
            // The mute belongs to the pause menu — if the player paused during
            // the battle, it owns the mixer now and unpausing restores it.
            var stillPaused = Paused;
            if (!stillPaused) {
                foreach (var m in mixers) {
                    if (m.Mixer != null) {
                        m.Mixer.SetFloat("allPitch", m.Pitch <= 0.01f ? 1f : m.Pitch);
                    }
                }
            }
            // Music is resumed even while paused.
            foreach (var s in pausedMusic) {
                if (s != null) {
                    s.UnPause();
                }
            }
            // Failures while popping the state are ignored so the time scale is still restored.
            try {
                if (stateRegistered && GameStateManager.Instance != null) {
                    GameStateManager.Instance.PopState(stateKey);
                }
            } catch (Exception) {
            }
            if (!stillPaused) {
                // Scripted (slowed) time restores its own scale, not a timer 0.
                var scale = 1f;
                try {
                    var tc = MonoSingleton<TimeController>.Instance;
                    if (tc != null) {
                        scale = tc.timeScale * tc.timeScaleModifier;
                    }
                } catch (Exception) {
                }
                // A TimeController scale of 0.5 with modifier 1 restores 0.5; a product of 0.01 or
                // less gives 1.
                Time.timeScale = scale > 0.01f ? scale : 1f;
            }
        }
    }

    // Unfreezes time and unmutes sound when the level is left frozen or
    // muted shortly after a freeze was restored.
    static class FreezeWatchdog {
        /// <summary>
        /// -1 means no timer is running; otherwise the value is the unscaled time when the problem
        /// was first seen.
        /// </summary>
        static float stuckSince = -1f, mutedSince = -1f;

        /// <summary>
        /// Both checks need the problem to last more than one second of unscaled time, so brief
        /// legitimate zeros are not reset.
        /// </summary>
        internal static void Tick() {
            if (WorldFreeze.ActiveCount > 0 || RapBattle.Active != null || PoseEditor.Active != null || MicMenu.Active != null
                || MicController.Player == null || Time.unscaledTime - WorldFreeze.LastRestore > 15f || WorldFreeze.Paused) {
                // A battle, the editor, the microphone menu, a level change,
                // a long-past restore, and a real pause are all accounted for.
                stuckSince = mutedSince = -1f;
                return;
            }
            if (Time.timeScale > 0.001f) {
                stuckSince = -1f;
            } else if (stuckSince < 0f) {
                stuckSince = Time.unscaledTime;
            } else if (Time.unscaledTime - stuckSince > 1f) {
                var scale = 1f;
                try {
                    var tc = MonoSingleton<TimeController>.Instance;
                    if (tc != null && tc.timeScale * tc.timeScaleModifier > 0.01f) {
                        scale = tc.timeScale * tc.timeScaleModifier;
                    }
                } catch (Exception) {
                }
                // Time goes back to the TimeController's scale, or 1 when that scale is 0.01 or
                // less or cannot be read.
                Time.timeScale = scale;
                stuckSince = -1f;
                RapBattlePlugin.Log.LogWarning("The level was still frozen after a rap battle/menu closed; unfroze it.");
            }
            try {
                var mc = MonoSingleton<AudioMixerController>.Instance;
                // Pitch counts as stuck only while time is running, since a zero pitch during
                // frozen time is expected.
                var muted = mc != null && mc.allSound != null && mc.allSound.GetFloat("allPitch", out var p) && p < 0.01f && Time.timeScale > 0.001f;
                if (!muted) {
                    mutedSince = -1f;
                } else if (mutedSince < 0f) {
                    mutedSince = Time.unscaledTime;
                } else if (Time.unscaledTime - mutedSince > 1f) {
                    // All four mixers are reset to pitch 1, not their saved values, because the
                    // watchdog holds no record of them.
                    foreach (var mixer in new[] { mc.allSound, mc.goreSound, mc.doorSound, mc.musicSound }) {
                        if (mixer != null) {
                            mixer.SetFloat("allPitch", 1f);
                        }
                    }
                    mutedSince = -1f;
                }
            } catch (Exception) {
            }
        }
    }
}
