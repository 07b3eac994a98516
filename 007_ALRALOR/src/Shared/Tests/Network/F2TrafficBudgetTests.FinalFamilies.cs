/*
 * Checks the byte budget for owner F2 data and field environment messages, and builds the fixtures
 * behind those checks. CompanionSameTick runs F2FlightWire.Place over ten ticks on one connection
 * and checks where flight and readout blocks end up. FinalFamilyRuntime builds a sector runtime
 * from a rotating set of fourteen field templates. FinalFieldEnvelopeRows uses that runtime to
 * build initial, preview and checkpoint messages, round-trips them through the protobuf parser and
 * records their sizes. The receipt test serializes those rows, surface rows, cadence measurements
 * and source hashes to JSON and compares the result with a file on disk.
 */
using System.Linq;
using System.Net;
using System.Text.Json;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Fields;
using ALRALOR.Shared.Tests.Server;

namespace ALRALOR.Shared.Tests.Network;

public sealed partial class F2TrafficBudgetTests
{
    [Test]
    public void CompanionSameTick()
    {
        // The same connection and context are reused for all ten ticks, so any state Place keeps
        // on the connection carries from one tick to the next.
        var c = new ClientConnection(1, new IPEndPoint(IPAddress.Loopback, 1), null);
        var ctx = new ControlContextProto { SessionGeneration = "s", Version = 1, ShipInstanceId = "x", EntityId = 1, ClientId = 1 };
        var ticks = new List<(ulong tick, bool flight, bool readout)>();
        for (ulong tick = 1; tick <= 10; tick++)
        {
            // Each tick gets a fresh snapshot stamped with the current tick, and a decoded
            // companion's Tick must match it.
            var msg = SnapshotWithBase(1199, ctx);
            msg.WorldSnapshot.Tick = tick;
            // Flight is offered on every tick, but readout only when tick % 5 == 0, which means
            // ticks 5 and 10.
            var owner = new F2OwnerBlocks { Flight = HudFlight(), Readout = tick % 5 == 0 ? WorstReadout(16) : null };
            var placed = F2FlightWire.Place(msg, owner, c, tick);
            // The placed snapshot is parsed back from its bytes and must carry no OwnerF2Flight,
            // so F2 data may travel only in the companion.
            Assert.That(ServerMessageProto.Parser.ParseFrom(placed.Data).WorldSnapshot.OwnerF2Flight, Is.Null, "режим (б): в снимке F2 нет");
            if (placed.Companion != null)
            {
                Assert.That(F2CompanionCodec.Decode(placed.Companion.F2OwnerCompanion).Tick, Is.EqualTo(tick));
            }

            // The null-conditional chain gives false for both flags when no companion was produced
            // or nothing was decoded.
            ticks.Add((tick, F2CompanionCodec.Decode(placed.Companion?.F2OwnerCompanion)?.Flight != null,
                F2CompanionCodec.Decode(placed.Companion?.F2OwnerCompanion)?.Readout != null));
        }

        // Prints one token per tick, such as "4:F-" or "5:FR", for inspection.
        TestContext.WriteLine(string.Join(" ", ticks.Select(t =>
            $"{t.tick}:{(t.flight ? "F" : "-")}{(t.readout ? "R" : "-")}")));
        Assert.That(ticks.Count(t => t.flight), Is.GreaterThanOrEqualTo(5), "данные полёта не реже чем в каждом втором такте");
        // Starts at i = 1 and compares each tick with the one before it, so no two consecutive
        // ticks may both lack flight.
        for (var i = 1; i < ticks.Count; i++)
        {
            Assert.That(ticks[i].flight || ticks[i - 1].flight, Is.True, $"такт {ticks[i].tick}: полёт в этом или прошлом такте");
        }

        // On readout ticks 5 and 10, the companion must carry both blocks together.
        Assert.That(ticks.Where(t => t.tick % 5 == 0).All(t => t.flight && t.readout),
            Is.True, "в такте показаний — оба блока");
    }

