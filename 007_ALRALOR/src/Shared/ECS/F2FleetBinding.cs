using System;
using ALRALOR.Shared.ECS;
namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// F2 фронта fleet: проводка сессии к store состояния бортов. Store и поколение сеанса
    /// подаются снаружи; пересадка к не подготовленному борту отказывает.
    /// </summary>
    public sealed class F2FleetBinding
    {
        public F2ShipRuntimeStore Store { get; }
        public string SessionGeneration { get; }

        public F2FleetBinding(F2ShipRuntimeStore store, string sessionGeneration)
        {
            // The store is shared by reference; ActivateCandidate compares it with the source's
            // store by identity, so a different store instance refuses the switch.
            Store = store ?? throw new ArgumentNullException(nameof(store));
            // Null and empty are both rejected because the generation becomes part of every
            // F2RuntimeKey built for a target ship.
            SessionGeneration = string.IsNullOrEmpty(sessionGeneration) ? throw new ArgumentException("Поколение сеанса обязательно.", nameof(sessionGeneration)) : sessionGeneration;
        }

        /// <summary>Проводка сессии по привязанному источнику (F2-ресивер); нет привязки → null
        /// (legacy пересадка).</summary>
        public static F2FleetBinding FromSource(GameEntity source)
        {
            // A source without the power/thermal component yields no binding, and callers then
            // take the path without F2.
            if (!source.hasPowerThermalRuntime)
            {
                return null;
            }
            var runtime = source.powerThermalRuntime;
            return new F2FleetBinding(runtime.Store, runtime.Key.SessionGeneration);
        }
    }
}
