/*
 * Identifies a world object by kind, a positive sector id and a local id, with one canonical
 * colon-separated text form. The factory methods all go through the private constructor, which
 * enforces the id ranges. TryParse splits the text and builds a key through those factories. It
 * accepts the result only if ToString reproduces the input exactly, so each key has a single
 * spelling. Parse wraps TryParse and throws FormatException on rejection.
 */
using System;
using System.Globalization;

namespace ALRALOR.Shared.Personal;

/// <summary>
/// Стабильный ключ объекта мира через границу F1: kind plus numeric identity без библиотечной сборки.
/// </summary>
public readonly record struct WorldObjectKey
{
    /// <summary>
    /// Platforms must carry LocalId 0 and other kinds a positive LocalId. default(WorldObjectKey)
    /// skips these checks and holds sector 0, which is what failed parses return.
    /// </summary>
    private WorldObjectKey(WorldObjectKind kind, int sectorId, int localId)
    {
        if (sectorId <= 0) throw new ArgumentOutOfRangeException(nameof(sectorId), "sectorId должен быть положительным.");
        if (kind != WorldObjectKind.Platform && localId <= 0)
            throw new ArgumentOutOfRangeException(nameof(localId), "ID объекта должен быть положительным.");
        if (kind == WorldObjectKind.Platform && localId != 0)
            throw new ArgumentOutOfRangeException(nameof(localId), "У платформы нет локального ID.");
        Kind = kind;
        SectorId = sectorId;
        LocalId = localId;
    }

    public WorldObjectKind Kind { get; }
    public int SectorId { get; }
    public int LocalId { get; }

    public static WorldObjectKey Gate(int sectorId, int jumpPointId) => new(WorldObjectKind.Gate, sectorId, jumpPointId);
    public static WorldObjectKey Platform(int sectorId) => new(WorldObjectKind.Platform, sectorId, 0);
    public static WorldObjectKey Station(int sectorId, int stationId) => new(WorldObjectKind.Station, sectorId, stationId);
    public static WorldObjectKey Other(int sectorId, int localId) => new(WorldObjectKind.Other, sectorId, localId);

    public static WorldObjectKey Parse(string text) => TryParse(text, out var result)
        ? result
        : throw new FormatException($"Неизвестная форма ключа объекта мира: '{text}'.");

    public static bool TryParse(string? text, out WorldObjectKey result)
    {
        result = default;
        if (!TryParseParts(text, out var parsed)) return false;
        // Keep record equality, Parse, and TryParse in one representation: decimal text only.
        if (!string.Equals(parsed.ToString(), text, StringComparison.Ordinal)) return false;
        // Text such as "gate:01:2" passes TryParseParts but prints back as "gate:1:2", so the
        // ordinal comparison rejects it.
        result = parsed;
        return true;
    }

    private static bool TryParseParts(string? text, out WorldObjectKey result)
    {
        result = default;
        if (string.IsNullOrEmpty(text)) return false;
        // "platform:3" splits into two parts; "platform:3:0" splits into three, reaches the
        // three-part branch, matches no prefix there and returns false.
        var parts = text.Split(':');
        if (parts.Length == 2 && parts[0] == "platform" && TryPositive(parts[1], out var platformSector))
        {
            result = Platform(platformSector);
            return true;
        }

        // Both numeric parts must be positive before the prefix is checked, so "gate:1:0" and
        // "station:2" fail here.
        if (parts.Length != 3 || !TryPositive(parts[1], out var sectorId) || !TryPositive(parts[2], out var localId))
            return false;
        if (parts[0] == "gate")
        {
            result = Gate(sectorId, localId);
            return true;
        }
        if (parts[0] == "station")
        {
            result = Station(sectorId, localId);
            return true;
        }
        if (parts[0] == "other")
        {
            result = Other(sectorId, localId);
            return true;
        }
        return false;
    }

    /// <summary>
    /// This is the exact form TryParse compares against; any Kind outside the four listed throws.
    /// </summary>
    public override string ToString() => Kind switch
    {
        WorldObjectKind.Gate => "gate:" + SectorId.ToString(CultureInfo.InvariantCulture) + ":" + LocalId.ToString(CultureInfo.InvariantCulture),
        WorldObjectKind.Platform => "platform:" + SectorId.ToString(CultureInfo.InvariantCulture),
        WorldObjectKind.Station => "station:" + SectorId.ToString(CultureInfo.InvariantCulture) + ":" + LocalId.ToString(CultureInfo.InvariantCulture),
        WorldObjectKind.Other => "other:" + SectorId.ToString(CultureInfo.InvariantCulture) + ":" + LocalId.ToString(CultureInfo.InvariantCulture),
        _ => throw new System.InvalidOperationException($"Неизвестный тип ключа объекта: {Kind}."),
    };

    /// <summary>
    /// NumberStyles.None rejects signs, spaces and separators, values beyond int range fail
    /// TryParse, and zero fails the positive test.
    /// </summary>
    private static bool TryPositive(string text, out int value) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value > 0;
}
