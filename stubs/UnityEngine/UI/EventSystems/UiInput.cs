// Stand-in for the Unity engine: what the Input System UI module does with a frame's input. Keys pressed or released
// on the stand-in keyboard reach the UI as KeyDown/KeyUp events; the module's navigate, submit and cancel actions (and
// Tab) as navigation events, repeated while navigate is held.
using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace UnityEngine.EventSystems
{
    internal static class UiInput
    {
        static int s_LastFrame = -1;
        static NavigationMoveEvent.Direction s_Held;
        static float s_NextRepeat;

        public static void Forward(InputSystemUIInputModule module)
        {
            if (s_LastFrame == Time.frameCount) return;
            s_LastFrame = Time.frameCount;
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            var modifiers = EventModifiers.None;
            if (keyboard.shiftKey.isPressed) modifiers |= EventModifiers.Shift;
            if (keyboard.ctrlKey.isPressed) modifiers |= EventModifiers.Control;
            if (keyboard.altKey.isPressed) modifiers |= EventModifiers.Alt;
            foreach (var key in keyboard.allKeys)
            {
                bool down = key.wasPressedThisFrame, up = key.wasReleasedThisFrame;
                if (!down && !up) continue;
                var code = ToKeyCode(key.keyCode);
                if (code == KeyCode.None) continue;
                UiHost.SendKey(code, down, down ? ToChar(key.keyCode, (modifiers & EventModifiers.Shift) != 0) : '\0', modifiers, navigate: false);
                if (down && code == KeyCode.Tab)
                    UiHost.Navigate((modifiers & EventModifiers.Shift) != 0 ? NavigationMoveEvent.Direction.Previous : NavigationMoveEvent.Direction.Next, modifiers);
            }

            var move = module.move?.action;
            var direction = NavigationMoveEvent.Direction.None;
            if (move != null && move.enabled)
            {
                var v = move.ReadValue<Vector2>();
                if (v.sqrMagnitude > 0.25f)
                    direction = Math.Abs(v.x) > Math.Abs(v.y)
                        ? (v.x > 0 ? NavigationMoveEvent.Direction.Right : NavigationMoveEvent.Direction.Left)
                        : (v.y > 0 ? NavigationMoveEvent.Direction.Up : NavigationMoveEvent.Direction.Down);
            }
            if (direction == NavigationMoveEvent.Direction.None) s_Held = direction;
            else if (direction != s_Held)
            {
                s_Held = direction;
                s_NextRepeat = Time.unscaledTime + module.moveRepeatDelay;
                UiHost.Navigate(direction, modifiers);
            }
            else if (Time.unscaledTime >= s_NextRepeat)
            {
                s_NextRepeat = Time.unscaledTime + module.moveRepeatRate;
                UiHost.Navigate(direction, modifiers);
            }
            if (module.submit?.action is InputAction submit && submit.WasPressedThisFrame()) UiHost.Submit();
            if (module.cancel?.action is InputAction cancel && cancel.WasPressedThisFrame()) UiHost.Cancel();
        }

        static KeyCode ToKeyCode(Key key)
        {
            switch (key)
            {
                case Key.Enter: return KeyCode.Return;
                case Key.NumpadEnter: return KeyCode.KeypadEnter;
                case Key.Backquote: return KeyCode.BackQuote;
            }
            var name = key.ToString();
            if (name.StartsWith("Digit")) name = "Alpha" + name.Substring(5);
            else if (name.StartsWith("Numpad")) name = "Keypad" + name.Substring(6);
            return Enum.TryParse<KeyCode>(name, out var code) ? code : KeyCode.None;
        }

        /// <summary>
        /// Characters come from the key name here: only letters, digits and space, and shift never
        /// changes a digit. The Input System takes typed characters from the keyboard's text input
        /// instead.
        /// </summary>
        static char ToChar(Key key, bool shift)
        {
            var name = key.ToString();
            if (name.Length == 1 && char.IsLetter(name[0])) return shift ? name[0] : char.ToLowerInvariant(name[0]);
            if (name.StartsWith("Digit")) return name[5];
            return key == Key.Space ? ' ' : '\0';
        }
    }
}
