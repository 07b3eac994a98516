/*
 * Turns GPU frame timings into per-stage work measurements and writes each result as a
 * tab-separated row to an evidence file, alongside a raw per-read log. Record tags an issue frame
 * with its stage and portion count. Poll reads timings each frame and hands them to Observe, which
 * matches the reading to the tag issued captureDelay frames earlier. Empty frames (count 0) build
 * a five-sample background per stage, and loaded frames subtract it to get work, which feeds the
 * per-stage budgets and the WorkSample and WorkReceipt events. Portable, owned-GPU and
 * packet-price modes route samples through their own paths, and Disable stops all measurement once
 * timing proves unusable.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7 {
    public sealed class SkyV7N1FrameTiming : IDisposable {
        /// <summary>
        /// Default read lag in frames; the constructor accepts only 1 to 8.
        /// </summary>
        public const int Delay = 3;
        /// <summary>
        /// Not readonly: switching to the portable wall clock forces it to 1.
        /// </summary>
        private int captureDelay;
        private bool portableWallClock;
        private static readonly string[] Names = new string[] { "SHADOW", "TILE", "BRIGHT", "FAINT", "MIPS", "FIELD" };
        /// <summary>
        /// Metal gets a lag of 3 frames and every other graphics API gets 4, both inside the
        /// constructor's 1 to 8 range.
        /// </summary>
        public static int DelayFor(GraphicsDeviceType api) { return api == GraphicsDeviceType.Metal ? 3 : 4; }
        private readonly TextWriter output, rawOutput;
        /// <summary>
        /// One issued frame awaiting its timing. Background is the stage median at issue time, and
        /// loaded and delta are filled in later for packet prices.
        /// </summary>
        private struct Tag { public bool valid; public int frame; public int stage; public int count; public double budget; public double units; public int edge; public double prediction; public double background; public double loaded; public double delta; }
        /// <summary>
        /// Ring indexed by frame % 32. Readers also check the frame field, so a slot overwritten by
        /// a frame 32 later is not matched to the older read.
        /// </summary>
        private readonly Tag[] tags = new Tag[32];
        /// <summary>
        /// Copies of loaded tags keyed by issue frame, kept only with PacketPrices and consumed by
        /// RecordSelectedPrice.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, Tag> priceTags = new System.Collections.Generic.Dictionary<int, Tag>();
        private readonly FrameTiming[] latest = new FrameTiming[1];
        private readonly SkyV7N1BatchBudget[] profiles = new SkyV7N1BatchBudget[6], upperBounds = new SkyV7N1BatchBudget[6];
        public string TelemetryNote { get; private set; } = "disabled";
        /// <summary>
        /// Up to five background readings per stage. The first index follows Names, so stage must
        /// be 0 to 5.
        /// </summary>
        private readonly double[,] backgrounds = new double[6, 5];
        /// <summary>
        /// baselineIssued and baselineStart use -1 for "no empty frame yet". backgroundWrite is the
        /// portable ring cursor, and measuredStages marks stages with a counted sample.
        /// </summary>
        private readonly int[] backgroundCounts = new int[6], backgroundWrite = new int[6], baselineIssued = new int[] { -1, -1, -1, -1, -1, -1 }, measuredStages = new int[6], baselineStart = new int[] { -1, -1, -1, -1, -1, -1 };
        private readonly double[] scratch = new double[5];
        /// <summary>
        /// pendingFrame is the oldest issue frame with count &gt; 0 still awaiting a reading, or
        /// -1.
        /// </summary>
        private int lastPoll = -1, pendingFrame = -1, firstFrame = -1;
        private double frameWorkMs = double.NaN;
        public bool NativeAdaptive { get; set; }
        public bool OwnedGpuTiming { get; set; }
        public bool PacketPrices { get; set; }
        public double SelectedPriceMs { get; private set; }
        public int PortableOverBudgetSamples { get; private set; }
        /// <summary>
        /// Portable mode applies only with NativeAdaptive set and OwnedGpuTiming clear; owned
        /// timing takes precedence.
        /// </summary>
        public bool PortableTiming { get { return NativeAdaptive && !OwnedGpuTiming; } }
        public string PriceTimingSource { get { return PortableTiming ? (portableWallClock ? "portable-wall-delta" : "portable-frame-delta")
            : OwnedGpuTiming ? "owned-gpu" : "frame-delta"; } }
        public double PortableDeltaMs { get; private set; }
        /// <summary>
        /// Returns the frame's work time only when it is the frame Poll last handled, so a stale
        /// value is never reported for a later frame.
        /// </summary>
        internal double FrameWorkMs(int frame) { return PortableTiming && !Unavailable && lastPoll == frame ? frameWorkMs : double.NaN; }
        public int InvalidWorkSamples { get; private set; }
        /// <summary>
        /// An empty frame is requested until the stage has five background samples, and again once
        /// 64 or more frames have passed since its last one. For example, a baseline issued at 100
        /// is renewed from frame 164.
        /// </summary>
        public bool NeedsEmptyFrame(int frame, int stage) {
            return PortableTiming && (backgroundCounts[stage] < 5 || frame - baselineIssued[stage] >= 64);
        }
        /// <summary>
        /// Logs a telemetry row without matching it to any tag. Only a positive ms value is added
        /// to OwnedGpuMs.
        /// </summary>
        public void OptionalTelemetry(int issueFrame, int readFrame, double ms, string note) {
            TelemetryNote = note;
            if (SkyV7FrameBudget.Positive(ms)) OwnedGpuMs += ms;
            output.WriteLine(string.Join("\t", new object[] { "optional-telemetry", issueFrame, readFrame, 0, note, 0,
                "NaN", "NaN", "NaN", "NaN", "NaN", 0, 0, jobOrdinal, "NaN", F(ms), 0, 0, "NaN", "owned-telemetry" }));
        }
        public event Action<int, double> WorkSample;
        public event Action<int, int, double, double> WorkReceipt;
        public Func<int, double, double> NativeBound { get; set; }
        /// <summary>
        /// Throws before any file is opened when captureDelay is out of range. A null path sends
        /// both logs to TextWriter.Null, so every later write still succeeds.
        /// </summary>
        public SkyV7N1FrameTiming(string path, int captureDelay = Delay) {
            if (captureDelay < 1 || captureDelay > 8)
                throw new ArgumentOutOfRangeException("captureDelay");
            this.captureDelay = captureDelay;
            for (int i = 0; i < profiles.Length; i++) { profiles[i] = new SkyV7N1BatchBudget(); upperBounds[i] = new SkyV7N1BatchBudget(); }
            if (path == null) output = rawOutput = TextWriter.Null;
            else {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                output = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read));
                // The raw log sits beside the main file with its extension replaced, so
                // "x/run.tsv" becomes "x/run.raw.tsv".
                rawOutput = new StreamWriter(new FileStream(Path.ChangeExtension(path, "raw.tsv"), FileMode.Create, FileAccess.Write, FileShare.Read));
            }
            output.WriteLine("event\tissueFrame\treadFrame\tframeStartTimestamp\tstage\tportions\tbackgroundGpuMs\tloadedGpuMs\tdeltaMs\tunitMs\tmedianPacketMs\tnextCount\tbudgetMs\tjob\tadmissionPacketBoundMs\tskyGpuMs\tworkUnits\tminTileEdge\tissuePredictionMs\ttimingSource");
            rawOutput.WriteLine("readFrame\tframeStartTimestamp\tgpuMs\tfresh\tpendingIssueFrame\tjob\tcpuFrameMs\tcaptureDelay");
        }
        /// <summary>
        /// Closes the previous job with summary rows, then clears every per-job counter, tag,
        /// baseline and budget profile, so no sample crosses jobs. Unavailable is not cleared, and
        /// its FailureReason is kept.
        /// </summary>
        public void BeginJob(double budgetMs) {
            if (jobOrdinal > 0) WriteSummary();
            jobOrdinal++;
            OwnedGpuMs = 0d;
            PortableDeltaMs = 0d;
            InvalidWorkSamples = 0;
            ValidWorkSamples = 0;
            OverBudgetSamples = 0;
            SelectedPriceMs = 0d;
            PortableOverBudgetSamples = 0;
            SinglePortionOverBudget = false;
            if (!Unavailable) FailureReason = "";
            // Caps the budget at 12 ms; a request of 20 gives 12.
            BudgetMs = Math.Min(12d, budgetMs);
            foreach (SkyV7N1BatchBudget p in profiles) p.Reset();
            foreach (SkyV7N1BatchBudget p in upperBounds) p.Reset();
            Array.Clear(backgroundCounts, 0, backgroundCounts.Length);
            Array.Clear(backgroundWrite, 0, backgroundWrite.Length);
            for (int i = 0; i < baselineIssued.Length; i++) baselineIssued[i] = -1;
            Array.Clear(measuredStages, 0, measuredStages.Length);
            Array.Clear(tags, 0, tags.Length);
            priceTags.Clear();
            for (int i = 0; i < baselineStart.Length; i++) baselineStart[i] = -1;
            firstFrame = pendingFrame = -1;
            invalidSamples = 0;
        }
        /// <summary>
        /// Runs at most once per Unity frame because of the lastPoll guard, and does nothing after
        /// Disable. The first call logs a capability row.
        /// </summary>
        public void Poll() {
            int frame = Time.frameCount;
            if (Unavailable || lastPoll == frame) return;
            if (lastPoll < 0) {
                output.WriteLine(string.Format("capability\t\t{0}\t\tapi={1};editor={2};unity={3};enabled={4};captureDelay={5}",
                    frame, SystemInfo.graphicsDeviceType, Application.isEditor, Application.unityVersion, FrameTimingManager.IsFeatureEnabled(), captureDelay));
            }
            lastPoll = frame;
            bool enabled = FrameTimingManager.IsFeatureEnabled();
            if (PortableTiming) {
                uint published = 0;
                if (enabled && !portableWallClock) {
                    FrameTimingManager.CaptureFrameTimings();
                    published = FrameTimingManager.GetLatestTimings(1, latest);
                }
                // Work time for the frame is the largest of GPU, main-thread CPU and render-thread
                // CPU times. It is set only when the timestamp is newer than the last one seen and
                // both GPU and main-thread times are positive.
                frameWorkMs = published > 0 && latest[0].frameStartTimestamp > lastTimestamp
                    && SkyV7FrameBudget.Positive(latest[0].gpuFrameTime)
                    && SkyV7FrameBudget.Positive(latest[0].cpuMainThreadFrameTime)
                    ? Math.Max(latest[0].gpuFrameTime, Math.Max(latest[0].cpuMainThreadFrameTime, latest[0].cpuRenderThreadFrameTime))
                    : double.NaN;
                // When nothing was published, a zero timestamp and zero GPU time are passed, which
                // ObservePortableClock treats as no fresh reading.
                ObservePortableClock(frame, enabled, published > 0 ? latest[0].frameStartTimestamp : 0, published > 0 ? latest[0].gpuFrameTime : 0d,
                    Time.unscaledDeltaTime * 1000f);
                return;
            }
            // Without the timing feature the class disables itself, unless owned GPU timing
            // supplies samples instead.
            if (!enabled) { if (!OwnedGpuTiming) Disable(frame, "feature-disabled"); return; }
            FrameTimingManager.CaptureFrameTimings();
            // A count of 0 is passed to Observe as a zero timestamp, which can never be fresh.
            uint count = FrameTimingManager.GetLatestTimings(1, latest);
            Observe(frame, count == 0 ? 0 : latest[0].frameStartTimestamp, count == 0 ? 0d : latest[0].gpuFrameTime,
                count == 0 ? double.NaN : latest[0].cpuFrameTime);
            if (OwnedGpuTiming) return;
            // With a lag of 3, a tag pending from frame 50 disables timing at frame 54 if it is
            // still unmatched.
            if (pendingFrame >= 0 && frame > pendingFrame + captureDelay) Disable(frame, "missed-frame");
            // After 32 frames with failing readings and no valid sample at all, timing is judged
            // unusable.
            if (firstFrame >= 0 && frame - firstFrame > 32 && invalidSamples > 0 && ValidWorkSamples == 0)
                Disable(frame, "no-valid-gpu-timings");
            // Each stage that began a baseline must reach five samples within 32 frames of its
            // first empty frame.
            for (int i = 0; i < Names.Length && !Unavailable; i++)
                if (baselineStart[i] >= 0 && !BaselineReady(i) && frame - baselineStart[i] > 32)
                    Disable(frame, "incomplete-background");
        }
        private int portableClockStart = -1;
        /// <summary>
        /// Prefers fresh FrameTimingManager readings. Eight frames without a fresh positive reading
        /// trigger a one-way switch to the wall-clock delta.
        /// </summary>
        internal void ObservePortableClock(int frame, bool enabled, ulong timestamp, double gpuMs, double wallMs) {
            if (portableClockStart < 0) portableClockStart = frame;
            if (enabled && !portableWallClock) {
                if (timestamp > lastTimestamp && SkyV7FrameBudget.Positive(gpuMs)) {
                    portableClockStart = frame;
                    Observe(frame, timestamp, gpuMs, wallMs);
                    ExpirePortable(frame);
                    return;
                }
                // Within the eight-frame grace, only overdue tags are expired; no reading is
                // observed.
                if (frame - portableClockStart < 8) { ExpirePortable(frame); return; }
            }
            // The switch invalidates every tag and background, because they were measured on the
            // other clock. Open loaded tags are logged as missing receipts.
            if (!portableWallClock) {
                portableWallClock = true;
                captureDelay = 1;
                lastTimestamp = 0;
                Array.Clear(backgroundCounts, 0, backgroundCounts.Length);
                Array.Clear(backgroundWrite, 0, backgroundWrite.Length);
                for (int i = 0; i < tags.Length; i++) {
                    Tag old = tags[i];
                    tags[i].valid = false;
                    if (old.valid && old.count > 0) MissingPortable(old, frame);
                }
                RefreshPending();
            }
            // The frame number stands in as a timestamp. lastTimestamp was reset to 0, so each new
            // frame counts as fresh.
            Observe(frame, (ulong)frame, wallMs, wallMs);
            ExpirePortable(frame);
        }
        /// <summary>
        /// Recomputes the oldest open loaded issue frame; it becomes -1 when none remain.
        /// </summary>
        private void RefreshPending() {
            pendingFrame = -1;
            foreach (Tag old in tags) if (old.valid && old.count > 0 && (pendingFrame < 0 || old.frame < pendingFrame)) pendingFrame = old.frame;
        }
        /// <summary>
        /// Drops tags issued before readFrame - captureDelay. With a lag of 4 and a read at 100,
        /// tags from 95 and earlier expire, and loaded ones are reported as missing.
        /// </summary>
        private void ExpirePortable(int readFrame) {
            for (int i = 0; i < tags.Length; i++) {
                Tag old = tags[i];
                if (!old.valid || old.frame >= readFrame - captureDelay) continue;
                tags[i].valid = false;
                if (old.count > 0) MissingPortable(old, readFrame);
            }
            RefreshPending();
        }
        /// <summary>
        /// Counts the tag as invalid, logs it, and fires WorkReceipt with NaN so listeners can
        /// settle the issue.
        /// </summary>
        private void MissingPortable(Tag tag, int readFrame) {
            InvalidWorkSamples++;
            output.WriteLine(string.Join("\t", new object[] { PacketPrices ? "portable-missing-receipt" : "missing-receipt",
                tag.frame, readFrame, 0, Names[tag.stage], tag.count, F(tag.background), "NaN", "NaN", "NaN", "NaN", -1,
                F(tag.budget), jobOrdinal, "NaN", "NaN", F(tag.units), tag.edge, F(tag.prediction), PriceTimingSource }));
            if (WorkReceipt != null) WorkReceipt(tag.frame, tag.stage, tag.units, double.NaN);
        }
        /// <summary>
        /// Permanent for the job: BeginJob does not clear Unavailable. Budgets are reset and both
        /// logs flushed, so the reason reaches disk immediately.
        /// </summary>
        private void Disable(int frame, string reason) {
            Unavailable = true;
            pendingFrame = -1;
            FailureReason = "GPU timing unavailable: " + reason + "; readFrame=" + frame;
            foreach (SkyV7N1BatchBudget p in profiles) p.Reset();
            foreach (SkyV7N1BatchBudget p in upperBounds) p.Reset();
            output.WriteLine(reason + "\t\t" + frame.ToString(CultureInfo.InvariantCulture));
            output.Flush();
            rawOutput.Flush();
        }

        public bool Unavailable { get; private set; }
        public string FailureReason { get; private set; } = "";
        public bool AwaitingSample { get { return pendingFrame >= 0; } }
        public int ValidWorkSamples { get; private set; }
        public double OwnedGpuMs { get; private set; }
        public int OverBudgetSamples { get; private set; }
        public bool SinglePortionOverBudget { get; private set; }
        public bool AllStagesMeasured { get { return RequiredStagesMeasured(true); } }
        /// <summary>
        /// Checks stages 0 to 4, skipping stage 0 when shadow is false. Stage 5 is required only
        /// when field is true.
        /// </summary>
        public bool RequiredStagesMeasured(bool shadow, bool field = false) {
            if (field && measuredStages[5] == 0) return false;
            for (int i = shadow ? 0 : 1; i < 5; i++) if (measuredStages[i] == 0) return false;
            return true;
        }
        double budgetMs = 3d;
        public double BudgetMs {
            get { return budgetMs; }
            // In portable mode a new budget value discards collected backgrounds and open
            // empty-frame tags, so NeedsEmptyFrame asks for fresh baselines. Loaded tags are kept.
            set {
                if (PortableTiming && value != budgetMs) {
                    Array.Clear(backgroundCounts, 0, backgroundCounts.Length);
                    Array.Clear(backgroundWrite, 0, backgroundWrite.Length);
                    for (int i = 0; i < baselineIssued.Length; i++) baselineIssued[i] = -1;
                    for (int i = 0; i < tags.Length; i++) if (tags[i].count == 0) tags[i].valid = false;
                }
                budgetMs = value;
            }
        }
        /// <summary>
        /// Ignored once disabled. A count of 0 marks an empty baseline frame. A loaded frame
        /// becomes pendingFrame only if none is open, which keeps pendingFrame the oldest.
        /// </summary>
        public void Record(int frame, int stage, int count, double units = double.NaN, int edge = 0, double prediction = double.NaN) {
            if (Unavailable) return;
            if (firstFrame < 0) firstFrame = frame;
            if (count == 0) baselineIssued[stage] = frame;
            if (count == 0 && baselineStart[stage] < 0) baselineStart[stage] = frame;
            // When units is NaN it defaults to the portion count. Background is captured now, so
            // portable observation uses the baseline from issue time.
            tags[frame % tags.Length] = new Tag { valid = true, frame = frame, stage = stage, count = count, budget = BudgetMs,
                units = double.IsNaN(units) ? count : units, edge = edge, prediction = prediction, background = Background(stage) };
            if (count > 0) {
                if (PacketPrices) priceTags[frame] = tags[frame % tags.Length];
                upperBounds[stage].RecordIssue(count);
                if (pendingFrame < 0) pendingFrame = frame;
            }
        }
        ulong lastTimestamp = 0;
        int invalidSamples = 0, jobOrdinal = 0;
        /// <summary>
        /// The raw row is written for every read, even in owned mode or when no tag matches.
        /// lastTimestamp advances only on a newer timestamp, so a repeated reading is stale.
        /// </summary>
        public void Observe(int readFrame, ulong timestamp, double gpuMs, double cpuFrameMs = double.NaN) {
            int issueFrame = readFrame - captureDelay;
            bool fresh = timestamp > lastTimestamp;
            rawOutput.WriteLine(string.Join("\t", new object[] { readFrame, timestamp, F(gpuMs), fresh,
                pendingFrame, jobOrdinal, F(cpuFrameMs), captureDelay }));
            if (fresh) lastTimestamp = timestamp;
            // Owned GPU timing gets its samples from ObserveOwned instead, so only the raw log is
            // kept here.
            if (issueFrame < 0 || OwnedGpuTiming) return;
            int slot = issueFrame % tags.Length;
            Tag tag = tags[slot];
            // Clearing valid makes each tag consumed at most once.
            if (!tag.valid || tag.frame != issueFrame) return;
            tags[slot].valid = false;
            // If the matched tag was the oldest pending one, the next oldest open loaded tag takes
            // its place.
            if (tag.count > 0 && pendingFrame == issueFrame) {
                pendingFrame = -1;
                foreach (Tag old in tags)
                    if (old.valid && old.count > 0 && (pendingFrame < 0 || old.frame < pendingFrame)) pendingFrame = old.frame;
            }
            if (PortableTiming) { ObservePortable(tag, readFrame, timestamp, gpuMs, fresh); return; }
            bool valid = fresh && SkyV7N1BatchBudget.Positive(gpuMs);
            double background = Background(tag.stage), delta = double.NaN, work = double.NaN;
            string note = valid ? "baseline" : "invalid-timing";
            if (tag.count == 0) {
                // Outside portable mode the background fills only once, up to five samples; later
                // empty frames add nothing until BeginJob.
                if (valid && backgroundCounts[tag.stage] < 5) backgrounds[tag.stage, backgroundCounts[tag.stage]++] = gpuMs;
            } else {
                // Example: backgrounds 1.9, 2.0, 2.1, 2.2, 2.4 give a median of 2.1 and a span of
                // 0.5, so the delta must exceed max(0.02, 1.0) = 1.0. A reading of 3.3 gives a
                // delta of 1.2, which passes.
                delta = gpuMs - background;
                double span = BackgroundSpan(tag.stage);
                bool measurable = valid && SkyV7N1BatchBudget.Positive(background);
                valid &= delta > Math.Max(0.02, span * 2d);
                // A failed delta resets that stage's profile, so it restarts from consistent
                // samples. With NativeAdaptive the profile is bypassed.
                if (!valid) profiles[tag.stage].Reset();
                else if (!NativeAdaptive) valid = profiles[tag.stage].Observe(tag.count, background, gpuMs);
                // Work is the delta when valid. Otherwise the whole frame time is used as an upper
                // bound when a background exists, and NaN when none does.
                work = valid ? delta : measurable ? gpuMs : double.NaN;
                // A whole frame still within the budget proves the work fit, so it counts as a
                // sample even though the delta was unusable.
                bool upperOnly = measurable && !valid && gpuMs <= tag.budget;
                if (measurable) upperBounds[tag.stage].ObserveUpperBound(tag.count, work);
                else upperBounds[tag.stage].Reset();
                if (valid || upperOnly) { ValidWorkSamples++; measuredStages[tag.stage] = 1; }
                if (measurable && work > tag.budget) OverBudgetSamples++;
                // Only a single portion over budget sets the flag, since no smaller batch exists
                // to fall back to.
                if (measurable && work > tag.budget && tag.count == 1) {
                    SinglePortionOverBudget = true;
                    FailureReason = "GPU portion over budget: stage=" + Names[tag.stage]
                        + "; issueFrame=" + tag.frame + "; readFrame=" + readFrame + "; portions=" + tag.count
                        + "; skyGpuMs=" + F(work) + "; budgetMs=" + F(tag.budget);
                }
                note = measurable && work > tag.budget ? "over-budget" : !valid ? (upperOnly ? "bounded-by-whole-frame" : "invalid-delta") : "measured";
                if (WorkSample != null) WorkSample(tag.stage, valid ? delta : double.NaN);
                if (WorkReceipt != null) WorkReceipt(issueFrame, tag.stage, tag.units, work);
                // An upper-bound-only sample counts as valid for the streak below.
                valid |= upperOnly;
            }
            // Counts consecutive failures; 16 in a row disables timing.
            if (!valid) invalidSamples++; else invalidSamples = 0;
            output.WriteLine(string.Join("\t", new object[] { note, issueFrame, readFrame, timestamp, Names[tag.stage], tag.count,
                F(background), F(gpuMs), F(delta), F(delta / Math.Max(1, tag.count)), F(profiles[tag.stage].MedianMs(tag.count)),
                NativeAdaptive ? -1 : Choose(tag.stage, BudgetMs, 256), F(tag.budget), jobOrdinal,
                F(NativeBound == null ? upperBounds[tag.stage].PredictedMs(tag.count) : NativeBound(tag.stage, tag.units)),
                F(work), F(tag.units), tag.edge, F(tag.prediction) }));
            if (invalidSamples >= 16) Disable(readFrame, "no-valid-gpu-timings");
        }
        /// <summary>
        /// Baselines here form a rolling ring of the last five, and the baseline captured at issue
        /// time is subtracted. Negative work is clamped to zero before it adds to PortableDeltaMs.
        /// </summary>
        private void ObservePortable(Tag tag, int readFrame, ulong timestamp, double frameMs, bool fresh) {
            bool valid = fresh && SkyV7N1BatchBudget.Positive(frameMs);
            double work = double.NaN, overlap = double.NaN;
            string note = valid ? "baseline" : "invalid-timing";
            if (tag.count == 0) {
                // backgroundWrite keeps growing and its value mod 5 picks the slot, while
                // backgroundCounts stops at 5.
                if (valid) { backgrounds[tag.stage, backgroundWrite[tag.stage]++ % 5] = frameMs; backgroundCounts[tag.stage] = Math.Min(5, backgroundCounts[tag.stage] + 1); }
            } else {
                valid &= SkyV7N1BatchBudget.Positive(tag.background);
                if (valid) {
                    work = frameMs - tag.background;
                    overlap = Math.Max(0d, work);
                    PortableDeltaMs += overlap;
                    Tag selected;
                    if (PacketPrices && priceTags.TryGetValue(tag.frame, out selected)) {
                        selected.loaded = frameMs;
                        selected.delta = work;
                        priceTags[tag.frame] = selected;
                    }
                    // With PacketPrices, valid-sample and over-budget accounting waits for
                    // RecordSelectedPrice.
                    if (!PacketPrices) { ValidWorkSamples++; measuredStages[tag.stage] = 1; }
                    bool over = overlap > tag.budget;
                    if (over) {
                        PortableOverBudgetSamples++;
                        if (!PacketPrices) OverBudgetSamples++;
                        if (!PacketPrices && tag.count == 1) SinglePortionOverBudget = true;
                    }
                    note = over ? "over-budget" : "measured";
                    // A positive difference is reported as is. A non-positive one becomes 0.001
                    // when no prediction was recorded, and NaN otherwise.
                    double sample = work > 0d ? work : double.IsNaN(tag.prediction) ? 0.001d : double.NaN;
                    if (WorkSample != null) WorkSample(tag.stage, sample);
                    if (WorkReceipt != null) WorkReceipt(tag.frame, tag.stage, tag.units, sample);
                } else {
                    InvalidWorkSamples++;
                    if (WorkReceipt != null) WorkReceipt(tag.frame, tag.stage, tag.units, double.NaN);
                }
            }
            if (PacketPrices && tag.count > 0) note = "portable-" + note;
            output.WriteLine(string.Join("\t", new object[] { note, tag.frame, readFrame, timestamp, Names[tag.stage], tag.count,
                F(tag.background), F(frameMs), F(work), F(overlap / Math.Max(1, tag.count)), "NaN", -1, F(tag.budget), jobOrdinal,
                F(NativeBound == null ? double.NaN : NativeBound(tag.stage, tag.units)), F(overlap), F(tag.units), tag.edge,
                F(tag.prediction), PriceTimingSource }));
        }
        /// <summary>
        /// Consumes the packet's tag once; later calls for the same frame return silently. Any
        /// source other than "owned-gpu" is relabeled with the current portable source.
        /// </summary>
        public void RecordSelectedPrice(int frame, int stage, double units, double quota, double ms, string source) {
            Tag tag;
            if (!priceTags.TryGetValue(frame, out tag)) return;
            priceTags.Remove(frame);
            bool owned = source == "owned-gpu", valid = SkyV7FrameBudget.Positive(ms);
            bool over = valid && ms > quota;
            if (!owned) source = PriceTimingSource;
            if (valid) { SelectedPriceMs += ms; ValidWorkSamples++; measuredStages[stage] = 1; }
            if (over) { OverBudgetSamples++; if (tag.count == 1) SinglePortionOverBudget = true; }
            output.WriteLine(string.Join("\t", new object[] { valid ? (over ? "over-budget" : "measured") : "invalid-price",
                frame, lastPoll, 0, Names[stage], tag.count, F(tag.background), F(owned ? double.NaN : tag.loaded),
                F(owned ? double.NaN : tag.delta), F(ms / Math.Max(1, tag.count)), "NaN", -1, F(quota), jobOrdinal,
                F(NativeBound == null ? double.NaN : NativeBound(stage, units)), F(ms), F(units), tag.edge, F(tag.prediction), source }));
        }
        /// <summary>
        /// Takes externally measured GPU time for a pending loaded tag. A block count other than 1,
        /// or a time that is not positive, disables timing rather than being skipped.
        /// </summary>
        public void ObserveOwned(int issueFrame, int readFrame, double gpuMs, int blocks) {
            if (!OwnedGpuTiming || Unavailable || issueFrame < 0) return;
            int slot = issueFrame % tags.Length;
            Tag tag = tags[slot];
            if (!tag.valid || tag.frame != issueFrame || tag.count <= 0) return;
            if (blocks != 1 || !SkyV7FrameBudget.Positive(gpuMs)) { Disable(readFrame, "invalid-owned-gpu-sample"); return; }
            tags[slot].valid = false;
            pendingFrame = -1; foreach (Tag old in tags) if (old.valid && old.count > 0 && (pendingFrame < 0 || old.frame < pendingFrame)) pendingFrame = old.frame;
            ValidWorkSamples++;
            measuredStages[tag.stage] = 1;
            OwnedGpuMs += gpuMs;
            bool over = gpuMs > tag.budget;
            if (over) {
                OverBudgetSamples++;
                if (tag.count == 1) {
                    SinglePortionOverBudget = true;
                    FailureReason = "Owned GPU portion over budget: issueFrame=" + issueFrame
                        + "; skyGpuMs=" + F(gpuMs) + "; budgetMs=" + F(tag.budget);
                }
            }
            if (WorkSample != null) WorkSample(tag.stage, gpuMs);
            if (WorkReceipt != null) WorkReceipt(issueFrame, tag.stage, tag.units, gpuMs);
            output.WriteLine(string.Join("\t", new object[] { over ? "over-budget" : "measured", issueFrame, readFrame, 0,
                Names[tag.stage], tag.count, "NaN", "NaN", "NaN", F(gpuMs / tag.count), "NaN", -1, F(tag.budget), jobOrdinal,
                F(NativeBound == null ? double.NaN : NativeBound(tag.stage, tag.units)), F(gpuMs), F(tag.units), tag.edge, F(tag.prediction), "owned-gpu" }));
        }
        public void OwnedUnavailable(int frame, string reason) { Disable(frame, "owned-gpu-" + reason); }
        /// <summary>
        /// Round-trip invariant formatting, so values read back exactly whatever the locale. NaN
        /// prints as "NaN".
        /// </summary>
        static string F(double value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        public bool BaselineReady(int stage) { return OwnedGpuTiming || Unavailable || backgroundCounts[stage] == 5; }
        /// <summary>
        /// Median of exactly five samples, copied to scratch so the stored order is untouched. It
        /// is NaN until five samples exist.
        /// </summary>
        double Background(int stage) {
            int n = backgroundCounts[stage];
            if (n != 5) return double.NaN;
            for (int i = 0; i < n; i++) scratch[i] = backgrounds[stage, i];
            Array.Sort(scratch);
            return scratch[2];
        }
        /// <summary>
        /// Infinite until five samples exist, so no delta can pass the span test before then.
        /// </summary>
        double BackgroundSpan(int stage) {
            int n = backgroundCounts[stage];
            if (n != 5) return double.PositiveInfinity;
            double low = double.MaxValue, high = 0d;
            for (int i = 0; i < n; i++) { low = Math.Min(low, backgrounds[stage, i]); high = Math.Max(high, backgrounds[stage, i]); }
            return high - low;
        }
        /// <summary>
        /// Once disabled, only single portions are chosen.
        /// </summary>
        public int Choose(int stage, double budgetMs, int remaining) {
            return Unavailable ? 1 : upperBounds[stage].Choose(budgetMs, remaining);
        }
        public string DescribeAdmission(int stage, double budgetMs) {
            return "stage=" + Names[stage] + "; predictedSingleMs=" + F(upperBounds[stage].PredictedMs(1))
                + "; budgetMs=" + F(budgetMs);
        }
        public bool IsPending(int issueFrame) {
            Tag tag = tags[issueFrame % tags.Length];
            return tag.valid && tag.frame == issueFrame && tag.count > 0 && !Unavailable;
        }
        /// <summary>
        /// With no sample outstanding, any issue is allowed. Otherwise a further issue must repeat
        /// every open loaded tag's stage and portion count, at no lower budget, and that count must
        /// already be measured.
        /// </summary>
        public bool CanIssue(int stage, double budgetMs, int remaining) {
            if (!AwaitingSample) return true;
            int count = Choose(stage, budgetMs, remaining);
            if (!upperBounds[stage].HasMeasurement(count)) return false;
            foreach (Tag tag in tags)
                if (tag.valid && tag.count > 0 && (tag.stage != stage || tag.count != count || tag.budget > budgetMs)) return false;
            return true;
        }
        /// <summary>
        /// Nine rows per stage, for portion counts 1, 2, 4 and so on up to 256.
        /// </summary>
        void WriteSummary() {
            for (int stage = 0; stage < Names.Length; stage++)
                for (int n = 1; n <= 256; n *= 2)
                    output.WriteLine(string.Join("\t", new object[] { "summary", "", "", "", Names[stage], n, F(Background(stage)),
                        "", "", F(profiles[stage].MedianMs(n) / n), F(profiles[stage].MedianMs(n)),
                        Choose(stage, BudgetMs, 256), F(BudgetMs), jobOrdinal, F(upperBounds[stage].PredictedMs(n)) }));
        }
        public void FlushEvidence() {
            output.Flush();
            rawOutput.Flush();
        }
        /// <summary>
        /// Writes the final job summary before closing both files.
        /// </summary>
        public void Dispose() {
            WriteSummary();
            output.Dispose();
            rawOutput.Dispose();
        }
    }
}
