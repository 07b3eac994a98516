/*
 * Protobuf enum whose OriginalName attributes hold the schema names; Accepted is 0, the proto3
 * default that an unset field reads as.
 */
using Google.Protobuf.Reflection;

namespace ALRALOR.Shared.Tests.Proto.Legacy0276;

public enum LegacyContractLifecycleStateProto
{
    [OriginalName("LEGACY_CONTRACT_LIFECYCLE_STATE_ACCEPTED")]
    LegacyContractLifecycleStateAccepted = 0,
    [OriginalName("LEGACY_CONTRACT_LIFECYCLE_STATE_DELIVERED")]
    LegacyContractLifecycleStateDelivered = 1,
    [OriginalName("LEGACY_CONTRACT_LIFECYCLE_STATE_FAILED")]
    LegacyContractLifecycleStateFailed = 2
}
