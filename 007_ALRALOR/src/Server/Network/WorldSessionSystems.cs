/*
 * Groups one sector's world with the session systems that serve it, so callers can reach all of
 * them through read-only properties.
 */
namespace ALRALOR.Server.Network;

using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;

/// <summary>Системы сессий одного сектора.</summary>
internal sealed class WorldSessionSystems
{
    /// <summary>
    /// Each argument is stored as given, with no null checks. ContractLifecycle and
    /// ContractsLifecycle hold two different system types; the second is the lifecycle system for
    /// available contracts.
    /// </summary>
    public WorldSessionSystems(
        GameWorld world,
        ContractAcceptSystem accept,
        ContractAbandonSystem abandon,
        ContractCompleteSystem complete,
        AvailableContractsLifecycleSystem contractsLifecycle,
        DockingSystem docking,
        SessionLifecycleSystem lifecycle,
        PlayerSessionSnapshotCadenceSystem cadence,
        StationProximityEmissionSystem proximityEmission,
        ContractLifecycleSystem contractLifecycle)
    {
        World = world;
        Accept = accept;
        Abandon = abandon;
        Complete = complete;
        ContractLifecycle = contractLifecycle;
        ContractsLifecycle = contractsLifecycle;
        Docking = docking;
        Lifecycle = lifecycle;
        Cadence = cadence;
        ProximityEmission = proximityEmission;
    }

    public GameWorld World { get; }
    public ContractAcceptSystem Accept { get; }
    public ContractAbandonSystem Abandon { get; }
    public ContractCompleteSystem Complete { get; }
    public ContractLifecycleSystem ContractLifecycle { get; }
    public AvailableContractsLifecycleSystem ContractsLifecycle { get; }
    public DockingSystem Docking { get; }
    public SessionLifecycleSystem Lifecycle { get; }
    public PlayerSessionSnapshotCadenceSystem Cadence { get; }
    public StationProximityEmissionSystem ProximityEmission { get; }
}
