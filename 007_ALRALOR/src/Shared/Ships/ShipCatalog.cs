/*
 * Process-wide registry of ship configs keyed by Meta.Id, with ordinal, case-sensitive lookup.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Ships;

public static class ShipCatalog
{
    public const string DefaultShipId = "strizh";

    private static readonly Dictionary<string, ShipConfig> Ships =
        new(StringComparer.Ordinal);

    public static int Count => Ships.Count;

    public static void Register(ShipConfig config)
    {
        if (config == null) throw new ArgumentException("Ship config is null.", nameof(config));
        var id = config.Meta?.Id;
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Ship config has empty Meta.Id.", nameof(config));
        // A repeated id overwrites the earlier config.
        Ships[id] = config;
    }

    public static bool TryGet(string id, out ShipConfig config)
    {
        // Blank ids miss without touching the dictionary.
        if (string.IsNullOrWhiteSpace(id))
        {
            config = null;
            return false;
        }
        return Ships.TryGetValue(id, out config);
    }

    public static ShipConfig ResolveDefault()
    {
        // When no default hull is registered, falls back to whatever SharedPhysics.ToShipConfig
        // builds.
        return TryGet(DefaultShipId, out var config) ? config : SharedPhysics.ToShipConfig();
    }

    public static bool HasDefaultShip => TryGet(DefaultShipId, out _);

    internal static void Reset() => Ships.Clear();
}
