using ALRALOR.Physics;
using ALRALOR.UI.Menu;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// SFX-02: клиентский гейн двигательного loop-а по активности бомбера. Читает СЫРОЙ pilot intent
    /// (<see cref="PilotInputController.CurrentIntent"/> — НЕ smoothed flight intent), поэтому звук не
    /// запаздывает при отпускании стика. Активность здесь меняется только от raw thrust / strafe / yaw.
    ///
    /// Чистый presentation: ничего не пишет в симуляцию. Решение активности вынесено в pure static
    /// <see cref="ComputeEngineActivity"/> (0..1), чтобы состояния тестировались без сцены/сервера.
    ///
    /// AudioSource играет loop, поэтому код лишь управляет volume/pitch.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioSource))]
    public sealed class EngineAudioController : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Источник raw pilot intent. Если null — Awake() ищет в сцене.")]
        [SerializeField] private PilotInputController pilot;

        [Tooltip("AudioSource двигателя. Если null — Awake() берёт с того же GameObject.")]
        [SerializeField] private AudioSource audioSource;

        [Header("Volume envelope")]
        [Tooltip("Громкость при нулевой тяге (idle warm hum, conservative).")]
        [Range(0f, 1f)]
        [SerializeField] private float minVolume = 0.15f;

        [Tooltip("Громкость при максимальной тяге (не доминирует над UI/ambience).")]
        [Range(0f, 1f)]
        [SerializeField] private float maxVolume = 0.6f;

        [Header("Pitch envelope")]
        [Tooltip("Pitch при нулевой тяге.")]
        [Range(0.5f, 1.5f)]
        [SerializeField] private float pitchAtIdle = 0.92f;

        [Tooltip("Pitch при максимальной тяге. Сохраняем subtle range — base sound calm даже при high throttle (не boost combat).")]
        [Range(0.5f, 1.5f)]
        [SerializeField] private float pitchAtFull = 1.08f;

        [Header("Smoothing")]
        [Tooltip("Постоянная времени экспоненциального сглаживания (с). Защищает от скачков громкости/pitch на резкой смене тяги.")]
        [Range(0.05f, 1f)]
        [SerializeField] private float fadeTau = 0.25f;

        [Header("Engine activity")]
        [Tooltip("Вес маневровых двигателей (strafe A/D, yaw Q/E) в общей звуковой активности. Маршевый (W/S) = вес 1; маневровые тише.")]
        [Range(0f, 1f)]
        [SerializeField] private float maneuverWeight = 0.6f;

        private float currentVolume;
        private float currentPitch;
        private bool initialized;

        private void Awake()
        {
            if (audioSource == null)
                audioSource = GetComponent<AudioSource>();

            if (pilot == null)
                pilot = FindFirstObjectByType<PilotInputController>();

            if (audioSource != null)
            {
                // Источник всегда loop и стартует только из кода (TryStart).
                audioSource.loop = true;
                audioSource.playOnAwake = false;
            }

            // Start values are only used until the first Update, which overwrites them directly.
            currentVolume = minVolume;
            currentPitch = pitchAtIdle;
        }

        private void OnEnable()
        {
            TryStart();
        }

        private void Update()
        {
            if (audioSource == null)
                return;

            // Пока двигательный loop не привязан, вести нечего (нет клипа).
            if (audioSource.clip == null)
            {
                // A clip removed at runtime must not keep playing at stale volume and pitch.
                if (audioSource.isPlaying)
                    audioSource.Stop();
                return;
            }

            // SFX-02: читаем СЫРОЙ pilot intent (CurrentIntent), не smoothed flight intent.
            if (pilot == null)
            {
                // Without an intent source the loop is silenced rather than left at its last
                // volume.
                if (audioSource.isPlaying)
                    audioSource.Stop();
                return;
            }

            // Playback can stop or never start while the clip or pilot was missing, so each driven
            // frame restarts it once both exist.
            TryStart();

            PilotIntentSnapshot intent = pilot.CurrentIntent;

            // Вычисление engine activity → volume/pitch вынесено в pure static ComputeEngineActivity +
            // ComputeVolumePitch (0..1, NaN/Inf-безопасно). Здесь остаётся только сглаживание и запись в AudioSource.
            float engineActivity = ComputeEngineActivity(
                intent.Thrust, intent.StrafeX, intent.StrafeY, pilot.VisualYawActivity, maneuverWeight);
            // Слайдер громкости из настроек масштабирует уже клампнутое envelope. Default 1 → no-op.
            var (targetVolume, targetPitch) = ComputeVolumePitch(
                engineActivity, minVolume, maxVolume, pitchAtIdle, pitchAtFull, SoundsSettings.Shared.Volume);

            // Сглаживание (экспоненциальный tau): громкость/pitch не должны прыгать на резкой смене тяги.
            float dt = UnityEngine.Time.unscaledDeltaTime;
            // Exponential smoothing factor: at 60 fps (dt ≈ 0.0167) with tau 0.25 alpha ≈ 0.065,
            // so about 63% of a step is covered in 0.25 s regardless of frame rate. Unscaled time
            // keeps the hum smoothing even when the time scale is 0.
            float alpha = fadeTau <= 0f ? 1f : 1f - Mathf.Exp(-dt / fadeTau);

            // The first frame snaps straight to the target so the loop does not fade in from the
            // Awake defaults.
            if (!initialized)
            {
                currentVolume = targetVolume;
                currentPitch = targetPitch;
                initialized = true;
            }
            else
            {
                currentVolume = Mathf.Lerp(currentVolume, targetVolume, alpha);
                currentPitch = Mathf.Lerp(currentPitch, targetPitch, alpha);
            }

            audioSource.volume = currentVolume;
            audioSource.pitch = currentPitch;
        }

        private void TryStart()
        {
            if (audioSource != null && audioSource.clip != null && !audioSource.isPlaying)
                audioSource.Play();
        }

        /// <summary>
        /// Pure: активность двигателя (0..1) → громкость/pitch по envelope. NaN/Inf активность даёт idle.
        /// Громкость домножается на <paramref name="volumeScale"/> ПОСЛЕ clamp активности; NaN/Inf scale
        /// считается 1, иначе scale клампится в 0..1. Default 1 — no-op.
        /// </summary>
        public static (float volume, float pitch) ComputeVolumePitch(
            float activity, float minVol, float maxVol, float idlePitch, float fullPitch, float volumeScale = 1f)
        {
            // NaN or infinite settings volume falls back to 1, so a broken setting does not mute
            // the engine. Other values are clamped, so 1.5 acts as 1 and -0.2 acts as 0.
            float scale = float.IsNaN(volumeScale) || float.IsInfinity(volumeScale)
                ? 1f
                : Mathf.Clamp01(volumeScale);

            // Bad activity gives the idle envelope, still scaled by the user volume.
            if (float.IsNaN(activity) || float.IsInfinity(activity))
                return (minVol * scale, idlePitch);

            // Abs lets negative activity, such as a reverse axis, count the same as positive.
            // Example: activity 0.5 with the defaults gives volume 0.375 and pitch 1.0.
            float t = Mathf.Clamp01(Mathf.Abs(activity));

            float volume = Mathf.Lerp(minVol, maxVol, t) * scale;
            float pitch = Mathf.Lerp(idlePitch, fullPitch, t);
            return (volume, pitch);
        }

        /// <summary>
        /// Pure-детерминированная engine activity 0..1: max(main, maneuver × вес), где main = max(|thrust|, |strafeY|),
        /// maneuver = max(|strafeX|, |yaw|). Любой NaN/Inf вход даёт 0.
        /// </summary>
        public static float ComputeEngineActivity(float thrust, float strafeX, float strafeY, float yaw, float maneuverWeight)
        {
            // One bad axis zeroes the whole activity instead of letting NaN spread into Max and
            // Lerp.
            if (IsBad(thrust) || IsBad(strafeX) || IsBad(strafeY) || IsBad(yaw))
                return 0f;

            float main = Mathf.Max(Mathf.Abs(thrust), Mathf.Abs(strafeY));
            float man = Mathf.Max(Mathf.Abs(strafeX), Mathf.Abs(yaw));
            // With weight 0.6, full strafe alone gives 0.6 and thrust 0.4 with strafe 1 also gives
            // 0.6, because the larger of the two terms wins and the two do not add.
            float w = Mathf.Clamp01(maneuverWeight);
            // The final clamp limits axes larger than 1 to full activity.
            return Mathf.Clamp01(Mathf.Max(main, man * w));
        }

        private static bool IsBad(float v) => float.IsNaN(v) || float.IsInfinity(v);
    }
}
