/*
 * Result types for environment sampling: an exception reporting the output-buffer capacity a
 * caller must supply, and a read-only sample of temperature, base powers, contribution count,
 * solar-wind flag, dust attenuation and EM power.
 */
using System;

namespace ALRALOR.Shared.Fields
{
    /// <summary>Shared typed exception for deterministic output-buffer capacity.</summary>
    public sealed class FieldBufferTooSmallException : ArgumentException
    {
        public int RequiredCapacity { get; }
        public FieldBufferTooSmallException(int requiredCapacity) : base("buffer: required capacity " + requiredCapacity) { RequiredCapacity = requiredCapacity; }
    }

    public readonly struct EnvironmentSample
    {
        public double TemperatureK { get; }
        public double BaseHeatingW { get; }
        public double BaseCoolingW { get; }
        public int ContributionCount { get; }
        public bool HasActiveSolarWind { get; }
        public double VisualAttenuationPerKm { get; }
        public double EmPowerW { get; }
        /// <summary>
        /// Dust attenuation and EM power default to 0 when a caller omits them.
        /// </summary>
        internal EnvironmentSample(double temperature, double heating, double cooling, int count, bool wind, double dust = 0d, double em = 0d) { VisualAttenuationPerKm = dust; EmPowerW = em; TemperatureK = temperature; BaseHeatingW = heating; BaseCoolingW = cooling; ContributionCount = count; HasActiveSolarWind = wind; }
    }
}