    /// <summary>
    /// Builds count field instances. "static" keeps every instance on StaticDrift, "mixed" gives
    /// templates with definition index 3 or lower a harmonic motion, and "moving-max-record" uses
    /// template 8 for every instance. singleVariant shifts where the template rotation starts.
    /// </summary>
    internal static SectorEnvironmentRuntime FinalFamilyRuntime(int count, string mode, int singleVariant = 0)
    {
        // Starts from the base section config and replaces its definitions with seven, one or two
        // per family.
        var config = FieldFamiliesA2Tests.Section(false);
        config.Definitions = new[]
        {
            new FieldDefinition(FieldDefinitionId(0), FieldFamily.Thermal, new ThermalPayload(40)),
            new FieldDefinition(FieldDefinitionId(1), FieldFamily.Thermal, new ThermalPayload(-20)),
            new FieldDefinition(FieldDefinitionId(2), FieldFamily.SolarWind, new SolarWindPayload(4)),
            new FieldDefinition(FieldDefinitionId(3), FieldFamily.ResistiveMedium, new ResistancePayload(2)),
            new FieldDefinition(FieldDefinitionId(4), FieldFamily.Dust, new DustPayload()),
            new FieldDefinition(FieldDefinitionId(5), FieldFamily.EmStorm, new EmStormPayload()),
            new FieldDefinition(FieldDefinitionId(6), FieldFamily.ResourceArea, new ResourceAreaPayload()),
        };
        // Each tuple holds a definition index, a shape, an optional int that only the solar wind
        // annuli set (to 1 and -1), and an optional per-instance payload.
        var templates = new (int, FieldShape, int?, FieldInstancePayload?)[]
        {
            (0, new AnnulusShape(5, 100), (int?)null, (FieldInstancePayload?)null),
            (0, new CircleShape(100), (int?)null, (FieldInstancePayload?)null),
            (1, new EllipseShape(100, 50, System.Math.PI / 2), (int?)null, (FieldInstancePayload?)null),
            (2, new AnnulusShape(5, 100), (int?)1, (FieldInstancePayload?)null),
            (2, new AnnulusShape(5, 100), (int?)-1, (FieldInstancePayload?)null),
            (2, new StripShape(100, 0, 40), (int?)null, (FieldInstancePayload?)null),
            (3, new CircleShape(100), (int?)null, (FieldInstancePayload?)null),
            (3, new AnnulusShape(5, 100), (int?)null, (FieldInstancePayload?)null),
            (3, new EllipseShape(100, 50, 1), (int?)null, (FieldInstancePayload?)null),
            (4, new CircleShape(100), (int?)null, (FieldInstancePayload?)new DustInstancePayload(3)),
            (4, new EllipseShape(100, 50, 1), (int?)null, (FieldInstancePayload?)new DustInstancePayload(3)),
            (5, new EllipseShape(100, 50, 1), (int?)null, (FieldInstancePayload?)new EmStormInstancePayload(30)),
            (6, new EllipseShape(100, 100, 0), (int?)null, (FieldInstancePayload?)new ResourceAreaInstancePayload(ResourceAreaContent.Ore, 12, 3, 2)),
            (6, new EllipseShape(100, 50, 1), (int?)null, (FieldInstancePayload?)new ResourceAreaInstancePayload(ResourceAreaContent.Debris, 24, 6, 4)),
        };
        config.Instances = Enumerable.Range(0, count).Select(n =>
        {
            // For example, count 3 with singleVariant 2 uses templates 2, 3 and 4, and n = 13 with
            // singleVariant 0 uses template 13.
            var t = mode == "moving-max-record" ? templates[8] : templates[(n + singleVariant) % templates.Length];
            // Dust, EM storm and resource area instances (indices 4 to 6) stay static even in
            // moving modes.
            var mobile = mode != "static" && t.Item1 <= 3;
            var offset = t.Item2 is AnnulusShape || t.Item2 is StripShape;
            // The id is n in three digits padded to 64 chars, e.g. 7 becomes "007" followed by 61
            // 'x'. Annulus and strip shapes, and resource areas, pass null instead of .5, and only
            // annulus and strip shapes pass 2 for the next argument.
            return new FieldInstance(n.ToString("D3").PadRight(64, 'x'), FieldDefinitionId(t.Item1), new Vector2(10, -20), t.Item2,
                mobile ? new HarmonicTranslation(8, 8, 0, 3, 12, 0) : new StaticDrift(), t.Item3, offset || t.Item1 == 6 ? null : .5, offset ? 2 : null, t.Item4);
        }).ToArray();
        return SectorEnvironmentRuntime.Create(config, config.Base);
    }

