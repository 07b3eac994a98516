/*
 * Tests FieldTickQueryAdapter, which turns an integer tick into seconds through a
 * SimulationTimeBinding and then forwards a position query to an IEnvironmentSource. Most tests
 * wrap the six-field fixture from MixedSource in RecordingSource, so they can count forwarded
 * calls and check the exact query and buffer that reached the source. Results are compared with a
 * direct source query at the matching literal time, using the AssertSample and AssertContribution
 * helpers. Refusal tests prefill the caller buffer with a real result before the failing call, so
 * any partial write would show up as a mismatch. The remaining tests cover null arguments,
 * allocation-free steady state and the immutability of the binding.
 */
using System.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.Fields;

public class FieldTickQueryAdapterTests
{
    /// <summary>
    /// Decorator that counts calls and keeps the last query and buffer, then forwards both
    /// unchanged to Inner. Tests use it to prove whether the adapter reached the source and what it
    /// passed. Inner stays reachable, so a test can prefill a buffer through it without raising
    /// Calls.
    /// </summary>
    private sealed class RecordingSource : IEnvironmentSource
    {
        internal readonly IEnvironmentSource Inner;
        internal int Calls;
        internal EnvironmentQuery LastQuery;
        /// <summary>
        /// Holds the null-forgiving default until the first Query call; tests read it only after a
        /// call has been forwarded.
        /// </summary>
        internal FieldContribution[] LastBuffer = default!;

        internal RecordingSource(IEnvironmentSource inner) => Inner = inner;

        public EnvironmentSample Query(
            EnvironmentQuery query,
            FieldContribution[] buffer)
        {
            // Counting happens before forwarding, so Calls rises even when the inner source
            // throws. This lets refusal tests tell a refusal delegated to the source from one
            // raised before it.
            Calls++;
            LastQuery = query;
            LastBuffer = buffer;
            return Inner.Query(query, buffer);
        }
    }

    /// <summary>
    /// Builds three field definitions (thermal, solar wind, resistance) and two instances of each,
    /// all centred at the origin. The base scalars 300, 2 and 3 match those that the empty-source
    /// test reads back as TemperatureK, BaseHeatingW and BaseCoolingW.
    /// </summary>
    private static EnvironmentSource MixedSource()
    {
        FieldDefinition[] definitions =
        {
            new FieldDefinition(
                "thermal",
                FieldFamily.Thermal,
                new ThermalPayload(40)),
            new FieldDefinition(
                "wind",
                FieldFamily.SolarWind,
                new SolarWindPayload(4)),
            new FieldDefinition(
                "resistance",
                FieldFamily.ResistiveMedium,
                new ResistancePayload(8)),
        };

        FieldInstance[] fields = new FieldInstance[6];
        for (int i = 0; i < 6; i++)
        {
            // Integer division pairs instances with definitions: i = 0 and 1 use thermal, 2 and 3
            // wind, 4 and 5 resistance. Even i gets StaticDrift and odd i HarmonicTranslation, so
            // each family has one static and one moving field.
            int definition = i / 2;
            // Wind instances take an annulus from 10 to 100 and the others a circle of radius 100,
            // so the point (95, 0) lies inside every undrifted shape. The last three arguments are
            // (1, null, 10.0) for wind and (null, 0.9, null) otherwise.
            fields[i] = new FieldInstance(
                "field-" + i,
                definitions[definition].DefinitionId,
                Vector2.Zero,
                definition == 1
                    ? new AnnulusShape(10, 100)
                    : new CircleShape(100),
                (i % 2 == 0)
                    ? new StaticDrift()
                    : new HarmonicTranslation(4, 40, 0, 2, 20, 0),
                definition == 1 ? 1 : null,
                definition == 1 ? null : 0.9,
                definition == 1 ? 10.0 : null);
        }

        return new EnvironmentSource(
            EnvironmentDataset.Create(300, 2, 3, definitions, fields));
    }

