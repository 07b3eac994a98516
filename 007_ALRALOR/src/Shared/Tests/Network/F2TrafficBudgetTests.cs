/*
 * Integration tests that pack world snapshots carrying asteroid surface kinds and an optional
 * owner HUD companion, and check byte caps, owner placement and how often each visible object is
 * sent. SurfacePackingRows sweeps a grid of ship density, rock count, surface flag, HUD flag and
 * rock motion, runs 300 ticks through Pack with one ClientStateHistory per combination, asserts
 * the limits on every tick and returns one metrics row per combination. The remaining helpers
 * build worst-case control contexts and HUD payloads for those packs. SetUp loads the ship catalog
 * and presets that WorstFullContext needs, and TearDown resets both static catalogs after each
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Server.Config;
using ALRALOR.Shared;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Network;

using Math = System.Math;

[TestFixture]
[Category("Integration")]
public sealed partial class F2TrafficBudgetTests
{
    private const string FinalEvidenceDir = "docs/baselines/2026-11-15-f3-families-final";
    internal const string EvidenceDir = "docs/baselines/2026-10-28-f2-protocol-prediction";
    private static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, WriteIndented = true,
    };

    /// <summary>
    /// Builds 3 × 4 × 2 × 2 × 3 = 144 rows, one per combination, and fails on the first combination
    /// that breaks a limit. A combination starts from cloned entities and newly built rocks, so
    /// position changes made during its 300 ticks do not carry into the next one.
    /// </summary>
    internal static IReadOnlyList<SurfacePackingRow> SurfacePackingRows()
    {
        var rows = new List<SurfacePackingRow>();
        var visibleByDensity = new[] { 1, 4, 31 }.ToDictionary(
            density => density,
            density => WorstVisible(density).Where(v => v.Entity != null).ToArray());
        foreach (var density in new[] { 1, 4, 31 })
            foreach (var rockCount in new[] { 0, 1, 29, 30 })
                foreach (var surface in new[] { false, true })
                    foreach (var hud in new[] { false, true })
                        foreach (var motion in new[] { "static", "mixed", "moving" })
                        {
                            const ulong start = 281_474_976_710_355UL;
                            var full = WorstFullContext();
                            var visible = visibleByDensity[density].Select(v =>
                                new VisibleSnapshotObject(v.Entity!.Clone(), v.DistanceSquared)).ToList();
                            for (var r = 0; r < rockCount; r++)
                            {
                                // unchecked((uint)(-1 - r)) counts down from uint.MaxValue (r = 0
                                // gives uint.MaxValue, r = 1 gives uint.MaxValue - 1), so rock ids
                                // stay distinct from each other.
                                AsteroidProto rock = new()
                                {
                                    EntityId = unchecked((uint)(-1 - r)),
                                    Position = new Vector2Proto { X = r + 1, Y = 2 },
                                    RadiusM = 50, AsteroidType = 2, Rotation = 1,
                                };
                                if (motion == "moving" || (motion == "mixed" && r % 2 == 1))
                                {
                                    rock.Velocity = new Vector2Proto { X = 3, Y = 4 };
                                    rock.AngularVelocity = 2;
                                }
                                if (surface)
                                    rock.SurfaceKind = (uint)(r % 16 + 1);
                                // Comparing against a copy without the field proves that a surface
                                // kind adds exactly 2 bytes to each rock, the figure recorded in
                                // the row's last column.
                                AsteroidProto coordinate = rock.Clone();
                                coordinate.ClearSurfaceKind();
                                Assert.That(rock.CalculateSize() - coordinate.CalculateSize(),
                                    Is.EqualTo(surface ? 2 : 0));
                                visible.Add(new VisibleSnapshotObject(rock, 100 + r));
                            }
                            var history = new ClientStateHistory();
                            var current = PackingConnection(full);
                            // The first visible object is the owner and is asserted to be first on
                            // the wire, so only the others are tracked; each value is the last
                            // tick the object was sent, starting at 0.
                            var warmVisible = visible.Skip(1).ToDictionary(v => v.Key, _ => 0);
                            var gaps = warmVisible.Keys.ToDictionary(key => key, _ => 0);
                            var kinds = new HashSet<uint>();
                            var f2Bytes = new List<int>();
                            var maxBytes = 0;
                            var maxCompanion = 0;
                            var overCap = 0;
                            var maxVisibleRocks = 0;
                            var minVisibleRocks = rockCount;
                            for (var tick = 1; tick <= 300; tick++)
                            {
                                foreach (var rock in visible.Where(v => v.Asteroid?.Velocity != null))
                                    rock.Asteroid!.Position.X += 1;
                                // Ticks run upward from start, one per iteration. With the HUD on,
                                // a flight schedule goes out every tick and the full readout only
                                // when tick % 5 == 1 (ticks 1, 6, 11…).
                                var result = Pack(visible, history, start + (ulong)(tick - 1), full,
                                    hud ? new() { Flight = HudFlight(), Readout = tick % 5 == 1 ? WorstReadout() : null } : null,
                                    current);
                                Assert.That(result.Success, Is.True, result.Failure);
                                var wire = ServerMessageProto.Parser.ParseFrom(result.Data!).WorldSnapshot;
                                Assert.That(wire.Entities[0].EntityId, Is.EqualTo(visible[0].Key.Id));
                                Assert.That(wire.Asteroids.Count, Is.LessThanOrEqualTo(30));
                                Assert.That(AsteroidSurfaceWire.IsValid(wire), Is.True);
                                foreach (var entity in wire.Entities.Skip(1))
                                {
                                    var key = new SnapshotObjectKey(SnapshotObjectKind.Entity, entity.EntityId);
                                    // The gap is the number of ticks since the object was last
                                    // sent; an object sent at ticks 3 and 9 records 6.
                                    gaps[key] = Math.Max(gaps[key], tick - warmVisible[key]);
                                    warmVisible[key] = tick;
                                }
                                foreach (var rock in wire.Asteroids)
                                {
                                    var expected = visible.Single(v => v.Asteroid != null && v.Key.Id == rock.EntityId).Asteroid!;
                                    Assert.That(rock.HasSurfaceKind, Is.EqualTo(surface));
                                    if (surface)
                                    {
                                        Assert.That(rock.SurfaceKind, Is.EqualTo(expected.SurfaceKind));
                                        kinds.Add(rock.SurfaceKind);
                                    }
                                    var key = new SnapshotObjectKey(SnapshotObjectKind.Asteroid, rock.EntityId);
                                    gaps[key] = Math.Max(gaps[key], tick - warmVisible[key]);
                                    warmVisible[key] = tick;
                                }
                                // Runs every tick, so an object never sent fails at tick 31 for
                                // asteroids or tick 9 for other entities.
                                foreach (var old in warmVisible)
                                {
                                    var maxGap = old.Key.Kind == SnapshotObjectKind.Asteroid ? 30 : 8;
                                    Assert.That(tick - old.Value, Is.LessThanOrEqualTo(maxGap),
                                        $"{density}/{rockCount}/{surface}/{hud}/{motion}: starvation {old.Key}, tick={tick}");
                                    Assert.That(gaps[old.Key], Is.LessThanOrEqualTo(maxGap),
                                        $"max-gap {old.Key}");
                                }
                                // The companion must fit in 240 bytes and the snapshot in 1200
                                // bytes; ticks above 1100 bytes are only counted in overCap.
                                var total = result.Companion?.ToByteArray().Length ?? 0;
                                Assert.That(result.Data!.Length, Is.LessThanOrEqualTo(1200));
                                Assert.That(total, Is.LessThanOrEqualTo(240));
                                maxBytes = Math.Max(maxBytes, result.Data.Length);
                                if (result.Data.Length > 1100) overCap++;
                                maxCompanion = Math.Max(maxCompanion, total);
                                maxVisibleRocks = Math.Max(maxVisibleRocks, wire.Asteroids.Count);
                                minVisibleRocks = Math.Min(minVisibleRocks, wire.Asteroids.Count);
                                // The per-tick HUD cost is the encoded size of snapshot fields 9
                                // and 10 plus the companion bytes.
                                f2Bytes.Add(FieldBytes(wire.OwnerF2Flight, 9)
                                    + FieldBytes(wire.OwnerF2Readout, 10) + total);
                            }
                            // Starts 0 to 270 with Take(30) cover every 30-tick window of the 300
                            // ticks; the last window is ticks 271 to 300. The busiest window must
                            // stay within 3000 bytes.
                            var bps = Enumerable.Range(0, 271).Max(from => f2Bytes.Skip(from).Take(30).Sum());
                            Assert.That(bps, Is.LessThanOrEqualTo(3_000));
                            if (surface && rockCount >= 16)
                                Assert.That(kinds.Count, Is.EqualTo(16));
                            // Largest serialized size of a single moving rock, measured after the
                            // final tick's position changes, or 0 when no rock is moving.
                            var maxWireRocks = visible
                                .Where(v => v.Asteroid != null && v.IsMoving)
                                .Select(v => v.Asteroid!.CalculateSize())
                                .DefaultIfEmpty(0)
                                .Max();
                            // Size of one message that carries every visible rock at once with the
                            // owner and the full context. It is recorded next to the packed
                            // maximum, so the row shows how far the rocks alone would exceed it.
                            var maxAsteroids = new ServerMessageProto
                            {
                                ControlContext = FieldCheckpointWire.Ordinary(full),
                                WorldSnapshot = new WorldSnapshotProto
                                {
                                    Tick = 281_474_976_710_654,
                                    TimestampMs = 9_288_674_231_451_582,
                                    SectorId = 1,
                                    SpeedOfLightMps = 300,
                                    Entities = { visible[0].Entity!.Clone() },
                                    Asteroids = { visible.Where(v => v.Asteroid != null).Select(v => v.Asteroid!) },
                                },
                            }.ToByteArray().Length;
                            rows.Add(new SurfacePackingRow(density, rockCount, surface, hud, motion, 300,
                                start, minVisibleRocks, maxVisibleRocks, maxAsteroids, maxBytes,
                                overCap, maxCompanion, bps,
                                V30PackingHarness.MaxPackingGap(gaps, SnapshotObjectKind.Asteroid), maxWireRocks,
                                V30PackingHarness.MaxPackingGap(gaps, SnapshotObjectKind.Entity),
                                kinds.Count,
                                surface && rockCount > 0 ? 2 : 0));
                        }
        return rows;
    }

    /// <summary>
    /// Only prints the rows; every assertion runs inside SurfacePackingRows while they are built.
    /// </summary>
    [Test]
    public void SurfaceAxesPreserveB1MaximumGapWithOnePackingHistory()
    {
        foreach (var row in SurfacePackingRows())
            TestContext.WriteLine(JsonSerializer.Serialize(row));
    }

    /// <summary>
    /// 31 rocks is more than the 30-asteroid limit asserted below, so that case passes only if the
    /// packer leaves at least one rock out.
    /// </summary>
    [TestCase(0), TestCase(1), TestCase(29), TestCase(30), TestCase(31)]
    public void SurfaceAxesUseActualB1PackingEnvelopeAndPreserveOwner(int rocks)
    {
        foreach (var entities in new[] { 1, 4 })
            foreach (var hud in new[] { false, true })
            {
                // Ship ids count down from uint.MaxValue - 100, so they cannot collide with the
                // rock ids built just below.
                var visible = Enumerable.Range(0, entities)
                    .Select(n => Ship(unchecked((uint)(-101 - n)), 64, n))
                    .ToList();
                for (var r = 0; r < rocks; r++)
                    visible.Add(new VisibleSnapshotObject(new AsteroidProto
                    {
                        EntityId = unchecked((uint)(-1 - r)),
                        Position = new Vector2Proto { X = r + 1, Y = 2 },
                        Velocity = new Vector2Proto { X = 3, Y = 4 },
                        RadiusM = 50, AsteroidType = 2, Rotation = 1, AngularVelocity = 2,
                        SurfaceKind = (uint)(r % 16 + 1),
                    }, 100 + r));
                var full = WorstFullContext();
                // A single pack with a fresh history at tick 100, using the heavier WorstFlight
                // schedule and a 16-module readout when the HUD is on.
                var result = Pack(visible, new(), 100, full,
                    hud ? new() { Flight = WorstFlight(), Readout = WorstReadout(16) } : null);
                Assert.That(result.Success, Is.True, result.Failure);
                Assert.That(result.Data!.Length, Is.LessThanOrEqualTo(1200));
                var wire = ServerMessageProto.Parser.ParseFrom(result.Data);
                Assert.That(wire.WorldSnapshot.Entities[0].EntityId, Is.EqualTo(visible[0].Key.Id));
                Assert.That(AsteroidSurfaceWire.IsValid(wire.WorldSnapshot), Is.True);
                Assert.That(wire.WorldSnapshot.Asteroids.Count, Is.LessThanOrEqualTo(30));
                // Each sent rock must keep the surface kind of the visible rock with the same id;
                // Single also fails if that id matches no rock or more than one.
                foreach (var rock in wire.WorldSnapshot.Asteroids)
                    Assert.That(rock.SurfaceKind, Is.EqualTo(visible
                        .Single(v => v.Asteroid != null && v.Key.Id == rock.EntityId)
                        .Asteroid!.SurfaceKind));
                TestContext.WriteLine(
                    $"A3/{entities}ships/{rocks}rocks/f2={hud}: {result.Data.Length}B, {wire.WorldSnapshot.Asteroids.Count} rocks, companion={result.Companion?.CalculateSize() ?? 0}B");
            }
    }

    [SetUp]
    public void SetUp()
    {
        // ShipCatalog.ResolveDefault in WorstFullContext reads this loaded catalog, so SetUp must
        // run before any pack that uses it.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory,
            "configs", "ship-presets", "f1.json"));
    }

    [TearDown]
    public void TearDown()
    {
        // Both catalogs are static, so resetting them here keeps one test's loaded content from
        // reaching the next test.
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    /// <summary>
    /// Fills every availability byte with 0xFF and sets ten records at offsets 2 to 11, each
    /// carrying four 0xFF bytes.
    /// </summary>
    internal static F2FlightScheduleProto WorstFlight()
    {
        var flight = new F2FlightSchedule { BaseTick = 281_474_976_710_609, Flags = 0, LastCoveredOffset = 45 };
        Array.Fill(flight.AvailabilityQ8, (byte)0xFF);
        flight.RecordOffsets = Enumerable.Range(2, 10).Select(i => (byte)i).ToArray();
        flight.RecordQ8 = Enumerable.Range(0, 10).Select(_ => Enumerable.Repeat((byte)0xFF, 4).ToArray()).ToArray();
        return F2FlightWire.Schedule(flight);
    }

    /// <summary>
    /// Uses float.MaxValue values and all-0xFF byte fields, with 8 module bytes and 3 diagnostic
    /// bytes per module, so 16 modules give 128 and 48 bytes. The mask sets the low five flag bits.
    /// </summary>
    internal static F2ShipReadoutProto WorstReadout(int modules = 16)
    {
        const uint stateMask = 0x1F;
        var readout = new F2ShipReadoutProto
        {
            ChargeJ = float.MaxValue, TemperatureK = float.MaxValue, Flags = stateMask,
            HudSchemaVersion = 1,
            ElectricSupply = F2HudCodec.Electric(F2ElectricState.PowerLimited, 0.5),
        };
        readout.FuelKg.AddRange(Enumerable.Repeat(float.MaxValue, 3));
        readout.LimitReasons = ByteString.CopyFrom(Enumerable.Repeat((byte)0xFF, 4).ToArray());
        readout.Modules = ByteString.CopyFrom(Enumerable.Repeat((byte)0xFF, modules * 8).ToArray());
        readout.ModuleDiagnostics = ByteString.CopyFrom(Enumerable.Repeat((byte)0xFF,
            modules * 3).ToArray());
        return readout;
    }

    /// <summary>
    /// A lighter schedule with four availability bytes, no records and a covered offset of 1; the
    /// 300-tick sweep sends it every tick.
    /// </summary>
    internal static F2FlightScheduleProto HudFlight()
    {
        var flight = new F2FlightSchedule();
        flight.LastCoveredOffset = 1;
        flight.AvailabilityQ8 = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
        return F2FlightWire.Schedule(flight);
    }

    /// <summary>
    /// Length-delimited field size: tag, varint length, then body. A 20-byte message in field 9
    /// costs 1 + 1 + 20 = 22 bytes, and a null message costs nothing.
    /// </summary>
    private static int FieldBytes(IMessage? m, int tag)
        => m == null ? 0
            : CodedOutputStream.ComputeTagSize(tag) + CodedOutputStream.ComputeLengthSize(m.CalculateSize()) + m.CalculateSize();

    /// <summary>
    /// Integer fields are at their type maximums, so each varint takes its longest form (10 bytes
    /// for ulong.MaxValue, 5 for uint.MaxValue). The ship data comes from the default catalog hull,
    /// so its size follows the loaded configuration.
    /// </summary>
    private static ControlContextProto WorstFullContext()
    {
        var cfg = ShipCatalog.ResolveDefault();
        var ship = ShipParamsBuilder.FromShipConfig(cfg);
        var flightAssist = ShipParamsBuilder.BuildFlightAssist(cfg);
        return new ControlContextProto
        {
            SessionGeneration = new string('f', 32), Version = ulong.MaxValue,
            ShipInstanceId = "personal:primary:18446744073709551615", EntityId = uint.MaxValue,
            SectorId = int.MaxValue, HullId = cfg.Meta.Id, PresetId = "f1", PresetRevision = int.MaxValue,
            ShipTtx = ShipTtxMapper.ToProto(in ship, in flightAssist),
            ClientId = uint.MaxValue, CPrimeMps = float.MaxValue,
        };
    }

    /// <summary>
    /// Copies only the three identity fields from a full context and leaves every other field
    /// unset.
    /// </summary>
    private static ControlContextProto WorstContextTriple(ControlContextProto full) => new()
    {
        SessionGeneration = full.SessionGeneration,
        Version = full.Version,
        ShipInstanceId = full.ShipInstanceId,
    };

    /// <summary>
    /// Works on a clone, so the caller's message keeps its own context while the size is measured
    /// with the given one.
    /// </summary>
    private static int FinalServerBytes(ServerMessageProto message, ControlContextProto context)
    {
        var clone = message.Clone(); clone.ControlContext = context.Clone();
        return clone.CalculateSize();
    }
}
