/*
 * Turns an injected monotonic tick counter into session-relative seconds for sky animation, and
 * maps those seconds to a phase in [0, 1). SkyAnimationClockService reads a first tick at
 * construction as session zero. Each SampleFrame then reads a new tick, rejects one that went
 * backwards, and divides the elapsed ticks by the frequency. ComputePhase01 combines a sample with
 * an object's period and offset, and requires both to carry the pinned animation version.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Contracts;

/// <summary>Pinned animation contract version, compared ordinally.</summary>
public readonly record struct AnimationVersion(string Value)
{
    /// <summary>
    /// A null argument becomes an empty string.
    /// </summary>
    public string Value { get; } = Value ?? string.Empty;
    /// <summary>
    /// The comparison is ordinal, so versions differing only in case are unequal.
    /// </summary>
    public bool Equals(AnimationVersion other) => string.Equals(Value, other.Value, StringComparison.Ordinal);
    /// <summary>
    /// The extra null guard covers default instances, where the property initializer has not run.
    /// </summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Value ?? string.Empty);
}

/// <summary>Immutable animation sample of session-relative monotonic seconds.</summary>
public readonly record struct SkyAnimationTime(AnimationVersion AnimationVersion, double SessionSeconds)
{
    public bool Equals(SkyAnimationTime other)
        => AnimationVersion == other.AnimationVersion && SessionSeconds.Equals(other.SessionSeconds);
    public override int GetHashCode() => HashCode.Combine(AnimationVersion, SessionSeconds);
}

public sealed class SkyAnimationClockException : Exception
{
    /// <summary>
    /// A machine-readable code, such as NON_MONOTONIC_CLOCK, carried alongside the message.
    /// </summary>
    public string Code { get; }
    public SkyAnimationClockException(string code, string message) : base(message) => Code = code;
}

/// <summary>Sampling policy around an injectable monotonic timestamp source.</summary>
public sealed class SkyAnimationClockService
{
    private readonly Func<long> _timestampProvider;
    private readonly long _timestampFrequency;
    private readonly AnimationVersion _animationVersion;
    private readonly long _sessionStart;
    /// <summary>
    /// Holds the latest accepted tick for the monotonic check, and only SampleFrame advances it.
    /// </summary>
    private long _lastTimestamp;

    public SkyAnimationClockService(Func<long> timestampProvider, long timestampFrequency, AnimationVersion animationVersion)
    {
        if (timestampProvider is null) throw new ArgumentNullException(nameof(timestampProvider));
        if (timestampFrequency <= 0) throw new ArgumentOutOfRangeException(nameof(timestampFrequency));
        if (!string.Equals(animationVersion.Value, "sky-animation-v1", StringComparison.Ordinal))
            throw new SkyAnimationClockException("UNKNOWN_ANIMATION_VERSION", "Animation clock version is unsupported.");
        _timestampProvider = timestampProvider;
        _timestampFrequency = timestampFrequency;
        _animationVersion = animationVersion;
        // The first tick read becomes session zero, so an immediate SampleFrame returns about 0
        // seconds.
        _sessionStart = timestampProvider();
        _lastTimestamp = _sessionStart;
    }

    public SkyAnimationTime SampleFrame()
    {
        var timestamp = _timestampProvider();
        // Equal ticks are accepted and return the same seconds again.
        if (timestamp < _lastTimestamp)
            throw new SkyAnimationClockException("NON_MONOTONIC_CLOCK", "The injected monotonic clock moved backwards.");
        _lastTimestamp = timestamp;
        // For example, a frequency of 1000 with 2500 ticks elapsed gives 2.5 seconds.
        return new SkyAnimationTime(_animationVersion, (timestamp - _sessionStart) / (double)_timestampFrequency);
    }

    public static double ComputePhase01(SkyAnimationTime time, CelestialAnimation animation)
    {
        if (!string.Equals(time.AnimationVersion.Value, animation.Version, StringComparison.Ordinal)
            || !string.Equals(animation.Version, "sky-animation-v1", StringComparison.Ordinal))
            throw new SkyAnimationClockException("UNKNOWN_ANIMATION_VERSION", "Animation sample and celestial animation versions differ or are unsupported.");
        // A zero or negative period freezes the object at its offset.
        if (animation.PeriodSeconds <= 0d)
            return animation.PhaseOffset01;
        // For example, 7.5 s with period 2 and offset 0.3 gives 3.75 + 0.3 = 4.05, which % 1
        // reduces to about 0.05. A negative remainder is shifted up by one.
        var phase = time.SessionSeconds / animation.PeriodSeconds + animation.PhaseOffset01;
        phase %= 1d;
        return phase < 0d ? phase + 1d : phase;
    }
}
