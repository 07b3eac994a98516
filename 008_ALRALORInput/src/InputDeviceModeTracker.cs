using System;

namespace ALRALOR.Input
{
    /// <summary>
    /// Снимок активности устройств за один проход автомата (U2-M4-P05).
    /// <see cref="MouseX"/>/<see cref="MouseY"/> и <see cref="TouchX"/>/<see cref="TouchY"/> — экранные px.
    /// </summary>
    public readonly struct DeviceActivityFrame
    {
        public readonly double TimeSec;
        public readonly bool TouchSeen;
        public readonly float TouchX;
        public readonly float TouchY;
        public readonly bool MouseSeen;
        public readonly float MouseX;
        public readonly float MouseY;
        public readonly bool KeyboardSeen;

        public DeviceActivityFrame(
            double timeSec,
            bool touchSeen, float touchX, float touchY,
            bool mouseSeen, float mouseX, float mouseY,
            bool keyboardSeen)
        {
            TimeSec = timeSec;
            TouchSeen = touchSeen;
            TouchX = touchX;
            TouchY = touchY;
            MouseSeen = mouseSeen;
            MouseX = mouseX;
            MouseY = mouseY;
            KeyboardSeen = keyboardSeen;
        }
    }

    /// <summary>
    /// Чистый автомат определения устройства ввода (U2-M4-P05, §TP-15).
    ///
    /// Вход — <see cref="DeviceActivityFrame"/> за проход; выход — <see cref="Mode"/> (геймплей) и
    /// <see cref="HintMode"/> (надписи на экране). Оба флипают независимо. Зависимостей Unity нет.
    ///
    /// <para><b>Контракт бюджета.</b> <see cref="Step"/> — сравнения и присваивания;
    /// никаких аллокаций (<see cref="DeviceActivityFrame"/> — readonly struct).</para>
    ///
    /// <para><b>Синтетика.</b> Платформы рождают события мыши «из пальца».
    /// Окно синтетики и радиус вокруг последней позиции касания помечают такое событие
    /// как синтетическое и не флипают режим в ПК.</para>
    /// </summary>
    public sealed class InputDeviceModeTracker
    {
        /// <summary>Минимальный дебаунс флипа (§TP-15).</summary>
        public const double MinDebounceSec = 0.5;

        private readonly ForcedDeviceMode forced;
        private readonly double debounceSec;
        private readonly double syntheticWindowSec;
        private readonly float syntheticRadius;

        private InputDeviceMode? pendingMode;
        private InputHintMode? pendingHint;

        private float lastTouchX;
        private float lastTouchY;

        /// <summary>
        /// Negative infinity means "never happened". It makes every "now - last &gt;= debounce"
        /// test pass on the first change, and other methods check for it explicitly.
        /// </summary>
        private double lastModeChangeSec = double.NegativeInfinity;
        private double lastHintChangeSec = double.NegativeInfinity;
        private double lastTouchSec = double.NegativeInfinity;

        public InputDeviceModeTracker(
            ForcedDeviceMode forced,
            double debounceSec,
            double syntheticWindowSec,
            float syntheticRadius,
            InputDeviceMode initialMode)
        {
            this.forced = forced;
            // NaN would defeat Math.Max, so it is replaced before the clamp. The debounce is never
            // below MinDebounceSec: passing 0.2 yields 0.5.
            this.debounceSec = Math.Max(MinDebounceSec, double.IsNaN(debounceSec) ? MinDebounceSec : debounceSec);
            this.syntheticWindowSec = Math.Max(0.0, syntheticWindowSec);
            this.syntheticRadius = Math.Max(0f, syntheticRadius);
            Mode = forced switch
            {
                ForcedDeviceMode.Pc => InputDeviceMode.Pc,
                ForcedDeviceMode.Touch => InputDeviceMode.Touch,
                _ => initialMode,
            };
            HintMode = Mode == InputDeviceMode.Touch ? InputHintMode.Touch : InputHintMode.Keys;
        }

        public InputDeviceMode Mode { get; private set; }

        public InputHintMode HintMode { get; private set; }

        public ForcedDeviceMode Forced => forced;

        public double DebounceSec => debounceSec;

        /// <summary>
        /// Было ли событие мыши последнего прохода признано синтетикой касания.
        /// Сбрасывается в каждом <see cref="Step"/>.
        /// </summary>
        public bool LastMouseWasSynthetic { get; private set; }

        /// <summary>
        /// Стартовый режим: применяется только в автоматическом режиме и пока режим ещё ни разу
        /// не переключался; подсказка — пока она ещё ни разу не переключалась.
        /// </summary>
        public void SuggestInitialMode(InputDeviceMode mode)
        {
            if (forced != ForcedDeviceMode.Auto || !double.IsNegativeInfinity(lastModeChangeSec))
            {
                return;
            }
            Mode = mode;
            if (double.IsNegativeInfinity(lastHintChangeSec))
            {
                HintMode = mode == InputDeviceMode.Touch ? InputHintMode.Touch : InputHintMode.Keys;
            }
        }

