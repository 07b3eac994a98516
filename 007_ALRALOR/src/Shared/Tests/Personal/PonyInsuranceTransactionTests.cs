using System;
using System.Linq;

using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.Services;

using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Personal;

/// <summary>
/// A zero-cost insurance transaction rebuilds the single active Pony from its
/// sealed recipe and the immutable fixed snapshot while preserving fuel and
/// refilling the battery.
/// </summary>
public sealed class PonyInsuranceTransactionTests
{
    /// <summary>
    /// Each case is old fuel, policy numerator and denominator, then expected fuel. The expected
    /// value is never below the policy floor and never renormalized down: 8000 and 12000 pass
    /// through unchanged.
    /// </summary>
    [TestCase(0.0, 1L, 4L, 3000.0)]      // 0 / 4 → 3000 / 4
    [TestCase(100.0, 1L, 4L, 3000.0)]    // fuel preserved, battery refilled
    [TestCase(8000.0, 1L, 4L, 8000.0)]   // 8000 / 4 — not renormalized
    [TestCase(12000.0, 1L, 4L, 12000.0)] // above 3000 fixed but below 4000 policy
    [TestCase(0.0, 1L, 10L, 1200.0)]     // 0 / 10 → 1200 / 10 (10% real policy)
    public void ReplacementKeepsFuelAndFillsBattery(
        double oldFuel, long numerator, long denominator, double expected)
    {
        // The fixture holds shared state, so the finally block must reset it even when an
        // assertion fails, or later tests inherit it.
        var fixture = new F2ServiceFixture();
        try
        {
            var fleet = OwnedFleetData.Starter("personal:primary");
            // Clearing retired ships keeps the "~ins1" suffix and the number 20 predictable for
            // this test.
            fleet.RetiredShips = [];
            var old = fleet.Ships.Single(s => s.PresetId == "f1_pony_fixed");
            // The battery starts at zero, so the assertion on full capacity can only pass if the
            // rebuild refills it.
            old.F2 = F2ShipCheckpointData.From(F2ServiceFixture.Checkpoint(
                fixture.Pony, old.ShipInstanceId,
                fuelKg: oldFuel, chargeJ: 0, moduleR: null));
            old.Cargo["cargo"] = 1; // the loss the insurance pays for
            var pose = new PersonalShipPose(2, 100f, 200f, 0f, 0f, 0f, 0f, true, 7);

            var fresh = PonyInsuranceTransaction.BuildReplacement(
                fleet, old, fixture.Pony, F2ProfileUse.Qualification,
                pose, numerator, denominator, F2ServiceFixture.Now);

            // The snapshot is read through the profile's flight model, so fuel and charge come
            // back in the same units the governor uses.
            var checkpoint = fresh.F2!.Read(fixture.Pony.Flight);
            // One tuple comparison checks the derived id, the number and the carried-over pose
            // together.
            Assert.That((fresh.ShipInstanceId, fresh.Number, fresh.Pose),
                Is.EqualTo((old.ShipInstanceId + "~ins1", 20, pose)));
            Assert.That(checkpoint.Governor.resourceMassKg[0].massKg, Is.EqualTo(expected));
            Assert.That(checkpoint.Governor.electricalChargeJ,
                Is.EqualTo(fixture.Pony.Flight.Governor.electrical.storage.capacityJ.value));
            Assert.That(fresh.Cargo, Is.Empty);
            Assert.That(fresh.Health, Is.EqualTo(fresh.MaxHealth));
            Assert.That(checkpoint.Durability.Modules.All(m => m.R == 1d), Is.True);
            // Immutability of the basis: the salvaged snapshot is untouched.
            Assert.That(old.F2.Read(fixture.Pony.Flight).Governor.resourceMassKg[0].massKg, Is.EqualTo(oldFuel));
            // The rebuild is canonical: an idempotent re-application
            // yields the exact same snapshot (resources were projected canonically).
            var again = PonyInsuranceTransaction.BuildReplacement(
                fleet, old, fixture.Pony, F2ProfileUse.Qualification,
                pose, numerator, denominator, F2ServiceFixture.Now);
            // Comparing canonical JSON catches any nondeterminism in the rebuild that a
            // field-by-field check would miss.
            Assert.That(again.F2!.CanonicalJson(), Is.EqualTo(fresh.F2.CanonicalJson()));
            // Foundation-only profiles are not a sellable insurance receipt.
            Assert.Throws<InvalidOperationException>(() =>
                PonyInsuranceTransaction.BuildReplacement(
                    fleet, old, fixture.Pony, F2ProfileUse.Runtime,
                    pose, numerator, denominator, F2ServiceFixture.Now));
        }
        finally
        {
            F2ServiceFixture.Reset();
        }
    }
}
