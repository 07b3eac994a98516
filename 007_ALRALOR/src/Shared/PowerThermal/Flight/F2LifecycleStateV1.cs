/*
 * Holds the lifecycle part of a checkpoint: a clock policy string and an optional hangar anchor in
 * milliseconds. Validate accepts only the contact-only policy and an anchor within [0, 2^53−1].
 * Initial and FromTree both call Validate before returning, so their results pass it, while Copy
 * and direct property sets skip the check. ToTree writes a two-key dictionary with the anchor as a
 * double, and FromTree accepts exactly that shape back. Failures throw F2FlightRefusalException
 * with code INVALID_LIFECYCLE_STATE.
 */
using System.Collections.Generic;

namespace ALRALOR.Shared.PowerThermal.Flight;

// F2 — член checkpoint «жизненный цикл»: политика часов и отметка открытого интервала
// контакта ангара (null — в полёте интервала нет). Закрытый набор полей.
public sealed class F2LifecycleStateV1
{
    /// <summary>Единственная политика часов: время идёт только через контакт ангара.</summary>
    public const string ContactOnlyPolicy = "f2-clock/contact-only/1";
    /// <summary>Largest integer a double carries exactly (2^53 − 1).</summary>
    public const long MaxAnchorUnixMs = 9007199254740991L;

    /// <summary>
    /// The closed key set. FromTree requires an equal count and every key present, so
    /// {clockPolicyVersion, hangarAnchorUnixMs, extra} fails on the count.
    /// </summary>
    private static readonly string[] Fields = { "clockPolicyVersion", "hangarAnchorUnixMs" };

    public string ClockPolicyVersion { get; set; } = ContactOnlyPolicy;
    public long? HangarAnchorUnixMs { get; set; }

    public static F2LifecycleStateV1 Initial(long? hangarAnchorUnixMs = null)
    {
        var state = new F2LifecycleStateV1 { HangarAnchorUnixMs = hangarAnchorUnixMs };
        state.Validate();
        return state;
    }

    public F2LifecycleStateV1 Copy() => new F2LifecycleStateV1
    {
        ClockPolicyVersion = ClockPolicyVersion,
        HangarAnchorUnixMs = HangarAnchorUnixMs,
    };

    public void Validate()
    {
        if (ClockPolicyVersion != ContactOnlyPolicy)
            throw Invalid("неизвестная политика часов " + ClockPolicyVersion);
        // The upper bound keeps every valid anchor exactly representable once ToTree casts it to
        // double.
        if (HangarAnchorUnixMs is { } anchor && (anchor < 0 || anchor > MaxAnchorUnixMs))
            throw Invalid("отметка ангара вне [0, 2^53−1]");
    }

    public object ToTree() => new Dictionary<string, object?>
    {
        ["clockPolicyVersion"] = ClockPolicyVersion,
        ["hangarAnchorUnixMs"] = HangarAnchorUnixMs.HasValue ? (double)HangarAnchorUnixMs.Value : null,
    };

    /// <summary>Закрытый набор полей; отметка — целое число миллисекунд или null.</summary>
    public static F2LifecycleStateV1 FromTree(object? raw)
    {
        if (!(raw is IDictionary<string, object?> o) || o.Count != Fields.Length || !System.Linq.Enumerable.All(Fields, o.ContainsKey))
            throw Invalid("закрытый набор полей " + string.Join(",", Fields));
        if (!(o["clockPolicyVersion"] is string policy))
            throw Invalid("clockPolicyVersion обязан быть строкой");
        long? anchor = null;
        switch (o["hangarAnchorUnixMs"])
        {
            case null:
                break;
            // Only a boxed double is accepted, so a boxed long or int falls to default and throws.
            // 3.0 becomes 3, and 1.5 fails the floor test.
            case double d when d == System.Math.Floor(d) && d >= 0 && d <= MaxAnchorUnixMs:
                anchor = (long)d;
                break;
            default:
                throw Invalid("hangarAnchorUnixMs — целое ≥ 0 или null");
        }
        var state = new F2LifecycleStateV1 { ClockPolicyVersion = policy, HangarAnchorUnixMs = anchor };
        // This re-check is what rejects an unknown policy string, since the switch above only
        // checks the anchor.
        state.Validate();
        return state;
    }

    private static F2FlightRefusalException Invalid(string message)
        => new F2FlightRefusalException("INVALID_LIFECYCLE_STATE", message);
}
