/*
 * Records several simulated network traces and computes worst-case F2 payload sizes, then checks
 * them all against byte budgets. It writes the combined result as a JSON receipt and compares it
 * byte for byte with a file in the repository. Each trace goes through Measure into a TraceRow,
 * and every Measure call gets the same reliable-message size dictionary. Hull, wide-snapshot and
 * cadence rows are then folded into one within flag. A second test records a short probe trace and
 * checks only the snapshot size counters.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NUnit.Framework;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Tests.Server;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.Network;

/// <summary>
/// Machine-produced bytes receipt.
/// </summary>
public sealed partial class F2TrafficBudgetTests
{
    /// <summary>
    /// The serialized text from these options is both written to disk and compared against the
    /// file, so changing them changes the expected receipt.
    /// </summary>
    private static readonly JsonSerializerOptions ReceiptJson = new() { WriteIndented = true };

    /// <summary>
    /// D3 sets a minimum width only: 7 gives "def007", while 1234 gives "def1234".
    /// </summary>
    internal static string FieldDefinitionId(int n) => "def" + n.ToString("D3");

    [Category("LeftOut")]
    [Test]
    public async Task OwnerStreamAdditionWithinBudgetReceipt()
    {
        // Shared by all five Measure calls below, so the final size checks cover the values from
        // every trace together.
        var reliable = new Dictionary<string, int>();
        var traces = new List<TraceRow>();
        // Captured at tick 100, before the first switch, so that tick 200 can choose a ship that
        // is neither the starting ship nor the first switch target.
        string? home = null;
        var resume = await F2NetworkTraceHarness.Record(new F2NetworkTraceHarness.Options
        {
            Name = "three-hulls-200",
            UpMs = 100,
            DownMs = 100,
            Ticks = 300,
            Scenario = async (tick, s, c, _) =>
            {
                if (tick == 100)
                {
                    home = c.ControlContext.ShipInstanceId;
                    await s.RequestSwitch(c, 1, s.OtherShip(c));
                }
                else if (tick == 200)
                {
                    var home2 = c.ControlContext.ShipInstanceId;
                    // First throws if the fleet has no third ship distinct from home and home2, so
                    // this scenario needs at least three ships.
                    await s.RequestSwitch(c, 2, s.Entity(c).ownedFleet.State.Ships.Select(x => x.ShipInstanceId).First(id => id != home && id != home2));
                }
            },
        });
        traces.Add(Measure(resume, reliable));
        traces.Add(Measure(await F2NetworkTraceHarness.Record(new F2NetworkTraceHarness.Options { Name = "rtt050", UpMs = 25, DownMs = 25 }), reliable));
        traces.Add(Measure(await F2NetworkTraceHarness.Record(new F2NetworkTraceHarness.Options { Name = "rtt2000", UpMs = 1000, DownMs = 1000 }), reliable));
        traces.Add(Measure(await F2NetworkTraceHarness.Record(F2TraceScenarioExTests.Scenario("restart200")), reliable));
        // Single throws unless exactly one context scenario is named "gate500".
        var (context, up, ticks, scenario) = F2TraceScenarioTests.ContextScenarios.Single(x => x.Item1 == "gate500");
        traces.Add(Measure(await F2NetworkTraceHarness.Record(context, up, 0, ticks, 7, scenario), reliable));

        // conservativeD0Bps is 30 bare companion sizes plus 6 times the extra bytes a 16-entry
        // readout adds; with a 100 B bare companion and 200 B with readout, it is 30·100 + 6·100 =
        // 3600, which would fail the 3000 check.
        var worst = new Dictionary<string, int>
        {
            ["flight10"] = Size(WorstFlight(), 9),
            ["flightD0"] = Size(HudFlight(), 9),
            ["readout6Payload"] = WorstReadout(6).CalculateSize(),
            ["readout7Payload"] = WorstReadout(7).CalculateSize(),
            ["readout16Payload"] = WorstReadout(16).CalculateSize(),
            ["readout16"] = Size(WorstReadout(16), 10),
            ["companionD0"] = F2FlightWire.Companion(281474976710654ul, HudFlight(), WorstReadout(16)).CalculateSize(),
            ["conservativeD0Bps"] = 30 * F2FlightWire.Companion(281474976710654ul, HudFlight(), null).CalculateSize() + 6 * (F2FlightWire.Companion(281474976710654ul, HudFlight(), WorstReadout(16)).CalculateSize() - F2FlightWire.Companion(281474976710654ul, HudFlight(), null).CalculateSize()),
        };
        var hulls = HullRows();
        // The same limits are asserted one by one below; within additionally goes into the
        // receipt, and the &= that follows can only clear it.
        var within = hulls.All(h => h.streamUsualBps <= 3000 && h.streamWorstBps <= 3000)
            && traces.All(t => t.f2Bps <= 3000 && t.snapshotsWithF2Over1200 == 0 && t.maxCompanionBytes <= 240)
            && reliable.Values.All(v => v <= F2WireLimits.MaxReliableMessageBytes);
        var wideSnapshots = WideSnapshotRows();
        var cadence = await DynamicFieldSyncTests.CadenceRows();
        within &= wideSnapshots.All(row =>
            row.maxSnapshotBytes <= 1200
            && row.maxCompanionBytes <= 240
            && row.maxF2BytesPerSecond <= 3000
            && row.initialBytes <= F2WireLimits.MaxReliableMessageBytes
            && !row.skyEnabled);
        var receipt = new Receipt("bytes", "f3-a1-existing-f2-b2-thermal-annulus-not-final-mixed-family", 2, 1200, 1100, F2WireLimits.MaxReliableMessageBytes, hulls, worst, reliable, traces, wideSnapshots, cadence, DynamicFieldSyncTests.EnvelopeRows(), within);
        // Converting CRLF to LF and adding one trailing newline keeps the text identical on every
        // platform, which the byte comparison at the end depends on.
        var text = JsonSerializer.Serialize(receipt, ReceiptJson).Replace("\r\n", "\n") + "\n";
        TestContext.WriteLine(text);
        var path = Path.Combine(SectorTestPaths.RepoRoot(), "docs/baselines/2026-11-15-f3-families-a1", "f2-traffic-budget.json");
        // The file is written only when the variable is exactly "1"; otherwise it must already
        // exist and match, or the assertions below fail.
        if (Environment.GetEnvironmentVariable("U2_F2_WRITE_RECEIPT") == "1")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        // Assert.Multiple reports every failed budget in one run instead of stopping at the first
        // one.
        Assert.Multiple(() =>
        {
            Assert.That(hulls.Select(h => h.hull), Is.EquivalentTo(new[] { "diesel_pony", "strizh", "severin_mir" }), "три корпуса");
            foreach (var h in hulls)
            {
                Assert.That(h.streamWorstBps, Is.LessThanOrEqualTo(3000), $"{h.hull}: поток F2 в худшем случае ≤ 3 КБ/с (Б2)");
                Assert.That(h.descriptorMessageBytes, Is.LessThanOrEqualTo(F2WireLimits.MaxReliableMessageBytes), $"{h.hull}: описание одним сообщением");
            }
            // Single also fails if the three-hulls trace row is missing or duplicated.
            Assert.That(traces.Single(t => t.name == "three-hulls-200").descriptors, Is.EqualTo(3), "три описания — по одному на корпус");
            foreach (var t in traces)
            {
                Assert.That(t.f2Bps, Is.LessThanOrEqualTo(3000), $"{t.name}: постоянная добавка F2 ≤ 3 КБ/с");
                Assert.That(t.snapshotsWithF2Over1200, Is.Zero, $"{t.name}: F2 не добавлен в сообщение > 1200 Б");
                Assert.That(t.maxCompanionBytes, Is.LessThanOrEqualTo(240), $"{t.name}: сопутствующее ≤ 240 Б");
                Assert.That(t.readoutsMax30, Is.LessThanOrEqualTo(6), $"{t.name}: Б4 — не больше 6 показаний в окне 30 тактов");
                // InRange is inclusive, so a first readout exactly at the minimum interval still
                // passes.
                Assert.That(t.firstReadoutTicks, Is.InRange(0, F2WireLimits.ReadoutMinIntervalTicks), $"{t.name}: первые показания ≤ {F2WireLimits.ReadoutMinIntervalTicks} тактов");
            }
            Assert.That(reliable.Values.All(v => v <= F2WireLimits.MaxReliableMessageBytes), Is.True, "надёжные сообщения ≤ 65 536 Б");
            Assert.That(worst["companionD0"], Is.LessThanOrEqualTo(240), "HUD 2.2 D=0");
            Assert.That(worst["conservativeD0Bps"], Is.LessThanOrEqualTo(3000), "HUD 2.2 D=0 поток");
            Assert.That(within, Is.True, "бюджет");
            Assert.That(File.Exists(path), Is.True, "receipt записан (U2_F2_WRITE_RECEIPT=1)");
            // The guard avoids reading a missing file; the missing case is already reported by the
            // assertion just above.
            if (File.Exists(path))
            {
                // The stored file's bytes must equal the UTF-8 bytes of the freshly produced text,
                // so any change to a measured number fails until the receipt is rewritten.
                Assert.That(ReadAllBytesWithLf(path), Is.EqualTo(System.Text.Encoding.UTF8.GetBytes(text)), "receipt устарел: U2_F2_WRITE_RECEIPT=1");
            }
        });
    }

    [Test]
    public async Task PackedTraceHasNoLegacyOversizeOrTransportBypass()
    {
        // This dictionary belongs to this test alone and is not checked afterward; it exists only
        // because Measure takes one.
        var reliable = new Dictionary<string, int>();
        var resume = await F2NetworkTraceHarness.Record(new F2NetworkTraceHarness.Options { Name = "probe", UpMs = 100, DownMs = 100, Ticks = 60 });
        // One 60-tick run at 100 ms each way supplies the three counters that are logged and
        // asserted below.
        var row = Measure(resume, reliable);
        TestContext.WriteLine($"snapshots over 1200: {row.snapshotsOver1200}, with F2: {row.snapshotsWithF2Over1200}, legacy base: {row.legacyOversizedBase}, max snapshot {row.maxSnapshotBytes} B");
        Assert.Multiple(() =>
        {
            Assert.That(row.snapshotsWithF2Over1200, Is.Zero, "F2 не выводит снимок за 1200 Б");
            Assert.That(row.snapshotsOver1200, Is.Zero, "готовый снимок всегда проходит единый предел");
            Assert.That(row.legacyOversizedBase, Is.Zero, "старого bypass/hard-skip пути больше нет");
        });
    }

    internal sealed partial record SurfacePackingRow(
        int ships,
        int rocks,
        bool surface,
        bool f2,
        string motion,
        int ticks,
        ulong firstTick,
        int minRocksPerSnapshot,
        int maxRocksPerSnapshot,
        int ownerAndAllRocksEnvelopeBytes,
        int maxSnapshotBytes,
        int snapshotsAboveTarget,
        int maxCompanionBytes,
        int maxF2BytesPerSecond,
        int maxRockGapTicks,
        int maxMovingRockGapTicks,
        int maxShipGapTicks,
        int distinctSurfaceKinds,
        int surfaceBytesPerRock);
}
