/*
 * Stores a pin's drawing sizes, where its tip sits above targets and the screen margins that bound
 * it, as a ScriptableObject asset read through read-only properties. EdgeRect turns one of two
 * margin sets, desktop or touch, into a canvas rectangle for a given canvas size.
 */
using UnityEngine;
namespace ALRALOR.HUD
{
    /// <summary>
    /// Lets instances be created from the Unity Assets create menu, with the given default file
    /// name.
    /// </summary>
    [CreateAssetMenu(menuName = "U2/HUD/Nav Target Pin Config", fileName = "NavTargetPinConfig")]
    public sealed class NavTargetPinConfig : ScriptableObject
    {
        [Header("Булавка (размер постоянный, не по габариту объекта)")]
        [Tooltip("Длина ножки от острия до головки, ед. полотна."), SerializeField, Min(1f)] private float stemLength = 18f;
        [Tooltip("Толщина ножки-клина у головки, ед. полотна («Клюв» 0.27.7: 5)."), SerializeField, Min(0.5f)] private float stemBaseWidth = 5f;
        [Tooltip("Толщина ножки-клина на острие (на точке цели), ед. полотна («Клюв» 0.27.7: 0.6)."), SerializeField, Min(0f)] private float stemTipWidth = 0.6f;
        [Tooltip("Наружный радиус полой головки, ед. полотна."), SerializeField, Min(2f)] private float headRadius = 8f;
        [Tooltip("Толщина кольца головки, ед. полотна."), SerializeField, Min(1f)] private float headWidth = 3f;
        [Tooltip("Ширина тёмной обводки Outline вокруг булавки, ед. полотна."), SerializeField, Min(0f)] private float outlineWidth = 2f;
        [Tooltip("Кегль расстояния над головкой, ед. полотна."), SerializeField, Min(8f)] private float labelFontSize = 18f;
        [Tooltip("Зазор между головкой и расстоянием, ед. полотна."), SerializeField, Min(0f)] private float labelGap = 4f;
        [Header("Место острия над целью (0.27.8, Л4: «этажи» меток)")]
        [Tooltip("Зазор между верхним краем экранной проекции цели и остриём булавки, ед. полотна."), SerializeField, Min(0f)] private float tipGapAboveTarget = 6f;
        [Tooltip("Проекция цели ниже этой высоты — «мелкая», ед. полотна: остриё на постоянной высоте над целью."), SerializeField, Min(0f)] private float smallTargetHeight = 24f;
        [Tooltip("Постоянный подъём острия над экранной точкой мелкой цели, ед. полотна."), SerializeField, Min(0f)] private float smallTargetLift = 16f;
        [Header("Прямоугольник кромки — отступы от краёв полотна, ПК")]
        [Tooltip("Слева: колонка панелей корабля и радио (30…370)."), SerializeField, Min(0f)] private float edgeLeft = 380f;
        [Tooltip("Справа: колонка обзора и карточки объекта (−370…−30)."), SerializeField, Min(0f)] private float edgeRight = 380f;
        [Tooltip("Сверху: полоса заказа и лента курса (30…162)."), SerializeField, Min(0f)] private float edgeTop = 170f;
        [Tooltip("Снизу: спидометр и строка состояния (до 248 от низа)."), SerializeField, Min(0f)] private float edgeBottom = 260f;
        [Header("Прямоугольник кромки — режим касаний (раскладка TC-A-L: зоны стиков и BRAKE в боковых колонках)")]
        [SerializeField, Min(0f)] private float touchEdgeLeft = 380f;
        [SerializeField, Min(0f)] private float touchEdgeRight = 380f;
        [SerializeField, Min(0f)] private float touchEdgeTop = 170f;
        [SerializeField, Min(0f)] private float touchEdgeBottom = 260f;
        [Tooltip("Порядок сортировки собственного оверлей-канваса булавки."), SerializeField] private int sortingOrder = 96;

        /// <summary>Длина ножки от острия до головки.</summary>
        public float StemLength => this.stemLength;
        /// <summary>Толщина ножки у головки.</summary>
        public float StemBaseWidth => this.stemBaseWidth;
        /// <summary>Толщина ножки на острие.</summary>
        public float StemTipWidth => this.stemTipWidth;
        /// <summary>Наружный радиус голой головки.</summary>
        public float HeadRadius => this.headRadius;
        /// <summary>Толщина кольца головки.</summary>
        public float HeadWidth => this.headWidth;
        /// <summary>Ширина обводки.</summary>
        public float OutlineWidth => this.outlineWidth;
        /// <summary>Кегль расстояния.</summary>
        public float LabelFontSize => this.labelFontSize;
        /// <summary>Зазор головка→расстояние.</summary>
        public float LabelGap => this.labelGap;
        /// <summary>Порядок сортировки оверлей-канваса.</summary>
        public int SortingOrder => this.sortingOrder;
        /// <summary>Зазор между верхом проекции цели и остриём.</summary>
        public float TipGapAboveTarget => this.tipGapAboveTarget;
        /// <summary>Высота проекции «мелкой» цели.</summary>
        public float SmallTargetHeight => this.smallTargetHeight;
        /// <summary>Подъём острия мелкой цели.</summary>
        public float SmallTargetLift => this.smallTargetLift;

        /// <summary>Прямоугольник кромки на полотне по отступам от краёв и размеру полотна.</summary>
        public Rect EdgeRect(Vector2 canvasSize, bool touch)
        {
            // The touch flag picks a whole margin set, never a mix of fields from both sets.
            float l = touch ? this.touchEdgeLeft : this.edgeLeft, r = touch ? this.touchEdgeRight : this.edgeRight;
            float t = touch ? this.touchEdgeTop : this.edgeTop, b = touch ? this.touchEdgeBottom : this.edgeBottom;
            // The rectangle starts at the left and bottom margins, so y counts up from the bottom
            // edge, and width and height are clamped at zero. On a 1920×1080 canvas with the
            // defaults, x is 380, y is 260, width is 1920−380−380=1160 and height is
            // 1080−260−170=650. A canvas 600 wide gives a width of 0.
            return new Rect(l, b, Mathf.Max(0f, canvasSize.x - l - r), Mathf.Max(0f, canvasSize.y - b - t));
        }
    }
}
