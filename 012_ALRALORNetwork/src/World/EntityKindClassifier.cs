using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// 0.17.0 / bd U2-2ij: классификатор вида сущности по наличию полей снимка
    /// (<see cref="RemoteEntityKind"/>). Чистая функция без состояния — отдельный класс для
    /// стыковки с registry и изолированного тестирования.
    /// </summary>
    public static class EntityKindClassifier
    {
        public static RemoteEntityKind Classify(EntitySnapshotProto e)
        {
            if (e == null) return RemoteEntityKind.Unknown;
            return Classify(e.Velocity != null, e.Health != null, e.ControlState != null);
        }

        /// <summary>Перегрузка для тестов и доменных потребителей без прямого доступа к proto-message.</summary>
        public static RemoteEntityKind Classify(bool hasVelocity, bool hasHealth, bool hasControlState)
        {
            // The checks run in order: no velocity means InactiveShip whatever else is present.
            if (!hasVelocity) return RemoteEntityKind.InactiveShip;
            if (!hasHealth && !hasControlState) return RemoteEntityKind.Station;
            if (hasHealth) return RemoteEntityKind.OtherShip;
            // Velocity with control state but no health matches nothing else and is Unknown.
            return RemoteEntityKind.Unknown;
        }
    }
}
