using System;
using System.Collections.Generic;
using System.Globalization;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;

namespace ALRALOR.UI.Station;

/// <summary>
/// Immutable snapshot of everything the station shell needs; Build and BuildSections read it and
/// never change it.
/// </summary>
public readonly struct StationShellInput
{
    public readonly bool HasSnapshot;
    public readonly string SectorName;
    public readonly string RegionName;
    public readonly string HullId;
    public readonly string StationName;
    public readonly long CreditsBalance;
    public readonly float CargoUsedScu;
    public readonly float CargoCapacityScu;
    public readonly int ContractOfferCount;
    public readonly int? ProjectObjectCount;
    public readonly StationSectionKey ActiveSection;
    public readonly bool IsOpenSpace;
    public readonly bool HasActiveContract;
    public readonly F2ShipReadoutModel F2;
    public readonly StationServicesProto Services;
    public readonly int? Integrity;

    public StationShellInput(
        bool hasSnapshot,
        string sectorName,
        string stationName,
        long creditsBalance,
        float cargoUsedScu,
        float cargoCapacityScu,
        int contractOfferCount,
        int? projectObjectCount,
        StationSectionKey activeSection,
        string regionName = "",
        string hullId = "",
        bool isOpenSpace = false,
        bool hasActiveContract = false,
        F2ShipReadoutModel f2 = null,
        StationServicesProto services = null,
        int? integrity = default)
    {
        HasSnapshot = hasSnapshot;
        SectorName = sectorName;
        // Region and hull are normalised to empty so later trimming and catalog lookups never see
        // null; sector and station names are kept as given.
        RegionName = regionName ?? string.Empty;
        HullId = hullId ?? string.Empty;
        StationName = stationName;
        CreditsBalance = creditsBalance;
        CargoUsedScu = cargoUsedScu;
        CargoCapacityScu = cargoCapacityScu;
        ContractOfferCount = contractOfferCount;
        ProjectObjectCount = projectObjectCount;
        ActiveSection = activeSection;
        IsOpenSpace = isOpenSpace;
        HasActiveContract = hasActiveContract;
        F2 = f2;
        Services = services;
        Integrity = integrity;
    }
}

/// <summary>
/// One row of the section list; IsSoon and NoService are never both true, since IsSoon needs a row
/// that is not service-driven.
/// </summary>
public readonly struct StationSectionView
{
    public readonly StationSectionKey Key;
    public readonly string Title;
    public readonly string Meta;
    public readonly bool IsActive;
    public readonly bool IsSoon;
    public readonly bool NoService;

    public StationSectionView(
        StationSectionKey key,
        string title,
        string meta,
        bool isActive,
        bool isSoon,
        bool noService = false)
    {
        Key = key;
        Title = title;
        Meta = meta;
        IsActive = isActive;
        IsSoon = isSoon;
        NoService = noService;
    }
}

/// <summary>
/// Display-ready strings for the station panel; every text field is filled, with "--" or empty
/// standing in for missing data.
/// </summary>
public readonly struct StationShellView
{
    public readonly string StationEmblem;
    public readonly string StationEyebrow;
    public readonly string StationName;
    public readonly string StationNote;
    public readonly string ShipName;
    public readonly string ShipNote;
    public readonly string Fuel;
    public readonly string Charge;
    public readonly string Integrity;
    public readonly string Cargo;
    public readonly string Balance;
    public readonly IReadOnlyList<StationSectionView> Sections;

    public StationShellView(
        string stationEmblem,
        string stationEyebrow,
        string stationName,
        string stationNote,
        string shipName,
        string shipNote,
        string fuel,
        string charge,
        string integrity,
        string cargo,
        string balance,
        IReadOnlyList<StationSectionView> sections)
    {
        StationEmblem = stationEmblem;
        StationEyebrow = stationEyebrow;
        StationName = stationName;
        StationNote = stationNote;
        ShipName = shipName;
        ShipNote = shipNote;
        Fuel = fuel;
        Charge = charge;
        Integrity = integrity;
        Cargo = cargo;
        Balance = balance;
        Sections = sections;
    }
}

