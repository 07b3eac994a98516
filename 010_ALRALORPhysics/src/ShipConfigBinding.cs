using UnityEngine;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Proto;
using ALRALOR.Physics.Prediction;

namespace ALRALOR.Physics
{
    /// <summary>
    /// Adapter: ShipConfig (U2.Shared) → SimulationScheduler (PredictionEngine) через IPhysicsConfigProvider.
    ///
    /// Задачи:
    ///   1. Читает ShipConfig из SharedPhysics.ToShipConfig() в Awake (fallback до прихода ТТХ сервера).
    ///   2. Подменяет CPrime через SetCPrime (backward compat
    ///      для существующих роутов к Prediction.SetCPrime).
    ///   3. Каждый кадр применяет server-authoritative ТТХ (ShipTtxProto) и live-массу из NetworkBootstrap.
    ///   4. Экспонирует все параметры для SimulationScheduler через интерфейс IPhysicsConfigProvider.
    ///
    /// ResetCPrime возвращает CPrime к значению по умолчанию.
    ///
    /// Code Execution Order: -50 (выполняется ДО PredictionEngine Default=0).
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [DisallowMultipleComponent]
    public sealed class ShipConfigBinding : MonoBehaviour, IPhysicsConfigProvider
    {
        // ─── Game config ───────────────────────────────────────────────────────
        ShipConfig config = new ShipConfig();
        /// <summary>
        /// Default and reset value; SetCPrime only accepts values in [MinCPrimeMps, MaxCPrimeMps].
        /// </summary>
        float cPrimeMps = 5000f; // mutable — SetCPrime / ResetCPrime

        // ─── Unity Inspector exposure (read-only diagnostics в Editor) ─────────
        [SerializeField] float massKg;
        [SerializeField] float thrustForwardN;
        [SerializeField] float thrustReverseN;
        [SerializeField] float thrustLateralN;
        [SerializeField] float yawAccelDps2;
        float yawOmegaMaxRadPerSec;
        float yawStopTimeS;
        float yawTorqueInertiaKgm2; // U2-ln1: Д (kinematic ω-model)

        /// <summary>
        /// Effective yaw moment-of-inertia [kg·m²]. Authoritative source — ТТХ сервера
        /// (ApplyServerTtx) и live-масса NetworkBootstrap; до этого — расчёт по геометрии хулла в Awake.
        /// </summary>
        float inertiaKgm2;
        const float MinCPrimeMps = 1f;
        const float MaxCPrimeMps = 1_000_000f;

        [SerializeField] ALRALOR.Network.NetworkBootstrap networkBootstrap;
        ShipTtxProto appliedTtx;

        // ─── IPhysicsConfigProvider ────────────────────────────────────────────
        public float MassKg => massKg;
        public float ThrustForwardN => thrustForwardN;
        public float ThrustReverseN => thrustReverseN;
        public float ThrustLateralN => thrustLateralN;
        public float YawAccelDps2 => yawAccelDps2;
        public float YawOmegaMaxRadPerSec => yawOmegaMaxRadPerSec;
        public float YawStopTimeS => yawStopTimeS;
        public float YawTorqueInertiaKgm2 => yawTorqueInertiaKgm2; // U2-ln1: Д для ω-model
        /// <summary>
        /// With no bootstrap the stun time is treated as valid and zero; a non-finite server value
        /// becomes positive infinity instead.
        /// </summary>
        public bool HasValidStunTime => networkBootstrap == null
            || float.IsFinite(networkBootstrap.LocalStunTimeLeftS);
        public float StunTimeLeftS =>
            networkBootstrap == null ? 0f
            : HasValidStunTime ? networkBootstrap.LocalStunTimeLeftS
            : float.PositiveInfinity;
        public int TurnDirAnchor =>
            networkBootstrap != null ? networkBootstrap.LocalTurnDir : 1;
        /// <summary>
        /// Mass is floored at 1 kg so a zero or unset mass cannot divide by zero.
        /// </summary>
        public float ForwardAccel => thrustForwardN / Mathf.Max(1f, massKg);
        public float ReverseAccel => thrustReverseN / Mathf.Max(1f, massKg);
        public float StrafeAccel => thrustLateralN / Mathf.Max(1f, massKg);
        public float AngularAccelRadPerSec2 => yawAccelDps2 * Mathf.Deg2Rad;

        public float CPrimeMps => cPrimeMps;
        public float InertiaKgm2 => inertiaKgm2;

