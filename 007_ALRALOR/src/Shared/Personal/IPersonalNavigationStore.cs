/*
 * Separate capture and persist calls; PersonalNavigationKind numbers match TargetKindProto, but
 * WorldObjectKind's order differs from RestorationObjectKindProto.
 */
namespace ALRALOR.Shared.Personal;

public interface IPersonalNavigationStore
{
    void CaptureNavigation(PersonalNavigationState target);
    void PersistNavigation();
}

public enum PersonalNavigationKind
{
    None = 1,
    Project = 2,
    Contract = 3
}

public enum WorldObjectKind
{
    Gate,
    Platform,
    Station,
    Other
}
