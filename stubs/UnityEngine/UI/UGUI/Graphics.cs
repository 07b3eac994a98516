// Stand-in for the Unity engine (uGUI, UnityEngine.UI): graphics, images, the vertex helper, masks and effects.
// They keep the values set on them; OnPopulateMesh runs when a graphic is marked dirty, and its vertices are kept.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct UIVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector4 tangent;
        public Color32 color;
        public Vector4 uv0, uv1, uv2, uv3;
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255), normal = new Vector3(0, 0, -1), tangent = new Vector4(1, 0, 0, -1) };
    }

    /// <summary>Collects the vertices and triangles a graphic makes.</summary>
    public class VertexHelper : IDisposable
    {
        readonly List<UIVertex> m_Verts = new List<UIVertex>();
        readonly List<int> m_Indices = new List<int>();

        public VertexHelper() { }
        public int currentVertCount => m_Verts.Count;
        public int currentIndexCount => m_Indices.Count;
        internal IReadOnlyList<UIVertex> vertices => m_Verts;
        internal IReadOnlyList<int> indices => m_Indices;

        public void Clear() { m_Verts.Clear(); m_Indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => m_Verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0, 0));
        public void AddVert(UIVertex v) => m_Verts.Add(v);
        public void AddTriangle(int idx0, int idx1, int idx2) { m_Indices.Add(idx0); m_Indices.Add(idx1); m_Indices.Add(idx2); }
        public void AddUIVertexQuad(UIVertex[] verts)
        {
            int start = m_Verts.Count;
            for (int i = 0; i < 4; i++) m_Verts.Add(verts[i]);
            AddTriangle(start, start + 1, start + 2);
            AddTriangle(start + 2, start + 3, start);
        }
        public void PopulateUIVertex(ref UIVertex vertex, int i) => vertex = m_Verts[i];
        public void SetUIVertex(UIVertex vertex, int i) => m_Verts[i] = vertex;
        public void GetUIVertexStream(List<UIVertex> stream) { stream.Clear(); foreach (var i in m_Indices) stream.Add(m_Verts[i]); }
        public void AddUIVertexTriangleStream(List<UIVertex> verts)
        {
            int start = m_Verts.Count;
            m_Verts.AddRange(verts);
            for (int i = 0; i < verts.Count; i++) m_Indices.Add(start + i);
        }
        /// <summary>
        /// Empty here, so the mesh gets none of the collected vertices; Unity writes them into it.
        /// </summary>
        public void FillMesh(Mesh mesh) { }
        public void Dispose() { }
    }

    public interface IMeshModifier { void ModifyMesh(VertexHelper verts); }
    public interface IMaterialModifier { Material GetModifiedMaterial(Material baseMaterial); }
    public interface IClippable { void RecalculateClipping(); }
    public interface IMaskable { void RecalculateMasking(); }
    public interface ICanvasElement { void Rebuild(CanvasUpdate executing); Transform transform { get; } }
    public enum CanvasUpdate { Prelayout = 0, Layout = 1, PostLayout = 2, PreRender = 3, LatePreRender = 4, MaxUpdateValue = 5 }

    [RequireComponent(typeof(RectTransform), typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color m_Color = Color.white;
        bool m_VerticesDirty = true;
        readonly VertexHelper m_Mesh = new VertexHelper();

        /// <summary>
        /// Always null here; Unity returns its built-in default UI material.
        /// </summary>
        public static Material defaultGraphicMaterial { get; } = null;
        public virtual Color color { get => m_Color; set { if (m_Color == value) return; m_Color = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        public Vector4 raycastPadding { get; set; }
        public virtual Material material { get; set; }
        public virtual Material materialForRendering => material;
        public virtual Material defaultMaterial => defaultGraphicMaterial;
        public virtual Texture mainTexture => null;
        public int depth => 0;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public CanvasRenderer canvasRenderer
        {
            get
            {
                var r = GetComponent<CanvasRenderer>();
                return r != null ? r : gameObject.AddComponent<CanvasRenderer>();
            }
        }

        public virtual void SetAllDirty() { SetVerticesDirty(); SetMaterialDirty(); SetLayoutDirty(); }
        /// <summary>
        /// Both are empty here, so nothing is queued for a layout or material rebuild; Unity
        /// registers the graphic for those rebuilds.
        /// </summary>
        public virtual void SetLayoutDirty() { }
        public virtual void SetMaterialDirty() { }
        public virtual void SetVerticesDirty() => m_VerticesDirty = true;
        public virtual void SetRaycastDirty() { }

        /// <summary>Builds the mesh now if it is dirty (the stand-in's "render").</summary>
        public virtual void Rebuild(CanvasUpdate update)
        {
            if (!m_VerticesDirty) return;
            m_VerticesDirty = false;
            OnPopulateMesh(m_Mesh);
            foreach (var modifier in GetComponents<IMeshModifier>())
                if (modifier is not Behaviour b || b.enabled) modifier.ModifyMesh(m_Mesh);
        }

        internal VertexHelper builtMesh => m_Mesh;

        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            Color32 c = color;
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>
        /// Sets the graphic's own color at once and ignores duration, time scale and useRGB; Unity
        /// tweens the CanvasRenderer color over the duration and leaves Graphic.color unchanged.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a);
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha, bool useRGB) => CrossFadeColor(targetColor, duration, ignoreTimeScale, useAlpha);
        /// <summary>
        /// Sets the renderer alpha at once instead of tweening it over the duration as Unity does.
        /// </summary>
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => canvasRenderer.SetAlpha(alpha);
        /// <summary>
        /// Ignores the point and camera and consults no CanvasGroup or other raycast filter above
        /// the graphic, which Unity's Graphic.Raycast does.
        /// </summary>
        public virtual bool Raycast(Vector2 sp, Camera eventCamera) => raycastTarget && isActiveAndEnabled;
        public virtual void SetNativeSize() { }
        public virtual void GraphicUpdateComplete() { }
        public virtual void LayoutComplete() { }

        internal static readonly List<Graphic> s_Active = new List<Graphic>();

        protected override void OnEnable() { base.OnEnable(); s_Active.Add(this); SetAllDirty(); }
        protected override void OnDisable() { s_Active.Remove(this); base.OnDisable(); }

        /// <summary>Rebuilds the dirty meshes of the enabled graphics (once a frame, where Unity renders).</summary>
        internal static void RebuildAll()
        {
            foreach (var g in s_Active.ToArray())
            {
                if (g == null || !g.isActiveAndEnabled) continue;
                try { g.Rebuild(CanvasUpdate.PreRender); }
                catch (Exception e) { Debug.LogException(e, g); }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic, IClippable, IMaskable, IMaterialModifier
    {
        public bool maskable { get; set; } = true;
        public bool isMaskingGraphic { get; set; }
        public virtual void RecalculateClipping() { }
        public virtual void RecalculateMasking() { }
        public virtual Material GetModifiedMaterial(Material baseMaterial) => baseMaterial;
        public virtual void SetClipRect(Rect clipRect, bool validRect) { }
        public virtual void Cull(Rect clipRect, bool validRect) { }
    }

    /// <summary>
    /// Image adds no mesh code of its own, so every type and fill setting still yields the plain
    /// quad from Graphic, unlike Unity's sliced, tiled and filled meshes.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin90 { BottomLeft, TopLeft, TopRight, BottomRight }
        public enum Origin180 { Bottom, Left, Top, Right }
        public enum Origin360 { Bottom, Right, Top, Left }

        Sprite m_Sprite;
        public Sprite sprite { get => m_Sprite; set { m_Sprite = value; SetAllDirty(); } }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        float m_FillAmount = 1f;
        public float fillAmount { get => m_FillAmount; set { m_FillAmount = Mathf.Clamp01(value); SetVerticesDirty(); } }
        public bool fillCenter { get; set; } = true;
        public bool preserveAspect { get; set; }
        public bool useSpriteMesh { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public float alphaHitTestMinimumThreshold { get; set; }
        /// <summary>
        /// Always false here; Unity reports true when the active sprite has a border.
        /// </summary>
        public bool hasBorder => false;
        /// <summary>
        /// Uses only sprite and ignores overrideSprite, while Unity takes the texture of the active
        /// sprite, which is the override when one is set.
        /// </summary>
        public override Texture mainTexture => m_Sprite != null ? m_Sprite.texture : null;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
        public override Texture mainTexture => texture;
    }

    /// <summary>The legacy uGUI text: keeps its text and settings.</summary>
    public class Text : MaskableGraphic
    {
        string m_Text = string.Empty;
        public virtual string text { get => m_Text; set { m_Text = value ?? string.Empty; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool alignByGeometry { get; set; }
        /// <summary>
        /// Measures from text and fontSize alone and ignores the font, style, line spacing and wrap
        /// settings that Unity's text generator takes into account.
        /// </summary>
        public float preferredWidth => UnityEngine.UIElements.TextMeasure.Measure(text, fontSize).x;
        public float preferredHeight => UnityEngine.UIElements.TextMeasure.Measure(text, fontSize).y;
    }

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class RectMask2D : UIBehaviour, IClippable
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
        public Rect canvasRect => (transform as RectTransform)?.rect ?? new Rect(0, 0, 0, 0);
        public void RecalculateClipping() { }
        public void AddClippable(IClippable clippable) { }
        public void RemoveClippable(IClippable clippable) { }
        /// <summary>
        /// The clipping methods are empty and Mask does no stencil work, so in this stub neither
        /// masks nor RectMask2D hide anything; Unity clips their children.
        /// </summary>
        public void PerformClipping() { }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
        public Graphic graphic => GetComponent<Graphic>();
        public RectTransform rectTransform => transform as RectTransform;
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
    }

    public abstract class BaseMeshEffect : UIBehaviour, IMeshModifier
    {
        protected Graphic graphic => GetComponent<Graphic>();
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// Leaves the mesh untouched; Unity's Shadow adds an offset copy of the vertices and
        /// Outline adds four.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }

    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public LayerMask blockingMask { get; set; }
        public override Camera eventCamera
        {
            get
            {
                var c = GetComponent<Canvas>();
                return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera;
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters, Millimeters, Inches, Points, Picas }

        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96;
        public float defaultSpriteDPI { get; set; } = 96;
        public float dynamicPixelsPerUnit { get; set; } = 1;

        /// <summary>The canvas scale factor this scaler gives on the current screen.</summary>
        internal float ComputeScale()
        {
            switch (uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                {
                    float w = Screen.width / Math.Max(1f, referenceResolution.x), h = Screen.height / Math.Max(1f, referenceResolution.y);
                    return screenMatchMode switch
                    {
                        ScreenMatchMode.Expand => Math.Min(w, h),
                        ScreenMatchMode.Shrink => Math.Max(w, h),
                        _ => (float)Math.Pow(2, Mathf.Lerp((float)Math.Log(w, 2), (float)Math.Log(h, 2), matchWidthOrHeight))
                    };
                }
                // ConstantPhysicalSize also falls through to scaleFactor in this stub; Unity works
                // out that scale from the screen DPI, using fallbackScreenDPI and
                // defaultSpriteDPI.
                default: return scaleFactor;
            }
        }

        protected override void OnEnable() { base.OnEnable(); Apply(); }
        protected virtual void Update() => Apply();

        void Apply()
        {
            var canvas = GetComponent<Canvas>();
            // Only the scale factor is pushed to the canvas here; Unity's scaler also sets the
            // canvas referencePixelsPerUnit.
            if (canvas != null) canvas.scaleFactor = ComputeScale();
        }
    }
}