    /// <summary>
    /// Each case pairs a tick with the seconds that the binding (anchor tick 100, anchor time 10.0,
    /// step 0.25) should give. For example, 104 maps to 10.0 + 4 × 0.25 = 11.0, and 101 maps to
    /// 10.25.
    /// </summary>
    [TestCase(100UL, 10.0)]
    [TestCase(101UL, 10.25)]
    [TestCase(104UL, 11.0)]
    public void TickQueryPreservesStaticAndHarmonicTypedSamples(
        ulong tick,
        double literalTime)
    {
        EnvironmentSource fixture = MixedSource();
        RecordingSource recording = new RecordingSource(fixture);
        FieldTickQueryAdapter adapter = new FieldTickQueryAdapter(
            recording,
            new SimulationTimeBinding(100, 10.0, 0.25));
        FieldContribution[] expected = new FieldContribution[6];
        FieldContribution[] actual = new FieldContribution[6];
        Vector2 position = new Vector2(95f, 0f);

        // The expected result is a direct query of the unwrapped fixture at the literal time,
        // written into a separate buffer, so it never passes through the adapter.
        EnvironmentSample expectedSample = fixture.Query(
            new EnvironmentQuery(position, literalTime),
            expected);
        EnvironmentSample actualSample =
            adapter.Query(position, tick, actual);

        AssertSample(actualSample, expectedSample);
        Assert.That(actualSample.ContributionCount, Is.EqualTo(6));
        for (int i = 0; i < 6; i++)
            AssertContribution(actual[i], expected[i]);
        // A single call shows the adapter queries the source once per tick. Exact time equality is
        // possible because 10.0, 10.25 and 11.0 are exact in binary.
        Assert.That(recording.Calls, Is.EqualTo(1));
        Assert.That(
            recording.LastQuery.WorldTimeSeconds,
            Is.EqualTo(literalTime));
        AssertVector(recording.LastQuery.Position, position);
        // SameAs shows the caller's array is handed to the source as is, so contributions land
        // directly in the caller's storage.
        Assert.That(recording.LastBuffer, Is.SameAs(actual));
    }

    /// <summary>
    /// Checks that the mapping depends only on the tick, with a step of 1/30. An adapter that has
    /// already served two queries and a fresh adapter must both agree with a direct query at 10.0 +
    /// 4/30 seconds.
    /// </summary>
    [Test]
    public void NonbinaryDurationAndLateCallerUseTheSameExplicitPhase()
    {
        EnvironmentSource fixture = MixedSource();
        FieldTickQueryAdapter adapter = new FieldTickQueryAdapter(
            fixture,
            new SimulationTimeBinding(
                100,
                10.0,
                1.0 / 30.0));
        FieldTickQueryAdapter lateAdapter = new FieldTickQueryAdapter(
            fixture,
            new SimulationTimeBinding(
                100,
                10.0,
                1.0 / 30.0));
        FieldContribution[] buffer = new FieldContribution[6];
        FieldContribution[] lateBuffer =
            new FieldContribution[6];
        FieldContribution[] expected = new FieldContribution[6];
        Vector2 position = new Vector2(95f, 0f);

        // Populate a valid earlier/later result so any partial write becomes detectable.
        adapter.Query(position, 104, buffer);
        // The second prefill, at the origin and tick 101, leaves the buffer holding a result for
        // another position and tick, which the final call at tick 104 must replace slot by slot.
        adapter.Query(Vector2.Zero, 101, buffer);

        EnvironmentSample direct = fixture.Query(
            new EnvironmentQuery(position, 10.0 + 4.0 / 30.0),
            expected);
        EnvironmentSample late = lateAdapter.Query(
            position,
            104,
            lateBuffer);
        EnvironmentSample reused = adapter.Query(
            position,
            104,
            buffer);

        // Both the fresh and the reused adapter must match the direct sample, so earlier calls do
        // not change the result.
        AssertSample(late, direct);
        AssertSample(reused, direct);
        for (int i = 0; i < 6; i++)
        {
            AssertContribution(buffer[i], expected[i]);
            AssertContribution(lateBuffer[i], expected[i]);
        }
    }

