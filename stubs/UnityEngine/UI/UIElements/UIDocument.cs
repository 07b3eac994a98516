// Stand-in for the Unity engine (UI Toolkit): UIDocument and PanelSettings. A document's root is cloned from its
// VisualTreeAsset when the document is enabled (or first read) and dropped when it is disabled, as in Unity.
using System;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Building a document clones its asset into a container that ignores picking and is absolutely
    /// positioned against all four edges. Attaching reinserts that root after the leading document
    /// roots in the panel whose sortingOrder is not greater, so roots with equal orders keep their
    /// attach order.
    /// </summary>
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }
    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public class PanelSettings : ScriptableObject
    {
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float sortingOrder { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public float match { get; set; }
        public float scale { get; set; } = 1f;
        public float referenceDpi { get; set; } = 96f;
        public float fallbackDpi { get; set; } = 96f;
        public bool clearColor { get; set; }
        public Color colorClearValue { get; set; } = Color.clear;
        public StyleSheet themeStyleSheet { get; set; }
    }

    [DefaultExecutionOrder(-100)]
    [DisallowMultipleComponent]
    public sealed class UIDocument : MonoBehaviour
    {
        [SerializeField] PanelSettings m_PanelSettings;
        [SerializeField] VisualTreeAsset sourceAsset;
        [SerializeField] float m_SortingOrder;
        DocumentRoot m_Root;
        Panel m_Panel;

        public PanelSettings panelSettings
        {
            get => m_PanelSettings;
            set
            {
                if (m_PanelSettings == value) return;
                m_PanelSettings = value;
                if (m_Root != null) Attach();
            }
        }

        public VisualTreeAsset visualTreeAsset
        {
            get => sourceAsset;
            set
            {
                sourceAsset = value;
                if (m_Root == null) return;
                m_Root.hierarchy.Clear();
                m_Root.styleSheets.Clear();
                sourceAsset?.CloneTree(m_Root);
                m_Root.templateSource = sourceAsset;
            }
        }

        public float sortingOrder
        {
            get => m_SortingOrder;
            set { m_SortingOrder = value; if (m_Root != null) Attach(); }
        }

        /// <summary>
        /// Always null in this stub; in Unity it gives the UIDocument this one is nested under, if
        /// any.
        /// </summary>
        public UIDocument parentUI => null;
        public IRuntimePanel runtimePanel => m_Root != null ? m_Panel : null;

        /// <summary>The root of this document's tree; null while the document is disabled.</summary>
        public VisualElement rootVisualElement
        {
            get
            {
                if (m_Root == null && enabled && gameObject != null && gameObject.activeInHierarchy) Build();
                return m_Root;
            }
        }

        void OnEnable()
        {
            if (m_Root == null) Build();
        }

        void OnDisable()
        {
            if (m_Root == null) return;
            m_Root.RemoveFromHierarchy();
            m_Root = null;
        }

        void Build()
        {
            UiRuntime.Init();
            m_Root = new DocumentRoot(this, sourceAsset != null ? sourceAsset.name : null) { name = gameObject.name + "-container" };
            m_Root.templateSource = sourceAsset;
            m_Root.pickingMode = PickingMode.Ignore;
            m_Root.style.position = Position.Absolute;
            m_Root.style.left = 0f; m_Root.style.top = 0f; m_Root.style.right = 0f; m_Root.style.bottom = 0f;
            sourceAsset?.CloneTree(m_Root);
            Attach();
        }

        /// <summary>Puts the root into its panel, among the other documents in sorting order.</summary>
        void Attach()
        {
            m_Panel = Panel.For(m_PanelSettings);
            m_Panel.selectableGameObject = gameObject;
            var tree = m_Panel.visualTree;
            m_Root.RemoveFromHierarchy();
            int index = 0;
            while (index < tree.hierarchy.childCount
                && tree.hierarchy[index] is DocumentRoot other && other.Document.m_SortingOrder <= m_SortingOrder) index++;
            tree.hierarchy.Insert(index, m_Root);
        }

        internal static UIDocument Of(VisualElement root) => (root as DocumentRoot)?.Document;
    }

    internal sealed class DocumentRoot : TemplateContainer
    {
        public readonly UIDocument Document;
        public DocumentRoot(UIDocument document, string templateId) : base(templateId) { Document = document; }
    }
}
