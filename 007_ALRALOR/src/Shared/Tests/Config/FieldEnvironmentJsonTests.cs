/*
 * Checks that a sector's field environment survives each path it takes: JSON config loading,
 * reserialization with ConfigJson.Options, the canonical byte encoding with its SHA-256, and the
 * protobuf message that ContextEnvironmentWire builds and stages. Most tests load committed sector
 * files or mutate their JSON through JsonNode. They write the result to a temp file with a unique
 * name, pass that path to SectorConfigLoader.LoadFromFile, and delete the file in a finally block.
 * Loader failures are expected as ArgumentException whose message names the environment section,
 * and for damaged sections also the file path.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Proto;
using Google.Protobuf;

namespace ALRALOR.Shared.Tests.Config;

public class FieldEnvironmentJsonTests
{
   /// <summary>
   /// Sends the production location through a full wire round trip: the environment message is
   /// built from a live GameWorld, turned into bytes and parsed again before staging, so the
   /// assertions cover what protobuf actually carries and not the in-memory object.
   /// </summary>
   [Test] public void ProductionPerekrestokLoadsRingFromJson()
   {
      LocationConfig loc = WorldContentTestData.LoadPerekrestok();
      SectorConfigData? sector = loc.Sector;
      Assert.That(sector?.Environment, Is.Not.Null, "sector.environment в perekrestok.json");

      // The world is torn down in finally so its entities do not outlive the test, even when an
      // assertion fails.
      var w = new GameWorld(loc, 1f / 30f);
      try
      {
         var ctx = new ControlContextProto
         {
            SessionGeneration = "session",
            Version = 1,
            ShipInstanceId = "ship",
            SectorId = sector!.SectorId,
         };
         ServerMessageProto message = ContextEnvironmentWire.Build(
            ctx,
            new SectorConfigProto { SectorId = ctx.SectorId },
            loc.ToProto(),
            w.TimeBinding,
            w.Environment);
         // Staging parses the output of ToByteArray, so a value the builder sets but the wire
         // format drops would fail here.
         PreparedEnvironment prepared = ContextEnvironmentWire.Stage(
            ServerMessageProto.Parser.ParseFrom(message.ToByteArray()),
            EnvironmentContextToken.Active(1, ctx));

         // The location defines exactly one field instance, the ring, so both the dataset and the
         // copied config hold one entry.
         Assert.That(prepared.Runtime.Dataset.Count, Is.EqualTo(1));
         FieldInstance ring = prepared.Runtime.ConfigCopy().Instances[0];
         Assert.That(ring.FieldId, Is.EqualTo("perekrestok-ring"));
         Assert.That(ring.DefinitionId, Is.EqualTo("perekrestok-solar-wind"));

         FieldState sample = prepared.Presentation.Sample(0, 300, 0.25);
         Assert.That(sample.Family, Is.EqualTo(FieldFamily.SolarWind));
         // The 31 000 to 34 000 band checked here is the same band the edge-weight cases below
         // walk across.
         Assert.That(sample.Inner, Is.EqualTo(31_000));
         Assert.That(sample.Outer, Is.EqualTo(34_000));
      }
      finally { w.Context.DestroyAllEntities(); }
   }

   /// <summary>
   /// Runs twice: once with the instance-level edgeWidthM simply removed, once with it moved onto
   /// the definition. Both must fail, so the edge width is accepted only on the instance.
   /// </summary>
   [TestCase(false), TestCase(true)]
   public void DevRingRejectsMissingOrDefinitionLevelEdge(bool legacyDefinitionEdge)
   {
      JsonNode doc = JsonNode.Parse(File.ReadAllText(SectorTestPaths.CommittedF3DevSectorJson))!;
      JsonNode environment = doc["sector"]!["environment"]!;
      environment["instances"]![0]!.AsObject().Remove("edgeWidthM");
      if (legacyDefinitionEdge)
         environment["definitions"]![0]!["edgeWidthM"] = 250;
      // A GUID in the name keeps runs from sharing the temp file.
      string path = Path.Combine(Path.GetTempPath(), $"u2-ring-{Guid.NewGuid():N}.json");
      try
      {
         File.WriteAllText(path, doc.ToJsonString());
         ArgumentException error = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path))!;
         Assert.That(error.Message, Does.Contain("environment"));
      }
      finally { File.Delete(path); }
   }

   /// <summary>
   /// Freezes the canonical encoding of the committed dev ring. The config is loaded, reserialized,
   /// and reloaded, and both copies must give the same literal bytes and hash, so any change to
   /// field order, widths or content fails here.
   /// </summary>
   [Test]
   public void DevRingReopensWithFrozenV2RingBytesAndSha()
   {
      LocationConfig loaded = SectorConfigLoader.LoadFromFile(SectorTestPaths.CommittedF3DevSectorJson);
      string roundTripPath = Path.Combine(Path.GetTempPath(), $"u2-ring-{Guid.NewGuid():N}.json");
      try
      {
         File.WriteAllText(roundTripPath, JsonSerializer.Serialize(loaded, ConfigJson.Options));
         foreach (LocationConfig config in new[] { loaded, SectorConfigLoader.LoadFromFile(roundTripPath) })
         {
            Assert.That(config.Sector!.Environment, Is.Not.Null);
            SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(
               config.Sector.Environment!,
               SectorEnvironmentRuntime.LegacyBaseEnvironment());
            // The expected bytes are a frozen literal and must change together with the hash on
            // the next line, because ReadCanonical is given both.
            Assert.That(runtime.CanonicalBytes, Is.EqualTo(Convert.FromHexString(
               "020000000000000000406f4000000000000000000000000000000000010000002e00000016000000706572656b726573746f6b2d736f6c61722d77696e640100000001000000080000000000000000408f40010000006a00000010000000706572656b726573746f6b2d72696e6716000000706572656b726573746f6b2d736f6c61722d77696e64000000000000000000000000000000000100000018000000000000000046de4000000000009ae0400000000000406f400000000000000000ffffffff")));
            Assert.That(Convert.ToHexString(runtime.Sha256).ToLowerInvariant(), Is.EqualTo("22cd83c9134b2276730f0778742058d6e85f4def7993e06110e8315f1a77e816"));
            // Decoding must recover the instance-level edge width of 250 and the winding sign of
            // -1, proving they survive the binary encoding and not only the JSON.
            SectorEnvironmentConfig decoded = SectorEnvironmentRuntime.ReadCanonical(runtime.CanonicalBytes, runtime.Sha256);
            Assert.That(decoded.Instances, Has.Length.EqualTo(1));
            Assert.That(decoded.Instances[0].EdgeWidthM, Is.EqualTo(250));
            Assert.That(decoded.Instances[0].WindingSign, Is.EqualTo(-1));
         }
      }
      finally { File.Delete(roundTripPath); }
   }

   /// <summary>
   /// The radii walk across the ring band from 31 000 to 34 000 with a 250 edge. For example, 31
   /// 125 lies halfway into the inner edge and gets weight 0.5, and 31 250 reaches full weight.
   /// Each boundary itself gives 0, as do points just outside.
   /// </summary>
   [TestCase(30_999f, 0.0), TestCase(31_000f, 0.0), TestCase(31_125f, 0.5),
    TestCase(31_250f, 1.0), TestCase(32_500f, 1.0), TestCase(33_750f, 1.0),
    TestCase(33_875f, 0.5), TestCase(34_000f, 0.0), TestCase(34_001f, 0.0)]
   public void DevRingKeepsProfileWithoutThermalField(float radius, double weight)
   {
      SectorEnvironmentRuntime runtime = SectorEnvironmentRuntime.Create(
         SectorConfigLoader.LoadFromFile(SectorTestPaths.CommittedF3DevSectorJson).Sector!.Environment!,
         SectorEnvironmentRuntime.LegacyBaseEnvironment());
      var materialInputs = new FieldContribution[1];
      // Three sample times, one of them an hour in, must give the same results, so the ring's
      // profile does not vary with time.
      foreach (double time in new[] { 0.0, 83.0, 3_600.0 })
      {
         var query = new EnvironmentQuery(new Vector2(radius, 0f), time);
         // Wind strength scales with weight up to 1 000. At weight zero Wind may be null, which
         // the ?? 0 turns into strength 0.
         FieldContribution sample = FieldGeometrySampler.Sample(runtime.Dataset, 0, query);
         Assert.That(sample.Family, Is.EqualTo(FieldFamily.SolarWind), "sample.Family");
         Assert.That(sample.Weight01, Is.EqualTo(weight), "sample.Weight01");
         Assert.That(sample.Wind?.Strength ?? 0, Is.EqualTo(1_000 * weight));
         // Direction is only checked where the wind has weight. At the point (r, 0) the expected
         // (0, -1) is tangent to the ring.
         if (weight > 0)
         {
            Assert.That(sample.Wind!.Value.Direction.X, Is.EqualTo(0f).Within(1e-6f), "direction.x");
            Assert.That(sample.Wind!.Value.Direction.Y, Is.EqualTo(-1f).Within(1e-6f), "direction.y");
         }
         // The full environment source must still report 250 K and zero base heating and cooling
         // at every radius and time, so the ring adds no thermal effect.
         EnvironmentSample environment = runtime.CreateSource().Query(query, materialInputs);
         Assert.That(environment.TemperatureK, Is.EqualTo(250), "environment.TemperatureK");
         Assert.That(environment.BaseHeatingW, Is.Zero, "environment.BaseHeatingW");
         Assert.That(environment.BaseCoolingW, Is.Zero, "environment.BaseCoolingW");
      }
   }

   /// <summary>
   /// Extends the admission-test section with a solar wind definition on an annulus with harmonic
   /// drift and a resistance definition on a circle with static drift. A JSON round trip must then
   /// restore the concrete payload, shape and drift types and reproduce identical canonical bytes
   /// and hash.
   /// </summary>
   [Test]
   public void SupportedTypedPayloadShapeAndDriftRoundTrip()
   {
      SectorEnvironmentConfig environment = FieldDatasetAdmissionTests.Section();
      environment.Definitions = new[]
      {
         environment.Definitions[0],
         new FieldDefinition("wind", FieldFamily.SolarWind, new SolarWindPayload(2)),
         new FieldDefinition("drag", FieldFamily.ResistiveMedium, new ResistancePayload(5)),
      };
      environment.Instances = new[]
      {
         environment.Instances[0],
         new FieldInstance("ring", "wind", Vector2.Zero, new AnnulusShape(100, 200), new HarmonicTranslation(10, 120, 0, 20, 60, 1), -1, null, 10),
         new FieldInstance("drag", "drag", Vector2.Zero, new CircleShape(100), new StaticDrift(), null, 0.9),
      };
      SectorEnvironmentRuntime before = SectorEnvironmentRuntime.Create(environment, FieldDatasetAdmissionTests.Base());
      SectorEnvironmentConfig parsed = JsonSerializer.Deserialize<SectorEnvironmentConfig>(
         JsonSerializer.Serialize(environment, ConfigJson.Options),
         ConfigJson.Options)!;
      SectorEnvironmentRuntime after = SectorEnvironmentRuntime.Create(parsed, FieldDatasetAdmissionTests.Base());

      Assert.That(after.Dataset.Count, Is.EqualTo(3));
      Assert.That(after.CanonicalBytes, Is.EqualTo(before.CanonicalBytes));
      Assert.That(after.Sha256, Is.EqualTo(before.Sha256));
      Assert.That(parsed.Definitions[1].Payload, Is.TypeOf<SolarWindPayload>());
      Assert.That(parsed.Definitions[2].Payload, Is.TypeOf<ResistancePayload>());
      Assert.That(parsed.Instances[1].Shape, Is.TypeOf<AnnulusShape>());
      Assert.That(parsed.Instances[1].Drift, Is.TypeOf<HarmonicTranslation>());
   }

   /// <summary>
   /// Each case damages the environment section in one way. The loader must reject the whole file
   /// with a message naming both the temp path and the environment section.
   /// </summary>
   [TestCase("null"), TestCase("{}"), TestCase("unknown-member"), TestCase("missing-base"),
    TestCase("missing-payload"), TestCase("wrong-family"), TestCase("unknown-shape"), TestCase("unknown-drift"),
    TestCase("nonfinite"), TestCase("overflow-number"), TestCase("unknown-payload"), TestCase("missing-kind"),
    TestCase("definition-count"), TestCase("instance-count"),
     TestCase("utf8"), TestCase("escaped-utf8"), TestCase("duplicate-section")]
   public void LoaderRejectsDamagedPresentSectionWithFileAndEnvironmentPath(string fault)
   {
      // The root comes from the production location and the section from the admission tests, so
      // one damaged section sits inside an otherwise valid file.
      JsonNode root = JsonNode.Parse(JsonSerializer.Serialize(WorldContentTestData.LoadPerekrestok(), ConfigJson.Options))!;
      JsonNode environment = JsonNode.Parse(JsonSerializer.Serialize(FieldDatasetAdmissionTests.Section(), ConfigJson.Options))!;
      switch (fault)
      {
         // Writes an explicit JSON null for the section.
         case "null": environment = null!; break;
         case "{}": environment = new JsonObject(); break;
         case "unknown-member": environment["unexpected"] = 1; break;
         case "missing-base": environment.AsObject().Remove("base"); break;
         case "missing-payload": environment["definitions"]![0]!.AsObject().Remove("payload"); break;
         case "wrong-family": environment["definitions"]![0]!["family"] = "SolarWind"; break;
         case "unknown-shape": environment["instances"]![0]!["shape"]!["kind"] = "Unknown"; break;
         case "unknown-drift": environment["instances"]![0]!["drift"]!["kind"] = "Unknown"; break;
         case "nonfinite": environment["base"]!["temperatureK"] = "NaN"; break;
         case "unknown-payload": environment["definitions"]![0]!["payload"]!["kind"] = "Unknown"; break;
         case "missing-kind": environment["definitions"]![0]!["payload"]!.AsObject().Remove("kind"); break;
         case "instance-count":
         case "definition-count":
         {
            string name = fault == "definition-count" ? "definitions" : "instances";
            // The array holds 65 definitions or 129 instances, with a bare string as the last
            // element. The expected "count exceeds" message shows the length is rejected before
            // that element is read as an object.
            int count = fault == "definition-count" ? 65 : 129;
            JsonNode template = environment[name]![0]!.DeepClone();
            var large = new JsonArray();
            for (int index = 0; index < count - 1; index++) large.Add(template.DeepClone());
            large.Add("must-not-be-deserialized");
            environment[name] = large;
            break;
         }
         case "utf8": case "escaped-utf8": environment["instances"]![0]!["fieldId"] = new string('я', 33); break;
      }
      root["sector"]!["environment"] = environment;
      // Only the utf8 case uses the relaxed encoder, which leaves non-ASCII text unescaped; the
      // default encoder escapes it.
      string json = root.ToJsonString(new JsonSerializerOptions(JsonSerializerOptions.Default)
      { Encoder = fault == "utf8" ? JavaScriptEncoder.UnsafeRelaxedJsonEscaping : JavaScriptEncoder.Default });
      // Applied as a text edit, this relies on the section's base temperature serializing as
      // exactly 300 with no spaces; otherwise nothing is replaced and the load would succeed.
      if (fault == "overflow-number") json = json.Replace("\"temperatureK\":300", "\"temperatureK\":1e999");
      // Puts an explicit null environment before the real one, so the loader must detect the
      // duplicate key and not let either value win.
      if (fault == "duplicate-section") json = json.Replace("\"environment\":", "\"environment\":null,\"environment\":");
      string path = Path.Combine(Path.GetTempPath(), $"u2-field-{Guid.NewGuid():N}.json");
      try
      {
         File.WriteAllText(path, json);
         ArgumentException error = Assert.Throws<ArgumentException>(() => SectorConfigLoader.LoadFromFile(path))!;
         Assert.That(error.Message, Does.Contain(path).And.Contain("environment"));
         // The count faults must also state the reason, which separates them from a failure on the
         // string element.
         if (fault is "definition-count" or "instance-count")
            Assert.That(error.Message, Does.Contain("count exceeds"));
      }
      finally { File.Delete(path); }
   }

   /// <summary>
   /// Both forms of an empty environment load. Environment set to null before serialization loads
   /// back as null, and an explicit section with a base and empty arrays loads with no instances.
   /// </summary>
   [Test] public void LoaderAcceptsOmittedAndExplicitEmptyEnvironment()
   {
      LocationConfig loaded = WorldContentTestData.LoadPerekrestok();
      loaded.Sector!.Environment = null;
      string path = Path.Combine(Path.GetTempPath(), $"u2-field-{Guid.NewGuid():N}.json");
      try
      {
         File.WriteAllText(path, JsonSerializer.Serialize(loaded, ConfigJson.Options));
         Assert.That(SectorConfigLoader.LoadFromFile(path).Sector!.Environment, Is.Null);
         loaded.Sector!.Environment = new SectorEnvironmentConfig
         {
            Base = FieldDatasetAdmissionTests.Base(),
            Definitions = Array.Empty<FieldDefinition>(),
            Instances = Array.Empty<FieldInstance>(),
         };
         File.WriteAllText(path, JsonSerializer.Serialize(loaded, ConfigJson.Options));
         Assert.That(SectorConfigLoader.LoadFromFile(path).Sector!.Environment!.Instances, Is.Empty);
      }
      finally { File.Delete(path); }
   }
}
