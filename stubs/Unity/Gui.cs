// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUILayout, GUIStyle, Event). Nothing is drawn: each
// label, button, toggle, selection grid, text field and slider drawn in the Repaint pass is written down as a line of
// text for the host's screen dump. Buttons, toggles and grids report the host's queued click on their text, text
// fields return what the host typed and sliders the value it set. Layout, options, styles, skins, matrix, color and
// focus are held state.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public sealed class Event
    {
        /// <summary>
        /// Unity's Event.current is null outside an OnGUI pass. This stub starts it as a Layout
        /// event and keeps whichever event the loop set last, so code that reads it elsewhere still
        /// gets a value.
        /// </summary>
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public KeyCode keyCode { get; internal set; }
        public int button { get; internal set; }
        internal Vector2 screenPosition;
        // In the coordinates of the current GUI.matrix, as Unity gives it.
        public Vector2 mousePosition
        {
            get
            {
                Matrix4x4 m = GUI.matrix;
                return new Vector2((screenPosition.x - m.m03) / m.m00, (screenPosition.y - m.m13) / m.m11);
            }
        }
        public Vector2 delta { get; internal set; }
        public void Use() => type = EventType.Used;

        // What the host queued for one OnGUI pass besides the key or mouse event itself.
        internal string click; internal int nth, matches, field = -1, slider = -1; internal string text; internal float value;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// This copies only the font, size, font style, alignment, word wrap, rich text, clipping
        /// and the normal state's text color. Unity's copy constructor copies the whole style,
        /// including padding, margins and the other states.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly float value;
        internal GUILayoutOption(float value) { this.value = value; }
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        static string nextName = "";
        internal static string focused = "";
        internal static readonly List<string> lines = new List<string>();
        internal static int fields, sliders;

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void SetNextControlName(string name) => nextName = name;
        public static string GetNameOfFocusedControl() => GUIUtility.keyboardControl != 0 ? focused : "";

        // The name given to the next control, which it takes.
        internal static string TakeName() { string n = nextName; nextName = ""; return n; }
        public static void Label(Rect position, string text) => Show(text);
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        // One line of the screen dump, in the Repaint pass; a shadow drawn under its text counts once.
        internal static void Show(string text)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            if (lines.Count == 0 || lines[lines.Count - 1] != text) lines.Add(text);
        }

        internal static bool Clicked(string text)
        {
            Event e = Event.current;
            if (e.click == null || !enabled || text == null || text.Trim() != e.click) return false;
            return ++e.matches == e.nth;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) => new GUILayoutOption(w);
        public static GUILayoutOption Height(float h) => new GUILayoutOption(h);
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// This returns the position it is given, so the view never scrolls. Unity's version
        /// returns the position after any scroll input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Show(text);
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Show("[" + text + "]"); return GUI.Clicked(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(text, options);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Show((value ? "[x]" : "[ ]") + text);
            return GUI.Clicked(text) ? !value : value;
        }
        public static string TextField(string text, params GUILayoutOption[] options)
        {
            int n = ++GUI.fields;
            string name = GUI.TakeName();
            GUI.Show("{field " + n + ": " + text + "}");
            if (Event.current.field != n) return text;
            // The host typed here: the field has the keyboard for this event.
            GUIUtility.keyboardControl = n;
            GUI.focused = name;
            return Event.current.text;
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            int n = ++GUI.sliders;
            GUI.Show("{slider " + n + ": " + value.ToString("0.###", CultureInfo.InvariantCulture) + " of "
                + leftValue.ToString(CultureInfo.InvariantCulture) + ".." + rightValue.ToString(CultureInfo.InvariantCulture) + "}");
            return Event.current.slider == n ? Mathf.Clamp(Event.current.value, leftValue, rightValue) : value;
        }
        /// <summary>
        /// xCount is ignored and every option goes on one dump line. Unity lays the options out
        /// xCount to a row.
        /// </summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            GUI.Show(string.Join(" ", texts.Select((t, i) => i == selected ? "<*" + t + "*>" : "<" + t + ">")));
            for (int i = 0; i < texts.Length; i++) if (GUI.Clicked(texts[i])) return i;
            return selected;
        }
    }
}
