using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Where the pilot is: in flight, docking, docked or undocking (ADR-006 volume_3 §14.3).</summary>
    public sealed class LocationContextComponent : IComponent
    {
        public LocationState State = LocationState.InFlight;
        public int StationIdOrZero;
        public double EnteredStateAtMs;
        /// <summary>Heading for the undock exit (ADR-028 §2.1); null when none.</summary>
        public NavigationTargetResolution UndockHeading;
    }
}