        // ─── Public API ────────────────────────────────────────────────────────

        /// <summary>
        /// Bounded [1, 1e6]; NaN/Inf → silent drop.
        /// </summary>
        public void SetCPrime(float value)
        {
            // NaN fails both comparisons and passes this range check, so the separate NaN/Infinity
            // check is still needed.
            if (value < MinCPrimeMps || value > MaxCPrimeMps) return;
            if (float.IsNaN(value) || float.IsInfinity(value)) return;

            cPrimeMps = value;
        }

        public void ResetCPrime()
        {
            cPrimeMps = 5000f;
        }

        /// <summary>
        /// Example: the default 5000 m/s gives a maximum speed of 4950 m/s.
        /// </summary>
        public float MaxSpeed => cPrimeMps * 0.99f;
        public float LinearDrag => 0f;
        public float AngularDrag => 0f;

        void Awake()
        {
            config = SharedPhysics.ToShipConfig();

            // DryMass_t is in tonnes; ×1000 converts to kilograms.
            massKg = config.Hull.DryMass_t * 1000f;

            // Fallback yaw-инерция по геометрии хулла, пока не пришли ТТХ сервера
            // (ApplyServerTtx / live-масса NetworkBootstrap переопределяют её).
            inertiaKgm2 = ShipParamsBuilder.ComputeInertiaKgm2(
                massKg,
                config.Geometry.Length_m,
                config.Geometry.Width_m);
            // U2-ln1: до ТТХ сервера Д = inertiaKgm2.
            // После ApplyServerTtx override Д = server TTX.
            yawTorqueInertiaKgm2 = inertiaKgm2;

            // Inspector diagnostics: json в MN, core/provider в N.
            thrustForwardN = config.Propulsion.ThrustForce_MN.Forward * MaxCPrimeMps;
            // MaxCPrimeMps equals 1e6 and doubles here as the MN→N factor, so changing the speed
            // bound would also change thrust.
            thrustReverseN = config.Propulsion.ThrustForce_MN.Reverse * MaxCPrimeMps;
            thrustLateralN = config.Propulsion.ThrustForce_MN.Lateral * MaxCPrimeMps;

            yawAccelDps2 = config.Propulsion.AngularAcceleration_dps2.Yaw;
            yawOmegaMaxRadPerSec = config.FlightAssist.AngularSpeedLimits_dps.Yaw * Mathf.Deg2Rad;
            yawStopTimeS = config.FlightAssist.ComfortableAngularStopTime_s;
            // Awake runs before Update, so the per-frame refresh sees the bootstrap found here.
            if (networkBootstrap == null)
            {
                networkBootstrap = FindFirstObjectByType<ALRALOR.Network.NetworkBootstrap>();
            }
        }

        // Per frame: pull server-authoritative TTX before the prediction update (order -50).
        void Update() => RefreshAuthoritativeState();

        // ─── PR-B.1: Server TTX FlightAssist block setters ──────────────────────

        /// <summary>Server-authoritative yaw course-alignment threshold.</summary>
        public float YawCourseEpsRad { get; private set; } = 0.008726646f;

        /// <summary>Server-authoritative yaw-cancel threshold.</summary>
        public float YawAntipodeEpsRad { get; private set; } = 0.017453292f;

        // Флаг валидности FlightAssist TTX block. Set true by ApplyFlightAssistBlock if all
        // 8 optional fields present + finite + in-range; false at default + при ResetFlightAssistTtx.
        // HybridController FA/brake gate condition `&& HasValidFlightAssistTtx` чтобы
        // server-zero limits (= 0 m/s forward забанено кораблю!) не пролезали в
        // MovementParams.Limit* / DecelerationLimit* через 1e9f sentinel.
        bool hasValidFlightAssistTtx;
        public bool HasValidFlightAssistTtx => hasValidFlightAssistTtx;
        bool serverBrakeTtxApplied;
        bool liveMassValid;
        public bool HasReliableBrakeData => serverBrakeTtxApplied && liveMassValid;

        // Neutral FlightAssist sentinels без валидного FA block сервера:
        // limits 1e9 никогда не clamp'ят, coast deadzone = 0.
        const float FaLimitNeutral = 1e9f;
        const float FaDeadzoneNeutral = 0f;

