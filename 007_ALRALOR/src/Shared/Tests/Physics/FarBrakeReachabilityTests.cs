/*
 * Simulates a catalog ship flying along +X toward a dock at the origin, and checks that braking
 * from a given start distance brings it into the dock zone at or below the dock speed threshold.
 * Both tests call Simulate, which steps FlightAssistLaw and ShipIntegrator at 30 ticks per second
 * through a reaction phase, a braking phase and a coast, then returns a Run summary. The first
 * test takes tabulated start distances and the default c′ of 3000. The second test derives the
 * start distance in closed form and runs with a c′ of 5000.
 */
using NUnit.Framework;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Physics;

/// <summary>
/// Class-wide AC-08: корабль класса «Стриж» стартует с расстояния D_min до
/// причала. Первую секунду (реакция) газ держится или отпущен, затем включается
/// тормоз. Когда скорость падает до порога 5 м/с, тормоз отпускается и FA
/// выключается. Дальше корабль идёт по инерции к причалу, и в причале его
/// скорость не должна превышать порог.
/// </summary>
[TestFixture]
public class FarBrakeReachabilityTests
{
    /// <summary>
    /// Default tick cap for Simulate; at a Dt of 1/30 s this is 60000 ticks.
    /// </summary>
    private const float SimulationLimitSeconds = 2000f;
    private const float Dt = 1f / 30f;
    /// <summary>
    /// Default c′ passed to RelativisticMath and ShipIntegrator; the analytic test overrides it
    /// with 5000.
    /// </summary>
    private const float CPrime = 3000f;
    /// <summary>
    /// The ship counts as inside the dock zone once its distance from the origin is this value or
    /// less.
    /// </summary>
    private const float DockRadiusM = 500f;
    /// <summary>
    /// Serves both as the speed at which the brake is released and as the highest speed allowed
    /// inside the dock zone.
    /// </summary>
    private const float DockSpeedThresholdMps = 5f;
    /// <summary>
    /// Simulate rounds this to 30 reaction ticks.
    /// </summary>
    private const float ReactionSeconds = 1f;

