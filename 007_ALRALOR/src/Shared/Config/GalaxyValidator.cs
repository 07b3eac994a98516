/*
 * Checks a galaxy manifest against its loaded sector files and collects every problem into one
 * ValidationResult instead of stopping at the first. Both public entry points call the private
 * Validate. It first builds tables keyed by sector id (ids, enabled flags, jump points), and every
 * later pass reads them. The load path then checks gate pairs, active destinations and twin-gate
 * angles, then reachability over active gates. The declared-topology path adds all-gates
 * connectivity and reachability checks, and runs the numeric checks only once everything else has
 * passed. Errors reject the galaxy; warnings never change IsValid.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALRALOR.Shared.Config
{
    /// <summary>
    /// Galaxy-topology validation (docs/features/multi-sector/contract.md §4) — a pure function
    /// over an already-loaded <see cref="GalaxyConfig"/> and the per-sector
    /// <see cref="LocationConfig"/> list aligned with <c>manifest.sectors</c> (index-parallel; a
    /// null element means that file failed to load upstream). A non-empty
    /// <see cref="ValidationResult.Errors"/> means the galaxy is rejected as a whole.
    /// <para>
    /// The default <see cref="Validate"/> checks the load invariants;
    /// <see cref="ValidateDeclaredTopology"/> adds a mandatory gate-pair twin check and
    /// connectivity invariants for declared galaxies.
    /// </para>
    /// </summary>
    public static class GalaxyValidator
    {
        /// <summary>contract.md §8: ≤1000 sectors in a region (ADR-0034).</summary>
        public const int MaxSectors = 1000;

        /// <summary>
        /// Maximum tolerated deviation of Δ = θ_dst + 180° − θ_src from zero, in degrees.
        /// </summary>
        private const float GatePairAngleToleranceDeg = 0.01f;

        /// <summary>
        /// The load entry point. <paramref name="loaded"/> is index-parallel to
        /// <c>manifest.Sectors</c>.
        /// </summary>
        public static ValidationResult Validate(
            GalaxyConfig manifest,
            IReadOnlyList<LocationConfig> loaded)
            => Validate(manifest, loaded, declaredTopology: false, checkNumbers: true);

        /// <summary>
        /// Everything <see cref="Validate"/> checks PLUS mandatory mutual gate pairs, whole-region
        /// connectivity and reachability of every sector from the start sector. With
        /// <paramref name="checkNumbers"/> it also applies the §8 sector budget and, once the
        /// topology is valid, the load-path checks including the ADR-0054 back-to-back invariant
        /// Δ = θ_dst + 180° − θ_src ≡ 0 (mod 360°) for every mutual gate pair.
        /// </summary>
        public static ValidationResult ValidateDeclaredTopology(
            GalaxyConfig manifest,
            IReadOnlyList<LocationConfig> loaded,
            bool checkNumbers = false)
            => Validate(manifest, loaded, declaredTopology: true, checkNumbers: checkNumbers);

        /// <summary>
        /// Shared body of both entry points. Only a null manifest or a null sectors array stops it
        /// early. Every other problem is recorded and checking goes on, so one call reports as many
        /// independent faults as it can.
        /// </summary>
        private static ValidationResult Validate(
            GalaxyConfig manifest,
            IReadOnlyList<LocationConfig> loaded,
            bool declaredTopology,
            bool checkNumbers)
        {
            // Starts valid; only Fail turns it invalid, and nothing turns it back.
            var result = new ValidationResult { IsValid = true };
            if (manifest == null)
            {
                Fail(result, "Galaxy manifest is null.");
                return result;
            }
            var entries = manifest.Sectors;
            if (entries == null)
            {
                Fail(result, "Galaxy manifest 'sectors' is null.");
                return result;
            }
            if (loaded == null)
            {
                Fail(result, "Loaded sector configs list is null.");
                // Recording the error and substituting an empty list lets the passes below run
                // unchanged. Every index then reads as null, so each entry also reports a missing
                // config.
                loaded = Array.Empty<LocationConfig>();
            }
            else if (loaded.Count != entries.Length)
            {
                Fail(result,
                    $"Loaded sector configs count ({loaded.Count}) does not match manifest " +
                    $"sectors count ({entries.Length}) — the two must be aligned by index.");
            }

            RequireNativeLocale(manifest.NativeLocale, manifest.NameByLocale,
                "manifest.nativeLocale", result);

            // contract.md §8: "≤1000 sectors per region (config-validated)". The sector count is
            // declared in the manifest, so a manifest that declares more is rejected.
            if (checkNumbers && entries.Length > MaxSectors)
                Fail(result,
                    $"manifest declares {entries.Length} sectors — exceeds the budget of " +
                    $"{MaxSectors} (ADR-0034).");

            // Pass 1 — manifest header; lookup tables for every pass after it.
            var manifestIds = new HashSet<int>();
            // Duplicate ids keep the first entry's enabled flag and jump points (see the
            // ContainsKey guards), so later passes see one consistent record per id.
            var enabledById = new Dictionary<int, bool>();
            var jumpPointsById = new Dictionary<int, JumpPointData[]>();
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                if (entry == null)
                {
                    Fail(result, $"manifest.sectors[{i}] is null.");
                    continue;
                }
                RequireNativeLocale(entry.NativeLocale, entry.NameByLocale,
                    $"manifest.sectors[{i}].nativeLocale", result);
                if (!manifestIds.Add(entry.SectorId))
                    Fail(result, $"duplicate manifest sectorId={entry.SectorId} — sector ids " +
                                 $"must be unique.");
                if (!enabledById.ContainsKey(entry.SectorId))
                    enabledById[entry.SectorId] = entry.Enabled;

                // Index-parallel lookup. With 3 manifest entries and 2 loaded configs, entry 2
                // gets null and fails here.
                var loadedConfig = i < loaded.Count ? loaded[i] : null;
                var loadedSector = loadedConfig?.Sector;
                if (loadedSector == null)
                {
                    Fail(result,
                        $"manifest.sectors[{i}] (sectorId={entry.SectorId}): loaded config or its " +
                        $"'sector' node is null — cannot verify file↔manifest sectorId match.");
                    // No sector node means no jump points for this id either. Later lookups of its
                    // gates find nothing, which reports them as "not found" instead of throwing.
                    continue;
                }
                if (loadedSector.SectorId != entry.SectorId)
                    Fail(result,
                        $"manifest.sectors[{i}] file '{entry.File}' has sector.sectorId=" +
                        $"{loadedSector.SectorId}, but the manifest entry declares sectorId=" +
                        $"{entry.SectorId} — they must match.");
                // A null JumpPoints array is stored as empty so Traverse and FindJumpPoint can
                // treat the entry as a sector with no exits.
                if (!jumpPointsById.ContainsKey(entry.SectorId))
                    jumpPointsById[entry.SectorId] = loadedSector.JumpPoints ?? Array.Empty<JumpPointData>();
            }

            // Runs on both paths. ValidateReachability and the declared checks rely on its single
            // "not present" error rather than repeating it.
            ValidateStartSector(manifest, manifestIds, enabledById, result);

            // The load path runs every check regardless of earlier errors, because the two calls
            // below guard themselves against the missing data they might meet.
            if (!declaredTopology)
            {
                // Load path: reciprocity, active-destination and gate-angle checks, then
                // reachability from the start sector.
                ValidateReciprocityAndActiveDestination(entries, loaded, manifestIds, enabledById,
                    jumpPointsById, result);
                ValidateReachability(manifest, manifestIds, enabledById, jumpPointsById, result);
                return result;
            }

            // Declared-topology (test) path.
            if (!result.IsValid)
                return result; // header errors — skip neighbour-dependent checks (no cascade)

            // Gate errors go into a separate result first, so their count can decide whether the
            // connectivity check is meaningful and each message can be tagged.
            var gateResult = new ValidationResult { IsValid = true };
            ValidateReciprocityAndActiveDestination(entries, loaded, manifestIds, enabledById,
                jumpPointsById, gateResult, declaredTopology: true, checkNumbers: false);
            foreach (var err in gateResult.Errors)
                Fail(result, "[gate-pair] " + err);
            // Connectivity is checked only on fully reciprocal gates. Every edge then has a
            // reverse edge, so the set reached from any one sector is exactly its connected
            // component.
            if (gateResult.IsValid)
            {
                // Safe only because the early return above guarantees a non-empty, null-free
                // sectors array. An empty array would already have failed the start-sector check.
                int startId = entries[0].SectorId;
                var component = Traverse(startId, manifestIds, jumpPointsById, activeOnly: false);
                if (component.Count != manifestIds.Count)
                    Fail(result,
                        $"[connectivity] region '{manifest.GalaxyId}' has disconnected sectors: " +
                        string.Join(", ", manifestIds.Where(id => !component.Contains(id)).OrderBy(id => id)) + ".");
            }

            // Follows inactive gates too, so this is about declared topology, not about what a
            // player can currently travel.
            var reachable = Traverse(manifest.StartSectorId, manifestIds, jumpPointsById, activeOnly: false);
            foreach (var entry in entries)
            {
                if (!reachable.Contains(entry.SectorId))
                    Fail(result,
                        $"[reachability] sector {entry.SectorId} ('{entry.File}') is unreachable " +
                        $"from startSectorId={manifest.StartSectorId}.");
            }

            // Number legality is meta-declaration validation, not galaxy-load IO authority.
            if (result.IsValid && checkNumbers)
            {
                // Only new findings can come from this call. It repeats the earlier gate checks,
                // which already passed, now with angle checks on, and its declaredTopology flag is
                // off.
                ValidateReciprocityAndActiveDestination(entries, loaded, manifestIds, enabledById,
                    jumpPointsById, result, declaredTopology: false, checkNumbers: true);
                ValidateReachability(manifest, manifestIds, enabledById, jumpPointsById, result);
            }
            return result;
        }

        /// <summary>
        /// The native locale must be set and name a non-empty entry in the matching
        /// nameByLocale map.
        /// </summary>
        private static void RequireNativeLocale(
            string nativeLocale,
            IReadOnlyDictionary<string, string> names,
            string node,
            ValidationResult result)
        {
            if (string.IsNullOrWhiteSpace(nativeLocale) ||
                names == null ||
                !names.TryGetValue(nativeLocale, out var native) ||
                string.IsNullOrWhiteSpace(native))
                Fail(result, $"{node} must name a non-empty entry in the matching nameByLocale map.");
        }

        /// <summary>
        /// A missing start id yields one error and returns, so the disabled check below never piles
        /// a second message onto the same root cause.
        /// </summary>
        private static void ValidateStartSector(
            GalaxyConfig manifest,
            HashSet<int> manifestIds,
            Dictionary<int, bool> enabledById,
            ValidationResult result)
        {
            if (!manifestIds.Contains(manifest.StartSectorId))
            {
                Fail(result,
                    $"startSectorId={manifest.StartSectorId} is not present among manifest sectors.");
                return;
            }
            if (enabledById.TryGetValue(manifest.StartSectorId, out var enabled) && !enabled)
                Fail(result,
                    $"startSectorId={manifest.StartSectorId} refers to a disabled sector — " +
                    $"the start sector must be enabled.");
        }

        /// <summary>
        /// Walks every jump point of every loaded sector and checks its destination and twin.
        /// declaredTopology adds the "twin without destination" rule; checkNumbers adds the
        /// back-to-back angle rule. Null entries, configs or jump points are skipped here because
        /// pass 1 already reported them.
        /// </summary>
        private static void ValidateReciprocityAndActiveDestination(
            GalaxySectorEntry[]          entries,
            IReadOnlyList<LocationConfig> loaded,
            HashSet<int>                 manifestIds,
            Dictionary<int, bool>        enabledById,
            Dictionary<int, JumpPointData[]> jumpPointsById,
            ValidationResult             result,
            bool                         declaredTopology = false,
            bool                         checkNumbers = true)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                var entry = entries[i];
                if (entry == null)
                    continue;
                var loadedConfig = i < loaded.Count ? loaded[i] : null;
                var jumpPoints = loadedConfig?.Sector?.JumpPoints;
                if (jumpPoints == null)
                    continue;
                foreach (var jumpPoint in jumpPoints)
                {
                    if (jumpPoint == null)
                        continue;
                    int destId = jumpPoint.DestinationSectorIdOrNull;
                    // A destination of 0 means the gate leads nowhere. Only an active gate, or a
                    // declared twin id, makes that an error.
                    if (destId == 0)
                    {
                        if (declaredTopology && jumpPoint.DestinationJumpPointIdOrNull != 0)
                            Fail(result,
                                $"sector {entry.SectorId} jumpPoint {jumpPoint.JumpPointId}: " +
                                $"twin jumpPoint {jumpPoint.DestinationJumpPointIdOrNull} is " +
                                $"assigned without a destination sector.");
                        if (jumpPoint.IsActive)
                            Fail(result,
                                $"sector {entry.SectorId} jumpPoint {jumpPoint.JumpPointId} is " +
                                $"active but has no destination sector " +
                                $"(destinationSectorIdOrNull=0) — an active gate must lead to " +
                                $"a sector.");
                        continue;
                    }

                    int pairId = jumpPoint.DestinationJumpPointIdOrNull;
                    // Checked before manifest membership. For an unknown destId TryGetValue fails,
                    // so only the "not present" error below is reported.
                    if (jumpPoint.IsActive &&
                        enabledById.TryGetValue(destId, out var destEnabled) &&
                        !destEnabled)
                        Fail(result,
                            $"sector {entry.SectorId} jumpPoint {jumpPoint.JumpPointId} is active " +
                            $"but its destination sector {destId} is disabled — cannot open a " +
                            $"door into a disabled sector.");

                    // An unknown destination ends the checks for this gate, because its twin
                    // cannot be looked up.
                    if (!manifestIds.Contains(destId))
                    {
                        Fail(result,
                            $"sector {entry.SectorId} jumpPoint {jumpPoint.JumpPointId}: " +
                            $"destination sector {destId} is not present in the manifest.");
                        continue;
                    }
                    if (pairId == 0)
                    {
                        Fail(result,
                            $"sector {entry.SectorId} jumpPoint {jumpPoint.JumpPointId}: " +
                            $"destination sector {destId} is assigned but " +
                            $"destinationJumpPointIdOrNull=0 — the twin jumpPoint id must be set.");
                        continue;
                    }
                    // Finds the twin by id among the destination's first-registered jump points; a
                    // duplicate sector id therefore checks against the first file only.
                    var destGate = FindJumpPoint(jumpPointsById, destId, pairId);
                    if (destGate == null)
                    {
                        Fail(result,
                            $"sector {entry.SectorId} jumpPoint {jumpPoint.JumpPointId}: paired " +
                            $"jumpPoint {pairId} not found in destination sector {destId}.");
                        continue;
                    }
                    // Both fields must point back exactly. If A/1 names B/2 but B/2 names A/3,
                    // this fails. The angle check still runs on the mismatched pair.
                    if (destGate.DestinationSectorIdOrNull != entry.SectorId ||
                        destGate.DestinationJumpPointIdOrNull != jumpPoint.JumpPointId)
                        Fail(result,
                            $"sector {entry.SectorId} jumpPoint {jumpPoint.JumpPointId} → sector " +
                            $"{destId}/jumpPoint {pairId}, but that pair points back to sector " +
                            $"{destGate.DestinationSectorIdOrNull}/jumpPoint " +
                            $"{destGate.DestinationJumpPointIdOrNull} — reciprocity is broken.");

                    if (checkNumbers)
                    {
                        // Twins must face opposite ways. For θ_src = 30° and θ_dst = 210°, 210 +
                        // 180 − 30 = 360 normalizes to 0 and passes. For θ_dst = 209°, 359
                        // normalizes to −1, and |−1| > 0.01 fails.
                        float delta = NormalizeDeg(destGate.Rotation_deg + 180f - jumpPoint.Rotation_deg);
                        if (MathF.Abs(delta) > GatePairAngleToleranceDeg)
                            Fail(result,
                                $"sector {entry.SectorId} jumpPoint {jumpPoint.JumpPointId} " +
                                $"(θ={jumpPoint.Rotation_deg}°) ↔ sector {destId} jumpPoint " +
                                $"{pairId} (θ={destGate.Rotation_deg}°): twin gates must be " +
                                $"back-to-back — θ_dst ≡ θ_src + 180° (mod 360°), got Δ = " +
                                $"{delta:0.###}° (U2-dyxk, ADR-0054: seamless migration and " +
                                $"absolute HEADING_TARGET rely on Δ = 0).");
                    }
                }
            }
        }

        /// <summary>Normalizes an angle to the (-180, 180] half-open interval, in degrees.</summary>
        private static float NormalizeDeg(float deg)
        {
            // C# % keeps the dividend's sign, so the value is in (−360, 360) before the two
            // corrections: 370 → 10, −190 stays −190.
            deg %= 360f;
            if (deg > 180f) deg -= 360f;
            // Maps the lower edge to the open end: −190 → 170, and −180 → 180, so the interval
            // stays half-open.
            if (deg <= -180f) deg += 360f;
            return deg;
        }

        /// <summary>
        /// Linear scan; returns null when the sector id is unknown or no jump point has the id, and
        /// callers treat both as "twin not found".
        /// </summary>
        private static JumpPointData FindJumpPoint(
            Dictionary<int, JumpPointData[]> jumpPointsById,
            int sectorId,
            int jumpPointId)
        {
            if (!jumpPointsById.TryGetValue(sectorId, out var jumpPoints) || jumpPoints == null)
                return null;
            foreach (var jumpPoint in jumpPoints)
            {
                if (jumpPoint != null && jumpPoint.JumpPointId == jumpPointId)
                    return jumpPoint;
            }
            return null;
        }

        private static void ValidateReachability(
            GalaxyConfig             manifest,
            HashSet<int>             manifestIds,
            Dictionary<int, bool>    enabledById,
            Dictionary<int, JumpPointData[]> jumpPointsById,
            ValidationResult         result)
        {
            // No error of its own: ValidateStartSector already reported the missing id.
            if (!manifestIds.Contains(manifest.StartSectorId))
                return; // Header failure is the single root-cause error for startSectorId.

            // Two walks from the start: active gates only, and every gate. Comparing them
            // separates "closed for now" from "no route at all".
            var gateFiltered = Traverse(manifest.StartSectorId, manifestIds, jumpPointsById,
                activeOnly: true);
            var graph = Traverse(manifest.StartSectorId, manifestIds, jumpPointsById,
                activeOnly: false);

            // Only enabled sectors are judged; a disabled sector may be unreachable without any
            // message.
            foreach (var pair in enabledById)
            {
                if (!pair.Value)
                    continue;
                int sectorId = pair.Key;
                if (gateFiltered.Contains(sectorId))
                    continue;
                // Reachable over all gates but not over active ones, so a route exists once gates
                // open. This is a warning and leaves IsValid untouched.
                if (graph.Contains(sectorId))
                    result.Warnings.Add(
                        $"enabled sector {sectorId} is reachable from start sector " +
                        $"{manifest.StartSectorId} only via inactive gates.");
                else
                    Fail(result,
                        $"enabled sector {sectorId} is unreachable from start sector " +
                        $"{manifest.StartSectorId}.");
            }
        }

        /// <summary>
        /// BFS over declared destination sectors present in the manifest. <paramref name="activeOnly"/>
        /// = true follows ONLY active jump points (gate-filtered, contract §5); false follows
        /// EVERY declared destination regardless of <c>isActive</c> (all-gates graph, §4).
        /// </summary>
        private static HashSet<int> Traverse(
            int start,
            HashSet<int> manifestIds,
            Dictionary<int, JumpPointData[]> jumpPointsById,
            bool activeOnly)
        {
            // The start is marked visited unconditionally, so the result always contains it even
            // when it has no jump points or is not in the manifest.
            var visited = new HashSet<int> { start };
            var queue = new Queue<int>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                int id = queue.Dequeue();
                if (!jumpPointsById.TryGetValue(id, out var jumpPoints) || jumpPoints == null)
                    continue;
                foreach (var jumpPoint in jumpPoints)
                {
                    // Gates leading nowhere are never edges, whatever activeOnly says.
                    if (jumpPoint == null || jumpPoint.DestinationSectorIdOrNull == 0)
                        continue;
                    if (activeOnly && !jumpPoint.IsActive)
                        continue;
                    int destId = jumpPoint.DestinationSectorIdOrNull;
                    // Destinations outside the manifest are ignored, and visited.Add fails for
                    // seen ids, so each sector is queued at most once and cycles terminate.
                    if (manifestIds.Contains(destId) && visited.Add(destId))
                        queue.Enqueue(destId);
                }
            }
            return visited;
        }

        /// <summary>
        /// The single way an error is recorded: it keeps IsValid and Errors in step.
        /// </summary>
        private static void Fail(ValidationResult result, string message)
        {
            result.IsValid = false;
            result.Errors.Add(message);
        }

        /// <summary>
        /// Shared by both entry points. Warnings never change IsValid; only Errors do.
        /// </summary>
        public class ValidationResult
        {
            /// <summary>
            /// Defaults to false; Validate sets it to true before any check runs.
            /// </summary>
            public bool IsValid { get; set; }
            public List<string> Errors { get; set; } = new List<string>();
            public List<string> Warnings { get; set; } = new List<string>();
        }
    }
}
