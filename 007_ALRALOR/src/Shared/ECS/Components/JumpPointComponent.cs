using Entitas;
using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>A jump gate and its destination (ADR-020 FS.7).</summary>
    public sealed class JumpPointComponent : IComponent
    {
        public int JumpPointId;
        /// <summary>
        /// Despite the suffix these are plain ints, so they default to 0 and are never null.
        /// </summary>
        public int DestinationSectorIdOrNull;
        public int DestinationJumpPointIdOrNull;
        public Vector2 Position;
        public float Rotation_deg;
        public GateCaliber Caliber;
        public GateCondition Condition;
        public float BeaconVisibilityRange_m;
        public float ActivationRange_m;
        public bool IsActive;
        /// <summary>
        /// Created empty, so a gate with no sign text has no locale entries.
        /// </summary>
        public Dictionary<string, string> SignTextByLocale = new Dictionary<string, string>();
    }
}