    /// <summary>
    /// Arguments are start speed, mass factor, FA flag, held thrust and start distance; every case
    /// with held thrust runs with FA off, and the start distance grows with both speed and mass.
    /// </summary>
    [TestCase(500f, 1f, true, false, 6800f)]
    [TestCase(500f, 1f, false, false, 6800f)]
    [TestCase(1000f, 1f, true, false, 25500f)]
    [TestCase(1000f, 1f, false, false, 25500f)]
    [TestCase(500f, 2f, true, false, 12500f)]
    [TestCase(500f, 2f, false, false, 12500f)]
    [TestCase(1000f, 2f, true, false, 50000f)]
    [TestCase(1000f, 2f, false, false, 50000f)]
    [TestCase(1500f, 1f, true, false, 61500f)]
    [TestCase(1500f, 1f, false, false, 61500f)]
    [TestCase(2000f, 1f, true, false, 133000f)]
    [TestCase(2000f, 1f, false, false, 133000f)]
    [TestCase(2700f, 1f, true, false, 497000f)]
    [TestCase(2700f, 1f, false, false, 497000f)]
    [TestCase(1500f, 2f, true, false, 120500f)]
    [TestCase(1500f, 2f, false, false, 120500f)]
    [TestCase(2000f, 2f, true, false, 263500f)]
    [TestCase(2000f, 2f, false, false, 263500f)]
    [TestCase(2700f, 2f, true, false, 990500f)]
    [TestCase(2700f, 2f, false, false, 990500f)]
    [TestCase(250f, 1f, false, true, 3000f)]
    [TestCase(500f, 1f, false, true, 8000f)]
    [TestCase(1000f, 1f, false, true, 27500f)]
    [TestCase(1500f, 1f, false, true, 65000f)]
    [TestCase(2000f, 1f, false, true, 138000f)]
    [TestCase(2700f, 1f, false, true, 504000f)]
    [TestCase(250f, 2f, false, true, 4300f)]
    [TestCase(500f, 2f, false, true, 13500f)]
    [TestCase(1000f, 2f, false, true, 50500f)]
    [TestCase(1500f, 2f, false, true, 124000f)]
    [TestCase(2000f, 2f, false, true, 268500f)]
    [TestCase(2700f, 2f, false, true, 997500f)]
    public void AC08_FromDmin_ReactionBrakeThenCoast_EntersDockZoneAtDockSpeed(
        float speedMps,
        float massFactor,
        bool faOn,
        bool thrustHeld,
        float dMinM)
    {
        // Uses the default c′ and time limit.
        var run = Simulate(speedMps, massFactor, faOn, thrustHeld, dMinM);
        string name = $"{speedMps} м/с, масса ×{massFactor}, FA {(faOn ? "ON" : "OFF")}, " +
            $"газ {(thrustHeld ? "держится" : "отпущен")}, D_min {dMinM} м";

        // If the brake was never released, ReleaseDistanceM is NaN, so the printed margin is NaN
        // too.
        TestContext.Out.WriteLine(
            $"{name}: тормоз отпущен за {run.ReleaseDistanceM - DockRadiusM:F0} м до причала, " +
            $"вход в причал через {run.EntrySeconds:F0} с на {run.EntrySpeedMps:F2} м/с");

        // The ship must first slow to the threshold outside the zone, then enter the zone within
        // the time limit, then stay at or below the threshold there.
        Assert.That(run.SlowBeforeDockZone, Is.True,
            $"{name}: скорость не упала до порога снаружи причала");
        Assert.That(run.EnteredDockZone, Is.True,
            $"{name}: корабль не вошёл в причал за отведённое время");
        Assert.That(run.MaxSpeedInsideDockZoneMps, Is.LessThanOrEqualTo(DockSpeedThresholdMps),
            $"{name}: в причале {run.MaxSpeedInsideDockZoneMps:F2} м/с");
    }

