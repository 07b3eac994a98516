/*
 * Serializes flight-step inputs, ship parameters and per-tick results into string rows that
 * round-trip exactly, replays recorded parity vectors through F2FlightStep.Step, and compares the
 * produced rows with the expected ones. A replay builds the profile and initial state from the
 * vector. For each row it builds a step input, runs one step, writes the pilot input and outputs
 * into a new row with WriteInput and WriteOutput, and applies any restart intent before the next
 * tick. Replay threads the engine's own state through every tick, whereas ReplayAnchored restarts
 * kinematics from each previous expected row. CompareAnchored bounds each field's difference in
 * float32 ulps of a per-field scale, while Compare uses one relative tolerance for all fields.
 */
using System.Globalization;
using System.Linq;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

public static class F2ParityTrace
{
    public const double Float32Epsilon = 1.1920928955078125e-07; // 2^-23 (float ULP around 1)
    public const double UnityParityUlps = 4.0;

    /// <summary>
    /// Formats with the round-trip "R" specifier and the invariant culture, so the text parses back
    /// through F or D to the same value whatever the machine's locale.
    /// </summary>
    public static string N(float v) => v.ToString("R", CultureInfo.InvariantCulture);
    public static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// F and D accept sign and exponent forms under NumberStyles.Float; the comparisons read every
    /// numeric field with D, so a float written by N is compared as the double nearest its shortest
    /// decimal text.
    /// </summary>
    public static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
    public static double D(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Flattens the nominal ship parameters, assist limits and hull figures into the string record;
    /// the overload below parses them back as floats, so each float value comes back unchanged.
    /// </summary>
    public static F2ParityTtx Ttx(F2FlightTtx ttx)
    {
        ShipParams n = ttx.Nominal;
        FlightAssistParams a = ttx.Assist;
        return new F2ParityTtx
        {
            thrustForwardN = N(n.ThrustForwardN), thrustReverseN = N(n.ThrustReverseN), thrustLateralN = N(n.ThrustLateralN),
            yawAccel = N(n.YawAccelRadPerSec2), yawTorqueInertia = N(n.YawTorqueInertiaKgm2), omegaMax = N(n.YawOmegaMaxRadPerSec),
            stopTime = N(n.YawStopTimeS), courseEps = N(n.YawCourseEpsRad), antipodeEps = N(n.YawAntipodeEpsRad),
            speedForward = N(a.SpeedLimitForwardMps), speedReverse = N(a.SpeedLimitReverseMps), speedLateral = N(a.SpeedLimitLateralMps),
            crewG = N(a.CrewGLimitLinearG), comfortBraking = N(a.ComfortableBrakingTimeS), emergencyBraking = N(a.EmergencyBrakingTimeS),
            lateralDamping = N(a.ComfortableLateralDampingAccelMps2), coastDeadzone = N(a.CoastDeadzoneMps),
            baseMassKg = N(ttx.BaseMassKg), lengthM = N(ttx.LengthM), widthM = N(ttx.WidthM),
        };
    }

    public static F2FlightTtx Ttx(F2ParityTtx t) => new()
    {
        Nominal = new ShipParams
        {
            ThrustForwardN = F(t.thrustForwardN), ThrustReverseN = F(t.thrustReverseN), ThrustLateralN = F(t.thrustLateralN),
            YawAccelRadPerSec2 = F(t.yawAccel), YawTorqueInertiaKgm2 = F(t.yawTorqueInertia), YawOmegaMaxRadPerSec = F(t.omegaMax),
            YawStopTimeS = F(t.stopTime), YawCourseEpsRad = F(t.courseEps), YawAntipodeEpsRad = F(t.antipodeEps),
        },
        Assist = new FlightAssistParams
        {
            SpeedLimitForwardMps = F(t.speedForward), SpeedLimitReverseMps = F(t.speedReverse), SpeedLimitLateralMps = F(t.speedLateral),
            CrewGLimitLinearG = F(t.crewG), ComfortableBrakingTimeS = F(t.comfortBraking), EmergencyBrakingTimeS = F(t.emergencyBraking),
            ComfortableLateralDampingAccelMps2 = F(t.lateralDamping), CoastDeadzoneMps = F(t.coastDeadzone),
        },
        BaseMassKg = F(t.baseMassKg), LengthM = F(t.lengthM), WidthM = F(t.widthM),
    };

    /// <summary>
    /// heading records only whether the yaw command is HeadingTarget; Input maps false back to
    /// TorqueFraction, so the round trip keeps just these two kinds.
    /// </summary>
    public static void WriteInput(F2ParityRow row, F2PilotInput pilot)
    {
        ShipControl c = pilot.Raw;
        row.thrust = N(c.Thrust);
        row.strafeX = N(c.StrafeX); row.strafeY = N(c.StrafeY);
        row.yawInput = N(c.YawInput); row.yawHeadingRad = N(c.YawHeadingRad);
        row.heading = c.YawKind == YawCommandKind.HeadingTarget;
        row.fa = pilot.FlightAssistEnabled;
        row.lost = pilot.ControlLost;
    }

    public static F2PilotInput Input(F2ParityRow row) => new()
    {
        Raw = new ShipControl
        {
            Thrust = F(row.thrust), StrafeX = F(row.strafeX), StrafeY = F(row.strafeY),
            YawKind = row.heading ? YawCommandKind.HeadingTarget : YawCommandKind.TorqueFraction,
            YawInput = F(row.yawInput), YawHeadingRad = F(row.yawHeadingRad),
        },
        FlightAssistEnabled = row.fa,
        ControlLost = row.lost,
    };

    /// <summary>
    /// Fills the result columns of a row from one step's outputs. latched is false when no adapter
    /// is passed, and the wear columns are written only when both a durability state and a module
    /// id are given; otherwise they keep whatever the row already held.
    /// </summary>
    public static void WriteOutput(
        F2ParityRow row,
        ShipKinematicState k,
        float massKg,
        float inertiaKgm2,
        GovernorStateV03 g,
        ResolvedShipEffort e,
        EnergyAmountV03[] actual,
        F2AdapterStateV1 adapter = null,
        F2ModuleDurabilityStateV1 durability = null,
        string wearModule = null,
        F2EffortBranch branch = default)
    {
        row.lateralTerminal = branch.LateralTerminal;
        row.yawTerminal = branch.YawTerminal;
        row.latched = adapter is { GeneratorLatched: true };
        if (durability != null && wearModule != null) WriteWear(row, durability.Module(wearModule));
        row.forceX = N(e.ForceWorldN.X); row.forceY = N(e.ForceWorldN.Y);
        row.bodyThrust = N(e.BodyThrustN); row.bodyStrafe = N(e.BodyStrafeN);
        row.torque = N(e.TorqueNm);
        row.turnDir = k.TurnDir;
        row.posX = N(k.Position.X); row.posY = N(k.Position.Y);
        row.rotation = N(k.Rotation);
        row.velX = N(k.LinearVelocity.X); row.velY = N(k.LinearVelocity.Y);
        row.omega = N(k.AngularVelocity);
        row.momX = N(k.LinearMomentum.X); row.momY = N(k.LinearMomentum.Y);
        row.angMom = N(k.AngularMomentum);
        row.massKg = N(massKg); row.inertiaKgm2 = N(inertiaKgm2);
        row.governorTick = N(g.tickIndex);
        // Single throws unless the governor holds exactly one resource entry with the id
        // fuel-main.
        row.fuelKg = N(g.resourceMassKg.Single(x => x.id == "fuel-main").massKg);
        row.chargeJ = N(g.electricalChargeJ);
        row.shipEnergyJ = N(g.shipEnergyJ);
        row.rngState = N(g.rng.state);
        // A null actual array counts as empty, so an absent module id yields 0; two entries with
        // the same id make Single throw.
        double Work(string id) => (actual ?? System.Array.Empty<EnergyAmountV03>()).Where(x => x.id == id).Select(x => x.energyJ).DefaultIfEmpty(0).Single();
        row.actualForward = N(Work("prop-forward")); row.actualReverse = N(Work("prop-reverse"));
        row.actualLateral = N(Work("prop-lateral")); row.actualYaw = N(Work("prop-yaw"));
    }

    private static void WriteWear(F2ParityRow row, F2ModuleWearStateV1 m)
    {
        row.wearR = N(m.R);
        row.wearEquivalentS = N(m.OperationEquivalentS);
        row.wearAccumulatorS = N(m.FailureAccumulatorS);
        row.wearStatus = (int)m.Durability;
        row.wearLastResult = (int)m.LastAttemptResult;
        row.wearDraws = m.RngDraws;
        row.wearRngState = m.RngState;
        row.wearNextAttempt = m.NextAttemptTick;
        row.wearLastAttemptTick = m.LastAttemptTick;
        row.wearArmed = m.RestartArmed;
    }

    /// <summary>
    /// The indexer inside the initializer adds the wear rate to the WearById dictionary the new
    /// options already carry, keyed by the vector's wear module.
    /// </summary>
    public static F2SyntheticFlightProfiles.DurabilityOptions WearOptions(F2ParityVectors v) => new()
    {
        TauFailS = D(v.tauFailS),
        TauRestartS = D(v.tauRestartS),
        WearById = { [v.wearModule] = D(v.wearPerEquivalentS) },
    };

    public static F2ModuleDurabilityStateV1 ApplyIntent(F2ParityRow row, F2FlightProfile profile, F2ModuleDurabilityStateV1 durability)
    {
        // A sequence of zero or below means the row carries no restart intent, so the durability
        // state passes through untouched.
        if (row.restartSequence <= 0) return durability;
        F2RestartIntentResult result = F2ModuleDurability.SubmitRestart(durability, profile.Durability, row.restartModule, row.restartSequence, out F2ModuleDurabilityStateV1 next, out _);
        // Any result other than Queued stops the replay with an exception naming the result, so a
        // refused intent cannot silently produce a different durability history.
        if (result != F2RestartIntentResult.Queued) throw new System.InvalidOperationException("намерение RESTART вектора не принято: " + result);
        return next;
    }

    public static F2FlightState InitialState(F2ParityVectors v, F2FlightProfile profile)
    {
        // Production vectors start from the fuel mass and charge stored in the vector; other
        // vectors use the synthetic start, with or without a generator.
        GovernorStateV03 governor = v.production
            ? F2SyntheticFlightProfiles.ProductionState(profile.Governor, ProductionOptions(v))
            : F2SyntheticFlightProfiles.InitialState(profile.Governor, new F2SyntheticFlightProfiles.Options { WithGenerator = v.withGenerator });
        // The start R goes into the governor's module before the durability state is built from
        // it, so both see the same value; Single throws unless exactly one module carries the wear
        // id.
        if (v.wear) governor.moduleStateById.Single(m => m.id == v.wearModule).durabilityR = D(v.startR);
        // checked makes the seed conversion throw OverflowException when the value lies outside
        // the uint range instead of wrapping.
        F2ModuleDurabilityStateV1 durability = F2ModuleDurabilityStateV1.Initial(profile, governor, checked((uint)governor.rng.seed));
        // The first state takes kinematics, mass and inertia from the vector's initial row and
        // gets a fresh adapter, because Anchor receives null for it.
        return Anchor(v, v.initial, F2ModuleDurability.Project(durability, governor), null, durability);
    }

    private static F2SyntheticFlightProfiles.ProductionOptions ProductionOptions(F2ParityVectors v) => new()
    {
        WithCooler = false, FuelKg = D(v.fuelKg), ChargeJ = D(v.chargeJ),
    };

    /// <summary>
    /// Branches on v.production and reuses ProductionOptions or the same Options as InitialState,
    /// so the profile matches the governor built there; durability options are attached only for
    /// wear vectors.
    /// </summary>
    public static F2FlightProfile Profile(F2ParityVectors v) => v.production
        ? F2SyntheticFlightProfiles.ProductionFlight(
            ProductionOptions(v),
            onSoc: 0.9,
            offSoc: 1.0,
            coolerW: 0.0,
            durability: v.wear ? WearOptions(v) : null)
        : F2SyntheticFlightProfiles.Flight(new F2SyntheticFlightProfiles.Options { WithGenerator = v.withGenerator }, withYaw: true);

    /// <summary>
    /// Rebuilds a flight state from the text of one row: position, rotation, momenta, velocities,
    /// mass and inertia are parsed as floats, governor and durability come from the caller, and a
    /// null adapter is replaced by the initial one for the governor's profile revision.
    /// </summary>
    public static F2FlightState Anchor(F2ParityVectors v, F2ParityRow row, GovernorStateV03 governor, F2AdapterStateV1 adapter, F2ModuleDurabilityStateV1 durability) => new()
    {
        ShipInstanceId = v.instanceId,
        Governor = governor,
        Adapter = adapter ?? F2AdapterStateV1.Initial(governor.profileRevision),
        Durability = durability,
        MassKg = F(row.massKg),
        InertiaKgm2 = F(row.inertiaKgm2),
        Kinematics = new ShipKinematicState
        {
            Position = new ALRALOR.Shared.Math.Vector2(F(row.posX), F(row.posY)),
            Rotation = F(row.rotation), TurnDir = row.turnDir,
            LinearMomentum = new ALRALOR.Shared.Math.Vector2(F(row.momX), F(row.momY)), AngularMomentum = F(row.angMom),
            LinearVelocity = new ALRALOR.Shared.Math.Vector2(F(row.velX), F(row.velY)), AngularVelocity = F(row.omega),
        },
    };

    /// <summary>
    /// Ttx, CPrime and DeltaTime are parsed from the vector on every call, and the requested mode
    /// is always Normal, so every tick of a vector steps with the same parameters.
    /// </summary>
    public static F2FlightStepInput StepInput(F2ParityVectors v, F2FlightProfile profile, F2FlightState state, F2ParityRow row) =>
        new()
        {
            Profile = profile,
            State = state,
            ExpectedShipInstanceId = v.instanceId,
            Pilot = Input(row),
            Ttx = Ttx(v.ttx),
            CPrime = F(v.cPrime),
            DeltaTime = F(v.deltaTime),
            Environment = F2SyntheticFlightProfiles.Environment(),
            RequestedMode = "Normal",
        };

    /// <summary>
    /// Free-running replay: each tick steps from the engine's own previous state, so any deviation
    /// carries forward and can grow over the run.
    /// </summary>
    public static F2ParityRow[] Replay(F2ParityVectors v)
    {
        F2FlightProfile profile = Profile(v);
        F2FlightState state = InitialState(v, profile);
        var actual = new System.Collections.Generic.List<F2ParityRow>();
        foreach (F2ParityRow row in v.rows)
        {
            // The step is given a fork of the current state rather than the state object itself.
            var result = F2FlightStep.Step(StepInput(v, profile, state.Fork(), row));
            var next = new F2ParityRow { tick = row.tick };
            // Input columns are rebuilt by parsing and reformatting the expected row, so they
            // match its text whenever that text was written in round-trip form.
            WriteInput(next, Input(row));
            WriteOutput(
                next,
                result.Next.Kinematics,
                result.Next.MassKg,
                result.Next.InertiaKgm2,
                result.Next.Governor,
                result.Effort,
                result.ActualJ,
                result.Next.Adapter,
                result.Next.Durability,
                v.wearModule,
                result.EffortBranch);
            // The restart columns are copied across so that WearDiscreteEqual compares like with
            // like.
            next.restartModule = row.restartModule;
            next.restartSequence = row.restartSequence;
            actual.Add(next);
            state = result.Next;
            // The row's restart intent is applied after its own step, so it first affects the next
            // tick.
            state.Durability = ApplyIntent(row, profile, state.Durability);
        }

        return actual.ToArray();
    }

    /// <summary>
    /// Anchored replay: kinematics, mass and inertia restart every tick from the previous expected
    /// row, the initial row for the first tick, while governor, adapter and durability carry over
    /// from the engine's results. Position or velocity error from one tick therefore does not feed
    /// into the next, and each row measures a single step.
    /// </summary>
    public static F2ParityRow[] ReplayAnchored(F2ParityVectors v)
    {
        F2FlightProfile profile = Profile(v);
        F2FlightState initial = InitialState(v, profile);
        GovernorStateV03 governor = initial.Governor;
        F2AdapterStateV1 adapter = initial.Adapter;
        F2ModuleDurabilityStateV1 durability = initial.Durability;
        F2ParityRow previous = v.initial;
        var actual = new System.Collections.Generic.List<F2ParityRow>();
        foreach (F2ParityRow row in v.rows)
        {
            var result = F2FlightStep.Step(StepInput(v, profile, Anchor(v, previous, governor, adapter, durability).Fork(), row));
            var next = new F2ParityRow { tick = row.tick };
            WriteInput(next, Input(row));
            WriteOutput(
                next,
                result.Next.Kinematics,
                result.Next.MassKg,
                result.Next.InertiaKgm2,
                result.Next.Governor,
                result.Effort,
                result.ActualJ,
                result.Next.Adapter,
                result.Next.Durability,
                v.wearModule,
                result.EffortBranch);
            next.restartModule = row.restartModule;
            next.restartSequence = row.restartSequence;
            actual.Add(next);
            governor = result.Next.Governor;
            adapter = result.Next.Adapter;
            durability = ApplyIntent(row, profile, result.Next.Durability);
            previous = row;
        }
        return actual.ToArray();
    }

    /// <summary>
    /// Runs the same comparison and discards the description of the worst field.
    /// </summary>
    public static System.Collections.Generic.List<string> CompareAnchored(
        F2ParityVectors v,
        F2ParityRow[] actual,
        double ulps) =>
        CompareAnchored(v, actual, ulps, out _);

    /// <summary>
    /// Checks each row against the vector under a ulp bound scaled per field, returning one message
    /// per failure and setting worst to the field and tick with the largest ulp ratio, or leaving
    /// exact when nothing differs beyond its floor.
    /// </summary>
    public static System.Collections.Generic.List<string> CompareAnchored(
        F2ParityVectors v,
        F2ParityRow[] actual,
        double ulps,
        out string worst)
    {
        var errors = new System.Collections.Generic.List<string>();
        worst = "exact";
        double worstUlp = 0.0;
        // Rows cannot be paired when the counts differ, so this single error is returned.
        if (v.rows.Length != actual.Length)
        {
            errors.Add($"rows {v.rows.Length} != {actual.Length}");
            return errors;
        }

        F2FlightTtx ttx = Ttx(v.ttx);
        double deltaTime = F(v.deltaTime);
        // Force fields are scaled by the largest nominal thrust, and torque by yaw acceleration
        // times yaw inertia, multiplied in double.
        double forceNominal = System.Math.Max(ttx.Nominal.ThrustForwardN,
            System.Math.Max(ttx.Nominal.ThrustReverseN, ttx.Nominal.ThrustLateralN));
        double torqueNominal = (double)ttx.Nominal.YawAccelRadPerSec2
                               * ttx.Nominal.YawTorqueInertiaKgm2;
        // Every public string field is treated as a numeric column; restartModule is excluded
        // later by Numeric.
        System.Reflection.FieldInfo[] floats = typeof(F2ParityRow).GetFields()
            .Where(f => f.FieldType == typeof(string)).ToArray();
        for (int k = 0; k < v.rows.Length; k++)
        {
            F2ParityRow e = v.rows[k], a = actual[k];
            F2ParityRow previous = k == 0 ? v.initial : v.rows[k - 1];
            // The terminal flags are not compared here; they are read from the expected row only
            // to choose the force and torque scales.
            if (e.tick != a.tick || e.turnDir != a.turnDir || e.heading != a.heading ||
                e.fa != a.fa || e.lost != a.lost || e.latched != a.latched ||
                !WearDiscreteEqual(e, a))
                errors.Add($"tick {e.tick}: discrete fields differ");
            double forceScale = ForceScale(e, previous, forceNominal, deltaTime);
            double torqueScale = TorqueScale(e, previous, torqueNominal, deltaTime);
            foreach (System.Reflection.FieldInfo f in floats)
            {
                if (!Numeric(f, e, a, errors)) continue;
                double x = D((string)f.GetValue(e)!);
                double y = D((string)f.GetValue(a)!);
                // Scale estimates the magnitude of the quantities a field is computed from. Input
                // fields and counters get 0 and must match exactly, the default adds the expected
                // value to the previous row's value, and wearR also adds its distance from the
                // vector's start R.
                double scale = f.Name switch
                {
                    "forceX" or "forceY" or "bodyThrust" or "bodyStrafe" => forceScale,
                    "torque" => torqueScale,
                    "actualForward" => Work("prop-forward", ttx.Nominal.ThrustForwardN, forceScale),
                    "actualReverse" => Work("prop-reverse", ttx.Nominal.ThrustReverseN, forceScale),
                    "actualLateral" => Work("prop-lateral", ttx.Nominal.ThrustLateralN, forceScale),
                    "actualYaw" => Work("prop-yaw", torqueNominal, torqueScale),
                    "wearR" => System.Math.Abs(x) + System.Math.Abs(D(previous.wearR))
                               + System.Math.Abs(D(v.startR) - x),
                    "thrust" or "yawHeadingRad" or "governorTick" or "rngState" or "yawInput"
                        or "strafeX" or "strafeY" => 0.0,
                    _ => System.Math.Abs(x) + System.Math.Abs(D((string)f.GetValue(previous)!)),
                };
                // With ulps of zero no floor applies, so fuel, charge and energy columns must also
                // match exactly; otherwise a difference within the conservation tolerance passes
                // and is left out of worst.
                double floor = ulps > 0.0 ? AbsoluteFloor(f.Name) : 0.0;
                if (System.Math.Abs(x - y) <= floor) continue;
                if (x != y)
                {
                    // Example: scale 1000 and a difference of 2.4e-4 give 2.4e-4 / (1.19e-7 ×
                    // 1000) ≈ 2.01 ulp; a differing field with zero scale counts as infinitely
                    // many.
                    double value = scale > 0.0
                        ? System.Math.Abs(x - y) / (Float32Epsilon * scale)
                        : double.PositiveInfinity;
                    if (value > worstUlp)
                    {
                        worstUlp = value;
                        worst = $"{f.Name}@{e.tick} = {value.ToString("0.###", CultureInfo.InvariantCulture)} ulp";
                    }
                }
                // A field fails when its difference exceeds ulps float32 epsilons of its scale or is
                // not a number; a zero scale means only an exact match passes, since the bound is
                // then zero.
                if (!x.Equals(y) && !(System.Math.Abs(x - y) <= ulps * Float32Epsilon * scale))
                    errors.Add($"tick {e.tick} {f.Name}: {N(x)} != {N(y)} (bound {N(ulps * Float32Epsilon * scale)})");
            }
        }

        return errors;
    }

    /// <summary>
    /// Outside the lateral terminal branch the bound uses nominal thrust. Inside it, force may
    /// reach what cancels the previous row's velocity in one step, mass × speed / dt; for example
    /// 1000 kg at 3 m/s with dt 1/30 gives 90000 N, which replaces a 50000 N nominal.
    /// </summary>
    public static double ForceScale(F2ParityRow e, F2ParityRow p, double forceNominal, double dt)
    {
        if (!e.lateralTerminal) return forceNominal;
        double v = System.Math.Sqrt(D(p.velX) * D(p.velX) + D(p.velY) * D(p.velY));
        return System.Math.Max(forceNominal, D(p.massKg) * v / dt);
    }

    /// <summary>
    /// Same rule for yaw: in the terminal branch the scale grows to inertia × |omega| / dt from the
    /// previous row whenever that exceeds the nominal torque.
    /// </summary>
    public static double TorqueScale(F2ParityRow e, F2ParityRow p, double torqueNominal, double dt)
    {
        if (!e.yawTerminal) return torqueNominal;
        return System.Math.Max(torqueNominal,
            D(p.inertiaKgm2) * System.Math.Abs(D(p.omega)) / dt);
    }

    /// <summary>
    /// Null and empty restart module ids count as equal.
    /// </summary>
    private static bool WearDiscreteEqual(F2ParityRow e, F2ParityRow a) =>
        e.wearStatus == a.wearStatus && e.wearLastResult == a.wearLastResult
        && e.wearDraws == a.wearDraws && e.wearRngState == a.wearRngState
        && e.wearNextAttempt == a.wearNextAttempt && e.wearLastAttemptTick == a.wearLastAttemptTick
        && e.wearArmed == a.wearArmed && (e.restartModule ?? "") == (a.restartModule ?? "")
        && e.restartSequence == a.restartSequence;

    /// <summary>
    /// Decides whether a field takes part in the numeric comparison: restartModule never does, a
    /// field empty on both sides is skipped, and a field empty on just one side is reported and
    /// then skipped.
    /// </summary>
    private static bool Numeric(
        System.Reflection.FieldInfo f,
        F2ParityRow e,
        F2ParityRow a,
        System.Collections.Generic.List<string> errors)
    {
        if (f.Name == nameof(F2ParityRow.restartModule)) return false;
        bool left = string.IsNullOrEmpty((string)f.GetValue(e)!);
        bool right = string.IsNullOrEmpty((string)f.GetValue(a)!);
        if (left && right) return false;
        if (left != right) { errors.Add($"tick {e.tick} {f.Name}: present only on one side"); return false; }
        return true;
    }

    /// <summary>
    /// Only fuel mass, stored charge, ship energy and the actual work columns get an absolute
    /// floor, taken from the governor's conservation tolerance at zero; every other field has none.
    /// </summary>
    private static double AbsoluteFloor(string field)
    {
        return field switch
        {
            "fuelKg" => ALRALOR.Shared.PowerThermal.GovernorTolerancesV03.Conservation(0, mass: true),
            "chargeJ" or "shipEnergyJ" or "actualForward" or "actualReverse" or "actualLateral" or "actualYaw"
                => ALRALOR.Shared.PowerThermal.GovernorTolerancesV03.Conservation(0, mass: false),
            _ => 0,
        };
    }

    /// <summary>
    /// Work scale is rated power divided by full magnitude, times the force or torque scale, times
    /// 1/30. Example: 3e5 W rated, 6e4 N full and a 9e4 scale give 3e5 / 6e4 × 9e4 / 30 = 15000. A
    /// full magnitude that is zero, negative or NaN yields 0, so beyond the floor only an exact
    /// match passes.
    /// </summary>
    private static double Work(string moduleId, double fullMagnitude, double forceScale) =>
        !(fullMagnitude > 0.0)
            ? 0.0
            : F2SyntheticFlightProfiles.RatedW(moduleId) / fullMagnitude
              * forceScale * (1.0 / 30.0);

    /// <summary>
    /// Plain relative comparison of two row sets that also checks the terminal flags as discrete
    /// fields. A numeric field passes when |x − y| ≤ tolerance × max(1, |x|, |y|), and tolerance 0
    /// demands equality. Example: tolerance 1e-6 allows 5e-4 at 500 but only 1e-6 below magnitude
    /// 1, since the scale floors at 1.
    /// </summary>
    public static System.Collections.Generic.List<string> Compare(F2ParityRow[] expected, F2ParityRow[] actual, double tolerance)
    {
        var errors = new System.Collections.Generic.List<string>();
        if (expected.Length != actual.Length) { errors.Add($"rows {expected.Length} != {actual.Length}"); return errors; }
        System.Reflection.FieldInfo[] floats = typeof(F2ParityRow).GetFields()
            .Where(f => f.FieldType == typeof(string)).ToArray();
        for (int k = 0; k < expected.Length; k++)
        {
            F2ParityRow e = expected[k], a = actual[k];
            if (e.tick != a.tick || e.turnDir != a.turnDir || e.heading != a.heading ||
                e.fa != a.fa || e.lost != a.lost || e.latched != a.latched ||
                !WearDiscreteEqual(e, a) ||
                e.lateralTerminal != a.lateralTerminal || e.yawTerminal != a.yawTerminal)
                errors.Add($"tick {e.tick}: discrete fields differ");
            foreach (System.Reflection.FieldInfo f in floats)
            {
                if (!Numeric(f, e, a, errors)) continue;
                double x = D((string)f.GetValue(e)!);
                double y = D((string)f.GetValue(a)!);
                double scale = System.Math.Max(1.0, System.Math.Max(System.Math.Abs(x), System.Math.Abs(y)));
                bool ok = tolerance == 0.0 ? x == y : !(System.Math.Abs(x - y) > tolerance * scale);
                if (!ok) errors.Add($"tick {e.tick} {f.Name}: {N(x)} != {N(y)}");
            }
        }

        return errors;
    }
}
