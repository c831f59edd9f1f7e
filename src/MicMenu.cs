/*
 * Runs the mic menu as a single overlay object that TickKey opens and closes, so TickKey has to be
 * called every frame. Opening creates a GameObject, freezes the world through WorldFreeze and
 * takes a sorted copy of the song list. While the menu is open, Update, LateUpdate and OnGUI keep
 * the world frozen and the cursor free. OnGUI draws a song-queue column and an options column, and
 * the options write straight into BepInEx config entries. Close undoes the freeze and destroys the
 * object, and OnDestroy covers the case where the object is destroyed some other way.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RapBattle
{
    // The in-game settings for the mod. Sits on top of whatever screen you are on, time
    // stops while it is open and your mouse comes free. It also remembers one song, so
    // the next rap battle is that one.
    internal class MicMenu : MonoBehaviour
    {
        private const string StateKey = "funkinisfuel-micmenu";

        /// <summary>
        /// The one open menu, or null. TickKey uses it as the on/off switch, so opening through
        /// TickKey never makes a second menu.
        /// </summary>
        internal static MicMenu Active;
        private WorldFreeze freeze;
        /// <summary>
        /// Stops Close and OnDestroy from running twice, because Close calls Destroy and Unity then
        /// calls OnDestroy on the same object.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Set by the Pose maker button so that Close gives the cursor to the pose editor and opens
        /// it, instead of locking the cursor again.
        /// </summary>
        private bool openEditor;

        /// <summary>
        /// Sorted copy of SongLibrary.All(). SongColumn builds it again whenever the library's
        /// count changes.
        /// </summary>
        private List<SongEntry> songs;
        private Vector2 songScroll;
        private Vector2 scroll;
        private GUIStyle title;
        private GUIStyle label;
        private GUIStyle small;
        private GUIStyle bold;
        /// <summary>
        /// The text in the folder box. It is null until the first draw and is then kept between
        /// frames, so the player's typing is not reset to the detected folder.
        /// </summary>
        private string folderEdit;

        /// <summary>
        /// Checks run in this order. Without a key press nothing happens. If a text field has focus
        /// or a key is being rebound, the press is ignored, so typing or binding the menu key does
        /// not close the menu. An open menu closes. Otherwise opening is refused while there is no
        /// player, the player is dead, a battle or the pose editor is open, or WorldFreeze is
        /// paused.
        /// </summary>
        internal static void TickKey()
        {
            if (!KeyInput.Pressed(RapBattlePlugin.MicMenuKey.Value)) return;

            if (Active != null && (GUIUtility.keyboardControl != 0 || Active.listening != null)) return;

            if (Active != null)
            {
                Active.Close();
                return;
            }

            NewMovement p = MicController.Player;
            if (p == null || p.dead || RapBattle.Active != null || PoseEditor.Active != null
                || WorldFreeze.Paused) return;

            GameObject go = new GameObject("Rap Battle Mic Menu");
            // Active is set before the freeze is built so that the catch below can call Close on
            // it. With freeze still null, Close skips Restore and just destroys the object.
            Active = go.AddComponent<MicMenu>();
            try
            {
                Active.freeze = new WorldFreeze(go, StateKey, true);
            }
            catch (Exception ex)
            {
                RapBattlePlugin.Log.LogError("Mic menu failed to open: " + ex);
                Active.Close();
                return;
            }

            Active.songs = SongLibrary.All();
            // Case-insensitive ordinal order by SongName, so "bopeebo" sorts before "Fresh".
            Active.songs.Sort((a, b) => string.Compare(a.SongName, b.SongName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Active is cleared first so the next TickKey can open a fresh menu. The freeze is
        /// restored before the object goes away. When handing over to the pose editor, the cursor
        /// is not locked again, and the editor is opened only after this menu has been destroyed.
        /// </summary>
        internal void Close()
        {
            if (closed) return;
            closed = true;
            if (Active == this) Active = null;

            if (freeze != null) freeze.Restore();
            if (!openEditor) PoseEditor.RelockCursor();

            Destroy(gameObject);
            if (openEditor) PoseEditor.OpenNow();
        }

        /// <summary>
        /// If something else destroys the menu while the scene is still loaded, the normal Close
        /// path runs. During a scene unload it only marks itself closed and calls RestoreForUnload
        /// instead, with no cursor relock and no pose editor.
        /// </summary>
        private void OnDestroy()
        {
            if (closed) return;
            if (gameObject.scene.isLoaded)
            {
                Close();
                return;
            }
            closed = true;
            if (Active == this) Active = null;
            if (freeze != null) freeze.RestoreForUnload();
        }

        /// <summary>
        /// Lets outside callers reassert the freeze. It does nothing once the menu is closed or if
        /// the freeze was never made.
        /// </summary>
        internal void KeepFrozen()
        {
            if (!closed && freeze != null) freeze.KeepFrozen();
        }

        /// <summary>
        /// The menu shuts itself as soon as the player is missing or dead. While WorldFreeze
        /// reports paused, the freeze and cursor are left alone.
        /// </summary>
        private void Update()
        {
            if (closed) return;
            if (MicController.Player == null || MicController.Player.dead)
            {
                Close();
                return;
            }
            if (WorldFreeze.Paused) return;

            freeze.KeepFrozen();
            PoseEditor.ForceCursor();
        }

        private void LateUpdate()
        {
            // Forces the cursor a second time after every Update in the frame has run.
            if (!closed && !WorldFreeze.Paused) PoseEditor.ForceCursor();
        }

        private void OnGUI()
        {
            if (closed || WorldFreeze.Paused) return;
            if (Event.current.type == EventType.Repaint) PoseEditor.ForceCursor();
            // Runs before any control is drawn, so a key or click meant for rebinding is used up
            // by it and not by a button or text field.
            CaptureKey();

            // The UI is laid out for a 1000-unit-tall screen and then scaled. At 1080 pixels high
            // the scale is 1.08. At 720 it would be 0.72, which clamps to 0.75, and at 2160 it is
            // 2.16. The values w and h are the unscaled layout size: a 1920x1080 screen gives
            // about 1777.8 by 1000.
            float scale = Mathf.Clamp(Screen.height / 1000f, 0.75f, 2.5f);
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float w = Screen.width / scale;
            float h = Screen.height / scale;

            // The styles are built once, inside OnGUI, because Unity only allows GUI.skin to be
            // read during OnGUI.
            if (title == null)
            {
                Font font = FnfAssets.GetFont();
                title = new GUIStyle(GUI.skin.label) { fontSize = 30 };
                title.normal.textColor = new Color(1f, 0.35f, 0.5f);
                if (font != null) title.font = font;

                bold = new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold };
                bold.normal.textColor = new Color(1f, 0.75f, 0.35f);

                label = new GUIStyle(GUI.skin.label) { fontSize = 13 };
                small = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
                small.normal.textColor = new Color(0.8f, 0.8f, 0.85f);
            }

            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(0, 0, w, h), Texture2D.whiteTexture);

            // The panel is at most 900 by 760 layout units and keeps a 20-unit margin on smaller
            // screens. With w near 1777.8, pw is 900 and the panel starts at x ≈ 438.9.
            float pw = Mathf.Min(900f, w - 40f);
            float ph = Mathf.Min(760f, h - 40f);
            Rect panel = new Rect((w - pw) * 0.5f, (h - ph) * 0.5f, pw, ph);
            GUI.color = new Color(0.06f, 0.06f, 0.08f, 0.95f);
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = new Color(1f, 0.35f, 0.5f, 1f);
            GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 3f), Texture2D.whiteTexture);
            GUI.color = Color.white;

            Texture2D icon = MicHud.Icon;
            if (icon != null) GUI.DrawTexture(new Rect(panel.x + 14f, panel.y + 10f, 64f, 64f), icon);

            GUI.Label(new Rect(panel.x + 86f, panel.y + 14f, 400f, 40f), "THE MIC", title);
            // A MicsPerLevel of zero or less means no limit. The plural "s" is dropped only when
            // exactly one mic is left.
            string sub = RapBattlePlugin.MicsPerLevel.Value <= 0
                ? "unlimited mics"
                : MicController.MicsLeft + " mic" + (MicController.MicsLeft == 1 ? "" : "s") + " left this level";
            GUI.Label(new Rect(panel.x + 88f, panel.y + 48f, 500f, 20f),
                sub + "   |   " + SongLibrary.Count + " songs found", label);

            GUILayout.BeginArea(new Rect(panel.x + 14f, panel.y + 84f, panel.width - 28f, panel.height - 98f));
            GUILayout.BeginHorizontal();
            // The left column gets half of the panel width minus 40, which covers the 28 units of
            // area padding and the 12-unit gap. A 900-wide panel gives 430.
            GUILayout.BeginVertical(GUILayout.Width((panel.width - 40f) * 0.5f));
            // An exception in a column shows up as a label in the menu instead of leaving OnGUI.
            try { SongColumn(); }
            catch (Exception e) { GUILayout.Label("Error: " + e.Message, small); }
            GUILayout.EndVertical();
            GUILayout.Space(12f);
            GUILayout.BeginVertical();
            scroll = GUILayout.BeginScrollView(scroll);
            try { OptionsColumn(); }
            catch (Exception e) { GUILayout.Label("Error: " + e.Message, small); }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            // Puts the GUI matrix back so other OnGUI code draws unscaled.
            GUI.matrix = Matrix4x4.identity;
        }

        private string search = "";

        private void SongColumn()
        {
            GUILayout.Label("NEXT SONG", bold);
            // Picks up songs found after the menu opened. The list is rebuilt only once indexing
            // is ready and the count has changed.
            if (SongLibrary.Ready && songs.Count != SongLibrary.Count)
            {
                songs = SongLibrary.All();
                songs.Sort((a, b) => string.Compare(a.SongName, b.SongName, StringComparison.OrdinalIgnoreCase));
            }

            SongEntry picked = SongLibrary.Queued;
            GUILayout.Label(picked != null ? "Queued: " + picked.Label : "Random song every battle", label);
            if (picked != null && GUILayout.Button("Back to random")) SongLibrary.Queued = null;

            GUILayout.BeginHorizontal();
            GUILayout.Label("Search", GUILayout.Width(50f));
            search = GUILayout.TextField(search ?? "");
            GUILayout.EndHorizontal();

            songScroll = GUILayout.BeginScrollView(songScroll);
            // The filter is a trimmed, lower-case substring match on Label, and an empty filter
            // shows every song. For example, "dad" matches "Dadbattle".
            string filter = (search ?? "").Trim().ToLowerInvariant();
            int shown = 0;
            foreach (SongEntry entry in songs)
            {
                string text = entry.Label;
                if (filter.Length > 0 && text.ToLowerInvariant().IndexOf(filter, StringComparison.Ordinal) < 0)
                    continue;
                shown++;
                // Compares by reference, so only the very entry object that is queued is
                // highlighted.
                GUI.color = entry == picked ? new Color(1f, 0.85f, 0.3f) : Color.white;
                if (GUILayout.Button(text, label)) SongLibrary.Queued = entry;
            }
            GUI.color = Color.white;
            if (shown == 0)
                GUILayout.Label(songs.Count == 0 ? "Still looking for songs..." : "No match.", small);
            GUILayout.EndScrollView();
            GUILayout.Label("The queued song plays at your next rap battle, then it's random again.", small);
        }

        private void OptionsColumn()
        {
            GUILayout.Label("FRIDAY NIGHT FUNKIN' FOLDER", bold);
            string found = SongLibrary.FunkinFolder;
            // An empty FunkinFolder means no folder is known yet. Ready tells "not found" apart
            // from "still searching".
            GUILayout.Label(found.Length > 0 ? "Using " + found
                            : SongLibrary.Ready ? "Not found. Paste the folder that has Funkin.exe (FNF V-Slice) and press Use."
                            : "Looking for it...", small);
            if (folderEdit == null) folderEdit = found;
            folderEdit = GUILayout.TextField(folderEdit);
            if (GUILayout.Button("Use this folder"))
            {
                // Strips spaces and wrapping quotes from a pasted path. If the path points at an
                // .exe, its directory is used, so "D:\FNF\Funkin.exe" becomes "D:\FNF". The result
                // is saved to config and indexing starts again.
                string folder = (folderEdit ?? "").Trim().Trim('"');
                if (folder.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    folder = System.IO.Path.GetDirectoryName(folder);
                RapBattlePlugin.FunkinPath.Value = folder;
                SongLibrary.StartIndexing();
            }

            GUILayout.Label("KEYS", bold);
            GUILayout.Label("Click a key, then press the new one. Backspace = back to your ULTRAKILL bind (parry/dodge), Esc = cancel.", small);
            KeyRow(RapBattlePlugin.ParryKey, "Parry", true, "your punch bind");
            KeyRow(RapBattlePlugin.DodgeKey, "Dodge", true, "your dash bind");
            string[] dirs = new[] { "Left", "Down", "Up", "Right" };
            // LaneKeys 0–3 are the main keys for Left, Down, Up and Right, and 4–7 are the
            // alternates for the same lanes.
            for (int i = 0; i < 4; i++)
            {
                GUILayout.BeginHorizontal();
                KeyButton(RapBattlePlugin.LaneKeys[i], dirs[i], false, null, 60f);
                KeyButton(RapBattlePlugin.LaneKeys[i + 4], "or", false, null, 30f);
                GUILayout.EndHorizontal();
            }
            KeyRow(RapBattlePlugin.MicKey, "Throw mic", false, null);
            KeyRow(RapBattlePlugin.MicMenuKey, "Mic menu", false, null);
            KeyRow(RapBattlePlugin.PoseEditorKey, "Pose maker", false, null);

            GUILayout.Label("DIFFICULTY", bold);
            // With three per row, the six difficulties fill two rows.
            Choice(RapBattlePlugin.Difficulty, new[] { "easy", "normal", "hard", "erect", "nightmare", "random" }, 3);

            GUILayout.Label("WHO RAPS FOR YOU", bold);
            Choice(RapBattlePlugin.PlayerCharacter, new[] { "V1", "Boyfriend", "Both" }, 3);

            GUILayout.Label("SICK / GOOD POPUPS", bold);
            Choice(RapBattlePlugin.RatingsPosition, new[] { "Notes", "Center", "Off" }, 3);

            GUILayout.Label("BATTLE", bold);
            Toggle(RapBattlePlugin.Downscroll, "Downscroll");
            Toggle(RapBattlePlugin.Middlescroll, "Middlescroll");
            Toggle(RapBattlePlugin.GhostTapping, "Ghost tapping");
            Toggle(RapBattlePlugin.CrowdDance, "Other enemies dance to the beat");
            Toggle(RapBattlePlugin.RemixEvents, "Remix events into every song");
            Toggle(RapBattlePlugin.ScreenFlashes, "Screen flashes");
            Toggle(RapBattlePlugin.ChartAttacks, "Song mechanics become attacks");
            Slider(RapBattlePlugin.AttacksPerMinute, "Attacks per minute", 0f, 12f, "0.0");
            Slider(RapBattlePlugin.BossIntensity, "Boss intensity", 0f, 2f, "0.0");
            Slider(RapBattlePlugin.ScrollSpeedMultiplier, "Scroll speed", 0.5f, 3f, "0.00");
            Slider(RapBattlePlugin.SongVolume, "Song volume", 0f, 1f, "0.00");
            Slider(RapBattlePlugin.AudioOffsetMs, "Audio offset (ms)", -300f, 300f, "0");

            GUILayout.Label("MULTIPLAYER", bold);
            GUILayout.Label("Works with any multiplayer mod that uses a Steam lobby. Everyone with FUNKIN' IS FUEL in the level watches each rap battle live, and the whole level stops until it's over.", small);
            Toggle(RapBattlePlugin.Multiplayer, "Share and watch rap battles");
            Toggle(RapBattlePlugin.MultiplayerFriends, "Also with Steam friends in the same level (no lobby needed)");
            GUILayout.Label(Net.Status(), small);

            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Pose maker (" + RapBattlePlugin.PoseEditorKey.Value + ")"))
            {
                // openEditor must be set before Close, because Close reads it to decide between
                // relocking the cursor and opening the pose editor.
                openEditor = true;
                Close();
            }
            if (GUILayout.Button("Close (" + RapBattlePlugin.MicMenuKey.Value + ")")) Close();
            GUILayout.EndHorizontal();
        }

        private void KeyRow(ConfigEntry<KeyCode> entry, string text,
                            bool allowNone, string noneText)
        {
            GUILayout.BeginHorizontal();
            KeyButton(entry, text, allowNone, noneText, 130f);
            GUILayout.EndHorizontal();
        }

        private void KeyButton(ConfigEntry<KeyCode> entry, string text,
                               bool allowNone, string noneText, float labelWidth)
        {
            GUILayout.Label(text, GUILayout.Width(labelWidth));
            // The button shows the prompt while it is listening, otherwise the key's label. An
            // unbound key shows noneText, or "none" when noneText is null.
            string name = listening == entry
                ? "press a key..."
                : entry.Value != KeyCode.None
                    ? KeyInput.KeyLabel(entry.Value)
                    : noneText ?? "none";
            GUI.color = listening == entry ? new Color(1f, 0.85f, 0.3f) : Color.white;
            if (GUILayout.Button(name, GUILayout.Width(150f)))
            {
                listening = entry;
                listeningAllowsNone = allowNone;
                // Takes focus away from any text field, so the next key press is not typed into
                // it.
                GUIUtility.keyboardControl = 0;
            }
            GUI.color = Color.white;
        }

        // ---- key listening ---------------------------------------------------------

        internal ConfigEntry<KeyCode> listening;
        private bool listeningAllowsNone;

        /// <summary>
        /// Escape cancels. Backspace and Delete clear the binding to None only for entries that
        /// allow it (parry and dodge); for the others they just cancel. Mouse buttons 1–6 bind as
        /// Mouse0 plus the button number, so a right click (button 1) becomes Mouse1. A left click
        /// cancels instead of binding. Every outcome ends the listening and uses the event so no
        /// other control reacts to it.
        /// </summary>
        private void CaptureKey()
        {
            if (listening == null) return;
            Event e = Event.current;

            KeyCode pressed = KeyCode.None;
            bool closeListening = false;

            if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
            {
                if (e.keyCode == KeyCode.Escape) closeListening = true;
                else if (e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete)
                {
                    if (listeningAllowsNone) listening.Value = KeyCode.None;
                    closeListening = true;
                }
                else pressed = e.keyCode;
            }
            else if (e.type == EventType.MouseDown && e.button >= 1 && e.button <= 6)
            {
                pressed = (KeyCode)((int)KeyCode.Mouse0 + e.button);
            }
            else if (e.type == EventType.MouseDown && e.button == 0 && Time.unscaledTime > 0f)
            {
                closeListening = true;
            }

            if (pressed != KeyCode.None)
            {
                listening.Value = pressed;
                closeListening = true;
            }
            if (closeListening)
            {
                listening = null;
                e.Use();
            }
        }

        private void Choice(ConfigEntry<string> entry, string[] options, int perRow)
        {
            // A stored value that is not in the list shows as option 0, but it is only overwritten
            // when a different option is picked. A Difficulty of "insane" shows "easy"
            // highlighted, and clicking "easy" leaves "insane" in place.
            int current = Math.Max(0, Array.IndexOf(options, entry.Value));
            int next = GUILayout.SelectionGrid(current, options, perRow);
            if (next != current) entry.Value = options[next];
        }

        private void Toggle(ConfigEntry<bool> entry, string text)
        {
            bool now = GUILayout.Toggle(entry.Value, " " + text);
            // Assigns only on a real change, so the entry is not set again on every GUI event.
            if (now != entry.Value) entry.Value = now;
        }

        private void Slider(ConfigEntry<float> entry, string text, float min, float max, string format)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(text, GUILayout.Width(130f));
            float value = GUILayout.HorizontalSlider(entry.Value, min, max, GUILayout.Width(180f));
            GUILayout.Label(value.ToString(format), GUILayout.Width(50f));
            GUILayout.EndHorizontal();
            // The 0.0001 tolerance keeps float noise from the slider from assigning the entry on
            // every event.
            if (Mathf.Abs(value - entry.Value) > 0.0001f) entry.Value = value;
        }
    }
}
