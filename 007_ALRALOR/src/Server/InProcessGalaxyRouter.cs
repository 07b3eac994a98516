using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Config;

namespace ALRALOR.Server;

/// <summary>Направленное ребро галактики: ворота сектора-источника → ворота-близнец сектора назначения.</summary>
public readonly record struct GalaxyEdge(int FromSectorId, int FromJumpPointId, int ToSectorId, int ToJumpPointId);

/// <summary>Маршруты между секторами галактики.</summary>
public interface IGalaxyRouter
{
    /// <summary>Ребро из ворот <paramref name="jumpPointId"/> сектора <paramref name="sectorId"/>.</summary>
    bool TryGetEdge(int sectorId, int jumpPointId, out GalaxyEdge edge);

    /// <summary>Все рёбра графа.</summary>
    IReadOnlyList<GalaxyEdge> Edges { get; }

    /// <summary>Стартовый сектор галактики.</summary>
    int StartSectorId { get; }
}

/// <summary>
/// Граф галактики одного процесса: рёбра строятся из ворот загруженных секторов, у которых задан
/// сектор назначения. Ворота в незагруженный сектор в граф не входят; у загруженного сектора
/// назначения ворота-близнец обязаны существовать.
/// </summary>
public sealed class InProcessGalaxyRouter : IGalaxyRouter
{
    private readonly Dictionary<(int SectorId, int JumpPointId), GalaxyEdge> _edges = new();
    private readonly List<GalaxyEdge> _edgeList = new();

    public int StartSectorId { get; }

    /// <summary>Загруженные секторы по возрастанию id.</summary>
    public IReadOnlyList<int> SectorIds { get; }

    public IReadOnlyList<GalaxyEdge> Edges => _edgeList;

    public InProcessGalaxyRouter(GalaxyConfig manifest, IReadOnlyDictionary<int, LocationConfig> sectorConfigs)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(sectorConfigs);
        StartSectorId = manifest.StartSectorId;
        SectorIds = sectorConfigs.Keys.OrderBy(id => id).ToArray();

        foreach (var sectorId in SectorIds)
        {
            var sector = sectorConfigs[sectorId].Sector;
            if (sector?.JumpPoints == null) continue;
            foreach (var jp in sector.JumpPoints)
            {
                if (jp == null || jp.DestinationSectorIdOrNull == 0) continue;
                // Ворота в незагруженный сектор вне рантайм-графа.
                if (!sectorConfigs.TryGetValue(jp.DestinationSectorIdOrNull, out var destination)) continue;
                if (jp.DestinationJumpPointIdOrNull == 0)
                    throw new ArgumentException(
                        $"Galaxy '{manifest.GalaxyId}': sector {sectorId} jumpPointId={jp.JumpPointId} leads to loaded sector " +
                        $"{jp.DestinationSectorIdOrNull}, but destinationJumpPointIdOrNull=0 (twin gate not assigned).",
                        nameof(sectorConfigs));
                var twinExists = destination.Sector?.JumpPoints?.Any(t => t != null && t.JumpPointId == jp.DestinationJumpPointIdOrNull) == true;
                if (!twinExists)
                    throw new ArgumentException(
                        $"Galaxy '{manifest.GalaxyId}': sector {sectorId} jumpPointId={jp.JumpPointId} names twin " +
                        $"jumpPointId={jp.DestinationJumpPointIdOrNull} in sector {jp.DestinationSectorIdOrNull}, which has no such gate.",
                        nameof(sectorConfigs));
                var edge = new GalaxyEdge(sectorId, jp.JumpPointId, jp.DestinationSectorIdOrNull, jp.DestinationJumpPointIdOrNull);
                if (_edges.TryAdd((sectorId, jp.JumpPointId), edge))
                    _edgeList.Add(edge);
            }
        }
    }

    public bool TryGetEdge(int sectorId, int jumpPointId, out GalaxyEdge edge)
        => _edges.TryGetValue((sectorId, jumpPointId), out edge);
}
