/*
 * Holds six single-precision float thresholds as a protobuf message, each named for a temperature
 * band edge or a restart level. Values arrive through the setters, through MergeFrom with another
 * instance, or through parsing, where Parser or MergeFrom(CodedInputStream) hands control to
 * InternalMergeFrom. WriteTo passes the instance to the runtime, which calls InternalWriteTo, and
 * CalculateSize must predict that output exactly. A value that compares equal to zero counts as
 * unset: it is not written, not hashed and never overwrites during a merge. Nothing here relates
 * the six values to one another.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;

namespace ALRALOR.Shared.Proto {

  /// <summary>
  /// IBufferMessage lets the runtime write and parse this type through WriteContext and
  /// ParseContext, so the stream-based methods only forward into the internal ones.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class F2DescriptorBandsProto : pb::IMessage<F2DescriptorBandsProto>
      , pb::IBufferMessage {
    /// <summary>
    /// Each parse starts from a fresh instance, so parsed messages share no state.
    /// </summary>
    private static readonly pb::MessageParser<F2DescriptorBandsProto> _parser = new pb::MessageParser<F2DescriptorBandsProto>(() => new F2DescriptorBandsProto());
    /// <summary>
    /// Holds any tag the parse switch does not recognise; it is written back after the known fields
    /// and stays null until such a tag appears.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<F2DescriptorBandsProto> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks the descriptor up by its position in the EcsReflection message type list, which has
      // to match the schema order.
      get { return global::ALRALOR.Shared.Proto.EcsReflection.Descriptor.MessageTypes[88]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// All six floats start at 0, which is read as unset throughout this type.
    /// </summary>
    private float criticalLowK_;

    private float workLowK_;

    private float workHighK_;

    private float criticalHighK_;

    private float restartColdK_;

    private float restartHotK_;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public F2DescriptorBandsProto() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public F2DescriptorBandsProto(F2DescriptorBandsProto other) : this() {
      // All six fields are floats and are copied by value; only the unknown field set needs its
      // own Clone.
      criticalLowK_ = other.criticalLowK_;
      workLowK_ = other.workLowK_;
      workHighK_ = other.workHighK_;
      criticalHighK_ = other.criticalHighK_;
      restartColdK_ = other.restartColdK_;
      restartHotK_ = other.restartHotK_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public F2DescriptorBandsProto Clone() {
      return new F2DescriptorBandsProto(this);
    }

    /// <summary>Field number for the "critical_low_k" field.</summary>
    public const int CriticalLowKFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public float CriticalLowK {
      get { return criticalLowK_; }
      set {
        // Any float is stored, including NaN and infinities, and no ordering against the other
        // bands is checked.
        criticalLowK_ = value;
      }
    }

    /// <summary>Field number for the "work_low_k" field.</summary>
    public const int WorkLowKFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public float WorkLowK {
      get { return workLowK_; }
      set {
        workLowK_ = value;
      }
    }

    /// <summary>Field number for the "work_high_k" field.</summary>
    public const int WorkHighKFieldNumber = 3;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public float WorkHighK {
      get { return workHighK_; }
      set {
        workHighK_ = value;
      }
    }

    /// <summary>Field number for the "critical_high_k" field.</summary>
    public const int CriticalHighKFieldNumber = 4;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public float CriticalHighK {
      get { return criticalHighK_; }
      set {
        criticalHighK_ = value;
      }
    }

    /// <summary>Field number for the "restart_cold_k" field.</summary>
    public const int RestartColdKFieldNumber = 5;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public float RestartColdK {
      get { return restartColdK_; }
      set {
        restartColdK_ = value;
      }
    }

    /// <summary>Field number for the "restart_hot_k" field.</summary>
    public const int RestartHotKFieldNumber = 6;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public float RestartHotK {
      get { return restartHotK_; }
      set {
        restartHotK_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as F2DescriptorBandsProto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(F2DescriptorBandsProto other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Floats are compared by bit pattern, not with ==. A NaN therefore equals a NaN with the
      // same bits, while 0.0 and -0.0 are unequal.
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(CriticalLowK, other.CriticalLowK)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(WorkLowK, other.WorkLowK)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(WorkHighK, other.WorkHighK)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(CriticalHighK, other.CriticalHighK)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(RestartColdK, other.RestartColdK)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(RestartHotK, other.RestartHotK)) return false;
      // Unknown fields take part, so bands that differ only in unrecognised data are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // The test uses ordinary float comparison, so -0.0 counts as zero and is skipped like 0.0,
      // while NaN is hashed. Two bands that are unequal because of signed zero may share a hash,
      // which the Equals and GetHashCode contract allows.
      if (CriticalLowK != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(CriticalLowK);
      if (WorkLowK != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(WorkLowK);
      if (WorkHighK != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(WorkHighK);
      if (CriticalHighK != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(CriticalHighK);
      if (RestartColdK != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(RestartColdK);
      if (RestartHotK != 0F) hash ^= pbc::ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(RestartHotK);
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
      // Negative zero also fails this test and is omitted, so it parses back as positive zero. NaN
      // passes the test and is written.
      if (CriticalLowK != 0F) {
        // Tag 13 is field 1 times eight plus wire type 5, a fixed 32-bit value; each later field
        // adds eight, giving 21, 29, 37, 45 and 53.
        output.WriteRawTag(13);
        output.WriteFloat(CriticalLowK);
      }
      if (WorkLowK != 0F) {
        output.WriteRawTag(21);
        output.WriteFloat(WorkLowK);
      }
      if (WorkHighK != 0F) {
        output.WriteRawTag(29);
        output.WriteFloat(WorkHighK);
      }
      if (CriticalHighK != 0F) {
        output.WriteRawTag(37);
        output.WriteFloat(CriticalHighK);
      }
      if (RestartColdK != 0F) {
        output.WriteRawTag(45);
        output.WriteFloat(RestartColdK);
      }
      if (RestartHotK != 0F) {
        output.WriteRawTag(53);
        output.WriteFloat(RestartHotK);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (CriticalLowK != 0F) {
        // Each set float always costs one tag byte and four fixed bytes, so a message with all six
        // set is 30 bytes plus any unknown fields.
        size += 1 + 4;
      }
      if (WorkLowK != 0F) {
        size += 1 + 4;
      }
      if (WorkHighK != 0F) {
        size += 1 + 4;
      }
      if (CriticalHighK != 0F) {
        size += 1 + 4;
      }
      if (RestartColdK != 0F) {
        size += 1 + 4;
      }
      if (RestartHotK != 0F) {
        size += 1 + 4;
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(F2DescriptorBandsProto other) {
      if (other == null) {
        return;
      }
      // A zero or negative-zero source value does not overwrite, but a NaN source does, because
      // NaN != 0F is true.
      if (other.CriticalLowK != 0F) {
        CriticalLowK = other.CriticalLowK;
      }
      if (other.WorkLowK != 0F) {
        WorkLowK = other.WorkLowK;
      }
      if (other.WorkHighK != 0F) {
        WorkHighK = other.WorkHighK;
      }
      if (other.CriticalHighK != 0F) {
        CriticalHighK = other.CriticalHighK;
      }
      if (other.RestartColdK != 0F) {
        RestartColdK = other.RestartColdK;
      }
      if (other.RestartHotK != 0F) {
        RestartHotK = other.RestartHotK;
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
      // Wire type 4 in the low three bits ends a group, so parsing stops and leaves the rest of
      // the input to the caller.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // A known field number sent with another wire type lands here. For example, field 1 as
            // a varint has tag 8, and it is kept as unknown instead of being read into
            // CriticalLowK.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 13: {
            // ReadFloat consumes four little-endian bytes, and a later occurrence of the same
            // field overwrites an earlier one.
            CriticalLowK = input.ReadFloat();
            break;
          }
          case 21: {
            WorkLowK = input.ReadFloat();
            break;
          }
          case 29: {
            WorkHighK = input.ReadFloat();
            break;
          }
          case 37: {
            CriticalHighK = input.ReadFloat();
            break;
          }
          case 45: {
            RestartColdK = input.ReadFloat();
            break;
          }
          case 53: {
            RestartHotK = input.ReadFloat();
            break;
          }
        }
      }
    }

  }

}

#endregion
