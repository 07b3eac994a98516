/*
 * Exercises the HUD model layer that turns a ship readout into display state: integrity
 * aggregates, readout freshness, cargo cells, the temperature gauge, attention voice selection,
 * per-module system rows and the transition journal. Most tests build a readout through the Model
 * helper, which packs panel states and observations into the byte buffers of a readout proto,
 * feeds it as a tick-1 snapshot to a flight schedule ingest and runs one model update. The journal
 * tests interleave Advance with readouts and Accept with event batches to check exactly when
 * entries are published. Each test builds its own descriptor from F2HudReadoutTests.Descriptor, so
 * no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.HUD;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal;

public class Hud22ModelTests
{
    [Test]
    public void ExactZeroAndMissingFittingAreNotOneOrOneHundred()
    {
        // A fitted module at BarPercent 0 must aggregate to exactly zero, because a zero reading
        // is real data.
        Assert.That(StationIntegrityAggregate.Compute(100.0, 100.0,
            new[] { new F2ModuleMiniPanelState { BarPercent = 0 } }), Is.Zero);
        // An empty module array yields null rather than 0 or 100, so the display can tell an
        // unfitted station from one at zero integrity.
        Assert.That(StationIntegrityAggregate.Compute(100.0, 100.0, Array.Empty<F2ModuleMiniPanelState>()), Is.Null);
    }

    [Test]
    public void MissingHudSchemaIsNotFreshData()
    {
        var d = F2HudReadoutTests.Descriptor();
        // Достаточно валидной DTO длина panels, но без HUD schema нельзя
        // считать обязательного окна coherent observations.
        var p = new F2ShipReadoutProto { Modules = ByteString.CopyFrom(new byte[8]) };
        // HudSchemaVersion is left at its default here, and Decode returns null even though the
        // 8-byte Modules buffer is exactly one panel slot.
        Assert.That(F2ShipReadoutIngest.Decode(p, d, 1), Is.Null);
    }

    [Test]
    public void StaleBoundaryUsesReadoutClockAndRecoveryKeepsFlight()
    {
        // The clock lambda captures this local, so the test moves readout time by plain
        // assignment.
        double now = 0.0;
        var model = new F2ShipReadoutModel(() => now);
        var d = F2HudReadoutTests.Descriptor();
        var flight = new F2FlightScheduleIngest();
        var cfg = new F2HudDisplayConfig();
        // Buffer sizes follow the layout the Model helper uses for one module: 8 bytes of panel
        // data, 3 bytes of diagnostics and 4 bytes of limit reasons.
        var p = new F2ShipReadoutProto
        {
            HudSchemaVersion = 1, TemperatureK = 300f,
            Modules = ByteString.CopyFrom(new byte[8]),
            ModuleDiagnostics = ByteString.CopyFrom(new byte[3]),
            LimitReasons = ByteString.CopyFrom(new byte[4])
        };
        p.FuelKg.Add(1f);
        flight.OnSnapshot(new WorldSnapshotProto { Tick = 1, OwnerF2Readout = p });
        // The first update at time 0 is the moment the readout is first seen as fresh.
        model.Update(true, d, flight, cfg);

        // Граница 2.5 секунды: до неё данные ещё свежие.
        now = 2.499;
        model.Update(true, d, flight, cfg);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Ready));

        // Tick 2 carries no readout, so the model's last fresh time stays at 0; an age of 2.499
        // was Ready, while an age of exactly 2.5 must flip to Stale.
        flight.OnSnapshot(new WorldSnapshotProto { Tick = 2 });
        now = 2.5;
        model.Update(true, d, flight, cfg);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Stale));
        // Последнее значение остаётся диагностическим, но не считается fresh.
        Assert.That(model.Readout.TemperatureK, Is.EqualTo(300f));

        // Рестарт из stale не должен отправляться в transport/sim.
        var panels = new F2ModulePanelBinding();
        // The binding reads the stale model, and TryRestart on the main module returns false so no
        // restart goes out on old data.
        panels.Update(model);
        Assert.That(panels.TryRestart("main", out _), Is.False);

        // A later snapshot with a readout restores Ready on the same ingest instance, and the
        // ingest reports tick 3 as its last snapshot.
        flight.OnSnapshot(new WorldSnapshotProto { Tick = 3, OwnerF2Readout = p });
        model.Update(true, d, flight, cfg);
        Assert.That(model.State, Is.EqualTo(F2ReadoutState.Ready));
        Assert.That(flight.LastSnapshotTick, Is.EqualTo(3));
    }


    [Test]
    public void CargoCellsKeepIndividualAndGroupedPartialCells()
    {
        // With 2 of 6 units filled, each unit gets its own cell, so the first two cells are full
        // and the rest are empty.
        Assert.That(Hud22SystemsModel.CargoCells(2, 6),
            Is.EqualTo(new[] { 1.0, 1, 0, 0, 0, 0 }));
        // A capacity of 24 is grouped into 12 cells of 2 units each; 13 units fill cells 0 through
        // 5 (12 units) and half of cell 6.
        var grouped = Hud22SystemsModel.CargoCells(13, 24);
        Assert.That(grouped.Length, Is.EqualTo(12));
        Assert.That(grouped[6], Is.EqualTo(0.5));
        // A fractional fill close to a capacity of 25 must still report a half-filled cell at
        // index 6.
        Assert.That(Hud22SystemsModel.CargoCells(24.5, 25)[6], Is.EqualTo(0.5));
        // Zero capacity gives no cells at all, not a single empty cell.
        Assert.That(Hud22SystemsModel.CargoCells(0, 0), Is.Empty);
    }

    [Test]
    public void MissingAndPointBandsDoNotPretendCommonWorkRange()
    {
        var d = F2HudReadoutTests.Descriptor();
        // Setting WorkHighK equal to WorkLowK collapses the work band to a single point, which
        // must not count as a common work range.
        d.Modules[0].Bands.WorkHighK = d.Modules[0].Bands.WorkLowK;
        Assert.That(F2TemperatureGaugeModel.Build(d, 300).CommonWorkRange, Is.False);
        // A module with no bands makes the whole gauge unknown instead of quietly skipping that
        // module.
        d.Modules.Add(new F2DescriptorModuleProto { Id = "missing" });
        Assert.That(F2TemperatureGaugeModel.Build(d, 300).Known, Is.False);
    }

    [Test]
    public void PersistentThreatSurvivesFeedbackAndStagePriorityIsStable()
    {
        // Across these calls the lower second argument wins: stop, observed with 0, beats near
        // with 4 and low with 5.
        var attention = new Hud22AttentionModel();
        attention.Observe("near", 4, true, 0, 3);
        attention.Observe("stop", 0, true, 1, 3);
        attention.Observe("low", 5, true, 2, 3);
        Assert.That(attention.Visible(2), Is.EqualTo("stop"));
        // A persistent message overrides staged entries, even the priority-0 Collision observed
        // right after it.
        attention.SetPersistent("OFFLINE");
        attention.Observe("Collision", 0, false, 2, 3);
        Assert.That(attention.Visible(3), Is.EqualTo("OFFLINE"));
        attention.SetPersistent(null);
        // Entries observed with true are staged and dropped by ClearStages, so Collision, observed
        // with false, becomes visible once the persistent text is cleared.
        attention.ClearStages();
        Assert.That(attention.Visible(3), Is.EqualTo("Collision"));
        // Reset drops everything, including Collision, so nothing is voiced until a new
        // observation arrives.
        attention.Reset();
        // На новом canonical sample после Reset голос ещё не выбран.
        Assert.That(attention.Visible(3), Is.Null);
    }

    [TestCase(false)]
    [TestCase(true)]
    public void EqualPriorityKeepsFirstUntilResolvedThenAcceptsSecond(bool clearFirst)
    {
        var attention = new Hud22AttentionModel();
        attention.Observe("FIRST", 3, true, 0, 3);
        attention.Observe("SECOND", 3, true, 0.1, 3);
        // FIRST was observed at time 0 with a final argument of 3, so it holds through 2.999 even
        // though SECOND has equal priority.
        Assert.That(attention.Visible(0.2), Is.EqualTo("FIRST"));
        Assert.That(attention.Visible(2.999), Is.EqualTo("FIRST"));
        // Both paths end FIRST: an explicit ClearStages at 2.999, or simply reaching 3.0.
        double resolvedAt = clearFirst ? 2.999 : 3.0;
        if (clearFirst) attention.ClearStages();
        // Равные приоритеты не вытесняют голос до полного 3 с: второе
        // событие уже присутствовало в снимке, но не получило кадра.
        Assert.That(attention.Visible(resolvedAt), Is.Null);
        // SECOND has to be observed again at the resolved time before it is shown; the earlier
        // observation alone does not promote it.
        attention.Observe("SECOND", 3, true, resolvedAt, 3);
        Assert.That(attention.Visible(resolvedAt), Is.EqualTo("SECOND"));
    }

    /// <summary>
    /// Builds a ready model from panels and observations. Each module gets an 8-byte slot in
    /// Modules and a 3-byte slot in diagnostics, and the packed observation is split across them:
    /// bits 0–7 go to byte 7 of the panel slot and bits 8–31 go to the diagnostics slot. For module
    /// 1, for example, bytes 8–15 hold the panel with byte 15 carrying the low byte, and
    /// diagnostics bytes 3–5 carry the rest. The panels and observations arrays must have equal
    /// length.
    /// </summary>
    internal static F2ShipReadoutModel Model(F2ShipDescriptorProto d,
        F2ModuleMiniPanelState[] panels, F2ModuleObservation[] observations,
        float temperature = 300f, uint flags = 0)
    {
        var modules = new byte[panels.Length * 8];
        var diags = new byte[panels.Length * 3];
        for (int i = 0; i < panels.Length; i++)
        {
            F2PanelCodec.Encode(panels[i], modules, i * 8);
            uint p = F2HudCodec.Pack(observations[i]);
            // Byte 7 is written after Encode, so the low byte of the packed observation wins over
            // anything Encode left in that position.
            modules[i * 8 + 7] = (byte)p;
            for (int b = 0; b < 3; b++) diags[i * 3 + b] = (byte)(p >> ((b + 1) * 8));
        }
        var proto = new F2ShipReadoutProto
        {
            HudSchemaVersion = 1, TemperatureK = temperature, Flags = flags,
            Modules = ByteString.CopyFrom(modules), ModuleDiagnostics = ByteString.CopyFrom(diags),
            LimitReasons = ByteString.CopyFrom(new byte[4])
        };
        // Одно значение топлива на каждый ресурс дескриптора.
        foreach (var _ in d.Resources) proto.FuelKg.Add(1f);
        var flight = new F2FlightScheduleIngest();
        flight.OnSnapshot(new WorldSnapshotProto { Tick = 1, OwnerF2Readout = proto });
        // A null clock is passed, and the model is updated once from the tick-1 snapshot.
        var model = new F2ShipReadoutModel(null);
        model.Update(true, d, flight, new F2HudDisplayConfig());
        return model;
    }


    [Test]
    public void PerModuleThermalBandsAndUnknownGeneratorLoadReachDetailsWithoutMultiplication()
    {
        var d = F2HudReadoutTests.Descriptor();
        // The engine's own bands are raised so its work limit (500 K) differs from the generator's
        // (400 K), and each row's detail must show its own module's value.
        d.Modules[0].Bands.WorkHighK = 500;
        d.Modules[0].Bands.RestartHotK = 500;
        d.Modules[0].Bands.CriticalHighK = 600;
        d.Modules.Add(new F2DescriptorModuleProto { Id = "source", Kind = "generator",
            Bands = new F2DescriptorBandsProto
            {
                CriticalLowK = 100, WorkLowK = 200, WorkHighK = 400, CriticalHighK = 550,
                RestartColdK = 200, RestartHotK = 400
            } });
        // The generator is bound to module index 1, so the source row is treated as the generator.
        d.Generator = new F2DescriptorGeneratorProto { Present = true, ModuleIndex = 1, MaxOutputW = 1_000_000 };
        var readout = Model(d,
            new[] { new F2ModuleMiniPanelState { BarPercent = 100 }, new F2ModuleMiniPanelState { BarPercent = 100 } },
            new[]
            {
                new F2ModuleObservation { HasRequest = true, OutputRatio = .26,
                    ThermalRatio = .5, Causes = (ushort)(F2HudCodec.Cause("hot-derating") |
                        F2HudCodec.Cause("power-limited")) },
                // Неизвестная нагрузка генератора: нет источника для 0/100%.
                new F2ModuleObservation { OutputRatio = .8, ThermalRatio = .9 }
            }, 520);

        var systems = new Hud22SystemsModel();
        systems.Update(readout, 0);
        var engine = systems.Rows.Single(r => r.Id == "main");
        var source = systems.Rows.Single(r => r.Id == "source");
        // OutputText shows the raw output ratio of .26 as 26%, not that ratio multiplied by the .5
        // thermal ratio.
        Assert.That(engine.OutputText, Is.EqualTo("26%"));
        Assert.That(engine.Detail, Does.Contain("WORK HIGH 500 K")
            .And.Contain("THERMAL LIMIT 50%").And.Contain("INTEGRITY 100%")
            .And.Contain("POWER LIMITED"));
        Assert.That(engine.Causes, Does.Not.Contain("POWER LIMITED"),
            "общий статус не копируется в компактные причины модулей");
        // At 520 K, module 0 is above its own 500 K limit, and the recovery hint cites that
        // module's bound rather than the generator's 400 K.
        Assert.That(engine.Recovery, Is.EqualTo("COOL TO ≤500 K"));
        // The generator row is tagged CAPACITY and shows its 80% output ratio, but with no request
        // its load detail stays a dash.
        Assert.That(source.OutputTag, Is.EqualTo("CAPACITY"));
        Assert.That(source.OutputText, Is.EqualTo("80%"));
        Assert.That(source.Detail, Does.Contain("WORK HIGH 400 K")
            .And.Contain("GENERATOR LOAD —").And.Not.Contain("GENERATOR LOAD 80%"));
    }

    [Test]
    public void SummaryRanksProtectionAndKeepsAllFittingRows()
    {
        var d = F2HudReadoutTests.Descriptor();
        // Fifteen cloned modules bring the total to 16, and every one of them must keep a row.
        for (int i = 1; i < 16; i++)
            d.Modules.Add(new F2DescriptorModuleProto { Id = "module" + i, Bands = d.Modules[0].Bands.Clone() });
        var panels = new F2ModuleMiniPanelState[16];
        var observations = new F2ModuleObservation[16];
        for (int i = 0; i < 16; i++)
        {
            panels[i] = new F2ModuleMiniPanelState { BarPercent = 100 };
            observations[i] = new F2ModuleObservation();
        }
        var systems = new Hud22SystemsModel();
        systems.Update(Model(d, panels, observations), 0);
        Assert.That(systems.Rows.Count, Is.EqualTo(16));
        Assert.That(systems.Summary, Is.EqualTo("READY"));

        // Three modules are flagged: module 0 with low integrity at 8%, module 1 red with a
        // critical hot stop, and module 2 hot-derated to 26% under request.
        panels[0].LowIntegrity = true; panels[0].BarPercent = 8;
        panels[1].Square = F2PanelColor.Red; observations[1].Causes = F2HudCodec.Cause("critical-hot-stop");
        observations[2].HasRequest = true; observations[2].OutputRatio = .26;
        observations[2].Causes = F2HudCodec.Cause("hot-derating");
        // Reset comes before Update, so the ranking is built from this sample alone.
        systems.Reset(); systems.Update(Model(d, panels, observations), 1);
        // The critical stop ranks first and the derated output second; MoreCount of 1 leaves only
        // the low-integrity module beyond those two.
        Assert.That(systems.PrimaryRow.Index, Is.EqualTo(1));
        Assert.That(systems.Secondary, Does.Contain("26%"));
        Assert.That(systems.MoreCount, Is.EqualTo(1));
        Assert.That(systems.Rows[2].Recovery, Is.EqualTo("COOL TO ≤380 K"));
        // A row with no request reads IDLE rather than a percentage.
        Assert.That(systems.Rows[3].OutputText, Is.EqualTo("IDLE"));
    }

    [Test]
    public void JournalWaitsForCoherentReadoutAndNeverReplaysBeforeRecovery()
    {
        var d = F2HudReadoutTests.Descriptor();
        var ctx = new ControlContextProto { SessionGeneration = "s", ShipInstanceId = "ship", Version = 1 };
        // With requireReadout set, entries are published only against a coherent readout at the
        // event's tick.
        var journal = new F2TransitionJournal(requireReadout: true);
        journal.Bind(ctx);
        var panels = new[] { new F2ModuleMiniPanelState { BarPercent = 100 } };
        var readout = new F2ShipReadout { Tick = 100, Modules = panels,
            Diagnostics = new[] { new F2ModuleObservation { HasRequest = true, OutputRatio = .26,
                Causes = F2HudCodec.Cause("hot-derating") } } };
        journal.Advance(readout, true, d); // первый coherent sample, Sync=100
        // Transition объявлен server-ом 110 раньше readout 110: snapshot ещё не coherent.
        var shown = new List<F2JournalEntry>();
        journal.Published += shown.Add;
        // The event at tick 110 arrives while the last sample is tick 100, so it is held back.
        journal.Accept(ctx, OutputEvent(1, 110), d);
        Assert.That(shown, Is.Empty);
        // Once the readout reaches tick 110, the held event is published exactly once.
        readout.Tick = 110; journal.Advance(readout, true, d);
        Assert.That(shown.Count, Is.EqualTo(1));
        // Recovery/stale не разрешают replay.
        journal.Advance(null, false, d);
        readout.Tick = 200; journal.Advance(readout, true, d); // после stale свежая coherent-выборка 200
        // An event at tick 150 is older than the fresh sample at 200, so it is never replayed.
        journal.Accept(ctx, OutputEvent(2, 150), d);
        Assert.That(shown.Count, Is.EqualTo(1));
        // Транзишн 201 прибывает раньше readout 201 — не отображается до
        // materialized readout 201; старый 150 больше не применим.
        journal.Accept(ctx, OutputEvent(3, 201), d);
        // Event 201 was held and is published only when readout 201 arrives, bringing the count to
        // 2.
        readout.Tick = 201; journal.Advance(readout, true, d);
        Assert.That(shown.Count, Is.EqualTo(2));
    }

    [Test]
    public void JournalOnlyAnnouncesLimitedOutputAndSilentlyRecovers()
    {
        var d = F2HudReadoutTests.Descriptor();
        var ctx = new ControlContextProto { SessionGeneration = "s", ShipInstanceId = "ship", Version = 1 };
        var journal = new F2TransitionJournal(requireReadout: true);
        journal.Bind(ctx);
        var shown = new List<F2JournalEntry>();
        journal.Published += shown.Add;
        var observation = new F2ModuleObservation();
        var readout = new F2ShipReadout
        {
            Modules = new[] { new F2ModuleMiniPanelState { BarPercent = 100 } },
            Diagnostics = new[] { observation }
        };
        ulong sequence = 0;
        // Each step advances the readout first and then delivers an OutputChanged event for the
        // same tick, so the event always meets a coherent sample.
        void Send(ulong tick, double ratio, bool requested, bool cause)
        {
            readout.Tick = tick; observation.OutputRatio = ratio; observation.HasRequest = requested;
            observation.Causes = cause ? F2HudCodec.Cause("hot-derating") : (ushort)0;
            journal.Advance(readout, true, d);
            var proto = new F2TransitionEventsProto { ShipInstanceId = "ship" };
            proto.Events.Add(new F2TransitionEventProto
            {
                Sequence = ++sequence, ServerTick = tick, ModuleIndex = 0,
                Kind = F2TransitionKindProto.F2TransitionKindOutputChanged, Value = (float)ratio
            });
            journal.Accept(ctx, proto, d);
        }
        // The first sample only sets the baseline, even though it is limited and requested.
        Send(0, .26, true, true);
        Assert.That(shown, Is.Empty, "первое наблюдение не становится событием");
        Send(1, .26, true, false); // тот же выход без причины
        Send(2, 1.0, true, false); // восстановление без причины
        Send(3, 1.0, false, false); // energy released/cooldown is silent
        Send(4, .26, false, true); // cause without request: still silent
        Assert.That(shown, Is.Empty, "нет причины ограничения или запроса — нет OUTPUT-сообщения");
        // Only a requested output that is below full and carries a limiting cause produces an
        // entry.
        Send(5, .26, true, true); // fresh limited request announces
        Assert.That(shown.Count, Is.EqualTo(1));
        Assert.That(shown[0].Text, Does.Contain("OUTPUT 26%"));
        Send(6, 1.0, true, false); // канон этого блока не задаёт OUTPUT 100%
        Send(7, 1.0, true, true); // requested recovery is still silent
        Assert.That(shown.Count, Is.EqualTo(1), "канон не задаёт OUTPUT 100% при восстановлении");
        // After the journal goes stale, an event that would otherwise announce is dropped.
        journal.Advance(null, false, d);
        var stale = new F2TransitionEventsProto { ShipInstanceId = "ship" };
        stale.Events.Add(new F2TransitionEventProto { Sequence = ++sequence, ServerTick = 8,
            ModuleIndex = 0, Kind = F2TransitionKindProto.F2TransitionKindOutputChanged, Value = .26f });
        journal.Accept(ctx, stale, d);
        Assert.That(shown.Count, Is.EqualTo(1), "stale не порождает новых сообщений");
    }

    [Test]
    public void RequestedControlLossOutranksOptionalStopAndNonzeroCriticalIntegrity()
    {
        var d = F2HudReadoutTests.Descriptor();
        // Module 0 becomes an optional module at 4% integrity with critical integrity set; the two
        // added modules reuse its bands.
        d.Modules[0].Id = "mining-laser"; // optional
        d.Modules.Add(new F2DescriptorModuleProto { Id = "engine-march", Bands = d.Modules[0].Bands.Clone() });
        d.Modules.Add(new F2DescriptorModuleProto { Id = "optional", Bands = d.Modules[0].Bands.Clone() });
        // Channel 0 is pointed at module 1, so the request reaches the engine row.
        d.Channels[0].ModuleIndex = 1; // mining-laser requests the engine in this authored catalog
        var panels = new[] { new F2ModuleMiniPanelState { BarPercent = 4, LowIntegrity = true },
            new F2ModuleMiniPanelState { BarPercent = 100 },
            new F2ModuleMiniPanelState { BarPercent = 100, Square = F2PanelColor.Red } };
        var observations = new[] { new F2ModuleObservation { CriticalIntegrity = true },
            new F2ModuleObservation { HasRequest = true, OutputRatio = .26 },
            new F2ModuleObservation() };
        var systems = new Hud22SystemsModel();
        systems.Update(Model(d, panels, observations), 0);
        // The requested engine limited to 26% outranks both the red optional stop and the
        // critical-integrity module.
        Assert.That(systems.PrimaryRow.Index, Is.EqualTo(1));
        Assert.That(systems.Primary, Does.Contain("OUTPUT 26%").And.Not.Contain("OFFLINE"));
        // At full output the engine constraint is gone, and the red square on module 2 takes over
        // the primary row.
        observations[1].OutputRatio = 1;
        systems.Reset(); systems.Update(Model(d, panels, observations), 1);
        Assert.That(systems.PrimaryRow.Index, Is.EqualTo(2));
        // Module 2 turns green but stays primary through its requested 50% limit, still ahead of
        // module 0's low nonzero integrity.
        panels[2].Square = F2PanelColor.Green;
        observations[2].HasRequest = true; observations[2].OutputRatio = .5;
        systems.Reset(); systems.Update(Model(d, panels, observations), 2);
        Assert.That(systems.PrimaryRow.Index, Is.EqualTo(2), "низкая ненулевая прочность не вытесняет активное ограничение");
    }

    /// <summary>
    /// Builds a one-event batch for module 0 that reports an OutputChanged to .26; its ship id
    /// matches the bound context, so Accept processes it.
    /// </summary>
    internal static F2TransitionEventsProto OutputEvent(ulong seq, ulong tick) =>
        new() { ShipInstanceId = "ship", Events = { new F2TransitionEventProto { Sequence = seq,
            ServerTick = tick, ModuleIndex = 0,
            Kind = F2TransitionKindProto.F2TransitionKindOutputChanged, Value = .26f } } };
}
