/*
 * Holds one context binding as a protobuf message: two strings, a byte string, an enum, an
 * optional nested flight schedule and two unsigned 64-bit counters. Data enters through the
 * property setters, through MergeFrom with another instance, or through parsing, where Parser or
 * MergeFrom(CodedInputStream) hands control to InternalMergeFrom. Output takes the reverse path:
 * WriteTo passes the instance to the runtime, which calls InternalWriteTo, and CalculateSize must
 * predict that output byte for byte. A field that holds its zero value, an empty string or bytes,
 * or a null flight counts as unset. Such a field is skipped when writing, sizing and hashing, and
 * it never overwrites anything during a merge.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace ALRALOR.Shared.Proto {

  /// <summary>
  /// IBufferMessage lets the Protobuf runtime write and parse this type through WriteContext and
  /// ParseContext, so the stream-based WriteTo and MergeFrom only forward into InternalWriteTo and
  /// InternalMergeFrom.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class F2ContextBindingProto : pb::IMessage<F2ContextBindingProto>
      , pb::IBufferMessage {
    /// <summary>
    /// The factory builds a fresh empty instance for each parse, so parsed messages never share
    /// state.
    /// </summary>
    private static readonly pb::MessageParser<F2ContextBindingProto> _parser = new pb::MessageParser<F2ContextBindingProto>(() => new F2ContextBindingProto());
    /// <summary>
    /// Any tag the parse switch does not recognise is kept here and written back out after the
    /// known fields, so unrecognised data survives a round trip; it stays null until the first such
    /// tag is read.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<F2ContextBindingProto> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks the descriptor up by its position in the EcsReflection message type list, so that
      // position has to match where this message appears in the schema.
      get { return global::ALRALOR.Shared.Proto.EcsReflection.Descriptor.MessageTypes[87]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Starts as empty rather than null, and the setter rejects null, so Length can be read without
    /// a null check everywhere below.
    /// </summary>
    private string profileId_ = "";

    private string profileRevision_ = "";

    private pb::ByteString descriptorSha256_ = pb::ByteString.Empty;

    /// <summary>
    /// The default is F2ProfileUseUnspecified because that member has numeric value zero; a binding that
    /// never sets Use reads back as unspecified.
    /// </summary>
    private global::ALRALOR.Shared.Proto.F2ProfileUseProto use_ = global::ALRALOR.Shared.Proto.F2ProfileUseProto.F2ProfileUseUnspecified;

    /// <summary>
    /// Unlike the scalar fields, presence is tracked by null here: null means absent, and a
    /// non-null but empty schedule is still written.
    /// </summary>
    private global::ALRALOR.Shared.Proto.F2FlightScheduleProto initialFlight_;

    /// <summary>
    /// Zero cannot be told apart from unset, because zero is never written.
    /// </summary>
    private ulong intentHighWater_;

    private ulong initialBaseTick_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public F2ContextBindingProto() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public F2ContextBindingProto(F2ContextBindingProto other) : this() {
      profileId_ = other.profileId_;
      profileRevision_ = other.profileRevision_;
      descriptorSha256_ = other.descriptorSha256_;
      use_ = other.use_;
      // Strings and ByteString are immutable and can be shared, but the nested schedule is cloned
      // so that edits to the copy's InitialFlight do not reach the original.
      initialFlight_ = other.initialFlight_ != null ? other.initialFlight_.Clone() : null;
      intentHighWater_ = other.intentHighWater_;
      initialBaseTick_ = other.initialBaseTick_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public F2ContextBindingProto Clone() {
      return new F2ContextBindingProto(this);
    }

    /// <summary>Field number for the "profile_id" field.</summary>
    public const int ProfileIdFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ProfileId {
      get { return profileId_; }
      set {
        // Null throws an ArgumentNullException; an empty string is accepted and means the field is
        // unset.
        profileId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "profile_revision" field.</summary>
    public const int ProfileRevisionFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ProfileRevision {
      get { return profileRevision_; }
      set {
        profileRevision_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "descriptor_sha256" field.</summary>
    public const int DescriptorSha256FieldNumber = 3;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pb::ByteString DescriptorSha256 {
      get { return descriptorSha256_; }
      set {
        // No length check is made, so a digest of any size, including empty, is stored as given.
        descriptorSha256_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "use" field.</summary>
    public const int UseFieldNumber = 7;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ALRALOR.Shared.Proto.F2ProfileUseProto Use {
      get { return use_; }
      set {
        // No range check is made: any integer cast to the enum is stored, including values the
        // enum does not declare.
        use_ = value;
      }
    }

    /// <summary>Field number for the "initial_flight" field.</summary>
    public const int InitialFlightFieldNumber = 8;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ALRALOR.Shared.Proto.F2FlightScheduleProto InitialFlight {
      get { return initialFlight_; }
      set {
        // The instance is stored as given, not copied, so later changes through either reference
        // are shared; assigning null clears the field.
        initialFlight_ = value;
      }
    }

    /// <summary>Field number for the "intent_high_water" field.</summary>
    public const int IntentHighWaterFieldNumber = 9;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong IntentHighWater {
      get { return intentHighWater_; }
      set {
        intentHighWater_ = value;
      }
    }

    /// <summary>Field number for the "initial_base_tick" field.</summary>
    public const int InitialBaseTickFieldNumber = 10;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong InitialBaseTick {
      get { return initialBaseTick_; }
      set {
        initialBaseTick_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as F2ContextBindingProto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(F2ContextBindingProto other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Unlike hashing and writing, every field is compared here even when it is at its default
      // value; ByteString inequality compares contents.
      if (ProfileId != other.ProfileId) return false;
      if (ProfileRevision != other.ProfileRevision) return false;
      if (DescriptorSha256 != other.DescriptorSha256) return false;
      if (Use != other.Use) return false;
      // object.Equals handles null on either side and otherwise calls the schedule's own Equals.
      if (!object.Equals(InitialFlight, other.InitialFlight)) return false;
      if (IntentHighWater != other.IntentHighWater) return false;
      if (InitialBaseTick != other.InitialBaseTick) return false;
      // Unknown fields take part, so two bindings that differ only in unrecognised data are not
      // equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only non-default fields. Equal messages hold equal values, so they
      // skip the same fields and get the same hash.
      int hash = 1;
      if (ProfileId.Length != 0) hash ^= ProfileId.GetHashCode();
      if (ProfileRevision.Length != 0) hash ^= ProfileRevision.GetHashCode();
      if (DescriptorSha256.Length != 0) hash ^= DescriptorSha256.GetHashCode();
      if (Use != global::ALRALOR.Shared.Proto.F2ProfileUseProto.F2ProfileUseUnspecified) hash ^= Use.GetHashCode();
      if (initialFlight_ != null) hash ^= InitialFlight.GetHashCode();
      if (IntentHighWater != 0UL) hash ^= IntentHighWater.GetHashCode();
      if (InitialBaseTick != 0UL) hash ^= InitialBaseTick.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each raw tag is the field number times eight plus the wire type. For example, 10 is field
      // 1 with wire type 2 (length-delimited), 56 is field 7 with wire type 0 (varint), 66 is
      // field 8 with wire type 2, and 80 is field 10 with wire type 0.
      if (ProfileId.Length != 0) {
        output.WriteRawTag(10);
        output.WriteString(ProfileId);
      }
      if (ProfileRevision.Length != 0) {
        output.WriteRawTag(18);
        output.WriteString(ProfileRevision);
      }
      if (DescriptorSha256.Length != 0) {
        output.WriteRawTag(26);
        output.WriteBytes(DescriptorSha256);
      }
      if (Use != global::ALRALOR.Shared.Proto.F2ProfileUseProto.F2ProfileUseUnspecified) {
        output.WriteRawTag(56);
        // The enum goes out as its integer value in varint form.
        output.WriteEnum((int) Use);
      }
      if (initialFlight_ != null) {
        output.WriteRawTag(66);
        // WriteMessage puts the nested schedule's length before its bytes, which is why an empty
        // but non-null schedule still costs two bytes.
        output.WriteMessage(InitialFlight);
      }
      if (IntentHighWater != 0UL) {
        output.WriteRawTag(72);
        output.WriteUInt64(IntentHighWater);
      }
      if (InitialBaseTick != 0UL) {
        output.WriteRawTag(80);
        output.WriteUInt64(InitialBaseTick);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // The leading 1 counts the tag byte, since every tag here is below 128 and fits in one
      // varint byte. ComputeStringSize adds the length prefix and the UTF-8 bytes, so ProfileId
      // "abc" costs 1 + 1 + 3 = 5. Each branch must match its branch in InternalWriteTo.
      if (ProfileId.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ProfileId);
      }
      if (ProfileRevision.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ProfileRevision);
      }
      if (DescriptorSha256.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(DescriptorSha256);
      }
      if (Use != global::ALRALOR.Shared.Proto.F2ProfileUseProto.F2ProfileUseUnspecified) {
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) Use);
      }
      if (initialFlight_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(InitialFlight);
      }
      if (IntentHighWater != 0UL) {
        // UInt64 values take 1 to 10 varint bytes, so an IntentHighWater of 300 costs 1 + 2 = 3.
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(IntentHighWater);
      }
      if (InitialBaseTick != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(InitialBaseTick);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(F2ContextBindingProto other) {
      // A null source leaves this instance unchanged.
      if (other == null) {
        return;
      }
      // Only non-empty or non-zero source fields overwrite, so a merge can never reset a field
      // back to its default.
      if (other.ProfileId.Length != 0) {
        ProfileId = other.ProfileId;
      }
      if (other.ProfileRevision.Length != 0) {
        ProfileRevision = other.ProfileRevision;
      }
      if (other.DescriptorSha256.Length != 0) {
        DescriptorSha256 = other.DescriptorSha256;
      }
      if (other.Use != global::ALRALOR.Shared.Proto.F2ProfileUseProto.F2ProfileUseUnspecified) {
        Use = other.Use;
      }
      // The nested schedule is merged field by field rather than replaced, and an empty one is
      // created first when this side has none.
      if (other.initialFlight_ != null) {
        if (initialFlight_ == null) {
          InitialFlight = new global::ALRALOR.Shared.Proto.F2FlightScheduleProto();
        }
        InitialFlight.MergeFrom(other.InitialFlight);
      }
      if (other.IntentHighWater != 0UL) {
        IntentHighWater = other.IntentHighWater;
      }
      if (other.InitialBaseTick != 0UL) {
        InitialBaseTick = other.InitialBaseTick;
      }
      // Unknown fields from both sides are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // A wire type of 4 in the low three bits marks the end of a group, so parsing stops and
      // leaves the rest of the input to the caller.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // A tag that does not match exactly lands here. That includes a known field number
            // sent with another wire type: field 1 sent as a varint has tag 8, and it is kept as
            // unknown rather than read into ProfileId.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If a scalar field occurs more than once, the last occurrence wins.
            ProfileId = input.ReadString();
            break;
          }
          case 18: {
            ProfileRevision = input.ReadString();
            break;
          }
          case 26: {
            DescriptorSha256 = input.ReadBytes();
            break;
          }
          case 56: {
            // The integer read is cast without validation, so undeclared enum values are kept as
            // they are.
            Use = (global::ALRALOR.Shared.Proto.F2ProfileUseProto) input.ReadEnum();
            break;
          }
          case 66: {
            // Repeated occurrences of field 8 merge into the same schedule instance instead of
            // replacing it.
            if (initialFlight_ == null) {
              InitialFlight = new global::ALRALOR.Shared.Proto.F2FlightScheduleProto();
            }
            input.ReadMessage(InitialFlight);
            break;
          }
          case 72: {
            IntentHighWater = input.ReadUInt64();
            break;
          }
          case 80: {
            InitialBaseTick = input.ReadUInt64();
            break;
          }
        }
      }
    }

  }

}

#endregion
