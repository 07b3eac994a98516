/*
 * Turns station comms stages into at most one queued voice line at a time. Each stage is first
 * observed, which drops stale optional lines and stale pending lines, and then the policy decides
 * whether it speaks. Offer resolves the catalog entry and its clip, then hands the line to the
 * scheduler with the stage's signal delay, or parks a mandatory line as pending while its clip
 * loads. Each call to Next promotes a pending line once its clip exists, counting time already
 * waited against the delay, and then ticks the scheduler. A returned line goes back through
 * Started, so the policy records cooldown and intro state.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Network;
using U2.Settings;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>
    /// Queues the player's own desk voice lines for station comms stages and hands each over once the
    /// stage's signals have passed and the channel is free.
    /// </summary>
    public sealed class DispatcherVoiceDirector
    {
        private readonly StationCommsCatalog catalog;
        private readonly VoiceClipLibrary library;
        private readonly DispatcherVoicePolicy policy;
        private readonly DispatcherVoiceScheduler<DispatcherVoiceLine> scheduler = new DispatcherVoiceScheduler<DispatcherVoiceLine>();
        /// <summary>
        /// One mandatory line held outside the scheduler because its clip was not yet loaded;
        /// setting it again drops the earlier one.
        /// </summary>
        private PendingLine pending;
        /// <summary>
        /// int.MinValue means nothing is prepared; Release returns to it so the next Prepare for
        /// any nonzero sector runs in full.
        /// </summary>
        private int preparedSector = int.MinValue;
        private string preparedShip = string.Empty;

        public DispatcherVoiceDirector(StationCommsCatalog catalog, VoiceClipLibrary library, DispatcherVoicePolicy policy)
        {
            this.catalog = catalog;
            this.library = library;
            this.policy = policy;
        }

        public bool HasWaiting => scheduler.HasWaiting;

        public bool Covers(int sectorId, uint stationId)
        {
            return catalog.HasStation(sectorId, stationId);
        }

        /// <summary>
        /// Sector 0 is ignored, and an empty ship reuses the last prepared ship. A change of sector
        /// clears the scheduler and drops a pending line from another sector, while a change of
        /// ship alone keeps both; either way the library is asked for every voice track the catalog
        /// lists for the sector and ship.
        /// </summary>
        public void Prepare(int sectorId, string ship)
        {
            if (sectorId == 0) return;
            var resolvedShip = string.IsNullOrEmpty(ship) ? preparedShip : ship;

            if (sectorId == preparedSector && resolvedShip == preparedShip) return;

            if (sectorId != preparedSector) scheduler.Clear();

            if (pending != null && pending.Entry.sectorId != sectorId) pending = null;

            preparedSector = sectorId;
            preparedShip = resolvedShip;
            var tracks = new List<RadioStationRegistry.TrackEntry>();
            foreach (var entry in catalog.EntriesFor(sectorId, resolvedShip)) tracks.Add(entry.voice);
            library.Require(tracks);
        }

        /// <summary>
        /// Only a waiting mandatory line survives, moved to pending with Waited set to the delay
        /// already spent: a Docked line (1.05 + 0.15 = 1.2 s) with 0.5 s left gets Waited 0.7, so
        /// it is later re-offered with 0.5 s lead. An existing pending line wins over it.
        /// </summary>
        public void Reset()
        {
            var waiting = scheduler.WaitingMandatory ? scheduler.Waiting : null;
            var waitingDelay = scheduler.WaitingDelaySeconds;
            scheduler.Clear();

            if (waiting == null || pending != null) return;

            pending = new PendingLine(waiting.Entry, waiting.Stage, waiting.Owner, waiting.Episode)
            {
                Waited = DispatcherVoiceNumbers.VoiceDelaySeconds(waiting.Stage) - waitingDelay
            };
        }

        /// <summary>
        /// Unlike Reset, this also empties the clip library and forgets the prepared sector.
        /// </summary>
        public void Release()
        {
            scheduler.Clear();
            pending = null;
            library.Clear();
            preparedSector = int.MinValue;
        }

        public void Tick()
        {
            library.Tick();
        }

        /// <summary>
        /// Begins a visit, but only at stations the catalog covers.
        /// </summary>
        public void BeginVisit(string owner, int sectorId, uint stationId, bool firstFlight)
        {
            if (!Covers(sectorId, stationId)) return;

            policy.BeginVisit(owner, sectorId, stationId, firstFlight);
        }

        public void EndVisit(string owner, int sectorId, uint stationId)
        {
            policy.EndVisit(owner, sectorId, stationId);
        }

        /// <summary>
        /// A contract conversation's stage. Returns true when its line was queued, or is held until its clip
        /// has loaded.
        /// </summary>
        public bool OnStage(
            string owner,
            int sectorId,
            uint stationId,
            string ship,
            DispatcherVoiceStage stage,
            ALRALOR.Network.StationCommsCall episode = null)
        {
            // Observing before deciding lets a later stage clear earlier optional lines even when
            // this stage stays silent.
            Observe(stage);
            if (!policy.Decide(owner, sectorId, stationId, stage, out var mandatory)) return false;
            return Offer(owner, sectorId, stationId, ship, stage, mandatory, episode);
        }

        /// <summary>
        /// A stage from the station's own path. At covered stations the visit is begun here as well.
        /// </summary>
        public bool OnStationStage(
            string owner,
            int sectorId,
            uint stationId,
            string ship,
            DispatcherVoiceStage stage,
            bool firstFlight)
        {
            Observe(stage);
            bool mandatory;
            // At covered stations DecideAtStation may begin the visit first; elsewhere only a
            // visit already stored for this station can voice.
            var decided = Covers(sectorId, stationId)
                ? policy.DecideAtStation(owner, sectorId, stationId, stage, firstFlight, out mandatory)
                : policy.Decide(owner, sectorId, stationId, stage, out mandatory);
            if (!decided) return false;
            return Offer(owner, sectorId, stationId, ship, stage, mandatory, null);
        }

        /// <summary>
        /// By the time this runs the policy has already marked the stage seen, so a missing catalog
        /// entry or clip means the stage will not be retried this visit.
        /// </summary>
        private bool Offer(string owner, int sectorId, uint stationId, string ship, DispatcherVoiceStage stage, bool mandatory, ALRALOR.Network.StationCommsCall episode)
        {
            var entry = catalog.Resolve(sectorId, stationId, stage, ship);
            if (entry == null) return false;

            var clip = library.Get(entry.voice.trackId);

            if (clip != null)
            {
                scheduler.Offer(new DispatcherVoiceLine(entry, clip, stage, owner, episode), stage, mandatory, DispatcherVoiceNumbers.VoiceDelaySeconds(stage));
                return true;
            }

            // Only a mandatory line waits for a clip that is still loading.
            if (!mandatory) return false;

            // Replaces any earlier pending line without checking it.
            pending = new PendingLine(entry, stage, owner, episode);
            return true;
        }

        private void Observe(DispatcherVoiceStage stage)
        {
            scheduler.Observe(stage);
            // Relies on stage enum order; a pending Docked line is kept even after later stages
            // such as the payout are observed.
            if (pending != null && pending.Stage < stage && pending.Stage != DispatcherVoiceStage.Docked) pending = null;
        }

        public DispatcherVoiceLine Next(float deltaSeconds, bool channelBusy)
        {
            OfferPending();
            // Only positive, finite deltas add to the wait, matching how the scheduler counts its
            // delay.
            if (pending != null && deltaSeconds > 0f && !float.IsInfinity(deltaSeconds)) pending.Waited += deltaSeconds;
            return scheduler.Tick(deltaSeconds, channelBusy);
        }

        private void OfferPending()
        {
            if (pending == null) return;

            var trackId = pending.Entry.voice.trackId;
            var clip = library.Get(trackId);

            if (clip != null)
            {
                // Clamped at zero: a Docked line that waited 2 s against its 1.2 s delay is
                // offered with no lead.
                var remainingLead = Mathf.Max(0f, DispatcherVoiceNumbers.VoiceDelaySeconds(pending.Stage) - pending.Waited);
                scheduler.Offer(new DispatcherVoiceLine(pending.Entry, clip, pending.Stage, pending.Owner, pending.Episode), pending.Stage, true, remainingLead);
                pending = null;
            }
            else if (pending.Entry.sectorId == preparedSector && !library.IsLoading(trackId))
            {
                // The clip is no longer loading for the prepared sector, so it will not arrive.
                pending = null;
            }
        }

        /// <summary>
        /// The cooldown timestamp is written for every started line; the intro bit is stored only
        /// for Approach and DockReady.
        /// </summary>
        public void Started(DispatcherVoiceLine line)
        {
            policy.RecordVoiced(line.Owner, line.Entry.sectorId, line.Entry.stationId);
            policy.RecordIntroVoiced(line.Owner, line.Entry.sectorId, line.Entry.stationId, line.Stage);
        }

        private sealed class PendingLine
        {
            public readonly StationCommsCatalog.Entry Entry;
            public readonly DispatcherVoiceStage Stage;
            public readonly string Owner;
            public readonly ALRALOR.Network.StationCommsCall Episode;
            public float Waited;

            public PendingLine(StationCommsCatalog.Entry entry, DispatcherVoiceStage stage, string owner, ALRALOR.Network.StationCommsCall episode)
            {
                Entry = entry;
                Stage = stage;
                Owner = owner;
                Episode = episode;
            }
        }
    }

    /// <summary>
    /// Holds a single item. An offer replaces the waiting item unless a mandatory item waits and
    /// the new one is optional; delays that are negative, zero or infinite become zero.
    /// </summary>
    public sealed class DispatcherVoiceScheduler<T> where T : class
    {
        private T waiting;
        private DispatcherVoiceStage waitingStage;
        private bool waitingMandatory;
        private float waitingDelay;

        public bool HasWaiting => waiting != null;
        public T Waiting => waiting;
        public bool WaitingMandatory => waiting != null && waitingMandatory;
        public float WaitingDelaySeconds => waiting != null && waitingDelay > 0f ? waitingDelay : 0f;

        public void Observe(DispatcherVoiceStage stage)
        {
            // Stages are monotonic: observing a later stage means an optional line from an earlier one can no
            // longer speak. Mandatory lines are exempt.
            if (waiting != null && !waitingMandatory && waitingStage < stage) waiting = null;
        }

        public void Offer(T item, DispatcherVoiceStage stage, bool mandatory, float delaySeconds)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            // A waiting mandatory line is not displaced by an optional one.
            if (waiting != null && waitingMandatory && !mandatory) return;
            waiting = item;
            waitingStage = stage;
            waitingMandatory = mandatory;
            waitingDelay = delaySeconds > 0f && !float.IsInfinity(delaySeconds) ? delaySeconds : 0f;
        }

        public T Tick(float deltaSeconds, bool channelBusy)
        {
            if (waiting == null) return null;
            // The delay keeps counting down while the channel is busy, so a line can fall due and
            // then wait only for the channel.
            if (deltaSeconds > 0f && !float.IsInfinity(deltaSeconds)) waitingDelay -= deltaSeconds;
            // With delay 0.6 and ticks of 0.25, the remainder is 0.35, then 0.1, then -0.15, so
            // the item is returned on the third tick if the channel is free.
            if (waitingDelay > 0f || channelBusy) return null;

            var due = waiting;
            waiting = null;
            return due;
        }

        public void Clear()
        {
            waiting = null;
        }
    }

    internal sealed class AudioSourcePlaybackProbe : IRadioPlaybackProbe
    {
        private readonly AudioSource source;

        public AudioSourcePlaybackProbe(AudioSource source)
        {
            this.source = source;
        }

        /// <summary>
        /// A missing source reads as not playing, at time zero.
        /// </summary>
        public bool IsPlaying => source != null && source.isPlaying;
        public float Time => source != null ? source.time : 0f;
    }

    public sealed class SystemRandomSource : IRandomSource
    {
        private readonly System.Random rng;

        public SystemRandomSource()
        {
            rng = new System.Random();
        }

        public SystemRandomSource(int seed)
        {
            rng = new System.Random(seed);
        }

        public int Range(int maxExclusive)
        {
            // A bound of zero or less yields 0 instead of throwing; the policy's Range(100) below
            // 60 gives the routine roll its 60 percent chance.
            return maxExclusive > 0 ? rng.Next(maxExclusive) : 0;
        }
    }

}
