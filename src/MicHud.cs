/*
 * Draws a mic status panel on the game GUI: the mic icon, the remaining count, a status line and
 * key hints, all scaled to the screen height. Nothing is drawn unless the player is alive and no
 * battle, pose editor, mic menu or world pause is active. The icon is loaded lazily from a "mic"
 * folder beside the assembly. The label style is created on the first draw and shared, and Label
 * rewrites its size and colour on each call.
 */
using System.IO;
using UnityEngine;

namespace RapBattle {
    internal static class MicHud {
        private static Texture2D icon; private static bool iconTried;
        internal static Texture2D Icon {
            get {
                // The load is attempted only once; if it yields null, iconTried stops a retry
                // every frame and Draw simply skips the texture.
                if (!iconTried) {
                    iconTried = true;
                    string folder = Path.Combine(Path.GetDirectoryName(typeof(MicHud).Assembly.Location), "mic");
                    icon = FnfAssets.LoadTexture(Path.Combine(folder, "mic_icon.png"));
                }
                return icon;
            }
        }
        private static GUIStyle style;

        internal static void Draw() {
            // GUI code is also called for layout and input events, and only Repaint produces
            // visible output, so other events are ignored.
            if (Event.current.type != EventType.Repaint) return;
            if (!RapBattlePlugin.ShowMicHud.Value) return;
            var nm = MicController.Player;
            if (nm == null || nm.dead || RapBattle.Active != null || PoseEditor.Active != null || MicMenu.Active != null) return;
            if (WorldFreeze.Paused) return;

            if (style == null) {
                // The style is created lazily inside the GUI pass, where GUI.skin is available,
                // and then reused by every Label call.
                style = new GUIStyle(GUI.skin.label) { richText = false };
                var f = FnfAssets.GetFont();
                if (f != null) style.font = f;
            }
            // scale UI with resolution so it looks the same across 1080p and 4K
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2.5f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Working in 1080-based units keeps the layout constants fixed: on 3840x2160 the scale
            // is 2, sw is 1920, ax is 1670 and ay is about 1209.6.
            float sw = Screen.width / scale, sh = Screen.height / scale;
            float ax = sw - 250, ay = sh * 0.56f;
            bool has = MicController.HasMic, thrown = MicController.Thrown;

            var tex = Icon;
            // The icon bobs by ±3 units with a period of about 2.1 s on unscaled time, so it keeps
            // moving while the game's time scale is zero.
            float bob = Mathf.Sin(Time.unscaledTime * 3f) * 3f;
            if (tex != null) {
                // The icon is dimmed grey when no mic is left, faint while one is in flight, and
                // full white when ready.
                GUI.color = !has ? new Color(0.3f, 0.3f, 0.3f, 0.6f) :
                            thrown ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
                GUI.DrawTexture(new Rect(ax, ay + bob, 88f, 88f), tex);
            }
            // A MicsPerLevel of zero or less means unlimited mics.
            string count = RapBattlePlugin.MicsPerLevel.Value <= 0 ? "x INF" : "x" + MicController.MicsLeft;
            string status = !has ? "MIC DROPPED" : thrown ? "MIC THROWN" : "MIC READY";
            Label(new Rect(ax + 92, ay + 8, 160, 30), count, 26, has ? Color.white : new Color(.6f, .6f, .6f));
            Label(new Rect(ax + 92, ay + 36, 160, 22), status, 15, has ? new Color(1f, .35f, .5f) : new Color(.6f, .6f, .6f));
            Label(new Rect(ax + 4, ay + 90, 250, 20),
                  "[" + RapBattlePlugin.MicKey.Value + "] THROW   [" + RapBattlePlugin.MicMenuKey.Value + "] MIC MENU",
                  13, new Color(.85f, .85f, .9f));

            // GUI.matrix and GUI.color are global GUI state, so both are reset for whatever draws
            // after this.
            GUI.matrix = Matrix4x4.identity;
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a black 85%-alpha shadow offset by 2 units, then the text in c; GUI.color is
        /// forced to white so the icon tint does not carry into the text.
        /// </summary>
        private static void Label(Rect r, string text, int size, Color c) {
            style.fontSize = size;
            GUI.color = Color.white;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, style);
            style.normal.textColor = c;
            GUI.Label(r, text, style);
        }
    }
}
