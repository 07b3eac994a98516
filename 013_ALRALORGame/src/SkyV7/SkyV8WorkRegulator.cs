/*
 * Fits march work to a unit budget and regulates that budget from GPU timing. SkyV8WorkAdmission
 * shrinks a step's count, then its region edge, until its modelled cost fits a limit.
 * SkyV8WorkRegulator keeps an Allowance of work units per frame. A caller sets the quota,
 * calibrates once, Registers each submission for a frame, Seals the frame and Completes each
 * timing receipt. Drain then settles frames oldest first and moves Allowance toward Target divided
 * by the observed price, while ObserveFrameTiming raises HeadroomGain in flight mode.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Game.SkyV7
{
    public static class SkyV8WorkAdmission
    {
        /// <summary>
        /// Units must be positive and finite, so NaN and zero never fit; 1e-9 absorbs rounding at
        /// the limit.
        /// </summary>
        public static bool Fits(double used, double units, double limit) =>
            units > 0 && !double.IsInfinity(units) && used + units <= limit + 1e-9;
        public static SkyV8MarchStep Fit(SkyV8CostMap map, SkyV8CostModel model, SkyV8MarchStep step, int tile, double limit)
        {
            double Units(SkyV8MarchStep s) => model.Units(s, map.Feature(s, tile));
            if (SkyV8CostMap.MarchPass(step.Pass) && step.Count > 0)
            {
                // Binary search for the largest count that fits, relying on cost not falling as
                // count rises. Example: count 10 with counts up to 6 fitting gives mids 5, 8, 6, 7
                // and ends at 6; best stays 0 if even 1 does not fit.
                int lo = 1, hi = step.Count, best = 0;
                while (lo <= hi)
                {
                    int mid = lo + (hi - lo) / 2;
                    var candidate = step; candidate.Count = mid;
                    if (Fits(0, Units(candidate), limit)) { best = mid; lo = mid + 1; }
                    else hi = mid - 1;
                }
                step.Count = best;
            }
            int finest = step.Pass == "GAS" || step.Pass == "GAL" ? 64 : 32;
            // Edges shrink only for spatial passes, down to a floor of 64 for GAS and GAL and 32
            // otherwise; the result may still not fit.
            while (SkyV8MarchCosts.Spatial(step.Pass) && step.RegionEdge > finest && !Fits(0, Units(step), limit))
            {
                int child = SkyV7NativeTilePartition.ChildEdge(step.RegionEdge);
                // A child below the floor is not applied, so the edge never drops under finest.
                if (child < finest) break;
                step.RegionEdge = child;
            }
            return step;
        }
        public static SkyV8MarchStep SelectRegion(SkyV8MarchStep[] canonical, SkyV8CostMap map,
            SkyV8CostModel model, SkyV8MarchStep step, int tile, double portionUnits, out bool continuation)
        {
            var candidate = Fit(map, model, step, tile, portionUnits);
            // Continuation holds only when the step can begin a hybrid march and even the fitted
            // step exceeds the portion.
            continuation = SkyV8HybridMarch.CanBegin(canonical, step) && !Fits(0, model.Units(candidate, map.Feature(candidate, tile)), portionUnits);
            // With continuation the original step is returned unfitted, apart from the edge change
            // below.
            if (!continuation) return candidate;
            string kind = SkyV8CostMap.Kind(step);
            foreach (var member in canonical)
            {
                if (!SkyV8CostMap.MarchPass(member.Pass) || SkyV8CostMap.Kind(member) != kind) continue;
                var member2 = member; member2.RegionX = step.RegionX; member2.RegionY = step.RegionY;
                member2.RegionEdge = step.RegionEdge;
                var feature = map.Feature(member2, tile);
                // Each same-kind march member is costed at this region with its march area set to
                // the full area whenever any march is present; if one does not fit, the edge drops
                // to 64.
                if (!Fits(0, model.Units(member2, new SkyV8CostFeature(feature.Area, feature.March > 0 ? feature.Area : 0)), portionUnits))
                    step.RegionEdge = 64;
            }
            return step;
        }
    }

    // Closed-loop work regulator. A frame is settled only when every native node
    // and march patch for its single GPU submission has returned timing proof.
    public sealed class SkyV8WorkRegulator
    {
        const int MaxInvalidRecoveryProbes = 3;
        /// <summary>
        /// FlightTargetShare times MaximumHeadroomGain is 1, so in flight Target reaches Quota at
        /// most: Quota 4 gives 1.1 ms at gain 1.
        /// </summary>
        const double FlightTargetShare = 0.275, MaximumHeadroomGain = 3.6363636363636362, HeadroomGainStep = 0.25;
        const int HeadroomWindowFrames = 30;
        /// <summary>
        /// Per-frame ledger: Issued registrations against Received receipts, summed Ms and Units,
        /// and the epoch and quota in force at registration.
        /// </summary>
        sealed class Frame { public int Issued, Received, Epoch, ReadFrame; public bool Sealed, Invalid, EmergencyApplied, ForcedMinimum; public double Ms, Quota, Units; public bool OverBudget => Ms > Quota; }
        /// <summary>
        /// Sorted by frame so Drain always looks at the oldest frame first.
        /// </summary>
        readonly SortedDictionary<int, Frame> pending = new SortedDictionary<int, Frame>();
        readonly double[] recentPrices = new double[HeadroomWindowFrames], frameWorkTimes = new double[HeadroomWindowFrames];
        int lastIssued = -1, lastGrowthReadFrame = -1, latestReadFrame = -1, lastOverBudgetMinimumFrame = -1;
        int frameWorkCount, frameWorkAt, nextHeadroomGrowthFrame, priceCount, priceAt, epoch, invalidRecoveryProbes;
        double frameWorkSum, refreshIntervalMs;
        public int GrowthHoldUntil { get; private set; } = -1;
        public double Quota { get; private set; } = 12;
        public double HeadroomGain { get; private set; } = 1;
        public double Allowance { get; private set; }
        public int Updates { get; private set; }
        public bool HasFrameHeadroom { get; private set; }
        internal int LastFrameTimingFrame { get; private set; } = -1;
        internal bool RequiresProbeAfterMinimum => lastOverBudgetMinimumFrame >= 0;
        /// <summary>
        /// Quotas of 4 ms or less select flight mode.
        /// </summary>
        bool Flight => Quota <= 4;
        public double Target => Flight
            ? Math.Min(Quota, Quota * FlightTargetShare * HeadroomGain)
            : Quota * 5 / 6;
        public double MsPerUnit => Allowance > 0 ? Target / Allowance : double.NaN;
        public double PortionUnits => Allowance * 0.40;
        public void SetQuota(double quota)
        {
            if (!Positive(quota)) throw new ArgumentOutOfRangeException(nameof(quota));
            if (quota == Quota) return;
            double oldTarget = Target; bool oldFlight = Flight;
            Quota = quota;
            if (oldFlight != Flight) { ClearHeadroomWindow(); HeadroomGain = 1; }
            // Rescaling keeps the cost per unit unchanged. Example: outside flight, quota 12 to 6
            // moves Target from 10 to 5 and halves Allowance.
            Allowance *= Target / oldTarget;
            // The epoch bump makes pending frames stale: Drain drops them without updating, and
            // ApplyOverrun ignores them.
            epoch++; GrowthHoldUntil = -1; lastGrowthReadFrame = -1; priceCount = priceAt = 0;
        }
        public void ObserveFrameTiming(int frame, double workMs, double wallMs, double refreshHz)
        {
            // Only in flight, and only for frames newer than the last one timed.
            if (!Flight || frame <= LastFrameTimingFrame) return;
            // A missing or invalid refresh rate is taken as 60 Hz, which gives 16.67 ms.
            double observedInterval = 1000.0 / (Positive(refreshHz) ? refreshHz : 60.0);
            // A skipped frame or a changed refresh interval restarts the headroom window at gain
            // 1.
            if (frame != LastFrameTimingFrame + 1 || observedInterval != this.refreshIntervalMs)
            { ClearHeadroomWindow(); SetHeadroomGain(1); }
            LastFrameTimingFrame = frame; this.refreshIntervalMs = observedInterval; double intervalMs = observedInterval;
            // Invalid timings, or frames above 1.2 intervals (20 ms at 60 Hz), reset the window
            // and the gain.
            if (!Positive(workMs) || !Positive(wallMs) || Math.Max(workMs,wallMs) > intervalMs*1.2)
            { ClearHeadroomWindow(); SetHeadroomGain(1); return; }
            if (frameWorkCount == HeadroomWindowFrames) frameWorkSum -= frameWorkTimes[frameWorkAt];
            else frameWorkCount++;
            frameWorkTimes[frameWorkAt] = workMs; frameWorkAt = (frameWorkAt + 1) % HeadroomWindowFrames; frameWorkSum += workMs;
            // Headroom requires 30 frames averaging at most 0.9 of the interval, which is 15 ms at
            // 60 Hz.
            HasFrameHeadroom = frameWorkCount == HeadroomWindowFrames
                && frameWorkSum <= intervalMs * 0.9 * HeadroomWindowFrames;
            if (!HasFrameHeadroom) { SetHeadroomGain(1); return; }
            // Gain rises by 0.25 at most once per 30 frames, never while growth is held, up to its
            // cap.
            if (frame >= nextHeadroomGrowthFrame && frame > GrowthHoldUntil)
            { SetHeadroomGain(Math.Min(MaximumHeadroomGain, HeadroomGain + HeadroomGainStep)); nextHeadroomGrowthFrame = frame + HeadroomWindowFrames; }
        }
        void ClearHeadroomWindow()
        {
            frameWorkCount = frameWorkAt = 0; frameWorkSum = 0; HasFrameHeadroom = false;
        }
        void SetHeadroomGain(double gain)
        {
            if (gain == HeadroomGain) return;
            // Allowance scales with Target. Example: Quota 4 and gain 1 to 1.25 move Target from
            // 1.1 to 1.375 ms.
            double oldTarget = Target; HeadroomGain = gain; Allowance *= Target / oldTarget;
        }
        public void InitializeCalibration(double units, double ms)
        {
            if (!Positive(units) || !Positive(ms)) throw new ArgumentException("Invalid work calibration");
            // Only the first calibration counts. Example: 500 units in 5 ms with Target 10 gives
            // Allowance 1000.
            if (Allowance == 0) Allowance = Target * units / ms;
        }
        public void Register(int frame, double units, bool forcedMinimum = false)
        {
            if (!Positive(Allowance) || !Positive(units)) throw new InvalidOperationException("Work allowance not calibrated");
            if (!pending.TryGetValue(frame, out var f))
            {
                // Frame numbers must rise; a frame that has been drained or passed cannot be
                // reopened.
                if (frame <= lastIssued) throw new InvalidOperationException("Work frame already closed");
                pending.Add(frame, f = new Frame { Epoch = epoch, Quota = Quota }); lastIssued = frame;
            }
            if (f.Sealed) throw new InvalidOperationException("Work frame sealed");
            // A later registration turns the flag off, so a frame stays forced only while its sole
            // registration was forced.
            f.ForcedMinimum = f.Issued == 0 & forcedMinimum;
            f.Issued++; f.Units += units;
            ApplyOverrun(frame, f);
        }
        public void Seal(int frame)
        {
            if (!pending.TryGetValue(frame, out var f)) return;
            // Overrun is rechecked at seal time, because the forced-minimum record waits for the
            // seal.
            f.Sealed = true; ApplyOverrun(frame, f); Drain();
        }
        public void Complete(int frame, double ms, int readFrame)
        {
            if (!pending.TryGetValue(frame, out var f)) return;
            if (f.Received >= f.Issued) throw new InvalidOperationException("Duplicate work receipt");
            latestReadFrame = Math.Max(latestReadFrame, readFrame);
            f.Received++; f.ReadFrame = Math.Max(f.ReadFrame, readFrame);
            // Non-positive timing marks the frame invalid instead of being added to Ms.
            if (!Positive(ms)) f.Invalid = true; else f.Ms += ms;
            ApplyOverrun(frame, f);
            Drain();
        }
        /// <summary>
        /// Called on register, seal and complete, so an overrun reacts before the frame drains. In
        /// flight it halves Allowance once per current-epoch frame and holds growth until 15 frames
        /// past its read frame.
        /// </summary>
        void ApplyOverrun(int frame, Frame f)
        {
            if (!f.OverBudget) return;
            if (f.ForcedMinimum)
            {
                // Record completion only while this frame is being sealed. A
                // multiple-node frame can still receive its first completion
                // before its second required node has been admitted.
                if (f.Sealed && frame > lastOverBudgetMinimumFrame)
                {
                    lastOverBudgetMinimumFrame = frame; invalidRecoveryProbes = 0;
                }
                return;
            }
            if (!Flight || f.Epoch != epoch || f.EmergencyApplied) return;
            Allowance *= 0.5; f.EmergencyApplied = true;
            GrowthHoldUntil = Math.Max(GrowthHoldUntil, f.ReadFrame + 15);
        }
        void Drain()
        {
            while (pending.Count > 0)
            {
                var e = pending.GetEnumerator(); e.MoveNext();
                var item = e.Current; var f = item.Value;
                // An unfinished head frame blocks every later frame, so updates are applied in
                // frame order.
                if (!f.Sealed || f.Received != f.Issued) break;
                pending.Remove(item.Key);
                if (f.Epoch != epoch) continue;
                // The first non-forced frame after a forced over-budget minimum is a recovery
                // probe.
                bool recoveryProbe = !f.ForcedMinimum && RequiresProbeAfterMinimum && item.Key > lastOverBudgetMinimumFrame;
                if (f.Invalid)
                {
                    // A broken timing snapshot is not evidence that frame cost
                    // changed. Drop it only after every scheduled node returns,
                    // but do not let its degenerate denominator rewrite the
                    // allowance.
                    GrowthHoldUntil = Math.Max(GrowthHoldUntil, f.ReadFrame + (Flight ? 15 : 2));
                    // Three invalid probes in a row drop the probe requirement.
                    if (recoveryProbe && ++invalidRecoveryProbes == MaxInvalidRecoveryProbes)
                        lastOverBudgetMinimumFrame = -1;
                    continue;
                }
                // Forced-minimum frames that ran over budget never set the allowance.
                if (f.ForcedMinimum && f.OverBudget) continue;
                bool overrun = !Flight && f.OverBudget;
                if (overrun) GrowthHoldUntil = Math.Max(GrowthHoldUntil, f.ReadFrame + 2);
                if (recoveryProbe)
                {
                    double probePrice = f.Ms / f.Units;
                    double probeAllowance = Target / probePrice;
                    if (Positive(probeAllowance))
                    {
                        if (probeAllowance > Allowance) lastGrowthReadFrame = latestReadFrame;
                        // A probe replaces Allowance outright and restarts the price history from
                        // its own price.
                        Allowance = probeAllowance; Updates++; recentPrices[0] = probePrice; priceAt = priceCount = 1;
                        lastOverBudgetMinimumFrame = -1;
                    }
                    continue;
                }
                // Flight growth is 5% per drained frame, or none while the read frame has not
                // moved since the last growth; outside flight it is 25%. Example: Allowance 1000,
                // 800 units in 10 ms, Target 10 gives min(1250, 800) = 800.
                double growth = Flight ? (latestReadFrame == lastGrowthReadFrame ? 1.0 : 1.05) : 1.25;
                double observedPrice = Flight ? ObservePrice(f.Units,f.Ms) : f.Ms / f.Units;
                double observed = Flight ? Target / observedPrice : Target * f.Units / f.Ms;
                double next = Math.Min(Allowance * growth, observed);
                // An overrun outside flight cuts Allowance to at most 0.7 of its value; held
                // frames may shrink it but not grow it.
                if (overrun) next = Math.Min(Allowance * 0.7, next);
                else if (f.ReadFrame <= GrowthHoldUntil) next = Math.Min(Allowance, next);
                if (!Positive(next)) continue;
                if (next > Allowance) lastGrowthReadFrame = latestReadFrame;
                Allowance = next; Updates++;
            }
        }
        /// <summary>
        /// Weighted average of up to 30 recent prices, the newest weighted most. Example: prices 2
        /// then 4 give (1·2 + 2·4)/3 ≈ 3.33.
        /// </summary>
        double ObservePrice(double units, double ms)
        {
            recentPrices[priceAt] = ms / units; priceAt = (priceAt + 1) % HeadroomWindowFrames;
            priceCount = Math.Min(priceCount + 1, HeadroomWindowFrames);
            double weighted = 0;
            for (int i = 0, at = (priceAt - priceCount + HeadroomWindowFrames) % HeadroomWindowFrames; i < priceCount; i++)
                weighted += (i + 1) * recentPrices[(at + i) % HeadroomWindowFrames];
            return weighted / (priceCount * (priceCount + 1) / 2);
        }
        static bool Positive(double value) => value > 0 && !double.IsInfinity(value) && !double.IsNaN(value);
    }
}
