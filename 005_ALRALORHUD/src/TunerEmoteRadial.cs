using System;
using ALRALOR.Input;
using ALRALOR.Physics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Колесо быстрых эмоций. Зажатие <c>[G]</c> (PlayerInputActions/Flight/EmoteRadial) открывает
    /// 6-секторное колесо: «Привет» / «Спасибо» / «Принято» / «Жду» / «Проходите» / «?». На отпускании
    /// с курсором над сектором эмитим <see cref="EmoteSelected"/>.
    /// </summary>
    /// <remarks>
    /// Юстировка: <c>wheelRoot</c> — корневой <c>GameObject</c> колеса (скрыт по умолчанию; оверлей
    /// виден между [G]-down и [G]-up). Шесть <c>segmentGraphics</c> в порядке
    /// <see cref="DefaultPhrases"/> — UI-графики по окружности колеса; на каждом кадре тот, в чей
    /// сектор указывает курсор, окрашивается цветом «наведено», остальные — «простым». Если сектор
    /// не определён — отпускание закрывает без эмита.
    ///
    /// Pilot-lock yaw: пока колесо открыто, <see cref="PilotInputController.SetYawInputLocked"/>
    /// поднимается — корабль не поворачивается, когда мышь уходит на радиальный UI. На закрытие флаг
    /// сбрасывается; OnDisable подстраховывает.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class TunerEmoteRadial : MonoBehaviour
    {
        /// <summary>Шаблоны 6 эмоций.</summary>
        public static readonly string[] DefaultPhrases = new[]
        {
            "Hello",     // 0: «Привет»            (верхний, 12 часов)
            "Thanks",    // 1: «Спасибо»           (верхний правый)
            "Copy",      // 2: «Принято»           (нижний правый)
            "Waiting",   // 3: «Жду»               (нижний)
            "Move along",// 4: «Проходите»          (нижний левый)
            "?",          // 5: «?»                  (верхний левый)
        };

        /// <summary>Число секторов (см. <see cref="DefaultPhrases"/>). Каждый сектор — <c>360 / SegmentCount</c> градусов.</summary>
        public const int SegmentCount = 6;

        [Header("Визуал")]
        [Tooltip("Корень колеса (скрыт по умолчанию; показывается на удержании [G]).")]
        [SerializeField] private GameObject wheelRoot;
        [Tooltip("Шесть графиков-секторов (индекс = DefaultPhrases). Подсвечиваются при наведении.")]
        [SerializeField] private Graphic[] segmentGraphics = Array.Empty<Graphic>();
        [SerializeField] private Color idleColor = new Color32(58, 40, 24, 128);
        [SerializeField] private Color hoverColor = new Color32(122, 170, 82, 255);

        [Header("Связи")]
        [Tooltip("Пилот для yaw-lock. Если null — Awake найдёт в сцене.")]
        [SerializeField] private PilotInputController pilot;
        [Tooltip("Явный InputActionAsset. Если null — берём клон активного PilotInputController.ActivePilot, иначе Resources/PlayerInputActions (ALRALOR-cb6uo).")]
        [SerializeField] private InputActionAsset inputActions;

        [Header("Цвета (fallback, если palette не задана)")]
        [SerializeField] private HudPalette palette;

        private InputAction emoteAction;
        private bool open;
        private int hoveredIndex = -1;

        /// <summary>Сообщает, какая эмоция выбрана. Параметры — индекс 0..SegmentCount-1 и фраза.</summary>
        public event Action<int, string> EmoteSelected;

        public bool IsOpen => open;
        public int HoveredIndex => hoveredIndex;

        private void Awake()
        {
            if (pilot == null)
            {
                pilot = FindFirstObjectByType<PilotInputController>();
            }

            // The wheel starts hidden regardless of wheelRoot's state in the scene.
            SetWheelVisible(false);
        }

        private void OnEnable()
        {
            PilotInputController.ActivePilotChanged += RebindToActivePilot;
            RebindToActivePilot();
        }

        private void OnDisable()
        {
            PilotInputController.ActivePilotChanged -= RebindToActivePilot;
            UnbindCurrent();
            // UnbindCurrent has already removed OnRelease, so canceled can no longer close the
            // wheel. Without this, yaw would stay locked after disable.
            if (open)
            {
                ForceClose();
            }
        }

        private void RebindToActivePilot()
        {
            // Unbinding first keeps OnOpen/OnRelease from being subscribed twice when
            // ActivePilotChanged fires repeatedly.
            UnbindCurrent();
            // Precedence is the explicit field, then the active pilot's asset, then Resources. If
            // all are null, the wheel never opens.
            var asset = inputActions
                      ?? PilotInputController.ActivePilot?.ResolvedInputActionsForSiblingComponents
                      ?? Resources.Load<InputActionAsset>("PlayerInputActions");
            if (asset == null)
            {
                Debug.LogWarning("[TunerEmoteRadial] InputActionAsset не задан и не найден в Resources/PlayerInputActions — колесо эмоций отключено.");
                return;
            }

            var flightMap = asset.FindActionMap("Flight");
            // A missing map or action leaves emoteAction null, and the component stays inert
            // without a warning.
            if (flightMap == null) return;

            emoteAction = flightMap.FindAction("EmoteRadial");
            if (emoteAction == null) return;

            emoteAction.started += OnOpen;
            emoteAction.canceled += OnRelease;
        }

        private void UnbindCurrent()
        {
            if (emoteAction != null)
            {
                emoteAction.started -= OnOpen;
                emoteAction.canceled -= OnRelease;
            }
            emoteAction = null;
        }

        private void Update()
        {
            if (pilot == null)
            {
                pilot = FindFirstObjectByType<PilotInputController>();
                // The pilot may be found only after the wheel opened, and OnOpen could not lock it
                // then, so the lock is applied here.
                if (open && pilot != null) pilot.SetYawInputLocked(true);
            }

            if (!open) return;

            hoveredIndex = ComputeHoveredFromCursor();
            ApplyHighlight();
        }

        private void OnOpen(InputAction.CallbackContext _)
        {
            // Guards against a repeated started callback re-running the open steps while already
            // open.
            if (open) return;
            open = true;
            // Clears any stale hover so no sector is highlighted until the next Update computes
            // it.
            hoveredIndex = -1;
            pilot?.SetYawInputLocked(true);
            SetWheelVisible(true);
            ApplyHighlight();
        }

        private void OnRelease(InputAction.CallbackContext _)
        {
            if (!open) return;

            // Capture the index before CloseInternal, which resets hoveredIndex to -1.
            int selected = hoveredIndex;
            // Closing first means EmoteSelected handlers already see IsOpen false and yaw
            // unlocked.
            CloseInternal();
            if (selected >= 0 && selected < DefaultPhrases.Length)
            {
                EmoteSelected?.Invoke(selected, DefaultPhrases[selected]);
            }
        }

        private void ForceClose()
        {
            CloseInternal();
        }

        /// <summary>
        /// Закрывает радиал: сбрасывает yaw-lock и прячет колесо. Используется OnRelease (перед
        /// EmoteSelected) и ForceClose (OnDisable). Не эмитит EmoteSelected.
        /// </summary>
        private void CloseInternal()
        {
            open = false;
            hoveredIndex = -1;
            pilot?.SetYawInputLocked(false);
            SetWheelVisible(false);
        }

        private void SetWheelVisible(bool visible)
        {
            if (wheelRoot != null) wheelRoot.SetActive(visible);
        }

        private void ApplyHighlight()
        {
            // The palette replaces only the hover colour; idle always comes from idleColor.
            Color hover = palette != null ? palette.Green : hoverColor;
            for (int i = 0; i < segmentGraphics.Length; i++)
            {
                var g = segmentGraphics[i];
                // Null entries are skipped. An index beyond DefaultPhrases still gets a colour but
                // can never be hovered.
                if (g == null) continue;
                g.color = i == hoveredIndex ? hover : idleColor;
            }
        }

        /// <summary>
        /// Возвращает индекс сектора <c>[0..5]</c>, в который указывает курсор, или <c>-1</c>, если
        /// сектор не определён (нет мыши / ввод мыши заблокирован / нет <c>wheelRoot</c>). При активном
        /// VirtualCursor пилота берётся его позиция, иначе — <c>Mouse.current.position</c>.
        /// </summary>
        private int ComputeHoveredFromCursor()
        {
            if (wheelRoot == null) return -1;
            var mouse = Mouse.current;
            // While mouse actions are blocked, hover is -1, so releasing closes without emitting.
            if (mouse == null || TouchInputHub.MouseActionsBlocked) return -1;

            Vector2 cursor = pilot != null && pilot.VirtualCursorActive
                ? pilot.VirtualCursorScreenPosition
                : mouse.position.ReadValue();

            RectTransform rt = wheelRoot.transform as RectTransform;
            Vector3 centerWorld = rt != null
                ? rt.TransformPoint(rt.rect.center)
                : wheelRoot.transform.position;
            // A null camera means the world point is used as screen coordinates. That matches a
            // Screen Space Overlay canvas; other canvas modes would shift the centre.
            Vector2 center = RectTransformUtility.WorldToScreenPoint(null, centerWorld);

            return SegmentIndexForDirection(cursor - center);
        }

        /// <summary>
        /// Дельта (курсор − центр колеса, экранные пиксели) → индекс сектора 0..SegmentCount−1. Угол
        /// считается «0° = вверх, по часовой»: при шаге 60° каждый индекс отвечает за 60°-сектор;
        /// индекс 0 = верхний, далее по часовой — 5 = верх-слева.
        /// Не-finite или маленькая дельта (&lt; 1e-6) — сектор не определён.
        /// </summary>
        public static int SegmentIndexForDirection(Vector2 delta)
        {
            // Не-finite дельта = «нет цели» → сектор не выбран.
            if (!float.IsFinite(delta.x) || !float.IsFinite(delta.y)) return -1;
            // A cursor sitting on the centre has no direction, so Atan2 would give an arbitrary
            // sector.
            if (delta.sqrMagnitude < 1e-6f) return -1;
            float angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;            // -180..180 (здесь 0 = вправо), CCW
            // Adding 30° centres sector 0 on straight up, so it spans −30°..30°. For example,
            // delta (0, 1) gives angle 90, then cwFromUp 30, then index 0. Delta (1, 1) gives 45,
            // then 75, then index 1. Delta (1, 0) gives 0, then 120, so exactly 3 o'clock falls
            // into index 2.
            float cwFromUp = Mathf.Repeat(90f - angle + 30f, 360f);                // 0 = верх, по часовой
            // Mathf.Repeat yields [0, 360), so the floor is 0..5; the clamp keeps the index in
            // range if rounding lands at the upper edge.
            return Mathf.Clamp(Mathf.FloorToInt(cwFromUp / (360f / SegmentCount)), 0, SegmentCount - 1);
        }
    }
}
