/*
 * Produces canonical text for numbers and values, checks that energy and mass ledger entries
 * balance against reported per-node changes, and integrates stored energy while carrying its
 * rounding error. Audit uses the canonical JSON to match each transfer or conversion with its
 * mirror entry. It processes entries and node changes in ordinal id order, so residuals accumulate
 * in a fixed order. TransferEntries builds exactly the mirrored pair that this matching accepts.
 * The integrator turns energy into ship temperature, adds deltas with a two-sum remainder and
 * computes radiated energy.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace ALRALOR.Shared.PowerThermal;

using Math = System.Math;

/// <summary>Budget-v4 canonical v0.3 projection. Not a wire-envelope fingerprint.</summary>
public static class GovernorCanonicalV03
{
    [ExcludeFromCodeCoverage] public static int Lexical(string a, string b) => string.CompareOrdinal(a, b);
    /// <summary>
    /// Prints plain decimals for magnitudes from 1e-6 up to but excluding 1e21, and mantissa with
    /// signed exponent otherwise. NaN and infinities are refused.
    /// </summary>
    public static string Number(double n)
    {
        if (double.IsNaN(n) || double.IsInfinity(n))
        {
            throw new ArgumentOutOfRangeException(nameof(n));
        }

        // Also catches negative zero, so -0.0 prints "0". Audit relies on this when negating a
        // zero mass to build a mirror key.
        if (n == 0)
        {
            return "0";
        }

        // Round-trip format in the invariant culture, lowercased so the exponent marker is always
        // 'e'. Output without an exponent is returned as is.
        string raw = n.ToString("R", CultureInfo.InvariantCulture).ToLowerInvariant();
        int exponentIndex = raw.IndexOf('e');
        if (exponentIndex < 0)
        {
            return raw;
        }

        string mantissa = raw[..exponentIndex];
        int exponent = int.Parse(raw[(exponentIndex + 1)..], CultureInfo.InvariantCulture);
        if (Math.Abs(n) is >= 0.000_001 and < 1e21)
        {
            bool negative = mantissa[0] == '-';
            if (negative)
            {
                mantissa = mantissa[1..];
            }

            int dot = mantissa.IndexOf('.');
            if (dot < 0)
            {
                dot = mantissa.Length;
            }

            string digits = mantissa.Replace(".", "", StringComparison.Ordinal);
            // point is where the decimal point lands after the shift. For 1e-05: mantissa "1", dot
            // 1, exponent -5, point -4, giving "0.00001". For 1.5e+20: digits "15", point 21, so
            // 19 zeros are appended.
            int point = dot + exponent;
            string fixedValue = point <= 0
                ? "0." + new string('0', -point) + digits
                : point >= digits.Length
                    ? digits + new string('0', point - digits.Length)
                    : digits.Insert(point, ".");
            return negative ? "-" + fixedValue : fixedValue;
        }

        // For example, 1e-07 becomes "1e-7" and 1e21 becomes "1e+21".
        return mantissa + "e" + (exponent >= 0 ? "+" : "-") + Math.Abs(exponent).ToString(CultureInfo.InvariantCulture);
    }
    [ExcludeFromCodeCoverage]
    public static string Json(object? v)
    {
        if (v is null) { return "null"; }
        if (v is string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                _ = c switch
                {
                    '"' => sb.Append("\\\""),
                    '\\' => sb.Append("\\\\"),
                    '\n' => sb.Append("\\n"),
                    '\r' => sb.Append("\\r"),
                    '\t' => sb.Append("\\t"),
                    _ when c < ' ' => sb.Append("\\u" + ((int)c).ToString("x4")),
                    _ => sb.Append(c),
                };
            }
            return sb.Append('"').ToString();
        }
        if (v is bool b) { return b ? "true" : "false"; }
        if (v is double d) { return Number(d); }
        if (v is int i) { return i.ToString(CultureInfo.InvariantCulture); }
        if (v is System.Collections.IEnumerable e) { return "[" + string.Join(',', System.Linq.Enumerable.Cast<object?>(e).Select(Json)) + "]"; }
        throw new ArgumentException("canonical projection");
    }
    [ExcludeFromCodeCoverage]
    public static string BankFingerprint(BufferBankProfileV03 b) => Json(new object?[] { b.capacityJ.value, b.temperatureByEnergy.Select(x => new object?[] { x.energyJ.value, x.temperatureK.value }).ToArray(), b.inputW.value, b.outputW.value, b.sharedW.value, b.conductanceWPerK.value, b.compatibleModuleIds.OrderBy(x => x, StringComparer.Ordinal).ToArray() });
}
public sealed class ResourceChangeV03 { public string? id { get; set; } public double deltaKg { get; set; } }
public sealed class NodeChangeV03 { public string? nodeId { get; set; } public double energyDeltaJ { get; set; } public ResourceChangeV03[] resources { get; set; } = Array.Empty<ResourceChangeV03>(); }
public sealed class ConservationAuditV03 { public double energyResidualJ { get; set; } public double energyThroughputJ { get; set; } public GovernorLedgerResourcesV03[] resources { get; set; } = default!; }
public static class GovernorConservationV03
{
    [ExcludeFromCodeCoverage]
    public static double Finite(double value, string name, double minimum = double.NegativeInfinity) { if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum) { throw new ArgumentOutOfRangeException(name); } return value; }
    [ExcludeFromCodeCoverage]
    public static string StableId(string id) { if (string.IsNullOrEmpty(id)) { throw new ArgumentOutOfRangeException(nameof(id)); } return id; }
    [ExcludeFromCodeCoverage]
    public static void UniqueIds(IEnumerable<string> ids) { var s = new HashSet<string>(StringComparer.Ordinal); foreach (var id in ids) { if (!s.Add(StableId(id))) { throw new ArgumentOutOfRangeException(nameof(ids)); } } }
    [ExcludeFromCodeCoverage]
    public static void WithinCap(double actual, double cap, bool mass = false) { _ = Finite(actual, nameof(actual), 0); _ = Finite(cap, nameof(cap), 0); if (actual - cap > GovernorTolerancesV03.Conservation(actual, mass)) { throw new ArgumentOutOfRangeException(nameof(cap)); } }
    /// <summary>
    /// Gives an ":out" entry with negative energy at from and an ":in" entry with positive energy
    /// at to, with zero mass and no resource. Sorted by id, ":in" comes first and waits under its
    /// key; the ":out" entry's mirror key equals that key and cancels it.
    /// </summary>
    public static GovernorLedgerEntryV03[] TransferEntries(string id, string owner, string from, string to, double energy)
    {
        StableId(id); StableId(owner); StableId(from); StableId(to); _ = Finite(energy, "transfer", 0); if (from == to) { throw new ArgumentOutOfRangeException(nameof(to)); }
        return new[] { new GovernorLedgerEntryV03 { id = id + ":out", ownerId = owner, kind = "internal-transfer", nodeId = from, counterpartyId = to, energyJ = -energy, massKg = 0, resourceId = null! }, new GovernorLedgerEntryV03 { id = id + ":in", ownerId = owner, kind = "internal-transfer", nodeId = to, counterpartyId = from, energyJ = energy, massKg = 0, resourceId = null! } };
    }
    [ExcludeFromCodeCoverage]
    private static double Get(Dictionary<string, double> d, string id) => d.TryGetValue(id, out double v) ? v : 0;
    /// <summary>
    /// Energy tolerances scale with throughput, the total absolute energy of all entries, and mass
    /// tolerances with each resource's mass throughput. Example: an external input of +100 and an
    /// external output of -40 at node A require A's reported change to be 60 within tolerance.
    /// </summary>
    public static ConservationAuditV03 Audit(IEnumerable<GovernorLedgerEntryV03> source, IEnumerable<NodeChangeV03> change)
    {
        var entries = GovernorSeqV03.SortOrdinal(source as IReadOnlyList<GovernorLedgerEntryV03> ?? source.ToArray(), x => x.id); var changes = GovernorSeqV03.SortOrdinal(change as IReadOnlyList<NodeChangeV03> ?? change.ToArray(), x => x.nodeId);
        UniqueIds(entries.Select(x => x.id)); UniqueIds(changes.Select(x => x.nodeId)); double throughput = 0, total = 0; var resources = new Dictionary<string, GovernorLedgerResourcesV03>(StringComparer.Ordinal); var node = new Dictionary<string, double>(StringComparer.Ordinal); var massByNode = new Dictionary<string, Dictionary<string, double>>(StringComparer.Ordinal); var pair = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            StableId(entry.ownerId); StableId(entry.nodeId); StableId(entry.counterpartyId); _ = Finite(entry.energyJ, "energy"); _ = Finite(entry.massKg, "mass");
            if (entry.resourceId is null && entry.massKg != 0) { throw new ArgumentOutOfRangeException("unowned mass"); }
            if (entry.resourceId is not null) { StableId(entry.resourceId); }
            if (entry.kind is "internal-transfer" or "conversion")
            {
                if (entry.nodeId == entry.counterpartyId) { throw new ArgumentOutOfRangeException("self transfer"); }
                // Keys hold canonical numbers, so a mirror must negate energy and mass exactly. An
                // entry of 5 and one of -4.999999 stay unpaired.
                string key = GovernorCanonicalV03.Json(new object?[] { entry.kind, entry.ownerId, entry.nodeId, entry.counterpartyId, entry.resourceId, entry.energyJ, entry.massKg });
                string opposite = GovernorCanonicalV03.Json(new object?[] { entry.kind, entry.ownerId, entry.counterpartyId, entry.nodeId, entry.resourceId, -entry.energyJ, -entry.massKg });
                // Each key has a counter. An entry cancels one waiting mirror, or else waits under
                // its own key, so two identical transfers need two mirrors.
                if (Get(pair, opposite) > 0) { pair[opposite] = Get(pair, opposite) - 1; } else { pair[key] = Get(pair, key) + 1; }
            }
            else if (entry.kind == "external-input") { if (entry.energyJ < 0 || entry.massKg < 0) { throw new ArgumentOutOfRangeException("input sign"); } }
            else if (entry.kind == "external-output") { if (entry.energyJ > 0 || entry.massKg > 0) { throw new ArgumentOutOfRangeException("output sign"); } }
            else { throw new ArgumentOutOfRangeException("ledger kind"); }
            throughput = Finite(throughput + Math.Abs(entry.energyJ), "throughput", 0);
            node[entry.nodeId] = Finite(Get(node, entry.nodeId) + entry.energyJ, "node energy");
            if (entry.resourceId is not null)
            {
                if (!resources.TryGetValue(entry.resourceId, out var r)) { resources[entry.resourceId] = r = new GovernorLedgerResourcesV03 { id = entry.resourceId }; }
                r.throughputKg = Finite(r.throughputKg + Math.Abs(entry.massKg), "mass throughput", 0);
                if (!massByNode.TryGetValue(entry.nodeId, out var m)) { massByNode[entry.nodeId] = m = new Dictionary<string, double>(StringComparer.Ordinal); }
                m[entry.resourceId] = Finite(Get(m, entry.resourceId) + entry.massKg, "node mass");
            }
        }
        foreach (double x in pair.Values) { if (x != 0) { throw new ArgumentOutOfRangeException("unpaired transfer"); } }
        foreach (var change_ in changes)
        {
            _ = Finite(change_.energyDeltaJ, "delta energy"); var ids = change_.resources.Select(x => x.id).ToArray(); UniqueIds(ids!);
            // The node is removed once checked, so ledger nodes without any reported change are
            // still present afterwards and get caught. A change for a node with no entries is
            // compared against zero.
            double residual = Finite(change_.energyDeltaJ - Get(node, change_.nodeId), "residual"); if (Math.Abs(residual) > GovernorTolerancesV03.Conservation(throughput)) { throw new ArgumentOutOfRangeException("unowned node energy"); } total = Finite(total + residual, "residual total"); node.Remove(change_.nodeId);
            // This is the node's ledger mass map itself, so removing matched resources empties it
            // before the node is dropped.
            var deltaByResource = new Dictionary<string, double>(StringComparer.Ordinal); if (massByNode.TryGetValue(change_.nodeId, out var dict)) { deltaByResource = dict; }
            foreach (var m in GovernorSeqV03.SortOrdinal(change_.resources, x => x.id))
            {
                _ = Finite(m.deltaKg, "delta mass"); if (!resources.TryGetValue(m.id!, out var r)) { resources[m.id!] = r = new GovernorLedgerResourcesV03 { id = m.id }; }
                double mr = Finite(m.deltaKg - Get(deltaByResource, m.id!), "mass residual");
                if (Math.Abs(mr) > GovernorTolerancesV03.Conservation(r.throughputKg, true)) { throw new ArgumentOutOfRangeException("unowned node mass"); }
                r.residualKg = Finite(r.residualKg + mr, "mass residual total"); _ = deltaByResource.Remove(m.id!);
            }
            // A resource with ledger mass at this node that is missing from the change must net to
            // exactly zero.
            foreach (double x in deltaByResource.Values) { if (x != 0) { throw new ArgumentOutOfRangeException("missing resource change"); } }
            _ = massByNode.Remove(change_.nodeId);
        }
        if (node.Count != 0 || massByNode.Count != 0) { throw new ArgumentOutOfRangeException("missing node change"); }
        // Residuals can each pass on their own yet add up beyond tolerance, so totals are checked
        // again here for energy and for each resource's mass.
        if (Math.Abs(total) > GovernorTolerancesV03.Conservation(throughput)) { throw new ArgumentOutOfRangeException("energy conservation"); }
        foreach (var r in resources.Values) { if (Math.Abs(r.residualKg) > GovernorTolerancesV03.Conservation(r.throughputKg, true)) { throw new ArgumentOutOfRangeException("mass conservation"); } }
        return new ConservationAuditV03 { energyResidualJ = total, energyThroughputJ = throughput, resources = GovernorSeqV03.SortOrdinal(new List<GovernorLedgerResourcesV03>(resources.Values), x => x.id) };
    }
}
public sealed class CompensatedEnergyV03 { public double energyJ { get; set; } public double remainderJ { get; set; } }
public static class GovernorIntegratorV03
{
    /// <summary>Temperature from bounded finite energy; large heat capacity is finite, never an alternate path.</summary>
    public static double ShipTemperature(GovernorProfileV03 p, double energy, double remainder = 0)
    {
        // Energy must be non-negative; the remainder may be negative. Example: 3e8 J with 1e6 J/K
        // gives 300 K. A zero heat capacity yields an infinite or NaN quotient, which Finite
        // rejects.
        _ = GovernorConservationV03.Finite(energy, "ship energy", 0);
        _ = GovernorConservationV03.Finite(remainder, "ship energy remainder");
        return GovernorConservationV03.Finite(energy / p.ship.heatCapacityJPerK.value + remainder / p.ship.heatCapacityJPerK.value, "ship temperature", 0);
    }
    /// <summary>
    /// Sum is the rounded a + b and error is exactly what rounding lost, so sum + error equals a +
    /// b. Example: a 1e16, b 1 gives sum 1e16, bv 0 and error 1.
    /// </summary>
    private static (double sum, double error) TwoSum(double a, double b)
    {
        double sum = GovernorConservationV03.Finite(a + b, "compensated energy sum");
        double bv = sum - a;
        double error = GovernorConservationV03.Finite(a - (sum - bv) + (b - bv), "compensated energy error");
        return (sum, error);
    }
    /// <summary>Finite committed energy plus fixed-order exact finite remainder; no wall-clock sampling or dt split.</summary>
    public static CompensatedEnergyV03 IntegrateCompensated(string owner, double original, double remainder, double delta)
    {
        // The old remainder plus the first rounding error is folded in by a second two-sum, whose
        // error becomes the new remainder. Example: 1e16 plus 1 commits 1e16 with remainder 1.
        // Adding 1 again folds in 2 and commits exactly 1e16 + 2 with remainder 0, so small deltas
        // are not lost.
        _ = GovernorConservationV03.Finite(original, owner + " original", 0);
        _ = GovernorConservationV03.Finite(remainder, owner + " remainder");
        _ = GovernorConservationV03.Finite(delta, owner + " delta");
        var first = TwoSum(original, delta);
        var second = TwoSum(first.sum, GovernorConservationV03.Finite(remainder + first.error, owner + " pending remainder"));
        // A negative committed value, or zero with a negative remainder, means the true total is
        // below zero.
        if (second.sum < 0 || second.sum == 0 && second.error < 0) { throw new ArgumentOutOfRangeException(owner + " committed"); }
        return new CompensatedEnergyV03 { energyJ = second.sum, remainderJ = second.error };
    }
    /// <summary>Signed radiation using owner-published gross surface area. A negative return is heat gain.</summary>
    public static double SignedRadiation(SurfaceProfileV03 s, double ship, double environment, double seconds) => GovernorConservationV03.Finite(5.670_374_419e-8 * s.emissivity.value * s.areaM2.value * (Math.Pow(ship, 4) - Math.Pow(environment, 4)) * seconds, "signed radiation");
    /// <summary>
    /// Unlike IntegrateCompensated it carries no remainder; original and result must both be
    /// non-negative.
    /// </summary>
    [ExcludeFromCodeCoverage] public static double Integrate(string owner, double original, double delta) => GovernorConservationV03.Finite(GovernorConservationV03.Finite(original, owner + " original", 0) + GovernorConservationV03.Finite(delta, owner + " delta"), owner + " committed", 0);
}
