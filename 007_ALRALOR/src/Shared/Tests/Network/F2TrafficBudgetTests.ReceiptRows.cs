/*
 * Declares immutable positional records nested in the partial F2TrafficBudgetTests class. Receipt
 * gathers HullRow and TraceRow lists, limit and target integers, measured dictionaries, other row
 * lists and a withinBudget flag into one value.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Tests.Server;

namespace ALRALOR.Shared.Tests.Network;

public sealed partial class F2TrafficBudgetTests
{
    /// <summary>
    /// One row per hull string. Positional parameters become public init-only properties with these
    /// lowercase names, which System.Text.Json's default settings keep unchanged as keys.
    /// </summary>
    internal sealed record HullRow(
        string hull,
        int modules,
        int descriptorBytes,
        int descriptorMessageBytes,
        int flightBytesUsual,
        int flightBytesWorst,
        int readoutBytes,
        int streamUsualBps,
        int streamWorstBps,
        int companionWorstBps);

    /// <summary>
    /// One row per named trace. It refers to a hull by its hull string, not by a HullRow reference.
    /// </summary>
    internal sealed record TraceRow(
        string name,
        string hull,
        int ticks,
        int snapshots,
        int maxSnapshotBytes,
        int snapshotsOver1200,
        int snapshotsWithF2Over1200,
        int legacyOversizedBase,
        int companions,
        int maxCompanionBytes,
        int descriptors,
        int f2BytesTotal,
        int f2Bps,
        int readoutsMax30,
        int firstReadoutTicks);

    /// <summary>
    /// Collections are typed as read-only interfaces, so Receipt's properties offer no way to add
    /// rows. Record equality compares these collections by reference, not by contents.
    /// </summary>
    internal sealed record Receipt(
        string unit,
        string scope,
        int fieldCanonicalFormat,
        int lossyLimit,
        int lossyTarget,
        int reliableLimit,
        IReadOnlyList<HullRow> hulls,
        IReadOnlyDictionary<string, int> worstCaseLossy,
        IReadOnlyDictionary<string, int> reliableMeasured,
        IReadOnlyList<TraceRow> traces,
        IReadOnlyList<WideSnapshotRow> wideSnapshots,
        IReadOnlyList<DynamicFieldSyncTests.CadenceRow> fieldCadence,
        IReadOnlyList<DynamicFieldSyncTests.FieldEnvelopeRow> fieldEnvelopes,
        bool withinBudget);
}
