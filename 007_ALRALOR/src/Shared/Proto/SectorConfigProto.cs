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
    public sealed class SectorConfigProto : IMessage<SectorConfigProto>, IMessage, IEquatable<SectorConfigProto>, IDeepCloneable<SectorConfigProto>, IBufferMessage
    {
        public const int SectorIdFieldNumber = 1;
        public const int NameFieldNumber = 2;
        public const int RadiusMFieldNumber = 3;
        public const int BoundaryFieldNumber = 4;
        public const int StationsFieldNumber = 5;
        public const int ZonesFieldNumber = 6;
        public const int PlatformFieldNumber = 7;
        public const int JumpPointsFieldNumber = 8;
        public const int SchemaVersionFieldNumber = 9;
        public const int DecorationsFieldNumber = 10;
        public const int NameByLocaleFieldNumber = 11;
        public const int RegionNameByLocaleFieldNumber = 12;
        public const int SkyFieldNumber = 13;
        public const int CPrimeMpsFieldNumber = 14;
        public const int EnvironmentRefFieldNumber = 15;

        private static readonly MessageParser<SectorConfigProto> _parser =
            new MessageParser<SectorConfigProto>(() => new SectorConfigProto());

        private static readonly FieldCodec<StationConfigProto> _repeated_stations_codec =
            FieldCodec.ForMessage(42u, StationConfigProto.Parser);
        private static readonly FieldCodec<NaturalZoneProto> _repeated_zones_codec =
            FieldCodec.ForMessage(50u, NaturalZoneProto.Parser);
        private static readonly FieldCodec<JumpPointProto> _repeated_jumpPoints_codec =
            FieldCodec.ForMessage(66u, JumpPointProto.Parser);
        private static readonly FieldCodec<DecorationProto> _repeated_decorations_codec =
            FieldCodec.ForMessage(82u, DecorationProto.Parser);
        private static readonly MapField<string, string>.Codec _map_nameByLocale_codec =
            new MapField<string, string>.Codec(FieldCodec.ForString(10u, ""), FieldCodec.ForString(18u, ""), 90u);
        private static readonly MapField<string, string>.Codec _map_regionNameByLocale_codec =
            new MapField<string, string>.Codec(FieldCodec.ForString(10u, ""), FieldCodec.ForString(18u, ""), 98u);

        private UnknownFieldSet _unknownFields;
        private int sectorId_;
        private string name_ = "";
        private float radiusM_;
        private RadialBoundaryConfigProto boundary_;
        private readonly RepeatedField<StationConfigProto> stations_ = new RepeatedField<StationConfigProto>();
        private readonly RepeatedField<NaturalZoneProto> zones_ = new RepeatedField<NaturalZoneProto>();
        private AbandonedPlatformProto platform_;
        private readonly RepeatedField<JumpPointProto> jumpPoints_ = new RepeatedField<JumpPointProto>();
        private int schemaVersion_;
        private readonly RepeatedField<DecorationProto> decorations_ = new RepeatedField<DecorationProto>();
        private readonly MapField<string, string> nameByLocale_ = new MapField<string, string>();
        private readonly MapField<string, string> regionNameByLocale_ = new MapField<string, string>();
        private SkyBindingProto sky_;
        private float cPrimeMps_;
        private ByteString environmentRef_ = ByteString.Empty;

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageParser<SectorConfigProto> Parser
        {
            get { return _parser; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public static MessageDescriptor Descriptor
        {
            get { return EcsReflection.Descriptor.MessageTypes[73]; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        MessageDescriptor IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SectorConfigProto()
        {
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SectorConfigProto(SectorConfigProto other) : this()
        {
            sectorId_ = other.sectorId_;
            name_ = other.name_;
            radiusM_ = other.radiusM_;
            boundary_ = other.boundary_?.Clone();
            stations_ = other.stations_.Clone();
            zones_ = other.zones_.Clone();
            platform_ = other.platform_?.Clone();
            jumpPoints_ = other.jumpPoints_.Clone();
            schemaVersion_ = other.schemaVersion_;
            decorations_ = other.decorations_.Clone();
            nameByLocale_ = other.nameByLocale_.Clone();
            regionNameByLocale_ = other.regionNameByLocale_.Clone();
            sky_ = other.sky_?.Clone();
            cPrimeMps_ = other.cPrimeMps_;
            environmentRef_ = other.environmentRef_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SectorConfigProto Clone()
        {
            return new SectorConfigProto(this);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int SectorId
        {
            get { return sectorId_; }
            set { sectorId_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public string Name
        {
            get { return name_; }
            set { name_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float RadiusM
        {
            get { return radiusM_; }
            set { radiusM_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RadialBoundaryConfigProto Boundary
        {
            get { return boundary_; }
            set { boundary_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<StationConfigProto> Stations
        {
            get { return stations_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<NaturalZoneProto> Zones
        {
            get { return zones_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public AbandonedPlatformProto Platform
        {
            get { return platform_; }
            set { platform_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<JumpPointProto> JumpPoints
        {
            get { return jumpPoints_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public int SchemaVersion
        {
            get { return schemaVersion_; }
            set { schemaVersion_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public RepeatedField<DecorationProto> Decorations
        {
            get { return decorations_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public MapField<string, string> NameByLocale
        {
            get { return nameByLocale_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public MapField<string, string> RegionNameByLocale
        {
            get { return regionNameByLocale_; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public SkyBindingProto Sky
        {
            get { return sky_; }
            set { sky_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public float CPrimeMps
        {
            get { return cPrimeMps_; }
            set { cPrimeMps_ = value; }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public ByteString EnvironmentRef
        {
            get { return environmentRef_; }
            set { environmentRef_ = ProtoPreconditions.CheckNotNull(value, "value"); }
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as SectorConfigProto);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public bool Equals(SectorConfigProto other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (ReferenceEquals(other, this)) return true;
            if (SectorId != other.SectorId) return false;
            if (Name != other.Name) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(RadiusM, other.RadiusM)) return false;
            if (!Equals(Boundary, other.Boundary)) return false;
            if (!stations_.Equals(other.stations_)) return false;
            if (!zones_.Equals(other.zones_)) return false;
            if (!Equals(Platform, other.Platform)) return false;
            if (!jumpPoints_.Equals(other.jumpPoints_)) return false;
            if (SchemaVersion != other.SchemaVersion) return false;
            if (!decorations_.Equals(other.decorations_)) return false;
            if (!NameByLocale.Equals(other.NameByLocale)) return false;
            if (!RegionNameByLocale.Equals(other.RegionNameByLocale)) return false;
            if (!Equals(Sky, other.Sky)) return false;
            if (!ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(CPrimeMps, other.CPrimeMps)) return false;
            if (EnvironmentRef != other.EnvironmentRef) return false;
            return Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            int hash = 1;
            if (SectorId != 0) hash ^= SectorId.GetHashCode();
            if (Name.Length != 0) hash ^= Name.GetHashCode();
            if (RadiusM != 0f) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(RadiusM);
            if (boundary_ != null) hash ^= Boundary.GetHashCode();
            hash ^= stations_.GetHashCode();
            hash ^= zones_.GetHashCode();
            if (platform_ != null) hash ^= Platform.GetHashCode();
            hash ^= jumpPoints_.GetHashCode();
            if (SchemaVersion != 0) hash ^= SchemaVersion.GetHashCode();
            hash ^= decorations_.GetHashCode();
            hash ^= NameByLocale.GetHashCode();
            hash ^= RegionNameByLocale.GetHashCode();
            if (sky_ != null) hash ^= Sky.GetHashCode();
            if (CPrimeMps != 0f) hash ^= ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(CPrimeMps);
            if (EnvironmentRef.Length != 0) hash ^= EnvironmentRef.GetHashCode();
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
            if (SectorId != 0)
            {
                output.WriteRawTag(8);
                output.WriteInt32(SectorId);
            }
            if (Name.Length != 0)
            {
                output.WriteRawTag(18);
                output.WriteString(Name);
            }
            if (RadiusM != 0f)
            {
                output.WriteRawTag(29);
                output.WriteFloat(RadiusM);
            }
            if (boundary_ != null)
            {
                output.WriteRawTag(34);
                output.WriteMessage(Boundary);
            }
            stations_.WriteTo(ref output, _repeated_stations_codec);
            zones_.WriteTo(ref output, _repeated_zones_codec);
            if (platform_ != null)
            {
                output.WriteRawTag(58);
                output.WriteMessage(Platform);
            }
            jumpPoints_.WriteTo(ref output, _repeated_jumpPoints_codec);
            if (SchemaVersion != 0)
            {
                output.WriteRawTag(72);
                output.WriteInt32(SchemaVersion);
            }
            decorations_.WriteTo(ref output, _repeated_decorations_codec);
            nameByLocale_.WriteTo(ref output, _map_nameByLocale_codec);
            regionNameByLocale_.WriteTo(ref output, _map_regionNameByLocale_codec);
            if (sky_ != null)
            {
                output.WriteRawTag(106);
                output.WriteMessage(Sky);
            }
            if (CPrimeMps != 0f)
            {
                output.WriteRawTag(117);
                output.WriteFloat(CPrimeMps);
            }
            if (EnvironmentRef.Length != 0)
            {
                output.WriteRawTag(122);
                output.WriteBytes(EnvironmentRef);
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
            if (SectorId != 0) size += 1 + CodedOutputStream.ComputeInt32Size(SectorId);
            if (Name.Length != 0) size += 1 + CodedOutputStream.ComputeStringSize(Name);
            if (RadiusM != 0f) size += 1 + 4;
            if (boundary_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Boundary);
            size += stations_.CalculateSize(_repeated_stations_codec);
            size += zones_.CalculateSize(_repeated_zones_codec);
            if (platform_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Platform);
            size += jumpPoints_.CalculateSize(_repeated_jumpPoints_codec);
            if (SchemaVersion != 0) size += 1 + CodedOutputStream.ComputeInt32Size(SchemaVersion);
            size += decorations_.CalculateSize(_repeated_decorations_codec);
            size += nameByLocale_.CalculateSize(_map_nameByLocale_codec);
            size += regionNameByLocale_.CalculateSize(_map_regionNameByLocale_codec);
            if (sky_ != null) size += 1 + CodedOutputStream.ComputeMessageSize(Sky);
            if (CPrimeMps != 0f) size += 1 + 4;
            if (EnvironmentRef.Length != 0) size += 1 + CodedOutputStream.ComputeBytesSize(EnvironmentRef);
            if (_unknownFields != null) size += _unknownFields.CalculateSize();
            return size;
        }

        [DebuggerNonUserCode]
        [GeneratedCode("protoc", null)]
        public void MergeFrom(SectorConfigProto other)
        {
            if (other == null) return;
            if (other.SectorId != 0) SectorId = other.SectorId;
            if (other.Name.Length != 0) Name = other.Name;
            if (other.RadiusM != 0f) RadiusM = other.RadiusM;
            if (other.boundary_ != null)
            {
                if (boundary_ == null) Boundary = new RadialBoundaryConfigProto();
                Boundary.MergeFrom(other.Boundary);
            }
            stations_.Add((IEnumerable<StationConfigProto>)other.stations_);
            zones_.Add((IEnumerable<NaturalZoneProto>)other.zones_);
            if (other.platform_ != null)
            {
                if (platform_ == null) Platform = new AbandonedPlatformProto();
                Platform.MergeFrom(other.Platform);
            }
            jumpPoints_.Add((IEnumerable<JumpPointProto>)other.jumpPoints_);
            if (other.SchemaVersion != 0) SchemaVersion = other.SchemaVersion;
            decorations_.Add((IEnumerable<DecorationProto>)other.decorations_);
            nameByLocale_.MergeFrom(other.nameByLocale_);
            regionNameByLocale_.MergeFrom(other.regionNameByLocale_);
            if (other.sky_ != null)
            {
                if (sky_ == null) Sky = new SkyBindingProto();
                Sky.MergeFrom(other.Sky);
            }
            if (other.CPrimeMps != 0f) CPrimeMps = other.CPrimeMps;
            if (other.EnvironmentRef.Length != 0) EnvironmentRef = other.EnvironmentRef;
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
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        SectorId = input.ReadInt32();
                        break;
                    case 18:
                        Name = input.ReadString();
                        break;
                    case 29:
                        RadiusM = input.ReadFloat();
                        break;
                    case 34:
                        if (boundary_ == null) Boundary = new RadialBoundaryConfigProto();
                        input.ReadMessage(Boundary);
                        break;
                    case 42:
                        stations_.AddEntriesFrom(ref input, _repeated_stations_codec);
                        break;
                    case 50:
                        zones_.AddEntriesFrom(ref input, _repeated_zones_codec);
                        break;
                    case 58:
                        if (platform_ == null) Platform = new AbandonedPlatformProto();
                        input.ReadMessage(Platform);
                        break;
                    case 66:
                        jumpPoints_.AddEntriesFrom(ref input, _repeated_jumpPoints_codec);
                        break;
                    case 72:
                        SchemaVersion = input.ReadInt32();
                        break;
                    case 82:
                        decorations_.AddEntriesFrom(ref input, _repeated_decorations_codec);
                        break;
                    case 90:
                        nameByLocale_.AddEntriesFrom(ref input, _map_nameByLocale_codec);
                        break;
                    case 98:
                        regionNameByLocale_.AddEntriesFrom(ref input, _map_regionNameByLocale_codec);
                        break;
                    case 106:
                        if (sky_ == null) Sky = new SkyBindingProto();
                        input.ReadMessage(Sky);
                        break;
                    case 117:
                        CPrimeMps = input.ReadFloat();
                        break;
                    case 122:
                        EnvironmentRef = input.ReadBytes();
                        break;
                }
            }
        }
    }
}
