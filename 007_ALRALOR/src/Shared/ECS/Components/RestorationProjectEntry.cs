using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>State of a restoration project, as the wire's RestorationProjectStateProto (0–4).</summary>
    public enum RestorationProjectState
    {
        Unspecified = 0,
        Available = 1,
        Blocked = 2,
        Ready = 3,
        Completed = 4,
    }

    /// <summary>The pilot's progress on one restoration object: its requirements and what was contributed.</summary>
    public sealed class RestorationProjectEntry
    {
        public RestorationProjectEntry(
            int projectId,
            string logicalObjectId,
            Dictionary<string, string> nameByLocale,
            RestorationObjectKind objectKind,
            int sectorId,
            List<RestorationRequirementEntry> requirements,
            WorldObjectKey worldObjectKey = default,
            float interactionRange_m = 0f)
        {
            ProjectId = projectId;
            LogicalObjectId = logicalObjectId;
            NameByLocale = nameByLocale;
            ObjectKind = objectKind;
            SectorId = sectorId;
            Requirements = requirements;
            WorldObjectKey = worldObjectKey;
            InteractionRangeM = interactionRange_m;
        }

        public int ProjectId { get; }
        public string LogicalObjectId { get; }
        public Dictionary<string, string> NameByLocale { get; }
        public RestorationObjectKind ObjectKind { get; }
        public int SectorId { get; }
        public List<RestorationRequirementEntry> Requirements { get; }
        public WorldObjectKey WorldObjectKey { get; }
        public float InteractionRangeM { get; }
        public bool IsCompleted { get; set; }

        /// <summary>
        /// Completed first, then Blocked when any requirement is not available in the demo, then Ready
        /// when every requirement is fully contributed, else Available.
        /// </summary>
        public RestorationProjectState ResolveState()
        {
            if (IsCompleted) return RestorationProjectState.Completed;
            foreach (var requirement in Requirements)
                if (!requirement.AvailableInDemo) return RestorationProjectState.Blocked;
            foreach (var requirement in Requirements)
                if (requirement.Contributed < requirement.Required) return RestorationProjectState.Available;
            return RestorationProjectState.Ready;
        }
    }

    /// <summary>One resource a restoration project needs and how much of it was contributed.</summary>
    public sealed class RestorationRequirementEntry
    {
        /// <param name="isCredits">Whether the row can be paid in this demo; credit rows are, material rows are not.</param>
        public RestorationRequirementEntry(string resourceId, long required, long contributed, bool isCredits)
        {
            ResourceId = resourceId;
            Required = required;
            Contributed = contributed;
            AvailableInDemo = isCredits;
        }

        public string ResourceId { get; }
        public long Required { get; }
        /// <summary>Stored clamped to [0, Required]: an overpayment or a refund below zero is never kept.</summary>
        public long Contributed
        {
            get => _contributed;
            set => _contributed = System.Math.Clamp(value, 0L, System.Math.Max(0L, Required));
        }

        private long _contributed;
        public bool AvailableInDemo { get; }
    }
}
