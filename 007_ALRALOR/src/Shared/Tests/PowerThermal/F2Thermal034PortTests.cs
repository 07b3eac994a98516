/*
 * NUnit tests for the F2 ship-profile packages that the test output ships under
 * configs/f2-ship-profiles. Most tests load the three accepted profiles through Accepted and
 * F2ShipProfilePackage.Parse, then check their numbers, their schema round trips through
 * GovernorSchemaV03.Encode and ReadProfile or ReadState, or their runtime behaviour in
 * F2ModuleDurability.PreTick and F2ShipLifecycle.Settle. Other tests resolve profiles by ship
 * through F2ShipProfileLoader and ShipCatalogLoader, or compare them with a reference fixture.
 * Every call to Accepted rereads its file, so each test starts from the values on disk even when
 * an earlier test edited a parsed tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    using Math = System.Math;
    public class F2Thermal034PortTests
    {
        /// <summary>
        /// Built from AppContext.BaseDirectory, so the profile JSON files must be copied into the
        /// test output folder.
        /// </summary>
        internal static string DirectoryPath => Path.Combine(AppContext.BaseDirectory, "configs", "f2-ship-profiles");
        /// <summary>
        /// Parses f2_ship_profile_{name}_v0.1.json into an untyped tree, with strizh as the
        /// default. Callers cast the result to IDictionary when they need to edit it before
        /// parsing.
        /// </summary>
        internal static object Accepted(string name = "strizh") =>
            F2JsonTree.Parse(File.ReadAllText(Path.Combine(DirectoryPath, $"f2_ship_profile_{name}_v0.1.json")));

        [TestCase("strizh")]
        [TestCase("diesel_pony")]
        [TestCase("severin_mir")]
        public void AcceptedPhysicalPackagesLoadWithoutChangingTheirNumbers(string name)
        {
            // Runtime use is requested here, so the package must also report RuntimeAuthorization
            // as true.
            var package = F2ShipProfilePackage.Parse(Accepted(name), F2ProfileUse.Runtime);
            Assert.That(package.PackageVersion, Is.EqualTo("u2-f2-ship-profiles/0.5"));
            Assert.That(package.Status, Is.EqualTo("approved"));
            Assert.That(package.RuntimeAuthorization, Is.True);
            // Checks the ship-level temperatures first and then those of each module, so every
            // thermal block in the governor is covered.
            foreach (var thermal in new[] { package.Flight.Governor.ship.temperatures }.Concat(package.Flight.Governor.modules.Select(static m => m.temperatures)))
            {
                // In the accepted data, each restart limit sits exactly on the matching working
                // bound.
                Assert.That(thermal.restartColdK.value, Is.EqualTo(thermal.workLowK.value));
                Assert.That(thermal.restartHotK.value, Is.EqualTo(thermal.workHighK.value));
            }
            Assert.That(package.QualificationStatus, Is.EqualTo("PASS"), "допуск PO, не результат Q-1…Q-9");
        }

        // Restart limits placed exactly on the working-range boundaries must be accepted by the schema.
        [TestCase("strizh")]
        [TestCase("diesel_pony")]
        [TestCase("severin_mir")]
        public void SchemaAcceptsRestartExactlyAtWorkingBoundaries(string name)
        {
            var document = (IDictionary<string, object>)Accepted(name);
            // ReadProfile returns a result holding ok, errors and value. The null-forgiving value
            // assumes the accepted file already reads cleanly.
            var profile = GovernorSchemaV03.ReadProfile(document["governorProfile"]).value!;
            foreach (var thermal in new[] { profile.ship.temperatures }.Concat(profile.modules.Select(static m => m.temperatures)))
            {
                thermal.restartColdK.value = thermal.workLowK.value;
                thermal.restartHotK.value = thermal.workHighK.value;
            }
            // The edited profile is encoded back into the tree and read again, so validation runs
            // on the encoded form and not on the edited object.
            document["governorProfile"] = GovernorSchemaV03.Encode(profile);
            var checked_ = GovernorSchemaV03.ReadProfile(document["governorProfile"]);
            // On failure, the message lists each error as path:code, with the errors joined by
            // semicolons.
            Assert.That(checked_.ok, Is.True, string.Join(";", Array.ConvertAll(checked_.errors, static x => x.path + ":" + x.code)));
        }

        [Test]
        public void RuntimeCatalogIsDeliveredEntirelyFromConfigs()
        {
            var catalog = F2ShipProfileLoader.LoadFromDirectory(DirectoryPath);
            // The catalog is built only from the directory, so exactly the three profile files
            // must be present.
            Assert.That(catalog.Count, Is.EqualTo(3));
            // The current revision of strizh is expected to be q1-accepted.5.
            Assert.That(catalog.Resolve("strizh", 1, "strizh", F2ProfileUse.Qualification).Revision, Is.EqualTo("q1-accepted.5"));
        }

        [Test]
        public void CurrentShipMassIsDerivedFromAcceptedAssembly()
        {
            var root = WorldContentTestSetup.DiscoveryRoot;
            // The hull file is loaded together with the profile directory, so the catalog can take
            // the hull mass from the assembly.
            var config = ShipCatalogLoader.LoadFromFile(root.Resolve("ships/strizh.json"), root.Resolve("f2-ship-profiles"));
            var profile = F2ShipProfileLoader.LoadFromDirectory(DirectoryPath).Resolve("strizh", 1, "strizh", F2ProfileUse.Qualification);
            // DryMass_t is in tonnes, so it is multiplied by 1000 before it is compared with the
            // profile's kilograms.
            Assert.That(config.Hull.DryMass_t * 1000f, Is.EqualTo(profile.FlightDryMassKg));
        }

        [Test]
        public void ExactHistoricalProfileIsIndependentOfCurrent()
        {
            var catalog = F2ShipProfileLoader.LoadFromDirectory(DirectoryPath);
            // ResolveExact picks a named revision instead of the current one. This older candidate
            // must keep its own 50000 kg dry mass.
            var old = catalog.ResolveExact("strizh", 1, "strizh", "f2-profile:strizh", "q1-candidate.2", F2ProfileUse.Persistence);
            Assert.That(old.Revision, Is.EqualTo("q1-candidate.2"));
            Assert.That(old.FlightDryMassKg, Is.EqualTo(50000f));
            Assert.That(catalog.Resolve("strizh", 1, "strizh", F2ProfileUse.Qualification).FlightDryMassKg, Is.Not.EqualTo(old.FlightDryMassKg));
            // Asking for a revision that does not exist must raise a refusal and must not fall
            // back to another revision.
            Assert.Throws<F2FlightRefusalException>(() =>
                catalog.ResolveExact("strizh", 1, "strizh", "f2-profile:strizh", "unavailable", F2ProfileUse.Persistence));
        }

        [TestCase("strizh")]
        [TestCase("diesel_pony")]
        [TestCase("severin_mir")]
        public void TypedAndTreeStateValidatorsAgreeOnAcceptedRestartAndInvalidState(string name)
        {
            var p = F2ShipProfilePackage.Parse(Accepted(name), F2ProfileUse.Qualification);
            var profile = p.Flight.Governor;
            var state = p.InitialState(19);
            // The tree path encodes the state and reads it back against the profile. The typed
            // path checks the state object directly. Both must accept a fresh initial state.
            var tree = GovernorSchemaV03.ReadState(GovernorSchemaV03.Encode(state), profile);
            var typed = GovernorSchemaV03.ValidateStateTyped(state, profile);
            Assert.That(tree.ok && typed.ok, Is.True);
            state.shipEnergyJ = double.NaN;
            tree = GovernorSchemaV03.ReadState(GovernorSchemaV03.Encode(state), profile);
            typed = GovernorSchemaV03.ValidateStateTyped(state, profile);
            // The errors are compared as ordered path|code sequences, so both validators must
            // report the same errors in the same order, not only the same number of errors.
            Assert.That(typed.errors.Select(e => e.path + "|" + e.code), Is.EqualTo(tree.errors.Select(e => e.path + "|" + e.code)));
            // Each value is written in turn into the shared profile's restartColdK: the critical
            // low bound, the hot restart limit, the critical high bound and NaN. Every one of them
            // must make the encoded profile fail validation.
            foreach (var temperature in new[] { profile.ship.temperatures.criticalLowK.value, profile.ship.temperatures.restartHotK.value,
                profile.ship.temperatures.criticalHighK.value, double.NaN })
            {
                profile.ship.temperatures.restartColdK.value = temperature;
                Assert.That(GovernorSchemaV03.ReadProfile(GovernorSchemaV03.Encode(profile)).ok, Is.False);
            }
        }

        [TestCase("strizh")]
        [TestCase("diesel_pony")]
        [TestCase("severin_mir")]
        public void AcceptedThermalStopsRestartAtEachModulesWorkingBoundaryWithoutResettingState(string name)
        {
            var p = F2ShipProfilePackage.Parse(Accepted(name), F2ProfileUse.Qualification);
            foreach (var module in p.Flight.Governor.modules)
            {
                foreach (var hot in new[] { false, true })
                {
                    var t = module.temperatures;
                    // bound is the working edge the latch is released against: workHighK for a hot
                    // trip and workLowK for a cold one.
                    var bound = hot ? t.workHighK.value : t.workLowK.value;
                    // Starts from a fresh durability state and ticks once at the critical
                    // temperature, which must set the module's latch for that direction.
                    var stopped = F2ModuleDurability.PreTick(
                        F2ModuleDurabilityStateV1.Initial(p.Flight, p.InitialState(7), 7), p.Flight.Durability,
                        hot ? t.criticalHighK.value : t.criticalLowK.value, 100, 30);
                    var ms = stopped.Module(module.id);
                    Assert.That(ms.ThermalLatch, Is.EqualTo(hot ? F2ThermalLatch.Hot : F2ThermalLatch.Cold), module.id);
                    var ready = ms.ThermalReadyTick;
                    // At the ready tick, a temperature 0.001 K beyond the working bound (above it
                    // for hot, below it for cold) must leave the latch set.
                    Assert.That(F2ModuleDurability.PreTick(stopped, p.Flight.Durability,
                        bound + (hot ? .001 : -.001), ready, 30).Module(module.id).ThermalLatch,
                        Is.Not.EqualTo(F2ThermalLatch.None), module.id);
                    // Exactly at the bound, the latch clears. The RngState and R checks that
                    // follow show that clearing it does not reset the module's other state.
                    var safe = F2ModuleDurability.PreTick(stopped, p.Flight.Durability, bound, ready, 30);
                    Assert.That(safe.Module(module.id).ThermalLatch, Is.EqualTo(F2ThermalLatch.None), module.id);
                    Assert.That(safe.Module(module.id).RngState, Is.EqualTo(ms.RngState));
                    Assert.That(safe.Module(module.id).R, Is.EqualTo(ms.R));
                }
            }
        }
        [TestCase("strizh")]
        [TestCase("diesel_pony")]
        [TestCase("severin_mir")]
        public void PoweredOffHangarExchangesHeatWithoutSpendingStocks(string name)
        {
            var p = F2ShipProfilePackage.Parse(Accepted(name), F2ProfileUse.Qualification);
            var state = p.InitialState(5);
            // Energy is set to heat capacity × 500, so the ship starts at 500 K, which is 200 K
            // above the 300 K hangar.
            state.shipEnergyJ = p.Flight.Governor.ship.heatCapacityJPerK.value * 500;
            // The powered-off ship settles for 3600 seconds of hangar contact.
            var settled = F2ShipLifecycle.Settle(state, p.Flight, 3600);
            var t = GovernorIntegratorV03.ShipTemperature(p.Flight.Governor, settled.shipEnergyJ, settled.shipEnergyRemainderJ);
            Assert.That(p.HangarContact.TemperatureK, Is.EqualTo(300));
            Assert.That(p.HangarContact.ConductanceWPerK, Is.EqualTo(10_000));
            // This is exponential relaxation toward 300 K, T = 300 + 200·exp(−G·t/C). For example,
            // if C were 36,000,000 J/K, the exponent is −1 and T ≈ 373.6 K.
            Assert.That(t, Is.EqualTo(300 + 200 * Math.Exp(-10_000 * 3600 / p.Flight.Governor.ship.heatCapacityJPerK.value)).Within(1e-10));
            Assert.That(t, Is.GreaterThan(300).And.LessThan(500));
            // Charge, resource masses, tick index and rng state must all be unchanged, so settling
            // moves heat only.
            Assert.That(settled.electricalChargeJ, Is.EqualTo(state.electricalChargeJ));
            Assert.That(settled.resourceMassKg.Select(x => x.massKg), Is.EqualTo(state.resourceMassKg.Select(x => x.massKg)));
            Assert.That(settled.tickIndex, Is.EqualTo(state.tickIndex));
            Assert.That(settled.rng.state, Is.EqualTo(state.rng.state));
        }
        // All three ships are checked against the reference mass, heat and channel-energy values.
        [Category("LeftOut")]
        [Test]
        public void UpdatedLabModel01PhysicalOwnersMatchAcceptedCourierInputs()
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory,
                "Tests", "Fixtures", "Thermal034", "model01-reference.json")));
            // Fixture rows are matched to ships by position, so the rows must follow this order
            // and there must be no more than three.
            string[] names = { "strizh", "diesel_pony", "severin_mir" };
            var i = 0;
            foreach (var row in doc.RootElement.GetProperty("rows").EnumerateArray())
            {
                var p = F2ShipProfilePackage.Parse(Accepted(names[i]), F2ProfileUse.Qualification);
                // Only the first row carries activePair. Its two entries share mass and heat
                // capacity, and the first must exceed the second in impulse by more than 2%.
                if (i == 0)
                {
                    var pair = row.GetProperty("activePair");
                    Assert.That(pair[0].GetProperty("dryMassKg").GetDouble(), Is.EqualTo(pair[1].GetProperty("dryMassKg").GetDouble()));
                    Assert.That(pair[0].GetProperty("heatCapacityJPerK").GetDouble(), Is.EqualTo(pair[1].GetProperty("heatCapacityJPerK").GetDouble()));
                    Assert.That(pair[0].GetProperty("impulseNs").GetDouble(), Is.GreaterThan(1.02 * pair[1].GetProperty("impulseNs").GetDouble()));
                }
                // The second and third ships carry 1000 kg more than their fixture rows. At 470
                // J/K per kg, that adds 470,000 J/K to their heat capacity.
                var extraF1Mass = i == 0 ? 0d : 1000;
                Assert.That(p.FlightDryMassKg, Is.EqualTo((float)(row.GetProperty("dryMassKg").GetDouble() + extraF1Mass)));
                Assert.That(p.Flight.Governor.ship.heatCapacityJPerK.value, Is.EqualTo(row.GetProperty("heatCapacityJPerK").GetDouble() + extraF1Mass * 470).Within(1e-3));
                foreach (var engine in row.GetProperty("engine").EnumerateArray())
                {
                    // The fixture id loses its first four characters and gains the prefix engine-,
                    // so "eng:main" becomes "engine-main". id[7..] then strips engine- again to
                    // form the ChannelFuel key.
                    var id = "engine-" + engine.GetProperty("id").GetString()![4..];
                    var m = p.Flight.Governor.modules.Single(x => x.id == id);
                    var force = p.ChannelFuel[id[7..]].Item2;
                    var alpha = engine.GetProperty("alpha").GetDouble();
                    var eta = engine.GetProperty("efficiency").GetDouble() * engine.GetProperty("pathEfficiency").GetDouble();
                    Assert.That(engine.GetProperty("hostFraction").GetDouble(), Is.EqualTo(.4));
                    // The expected cap is force·alpha·43e6·eta. massKgPerJ is the reciprocal of
                    // 43e6·eta, and aux heat is 0.4·(1/eta − 1). For example, eta 0.8 gives an aux
                    // heat of 0.1 J/J.
                    Assert.That(m.capW.value, Is.EqualTo(force * alpha * 43e6 * eta).Within(1e-6));
                    Assert.That(m.massKgPerJ.value, Is.EqualTo(1 / (43e6 * eta)).Within(1e-20));
                    Assert.That(m.auxHeatJPerJ.value, Is.EqualTo(.4 * (1 / eta - 1)).Within(1e-12));
                }
                foreach (var s in row.GetProperty("surfaces").EnumerateArray())
                {
                    // hull:passive-radiator maps to the fixed hull surface, and any other fixture
                    // id maps to surface-radiator-1.
                    var id = s.GetProperty("id").GetString() == "hull:passive-radiator" ? "surface-hull-fixed-passive" : "surface-radiator-1";
                    var surface = p.Flight.Governor.surfaces.Single(x => x.id == id);
                    var area = s.GetProperty("areaM2").GetDouble();
                    var emissivity = s.GetProperty("emissivity").GetDouble();
                    Assert.That(surface.areaM2.value * surface.emissivity.value, Is.EqualTo(area * emissivity));
                    // The expected value is Stefan–Boltzmann emission between 490 K and 3 K,
                    // divided by 30 to match the 1/30 argument.
                    Assert.That(GovernorIntegratorV03.SignedRadiation(surface, 490, 3, 1d / 30),
                        Is.EqualTo(5.670374419e-8 * area * emissivity * (Math.Pow(490, 4) - Math.Pow(3, 4)) / 30).Within(1e-7));
                }
                // The reference step's total energy residual must be smaller than 1e-5 J in
                // magnitude.
                Assert.That(Math.Abs(row.GetProperty("step").GetProperty("telemetry").GetProperty("totalResidualJ").GetDouble()), Is.LessThan(1e-5));
                i++;
            }
        }

        [Test]
        public void AssemblyLedgerRejectsDuplicateInstanceAndConflictingAuthoredMass()
        {
            var raw = (IDictionary<string, object>)Accepted();
            var ledger = (IDictionary<string, object>)raw["massLedger"];
            var instances = (object[])ledger["instances"];
            // Appending a copy of the first instance creates a duplicate in the mass ledger.
            // Parsing must refuse it with the code INVALID_PROFILE.
            ledger["instances"] = instances.Concat(new[] { instances[0] }).ToArray();
            Assert.That(Assert.Throws<F2FlightRefusalException>(() =>
                F2ShipProfilePackage.Parse(raw, F2ProfileUse.Qualification))!.Code, Is.EqualTo("INVALID_PROFILE"));

            // A GUID-named file in the temp folder keeps test runs from colliding. The finally
            // block removes it even when the assertion fails.
            var path = Path.Combine(Path.GetTempPath(), "u2-assembly-conflict-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                var hull = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "configs", "ships", "strizh.json")))!;
                // Overwrites the authored hull mass with 50 t. Loading that hull must then raise
                // an ArgumentException that mentions a conflict.
                hull["hull"]!["dryMass_t"] = 50;
                File.WriteAllText(path, hull.ToJsonString());
                Assert.That(Assert.Throws<ArgumentException>(() =>
                    ShipCatalogLoader.LoadFromFile(path))!.Message, Does.Contain("conflicts"));
            }
            finally { File.Delete(path); }
        }
    }
}
