/*
 * Tests for thermal fields in a sector environment, queried through a tick-based adapter over a
 * reconciliation observer. Each test builds a config of field definitions and placed instances,
 * creates a runtime from it, and reads temperatures at chosen positions and ticks. The checks
 * cover three things: how moving and static fields add onto the base temperature, that
 * environments already handed out and caller-owned objects stay unchanged by later queries, and
 * that governor steps driven by field queries replay identically.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Tests.PowerThermal;

namespace ALRALOR.Shared.Tests.Fields
{
    [TestFixture]
    public sealed class FieldRuntimeSourceTests
    {
        [Test]
        public void StationaryShipSeesDriftAndPhysicalSamplingIgnoresVisualRetarget()
        {
            // One +40 K field on a radius-10 circle at the origin, moved by a harmonic
            // translation, over a 300 K base.
            var section = new SectorEnvironmentConfig
            {
                Base = new GovernorEnvironmentV03 { temperatureK = 300 },
                Definitions = [new FieldDefinition("hot", FieldFamily.Thermal, new ThermalPayload(40))],
                Instances = [new FieldInstance("moving", "hot", Vector2.Zero, new CircleShape(10), new HarmonicTranslation(20, 8, 0, 0, 8, 0), edgeStartQ0: .9)]
            };
            // The observer is bound to a fresh simulation clock, and the adapter reads through the
            // observer's own binding.
            var observer = new FieldReconciliation(SectorEnvironmentRuntime.Create(section, section.Base), new SimulationClock().Binding);
            var adapter = new FieldTickQueryAdapter(observer, observer.Binding);
            // A one-slot buffer is enough because only one field can contribute.
            var buffer = new FieldContribution[1];
            // The moving field covers the origin at ticks 0 and 120 (300 + 40) but not at tick 60,
            // so a ship standing still still sees the drift.
            Assert.That(adapter.Query(Vector2.Zero, 0, buffer).TemperatureK, Is.EqualTo(340));
            Assert.That(adapter.Query(Vector2.Zero, 60, buffer).TemperatureK, Is.EqualTo(300));
            Assert.That(adapter.Query(Vector2.Zero, 120, buffer).TemperatureK, Is.EqualTo(340));
            var heldTick = observer.CurrentTick;
            // Presentation sampling at tick 120 must leave the observer's physical tick where it
            // was, however often it runs.
            for (var i=0;i<20;i++) observer.Presentation.Sample(0, 120, .5);
            Assert.That(observer.CurrentTick, Is.EqualTo(heldTick));
        }

        [Test]
        public void HotColdOverlapAndExitPreserveNeighborAndCallerOwnedState()
        {
            // A moving +40 K field and a static −20 K field sit on the same circle, over a base
            // that also carries heating and cooling terms.
            var section = new SectorEnvironmentConfig
            {
                Base = new GovernorEnvironmentV03 { temperatureK = 300, externalHeatingW = 2, externalCoolingW = 3 },
                Definitions = [new FieldDefinition("hot", FieldFamily.Thermal, new ThermalPayload(40)), new("cold", FieldFamily.Thermal, new ThermalPayload(-20))],
                Instances =
                [
                    new("hot", "hot", Vector2.Zero, new CircleShape(10), new HarmonicTranslation(20, 8, 0, 0, 8, 0), edgeStartQ0: .9),
                    new("cold", "cold", Vector2.Zero, new CircleShape(10), new StaticDrift(), edgeStartQ0: .9)
                ]
            };
            var runtime = SectorEnvironmentRuntime.Create(section, section.Base);
            var observer = new FieldReconciliation(runtime, new SimulationClock().Binding);
            var adapter = new FieldTickQueryAdapter(observer, observer.Binding);
            var neighbor = new ConstantEnvironmentSource(300, 2, 3);
            // Two slots, one for each field that can overlap at a point.
            var buffer = new FieldContribution[2];
            var atStart = adapter.Query(Vector2.Zero, 0, buffer);
            var environment = FieldEnvironmentAdapter.Create(atStart);
            // Both fields overlap at tick 0: 300 + 40 − 20 = 320.
            Assert.That(atStart.TemperatureK, Is.EqualTo(320));
            // By tick 60 only the cold field covers the origin: 300 − 20 = 280.
            Assert.That(adapter.Query(Vector2.Zero, 60, buffer).TemperatureK, Is.EqualTo(280));
            // At (1000, 0) neither field applies, so the base 300 K comes back.
            Assert.That(adapter.Query(new Vector2(1000,0), 120, buffer).TemperatureK, Is.EqualTo(300));
            Assert.That(environment.temperatureK, Is.EqualTo(320), "Следующий шаг не меняет уже выданный input governor");
            // The config's base object must keep its original value after the queries.
            Assert.That(section.Base.temperatureK, Is.EqualTo(300));
            Assert.That(neighbor.Query(new EnvironmentQuery(Vector2.Zero, 4), buffer).TemperatureK, Is.EqualTo(300));
            // Queries must not change the runtime: its canonical bytes still match a runtime
            // freshly built from the same section.
            Assert.That(runtime.CanonicalBytes, Is.EqualTo(SectorEnvironmentRuntime.Create(section, section.Base).CanonicalBytes));
            Assert.That(environment.externalHeatingW, Is.EqualTo(2));
            Assert.That(environment.externalCoolingW, Is.EqualTo(3));
        }

        [Category("LeftOut")]
        [Test]
        public void PerStepInputDoesNotMutateOptionsNeighborOrAnchorAndReplaysThroughSameGovernor()
        {
            var section = new SectorEnvironmentConfig
            {
                Base = new GovernorEnvironmentV03 { temperatureK = 300, externalHeatingW = 2, externalCoolingW = 3 },
                Definitions = [new FieldDefinition("hot", FieldFamily.Thermal, new ThermalPayload(40))],
                Instances = [new FieldInstance("moving", "hot", Vector2.Zero, new CircleShape(10), new HarmonicTranslation(20, 8, 0, 0, 8, 0), edgeStartQ0: .9)]
            };
            var observer = new FieldReconciliation(SectorEnvironmentRuntime.Create(section, section.Base), new SimulationClock().Binding);
            var adapter = new FieldTickQueryAdapter(observer, observer.Binding);
            // Four governor inputs come from one fixture: showcase is driven by field queries,
            // shared by literal environments, and replay and neighbor are kept for later
            // comparison.
            var showcase = GovernorFixtureV03.Input("T22");
            var shared = GovernorFixtureV03.RoundTrip(showcase);
            var showcaseBefore = System.Text.Json.JsonSerializer.Serialize(showcase);
            var replay = GovernorFixtureV03.RoundTrip(showcase);
            var neighbor = GovernorFixtureV03.RoundTrip(showcase);
            var buffer = new FieldContribution[1];
            var results = new GovernorTickResultV03[3];
            ulong[] ticks = [0, 60, 120];
            // The point (9.5, 0) lies near the rim of the radius-10 circle, and the expected 320
            // is only half of the 40 K rise seen at the center in the first test.
            double[] expected = [320, 300, 320];
            for (var n=0;n<ticks.Length;n++)
            {
                showcase.environment = FieldEnvironmentAdapter.Create(adapter.Query(new Vector2(9.5f,0), ticks[n], buffer));
                Assert.That(showcase.environment.temperatureK, Is.EqualTo(expected[n]).Within(1e-9));
                // Shared gets the same temperatures written by hand, so both governors should
                // produce equal projected results.
                shared.environment = new GovernorEnvironmentV03 { temperatureK = expected[n], externalHeatingW = 2, externalCoolingW = 3 };
                var sharedBeforeTick = System.Text.Json.JsonSerializer.Serialize(showcase);
                results[n] = GovernorKernelV03.Step(showcase);
                var observerResult = GovernorKernelV03.Step(shared);
                GovernorReplayV03.EqualProjection(System.Text.Json.JsonSerializer.SerializeToElement(observerResult), results[n], "observer/"+n);
                // Stepping must not change the input object that was passed in.
                Assert.That(System.Text.Json.JsonSerializer.Serialize(showcase), Is.EqualTo(sharedBeforeTick));
                // The energy residual must stay within the conservation tolerance for that step's
                // throughput.
                Assert.That(System.Math.Abs(results[n].ledger.energyResidualJ), Is.LessThanOrEqualTo(GovernorTolerancesV03.Conservation(results[n].ledger.energyThroughputJ)));
                // Each governor carries its own resulting state into the next tick.
                showcase.state = results[n].state;
                shared.state = observerResult.state;
            }
            for (var n=0;n<ticks.Length;n++)
            {
                // The adapter is queried again from tick 0 after tick 120, so it must answer
                // earlier ticks with the same values.
                replay.environment = FieldEnvironmentAdapter.Create(adapter.Query(new Vector2(9.5f,0), ticks[n], buffer));
                var replayResult = GovernorKernelV03.Step(replay);
                // Replay must match the first run exactly, compared through full serialization.
                Assert.That(System.Text.Json.JsonSerializer.Serialize(replayResult), Is.EqualTo(System.Text.Json.JsonSerializer.Serialize(results[n])));
                replay.state = replayResult.state;
            }
            // Neither the neighbor copy nor a newly loaded fixture may show the changes made to
            // showcase.
            Assert.That(System.Text.Json.JsonSerializer.Serialize(neighbor), Is.EqualTo(showcaseBefore));
            Assert.That(System.Text.Json.JsonSerializer.Serialize(GovernorFixtureV03.Input("T22")), Is.EqualTo(showcaseBefore));
        }
    }
}
