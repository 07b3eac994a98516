/*
 * Immutable value for one contract request, holding its kind, the acting entity, the contract id
 * and the station id, all set once by the constructor.
 */
namespace ALRALOR.Server.Network;

public readonly struct ContractRequest
{
    public readonly ContractRequestKind Kind;
    public readonly ALRALOR.Shared.ECS.GameEntity Entity;
    public readonly uint ContractId;
    public readonly int StationId;

    public ContractRequest(ContractRequestKind kind, ALRALOR.Shared.ECS.GameEntity entity, uint contractId,
        int stationId)
    {
        Kind = kind;
        Entity = entity;
        ContractId = contractId;
        StationId = stationId;
    }
}
