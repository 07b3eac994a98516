using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.PowerThermal.Qualification;

namespace ALRALOR.Shared.Tests.PowerThermal;

/// <summary>
/// <c>TripReserveEstimate≈trip.UsedKg</c> как <b>семейный</b> контракт, а не k/c1
/// одного класса.  Тот же цикл рейса, что <see cref="F2QualificationScenarios.Q2"/>
/// отправляет физике, заранее оценивается <b>только данными протокола</b> —
/// <see cref="F2TripWire.Coefficients"/> из декларации корабля + номинальной
/// тяги прогона, без физического объекта на стороне оценки.  Для каждого класса
/// оценка должна оставаться в 25 % от фактического <c>fuelUsedKg</c>.
/// </summary>
[NonParallelizable]
public class F2TripReserveEstimateTests
{
    [Test]
    public void CircleWithinBound()
    {
        // Q2 идёт по профилям корпуса: пресеты и каталог должны быть загружены.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        // The catalog and presets are process-wide, so they are reset in the finally block, and
        // the class is NonParallelizable so no other test sees them half-loaded.
        FixedShipPresetLoader.LoadFromFile(
            Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"), null);
        try
        {
        var catalog = F2ShipProfilePackageTests.Catalog();
        // Assert.Multiple makes every ship class report its ratio instead of stopping at the first
        // one that fails.
        Assert.Multiple(() =>
        {
            // Bound: <= 25% отклонение.
            foreach (var profile in F2QualificationTests.Ships())
            {
                var run = F2QualificationRun.Start(catalog, profile, 3, null, "Normal", false, 20261025u);
                var wire = F2ShipDescriptorWire.Build(run.Ship.Package.Flight);
                var capabilities = new ALRALOR.Shared.Proto.ShipTtxProto
                {
                    ThrustForwardN = run.Nominal.ThrustForwardN, ThrustReverseN = run.Nominal.ThrustReverseN,
                };
                // The estimator gets only the declared descriptor plus the run's nominal forward
                // and reverse thrust, never the physics entity.
                var trip = F2TripWire.Coefficients(wire, capabilities);
                double speed = ShipParamsBuilder.BuildFlightAssist(run.Ship.Config).SpeedLimitForwardMps;
                double estimate = 0;
                // Энергия прибытия переносится: следующий сегмент оценивается
                // с зарядом, оставшимся после предыдущего.
                double carry = trip.ChargeCapacityJ;
                // The three legs are estimated separately and summed, because Q2 reports one
                // fuelUsedKg total for the whole trip.
                foreach (double distance in new[] { 64_000d, 130_000d, 103_000d })
                {
                    var estimateReserve = F2TripReserveEstimate.Estimate(
                        trip, run.FuelKg, run.Entity.mass.Mass_kg, distance, speed, carry);
                    estimate += estimateReserve.UsedKg;
                    // Each leg starts with the charge the previous leg arrives with, so a leg that
                    // drains the charge makes the next one cost more fuel.
                    carry = estimateReserve.ArrivalChargeJ;
                }
                var outcome = F2QualificationScenarios.Q2(catalog, profile);
                double actual = (double)outcome.Comparison["fuelUsedKg"];
                // If actual is 0, the ratio is infinite or NaN and fails the range check below.
                double ratio = estimate / actual;
                TestContext.Out.WriteLine(
                    System.Text.Json.JsonSerializer.Serialize(outcome.Comparison));
                TestContext.Out.WriteLine(
                    $"mass={run.Entity.mass.Mass_kg} speed={speed} F={trip.ForwardN} R={trip.ReverseN}");
                TestContext.Out.WriteLine(
                    $"{profile.Item3}: estimate={estimate:R} actual={actual:R} ratio={ratio:R}");
                // The estimate passes when it is within 25% of actual either way: estimate 120
                // against actual 100 gives 1.2 and passes, 130 gives 1.3 and fails.
                Assert.That(ratio, Is.InRange(0.75, 1.25), profile.Item3);
            }
        });
        }
        finally
        {
            ShipCatalog.Reset();
            FixedShipPresets.Reset();
        }
    }
}
