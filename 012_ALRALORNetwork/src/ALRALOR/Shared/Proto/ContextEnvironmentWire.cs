/*
 * Builds, validates and stages the server messages that carry a sector's environment: the initial
 * context config, destination-sector previews and periodic field checkpoints. On the server side a
 * message is built and then run through the same validator the client uses, so a message the
 * client would refuse is never returned. The client validates a message, stages it into a
 * PreparedEnvironment bound to an EnvironmentContextToken, and later feeds checkpoints into that
 * environment's reconciliation. Every message is capped at MaxReliableBytes, and every clock
 * binding must equal one fixed anchor and step. EnvironmentReadiness compares an expected token
 * with the prepared one, and DynamicFieldCheckpointSchedule decides when a checkpoint is due.
 */
using System;
using System.Linq;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Proto
{
    /// <summary>The sector-25 reliable payload type budget; no weakened second limit.</summary>
    public static class ContextEnvironmentWire
    {
        /// <summary>
        /// Byte cap shared by initial contexts, previews and field checkpoints; both whole messages
        /// and the per-field checkpoint estimates are compared against it.
        /// </summary>
        public const int MaxReliableBytes = 65536;

        /// <summary>
        /// Server side: turns a control context, sector and location config, clock binding and
        /// environment into one reliable message. It throws ArgumentException when the message
        /// would be refused on receipt or when its checkpoints could not fit the cap.
        /// </summary>
        public static ServerMessageProto Build(
            ControlContextProto control,
            SectorConfigProto sector,
            LocationConfigProto location,
            SimulationTimeBinding binding,
            SectorEnvironmentRuntime environment)
        {
            // Works on a clone so the caller's context keeps its F2; Validate refuses any context
            // whose F2 is set.
            ControlContextProto ordinary = control.Clone();
            ordinary.F2 = null;
            SectorConfigProto boundConfig = sector.Clone();
            // The bound sector config carries the environment hash as its reference, which the
            // reader later pairs with the payload bytes; the caller's sector config is left
            // untouched.
            boundConfig.EnvironmentRef = Google.Protobuf.ByteString.CopyFrom(environment.Sha256);
            // The top-level context is a separate clone of the same value stored in ContextConfig,
            // so the two are equal but not shared, as Validate's equality check requires.
            var message = new ServerMessageProto { ControlContext = ordinary.Clone() };
            message.ContextConfig = new ContextConfigProto
            {
                ControlContext = ordinary,
                SectorConfig = boundConfig,
                LocationConfig = location,
                ClockBinding = new SimulationClockBindingProto
                {
                    AnchorTick = binding.AnchorTick,
                    AnchorTimeSeconds = binding.AnchorTimeSeconds,
                    StepDurationSeconds = binding.StepDurationSeconds
                },
                EnvironmentPayload = Google.Protobuf.ByteString.CopyFrom(environment.CanonicalBytes)
            };
            // Validating the finished message applies the size cap and the field checks here,
            // before anything is sent.
            Validate(message);
            // Checked after Validate, so a context that fits now but whose moving fields would
            // overflow a checkpoint is refused up front.
            FieldCheckpointWire.ValidateBudget(ordinary, environment);
            return message;
        }

        /// <summary>Malformed initial authority cannot wait behind a gameplay watchdog.</summary>
        public static bool TryValidate(ServerMessageProto message, out string reason)
        {
            // Only ArgumentException becomes a false result, with its message as the reason; any
            // other exception still propagates.
            try { Validate(message); reason = ""; return true; }
            catch (ArgumentException error) { reason = error.Message; return false; }
        }

        public static SectorEnvironmentRuntime Materialize(
            ServerMessageProto message,
            Func<SectorEnvironmentConfig, EnvironmentDataset> materializer = null)
        {
            // Validate returns the config read from the canonical payload. The runtime is created
            // from that config and its Base, and the optional materializer is passed through.
            SectorEnvironmentConfig config = Validate(message);
            return SectorEnvironmentRuntime.Create(config, config.Base, null, materializer);
        }

        /// <summary>Transactional prepare: zero live environment mutation.</summary>
        public static PreparedEnvironment Stage(ServerMessageProto message, EnvironmentContextToken token)
        {
            // The token must be an active, non-preview token equal to a fresh Active token for
            // this message's context and the token's own generation. A token issued for another
            // session, version, ship, entity or sector is therefore refused.
            if (message == null || message.ControlContext == null || token == null || token.IsPreview ||
                !token.Equals(EnvironmentContextToken.Active(token.ConnectionGeneration, message.ControlContext)))
                throw new ArgumentException("Environment token does not match context");
            // Materialize repeats the full message validation, and the budget check repeats
            // Build's, so the receiver does not depend on the sender having run them.
            SectorEnvironmentRuntime environment = Materialize(message);
            FieldCheckpointWire.ValidateBudget(message.ControlContext, environment);
            // Validate has already checked this clock, so the binding built from it equals the
            // fixed common binding.
            SimulationClockBindingProto binding = message.ContextConfig.ClockBinding;
            return new PreparedEnvironment(token, environment,
                new SimulationTimeBinding(binding.AnchorTick, binding.AnchorTimeSeconds, binding.StepDurationSeconds));
        }

        /// <summary>Presentation-only: validated session and facts, never ECS/replay reconciliation.</summary>
        public static SectorPreviewProto BuildPreview(int sectorId, int viaJumpPointId, SectorConfigProto config,
            SimulationTimeBinding binding, SectorEnvironmentRuntime environment)
        {
            // A preview carries its own sector id, jump point id, config, clock and payload.
            // ValidatePreview checks it before it is returned and throws on a non-positive id, a
            // config for another sector or a size over the cap.
            var preview = new SectorPreviewProto { SectorId = sectorId, ViaJumpPointId = viaJumpPointId,
                Config = config.Clone() };
            preview.ClockBinding = new SimulationClockBindingProto { AnchorTick = binding.AnchorTick,
                AnchorTimeSeconds = binding.AnchorTimeSeconds, StepDurationSeconds = binding.StepDurationSeconds };
            preview.EnvironmentPayload = Google.Protobuf.ByteString.CopyFrom(environment.CanonicalBytes);
            // The hash is written to the cloned config, so the caller's config keeps its own
            // reference.
            preview.Config.EnvironmentRef = Google.Protobuf.ByteString.CopyFrom(environment.Sha256);
            ValidatePreview(preview);
            return preview;
        }

        public static PreparedEnvironment StagePreview(SectorPreviewProto preview, EnvironmentContextToken token)
        {
            // The token must be a preview for this preview's sector and for a gate equal to its
            // jump point id; the token's DestinationJumpPointId is not compared here.
            if (preview == null || token == null || !token.IsPreview || token.DestinationSectorId != preview.SectorId
                || token.GateId != (uint)preview.ViaJumpPointId) throw new ArgumentException("Preview token does not match destination");
            SectorEnvironmentConfig config = ValidatePreview(preview);
            // No materializer is passed here, unlike Materialize.
            SectorEnvironmentRuntime environment = SectorEnvironmentRuntime.Create(config, config.Base, null, null);
            var binding = new SimulationTimeBinding(
                preview.ClockBinding.AnchorTick,
                preview.ClockBinding.AnchorTimeSeconds,
                preview.ClockBinding.StepDurationSeconds);
            return new PreparedEnvironment(token, environment, binding);
        }

        public static bool TryValidatePreview(ServerMessageProto message)
        {
            // Overload that discards the reason.
            string ignored; return TryValidatePreview(message, out ignored);
        }

        public static bool TryValidatePreview(ServerMessageProto message, out string reason)
        {
            try
            { if (message == null || message.CalculateSize() > MaxReliableBytes) throw new ArgumentException("Environment preview exceeds 65536 bytes");
                ValidatePreview(message.SectorPreview); reason = ""; return true; }
            catch (ArgumentException error) { reason = error.Message; return false; }
        }

        private static SectorEnvironmentConfig ValidatePreview(SectorPreviewProto preview)
        {
            // Requires positive sector and jump point ids, a config for the same sector, a clock
            // binding and a size within the cap.
            if (preview == null || preview.SectorId <= 0 || preview.ViaJumpPointId <= 0 || preview.Config == null ||
                preview.Config.SectorId != preview.SectorId || preview.ClockBinding == null ||
                preview.CalculateSize() > MaxReliableBytes) throw new ArgumentException("Incomplete environment preview");
            ValidateClock(preview.ClockBinding);
            // ReadCanonical gets the payload together with the reference hash from the config; its
            // result is the environment config returned to callers.
            return SectorEnvironmentRuntime.ReadCanonical(preview.EnvironmentPayload.ToByteArray(), preview.Config.EnvironmentRef.ToByteArray());
        }

        private static void ValidateClock(SimulationClockBindingProto clock)
        {
            // Exact comparisons: anchor tick 0, anchor time 0 and a step equal to this double bit
            // for bit; any other step, even a nearly equal one, throws.
            if (clock.AnchorTick != 0UL || clock.AnchorTimeSeconds != 0d ||
                clock.StepDurationSeconds != 0.03333333333333333)
                throw new ArgumentException("Invalid common clock binding");
        }

        /// <summary>The sole reader of both c25 ContextConfig and a byte-identical c01 authority.</summary>
        private static SectorEnvironmentConfig Validate(ServerMessageProto message)
        {
            // The size cap runs first, on the whole message, before any field is inspected.
            if (message == null || message.CalculateSize() > MaxReliableBytes)
                throw new ArgumentException("Initial context exceeds 65536 bytes");
            ContextConfigProto contextConfig = message.ContextConfig;
            ControlContextProto ordinary = message.ControlContext;
            ControlContextProto fromConfig = contextConfig == null ? null : contextConfig.ControlContext;
            // Both copies of the control context must be present and equal, and F2 must be
            // cleared. Both configs must be present, the sector config's id must equal the
            // context's sector, and a clock binding must be present.
            if (ordinary == null || fromConfig == null || !ordinary.Equals(fromConfig) || ordinary.F2 != null ||
                contextConfig.SectorConfig == null || contextConfig.LocationConfig == null ||
                contextConfig.SectorConfig.SectorId != fromConfig.SectorId || contextConfig.ClockBinding == null)
                throw new ArgumentException("Incomplete environment context");
            ValidateClock(contextConfig.ClockBinding);
            return SectorEnvironmentRuntime.ReadCanonical(contextConfig.EnvironmentPayload.ToByteArray(),
                contextConfig.SectorConfig.EnvironmentRef.ToByteArray());
        }
    }

    /// <summary>
    /// Rate limiter for field checkpoints on the sending side: it builds a checkpoint at most once
    /// per PeriodTicks, and only when the environment has a moving field.
    /// </summary>
    public sealed class DynamicFieldCheckpointSchedule
    {
        public const ulong PeriodTicks = 30UL;
        private readonly SectorEnvironmentRuntime runtime;
        private readonly SimulationTimeBinding binding;
        /// <summary>
        /// Set once in the constructor: true when any field of the canonical environment is moving;
        /// if none moves, TryBuild never produces a message.
        /// </summary>
        private readonly bool moving;
        /// <summary>
        /// Tick of the last checkpoint, or the Start tick before the first one.
        /// </summary>
        private ulong last;
        private bool started;

        public DynamicFieldCheckpointSchedule(SectorEnvironmentRuntime runtime, SimulationTimeBinding binding)
        {
            this.runtime = runtime; this.binding = binding;
            var evaluator = new CanonicalFieldEvaluator(runtime.CanonicalBytes, runtime.Sha256);
            for (int index=0;index<evaluator.Count;index++) moving |= evaluator.IsMoving(index);
        }
        /// <summary>
        /// Start must be called before TryBuild returns anything; it also sets the baseline, so the
        /// first checkpoint comes PeriodTicks after initialTick.
        /// </summary>
        public void Start(ulong initialTick)
        { SimulationTickRange.RequireWorld(initialTick); last = initialTick; started = true; }
        public bool TryBuild(ControlContextProto context, ulong tick, out ServerMessageProto message)
        {
            SimulationTickRange.RequireWorld(tick);
            message = null;
            // Example: after Start(100), TryBuild at 129 returns false (29 < 30), and at 130 it
            // builds and moves last to 130. A tick below last returns false before the subtraction
            // can underflow.
            if (!started || !moving || tick < last || tick - last < PeriodTicks) return false;
            // If Build throws for exceeding the cap, last is not advanced.
            message = FieldCheckpointWire.Build(context, runtime, binding, tick);
            last = tick;
            return true;
        }
    }

    /// <summary>Immutable reconciliation scope; equality excludes no readiness width.</summary>
    public sealed class EnvironmentContextToken : IEquatable<EnvironmentContextToken>
    {
        /// <summary>
        /// Names the connection, the context and, for previews, the destination a prepared
        /// environment belongs to; every value is set once in the constructor.
        /// </summary>
        public uint ConnectionGeneration { get; }
        private readonly ControlContextProto source;
        /// <summary>
        /// Returns a new clone on each read, so callers cannot change the stored context.
        /// </summary>
        public ControlContextProto SourceContext => source.Clone();
        public int DestinationSectorId { get; }
        public uint GateId { get; }
        public int DestinationJumpPointId { get; }
        public long Episode { get; }
        public bool IsPreview { get; }

        private EnvironmentContextToken(uint generation, ControlContextProto context, int destination, uint gateId,
            int twin, long episode, bool preview)
        {
            // The stored context is a clone with F2 and ShipTtx cleared, so the token keeps
            // neither.
            ConnectionGeneration = generation; source = context.Clone(); source.F2 = null; source.ShipTtx = null;
            DestinationSectorId = destination; GateId = gateId; DestinationJumpPointId = twin;
            Episode = episode; IsPreview = preview;
        }
        /// <summary>
        /// An active token targets the context's own sector, with gate, twin and episode all zero.
        /// </summary>
        public static EnvironmentContextToken Active(uint generation, ControlContextProto context)
        { return new EnvironmentContextToken(generation, context, context.SectorId, 0, 0, 0, false); }
        public static EnvironmentContextToken Preview(uint generation, ControlContextProto source, uint gateId,
            int destination, int twin, long episode)
        { return new EnvironmentContextToken(generation, source, destination, gateId, twin, episode, true); }
        /// <summary>
        /// Requires the same connection generation and the same session generation, version, ship
        /// instance, entity and sector in the source context; destination fields are not compared.
        /// </summary>
        public bool SameSource(EnvironmentContextToken other)
        { return other != null && ConnectionGeneration == other.ConnectionGeneration && source.SessionGeneration == other.source.SessionGeneration && source.Version == other.source.Version && source.ShipInstanceId == other.source.ShipInstanceId && source.EntityId == other.source.EntityId && source.SectorId == other.source.SectorId; }
        /// <summary>
        /// Full equality adds destination sector, gate, destination jump point, episode and the
        /// preview flag to SameSource.
        /// </summary>
        public bool Equals(EnvironmentContextToken other)
        { return other != null && SameSource(other) && DestinationSectorId == other.DestinationSectorId && GateId == other.GateId && DestinationJumpPointId == other.DestinationJumpPointId && Episode == other.Episode && IsPreview == other.IsPreview; }
        public override bool Equals(object obj) { return Equals(obj as EnvironmentContextToken); }
        /// <summary>
        /// Hashes a subset of the fields Equals compares, so equal tokens hash equal.
        /// </summary>
        public override int GetHashCode() { return source.SessionGeneration.GetHashCode() ^ source.Version.GetHashCode() ^ ConnectionGeneration.GetHashCode() ^ DestinationSectorId ^ Episode.GetHashCode(); }
    }

    /// <summary>Proposal only: no publication method lives on this durable value.</summary>
    public sealed class PreparedEnvironment
    {
        /// <summary>
        /// A staged environment: the token it was prepared for, the runtime, the clock binding, and
        /// a reconciliation built over them.
        /// </summary>
        public EnvironmentContextToken Token { get; }
        public SectorEnvironmentRuntime Runtime { get; }
        public SimulationTimeBinding Binding { get; }
        /// <summary>
        /// Source and Presentation are views of the same Reconciliation object.
        /// </summary>
        public IEnvironmentSource Source => Reconciliation;
        public FieldReconciliation Reconciliation { get; }
        public FieldPresentationAdapter Presentation => Reconciliation.Presentation;
        public FieldTickQueryAdapter TickSource { get; }
        internal PreparedEnvironment(EnvironmentContextToken token, SectorEnvironmentRuntime runtime,
            SimulationTimeBinding binding)
        {
            Token = token; Runtime = runtime; Binding = binding;
            ControlContextProto context = token.SourceContext;
            // The reconciliation is keyed by connection generation, session generation, version
            // and ship instance joined with slashes, e.g. "3/7/2/41".
            Reconciliation = new FieldReconciliation(runtime, binding, token.ConnectionGeneration.ToString() + "/" + context.SessionGeneration + "/" + context.Version + "/" + context.ShipInstanceId);
            TickSource = new FieldTickQueryAdapter(Reconciliation, binding);
        }
        /// <summary>
        /// Re-targets a preview environment to another preview token with the same source,
        /// destination sector and gate. The jump point must match unless this token's is 0, which
        /// accepts any. Runtime and binding are reused but a new Reconciliation is built; a
        /// mismatch returns null.
        /// </summary>
        public PreparedEnvironment ForPreview(EnvironmentContextToken token)
        { return Token.IsPreview && token.IsPreview && Token.SameSource(token) && Token.DestinationSectorId == token.DestinationSectorId && Token.GateId == token.GateId && (Token.DestinationJumpPointId == 0 || Token.DestinationJumpPointId == token.DestinationJumpPointId) ? new PreparedEnvironment(token, Runtime, Binding) : null; }
    }

    /// <summary>The single durable boolean owner.</summary>
    public static class EnvironmentReadiness
    {
        /// <summary>
        /// Ready only when the caller's prior conditions hold, the prepared token fully equals the
        /// expected one, and the binding equals the same fixed anchor and step that ValidateClock
        /// demands.
        /// </summary>
        public static bool IsReady(EnvironmentContextToken expected, PreparedEnvironment prepared, bool previousConditions = true)
        { return previousConditions && expected != null && prepared != null && expected.Equals(prepared.Token) && prepared.Binding.AnchorTick == 0 && prepared.Binding.AnchorTimeSeconds == 0d && prepared.Binding.StepDurationSeconds == 0.03333333333333333; }
    }

    /// <summary>
    /// Encodes, reads and admits periodic field checkpoints: the state of each moving field at a
    /// sample tick, tied to an environment hash.
    /// </summary>
    public static class FieldCheckpointWire
    {
        /// <summary>
        /// Per-field byte allowance that Bound uses to estimate a checkpoint's size.
        /// </summary>
        public const int MaxObservationEnvelopeBytes = 103;
        public static ServerMessageProto Build(ControlContextProto context, SectorEnvironmentRuntime runtime,
            SimulationTimeBinding binding, ulong tick)
        {
            SimulationTickRange.RequireWorld(tick);
            var evaluator = new CanonicalFieldEvaluator(runtime.CanonicalBytes, runtime.Sha256);
            var checkpoint = new FieldCheckpointProto { SectorId = context.SectorId, EnvironmentSha256 = Google.Protobuf.ByteString.CopyFrom(runtime.Sha256), SampleTick = tick };
            // Fields are evaluated at the simulation time the binding gives for this tick.
            double simulationTime = binding.GetTime(tick);
            for (int index = 0; index < evaluator.Count; index++)
            {
                // Only moving fields are added; static ones are skipped.
                if (!evaluator.IsMoving(index)) continue;
                FieldState state = evaluator.Evaluate(index, simulationTime);
                checkpoint.Fields.Add(new FieldObservationProto { Index = (uint)state.Index, X = state.X, Y = state.Y, Vx = state.Vx, Vy = state.Vy, Family = (uint)state.Family,
                    GeometryPayload = Geometry(state), FamilyPayload = Payload(state) });
            }
            // The message carries the reduced Ordinary context, the same form TryReceive compares
            // against.
            var message = new ServerMessageProto { ControlContext = Ordinary(context), FieldCheckpoint = checkpoint };
            // Both the per-field estimate and the real encoded size must fit the cap; if either is
            // over, Build throws.
            if (Bound(new ServerMessageProto { ControlContext = message.ControlContext }.CalculateSize(), checkpoint.Fields.Count) > ContextEnvironmentWire.MaxReliableBytes || message.CalculateSize() > ContextEnvironmentWire.MaxReliableBytes) throw new ArgumentException("Field checkpoint exceeds reliable message admission");
            return message;
        }
        /// <summary>
        /// Example: a 20-byte context and 10 fields give 20 + 64 + 103*10 = 1114 bytes.
        /// </summary>
        private static long Bound(int contextBytes, int count) { return (long)contextBytes + 64 + (long)MaxObservationEnvelopeBytes * count; }
        /// <summary>
        /// Layout is int shape, int payload length, then the shape's doubles. Circle writes 16
        /// bytes (Outer, EdgeStartQ0), Annulus 24 (Inner, Outer, Edge), Ellipse 32 (Outer,
        /// SemiAxisB, Rotation, EdgeStartQ0) and Band 32 (strip dx, strip dy, SemiAxisB, Edge).
        /// </summary>
        private static Google.Protobuf.ByteString Geometry(FieldState state)
        {
            using (var stream = new System.IO.MemoryStream(40)) using (var writer = new System.IO.BinaryWriter(stream)) {
                writer.Write((int)state.Shape);
                writer.Write(state.Shape == FieldShapeKind.Circle ? 16 : state.Shape == FieldShapeKind.Annulus ? 24 : 32);
                if (state.Shape == FieldShapeKind.Band) { writer.Write(state.StripDeltaXM); writer.Write(state.StripDeltaYM); writer.Write(state.SemiAxisBM); writer.Write(state.Edge); }
                else if (state.Shape == FieldShapeKind.Annulus) { writer.Write(state.Inner); writer.Write(state.Outer); writer.Write(state.Edge); }
                else { writer.Write(state.Outer); if (state.Shape == FieldShapeKind.Ellipse) { writer.Write(state.SemiAxisBM); writer.Write(state.RotationRadians); } writer.Write(state.EdgeStartQ0); }
                return Google.Protobuf.ByteString.CopyFrom(stream.ToArray());
            }
        }
        /// <summary>
        /// Writes 16 bytes: int family, the constant length 8, then the double value.
        /// </summary>
        private static Google.Protobuf.ByteString Payload(FieldState state)
        {
            using (var stream = new System.IO.MemoryStream(16)) using (var writer = new System.IO.BinaryWriter(stream)) { writer.Write((int)state.Family); writer.Write(8); writer.Write(state.Value); return Google.Protobuf.ByteString.CopyFrom(stream.ToArray()); }
        }
        /// <summary>
        /// Inverse of Geometry and Payload; throws ArgumentException on any record outside the
        /// accepted form.
        /// </summary>
        public static FieldState Read(FieldObservationProto record)
        {
            // Index must be 1..128, family at most 4, geometry 24 to 40 bytes and the family
            // payload exactly 16 bytes.
            if (record == null || record.Index < 1 || record.Index > 128 || record.Family>4 || record.GeometryPayload.Length<24 || record.GeometryPayload.Length>40 || record.FamilyPayload.Length!=16) throw new ArgumentException("Invalid typed field observation");
            using (var ms=new System.IO.MemoryStream(record.GeometryPayload.ToByteArray(),false)) using (var r=new System.IO.BinaryReader(ms)) {
                int shape=r.ReadInt32(); int bytes=r.ReadInt32();
                // Each shape code maps to its declared length: 0 to 16, 1 to 24, 2 and 3 to 32,
                // and anything else to -1, which never matches. The declared length plus the
                // 8-byte header must equal the buffer length.
                int expected = shape < 0 || shape > 3 ? -1 : shape == 1 ? 24 : shape == 0 ? 16 : 32;
                if (bytes!=expected || bytes+8!=ms.Length) throw new ArgumentException("Invalid typed geometry length");
                double innerA=0d,outerCircle=0d,outerRect=0d,rx=0d,ry=0d,semi=0d,rotation=0d,edge=0d;
                // Code 3 reads four doubles, derives outerCircle as the hypotenuse of the first
                // two and rotation as their angle, and keeps the fourth as outerRect. Code 1 reads
                // inner, outer circle and outerRect. Codes 0 and 2 read the outer radius (code 2
                // also semi-axis and rotation), then edge, and set outerRect = outer*(1-edge), so
                // 100 and 0.2 give 80.
                if (shape==3) { rx=r.ReadDouble();ry=r.ReadDouble();semi=r.ReadDouble();outerRect=r.ReadDouble();outerCircle=FieldGeometrySampler.Hypot(rx,ry);rotation=Math.Atan2(ry,rx); }
                else if (shape==1) { innerA=r.ReadDouble();outerCircle=r.ReadDouble();outerRect=r.ReadDouble(); }
                else { outerCircle=r.ReadDouble(); if (shape==2) { semi=r.ReadDouble();rotation=r.ReadDouble(); } edge=r.ReadDouble(); outerRect=outerCircle*(1d-edge); }
                // The family payload must repeat the record's family and the length 8 before its
                // value is read.
                using (var ms2=new System.IO.MemoryStream(record.FamilyPayload.ToByteArray(),false)) using (var r2=new System.IO.BinaryReader(ms2)) { if (r2.ReadInt32()!=(int)record.Family || r2.ReadInt32()!=8) throw new ArgumentException("Mismatched typed family payload"); return new FieldState((int)record.Index,record.X,record.Y,record.Vx,record.Vy,innerA,outerCircle,outerRect,r2.ReadDouble(),(FieldFamily)record.Family,(FieldShapeKind)shape,semi,rotation,edge,rx,ry); }
            }
        }
        /// <summary>
        /// Client side: admits a checkpoint into the prepared environment's reconciliation and
        /// reports why not through reason.
        /// </summary>
        public static bool TryReceive(ServerMessageProto message, PreparedEnvironment prepared, ulong currentTick, out string reason)
        {
            // Default reason for every fence check below.
            reason="InvalidCheckpointFence"; FieldCheckpointProto record=message==null?null:message.FieldCheckpoint; ControlContextProto source=message==null?null:message.ControlContext;
            // Refused when anything is missing, the environment is a preview, or the message is
            // over the cap. Also refused when its context differs from the reduced token context,
            // the sector or the 32-byte hash differs, the sample tick is above the fixed ceiling,
            // or it has more than 128 fields.
            if (prepared==null||record==null||source==null||prepared.Token.IsPreview||message.CalculateSize()>ContextEnvironmentWire.MaxReliableBytes||!source.Equals(Ordinary(prepared.Token.SourceContext))||record.SectorId!=prepared.Token.DestinationSectorId||record.EnvironmentSha256.Length!=32||!record.EnvironmentSha256.ToByteArray().SequenceEqual(prepared.Reconciliation.EnvironmentSha256)||record.SampleTick>281474976710654UL||record.Fields.Count>128)
                return false;
            // The real size must also fit the per-field estimate, so oversized observations are
            // caught even when the field count is small.
            long boundedWork=Bound(new ServerMessageProto{ControlContext=source}.CalculateSize(),record.Fields.Count); if (boundedWork>ContextEnvironmentWire.MaxReliableBytes||message.CalculateSize()>boundedWork) { reason="CheckpointByteBudget"; return false; }
            // Each field is read once before staging, so a malformed field refuses the checkpoint
            // before Stage sees any of it.
            try { foreach (var field in record.Fields) Read(field); }
            catch (ArgumentException error) { reason="InvalidTypedCheckpoint: "+error.Message; return false; }
            // Fields are read again for Stage, which returns the result and may rewrite reason; an
            // ArgumentException thrown there is reported as the canonical source being
            // unavailable.
            try { return prepared.Reconciliation.Stage(record.Fields.Select(Read).ToArray(),record.SampleTick,currentTick,ref reason); }
            catch (ArgumentException error) { reason="CanonicalSourceUnavailable: "+error.Message; return false; }
        }
        /// <summary>
        /// Keeps only session generation, version and ship instance; both sides use it, so sent and
        /// expected contexts compare equal.
        /// </summary>
        internal static ControlContextProto Ordinary(ControlContextProto context)
        { return new ControlContextProto { SessionGeneration = context.SessionGeneration, Version = context.Version, ShipInstanceId = context.ShipInstanceId }; }
        /// <summary>
        /// Called by Build and Stage before activation: refuses an environment whose count of
        /// moving fields could give a checkpoint above the cap with this context.
        /// </summary>
        public static void ValidateBudget(ControlContextProto context, SectorEnvironmentRuntime runtime)
        {
            var evaluator=new CanonicalFieldEvaluator(runtime.CanonicalBytes,runtime.Sha256);
            // Counts fields where IsMoving is true, the same fields that Build would add.
            int count=Enumerable.Range(0,evaluator.Count).Count(evaluator.IsMoving);
            if (Bound(new ServerMessageProto{ControlContext=Ordinary(context)}.CalculateSize(),count)>ContextEnvironmentWire.MaxReliableBytes) throw new ArgumentException("Field checkpoint context budget refused before activation");
        }
    }
}
