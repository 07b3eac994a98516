// Stand-in for the Unity engine (uGUI, UnityEngine namespace): Canvas, CanvasGroup, CanvasRenderer. They keep
// the values set on them and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [Flags]
    public enum AdditionalCanvasShaderChannels { None = 0, TexCoord1 = 1, TexCoord2 = 2, TexCoord3 = 4, Normal = 8, Tangent = 16 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        /// <summary>Raised once a frame before the canvases would be drawn (after LateUpdate).</summary>
        public static event WillRenderCanvases preWillRenderCanvases;
        public static event WillRenderCanvases willRenderCanvases;

        static readonly List<Canvas> s_Canvases = new List<Canvas>();
        RenderMode m_RenderMode;
        float m_ScaleFactor = 1f;

        public Canvas()
        {
            UnityEngine.UIElements.UiRuntime.Init();
            s_Canvases.Add(this);
        }

        /// <summary>Root screen-space canvases cover the screen (their RectTransform is set as Unity drives it).</summary>
        void Fit()
        {
            if (gameObject == null || renderMode == RenderMode.WorldSpace || !isRootCanvas) return;
            (transform as RectTransform)?.FitToScreen(m_ScaleFactor);
        }

        internal static void RaiseRender()
        {
            s_Canvases.RemoveAll(c => c == null);
            foreach (var c in s_Canvases.ToArray()) c.Fit();
            preWillRenderCanvases?.Invoke();
            willRenderCanvases?.Invoke();
        }

        public static void ForceUpdateCanvases() => RaiseRender();

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; Fit(); } }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public float scaleFactor { get => m_ScaleFactor; set { m_ScaleFactor = value; Fit(); } }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float planeDistance { get; set; } = 100f;
        public bool pixelPerfect { get; set; }
        public bool overridePixelPerfect { get; set; }
        public int targetDisplay { get; set; }
        public Camera worldCamera { get; set; }
        public AdditionalCanvasShaderChannels additionalShaderChannels { get; set; }
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c != null) root = c;
                return root;
            }
        }
        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);
        public float renderOrder => sortingOrder;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class CanvasRenderer : Component
    {
        float m_Alpha = 1f;
        Color m_Color = Color.white;
        public bool cullTransparentMesh { get; set; }
        public bool cull { get; set; }
        /// <summary>
        /// absoluteDepth is fixed at 0 and hasMoved at false in this stub; Unity works both out as
        /// the canvas is drawn.
        /// </summary>
        public int absoluteDepth => 0;
        public bool hasMoved => false;
        public int materialCount { get; set; }
        public float GetAlpha() => m_Alpha;
        public void SetAlpha(float alpha) => m_Alpha = alpha;
        public Color GetColor() => m_Color;
        public void SetColor(Color color) => m_Color = color;
        /// <summary>
        /// Returns only this renderer's own alpha, whereas Unity's inherited alpha also multiplies
        /// in the alpha of every CanvasGroup above it, so a faded group does not dim anything here.
        /// </summary>
        public float GetInheritedAlpha() => m_Alpha;
        public void Clear() { }
        public void SetMesh(Mesh mesh) { }
        public void SetMaterial(Material material, int index) { }
        public void SetTexture(Texture texture) { }
    }
}