public static class StationShellViewModel
{
    public const string Placeholder = "--";
    public const string CreditsSuffix = " cr";
    public const string ScuSuffix = " SCU";

    // Fuel, energy and integrity come from the F2 readout when it is
    // available; otherwise these fixed placeholders are shown while a
    // snapshot exists.
    public const string FuelPlaceholder = "68%";
    public const string ChargePlaceholder = "71%";
    public const string IntegrityPlaceholder = "92%";

    /// <summary>
    /// Groups thousands with a space and no decimals, so 77600 renders as "77 600" whatever the
    /// current culture.
    /// </summary>
    private static readonly NumberFormatInfo CreditsFormat = new NumberFormatInfo
    {
        NumberGroupSeparator = " ",
        NumberDecimalDigits = 0
    };

    public static StationShellView Build(StationShellInput input)
    {
        // Every field below checks this flag, so an absent snapshot shows placeholders rather than
        // zeros.
        var hasData = input.HasSnapshot;
        // Docked: the STATION card top line shows the station name.
        // Open space: there's no station name to show, so the identity
        // reads OPEN SPACE and the note switches to a subtle hint.
        var identityValue = !hasData ? Placeholder
            : input.IsOpenSpace ? "OPEN SPACE"
            : OrPlaceholder(input.StationName);

        // Eyebrow reads "<REGION> · <SECTOR>", upper-cased verbatim.
        var eyebrow = !hasData ? Placeholder : Eyebrow(input.RegionName, input.SectorName);

        // The HULL card shows the hull's presentation: the SHORT class name
        // and the "Size <N> · <Class>" metadata line. Both stay empty when
        // there is no snapshot or the hull is unknown.
        ShipPresentation shipInfo = default;
        // Short-circuits so the catalog is never consulted without a snapshot; shipInfo stays
        // default when the lookup fails.
        var shipInfoFound = hasData
            && ShipPresentationCatalog.TryResolve(input.HullId, out shipInfo);
        var shipName = shipInfoFound ? shipInfo.ShortName : string.Empty;
        var shipNote = shipInfoFound ? $"Size {shipInfo.Size} · {shipInfo.Class}" : string.Empty;

        // Cargo and balance: fall back to placeholder rather than a stale
        // zero when the snapshot is absent, so the UI doesn't lie about what
        // the player owns.
        var cargo = hasData
            ? $"{FormatScu(input.CargoUsedScu)} / {FormatScu(input.CargoCapacityScu)}{ScuSuffix}"
            : Placeholder;
        // A negative balance is formatted as well, with the NumberFormatInfo's default negative
        // sign.
        var balance = hasData
            ? $"{FormatCredits(input.CreditsBalance)}{CreditsSuffix}"
            : Placeholder;

        // Emblem letter: in open space the card represents your HULL —
        // use a ship glyph instead of the station's initials. Docked, the
        // emblem still belongs to the station. Zone always present;
        // placeholder '--' when no snapshot.
        var emblem = input.IsOpenSpace && hasData ? "◎" : Initials(identityValue);

        // Fuel and charge show a percentage only when the readout is Ready; any other
        // non-Unavailable state shows "--", and a null or Unavailable readout falls back to the
        // fixed placeholders.
        return new StationShellView(
            stationEmblem: emblem,
            stationEyebrow: eyebrow,
            stationName: identityValue,
            stationNote: input.IsOpenSpace && hasData ? "no station in range" : Placeholder,
            shipName: shipName,
            shipNote: shipNote,
            fuel: input.F2 is { State: not F2ReadoutState.Legacy }
                ? (input.F2.State == F2ReadoutState.Ready
                    ? F2ShipReadoutModel.Percent(input.F2.FuelFraction)
                    : Placeholder)
                : (hasData ? FuelPlaceholder : Placeholder),
            charge: input.F2 is { State: not F2ReadoutState.Legacy }
                ? (input.F2.State == F2ReadoutState.Ready
                    ? F2ShipReadoutModel.Percent(input.F2.EnergyFraction)
                    : Placeholder)
                : (hasData ? ChargePlaceholder : Placeholder),
            integrity: input.F2 is { State: not F2ReadoutState.Legacy }
                ? (input.Integrity.HasValue
                    ? input.Integrity.Value.ToString() + "%"
                    : Placeholder)
                : (hasData ? IntegrityPlaceholder : Placeholder),
            cargo: cargo,
            balance: balance,
            sections: BuildSections(input));
    }

