using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Запечённый каталог JSON-данных объектов неба по секторам. Чтение записи делегируется
    /// переданному читателю; прочитанные данные кэшируются по JSON записи и читателю.
    /// Повтор сектора в каталоге — ошибка чтения.
    /// </summary>
    public sealed class SectorObjectsCatalog : ScriptableObject
    {
        /// <summary>
        /// The name under which the catalogue is loaded from Resources.
        /// </summary>
        public const string ResourcePath = "SectorObjectsCatalog";

        [Serializable]
        public struct Entry
        {
            public int SectorId;
            public string ObjectsJson;
        }

        [SerializeField] private Entry[] entries = Array.Empty<Entry>();

        /// <summary>Кэш прочитанных данных по сектору; сбрасывается при изменении или выгрузке asset'а.</summary>
        private readonly Dictionary<int, CachedObjects> cache = new Dictionary<int, CachedObjects>();

        /// <summary>Копия записей (каталог пишут через сериализованный список).</summary>
        public Entry[] Entries => (Entry[])(entries ?? Array.Empty<Entry>()).Clone();

        /// <summary>
        /// Объекты сектора из записи каталога, прочитанные <paramref name="reader"/>.
        /// При <c>false</c> <paramref name="error"/> описывает причину: повтор сектора, нет записи,
        /// нет читателя или ошибка чтения.
        /// </summary>
        public bool TryRead(int sectorId, ISectorObjectsReader reader, out SectorObjects objects, out string error)
        {
            objects = null;
            error = string.Empty;

            string json = null;
            bool found = false;
            // The whole array is scanned rather than stopping at the first match, so that
            // duplicate ids are always reported.
            foreach (var e in entries ?? Array.Empty<Entry>())
            {
                if (e.SectorId != sectorId)
                {
                    continue;
                }

                if (found)
                {
                    error = $"повтор сектора {sectorId} в SectorObjectsCatalog";
                    return false;
                }

                found = true;
                json = e.ObjectsJson;
            }

            // Ids of zero or below are always treated as absent, even if an entry exists for them.
            if (sectorId <= 0 || string.IsNullOrEmpty(json))
            {
                error = $"нет данных сектора {sectorId} в SectorObjectsCatalog";
            }
            else if (reader == null)
            {
                error = "читатель данных сектора не подключён (SectorObjectsReaders.Default)";
            }
            else
            {
                // A cache hit requires the same JSON text and the same reader instance. Edited
                // text or a different reader forces a fresh read.
                if (cache.TryGetValue(sectorId, out var cached)
                    && string.Equals(cached.Source, json, StringComparison.Ordinal)
                    && ReferenceEquals(cached.Reader, reader))
                {
                    objects = cached.Objects;
                    return true;
                }

                // The result is also rejected if it is null or belongs to another sector, even
                // when the reader reports success.
                if (reader.TryRead(sectorId, json, out var read, out error) && read != null && read.SectorId == sectorId)
                {
                    cache[sectorId] = new CachedObjects { Source = json, Reader = reader, Objects = read };
                    objects = read;
                    return true;
                }

                // A reader that fails without giving a reason gets this fallback message.
                if (string.IsNullOrEmpty(error))
                {
                    error = $"данные не принадлежат сектору {sectorId}";
                }
            }

            // On any failure, a stale cached result for this sector is dropped.
            cache.Remove(sectorId);
            return false;
        }

        private void OnValidate()
        {
            // Edits in the inspector can change the JSON without the cache noticing, so the cache
            // is cleared.
            cache.Clear();
        }

        private void OnDisable()
        {
            cache.Clear();
        }

        private sealed class CachedObjects
        {
            internal string Source;
            internal ISectorObjectsReader Reader;
            internal SectorObjects Objects;
        }
    }
}
