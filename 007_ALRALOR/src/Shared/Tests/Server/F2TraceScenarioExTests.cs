/*
 * Runs named network scenarios against a real server through F2NetworkTraceHarness.Record and
 * checks what the server did and what reached the client. Scenario turns a name into harness
 * Options: latency, jitter, loss, reorder and duplicate shares, loss bursts, a reconnect, plus an
 * optional per-tick hook that edits server state. Each test sets AfterTick on those Options to
 * sample server state into local lists, awaits Record, then decodes the trace's base64 "server"
 * events as ServerMessageProto. EditStores is the shared way hooks change governor state. ExTraces
 * and LossTraces name the scenarios that WriteExTraces saves as gzip JSON.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server
{
    /// <summary>
    /// Сценарии Выпуска E на настоящем сервере (F2NetworkTraceHarness): серверные инварианты
    /// под потерями, перестановками и дублями, стыковка, переподключение, перегрев и исчерпание.
    /// При U2_F2_WRITE_TRACES=ex трассы пишутся для клиента Unity в src/clients/unity/.../F2Traces.
    /// </summary>
    [TestFixture, Category("Integration"), NonParallelizable]
    public sealed class F2TraceScenarioExTests
    {
        /// <summary>
        /// Every name here has a case in Scenario; an unknown name would throw ArgumentException
        /// and stop the WriteExTraces loop partway.
        /// </summary>
        internal static readonly string[] ExTraces =
        {
            "coast200",
            "deficit200",
            "dock200",
            "reconnect200",
            "rtt050rd",
            "rtt200rd",
            "rtt500rd",
            "restart200",
        };

        /// <summary>
        /// Six of these names are also LossMatrixServerSideInvariants cases; the overheat and
        /// charge-out names are only written as traces.
        /// </summary>
        internal static readonly string[] LossTraces =
        {
            "rtt500loss50",
            "rtt500lossboth",
            "rtt2000lossboth",
            "burst15",
            "burst30",
            "companionfirst200",
            "overheat200",
            "overheat500lossboth",
            "chargeout500lossboth",
        };

        /// <summary>
        /// Sent as the Sequence of the restart intent at tick 20;
        /// RestartIntentRaisesServerHighWater expects the server's IntentHighWater to equal this
        /// value, cast to long, once the intent has been processed.
        /// </summary>
        internal const ulong RestartHighWater = 41UL;

        /// <summary>
        /// Treats seq as 30 steps per second. Example: seq 45 gives 1.5 s, so the zero-input branch
        /// returns all zeros with Accepted false; seq 120 gives 4.0 s and lands in the last branch.
        /// </summary>
        internal static (float T, float S, float Strafe, float Brake, bool Accepted) Coast(ulong seq)
        {
            // первая секунда — газ с поворотом; с 1 до 4 с — нулевой ввод; потом газ с торможением
            var seconds = seq / 30.0;
            // Sequences 0–29: full T with S at 0.7.
            if (seconds < 1.0) return (1f, 0.7f, 0f, 0f, true);
            // Sequences 30–119, 90 in all, return zero input and are the only ones marked not
            // accepted.
            if (seconds < 4.0) return (0f, 0f, 0f, 0f, false);
            // From sequence 120 on: T at 0.5 and Brake at 0.3, with S and Strafe at zero.
            return (0.5f, 0f, 0f, 0.3f, true);
        }

        /// <summary>
        /// Unlike Coast, the quiet window here is still marked accepted. The window covers
        /// sequences 25 to 214, which is 190 steps.
        /// </summary>
        internal static (float T, float S, float Strafe, float Brake, bool Accepted) DockFlight(ulong seq)
        {
            // тики 25–214 — ввода нет
            if (seq >= 25 && seq < 215) return (0f, 0f, 0f, 0f, true);
            // Outside the window the harness manoeuvre is passed through by position: thrust,
            // strafeX, strafeY and yaw fill T, S, Strafe and Brake in that order.
            var m = F2NetworkTraceHarness.Maneuver(seq);
            return (m.thrust, m.strafeX, m.strafeY, m.yaw, true);
        }

        /// <summary>
        /// Applies an edit to the ship's governor state as one committed step. It takes a snapshot,
        /// lets the caller change it, advances the tick index by one and commits with the pre-edit
        /// index and the current state version.
        /// </summary>
        private static void EditStores(F2ProtocolStack s, ClientConnection c, Action<GovernorStateV03> edit)
        {
            var key = s.Key(c);
            var state = s.Store.Snapshot(key);
            // Read before the edit so that the edit cannot alter the index given to Commit.
            var tickIndex = state.tickIndex;
            edit(state);
            // The committed state carries the next tick index, while Commit below still receives
            // the index the snapshot was taken at.
            state.tickIndex = tickIndex + 1;
            s.Store.Commit(key, tickIndex, s.Store.StateVersion(key), state);
        }

        /// <summary>
        /// Each call builds a new Options object, so a test can set AfterTick on it without
        /// affecting any other scenario.
        /// </summary>
        internal static F2NetworkTraceHarness.Options Scenario(string name)
        {
            switch (name)
            {
                case "coast200":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        Maneuver = Coast,
                    };
                // At tick 28, each resource mass is clamped to at most 0.08 kg. For example, 1.5
                // becomes 0.08 and 0.05 stays 0.05. Other state is left alone, so the shortage
                // only shows once the remaining fuel runs low.
                case "deficit200":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        BoundaryTicks = new[] { 28 },
                        Scenario = (tick, s, c, _) =>
                        {
                            // The hook runs every tick but acts only on tick 28.
                            if (tick != 28) return Task.CompletedTask;
                            EditStores(s, c, g =>
                            {
                                foreach (var m in g.resourceMassKg)
                                    m.massKg = System.Math.Min(m.massKg, 0.08);
                            });
                            return Task.CompletedTask;
                        },
                    };
                // Runs for 300 ticks so that flight after the undock request at tick 200 shows in
                // the trace.
                case "dock200":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        Ticks = 300,
                        UpMs = 100,
                        DownMs = 100,
                        Maneuver = DockFlight,
                        BoundaryTicks = new[] { 30 },
                        Scenario = (tick, s, c, _) =>
                        {
                            var e = s.Entity(c);
                            // The first station of the client's sector; First throws if the sector
                            // has none. The lookup runs on every tick, but the result is used only
                            // on ticks 30, 32 and 200.
                            var station = s.Manager.GetWorld(c.SectorId).LocationConfig.Sector.Stations
                                .First();
                            // Tick 30 places the ship on the station position with linear and
                            // angular velocity and momentum at zero. Both velocity and momentum
                            // are reset, so no leftover motion remains.
                            if (tick == 30)
                            {
                                // корабль у станции с нулевой скоростью
                                e.ReplaceTransform2D(station.Position, e.transform2D.Rotation);
                                e.ReplaceVelocity(ALRALOR.Shared.Math.Vector2.Zero, 0f);
                                e.ReplaceMomentum(ALRALOR.Shared.Math.Vector2.Zero, 0f);
                            }
                            // The dock request is queued two ticks after the ship is placed.
                            if (tick == 32)
                                s.Processor.SystemsForSector(c.SectorId).Docking
                                    .EnqueueDockRequest(c.ClientId, e, station.Id);
                            // Undocking is requested at tick 200, which gives
                            // DockAndUndockOnServer a docked stretch followed by a return to
                            // InFlight.
                            if (tick == 200)
                                s.Processor.SystemsForSector(c.SectorId).Docking
                                    .EnqueueUndockRequest(c.ClientId, e);
                            return Task.CompletedTask;
                        },
                    };
                // The harness reconnects at tick 75; ReconnectStartsNewSessionWithPackage expects
                // exactly one reconnect event and two ConnectionAccepted messages.
                case "reconnect200":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        ReconnectAtTick = 75,
                        BoundaryTicks = new[] { 75 },
                    };
                // At tick 20 the hook injects a restart intent for a non-vital module, built as
                // the client would send it.
                case "restart200":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        BoundaryTicks = new[] { 20 },
                        Scenario = async (tick, s, c, _) =>
                        {
                            if (tick != 20) return;
                            // The client's ship descriptor supplies both the module index and the
                            // SHA-256 digest that go into the intent.
                            var pkg = c.F2Descriptor;
                            // The first module that is not vital; First throws if every module is
                            // vital.
                            var target = s.Store.Profile(s.Key(c)).Durability.Modules
                                .First(m => !m.IsVital).ModuleId;
                            // The message is serialised to bytes and passed to ProcessMessage with
                            // the client's endpoint, so it takes the same path as a datagram from
                            // that client. Clone gives the intent its own copy of the control
                            // context.
                            await s.Processor.ProcessMessage(new ClientMessageProto
                            {
                                ControlContext = c.ControlContext.Clone(),
                                F2RestartIntent = new F2RestartIntentProto
                                {
                                    ModuleIndex = (uint)pkg.IndexOf(target),
                                    Sequence = RestartHighWater,
                                    DescriptorSha256 = Google.Protobuf.ByteString.CopyFrom(pkg.Sha256),
                                },
                            }.ToByteArray(), c.Endpoint);
                        },
                    };
                // The number in each rtt name equals UpMs plus DownMs: 25+25 here, 100+100 and
                // 250+250 below. Downstream jitter is 30 % of the one-way delay in each case, and
                // reorder and duplicate shares are 5 %.
                case "rtt050rd":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 25,
                        DownMs = 25,
                        DownJitterMs = 7.5,
                        ReorderShare = 0.05,
                        DuplicateShare = 0.05,
                    };
                case "rtt200rd":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        DownJitterMs = 30,
                        ReorderShare = 0.05,
                        DuplicateShare = 0.05,
                    };
                case "rtt500rd":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 250,
                        DownMs = 250,
                        DownJitterMs = 75,
                        ReorderShare = 0.05,
                        DuplicateShare = 0.05,
                    };
                // Loss on the downstream path only. LossMatrixServerSideInvariants expects 35–65 %
                // of the snapshots to be delivered whenever DownLossShare is positive.
                case "rtt500loss50":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 250,
                        DownMs = 250,
                        DownJitterMs = 75,
                        DownLossShare = 0.5,
                    };
                // Same as rtt500loss50 but with half of the client-to-server traffic lost too, so
                // acknowledgements must still get through on surviving upstream frames.
                case "rtt500lossboth":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 250,
                        DownMs = 250,
                        DownJitterMs = 75,
                        DownLossShare = 0.5,
                        UpLossShare = 0.5,
                    };
                // A one-second one-way delay with 240 ticks. The delivery bound in the loss test
                // then becomes 84 to 156 snapshots.
                case "rtt2000lossboth":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        Ticks = 240,
                        UpMs = 1000,
                        DownMs = 1000,
                        DownJitterMs = 300,
                        DownLossShare = 0.5,
                        UpLossShare = 0.5,
                    };
                // The loss test expects no delivered snapshot with a tick in [60, 75).
                case "burst15":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        BurstAtTick = 60,
                        BurstTicks = 15,
                        BoundaryTicks = new[] { 60, 75 },
                    };
                // Same burst start, but the expected gap is [60, 90).
                case "burst30":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        BurstAtTick = 60,
                        BurstTicks = 30,
                        BoundaryTicks = new[] { 60, 90 },
                    };
                case "companionfirst200":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        DownJitterMs = 30,
                        CompanionFirstShare = 0.25,
                    };
                // Sets the hull to 505 K at tick 1; OverheatReducesThrustOnTrace checks that the
                // first sample after tick 1 is above 500 K.
                case "overheat200":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 100,
                        DownMs = 100,
                        BoundaryTicks = new[] { 1 },
                        Scenario = Overheat(505.0),
                    };
                case "overheat500lossboth":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 250,
                        DownMs = 250,
                        DownJitterMs = 75,
                        DownLossShare = 0.5,
                        UpLossShare = 0.5,
                        BoundaryTicks = new[] { 1 },
                        Scenario = Overheat(505.0),
                    };
                // The same stock edit as the depletion probe test, but under 250 ms delay and 50 %
                // loss each way.
                case "chargeout500lossboth":
                    return new F2NetworkTraceHarness.Options
                    {
                        Name = name,
                        UpMs = 250,
                        DownMs = 250,
                        DownJitterMs = 75,
                        DownLossShare = 0.5,
                        UpLossShare = 0.5,
                        BoundaryTicks = new[] { 20 },
                        Scenario = (tick, s, c, _) =>
                        {
                            if (tick != 20) return Task.CompletedTask;
                            // All resource mass goes to zero and charge is scaled by 1e-4. For
                            // example, 2,000,000 J becomes 200 J.
                            EditStores(s, c, g =>
                            {
                                foreach (var m in g.resourceMassKg) m.massKg = 0.0;
                                g.electricalChargeJ *= 0.0001;
                            });
                            return Task.CompletedTask;
                        },
                    };
                // Unlisted names fail with the name itself as the exception message.
                default:
                    throw new ArgumentException(name);
            }
        }

        /// <summary>
        /// Returns a hook that captures the target temperature and acts only on tick 1.
        /// </summary>
        private static Func<int, F2ProtocolStack, ClientConnection, long, Task> Overheat(double kelvin)
        {
            return (tick, s, c, _) =>
            {
                if (tick == 1)
                {
                    // тепловая энергия корпуса выставляется под заданную температуру
                    var capacity = s.Store.Profile(s.Key(c)).GovernorUnsafe.ship.heatCapacityJPerK.value;
                    EditStores(s, c, g =>
                    {
                        // Energy equals temperature times capacity, so dividing by capacity gives
                        // back the temperature. For example, 505 K × 2000 J/K = 1,010,000 J. The
                        // remainder is zeroed so that it does not shift the temperature read back
                        // in the test.
                        g.shipEnergyJ = kelvin * capacity;
                        g.shipEnergyRemainderJ = 0.0;
                    });
                }
                return Task.CompletedTask;
            };
        }

        /// <summary>
        /// overheat200: перегретый корпус снижает доступность канала вперёд с причиной
        /// «hot-derating», канал жив, а снижение объявлено в расписании снимков.
        /// </summary>
        [Test]
        public async Task OverheatReducesThrustOnTrace()
        {
            // The hook comes from the scenario; this test only adds the per-tick sampling.
            var o = Scenario("overheat200");
            var forward = new List<(int tick, double availability, string reason, double temperatureK)>();
            o.AfterTick = (tick, s, c) =>
            {
                var key = s.Key(c);
                var g = s.Store.Snapshot(key);
                var profile = s.Store.Profile(key);
                // Same relation as in Overheat: (energy + remainder) / capacity gives kelvin.
                var temperatureK = (g.shipEnergyJ + g.shipEnergyRemainderJ)
                    / profile.GovernorUnsafe.ship.heatCapacityJPerK.value;
                // The limiting reason recorded for the forward module, or an empty string when
                // there is no list or no entry for that module.
                var reason = g.lastLimitingReasons?
                    .FirstOrDefault(x => x.id == profile.Forward.ModuleId)?.reason ?? "";
                // Element 0 of the availability array is taken as the forward channel.
                forward.Add((tick, s.Store.Availability(key)[0], reason, temperatureK));
            };

            // Only "server" events are kept; each holds a base64 protobuf ServerMessageProto as
            // the client received it.
            var delivered = (await F2NetworkTraceHarness.Record(o)).events.Where(e => e.kind == "server")
                .Select(e => ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(e.b64))).ToArray();
            // Flight data comes either from the world snapshot or from the decoded owner
            // companion, whichever the message carries. The q8 availability is narrowed to a byte,
            // where 255 means full.
            var announced = delivered
                .Select(m => m.WorldSnapshot?.OwnerF2Flight ?? F2CompanionCodec.Decode(m.F2OwnerCompanion)?.Flight)
                .Where(f => f != null)
                .Select(f => (byte)f.AvailabilityQ8).ToList();
            // 254/255 ≈ 0.99608, so only availability at least one q8 step below full counts as
            // derated.
            var derated = forward.Where(x => x.availability < 254.0 / 255.0).ToList();

            // On an empty derated list, FirstOrDefault yields a default tuple, so the log shows 0
            // and an empty reason instead of throwing.
            TestContext.WriteLine(
                $"derated ticks {derated.Count}: first {(derated.Count > 0 ? derated[0].tick : -1)} " +
                $"({derated.FirstOrDefault().availability:F4}, {derated.FirstOrDefault().reason}, " +
                $"{derated.FirstOrDefault().temperatureK:F1} K); " +
                $"last {forward.Last().availability:F4} at {forward.Last().temperatureK:F1} K; " +
                $"announced q8 min {announced.Min()}");

            // Assert.Multiple reports every failed condition together, not just the first.
            Assert.Multiple(() =>
            {
                Assert.That(derated.Count, Is.GreaterThan(5), "перегрев снижает доступность вперёд");
                Assert.That(derated.All(x => x.reason == "hot-derating"), Is.True, "причина — горячее снижение");
                Assert.That(derated.All(x => x.availability > 0), Is.True, "до критической границы канал жив");
                Assert.That(announced.Min(), Is.LessThan(255), "снижение объявлено в расписании снимков");
                // Guards the setup: if the tick-1 edit had not raised the hull above 500 K, the
                // derating checks would prove nothing.
                Assert.That(forward.First(x => x.tick > 1).temperatureK, Is.GreaterThan(500),
                    "постановка: корпус выше рабочей границы");
            });
        }

        /// <summary>
        /// После обнуления топлива и почти всего заряда на такте 20 все четыре канала
        /// доходят до нуля и остаются там, а расписание объявляет 0.
        /// </summary>
        [Test]
        public async Task AllFourChannelsZeroAtDepletionOnTrace()
        {
            // Same tick-20 edit as chargeout500lossboth, but on a 100 ms path without loss. The
            // name is not in either trace list, so this run is never written out.
            var o = new F2NetworkTraceHarness.Options
            {
                Name = "chargeout200-probe",
                UpMs = 100,
                DownMs = 100,
                BoundaryTicks = new[] { 20 },
                Scenario = (tick, s, c, _) =>
                {
                    if (tick != 20) return Task.CompletedTask;
                    EditStores(s, c, g =>
                    {
                        foreach (var m in g.resourceMassKg) m.massKg = 0.0;
                        g.electricalChargeJ *= 0.0001;
                    });
                    return Task.CompletedTask;
                },
            };
            var series = new List<(int tick, double[] a)>();
            // Keeps the whole availability array each tick; the checks below need every channel to
            // reach zero.
            o.AfterTick = (tick, s, c) => series.Add((tick, s.Store.Availability(s.Key(c))));

            var trace = await F2NetworkTraceHarness.Record(o);
            // An index into series, not a tick number; it is -1 if no sample ever has all channels
            // at or below zero.
            var depletion = series.FindIndex(x => x.a.All(v => v <= 0));
            // Announced tick and flight per message; the tick falls back to 0 when neither
            // snapshot nor companion supplies one.
            var announced = trace.events.Where(e => e.kind == "server")
                .Select(e => ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(e.b64)))
                .Select(m => (
                    tick: m.WorldSnapshot?.Tick ?? F2CompanionCodec.Decode(m.F2OwnerCompanion)?.Tick ?? 0UL,
                    flight: m.WorldSnapshot?.OwnerF2Flight ?? F2CompanionCodec.Decode(m.F2OwnerCompanion)?.Flight))
                .Where(x => x.flight != null).ToList();

            TestContext.WriteLine(
                $"depletion at tick {(depletion >= 0 ? series[depletion].tick : -1)}; " +
                $"before: [{string.Join(", ", series[System.Math.Max(0, depletion - 1)].a.Select(v => v.ToString("F3")))}]");

            Assert.Multiple(() =>
            {
                // Greater than 0 also requires at least one sample before depletion, which the
                // "full before" check below relies on.
                Assert.That(depletion, Is.GreaterThan(0), "такт исчерпания есть");
                Assert.That(series[depletion].tick, Is.GreaterThanOrEqualTo(20), "после правки запаса");
                Assert.That(series.Skip(depletion).All(x => x.a.All(v => v <= 0)), Is.True,
                    "дальше все четыре канала 0");
                // Some sample before depletion must have every channel at 1 or above.
                Assert.That(series.Take(depletion).Any(x => x.a.All(v => v >= 1)), Is.True,
                    "до исчерпания — полные");
                // Only announcements at or after the depletion tick are checked. The checked cast
                // would throw rather than wrap if the tick were negative.
                Assert.That(announced.Where(x => x.tick >= checked((ulong)series[depletion].tick))
                        .All(x => x.flight!.AvailabilityQ8 == 0), Is.True,
                    "расписание объявляет 0 по всем каналам");
                // Without at least one such announcement, the All above would pass on an empty
                // set.
                Assert.That(announced.Any(x => x.tick >= checked((ulong)series[depletion].tick)), Is.True);
            });
        }

        /// <summary>
        /// Ревизии сервера не зависят от доставки к клиенту: при разных задержке, дрожании,
        /// дублях и перестановках журнал ревизий и состояния по тактам совпадает.
        /// </summary>
        [Test]
        public async Task ServerRevisionsIndependentOfClientReplay()
        {
            // Near runs with a 25 ms downstream and no disorder. Far runs with 250 ms, 10 %
            // reorder, 10 % duplicates and 20 ms jitter. Server state must match tick for tick
            // between the two.
            var near = await RecordRevisionLog(25, 0, 0, 0);
            var far = await RecordRevisionLog(250, 0.1, 0.1, 20);
            // One log entry per AfterTick call; entry i is reported as tick i + 1.
            Assert.That(near.Count, Is.EqualTo(150));
            for (var i = 0; i < near.Count; i++)
                Assert.That(far[i], Is.EqualTo(near[i]), $"такт {i + 1}");
        }

        internal static async Task<List<string>> RecordRevisionLog(
            double downMs, double reorder, double duplicate, double jitter)
        {
            var log = new List<string>();
            await F2NetworkTraceHarness.Record(new F2NetworkTraceHarness.Options
            {
                Name = "independence",
                UpMs = 100,
                DownMs = downMs,
                SendBeforeContext = true,
                DownJitterMs = jitter,
                ReorderShare = reorder,
                DuplicateShare = duplicate,
                AfterTick = (tick, s, c) =>
                {
                    var key = s.Key(c);
                    var e = s.Entity(c);
                    // The canonical checkpoint JSON with session generation and ship instance id
                    // replaced by placeholders, since each run gets its own values for these.
                    string rev = F2ShipCheckpointV1.CanonicalJson(s.Store.Checkpoint(key).ToTree())
                        .Replace(key.SessionGeneration, "<gen>")
                        .Replace(key.ShipInstanceId, "<ship>");
                    // состояние RNG в сравнение не входит
                    rev = Regex.Replace(rev, "\"rngState\":[0-9]+", "\"rngState\":#");
                    rev = Regex.Replace(rev, "\"seed\":[0-9]+,\"state\":[0-9]+", "\"seed\":#,\"state\":#");
                    // Floats are logged as raw IEEE bits, so the match is exact. For example, 1.0f
                    // logs as 1065353216, and 0.0 and -0.0 log differently.
                    log.Add(
                        $"{tick}|{s.Store.StateVersion(key)}|{rev}|" +
                        $"{BitConverter.SingleToInt32Bits(e.transform2D.Position.X)}," +
                        $"{BitConverter.SingleToInt32Bits(e.transform2D.Position.Y)}," +
                        $"{BitConverter.SingleToInt32Bits(e.velocity.Linear.X)}," +
                        $"{BitConverter.SingleToInt32Bits(e.mass.Mass_kg)}");
                },
            });
            return log;
        }

        /// <summary>
        /// Запись трасс Выпуска E для клиента Unity (JSON в gzip); выполняется только
        /// при U2_F2_WRITE_TRACES=ex, U2_F2_WRITE_TRACE_NAME ограничивает одной трассой.
        /// </summary>
        [Test]
        public async Task WriteExTraces()
        {
            // Assert.Ignore throws, so the test stops here unless the variable is exactly "ex".
            if (Environment.GetEnvironmentVariable("U2_F2_WRITE_TRACES") != "ex")
                Assert.Ignore("запись трасс: U2_F2_WRITE_TRACES=ex");

            // File.Create does not create missing folders, so this directory must already exist
            // under the repository root.
            var dir = Path.Combine(SectorTestPaths.RepoRoot(),
                "src/clients/unity/Assets/_Project/Tests/EditMode/F2Traces");
            var only = Environment.GetEnvironmentVariable("U2_F2_WRITE_TRACE_NAME");
            // ExTraces are written first, then LossTraces. A non-empty U2_F2_WRITE_TRACE_NAME
            // keeps only the exact matching name, so a name in neither list writes nothing.
            foreach (var name in ExTraces.Concat(LossTraces)
                         .Where(n => string.IsNullOrEmpty(only) || n == only))
            {
                var trace = await F2NetworkTraceHarness.Record(Scenario(name));
                // Each file is named after its scenario with a .json.gz.bytes suffix.
                using var fs = File.Create(Path.Combine(dir, name + ".json.gz.bytes"));
                // Both using declarations end with each loop pass, gzip first and then the file,
                // so the gzip trailer is flushed before the file is closed.
                using var gz = new GZipStream(fs, CompressionLevel.Optimal);
                JsonSerializer.Serialize(gz, trace);
            }
        }

        /// <summary>
        /// Серверные инварианты под потерями и сериями потерь: сервер шлёт снимок каждый такт,
        /// доставляется около половины, обычные снимки несут сокращённый контекст, кадры
        /// подтверждаются, показаний не больше 6 на 30 тактов, размер сообщений в пределе.
        /// </summary>
        [TestCase("rtt500loss50")]
        [TestCase("rtt500lossboth")]
        [TestCase("rtt2000lossboth")]
        [TestCase("burst15")]
        [TestCase("burst30")]
        [TestCase("companionfirst200")]
        public async Task LossMatrixServerSideInvariants(string name)
        {
            var o = Scenario(name);
            var sentSnapshots = 0;
            // Assigned rather than added each tick, so the asserted value is the count that s.To
            // reports after the final tick.
            o.AfterTick = (_, s, c) => sentSnapshots = s.To(c.Endpoint)
                .Count(m => m.WorldSnapshot != null);
            var trace = await F2NetworkTraceHarness.Record(o);

            var delivered = trace.events.Where(e => e.kind == "server")
                .Select(e => ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(e.b64))).ToArray();
            var snapshots = delivered.Where(m => m.WorldSnapshot != null).ToArray();
            // Single requires exactly one delivered ConnectionAccepted; its context is the
            // reference for the ordinary context below.
            var fullContext = delivered.Single(m => m.ConnectionAccepted != null).ControlContext;
            // A readout tick comes from the snapshot readout or else from the decoded companion
            // readout. Zero marks "no readout" and is dropped, and duplicates collapse.
            var readoutTicks = delivered.Select(m =>
                    m.WorldSnapshot?.OwnerF2Readout != null
                        ? m.WorldSnapshot.Tick
                        : F2CompanionCodec.Decode(m.F2OwnerCompanion)?.Readout != null
                            ? F2CompanionCodec.Decode(m.F2OwnerCompanion)!.Tick
                            : 0UL)
                .Where(t => t != 0).Distinct().OrderBy(t => t).ToList();
            // For each readout tick t, counts readouts in [t, t + 30) and keeps the largest count.
            // For example, readouts at 5, 10, 20 and 40 give 3 for the window starting at 5.
            var max30 = readoutTicks.Count == 0 ? 0 : readoutTicks.Max(t =>
                readoutTicks.Count(x => x >= t && x < t + 30));

            TestContext.WriteLine(
                $"{name}: sent {sentSnapshots} snapshots, delivered {snapshots.Length}; " +
                $"readouts delivered {readoutTicks.Count}, max/30 = {max30}");

            Assert.Multiple(() =>
            {
                // One snapshot per tick, whatever is lost on the way.
                Assert.That(sentSnapshots, Is.EqualTo(o.Ticks),
                    "сервер шлёт снимок каждый такт, не ждёт подтверждений");
                // With Ticks = 240, the bounds are 84 to 156 delivered snapshots.
                if (o.DownLossShare > 0)
                    Assert.That(snapshots.Length, Is.InRange((int)(o.Ticks * 0.35), (int)(o.Ticks * 0.65)),
                        "доля доставленных снимков ≈ 50 %");
                if (o.BurstTicks > 0)
                    Assert.That(snapshots.Count(m => m.WorldSnapshot!.Tick >= (ulong)o.BurstAtTick
                                                     && m.WorldSnapshot.Tick < (ulong)(o.BurstAtTick + o.BurstTicks)), Is.Zero,
                        "серия потерь");
                // Every delivered snapshot must carry exactly the ordinary form of the accepted
                // context, as derived by ControlContextWire.Ordinary.
                Assert.That(
                    snapshots.Select(m => m.ControlContext),
                    Is.All.EqualTo(ControlContextWire.Ordinary(fullContext)),
                    "обычные снимки несут ровно тройку принятого контекста");
                // The own entity in the last delivered snapshot must show a processed input
                // sequence above zero, so at least one input got through upstream loss.
                Assert.That(
                    snapshots.Last().WorldSnapshot!.Entities
                        .Single(e => e.EntityId == fullContext.EntityId).LastProcessedSequence,
                    Is.GreaterThan(0u), "кадры подтверждаются и при потерях к серверу");
                Assert.That(max30, Is.LessThanOrEqualTo(6), "Б4 на доставленных показаниях");
                // Only messages that carry owner flight data, in either form, are held to the
                // message byte limit.
                foreach (var msg in delivered.Where(m =>
                             !m.F2OwnerCompanion.IsEmpty || m.WorldSnapshot?.OwnerF2Flight != null))
                    Assert.That(msg.CalculateSize(), Is.LessThanOrEqualTo(F2WireLimits.MaxMessageBytes));
            });
        }

        /// <summary>
        /// restart200: намерение перезапуска на такте 20 поднимает high-water намерений
        /// на сервере до 41.
        /// </summary>
        [Test]
        public async Task RestartIntentRaisesServerHighWater()
        {
            // Samples the server's intent high-water after every tick.
            var o = Scenario("restart200");
            var highWater = new List<long>();
            o.AfterTick = (_, s, c) => highWater.Add(
                s.Store.DurabilityState(s.Key(c)).IntentHighWater);

            await F2NetworkTraceHarness.Record(o);

            // The first 19 samples must be 0 and every sample from index 20 on must be 41; the
            // sample at index 19 is in neither check.
            Assert.That(highWater.Take(19).All(h => h == 0), Is.True, "до намерения — 0");
            Assert.That(highWater.Skip(20).All(h => h == (long)RestartHighWater), Is.True,
                "после намерения — 41");
        }

        /// <summary>
        /// A null array counts as zero energy.
        /// </summary>
        private static double Sum(EnergyAmountV03[]? xs) =>
            xs == null ? 0.0 : xs.Sum(x => x.energyJ);

        /// <summary>
        /// Накат без ввода и без FA: работа каналов нулевая; на газе работа есть.
        /// </summary>
        [Test]
        public async Task CoastWithZeroInputHasZeroWork()
        {
            var o = Scenario("coast200");
            var coastTicks = 0;
            var workedOnCoast = 0;
            var workedOnThrust = 0;
            // Each tick is either coast or thrust, or counts toward neither; ticks without step
            // evidence are skipped.
            o.AfterTick = (_, s, c) =>
            {
                var fa = s.Entity(c).flightAssist;
                var ev = s.Store.LastStepEvidence(s.Key(c));
                if (ev == null) return;
                // Coast means flight assist is off and all four recorded pilot inputs are exactly
                // zero. Any nonzero actual energy on such a tick counts as work.
                if (!fa.Enabled && fa.LastPilotThrust == 0f && fa.LastPilotStrafe_X == 0f
                    && fa.LastPilotStrafe_Y == 0f && fa.LastPilotYaw_Input == 0f)
                {
                    coastTicks++;
                    if (Sum(ev.ActualJ) != 0.0) workedOnCoast++;
                }
                else if (fa.LastPilotThrust > 0f && Sum(ev.ActualJ) > 0.0) workedOnThrust++;
            };

            await F2NetworkTraceHarness.Record(o);
            TestContext.WriteLine($"coast ticks={coastTicks} worked on coast={workedOnCoast} worked on thrust={workedOnThrust}");
            // Coast gives a 90-step zero-input window, so more than 60 counted coast ticks shows
            // that the window reached the server.
            Assert.That(coastTicks, Is.GreaterThan(60), "накат шёл");
            Assert.That(workedOnThrust, Is.GreaterThan(10), "на газе работа есть");
            Assert.That(workedOnCoast, Is.Zero, "накат без ввода и FA — работа каналов 0");
        }

        /// <summary>
        /// После урезания запасов топлива до 0,08 кг на такте 28 выдача ограничена: дефицит
        /// приходится на поворот и FA-торможение, усилие меньше пробного, а фактически
        /// потреблённое не превышает выданного.
        /// </summary>
        [Test]
        public async Task DeficitGrantsPartialEffortOnThrustTurnAndBraking()
        {
            var o = Scenario("deficit200");
            var shortage = 0;
            var turning = 0;
            var braking = 0;
            var overpaid = 0;
            var reduced = 0;
            o.AfterTick = (tick, s, c) =>
            {
                var ev = s.Store.LastStepEvidence(s.Key(c));
                // Evidence up to and including tick 28, the tick of the fuel cut, is ignored.
                if (ev?.Grants == null || tick <= 28) return;
                // A tick is limited when some limit's capacity falls below its request by more
                // than one part in a million.
                var limited = ev.Limits != null
                    && ev.Limits.Any(l => l.capacityJ < l.requestedJ * (1 - 1e-6));
                // A grant also counts as short when it is below its module's demand. A missing
                // demand counts as 0, so such a grant is never short.
                var unequal = ev.DemandJ != null && ev.Grants.Any(g =>
                    g.grantedJ < (ev.DemandJ.FirstOrDefault(d => d.id == g.moduleId)?.energyJ ?? 0.0) * (1 - 1e-6));
                // Every tenth tick after the cut is logged with its limits as capacity/request
                // pairs and the current charge.
                if (tick % 10 == 0)
                    TestContext.WriteLine(
                        $"tick {tick}: limited={limited} granted<demand={unequal} " +
                        $"limits=[{string.Join(", ", ev.Limits?.Select(l => $"{l.moduleId}:{l.capacityJ:0}/{l.requestedJ:0}") ?? Array.Empty<string>())}] " +
                        $"charge={s.Store.Snapshot(s.Key(c)).electricalChargeJ:0}");
                if (!(limited || unequal)) return;
                shortage++;
                var fa = s.Entity(c).flightAssist;
                if (fa.LastPilotYaw_Input != 0f) turning++;
                // Braking here means flight assist is on with zero thrust and strafe input, yet
                // some energy is still demanded.
                if (fa.Enabled && fa.LastPilotThrust == 0f && fa.LastPilotStrafe_X == 0f
                    && fa.LastPilotStrafe_Y == 0f && Sum(ev.DemandJ) > 0.0) braking++;
                // Actual use may exceed the grant only by 1e-5 relative plus 1e-6 J. For example,
                // a 1000 J grant allows up to 1000.010001 J.
                foreach (var a in ev.ActualJ)
                {
                    var g = ev.Grants.FirstOrDefault(x => x.moduleId == a.id);
                    if (g != null && a.energyJ > g.grantedJ * (1 + 1e-5) + 1e-6) overpaid++;
                }
                // Effort counts as reduced when the summed absolute thrust, strafe and torque fall
                // more than 1e-3 below the probe effort's sum.
                if (System.Math.Abs(ev.Effort.BodyThrustN) + System.Math.Abs(ev.Effort.BodyStrafeN)
                    + System.Math.Abs(ev.Effort.TorqueNm)
                    < System.Math.Abs(ev.ProbeEffort.BodyThrustN) + System.Math.Abs(ev.ProbeEffort.BodyStrafeN)
                    + System.Math.Abs(ev.ProbeEffort.TorqueNm) - 1e-3)
                    reduced++;
            };

            await F2NetworkTraceHarness.Record(o);
            TestContext.WriteLine($"shortage={shortage} turning={turning} braking={braking} reduced={reduced} overpaid={overpaid}");
            Assert.That(shortage, Is.GreaterThan(30), "дефицит длится");
            Assert.That(turning, Is.GreaterThan(5), "дефицит на повороте");
            Assert.That(braking, Is.GreaterThan(5), "дефицит на FA-торможении");
            Assert.That(reduced, Is.GreaterThan(10), "усилие урезано");
            Assert.That(overpaid, Is.Zero, "оплата не больше выданного");
        }

        /// <summary>
        /// Samples the location state each tick, then checks the dock and undock sequence and the
        /// readout flags in the delivered messages.
        /// </summary>
        [Test]
        public async Task DockAndUndockOnServer()
        {
            var o = Scenario("dock200");
            var states = new List<LocationState>();
            o.AfterTick = (_, s, c) => states.Add(s.Entity(c).locationContext.State);

            var trace = await F2NetworkTraceHarness.Record(o);
            // The first docked sample; requiring an index above 0 also means the ship was not
            // docked at the very first sample.
            var docked = states.IndexOf(LocationState.Docked);
            Assert.That(docked, Is.GreaterThan(0), "корабль пристыковался");
            Assert.That(states.Skip(docked).Contains(LocationState.InFlight), Is.True, "и вылетел");
            var msgs = trace.events.Where(e => e.kind == "server")
                .Select(e => ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(e.b64))).ToList();
            // The shared per-tick flight check from F2TraceScenarioTests is applied to every
            // decoded message of this run.
            F2TraceScenarioTests.AssertFlightEveryTick(msgs.ToArray(), "dock200");
            var readouts = msgs
                .Select(m => m.WorldSnapshot?.OwnerF2Readout ?? F2CompanionCodec.Decode(m.F2OwnerCompanion)?.Readout)
                .Where(r => r != null).ToList();
            // Counts readouts whose flags have the HangarOpen bit set.
            Assert.That(readouts.Count(r => (r!.Flags & (uint)F2ReadoutFlags.HangarOpen) != 0),
                Is.GreaterThan(5), "в доке показания несут признак открытого интервала ангара");
        }

        [Test]
        public async Task ReconnectStartsNewSessionWithPackage()
        {
            var trace = await F2NetworkTraceHarness.Record(Scenario("reconnect200"));
            var server = trace.events.Where(e => e.kind == "server")
                .Select(e => ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(e.b64))).ToList();
            var accepts = server.Where(m => m.MessageCase == ServerMessageProto.MessageOneofCase.ConnectionAccepted).ToList();

            // The trace records the reconnect as its own event kind, and exactly one must appear.
            Assert.That(trace.events.Count(e => e.kind == "reconnect"), Is.EqualTo(1));
            Assert.That(accepts.Count, Is.EqualTo(2));
            // The two accepts must carry different session generations.
            Assert.That(accepts[0].ControlContext.SessionGeneration, Is.Not.EqualTo(accepts[1].ControlContext.SessionGeneration), "новый сеанс");
            // Position of the second accept; the checks after it look only at messages received
            // from that point on.
            var second = server.IndexOf(accepts[1]);
            Assert.That(server.Skip(second).Any(m => m.MessageCase == ServerMessageProto.MessageOneofCase.F2ShipDescriptor), Is.True, "описание нового сеанса (новое соединение)");
            // After the second accept, every snapshot must carry the new generation, so none from
            // the old session arrives late.
            Assert.That(server.Skip(second).Where(m => m.WorldSnapshot != null).All(m => m.ControlContext.SessionGeneration == accepts[1].ControlContext.SessionGeneration), Is.True, "снимки прежнего сеанса после переподключения не доходят");
        }

        /// <summary>
        /// Перестановки и дубли снимков на пути к клиенту: дублей около 5 % отправленных,
        /// перестановок не меньше.
        /// </summary>
        [TestCase("rtt050rd")]
        [TestCase("rtt200rd")]
        [TestCase("rtt500rd")]
        public async Task ReorderAndDuplicateSnapshotsPresent(string name)
        {
            var ticks = await SnapshotTicks(Scenario(name));
            // Duplicates are the extra copies beyond the distinct ticks.
            var dupes = ticks.Count - ticks.Distinct().Count();
            // Counts adjacent pairs where a later-arriving snapshot has a lower tick. For example,
            // arrival order 1, 3, 2, 4 gives one.
            var reorder = ticks.Zip(ticks.Skip(1), (a, b) => b < a ? 1 : 0).Sum();
            // Sent is the number of distinct ticks delivered.
            var sent = ticks.Count - dupes;
            TestContext.WriteLine($"{name}: snapshots={ticks.Count} sent={sent} duplicates={dupes} reordered={reorder}");
            // If 150 distinct snapshots arrive, 7 or 8 duplicates are allowed.
            Assert.That(dupes, Is.InRange(sent / 20, sent / 20 + 1),
                "дубли — каждый 20-й снимок (5 %)");
            Assert.That(reorder, Is.GreaterThanOrEqualTo(sent / 20));
        }

        /// <summary>
        /// With OrderedDown and no jitter, the fixed reorder offset still puts a late snapshot
        /// after the next one.
        /// </summary>
        [Test]
        public async Task OrderedDownKeepsFixedReorderOffsets()
        {
            // No jitter is set, so any drop in tick order comes from the reorder share, and at
            // least one in twenty received snapshots must arrive out of order.
            var ticks = await SnapshotTicks(new F2NetworkTraceHarness.Options { Name = "ordered-reorder", OrderedDown = true, ReorderShare = 0.05 });
            Assert.That(ticks.Zip(ticks.Skip(1), (a, b) => b < a ? 1 : 0).Sum(), Is.GreaterThanOrEqualTo(ticks.Count / 20));
        }

        // Ticks of the world snapshots in the order the client received them.
        static async Task<List<ulong>> SnapshotTicks(F2NetworkTraceHarness.Options options) =>
            (await F2NetworkTraceHarness.Record(options)).events
                .Where(e => e.kind == "server")
                .Select(e => ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(e.b64)))
                .Where(m => m.WorldSnapshot != null)
                .Select(m => m.WorldSnapshot!.Tick).ToList();
    }
}
