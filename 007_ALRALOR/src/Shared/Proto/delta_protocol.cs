/*
 * Defines two Protocol Buffers messages for world sync. WorldDeltaSnapshotProto carries a base
 * tick, a current tick, a timestamp, lists of entity and asteroid changes, removed and new entity
 * ids, and full records for new entities and asteroids. ClientAckProto carries the last tick a
 * client received. In both classes, parsing goes through Parser or MergeFrom(CodedInputStream)
 * into InternalMergeFrom, and writing goes through WriteTo into InternalWriteTo. Zero-valued ticks
 * are never written, so zero and unset look the same. Unrecognized tags are kept in _unknownFields
 * and written back out, so they survive a parse-and-write round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ALRALOR.Shared.Proto {

  /// <summary>
  /// Полный delta-снапшот мира (спецификация §10).
  /// Клиент: восстановление из baseline + this.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class WorldDeltaSnapshotProto : pb::IMessage<WorldDeltaSnapshotProto>
      , pb::IBufferMessage
   {
    /// <summary>
    /// The factory makes an empty message; the shared Parser fills each fresh instance by merging
    /// input into it, so parsing starts from all-default fields.
    /// </summary>
    private static readonly pb::MessageParser<WorldDeltaSnapshotProto> _parser = new pb::MessageParser<WorldDeltaSnapshotProto>(() => new WorldDeltaSnapshotProto());
    /// <summary>
    /// Stays null until an unknown tag is read or merged in; hashing, sizing and writing check for
    /// null before using it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<WorldDeltaSnapshotProto> Parser { get { return _parser; } }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Picks entry 16 (zero-based) of the message types registered in EcsReflection.Descriptor;
      // reflection users such as the JSON formatter in ToString rely on this entry describing this
      // class.
      get { return global::ALRALOR.Shared.Proto.EcsReflection.Descriptor.MessageTypes[16]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WorldDeltaSnapshotProto() {
      // Calls the partial hook; if no other part of the class gives it a body, the language drops
      // the call entirely.
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WorldDeltaSnapshotProto(WorldDeltaSnapshotProto other) : this() {
      // Scalars are copied by value. Each list is cloned so the copy gets its own list, and adding
      // to or removing from the copy leaves the source's lists unchanged. Unknown fields are
      // cloned as well.
      baseTick_ = other.baseTick_;
      currentTick_ = other.currentTick_;
      timestampMs_ = other.timestampMs_;
      entityDeltas_ = other.entityDeltas_.Clone();
      asteroidDeltas_ = other.asteroidDeltas_.Clone();
      removedEntityIds_ = other.removedEntityIds_.Clone();
      newEntityIds_ = other.newEntityIds_.Clone();
      newEntities_ = other.newEntities_.Clone();
      newAsteroids_ = other.newAsteroids_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WorldDeltaSnapshotProto Clone() {
      // Delegates to the copy constructor, so a clone keeps unknown fields too.
      return new WorldDeltaSnapshotProto(this);
    }

    /// <summary>Field number for the "base_tick" field.</summary>
    public const int BaseTickFieldNumber = 1;
    /// <summary>
    /// Tick of the baseline that this delta applies to. It is field 1 as a varint, so its tag is (1
    /// &lt;&lt; 3) | 0 = 8.
    /// </summary>
    private ulong baseTick_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong BaseTick {
      get { return baseTick_; }
      set {
        baseTick_ = value;
      }
    }

    /// <summary>Field number for the "current_tick" field.</summary>
    public const int CurrentTickFieldNumber = 2;
    /// <summary>
    /// Tick this delta brings the client to. It is field 2 as a varint, so its tag is (2 &lt;&lt;
    /// 3) | 0 = 16.
    /// </summary>
    private ulong currentTick_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong CurrentTick {
      get { return currentTick_; }
      set {
        currentTick_ = value;
      }
    }

    /// <summary>Field number for the "timestamp_ms" field.</summary>
    public const int TimestampMsFieldNumber = 3;
    /// <summary>
    /// Field 3 as a varint, so its tag is (3 &lt;&lt; 3) | 0 = 24; the value is a plain ulong with
    /// no unit conversion here.
    /// </summary>
    private ulong timestampMs_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong TimestampMs {
      get { return timestampMs_; }
      set {
        timestampMs_ = value;
      }
    }

    /// <summary>Field number for the "entity_deltas" field.</summary>
    public const int EntityDeltasFieldNumber = 4;
    /// <summary>
    /// Tag 34 is (4 &lt;&lt; 3) | 2, length-delimited: each delta is written as its own tagged,
    /// length-prefixed record, one per list element.
    /// </summary>
    private static readonly pb::FieldCodec<global::ALRALOR.Shared.Proto.EntityDeltaProto> _repeated_entityDeltas_codec
        = pb::FieldCodec.ForMessage(34, global::ALRALOR.Shared.Proto.EntityDeltaProto.Parser);
    /// <summary>
    /// The list is readonly and the property has only a getter, so it is never null and callers
    /// change it in place.
    /// </summary>
    private readonly pbc::RepeatedField<global::ALRALOR.Shared.Proto.EntityDeltaProto> entityDeltas_ = new pbc::RepeatedField<global::ALRALOR.Shared.Proto.EntityDeltaProto>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::ALRALOR.Shared.Proto.EntityDeltaProto> EntityDeltas {
      get { return entityDeltas_; }
    }

    /// <summary>Field number for the "asteroid_deltas" field.</summary>
    public const int AsteroidDeltasFieldNumber = 5;
    /// <summary>
    /// Tag 42 is (5 &lt;&lt; 3) | 2, which writes one length-prefixed record per asteroid delta.
    /// </summary>
    private static readonly pb::FieldCodec<global::ALRALOR.Shared.Proto.AsteroidDeltaProto> _repeated_asteroidDeltas_codec
        = pb::FieldCodec.ForMessage(42, global::ALRALOR.Shared.Proto.AsteroidDeltaProto.Parser);
    private readonly pbc::RepeatedField<global::ALRALOR.Shared.Proto.AsteroidDeltaProto> asteroidDeltas_ = new pbc::RepeatedField<global::ALRALOR.Shared.Proto.AsteroidDeltaProto>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::ALRALOR.Shared.Proto.AsteroidDeltaProto> AsteroidDeltas {
      get { return asteroidDeltas_; }
    }

    /// <summary>Field number for the "removed_entity_ids" field.</summary>
    public const int RemovedEntityIdsFieldNumber = 6;
    /// <summary>
    /// Tag 50 is (6 &lt;&lt; 3) | 2, the packed form: all ids are written as varints inside a
    /// single length-prefixed record. The parser also accepts tag 48, the one-id-per-tag form.
    /// </summary>
    private static readonly pb::FieldCodec<uint> _repeated_removedEntityIds_codec
        = pb::FieldCodec.ForUInt32(50);
    private readonly pbc::RepeatedField<uint> removedEntityIds_ = new pbc::RepeatedField<uint>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<uint> RemovedEntityIds {
      get { return removedEntityIds_; }
    }

    /// <summary>Field number for the "new_entity_ids" field.</summary>
    public const int NewEntityIdsFieldNumber = 7;
    /// <summary>
    /// Tag 58 is (7 &lt;&lt; 3) | 2, packed like the removed ids; tag 56 is the unpacked form,
    /// which the parser also accepts.
    /// </summary>
    private static readonly pb::FieldCodec<uint> _repeated_newEntityIds_codec
        = pb::FieldCodec.ForUInt32(58);
    private readonly pbc::RepeatedField<uint> newEntityIds_ = new pbc::RepeatedField<uint>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<uint> NewEntityIds {
      get { return newEntityIds_; }
    }

    /// <summary>Field number for the "new_entities" field.</summary>
    public const int NewEntitiesFieldNumber = 8;
    /// <summary>
    /// Tag 66 is (8 &lt;&lt; 3) | 2; each new entity travels as a full snapshot record rather than
    /// a delta.
    /// </summary>
    private static readonly pb::FieldCodec<global::ALRALOR.Shared.Proto.EntitySnapshotProto> _repeated_newEntities_codec
        = pb::FieldCodec.ForMessage(66, global::ALRALOR.Shared.Proto.EntitySnapshotProto.Parser);
    private readonly pbc::RepeatedField<global::ALRALOR.Shared.Proto.EntitySnapshotProto> newEntities_ = new pbc::RepeatedField<global::ALRALOR.Shared.Proto.EntitySnapshotProto>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::ALRALOR.Shared.Proto.EntitySnapshotProto> NewEntities {
      get { return newEntities_; }
    }

    /// <summary>Field number for the "new_asteroids" field.</summary>
    public const int NewAsteroidsFieldNumber = 9;
    /// <summary>
    /// Tag 74 is (9 &lt;&lt; 3) | 2; each new asteroid travels as a full record.
    /// </summary>
    private static readonly pb::FieldCodec<global::ALRALOR.Shared.Proto.AsteroidProto> _repeated_newAsteroids_codec
        = pb::FieldCodec.ForMessage(74, global::ALRALOR.Shared.Proto.AsteroidProto.Parser);
    private readonly pbc::RepeatedField<global::ALRALOR.Shared.Proto.AsteroidProto> newAsteroids_ = new pbc::RepeatedField<global::ALRALOR.Shared.Proto.AsteroidProto>();
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public pbc::RepeatedField<global::ALRALOR.Shared.Proto.AsteroidProto> NewAsteroids {
      get { return newAsteroids_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The "as" cast turns any other type into null, which the typed overload answers with false.
      return Equals(other as WorldDeltaSnapshotProto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(WorldDeltaSnapshotProto other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Lists compare element by element in order. The same ids listed in a different order make
      // the messages unequal.
      if (BaseTick != other.BaseTick) return false;
      if (CurrentTick != other.CurrentTick) return false;
      if (TimestampMs != other.TimestampMs) return false;
      if(!entityDeltas_.Equals(other.entityDeltas_)) return false;
      if(!asteroidDeltas_.Equals(other.asteroidDeltas_)) return false;
      if(!removedEntityIds_.Equals(other.removedEntityIds_)) return false;
      if(!newEntityIds_.Equals(other.newEntityIds_)) return false;
      if(!newEntities_.Equals(other.newEntities_)) return false;
      if(!newAsteroids_.Equals(other.newAsteroids_)) return false;
      // Unknown fields count too: two messages with equal known fields but different extra tags
      // are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // XOR starts from 1. Equal values in two fields cancel out: BaseTick 5 and CurrentTick 5
      // leave the hash at 1, as if both were zero. This is allowed because equal hashes need not
      // mean equal messages.
      int hash = 1;
      if (BaseTick != 0UL) hash ^= BaseTick.GetHashCode();
      if (CurrentTick != 0UL) hash ^= CurrentTick.GetHashCode();
      if (TimestampMs != 0UL) hash ^= TimestampMs.GetHashCode();
      hash ^= entityDeltas_.GetHashCode();
      hash ^= asteroidDeltas_.GetHashCode();
      hash ^= removedEntityIds_.GetHashCode();
      hash ^= newEntityIds_.GetHashCode();
      hash ^= newEntities_.GetHashCode();
      hash ^= newAsteroids_.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Returns JSON text built through the descriptor; DebuggerDisplay on the class shows this
      // same string.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage reaches InternalWriteTo through IBufferMessage, so all encoding logic
      // lives there.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Zero ticks are skipped. A nonzero BaseTick writes byte 8, then the value as a varint.
      if (BaseTick != 0UL) {
        output.WriteRawTag(8);
        output.WriteUInt64(BaseTick);
      }
      if (CurrentTick != 0UL) {
        output.WriteRawTag(16);
        output.WriteUInt64(CurrentTick);
      }
      if (TimestampMs != 0UL) {
        output.WriteRawTag(24);
        output.WriteUInt64(TimestampMs);
      }
      // Fields go out in field-number order; an empty list writes nothing at all.
      entityDeltas_.WriteTo(ref output, _repeated_entityDeltas_codec);
      asteroidDeltas_.WriteTo(ref output, _repeated_asteroidDeltas_codec);
      removedEntityIds_.WriteTo(ref output, _repeated_removedEntityIds_codec);
      newEntityIds_.WriteTo(ref output, _repeated_newEntityIds_codec);
      newEntities_.WriteTo(ref output, _repeated_newEntities_codec);
      newAsteroids_.WriteTo(ref output, _repeated_newAsteroids_codec);
      // Unknown fields are written last, after all known fields, so they round-trip unchanged.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Must count exactly the bytes InternalWriteTo emits. Each scalar adds 1 tag byte plus its
      // varint: BaseTick 300 gives 1 + 2 = 3 bytes.
      int size = 0;
      if (BaseTick != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(BaseTick);
      }
      if (CurrentTick != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(CurrentTick);
      }
      if (TimestampMs != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(TimestampMs);
      }
      size += entityDeltas_.CalculateSize(_repeated_entityDeltas_codec);
      size += asteroidDeltas_.CalculateSize(_repeated_asteroidDeltas_codec);
      size += removedEntityIds_.CalculateSize(_repeated_removedEntityIds_codec);
      size += newEntityIds_.CalculateSize(_repeated_newEntityIds_codec);
      size += newEntities_.CalculateSize(_repeated_newEntities_codec);
      size += newAsteroids_.CalculateSize(_repeated_newAsteroids_codec);
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(WorldDeltaSnapshotProto other) {
      // A null source leaves this message unchanged instead of throwing.
      if (other == null) {
        return;
      }
      // Only nonzero ticks overwrite, so a zero in the source cannot clear a value: if
      // this.BaseTick is 10 and other.BaseTick is 0, the result stays 10.
      if (other.BaseTick != 0UL) {
        BaseTick = other.BaseTick;
      }
      if (other.CurrentTick != 0UL) {
        CurrentTick = other.CurrentTick;
      }
      if (other.TimestampMs != 0UL) {
        TimestampMs = other.TimestampMs;
      }
      // Lists are appended, not replaced. Merging 3 removed ids with 2 more gives 5, and one
      // entity in both sources yields two delta entries.
      entityDeltas_.Add(other.entityDeltas_);
      asteroidDeltas_.Add(other.asteroidDeltas_);
      removedEntityIds_.Add(other.removedEntityIds_);
      newEntityIds_.Add(other.newEntityIds_);
      newEntities_.Add(other.newEntities_);
      newAsteroids_.Add(other.newAsteroids_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Reads into the existing content rather than resetting it, so scalars are overwritten and
      // lists grow.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input or of the current length limit, which ends the
      // loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 closes a group; returning here lets an enclosing group parse resume at the
        // right spot.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Unrecognized tags are stored rather than dropped, so they are written back out
            // later.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // When a tag repeats, the last value read wins.
            BaseTick = input.ReadUInt64();
            break;
          }
          case 16: {
            CurrentTick = input.ReadUInt64();
            break;
          }
          case 24: {
            TimestampMs = input.ReadUInt64();
            break;
          }
          case 34: {
            entityDeltas_.AddEntriesFrom(ref input, _repeated_entityDeltas_codec);
            break;
          }
          case 42: {
            asteroidDeltas_.AddEntriesFrom(ref input, _repeated_asteroidDeltas_codec);
            break;
          }
          // Both wire forms of the removed-id list feed the same list, so senders may pack or not.
          case 50:
          case 48: {
            removedEntityIds_.AddEntriesFrom(ref input, _repeated_removedEntityIds_codec);
            break;
          }
          case 58:
          case 56: {
            newEntityIds_.AddEntriesFrom(ref input, _repeated_newEntityIds_codec);
            break;
          }
          case 66: {
            newEntities_.AddEntriesFrom(ref input, _repeated_newEntities_codec);
            break;
          }
          case 74: {
            newAsteroids_.AddEntriesFrom(ref input, _repeated_newAsteroids_codec);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// client_ack — клиент подтверждает последний полученный snapshot.tick
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class ClientAckProto : pb::IMessage<ClientAckProto>
      , pb::IBufferMessage
   {
    /// <summary>
    /// Builds an empty ack for each parse, so LastReceivedTick starts at 0.
    /// </summary>
    private static readonly pb::MessageParser<ClientAckProto> _parser = new pb::MessageParser<ClientAckProto>(() => new ClientAckProto());
    /// <summary>
    /// Null until an unknown tag arrives; writing, sizing and hashing skip it while it is null.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ClientAckProto> Parser { get { return _parser; } }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Entry 17 (zero-based) of the same descriptor table is taken as this message's schema.
      get { return global::ALRALOR.Shared.Proto.EcsReflection.Descriptor.MessageTypes[17]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ClientAckProto() {
      OnConstruction();
    }

    partial void OnConstruction();

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ClientAckProto(ClientAckProto other) : this() {
      // The tick is copied by value and unknown fields are cloned, so the copy shares no mutable
      // state with the source.
      lastReceivedTick_ = other.lastReceivedTick_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ClientAckProto Clone() {
      return new ClientAckProto(this);
    }

    /// <summary>Field number for the "last_received_tick" field.</summary>
    public const int LastReceivedTickFieldNumber = 1;
    /// <summary>
    /// Highest snapshot tick the client confirms. It is field 1 as a varint, so its tag is 8; a
    /// value of 0 is never written.
    /// </summary>
    private ulong lastReceivedTick_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ulong LastReceivedTick {
      get { return lastReceivedTick_; }
      set {
        lastReceivedTick_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ClientAckProto);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ClientAckProto other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Equal ticks still fail if the unknown fields differ.
      if (LastReceivedTick != other.LastReceivedTick) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // A zero tick contributes nothing, so an ack of 0 hashes the same as an empty ack.
      if (LastReceivedTick != 0UL) hash ^= LastReceivedTick.GetHashCode();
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
      // With tick 0 only unknown fields, if any, are written; an empty ack encodes to zero bytes.
      if (LastReceivedTick != 0UL) {
        output.WriteRawTag(8);
        output.WriteUInt64(LastReceivedTick);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Mirrors InternalWriteTo: tick 127 costs 1 + 1 = 2 bytes, and tick 128 costs 1 + 2 = 3.
      if (LastReceivedTick != 0UL) {
        size += 1 + pb::CodedOutputStream.ComputeUInt64Size(LastReceivedTick);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ClientAckProto other) {
      if (other == null) {
        return;
      }
      // A zero in the source keeps the current tick; only a nonzero tick replaces it.
      if (other.LastReceivedTick != 0UL) {
        LastReceivedTick = other.LastReceivedTick;
      }
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute, global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Loops until ReadTag returns 0; an end-group tag stops the loop early.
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
            // A repeated tag 8 overwrites the earlier value, so the last tick in the stream wins.
            LastReceivedTick = input.ReadUInt64();
            break;
          }
        }
      }
    }
  }
}

#endregion
