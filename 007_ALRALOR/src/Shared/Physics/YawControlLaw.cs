using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>Yaw command: a torque fraction in [−1, 1] or a heading target in radians.</summary>
public readonly struct YawCommand
{
    public YawCommandKind Kind { get; }
    public float Value { get; }

    private YawCommand(YawCommandKind kind, float value)
    {
        Kind = kind;
        Value = value;
    }

    public static YawCommand Torque(float fraction) => new YawCommand(YawCommandKind.TorqueFraction, fraction);
    public static YawCommand Heading(float headingRad) => new YawCommand(YawCommandKind.HeadingTarget, headingRad);
    public static YawCommand Neutral => Torque(0f);
}

/// <summary>Law output: the torque fraction u ∈ [−1, 1] and the turn side latch for the next tick.</summary>
public readonly struct YawLawOutput
{
    public float TorqueFraction { get; }
    public int TurnDir { get; }

    public YawLawOutput(float torqueFraction, int turnDir)
    {
        TorqueFraction = torqueFraction;
        TurnDir = turnDir;
    }
}

/// <summary>
/// Yaw regulator (ADR-0016 v1.2, ADR-0054). A pure function of the command, the state (ω, ψ_nose,
/// turn side) and the ship's figures (α_eff, ω_max, τ_stop); the server and the client replay run
/// the same law. One tick changes ω by u·α_eff·dt.
/// <list type="bullet">
/// <item>Torque fraction w: u = w − (1 − |w|)·ω/(τ_stop·α_eff); the damper weight falls as the stick is pushed.</item>
/// <item>Heading: minimum time without overshoot. The target rate follows the braking
/// profile of the remaining arc; inside ε_course ω is stopped (the last tick is fractional). The
/// turn side is recomputed every tick except near the antipode, where it stays latched.</item>
/// <item>Brake: full counter torque, fractional on the last tick. Lost control (FA:ERR) ignores
/// every input and only damps: −ω/(τ_stop·α_eff).</item>
/// <item>Ceiling: the predicted ω' is held in [−ω_max, ω_max]; above it (after an outside push)
/// the return −(|ω| − ω_max)/(τ_stop·α_eff) has priority, but stronger damping passes.</item>
/// </list>
/// Damping commands never carry ω across zero within a tick.
/// </summary>
public static class YawControlLaw
{
    /// <summary>Stick values up to this magnitude are jitter, not yaw activity.</summary>
    public const float StickDeadzone = 0.01f;

    private const float TerminalShave = 1f - 1e-6f;

    public static YawLawOutput Compute(in YawCommand command, float omega, float psiNose, int turnDir,
        float alphaEff, float omegaMax, float tauStop, float epsCourse, float deg2rad, float dt,
        bool lost = false, bool brake = false)
        => Compute(in command, omega, psiNose, turnDir, alphaEff, omegaMax, tauStop, epsCourse, deg2rad, dt,
            lost, brake, out _);

