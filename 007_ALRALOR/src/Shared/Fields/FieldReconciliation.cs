/*
 * Keeps a field environment consistent with the canonical definition stored in a sector runtime,
 * and samples it per tick. Stage checks an observed set of moving fields against canonical
 * evaluation; a mismatch latches canonical mode, and drift in the compiled source triggers a
 * rebuild. The result waits in a pending slot that BeginStep publishes on a later tick. Guard
 * re-checks the active compiled source on each step and query, and switches to canonical on
 * disagreement. Query sums the per-field contributions under the same lock, and FieldState
 * supplies the evaluation and the tolerance tests.
 */
using System;
using System.Linq;
using ALRALOR.Shared.Content;
using ALRALOR.Shared.Math;
namespace ALRALOR.Shared.Fields;
public sealed class FieldReconciliation : IEnvironmentSource
{
    private readonly SectorEnvironmentRuntime runtime;
    private readonly CanonicalFieldEvaluator canonical;
    private readonly byte[] sha;
    private readonly string context;
    private readonly Func<EnvironmentDataset, int, double, FieldState> compiled;
    private SourceState active;
    private SourceState? pending;
    private ulong publishAfter;
    private bool canonicalLatched;
    /// <summary>
    /// Returns a copy, so callers cannot alter the hash that later checks compare against.
    /// </summary>
    public byte[] EnvironmentSha256 => (byte[])sha.Clone();
    public SimulationTimeBinding Binding { get; }
    public int Count => canonical.Count;
    public FieldPresentationAdapter Presentation { get; }
    public ulong? CurrentTick { get; private set; }
    public ulong? LastSampleTick { get; private set; }
    public int RecompileCount { get; private set; }
    public event Action<FieldReconciliationDiagnostic>? Diagnostic;
    /// <summary>
    /// Reads under the gate because Stage, BeginStep and Guard replace active while holding it.
    /// </summary>
    public bool UsesCanonical { get { lock (gate) { return active.Canonical; } } }
    internal EnvironmentDataset CompiledDataset { get { lock (gate) { return active.Dataset; } } }
    public FieldReconciliationDiagnostic? LastDiagnostic { get; private set; }
    public FieldReconciliation(SectorEnvironmentRuntime runtime, SimulationTimeBinding binding, string context = "") : this(runtime, binding, FieldState.Compiled, context) { }
    private readonly object gate = new();
    internal FieldReconciliation(SectorEnvironmentRuntime runtime, SimulationTimeBinding binding, Func<EnvironmentDataset, int, double, FieldState> evaluator, string context = "")
    {
        this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        Binding = binding ?? throw new ArgumentNullException(nameof(binding));
        compiled = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        this.context = context;
        // Captured once; Stage later compares it with runtime.Sha256 to detect that the runtime's
        // hash has changed since construction.
        sha = runtime.Sha256;
        canonical = new(runtime.CanonicalBytes, sha);
        active = new(runtime.Dataset, false, false);
        // This first lambda reads the active field on each call, so it follows later swaps until
        // Retarget installs a closure bound to one fixed state.
        Presentation = new FieldPresentationAdapter(Binding, canonical.Count, (index, time) => PresentationState(active, index, time));
    }
    public bool Stage(FieldState[]? observation, ulong sampleTick, ulong currentTick, out string reason)
    {
        lock (gate)
        {
            reason = "";
            // Sample ticks must strictly increase across successful stages; LastSampleTick only
            // advances on the success path, so a rejected tick may be staged again.
            if (sampleTick > 281474976710654ul || currentTick > 281474976710654ul || (LastSampleTick is not null && sampleTick <= LastSampleTick.Value)) { reason = "StaleOrInvalidSampleTick"; return false; }
            double sample, current;
            try { sample = Binding.GetTime(sampleTick); current = Binding.GetTime(currentTick); } catch (ArgumentException) { reason = "InvalidCommonTime"; return false; }
            int moving = 0;
            for (int index = 0; index < canonical.Count; index++) if (canonical.IsMoving(index)) moving++;
            // The observation holds exactly one record per moving field, in dataset order.
            // Example: with four fields where fields 1 and 3 move, the length must be 2 and the
            // records must carry Index 2 and 4.
            if (observation is null || moving == 0 || observation.Length != moving) { reason = "IncompleteMovingSet"; return false; }
            int cursor = 0;
            for (int index = 0; index < canonical.Count; index++)
                if (canonical.IsMoving(index))
                {
                    var state = observation[cursor++];
                    if (state.Index != index + 1 || !canonical.AllowsState(index, state)) { reason = "InvalidMovingRecord"; return false; }
                }
            ALRALOR.Shared.Config.SectorEnvironmentConfig config;
            try
            {
                // A changed hash is routed into the same catch as an unreadable canonical blob.
                if (!sha.SequenceEqual(runtime.Sha256)) throw new ArgumentException("Canonical SHA corrupt");
                config = SectorEnvironmentRuntime.ReadCanonical(runtime.CanonicalBytes, sha);
            }
            catch (ArgumentException) { reason = "CanonicalBytesCorrupt"; pending = new(active.Dataset, true, true); publishAfter = currentTick; canonicalLatched = true; Report(reason, 0, sampleTick, currentTick, default, default, false, true); return false; }
            cursor = 0;
            for (int index = 0; index < canonical.Count; index++)
                if (canonical.IsMoving(index))
                {
                    var expected = canonical.Evaluate(index, sample); var actual = observation[cursor++];
                    // If position and velocity agree but other properties differ, the code is
                    // DatasetMismatch; if motion itself differs, it is CanonicalMotionMismatch.
                    // Either way the canonical state is queued and latched.
                    if (!actual.Agrees(expected)) { reason = actual.MotionAgrees(expected) ? "DatasetMismatch" : "CanonicalMotionMismatch"; pending = new(active.Dataset, true, true); publishAfter = currentTick; canonicalLatched = true; Report(reason, index + 1, sampleTick, currentTick, expected, actual, false, true); return false; }
                }
            var candidate = pending ?? active;
            // The check covers every field, moving or not, at both the sample time and the current
            // time, against the state that will be active next.
            if (!Agrees(candidate, sample, out _, out _, out _) || !Agrees(candidate, current, out _, out _, out _))
            {
                var compiledFallback = EnvironmentDataset.Create(config.Base.temperatureK, config.Base.externalHeatingW, config.Base.externalCoolingW, config.Definitions, config.Instances);
                RecompileCount++;
                // Once canonicalLatched is set, every later rebuild is created in canonical mode,
                // so a latch is never undone here.
                candidate = new(compiledFallback, canonicalLatched, true);
                // The || short-circuits, so i, expected and actual come from whichever check
                // failed. A rebuild that still disagrees is forced canonical and reported as
                // recompiled.
                if (!Agrees(candidate, sample, out int i, out var expected, out var actual) || !Agrees(candidate, current, out i, out expected, out actual)) { canonicalLatched = true; candidate = new(compiledFallback, true, true); Report("FieldEvaluatorMismatch", i + 1, sampleTick, currentTick, expected, actual, true, true); }
                pending = candidate; publishAfter = currentTick;
            }
            LastSampleTick = sampleTick; return true;
        }
    }
    public void BeginStep(ulong tick)
    {
        SimulationTickRange.RequireWorld(tick); double time = Binding.GetTime(tick);
        lock (gate)
        {
            // A pending state staged at tick N becomes active only from tick N+1. Presentation is
            // retargeted first, with a closure over that exact state.
            if (pending is not null && tick > publishAfter) { var next = pending; Presentation.Retarget(time, (i, t) => PresentationState(next, i, t), tick); active = next; pending = null; }
            Guard(time, tick);
            // CurrentTick only moves forward; an older tick still runs the publish and guard
            // steps.
            if (CurrentTick is null || tick > CurrentTick) CurrentTick = tick;
        }
    }
    public FieldState Evaluate(int index, ulong tick) { BeginStep(tick); lock (gate) { return Raw(active, index, Binding.GetTime(tick)); } }
    private FieldState Raw(SourceState source, int index, double time) => source.Canonical ? canonical.Evaluate(index, time) : compiled(source.Dataset, index, time);
    private FieldState PresentationState(SourceState source, int index, double time)
    {
        var expected = canonical.Evaluate(index, time);
        if (source.Canonical) return expected;
        // A guarded compiled source falls back to the canonical value when it disagrees or throws
        // ArgumentException. An unguarded one passes its result through, and its exceptions
        // propagate.
        try { var actual = Raw(source, index, time); return source.Guard && !actual.Agrees(expected) ? expected : actual; } catch (ArgumentException) when (source.Guard) { return expected; }
    }
    private bool Agrees(SourceState source, double time, out int index, out FieldState expected, out FieldState actual)
    {
        actual = expected = default; index = 0;
        // Stops at the first failing field, leaving index on it; on success index equals Count. An
        // ArgumentException from the source counts as disagreement.
        for (; index < canonical.Count; index++) { expected = canonical.Evaluate(index, time); try { actual = Raw(source, index, time); } catch (ArgumentException) { return false; } if (!actual.Agrees(expected)) return false; }
        return true;
    }
    private void Guard(double time, ulong tick)
    {
        // Nothing is checked unless the active state is guarded and still compiled.
        if (!active.Guard || active.Canonical || Agrees(active, time, out int index, out var expected, out var actual)) return;
        var next = new SourceState(active.Dataset, true, true);
        Presentation.Retarget(time, (i, t) => PresentationState(next, i, t), tick);
        canonicalLatched = true;
        // The switch happens immediately rather than through pending, and any queued state is
        // dropped. The sample tick is reported as 0 if nothing was ever staged.
        active = next; pending = null; Report("FieldEvaluatorMismatch", index + 1, LastSampleTick ?? 0, tick, expected, actual, true, true);
    }
    public EnvironmentSample Query(EnvironmentQuery query, FieldContribution[] buffer)
    {
        FieldGeometrySampler.Validate(query); if (buffer is null) throw new ArgumentNullException(nameof(buffer));
        lock (gate)
        {
            // Before an initial BeginStep, the guard switch and report use tick 0.
            Guard(query.WorldTimeSeconds, CurrentTick ?? 0);
            int count = 0; double thermal = 0, dust = 0, storm = 0; bool wind = false;
            // The first pass only counts and reduces. Thermal deltas add, dust attenuation and
            // storm power add, and wind is a flag set by any field with positive strength.
            for (int i = 0; i < canonical.Count; i++) { var item = Contribution(i, query); if (item.Weight01 <= 0) continue; count++; if (item.Dust is not null) dust += item.Dust.Value.VisualAttenuationPerKm; if (item.EmStorm is not null) storm += item.EmStorm.Value.PowerW; if (item.Thermal is not null) thermal += item.Thermal.Value.DeltaTemperatureK; if (item.Wind is not null && item.Wind.Value.Strength > 0) wind = true; }
            // Example: a base of 250 K with thermal deltas +5 and −10 gives 245 K. A total at or
            // below zero, or any nonfinite sum, is rejected through Require.
            double total = canonical.BaseTemperatureK + thermal; EnvironmentDataset.Require(EnvironmentDataset.Finite(total) && total > 0, "query.temperatureK", "Invalid thermal reduction"); EnvironmentDataset.Require(EnvironmentDataset.Finite(dust) && EnvironmentDataset.Finite(storm), "query.peaks", "Nonfinite field reduction");
            // Sizing is checked before anything is written, so a short buffer is left untouched
            // and the exception carries the needed count.
            if (buffer.Length < count) throw new FieldBufferTooSmallException(count);
            int write = 0;
            // Each contribution is computed again, so the buffer receives the same count of
            // entries in field order.
            for (int i = 0; i < canonical.Count; i++) { var item = Contribution(i, query); if (item.Weight01 > 0) buffer[write++] = item; }
            return new(total, canonical.BaseHeatingW, canonical.BaseCoolingW, count, wind, dust, storm);
        }
    }
    private FieldContribution Contribution(int index, EnvironmentQuery query) { var state = Raw(active, index, query.WorldTimeSeconds); return canonical.Sample(index, query, state); }
    /// <summary>
    /// Called while gate is held, so Diagnostic handlers run inside the lock.
    /// </summary>
    private void Report(string code, int index, ulong sample, ulong current, FieldState expected, FieldState actual, bool recompiled, bool canonicalSource) { var diagnostic = new FieldReconciliationDiagnostic(code, index, sample, current, expected, actual, recompiled, canonicalSource, context, sha); LastDiagnostic = diagnostic; Diagnostic?.Invoke(diagnostic); }
    private sealed record SourceState(EnvironmentDataset Dataset, bool Canonical, bool Guard);
}
/// <summary>Immutable pure state for one compiled field and its exact dataset order.</summary>
public readonly partial struct FieldState
{
    public int Index { get; }
    public double X { get; }
    public double Y { get; }
    public double Vx { get; }
    public double Vy { get; }
    public double Inner { get; }
    public double Outer { get; }
    public double Edge { get; }
    public double Value { get; }
    public FieldFamily Family { get; }
    public FieldShapeKind Shape { get; }
    public double SemiAxisBM { get; }
    public double RotationRadians { get; }
    public double EdgeStartQ0 { get; }
    public double StripDeltaXM { get; }
    public double StripDeltaYM { get; }
    public bool IsFinite => EnvironmentDataset.Finite(X) && EnvironmentDataset.Finite(Y) && EnvironmentDataset.Finite(Vx) && EnvironmentDataset.Finite(Vy) &&
        EnvironmentDataset.Finite(Inner) && EnvironmentDataset.Finite(Outer) && EnvironmentDataset.Finite(Edge) && EnvironmentDataset.Finite(Value) &&
        EnvironmentDataset.Finite(SemiAxisBM) && EnvironmentDataset.Finite(RotationRadians) && EnvironmentDataset.Finite(EdgeStartQ0) && EnvironmentDataset.Finite(StripDeltaXM) && EnvironmentDataset.Finite(StripDeltaYM);
    /// <summary>
    /// Motion agreement also requires both states to be finite and to share the 1-based Index.
    /// </summary>
    public bool MotionAgrees(FieldState canonical) => IsFinite && canonical.IsFinite && Index == canonical.Index && NearMotion(X, canonical.X) && NearMotion(Y, canonical.Y) && NearMotion(Vx, canonical.Vx) && NearMotion(Vy, canonical.Vy);
    /// <summary>
    /// Non-motion values use NearScalar, while family and shape must match exactly.
    /// </summary>
    public bool Agrees(FieldState canonical) => MotionAgrees(canonical) && NearScalar(StripDeltaXM, canonical.StripDeltaXM) && NearScalar(StripDeltaYM, canonical.StripDeltaYM) && Family == canonical.Family && Shape == canonical.Shape &&
        NearScalar(SemiAxisBM, canonical.SemiAxisBM) && NearScalar(RotationRadians, canonical.RotationRadians) && NearScalar(EdgeStartQ0, canonical.EdgeStartQ0) && NearScalar(Inner, canonical.Inner) && NearScalar(Outer, canonical.Outer) && NearScalar(Edge, canonical.Edge) && NearScalar(Value, canonical.Value);
    /// <summary>
    /// Gives the gap from |canonical|, as a float, to the next float up, with a floor of 1e-6.
    /// Example: 1000 lies in [512, 1024), where floats are 2^-14 ≈ 6.1e-5 apart, so that is the
    /// tolerance; for 0.5 the gap is about 6e-8, so the floor applies.
    /// </summary>
    public static double MotionTolerance(double canonical)
    {
        float value = (float)System.Math.Abs(canonical);
        // Magnitudes beyond float range yield NaN, and NearMotion then fails because any
        // comparison with NaN is false.
        if (float.IsInfinity(value) || float.IsNaN(value)) return double.NaN;
        var bits = BitConverter.SingleToInt32Bits(value);
        // For the top finite bit pattern the next-up gap does not exist, so the gap below is
        // measured instead.
        double lower = bits == 0x7f7fffff ? (double)value - BitConverter.Int32BitsToSingle(bits - 1) : (double)BitConverter.Int32BitsToSingle(bits + 1) - value;
        return System.Math.Max(1e-6, lower);
    }
    private static bool NearMotion(double a, double b) => System.Math.Abs(a - b) <= MotionTolerance(b);
    /// <summary>
    /// The tolerance is the larger of absolute 1e-9 and relative 1e-9. Example: a canonical value
    /// of 1e6 allows a difference up to 1e-3.
    /// </summary>
    private static bool NearScalar(double a, double b) => System.Math.Abs(a - b) <= System.Math.Max(1e-9, 1e-9 * System.Math.Abs(b));
    internal static bool Moving(in CompiledField field) => field.Ax != 0 || field.Ay != 0;
    internal static FieldState Compiled(EnvironmentDataset dataset, int index, double time)
    {
        FieldGeometrySampler.ValidateTime(time); var field = dataset.Fields[index];
        var geometry = FieldGeometrySampler.Geometry(field, time);
        // Velocity is Ax·(2π/Px)·cos(2π·phase + Fx), where phase = (time mod Px)/Px. Example:
        // Ax=10, Px=100, Fx=0 at time 0 gives vx ≈ 0.628. Zero amplitude skips the term, which
        // avoids dividing by an unused period.
        double vx = field.Ax == 0 ? 0 : field.Ax * (2 * System.Math.PI / field.Px) * System.Math.Cos(2 * System.Math.PI * (time % field.Px / field.Px) + field.Fx);
        double vy = field.Ay == 0 ? 0 : field.Ay * (2 * System.Math.PI / field.Py) * System.Math.Cos(2 * System.Math.PI * (time % field.Py / field.Py) + field.Fy);
        // Index is stored as 1-based, which is why Stage compares it with index + 1.
        var state = new FieldState(index + 1, geometry.X, geometry.Y, vx, vy, field.Inner, field.Outer, field.Edge, field.Value, field.Family, field.Shape, field.Minor, field.Rotation, field.Q0, field.StripDeltaXM, field.StripDeltaYM);
        // The velocities must also fit float range, so MotionTolerance can later compare them.
        EnvironmentDataset.Require(state.IsFinite && !double.IsNaN(FieldState.MotionTolerance(vx)) && !double.IsNaN(FieldState.MotionTolerance(vy)), "field.motion", "Nonfinite or unrepresentable motion");
        return state;
    }
}
public sealed class FieldTickQueryAdapter(IEnvironmentSource source, SimulationTimeBinding timeBinding)
{
    private readonly IEnvironmentSource source = source ?? throw new ArgumentNullException(nameof(source));
    private readonly SimulationTimeBinding timeBinding = timeBinding ?? throw new ArgumentNullException(nameof(timeBinding));
    /// <summary>
    /// Time is resolved before advancing, so an invalid tick throws before any publish. A
    /// reconciler is stepped first, so pending publication and the guard apply to this query.
    /// </summary>
    public EnvironmentSample Query(Vector2 position, ulong tick, FieldContribution[] buffer) { double time = timeBinding.GetTime(tick); if (source is FieldReconciliation reconciler) reconciler.BeginStep(tick); return source.Query(new EnvironmentQuery(position, time), buffer); }
}
public sealed class ResourceAreaPayload : FieldPayload
{
}
public sealed class ResourceAreaInstancePayload(ResourceAreaContent content, double? activationDistance_m, double? maxReturnAccel_mps2, double? curveExponent) : FieldInstancePayload
{
    public ResourceAreaContent Content { get; set; } = content;
    public double? ActivationDistance_m { get; set; } = activationDistance_m;
    public double? MaxReturnAccel_mps2 { get; set; } = maxReturnAccel_mps2;
    public double? CurveExponent { get; set; } = curveExponent;
}
public readonly record struct ResourceAreaDescriptor
{
    public string FieldId { get; }
    public Vector2 Center { get; }
    public double SemiAxisAM { get; }
    public double SemiAxisBM { get; }
    public double RotationRadians { get; }
    public ResourceAreaContent Content { get; }
    public double ActivationDistance_m { get; }
    public double MaxReturnAccel_mps2 { get; }
    public double CurveExponent { get; }
    internal ResourceAreaDescriptor(FieldInstance instance)
    {
        // The instance must carry an EllipseShape and a ResourceAreaInstancePayload; otherwise the
        // casts throw InvalidCastException.
        var shape = (EllipseShape)instance.Shape; var payload = (ResourceAreaInstancePayload)instance.Payload;
        // All three optional payload values must be set: .Value on a null one throws
        // InvalidOperationException.
        FieldId = instance.FieldId; Center = instance.BaseCenter; SemiAxisAM = shape.SemiAxisAM; SemiAxisBM = shape.SemiAxisBM; RotationRadians = shape.RotationRadians; Content = payload.Content; ActivationDistance_m = payload.ActivationDistance_m!.Value; MaxReturnAccel_mps2 = payload.MaxReturnAccel_mps2!.Value; CurveExponent = payload.CurveExponent!.Value;
    }
}
