/*
 * Regression tests that build pairs of game worlds which differ only in sector environment data,
 * drive them with identical inputs for 300 ticks, and require byte-identical ship snapshots, F2
 * store snapshots and HUD readouts on every tick. The other tests check the environment runtime
 * directly: it keeps its own values when the source config is changed afterwards, it rejects an
 * invalid payload instead of substituting defaults, it keeps caller-owned query buffers apart, and
 * it checks the profile envelope either at world construction or at a later bind. Every test that
 * builds a GameWorld destroys its entities in a finally block, so ECS state cannot leak into the
 * next test.
 */
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Tests.ECS;
using RuntimeField = ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Left–right proof: an empty catalog matches the environment without a catalog;
    /// a populated catalog changes ONLY field-owned channels.
    /// </summary>
    public class FieldEmptyEnvironmentRegressionTests
    {
        /// <summary>
        /// Each radius places the ship on the positive x axis. The right world asserts active solar
        /// wind there on every tick, so each case only passes at a position inside the committed
        /// dev ring instance.
        /// </summary>
        [TestCase(31125f)]
        [TestCase(32500f)]
        [TestCase(33875f)]
        public void DevRingDescriptorDoesNotChangeFlightHeatFuelChargeOrHud(float radius)
        {
            // Both stores are seeded the same way, so any later divergence can only come from the
            // world configs.
            var left = new ALRALOR.Shared.ECS.F2ShipRuntimeStore();
            var right = new ALRALOR.Shared.ECS.F2ShipRuntimeStore();
            F2GameAdapterTests.Seed(left);
            F2GameAdapterTests.Seed(right);
            // Both configs are read from the same committed file, so the only difference is the
            // Environment cleared on the hidden copy below.
            var hidden = ALRALOR.Server.Config.SectorConfigLoader.LoadFromFile(SectorTestPaths.CommittedF3DevSectorJson);
            var visible = ALRALOR.Server.Config.SectorConfigLoader.LoadFromFile(SectorTestPaths.CommittedF3DevSectorJson);
            // This guard keeps the comparison meaningful: without exactly one populated instance,
            // equality would not prove that a live field leaves these channels alone.
            Assert.That(visible.Sector!.Environment!.Instances, Has.Length.EqualTo(1));
            hidden.Sector!.Environment = null; // same committed bytes, the runtime-owned exclusion
            // The step is 1/30 s, matching the tick / 30d query time below; for example, tick 150
            // is queried at 5 s.
            var leftWorld = new ALRALOR.Shared.ECS.GameWorld(hidden, 1f / 30f, false, f2Adapter: F2GameAdapterTests.Options(left));
            var rightWorld = new ALRALOR.Shared.ECS.GameWorld(visible, 1f / 30f, false, f2Adapter: F2GameAdapterTests.Options(right));
            try
            {
                var leftShip = F2GameAdapterTests.Ship(leftWorld, new ALRALOR.Shared.Math.Vector2(radius, 0), 1);
                var rightShip = F2GameAdapterTests.Ship(rightWorld, new ALRALOR.Shared.Math.Vector2(radius, 0), 1);
                // Both stores bind under the same key, so the Snapshot and Readout calls below
                // read the matching ship in each world.
                left.Bind(leftWorld, leftShip, F2GameAdapterTests.KeyA);
                right.Bind(rightWorld, rightShip, F2GameAdapterTests.KeyA);
                // A single-slot contribution buffer is reused for every query; it only needs room
                // for the one instance.
                var buffer = new RuntimeField.FieldContribution[1];
                for (var tick = 0; tick < 300; tick++)
                {
                    // Inputs are reset identically before each step, so any difference in the
                    // ships after Execute must come from the environment.
                    leftShip.ReplaceFlightAssist(false);
                    rightShip.ReplaceFlightAssist(false);
                    leftShip.SetLastPilotInput(0f, 0f, 0f, 0f);
                    rightShip.SetLastPilotInput(0f, 0f, 0f, 0f);
                    // This proves the field is present at the ship's current position and time
                    // before the outputs are compared; without it, equal outputs could just mean
                    // the ship had left the field.
                    Assert.That(rightWorld.Environment.CreateSource().Query(
                        new RuntimeField.EnvironmentQuery(rightShip.transform2D.Position, tick / 30d), buffer).HasActiveSolarWind, Is.True);
                    // Each world steps independently; the order between them does not matter
                    // because they share no state apart from the fixtures.
                    leftWorld.Execute();
                    rightWorld.Execute();
                    // Field-owned channels are the ONLY allowed delta (none exist yet).
                    Assert.That(ALRALOR.Shared.ECS.Serialization.EntitySerializer.ToSnapshot(rightShip).ToByteArray(),
                        Is.EqualTo(ALRALOR.Shared.ECS.Serialization.EntitySerializer.ToSnapshot(leftShip).ToByteArray()),
                        "flight/" + tick);
                    // Store snapshots are compared as serialized JSON text. The tick suffix in
                    // each message identifies the first tick at which the worlds diverge.
                    Assert.That(System.Text.Json.JsonSerializer.Serialize(right.Snapshot(F2GameAdapterTests.KeyA)),
                        Is.EqualTo(System.Text.Json.JsonSerializer.Serialize(left.Snapshot(F2GameAdapterTests.KeyA))),
                        "heat/fuel/charge/" + tick);
                    // The readout for each tick is encoded to wire bytes, so the HUD must match
                    // down to the encoding, not just field by field.
                    Assert.That(ALRALOR.Shared.Network.F2FlightWire.Readout(right.Readout(F2GameAdapterTests.KeyA, 1000, (uint)tick)).ToByteArray(),
                        Is.EqualTo(ALRALOR.Shared.Network.F2FlightWire.Readout(left.Readout(F2GameAdapterTests.KeyA, 1000, (uint)tick)).ToByteArray()),
                        "HUD/" + tick);
                }
            }
            finally
            {
                // Cleanup runs even when an assertion fails partway through the loop.
                leftWorld.Context.DestroyAllEntities();
                rightWorld.Context.DestroyAllEntities();
            }
        }

        /// <summary>
        /// Left has no Environment section at all. Right has one whose Base is the adapter's own
        /// environment object and whose definitions and instances are empty, so the two must behave
        /// identically.
        /// </summary>
        [Test]
        public void EmptyMatches030WithSkyOff()
        {
            var left = new ALRALOR.Shared.ECS.F2ShipRuntimeStore();
            var right = new ALRALOR.Shared.ECS.F2ShipRuntimeStore();
            F2GameAdapterTests.Seed(left);
            F2GameAdapterTests.Seed(right);
            var leftOptions = F2GameAdapterTests.Options(left);
            var rightOptions = F2GameAdapterTests.Options(right);
            var leftConfig = new ALRALOR.Shared.Config.LocationConfig { Sector = new ALRALOR.Shared.Config.SectorConfigData() };
            var rightConfig = new ALRALOR.Shared.Config.LocationConfig { Sector = new ALRALOR.Shared.Config.SectorConfigData { Environment = new ALRALOR.Shared.Config.SectorEnvironmentConfig { Base = rightOptions.Environment, Definitions = System.Array.Empty<RuntimeField.FieldDefinition>(), Instances = System.Array.Empty<RuntimeField.FieldInstance>() } } };
            var left030 = new ALRALOR.Shared.ECS.GameWorld(leftConfig, 1f / 30f, false, f2Adapter: leftOptions);
            var right030 = new ALRALOR.Shared.ECS.GameWorld(rightConfig, 1f / 30f, false, f2Adapter: rightOptions);
            try
            {
                var leftShip = F2GameAdapterTests.Ship(left030, Vector2.Zero);
                var rightShip = F2GameAdapterTests.Ship(right030, Vector2.Zero);
                left.Bind(left030, leftShip, F2GameAdapterTests.KeyA);
                right.Bind(right030, rightShip, F2GameAdapterTests.KeyA);
                // The shared Base object is captured before the run so the test can show
                // afterwards that neither world wrote to it.
                var optionsBefore = System.Text.Json.JsonSerializer.Serialize(rightOptions.Environment);
                for (var tick = 0; tick < 300; tick++)
                {
                    // Drive supplies the same scripted input per tick to both ships, unlike the
                    // zero input in the dev ring test.
                    F2GameAdapterTests.Drive(leftShip, tick);
                    F2GameAdapterTests.Drive(rightShip, tick);
                    left030.Execute();
                    right030.Execute();
                    Assert.That(EntitySerializer.ToSnapshot(rightShip).ToByteArray(),
                        Is.EqualTo(EntitySerializer.ToSnapshot(leftShip).ToByteArray()), "flight/" + tick);
                    Assert.That(System.Text.Json.JsonSerializer.Serialize(right.Snapshot(F2GameAdapterTests.KeyA)),
                        Is.EqualTo(System.Text.Json.JsonSerializer.Serialize(left.Snapshot(F2GameAdapterTests.KeyA))), "F2/" + tick);
                    var ar = ALRALOR.Shared.Network.F2FlightWire.Readout(left.Readout(F2GameAdapterTests.KeyA, 1000, (uint)tick));
                    var br = ALRALOR.Shared.Network.F2FlightWire.Readout(right.Readout(F2GameAdapterTests.KeyA, 1000, (uint)tick));
                    Assert.That(br.ToByteArray(), Is.EqualTo(ar.ToByteArray()), "HUD/" + tick);
                }
                // After 300 ticks, the Base handed to the right world must be unchanged.
                Assert.That(System.Text.Json.JsonSerializer.Serialize(rightOptions.Environment), Is.EqualTo(optionsBefore));
                // An empty section and a missing section must canonicalize to the same bytes and
                // produce an empty dataset.
                Assert.That(left030.Environment.CanonicalBytes, Is.EqualTo(right030.Environment.CanonicalBytes));
                Assert.That(left030.Environment.Dataset.Count, Is.Zero);
                Assert.That(right030.Environment.Dataset.Count, Is.Zero);
            }
            finally
            {
                left030.Context.DestroyAllEntities();
                right030.Context.DestroyAllEntities();
            }
        }

        /// <summary>
        /// A runtime built from no dataset and only a base environment must sample the same
        /// temperature, heating and cooling as a constant source built with 300, 2 and 3.
        /// </summary>
        [Test]
        public void ConstantProviderUnchanged()
        {
            var baseEnv = ALRALOR.Shared.Tests.Config.FieldDatasetAdmissionTests.Base();
            var runtime = RuntimeField.SectorEnvironmentRuntime.Create(null, baseEnv);
            // The base is changed after Create, so the asserts only pass if the runtime kept its
            // own values.
            baseEnv.temperatureK = 999d; // mutating the source cannot change the snapshot
            var constant = new RuntimeField.ConstantEnvironmentSource(300d, 2d, 3d);
            // The times range from 0 to 3600 s to show that the base sample does not vary over
            // time.
            foreach (var time in new[] { 0d, 1d, 30d, 3600d })
            {
                var q = new RuntimeField.EnvironmentQuery(new Vector2(123f, -456f), time);
                // An empty buffer is passed in and ContributionCount must be zero, so no field
                // contributes anything.
                var sample = runtime.CreateSource().Query(q, System.Array.Empty<RuntimeField.FieldContribution>());
                var old = constant.Query(q, System.Array.Empty<RuntimeField.FieldContribution>());
                Assert.That(sample.TemperatureK, Is.EqualTo(old.TemperatureK));
                Assert.That(sample.BaseHeatingW, Is.EqualTo(old.BaseHeatingW));
                Assert.That(sample.BaseCoolingW, Is.EqualTo(old.BaseCoolingW));
                Assert.That(sample.ContributionCount, Is.Zero);
            }
        }

        [Test]
        public void NoFallbackOnInvalidPayload()
        {
            // one bad value → whole sector refused; the refusal is validator-visible
            var config = new ALRALOR.Shared.Config.LocationConfig
            {
                Sector = new ALRALOR.Shared.Config.SectorConfigData { Environment = ALRALOR.Shared.Tests.Config.FieldDatasetAdmissionTests.Section() },
            };
            // A negative temperature makes the section invalid. The test expects a throw rather
            // than a zero or a value borrowed from a field.
            config.Sector.Environment.Base.temperatureK = -1d; // no field value to borrow, no zero default
            // Construction must fail outright, and the validator must report the same problem
            // through an error that mentions "environment".
            Assert.Throws<RuntimeField.FieldValidationException>(
                () => new ALRALOR.Shared.ECS.GameWorld(config, 1f / 30f, enableCollisions: true));
            Assert.That(ALRALOR.Shared.Config.SectorConfigValidator.Validate(config).Errors, Has.Some.Contains("environment"));
        }

        [Test]
        public void WorldOwnsCanonicalDataAndQueryBuffersRemainIndependent()
        {
            var config = new ALRALOR.Shared.Config.LocationConfig
            {
                Sector = new ALRALOR.Shared.Config.SectorConfigData { Environment = ALRALOR.Shared.Tests.Config.FieldDatasetAdmissionTests.Section() },
            };
            var world = new ALRALOR.Shared.ECS.GameWorld(config, 1f / 30f, enableCollisions: false);
            try
            {
                // external mutation of every source object is invisible to the world
                config.Sector.Environment.Base.temperatureK = 999d;
                var thermal = (RuntimeField.ThermalPayload)config.Sector.Environment.Definitions[0].Payload;
                thermal.DeltaTemperatureK = 900d;
                var source = world.Environment.CreateSource();
                var first = new RuntimeField.FieldContribution[1];
                var second = new RuntimeField.FieldContribution[1];
                // Both results equal 300 plus the recorded delta (340 = 300 + 40, 320 = 300 + 20),
                // so neither the 999 base nor the 900 delta reached the world.
                Assert.That(source.Query(new RuntimeField.EnvironmentQuery(Vector2.Zero, 0d), first).TemperatureK, Is.EqualTo(340));
                Assert.That(source.Query(new RuntimeField.EnvironmentQuery(new Vector2(95f, 0f), 1d), second).TemperatureK, Is.EqualTo(320));
                // a caller that writes S1's caller-owned buffer cannot reach S2's
                Assert.That(first[0].Thermal!.Value.DeltaTemperatureK, Is.EqualTo(40));
                // Each query filled only its own buffer, so each caller sees just its own
                // contribution.
                Assert.That(second[0].Thermal!.Value.DeltaTemperatureK, Is.EqualTo(20));
            }
            finally
            {
                world.Context.DestroyAllEntities();
            }
        }

        /// <summary>
        /// When lateProfile is false, the store is seeded before the world exists and construction
        /// must throw. When it is true, the world is built first, then the store is seeded, and the
        /// failure must come at Bind.
        /// </summary>
        [TestCase(false)]
        [TestCase(true)]
        public void ProfileEnvelopeIsCheckedAtWorldCreationOrBeforeLateBinding(bool lateProfile)
        {
            var store = new ALRALOR.Shared.ECS.F2ShipRuntimeStore();
            var section = ALRALOR.Shared.Tests.Config.FieldDatasetAdmissionTests.Section();
            ((RuntimeField.ThermalPayload)section.Definitions[0].Payload).DeltaTemperatureK = 501d;
            // The thermal delta was raised to 501 above. SectorId 42 is set so the error path can
            // be checked for it.
            var config = new ALRALOR.Shared.Config.LocationConfig { Sector = new ALRALOR.Shared.Config.SectorConfigData { SectorId = 42, Environment = section } };
            if (!lateProfile)
            {
                F2GameAdapterTests.Seed(store);
                var before = System.Text.Json.JsonSerializer.Serialize(store.Snapshot(F2GameAdapterTests.KeyA));
                var error = Assert.Throws<RuntimeField.FieldValidationException>(
                    () => new ALRALOR.Shared.ECS.GameWorld(config, 1f / 30f, enableCollisions: true, f2Adapter: F2GameAdapterTests.Options(store)));
                // The error path must name both the sector and the environment section, so a
                // refusal can be traced back to its config.
                Assert.That(error!.Path, Does.Contain("42").And.Contain("environment"));
                // A failed construction must leave the seeded store unchanged and must not bind
                // the key.
                Assert.That(System.Text.Json.JsonSerializer.Serialize(store.Snapshot(F2GameAdapterTests.KeyA)), Is.EqualTo(before));
                Assert.That(store.IsBound(F2GameAdapterTests.KeyA), Is.False);
            }
            else
            {
                var world = new ALRALOR.Shared.ECS.GameWorld(config, 1f / 30f, enableCollisions: true, f2Adapter: F2GameAdapterTests.Options(store));
                try
                {
                    // Seeding succeeds even though the world holds an out-of-envelope payload; the
                    // check is deferred until Bind.
                    F2GameAdapterTests.Seed(store); // assign succeeds
                    var ship = F2GameAdapterTests.Ship(world, Vector2.Zero);
                    var before = System.Text.Json.JsonSerializer.Serialize(store.Snapshot(F2GameAdapterTests.KeyA));
                    // Bind must throw before it writes anything: the key stays unbound, the ship
                    // gains no power-thermal runtime, and the store snapshot matches the one taken
                    // before.
                    Assert.Throws<RuntimeField.FieldValidationException>(() => store.Bind(world, ship, F2GameAdapterTests.KeyA));
                    Assert.That(store.IsBound(F2GameAdapterTests.KeyA), Is.False);
                    Assert.That(ship.hasPowerThermalRuntime, Is.False); // nothing partially pushed
                    Assert.That(System.Text.Json.JsonSerializer.Serialize(store.Snapshot(F2GameAdapterTests.KeyA)), Is.EqualTo(before));
                }
                finally
                {
                    // The world exists only in the late-binding branch, so only this branch needs
                    // cleanup.
                    world.Context.DestroyAllEntities();
                }
            }
        }
    }
}
