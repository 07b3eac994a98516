// Stand-in for the Unity engine (UI Toolkit): the controls the client uses (text, buttons and their
// clickable manipulator, toggle, slider, scroll view, template container) and the Q/Query helpers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public static readonly string ussClassName = "unity-text-element";
        string m_Text = string.Empty;

        public TextElement() { AddToClassList(ussClassName); }

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                LayoutChanged();
            }
        }

        public bool enableRichText { get; set; } = true;
        public bool displayTooltipWhenElided { get; set; } = true;
        /// <summary>
        /// Always false in this stub; Unity reports true when the text was cut short to fit.
        /// </summary>
        public bool isElided => false;
    }

    public class Label : TextElement
    {
        public new static readonly string ussClassName = "unity-label";
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList(ussClassName); this.text = text; }
    }

    public struct ManipulatorActivationFilter : IEquatable<ManipulatorActivationFilter>
    {
        public MouseButton button { get; set; }
        public EventModifiers modifiers { get; set; }
        public int clickCount { get; set; }

        /// <summary>
        /// Ignores clickCount in this stub; Unity also requires the event's click count to reach it
        /// when it is above zero.
        /// </summary>
        public bool Matches(int pressedButton, EventModifiers pressedModifiers)
            => pressedButton == (int)button && pressedModifiers == modifiers;

        public bool Equals(ManipulatorActivationFilter other) => button == other.button && modifiers == other.modifiers && clickCount == other.clickCount;
        public override bool Equals(object obj) => obj is ManipulatorActivationFilter other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(button, modifiers, clickCount);
    }

    public interface IManipulator
    {
        VisualElement target { get; set; }
    }

    public abstract class Manipulator : IManipulator
    {
        VisualElement m_Target;
        protected abstract void RegisterCallbacksOnTarget();
        protected abstract void UnregisterCallbacksFromTarget();

        public VisualElement target
        {
            get => m_Target;
            set
            {
                if (m_Target != null) UnregisterCallbacksFromTarget();
                m_Target = value;
                if (m_Target != null) RegisterCallbacksOnTarget();
            }
        }
    }

    public abstract class MouseManipulator : Manipulator
    {
        public List<ManipulatorActivationFilter> activators { get; } = new List<ManipulatorActivationFilter>();
    }

    public abstract class PointerManipulator : MouseManipulator { }

    /// <summary>Runs <c>clicked</c> on a click whose button and modifiers match one of its activators.</summary>
    public class Clickable : PointerManipulator
    {
        public event Action<EventBase> clickedWithEventInfo;
        public event Action clicked;

        public Clickable(Action handler)
        {
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
            clicked = handler;
        }

        public Clickable(Action<EventBase> handler) : this((Action)null) { clickedWithEventInfo = handler; }

        protected override void RegisterCallbacksOnTarget() => target.RegisterCallback<ClickEvent>(OnClick);
        protected override void UnregisterCallbacksFromTarget() => target.UnregisterCallback<ClickEvent>(OnClick);

        /// <summary>
        /// This stub acts on a finished ClickEvent; Unity's Clickable follows pointer down and up
        /// itself, captures the pointer and can repeat while held.
        /// </summary>
        void OnClick(ClickEvent evt)
        {
            if (!target.enabledInHierarchy) return;
            if (!activators.Any(a => a.Matches(evt.button, evt.modifiers))) return;
            Invoke(evt);
        }

        internal void Invoke(EventBase evt)
        {
            clicked?.Invoke();
            clickedWithEventInfo?.Invoke(evt);
        }
    }

    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        Clickable m_Clickable;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            tabIndex = 0;
            clickable = new Clickable(clickEvent);
        }

        public Clickable clickable
        {
            get => m_Clickable;
            set
            {
                if (m_Clickable != null) m_Clickable.target = null;
                m_Clickable = value;
                if (m_Clickable != null) m_Clickable.target = this;
            }
        }

        public event Action clicked
        {
            add { if (m_Clickable == null) clickable = new Clickable(value); else m_Clickable.clicked += value; }
            remove { if (m_Clickable != null) m_Clickable.clicked -= value; }
        }

        public string iconImage { get; set; }

        // A submit on a focused button clicks it, as the pointer would.
        protected override void ExecuteDefaultActionAtTarget(EventBase evt)
        {
            base.ExecuteDefaultActionAtTarget(evt);
            if (evt is NavigationSubmitEvent && enabledInHierarchy) m_Clickable?.Invoke(evt);
        }
    }

    public class RepeatButton : TextElement
    {
        public RepeatButton() { }
        /// <summary>
        /// Ignores its action, delay and interval in this stub, so holding it does nothing; Unity
        /// calls the action repeatedly while it is pressed.
        /// </summary>
        public RepeatButton(Action clickEvent, long delay, long interval) { }
    }

    public abstract class BindableElement : VisualElement
    {
        public string bindingPath { get; set; }
    }

    public abstract class BaseField<TValueType> : BindableElement, INotifyValueChanged<TValueType>
    {
        TValueType m_Value;
        protected BaseField(string label)
        {
            focusable = true;
            labelElement = new Label(label ?? string.Empty) { name = "unity-label" };
            if (!string.IsNullOrEmpty(label)) hierarchy.Add(labelElement);
        }

        public Label labelElement { get; }
        public string label
        {
            get => labelElement.text;
            set
            {
                labelElement.text = value;
                if (!string.IsNullOrEmpty(value) && labelElement.parent == null) hierarchy.Insert(0, labelElement);
            }
        }

        public virtual TValueType value
        {
            get => m_Value;
            set
            {
                var next = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(m_Value, next)) return;
                var previous = m_Value;
                SetValueWithoutNotify(next);
                if (panel == null) return;
                using var e = ChangeEvent<TValueType>.GetPooled(previous, m_Value);
                e.target = this;
                SendEvent(e);
            }
        }

        protected virtual TValueType Coerce(TValueType v) => v;

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            m_Value = Coerce(newValue);
            if (this is Toggle) StyleChanged(); else LayoutChanged();
        }

        public override string ToString() => $"{GetType().Name} {name} = {value}";
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList("unity-toggle"); }
        /// <summary>
        /// Only stored in this stub; Unity shows it as a label beside the checkmark.
        /// </summary>
        public string text { get; set; }

        // A click or submit flips it.
        protected override void ExecuteDefaultActionAtTarget(EventBase evt)
        {
            base.ExecuteDefaultActionAtTarget(evt);
            if ((evt is ClickEvent || evt is NavigationSubmitEvent) && enabledInHierarchy) value = !value;
        }
    }

    public enum SliderDirection { Horizontal, Vertical }

    public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType m_Low, m_High;
        protected BaseSlider(string label, TValueType start, TValueType end) : base(label) { m_Low = start; m_High = end; }
        public TValueType lowValue { get => m_Low; set { m_Low = value; SetValueWithoutNotify(this.value); } }
        public TValueType highValue { get => m_High; set { m_High = value; SetValueWithoutNotify(this.value); } }
        public SliderDirection direction { get; set; }
        public bool showInputField { get; set; }
        public bool inverted { get; set; }
        public float pageSize { get; set; }

        protected override TValueType Coerce(TValueType v)
        {
            var lo = m_Low.CompareTo(m_High) <= 0 ? m_Low : m_High;
            var hi = m_Low.CompareTo(m_High) <= 0 ? m_High : m_Low;
            if (v.CompareTo(lo) < 0) return lo;
            if (v.CompareTo(hi) > 0) return hi;
            return v;
        }
    }

    public class Slider : BaseSlider<float>
    {
        public Slider() : this(null, 0f, 10f) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0f)
            : base(label, start, end)
        {
            AddToClassList("unity-slider");
            this.direction = direction;
            this.pageSize = pageSize;
        }
    }

    public class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null, 0, 10) { }
        public SliderInt(string label, int start = 0, int end = 10) : base(label, start, end) { AddToClassList("unity-slider-int"); }
    }

    public class Scroller : VisualElement
    {
        float m_Value;
        public event Action<float> valueChanged;

        public Scroller() : this(0f, 100f, null) { }

        public Scroller(float lowValue, float highValue, Action<float> valueChanged, SliderDirection direction = SliderDirection.Vertical)
        {
            AddToClassList("unity-scroller");
            this.lowValue = lowValue;
            this.highValue = highValue;
            this.direction = direction;
            if (valueChanged != null) this.valueChanged += valueChanged;
            lowButton = new RepeatButton { name = "unity-low-button" };
            slider = new Slider(lowValue, highValue) { name = "unity-slider" };
            highButton = new RepeatButton { name = "unity-high-button" };
            hierarchy.Add(lowButton);
            hierarchy.Add(slider);
            hierarchy.Add(highButton);
        }

        public Slider slider { get; }
        public RepeatButton lowButton { get; }
        public RepeatButton highButton { get; }
        public SliderDirection direction { get; set; }
        public float lowValue { get; set; }
        public float highValue { get; set; }

        /// <summary>
        /// Held apart from slider here: setting it moves no slider, slider changes never reach it,
        /// and lowValue and highValue don't reach the slider either; Unity's Scroller reads and
        /// writes all three through its slider.
        /// </summary>
        public float value
        {
            get => m_Value;
            set
            {
                var v = Math.Max(lowValue, Math.Min(highValue, value));
                if (m_Value == v) return;
                m_Value = v;
                valueChanged?.Invoke(v);
            }
        }

        internal void SetQuiet(float v) => m_Value = v;
    }

    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }

    /// <summary>A viewport over a content container; the offset is kept within the content's extent.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content;
        Vector2 m_Offset;

        public ScrollView() : this(ScrollViewMode.Vertical) { }

        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            m_Content = new VisualElement { name = "unity-content-container" };
            contentViewport.hierarchy.Add(m_Content);
            hierarchy.Add(contentViewport);
            verticalScroller = new Scroller(0f, 0f, v => ApplyOffset(new Vector2(m_Offset.x, v)), SliderDirection.Vertical) { name = "unity-vertical-scroller" };
            horizontalScroller = new Scroller(0f, 0f, v => ApplyOffset(new Vector2(v, m_Offset.y)), SliderDirection.Horizontal) { name = "unity-horizontal-scroller" };
            hierarchy.Add(verticalScroller);
            hierarchy.Add(horizontalScroller);
            // Both scrollers stay hidden in this stub whatever the visibility settings and content
            // size; Unity shows them as those settings and the overflow require.
            verticalScroller.style.display = DisplayStyle.None;
            horizontalScroller.style.display = DisplayStyle.None;
        }

        public override VisualElement contentContainer => m_Content;
        public VisualElement contentViewport { get; }
        public Scroller verticalScroller { get; }
        public Scroller horizontalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; }
        public float scrollDecelerationRate { get; set; }
        public float elasticity { get; set; }
        public float verticalPageSize { get; set; }
        public float horizontalPageSize { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18f;

        public Vector2 scrollOffset
        {
            get => m_Offset;
            set
            {
                UpdateRange();
                var clamped = new Vector2(Math.Max(0f, Math.Min(horizontalScroller.highValue, value.x)),
                    Math.Max(0f, Math.Min(verticalScroller.highValue, value.y)));
                if (clamped == m_Offset) return;
                m_Offset = clamped;
                horizontalScroller.value = clamped.x;
                verticalScroller.value = clamped.y;
            }
        }

        /// <summary>
        /// Only stores the offset and flags layout here; Unity also shifts the content container by
        /// the negative offset, which this stub never does.
        /// </summary>
        void ApplyOffset(Vector2 offset)
        {
            m_Offset = offset;
            LayoutChanged();
        }

        void UpdateRange()
        {
            var content = m_Content.layout;
            var view = contentViewport.layout;
            float h = float.IsNaN(content.height) || float.IsNaN(view.height) ? 0f : Math.Max(0f, content.height - view.height);
            float w = float.IsNaN(content.width) || float.IsNaN(view.width) ? 0f : Math.Max(0f, content.width - view.width);
            verticalScroller.highValue = h;
            horizontalScroller.highValue = w;
        }

        public void ScrollTo(VisualElement child)
        {
            // Returns silently here; Unity throws for a null child or one outside the content
            // container.
            if (child == null || !m_Content.Contains(child)) return;
            UpdateRange();
            var top = child.worldBound.y - m_Content.worldBound.y;
            var bottom = top + child.layout.height;
            var viewHeight = contentViewport.layout.height;
            // Only the vertical offset is adjusted in this stub; Unity can also scroll
            // horizontally to the child.
            if (top < m_Offset.y) scrollOffset = new Vector2(m_Offset.x, top);
            else if (bottom > m_Offset.y + viewHeight) scrollOffset = new Vector2(m_Offset.x, bottom - viewHeight);
        }
    }

    /// <summary>The root of a cloned UXML template; keeps the template it came from.</summary>
    public class TemplateContainer : BindableElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
        public VisualTreeAsset templateSource { get; internal set; }
    }

    // Q / Query
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name;
        readonly string[] classes;

        internal UQueryBuilder(VisualElement root, string name, string[] classes)
        {
            this.root = root;
            this.name = name;
            this.classes = classes;
        }

        internal bool Match(VisualElement e)
        {
            if (e is not T) return false;
            if (name != null && e.name != name) return false;
            if (classes != null) foreach (var c in classes) if (c != null && !e.ClassListContains(c)) return false;
            return true;
        }

        IEnumerable<T> Walk()
        {
            if (root == null) yield break;
            var stack = new Stack<VisualElement>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (Match(e)) yield return (T)e;
                for (int i = e.hierarchy.childCount - 1; i >= 0; i--) stack.Push(e.hierarchy[i]);
            }
        }

        public List<T> ToList() => Walk().ToList();
        public void ToList(List<T> results) => results.AddRange(Walk());
        public T First() => Walk().FirstOrDefault();
        public T Last() => Walk().LastOrDefault();
        public T AtIndex(int index) => Walk().ElementAtOrDefault(index);
        public void ForEach(Action<T> funcCall) { foreach (var e in Walk().ToList()) funcCall(e); }
        /// <summary>
        /// Takes a snapshot in this stub; Unity's UQueryState runs the query again on each use, so
        /// elements added later are found.
        /// </summary>
        public UQueryState<T> Build() => new UQueryState<T>(Walk().ToList());
        public UQueryBuilder<T> Name(string n) => new UQueryBuilder<T>(root, n, classes);
        public UQueryBuilder<T> Class(string c) => new UQueryBuilder<T>(root, name, (classes ?? Array.Empty<string>()).Append(c).ToArray());
    }

    public struct UQueryState<T> : IEnumerable<T> where T : VisualElement
    {
        readonly List<T> items;
        internal UQueryState(List<T> items) { this.items = items; }
        public T First() => items.FirstOrDefault();
        public List<T> ToList() => new List<T>(items);
        public void ForEach(Action<T> funcCall) { foreach (var e in items) funcCall(e); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className }).First();

        public static T Q<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
            => new UQueryBuilder<T>(e, name, classes).First();

        public static VisualElement Q(this VisualElement e, string name = null, string className = null)
            => e.Q<VisualElement>(name, className);

        public static VisualElement Q(this VisualElement e, string name = null, params string[] classes)
            => new UQueryBuilder<VisualElement>(e, name, classes).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => new UQueryBuilder<T>(e, name, className == null ? null : new[] { className });

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, params string[] classes) where T : VisualElement
            => new UQueryBuilder<T>(e, name, classes);

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null)
            => new UQueryBuilder<VisualElement>(e, name, className == null ? null : new[] { className });

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, params string[] classes)
            => new UQueryBuilder<VisualElement>(e, name, classes);
    }
}
