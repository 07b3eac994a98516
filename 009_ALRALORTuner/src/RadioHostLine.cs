using System;
using System.Collections.Generic;
using U2.Settings;

namespace ALRALOR.Tuner
{
    /// <summary>Реплика ведущего — тип слоя Tuner; выбор и память ротации — RadioHostLinePicker/RadioHostRotation.</summary>
    public sealed class RadioHostLine
    {
        /// <summary>Стабильный id строки/голоса (для памяти—выбора и логов).</summary>
        public readonly string LineId;
        /// <summary>Имя ведущего (для титра).</summary>
        public readonly string SpeakerName;
        /// <summary>Английский субтитр реплики.</summary>
        public readonly string EnglishSubtitle;
        /// <summary>Трек с голосом — тот же TrackEntry, что у песен.</summary>
        public readonly RadioStationRegistry.TrackEntry Voice;

        public RadioHostLine(string lineId, string speakerName, string englishSubtitle, RadioStationRegistry.TrackEntry voice)
        {
            LineId = lineId ?? string.Empty;
            SpeakerName = speakerName ?? string.Empty;
            EnglishSubtitle = englishSubtitle ?? string.Empty;
            Voice = voice;
        }
    }

    /// <summary>Случайный выбор реплики ведущего без повтора прошлой реплики подряд.</summary>
    public static class RadioHostLinePicker
    {
        public static RadioHostLine Pick(IReadOnlyList<RadioHostLine> lines, string lastLineId, IRandomSource random)
        {
            // Returns null for an empty list, and also when the only line is the one played last;
            // callers must handle a missed break.
            if (lines == null || lines.Count == 0) return null;
            var candidates = new List<RadioHostLine>(lines.Count);
            foreach (var line in lines)
            {
                // Null lines are skipped as well, so a list of nulls also yields null.
                if (line == null || line.LineId == lastLineId) continue;
                candidates.Add(line);
            }
            if (candidates.Count == 0) return null;
            // random.Range(n) is used as an index, so it must return a value from 0 to n-1.
            return candidates[random.Range(candidates.Count)];
        }
    }

    /// <summary>Память ротации ведущих по станциям в хранилище: счётчик песен с последней паузы, последняя
    /// сыгранная реплика и признак того, что первая пауза уже была. Каждый вызов читает и пишет хранилище напрямую.</summary>
    public sealed class RadioHostRotation
    {
        /// <summary>
        /// The version in the prefix separates these keys from any other layout of the stored data.
        /// </summary>
        const string Prefix = "u2.radio.host.v1.";
        readonly IKeyValueStore store;

        public RadioHostRotation(IKeyValueStore store) => this.store = store ?? throw new ArgumentNullException(nameof(store));

        public int SongsSinceBreak(string stationId) => store.GetInt(Key(stationId, "songs"), 0);
        public string LastLine(string stationId) => store.GetString(Key(stationId, "last"), string.Empty);

        /// <summary>Наступит ли пауза после следующей завершённой песни.</summary>
        public bool IsDueAtNextBoundary(string stationId) => SongsSinceBreak(stationId) + 1 >= Interval(stationId);

        /// <summary>Песня доиграла: счётчик +1; true — пора паузе ведущего.</summary>
        public bool OnSongCompleted(string stationId)
        {
            var songs = SongsSinceBreak(stationId) + 1;
            store.SetInt(Key(stationId, "songs"), songs);
            // Saved on every song so the count survives a restart in the middle of a rotation.
            store.Save();
            return songs >= Interval(stationId);
        }

        /// <summary>Пауза сыграна: запоминает реплику и закрывает паузу (счётчик → 0).</summary>
        public void OnBreakPlayed(string stationId, string lineId)
        {
            store.SetString(Key(stationId, "last"), lineId ?? string.Empty);
            CloseBreak(stationId);
        }

        /// <summary>Пауза закрыта без воспроизведения реплики: последнюю реплику не трогает.</summary>
        public void OnBreakBurned(string stationId) => CloseBreak(stationId);

        void CloseBreak(string stationId)
        {
            store.SetInt(Key(stationId, "songs"), 0);
            // The "first" flag switches the interval from 1 to 3 for good: the first break comes
            // after one song, later ones after three.
            store.SetInt(Key(stationId, "first"), 1);
            store.Save();
        }

        int Interval(string stationId) => store.GetInt(Key(stationId, "first"), 0) == 0 ? 1 : 3;

        /// <summary>
        /// Dots in the station id are replaced so the field suffix after the last dot stays
        /// unambiguous; a null id maps to an empty segment.
        /// </summary>
        static string Key(string stationId, string field) => Prefix + (stationId ?? string.Empty).Replace('.', '_') + "." + field;
    }
}
