/*
 * Holds a touch control layout preset as a Unity asset and turns it into a runtime snapshot.
 * ToData copies every serialized field into a new TouchLayoutData. Callers may change that
 * snapshot's public fields per page without touching the asset. When the main stick side is Right,
 * TouchLayoutData mirrors the move and yaw areas to the opposite canvas edge, and Resolve then
 * turns the areas into canvas rectangles through TouchArea.ToCanvasRect. Checksum joins the fields
 * into one pipe-separated invariant-culture string and hashes it with 32-bit FNV-1a into eight hex
 * digits.
 */
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ALRALOR.Input
{
    /// <summary>
    /// Пресет сенсорной раскладки: области органов, тонкая настройка стиков, вид,
    /// камера, режим устройства и диагностика пробной страницы.
    /// </summary>
    [CreateAssetMenu(fileName = "TouchLayout", menuName = "U2/Input/Touch Layout", order = 20)]
    public sealed class TouchLayoutConfig : ScriptableObject
    {
        /// <summary>
        /// Defaults to an empty string, and ToData turns a null into an empty string, so the
        /// snapshot's Id is never null.
        /// </summary>
        [Tooltip("Идентификатор раскладки: он же значение ?layout= и строка паспорта.")]
        [SerializeField] private string layoutId = string.Empty;

        /// <summary>Идентификатор раскладки: он же значение ?layout= и строка паспорта.</summary>
        public string LayoutId => layoutId;
        /// <summary>
        /// Copied as is. Checksum writes it as its integer value, so renumbering the enum members
        /// changes every stored checksum.
        /// </summary>
        [SerializeField] private TouchLayoutKind kind;

        /// <summary>
        /// In TouchLayoutData only the move and yaw areas follow this side; the brake, FA and
        /// action buttons keep the side stored in their own TouchArea.
        /// </summary>
        [Tooltip("Сторона основного стика. Right зеркалит все области (смысл осей не меняется).")]
        [SerializeField] private TouchSide mainStickSide;

        // ---------------------------------------------------- области (единицы полотна)
        [Header("Области (ед. полотна HUD; x — от края своей стороны, y — от нижнего края)")]
        [SerializeField] private TouchArea moveArea;
        [SerializeField] private TouchArea yawArea;
        [SerializeField] private TouchArea brakeButton;
        /// <summary>
        /// An FA or action area with both width and height at zero means the layout has no such
        /// button, and Resolve gives Rect.zero for it; the brake button has no such check.
        /// </summary>
        [SerializeField] private TouchArea faButton;
        [SerializeField] private TouchArea actionButton;

        // ---------------------------------------------------- тонкая настройка
        [Header("Стик перемещения")]
        [SerializeField] private TouchStickShape moveShape;
        [SerializeField] private TouchAnchorMode anchorMode;
        [SerializeField] private TouchAxisTuning move;
        [Header("Полоса поворота")]
        [SerializeField] private TouchAxisTuning yaw;
        [SerializeField] private float yawSensitivity;

        // ---------------------------------------------------- минимумы проверки
        [Header("Минимумы проверки")]
        [SerializeField] private float minBrakeSize;
        [SerializeField] private float minButtonSize;
        [SerializeField] private float minGap;

        // ---------------------------------------------------- вид
        [Header("Вид")]
        [SerializeField] private float knobRadius;
        [SerializeField] private float labelFontSize;
        [SerializeField] private float idleAlpha;
        [SerializeField] private float activeAlpha;
        [SerializeField] private float zoneAlpha;
        [SerializeField] private float zoneLineWidth;

        // ---------------------------------------------------- камера
        [Header("Камера")]
        [SerializeField] private float touchCameraZoom = 1f;
        [SerializeField] private float touchCameraHeight = 1f;

        // ---------------------------------------------------- облёт камеры (U2-qdpv.17)
        [Header("Облёт камеры пальцем по свободному месту")]
        [Tooltip("Скорость облёта по горизонтали, градусы на ед. полотна (как скорость мыши ПК).")]
        [SerializeField] private float cameraOrbitYawSpeed;
        [Tooltip("Скорость облёта по вертикали, градусы на ед. полотна (как скорость мыши ПК).")]
        [SerializeField] private float cameraOrbitPitchSpeed;
        [Tooltip("Порог начала облёта, ед. полотна: до него касание — «без движения».")]
        [SerializeField] private float cameraOrbitThreshold;

        // ---------------------------------------------------- приближение щипком (U2-qdpv.19)
        [Header("Приближение камеры щипком")]
        [Tooltip("Чувствительность щипка: приращение дальности (ед. зума колеса мыши) на единицу относительного изменения расстояния между пальцами.")]
        [SerializeField] private float cameraPinchSensitivity;
        [Tooltip("Порог начала щипка, ед. полотна: до него изменение расстояния между пальцами — не щипок.")]
        [SerializeField] private float cameraPinchThreshold;

        // ---------------------------------------------------- выбор цели тапом (0.27.6, U2-qdpv.20)
        [Header("Выбор объекта касанием (0.27.6, U2-qdpv.20)")]
        [Tooltip("Касание свободного места короче этого времени, с, без движения и без щипка — выбор объекта под пальцем.")]
        [SerializeField] private float tapMaxSeconds;
        [Tooltip("Допуск попадания пальцем по мелкому дальнему объекту, ед. полотна.")]
        [SerializeField] private float tapTolerance;
        [Header("Панель цели в режиме касаний")]
        [SerializeField] private float targetPanelBottom;
        [Header("Зоны органов до верхних панелей")]
        [SerializeField] private float zoneTopInset;

        // ---------------------------------------------------- режим формата устройства
        [Header("Режим устройства")]
        [SerializeField] private float syntheticWindowSec;
        [SerializeField] private float syntheticRadius;
        [SerializeField] private float debounceSec;
        [SerializeField] private ForcedDeviceMode forcedMode;

        // ---------------------------------------------------- диагностика
        [Header("Пробная страница")]
        [SerializeField] private bool showPassport;
        [SerializeField] private bool journalEnabled;
        /// <summary>
        /// Widened to double in the snapshot and hashed with the same round-trip format as the two
        /// time windows.
        /// </summary>
        [SerializeField] private float journalIntervalSec;

        /// <summary>Снимок преднастроек для runtime; при каждом обращении новый.</summary>
        public TouchLayoutData ToData()
        {
            // Each call builds a new object. Areas and axis tunings are structs and are copied by
            // value, so later edits to the snapshot never reach this asset.
            return new TouchLayoutData
            {
                Id = layoutId ?? string.Empty,
                Kind = kind,
                MainStickSide = mainStickSide,
                MoveArea = moveArea,
                YawArea = yawArea,
                BrakeButton = brakeButton,
                FaButton = faButton,
                ActionButton = actionButton,
                MoveShape = moveShape,
                AnchorMode = anchorMode,
                Move = move,
                Yaw = yaw,
                YawSensitivity = yawSensitivity,
                MinBrakeSize = minBrakeSize,
                MinButtonSize = minButtonSize,
                MinGap = minGap,
                KnobRadius = knobRadius,
                LabelFontSize = labelFontSize,
                IdleAlpha = idleAlpha,
                ActiveAlpha = activeAlpha,
                ZoneAlpha = zoneAlpha,
                ZoneLineWidth = zoneLineWidth,
                TouchCameraZoom = touchCameraZoom,
                TouchCameraHeight = touchCameraHeight,
                CameraOrbitYawSpeed = cameraOrbitYawSpeed,
                CameraOrbitPitchSpeed = cameraOrbitPitchSpeed,
                CameraOrbitThreshold = cameraOrbitThreshold,
                CameraPinchSensitivity = cameraPinchSensitivity,
                CameraPinchThreshold = cameraPinchThreshold,
                TapMaxSeconds = tapMaxSeconds,
                TapTolerance = tapTolerance,
                TargetPanelBottom = targetPanelBottom,
                ZoneTopInset = zoneTopInset,
                SyntheticWindowSec = syntheticWindowSec,
                SyntheticRadius = syntheticRadius,
                DebounceSec = debounceSec,
                ForcedMode = forcedMode,
                ShowPassport = showPassport,
                JournalEnabled = journalEnabled,
                JournalIntervalSec = journalIntervalSec,
            };
        }
    }

    /// <summary>
    /// Геометрия области: сторона полотна, отступ от края своей стороны, высота
    /// от нижнего края, размер. X для стороны Right считается от правого края.
    /// </summary>
    [Serializable]
    public struct TouchArea
    {
        public TouchSide side;
        public float x;
        public float y;
        public float width;
        public float height;

        public TouchArea(TouchSide side, float x, float y, float width, float height)
        {
            this.side = side;
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        /// <summary>Прямоугольник в координатах полотна HUD (y вверх от нижнего края).</summary>
        public Rect ToCanvasRect(float canvasWidth)
        {
            // For Left, x is the left edge. For Right, x is the gap between the right edge of the
            // area and the right edge of the canvas. Example: canvas 1920, x 40, width 300 on the
            // Right gives left = 1920 - 40 - 300 = 1580. The y value passes through unchanged as
            // the distance from the bottom.
            float left = side == TouchSide.Left ? x : canvasWidth - x - width;
            return new Rect(left, y, width, height);
        }

        public TouchArea Mirrored()
        {
            // Only the side flips, and x now counts from the opposite edge. Mirroring twice
            // therefore gives back the original area.
            TouchSide other = side == TouchSide.Left ? TouchSide.Right : TouchSide.Left;
            return new TouchArea(other, x, y, width, height);
        }
    }

    /// <summary>Параметры одной оси.</summary>
    [Serializable]
    public struct TouchAxisTuning
    {
        /// <summary>Ход оси.</summary>
        public float travel;
        /// <summary>Мёртвая зона.</summary>
        public float deadzone;
        /// <summary>Степень кривой чувствительности (1 — линейная).</summary>
        public float curveExponent;

        public TouchAxisTuning(float travel, float deadzone, float curveExponent)
        {
            this.travel = travel;
            this.deadzone = deadzone;
            this.curveExponent = curveExponent;
        }
    }

    /// <summary>Зоны раскладки в координатах полотна.</summary>
    public readonly struct TouchLayoutGeometry
    {
        public readonly Rect Move;
        public readonly Rect Yaw;
        public readonly Rect Brake;
        public readonly Rect Fa;
        /// <summary>Зона кнопки действия; пустая, если её нет в раскладке.</summary>
        public readonly Rect Action;

        public TouchLayoutGeometry(Rect move, Rect yaw, Rect brake, Rect fa, Rect action)
        {
            Move = move;
            Yaw = yaw;
            Brake = brake;
            Fa = fa;
            Action = action;
        }
    }

    /// <summary>
    /// Преднастроенная раскладка в runtime: снимок ScriptableObject'а (см. ToData).
    /// </summary>
    public sealed class TouchLayoutData
    {
        /// <summary>Идентификатор пресета: значение ?layout= и строка паспорта.</summary>
        public string Id = string.Empty;
        public TouchLayoutKind Kind;
        public TouchSide MainStickSide;
        public TouchArea MoveArea;
        public TouchArea YawArea;
        public TouchArea BrakeButton;
        public TouchArea FaButton;
        public TouchArea ActionButton;
        public TouchStickShape MoveShape;
        public TouchAnchorMode AnchorMode;
        public TouchAxisTuning Move;
        public TouchAxisTuning Yaw;
        public float YawSensitivity;
        public float MinBrakeSize;
        public float MinButtonSize;
        public float MinGap;
        public float KnobRadius;
        public float LabelFontSize;
        public float IdleAlpha;
        public float ActiveAlpha;
        public float ZoneAlpha;
        public float ZoneLineWidth;
        // Камера.
        public float TouchCameraZoom = 1f;
        public float TouchCameraHeight = 1f;
        // Облёт камеры (U2-qdpv.17).
        public float CameraOrbitYawSpeed;
        public float CameraOrbitPitchSpeed;
        public float CameraOrbitThreshold;
        // Приближение щипком (U2-qdpv.19).
        public float CameraPinchSensitivity;
        public float CameraPinchThreshold;
        // Выбор цели тапом (0.27.6, U2-qdpv.20).
        public float TapMaxSeconds;
        public float TapTolerance;
        // Панель цели в touch-раскладке.
        public float TargetPanelBottom;
        // Отступ зон органов от верхнего края полотна. Ноль оставляет высоту
        // областей как есть.
        public float ZoneTopInset;
        // Режим устройства.
        public double SyntheticWindowSec;
        /// <summary>
        /// Unlike the two time windows this stays float, and Checksum hashes it among the view
        /// settings rather than next to them.
        /// </summary>
        public float SyntheticRadius;
        public double DebounceSec;
        public ForcedDeviceMode ForcedMode;
        // Диагностика.
        public bool ShowPassport;
        public bool JournalEnabled;
        public double JournalIntervalSec;

        /// <summary>Области с учётом зеркалирования: смысл осей не меняется.</summary>
        public TouchArea EffectiveMove => Side(MoveArea);
        /// <summary>
        /// Yaw mirrors together with move, so a Right main stick swaps the canvas edges of both
        /// axis areas while the three buttons stay where their own sides put them.
        /// </summary>
        public TouchArea EffectiveYaw => Side(YawArea);
        // Кнопки не зеркалятся.
        public TouchArea EffectiveBrake => BrakeButton;
        public TouchArea EffectiveFa => FaButton;
        public TouchArea EffectiveAction => ActionButton;
        /// <summary>Есть ли в раскладке зона кнопки действия.</summary>
        public bool HasAction => ActionButton.width != 0f || ActionButton.height != 0f;
        /// <summary>Есть ли в раскладке зона кнопки FA.</summary>
        public bool HasFa => FaButton.width != 0f || FaButton.height != 0f;
        /// <summary>
        /// A zero or negative TargetPanelBottom means no band is reserved for the target panel.
        /// </summary>
        public bool HasTargetPanelBand => TargetPanelBottom > 0f;

        /// <summary>Геометрия зон в координатах полотна.</summary>
        public TouchLayoutGeometry Resolve(float canvasWidth, float canvasHeight)
        {
            // Only move and yaw go through mirroring and Zone. Brake is always converted, even
            // when its size is zero, while FA and action become Rect.zero when their areas are
            // zero-sized.
            return new TouchLayoutGeometry(
                Zone(EffectiveMove, canvasWidth, canvasHeight),
                Zone(EffectiveYaw, canvasWidth, canvasHeight),
                EffectiveBrake.ToCanvasRect(canvasWidth),
                HasFa ? EffectiveFa.ToCanvasRect(canvasWidth) : Rect.zero,
                HasAction ? EffectiveAction.ToCanvasRect(canvasWidth) : Rect.zero);
        }

        /// <summary>
        /// The x of the vector is the canvas width and its y is the canvas height.
        /// </summary>
        public TouchLayoutGeometry Resolve(Vector2 canvas)
        {
            return Resolve(canvas.x, canvas.y);
        }

        /// <remarks>
        /// При положительном ZoneTopInset осевая зона тянется вверх до отступа
        /// от верхнего края полотна.
        /// </remarks>
        private Rect Zone(TouchArea area, float canvasWidth, float canvasHeight)
        {
            Rect zone = area.ToCanvasRect(canvasWidth);
            // A zero or negative inset keeps the area height from the preset.
            if (ZoneTopInset > 0f)
            {
                // The bottom stays at area.y and the top moves to canvasHeight - ZoneTopInset.
                // Example: height 1080, inset 120, y 40 gives height 1080 - 120 - 40 = 920. When
                // the inset plus y exceed the canvas height, the height comes out negative.
                zone.height = canvasHeight - ZoneTopInset - area.y;
            }

            return zone;
        }

        /// <remarks>
        /// Контрольная сумма — FNV-1a 32 бит по строке формата.
        /// </remarks>
        public string Checksum()
        {
            // Fields are appended in a fixed order, and that order is part of the hash, so moving
            // any field changes every checksum even when no value differs.
            StringBuilder sb = new StringBuilder();
            sb.Append(Id).Append('|').Append((int)Kind).Append('|').Append((int)MainStickSide);
            // The raw areas are hashed, not the Effective ones; mirroring reaches the hash through
            // MainStickSide instead.
            AppendArea(sb, MoveArea);
            AppendArea(sb, YawArea);
            AppendArea(sb, BrakeButton);
            AppendArea(sb, FaButton);
            AppendArea(sb, ActionButton);
            sb.Append('|').Append((int)MoveShape).Append('|').Append((int)AnchorMode);
            AppendAxis(sb, Move);
            AppendAxis(sb, Yaw);
            Append(sb,
                YawSensitivity,
                MinBrakeSize,
                MinButtonSize,
                MinGap,
                KnobRadius,
                LabelFontSize,
                IdleAlpha,
                ActiveAlpha,
                SyntheticRadius,
                ZoneAlpha,
                ZoneLineWidth,
                TouchCameraZoom,
                TargetPanelBottom,
                ZoneTopInset,
                TouchCameraHeight,
                CameraOrbitYawSpeed,
                CameraOrbitPitchSpeed,
                CameraOrbitThreshold,
                CameraPinchSensitivity,
                CameraPinchThreshold,
                TapMaxSeconds,
                TapTolerance);
            // The double fields use "R" with the invariant culture, like the floats, so the device
            // locale's decimal separator never alters the text or the hash.
            sb.Append('|').Append(SyntheticWindowSec.ToString("R", CultureInfo.InvariantCulture));
            sb.Append('|').Append(DebounceSec.ToString("R", CultureInfo.InvariantCulture));
            // StringBuilder writes the booleans as True or False, so toggling either diagnostic
            // flag changes the hash.
            sb.Append('|').Append((int)ForcedMode).Append('|').Append(ShowPassport).Append('|').Append(JournalEnabled);
            sb.Append('|').Append(JournalIntervalSec.ToString("R", CultureInfo.InvariantCulture));
            // This is the FNV-1a 32-bit offset basis. The loop relies on uint multiplication
            // wrapping modulo 2^32.
            uint h = 2166136261u;
            string text = sb.ToString();
            for (int index = 0; index < text.Length; index++)
            {
                // Each UTF-16 char is XORed in as one whole value rather than byte by byte, so the
                // result differs from byte-wise FNV-1a over UTF-8 for any non-ASCII id.
                h ^= text[index];
                h *= 16777619u;
            }

            // Always eight lowercase hex digits, zero-padded; a hash of 0xABCD prints as 0000abcd.
            return h.ToString("x8", CultureInfo.InvariantCulture);
        }

        private TouchArea Side(TouchArea area)
        {
            // Used only by EffectiveMove and EffectiveYaw, which keeps the buttons unmirrored.
            return MainStickSide == TouchSide.Right ? area.Mirrored() : area;
        }

        private static void AppendArea(StringBuilder sb, TouchArea a)
        {
            // The side is written before the four numbers, so two areas with the same numbers on
            // different sides still hash differently.
            sb.Append('|').Append((int)a.side);
            Append(sb, a.x, a.y, a.width, a.height);
        }

        private static void AppendAxis(StringBuilder sb, TouchAxisTuning t)
        {
            Append(sb, t.travel, t.deadzone, t.curveExponent);
        }

        /// <summary>
        /// Each value gets a leading '|' and the round-trip "R" format, so any change to a float
        /// changes its text and therefore the hash.
        /// </summary>
        private static void Append(StringBuilder sb, params float[] values)
        {
            foreach (float value in values)
            {
                sb.Append('|').Append(value.ToString("R", CultureInfo.InvariantCulture));
            }
        }
    }
}