    /// <summary>
    /// Speeds reach 4950 m/s, close to the c′ of 5000, where the Lorentz factor is about 7.09.
    /// </summary>
    [TestCase(500f, 1f, true, false)]
    [TestCase(2000f, 2f, true, false)]
    [TestCase(4500f, 1f, false, false)]
    [TestCase(4500f, 2f, false, true)]
    [TestCase(4950f, 1f, false, false)]
    public void Release0301_BrakeFromAnalyticDistance_ReachesDockSafely(
        float speed,
        float massFactor,
        bool faOn,
        bool thrustHeld)
    {
        // With massFactor 2 these constants halve; for example, engineAcceleration becomes 11.8.
        double engineAcceleration = 23.6 / massFactor;
        double thrustVelocityPerSecond = thrustHeld ? 59f / massFactor : 0f;
        // 2.5e7 is 5000 squared, matching the c′ of 5000 passed to Simulate, so this is the
        // Lorentz factor of the start speed; for 500 m/s it is 1/sqrt(0.99), about 1.00504.
        double gamma = 1.0 / System.Math.Sqrt(1.0 - (speed * speed) / 2.5e7);
        // Gamma times speed over 5000; about 0.1005 for 500 m/s.
        double frozenBrakeTime = gamma * speed / 5000.0;
        // Held thrust adds its per-second value over the reaction second, divided by 5000 like the
        // first term; with thrust released this equals frozenBrakeTime.
        double remainingVelocity = frozenBrakeTime + thrustVelocityPerSecond * ReactionSeconds / 5000.0;
        // sqrt(1 + u²) of the value after the reaction second; about 1.00504 in the 500 m/s
        // example.
        double hyperbolicDistance = System.Math.Sqrt(1.0 + remainingVelocity * remainingVelocity);
        // In the 500 m/s, massFactor 1 example this is 5000 · 0.201 / 2.010, about 500 m.
        double brakeStoppingDistance = 5000.0 * (frozenBrakeTime + remainingVelocity) /
            (gamma + hyperbolicDistance);
        // 0.999999 is 1 − 5²/5000², so this is the Lorentz factor at the 5 m/s dock threshold.
        double coastConstant = 1.0 / System.Math.Sqrt(0.999999);
        // For 500 m/s, massFactor 1 and no thrust: 500 + 500 + 3e7 · (1.00504 − 1.0000005) / 23.6
        // ≈ 500 + 500 + 6400, roughly 7400 m.
        float dMinM = (float)(DockRadiusM + brakeStoppingDistance +
            3e7 * (hyperbolicDistance - coastConstant) / engineAcceleration);

        // Sums three parts: the time to shed remainingVelocity at engineAcceleration; twice dMinM
        // divided by the threshold minus one tick's velocity gain (5 − 23.6/30 ≈ 4.21 for
        // massFactor 1); and 1000 s of margin. This bound replaces the default 2000 s.
        float limitSeconds = (float)(5000.0 * remainingVelocity / engineAcceleration +
            2f * dMinM / (DockSpeedThresholdMps - engineAcceleration * Dt) +
            1000.0);
        // Passing 5000f as c′ makes the simulation match the formulas above.
        var run = Simulate(speed, massFactor, faOn, thrustHeld, dMinM, 5000f, limitSeconds);
        TestContext.Out.WriteLine(
            $"slow={run.SlowBeforeDockZone} entered={run.EnteredDockZone} " +
            $"release={run.ReleaseDistanceM} speed={run.MaxSpeedInsideDockZoneMps} time={run.EntrySeconds}");
        Assert.That(run.SlowBeforeDockZone, Is.True);
        Assert.That(run.EnteredDockZone, Is.True);
        Assert.That(run.MaxSpeedInsideDockZoneMps,
            Is.LessThanOrEqualTo(DockSpeedThresholdMps));
        TestContext.Out.WriteLine(
            $"c′={5000} v={speed} mass×{massFactor} thrust={thrustHeld}: " +
            $"d={dMinM}, entry={run.EntrySpeedMps}, t={run.EntrySeconds}");
    }

    /// <summary>
    /// Result of one Simulate run; ReleaseDistanceM, EntrySeconds and EntrySpeedMps stay NaN when
    /// their event never happened, and MaxSpeedInsideDockZoneMps stays 0 if the zone was never
    /// entered.
    /// </summary>
    private readonly struct Run
    {
        public Run(
            bool slowBefore,
            bool entered,
            float maxInside,
            float releaseDistance,
            float entrySeconds,
            float entrySpeed)
        {
            SlowBeforeDockZone = slowBefore;
            EnteredDockZone = entered;
            MaxSpeedInsideDockZoneMps = maxInside;
            ReleaseDistanceM = releaseDistance;
            EntrySeconds = entrySeconds;
            EntrySpeedMps = entrySpeed;
        }

        public bool SlowBeforeDockZone { get; }
        public bool EnteredDockZone { get; }
        public float MaxSpeedInsideDockZoneMps { get; }
        public float ReleaseDistanceM { get; }
        public float EntrySeconds { get; }
        public float EntrySpeedMps { get; }
    }

