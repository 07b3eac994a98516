using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Таблица доставки WebGL: номер сектора → файл неба из CDN-набора и путь
    /// материала неба в проекте (ADR H1). В CDN лежат только те файлы, которые
    /// сцена регенерации действительно зовёт по пути Resources (ADR H2a.5
    /// «Фикс-допущение»), а старт приходит из сборки: небо сектора 1 в Resources,
    /// его ассетный GUID несёт сборка, вне таблицы. Секторам из таблицы маршрут
    /// даёт зеркала (sector-N-mirror-start.asset → sector-x-streaming.asset);
    /// каждый встреченный Resources-путь сцены представлен ровно одним файлом,
    /// контроль — в ритуале сверки. Путь материала — строка, не ссылка:
    /// ссылка затянула бы настоящее небо сектора в сборку целиком, а в файлы
    /// выносятся только выбранные сектора. Редактор и сборка для
    /// standalone каталог не подгружают — таблица пуста, пути работают как есть.
    /// </summary>
    [CreateAssetMenu(fileName = "SectorSkyDeliveryTable", menuName = "U2/Sky/Sector Sky Delivery Table", order = 1)]
    public sealed class SectorSkyDeliveryTable : ScriptableObject
    {
        [Serializable]
        public struct Entry
        {
            [Tooltip("Номер сектора.")]
            public int SectorId;

            [Tooltip("Имя файла неба для WebGL (в StreamingAssets/Skies). Обновляется командой U2/Sky/Update WebGL Sky Delivery Table, руками не править.")]
            public string FileName;

            [Tooltip("Путь материала неба в проекте (строка, не ссылка — иначе небо уйдёт в сборку).")]
            public string MaterialPath;
        }

        public const string StreamingSubfolder = "Skies";

        public const string FileExtension = ".skybundle";

        /// <summary>
        /// Whole name only: lowercase letters, digits, '_' and '-', optional dotted parts, then the
        /// fixed extension. Example: "sector-2.skybundle" matches, "Sector2.skybundle" does not.
        /// </summary>
        private static readonly Regex FileNamePattern = new Regex(
            @"^[a-z0-9_\-]+(\.[a-z0-9_\-]+)*\" + FileExtension + "$",
            RegexOptions.CultureInvariant);

        [Tooltip("Файлы небес несут небо на скорости (H1): таблица WebGL-выпуска. Откат (U2_WEBGL_BRARARO=0) — выключено.")]
        [SerializeField] private bool includesBraraRo;

        /// <summary>
        /// Serialized; may still come back null, which every reader handles as empty.
        /// </summary>
        [SerializeField] private Entry[] entries = Array.Empty<Entry>();

        /// <summary>
        /// Стартовый сектор в таблицу не входит: его файл едет со сборкой,
        /// отсутствие записи — не ошибка (ADR H2a.5).
        /// </summary>
        public static readonly int[] RequiredSectorIds = { 2, 3, 4 };

        /// <summary>
        /// Returns a copy of the array, so changing it does not change the table.
        /// </summary>
        public Entry[] Entries { get { return (Entry[])(entries ?? Array.Empty<Entry>()).Clone(); } }

        /// <summary>
        /// WebGL-выпуск доставляет файлы неба со слоем «на скорости» (H1):
        /// ассеты генератора и их кодированные данные несёт файл неба (H2c).
        /// </summary>
        public bool IncludesBraraRo { get { return includesBraraRo; } }

        internal void SetIncludesBraraRo(bool value)
        {
            includesBraraRo = value;
        }

        public bool Contains(int sectorId)
        {
            Entry entry;
            return TryGet(sectorId, out entry);
        }

        public bool TryGet(int sectorId, out Entry entry)
        {
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    // Linear search; with duplicate ids the first entry wins, and Validate reports
                    // the duplicate.
                    if (entries[i].SectorId == sectorId)
                    {
                        entry = entries[i];
                        return true;
                    }
                }
            }
            entry = default(Entry);
            return false;
        }

        public bool TryGetFileName(int sectorId, out string fileName)
        {
            Entry entry;
            // An entry with an empty file name counts as not delivered for loading.
            if (TryGet(sectorId, out entry) && !string.IsNullOrEmpty(entry.FileName))
            {
                fileName = entry.FileName;
                return true;
            }
            fileName = string.Empty;
            return false;
        }

        public int[] SectorIds()
        {
            List<int> ids = new List<int>();
            if (entries != null)
            {
                for (int i = 0; i < entries.Length; i++)
                {
                    ids.Add(entries[i].SectorId);
                }
            }
            return ids.ToArray();
        }

        public List<string> Validate()
        {
            return Validate(entries, RequiredSectorIds);
        }

        public static bool IsValidFileName(string fileName)
        {
            return !string.IsNullOrEmpty(fileName) && FileNamePattern.IsMatch(fileName);
        }

        public static List<string> Validate(IReadOnlyList<Entry> source, IReadOnlyList<int> requiredSectors)
        {
            List<string> errors = new List<string>();
            HashSet<int> ids = new HashSet<int>();
            HashSet<string> fileNames = new HashSet<string>(StringComparer.Ordinal);
            if (source != null)
            {
                for (int i = 0; i < source.Count; i++)
                {
                    Entry entry = source[i];
                    if (!ids.Add(entry.SectorId))
                    {
                        // Duplicates are reported but the entry is still checked for the other
                        // rules.
                        errors.Add(string.Format("sector {0} is listed in the table twice", entry.SectorId));
                    }
                    bool required = false;
                    // Keeps looping after a match; the result is the same.
                    for (int r = 0; r < requiredSectors.Count; r++)
                    {
                        if (requiredSectors[r] == entry.SectorId)
                        {
                            required = true;
                        }
                    }
                    if (!required)
                    {
                        errors.Add(string.Format("sector {0} must not be in the WebGL delivery table ", entry.SectorId)
                                   + "(the start sector sky stays in the build)");
                    }
                    if (!IsValidFileName(entry.FileName))
                    {
                        errors.Add(string.Format("sector {0}: invalid sky file name ", entry.SectorId)
                                   + "'" + entry.FileName + "' (lowercase letters, digits, '_', '-', extension " + FileExtension + ")");
                    }
                    else if (!fileNames.Add(entry.FileName))
                    {
                        errors.Add(string.Format("file name '{0}' is repeated (sector {1})", entry.FileName, entry.SectorId));
                    }
                    if (string.IsNullOrWhiteSpace(entry.MaterialPath))
                    {
                        errors.Add(string.Format("sector {0}: sky material path is not set", entry.SectorId));
                    }
                }
            }
            // Runs even when source is null, so a null table reports each required sector as
            // missing.
            for (int r = 0; r < requiredSectors.Count; r++)
            {
                if (!ids.Contains(requiredSectors[r]))
                {
                    errors.Add(string.Format("no entry for sector {0}", requiredSectors[r]));
                }
            }
            return errors;
        }

        internal void SetEntries(Entry[] value)
        {
            // Null becomes an empty array so the table never stores null from here.
            entries = value ?? Array.Empty<Entry>();
        }

        internal static SectorSkyDeliveryTable ForTests(params Entry[] es)
        {
            SectorSkyDeliveryTable table = CreateInstance<SectorSkyDeliveryTable>();
            table.entries = es ?? Array.Empty<Entry>();
            return table;
        }

        internal static SectorSkyDeliveryTable ForTests(bool includesBraraRo, params Entry[] es)
        {
            SectorSkyDeliveryTable table = ForTests(es);
            table.includesBraraRo = includesBraraRo;
            return table;
        }
    }
}