    /// <param name="deg2rad">Half-width of the antipode band, radians (1°: the ship figure
    /// YawAntipodeEpsRad). Inside it the turn side stays latched.</param>
    /// <param name="terminal">True when u is the fractional last tick that lands ω on zero.</param>
    public static YawLawOutput Compute(in YawCommand command, float omega, float psiNose, int turnDir,
        float alphaEff, float omegaMax, float tauStop, float epsCourse, float deg2rad, float dt,
        bool lost, bool brake, out bool terminal)
    {
        terminal = false;
        // Garbage state or figures give no torque, and the latch does not move. A subnormal α (the
        // last crumbs of a paid shortage) counts as none: its reciprocal in the damper overflows.
        if (!float.IsFinite(omega) || !float.IsFinite(psiNose) || !float.IsFinite(alphaEff) || !float.IsFinite(dt)
            || !(alphaEff > 0f) || !float.IsNormal(alphaEff) || !(dt > 0f))
            return new YawLawOutput(0f, turnDir);

        int side = NormalizeTurnDir(turnDir);
        float step = alphaEff * dt;                  // |Δω| of one full-torque tick
        float damperGain = tauStop > 0f ? 1f / (tauStop * alphaEff) : 0f;
        float u;
        bool dampingOnly;

        if (lost)
        {
            u = -omega * damperGain;
            dampingOnly = true;
        }
        else if (brake)
        {
            u = -omega / step;
            dampingOnly = true;
        }
        else if (command.Kind == YawCommandKind.HeadingTarget && float.IsFinite(command.Value))
        {
            float delta = HermiteSpline.NormalizeAngleRad(command.Value - psiNose);
            // Near the antipode the sign of Δψ is discontinuous: keep the latched side there.
            if (MathF.Abs(delta) <= MathF.PI - deg2rad)
                side = delta >= 0f ? 1 : -1;
            float remaining = side * delta;
            if (remaining < 0f) remaining += 2f * MathF.PI;

            if (remaining <= epsCourse)
            {
                u = -omega / step;
                dampingOnly = true;
            }
            else
            {
                float target = side * MathF.Min(MathF.Max(omegaMax, 0f), BrakingRate(remaining, step, dt));
                u = (target - omega) / step;
                dampingOnly = false;
            }
        }
        else
        {
            float w = command.Kind == YawCommandKind.TorqueFraction && float.IsFinite(command.Value)
                ? Clamp(command.Value, -1f, 1f) : 0f;
            u = w - (1f - MathF.Abs(w)) * omega * damperGain;
            dampingOnly = w == 0f;
        }
        u = Clamp(u, -1f, 1f);

        // Ceiling guard on the predicted ω' = ω + u·step.
        float cap = omegaMax > 0f ? omegaMax : 0f;
        if (omega > cap)
        {
            u = MathF.Min(u, -(omega - cap) * damperGain);
            u = MathF.Max(u, (-cap - omega) / step);
        }
        else if (omega < -cap)
        {
            u = MathF.Max(u, (-cap - omega) * damperGain);
            u = MathF.Min(u, (cap - omega) / step);
        }
        else
        {
            float next = Clamp(omega + u * step, -cap, cap);
            u = (next - omega) / step;
        }
        u = Clamp(u, -1f, 1f);

        // Damping lands on zero at most: the fractional last tick, shaved by a few ulps so that
        // rounding in τ = u·α·I_τ and ω += τ/I·dt cannot carry ω past zero.
        if (dampingOnly && omega != 0f)
        {
            float toZero = -omega / step * TerminalShave;
            if (omega > 0f ? u <= toZero : u >= toZero)
            {
                u = toZero;
                terminal = true;
            }
        }
        return new YawLawOutput(u, side);
    }

    /// <summary>
    /// Whether the pilot is steering: the stick is outside its dead zone, or the heading target
    /// lies farther than ε_course from the nose. A broken command is not activity.
    /// </summary>
    public static bool IsYawActive(in YawCommand command, float psiNose, float epsCourse)
    {
        if (!float.IsFinite(command.Value)) return false;
        if (command.Kind == YawCommandKind.HeadingTarget)
            return float.IsFinite(psiNose)
                && MathF.Abs(HermiteSpline.NormalizeAngleRad(command.Value - psiNose)) > epsCourse;
        return MathF.Abs(command.Value) > StickDeadzone;
    }

    /// <summary>Turn side as stored in snapshots: the sign, with 0 read as +1.</summary>
    public static int NormalizeTurnDir(int turnDir) => turnDir < 0 ? -1 : 1;

    /// <summary>
    /// Largest rate that, held for this tick and then braked at α_eff, still stops within the
    /// remaining arc: r·dt + r²/(2·α_eff) ≤ arc.
    /// </summary>
    private static float BrakingRate(float arc, float step, float dt)
    {
        float alpha = step / dt;
        return alpha * (MathF.Sqrt(dt * dt + 2f * arc / alpha) - dt);
    }

    private static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
}
