using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace ALRALOR.Shared.Proto
{
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class DecorationProto : IMessage<DecorationProto>, IMessage, IEquatable<DecorationProto>, IDeepCloneable<DecorationProto>, IBufferMessage
    {
        private static readonly MessageParser<DecorationProto> _parser = new MessageParser<DecorationProto>(() => new DecorationProto());

        private UnknownFieldSet _unknownFields;

        public const int DecorationIdFieldNumber = 1;
        private int decorationId_;

        public const int PositionFieldNumber = 2;
        private Vector2Proto position_;

        public const int RotationDegFieldNumber = 3;
        private float rotationDeg_;

        public const int VisualProfileFieldNumber = 4;
        private string visualProfile_ = "";

        public const int ShipConfigRefFieldNumber = 5;
        private string shipConfigRef_ = "";

        public const int SizeMFieldNumber = 6;
        private float sizeM_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<DecorationProto> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return EcsReflection.Descriptor.MessageTypes[71]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public DecorationProto()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public DecorationProto(DecorationProto other) : this()
        {
            decorationId_ = other.decorationId_;
            position_ = other.position_ != null ? other.position_.Clone() : null;
            rotationDeg_ = other.rotationDeg_;
            visualProfile_ = other.visualProfile_;
            shipConfigRef_ = other.shipConfigRef_;
            sizeM_ = other.sizeM_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public DecorationProto Clone()
        {
            return new DecorationProto(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int DecorationId
        {
            get { return decorationId_; }
            set { decorationId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public Vector2Proto Position
        {
            get { return position_; }
            set { position_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float RotationDeg
        {
            get { return rotationDeg_; }
            set { rotationDeg_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string VisualProfile
        {
            get { return visualProfile_; }
            set { visualProfile_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string ShipConfigRef
        {
            get { return shipConfigRef_; }
            set { shipConfigRef_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float SizeM
        {
            get { return sizeM_; }
            set { sizeM_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as DecorationProto);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(DecorationProto other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (DecorationId != other.DecorationId) return false;
            if (!object.Equals(Position, other.Position)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(RotationDeg, other.RotationDeg)) return false;
            if (VisualProfile != other.VisualProfile) return false;
            if (ShipConfigRef != other.ShipConfigRef) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(SizeM, other.SizeM)) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (DecorationId != 0) hash ^= DecorationId.GetHashCode();
            if (position_ != null) hash ^= Position.GetHashCode();
            if (RotationDeg != 0f) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(RotationDeg);
            if (VisualProfile.Length != 0) hash ^= VisualProfile.GetHashCode();
            if (ShipConfigRef.Length != 0) hash ^= ShipConfigRef.GetHashCode();
            if (SizeM != 0f) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(SizeM);
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (DecorationId != 0)
            {
                output.WriteRawTag(8);
                output.WriteInt32(DecorationId);
            }
            if (position_ != null)
            {
                output.WriteRawTag(18);
                output.WriteMessage(Position);
            }
            if (RotationDeg != 0f)
            {
                output.WriteRawTag(29);
                output.WriteFloat(RotationDeg);
            }
            if (VisualProfile.Length != 0)
            {
                output.WriteRawTag(34);
                output.WriteString(VisualProfile);
            }
            if (ShipConfigRef.Length != 0)
            {
                output.WriteRawTag(42);
                output.WriteString(ShipConfigRef);
            }
            if (SizeM != 0f)
            {
                output.WriteRawTag(53);
                output.WriteFloat(SizeM);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (DecorationId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(DecorationId);
            if (position_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Position);
            if (RotationDeg != 0f) size += 1 + 4;
            if (VisualProfile.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(VisualProfile);
            if (ShipConfigRef.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(ShipConfigRef);
            if (SizeM != 0f) size += 1 + 4;
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(DecorationProto other)
        {
            if (other == null) return;
            if (other.DecorationId != 0) DecorationId = other.DecorationId;
            if (other.position_ != null)
            {
                if (position_ == null) Position = new Vector2Proto();
                Position.MergeFrom(other.Position);
            }
            if (other.RotationDeg != 0f) RotationDeg = other.RotationDeg;
            if (other.VisualProfile.Length != 0) VisualProfile = other.VisualProfile;
            if (other.ShipConfigRef.Length != 0) ShipConfigRef = other.ShipConfigRef;
            if (other.SizeM != 0f) SizeM = other.SizeM;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 8:
                        DecorationId = input.ReadInt32();
                        break;
                    case 18:
                        if (position_ == null) Position = new Vector2Proto();
                        input.ReadMessage(Position);
                        break;
                    case 29:
                        RotationDeg = input.ReadFloat();
                        break;
                    case 34:
                        VisualProfile = input.ReadString();
                        break;
                    case 42:
                        ShipConfigRef = input.ReadString();
                        break;
                    case 53:
                        SizeM = input.ReadFloat();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }

    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class JumpPointProto : IMessage<JumpPointProto>, IMessage, IEquatable<JumpPointProto>, IDeepCloneable<JumpPointProto>, IBufferMessage
    {
        private static readonly MessageParser<JumpPointProto> _parser = new MessageParser<JumpPointProto>(() => new JumpPointProto());

        private static readonly MapField<string, string>.Codec _map_signTextByLocale_codec =
            new MapField<string, string>.Codec(FieldCodec.ForString(10, ""), FieldCodec.ForString(18, ""), 58);

        private static readonly MapField<string, string>.Codec _map_destinationNameByLocale_codec =
            new MapField<string, string>.Codec(FieldCodec.ForString(10, ""), FieldCodec.ForString(18, ""), 90);

        private UnknownFieldSet _unknownFields;

        public const int JumpPointIdFieldNumber = 1;
        private int jumpPointId_;

        public const int DestinationSectorIdFieldNumber = 2;
        private int destinationSectorId_;

        public const int PositionFieldNumber = 3;
        private Vector2Proto position_;

        public const int BeaconVisibilityRangeMFieldNumber = 4;
        private float beaconVisibilityRangeM_;

        public const int ActivationRangeMFieldNumber = 5;
        private float activationRangeM_;

        public const int IsActiveFieldNumber = 6;
        private bool isActive_;

        public const int SignTextByLocaleFieldNumber = 7;
        private readonly MapField<string, string> signTextByLocale_ = new MapField<string, string>();

        public const int RotationDegFieldNumber = 8;
        private float rotationDeg_;

        public const int CaliberFieldNumber = 9;
        private int caliber_;

        public const int ConditionFieldNumber = 10;
        private int condition_;

        public const int DestinationNameByLocaleFieldNumber = 11;
        private readonly MapField<string, string> destinationNameByLocale_ = new MapField<string, string>();

        public const int DestinationJumpPointIdFieldNumber = 12;
        private int destinationJumpPointId_;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<JumpPointProto> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return EcsReflection.Descriptor.MessageTypes[72]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public JumpPointProto()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public JumpPointProto(JumpPointProto other) : this()
        {
            jumpPointId_ = other.jumpPointId_;
            destinationSectorId_ = other.destinationSectorId_;
            position_ = other.position_ != null ? other.position_.Clone() : null;
            beaconVisibilityRangeM_ = other.beaconVisibilityRangeM_;
            activationRangeM_ = other.activationRangeM_;
            isActive_ = other.isActive_;
            signTextByLocale_ = other.signTextByLocale_.Clone();
            rotationDeg_ = other.rotationDeg_;
            caliber_ = other.caliber_;
            condition_ = other.condition_;
            destinationNameByLocale_ = other.destinationNameByLocale_.Clone();
            destinationJumpPointId_ = other.destinationJumpPointId_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public JumpPointProto Clone()
        {
            return new JumpPointProto(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int JumpPointId
        {
            get { return jumpPointId_; }
            set { jumpPointId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int DestinationSectorId
        {
            get { return destinationSectorId_; }
            set { destinationSectorId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public Vector2Proto Position
        {
            get { return position_; }
            set { position_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float BeaconVisibilityRangeM
        {
            get { return beaconVisibilityRangeM_; }
            set { beaconVisibilityRangeM_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float ActivationRangeM
        {
            get { return activationRangeM_; }
            set { activationRangeM_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool IsActive
        {
            get { return isActive_; }
            set { isActive_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public MapField<string, string> SignTextByLocale
        {
            get { return signTextByLocale_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float RotationDeg
        {
            get { return rotationDeg_; }
            set { rotationDeg_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Caliber
        {
            get { return caliber_; }
            set { caliber_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int Condition
        {
            get { return condition_; }
            set { condition_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public MapField<string, string> DestinationNameByLocale
        {
            get { return destinationNameByLocale_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int DestinationJumpPointId
        {
            get { return destinationJumpPointId_; }
            set { destinationJumpPointId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as JumpPointProto);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(JumpPointProto other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (JumpPointId != other.JumpPointId) return false;
            if (DestinationSectorId != other.DestinationSectorId) return false;
            if (!object.Equals(Position, other.Position)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(BeaconVisibilityRangeM, other.BeaconVisibilityRangeM)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(ActivationRangeM, other.ActivationRangeM)) return false;
            if (IsActive != other.IsActive) return false;
            if (!SignTextByLocale.Equals(other.SignTextByLocale)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(RotationDeg, other.RotationDeg)) return false;
            if (Caliber != other.Caliber) return false;
            if (Condition != other.Condition) return false;
            if (!DestinationNameByLocale.Equals(other.DestinationNameByLocale)) return false;
            if (DestinationJumpPointId != other.DestinationJumpPointId) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (JumpPointId != 0) hash ^= JumpPointId.GetHashCode();
            if (DestinationSectorId != 0) hash ^= DestinationSectorId.GetHashCode();
            if (position_ != null) hash ^= Position.GetHashCode();
            if (BeaconVisibilityRangeM != 0f) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(BeaconVisibilityRangeM);
            if (ActivationRangeM != 0f) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(ActivationRangeM);
            if (IsActive) hash ^= IsActive.GetHashCode();
            hash ^= SignTextByLocale.GetHashCode();
            if (RotationDeg != 0f) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(RotationDeg);
            if (Caliber != 0) hash ^= Caliber.GetHashCode();
            if (Condition != 0) hash ^= Condition.GetHashCode();
            hash ^= DestinationNameByLocale.GetHashCode();
            if (DestinationJumpPointId != 0) hash ^= DestinationJumpPointId.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return JsonFormatter.ToDiagnosticString(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void WriteTo(CodedOutputStream output)
        {
            output.WriteRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (JumpPointId != 0)
            {
                output.WriteRawTag(8);
                output.WriteInt32(JumpPointId);
            }
            if (DestinationSectorId != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(DestinationSectorId);
            }
            if (position_ != null)
            {
                output.WriteRawTag(26);
                output.WriteMessage(Position);
            }
            if (BeaconVisibilityRangeM != 0f)
            {
                output.WriteRawTag(37);
                output.WriteFloat(BeaconVisibilityRangeM);
            }
            if (ActivationRangeM != 0f)
            {
                output.WriteRawTag(45);
                output.WriteFloat(ActivationRangeM);
            }
            if (IsActive)
            {
                output.WriteRawTag(48);
                output.WriteBool(IsActive);
            }
            signTextByLocale_.WriteTo(ref output, _map_signTextByLocale_codec);
            if (RotationDeg != 0f)
            {
                output.WriteRawTag(69);
                output.WriteFloat(RotationDeg);
            }
            if (Caliber != 0)
            {
                output.WriteRawTag(72);
                output.WriteInt32(Caliber);
            }
            if (Condition != 0)
            {
                output.WriteRawTag(80);
                output.WriteInt32(Condition);
            }
            destinationNameByLocale_.WriteTo(ref output, _map_destinationNameByLocale_codec);
            if (DestinationJumpPointId != 0)
            {
                output.WriteRawTag(96);
                output.WriteInt32(DestinationJumpPointId);
            }
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            int size = 0;
            if (JumpPointId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(JumpPointId);
            if (DestinationSectorId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(DestinationSectorId);
            if (position_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Position);
            if (BeaconVisibilityRangeM != 0f) size += 1 + 4;
            if (ActivationRangeM != 0f) size += 1 + 4;
            if (IsActive) size += 1 + 1;
            size += signTextByLocale_.CalculateSize(_map_signTextByLocale_codec);
            if (RotationDeg != 0f) size += 1 + 4;
            if (Caliber != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Caliber);
            if (Condition != 0) size += 1 + CodedOutputStream.ComputeInt32Size(Condition);
            size += destinationNameByLocale_.CalculateSize(_map_destinationNameByLocale_codec);
            if (DestinationJumpPointId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(DestinationJumpPointId);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(JumpPointProto other)
        {
            if (other == null) return;
            if (other.JumpPointId != 0) JumpPointId = other.JumpPointId;
            if (other.DestinationSectorId != 0) DestinationSectorId = other.DestinationSectorId;
            if (other.position_ != null)
            {
                if (position_ == null) Position = new Vector2Proto();
                Position.MergeFrom(other.Position);
            }
            if (other.BeaconVisibilityRangeM != 0f) BeaconVisibilityRangeM = other.BeaconVisibilityRangeM;
            if (other.ActivationRangeM != 0f) ActivationRangeM = other.ActivationRangeM;
            if (other.IsActive) IsActive = other.IsActive;
            signTextByLocale_.MergeFrom((IDictionary<string, string>)other.signTextByLocale_);
            if (other.RotationDeg != 0f) RotationDeg = other.RotationDeg;
            if (other.Caliber != 0) Caliber = other.Caliber;
            if (other.Condition != 0) Condition = other.Condition;
            destinationNameByLocale_.MergeFrom((IDictionary<string, string>)other.destinationNameByLocale_);
            if (other.DestinationJumpPointId != 0) DestinationJumpPointId = other.DestinationJumpPointId;
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(CodedInputStream input)
        {
            input.ReadRawMessage(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4) return;
                switch (tag)
                {
                    case 8:
                        JumpPointId = input.ReadInt32();
                        break;
                    case 16:
                        DestinationSectorId = input.ReadInt32();
                        break;
                    case 26:
                        if (position_ == null) Position = new Vector2Proto();
                        input.ReadMessage(Position);
                        break;
                    case 37:
                        BeaconVisibilityRangeM = input.ReadFloat();
                        break;
                    case 45:
                        ActivationRangeM = input.ReadFloat();
                        break;
                    case 48:
                        IsActive = input.ReadBool();
                        break;
                    case 58:
                        signTextByLocale_.AddEntriesFrom(ref input, _map_signTextByLocale_codec);
                        break;
                    case 69:
                        RotationDeg = input.ReadFloat();
                        break;
                    case 72:
                        Caliber = input.ReadInt32();
                        break;
                    case 80:
                        Condition = input.ReadInt32();
                        break;
                    case 90:
                        destinationNameByLocale_.AddEntriesFrom(ref input, _map_destinationNameByLocale_codec);
                        break;
                    case 96:
                        DestinationJumpPointId = input.ReadInt32();
                        break;
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                }
            }
        }
    }
}
