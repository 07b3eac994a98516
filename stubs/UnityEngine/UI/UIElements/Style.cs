// Stand-in for the Unity engine (UI Toolkit): inline styles that read back what was set, and resolved styles
// computed in the plainest way (inline value, else the matching USS rule, else the inherited or initial value).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Only part of Unity's IStyle is declared here; properties such as flexWrap, alignContent and
    /// backgroundImage are absent.
    /// </summary>
    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength minWidth { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength maxHeight { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<Align> alignItems { get; set; }
        StyleEnum<Align> alignSelf { get; set; }
        StyleEnum<Justify> justifyContent { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor unityBackgroundImageTintColor { get; set; }
        StyleLength fontSize { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleLength letterSpacing { get; set; }
        StyleTranslate translate { get; set; }
        StyleScale scale { get; set; }
        StyleTransformOrigin transformOrigin { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        Position position { get; }
        float left { get; }
        float top { get; }
        float right { get; }
        float bottom { get; }
        float width { get; }
        float height { get; }
        StyleFloat minWidth { get; }
        StyleFloat minHeight { get; }
        StyleFloat maxWidth { get; }
        StyleFloat maxHeight { get; }
        float marginLeft { get; }
        float marginTop { get; }
        float marginRight { get; }
        float marginBottom { get; }
        float paddingLeft { get; }
        float paddingTop { get; }
        float paddingRight { get; }
        float paddingBottom { get; }
        float borderLeftWidth { get; }
        float borderTopWidth { get; }
        float borderRightWidth { get; }
        float borderBottomWidth { get; }
        float borderTopLeftRadius { get; }
        float borderTopRightRadius { get; }
        float borderBottomLeftRadius { get; }
        float borderBottomRightRadius { get; }
        Color borderLeftColor { get; }
        Color borderTopColor { get; }
        Color borderRightColor { get; }
        Color borderBottomColor { get; }
        FlexDirection flexDirection { get; }
        float flexGrow { get; }
        float flexShrink { get; }
        Align alignItems { get; }
        Justify justifyContent { get; }
        WhiteSpace whiteSpace { get; }
        float opacity { get; }
        Color color { get; }
        Color backgroundColor { get; }
        float fontSize { get; }
        Font unityFont { get; }
        FontDefinition unityFontDefinition { get; }
        FontStyle unityFontStyleAndWeight { get; }
        TextAnchor unityTextAlign { get; }
        float letterSpacing { get; }
        Translate translate { get; }
        Scale scale { get; }
    }

    /// <summary>Inline style of an element: keeps each value set, keyed by its USS property name.</summary>
    internal sealed class InlineStyle : IStyle
    {
        readonly VisualElement owner;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public InlineStyle(VisualElement owner) { this.owner = owner; }

        internal bool TryGet(string property, out object value) => values.TryGetValue(property, out value);

        T Get<T>(string p, T unset) => values.TryGetValue(p, out var v) ? (T)v : unset;

        void Set(string p, object value, StyleKeyword keyword)
        {
            // Both Null and Initial remove the inline value here, so a matching USS rule or the
            // inherited value applies again. In Unity only Null does that, and Initial forces the
            // property's initial value over any stylesheet rule.
            if (keyword == StyleKeyword.Null || keyword == StyleKeyword.Initial) values.Remove(p);
            else values[p] = value;
            owner.LayoutChanged();
        }

        StyleLength L(string p) => Get(p, new StyleLength(StyleKeyword.Null));
        void L(string p, StyleLength v) => Set(p, v, v.keyword);
        StyleFloat F(string p) => Get(p, new StyleFloat(StyleKeyword.Null));
        void F(string p, StyleFloat v) => Set(p, v, v.keyword);
        StyleColor C(string p) => Get(p, new StyleColor(StyleKeyword.Null));
        void C(string p, StyleColor v) => Set(p, v, v.keyword);
        StyleEnum<T> E<T>(string p) where T : struct, IConvertible => Get(p, new StyleEnum<T>(StyleKeyword.Null));
        void E<T>(string p, StyleEnum<T> v) where T : struct, IConvertible => Set(p, v, v.keyword);

        public StyleEnum<DisplayStyle> display { get => E<DisplayStyle>("display"); set => E("display", value); }
        public StyleEnum<Visibility> visibility { get => E<Visibility>("visibility"); set => E("visibility", value); }
        public StyleEnum<Position> position { get => E<Position>("position"); set => E("position", value); }
        public StyleLength left { get => L("left"); set => L("left", value); }
        public StyleLength top { get => L("top"); set => L("top", value); }
        public StyleLength right { get => L("right"); set => L("right", value); }
        public StyleLength bottom { get => L("bottom"); set => L("bottom", value); }
        public StyleLength width { get => L("width"); set => L("width", value); }
        public StyleLength height { get => L("height"); set => L("height", value); }
        public StyleLength minWidth { get => L("min-width"); set => L("min-width", value); }
        public StyleLength minHeight { get => L("min-height"); set => L("min-height", value); }
        public StyleLength maxWidth { get => L("max-width"); set => L("max-width", value); }
        public StyleLength maxHeight { get => L("max-height"); set => L("max-height", value); }
        public StyleLength marginLeft { get => L("margin-left"); set => L("margin-left", value); }
        public StyleLength marginTop { get => L("margin-top"); set => L("margin-top", value); }
        public StyleLength marginRight { get => L("margin-right"); set => L("margin-right", value); }
        public StyleLength marginBottom { get => L("margin-bottom"); set => L("margin-bottom", value); }
        public StyleLength paddingLeft { get => L("padding-left"); set => L("padding-left", value); }
        public StyleLength paddingTop { get => L("padding-top"); set => L("padding-top", value); }
        public StyleLength paddingRight { get => L("padding-right"); set => L("padding-right", value); }
        public StyleLength paddingBottom { get => L("padding-bottom"); set => L("padding-bottom", value); }
        public StyleFloat borderLeftWidth { get => F("border-left-width"); set => F("border-left-width", value); }
        public StyleFloat borderTopWidth { get => F("border-top-width"); set => F("border-top-width", value); }
        public StyleFloat borderRightWidth { get => F("border-right-width"); set => F("border-right-width", value); }
        public StyleFloat borderBottomWidth { get => F("border-bottom-width"); set => F("border-bottom-width", value); }
        public StyleLength borderTopLeftRadius { get => L("border-top-left-radius"); set => L("border-top-left-radius", value); }
        public StyleLength borderTopRightRadius { get => L("border-top-right-radius"); set => L("border-top-right-radius", value); }
        public StyleLength borderBottomLeftRadius { get => L("border-bottom-left-radius"); set => L("border-bottom-left-radius", value); }
        public StyleLength borderBottomRightRadius { get => L("border-bottom-right-radius"); set => L("border-bottom-right-radius", value); }
        public StyleColor borderLeftColor { get => C("border-left-color"); set => C("border-left-color", value); }
        public StyleColor borderTopColor { get => C("border-top-color"); set => C("border-top-color", value); }
        public StyleColor borderRightColor { get => C("border-right-color"); set => C("border-right-color", value); }
        public StyleColor borderBottomColor { get => C("border-bottom-color"); set => C("border-bottom-color", value); }
        public StyleEnum<FlexDirection> flexDirection { get => E<FlexDirection>("flex-direction"); set => E("flex-direction", value); }
        public StyleFloat flexGrow { get => F("flex-grow"); set => F("flex-grow", value); }
        public StyleFloat flexShrink { get => F("flex-shrink"); set => F("flex-shrink", value); }
        public StyleLength flexBasis { get => L("flex-basis"); set => L("flex-basis", value); }
        public StyleEnum<Align> alignItems { get => E<Align>("align-items"); set => E("align-items", value); }
        public StyleEnum<Align> alignSelf { get => E<Align>("align-self"); set => E("align-self", value); }
        public StyleEnum<Justify> justifyContent { get => E<Justify>("justify-content"); set => E("justify-content", value); }
        public StyleEnum<Overflow> overflow { get => E<Overflow>("overflow"); set => E("overflow", value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => E<WhiteSpace>("white-space"); set => E("white-space", value); }
        public StyleFloat opacity { get => F("opacity"); set => F("opacity", value); }
        public StyleColor color { get => C("color"); set => C("color", value); }
        public StyleColor backgroundColor { get => C("background-color"); set => C("background-color", value); }
        public StyleColor unityBackgroundImageTintColor { get => C("-unity-background-image-tint-color"); set => C("-unity-background-image-tint-color", value); }
        public StyleLength fontSize { get => L("font-size"); set => L("font-size", value); }
        public StyleLength letterSpacing { get => L("letter-spacing"); set => L("letter-spacing", value); }
        public StyleFont unityFont { get => Get("-unity-font", new StyleFont(StyleKeyword.Null)); set => Set("-unity-font", value, value.keyword); }
        public StyleFontDefinition unityFontDefinition { get => Get("-unity-font-definition", new StyleFontDefinition(StyleKeyword.Null)); set => Set("-unity-font-definition", value, value.keyword); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => E<FontStyle>("-unity-font-style"); set => E("-unity-font-style", value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => E<TextAnchor>("-unity-text-align"); set => E("-unity-text-align", value); }
        public StyleTranslate translate { get => Get("translate", new StyleTranslate(StyleKeyword.Null)); set => Set("translate", value, value.keyword); }
        public StyleScale scale { get => Get("scale", new StyleScale(StyleKeyword.Null)); set => Set("scale", value, value.keyword); }
        public StyleTransformOrigin transformOrigin { get => Get("transform-origin", new StyleTransformOrigin(StyleKeyword.Null)); set => Set("transform-origin", value, value.keyword); }
    }

    /// <summary>The values an element ends up with, computed on read.</summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        static readonly HashSet<string> Inherited = new HashSet<string>
        {
            "color", "font-size", "visibility", "white-space", "-unity-font", "-unity-font-definition",
            "-unity-font-style", "-unity-text-align", "letter-spacing"
        };

        readonly VisualElement e;
        public ResolvedStyle(VisualElement e) { this.e = e; }

        /// <summary>The inline value, else the USS declaration; for inherited properties, the parent's.</summary>
        internal static bool TryFind(VisualElement e, string property, out object inline, out string uss)
        {
            for (var cur = e; cur != null; cur = cur.hierarchy.parent)
            {
                if (cur.m_Style.TryGet(property, out inline)) { uss = null; return true; }
                uss = StyleSheetMatcher.Lookup(cur, property);
                if (uss != null && uss != "initial")
                {
                    if (uss == "inherit") { if (cur.hierarchy.parent == null) return false; continue; }
                    return true;
                }
                if (!Inherited.Contains(property)) break;
            }
            inline = null; uss = null;
            return false;
        }

        static float Number(VisualElement e, string property, float initial, Func<float> basis = null)
        {
            if (!TryFind(e, property, out var inline, out var uss)) return initial;
            Length? len = inline switch
            {
                StyleLength l when l.keyword == StyleKeyword.Undefined => l.value,
                StyleLength => null,
                StyleFloat f when f.keyword == StyleKeyword.Undefined => new Length(f.value),
                StyleFloat => null,
                _ => UssValue.ParseLength(uss)
            };
            if (len == null) return initial;
            return len.Value.unit == LengthUnit.Percent ? (basis?.Invoke() ?? 0f) * len.Value.value / 100f : len.Value.value;
        }

        static Color ColorOf(VisualElement e, string property, Color initial)
        {
            if (!TryFind(e, property, out var inline, out var uss)) return initial;
            if (inline is StyleColor c) return c.value;
            return UssValue.ParseColor(uss, e) ?? initial;
        }

        static T EnumOf<T>(VisualElement e, string property, T initial) where T : struct, IConvertible
        {
            if (!TryFind(e, property, out var inline, out var uss)) return initial;
            if (inline is StyleEnum<T> s) return s.value;
            return UssValue.ParseEnum<T>(uss) ?? initial;
        }

        StyleFloat Optional(string property, Func<float> basis)
        {
            if (!TryFind(e, property, out var inline, out var uss)) return new StyleFloat(StyleKeyword.None);
            if (inline is StyleLength l && l.keyword != StyleKeyword.Undefined) return new StyleFloat(l.keyword);
            if (inline == null && UssValue.ParseLength(uss) == null) return new StyleFloat(StyleKeyword.Auto);
            return Number(e, property, 0f, basis);
        }

        float ParentWidth() => e.hierarchy.parent?.layout.width ?? e.layout.width;
        float ParentHeight() => e.hierarchy.parent?.layout.height ?? e.layout.height;

        /// <summary>
        /// Every property is recomputed from the inline style and the USS rules on each read, so a
        /// change shows at once. In Unity, resolved values only follow a change after the next
        /// style and layout update.
        /// </summary>
        public DisplayStyle display => EnumOf(e, "display", DisplayStyle.Flex);
        public Visibility visibility => EnumOf(e, "visibility", Visibility.Visible);
        public Position position => EnumOf(e, "position", Position.Relative);
        public float left => e.layout.x;
        public float top => e.layout.y;
        public float right => Number(e, "right", 0f, ParentWidth);
        public float bottom => Number(e, "bottom", 0f, ParentHeight);
        public float width => e.layout.width;
        public float height => e.layout.height;
        public StyleFloat minWidth => Optional("min-width", ParentWidth);
        public StyleFloat minHeight => Optional("min-height", ParentHeight);
        public StyleFloat maxWidth => Optional("max-width", ParentWidth);
        public StyleFloat maxHeight => Optional("max-height", ParentHeight);
        public float marginLeft => Number(e, "margin-left", 0f, ParentWidth);
        public float marginTop => Number(e, "margin-top", 0f, ParentWidth);
        public float marginRight => Number(e, "margin-right", 0f, ParentWidth);
        public float marginBottom => Number(e, "margin-bottom", 0f, ParentWidth);
        public float paddingLeft => Number(e, "padding-left", 0f, ParentWidth);
        public float paddingTop => Number(e, "padding-top", 0f, ParentWidth);
        public float paddingRight => Number(e, "padding-right", 0f, ParentWidth);
        public float paddingBottom => Number(e, "padding-bottom", 0f, ParentWidth);
        public float borderLeftWidth => Number(e, "border-left-width", 0f);
        public float borderTopWidth => Number(e, "border-top-width", 0f);
        public float borderRightWidth => Number(e, "border-right-width", 0f);
        public float borderBottomWidth => Number(e, "border-bottom-width", 0f);
        public float borderTopLeftRadius => Number(e, "border-top-left-radius", 0f, () => e.layout.width);
        public float borderTopRightRadius => Number(e, "border-top-right-radius", 0f, () => e.layout.width);
        public float borderBottomLeftRadius => Number(e, "border-bottom-left-radius", 0f, () => e.layout.width);
        public float borderBottomRightRadius => Number(e, "border-bottom-right-radius", 0f, () => e.layout.width);
        public Color borderLeftColor => ColorOf(e, "border-left-color", Color.clear);
        public Color borderTopColor => ColorOf(e, "border-top-color", Color.clear);
        public Color borderRightColor => ColorOf(e, "border-right-color", Color.clear);
        public Color borderBottomColor => ColorOf(e, "border-bottom-color", Color.clear);
        public FlexDirection flexDirection => EnumOf(e, "flex-direction", FlexDirection.Column);
        public float flexGrow => Number(e, "flex-grow", 0f);
        public float flexShrink => Number(e, "flex-shrink", 1f);
        public Align alignItems => EnumOf(e, "align-items", Align.Stretch);
        public Justify justifyContent => EnumOf(e, "justify-content", Justify.FlexStart);
        public WhiteSpace whiteSpace => EnumOf(e, "white-space", WhiteSpace.Normal);
        public float opacity => Number(e, "opacity", 1f);
        public Color color => ColorOf(e, "color", Color.black);
        public Color backgroundColor => ColorOf(e, "background-color", Color.clear);
        public float fontSize => Number(e, "font-size", 12f, () => e.hierarchy.parent?.resolvedStyle.fontSize ?? 12f);
        public Font unityFont => TryFind(e, "-unity-font", out var v, out _) && v is StyleFont f ? f.value : null;
        public FontDefinition unityFontDefinition => TryFind(e, "-unity-font-definition", out var v, out _) && v is StyleFontDefinition f
            ? f.value : new FontDefinition { font = unityFont };
        public FontStyle unityFontStyleAndWeight => EnumOf(e, "-unity-font-style", FontStyle.Normal);
        public TextAnchor unityTextAlign => EnumOf(e, "-unity-text-align", TextAnchor.UpperLeft);
        public float letterSpacing => Number(e, "letter-spacing", 0f);
        public Translate translate => TryFind(e, "translate", out var v, out _) && v is StyleTranslate t ? t.value : new Translate(0f, 0f);
        public Scale scale => TryFind(e, "scale", out var v, out _) && v is StyleScale s ? s.value : new Scale(Vector3.one);
    }

    /// <summary>Custom (--name) properties from the USS rules that match an element.</summary>
    internal sealed class CustomStyleAccess : ICustomStyle
    {
        readonly VisualElement e;
        public CustomStyleAccess(VisualElement e) { this.e = e; }

        string Raw(string name) => StyleSheetMatcher.Lookup(e, name);

        public bool TryGetValue(CustomStyleProperty<float> property, out float value)
        {
            value = 0f;
            var raw = Raw(property.name);
            return raw != null && float.TryParse(raw.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public bool TryGetValue(CustomStyleProperty<int> property, out int value)
        {
            value = 0;
            var raw = Raw(property.name);
            return raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        public bool TryGetValue(CustomStyleProperty<bool> property, out bool value)
        {
            value = false;
            var raw = Raw(property.name);
            return raw != null && bool.TryParse(raw, out value);
        }

        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value)
        {
            var parsed = UssValue.ParseColor(Raw(property.name), e);
            value = parsed ?? Color.clear;
            return parsed != null;
        }

        public bool TryGetValue(CustomStyleProperty<string> property, out string value)
        {
            value = Raw(property.name)?.Trim('"', '\'');
            return value != null;
        }
    }
}
