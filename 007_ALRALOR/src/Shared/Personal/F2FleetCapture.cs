using System;
using System.Linq;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Personal {
    /// <summary>
    /// F2 is the first client-owned checkpoint stream.
    /// Residency supplies the capture,
    /// while stream identity and version produce the stale reject and equivalent replay required by authority checkpoints.
    /// The version visits only live ECS residents,
    /// so cached values advance by one storage edge while untouched ships keep their existing envelope.
    /// </summary>
    public static class F2FleetCapture {
        /// <summary>Publish the live residency without rewriting untouched checkpoints.</summary>
        public static void Fill(OwnedFleetData fleet, GameEntity player, bool activeOnly) {
            if (!player.hasPowerThermalRuntime)
                return;
            var store = player.powerThermalRuntime.Store;
            var generation = player.powerThermalRuntime.Key.SessionGeneration;
            foreach (var ship in fleet.Ships) {
                // With activeOnly set, parked ships keep their stored checkpoints untouched.
                if (activeOnly && ship.ShipInstanceId != fleet.ActiveShipInstanceId)
                    continue;
                var key = new F2RuntimeKey(generation, ship.ShipInstanceId);
                // A ship that has no resident runtime keeps its existing checkpoint.
                if (!store.Contains(key))
                    continue;
                var version = store.StateVersion(key);
                // A checkpoint is rebuilt only when its generation or version differs, so
                // unchanged ships are not rewritten.
                if (ship.F2 is null || ship.F2.SourceGeneration != generation || ship.F2.SourceVersion != version)
                    ship.F2 = F2ShipCheckpointData.FromStore(store.Checkpoint(key), generation, version);
            }
        }
    }
}
