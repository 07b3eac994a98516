/*
 * Builds a fixed matrix of flight-assist input cases and runs each one through the real
 * FlightAssistSystem for a single step, returning the resulting Thrust and Strafe_X. BuildMatrix
 * produces the cases, Cfg supplies the preset ship config with an optional per-case tweak, and Run
 * sets up a fresh GameContext, ship and pilot input for one case before calling Execute once. The
 * test fixture compares those two floats bit for bit with stored expected values keyed by case
 * name, so case names and the number of cases must stay in step with that data.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Physics;

/// <summary>GOLDEN-MASTER оракул для демпферной математики
/// <see cref="FlightAssistSystem"/>. Прогоняет каждый кейс матрицы через ЖИВОЙ
/// <c>FlightAssistSystem</c> и возвращает финальный <c>controlState</c>
/// (Thrust, Strafe_X), который сверяется побитово (<c>SingleToInt32Bits</c>) с эталоном
/// <see cref="FlightAssistGoldenData"/>.</summary>
internal static class FlightAssistGoldenMaster
{
    /// <summary>
    /// Passed unchanged into the FlightAssistSystem constructor for every case, so changing it
    /// shifts all outputs and the stored bits would need regenerating.
    /// </summary>
    public const float TestCPrime = 1000f;
    /// <summary>
    /// One 60 Hz step, the only step each case gets, since Run calls Execute exactly once.
    /// </summary>
    public const float DeltaTime = 1f / 60f;

    /// <summary>
    /// One row of the matrix: the ship config plus the starting world velocity, rotation and pilot
    /// input that Run applies before the single Execute.
    /// </summary>
    internal readonly struct GoldenCase
    {
        /// <summary>
        /// Lookup key into the expected data; it must be unique, because the test stores the
        /// expected values in a dictionary by name.
        /// </summary>
        public readonly string Name;
        public readonly ShipConfig Config;
        public readonly Vector2 WorldVelocity;
        public readonly float Rotation;
        public readonly float Thrust;
        public readonly float StrafeX;
        public readonly float StrafeY;
        public readonly float Yaw;
        /// <summary>
        /// When true, Run passes the four input values to SetLastPilotHeading instead of
        /// SetLastPilotInput.
        /// </summary>
        public readonly bool YawIsHeading;
        public readonly bool FaEnabled;

        public GoldenCase(string name, ShipConfig config, Vector2 worldVelocity,
            float rotation, float thrust, float strafeX, float strafeY, float yaw,
            bool yawIsHeading, bool faEnabled)
        {
            Name = name; Config = config; WorldVelocity = worldVelocity;
            Rotation = rotation; Thrust = thrust; StrafeX = strafeX; StrafeY = strafeY;
            Yaw = yaw; YawIsHeading = yawIsHeading; FaEnabled = faEnabled;
        }
    }

    /// <summary>
    /// Expected output for one case, held as raw float bit patterns so the comparison is exact:
    /// values that differ only in the last bit, or +0 against -0, count as different.
    /// </summary>
    internal readonly struct GoldenExpected
    {
        public readonly string Name;
        public readonly int ThrustBits;
        public readonly int StrafeBits;

        public GoldenExpected(string name, int thrustBits, int strafeBits)
        {
            Name = name; ThrustBits = thrustBits; StrafeBits = strafeBits;
        }
    }

    /// <summary>Прогон кейса через живой FlightAssistSystem на свежем контексте.
    /// YawIsHeading выбирает SetLastPilotHeading вместо SetLastPilotInput.</summary>
    public static (float Thrust, float Strafe) Run(in GoldenCase c)
    {
        // A new context per case keeps entities from earlier cases out of this system run, so each
        // result depends only on its own case.
        var context = new GameContext();
        var faSystem = new FlightAssistSystem(context, TestCPrime, DeltaTime);

        // The ship starts at the origin with the case's rotation; networkId 1 can be reused for
        // every case because each case has its own context.
        var ship = EntityFactory.CreateShip(context, c.Config,
            Vector2.Zero, c.Rotation, networkId: 1);
        // Velocity and the flight-assist flag are set after CreateShip, overriding whatever it
        // set, and all state is in place before Execute runs.
        ship.ReplaceVelocity(c.WorldVelocity, 0f);
        ship.ReplaceFlightAssist(c.FaEnabled);
        if (c.YawIsHeading)
            ship.SetLastPilotHeading(c.Thrust, c.StrafeX, c.StrafeY, c.Yaw);
        else
            ship.SetLastPilotInput(c.Thrust, c.StrafeX, c.StrafeY, c.Yaw);
        // A single step: the result is the control state after this one call, not after a settled
        // run.
        faSystem.Execute();

        // Only Thrust and Strafe_X are returned and compared; other control-state fields are not
        // checked.
        var cs = ship.controlState;
        var result = (cs.Thrust, cs.Strafe_X);
        // The float pair is captured before the entities are destroyed, so the cleanup cannot
        // change what is returned.
        context.DestroyAllEntities();
        return result;
    }

    /// <summary>
    /// Starts from SharedPhysics.ToShipConfig on every call and lets a case change one field, e.g.
    /// Cfg(c =&gt; c.Hull.DryMass_t = 10f) for the light hull; with no lambda the preset is
    /// returned unchanged.
    /// </summary>
    private static ShipConfig Cfg(Action<ShipConfig>? mutate = null)
    {
        var c = SharedPhysics.ToShipConfig();
        mutate?.Invoke(c);
        return c;
    }

    /// <summary>
    /// Cases come out in a fixed order that only affects how mismatches are listed; adding,
    /// removing or renaming a case breaks the count check or the name lookup until the expected
    /// data is regenerated.
    /// </summary>
    public static IReadOnlyList<GoldenCase> BuildMatrix()
    {
        var cases = new List<GoldenCase>();
        // Takes faEnabled before an optional yawIsHeading (default false) and reorders them for
        // the GoldenCase constructor, so only group L passes the extra true.
        void add(string name, ShipConfig config, Vector2 vel, float rot,
            float thrust, float strafeX, float strafeY, float yaw,
            bool faEnabled, bool yawIsHeading = false)
            => cases.Add(new GoldenCase(name, config, vel, rot, thrust, strafeX, strafeY,
                yaw, yawIsHeading, faEnabled));

        // Пороги границ берутся из пресета SharedPhysics, а не из литералов.
        var preset = SharedPhysics.ToShipConfig();
        // Limits read from the preset make the boundary cases follow the config: for a forward
        // limit f, group C uses 0.99f, f, 1.01f and 1.5f.
        float fwd = preset.FlightAssist.SpeedLimits_mps.Forward;
        float rev = preset.FlightAssist.SpeedLimits_mps.Reverse;
        float lat = preset.FlightAssist.SpeedLimits_mps.Lateral;
        // For a deadzone d, group B uses 0.9d, d and 1.1d forward and the same values negated.
        float dz  = preset.FlightAssist.CoastDeadzone_mps;

        // ── A: strafeY около порога −0.5, FA вкл/выкл
        add("A_strafeY_-0.49_faon", Cfg(), new Vector2(100f, 0f), 0f, 0f, 0f, -0.49f, 0f, true);
        // Every A case has 100 forward velocity and zero rotation; only StrafeY and the FA flag
        // change, so -0.49, -0.5 and -0.5001 bracket the threshold from both sides.
        add("A_strafeY_-0.50_faon", Cfg(), new Vector2(100f, 0f), 0f, 0f, 0f, -0.5f, 0f, true);
        add("A_strafeY_-0.5001_faon", Cfg(), new Vector2(100f, 0f), 0f, 0f, 0f, -0.5001f, 0f, true);
        add("A_strafeY_-0.60_faon", Cfg(), new Vector2(100f, 0f), 0f, 0f, 0f, -0.6f, 0f, true);
        add("A_strafeY_-1.00_faon", Cfg(), new Vector2(100f, 0f), 0f, 0f, 0f, -1f, 0f, true);
        add("A_strafeY_-0.49_faoff", Cfg(), new Vector2(100f, 0f), 0f, 0f, 0f, -0.49f, 0f, false);
        add("A_strafeY_-0.50_faoff", Cfg(), new Vector2(100f, 0f), 0f, 0f, 0f, -0.5f, 0f, false);
        add("A_strafeY_-1.00_faoff", Cfg(), new Vector2(100f, 0f), 0f, 0f, 0f, -1f, 0f, false);

        // ── B: скорость вокруг мёртвой зоны coast (±dz из конфига) и dz = 0
        add("B_dz_0.9x_pos", Cfg(), new Vector2(dz * 0.9f, 0f), 0f, 0f, 0f, 0f, 0f, true);
        add("B_dz_exact_pos", Cfg(), new Vector2(dz, 0f), 0f, 0f, 0f, 0f, 0f, true);
        add("B_dz_1.1x_pos", Cfg(), new Vector2(dz * 1.1f, 0f), 0f, 0f, 0f, 0f, 0f, true);
        add("B_dz_0.9x_neg", Cfg(), new Vector2(-dz * 0.9f, 0f), 0f, 0f, 0f, 0f, 0f, true);
        add("B_dz_exact_neg", Cfg(), new Vector2(-dz, 0f), 0f, 0f, 0f, 0f, 0f, true);
        add("B_dz_1.1x_neg", Cfg(), new Vector2(-dz * 1.1f, 0f), 0f, 0f, 0f, 0f, 0f, true);
        // The deadzone is forced to zero with a 0.5 crawl speed, so the zero-deadzone path is
        // covered apart from the ±dz cases.
        add("B_dz_zero_config_crawl",
            Cfg(c => c.FlightAssist.CoastDeadzone_mps = 0f),
            new Vector2(0.5f, 0f), 0f, 0f, 0f, 0f, 0f, true);

        // ── C: скорость около пределов forward/reverse/lateral при полном вводе
        add("C_fwd_0.99x_thrust1", Cfg(), new Vector2(fwd * 0.99f, 0f), 0f, 1f, 0f, 0f, 0f, true);
        add("C_fwd_exact_thrust1", Cfg(), new Vector2(fwd, 0f), 0f, 1f, 0f, 0f, 0f, true);
        add("C_fwd_1.01x_thrust1", Cfg(), new Vector2(fwd * 1.01f, 0f), 0f, 1f, 0f, 0f, 0f, true);
        add("C_fwd_1.5x_thrust1", Cfg(), new Vector2(fwd * 1.5f, 0f), 0f, 1f, 0f, 0f, 0f, true);
        // Negative forward velocity with thrust -1 mirrors the forward cases against the reverse
        // limit.
        add("C_rev_0.99x_thrustN1", Cfg(), new Vector2(-rev * 0.99f, 0f), 0f, -1f, 0f, 0f, 0f, true);
        add("C_rev_exact_thrustN1", Cfg(), new Vector2(-rev, 0f), 0f, -1f, 0f, 0f, 0f, true);
        add("C_rev_1.01x_thrustN1", Cfg(), new Vector2(-rev * 1.01f, 0f), 0f, -1f, 0f, 0f, 0f, true);
        // Only the 1.1x overshoot is tested laterally, in both signs, with strafe input in the
        // same direction as the drift.
        add("C_lat_1.1x_strafe1", Cfg(), new Vector2(0f, lat * 1.1f), 0f, 0f, 1f, 0f, 0f, true);
        add("C_lat_1.1x_neg_strafeN1", Cfg(), new Vector2(0f, -lat * 1.1f), 0f, 0f, -1f, 0f, 0f, true);

        // ── D: предел перегрузки экипажа 1 g
        add("D_gcap_lateral_faon", Cfg(c => c.FlightAssist.CrewGLimit.Linear_g = 1f), new Vector2(0f, 60f), 0f, 0f, 0f, 0f, 0f, true);
        // With Linear_g lowered to 1, this case starts at 1.5 times the forward limit with no
        // input, and the next adds full brake input (StrafeY -1) at 200.
        add("D_gcap_ceiling_brakedown", Cfg(c => c.FlightAssist.CrewGLimit.Linear_g = 1f), new Vector2(fwd * 1.5f, 0f), 0f, 0f, 0f, 0f, 0f, true);
        add("D_gcap_brake_ignores_g", Cfg(c => c.FlightAssist.CrewGLimit.Linear_g = 1f), new Vector2(200f, 0f), 0f, 0f, 0f, -1f, 0f, true);

        // ── E: FA выкл — прямой ввод, в т.ч. за пределами ±1, и тормоз
        add("E_passthrough_faoff", Cfg(), new Vector2(150f, 40f), 0f, 0.7f, 0.3f, 0f, 0.2f, false);
        // Inputs 1.5 and -2 lie outside ±1 with FA off, so the stored bits capture whatever the
        // system does with out-of-range direct input.
        add("E_passthrough_faoff_clamped", Cfg(), new Vector2(150f, 40f), 0f, 1.5f, -2f, 0f, 0f, false);
        add("E_brake_faoff_diag", Cfg(), new Vector2(150f, 40f), 0f, 0f, 0f, -1f, 0f, false);

        // ── F: демпфинг без ввода по разным направлениям скорости
        add("F_fwd", Cfg(), new Vector2(120f, 0f), 0f, 0f, 0f, 0f, 0f, true);
        add("F_back", Cfg(), new Vector2(-120f, 0f), 0f, 0f, 0f, 0f, 0f, true);
        add("F_lat_pos", Cfg(), new Vector2(0f, 50f), 0f, 0f, 0f, 0f, 0f, true);
        add("F_lat_neg", Cfg(), new Vector2(0f, -50f), 0f, 0f, 0f, 0f, 0f, true);
        add("F_diag_pos", Cfg(), new Vector2(80f, 60f), 0f, 0f, 0f, 0f, 0f, true);
        add("F_diag_neg", Cfg(), new Vector2(-80f, -60f), 0f, 0f, 0f, 0f, 0f, true);

        // ── G: лёгкий и тяжёлый корпус — торможение и боковой демпфинг
        add("G_light_brake", Cfg(c => c.Hull.DryMass_t = 10f), new Vector2(200f, 0f), 0f, 0f, 0f, -1f, 0f, true);
        add("G_heavy_brake", Cfg(c => c.Hull.DryMass_t = 500f), new Vector2(200f, 0f), 0f, 0f, 0f, -1f, 0f, true);
        add("G_light_latdamp_idle", Cfg(c => c.Hull.DryMass_t = 10f), new Vector2(0f, 40f), 0f, 0f, 0f, 0f, 0f, true);
        add("G_heavy_latdamp_idle", Cfg(c => c.Hull.DryMass_t = 500f), new Vector2(0f, 40f), 0f, 0f, 0f, 0f, 0f, true);

        // ── H: нулевая скорость
        add("H_zero_thrust1_faon", Cfg(), Vector2.Zero, 0f, 1f, 0f, 0f, 0f, true);
        add("H_zero_strafe1_faon", Cfg(), Vector2.Zero, 0f, 0f, 1f, 0f, 0f, true);
        add("H_zero_brake_faon", Cfg(), Vector2.Zero, 0f, 0f, 0f, -1f, 0f, true);
        add("H_zero_idle_faon", Cfg(), Vector2.Zero, 0f, 0f, 0f, 0f, 0f, true);
        add("H_zero_thrust1_faoff", Cfg(), Vector2.Zero, 0f, 1f, 0f, 0f, 0f, false);

        // ── I: движение назад
        add("I_reverse_retro_faon", Cfg(), new Vector2(-100f, 0f), 0f, -1f, 0f, 0f, 0f, true);
        add("I_reverse_brake_faon", Cfg(), new Vector2(-100f, 0f), 0f, 0f, 0f, -1f, 0f, true);
        add("I_reverse_coast_strafe_faon", Cfg(), new Vector2(-60f, 0f), 0f, 0f, 0.5f, 0f, 0f, true);
        add("I_reverse_brake_faoff", Cfg(), new Vector2(-100f, 0f), 0f, 0f, 0f, -1f, 0f, false);

        // ── J: малый боковой дрейф, удерживаемый yaw, активный ввод с дрейфом
        add("J_idle_smalldrift_below_band", Cfg(), new Vector2(0f, 0.3f), 0f, 0f, 0f, 0f, 0f, true);
        // The same 0.3 drift as the case above, but with yaw input 1, so the pair isolates the
        // effect of held yaw.
        add("J_heldyaw_smalldrift", Cfg(), new Vector2(0f, 0.3f), 0f, 0f, 0f, 0f, 1f, true);
        add("J_thrust_active_latdrift", Cfg(), new Vector2(50f, 30f), 0f, 1f, 0f, 0f, 0f, true);
        add("J_strafe_active_latdrift", Cfg(), new Vector2(0f, 30f), 0f, 0f, 0.5f, 0f, 0f, true);

        // ── K: ненулевой поворот корабля
        add("K_rot_0.7_diag_idle", Cfg(), new Vector2(100f, 50f), 0.7f, 0f, 0f, 0f, 0f, true);
        add("K_rot_1.5_thrust1", Cfg(), new Vector2(0f, 120f), 1.5f, 1f, 0f, 0f, 0f, true);
        add("K_rot_-0.5_brake", Cfg(), new Vector2(90f, -40f), -0.5f, 0f, 0f, -1f, 0f, true);

        // ── L: yaw как курс (SetLastPilotHeading)
        add("L_heading_active_latdrift", Cfg(), new Vector2(0f, 0.3f), 0f, 0f, 0f, 0f, 0.3f, true, true);
        add("L_heading_aligned_latdrift", Cfg(), new Vector2(0f, 0.3f), 0f, 0f, 0f, 0f, 0f, true, true);

        // ── M: нулевая боковая тяга
        add("M_dead_lateral_thrusters", Cfg(c => c.Propulsion.ThrustForce_MN.Lateral = 0f),
            new Vector2(0f, 30f), 0f, 0f, 0f, 0f, 0f, true);

        // A new list is built on every call, so callers never share or change one cached matrix.
        return cases;
    }
}