    private static IReadOnlyList<FinalFieldEnvelopeRow> FinalFieldEnvelopeRows()
    {
        var rows = new List<FinalFieldEnvelopeRow>();
        var context = WorstFullContext();
        // A 128-char ship instance id enlarges the context carried by every message built below.
        context.ShipInstanceId = new string('i', 128);
        var world = WorstWorldMessages(1).Item1.WorldSnapshot;
        var sector = world.SectorConfig.Clone();
        sector.SectorId = context.SectorId;
        sector.Sky = null;
        var binding = new SimulationClock().Binding;
        // Counts 0, 1, 127 and 128 across three modes. For count 1 in "static" and "mixed" modes,
        // all 14 variants run so each template appears alone once. Otherwise only variant 0 runs,
        // giving 38 rows in all.
        foreach (var count in new[] { 0, 1, 127, 128 })
            foreach (var mode in new[] { "static", "mixed", "moving-max-record" })
                foreach (var variant in Enumerable.Range(0, count == 1 && mode != "moving-max-record" ? 14 : 1))
                {
                    var runtime = FinalFamilyRuntime(count, mode, variant);
                    // Each message is serialized and parsed again before staging, so staging works
                    // on decoded wire data rather than the built object.
                    var initial = ContextEnvironmentWire.Build(context, sector, world.LocationConfig.Clone(), binding, runtime);
                    var stagedInitial = ContextEnvironmentWire
                        .Stage(ServerMessageProto.Parser.ParseFrom(initial.ToByteArray()), EnvironmentContextToken.Active(7, context));
                    var preview = new ServerMessageProto
                    {
                        ControlContext = FieldCheckpointWire.Ordinary(context),
                        SectorPreview = ContextEnvironmentWire.BuildPreview(context.SectorId, 3, sector, binding, runtime),
                    };
                    var stagedPreview = ContextEnvironmentWire
                        .StagePreview(ServerMessageProto.Parser.ParseFrom(preview.ToByteArray()).SectorPreview,
                            EnvironmentContextToken.Preview(7, context, 3, context.SectorId, 1, 1));
                    // The staged preview must rebuild a runtime with the same hash as the source.
                    Assert.That(stagedPreview.Runtime.Sha256, Is.EqualTo(runtime.Sha256));
                    var checkpoint = FieldCheckpointWire.Build(context, runtime, binding, SimulationTickRange.Stop);
                    var evaluator = new CanonicalFieldEvaluator(runtime.CanonicalBytes, runtime.Sha256);
                    // Moving fields are evaluator positions plus one, so checkpoint indices are
                    // one-based. For example, positions 0 and 2 become 1 and 3.
                    var moving = Enumerable.Range(0, evaluator.Count).Where(evaluator.IsMoving).Select(n => n + 1).ToArray();
                    // The checkpoint must list exactly the moving fields, in that order.
                    Assert.That(checkpoint.FieldCheckpoint.Fields.Select(f => (int)f.Index), Is.EqualTo(moving));
                    // Receive is only checked when the checkpoint carries fields.
                    if (moving.Length > 0)
                    {
                        Assert.That(FieldCheckpointWire.TryReceive(ServerMessageProto.Parser.ParseFrom(checkpoint.ToByteArray()),
                            stagedInitial, SimulationTickRange.Stop, out var reason), Is.True, reason);
                    }

                    var schedule = new DynamicFieldCheckpointSchedule(runtime, binding);
                    schedule.Start(281474976710624);
                    // The schedule must produce a message exactly when some field moves. perField
                    // stays 0 otherwise.
                    Assert.That(schedule.TryBuild(context, SimulationTickRange.Stop, out var scheduled), Is.EqualTo(moving.Length > 0));
                    var perField = scheduled == null ? 0 : scheduled.ToByteArray().Length;
                    // The size of a message holding only the control context is the base of the
                    // framing bound.
                    var targeted = new ServerMessageProto { ControlContext = checkpoint.ControlContext }.ToByteArray().Length;
                    var records = checkpoint.FieldCheckpoint.Fields.ToDictionary(f => f.Index, f => FieldBytes(f, 4));
                    const int targetedFramingBound = 64;
                    const int perFieldFramingBound = 103;
                    // For example, with targeted = 200 and 128 moving fields, bound = 200 + 64 +
                    // 103 × 128 = 13448.
                    var bound = targeted + targetedFramingBound + perFieldFramingBound * moving.Length;
                    Assert.That(checkpoint.ToByteArray().Length, Is.LessThanOrEqualTo(bound));
                    Assert.That(runtime.CanonicalBytes.Length, Is.LessThanOrEqualTo(32768));
                    Assert.That(initial.ToByteArray().Length, Is.LessThanOrEqualTo(65536));
                    Assert.That(preview.ToByteArray().Length, Is.LessThanOrEqualTo(65536));
                    Assert.That(checkpoint.ToByteArray().Length, Is.LessThanOrEqualTo(65536));
                    // Groups the checkpoint records by family and shape and keeps the largest
                    // record size per group.
                    var top = checkpoint.FieldCheckpoint.Fields.GroupBy(f =>
                    {
                        var field = FieldCheckpointWire.Read(f);
                        return field.Family + "/" + field.Shape;
                    }).ToDictionary(g => g.Key, g => g.Max(f => records[f.Index]));
                    // The runtime hash is stored as lowercase hex so rows compare as plain text.
                    rows.Add(new FinalFieldEnvelopeRow(count, mode, variant, Convert.ToHexString(runtime.Sha256).ToLowerInvariant(),
                        runtime.CanonicalBytes.Length, targeted, initial.ToByteArray().Length, preview.ToByteArray().Length,
                        moving.Length, checkpoint.ToByteArray().Length, perField, records.Values.DefaultIfEmpty(0).Max(), bound, top));
                }

        return rows;
    }

