// Stand-in for the Unity engine (UI Toolkit): events dispatched to RegisterCallback handlers, as the client uses them.
using System;

namespace UnityEngine.UIElements
{
    public enum MouseButton { LeftMouse = 0, RightMouse = 1, MiddleMouse = 2 }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public bool dispatch => !dispatched;
        internal bool dispatched;
        public long timestamp { get; } = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        public virtual long eventTypeId => 0;

        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        /// <summary>
        /// Does nothing in this stub; in Unity, disposing an event returns it to its pool so it can
        /// be reused.
        /// </summary>
        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Makes a new event on every call in this stub, unlike Unity, which hands out a reset
        /// instance from a pool.
        /// </summary>
        public static T GetPooled() => new T();
        /// <summary>
        /// Derived from the type's hash code here; Unity gives each event type its own id, assigned
        /// when the type registers.
        /// </summary>
        public static long TypeId() => typeof(T).GetHashCode();
        public override long eventTypeId => TypeId();
    }

    // Pointer and mouse
    public static class PointerId
    {
        public const int mousePointerId = 0;
        public const int touchPointerIdBase = 1;
        public const int maxPointers = 32;
    }

    public static class PointerType
    {
        public const string mouse = "mouse";
        public const string touch = "touch";
        public const string pen = "pen";
        public const string unknown = "";
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        string pointerType { get; }
        int button { get; }
        Vector3 position { get; }
        Vector3 localPosition { get; }
        EventModifiers modifiers { get; }
        int clickCount { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        protected PointerEventBase() { bubbles = true; tricklesDown = true; }
        public int pointerId { get; set; }
        public string pointerType { get; set; } = PointerType.mouse;
        public bool isPrimary { get; set; } = true;
        public int button { get; set; }
        public int pressedButtons { get; set; }
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 deltaPosition { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() { bubbles = false; tricklesDown = false; }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() { bubbles = false; tricklesDown = false; }
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public PointerCaptureOutEvent() { bubbles = true; tricklesDown = true; }
        public int pointerId { get; set; }
        public IEventHandler relatedTarget { get; set; }
    }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        protected MouseEventBase() { bubbles = true; tricklesDown = true; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 localMousePosition { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }
    }

    public sealed class MouseEnterEvent : MouseEventBase<MouseEnterEvent>
    {
        public MouseEnterEvent() { bubbles = false; tricklesDown = true; }
    }

    public sealed class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent>
    {
        public MouseLeaveEvent() { bubbles = false; tricklesDown = true; }
    }

    public sealed class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public sealed class MouseUpEvent : MouseEventBase<MouseUpEvent> { }

    // Keyboard
    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        protected KeyboardEventBase() { bubbles = true; tricklesDown = true; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        /// <summary>
        /// Either Ctrl or Command counts as the action key here on every platform; in Unity the
        /// action key is Command on macOS and Ctrl on other platforms.
        /// </summary>
        public bool actionKey => ctrlKey || (modifiers & EventModifiers.Command) != 0;

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            var e = GetPooled();
            e.character = c;
            e.keyCode = keyCode;
            e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    // Navigation
    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        protected NavigationEventBase() { bubbles = true; tricklesDown = true; }
        public EventModifiers modifiers { get; set; }
    }

    public sealed class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; set; }
        public Vector2 move { get; set; }

        public static NavigationMoveEvent GetPooled(Direction direction)
        {
            var e = GetPooled();
            e.direction = direction;
            e.move = direction switch
            {
                Direction.Left => new Vector2(-1f, 0f),
                Direction.Right => new Vector2(1f, 0f),
                Direction.Up => new Vector2(0f, 1f),
                Direction.Down => new Vector2(0f, -1f),
                _ => new Vector2(0f, 0f)
            };
            return e;
        }
    }

    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
    public sealed class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }

    // Focus
    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; set; }
        public FocusChangeDirection direction { get; set; }
        public FocusController focusController { get; set; }
    }

    public class FocusChangeDirection
    {
        public static FocusChangeDirection unspecified { get; } = new FocusChangeDirection();
        public static FocusChangeDirection none { get; } = new FocusChangeDirection();
    }

    public sealed class FocusEvent : FocusEventBase<FocusEvent> { }
    public sealed class BlurEvent : FocusEventBase<BlurEvent> { }
    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { public FocusInEvent() { bubbles = true; tricklesDown = true; } }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { public FocusOutEvent() { bubbles = true; tricklesDown = true; } }

    // Layout, style, panel
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            var e = GetPooled();
            e.oldRect = oldRect;
            e.newRect = newRect;
            return e;
        }
    }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public IPanel originPanel { get; set; }
        public IPanel destinationPanel { get; set; }
    }

    // Values
    public interface IChangeEvent { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>, IChangeEvent
    {
        public ChangeEvent() { bubbles = true; tricklesDown = true; }
        public T previousValue { get; set; }
        public T newValue { get; set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }
}
