/*
 * Records a matrix of simulated network traces as gzip-compressed JSON and then reads them back to
 * check that every flight schedule sent by the server decodes and matches the recorded oracle
 * availability tick by tick. The two tests share only the directory named by U2_F2_TAU_TRACES;
 * without it both are ignored. Order plus NonParallelizable makes the writer run before the
 * reader. The reader rebuilds file names from the same delay, round-trip and case lists, so both
 * loops must stay in step or opening a file fails.
 */
using System.IO.Compression;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// AC-τ5/τ6: .NET-контракт wire-матрицы. Пишет матрицу доставки если задано
/// U2_F2_TAU_TRACES, каждый record снимок/контрольный Base сверяет через wire F2FlightScheduleProto
/// на всех окнах инкл. inclusive-граничных.
/// </summary>
[TestFixture, NonParallelizable]
public sealed class F2TauTraceTests
{
    [Test, Order(0)]
    public async Task WriteDeliveryMatrix()
    {
        var dir = Environment.GetEnvironmentVariable("U2_F2_TAU_TRACES");
        if (string.IsNullOrEmpty(dir))
        {
            Assert.Ignore("AC-τ5/τ6: задайте U2_F2_TAU_TRACES для записи и последующего Unity EditMode");
        }

        Directory.CreateDirectory(dir!);
        var delays = new[] { 15, 30, 45 };
        for (var d = 0; d < delays.Length; d++)
        {
            var d1 = delays[d];
            // Since && binds tighter than ||, the series is 1.0 before 90+d1, 0 up to 270+d1, 1.0
            // up to 450+d1, then 0. For example, d1=15 gives 1.0 for ticks 0..104, 0 for 105..284,
            // 1.0 for 285..464 and 0 from 465 on.
            Func<long, string, double> lut = (tick, _) =>
                tick < 90 + d1 || tick >= 270 + d1 && tick < 450 + d1 ? 1.0 : 0.0;
            // 3 delays × 5 round trips × 7 cases give 105 files, each named
            // tau{delay}_{rtt}_{case}.
            foreach (var rtt in new[] { 50, 200, 500, 1000, 2000 })
            {
                foreach (var h in new[] { "J0", "L0", "F30", "L50", "L50x2", "B15", "B30" })
                {
                    // Each direction gets half the round trip, and jitter is 30% of that except
                    // for J0. For example, rtt 200 gives 100 ms each way with 30 ms jitter. L50
                    // drops half the downstream, L50x2 also half the upstream, and B15/B30 set a
                    // 15- or 30-tick burst at tick 90.
                    var y = new F2NetworkTraceHarness.Options
                    {
                        Name = $"tau{d1}_{rtt}_{h}",
                        Ticks = 660,
                        ResponseDelayTicks = d1,
                        UpMs = rtt / 2.0,
                        DownMs = rtt / 2.0,
                        DownJitterMs = h == "J0" ? 0 : rtt / 2.0 * 0.3,
                        OrderedDown = h == "F30",
                        DownLossShare = h.StartsWith("L50") ? 0.5 : 0,
                        UpLossShare = h == "L50x2" ? 0.5 : 0,
                        BurstAtTick = 90,
                        BurstTicks = h == "B15" ? 15 : h == "B30" ? 30 : 0,
                        Series = lut,
                    };
                    await Write(dir!, y);
                }
            }
        }

        foreach (var n in new[] { "dock200", "reconnect200" })
        {
            // Reuses two named scenarios from another fixture, overriding only the name and the
            // response delay.
            var y0 = F2TraceScenarioExTests.Scenario(n);
            y0.Name = "tau_" + n;
            y0.ResponseDelayTicks = 30;
            await Write(dir!, y0);
        }

        await Write(dir!, new F2NetworkTraceHarness.Options
        {
            Name = "tau_initial_loss",
            Ticks = 150,
            ResponseDelayTicks = 30,
            UpMs = 100,
            DownMs = 100,
            BurstAtTick = 1,
            BurstTicks = 30,
        });
        // The series holds 1.0 before tick 70, ramps as (81 - t)/12 through tick 81 (t=75 gives
        // 0.5, t=81 gives 0), then jumps to 0.2.
        await Write(dir!, new F2NetworkTraceHarness.Options
        {
            Name = "tau_overflow",
            Ticks = 180,
            ResponseDelayTicks = 45,
            UpMs = 25,
            DownMs = 25,
            BurstAtTick = 51,
            BurstTicks = 45,
            Series = (t, _) => t < 70 ? 1.0 : t > 81 ? 0.2 : (81 - t) / 12.0,
        });
    }

