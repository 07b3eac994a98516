/*
 * Holds the tunable settings for streamed song loading, retries, silent replay and tuning static,
 * plus the immutable per-song metadata shown on the panel. RadioStreamingConfig is a
 * ScriptableObject that can be created as an asset or built in memory by CreateDefault. Its
 * members only turn inspector values into ready numbers: StaticVolumeScale converts decibels to a
 * linear gain, and RetryDelay maps a count of consecutive failures to a pause. RadioTrackMetadata
 * is a readonly struct set once by its constructor; SecondaryLine builds the display text from
 * whichever of artist, album and title are present.
 */
using System;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>
    /// ScriptableObject-конфиг стриминговой подгрузки песен и радиопомех.
    /// Дефолты в инспекторе.
    /// </summary>
    [CreateAssetMenu(fileName = "RadioStreamingConfig", menuName = "ALRALOR/Tuner/Radio Streaming Config", order = 1)]
    public sealed class RadioStreamingConfig : ScriptableObject
    {
        /// <summary>
        /// Lower bound on any retry pause. It is used both when the delay array is missing or empty
        /// and when an entry is zero or negative, so a failed load is never retried without any
        /// wait.
        /// </summary>
        private const float MinRetryDelaySec = 0.1f;

        [Tooltip("Сколько секунд ждать одну песню, прежде чем считать загрузку неудачной. Долгий: на медленном канале песня должна успеть догрузиться и вступить.")]
        [Min(1f)]
        public float loadTimeoutSec = 90f;

        [Tooltip("Паузы перед повторными попытками подряд, в секундах. После последней пауза больше не растёт — радио тихо пробует снова, пока игра идёт.")]
        public float[] retryDelaysSec = { 2f, 5f, 15f, 30f };

        [Tooltip("Сколько неудачных попыток подряд на одной песне, прежде чем перейти к другой песне станции.")]
        [Min(1)]
        public int maxAttemptsPerTrack = 2;

        [Tooltip("Подтягивать байты следующей песни, пока играет текущая (без декодирования).")]
        public bool prefetchNextTrack = true;

        [Tooltip("Песня загружена, но не звучит (нет устройства вывода, браузер ещё не разрешил звук): раз в столько секунд источник пробует запустить её снова — без загрузки и без смены песни (ALRALOR-ixo1n).")]
        [Min(0.1f)]
        public float silentReplayIntervalSec = 1f;

        [Tooltip("Предел паузы между такими запусками, в секундах: после каждого запуска, после которого песня так и не зазвучала, пауза удваивается до этого значения.")]
        [Min(0.1f)]
        public float silentReplayMaxIntervalSec = 8f;

        [Tooltip("Помехи вступают, только если настройка длится дольше этого, в секундах. Смена песни внутри станции (декодирование ≈ 0,25 с) проходит без помех.")]
        [Min(0f)]
        public float staticDelaySec = 0.6f;

        [Tooltip("Таймаут ожидания, в секундах от начала настройки: после него помехи затихают, даже если песня ещё не пришла. Песня вступит, когда догрузится.")]
        [Min(0f)]
        public float staticMaxSec = 8f;

        [Tooltip("Плавный вход помех, в секундах.")]
        [Min(0.01f)]
        public float staticFadeInSec = 0.5f;

        [Tooltip("Плавный уход помех (в музыку, по таймауту, при «нет сигнала»), в секундах.")]
        [Min(0.01f)]
        public float staticFadeOutSec = 0.6f;

        [Header("Радиопомехи")]
        [Tooltip("Петля радиопомех на время настройки. Пусто — помех нет.")]
        public AudioClip staticLoopClip;

        [Tooltip("Уровень помех относительно громкости радио, в дБ (отрицательный — тише музыки).")]
        [Range(-40f, 0f)]
        public float staticVolumeDb = -9f;

        [Header("Вступление музыки")]
        [Tooltip("Плавное вступление песни после помех и после «нет сигнала», в секундах. Обычная смена песни внутри станции идёт без него. 0 — без вступления.")]
        [Min(0f)]
        public float musicFadeInSec = 0.8f;

        /// <summary>Линейный множитель громкости петли помех, dB → линейное.</summary>
        public float StaticVolumeScale => Mathf.Pow(10f, Mathf.Min(0f, staticVolumeDb) / 20f);

        /// <summary>
        /// Пауза перед повтором после failureNumber подряд неудач (1-я, 2-я, …); после последней из
        /// вектора — последняя. Минимум задержки (0.1 с) на случай нулевого значения в инспекторе.
        /// </summary>
        public float RetryDelay(int failureNumber)
        {
            // A null or empty array would make the clamp below produce an index of -1, so this
            // case returns the floor directly.
            if (retryDelaysSec == null || retryDelaysSec.Length == 0)
            {
                return MinRetryDelaySec;
            }

            // The failure count is 1-based and is clamped into the array. With the defaults,
            // failure 1 gives index 0 and 2 s, failure 3 gives 15 s, failure 9 stays at index 3
            // and 30 s, and 0 or a negative count falls back to index 0.
            int index = Mathf.Clamp(failureNumber - 1, 0, retryDelaysSec.Length - 1);
            return Mathf.Max(MinRetryDelaySec, retryDelaysSec[index]);
        }

        /// <summary>
        /// Конфиг с дефолтными значениями, без ассета.
        /// </summary>
        public static RadioStreamingConfig CreateDefault()
        {
            // CreateInstance runs the field initializers, so the instance carries the same
            // defaults a new asset shows in the inspector, such as a 90 s timeout and two attempts
            // per track.
            return ScriptableObject.CreateInstance<RadioStreamingConfig>();
        }
    }

    /// <summary>
    /// Метаданные одной песни для панели: тип, станция, альбом, название, артист и длительность.
    /// </summary>
    public readonly struct RadioTrackMetadata
    {
        public RadioTrackMetadata(
            string type,
            string station,
            string album,
            string title,
            string artist,
            int durationSec)
        {
            Type = type;
            Station = station;
            Album = album;
            Title = title;
            Artist = artist;
            DurationSec = durationSec;
        }

        /// <summary>Тип трека.</summary>
        public readonly string Type;

        /// <summary>Станция трека.</summary>
        public readonly string Station;

        /// <summary>Альбом трека.</summary>
        public readonly string Album;

        /// <summary>Название трека.</summary>
        public readonly string Title;

        /// <summary>Артист трека.</summary>
        public readonly string Artist;

        /// <summary>Длительность в секундах.</summary>
        public readonly int DurationSec;

        /// <summary>
        /// Вторая строка дорожки («артист — название», вместо артиста — альбом, или что есть);
        /// пустая, когда метаданных нет.
        /// </summary>
        public string SecondaryLine
        {
            get
            {
                // Artist takes priority and Album is the fallback. Null, not an empty string,
                // marks that neither is present, which lets the checks below tell the cases apart.
                string info = !string.IsNullOrEmpty(Artist)
                    ? Artist
                    : (!string.IsNullOrEmpty(Album) ? Album : null);
                if (string.IsNullOrEmpty(Title))
                {
                    // With no title, only the artist or album is returned, or an empty string when
                    // all three are empty.
                    return info ?? string.Empty;
                }

                // Example: Artist "A" and Title "T" give "A — T". With no artist, Album "B" gives
                // "B — T". With neither, the result is just "T".
                return info == null ? Title : $"{info} — {Title}";
            }
        }
    }
}
