// Stand-in for the Unity engine (UI Toolkit): style value types and style enums, as the client uses them.
using System;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Each style value pairs a value with a StyleKeyword. Building one from a plain value sets the
    /// keyword to Undefined, building one from a keyword leaves the value at its default, and
    /// equality compares both parts. Length is a number with a pixel or percent unit, and a bare
    /// float converts to pixels.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum LengthUnit { Pixel, Percent }

    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        public bool Equals(Length other) => value.Equals(other.value) && unit == other.unit;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct Angle
    {
        readonly float degrees;
        public Angle(float value) { degrees = value; }
        public float value => degrees;
        public float ToDegrees() => degrees;
        public float ToRadians() => degrees * (float)(Math.PI / 180.0);
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
        public Scale(Vector3 scale) { value = scale; }
    }

    public struct TransformOrigin
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public TransformOrigin(Length x, Length y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
    }

    public struct FontDefinition
    {
        public Font font { get; set; }
        public UnityEngine.TextCore.Text.FontAsset fontAsset { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(UnityEngine.TextCore.Text.FontAsset f) => new FontDefinition { fontAsset = f };
    }

    /// <summary>A style value: either a value or a keyword (Null = not set).</summary>
    public struct StyleLength
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);

        public bool Equals(StyleLength other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<Length>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleLength other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleLength a, StyleLength b) => a.Equals(b);
        public static bool operator !=(StyleLength a, StyleLength b) => !a.Equals(b);
    }

    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0f; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);

        public bool Equals(StyleFloat other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<float>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleFloat other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleFloat a, StyleFloat b) => a.Equals(b);
        public static bool operator !=(StyleFloat a, StyleFloat b) => !a.Equals(b);
    }

    public struct StyleInt
    {
        public int value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleInt(int v) => new StyleInt(v);
        public static implicit operator StyleInt(StyleKeyword k) => new StyleInt(k);

        public bool Equals(StyleInt other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<int>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleInt other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleInt a, StyleInt b) => a.Equals(b);
        public static bool operator !=(StyleInt a, StyleInt b) => !a.Equals(b);
    }

    public struct StyleColor
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);

        public bool Equals(StyleColor other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<Color>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleColor other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleColor a, StyleColor b) => a.Equals(b);
        public static bool operator !=(StyleColor a, StyleColor b) => !a.Equals(b);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);

        public bool Equals(StyleEnum<T> other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<T>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.Equals(b);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !a.Equals(b);
    }

    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);

        public bool Equals(StyleTranslate other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<Translate>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleTranslate other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleTranslate a, StyleTranslate b) => a.Equals(b);
        public static bool operator !=(StyleTranslate a, StyleTranslate b) => !a.Equals(b);
    }

    public struct StyleScale
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);

        public bool Equals(StyleScale other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<Scale>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleScale other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleScale a, StyleScale b) => a.Equals(b);
        public static bool operator !=(StyleScale a, StyleScale b) => !a.Equals(b);
    }

    public struct StyleTransformOrigin
    {
        public TransformOrigin value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTransformOrigin(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTransformOrigin(TransformOrigin v) => new StyleTransformOrigin(v);
        public static implicit operator StyleTransformOrigin(StyleKeyword k) => new StyleTransformOrigin(k);

        public bool Equals(StyleTransformOrigin other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<TransformOrigin>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleTransformOrigin other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleTransformOrigin a, StyleTransformOrigin b) => a.Equals(b);
        public static bool operator !=(StyleTransformOrigin a, StyleTransformOrigin b) => !a.Equals(b);
    }

    public struct StyleFontDefinition
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);

        public bool Equals(StyleFontDefinition other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<FontDefinition>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleFontDefinition other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleFontDefinition a, StyleFontDefinition b) => a.Equals(b);
        public static bool operator !=(StyleFontDefinition a, StyleFontDefinition b) => !a.Equals(b);
    }

    public struct StyleFont
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);

        public bool Equals(StyleFont other) => keyword == other.keyword && System.Collections.Generic.EqualityComparer<Font>.Default.Equals(value, other.value);
        public override bool Equals(object obj) => obj is StyleFont other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(keyword, value);
        public static bool operator ==(StyleFont a, StyleFont b) => a.Equals(b);
        public static bool operator !=(StyleFont a, StyleFont b) => !a.Equals(b);
    }

    /// <summary>
    /// This is a class in this stub, so it can be null and two instances with the same name are not
    /// equal; in Unity, CustomStyleProperty&lt;T&gt; is a struct that compares by name.
    /// </summary>
    public class CustomStyleProperty<T>
    {
        public string name { get; }
        public CustomStyleProperty(string propertyName) { name = propertyName; }
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }
}
