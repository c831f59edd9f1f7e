// Stand-in for Unity's player loop (UnityEngine), and the host hooks that drive it: the one non-Unity class here.
// Each frame: time advances, playing audio advances in unscaled time, Start before a behaviour's first Update,
// Update, coroutines, LateUpdate, OnGUI (Layout, one pass per queued input, Repaint), then pending destroys.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Loop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly Queue<Event> queued = new Queue<Event>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Send(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = b.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + b.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        static List<MonoBehaviour> Live() => behaviours.Where(b => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy).ToList();

        internal static void Frame(float dt)
        {
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.frameCount++;
            foreach (AudioSource s in Object.FindObjectsOfType<AudioSource>()) s.Advance(dt);

            foreach (var b in Live()) if (!b.started && !b.destroyed) { b.started = true; Send(b, "Start"); }
            foreach (var b in Live()) if (!b.destroyed) Send(b, "Update");
            foreach (var b in Live())
                foreach (var c in b.routines.ToList())
                {
                    if (b.destroyed || !b.routines.Contains(c)) break;
                    if (c.Ready) c.Advance();
                    if (c.Done) b.routines.Remove(c);
                }
            foreach (var b in Live()) if (!b.destroyed) Send(b, "LateUpdate");

            Gui(new Event { type = EventType.Layout });
            while (queued.Count > 0)
            {
                Event e = queued.Dequeue();
                Gui(e);
                if (e.click != null && e.matches < e.nth) Console.WriteLine("[Host] nothing on screen to click: \"" + e.click + "\" " + e.nth);
                // Typing ends as if the player pressed Enter: the field lets the keyboard go.
                if (e.field >= 0) { GUIUtility.keyboardControl = 0; UnityEngine.GUI.focused = ""; }
            }
            UnityEngine.GUI.lines.Clear();
            Gui(new Event { type = EventType.Repaint });
            Host.ScreenText = string.Join("\n", UnityEngine.GUI.lines);

            var dying = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (var o in dying) o.Kill();
            Mouse().delta.value = Vector2.zero;
        }

        static void Gui(Event e)
        {
            e.screenPosition = new Vector2(Mouse().position.value.x, Screen.height - Mouse().position.value.y);
            Event.current = e;
            UnityEngine.GUI.fields = UnityEngine.GUI.sliders = 0;
            foreach (var b in Live()) if (!b.destroyed) Send(b, "OnGUI");
        }

        internal static InputSystem.Mouse Mouse() => InputSystem.Mouse.current;
    }

    public static class Host
    {
        // What the last frame's GUI drew, a line per label or control.
        public static string ScreenText { get; internal set; } = "";

        public static void Step(float dt) => Loop.Frame(dt);

        // A key or mouse button goes down: pressed this coming frame, and a KeyDown or MouseDown for the GUI.
        public static void Press(KeyCode code)
        {
            ButtonControl c = Input.Button(code);
            c.pressed = true;
            c.pressedFrame = Time.frameCount + 1;
            bool mouse = code >= KeyCode.Mouse0 && code <= KeyCode.Mouse6;
            Loop.queued.Enqueue(mouse ? new Event { type = EventType.MouseDown, button = code - KeyCode.Mouse0 }
                : new Event { type = EventType.KeyDown, keyCode = code });
        }

        public static void Release(KeyCode code)
        {
            Input.Button(code).pressed = false;
        }

        // Clicks the nth button, toggle or grid option showing this text.
        public static void Click(string text, int nth = 1) => Loop.queued.Enqueue(new Event { type = EventType.MouseUp, click = text.Trim(), nth = nth });

        // Types text into the nth text field (counted from 1 in drawing order).
        public static void Type(int field, string text) => Loop.queued.Enqueue(new Event { type = EventType.KeyUp, field = field, text = text });

        // Sets the nth slider (counted from 1 in drawing order).
        public static void Slide(int slider, float value) => Loop.queued.Enqueue(new Event { type = EventType.MouseUp, slider = slider, value = value });

        // Moves the mouse to x, y in pixels from the bottom left of the 1920x1080 screen.
        public static void MouseTo(float x, float y)
        {
            var m = InputSystem.Mouse.current;
            m.delta.value += new Vector2(x, y) - m.position.value;
            m.position.value = new Vector2(x, y);
        }

        // Unloads the level: its objects are destroyed (their OnDestroy sees the old scene unloaded), and a new one starts.
        public static void LoadLevel(string name)
        {
            Scene old = SceneManager.active;
            old.Unload();
            SceneManager.active = Scene.Make(name);
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null && g.scene.Same(old)).ToList()) go.Kill();
        }
    }
}
