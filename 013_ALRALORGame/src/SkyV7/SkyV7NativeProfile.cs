/*
 * Provides a fixed sky resolution profile rather than a measured one. The gas size comes from the
 * resolution policy, optionally overridden by a comparison size that is read from an environment
 * variable only in debug builds. The runtime class exposes replaceable delegates for baseline and
 * probe lookup, which default to the native calibration runtime.
 */
using System;
using System.Security.Cryptography;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    [Serializable]
    public sealed class SkyV7ProfileRecord
    {
        public string Key = ""; public int Size; public double ForecastSeconds;
    }

    public sealed class SkyV7NativeProfile : IDisposable
    {
        public const int PolicyVersion = 3; public const int ProbeVersion = 2;
        public const int MaximumProbeFrames = 240;
        public bool Ready => true;
        public int Size { get; }
        public double ForecastSeconds => double.NaN;
        /// <summary>
        /// Distinguishes a 2048 gas size, which is treated as the explicit comparison, from every
        /// other size.
        /// </summary>
        public string Reason => Size != 2048 ? "single-profile" : "explicit-gas2048-comparison";
        public bool? Battery { get; }
        public SkyV7NativeProfile(string comparisonGasSize = null)
        {
            Size = SkyResolutionPolicy.GasSize(comparisonGasSize);
        }
        /// <summary>
        /// Chains to the parameterless path, so Size comes from the default gas size. Of the
        /// remaining arguments, only battery is stored, and the supplied probe is disposed straight
        /// away.
        /// </summary>
        public SkyV7NativeProfile(bool mac, bool? battery, string key, CalibrationBaseline baseline,
            ISkyV7ProfileCache cache, ISkyV7CalibrationProbe probe,
            Func<ISkyV7CalibrationProbe> createProbe = null) : this()
        {
            Battery = battery;
            probe?.Dispose();
        }
        public void Tick(SkyV7FrameBudget budget) { }
        public void Dispose() { }
    }

    public static class SkyV7NativeProfileRuntime
    {
        static string calibrationRevision;
        public static string CalibrationRevision
        {
            // An explicitly assigned revision takes precedence; assigning null falls back to the
            // catalog revision again.
            get => calibrationRevision ?? SkyV7NativeCalibrationRuntime.Revision;
            set => calibrationRevision = value;
        }
        public static SkyV7NativeProfile Create(double phaseBudgetMs = 12d) =>
            new(UnityEngine.Debug.isDebugBuild ? Environment.GetEnvironmentVariable("U2_SKY_V8_GAS_SIZE") : null);
        /// <summary>
        /// Public mutable delegates, so callers can swap in other baseline and probe sources.
        /// </summary>
        public static Func<string, CalibrationBaseline> BaselineForApi = SkyV7NativeCalibrationRuntime.BaselineForApi;
        public static Func<string, ISkyV7CalibrationProbe> ProbeForApi = SkyV7NativeCalibrationRuntime.ProbeForApi;
    }
}
