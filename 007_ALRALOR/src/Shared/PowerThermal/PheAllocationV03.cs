/*
 * Splits a requested amount of energy across buffer banks and energy consumers, after capping each
 * consumer by its share of a limited resource stock. Allocate first checks all ids and caps, and
 * checks that bank and consumer compatibility agrees from both sides. It then pools banks with
 * equal fingerprints into groups and orders the groups from the fewest compatible consumers
 * upward. Each group fills consumers in proportion to their remaining caps and spreads each
 * consumer's part across its member banks by available energy. A final pass clips every allocation
 * to the consumer's energy and mass reservation, and throws if the total clipped away passes the
 * conservation tolerance or the work counters pass their bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALRALOR.Shared.PowerThermal;

using Math = System.Math;

public sealed class AllocationConsumerV03
{
    public string id { get; set; } = null!;
    /// <summary>
    /// Energy ceiling before resource scaling; a consumer with a resource may get less when the
    /// pooled demand on that resource exceeds its stock.
    /// </summary>
    public double capJ { get; set; }
    public string? resourceId { get; set; }
    public double massKgPerJ { get; set; } // valid only with a resource.
    /// <summary>
    /// Every id here must name a bank in the input, and that bank's compatibleModuleIds must list
    /// this consumer back, or Allocate throws.
    /// </summary>
    public string[] compatibleBankIds { get; set; } = null!;
}

public sealed class AllocationBankV03
{
    public BufferBankProfileV03 profile { get; set; } = null!;
    /// <summary>
    /// Energy this bank can give in one call; Allocate rejects values above profile.capacityJ.
    /// </summary>
    public double availableJ { get; set; }
}

public sealed class AllocationInputV03
{
    /// <summary>
    /// Total energy to spread; groups draw from it in order until it runs out or no group can give
    /// more.
    /// </summary>
    public double demandJ { get; set; }
    public AllocationBankV03[] banks { get; set; } = null!;
    public AllocationConsumerV03[] consumers { get; set; } = null!;
    public ResourceAmountV03[] resources { get; set; } = null!;
}

public sealed class AllocationV03
{
    public string bankId { get; set; } = null!;
    public string consumerId { get; set; } = null!;
    public double energyJ { get; set; }
}

public sealed class AllocationResultV03
{
    public AllocationV03[] allocations { get; set; } = null!;
    public ResourceReservationV03[] reservations { get; set; } = null!;
    /// <summary>
    /// Number of bank/consumer pairs tested, at most banks times consumers.
    /// </summary>
    public int compatibilityChecks { get; set; }
    /// <summary>
    /// Loop steps counted across all passes; Allocate throws if this exceeds 3·B·C + 2·B + 2·C for
    /// B banks and C consumers.
    /// </summary>
    public int allocationVisits { get; set; }
}

public static class GovernorAllocationV03
{
    /// <summary>
    /// Banks sharing one fingerprint, pooled so their available energy is handed out as a single
    /// source.
    /// </summary>
    private sealed class Group
    {
        public List<AllocationBankV03> members = [];
        /// <summary>
        /// Compatibility mask indexed by position in the ordinal-sorted consumer array, taken from
        /// the bank that created the group.
        /// </summary>
        public bool[] compatible = null!;
        public double available;
        public int count;
        /// <summary>
        /// Canonical JSON of the compatible consumer ids, used as a tie-breaker when ordering
        /// groups.
        /// </summary>
        public string signature = null!;
        public string fingerprint = null!;
    }
    /// <summary>
    /// Per-consumer limits for the final clipping pass: cap is the scaled energy limit, mass is the
    /// reserved kilograms (null for consumers without a resource), and the Used fields grow as
    /// allocations are accepted.
    /// </summary>
    private sealed class Budget { public double cap, massRate, energyUsed, massUsed; public double? mass; }
    public static AllocationResultV03 Allocate(AllocationInputV03 input)
    {
        GovernorConservationV03.Finite(input.demandJ, "demand");
        var fingerprints = new string[input.banks.Length];
        for (var i = 0; i < fingerprints.Length; i++) fingerprints[i] = input.banks[i].profile.id;
        GovernorConservationV03.UniqueIds(fingerprints);
        var consumerIds = new string[input.consumers.Length];
        for (var i = 0; i < consumerIds.Length; i++) consumerIds[i] = input.consumers[i].id;
        GovernorConservationV03.UniqueIds(consumerIds);
        var resourceIds = new string[input.resources.Length];
        for (var i = 0; i < resourceIds.Length; i++) resourceIds[i] = input.resources[i].id;
        GovernorConservationV03.UniqueIds(resourceIds);

        // Ordinal sorting fixes the consumer order that the masks and caps arrays index, so
        // results do not depend on input order.
        var banks = GovernorSeqV03.SortOrdinal(input.banks, x => x.profile.id);
        var consumers = GovernorSeqV03.SortOrdinal(input.consumers, x => x.id);
        foreach (var b in banks)
        {
            GovernorBufferBankV03.Validate(b.profile);
            GovernorConservationV03.Finite(b.availableJ, "source cap");
            if (b.availableJ > b.profile.capacityJ.value) throw new ArgumentOutOfRangeException("source capacity");
        }
        foreach (var r in input.resources) GovernorConservationV03.Finite(r.massKg, "resource stock");
        var bankIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in banks) bankIds.Add(b.profile.id);
        foreach (var c in consumers)
        {
            GovernorConservationV03.Finite(c.capJ, "consumer cap");
            GovernorConservationV03.Finite(c.massKgPerJ, "mass cost");
            GovernorConservationV03.UniqueIds(c.compatibleBankIds);
            foreach (var id in c.compatibleBankIds) if (!bankIds.Contains(id)) throw new ArgumentOutOfRangeException("unknown bank");
            // A mass cost needs a resource to draw from; a zero cost without one is allowed.
            if (c.resourceId is null && c.massKgPerJ != 0) throw new ArgumentOutOfRangeException("unowned resource cost");
        }

        var checks = 0; var visits = 0;
        var row = new Dictionary<string, bool[]>(StringComparer.Ordinal);
        var bankMembership = banks.ToDictionary(x => x.profile.id, x => new HashSet<string>(x.profile.compatibleModuleIds, StringComparer.Ordinal), StringComparer.Ordinal);
        var consumerMembership = consumers.ToDictionary(x => x.id, x => new HashSet<string>(x.compatibleBankIds, StringComparer.Ordinal), StringComparer.Ordinal);
        foreach (var b in banks)
        {
            // Each pair is tested once and must agree from both sides: if a bank lists a consumer
            // that does not list the bank back, or the reverse, the call throws.
            row[b.profile.id] = consumers.Select(c => { checks++; var left = bankMembership[b.profile.id].Contains(c.id); var right = consumerMembership[c.id].Contains(b.profile.id); if (left != right) throw new ArgumentOutOfRangeException("incompatible membership"); return left; }).ToArray();
        }
        var groups = new Dictionary<string, Group>(StringComparer.Ordinal);
        foreach (var b in banks)
        {
            visits++;
            // Banks with equal fingerprints share one group, and the group keeps the mask of the
            // bank that created it.
            var fp = GovernorCanonicalV03.BankFingerprint(b.profile); var mask = row[b.profile.id];
            if (!groups.TryGetValue(fp, out var g))
            {
                groups.Add(fp, g = new Group { compatible = mask, count = mask.Count(x => x), signature = GovernorCanonicalV03.Json(consumers.Where((x, i) => mask[i]).Select(x => x.id).ToArray()), fingerprint = fp });
            }
            g.members.Add(b); g.available = GovernorConservationV03.Finite(g.available + b.availableJ, "group source cap");
        }
        // Groups with fewer compatible consumers go first, so narrowly usable banks serve their
        // consumers before broadly usable ones take the same caps. Signature, fingerprint and
        // first member id break ties, so the order is fully determined.
        var orderedGroups = groups.Count == 0 ? [] : groups.Values.OrderBy(g => g.count).ThenBy(g => g.signature, StringComparer.Ordinal).ThenBy(g => g.fingerprint, StringComparer.Ordinal).ThenBy(g => g.members[0].profile.id, StringComparer.Ordinal).ToArray();
        var original = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var r in input.resources) original.Add(r.id, r.massKg);
        var demand = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var c in consumers)
        {
            visits++;
            if (c.resourceId is { } resource)
            {
                if (!original.ContainsKey(resource)) throw new ArgumentOutOfRangeException("unknown resource");
                // Sums the mass needed if every consumer of a resource ran at full cap; two
                // consumers with capJ 100 and massKgPerJ 0.1 on one resource give a demand of 20
                // kg.
                demand.TryGetValue(resource, out var sum);
                demand[resource] = GovernorConservationV03.Finite(sum + GovernorConservationV03.Finite(c.massKgPerJ * c.capJ, "resource cost"), "group resource cost");
            }
        }
        var reservations = new List<ResourceReservationV03>();
        var remaining = new Dictionary<string, double>(original, StringComparer.Ordinal);
        var budgets = new Dictionary<string, Budget>(StringComparer.Ordinal);
        var caps = new double[consumers.Length];
        for (var i = 0; i < consumers.Length; i++)
        {
            visits++;
            var c = consumers[i];
            if (c.resourceId is null)
            {
                budgets[c.id] = new Budget { cap = c.capJ };
                caps[i] = c.capJ;
                continue;
            }
            var share = demand[c.resourceId];
            // When demand exceeds stock, every consumer of that resource is cut by the same
            // factor. With 10 kg of stock against the 20 kg demand above, each cap becomes 0.5 ×
            // 100 = 50 J and reserves 5 kg. A zero demand leaves the cap unchanged.
            var scaled = GovernorConservationV03.Finite((share == 0 ? 1 : Math.Min(1, original[c.resourceId] / share)) * c.capJ, "scaled cap");
            var requested = scaled;
            var available = remaining[c.resourceId];
            var reserved = GovernorConservationV03.Finite(scaled * c.massKgPerJ, "reserved mass");
            // Floating-point rounding can make the reservations overrun the remaining stock by a
            // hair. This branch trims this consumer's cap to what remains, scaling it by a factor
            // just below one if the product still overruns. It throws if the trim exceeds the
            // conservation tolerance of the requested cap.
            if (reserved > available)
            {
                GovernorConservationV03.WithinCap(reserved, available, true);
                scaled = Math.Min(requested, available / c.massKgPerJ);
                if (scaled * c.massKgPerJ > available) scaled *= 0.9999999999999998;
                if (Math.Abs(requested - scaled) > GovernorTolerancesV03.Conservation(requested)) throw new ArgumentOutOfRangeException("resource rounding exceeds tolerance");
                reserved = GovernorConservationV03.Finite(scaled * c.massKgPerJ, "rounded mass");
            }
            remaining[c.resourceId] = GovernorConservationV03.Finite(available - reserved, "reserved balance");
            // Each consumer with a resource gets its own reservation record holding the mass it
            // may spend.
            reservations.Add(new ResourceReservationV03 { ownerId = c.id, resources = [new() { id = c.resourceId, massKg = reserved }] });
            budgets[c.id] = new Budget { cap = scaled, mass = reserved, massRate = c.massKgPerJ };
            caps[i] = scaled;
        }
        var allocations = new List<AllocationV03>();
        // queue holds the demand still unserved after earlier groups.
        var queue = input.demandJ;
        foreach (var g in orderedGroups)
        {
            var capacity = 0d; var lastCompatible = -1;
            // capacity sums the remaining caps of compatible consumers; lastCompatible is the last
            // of them with a positive cap, and it later takes the remainder.
            for (var i = 0; i < consumers.Length; i++) { visits++; if (g.compatible[i]) { capacity = GovernorConservationV03.Finite(capacity + caps[i], "cap sum"); if (caps[i] > 0) lastCompatible = i; } }
            // A group gives no more than the unserved demand, its pooled available energy or what
            // its consumers can still take.
            var share = Math.Min(queue, Math.Min(g.available, capacity));
            var used = 0d; var issued = new double[g.members.Count];
            // firstPositive is the index of the last member with positive availableJ; that member
            // takes the remainder of each consumer's part.
            var firstPositive = g.members.FindLastIndex(x => x.availableJ > 0);
            for (var i = 0; i < consumers.Length; i++)
            {
                // Consumers get share in proportion to their remaining caps, and the last
                // compatible one gets share - used so that rounding leaves nothing behind; share
                // 30 with caps 10 and 20 gives 10, then 30 - 10 = 20.
                var cap = !g.compatible[i] || caps[i] == 0 || share == 0 ? 0 : Math.Min(caps[i], Math.Min(share - used, i == lastCompatible ? share - used : share * (caps[i] / capacity)));
                // Reducing caps[i] here means later groups see only what this consumer can still
                // take.
                GovernorConservationV03.WithinCap(cap, caps[i]); used += cap; caps[i] -= cap;
                var produced = 0d;
                for (var m = 0; m < g.members.Count; m++)
                {
                    visits++;
                    var b = g.members[m];
                    if (cap == 0 || b.availableJ == 0) continue;
                    // Members split cap by their share of the group's available energy; with
                    // members holding 40 J and 60 J of 100 J and a cap of 10, the first gets 4 and
                    // the remainder holder gets 10 - 4 = 6.
                    var part = m == firstPositive ? cap - produced : Math.Min(cap - produced, cap * (b.availableJ / g.available));
                    GovernorConservationV03.Finite(part, "allocation"); produced += part; issued[m] += part;
                    allocations.Add(new AllocationV03 { bankId = b.profile.id, consumerId = consumers[i].id, energyJ = part });
                }
            }
            // Checks that no member bank was asked for more than it has.
            for (var m = 0; m < g.members.Count; m++) { visits++; GovernorConservationV03.WithinCap(issued[m], g.members[m].availableJ); }
            queue -= share;
        }
        // Sorting by bank, then consumer, fixes the output order and the order of the clipping
        // pass below, which spends budgets first come, first served.
        if (allocations.Count > 1) allocations = allocations.OrderBy(x => x.bankId, StringComparer.Ordinal).ThenBy(x => x.consumerId, StringComparer.Ordinal).ToList();
        var provisional = 0d; var rounding = 0d;
        // Each allocation is clipped to the consumer's unspent energy cap and, for resource
        // consumers, to the unspent mass divided by the mass rate. Fits checks the mass limit two
        // ways, since the cumulative and incremental products can round differently. If it still
        // fails, amount is reduced by about 4.4e-16 times the larger of energyUsed and amount, and
        // a final failing check throws. The trimmed energy builds up in rounding.
        for (var i = 0; i < allocations.Count; i++) { visits++; var a = allocations[i]; var budget = budgets[a.consumerId]; var cap = a.energyJ; provisional = GovernorConservationV03.Finite(provisional + cap, "provisional"); var amount = Math.Min(cap, budget.cap - budget.energyUsed); if (budget.mass.HasValue && budget.massRate > 0) amount = Math.Min(amount, (budget.mass.Value - budget.massUsed) / budget.massRate); bool Fits(double v) => budget.energyUsed + v <= budget.cap && (!budget.mass.HasValue || ((budget.energyUsed + v) * budget.massRate <= budget.mass.Value && budget.massUsed + v * budget.massRate <= budget.mass.Value)); if (!Fits(amount)) amount = Math.Max(0, amount - 4.440892098500626e-16 * Math.Max(budget.energyUsed, amount)); GovernorConservationV03.Finite(amount, "consumable"); if (!Fits(amount)) throw new ArgumentOutOfRangeException("allocation exceeds conservative reservation"); budget.energyUsed += amount; budget.massUsed += amount * budget.massRate; rounding = GovernorConservationV03.Finite(rounding + cap - amount, "allocation rounding"); a.energyJ = amount; }
        // Total trimming must stay within the conservation tolerance of the energy allocated
        // before clipping.
        if (rounding > GovernorTolerancesV03.Conservation(provisional)) throw new ArgumentOutOfRangeException("rounding exceeds tolerance");
        if (checks > banks.Length * consumers.Length || visits > 3 * banks.Length * consumers.Length + 2 * banks.Length + 2 * consumers.Length) throw new ArgumentOutOfRangeException("allocator bound");
        return new() { allocations = allocations.ToArray(), reservations = reservations.ToArray(), compatibilityChecks = checks, allocationVisits = visits };
    }
}
