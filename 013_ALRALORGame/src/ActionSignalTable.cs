using System;
using ALRALOR.Network.Signals;

namespace ALRALOR.Game
{
    public static class ActionSignalTable
    {
        /// <summary>Уровни приоритета звуков: меньше — важнее (§7.11).</summary>
        public const int TierCritical = 2;
        public const int TierTransaction = 3;
        public const int TierDocking = 4;

        /// <summary>Событие пакета → звук. Отдельный дизайн не у всех действий — таблица это и фиксирует.</summary>
        public static ActionSignalCue CueOf(PlayerActionEvent evt)
        {
            // First-payout detection depends on ContractsCompleted having already counted this
            // payout, which is why the check is for 1.
            return CueOf(evt.Kind, evt.ContractsCompleted);
        }

        public static ActionSignalCue CueOf(PlayerActionKind kind, int contractsCompleted)
        {
            switch (kind)
            {
                case PlayerActionKind.DockReady: return ActionSignalCue.DockReady;
                case PlayerActionKind.DockRequested: return ActionSignalCue.DockRequestClick;
                case PlayerActionKind.DockingStarted: return ActionSignalCue.DockClampStrikes;
                // Undocked plays the seal-exhale cue; UndockComplete has a separate kind of its
                // own.
                case PlayerActionKind.Undocked: return ActionSignalCue.DockSealExhale;
                case PlayerActionKind.UndockComplete: return ActionSignalCue.DockClampRelease;
                // Offers and submissions stay silent on purpose; OnAction drops None before any
                // throttle is updated.
                case PlayerActionKind.ContractAccepted: return ActionSignalCue.ContractAccepted;
                case PlayerActionKind.ContractAcceptRequested: return ActionSignalCue.None;
                case PlayerActionKind.ContractPayout:
                    // §7.5: первая выплата звучит иначе.
                    return contractsCompleted == 1 ? ActionSignalCue.ContractPayoutFirst : ActionSignalCue.ContractPayout;
                case PlayerActionKind.FtueDone: return ActionSignalCue.FtueComplete;
                case PlayerActionKind.ProjectContribution: return ActionSignalCue.ProjectContribution;
                case PlayerActionKind.ProjectLaunched: return ActionSignalCue.ProjectLaunched;
                case PlayerActionKind.ActionRejected: return ActionSignalCue.Refused;
                // Leaving a station shares the refusal cue but not the per-request refusal
                // throttle, since only ActionRejected uses that throttle.
                case PlayerActionKind.CommZoneLeft: return ActionSignalCue.Refused; // мягкий отказ §5.5
                case PlayerActionKind.DockBrakePrompt: return ActionSignalCue.BrakePrompt;
                case PlayerActionKind.Collision: return ActionSignalCue.Collision;
                default: return ActionSignalCue.None;
            }
        }

        public static int TierOf(ActionSignalCue cue)
        {
            switch (cue)
            {
                case ActionSignalCue.Refused:
                case ActionSignalCue.BrakePrompt:
                case ActionSignalCue.Collision:
                    return TierCritical;
                case ActionSignalCue.ContractAccepted:
                case ActionSignalCue.ContractPayout:
                case ActionSignalCue.ContractPayoutFirst:
                case ActionSignalCue.FtueComplete:
                case ActionSignalCue.ProjectContribution:
                case ActionSignalCue.ProjectLaunched:
                    return TierTransaction;
                case ActionSignalCue.DockReady:
                case ActionSignalCue.DockRequestClick:
                case ActionSignalCue.DockClampStrikes:
                case ActionSignalCue.DockSealExhale:
                case ActionSignalCue.DockClampRelease:
                    return TierDocking;
                default:
                    // Tier 0 outranks every real tier, but it is only reachable for cues that have
                    // no clip, and those never reach PickVoice.
                    return 0;
            }
        }
    }

    /// <summary>
    /// Числа таблицы (Б3) — свойствами, не константами в файле.
    /// </summary>
    public readonly struct ActionSignalTuning
    {
        /// <summary>
        /// The brake interval defaults to 0, meaning no brake throttle for callers that leave it
        /// out.
        /// </summary>
        public ActionSignalTuning(float ftueDelaySeconds, float refusalIntervalSeconds,
            float repeatGuardSeconds, float duckGain, float brakePromptIntervalSeconds = 0f)
        {
            FtueDelaySeconds = NonNegative(ftueDelaySeconds);
            RefusalIntervalSeconds = NonNegative(refusalIntervalSeconds);
            RepeatGuardSeconds = NonNegative(repeatGuardSeconds);
            // DuckGain NaN becomes 1 (no ducking), unlike the times, which become 0.
            DuckGain = float.IsNaN(duckGain) ? 1f : Math.Max(0f, Math.Min(1f, duckGain));
            BrakePromptIntervalSeconds = NonNegative(brakePromptIntervalSeconds);
        }

        /// <summary>Пауза между выплатой и звуком конца обучения (§7.5).</summary>
        public float FtueDelaySeconds { get; }
        /// <summary>Отказ одного вида запроса звучит не чаще раза в столько секунд (§7.7).</summary>
        public float RefusalIntervalSeconds { get; }
        /// <summary>«Brake now» в одном подходе — не чаще раза в окно (§7.11, 0.27.7, п. 10). 0 — без ограничения.</summary>
        public float BrakePromptIntervalSeconds { get; }
        /// <summary>Одинаковое событие не звучит повторно раньше этого интервала (§7.7).</summary>
        public float RepeatGuardSeconds { get; }
        /// <summary>Множитель громкости менее важного сигнала при более важном (§3.4).</summary>
        public float DuckGain { get; }

        static float NonNegative(float v)
        {
            // NaN, negative and infinite values all become 0, which turns the matching wait or
            // throttle off.
            return !float.IsNaN(v) && v > 0 && !float.IsInfinity(v) ? v : 0f;
        }
    }
}
