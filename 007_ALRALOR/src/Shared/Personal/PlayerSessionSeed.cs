namespace ALRALOR.Shared.Personal;

/// <summary>
/// Host input for constructing an in-memory player session after the auth subsystem reads its own save.
/// Money is legally integer credits only; v1 deliberately has no independent reputation ledger.
/// </summary>
public sealed record PlayerSessionSeed(
    long CreditsBalance,
    long CreditsReservedDeposit,
    int ContractsCompletedTotal,
    bool FtueCompleted,
    ContractSessionData? ContractSession = null,
    OwnedFleetData? Fleet = null,
    PersonalNavigationState? NavigationTarget = null);
