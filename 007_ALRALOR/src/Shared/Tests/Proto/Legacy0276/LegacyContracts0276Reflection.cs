/*
 * Builds the protobuf file descriptor for the legacy contract messages once and exposes it for the
 * rest of the process. The static constructor decodes an embedded base64 payload into the
 * serialized descriptor bytes. It passes them to FileDescriptor.FromGeneratedCode with no imported
 * files, registering one enum and two message types along with their parsers and C# property
 * names. Descriptor returns that cached object to reflection-based code that maps wire fields to
 * properties. The two message types share most fields. Only the active-contract type carries
 * acceptance time and lifecycle state, and only the card type carries class-lock and author
 * fields.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ALRALOR.Shared.Tests.Proto.Legacy0276 {

  /// <summary>Holder for reflection information generated from Tests/Proto/Legacy0276/legacy_contracts_0276.proto</summary>
  public static partial class LegacyContracts0276Reflection {

    /// <summary>File descriptor for Tests/Proto/Legacy0276/legacy_contracts_0276.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      // C# runs the static constructor before the first access to any static member, so this
      // getter never returns an unset value. If construction throws, access fails with
      // TypeInitializationException instead.
      get { return descriptor; }
    }
    /// <summary>
    /// Assigned only by the static constructor and never reassigned afterwards.
    /// </summary>
    static pbr::FileDescriptor descriptor;

    static LegacyContracts0276Reflection() {
      // The string pieces are joined and then decoded as one base64 payload, so any edit to them
      // must keep the whole payload valid base64. Otherwise Convert.FromBase64String throws
      // FormatException during type initialization.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CjJUZXN0cy9Qcm90by9MZWdhY3kwMjc2L2xlZ2FjeV9jb250cmFjdHNfMDI3",
            "Ni5wcm90bxIadTIuc2hhcmVkLnRlc3RzLmxlZ2FjeTAyNzYivAMKGUxlZ2Fj",
            "eUFjdGl2ZUNvbnRyYWN0UHJvdG8SEwoLY29udHJhY3RfaWQYASABKA0SDAoE",
            "dHlwZRgCIAEoCRIZChFvcmlnaW5fc3RhdGlvbl9pZBgDIAEoDRIeChZkZXN0",
            "aW5hdGlvbl9zdGF0aW9uX2lkGAQgASgNEhUKDWNhcmdvX3R5cGVfaWQYBSAB",
            "KAkSEQoJc2N1X3RvdGFsGAYgASgCEg4KBnJld2FyZBgHIAEoAxIPCgdkZXBv",
            "c2l0GAggASgDEhwKFGRlYWRsaW5lX2dhbWVfdGltZV9zGAkgASgBEh8KF2Fj",
            "Y2VwdGVkX2F0X2dhbWVfdGltZV9zGAogASgBEg0KBWxldmVsGAsgASgJEhcK",
            "D2lzX2Z0dWVfc3RhcnRlchgMIAEoCBIYChBvcmlnaW5fc2VjdG9yX2lkGA0g",
            "ASgNEh0KFWRlc3RpbmF0aW9uX3NlY3Rvcl9pZBgOIAEoDRJWCg9saWZlY3lj",
            "bGVfc3RhdGUYDyABKA4yPS51Mi5zaGFyZWQudGVzdHMubGVnYWN5MDI3Ni5M",
            "ZWdhY3lDb250cmFjdExpZmVjeWNsZVN0YXRlUHJvdG8i7wIKF0xlZ2FjeUNv",
            "bnRyYWN0Q2FyZFByb3RvEhMKC2NvbnRyYWN0X2lkGAEgASgNEgwKBHR5cGUY",
            "AiABKAkSGQoRb3JpZ2luX3N0YXRpb25faWQYAyABKA0SHgoWZGVzdGluYXRp",
            "b25fc3RhdGlvbl9pZBgEIAEoDRIVCg1jYXJnb190eXBlX2lkGAUgASgJEhEK",
            "CXNjdV90b3RhbBgGIAEoAhIOCgZyZXdhcmQYByABKAMSDwoHZGVwb3NpdBgI",
            "IAEoAxIcChRkZWFkbGluZV9nYW1lX3RpbWVfcxgJIAEoARINCgVsZXZlbBgK",
            "IAEoCRIXCg9pc19jbGFzc19sb2NrZWQYCyABKAgSFwoPaXNfZnR1ZV9zdGFy",
            "dGVyGAwgASgIEhMKC2F1dGhvcl9uYW1lGA0gASgJEhgKEG9yaWdpbl9zZWN0",
            "b3JfaWQYDiABKA0SHQoVZGVzdGluYXRpb25fc2VjdG9yX2lkGA8gASgNKqwB",
            "CiFMZWdhY3lDb250cmFjdExpZmVjeWNsZVN0YXRlUHJvdG8SLAooTEVHQUNZ",
            "X0NPTlRSQUNUX0xJRkVDWUNMRV9TVEFURV9BQ0NFUFRFRBAAEi0KKUxFR0FD",
            "WV9DT05UUkFDVF9MSUZFQ1lDTEVfU1RBVEVfREVMSVZFUkVEEAESKgomTEVH",
            "QUNZX0NPTlRSQUNUX0xJRkVDWUNMRV9TVEFURV9GQUlMRUQQAkIjqgIgVTIu",
            "U2hhcmVkLlRlc3RzLlByb3RvLkxlZ2FjeTAyNzZiBnByb3RvMw=="));
      // Each property-name array must list its message's fields in the same order as the encoded
      // descriptor, because reflection pairs names with fields by position. The null arguments
      // mean no file-level extensions and, for each message, no oneofs, nested enums, extensions
      // or nested messages.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(new[] {typeof(global::ALRALOR.Shared.Tests.Proto.Legacy0276.LegacyContractLifecycleStateProto), }, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::ALRALOR.Shared.Tests.Proto.Legacy0276.LegacyActiveContractProto), global::ALRALOR.Shared.Tests.Proto.Legacy0276.LegacyActiveContractProto.Parser, new[]{ "ContractId", "Type", "OriginStationId", "DestinationStationId", "CargoTypeId", "ScuTotal", "Reward", "Deposit", "DeadlineGameTimeS", "AcceptedAtGameTimeS", "Level", "IsFtueStarter", "OriginSectorId", "DestinationSectorId", "LifecycleState" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ALRALOR.Shared.Tests.Proto.Legacy0276.LegacyContractCardProto), global::ALRALOR.Shared.Tests.Proto.Legacy0276.LegacyContractCardProto.Parser, new[]{ "ContractId", "Type", "OriginStationId", "DestinationStationId", "CargoTypeId", "ScuTotal", "Reward", "Deposit", "DeadlineGameTimeS", "Level", "IsClassLocked", "IsFtueStarter", "AuthorName", "OriginSectorId", "DestinationSectorId" }, null, null, null, null)
          }));
    }
  }
}

#endregion Designer generated code
