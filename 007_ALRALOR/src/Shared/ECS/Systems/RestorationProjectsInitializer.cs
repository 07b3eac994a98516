/*
 * Builds the per-player list of restoration projects when a connection is accepted. The catalog is
 * filtered to entries that are either known from the start or whose logical object id appears in
 * the discovery store. Each remaining entry becomes a player entry that carries saved progress,
 * looked up by its world object key. The static CreatePlayerEntry overloads do the
 * catalog-to-player copy and can be called without an initializer instance.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Restoration;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Server-side задачи «Восстановление», point 7: lazy init проектов в player session.
    /// </summary>
    public sealed class RestorationProjectsInitializer
    {
        private readonly RestorationCatalog _catalog;
        private readonly IObjectDiscoveryStore _discoveryStore;
        private readonly IRestorationProgressStore _progressStore;

        public RestorationProjectsInitializer(
            RestorationCatalog catalog,
            IObjectDiscoveryStore discoveryStore,
            IRestorationProgressStore? progressStore = null)
        {
            _catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
            _discoveryStore = discoveryStore ?? throw new ArgumentNullException(nameof(discoveryStore));
            // A null progress store is replaced by an InMemoryRestorationProgressStore created
            // here, so progress lookups never go through a null store.
            _progressStore = progressStore ?? new InMemoryRestorationProgressStore();
        }

        /// <summary>
        /// Спека point 7.1-7.4. Empty discovered store — valid состояние (KnownFromStart
        /// записи всё равно попадают).
        /// </summary>
        public void OnConnectionAccepted(GameEntity playerEntity)
        {
            if (playerEntity == null) throw new ArgumentNullException(nameof(playerEntity));
            // A player that already has the component keeps it untouched, so a repeated call
            // neither rebuilds nor resets the list.
            if (playerEntity.hasRestorationProjects) return;

            // The comparison is ordinal, so ids match only on exact characters, and duplicate ids
            // from the store collapse into one.
            var discovered = new HashSet<string>(StringComparer.Ordinal);
            foreach (var id in _discoveryStore.GetDiscovered())
                discovered.Add(id);

            var entries = new List<RestorationProjectEntry>();
            foreach (var src in _catalog.All)
            {
                // Example: take a catalog with A (KnownFromStart) and B (not) and an empty
                // discovery store; the result holds only A. Once B's LogicalObjectId is
                // discovered, a new player gets both, in catalog order.
                if (!src.KnownFromStart && !discovered.Contains(src.LogicalObjectId))
                    continue;
                entries.Add(CreatePlayerEntry(src, _progressStore.GetProgress(src.WorldObjectKey)));
            }

            // MarkDirty=0: проекция входит в начальный profile snapshot, не UPDATE.
            playerEntity.AddRestorationProjects(entries, 0);
        }

        /// <summary>
        /// Copy numeric data из per-sector catalog entry: fresh state 0 contributed.
        /// </summary>
        public static RestorationProjectEntry CreatePlayerEntry(RestorationCatalogEntry source)
            => CreatePlayerEntry(source, default);

        /// <summary>Copy numeric data plus persistent progress bucket.</summary>
        public static RestorationProjectEntry CreatePlayerEntry(
            RestorationCatalogEntry source,
            RestorationProgress progress)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            var requirements = new List<RestorationRequirementEntry>();
            foreach (var req in source.Requirements)
            {
                // Only the resource id "credits" takes its contributed amount from saved progress;
                // every other requirement starts at 0. For example, 500 credits required with 120
                // saved gives 120, while any other resource gives 0.
                long contributed = req.ResourceId == "credits"
                    ? progress.ContributedCredits
                    : 0;
                requirements.Add(new RestorationRequirementEntry(
                    req.ResourceId,
                    req.Required,
                    contributed,
                    req.AvailableInDemo));
            }

            return new RestorationProjectEntry(
                projectId: source.ProjectId,
                logicalObjectId: source.LogicalObjectId,
                nameByLocale: new Dictionary<string, string>(source.NameByLocale),
                objectKind: source.ObjectKind,
                sectorId: source.SectorId,
                requirements: requirements,
                worldObjectKey: source.WorldObjectKey,
                interactionRange_m: source.InteractionRange_m)
            {
                IsCompleted = progress.Completed
            };
        }
    }
}
