using System;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation
{
    using Math = System.Math;
    public static class SkyTonemap
    {
        public const double DefaultBlack = 0.045;
        public const double DefaultWhite = 5.0;

        /// <summary>Pre-contrast saturation used by display exports (1.08 x family Saturation).</summary>
        public static double DisplaySaturation(NebulaFamily family)
        {
            if (family == null) throw new ArgumentNullException(nameof(family));
            return 1.08 * family.Saturation;
        }

        /// <summary>
        /// Shipped tonemap (float32): luminance asinh knee, ratio preserved, then
        /// saturation, a highlight rolloff toward white and the sRGB curve.
        /// </summary>
        public static float[] ToSrgb(float[] linear, double saturation,
            double black = DefaultBlack, double white = DefaultWhite)
        {
            if (linear == null) throw new ArgumentNullException(nameof(linear));
            if (linear.Length % 3 != 0)
                throw new ArgumentException("RGB buffer length must be a multiple of 3.", nameof(linear));
            var dst = new float[linear.Length];
            float black32 = (float)black;
            // A luminance equal to white maps to 1. With the defaults, asinh(5/0.045) is about
            // 5.40.
            double asinhBw = Asinh(white / black);
            var rgb = new double[3];
            for (int i = 0; i < linear.Length; i += 3)
            {
                float r = linear[i], g = linear[i + 1], b = linear[i + 2];
                // float32 Rec.709 luminance and asinh knee on linear input.
                float lr = MathF.Max(r * 0.2126f + g * 0.7152f + b * 0.0722f, 1e-7f);
                double lp = AsinhF(lr / black32) / asinhBw;   // knee luminance, 0..1
                double scale = lp / lr;                       // ratio preserved
                rgb[0] = r * scale; rgb[1] = g * scale; rgb[2] = b * scale;

                double mx = 0;
                for (int c = 0; c < 3; c++)
                {
                    // Saturation 1 leaves the colour unchanged, 0 gives grey at the knee
                    // luminance, and values above 1 push channels apart.
                    rgb[c] = lp + (rgb[c] - lp) * saturation;
                    mx = c == 0 ? rgb[c] : Math.Max(mx, rgb[c]);
                }
                mx = Math.Max(mx, 1e-7);
                // Rolloff: where the brightest channel exceeds white, the pixel
                // is divided by it and blended toward white by 60% of the
                // excess, clamped to [0, 1].
                double shift = (mx - 1.0) * 0.6;
                if (shift < 0) shift = 0; else if (shift > 1) shift = 1;
                for (int c = 0; c < 3; c++)
                {
                    double rgbc = mx > 1.0 ? rgb[c] / mx * (1.0 - shift) + shift : rgb[c];
                    // The clamp comes before the OETF so that Math.Pow never sees a negative base.
                    if (rgbc < 0) rgbc = 0; else if (rgbc > 1) rgbc = 1;
                    // sRGB OETF.
                    dst[i + c] = (float)(rgbc <= 0.0031308
                        ? rgbc * 12.92
                        : 1.055 * Math.Pow(rgbc, 1.0 / 2.4) - 0.055);
                }
            }
            return dst;
        }

        static double Asinh(double x) => Math.Asinh(x);
        static float AsinhF(float x) => MathF.Asinh(x);
    }
}
