/*
 * Defines two protobuf message classes for the Google.Protobuf runtime. ContextConfigProto groups
 * four optional sub-messages and one byte payload. FieldCheckpointProto carries a sector id, a
 * byte string, a tick counter and a list of FieldObservationProto entries. In both classes the
 * properties hold the state, InternalWriteTo and CalculateSize turn it into wire bytes in
 * field-number order, and InternalMergeFrom reads tags back into the same fields, keeping
 * unrecognised tags in _unknownFields so they are written out again. Clone, Equals, GetHashCode,
 * MergeFrom and the write and size methods all walk the same field set, so a field added to one of
 * them must be added to all of them.
 */
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;

namespace ALRALOR.Shared.Proto {
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class ContextConfigProto : pb::IMessage<ContextConfigProto>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser whose factory creates an empty instance, into which the parser then merges the
    /// input bytes.
    /// </summary>
    private static readonly pb::MessageParser<ContextConfigProto> _parser = new pb::MessageParser<ContextConfigProto>(() => new ContextConfigProto());
    /// <summary>
    /// Stays null until an unrecognised tag is read or merged in, which is why every method below
    /// tests it for null before use.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pb::MessageParser<ContextConfigProto> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up this message by position 29 in the EcsReflection message list, so the order of
      // messages there has to match this index.
      get { return global::ALRALOR.Shared.Proto.EcsReflection.Descriptor.MessageTypes[29]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public ContextConfigProto() {
      // If no other part of this partial class implements OnConstruction, the C# language drops
      // this call entirely.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public ContextConfigProto(ContextConfigProto other) : this() {
      // Each non-null sub-message is copied with its own Clone, so the new instance and the other
      // instance do not share those objects; a null stays null, meaning unset.
      controlContext_ = other.controlContext_ != null ? other.controlContext_.Clone() : null;
      sectorConfig_ = other.sectorConfig_ != null ? other.sectorConfig_.Clone() : null;
      locationConfig_ = other.locationConfig_ != null ? other.locationConfig_.Clone() : null;
      clockBinding_ = other.clockBinding_ != null ? other.clockBinding_.Clone() : null;
      // ByteString is immutable, so sharing the same instance between both messages is enough.
      environmentPayload_ = other.environmentPayload_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public ContextConfigProto Clone() {
      return new ContextConfigProto(this);
    }

    /// <summary>Field number for the "control_context" field.</summary>
    public const int ControlContextFieldNumber = 1;
    private global::ALRALOR.Shared.Proto.ControlContextProto controlContext_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::ALRALOR.Shared.Proto.ControlContextProto ControlContext {
      get { return controlContext_; }
      set {
        // Null is accepted and means unset: a null sub-message is skipped by InternalWriteTo,
        // CalculateSize, GetHashCode and MergeFrom.
        controlContext_ = value;
      }
    }

    /// <summary>Field number for the "sector_config" field.</summary>
    public const int SectorConfigFieldNumber = 2;
    private global::ALRALOR.Shared.Proto.SectorConfigProto sectorConfig_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::ALRALOR.Shared.Proto.SectorConfigProto SectorConfig {
      get { return sectorConfig_; }
      set {
        sectorConfig_ = value;
      }
    }

    /// <summary>Field number for the "location_config" field.</summary>
    public const int LocationConfigFieldNumber = 3;
    private global::ALRALOR.Shared.Proto.LocationConfigProto locationConfig_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::ALRALOR.Shared.Proto.LocationConfigProto LocationConfig {
      get { return locationConfig_; }
      set {
        locationConfig_ = value;
      }
    }

    /// <summary>Field number for the "clock_binding" field.</summary>
    public const int ClockBindingFieldNumber = 4;
    private global::ALRALOR.Shared.Proto.SimulationClockBindingProto clockBinding_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public global::ALRALOR.Shared.Proto.SimulationClockBindingProto ClockBinding {
      get { return clockBinding_; }
      set {
        clockBinding_ = value;
      }
    }

    /// <summary>Field number for the "environment_payload" field.</summary>
    public const int EnvironmentPayloadFieldNumber = 5;
    /// <summary>
    /// Starts as Empty rather than null, so the Length checks in the write, size, hash and merge
    /// methods never meet a null.
    /// </summary>
    private pb::ByteString environmentPayload_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pb::ByteString EnvironmentPayload {
      get { return environmentPayload_; }
      set {
        // CheckNotNull throws ArgumentNullException on null, so assigning ByteString.Empty is the
        // way to clear the payload.
        environmentPayload_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ContextConfigProto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(ContextConfigProto other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two nulls as equal and one null as unequal; otherwise it calls the
      // sub-message's own Equals.
      if (!object.Equals(ControlContext, other.ControlContext)) return false;
      if (!object.Equals(SectorConfig, other.SectorConfig)) return false;
      if (!object.Equals(LocationConfig, other.LocationConfig)) return false;
      if (!object.Equals(ClockBinding, other.ClockBinding)) return false;
      // The ByteString operator compares contents byte by byte, not references.
      if (EnvironmentPayload != other.EnvironmentPayload) return false;
      // Unknown fields count too, so two messages with the same known fields but different
      // unrecognised data are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in only the fields that are set, so an unset field and an empty one
      // hash alike, matching how Equals treats them.
      int hash = 1;
      if (controlContext_ != null) hash ^= ControlContext.GetHashCode();
      if (sectorConfig_ != null) hash ^= SectorConfig.GetHashCode();
      if (locationConfig_ != null) hash ^= LocationConfig.GetHashCode();
      if (clockBinding_ != null) hash ^= ClockBinding.GetHashCode();
      if (EnvironmentPayload.Length != 0) hash ^= EnvironmentPayload.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override string ToString() {
      // The JSON diagnostic form is also what the DebuggerDisplay attribute on the class shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage calls back into InternalWriteTo below, which does the actual encoding.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag is the field number shifted left three bits, ORed with wire type 2 for
      // length-delimited data: field 1 gives 8|2 = 10 and field 5 gives 40|2 = 42. Fields are
      // written in ascending number, and unset ones are omitted.
      if (controlContext_ != null) {
        output.WriteRawTag(10);
        // WriteMessage writes the sub-message's length prefix and then its body.
        output.WriteMessage(ControlContext);
      }
      if (sectorConfig_ != null) {
        output.WriteRawTag(18);
        output.WriteMessage(SectorConfig);
      }
      if (locationConfig_ != null) {
        output.WriteRawTag(26);
        output.WriteMessage(LocationConfig);
      }
      if (clockBinding_ != null) {
        output.WriteRawTag(34);
        output.WriteMessage(ClockBinding);
      }
      // An empty payload is not written, so after a round trip it reads back as Empty and cannot
      // be told apart from one that was never set.
      if (EnvironmentPayload.Length != 0) {
        output.WriteRawTag(42);
        output.WriteBytes(EnvironmentPayload);
      }
      if (_unknownFields != null) {
        // Unrecognised fields kept from parsing are appended after the known ones.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      // Must add up exactly the bytes that InternalWriteTo emits, because this size is used as the
      // length prefix when the message is embedded in another.
      int size = 0;
      if (controlContext_ != null) {
        // The 1 is the tag byte, since every tag here is below 128 and fits in one varint byte.
        // ComputeMessageSize counts the length prefix plus the body, so a 5-byte sub-message costs
        // 1 + 1 + 5 = 7 bytes.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ControlContext);
      }
      if (sectorConfig_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SectorConfig);
      }
      if (locationConfig_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(LocationConfig);
      }
      if (clockBinding_ != null) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ClockBinding);
      }
      if (EnvironmentPayload.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(EnvironmentPayload);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(ContextConfigProto other) {
      // Merging from null does nothing.
      if (other == null) {
        return;
      }
      // Sub-messages are merged recursively, and a fresh instance is created only when this side
      // is unset, so sub-fields already set here survive unless other sets them.
      if (other.controlContext_ != null) {
        if (controlContext_ == null) {
          ControlContext = new global::ALRALOR.Shared.Proto.ControlContextProto();
        }
        ControlContext.MergeFrom(other.ControlContext);
      }
      if (other.sectorConfig_ != null) {
        if (sectorConfig_ == null) {
          SectorConfig = new global::ALRALOR.Shared.Proto.SectorConfigProto();
        }
        SectorConfig.MergeFrom(other.SectorConfig);
      }
      if (other.locationConfig_ != null) {
        if (locationConfig_ == null) {
          LocationConfig = new global::ALRALOR.Shared.Proto.LocationConfigProto();
        }
        LocationConfig.MergeFrom(other.LocationConfig);
      }
      if (other.clockBinding_ != null) {
        if (clockBinding_ == null) {
          ClockBinding = new global::ALRALOR.Shared.Proto.SimulationClockBindingProto();
        }
        ClockBinding.MergeFrom(other.ClockBinding);
      }
      // The payload is replaced only when other's is non-empty, so a merge cannot clear it: a
      // 3-byte payload here merged with an empty one stays 3 bytes.
      if (other.EnvironmentPayload.Length != 0) {
        EnvironmentPayload = other.EnvironmentPayload;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage drives InternalMergeFrom, which merges into the current state rather than
      // resetting it first.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or at the length limit of an enclosing message,
      // which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
      // The low three bits of a tag are the wire type, and 4 marks the end of a group.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            // A tag with no case is stored with its value in _unknownFields, so InternalWriteTo
            // re-emits it.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // A repeated occurrence of the same tag merges into the existing instance instead of
            // replacing it, the same rule MergeFrom(other) applies.
            if (controlContext_ == null) {
              ControlContext = new global::ALRALOR.Shared.Proto.ControlContextProto();
            }
            input.ReadMessage(ControlContext);
            break;
          }
          case 18: {
            if (sectorConfig_ == null) {
              SectorConfig = new global::ALRALOR.Shared.Proto.SectorConfigProto();
            }
            input.ReadMessage(SectorConfig);
            break;
          }
          case 26: {
            if (locationConfig_ == null) {
              LocationConfig = new global::ALRALOR.Shared.Proto.LocationConfigProto();
            }
            input.ReadMessage(LocationConfig);
            break;
          }
          case 34: {
            if (clockBinding_ == null) {
              ClockBinding = new global::ALRALOR.Shared.Proto.SimulationClockBindingProto();
            }
            input.ReadMessage(ClockBinding);
            break;
          }
          case 42: {
            // For the bytes field the last occurrence read wins.
            EnvironmentPayload = input.ReadBytes();
            break;
          }
        }
      }
    }

  }

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class FieldCheckpointProto : pb::IMessage<FieldCheckpointProto>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser for FieldCheckpointProto, built the same way as the one in ContextConfigProto.
    /// </summary>
    private static readonly pb::MessageParser<FieldCheckpointProto> _parser = new pb::MessageParser<FieldCheckpointProto>(() => new FieldCheckpointProto());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pb::MessageParser<FieldCheckpointProto> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Position 30 in the EcsReflection message list, directly after ContextConfigProto's 29.
      get { return global::ALRALOR.Shared.Proto.EcsReflection.Descriptor.MessageTypes[30]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public FieldCheckpointProto() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public FieldCheckpointProto(FieldCheckpointProto other) : this() {
      // The int, the ByteString and the ulong can be copied directly; the ByteString is immutable.
      sectorId_ = other.sectorId_;
      environmentSha256_ = other.environmentSha256_;
      sampleTick_ = other.sampleTick_;
      // The list is cloned, so adding or removing entries on the copy does not change other's
      // list.
      fields_ = other.fields_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public FieldCheckpointProto Clone() {
      return new FieldCheckpointProto(this);
    }

    /// <summary>Field number for the "sector_id" field.</summary>
    public const int SectorIdFieldNumber = 1;
    private int sectorId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int SectorId {
      get { return sectorId_; }
      set {
        sectorId_ = value;
      }
    }

    /// <summary>Field number for the "environment_sha256" field.</summary>
    public const int EnvironmentSha256FieldNumber = 2;
    private pb::ByteString environmentSha256_ = pb::ByteString.Empty;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pb::ByteString EnvironmentSha256 {
      get { return environmentSha256_; }
      set {
        // Null throws ArgumentNullException; use ByteString.Empty to clear.
        environmentSha256_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "sample_tick" field.</summary>
    public const int SampleTickFieldNumber = 3;
    /// <summary>
    /// Written as an unsigned varint, so small tick values take fewer bytes.
    /// </summary>
    private ulong sampleTick_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public ulong SampleTick {
      get { return sampleTick_; }
      set {
        sampleTick_ = value;
      }
    }

    /// <summary>Field number for the "fields" field.</summary>
    public const int FieldsFieldNumber = 4;
    /// <summary>
    /// Tag 34 is field 4 shifted left three bits, ORed with wire type 2. Each element is written
    /// with its own tag and length prefix, and the element Parser builds instances when reading.
    /// </summary>
    private static readonly pb::FieldCodec<global::ALRALOR.Shared.Proto.FieldObservationProto> _repeated_fields_codec
        = pb::FieldCodec.ForMessage(34, global::ALRALOR.Shared.Proto.FieldObservationProto.Parser);
    /// <summary>
    /// Readonly with a getter only: callers change the contents but cannot swap the list, so Clone
    /// and MergeFrom always work on this one instance.
    /// </summary>
    private readonly pbc::RepeatedField<global::ALRALOR.Shared.Proto.FieldObservationProto> fields_ = new pbc::RepeatedField<global::ALRALOR.Shared.Proto.FieldObservationProto>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public pbc::RepeatedField<global::ALRALOR.Shared.Proto.FieldObservationProto> Fields {
      get { return fields_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as FieldCheckpointProto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public bool Equals(FieldCheckpointProto other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (SectorId != other.SectorId) return false;
      // Compares the hash bytes by content.
      if (EnvironmentSha256 != other.EnvironmentSha256) return false;
      if (SampleTick != other.SampleTick) return false;
      // RepeatedField equality compares the count and then each element in order.
      if(!fields_.Equals(other.fields_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Zero values are skipped, matching InternalWriteTo, which treats 0 and empty as unset.
      if (SectorId != 0) hash ^= SectorId.GetHashCode();
      if (EnvironmentSha256.Length != 0) hash ^= EnvironmentSha256.GetHashCode();
      if (SampleTick != 0UL) hash ^= SampleTick.GetHashCode();
      // The list's hash is always included, even when the list is empty.
      hash ^= fields_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 is field 1 with wire type 0 (varint), 18 is field 2 length-delimited, and 24 is
      // field 3 varint. A SectorId of 0 is not written at all.
      if (SectorId != 0) {
        output.WriteRawTag(8);
        // A negative int32 is encoded as a 10-byte varint.
        output.WriteInt32(SectorId);
      }
      if (EnvironmentSha256.Length != 0) {
        output.WriteRawTag(18);
        output.WriteBytes(EnvironmentSha256);
      }
      if (SampleTick != 0UL) {
        output.WriteRawTag(24);
        output.WriteUInt64(SampleTick);
      }
      // Writes every element with tag 34; an empty list writes nothing.
      fields_.WriteTo(ref output, _repeated_fields_codec);
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (SectorId != 0) {
        // For example, a SectorId of 300 needs a 2-byte varint, giving 1 + 2 = 3 bytes; a negative
        // id gives 1 + 10 = 11.
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(SectorId);
      }
      if (EnvironmentSha256.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeBytesSize(EnvironmentSha256);
      }
      if (SampleTick != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(SampleTick);
      }
      // Counts the tag, length prefix and body of every element.
      size += fields_.CalculateSize(_repeated_fields_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(FieldCheckpointProto other) {
      if (other == null) {
        return;
      }
      // Zero in other cannot overwrite a value here: a SectorId of 7 merged with 0 stays 7.
      if (other.SectorId != 0) {
        SectorId = other.SectorId;
      }
      if (other.EnvironmentSha256.Length != 0) {
        EnvironmentSha256 = other.EnvironmentSha256;
      }
      if (other.SampleTick != 0UL) {
        SampleTick = other.SampleTick;
      }
      // Other's entries are appended after the existing ones without removing duplicates, so
      // merging the same message twice doubles its entries.
      fields_.Add(other.fields_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // For scalar fields the last occurrence read wins.
            SectorId = input.ReadInt32();
            break;
          }
          case 18: {
            EnvironmentSha256 = input.ReadBytes();
            break;
          }
          case 24: {
            SampleTick = input.ReadUInt64();
            break;
          }
          case 34: {
            // AddEntriesFrom appends, so entries spread over several occurrences of tag 34
            // accumulate, and parsing into a non-empty instance adds them after the existing
            // items.
            fields_.AddEntriesFrom(ref input, _repeated_fields_codec);
            break;
          }
        }
      }
    }

  }
}
