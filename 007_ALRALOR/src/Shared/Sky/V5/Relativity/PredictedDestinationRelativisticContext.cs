/*
 * Validates the inputs for one relativistic view and packs them into an immutable
 * RelativisticViewContext that the transform methods read. The packed values include derived
 * speed, unit velocity axis, Beta and Gamma. PredictedDestinationRelativisticContext only forwards
 * its arguments unchanged to RelativisticViewContext.Create. The checks in Create raise
 * RelativisticViewContextException with a message naming the failed condition.
 */
using System;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Relativity;

public static class PredictedDestinationRelativisticContext
{
    public static RelativisticViewContext Create(string sectorKey, double cPrimeDestination, Vector3 mappedClampedDestinationVelocity, string transformVersion, string radianceVersion, SkyQualityProfile qualityProfile, SkyAnimationTime animationTime, long frameId, string cameraId) =>
        RelativisticViewContext.Create(sectorKey, cPrimeDestination, mappedClampedDestinationVelocity, transformVersion, radianceVersion, qualityProfile, animationTime, frameId, cameraId);
}

public sealed class RelativisticViewContextException : Exception
{
    public RelativisticViewContextException(string message) : base(message) { }
}

/// <summary>
/// Immutable: every property is set once by the private constructor, which only Create calls, so
/// the derived values always match Velocity and CPrime.
/// </summary>
public sealed class RelativisticViewContext
{
    public string SectorKey { get; }
    public double CPrime { get; }
    public SkyDirection Velocity { get; }
    public double PhysicalSpeed { get; }
    public SkyDirection VelocityAxis { get; }
    public double Beta { get; }
    public double Gamma { get; }
    public string TransformVersion { get; }
    public string RadianceVersion { get; }
    public SkyQualityProfile QualityProfile { get; }
    public SkyAnimationTime AnimationTime { get; }
    public long FrameId { get; }
    public string CameraId { get; }
    /// <summary>
    /// Axis used when speed is zero. With Beta 0 and Gamma 1, every direction transform returns its
    /// input, so this choice changes no result.
    /// </summary>
    public static readonly SkyDirection CanonicalRestAxis = new(0.0, 0.0, 1.0);

    private RelativisticViewContext(string sectorKey, double cPrime, SkyDirection velocity, double physicalSpeed, SkyDirection velocityAxis, double beta, double gamma, string transformVersion, string radianceVersion, SkyQualityProfile qualityProfile, SkyAnimationTime animationTime, long frameId, string cameraId)
    {
        SectorKey = sectorKey; CPrime = cPrime; Velocity = velocity; PhysicalSpeed = physicalSpeed; VelocityAxis = velocityAxis;
        Beta = beta; Gamma = gamma; TransformVersion = transformVersion; RadianceVersion = radianceVersion; QualityProfile = qualityProfile;
        AnimationTime = animationTime; FrameId = frameId; CameraId = cameraId;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so the message reports only the
    /// earliest problem.
    /// </summary>
    public static RelativisticViewContext Create(string sectorKey, double cPrime, Vector3 mappedClampedVelocity, string transformVersion, string radianceVersion, SkyQualityProfile qualityProfile, SkyAnimationTime animationTime, long frameId, string cameraId)
    {
        if (string.IsNullOrWhiteSpace(sectorKey)) throw new RelativisticViewContextException("Sector key must be non-empty.");
        if (!double.IsFinite(cPrime) || cPrime <= 0.0) throw new RelativisticViewContextException("cPrime must be finite and positive.");
        if (!float.IsFinite(mappedClampedVelocity.X) || !float.IsFinite(mappedClampedVelocity.Y) || !float.IsFinite(mappedClampedVelocity.Z)) throw new RelativisticViewContextException("Mapped/clamped velocity must be finite.");
        var velocity = new SkyDirection(mappedClampedVelocity.X, mappedClampedVelocity.Y, mappedClampedVelocity.Z);
        var speed = System.Math.Sqrt(velocity.SquaredMagnitude);
        // Beta is never negative, because speed is a magnitude and cPrime is positive. Example:
        // speed 0.6 with cPrime 1 gives Beta 0.6.
        var beta = speed / cPrime;
        // Exactly 0.999 is still accepted; only larger values throw.
        if (!double.IsFinite(speed) || beta > 0.999) throw new RelativisticViewContextException("Mapped/clamped velocity exceeds the supported 0.999 cPrime range.");
        // The version strings must match exactly and ordinally, so any other spelling or casing is
        // rejected.
        if (!string.Equals(transformVersion, "relativistic-transform-v1", StringComparison.Ordinal)) throw new RelativisticViewContextException("Relativistic transform version is unsupported.");
        if (!string.Equals(radianceVersion, "radiance-v1", StringComparison.Ordinal)) throw new RelativisticViewContextException("Radiance version is unsupported.");
        // Only these two profiles pass; any other enum value throws.
        if (qualityProfile != SkyQualityProfile.WebGLLight && qualityProfile != SkyQualityProfile.StandaloneFull) throw new RelativisticViewContextException("Sky quality profile is unsupported.");
        // SessionSeconds may be any finite value, including zero or negative.
        if (!string.Equals(animationTime.AnimationVersion.Value, "sky-animation-v1", StringComparison.Ordinal) || !double.IsFinite(animationTime.SessionSeconds)) throw new RelativisticViewContextException("Sky animation time is invalid.");
        if (frameId < 0) throw new RelativisticViewContextException("Frame diagnostic identity must be non-negative.");
        if (string.IsNullOrWhiteSpace(cameraId)) throw new RelativisticViewContextException("Camera diagnostic identity must be non-empty.");
        // Unit velocity direction. A speed of exactly zero takes +Z instead of dividing by zero.
        var axis = speed == 0.0 ? CanonicalRestAxis : new SkyDirection(velocity.X / speed, velocity.Y / speed, velocity.Z / speed);
        // Beta ≤ 0.999 keeps 1 − Beta² positive, so Gamma stays finite. Example: Beta 0.6 gives
        // 1.25, and the 0.999 limit gives about 22.37.
        var gamma = 1.0 / System.Math.Sqrt(1.0 - beta * beta);
        return new RelativisticViewContext(sectorKey, cPrime, velocity, speed, axis, beta, gamma, transformVersion, radianceVersion, qualityProfile, animationTime, frameId, cameraId);
    }
}
