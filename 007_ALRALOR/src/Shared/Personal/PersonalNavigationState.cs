namespace ALRALOR.Shared.Personal;

/// <summary>
/// Restorable personal-universe destination pointer: none, an account contract lifecycle marker, or the stable
/// active WorldObjectKey. F1 accepts the key textually; later code may derive object data from that key, but does
/// not String-Split it here.
/// </summary>
public sealed record PersonalNavigationState(
    PersonalNavigationKind Kind,
    uint ContractId = 0,
    string? ProjectKey = null)
{
    /// <summary>
    /// Each kind allows only its own field: Contract needs a nonzero id, Project a key text that
    /// round-trips exactly through WorldObjectKey.
    /// </summary>
    public bool IsValid => Kind switch
    {
        PersonalNavigationKind.None => ContractId == 0 && ProjectKey == null,
        PersonalNavigationKind.Contract => ContractId > 0 && ProjectKey == null,
        PersonalNavigationKind.Project => ContractId == 0 && WorldObjectKey.TryParse(ProjectKey, out _),
        _ => false,
    };
}
