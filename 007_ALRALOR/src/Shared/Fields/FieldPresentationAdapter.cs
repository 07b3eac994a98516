/*
 * Eases presented field states from an old target to a corrected one instead of jumping. Retarget
 * runs under a lock: it snapshots what is shown at the given time and what the corrected target
 * gives at an end time. SampleTime blends between those snapshots until the end time and
 * afterwards returns the target directly. Sample converts a tick plus a step fraction into time
 * and reads through the same lock, so snapshots, window and target are always seen together.
 */
namespace ALRALOR.Shared.Fields;

public sealed class FieldPresentationAdapter
{
    private readonly SimulationTimeBinding binding;
    private readonly int count;
    private readonly object gate = new();
    /// <summary>
    /// Blend length in seconds, used when no tick fixes the end time.
    /// </summary>
    private const double Duration = 0.5d;
    private Func<int, double, FieldState> target;
    private FieldState[] from, to;
    private double start, duration = Duration;
    internal FieldPresentationAdapter(SimulationTimeBinding binding, int count, Func<int, double, FieldState> target) => (this.binding, this.count, this.target) = (binding, count, target);
    internal void Retarget(double time, Func<int, double, FieldState> corrected, ulong? tick = null)
    {
        lock (gate)
        {
            double expected = time + Duration;
            // When the tick is within the bound and maps exactly to this time, the blend ends at
            // the time of the tick 15 steps later, so it finishes on a tick boundary.
            if (tick.HasValue && tick.Value <= 281474976710640ul && binding.GetTime(tick.Value) == time) expected = binding.GetTime(tick.Value + 15ul);
            var previous = new FieldState[count]; var final = new FieldState[count];
            // Previous states come from SampleTime, so a retarget during a running blend starts
            // from the blended state rather than from the old target.
            for (int i = 0; i < count; i++) { previous[i] = SampleTime(i, time); final[i] = corrected(i, expected); }
            from = previous; to = final; start = time; duration = expected - time; target = corrected;
        }
    }
    public FieldState Sample(int index, ulong tick, double fraction) { SimulationTickRange.RequireWorld(tick); if (double.IsNaN(fraction) || fraction < 0d || fraction >= 1d) throw new ArgumentOutOfRangeException(nameof(fraction)); lock (gate) return SampleTime(index, binding.GetTime(tick) + fraction * binding.StepDurationSeconds); }
    private FieldState SampleTime(int index, double time)
    {
        // Before any retarget, or once the window has passed, states come straight from the
        // current target.
        if (from == null || time >= start + duration) return target(index, time);
        var f = from[index]; var t = to[index]; double s = System.Math.Max(0d, (time - start) / duration);
        // Cubic Hermite curve from the start position and velocity to the end position and
        // velocity. Velocities are scaled by duration because s is normalized time, so s = 0 gives
        // p and s = 1 gives q.
        double Position(double p, double v, double q, double w) => (2 * s * s * s - 3 * s * s + 1) * p + (s * s * s - 2 * s * s + s) * duration * v + (-2 * s * s * s + 3 * s * s) * q + (s * s * s - s * s) * duration * w;
        // This is the time derivative of Position, so at s = 0 it returns the start velocity v and
        // at s = 1 the end velocity w.
        double Velocity(double p, double v, double q, double w) => ((6 * s * s - 6 * s) * p + (3 * s * s - 4 * s + 1) * duration * v + (-6 * s * s + 6 * s) * q + (3 * s * s - 2 * s) * duration * w) / duration;
        double Scalar(double p, double q) => p + (q - p) * s * s * (3 - 2 * s);
        // Continuous scalars use a smoothstep blend. Family and shape come from the end state, and
        // the index comes from the start state.
        return new FieldState(f.Index, Position(f.X, f.Vx, t.X, t.Vx), Position(f.Y, f.Vy, t.Y, t.Vy), Velocity(f.X, f.Vx, t.X, t.Vx), Velocity(f.Y, f.Vy, t.Y, t.Vy), Scalar(f.Inner, t.Inner), Scalar(f.Outer, t.Outer), Scalar(f.Edge, t.Edge), Scalar(f.Value, t.Value), t.Family, t.Shape, Scalar(f.SemiAxisBM, t.SemiAxisBM), Scalar(f.RotationRadians, t.RotationRadians), Scalar(f.EdgeStartQ0, t.EdgeStartQ0), Scalar(f.StripDeltaXM, t.StripDeltaXM), Scalar(f.StripDeltaYM, t.StripDeltaYM));
    }
}

public sealed class FieldReconciliationDiagnostic
{
    private readonly byte[] sha;
    public string Code { get; }
    public string Context { get; }
    public byte[] EnvironmentSha256 => (byte[])sha.Clone();
    public int Index { get; }
    public ulong SampleTick { get; }
    public ulong CurrentTick { get; }
    public FieldState Expected { get; }
    public FieldState Actual { get; }
    public bool Recompiled { get; }
    public bool CanonicalSource { get; }

    internal FieldReconciliationDiagnostic(string code, int index, ulong sample, ulong current, FieldState expected, FieldState actual, bool recompiled, bool canonical, string context, byte[] sha256)
    {
        // The hash is copied on construction, and EnvironmentSha256 returns a fresh copy on each
        // read, so callers never hold the stored array.
        Context = context; sha = (byte[])sha256.Clone(); Code = code; Index = index; SampleTick = sample; CurrentTick = current; Expected = expected; Actual = actual; Recompiled = recompiled; CanonicalSource = canonical;
    }
}
