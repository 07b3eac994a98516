/*
 * Fleet preparation error and stage enums, together with the interfaces that drive preparation for
 * a ship instance and supply an eligibility diagnostic string.
 */
namespace ALRALOR.Network
{
    public enum FleetPreparationError
    {
        None = 0,
        Environment = 1,
        UnknownConfirmation = 2,
        Rejected = 3,
        Presentation = 4,
    }

    public enum FleetPreparationStage
    {
        Idle = 0,
        PreparingEnvironment = 1,
        Connecting = 2,
        Ready = 3,
    }

    public interface IFleetPreparationDriver
    {
        /// <summary>
        /// Returns a bool so that callers learn whether preparation began for the given ship
        /// instance.
        /// </summary>
        bool Begin(string shipInstanceId);
        void Retry();
        void Cancel();
    }

    public interface ISeamlessEligibilityDiagnosticSource
    {
        string CaptureSeamlessEligibilityDiagnostic();
    }
}
