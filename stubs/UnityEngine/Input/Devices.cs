// Stand-in for Unity's Input System (UnityEngine.InputSystem): devices and controls whose state the host sets through
// InputHost; the state a frame sees is latched at the start of the frame, so wasPressedThisFrame compares with the
// previous frame as in Unity.
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        Backquote,
        Quote,
        Semicolon,
        Comma,
        Period,
        Slash,
        Backslash,
        LeftBracket,
        RightBracket,
        Minus,
        Equals,
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
        K,
        L,
        M,
        N,
        O,
        P,
        Q,
        R,
        S,
        T,
        U,
        V,
        W,
        X,
        Y,
        Z,
        Digit1,
        Digit2,
        Digit3,
        Digit4,
        Digit5,
        Digit6,
        Digit7,
        Digit8,
        Digit9,
        Digit0,
        LeftShift,
        RightShift,
        LeftAlt,
        RightAlt,
        LeftCtrl,
        RightCtrl,
        LeftMeta,
        RightMeta,
        ContextMenu,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
        Backspace,
        PageDown,
        PageUp,
        Home,
        End,
        Insert,
        Delete,
        CapsLock,
        NumLock,
        PrintScreen,
        ScrollLock,
        Pause,
        NumpadEnter,
        NumpadDivide,
        NumpadMultiply,
        NumpadPlus,
        NumpadMinus,
        NumpadPeriod,
        NumpadEquals,
        Numpad0,
        Numpad1,
        Numpad2,
        Numpad3,
        Numpad4,
        Numpad5,
        Numpad6,
        Numpad7,
        Numpad8,
        Numpad9,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12
    }

    public abstract class InputControl
    {
        readonly Dictionary<string, InputControl> m_Children = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        /// <summary>
        /// In this stub the short display name is always the same as the display name; Unity keeps
        /// a separate short name, which can be null when the layout gives none.
        /// </summary>
        public string shortDisplayName => displayName;
        public InputControl parent { get; internal set; }
        public InputDevice device { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public string layout => GetType().Name.Replace("Control", "");
        public IEnumerable<InputControl> children => m_Children.Values;
        public abstract object ReadValueAsObject();
        /// <summary>Magnitude used to pick between controls bound to one action.</summary>
        public virtual float EvaluateMagnitude() => 0f;
        public bool IsPressed(float buttonPressPoint = 0.5f) => EvaluateMagnitude() >= buttonPressPoint;

        internal T Add<T>(string childName, T control, string display = null) where T : InputControl
        {
            control.name = childName; control.parent = this; control.device = device ?? this as InputDevice;
            control.displayName = display ?? InputControlPath.Pretty(childName, false);
            m_Children[childName] = control;
            return control;
        }
        public InputControl this[string path] => TryGetChildControl(path) ?? throw new KeyNotFoundException(path);
        public InputControl TryGetChildControl(string path)
        {
            InputControl cur = this;
            foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
                if (cur == null || !cur.m_Children.TryGetValue(part, out cur)) return null;
            return cur;
        }
        internal virtual void Latch() { foreach (var c in m_Children.Values) c.Latch(); }
        public override string ToString() => $"{layout}:{path}";
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public TValue value => ReadValue();
        public virtual TValue ReadDefaultValue() => default;
        public TValue ReadValueFromPreviousFrame() => ReadPrevious();
        internal virtual TValue ReadPrevious() => ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    public abstract class InputDevice : InputControl
    {
        static int s_NextId = 1;
        public int deviceId { get; } = s_NextId++;
        public bool added { get; internal set; } = true;
        public bool enabled { get; internal set; } = true;
        public bool wasUpdatedThisFrame { get; internal set; }
        public double lastUpdateTime { get; internal set; }
        public virtual void MakeCurrent() { }
        public override object ReadValueAsObject() => null;
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; internal set; }
        readonly KeyControl[] m_Keys = new KeyControl[Enum.GetValues(typeof(Key)).Length];
        public Keyboard()
        {
            name = "Keyboard"; displayName = "Keyboard";
            foreach (Key k in Enum.GetValues(typeof(Key)))
                if (k != Key.None) m_Keys[(int)k] = Add(KeyControlName(k), new KeyControl { keyCode = k }, InputControlPath.KeyDisplay(k));
            anyKey = Add("anyKey", new AnyKeyControl(this), "Any Key");
        }
        internal static string KeyControlName(Key k)
        {
            string s = k.ToString();
            if (s.StartsWith("Digit")) return s.Substring(5);
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }
        public KeyControl this[Key key] => m_Keys[(int)key];
        public IEnumerable<KeyControl> allKeys => m_Keys.Where(k => k != null);
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey => leftShiftKey.isPressed ? leftShiftKey : rightShiftKey;
        public ButtonControl ctrlKey => leftCtrlKey.isPressed ? leftCtrlKey : rightCtrlKey;
        public ButtonControl altKey => leftAltKey.isPressed ? leftAltKey : rightAltKey;
        public override void MakeCurrent() => current = this;
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl semicolonKey => this[Key.Semicolon];
        public KeyControl commaKey => this[Key.Comma];
        public KeyControl periodKey => this[Key.Period];
        public KeyControl slashKey => this[Key.Slash];
        public KeyControl backslashKey => this[Key.Backslash];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl minusKey => this[Key.Minus];
        public KeyControl equalsKey => this[Key.Equals];
        public KeyControl aKey => this[Key.A];
        public KeyControl bKey => this[Key.B];
        public KeyControl cKey => this[Key.C];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl lKey => this[Key.L];
        public KeyControl mKey => this[Key.M];
        public KeyControl nKey => this[Key.N];
        public KeyControl oKey => this[Key.O];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl uKey => this[Key.U];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl contextMenuKey => this[Key.ContextMenu];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl pageDownKey => this[Key.PageDown];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl homeKey => this[Key.Home];
        public KeyControl endKey => this[Key.End];
        public KeyControl insertKey => this[Key.Insert];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl capsLockKey => this[Key.CapsLock];
        public KeyControl numLockKey => this[Key.NumLock];
        public KeyControl printScreenKey => this[Key.PrintScreen];
        public KeyControl scrollLockKey => this[Key.ScrollLock];
        public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl numpadDivideKey => this[Key.NumpadDivide];
        public KeyControl numpadMultiplyKey => this[Key.NumpadMultiply];
        public KeyControl numpadPlusKey => this[Key.NumpadPlus];
        public KeyControl numpadMinusKey => this[Key.NumpadMinus];
        public KeyControl numpadPeriodKey => this[Key.NumpadPeriod];
        public KeyControl numpadEqualsKey => this[Key.NumpadEquals];
        public KeyControl numpad0Key => this[Key.Numpad0];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
        public KeyControl f12Key => this[Key.F12];
    }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; }
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public ButtonControl press { get; }
        protected Pointer()
        {
            position = Add("position", new Vector2Control());
            delta = Add("delta", new DeltaControl { resetEachFrame = true });
            press = Add("press", new ButtonControl());
        }
        public override void MakeCurrent() => current = this;
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; internal set; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl forwardButton { get; }
        public ButtonControl backButton { get; }
        public DeltaControl scroll { get; }
        public Mouse()
        {
            name = "Mouse"; displayName = "Mouse";
            leftButton = Add("leftButton", new ButtonControl(), "Left Button");
            rightButton = Add("rightButton", new ButtonControl(), "Right Button");
            middleButton = Add("middleButton", new ButtonControl(), "Middle Button");
            forwardButton = Add("forwardButton", new ButtonControl(), "Forward");
            backButton = Add("backButton", new ButtonControl(), "Back");
            scroll = Add("scroll", new DeltaControl { resetEachFrame = true }, "Scroll");
        }
        public override void MakeCurrent() { current = this; Pointer.current = this; }
        public void WarpCursorPosition(Vector2 position) => this.position.Set(position);
    }

    public class Pen : Pointer
    {
        public static new Pen current { get; internal set; }
        public ButtonControl tip { get; }
        public Pen() { name = "Pen"; displayName = "Pen"; tip = Add("tip", new ButtonControl(), "Tip"); }
        public override void MakeCurrent() { current = this; Pointer.current = this; }
    }

    public class Touchscreen : Pointer
    {
        public static new Touchscreen current { get; internal set; }
        public TouchControl primaryTouch { get; }
        public IReadOnlyList<TouchControl> touches { get; }
        public Touchscreen()
        {
            name = "Touchscreen"; displayName = "Touchscreen";
            // Two fingers; the first one's slot is the primary touch (and the pointer's position and press).
            primaryTouch = Add("primaryTouch", new TouchControl(), "Primary Touch");
            // This stub has only two touch slots, so a third finger has nowhere to go; Unity's
            // Touchscreen has ten touch controls in its touches list.
            touches = new[] { primaryTouch, Add("touch1", new TouchControl(), "Touch #1") };
        }
        public override void MakeCurrent() { current = this; Pointer.current = this; }
    }

    public static class InputSystem
    {
        static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        public static IReadOnlyList<InputDevice> devices => s_Devices;
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;
        public static T AddDevice<T>() where T : InputDevice, new()
        {
            var d = new T();
            s_Devices.Add(d);
            d.MakeCurrent();
            onDeviceChange?.Invoke(d, InputDeviceChange.Added);
            return d;
        }
        public static void RemoveDevice(InputDevice device)
        {
            if (!s_Devices.Remove(device)) return;
            device.added = false;
            if (Keyboard.current == device) Keyboard.current = null;
            if (Mouse.current == device) Mouse.current = null;
            if (Touchscreen.current == device) Touchscreen.current = null;
            if (Pen.current == device) Pen.current = null;
            if (Pointer.current == device) Pointer.current = (Pointer)Mouse.current ?? Touchscreen.current;
            onDeviceChange?.Invoke(device, InputDeviceChange.Removed);
        }
        public static InputDevice GetDevice(string layout) => s_Devices.FirstOrDefault(d => d.name == layout || d.GetType().Name == layout);
        /// <summary>
        /// Update is an empty body here. In Unity it processes the queued input events and advances
        /// device state. In this stub, state moves forward only through the internal Latch, so
        /// calling Update changes nothing that wasPressedThisFrame or ReadValue sees.
        /// </summary>
        public static void Update() { }
        /// <summary>
        /// Unity adds the devices that the platform reports. This stub instead always starts with
        /// one Keyboard and one Mouse, added in that order, so Keyboard.current, Mouse.current and
        /// Pointer.current are set before any other code runs.
        /// </summary>
        static InputSystem()
        {
            AddDevice<Keyboard>();
            AddDevice<Mouse>();
        }
        internal static void Latch() { foreach (var d in s_Devices.ToArray()) d.Latch(); }
    }
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        internal float m_Pending, m_Current, m_Previous;
        internal void Set(float v) => m_Pending = v;
        public override float ReadValue() => m_Current;
        internal override float ReadPrevious() => m_Previous;
        public override float EvaluateMagnitude() => MathF.Abs(m_Current);
        internal override void Latch() { m_Previous = m_Current; m_Current = m_Pending; base.Latch(); }
    }

    public class ButtonControl : AxisControl
    {
        public float pressPoint { get; set; } = -1f;
        float Point => pressPoint > 0 ? pressPoint : 0.5f;
        public bool isPressed => m_Current >= Point;
        public bool wasPressedThisFrame => m_Current >= Point && m_Previous < Point;
        public bool wasReleasedThisFrame => m_Current < Point && m_Previous >= Point;
        internal void SetPressed(bool pressed) => Set(pressed ? 1f : 0f);
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
        /// <summary>
        /// Here the scan code is just the Key enum value. In Unity it is the platform's own scan
        /// code for the physical key, which has no fixed relation to the enum.
        /// </summary>
        public int scanCode => (int)keyCode;
    }

    /// <summary>Pressed while any key is.</summary>
    public class AnyKeyControl : ButtonControl
    {
        readonly Keyboard m_Keyboard;
        internal AnyKeyControl(Keyboard keyboard) => m_Keyboard = keyboard;
        internal override void Latch()
        {
            m_Pending = m_Keyboard.allKeys.Any(k => k.m_Pending >= 0.5f) ? 1f : 0f;
            base.Latch();
        }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }
        public Vector2Control() { x = Add("x", new AxisControl(), "X"); y = Add("y", new AxisControl(), "Y"); }
        internal void Set(Vector2 v) { x.Set(v.x); y.Set(v.y); }
        internal Vector2 Pending => new Vector2(x.m_Pending, y.m_Pending);
        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        internal override Vector2 ReadPrevious() => new Vector2(x.m_Previous, y.m_Previous);
        public override float EvaluateMagnitude() => ReadValue().magnitude;
    }

    /// <summary>A per-frame amount (mouse motion, scroll): what the host added since the last frame.</summary>
    public class DeltaControl : Vector2Control
    {
        internal bool resetEachFrame;
        public AxisControl up => y;
        internal void Accumulate(Vector2 d) => Set(Pending + d);
        internal override void Latch()
        {
            base.Latch();
            if (resetEachFrame) Set(Vector2.zero);
        }
    }

    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public class TouchControl : InputControl<TouchState>
    {
        public ButtonControl press { get; }
        public Vector2Control position { get; }
        public DeltaControl delta { get; }
        public AxisControl touchId { get; }
        public ButtonControl tap { get; }
        public TouchControl()
        {
            press = Add("press", new ButtonControl(), "Press");
            position = Add("position", new Vector2Control(), "Position");
            delta = Add("delta", new DeltaControl { resetEachFrame = true }, "Delta");
            touchId = Add("touchId", new AxisControl(), "Touch ID");
            tap = Add("tap", new ButtonControl(), "Tap");
        }
        public TouchPhase phase => press.wasPressedThisFrame ? TouchPhase.Began : press.wasReleasedThisFrame ? TouchPhase.Ended
            : press.isPressed ? (delta.ReadValue() != Vector2.zero ? TouchPhase.Moved : TouchPhase.Stationary) : TouchPhase.None;
        public bool isInProgress => press.isPressed;
        public override TouchState ReadValue() => new TouchState { position = position.ReadValue(), delta = delta.ReadValue(), phase = phase, touchId = (int)touchId.ReadValue() };
        public override float EvaluateMagnitude() => press.ReadValue();
    }
    public struct TouchState
    {
        public Vector2 position, delta;
        public TouchPhase phase;
        public int touchId;
    }
}
