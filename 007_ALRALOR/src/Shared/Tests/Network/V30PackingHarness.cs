using ALRALOR.Server.Network;

namespace ALRALOR.Shared.Tests.Network;

/// <summary>Reads the packing history measured by the surface-axis rows.</summary>
internal static class V30PackingHarness
{
    /// <summary>
    /// The longest gap, in ticks, between two sendings of any object of the given kind; 0 when the
    /// run has no object of that kind.
    /// </summary>
    internal static int MaxPackingGap(IReadOnlyDictionary<SnapshotObjectKey, int> gaps, SnapshotObjectKind kind) =>
        gaps.Where(g => g.Key.Kind == kind).Select(g => g.Value).DefaultIfEmpty(0).Max();
}
