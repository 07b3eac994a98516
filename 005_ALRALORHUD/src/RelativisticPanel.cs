/*
 * Shows a text readout of the effective speed of light c', the predicted speed, β, γ and the
 * adaptive render buffer delay. Update throttles on unscaled time and waits until the injected
 * PredictionEngine reports it is initialized. Render then reads the visual velocity, resolves c'
 * through HudWorldSpeed.Resolve from the override and the bootstrap, and gets β and γ from
 * ComputeBetaGamma. The text is rebuilt in one reused StringBuilder on each refresh.
 */
using System;
using System.Text;
using TMPro;
using ALRALOR.Network;
using ALRALOR.Physics.Prediction;
using UnityEngine;

namespace ALRALOR.HUD
{
    public static class RelativisticHelpers
    {
        /// <summary>
        /// Релятивистские масштабы от текущей скорости и <c>cPrime</c>:
        /// <c>c' &lt;= 0 ⇒ (Infinity, Infinity)</c>;
        /// <c>v/c' &gt;= 1 ⇒ (v/c', Infinity)</c>;
        /// иначе <c>(v/c', 1/√(1 − β²))</c>.
        /// </summary>
        public static (float beta, float gamma) ComputeBetaGamma(float speedMps, float cPrime)
        {
            if (cPrime <= 0f)
            {
                return (float.PositiveInfinity, float.PositiveInfinity);
            }

            float b = speedMps / cPrime;
            // At or above light speed the square root would be of zero or a negative, so γ is
            // reported as infinite instead.
            if (b >= 1f)
            {
                return (b, float.PositiveInfinity);
            }

            // Example: 60 m/s with c' = 100 gives β = 0.6 and γ = 1/√0.64 = 1.25.
            float g = 1f / Mathf.Sqrt(1f - b * b);
            return (b, g);
        }
    }

    [DisallowMultipleComponent]
    public sealed class RelativisticPanel : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("NetworkBootstrap для будущего accessor'а cPrime (SpeedOfLightMps из последнего snapshot'а). " +
                 "TODO PR-3: подключить SetCPrimeMps из NetworkBootstrap.OnSnapshot.")]
        [SerializeField] private NetworkBootstrap bootstrap;

        [Tooltip("TMP overlay, куда пишется текст панели. Если null — Awake() попытается взять TMP_Text с того же GameObject.")]
        [SerializeField] private TMP_Text targetText;

        [Tooltip("Период обновления текста, с. Слишком частые refresh'ы грузят TMP без видимой пользы.")]
        [SerializeField] private float refreshIntervalS = 0.1f;

        /// <summary>
        /// Reused on every refresh so the panel avoids building new string pieces each time.
        /// </summary>
        private readonly StringBuilder buffer = new(192);

        private PredictionEngine predictionEngine;
        private AdaptiveRenderBuffer adaptiveBuffer;

        /// <summary>
        /// Null means no override; the value is passed to HudWorldSpeed.Resolve together with the
        /// bootstrap.
        /// </summary>
        private float? cPrimeMpsOverride;

        private float refreshTimer;

        public void SetPredictionEngine(PredictionEngine engine)
        {
            predictionEngine = engine;
        }

        public void SetAdaptiveRenderBuffer(AdaptiveRenderBuffer buf)
        {
            adaptiveBuffer = buf;
        }

        /// <summary>
        /// Тест-seam: явный <c>c'</c> в СИ. Если не задано — значение берётся через bootstrap.
        /// </summary>
        public void SetCPrimeMps(float cPrimeMps)
        {
            cPrimeMpsOverride = cPrimeMps;
        }

        private void Awake()
        {
            if (targetText == null)
            {
                targetText = GetComponent<TMP_Text>();
            }

            if (targetText != null)
            {
                targetText.text = "[Relativistic] initializing...";
            }

            // Starting at the full interval makes the first Update with a ready engine render at
            // once.
            refreshTimer = refreshIntervalS;
        }

        private void Update()
        {
            // Unscaled time keeps the refresh going while Time.timeScale is 0.
            refreshTimer += Time.unscaledDeltaTime;
            if (refreshTimer < refreshIntervalS)
            {
                return;
            }

            // The timer resets before the engine check, so readiness is tested once per interval,
            // and any time past the interval is dropped rather than carried over.
            refreshTimer = 0f;

            if (predictionEngine == null || !predictionEngine.IsInitialized)
            {
                return;
            }

            Render();
        }

        private void Render()
        {
            if (targetText == null)
            {
                return;
            }

            PredictedState visual = predictionEngine.GetVisualState();
            float speed = visual.Velocity.magnitude;

            float cPrime = ResolveCPrime();
            (float beta, float gamma) = RelativisticHelpers.ComputeBetaGamma(speed, cPrime);

            // 100 ms is shown when no AdaptiveRenderBuffer has been injected.
            float bufferMs = adaptiveBuffer != null ? adaptiveBuffer.CurrentBufferMs : 100f;

            buffer.Clear();
            buffer.Append("c': ").Append(HudWorldSpeed.Label(cPrime)).Append('\n');
            buffer.Append("v: ").Append(speed.ToString("F1")).Append(" m/s").Append('\n');
            buffer.Append("β: ").Append(beta.ToString("F3")).Append('\n');
            // Infinite γ, from β ≥ 1 or a non-positive c', is written as the ∞ symbol rather than
            // a formatted number.
            if (float.IsPositiveInfinity(gamma))
            {
                buffer.Append("γ: ∞").Append('\n');
            }
            else
            {
                buffer.Append("γ: ").Append(gamma.ToString("F3")).Append('\n');
            }

            buffer.Append("Buffer: ").Append(bufferMs.ToString("F0")).Append("ms");

            targetText.text = buffer.ToString();
        }

        /// <summary>
        /// While no bootstrap is assigned, the scene is searched again on each call, so one created
        /// later is picked up.
        /// </summary>
        internal float ResolveCPrime()
        {
            if (bootstrap == null)
            {
                bootstrap = FindFirstObjectByType<NetworkBootstrap>();
            }

            return HudWorldSpeed.Resolve(bootstrap, cPrimeMpsOverride);
        }
    }
}
