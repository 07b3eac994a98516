// Stand-in for the Unity engine (UI Toolkit): panels, focus, the scheduler, layout computed in the plainest way
// (stacked boxes, no flex solving), and drawing stand-ins that keep nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum ContextType { Player, Editor }

    public interface IPanel : IDisposable
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        ContextType contextType { get; }
        VisualElement Pick(Vector2 point);
    }

    public interface IRuntimePanel : IPanel
    {
        PanelSettings panelSettings { get; }
        GameObject selectableGameObject { get; set; }
    }

    public class FocusController
    {
        readonly Panel panel;
        internal FocusController(Panel panel) { this.panel = panel; }
        public Focusable focusedElement { get; private set; }

        internal void SwitchFocus(Focusable next)
        {
            var previous = focusedElement;
            if (previous == next) return;
            if (previous != null)
            {
                using (var e = FocusOutEvent.GetPooled()) { e.target = previous; e.relatedTarget = next; e.focusController = this; previous.SendEvent(e); }
            }
            if (next != null)
            {
                using var e = FocusInEvent.GetPooled();
                e.target = next; e.relatedTarget = previous; e.focusController = this;
                next.SendEvent(e);
            }
            focusedElement = next;
            VisualElement.s_StyleVersion++;
            VisualElement.s_LayoutVersion++;
            if (previous != null)
            {
                using var e = BlurEvent.GetPooled();
                e.target = previous; e.relatedTarget = next; e.focusController = this;
                previous.SendEvent(e);
            }
            if (next != null)
            {
                using var e = FocusEvent.GetPooled();
                e.target = next; e.relatedTarget = previous; e.focusController = this;
                next.SendEvent(e);
            }
        }

        internal void OnDetached(VisualElement subtree)
        {
            if (focusedElement is VisualElement f && subtree.Contains(f)) focusedElement = null;
        }
    }

    /// <summary>A runtime panel: the root of the documents drawn with one PanelSettings.</summary>
    internal sealed class Panel : IRuntimePanel
    {
        static readonly List<Panel> s_Panels = new List<Panel>();
        static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        internal static long NowMs => s_Clock.ElapsedMilliseconds;
        readonly Dictionary<VisualElement, Rect> reportedLayouts = new Dictionary<VisualElement, Rect>();
        readonly Dictionary<VisualElement, string> reportedCustomStyles = new Dictionary<VisualElement, string>();
        internal readonly List<ScheduledItem> scheduled = new List<ScheduledItem>();
        int layoutVersion = -1;
        Vector2 layoutSize;
        int lastUpdateFrame = -1;

        public Panel(PanelSettings settings)
        {
            panelSettings = settings;
            visualTree = new VisualElement { name = (settings != null ? settings.name : "Default") + "Panel" };
            visualTree.pickingMode = PickingMode.Ignore;
            focusController = new FocusController(this);
            visualTree.SetPanel(this);
            s_Panels.Add(this);
        }

        public static Panel For(PanelSettings settings)
        {
            var panel = s_Panels.FirstOrDefault(p => p.panelSettings == settings);
            return panel ?? new Panel(settings);
        }

        public static IReadOnlyList<Panel> All => s_Panels;
        public VisualElement visualTree { get; }
        public FocusController focusController { get; }
        public ContextType contextType => ContextType.Player;
        public PanelSettings panelSettings { get; }
        public GameObject selectableGameObject { get; set; }
        public void Dispose() => s_Panels.Remove(this);

        public VisualElement Pick(Vector2 point)
        {
            Update(force: true);
            return Pick(visualTree, point);
        }

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
            {
                var hit = Pick(e.hierarchy[i], point);
                if (hit != null) return hit;
            }
            return e.pickingMode == PickingMode.Position && e.resolvedStyle.visibility == Visibility.Visible
                && e.worldBound.Contains(point) ? e : null;
        }

        internal void OnElementDetached(VisualElement e)
        {
            focusController.OnDetached(e);
            PointerCaptureRegistry.ReleaseAll(e);
        }

        internal Vector2 Size
        {
            get
            {
                float w = Screen.width, h = Screen.height;
                if (panelSettings != null && panelSettings.referenceResolution.x > 0 && panelSettings.scaleMode == PanelScaleMode.ScaleWithScreenSize)
                {
                    var r = panelSettings.referenceResolution;
                    // Blends the width and height ratios linearly, and only in the
                    // match-width-or-height way; Unity blends the two ratios on a base-2
                    // logarithmic scale and also offers shrink and expand screen match modes,
                    // which this stub ignores.
                    float scale = Mathf.Lerp(w / r.x, h / r.y, panelSettings.match);
                    if (scale > 0) { w /= scale; h /= scale; }
                }
                if (w <= 0 || h <= 0) { w = 1920; h = 1080; }
                return new Vector2(w, h);
            }
        }

        /// <summary>Once a frame: runs the scheduled items, lays the tree out and sends the geometry
        /// and custom-style events of what changed.</summary>
        internal void Update(bool force = false)
        {
            ScheduledItem.AdoptPending();
            if (!force)
            {
                int frame = Time.frameCount;
                if (frame == lastUpdateFrame) return;
                lastUpdateFrame = frame;
                RunScheduled();
            }
            if (updating) return;
            updating = true;
            try
            {
                for (int pass = 0; pass < 4; pass++)
                {
                    var size = Size;
                    if (layoutVersion != VisualElement.s_LayoutVersion || size != layoutSize)
                    {
                        layoutVersion = VisualElement.s_LayoutVersion;
                        layoutSize = size;
                        LayoutEngine.Layout(visualTree, new Rect(0, 0, size.x, size.y));
                    }
                    // Geometry and custom-style events go out on the frame update only, as in a panel.
                    if (force) break;
                    int before = VisualElement.s_LayoutVersion;
                    SendChangeEvents();
                    if (VisualElement.s_LayoutVersion == before) break;
                }
            }
            finally { updating = false; }
        }

        bool updating;

        void RunScheduled()
        {
            long now = NowMs;
            foreach (var item in scheduled.ToArray())
                if (item.element.panel == this) item.Tick(now);
            scheduled.RemoveAll(i => i.finished);
        }

        int eventsVersion = -1;

        void SendChangeEvents()
        {
            if (eventsVersion == VisualElement.s_LayoutVersion) return;
            eventsVersion = VisualElement.s_LayoutVersion;
            var elements = new List<VisualElement>();
            Collect(visualTree, elements);
            var alive = new HashSet<VisualElement>(elements);
            foreach (var gone in reportedLayouts.Keys.Where(k => !alive.Contains(k)).ToList()) reportedLayouts.Remove(gone);
            foreach (var gone in reportedCustomStyles.Keys.Where(k => !alive.Contains(k)).ToList()) reportedCustomStyles.Remove(gone);
            foreach (var e in elements)
            {
                var custom = string.Join(";", StyleSheetMatcher.Matched(e).Where(p => p.Key.StartsWith("--")).Select(p => p.Key + "=" + p.Value));
                if (custom.Length > 0 && (!reportedCustomStyles.TryGetValue(e, out var old) || old != custom) && e.HasCallbacks(typeof(CustomStyleResolvedEvent)))
                {
                    reportedCustomStyles[e] = custom;
                    using var evt = CustomStyleResolvedEvent.GetPooled();
                    evt.target = e;
                    e.SendEvent(evt);
                }
            }
            foreach (var e in elements)
            {
                if (e.panel != this) continue;
                var now = e.layout;
                bool moved = !reportedLayouts.TryGetValue(e, out var before) || before != now;
                if (moved) reportedLayouts[e] = now;
                if (moved && e.HasCallbacks(typeof(GeometryChangedEvent)))
                {
                    using var evt = GeometryChangedEvent.GetPooled(before, now);
                    evt.target = e;
                    e.SendEvent(evt);
                }
                if ((moved || e.m_RepaintDirty) && e.generateVisualContent != null) Repaint(e);
            }
        }

        /// <summary>Runs the element's drawing callback against a painter that keeps nothing.</summary>
        static void Repaint(VisualElement e)
        {
            e.m_RepaintDirty = false;
            try { e.generateVisualContent(new MeshGenerationContext(e)); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        static void Collect(VisualElement e, List<VisualElement> into)
        {
            into.Add(e);
            for (int i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i], into);
        }

        /// <summary>Runs every panel's frame work (the documents call it once a frame).</summary>
        internal static void UpdateAll()
        {
            foreach (var p in s_Panels.ToArray()) p.Update();
        }
    }

    public partial class VisualElement
    {
        internal Rect m_Layout = new Rect(float.NaN, float.NaN, float.NaN, float.NaN);

        /// <summary>Position and size relative to the parent, from the last layout pass.</summary>
        public Rect layout
        {
            get
            {
                // Reading the layout here first runs a forced layout pass, so values are ready as
                // soon as the tree is built; in Unity the layout stays NaN until the panel's own
                // layout pass, and GeometryChangedEvent marks when it is ready.
                m_Panel?.Update(force: true);
                return m_Layout;
            }
        }

        public Rect contentRect
        {
            get
            {
                var l = layout;
                var s = resolvedStyle;
                return new Rect(0, 0, Math.Max(0, l.width - s.paddingLeft - s.paddingRight - s.borderLeftWidth - s.borderRightWidth),
                    Math.Max(0, l.height - s.paddingTop - s.paddingBottom - s.borderTopWidth - s.borderBottomWidth));
            }
        }

        public Rect localBound => layout;

        public Rect worldBound
        {
            // Adds up the parents' layout positions only, so translate, scale, rotation and scroll
            // offsets have no effect here; Unity's worldBound goes through each element's full
            // world transform.
            get
            {
                var r = layout;
                for (var p = hierarchy.parent; p != null; p = p.hierarchy.parent)
                {
                    var pl = p.m_Layout;
                    if (!float.IsNaN(pl.x)) { r.x += pl.x; r.y += pl.y; }
                }
                return r;
            }
        }
    }

    /// <summary>The plainest layout: children stack along the flex direction; auto sizes stretch across it and
    /// wrap their content (text measured at 0.55 em per character) along it. Absolute children sit at left/top.</summary>
    internal static class LayoutEngine
    {
        public static void Layout(VisualElement root, Rect rect)
        {
            root.m_Layout = rect;
            LayoutChildren(root);
        }

        static float Px(StyleLength l, float basis, float fallback) =>
            l.keyword != StyleKeyword.Undefined ? fallback : l.value.unit == LengthUnit.Percent ? basis * l.value.value / 100f : l.value.value;

        static float? Explicit(VisualElement e, string property, float basis)
        {
            if (!ResolvedStyle.TryFind(e, property, out var inline, out var uss)) return null;
            if (inline is StyleLength l) return l.keyword == StyleKeyword.Undefined ? Px(l, basis, 0) : (float?)null;
            var len = UssValue.ParseLength(uss);
            if (len == null) return null;
            return len.Value.unit == LengthUnit.Percent ? basis * len.Value.value / 100f : len.Value.value;
        }

        static void LayoutChildren(VisualElement e)
        {
            var s = e.resolvedStyle;
            var inner = new Rect(s.borderLeftWidth + s.paddingLeft, s.borderTopWidth + s.paddingTop,
                Math.Max(0, e.m_Layout.width - s.borderLeftWidth - s.paddingLeft - s.borderRightWidth - s.paddingRight),
                Math.Max(0, e.m_Layout.height - s.borderTopWidth - s.paddingTop - s.borderBottomWidth - s.paddingBottom));
            // RowReverse and ColumnReverse stack children in the same order as Row and Column
            // here; Unity lays them out in reverse order.
            bool row = s.flexDirection == FlexDirection.Row || s.flexDirection == FlexDirection.RowReverse;
            float cursor = row ? inner.x : inner.y;
            for (int i = 0; i < e.hierarchy.childCount; i++)
            {
                var c = e.hierarchy[i];
                var cs = c.resolvedStyle;
                if (cs.display == DisplayStyle.None)
                {
                    SetZero(c);
                    continue;
                }
                float ml = cs.marginLeft, mr = cs.marginRight, mt = cs.marginTop, mb = cs.marginBottom;
                if (cs.position == Position.Absolute)
                {
                    float w = Explicit(c, "width", inner.width) ?? Auto(c, row: true, inner.width);
                    float h = Explicit(c, "height", inner.height) ?? Auto(c, row: false, w);
                    var left = Explicit(c, "left", inner.width);
                    var right = Explicit(c, "right", inner.width);
                    var top = Explicit(c, "top", inner.height);
                    var bottom = Explicit(c, "bottom", inner.height);
                    if (left != null && right != null && Explicit(c, "width", inner.width) == null) w = inner.width - left.Value - right.Value - ml - mr;
                    if (top != null && bottom != null && Explicit(c, "height", inner.height) == null) h = inner.height - top.Value - bottom.Value - mt - mb;
                    float x = left != null ? left.Value + ml : right != null ? e.m_Layout.width - right.Value - mr - w : inner.x + ml;
                    float y = top != null ? top.Value + mt : bottom != null ? e.m_Layout.height - bottom.Value - mb - h : inner.y + mt;
                    c.m_Layout = new Rect(x, y, Math.Max(0, w), Math.Max(0, h));
                }
                else if (row)
                {
                    float w = Explicit(c, "width", inner.width) ?? Auto(c, row: true, inner.width);
                    float h = Explicit(c, "height", inner.height) ?? Math.Max(0, inner.height - mt - mb);
                    w = Clamp(c, w, "min-width", "max-width", inner.width);
                    h = Clamp(c, h, "min-height", "max-height", inner.height);
                    c.m_Layout = new Rect(cursor + ml, inner.y + mt, w, h);
                    cursor += ml + w + mr;
                }
                else
                {
                    float w = Explicit(c, "width", inner.width) ?? Math.Max(0, inner.width - ml - mr);
                    w = Clamp(c, w, "min-width", "max-width", inner.width);
                    float h = Explicit(c, "height", inner.height) ?? Auto(c, row: false, w);
                    h = Clamp(c, h, "min-height", "max-height", inner.height);
                    c.m_Layout = new Rect(inner.x + ml, cursor + mt, w, h);
                    cursor += mt + h + mb;
                }
                LayoutChildren(c);
            }
        }

        static float Clamp(VisualElement c, float v, string min, string max, float basis)
        {
            var lo = Explicit(c, min, basis);
            var hi = Explicit(c, max, basis);
            if (hi != null) v = Math.Min(v, hi.Value);
            if (lo != null) v = Math.Max(v, lo.Value);
            return v;
        }

        static void SetZero(VisualElement e)
        {
            e.m_Layout = new Rect(0, 0, 0, 0);
            for (int i = 0; i < e.hierarchy.childCount; i++) SetZero(e.hierarchy[i]);
        }

        /// <summary>Content size of an element with no explicit size: its text, or its children stacked.</summary>
        static float Auto(VisualElement c, bool row, float available)
        {
            var s = c.resolvedStyle;
            float frame = row ? s.paddingLeft + s.paddingRight + s.borderLeftWidth + s.borderRightWidth
                              : s.paddingTop + s.paddingBottom + s.borderTopWidth + s.borderBottomWidth;
            float content = 0;
            if (c is TextElement t && !string.IsNullOrEmpty(t.text))
            {
                var size = TextMeasure.Measure(t.text, s.fontSize);
                content = row ? size.x : size.y;
            }
            bool childRow = s.flexDirection == FlexDirection.Row || s.flexDirection == FlexDirection.RowReverse;
            float sum = 0, max = 0;
            for (int i = 0; i < c.hierarchy.childCount; i++)
            {
                var k = c.hierarchy[i];
                var ks = k.resolvedStyle;
                if (ks.display == DisplayStyle.None || ks.position == Position.Absolute) continue;
                float margins = row ? ks.marginLeft + ks.marginRight : ks.marginTop + ks.marginBottom;
                float size = (Explicit(k, row ? "width" : "height", available) ?? Auto(k, row, available)) + margins;
                sum += size;
                max = Math.Max(max, size);
            }
            float children = row == childRow ? sum : max;
            return Math.Max(content, children) + frame;
        }
    }

    // Scheduler
    public struct TimerState
    {
        public long start;
        public long now;
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement owner;
        public Scheduler(VisualElement owner) { this.owner = owner; }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent) => new ScheduledItem(owner, timerUpdateEvent);
        public IVisualElementScheduledItem Execute(Action updateEvent) => new ScheduledItem(owner, _ => updateEvent());
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action<TimerState> action;
        long startAt, delay, interval = -1, duration = -1, lastRun;
        Func<bool> until;
        internal bool finished;

        public ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            this.action = action;
            startAt = Panel.NowMs;
            lastRun = startAt;
            Resume();
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            if (isActive) return;
            isActive = true;
            finished = false;
            startAt = Panel.NowMs;
            var panel = Owner();
            if (panel != null && !panel.scheduled.Contains(this)) panel.scheduled.Add(this);
            else if (panel == null) Pending.Add(this);
        }

        public void Pause()
        {
            isActive = false;
            Owner()?.scheduled.Remove(this);
            Pending.Remove(this);
        }

        public void ExecuteLater(long delayMs) { delay = delayMs; Pause(); Resume(); }
        public IVisualElementScheduledItem StartingIn(long delayMs) { delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; return this; }
        public IVisualElementScheduledItem Until(Func<bool> stopCondition) { until = stopCondition; return this; }
        public IVisualElementScheduledItem ForDuration(long durationMs) { duration = durationMs; return this; }

        Panel Owner() => element.panel as Panel;

        // Items made while their element is not yet in a panel wait here until it is.
        internal static readonly List<ScheduledItem> Pending = new List<ScheduledItem>();

        internal static void AdoptPending()
        {
            foreach (var item in Pending.ToArray())
                if (item.Owner() is Panel p) { Pending.Remove(item); if (!p.scheduled.Contains(item)) p.scheduled.Add(item); }
        }

        internal void Tick(long now)
        {
            if (!isActive || finished) return;
            if (until != null && until()) { finished = true; isActive = false; return; }
            if (duration >= 0 && now - startAt > delay + duration) { finished = true; isActive = false; return; }
            if (now - startAt < delay) return;
            if (interval >= 0 && lastRun > startAt + delay && now - lastRun < interval) return;
            var state = new TimerState { start = lastRun, now = now };
            lastRun = now;
            if (interval < 0) { finished = true; isActive = false; }
            action(state);
        }
    }

    // Drawing stand-ins
    public enum ArcDirection { Clockwise, CounterClockwise }
    public enum FillRule { NonZero, OddEven }
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }

    /// <summary>Keeps the state set on it; draws nothing.</summary>
    public class Painter2D : IDisposable
    {
        public float lineWidth { get; set; } = 1f;
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public float miterLimit { get; set; } = 10f;
        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { }
        public void BezierCurveTo(Vector2 p1, Vector2 p2, Vector2 p3) { }
        public void QuadraticCurveTo(Vector2 p1, Vector2 p2) { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Clear() { }
        public void Dispose() { }
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; } = new Painter2D();
    }
}
