// Stand-in for the Unity engine (UI Toolkit): the element tree, its event handlers and focus, as the client uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Tree changes reparent children and carry the panel down the subtree through SetPanel, which
    /// sends a DetachFromPanelEvent for the old panel, then an AttachToPanelEvent for the new one.
    /// They also bump static style and layout counters. Callbacks are stored on each handler by
    /// event type and phase. EventDispatcher collects the target's ancestors through
    /// hierarchy.parent and runs trickle-down callbacks from the root first, then the target's own
    /// callbacks and its default action at target. It then runs bubble-up callbacks from the
    /// nearest ancestor outward, then the default action, honoring stopped propagation and
    /// prevented defaults.
    /// </summary>
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

    public delegate void EventCallback<in TEventType>(TEventType evt);
    public delegate void EventCallback<in TEventType, in TCallbackArgs>(TEventType evt, TCallbackArgs userArgs);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
        void HandleEvent(EventBase evt);
        bool HasTrickleDownHandlers();
        bool HasBubbleUpHandlers();
    }

    /// <summary>Keeps the callbacks registered per event type and phase.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Entry
        {
            public Type EventType;
            public Delegate Callback;
            public object UserArgs;
            public TrickleDown Phase;
            public Action<EventBase> Invoke;
        }

        readonly List<Entry> callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            if (callbacks.Any(c => c.EventType == typeof(TEventType) && Equals(c.Callback, callback) && c.Phase == useTrickleDown)) return;
            callbacks.Add(new Entry { EventType = typeof(TEventType), Callback = callback, Phase = useTrickleDown, Invoke = e => callback((TEventType)e) });
        }

        public void RegisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TUserArgsType userArgs, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            callbacks.RemoveAll(c => c.EventType == typeof(TEventType) && Equals(c.Callback, callback) && c.Phase == useTrickleDown);
            callbacks.Add(new Entry { EventType = typeof(TEventType), Callback = callback, UserArgs = userArgs, Phase = useTrickleDown, Invoke = e => callback((TEventType)e, userArgs) });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => callbacks.RemoveAll(c => c.EventType == typeof(TEventType) && Equals(c.Callback, callback) && c.Phase == useTrickleDown);

        public void UnregisterCallback<TEventType, TUserArgsType>(EventCallback<TEventType, TUserArgsType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
            => callbacks.RemoveAll(c => c.EventType == typeof(TEventType) && Equals(c.Callback, callback) && c.Phase == useTrickleDown);

        internal bool HasCallbacks(Type eventType) => callbacks.Any(c => c.EventType == eventType);

        /// <summary>Runs the callbacks of one phase for this event (a snapshot, so callbacks may (un)register).</summary>
        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (callbacks.Count == 0) return;
            var type = evt.GetType();
            foreach (var entry in callbacks.ToArray())
            {
                if (entry.Phase != phase || !entry.EventType.IsAssignableFrom(type)) continue;
                if (!callbacks.Contains(entry)) continue;
                entry.Invoke(evt);
                if (evt.isImmediatePropagationStopped) break;
            }
        }

        public virtual void SendEvent(EventBase e) => EventDispatcher.Dispatch(e, this);
        public virtual void HandleEvent(EventBase evt) { }
        public bool HasTrickleDownHandlers() => callbacks.Any(c => c.Phase == TrickleDown.TrickleDown);
        public bool HasBubbleUpHandlers() => callbacks.Any(c => c.Phase == TrickleDown.NoTrickleDown);

        /// <summary>Called after the callbacks of the target ran, unless the event's default was prevented.</summary>
        protected virtual void ExecuteDefaultActionAtTarget(EventBase evt) { }
        protected virtual void ExecuteDefaultAction(EventBase evt) { }
        internal void RunDefaultActionAtTarget(EventBase evt) => ExecuteDefaultActionAtTarget(evt);
        internal void RunDefaultAction(EventBase evt) => ExecuteDefaultAction(evt);
    }

    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public abstract FocusController focusController { get; }
        public virtual bool canGrabFocus => focusable;
        public virtual void Focus() { }
        public virtual void Blur() { }
    }

    /// <summary>Sends events down the tree and back up: trickle-down, at target, bubble-up, default actions.</summary>
    internal static class EventDispatcher
    {
        public static void Dispatch(EventBase evt, IEventHandler handler)
        {
            evt.target ??= handler;
            var target = evt.target as CallbackEventHandler ?? handler as CallbackEventHandler;
            if (target == null) return;
            var path = new List<CallbackEventHandler>();
            if (target is VisualElement element)
                for (var p = element.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
            path.Reverse();

            if (evt.tricklesDown)
            {
                evt.propagationPhase = PropagationPhase.TrickleDown;
                foreach (var ancestor in path)
                {
                    if (evt.isPropagationStopped) break;
                    evt.currentTarget = ancestor;
                    ancestor.InvokeCallbacks(evt, TrickleDown.TrickleDown);
                }
            }
            if (!evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.AtTarget;
                evt.currentTarget = target;
                target.InvokeCallbacks(evt, TrickleDown.TrickleDown);
                if (!evt.isImmediatePropagationStopped) target.InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
            }
            evt.propagationPhase = PropagationPhase.DefaultActionAtTarget;
            evt.currentTarget = target;
            if (!evt.isDefaultPrevented) target.RunDefaultActionAtTarget(evt);
            if (evt.bubbles && !evt.isPropagationStopped)
            {
                evt.propagationPhase = PropagationPhase.BubbleUp;
                for (int i = path.Count - 1; i >= 0; i--)
                {
                    if (evt.isPropagationStopped) break;
                    evt.currentTarget = path[i];
                    path[i].InvokeCallbacks(evt, TrickleDown.NoTrickleDown);
                }
            }
            evt.propagationPhase = PropagationPhase.DefaultAction;
            evt.currentTarget = target;
            if (!evt.isDefaultPrevented) target.RunDefaultAction(evt);
            evt.propagationPhase = PropagationPhase.None;
            evt.currentTarget = null;
            evt.dispatched = true;
        }
    }

    public partial class VisualElement : Focusable, ITransform
    {
        public enum MeasureMode { Undefined, Exactly, AtMost }

        /// <summary>The element's own children, whatever its contentContainer is.</summary>
        public struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.m_Parent;
            public int childCount => owner.m_Children.Count;
            public VisualElement this[int key] => owner.m_Children[key];
            public void Add(VisualElement child) => Insert(childCount, child);
            public void Insert(int index, VisualElement child) => owner.InsertChild(index, child);
            public void Remove(VisualElement child)
            {
                if (child == null) throw new ArgumentNullException(nameof(child));
                if (child.m_Parent != owner) throw new ArgumentException("This VisualElement is not my child");
                owner.RemoveChild(child);
            }
            public void RemoveAt(int index) => owner.RemoveChild(owner.m_Children[index]);
            public void Clear() { foreach (var c in owner.m_Children.ToArray()) owner.RemoveChild(c); }
            public int IndexOf(VisualElement element) => owner.m_Children.IndexOf(element);
            public VisualElement ElementAt(int index) => owner.m_Children[index];
            public IEnumerable<VisualElement> Children() => owner.m_Children;
        }

        static readonly List<VisualElement> Empty = new List<VisualElement>();
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly List<string> m_Classes = new List<string>();
        VisualElement m_Parent;
        internal Panel m_Panel;
        string m_Name;
        bool m_EnabledSelf = true;
        internal readonly InlineStyle m_Style;
        internal List<StyleSheet> m_StyleSheets;

        public VisualElement()
        {
            m_Style = new InlineStyle(this);
            schedule = new Scheduler(this);
        }

        public string name { get => m_Name; set { m_Name = value; StyleChanged(); } }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public string viewDataKey { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public UsageHints usageHints { get; set; }
        public Hierarchy hierarchy => new Hierarchy(this);
        /// <summary>
        /// This stub returns the physical parent, so a child added through another element's
        /// contentContainer reports that container; in Unity, parent is the logical parent (the
        /// element Add was called on), and hierarchy.parent is the physical one.
        /// </summary>
        public VisualElement parent => m_Parent;
        public IPanel panel => m_Panel;
        public IVisualElementScheduler schedule { get; }
        public IStyle style => m_Style;
        public IResolvedStyle resolvedStyle => new ResolvedStyle(this);
        public ICustomStyle customStyle => new CustomStyleAccess(this);
        public ITransform transform => this;
        public virtual VisualElement contentContainer => this;
        public override FocusController focusController => m_Panel?.focusController;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        /// <summary>Stylesheets attached to this element (read from the UXML's Style elements); they apply to its subtree.</summary>
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);

        // Hierarchy (through contentContainer)
        public int childCount => contentContainer == this ? m_Children.Count : contentContainer.childCount;
        public VisualElement this[int key] => contentContainer == this ? m_Children[key] : contentContainer[key];
        public IEnumerable<VisualElement> Children() => contentContainer == this ? m_Children : contentContainer.Children();
        public int IndexOf(VisualElement element) => contentContainer == this ? m_Children.IndexOf(element) : contentContainer.IndexOf(element);
        public VisualElement ElementAt(int index) => this[index];

        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            if (contentContainer == this) hierarchy.Add(child); else contentContainer?.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (element == null) throw new ArgumentException("Cannot insert null element");
            if (contentContainer == this) hierarchy.Insert(index, element); else contentContainer?.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer == this) hierarchy.Remove(element); else contentContainer?.Remove(element);
        }

        public void RemoveAt(int index)
        {
            if (contentContainer == this) hierarchy.RemoveAt(index); else contentContainer?.RemoveAt(index);
        }

        public void Clear()
        {
            if (contentContainer == this) hierarchy.Clear(); else contentContainer?.Clear();
        }

        public void RemoveFromHierarchy() => m_Parent?.RemoveChild(this);

        public void BringToFront()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Add(this);
            StyleChanged();
        }

        public void SendToBack()
        {
            if (m_Parent == null) return;
            m_Parent.m_Children.Remove(this);
            m_Parent.m_Children.Insert(0, this);
            StyleChanged();
        }

        /// <summary>
        /// This stub returns silently on a null or parentless sibling, and it moves this element
        /// into the sibling's parent even when the two were not siblings; Unity throws
        /// ArgumentNullException for null and ArgumentException when they are not siblings.
        /// </summary>
        public void PlaceBehind(VisualElement sibling)
        {
            if (sibling?.m_Parent == null) return;
            RemoveFromHierarchy();
            sibling.m_Parent.InsertChild(sibling.m_Parent.m_Children.IndexOf(sibling), this);
        }

        public void PlaceInFront(VisualElement sibling)
        {
            if (sibling?.m_Parent == null) return;
            RemoveFromHierarchy();
            sibling.m_Parent.InsertChild(sibling.m_Parent.m_Children.IndexOf(sibling) + 1, this);
        }

        public bool Contains(VisualElement child)
        {
            for (var p = child; p != null; p = p.m_Parent) if (p == this) return true;
            return false;
        }

        /// <summary>
        /// Typed as VisualElement in this stub, so callers must cast; Unity's
        /// GetFirstAncestorOfType&lt;T&gt; returns T.
        /// </summary>
        public VisualElement GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (var p = m_Parent; p != null; p = p.m_Parent) if (p is T) return p;
            return null;
        }

        void InsertChild(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot insert null child");
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot insert an element into itself or its descendants");
            if (child.m_Parent == this && m_Children.IndexOf(child) < index) index--;
            child.m_Parent?.RemoveChild(child);
            // This stub clamps an index past the end to the end, and a negative one to 0; Unity's
            // hierarchy Insert throws ArgumentOutOfRangeException for an index beyond childCount.
            index = Math.Max(0, Math.Min(index, m_Children.Count));
            m_Children.Insert(index, child);
            child.m_Parent = this;
            child.SetPanel(m_Panel);
            StyleChanged();
        }

        void RemoveChild(VisualElement child)
        {
            if (!m_Children.Remove(child)) return;
            child.m_Parent = null;
            child.SetPanel(null);
            StyleChanged();
        }

        internal void SetPanel(Panel p)
        {
            if (m_Panel == p) return;
            var old = m_Panel;
            if (old != null)
            {
                old.OnElementDetached(this);
                m_Panel = null;
                using (var e = DetachFromPanelEvent.GetPooled()) { e.target = this; SendEvent(e); }
            }
            m_Panel = p;
            if (p != null)
            {
                using var e = AttachToPanelEvent.GetPooled();
                e.target = this;
                SendEvent(e);
            }
            foreach (var c in m_Children) c.SetPanel(p);
        }

        // Classes
        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || m_Classes.Contains(className)) return;
            m_Classes.Add(className);
            StyleChanged();
        }

        public void RemoveFromClassList(string className)
        {
            if (m_Classes.Remove(className)) StyleChanged();
        }

        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => m_Classes.Contains(cls);
        public IEnumerable<string> GetClasses() => m_Classes;
        public void ClearClassList() { m_Classes.Clear(); StyleChanged(); }

        // Enabled state
        public bool enabledSelf => m_EnabledSelf;
        public bool enabledInHierarchy => m_EnabledSelf && (m_Parent == null || m_Parent.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            if (m_EnabledSelf == value) return;
            m_EnabledSelf = value;
            EnableInClassList("unity-disabled", !value);
            if (!value && focusController?.focusedElement is VisualElement f && Contains(f)) f.Blur();
        }

        public bool visible
        {
            get => resolvedStyle.visibility == Visibility.Visible;
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        // Focus
        public override bool canGrabFocus => focusable && m_Panel != null && enabledInHierarchy
            && resolvedStyle.display != DisplayStyle.None;

        public override void Focus()
        {
            if (!canGrabFocus) return;
            m_Panel.focusController.SwitchFocus(this);
        }

        public override void Blur()
        {
            if (focusController != null && focusController.focusedElement == this) focusController.SwitchFocus(null);
        }

        /// <summary>Tab order: Next/Previous navigation moves the focus to the next focusable element of the panel.</summary>
        protected override void ExecuteDefaultAction(EventBase evt)
        {
            base.ExecuteDefaultAction(evt);
            if (evt is not NavigationMoveEvent move || m_Panel == null) return;
            if (move.direction != NavigationMoveEvent.Direction.Next && move.direction != NavigationMoveEvent.Direction.Previous) return;
            var order = new List<VisualElement>();
            void Walk(VisualElement e)
            {
                if (e.resolvedStyle.display == DisplayStyle.None) return;
                if (e.tabIndex >= 0 && e.canGrabFocus) order.Add(e);
                foreach (var c in e.m_Children) Walk(c);
            }
            Walk(m_Panel.visualTree);
            if (order.Count == 0) return;
            int at = order.IndexOf(this);
            int next = move.direction == NavigationMoveEvent.Direction.Next ? at + 1 : (at < 0 ? order.Count - 1 : at - 1);
            order[(next % order.Count + order.Count) % order.Count].Focus();
        }

        // Pointer capture
        public void CapturePointer(int pointerId) => PointerCaptureRegistry.Capture(pointerId, this);
        public bool HasPointerCapture(int pointerId) => PointerCaptureRegistry.Get(pointerId) == this;
        public void ReleasePointer(int pointerId)
        {
            if (PointerCaptureRegistry.Get(pointerId) == this) PointerCaptureRegistry.Release(pointerId);
        }

        internal bool m_RepaintDirty;
        public void MarkDirtyRepaint() { m_RepaintDirty = true; LayoutChanged(); }

        /// <summary>Size of a text in this element's font size, in the plainest measure (no real font).</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            var size = TextMeasure.Measure(textToMeasure, resolvedStyle.fontSize);
            if (widthMode == MeasureMode.Exactly) size.x = width;
            else if (widthMode == MeasureMode.AtMost) size.x = Math.Min(size.x, width);
            if (heightMode == MeasureMode.Exactly) size.y = height;
            else if (heightMode == MeasureMode.AtMost) size.y = Math.Min(size.y, height);
            return size;
        }

        // Style changes: bump the panel's version so layouts and custom styles are computed again.
        // s_StyleVersion: what selectors match changed (names, classes, hierarchy, states); s_LayoutVersion: anything
        // that can move or resize (also text and inline styles).
        internal static int s_StyleVersion, s_LayoutVersion;
        internal void StyleChanged() { s_StyleVersion++; s_LayoutVersion++; }
        internal void LayoutChanged() => s_LayoutVersion++;

        public override string ToString() => $"{GetType().Name} {name}";

        // ITransform (kept, not applied to layout)
        Vector3 ITransform.position { get; set; }
        Quaternion ITransform.rotation { get; set; } = Quaternion.identity;
        Vector3 ITransform.scale { get; set; } = Vector3.one;
        /// <summary>
        /// Always identity in this stub, whatever position, rotation and scale hold; in Unity the
        /// matrix combines them.
        /// </summary>
        Matrix4x4 ITransform.matrix => Matrix4x4.identity;
    }

    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
        Matrix4x4 matrix { get; }
    }

    [Flags]
    public enum UsageHints { None = 0, DynamicTransform = 1, GroupTransform = 2, MaskContainer = 4, DynamicColor = 8 }

    public struct VisualElementStyleSheetSet
    {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { this.owner = owner; }
        public int count => owner.m_StyleSheets?.Count ?? 0;
        public StyleSheet this[int index] => owner.m_StyleSheets[index];
        public void Add(StyleSheet styleSheet)
        {
            if (styleSheet == null) return;
            owner.m_StyleSheets ??= new List<StyleSheet>();
            if (!owner.m_StyleSheets.Contains(styleSheet)) owner.m_StyleSheets.Add(styleSheet);
            owner.StyleChanged();
        }
        public bool Remove(StyleSheet styleSheet)
        {
            var removed = owner.m_StyleSheets?.Remove(styleSheet) ?? false;
            owner.StyleChanged();
            return removed;
        }
        public bool Contains(StyleSheet styleSheet) => owner.m_StyleSheets?.Contains(styleSheet) ?? false;
        public void Clear() { owner.m_StyleSheets?.Clear(); owner.StyleChanged(); }
    }

    internal static class PointerCaptureRegistry
    {
        static readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();
        public static VisualElement Get(int pointerId) => captures.TryGetValue(pointerId, out var e) ? e : null;
        /// <summary>
        /// Taking a capture sends no event in this stub, unlike Unity, which sends a
        /// PointerCaptureEvent to the new holder; only a release sends PointerCaptureOutEvent,
        /// including one forced when another element takes the capture.
        /// </summary>
        public static void Capture(int pointerId, VisualElement element)
        {
            var old = Get(pointerId);
            if (old == element) return;
            if (old != null) Release(pointerId);
            captures[pointerId] = element;
        }
        public static void Release(int pointerId)
        {
            var old = Get(pointerId);
            if (old == null) return;
            captures.Remove(pointerId);
            using var e = PointerCaptureOutEvent.GetPooled();
            e.pointerId = pointerId;
            e.target = old;
            old.SendEvent(e);
        }
        public static void ReleaseAll(VisualElement subtree)
        {
            foreach (var pair in captures.ToArray())
                if (subtree.Contains(pair.Value)) Release(pair.Key);
        }
    }

    internal static class TextMeasure
    {
        /// <summary>Plain estimate: 0.55 em per character, 1.2 em per line.</summary>
        public static Vector2 Measure(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text)) return new Vector2(0f, 0f);
            text = RichText.Strip(text);
            var lines = text.Split('\n');
            int longest = lines.Max(l => l.Length);
            return new Vector2(longest * fontSize * 0.55f, lines.Length * fontSize * 1.2f);
        }
    }

    /// <summary>Removes rich-text tags (&lt;b&gt;, &lt;color=..&gt;, &lt;line-height=..&gt; ...) for plain text.</summary>
    public static class RichText
    {
        static readonly System.Text.RegularExpressions.Regex Tag = new System.Text.RegularExpressions.Regex(
            @"</?(b|i|u|s|color|size|line-height|alpha|mark|sup|sub|font|font-weight|voffset|cspace|mspace|space|indent|align|style|link|lowercase|uppercase|smallcaps|nobr|noparse|sprite|gradient|margin|pos|width|rotate|allcaps|line-indent)(=[^>]*)?>|<#[0-9a-fA-F]{3,8}>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        public static string Strip(string text) => text == null ? null : Tag.Replace(text, "");
    }
}
