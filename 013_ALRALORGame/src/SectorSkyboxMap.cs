using System;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Mapping of sector ids to their skybox materials and sky data assets. Missing arrays are treated
    /// as empty, so lookups never fail on an unset map.
    /// </summary>
    [Serializable]
    public sealed class SectorSkyboxMap
    {
        /// <summary>
        /// Sky assets of one sector.
        /// </summary>
        [Serializable]
        public struct Entry
        {
            public int SectorId;
            public Material Skybox;
            /// <summary>
            /// Objects JSON asset of the sector. Optional: an empty field means the sector has no objects data.
            /// </summary>
            public TextAsset ObjectsData;
            /// <summary>
            /// Brararo data asset of the sector, as JSON text.
            /// </summary>
            public TextAsset BraraRoData;
            /// <summary>
            /// Cubemaps of the brararo planes. Empty turns the view off.
            /// </summary>
            public Cubemap[] BraraRoPlanes;
        }

        [SerializeField] private Entry[] entries = Array.Empty<Entry>();

        /// <summary>
        /// Skybox material of the first entry with the given sector id.
        /// </summary>
        public bool TryGet(int sectorId, out Material skybox)
        {
            if (entries != null)
            {
                // Only the first entry with a matching id is used, even if its Skybox is unset.
                // Later duplicates are never reached.
                for (int i = 0; i < entries.Length; i++)
                {
                    if (entries[i].SectorId == sectorId)
                    {
                        skybox = entries[i].Skybox;
                        return true;
                    }
                }
            }

            skybox = null;
            return false;
        }

        /// <summary>Objects data of a sector's entry, only when it has usable data.</summary>
        public bool TryGetObjectsData(int sectorId, out TextAsset objectsData)
        {
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    // Entries with this id but no ObjectsData are skipped, so a later duplicate
                    // that carries data can still match.
                    if (entries[i].SectorId == sectorId && entries[i].ObjectsData != null)
                    {
                        objectsData = entries[i].ObjectsData;
                        return true;
                    }
                }
            }

            objectsData = null;
            return false;
        }

        /// <summary>Brararo data of a sector, only when the entry actually carries some.</summary>
        public bool TryGetBraraRo(int sectorId, out TextAsset speedData, out Cubemap[] planes)
        {
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    if (entries[i].SectorId != sectorId)
                    {
                        continue;
                    }
                    // A null plane array counts as empty. The planes handed out are therefore
                    // never null.
                    Cubemap[] candidate = entries[i].BraraRoPlanes ?? Array.Empty<Cubemap>();
                    bool anyPlane = false;
                    for (int p = 0; p < candidate.Length; p++)
                    {
                        anyPlane |= candidate[p] != null;
                    }
                    // The first matching entry decides the result. If it has neither data nor a
                    // single non-null plane, the lookup fails without trying later duplicates.
                    if (entries[i].BraraRoData == null && !anyPlane)
                    {
                        break;
                    }
                    // Success can still return null speedData when only planes are set. It can
                    // also return planes that are all null when only data is set.
                    speedData = entries[i].BraraRoData;
                    planes = candidate;
                    return true;
                }
            }

            speedData = null;
            // Failure also yields an empty array, not null, so callers can iterate without a
            // check.
            planes = Array.Empty<Cubemap>();
            return false;
        }

        /// <summary>Test factory: builds a map without going through the asset pipeline.</summary>
        internal static SectorSkyboxMap ForTests(params Entry[] es)
            => new SectorSkyboxMap { entries = es ?? Array.Empty<Entry>() };
    }
}
