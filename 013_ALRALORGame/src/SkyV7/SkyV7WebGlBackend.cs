/*
 * Adapts the sky build backend interfaces to a browser WebGL bridge reached through "__Internal"
 * extern functions, and turns the bridge's integer return codes into engine states, job states and
 * failure text. Every bridge call sits behind a check that comes down to Supported, which is the
 * constant false here. Those calls are therefore skipped, and each method returns its fallback
 * instead (-1, 0, false, "", "[]" or a default tally). Static helpers read development flags from
 * a browser query string, step through gate destinations and build cache-region JSON without using
 * the bridge. Start, step and status codes are stored per job or engine key so the failure-reason
 * methods can report the last code seen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime.CompilerServices;
using ALRALOR.Network.Personal;
using ALRALOR.Shared.Sky.V7;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>The compiled browser Sky renderer.  Development builds may request the diagnostic page;
    /// release output cannot bind a destination, warmup policy, stars, or cells from a browser.</summary>
    public sealed class SkyV7WebGlBackend : ISkyBuildBackend, ISkyInitialEntryBurstBackend,
        ISkyBuildFailureDiagnostics,
        ISkyEntryProgramBackend,
        ISkyNeighbourBackend, ISkyNeighbourEntryBurstBackend, ISkyResidentBuildBackend
    {
        readonly bool enabled;
        /// <summary>
        /// Takes effect only through InitialEntryBurstEnabled, which also requires Supported.
        /// </summary>
        readonly bool burstEnabled;
        /// <summary>
        /// Set only by CreateNotAdmitted; it makes both failure-reason methods return
        /// "launch-guard-not-admitted" before any other check.
        /// </summary>
        readonly bool launchGuardRefused;
        /// <summary>
        /// Gates the covered entry-burst calls and the lookup of neighbour failure text.
        /// </summary>
        readonly bool neighbourMode;
        readonly bool demoCacheEnabled;
        /// <summary>
        /// Because this is false, IsRequested returns false whatever its arguments are.
        /// </summary>
        const bool DemoBuild = false;
        /// <summary>
        /// Holds the last step state seen for each job, written by RememberStep, read by
        /// JobFailureReason and removed only by FinishJob.
        /// </summary>
        readonly Dictionary<int, BridgeCode> stepCodes = new Dictionary<int, BridgeCode>();
        /// <summary>
        /// Holds the last status code for each engine key, written by RememberStatus and removed by
        /// CloseEngine.
        /// </summary>
        readonly Dictionary<string, BridgeCode> statusCodes = new Dictionary<string, BridgeCode>();
        /// <summary>
        /// Written only for non-positive start results; the default value has Known false, which
        /// JobFailureReason reports as "code=none".
        /// </summary>
        BridgeCode lastStart;
        readonly double destinationCycleSeconds;
        /// <summary>
        /// Passed into the cache descriptor that OpenEngine injects into the engine options.
        /// </summary>
        readonly string compareTag = "current";
        /// <summary>
        /// Set only when AllocateCells succeeds, so OpenEngine sees 0 and the default format if it
        /// runs before a successful allocation.
        /// </summary>
        int cellSize;
        bool cellsAllocated;
        SkyCellFormat cellFormat;
        /// <summary>
        /// Frame number for which a covered restore was granted; -1 means no grant.
        /// </summary>
        int coveredRestoreGrantFrame = -1;
        /// <summary>
        /// Passed to the bridge as the starSlots argument of U2SkyV7_PreparePrograms.
        /// </summary>
        const int ProgramPrefetchStarPairs = 4;
        /// <summary>
        /// Caches program keys by parameter object identity; the weak table drops an entry once its
        /// parameter object is collected.
        /// </summary>
        readonly ConditionalWeakTable<SkyV7EngineParams, string> programKeys =
            new ConditionalWeakTable<SkyV7EngineParams, string>();
        /// <summary>
        /// Cell count used for allocation and reported capacity when DemoEntryEnabled is true;
        /// otherwise 2 is used.
        /// </summary>
        internal const int DemoCellCount = 4;
        internal bool DemoCacheEnabled => Supported && demoCacheEnabled;

        /// <summary>
        /// Leaves every flag false and compareTag at "current".
        /// </summary>
        public SkyV7WebGlBackend() { }

        SkyV7WebGlBackend(bool launchGuardRefused) { this.launchGuardRefused = launchGuardRefused; }

        /// <summary>Returns a renderer that performs no WebGL work and reports an explicit launch-refusal reason.</summary>
        public static SkyV7WebGlBackend CreateNotAdmitted() => new SkyV7WebGlBackend(true);

        /// <summary>
        /// A null or empty compareTag falls back to "current", so the descriptor always receives a
        /// non-empty tag.
        /// </summary>
        SkyV7WebGlBackend(bool enabled, bool burstEnabled, double destinationCycleSeconds,
            string compareTag, bool neighbourMode, bool demoCacheEnabled)
        {
            this.enabled = enabled; this.neighbourMode = neighbourMode; this.demoCacheEnabled = demoCacheEnabled;
            this.burstEnabled = burstEnabled;
            this.destinationCycleSeconds = destinationCycleSeconds;
            this.compareTag = string.IsNullOrEmpty(compareTag) ? "current" : compareTag;
        }

        /// <summary>
        /// Returns a default-constructed backend, so Supported-dependent work never runs.
        /// </summary>
        public static SkyV7WebGlBackend CreateForRuntime(bool neighbourMode = false)
        {
            // Production WebGL is structurally non-runnable: browser Sky is diagnostic/tooling only.
            return new SkyV7WebGlBackend();
        }

        internal static bool RuntimeRequested() => false;

        /// <summary>Browser requests are irrelevant to release behaviour and ignored when the build constant is false.</summary>
        public static bool IsRequested(bool developmentBuild, string environmentValue, string browserQuery)
            => DemoBuild && developmentBuild;

        /// <summary>Returns true only for the development page validation flag value 1.</summary>
        public static bool IsCacheRequested(string browserQuery)
        {
            // For example, "?a=2&U2_SKY_V7_CACHE=1" returns true, while "U2_SKY_V7_CACHE=true"
            // returns false.
            return HasQueryFlag(browserQuery, "U2_SKY_V7_CACHE", "1");
        }

        /// <summary>Builds the JavaScript trust scope and one released input hash per admitted cell candidate.</summary>
        public static string CacheRegionJson(SectorTopology topology, int selected,
            Func<int, string> inputHash)
        {
            if (topology == null) throw new ArgumentNullException(nameof(topology));
            // Builds {"current":S,"next":N,"neighbors":[...],"inputs":{...}}, where N is the
            // selected sector only when the topology lists it as a neighbour, otherwise 0.
            var result = new StringBuilder(512)
                .Append("{\"current\":").Append(topology.Sector)
                .Append(",\"next\":").Append(topology.HasNeighbor(selected) ? selected : 0)
                .Append(",\"neighbors\":[");
            // One flag places commas for both the neighbours array and the inputs object, so it is
            // reset before the inputs are written.
            bool first = true;
            // A null or empty hash skips that sector, so a sector without a released hash adds no
            // key to the inputs object.
            void AddInput(int sector)
            {
                string hash = inputHash(sector);
                if (string.IsNullOrEmpty(hash)) return;
                if (hash.Length != 64)
                    throw new ArgumentException("Sky input hash must be SHA-256", nameof(inputHash));
                // The pattern reads as below '0', or between '9' and 'a', or above 'f'. As a
                // result, uppercase 'A' through 'F' and any other non-lowercase-hex character
                // throw.
                foreach (char c in hash)
                    if (c is < '0' or > '9' and < 'a' or > 'f')
                        throw new ArgumentException("Sky input hash must be hexadecimal", nameof(inputHash));
                if (!first) result.Append(',');
                first = false;
                // Each entry maps the hash to its sector, giving "<64 hex chars>":5 for sector 5.
                result.Append('"').Append(hash).Append("\":").Append(sector);
            }
            // Neighbours are written in the topology's GatesByDistance order.
            foreach (var gate in topology.GatesByDistance)
            {
                if (!first) result.Append(',');
                first = false;
                // The "R" format with the invariant culture keeps a '.' decimal separator in every
                // locale and writes a value that parses back to the same double.
                result.Append("{\"sector\":").Append(gate.DestinationSector)
                    .Append(",\"distance\":").Append(gate.Distance.ToString("R", CultureInfo.InvariantCulture)).Append('}');
            }
            result.Append("],\"inputs\":{");
            first = true;
            // The current sector's hash is written first, then one hash per gate destination in
            // the same order as the neighbours array.
            AddInput(topology.Sector);
            foreach (var gate in topology.GatesByDistance) AddInput(gate.DestinationSector);
            return result.Append("}}").ToString();
        }

        internal void SetCacheRegion(SectorTopology topology, int selected, bool covered,
            Func<int, string> inputHash)
        {
            // DemoCacheEnabled requires Supported, so this returns before building any JSON.
            if (!DemoCacheEnabled) return;
            Native.U2SkyV7_CacheRegion(CacheRegionJson(topology, selected, inputHash), covered ? 1 : 0);
        }
        internal void ObserveCoveredCache(int frame, bool closing, bool opaque = false,
            bool admitCapture = false)
        {
            // Forwards booleans to the bridge as 1 or 0, and only after cells are allocated.
            if (DemoCacheEnabled && cellsAllocated)
                Native.U2SkyV7_ObserveCoveredCache(frame, closing ? 1 : 0, opaque ? 1 : 0, admitCapture ? 1 : 0);
        }
        internal float[] ReadPreparedCatalog(string inputHash)
        {
            if (!DemoCacheEnabled || !cellsAllocated) return null;
            // The length must be a non-negative multiple of 8 floats. A result of 24 is accepted,
            // while 20 or -1 gives null.
            int length = Native.U2SkyV7_CatalogLength(inputHash);
            if (length < 0 || length % 8 != 0) return null;
            // Returns an empty array rather than null, so a caller can tell an empty catalog from
            // a failed read.
            if (length == 0) return Array.Empty<float>();
            var destination = new float[length];
            // A short copy is treated as failure: if 24 floats are expected and 16 are copied, the
            // result is null.
            return Native.U2SkyV7_CopyCatalog(inputHash, destination, length) == length
                ? destination : null;
        }

        /// <summary>
        /// Matches exact name=value pairs after a leading '?' is removed.
        /// </summary>
        static bool HasQueryFlag(string browserQuery, string name, string value)
        {
            if (string.IsNullOrEmpty(browserQuery)) return false;
            foreach (string pair in browserQuery.TrimStart('?').Split('&'))
            {
                // A pair containing a second '=' splits into three parts and never matches.
                string[] parts = pair.Split('=');
                if (parts.Length == 2 && parts[0] == name && parts[1] == value) return true;
            }
            return false;
        }

        /// <summary>Extracts a finite positive development destination cycle from the browser query.</summary>
        public static bool TryGetDestinationCycleSeconds(string browserQuery, out double seconds, bool developmentBuild = true)
        {
            seconds = 0d;
            // Outside development builds, or with no query, no cycle is read and seconds stays 0.
            if (!developmentBuild || string.IsNullOrEmpty(browserQuery)) return false;
            foreach (string pair in browserQuery.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split('=');
                // Only the first skyDestCycle pair counts, because both of the paths below return.
                if (parts.Length != 2 || parts[0] != "skyDestCycle") continue;
                // The NaN and infinity checks are needed because the invariant culture parses
                // "NaN" and "Infinity", and NaN passes a "<= 0" test. For example,
                // "skyDestCycle=2.5" yields 2.5, while "skyDestCycle=0" or "skyDestCycle=NaN"
                // returns false.
                if (!double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double cycle)
                    || cycle <= 0d || double.IsNaN(cycle) || double.IsInfinity(cycle)) return false;
                seconds = cycle;
                return true;
            }
            return false;
        }

        /// <summary>Returns the next destination in the active sector's nearest-first trusted gate ring.</summary>
        public static int NextDevelopmentDestination(SectorTopology topology, int current)
        {
            // With gates [3, 8, 12], current 8 gives 12, current 12 wraps to 3, and an unlisted
            // current such as 0 gives the first gate, 3. A null topology or an empty ring gives 0.
            if (topology == null || topology.GatesByDistance.Count == 0) return 0;
            for (int index = 0; index < topology.GatesByDistance.Count; index++)
                if (topology.GatesByDistance[index].DestinationSector == current)
                    return topology.GatesByDistance[(index + 1) % topology.GatesByDistance.Count].DestinationSector;
            return topology.GatesByDistance[0].DestinationSector;
        }

        /// <summary>Optional seconds between browser-discovered destination gates.</summary>
        public double DevelopmentDestinationCycleSeconds => destinationCycleSeconds;

        /// <summary>True only after the enabled backend has opened its WebGL pipeline.</summary>
        public bool Supported => false;

        /// <summary>
        /// Reports no context loss when the bridge is unsupported.
        /// </summary>
        public bool ContextLost => Supported && Native.U2SkyV7_ContextLost() == 1;
        /// <summary>
        /// Reports neighbour work as retired when unsupported, so callers never wait on bridge work
        /// that cannot run.
        /// </summary>
        public bool NeighbourWorkRetired => !Supported || Native.U2SkyV7_NeighbourRetired() == 1;
        public bool NeighbourResourcesLost => Supported && Native.U2SkyV7_NeighbourLost() == 1;
        /// <summary>
        /// Returns 0 confirmed packets when unsupported.
        /// </summary>
        public int ConfirmedPackets(int job)
            => Supported ? Native.U2SkyV7_NeighbourConfirmed(job) : 0;

        /// <summary>Browser V7 authors only its admitted first-entry transition.</summary>
        public bool RestrictProgramWorkToInitialEntry => true;
        public bool RestrictProgramWork => true;

        /// <summary>
        /// Requires Supported as well as the burst flag read at construction.
        /// </summary>
        public bool InitialEntryBurstEnabled => Supported && burstEnabled;

        /// <summary>
        /// Burst is on by default; only a development query containing the exact pair skyBurst=off
        /// turns it off.
        /// </summary>
        public static bool IsBurstEnabled(string browserQuery, bool developmentBuild = true)
        {
            if (!developmentBuild || string.IsNullOrEmpty(browserQuery)) return true;
            foreach (string pair in browserQuery.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split('=');
                if (parts.Length == 2 && parts[0] == "skyBurst" && parts[1] == "off") return false;
            }
            return true;
        }

        /// <summary>
        /// Programs may be prepared only from the main menu while idle or connected, and never
        /// while blocked.
        /// </summary>
        public static bool CanPreparePrograms(GameLaunchState state,
            bool mainMenuLoaded, bool blocked)
            => !blocked && mainMenuLoaded && (state == GameLaunchState.Idle
                || state == GameLaunchState.Connected);
        /// <summary>
        /// The "is ... or ..." pattern binds before "&amp;&amp;", so the state must be
        /// StartingPersonal or ConnectingPublic and every other condition must also hold.
        /// </summary>
        public static bool CanRetainPrograms(GameLaunchState state, bool mainMenuLoaded,
            bool blocked, bool hasLease, bool sameOwner, bool cellsAllocated)
            => state is GameLaunchState.StartingPersonal or GameLaunchState.ConnectingPublic && mainMenuLoaded && !blocked
                && hasLease && sameOwner && !cellsAllocated;

        /// <summary>
        /// Allows 12 ms per frame in the MainMenu and Loading scenes and 4 ms in any other scene.
        /// </summary>
        public static double FrameGpuBudgetMs(string activeScene)
            => activeScene == "MainMenu" || activeScene == "Loading" ? 12 : 4;

        public static bool CanApplyFrameBudget(bool hasProfile, bool supported,
            bool activeOwner, bool ownsClock)
            => hasProfile && supported && activeOwner && ownsClock;

        /// <summary>Compiles the first bounded batch, bridges once, then bounds real draws per rendered frame.</summary>
        public int PreparePrograms(int frameId, double gpuBudgetMs)
            => Supported ? Native.U2SkyV7_PreparePrograms(frameId, gpuBudgetMs, ProgramPrefetchStarPairs) : -1;

        /// <summary>Resets the browser-side program-draw clock for one rendered frame.</summary>
        public void BeginFrame(int frameId, double gpuBudgetMs)
        {
            if (Supported) Native.U2SkyV7_BeginFrame(frameId, gpuBudgetMs);
        }

        /// <summary>Native burst deliberately burns through frame boundaries until every packet is authored.</summary>
        public void BeginInitialEntryFrame(int frameId)
        {
            // Burst mode takes precedence. The plain entry frame is used only when burst is off
            // but the bridge is supported.
            if (InitialEntryBurstEnabled) Native.U2SkyV7_BeginBurstFrame(frameId);
            else if (Supported) Native.U2SkyV7_BeginEntryFrame(frameId);
        }
        /// <summary>
        /// A grant recorded for frame 10 is honoured by BeginCoveredEntryBurst only at frame 10,
        /// and a refusal clears it to -1.
        /// </summary>
        internal void SetCoveredRestoreGrant(int frameId, bool granted)
            => coveredRestoreGrantFrame = granted ? frameId : -1;
        /// <summary>
        /// Returns true only if neighbour mode, bridge support and the work's CoveredEntryBurst
        /// flag all hold and the bridge answers 1.
        /// </summary>
        public bool BeginCoveredEntryBurst(int frameId, SkyNeighbourWork work)
            => neighbourMode && Supported && work.CoveredEntryBurst && Native.U2SkyV7_BeginNeighbourEntryBurst(
                frameId, work.Sky.EngineKey, work.Cell, work.Generation,
                coveredRestoreGrantFrame == frameId ? 1 : 0) == 1;
        public void EndCoveredEntryBurst(int frameId)
        {
            if (neighbourMode && Supported) Native.U2SkyV7_EndNeighbourEntryBurst(frameId);
        }

        /// <summary>EngineActivation sanctions an early open only for a bitwise-identical recipe already drawn.</summary>
        public bool CanOpenEngineInFlight(SkyV7EngineParams parameters)
            => Supported && Native.U2SkyV7_IsProgramDrawn(ProgramKey(parameters)) == 1;
        public string ProgramKey(SkyV7EngineParams parameters)
        {
            // Returns an empty key when unsupported, so nothing is cached.
            if (!Supported) return "";
            if (programKeys.TryGetValue(parameters, out string key)) return key;
            // An empty or null bridge result is not cached, so the next call for the same
            // parameters asks the bridge again.
            key = Native.U2SkyV7_ProgramKey(parameters.RecipeJson, parameters.OptionsJson) ?? "";
            if (key.Length != 0) programKeys.Add(parameters, key);
            return key;
        }

        /// <summary>Lets the browser compiler yield exactly while a usable home starfield persists.</summary>
        public void SetProgramEntryPhase(bool warming, bool stopped)
        {
            // Sends phase 1 only while warming and not stopped; every other combination sends 0.
            if (Supported) Native.U2SkyV7_SetEntryPhase(warming && !stopped ? 1 : 0);
        }

        internal bool DemoEntryEnabled => false;

        /// <summary>
        /// Before a successful allocation, reports the planned count (4 with demo entry, otherwise
        /// 2) instead of asking the bridge.
        /// </summary>
        public int ResidentCellCapacity => !cellsAllocated || !Supported
            ? (DemoEntryEnabled ? DemoCellCount : 2)
            : Native.U2SkyV7_CellCapacity();

        /// <summary>
        /// Any cell counts as replaceable until cells are allocated.
        /// </summary>
        public bool CanReplaceCell(int cell)
            => !cellsAllocated || Native.U2SkyV7_CanReplaceCell(cell) == 1;

        public bool AllocateCells(int size, SkyCellFormat format)
        {
            // The flag is true only if the bridge is supported and reports success with 1; a
            // failed call leaves the earlier size and format in place.
            cellsAllocated = Supported && Native.U2SkyV7_Allocate(size, (int)format,
                DemoEntryEnabled ? DemoCellCount : 2) == 1;
            if (cellsAllocated) { cellSize = size; cellFormat = format; }
            return cellsAllocated;
        }
        public bool RestoreAfterContextLoss() => Supported && Native.U2SkyV7_Restore() == 1;
        public void ReleaseCells()
        {
            // The flag is cleared even when unsupported, so capacity and replacement checks fall
            // back to their unallocated answers.
            if (Supported) Native.U2SkyV7_Release();
            cellsAllocated = false;
        }

        /// <summary>Exposes cell size and format; every other encoder, kernel, and look parameter is fixed client policy.</summary>
        public void OpenEngine(string engineKey, string lookKey, SkyV7EngineParams engineParams)
        {
            if (!Supported) return;
            // The null check runs only after the Supported check, so an unsupported backend
            // ignores null parameters.
            if (engineParams == null) throw new ArgumentNullException(nameof(engineParams));
            // Merges the engine key, input hash, recipe, look, cell size and format, build
            // identity and compare tag into the options JSON before opening the engine.
            string options = SkyV7WebGlCacheDescriptor.Inject(engineParams.OptionsJson, engineKey,
                engineParams.InputHash, engineParams.RecipeJson, lookKey, cellSize, cellFormat,
                BuildGuid, BuildVersion, compareTag);
            Native.U2SkyV7_Open(engineKey, lookKey, engineParams.RecipeJson, options);
        }

        static string BuildGuid => UnityEngine.Application.buildGUID;
        static string BuildVersion => UnityEngine.Application.version;

        /// <summary>Keeps cached and compiling cells explicitly nonterminal until a complete program activates.</summary>
        public SkyEngineStatus EngineStatus(string engineKey)
        {
            // When unsupported, status -1 is recorded as not bridged and maps to Compiling.
            bool bridged = Supported;
            return RememberStatus(engineKey, bridged ? Native.U2SkyV7_Status(engineKey) : -1, bridged);
        }
        /// <summary>
        /// Maps 1 to Failed and 0 to Ready, and treats every other code, including -1, as
        /// Compiling. A null key is mapped but not recorded.
        /// </summary>
        internal SkyEngineStatus RememberStatus(string engineKey, int status, bool bridged)
        {
            if (engineKey != null) statusCodes[engineKey] = new BridgeCode(status, bridged);
            return status switch
            {
                1 => SkyEngineStatus.Failed,
                0 => SkyEngineStatus.Ready,
                _ => SkyEngineStatus.Compiling,
            };
        }

        public void WarmEngine(string engineKey, int size, int tile)
        {
            if (Supported) Native.U2SkyV7_Warm(engineKey, size, tile);
        }

        public void TouchCell(string engineKey, int cell)
        {
            if (Supported) Native.U2SkyV7_Touch(engineKey, cell);
        }

        public int PrewarmStep(string engineKey, int cell)
            => Supported ? Native.U2SkyV7_Prewarm(engineKey, cell) : -1;

        public void CloseEngine(string engineKey)
        {
            // The stored status is removed even when the bridge is not called, so a later
            // EngineFailureReason reports "code=none".
            if (engineKey != null) statusCodes.Remove(engineKey);
            if (Supported) Native.U2SkyV7_Close(engineKey);
        }

        public int StartJob(string engineKey, int cell, int generation,
            double budgetMs, double splitAt)
        {
            bool bridged = Supported;
            // When unsupported, the job is -1.
            int job = bridged ? Native.U2SkyV7_Start(engineKey, cell, generation,
                budgetMs, splitAt) : -1;
            return RememberStart(job, bridged);
        }
        internal int RememberStart(int job, bool bridged)
        {
            // Only non-positive results are kept, because a positive job number is treated as a
            // successful start.
            if (job <= 0) lastStart = new BridgeCode(job, bridged);
            return job;
        }

        public SkyJobState StepJob(int job)
        {
            bool bridged = Supported;
            // When unsupported, state -1 is recorded and maps to Failed.
            int state = bridged ? Native.U2SkyV7_Step(job) : -1;
            return RememberStep(job, state, bridged);
        }
        internal SkyJobState RememberStep(int job, int state, bool bridged)
        {
            // Overwrites the job's previous state, so only the latest step code is reported.
            stepCodes[job] = new BridgeCode(state, bridged);
            // States 1 and 2 both count as Ready, 0 as Running, and any other value as Failed.
            return state switch
            {
                2 => SkyJobState.Ready,
                1 => SkyJobState.Ready,
                0 => SkyJobState.Running,
                _ => SkyJobState.Failed,
            };
        }

        public double JobProgress(int job)
        {
            // Reports -1.0 when unsupported.
            return Supported ? Native.U2SkyV7_Progress(job) : -1.0;
        }

        public void CancelJob(int job)
        {
            if (Supported) Native.U2SkyV7_Cancel(job);
        }

        public void FinishJob(int job)
        {
            // The stored step state is dropped before the bridge is told, so a later failure query
            // for this job reports "state=none".
            stepCodes.Remove(job);
            if (Supported) Native.U2SkyV7_Finish(job);
        }

        public string JobFailureReason(int job)
        {
            // Checks run in a fixed order: the launch guard, then bridge neighbour failure text,
            // then the recorded start or step code.
            if (launchGuardRefused) return "launch-guard-not-admitted";
            if (neighbourMode && Supported && job > 0)
            {
                string neighbour = Native.U2SkyV7_NeighbourFailure("", job);
                if (neighbour != null && neighbour.Length > 0) return neighbour;
            }
            // Non-positive job numbers come from failed starts. When unsupported, lastStart holds
            // -1, which yields "webgl-bridge unsupported start code=-1".
            if (job <= 0)
            {
                return lastStart.Known ? BridgePrefix(lastStart)
                    + (lastStart.Bridged ? "start refused code=" : "start code=") + lastStart.Code
                    : "webgl-bridge start code=none job=" + job;
            }
            // A recorded state of -1 from an unsupported bridge reads "webgl-bridge unsupported
            // step state=-1".
            return stepCodes.TryGetValue(job, out var code)
                ? BridgePrefix(code) + "step state=" + code.Code
                : "webgl-bridge step state=none job=" + job;
        }

        public string EngineFailureReason(string engineKey)
        {
            if (launchGuardRefused) return "launch-guard-not-admitted";
            if (neighbourMode && Supported && engineKey != null)
            {
                string neighbour = Native.U2SkyV7_NeighbourFailure(engineKey, 0);
                if (neighbour != null && neighbour.Length > 0) return neighbour;
            }
            // The bridge's neighbour text wins when it is non-empty; otherwise the last recorded
            // status code is reported.
            return engineKey != null && statusCodes.TryGetValue(engineKey, out var code)
                ? BridgePrefix(code) + "status code=" + code.Code
                : "webgl-bridge status code=none engine=" + engineKey;
        }

        /// <summary>
        /// Marks codes recorded while the bridge was unsupported, so a failure text shows whether
        /// the bridge was actually asked.
        /// </summary>
        static string BridgePrefix(BridgeCode code)
            => code.Bridged ? "webgl-bridge " : "webgl-bridge unsupported ";

        public void GenerateMips(int cell)
        {
            if (Supported) Native.U2SkyV7_Mips(cell);
        }

        /// <summary>
        /// Field 0 of the tally is read as an int and field 1 as a long; an unsupported bridge
        /// returns the default tally.
        /// </summary>
        public SkyResourceTally Tally(SkyResourceKind kind)
            => Supported
                ? new SkyResourceTally((int)Native.U2SkyV7_Tally((int)kind, 0),
                    (long)Native.U2SkyV7_Tally((int)kind, 1))
                : default;

        /// <summary>
        /// Returns an empty JSON array when unsupported.
        /// </summary>
        public string ResourceInventoryJson()
            => Supported ? Native.U2SkyV7_Inventory() : "[]";

        /// <summary>
        /// Pairs a bridge return code with whether the bridge was actually called. Known separates
        /// a recorded code from the default value.
        /// </summary>
        readonly struct BridgeCode
        {
            public BridgeCode(int code, bool bridged) { Code = code; Bridged = bridged; Known = true; }
            public int Code { get; }
            public bool Bridged { get; }
            public bool Known { get; }
        }

        /// <summary>
        /// "__Internal" binds each extern to a JavaScript function linked into the Unity WebGL
        /// build; none of them runs unless a guard passes.
        /// </summary>
        static class Native
        {
            [DllImport("__Internal")] internal static extern int U2SkyV7_NeighbourMode();
            [DllImport("__Internal")] internal static extern int U2SkyV7_NeighbourConfirmed(int job);
            [DllImport("__Internal")] internal static extern int U2SkyV7_NeighbourRetired();
            [DllImport("__Internal")] internal static extern int U2SkyV7_BeginNeighbourEntryBurst(
                int frameId, string engineKey, int cell, int generation, int restoreGranted);
            [DllImport("__Internal")] internal static extern void U2SkyV7_EndNeighbourEntryBurst(int frameId);
            [DllImport("__Internal")] internal static extern void U2SkyV7_ObserveCoveredCache(
                int frameId, int closing, int opaque, int admitCapture);
            [DllImport("__Internal")] internal static extern int U2SkyV7_NeighbourLost();
            [DllImport("__Internal")] internal static extern string U2SkyV7_NeighbourFailure(string key, int job);
            [DllImport("__Internal")] internal static extern int U2SkyV7_PreparePrograms(
                int frameId, double gpuBudgetMs, int starSlots);
            [DllImport("__Internal")] internal static extern void U2SkyV7_BeginFrame(int frameId, double gpuBudgetMs);
            [DllImport("__Internal")] internal static extern void U2SkyV7_BeginBurstFrame(int frameId);
            [DllImport("__Internal")] internal static extern void U2SkyV7_BeginEntryFrame(int frameId);
            [DllImport("__Internal")] internal static extern int U2SkyV7_IsProgramDrawn(string key);
            [DllImport("__Internal")] internal static extern string U2SkyV7_ProgramKey(string recipe, string options);
            [DllImport("__Internal")] internal static extern void U2SkyV7_SetEntryPhase(int phase);
            [DllImport("__Internal")] internal static extern string U2SkyV7_Query();
            [DllImport("__Internal")] internal static extern void U2SkyV7_CompareMode(int mode);
            [DllImport("__Internal")] internal static extern void U2SkyV7_CacheEnabled(int enabled);
            [DllImport("__Internal")] internal static extern int U2SkyV7_Allocate(int size, int format, int cellCount);
            [DllImport("__Internal")] internal static extern int U2SkyV7_CellCapacity();
            [DllImport("__Internal")] internal static extern int U2SkyV7_CanReplaceCell(int cell);
            [DllImport("__Internal")] internal static extern int U2SkyV7_ContextLost();
            [DllImport("__Internal")] internal static extern int U2SkyV7_Restore();
            [DllImport("__Internal")] internal static extern void U2SkyV7_Release();

            [DllImport("__Internal")]
            internal static extern void U2SkyV7_Open(string key, string look,
                string recipe, string opts);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Status(string key);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Warm(string key, int size, int tile);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Touch(string key, int cell);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Prewarm(string key, int cell);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Close(string key);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Start(string key, int cell,
                int generation, double budget, double split);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Step(int job);

            [DllImport("__Internal")]
            internal static extern double U2SkyV7_Progress(int job);

            [DllImport("__Internal")]
            internal static extern void U2SkyV7_Cancel(int job);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Finish(int job);

            [DllImport("__Internal")]
            internal static extern int U2SkyV7_Mips(int cell);
            [DllImport("__Internal")] internal static extern int U2SkyV7_CatalogLength(string inputHash);
            [DllImport("__Internal")] internal static extern int U2SkyV7_CopyCatalog(string inputHash,
                [Out] float[] destination, int capacity);
            [DllImport("__Internal")] internal static extern void U2SkyV7_CacheRegion(string regionJson, int covered);
            [DllImport("__Internal")]
            internal static extern double U2SkyV7_Tally(int kind, int field);
            [DllImport("__Internal")] internal static extern string U2SkyV7_Inventory();
        }
    }
}
