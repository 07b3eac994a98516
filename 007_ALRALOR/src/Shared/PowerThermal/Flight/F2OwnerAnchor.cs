/*
 * Builds an immutable flight anchor from owner-supplied ship values and a checkpoint tree. Read
 * checks the tick, identity, mode, environment and mass values, then reads the checkpoint against
 * the flight profile and keeps it privately together with the profile's governor part. Public
 * access hands out copies: Checkpoint and ToFlightState copy the node and Environment builds a new
 * object, while Node gives internal code the stored instance itself. The canonical JSON of the
 * checkpoint is built on first access and cached.
 */
using System;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.PowerThermal.Flight;

// F2 — владельческий якорь полёта. Владелец читает весь проверенный
// профильный узел (ядро + адаптер + узел износа) и получает
// непрозрачный якорь. Проверенный checkpoint — единственный вход
// инициализатора, обычного шага, отложенной подготовки и перепрогона.

/// <summary>Проверенный якорь полёта: непрозрачный между разборкой и отложенной подготовкой;
/// создаётся только через чтение владельцем.</summary>
public sealed class F2OwnerAnchor
{
    /// <summary>
    /// Read and checked by F2ShipCheckpointV1.Read before the constructor runs; public members
    /// expose only copies of it.
    /// </summary>
    private readonly F2ShipCheckpointV1 checkpoint;
    /// <summary>
    /// Governor part of the profile the checkpoint was read against; ToFlightState passes it to
    /// WithVerified.
    /// </summary>
    private readonly GovernorProfileV03 validatedProfile;
    /// <summary>
    /// Null until CanonicalCheckpoint is first read, then holds that string for later reads.
    /// </summary>
    private string? canonicalCheckpoint;

    public string ShipInstanceId { get; }
    public ulong ControlVersion { get; }
    public ulong ServerTick { get; }
    public ulong StateRevision { get; }
    public uint EntityId { get; }
    public ShipKinematicState Kinematics { get; }
    public float MassKg { get; }
    public float InertiaKgm2 { get; }
    public float BaseMassKg { get; }
    /// <summary>Эффективная среда владельца, по которой проверялось состояние — обязательный
    /// вход подготовки.</summary>
    public double EnvironmentTemperatureK { get; }
    public double EnvironmentExternalHeatingW { get; }
    public double EnvironmentExternalCoolingW { get; }
    public string RequestedMode { get; }
    public bool StepsNextTick { get; }

    public string CanonicalCheckpoint =>
        canonicalCheckpoint ??= F2ShipCheckpointV1.CanonicalJson(checkpoint.ToTree());
    /// <summary>Тик ядра из checkpoint.</summary>
    public double CoreTick => checkpoint.Governor.tickIndex;
    /// <summary>
    /// Falls back to 0 when the checkpoint has no durability node.
    /// </summary>
    public long IntentHighWater => checkpoint.Durability?.IntentHighWater ?? 0L;

    /// <summary>
    /// Private, so instances come only from Read after its checks. The environment is kept as three
    /// copied numbers, so later changes to the caller's environment object do not reach the anchor.
    /// </summary>
    private F2OwnerAnchor(
        string shipInstanceId, ulong controlVersion, ulong serverTick, ulong stateRevision,
        uint entityId, ShipKinematicState kinematics, float massKg, float inertiaKgm2,
        float baseMassKg, GovernorEnvironmentV03 environment, string requestedMode,
        bool stepsNextTick, F2ShipCheckpointV1 node, GovernorProfileV03 validatedProfile)
    {
        this.validatedProfile = validatedProfile;
        ShipInstanceId = shipInstanceId;
        ControlVersion = controlVersion;
        ServerTick = serverTick;
        StateRevision = stateRevision;
        EntityId = entityId;
        Kinematics = kinematics;
        MassKg = massKg;
        InertiaKgm2 = inertiaKgm2;
        BaseMassKg = baseMassKg;
        EnvironmentTemperatureK = environment.temperatureK;
        EnvironmentExternalHeatingW = environment.externalHeatingW;
        EnvironmentExternalCoolingW = environment.externalCoolingW;
        RequestedMode = requestedMode;
        StepsNextTick = stepsNextTick;
        checkpoint = node;
    }
    public static F2OwnerAnchor Read(
        string shipInstanceId, ulong controlVersion, ulong serverTick, ulong stateRevision,
        uint entityId, ShipKinematicState kinematics, float massKg, float inertiaKgm2,
        float baseMassKg, GovernorEnvironmentV03 environment, string requestedMode,
        bool stepsNextTick, object checkpointTree, F2FlightProfile profile)
    {
        SimulationTickRange.RequireWorld(serverTick);
        // Any refusal here throws before the checkpoint tree is read, so no anchor is created.
        if (string.IsNullOrEmpty(shipInstanceId) || environment == null ||
            string.IsNullOrEmpty(requestedMode))
            throw new F2FlightRefusalException("INVALID_ANCHOR",
                "якорь без экземпляра, среды или режима");
        // IsFinite rejects NaN and infinities, and the comparisons reject zero and negatives. For
        // example, massKg 0 or -5 is refused and 1200 passes; all three values follow the same
        // rule.
        if (!float.IsFinite(massKg) || !float.IsFinite(inertiaKgm2) ||
            !float.IsFinite(baseMassKg) || massKg <= 0f || inertiaKgm2 <= 0f || baseMassKg <= 0f)
            throw new F2FlightRefusalException("INVALID_ANCHOR",
                "масса и инерция якоря — конечные и положительные");

        // Throws if the tree breaks checkpoint rules or belongs to another profile id or revision.
        F2ShipCheckpointV1 checkpoint = F2ShipCheckpointV1.Read(checkpointTree, profile);
        GovernorEnvironmentV03 savedEnvironment = new GovernorEnvironmentV03
        {
            temperatureK = environment.temperatureK,
            externalHeatingW = environment.externalHeatingW,
            externalCoolingW = environment.externalCoolingW,
        };
        return new F2OwnerAnchor(shipInstanceId, controlVersion, serverTick, stateRevision,
            entityId, kinematics, massKg, inertiaKgm2, baseMassKg, savedEnvironment,
            requestedMode, stepsNextTick, checkpoint, profile.GovernorUnsafe);
    }

    public F2ShipCheckpointV1 Checkpoint() => checkpoint.Copy();
    /// <summary>
    /// Same instance as the private field, not a copy: changes through it reach every later
    /// Checkpoint, ToFlightState and a not yet cached CanonicalCheckpoint.
    /// </summary>
    internal F2ShipCheckpointV1 Node => checkpoint;
    public GovernorEnvironmentV03 Environment() => new GovernorEnvironmentV03
    {
        temperatureK = EnvironmentTemperatureK,
        externalHeatingW = EnvironmentExternalHeatingW,
        externalCoolingW = EnvironmentExternalCoolingW,
    };

    /// <summary>Доказанное состояние полёта только из самого якоря. Вход отложенной
    /// подготовки и перепрогона.</summary>
    public F2FlightState ToFlightState()
    {
        // Copied first so the returned state shares no adapter, durability or governor object with
        // the anchor, and repeated calls give independent states.
        F2ShipCheckpointV1 node = checkpoint.Copy();
        return new F2FlightState
        {
            ShipInstanceId = ShipInstanceId,
            Kinematics = Kinematics,
            MassKg = MassKg,
            InertiaKgm2 = InertiaKgm2,
            Adapter = node.Adapter,
            Durability = node.Durability,
        }.WithVerified(node.Governor, validatedProfile);
    }
}
