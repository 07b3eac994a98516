using ALRALOR.Server;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Server.Network;

/// <summary>Проверка маршрута ворот: ворота активны (или, при режиме «все ворота открыты», у них задан сектор
/// назначения) и граф галактики знает ребро из текущего сектора через эти ворота.</summary>
internal static class GateRouteGuard
{
    public static bool IsRouteOpen(JumpPointComponent jp, bool gatesAllOpen, IGalaxyRouter router, int sectorId, out GalaxyEdge edge)
    {
        // When all gates are open, an inactive gate still passes if it has a nonzero destination
        // sector, but the router must still know the edge.
        if (!(jp.IsActive || (gatesAllOpen && jp.DestinationSectorIdOrNull != 0)))
        {
            edge = default;
            return false;
        }
        return router.TryGetEdge(sectorId, jp.JumpPointId, out edge);
    }
}
