using ALRALOR.Network.Session;

namespace ALRALOR.Network.Docking
{
    public static class DockingSequenceTrigger
    {
        public static bool ShouldLockControls(LocationState location)
        {
            // Every location other than InFlight, including the docking and undocking transitions,
            // locks controls.
            return location != LocationState.InFlight;
        }

        // Returning the ship to open space from Undocking or Docked is the one transition
        // that earns the departed station a farewell. Pure so the DockingUiStateMachine
        // arming rule is testable without Unity.
        public static bool ExitsUndockToFlight(LocationState prev, LocationState cur)
        {
            // Docking to InFlight (an aborted arrival) does not count, so it earns no farewell.
            return (prev == LocationState.Undocking || prev == LocationState.Docked)
                && cur == LocationState.InFlight;
        }
    }
}
