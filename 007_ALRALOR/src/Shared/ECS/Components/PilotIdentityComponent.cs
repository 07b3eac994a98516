using Entitas;
using System;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>Pilot name, session and last dock (ADR-006 P-1).</summary>
    public sealed class PilotIdentityComponent : IComponent
    {
        public string PilotName = string.Empty;
        public Guid SessionGuid;
        public PilotLastDock LastDock;
    }
}
