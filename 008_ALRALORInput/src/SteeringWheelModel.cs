using System;
using System.Collections.Generic;

namespace ALRALOR.Input
{
    /// <summary>
    /// Обобщённый штурвал-аккумулятор с пружиной возврата к нулю и мёртвой
    /// зоной (план §11), в долевом масштабе <c>[-1, 1]</c> (§4.2).
    ///
    /// Вклады мыши, клавиатуры и тача за тик складываются в одно значение; на тике без
    /// удерживаемого ввода значение экспоненциально затухает (e<sup>−rate·Δt</sup>).
    /// <see cref="Tick"/> содержит всё интегрирование.
    /// </summary>
    public sealed class SteeringWheelModel
    {
        SteeringWheelParams parameters;

        double value;
        double offsetPx;

        bool releasing;

        /// <summary>
        /// Bit flags of the sources that gave input this tick or were released this tick. Tick
        /// reads and clears both.
        /// </summary>
        SourceMask inputThisTick;
        SourceMask releasedThisTick;

        /// <summary>
        /// Absolute pixels already consumed from the per-tick MaxMouseDeltaPx budget. It is reset
        /// only in Tick and ResetImmediate.
        /// </summary>
        double rawDeltaUsedThisTick;

        /// <summary>
        /// Создаёт штурвал с параметрами (<see langword="null"/> → <see cref="SteeringWheelParams.Default"/>;
        /// параметры санируются).
        /// </summary>
        public SteeringWheelModel(SteeringWheelParams? parameters = null)
        {
            SetParams(parameters ?? SteeringWheelParams.Default);
        }

        /// <summary>Текущее значение штурвала в долевом масштабе <c>[-1, 1]</c>.</summary>
        public float Value => (float)value;

        /// <summary>
        /// Визуальное смещение ручки в px: значение ±1 → ±<see cref="SteeringWheelParams.MouseMaxDistPx"/>.
        /// </summary>
        public float OffsetPx => (float)offsetPx;

        /// <summary>Идёт возврат после отпускания.</summary>
        public bool IsReleasing => releasing;

        /// <summary>Последний источник ввода; <see cref="SteeringSource.None"/> после сброса.</summary>
        public SteeringSource LastSource { get; private set; }

        /// <summary>Текущие санированные параметры. Read-only.</summary>
        public SteeringWheelParams Params => parameters;

        /// <summary>
        /// Applies new parameters after sanitization. A non-zero value keeps its
        /// offset re-mapped to the new frame; otherwise the offset is clamped to the deadzone.
        /// </summary>
        public void SetParams(SteeringWheelParams value)
        {
            parameters = value.Sanitized(out IReadOnlyList<string> _);
            // A non-zero value is authoritative, so the offset is rebuilt from it under the new
            // geometry. At zero, any leftover offset is kept within the new deadzone so a change
            // of parameters cannot move the knob.
            if (this.value != 0.0)
            {
                offsetPx = OffsetFromValue(this.value);
            }
            else
            {
                offsetPx = Clamp(offsetPx, -parameters.MouseDeadzonePx, parameters.MouseDeadzonePx);
            }
        }

        /// <summary>
        /// Mouse contribution for this tick (§7.2). Non-finite deltas dropped.
        /// The total raw delta per tick is capped by <see cref="SteeringWheelParams.MaxMouseDeltaPx"/>.
        /// </summary>
        public void ApplyMouseDelta(float deltaPx)
        {
            if (float.IsNaN(deltaPx) || float.IsInfinity(deltaPx))
            {
                return;
            }
            if (deltaPx == 0f)
            {
                return;
            }

            // The budget is shared by every ApplyMouseDelta call between ticks. With a 500 px cap,
            // calls of 400 and 300 contribute 400 and 100.
            double remaining = parameters.MaxMouseDeltaPx - rawDeltaUsedThisTick;
            if (remaining <= 0.0)
            {
                return;
            }

            // The delta is clamped before sensitivity is applied, so the cap limits raw pixels
            // rather than the scaled movement.
            double deltaPxClamped = Clamp(deltaPx, -remaining, remaining);
            rawDeltaUsedThisTick += Math.Abs(deltaPxClamped);

            // Sensitivity 0 still spends the budget but does not mark input, so the spring
            // continues to pull the wheel back.
            double sensitive = deltaPxClamped * parameters.MouseSensitivityX;
            if (sensitive == 0.0)
            {
                return;
            }

            double halfRange = parameters.MouseMaxDistPx;
            offsetPx = Clamp(offsetPx + sensitive, -halfRange, halfRange);
            value = ValueFromOffset(offsetPx);
            MarkInput(SteeringSource.Mouse);
        }

