/*
 * Turns a sector environment configuration into a validated, deep-copied and sorted form, with a
 * canonical little-endian binary encoding and its SHA-256 hash, and reads such bytes back. Create
 * validates the input, or an empty section built on a fallback base. It then copies the input,
 * sorts definitions by DefinitionId and instances by FieldId using ordinal comparison, encodes the
 * result and materializes an EnvironmentDataset from it. ReadCanonical runs the other way: it
 * checks length and hash, walks the layout in Preflight, parses, revalidates and re-encodes, so
 * that any byte stream other than the one canonical form is rejected. Validate rethrows
 * FieldValidationException with paths prefixed by sector.environment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.Fields
{
    /// <summary>
    /// After construction, the stored config, canonical bytes and hash leave the class only as
    /// copies.
    /// </summary>
    public sealed class SectorEnvironmentRuntime
    {
        /// <summary>
        /// Size limits used by Validate, Encode and Preflight. A section may take at most 32768
        /// bytes. Preflight caps each length-prefixed record at 256 bytes. An ID must be 1 to 64
        /// UTF-8 bytes, and a section holds at most 64 definitions and 128 instances.
        /// </summary>
        public const int CanonicalFormatVersion=2,MaxPayloadBytes=8,MaxGeometryBytes=32,MaxRecordBytes=256,MaxDefinitions=64,MaxInstances=128,MaxIdBytes=64,MaxSectionBytes=32768;
        /// <summary>
        /// Uses no byte-order mark and throws on invalid data, so an ID with a lone surrogate or
        /// undecodable bytes raises an exception instead of being silently replaced. IdBytes and
        /// ReadCanonical turn those exceptions into validation failures.
        /// </summary>
        static readonly Encoding Utf8=new UTF8Encoding(false,true);
        readonly SectorEnvironmentConfig config;
        readonly byte[] bytes;
        readonly byte[] sha256;
        public EnvironmentDataset Dataset{get;}
        /// <summary>
        /// Clones on every access so callers cannot alter the stored encoding or the hash computed
        /// from it.
        /// </summary>
        public byte[] CanonicalBytes=>(byte[])bytes.Clone();
        public byte[] Sha256=>(byte[])sha256.Clone();
        /// <summary>
        /// A base with a fixed temperature and zero external heating and cooling, available for
        /// callers to pass as the fallback.
        /// </summary>
        public static GovernorEnvironmentV03 LegacyBaseEnvironment()=>new GovernorEnvironmentV03{temperatureK=250.0,externalHeatingW=0.0,externalCoolingW=0.0};
        /// <summary>
        /// The hash is computed once over the canonical bytes, so Sha256 matches CanonicalBytes and
        /// the pair can be handed to ReadCanonical.
        /// </summary>
        private SectorEnvironmentRuntime(SectorEnvironmentConfig owned,byte[] canonical,EnvironmentDataset dataset){config=owned;bytes=canonical;Dataset=dataset;using(var hash=SHA256.Create())sha256=hash.ComputeHash(bytes);}
        /// <summary>
        /// Each CreateSource call wraps the same Dataset in a new source. ConfigCopy hands out a
        /// deep copy so the owned, sorted config stays unchanged.
        /// </summary>
        public IEnvironmentSource CreateSource()=>new EnvironmentSource(Dataset);public SectorEnvironmentConfig ConfigCopy()=>Copy(config);
        /// <summary>
        /// Validation runs on the caller's object before copying. The copy is then sorted
        /// ordinally, so the same entries in any input order give identical bytes and hash. A
        /// custom materializer receives yet another copy and cannot mutate the owned config. A null
        /// section becomes an empty one over the fallback base.
        /// </summary>
        public static SectorEnvironmentRuntime Create(SectorEnvironmentConfig section,GovernorEnvironmentV03 fallback,IEnumerable<GovernorProfileV03> profiles=null,Func<SectorEnvironmentConfig,EnvironmentDataset> materializer=null)
        {SectorEnvironmentConfig input=section??Empty(fallback);Validate(input,fallback,profiles);var owned=Copy(input);Array.Sort(owned.Definitions,(a,b)=>StringComparer.Ordinal.Compare(a.DefinitionId,b.DefinitionId));Array.Sort(owned.Instances,(a,b)=>StringComparer.Ordinal.Compare(a.FieldId,b.FieldId));var canonical=Encode(owned);var dataset=materializer==null?EnvironmentDataset.Create(owned.Base.temperatureK,owned.Base.externalHeatingW,owned.Base.externalCoolingW,owned.Definitions,owned.Instances):materializer(Copy(owned));return new SectorEnvironmentRuntime(owned,canonical,dataset);}
        /// <summary>
        /// Full check: counts, estimated encoded size, the dataset's numeric rules, the thermal
        /// range and, when profiles are given, the profile envelopes. A null section is checked as
        /// the empty section over fallback.
        /// </summary>
        public static void Validate(SectorEnvironmentConfig section,GovernorEnvironmentV03 fallback,IEnumerable<GovernorProfileV03> profiles=null)=>Validate(section,fallback,profiles,true);
        /// <summary>
        /// Shape-only check with no count, size or numeric limits. Unlike Validate, it accepts a
        /// null section without any checks.
        /// </summary>
        public static void ValidateStructure(SectorEnvironmentConfig section){if(section!=null)Validate(section,null,null,false);}
        /// <summary>
        /// canonicalBytesEstimate mirrors Encode's layout: 36 header bytes; 20 or 28 bytes per
        /// definition plus its ID; and 48 bytes per instance plus geometry, payload, drift and both
        /// IDs. Example: a Thermal definition with ID "hot" adds 28+3=31 bytes. A circle instance
        /// with static drift, no payload and IDs "a" and "hot" adds 48+16+1+3=68 bytes. The catch
        /// adds the sector.environment prefix once and leaves already-prefixed paths untouched.
        /// </summary>
        static void Validate(SectorEnvironmentConfig section,GovernorEnvironmentV03 fallback,IEnumerable<GovernorProfileV03> profiles,bool checkNumbers)
        {SectorEnvironmentConfig input=section??Empty(fallback);try{Require(input.Base!=null,"base","Required base environment");Require(input.Definitions!=null,"definitions","Required definitions");Require(input.Instances!=null,"instances","Required instances");Require(!checkNumbers||input.Definitions.Length<=MaxDefinitions,"definitions","Count exceeds 64");Require(!checkNumbers||input.Instances.Length<=MaxInstances,"instances","Count exceeds 128");int canonicalBytesEstimate=36;for(int i=0;i<input.Definitions.Length;i++){var def=input.Definitions[i];Require(def!=null,$"definitions[{i}]","Required definition");canonicalBytesEstimate+=(def.Family==FieldFamily.Dust||def.Family==FieldFamily.EmStorm||def.Family==FieldFamily.ResourceArea?20:28)+IdBytes(def.DefinitionId,$"definitions[{i}].definitionId");}for(int i=0;i<input.Instances.Length;i++){var inst=input.Instances[i];Require(inst!=null,$"instances[{i}]","Required instance");int geometryBytes=inst.Payload is ResourceAreaInstancePayload&&inst.Shape is EllipseShape?24:inst.Shape is CircleShape?16:inst.Shape is AnnulusShape?24:inst.Shape is EllipseShape||inst.Shape is StripShape?MaxGeometryBytes:0;Require(geometryBytes>0,$"instances[{i}].shape","Unknown shape");canonicalBytesEstimate+=48+geometryBytes+(inst.Payload==null?0:inst.Payload is ResourceAreaInstancePayload?36:16)+(inst.Drift is HarmonicTranslation?48:0)+IdBytes(inst.FieldId,$"instances[{i}].fieldId")+IdBytes(inst.DefinitionId,$"instances[{i}].definitionId");}if(checkNumbers){Require(canonicalBytesEstimate<=MaxSectionBytes,"canonicalBytes","Section exceeds 32768 bytes");EnvironmentDataset.Validate(input.Base.temperatureK,input.Base.externalHeatingW,input.Base.externalCoolingW,input.Definitions,input.Instances);ValidateNumerical(input,profiles);}else EnvironmentDataset.ValidateStructure(input.Definitions,input.Instances);}
        catch(FieldValidationException error) when(!error.Path.StartsWith("sector.environment",StringComparison.Ordinal)){throw new FieldValidationException("sector.environment."+error.Path,error.Reason);}}
        /// <summary>
        /// ValidateForProfile revalidates the owned config against one extra profile, using the
        /// config's own base as fallback. IdBytes returns the strict UTF-8 byte count, so "é"
        /// counts as 2 bytes. It rejects blank IDs and counts outside 1..64.
        /// </summary>
        public void ValidateForProfile(GovernorProfileV03 profile)=>Validate(config,config.Base,new[]{profile});public static int IdBytes(string id,string path){Require(!string.IsNullOrWhiteSpace(id),path,"Expected nonblank ID");int length;try{length=Utf8.GetByteCount(id);}catch(EncoderFallbackException){throw new FieldValidationException(path,"Invalid UTF-8 ID");}Require(length>=1&&length<=MaxIdBytes,path,"ID must occupy 1..64 UTF-8 bytes");return length;}
        /// <summary>
        /// Sums the thermal deltas as if every thermal instance overlapped at one point, keeping
        /// negatives and positives separate, which gives the coldest and hottest reachable
        /// temperatures. Instances are first sorted by FieldId on a clone, so the floating-point
        /// sums are added in the same order whatever the input order.
        /// </summary>
        static void ValidateNumerical(SectorEnvironmentConfig input,IEnumerable<GovernorProfileV03> profiles)
        {var definitions=new Dictionary<string,FieldDefinition>(StringComparer.Ordinal);foreach(var definition in input.Definitions)definitions.Add(definition.DefinitionId,definition);double negative=0.0,positive=0.0;var instances=(FieldInstance[])input.Instances.Clone();Array.Sort(instances,(a,b)=>StringComparer.Ordinal.Compare(a.FieldId,b.FieldId));foreach(var instance in instances)if(definitions[instance.DefinitionId].Payload is ThermalPayload thermal){negative+=System.Math.Min(0.0,thermal.DeltaTemperatureK);positive+=System.Math.Max(0.0,thermal.DeltaTemperatureK);}
            // Example: a base of 250 K with deltas -30, +20 and +15 gives a minimum of 220 and a
            // maximum of 285. Both extremes are then checked against every profile, together with
            // the base heating and cooling, and a null profile fails. Without profiles, only
            // finiteness and a positive minimum are required.
            double minimum=input.Base.temperatureK+negative,maximum=input.Base.temperatureK+positive;Require(EnvironmentDataset.Finite(minimum)&&minimum>0&&EnvironmentDataset.Finite(maximum),"temperatureRange","Thermal overlap must remain finite and positive");if(profiles==null)return;foreach(var profile in profiles)foreach(double temperature in new[]{minimum,maximum}){var environment=new GovernorEnvironmentV03{temperatureK=temperature,externalHeatingW=input.Base.externalHeatingW,externalCoolingW=input.Base.externalCoolingW};Require(profile!=null&&GovernorSchemaV03.EnvironmentFitsProfile(profile,environment),"numerical","Environment exceeds existing F2 profile envelope");}}
        /// <summary>
        /// Empty definition and instance arrays over the given base. The base may be null, which
        /// Validate then reports as a missing base.
        /// </summary>
        static SectorEnvironmentConfig Empty(GovernorEnvironmentV03 fallback)=>new SectorEnvironmentConfig{Base=fallback,Definitions=Array.Empty<FieldDefinition>(),Instances=Array.Empty<FieldInstance>()};
        /// <summary>
        /// Builds new definition, shape, drift, payload and instance objects. Unknown definition
        /// payloads and shapes throw, any drift other than HarmonicTranslation becomes StaticDrift,
        /// and an unrecognized instance payload becomes null.
        /// </summary>
        static SectorEnvironmentConfig Copy(SectorEnvironmentConfig source)
        {var definitions=new FieldDefinition[source.Definitions.Length];for(int i=0;i<definitions.Length;i++){var d=source.Definitions[i];FieldPayload payload=d.Payload switch{ThermalPayload value=>new ThermalPayload(value.DeltaTemperatureK),SolarWindPayload value=>new SolarWindPayload(value.Strength),ResistancePayload value=>new ResistancePayload(value.ResistanceCoefficient),DustPayload _=>new DustPayload(),EmStormPayload _=>new EmStormPayload(),ResourceAreaPayload _=>new ResourceAreaPayload(),_=>throw new FieldValidationException("payload","Unsupported payload")};definitions[i]=new FieldDefinition(d.DefinitionId,d.Family,payload);}var instances=new FieldInstance[source.Instances.Length];for(int i=0;i<instances.Length;i++){var sourceInstance=source.Instances[i];FieldShape shape=sourceInstance.Shape switch{CircleShape value=>new CircleShape(value.RadiusM),AnnulusShape value=>new AnnulusShape(value.InnerRadiusM,value.OuterRadiusM),EllipseShape value=>new EllipseShape(value.SemiAxisAM,value.SemiAxisBM,value.RotationRadians),StripShape value=>new StripShape(value.EndXM,value.EndYM,value.WidthM),_=>throw new FieldValidationException("shape","Unsupported shape")};FieldDrift drift=sourceInstance.Drift is HarmonicTranslation t?new HarmonicTranslation(t.AmplitudeXM,t.PeriodXSeconds,t.PhaseXRadians,t.AmplitudeYM,t.PeriodYSeconds,t.PhaseYRadians):new StaticDrift();FieldInstancePayload payload=sourceInstance.Payload is DustInstancePayload d?new DustInstancePayload(d.VisualAttenuationPerKm):sourceInstance.Payload is EmStormInstancePayload e?new EmStormInstancePayload(e.PeakPowerW):sourceInstance.Payload is ResourceAreaInstancePayload r?new ResourceAreaInstancePayload(r.Content,r.ActivationDistance_m,r.MaxReturnAccel_mps2,r.CurveExponent):null;instances[i]=new FieldInstance(sourceInstance.FieldId,sourceInstance.DefinitionId,sourceInstance.BaseCenter,shape,drift,sourceInstance.WindingSign,sourceInstance.EdgeStartQ0,sourceInstance.EdgeWidthM,payload);}
            // The base is copied field by field. The arrays keep source order, so callers sort
            // afterwards.
            return new SectorEnvironmentConfig{Base=new GovernorEnvironmentV03{temperatureK=source.Base.temperatureK,externalHeatingW=source.Base.externalHeatingW,externalCoolingW=source.Base.externalCoolingW},Definitions=definitions,Instances=instances};}
        /// <summary>
        /// Writes the layout that Preflight and ReadCanonical expect. The result is canonical only
        /// when the caller passes a sorted copy.
        /// </summary>
        static byte[] Encode(SectorEnvironmentConfig input)
        {using(var stream=new MemoryStream(MaxSectionBytes))using(var writer=new BinaryWriter(stream,Utf8,true)){
                // Finite writes negative zero as positive zero, so both values produce the same
                // bytes. Id writes a 4-byte byte count, then the UTF-8 bytes. WithLength writes a
                // placeholder, runs the body, then seeks back to fill in the body size excluding
                // the 4-byte prefix; for example, a record spanning 35 bytes stores 31.
                void Finite(double v){writer.Write(v==0.0?0.0:v);}void Id(string id){byte[] bytes=Utf8.GetBytes(id);writer.Write(bytes.Length);writer.Write(bytes);}void WithLength(Action body){long start=stream.Position;writer.Write(0);body();long end=stream.Position;stream.Position=start;writer.Write(checked((int)(end-start-4)));stream.Position=end;}
                // The family is written twice, and the second copy is the payload kind that
                // Preflight requires to match. Dust, EmStorm and ResourceArea definitions carry an
                // empty block. The other families carry their single value in an 8-byte block.
                writer.Write(CanonicalFormatVersion);Finite(input.Base.temperatureK);Finite(input.Base.externalHeatingW);Finite(input.Base.externalCoolingW);writer.Write(input.Definitions.Length);foreach(var d in input.Definitions)WithLength(()=>{Id(d.DefinitionId);writer.Write((int)d.Family);writer.Write((int)d.Family);bool composite=d.Family==FieldFamily.Dust||d.Family==FieldFamily.EmStorm||d.Family==FieldFamily.ResourceArea;writer.Write(composite?0:8);if(!composite)Finite(d.Payload switch{ThermalPayload v=>v.DeltaTemperatureK,SolarWindPayload v=>v.Strength,ResistancePayload v=>v.ResistanceCoefficient,_=>throw new InvalidOperationException()});});
                // Topology codes 0 to 3 (circle, annulus, ellipse, strip) each precede a geometry
                // block length. An ellipse drops the edge start when its instance has a resource
                // payload, giving 24 bytes instead of 32; the reader tells the two apart by that
                // length. A null winding is stored as 0. An instance without a payload writes
                // nothing further, so the record's end marks the payload's absence.
                writer.Write(input.Instances.Length);foreach(var i in input.Instances)WithLength(()=>{Id(i.FieldId);Id(i.DefinitionId);Finite(i.BaseCenter.X);Finite(i.BaseCenter.Y);if(i.Shape is CircleShape circle){writer.Write(0);writer.Write(16);Finite(circle.RadiusM);Finite(i.EdgeStartQ0.Value);}else if(i.Shape is AnnulusShape annulus){writer.Write(1);writer.Write(24);Finite(annulus.InnerRadiusM);Finite(annulus.OuterRadiusM);Finite(i.EdgeWidthM.Value);}else if(i.Shape is EllipseShape ellipse){bool resource=i.Payload is ResourceAreaInstancePayload;writer.Write(2);writer.Write(resource?24:32);Finite(ellipse.SemiAxisAM);Finite(ellipse.SemiAxisBM);Finite(ellipse.RotationRadians);if(!resource)Finite(i.EdgeStartQ0.Value);}else if(i.Shape is StripShape strip){writer.Write(3);writer.Write(32);Finite(strip.EndXM);Finite(strip.EndYM);Finite(strip.WidthM);Finite(i.EdgeWidthM.Value);}if(i.Drift is HarmonicTranslation drift){writer.Write(1);writer.Write(48);Finite(drift.AmplitudeXM);Finite(drift.PeriodXSeconds);Finite(drift.PhaseXRadians);Finite(drift.AmplitudeYM);Finite(drift.PeriodYSeconds);Finite(drift.PhaseYRadians);}else{writer.Write(0);writer.Write(0);}writer.Write(i.WindingSign??0);if(i.Payload is DustInstancePayload dust){writer.Write(3);writer.Write(8);Finite(dust.VisualAttenuationPerKm);}else if(i.Payload is EmStormInstancePayload storm){writer.Write(4);writer.Write(8);Finite(storm.PeakPowerW);}else if(i.Payload is ResourceAreaInstancePayload resource){writer.Write(5);writer.Write(28);writer.Write((int)resource.Content);Finite(resource.ActivationDistance_m.Value);Finite(resource.MaxReturnAccel_mps2.Value);Finite(resource.CurveExponent.Value);}});
                // This final size check covers the real encoding and backs up the estimate made in
                // Validate.
                writer.Flush();Require(stream.Length<=MaxSectionBytes,"canonicalBytes","Section exceeds 32768 bytes");return stream.ToArray();}}
        /// <summary>
        /// All failures go through EnvironmentDataset.Require, so they share its exception type.
        /// </summary>
        static void Require(bool condition,string path,string reason)=>EnvironmentDataset.Require(condition,path,reason);
        /// <summary>
        /// Length and hash are checked before any parsing. Preflight then confirms every count,
        /// length and code, so the reads below stay inside the buffer and array sizes are capped at
        /// 64 and 128. The version, definition record lengths, payload kind and block length are
        /// read and discarded because Preflight has already checked them.
        /// </summary>
        public static SectorEnvironmentConfig ReadCanonical(byte[] canonical,byte[] expectedSha256)
        {Require(canonical!=null&&canonical.Length>=36&&canonical.Length<=MaxSectionBytes,"canonicalBytes","Invalid section length");Require(expectedSha256!=null&&expectedSha256.Length==32,"sha256","Expected 32 bytes");using(var hash=SHA256.Create())Require(hash.ComputeHash(canonical).SequenceEqual(expectedSha256),"sha256","Environment hash mismatch");try{Preflight(canonical);using(var stream=new MemoryStream(canonical,false))using(var reader=new BinaryReader(stream,Utf8,true)){string Id()=>Utf8.GetString(reader.ReadBytes(reader.ReadInt32()));reader.ReadInt32();var config=new SectorEnvironmentConfig{Base=new GovernorEnvironmentV03{temperatureK=reader.ReadDouble(),externalHeatingW=reader.ReadDouble(),externalCoolingW=reader.ReadDouble()},Definitions=new FieldDefinition[reader.ReadInt32()]};for(int i=0;i<config.Definitions.Length;i++){reader.ReadInt32();string id=Id();var family=(FieldFamily)reader.ReadInt32();reader.ReadInt32();reader.ReadInt32();double delta=family==FieldFamily.Dust||family==FieldFamily.EmStorm||family==FieldFamily.ResourceArea?0.0:reader.ReadDouble();FieldPayload payload=family switch{FieldFamily.Thermal=>new ThermalPayload(delta),FieldFamily.SolarWind=>new SolarWindPayload(delta),FieldFamily.ResistiveMedium=>new ResistancePayload(delta),FieldFamily.Dust=>new DustPayload(),FieldFamily.EmStorm=>new EmStormPayload(),FieldFamily.ResourceArea=>new ResourceAreaPayload(),_=>throw new FieldValidationException("family","Unknown family")};config.Definitions[i]=new FieldDefinition(id,family,payload);}config.Instances=new FieldInstance[reader.ReadInt32()];for(int i=0;i<config.Instances.Length;i++){int length=reader.ReadInt32();long end=stream.Position+length;string field=Id();string definition=Id();double x=reader.ReadDouble();double y=reader.ReadDouble();int topology=reader.ReadInt32();int geometryBytes=reader.ReadInt32();FieldShape shape;double? edgeStartQ0=null,edgeWidthM=null;if(topology==0){shape=new CircleShape(reader.ReadDouble());edgeStartQ0=reader.ReadDouble();}else if(topology==1){shape=new AnnulusShape(reader.ReadDouble(),reader.ReadDouble());edgeWidthM=reader.ReadDouble();}else if(topology==3){shape=new StripShape(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble());edgeWidthM=reader.ReadDouble();}else{shape=new EllipseShape(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble());if(geometryBytes==32)edgeStartQ0=reader.ReadDouble();}
// A winding of 0 maps back to null. The payload is read only when bytes remain before the record
// end computed from the length prefix; Preflight has already limited its kind to 3, 4 or 5.
int driftKind=reader.ReadInt32();reader.ReadInt32();FieldDrift drift=driftKind==1?new HarmonicTranslation(reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble()):new StaticDrift();int? winding=reader.ReadInt32();winding=winding==0?null:winding;FieldInstancePayload payload=null;if(stream.Position<end){int kind=reader.ReadInt32();reader.ReadInt32();if(kind==5)payload=new ResourceAreaInstancePayload((ResourceAreaContent)reader.ReadInt32(),reader.ReadDouble(),reader.ReadDouble(),reader.ReadDouble());else payload=kind==3?new DustInstancePayload(reader.ReadDouble()):new EmStormInstancePayload(reader.ReadDouble());}
// Coordinates pass through a float cast. After validation, the result is copied, sorted and
// re-encoded, and any difference from the input bytes is rejected. That covers unsorted entries,
// negative zero and a coordinate that does not survive the cast, so only one byte form is accepted
// per config. Reading past the end or hitting bad UTF-8 becomes a FieldValidationException.
config.Instances[i]=new FieldInstance(field,definition,new Vector2((float)x,(float)y),shape,drift,winding,edgeStartQ0,edgeWidthM,payload);}Validate(config,config.Base);var normalized=Copy(config);Array.Sort(normalized.Definitions,(a,b)=>StringComparer.Ordinal.Compare(a.DefinitionId,b.DefinitionId));Array.Sort(normalized.Instances,(a,b)=>StringComparer.Ordinal.Compare(a.FieldId,b.FieldId));Require(Encode(normalized).SequenceEqual(canonical),"canonicalBytes","Noncanonical representation");return normalized;}}catch(Exception error) when(error is IOException||error is DecoderFallbackException){throw new FieldValidationException("canonicalBytes","Truncated or invalid UTF-8 section");}}
        /// <summary>
        /// Walks the layout using only lengths and codes, without building objects. Need checks
        /// that enough bytes remain before a given end. Record reads a length of at most 256 and
        /// returns the record's end. Id and Block check a length prefix and skip the bytes it
        /// covers. The 24 skipped bytes are the three base doubles, the 16 are the center
        /// coordinates and the last 4 are the winding. Each record must end exactly at its declared
        /// length, and the section must end at the buffer's end.
        /// </summary>
        static void Preflight(byte[] bytes)
        {using(var stream=new MemoryStream(bytes,false))using(var reader=new BinaryReader(stream,Utf8,true)){void Need(long count,long end){Require(count>=0&&count<=end-stream.Position,"canonicalBytes","Truncated record");}int Count(int max){Need(4,stream.Length);int n=reader.ReadInt32();Require(n>=0&&n<=max,"count","Count outside admission bounds");return n;}long Record(){int length=Count(MaxRecordBytes);Need(length,stream.Length);return stream.Position+length;}void Id(long end){Need(4,end);int n=reader.ReadInt32();Require(n>0&&n<=MaxIdBytes,"id","ID outside UTF-8 bounds");Need(n,end);stream.Position+=n;}void Block(long end,int length){Need(4,end);Require(reader.ReadInt32()==length,"block.length","Invalid typed block length");Need(length,end);stream.Position+=length;}try{Require(reader.ReadInt32()==CanonicalFormatVersion,"version","Unknown canonical format");Need(24,stream.Length);stream.Position+=24;int definitions=Count(MaxDefinitions);for(int i=0;i<definitions;i++){long end=Record();Id(end);Need(8,end);int family=reader.ReadInt32(),payloadKind=reader.ReadInt32();Require(family>=0&&family<=5&&payloadKind==family,"payload","Unknown family or mismatched payload");Block(end,family>=3?0:8);Require(stream.Position==end,"definition","Trailing record data");}int instances=Count(MaxInstances);for(int i=0;i<instances;i++){long end=Record();Id(end);Id(end);Need(20,end);stream.Position+=16;int topology=reader.ReadInt32();Require(topology>=0&&topology<=3,"shape","Unknown topology");if(topology==2){Need(4,end);int geometryLength=reader.ReadInt32();Require(geometryLength==24||geometryLength==32,"geometry.length","Invalid ellipse length");Need(geometryLength,end);stream.Position+=geometryLength;}else Block(end,topology==0?16:topology==1?24:MaxGeometryBytes);Need(4,end);int driftKind=reader.ReadInt32();Require(driftKind==0||driftKind==1,"drift","Unknown motion");Block(end,driftKind==0?0:48);Need(4,end);stream.Position+=4;if(stream.Position<end){Need(4,end);int kind=reader.ReadInt32();Require(kind==3||kind==4||kind==5,"instance.payload","Unknown instance payload");Block(end,kind==5?28:8);}Require(stream.Position==end,"instance","Trailing record data");}Require(stream.Position==stream.Length,"canonicalBytes","Trailing data");}finally{}}}
    }
}
