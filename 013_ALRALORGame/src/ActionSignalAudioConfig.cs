/*
 * A ScriptableObject asset loaded by name from Resources. It holds one clip slot per cue plus the
 * timing and ducking numbers. ActionSignalAudio reads VoiceCount once to size its source pool and
 * Tuning once to build the player. It calls ClipOf every time a cue plays or its length is needed.
 */
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Конфигурация сигнальных звуков (App 21): клипы, тайминги отказов и повторов,
    /// множитель ducking, число источников и пауза перед звуком конца обучения.
    ///
    /// Экземпляр — Resources/ActionSignalAudioConfig.asset. Пустые слоты — тишина без ошибок.
    /// </summary>
    [CreateAssetMenu(fileName = "ActionSignalAudioConfig", menuName = "ALRALOR/Audio/Action Signal Audio Config")]
    public sealed class ActionSignalAudioConfig : ScriptableObject
    {
        [Header("Клипы (spec_audio_design_v0_1 §5, §7, §8)")]
        [SerializeField] AudioClip dockReady;
        // Щелчок реле REQUEST — отдельный файл на выбор оператора (0.27.7, п. 9).
        // Пустой слот — тишина без ошибок.
        [Tooltip("Щелчок реле REQUEST (0.27.7, п. 9) — файл на выборе оператора; пустой слот — тишина без ошибок.")]
        [SerializeField] AudioClip dockRequestClick;
        // Захват стыковки разбит на две фазы (§5.3).
        [Tooltip("Удары шлюза и ход запорных штырей — с началом DOCKING (§5.3, первая часть захвата).")]
        [SerializeField] AudioClip dockClampStrikes;
        /// <summary>
        /// The clamp-strikes and seal-exhale clips are separate slots, so each phase can be left
        /// empty on its own.
        /// </summary>
        [Tooltip("Выдох уплотнения — по факту стыковки, на экране станции (§5.3, вторая часть захвата).")]
        [SerializeField] AudioClip dockSealExhale;
        // Отпуск шлюза — по нажатию UNDOCK (§5.4).
        [Tooltip("Засовы и отпуск шлюза — от нажатия UNDOCK (§5.4).")]
        [SerializeField] AudioClip dockClampRelease;
        /// <summary>
        /// Each clip slot is returned by ClipOf for exactly one cue. An unassigned slot yields
        /// null, which produces silence.
        /// </summary>
        [SerializeField] AudioClip contractAccepted;
        [SerializeField] AudioClip contractPayout;
        // Первая выплата — свой файл (§7.2: +2 дБ и длиннее хвост).
        [Tooltip("Первая выплата — свой файл (§7.2: +2 дБ и длиннее хвост).")]
        [SerializeField] AudioClip contractPayoutFirst;
        /// <summary>
        /// Plays only after the delay set by ftueDelaySeconds.
        /// </summary>
        [SerializeField] AudioClip ftueComplete;
        [SerializeField] AudioClip projectContribution;
        [SerializeField] AudioClip projectLaunched;
        // Мягкий отказ §5.5: отказ действия и провал срока.
        [Tooltip("Мягкий отказ §5.5: отказ действия и провал срока.")]
        [SerializeField] AudioClip refused;
        // Предупреждение о подходе (§7.11, 0.27.7, п. 10).
        [SerializeField] AudioClip brakePrompt;
        // Скрежет корпуса (§7.11, 0.27.9, п. 12).
        [SerializeField] AudioClip collision;

        [Header("Воспроизведение (план 0.27.6, Б1, Б3)")]
        [Tooltip("Число источников звука: 2–3.")]
        [Range(2, 3)]
        [SerializeField] int voiceCount = 3;
        [Tooltip("Пауза между выплатой и звуком конца обучения, с (§7.5).")]
        [SerializeField] float ftueDelaySeconds = 1.5f;
        [Tooltip("Отказ одного вида запроса звучит не чаще, чем раз в столько секунд.")]
        [SerializeField] float refusalIntervalSeconds = 1.0f;
        [Tooltip("«Brake now» в одном подходе к станции повторно звучит не раньше, чем через столько секунд (план 0.27.7, п. 10; §7.11). Новый подход — уход из зоны связи или стыковка — звучит сразу.")]
        [SerializeField] float brakePromptIntervalSeconds = 20.0f;
        [Tooltip("Одинаковое событие повторно звучит не раньше, чем через столько секунд.")]
        [SerializeField] float repeatGuardSeconds = 0.15f;
        [Tooltip("Множитель громкости менее важного сигнала, пока звучит более важный (§3.4).")]
        [Range(0f, 1f)]
        [SerializeField] float duckGain = 0.5f;

        /// <summary>
        /// A stored value of 5 gives 3, and 0 gives 2. A loaded asset therefore always yields 2 or
        /// 3 sources.
        /// </summary>
        public int VoiceCount => Mathf.Clamp(voiceCount, 2, 3);

        /// <summary>
        /// A new struct is built on each read. Its constructor clamps negative, NaN and infinite
        /// timings to 0 and the duck gain to the range 0–1.
        /// </summary>
        public ActionSignalTuning Tuning => new ActionSignalTuning(
            ftueDelaySeconds, refusalIntervalSeconds, repeatGuardSeconds, duckGain, brakePromptIntervalSeconds);

        /// <summary>
        /// Unknown cues, including None, return null, just like an empty slot.
        /// </summary>
        public AudioClip ClipOf(ActionSignalCue cue)
        {
            switch (cue)
            {
                case ActionSignalCue.DockReady: return dockReady;
                case ActionSignalCue.DockRequestClick: return dockRequestClick;
                case ActionSignalCue.DockClampStrikes: return dockClampStrikes;
                case ActionSignalCue.DockSealExhale: return dockSealExhale;
                case ActionSignalCue.DockClampRelease: return dockClampRelease;
                case ActionSignalCue.ContractAccepted: return contractAccepted;
                case ActionSignalCue.ContractPayout: return contractPayout;
                case ActionSignalCue.ContractPayoutFirst: return contractPayoutFirst;
                case ActionSignalCue.FtueComplete: return ftueComplete;
                case ActionSignalCue.ProjectContribution: return projectContribution;
                case ActionSignalCue.ProjectLaunched: return projectLaunched;
                case ActionSignalCue.Refused: return refused;
                case ActionSignalCue.BrakePrompt: return brakePrompt;
                case ActionSignalCue.Collision: return collision;
                default: return null;
            }
        }

        public static ActionSignalAudioConfig LoadFromResources()
        {
            // Returns null when no asset of this type has that name.
            return Resources.Load<ActionSignalAudioConfig>(ResourceName);
        }

        /// <summary>
        /// Must match the asset's file name inside a Resources folder.
        /// </summary>
        public const string ResourceName = "ActionSignalAudioConfig";
    }
}
