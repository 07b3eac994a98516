/*
 * Declares row records that hold byte counts measured by traffic-budget test cases, and a
 * visibility source that returns one fixed object list, so a test decides exactly which objects a
 * snapshot sees.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;

namespace ALRALOR.Shared.Tests.Network;

public sealed partial class F2TrafficBudgetTests
{
    internal sealed partial record SurfacePackingRow;

    internal sealed record FinalFieldEnvelopeRow(
        int instances,
        string mode,
        int singleVariant,
        string datasetSha256,
        int canonicalBytes,
        int ordinaryContextBytes,
        int initialBytes,
        int previewBytes,
        int movingFields,
        int tag22Bytes,
        int emittedTag22BytesPerSecond,
        int maxRecordBytes,
        int analyticalBound,
        IReadOnlyDictionary<string, int> recordBytesByFamilyAndShape);

    private sealed class FixedVisibleSource : IVisibleSnapshotSource
    {
        private readonly IReadOnlyList<VisibleSnapshotObject> _visible;

        public FixedVisibleSource(IReadOnlyList<VisibleSnapshotObject> visible)
        {
            // The list is kept by reference, so later changes the caller makes to it show up in
            // later Select results.
            _visible = visible;
        }

        /// <summary>
        /// Every argument, including observer and tick, is ignored, so each call returns the same
        /// list regardless of who observes or when.
        /// </summary>
        public IReadOnlyList<VisibleSnapshotObject> Select(
            GameContext context,
            GameEntity observer,
            ulong tick,
            LocationConfig location,
            Func<int, ulong> lastProcessedSequence) => _visible;
    }

    internal sealed record WideSnapshotRow(
        int ships,
        bool f2,
        ulong firstTick,
        int maxSnapshotBytes,
        int maxCompanionBytes,
        int maxF2BytesPerSecond,
        int initialBytes,
        int ackBytes,
        bool skyEnabled,
        bool snapshotEmitted);
}
