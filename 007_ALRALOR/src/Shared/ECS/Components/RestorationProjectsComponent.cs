using System.Collections.Generic;
using Entitas;

namespace ALRALOR.Shared.ECS.Components
{
    /// <summary>The pilot's restoration projects and the one chosen as current (ADR-032).</summary>
    public sealed class RestorationProjectsComponent : IComponent
    {
        public List<RestorationProjectEntry> Projects = new List<RestorationProjectEntry>();
        /// <summary>0 when no project is chosen.</summary>
        public int CurrentProjectId;

        public RestorationProjectEntry? Find(int projectId)
        {
            if (Projects == null) return null;
            foreach (var project in Projects)
                if (project.ProjectId == projectId) return project;
            return null;
        }

        public RestorationProjectEntry? FindByLogicalObjectId(string logicalObjectId)
        {
            if (Projects == null) return null;
            foreach (var project in Projects)
                if (string.Equals(project.LogicalObjectId, logicalObjectId, System.StringComparison.Ordinal)) return project;
            return null;
        }

        /// <summary>A project may be a target only when it is listed and not completed.</summary>
        public bool CanBeTarget(int projectId)
        {
            var project = Find(projectId);
            return project != null && !project.IsCompleted;
        }
    }
}