        /// <summary>Мышь считается синтетикой касания — событием, порожденным тачем (§TP-15).</summary>
        public bool IsSyntheticMouse(double timeSec, float x, float y)
        {
            if (double.IsNegativeInfinity(lastTouchSec))
            {
                return false;
            }
            double dt = timeSec - lastTouchSec;
            // A negative dt means the timestamps went backwards. Such an event, or one older than
            // the window, is never treated as synthetic.
            if (dt < 0.0 || dt > syntheticWindowSec)
            {
                return false;
            }
            float dx = x - lastTouchX;
            float dy = y - lastTouchY;
            // Squared distances avoid a square root. The radius is checked inclusively, so a
            // radius of 0 matches only the exact touch position.
            return dx * dx + dy * dy <= syntheticRadius * syntheticRadius;
        }

        /// <summary>
        /// Один проход автомата. Возвращает <c>true</c>, если <see cref="Mode"/> или <see cref="HintMode"/> флипнули.
        /// Синтетическая мышь не флипает ни режим, ни подсказку.
        /// </summary>
        public bool Step(in DeviceActivityFrame frame)
        {
            InputDeviceMode modeBefore = Mode;
            InputHintMode hintBefore = HintMode;

            double now = frame.TimeSec;

            // A touch with non-finite coordinates is ignored entirely. It neither refreshes the
            // synthetic anchor nor votes for Touch mode.
            bool touchSeen = frame.TouchSeen && IsFinite(frame.TouchX) && IsFinite(frame.TouchY);
            if (touchSeen)
            {
                lastTouchSec = now;
                lastTouchX = frame.TouchX;
                lastTouchY = frame.TouchY;
            }

            bool mouseInput = false;
            LastMouseWasSynthetic = false;
            if (frame.MouseSeen && IsFinite(frame.MouseX) && IsFinite(frame.MouseY))
            {
                // This must run after the touch anchor is updated, so a mouse event arriving in
                // the same frame as the touch is compared against that touch.
                if (IsSyntheticMouse(now, frame.MouseX, frame.MouseY))
                {
                    LastMouseWasSynthetic = true;
                }
                else
                {
                    mouseInput = true;
                }
            }

            // Forced modes never change Mode after construction. Only Auto runs the
            // pending/debounce logic.
            if (forced == ForcedDeviceMode.Auto)
            {
                if (touchSeen)
                {
                    pendingMode = InputDeviceMode.Touch;
                }
                else if (mouseInput)
                {
                    pendingMode = InputDeviceMode.Pc;
                }

                // Переход в ПК возможен только спустя дебаунс после последнего касания.
                bool due = now - lastTouchSec >= debounceSec;
                // A pending request persists across frames until it is applied or matches the
                // current mode. A single touch can therefore flip the mode later, once the
                // debounce allows it.
                if (pendingMode.HasValue && pendingMode.Value == Mode)
                {
                    pendingMode = null;
                }
                else if (pendingMode.HasValue
                    && now - lastModeChangeSec >= debounceSec
                    && (pendingMode.Value == InputDeviceMode.Touch || due))
                {
                    // Touch is applied as soon as the mode debounce allows. Pc also waits until
                    // debounceSec has passed since the last touch, so stray mouse events right
                    // after a finger lifts do not switch to PC.
                    Mode = pendingMode.Value;
                    lastModeChangeSec = now;
                    pendingMode = null;
                }
            }

            // Forced Pc pins the hint to Keys on every step, ignoring the hint debounce. Forced
            // Touch still lets the hint follow activity.
            if (forced == ForcedDeviceMode.Pc)
            {
                HintMode = InputHintMode.Keys;
            }
            else
            {
                // The hint uses its own timer and also counts keyboard activity. It can therefore
                // become Keys while Mode stays Touch.
                if (touchSeen)
                {
                    pendingHint = InputHintMode.Touch;
                }
                else if (frame.KeyboardSeen || mouseInput)
                {
                    // KeyboardSeen ИЛИ реальная PC-мышь → Keys.
                    pendingHint = InputHintMode.Keys;
                }

                if (pendingHint.HasValue && pendingHint.Value == HintMode)
                {
                    pendingHint = null;
                }
                else if (pendingHint.HasValue
                    && now - lastHintChangeSec >= debounceSec)
                {
                    HintMode = pendingHint.Value;
                    lastHintChangeSec = now;
                    pendingHint = null;
                }
            }

            return Mode != modeBefore || HintMode != hintBefore;
        }

        private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