        /// <summary>
        /// Keyboard yaw contribution (§8): moves the value toward ±1 at the keyboard rate.
        /// Non-finite input or non-positive <paramref name="dt"/> drops the input.
        /// </summary>
        public void ApplyKeyboardYaw(float axis, float dt)
        {
            if (float.IsNaN(axis) || float.IsInfinity(axis) || float.IsNaN(dt) || float.IsInfinity(dt))
            {
                return;
            }
            if (axis == 0f || dt <= 0f)
            {
                return;
            }

            double sign = axis > 0f ? 1.0 : -1.0;
            // The rate is in value units per second. With rate 2 and dt 0.1, each call moves the
            // value 0.2 toward ±1. The axis magnitude is ignored; only its sign is used.
            double step = (double)parameters.KeyboardYawRate * dt;
            value = MoveTowards(value, sign, step);
            offsetPx = OffsetFromValue(value);
            MarkInput(SteeringSource.Keyboard);
        }

        /// <summary>Touch yaw: sets the value to the fraction clamped to [-1, 1]. Non-finite input is dropped.</summary>
        public void ApplyTouchYaw(float fraction)
        {
            if (float.IsNaN(fraction) || float.IsInfinity(fraction))
            {
                return;
            }
            // Touch input is absolute: it replaces the value instead of adding to it, and leaves
            // the mouse budget untouched.
            value = Clamp(fraction, -1.0, 1.0);
            offsetPx = OffsetFromValue(value);
            MarkInput(SteeringSource.Touch);
        }

        /// <summary>
        /// Marks the source released this tick (§11.6). The return starts at <see cref="Tick"/>
        /// unless a source that was not released supplied input on the same tick.
        /// </summary>
        public void ReleaseToSpring(SteeringSource source)
        {
            // An unknown source maps to an empty mask, so nothing is released.
            releasedThisTick |= ToMask(source);
        }

        /// <summary>Помечает все источники отпущенными (§11.6).</summary>
        public void ReleaseToSpring()
        {
            releasedThisTick |= SourceMask.All;
        }

        /// <summary>
        /// Immediate reset for §10.4 focus loss: value, offset and all per-tick state are zeroed.
        /// </summary>
        public void ResetImmediate()
        {
            value = 0.0;
            offsetPx = 0.0;
            releasing = false;
            releasedThisTick = SourceMask.None;
            inputThisTick = SourceMask.None;
            rawDeltaUsedThisTick = 0.0;
            LastSource = SteeringSource.None;
        }

        /// <summary>
        /// Advances the model by <paramref name="dt"/> seconds (§TP-12 T3).
        /// Non-finite or non-positive <paramref name="dt"/> drops the tick. A tick with held
        /// input keeps the value; otherwise the value decays exponentially toward zero.
        /// </summary>
        public void Tick(float dt)
        {
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f)
            {
                return;
            }

            // The per-tick state is captured and cleared before any early return, so a tick that
            // holds input still resets the budget and flags.
            SourceMask inputs = inputThisTick;
            SourceMask released = releasedThisTick;
            inputThisTick = SourceMask.None;
            releasedThisTick = SourceMask.None;
            rawDeltaUsedThisTick = 0.0;

            // Ввод от неотпущенного источника удерживает штурвал на этом тике.
            if ((inputs & ~released) != SourceMask.None)
            {
                releasing = false;
                return;
            }
            else if (released != SourceMask.None)
            {
                releasing = true;
            }

            // ReleaseReturnRate is at least the safety rate (at least 3 after sanitizing), so an
            // explicit release never returns more slowly than that, even when the idle rate is 0.
            double rate = releasing ? parameters.ReleaseReturnRate : parameters.WheelReturnRate;
            // With an idle rate of 0 and no release pending, the wheel stays where it is.
            if (rate <= 0.0)
            {
                return;
            }

            // T3 — экспоненциальное затухание e^(−rate·Δt): FPS-инвариантность.
            double factor = Math.Exp(-rate * dt);
            value *= factor;
            if (Math.Abs(value) < SteeringWheelParams.SettleEpsilon)
            {
                value = 0.0;
            }

            // While the value is non-zero, the offset follows it exactly. Once the value reaches
            // 0, the offset still inside the deadzone decays on its own, and releasing ends only
            // when it snaps to 0 below 0.5 px.
            if (value != 0.0)
            {
                offsetPx = OffsetFromValue(value);
            }
            else
            {
                offsetPx *= factor;
                if (Math.Abs(offsetPx) < 0.5)
                {
                    offsetPx = 0.0;
                }

                if (releasing && offsetPx == 0.0)
                {
                    releasing = false;
                }
            }
        }

