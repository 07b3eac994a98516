using System;
using U2.Settings;
using UnityEngine;

namespace ALRALOR.Tuner
{
    // The policy lives apart from the player so it can be simulated and spot-checked without a scene.
    /// <summary>
    /// Decides, once per station visit, how the player's own desk will speak there.
    /// </summary>
    public sealed partial class DispatcherVoicePolicy
    {
        /// <summary>
        /// Every stored key starts with this prefix, so changing it orphans all saved progress,
        /// visits and cooldowns.
        /// </summary>
        private const string Prefix = "u2.comms.voice.v1.";

        private enum Mode { Silent, Tutorial, Intro, Routine }

        private readonly partial struct Visit
        {
            public readonly string Station;
            public readonly Mode Mode;
            public readonly int Chosen;
            public readonly int Seen;

            public Visit(string station, Mode mode, int chosen, int seen)
            {
                Station = station;
                Mode = mode;
                Chosen = chosen;
                Seen = seen;
            }

            public Visit WithSeen(int seen)
            {
                return new Visit(Station, Mode, Chosen, seen);
            }

            public Visit WithMode(Mode mode)
            {
                return new Visit(Station, mode, Chosen, Seen);
            }

            public static bool TryParse(string raw, out Visit visit)
            {
                visit = default;
                var parts = (raw ?? string.Empty).Split('|');

                // Anything malformed, including the empty string ClearVisit writes, reads as no
                // visit, so the next BeginVisit rolls afresh.
                if (parts.Length != 4 || parts[0].Length == 0
                    || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var mode)
                    || !Enum.IsDefined(typeof(Mode), mode)
                    || !int.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var chosen)
                    || !int.TryParse(parts[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var seen)) return false;

                visit = new Visit(parts[0], (Mode)mode, chosen, seen);
                return true;
            }
        }

        private readonly IKeyValueStore store;
        private readonly IRandomSource random;
        private readonly Func<double> nowSeconds;

