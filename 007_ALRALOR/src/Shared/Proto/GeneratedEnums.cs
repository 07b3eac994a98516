/*
 * Declares Proto enums whose OriginalName attributes give Google.Protobuf the schema names it uses
 * for JSON, while each C# member carries the wire number. Most lists open with an Unspecified
 * zero; the contract and fleet-state enums instead give 0 a real meaning, so an unset proto3 field
 * reads as that value. Several hand-written enums cast from or share these numbers, so renumbering
 * here changes their meaning too.
 */
using Google.Protobuf.Reflection;

namespace ALRALOR.Shared.Proto;

/// <summary>
/// Expired is 0, the proto3 default, so a message that never sets the reason decodes as Expired;
/// the Personal ContractConfiscationReason uses the same implicit 0 and 1.
/// </summary>
public enum ContractConfiscationReasonProto
{
    [OriginalName("CONTRACT_CONFISCATION_REASON_EXPIRED")] ContractConfiscationReasonExpired = 0,
    [OriginalName("CONTRACT_CONFISCATION_REASON_ABANDONED")] ContractConfiscationReasonAbandoned = 1,
}

/// <summary>
/// Accepted sits at 0, so an unset state decodes as Accepted; values 0 to 2 line up with
/// ContractLifecycleState's implicit order.
/// </summary>
public enum ContractLifecycleStateProto
{
    [OriginalName("CONTRACT_LIFECYCLE_STATE_ACCEPTED")] ContractLifecycleStateAccepted = 0,
    [OriginalName("CONTRACT_LIFECYCLE_STATE_DELIVERED")] ContractLifecycleStateDelivered = 1,
    [OriginalName("CONTRACT_LIFECYCLE_STATE_FAILED")] ContractLifecycleStateFailed = 2,
}

/// <summary>
/// F2ProfileUse casts from members 1 and 2 here; its Persistence = 3 falls outside this list.
/// </summary>
public enum F2ProfileUseProto
{
    [OriginalName("F2_PROFILE_USE_UNSPECIFIED")] F2ProfileUseUnspecified = 0,
    [OriginalName("F2_PROFILE_USE_QUALIFICATION")] F2ProfileUseQualification = 1,
    [OriginalName("F2_PROFILE_USE_RUNTIME")] F2ProfileUseRuntime = 2,
}

/// <summary>
/// F2TransitionKind pins each of its members to these numbers 1 to 17, so adding a kind means
/// changing both lists together.
/// </summary>
public enum F2TransitionKindProto
{
    [OriginalName("F2_TRANSITION_KIND_UNSPECIFIED")] F2TransitionKindUnspecified = 0,
    [OriginalName("F2_TRANSITION_KIND_LIMIT_STARTED")] F2TransitionKindLimitStarted = 1,
    [OriginalName("F2_TRANSITION_KIND_LIMIT_CHANGED")] F2TransitionKindLimitChanged = 2,
    [OriginalName("F2_TRANSITION_KIND_LIMIT_CLEARED")] F2TransitionKindLimitCleared = 3,
    [OriginalName("F2_TRANSITION_KIND_PROTECTION_STARTED")] F2TransitionKindProtectionStarted = 4,
    [OriginalName("F2_TRANSITION_KIND_PROTECTION_CLEARED")] F2TransitionKindProtectionCleared = 5,
    [OriginalName("F2_TRANSITION_KIND_MODULE_STOPPED")] F2TransitionKindModuleStopped = 6,
    [OriginalName("F2_TRANSITION_KIND_MODULE_STARTED")] F2TransitionKindModuleStarted = 7,
    [OriginalName("F2_TRANSITION_KIND_RESTART_RESULT")] F2TransitionKindRestartResult = 8,
    [OriginalName("F2_TRANSITION_KIND_FUEL_EMPTY")] F2TransitionKindFuelEmpty = 9,
    [OriginalName("F2_TRANSITION_KIND_CHARGE_EMPTY")] F2TransitionKindChargeEmpty = 10,
    [OriginalName("F2_TRANSITION_KIND_OUTPUT_CHANGED")] F2TransitionKindOutputChanged = 11,
    [OriginalName("F2_TRANSITION_KIND_NEAR_HEAT_LIMIT")] F2TransitionKindNearHeatLimit = 12,
    [OriginalName("F2_TRANSITION_KIND_NEAR_COLD_LIMIT")] F2TransitionKindNearColdLimit = 13,
    [OriginalName("F2_TRANSITION_KIND_INTEGRITY_LOW")] F2TransitionKindIntegrityLow = 14,
    [OriginalName("F2_TRANSITION_KIND_INTEGRITY_CRITICAL")] F2TransitionKindIntegrityCritical = 15,
    [OriginalName("F2_TRANSITION_KIND_INTEGRITY_ZERO")] F2TransitionKindIntegrityZero = 16,
    [OriginalName("F2_TRANSITION_KIND_FIRST_NEGATIVE")] F2TransitionKindFirstNegative = 17,
}

