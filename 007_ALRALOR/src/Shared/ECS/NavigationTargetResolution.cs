/*
 * Carries a resolved navigation target: the kind, project and contract identifiers copied from a
 * CurrentTargetComponent, plus the sector id, position and optional jump point that the caller
 * supplies.
 */
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.ECS
{
    /// <summary>Lightweight value returned by target resolvers for later pursuit systems.</summary>
    public sealed class NavigationTargetResolution
    {
        /// <summary>
        /// Reads only Kind, ProjectId and ContractId from target; the other values come straight
        /// from the arguments, and ViaJumpPointId is null when the caller omits it.
        /// </summary>
        public NavigationTargetResolution(
            CurrentTargetComponent target,
            int sourceSectorId,
            Vector2 position,
            int? viaJumpPointId = null)
        {
            Kind = target.Kind;
            ProjectId = target.ProjectId;
            ContractId = target.ContractId;
            SourceSectorId = sourceSectorId;
            Position = position;
            ViaJumpPointId = viaJumpPointId;
        }

        /// <summary>
        /// Every property is get-only and set only in the constructor.
        /// </summary>
        public TargetKind Kind { get; }
        public int ProjectId { get; }
        public uint ContractId { get; }
        public int SourceSectorId { get; }
        public Vector2 Position { get; }
        public int? ViaJumpPointId { get; }
    }
}
