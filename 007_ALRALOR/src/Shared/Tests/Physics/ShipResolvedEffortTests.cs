/*
 * Checks that one ship integration step, split into ResolveEffort and then StepResolved, gives
 * exactly the same state as ShipIntegrator.Step. ResolveEffort computes force, torque and the next
 * turn direction from the current state and control, and must not change the state. StepResolved
 * then applies that effort. Every test builds parameters from the test ship config, derives
 * momenta from the chosen velocities and compares fields with exact float equality.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Physics;

/// <summary>
/// G2: разложение силы (ResolveEffort/StepResolved). Итог совпадает с
/// ShipIntegrator.Step бит-в-бит на сетке и корректно обрабатывает
/// нулевое усилие.
/// </summary>
[TestFixture]
public class ShipResolvedEffortTests
{
    /// <summary>
    /// One fixed time step, shared by every path so their results can be compared bit for bit.
    /// </summary>
    private const float Dt = 1.0f / 30.0f;
    /// <summary>
    /// Passed both to the momentum conversion and to every integrator call, so all paths use the
    /// same constant.
    /// </summary>
    private const float CPrime = 5000.0f;

    private static ShipParams Params()
    {
        var ship = TestShipConfigFactory.CreateTestShip("test_ship");
        // Converts tonnes to kilograms and scales by 1.3; this one mass feeds both the inertia and
        // Build, so they stay consistent.
        float dryMass = ship.Hull.DryMass_t * 1000.0f * 1.3f;
        float inertia = ShipParamsBuilder.ComputeInertiaKgm2(
            dryMass, ship.Geometry.Length_m, ship.Geometry.Width_m);
        return ShipParamsBuilder.Build(ship, dryMass, inertia);
    }

    /// <summary>
    /// Momenta are derived from velocity and omega with the same mass, inertia and CPrime, so
    /// stored velocities and momenta agree.
    /// </summary>
    private static ShipKinematicState State(float rotation, float omega, Vector2 velocity,
        int turnDir, ShipParams p) => new ShipKinematicState
    {
        Position = new Vector2(120.0f, -40.0f),
        Rotation = rotation,
        LinearMomentum = RelativisticMath.VelocityToMomentum(
            velocity, p.MassKg, CPrime),
        AngularMomentum = omega * p.InertiaKgm2,
        TurnDir = turnDir,
        LinearVelocity = velocity,
        AngularVelocity = omega
    };

    /// <summary>
    /// Is.EqualTo on floats has no tolerance here, so a one-ulp difference in any field fails with
    /// the case label.
    /// </summary>
    private static void AssertBitwise(ShipKinematicState expected, ShipKinematicState actual, string label)
    {
        Assert.That(actual.Position.X, Is.EqualTo(expected.Position.X), label + " position.x");
        Assert.That(actual.Position.Y, Is.EqualTo(expected.Position.Y), label + " position.y");
        Assert.That(actual.Rotation, Is.EqualTo(expected.Rotation), label + " rotation");
        Assert.That(actual.LinearMomentum.X, Is.EqualTo(expected.LinearMomentum.X), label + " p.x");
        Assert.That(actual.LinearMomentum.Y, Is.EqualTo(expected.LinearMomentum.Y), label + " p.y");
        Assert.That(actual.AngularMomentum, Is.EqualTo(expected.AngularMomentum), label + " L");
        Assert.That(actual.LinearVelocity.X, Is.EqualTo(expected.LinearVelocity.X), label + " v.x");
        Assert.That(actual.LinearVelocity.Y, Is.EqualTo(expected.LinearVelocity.Y), label + " v.y");
        Assert.That(actual.AngularVelocity, Is.EqualTo(expected.AngularVelocity), label + " omega");
        Assert.That(actual.TurnDir, Is.EqualTo(expected.TurnDir), label + " turnDir");
    }

    [Test]
    public void LegacyAndResolvedStepAreIdentical()
    {
        var p = Params();
        // Values just inside plus and minus pi exercise angle wrapping near the seam.
        float[] rotations = { 0f, 1.1f, MathF.PI - 1e-3f, -MathF.PI + 1e-3f };
        float[] omegas = { -1.5f, 0f, 0.4f };
        // Covers forward and reverse thrust, strafe on both axes, yaw input, ControlLost, and
        // heading targets on both sides of the pi seam.
        var controls = new[]
        {
            new ShipControl { Thrust = 1f, StrafeX = 0.3f, YawInput = 0.5f },
            new ShipControl { Thrust = -0.6f, StrafeX = -1f, YawInput = -1f },
            new ShipControl { StrafeY = -1f },
            new ShipControl { Thrust = 0.2f, ControlLost = true, YawInput = 1f },
            new ShipControl { YawKind = YawCommandKind.HeadingTarget, YawHeadingRad = MathF.PI },
            new ShipControl { YawKind = YawCommandKind.HeadingTarget, YawHeadingRad = -MathF.PI + 0.002f }
        };
        int[] signs = { -1, 1 };
        int cases = 0;
        foreach (float rotation in rotations)
        foreach (float omega in omegas)
        foreach (var control in controls)
        foreach (int turnDir in signs)
        {
            var velocity = new Vector2(40f, -12f);
            var legacy = State(rotation, omega, velocity, turnDir, p);
            var resolved = legacy;

            ShipIntegrator.Step(ref legacy, in control, in p, CPrime, Dt);

            // Snapshot taken before ResolveEffort, to prove it leaves the state untouched.
            var stateAfterStep = resolved;
            ResolvedShipEffort effort = ShipIntegrator.ResolveEffort(in resolved, in control, in p, Dt);
            AssertBitwise(stateAfterStep, resolved, "resolve не меняет состояние");
            // The turn direction is updated only in ResolveEffort, and that value must match what
            // Step wrote.
            Assert.That(effort.NextTurnDir, Is.EqualTo(legacy.TurnDir),
                "единственный update turn_dir");
            ShipIntegrator.StepResolved(ref resolved, in effort, in p, CPrime, Dt);

            AssertBitwise(legacy, resolved, $"rot={rotation} omega={omega} turnDir={turnDir}");
            cases++;
        }
        // 4 rotations × 3 omegas × 6 controls × 2 signs = 144, so any skipped case fails here.
        Assert.That(cases, Is.EqualTo(144));
    }

    [Test]
    public void ResolvedEffortExposesBodyChannelsOfTheSameForce()
    {
        // Каналы тяги — производная выставленного результата (тот же f_thrust).
        var p = Params();
        var state = State(0.7f, 0f, new Vector2(3f, 4f), 1, p);
        var control = new ShipControl { Thrust = -0.5f, StrafeX = 0.25f };
        var effort = ShipIntegrator.ResolveEffort(in state, in control, in p, Dt);
        Vector2 world = ShipForces.ComputeForce(in control, in p, state.Rotation);
        // A negative Thrust uses the reverse rating: -0.5 × ThrustReverseN.
        Assert.That(effort.BodyThrustN, Is.EqualTo(-0.5f * p.ThrustReverseN));
        Assert.That(effort.BodyStrafeN, Is.EqualTo(0.25f * p.ThrustLateralN));
        // The world force must equal ShipForces.ComputeForce exactly, so the body channels and the
        // world force come from one computation.
        Assert.That(effort.ForceWorldN.X, Is.EqualTo(world.X));
        Assert.That(effort.ForceWorldN.Y, Is.EqualTo(world.Y));
    }

    [Test]
    public void ZeroEffortPreservesMomentumAndCoasts()
    {
        var p = Params();
        var state = State(0.3f, 0.25f, new Vector2(30f, -7f), 1, p);
        var before = state;
        // Force and torque are left at zero. Only NextTurnDir is set, to check that StepResolved
        // copies it into the state.
        var effort = new ResolvedShipEffort { NextTurnDir = -1 };

        ShipIntegrator.StepResolved(ref state, in effort, in p, CPrime, Dt);

        Assert.That(state.LinearMomentum.X, Is.EqualTo(before.LinearMomentum.X));
        Assert.That(state.LinearMomentum.Y, Is.EqualTo(before.LinearMomentum.Y));
        Assert.That(state.AngularMomentum, Is.EqualTo(before.AngularMomentum));
        Assert.That(state.TurnDir, Is.EqualTo(-1));
        // The velocity (30, -7) is nonzero, so the position must still advance with no force.
        Assert.That(state.Position.X, Is.Not.EqualTo(before.Position.X),
            "инерция сохраняет движение");
    }

    [Test]
    public void InvalidParametersAreNoOpLikeLegacyStep()
    {
        var p = Params();
        // Zero mass makes the parameters invalid; both paths must then produce the same result and
        // an all-zero effort.
        p.MassKg = 0f;
        // A fresh valid Params() builds the state, so only the integrators see the zero mass.
        var state = State(0f, 0f, new Vector2(5f, 0f), -1, Params());
        var before = state;
        var control = new ShipControl { Thrust = 1f };

        ShipIntegrator.Step(ref state, in control, in p, CPrime, Dt);
        ResolvedShipEffort effort = ShipIntegrator.ResolveEffort(in before, in control, in p, Dt);
        ShipIntegrator.StepResolved(ref before, in effort, in p, CPrime, Dt);

        AssertBitwise(state, before, "guard");
        Assert.That(effort.ForceWorldN.X, Is.EqualTo(0f));
        Assert.That(effort.TorqueNm, Is.EqualTo(0f));
        // Under the guard, NextTurnDir keeps the current -1.
        Assert.That(effort.NextTurnDir, Is.EqualTo(-1));
    }
}
