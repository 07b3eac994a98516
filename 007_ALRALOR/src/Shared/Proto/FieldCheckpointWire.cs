/*
 * Serializes the states of moving fields at one tick into a checkpoint message. On receipt it
 * checks that message against a prepared environment and passes the decoded states to its
 * reconciliation. Each observation carries a geometry blob and a family blob written by
 * BinaryWriter, and Read decodes them. Bound estimates the worst-case size; Build, ValidateBudget
 * and TryReceive all use it. The control context is always reduced to Ordinary, keeping only the
 * session generation, version and ship instance.
 */
using System;
using System.IO;
using System.Linq;
using Google.Protobuf;
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Proto;

using Math = System.Math;

public static class FieldCheckpointWire
{
    /// <summary>
    /// Worst-case serialized size allowed per field observation in Bound.
    /// </summary>
    public const int MaxObservationEnvelopeBytes = 103;
    public static ServerMessageProto Build(ControlContextProto context, SectorEnvironmentRuntime runtime,
        SimulationTimeBinding binding, ulong tick)
    {
        SimulationTickRange.RequireWorld(tick);
        var ev = new CanonicalFieldEvaluator(runtime.CanonicalBytes, runtime.Sha256);
        var checkpoint = new FieldCheckpointProto { SectorId = context.SectorId,
            EnvironmentSha256 = ByteString.CopyFrom(runtime.Sha256), SampleTick = tick };
        double seconds = binding.GetTime(tick);
        for (int i = 0; i < ev.Count; i++)
            if (ev.IsMoving(i))
            {
                var s = ev.Evaluate(i, seconds);
                checkpoint.Fields.Add(new FieldObservationProto { Index = (uint)s.Index,
                    X = s.X, Y = s.Y, Vx = s.Vx, Vy = s.Vy, Family = (uint)s.Family,
                    GeometryPayload = Geometry(s), FamilyPayload = Payload(s) });
            }
        var m = new ServerMessageProto { ControlContext = Ordinary(context), FieldCheckpoint = checkpoint };
        // Both the worst-case estimate and the actual size must stay within 65536 bytes.
        if (Bound(new ServerMessageProto { ControlContext = m.ControlContext }.CalculateSize(), checkpoint.Fields.Count) > 65536 ||
            m.CalculateSize() > 65536)
        {
            throw new ArgumentException("Field checkpoint exceeds reliable message admission");
        }

        return m;
    }

    /// <summary>
    /// Example: a 20-byte context with 10 observations gives 20+64+103*10 = 1114 bytes.
    /// </summary>
    private static long Bound(int contextBytes, int count) =>
        contextBytes + 64L + MaxObservationEnvelopeBytes * count;

