/*
 * Builds and checks the reliable messages that carry an environment: the initial context for the
 * ship's current sector and previews of a destination sector reached through a jump point. Build
 * and BuildPreview write the environment's SHA-256 into the config's EnvironmentRef and validate
 * the result before returning it. Stage and StagePreview first match a token to the message, then
 * turn the validated payload into a PreparedEnvironment. Every path caps the serialized size at
 * MaxReliableBytes and accepts only a clock anchored at tick 0 and time 0 with a 1/30 s step.
 */
using System;
using Google.Protobuf;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;

namespace ALRALOR.Shared.Proto;

public static class ContextEnvironmentWire
{
    /// <summary>
    /// Upper limit on the serialized size of context and preview messages; FieldCheckpointWire
    /// checks the same 65536 value.
    /// </summary>
    public const int MaxReliableBytes = 65536;

    public static ServerMessageProto Build(ControlContextProto control, SectorConfigProto sector,
        LocationConfigProto location, SimulationTimeBinding binding, SectorEnvironmentRuntime environment)
    {
        // F2 is cleared on a clone, so the caller's proto is left as it was; Validate rejects any
        // control context that still has F2 set.
        var ordinary = control.Clone();
        ordinary.F2 = null;
        var config = sector.Clone();
        // ReadCanonical checks the canonical payload against this hash, so the hash and the
        // payload must come from the same runtime.
        config.EnvironmentRef = ByteString.CopyFrom(environment.Sha256);
        // The top-level ControlContext is a separate clone of the embedded one, because Validate
        // requires the two to be equal.
        var message = new ServerMessageProto { ControlContext = ordinary.Clone(), ContextConfig = new ContextConfigProto {
            ControlContext = ordinary, SectorConfig = config, LocationConfig = location,
            ClockBinding = new SimulationClockBindingProto { AnchorTick = binding.AnchorTick,
                AnchorTimeSeconds = binding.AnchorTimeSeconds, StepDurationSeconds = binding.StepDurationSeconds },
            EnvironmentPayload = ByteString.CopyFrom(environment.CanonicalBytes) } };
        Validate(message);
        // Throws if a checkpoint holding every moving field, sent with this context, could not fit
        // in 65536 bytes. This refuses the context before it is sent.
        FieldCheckpointWire.ValidateBudget(ordinary, environment);
        return message;
    }

    public static bool TryValidate(ServerMessageProto message, out string reason)
    {
        // Only ArgumentException becomes a false result with its message; any other exception
        // still propagates.
        try { Validate(message); reason = ""; return true; }
        catch (ArgumentException ex) { reason = ex.Message; return false; }
    }

    public static SectorEnvironmentRuntime Materialize(
        ServerMessageProto message, Func<SectorEnvironmentConfig, EnvironmentDataset> materializer = null)
    {
        // Validation runs first, so a malformed message throws before any runtime is created.
        var canonical = Validate(message);
        return SectorEnvironmentRuntime.Create(canonical, canonical.Base, null, materializer);
    }

    public static PreparedEnvironment Stage(ServerMessageProto message, EnvironmentContextToken token)
    {
        // Only an active token is accepted, and it must equal one rebuilt from this message's own
        // control context with the same connection generation. Because Active takes its sector
        // from the context, a token from another session, version, ship or sector fails.
        if (message?.ControlContext == null || token == null || token.IsPreview ||
            !token.Equals(EnvironmentContextToken.Active(token.ConnectionGeneration, message.ControlContext)))
        {
            throw new ArgumentException("Environment token does not match context");
        }

        var runtime = Materialize(message);
        // The budget is checked again on the receiving side before the environment is staged.
        FieldCheckpointWire.ValidateBudget(message.ControlContext, runtime);
        // The clock values have already passed ValidateClock inside Materialize.
        var c = message.ContextConfig.ClockBinding;
        return new PreparedEnvironment(token, runtime,
            new SimulationTimeBinding(c.AnchorTick, c.AnchorTimeSeconds, c.StepDurationSeconds));
    }

