using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Restoration;

namespace ALRALOR.Shared.Config;

/// <summary>
/// Validates loaded <see cref="LocationConfig"/>
/// per
/// <c>docs5/features/industry-sector/industry-sector-spec.md</c> §2.9.
///
/// <para>Pure and testable without Unity: takes a loaded
/// <see cref="LocationConfig"/> and returns a <see cref="ValidationResult"/>
/// with <see cref="ValidationResult.IsValid"/> and
/// <see cref="ValidationResult.Errors"/>. Never throws for invalid data — the
/// CALLER decides (client <c>GalaxySectorLoader</c>/<c>SectorGenerator</c>
/// throw with the error list; SERVER at boot logs the error and uses its
/// LOCAL built-in default config, never kicking connected players).</para>
///
/// <para>Checked: finite &amp; in-range numbers (startup sanity); localization
/// sections are non-empty where §3.8/§3.10/§3.11 require actual text; station
/// Ids and zone ZoneIds are unique within the sector; every station lies inside
/// the world bounds; the sector's AsteroidArea config resolves.</para>
/// </summary>
public static class SectorConfigValidator
{
    /// <summary>
    /// Outcome of one validation pass. Errors accumulate rather than stopping at the first problem,
    /// so a single run reports every defect; IsValid is only ever flipped from true to false.
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Set true at construction and cleared by Fail; nothing in this validator sets it back to
        /// true.
        /// </summary>
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new();
        /// <summary>
        /// Nothing in this validator adds to Warnings; every finding goes to Errors and so fails
        /// the config.
        /// </summary>
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// False for structure-only validation
        /// (<see cref="SectorConfigValidator.ValidateStructure"/>): the
        /// numeric range checks are skipped.
        /// </summary>
        internal bool CheckNumbers { get; init; } = true;
    }

    /// <summary>
    /// Validates a sector config — can the config be LOADED.
    /// Runtime density state (the decay sink's anomaly count carried in the
    /// save) may legitimately exceed <c>cluster.Count</c> and drains
    /// organically, so count INEQUALITIES are not validator errors.
    /// </summary>
    public static ValidationResult Validate(LocationConfig config)
    {
        // Full mode: structure plus every numeric range check.
        return Validate(config, checkNumbers: true);
    }

    /// <summary>
    /// STRUCTURE-only validation for server boot. Everything but
    /// the numbers — those are owned by the
    /// <c>economy-sim</c> calculator, applied on top of the loaded config at
    /// boot; an econ-formula change must never invalidate (and thereby
    /// default-fall-back) the sector config.
    /// </summary>
    public static ValidationResult ValidateStructure(LocationConfig config)
    {
        // Structure mode: null, blank, uniqueness, reference and locale checks still run; every
        // Require*Finite helper and each CheckNumbers-guarded comparison returns early.
        return Validate(config, checkNumbers: false);
    }

    /// <summary>
    /// Shared body of both public entry points. The mode is stored on the result so every helper
    /// can consult it without an extra parameter.
    /// </summary>
    private static ValidationResult Validate(LocationConfig config, bool checkNumbers)
    {
        // IsValid starts true and only Fail clears it, so a config with no findings stays valid.
        var result = new ValidationResult { IsValid = true, CheckNumbers = checkNumbers };

        // A null config gets a single error and an early return; every later step dereferences
        // config.
        if (config == null)
        {
            // Only error reported for a null config.
            Fail(result, "Sector config is null.");
            return result;
        }

        // Top-level scalars are purely numeric, so the whole step is skipped in structure mode
        // instead of relying on each helper's early return.
        if (checkNumbers) ValidateTopLevel(config, result);
        // Boundary nodes are checked for presence in both modes; their numbers only in full mode.
        ValidateBoundary(config, result);
        ValidateAsteroidField(config.AsteroidField, result);
        // A missing sector node is reported there and ends sector checks, but the asteroid-area
        // step below still runs.
        ValidateSector(config, result);

        // The sector's asteroid area config (one AsteroidArea
        // per fixed zone). Resolving it throws on structural problems
        // (missing/unknown ZoneId/OverlayMode); the NUMBER
        // constraints (count, radii) live in the economy-sim calculator and
        // are validated at boot by the calculator, not by this config loader.
        try
        {
            // Full mode resolves clusters including their numbers; structure mode asks only for
            // the structural part. Either throws ArgumentException, whose message becomes one
            // error here; any other exception type propagates to the caller.
            if (checkNumbers) AsteroidAreaConfig.ResolveClusters(config);
            else AsteroidAreaConfig.ValidateStructure(config);
        }
        catch (ArgumentException e)
        {
            // The exception message is recorded as-is, so at most one asteroid-area error is
            // reported per run.
            Fail(result, e.Message);
        }

        return result;
    }

    /// <summary>
    /// Startup sanity of the top-level scalars; only called in full mode.
    /// </summary>
    private static void ValidateTopLevel(LocationConfig config, ValidationResult result)
    {
        // Strictly positive: a zero CPrime_mps, width or height is rejected, unlike the
        // non-negative fields below.
        RequirePositiveFinite(config.CPrime_mps, nameof(config.CPrime_mps), result);
        RequirePositiveFinite(config.WorldWidth_m, nameof(config.WorldWidth_m), result);
        RequirePositiveFinite(config.WorldHeight_m, nameof(config.WorldHeight_m), result);
        RequireNonNegativeFinite(config.SpawnZoneRadius_m, nameof(config.SpawnZoneRadius_m), result);
        RequireNonNegativeFinite(config.SpawnInvincibility_s, nameof(config.SpawnInvincibility_s), result);
        RequireNonNegativeFinite(config.ErrMinEnergy_J, nameof(config.ErrMinEnergy_J), result);
        RequireNonNegativeFinite(config.ErrCapEnergy_J, nameof(config.ErrCapEnergy_J), result);
        RequireNonNegativeFinite(config.ErrMinTime_s, nameof(config.ErrMinTime_s), result);
        RequireNonNegativeFinite(config.ErrMaxTime_s, nameof(config.ErrMaxTime_s), result);
        // Zero is accepted for the radii, times and energies below, so 0 is a legal "off" value
        // for them.
        RequireNonNegativeFinite(config.ViewRadius_m, nameof(config.ViewRadius_m), result);

        // Integer fields have no NaN case, so a plain sign check is enough; zero snapshots is
        // allowed.
        if (config.MaxAsteroidsPerSnapshot < 0)
            Fail(result, $"MaxAsteroidsPerSnapshot must be >= 0 (got {config.MaxAsteroidsPerSnapshot}).");
        // A zero MTU target is rejected, unlike the snapshot count.
        if (config.MtuTargetBytes <= 0)
            Fail(result, $"MtuTargetBytes must be > 0 (got {config.MtuTargetBytes}).");
    }

    /// <summary>
    /// Mode/node consistency: the node the selected BoundaryMode needs must exist. A node present
    /// for an unselected mode is not an error, but it is still range-checked below.
    /// </summary>
    private static void ValidateBoundary(LocationConfig config, ValidationResult result)
    {
        // RadialSoft mode without its node leaves nothing to bound against.
        if (config.BoundaryMode == BoundaryMode.RadialSoft && config.RadialSoftWall == null)
            Fail(result, "radialSoftWall node is required for boundaryMode=RadialSoft.");
        // Same rule for SoftWall mode.
        if (config.BoundaryMode == BoundaryMode.SoftWall && config.SoftWall == null)
            Fail(result, "softWall node is required for boundaryMode=SoftWall.");

        // Checked whenever present, even if another BoundaryMode is selected.
        var radial = config.RadialSoftWall;
        if (radial != null)
        {
            // All four parameters must be strictly positive; zero would collapse the radius, ramp
            // or exponent.
            RequirePositiveFinite(radial.Radius_m, "radialSoftWall.Radius_m", result);
            RequirePositiveFinite(radial.ActivationDistance_m, "radialSoftWall.ActivationDistance_m", result);
            RequirePositiveFinite(radial.MaxReturnAccel_mps2, "radialSoftWall.MaxReturnAccel_mps2", result);
            RequirePositiveFinite(radial.CurveExponent, "radialSoftWall.CurveExponent", result);
        }

        // Same rule for the rectangular wall; it has no radius of its own.
        var wall = config.SoftWall;
        if (wall != null)
        {
            // Strictly positive, mirroring the radial wall's parameters.
            RequirePositiveFinite(wall.ActivationDistance_m, "softWall.ActivationDistance_m", result);
            RequirePositiveFinite(wall.MaxReturnAccel_mps2, "softWall.MaxReturnAccel_mps2", result);
            RequirePositiveFinite(wall.CurveExponent, "softWall.CurveExponent", result);
        }
    }

    /// <summary>
    /// The asteroid field node is optional; null skips all of its checks without error.
    /// </summary>
    private static void ValidateAsteroidField(AsteroidFieldConfig field, ValidationResult result)
    {
        if (field == null)
            return;

        // MinRadius/MaxRadius and Min/Max/MedianSpeed are each checked alone; their ordering is
        // not compared here.
        RequireNonNegativeFinite(field.MinRadius_m, "asteroidField.MinRadius_m", result);
        RequireNonNegativeFinite(field.MaxRadius_m, "asteroidField.MaxRadius_m", result);
        RequireNonNegativeFinite(field.Density_kgm3, "asteroidField.Density_kgm3", result);
        RequireNonNegativeFinite(field.ExclusionZoneRadius_m, "asteroidField.ExclusionZoneRadius_m", result);
        RequireNonNegativeFinite(field.LinearDamping, "asteroidField.LinearDamping", result);
        RequireNonNegativeFinite(field.AngularDamping, "asteroidField.AngularDamping", result);
        // COMBAT §3.4: restitution is bounded 0.0..1.0; a misconfigured value > 1.0 would add energy
        // on bounce (a runaway-collision pathway).
        RequireUnitInterval(field.CollisionRestitution, "asteroidField.CollisionRestitution", result);
        RequireNonNegativeFinite(field.MinVelocityThreshold_mps, "asteroidField.MinVelocityThreshold_mps", result);
        RequireNonNegativeFinite(field.MinAngularThreshold_radps, "asteroidField.MinAngularThreshold_radps", result);
        RequireNonNegativeFinite(field.MinSpeed_mps, "asteroidField.MinSpeed_mps", result);
        RequireNonNegativeFinite(field.MaxSpeed_mps, "asteroidField.MaxSpeed_mps", result);
        RequireNonNegativeFinite(field.MedianSpeed_mps, "asteroidField.MedianSpeed_mps", result);
        // Integer count, so the mode is tested directly instead of through a float helper.
        if (result.CheckNumbers && field.Count < 0)
            Fail(result, $"asteroidField.Count must be >= 0 (got {field.Count}).");
        // Clusters are optional; a null list is not an error, but a null entry inside it is.
        if (field.Clusters != null)
        {
            for (int i = 0; i < field.Clusters.Count; i++)
            {
                var cluster = field.Clusters[i];
                // Labels use the list index because a cluster has no id field here.
                string label = $"asteroidField.clusters[{i}]";
                if (cluster == null)
                {
                    Fail(result, label + " is null.");
                    // Skip the rest of a null cluster so its fields are never dereferenced.
                    continue;
                }
                RequireVector2Finite(cluster.Center, label + ".Center", result);
                // A cluster radius must be strictly positive, whereas the field-level radii may be
                // zero.
                RequirePositiveFinite(cluster.Radius_m, label + ".Radius_m", result);
                if (result.CheckNumbers && cluster.Count < 0)
                    Fail(result, $"{label}.Count must be >= 0 (got {cluster.Count}).");
            }
        }
    }

    /// <summary>
    /// Entry for the sector section. A null sector yields one error and skips all station, zone,
    /// gate, decoration, platform and restoration checks.
    /// </summary>
    private static void ValidateSector(LocationConfig config, ValidationResult result)
    {
        var sector = config.Sector;
        if (sector == null)
        {
            // Every sector config must now carry the
            // sector section (the named use case in §2.2).
            Fail(result, "sector node is required (a sector config must carry the sector section).");
            // Nothing below can run without the sector node.
            return;
        }

        // Checked in both modes: blank text is structural, not numeric.
        RequireNonBlank(sector.Name, "sector.name", result);
        // The field environment (null: no fields) is refused whole when one value is invalid.
        try
        {
            if (result.CheckNumbers) SectorEnvironmentRuntime.Validate(sector.Environment, SectorEnvironmentRuntime.LegacyBaseEnvironment());
            else SectorEnvironmentRuntime.ValidateStructure(sector.Environment);
        }
        catch (FieldValidationException e)
        {
            Fail(result, e.Message);
        }

        // Stations need the whole config because the bounds test reads world size and boundary
        // mode.
        ValidateStations(config, sector, result);
        ValidateZones(sector, result);
        ValidateJumpPoints(sector, result);
        ValidateDecorations(sector, result);
        ValidatePlatform(sector.Platform, result);
        // Restoration runs last and reads JumpPoints and Stations itself, tolerating null and null
        // entries there, since those are reported by their own validators.
        ValidateRestorationObjects(sector, result);
    }

    /// <summary>
    /// Checks the restoration project list: unique ids and save keys, one resolvable world key per
    /// object, exactly one anchor, inspect range matching the anchor, and a non-empty requirement
    /// list.
    /// </summary>
    private static void ValidateRestorationObjects(SectorConfigData sector, ValidationResult result)
    {
        // industry-sector-spec §6.13: the derelict project
        // board is spawned from THIS list at galaxy boot, so its invariants are
        // enforced here, as every other config list's are —
        // not only in the derelict-project-server test fixture. A sector with no
        // restoration targets is valid (OSS ships none).
        if (sector.RestorationObjects == null)
        {
            // An empty array is valid; only null fails.
            Fail(result, "sector.restorationObjects is null.");
            return;
        }

        // The JP activation range the derelict board mirrors as its Gate
        // interactionRange (INVARIANT G), and whether a destination is paired.
        var gateJpActivation = new HashSet<int>();
        // Last entry wins on a duplicate JumpPointId; the duplicate itself is reported by
        // ValidateJumpPoints.
        var activationByJpId = new Dictionary<int, float>();
        // A null JumpPoints array leaves both lookups empty, so any nonzero jumpPointIdOrZero will
        // then be reported as unknown.
        if (sector.JumpPoints != null)
        {
            foreach (var jp in sector.JumpPoints)
                if (jp != null)
                {
                    // Holds every jump-point id, not only gates that are operational.
                    gateJpActivation.Add(jp.JumpPointId);
                    activationByJpId[jp.JumpPointId] = jp.ActivationRange_m;
                }
        }

        // Three independent uniqueness sets: projectId, logicalObjectId (ordinal, case-sensitive)
        // and the resolved world key.
        var ids = new HashSet<int>();
        var logicalIds = new HashSet<string>(StringComparer.Ordinal);
        // Filled only when binding succeeds, so an unresolvable object is not also reported as a
        // duplicate.
        var objectKeys = new HashSet<ALRALOR.Shared.Personal.WorldObjectKey>();
        for (int i = 0; i < sector.RestorationObjects.Length; i++)
        {
            var obj = sector.RestorationObjects[i];
            if (obj == null)
            {
                Fail(result, $"sector.restorationObjects[{i}] is null.");
                // Null entries are reported and skipped; their index is not reused for other
                // checks.
                continue;
            }
            string label = $"sector.restorationObjects[{i}]";

            // INVARIANT A — projectId is the save's primary key: >0 and unique.
            if (obj.ProjectId <= 0)
                Fail(result, $"{label}.projectId must be > 0 (got {obj.ProjectId}).");
            else if (!ids.Add(obj.ProjectId))
                Fail(result, $"duplicate restoration projectId={obj.ProjectId} — projectIds must be unique.");

            // INVARIANT G-id — logicalObjectId is the de-facto save key
            // (DerelictProjectLedger._states); two objects sharing one means
            // they mutate the same save entry.
            if (string.IsNullOrWhiteSpace(obj.LogicalObjectId))
                Fail(result, label + ".logicalObjectId must be a non-empty string.");
            else if (!logicalIds.Add(obj.LogicalObjectId))
                Fail(result, "duplicate restoration logicalObjectId='" + obj.LogicalObjectId
                    + "' — logicalObjectIds must be unique.");

            // INVARIANT G-id-not-key — a logicalObjectId that itself PARSES as a
            // WorldObjectKey is an editor mix-up: the galaxy map / chart-scan
            // found-state resolves observed objects BY KEY, so a key-format
            // logicalObjectId would never match the save key the boot seeding
            // writes ("npc:<projectId>") and a stale marker shows silently.
            if (!string.IsNullOrWhiteSpace(obj.LogicalObjectId)
                && ALRALOR.Shared.Personal.WorldObjectKey.TryParse(obj.LogicalObjectId, out _))
                Fail(result,
                    label + ".logicalObjectId='" + obj.LogicalObjectId + "' разбирается как ключ"
                    + " объекта мира — осмотр по ключу нашёл бы этот объект вместо объекта с таким"
                    + " ключом.");

            // Checked in both modes, like every locale map.
            RequireLocale(obj.NameByLocale, label + ".nameByLocale", result);
            // Range check only in full mode; equality with the anchor's range is handled further
            // down.
            RequirePositiveFinite(obj.InteractionRange_m, label + ".interactionRange_m", result);

            // INVARIANT F — the object's WorldObjectKey resolves (Gate key =
            // JumpPoints[].jumpPointId; Npc key = projectId). A key that fails to
            // resolve silently never registers inspect players and the axis stays
            // 0/N — the #PA-E1 quest's perpetual lock. Resolution goes through the LIVE
            // contract (RestorationObjectBinding) — WHERE each kind reads its key
            // lives in ONE place, so this uniqueness check can never validate a
            // binding the galaxy actually spawns differently. An init-
            // unresolvable Station target is reported by the binding in the same
            // shape every boot validation uses.
            if (RestorationObjectBinding.TryResolve(sector, obj, out var boundKey,
                    out string bindError))
            {
                // HashSet.Add returns false for a key already bound by an earlier object, so the
                // second object is the one reported.
                if (!objectKeys.Add(boundKey))
                    Fail(result,
                        $"duplicate restoration worldObjectKey='{boundKey}' — worldObjectKeys"
                        + " must be unique (один признак «обнаружен» в файле сохранения открыл"
                        + " бы два проекта).");
            }
            else
            {
                // The binding's own message is appended after the label.
                Fail(result, $"{label}: {bindError}");
            }

            // INVARIANT A — Gate-Derelict = jump-point-gate: EXACTLY one anchor
            // source. jumpPointIdOrZero names an EXISTING jump point (0 =
            // "use my own position"); position is the non-gate escape hatch.
            // Both set is an error (the Gate owns its position); both unset is an
            // error (no place to draw it).
            bool hasJpId = obj.JumpPointIdOrZero != 0;
            // Zero means "no jump point", so a position is then the only anchor.
            bool hasPosition = obj.Position.HasValue;
            // Both anchors set, or neither, are each one error; the sign and existence checks
            // below still run and may add more.
            if (hasJpId && hasPosition)
                Fail(result, $"{label}: jumpPointIdOrZero={obj.JumpPointIdOrZero} и position заданы одновременно — у Ворот позиция берётся из записи jumpPoints, дублировать координаты нельзя.");
            else if (!hasJpId && !hasPosition)
                Fail(result, $"{label}: не задан якорь — нужен либо jumpPointIdOrZero (Ворота своего сектора), либо position.");
            // A negative id is reported here instead of as an unknown gate.
            if (obj.JumpPointIdOrZero < 0)
                Fail(result, $"{label}.jumpPointIdOrZero must be >= 0 (got {obj.JumpPointIdOrZero}).");
            else if (hasJpId && !gateJpActivation.Contains(obj.JumpPointIdOrZero))
                Fail(result, $"{label}.jumpPointIdOrZero={obj.JumpPointIdOrZero} — таких Ворот в секторе нет.");
            // Only a present position is range-checked; an absent one was already handled above.
            if (hasPosition)
                RequireVector2Finite(obj.Position.Value, label + ".position", result);

            // INVARIANT G — InteractionRange_m IS the client inspect range.
            if (result.CheckNumbers)
                ValidateInspectRange(sector, obj, label, activationByJpId, result);

            // INVARIANT B — requirements is a NON-EMPTY list of {resourceId,
            // required>0}: an empty project would "complete" without a single
            // submit.
            ValidateProjectRequirements(obj, label, result);
        }
    }

    /// <summary>
    /// Full-mode only. For a Gate with a known jump point, interactionRange_m must equal that jump
    /// point's ActivationRange_m; for a Station whose WorldObjectKey parses as a station key, it
    /// must equal that station's communicationZoneRadius_m. Any other kind or key is not checked.
    /// </summary>
    private static void ValidateInspectRange(SectorConfigData sector, RestorationObjectData obj,
        string label, Dictionary<int, float> jumpPointActivationRange, ValidationResult result)
    {
        if (obj.ObjectKind == RestorationObjectKind.Gate)
        {
            // An unknown jump point is skipped here because it is already reported as a missing
            // gate.
            if (jumpPointActivationRange.TryGetValue(obj.JumpPointIdOrZero, out float activation)
                && obj.InteractionRange_m != activation)
            {
                Fail(result, $"{label}.interactionRange_m={obj.InteractionRange_m} не равен activationRange_m={activation} " +
                    $"Ворот {obj.JumpPointIdOrZero} — клиент меряет осмотр Ворот их дальностью активации.");
            }
            return;
        }
        // Only a station key naming a station is compared; other kinds, or an unparsable key, fall
        // through with no error.
        if (obj.ObjectKind != RestorationObjectKind.Station
            || !ALRALOR.Shared.Personal.WorldObjectKey.TryParse(obj.WorldObjectKey, out var key)
            || key.Kind != ALRALOR.Shared.Personal.WorldObjectKind.Station)
        {
            return;
        }
        // A null Stations array is treated as empty. Every station sharing the id is compared, so
        // a duplicate station id can produce two errors.
        foreach (var station in sector.Stations ?? Array.Empty<StationConfigData>())
        {
            if (station != null && station.Id == key.LocalId
                && station.CommunicationZoneRadius_m != obj.InteractionRange_m)
            {
                Fail(result, $"{label}.interactionRange_m={obj.InteractionRange_m} не равен communicationZoneRadius_m={station.CommunicationZoneRadius_m} станции {station.Id} — клиент меряет осмотр станции её зоной связи.");
            }
        }
    }

    /// <summary>
    /// A project needs a non-null, non-empty requirement list; each entry needs a resourceId and,
    /// in full mode, required &gt; 0.
    /// </summary>
    private static void ValidateProjectRequirements(RestorationObjectData obj, string label, ValidationResult result)
    {
        if (obj.Requirements == null)
        {
            Fail(result, label + ".requirements is null.");
            return;
        }
        if (obj.Requirements.Length == 0)
        {
            Fail(result, label + ".requirements must not be empty — проект без требований запустить нечем.");
            // An empty list has no entries to check, so return after reporting it.
            return;
        }
        for (int r = 0; r < obj.Requirements.Length; r++)
        {
            var req = obj.Requirements[r];
            string rLabel = $"{label}.requirements[{r}]";
            if (req == null)
            {
                Fail(result, rLabel + " is null.");
                // Continue so the remaining requirements are still checked.
                continue;
            }
            RequireNonBlank(req.ResourceId, rLabel + ".resourceId", result);
            // Example: required=0 or -3 fails in full mode and passes in structure mode.
            if (result.CheckNumbers && req.Required <= 0)
                Fail(result, $"{rLabel}.required must be > 0 (got {req.Required}).");
        }
    }

    /// <summary>
    /// Checks the station list: unique ids, finite geometry, dock and undock ranges, world bounds,
    /// locales and data strings.
    /// </summary>
    private static void ValidateStations(LocationConfig config, SectorConfigData sector, ValidationResult result)
    {
        if (sector.Stations == null)
        {
            Fail(result, "sector.stations is null.");
            return;
        }

        // Duplicate ids are reported, but the duplicate station's fields are still validated.
        var ids = new HashSet<int>();
        for (int i = 0; i < sector.Stations.Length; i++)
        {
            var station = sector.Stations[i];
            if (station == null)
            {
                Fail(result, $"sector.stations[{i}] is null.");
                continue;
            }

            // §3.5: station Ids must be unique within the sector.
            if (!ids.Add(station.Id))
                Fail(result, $"duplicate station Id={station.Id} — station Ids must be unique.");

            // Labelled by Id, not index, so two stations sharing an id share a label in error
            // messages.
            string label = $"sector.stations(Id={station.Id})";

            RequireVector2Finite(station.Position, label + ".position", result);
            // Rotation only has to be finite; no angle range is enforced.
            RequireFinite(station.Rotation_deg, label + ".rotation_deg", result);
            RequirePositiveFinite(station.DockRadius_m, label + ".DockRadius_m", result);
            RequireNonNegativeFinite(station.WelcomeZoneRadius_m, label + ".welcomeZoneRadius_m", result);
            RequireNonNegativeFinite(station.CommunicationZoneRadius_m, label + ".communicationZoneRadius_m", result);
            // DockSpeedThreshold_mps: >= 0 is valid. LeaveHysteresisFactor
            // >= 1.0 keeps the leave boundary at or outside the dock boundary
            // (§3.5/§3.8). The remaining durations drive zero-length lifecycle logic.
            RequireNonNegativeFinite(station.DockSpeedThreshold_mps, label + ".dockSpeedThreshold_mps", result);
            // Example: 1.0 passes and 0.99 fails, since a factor below 1 would put the leave
            // boundary inside the dock boundary.
            RequireAtLeastOne(station.LeaveHysteresisFactor, label + ".leaveHysteresisFactor", result);
            // Both durations must be strictly above zero.
            RequirePositiveFinite(station.DockingDuration_s, label + ".DockingDuration_s", result);
            RequirePositiveFinite(station.UndockingDuration_s, label + ".UndockingDuration_s", result);
            // Undock exit context (multiplayer-vision §3.6 + §6.14): strictly
            // outside the dock radius + zero-or-positive exit speed — keeps the
            // departing pilot out of the docking-complex collider at undock.
            RequirePositiveFinite(station.UndockExitDistance_m, label + ".UndockExitDistance_m", result);
            RequireNonNegativeFinite(station.UndockExitSpeed_mps, label + ".UndockExitSpeed_mps", result);

            // The exit distance must exceed the dock radius so the undocked
            // ship spawns outside the docking-complex collider.
            if (result.CheckNumbers
                && float.IsFinite(station.UndockExitDistance_m)
                && float.IsFinite(station.DockRadius_m)
                && station.UndockExitDistance_m <= station.DockRadius_m)
            {
                Fail(result, $"{label}.UndockExitDistance_m ({station.UndockExitDistance_m}) must be > DockRadius_m ({station.DockRadius_m}).");
            }

            // Stations sit inside the playable world (§3.4/§3.5 implicit
            // bounds).
            if (result.CheckNumbers && IsFinitePosition(station.Position)
                && !IsWithinBounds(station.Position, config))
            {
                Fail(result, $"{label} position ({station.Position.X}, {station.Position.Y}) is outside sector bounds.");
            }

            // INVARIANT E — §3.8: "No hardcoded English station names — every
            // name goes through the loader's locale lookup."
            RequireLocale(station.NameByLocale, label + ".nameByLocale", result);
            // Checked even when nameByLocale failed, so a bad map can produce two errors.
            RequireNativeLocale(station.NativeLocale, station.NameByLocale, label + ".nativeLocale", result);

            // INVARIANT F — ProducedCargoIds is pure data-config: every entry
            // a non-blank cargo Id.
            RequireNonEmptyStrings(station.ProducedCargoIds, label + ".producedCargoIds", result);

            // INVARIANT C — VisualProfile is a SHIP_V1 visual profile ID (§3.10,
            // wire-protocol §13.A); it is only checked for non-blankness.
            RequireNonBlank(station.VisualProfile, label + ".visualProfile", result);
        }
    }

    /// <summary>
    /// Checks zones: unique ZoneId, finite center, strictly positive radius, and non-negative
    /// visibility and density hint.
    /// </summary>
    private static void ValidateZones(SectorConfigData sector, ValidationResult result)
    {
        if (sector.Zones == null)
        {
            Fail(result, "sector.zones is null.");
            return;
        }

        // A duplicate ZoneId is reported but its fields are still checked.
        var zoneIds = new HashSet<int>();
        for (int i = 0; i < sector.Zones.Length; i++)
        {
            var zone = sector.Zones[i];
            if (zone == null)
            {
                Fail(result, $"sector.zones[{i}] is null.");
                continue;
            }

            // §3.6: zone ZoneIds must be unique within the sector.
            if (!zoneIds.Add(zone.ZoneId))
                Fail(result, $"duplicate zone ZoneId={zone.ZoneId} — zone Ids must be unique.");

            string label = $"sector.zones(ZoneId={zone.ZoneId})";

            RequireVector2Finite(zone.Center, label + ".center", result);
            RequirePositiveFinite(zone.Radius_m, label + ".Radius_m", result);
            RequireNonNegativeFinite(zone.VisibilityRange_m, label + ".VisibilityRange_m", result);
            RequireNonNegativeFinite(zone.DensityHint, label + ".DensityHint", result);
        }
    }

    /// <summary>
    /// Checks jump points: unique ids, finite geometry, sign-text locales, non-negative
    /// destinations, and condition agreeing with isActive.
    /// </summary>
    private static void ValidateJumpPoints(SectorConfigData sector, ValidationResult result)
    {
        if (sector.JumpPoints == null)
        {
            Fail(result, "sector.jumpPoints is null.");
            return;
        }

        // Only local ids are checked for uniqueness; destination ids are not checked against other
        // sectors.
        var jumpPointIds = new HashSet<int>();
        for (int i = 0; i < sector.JumpPoints.Length; i++)
        {
            var jp = sector.JumpPoints[i];
            if (jp == null)
            {
                Fail(result, $"sector.jumpPoints[{i}] is null.");
                continue;
            }

            // §3.7: jump-point Ids must be unique within the sector.
            if (!jumpPointIds.Add(jp.JumpPointId))
                Fail(result, $"duplicate jump-point JumpPointId={jp.JumpPointId} — jump-point Ids must be unique.");

            string label = $"sector.jumpPoints(JumpPointId={jp.JumpPointId})";

            RequireVector2Finite(jp.Position, label + ".position", result);
            RequireFinite(jp.Rotation_deg, label + ".rotation_deg", result);
            RequireNonNegativeFinite(jp.BeaconVisibilityRange_m, label + ".BeaconVisibilityRange_m", result);
            // Zero activation range passes; a restoration Gate must then also use an
            // interactionRange_m of zero, which RequirePositiveFinite rejects.
            RequireNonNegativeFinite(jp.ActivationRange_m, label + ".ActivationRange_m", result);

            // INVARIANT F — §3.8: every authored Gate needs its sign text in at
            // least one locale, each entry non-blank.
            RequireLocale(jp.SignTextByLocale, label + ".signTextByLocale", result);

            // Destination is optional (0 sentinel = unassigned). A negative
            // value is never valid.
            if (jp.DestinationSectorIdOrNull < 0)
                Fail(result, $"{label}.destinationSectorIdOrNull={jp.DestinationSectorIdOrNull} — must be >= 0 (0 = сосед не назначен).");
            // Zero is the "unassigned" sentinel, so only negative values fail.
            if (jp.DestinationJumpPointIdOrNull < 0)
                Fail(result, $"{label}.destinationJumpPointIdOrNull={jp.DestinationJumpPointIdOrNull} — must be >= 0 (0 = пара не назначена).");
            // INVARIANT F — `condition` and `isActive` are both authored and
            // trusted as given, so they must agree: Operational <=> IsActive.
            if ((jp.Condition == GateCondition.operational) != jp.IsActive)
                Fail(result, $"{label}: condition={jp.Condition} рассинхронизирован с isActive={jp.IsActive} — инвариант: condition=operational ⟺ isActive=true.");
        }
    }

    /// <summary>
    /// Checks decorations: unique id, finite position and rotation, strictly positive size,
    /// non-blank visual profile.
    /// </summary>
    private static void ValidateDecorations(SectorConfigData sector, ValidationResult result)
    {
        if (sector.Decorations == null)
        {
            Fail(result, "sector.decorations is null.");
            return;
        }

        // Decoration ids are unique among decorations only, not across stations or jump points.
        var decorationIds = new HashSet<int>();
        for (int i = 0; i < sector.Decorations.Length; i++)
        {
            var decoration = sector.Decorations[i];
            if (decoration == null)
            {
                Fail(result, $"sector.decorations[{i}] is null.");
                continue;
            }

            if (!decorationIds.Add(decoration.Id))
                Fail(result, $"duplicate decoration Id={decoration.Id} — decoration Ids must be unique.");

            string label = $"sector.decorations(Id={decoration.Id})";

            RequireVector2Finite(decoration.Position, label + ".position", result);
            RequireFinite(decoration.Rotation_deg, label + ".rotation_deg", result);
            RequirePositiveFinite(decoration.Size_m, label + ".Size_m", result);
            RequireNonBlank(decoration.VisualProfile, label + ".visualProfile", result);
        }
    }

    /// <summary>
    /// Gap 6: the abandoned platform is optional (null omits it) — validated
    /// only when present (§4.8: <c>platform.sizeM</c> must be a positive
    /// finite number and position/rotation finite).
    /// </summary>
    private static void ValidatePlatform(AbandonedPlatformData platform, ValidationResult result)
    {
        // Null means no platform, so nothing is reported.
        if (platform == null)
            return;

        RequireVector2Finite(platform.Position, "sector.platform.position", result);
        RequireFinite(platform.Rotation_deg, "sector.platform.rotation_deg", result);
        RequirePositiveFinite(platform.Size_m, "sector.platform.Size_m", result);
    }

    /// <summary>
    /// True when the position lies within the configured world bounds
    /// (§3.4/§3.5): radial soft wall takes precedence over the world rectangle;
    /// a non-positive dimension disables that check (never trap a station).
    /// </summary>
    public static bool IsWithinBounds(Vector2 pos, LocationConfig config)
    {
        // The radial test is used only when the mode is RadialSoft and the radius is positive and
        // finite; otherwise it falls back to the rectangle.
        if (config.BoundaryMode == BoundaryMode.RadialSoft
            && config.RadialSoftWall != null
            && float.IsFinite(config.RadialSoftWall.Radius_m)
            && config.RadialSoftWall.Radius_m > 0f)
        {
            // Computed in double so squaring a large coordinate does not overflow float to
            // infinity. Example: (3,4) with r=5 gives 25 <= 25, which is inside.
            double x = pos.X, y = pos.Y, r = config.RadialSoftWall.Radius_m;
            return (x * x) + (y * y) <= r * r;
        }

        // The rectangle is centred on the origin: width 1000 allows -500..500 on X.
        float halfW = config.WorldWidth_m / 2f;
        float halfH = config.WorldHeight_m / 2f;
        // Written as !(h > 0f) so that a NaN dimension also disables the check; an unusable world
        // size puts every station inside.
        if (!(halfW > 0f) || !float.IsFinite(halfW) || !(halfH > 0f) || !float.IsFinite(halfH))
            return true;

        // Edges count as inside.
        return System.MathF.Abs(pos.X) <= halfW && System.MathF.Abs(pos.Y) <= halfH;
    }

    private static bool IsFinitePosition(Vector2 pos)
    {
        return float.IsFinite(pos.X) && float.IsFinite(pos.Y);
    }

    /// <summary>
    /// The only place IsValid is cleared; every error goes through here.
    /// </summary>
    private static void Fail(ValidationResult result, string message)
    {
        result.IsValid = false;
        result.Errors.Add(message);
    }

    private static void RequirePositiveFinite(float value, string field, ValidationResult result)
    {
        // Skipped in structure-only mode. NaN > 0f is false, so NaN,
        // +/-Infinity and a negative/zero value are all rejected.
        if (!result.CheckNumbers)
            return;
        if (!(value > 0f) || !float.IsFinite(value))
            Fail(result, $"{field} must be > 0 and finite (got {value}).");
    }

    /// <summary>
    /// Same pattern with zero allowed. -0f passes, since -0f &gt;= 0f is true.
    /// </summary>
    private static void RequireNonNegativeFinite(float value, string field, ValidationResult result)
    {
        if (!result.CheckNumbers)
            return;
        if (!(value >= 0f) || !float.IsFinite(value))
            Fail(result, $"{field} must be >= 0 and finite (got {value}).");
    }

    /// <summary>
    /// Used for factors that must not shrink a boundary; 1 itself is allowed.
    /// </summary>
    private static void RequireAtLeastOne(float value, string field, ValidationResult result)
    {
        if (!result.CheckNumbers)
            return;
        if (!(value >= 1f) || !float.IsFinite(value))
            Fail(result, $"{field} must be >= 1 and finite (got {value}).");
    }

    /// <summary>
    /// Both ends are inclusive; NaN fails both comparisons and is rejected.
    /// </summary>
    private static void RequireUnitInterval(float value, string field, ValidationResult result)
    {
        if (!result.CheckNumbers)
            return;
        if (!(value >= 0f) || !(value <= 1f) || !float.IsFinite(value))
            Fail(result, $"{field} must be within [0, 1] and finite (got {value}).");
    }

    /// <summary>
    /// Rejects only NaN and infinities; any sign or size is allowed.
    /// </summary>
    private static void RequireFinite(float value, string field, ValidationResult result)
    {
        if (!result.CheckNumbers)
            return;
        if (!float.IsFinite(value))
            Fail(result, $"{field} must be finite (got {value}).");
    }

    /// <summary>
    /// Both components are reported together in one error.
    /// </summary>
    private static void RequireVector2Finite(Vector2 value, string field, ValidationResult result)
    {
        if (!result.CheckNumbers)
            return;
        if (!float.IsFinite(value.X) || !float.IsFinite(value.Y))
            Fail(result, $"{field} must have finite x and y (got x={value.X}, y={value.Y}).");
    }

    /// <summary>
    /// A locale map must be non-null and non-empty, and every value must hold visible text. Checked
    /// in both modes.
    /// </summary>
    private static void RequireLocale(
        System.Collections.Generic.Dictionary<string, string> map,
        string node,
        ValidationResult result)
    {
        if (map == null)
        {
            Fail(result, node + " is null.");
            return;
        }
        if (map.Count == 0)
        {
            Fail(result, node + " must not be empty (at least one locale required).");
            // An empty map has no entries to check, so return after reporting it.
            return;
        }
        // Every authored locale must carry real text. A blank value would
        // render as a hidden/placeholder name — the §3.8 fallback chain relies
        // on the requested locale actually existing.
        foreach (var kvp in map)
        {
            if (string.IsNullOrWhiteSpace(kvp.Value))
                Fail(result, node + "['" + kvp.Key + "'] must be a non-empty string.");
        }
    }

    /// <summary>
    /// INVARIANT D — <c>nativeLocale</c> must name an entry that actually
    /// exists in the matching `nameByLocale` map: it is the first tier of the
    /// §3.8 fallback chain. A nativeLocale that does not key into its own map
    /// silently degrades that lookup.
    /// </summary>
    private static void RequireNativeLocale(
        string nativeLocale,
        System.Collections.Generic.IReadOnlyDictionary<string, string> names,
        string node,
        ValidationResult result)
    {
        // Null or blank nativeLocale, a missing map, a missing key or a blank value all produce
        // the same single error. Key lookup uses the map's own comparer.
        if (string.IsNullOrWhiteSpace(nativeLocale) || names == null
            || !names.TryGetValue(nativeLocale, out string resolved)
            || string.IsNullOrWhiteSpace(resolved))
        {
            Fail(result, node + " must name a non-empty entry in the matching nameByLocale map.");
        }
    }

    /// <summary>
    /// A null list fails, but an empty list passes; only blank entries are errors.
    /// </summary>
    private static void RequireNonEmptyStrings(
        System.Collections.Generic.List<string> items,
        string node,
        ValidationResult result)
    {
        if (items == null)
        {
            Fail(result, node + " is null.");
            return;
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (string.IsNullOrWhiteSpace(items[i]))
                Fail(result, $"{node}[{i}] must be a non-empty string.");
        }
    }

    /// <summary>
    /// Applies in both modes; whitespace-only text counts as blank.
    /// </summary>
    private static void RequireNonBlank(string value, string field, ValidationResult result)
    {
        if (string.IsNullOrWhiteSpace(value))
            Fail(result, field + " must be a non-empty string.");
    }
}