/// <summary>
/// No Unspecified entry: Ok is 0, so an unset fleet state decodes as Ok.
/// </summary>
public enum FleetShipF2StateProto
{
    [OriginalName("FLEET_SHIP_F2_STATE_OK")] FleetShipF2StateOk = 0,
    [OriginalName("FLEET_SHIP_F2_STATE_LIMITED")] FleetShipF2StateLimited = 1,
    [OriginalName("FLEET_SHIP_F2_STATE_NEEDS_REPAIR")] FleetShipF2StateNeedsRepair = 2,
    [OriginalName("FLEET_SHIP_F2_STATE_NO_PROPULSION")] FleetShipF2StateNoPropulsion = 3,
}

/// <summary>
/// Numbers differ from WorldObjectKind (Gate 0, Platform 1, Station 2, Other 3): here Station is 2
/// and Platform 3, so converting between them needs a name-by-name mapping, not a cast.
/// </summary>
public enum RestorationObjectKindProto
{
    [OriginalName("RESTORATION_OBJECT_KIND_UNSPECIFIED")] RestorationObjectKindUnspecified = 0,
    [OriginalName("RESTORATION_OBJECT_KIND_GATE")] RestorationObjectKindGate = 1,
    [OriginalName("RESTORATION_OBJECT_KIND_STATION")] RestorationObjectKindStation = 2,
    [OriginalName("RESTORATION_OBJECT_KIND_PLATFORM")] RestorationObjectKindPlatform = 3,
    [OriginalName("RESTORATION_OBJECT_KIND_OTHER")] RestorationObjectKindOther = 4,
}

public enum RestorationProjectStateProto
{
    [OriginalName("RESTORATION_PROJECT_STATE_UNSPECIFIED")] RestorationProjectStateUnspecified = 0,
    [OriginalName("RESTORATION_PROJECT_STATE_AVAILABLE")] RestorationProjectStateAvailable = 1,
    [OriginalName("RESTORATION_PROJECT_STATE_BLOCKED")] RestorationProjectStateBlocked = 2,
    [OriginalName("RESTORATION_PROJECT_STATE_READY")] RestorationProjectStateReady = 3,
    [OriginalName("RESTORATION_PROJECT_STATE_COMPLETED")] RestorationProjectStateCompleted = 4,
}

/// <summary>
/// Fuel, Charge and Repair carry 1 to 3, the same numbers as F2ServiceKind, with Unspecified 0
/// outside that enum.
/// </summary>
public enum ShipServiceKindProto
{
    [OriginalName("SHIP_SERVICE_KIND_UNSPECIFIED")] ShipServiceKindUnspecified = 0,
    [OriginalName("SHIP_SERVICE_KIND_FUEL")] ShipServiceKindFuel = 1,
    [OriginalName("SHIP_SERVICE_KIND_CHARGE")] ShipServiceKindCharge = 2,
    [OriginalName("SHIP_SERVICE_KIND_REPAIR")] ShipServiceKindRepair = 3,
}

/// <summary>
/// Unspecified 0 is the value of an unset status field.
/// </summary>
public enum ShipServiceStatusProto
{
    [OriginalName("SHIP_SERVICE_STATUS_UNSPECIFIED")] ShipServiceStatusUnspecified = 0,
    [OriginalName("SHIP_SERVICE_STATUS_APPLIED")] ShipServiceStatusApplied = 1,
    [OriginalName("SHIP_SERVICE_STATUS_DUPLICATE")] ShipServiceStatusDuplicate = 2,
    [OriginalName("SHIP_SERVICE_STATUS_REFUSED")] ShipServiceStatusRefused = 3,
}

/// <summary>
/// OriginalName values here are short names such as DOCK_READY and WELCOME_APPROACH rather than one
/// shared enum-name prefix, so JSON carries these exact strings.
/// </summary>
public enum StationProximityEventType
{
    [OriginalName("STATION_PROXIMITY_EVENT_UNSPECIFIED")] StationProximityEventUnspecified = 0,
    [OriginalName("WELCOME_APPROACH")] WelcomeApproach = 1,
    [OriginalName("COMMUNICATION_APPROACH")] CommunicationApproach = 2,
    [OriginalName("DOCK_READY")] DockReady = 3,
    [OriginalName("DOCK_NOT_READY")] DockNotReady = 4,
    [OriginalName("STATION_LEAVE")] StationLeave = 5,
    [OriginalName("STATION_PROXIMITY_STATE_SNAPSHOT")] StationProximityStateSnapshot = 6,
}

/// <summary>
/// None = 1 is distinct from Unspecified 0; members 1 to 3 share numbers with
/// PersonalNavigationKind.
/// </summary>
public enum TargetKindProto
{
    [OriginalName("TARGET_KIND_UNSPECIFIED")] TargetKindUnspecified = 0,
    [OriginalName("TARGET_KIND_NONE")] TargetKindNone = 1,
    [OriginalName("TARGET_KIND_PROJECT")] TargetKindProject = 2,
    [OriginalName("TARGET_KIND_CONTRACT")] TargetKindContract = 3,
}
