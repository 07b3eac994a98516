using System;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Relativity;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Shading of the sky cube texels: the swap rule, the rest colour and the shade of an apparent direction.
/// </summary>
public static partial class BraraRoShading {
	internal const double SwapWeightFloor = 1e-12;

	/// <summary>
	/// swap = frac·max(min over channels of C(B)/w, 0); writes the rest max(C(B) − swap·w, 0) per channel and returns swap.
	/// </summary>
	internal static double Swap(ReadOnlySpan<double> cB, double[] w, double frac, Span<double> rest) {
		double min = double.PositiveInfinity;
		for (int j = 0; j < 3; j++) {
			// Channels with weight at or below the floor are ignored; if all are, min stays
			// infinite and swap becomes frac·∞.
			double ratio = w[j] > SwapWeightFloor ? cB[j] / Math.Max(w[j], SwapWeightFloor) : double.PositiveInfinity;
			if (ratio < min) min = ratio;
		}
		// Negative colour channels give swap 0 instead of a negative swap.
		if (min < 0.0) min = 0.0;
		double swap = frac * min;
		// Clamped at 0 so rounding in swap·w never leaves a negative rest channel.
		for (int j = 0; j < 3; j++) rest[j] = Math.Max(cB[j] - swap * w[j], 0.0);
		return swap;
	}

	private static void Add(int basis, double weight, int i0, double t, Span<double> b, Span<double> rgb) {
		// A zero weight skips the basis evaluation entirely.
		if (weight == 0.0) return;
		SkySpectral.BasisAt(basis, i0, t, b);
		for (int k = 0; k < 3; k++) rgb[k] += weight * b[k];
	}

	/// <summary>The rest-frame colour of a texel: its six components through the rest basis plus the star channels.</summary>
	public static void RestColor(ReadOnlySpan<float> texel, Span<double> rgb) {
		double[] rest = SkySpectral.Rest;
		for (int k = 0; k < 3; k++) {
			double sum = 0.0;
			for (int j = 0; j < 6; j++) sum += texel[j] * rest[j * 3 + k];
			// Star channels 8..10 are added unweighted; slots 6, 7 and 11 do not enter the rest
			// colour.
			rgb[k] = sum + texel[8 + k];
		}
	}

	/// <summary>Shade an apparent direction: map it to the rest frame, sample the cube there and shade with the ray's Doppler factor.</summary>
	public static void ShadeApparent(SpectralSkyCube cube, RelativisticViewContext context, ApparentSpaceDirection apparent, BraraRoParameters p, Span<double> rgb) {
		if (cube == null) throw new ArgumentNullException(nameof(cube));
		RestSpaceDirection rest = RelativisticViewTransform.ApparentToRest(context, apparent);
		double doppler = RelativisticViewTransform.DopplerFromApparentRay(context, apparent).Value;
		// Sample writes a full 12-float texel, matching the packing stride.
		Span<float> texel = stackalloc float[12];
		cube.Sample(rest.X, rest.Y, rest.Z, texel);
		Shade(texel, doppler, p, rgb);
	}
}
