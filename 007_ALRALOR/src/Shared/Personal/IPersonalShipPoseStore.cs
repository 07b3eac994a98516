/*
 * Pose store with restore, capture and persist calls; fleet capture pairs each ship with a control
 * version.
 */
namespace ALRALOR.Shared.Personal;

public interface IPersonalShipPoseStore
{
    PersonalShipPose GetRestorePose();
    void CapturePose(PersonalShipPose pose);
    void PersistPose();
}

public interface IPersonalFleetCaptureStore
{
    void CaptureShip(OwnedShipData ship, ulong controlVersion);
}
