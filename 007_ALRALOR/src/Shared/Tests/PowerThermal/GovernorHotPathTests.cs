/*
 * Tests for the propulsion-governor hot path: duplicate or missing ids must be refused, and every
 * output list must come out in ordinal order. Both tests build one tick input through Input() and
 * drive the two-phase propulsion tick in its required order: BeginPropulsionTick, then Dispatch
 * with per-channel demand, then Settle with actual work. Refusals are read through Codes() as
 * "path:code" strings. Ordering is checked with AssertOrdinal against an ordinal re-sort of each
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.PowerThermal
{
    public class GovernorHotPathTests
    {
        /// <summary>
        /// Builds a fresh tick input with the avionics service plus every propulsion channel, each
        /// requesting its rated power from the synthetic profile, in Normal mode.
        /// </summary>
        private static GovernorTickInputV03 Input()
        {
            var profile = F2SyntheticFlightProfiles.Governor();
            var requests = new List<ModuleRequestV03> { new ModuleRequestV03 { id = "svc-avionics", requestedW = F2SyntheticFlightProfiles.RatedW("svc-avionics") } };
            requests.AddRange(Channels.Select(id => new ModuleRequestV03 { id = id, requestedW = F2SyntheticFlightProfiles.RatedW(id) }));
            return new GovernorTickInputV03
            {
                profile = profile,
                state = F2SyntheticFlightProfiles.InitialState(profile),
                requestedMode = "Normal",
                requests = requests.ToArray(),
                environment = F2SyntheticFlightProfiles.Environment()
            };
        }
        /// <summary>
        /// Asserts that the action throws GovernorTickRefusalException and flattens its errors to
        /// "path:code" strings, so a test can compare exact refusal sets.
        /// </summary>
        private static string[] Codes(TestDelegate action)
        {
            return Assert.Throws<GovernorTickRefusalException>(action).errors.Select(x => x.path + ":" + x.code).ToArray();
        }

        [Test]
        public void DuplicateIdsStillRefused()
        {
            var input = Input();
            // Naming one channel twice must be refused before any tick object is created.
            Assert.That(Codes(() => GovernorKernelV03.BeginPropulsionTick(input, new[] { "prop-forward", "prop-forward" }, ProductionDispatchPolicyV03.Legacy)), Does.Contain("propulsion:INVALID_PROPULSION_CHANNEL"), "повтор канала");

            var tick = GovernorKernelV03.BeginPropulsionTick(input, Channels, ProductionDispatchPolicyV03.Legacy);
            // One demand per limit at full capacity; appending prop-yaw again with zero energy
            // must produce exactly one error, on that channel's path, not a general failure.
            var demand = tick.Limits.Select(l => new EnergyAmountV03 { id = l.moduleId, energyJ = l.capacityJ }).ToList();
            demand.Add(new EnergyAmountV03 { id = "prop-yaw", energyJ = 0.0 });
            Assert.That(Codes(() => tick.Dispatch(demand)), Is.EqualTo(new[] { "propulsion.prop-yaw:DUPLICATE_ID" }), "повтор спроса");
            // A valid dispatch is required here, because Settle is only reachable after Dispatch
            // has produced grants.
            tick.Dispatch(tick.Limits.Select(l => new EnergyAmountV03 { id = l.moduleId, energyJ = l.capacityJ }).ToArray());
            var actual = tick.Grants.Select(g => new EnergyAmountV03 { id = g.moduleId, energyJ = 0.0 }).ToList();
            actual.Add(new EnergyAmountV03 { id = "prop-forward", energyJ = 0.0 });
            Assert.That(Codes(() => tick.Settle(actual)), Is.EqualTo(new[] { "propulsion.prop-forward:DUPLICATE_ID" }), "повтор фактической работы");
            // Drops prop-lateral from the actual-work list, so the refusal must name the missing
            // channel.
            var missing = tick.Grants.Where(g => g.moduleId != "prop-lateral").Select(g => new EnergyAmountV03 { id = g.moduleId, energyJ = 0.0 }).ToArray();
            Assert.That(Codes(() => tick.Settle(missing)), Is.EqualTo(new[] { "propulsion.prop-lateral:MISSING_PROPULSION_CHANNEL" }), "пропущенный канал");

            var entry = new GovernorLedgerEntryV03 { id = "a", ownerId = "o", kind = "external-input", nodeId = "n", counterpartyId = "c", energyJ = 1.0 };
            // The two copies total 2.0 J against a 2.0 J node change, so the amounts balance; the
            // throw is expected only because the entry id is repeated.
            Assert.Throws<ArgumentOutOfRangeException>(() => GovernorConservationV03.Audit(new[] { entry, entry }, new[] { new NodeChangeV03 { nodeId = "n", energyDeltaJ = 2.0 } }));
            // Node n appears twice in the changes list, and this is expected to be rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => GovernorConservationV03.Audit(new[] { entry },
                new[] { new NodeChangeV03 { nodeId = "n", energyDeltaJ = 1.0 }, new NodeChangeV03 { nodeId = "n", energyDeltaJ = 1.0 } }));
            var ledger = GovernorResourceLedgerV03.Create(new[] { new ResourceAmountV03 { id = "fuel", massKg = 10.0 } });
            Assert.Throws<ArgumentOutOfRangeException>(() => GovernorResourceLedgerV03.Create(new[] { new ResourceAmountV03 { id = "fuel", massKg = 1.0 }, new ResourceAmountV03 { id = "fuel", massKg = 1.0 } }));
            // Reserving again for owner "m" on a ledger that already holds m's reservation is
            // expected to throw rather than merge the two.
            ledger = GovernorResourceLedgerV03.Reserve(ledger, "m", new[] { new ResourceAmountV03 { id = "fuel", massKg = 1.0 } });
            Assert.Throws<ArgumentOutOfRangeException>(() => GovernorResourceLedgerV03.Reserve(ledger, "m", new[] { new ResourceAmountV03 { id = "fuel", massKg = 1.0 } }));
            // The same consumer object listed twice is expected to make Allocate throw.
            var consumer = new AllocationConsumerV03 { id = "c", capJ = 1.0, compatibleBankIds = Array.Empty<string>() };
            Assert.Throws<ArgumentOutOfRangeException>(() => GovernorAllocationV03.Allocate(new AllocationInputV03
            {
                demandJ = 1.0,
                banks = Array.Empty<AllocationBankV03>(),
                consumers = new[] { consumer, consumer },
                resources = Array.Empty<ResourceAmountV03>()
            }));

            // GovernorSeqV03.Single is checked case by case against LINQ Single: it throws on two
            // matches and on no match, and returns the one element when it is unique.
            var items = new[] { "x", "y", "x" };
            Assert.Throws<InvalidOperationException>(() => items.Single(s => s == "x"));
            Assert.Throws<InvalidOperationException>(() => GovernorSeqV03.Single(items, s => s == "x"));
            Assert.Throws<InvalidOperationException>(() => items.Single(s => s == "z"));
            Assert.Throws<InvalidOperationException>(() => GovernorSeqV03.Single(items, s => s == "z"));
            Assert.That(GovernorSeqV03.Single(items, s => s == "y"), Is.EqualTo("y"));
        }

        /// <summary>
        /// Compares the list with its own ordinal-sorted copy, so any out-of-order neighbour fails
        /// with the given label.
        /// </summary>
        private static void AssertOrdinal(IEnumerable<string> keys, string label)
        {
            var list = keys.ToList();
            Assert.That(list, Is.EqualTo(list.OrderBy(x => x, StringComparer.Ordinal).ToList()), label + ": ordinal-порядок");
        }

        // Сортировка вывода — Ordinal, культура машины не влияет.
        [Category("LeftOut")]
        [Test]
        public void OutputOrderOrdinal()
        {
            // A fixed seed keeps all 2000 random trials reproducible.
            var rng = new Random(20261027);
            // Keys mix case, digits, an empty string and a non-ASCII letter, where ordinal and
            // culture-aware orders differ; for example ordinal puts "B" (0x42) before "a" (0x61)
            // and "10" before "9".
            var alphabet = new[] { "a", "B", "b", "_", "é", "a1", "A", "", "10", "9", "Z" };
            for (int trial = 0; trial < 2000; trial++)
            {
                // Each list has 0 to 39 items. A key is one symbol, with a second symbol appended
                // about one time in three, so duplicates are common, and n keeps the original
                // position.
                var items = Enumerable.Range(0, rng.Next(0, 40)).Select(
                    n => (key: alphabet[rng.Next(alphabet.Length)] + (rng.Next(3) == 0 ? alphabet[rng.Next(alphabet.Length)] : ""), n)).ToArray();
                // LINQ OrderBy is stable, so equal keys keep their original n order; SortOrdinal
                // must therefore be stable as well.
                var expected = items.OrderBy(x => x.key, StringComparer.Ordinal).Select(x => x.n).ToArray();
                Assert.That(GovernorSeqV03.SortOrdinal(items, x => x.key).Select(x => x.n), Is.EqualTo(expected), "список " + trial);
            }
            // Runs fixtures T01 to T39 except T31, T35 and T36 through a full Step and checks each
            // output collection.
            foreach (string id in Enumerable.Range(1, 39).Select(n => "T" + n.ToString("00")).Where(id => id != "T31" && id != "T35" && id != "T36"))
            {
                var result = GovernorKernelV03.Step(GovernorFixtureV03.Input(id));
                AssertOrdinal(result.packages.Select(x => x.moduleId), id + " packages");
                AssertOrdinal(result.ledger.entries.Select(x => x.id), id + " entries");
                AssertOrdinal(result.ledger.outward.Select(x => x.id), id + " outward");
                AssertOrdinal(result.ledger.resources.Select(x => x.id), id + " ledger resources");
                AssertOrdinal(result.decisions.Select(x => x.id), id + " decisions");
                AssertOrdinal(result.state.lastLimitingReasons.Select(x => x.id), id + " lastLimitingReasons");
                AssertOrdinal(result.state.bufferEnergyJByBank.Select(x => x.id), id + " banks");
                AssertOrdinal(result.state.resourceMassKg.Select(x => x.id), id + " resources");
                foreach (var package in result.packages) AssertOrdinal(package.pickupByBank.Select(x => x.id), id + " pickupByBank");
                foreach (var call in result.trace.allocatorCalls)
                {
                    Assert.That(call.allocations.Select(a => a.bankId + "\u0001" + a.consumerId),
                        Is.EqualTo(call.allocations.OrderBy(a => a.bankId, StringComparer.Ordinal).ThenBy(a => a.consumerId, StringComparer.Ordinal).Select(a => a.bankId + "\u0001" + a.consumerId)), id + " allocations");
                }
            }
            // Двухфазные пропульсионные выходы тоже сортированы явно.
            var input = Input();
            // Channels are passed reversed (yaw, lateral, reverse, forward) so the ordinal order
            // of Limits cannot come from the input order.
            var tick = GovernorKernelV03.BeginPropulsionTickTrusted(input.profile, input.state, input.requestedMode, input.requests, input.environment, Channels.Reverse().ToArray(), ProductionDispatchPolicyV03.Production, null, GovernorProtectionPolicyV03.ExternalAvailability);
            AssertOrdinal(tick.Limits.Select(x => x.moduleId), "Limits");
            // Demand is reversed as well, so Grants must be re-sorted by the kernel.
            tick.Dispatch(tick.Limits.Select(l => new EnergyAmountV03 { id = l.moduleId, energyJ = l.capacityJ }).Reverse().ToArray());
            AssertOrdinal(tick.Grants.Select(x => x.moduleId), "Grants");
            // Settles at half of each grant, in reverse order, before WorkEvidence and
            // ResourceCarryOut are checked.
            tick.Settle(tick.Grants.Select(g => new EnergyAmountV03 { id = g.moduleId, energyJ = g.grantedJ * 0.5 }).Reverse().ToArray());
            AssertOrdinal(tick.WorkEvidence.Select(x => x.id), "WorkEvidence");
            AssertOrdinal(tick.ResourceCarryOut.Select(x => x.id), "ResourceCarryOut");
        }

        /// <summary>
        /// Declared order is not ordinal; ordinal order would be forward, lateral, reverse, yaw.
        /// </summary>
        private static readonly string[] Channels = new[] { "prop-forward", "prop-reverse", "prop-lateral", "prop-yaw" };
    }
}