    /// <summary>
    /// Первую секунду (реакция) газ держится по флагу, затем тормоз работает
    /// до падения скорости к порогу причала. После этого тормоз отпускается,
    /// FA выключается и корабль идёт к причалу по инерции.
    /// </summary>
    private static Run Simulate(
        float speedMps,
        float massFactor,
        bool faOn,
        bool thrustHeld,
        float startDistanceM,
        float cPrime = CPrime,
        float limitSeconds = SimulationLimitSeconds)
    {
        var config = ShipCatalogTestData.CanonStrizh();
        // Dry mass in tonnes is converted to kilograms and scaled by massFactor, and inertia is
        // recomputed from that mass.
        float mass = config.Hull.DryMass_t * 1000f * massFactor;
        float inertia = ShipParamsBuilder.ComputeInertiaKgm2(
            mass, config.Geometry.Length_m, config.Geometry.Width_m);
        var shipParams = ShipParamsBuilder.Build(config, mass, inertia);
        var faParams = ShipParamsBuilder.BuildFlightAssist(config);
        var velocity = new Vector2(speedMps, 0f);
        // The ship starts startDistanceM out on the negative X axis, moving toward the origin; its
        // momentum is derived from the same velocity, mass and c′, so the two fields agree.
        var state = new ShipKinematicState
        {
            Position = new Vector2(-startDistanceM, 0f),
            Rotation = 0f,
            LinearMomentum = RelativisticMath.VelocityToMomentum(velocity, mass, cPrime),
            LinearVelocity = velocity
        };

        // Rounding rather than truncating keeps this at 30 even if the float quotient lands
        // slightly below 30.
        int reactionTicks = (int)System.MathF.Round(ReactionSeconds / Dt);
        // Truncated toward zero; 2000 s gives 60000 ticks.
        int maxTicks = (int)(limitSeconds / Dt);
        bool brakeReleased = false;
        bool slowBefore = false;
        bool entered = false;
        float maxInside = 0f;
        float releaseDistance = float.NaN;
        float entrySeconds = float.NaN;
        float entrySpeed = float.NaN;

        for (int tick = 0; tick < maxTicks; tick++)
        {
            // Motion runs along +X toward the origin, so distance is the negated X position and
            // the X velocity is the speed toward the dock.
            float distance = -state.Position.X;
            float towardDockX = state.LinearVelocity.X;
            // Entry time and speed are recorded once. The peak speed magnitude updates on every
            // tick inside the zone until the ship reaches the origin; a ship that never gets there
            // runs on to maxTicks.
            if (distance <= DockRadiusM)
            {
                if (!entered)
                {
                    entered = true;
                    entrySeconds = tick * Dt;
                    entrySpeed = towardDockX;
                }
                maxInside = System.MathF.Max(maxInside, state.LinearVelocity.Magnitude);
                if (distance <= 0f)
                    break;
            }
            else if (towardDockX <= DockSpeedThresholdMps)
            {
                // Set on any tick outside the zone at or below the threshold, including a ship
                // that has stopped or reversed.
                slowBefore = true;
            }

            // Release happens at most once, only after the reaction phase, and can also happen
            // inside the zone; releaseDistance is the distance at that tick.
            if (tick >= reactionTicks && !brakeReleased && towardDockX <= DockSpeedThresholdMps)
            {
                brakeReleased = true;
                releaseDistance = distance;
            }

            // Braking is requested as StrafeY −1 from the end of the reaction phase until release;
            // during the reaction phase only thrust is set, and only when thrustHeld.
            bool autopilotBrake = tick >= reactionTicks && !brakeReleased;
            bool engineReaction = tick < reactionTicks;
            var command = new ShipControl
            {
                Thrust = engineReaction && thrustHeld ? 1f : 0f,
                StrafeX = 0f,
                StrafeY = autopilotBrake ? -1f : 0f,
                YawKind = YawCommandKind.TorqueFraction,
                YawInput = 0f,
                YawHeadingRad = 0f
            };

            // FA is disabled from the release tick onward even in faOn runs, so the coast is
            // unassisted; the returned Thrust and StrafeX replace the command's values, while
            // StrafeY keeps the brake request.
            var linear = FlightAssistLaw.Apply(
                in command,
                state.LinearVelocity,
                state.Rotation,
                in shipParams,
                in faParams,
                Dt,
                faEnabled: faOn && !brakeReleased);
            command.Thrust = linear.Thrust;
            command.StrafeX = linear.StrafeX;

            // Advances the state in place with the same c′ used to build the initial momentum.
            ShipIntegrator.Step(ref state, in command, in shipParams, cPrime, Dt);
        }

        // A run that ends at maxTicks still returns whatever flags and values were set so far.
        return new Run(slowBefore, entered, maxInside, releaseDistance, entrySeconds, entrySpeed);
    }
}
