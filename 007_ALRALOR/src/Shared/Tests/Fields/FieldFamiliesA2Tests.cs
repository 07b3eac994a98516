/*
 * Runs the dust, EM storm, solar-wind strip and thermal field families through their whole
 * lifecycle. A shared fixture section is validated into a SectorEnvironmentRuntime and queried
 * through its direct source and through FieldReconciliation. It is then encoded into canonical
 * bytes and carried in the initial context, preview and checkpoint wire messages. Most tests
 * change one part of the fixture and then either trace sampled weights and summed values or expect
 * a FieldValidationException or JsonException. Byte-level damage is checked through ReadCanonical,
 * Materialize, Stage and StagePreview. Other tests pin the canonical byte layout, message size
 * budgets, and the runtime's independence from the configuration objects it was built from.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Protobuf;
using Google.Protobuf.Collections;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Fields;

[TestFixture]
public sealed class FieldFamiliesA2Tests
{
    /// <summary>
    /// Builds the fixture that every test changes. It has a 300 K base with 2 W heating and 3 W
    /// cooling, four definitions, and six instances a to f at indexes 0 to 5; tests address them by
    /// index. Dust a is a 100 m circle. Dust b, storm c and storm d are 100 by 50 m ellipses, with
    /// b and c turned a quarter turn. All four start their edge at normalized radius 0.5. Wind e is
    /// a 40 m wide strip from (-100, 0) to (100, 0) with a 10 m edge, and f is a 100 m thermal
    /// circle.
    /// </summary>
    internal static SectorEnvironmentConfig Section(bool moving = false)
    {
        // Only e depends on moving: it gets a HarmonicTranslation drift when true and a
        // StaticDrift otherwise. The checkpoint tests lean on that, since sections built with
        // moving set are expected to produce exactly one checkpoint record.
        SectorEnvironmentConfig section = new()
        {
            Base = new GovernorEnvironmentV03 { temperatureK = 300, externalHeatingW = 2, externalCoolingW = 3 },
            Definitions =
            [
                new FieldDefinition("dust", FieldFamily.Dust, new DustPayload()),
                new FieldDefinition("em", FieldFamily.EmStorm, new EmStormPayload()),
                new FieldDefinition("wind", FieldFamily.SolarWind, new SolarWindPayload(4)),
                new FieldDefinition("heat", FieldFamily.Thermal, new ThermalPayload(40))
            ],
            Instances =
            [
                new FieldInstance("a", "dust", Vector2.Zero, new CircleShape(100),
                    new StaticDrift(), edgeStartQ0: .5, payload: new DustInstancePayload(2)),
                new FieldInstance("b", "dust", Vector2.Zero, new EllipseShape(100, 50, System.Math.PI / 2),
                    new StaticDrift(), edgeStartQ0: .5, payload: new DustInstancePayload(3)),
                new FieldInstance("c", "em", Vector2.Zero, new EllipseShape(100, 50, System.Math.PI / 2),
                    new StaticDrift(), edgeStartQ0: .5, payload: new EmStormInstancePayload(20)),
                new FieldInstance("d", "em", Vector2.Zero, new EllipseShape(100, 50, 0),
                    new StaticDrift(), edgeStartQ0: .5, payload: new EmStormInstancePayload(30)),
                new FieldInstance("e", "wind",
                    new Vector2(-100, 0), new StripShape(100, 0, 40),
                    moving
                        ? new HarmonicTranslation(8, 8, 0, 0, 1, 0)
                        : new StaticDrift(), edgeWidthM: 10),
                new FieldInstance("f", "heat", Vector2.Zero, new CircleShape(100),
                    new StaticDrift(), edgeStartQ0: .5)
            ]
        };
        return section;
    }

    /// <summary>
    /// At the origin every remaining instance has full weight, so each family's value is a plain
    /// sum of peaks. The test also shows that a copy taken from the runtime can be changed without
    /// affecting it.
    /// </summary>
    [Test]
    public void InstancePeaksSumWithoutCeilingAndRemainPassive()
    {
        SectorEnvironmentConfig section = Section();
        // Drops the wind strip, which covers the origin, so the sample carries no wind and the
        // five remaining contributions fit the five-slot buffer.
        section.Instances = section.Instances.Where(i => i.FieldId != "e").ToArray();
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        FieldContribution[] buffer = new FieldContribution[5];
        // The direct source and the reconciliation built from the same runtime must give identical
        // samples and buffers.
        foreach (IEnvironmentSource source in new IEnvironmentSource[] { runtime.CreateSource(), new FieldReconciliation(runtime, new SimulationClock().Binding) })
        {
            EnvironmentSample result = source.Query(new(Vector2.Zero, 0), buffer);
            // Dust peaks 2 from a and 3 from b add up to 5, with no ceiling applied.
            Assert.That(result.VisualAttenuationPerKm, Is.EqualTo(5));
            // Storm peaks 20 from c and 30 from d add up to 50.
            Assert.That(result.EmPowerW, Is.EqualTo(50));
            // The thermal definition's 40 K is added to the 300 K base.
            Assert.That(result.TemperatureK, Is.EqualTo(340));
            // Base heating and cooling pass through unchanged, so fields do not alter them here.
            Assert.That(result.BaseHeatingW, Is.EqualTo(2));
            Assert.That(result.BaseCoolingW, Is.EqualTo(3));
            Assert.That(result.HasActiveSolarWind, Is.False);
            // Buffer slots follow instance order, and each slot carries only its own family's
            // part.
            Assert.That(buffer[0].Dust?.VisualAttenuationPerKm, Is.EqualTo(2));
            Assert.That(buffer[1].Dust?.VisualAttenuationPerKm, Is.EqualTo(3));
            Assert.That(buffer[2].EmStorm?.PowerW, Is.EqualTo(20));
            // The dust and storm slots hold no thermal, wind or resistance part, which is what
            // keeps them passive.
            Assert.That(buffer.Take(4).All(p => p.Thermal == null && p.Wind == null && p.Resistance == null), Is.True);
        }

        ((DustInstancePayload)runtime.ConfigCopy().Instances[0].Payload!).VisualAttenuationPerKm = 9;
        // The change above was made to a copy, so rebuilding from a fresh copy gives the same hash
        // and the original runtime still sums to 5.
        Assert.That(runtime.Sha256, Is.EqualTo(SectorEnvironmentRuntime.Create(runtime.ConfigCopy(), section.Base).Sha256));
        Assert.That(runtime.CreateSource().Query(new(Vector2.Zero, 0), buffer).VisualAttenuationPerKm, Is.EqualTo(5));
    }

    /// <summary>
    /// Negative, NaN and infinite peaks must be refused at Create, before the factory passed by
    /// Refuses is ever called.
    /// </summary>
    [TestCase(-1)]
    [TestCase(double.NaN)]
    [TestCase(double.PositiveInfinity)]
    public void InvalidPeakRefusesBeforeMaterialization(double value)
    {
        foreach (bool dust in new[] { false, true })
        {
            SectorEnvironmentConfig section = Section();
            // Index 0 is dust a and index 2 is storm c, so both peak kinds are covered.
            if (dust) ((DustInstancePayload)section.Instances[0].Payload!).VisualAttenuationPerKm = value;
            else ((EmStormInstancePayload)section.Instances[2].Payload!).PeakPowerW = value;
            Refuses(section);
        }
    }

    [Test]
    public void FamilyShapeDriftAndPayloadExclusionsAreAtomic()
    {
        // Each pass of the loop makes one change to a fresh fixture and expects the whole section
        // to be refused.
        for (int fault = 0; fault < 9; fault++)
        {
            SectorEnvironmentConfig section = Section();
            // The cases are: 0, a dust instance with no payload; 1, a storm payload on a dust
            // instance; 2, a dust payload on the thermal instance; 3 and 4, an annulus or a strip
            // shape on dust, given an edge width in place of an edge start; 5, a circle on a storm
            // instance; 6 and 7, moving drift on dust or storm; 8, a negative winding sign on the
            // wind strip.
            switch (fault)
            {
                case 0: section.Instances[0].Payload = null; break;
                case 1: section.Instances[0].Payload = new EmStormInstancePayload(2); break;
                case 2: section.Instances[5].Payload = new DustInstancePayload(2); break;
                case 3:
                    section.Instances[0].Shape = new AnnulusShape(20, 40);
                    section.Instances[0].EdgeStartQ0 = null;
                    section.Instances[0].EdgeWidthM = 5;
                    break;
                case 4:
                    section.Instances[0].Shape = new StripShape(100, 0, 40);
                    section.Instances[0].EdgeStartQ0 = null;
                    section.Instances[0].EdgeWidthM = 5;
                    break;
                case 5: section.Instances[2].Shape = new CircleShape(100); break;
                case 6: section.Instances[0].Drift = new HarmonicTranslation(0, 8, 0, 0, 1, 0); break;
                case 7: section.Instances[2].Drift = new HarmonicTranslation(1, 8, 0, 0, 1, 0); break;
                case 8: section.Instances[4].WindingSign = -1; break;
            }
            Refuses(section);
        }
    }

    /// <summary>
    /// Zero and the largest finite double are valid peaks, and a lone instance at full weight
    /// reports each one exactly.
    /// </summary>
    [TestCase(0)]
    [TestCase(2)]
    [TestCase(1.7976931348623157E+308)]
    public void ZeroAndLargeFinitePeaksAreData(double value)
    {
        SectorEnvironmentConfig section = Section();
        // Keeps only a, so no second instance adds to the value and the maximum cannot overflow.
        section.Instances = section.Instances.Take(1).ToArray();
        ((DustInstancePayload)section.Instances[0].Payload!).VisualAttenuationPerKm = value;
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        Assert.That(runtime.CreateSource().Query(new(Vector2.Zero, 0), new FieldContribution[1])
            .VisualAttenuationPerKm, Is.EqualTo(value));
    }

    /// <summary>
    /// Instances a and b both have full weight at the origin, and so do c and d. Two
    /// double.MaxValue peaks would sum to infinity, and the section is expected to be refused at
    /// Create rather than when queried.
    /// </summary>
    [Test]
    public void UnrepresentableOverlapRefusesBeforeMaterialization()
    {
        SectorEnvironmentConfig dust = Section();
        ((DustInstancePayload)dust.Instances[0].Payload!).VisualAttenuationPerKm = double.MaxValue;
        ((DustInstancePayload)dust.Instances[1].Payload!).VisualAttenuationPerKm = double.MaxValue;
        Refuses(dust);
        SectorEnvironmentConfig storm = Section();
        ((EmStormInstancePayload)storm.Instances[2].Payload!).PeakPowerW = double.MaxValue;
        ((EmStormInstancePayload)storm.Instances[3].Payload!).PeakPowerW = double.MaxValue;
        Refuses(storm);
    }

    /// <summary>
    /// The strip runs from x = -100 to x = 100 with a 20 m half width and a 10 m edge. At x = -95
    /// or y = 15 the point is 5 m inside the edge, giving a weight of 0.5. The corner (-95, 15)
    /// still gives 0.5, not the product 0.25, so banks and ends share one smoothstep. At x = ±100
    /// or y = 20 the weight is 0.
    /// </summary>
    [TestCase(-101, 0, 0)]
    [TestCase(-100, 0, 0)]
    [TestCase(-95, 0, .5)]
    [TestCase(0, 15, .5)]
    [TestCase(-95, 15, .5)]
    [TestCase(0, 20, 0)]
    [TestCase(0, 0, 1)]
    [TestCase(95, 0, .5)]
    [TestCase(100, 0, 0)]
    public void StripUsesOneSmoothstepAtBothBanksAndEnds(double x, double y, double weight)
    {
        SectorEnvironmentConfig section = Section();
        // Leaves the strip as the only field, so it is field 0 in the dataset.
        section.Instances = [section.Instances[4]];
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        FieldContribution p = FieldGeometrySampler.Sample(runtime.Dataset, 0, new(new((float)x, (float)y), 0));
        Assert.That(p.Weight01, Is.EqualTo(weight).Within(1e-12));
        // Wind strength is the definition's 4 scaled by the weight, for example 2 at weight 0.5.
        Assert.That(p.Wind?.Strength ?? 0, Is.EqualTo(4 * weight).Within(1e-12));
        if (weight > 0)
        {
            // Direction is the unit vector from the base point toward the end point, here +x.
            Assert.That(p.Wind!.Value.Direction.X, Is.EqualTo(1));
            Assert.That(p.Wind.Value.Direction.Y, Is.Zero);
        }
        FieldPathInterval[] intervals = new FieldPathInterval[1];
        // A zero-length path at the sample point must yield one interval exactly when the point
        // has positive weight, so path and point sampling agree.
        Assert.That(FieldPathSampler.Query(runtime.Dataset, new((float)x, (float)y),
            new((float)x, (float)y), 0, intervals), Is.EqualTo(weight > 0 ? 1 : 0));
    }

    /// <summary>
    /// Rotates the strip to run between (0, 0) and (60, 80), which is 100 m long along direction
    /// (0.6, 0.8). With reverse set, the base and end points are swapped.
    /// </summary>
    [TestCase(false)]
    [TestCase(true)]
    public void RotatedReversedStripPathAgreesWithPoints(bool reverse)
    {
        SectorEnvironmentConfig section = Section();
        section.Instances = [section.Instances[4]];
        section.Instances[0].BaseCenter = reverse ? new(60, 80) : Vector2.Zero;
        section.Instances[0].Shape = reverse ? new StripShape(0, 0, 40) : new StripShape(60, 80, 40);
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        FieldPathInterval[] intervals = new FieldPathInterval[1];
        // The path from (-60, -80) to (120, 160) is 300 m long and runs along the axis, so the
        // strip fills u = 100/300 to 200/300.
        Assert.That(FieldPathSampler.Query(runtime.Dataset, new(-60, -80), new(120, 160),
            0, intervals), Is.EqualTo(1));
        Assert.That(intervals[0].StartU, Is.EqualTo(1d / 3).Within(1e-12));
        Assert.That(intervals[0].EndU, Is.EqualTo(2d / 3).Within(1e-12));
        // (30, 40) is the strip's midpoint, at full weight. The direction flips sign when the
        // endpoints are swapped.
        FieldContribution p = FieldGeometrySampler.Sample(runtime.Dataset, 0, new(new(30, 40), 0));
        Assert.That(p.Weight01, Is.EqualTo(1));
        Assert.That(p.Wind!.Value.Direction.X, Is.EqualTo(reverse ? -.6 : .6).Within(1e-7));
        Assert.That(p.Wind.Value.Direction.Y, Is.EqualTo(reverse ? -.8 : .8).Within(1e-7));
        // This path runs parallel to the axis at a perpendicular distance of exactly 20 m, which
        // is on the bank where the weight is 0. It must therefore yield no interval.
        Assert.That(FieldPathSampler.Query(runtime.Dataset, new(-16, 12), new(44, 92),
            0, intervals), Is.Zero);
    }

    /// <summary>
    /// The cases cover an end point equal to the base, non-finite or overflowing ends, zero or
    /// non-finite width or edge, a 21 m edge on a 40 m width, a 6 m edge on a 10 m strip, and
    /// subnormal sizes. Each must be refused before materialization.
    /// </summary>
    [TestCase(0, 0, 40, 10)]
    [TestCase(double.NaN, 0, 40, 10)]
    [TestCase(double.PositiveInfinity, 0, 40, 10)]
    [TestCase(double.MaxValue, 0, 40, 10)]
    [TestCase(100, 0, double.PositiveInfinity, 10)]
    [TestCase(100, 0, 40, double.NaN)]
    [TestCase(100, 0, 0, 10)]
    [TestCase(100, 0, 40, 0)]
    [TestCase(100, 0, 40, 21)]
    [TestCase(10, 0, 40, 6)]
    [TestCase(1E-308, 0, 40, 1E-309)]
    [TestCase(100, 0, 1E-308, 1E-309)]
    public void InvalidStripRefusesBeforeMaterialization(
        double bx, double by, double width, double edge)
    {
        SectorEnvironmentConfig section = Section();
        section.Instances = [section.Instances[4]];
        // Puts the base at the origin, so the strip's length and direction come straight from bx
        // and by.
        section.Instances[0].BaseCenter = Vector2.Zero;
        section.Instances[0].Shape = new StripShape(bx, by, width);
        section.Instances[0].EdgeWidthM = edge;
        Refuses(section);
    }

    /// <summary>
    /// A JSON round trip, the initial message, the preview and a checkpoint must all reproduce the
    /// server runtime. The checkpointed reconciliation must then track the moving strip at later
    /// ticks.
    /// </summary>
    [Test]
    public void MixedJsonInitialPreviewCheckpointReplayAndBudgets()
    {
        SectorEnvironmentConfig section = Section(true);
        // Serializes and re-reads the moving fixture with ConfigJson.Options, so the runtime is
        // built from parsed objects.
        SectorEnvironmentConfig parsed = JsonSerializer.Deserialize<SectorEnvironmentConfig>(
            JsonSerializer.Serialize(section, ConfigJson.Options), ConfigJson.Options)!;
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(parsed, section.Base);
        ControlContextProto context = new() { SessionGeneration="fam", Version=1, ShipInstanceId="ship", SectorId=1 };
        SimulationTimeBinding binding = new SimulationClock().Binding;
        ServerMessageProto initial = ContextEnvironmentWire.Build(context,
            new SectorConfigProto { SectorId=1 }, new LocationConfigProto(), binding, runtime);
        // Staging works on bytes parsed back from the wire, not on the in-memory message.
        ServerMessageProto parsedInitial = ServerMessageProto.Parser.ParseFrom(
            initial.ToByteArray());
        PreparedEnvironment active = ContextEnvironmentWire.Stage(parsedInitial,
            EnvironmentContextToken.Active(7, context));
        SectorPreviewProto preview = ContextEnvironmentWire.BuildPreview(1, 2,
            new SectorConfigProto { SectorId=1 }, binding, runtime);
        PreparedEnvironment previewState = ContextEnvironmentWire.StagePreview(preview,
            EnvironmentContextToken.Preview(7, context, 2, 1, 9, 1));
        // A preview staged from its own payload must hold byte-identical canonical data.
        Assert.That(previewState.Runtime.CanonicalBytes, Is.EqualTo(runtime.CanonicalBytes));
        ServerMessageProto checkpoint = FieldCheckpointWire.Build(context, runtime, binding, 60);
        // Only one record is expected, the single drifting instance; static instances produce
        // none.
        Assert.That(checkpoint.FieldCheckpoint.Fields.Select(f => f.Index), Is.EqualTo(new uint[] { 5 }));
        // The checkpoint is built at tick 60 and received at tick 120. A false result reports
        // reason as the assertion message.
        Assert.That(FieldCheckpointWire.TryReceive(ServerMessageProto.Parser.ParseFrom(
            checkpoint.ToByteArray()), active, 120, out string? reason), Is.True, reason);
        // The ticks run from the checkpoint tick, through the receive tick, to one past it and a
        // very large tick, to test drift evaluation far from the sample.
        foreach (ulong tick in new ulong[] { 0, 60, 120, 121, 34359738369 })
        {
            // (-95, 15) lies inside the edge of the strip's start position, so the strip's weight
            // is sensitive to drift.
            EnvironmentQuery query = new(new(-95, 15), binding.GetTime(tick));
            FieldContribution[] expected = new FieldContribution[6];
            FieldContribution[] actual = new FieldContribution[6];
            EnvironmentSample a = runtime.CreateSource().Query(query, expected);
            EnvironmentSample b = active.Reconciliation.Query(query, actual);
            Assert.That(b.VisualAttenuationPerKm, Is.EqualTo(a.VisualAttenuationPerKm));
            Assert.That(b.EmPowerW, Is.EqualTo(a.EmPowerW));
            Assert.That(b.TemperatureK, Is.EqualTo(a.TemperatureK));
            // The strip's contribution is the last one written, so the last slot of each buffer is
            // compared.
            Assert.That(actual[b.ContributionCount-1].Weight01,
                Is.EqualTo(expected[a.ContributionCount-1].Weight01).Within(1e-12));
            // The reconciliation's state for field 4 must agree with a fresh
            // CanonicalFieldEvaluator built from the same bytes and hash.
            Assert.That(active.Reconciliation.Evaluate(4, tick)
                .Agrees(new CanonicalFieldEvaluator(runtime.CanonicalBytes, runtime.Sha256)
                    .Evaluate(4, binding.GetTime(tick))), Is.True);
        }
        // Each wire message must fit in 65536 bytes.
        Assert.That(initial.CalculateSize(), Is.LessThanOrEqualTo(65536));
        Assert.That(preview.CalculateSize(), Is.LessThanOrEqualTo(65536));
        Assert.That(checkpoint.CalculateSize(), Is.LessThanOrEqualTo(65536));
        SectorEnvironmentConfig copy = runtime.ConfigCopy();
        Array.Reverse(copy.Definitions);
        Array.Reverse(copy.Instances);
        // Reversing both arrays must not change the encoding, so canonical bytes do not depend on
        // input order.
        Assert.That(SectorEnvironmentRuntime.Create(copy, section.Base).CanonicalBytes,
            Is.EqualTo(runtime.CanonicalBytes));
        ((DustInstancePayload)parsed.Instances[0].Payload!).VisualAttenuationPerKm = 99;
        Assert.That(runtime.ConfigCopy().Instances[0].Payload, Is.TypeOf<DustInstancePayload>());
        Assert.That(((DustInstancePayload)runtime.ConfigCopy().Instances[0].Payload!).VisualAttenuationPerKm, Is.EqualTo(2));
    }

    /// <summary>
    /// Writes NaN into one of the first four 8-byte slots of the strip's geometry payload, at byte
    /// offsets 8, 16, 24 or 32. The receive must be rejected whole.
    /// </summary>
    [TestCase(0)]
    [TestCase(1)]
    [TestCase(2)]
    [TestCase(3)]
    public void CorruptTypedStripCheckpointKeepsPreviousSource(int slot)
    {
        SectorEnvironmentConfig section = Section(true);
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        SimulationTimeBinding binding = new SimulationClock().Binding;
        ControlContextProto context = new() { SessionGeneration="fam", Version=1, ShipInstanceId="ship", SectorId=1 };
        PreparedEnvironment active = ContextEnvironmentWire.Stage(ContextEnvironmentWire.Build(context,
            new SectorConfigProto { SectorId=1 }, new LocationConfigProto(), binding, runtime),
            EnvironmentContextToken.Active(7, context));
        ServerMessageProto message = FieldCheckpointWire.Build(context, runtime, binding, 60);
        FieldObservationProto observation = message.FieldCheckpoint.Fields[0];
        byte[] payload = observation.GeometryPayload.ToByteArray();
        BitConverter.GetBytes(double.NaN).CopyTo(payload, 8 + slot * 8);
        observation.GeometryPayload = ByteString.CopyFrom(payload);
        // Rejection leaves no sample tick recorded, and evaluation at tick 121 still gives finite
        // state from the staged source.
        Assert.That(FieldCheckpointWire.TryReceive(message, active, 120, out _), Is.False);
        Assert.That(active.Reconciliation.LastSampleTick, Is.Null);
        Assert.That(active.Reconciliation.Evaluate(4, 121).IsFinite, Is.True);
    }

    /// <summary>
    /// The point (37.5, 0) lies on the 50 m axis of b and c, at normalized radius 0.75. That is
    /// halfway through the 0.5-to-1 edge, so their weight is 0.5. It lies at 0.375 for a and d,
    /// giving full weight. Dust is 2 + 3 × 0.5 = 3.5 and storm is 20 × 0.5 + 30 = 40.
    /// </summary>
    [Test]
    public void DustAndStormUseOneEdgeWeightAndNoCheckpointRecords()
    {
        SectorEnvironmentConfig section = Section();
        // Keeps only the static dust and storm instances, so there is no thermal rise and nothing
        // to checkpoint.
        section.Instances = section.Instances.Take(4).ToArray();
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        foreach (IEnvironmentSource source in new IEnvironmentSource[] { runtime.CreateSource(), new FieldReconciliation(runtime, new SimulationClock().Binding) })
        {
            FieldContribution[] buffer = new FieldContribution[4];
            EnvironmentSample result = source.Query(new(new(37.5f, 0), 1000), buffer);
            Assert.That(buffer[1].Weight01, Is.EqualTo(.5).Within(1e-12));
            Assert.That(buffer[1].Dust?.VisualAttenuationPerKm, Is.EqualTo(1.5).Within(1e-12));
            Assert.That(buffer[2].EmStorm?.PowerW, Is.EqualTo(10).Within(1e-12));
            Assert.That(result.VisualAttenuationPerKm, Is.EqualTo(3.5).Within(1e-12));
            Assert.That(result.EmPowerW, Is.EqualTo(40).Within(1e-12));
            Assert.That(result.TemperatureK, Is.EqualTo(300));
        }
        RepeatedField<FieldObservationProto> fields = FieldCheckpointWire.Build(new ControlContextProto { SectorId=1 },
            runtime, new SimulationClock().Binding, 30).FieldCheckpoint.Fields;
        // Static dust and storm fields add no checkpoint records.
        Assert.That(fields, Is.Empty);
    }

    /// <summary>
    /// Builds 0, 1, 127 or 128 instances by cycling the six fixture instances under new ids 000,
    /// 001 and so on. It uses a context with the longest strings and largest numbers. All message
    /// and encoding sizes must stay within their budgets.
    /// </summary>
    [TestCase(0)]
    [TestCase(1)]
    [TestCase(127)]
    [TestCase(128)]
    public void MixedActualEnvelopesRemainBounded(int count)
    {
        SectorEnvironmentConfig section = Section(true);
        FieldInstance[] prototype = section.Instances;
        section.Instances = Enumerable.Range(0, count).Select(n =>
        {
            FieldInstance instance = prototype[n % prototype.Length];
            return new FieldInstance(
                n.ToString("D3"),
                instance.DefinitionId,
                instance.BaseCenter,
                instance.Shape,
                instance.Drift,
                instance.WindingSign,
                instance.EdgeStartQ0,
                instance.EdgeWidthM,
                instance.Payload);
        }).ToArray();
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(
            section, section.Base);
        // Filling every context field to its limit makes the sizes below worst cases for these
        // strings and numbers.
        ControlContextProto context = new()
        {
            SessionGeneration = new string('s', 32),
            Version = ulong.MaxValue,
            ShipInstanceId = new string('i', 64),
            SectorId = int.MaxValue
        };
        SimulationTimeBinding binding = new SimulationClock().Binding;
        ServerMessageProto initial = ContextEnvironmentWire.Build(context,
            new SectorConfigProto { SectorId = context.SectorId }, new LocationConfigProto(),
            binding, runtime);
        PreparedEnvironment active = ContextEnvironmentWire.Stage(initial,
            EnvironmentContextToken.Active(7, context));
        SectorPreviewProto preview = ContextEnvironmentWire.BuildPreview(
            context.SectorId, 3, new SectorConfigProto { SectorId = context.SectorId },
            binding, runtime);
        ServerMessageProto checkpoint = FieldCheckpointWire.Build(
            context, runtime, binding, 30);

        Assert.That(initial.CalculateSize(), Is.LessThanOrEqualTo(65536));
        Assert.That(preview.CalculateSize(), Is.LessThanOrEqualTo(65536));
        // The checkpoint may exceed an empty message with the same context by at most 64 bytes
        // plus 103 per record.
        int empty = new ServerMessageProto { ControlContext = checkpoint.ControlContext }.CalculateSize();
        Assert.That(checkpoint.CalculateSize(), Is.LessThanOrEqualTo(
            empty + 64 + 103 * checkpoint.FieldCheckpoint.Fields.Count));
        // Canonical bytes must stay within 32768 even at 128 instances.
        Assert.That(runtime.CanonicalBytes.Length, Is.LessThanOrEqualTo(32768));
        // The counts 0 and 1 give no drifting instance and hence no records. The receive is only
        // tried when there is one.
        if (checkpoint.FieldCheckpoint.Fields.Count > 0)
        {
            Assert.That(FieldCheckpointWire.TryReceive(checkpoint, active, 60, out string? reason),
                Is.True, reason);
        }
        TestContext.WriteLine(
            $"A2 N={count}: canonical={runtime.CanonicalBytes.Length}, initial={initial.CalculateSize()}, preview={preview.CalculateSize()}, tag22={checkpoint.CalculateSize()}");
    }

    /// <summary>
    /// Walks the canonical bytes to find the dust definition and the instances a and e, then
    /// damages one block. The SHA-256 is recomputed, so the digest matches and only structural
    /// checks can refuse the bytes. ReadCanonical, Materialize, Stage and StagePreview must all
    /// refuse.
    /// </summary>
    [TestCase("instance-type")]
    [TestCase("instance-length")]
    [TestCase("missing-peak")]
    [TestCase("peak-nan")]
    [TestCase("definition-type")]
    [TestCase("definition-length")]
    [TestCase("shape")]
    [TestCase("geometry-length")]
    [TestCase("width")]
    [TestCase("endpoint")]
    [TestCase("tail")]
    public void MalformedNewBlocksRefuseWholeInitialAndPreview(string fault)
    {
        SectorEnvironmentConfig section = Section();
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        byte[] bytes = runtime.CanonicalBytes;
        using (MemoryStream ms = new(bytes, false))
        using (BinaryReader r = new(ms))
        {
            // Skips the fixed header before the definition count.
            ms.Position = 28;
            int definitions = r.ReadInt32();
            int dustTypePosition = -1;
            int dustLengthPosition = -1;
            // Each definition record starts with its length, so the walk jumps to next and does
            // not depend on the payload layout. For dust it notes where the payload type and
            // length ints sit.
            for (int i = 0; i < definitions; i++)
            {
                int recordLength = r.ReadInt32();
                long next = ms.Position + recordLength;
                int idLength = r.ReadInt32();
                string id = Encoding.UTF8.GetString(r.ReadBytes(idLength));
                int family = r.ReadInt32();
                if (id == "dust")
                {
                    dustTypePosition = (int)ms.Position;
                    dustLengthPosition = dustTypePosition + 4;
                }
                ms.Position = next;
            }

            int count = r.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int record = (int)ms.Position;
                int recordLength = r.ReadInt32();
                long next = ms.Position + recordLength;
                int idLength = r.ReadInt32();
                string id = Encoding.UTF8.GetString(r.ReadBytes(idLength));
                int linkLength = r.ReadInt32();
                // Skips the link string and the 16 bytes after it. It then records where the shape
                // type, shape length and geometry begin, then steps over geometry, drift and one
                // more int to reach the payload.
                ms.Position += linkLength + 16;
                int shapeType = (int)ms.Position;
                r.ReadInt32();
                int shapeLength = r.ReadInt32();
                int geometry = (int)ms.Position;
                ms.Position += shapeLength + 4;
                int driftLength = r.ReadInt32();
                ms.Position += driftLength + 4;
                int payload = (int)ms.Position;

                if (id == "a")
                {
                    if (fault == "instance-type") WriteInt(payload, 999);
                    if (fault == "instance-length") WriteInt(payload + 4, 9);
                    if (fault == "peak-nan") WriteDouble(payload + 8, double.NaN);
                    if (fault == "missing-peak")
                    {
                        // Removes the 16-byte payload block (type, length and the 8-byte peak) and
                        // shortens the record length to match. The loop stops because later
                        // offsets no longer match the shifted bytes.
                        bytes = bytes.Take(payload).Concat(bytes.Skip(payload + 16)).ToArray();
                        WriteInt(record, recordLength - 16);
                        break;
                    }
                }
                if (id == "e")
                {
                    if (fault == "shape") WriteInt(shapeType, 999);
                    // A geometry length of 31 does not match the strip's geometry. The width
                    // double sits 16 bytes into the geometry, and the first double is an endpoint
                    // coordinate.
                    if (fault == "geometry-length") WriteInt(shapeType + 4, 31);
                    if (fault == "width") WriteDouble(geometry + 16, 0);
                    if (fault == "endpoint") WriteDouble(geometry, double.PositiveInfinity);
                }
                ms.Position = next;
            }
            if (fault == "definition-type") BitConverter.GetBytes(4).CopyTo(bytes, dustTypePosition);
            if (fault == "definition-length") BitConverter.GetBytes(8).CopyTo(bytes, dustLengthPosition);
        }
        // One extra trailing byte must be enough for refusal.
        if (fault == "tail") bytes = bytes.Concat(new byte[] { 0 }).ToArray();
        using SHA256 hash = SHA256.Create();
        byte[] digest = hash.ComputeHash(bytes);
        Assert.Throws<FieldValidationException>(() => SectorEnvironmentRuntime.ReadCanonical(bytes, digest));

        ControlContextProto context = new()
            { SessionGeneration="fam", Version=1, ShipInstanceId="ship", SectorId=1 };
        SimulationTimeBinding binding = new SimulationClock().Binding;
        ServerMessageProto initial = ContextEnvironmentWire.Build(context,
            new SectorConfigProto { SectorId=1 }, new LocationConfigProto(), binding, runtime);
        // Swaps in the damaged payload and its matching digest, so the message differs from a
        // valid one only in structure.
        initial.ContextConfig.EnvironmentPayload = ByteString.CopyFrom(bytes);
        initial.ContextConfig.SectorConfig.EnvironmentRef = ByteString.CopyFrom(digest);
        int calls = 0;
        Assert.Throws<FieldValidationException>(() => ContextEnvironmentWire.Materialize(
            initial, _ => { calls++; return null!; }));
        // The factory is never called, so refusal happens before any source is created.
        Assert.That(calls, Is.Zero);
        Assert.Throws<FieldValidationException>(() => ContextEnvironmentWire.Stage(initial,
            EnvironmentContextToken.Active(7, context)));
        SectorPreviewProto preview = ContextEnvironmentWire.BuildPreview(
            1, 2, new SectorConfigProto { SectorId=1 }, binding, runtime);
        preview.EnvironmentPayload = ByteString.CopyFrom(bytes);
        preview.Config.EnvironmentRef = ByteString.CopyFrom(digest);
        Assert.Throws<FieldValidationException>(() => ContextEnvironmentWire.StagePreview(
            preview, EnvironmentContextToken.Preview(7, context, 2, 1, 9, 1)));

        // Local writers patch the bytes array in place. After the missing-peak case they act on
        // the shortened copy.
        void WriteInt(int offset, int value) => BitConverter.GetBytes(value).CopyTo(bytes, offset);
        void WriteDouble(int offset, double value) => BitConverter.GetBytes(value).CopyTo(bytes, offset);
    }

    /// <summary>
    /// Pins the exact canonical encoding and SHA-256 of a single dust definition and instance. It
    /// then walks the bytes to show that the peak 2 sits in the instance payload and the definition
    /// payload carries none.
    /// </summary>
    [Test]
    public void FrozenDustV2GoldenKeepsPeakOnInstance()
    {
        SectorEnvironmentConfig section = Section();
        section.Definitions = section.Definitions.Take(1).ToArray();
        section.Instances = section.Instances.Take(1).ToArray();
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        // The expected bytes are compared whole. Any change to field order, widths or padding
        // makes this test fail.
        byte[] bytes = Convert.FromHexString("020000000000000000c0724000000000000000400000000000000840010000001400000004000000647573740300000003000000000000000100000051000000010000006104000000647573740000000000000000000000000000000000000000100000000000000000005940000000000000e03f00000000000000000000000003000000080000000000000000000040");
        Assert.That(runtime.CanonicalBytes, Is.EqualTo(bytes));
        using SHA256 hash = SHA256.Create();
        Assert.That(Convert.ToHexString(hash.ComputeHash(bytes)).ToLowerInvariant(),
            Is.EqualTo("8ba84b4f8506ed96ce048db76d022aaccf571918beaf0cf0138be63d2684acb5"));
        using MemoryStream ms = new(bytes, false);
        using BinaryReader r = new(ms);
        // The leading int is expected to be 2, followed by 24 more header bytes before the
        // definition count of 1.
        Assert.That(r.ReadInt32(), Is.EqualTo(2));
        ms.Position += 24;
        Assert.That(r.ReadInt32(), Is.EqualTo(1));
        Assert.That(r.ReadInt32(), Is.EqualTo(20));
        Assert.That(r.ReadInt32(), Is.EqualTo(4));
        Assert.That(Encoding.UTF8.GetString(r.ReadBytes(4)), Is.EqualTo("dust"));
        Assert.That(r.ReadInt32(), Is.EqualTo(3));
        // The dust definition's payload type is followed by a payload length of zero, so no peak
        // is stored on the definition.
        Assert.That(r.ReadInt32(), Is.EqualTo(3));
        Assert.That(r.ReadInt32(), Is.Zero);
        Assert.That(r.ReadInt32(), Is.EqualTo(1));
        // The instance record is 81 bytes long. Its id is the single byte a, followed by the
        // 4-byte link id.
        Assert.That(r.ReadInt32(), Is.EqualTo(81));
        Assert.That(r.ReadInt32(), Is.EqualTo(1));
        Assert.That(r.ReadByte(), Is.EqualTo((byte)'a'));
        Assert.That(r.ReadInt32(), Is.EqualTo(4));
        r.ReadBytes(4);
        ms.Position += 16;
        Assert.That(r.ReadInt32(), Is.Zero);
        // The shape block holds 16 bytes of geometry: two doubles, 100 and 0.5.
        Assert.That(r.ReadInt32(), Is.EqualTo(16));
        Assert.That(r.ReadDouble(), Is.EqualTo(100));
        Assert.That(r.ReadDouble(), Is.EqualTo(.5));
        Assert.That(r.ReadInt32(), Is.Zero);
        Assert.That(r.ReadInt32(), Is.Zero);
        Assert.That(r.ReadInt32(), Is.Zero);
        Assert.That(r.ReadInt32(), Is.EqualTo(3));
        // The instance payload is 8 bytes, holding the peak 2 as a double, and it ends the stream
        // exactly.
        Assert.That(r.ReadInt32(), Is.EqualTo(8));
        Assert.That(r.ReadDouble(), Is.EqualTo(2));
        Assert.That(ms.Position, Is.EqualTo(ms.Length));
    }

    /// <summary>
    /// Tampers with one value of the compiled strip in the staged dataset. Receiving a valid
    /// checkpoint must recompile field 4 from the canonical data and restore every value.
    /// </summary>
    [TestCase("dx")]
    [TestCase("dy")]
    [TestCase("width")]
    [TestCase("edge")]
    [TestCase("value")]
    public void CompiledStripCorruptionRebuildsFromImmutableV2(string fault)
    {
        SectorEnvironmentConfig section = Section(true);
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        ControlContextProto context = new()
            { SessionGeneration="fam", Version=1, ShipInstanceId="ship", SectorId=1 };
        PreparedEnvironment active = ContextEnvironmentWire.Stage(ContextEnvironmentWire.Build(context,
            new SectorConfigProto { SectorId=1 }, new LocationConfigProto(), new SimulationClock().Binding,
            runtime), EnvironmentContextToken.Active(7, context));
        EnvironmentDataset dataset = active.Runtime.Dataset;
        CompiledField old = dataset.Fields[4];
        // Rebuilds field 4 with only the chosen value changed: delta 199 or 1, minor 39, edge 9 or
        // value 5. The other values are copied over.
        dataset.Fields[4] = new(old.Id, old.Family,
            edge: fault == "edge" ? 9 : old.Edge,
            value: fault == "value" ? 5 : old.Value,
            x:old.X, y:old.Y, inner:old.Inner, outer:old.Outer, ring:old.Ring,
            ax:old.Ax, ay:old.Ay, px:old.Px, py:old.Py, fx:old.Fx, fy:old.Fy,
            sign:old.Sign, minor:fault == "width" ? 39 : old.Minor,
            rotation:old.Rotation, q0:old.Q0, strip:old.Strip,
            stripDeltaXM: fault == "dx" ? 199 : old.StripDeltaXM,
            stripDeltaYM: fault == "dy" ? 1 : old.StripDeltaYM);
        ServerMessageProto message = FieldCheckpointWire.Build(context, runtime, active.Binding, 30);
        Assert.That(FieldCheckpointWire.TryReceive(message, active, 60, out string? reason),
            Is.True, reason);
        // The damage is detected on receive and the field is recompiled once.
        Assert.That(active.Reconciliation.RecompileCount, Is.EqualTo(1));
        FieldState state = active.Reconciliation.Evaluate(4, 61);
        // The restored delta is the end x of 100 minus the base x of -100. Semi-axis B is the 40 m
        // width, edge is 10, and value is the wind definition's 4.
        Assert.That(state.StripDeltaXM, Is.EqualTo(200));
        Assert.That(state.StripDeltaYM, Is.Zero);
        Assert.That(state.SemiAxisBM, Is.EqualTo(40));
        Assert.That(state.Edge, Is.EqualTo(10));
        Assert.That(state.Value, Is.EqualTo(4));
        // After recompiling, evaluation keeps using the compiled fields rather than falling back
        // to the canonical evaluator.
        Assert.That(active.Reconciliation.UsesCanonical, Is.False);
    }

    /// <summary>
    /// Each case makes one edit to the serialized fixture. Removing a required key, or adding an
    /// unknown one, must make deserialization of the whole section throw.
    /// </summary>
    [TestCase("peak-missing")]
    [TestCase("peak-foreign")]
    [TestCase("payload-unknown")]
    [TestCase("definition-peak")]
    [TestCase("falloff")]
    [TestCase("edge-missing")]
    [TestCase("endpoint-missing")]
    public void InvalidJsonRefusesWholeSection(string fault)
    {
        string json = JsonSerializer.Serialize(Section(), ConfigJson.Options);
        JsonNode node = JsonNode.Parse(json)!;
        // Instance 0 is dust a. The endpoint case edits instance 4, the wind strip.
        JsonNode instance = node["instances"]![0]!;
        switch (fault)
        {
            case "peak-missing": instance["payload"]!.AsObject().Remove("visualAttenuationPerKm"); break;
            case "peak-foreign": instance["payload"]!["extraPowerW"] = 5; break;
            case "payload-unknown": instance["payload"]!["kind"] = "Unknown"; break;
            case "definition-peak": node["definitions"]![0]!["payload"]!["visualAttenuationPerKm"] = 2; break;
            case "falloff": instance["falloff"] = "linear"; break;
            case "edge-missing": instance.AsObject().Remove("edgeStartQ0"); break;
            case "endpoint-missing": node["instances"]![4]!["shape"]!.AsObject().Remove("endXM"); break;
        }
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<SectorEnvironmentConfig>(
            node.ToJsonString(), ConfigJson.Options));
    }

    /// <summary>
    /// 64-character ids on a dust ellipse and a moving wind strip give 692 canonical bytes, which
    /// read back as two instances. A 65-character id is refused.
    /// </summary>
    [Test]
    public void LongIdsKeepAllSupportedRecordsWithinExistingBounds()
    {
        SectorEnvironmentConfig section = Section(true);
        string long64 = new('d', 64), wind64 = new('w', 64);
        section.Definitions =
        [
            new FieldDefinition(long64, FieldFamily.Dust, new DustPayload()),
            new FieldDefinition(wind64, FieldFamily.SolarWind, new SolarWindPayload(4))
        ];
        section.Instances =
        [
            new FieldInstance(new('a', 64), long64, Vector2.Zero,
                new EllipseShape(100, 50, 0), new StaticDrift(), edgeStartQ0: .5,
                payload: new DustInstancePayload(2)),
            new FieldInstance(new('b', 64), wind64, Vector2.Zero, new StripShape(100, 0, 40),
                new HarmonicTranslation(8, 8, 0, 0, 1, 0), edgeWidthM: 10)
        ];
        SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        Assert.That(runtime.CanonicalBytes.Length, Is.EqualTo(692));
        Assert.That(SectorEnvironmentRuntime.ReadCanonical(runtime.CanonicalBytes, runtime.Sha256).Instances.Length,
            Is.EqualTo(2));
        // Appending one character makes a 65-character id, which Create must refuse.
        section.Instances[0].FieldId += "a";
        Refuses(section);
    }

    /// <summary>
    /// Asserts that Create throws FieldValidationException without ever calling the factory passed
    /// as its fourth argument. This shows refusal happens before anything is materialized.
    /// </summary>
    private static void Refuses(SectorEnvironmentConfig s)
    {
        int calls = 0;
        Assert.Throws<FieldValidationException>(() =>
            SectorEnvironmentRuntime.Create(s, s.Base, null, _ => { calls++; return null!; }));
        Assert.That(calls, Is.Zero);
    }
}
