/*
 * One commit call for contract snapshots; both enums' implicit values match their Proto
 * counterparts' numbers.
 */
namespace ALRALOR.Shared.Personal;

public interface IContractProgressStore
{
    void CommitContractProgress(ContractProgressSnapshot snapshot);
}

public enum ContractConfiscationReason
{
    Expired,
    Abandoned
}

public enum ContractLifecycleState
{
    Accepted,
    Delivered,
    Failed
}
