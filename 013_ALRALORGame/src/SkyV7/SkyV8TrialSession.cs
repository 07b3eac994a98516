/*
 * Records timing telemetry for a sky-loading trial and rewrites it as one indented JSON file per
 * session. Callers feed in events such as frames, log lines, sector changes, neighbor selection
 * and readiness, build statistics, gate proximity, cache I/O and GPU coverage, and these are
 * stored in private lists and fields. BeginEntry resets the per-entry anchors, while the histories
 * of builds, approaches, jumps, neighbors and frame totals keep growing for the whole process.
 * Derived values such as ready margins are computed only inside Flush, by joining approaches
 * against build records. Flush runs on construction, on most events, and from Frame at most once
 * every 5000 ms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;

namespace ALRALOR.Game.SkyV7
{
    internal sealed class SkyV8TrialSession
    {
        /// <summary>
        /// One record per gate entry into the 2000 m zone; never cleared, so it spans every entry
        /// of the session.
        /// </summary>
        private readonly List<Approach> approaches = new();
        /// <summary>
        /// Gates currently inside the zone for the current approachFrom, so a gate is recorded once
        /// per continuous stay; cleared on a change of from, on BeginEntry and on every non-flight
        /// frame.
        /// </summary>
        private readonly HashSet<uint> nearGates = new();
        private readonly List<Build> builds = new();
        private readonly Dictionary<string, string> cacheSources = new();
        private int approachFrom;
        /// <summary>
        /// Incremented whenever ObserveBuilds sees a different stats instance; stamped on builds
        /// and approaches so ready margins only match records from the same stats object.
        /// </summary>
        private int buildEpoch;
        private SkyBuildStats observedStats;
        /// <summary>
        /// Count of records of observedStats already copied, so each poll appends only new ones.
        /// </summary>
        private int observedBuilds;
        private string neighborWarmupState = "not-started";
        private double? worldAtMs;
        private double backgroundHoldMs;
        private double? neighborWarmupOwnReadyAtMs, neighborWarmupExtraSeconds;
        private int neighborWarmupNormalTarget, storedNeighborCount, neighborCount;
        private bool neighborWarmupCompleted, cacheAvailable;
        private readonly FrameStats loading = new(), flight = new();
        private readonly List<Neighbor> neighbors = new();
        private readonly List<Jump> jumps = new();
        private readonly string path;
        private double? entryAt, entrySeconds;
        private int entrySector, entryGeneration;
        private double entryStartedAtMs;
        /// <summary>
        /// previous starts at construction time so the first Frame interval is measured from it;
        /// nextFlush of zero makes the first Frame flush.
        /// </summary>
        private double previous = Now, nextFlush;
        private int worldSector;
        private bool? wasFlight;
        private long phaseBoundaryFrames;
        private string lastShown = "not-recorded";
        private SkyV7GpuPriceCoverage firstCoverage, lastCoverage;
        private bool coverageEpochChanged;
        private Neighbor pendingNeighbor;
        private Jump pendingJump;
        private SkyV7CacheIoMetrics? cacheIo;
        /// <summary>
        /// Example: gate 7 at 1500 m is recorded; at 1400 m Add fails and nothing is added; at 2100
        /// m it is removed; back at 1900 m it is recorded again. The negated comparison also treats
        /// NaN distance as outside.
        /// </summary>
        internal void ObserveNearGate(int from, uint gate, int sector, double distance,
            double closingSpeed, bool? ready, int cell, int generation, string inputHash)
        {
            if (approachFrom != from)
            {
                // Switching origin forgets every gate, so gates seen from the new origin are
                // recorded afresh.
                approachFrom = from;
                nearGates.Clear();
            }

            if (!(distance <= 2000))
            {
                nearGates.Remove(gate);
                return;
            }

            if (!nearGates.Add(gate))
            {
                return;
            }

            // Snapshots the entry start, generation and buildEpoch so Flush can later match this
            // approach against build records.
            approaches.Add(new Approach
            {
                From = from,
                Gate = gate,
                Sector = sector,
                AtMs = Now,
                Frame = Time.frameCount,
                DistanceM = distance,
                EntryStartedAtMs = entryStartedAtMs,
                EntryGeneration = entryGeneration,
                ClosingSpeedMps = closingSpeed,
                ReadyAtApproach = ready,
                Cell = cell,
                Generation = generation,
                InputHash = inputHash,
                Epoch = buildEpoch
            });
        }

        /// <summary>
        /// Milliseconds on the realtime clock, which keeps running regardless of time scale; every
        /// timestamp here uses it.
        /// </summary>
        private static double Now => Time.realtimeSinceStartupAsDouble * 1000;
        internal string Path => path;
        /// <summary>
        /// Resets only per-entry anchors and pending items; the history lists and frame totals are
        /// kept, and the reset state is written immediately.
        /// </summary>
        internal void BeginEntry(int generation)
        {
            entryGeneration = generation;
            entryStartedAtMs = Now;
            worldAtMs = entryAt = entrySeconds = null;
            entrySector = worldSector = 0;
            lastShown = "not-recorded";
            pendingNeighbor = null;
            pendingJump = null;
            nearGates.Clear();
            approachFrom = 0;
            neighborWarmupState = "not-started";
            neighborWarmupOwnReadyAtMs = neighborWarmupExtraSeconds = null;
            neighborWarmupNormalTarget = 0;
            neighborWarmupCompleted = false;
            storedNeighborCount = 0;
            neighborCount = 0;
            Flush();
        }

        /// <summary>
        /// Output directory comes from the environment variable or falls back to
        /// persistentDataPath; the UTC timestamp plus a GUID keeps two sessions started in the same
        /// second in separate files.
        /// </summary>
        internal SkyV8TrialSession()
        {
            var dir = Environment.GetEnvironmentVariable(
                "U2_SKY_V8_TRIAL_OUT");
            if (string.IsNullOrWhiteSpace(dir))
            {
                dir = System.IO.Path.Combine(Application.persistentDataPath,
                    "SkyV8Trial");
            }

            Directory.CreateDirectory(dir);
            path = System.IO.Path.Combine(dir,
                "session-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") +
                "-" + Guid.NewGuid().ToString("N") + ".json");
            Flush();
        }

        /// <summary>
        /// Adds the interval since the previous call to the flight or loading totals; zero or
        /// negative intervals are dropped.
        /// </summary>
        internal void Frame(bool inFlight, bool destinationHeld = false)
        {
            var now = Now;
            var ms = now - previous;
            previous = now;
            if (ms > 0)
            {
                (inFlight ? flight : loading).Add(ms);
            }

            // Destination-held time only accumulates during flight frames.
            if (inFlight && destinationHeld && ms > 0)
            {
                backgroundHoldMs += ms;
            }

            if (!inFlight)
            {
                nearGates.Clear();
            }

            // Counts flight/loading transitions; the very first call never counts because
            // wasFlight is still null.
            if (wasFlight.HasValue && wasFlight.Value != inFlight)
            {
                phaseBoundaryFrames++;
            }

            wasFlight = inFlight;
            // worldAtMs marks the first flight frame after the last BeginEntry and is then left
            // alone.
            if (inFlight && !worldAtMs.HasValue)
            {
                worldAtMs = now;
            }

            // Throttles periodic writes to one per 5000 ms.
            if (now >= nextFlush)
            {
                nextFlush = now + 5000;
                Flush();
            }
        }
        /// <summary>
        /// A null sample is ignored, so the last reported metrics stay in place.
        /// </summary>
        internal void ObserveCacheIo(SkyV7CacheIoMetrics? value)
        {
            if (value.HasValue)
            {
                cacheIo = value;
            }
        }
        /// <summary>
        /// The first available sample becomes the baseline; a later sample from another epoch sets
        /// a flag that nothing here clears, so coverage deltas stay null for the rest of the
        /// session.
        /// </summary>
        internal void ObserveCoverage(SkyV7GpuPriceCoverage c)
        {
            if (!c.Available)
            {
                return;
            }

            if (!firstCoverage.Available)
            {
                firstCoverage = c;
            }
            else if (firstCoverage.Epoch != c.Epoch)
            {
                coverageEpochChanged = true;
            }

            lastCoverage = c;
        }

        /// <summary>
        /// For native-disk-cache lines carrying " input=", everything after that marker is the key,
        /// and the label derived from the message prefix replaces any earlier label for the same
        /// key.
        /// </summary>
        internal void Log(string message)
        {
            if (message.StartsWith("native-disk-cache ",
                StringComparison.Ordinal))
            {
                var index = message.IndexOf(" input=", StringComparison.Ordinal);
                if (index >= 0)
                {
                    // Skips the seven characters of " input=". Example: "native-disk-cache hit x
                    // input=abc" maps "abc" to "disk-admitted"; any other native-disk-cache prefix
                    // maps to "cold-generation".
                    cacheSources[message[(index + 7)..]] =
                        message.StartsWith("native-disk-cache disk-complete ",
                            StringComparison.Ordinal) ? "disk-complete" :
                        message.StartsWith("native-disk-cache hit ",
                            StringComparison.Ordinal) ? "disk-admitted" :
                        message.StartsWith(
                            "native-disk-cache cold-fallback ",
                            StringComparison.Ordinal) ? "cold-fallback" :
                        "cold-generation";
                }
            }

            // Only the first such line per entry counts, because entryAt is reset only by
            // BeginEntry.
            if (message.Contains("first-sky-request sector=") &&
                !entryAt.HasValue)
            {
                entryAt = Now;
                // Number yields -1 when no integer follows the key.
                entrySector = Number(message, "sector=");
                Flush();
            }
        }

        /// <summary>
        /// Non-positive sectors are ignored; reselecting the same sector adds nothing, and a
        /// different sector replaces the pending one while the older record stays in the list.
        /// </summary>
        internal void SelectedNeighbor(int sector)
        {
            if (sector <= 0)
            {
                return;
            }

            if (pendingNeighbor == null || pendingNeighbor.Sector != sector)
            {
                pendingNeighbor = new Neighbor
                {
                    Sector = sector, SelectedAtMs = Now,
                    SelectedFrame = Time.frameCount,
                    EntryGeneration = entryGeneration
                };
                neighbors.Add(pendingNeighbor);
                Flush();
            }
        }

        /// <summary>
        /// started is taken as seconds on the same clock as Now. Example: started 10.0 with Now at
        /// 12500 gives ownReadyAtMs 10000 and extraSeconds 2.5. Repeated calls with an unchanged
        /// state are ignored.
        /// </summary>
        internal void NeighborWarmup(string state, double started, int normalTarget,
            bool completed)
        {
            if (neighborWarmupState == state)
            {
                return;
            }

            neighborWarmupState = state;
            neighborWarmupOwnReadyAtMs = started * 1000;
            neighborWarmupExtraSeconds = (Now - started * 1000) / 1000;
            neighborWarmupNormalTarget = normalTarget;
            neighborWarmupCompleted = completed;
            Flush();
        }

        /// <summary>
        /// No write here; the values appear in the next Flush.
        /// </summary>
        internal void ObserveStoredNeighbors(bool available, int stored, int total)
        {
            cacheAvailable = available;
            storedNeighborCount = stored;
            neighborCount = total;
        }

        /// <summary>
        /// A jump is recorded only when a nonzero sector was already set and it differs; the first
        /// sector after an entry only sets worldSector. NewSkySeconds is 0 if that sector was
        /// already the last displayed one, otherwise Displayed fills it in.
        /// </summary>
        internal void Sector(int sector, string immediatelyShown)
        {
            if (worldSector > 0 && worldSector != sector)
            {
                var jump = new Jump
                {
                    Sector = sector, AtMs = Now, Frame = Time.frameCount,
                    EntryGeneration = entryGeneration,
                    ImmediatelyShown = immediatelyShown,
                    NewSkySeconds = immediatelyShown ==
                        "native sector " + sector ? 0d : null
                };
                pendingJump = jump;
                // Takes the first qualifying build in list order, the earliest observed this
                // entry. Example: jump at 50000 ms and ready at 47000 ms gives 3.0 s.
                var build = builds.FirstOrDefault(b =>
                    b.Sector == sector &&
                    b.EntryGeneration == entryGeneration &&
                    b.ReadyObservedAtMs >= entryStartedAtMs &&
                    (b.Outcome == "Ready" || b.Outcome == "Reused"));
                if (build != null)
                {
                    pendingJump.NeighborReadyToPassSeconds =
                        (pendingJump.AtMs - build.ReadyObservedAtMs) / 1000;
                }
                jumps.Add(pendingJump);
            }

            worldSector = sector;
            Flush();
        }

        /// <summary>
        /// Zero means there is no pending neighbor or it is already ready.
        /// </summary>
        internal int PendingNeighbor =>
            pendingNeighbor == null || pendingNeighbor.ReadySeconds.HasValue
                ? 0 : pendingNeighbor.Sector;

        /// <summary>
        /// Sets the readiness time at most once, and only for the matching pending sector.
        /// </summary>
        internal void NeighborReady(int sector)
        {
            if (pendingNeighbor == null || pendingNeighbor.Sector != sector ||
                pendingNeighbor.ReadySeconds.HasValue)
            {
                return;
            }

            pendingNeighbor.ReadyAtMs = Now;
            pendingNeighbor.ReadySeconds =
                (pendingNeighbor.ReadyAtMs.Value -
                 pendingNeighbor.SelectedAtMs) / 1000;
            Flush();
        }

        /// <summary>
        /// lastShown is the text that Sector compares against to decide whether a jump was shown
        /// immediately.
        /// </summary>
        internal void Displayed(int sector)
        {
            lastShown = "native sector " + sector;
            if (entryAt.HasValue && !entrySeconds.HasValue &&
                entrySector == sector)
            {
                // Measured from the first-sky-request log time, and only for the sector that log
                // named.
                entrySeconds = (Now - entryAt.Value) / 1000;
            }

            if (pendingJump != null && pendingJump.Sector == sector &&
                !pendingJump.NewSkySeconds.HasValue)
            {
                pendingJump.NewSkySeconds =
                    (Now - pendingJump.AtMs) / 1000;
            }

            // Displaying the pending neighbor also counts as its readiness.
            NeighborReady(sector);
            Flush();
        }
        /// <summary>
        /// Compares references, so a new stats instance restarts copying at index 0 and opens a new
        /// epoch. ReadyObservedAtMs is the poll time, not the build time.
        /// </summary>
        internal void ObserveBuilds(SkyBuildStats stats, ISkyInputSource inputs)
        {
            if (!ReferenceEquals(observedStats, stats))
            {
                observedStats = stats;
                observedBuilds = 0;
                buildEpoch++;
            }

            while (observedBuilds < stats.RecordCount)
            {
                var record = stats.Record(observedBuilds++);
                var source = "UNKNOWN";
                string? inputHash = null;
                // The hash is the input identity at poll time, or null when no input is available
                // for that sector.
                if (inputs.TryGetInput(record.Sector, out _, out var inputIdentity))
                {
                    inputHash = inputIdentity.Value;
                }

                // Source precedence is existing-cell for reused records, then the label logged for
                // the same input identity, else UNKNOWN.
                if (record.Outcome == SkyBuildOutcome.Reused)
                {
                    source = "existing-cell";
                }
                else if (inputs.TryGetInput(record.Sector, out _, out var exactIdentity) &&
                         cacheSources.TryGetValue(exactIdentity.Value, out var observed))
                {
                    source = observed;
                }

                builds.Add(new Build
                {
                    Sector = record.Sector, Cell = record.Cell,
                    Generation = record.Generation,
                    Outcome = record.Outcome.ToString(),
                    Source = source, InputHash = inputHash,
                    Epoch = buildEpoch, EntryGeneration = entryGeneration,
                    CellWaitSec = record.CellWaitSec,
                    EngineWaitSec = record.EngineWaitSec,
                    BuildSec = record.BuildSec, ReadyObservedAtMs = Now
                });
            }
        }
        internal void Flush()
        {
            // Coverage deltas are only reported while the latest sample is available and the epoch
            // never changed.
            var n = lastCoverage.Available && !coverageEpochChanged;
            long? elapsed = n ? lastCoverage.Recorded - firstCoverage.Recorded : null;
            long? missing = n ? lastCoverage.Real - firstCoverage.Real : null;
            var trialSource = Environment.GetEnvironmentVariable(
                "U2_SKY_V8_TRIAL_SOURCE") ?? "NOT RECORDED";
            var sourceCommit = UnityEngine.Application.buildGUID;
            var contract = "561477e9cc477aaf6750673409832995d5acdfdc";
            var schema = 2;
            uint max = 31;
            var monotonicClock = "Time.realtimeSinceStartupAsDouble";
            var firstSkyDefinition = "first endCameraRendering for main Game camera with retained Ready skybox material; not OS scanout";
            var loadingScope = "process totals since this session file was created, retained across entries; phase at host LateUpdate; flight requires active Sandbox + Idle world + initial entry release; first boundary interval can straddle phases";
            var write = entryGeneration;
            var beginning = entryStartedAtMs;
            var toFirstSky = entryAt;
            var displayedToFirstSky = entrySeconds;
            var currentNativeSector = lastShown;
            var inLoading = loading;
            var inFlight = flight;
            var phaseMistakes = phaseBoundaryFrames;
            var worldStart = worldAtMs;
            var nearbyTimelines = neighbors;
            var gateTimelines = jumps;
            var readinessHistories = builds;
            const float nearThreshold = 2000;
            const string thresholdSource = "entry into existing near-render zone, not a PO acceptance threshold; positive closing speed is inbound; Ready margin only for exact live key/generation and Stats epoch";
            // CurrentBuildProof requires an exact match on sector, cell, entry, generation, hash
            // and epoch, with readiness observed between entry start and the approach.
            var approachHistory = approaches.Select(a =>
            {
                var current = a.ReadyAtApproach == true &&
                    builds.Any(b => b.Sector == a.Sector && b.Cell == a.Cell &&
                        b.EntryGeneration == a.EntryGeneration &&
                        b.ReadyObservedAtMs >= a.EntryStartedAtMs &&
                        b.ReadyObservedAtMs <= a.AtMs &&
                        b.Generation == a.Generation &&
                        b.InputHash == a.InputHash && b.Epoch == a.Epoch &&
                        (b.Outcome == "Ready" || b.Outcome == "Reused"));
                // Looser match on sector and entry only, and it takes the last qualifying record
                // in list order, the most recent one at or before the approach.
                var firstReady = builds.Where(b =>
                    b.Sector == a.Sector && b.EntryGeneration == a.EntryGeneration &&
                    b.ReadyObservedAtMs >= a.EntryStartedAtMs &&
                    b.ReadyObservedAtMs <= a.AtMs &&
                    (b.Outcome == "Ready" || b.Outcome == "Reused"))
                    .Select(b => (double?)b.ReadyObservedAtMs).LastOrDefault();
                // Example: approach at 60000 ms and a matching ready at 58500 ms gives 1.5 s; null
                // when not ready at approach or when nothing matches.
                var margin = a.ReadyAtApproach == true
                    ? builds.Where(b => b.Sector == a.Sector && b.Cell == a.Cell &&
                        b.EntryGeneration == a.EntryGeneration &&
                        b.ReadyObservedAtMs >= a.EntryStartedAtMs &&
                        b.ReadyObservedAtMs <= a.AtMs &&
                        b.Generation == a.Generation &&
                        b.InputHash == a.InputHash && b.Epoch == a.Epoch &&
                        (b.Outcome == "Ready" || b.Outcome == "Reused"))
                        .Select(b => (double?)((a.AtMs - b.ReadyObservedAtMs) / 1000)).LastOrDefault()
                    : null;
                return new
                {
                    a.From, a.Gate, a.Sector, a.AtMs, a.EntryStartedAtMs,
                    a.EntryGeneration, a.Frame,
                    a.DistanceM, a.ClosingSpeedMps,
                    ReadyAtApproach = a.ReadyAtApproach,
                    Cell = a.Cell, Generation = a.Generation,
                    InputHash = a.InputHash,
                    CurrentBuildProof = current,
                    FirstReadyAt = firstReady,
                    ReadyMarginAtApproachSeconds = margin
                };
            }).ToArray();
            const string buildDefinition = "existing Stats durations; ReadyObservedAtMs is host observation, not reconstructed GPU time; Source UNKNOWN when cache evidence absent";
            // Groups this entry's ready builds by sector, excluding the entry sector, and uses
            // each group's first record; the value is negative when readiness came before world
            // start.
            var firstReadyByNeighbor = readinessHistories.Where(b =>
                b.EntryGeneration == entryGeneration &&
                b.ReadyObservedAtMs >= entryStartedAtMs &&
                b.Sector != entrySector &&
                (b.Outcome == "Ready" || b.Outcome == "Reused"))
                .GroupBy(b => b.Sector).Select(g => new
                {
                    Sector = g.Key,
                    WorldToNeighborReadySeconds = worldAtMs.HasValue
                        ? (double?)((g.First().ReadyObservedAtMs - worldAtMs.Value) / 1000) : null,
                    NeighborReadyDefinition =
                        "first Stats Ready observed; can precede world"
                }).ToArray();
            const string selectionSource = "existing player selection Changed event; automatic preparation/policy selection excluded";
            var inputScope =
                "anchors and worldToNeighborReady describe current Host entry generation; histories, frame/GPU/cache totals and destination-held seconds remain process scope; Ready margin uses records within its approach entry";
            var neighborWarmup =
                new
                {
                    state = neighborWarmupState,
                    ownReadyAtMs = neighborWarmupOwnReadyAtMs,
                    extraSeconds = neighborWarmupExtraSeconds,
                    normalTarget = neighborWarmupNormalTarget,
                    completed = neighborWarmupCompleted,
                    cacheAvailable, stored = storedNeighborCount,
                    total = neighborCount, backgroundHoldSeconds = backgroundHoldMs / 1000
                };
            var diagnosticsSafety = cacheIo;
            var diagnosticsSafetyDefinition = "session totals: hash/read wall excludes queue wait; ReadGateWaitWallMs is worker-before-lock to Session.Gate acquisition for open/hash, reader-lease fork and chunk-read, includes uncontended entry/scheduling overhead; overlapping callers sum, NOT critical-path time; upload wall sums issue-to-observed-copy-receipt, includes frame polling; NOT GPU duration";
            var sources = cacheSources;
            var cold = Environment.GetEnvironmentVariable(
                "U2_SKY_V8_TRIAL_COLD") ?? "NOT RECORDED";
            var coveragePresent = lastCoverage.Available;
            var coverageEpoch = coverageEpochChanged;
            var elapsedMs = elapsed;
            var missingMs = missing;
            long? observedMs = n
                ? lastCoverage.Missing - firstCoverage.Missing
                : null;
            long? stableMs = n ? lastCoverage.Pending : null;
            var coverageMemory = firstCoverage.Recorded;
            const string coverageScope = "existing native queued generator packets; uninstrumented init/warm and cache uploads are not silently measured";
            // missing has a value whenever elapsed does, since both depend on n. Example: elapsed
            // 2000 and missing 500 give 0.25; zero elapsed gives null.
            var ratio = elapsed is { } value && value > 0
                ? (double)missing!.Value / value : (double?)null;
            var summary = new
            {
                TrialSource = trialSource, SourceCommit = sourceCommit,
                Contract = contract, Schema = schema, MaxLodLevel = max,
                MonotonicClock = monotonicClock,
                FirstSkyDefinition = firstSkyDefinition,
                LoadingScope = loadingScope,
                entryGeneration = write,
                entryStartedAtMs = beginning,
                toFirstSkyOfCurrentEntry = toFirstSky,
                displayedToFirstSkyOfCurrentEntrySeconds = displayedToFirstSky,
                currentNativeSector,
                loading = inLoading, flight = inFlight,
                phaseBoundaryFrames = phaseMistakes,
                worldStartAtMs = worldStart,
                nearbySectorTimelines = nearbyTimelines,
                gateTimelines,
                builds = readinessHistories,
                nearCrossingThresholdMeters = nearThreshold,
                nearCrossingThresholdSource = thresholdSource,
                approaches = approachHistory,
                buildDefinition,
                firstReadyByNeighbor,
                selectionSource,
                inputScope,
                neighborWarmup,
                diagnosticsSafety,
                diagnosticsSafetySource = diagnosticsSafetyDefinition,
                cacheSources = sources,
                cold,
                highDistance = new
                {
                    present = coveragePresent,
                    separateEpoch = coverageEpoch,
                    elapsedMs,
                    missingMs,
                    observedMs,
                    stableMs,
                    ratio,
                    memory = coverageMemory, scope = coverageScope
                }
            };
            // Writes to a temporary file first so the target is swapped whole: Replace when it
            // already exists, Move on the first write.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(summary, Formatting.Indented));
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
                return;
            }

            File.Move(temp, path);
        }
        /// <summary>
        /// Reads digits and '-' after the key. Example: "sector=12 x" gives 12, while "sector=1-2"
        /// fails parsing and gives -1, as does a missing key.
        /// </summary>
        private static int Number(string text, string key)
        {
            var index = text.IndexOf(key, StringComparison.Ordinal);
            if (index < 0)
            {
                return -1;
            }

            index += key.Length;
            var end = index;
            while (end < text.Length &&
                   (char.IsDigit(text[end]) || text[end] == '-'))
            {
                end++;
            }

            return int.TryParse(text[index..end], out var value) ? value : -1;
        }

        /// <summary>
        /// Example: three frames totalling 50 ms give MeanFps 60; Over33 counts frames longer than
        /// 33 ms.
        /// </summary>
        private sealed class FrameStats
        {
            public long Frames, Over33;
            public double TotalMs, MaxMs;
            public double? MeanFps => TotalMs > 0 ? Frames * 1000 / TotalMs : null;
            public void Add(double ms)
            {
                Frames++;
                TotalMs += ms;
                MaxMs = Math.Max(MaxMs, ms);
                if (ms > 33)
                {
                    Over33++;
                }
            }
        }

        private sealed class Neighbor
        {
            public int Sector, SelectedFrame, EntryGeneration;
            public double SelectedAtMs;
            public double? ReadySeconds, ReadyAtMs;
        }

        private sealed class Jump
        {
            public int Sector, Frame, EntryGeneration;
            public double AtMs;
            public string? ImmediatelyShown;
            public double? NewSkySeconds, NeighborReadyToPassSeconds;
        }

        private sealed class Build
        {
            public int Sector, Cell, Generation, Epoch, EntryGeneration;
            public string Outcome, Source, InputHash;
            public double CellWaitSec, EngineWaitSec, BuildSec,
                ReadyObservedAtMs;
        }

        private sealed class Approach
        {
            public int From, Sector, Cell, Generation, Epoch, Frame;
            public int EntryGeneration;
            public uint Gate;
            public string InputHash;
            public double AtMs, EntryStartedAtMs, DistanceM, ClosingSpeedMps;
            public bool? ReadyAtApproach;
        }
    }
}
