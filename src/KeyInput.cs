/*
 * Answers whether a Unity KeyCode went down this frame or is being held, preferring an Input
 * System button control and dropping to the legacy Input class only when no control can be found.
 * Control resolves mouse codes straight to Mouse.current buttons and sends every other code
 * through Map, which rewrites the KeyCode name into a Key name and caches the outcome per code.
 * The combat helpers and the name helpers each make the same choice: the plugin's configured key
 * when one is set, otherwise the game's Punch or Dodge action from InputManager, with a fixed key
 * as the last resort.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace RapBattle
{
    // Reads rebindable keys through Unity's new Input System (Keyboard.current /
    // Mouse.current), falling back to the legacy input manager for keys it can't map.
    internal static class KeyInput
    {
        /// <summary>
        /// Set the first time the legacy Input class throws InvalidOperationException, as Unity
        /// does when legacy input handling is disabled; it is never cleared, so every later Legacy
        /// call returns false without touching Input.
        /// </summary>
        private static bool legacyBroken;

        /// <summary>
        /// Holds Map's answer for each KeyCode, including Key.None for names that failed to parse,
        /// so the string building and Enum.Parse run at most once per code.
        /// </summary>
        private static readonly Dictionary<KeyCode, Key> cache = new Dictionary<KeyCode, Key>();

        /// <summary>
        /// True only on the frame the button went down; a null control means the code has no Input
        /// System equivalent, so the legacy GetKeyDown answers instead.
        /// </summary>
        internal static bool Pressed(KeyCode code)
        {
            ButtonControl c = Control(code);
            if (c != null)
            {
                return c.wasPressedThisFrame;
            }
            return Legacy(code, true);
        }

        /// <summary>
        /// Like Pressed but true on every frame the button is down, using GetKey on the legacy
        /// path.
        /// </summary>
        internal static bool Held(KeyCode code)
        {
            ButtonControl c = Control(code);
            if (c != null)
            {
                return c.isPressed;
            }
            return Legacy(code, false);
        }

        /// <summary>
        /// `down` picks GetKeyDown (edge) over GetKey (level); KeyCode.None is rejected before
        /// Input is queried.
        /// </summary>
        private static bool Legacy(KeyCode code, bool down)
        {
            if (legacyBroken || code == KeyCode.None)
            {
                return false;
            }
            try
            {
                return down ? Input.GetKeyDown(code) : Input.GetKey(code);
            }
            catch (InvalidOperationException)
            {
                // Latch the failure so later frames skip the throwing call.
                legacyBroken = true;
                return false;
            }
        }

        /// <summary>
        /// Returns null when the device is missing, the code has no Key counterpart or the keyboard
        /// rejects the key; callers treat null as "ask the legacy manager".
        /// </summary>
        private static ButtonControl Control(KeyCode code)
        {
            switch (code)
            {
                // Mouse codes are handled before the keyboard lookup; Mouse3 and Mouse4 become the
                // back and forward side buttons.
                case KeyCode.Mouse0: return Mouse.current == null ? null : Mouse.current.leftButton;
                case KeyCode.Mouse1: return Mouse.current == null ? null : Mouse.current.rightButton;
                case KeyCode.Mouse2: return Mouse.current == null ? null : Mouse.current.middleButton;
                case KeyCode.Mouse3: return Mouse.current == null ? null : Mouse.current.backButton;
                case KeyCode.Mouse4: return Mouse.current == null ? null : Mouse.current.forwardButton;
            }
            Keyboard kb = Keyboard.current;
            if (kb == null)
            {
                return null;
            }
            Key key = Map(code);
            if (key == Key.None)
            {
                return null;
            }
            try
            {
                // The keyboard indexer throws ArgumentException for a key it can't look up; that
                // becomes null, which sends the caller down the legacy path.
                return kb[key];
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a Key name from the KeyCode and parses it case-insensitively, e.g. Alpha3 becomes
        /// "Digit3" (Key.Digit3), Keypad7 becomes "Numpad7", Return becomes "Enter", and Space
        /// keeps "Space"; a name the Key enum lacks yields Key.None, which is cached like any other
        /// result.
        /// </summary>
        private static Key Map(KeyCode code)
        {
            Key cached;
            if (cache.TryGetValue(code, out cached))
            {
                return cached;
            }
            Key key = Key.None;
            string n = code.ToString();
            if (code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9)
            {
                // Relies on Alpha0..Alpha9 being consecutive values, so the subtraction gives the
                // digit 0 to 9; the keypad branch below does the same.
                n = "Digit" + (code - KeyCode.Alpha0);
            }
            else if (code >= KeyCode.Keypad0 && code <= KeyCode.Keypad9)
            {
                n = "Numpad" + (code - KeyCode.Keypad0);
            }
            else
            {
                switch (code)
                {
                    case KeyCode.Return: n = "Enter"; break;
                    case KeyCode.KeypadEnter: n = "NumpadEnter"; break;
                    case KeyCode.LeftControl: n = "LeftCtrl"; break;
                    case KeyCode.RightControl: n = "RightCtrl"; break;
                    case KeyCode.LeftCommand: n = "LeftMeta"; break;
                    case KeyCode.RightCommand: n = "RightMeta"; break;
                    case KeyCode.BackQuote: n = "Backquote"; break;
                    case KeyCode.Quote: n = "Quote"; break;
                    case KeyCode.KeypadPeriod: n = "NumpadPeriod"; break;
                    case KeyCode.KeypadPlus: n = "NumpadPlus"; break;
                    case KeyCode.KeypadMinus: n = "NumpadMinus"; break;
                    case KeyCode.KeypadMultiply: n = "NumpadMultiply"; break;
                    case KeyCode.KeypadDivide: n = "NumpadDivide"; break;
                }
            }
            try
            {
                key = (Key)Enum.Parse(typeof(Key), n, true);
            }
            catch (ArgumentException)
            {
                key = Key.None;
            }
            cache[code] = key;
            return key;
        }

        // The two always-on combat actions: the plugin's explicit key if one is set,
        // else the game's own Punch / Dodge actions.
        internal static bool PunchPressed()
        {
            // A configured ParryKey overrides the game's Punch action entirely.
            KeyCode k = RapBattlePlugin.ParryKey.Value;
            if (k != KeyCode.None)
            {
                return Pressed(k);
            }
            try
            {
                InputManager im = MonoSingleton<InputManager>.Instance;
                // A missing manager or input source yields false here, not the F fallback; only a
                // thrown exception reaches the catch.
                return im != null && im.InputSource != null && im.InputSource.Punch.WasPerformedThisFrame;
            }
            catch (Exception)
            {
                // F is also the label PunchName shows when no binding name can be read.
                return Pressed(KeyCode.F);
            }
        }

        internal static bool DodgePressed()
        {
            KeyCode k = RapBattlePlugin.DodgeKey.Value;
            if (k != KeyCode.None)
            {
                return Pressed(k);
            }
            try
            {
                InputManager im = MonoSingleton<InputManager>.Instance;
                // Same shape as PunchPressed, against the game's Dodge action.
                return im != null && im.InputSource != null && im.InputSource.Dodge.WasPerformedThisFrame;
            }
            catch (Exception)
            {
                // Left shift pairs with the "SHIFT" label DodgeName falls back to.
                return Pressed(KeyCode.LeftShift);
            }
        }

        // Display names for the HUD / settings: the explicit key if set, otherwise the
        // game's own binding for the action.
        internal static string PunchName()
        {
            KeyCode k = RapBattlePlugin.ParryKey.Value;
            // With no configured key, shows the game's current Punch binding, or "F" when it can't
            // be read.
            return k == KeyCode.None ? BindingName(true, "F") : KeyLabel(k);
        }

        internal static string DodgeName()
        {
            KeyCode k = RapBattlePlugin.DodgeKey.Value;
            return k == KeyCode.None ? BindingName(false, "SHIFT") : KeyLabel(k);
        }

        /// <summary>
        /// Mouse and modifier codes get fixed labels; any other code is its enum name upper-cased
        /// with a leading "Alpha" removed, e.g. Alpha5 gives "5" and KeypadEnter gives
        /// "KEYPADENTER".
        /// </summary>
        internal static string KeyLabel(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.Mouse0: return "LEFT CLICK";
                case KeyCode.Mouse1: return "RIGHT CLICK";
                case KeyCode.Mouse2: return "MIDDLE CLICK";
                case KeyCode.Mouse3: return "MOUSE 4";
                case KeyCode.Mouse4: return "MOUSE 5";
                case KeyCode.LeftShift: return "LEFT SHIFT";
                case KeyCode.RightShift: return "RIGHT SHIFT";
                case KeyCode.LeftControl: return "LEFT CTRL";
                case KeyCode.RightControl: return "RIGHT CTRL";
                case KeyCode.Space: return "SPACE";
                default:
                {
                    string s = k.ToString();
                    if (s.StartsWith("Alpha"))
                    {
                        s = s.Substring(5);
                    }
                    return s.ToUpperInvariant();
                }
            }
        }

        // The "Punch" / "Dodge" binding as the game shows it (follows the user's
        // rebinding); falls back when the manager isn't available yet.
        private static string BindingName(bool punch, string fallback)
        {
            // Any exception while reaching the manager or its action, and an empty display string,
            // both end at `fallback`.
            try
            {
                InputManager im = MonoSingleton<InputManager>.Instance;
                InputActionState state = punch ? im.InputSource.Punch : im.InputSource.Dodge;
                string s = state.Action.GetBindingDisplayString();
                if (!string.IsNullOrEmpty(s))
                {
                    return s.ToUpperInvariant();
                }
            }
            catch (Exception)
            {
            }
            return fallback;
        }
    }
}
