using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>
    /// Каталог дикторской речи станций. Ключ — (сектор, станция, ступень, корабль):
    /// записи без привязки к борту (ship == "") подходят любому кораблю.
    /// </summary>
    public sealed class StationCommsCatalog : ScriptableObject
    {
        public const string ResourceName = "StationCommsCatalog";

        [SerializeField] private Entry[] entries = Array.Empty<Entry>();

        public IReadOnlyList<Entry> Entries => entries;

        public void SetEntries(Entry[] value)
        {
            // Null is stored as an empty array so lookups never need a null check on the array
            // itself.
            entries = value ?? Array.Empty<Entry>();
        }

        public bool HasStation(int sectorId, uint stationId)
        {
            foreach (var entry in entries)
            {
                // Any stage and any ship count; null slots from serialisation are skipped.
                if (entry != null && entry.sectorId == sectorId && entry.stationId == stationId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Речь для станции + ступени + корабля; у записей без привязки к борту (ship == "")
        /// корабль не важен. null — такой речи нет или подходящих записей несколько.
        /// </summary>
        public Entry? Resolve(int sectorId, uint stationId, DispatcherVoiceStage stage, string? ship)
        {
            // Null and empty ship both mean no hull, so only hull-free entries are searched.
            string key = ship ?? string.Empty;
            if (key.Length > 0)
            {
                // A ship-bound match takes priority over hull-free entries for the same station
                // and stage.
                Entry? exact = Single(sectorId, stationId, stage, key, out bool exactAmbiguous);
                // An ambiguous ship-bound match returns null and does not fall back to the
                // hull-free entries.
                if (exact != null || exactAmbiguous)
                {
                    return exact;
                }
            }

            // Hull-free lookup; ambiguity here also yields null, so duplicate entries silence the
            // line instead of picking one.
            return Single(sectorId, stationId, stage, string.Empty, out _);
        }

        /// <summary>Записи сектора: не привязанные к борту и привязанные к этому кораблю.</summary>
        public List<Entry> EntriesFor(int sectorId, string? ship)
        {
            string callsign = ship ?? string.Empty;
            var result = new List<Entry>();
            foreach (var entry in entries)
            {
                if (entry != null && entry.sectorId == sectorId
                                  && (string.IsNullOrEmpty(entry.ship) || entry.ship == callsign))
                {
                    result.Add(entry);
                }
            }

            return result;
        }

        private Entry? Single(
            int sectorId,
            uint stationId,
            DispatcherVoiceStage stage,
            string hull,
            out bool ambiguous)
        {
            Entry? found = null;
            ambiguous = false;
            foreach (var entry in entries)
            {
                if (entry == null || entry.sectorId != sectorId || entry.stationId != stationId
                    || entry.stage != stage)
                {
                    continue;
                }

                // A null ship on an entry compares as empty, so it matches only the hull-free
                // lookup.
                if ((entry.ship ?? string.Empty) != hull)
                {
                    continue;
                }

                // The second match stops the scan: the caller gets null with ambiguous set and
                // cannot tell which entries clashed.
                if (found != null)
                {
                    ambiguous = true;
                    return null;
                }

                found = entry;
            }

            return found;
        }

        /// <summary>Одна речь: портрет + английские субтитры, ступень буквально.</summary>
        [Serializable]
        public sealed class Entry
        {
            public int sectorId;
            public uint stationId;
            public DispatcherVoiceStage stage;
            public Sprite? portrait;
            public string ship = "";         // корабль привязки; пусто = речь к любому борту
            public string callsign = "";
            public string speakerName = "";
            [TextArea] public string englishSubtitle = "";  // то, что диктор говорит

            /// <summary>Озвучка записи.</summary>
            public RadioStationRegistry.TrackEntry voice = new RadioStationRegistry.TrackEntry();

            public string source = "";
        }
    }
}
