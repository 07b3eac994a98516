using System;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>Разбор sidecar-метаданных радио — чистый парсинг без файлового ввода-вывода:
    /// хранилище читает файл и отдаёт сюда строку. Реализация через JsonUtility.</summary>
    public static class RadioSidecarParser
    {
        /// <summary>Файл полезен, если в radio_metadata задано хотя бы одно из полей type/station/title;
        /// имя исполнителя — artist, при его отсутствии берётся author.</summary>
        public static bool TryParse(string json, out RadioTrackMetadata meta)
        {
            meta = default;
            if (string.IsNullOrWhiteSpace(json)) return false;

            SidecarDto root;
            // Malformed JSON makes JsonUtility throw; it is treated as an unusable file, not as an
            // error.
            try { root = JsonUtility.FromJson<SidecarDto>(json); }
            catch (Exception) { return false; }

            var radio = root?.radio_metadata;
            // station, title и type пусты — полезных данных нет, как и при radio_metadata: null
            if (radio == null || (string.IsNullOrEmpty(radio.station) && string.IsNullOrEmpty(radio.title) && string.IsNullOrEmpty(radio.type))) return false;

            // An empty artist in radio_metadata falls back to the author at the top level, which
            // may also be null.
            var artist = !string.IsNullOrEmpty(radio.artist) ? radio.artist : root.author;
            meta = new RadioTrackMetadata(radio.type, radio.station, radio.album, radio.title, artist, radio.duration_sec);
            return true;
        }

        /// <summary>Плоские классы под JsonUtility — поля sidecar, которые читает парсер.</summary>
        [Serializable]
        sealed class SidecarDto
        {
            public string author;
            public RadioMetadataDto radio_metadata;
        }

        [Serializable]
        sealed class RadioMetadataDto
        {
            public string type;
            public string station;
            public string album;
            public string title;
            public string artist;
            /// <summary>
            /// JsonUtility leaves a missing duration_sec at 0.
            /// </summary>
            public int duration_sec;
        }
    }
}
