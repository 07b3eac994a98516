/*
 * Records simulated client–server sessions through F2NetworkTraceHarness.Record and checks the
 * server messages that were captured. Two scenario tables feed both the assertions and
 * WriteTraces. Scenarios covers plain latency and jitter. ContextScenarios pairs a latency and a
 * tick count with a per-tick action that moves the ship through a gate, switches ships or drains
 * stores at fixed ticks. The recorded events are decoded from base64 into ServerMessageProto and
 * checked for flight data, context versions, migrations, switch results and message size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server
{
    using Math = System.Math;
    /// <summary>
    /// Сценарии трасс и запись файлов трасс, которые читает EditMode-проигрыватель клиента.
    ///
    /// Запись: dotnet test --filter WriteTraces с переменной окружения U2_F2_WRITE_TRACES.
    /// Без неё трассы не пишутся.
    /// </summary>
    [TestFixture, Category("Integration")]
    public sealed class F2TraceScenarioTests
    {
        /// <summary>
        /// Relative to the repository root: WriteTraces combines it with SectorTestPaths.RepoRoot()
        /// before writing.
        /// </summary>
        internal const string TraceDir = "src/clients/unity/Assets/_Project/Tests/EditMode/F2Traces";

        /// <summary>
        /// Name of the 900-tick recording written in "long" mode, stored as LongTrace +
        /// ".json.gz.bytes".
        /// </summary>
        internal const string LongTrace = "rtt500j_long";

        /// <summary>
        /// Each entry is name, round-trip time in ms and jitter in ms; WriteTraces records each for
        /// 150 ticks as plain JSON. Only rtt500j adds jitter.
        /// </summary>
        private static readonly (string name, double rttMs, double jitterMs)[] Scenarios =
        {
            ("rtt050", 50.0, 0.0),
            ("rtt200", 200.0, 0.0),
            ("rtt500", 500.0, 0.0),
            ("rtt500j", 500.0, 40.0),
        };

        /// <summary>
        /// Each entry is name, round-trip time, tick count and an action called once per recorded
        /// tick. Every caller here records them with zero jitter.
        /// </summary>
        internal static readonly (string name, double rttMs, int ticks,
            Func<int, F2ProtocolStack, ClientConnection, long, Task> act)[] ContextScenarios =
        {
            ("gate500", 500, 150, (tick, s, conn, now) =>
            {
                // The approach at tick 30 comes before the gate pass at tick 60; the test expects
                // exactly one SectorMigration for gate500.
                if (tick == 30) s.PlaceOnGateApproach(s.Entity(conn), 120f);    // долетел
                if (tick == 60) s.FlyThroughGate(s.Entity(conn), F2ProtocolStack.Now() + 60_000);
                return Task.CompletedTask;
            }),
            ("switch200", 200, 150, SwitchThereAndBack()),
            ("fuelout200", 200, 150, (tick, s, conn, now) =>
            {
                // Caps every resource mass at 0.4 on tick 1, so flight must burn the rest.
                // StoreRunsOutMidFlight expects fuel to reach 1e-12 or less between ticks 5 and
                // 140.
                if (tick == 1) EditStores(s, conn, g =>
                {
                    foreach (var r in g.resourceMassKg) r.massKg = Math.Min(r.massKg, 0.4);
                });
                return Task.CompletedTask;
            }),
            ("chargeout200", 200, 150, (tick, s, conn, now) =>
            {
                // Empties every resource and scales charge by 1e-4 on tick 20; for example,
                // 1,000,000 J becomes 100 J.
                if (tick == 20) EditStores(s, conn, g =>
                {
                    foreach (var r in g.resourceMassKg) r.massKg = 0;
                    g.electricalChargeJ *= 1e-4;
                });
                return Task.CompletedTask;
            }),
            ("gate2x500", 500, 150, (tick, s, conn, now) =>
            {
                // Two approach-then-pass cycles (30→50 and 80→100) are expected to give two
                // migrations and three context versions.
                if (tick == 30 || tick == 80) s.PlaceOnGateApproach(s.Entity(conn), 120f);  // долетел
                // The time argument grows with the tick, 3,000,000 ms past now at tick 50 and
                // 6,000,000 at tick 100, so each pass gets a larger value.
                if (tick == 50 || tick == 100) s.FlyThroughGate(s.Entity(conn), F2ProtocolStack.Now() + 60_000 * tick);
                return Task.CompletedTask;
            }),
        };

        /// <summary>
        /// Snapshot, edit and commit the owner's store state as one step. The tick index is saved
        /// before the edit and passed to Commit with the current StateVersion, while the committed
        /// copy is one tick ahead.
        /// </summary>
        private static void EditStores(F2ProtocolStack s, ClientConnection conn, Action<GovernorStateV03> edit)
        {
            var key = s.Key(conn);
            var g = s.Store.Snapshot(key);
            double tick = g.tickIndex;
            edit(g);
            g.tickIndex = tick + 1;
            s.Store.Commit(key, tick, s.Store.StateVersion(key), g);
        }

        /// <summary>
        /// The closure captures home across calls, so the switch back at tick 100 depends on tick
        /// 50 having run first in the same closure.
        /// </summary>
        private static Func<int, F2ProtocolStack, ClientConnection, long, Task> SwitchThereAndBack()
        {
            string home = null;
            return async (tick, s, conn, now) =>
            {
                if (tick == 50)
                {
                    // Remember the current ship before leaving it so tick 100 can request the
                    // return.
                    home = conn.ControlContext.ShipInstanceId;
                    await s.RequestSwitch(conn, 1, s.OtherShip(conn));
                }
                else if (tick == 100)
                {
                    await s.RequestSwitch(conn, 2, home);
                }
            };
        }

        /// <summary>
        /// Wraps the scenario action so that after every tick the owner's summed resource mass and
        /// charge are logged.
        /// </summary>
        [TestCase("fuelout200"), TestCase("chargeout200")]
        public async Task StoreRunsOutMidFlight(string name)
        {
            var (_, rttMs, ticks, scenario) = ContextScenarios.Single(x => x.name == name);
            var trace = new List<(int tick, double fuel, double charge)>();
            await F2NetworkTraceHarness.Record(name, rttMs, 0, ticks, 7, async (tick, s, conn, now) =>
            {
                await scenario(tick, s, conn, now);
                var g = s.Store.Snapshot(s.Key(conn));
                trace.Add((tick, g.resourceMassKg.Sum(r => r.massKg), g.electricalChargeJ));
            });
            // Index of the first tick with no fuel, or -1 if none.
            var empty = trace.FindIndex(x => x.fuel <= 1e-12);
            TestContext.WriteLine($"{name}: fuel {trace[2].fuel} → {trace.Last().fuel} (0 at tick " +
                $"{(empty >= 0 ? trace[empty].tick : -1)}), charge {trace[2].charge} → {trace.Last().charge}");
            // If this passes, the last entry meets the empty predicate, so empty is at least 0 for
            // the indexing below.
            Assert.That(trace.Last().fuel, Is.LessThanOrEqualTo(1e-12), "топливо кончилось");
            if (name == "fuelout200")
                Assert.That(trace[empty].tick, Is.InRange(5, 140), "посреди сценария");
            else
                Assert.That(trace.Last().charge, Is.LessThan(trace[2].charge * 0.05), "заряд израсходован почти весь");
        }

        [Test]
        public async Task ContextScenarioTracesCarryMigrationAndSwitches()
        {
            // Each scenario gets its own recording; failures from all branches are collected by
            // Assert.Multiple.
            foreach (var (name, rtt, ticks, scenario) in ContextScenarios)
            {
                var trace = await F2NetworkTraceHarness.Record(name, rtt, 0, ticks, 7, scenario);
                var server = trace.events.Where(e => e.kind == "server")
                    .Select(e => ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(e.b64))).ToArray();
                // Each distinct ControlContext.Version in the world snapshots marks one context.
                // Every migration or switch is expected to add one.
                var versions = server.Where(m => m.MessageCase == ServerMessageProto.MessageOneofCase.WorldSnapshot)
                    .Select(m => m.ControlContext.Version).Distinct().ToArray();
                var descriptors = server.Count(m => m.MessageCase == ServerMessageProto.MessageOneofCase.F2ShipDescriptor);
                Assert.Multiple(() =>
                {
                    if (name.StartsWith("gate"))
                    {
                        // For gate2x500, two migrations give three versions: the initial one plus
                        // one per migration.
                        int migrations = name == "gate2x500" ? 2 : 1;
                        Assert.That(server.Count(m => m.MessageCase == ServerMessageProto.MessageOneofCase.SectorMigration), Is.EqualTo(migrations), name + ": миграции");
                        Assert.That(versions.Length, Is.EqualTo(migrations + 1), name + ": версии контекста в снимках");
                        // Only one descriptor is expected, since the assertion allows one per ship
                        // SHA per connection.
                        Assert.That(descriptors, Is.EqualTo(1), name + ": описание один раз на SHA в соединении");
                    }
                    else if (name.EndsWith("out200"))
                    {
                        // Running out of fuel or charge must not change the control context.
                        Assert.That(versions.Length, Is.EqualTo(1), name + ": контекст один");
                    }
                    else
                    {
                        // Going out and back gives three versions but only two descriptors,
                        // because the home ship's SHA was already sent on this connection.
                        Assert.That(server.Count(m => m.MessageCase == ServerMessageProto.MessageOneofCase.FleetSwitchResult
                            && m.FleetSwitchResult.Success), Is.EqualTo(2), name + ": два итога пересадки");
                        Assert.That(versions.Length, Is.EqualTo(3), name + ": три версии контекста");
                        Assert.That(descriptors, Is.EqualTo(2), name + ": описание на каждый новый SHA, повтор — 0 Б");
                    }
                    AssertFlightEveryTick(server, name);
                });
            }
        }

        /// <summary>
        /// Each world snapshot must carry owner flight data inline, or the companion payload must
        /// hold flight data for the same tick or the one before.
        /// </summary>
        internal static void AssertFlightEveryTick(ServerMessageProto[] server, string name)
        {
            // Ticks whose companion decodes with Flight set. Decode results may be null, hence the
            // ?. checks.
            var companionFlight = new HashSet<ulong>(server.Where(m => F2CompanionCodec.Decode(m.F2OwnerCompanion)?.Flight != null)
                .Select(m => F2CompanionCodec.Decode(m.F2OwnerCompanion).Tick));
            var snapshots = server.Where(m => m.WorldSnapshot != null).ToArray();
            Assert.That(snapshots, Is.Not.Empty, name);
            foreach (var m in snapshots)
            {
                ulong t = m.WorldSnapshot.Tick;
                Assert.That(m.WorldSnapshot.OwnerF2Flight != null
                    || companionFlight.Contains(t) || companionFlight.Contains(t - 1), Is.True,
                    $"{name}: данные полёта такта {t} — в снимке либо сопутствующим (этого или прошлого такта)");
            }
            // Every message carrying F2 data counts: companion bytes, inline flight or readout.
            // Each must fit within F2WireLimits.MaxMessageBytes.
            foreach (var m in server.Where(m =>
                !m.F2OwnerCompanion.IsEmpty || m.WorldSnapshot?.OwnerF2Flight != null || m.WorldSnapshot?.OwnerF2Readout != null))
                Assert.That(m.CalculateSize(), Is.LessThanOrEqualTo(F2WireLimits.MaxMessageBytes), name + ": сообщение с данными F2 ≤ 1200 Б");
        }

        [Test]
        public async Task TraceCarriesFlightEverySnapshotAndAdvancingAck()
        {
            // A 20-tick session at 200 ms with the default action.
            var trace = await F2NetworkTraceHarness.Record("probe", 200, 0, 20);
            var server = trace.events.Where(e => e.kind == "server")
                .Select(e => ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(e.b64))).ToArray();
            var snapshots = server.Where(m => m.MessageCase == ServerMessageProto.MessageOneofCase.WorldSnapshot).ToArray();
            // ConnectionAccepted holds the full control context. Ordinary snapshots must carry
            // only the reduced form that ControlContextWire.Ordinary derives from it.
            var fullContext = server.Single(m => m.ConnectionAccepted != null).ControlContext;
            Assert.Multiple(() =>
            {
                Assert.That(server.Select(m => m.MessageCase), Does.Contain(ServerMessageProto.MessageOneofCase.F2ShipDescriptor));
                Assert.That(snapshots.Length, Is.EqualTo(20));
                AssertFlightEveryTick(server, "probe");
                Assert.That(snapshots.Select(m => m.WorldSnapshot.TimestampMs), Is.Ordered.Ascending,
                    "симулированные часы сервера");
                // At least 19 client input events are expected over the 20 ticks.
                Assert.That(trace.events.Count(e => e.kind == "input"), Is.GreaterThanOrEqualTo(19));
                Assert.That(snapshots.Select(m => m.ControlContext), Is.All.EqualTo(ControlContextWire.Ordinary(fullContext)),
                    "обычные снимки несут ровно тройку принятого контекста");
                // The owner's LastProcessedSequence in each snapshot; a positive final value shows
                // client frames were acknowledged.
                var acks = snapshots.Select(m => m.WorldSnapshot.Entities.Single(e => e.EntityId == fullContext.EntityId).LastProcessedSequence).ToArray();
                Assert.That(acks.Last(), Is.GreaterThan(0u), "сервер подтверждает кадры");
            });
        }

        [Test]
        public async Task WriteTraces()
        {
            string mode = Environment.GetEnvironmentVariable("U2_F2_WRITE_TRACES");
            // Without one of the three modes, the test is ignored and nothing is written.
            if (mode != "1" && mode != "long" && mode != "context")
                Assert.Ignore("запись трасс: U2_F2_WRITE_TRACES=1 (короткие), long (длинная) или context (Ворота, пересадка)");
            string dir = Path.Combine(SectorTestPaths.RepoRoot(), TraceDir);
            Directory.CreateDirectory(dir);
            if (mode == "context")
            {
                // If set, only that context scenario is written; a name matching no entry fails
                // the test.
                string only = Environment.GetEnvironmentVariable("U2_F2_WRITE_TRACE_NAME");
                var scenarios = ContextScenarios.Where(x => only == null || x.name == only).ToArray();
                Assert.That(scenarios, Is.Not.Empty, "неизвестное имя context-трассы: " + only);
                foreach (var (name, rtt, ticks, scenario) in scenarios)
                {
                    var ctxTrace = await F2NetworkTraceHarness.Record(name, rtt, 0, ticks, 7, scenario);
                    // The first jump point of the test sector is stored in the trace so the client
                    // player knows where the gate is.
                    var gate = WorldContentTestData.LoadPerekrestok().Sector.JumpPoints[0];
                    ctxTrace.gateX = gate.Position.X;
                    ctxTrace.gateY = gate.Position.Y;
                    ctxTrace.gateRotDeg = gate.Rotation_deg;
                    // These lists repeat the ticks at which each scenario's action acts; they must
                    // be kept in step with ContextScenarios.
                    ctxTrace.boundaryTicks = name switch
                    {
                        "gate500" => new[] { 30, 60 },
                        "gate2x500" => new[] { 30, 50, 80, 100 },
                        "switch200" => new[] { 50, 100 },
                        "fuelout200" => new[] { 1 },
                        "chargeout200" => new[] { 20 },
                        _ => Array.Empty<int>(),
                    };
                    // Context traces are gzip-compressed JSON with a .bytes suffix.
                    using var file = File.Create(Path.Combine(dir, name + ".json.gz.bytes"));
                    using var gz = new GZipStream(file, CompressionLevel.Optimal);
                    JsonSerializer.Serialize(gz, ctxTrace);
                }
                return;
            }
            if (mode == "long")
            {
                // Long trace: 500 ms round trip, 40 ms jitter, 900 ticks.
                var trace = await F2NetworkTraceHarness.Record(LongTrace, 500, 40, 900);
                using var file = File.Create(Path.Combine(dir, LongTrace + ".json.gz.bytes"));
                using var gz = new GZipStream(file, CompressionLevel.Optimal);
                JsonSerializer.Serialize(gz, trace);
                return;
            }
            foreach (var (name, rtt, jitter) in Scenarios)
            {
                var trace = await F2NetworkTraceHarness.Record(name, rtt, jitter, 150);
                // Short traces are uncompressed JSON ending with a newline, one file per Scenarios
                // entry.
                File.WriteAllText(Path.Combine(dir, name + ".json"), JsonSerializer.Serialize(trace) + "\n");
            }
        }
    }
}