    /// <summary>
    /// Keeps catalog order and yields exactly one view per catalog entry.
    /// </summary>
    public static IReadOnlyList<StationSectionView> BuildSections(StationShellInput input)
    {
        var definitions = StationSectionCatalog.Sections;
        var result = new List<StationSectionView>(definitions.Count);
        for (var i = 0; i < definitions.Count; i++)
        {
            var d = definitions[i];

            // Fuel/charge and repair follow the live service availability
            // once the F2 readout is available; other sections use the
            // catalog's static availability.
            var serviceDriven = input.F2 is { State: not F2ReadoutState.Legacy }
                && (d.Key == StationSectionKey.FuelCharge || d.Key == StationSectionKey.Repair);
            // The last argument tells the catalog whether the player is docked.
            var available = serviceDriven
                ? StationSectionCatalog.Available(d.Key, input.F2, input.Services, !input.IsOpenSpace)
                : d.IsAvailable;
            // Only service-driven rows can be marked no-service; a static section that is
            // unavailable shows as SOON instead.
            var noService = serviceDriven && !available;

            var data = noService
                ? "⃠ no service dock"
                : serviceDriven ? "Services" : SectionData(d.Key, input);
            // In open space the Contracts row is retitled FLEET, while its meta shows the
            // active-contract count from SectionData.
            var title = input.IsOpenSpace && d.Key == StationSectionKey.Contracts
                ? "FLEET"
                : d.Title;
            result.Add(new StationSectionView(
                d.Key,
                title: title,
                meta: data,
                isActive: available && d.Key == input.ActiveSection,
                isSoon: !available && !serviceDriven,
                noService: noService));
        }

        return result;
    }

    private static string SectionData(StationSectionKey key, StationShellInput input)
    {
        switch (key)
        {
            case StationSectionKey.Contracts:
                if (input.IsOpenSpace)
                {
                    // Open space reports at most one contract in progress, because only a flag is
                    // supplied.
                    if (!input.HasSnapshot)
                    {
                        return Placeholder;
                    }

                    return input.HasActiveContract
                        ? "1 in progress"
                        : "0 in progress";
                }

                return input.HasSnapshot
                    ? Plural(input.ContractOfferCount, "offer", "offers")
                    : Placeholder;
            case StationSectionKey.Fleet:
                // Fleet has no per-frame count; the section header stays neutral.
                return input.HasSnapshot ? "Owned ships" : Placeholder;
            case StationSectionKey.Projects:
                // A missing project count shows "--" even when a snapshot exists, so it never
                // reads as "0 objects".
                return input.HasSnapshot && input.ProjectObjectCount.HasValue
                    ? Plural(input.ProjectObjectCount.Value, "object", "objects")
                    : Placeholder;
            default:
                return "SOON";
        }
    }

    /// <summary>
    /// Negative counts are clamped to zero, so -3 yields "0 offers"; 1 takes the singular and
    /// everything else the plural.
    /// </summary>
    private static string Plural(int count, string one, string many)
    {
        if (count < 0)
        {
            count = 0;
        }

        return $"{count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? one : many)}";
    }