    [Category("LeftOut")]
    [Test]
    public async Task FinalMixedFamilyTrafficBudgetReceipt()
    {
        var envelopes = FinalFieldEnvelopeRows();
        var surfaces = SurfacePackingRows();
        var cadence = new List<DynamicFieldSyncTests.CadenceRow>();
        // 3 latencies × 2 congestion states × 3 motion values give 18 cadence rows, each on a
        // 128-instance mixed runtime.
        foreach (var latency in new[] { 0, 30, 60 })
            foreach (var congestion in new[] { false, true })
                foreach (var motion in new[] { 30, 150, 300 })
                    cadence.Add(await DynamicFieldSyncTests.MeasureCadence(motion, latency, congestion, 1, FinalFamilyRuntime(128, "mixed")));
        var root = SectorTestPaths.RepoRoot();
        // Each listed source file is hashed, so a change to any of them changes the receipt text.
        var hashes = new[] { "src/shared/Proto/ecs.proto", "src/shared/Proto/FieldCheckpointWire.cs", "src/shared/Tests/Network/F2TrafficBudgetTests.FinalFamilies.cs", "src/shared/Tests/Network/F2TrafficBudgetTests.AsteroidSurface.cs", "src/shared/Tests/Server/DynamicFieldSyncTests.cs" }
            .ToDictionary(p => p, p => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(ReadAllBytesWithLf(Path.Combine(root, p)))).ToLowerInvariant());
        // CRLF is replaced by LF and a final newline is added, so the text does not depend on the
        // platform's newline.
        var text = JsonSerializer.Serialize(new
        {
            unit = "bytes",
            branch = "f3-final-mixed-family-part-a-sky-off",
            baseline = "86cd8ea9cd1499b77cae42e1dfcefe2a8a2e8e37",
            sources = hashes,
            recordBudget = 2,
            flightFixedEncodedMax = 31u,
            initialResidualBytes = 1200,
            targetedNoFieldBytes = 1100,
            payloadMax = 65536,
            fieldRecordMax = 240,
            checkpointFields128Max = 3000,
            atLeastOneAtEveryNTicks = 30,
            readoutIntervalTicks = 8,
            envelopes,
            surfaces,
            cadence,
            platformOptional = true,
        }, Json).Replace("\r\n", "\n") + "\n";
        var path = Path.Combine(root, FinalEvidenceDir, "f2-traffic-budget.json");
        TestContext.WriteLine(text);
        // The receipt file is written only when this variable is exactly "1".
        if (Environment.GetEnvironmentVariable("U2_F2_WRITE_RECEIPT") == "1")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        // A missing file fails the test, so the first run needs the variable set.
        Assert.That(File.Exists(path), Is.True, "Нужен запуск U2_F2_WRITE_RECEIPT=1");
        // Compares the file's bytes with the fresh text, so any change in rows, constants or
        // hashed sources fails until the receipt is written again.
        if (File.Exists(path))
            Assert.That(ReadAllBytesWithLf(path), Is.EqualTo(System.Text.Encoding.UTF8.GetBytes(text)), "Квитанция не соответствует candidate");
    }

}
