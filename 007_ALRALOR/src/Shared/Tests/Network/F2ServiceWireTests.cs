/*
 * Checks the protobuf surface for ship services, insurance and fleet data, and that computed
 * projections leave stored state alone. Reflection confirms each field's number and message type.
 * Fixed expected bytes confirm that messages with no F2 fields set still encode as before. A
 * seeded store is projected at three times; its state version and canonical checkpoint JSON must
 * not change. Station services are also read from the fixture catalog.
 */
using System;
using System.Linq;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Services;

namespace ALRALOR.Shared.Tests.Network
{
    /// <summary>D-N16: 06I (19-21/16-19), 06F (5/12) и 06J (18) поля имеют точные fixture-тесты,
    /// а computed проекции не мутируют checkpoint/StateVersion.</summary>
    public sealed class F2ServiceWireTests
    {
        /// <summary>
        /// Single throws if the message type is missing or duplicated; the field must then exist,
        /// carry the tag and be a message type.
        /// </summary>
        [TestCase("ClientMessageProto", "ship_service_quote_request", 19)]
        [TestCase("ClientMessageProto", "ship_service_confirm", 20)]
        [TestCase("ClientMessageProto", "fleet_insurance_request", 21)]
        [TestCase("ServerMessageProto", "ship_service_quote", 16)]
        [TestCase("ServerMessageProto", "ship_service_result", 17)]
        [TestCase("ServerMessageProto", "fleet_insurance_result", 18)]
        [TestCase("ServerMessageProto", "f2_transition_events", 19)]
        // Обязательная поверхность 06F: station services (5) и fleet F2 (12).
        [TestCase("WorldStationIdentityProto", "services", 5)]
        [TestCase("FleetShipProto", "f2", 12)]
        // 06J-wire: active-ship insurance preview.
        [TestCase("PlayerSessionSnapshotProto", "insurance_preview", 18)]
        public void AssignedTags(string type, string field, int tag)
        {
            FieldDescriptor descriptor = EcsReflection.Descriptor.MessageTypes
                .Single(x => x.Name == type).FindFieldByName(field);
            Assert.That(descriptor, Is.Not.Null, type + "." + field);
            Assert.That(descriptor.FieldNumber, Is.EqualTo(tag));
            Assert.That(descriptor.FieldType, Is.EqualTo(FieldType.Message));
        }

        [Test]
        public void NoF2MessagesPreserveFrozenBytes()
        {
            // Expected bytes are fixed, so any change to how these set fields encode fails the
            // test.
            var session = new PlayerSessionSnapshotProto { ActiveShipInstanceId = "pilot:19" };
            Assert.That(new ServerMessageProto { PlayerSessionSnapshot = session }.ToByteArray(),
                Is.EqualTo(System.Convert.FromHexString("2A0B8A010870696C6F743A3139")));
            var ship = new FleetShipProto { ShipInstanceId = "pilot:19" };
            Assert.That(ship.ToByteArray(),
                Is.EqualTo(System.Convert.FromHexString("0A0870696C6F743A3139")));
        }

        [Test]
        public void FleetProjectionAndStationServicesDoNotMutateState()
        {
            // Reset runs in finally, so it also runs after a failed assertion.
            var f = new F2ServiceFixture();
            try
            {
                var key = new F2RuntimeKey("owner", "pony");
                F2ShipCheckpointV1 checkpoint = F2ServiceFixture.Checkpoint(
                    f.Pony, key.ShipInstanceId,
                    fuelKg: 8000, chargeJ: 4000000);
                // Hangar anchor of 1000 ms is the same as-of time passed to Project and the first
                // projection time.
                checkpoint.Lifecycle.HangarAnchorUnixMs = 1000L;
                var store = new F2ShipRuntimeStore();
                store.SeedFromCheckpoint(key, f.Pony.Flight, checkpoint);
                // Captured before projecting so that any write by FleetSummary would show up as a
                // change.
                string fleetBefore = F2ShipCheckpointV1.CanonicalJson(store.Checkpoint(key).ToTree());
                long version = store.StateVersion(key);

                // (as_of) → (as_of+10s) → (as_of+60s).
                foreach (long now in new[] { 1000L, 11000L, 61000L })
                {
                    // At 0 s, 10 s and 60 s past the anchor, temperature follows
                    // F2ShipLifecycle.Project within 0.001 K, while fuel and charge keep their
                    // seeded values and AsOf equals now.
                    FleetShipF2SummaryProto summary =
                        F2ServiceWire.FleetSummary(store, key, 100f, now);
                    ValueTuple<double, double> expected = F2ShipLifecycle.Project(
                        checkpoint.Governor, f.Pony.Flight, 1000L, now);
                    Assert.That(summary.TemperatureK, Is.EqualTo(expected.Item1).Within(0.001));
                    Assert.That((summary.FuelKg, summary.ChargeJ, summary.AsOfUnixMs),
                        Is.EqualTo((8000.0, 4000000.0, now)));
                }
                // Neither the state version nor the canonical checkpoint may change after the
                // three summaries.
                Assert.That(store.StateVersion(key), Is.EqualTo(version));
                Assert.That(F2ShipCheckpointV1.CanonicalJson(store.Checkpoint(key).ToTree()),
                    Is.EqualTo(fleetBefore));

                ALRALOR.Shared.Config.F2StationServiceCatalog cat = f.Catalog;
                // Tiangong offers size "M" repair at generation 1, no electric charging and no
                // fuel species; ProfitShare yields null.
                StationServicesProto tiangong = F2ServiceWire.StationServices(cat, F2ServiceFixture.Tiangong);
                Assert.That((tiangong.RepairSize, tiangong.RepairGeneration,
                        tiangong.ChargeElectric, tiangong.FuelSpecies.Count),
                    Is.EqualTo(("M", 1, false, 0)));
                Assert.That(F2ServiceWire.StationServices(cat, F2ServiceFixture.ProfitShare), Is.Null);
            }
            finally
            {
                F2ServiceFixture.Reset();
            }
        }
    }
}
