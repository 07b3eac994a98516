/*
 * Returns true, together with the router's edge, when the jump point is active, or when all gates
 * are forced open and the point names a destination, and the router has an edge for it.
 */
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Server.Network;

/// <summary>Проверка, что маршрут ворот открыт, перед миграцией/readiness.</summary>
internal static class GateRouteGuard
{
    public static bool IsRouteOpen(
        JumpPointComponent jp,
        bool gatesAllOpen,
        IGalaxyRouter router,
        int sectorId,
        out GalaxyEdge edge)
    {
        var destinationDeclared = jp.IsActive ||
            (gatesAllOpen && jp.DestinationSectorIdOrNull != 0);
        if (!destinationDeclared)
        {
            // On false, edge carries no meaning.
            edge = default!;
            return false;
        }
        return router.TryGetEdge(sectorId, jp.JumpPointId, out edge);
    }
}
