using System;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.PowerThermal.Flight;
using FProfilePackageTests = ALRALOR.Shared.Tests.PowerThermal.F2ShipProfilePackageTests;
using F2Synthetic = ALRALOR.Shared.Tests.PowerThermal.F2Fixture.F2SyntheticFlightProfiles;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.ECS
{
    [TestFixture]
    public sealed class F2ShipRuntimeStoreReplaceCheckpointTests
    {
        private static readonly F2RuntimeKey Key = new F2RuntimeKey("session-f", "pilot:primary:19");
        /// <summary>
        /// A fixed clock keeps hangar anchors deterministic; the candidate moves the anchor forward
        /// by 5 ms.
        /// </summary>
        private const long Now = 1761600000000L;
        private F2ShipProfilePackage _pony;
        private F2ShipRuntimeStore _store;

        [SetUp]
        public void SetUp()
        {
            var catalog = FProfilePackageTests.Catalog();
            _pony = catalog.Resolve("f1_pony_fixed", 1, "diesel_pony", F2ProfileUse.Qualification);
            _store = new F2ShipRuntimeStore();
            _store.SeedFromCheckpoint(Key, _pony.Flight,
                F2ShipCheckpointInitializer.Create(
                    _pony, Key.ShipInstanceId, true, Now));
        }

        /// <summary>
        /// Reads the stored checkpoint as canonical JSON so two snapshots compare as plain strings.
        /// </summary>
        private string Node() => F2ShipCheckpointV1.CanonicalJson(_store.Checkpoint(Key).ToTree());

        [Test]
        public void ReplaceCheckpointChecksRevision()
        {
            var version = _store.StateVersion(Key);
            var candidate = _store.Checkpoint(Key);
            candidate.Governor.resourceMassKg[0].massKg = 100.0;
            candidate.Governor.serviceReceiptSequence = 1;
            candidate.Durability.Module("engine-march").R = 0.5;
            // Durability changes reach the governor only through this projection, so the candidate
            // stays consistent before it is offered.
            candidate.Governor = F2ModuleDurability.Project(candidate.Durability, candidate.Governor);
            candidate.Lifecycle.HangarAnchorUnixMs = Now + 5;
            // Canonical JSON of the stored checkpoint, used to prove that each refused replacement
            // changed nothing.
            var before = Node();

            var stale = Assert.Throws<F2FlightRefusalException>(() =>
                _store.ReplaceCheckpoint(Key, version - 1, candidate, null));
            Assert.That(stale!.Code, Is.EqualTo("OUT_OF_ORDER_COMMIT"));
            Assert.That(Node(), Is.EqualTo(before));
            Assert.That(_store.StateVersion(Key), Is.EqualTo(version));

            // A checkpoint built from another ship profile is refused even with the current
            // revision, so the profile is checked apart from ordering.
            var foreignProfile = FProfilePackageTests.Catalog().Resolve("strizh", 1, "strizh", F2ProfileUse.Qualification);
            var foreign = F2ShipCheckpointInitializer.Create(
                foreignProfile, Key.ShipInstanceId, false, Now);
            var mismatch = Assert.Throws<F2FlightRefusalException>(() =>
                _store.ReplaceCheckpoint(Key, version, foreign, null));
            Assert.That(mismatch!.Code, Is.EqualTo("PROFILE_MISMATCH"));
            Assert.That(Node(), Is.EqualTo(before));

            // Checks that a value the store rejects, here a fuel mass of 1e9 kg, leaves both the
            // checkpoint and the version unchanged.
            var broken = _store.Checkpoint(Key);
            broken.Governor.resourceMassKg[0].massKg = 1e9;
            Assert.Throws<F2FlightRefusalException>(() =>
                _store.ReplaceCheckpoint(Key, version, broken, null));
            Assert.That(Node(), Is.EqualTo(before));
            Assert.That(_store.StateVersion(Key), Is.EqualTo(version));

            _store.ReplaceCheckpoint(Key, version, candidate, null);
            var cp = _store.Checkpoint(Key);
            Assert.Multiple(() =>
            {
                Assert.That(_store.StateVersion(Key), Is.EqualTo(version + 1));
                Assert.That(cp.Governor.resourceMassKg[0].massKg, Is.EqualTo(100.0));
                Assert.That(cp.Governor.serviceReceiptSequence, Is.EqualTo(1));
                Assert.That(cp.Durability.Module("engine-march").R, Is.EqualTo(0.5));
                Assert.That(cp.Lifecycle.HangarAnchorUnixMs, Is.EqualTo(Now + 5));
                Assert.That(_store.ResourceMassKg(Key), Is.EqualTo(100.0), // владелец массы читает новый запас
                    "владелец массы читает новый запас");
            });

            // Editing the candidate after commit must not reach the store, so the stored
            // checkpoint keeps its own copy rather than sharing the object.
            candidate.Governor.resourceMassKg[0].massKg = 7.0;
            Assert.That(_store.Checkpoint(Key).Governor.resourceMassKg[0].massKg, Is.EqualTo(100.0));

            // The version has already moved to version + 1, so replaying the old revision is
            // refused as out of order.
            var stale2 = Assert.Throws<F2FlightRefusalException>(() =>
                _store.ReplaceCheckpoint(Key, version, candidate, null));
            Assert.That(stale2!.Code, Is.EqualTo("OUT_OF_ORDER_COMMIT"));
        }

        [Test]
        public void ReplaceCheckpointRecomputesAvailabilityWithOptions()
        {
            var options = new F2GameAdapterOptions(_store, F2Synthetic.Environment(),
                "Normal", null, null, null, F2ProfileUse.Qualification, null);
            var version = _store.StateVersion(Key);

            var emptyCp = _store.Checkpoint(Key);
            emptyCp.Governor.electricalChargeJ = 0.0;
            emptyCp.Governor.resourceMassKg[0].massKg = 0.0;
            // Expected availability is computed directly from the empty governor state with the
            // same options the store receives.
            var emptyAvail = F2FlightAvailability.Compute(_pony.Flight, emptyCp.Governor,
                false, emptyCp.Adapter, options.Environment,
                options.RequestedMode, null, false);
            _store.ReplaceCheckpoint(Key, version, emptyCp, options);
            Assert.That(_store.Availability(Key), Is.EqualTo(emptyAvail),
                "доступность — проба на новом состоянии"); // доступность — проба на новом состоянии

            var full = _store.Checkpoint(Key);
            full.Governor.electricalChargeJ = _pony.InitialChargeJ;
            full.Governor.resourceMassKg[0].massKg = _pony.InitialFuelKg;
            _store.ReplaceCheckpoint(Key, _store.StateVersion(Key), full, null);
            // A replacement with null options leaves availability as it was: a full tank and
            // charge still read as the empty-state result.
            Assert.That(_store.Availability(Key), Is.EqualTo(emptyAvail));
        }
    }
}
