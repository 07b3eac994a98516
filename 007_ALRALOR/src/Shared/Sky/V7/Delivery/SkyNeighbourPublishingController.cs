/*
 * Defines the neighbour-work types: a set of platforms that can be combined, the kinds of step
 * that work can report, and an executor contract whose calls take a frame id and a millisecond
 * budget.
 */
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Sky.V7.Delivery;

/// <summary>
/// Each member is its own bit, so platforms combine with bitwise OR; for example, Mac plus WebGl is
/// 5.
/// </summary>
[Flags]
public enum SkyNeighbourPlatforms
{
    None = 0,
    Mac = 1,
    Windows = 2,
    WebGl = 4
}

public enum SkyNeighbourStepKind
{
    AwaitingBudget,
    AwaitingProgram,
    ColdProgramReady,
    WarmProgramReady,
    EngineOpened,
    AwaitingGpu,
    GpuConfirmed,
    Ready,
    Refused
}

public interface ISkyNeighbourExecutor
{
    int CellCapacity { get; }
    bool ResourcesLost { get; }
    void BeginFrame(int frameId, double budgetMs);
    SkyNeighbourStep Step(SkyNeighbourWork work, int frameId, double budgetMs);
    bool Retire(SkyNeighbourWork work);
}
