using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Network.Contract
{
    /// <summary>
    /// Pure client mirror of the server delivery gate: delivery is server-arbitrated and
    /// only possible when the current address is a station equal to the destination.
    /// </summary>
    public static class ContractDeliveryGate
    {
        // GATE: exact destination match only, and only at a station.
        public static bool CanDeliverAt(StationAddress currentAddress, StationAddress destination) =>
            currentAddress.HasStation && currentAddress == destination;
    }
}