    private static string Eyebrow(string regionName, string sectorName)
    {
        // Whitespace-only names count as missing; an empty result is "--", and either part alone
        // is shown without the separator.
        var region = string.IsNullOrWhiteSpace(regionName) ? string.Empty : regionName.Trim();
        var sector = string.IsNullOrWhiteSpace(sectorName) ? string.Empty : sectorName.Trim();
        if (region.Length == 0 && sector.Length == 0)
        {
            return Placeholder;
        }

        if (region.Length == 0)
        {
            return sector.ToUpperInvariant();
        }

        if (sector.Length == 0)
        {
            return region.ToUpperInvariant();
        }

        return $"{region} · {sector}".ToUpperInvariant();
    }

    /// <summary>
    /// Two-letter emblem: letters and digits are extracted per segment,
    /// segments containing a Latin letter are PREFERRED when any segment
    /// qualifies ("Riker Memorial" → "RM"), and a single preferred segment
    /// yields its first two characters ("MARROK" → "MA"). Segments without a
    /// Latin letter fall back to the all-segment set, and "--" comes back when
    /// no letter or digit was found at all.
    /// </summary>
    internal static string Initials(string stationName)
    {
        // The "--" placeholder produced by Build maps straight back to "--" instead of "--" being
        // read as a name.
        if (string.IsNullOrEmpty(stationName) || stationName == Placeholder)
        {
            return Placeholder;
        }

        // Only spaces split segments, so "Port-Alpha" is one segment "PortAlpha", giving "PO".
        var segments = stationName.Split(' ');
        var all = new List<string>(segments.Length);
        var latd = new List<string>(segments.Length);
        foreach (var part in segments)
        {
            var letters = LettersAndDigits(part);
            if (letters.Length == 0)
            {
                continue;
            }

            all.Add(letters);
            if (ContainsLatinLetter(letters))
            {
                latd.Add(letters);
            }
        }

        // Non-Latin segments count only when no segment has a Latin letter, so "Ωmega Station"
        // gives "MS", using "mega" and "Station".
        var preferred = latd.Count > 0 ? latd : all;
        if (preferred.Count == 0)
        {
            return Placeholder;
        }

        var first = preferred[0];
        if (preferred.Count > 1)
        {
            // Each kept segment is non-empty, so Substring(0, 1) cannot throw.
            return (first.Substring(0, 1) + preferred[1].Substring(0, 1)).ToUpperInvariant();
        }

        // A single one-character segment returns just that character, so "X" gives "X".
        return (first.Length >= 2 ? first.Substring(0, 2) : first).ToUpperInvariant();
    }

    private static string LettersAndDigits(string segment)
    {
        var buffer = new char[segment.Length];
        var count = 0;
        foreach (var c in segment)
        {
            if (char.IsLetterOrDigit(c))
            {
                buffer[count++] = c;
            }
        }

        return count == 0 ? string.Empty : new string(buffer, 0, count);
    }

    private static bool ContainsLatinLetter(string segment)
    {
        foreach (var c in segment)
        {
            // Only ASCII letters count as Latin; accented letters such as "É" do not qualify.
            if (c is >= 'A' and <= 'Z' or >= 'a' and <= 'z')
            {
                return true;
            }
        }

        return false;
    }

    private static string OrPlaceholder(string value)
        => string.IsNullOrEmpty(value) ? Placeholder : value;

    private static string FormatCredits(long value)
        => value.ToString("N0", CreditsFormat);

    /// <summary>
    /// Payout delta string (e.g. "+77 600 cr"). Returns empty when credits is
    /// zero or negative — the caller should hide the element in that case.
    /// </summary>
    public static string PayoutDelta(long credits)
    {
        // Zero is treated like a loss here, so callers get empty text and hide the element.
        if (credits <= 0)
        {
            return string.Empty;
        }

        return $"+{FormatCredits(credits)}{CreditsSuffix}";
    }

    /// <summary>
    /// NaN and infinities render as "0"; at most one decimal is shown, so 12.25 gives "12.2" and
    /// 12.0 gives "12".
    /// </summary>
    private static string FormatScu(float scu)
        => (float.IsNaN(scu) || float.IsInfinity(scu) ? 0f : scu)
            .ToString("0.#", CultureInfo.InvariantCulture);
}
