using System;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

public static partial class BraraRoShading {
	/// <summary>
	/// Shades one 12-float texel at Doppler factor D into linear RGB: the line groups through the
	/// shifted line bases; the body mixture through the bodies at T·D, where the floor share of it
	/// swaps the non-cold share into a 2000 K body and the floor glow into a 1500 K body (both keep
	/// the rest colour), plus the warm 3000 K addition; the star channels by the temperature-preserving
	/// star Doppler.
	/// </summary>
	public static void Shade(ReadOnlySpan<float> texel, double doppler, BraraRoParameters p, Span<double> rgb) {
		if (p == null) throw new ArgumentNullException(nameof(p));
		rgb[0] = rgb[1] = rgb[2] = 0.0;
		SkySpectral.GridPosition(doppler, out int i0, out double t);
		Span<double> b = stackalloc double[3];
		for (int g = 0; g < 3; g++) Add(g, texel[g], i0, t, b, rgb);

		// The body mixture: the floor fraction of it is the sky floor.
		double fraction = texel[6];
		if (!(fraction > 0.0)) fraction = 0.0; else if (fraction > 1.0) fraction = 1.0;
		Span<double> floorW = stackalloc double[3];
		Span<double> rest = stackalloc double[3];
		for (int k = 0; k < 3; k++) {
			double w = texel[3 + k];
			floorW[k] = w * fraction;
			Add(SkySpectral.Bb2500 + k, w * (1.0 - fraction), i0, t, b, rgb);
		}
		double cold = Swap(floorW, SkySpectral.RestWeights2000, 1.0 - p.ColdDustShare, rest);
		rest.CopyTo(floorW);
		double glow = Swap(floorW, SkySpectral.RestWeights1500, p.FloorGlow, rest);
		for (int k = 0; k < 3; k++) Add(SkySpectral.Bb2500 + k, rest[k], i0, t, b, rgb);
		if (double.IsFinite(cold)) Add(SkySpectral.Bb2000, cold, i0, t, b, rgb);
		if (double.IsFinite(glow)) Add(SkySpectral.Bb1500, glow, i0, t, b, rgb);
		double warm = p.FloorGlow * p.FloorGlowWarmAddition * Math.Max(texel[7], 0f);
		Add(SkySpectral.Bb3000, warm, i0, t, b, rgb);

		// The stars keep their measured tint at the received temperature.
		if (texel[8] != 0f || texel[9] != 0f || texel[10] != 0f) {
			StarTemperatureDoppler.Apply(texel[8], texel[9], texel[10], texel[11], doppler, b);
			for (int k = 0; k < 3; k++) rgb[k] += b[k];
		}
	}
}
