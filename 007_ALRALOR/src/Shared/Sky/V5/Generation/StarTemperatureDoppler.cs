/*
 * Builds three tables over a logarithmic temperature grid once, on first use, then answers shift
 * queries by interpolating them. Apply and BlackbodyMultiplier go through the same steps: find and
 * clamp the source log temperature, add log D, interpolate normalized colour and log luminance at
 * both temperatures, and scale by the luminance ratio. Locate does the grid search for both
 * interpolation helpers.
 */
using System;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Temperature-preserving Doppler shift between linear RGB measurements. The source
/// temperature is recovered from the luminance-weighted log temperature, shifted by
/// log D, and the measurement is rescaled by the blackbody luminance ratio and the
/// blackbody chromaticity at the received temperature, keeping the measured tint.
/// </summary>
public static class StarTemperatureDoppler
{
    /// <summary>
    /// Grid points are evenly spaced in log temperature between TMin and TMax.
    /// </summary>
    public const int GridCount = 1400;
    public const double TMin = 300.0;
    public const double TMax = 1e8;
    internal const double LuminanceFloor = 1e-9;
    internal const double DefaultTemperature = 5500.0;
    internal const double TintFloor = 1e-12;
    internal const double TintMax = 8.0;
    /// <summary>
    /// Channel weights summing to 1.0 (0.2126 + 0.7152 + 0.0722) that turn linear RGB into
    /// luminance.
    /// </summary>
    static readonly double[] LumT = { 0.2126, 0.7152, 0.0722 };
    /// <summary>
    /// Lazy defers the table build to first use, and its default mode runs Build only once even
    /// when called from several threads.
    /// </summary>
    static readonly Lazy<(double[] T, double[] Rgb, double[] LogL)> Data = new(Build);

    internal static double LuminanceWeight(int channel) => LumT[channel];
    internal static (double[] T, double[] Rgb, double[] LogL) Tables => Data.Value;

    /// <summary>
    /// Sums a spectral weight times a blackbody term over 81 wavelengths, 380 to 780 nm in 5 nm
    /// steps; constant factors are left out because callers only use differences of its logarithm.
    /// </summary>
    public static double AbsoluteLuminance(double T)
    {
        double sm = 0;
        for (int k = 0; k < 81; k++)
        {
            double L = 380 + 5 * k;
            double lum = 0.821 * SkySpectral.G(L, 568.8, 46.9, 40.5)
                       + 0.286 * SkySpectral.G(L, 530.9, 16.3, 31.1);
            double l = L * 1e-9;
            sm += lum / (Math.Pow(l, 5) * (Math.Exp(0.014388 / (l * T)) - 1));
        }
        return sm;
    }

    public static void Apply(double r, double g, double b, double yLnT,
        double D, Span<double> rgb)
    {
        var (lt, rgbn, logL) = Tables;
        double lum = r * LumT[0] + g * LumT[1] + b * LumT[2];
        if (lum < 0) lum = 0;
        bool hasTemperature = lum > LuminanceFloor;
        // yLnT is luminance-weighted, so dividing by luminance recovers the log temperature;
        // near-black input uses DefaultTemperature and later gets a neutral tint.
        double logTsrc = hasTemperature ? yLnT / Math.Max(lum, LuminanceFloor) : Math.Log(DefaultTemperature);
        logTsrc = Clamp(logTsrc, lt[0], lt[^1]);
        // Example: with D = 1 both temperatures match, energyRatio is 1, and each output equals
        // the measured channel unless the tint was clamped.
        double logTr = Clamp(logTsrc + Math.Log(D), lt[0], lt[^1]);
        Span<double> srcN = stackalloc double[3], recN = stackalloc double[3];
        Rgbn(lt, rgbn, logTsrc, srcN);
        Rgbn(lt, rgbn, logTr, recN);
        double energyRatio = Math.Exp(Interp(lt, logL, logTr) - Interp(lt, logL, logTsrc));
        double[] measurement = { r, g, b };
        for (int i = 0; i < 3; i++)
        {
            double tint = hasTemperature
                ? Clamp(measurement[i] / Math.Max(lum * srcN[i], TintFloor), 0.0, TintMax)
                : 1.0;
            rgb[i] = lum * energyRatio * recN[i] * tint;
        }
    }

    public static void BlackbodyMultiplier(double T, double D, Span<double> multiplier)
    {
        // Rejects non-finite and non-positive D before Math.Log is used on it.
        if (!double.IsFinite(D) || D <= 0)
            throw new ArgumentOutOfRangeException(nameof(D));
        var (lt, rgbn, logL) = Tables;
        double logTsrc = Clamp(LogTemperature(T), lt[0], lt[^1]);
        double logTr = Clamp(logTsrc + Math.Log(D), lt[0], lt[^1]);
        Span<double> srcN = stackalloc double[3], recN = stackalloc double[3];
        Rgbn(lt, rgbn, logTsrc, srcN);
        Rgbn(lt, rgbn, logTr, recN);
        double energyRatio = Math.Exp(Interp(lt, logL, logTr) - Interp(lt, logL, logTsrc));
        for (int i = 0; i < 3; i++)
            multiplier[i] = energyRatio * recN[i] / Math.Max(srcN[i], TintFloor);
    }

    public static double LogTemperature(double T) =>
        Math.Log(double.IsFinite(T) && T > 0 ? T : DefaultTemperature);

    static void Rgbn(double[] lt, double[] rgbn, double logT, Span<double> o)
    {
        Locate(lt, logT, out int j, out double w, out bool edge);
        for (int k = 0; k < 3; k++)
            o[k] = edge ? rgbn[j * 3 + k]
                : (rgbn[(j + 1) * 3 + k] - rgbn[j * 3 + k]) * w + rgbn[j * 3 + k];
    }

    static double Interp(double[] xp, double[] fp, double x)
    {
        Locate(xp, x, out int j, out double w, out bool edge);
        return edge ? fp[j] : (fp[j + 1] - fp[j]) * w + fp[j];
    }

    /// <summary>
    /// Returns the lower grid index and a fraction in [0, 1); values at or past either end, and
    /// NaN, report edge and use the end entry without interpolating.
    /// </summary>
    static void Locate(double[] xp, double x, out int j, out double w, out bool edge)
    {
        int n = xp.Length;
        w = 0;
        if (!(x > xp[0])) { j = 0; edge = true; return; }
        if (!(x < xp[n - 1])) { j = n - 1; edge = true; return; }
        int lo = 0, hi = n - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            // Keeps xp[lo] <= x < xp[hi], which requires the grid to be ascending.
            if (xp[mid] <= x) lo = mid; else hi = mid;
        }
        j = lo; w = (x - xp[lo]) / (xp[lo + 1] - xp[lo]); edge = false;
    }

    static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

    static (double[] T, double[] Rgb, double[] LogL) Build()
    {
        var T = new double[GridCount]; var rgb = new double[GridCount * 3]; var logL = new double[GridCount];
        double lo = Math.Log(TMin), hi = Math.Log(TMax), stp = (hi - lo) / (GridCount - 1);
        for (int i = 0; i < GridCount; i++)
        {
            // The last point is set straight to hi so that rounding in i * stp + lo cannot leave
            // the grid short of TMax.
            double t = Math.Exp(i == GridCount - 1 ? hi : i * stp + lo);
            T[i] = Math.Log(t);
            StarPopulation.BlackbodyRgb(t, out rgb[3 * i], out rgb[3 * i + 1], out rgb[3 * i + 2]);
            logL[i] = Math.Log(AbsoluteLuminance(t));
        }
        return (T, rgb, logL);
    }
}
