using System.Collections.Generic;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.17.0 / bd U2-2ij: хранилище видов сущностей по id
    /// (<see cref="RemoteEntityKind"/>). Классификатор
    /// ничего о нем не знает — чистая функция <see cref="EntityKindClassifier"/>.
    /// Записи удаляются только явными вызовами, никогда "по таймауту".
    /// Используется только на главном потоке.
    /// </summary>
    public sealed class EntityKindRegistry
    {
        private readonly Dictionary<uint, RemoteEntityKind> _kinds = new Dictionary<uint, RemoteEntityKind>();

        public int Count => _kinds.Count;

        /// <summary>Присвоить или обновить вид сущности.</summary>
        public void Set(uint entityId, RemoteEntityKind kind)
        {
            _kinds[entityId] = kind;
        }

        /// <summary>Получить вид сущности. False и значение по умолчанию, если id не привязан ни к чему.</summary>
        public bool TryGet(uint entityId, out RemoteEntityKind kind)
        {
            return _kinds.TryGetValue(entityId, out kind);
        }

        /// <summary>
        /// Удалить записи только для переданных сущностей. Потребители разделяют один registry с
        /// разными EntityStateStore: прибывший корабль не должен стирать тип стабильной станции другого store.
        /// Возвращает количество удалённых записей.
        /// </summary>
        public int RemoveEntities(IReadOnlyCollection<uint> entityIds)
        {
            // A null or empty collection removes nothing and returns 0.
            if (entityIds == null || entityIds.Count == 0) return 0;
            var removed = 0;
            foreach (var id in entityIds)
            {
                if (_kinds.Remove(id)) removed++;
            }
            return removed;
        }

        /// <summary>
        /// Удалить записи для сущностей, НЕ перечисленных в <paramref name="activeIds"/>.
        /// </summary>
        public void RemoveMissing(IReadOnlyCollection<uint> activeIds)
        {
            if (activeIds == null) return;
            // A HashSet passed in is used as is; any other collection is copied once for O(1)
            // lookups.
            var keep = activeIds as HashSet<uint> ?? new HashSet<uint>(activeIds);
            // Keys are gathered first because a Dictionary cannot be changed while its keys are
            // enumerated.
            List<uint> toRemove = null;
            foreach (var id in _kinds.Keys)
            {
                if (!keep.Contains(id))
                {
                    toRemove ??= new List<uint>();
                    toRemove.Add(id);
                }
            }
            if (toRemove == null) return;
            foreach (var id in toRemove) _kinds.Remove(id);
        }

        /// <summary>
        /// Сбросить все записи (смена сессии).
        /// </summary>
        public void ResetForSession()
        {
            _kinds.Clear();
        }

        /// <summary>Все записи id → вид сущности.</summary>
        public IEnumerable<KeyValuePair<uint, RemoteEntityKind>> Entries => _kinds;
    }
}
