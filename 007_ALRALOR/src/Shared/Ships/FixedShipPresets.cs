/*
 * Holds the fixed ship presets, keyed by preset id plus revision, and turns them into hull configs
 * and starter fleets. Register runs ValidateDefinitions with ShipCatalog.TryGet as the hull check,
 * so hulls must be in ShipCatalog first. The new dictionary is swapped in only when validation
 * passes; a throw leaves the previous set in place. Resolve, LoadoutReference and CreateStarter
 * all read that shared dictionary, and Reset empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Ships;

public sealed class FixedShipPreset
{
    public FixedShipPreset(string id, int revision, string hullId, string loadoutReference, int starterNumber) =>
        (Id, Revision, HullId, LoadoutReference, StarterNumber) = (id, revision, hullId, loadoutReference, starterNumber);
    public string Id { get; } public int Revision { get; } public string HullId { get; }
    public string LoadoutReference { get; } public int StarterNumber { get; }
}

public static class FixedShipPresets
{
    private static Dictionary<(string Id, int Revision), FixedShipPreset> _presets = new();

    public static void Register(IReadOnlyList<FixedShipPreset> definitions) =>
        _presets = ValidateDefinitions(definitions,
            hullId => ShipCatalog.TryGet(hullId, out _));

    /// <summary>
    /// Rejects the whole list on the first bad entry: a blank id, hull or loadout reference, a
    /// revision of zero or less, a hull containsHull does not know, or a repeated (Id, Revision)
    /// pair caught by TryAdd.
    /// </summary>
    public static Dictionary<(string Id, int Revision), FixedShipPreset> ValidateDefinitions(
        IReadOnlyList<FixedShipPreset> definitions, Func<string, bool> containsHull)
    {
        var result = new Dictionary<(string Id, int Revision), FixedShipPreset>();
        foreach (var value in definitions)
        {
            if (string.IsNullOrWhiteSpace(value.Id) || value.Revision <= 0 ||
                string.IsNullOrWhiteSpace(value.LoadoutReference) ||
                string.IsNullOrWhiteSpace(value.HullId) || !containsHull(value.HullId) ||
                !result.TryAdd((value.Id, value.Revision), value))
                throw new ArgumentException("Невалидная или повторная запись фиксированного пресета.");
        }
        var starters = result.Values.Where(value => value.StarterNumber > 0).ToArray();
        // Starter numbers, once sorted, must be exactly 17, 18, 19, so 17, 18, 18 or a fourth
        // starter fails. Because || short-circuits after that check, Single runs only when exactly
        // one 17 exists.
        if (!starters.Select(value => value.StarterNumber).OrderBy(number => number).SequenceEqual(new[] {17, 18, 19}) ||
            starters.Select(value => value.HullId).Distinct(StringComparer.Ordinal).Count() != 3 ||
            starters.Single(value => value.StarterNumber == 17).HullId != ShipCatalog.DefaultShipId)
            throw new ArgumentException("Начальный парк должен содержать три разных номера 17/18/19.");
        return result;
    }

    private static FixedShipPreset Definition(string presetId, int revision, string hullId)
    {
        // The hull must match too, so a known preset asked for with another hull id throws.
        if (!_presets.TryGetValue((presetId, revision), out var value) || value.HullId != hullId)
            throw new InvalidOperationException("Редакция фиксированного пресета недоступна.");
        return value;
    }

    public static string LoadoutReference(string presetId, int revision, string hullId) =>
        Definition(presetId, revision, hullId).LoadoutReference;

    public static ShipConfig Resolve(string presetId, int revision, string hullId)
    {
        // Lets the default hull resolve before any preset is registered; once any preset exists,
        // the request must match a registered definition.
        if (_presets.Count == 0 && presetId == ShipCatalog.DefaultShipId && revision == 1 &&
            hullId == ShipCatalog.DefaultShipId)
            return ShipCatalog.ResolveDefault();
        Definition(presetId, revision, hullId);
        if (ShipCatalog.TryGet(hullId, out var config)) return config;
        throw new InvalidOperationException("Конфиг корпуса фиксированного пресета недоступен.");
    }

    public static List<OwnedShipData> CreateStarter(string primaryId)
    {
        // Returns null, not an empty list, when no presets are registered.
        if (_presets.Count == 0) return null;
        return _presets.Values.Where(value => value.StarterNumber > 0)
            .OrderBy(value => value.StarterNumber)
            .Select(value =>
            {
                var config = Resolve(value.Id, value.Revision, value.HullId);
                // Starter 17 keeps primaryId as its instance id and the others append their
                // number, so p1 gives p1, p1:18 and p1:19; health starts full at the hull's HP.
                return new OwnedShipData
                {
                    ShipInstanceId = value.StarterNumber == 17 ? primaryId : primaryId + ":" + value.StarterNumber,
                    Number = value.StarterNumber, HullId = value.HullId,
                    PresetId = value.Id, PresetRevision = value.Revision,
                    CapacityScu = config.Hull.BayCapacityScu,
                    Health = config.Hull.Hull_HP, MaxHealth = config.Hull.Hull_HP
                };
            }).ToList();
    }

    internal static void Reset() => _presets.Clear();
}