        // Server-authoritative Limit* / DecelerationLimit*. Set by ApplyFlightAssistBlock,
        // restored to neutral by ResetFlightAssistTtx.
        public float SpeedLimitForwardMps { get; private set; } = FaLimitNeutral;
        public float SpeedLimitReverseMps { get; private set; } = FaLimitNeutral;
        public float SpeedLimitLateralMps { get; private set; } = FaLimitNeutral;
        public float CrewGLimitLinearG { get; private set; } = FaLimitNeutral;
        public float ComfortableBrakingTimeS { get; private set; } = FaLimitNeutral;
        public float EmergencyBrakingTimeS { get; private set; } = FaLimitNeutral;
        public float ComfortableLateralDampingAccelMps2 { get; private set; } = FaLimitNeutral;
        float flightAssistCoastDeadzoneMps = FaDeadzoneNeutral;
        public float CoastDeadzoneMps => flightAssistCoastDeadzoneMps;

        /// <summary>
        /// Per-frame check on NetworkBootstrap.Resolver.ShipTtx. A new TTX object is
        /// applied once and logged; no TTX resets the server-derived state.
        /// </summary>
        public void RefreshAuthoritativeState()
        {
            if (networkBootstrap == null)
            {
                return;
            }

            var ttx = networkBootstrap.Resolver?.ShipTtx;
            if (ttx == null)
            {
                // Losing TTX clears applied state, so when TTX returns, even the same object, it
                // is applied again in full.
                appliedTtx = null;
                serverBrakeTtxApplied = false;
                liveMassValid = false;
                ResetFlightAssistTtx();
                return;
            }
            // Reference comparison: only a new TTX object is reapplied, not changed fields inside
            // the same object.
            if (ttx != appliedTtx)
            {
                ApplyServerTtx(ttx);
                appliedTtx = ttx;
                Debug.Log(
                    $"[ShipConfigBinding] ТТХ от сервера приняты: масса={massKg:F0} кг, " +
                    $"α_ном={yawAccelDps2:F1} °/с², ω_max={yawOmegaMaxRadPerSec * Mathf.Rad2Deg:F1} °/с, " +
                    $"τ_stop={yawStopTimeS:F2} с");
            }

            // Brake readiness is a separate contract: live mass must belong to the
            // current TTX, and mass and inertia must be strictly positive.
            liveMassValid = networkBootstrap.LocalMassShipTtx == ttx
                && networkBootstrap.LocalMassKg > 0f
                && networkBootstrap.LocalInertiaKgm2 > 0f;
            // Live mass overrides the TTX mass every frame while it is valid, so it wins over
            // ApplyServerTtx values.
            if (liveMassValid)
            {
                massKg = networkBootstrap.LocalMassKg;
                inertiaKgm2 = networkBootstrap.LocalInertiaKgm2;
            }
        }

        public void ApplyServerTtx(ShipTtxProto ttx)
        {
            if (ttx == null)
            {
                return;
            }
            // Brake readiness needs positive mass and reverse thrust; zero reverse thrust is still
            // stored below but leaves brakes not ready.
            serverBrakeTtxApplied = IsPositiveFinite(ttx.MassKg) && IsPositiveFinite(ttx.ThrustReverseN);
            // Each field is applied only if valid; an invalid field keeps the previous value
            // instead of resetting it.
            if (IsPositiveFinite(ttx.MassKg)) massKg = ttx.MassKg;
            if (IsPositiveFinite(ttx.InertiaKgm2)) inertiaKgm2 = ttx.InertiaKgm2;
            if (IsPositiveFinite(ttx.YawTorqueInertiaKgm2)) yawTorqueInertiaKgm2 = ttx.YawTorqueInertiaKgm2;
            if (IsNonNegativeFinite(ttx.ThrustForwardN)) thrustForwardN = ttx.ThrustForwardN;
            if (IsNonNegativeFinite(ttx.ThrustReverseN)) thrustReverseN = ttx.ThrustReverseN;
            if (IsNonNegativeFinite(ttx.ThrustLateralN)) thrustLateralN = ttx.ThrustLateralN;
            // Wire radians/s² → legacy Inspector diagnostic deg/s².
            if (IsNonNegativeFinite(ttx.YawAccelRadS2)) yawAccelDps2 = ttx.YawAccelRadS2 * Mathf.Rad2Deg;
            if (IsNonNegativeFinite(ttx.YawOmegaMaxRadS)) yawOmegaMaxRadPerSec = ttx.YawOmegaMaxRadS;
            if (IsNonNegativeFinite(ttx.YawStopTimeS)) yawStopTimeS = ttx.YawStopTimeS;
            if (IsNonNegativeFinite(ttx.YawCourseEpsRad)) YawCourseEpsRad = ttx.YawCourseEpsRad;
            if (IsNonNegativeFinite(ttx.YawAntipodeEpsRad)) YawAntipodeEpsRad = ttx.YawAntipodeEpsRad;
            ApplyFlightAssistBlock(ttx.FlightAssist);
        }

