/*
 * SkyNeighbourWork is an immutable bundle of sector, cell, generation, prepared key, optional
 * resolved sky and a burst flag. SkyNeighbourStep pairs one work item with a step kind and an
 * optional reason. The work constructor is internal, so only this assembly can create work items.
 */
namespace ALRALOR.Shared.Sky.V7.Delivery;

using ALRALOR.Shared.Sky.V7.Runtime;

public readonly struct SkyNeighbourWork
{
    public readonly int Sector;
    public readonly int Cell;
    public readonly int Generation;
    public readonly SkyPreparedKey Key;
    public readonly SkyResolvedSky? Sky;
    public readonly bool CoveredEntryBurst;
    /// <summary>
    /// CoveredEntryBurst stays false unless the caller passes it explicitly.
    /// </summary>
    internal SkyNeighbourWork(int sector, int cell, int generation, SkyPreparedKey key, SkyResolvedSky? sky, bool coveredEntryBurst = false) { Sector = sector; Cell = cell; Generation = generation; Key = key; Sky = sky; CoveredEntryBurst = coveredEntryBurst; }
}
public readonly struct SkyNeighbourStep
{
    public readonly SkyNeighbourWork Work;
    public readonly SkyNeighbourStepKind Kind;
    public readonly string? Reason;
    public SkyNeighbourStep(SkyNeighbourWork work, SkyNeighbourStepKind kind, string? reason = null) { Work = work; Kind = kind; Reason = reason; }
}
