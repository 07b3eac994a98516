using Google.Protobuf;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.ECS.Serialization
{
    /// <summary>
    /// Расширения для сериализации ECS компонентов через Protobuf
    /// Конвентируем наши компоненты ↔ Protobuf сообщения вручную для контроля точности
    /// </summary>
    public static class ProtoExtensions
    {
        /// <summary>
        /// Components are copied as-is from the float fields, with no scaling or rounding.
        /// </summary>
        public static Vector2 ToVector2(this Vector2Proto proto)
            => new Vector2(proto.X, proto.Y);
    }
}
