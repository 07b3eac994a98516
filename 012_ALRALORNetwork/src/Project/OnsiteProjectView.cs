/*
 * Packs one on-site restoration project into an immutable value for the UI: the project card, the
 * world object it is tied to, the player's distance to it and the flags derived from these. Only
 * the internal constructor fills it, so a default instance has every flag false and HasProject
 * false.
 */
using ALRALOR.Shared.Proto;
using UnityEngine;

namespace ALRALOR.Network.Project {
    // Вид проекта восстановления на месте: карточка проекта, пространственная
    // запись объекта и признаки, можно ли внести вклад или запустить проект.
    public readonly struct OnsiteProjectView {
        public readonly bool HasProject;
        public readonly ProjectCardRow Project;
        // Пространственная identity объекта, не Project.LogicalObjectId.
        public readonly string WorldObjectKey;
        public readonly uint ObjectId;
        public readonly Vector2 ObjectPosition;
        public readonly float DistanceM;
        public readonly float InteractionRangeM;
        public readonly bool InInteractionRange;
        public readonly long AvailableCredits;
        public readonly long ContributionAmount;
        public readonly bool CanContribute;
        public readonly bool CanLaunch;
        public int ProjectId => this.Project.ProjectId;
        public string LogicalObjectId => this.Project.LogicalObjectId ?? string.Empty;

        internal OnsiteProjectView(ProjectCardRow project, string key, uint objectId, Vector2 objectPosition,
            float distance, float range, long freeCredits, long contribution, bool canLaunch) {
            HasProject = true;
            Project = project;
            WorldObjectKey = key;
            ObjectId = objectId;
            ObjectPosition = objectPosition;
            DistanceM = distance;
            InteractionRangeM = range;
            // The range test is inclusive: a distance of 5 m with a range of 5 m counts as in
            // range.
            InInteractionRange = distance <= range;
            AvailableCredits = freeCredits;
            ContributionAmount = contribution;
            // Contributing needs both range and a positive amount, so a zero contribution disables
            // it even next to the object. CanLaunch, by contrast, is passed through as given and
            // is not gated by range.
            CanContribute = InInteractionRange && contribution > 0;
            CanLaunch = canLaunch;
        }
    }
}
