using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>Каталог голосовых реплик ведущих: для каждой станции — реплики с именем ведущего, английским
    /// субтитром и аудиотреком.</summary>
    public sealed class RadioHostCatalog : ScriptableObject, IRadioHostLineSource
    {
        /// <summary>Имя ресурса для загрузки каталога в runtime.</summary>
        public const string ResourceName = "RadioHostCatalog";

        [Serializable]
        public sealed class Entry
        {
            public string stationId = "";
            public string speakerName = "";
            [TextArea]
            public string englishSubtitle = "";
            public RadioStationRegistry.TrackEntry voice = new RadioStationRegistry.TrackEntry();
            public string source = "";
        }

        [SerializeField]
        Entry[] entries = Array.Empty<Entry>();

        public IReadOnlyList<Entry> Entries => entries;

        /// <summary>Заменяет записи каталога (null — пустой каталог).</summary>
        public void SetEntries(Entry[] value) => entries = value ?? Array.Empty<Entry>();

        /// <summary>Реплики станции в виде RadioHostLine: записи без голоса или без trackId пропускаются.</summary>
        public IReadOnlyList<RadioHostLine> LinesFor(string stationId)
        {
            var result = new List<RadioHostLine>();
            foreach (var entry in entries)
            {
                // Station ids are matched with ordinal equality; a null stationId matches only
                // entries whose id is null.
                if (entry == null || entry.voice == null || entry.stationId != stationId) continue;
                if (string.IsNullOrEmpty(entry.voice.trackId)) continue;
                // The voice trackId doubles as the line id, so RadioHostRotation remembers lines
                // by that value.
                result.Add(new RadioHostLine(entry.voice.trackId, entry.speakerName, entry.englishSubtitle, entry.voice));
            }
            return result;
        }
    }
}
