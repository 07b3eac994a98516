/*
 * Checks a personal baseline against the loaded galaxy, then writes gate conditions from a
 * baseline or a save into that galaxy's jump points. ValidateBaseline must run before
 * ApplyBaseline. It proves that every gate key parses, names an existing jump point and appears
 * once, so the later Apply calls run on entries already checked. Any validation failure throws
 * PersonalStartupException through Fail, which aborts startup. Every gate lookup goes through
 * TryGetGate, which HasGate and TryGetTwin reuse. A jump point's destination fields decide which
 * gate counts as its twin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Server.Personal;

internal static class PersonalGalaxyState
{
    internal static void ValidateBaseline(LoadedGalaxy galaxy, PersonalBaselineDocument baseline, string path)
    {
        // Only schema 1 is accepted; any other number, higher or lower, aborts.
        if (baseline.SchemaVersion != 1)
            Fail(path, $"schemaVersion={baseline.SchemaVersion}, ожидается 1");
        if (!string.Equals(baseline.GalaxyId, galaxy.Manifest.GalaxyId, StringComparison.Ordinal))
            Fail(path, $"galaxyId='{baseline.GalaxyId}' не совпадает с '{galaxy.Manifest.GalaxyId}'");
        // Fail never returns, so the loops below can iterate these lists and dereference entries
        // without further null checks.
        if (baseline.GateConditions == null || baseline.DiscoveredObjects == null)
            Fail(path, "обязательный список равен null");
        // Maps each gate key to its condition. TryAdd returns false on a second entry for the same
        // key, which is reported as a duplicate.
        var gates = new Dictionary<WorldObjectKey, GateCondition>();
        foreach (var gate in baseline.GateConditions)
        {
            if (gate == null)
                Fail(path, "gateConditions содержит null вместо записи");
            if (!WorldObjectKey.TryParse(gate.Key, out var key) || key.Kind != WorldObjectKind.Gate)
                Fail(path, $"неизвестный ключ ворот '{gate.Key}'");
            if (!HasGate(galaxy, key))
                Fail(path, $"несуществующие ворота '{gate.Key}'");
            if (!gates.TryAdd(key, gate.Condition))
                Fail(path, $"дубликат ворот '{gate.Key}'");
        }
        var discovered = new HashSet<WorldObjectKey>();
        foreach (var encoded in baseline.DiscoveredObjects)
        {
            if (encoded == null)
                Fail(path, "discoveredObjects содержит null вместо записи");
            if (!WorldObjectKey.TryParse(encoded, out var key))
                Fail(path, $"неизвестный ключ обнаруженного объекта '{encoded}'");
            // A Platform key counts as present whenever its sector has a Platform, whatever its
            // LocalId; other kinds outside Gate and Station are matched by their full string form
            // against RestorationObjects.
            if (!HasWorldObject(galaxy, key))
                Fail(path, $"discoveredObjects: несуществующий объект '{encoded}'");
            if (!discovered.Add(key))
                Fail(path, $"дубликат обнаруженного объекта '{encoded}'");
        }

        // Symmetry rule: when a listed gate's destination is an existing gate, that twin must also
        // be listed with the same condition. Example: gate 3/7 set to condition C with destination
        // sector 5, jump point 2, requires an entry for 5/2 with C. A gate with no valid
        // destination, or whose twin is absent from the galaxy, is not checked.
        foreach (var (key, condition) in gates)
            if (TryGetTwin(galaxy, key, out var twin) && (!gates.TryGetValue(twin, out var twinCondition) || twinCondition != condition))
                Fail(path, $"link '{key}' изменён без симметричной стороны '{twin}' с тем же состоянием");
    }

    private static bool HasWorldObject(
        LoadedGalaxy galaxy,
        WorldObjectKey key)
    {
        // Takes the first sector with a matching ID and tolerates entries whose Sector is null;
        // unlike TryGetGate, it does not throw on duplicate sector IDs.
        var sector = galaxy.Sectors
            .Select(location => location.Sector)
            .FirstOrDefault(s => s?.SectorId == key.SectorId);
        if (sector is null) return false;
        return key.Kind switch
        {
            WorldObjectKind.Gate => sector.JumpPoints.Any(item => item.JumpPointId == key.LocalId),
            WorldObjectKind.Station => sector.Stations.Any(item => item.Id == key.LocalId),
            WorldObjectKind.Platform => sector.Platform is not null,
            _ => sector.RestorationObjects?.Any(item => item.WorldObjectKey == key.ToString()) == true,
        };
    }

    internal static void ApplyBaseline(LoadedGalaxy galaxy, PersonalBaselineDocument baseline)
    {
        // Relies on ValidateBaseline having accepted this baseline; entries are applied in list
        // order and each writes one gate.
        foreach (var gate in baseline.GateConditions)
            ApplyGate(galaxy, WorldObjectKey.Parse(gate.Key), gate.Condition);
    }

    internal static void ApplySave(LoadedGalaxy galaxy, PersonalWorldStateDocument document)
    {
        // Save entries get no symmetry or duplicate check here. A key naming a gate absent from
        // the loaded region makes ApplyGate throw InvalidDataException, and for a repeated key the
        // later entry wins.
        foreach (var gate in document.GateConditions)
            ApplyGate(galaxy, WorldObjectKey.Parse(gate.Key), gate.Condition);
    }

    internal static bool HasGate(LoadedGalaxy galaxy, WorldObjectKey key)
        => TryGetGate(galaxy, key, out _);

    /// <summary>
    /// IsActive is derived from the condition, and only operational makes a gate active.
    /// </summary>
    internal static void ApplyGate(LoadedGalaxy galaxy, WorldObjectKey key, GateCondition condition)
    {
        if (!TryGetGate(galaxy, key, out var gate))
            throw new InvalidDataException($"Ворота '{key}' отсутствуют в загруженном регионе.");
        // gate is the JumpPointData held by the loaded galaxy, so these writes change the galaxy
        // in place.
        gate.Condition = condition;
        gate.IsActive = condition == GateCondition.operational;
    }

    internal static bool TryGetTwin(LoadedGalaxy galaxy, WorldObjectKey key, out WorldObjectKey twin)
    {
        twin = default;
        // A destination of zero or below in either field means the gate has no link, so there is
        // no twin.
        if (!TryGetGate(galaxy, key, out var gate) || gate.DestinationSectorIdOrNull <= 0 || gate.DestinationJumpPointIdOrNull <= 0)
            return false;
        twin = WorldObjectKey.Gate(gate.DestinationSectorIdOrNull, gate.DestinationJumpPointIdOrNull);
        // A twin counts only when that destination gate exists in the loaded galaxy; otherwise the
        // method returns false with twin already filled in.
        return HasGate(galaxy, twin);
    }

    private static bool TryGetGate(LoadedGalaxy galaxy, WorldObjectKey key, out JumpPointData gate)
    {
        gate = null;
        // SingleOrDefault throws InvalidOperationException instead of returning false if two
        // sectors share the ID or two jump points in one sector share the local ID.
        var sector = galaxy.Sectors.SingleOrDefault(s => s.Sector?.SectorId == key.SectorId)?.Sector;
        var found = sector?.JumpPoints.SingleOrDefault(g => g.JumpPointId == key.LocalId);
        if (found is null) return false;
        gate = found;
        return true;
    }

    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail(string path, string reason)
        => throw new PersonalStartupException($"Personal baseline '{path}' невалиден: {reason}. Старт отменён.");
}
