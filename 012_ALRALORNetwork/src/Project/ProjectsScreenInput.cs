/*
 * Immutable input for building project rows and the projects screen. Every field except credits is
 * stored as given.
 */
using System.Collections.Generic;
using ALRALOR.Shared.Proto;
using System;
namespace ALRALOR.Network.Project
{
    public readonly struct ProjectsScreenInput
    {
        public readonly bool HasSnapshot;
        public readonly IReadOnlyList<RestorationProjectProto> Projects;
        public readonly int CurrentProjectId;
        public readonly long AvailableCredits;
        public readonly CurrentTargetProto CurrentTarget;
        public readonly IReadOnlyDictionary<int, string> SectorNames;
        public readonly WorldDirectoryProto WorldDirectory;
        /// <summary>
        /// AvailableCredits is clamped at zero, so a reserve larger than the balance reads as no
        /// credits.
        /// </summary>
        public ProjectsScreenInput(bool hasSnapshot, IReadOnlyList<RestorationProjectProto> projects, int currentProjectId, long availableCredits = 0, CurrentTargetProto currentTarget = null, IReadOnlyDictionary<int, string> sectorNames = null, WorldDirectoryProto worldDirectory = null)
        { HasSnapshot = hasSnapshot; Projects = projects; CurrentProjectId = currentProjectId; AvailableCredits = Math.Max(0, availableCredits); CurrentTarget = currentTarget; SectorNames = sectorNames; WorldDirectory = worldDirectory; }
    }
}
