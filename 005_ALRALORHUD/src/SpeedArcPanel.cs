using System.Globalization;
using TMPro;
using ALRALOR.Input;
using ALRALOR.Network;
using ALRALOR.Physics;
using ALRALOR.Physics.Prediction;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Integrated speedometer panel with numeric speed, β, γ, c' and g-load readouts.
    ///
    /// Component shape:
    ///
    /// Canvas (existing cockpit Mvp0 HUD)
    /// └─ SpeedArcPanel               ← this MonoBehaviour (added by builder)
    ///    ├─ SpeedText                ← spec §2.2
    ///    ├─ BetaText                 ← spec §2.1 zone 1.1 (numeric, no HTML markup)
    ///    ├─ GammaText                ← spec §2.1 zone 1.2
    ///    ├─ CPrimeText               ← spec §2.1 zone 1.3
    ///    └─ GLoadText                ← spec §2.4: 5.0 g
    ///
    /// Implementation notes:
    ///   • Readout uses TMP_Text with plain numbers (no HTML markup) per spec §2.1 simplification.
    ///   • Refresh timer: 0.1 s = spec §4.2.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SpeedArcPanel : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Источник позы корабля (PredictionEngine через Predictor). Если null — Awake() ищет в сцене.")]
        [SerializeField] private PilotInputController? pilot;

        [Tooltip("Крупное число скорости по центру панели (m/s).")]
        [SerializeField] private TMP_Text? speedText;

        [Tooltip("Числовое β (доля скорости света).")]
        [SerializeField] private TMP_Text? betaText;

        [Tooltip("Числовое γ (фактор Лоренца).")]
        [SerializeField] private TMP_Text? gammaText;

        [Tooltip("Числовое c' (скорость света, m/s).")]
        [SerializeField] private TMP_Text? cPrimeText;

        [Tooltip("Перегрузка (g).")]
        [SerializeField] private TMP_Text? gLoadText;

        [Tooltip("Период обновления, с.")]
        [SerializeField] private float refreshIntervalS = 0.1f;

        private float? cPrimeMpsOverride;
        private PredictionEngine? predictionEngine;

        /// <summary>
        /// Переопределяет источник c'.
        /// </summary>
        public void SetCPrimeMps(float cPrimeMps)
        {
            cPrimeMpsOverride = cPrimeMps;
        }

        public void SetPredictionEngine(PredictionEngine? engine)
        {
            // Swapping to a different engine drops the stored previous speed, so the first g
            // readout after a swap never compares speeds from two sources.
            if (!ReferenceEquals(predictionEngine, engine))
                wasInitialized = false;

            predictionEngine = engine;
            // Before Awake the serialized references and the pilot lookup are not ready, so the
            // refresh waits for OnEnable.
            if (awakeComplete && isActiveAndEnabled)
                RefreshImmediately();
        }
        private NetworkBootstrap? speedNetwork;
        private float refreshTimer;
        private bool awakeComplete;

        // ───── Acceleration calculation ─────

        private float prevSpeedMps;
        private bool hasPrevSpeed;
        private bool wasInitialized = false;
        private const float StandardGravityMps2 = 9.80665f;

        private void Awake()
        {
            // Show placeholder text immediately so the panel never appears blank
            if (speedText != null)
                speedText.text = "— m/s";

            if (pilot == null)
                pilot = FindFirstObjectByType<PilotInputController>();

            // Starting the timer full makes the first Update refresh at once instead of waiting a
            // whole period.
            refreshTimer = refreshIntervalS;

            awakeComplete = true;
        }

        private void OnEnable()
        {
            // Time spent disabled would otherwise count as one huge dt and give a false g spike on
            // return.
            hasPrevSpeed = false;
            RefreshImmediately();
        }

        private void RefreshImmediately()
        {
            // Восстановление cockpit-дисплеев спрятанной сцены не ждёт период.
            refreshTimer = Refresh(0f) ? 0f : refreshIntervalS;
        }

        private void Update()
        {
            // Unscaled time keeps the readouts updating while the game is paused or slowed.
            refreshTimer += Time.unscaledDeltaTime;

            if (refreshTimer < refreshIntervalS)
                return;

            // The real elapsed time is used as dt, not the nominal period, so frame hitches do not
            // skew the g value.
            float dt = refreshTimer;
            refreshTimer = 0f;
            Refresh(dt);
        }

        private bool Refresh(float dt)
        {
            // Автоматически подхватываем корабль пилота, когда появится в иерархии
            // (ShipRuntimeBuilder создаётся после awake панели)
            if (pilot == null)
                pilot = FindFirstObjectByType<PilotInputController>();

            // Физика едет через Predictor пилота. Если он ещё не начал ход,
            // не подставляем текущий World.ViewCenter или ячейку контейнера.
            if (predictionEngine == null && pilot != null)
                predictionEngine = pilot.Predictor;

            // Until the engine has a valid state, every readout except speed keeps its last text
            // and only speed shows the dash.
            if (predictionEngine == null || !predictionEngine.IsInitialized)
            {
                wasInitialized = false;
                if (speedText != null)
                    speedText.text = "— m/s";
                return false;
            }

            // On the first valid state after an uninitialized stretch, no earlier speed can be
            // trusted for acceleration.
            if (!wasInitialized)
            {
                prevSpeedMps = 0f;
                hasPrevSpeed = false;
                wasInitialized = true;
            }

            Render(dt);
            return true;
        }

        private void Render(float dt)
        {
            PredictedState state = predictionEngine!.GetVisualState();
            var localVelocity = state.Velocity;
            float speedMps = localVelocity.magnitude;

            // Resolve cPrime = source of truth, всегда fresh (U2 sphere speed of light).
            if (speedNetwork == null)
                speedNetwork = FindFirstObjectByType<NetworkBootstrap>();
            // The override wins when set; otherwise the value comes from the network bootstrap,
            // which may still be null here.
            float resolvedCPrime = HudWorldSpeed.Resolve(speedNetwork, cPrimeMpsOverride);

            // Compute beta/gamma via RelativisticHelpers.
            (float beta, float gamma) = RelativisticHelpers.ComputeBetaGamma(speedMps, resolvedCPrime);

            // Speed text
            if (speedText != null)
            {
                // Rounding to whole metres per second keeps the large number from jittering in its
                // last digits.
                int rounded = Mathf.RoundToInt(speedMps);
                speedText.text = rounded.ToString(CultureInfo.InvariantCulture) + " m/s";
            }

            // β numeric: "--" when β is unknown (NaN)
            if (betaText != null)
            {
                betaText.text = float.IsNaN(beta)
                    ? "--"
                    : beta.ToString("F3", CultureInfo.InvariantCulture);
            }

            // γ numeric: γ = 1/√(1−β²) when valid, "∞" at β→1−, "--" when cPrime unknown
            if (gammaText != null)
            {
                // Infinity is checked before NaN, so a speed at or above c' shows the infinity
                // sign rather than the dash.
                gammaText.text = float.IsPositiveInfinity(gamma)
                    ? "∞"
                    : float.IsNaN(gamma)
                        ? "--"
                        : gamma.ToString("F3", CultureInfo.InvariantCulture);
            }

            // c' readout
            if (cPrimeText != null)
                cPrimeText.text = HudWorldSpeed.Label(resolvedCPrime);

            if (gLoadText != null)
            {
                float accG;
                if (hasPrevSpeed && dt > 0f)
                {
                    // Only the change in speed magnitude counts, not in direction. Example: 0 to
                    // 98.0665 m/s over 1 s gives 10.0 g.
                    accG = Mathf.Abs(speedMps - prevSpeedMps) / dt / StandardGravityMps2;
                }
                else
                {
                    // The first sample after a reset shows 0.0 g, since there is nothing to
                    // difference against.
                    accG = 0f;
                }

                // 5.0 g format
                gLoadText.text = accG.ToString("F1", CultureInfo.InvariantCulture) + " g";
            }

            // Update previous speed for next frame's acceleration calc
            prevSpeedMps = speedMps;
            // This is set even when no g text exists, so adding the text later needs no other
            // change.
            hasPrevSpeed = true;
        }
    }
}