        /// <summary>
        /// All 8 optional FA fields must be present AND individually valid:
        /// speed-limits Forward/Reverse/Lateral, G-Force Linear, brake times,
        /// lateral damping and CoastDeadzoneMps.
        ///
        /// Pre-validate ALL 8 present + finite + in-range BEFORE any
        /// apply. On any failure → ResetFlightAssistTtx (atomic all-or-nothing
        /// fallback to 1e9 sentinels). HasValidFlightAssistTtx gates
        /// FA/brake application, so sentinel-1e9 values never leak into
        /// MovementParams.Limit*.
        /// </summary>
        void ApplyFlightAssistBlock(FlightAssistTtxProto fa)
        {
            if (fa == null)
            {
                ResetFlightAssistTtx();
                return;
            }

            // Pre-validate ALL 8 optional fields (present + finite + in-range).
            // Single bad field → entire block falls back to neutral (atomic).
            bool blockComplete =
                fa.HasSpeedLimitForwardMps &&
                fa.HasSpeedLimitReverseMps &&
                fa.HasSpeedLimitLateralMps &&
                fa.HasCrewGLimitLinearG &&
                fa.HasComfortableBrakingTimeS &&
                fa.HasEmergencyBrakingTimeS &&
                fa.HasComfortableLateralDampingAccelMps2 &&
                fa.HasCoastDeadzoneMps;
            // Forward limit must be positive, while reverse and lateral limits and the deadzone
            // may be zero.
            bool blockSane =
                IsPositiveFinite(fa.SpeedLimitForwardMps) &&
                IsPositiveFinite(fa.CrewGLimitLinearG) &&
                IsPositiveFinite(fa.ComfortableBrakingTimeS) &&
                IsPositiveFinite(fa.EmergencyBrakingTimeS) &&
                IsPositiveFinite(fa.ComfortableLateralDampingAccelMps2) &&
                IsNonNegativeFinite(fa.SpeedLimitReverseMps) &&
                IsNonNegativeFinite(fa.SpeedLimitLateralMps) &&
                IsNonNegativeFinite(fa.CoastDeadzoneMps);
            if (!blockComplete || !blockSane)
            {
                ResetFlightAssistTtx();
                return;
            }

            // All-or-nothing atomic apply валидированного block FA'.
            SpeedLimitForwardMps = fa.SpeedLimitForwardMps;
            SpeedLimitReverseMps = fa.SpeedLimitReverseMps;
            SpeedLimitLateralMps = fa.SpeedLimitLateralMps;
            CrewGLimitLinearG = fa.CrewGLimitLinearG;
            ComfortableBrakingTimeS = fa.ComfortableBrakingTimeS;
            EmergencyBrakingTimeS = fa.EmergencyBrakingTimeS;
            ComfortableLateralDampingAccelMps2 = fa.ComfortableLateralDampingAccelMps2;
            flightAssistCoastDeadzoneMps = fa.CoastDeadzoneMps;
            hasValidFlightAssistTtx = true;
        }

        // Restore Limit*/Decel*/CoastDeadzone/ValidFlag to neutral.
        // YawCourseEps + YawAntipodeEps НЕ resetting.
        void ResetFlightAssistTtx()
        {
            hasValidFlightAssistTtx = false;
            SpeedLimitForwardMps = FaLimitNeutral;
            SpeedLimitReverseMps = FaLimitNeutral;
            SpeedLimitLateralMps = FaLimitNeutral;
            CrewGLimitLinearG = FaLimitNeutral;
            ComfortableBrakingTimeS = FaLimitNeutral;
            EmergencyBrakingTimeS = FaLimitNeutral;
            ComfortableLateralDampingAccelMps2 = FaLimitNeutral;
            flightAssistCoastDeadzoneMps = FaDeadzoneNeutral;
        }

        static bool IsPositiveFinite(float v) => v > 0f && !float.IsNaN(v) && !float.IsInfinity(v);
        static bool IsNonNegativeFinite(float v) => v >= 0f && !float.IsNaN(v) && !float.IsInfinity(v);
    }
}