    public static SectorPreviewProto BuildPreview(
        int sectorId,
        int viaJumpPointId,
        SectorConfigProto config,
        SimulationTimeBinding binding,
        SectorEnvironmentRuntime environment)
    {
        var preview = new SectorPreviewProto
        {
            SectorId = sectorId,
            ViaJumpPointId = viaJumpPointId,
            Config = config.Clone(),
            ClockBinding = new SimulationClockBindingProto
            {
                AnchorTick = binding.AnchorTick,
                AnchorTimeSeconds = binding.AnchorTimeSeconds,
                StepDurationSeconds = binding.StepDurationSeconds
            },
            EnvironmentPayload = ByteString.CopyFrom(environment.CanonicalBytes)
        };
        // The hash is set on the clone, so the caller's config keeps its own EnvironmentRef.
        preview.Config.EnvironmentRef = ByteString.CopyFrom(environment.Sha256);
        ValidatePreview(preview);
        return preview;
    }

    public static PreparedEnvironment StagePreview(
        SectorPreviewProto preview,
        EnvironmentContextToken token)
    {
        // A preview token must be marked as a preview and must name this message's destination
        // sector and jump point.
        if (preview == null || token == null ||
            !token.IsPreview ||
            token.DestinationSectorId != preview.SectorId ||
            (int)token.GateId != preview.ViaJumpPointId)
        {
            throw new ArgumentException("Preview token does not match destination");
        }

        var canonical = ValidatePreview(preview);
        // Unlike Materialize, no materializer is passed for a preview.
        var runtime = SectorEnvironmentRuntime.Create(
            canonical,
            canonical.Base,
            null,
            null);
        var clock = preview.ClockBinding;
        return new PreparedEnvironment(
            token,
            runtime,
            new SimulationTimeBinding(
                clock.AnchorTick,
                clock.AnchorTimeSeconds,
                clock.StepDurationSeconds));
    }

    public static bool TryValidatePreview(ServerMessageProto message)
    {
        return TryValidatePreview(message, out _);
    }

    public static bool TryValidatePreview(ServerMessageProto message, out string reason)
    {
        try
        {
            // This size check covers the whole wrapping message, including a null message, before
            // ValidatePreview checks the preview on its own.
            if (message == null || message.CalculateSize() > MaxReliableBytes)
            {
                throw new ArgumentException(
                    "Environment preview exceeds 65536 bytes");
            }

            ValidatePreview(message.SectorPreview);
            reason = "";
            return true;
        }
        catch (ArgumentException ex) { reason = ex.Message; return false; }
    }

    private static SectorEnvironmentConfig ValidatePreview(SectorPreviewProto preview)
    {
        // The sector and jump point ids must be positive, the config must name the same sector,
        // and the clock must be present.
        if (preview == null ||
            preview.SectorId <= 0 ||
            preview.ViaJumpPointId <= 0 ||
            preview.Config == null ||
            preview.Config.SectorId != preview.SectorId ||
            preview.ClockBinding == null ||
            preview.CalculateSize() > MaxReliableBytes)
        {
            throw new ArgumentException("Incomplete environment preview");
        }

        ValidateClock(preview.ClockBinding);
        return SectorEnvironmentRuntime.ReadCanonical(
            preview.EnvironmentPayload.ToByteArray(),
            preview.Config.EnvironmentRef.ToByteArray());
    }

    private static void ValidateClock(SimulationClockBindingProto clock)
    {
        // Exact double equality is used, so the step must be computed as 1D/30D to match.
        if (clock.AnchorTick != 0UL || clock.AnchorTimeSeconds != 0D ||
            clock.StepDurationSeconds != 1D / 30D)
        {
            throw new ArgumentException("Invalid common clock binding");
        }
    }

    private static SectorEnvironmentConfig Validate(ServerMessageProto message)
    {
        if (message == null || message.CalculateSize() > MaxReliableBytes)
            throw new ArgumentException("Initial context exceeds 65536 bytes");
        var c = message.ContextConfig;
        var control = message.ControlContext;
        var embedded = c?.ControlContext;
        // Both copies of the control context must be present and equal, must have F2 cleared and
        // must agree on the sector with the sector config.
        if (control == null || embedded == null || !control.Equals(embedded) ||
            control.F2 != null || c.SectorConfig == null || c.LocationConfig == null ||
            c.SectorConfig.SectorId != embedded.SectorId || c.ClockBinding == null)
        {
            throw new ArgumentException("Incomplete environment context");
        }

        ValidateClock(c.ClockBinding);
        return SectorEnvironmentRuntime.ReadCanonical(
            c.EnvironmentPayload.ToByteArray(), c.SectorConfig.EnvironmentRef.ToByteArray());
    }
}
