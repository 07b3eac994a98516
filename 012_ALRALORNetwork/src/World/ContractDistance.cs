/*
 * Computes the shown distance from the ship to a contract's destination station. Inside the
 * current sector it is the straight distance to the station. For another sector it is the distance
 * to the route gate plus the server's route remainder. The card and active-contract overloads
 * forward their fields to the core Metres method, and Text turns a missing value into an empty
 * string.
 */
using ALRALOR.Network.Project;
using ALRALOR.Shared.Proto;
using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.36.1: единый источник дистанции манифеста и пилона.
    /// Live-наведение берёт те же мировые объекты и ту же телескопную формулу. Неполный
    /// снимок или маршрут ворот в другой сектор возвращают пустое значение: UI не выдумывает
    /// прямую линию. Остаток маршрута за воротами прибавляется ровно один раз.
    /// </summary>
    public static class ContractDistance
    {
        public static float? Metres(RenderSnapshotStore render, Vector2 ship, uint destinationSector,
            uint destinationStation, bool hasGate, int gateJumpPointId,
            bool hasRemaining, float remainingM)
        {
            // Null covers a missing snapshot, an unknown current sector (zero or less), a zero
            // destination, and destination ids beyond the int range.
            if (render == null || render.CurrentSectorId <= 0 || destinationSector == 0
                || destinationSector > int.MaxValue)
                return null;
            var currentSector = render.CurrentSectorId;
            Vector2 position;
            RestorationObjectKindProto kind;
            uint ownerId;
            // Same sector: the station's world object must be present in the render snapshot. An
            // empty key or a missing object yields null instead of a guessed distance.
            if (destinationSector == currentSector)
            {
                var objectKey = OnsiteProjectContext.StationWorldObjectKey(currentSector, destinationStation);
                return objectKey.Length > 0
                    && OnsiteProjectContext.TryFindPhysicalObject(render, objectKey, out kind,
                        out ownerId, out position)
                    ? Finite(ShownDistance.Between(ship, position))
                    : null;
            }
            // Another sector needs both the gate and the remainder; a jump point id of zero or
            // less counts as no gate.
            if (!hasGate || !hasRemaining || gateJumpPointId <= 0)
                return null;
            var remaining = Finite(remainingM);
            // A NaN, infinite or negative remainder yields null.
            if (!remaining.HasValue || remainingM < 0f)
                return null;
            // The cast is safe because gateJumpPointId is known to be positive here.
            var gateKey = OnsiteProjectContext.GateWorldObjectKey(currentSector, (uint)gateJumpPointId);
            // Example: ship 500 m from the gate with remainingM 12000 gives 12500. The remainder
            // is added once, and the sum is checked again for infinity.
            return gateKey.Length > 0
                && OnsiteProjectContext.TryFindPhysicalObject(render, gateKey, out kind, out ownerId,
                    out position)
                ? Finite(ShownDistance.Between(ship, position) + remainingM)
                : null;
        }

        public static float? Metres(RenderSnapshotStore render, Vector2 ship, ContractCardProto card)
        {
            return card == null
                ? null
                : Metres(render, ship, card.DestinationSectorId, card.DestinationStationId,
                    card.HasRouteGateJumpPointId, card.RouteGateJumpPointId,
                    card.HasRouteRemainingM, card.RouteRemainingM);
        }

        public static float? Metres(RenderSnapshotStore render, Vector2 ship, ActiveContractProto contract)
        {
            return contract == null
                ? null
                : Metres(render, ship, contract.DestinationSectorId, contract.DestinationStationId,
                    contract.HasRouteGateJumpPointId, contract.RouteGateJumpPointId,
                    contract.HasRouteRemainingM, contract.RouteRemainingM);
        }

        public static string Text(float? metres)
        {
            return metres.HasValue ? ShownDistance.Format(metres.Value) : string.Empty;
        }

        private static float? Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) ? value : (float?)null;
        }
    }
}
