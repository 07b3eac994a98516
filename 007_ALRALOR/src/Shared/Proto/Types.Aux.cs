using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Text.Json;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Google.Protobuf.Reflection;

namespace ALRALOR.Shared.Proto;


[DebuggerDisplay("{ToString(),nq}")]
public sealed class ControlContextProto : IMessage<ControlContextProto>, IMessage, IEquatable<ControlContextProto>, IDeepCloneable<ControlContextProto>, IBufferMessage
{
    private static readonly MessageParser<ControlContextProto> _parser = new MessageParser<ControlContextProto>(() => new ControlContextProto());
    private UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<ControlContextProto> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor
    {
        get { return EcsReflection.Descriptor.MessageTypes[78]; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor
    {
        get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ControlContextProto()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ControlContextProto(ControlContextProto other) : this()
    {
        sessionGeneration_ = other.sessionGeneration_;
        version_ = other.version_;
        shipInstanceId_ = other.shipInstanceId_;
        entityId_ = other.entityId_;
        sectorId_ = other.sectorId_;
        hullId_ = other.hullId_;
        presetId_ = other.presetId_;
        presetRevision_ = other.presetRevision_;
        shipTtx_ = other.shipTtx_ != null ? other.shipTtx_.Clone() : null;
        clientId_ = other.clientId_;
        cPrimeMps_ = other.cPrimeMps_;
        f2_ = other.f2_ != null ? other.f2_.Clone() : null;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ControlContextProto Clone()
    {
        return new ControlContextProto(this);
    }

    public const int SessionGenerationFieldNumber = 1;
    private string sessionGeneration_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string SessionGeneration
    {
        get { return sessionGeneration_; }
        set { sessionGeneration_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int VersionFieldNumber = 2;
    private ulong version_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ulong Version
    {
        get { return version_; }
        set { version_ = value; }
    }

    public const int ShipInstanceIdFieldNumber = 3;
    private string shipInstanceId_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string ShipInstanceId
    {
        get { return shipInstanceId_; }
        set { shipInstanceId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int EntityIdFieldNumber = 4;
    private uint entityId_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public uint EntityId
    {
        get { return entityId_; }
        set { entityId_ = value; }
    }

    public const int SectorIdFieldNumber = 5;
    private int sectorId_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int SectorId
    {
        get { return sectorId_; }
        set { sectorId_ = value; }
    }

    public const int HullIdFieldNumber = 6;
    private string hullId_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string HullId
    {
        get { return hullId_; }
        set { hullId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int PresetIdFieldNumber = 7;
    private string presetId_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string PresetId
    {
        get { return presetId_; }
        set { presetId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int PresetRevisionFieldNumber = 8;
    private int presetRevision_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int PresetRevision
    {
        get { return presetRevision_; }
        set { presetRevision_ = value; }
    }

    public const int ShipTtxFieldNumber = 9;
    private ShipTtxProto shipTtx_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ShipTtxProto ShipTtx
    {
        get { return shipTtx_; }
        set { shipTtx_ = value; }
    }

    public const int ClientIdFieldNumber = 10;
    private uint clientId_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public uint ClientId
    {
        get { return clientId_; }
        set { clientId_ = value; }
    }

    public const int CPrimeMpsFieldNumber = 11;
    private float cPrimeMps_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public float CPrimeMps
    {
        get { return cPrimeMps_; }
        set { cPrimeMps_ = value; }
    }

    public const int F2FieldNumber = 12;
    private F2ContextBindingProto f2_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public F2ContextBindingProto F2
    {
        get { return f2_; }
        set { f2_ = value; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as ControlContextProto);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(ControlContextProto other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (SessionGeneration != other.SessionGeneration) return false;
        if (Version != other.Version) return false;
        if (ShipInstanceId != other.ShipInstanceId) return false;
        if (EntityId != other.EntityId) return false;
        if (SectorId != other.SectorId) return false;
        if (HullId != other.HullId) return false;
        if (PresetId != other.PresetId) return false;
        if (PresetRevision != other.PresetRevision) return false;
        if (!object.Equals(ShipTtx, other.ShipTtx)) return false;
        if (ClientId != other.ClientId) return false;
        if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(CPrimeMps, other.CPrimeMps)) return false;
        if (!object.Equals(F2, other.F2)) return false;
        return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (SessionGeneration.Length != 0) hash ^= SessionGeneration.GetHashCode();
        if (Version != 0UL) hash ^= Version.GetHashCode();
        if (ShipInstanceId.Length != 0) hash ^= ShipInstanceId.GetHashCode();
        if (EntityId != 0) hash ^= EntityId.GetHashCode();
        if (SectorId != 0) hash ^= SectorId.GetHashCode();
        if (HullId.Length != 0) hash ^= HullId.GetHashCode();
        if (PresetId.Length != 0) hash ^= PresetId.GetHashCode();
        if (PresetRevision != 0) hash ^= PresetRevision.GetHashCode();
        if (shipTtx_ != null) hash ^= ShipTtx.GetHashCode();
        if (ClientId != 0) hash ^= ClientId.GetHashCode();
        if (CPrimeMps != 0F) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(CPrimeMps);
        if (f2_ != null) hash ^= F2.GetHashCode();
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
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
        if (SessionGeneration.Length != 0)
        {
            output.WriteRawTag(10);
            output.WriteString(SessionGeneration);
        }
        if (Version != 0UL)
        {
            output.WriteRawTag(16);
            output.WriteUInt64(Version);
        }
        if (ShipInstanceId.Length != 0)
        {
            output.WriteRawTag(26);
            output.WriteString(ShipInstanceId);
        }
        if (EntityId != 0)
        {
            output.WriteRawTag(32);
            output.WriteUInt32(EntityId);
        }
        if (SectorId != 0)
        {
            output.WriteRawTag(40);
            output.WriteInt32(SectorId);
        }
        if (HullId.Length != 0)
        {
            output.WriteRawTag(50);
            output.WriteString(HullId);
        }
        if (PresetId.Length != 0)
        {
            output.WriteRawTag(58);
            output.WriteString(PresetId);
        }
        if (PresetRevision != 0)
        {
            output.WriteRawTag(64);
            output.WriteInt32(PresetRevision);
        }
        if (shipTtx_ != null)
        {
            output.WriteRawTag(74);
            output.WriteMessage(ShipTtx);
        }
        if (ClientId != 0)
        {
            output.WriteRawTag(80);
            output.WriteUInt32(ClientId);
        }
        if (CPrimeMps != 0F)
        {
            output.WriteRawTag(93);
            output.WriteFloat(CPrimeMps);
        }
        if (f2_ != null)
        {
            output.WriteRawTag(98);
            output.WriteMessage(F2);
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
        if (SessionGeneration.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(SessionGeneration);
        }
        if (Version != 0UL)
        {
            size += 1 + CodedOutputStream.ComputeUInt64Size(Version);
        }
        if (ShipInstanceId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ShipInstanceId);
        }
        if (EntityId != 0)
        {
            size += 1 + CodedOutputStream.ComputeUInt32Size(EntityId);
        }
        if (SectorId != 0)
        {
            size += 1 + CodedOutputStream.ComputeInt32Size(SectorId);
        }
        if (HullId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(HullId);
        }
        if (PresetId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(PresetId);
        }
        if (PresetRevision != 0)
        {
            size += 1 + CodedOutputStream.ComputeInt32Size(PresetRevision);
        }
        if (shipTtx_ != null)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(ShipTtx);
        }
        if (ClientId != 0)
        {
            size += 1 + CodedOutputStream.ComputeUInt32Size(ClientId);
        }
        if (CPrimeMps != 0F)
        {
            size += 1 + 4;
        }
        if (f2_ != null)
        {
            size += 1 + CodedOutputStream.ComputeMessageSize(F2);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(ControlContextProto other)
    {
        if (other == null)
        {
            return;
        }
        if (other.SessionGeneration.Length != 0)
        {
            SessionGeneration = other.SessionGeneration;
        }
        if (other.Version != 0UL)
        {
            Version = other.Version;
        }
        if (other.ShipInstanceId.Length != 0)
        {
            ShipInstanceId = other.ShipInstanceId;
        }
        if (other.EntityId != 0)
        {
            EntityId = other.EntityId;
        }
        if (other.SectorId != 0)
        {
            SectorId = other.SectorId;
        }
        if (other.HullId.Length != 0)
        {
            HullId = other.HullId;
        }
        if (other.PresetId.Length != 0)
        {
            PresetId = other.PresetId;
        }
        if (other.PresetRevision != 0)
        {
            PresetRevision = other.PresetRevision;
        }
        if (other.shipTtx_ != null)
        {
            if (shipTtx_ == null)
            {
                ShipTtx = new ShipTtxProto();
            }
            ShipTtx.MergeFrom(other.ShipTtx);
        }
        if (other.ClientId != 0)
        {
            ClientId = other.ClientId;
        }
        if (other.CPrimeMps != 0F)
        {
            CPrimeMps = other.CPrimeMps;
        }
        if (other.f2_ != null)
        {
            if (f2_ == null)
            {
                F2 = new F2ContextBindingProto();
            }
            F2.MergeFrom(other.F2);
        }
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
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 10:
                    SessionGeneration = input.ReadString();
                    break;
                case 16:
                    Version = input.ReadUInt64();
                    break;
                case 26:
                    ShipInstanceId = input.ReadString();
                    break;
                case 32:
                    EntityId = input.ReadUInt32();
                    break;
                case 40:
                    SectorId = input.ReadInt32();
                    break;
                case 50:
                    HullId = input.ReadString();
                    break;
                case 58:
                    PresetId = input.ReadString();
                    break;
                case 64:
                    PresetRevision = input.ReadInt32();
                    break;
                case 74:
                    if (shipTtx_ == null)
                    {
                        ShipTtx = new ShipTtxProto();
                    }
                    input.ReadMessage(ShipTtx);
                    break;
                case 80:
                    ClientId = input.ReadUInt32();
                    break;
                case 93:
                    CPrimeMps = input.ReadFloat();
                    break;
                case 98:
                    if (f2_ == null)
                    {
                        F2 = new F2ContextBindingProto();
                    }
                    input.ReadMessage(F2);
                    break;
            }
        }
    }
}

[DebuggerDisplay("{ToString(),nq}")]
public sealed class FleetSkyPrepareRequestProto : IMessage<FleetSkyPrepareRequestProto>, IMessage, IEquatable<FleetSkyPrepareRequestProto>, IDeepCloneable<FleetSkyPrepareRequestProto>, IBufferMessage
{
    private static readonly MessageParser<FleetSkyPrepareRequestProto> _parser = new MessageParser<FleetSkyPrepareRequestProto>(() => new FleetSkyPrepareRequestProto());
    private UnknownFieldSet _unknownFields;

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageParser<FleetSkyPrepareRequestProto> Parser { get { return _parser; } }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public static MessageDescriptor Descriptor
    {
        get { return EcsReflection.Descriptor.MessageTypes[79]; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    MessageDescriptor IMessage.Descriptor
    {
        get { return Descriptor; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FleetSkyPrepareRequestProto()
    {
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FleetSkyPrepareRequestProto(FleetSkyPrepareRequestProto other) : this()
    {
        requestId_ = other.requestId_;
        shipInstanceId_ = other.shipInstanceId_;
        expectedSectorId_ = other.expectedSectorId_;
        _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public FleetSkyPrepareRequestProto Clone()
    {
        return new FleetSkyPrepareRequestProto(this);
    }

    public const int RequestIdFieldNumber = 1;
    private ulong requestId_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public ulong RequestId
    {
        get { return requestId_; }
        set { requestId_ = value; }
    }

    public const int ShipInstanceIdFieldNumber = 2;
    private string shipInstanceId_ = "";
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public string ShipInstanceId
    {
        get { return shipInstanceId_; }
        set { shipInstanceId_ = ProtoPreconditions.CheckNotNull(value, "value"); }
    }

    public const int ExpectedSectorIdFieldNumber = 3;
    private int expectedSectorId_;
    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public int ExpectedSectorId
    {
        get { return expectedSectorId_; }
        set { expectedSectorId_ = value; }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override bool Equals(object other)
    {
        return Equals(other as FleetSkyPrepareRequestProto);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public bool Equals(FleetSkyPrepareRequestProto other)
    {
        if (ReferenceEquals(other, null))
        {
            return false;
        }
        if (ReferenceEquals(other, this))
        {
            return true;
        }
        if (RequestId != other.RequestId) return false;
        if (ShipInstanceId != other.ShipInstanceId) return false;
        if (ExpectedSectorId != other.ExpectedSectorId) return false;
        return object.Equals(_unknownFields, other._unknownFields);
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public override int GetHashCode()
    {
        int hash = 1;
        if (RequestId != 0UL) hash ^= RequestId.GetHashCode();
        if (ShipInstanceId.Length != 0) hash ^= ShipInstanceId.GetHashCode();
        if (ExpectedSectorId != 0) hash ^= ExpectedSectorId.GetHashCode();
        if (_unknownFields != null)
        {
            hash ^= _unknownFields.GetHashCode();
        }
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
        if (RequestId != 0UL)
        {
            output.WriteRawTag(8);
            output.WriteUInt64(RequestId);
        }
        if (ShipInstanceId.Length != 0)
        {
            output.WriteRawTag(18);
            output.WriteString(ShipInstanceId);
        }
        if (ExpectedSectorId != 0)
        {
            output.WriteRawTag(24);
            output.WriteInt32(ExpectedSectorId);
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
        if (RequestId != 0UL)
        {
            size += 1 + CodedOutputStream.ComputeUInt64Size(RequestId);
        }
        if (ShipInstanceId.Length != 0)
        {
            size += 1 + CodedOutputStream.ComputeStringSize(ShipInstanceId);
        }
        if (ExpectedSectorId != 0)
        {
            size += 1 + CodedOutputStream.ComputeInt32Size(ExpectedSectorId);
        }
        if (_unknownFields != null)
        {
            size += _unknownFields.CalculateSize();
        }
        return size;
    }

    [DebuggerNonUserCode]
    [GeneratedCode("protoc", null)]
    public void MergeFrom(FleetSkyPrepareRequestProto other)
    {
        if (other == null)
        {
            return;
        }
        if (other.RequestId != 0UL)
        {
            RequestId = other.RequestId;
        }
        if (other.ShipInstanceId.Length != 0)
        {
            ShipInstanceId = other.ShipInstanceId;
        }
        if (other.ExpectedSectorId != 0)
        {
            ExpectedSectorId = other.ExpectedSectorId;
        }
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
            if ((tag & 7) == 4)
            {
                return;
            }
            switch (tag)
            {
                default:
                    _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                    break;
                case 8:
                    RequestId = input.ReadUInt64();
                    break;
                case 18:
                    ShipInstanceId = input.ReadString();
                    break;
                case 24:
                    ExpectedSectorId = input.ReadInt32();
                    break;
            }
        }
    }
}
