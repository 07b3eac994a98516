/*
 * Records where a sky's source data came from and under which licences. Each source pin and
 * licence record is an immutable set of strings with null normalised to empty, and SkyProvenance
 * gathers them into two read-only lists. The code here does not link a source's LicenseId to any
 * licence record; the two lists are kept independently.
 */
using System.Collections.Generic;

namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>Source pin record: identity, version, content identity, origin and licence.</summary>
public sealed class SkySourceProvenance
{
    public SkySourceProvenance(
        string sourceId,
        string sourceVersion,
        string contentIdentity,
        string originLocator,
        string licenseId)
    {
        SourceId = sourceId ?? string.Empty;
        SourceVersion = sourceVersion ?? string.Empty;
        ContentIdentity = contentIdentity ?? string.Empty;
        OriginLocator = originLocator ?? string.Empty;
        LicenseId = licenseId ?? string.Empty;
    }

    public string SourceId { get; }
    public string SourceVersion { get; }
    public string ContentIdentity { get; }
    public string OriginLocator { get; }
    public string LicenseId { get; }
}

/// <summary>Licence record: licence id, notice path and usage.</summary>
public sealed class SkyLicenseRecord
{
    public SkyLicenseRecord(string licenseId, string noticePath, string usage)
    {
        LicenseId = licenseId ?? string.Empty;
        NoticePath = noticePath ?? string.Empty;
        Usage = usage ?? string.Empty;
    }

    public string LicenseId { get; }
    public string NoticePath { get; }
    public string Usage { get; }
}

public sealed class SkyProvenance
{
    public SkyProvenance(
        IEnumerable<SkySourceProvenance>? sources,
        IEnumerable<SkyLicenseRecord>? licenses)
    {
        // Both lists are snapshots of the given sequences, so later changes by the caller don't
        // leak in. A null sequence gives an empty list, while duplicates and null entries are kept
        // as supplied.
        Sources = new List<SkySourceProvenance>(sources ?? [])
            .AsReadOnly();
        Licenses = new List<SkyLicenseRecord>(licenses ?? []).AsReadOnly();
    }

    public IReadOnlyList<SkySourceProvenance> Sources { get; }
    public IReadOnlyList<SkyLicenseRecord> Licenses { get; }
}
