/*
 * Shared F2 vocabulary with no behaviour: enums for start attempts, durability, anchor matching,
 * hangar, electric and thermal state, panel display, restart intents and exposure, plus small
 * structs that carry pilot input and reference parameters between callers. F2ProfileUse and
 * F2TransitionKind take their numbers from the Proto enums, so values cast across directly.
 */
using System;
using System.Text.Json;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.PowerThermal.Flight;

public enum F2AttemptResult
{
    None = 0,
    Started = 1,
    Failed = 2
}

/// <summary>
/// Values start at 1, so a default-initialised field holds 0, which names no member.
/// </summary>
public enum F2DurabilityClass
{
    RepairableActive = 1,
    Vital = 2
}

public enum F2DurabilityCause
{
    None = 0,
    Wear = 1,
    Damage = 2,
    Overheat = 3,
    Frozen = 4
}

public enum F2DurabilityStatus
{
    Running = 0,
    EmergencyStopped = 1,
    Inoperable = 2
}

public enum F2AnchorMatchKind
{
    Exact = 0,
    WithinTolerance = 1,
    OutsideTolerance = 2,
    DiscreteDiffers = 3
}

public enum F2HangarAction
{
    None = 0,
    Open = 1,
    Settle = 2
}

/// <summary>
/// Unknown is 0, the value a default field holds, so a state never assigned reads as Unknown rather
/// than Idle.
/// </summary>
public enum F2ElectricState
{
    Unknown = 0,
    Idle = 1,
    Supplied = 2,
    GeneratorOnly = 3,
    PowerLimited = 4,
    NoPower = 5
}

public enum F2ThermalLatch
{
    None = 0,
    Hot = 1,
    Cold = 2
}

/// <summary>
/// Bit flags, so several readout conditions combine in one uint; for example GeneratorLatched|Quiet
/// is 1 + 4 = 5, tested with a mask or HasFlag.
/// </summary>
[Flags]
public enum F2ReadoutFlags : uint
{
    None = 0,
    GeneratorLatched = 1 << 0,
    HangarOpen = 1 << 1,
    Quiet = 1 << 2,
    ColdProtection = 1 << 3,
    MilitaryHotOverride = 1 << 4
}

public enum F2PanelAction
{
    None = 0,
    RestartCooldown = 1,
    RestartReady = 2,
    Starting = 3,
    StartingCountdown = 4,
    FailedToStart = 5,
    RetryWait = 6,
    RunningFeedback = 7,
    CoolDown = 8,
    WarmUp = 9,
    RequiresRepair = 10
}

public enum F2PanelDiagnostic
{
    None = 0,
    Failure = 1,
    Inoperable = 2
}

public enum F2PanelColor
{
    Green = 0,
    Red = 1
}

/// <summary>
/// Qualification and Runtime copy the wire numbers 1 and 2, so casting from F2ProfileUseProto works
/// for them; Persistence = 3 has no wire counterpart, and the wire's Unspecified 0 has no member
/// here.
/// </summary>
public enum F2ProfileUse
{
    Qualification = (int)F2ProfileUseProto.F2ProfileUseQualification,
    Runtime = (int)F2ProfileUseProto.F2ProfileUseRuntime,
    Persistence = 3
}

public enum F2RestartIntentResult
{
    Queued = 1,
    Duplicate = 2,
    AlreadyArmed = 3,
    NotRestartable = 4,
    StaleContext = 5
}

public enum F2NotRestartableReason
{
    None = 0,
    Running = 1,
    Inoperable = 2,
    Vital = 3,
    UnknownModule = 4,
    StaleDescriptor = 5
}

public enum F2ExposureBasis
{
    EquivalentFullLoad = 1,
    ActiveWorkTime = 2
}

public struct F2EffortBranch
{
    public bool LateralTerminal;
    public bool YawTerminal;
}

public struct F2PilotInput
{
    public ShipControl Raw;
    public bool FlightAssistEnabled;
    public bool ControlLost;
}

/// <summary>
/// F1-equivalent nominal pair for the non-dipole UI reference. This is not a new
/// effort runtime and deliberately does not carry the wire's extra yaw masses.
/// Durability profiles must not drive the preview (no parallel QJ1 tiers).
/// </summary>
public struct F2FlightTtx
{
    public ShipParams Nominal;
    public FlightAssistParams Assist;
    public float BaseMassKg;
    public float LengthM;
    public float WidthM;
}

public static class F2HudPresentationPolicy
{
    /// <summary>≥0.5 s of continued valid Stage return; the bound is in ticks for replay.</summary>
    public const double StageReturnDwellSeconds = 0.5;
    /// <summary>
    /// The tick bound equals the seconds bound only at 30 ticks per second (15 / 0.5), so a
    /// different tick rate means changing both together.
    /// </summary>
    public const uint StageReturnDwellTicks = 15;
}

/// <summary>
/// Each member is pinned to its Proto number (1 to 17), so casts in either direction keep their
/// meaning; the wire's Unspecified 0 has no member, so a zero value cast here is unnamed.
/// </summary>
public enum F2TransitionKind
{
    LimitStarted = (int)F2TransitionKindProto.F2TransitionKindLimitStarted,
    LimitChanged = (int)F2TransitionKindProto.F2TransitionKindLimitChanged,
    LimitCleared = (int)F2TransitionKindProto.F2TransitionKindLimitCleared,
    ProtectionStarted = (int)F2TransitionKindProto.F2TransitionKindProtectionStarted,
    ProtectionCleared = (int)F2TransitionKindProto.F2TransitionKindProtectionCleared,
    ModuleStopped = (int)F2TransitionKindProto.F2TransitionKindModuleStopped,
    ModuleStarted = (int)F2TransitionKindProto.F2TransitionKindModuleStarted,
    RestartResult = (int)F2TransitionKindProto.F2TransitionKindRestartResult,
    FuelEmpty = (int)F2TransitionKindProto.F2TransitionKindFuelEmpty,
    ChargeEmpty = (int)F2TransitionKindProto.F2TransitionKindChargeEmpty,
    OutputChanged = (int)F2TransitionKindProto.F2TransitionKindOutputChanged,
    NearHeatLimit = (int)F2TransitionKindProto.F2TransitionKindNearHeatLimit,
    NearColdLimit = (int)F2TransitionKindProto.F2TransitionKindNearColdLimit,
    IntegrityLow = (int)F2TransitionKindProto.F2TransitionKindIntegrityLow,
    IntegrityCritical = (int)F2TransitionKindProto.F2TransitionKindIntegrityCritical,
    IntegrityZero = (int)F2TransitionKindProto.F2TransitionKindIntegrityZero,
    FirstNegative = (int)F2TransitionKindProto.F2TransitionKindFirstNegative
}
