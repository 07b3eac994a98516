/*
 * Builds ready-made test fixtures, each holding a runtime store, key, entity, world and flight
 * profile, and drives each one into one of six named states. All yields one synthetic ship per
 * state first, then one candidate per state for every packaged ship profile, which is read from
 * disk and run through a qualification start. Synthetic and Candidate each seed their own store,
 * then hand the fixture to Drive, which applies any extra steps the state needs. Tree serialises
 * the store's current checkpoint, so callers read it after setup is done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.ECS;
using ALRALOR.Shared.Tests.PowerThermal;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;
using ALRALOR.Shared.Tests.PowerThermal.Qualification;

namespace ALRALOR.Shared.Tests.Network
{
    /// <summary>EXEC-01 anchor fixtures (s04b-pony-anchor-fixtures-01). Never
    /// regenerate accepted expected anchors from a run that fails closed.</summary>
    internal static class F2AnchorFixtures
    {
        /// <summary>
        /// Order sets the order fixtures are yielded for each source; Drive has no case for
        /// "start", "empty-fuel" or "partial-charge", so those differ only in how they are seeded.
        /// </summary>
        internal static readonly string[] States = {
            "start", "empty-fuel", "partial-charge", "zero-work",
            "stopped-restart-queued", "docked-hangar"
        };

        /// <summary>
        /// Holds the live objects from one setup; nothing here is copied, so later ticks on World
        /// change what Tree returns.
        /// </summary>
        internal sealed class Fixture
        {
            public string Name = "";
            public F2ShipRuntimeStore Store = null!;
            public F2RuntimeKey Key;
            public GameEntity Entity = null!;
            public GameWorld World = null!;
            public F2FlightProfile Profile = null!;
            /// <summary>Source package bytes (external fixture only).</summary>
            public byte[]? PackageBytes;

            /// <summary>
            /// Takes a fresh checkpoint on each call rather than one cached at setup.
            /// </summary>
            public object Tree() => Store.Checkpoint(Key).ToTree();
        }

        /// <summary>
        /// Lazy: a file is read only when enumeration reaches its entry, so a missing profile file
        /// throws during iteration, not here.
        /// </summary>
        internal static IEnumerable<Fixture> All()
        {
            foreach (string state in States) yield return Synthetic(state);

            F2ShipProfileCatalog catalog = F2ShipProfilePackageTests.Catalog();
            foreach ((string name, int tech, string id, string file) in F2ShipProfilePackageTests.Entries())
            {
                // The fourth element of the entry passed on is the SHA-256 of the bytes just read,
                // in place of the file name.
                byte[] bytes = File.ReadAllBytes(
                    Path.Combine(F2ShipProfilePackageTests.ProfilesDir, file));
                (string, int, string, string) entry = (name, tech, id,
                    F2ShipProfileCatalog.Sha256(bytes));
                foreach (string state in States)
                    yield return Candidate(catalog, entry, bytes, state);
            }
        }

        /// <summary>
        /// Every synthetic fixture uses KeyA and a ship at (100, -50); only fuel and charge vary
        /// with state.
        /// </summary>
        private static Fixture Synthetic(string state)
        {
            var store = new F2ShipRuntimeStore();
            GameWorld world = F2GameAdapterTests.World(F2GameAdapterTests.Options(store));
            GameEntity e = F2GameAdapterTests.Ship(world, new ALRALOR.Shared.Math.Vector2(100f, -50f));
            F2RuntimeKey key = F2GameAdapterTests.KeyA;
            // Fuel is 0 kg for "empty-fuel", else 120 kg; charge is 600000 J for "partial-charge",
            // else 1500000 J.
            var options = new F2SyntheticFlightProfiles.Options
            {
                FuelKg = state == "empty-fuel" ? 0.0 : 120.0,
                ChargeJ = state == "partial-charge" ? 600000.0 : 1500000.0
            };
            F2GameAdapterTests.Seed(store, key, options);
            // Profile is read from the store only after seeding and binding.
            store.Bind(world, e, key);

            var fixture = new Fixture
            {
                Name = "synthetic/" + state, Store = store, Key = key, Entity = e,
                World = world, Profile = store.Profile(key)
            };
            // The damage of 1.5 to "prop-reverse" is used only when the state is
            // "stopped-restart-queued".
            Drive(fixture, state, "prop-reverse", 1.5);
            return fixture;
        }

        private static Fixture Candidate(
            F2ShipProfileCatalog catalog, (string, int, string, string) entry,
            byte[] bytes, string state)
        {
            // Governor seed per state: "empty-fuel" zeroes every resource mass, "partial-charge"
            // scales charge to 37% (1000000 J becomes 370000 J), and every other state passes
            // null.
            Func<ALRALOR.Shared.PowerThermal.GovernorStateV03, ALRALOR.Shared.PowerThermal.GovernorStateV03>? seed =
                state switch
                {
                    "empty-fuel" => g =>
                    {
                        foreach (var r in g.resourceMassKg) r.massKg = 0.0;
                        return g;
                    },
                    "partial-charge" => g =>
                    {
                        g.electricalChargeJ *= 0.37;
                        return g;
                    },
                    _ => null
                };
            F2QualificationRun run = F2QualificationRun.Start(catalog, entry, 300, seed,
                "Normal", false, 20261025u, null, null, null, 0, 0);
            // Name is the profile id (entry.Item3) plus the state.
            var fixture = new Fixture
            {
                Name = entry.Item3 + "/" + state, Store = run.Store, Key = run.Key,
                Entity = run.Entity, World = run.World, Profile = run.Store.Profile(run.Key),
                PackageBytes = bytes
            };
            // First throws if every module in the profile is vital.
            F2ModuleDurabilityProfile module = fixture.Profile.Durability.Modules
                .First(m => !m.IsVital);
            // Damage is the module's current R plus half its emergency depth fraction, e.g. R 0.2
            // and fraction 0.3 give 0.35.
            double baseR = run.Store.DurabilityState(run.Key).Module(module.ModuleId).R;
            Drive(fixture, state, module.ModuleId,
                baseR + module.EmergencyDepthFraction / 2.0);
            return fixture;
        }

        /// <summary>
        /// Applies the state's extra steps to an already seeded fixture; states with no case are
        /// left as seeded.
        /// </summary>
        private static void Drive(Fixture f, string state, string moduleId, double damage)
        {
            switch (state)
            {
                case "zero-work":
                    // Sixty ticks with all-zero pilot input each.
                    for (int i = 0; i < 60; i++) { Idle(f.Entity); f.World.Execute(); }
                    break;
                case "stopped-restart-queued":
                    // Damage is queued and one idle tick executed before the restart is submitted.
                    f.Store.QueueDamage(f.Key, moduleId, damage);
                    Idle(f.Entity);
                    f.World.Execute();
                    ALRALOR.Shared.PowerThermal.Flight.F2NotRestartableReason _;
                    // The intent copies session and ship from the key, with control version and
                    // sequence both 1; the not-restartable reason is discarded.
                    F2RestartIntentResult result = f.Store.SubmitRestart(
                        new ALRALOR.Shared.PowerThermal.Flight.F2ModuleRestartIntent
                            { SessionGeneration = f.Key.SessionGeneration,
                              ShipInstanceId = f.Key.ShipInstanceId,
                              ControlVersion = 1, ModuleId = moduleId, Sequence = 1 },
                        f.Key, 1, out _);
                    // Any result other than Queued stops fixture creation with the fixture name
                    // and the result.
                    if (result != F2RestartIntentResult.Queued)
                        throw new InvalidOperationException(f.Name + ": RESTART не поставлен в очередь (" + result + ")");
                    break;
                case "docked-hangar":
                    // A false return from EnterHangar stops fixture creation.
                    if (!f.Store.EnterHangar(f.Key, 1761500000000L))
                        throw new InvalidOperationException(f.Name + ": интервал ангара не открыт");
                    break;
            }
        }

        private static void Idle(ALRALOR.Shared.ECS.GameEntity e) =>
            e.SetLastPilotInput(0, 0, 0, 0);
    }
}
