/*
 * Tests the station-side client models: the repair and fuel quote/confirm state, how service lines
 * are turned into text, transition journal replay, module panel output, the integrity aggregate,
 * section availability, the station directory, fleet preparation stages and the trip reserve
 * estimate. Most tests drive one F2ServiceClientState through Request, Receive of a quote, Confirm
 * and Receive of a result. They check that a confirm only carries a digest, price and operation
 * number the client has already shown. The remaining tests each build their own protos and share
 * no state.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Network;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.UI.Station;
using static ALRALOR.Shared.PowerThermal.Flight.F2TripReserveEstimate;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    public class F2StationModelsTests
    {
        /// <summary>
        /// Shared fixture: a fresh state sends a whole-ship repair request keyed "all" at time 0.
        /// It then receives a matching ok quote with operation 7 and total 8, so the state holds a
        /// displayed quote. Both are returned so callers can clone the quote and reply to later row
        /// requests with altered copies.
        /// </summary>
        static (F2ServiceClientState, ShipServiceQuoteProto) RepairOffer()
        {
            F2ServiceClientState state = new();
            // The third argument acts as a clock for resending: in the tests, a second Request at
            // .49 returns null, and at .5 it resends the outstanding request.
            ShipServiceQuoteRequestProto request = state.Request(ShipServiceKindProto.ShipServiceKindRepair, "all", 0);
            ShipServiceQuoteProto quote = new()
            {
                RequestId = request.RequestId,
                Kind = ShipServiceKindProto.ShipServiceKindRepair,
                OperationNumber = 7,
                Ok = true,
                TotalCredits = 8,
                Digest = Google.Protobuf.ByteString.CopyFromUtf8("all")
            };
            // The two line credits, 3 + 5, add up to the 8 in TotalCredits. The "main" module
            // counts as a fraction (.64 to 1), and the hull line uses absolute values (50 to 100).
            quote.Lines.Add(new ShipServiceLineProto { ItemId = "main", Before = .64, After = 1, Credits = 3, Units = 500, Unit = "kg" });
            quote.Lines.Add(new ShipServiceLineProto { ItemId = "hull", Before = 50, After = 100, Credits = 5, Units = 700, Unit = "kg" });
            // The return value is ignored. For a whole-ship quote, confirming is a separate
            // explicit call, as the first test shows.
            state.Receive(quote);
            return (state, quote);
        }

        [Test]
        public void RepairAllConfirmsDisplayedTotalAndRetriesIdenticalOperation()
        {
            (F2ServiceClientState state, ShipServiceQuoteProto quote) = RepairOffer();
            // Empty RepairItems is how a confirm names the whole ship rather than chosen rows.
            ShipServiceConfirmProto confirm = state.Confirm()!;
            Assert.That(confirm.RepairItems, Is.Empty);
            Assert.That(confirm.QuoteDigest, Is.EqualTo(quote.Digest));
            Assert.That(confirm.OperationNumber, Is.EqualTo(quote.OperationNumber));
            // A second Confirm must produce a byte-identical message, so a retry repeats the same
            // operation and digest instead of starting a new one.
            Assert.That(state.Confirm()!.ToByteArray(), Is.EqualTo(confirm.ToByteArray()));
        }

        [Test]
        public void RowRepairRequestsOnlyThatItemAndAutomaticallyConfirmsItsDisplayedPrice()
        {
            (F2ServiceClientState state, ShipServiceQuoteProto quote) = RepairOffer();
            // The row request names only "main". While it is outstanding, a request for another
            // row returns null, and Confirm refuses to confirm the whole-ship quote still on
            // screen.
            ShipServiceQuoteRequestProto row = state.RequestRepairItem("main", 0)!;
            Assert.That(row.RepairItems, Is.EqualTo(new[] { "main" }));
            Assert.That(state.RequestRepairItem("hull", 0), Is.Null);
            Assert.That(state.Confirm(), Is.Null, "ожидание цены строки не должно подтверждать ремонт всех узлов");
            // Within .5 of the row request nothing is sent. At .5 the resend repeats the row
            // request byte for byte, even though a different key, "refresh", was passed.
            Assert.That(state.Request(ShipServiceKindProto.ShipServiceKindRepair, "refresh", .49), Is.Null);
            Assert.That(state.Request(ShipServiceKindProto.ShipServiceKindRepair, "refresh", .5)!.ToByteArray(),
                Is.EqualTo(row.ToByteArray()));

            // The row reply is built from the fixture quote: it is tied to the row's RequestId,
            // gets operation 8, keeps only the "main" line and totals 3. That equals the credits
            // the row displayed, so Receive is expected to return a confirm with no further user
            // action.
            ShipServiceQuoteProto single = quote.Clone();
            single.RequestId = row.RequestId;
            single.OperationNumber = 8;
            single.Lines.RemoveAt(1);
            single.TotalCredits = 3;
            single.Digest = Google.Protobuf.ByteString.CopyFromUtf8("main");
            ShipServiceConfirmProto? autoConfirm = state.Receive(single);
            Assert.That(autoConfirm, Is.Not.Null, "одно нажатие должно дать confirm после ответа с прежней ценой");
            Assert.That(autoConfirm!.RepairItems, Is.EqualTo(new[] { "main" }));
            Assert.That(autoConfirm.QuoteDigest, Is.EqualTo(single.Digest));
            Assert.That(autoConfirm.OperationNumber, Is.EqualTo(8ul));
            // While the automatic confirm is pending, the displayed total switches from the
            // ship-wide 8 to the row's 3.
            Assert.That(state.Quote!.TotalCredits, Is.EqualTo(3), "во время повтора показана цена выбранного ремонта");
            Assert.That(state.Confirm()!.ToByteArray(), Is.EqualTo(autoConfirm.ToByteArray()));
            // Receiving the same reply again must not return a second confirm, so one click yields
            // one send.
            Assert.That(state.Receive(single), Is.Null, "дубликат цены не запускает вторую отправку");

            // An Applied result ends row mode. The next repair request, at time 3, has empty
            // RepairItems and asks for the whole ship again.
            state.Receive(new ShipServiceResultProto
            {
                RequestId = autoConfirm.RequestId,
                OperationNumber = 8,
                Status = ShipServiceStatusProto.ShipServiceStatusApplied
            });
            Assert.That(state.Request(ShipServiceKindProto.ShipServiceKindRepair, "after repair", 3)!.RepairItems,
                Is.Empty);
        }

        /// <summary>
        /// Unlike the whole-ship case further down, a refused row confirm does not adopt the fresh
        /// quote. The pending operation and the displayed quote are both cleared, and only the
        /// notice remains.
        /// </summary>
        [Test]
        public void RowPriceRejectionRefreshesAllWithoutReusingSingleItemDigest()
        {
            (F2ServiceClientState state, ShipServiceQuoteProto quote) = RepairOffer();
            ShipServiceQuoteRequestProto row = state.RequestRepairItem("main", 0)!;
            ShipServiceQuoteProto single = quote.Clone();
            single.RequestId = row.RequestId;
            single.Lines.RemoveAt(1);
            single.TotalCredits = 3;
            // The reply's digest is left as the fixture's "all", yet it still auto-confirms
            // because price and line match the shown row.
            ShipServiceConfirmProto auto = state.Receive(single)!;
            ShipServiceQuoteProto fresh = single.Clone();
            // Chained assignment sets both the line credits and the total to 4. This makes the
            // fresh quote differ from the 3 the row showed.
            fresh.Lines[0].Credits = fresh.TotalCredits = 4;
            state.Receive(new ShipServiceResultProto
            {
                RequestId = auto.RequestId,
                OperationNumber = auto.OperationNumber,
                Status = ShipServiceStatusProto.ShipServiceStatusRefused,
                Reason = "quote_changed",
                FreshQuote = fresh
            });
            Assert.That(state.Pending, Is.Null);
            Assert.That(state.Quote, Is.Null);
            Assert.That(state.Notice, Does.Contain("Price changed"));
            // A late copy of the row reply arriving after the refusal is ignored. Receive returns
            // null and Quote stays null, so it cannot become the whole-ship price.
            Assert.That(state.Receive(single), Is.Null);
            Assert.That(state.Quote, Is.Null, "поздний ответ строки не должен стать ценой ремонта всего корабля");
            Assert.That(state.Request(ShipServiceKindProto.ShipServiceKindRepair, "all again", 1)!.RepairItems,
                Is.Empty);
        }

        /// <summary>
        /// A refused row quote (Ok false, empty digest) is kept for display with its total of 3.
        /// Its reason "insufficient_funds" is mapped to the notice "Insufficient funds", but
        /// nothing can confirm it and nothing is pending.
        /// </summary>
        [Test]
        public void RefusedRepairRowKeepsAuthoritativePriceButNeverConfirmsIt()
        {
            (F2ServiceClientState state, ShipServiceQuoteProto quote) = RepairOffer();
            ShipServiceQuoteRequestProto row = state.RequestRepairItem("main", 0)!;
            ShipServiceQuoteProto refused = quote.Clone();
            refused.RequestId = row.RequestId;
            refused.Lines.RemoveAt(1);
            refused.TotalCredits = 3;
            refused.Ok = false;
            refused.Reason = "insufficient_funds";
            refused.Digest = Google.Protobuf.ByteString.Empty;
            Assert.That(state.Receive(refused), Is.Null);
            Assert.That(state.Quote?.TotalCredits, Is.EqualTo(3));
            Assert.That(state.Notice, Is.EqualTo("Insufficient funds"));
            Assert.That(state.Confirm(), Is.Null);
            Assert.That(state.Pending, Is.Null);
            // A second reply with the same RequestId but Ok true is dropped. The state keeps the
            // refused quote, so an already answered row request cannot be revived.
            ShipServiceQuoteProto stale = refused.Clone();
            stale.Ok = true;
            Assert.That(state.Receive(stale), Is.Null);
            Assert.That(state.Quote.Ok, Is.False);
            Assert.That(state.Request(ShipServiceKindProto.ShipServiceKindRepair, "wallet changed", 1)!.RepairItems,
                Is.Empty);
        }
        /// <summary>
        /// Each case alters the row reply against what the row displayed. The changes are: a higher
        /// price, a different item, a different Before value, an extra line, a refusal, or a Reset
        /// before the reply arrives. In every case Receive must return no confirm and leave nothing
        /// pending. A new whole-ship request at time 2 must still be accepted, so the state is not
        /// left stuck.
        /// </summary>
        [TestCase("price")]
        [TestCase("item")]
        [TestCase("quantity")]
        [TestCase("extra")]
        [TestCase("refused")]
        [TestCase("reset")]
        public void RowRepairNeverSilentlyAcceptsChangedOrObsoleteOffer(string change)
        {
            (F2ServiceClientState state, ShipServiceQuoteProto offer) = RepairOffer();
            ShipServiceQuoteRequestProto row = state.RequestRepairItem("main", 0)!;
            ShipServiceQuoteProto mutated = offer.Clone();
            mutated.RequestId = row.RequestId;
            mutated.Lines.RemoveAt(1);
            mutated.TotalCredits = 3;
            // Both the total and the line credits are raised to 4, so the reply stays internally
            // consistent and only its price differs from what was shown.
            if (change == "price") { ++mutated.TotalCredits; ++mutated.Lines[0].Credits; }
            if (change == "item") mutated.Lines[0].ItemId = "hull";
            if (change == "quantity") mutated.Lines[0].Before = .5;
            if (change == "extra") mutated.Lines.Add(offer.Lines[1].Clone());
            if (change == "refused") { mutated.Ok = false; mutated.Reason = "insufficient_funds"; }
            // In the "reset" case the reply itself is unaltered; only the state's Reset before it
            // arrives makes it obsolete.
            if (change == "reset") state.Reset();

            Assert.That(state.Receive(mutated), Is.Null);
            Assert.That(state.Pending, Is.Null);
            Assert.That(state.Confirm(), Is.Null);
            Assert.That(state.Request(ShipServiceKindProto.ShipServiceKindRepair, "refresh", 2), Is.Not.Null);
        }

        /// <summary>
        /// Expected texts for each kind and item. In the last case 6000 and 6600 kg against the
        /// descriptor's 12000 kg capacity give "50% → 55%" and "+600 kg". The charge case omits
        /// units from the text. The "main" module's fraction .64 is shown as 64% under the
        /// descriptor name "MARCH ENGINE". The hull's 900 and 1800 are shown as 50% → 100%.
        /// </summary>
        [TestCase(1, "diesel", 11192.09, 11999.09, 807, 202L, "Fuel 94% → 100% · +807 kg · 202 cr")]
        [TestCase(2, "charge", 8990453333.33, 8999453333.33, 9, 1L, "Charge 99% → 100% · 1 cr")]
        [TestCase(3, "main", .64, 1, 500, 3L, "MARCH ENGINE · 64% → 100% · 3 cr")]
        [TestCase(3, "hull", 900.0, 1800.0, 700, 5L, "Hull · 50% → 100% · 5 cr")]
        [TestCase(1, "diesel", 6000.0, 6600.0, 600, 150L, "Fuel 50% → 55% · +600 kg · 150 cr")]
        public void ServiceLinesUseShipDescriptionPercentagesAndPlayerUnits(
            int kind, string item, double before, double after, int units, long credits, string expected)
        {
            // Minimal descriptor with only the capacities and names LineText needs: a charge
            // capacity, a "diesel" resource of 12000 kg, and one present channel pointing at
            // module index 0.
            F2ShipDescriptorProto descriptor = new()
            {
                ChargeCapacityJ = 9000000000f
            };
            descriptor.Resources.Add(new F2DescriptorResourceProto { Id = "diesel", CapacityKg = 12000f });
            descriptor.Modules.Add(new F2DescriptorModuleProto { Id = "main" });
            descriptor.Channels.Add(new F2DescriptorChannelProto { Present = true, ModuleIndex = 0 });
            ShipServiceLineProto line = new() { ItemId = item, Before = before, After = after, Units = (ulong)units, Credits = credits };
            Assert.That(F2ServiceClientState.LineText((ShipServiceKindProto)kind, line, descriptor), Is.EqualTo(expected));
        }

        [TestCase(false)]
        [TestCase(true)]
        public void OutputEventWithoutReasonDoesNotInventServiceFailure(bool observed)
        {
            // Builds one readout per tick with a single module at full bar. When output is below
            // 1, a "hot-derating" cause is attached, so the handback readout at .88 carries a
            // cause even though the event built below carries no reason.
            F2ShipReadout State(ulong tick, double output) => new()
            {
                Tick = tick,
                Modules = new[] { new F2ModuleMiniPanelState { ModuleId = "main", BarPercent = 100 } },
                Diagnostics = new[] {
                    new F2ModuleObservation {
                        HasRequest = true,
                        OutputRatio = output,
                        Causes = output < 1 ? F2HudCodec.Cause("hot-derating") : (ushort)0 } }
            };

            F2TransitionJournal reconnected = new(requireReadout: true);
            ControlContextProto context = new() { SessionGeneration = "s", ShipInstanceId = "pony", Version = 1 };
            F2ShipDescriptorProto descriptor = F2HudReadoutTests.Descriptor();
            F2ShipReadout initial = State(1, 1), handback = State(2, .88);

            F2TransitionLog producer = new();
            int?[] ordinals = { 0, null, null, null };
            // The first commit at tick 1 is a baseline and drains nothing. The second, at tick 2,
            // with output .88, drains exactly one OutputChanged record whose Reason is empty.
            producer.Commit(1, initial, initial, new[] { 1.0, 1.0, 1.0, 1.0 }, ordinals, emit: true);
            Assert.That(producer.Drain(), Is.Empty);
            producer.Commit(2, initial, handback, new[] { 1.0, 1.0, 1.0, 1.0 }, ordinals, emit: true);
            F2TransitionRecord[] producerRecords = producer.Drain();
            Assert.That(producerRecords.Length, Is.EqualTo(1));
            Assert.That(producerRecords[0].Kind, Is.EqualTo(F2TransitionKind.OutputChanged));
            Assert.That(producerRecords[0].Reason, Is.Empty);
            // The wire event is copied field by field from the producer's record, so the journal
            // receives the same sequence, tick, module index and value.
            F2TransitionEventsProto outputEvent = new() {
                ShipInstanceId = "pony",
                Events = {
                    new F2TransitionEventProto {
                        Sequence = producerRecords[0].Sequence,
                        ServerTick = producerRecords[0].Tick,
                        ModuleIndex = (uint)producerRecords[0].ModuleIndex!.Value,
                        Kind = F2TransitionKindProto.F2TransitionKindOutputChanged,
                        Value = producerRecords[0].Value
                    } } };
            List<F2JournalEntry> shown = new();
            // The subscription is made before Bind and Accept so that anything published during
            // Accept is collected.
            reconnected.Published += shown.Add;
            reconnected.Bind(context);
            if (observed)
            {
                // Only in the observed case does the journal, created with requireReadout, see the
                // readouts before the event arrives.
                reconnected.Advance(initial, isFresh: true, descriptor);
                reconnected.Advance(handback, isFresh: true, descriptor);
            }
            reconnected.Accept(context, outputEvent, descriptor);
            if (observed)
            {
                Assert.That(shown.Count, Is.EqualTo(1));
                // The published text reports only the output percentage and adds no failure reason
                // from the readout's hot-derating cause.
                Assert.That(shown[0].Text, Is.EqualTo("MARCH ENGINE · OUTPUT 88%"));
            }
            else
                Assert.That(shown, Is.Empty, "до первого наблюдения новых стадий нет");
        }

        [Test]
        public void ModuleOutputUsesObservationWhileIntegrityStaysIntact()
        {
            F2ShipDescriptorProto descriptor = F2HudReadoutTests.Descriptor();
            descriptor.Channels.Add(new F2DescriptorChannelProto { Present = true, ModuleIndex = 0 });
            F2ModuleMiniPanelState intact = new() { ModuleId = "main", BarPercent = 100 };
            F2FlightScheduleIngest flight = new();
            flight.OnSnapshot(new WorldSnapshotProto
            {
                Tick = 1,
                OwnerF2Flight = new F2FlightScheduleProto { AvailabilityQ8 = uint.MaxValue, LastCoveredOffset = 1 }
            });
            // The panel state stays intact at bar 100 while the observation reports 26% output, so
            // the two sources can be checked separately.
            F2ShipReadoutModel model = Hud22ModelTests.Model(
                descriptor,
                new[] { intact },
                new[] { new F2ModuleObservation { HasRequest = true, OutputRatio = .26 } });
            F2ModulePanelBinding binding = new();
            binding.Update(model);
            // Output comes from the observation's ratio, compared within 1e-7. Percent formats .26
            // as "26%", while the panel's bar remains 100.
            Assert.That(binding.Output(0, flight)!.Value, Is.EqualTo(.26).Within(1e-7));
            Assert.That(F2ShipReadoutModel.Percent(binding.Output(0, flight)!.Value), Is.EqualTo("26%"));
            Assert.That(binding.Panel(0).BarPercent, Is.EqualTo(100));
            Assert.That(F2ModulePanelBinding.ModuleName(descriptor, 0), Is.EqualTo("MARCH ENGINE"));
            // Reason maps cause codes to display labels: "hot-derating" to "OVERHEAT" and
            // "power-limited" to "POWER LIMITED".
            Assert.That(F2ModulePanelBinding.Reason("hot-derating"), Is.EqualTo("OVERHEAT"));
            Assert.That(F2ModulePanelBinding.Reason("power-limited"), Is.EqualTo("POWER LIMITED"));
        }

        /// <summary>
        /// The result is the weaker of the hull percentage and the module bar. Examples: hp 99.6 of
        /// 100 with bar 100 gives 100, hull 100 with bar 20 gives 20, and hp 0 gives 0. A bar whose
        /// color is the value 1 yields 0 despite a bar of 30.
        /// </summary>
        [TestCase(99.6, 100.0, 100, 0, 100)]
        [TestCase(100.0, 100.0, 20, 0, 20)]
        [TestCase(100.0, 100.0, 0, 0, 0)]
        [TestCase(100.0, 100.0, 30, 1, 0)]
        [TestCase(0.0, 100.0, 100, 0, 0)]
        public void IntegrityIsWeakestWithCeiling(double hp, double max, int bar, int color, int expected)
        {
            var panel = new F2ModuleMiniPanelState { BarPercent = bar, Bar = (F2PanelColor)color };
            Assert.That(StationIntegrityAggregate.Compute(hp, max, new[] { panel }), Is.EqualTo(expected));
            // Marking the panel RequiresRepair forces 0 in every case, and a null panel list
            // yields null rather than a number.
            panel.Action = F2PanelAction.RequiresRepair;
            Assert.That(StationIntegrityAggregate.Compute(hp, max, new[] { panel }), Is.Zero);
            Assert.That(StationIntegrityAggregate.Compute(hp, max, null!), Is.Null);
        }

        [Test]
        public void ConfirmKeepsDisplayedDigestAndRetryThenHighlightsNewPrice()
        {
            // Whole-ship fuel flow: the state confirms the digest it displayed, keeps retrying it,
            // and adopts a fresh price only through a quote_changed refusal.
            F2ServiceClientState state = new();
            var kind = ShipServiceKindProto.ShipServiceKindFuel;
            var request = state.Request(kind, "old", 0);
            Assert.That(request, Is.Not.Null);
            Assert.That(state.Request(kind, "new", .49), Is.Null);
            ShipServiceQuoteProto quote = new()
            {
                RequestId = request!.RequestId,
                OperationNumber = 7,
                Kind = kind,
                Ok = true,
                TotalCredits = 12,
                Digest = Google.Protobuf.ByteString.CopyFromUtf8("old")
            };
            state.Receive(quote);
            ShipServiceConfirmProto confirm = state.Confirm()!;
            Assert.That(confirm.QuoteDigest, Is.EqualTo(quote.Digest));
            Assert.That(confirm.OperationNumber, Is.EqualTo(7ul));
            // A second quote for the same request with a different digest arrives while a confirm
            // is pending. Confirm must still return an equal message, holding the displayed
            // digest.
            state.Receive(new ShipServiceQuoteProto { RequestId = request.RequestId, Ok = true, Digest = Google.Protobuf.ByteString.CopyFromUtf8("changed") });
            Assert.That(state.Confirm(), Is.EqualTo(confirm));
            // While a confirm is pending, a new request is refused even after the resend interval
            // has passed.
            Assert.That(state.Request(kind, "new", 2), Is.Null);
            // The same quote object is altered to digest "new" and 15 credits, then sent as the
            // fresh quote in the refusal.
            quote.Digest = Google.Protobuf.ByteString.CopyFromUtf8("new"); quote.TotalCredits = 15;
            state.Receive(new ShipServiceResultProto
            {
                RequestId = confirm.RequestId,
                OperationNumber = confirm.OperationNumber,
                Status = ShipServiceStatusProto.ShipServiceStatusRefused,
                Reason = "quote_changed",
                FreshQuote = quote
            });
            // A whole-ship refusal with a fresh quote replaces the displayed price, shown as 15,
            // and raises PriceChanged. The next Confirm carries the new digest and clears the
            // flag.
            Assert.That(state.PriceChanged, Is.True);
            Assert.That(state.Quote!.TotalCredits, Is.EqualTo(15));
            Assert.That(state.Confirm()!.QuoteDigest, Is.EqualTo(quote.Digest));
            Assert.That(state.PriceChanged, Is.False);
        }

        [Test]
        public void SectionsRequireF2DockAndCompatibleService()
        {
            F2ShipDescriptorProto descriptor = F2HudReadoutTests.Descriptor();
            F2FlightScheduleIngest flight = new();
            F2ShipReadoutModel model = new();
            F2HudDisplayConfig hud = new();
            StationServicesProto services = new() { RepairSize = "M", RepairGeneration = 1, ChargeElectric = true };
            services.FuelSpecies.Add("solarka");
            // Before Update receives true and a descriptor, FuelCharge is unavailable even though
            // the services offer fuel and charge.
            model.Update(false, null, flight, hud);
            Assert.That(StationSectionCatalog.Available(
                StationSectionKey.FuelCharge,
                model,
                services,
                true),
                Is.False);
            model.Update(true, descriptor, flight, hud);
            // With charging off but a fuel species listed, the section is available when the last
            // argument is true and unavailable when it is false.
            services.ChargeElectric = false;
            Assert.That(StationSectionCatalog.Available(
                StationSectionKey.FuelCharge,
                model,
                services,
                true),
                Is.True);
            Assert.That(StationSectionCatalog.Available(
                StationSectionKey.FuelCharge,
                model,
                services,
                false),
                Is.False);
            // With no fuel species and no charging the section is unavailable; turning charging
            // back on is enough to make it available.
            services.FuelSpecies.Clear();
            Assert.That(StationSectionCatalog.Available(
                StationSectionKey.FuelCharge,
                model,
                services,
                true),
                Is.False);
            services.ChargeElectric = true;
            Assert.That(StationSectionCatalog.Available(
                StationSectionKey.FuelCharge,
                model,
                services,
                true),
                Is.True);
            Assert.That(StationSectionCatalog.Available(
                StationSectionKey.Repair,
                model,
                services,
                true),
                Is.True);
            // Repair is available with a size and generation present, and unavailable when
            // services are null.
            Assert.That(StationSectionCatalog.Available(
                StationSectionKey.Repair,
                model,
                null!,
                true),
                Is.False);
        }

        [Test]
        public void DirectoryChoosesNearestCompatibleAndPreservesUnknownDistance()
        {
            WorldDirectoryProto world = new();
            // Three stations in sector 1 are built. Station 1 lists a different fuel species from
            // stations 2 and 3.
            foreach (uint id in new uint[] { 1, 2, 3 })
            {
                WorldStationIdentityProto station = new() { SectorId = 1, StationId = id, Services = new() };
                station.NameByLocale.Add("en", "Station " + id);
                station.Services.FuelSpecies.Add(id == 1 ? "wrong" : "solarka");
                world.Stations.Add(station);
            }
            // Station 3 is reported at distance 100 and the others at 200, so it must be chosen.
            // 100 is shown as "0.1 km".
            Assert.That(F2ServiceDirectory.Nearest(world, F2HudReadoutTests.Descriptor(), false,
                (sector, id) => id == 3 ? 100 : 200),
                Does.StartWith("Station 3").And.Contain("0.1 km"));
            // When the distance lookup returns null, the text must say "distance unknown" instead
            // of dropping the station.
            Assert.That(F2ServiceDirectory.Nearest(world, F2HudReadoutTests.Descriptor(), false, (sector, id) => null),
                Does.Contain("distance unknown"));
        }

        [Test]
        public void FleetPreparationRequiresMatchingSourceAndFullSkyBeforeSending()
        {
            FleetPreparationState state = new();
            ControlContextProto source = new()
            {
                SessionGeneration = "session",
                ShipInstanceId = "source",
                Version = 1,
                EntityId = 17,
                SectorId = 3
            };
            FleetShipProto target = new() { ShipInstanceId = "target", SectorId = 4 };
            // MarkSent is refused until the sky input is observed for the matching source. A
            // context whose Version differs is rejected, and the full sky is rejected before the
            // input.
            Assert.That(state.BeginDedicatedSky(source, target), Is.True);
            long operation = state.OperationId;
            Assert.That(state.MarkSent(operation, 7), Is.False);
            ControlContextProto changed = source.Clone();
            ++changed.Version;
            Assert.That(state.ObserveFleetSkyInput(operation, changed), Is.False);
            Assert.That(state.ObserveFullFleetSky(operation, source), Is.False);
            Assert.That(state.ObserveFleetSkyInput(operation, source), Is.True);
            Assert.That(state.MarkSent(operation, 7), Is.False);
            // An opaque cover is set through the callback. Requesting cancel then blocks flight
            // exit, and neither the full sky nor MarkSent is accepted afterwards.
            state.SetFleetCover(operation, () => true);
            Assert.That(state.HasOpaqueFleetCover, Is.True);
            Assert.That(state.RequestFleetCancel(operation), Is.True);
            Assert.That(state.BlocksFlightExit, Is.True);
            Assert.That(state.ObserveFullFleetSky(operation, source), Is.False);
            Assert.That(state.MarkSent(operation, 7), Is.False);
            // Cancel clears the cover, and the cancelled operation stays unable to reach the full
            // sky or be sent.
            Assert.That(state.Cancel(operation), Is.True);
            Assert.That(state.HasOpaqueFleetCover, Is.False);
            Assert.That(state.ObserveFullFleetSky(operation, source), Is.False);
            Assert.That(state.MarkSent(operation, 7), Is.False);
            // A new BeginDedicatedSky yields a new operation id. Going through input, then full
            // sky, allows MarkSent with request 8.
            Assert.That(state.BeginDedicatedSky(source, target), Is.True);
            long second = state.OperationId;
            Assert.That(state.ObserveFleetSkyInput(second, source), Is.True);
            Assert.That(state.ObserveFullFleetSky(second, source), Is.True);
            Assert.That(state.MarkSent(second, 8), Is.True);
            // Once sent, the operation can no longer be cancelled or re-sent, and RequestId stays
            // at the first value, 8.
            Assert.That(state.Cancel(second), Is.False);
            Assert.That(state.MarkSent(second, 9), Is.False);
            Assert.That(state.RequestId, Is.EqualTo(8ul));
        }

        [Test]
        public void InsuranceHandoverUsesPresentationGateWithoutSecondSwitch()
        {
            FleetPreparationState state = new();
            ControlContextProto context = new()
            {
                SessionGeneration = "s",
                ShipInstanceId = "pony~ins1",
                Version = 2,
                EntityId = 3,
                SectorId = 1
            };
            // Adopting an already committed context starts in a state with no request id and no
            // cancel option. MarkReady is refused until the environment and a snapshot have been
            // observed.
            Assert.That(state.AdoptCommitted(context), Is.True);
            Assert.That(state.IsCommitted, Is.True);
            Assert.That(state.RequestId, Is.Zero);
            Assert.That(state.CanCancel, Is.False);
            Assert.That(state.MarkReady(state.OperationId, context), Is.False);

            EnvironmentContextToken token = EnvironmentContextToken.Active(0, context);
            // Builds an environment message for the same context and sector, then stages it with
            // the active token. This gives ObserveEnvironment the staged data it checks against
            // the token.
            ServerMessageProto environment = ContextEnvironmentWire.Build(
                context,
                new SectorConfigProto { SectorId = context.SectorId },
                new LocationConfigProto(),
                new SimulationClock((ulong)0).Binding,
                SectorEnvironmentRuntime.Create(null, SectorEnvironmentRuntime.LegacyBaseEnvironment(), null, null));
            Assert.That(state.ObserveEnvironment(
                state.OperationId, token, ContextEnvironmentWire.Stage(environment, token)), Is.True);
            Assert.That(state.ObserveSnapshot(state.OperationId, context, 10), Is.True);
            // After the environment and the snapshot at tick 10, MarkReady succeeds. Adopting the
            // same context again returns true and leaves the stage at Ready instead of starting a
            // second switch.
            Assert.That(state.MarkReady(state.OperationId, context), Is.True);
            Assert.That(state.AdoptCommitted(context), Is.True);
            Assert.That(state.Stage, Is.EqualTo(FleetPreparationStage.Ready));
        }

        [Test]
        public void TripZeroAndBrakeWarning()
        {
            F2TripDescriptor descriptor = new()
            {
                ForwardN = 100,
                ReverseN = 50,
                ForwardW = 1000,
                ReverseW = 500,
                ForwardKgPerJ = .01,
                ReverseKgPerJ = .01
            };
            // A zero third argument yields zero fuel used.
            Assert.That(Estimate(descriptor, 20, 100, 0, 10).UsedKg, Is.Zero);
            // With 10000 as the third argument, the estimate uses 200 kg, raises the brake warning
            // and reports 100 kg for braking.
            F2TripReserve estimate = Estimate(descriptor, 1, 100, 10000, 10);
            Assert.That(estimate.UsedKg, Is.EqualTo(200));
            Assert.That(estimate.BrakeWarning, Is.True);
            Assert.That(estimate.BrakeKg, Is.EqualTo(100));
        }
    }
}
