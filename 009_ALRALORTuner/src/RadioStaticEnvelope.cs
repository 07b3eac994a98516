using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>Огибающая уровня статического шума при настройке — чистый расчёт уровня:
    /// громкость применяет тот, кто владеет источником звука.</summary>
    public sealed class RadioStaticEnvelope
    {
        const float MaxStepSec = 0.1f; // клампится шаг, чтобы медленный кадр не «перескочил» фейды мгновенно

        readonly RadioStreamingConfig config;
        float tuningElapsed;
        bool tuning;

        public RadioStaticEnvelope(RadioStreamingConfig config) => this.config = config ?? throw new System.ArgumentNullException(nameof(config));

        public float Level { get; private set; }

        /// <summary>Шум сейчас должен быть слышен: настройка длится не меньше staticDelaySec (короткая загрузка трека не шумит).</summary>
        public bool TuningShown => tuning && tuningElapsed >= config.staticDelaySec;

        /// <summary>Двигает огибающую: при вошедшем Tuning шум появляется только через staticDelaySec,
        /// звучит до staticMaxSec и отключается; при выходе из Tuning — фейд-аут.</summary>
        public void Tick(RadioSignalState signal, float deltaTime)
        {
            // A negative delta counts as zero; a long frame counts as at most 0.1 s.
            float step = Mathf.Clamp(deltaTime, 0f, MaxStepSec);

            if (signal == RadioSignalState.Tuning)
            {
                // The first Tuning tick only arms the timer, so the delay is counted from the next
                // tick.
                if (tuning) tuningElapsed += step; else { tuning = true; tuningElapsed = 0f; }
            }
            else
            {
                tuning = false;
                tuningElapsed = 0f;
            }

            // The noise is heard only between staticDelaySec and staticMaxSec of tuning, then
            // fades out even if tuning goes on.
            float target = TuningShown && tuningElapsed < config.staticMaxSec ? 1f : 0f;
            float rate = target > Level ? config.staticFadeInSec : config.staticFadeOutSec;
            // Fade times are whole 0-to-1 spans: with staticFadeInSec 0.5 and a 0.1 s step, the
            // level rises by 0.2. The 0.01 floor avoids division by zero.
            Level = Mathf.MoveTowards(Level, target, step / Mathf.Max(0.01f, rate));
        }

        /// <summary>Новое ожидание внутри уже идущей настройки: счётчик не сбрасывается, а возвращается к порогу
        /// staticDelaySec — шум остаётся слышен и снова звучит до staticMaxSec.</summary>
        public void RestartWaiting()
        {
            // Only rewinds past the threshold; while still under staticDelaySec the count is left
            // alone so short loads stay silent.
            if (tuning && tuningElapsed > config.staticDelaySec) tuningElapsed = config.staticDelaySec;
        }

        /// <summary>Мгновенно гасит шум, без затухания.</summary>
        public void Silence() => Level = 0f;
    }
}
