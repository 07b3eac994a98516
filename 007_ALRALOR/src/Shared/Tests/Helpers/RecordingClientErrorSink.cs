using System.Collections.Generic;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;

namespace ALRALOR.Shared.Tests.Helpers
{
    /// <summary>
    /// Приёмник отказов downlink'а, записывающий каждый отказ для проверки в тестах.
    /// Сериализации нет — запись полей отказа достаточна, чтобы проверить, что отказ ушёл владельцу и о чём он сказал.
    /// </summary>
    public sealed class RecordingClientErrorSink : IClientErrorSink
    {
        /// <summary>Все записанные отказы в порядке отправки.</summary>
        public readonly List<RecordedError> Errors = new();

        /// <summary>Записанный отказ ровно с тем, что ушло бы на проводе.</summary>
        public sealed class RecordedError
        {
            public GameEntity Entity;
            public uint RequestKind;
            /// <summary>
            /// Empty-string defaults keep Reason and Detail non-null when a RecordedError is built
            /// without them.
            /// </summary>
            public string Reason = string.Empty;
            public string Detail = string.Empty;
        }

        /// <inheritdoc />
        public void SendClientError(GameEntity playerEntity, uint requestKind, string reason, string detail)
        {
            // Every call is appended, including repeats, so CountFor sees duplicate errors and
            // Errors keeps send order.
            Errors.Add(new RecordedError
            {
                Entity = playerEntity,
                RequestKind = requestKind,
                Reason = reason,
                Detail = detail,
            });
        }

        /// <summary>Очищает записанные отказы — между проверочными шагами того же теста.</summary>
        public void Clear() => Errors.Clear();

        /// <summary>Последний отказ, адресованный указанной сущности, или null, если его не было.</summary>
        public RecordedError LastFor(GameEntity entity)
        {
            // Scans backwards so the first match is the most recent error for that entity.
            for (int i = Errors.Count - 1; i >= 0; i--)
            {
                // Compares references, so only errors sent to this exact entity instance count.
                if (Errors[i].Entity == entity)
                {
                    return Errors[i];
                }
            }

            // No error for the entity gives null, not an exception; tests can assert on null
            // directly.
            return null;
        }

        /// <summary>Сколько отказов адресовано указанной сущности за всё время записи.</summary>
        public int CountFor(GameEntity entity)
        {
            int count = 0;
            foreach (var error in Errors)
            {
                if (error.Entity == entity)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
