/*
 * Exercises the F2 transition pipeline from several sides. A log turns pairs of consecutive ship
 * readouts into discrete transition records. A wire packer splits those records into messages that
 * stay within 65536 bytes. A client journal holds events until a descriptor arrives and drops
 * repeats. Further tests cover brake availability and panel projection over a flight schedule,
 * restart button gating, and low-reserve rearming. The tests share only the State helper, which
 * builds a fresh baseline readout that callers then mutate.
 */
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class F2TransitionTests
{
    /// <summary>
    /// Builds a readout with one "march" panel at full bar, one fuel entry, charge 1 and four
    /// limit-reason slots. Only the first slot holds the given reason, so the defaults give the
    /// healthy baseline.
    /// </summary>
    private static F2ShipReadout State(string reason = "", float fuel = 1)
    {
        var panel = new F2ModuleMiniPanelState { ModuleId = "march", BarPercent = 100 };
        return new F2ShipReadout
        {
            FuelKg = [fuel], ChargeJ = 1, LimitReasons = [reason, "", "", ""], Modules = [panel],
        };
    }

    [Test]
    public void ConstantMarchHasNoSpamAndEveryCommitKeepsTransitions()
    {
        var log = new F2TransitionLog();
        var healthy = State();
        // Per-module array of four nullable ints. Only the first slot has a value, and it is
        // passed unchanged to every Commit in these tests.
        var no = new int?[] { 0, null, null, null };
        // With emit false and all-zero outputs the log stays empty.
        log.Commit(0, healthy, healthy, new double[4], no, emit: false);
        Assert.That(log.Count, Is.Zero, "idle before first request");
        // 900 identical healthy commits add nothing, so an unchanged state is never re-reported.
        for (ulong tick = 1; tick <= 900; tick++) log.Commit(tick, healthy, healthy, [1d, 1, 1, 1], no, emit: true);
        Assert.That(log.Count, Is.Zero);

        var limited = State("hot-derating");
        // The reason moving from empty to "hot-derating" gives LimitStarted at tick 901. The dip
        // of the first output value to .6 adds no event, since exactly two kinds are expected
        // after the next commit.
        log.Commit(901, healthy, limited, [.6, 1, 1, 1], no, emit: true);
        log.Commit(902, limited, healthy, [1d, 1, 1, 1], no, emit: true);
        var events = log.Drain();
        Assert.That(events.Select(e => e.Kind), Is.EqualTo(new[]
        {
            F2TransitionKind.LimitStarted, F2TransitionKind.LimitCleared,
        }));
        // Sequence numbers start at 1 and rise by one per event. Each tick is taken from the
        // commit that produced the event.
        Assert.That(events.Select(e => e.Sequence), Is.EqualTo(new ulong[] { 1, 2 }));
        Assert.That(events.Select(e => e.Tick), Is.EqualTo(new uint[] { 901, 902 }));
        // Drain emptied the log, so this zero count concerns only the .99 commit.
        log.Commit(903, healthy, healthy, [.99, 1, 1, 1], no, emit: true);
        Assert.That(log.Count, Is.Zero, "availability не является наблюдением OUTPUT");
    }

    /// <summary>
    /// 30 records must fit in one message, while 1100 must be split into two.
    /// </summary>
    [TestCase(30, 1)]
    [TestCase(1100, 2)]
    public void WholeRecordsFitFinalEnvelope(int count, int messages)
    {
        // Every context field is at its widest value to maximise envelope overhead.
        var context = new ControlContextProto
        {
            SessionGeneration = new('s', 64), ShipInstanceId = new('p', 64),
            Version = ulong.MaxValue, EntityId = uint.MaxValue, ClientId = uint.MaxValue, SectorId = int.MaxValue,
        };
        // Sequences rise toward ulong.MaxValue. For count 30 they run from MaxValue-30 up to
        // MaxValue-1.
        var records = Enumerable.Range(0, count).Select(i => new F2TransitionRecord
        {
            Sequence = ulong.MaxValue - (ulong)(count - i), Tick = uint.MaxValue,
            Kind = F2TransitionKind.OutputChanged, ModuleIndex = 15, Reason = new('r', 32), Value = .5f,
        }).ToArray();
        // One event plus its 2-byte field prefix takes at most 62 bytes. 30 × 62 = 1860 fits in
        // one message, but 1100 × 62 = 68200 exceeds 65536 and forces a second message.
        Assert.That(F2TransitionWire.Event(records[0]).CalculateSize() + 2, Is.LessThanOrEqualTo(62));
        var packed = F2TransitionWire.Pack(context, context.ShipInstanceId, records);
        Assert.That(packed.Count, Is.EqualTo(messages));
        Assert.That(packed.All(m => m.CalculateSize() <= 65536), Is.True);
        // Logs message sizes to the test output only; nothing is asserted here.
        TestContext.Out.WriteLine(string.Join(",", packed.Select(m => m.CalculateSize())));
        // Records are neither dropped, duplicated nor reordered when they are split across
        // messages.
        Assert.That(packed.SelectMany(m => m.F2TransitionEvents.Events).Select(e => e.Sequence),
            Is.EqualTo(records.Select(e => e.Sequence)));
        // Tick, the 32-byte reason and the module index all survive encoding at full width.
        Assert.That(packed.SelectMany(m => m.F2TransitionEvents.Events).All(e =>
            e.ServerTick == uint.MaxValue && e.Reason.Length == 32 && e.HasModuleIndex), Is.True);
        // A 64000-character session string plus 30 × 62 bytes comes to more than 65536, so even 30
        // records must be spread over several messages.
        context.SessionGeneration = new('s', 64000);
        var big = F2TransitionWire.Pack(context, context.ShipInstanceId, records.Take(30).ToArray());
        Assert.That(big.Count, Is.GreaterThan(1));
        Assert.That(big.All(m => m.CalculateSize() <= 65536), Is.True);
    }

    [Test]
    public void JournalWaitsDescriptorDeduplicatesAndReportsGap()
    {
        var journal = new F2TransitionJournal();
        var entries = new System.Collections.Generic.List<F2JournalEntry>();
        // Every published entry is collected so the test can count and inspect them.
        journal.Published += entries.Add;
        var context = new ControlContextProto { SessionGeneration = "session", ShipInstanceId = "pony", Version = 1, EntityId = 1 };
        journal.Bind(context);
        var proto = new F2TransitionEventsProto { ShipInstanceId = "pony" };
        proto.Events.Add(new F2TransitionEventProto
        {
            Sequence = 1, ModuleIndex = 0, Kind = F2TransitionKindProto.F2TransitionKindLimitStarted,
            Reason = ByteString.CopyFromUtf8("hot-derating"),
        });
        // Without a descriptor the event is held, not published.
        journal.Accept(context, proto);
        Assert.That(entries, Is.Empty);
        var descriptor = F2HudReadoutTests.Descriptor();
        // The descriptor releases the held event. Its text carries uppercase module and reason
        // labels.
        journal.DescriptorReady(descriptor);
        Assert.That(entries.Single().Text, Does.Contain("MARCH").And.Contain("OVERHEAT"));
        // The same sequence 1 again is ignored.
        journal.Accept(context, proto, descriptor);
        Assert.That(entries.Count, Is.EqualTo(1));
        // Jumping to sequence 3 skips 2, so Accept publishes a gap entry and then the event.
        // Module index 99 keeps "main" out of the text.
        proto.Events[0].Sequence = 3;
        proto.Events[0].ModuleIndex = 99;
        journal.Accept(context, proto, descriptor);
        Assert.That(entries.Count, Is.EqualTo(3));
        Assert.That(entries[1].Gap, Is.True);
        Assert.That(entries[2].Text, Does.Not.Contain("main"));
        // A context with a different version is rejected until it is bound.
        var stale = context.Clone();
        stale.Version++;
        journal.Accept(stale, proto, descriptor);
        Assert.That(entries.Count, Is.EqualTo(3));
        // Rebinding keeps the sequence watermark, so sequence 3 stays deduplicated.
        journal.Bind(stale);
        journal.Accept(stale, proto, descriptor);
        Assert.That(entries.Count, Is.EqualTo(3), "gate preserves identity watermark");
    }

    [TestCase(F2DurabilityCause.Overheat)]
    [TestCase(F2DurabilityCause.Damage)]
    public void TauUsesCurrentAvailabilityAndKeepsCauseImmediate(F2DurabilityCause cause)
    {
        // Full availability starts at tick 100. A zeroed record at offset 30 makes tick 130 (100 +
        // 30) the first unavailable tick.
        var healthy = F2FlightSchedule.Flat(100, [1, 1, 1, 1]);
        healthy.RecordOffsets = [30]; healthy.RecordQ8 = [new byte[4]]; healthy.LastCoveredOffset = 30;
        var immediateCause = new F2ModuleMiniPanelState { Square = F2PanelColor.Green, BarPercent = 100 };
        var commandedCause = new F2ModuleMiniPanelState
        {
            Square = F2PanelColor.Red, Bar = F2PanelColor.Red, Cause = cause,
            Diagnostic = F2PanelDiagnostic.Failure,
        };
        for (ulong tick = 100; tick < 130; tick++)
        {
            // While availability is 1, brake acceleration stays at the requested 10 and no text is
            // shown.
            Assert.That(F2BrakeAvailability.Acceleration(10, healthy, tick), Is.EqualTo(10));
            Assert.That(F2BrakeAvailability.Text(healthy, tick, "critical-hot-stop"), Is.Empty);
            // With availability above zero, the square is green and the diagnostic None, but the
            // commanded cause is kept.
            var tau = F2AppliedPanelProjection.Apply(commandedCause, immediateCause, healthy.AvailabilityAt(tick, 0));
            Assert.That(tau.Square, Is.EqualTo(F2PanelColor.Green));
            Assert.That(tau.Cause, Is.EqualTo(cause));
            Assert.That(tau.Diagnostic, Is.EqualTo(F2PanelDiagnostic.None));
        }
        Assert.That(F2BrakeAvailability.Acceleration(10, healthy, 130), Is.Zero);
        Assert.That(F2BrakeAvailability.Text(healthy, 130, "critical-hot-stop"), Is.EqualTo("BRAKE UNAVAILABLE"));
        // At availability 0 the square is red whichever argument carries the red state. At
        // availability 1 it is green in either order.
        Assert.That(F2AppliedPanelProjection.Apply(commandedCause, immediateCause, 0).Square, Is.EqualTo(F2PanelColor.Red));
        Assert.That(F2AppliedPanelProjection.Apply(immediateCause, commandedCause, 0).Square, Is.EqualTo(F2PanelColor.Red), "restart result before applied output");
        Assert.That(F2AppliedPanelProjection.Apply(immediateCause, commandedCause, 1).Square, Is.EqualTo(F2PanelColor.Green));
        var weaker = F2FlightSchedule.Flat(0, [1, .4, 1, 1]);
        // Brake acceleration scales by the second channel: 10 × .4 = 4.
        Assert.That(F2BrakeAvailability.Acceleration(10, weaker, 1), Is.EqualTo(4).Within(.01));
    }

    [Test]
    public void RestartBindingSendsOneIndexAndWaitsForResultOrReadout()
    {
        var descriptor = F2HudReadoutTests.Descriptor();
        var panel = new F2ModuleMiniPanelState
        {
            ModuleId = "main", IsButton = true, Action = F2PanelAction.RestartReady, BarPercent = 50,
        };
        // The panel is encoded into an 8-byte slot and passed as the readout's module bytes.
        var bytes = new byte[8];
        F2PanelCodec.Encode(panel, bytes, 0);
        var readout = new F2ShipReadoutProto
        {
            HudSchemaVersion = 1, TemperatureK = 300,
            ModuleDiagnostics = ByteString.CopyFrom(new byte[3]),
            LimitReasons = ByteString.CopyFrom(new byte[4]),
            Modules = ByteString.CopyFrom(bytes),
        };
        readout.FuelKg.Add(1);
        var ingest = new F2FlightScheduleIngest();
        // Snapshot tick 1 supplies the readout that the model and binding read.
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = 1, OwnerF2Readout = readout });
        var model = new F2ShipReadoutModel();
        model.Update(true, descriptor, ingest, new F2HudDisplayConfig());
        var binding = new F2ModulePanelBinding();
        binding.Update(model);
        // An unknown module id is refused. "main" resolves to index 0.
        Assert.That(binding.TryRestart("unknown", out _), Is.False);
        Assert.That(binding.TryRestart("main", out int index), Is.True);
        Assert.That(index, Is.Zero);
        // Once a restart is pending, a second request is refused and the panel is no longer shown
        // as a button.
        Assert.That(binding.TryRestart("main", out _), Is.False);
        Assert.That(binding.Panel(0).IsButton, Is.False);
        // A result for index 0 clears the pending state, so a new request succeeds.
        binding.Result(0, "Queued");
        Assert.That(binding.TryRestart("main", out _), Is.True);
        // A fresh readout at tick 6 also clears the pending state from the previous line.
        ingest.OnSnapshot(new WorldSnapshotProto { Tick = 6, OwnerF2Readout = readout });
        model.Update(true, descriptor, ingest, new F2HudDisplayConfig());
        binding.Update(model);
        Assert.That(binding.TryRestart("main", out _), Is.True);
    }

    [Test]
    public void PhysicalTransitionsAreSingleAndCausePrecedesDelayedOutput()
    {
        var log = new F2TransitionLog();
        var healthy = State();
        var no = new int?[] { 0, null, null, null };
        log.Commit(99, healthy, healthy, [1d, 1, 1, 1], no, emit: true);
        // Zero fuel, zero charge, a new reason and a protection flag each start their own
        // transition in one commit. The comparison ignores order.
        var limited = State("critical-hot-stop", 0);
        limited.ChargeJ = 0; limited.Flags = F2ReadoutFlags.ColdProtection;
        log.Commit(100, healthy, limited, [1d, 1, 1, 1], no, emit: true);
        Assert.That(log.Drain().Select(x => x.Kind), Is.EquivalentTo(new[]
        {
            F2TransitionKind.LimitStarted, F2TransitionKind.ProtectionStarted,
            F2TransitionKind.FuelEmpty, F2TransitionKind.ChargeEmpty,
        }));
        // Repeated identical limited commits emit nothing.
        for (ulong tick = 101; tick < 130; tick++) log.Commit(tick, limited, limited, [1d, 1, 1, 1], no, emit: true);
        Assert.That(log.Count, Is.Zero, "cause does not repeat and output is still applied");
        // A changed reason, the cleared flag and a red module with zero output give three kinds.
        // Fuel and charge stay empty, so no new empty events appear.
        var inhibited = State("resource-empty", 0);
        inhibited.ChargeJ = 0; inhibited.Modules[0].Square = F2PanelColor.Red;
        log.Commit(130, limited, inhibited, [0d, 1, 1, 1], no, emit: true);
        Assert.That(log.Drain().Select(x => x.Kind), Is.EquivalentTo(new[]
        {
            F2TransitionKind.LimitChanged, F2TransitionKind.ProtectionCleared,
            F2TransitionKind.ModuleStopped,
        }));
        // Returning to healthy clears the limit and restarts the module. No refill kinds are
        // expected.
        log.Commit(131, inhibited, healthy, [1d, 1, 1, 1], no, emit: true);
        Assert.That(log.Drain().Select(x => x.Kind), Is.EquivalentTo(new[]
        {
            F2TransitionKind.LimitCleared, F2TransitionKind.ModuleStarted,
        }));
        // Two restart results for the same module and tick yield one RestartResult.
        log.Restart(132, 0, F2RestartIntentResult.Queued);
        log.Restart(132, 0, F2RestartIntentResult.Duplicate);
        Assert.That(log.Drain().Single().Kind, Is.EqualTo(F2TransitionKind.RestartResult));
    }

    [Test]
    public void LowTransitionsRearmOnlyAfterRefill()
    {
        // Observe returns 3 the first time both arguments become true and 0 while they stay true.
        // Lowering and then raising only the first argument returns 1, so only that input rearms.
        var low = new F2LowReserveTransitions();
        Assert.That(low.Observe(false, false), Is.Zero);
        Assert.That(low.Observe(true, true), Is.EqualTo(3));
        Assert.That(low.Observe(true, true), Is.Zero);
        Assert.That(low.Observe(false, true), Is.Zero);
        Assert.That(low.Observe(true, true), Is.EqualTo(1));
    }
}
