using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    /// <summary>Constants and file naming of the brararo delivery: one data file per sector
    /// and four image planes (gas, dust, floor, stars).</summary>
    public static class BraraRoDelivery
    {
        /// <summary>Format string of the sector data file.</summary>
        public const string DataFormat = "u2.sky.sector-speed.v1";

        /// <summary>Format string of the delivery report.</summary>
        public const string DeliveryFormat = "u2.sky.speed-delivery.v1";
        /// <summary>
        /// Profile and the format strings are identifiers written into delivery data; changing them
        /// changes what readers expect.
        /// </summary>
        public const string Profile = "H1";

        public const BraraRoPackingVariant Variant = BraraRoPackingVariant.FullChannels;
        public const BraraRoPlaneLayout Layout = BraraRoPlaneLayout.Hybrid;
        public const string LayoutName = "hybrid";

        public const int GasPlane = 0, DustPlane = 1, FloorPlane = 2, StarsPlane = 3, PlaneCount = 4;
        private static readonly string[] Roles = { "gas", "dust", "floor", "stars" };
        public const string DataAssetSuffix = ".speed";

        public static string Role(int plane) => Roles[CheckPlane(plane)];
        public static string DataFileName(string sectorKey) => "sky-" + CheckKey(sectorKey) + ".speed.json";
        public static string PlaneFileName(string sectorKey, int plane) =>
            $"speed-{CheckKey(sectorKey)}-{Variant}-{LayoutName}-p{CheckPlane(plane)}.exr";
        public static string PlaneAssetName(string sectorKey, int plane)
        {
            var f = PlaneFileName(sectorKey, plane);
            // The asset name is the file name without ".exr", so the two always stay in step.
            return f.Substring(0, f.Length - ".exr".Length);
        }

        /// <summary>The compressed format of a plane under the delivery's packing variant and layout.</summary>
        public static string PlaneFormat(int plane) =>
            BraraRoPacking.Describe(Variant, Layout)[CheckPlane(plane)].CompressedFormat;

        private static int CheckPlane(int plane)
        {
            // The unsigned cast rejects negative planes with the same single comparison.
            if ((uint)plane >= PlaneCount) throw new ArgumentOutOfRangeException(nameof(plane));
            return plane;
        }

        private static string CheckKey(string sectorKey)
        {
            if (string.IsNullOrWhiteSpace(sectorKey)) throw new ArgumentException("Sector key required.", nameof(sectorKey));
            return sectorKey;
        }
    }

    /// <summary>The display path of the brararo: luminance tonemap with saturation and
    /// gamut compression, rest anchoring, and bloom.</summary>
    public static class BraraRoDisplay
    {
        /// <summary>
        /// These are the Rec. 709 luminance weights, used for the tonemap, the anchoring and the
        /// bloom mask.
        /// </summary>
        private static readonly double[] Lum = { 0.2126, 0.7152, 0.0722 };

        public static double LuminanceWeight(int channel) => Lum[channel];

        public const double DefaultSaturation = 1.08;
        public const double DefaultBlack = 0.045;
        public const double DefaultWhite = 5;
        public const double DefaultKnee = 0.75;

        internal const double GamutKnee = 0.9;

        // Floors that keep the divisions finite.
        internal const double LuminanceFloor = 1e-7, ChromaEpsilon = 1e-7, EdgeFloor = 1e-9;
        /// <summary>
        /// These are the standard sRGB transfer constants; the exponent is 1/2.4.
        /// </summary>
        internal const double SrgbLinearLimit = 0.0031308, SrgbLinearSlope = 12.92, SrgbScale = 1.055,
            SrgbOffset = 0.055, SrgbExponent = 0.4166666666666667;

        public static void Tonemap2(double r, double g, double b, Span<double> srgb,
            double sat = DefaultSaturation, double bLevel = DefaultBlack, double white = DefaultWhite, double knee = DefaultKnee)
        {
            Tonemap2Display(r, g, b, srgb, sat, bLevel, white, knee);
            for (int c = 0; c < 3; c++)
            {
                double u = srgb[c];
                srgb[c] = u <= SrgbLinearLimit ? u * SrgbLinearSlope
                    : SrgbScale * Math.Pow(u, SrgbExponent) - SrgbOffset;
            }
        }

        /// <summary>The tonemap without the sRGB encoding: the display value in linear light,
        /// in [0, 1].</summary>
        public static void Tonemap2Display(double r, double g, double b, Span<double> display,
            double sat = DefaultSaturation, double bLevel = DefaultBlack, double white = DefaultWhite, double knee = DefaultKnee)
        {
            // The luminance floor keeps s / y finite for black or negative input.
            double y = Math.Max(r * Lum[0] + g * Lum[1] + b * Lum[2], LuminanceFloor);
            // The asinh curve is near-linear below bLevel and logarithmic above it, normalised so
            // y = white gives t = 1. Brighter input gives t above 1.
            double t = Asinh(y / bLevel) / Asinh(white / bLevel);
            // Above the knee, t is compressed exponentially toward 1, so s stays below 1. Example:
            // knee 0.75 and t = 1 gives about 0.908.
            double s = t <= knee ? t : knee + (1 - knee) * (1 - Math.Exp(-(t - knee) / (1 - knee)));
            Span<double> m = stackalloc double[3];
            double lim = double.PositiveInfinity;
            for (int c = 0; c < 3; c++)
            {
                double v = (c == 0 ? r : c == 1 ? g : b) * (s / y);
                // Saturation scales each channel's distance from the grey level s.
                v = s + (v - s) * sat;
                m[c] = v - s;
                // lim is the largest scale of the chroma offsets that keeps every channel within
                // [0, 1] around s.
                double hi = m[c] > ChromaEpsilon ? (1 - s) / Math.Max(m[c], ChromaEpsilon) : double.PositiveInfinity;
                double lo = m[c] < -ChromaEpsilon ? s / Math.Max(-m[c], ChromaEpsilon) : double.PositiveInfinity;
                lim = Math.Min(lim, Math.Min(hi, lo));
            }
            // need above 1 means the colour leaves the gamut; alpha then shrinks the chroma with a
            // soft knee at GamutKnee.
            double need = 1 / Math.Max(lim, EdgeFloor);
            double alpha = Math.Min(Math.Max((need <= GamutKnee ? need : GamutKnee + (1 - GamutKnee) * (1 - Math.Exp(-(need - GamutKnee) / (1 - GamutKnee)))) / Math.Max(need, EdgeFloor), 0), 1);
            for (int c = 0; c < 3; c++)
            {
                double u = s + m[c] * alpha;
                // The final clamp only catches round-off, because alpha already keeps s + m *
                // alpha in range.
                display[c] = u < 0 ? 0 : u > 1 ? 1 : u;
            }
        }

        public const double AnchorEpsilon = 1e-6;

        /// <summary>Anchors a display colour to the rest colour. The scale is the ratio of
        /// the live to the rest luminance of the linear colour, inverted when it exceeds one.
        /// The speed term is the live speed colour minus the scaled speed-at-rest colour, and
        /// the result is clamped at zero.</summary>
        public static void AnchorToRest(ReadOnlySpan<double> rest, ReadOnlySpan<double> speed,
            ReadOnlySpan<double> speedAtRest, ReadOnlySpan<double> linear,
            ReadOnlySpan<double> linearAtRest, Span<double> display)
        {
            double y = Math.Max(linear[0] * Lum[0] + linear[1] * Lum[1] + linear[2] * Lum[2], 0);
            double yr = Math.Max(linearAtRest[0] * Lum[0] + linearAtRest[1] * Lum[1] + linearAtRest[2] * Lum[2], 0);
            // The epsilon keeps the ratio finite when both luminances are zero, and then gives 1.
            double ratio = (y + AnchorEpsilon) / (yr + AnchorEpsilon);
            // Inverting above one makes the scale at most 1 and symmetric: twice or half the rest
            // luminance both give 0.5.
            double scale = ratio <= 1 ? ratio : 1 / ratio;
            for (int c = 0; c < 3; c++)
                display[c] = Math.Max(rest[c] * scale + (speed[c] - speedAtRest[c] * scale), 0);
        }

        // Bloom: a smoothed luminance mask selects the light above the threshold, which is
        // spread by a narrow and a wide Gaussian and added back with their shares.
        public const double BloomSmoothSigma = 3, BloomNarrowSigma = 8, BloomWideSigma = 30;
        public const double BloomNarrowShare = 0.6, BloomWideShare = 0.4;
        public const double BloomLuminanceFloor = 1e-9;
        internal const int BloomPad = 128;

        /// <summary>The reference projection for the bloom scale: a 720-pixel frame with a
        /// 60-degree vertical field of view.</summary>
        public const int BloomReferenceFrameHeight = 720;

        public const double BloomReferenceVerticalFovDegrees = 60.0;

        /// <summary>The bloom pixel scale of a frame, from its height and the projection's M11.</summary>
        public static double BloomPixelScale(int frameHeight, double projectionM11)
        {
            if (frameHeight <= 0) throw new ArgumentOutOfRangeException(nameof(frameHeight));
            if (!(projectionM11 > 0) || double.IsInfinity(projectionM11)) throw new ArgumentOutOfRangeException(nameof(projectionM11));
            // This is the pixel focal length of the reference frame, 360 / tan(30 degrees), about
            // 623.5, so the reference projection gives a scale of 1.
            double reference = 360.0 / Math.Tan(BloomReferenceVerticalFovDegrees * Math.PI / 360.0);
            return frameHeight * 0.5 * projectionM11 / reference;
        }

        /// <summary>The glow is on when its weight is positive. On the light WebGL profile it
        /// also needs the glow-in-WebGL flag.</summary>
        public static bool GlowEnabled(double glowWeight, bool glowInWebGl, SkyQualityProfile profile) =>
            glowWeight > 0 && (profile != SkyQualityProfile.WebGLLight || glowInWebGl);

        /// <summary>Applies the bloom when the glow is enabled, then tonemaps every pixel to sRGB.</summary>
        public static float[] RenderFrame(float[] lin, int H, int W, BraraRoParameters p, SkyQualityProfile profile)
        {
            if (p == null) throw new ArgumentNullException(nameof(p));
            // With the glow off, the input array itself goes to the tonemap; no copy is made.
            float[] linear = GlowEnabled(p.GlowWeight, p.GlowInWebGl, profile) ? Bloom(lin, H, W, p.GlowThreshold, p.GlowWeight) : lin;
            float[] s = new float[linear.Length];
            Span<double> z = stackalloc double[3];
            for (int k = 0; k < linear.Length; k += 3)
            {
                // Tonemap2 is called with its default parameters; the sky parameters affect only
                // the bloom.
                Tonemap2(linear[k], linear[k + 1], linear[k + 2], z);
                for (int j = 0; j < 3; j++) s[k + j] = (float)z[j];
            }
            return s;
        }

        public static float[] Bloom(float[] lin, int H, int W, double thr, double w)
        {
            if (lin == null) throw new ArgumentNullException(nameof(lin));
            if (lin.Length != H * W * 3) throw new ArgumentException("Frame size mismatch.", nameof(lin));
            // The edge-clamped padding of BloomPad pixels keeps the periodic blur from wrapping
            // light across opposite frame edges, for blur that reaches up to BloomPad.
            int n0 = H + 2 * BloomPad, n1 = W + 2 * BloomPad;
            double[] L = new double[n0 * n1];
            for (int r = 0; r < n0; r++)
                for (int c = 0; c < n1; c++)
                {
                    int i = Clamp(r - BloomPad, 0, H - 1), j = Clamp(c - BloomPad, 0, W - 1);
                    int o = (i * W + j) * 3;
                    L[r * n1 + c] = Math.Max(lin[o] * Lum[0] + lin[o + 1] * Lum[1] + lin[o + 2] * Lum[2], BloomLuminanceFloor);
                }
            double[] mask = Gaussian(L, n0, n1, BloomSmoothSigma);
            var outp = new float[lin.Length];
            var weighted = new double[3][];
            for (int c = 0; c < 3; c++) weighted[c] = new double[n0 * n1];
            for (int r = 0; r < H; r++)
                for (int c = 0; c < W; c++)
                {
                    double lum = Math.Max(mask[(r + BloomPad) * n1 + c + BloomPad], BloomLuminanceFloor);
                    // f is the share of the smoothed luminance above the threshold. Example: lum 2
                    // and thr 1 give 0.5.
                    double f = Math.Min(Math.Max((lum - thr) / lum, 0), 1);
                    for (int c2 = 0; c2 < 3; c2++)
                    {
                        double below = lin[(r * W + c) * 3 + c2] * f;
                        weighted[c2][(r + BloomPad) * n1 + c + BloomPad] = below;
                        // The bright part is taken out at weight w here and added back blurred
                        // below, so total energy is roughly preserved.
                        outp[(r * W + c) * 3 + c2] = (float)(lin[(r * W + c) * 3 + c2] - w * below);
                    }
                }
            for (int c2 = 0; c2 < 3; c2++)
            {
                double[] narrow = Gaussian(weighted[c2], n0, n1, BloomNarrowSigma);
                double[] wide = Gaussian(weighted[c2], n0, n1, BloomWideSigma);
                for (int r = 0; r < H; r++)
                    for (int c = 0; c < W; c++)
                    {
                        int i = (r + BloomPad) * n1 + c + BloomPad, o = (r * W + c) * 3 + c2;
                        // The shares sum to 1, so the blur only spreads the removed light.
                        outp[o] = (float)(outp[o] + w * (BloomNarrowShare * narrow[i] + BloomWideShare * wide[i]));
                    }
            }
            return outp;
        }

        /// <summary>Separable Gaussian blur, periodic along both axes, on the padded grid.</summary>
        private static double[] Gaussian(double[] img, int h, int w, double sigma)
        {
            var kx = Kernel(w, sigma);
            var ky = Kernel(h, sigma);
            var tmp = new double[img.Length];
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    double s = 0;
                    // Mod wraps negative offsets, so the blur is a circular convolution over the
                    // padded grid.
                    foreach (var (k, c) in kx) s += c * img[y * w + Mod(x - k, w)];
                    tmp[y * w + x] = s;
                }
            });
            var res = new double[img.Length];
            Parallel.For(0, h, y =>
            {
                for (int x = 0; x < w; x++)
                {
                    double s = 0;
                    foreach (var (k, c) in ky) s += c * tmp[Mod(y - k, h) * w + x];
                    res[y * w + x] = s;
                }
            });
            return res;
        }

        /// <summary>The periodic Gaussian kernel of length n, computed as the inverse DFT of
        /// exp(-2 pi^2 sigma^2 f^2). Weights below 1e-16 of the centre weight are dropped.</summary>
        private static (int Offset, double Weight)[] Kernel(int n, double sigma)
        {
            var c = new double[n];
            double pi = Math.PI;
            double denom = 2 * (pi * sigma) * (pi * sigma);
            for (int k = 0; k < n; k++)
            {
                double s = 0;
                for (int f = 0; f < n; f++)
                {
                    // Frequencies above n/2 are folded to negative values, so the kernel is real
                    // and symmetric.
                    double frequency = (double)(f < (n + 1) / 2 ? f : f - n) / n;
                    // The long product and the modulo keep the cosine argument exact for large f *
                    // k.
                    s += Math.Exp(-denom * frequency * frequency) * Math.Cos(2 * pi * (((long)f * k) % n) / n);
                }
                c[k] = s / n;
            }
            var terms = new List<(int, double)>();
            for (int k = 0; k < n; k++)
                if (Math.Abs(c[k]) > 1e-16 * c[0]) terms.Add((k, c[k]));
            return terms.ToArray();
        }

        private static double Asinh(double x) => Math.Asinh(x);

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

        private static int Mod(int a, int n) { int m = a % n; return m < 0 ? m + n : m; }
    }
}
