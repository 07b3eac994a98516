/*
 * Contracts through which sky build code drives a GPU backend. The core interface allocates cells
 * in a format, opens engines by string key and polls their status. It also starts jobs on a cell,
 * which later calls address by an integer handle, and tallies resources per kind. Optional
 * interfaces add entry-program gating, entry bursts, fence retirement, resident-cell replacement
 * and failure reasons. SkyBuildRecord holds one build's outcome and timings.
 */
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Shared.Sky.V7.Runtime;

/// <summary>
/// These four byte-backed enums default to their first member: Rgba16F, Current, Compiling and
/// Pending.
/// </summary>
public enum SkyCellFormat : byte { Rgba16F, R11G11B10F }
public enum SkyCellRole : byte { Current, Destination }
public enum SkyEngineStatus : byte { Compiling, Ready, Failed }
public enum SkyInitialPreparationState : byte { Pending, Ready, Failed }
/// <summary>
/// Failed is pinned at -1, so Pending is 0 and is the default, and Completed is 1.
/// </summary>
public enum SkyEntryFenceState { Failed = -1, Pending, Completed }
public enum SkyResourceKind
{
    /// <summary>
    /// Values count up from 0, so CapturedProgram is 15, and inserting a member shifts every later
    /// value.
    /// </summary>
    Cell = 0,
    PrewarmTarget,
    Engine,
    Program,
    Job,
    JobTarget,
    // The client's GPU backends (ALRALOR.Game.SkyV7) tally these kinds of their own.
    RenderTexture,
    RenderTarget,
    ColdTarget,
    TemporaryTarget,
    Small,
    Material,
    Texture,
    EngineAllocation,
    PreparedProgram,
    CapturedProgram
}
public enum SkyJobState : byte { Running, Ready, Cancelled, Failed }
public enum SkyBuildOutcome : byte { Ready, Failed, StartFailed, Cancelled, Reused }

public interface ISkyBuildFailureDiagnostics
{
    string? JobFailureReason(int job);
    string? EngineFailureReason(string engineKey);
}

public interface ISkyEntryProgramBackend
{
    bool RestrictProgramWork { get; }
    string? ProgramKey(SkyV7EngineParams parameters);
    bool CanOpenEngineInFlight(SkyV7EngineParams parameters);
    void SetProgramEntryPhase(bool warming, bool stopped);
}

public interface ISkyInitialEntryBurstBackend
{
    bool RestrictProgramWorkToInitialEntry { get; }
    bool InitialEntryBurstEnabled { get; }
    void BeginInitialEntryFrame(int frameId);
    bool CanOpenEngineInFlight(SkyV7EngineParams parameters);
}

public interface ISkyNeighbourEntryBurstBackend
{
    /// <summary>
    /// The type name is fully qualified because this file imports no Delivery namespace.
    /// </summary>
    bool BeginCoveredEntryBurst(int frameId,
        ALRALOR.Shared.Sky.V7.Delivery.SkyNeighbourWork work);
    void EndCoveredEntryBurst(int frameId);
}

public interface ISkyEntryWorkRetirement
{
    SkyEntryFenceState EntryFence { get; }
}

public interface ISkyResidentBuildBackend
{
    int ResidentCellCapacity { get; }
    bool CanReplaceCell(int cell);
}

public interface ISkyBuildBackend
{
    void BeginFrame(int frameId, double gpuBudgetMs);
    bool Supported { get; }
    bool ContextLost { get; }
    bool AllocateCells(int size, SkyCellFormat format);
    bool RestoreAfterContextLoss();
    void ReleaseCells();
    void OpenEngine(string engineKey, string lookKey, SkyV7EngineParams engineParams);
    SkyEngineStatus EngineStatus(string engineKey);
    void WarmEngine(string engineKey, int size, int tile);
    void TouchCell(string engineKey, int cell);
    int PrewarmStep(string engineKey, int cell);
    void CloseEngine(string engineKey);
    /// <summary>
    /// The returned int is the handle taken by StepJob, JobProgress, CancelJob, FinishJob,
    /// ConfirmedPackets and JobFailureReason.
    /// </summary>
    int StartJob(string engineKey, int cell, int generation, double budgetMs,
        double splitAt);
    SkyJobState StepJob(int job);
    double JobProgress(int job);
    void CancelJob(int job);
    void FinishJob(int job);
    void GenerateMips(int cell);
    SkyResourceTally Tally(SkyResourceKind kind);
}

public interface ISkyNeighbourBackend : ISkyBuildBackend, ISkyEntryProgramBackend
{
    int ConfirmedPackets(int job);
    bool NeighbourWorkRetired { get; }
    bool NeighbourResourcesLost { get; }
}

/// <summary>
/// This is a mutable struct, so a copy read out of a collection must be assigned back after its
/// fields change.
/// </summary>
public struct SkyBuildRecord
{
    public int Cell, Sector, Generation;
    public SkyBuildOutcome Outcome;
    public bool FirstOfEngine;
    public double CellWaitSec, EngineWaitSec, BuildSec;
}
