/*
 * Enums for a contract's lifecycle and the reason it was confiscated, in the protobuf schema
 * namespace. Each member carries its protobuf enum name through OriginalName, and its numeric
 * value is the one sent on the wire.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ALRALOR.Shared.Proto {

  #region Enums
  /// <summary>
  /// The zero member, Expired, is the value a default or unset field reads as.
  /// </summary>
  public enum ContractConfiscationReasonProto {
    [pbr::OriginalName("CONTRACT_CONFISCATION_REASON_EXPIRED")] ContractConfiscationReasonExpired = 0,
    [pbr::OriginalName("CONTRACT_CONFISCATION_REASON_ABANDONED")] ContractConfiscationReasonAbandoned = 1,
  }

  /// <summary>
  /// ContractsScreenViewModel reads these states to decide whether deliver, abandon or close is
  /// offered.
  /// </summary>
  public enum ContractLifecycleStateProto {
    [pbr::OriginalName("CONTRACT_LIFECYCLE_STATE_ACCEPTED")] ContractLifecycleStateAccepted = 0,
    [pbr::OriginalName("CONTRACT_LIFECYCLE_STATE_DELIVERED")] ContractLifecycleStateDelivered = 1,
    [pbr::OriginalName("CONTRACT_LIFECYCLE_STATE_FAILED")] ContractLifecycleStateFailed = 2,
  }

  #endregion

}

#endregion Designer generated code