    /// <summary>
    /// A dataset with no fields and a ConstantEnvironmentSource must both pass the base scalars
    /// through with zero contributions into an empty buffer. In each case the adapter at tick 101
    /// must match the source queried at 10.25.
    /// </summary>
    [Test]
    public void EmptyAndConstantSourcesPreserveBaseScalars()
    {
        SimulationTimeBinding binding = new SimulationTimeBinding(
            100,
            10.0,
            0.25);
        EnvironmentSource empty = new EnvironmentSource(
            EnvironmentDataset.Create(
                300,
                2,
                3,
                System.Array.Empty<FieldDefinition>(),
                System.Array.Empty<FieldInstance>()));
        ConstantEnvironmentSource constant =
            new ConstantEnvironmentSource(300, 2, 3);

        IEnvironmentSource[] sources = { empty, constant };
        foreach (IEnvironmentSource source in sources)
        {
            EnvironmentSample expected = source.Query(
                new EnvironmentQuery(Vector2.Zero, 10.25),
                System.Array.Empty<FieldContribution>());
            EnvironmentSample actual = new FieldTickQueryAdapter(
                source,
                binding).Query(
                    Vector2.Zero,
                    101,
                    System.Array.Empty<FieldContribution>());

            AssertSample(actual, expected);
            Assert.That(actual.TemperatureK, Is.EqualTo(300));
            Assert.That(actual.BaseHeatingW, Is.EqualTo(2));
            Assert.That(actual.BaseCoolingW, Is.EqualTo(3));
            Assert.That(actual.ContributionCount, Is.Zero);
        }
    }

    /// <summary>
    /// The constructor's null checks must report the parameter names source and timeBinding.
    /// </summary>
    [Test]
    public void NullDependenciesNameTheirParameters()
    {
        Assert.That(
            Assert.Throws<System.ArgumentNullException>(() =>
                new FieldTickQueryAdapter(
                    null!,
                    new SimulationTimeBinding(0, 0, 1)))!.ParamName,
            Is.EqualTo("source"));
        Assert.That(
            Assert.Throws<System.ArgumentNullException>(() =>
                new FieldTickQueryAdapter(
                    new ConstantEnvironmentSource(300, 0, 0),
                    null!))!.ParamName,
            Is.EqualTo("timeBinding"));
    }

    /// <summary>
    /// The three cases are bindings that must be refused for the given tick. Tick 99 lies before
    /// anchor 100. Tick 2 with step double.MaxValue maps to 2 × double.MaxValue, which overflows to
    /// infinity. The third case starts at 2^53, above which doubles no longer represent every
    /// integer.
    /// </summary>
    [Test]
    [TestCase(100U, 10.0, 0.25, 99UL)]
    [TestCase(0U, 0.0, double.MaxValue, 2UL)]
    [TestCase(0U, (double)(1L << 53), 1.0, 4UL)]
    public void MappingRefusalPrecedesSourceAndKeepsEntireCallerBuffer(
        uint anchor,
        double time,
        double dt,
        ulong tick)
    {
        RecordingSource recording = new RecordingSource(MixedSource());
        FieldContribution[] buffer = new FieldContribution[6];
        // Prefills through Inner, so the buffer holds a real result without counting as a
        // forwarded call.
        recording.Inner.Query(
            new EnvironmentQuery(new Vector2(95f, 0f), 10.0),
            buffer);
        // This snapshot is what the buffer is compared against after the refusal.
        FieldContribution[] held = (FieldContribution[])buffer.Clone();
        FieldTickQueryAdapter adapter = new FieldTickQueryAdapter(
            recording,
            new SimulationTimeBinding(anchor, time, dt));

        Assert.That(
            Assert.Throws<System.ArgumentOutOfRangeException>(() =>
                adapter.Query(Vector2.Zero, tick, buffer))!.ParamName,
            Is.EqualTo("tick"));
        for (int i = 0; i < buffer.Length; i++)
            AssertContribution(buffer[i], held[i]);

        // With a NaN position and a null buffer as well, the reported parameter is still tick, so
        // the tick is refused before the source can see the invalid position or buffer.
        Assert.That(
            Assert.Throws<System.ArgumentOutOfRangeException>(() =>
                adapter.Query(
                    new Vector2(float.NaN, 0f),
                    tick,
                    null!))!.ParamName,
            Is.EqualTo("tick"));
        // Zero calls confirm that both refusals happened before delegation.
        Assert.That(recording.Calls, Is.Zero);
    }

