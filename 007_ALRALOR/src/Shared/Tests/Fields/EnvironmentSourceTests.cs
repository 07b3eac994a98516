/*
 * Tests that an EnvironmentSource built from an EnvironmentDataset folds every field instance
 * covering a query point into one sample. Each query fills the caller's contribution buffer,
 * sorted by instance id, and adds thermal deltas to the base temperature. The tests check edge
 * falloff, that winds stay independent, that an empty dataset matches ConstantEnvironmentSource,
 * that invalid thermal sums throw before the buffer is touched, that sums do not depend on input
 * order, and that the dataset keeps its own copies of its inputs.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Tests.Fields {
    public class EnvironmentSourceTests {
        /// <summary>
        /// At x=95 the point sits halfway through each circle's edge, so every contribution is
        /// halved: hot 40→20, cold -20→-10, drag 8→4, giving 300+20-10=310. At x=101 nothing covers
        /// the point and the base 300 K remains. The sample temperature must equal the sum of the
        /// already-scaled buffer deltas, so falloff is applied only once.
        /// </summary>
        [TestCase(0f, 320.0, 40.0, 8.0)]
        [TestCase(95f, 310.0, 20.0, 4.0)]
        [TestCase(101f, 300.0, 0.0, 0.0)]
        public void ThermalAndResistanceApplyFalloffExactlyOnce(float x, double temperature, double hotDeltaK, double resistance) { var fields = new FieldDefinition[] { FieldModelTests.Thermal("hot", 40), FieldModelTests.Thermal("cold", -20), new FieldDefinition("resistance", FieldFamily.ResistiveMedium, new ResistancePayload(8)) }; var instances = new FieldInstance[] { FieldModelTests.Circle("z-hot", "hot", 100, 0.9), FieldModelTests.Circle("a-cold", "cold", 100, 0.9), FieldModelTests.Circle("m-drag", "resistance", 100, 0.9) }; var source = new EnvironmentSource(EnvironmentDataset.Create(300, 2, 3, fields, instances)); var buffer = new FieldContribution[3]; var sample = source.Query(new EnvironmentQuery(new Vector2(x, 0), 0), buffer); Assert.That(sample.TemperatureK, Is.EqualTo(temperature).Within(1e-9)); Assert.That(sample.BaseHeatingW, Is.EqualTo(2)); Assert.That(sample.BaseCoolingW, Is.EqualTo(3)); Assert.That(sample.ContributionCount, Is.EqualTo(x > 100f ? 0 : 3)); if (sample.ContributionCount > 0) { Assert.That(new[] { buffer[0].FieldId, buffer[1].FieldId, buffer[2].FieldId }, Is.EqualTo(new[] { "a-cold", "m-drag", "z-hot" })); Assert.That(buffer[1].Resistance!.Value.Coefficient, Is.EqualTo(resistance).Within(1e-9)); Assert.That(buffer[1].Wind, Is.Null); Assert.That(buffer[2].Thermal!.Value.DeltaTemperatureK, Is.EqualTo(hotDeltaK).Within(1e-9)); } }
        [Test]
        public void OppositeWindsRemainIndependentEvenWithThermalCompensation() {
            // Hot and cold are equal and opposite, so their halved edge deltas cancel at x=195 and
            // the temperature stays at 300.
            var fields = new FieldDefinition[] { FieldModelTests.Thermal("hot", 40), FieldModelTests.Thermal("cold", -40), new FieldDefinition("wind", FieldFamily.SolarWind, new SolarWindPayload(4)) };
            // The -1 and 1 arguments become the sign of the wind direction's Y component asserted
            // below.
            var windA = new FieldInstance("wind-a", "wind", Vector2.Zero, new AnnulusShape(100, 200), new StaticDrift(), -1, edgeWidthM: 10);
            var windB = new FieldInstance("wind-b", "wind", Vector2.Zero, new AnnulusShape(100, 200), new StaticDrift(), 1, edgeWidthM: 10);
            // Instances are listed out of id order to show the buffer is sorted by id: cold, hot,
            // wind-a, wind-b.
            var instances = new FieldInstance[] { windB, FieldModelTests.Circle("hot", "hot", 200, 0.95), windA, FieldModelTests.Circle("cold", "cold", 200, 0.95) };
            var dataset = EnvironmentDataset.Create(300, 0, 0, fields, instances);
            var buffer = new FieldContribution[4]; var source = new EnvironmentSource(dataset); var sample = source.Query(new EnvironmentQuery(new Vector2(195, 0), 0), buffer);
            // Both winds keep strength 4 halved to 2 and their opposite directions. They are
            // reported separately, not summed into one vector. Reversing both input arrays must
            // give the same temperature.
            Assert.That(sample.TemperatureK, Is.EqualTo(300)); Assert.That(sample.HasActiveSolarWind, Is.True); Assert.That(sample.ContributionCount, Is.EqualTo(4)); Assert.That(buffer[2].Wind!.Value.Strength, Is.EqualTo(2)); Assert.That(buffer[3].Wind!.Value.Strength, Is.EqualTo(2)); Assert.That(buffer[2].Wind!.Value.Direction.Y, Is.EqualTo(-1)); Assert.That(buffer[3].Wind!.Value.Direction.Y, Is.EqualTo(1)); Array.Reverse(instances); Array.Reverse(fields); var alternate = new EnvironmentSource(EnvironmentDataset.Create(300, 0, 0, fields, instances)); Assert.That(alternate.Query(new EnvironmentQuery(new Vector2(195, 0), 0), buffer).TemperatureK, Is.EqualTo(sample.TemperatureK));
        }
        /// <summary>
        /// Shows that an empty dataset behaves like a constant source, and that a zero thermal
        /// delta still produces a contribution.
        /// </summary>
        [Test]
        public void ConstantAndEmptyFieldSourcesMatchAndZeroValuesRetainGeometry() {
            var empty = new EnvironmentSource(EnvironmentDataset.Create(300, 2, 3, Array.Empty<FieldDefinition>(), Array.Empty<FieldInstance>()));
            var constant = new ConstantEnvironmentSource(300, 2, 3);
            var query = new EnvironmentQuery(Vector2.Zero, 123);
            // A zero-length buffer is enough when no instance covers the point.
            var emptySample = empty.Query(query, Array.Empty<FieldContribution>());
            var constantSample = constant.Query(query, Array.Empty<FieldContribution>());
            Assert.That(emptySample.TemperatureK, Is.EqualTo(constantSample.TemperatureK));
            Assert.That(emptySample.BaseHeatingW, Is.EqualTo(constantSample.BaseHeatingW));
            Assert.That(emptySample.BaseCoolingW, Is.EqualTo(constantSample.BaseCoolingW));
            Assert.That(emptySample.ContributionCount, Is.Zero);

            // A delta of 0 contributes nothing to temperature but is still counted, so its
            // geometry stays visible to the caller.
            var zeroDelta = new EnvironmentSource(EnvironmentDataset.Create(300, 0, 0, new[] { FieldModelTests.Thermal("thermal", 0) }, new[] { FieldModelTests.Circle("field", "thermal", 100, 0.9) }));
            Assert.That(zeroDelta.Query(query, new FieldContribution[1]).ContributionCount, Is.EqualTo(1));
        }
        [Test]
        public void InvalidThermalReductionDoesNotWritePartialSample() {
            // The seed query writes "field" into buffer[0]. The loop then checks that this entry
            // is never overwritten.
            var buffer = new FieldContribution[2]; var seed = new EnvironmentSource(FieldModelTests.Dataset(FieldModelTests.Circle("field", "thermal", 100, 0.9))); seed.Query(new EnvironmentQuery(Vector2.Zero, 0), buffer);
            // The deltas give 0 K, -100 K, and an overflow from adding MaxValue twice. Each must
            // throw before the buffer is written.
            foreach (var delta in new[] { -300.0, -400.0, double.MaxValue }) { var fields = new[] { FieldModelTests.Thermal("bad", delta) }; var instances = delta > 0 ? new[] { FieldModelTests.Circle("a", "bad", 100, 0.9), FieldModelTests.Circle("b", "bad", 100, 0.9) } : new[] { FieldModelTests.Circle("a", "bad", 100, 0.9) }; var source = new EnvironmentSource(EnvironmentDataset.Create(300, 0, 0, fields, instances)); Assert.Throws<FieldValidationException>(() => source.Query(new EnvironmentQuery(Vector2.Zero, 0), buffer)); Assert.That(buffer[0].FieldId, Is.EqualTo("field")); }
        }
        [Test]
        public void CanonicalSignedReductionIsIndependentOfInputOrder() {
            // With input order c, b, a, a plain running sum gives 1 + -1e16 = -1e16, because the 1
            // is lost. Adding 1e16 then gives 0, so the result would be 300.
            var fields = new[] { FieldModelTests.Thermal("large", 1e16), FieldModelTests.Thermal("opposite", -1e16), FieldModelTests.Thermal("small", 1) };
            var instances = new[] { FieldModelTests.Circle("c", "small", 100, .9), FieldModelTests.Circle("b", "opposite", 100, .9), FieldModelTests.Circle("a", "large", 100, .9) };
            // Reversing the instances must not change the result, because the source orders
            // instances by id before summing.
            var buffer = new FieldContribution[3]; var first = new EnvironmentSource(EnvironmentDataset.Create(300, 0, 0, fields, instances)); Array.Reverse(instances); var second = new EnvironmentSource(EnvironmentDataset.Create(300, 0, 0, fields, instances));
            // In id order a, b, c the sum is 1e16 - 1e16 = 0, then + 1 = 1, so both queries give
            // 301.
            Assert.That(first.Query(new EnvironmentQuery(Vector2.Zero, 0), buffer).TemperatureK, Is.EqualTo(301)); Assert.That(second.Query(new EnvironmentQuery(Vector2.Zero, 0), buffer).TemperatureK, Is.EqualTo(301));
        }
        [Test]
        public void DatasetOwnsPayloadShapeCenterAndDriftCopies() {
            var field = FieldModelTests.Thermal("thermal", 40); var instance = FieldModelTests.Circle("field", "thermal", 100, .9); instance.Drift = new HarmonicTranslation(10, 120, 0, 0, 60, 0);
            // Every input is changed after Create. None of these changes may reach the query.
            var source = new EnvironmentSource(EnvironmentDataset.Create(300, 0, 0, new[] { field }, new[] { instance })); ((ThermalPayload)field.Payload).DeltaTemperatureK = -999; ((CircleShape)instance.Shape).RadiusM = 1; ((HarmonicTranslation)instance.Drift).AmplitudeXM = 999; instance.BaseCenter = new Vector2(999, 999); instance.DefinitionId = "changed";
            // At t=30 the test expects the drifted centre at x=10, the original radius of 100, and
            // the original +40 K delta.
            var buffer = new FieldContribution[1]; var sample = source.Query(new EnvironmentQuery(Vector2.Zero, 30), buffer); Assert.That(sample.TemperatureK, Is.EqualTo(340)); Assert.That(buffer[0].Geometry.Center.X, Is.EqualTo(10)); Assert.That(buffer[0].Geometry.OuterRadiusM, Is.EqualTo(100));
        }
    }
}
