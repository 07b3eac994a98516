using ALRALOR.Physics;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// SFX-02: свечение двигателя — тёплый amber emission сопла, который разгорается с газом и
    /// гаснет к тусклому standby на покое. Свечение пишется в эмиссию материала через
    /// <see cref="MaterialPropertyBlock"/>.
    ///
    /// Чистый presentation: драйв от RAW pilot intent (<see cref="PilotInputController.CurrentIntent"/>),
    /// НЕ smoothed flight intent. Та же pure активность, что у
    /// <see cref="EngineAudioController.ComputeEngineActivity"/>: main max (thrust, strafeY),
    /// maneuver max (strafeX, yaw). Симуляцию не трогает.
    ///
    /// Рендерер двигателя и pilot controller ищутся в Awake, если не заданы; null-safe.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class EngineGlowController : MonoBehaviour
    {
        /// <summary>
        /// Базовый тёплый amber тон; HDR emission = цвет × интенсивность.
        /// </summary>
        [Header("Glow color")]
        [Tooltip("Базовый тёплый тон свечения (HDR-цвет умножается на интенсивность).")]
        [SerializeField] private Color amberColor = new Color(1f, 0.62f, 0.22f, 1f);

        /// <summary>Интенсивность на покое / при нулевом вводе: тусклое standby (НЕ 0).</summary>
        [Header("Intensity envelope")]
        [Tooltip("Интенсивность эмиссии на покое (тусклое standby).")]
        [Range(0f, 2f)]
        [SerializeField] private float idleIntensity = 0.4f;

        /// <summary>Full-throttle интенсивность. HDR > 1 → bloom.</summary>
        [Tooltip("Интенсивность на полной тяге (HDR > 1 → bloom, слепящее свечение).")]
        [Range(1f, 12f)]
        [SerializeField] private float fullIntensity = 5f;

        /// <summary>Вес маневров (strafe/yaw) относительно маршевой в общей активности.
        /// Thrust/strafeY — main; strafeX/yaw — maneuver.</summary>
        [Tooltip("Вес маневровых осей (strafe/yaw) относительно маршевой в общей активности.")]
        [Range(0f, 1f)]
        [SerializeField] private float maneuverWeight = 0.5f;

        /// <summary>
        /// Время сглаживания (секунды): быстрее, чем engine-loop envelope, чтобы свечение
        /// отзывалось на газ без резких миганий.</summary>
        [Header("Smoothing")]
        [Tooltip("Постоянная времени сглаживания (с). Меньше = резче отклик на газ.")]
        [Range(0.02f, 0.5f)]
        [SerializeField] private float fadeTau = 0.12f;

        /// <summary>Кешированный ID для <c>_EmissionColor</c>; никогда не меняется.</summary>
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        [Header("References")]
        [Tooltip("Источник raw pilot intent. Если null — Awake() ищет в сцене.")]
        [SerializeField] private PilotInputController pilot;

        [Tooltip("Рендерер двигателя (вложенный Bomber-меш). Если null — Awake() берёт первый в children.")]
        [SerializeField] private Renderer engineRenderer;

        private MaterialPropertyBlock mpb;
        private float currentIntensity;
        private bool initialized;

        private void Awake()
        {
            if (engineRenderer == null)
                engineRenderer = GetComponentInChildren<Renderer>();

            if (pilot == null)
                pilot = FindFirstObjectByType<PilotInputController>();

            mpb = new MaterialPropertyBlock();
            currentIntensity = idleIntensity;
        }

        private void Update()
        {
            if (engineRenderer == null || mpb == null)
                return;

            // Without a pilot the default snapshot and zero yaw give zero activity, so the glow
            // settles at idle intensity instead of being skipped.
            PilotIntentSnapshot intent = pilot != null ? pilot.CurrentIntent : default;
            float yawActivity = pilot != null ? pilot.VisualYawActivity : 0f;
            float engineActivity = ComputeActivity(
                intent.Thrust, intent.StrafeX, intent.StrafeY, yawActivity, maneuverWeight);

            // Activity is already in 0..1, so with the defaults activity 0.5 gives intensity 2.7.
            float targetIntensity = Mathf.Lerp(idleIntensity, fullIntensity, engineActivity);

            // Unlike the audio, this uses scaled delta time, so the glow freezes when the time
            // scale is 0.
            float dt = UnityEngine.Time.deltaTime;
            // With tau 0.12 at 60 fps, alpha ≈ 0.13.
            float alpha = fadeTau <= 0f ? 1f : 1f - Mathf.Exp(-dt / fadeTau);

            // The first frame snaps to the target so the glow does not ramp from the Awake value.
            if (!initialized)
            {
                currentIntensity = targetIntensity;
                initialized = true;
            }
            else
            {
                currentIntensity = Mathf.Lerp(currentIntensity, targetIntensity, alpha);
            }

            // The existing block is read first so other per-renderer properties set on it survive
            // this write.
            engineRenderer.GetPropertyBlock(mpb);
            // The value is HDR, so with the default amber and intensity 5 the red channel is 5,
            // which drives bloom.
            mpb.SetColor(EmissionColorId, amberColor * currentIntensity);
            engineRenderer.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Pure-детерминированная engine activity 0..1. Тот же расчёт, что у
        /// <see cref="EngineAudioController.ComputeEngineActivity"/>.
        /// </summary>
        public static float ComputeActivity(float thrust, float strafeX, float strafeY, float yaw, float maneuverWeight)
        {
            // This must stay identical to EngineAudioController.ComputeEngineActivity so that
            // sound and glow agree.
            if (IsBad(thrust) || IsBad(strafeX) || IsBad(strafeY) || IsBad(yaw))
                return 0f;

            float main = Mathf.Max(Mathf.Abs(thrust), Mathf.Abs(strafeY));
            float man = Mathf.Max(Mathf.Abs(strafeX), Mathf.Abs(yaw));
            float w = Mathf.Clamp01(maneuverWeight);
            return Mathf.Clamp01(Mathf.Max(main, man * w));
        }

        /// <summary>
        /// NaN/Infinity вход даёт нулевую активность в <see cref="ComputeActivity"/>, то есть
        /// свечение уходит в idle intensity.
        /// </summary>
        private static bool IsBad(float v) => float.IsNaN(v) || float.IsInfinity(v);
    }
}
