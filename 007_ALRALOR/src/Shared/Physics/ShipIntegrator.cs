using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Physics;

/// <summary>
/// One tick of the shared relativistic 2-D flight model, run by the server (PhysicsSystem, F2) and
/// by client prediction alike. Momenta are the state: P += F·dt, L += τ·dt; v = P→v at c' (capped
/// at 0.99·c', and then P is rebuilt from the capped v so no momentum hides over the cap),
/// ω = L/I; position and rotation advance with the new rates. The force acts at the rotation at
/// the start of the tick. Invalid figures (c' or mass not positive and finite, dt not positive)
/// make the step a no-op.
/// </summary>
public static class ShipIntegrator
{
    public static void Step(ref ShipKinematicState state, in ShipControl control, in ShipParams p, float cPrime, float dt)
    {
        if (!IsValid(in p, cPrime, dt)) return;
        var effort = ResolveEffort(in state, in control, in p, dt);
        StepResolved(ref state, in effort, in p, cPrime, dt);
    }

    public static ResolvedShipEffort ResolveEffort(in ShipKinematicState state, in ShipControl control, in ShipParams p, float dt)
        => ResolveEffort(in state, in control, in p, dt, out _);

    /// <summary>Force, torque and the next turn side for this tick; the only place the side is decided.</summary>
    public static ResolvedShipEffort ResolveEffort(in ShipKinematicState state, in ShipControl control, in ShipParams p,
        float dt, out bool yawTerminal)
    {
        yawTerminal = false;
        if (!(p.MassKg > 0f) || !float.IsFinite(p.MassKg) || !(dt > 0f) || !float.IsFinite(dt))
            return new ResolvedShipEffort { NextTurnDir = state.TurnDir };

        float thrustN = ShipForces.BodyThrustN(in control, in p);
        float strafeN = ShipForces.BodyStrafeN(in control, in p);
        float omega = AngularVelocityOf(state.AngularMomentum, in p);
        var yaw = ShipForces.ComputeYaw(in control, in p, omega, state.Rotation, state.TurnDir, dt, out yawTerminal);
        return new ResolvedShipEffort
        {
            ForceWorldN = ShipForces.ComputeForce(in control, in p, state.Rotation),
            BodyThrustN = thrustN,
            BodyStrafeN = strafeN,
            TorqueNm = yaw.TorqueFraction * ShipForces.NominalTorqueNm(in p),
            NextTurnDir = yaw.TurnDir,
        };
    }

    public static void StepResolved(ref ShipKinematicState state, in ResolvedShipEffort effort, in ShipParams p,
        float cPrime, float dt)
    {
        if (!IsValid(in p, cPrime, dt)) return;

        Vector2 momentum = state.LinearMomentum + effort.ForceWorldN * dt;
        float angularMomentum = state.AngularMomentum + effort.TorqueNm * dt;

        Vector2 velocity = RelativisticMath.MomentumToVelocity(momentum, p.MassKg, cPrime, out bool capped);
        if (capped) momentum = RelativisticMath.VelocityToMomentum(velocity, p.MassKg, cPrime);
        float omega = AngularVelocityOf(angularMomentum, in p);

        state.LinearMomentum = momentum;
        state.AngularMomentum = angularMomentum;
        state.LinearVelocity = velocity;
        state.AngularVelocity = omega;
        state.Position = state.Position + velocity * dt;
        state.Rotation = HermiteSpline.NormalizeAngleRad(state.Rotation + omega * dt);
        state.TurnDir = effort.NextTurnDir;
    }

    private static float AngularVelocityOf(float angularMomentum, in ShipParams p)
        => p.InertiaKgm2 > 0f && float.IsFinite(p.InertiaKgm2) ? angularMomentum / p.InertiaKgm2 : 0f;

    private static bool IsValid(in ShipParams p, float cPrime, float dt)
        => cPrime > 0f && float.IsFinite(cPrime) && p.MassKg > 0f && float.IsFinite(p.MassKg)
           && dt > 0f && float.IsFinite(dt);
}
