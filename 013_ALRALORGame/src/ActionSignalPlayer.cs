/*
 * Turns player action events into at most VoiceCount overlapping sounds. OnAction filters each
 * event in order: gesture lock, table lookup, per-kind repeat guard, per-request refusal interval,
 * then the per-approach brake-prompt window. It records the timestamps and either starts the cue
 * or queues it for the end of learning. Tick expires finished voices, starts queued cues that are
 * due and re-sends volumes. Start takes a free voice or replaces the least important one, and
 * ducks less important voices while a more important one plays. All timing uses the injected
 * clock, and all sound goes through the output interface.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Network.Signals;

namespace ALRALOR.Game
{
    /// <summary>
    /// Исполняющий контур подтверждений действий (план 0.27.6, Б1–Б3):
    /// пакет PlayerActionEvent → таблица → не больше числа источников, приоритет и ограничение повторов
    /// → ducking. Логика не ходит в Unity: вывод в IActionSignalOutput,
    /// время — из инъектированных часов, громкость — из переданного источника (§7.1).
    /// </summary>
    public sealed class ActionSignalPlayer
    {
        /// <summary>
        /// The player's own record of what each output source plays. A voice counts as finished
        /// once the clock passes EndsAt, even before Tick clears Active.
        /// </summary>
        struct Voice
        {
            public ActionSignalCue Cue;
            public int Tier;          // 2 критический, 3 транзакционный, 4 стыковочный
            public double EndsAt;
            public bool Active;
        }

        // Отложенный звук: сигнал и момент, когда он должен прозвучать.
        struct Pending
        {
            /// <summary>
            /// Queued cue. Only the end-of-learning cue is queued, and it waits until DueAt.
            /// </summary>
            public ActionSignalCue Cue;
            public double DueAt;
        }

        readonly IActionSignalOutput output;
        readonly ActionSignalTuning tuning;
        readonly Func<float> volume;
        readonly Func<double> clock;
        readonly Voice[] voices;
        /// <summary>
        /// Keyed by event kind, not by cue. ActionRejected and CommZoneLeft both map to Refused but
        /// are guarded separately.
        /// </summary>
        readonly Dictionary<PlayerActionKind, double> lastByKind = new Dictionary<PlayerActionKind, double>();
        /// <summary>
        /// Keyed by the event's RequestKind, so different rejected requests do not throttle one
        /// another.
        /// </summary>
        readonly Dictionary<uint, double> lastRefusalByRequest = new Dictionary<uint, double>();
        readonly List<Pending> pending = new List<Pending>();

        IPlayerActionEventSource attached;
        /// <summary>
        /// Identifies the approach in which the last brake prompt sounded. brakeApproachOpen false
        /// lets the next prompt sound regardless of time.
        /// </summary>
        int brakeSectorId;
        uint brakeStationId;
        double brakeSoundedAt;
        bool brakeApproachOpen;

        public ActionSignalPlayer(IActionSignalOutput output, ActionSignalTuning tuning,
            Func<float> volume, Func<double> clock, bool requiresGesture)
        {
            this.output = output ?? throw new ArgumentNullException(nameof(output));
            this.tuning = tuning;
            this.volume = volume ?? throw new ArgumentNullException(nameof(volume));
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            // A negative VoiceCount gives an empty table. Then PickVoice always returns -1 and
            // nothing plays.
            voices = new Voice[Math.Max(0, output.VoiceCount)];
            // Если требуется жест, звук молчит, пока его не было (Б1).
            AudioUnlocked = !requiresGesture;
        }

        /// <summary>Жест пользователя (клик/нажатие клавиши) — открывает воспроизведение.</summary>
        public bool AudioUnlocked { get; private set; }

        public void NotifyGesture() => AudioUnlocked = true;

        /// <summary>
        /// Re-attaching the same source does nothing. Otherwise the old source is detached first,
        /// so the handler is subscribed at most once. A null source leaves the player detached.
        /// </summary>
        public void Attach(IPlayerActionEventSource source)
        {
            if (ReferenceEquals(attached, source)) return;
            Detach();
            if (source == null) return;
            attached = source;
            source.ActionOccurred += OnAction;
        }

        public void Detach()
        {
            if (attached == null) return;
            attached.ActionOccurred -= OnAction;
            attached = null;
        }

        public void OnAction(PlayerActionEvent evt)
        {
            // Новый подход снимает ограничение предупреждения о торможении (§7.11).
            if (evt.Kind == PlayerActionKind.Undocked
                || (evt.Kind == PlayerActionKind.CommZoneLeft && SameApproach(evt.SectorId, evt.StationId)))
                brakeApproachOpen = false;

            // The approach reset above runs before this lock check, so leaving or undocking is
            // tracked even while audio is muted.
            if (!AudioUnlocked) return;
            var cue = ActionSignalTable.CueOf(evt);
            if (cue == ActionSignalCue.None) return;
            double now = clock();
            // For example, with a guard of 0.15 and the last sound of this kind at 10.00, an event
            // at 10.10 is dropped (0.10 < 0.15). One at 10.16 passes.
            if (lastByKind.TryGetValue(evt.Kind, out double last) && now - last < tuning.RepeatGuardSeconds)
                return; // повтор одного и того же события (§7.7)
            if (evt.Kind == PlayerActionKind.ActionRejected
                && RefusalTooSoon(evt.RequestKind, now))
                return; // отказ одного вида запроса — не чаще интервала
            if (evt.Kind == PlayerActionKind.DockBrakePrompt
                && BrakePromptTooSoon(evt.SectorId, evt.StationId, now))
                return;

            // Timestamps are recorded before Start. A cue with no clip or no free voice still
            // counts for the guards.
            lastByKind[evt.Kind] = now;
            if (evt.Kind == PlayerActionKind.ActionRejected) lastRefusalByRequest[evt.RequestKind] = now;
            if (evt.Kind == PlayerActionKind.DockBrakePrompt)
            {
                brakeSectorId = evt.SectorId;
                brakeStationId = evt.StationId;
                brakeSoundedAt = now;
                brakeApproachOpen = true;
            }
            // Queued rather than started. It goes through voice selection only when Tick finds it
            // due.
            if (cue == ActionSignalCue.FtueComplete)
            {
                // Пауза после выплаты перед звуком конца обучения (§7.5).
                pending.Add(new Pending { Cue = cue, DueAt = now + tuning.FtueDelaySeconds });
                return;
            }
            Start(cue, now);
        }

        public void Tick()
        {
            double now = clock();
            for (int i = 0; i < voices.Length; i++)
            {
                // Clears expired voices so PickVoice and VolumeOf see them as free.
                if (voices[i].Active && voices[i].EndsAt <= now) voices[i].Active = false;
            }
            for (int i = 0; i < pending.Count; i++)
            {
                if (pending[i].DueAt > now) continue;
                var cue = pending[i].Cue;
                // Decrementing i keeps the index on the next item after removal. Due cues start in
                // queue order.
                pending.RemoveAt(i--);
                Start(cue, now);
            }
            // Runs every frame, so a settings change or the end of a louder cue updates the
            // volumes.
            RefreshVolumes(now);
        }

        bool RefusalTooSoon(uint requestKind, double now)
        {
            return lastRefusalByRequest.TryGetValue(requestKind, out double last)
                && now - last < tuning.RefusalIntervalSeconds;
        }

        bool BrakePromptTooSoon(int sectorId, uint stationId, double now)
        {
            // For example, with an interval of 20 and a prompt at 100 for sector 3, station 7,
            // another prompt for the same pair at 110 is dropped. A different station, or the same
            // pair after an undock, sounds at once.
            return brakeApproachOpen && SameApproach(sectorId, stationId)
                && now - brakeSoundedAt < tuning.BrakePromptIntervalSeconds;
        }

        bool SameApproach(int sectorId, uint stationId)
        {
            return sectorId == brakeSectorId && stationId == brakeStationId;
        }

        /// <summary>Сброс состояния подхода на границе сессии или сектора (0.27.7).</summary>
        public void ResetApproach()
        {
            // Called by ActionSignalSessionBinding on a session reset or a sector change.
            brakeApproachOpen = false;
            brakeSectorId = 0;
            brakeStationId = 0;
            brakeSoundedAt = 0;
        }

        void Start(ActionSignalCue cue, double now)
        {
            float length = output.ClipLength(cue);
            // A zero, negative, NaN or infinite length skips the cue without taking a voice.
            if (length <= 0f || float.IsNaN(length) || float.IsInfinity(length)) return;
            int tier = ActionSignalTable.TierOf(cue);
            int voice = PickVoice(tier, now);
            if (voice < 0) return; // все источники заняты более важными: звучит уже стоящее
            // Stops the replaced source only if it is still sounding. An expired one is simply
            // reused.
            if (voices[voice].Active && voices[voice].EndsAt > now) output.Stop(voice); // выигравший замещает самый лёгкий
            // The slot is written before VolumeOf runs, so the new cue's own volume is computed
            // against the other active voices.
            voices[voice] = new Voice { Cue = cue, Tier = tier, EndsAt = now + length, Active = true };
            output.Play(voice, cue, VolumeOf(voice, now));
            RefreshVolumes(now); // и приглушённых этим звуком тоже (Б3)
        }

        int PickVoice(int tier, double now)
        {
            // Свободный источник — сразу; иначе — самый лёгкий с самым ранним концом (§3.3).
            int lightest = -1;
            // For example, with all three voices active at tiers 2, 4 and 4 ending at 5, 6 and 8,
            // index 1 is lightest. A tier-3 cue replaces it, but if every voice were tier 2, the
            // cue would be dropped.
            for (int i = 0; i < voices.Length; i++)
            {
                if (!voices[i].Active || voices[i].EndsAt <= now) return i;
                if (lightest < 0 || voices[i].Tier > voices[lightest].Tier
                    || (voices[i].Tier == voices[lightest].Tier && voices[i].EndsAt < voices[lightest].EndsAt))
                    lightest = i;
            }
            // Замещается только источник не важнее нового звука.
            return lightest < 0 || voices[lightest].Tier < tier ? -1 : lightest;
        }

        float VolumeOf(int voice, double now)
        {
            float user = volume();
            // A NaN user volume becomes full volume, then the value is clamped to 0–1.
            if (float.IsNaN(user)) user = 1f;
            user = Math.Max(0f, Math.Min(1f, user));
            for (int i = 0; i < voices.Length; i++)
            {
                if (i == voice || !voices[i].Active || voices[i].EndsAt <= now) continue;
                // The duck is applied once, however many more important voices play. Voices of
                // equal tier never duck each other.
                if (voices[i].Tier < voices[voice].Tier) return user * tuning.DuckGain;
            }
            return user;
        }

        void RefreshVolumes(double now)
        {
            for (int i = 0; i < voices.Length; i++)
            {
                if (!voices[i].Active || voices[i].EndsAt <= now) continue;
                // Only live voices are updated. Finished voices keep their last volume until
                // reused.
                output.SetVolume(i, VolumeOf(i, now));
            }
        }
    }
}
