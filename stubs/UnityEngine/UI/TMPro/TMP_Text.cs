// Stand-in for TextMeshPro (namespace TMPro): text components that keep their text and the properties set on
// them, font assets, and the text-info members in their plainest form (lines split at '\n', no wrapping; glyphs
// 0.55 em wide, lines one font line high).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64,
        Superscript = 128, Subscript = 256, Highlight = 512
    }

    public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }

    public enum HorizontalAlignmentOptions { Left = 0x1, Center = 0x2, Right = 0x4, Justified = 0x8, Flush = 0x10, Geometry = 0x20 }
    public enum VerticalAlignmentOptions { Top = 0x100, Middle = 0x200, Bottom = 0x400, Baseline = 0x800, Geometry = 0x1000, Capline = 0x2000 }

    public enum TextAlignmentOptions
    {
        TopLeft = 0x101, Top = 0x102, TopRight = 0x104, TopJustified = 0x108, TopFlush = 0x110, TopGeoAligned = 0x120,
        Left = 0x201, Center = 0x202, Right = 0x204, Justified = 0x208, Flush = 0x210, CenterGeoAligned = 0x220,
        BottomLeft = 0x401, Bottom = 0x402, BottomRight = 0x404, BottomJustified = 0x408, BottomFlush = 0x410, BottomGeoAligned = 0x420,
        BaselineLeft = 0x801, Baseline = 0x802, BaselineRight = 0x804, BaselineJustified = 0x808, BaselineFlush = 0x810, BaselineGeoAligned = 0x820,
        MidlineLeft = 0x1001, Midline = 0x1002, MidlineRight = 0x1004, MidlineJustified = 0x1008, MidlineFlush = 0x1010, MidlineGeoAligned = 0x1020,
        CaplineLeft = 0x2001, Capline = 0x2002, CaplineRight = 0x2004, CaplineJustified = 0x2008, CaplineFlush = 0x2010, CaplineGeoAligned = 0x2020,
        Converted = 0xFFFF
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextRenderFlags { DontRender = 0x0, Render = 0xFF }

    [Flags]
    public enum TMP_VertexDataUpdateFlags { None = 0x0, Vertices = 0x1, Uv0 = 0x2, Uv2 = 0x4, Uv4 = 0x8, Colors32 = 0x10, All = 0xFF }

    public enum AtlasPopulationMode { Static = 0, Dynamic = 1, DynamicOS = 2 }

    [Serializable]
    public struct TMP_FontWeightPair
    {
        public TMP_FontAsset regularTypeface;
        public TMP_FontAsset italicTypeface;
    }

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
        public int hashCode;
    }

    /// <summary>A font asset: the font it was made from, its face metrics, weights and fallbacks.</summary>
    public class TMP_FontAsset : TMP_Asset
    {
        static TMP_FontAsset s_Default;

        public Font sourceFontFile { get; private set; }
        public FaceInfo faceInfo { get; set; } = FaceInfo.Plain(90f);
        public TMP_FontWeightPair[] fontWeightTable { get; set; } = new TMP_FontWeightPair[10];
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;
        public int atlasWidth { get; set; } = 1024;
        public int atlasHeight { get; set; } = 1024;
        public Texture2D[] atlasTextures { get; set; } = Array.Empty<Texture2D>();

        /// <summary>
        /// This stub's CreateFontAsset sets only the name and the source font, and makes no
        /// material or atlas texture. TMP builds an atlas texture and a material for the new asset,
        /// so material and atlasTextures stay empty here.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name;
            asset.sourceFontFile = font;
            return asset;
        }

        /// <summary>
        /// HasCharacter, HasCharacters and TryAddCharacters return true for any input in this stub.
        /// TMP checks the asset's character table and can return false when a character is missing.
        /// </summary>
        public bool HasCharacter(char character) => true;
        public bool HasCharacters(string text) => true;
        public bool TryAddCharacters(string characters) => true;
        /// <summary>
        /// ClearFontAssetData does nothing in this stub. In TMP it clears the asset's glyph and
        /// character tables and its atlas data.
        /// </summary>
        public void ClearFontAssetData(bool setAtlasSizeToZero = false) { }

        /// <summary>The font a text falls back to when none is set (as TMP_Settings' default font).</summary>
        internal static TMP_FontAsset Default
        {
            get
            {
                if (s_Default == null)
                {
                    s_Default = CreateInstance<TMP_FontAsset>();
                    s_Default.name = "LiberationSans SDF";
                }
                return s_Default;
            }
        }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int stringLength;
        public bool isVisible;
        public int lineNumber;
        public int pageNumber;
        public int materialReferenceIndex;
        public int vertexIndex;
        public float pointSize;
        public float ascender;
        public float descender;
        public float baseLine;
        public float origin;
        public float xAdvance;
        public Vector3 bottomLeft, topLeft, topRight, bottomRight;
        public Color32 color;
        public FontStyles style;
    }

    public struct TMP_LineInfo
    {
        public int characterCount;
        public int visibleCharacterCount;
        public int firstCharacterIndex;
        public int firstVisibleCharacterIndex;
        public int lastCharacterIndex;
        public int lastVisibleCharacterIndex;
        public float length;
        public float lineHeight;
        public float ascender;
        public float baseline;
        public float descender;
        public float maxAdvance;
        public float width;
        public float marginLeft, marginRight;
        public TextAlignmentOptions alignment;
    }

    public struct TMP_MeshInfo
    {
        public Mesh mesh;
        public int vertexCount;
        public Vector3[] vertices;
        public Vector2[] uvs0;
        public Color32[] colors32;
        public int[] triangles;
        public Material material;
    }

    public struct TMP_WordInfo
    {
        public int firstCharacterIndex;
        public int lastCharacterIndex;
        public int characterCount;
    }

    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int spaceCount;
        public int wordCount;
        public int linkCount;
        public int lineCount;
        public int pageCount = 1;
        public int materialCount = 1;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
        public TMP_WordInfo[] wordInfo = new TMP_WordInfo[8];
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];
        public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[1];

        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }

        /// <summary>
        /// ClearMeshInfo and ClearAllMeshInfo are empty in this stub, while TMP clears the vertex
        /// data held in meshInfo.
        /// </summary>
        public void ClearMeshInfo(bool updateMesh) { }
        public void ClearAllMeshInfo() { }
        /// <summary>
        /// Array.Clone copies the structs but not the arrays inside them. The copy's vertices, uvs0
        /// and colors32 are the same arrays as in meshInfo, so edits to one show in the other.
        /// TMP's CopyMeshInfoVertexData makes separate copies of this vertex data.
        /// </summary>
        public TMP_MeshInfo[] CopyMeshInfoVertexData() => (TMP_MeshInfo[])meshInfo.Clone();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_Text = string.Empty;
        TMP_FontAsset m_Font;
        TMP_TextInfo m_TextInfo;
        bool m_InfoDirty = true;

        public virtual string text
        {
            get => m_Text;
            set
            {
                value ??= string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                m_InfoDirty = true;
                SetVerticesDirty();
            }
        }

        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        public void SetText(string sourceText, float arg0) => text = Format(sourceText, arg0);
        public void SetText(string sourceText, float arg0, float arg1) => text = Format(sourceText, arg0, arg1);
        public void SetText(string sourceText, float arg0, float arg1, float arg2) => text = Format(sourceText, arg0, arg1, arg2);
        public void SetText(System.Text.StringBuilder sourceText) => text = sourceText?.ToString();

        // TMP's {0}, {0:2} (two decimals) placeholders.
        static string Format(string source, params float[] args) =>
            System.Text.RegularExpressions.Regex.Replace(source ?? string.Empty, @"\{(\d)(?::(\d))?\}", m =>
            {
                int i = m.Groups[1].Value[0] - '0';
                if (i >= args.Length) return m.Value;
                return m.Groups[2].Success ? args[i].ToString("F" + m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture)
                    : args[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
            });

        public TMP_FontAsset font
        {
            get => m_Font != null ? m_Font : TMP_FontAsset.Default;
            set { m_Font = value; m_InfoDirty = true; SetVerticesDirty(); }
        }

        public Material fontSharedMaterial { get; set; }
        public Material fontMaterial { get; set; }
        float m_FontSize = 36f;
        public float fontSize { get => m_FontSize; set { m_FontSize = value; m_InfoDirty = true; SetVerticesDirty(); } }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public FontWeight fontWeight { get; set; } = FontWeight.Regular;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

        public HorizontalAlignmentOptions horizontalAlignment
        {
            get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value);
        }

        public VerticalAlignmentOptions verticalAlignment
        {
            get => (VerticalAlignmentOptions)((int)alignment & 0xFF00);
            set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF) | (int)value);
        }

        public float characterSpacing { get; set; }
        public float wordSpacing { get; set; }
        public float lineSpacing { get; set; }
        public float paragraphSpacing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public bool enableWordWrapping
        {
            get => textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
            set => textWrappingMode = value ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        }

        public bool richText { get; set; } = true;
        public bool enableKerning { get; set; } = true;
        public bool extraPadding { get; set; }
        public bool isOverlay { get; set; }
        public bool parseCtrlCharacters { get; set; } = true;
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public int maxVisibleWords { get; set; } = 99999;
        public int firstVisibleCharacter { get; set; }
        public int pageToDisplay { get; set; } = 1;
        public Vector4 margin { get; set; }
        public Color32 faceColor { get; set; } = new Color32(255, 255, 255, 255);
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public bool autoSizeTextContainer { get; set; }
        /// <summary>
        /// isTextOverflowing and isTextTruncated stay false in this stub whatever the text and
        /// rect. TMP sets both from its layout against the rect.
        /// </summary>
        public bool isTextOverflowing => false;
        public bool isTextTruncated => false;
        public TextRenderFlags renderMode { get; set; } = TextRenderFlags.Render;
        public bool havePropertiesChanged { get => m_InfoDirty; set => m_InfoDirty |= value; }

        /// <summary>The text as it reads on screen: rich-text tags removed.</summary>
        public string GetParsedText() => richText ? UnityEngine.UIElements.RichText.Strip(m_Text) : m_Text;

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_TextInfo == null || m_InfoDirty) ForceMeshUpdate();
                return m_TextInfo;
            }
        }

        /// <summary>
        /// Both arguments are ignored and no mesh is generated; only the text info is rebuilt and
        /// the dirty flag cleared. TMP regenerates the text mesh here.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            m_TextInfo = GetTextInfo(m_Text);
            m_InfoDirty = false;
        }

        /// <summary>Lays the text out in the plainest way and reports it as TMP's text info.</summary>
        public TMP_TextInfo GetTextInfo(string source)
        {
            // This stub's layout ignores enableAutoSizing, fontSizeMin and fontSizeMax, the
            // maxVisible limits, firstVisibleCharacter, margins and any alignment offset. Every
            // line starts at x = 0 at the stored fontSize, while TMP applies these settings when
            // laying text out.
            var info = new TMP_TextInfo(this);
            var plain = richText ? UnityEngine.UIElements.RichText.Strip(source ?? string.Empty) : source ?? string.Empty;
            var face = font.faceInfo;
            float scale = face.pointSize > 0 ? fontSize / face.pointSize * face.scale : 1f;
            float lineHeight = LineHeight();
            var lines = plain.Split('\n');
            info.characterCount = plain.Length;
            info.lineCount = lines.Length;
            info.characterInfo = new TMP_CharacterInfo[Math.Max(8, plain.Length)];
            info.lineInfo = new TMP_LineInfo[Math.Max(2, lines.Length)];
            int index = 0, visible = 0;
            for (int line = 0; line < lines.Length; line++)
            {
                float baseline = -face.ascentLine * scale - line * lineHeight;
                int first = index;
                float x = 0f;
                foreach (char c in lines[line])
                {
                    bool isVisible = !char.IsWhiteSpace(c);
                    float advance = GlyphAdvance();
                    info.characterInfo[index] = new TMP_CharacterInfo
                    {
                        character = c, index = index, stringLength = 1, isVisible = isVisible, lineNumber = line,
                        materialReferenceIndex = 0, vertexIndex = isVisible ? visible * 4 : 0, pointSize = fontSize,
                        baseLine = baseline, ascender = baseline + face.ascentLine * scale, descender = baseline + face.descentLine * scale,
                        origin = x, xAdvance = x + advance,
                        bottomLeft = new Vector3(x, baseline + face.descentLine * scale), topLeft = new Vector3(x, baseline + face.ascentLine * scale),
                        topRight = new Vector3(x + advance, baseline + face.ascentLine * scale), bottomRight = new Vector3(x + advance, baseline + face.descentLine * scale),
                        color = color, style = fontStyle
                    };
                    if (isVisible) visible++;
                    if (c == ' ') info.spaceCount++;
                    x += advance;
                    index++;
                }
                // visibleCharacterCount is left at zero. firstVisibleCharacterIndex and
                // lastVisibleCharacterIndex are the line's first and last characters even when
                // they are whitespace. TMP counts and indexes only the visible characters of each
                // line.
                info.lineInfo[line] = new TMP_LineInfo
                {
                    characterCount = index - first, firstCharacterIndex = first, lastCharacterIndex = Math.Max(first, index - 1),
                    firstVisibleCharacterIndex = first, lastVisibleCharacterIndex = Math.Max(first, index - 1),
                    baseline = baseline, ascender = baseline + face.ascentLine * scale, descender = baseline + face.descentLine * scale,
                    lineHeight = lineHeight, length = x, width = x, maxAdvance = x, alignment = alignment
                };
                if (line < lines.Length - 1 && index < plain.Length)
                {
                    info.characterInfo[index] = new TMP_CharacterInfo { character = '\n', index = index, lineNumber = line, baseLine = baseline };
                    index++;
                }
            }
            // Only wordCount is set; wordInfo keeps its default eight empty entries, whereas TMP
            // fills wordInfo with each word's character range.
            info.wordCount = plain.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
            info.meshInfo = new[]
            {
                new TMP_MeshInfo
                {
                    vertexCount = visible * 4, vertices = new Vector3[Math.Max(4, visible * 4)], uvs0 = new Vector2[Math.Max(4, visible * 4)],
                    colors32 = Fill(new Color32[Math.Max(4, visible * 4)], color), triangles = new int[Math.Max(6, visible * 6)]
                }
            };
            return info;
        }

        static Color32[] Fill(Color32[] colors, Color32 c)
        {
            for (int i = 0; i < colors.Length; i++) colors[i] = c;
            return colors;
        }

        float GlyphAdvance() => fontSize * 0.55f + characterSpacing * fontSize * 0.01f;

        float LineHeight()
        {
            var face = font.faceInfo;
            float scale = face.pointSize > 0 ? fontSize / face.pointSize * face.scale : 1f;
            return face.lineHeight * scale + lineSpacing * fontSize * 0.01f;
        }

        public Vector2 GetPreferredValues() => GetPreferredValues(m_Text, 0f, 0f);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(m_Text, width, height);

        /// <summary>Width of the longest line and height of all lines (no wrapping).</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            // width and height are ignored in this stub. TMP uses them as the space to lay the
            // text out in, which can wrap lines and change the result.
            var info = GetTextInfo(text);
            float w = 0f;
            for (int i = 0; i < info.lineCount; i++) w = Math.Max(w, info.lineInfo[i].width);
            float h = string.IsNullOrEmpty(text) ? 0f : info.lineCount * LineHeight();
            return new Vector2(w + margin.x + margin.z, h + margin.y + margin.w);
        }

        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues().y;
        public float renderedWidth => preferredWidth;
        public float renderedHeight => preferredHeight;
        public float flexibleWidth => -1f;
        public float flexibleHeight => -1f;
        public float minWidth => 0f;
        public float minHeight => 0f;

        /// <summary>Bounds of the text relative to the pivot, from the plain layout.</summary>
        public Bounds textBounds
        {
            // textBounds here is the preferred size placed inside the rect by the alignment's
            // horizontal and vertical parts. TMP computes it from the extents of the laid-out
            // characters.
            get
            {
                var size = GetPreferredValues();
                var r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, size.x, size.y);
                int h = (int)alignment & 0xFF, v = (int)alignment & 0xFF00;
                float x = h == (int)HorizontalAlignmentOptions.Right ? r.xMax - size.x
                    : h == (int)HorizontalAlignmentOptions.Center ? r.center.x - size.x / 2f : r.xMin;
                float top = v == (int)VerticalAlignmentOptions.Bottom ? r.yMin + size.y
                    : v == (int)VerticalAlignmentOptions.Middle ? r.center.y + size.y / 2f : r.yMax;
                return new Bounds(new Vector3(x + size.x / 2f, top - size.y / 2f, 0f), new Vector3(size.x, size.y, 0f));
            }
        }

        public Bounds bounds => textBounds;

        /// <summary>
        /// UpdateVertexData is empty in this stub, so edits to textInfo.meshInfo never reach a
        /// mesh. In TMP it pushes that edited vertex data to the mesh.
        /// </summary>
        public void UpdateVertexData() { }
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }
        public void UpdateMeshPadding() { }
        public void SetAllDirty(bool x) => SetAllDirty();
        public override void SetVerticesDirty() { m_InfoDirty = true; base.SetVerticesDirty(); }
        /// <summary>
        /// ClearMesh is empty in this stub, while TMP clears the text's mesh geometry.
        /// </summary>
        public void ClearMesh() { }
        public void CrossFadeAlphaText(float alpha) { }
        public override string ToString() => $"{GetType().Name} '{m_Text}'";
    }

    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>The world-space TextMeshPro component.</summary>
    public class TextMeshPro : TMP_Text
    {
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public Renderer renderer => GetComponent<Renderer>();
    }
}