        public DispatcherVoicePolicy(IKeyValueStore store, IRandomSource random, Func<double> nowSeconds)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.random = random ?? throw new ArgumentNullException(nameof(random));
            this.nowSeconds = nowSeconds ?? throw new ArgumentNullException(nameof(nowSeconds));
        }

        /// <summary>
        /// Starts a visit, or continues it when this station is still current. The roll happens exactly once per
        /// visit.
        /// </summary>
        public void BeginVisit(string owner, int sectorId, uint stationId, bool firstFlight)
        {
            var station = StationKey(sectorId, stationId);

            // Returning here keeps a repeated call for the same station from re-rolling and from
            // wiping the seen bits.
            if (TryLoadVisit(owner, out var current) && current.Station == station) return;

            // The tutorial plays once per owner; its flag is set as soon as it is chosen.
            Mode mode;
            var chosen = -1;
            // The tutorial outranks the intro, so a first flight's first covered station gets the
            // tutorial even when it was never docked at.
            if (firstFlight && store.GetInt(TutorialKey(owner), 0) == 0)
            {
                mode = Mode.Tutorial;
                store.SetInt(TutorialKey(owner), 1);
            }
            else if (!HasDocked(owner, station)) mode = Mode.Intro;
            else if (InCooldown(owner, station)) mode = Mode.Silent;
            else if (random.Range(100) < DispatcherVoiceNumbers.VoicePercent)
            {
                mode = Mode.Routine;
                // The routine line picks one of the five stages up front, and only that stage can
                // speak this visit.
                chosen = random.Range(DispatcherVoiceNumbers.StageCount);
            }
            else mode = Mode.Silent;

            SaveVisit(owner, new Visit(station, mode, chosen, 0));
        }

        /// <summary>
        /// Clears the stored visit when it belongs to this station.
        /// </summary>
        public void EndVisit(string owner, int sectorId, uint stationId)
        {
            if (TryLoadVisit(owner, out var current) && current.Station == StationKey(sectorId, stationId))
            {
                ClearVisit(owner);
            }
        }

        /// <summary>
        /// True when a due stage should be voiced. Each stage is consumed once per visit; asking again for the
        /// same stage returns false.
        /// </summary>
        public bool Decide(
            string owner,
            int sectorId,
            uint stationId,
            DispatcherVoiceStage stage,
            out bool mandatory)
        {
            mandatory = false;
            var station = StationKey(sectorId, stationId);

            // Docking is recorded before the visit check, so a dock with no active visit still
            // ends the station's intro status for later visits.
            if (stage == DispatcherVoiceStage.Docked) MarkDocked(owner, station);

            if (!TryLoadVisit(owner, out var visit) || visit.Station != station) return false;

            // The stage's integer value is used as a bit index into Seen, so stage values must
            // stay below 32.
            var bit = 1 << (int)stage;
            if ((visit.Seen & bit) != 0) return false;
            visit = visit.WithSeen(visit.Seen | bit);
            var voiced = false;

            switch (visit.Mode)
            {
                case Mode.Silent: break;

                case Mode.Tutorial:
                case Mode.Intro:
                    // Intro lines speak until they have been voiced once at this station; docking closes the visit.
                    if (stage == DispatcherVoiceStage.Approach || stage == DispatcherVoiceStage.DockReady)
                        voiced = !IntroVoiced(owner, station, stage);
                    else if (stage == DispatcherVoiceStage.Docked)
                    {
                        voiced = true;
                        // Going silent after docking stops any later payout stage from speaking as
                        // part of the intro.
                        visit = visit.WithMode(Mode.Silent);
                    }
                    // Intro and tutorial lines are mandatory only when voiced, which lets them
                    // wait for a loading clip and protects them from being displaced.
                    mandatory = voiced;
                    break;

                case Mode.Routine:
                    // Only the stage the visit chose, and only off cooldown -- either way the choice is spent.
                    if ((int)stage == visit.Chosen)
                    {
                        // The cooldown is checked again at speaking time, because a line voiced
                        // elsewhere at this station since BeginVisit may have started it.
                        voiced = !InCooldown(owner, station);
                        visit = visit.WithMode(Mode.Silent);
                    }
                    break;
            }

            // This always saves, even when nothing was voiced, because the seen bit has to
            // persist.
            SaveVisit(owner, visit);

            return voiced;
        }

        /// <summary>
        /// Like <see cref="Decide"/>, but first begins the visit at this station, unless a pending tutorial
        /// waits for the docking stages.
        /// </summary>
        public bool DecideAtStation(
            string owner,
            int sectorId,
            uint stationId,
            DispatcherVoiceStage stage,
            bool firstFlight,
            out bool mandatory)
        {
            // Only the ready and docked stages may start a pending tutorial; earlier stages leave
            // the tutorial flag unset so it is not spent before docking.
            var vox = stage == DispatcherVoiceStage.DockReady || stage == DispatcherVoiceStage.Docked;
            var tutorial = firstFlight && store.GetInt(TutorialKey(owner), 0) == 0;

            // With a tutorial pending and an early stage, no visit is begun, so Decide finds none
            // and returns false.
            if (vox || !tutorial) BeginVisit(owner, sectorId, stationId, firstFlight && vox);

            return Decide(owner, sectorId, stationId, stage, out mandatory);
        }

        /// <summary>
        /// Records when a line was last voiced at a station; this drives the cooldown.
        /// </summary>
        public void RecordVoiced(string owner, int sectorId, uint stationId)
        {
            store.SetString(
                Key(owner, StationKey(sectorId, stationId), "last"),
                nowSeconds().ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            store.Save();
        }

        /// <summary>
        /// Records that an intro stage was voiced at a station, so a later visit does not repeat it.
        /// </summary>
        public void RecordIntroVoiced(string owner, int sectorId, uint stationId, DispatcherVoiceStage stage)
        {
            // Only the request and the ready call count as intro lines.
            if (stage != DispatcherVoiceStage.Approach && stage != DispatcherVoiceStage.DockReady) return;

            var key = Key(owner, StationKey(sectorId, stationId), "intro");
            var bits = store.GetInt(key, 0);
            var bit = 1 << (int)stage;

            // When the bit is already set, the write and Save are skipped, so a repeat does not
            // flush the store again.
            if ((bits & bit) != 0) return;

            store.SetInt(key, bits | bit);
            store.Save();
        }

        private bool HasDocked(string owner, string station)
        {
            return store.GetInt(Key(owner, station, "docked"), 0) == 1;
        }

        private bool IntroVoiced(string owner, string station, DispatcherVoiceStage stage)
        {
            return (store.GetInt(Key(owner, station, "intro"), 0) & (1 << (int)stage)) != 0;
        }

        private void MarkDocked(string owner, string station)
        {
            if (HasDocked(owner, station)) return;
            store.SetInt(Key(owner, station, "docked"), 1);
            store.Save();
        }

        private bool InCooldown(string owner, string station)
        {
            var raw = store.GetString(Key(owner, station, "last"), string.Empty);
            if (!double.TryParse(
                    raw,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var last))
            {
                // A missing or unparsable timestamp counts as off cooldown.
                return false;
            }

            // For example, a line voiced at 1000 s keeps the station quiet until 1600 s.
            return nowSeconds() - last < DispatcherVoiceNumbers.CooldownSeconds;
        }

        private static string StationKey(int sectorId, uint stationId)
        {
            return sectorId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                   + ":"
                   + stationId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Key(string owner, string station, string field)
        {
            return Prefix + Escape(owner) + "." + station + "." + field;
        }

        private static string VisitKey(string owner) => Prefix + Escape(owner) + ".visit";

        private static string TutorialKey(string owner) => Prefix + Escape(owner) + ".tutorial";

        /// <summary>
        /// Dots in the owner are replaced so the owner cannot add extra key segments, although
        /// "a.b" and "a_b" then share keys.
        /// </summary>
        private static string Escape(string owner) => (owner ?? string.Empty).Replace('.', '_');

        private bool TryLoadVisit(string owner, out Visit visit)
        {
            return Visit.TryParse(store.GetString(VisitKey(owner), string.Empty), out visit);
        }

        private void SaveVisit(string owner, Visit visit)
        {
            store.SetString(VisitKey(owner), visit.Format());
            store.Save();
        }

        private void ClearVisit(string owner)
        {
            store.SetString(VisitKey(owner), string.Empty);
            store.Save();
        }
    }

    public static class DispatcherVoiceNumbers
    {
        /// <summary>More likely to talk than not.</summary>
        public const int VoicePercent = 60;

        public const int StageCount = 5;
        /// <summary>
        /// The cooldown is in seconds, on the nowSeconds clock.
        /// </summary>
        public const double CooldownSeconds = 600d;

        /// <summary>
        /// The dead air owed after the stage's own signals.
        /// </summary>
        public const float SignalGapSeconds = 0.15f;

        /// <summary>How long each stage's own signal lasts before the line may open.</summary>
        public static float SignalPartSeconds(DispatcherVoiceStage stage)
        {
            switch (stage)
            {
                case DispatcherVoiceStage.DockReady: return 0.45f;
                case DispatcherVoiceStage.Docked: return 1.05f;
                case DispatcherVoiceStage.ContractPayout: return 0.8f;
                // Stages without their own signal get zero here, and VoiceDelaySeconds then adds
                // no gap.
                default: return 0f;
            }
        }

        /// <summary>
        /// The wait before a line opens: the stage's own signals, then the gap above. Stages without signals
        /// wait for nothing.
        /// </summary>
        public static float VoiceDelaySeconds(DispatcherVoiceStage stage)
        {
            var signals = SignalPartSeconds(stage);

            if (signals <= 0f) return 0f;

            // For example, Docked waits 1.05 + 0.15 = 1.2 s.
            return signals + SignalGapSeconds;
        }

        /// <summary>
        /// Whether a stage shows its subtitle; the docked and payout stages do not.
        /// </summary>
        public static bool ShowsSubtitle(DispatcherVoiceStage stage)
        {
            return stage != DispatcherVoiceStage.Docked && stage != DispatcherVoiceStage.ContractPayout;
        }
    }
}