    static async Task Write(string dir, F2NetworkTraceHarness.Options options)
    {
        var trace = await F2NetworkTraceHarness.Record(options);
        // The oracle has one entry per tick including tick 0, so 660 ticks give 661 entries.
        Assert.That(trace.oracleQ8.Length, Is.EqualTo(options.Ticks + 1));
        // The reader opens only the 105 matrix files, not the scenario, initial-loss or overflow
        // traces written here.
        using var file = File.Create(Path.Combine(dir, options.Name + ".json.gz"));
        using var gz = new GZipStream(file, CompressionLevel.Optimal);
        JsonSerializer.Serialize(gz, trace);
        TestContext.WriteLine(options.Name);
    }

    [Test, Order(1)]
    public void RecordedMatrixWindowsMatchOracleThroughLastCoveredTick()
    {
        var dir = Environment.GetEnvironmentVariable("U2_F2_TAU_TRACES");
        if (string.IsNullOrEmpty(dir))
        {
            Assert.Ignore("AC-τ5: задайте U2_F2_TAU_TRACES с записанной матрицей");
        }

        var delays = new[] { 15, 30, 45 };
        var windows = 0;
        var ticks = 0;
        var boundaries = 0;
        for (var d = 0; d < delays.Length; d++)
        {
            var delay = delays[d];
            foreach (var rtt in new[] { 50, 200, 500, 1000, 2000 })
            {
                foreach (var h in new[] { "J0", "L0", "F30", "L50", "L50x2", "B15", "B30" })
                {
                    var name = $"tau{delay}_{rtt}_{h}";
                    using var file = File.OpenRead(Path.Combine(dir!, name + ".json.gz"));
                    using var gz = new GZipStream(file, CompressionMode.Decompress);
                    var trace = JsonSerializer.Deserialize<F2NetworkTraceHarness.Trace>(gz)!;
                    // Each server event is a base64 protobuf message that can carry up to three
                    // schedules; Check returns early for absent ones, so their fallback basis of 0
                    // is never used.
                    foreach (var evt in trace.events.Where(e => e.kind == "server"))
                    {
                        var message = ALRALOR.Shared.Proto.ServerMessageProto.Parser.ParseFrom(Convert.FromBase64String(evt.b64));
                        Check(message.WorldSnapshot?.OwnerF2Flight, message.WorldSnapshot?.Tick ?? 0);
                        var companion = F2CompanionCodec.Decode(message.F2OwnerCompanion);
                        Check(companion?.Flight, companion?.Tick ?? 0);
                        var context = message.ControlContext?.F2;
                        Check(context?.InitialFlight, context?.InitialBaseTick ?? 0);
                    }

                    void Check(F2FlightScheduleProto? wire, ulong basis)
                    {
                        if (wire is null) return;
                        // The expected delay is passed as the window length, and the next
                        // assertion requires the decoded window to cover exactly that many ticks.
                        Assert.That(F2FlightScheduleCodec.TryDecode(
                            wire.AvailabilityQ8, wire.Changes.ToByteArray(),
                            wire.Flags, wire.LastCoveredOffset, basis, (uint)delay, out var schedule), Is.True, name);
                        Assert.That(schedule.LastCoveredOffset, Is.EqualTo((uint)delay), $"{name}: три ступени не переполняют окно");
                        windows++;
                        var v = new byte[4];
                        // Walks from the tick after the basis through LastCoveredTick inclusive,
                        // stopping early if the oracle ends; negative oracle entries are skipped.
                        for (var t = basis + 1; t <= schedule.LastCoveredTick && t < (ulong)trace.oracleQ8.Length; t++)
                        {
                            if (trace.oracleQ8[(int)t] < 0) continue;
                            schedule.AvailabilityAt(t, v);
                            // The four channel bytes packed into one value must equal the oracle,
                            // and the per-channel accessor must equal FromQ8 of each byte.
                            Assert.That((long)F2FlightScheduleCodec.PackQ8(v), Is.EqualTo(trace.oracleQ8[(int)t]),
                                $"{name}: s={basis}, x={t}, h={schedule.LastCoveredTick}");
                            for (var c = 0; c < 4; c++)
                            {
                                Assert.That(schedule.AvailabilityAt(t, c), Is.EqualTo(F2FlightSchedule.FromQ8(v[c])));
                            }

                            ticks++;
                            // Counts checks at the inclusive last covered tick.
                            if (t == schedule.LastCoveredTick) boundaries++;
                        }
                    }
                }
            }
        }

        // Requiring at least one boundary check makes sure the inclusive edge was actually
        // compared and not cut off by the oracle length.
        Assert.That(boundaries, Is.GreaterThan(0));
        TestContext.WriteLine($"AC-τ5 wire: windows={windows}, covered ticks={ticks}, inclusive boundaries={boundaries}, mismatches=0");
    }
}