    private static ByteString Geometry(FieldState state)
    {
        using (var stream = new MemoryStream(8 + 32))
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((int)state.Shape);
            // The second int is the byte length of the shape body. Circle writes 2 doubles (16
            // bytes), annulus 3 (24), and ellipse and strip 4 each (32). Read expects the same
            // lengths for each shape number.
            writer.Write(state.Shape == FieldShapeKind.Circle ? 16 : state.Shape == FieldShapeKind.Annulus ? 24 : 32);
            if (state.Shape == FieldShapeKind.Strip)
            {
                writer.Write(state.StripDeltaXM);
                writer.Write(state.StripDeltaYM);
                writer.Write(state.SemiAxisBM);
                writer.Write(state.Edge);
            }
            else if (state.Shape == FieldShapeKind.Annulus)
            {
                writer.Write(state.Inner);
                writer.Write(state.Outer);
                writer.Write(state.Edge);
            }
            else
            {
                writer.Write(state.Outer);
                if (state.Shape == FieldShapeKind.Ellipse)
                {
                    writer.Write(state.SemiAxisBM);
                    writer.Write(state.RotationRadians);
                }

                // Circle and ellipse end with EdgeStartQ0 rather than Edge. Read treats this value
                // as a ratio and rebuilds edge = outer*(1-ratio); for example, outer 100 and ratio
                // 0.25 give edge 75.
                writer.Write(state.EdgeStartQ0);
            }

            return ByteString.CopyFrom(stream.ToArray());
        }
    }

    private static ByteString Payload(FieldState state)
    {
        using var stream = new MemoryStream(16);
        using var writer = new BinaryWriter(stream);
        writer.Write((int)state.Family);
        // Family int, the length 8 and one double make 16 bytes, which is the exact length Read
        // requires.
        writer.Write(8);
        writer.Write(state.Value);
        return ByteString.CopyFrom(stream.ToArray());
    }

    public static FieldState Read(FieldObservationProto record)
    {
        // Index must lie in 1..128, family must be at most 4, geometry must take 24 to 40 bytes
        // and the family payload exactly 16.
        if (record == null || record.Index < 1 || record.Index > 128 || record.Family > 4 ||
            record.GeometryPayload.Length < 8 + 16 || record.GeometryPayload.Length > 8 + 32 ||
            record.FamilyPayload.Length != 16)
        {
            throw new ArgumentException("Invalid typed field observation");
        }

        using (var payload = new MemoryStream(record.GeometryPayload.ToByteArray(), false))
        using (var reader = new BinaryReader(payload))
        {
            int shape = reader.ReadInt32();
            int shapeLength = reader.ReadInt32();
            int expected = shape == 0 ? 16 : shape == 1 ? 24 : shape == 2 ? 32 : shape == 3 ? 32 : -1;
            // After the two header ints, the stated length must fill the rest of the blob exactly.
            if (shape < 0 || shape > 3 || shapeLength != expected ||
                payload.Position + shapeLength != payload.Length)
            {
                throw new ArgumentException("Invalid typed geometry length");
            }

            double a = 0D, outer, edge, b = 0D, c = 0D, inner = 0D, ratio = 0D, deltaX = 0D, deltaY = 0D;
            if (shape == 3)
            {
                deltaX = reader.ReadDouble(); deltaY = reader.ReadDouble();
                c = reader.ReadDouble(); edge = reader.ReadDouble();
                // A strip's outer is the length of its delta vector and b is that vector's angle;
                // for example, a delta of (3,4) gives outer 5.
                outer = FieldGeometrySampler.Hypot(deltaX, deltaY);
                b = Math.Atan2(deltaY, deltaX);
            }
            else if (shape == 1)
            {
                a = reader.ReadDouble();
                outer = reader.ReadDouble();
                edge = reader.ReadDouble();
            }
            else
            {
                outer = reader.ReadDouble();
                if (shape == 2)
                {
                    c = reader.ReadDouble();
                    b = reader.ReadDouble();
                }
                ratio = reader.ReadDouble();
                edge = outer * (1D - ratio);
            }

            using (var family = new MemoryStream(record.FamilyPayload.ToByteArray(), false))
            using (var familyReader = new BinaryReader(family))
            {
                // The family blob must repeat the record's family and the length 8 before its
                // value is read.
                if (familyReader.ReadInt32() != (int)record.Family ||
                    familyReader.ReadInt32() != 8)
                {
                    throw new ArgumentException("Mismatched typed family payload");
                }

                return new FieldState((int)record.Index, record.X, record.Y,
                    record.Vx, record.Vy, a, outer, edge, familyReader.ReadDouble(),
                    (FieldFamily)record.Family, (FieldShapeKind)shape, c, b, ratio,
                    deltaX, deltaY);
            }
        }
    }

    public static bool TryReceive(ServerMessageProto message, PreparedEnvironment prepared,
        ulong currentTick, out string reason)
    {
        // Every fence failure below reports this default reason.
        reason = "InvalidCheckpointFence";
        var checkpoint = message?.FieldCheckpoint;
        var control = message?.ControlContext;
        // The environment must be active, not a preview. The context must equal the Ordinary form
        // of the token's source, the sector must be the token's destination, and the 32-byte hash
        // must match the reconciliation's. The tick is capped and at most 128 fields are allowed.
        if (prepared == null || checkpoint == null || control == null ||
            prepared.Token.IsPreview || message.CalculateSize() > 65536 ||
            !control.Equals(Ordinary(prepared.Token.SourceContext)) ||
            checkpoint.SectorId != prepared.Token.DestinationSectorId ||
            checkpoint.EnvironmentSha256.Length != 32 ||
            !checkpoint.EnvironmentSha256.ToByteArray().SequenceEqual(
                prepared.Reconciliation.EnvironmentSha256) ||
            checkpoint.SampleTick > 281474976710654UL ||
            checkpoint.Fields.Count > 128)
        {
            return false;
        }

        long estimated = Bound(new ServerMessageProto { ControlContext = control }.CalculateSize(),
            checkpoint.Fields.Count);
        // A message larger than its own worst-case estimate is refused as well.
        if (estimated > 65536 || message.CalculateSize() > estimated)
        {
            reason = "CheckpointByteBudget";
            return false;
        }

        try
        {
            // Every record is decoded first, so a bad record fails as InvalidTypedCheckpoint
            // before anything is staged; Read then runs again to build the array.
            foreach (var record in checkpoint.Fields)
            {
                _ = Read(record);
            }
        }
        catch (ArgumentException ex)
        {
            reason = "InvalidTypedCheckpoint: " + ex.Message;
            return false;
        }

        try
        {
            // On this path, Stage sets the reason itself.
            return prepared.Reconciliation.Stage(checkpoint.Fields.Select(Read).ToArray(),
                checkpoint.SampleTick, currentTick, out reason);
        }
        catch (ArgumentException ex)
        {
            reason = "CanonicalSourceUnavailable: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Only these three fields are copied; every other field keeps its default. Build and
    /// TryReceive both compare contexts in this form.
    /// </summary>
    internal static ControlContextProto Ordinary(ControlContextProto context) => new()
    {
        SessionGeneration = context.SessionGeneration,
        Version = context.Version,
        ShipInstanceId = context.ShipInstanceId
    };

    public static void ValidateBudget(ControlContextProto context, SectorEnvironmentRuntime runtime)
    {
        var ev = new CanonicalFieldEvaluator(runtime.CanonicalBytes, runtime.Sha256);
        // Uses the same Bound as Build, counting only moving fields, so a context that could
        // produce an oversized checkpoint is refused before activation.
        int moving = Enumerable.Range(0, ev.Count).Count(ev.IsMoving);
        if (Bound(new ServerMessageProto { ControlContext = Ordinary(context) }.CalculateSize(), moving) > 65536)
        {
            throw new ArgumentException("Field checkpoint context budget refused before activation");
        }
    }
}