        void MarkInput(SteeringSource source)
        {
            inputThisTick |= ToMask(source);
            LastSource = source;
        }

        static SourceMask ToMask(SteeringSource source) => source switch
        {
            SteeringSource.Mouse => SourceMask.Mouse,
            SteeringSource.Keyboard => SourceMask.Keyboard,
            SteeringSource.Touch => SourceMask.Touch,
            _ => SourceMask.None,
        };

        double ValueFromOffset(double offset)
        {
            double dz = parameters.MouseDeadzonePx;
            double maxDist = parameters.MouseMaxDistPx;
            double absOffset = Math.Abs(offset);
            if (absOffset <= dz)
            {
                return 0.0;
            }

            // Sanitizing guarantees that maxDist exceeds dz by at least 1 px, so this never
            // divides by zero. With defaults 30/200, an offset of 115 gives (115 - 30) / 170 =
            // 0.5.
            double normalized = (absOffset - dz) / (maxDist - dz);
            if (normalized > 1.0)
            {
                normalized = 1.0;
            }
            return offset < 0.0 ? -normalized : normalized;
        }

        double OffsetFromValue(double wheel)
        {
            if (wheel == 0.0)
            {
                return 0.0;
            }

            double dz = parameters.MouseDeadzonePx;
            double maxDist = parameters.MouseMaxDistPx;
            // This is the inverse of ValueFromOffset: a non-zero value always lands outside the
            // deadzone. With defaults, 0.5 gives 30 + 0.5 * 170 = 115 px.
            double magnitude = dz + Math.Abs(wheel) * (maxDist - dz);
            return wheel < 0.0 ? -magnitude : magnitude;
        }

        static double MoveTowards(double current, double target, double maxDelta)
        {
            double diff = target - current;
            if (Math.Abs(diff) <= maxDelta)
            {
                return target;
            }
            return current + Math.Sign(diff) * maxDelta;
        }

