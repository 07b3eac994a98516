/*
 * Measures wire sizes and send frequencies for world snapshots, owner F2 flight and readout data,
 * companion messages, removal history and recorded traces, and checks them against fixed byte
 * limits. WideSnapshotRows packs 300 consecutive snapshots for each combination of entity count,
 * flight flag and start tick, with start ticks chosen near the 32-bit boundary and larger values.
 * It asserts per-pack limits as it goes and collects one row per combination, which the wide-tick
 * test prints as JSON. HullRows derives per-second byte estimates for each hull from fixture
 * profiles. Measure replays a trace's base64 server events into a TraceRow and records the largest
 * size seen per reliable message kind in the caller's dictionary.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Google.Protobuf;
using System.Net.WebSockets;
using ALRALOR.Server.Config;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests;
using ALRALOR.Shared.Tests.Server;
using Entitas;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Network;

using Math = System.Math;

public sealed partial class F2TrafficBudgetTests
{
    /// <summary>
    /// Every assertion runs while rows are built, so a caller only reads the results; one row comes
    /// out per entity count, flight flag and start tick, 5 × 2 × 6 = 60 rows.
    /// </summary>
    internal static IReadOnlyList<WideSnapshotRow> WideSnapshotRows()
    {
        var rows = new List<WideSnapshotRow>();
        foreach (var entities in new[] { 0, 1, 10, 20, 30 })
        foreach (var flight in new[] { false, true })
        foreach (var tick in new[] { 0xFFFFFFFFuL, 0x1_0000_0000uL, 0x7_FFFF_FFFFuL,
                0x8_0000_0000uL, 0x8_0000_0001uL, 0xFFFF_FFFF_FED3uL })
        {
            var context = WorstFullContext();
            var visible = entities == 0 ? Array.Empty<VisibleSnapshotObject>() : WorstVisible(entities, true);
            // Each visible entity gets the maximum sequence, which the per-pack check then
            // requires on every packed entity.
            foreach (var item in visible.Where(item => item.Entity != null)) item.Entity!.LastProcessedSequence = SimulationTickRange.Max;
            var history = DepartedHistory(40, tick - 1, true);
            var connection = PackingConnection(context, 1);
            // Keys cover every visible object except the first, the owner; a packed non-owner
            // outside the visible set would make the indexers below throw KeyNotFoundException.
            var reliable = new Dictionary<SnapshotObjectKey, List<int>>(visible.Skip(1).ToDictionary(item => item.Key, _ => new List<int>()));
            var f2Bytes = new List<int>();
            var liveMax = 0;
            var syncMax = 0;
            // With no visible objects there is no owner to put first, so Pack must refuse with no
            // data; the loop below then runs zero times and the row keeps zero maxima.
            if (entities == 0)
            {
                var refused = WorldSnapshotPacker.Pack(visible, uint.MaxValue, tick, ulong.MaxValue, int.MaxValue, 300f, context, history, flight ? new F2OwnerBlocks { Flight = HudFlight(), Readout = WorstReadout(16) } : null, connection);
                Assert.That(refused.Success, Is.False);
                Assert.That(refused.Data, Is.Null);
                Assert.That(refused.Failure, Does.Contain("owner"));
            }
            for (var index = 0; index < (entities == 0 ? 0 : 300); index++)
            {
                var packedTick = tick + (ulong)index;
                // Flight is attached on every pack when the flag is set, readout only on every
                // fifth pack (index 0, 5, 10, ...).
                var result = Pack(visible, history, packedTick, context, flight ? new F2OwnerBlocks { Flight = HudFlight(), Readout = index % 5 == 0 ? WorstReadout(16) : null } : null, connection);
                Assert.That(result.Success, Is.True, result.Failure!);
                var bytes = result.Data!;
                var snapshot = ServerMessageProto.Parser.ParseFrom(bytes).WorldSnapshot;
                Assert.That(snapshot.Tick, Is.EqualTo(packedTick));
                Assert.That(snapshot.Entities[0].EntityId, Is.EqualTo(visible[0].Key.Id), "owner-first");
                Assert.That(snapshot.Entities.All(entity => entity.LastProcessedSequence == SimulationTickRange.Max), Is.True);
                Assert.That(snapshot.SectorConfig, Is.Null);
                Assert.That(snapshot.LocationConfig, Is.Null);
                // Each snapshot must carry exactly ten removed ids in total, entities and
                // asteroids combined.
                Assert.That(snapshot.RemovedEntityIds.Count + snapshot.RemovedAsteroidIds.Count, Is.EqualTo(10));
                Assert.That(bytes.Length, Is.LessThanOrEqualTo(1200));
                var companion = result.Companion;
                var companionBytes = companion?.ToByteArray().Length ?? 0;
                Assert.That(companionBytes, Is.LessThanOrEqualTo(240));
                liveMax = Math.Max(liveMax, bytes.Length);
                syncMax = Math.Max(syncMax, companionBytes);
                // One entry per pack: the flight field (tag 9), the readout field (tag 10) and the
                // companion size together form that tick's F2 cost.
                f2Bytes.Add(FieldBytes(snapshot.OwnerF2Flight, 9) + FieldBytes(snapshot.OwnerF2Readout, 10) + companionBytes);
                foreach (var entity in snapshot.Entities.Skip(1)) reliable[new SnapshotObjectKey(SnapshotObjectKind.Entity, entity.EntityId)].Add(index);
                foreach (var asteroid in snapshot.Asteroids) reliable[new SnapshotObjectKey(SnapshotObjectKind.Asteroid, asteroid.EntityId)].Add(index);
            }
            // Ships and asteroids are held to different limits through the last two MeetsFrequency
            // arguments: 4 and 8 for ships, 1 and 30 for asteroids.
            foreach (var pair in reliable)
            {
                var ship = pair.Key.Kind == SnapshotObjectKind.Entity;
                Assert.That(MeetsFrequency(pair.Value, 60, 240, ship ? 4 : 1, ship ? 8 : 30), Is.True, $"wide tick={tick}, ships={entities}, f2={flight}: floor {pair.Key}");
            }
            // Sliding 30-entry windows over the 300 per-pack entries: starts 0..270 give 271
            // windows, the last covering entries 270..299; with no entities the list is empty and
            // every sum is 0.
            var bps = Enumerable.Range(0, 271).Select(start => f2Bytes.Skip(start).Take(30).Sum()).Max();
            Assert.That(bps, Is.LessThanOrEqualTo(3000));
            // Builds the initial context message with an empty location config and the legacy base
            // environment; it must carry no sky data and fit in 64 KiB.
            var initial = ContextEnvironmentWire.Build(context, new SectorConfigProto { SectorId = context.SectorId }, new LocationConfigProto(), new SimulationClock(tick).Binding, SectorEnvironmentRuntime.Create(null, SectorEnvironmentRuntime.LegacyBaseEnvironment()));
            var initialBytes = initial.ToByteArray().Length;
            Assert.That(initial.ContextConfig.SectorConfig.Sky, Is.Null, "обязательный sky-OFF baseline");
            Assert.That(initial.SkyInputs, Is.Null);
            Assert.That(initialBytes, Is.LessThanOrEqualTo(64 * 1024));
            // Size of a client ACK that carries the start tick and the worst-case context triple.
            var ackBytes = new ClientMessageProto { ControlContext = WorstContextTriple(context), Ack = new ClientAckProto { LastReceivedTick = tick } }.ToByteArray().Length;
            rows.Add(new WideSnapshotRow(entities, flight, tick, liveMax, syncMax, bps, initialBytes, ackBytes, initial.ContextConfig.SectorConfig.Sky != null, entities > 0));
        }
        return rows;
    }

    [Test]
    public void WideTicksPreserveB1MatrixFloorsOwnerFirstAndBudgets()
    {
        // The assertions happen inside WideSnapshotRows; this only writes each row as one JSON
        // line to the test output.
        foreach (var row in WideSnapshotRows()) TestContext.WriteLine(JsonSerializer.Serialize(row));
    }

    [TestCaseSource(typeof(F2CompanionCodecTests), nameof(F2CompanionCodecTests.WideTicks))]
    public void RemovalHistoryUsesFullInclusiveAck(ulong tick)
    {
        // Граница существования хвоста: tick>=2 (tick-1>=1), tick<2^48-1 (tick+1 ещё представляём).
        if (tick < 2) tick = 2;
        // Max-1 becomes Max-2, so tick+1 in the later RemovalsFor calls stays below Max.
        if (tick == SimulationTickRange.Max - 1) tick -= 1;
        // Eleven objects departed at tick-1; the first RemovalsFor(tick) must yield ten of them,
        // all marked as first sent at tick.
        var history = DepartedHistory(11, tick - 1, true);
        var first = history.RemovalsFor(tick).ToArray();
        Assert.That(first, Has.Length.EqualTo(10));
        Assert.That(first.All(item => item.FirstSentTick == tick), Is.True);
        // An ACK of tick-1 is older than the first send, so the same ten removals repeat; acking
        // tick itself clears them and leaves one.
        history.HandleAck(tick - 1);
        Assert.That(history.RemovalsFor(tick + 1), Is.EqualTo(first));
        history.HandleAck(tick);
        Assert.That(history.RemovalsFor(tick + 1), Has.Count.EqualTo(1));
        Assert.That(history.LastAckedTick, Is.EqualTo(tick));
        // Below 2^32 this repeats the same ACK; above it, the truncated value is smaller and must
        // not pull LastAckedTick back.
        history.HandleAck(unchecked((uint)tick));
        Assert.That(history.LastAckedTick, Is.EqualTo(tick), "low32 alias не двигает ACK назад");
    }

    /// <summary>
    /// Compacts the bytes in place, dropping a CR only when an LF follows it, so a lone CR is kept.
    /// Example: 61 0D 0A 62 becomes 61 0A 62, and the array is then shrunk to the 3 written bytes.
    /// </summary>
    private static byte[] ReadAllBytesWithLf(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var output = 0;
        for (var index = 0; index < bytes.Length; index++)
        {
            if (bytes[index] == 13 && index + 1 < bytes.Length && bytes[index + 1] == 10) continue;
            bytes[output++] = bytes[index];
        }
        Array.Resize(ref bytes, output);
        return bytes;
    }
    private static int Size(IMessage m, int tag) => FieldBytes(m, tag);
    private static List<HullRow> HullRows()
    {
        // Ship catalogs and the f1 preset are loaded before any fixture profile is packaged.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"), null);
        var rows = new List<HullRow>();
        // Only fixtures whose name ends in /start and that have package bytes are measured; the
        // hull label is the part of the name before the first slash.
        foreach (var fixture in F2AnchorFixtures.All().Where(x => x.Name.EndsWith("/start", StringComparison.Ordinal) && x.PackageBytes != null))
        {
            var package = F2ShipDescriptorWire.Package(fixture.Profile, F2ProfileUse.Qualification);
            var descriptor = F2ShipDescriptorWire.Message(package).CalculateSize();
            var schedule = Size(F2FlightWire.Schedule(F2FlightSchedule.Flat(1_000, fixture.Store.Availability(fixture.Key))), 9);
            var flight = Size(WorstFlight(), 9);
            var readout = Size(F2FlightWire.Readout(fixture.Store.Readout(fixture.Key, 1_761_500_000_000L, 1_000)), 10);
            var compact = F2FlightWire.Companion(0xFFFF_FFFF_FFD1uL, WorstFlight(), WorstReadout(package.ModuleIds.Length)).CalculateSize();
            // Per-second estimates: schedule or flight sent 30 times plus readout 6 times, and the
            // companion as 6 sends with a readout plus 24 without, 30 in total.
            rows.Add(new HullRow(fixture.Name.Split('/')[0], package.ModuleIds.Length, package.Bytes.Length, descriptor, schedule, flight, readout, (schedule * 30) + (readout * 6), (flight * 30) + (readout * 6), (compact * 6) + (F2FlightWire.Companion(0xFFFF_FFFF_FFD1uL, WorstFlight(), null).CalculateSize() * 24)));
        }
        return rows;
    }
    private static bool Advancing(ServerMessageProto m) => m.ConnectionAccepted != null || m.FleetSwitchResult != null || m.SectorMigration != null;
    internal static TraceRow Measure(F2NetworkTraceHarness.Trace trace, Dictionary<string, int> reliable)
    {
        // Only server events are kept; each is decoded from base64 and parsed, keeping its byte
        // length and time.
        var parsed = trace.events.Where(e => e.kind == "server").Select(e => (data: Convert.FromBase64String(e.b64), atMs: e.atMs)).Select(x => (message: ServerMessageProto.Parser.ParseFrom(x.data), length: x.data.Length, atMs: x.atMs)).ToList();
        var descriptors = 0; var decisive = 0; var snapshots = 0; var late = 0; var over = 0; var separateF2 = 0; var companion = 0; var companionMax = 0; var bytes = 0;
        var ownerTicks = new List<ulong>();
        ulong firstSnapshot = 0;
        foreach (var item in parsed)
        {
            var m = item.message; var length = item.length;
            // The largest size per advancing message case goes into the caller's dictionary, so
            // repeated calls accumulate maxima across traces.
            if (Advancing(m)) reliable[m.MessageCase.ToString()] = Math.Max(reliable.GetValueOrDefault(m.MessageCase.ToString()), length);
            // The else-if chain puts each message in one category: descriptor, restart result,
            // non-empty companion, then snapshot. A companion counts its whole length and adds its
            // tick only when the decoded payload has a readout.
            if (m.F2ShipDescriptor != null) { descriptors++; bytes += length; reliable["F2ShipDescriptor"] = Math.Max(reliable.GetValueOrDefault("F2ShipDescriptor"), length); }
            else if (m.F2RestartResult != null) reliable["F2RestartResult"] = Math.Max(reliable.GetValueOrDefault("F2RestartResult"), length);
            else if (!m.F2OwnerCompanion.IsEmpty) { companion++; bytes += length; companionMax = Math.Max(companionMax, length); if (F2CompanionCodec.Decode(m.F2OwnerCompanion).Readout != null) ownerTicks.Add(F2CompanionCodec.Decode(m.F2OwnerCompanion).Tick); }
            else if (m.WorldSnapshot != null)
            {
                // The first non-zero snapshot tick is kept, since zero stands for unset.
                snapshots++; firstSnapshot = firstSnapshot == 0 ? m.WorldSnapshot.Tick : firstSnapshot;
                late = Math.Max(late, length);
                // Only the F2 fields of a snapshot count toward the byte total, not its whole
                // length.
                var f2 = FieldBytes(m.WorldSnapshot.OwnerF2Flight, 9) + FieldBytes(m.WorldSnapshot.OwnerF2Readout, 10);
                bytes += f2;
                // Snapshots above 1200 bytes are split by whether they carry any F2 field bytes.
                if (length > 1200) { over++; if (f2 > 0) separateF2++; else decisive++; }
                if (m.WorldSnapshot.OwnerF2Readout != null) ownerTicks.Add(m.WorldSnapshot.Tick);
            }
        }
        var ticks = ownerTicks.Distinct().OrderBy(t => t).ToList();
        // For each readout tick t, counts the readout ticks in [t, t+30); ticks 100, 110, 129 and
        // 130 give 3 at t=100.
        var maxPerSecond = ticks.Count == 0 ? 0 : ticks.Max(t => ticks.Count(x => x >= t && x < t + 30));
        // Ticks from the first snapshot to the first readout, or -1 when no readout arrived.
        var immediateTicks = ticks.Count == 0 ? -1 : (int)(ticks[0] - firstSnapshot);
        // At 30 ticks per second, 90 ticks and 4500 bytes give 1500 bytes per second.
        var seconds = trace.ticks / 30.0;
        return new TraceRow(trace.name, trace.hull, trace.ticks, snapshots, late, over, separateF2, decisive, companion, companionMax, descriptors, bytes, (int)Math.Round(bytes / seconds), maxPerSecond, immediateTicks);
    }
}
