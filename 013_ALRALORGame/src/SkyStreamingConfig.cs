using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Поведение загрузки далёких небес: этот класс только даёт дизайнеру эти числа в инспекторе.
    /// </summary>
    [CreateAssetMenu(fileName = "SkyStreamingConfig", menuName = "ALRALOR/Sky/Sky Streaming Config", order = 2)]
    public sealed class SkyStreamingConfig : ScriptableObject
    {
        /// <summary>
        /// Пауза перед повтором не короче этой: без неё сломанные пути повторяли бы загрузку в каждом кадре.
        /// Правило страховки, не то число, что дизайнер настраивает, — поэтому не в инспекторе.
        /// </summary>
        private const float MinRetryDelaySec = 0.1f;

        [Tooltip("Сколько секунд ждать одну попытку загрузки неба, прежде чем считать её неудачной. " +
                 "Долгий: на медленном канале небо должно успеть догрузиться.")]
        [Min(1f)]
        public float attemptTimeoutSec = 60f;

        [Tooltip("Сколько неудачных попыток подряд, после которых загрузка останавливается до нового запроса. " +
                 "0 — без ограничения (пробовать, пока небо нужно).")]
        [Min(0)]
        public int maxAttempts;

        [Tooltip("Паузы перед повторными попытками подряд, в секундах. После последней пауза больше не растёт: " +
                 "игра тихо пробует снова, пока небо нужно.")]
        public float[] retryDelaysSec = { 2f, 5f, 15f, 30f };

        /// <summary>
        /// Пауза перед повтором после <paramref name="failureNumber"/>-й неудачи подряд. Детерминированно: одно и то же
        /// число неудач, одна и та же пауза.
        /// </summary>
        public float RetryDelay(int failureNumber)
        {
            // An unset or empty list still yields the minimum pause rather than zero.
            if (retryDelaysSec == null || retryDelaysSec.Length == 0)
            {
                return MinRetryDelaySec;
            }

            // Failure numbers below 1 map to the first delay, and numbers past the end repeat the
            // last one. With the defaults, failure 1 waits 2 s, failure 3 waits 15 s, and failure
            // 9 waits 30 s.
            int index = Mathf.Clamp(failureNumber - 1, 0, retryDelaysSec.Length - 1);
            // Designer values below 0.1, including zero or negative ones, are raised to 0.1 s.
            return Mathf.Max(MinRetryDelaySec, retryDelaysSec[index]);
        }

        [Tooltip("Сколько секунд вход или переподключение в сектор с ещё не готовым небом ждёт его, " +
                 "прежде чем показать небо Перекрёстка. Правильное небо подставится, как только придёт.")]
        [Min(0f)]
        public float entryWaitTimeoutSec = 10f;

        [Tooltip("Сколько секунд после установки сектора ждать, пока придёт список Ворот сектора, чтобы " +
                 "заранее положить в кэш браузера небеса соседей. 0 — ранняя загрузка выключена.")]
        [Min(0f)]
        public float earlyLoadScanWindowSec = 30f;

        /// <summary>
        /// Файл, каким он создаётся «Create ▸ ALRALOR ▸ Sky ▸ Sky Streaming Config»: значения этого же кода, только в инспекторе.
        /// </summary>
        public static SkyStreamingConfig CreateDefault() => CreateInstance<SkyStreamingConfig>();
    }
}