    /// <summary>
    /// The adapter does not raise these refusals itself: each comes from the source, which the
    /// exception types and Calls reaching 3 both show.
    /// </summary>
    [Test]
    public void PositionBufferAndCapacityRefusalsAreDelegatedWithoutPartialWrites()
    {
        RecordingSource recording = new RecordingSource(MixedSource());
        FieldTickQueryAdapter adapter = new FieldTickQueryAdapter(
            recording,
            new SimulationTimeBinding(100, 10, 0.25));
        FieldContribution[] buffer = new FieldContribution[1];
        FieldContribution held;
        // A one-field source fills the single slot with a genuine contribution, so a partial write
        // by the six-field query would be visible in buffer[0].
        EnvironmentSource expensive = new EnvironmentSource(
            EnvironmentDataset.Create(
                300,
                0,
                0,
                new[] { new FieldDefinition(
                    "sentinel",
                    FieldFamily.Thermal,
                    new ThermalPayload(1)) },
                new[] { new FieldInstance(
                    "sentinel",
                    "sentinel",
                    Vector2.Zero,
                    new CircleShape(100),
                    new StaticDrift(),
                    null,
                    0.99,
                    null) }));
        expensive.Query(
            new EnvironmentQuery(Vector2.Zero, 0),
            buffer);
        held = buffer[0];

        // The six-field source asks for capacity 6 at tick 101 (10.25 s) and leaves the one-slot
        // buffer untouched.
        Assert.That(
            Assert.Throws<FieldBufferTooSmallException>(() =>
                adapter.Query(
                    new Vector2(95f, 0f),
                    101,
                    buffer))!.RequiredCapacity,
            Is.EqualTo(6));
        AssertContribution(buffer[0], held);

        Assert.That(
            Assert.Throws<FieldValidationException>(() =>
                adapter.Query(
                    new Vector2(float.NaN, 0f),
                    101,
                    buffer))!.Path,
            Is.EqualTo("query.position"));
        AssertContribution(buffer[0], held);

        // Unlike in the tick-refusal test, a null buffer with a valid tick reaches the source,
        // which reports the path buffer.
        Assert.That(
            Assert.Throws<FieldValidationException>(() =>
                adapter.Query(
                    Vector2.Zero,
                    101,
                    null!))!.Path,
            Is.EqualTo("buffer"));
        Assert.That(recording.Calls, Is.EqualTo(3));
    }

    /// <summary>
    /// Checks that a returned sample keeps its values after its buffer is reused, and that two
    /// adapters sharing one source do not disturb each other's buffers. It also checks that
    /// SimulationTimeBinding offers no way to change after construction.
    /// </summary>
    [Test]
    public void InterleavedBuffersPreserveOwnedSamplesAndBindingIsImmutable()
    {
        RecordingSource recording =
            new RecordingSource(MixedSource());
        SimulationTimeBinding binding = new SimulationTimeBinding(
            100,
            10.0,
            0.25);
        FieldTickQueryAdapter first = new FieldTickQueryAdapter(
            recording,
            binding);
        FieldTickQueryAdapter second = new FieldTickQueryAdapter(
            recording,
            new SimulationTimeBinding(100, 10.0, 0.25));
        FieldContribution[] held = new FieldContribution[6];
        FieldContribution[] other = new FieldContribution[6];

        EnvironmentSample heldSample = first.Query(
            new Vector2(95f, 0),
            104,
            held);
        // Each snapshot is taken straight after its query. Later calls must leave other unchanged,
        // while held is rewritten on purpose.
        FieldContribution[] expected = (FieldContribution[])held.Clone();
        EnvironmentSample otherSample = second.Query(
            new Vector2(95f, 0),
            101,
            other);
        FieldContribution[] expectedOther =
            (FieldContribution[])other.Clone();
        // Reused storage after the first owned result has become invalid.
        EnvironmentSample outside = first.Query(
            new Vector2(1000, 0),
            100,
            held);

        // The point (1000, 0) lies outside every shape, which the zero count confirms. heldSample,
        // taken earlier into the same array, must still report six contributions and a higher
        // temperature, so a sample does not read back through its buffer.
        Assert.That(outside.ContributionCount, Is.Zero);
        Assert.That(
            heldSample.ContributionCount,
            Is.EqualTo(6));
        Assert.That(
            heldSample.TemperatureK,
            Is.GreaterThan(outside.TemperatureK));
        Assert.That(
            otherSample.TemperatureK,
            Is.GreaterThan(outside.TemperatureK));

        // The direct query at 11.0 s, the time that tick 104 maps to, overwrites held again. The
        // snapshot from the adapter call must equal it slot by slot.
        EnvironmentSample fixtureSample = MixedSource().Query(
            new EnvironmentQuery(new Vector2(95f, 0f), 11.0),
            held);
        AssertSample(heldSample, fixtureSample);
        for (int i = 0; i < 6; i++)
        {
            AssertContribution(expected[i], held[i]);
            AssertContribution(other[i], expectedOther[i]);
        }
        // The three calls are the two adapter queries and the outside query, all through the
        // shared recording source; the direct query used a separate fixture.
        Assert.That(recording.Calls, Is.EqualTo(3));

        // Reflection checks that the type is sealed, has no property setters and has no
        // parameterless constructor, and that the anchor still maps tick 100 to 10.0 after use.
        Assert.That(
            typeof(SimulationTimeBinding).IsSealed,
            Is.True);
        PropertyInfo[] properties = typeof(SimulationTimeBinding)
            .GetProperties();
        foreach (PropertyInfo property in properties)
            Assert.That(property.SetMethod, Is.Null);
        Assert.That(
            typeof(SimulationTimeBinding)
                .GetConstructor(System.Type.EmptyTypes),
            Is.Null);
        Assert.That(
            binding.GetTime(100),
            Is.EqualTo(10.0));
    }

