/*
 * Enum for the use of an F2 profile, in the protobuf schema namespace, with OriginalName carrying
 * each wire name and Unspecified as the zero default.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ALRALOR.Shared.Proto {

  #region Enums
  public enum F2ProfileUseProto {
    [pbr::OriginalName("F2_PROFILE_USE_UNSPECIFIED")] F2ProfileUseUnspecified = 0,
    [pbr::OriginalName("F2_PROFILE_USE_QUALIFICATION")] F2ProfileUseQualification = 1,
    [pbr::OriginalName("F2_PROFILE_USE_RUNTIME")] F2ProfileUseRuntime = 2,
  }

  #endregion

}

#endregion Designer generated code