        static double Clamp(double v, double min, double max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }
    }

    /// <summary>
    /// Configuration of the steering wheel (§11.5).
    /// </summary>
    public readonly struct SteeringWheelParams
    {
        /// <summary>Границы клэмпа скоростей возврата и рыскания.</summary>
        public const float ReturnRateMin = 0f;
        public const float ReturnRateMax = 10f;
        public const float KeyboardYawRateMin = 0.5f;
        public const float KeyboardYawRateMax = 10f;

        public const float DefaultWheelReturnRate = 3.0f;
        public const float DefaultWheelSafetyReturnRate = 3.0f;
        public const float DefaultKeyboardYawRate = 2.0f;
        public const float DefaultMouseDeadzonePx = 30f;
        public const float DefaultMouseMaxDistPx = 200f;
        public const float DefaultMouseSensitivityX = 1f;
        public const float DefaultMaxMouseDeltaPx = 500f;

        public const float SettleEpsilon = 1e-7f;
        public const float SettleOffsetPx = 0.5f;

        public const float SafetyReturnRateMin = 3f;

        public const float MaxMouseDeltaMinPx = 1f;
        const float MinDeadzoneToMaxGapPx = 1f;
        const float MaxGeometryPx = 10000f;
        const float MaxSensitivity = 100f;

        public float WheelReturnRate { get; }
        public float WheelSafetyReturnRate { get; }
        public float KeyboardYawRate { get; }

        public float MouseDeadzonePx { get; }
        public float MouseMaxDistPx { get; }
        public float MouseSensitivityX { get; }
        public float MaxMouseDeltaPx { get; }

        /// <summary>
        /// The return rate used after an explicit release.
        /// </summary>
        public float ReleaseReturnRate => Math.Max(WheelReturnRate, WheelSafetyReturnRate);

        public SteeringWheelParams(
            float wheelReturnRate,
            float wheelSafetyReturnRate,
            float keyboardYawRate,
            float mouseDeadzonePx,
            float mouseMaxDistPx,
            float mouseSensitivityX,
            float maxMouseDeltaPx)
        {
            WheelReturnRate = wheelReturnRate;
            WheelSafetyReturnRate = wheelSafetyReturnRate;
            KeyboardYawRate = keyboardYawRate;
            MouseDeadzonePx = mouseDeadzonePx;
            MouseMaxDistPx = mouseMaxDistPx;
            MouseSensitivityX = mouseSensitivityX;
            MaxMouseDeltaPx = maxMouseDeltaPx;
        }

        /// <summary>Default parameters (§5.1, §7.2, §8).</summary>
        public static SteeringWheelParams Default => new SteeringWheelParams(
            DefaultWheelReturnRate,
            DefaultWheelSafetyReturnRate,
            DefaultKeyboardYawRate,
            DefaultMouseDeadzonePx,
            DefaultMouseMaxDistPx,
            DefaultMouseSensitivityX,
            DefaultMaxMouseDeltaPx);

        /// <summary>
        /// Returns a sanitized copy; <paramref name="warnings"/> lists clamping and
        /// geometry repair issues for diagnostics (§13.1, §11.7).
        /// </summary>
        public SteeringWheelParams Sanitized(out IReadOnlyList<string> warnings)
        {
            List<string> log = new List<string>();

            float wheelReturnRate = Sanitize(WheelReturnRate, ReturnRateMin, ReturnRateMax, DefaultWheelReturnRate, nameof(WheelReturnRate), log);
            // The safety rate has a floor of 3, unlike the idle rate, which can be 0.
            float wheelSafetyReturnRate = Sanitize(WheelSafetyReturnRate, SafetyReturnRateMin, ReturnRateMax, DefaultWheelSafetyReturnRate, nameof(WheelSafetyReturnRate), log);
            float keyboardYawRate = Sanitize(KeyboardYawRate, KeyboardYawRateMin, KeyboardYawRateMax, DefaultKeyboardYawRate, nameof(KeyboardYawRate), log);
            float mouseDeadzonePx = Sanitize(MouseDeadzonePx, 0f, MaxGeometryPx, DefaultMouseDeadzonePx, nameof(MouseDeadzonePx), log);
            float mouseMaxDistPx = Sanitize(MouseMaxDistPx, 0f, MaxGeometryPx, DefaultMouseMaxDistPx, nameof(MouseMaxDistPx), log);
            float mouseSensitivityX = Sanitize(MouseSensitivityX, 0f, MaxSensitivity, DefaultMouseSensitivityX, nameof(MouseSensitivityX), log);
            float maxMouseDeltaPx = Sanitize(MaxMouseDeltaPx, MaxMouseDeltaMinPx, MaxGeometryPx, DefaultMaxMouseDeltaPx, nameof(MaxMouseDeltaPx), log);

            if (mouseSensitivityX == 0f)
            {
                log.Add($"{nameof(MouseSensitivityX)}=0: мышь-руление отключено (рулят только Q/E)");
            }

            // Mouse geometry (§11.5): maxDist must exceed the deadzone by at least the gap;
            // at the geometry limit the deadzone is narrowed instead.
            if (mouseMaxDistPx < mouseDeadzonePx + MinDeadzoneToMaxGapPx)
            {
                // The usual repair widens maxDist. For example, a deadzone of 50 with maxDist 40
                // becomes maxDist 51.
                float widened = mouseDeadzonePx + MinDeadzoneToMaxGapPx;
                if (widened <= MaxGeometryPx)
                {
                    log.Add($"{nameof(MouseMaxDistPx)}={mouseMaxDistPx} < {nameof(MouseDeadzonePx)}={mouseDeadzonePx} + зазор: " +
                            $"maxDist расширен до {widened}");
                    mouseMaxDistPx = widened;
                }
                else
                {
                    log.Add($"{nameof(MouseDeadzonePx)}={mouseDeadzonePx} на пределе геометрии при " +
                            $"{nameof(MouseMaxDistPx)}={mouseMaxDistPx}: рамка сужена до {MaxGeometryPx - MinDeadzoneToMaxGapPx}, " +
                            $"maxDist поднят до {MaxGeometryPx}");
                    // When the deadzone is at the 10000 px limit, it is narrowed to 9999 instead,
                    // so the gap of at least 1 px still holds.
                    mouseDeadzonePx = MaxGeometryPx - MinDeadzoneToMaxGapPx;
                    mouseMaxDistPx = MaxGeometryPx;
                }
            }

            warnings = log;
            return new SteeringWheelParams(
                wheelReturnRate,
                wheelSafetyReturnRate,
                keyboardYawRate,
                mouseDeadzonePx,
                mouseMaxDistPx,
                mouseSensitivityX,
                maxMouseDeltaPx);
        }

        static float Sanitize(float value, float min, float max, float fallback, string name, ICollection<string> warnings)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                warnings.Add($"{name}={value}: не число, взят дефолт {fallback}");
                return fallback;
            }
            if (value < min)
            {
                warnings.Add($"{name}={value}: ниже минимума {min}, клампится");
                return min;
            }
            if (value > max)
            {
                warnings.Add($"{name}={value}: выше максимума {max}, клампится");
                return max;
            }
            return value;
        }
    }
}
