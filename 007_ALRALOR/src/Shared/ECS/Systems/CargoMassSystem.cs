/*
 * Recomputes a ship's mass and moment of inertia from hull dry mass plus cargo, and rescales
 * momentum so that velocity is unchanged. With the adapter flag set, entities that
 * F2FlightSystem.StepsThisTick reports are skipped. When a PowerThermalRuntime is present,
 * F2FlightMass.Compute produces the final mass and inertia from that mass plus the stored resource
 * mass.
 */
using Entitas;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.ECS.Systems
{
    public sealed class CargoMassSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly bool _f2Adapter;
        public CargoMassSystem(GameContext context, bool f2Adapter = false)
        {
            _context = context;
            _f2Adapter = f2Adapter;
        }

        public void Execute()
        {
            foreach (var e in _context.GetEntities(GameMatcher.CargoHold))
                if (!_f2Adapter || !F2FlightSystem.StepsThisTick(e))
                    Refresh(e);
        }

        public static float DryPlusCargoKg(GameEntity entity)
        {
            // Dry mass in tonnes becomes kilograms, then each cargo amount is multiplied by 600: 2
            // t dry with one entry of 3 gives 2000 + 1800 = 3800 kg.
            float mass = entity.shipConfig.Config.Hull.DryMass_t * 1000f;
            foreach (float kg in entity.cargoHold.Bay.Contents.Values)
                mass += kg * 600f;
            return mass;
        }

        public static void Refresh(GameEntity entity)
        {
            if (!entity.hasCargoHold || !entity.hasShipConfig || !entity.hasMass)
                return;

            var ship = entity.shipConfig.Config;
            float mass = DryPlusCargoKg(entity);
            // This is the moment of inertia of a uniform rectangle, m(L² + W²)/12; 3800 kg with L
            // = 10 and W = 4 gives about 36 733 kg·m².
            float inertia = mass *
                (ship.Geometry.Length_m * ship.Geometry.Length_m +
                    ship.Geometry.Width_m * ship.Geometry.Width_m) / 12f;
            if (entity.hasPowerThermalRuntime)
            {
                var thermal = entity.powerThermalRuntime;
                F2FlightMass.Compute(
                    mass,
                    thermal.Store.ResourceMassKg(thermal.Key),
                    ship.Geometry.Length_m,
                    ship.Geometry.Width_m,
                    out mass,
                    out inertia);
            }
            // The values are compared exactly, so the write is skipped only when both are
            // bit-for-bit unchanged.
            if (entity.mass.Mass_kg == mass && entity.mass.Inertia_kgm2 == inertia)
                return;

            // Momentum is scaled by new mass over old mass before the old values are overwritten,
            // which keeps momentum divided by mass, the velocity, the same.
            if (entity.hasMomentum)
                entity.ReplaceMomentum(
                    entity.momentum.Linear * (mass / entity.mass.Mass_kg),
                    entity.momentum.Angular * (inertia / entity.mass.Inertia_kgm2));
            // The values are assigned in place rather than through ReplaceMass, so no
            // component-replaced event fires for the mass change.
            entity.mass.Mass_kg = mass;
            entity.mass.Inertia_kgm2 = inertia;
        }
    }
}