namespace UnityEngine.TextCore
{
    /// <summary>Face metrics of a font; the stand-in's plain font is 0.8 em ascent, 0.2 em descent, 1.2 em line.</summary>
    [Serializable]
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public string styleName { get; set; }
        public int faceIndex { get; set; }
        public float pointSize { get; set; }
        public float scale { get; set; }
        public int unitsPerEM { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float meanLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
        public float superscriptOffset { get; set; }
        public float superscriptSize { get; set; }
        public float subscriptOffset { get; set; }
        public float subscriptSize { get; set; }
        public float underlineOffset { get; set; }
        public float underlineThickness { get; set; }
        public float strikethroughOffset { get; set; }
        public float strikethroughThickness { get; set; }
        public float tabWidth { get; set; }

        internal static FaceInfo Plain(float pointSize) => new FaceInfo
        {
            familyName = "Plain", styleName = "Regular", pointSize = pointSize, scale = 1f, unitsPerEM = 1000,
            lineHeight = pointSize * 1.2f, ascentLine = pointSize * 0.8f, capLine = pointSize * 0.7f, meanLine = pointSize * 0.5f,
            baseline = 0f, descentLine = -pointSize * 0.2f, tabWidth = pointSize * 2f
        };
    }
}

namespace UnityEngine.TextCore.Text
{
    /// <summary>UI Toolkit's font asset: its face metrics.</summary>
    public class FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; } = FaceInfo.Plain(90f);
        public Font sourceFontFile { get; set; }

        /// <summary>
        /// This stub's CreateFontAsset stores only the name and source font and uses the fixed
        /// plain face metrics, not metrics read from the font. Unity builds the asset's atlas and
        /// material and takes the face metrics from the font file.
        /// </summary>
        public static FontAsset CreateFontAsset(Font font)
        {
            if (font == null) return null;
            var asset = CreateInstance<FontAsset>();
            asset.name = font.name;
            asset.sourceFontFile = font;
            return asset;
        }
    }
}
