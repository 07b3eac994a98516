/*
 * Builds a lookup of restoration objects from sector configuration and answers queries by project
 * id, logical object id or world object key. Build walks every sector's objects and turns each one
 * into an entry through BuildEntry. It throws InvalidOperationException at the first duplicate of
 * any of the three keys, so each key maps to exactly one entry across all sectors. BuildEntry
 * resolves the world key through RestorationObjectBinding, takes the position from a jump point or
 * from an explicit position, and copies the requirements and names. Entries are exposed sorted by
 * project id, and the known-from-start subset keeps that same order.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Restoration
{
    /// <summary>
    /// Запись каталога объектов восстановления, собранная из <see cref="SectorConfigData"/>.
    /// </summary>
    public sealed class RestorationCatalogEntry
    {
        /// <summary>
        /// Stores the arguments as given, without validation. Build passes new copies of the names
        /// and requirements, with null requirement items removed, and an empty string in place of a
        /// null logical id.
        /// </summary>
        public RestorationCatalogEntry(
            int projectId,
            string logicalObjectId,
            WorldObjectKey worldObjectKey,
            RestorationObjectKind objectKind,
            IReadOnlyDictionary<string, string> nameByLocale,
            bool knownFromStart,
            int sectorId,
            Vector2 position,
            float interactionRange_m,
            IReadOnlyList<ProjectRequirementData> requirements)
        {
            ProjectId = projectId;
            LogicalObjectId = logicalObjectId;
            WorldObjectKey = worldObjectKey;
            ObjectKind = objectKind;
            NameByLocale = nameByLocale;
            KnownFromStart = knownFromStart;
            SectorId = sectorId;
            Position = position;
            InteractionRange_m = interactionRange_m;
            Requirements = requirements;
        }

        public int ProjectId { get; }

        public string LogicalObjectId { get; }

        public WorldObjectKey WorldObjectKey { get; }

        public RestorationObjectKind ObjectKind { get; }

        public IReadOnlyDictionary<string, string> NameByLocale { get; }

        public bool KnownFromStart { get; }

        public int SectorId { get; }

        public Vector2 Position { get; }

        public float InteractionRange_m { get; }

        public IReadOnlyList<ProjectRequirementData> Requirements { get; }
    }

    /// <summary>
    /// Only Build can create instances because the constructor is private. The five collections are
    /// filled there once and are not changed afterwards by this class.
    /// </summary>
    public sealed class RestorationCatalog
    {
        /// <summary>
        /// The ordinal comparer set in Build makes lookups by logical id case-sensitive.
        /// </summary>
        private readonly Dictionary<string, RestorationCatalogEntry> _byLogicalObjectId;
        private readonly Dictionary<int, RestorationCatalogEntry> _byProjectId;
        private readonly Dictionary<WorldObjectKey, RestorationCatalogEntry> _byWorldObjectKey;
        private readonly List<RestorationCatalogEntry> _all;
        /// <summary>
        /// The subset of _all whose KnownFromStart flag is set, in the same ascending project id
        /// order.
        /// </summary>
        private readonly List<RestorationCatalogEntry> _knownFromStart;

        private RestorationCatalog(
            Dictionary<string, RestorationCatalogEntry> byLogicalObjectId,
            Dictionary<int, RestorationCatalogEntry> byProjectId,
            Dictionary<WorldObjectKey, RestorationCatalogEntry> byWorldObjectKey,
            List<RestorationCatalogEntry> all,
            List<RestorationCatalogEntry> knownFromStart)
        {
            _byLogicalObjectId = byLogicalObjectId;
            _byProjectId = byProjectId;
            _byWorldObjectKey = byWorldObjectKey;
            _all = all;
            _knownFromStart = knownFromStart;
        }

        /// <summary>
        /// Exposes the internal list as read-only, sorted by ascending ProjectId.
        /// </summary>
        public IReadOnlyList<RestorationCatalogEntry> All
        {
            get { return _all; }
        }

        public IReadOnlyList<RestorationCatalogEntry> KnownFromStart
        {
            get { return _knownFromStart; }
        }

        public bool TryGetByLogicalObjectId(string logicalObjectId, out RestorationCatalogEntry entry)
        {
            // A null or empty id never matches. This avoids the ArgumentNullException that
            // Dictionary throws for a null key, and it also means an entry stored under an empty
            // id is never returned here.
            if (string.IsNullOrEmpty(logicalObjectId))
            {
                entry = null;
                return false;
            }
            return _byLogicalObjectId.TryGetValue(logicalObjectId, out entry);
        }

        public bool TryGetByProjectId(int projectId, out RestorationCatalogEntry entry)
        {
            return _byProjectId.TryGetValue(projectId, out entry);
        }

        public bool TryGetByWorldObjectKey(WorldObjectKey key, out RestorationCatalogEntry entry)
        {
            return _byWorldObjectKey.TryGetValue(key, out entry);
        }

        public static RestorationCatalog Build(IEnumerable<SectorConfigData> sectors)
        {
            if (sectors == null)
            {
                throw new ArgumentNullException("sectors");
            }

            // The three indexes and the flat list are written together for each entry, so they
            // always hold the same entries.
            Dictionary<string, RestorationCatalogEntry> byLogicalObjectId = new Dictionary<string, RestorationCatalogEntry>(StringComparer.Ordinal);
            Dictionary<int, RestorationCatalogEntry> byProjectId = new Dictionary<int, RestorationCatalogEntry>();
            Dictionary<WorldObjectKey, RestorationCatalogEntry> byWorldObjectKey =
                new Dictionary<WorldObjectKey, RestorationCatalogEntry>();
            List<RestorationCatalogEntry> all = new List<RestorationCatalogEntry>();

            foreach (SectorConfigData sector in sectors)
            {
                // Null sectors, sectors without a restoration object list, and null objects are
                // skipped rather than treated as errors.
                if (sector == null || sector.RestorationObjects == null)
                {
                    continue;
                }

                foreach (RestorationObjectData data in sector.RestorationObjects)
                {
                    if (data == null)
                    {
                        continue;
                    }

                    // BuildEntry throws for an invalid object, so one bad object aborts the whole
                    // build.
                    RestorationCatalogEntry entry = BuildEntry(sector, data);

                    // The checks run in order on project id, then logical id, then world key, all
                    // before any index is written. Each message names the entry already stored and
                    // the new one.
                    if (byProjectId.ContainsKey(entry.ProjectId))
                    {
                        RestorationCatalogEntry other = byProjectId[entry.ProjectId];
                        throw new InvalidOperationException(
                            "Каталог восстановления: projectId=" + entry.ProjectId + " встречается дважды — " +
                            "'" + other.LogicalObjectId + "' (сектор " + other.SectorId + ") и " +
                            "'" + entry.LogicalObjectId + "' (сектор " + entry.SectorId + "). " +
                            "Номер проекта обязан быть уникален по ВСЕМУ региону.");
                    }

                    // If two objects with null ids get through BuildEntry, both arrive here as
                    // empty strings and the second one throws.
                    if (byLogicalObjectId.ContainsKey(entry.LogicalObjectId))
                    {
                        RestorationCatalogEntry other = byLogicalObjectId[entry.LogicalObjectId];
                        throw new InvalidOperationException(
                            "Каталог восстановления: logicalObjectId='" + entry.LogicalObjectId + "' встречается дважды — " +
                            "проекты " + other.ProjectId + " (сектор " + other.SectorId + ") и " +
                            entry.ProjectId + " (сектор " + entry.SectorId + "). " +
                            "Идентификатор объекта обязан быть уникален по ВСЕМУ региону.");
                    }

                    if (byWorldObjectKey.ContainsKey(entry.WorldObjectKey))
                    {
                        RestorationCatalogEntry other = byWorldObjectKey[entry.WorldObjectKey];
                        throw new InvalidOperationException(
                            "Каталог восстановления: worldObjectKey='" + entry.WorldObjectKey + "' встречается дважды — " +
                            "'" + other.LogicalObjectId + "' (проект " + other.ProjectId + ") и " +
                            "'" + entry.LogicalObjectId + "' (проект " + entry.ProjectId + "). " +
                            "Ключ объекта мира обязан быть уникален по ВСЕМУ региону: один признак " +
                            "«обнаружен» в файле сохранения открыл бы два проекта.");
                    }

                    byProjectId[entry.ProjectId] = entry;
                    byLogicalObjectId[entry.LogicalObjectId] = entry;
                    byWorldObjectKey[entry.WorldObjectKey] = entry;
                    all.Add(entry);
                }
            }

            // Sorting after collection makes All follow project id order whatever the sector order
            // was, for example 7, 3, 5 becomes 3, 5, 7. Project ids are already unique at this
            // point, so the unstable List.Sort still gives a fixed order.
            all.Sort(delegate(RestorationCatalogEntry a, RestorationCatalogEntry b) { return a.ProjectId.CompareTo(b.ProjectId); });

            // Filtering the already sorted list keeps KnownFromStart in project id order as well.
            List<RestorationCatalogEntry> knownFromStart = new List<RestorationCatalogEntry>();
            foreach (RestorationCatalogEntry entry in all)
            {
                if (entry.KnownFromStart)
                {
                    knownFromStart.Add(entry);
                }
            }

            return new RestorationCatalog(byLogicalObjectId, byProjectId, byWorldObjectKey, all, knownFromStart);
        }

        /// <summary>
        /// Checks one config object and converts it into an entry. Any problem throws
        /// InvalidOperationException with a message naming the object and its sector.
        /// </summary>
        private static RestorationCatalogEntry BuildEntry(SectorConfigData sector, RestorationObjectData data)
        {
            WorldObjectKey probe;
            // This check runs before the binding is resolved, so an id shaped like a world key
            // fails even when its binding would be valid.
            if (WorldObjectKey.TryParse(data.LogicalObjectId, out probe))
            {
                throw new InvalidOperationException(
                    "Каталог восстановления: logicalObjectId='" + data.LogicalObjectId + "' (сектор " + sector.SectorId + ") " +
                    "разбирается как ключ объекта мира — осмотр по ключу нашёл бы этот объект вместо объекта с таким ключом.");
            }

            WorldObjectKey worldObjectKey;
            string failure;
            // RestorationObjectBinding supplies the world key, or a failure text that becomes part
            // of the exception message.
            if (!RestorationObjectBinding.TryResolve(sector, data, out worldObjectKey, out failure))
            {
                throw new InvalidOperationException("Каталог восстановления: " + failure);
            }

            Vector2 position;
            // A non-zero jump point id takes precedence, and zero means no jump point. For
            // example, with JumpPointIdOrZero set to 4 and Position also set, the position comes
            // from jump point 4 and Position is ignored.
            if (data.JumpPointIdOrZero != 0)
            {
                if (!TryFindJumpPoint(sector, data.JumpPointIdOrZero, out position))
                {
                    throw new InvalidOperationException(
                        "Каталог восстановления: объект '" + data.LogicalObjectId + "' (сектор " + sector.SectorId + ") " +
                        "ссылается на Ворота jumpPointId=" + data.JumpPointIdOrZero + ", которых в секторе нет.");
                }
            }
            else if (data.Position.HasValue)
            {
                position = data.Position.Value;
            }
            else
            {
                throw new InvalidOperationException(
                    "Каталог восстановления: у объекта '" + data.LogicalObjectId + "' (сектор " + sector.SectorId + ") " +
                    "не задан якорь — нужен либо jumpPointIdOrZero, либо position.");
            }

            // Null requirement items are dropped, and the entry gets a new list instead of the
            // config's own list.
            List<ProjectRequirementData> requirements = new List<ProjectRequirementData>();
            if (data.Requirements != null)
            {
                foreach (ProjectRequirementData requirement in data.Requirements)
                {
                    if (requirement != null)
                    {
                        requirements.Add(requirement);
                    }
                }
            }

            // Names go into a new ordinal dictionary. If the source yields the same locale key
            // twice, the indexer keeps the last value.
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.Ordinal);
            if (data.NameByLocale != null)
            {
                foreach (KeyValuePair<string, string> name in data.NameByLocale)
                {
                    names[name.Key] = name.Value;
                }
            }

            // A null logical id is stored as an empty string.
            return new RestorationCatalogEntry(
                data.ProjectId,
                data.LogicalObjectId ?? string.Empty,
                worldObjectKey,
                data.ObjectKind,
                names,
                data.KnownFromStart,
                sector.SectorId,
                position,
                data.InteractionRange_m,
                requirements);
        }

        /// <summary>
        /// Scans the sector's jump points in order and returns the position of the first non-null
        /// match. When nothing matches, or the sector has no jump point list, it returns false with
        /// a freshly constructed Vector2.
        /// </summary>
        private static bool TryFindJumpPoint(SectorConfigData sector, int jumpPointId, out Vector2 position)
        {
            if (sector.JumpPoints != null)
            {
                foreach (JumpPointData jumpPoint in sector.JumpPoints)
                {
                    if (jumpPoint != null && jumpPoint.JumpPointId == jumpPointId)
                    {
                        position = jumpPoint.Position;
                        return true;
                    }
                }
            }

            position = new Vector2();
            return false;
        }
    }
}
