/*
 * A ScriptableObject asset holds the HUD's colours, so they can be changed in the asset rather
 * than in scene code. Most colours are serialized fields behind read-only properties. Their
 * initializers are only the values a newly created asset starts with, because Unity keeps the
 * values already stored in an existing asset. Five properties near the end build a fixed Color32
 * on every read and have no serialized field, so they can't be changed through the asset at all.
 */
using UnityEngine;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Централизованная палитра HUD-cockpit: холодная, напряжённая, контрастная.
    /// Цвета — дар проекта (ADR-0054, forge-поворот: не жёсткие числа в сцене).
    /// Янтарь — основной этап и HUD chrome; cold white #E8DCC6 — интерактивный текст;
    /// зелёный — FA:ON и Target Focus; красный — предупреждения; cold blue — CYA.
    /// Лишних цветов нет. Цвет никогда не единственный носитель смысла.
    /// </summary>
    [CreateAssetMenu(fileName = "HudPalette", menuName = "ALRALOR/HUD Palette")]
    public sealed class HudPalette : ScriptableObject
    {
        /// <summary>
        /// Each of these properties only returns the matching serialized field declared further
        /// down. Adding a colour here also needs a field, or the property has nothing to return.
        /// </summary>
        public Color InteractionRailBackground => interactionRailBackground;
        public Color InteractionPanelBackground => interactionPanelBackground;
        public Color InteractionHeaderBackground => interactionHeaderBackground;
        public Color InteractionText => interactionText;
        public Color InteractionSecondary => interactionSecondary;
        public Color InteractionMuted => interactionMuted;
        public Color InteractionDisabled => interactionDisabled;
        public Color InteractionDivider => interactionDivider;
        public Color InteractionDisabledKeyBorder => interactionDisabledKeyBorder;
        public Color InteractionButtonInk => interactionButtonInk;
        public Color InteractionKeyBorder => interactionKeyBorder;
        public Color InteractionProgressBackground => interactionProgressBackground;
        public Color InteractionProgressBorder => interactionProgressBorder;
        public Color InteractionFulfilled => interactionFulfilled;
        public Color InteractionSensorSubdued => interactionSensorSubdued;
        public Color InteractionControlsBackground => interactionControlsBackground;
        public Color InteractionControlsLabel => interactionControlsLabel;
        public Color InteractionUnknownContact => interactionUnknownContact;
        public Color InteractionNeutralContact => interactionNeutralContact;

        /// <summary>
        /// All three amber values share the same RGB and differ only in alpha: 0xFF is fully
        /// opaque, 0x99 is 153/255 = 0.6 and 0xB3 is 179/255 ≈ 0.7. Editing the hue of one doesn't
        /// carry over to the other two.
        /// </summary>
        [Header("Янтарь — основной акцент")]
        [SerializeField] private Color amber = new Color32(0xFF, 0xAA, 0x33, 0xFF);
        [SerializeField] private Color amberDim = new Color32(0xFF, 0xAA, 0x33, 0x99);
        [SerializeField] private Color amberTick = new Color32(0xFF, 0xAA, 0x33, 0xB3);

        [Header("Зелёный — FA:ON и Target Focus")]
        [SerializeField] private Color green = new Color32(0x97, 0xBD, 0x76, 0xFF);

        [Header("Красный — предупреждения")]
        [SerializeField] private Color warn = new Color32(0xFF, 0x82, 0x73, 0xFF);

        /// <summary>
        /// Both panel backgrounds share an RGB and differ only in opacity: 0xD9 ≈ 0.85 and 0x99 =
        /// 0.6. The root background is fully opaque.
        /// </summary>
        [Header("Фоны")]
        [SerializeField] private Color rootBackground = new Color32(0x1A, 0x18, 0x15, 0xFF);
        [SerializeField] private Color panelBackground = new Color32(0x3A, 0x28, 0x18, 0xD9);
        [SerializeField] private Color panelBackgroundLight = new Color32(0x3A, 0x28, 0x18, 0x99);

        /// <summary>
        /// The thin and strong frames reuse amber's RGB at alpha 0x66 = 0.4 and 0xCC = 0.8. The
        /// target frame is the only frame colour off the amber hue.
        /// </summary>
        [Header("Рамки")]
        [SerializeField] private Color frameThin = new Color32(0xFF, 0xAA, 0x33, 0x66);
        [SerializeField] private Color frameStrong = new Color32(0xFF, 0xAA, 0x33, 0xCC);
        [SerializeField] private Color frameTarget = new Color32(0x7A, 0xAA, 0x52, 0xCC);

        /// <summary>
        /// The Header attribute applies only to the next field. The interaction fields that follow
        /// have no header of their own, so the inspector lists them under this one.
        /// </summary>
        [Header("Холодные роли-оси (ADR-0055, active) + обводка меток")]
        [SerializeField] private Color command = new Color32(0x4D, 0xA6, 0xFF, 0xFF);
        [SerializeField] private Color outline = new Color32(0x1F, 0x1A, 0x16, 0xFF);

        /// <summary>
        /// The rail and panel backgrounds share an RGB written as float channels and differ only in
        /// alpha, 0.72 against 0.92. Float literals and Color32 hex bytes are interchangeable here,
        /// because Color32 converts each byte as value/255.
        /// </summary>
        [SerializeField] private Color interactionRailBackground = new Color(0.078431375f, 0.0627451f, 0.043137256f, 0.72f);
        [SerializeField] private Color interactionPanelBackground = new Color(0.078431375f, 0.0627451f, 0.043137256f, 0.92f);
        [SerializeField] private Color interactionHeaderBackground = new Color(0.22745098f, 0.15686275f, 0.09411765f, 0.34f);
        [SerializeField] private Color interactionText = new Color32(0xF2, 0xED, 0xE0, 0xFF);
        [SerializeField] private Color interactionSecondary = new Color32(0xC8, 0x91, 0x3C, 0xFF);
        [SerializeField] private Color interactionMuted = new Color32(0x7A, 0x66, 0x42, 0xFF);
        [SerializeField] private Color interactionDisabled = new Color32(0x4A, 0x3F, 0x30, 0xFF);
        [SerializeField] private Color interactionDivider = new Color32(0x2B, 0x25, 0x1D, 0xFF);
        [SerializeField] private Color interactionDisabledKeyBorder = new Color32(0x3A, 0x32, 0x26, 0xFF);
        [SerializeField] private Color interactionButtonInk = new Color32(0x12, 0x16, 0x0F, 0xFF);
        [SerializeField] private Color interactionKeyBorder = new Color(0.078431375f, 0.07058824f, 0.0627451f, 0.5f);
        [SerializeField] private Color interactionProgressBackground = new Color32(0x24, 0x1D, 0x14, 0xFF);
        /// <summary>
        /// The float channels equal amber's bytes divided by 255: 0xAA = 170/255 ≈ 0.667 and 0x33 =
        /// 51/255 = 0.2. This border is amber at alpha 0.22, but it is stored separately and won't
        /// follow edits to the amber field.
        /// </summary>
        [SerializeField] private Color interactionProgressBorder = new Color(1f, 0.6666667f, 0.2f, 0.22f);
        /// <summary>
        /// The default matches the green field's bytes, but the two are independent fields.
        /// Changing green in an asset leaves this one as it was.
        /// </summary>
        [SerializeField] private Color interactionFulfilled = new Color32(0x97, 0xBD, 0x76, 0xFF);
        [SerializeField] private Color interactionSensorSubdued = new Color32(0x7D, 0x6F, 0x59, 0xFF);
        [SerializeField] private Color interactionControlsBackground = new Color(0.043137256f, 0.039215688f, 0.03529412f, 0.75f);
        [SerializeField] private Color interactionControlsLabel = new Color32(0x5A, 0x4A, 0x34, 0xFF);
        /// <summary>
        /// The default has the same bytes as the hard-coded Text property below. Only this field
        /// can be edited per asset.
        /// </summary>
        [Tooltip("UO unknown contact #E8DCC6; это знание об объекте, а не доступность действия.")]
        [SerializeField] private Color interactionUnknownContact = new Color32(0xE8, 0xDC, 0xC6, 0xFF);
        [Tooltip("CN/ST identified neutral contact #E5C23A; роль маркера, не кнопки.")]
        [SerializeField] private Color interactionNeutralContact = new Color32(0xE5, 0xC2, 0x3A, 0xFF);

        /// <summary>
        /// These properties have no backing field and return a new fixed Color32 on each read. They
        /// aren't serialized, so every asset returns the same values.
        /// </summary>
        public Color RadarGrid => new Color32(0x6B, 0x65, 0x4E, 0xFF);
        public Color RadioButtonHover => new Color32(0x4A, 0x32, 0x19, 0xFF);
        public Color Text => new Color32(0xE8, 0xDC, 0xC6, 0xFF);
        public Color Energy => new Color32(0x73, 0xC5, 0xDB, 0xFF);
        public Color Track => new Color32(0x24, 0x1F, 0x18, 0xFF);
        /// <summary>
        /// The accessors from here down expose the serialized accent, background, frame, command
        /// and outline fields unchanged.
        /// </summary>
        public Color Amber => amber;
        public Color AmberDim => amberDim;
        public Color AmberTick => amberTick;
        public Color Green => green;
        public Color Warn => warn;
        public Color RootBackground => rootBackground;
        public Color PanelBackground => panelBackground;
        public Color PanelBackgroundLight => panelBackgroundLight;
        public Color FrameThin => frameThin;
        public Color FrameStrong => frameStrong;
        public Color FrameTarget => frameTarget;
        public Color Command => command;
        public Color Outline => outline;
    }
}
