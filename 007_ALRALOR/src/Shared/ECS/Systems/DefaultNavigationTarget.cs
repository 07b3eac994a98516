/*
 * Sets the entity's navigation target by priority: the current restoration project when project
 * targets are allowed and it can be targeted, otherwise an active contract that has not failed,
 * otherwise no target.
 */
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.ECS.Systems
{
    public static class DefaultNavigationTarget
    {
        public static void Apply(GameEntity entity, bool allowProjectTargets)
        {
            // A project id of 0 means no project is considered, which is also the case when
            // project targets are disallowed.
            int projectId = allowProjectTargets && entity.hasRestorationProjects
                ? entity.restorationProjects.CurrentProjectId
                : 0;
            if (projectId != 0 && entity.restorationProjects.CanBeTarget(projectId))
            {
                entity.ReplaceCurrentTarget(TargetKind.Project, projectId, 0u);
            }
            else if (entity.hasActiveContract &&
                     entity.activeContract.State != ContractLifecycleState.Failed)
            {
                // Any contract that has not failed remains a valid target.
                entity.ReplaceCurrentTarget(TargetKind.Contract, 0, entity.activeContract.ContractId);
            }
            else
            {
                // Reached on failed contracts too, so a failed contract is never selected.
                entity.ReplaceCurrentTarget(TargetKind.None, 0, 0);
            }
        }
    }
}
