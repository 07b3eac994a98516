namespace ALRALOR.Shared.Math;

/// <summary>
/// Single-frequency DFT (Goertzel) over a sample window. Power is |X(f)|², Amplitude is |X(f)|/N,
/// so a sine of amplitude A reads A/2 at its own frequency. Band values probe min..max (both
/// inclusive, clamped to Nyquist) every stepHz.
/// </summary>
public static class Goertzel
{
    public const double DefaultStepHz = 0.5d;

    public static double Power(float[] samples, double sampleRateHz, double frequencyHz)
    {
        if (samples == null || samples.Length == 0 || !(sampleRateHz > 0d)) return 0d;
        double w = 2d * System.Math.PI * frequencyHz / sampleRateHz;
        double coeff = 2d * System.Math.Cos(w);
        double s1 = 0d, s2 = 0d;
        for (int i = 0; i < samples.Length; i++)
        {
            double s0 = samples[i] + coeff * s1 - s2;
            s2 = s1;
            s1 = s0;
        }
        double power = s1 * s1 + s2 * s2 - coeff * s1 * s2;
        // Rounding can leave a tiny negative value where the true power is zero.
        return power < 0d ? 0d : power;
    }

    public static double Amplitude(float[] samples, double sampleRateHz, double frequencyHz)
    {
        if (samples == null || samples.Length == 0) return 0d;
        return System.Math.Sqrt(Power(samples, sampleRateHz, frequencyHz)) / samples.Length;
    }

    /// <summary>Sum of Power over the probe frequencies of [minHz, maxHz]; an empty band gives 0.</summary>
    public static double BandEnergy(float[] samples, double sampleRateHz, double minHz, double maxHz,
        double stepHz = DefaultStepHz)
    {
        if (samples == null || samples.Length == 0 || !(sampleRateHz > 0d) || !(stepHz > 0d)) return 0d;
        double nyquist = sampleRateHz * 0.5d;
        double lo = System.Math.Max(0d, minHz);
        double hi = System.Math.Min(maxHz, nyquist);
        if (!(hi >= lo)) return 0d;
        // Probes are counted, not accumulated, so the inclusive upper edge survives rounding.
        int count = (int)System.Math.Floor((hi - lo) / stepHz + 1e-9) + 1;
        double energy = 0d;
        for (int k = 0; k < count; k++)
            energy += Power(samples, sampleRateHz, lo + k * stepHz);
        return energy;
    }

    /// <summary>Root of the band energy, in Amplitude units.</summary>
    public static double BandAmplitude(float[] samples, double sampleRateHz, double minHz, double maxHz,
        double stepHz = DefaultStepHz)
    {
        if (samples == null || samples.Length == 0) return 0d;
        return System.Math.Sqrt(BandEnergy(samples, sampleRateHz, minHz, maxHz, stepHz)) / samples.Length;
    }

    /// <summary>The same band amplitude under the parameter names of the smoothness callers.</summary>
    public static double BandAmplitude(float[] samples, int sampleRate, double freqLow, double freqHigh,
        double resolution = DefaultStepHz)
        => BandAmplitude(samples, (double)sampleRate, freqLow, freqHigh, resolution);
}
