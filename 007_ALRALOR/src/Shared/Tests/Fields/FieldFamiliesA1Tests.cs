/*
 * Tests for the field-family environment pipeline, from config through canonical bytes to the
 * staged client views. A sector config, built in code or read from JSON with `ConfigJson.Options`,
 * goes into `SectorEnvironmentRuntime.Create`. That call compiles a dataset and also yields
 * version-2 canonical bytes with their SHA-256. Those bytes are read back, wrapped into initial,
 * preview and checkpoint wire messages, staged, and then sampled at points and along paths. Many
 * tests patch the canonical bytes at fixed offsets, re-hash them and expect a refusal before any
 * materializer callback runs. Other tests pin exact weights, a golden byte image and message-size
 * bounds.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Fields
{
    /// <summary>
    /// Stateless fixture: every test builds its own section from `Section()` or from scratch, so
    /// the test cases do not depend on each other or on their order.
    /// </summary>
    [TestFixture]
    public sealed class FieldFamiliesA1Tests
    {
        /// <summary>
        /// Shared two-instance fixture: base 300 K with 2 W heating and 3 W cooling, one thermal
        /// definition of +40 K, instance "a" as a 100×50 ellipse turned a quarter turn with edge
        /// start 0.8, and instance "b" as a static 100 m circle with edge start 0.5. Each call
        /// returns a new object graph, so tests may change its arrays and shapes freely.
        /// </summary>
        internal static SectorEnvironmentConfig Section() => new SectorEnvironmentConfig
        {
            Base = new GovernorEnvironmentV03 {
                temperatureK = 300, externalHeatingW = 2, externalCoolingW = 3
            },
            Definitions = new[] {
                new FieldDefinition("heat", FieldFamily.Thermal, new ThermalPayload(40))
            },
            Instances = new[] {
                new FieldInstance("a", "heat", Vector2.Zero,
                    new EllipseShape(100, 50, System.Math.PI / 2),
                    new HarmonicTranslation(8, 8, 0, 0, 1, 0), null, 0.8),
                new FieldInstance("b", "heat", Vector2.Zero,
                    new CircleShape(100), new StaticDrift(), null, 0.5)
            }
        };

        /// <summary>
        /// A quarter turn puts the 50 m semi-axis of "a" along x, so its edge band runs from 0.8·50
        /// = 40 m to 50 m. The weight is 1 up to 40, 0.5 at the middle of the band (45), and 0 from
        /// 50 outward.
        /// </summary>
        [TestCase(0.0, 1.0)]
        [TestCase(40.0, 1.0)]
        [TestCase(45.0, 0.5)]
        [TestCase(50.0, 0.0)]
        [TestCase(51.0, 0.0)]
        public void RotatedEllipseAndIndependentInstanceEdges(double x, double expected)
        {
            var section = Section();
            // The fourth argument is the materializer callback; null here because these tests only
            // look at the compiled dataset.
            var runtime = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null);
            // The index is the instance position, and it matches declaration order: 0 is "a" and 1
            // is "b". The thermal delta is expected to scale linearly with the weight, e.g. 40 ×
            // 0.5 = 20 K at x = 45.
            var point = FieldGeometrySampler.Sample(runtime.Dataset, 0,
                new EnvironmentQuery(new Vector2((float)x, 0), 0));
            Assert.That(point.Weight01, Is.EqualTo(expected).Within(1e-9));
            // A sample with no thermal part counts as a delta of 0, which matches the expected 40
            // × 0 at 50 and 51.
            Assert.That(point.Thermal?.DeltaTemperatureK ?? 0,
                Is.EqualTo(40 * expected).Within(1e-9));
            // Circle "b" has radius 100 and edge start 0.5, so its band is 50 to 100 and its
            // midpoint 75 gives 0.5. This is checked independently of the ellipse.
            Assert.That(FieldGeometrySampler.Sample(runtime.Dataset, 1,
                new EnvironmentQuery(new Vector2(75, 0), 0)).Weight01,
                Is.EqualTo(.5).Within(1e-9));
            // The path from −100 to +100 along x is 200 long, and both instances overlap it, so
            // two intervals come back. The array is larger than needed because the return value,
            // not the length, gives the count.
            var intervals = new FieldPathInterval[4];
            Assert.That(FieldPathSampler.Query(runtime.Dataset,
                new Vector2(-100, 0), new Vector2(100, 0), 0, intervals), Is.EqualTo(2));
            // Interval 0 is the ellipse's support. Its x range of −50..50 maps to u = (−50 −
            // (−100)) / 200 = 0.25 and u = 0.75.
            Assert.That(intervals[0].StartU, Is.EqualTo(.25).Within(1e-9));
            Assert.That(intervals[0].EndU, Is.EqualTo(.75).Within(1e-9));
        }

        /// <summary>
        /// Covers both axis orders and both rotations, so the numeric refusal does not depend on
        /// which semi-axis is tiny or on the orientation.
        /// </summary>
        [TestCase(false, 0)] [TestCase(true, 0)]
        [TestCase(false, System.Math.PI / 2)] [TestCase(true, System.Math.PI / 2)]
        public void NumericallyUnsupportedEllipseRefusesWholeSection(
            bool smallFirst, double rotation)
        {
            var section = Section();
            // A semi-axis of 1e-308 next to 100 is treated as numerically unsupported. It is put
            // on instance "b", so the error path must name index 1 and the id "b".
            section.Instances[1].Shape = smallFirst
                ? new EllipseShape(1e-308, 100, rotation)
                : new EllipseShape(100, 1e-308, rotation);
            var calls = 0;

            // The lower-level dataset factory enforces the same refusal on its own, not just the
            // runtime wrapper.
            Assert.Throws<FieldValidationException>(() => EnvironmentDataset.Create(300, 2, 3,
                section.Definitions, section.Instances));
            // The materializer callback counts its calls. Refusal has to happen during validation,
            // before any materialization, so the count must stay zero.
            var error = Assert.Throws<FieldValidationException>(() =>
                SectorEnvironmentRuntime.Create(section, section.Base, null, _ => {
                    calls++;
                    return null!;
                }))!;
            Assert.That(error.Path, Does.Contain("instances[1](b).shape"));
            Assert.That(error.Reason, Does.Contain("double"));
            Assert.That(calls, Is.Zero);
            // Serializing the bad section still works, but reading it back must fail. This keeps
            // the JSON reader on the same numeric admission rule as the runtime.
            var json = JsonSerializer.Serialize(section, ConfigJson.Options);
            Assert.Catch<JsonException>(() =>
                JsonSerializer.Deserialize<SectorEnvironmentConfig>(json, ConfigJson.Options));
        }

        /// <summary>
        /// Moves the smallest accepted semi-axis by −1, 0 and +1 units in the last place. This
        /// proves that the boundary sits exactly at that value and that JSON and canonical
        /// admission use the same boundary.
        /// </summary>
        [TestCase(false, -1)] [TestCase(true, -1)]
        [TestCase(false, 0)] [TestCase(true, 0)]
        [TestCase(false, 1)] [TestCase(true, 1)]
        public void EllipseNumericalAdmissionBoundaryIsSharedByConfigAndCanonical(
            bool smallFirst, int ulps)
        {
            // Adding an integer to the IEEE-754 bit pattern of a positive double steps to the next
            // representable value up or down, so `ulps` moves the axis by exactly that many
            // representable steps.
            var axis = BitConverter.Int64BitsToDouble(
                BitConverter.DoubleToInt64Bits(3.028613416067506E-269) + ulps);
            var section = Section();
            section.Instances[0].Shape = smallFirst
                ? new EllipseShape(axis, 100, 0)
                : new EllipseShape(100, axis, 0);
            // Only the value one step below the limit is refused, by both the runtime and the JSON
            // reader. The limit itself and one step above fall through to the acceptance path.
            if (ulps < 0)
            {
                Assert.Throws<FieldValidationException>(() =>
                    SectorEnvironmentRuntime.Create(section, section.Base, null, null));
                var json = JsonSerializer.Serialize(section, ConfigJson.Options);
                Assert.Catch<JsonException>(() =>
                    JsonSerializer.Deserialize<SectorEnvironmentConfig>(
                        json, ConfigJson.Options));
                return;
            }

            var runtime = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null);
            // Reads the canonical bytes back under their own hash and checks that both semi-axes
            // come back bit-for-bit in their original slots. The tiny axis is not normalized,
            // swapped or rounded.
            var echoed = (EllipseShape)SectorEnvironmentRuntime.ReadCanonical(
                runtime.CanonicalBytes, runtime.Sha256).Instances[0].Shape;
            Assert.That(echoed.SemiAxisAM, Is.EqualTo(smallFirst ? axis : 100));
            Assert.That(echoed.SemiAxisBM, Is.EqualTo(smallFirst ? 100 : axis));
            // The accepted boundary values must also survive a JSON round trip without throwing.
            Assert.DoesNotThrow(() => JsonSerializer.Deserialize<SectorEnvironmentConfig>(
                JsonSerializer.Serialize(section, ConfigJson.Options), ConfigJson.Options));
        }

        /// <summary>
        /// Single static ellipse at the exact numeric limit. Checks that the degenerate sliver
        /// still has point support at its centre and a path interval of the right size.
        /// </summary>
        [TestCase(false, 0)] [TestCase(true, 0)]
        [TestCase(false, System.Math.PI / 2)] [TestCase(true, System.Math.PI / 2)]
        public void AcceptedEllipseAtNumericalLimitKeepsPointAndPathSupport(
            bool smallFirst, double rotation)
        {
            const double axis = 3.028613416067506E-269;
            var section = Section();
            section.Instances = new[] {
                new FieldInstance("a", "heat", Vector2.Zero,
                    smallFirst ? new EllipseShape(axis, 100, rotation)
                    : new EllipseShape(100, axis, rotation), new StaticDrift(), null, .8) };
            var dataset = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null).Dataset;
            // Chooses the world direction of the tiny semi-axis. If A is tiny and the rotation is
            // 0, or B is tiny and the rotation is a quarter turn, it lies along x; otherwise along
            // y. The path runs out along that thin axis.
            var end = smallFirst == (rotation == 0)
                ? new Vector2(float.MaxValue, 0) : new Vector2(0, float.MaxValue);
            // The centre is inside even a sliver, so its weight is exactly 1. A point at
            // float.MaxValue along the thin axis is far outside, so its weight is 0.
            Assert.That(FieldGeometrySampler.Sample(dataset, 0,
                new EnvironmentQuery(Vector2.Zero, 0)).Weight01, Is.EqualTo(1));
            Assert.That(FieldGeometrySampler.Sample(dataset, 0,
                new EnvironmentQuery(end, 0)).Weight01, Is.Zero);
            var intervals = new FieldPathInterval[1];
            Assert.That(FieldPathSampler.Query(dataset,
                Vector2.Zero, end, 0, intervals), Is.EqualTo(1));
            Assert.That(intervals[0].StartU, Is.Zero);
            Assert.That(intervals[0].EndU, Is.GreaterThan(0));
            // The path starts at the centre and leaves the support after travelling one semi-axis
            // length. So the exit fraction is axis / float.MaxValue, about 1.7e-307, and it must
            // still be resolved to 12 digits and not collapse to zero.
            Assert.That(intervals[0].EndU / (axis / float.MaxValue),
                Is.EqualTo(1).Within(1e-12));
            // A zero-length path from the centre to itself is wholly inside, so it gives one
            // interval that ends at u = 1.
            Assert.That(FieldPathSampler.Query(dataset,
                Vector2.Zero, Vector2.Zero, 0, intervals), Is.EqualTo(1));
            Assert.That(intervals[0].EndU, Is.EqualTo(1));
        }

        /// <summary>
        /// Checks that path entry and exit agree with the point sampler for an ordinary rotated
        /// ellipse, in both path directions.
        /// </summary>
        [TestCase(false)] [TestCase(true)]
        public void OrdinaryRotatedEllipseOutsideToInsideAgreesWithPoint(bool reverse)
        {
            var section = Section();
            section.Instances = new[] { new FieldInstance("a", "heat",
                Vector2.Zero, new EllipseShape(100, 50, System.Math.PI / 2),
                new StaticDrift(), null, .8) };
            var dataset = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null).Dataset;
            // After the quarter turn the ellipse reaches only 50 along x, so (100, 0) is outside
            // with weight 0.
            var outside = new Vector2(100, 0);
            var intervals = new FieldPathInterval[1];
            Assert.That(FieldGeometrySampler.Sample(dataset, 0,
                new EnvironmentQuery(outside, 0)).Weight01, Is.Zero);
            Assert.That(FieldGeometrySampler.Sample(dataset, 0,
                new EnvironmentQuery(Vector2.Zero, 0)).Weight01, Is.EqualTo(1));
            // The boundary at x = 50 is halfway between (100, 0) and the origin. Going inward, the
            // interval is 0.5..1; going outward (reverse), it is 0..0.5.
            Assert.That(FieldPathSampler.Query(dataset, reverse
                ? Vector2.Zero : outside, reverse ? outside : Vector2.Zero,
                0, intervals), Is.EqualTo(1));
            Assert.That(intervals[0].StartU,
                Is.EqualTo(reverse ? 0 : .5).Within(1e-12));
            Assert.That(intervals[0].EndU,
                Is.EqualTo(reverse ? .5 : 1).Within(1e-12));
        }

        /// <summary>
        /// Patches a valid canonical image into an unsupported one with a matching hash. Then every
        /// consumer must refuse it before any materializer runs or any state is marked ready:
        /// canonical read, initial validate, materialize, stage, and the preview path.
        /// </summary>
        [TestCase(false, 0)] [TestCase(true, 0)]
        [TestCase(false, System.Math.PI / 2)] [TestCase(true, System.Math.PI / 2)]
        public void UnsupportedEllipseCanonicalRefusesBeforeMaterializerAndReadiness(
            bool smallFirst, double rotation)
        {
            var section = Section();
            var runtime = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null);
            var context = new ControlContextProto {
                SessionGeneration = "fam", Version = 1, ShipInstanceId = "ship", SectorId = 1 };
            // Token for the active context. Used for the staging attempt and the readiness check
            // below.
            var token = EnvironmentContextToken.Active(7, context);
            const double valid = 3.028613416067506E-269;
            // Three unsupported semi-axes: 1e-308, the smallest positive double, and the value one
            // representable step below the accepted limit.
            foreach (var unsupported in new[] {
                1e-308, double.Epsilon,
                BitConverter.Int64BitsToDouble(BitConverter.DoubleToInt64Bits(valid) - 1)
            })
            {
                // Offset 109 is the ellipse semi-axis A and 117 is B. The layout is version, three
                // base doubles, the definition block, the instance count, then instance "a" with
                // its record length, its id and reference strings, two doubles, shape kind and
                // shape length. The asserts on each pass need every read to give unpatched bytes.
                var bytes = runtime.CanonicalBytes;
                Assert.That(BitConverter.ToDouble(bytes, 109), Is.EqualTo(100));
                Assert.That(BitConverter.ToDouble(bytes, 117), Is.EqualTo(50));
                // Writes the bad value over A or B, and then writes the rotation at offset 125,
                // right after the two axes.
                BitConverter.GetBytes(unsupported).CopyTo(
                    bytes, smallFirst ? 109 : 117);
                BitConverter.GetBytes(rotation).CopyTo(bytes, 125);
                byte[] sha;
                // Re-hashing the patched bytes makes the digest check pass. Any refusal after this
                // must come from numeric validation, not from a hash mismatch.
                using (var hash = SHA256.Create()) sha = hash.ComputeHash(bytes);

                Assert.Throws<FieldValidationException>(() =>
                    SectorEnvironmentRuntime.ReadCanonical(bytes, sha));
                // A valid initial message is built first and then has its payload and reference
                // swapped for the patched bytes and hash. Only the environment part differs from
                // what a real server would send.
                var initial = ContextEnvironmentWire.Build(context,
                    new SectorConfigProto { SectorId = 1 }, new LocationConfigProto(),
                    new SimulationClock().Binding, runtime);
                initial.ContextConfig.EnvironmentPayload = ByteString.CopyFrom(bytes);
                initial.ContextConfig.SectorConfig.EnvironmentRef = ByteString.CopyFrom(sha);
                Assert.That(ContextEnvironmentWire.TryValidate(initial, out var reason),
                    Is.False);
                // The validation reason has to name the double normalization limit, so an operator
                // can tell this refusal apart from a format or hash failure.
                Assert.That(reason, Does.Contain("double normalization limit"));

                // The materializer callback must never run. Both Materialize and Stage throw
                // before reaching it, so `calls` stays zero.
                var calls = 0;
                Assert.Throws<FieldValidationException>(() =>
                    ContextEnvironmentWire.Materialize(initial, _ => {
                        calls++; return null!; }));
                PreparedEnvironment? prepared = null;
                // Stage throws before the assignment finishes, so `prepared` stays null and the
                // readiness check sees no prepared environment.
                Assert.Throws<FieldValidationException>(() =>
                    prepared = ContextEnvironmentWire.Stage(initial, token));
                Assert.That(calls, Is.Zero);
                Assert.That(EnvironmentReadiness.IsReady(token, prepared, true),
                    Is.False);

                // Same injection for the preview message. Validation and staging must refuse it
                // just as they refuse the initial message.
                var preview = ContextEnvironmentWire.BuildPreview(2, 3,
                    new SectorConfigProto { SectorId = 2 }, new SimulationClock().Binding,
                    runtime);
                preview.EnvironmentPayload = ByteString.CopyFrom(bytes);
                preview.Config.EnvironmentRef = ByteString.CopyFrom(sha);
                Assert.That(ContextEnvironmentWire.TryValidatePreview(
                    new ServerMessageProto { SectorPreview = preview }, out _),
                    Is.False);
                Assert.Throws<FieldValidationException>(() =>
                    ContextEnvironmentWire.StagePreview(preview,
                        EnvironmentContextToken.Preview(7, context, 3, 2, 7, 1)));
            }
        }

        /// <summary>
        /// One section goes through JSON, canonical bytes, initial message, preview and checkpoint.
        /// The test checks that every path agrees on the same bytes, the same hash and the same
        /// sampled temperatures.
        /// </summary>
        [Test]
        public void V2JsonInitialPreviewCheckpointAndReplayShareOneContract()
        {
            var section = Section();
            var json = JsonSerializer.Serialize(section, ConfigJson.Options);
            var runtime = SectorEnvironmentRuntime.Create(
                JsonSerializer.Deserialize<SectorEnvironmentConfig>(json, ConfigJson.Options)!,
                section.Base, null, null);
            // The first int32 of the canonical bytes is the format version, and it must be 2.
            Assert.That(BitConverter.ToInt32(runtime.CanonicalBytes, 0), Is.EqualTo(2));
            var context = new ControlContextProto {
                SessionGeneration = "fam", Version = 1, ShipInstanceId = "ship", SectorId = 1 };
            var binding = new SimulationClock().Binding;
            var initial = ContextEnvironmentWire.Build(context,
                new SectorConfigProto { SectorId = 1 }, new LocationConfigProto(),
                binding, runtime);
            // The initial message is serialized to protobuf bytes and parsed again before staging.
            // Staging therefore sees exactly what crosses the wire.
            var prepared = ContextEnvironmentWire.Stage(ServerMessageProto.Parser.ParseFrom(
                initial.ToByteArray()), EnvironmentContextToken.Active(7, context));
            var preview = ContextEnvironmentWire.BuildPreview(1, 2,
                new SectorConfigProto { SectorId = 1 }, binding, runtime);
            // The preview carries the canonical bytes unchanged, and the staged runtime carries
            // the same SHA-256 as the server runtime.
            Assert.That(preview.EnvironmentPayload.ToByteArray(),
                Is.EqualTo(runtime.CanonicalBytes));
            Assert.That(prepared.Runtime.Sha256, Is.EqualTo(runtime.Sha256));

            // Checkpoint taken at tick 60 and received at tick 120. Receipt must succeed, and on
            // failure the reason is shown as the assertion message.
            var message = FieldCheckpointWire.Build(context, runtime, binding, 60);
            Assert.That(message.FieldCheckpoint.Fields.Count, Is.EqualTo(1));
            Assert.That(FieldCheckpointWire.TryReceive(ServerMessageProto.Parser.ParseFrom(
                message.ToByteArray()), prepared, 120, out var reason), Is.True, reason);
            var buffer = new FieldContribution[2];
            // The ticks run before, at and after the checkpoint tick. The last one, 0x8_0000_0001,
            // is above 32 bits, so tick-to-time conversion is checked for wide values. The
            // reconciled client source must match the server source within 1e-9 K at each.
            foreach (var tick in new ulong[] { 0, 60, 120, 121, 0x8_0000_0001 })
            {
                var query = new EnvironmentQuery(new Vector2(45, 0), binding.GetTime(tick));
                var expected = runtime.CreateSource().Query(query, buffer).TemperatureK;
                Assert.That(prepared.Reconciliation.Query(query, buffer).TemperatureK,
                    Is.EqualTo(expected).Within(1e-9));
            }
            // After reconciliation, instance 0 must still read back as an ellipse at tick 61, so
            // the shape kind survives the checkpoint path.
            Assert.That(prepared.Reconciliation.Evaluate(0, 61).Shape,
                Is.EqualTo(FieldShapeKind.Ellipse));
        }

        /// <summary>
        /// Edge start q0 values that must be refused: negative, exactly 1, NaN and infinity. The
        /// shown fixtures only accept values from 0.5 to 0.9.
        /// </summary>
        [TestCase(-0.1)] [TestCase(1.0)]
        [TestCase(double.NaN)] [TestCase(double.PositiveInfinity)]
        public void InvalidInstanceEdgeRefusesBeforeMaterializer(double q0)
        {
            var section = Section();
            section.Instances[1].EdgeStartQ0 = q0;
            var calls = 0;
            Assert.Throws<FieldValidationException>(() =>
                SectorEnvironmentRuntime.Create(section, section.Base, null, _ => {
                    calls++; return null!; }));
            Assert.That(calls, Is.Zero);
        }

        /// <summary>
        /// JSON must refuse the whole section if an instance lacks `edgeStartQ0` or has properties
        /// it does not own. Those are `edgeWidthM` on a non-annulus instance, a `falloff` property,
        /// and `edgeWidthM` on a definition.
        /// </summary>
        [TestCase("missing")] [TestCase("foreign-width")]
        [TestCase("falloff")] [TestCase("definition-edge")]
        public void MissingOrForeignEdgeJsonRefusesWholeSection(string fault)
        {
            // Works on a JSON DOM so that single properties can be removed or added without going
            // through the typed model, which would not produce these shapes.
            var node = JsonNode.Parse(
                JsonSerializer.Serialize(Section(), ConfigJson.Options))!;
            if (fault == "missing")
                node["instances"]![0]!.AsObject().Remove("edgeStartQ0");
            if (fault == "foreign-width")
                node["instances"]![0]!["edgeWidthM"] = 10;
            if (fault == "falloff")
                node["instances"]![0]!["falloff"] = "Linear";
            if (fault == "definition-edge")
                node["definitions"]![0]!["edgeWidthM"] = 10;
            Assert.Catch<JsonException>(() =>
                JsonSerializer.Deserialize<SectorEnvironmentConfig>(
                    node.ToJsonString(), ConfigJson.Options));
        }

        /// <summary>
        /// Each case corrupts one field of valid canonical bytes and re-hashes them.
        /// `ReadCanonical` must then refuse on structure alone.
        /// </summary>
        [TestCase("v1")] [TestCase("truncated")] [TestCase("tail")]
        [TestCase("family")] [TestCase("payload-type")] [TestCase("payload-length")]
        [TestCase("shape")] [TestCase("shape-length")]
        [TestCase("record-length")] [TestCase("instance-record-length")]
        public void MalformedV2IsRejectedBeforeMaterialization(string fault)
        {
            var section = Section();
            var runtime = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null);
            var bytes = runtime.CanonicalBytes;
            // Offsets for Section(): 0 version; 32 first definition record length; 44 family; 48
            // payload type; 52 payload length; 64 instance count; 68 first instance record length;
            // 101 shape kind; 105 shape length. They follow from the record layout read in the
            // golden test.
            switch (fault)
            {
                case "v1":
                    BitConverter.GetBytes(1).CopyTo(bytes, 0);
                    break;
                case "truncated":
                    // Dropping the last byte and adding one extra byte test both directions of a
                    // total length mismatch.
                    bytes = bytes.Take(bytes.Length - 1).ToArray();
                    break;
                case "tail":
                    bytes = bytes.Concat(new byte[1]).ToArray();
                    break;
                case "family":
                    BitConverter.GetBytes(999).CopyTo(bytes, 44);
                    break;
                case "payload-type":
                    BitConverter.GetBytes(999).CopyTo(bytes, 48);
                    break;
                case "payload-length":
                    // `int.MaxValue` lengths must be refused as over-long, and must not cause a
                    // huge allocation or an overflowing read.
                    BitConverter.GetBytes(int.MaxValue).CopyTo(bytes, 52);
                    break;
                case "record-length":
                    BitConverter.GetBytes(int.MaxValue).CopyTo(bytes, 32);
                    break;
                case "instance-record-length":
                    BitConverter.GetBytes(int.MaxValue).CopyTo(bytes, 68);
                    break;
                case "shape":
                    BitConverter.GetBytes(999).CopyTo(bytes, 101);
                    break;
                case "shape-length":
                    BitConverter.GetBytes(int.MaxValue).CopyTo(bytes, 105);
                    break;
            }
            // Re-hashing after the patch keeps the failure on the format check and off the digest
            // check.
            using var hash = SHA256.Create();
            Assert.Throws<FieldValidationException>(() =>
                SectorEnvironmentRuntime.ReadCanonical(bytes, hash.ComputeHash(bytes)));
        }

        /// <summary>
        /// Corrupt checkpoint geometry must be refused without touching the reconciled state. No
        /// sample tick is recorded, and the staged ellipse keeps its minor axis of 50.
        /// </summary>
        [TestCase("axis")] [TestCase("rotation")] [TestCase("q0")]
        [TestCase("family")] [TestCase("length")]
        public void TypedCheckpointCorruptionKeepsPreviousSource(string fault)
        {
            var section = Section();
            var runtime = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null);
            var context = new ControlContextProto {
                SessionGeneration = "fam", Version = 1, ShipInstanceId = "ship", SectorId = 1 };
            var prepared = ContextEnvironmentWire.Stage(ContextEnvironmentWire.Build(context,
                new SectorConfigProto { SectorId = 1 }, new LocationConfigProto(),
                new SimulationClock().Binding, runtime), EnvironmentContextToken.Active(7, context));
            // Checkpoint at tick 30, received at 60. Only the first field's geometry payload or
            // family is changed below.
            var message = FieldCheckpointWire.Build(
                context, runtime, prepared.Binding, 30);
            var field = message.FieldCheckpoint.Fields[0];
            var geometry = field.GeometryPayload.ToByteArray();
            // In the checkpoint geometry payload, offset 16 holds the 50 m semi-axis, 24 the
            // rotation and 32 the edge start q0. Each write replaces a valid value with a
            // different but plausible one, so only a comparison with the canonical data can catch
            // it.
            if (fault == "axis") BitConverter.GetBytes(49d).CopyTo(geometry, 16);
            if (fault == "rotation") BitConverter.GetBytes(0d).CopyTo(geometry, 24);
            if (fault == "q0") BitConverter.GetBytes(0.7).CopyTo(geometry, 32);
            if (fault == "length") geometry = geometry.Concat(new byte[1]).ToArray();
            field.GeometryPayload = ByteString.CopyFrom(geometry);
            // Family 1 is solar wind in the canonical family codes, which does not match this
            // thermal field.
            if (fault == "family") field.Family = 1;
            Assert.That(FieldCheckpointWire.TryReceive(message, prepared, 60, out _),
                Is.False);
            // A refused checkpoint must leave `LastSampleTick` null, and evaluation keeps the
            // canonical semi-axis of 50.
            Assert.That(prepared.Reconciliation.LastSampleTick, Is.Null);
            Assert.That(prepared.Reconciliation.Evaluate(0, 61).SemiAxisBM,
                Is.EqualTo(50));
        }

        /// <summary>
        /// Pins a four-definition, four-instance mixed section to an exact byte image and digest.
        /// Then a stand-alone BinaryReader parses the bytes field by field, with no project reader.
        /// </summary>
        [Test]
        public void FrozenMixedV2GoldenAndIndependentReader()
        {
            var expected = Convert.FromHexString(
                "020000000000000000c0724000000000000000400000000000000840040000001c00000004000000636f6c6400000000000000000800000000000000000034c01c0000000400000064726167020000000200000008000000000000000000e03f1b00000003000000686f7400000000000000000800000000000000000044401c0000000400000077696e6401000000010000000800000000000000000000400400000040000000010000006103000000686f740000000000000000000000000000000000000000100000000000000000005940cdccccccccccec3f00000000000000000000000051000000010000006204000000636f6c6400000000000000000000000000000000020000002000000000000000000059400000000000004940182d4454fb21f93f9a9999999999e93f0000000000000000000000004900000001000000630400000077696e640000000000000000000000000000000001000000180000000000000000408f400000000000409f400000000000406f400000000000000000ffffffff41000000010000006404000000647261670000000000000000000000000000000000000000100000000000000000005940000000000000e03f000000000000000000000000");
            // Definitions and instances are declared out of id order on purpose. The golden bytes
            // and the reader below expect both sorted by id.
            var section = new SectorEnvironmentConfig {
                Base = new GovernorEnvironmentV03 { temperatureK = 300, externalHeatingW = 2,
                    externalCoolingW = 3 }, Definitions = new[] {
                        new FieldDefinition("hot", FieldFamily.Thermal,
                            new ThermalPayload(40)),
                        new FieldDefinition("cold", FieldFamily.Thermal,
                            new ThermalPayload(-20)),
                        new FieldDefinition("wind", FieldFamily.SolarWind,
                            new SolarWindPayload(2)),
                        new FieldDefinition("drag", FieldFamily.ResistiveMedium,
                            new ResistancePayload(.5))
                    }, Instances = new[] {
                        new FieldInstance("d","drag", Vector2.Zero, new CircleShape(100),
                            new StaticDrift(), null, .5),
                        new FieldInstance("b","cold", Vector2.Zero,
                            new EllipseShape(100,50,System.Math.PI / 2), new StaticDrift(), null, .8),
                        new FieldInstance("c","wind", Vector2.Zero, new AnnulusShape(1000,2000),
                            new StaticDrift(), -1, null, 250),
                        new FieldInstance("a","hot", Vector2.Zero, new CircleShape(100),
                            new StaticDrift(), null, 0.9)
                    }
            };
            var runtime = SectorEnvironmentRuntime.Create(section, section.Base, null, null);
            // The canonical bytes must match the golden image exactly, and the SHA-256 must match
            // the pinned hex digest.
            Assert.That(runtime.CanonicalBytes, Is.EqualTo(expected));
            Assert.That(Convert.ToHexString(runtime.Sha256).ToLowerInvariant(),
                Is.EqualTo("2fb5db19d277fae7e07cb30d0f842423a7c90c47f2db2d1b5705952b53aec367"));
            using var stream = new MemoryStream(runtime.CanonicalBytes, false);
            using var reader = new BinaryReader(stream, Encoding.UTF8);
            // Strings are an int32 byte count followed by UTF-8 bytes. This is not BinaryReader's
            // own 7-bit length prefix, so the helper reads them by hand.
            string Id() => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            Assert.That(reader.ReadInt32(), Is.EqualTo(2));
            // Header: version 2, then base temperature, heating and cooling as doubles.
            Assert.That(new[] { reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble() },
                Is.EqualTo(new[] { 300d, 2, 3 }));
            Assert.That(reader.ReadInt32(), Is.EqualTo(4));
            // Definitions come out sorted by id: cold, drag, hot, wind. The family codes show
            // Thermal = 0, SolarWind = 1, ResistiveMedium = 2.
            var ids = new[] { "cold", "drag", "hot", "wind" };
            var families = new[] { 0, 2, 0, 1 };
            var values = new[] { -20d, .5, 40, 2 };
            for (var n = 0; n < 4; n++)
            {
                // Each definition record starts with its byte length. The check at the end of the
                // loop makes sure the declared length equals the bytes actually used.
                var length = reader.ReadInt32();
                var start = stream.Position;
                Assert.That(Id(), Is.EqualTo(ids[n]));
                Assert.That(reader.ReadInt32(), Is.EqualTo(families[n]));
                // The payload type code repeats the family code, followed by a payload length of 8
                // for its single double value.
                Assert.That(reader.ReadInt32(), Is.EqualTo(families[n]));
                Assert.That(reader.ReadInt32(), Is.EqualTo(8));
                Assert.That(reader.ReadDouble(), Is.EqualTo(values[n]));
                Assert.That(stream.Position - start, Is.EqualTo(length));
            }
            Assert.That(reader.ReadInt32(), Is.EqualTo(4));
            // Instances come out sorted by id a..d. The shape codes show Circle = 0, Annulus = 1,
            // Ellipse = 2. Their lengths are 16 (radius, q0), 32 (two axes, rotation, q0) and 24
            // (inner, outer, width), matching the `reals` rows.
            var shapes = new[] { 0, 2, 1, 0 };
            var lengths = new[] { 16, 32, 24, 16 };
            var references = new[] { "hot", "cold", "wind", "drag" };
            var reals = new[] {
                new[] { 100d, .9 }, new[] { 100d, 50, System.Math.PI / 2, .8 },
                new[] { 1000d, 2000, 250 }, new[] { 100d, .5 }
            };
            for (var n = 0; n < 4; n++)
            {
                var length = reader.ReadInt32();
                var start = stream.Position;
                Assert.That(Id(), Is.EqualTo(((char)('a' + n)).ToString()));
                Assert.That(Id(), Is.EqualTo(references[n]));
                // Two doubles that are zero for these origin-placed instances.
                Assert.That(reader.ReadDouble(), Is.Zero);
                Assert.That(reader.ReadDouble(), Is.Zero);
                Assert.That(reader.ReadInt32(), Is.EqualTo(shapes[n]));
                Assert.That(reader.ReadInt32(), Is.EqualTo(lengths[n]));
                foreach (var value in reals[n]) Assert.That(reader.ReadDouble(), Is.EqualTo(value));
                // Two int32 values that are zero for all four instances here.
                Assert.That(reader.ReadInt32(), Is.Zero);
                Assert.That(reader.ReadInt32(), Is.Zero);
                // The last int32 is the instance's signed argument: −1 for wind instance "c", 0
                // for the instances built with null.
                Assert.That(reader.ReadInt32(), Is.EqualTo(n == 2 ? -1 : 0));
                Assert.That(stream.Position - start, Is.EqualTo(length));
            }
            // The reader must end exactly at the end of the stream, so there are no trailing bytes
            // after the instances.
            Assert.That(stream.Position, Is.EqualTo(stream.Length));
            // The project reader also accepts the golden bytes under the pinned digest and returns
            // all four instances.
            Assert.That(SectorEnvironmentRuntime.ReadCanonical(expected,
                Convert.FromHexString(
                    "2fb5db19d277fae7e07cb30d0f842423a7c90c47f2db2d1b5705952b53aec367"
                )).Instances.Length, Is.EqualTo(4));
        }

        /// <summary>
        /// Radius 100 with q0 0.9 puts the edge band at 90..100. The expected values equal 1 − (3t²
        /// − 2t³), with t the fraction across the band. For example, x = 92.5 gives t = 0.25 and 1
        /// − 0.15625 = 0.84375.
        /// </summary>
        [TestCase(0.0, 1.0)]
        [TestCase(89.0, 1.0)]
        [TestCase(90.0, 1.0)]
        [TestCase(92.5, 0.84375)]
        [TestCase(95.0, 0.5)]
        [TestCase(97.5, 0.15625)]
        [TestCase(100.0, 0.0)]
        [TestCase(101.0, 0.0)]
        public void CircleQ0RetainsExactMetricEdgeOracleOnBothPaths(double x, double expected)
        {
            var section = Section();
            section.Instances = new[] {
                new FieldInstance("only", "heat", Vector2.Zero,
                    new CircleShape(100), new StaticDrift(), null, .9)
            };
            var runtime = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null);
            var query = new EnvironmentQuery(new Vector2((float)x, 0), 0);
            // A second evaluator built only from the canonical bytes and hash. It must agree
            // exactly with the compiled dataset.
            var evaluator = new CanonicalFieldEvaluator(
                runtime.CanonicalBytes, runtime.Sha256);
            // Both the compiled dataset path and the canonical evaluator path are checked with
            // exact equality, with no tolerance. Evaluate(0, 0) gives instance 0's state at tick
            // 0.
            foreach (var sample in new[] {
                FieldGeometrySampler.Sample(runtime.Dataset, 0, query),
                evaluator.Sample(0, query, evaluator.Evaluate(0, 0))
            })
            {
                Assert.That(sample.Weight01, Is.EqualTo(expected));
                Assert.That(sample.Thermal?.DeltaTemperatureK ?? 0,
                    Is.EqualTo(40 * expected));
            }
        }

        /// <summary>
        /// A 50 m circle and a 100×50 ellipse turned a quarter turn both reach 50 along x with q0
        /// 0.8. So both must give the same single smooth weight curve between 40 and 50.
        /// </summary>
        [TestCase(false)]
        [TestCase(true)]
        public void Q0AndSupportEpsilonPreserveOneSmoothWeight(bool ellipse)
        {
            var section = Section();
            section.Instances = new[] { new FieldInstance("only", "heat",
                Vector2.Zero, ellipse ? (FieldShape)new EllipseShape(100, 50,
                System.Math.PI / 2) : new CircleShape(50), new StaticDrift(), null, .8) };
            var dataset = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null).Dataset;
            double Weight(float x) => FieldGeometrySampler.Sample(dataset, 0,
                new EnvironmentQuery(new Vector2(x, 0), 0)).Weight01;
            // At 40 and just inside it the weight is exactly 1, and at 50 and beyond it is exactly
            // 0. Points just past 40 or just short of 50 must fall strictly between 0 and 1, with
            // no flat step at either end of the band.
            Assert.That(Weight(39.99f), Is.EqualTo(1));
            Assert.That(Weight(40f), Is.EqualTo(1));
            Assert.That(Weight(40.01f), Is.LessThan(1).And.GreaterThan(0));
            Assert.That(Weight(45f), Is.EqualTo(0.5).Within(1e-12));
            Assert.That(Weight(49.99f), Is.GreaterThan(0));
            Assert.That(Weight(50f), Is.Zero);
            Assert.That(Weight(50.01f), Is.Zero);
        }

        /// <summary>
        /// Annulus 1000..1500 with edge widths of zero, negative, 251, NaN and infinity. All must
        /// be refused before the materializer callback runs.
        /// </summary>
        [TestCase(0.0)] [TestCase(-1.0)] [TestCase(251.0)]
        [TestCase(double.NaN)] [TestCase(double.PositiveInfinity)]
        public void InvalidRingWidthRefusesBeforeMaterializer(double width)
        {
            var section = Section();
            // The ring instance passes null for sign and for q0, and the width as the last
            // argument.
            section.Instances = new[] {
                new FieldInstance("ring", "heat", Vector2.Zero,
                    new AnnulusShape(1000, 1500), new StaticDrift(), null, null, width)
            };
            var calls = 0;
            Assert.Throws<FieldValidationException>(() =>
                SectorEnvironmentRuntime.Create(section, section.Base, null, _ => {
                    calls++; return null!; }));
            Assert.That(calls, Is.Zero);
        }

        /// <summary>
        /// Tampers with the compiled field in the staged dataset. Receiving a valid checkpoint must
        /// detect it, recompile from the canonical bytes, and restore the original ellipse values.
        /// </summary>
        [TestCase("minor")] [TestCase("rotation")] [TestCase("q0")]
        [TestCase("edge")] [TestCase("value")]
        public void CompiledEllipseCorruptionRebuildsFromImmutableV2(string fault)
        {
            var section = Section();
            var runtime = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null);
            var context = new ControlContextProto {
                SessionGeneration = "fam", Version = 1, ShipInstanceId = "ship", SectorId = 1 };
            var prepared = ContextEnvironmentWire.Stage(ContextEnvironmentWire.Build(context,
                new SectorConfigProto { SectorId = 1 }, new LocationConfigProto(),
                new SimulationClock().Binding, runtime), EnvironmentContextToken.Active(7, context));
            var dataset = prepared.Runtime.Dataset;
            // `Fields` is a writable array on the staged dataset. Swapping element 0 with a copy
            // that has one field changed imitates corrupted compiled state.
            var field = dataset.Fields[0];
            // All other constructor arguments are copied unchanged. Only the field named by
            // `fault` gets a wrong edge, value, minor axis, rotation or q0.
            dataset.Fields[0] = new CompiledField(field.Id, field.Family,
                fault == "edge" ? field.Edge + 1 : field.Edge,
                fault == "value" ? field.Value + 1 : field.Value,
                field.X, field.Y, field.Inner, field.Outer, field.Ring,
                field.Ax, field.Ay, field.Px, field.Py, field.Fx, field.Fy,
                field.Sign, fault == "minor" ? 49 : field.Minor,
                fault == "rotation" ? 0 : field.Rotation,
                fault == "q0" ? 0.7 : field.Q0, false, 0, 0, null);
            // The checkpoint comes from the untouched server runtime, so its geometry disagrees
            // with the tampered compiled field.
            var message = FieldCheckpointWire.Build(
                context, runtime, prepared.Binding, 30);
            Assert.That(FieldCheckpointWire.TryReceive(
                message, prepared, 60, out var reason), Is.True, reason);
            // The mismatch causes exactly one recompile. Afterwards every tampered quantity is
            // back to canonical: minor axis 50, rotation a quarter turn, q0 0.8 and value 40.
            Assert.That(prepared.Reconciliation.RecompileCount, Is.EqualTo(1));
            var state = prepared.Reconciliation.Evaluate(0, 61);
            Assert.That(state.SemiAxisBM, Is.EqualTo(50));
            Assert.That(state.RotationRadians, Is.EqualTo(System.Math.PI / 2));
            Assert.That(state.EdgeStartQ0, Is.EqualTo(.8));
            Assert.That(state.Value, Is.EqualTo(40));
            // After the rebuild, reconciliation goes back to the compiled dataset and does not
            // stay on the canonical evaluator.
            Assert.That(prepared.Reconciliation.UsesCanonical, Is.False);
        }

        /// <summary>
        /// Block lengths must match exactly. The thermal payload length at 52 is accepted only as
        /// 8, and the ellipse geometry length at 105 only as 32. One byte under or over is refused.
        /// </summary>
        [TestCase(false, 7, false)] [TestCase(false, 8, true)]
        [TestCase(false, 9, false)] [TestCase(true, 31, false)]
        [TestCase(true, 32, true)] [TestCase(true, 33, false)]
        public void TypedBlockLengthsAreExactBeforeAdmission(
            bool geometry, int length, bool accepted)
        {
            var section = Section();
            var runtime = SectorEnvironmentRuntime.Create(
                section, section.Base, null, null);
            var bytes = runtime.CanonicalBytes;
            BitConverter.GetBytes(length).CopyTo(bytes, geometry ? 105 : 52);
            using var hash = SHA256.Create();
            if (accepted)
                Assert.That(SectorEnvironmentRuntime.ReadCanonical(
                    bytes, hash.ComputeHash(bytes)).Instances.Length, Is.EqualTo(2));
            else
                Assert.Throws<FieldValidationException>(() =>
                    SectorEnvironmentRuntime.ReadCanonical(bytes,
                        hash.ComputeHash(bytes)));
        }

        /// <summary>
        /// Refused ellipse inputs: a zero major axis, a zero or negative minor axis, a NaN or
        /// infinite axis, and a NaN or infinite rotation.
        /// </summary>
        [TestCase(0, 50.0, 0.0)]
        [TestCase(100, 0.0, 0.0)] [TestCase(100, -1.0, 0.0)]
        [TestCase(double.NaN, 50.0, 0.0)]
        [TestCase(100, double.PositiveInfinity, 0.0)]
        [TestCase(100, 50.0, double.NaN)]
        [TestCase(100, 50.0, double.PositiveInfinity)]
        public void InvalidEllipseRefusesBeforeMaterializer(double a, double b, double angle)
        {
            var section = Section();
            section.Instances[0].Shape = new EllipseShape(a, b, angle);
            var calls = 0;
            Assert.Throws<FieldValidationException>(() =>
                SectorEnvironmentRuntime.Create(section, section.Base, null, _ => {
                    calls++; return null!; }));
            Assert.That(calls, Is.Zero);
        }

        /// <summary>
        /// Checks thermal, resistive and solar wind contributions through the initial and the
        /// preview staging paths. It runs once with static drift and once with harmonic drift.
        /// </summary>
        [TestCase(false)]
        [TestCase(true)]
        public void ExistingFamiliesRetainIndependentNumericalOracleThroughV2(bool harmonic)
        {
            var drift = harmonic
                ? new HarmonicTranslation(20, 8, 0, 0, 1, 0) : (FieldDrift)new StaticDrift();
            var section = new SectorEnvironmentConfig {
                Base = new GovernorEnvironmentV03 { temperatureK = 300, externalHeatingW = 2,
                    externalCoolingW = 3 },
                Definitions = new[] {
                    new FieldDefinition("hot", FieldFamily.Thermal, new ThermalPayload(40)),
                    new FieldDefinition("cold", FieldFamily.Thermal, new ThermalPayload(-20)),
                    new FieldDefinition("drag", FieldFamily.ResistiveMedium,
                        new ResistancePayload(8)),
                    new FieldDefinition("zero", FieldFamily.ResistiveMedium,
                        new ResistancePayload(0)),
                    new FieldDefinition("wind", FieldFamily.SolarWind, new SolarWindPayload(4))
                },
                Instances = new[] {
                    new FieldInstance("a", "cold", Vector2.Zero, new CircleShape(100),
                        drift, null, .9),
                    new FieldInstance("b", "drag", Vector2.Zero, new CircleShape(100),
                        drift, null, .9),
                    new FieldInstance("c", "hot", Vector2.Zero, new CircleShape(100),
                        drift, null, .9),
                    new FieldInstance("d", "zero", Vector2.Zero, new CircleShape(100),
                        drift, null, .9),
                    new FieldInstance("e", "wind", Vector2.Zero, new AnnulusShape(1000, 2000),
                        drift, -1, null, 250),
                    new FieldInstance("f", "wind", Vector2.Zero, new AnnulusShape(1000, 2000),
                        drift, 1, null, 250)
                }
            };
            // The section is read back from its own JSON so that the runtime is built from a
            // deserialized config.
            var config = JsonSerializer.Deserialize<SectorEnvironmentConfig>(
                JsonSerializer.Serialize(section, ConfigJson.Options), ConfigJson.Options)!;
            var runtime = SectorEnvironmentRuntime.Create(config, section.Base, null, null);
            var context = new ControlContextProto { SessionGeneration = "fam", Version = 1,
                ShipInstanceId = "ship", SectorId = 1 };
            var binding = new SimulationClock().Binding;
            var initial = ContextEnvironmentWire.Stage(ContextEnvironmentWire.Build(context,
                new SectorConfigProto { SectorId = 1 }, new LocationConfigProto(),
                binding, runtime), EnvironmentContextToken.Active(7, context));
            var preview = ContextEnvironmentWire.StagePreview(ContextEnvironmentWire.BuildPreview(
                1, 2, new SectorConfigProto { SectorId = 1 }, binding, runtime),
                EnvironmentContextToken.Preview(7, context, 2, 1, 0, 1));
            // Both staged views must give identical samples through their tick sources.
            foreach (var prepared in new[] { initial, preview })
            {
                // Tick 0 appears again at the end, so the source is asked about an earlier tick
                // after later ones and must not depend on the order of queries.
                foreach (var tick in new ulong[] { 0, 60, 120, 0 })
                {
                    // With harmonic drift, the expected values have the fields shifted by 20 along
                    // x at tick 60, and back at the origin at ticks 0 and 120.
                    var offset = harmonic && tick == 60 ? 20f : 0f;
                    var buffer = new FieldContribution[6];
                    // Each row is an x position, the expected temperature and the expected drag.
                    // At 0 and 90, full weight gives 300 + 40 − 20 = 320 K and drag 8. At 95, half
                    // weight gives 310 K and drag 4. At 100 and beyond there is no contribution.
                    foreach (var row in new (float x, double t, double drag)[] {
                        (0f, 320, 8), (90f, 320, 8), (95f, 310, 4),
                        (100f, 300, 0), (101f, 300, 0)
                    })
                    {
                        var sample = prepared.TickSource.Query(
                            new Vector2(row.x + offset, 0), tick, buffer);
                        Assert.That(sample.TemperatureK,
                            Is.EqualTo(row.t).Within(1e-9));
                        // Contributions are reported only inside the circles. Index 1 is drag
                        // instance "b" and index 3 is the zero-coefficient instance "d", which
                        // must still be reported with coefficient 0.
                        if (sample.ContributionCount > 0)
                        {
                            Assert.That(buffer[1].Resistance!.Value.Coefficient,
                                Is.EqualTo(row.drag).Within(1e-9));
                            Assert.That(buffer[3].Resistance!.Value.Coefficient,
                                Is.Zero);
                        }
                        Assert.That(sample.BaseHeatingW, Is.EqualTo(2));
                        Assert.That(sample.BaseCoolingW, Is.EqualTo(3));
                    }
                    // Both wind annuli span 1000..2000 with a 250 m edge. Strength is 0 at the
                    // rims, half of 4 at 1125 and 1875, and the full 4 at 1250 and 1750.
                    foreach (var x in new[] {
                        1000f, 1125f, 1250f, 1750f, 1875f, 2000f })
                    {
                        var sample = prepared.TickSource.Query(
                            new Vector2(x + offset, 0), tick, buffer);
                        // None of the circles reach these points, so the only contributions are
                        // the two wind instances, at buffer indices 0 and 1.
                        var strength = x == 1000 || x == 2000 ? 0d
                            : x == 1125 || x == 1875 ? 2d : 4d;
                        Assert.That(sample.ContributionCount,
                            Is.EqualTo(strength == 0 ? 0 : 2));
                        if (strength > 0)
                        {
                            Assert.That(buffer[0].Wind!.Value.Strength,
                                Is.EqualTo(strength).Within(1e-9));
                            Assert.That(buffer[1].Wind!.Value.Strength,
                                Is.EqualTo(strength).Within(1e-9));
                            // Instances "e" and "f" differ only in their signed argument, which
                            // shows up as opposite y directions: −1 and +1.
                            Assert.That(buffer[0].Wind!.Value.Direction.Y, Is.EqualTo(-1));
                            Assert.That(buffer[1].Wind!.Value.Direction.Y, Is.EqualTo(1));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds 0, 1, 127 or 128 mixed instances with long context strings and maximal ids. Every
        /// built message must stay within 65536 bytes.
        /// </summary>
        [TestCase(0)] [TestCase(1)] [TestCase(127)] [TestCase(128)]
        public void MixedGeometryActualEnvelopesRemainBounded(int count)
        {
            var section = Section();
            section.Definitions = new[] {
                new FieldDefinition("heat", FieldFamily.Thermal, new ThermalPayload(1)),
                new FieldDefinition("wind", FieldFamily.SolarWind, new SolarWindPayload(2)),
                new FieldDefinition("drag", FieldFamily.ResistiveMedium,
                    new ResistancePayload(3))
            };
            // Instances rotate through wind annulus, thermal ellipse and drag circle by n mod 3.
            // All use harmonic drift, and ids are zero-padded to three digits so that their byte
            // length is fixed.
            section.Instances = Enumerable.Range(0, count).Select(n => {
                var id = n.ToString("D3");
                var definition = n % 3 == 0 ? "wind" : n % 3 == 1 ? "heat" : "drag";
                return new FieldInstance(id, definition, Vector2.Zero, n % 3 == 0
                    ? new AnnulusShape(1000, 2000) : n % 3 == 1
                    ? new EllipseShape(100, 50, .5) : new CircleShape(100),
                    new HarmonicTranslation(8, 8, .5, 3, 12, .5),
                    n % 3 == 0 ? -1 : null, n % 3 == 0 ? null : .9,
                    n % 3 == 0 ? 250 : null);
            }).ToArray();
            var runtime = SectorEnvironmentRuntime.Create(section, section.Base, null, null);
            // Context values at size-heavy extremes: a 32-character generation, a 128-character
            // ship id, and the largest version and sector id. The size bounds are checked against
            // the worst case.
            var context = new ControlContextProto { SessionGeneration = new string('s', 32),
                Version = ulong.MaxValue, ShipInstanceId = new string('i', 128),
                SectorId = int.MaxValue };
            var initial = ContextEnvironmentWire.Build(context,
                new SectorConfigProto { SectorId = int.MaxValue }, new LocationConfigProto(),
                new SimulationClock().Binding, runtime);
            var prepared = ContextEnvironmentWire.Stage(initial,
                EnvironmentContextToken.Active(7, context));
            var preview = ContextEnvironmentWire.BuildPreview(
                int.MaxValue, int.MaxValue,
                initial.ContextConfig.SectorConfig, prepared.Binding, runtime);
            // The checkpoint tick is near the 48-bit maximum, so the encoded tick is as large as
            // it gets in this test.
            var checkpoint = FieldCheckpointWire.Build(context, runtime,
                prepared.Binding, 0xFFFF_FFFF_FFFE);

            // The initial message, a preview wrapped with its context, and the checkpoint must
            // each encode to at most 65536 bytes.
            Assert.That(initial.ToByteArray().Length, Is.LessThanOrEqualTo(65536));
            Assert.That(new ServerMessageProto { ControlContext = context,
                SectorPreview = preview }.ToByteArray().Length,
                Is.LessThanOrEqualTo(65536));
            Assert.That(checkpoint.ToByteArray().Length, Is.LessThanOrEqualTo(65536));
            Assert.That(checkpoint.FieldCheckpoint.Fields.Count, Is.EqualTo(count));
            // Receipt is checked only when there is at least one field. It is received at
            // `SimulationTickRange.Stop`, and on failure the reason is shown as the message.
            if (count > 0)
                Assert.That(FieldCheckpointWire.TryReceive(checkpoint, prepared,
                    SimulationTickRange.Stop, out var reason), Is.True, reason);
            // Writes the measured sizes to the test log so that headroom under the limit can be
            // read from the output.
            TestContext.WriteLine($"N={count}; canonical={runtime.CanonicalBytes.Length}; " +
                $"initial={initial.CalculateSize()}; preview={preview.CalculateSize()}; " +
                $"checkpoint={checkpoint.CalculateSize()}");
        }
    }
}
