/*
 * ScriptableObject asset holding the station list: each station has its frequency, a playable flag
 * and an ordered track list that MusicSource addresses by position. PlayableStations filters that
 * list lazily. Validate walks the same list and returns problems as text instead of throwing. Only
 * the Ogg file gets size and hash checks; the MP3 path only has to be present.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>Реестр радиостанций: частоты, треки, пути к файлам песен, их размеры и хэши.</summary>
    [CreateAssetMenu(fileName = "RadioStationRegistry", menuName = "U2/Tuner/Radio Station Registry", order = 0)]
    public sealed class RadioStationRegistry : ScriptableObject
    {
        [Serializable]
        public sealed class TrackEntry
        {
            [Tooltip("Стабильный id песни = имя исходного файла без расширения (track_NNN_…). По нему хранятся лайки — менять нельзя.")]
            public string trackId;
            [Tooltip("Путь Ogg-файла песни (Windows/macOS, редактор) относительно StreamingAssets, с хэшем содержимого в имени.")]
            public string file;
            [Tooltip("Путь MP3-файла песни (WebGL) относительно StreamingAssets: хэш исходника и битрейт в имени. Размер и sha256 MP3 не хранятся — зависят от версии FFmpeg.")]
            public string mp3File;
            [Tooltip("Размер Ogg-файла песни в байтах.")]
            public long sizeBytes;
            [Tooltip("sha256 Ogg-файла песни (hex, нижний регистр).")]
            public string sha256;
            public string album;
            public string title;
            public string artist;
            public int durationSec;

            /// <summary>
            /// Mp3 gets mp3File; every other format gets the Ogg path in file.
            /// </summary>
            public string FileFor(RadioLibraryFormat format) => format == RadioLibraryFormat.Mp3 ? mp3File : file;

            /// <summary>
            /// Built fresh on each read, with type "track" and an empty station; MusicSource uses
            /// its SecondaryLine when title is empty.
            /// </summary>
            public RadioTrackMetadata Metadata => new RadioTrackMetadata("track", string.Empty, album, title, artist, durationSec);
        }

        [Serializable]
        public sealed class StationEntry
        {
            [Tooltip("Машинный id станции (например natasha_fm_92_5).")]
            public string stationId;
            [Tooltip("Строка HUD: «НАТАША FM · 92.5».")]
            public string displayName;
            [Tooltip("Частота на шкале (например 92.5).")]
            public float frequency;
            /// <summary>
            /// Stations with playable false are skipped by both PlayableStations and Validate.
            /// </summary>
            [Tooltip("Играбельна ли станция (false — заглушка-деление шкалы).")]
            public bool playable = true;
            /// <summary>
            /// List order matters: track indices used by the rotation and MusicSource are positions
            /// in this list.
            /// </summary>
            public List<TrackEntry> tracks = new List<TrackEntry>();
        }

        [SerializeField] List<StationEntry> stations = new List<StationEntry>();

        public IReadOnlyList<StationEntry> Stations => stations;

        /// <summary>
        /// Null is replaced with an empty list, so the other members never see null stations.
        /// </summary>
        public void SetStations(List<StationEntry> value) => stations = value ?? new List<StationEntry>();

        public IEnumerable<StationEntry> PlayableStations()
        {
            foreach (var s in stations)
            {
                // Only the station and its track count are checked; null entries inside a
                // non-empty track list still pass.
                if (s != null && s.playable && s.tracks != null && s.tracks.Count > 0) yield return s;
            }
        }

        /// <summary>
        /// 64 lowercase hex digits, the text form of a 32-byte SHA-256 digest.
        /// </summary>
        const int Sha256HexLength = 64;

        /// <summary>Проверка целостности реестра: список проблем (пусто — норма).
        /// У каждого трека играбельной станции должны быть trackId (без повторов), Ogg- и MP3-пути,
        /// размер и sha256 Ogg-файла. Наличие файлов на диске не проверяется.</summary>
        public List<string> Validate()
        {
            var problems = new List<string>();
            // An empty registry returns this single problem, without the later no-playable-station
            // message.
            if (stations == null || stations.Count == 0)
            {
                problems.Add("Registry пуст: нет станций.");
                return problems;
            }

            int playable = 0;
            foreach (var station in stations)
            {
                if (station == null) { problems.Add("Пустая (null) запись станции."); continue; }
                // Tracks of non-playable stations are not checked at all.
                if (!station.playable) continue;
                if (station.tracks == null || station.tracks.Count == 0)
                {
                    problems.Add($"Станция '{station.stationId}' playable, но без треков.");
                    continue;
                }
                playable++;
                // A new set is made for each station, so the same trackId on two different
                // stations is not reported.
                var ids = new HashSet<string>();
                for (int i = 0; i < station.tracks.Count; i++)
                {
                    var t = station.tracks[i];
                    if (t == null) { problems.Add($"Станция '{station.stationId}' трек #{i}: null-запись."); continue; }
                    // A missing trackId is not added to the set, so only non-empty ids are checked
                    // for repeats.
                    if (string.IsNullOrEmpty(t.trackId)) problems.Add($"Станция '{station.stationId}' трек #{i}: нет trackId.");
                    else if (!ids.Add(t.trackId)) problems.Add($"Станция '{station.stationId}' трек #{i}: trackId '{t.trackId}' повторяется.");
                    if (string.IsNullOrEmpty(t.file)) problems.Add($"Станция '{station.stationId}' трек #{i}: не задан файл песни.");
                    if (string.IsNullOrEmpty(t.mp3File)) problems.Add($"Станция '{station.stationId}' трек #{i}: не задан MP3-файл песни.");
                    // Zero and negative sizes are both flagged.
                    if (t.sizeBytes <= 0) problems.Add($"Станция '{station.stationId}' трек #{i}: размер файла не задан.");
                    if (!IsSha256Hex(t.sha256)) problems.Add($"Станция '{station.stationId}' трек #{i}: sha256 не задан или испорчен.");
                }
            }
            // A station counts once it has any tracks, even if those tracks have problems of their
            // own.
            if (playable == 0) problems.Add("Нет ни одной играбельной станции с треками.");
            return problems;
        }

        static bool IsSha256Hex(string value)
        {
            // A 63-character value fails the length check; a 64-character value with uppercase "A"
            // fails the loop, since only 0-9 and a-f pass.
            if (string.IsNullOrEmpty(value) || value.Length != Sha256HexLength) return false;
            foreach (var symbol in value)
            {
                if (!((symbol >= '0' && symbol <= '9') || (symbol >= 'a' && symbol <= 'f'))) return false;
            }
            return true;
        }
    }
}
