/*
 * Fixed wire-size, count and timing caps for F2 messages, all compile-time constants.
 */
using System.Diagnostics.CodeAnalysis;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>Fixed repeat/latency limits: defaults are the transport maxima and never increase.</summary>
public static class F2WireLimits
{
    /// <summary>
    /// WorldSnapshotLimits derives from this value: 1200 − 63 flight bytes − 54 removed-ID bytes
    /// leaves a base budget of 1083, so changing it moves the snapshot budget too.
    /// </summary>
    public const int MaxMessageBytes = 1200;
    public const int MaxCompanionBytes = 240;
    public const int TargetMessageBytes = 1100;
    public const int MaxReliableMessageBytes = 65536;
    public const int MaxModules = 16;
    public const int MaxResources = 3;
    public const int MaxModuleIdBytes = 16;
    public const int MaxProfileIdBytes = 32;
    public const int MaxRevisionBytes = 16;
    public const int ReadoutMinIntervalTicks = 5;
    public const int CompanionFlightMaxIntervalTicks = 2;
    public const int CompanionBufferMax = 4;
    public const int CompanionBufferMaxTicks = 8;
    public const double MinStepIntervalS = 1.5;
    public const int MaxResponseDelayTicks = 45;
}