    /// <summary>
    /// For 0, 1 and 32 moving thermal fields, 10000 warm-up iterations run before 10000 measured
    /// ones. The per-thread allocation counter must not move during the measured loop.
    /// </summary>
    [Test]
    [TestCase(0)]
    [TestCase(1)]
    [TestCase(32)]
    public void WarmedMappingAndAdapterAllocateZeroManagedBytes(int count)
    {
        FieldInstance[] fields = new FieldInstance[count];
        for (int i = 0; i < count; i++)
            fields[i] = new FieldInstance(
                "field-" + i,
                "thermal",
                Vector2.Zero,
                new CircleShape(100),
                new HarmonicTranslation(4, 40, 0, 2, 20, 0),
                null,
                0.9,
                null);
        EnvironmentSource source = new EnvironmentSource(
            EnvironmentDataset.Create(
                300,
                2,
                3,
                new[] { new FieldDefinition(
                    "thermal",
                    FieldFamily.Thermal,
                    new ThermalPayload(40)) },
                fields));
        SimulationTimeBinding binding = new SimulationTimeBinding(
            100,
            10.0,
            0.25);
        FieldTickQueryAdapter adapter = new FieldTickQueryAdapter(
            source,
            binding);
        // Sized exactly to the field count; with zero fields it is an empty array.
        FieldContribution[] buffer = new FieldContribution[count];
        Vector2 position = new Vector2(95f, 0f);

        // The warm-up repeats the measured calls, so one-time costs such as JIT compilation fall
        // outside the measured window.
        for (int i = 0; i < 10000; i++)
        {
            binding.GetTime(104);
            adapter.Query(position, 104, buffer);
        }

        double checksum = 0.0;
        // GetAllocatedBytesForCurrentThread counts only this thread's allocations, so work on
        // other threads does not affect the measurement.
        long before = System.GC.GetAllocatedBytesForCurrentThread();
        for (int i = 0; i < 10000; i++)
        {
            // Summing the results keeps every call's output in use. The final positive check holds
            // from GetTime(104) = 11.0 alone.
            checksum += binding.GetTime(104);
            checksum += adapter.Query(position, 104, buffer).TemperatureK;
        }
        long allocated = System.GC.GetAllocatedBytesForCurrentThread()
            - before;

        TestContext.WriteLine(
            $"{count} fields / 10000 mapping+adapter queries " +
            $"after 10000 warmups: {allocated} B");
        Assert.That(allocated, Is.Zero);
        Assert.That(checksum, Is.GreaterThan(0));
    }

