// Stand-in for Unity's input (UnityEngine.KeyCode, Input, Cursor) and the Input System package
// (UnityEngine.InputSystem: Keyboard, Mouse, Key, ButtonControl). Key and button state is held here.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        // Keys the Input System has no control for are held here.
        static readonly Dictionary<KeyCode, ButtonControl> legacy = new Dictionary<KeyCode, ButtonControl>();
        public static bool GetKey(KeyCode key) => Button(key).isPressed || GetKeyDown(key);
        public static bool GetKeyDown(KeyCode key) => Button(key).wasPressedThisFrame;

        // The button behind a key or mouse button.
        internal static ButtonControl Button(KeyCode code)
        {
            ButtonControl c = Control(code);
            if (c == null && !legacy.TryGetValue(code, out c)) legacy[code] = c = new ButtonControl();
            return c;
        }

        // The Input System key for a KeyCode, by name as Unity names them.
        internal static Key ToKey(KeyCode code)
        {
            string n = code.ToString();
            if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9) n = "Digit" + (code - KeyCode.Alpha0);
            else n = n.Replace("Keypad", "Numpad").Replace("Control", "Ctrl").Replace("Command", "Meta")
                .Replace("Return", "Enter").Replace("BackQuote", "Backquote").Replace("Numlock", "NumLock");
            return Enum.TryParse(n, true, out Key k) ? k : Key.None;
        }

        internal static ButtonControl Control(KeyCode code)
        {
            Mouse m = Mouse.current;
            switch (code)
            {
                case KeyCode.Mouse0: return m.leftButton;
                case KeyCode.Mouse1: return m.rightButton;
                case KeyCode.Mouse2: return m.middleButton;
                case KeyCode.Mouse3: return m.backButton;
                case KeyCode.Mouse4: return m.forwardButton;
            }
            Key key = ToKey(code);
            return key == Key.None ? null : Keyboard.current[key];
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket,
        RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus,
        NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6,
        Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class InputControl<T> where T : struct
    {
        internal T value;
        public T ReadValue() => value;
    }

    public class Keyboard
    {
        /// <summary>
        /// Always a keyboard here; in Unity, Keyboard.current is null when no keyboard is
        /// connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None) throw new ArgumentException("Key.None has no control", nameof(key));
                if (!keys.TryGetValue(key, out KeyControl c)) keys[key] = c = new KeyControl();
                return c;
            }
        }
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public ButtonControl shiftKey => new AnyOf(this[Key.LeftShift], this[Key.RightShift]);
        public KeyControl sKey => this[Key.S];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];

        sealed class AnyOf : ButtonControl
        {
            readonly ButtonControl a, b;
            public AnyOf(ButtonControl a, ButtonControl b) { this.a = a; this.b = b; }
            public override bool isPressed => a.isPressed || b.isPressed;
            public override bool wasPressedThisFrame => a.wasPressedThisFrame || b.wasPressedThisFrame;
        }
    }

    public class Mouse
    {
        /// <summary>
        /// Always a mouse here; Unity's Mouse.current is null when no mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        public ButtonControl rightButton { get; } = new ButtonControl();
        public ButtonControl middleButton { get; } = new ButtonControl();
        public ButtonControl backButton { get; } = new ButtonControl();
        public ButtonControl forwardButton { get; } = new ButtonControl();
        public InputControl<Vector2> position { get; } = new InputControl<Vector2>();
        public InputControl<Vector2> delta { get; } = new InputControl<Vector2>();
        public InputControl<Vector2> scroll { get; } = new InputControl<Vector2>();
    }

    public class InputSettings
    {
        public enum UpdateMode { ProcessEventsInDynamicUpdate = 1, ProcessEventsInFixedUpdate, ProcessEventsManually }
        public UpdateMode updateMode { get; set; } = UpdateMode.ProcessEventsInDynamicUpdate;
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; } = new InputSettings();
    }

    public class InputAction
    {
        readonly string bindingDisplay;
        /// <summary>
        /// The argument is returned as the binding display string in this stub; Unity's first
        /// constructor parameter is the action's name, and its display string comes from its
        /// bindings.
        /// </summary>
        public InputAction(string bindingDisplay) { this.bindingDisplay = bindingDisplay; }
        public string GetBindingDisplayString() => bindingDisplay;
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        internal bool pressed;
        internal int pressedFrame = -1;
        public virtual bool isPressed => pressed;
        public virtual bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }

    public class KeyControl : ButtonControl { }
}
