/*
 * SkyGate pairs a destination sector with a distance, and SectorTopology builds one sector's
 * neighbour list from a gate sequence. The constructor copies and sorts the gates by ascending
 * distance, and rejects self gates, repeated destinations and more than MaxNeighbors gates before
 * storing the list that HasNeighbor scans.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V7.Cells;

/// <summary>
/// Ворота-переход в соседний сектор звёздного неба на заданной дистанции.
/// </summary>
public sealed class SkyGate
{
    public readonly int DestinationSector;
    public readonly float Distance;

    public SkyGate(int destinationSector, float distance)
    {
        DestinationSector = destinationSector;
        Distance = distance;
    }
}

/// <summary>
/// Локальный граф соседей одного сектора. Ворота хранятся по возрастающей дистанции.
/// </summary>
public sealed class SectorTopology
{
    public const int MaxNeighbors = 3;

    public readonly int Sector;
    public readonly IReadOnlyList<SkyGate> GatesByDistance;

    public SectorTopology(int sector, params IEnumerable<SkyGate> gates)
    {
        var sorted = new List<SkyGate>(gates ?? throw new ArgumentNullException(nameof(gates)));
        // List.Sort is not stable, so gates with equal distances may end up in either order.
        sorted.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        var destinations = new HashSet<int>();
        foreach (var gate in sorted)
        {
            if (gate.DestinationSector == sector)
                throw new ArgumentException($"Ворота сектора {sector} ведут в него же");
            if (!destinations.Add(gate.DestinationSector))
                throw new ArgumentException(
                    $"у сектора {sector} двое Ворот в сектор {gate.DestinationSector}");
        }
        // The count is tested only after the self and duplicate checks, so gates from sector 0 to
        // 1, 1, 2, 3 report the duplicate, while gates to 1, 2, 3, 4 report the count.
        if (sorted.Count > MaxNeighbors)
            throw new ArgumentException(
                $"у сектора {sector} соседей {sorted.Count}, допустимо не больше {MaxNeighbors}");
        Sector = sector;
        GatesByDistance = sorted;
    }

    public bool HasNeighbor(int sector)
    {
        foreach (var gate in GatesByDistance)
            if (gate.DestinationSector == sector)
                return true;
        return false;
    }
}
