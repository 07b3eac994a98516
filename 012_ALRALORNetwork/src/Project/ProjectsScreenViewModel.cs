/*
 * Builds the projects screen from its input. Cards that can be restored now come first, and each
 * group keeps its original order.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.Project
{
    public static class ProjectsScreenViewModel
    {
        public static ProjectsScreenView Build(ProjectsScreenInput input)
        {
            // Loading is true only when no snapshot has arrived. A snapshot with a null project
            // list gives an empty, non-loading view.
            if (!input.HasSnapshot || input.Projects == null) return new ProjectsScreenView(!input.HasSnapshot, Array.Empty<ProjectCardRow>());
            var rows = new List<ProjectCardRow>(input.Projects.Count);
            foreach (var project in input.Projects) rows.Add(new ProjectCardRow(project, input));
            // Two passes make a stable partition, with restorable cards ahead and all the rest
            // after.
            var ready = new List<ProjectCardRow>(rows.Count);
            foreach (var row in rows) if (row.CanRestoreNow) ready.Add(row);
            foreach (var row in rows) if (!row.CanRestoreNow) ready.Add(row);
            return new ProjectsScreenView(false, ready);
        }
    }
}