    /// <summary>
    /// Ticks 2^48 and ulong.MaxValue, both above uint.MaxValue, must be refused before the source
    /// is called, leaving the prefilled buffer exactly as it was.
    /// </summary>
    [Test]
    [TestCase(1UL << 48)]
    [TestCase(ulong.MaxValue)]
    public void OutOfRangeWideTickNeverQueriesOrWrites(ulong tick)
    {
        RecordingSource recording = new RecordingSource(MixedSource());
        FieldContribution[] buffer = new FieldContribution[6];
        recording.Inner.Query(
            new EnvironmentQuery(new Vector2(95f, 0f), 10.0),
            buffer);
        FieldContribution[] held = (FieldContribution[])buffer.Clone();
        FieldTickQueryAdapter adapter = new FieldTickQueryAdapter(
            recording,
            new SimulationTimeBinding(0, 0.0, 1.0 / 30.0));

        Assert.Throws<System.ArgumentOutOfRangeException>(() =>
            adapter.Query(Vector2.Zero, tick, buffer));
        Assert.That(recording.Calls, Is.Zero);
        for (int i = 0; i < buffer.Length; i++)
            AssertContribution(buffer[i], held[i]);
    }

    /// <summary>
    /// Compares the sample's scalar fields. Only temperature allows a 1e-9 tolerance; the base
    /// scalars, the contribution count and the solar-wind flag must match exactly.
    /// </summary>
    private static void AssertSample(
        EnvironmentSample actual,
        EnvironmentSample expected)
    {
        Assert.That(actual.TemperatureK, Is.EqualTo(expected.TemperatureK).Within(1e-9));
        Assert.That(actual.BaseHeatingW, Is.EqualTo(expected.BaseHeatingW));
        Assert.That(actual.BaseCoolingW, Is.EqualTo(expected.BaseCoolingW));
        Assert.That(
            actual.ContributionCount,
            Is.EqualTo(expected.ContributionCount));
        Assert.That(
            actual.HasActiveSolarWind,
            Is.EqualTo(expected.HasActiveSolarWind));
    }

    /// <summary>
    /// Compares components exactly, with no tolerance.
    /// </summary>
    private static void AssertVector(Vector2 actual, Vector2 expected)
    {
        Assert.That(actual.X, Is.EqualTo(expected.X));
        Assert.That(actual.Y, Is.EqualTo(expected.Y));
    }

    /// <summary>
    /// Compares every contribution field. Weights and payload values allow 1e-9, while geometry and
    /// vectors must match exactly. Each optional payload's presence is matched first, and its value
    /// is read only when the expected payload is present.
    /// </summary>
    private static void AssertContribution(
        FieldContribution actual,
        FieldContribution expected)
    {
        Assert.That(actual.FieldId, Is.EqualTo(expected.FieldId));
        Assert.That(actual.Family, Is.EqualTo(expected.Family));
        Assert.That(actual.Weight01, Is.EqualTo(expected.Weight01).Within(1e-9));
        AssertVector(actual.Geometry.Center, expected.Geometry.Center);
        Assert.That(
            actual.Geometry.IsAnnulus,
            Is.EqualTo(expected.Geometry.IsAnnulus));
        Assert.That(
            actual.Geometry.InnerRadiusM,
            Is.EqualTo(expected.Geometry.InnerRadiusM));
        Assert.That(
            actual.Geometry.OuterRadiusM,
            Is.EqualTo(expected.Geometry.OuterRadiusM));
        Assert.That(
            actual.Thermal.HasValue,
            Is.EqualTo(expected.Thermal.HasValue));
        Assert.That(
            actual.Wind.HasValue,
            Is.EqualTo(expected.Wind.HasValue));
        Assert.That(
            actual.Resistance.HasValue,
            Is.EqualTo(expected.Resistance.HasValue));
        if (expected.Thermal.HasValue)
        {
            Assert.That(
                actual.Thermal!.Value.DeltaTemperatureK,
                Is.EqualTo(expected.Thermal.Value.DeltaTemperatureK).Within(1e-9));
        }
        if (expected.Wind.HasValue)
        {
            Assert.That(
                actual.Wind!.Value.Strength,
                Is.EqualTo(expected.Wind.Value.Strength).Within(1e-9));
            AssertVector(
                actual.Wind.Value.Direction,
                expected.Wind.Value.Direction);
        }
        if (expected.Resistance.HasValue)
        {
            Assert.That(
                actual.Resistance!.Value.Coefficient,
                Is.EqualTo(expected.Resistance.Value.Coefficient).Within(1e-9));
        }
    }
}
