using UnityEngine;
using ALRALOR.Physics.Smoothing;
using ALRALOR.Shared.Physics;
using ALRALOR.Input;

namespace ALRALOR.Physics.Prediction
{
    /// <summary>
    /// Снимок ускорений полёта за один шаг: фактические и номинальные значения.
    /// </summary>
    internal readonly struct FlightAccelerationSample
    {
        public readonly long Generation;
        public readonly long Step;
        public readonly double CompletedAtS;
        public readonly float ForwardMps2;
        public readonly float RightMps2;

        public readonly float ForwardNominalMps2;
        public readonly float ReverseNominalMps2;
        public readonly float RightNominalMps2;

        public FlightAccelerationSample(
            long generation, long step, double completedAtS,
            float forwardMps2, float rightMps2,
            float forwardNominalMps2,
            float reverseNominalMps2,
            float rightNominalMps2)
        {
            Generation = generation;
            Step = step;
            CompletedAtS = completedAtS;
            ForwardMps2 = forwardMps2;
            RightMps2 = rightMps2;
            ForwardNominalMps2 = forwardNominalMps2;
            ReverseNominalMps2 = reverseNominalMps2;
            RightNominalMps2 = rightNominalMps2;
        }
    }

    /// <summary>
    /// Применённые значения тяги, стрейфа и рыскания, ограниченные диапазоном [-1, 1].
    /// </summary>
    public readonly struct AppliedPropulsionSample
    {
        public readonly float Thrust;
        public readonly float StrafeX;
        public readonly float YawFraction;
        /// <summary>
        /// False, если хотя бы одно входное значение не конечно; тогда все значения равны 0.
        /// </summary>
        public readonly bool IsValid;
        public AppliedPropulsionSample(float thrust, float strafeX, float yawFraction)
        {
            // A single non-finite input invalidates the whole sample. Example: thrust NaN gives 0,
            // 0, 0 and IsValid false, even if strafe and yaw were finite.
            IsValid = float.IsFinite(thrust) && float.IsFinite(strafeX) && float.IsFinite(yawFraction);
            // Example: a thrust of 1.7 is stored as 1, and -3 is stored as -1.
            Thrust = IsValid ? UnityEngine.Mathf.Clamp(thrust, -1f, 1f) : 0f;
            StrafeX = IsValid ? UnityEngine.Mathf.Clamp(strafeX, -1f, 1f) : 0f;
            YawFraction = IsValid ? UnityEngine.Mathf.Clamp(yawFraction, -1f, 1f) : 0f;
        }
    }

    /// <summary>
    /// Событие реконсиляции, публикуемое через <see cref="PredictionEngine.OnReconcile"/>.
    /// </summary>
    public readonly struct ReconcileEvent
    {
        /// <summary>
        /// Категория события.
        /// </summary>
        public readonly ReconcileEventKind Kind;
        /// <summary>
        /// This value becomes the time_ms column of events.csv. The exporter also uses it for
        /// session start and rotation timing.
        /// </summary>
        public readonly double TimeMs;
        public readonly float PreReconcileErrorM;
        /// <summary>
        /// Была ли коррекция ограничена защитой от разворота.
        /// </summary>
        public readonly bool AntiReversalClamped;
        public readonly bool TeleportSnap;
        /// <summary>
        /// Долг коррекции (м) после события.
        /// </summary>
        public readonly float CorrectionDebtMAfterEvent;
        /// <summary>
        /// Применённая коррекция позиции (м).
        /// </summary>
        public readonly float AppliedPositionCorrectionM;

        public ReconcileEvent(
            ReconcileEventKind kind,
            double timeMs,
            float preReconcileErrorM,
            bool antiReversalClamped,
            bool teleportSnap,
            float correctionDebtMAfterEvent,
            float appliedPositionCorrectionM = 0f)
        {
            Kind = kind;
            TimeMs = timeMs;
            PreReconcileErrorM = preReconcileErrorM;
            AntiReversalClamped = antiReversalClamped;
            TeleportSnap = teleportSnap;
            CorrectionDebtMAfterEvent = correctionDebtMAfterEvent;
            AppliedPositionCorrectionM = appliedPositionCorrectionM;
        }
    }

    /// <summary>
    /// Конфигурация коррекции:
    /// PosCorrectionSpeed — доля ошибки позиции, исправляемая за шаг (0..1);
    /// MaxPosCorrectionPerStep — предел коррекции позиции за шаг;
    /// RotSettleTimeMs — время затухания ошибки поворота;
    /// TeleportThresholdM — порог расстояния, выше которого выполняется телепорт.
    /// </summary>
    public struct CorrectionConfig
    {
        public float PosCorrectionSpeed;
        public float MaxPosCorrectionPerStep;
        public float RotSettleTimeMs;
        public float TeleportThresholdM;

        public static CorrectionConfig Default => new CorrectionConfig
        {
            PosCorrectionSpeed = 1.0f,
            MaxPosCorrectionPerStep = 5f,
            RotSettleTimeMs = 2000f,
            TeleportThresholdM = 500f
        };
    }

    /// <summary>
    /// Источник физической конфигурации корабля. Необязательные значения имеют
    /// значения по умолчанию.
    /// </summary>
    public interface IPhysicsConfigProvider
    {
        float ForwardAccel { get; }
        float ReverseAccel { get; }
        float StrafeAccel { get; }
        float AngularAccelRadPerSec2 { get; }
        float MaxSpeed { get; }
        float LinearDrag { get; }
        float AngularDrag { get; }

        /// <summary>
        /// The default members let a provider implement only the seven required members. Very large
        /// limits such as 1e9 mean the limit is effectively off, and 0 values mean the feature is
        /// disabled.
        /// </summary>
        float MassKg => 10000f;
        float InertiaKgm2 => 1e6f;
        /// <summary>
        /// Forces are derived as acceleration times mass. Example: ForwardAccel 10 with the default
        /// mass of 10000 kg gives 100000 N.
        /// </summary>
        float ThrustForwardN => ForwardAccel * MassKg;
        float ThrustReverseN => ReverseAccel * MassKg;
        float ThrustLateralN => StrafeAccel * MassKg;
        /// <summary>
        /// Example: MaxSpeed 99 gives 99 / 0.99 = 100.
        /// </summary>
        float CPrimeMps => MaxSpeed / (1f - 0.01f);
        float YawOmegaMaxRadPerSec => 1e9f;
        float YawStopTimeS => 0f;

        float StunTimeLeftS => 0f;

        float YawTorqueInertiaKgm2 => InertiaKgm2;

        int TurnDirAnchor => 1;
        float YawCourseEpsRad => 0f;
        float YawAntipodeEpsRad => 0f;

        /// <summary>
        /// Предел скорости вперёд (м/с).
        /// </summary>
        float SpeedLimitForwardMps => 1e9f;
        /// <summary>
        /// Предел скорости назад (м/с).
        /// </summary>
        float SpeedLimitReverseMps => 1e9f;
        /// <summary>
        /// Предел боковой скорости (м/с).
        /// </summary>
        float SpeedLimitLateralMps => 1e9f;

        float CrewGLimitLinearG => 1e9f;
        float ComfortableBrakingTimeS => 3.5f;
        float EmergencyBrakingTimeS => 0.2f;
        float ComfortableLateralDampingAccelMps2 => 1e9f;
        float CoastDeadzoneMps => 0f;

        /// <summary>
        /// False by default, which marks the values of a provider as not carrying a full
        /// flight-assist configuration.
        /// </summary>
        bool HasValidFlightAssistTtx => false;
    }
}
