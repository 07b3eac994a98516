/*
 * Data for one station, with no logic: identity, pose, specialization and produced cargo, the
 * radii of its dock, welcome and communication zones, docking and undocking timings, undock exit
 * distance and speed, and a link to a pending restoration project by numeric and logical id.
 */
using Entitas;
using System.Collections.Generic;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>A station, its zones and docking timings (ADR-030).</summary>
    public sealed class StationConfigComponent : IComponent
    {
        public int Id;
        /// <summary>
        /// The dictionary, the cargo list and the strings start empty rather than null on a freshly
        /// created component.
        /// </summary>
        public Dictionary<string, string> NameByLocale = new Dictionary<string, string>();
        public Vector2 Position;
        public float Rotation_deg;
        public StationSpecialization Specialization;
        public List<string> ProducedCargoIds = new List<string>();
        public float DockRadius_m;
        public string VisualProfile = string.Empty;
        public float WelcomeZoneRadius_m;
        public float CommunicationZoneRadius_m;
        public float DockSpeedThreshold_mps;
        public float LeaveHysteresisFactor;
        public bool SuppressWelcomeDuringFtue;
        public float DockingDuration_s;
        public float UndockingDuration_s;
        public float UndockExitDistance_m;
        public float UndockExitSpeed_mps;
        public bool IsRestorationPending;
        public int RestorationProjectId;
        public string RestorationLogicalObjectId = string.Empty;
    }
}
