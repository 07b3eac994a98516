// Stand-in for Unity's Input System: what the host uses in place of real devices (InputHost), and the per-frame
// update that latches device state and runs the enabled actions (InputRuntime). The player loop calls
// InputRuntime.Update at the start of each frame, before scripts run.
using System.Globalization;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>Devices for a host program: keys, pointer, touch, and direct action values.</summary>
    public static class InputHost
    {
        /// <summary>Presses (or releases) a key; the change is seen from the next frame.</summary>
        public static void SetKey(Key key, bool pressed) => Keyboard.current?[key]?.SetPressed(pressed);
        public static void Press(Key key) => SetKey(key, true);
        public static void Release(Key key) => SetKey(key, false);
        public static void ReleaseAll()
        {
            if (Keyboard.current != null) foreach (var k in Keyboard.current.allKeys) k.SetPressed(false);
            if (Mouse.current != null) foreach (var b in new[] { Mouse.current.leftButton, Mouse.current.rightButton, Mouse.current.middleButton, Mouse.current.press }) b.SetPressed(false);
        }
        /// <summary>Key by its Input System name or control name: "W", "w", "leftShift", "Space", "1", "F3", "Escape"/"esc".</summary>
        public static bool TryParseKey(string name, out Key key)
        {
            key = Key.None;
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim();
            if (name.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase)) name = name.Substring(11);
            switch (name.ToLowerInvariant())
            {
                case "esc": key = Key.Escape; return true;
                case "return": key = Key.Enter; return true;
                case "shift": key = Key.LeftShift; return true;
                case "ctrl": case "control": key = Key.LeftCtrl; return true;
                case "alt": key = Key.LeftAlt; return true;
                case "up": key = Key.UpArrow; return true;
                case "down": key = Key.DownArrow; return true;
                case "left": key = Key.LeftArrow; return true;
                case "right": key = Key.RightArrow; return true;
                case "`": key = Key.Backquote; return true;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
            return Enum.TryParse(name, true, out key) && key != Key.None;
        }

        /// <summary>Moves the pointer to a screen position (pixels, origin bottom-left as in Unity).</summary>
        public static void SetPointer(Vector2 screenPosition)
        {
            var m = Mouse.current;
            if (m != null) { m.delta.Accumulate(screenPosition - m.position.Pending); m.position.Set(screenPosition); }
            var t = Touchscreen.current;
            if (t != null) { t.primaryTouch.position.Set(screenPosition); t.position.Set(screenPosition); }
        }
        /// <summary>Moves the pointer by a delta (the mouse delta of the next frame).</summary>
        public static void MovePointer(Vector2 delta)
        {
            var m = Mouse.current;
            if (m == null) return;
            m.delta.Accumulate(delta);
            m.position.Set(m.position.Pending + delta);
        }
        public static Vector2 PointerPosition => Mouse.current?.position.Pending ?? Vector2.zero;
        /// <summary>0 = left, 1 = right, 2 = middle.</summary>
        public static void SetMouseButton(int button, bool pressed)
        {
            var m = Mouse.current;
            if (m == null) return;
            (button switch { 1 => m.rightButton, 2 => m.middleButton, _ => m.leftButton }).SetPressed(pressed);
            m.press.SetPressed(m.leftButton.m_Pending >= 0.5f || m.rightButton.m_Pending >= 0.5f || m.middleButton.m_Pending >= 0.5f);
        }
        public static void Scroll(Vector2 delta) => Mouse.current?.scroll.Accumulate(delta);

        /// <summary>Adds or removes a touchscreen (Touchscreen.current is null without one).</summary>
        public static void EnableTouchscreen(bool enabled)
        {
            if (enabled && Touchscreen.current == null) InputSystem.AddDevice<Touchscreen>();
            else if (!enabled && Touchscreen.current != null) InputSystem.RemoveDevice(Touchscreen.current);
            Mouse.current?.MakeCurrent();
        }
        /// <summary>Puts finger 0 or 1 down (or lifts it) at a screen position; a down finger carries its touch id.</summary>
        public static void SetTouch(bool pressed, Vector2 position, int finger = 0)
        {
            var t = Touchscreen.current;
            if (t == null) return;
            var touch = t.touches[finger];
            touch.delta.Accumulate(position - touch.position.Pending);
            touch.position.Set(position);
            touch.press.SetPressed(pressed);
            if (pressed) touch.touchId.Set(finger + 1);
            if (finger == 0) { t.position.Set(position); t.press.SetPressed(pressed); }
        }

        static readonly Dictionary<string, object> s_ActionValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Holds an action at a value (float, Vector2 or bool), whatever its bindings read, in every copy of the
        /// asset: "Flight/Thrust" or just "Thrust". Phases and callbacks follow as for a bound control.</summary>
        public static void SetAction(string action, object value) => s_ActionValues[action] = value;
        public static void ClearAction(string action) => s_ActionValues.Remove(action);
        public static void ClearActions() => s_ActionValues.Clear();
        internal static bool TryGetActionValue(InputAction a, out object value)
        {
            value = null;
            if (s_ActionValues.Count == 0) return false;
            return (a.actionMap != null && s_ActionValues.TryGetValue(a.actionMap.name + "/" + a.name, out value)) || s_ActionValues.TryGetValue(a.name ?? "", out value);
        }
    }

    internal static class InputRuntime
    {
        static readonly List<InputAction> s_Enabled = new List<InputAction>();
        internal static void Register(InputAction a) { if (!s_Enabled.Contains(a)) s_Enabled.Add(a); }
        internal static void Unregister(InputAction a) => s_Enabled.Remove(a);

        internal static void Update()
        {
            InputSystem.Latch();
            foreach (var a in s_Enabled.ToArray())
            {
                if (!a.enabled) continue;
                try { Evaluate(a); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        // ---- reading bindings ----
        internal static InputControl Resolve(string path)
        {
            // Only the layouts Keyboard, Mouse, Pointer, Touchscreen and Pen resolve, each to its
            // current device, and only in the form <Layout>rest. A gamepad path, a wildcard or a
            // path without the angle brackets gives null, and the binding is skipped. The Input
            // System instead resolves such paths against every matching device.
            if (string.IsNullOrEmpty(path) || !path.StartsWith("<")) return null;
            int close = path.IndexOf('>');
            if (close < 0) return null;
            string layout = path.Substring(1, close - 1), rest = path.Substring(close + 1);
            InputDevice device = layout switch
            {
                "Keyboard" => Keyboard.current,
                "Mouse" => Mouse.current,
                "Pointer" => Pointer.current,
                "Touchscreen" => Touchscreen.current,
                "Pen" => Pen.current,
                _ => null,
            };
            return device?.TryGetChildControl(rest);
        }
        internal static IEnumerable<InputControl> Controls(InputAction a)
            => a.AllBindings().Where(b => !b.isComposite && b.InGroups(a.EffectiveMask)).Select(b => Resolve(b.effectivePath)).Where(c => c != null);

        static object Read(InputControl c) => c switch
        {
            Vector2Control v => v.ReadValue(),
            AxisControl x => x.ReadValue(),
            TouchControl t => t.press.ReadValue(),
            _ => c.ReadValueAsObject(),
        };
        static float Magnitude(object v) => v switch { float f => MathF.Abs(f), Vector2 v2 => v2.magnitude, bool b => b ? 1f : 0f, _ => 0f };

        static Dictionary<string, string> Params(string spec, out string head)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int open = spec.IndexOf('(');
            head = (open < 0 ? spec : spec.Substring(0, open)).Trim();
            if (open >= 0)
                foreach (var kv in spec.Substring(open + 1).TrimEnd(')').Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var pair = kv.Split('=');
                    if (pair.Length == 2) result[pair[0].Trim()] = pair[1].Trim();
                }
            return result;
        }
        static IEnumerable<string> SplitList(string list)
        {
            if (string.IsNullOrEmpty(list)) yield break;
            int depth = 0, start = 0;
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == '(') depth++;
                else if (list[i] == ')') depth--;
                else if (list[i] == ',' && depth == 0) { yield return list.Substring(start, i - start); start = i + 1; }
            }
            yield return list.Substring(start);
        }
        static float F(Dictionary<string, string> p, string key, float def)
            => p.TryGetValue(key, out var s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : def;
        static bool B(Dictionary<string, string> p, string key, bool def) => p.TryGetValue(key, out var s) ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : def;

        static object Process(object v, string processors)
        {
            foreach (var spec in SplitList(processors))
            {
                var p = Params(spec, out var head);
                // Only these six processors are applied. Any other name, such as a deadzone or
                // normalize processor, passes the value through unchanged here, while the Input
                // System applies it.
                switch (head.ToLowerInvariant())
                {
                    case "invert": v = v is float f ? -f : v is Vector2 iv ? -iv : v; break;
                    case "scale": v = v is float sf ? sf * F(p, "factor", 1f) : v; break;
                    case "scalevector2": v = v is Vector2 sv ? new Vector2(sv.x * F(p, "x", 1f), sv.y * F(p, "y", 1f)) : v; break;
                    case "invertvector2": v = v is Vector2 ivv ? new Vector2(B(p, "invertX", true) ? -ivv.x : ivv.x, B(p, "invertY", true) ? -ivv.y : ivv.y) : v; break;
                    case "clamp": v = v is float cf ? Mathf.Clamp(cf, F(p, "min", -1f), F(p, "max", 1f)) : v; break;
                    case "normalizevector2": v = v is Vector2 nv ? nv.normalized : v; break;
                }
            }
            return v;
        }

        static (object value, float magnitude, InputControl control) ReadBindings(InputAction a)
        {
            object best = null; float bestMag = 0f; InputControl bestControl = null;
            string mask = a.EffectiveMask;
            var list = a.AllBindings().ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                object value; InputControl control = null;
                if (b.isComposite)
                {
                    var parts = new List<InputBinding>();
                    while (i + 1 < list.Count && list[i + 1].isPartOfComposite) parts.Add(list[++i]);
                    value = Composite(b, parts.Where(x => x.InGroups(mask)).ToList(), out control);
                    if (value == null) continue;
                    value = Process(value, b.processors);
                }
                else if (b.isPartOfComposite || !b.InGroups(mask)) continue;
                else
                {
                    control = Resolve(b.effectivePath);
                    if (control == null) continue;
                    value = Process(Read(control), b.processors);
                }
                float mag = Magnitude(value);
                if (best == null || mag > bestMag) { best = value; bestMag = mag; bestControl = control; }
            }
            if (best != null) best = Process(best, a.processors);
            return (best, bestMag, bestControl);
        }

        static object Composite(InputBinding composite, List<InputBinding> parts, out InputControl control)
        {
            control = null;
            float Part(string partName, out InputControl c)
            {
                float m = 0f; c = null;
                foreach (var p in parts.Where(x => string.Equals(x.name, partName, StringComparison.OrdinalIgnoreCase)))
                {
                    var pc = Resolve(p.effectivePath);
                    if (pc == null) continue;
                    float v = Magnitude(Process(Read(pc), p.processors));
                    if (v > m || c == null) { m = v; c = pc; }
                }
                return m;
            }
            var prm = Params(composite.effectivePath ?? "", out var kind);
            // Only 1D axis, 2D vector and one- or two-modifier composites are evaluated. Any other
            // composite kind yields null, so ReadBindings skips the whole composite, where the
            // Input System would evaluate it.
            switch (kind.ToLowerInvariant())
            {
                case "1daxis":
                case "axis":
                {
                    float neg = Part("negative", out var cn), pos = Part("positive", out var cp);
                    control = pos >= neg ? cp : cn;
                    return F(prm, "maxValue", 1f) * pos + F(prm, "minValue", -1f) * neg;
                }
                case "2dvector":
                case "dpad":
                {
                    float up = Part("up", out var cu), down = Part("down", out var cd), left = Part("left", out var cl), right = Part("right", out var cr);
                    control = cu ?? cd ?? cl ?? cr;
                    var v = new Vector2(right - left, up - down);
                    int mode = (int)F(prm, "mode", 0f);
                    return mode == 0 && v.sqrMagnitude > 1f ? v.normalized : v;
                }
                case "buttonwithonemodifier":
                case "onemodifier":
                {
                    float mod = Part("modifier", out _);
                    float val = Part("button", out control);
                    if (control == null) val = Part("binding", out control);
                    return mod >= 0.5f ? val : 0f;
                }
                case "buttonwithtwomodifiers":
                case "twomodifiers":
                {
                    float m1 = Part("modifier1", out _), m2 = Part("modifier2", out _);
                    float val = Part("button", out control);
                    if (control == null) val = Part("binding", out control);
                    return m1 >= 0.5f && m2 >= 0.5f ? val : 0f;
                }
            }
            return null;
        }

        // ---- phases ----
        static void Evaluate(InputAction a)
        {
            a.m_PerformedThisFrame = false;
            object value; float magnitude; InputControl control;
            if (InputHost.TryGetActionValue(a, out var forced))
            {
                value = forced is bool fb ? (fb ? 1f : 0f) : forced is double d ? (float)d : forced is int n ? (float)n : forced;
                magnitude = Magnitude(value); control = null;
            }
            else (value, magnitude, control) = ReadBindings(a);

            bool wasPressed = a.m_Magnitude >= 0.5f, isPressed = magnitude >= 0.5f;
            bool wasActuated = a.m_Actuated;
            bool actuated = a.type == InputActionType.Button ? isPressed : magnitude > 0f;
            object oldValue = a.m_Value;
            a.m_PressedThisFrame = isPressed && !wasPressed;
            a.m_ReleasedThisFrame = !isPressed && wasPressed;
            a.m_Value = value; a.m_Magnitude = magnitude; a.m_Actuated = actuated;
            if (control != null) a.m_ActiveControl = control;

            // Only the first interaction is used: the action's own, or failing that the first one
            // found on its bindings. Only hold and tap act as interactions. Press, slow tap,
            // multi-tap and others fall through to the default phase logic below, unlike the Input
            // System, which supports those interactions.
            var interaction = FirstInteraction(a, out var prm);
            double now = Time.realtimeSinceStartupAsDouble;
            switch (interaction)
            {
                case "hold":
                {
                    float duration = F(prm, "duration", 0.4f);
                    if (isPressed && !wasPressed) { a.m_StartTime = now; a.Raise(InputActionPhase.Started); }
                    if (isPressed && a.phase == InputActionPhase.Started && now - a.m_StartTime >= duration) a.Raise(InputActionPhase.Performed);
                    if (!isPressed && wasPressed) { a.Raise(InputActionPhase.Canceled); a.phase = InputActionPhase.Waiting; }
                    return;
                }
                case "tap":
                {
                    float duration = F(prm, "duration", 0.2f);
                    if (isPressed && !wasPressed) { a.m_StartTime = now; a.Raise(InputActionPhase.Started); }
                    if (isPressed && a.phase == InputActionPhase.Started && now - a.m_StartTime > duration) { a.Raise(InputActionPhase.Canceled); a.phase = InputActionPhase.Waiting; }
                    if (!isPressed && wasPressed && a.phase == InputActionPhase.Started) { a.Raise(InputActionPhase.Performed); a.phase = InputActionPhase.Waiting; }
                    return;
                }
            }
            if (a.type == InputActionType.PassThrough)
            {
                if (!Equals(oldValue, value) && (actuated || wasActuated)) a.Raise(InputActionPhase.Performed);
                return;
            }
            if (actuated && !wasActuated)
            {
                a.m_StartTime = now;
                a.Raise(InputActionPhase.Started);
                a.Raise(InputActionPhase.Performed);
            }
            else if (actuated && a.type == InputActionType.Value && !Equals(oldValue, value)) a.Raise(InputActionPhase.Performed);
            else if (!actuated && wasActuated)
            {
                a.Raise(InputActionPhase.Canceled);
                a.phase = InputActionPhase.Waiting;
            }
        }
        static string FirstInteraction(InputAction a, out Dictionary<string, string> prm)
        {
            string spec = !string.IsNullOrEmpty(a.interactions) ? a.interactions
                : a.AllBindings().Select(b => b.interactions).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
            prm = Params(SplitList(spec).FirstOrDefault() ?? "", out var head);
            return head.ToLowerInvariant();
        }

        /// <summary>
        /// Unlike the Input System, which throws when a value is read as a type it does not hold,
        /// this converts. A Vector2 (3, 4) read as float gives its magnitude 5, and a float f read
        /// as Vector2 gives (f, 0). Any other mismatch gives zero or false.
        /// </summary>
        internal static T Convert<T>(object value) where T : struct
        {
            if (value is T t) return t;
            object r = default(T);
            if (typeof(T) == typeof(float)) r = value switch { Vector2 v => v.magnitude, bool b => b ? 1f : 0f, int i => (float)i, double d => (float)d, _ => 0f };
            else if (typeof(T) == typeof(Vector2)) r = value switch { float f => new Vector2(f, 0f), _ => Vector2.zero };
            else if (typeof(T) == typeof(bool)) r = Magnitude(value) >= 0.5f;
            else if (typeof(T) == typeof(int)) r = (int)(value is float f2 ? f2 : 0f);
            else if (typeof(T) == typeof(double)) r = (double)(value is float f3 ? f3 : 0f);
            return (T)r;
        }
    }
}
