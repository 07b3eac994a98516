/*
 * Tests for the resource-area field family in sector environment configs. The shared two-area
 * section goes through several paths: a JSON round trip, runtime creation, the initial and preview
 * wire messages, and a canonical reference evaluator. Each path must yield the same three spring
 * numbers and shape. The areas must add nothing to environment queries, path samples or field
 * checkpoints. The tests also cover the canonical byte layout, the size limits, and bad JSON or
 * damaged bytes being refused. The Refuses helper checks that validation fails before any dataset
 * is built.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Fields;

[TestFixture]
public sealed class FieldFamiliesA3Tests
{
    /// <summary>
    /// Builds a fresh config on each call, so a test can change its copy without affecting others.
    /// Both instances share one definition, use static drift and keep three unset slots, but differ
    /// in content, centre, ellipse axes, rotation and spring numbers, so a swap between them would
    /// be caught.
    /// </summary>
    internal static SectorEnvironmentConfig Section() => new()
    {
        Base = SectorEnvironmentRuntime.LegacyBaseEnvironment(),
        Definitions = [new("area", FieldFamily.ResourceArea, new ResourceAreaPayload())],
        Instances = [
            new("ore", "area", new(10,20), new EllipseShape(100,100,0), new StaticDrift(), null, null, null, new ResourceAreaInstancePayload(ResourceAreaContent.Ore, 12, 3, 2)),
            new("debris", "area", new(-10,-20), new EllipseShape(60,40,System.Math.PI / 2), new StaticDrift(), null, null, null, new ResourceAreaInstancePayload(ResourceAreaContent.Debris, 24, 6, 4))
        ]
    };
    [Test]
    public void ResourceAreaJsonInitialPreviewAndReferencePreserveExactlyThreeNumbers()
    {
        // Serializes and deserializes with the config's own JSON options, so the runtime is built
        // from the JSON path. The original base environment is still passed in.
        var input = Section();
        var back = JsonSerializer.Deserialize<SectorEnvironmentConfig>(JsonSerializer.Serialize(input, ConfigJson.Options), ConfigJson.Options)!;
        var runtime = SectorEnvironmentRuntime.Create(back, input.Base);
        var context = new ControlContextProto { SessionGeneration = "fam", Version = 1, ShipInstanceId = "ship", SectorId = 1 };
        var binding = new SimulationClock().Binding;
        var initialMessage = ContextEnvironmentWire.Build(context, new SectorConfigProto { SectorId = 1 }, new(), binding, runtime);
        // The built message is turned into bytes and parsed again before staging, so the checks
        // cover what a receiver would decode.
        var initial = ContextEnvironmentWire.Stage(ServerMessageProto.Parser.ParseFrom(initialMessage.ToByteArray()), EnvironmentContextToken.Active(7, context));
        // The preview goes through the same byte round trip with its own builder, sector id and
        // preview token.
        var preview = ContextEnvironmentWire.StagePreview(SectorPreviewProto.Parser.ParseFrom(ContextEnvironmentWire.BuildPreview(2, 3, new SectorConfigProto { SectorId = 2 }, binding, runtime).ToByteArray()), EnvironmentContextToken.Preview(7, context, 3, 2, 7, 1));
        AssertResourceAreas(runtime.Dataset.GetResourceArea, "JSON/runtime");
        AssertResourceAreas(initial.Runtime.Dataset.GetResourceArea, "initial");
        AssertResourceAreas(preview.Runtime.Dataset.GetResourceArea, "preview");
        var reference = new CanonicalFieldEvaluator(runtime.CanonicalBytes, runtime.Sha256);
        AssertResourceAreas(reference.GetResourceArea, "reference");
        // The reference evaluator, built only from the canonical bytes and their SHA-256, must
        // agree with the staged initial reconciliation.
        Assert.That(reference.Evaluate(0, 100).Agrees(initial.Reconciliation.Evaluate(0, 3_000)), Is.True);
        // Resource areas put nothing into a field checkpoint.
        Assert.That(FieldCheckpointWire.Build(context, runtime, binding, 30).FieldCheckpoint.Fields, Is.Empty);
        // Both the locally created source and the staged reconciliation source are queried at the
        // debris centre. They must report no contributions and no visual, EM or solar-wind effect,
        // with the temperature the test expects.
        foreach (var source in new IEnvironmentSource[] { runtime.CreateSource(), initial.Reconciliation })
        {
            var result = source.Query(new(new(-10, -20), 0), Array.Empty<FieldContribution>());
            Assert.That(result.ContributionCount, Is.Zero);
            Assert.That(result.TemperatureK, Is.EqualTo(250));
            Assert.That(result.VisualAttenuationPerKm, Is.Zero);
            Assert.That(result.EmPowerW, Is.Zero);
            Assert.That(result.HasActiveSolarWind, Is.False);
        }
        // A path from x = -100 to x = 100 along y = -20 crosses the debris ellipse yet samples to
        // zero.
        Assert.That(FieldPathSampler.Query(runtime.Dataset, new(-100, -20), new(100, -20), 0, Array.Empty<FieldPathInterval>()), Is.Zero);
        ((ResourceAreaInstancePayload)back.Instances[1].Payload).MaxReturnAccel_mps2 = 99;
        ((ResourceAreaInstancePayload)runtime.ConfigCopy().Instances[0].Payload).CurveExponent = 99;
        // The deserialized config and the copy from ConfigCopy were both changed above. The
        // dataset still reports the debris exponent of 4, so neither change reached it.
        Assert.That(runtime.Dataset.GetResourceArea(0)!.Value.CurveExponent, Is.EqualTo(4));
        // Reversing the input order must not change the canonical bytes, so the encoding does not
        // depend on declaration order.
        Array.Reverse(input.Instances);
        // Builds a second runtime from the reversed input and compares its canonical bytes with
        // the first runtime's.
        Assert.That(SectorEnvironmentRuntime.Create(input, input.Base).CanonicalBytes, Is.EqualTo(runtime.CanonicalBytes));
    }
    /// <summary>
    /// Checks indices 0 and 1 of any descriptor reader against the fixed expectations. The stage
    /// label goes into each failure message so the failing path can be told apart.
    /// </summary>
    private static void AssertResourceAreas(Func<int, ResourceAreaDescriptor?> read, string stage)
    {
        (string Id, ResourceAreaContent Content, float X, float Y, double A, double B, double Rotation, (double Distance, double Accel, double Exponent) Spring)[] expected = [
            ("debris", ResourceAreaContent.Debris, -10, -20, 60, 40, System.Math.PI / 2, (24, 6, 4)),
            ("ore", ResourceAreaContent.Ore, 10, 20, 100, 100, 0, (12, 3, 2))
        ];
        // Only indices 0 and 1 are read, so extra areas past the second would go unnoticed here.
        for (var i = 0; i < expected.Length; i++)
        {
            var value = read(i);
            Assert.That(value.HasValue, Is.True, $"{stage}[{i}] descriptor presence");
            // The check just above has already asserted presence, so the null-forgiving access
            // here is safe.
            var actual = value!.Value;
            var expectedItem = expected[i];
            var context = $"{stage}[{i}]({expectedItem.Id})";
            Assert.That(actual.FieldId, Is.EqualTo(expectedItem.Id), context + ".FieldId");
            Assert.That(actual.Content, Is.EqualTo(expectedItem.Content), context + ".Content");
            // The expected centre is a float, matching the Center components.
            Assert.That(actual.Center.X, Is.EqualTo(expectedItem.X), context + ".Center.X");
            Assert.That(actual.Center.Y, Is.EqualTo(expectedItem.Y), context + ".Center.Y");
            Assert.That(actual.SemiAxisAM, Is.EqualTo(expectedItem.A), context + ".SemiAxisAM");
            Assert.That(actual.SemiAxisBM, Is.EqualTo(expectedItem.B), context + ".SemiAxisBM");
            Assert.That(actual.RotationRadians, Is.EqualTo(expectedItem.Rotation), context + ".RotationRadians");
            Assert.That(actual.ActivationDistance_m, Is.EqualTo(expectedItem.Spring.Distance), context + ".ActivationDistance_m");
            Assert.That(actual.MaxReturnAccel_mps2, Is.EqualTo(expectedItem.Spring.Accel), context + ".MaxReturnAccel_mps2");
            Assert.That(actual.CurveExponent, Is.EqualTo(expectedItem.Spring.Exponent), context + ".CurveExponent");
        }
    }
    /// <summary>
    /// Zero, a negative value, NaN and positive infinity each have to be rejected.
    /// </summary>
    [TestCase(0.0), TestCase(-1.0), TestCase(double.NaN), TestCase(double.PositiveInfinity)]
    public void AllThreeSpringNumbersMustBePositiveFiniteBeforeMaterialization(double value)
    {
        // Each pass starts from a fresh section and breaks exactly one of the three spring
        // numbers, so each number is tested on its own.
        for (var i = 0; i < 3; i++)
        {
            var section = Section();
            var payload = (ResourceAreaInstancePayload)section.Instances[1].Payload;
            if (i == 0) payload.ActivationDistance_m = value;
            if (i == 1) payload.MaxReturnAccel_mps2 = value;
            if (i == 2) payload.CurveExponent = value;
            Refuses(section);
        }
    }
    /// <summary>
    /// Each case breaks one aspect of the second instance. These cover the payload, the content
    /// value, a non-ellipse shape, drift, the edge and winding settings, a payload of another
    /// family, and a degenerate or oversized axis.
    /// </summary>
    [TestCase("missing-profile"), TestCase("missing-number"), TestCase("content-zero"), TestCase("content-unknown"), TestCase("circle-tag"), TestCase("annulus"), TestCase("moving"), TestCase("edge"), TestCase("direction"), TestCase("foreign"), TestCase("zero-axis"), TestCase("overflow-axis")]
    public void InvalidAreaRefusesAtomically(string fault)
    {
        var section = Section();
        var instance = section.Instances[1];
        var payload = (ResourceAreaInstancePayload)instance.Payload!;
        switch (fault)
        {
            case "missing-profile": instance.Payload = null; break;
            case "missing-number": payload.CurveExponent = null; break;
            case "content-zero": payload.Content = 0; break;
            case "content-unknown": payload.Content = (ResourceAreaContent)3; break;
            case "circle-tag": instance.Shape = new CircleShape(100); break;
            case "annulus": instance.Shape = new AnnulusShape(20, 100); break;
            case "moving": instance.Drift = new HarmonicTranslation(1, 1, 0, 0, 1, 0); break;
            case "edge": instance.EdgeStartQ0 = 0.5; break;
            case "direction": instance.WindingSign = 1; break;
            case "foreign": instance.Payload = new DustInstancePayload(1); break;
            case "zero-axis": instance.Shape = new EllipseShape(0, 1, 0); break;
            case "overflow-axis": instance.Shape = new EllipseShape(double.MaxValue, 1, 0); break;
        }
        // All cases must fail validation without building a dataset, so a bad area refuses the
        // whole section.
        Refuses(section);
    }
    [TestCase("content"), TestCase("nan"), TestCase("length"), TestCase("trailing")]
    public void DamagedAreaRefusesInitialAndPreviewWithRecomputedSha(string fault)
    {
        // Builds a valid runtime, damages a copy of its canonical bytes, then computes a matching
        // hash. The failure therefore has to come from decoding, not from a hash mismatch.
        var section = Section();
        var runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        var bytes = runtime.CanonicalBytes;
        // In the layout read by the byte-layout test, a record ends with a length of 28, a content
        // int and three doubles. Writing at 28 bytes from the end therefore replaces the last
        // record's content value with 99.
        if (fault == "content") BitConverter.GetBytes(99).CopyTo(bytes, bytes.Length - 28);
        // Writing at 24 bytes from the end replaces the last record's first spring double with
        // NaN.
        if (fault == "nan") BitConverter.GetBytes(double.NaN).CopyTo(bytes, bytes.Length - 24);
        // Writing at 32 bytes from the end changes the last record's payload length from 28 to 27.
        if (fault == "length") BitConverter.GetBytes(27).CopyTo(bytes, bytes.Length - 32);
        // One extra byte after a well-formed record must also be refused.
        if (fault == "trailing") bytes = bytes.Append((byte)0).ToArray();
        byte[] hash;
        using (var sha = SHA256.Create()) hash = sha.ComputeHash(bytes);
        // Direct canonical reading with the matching hash must throw.
        Assert.Catch<ArgumentException>(() => SectorEnvironmentRuntime.ReadCanonical(bytes, hash));
        var context = new ControlContextProto { SessionGeneration = "fam", Version = 1, ShipInstanceId = "ship", SectorId = 1 };
        var initial = ContextEnvironmentWire.Build(context, new SectorConfigProto { SectorId = 1 }, new(), new SimulationClock().Binding, runtime);
        // Places the damaged payload and its matching hash into an otherwise valid initial
        // message, so staging has to reject the content itself.
        initial.ContextConfig.EnvironmentPayload = ByteString.CopyFrom(bytes);
        initial.ContextConfig.SectorConfig.EnvironmentRef = ByteString.CopyFrom(hash);
        Assert.Catch<ArgumentException>(() => ContextEnvironmentWire.Stage(initial, EnvironmentContextToken.Active(7, context)));
        // The preview path is checked the same way with the same damaged payload and hash.
        var preview = ContextEnvironmentWire.BuildPreview(2, 3, new SectorConfigProto { SectorId = 2 }, new SimulationClock().Binding, runtime);
        preview.EnvironmentPayload = ByteString.CopyFrom(bytes);
        preview.Config.EnvironmentRef = ByteString.CopyFrom(hash);
        Assert.Catch<ArgumentException>(() => ContextEnvironmentWire.StagePreview(preview, EnvironmentContextToken.Preview(7, context, 3, 2, 7, 1)));
    }
    [Test]
    public void ResourceRecordHasNoScalarEdgeOrHiddenPopulationAndFitsExistingBounds()
    {
        var section = Section();
        // Long ids of 64 characters are used, and the instance points to the renamed definition so
        // the reference stays valid.
        section.Definitions[0].DefinitionId = new('d', 64);
        section.Instances = [section.Instances[0]];
        section.Instances[0].DefinitionId = section.Definitions[0].DefinitionId;
        section.Instances[0].FieldId = new('i', 64);
        var runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        // Reads the canonical bytes of a single ore area field by field and checks the values and
        // lengths the test expects. The read must end exactly at the end of the buffer, so no
        // extra data follows.
        using var reader = new BinaryReader(new MemoryStream(runtime.CanonicalBytes));
        Assert.That(reader.ReadInt32(), Is.EqualTo(2));
        // Jumps past four bytes plus three eight-byte values.
        reader.BaseStream.Position = 4 + 8 * 3;
        Assert.That(reader.ReadInt32(), Is.EqualTo(1));
        Assert.That(reader.ReadInt32(), Is.EqualTo(80));
        // Skips the 80-byte block whose length was just read.
        reader.BaseStream.Position += 80;
        Assert.That(reader.ReadInt32(), Is.EqualTo(1));
        Assert.That(reader.ReadInt32(), Is.EqualTo(232));
        // Moves 152 bytes into the 232-byte block whose length was just read, landing at the
        // ellipse-shape part.
        reader.BaseStream.Position += 152;
        Assert.That(reader.ReadInt32(), Is.EqualTo(2));
        Assert.That(reader.ReadInt32(), Is.EqualTo(24));
        // The shape's two 100-metre axes and its zero rotation.
        Assert.That(reader.ReadDouble(), Is.EqualTo(100));
        Assert.That(reader.ReadDouble(), Is.EqualTo(100));
        Assert.That(reader.ReadDouble(), Is.Zero);
        // Three zero ints follow the shape before the family tag.
        Assert.That(reader.ReadInt32(), Is.Zero);
        Assert.That(reader.ReadInt32(), Is.Zero);
        Assert.That(reader.ReadInt32(), Is.Zero);
        Assert.That(reader.ReadInt32(), Is.EqualTo((int)FieldFamily.ResourceArea));
        // The family payload is 28 bytes: the ore content value 1, then the three spring doubles
        // 12, 3 and 2.
        Assert.That(reader.ReadInt32(), Is.EqualTo(28));
        Assert.That(reader.ReadInt32(), Is.EqualTo(1));
        Assert.That(reader.ReadDouble(), Is.EqualTo(12));
        Assert.That(reader.ReadDouble(), Is.EqualTo(3));
        Assert.That(reader.ReadDouble(), Is.EqualTo(2));
        Assert.That(reader.BaseStream.Position, Is.EqualTo(reader.BaseStream.Length));
        Assert.That(runtime.CanonicalBytes.Length, Is.EqualTo(356));
    }
    [TestCase("missing-D"), TestCase("missing-content"), TestCase("fourth-number"), TestCase("missing-kind"), TestCase("content-number"), TestCase("unknown-content")]
    public void ResourceJsonRejectsMissingUnknownAndFourthProfileNumber(string fault)
    {
        // Starts from JSON written by the serializer and edits the second instance's payload as a
        // node tree, so each case breaks only one property.
        var node = JsonNode.Parse(JsonSerializer.Serialize(Section(), ConfigJson.Options))!;
        var payload = node["instances"]![1]!["payload"]!.AsObject();
        if (fault == "missing-D") payload.Remove("activationDistance_m");
        if (fault == "missing-content") payload.Remove("content");
        if (fault == "fourth-number") payload["maxStretch_m"] = 1;
        if (fault == "missing-kind") payload.Remove("kind");
        if (fault == "content-number") payload["content"] = 1;
        if (fault == "unknown-content") payload["content"] = "Unknown";
        // A missing property, an unknown fourth number, a numeric content or an unknown content
        // name must each cause a JsonException.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<SectorEnvironmentConfig>(node.ToJsonString()!, ConfigJson.Options));
    }
    [TestCase(0), TestCase(1), TestCase(127), TestCase(128)]
    public void ResourceCountAndActualEnvelopesStayWithinUnchangedBounds(int count)
    {
        var section = Section();
        section.Instances = Enumerable.Range(0, count).Select(n => new FieldInstance("a" + n, "area", Vector2.Zero, new EllipseShape(100, 50, 0), new StaticDrift(), null, null, null, new ResourceAreaInstancePayload(ResourceAreaContent.Debris, 12, 3, 2))).ToArray();
        var runtime = SectorEnvironmentRuntime.Create(section, section.Base);
        var context = new ControlContextProto { SectorId = 1, Version = 1, SessionGeneration = "fam", ShipInstanceId = "ship" }; var binding = new SimulationClock().Binding;
        var message = ContextEnvironmentWire.Build(context, new SectorConfigProto { SectorId = 1 }, new(), binding, runtime);
        Assert.That(message.ToByteArray().Length, Is.LessThanOrEqualTo(65_536));
        Assert.That(ContextEnvironmentWire.Stage(message, EnvironmentContextToken.Active(7, context)).Runtime.Dataset.Count, Is.EqualTo(count));
        // Even 128 areas add no checkpoint fields.
        Assert.That(FieldCheckpointWire.Build(context, runtime, binding, 30).FieldCheckpoint.Fields.Count, Is.Zero);
        // A section of 129 identical areas must be refused at validation.
        section.Instances = Enumerable.Range(0, 129)
            .Select(n => new FieldInstance("a" + n, "area", Vector2.Zero, new EllipseShape(100, 50, 0), new StaticDrift(), null, null, null, new ResourceAreaInstancePayload(ResourceAreaContent.Debris, 12, 3, 2))).ToArray();
        Refuses(section);
    }
    /// <summary>
    /// Passes a materializer that counts its calls. The throw alone does not prove failure before
    /// materialization, so the count must stay at zero to show validation refused the section
    /// before building any dataset.
    /// </summary>
    private static void Refuses(SectorEnvironmentConfig section)
    {
        var materialized = 0;
        Assert.Throws<FieldValidationException>(() => SectorEnvironmentRuntime.Create(section, section.Base, null, value => { materialized++; return EnvironmentDataset.Create(value.Base.temperatureK, 0, 0, value.Definitions, value.Instances); }));
        Assert.That(materialized, Is.Zero);
    }
}
