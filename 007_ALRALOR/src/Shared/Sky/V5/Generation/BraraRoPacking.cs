using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Generation;

using Math = System.Math;

/// One renderer plane, described once for every consumer (VRAM account, upload, probe dump) — never a raw number typed twice.
public sealed record BraraRoPlane(
	string Name, int Channels, int RawBytesPerTexel, int Divisor,
	string CompressedFormat, double CompressedBytesPerTexel);

/// <summary>
/// The packing variants as encode/decode over a cube face's channel block. Every write takes the Half16/Unorm8 model
/// of its target format, so the round trip is the real error.
/// </summary>
/// <remarks>
/// Layout: stride 12 floats per texel; the star components sit at offset 8..11.
/// </remarks>
public static class BraraRoPacking {
	/// <summary>
	/// Texel stride of the face buffers: slots 0..5 are the six components, 6 and 7 the floor
	/// values, 8..10 star RGB and 11 the star Y·lnT.
	/// </summary>
	private const int C = 12;
	private const double StarChromaScale = 4.0;
	/// <summary>
	/// LnTMin is ln(1000) and LnTSpan is ln(100), so the stored lnT covers temperatures from 1000
	/// to 100000 before the Unorm8 clamp.
	/// </summary>
	private const double LnTMin = 6.907755278982137;
	private const double LnTSpan = 4.605170185988092;

	/// <summary>
	/// The plane table per variant: every row is the renderer's own account, the BC6H planes at 1.333 B/texel.
	/// The variant is the parameter, so no caller can pair one variant's formats with another's dimensions.
	/// </summary>
	public static IReadOnlyList<BraraRoPlane> Describe(BraraRoPackingVariant v) {
		switch (v) {
			case BraraRoPackingVariant.FullChannels:
				return new[] {
					new BraraRoPlane("газ R/G/B + ЧТ 2500", 4, 8, 1, "BC6H (RGB)", 4.0 / 3.0),
					new BraraRoPlane("ЧТ 6000/40000 + пол", 4, 8, 1, "BC6H (RGB)", 4.0 / 3.0),
					new BraraRoPlane("звёзды RGB + Y·lnT", 4, 8, 1, "BC6H (RGB)", 4.0 / 3.0),
				};
			case BraraRoPackingVariant.HalfResolutionComponents:
				return new[] {
					new BraraRoPlane("газ R/G/B + ЧТ 2500 (½)", 4, 8, 2, "BC6H (RGB)", 4.0 / 3.0),
					new BraraRoPlane("ЧТ 6000/40000 + пол (½)", 4, 8, 2, "BC6H (RGB)", 4.0 / 3.0),
					new BraraRoPlane("звёзды RGB + Y·lnT", 4, 8, 1, "BC6H (RGB)", 4.0 / 3.0),
				};
			case BraraRoPackingVariant.PackedRgba:
				return new[] {
					RestColourPlane,
					new BraraRoPlane("доли: звёзды, их цвет, lnT", 4, 4, 1, "BC7", 1),
					new BraraRoPlane("доли: газ R/G/B, доля пола", 4, 4, 1, "BC7", 1),
					new BraraRoPlane("доли: ЧТ 2500/6000/40000, свет пола", 4, 4, 1, "BC7", 1),
				};
			case BraraRoPackingVariant.PackedRgbaHalfResolution:
				return new[] {
					RestColourPlane,
					new BraraRoPlane("доли: звёзды, их цвет, lnT", 4, 4, 1, "BC7", 1),
					new BraraRoPlane("доли: газ R/G/B, доля пола (½)", 4, 4, 2, "BC7", 1),
					new BraraRoPlane("доли: ЧТ 2500/6000/40000, свет пола (½)", 4, 4, 2, "BC7", 1),
				};
			default:
				throw new ArgumentOutOfRangeException(nameof(v));
		}
	}

	/// <summary>
	/// The layout form of <see cref="Describe(BraraRoPackingVariant)"/>. Rgb4 splits into four RGB BC6H planes;
	/// Hybrid keeps three BC6H planes with the stars and Y·lnT in an RGBAHalf companion. Both apply to the two
	/// BC6H variants only; <see cref="BraraRoPlaneLayout.Rgba"/> is the existing table.
	/// </summary>
	public static IReadOnlyList<BraraRoPlane> Describe(BraraRoPackingVariant v, BraraRoPlaneLayout layout) {
		// Default layout, or a packed variant with Default, falls through to the three- or
		// four-plane table; any other pairing throws in RequireSplit.
		if (!RequireSplit(v, layout)) return Describe(v);
		int div = v == BraraRoPackingVariant.HalfResolutionComponents ? 2 : 1;
		string half = div == 2 ? " (½)" : "";
		if (layout == BraraRoPlaneLayout.Hybrid) return new[] {
			new BraraRoPlane("газ R/G/B" + half, 3, 8, div, "BC6H", 1),
			new BraraRoPlane("ЧТ 2500/6000/40000" + half, 3, 8, div, "BC6H", 1),
			new BraraRoPlane("доля и свет пола", 3, 8, 1, "BC6H", 1),
			new BraraRoPlane("звёзды RGB + Y·lnT", 4, 8, 1, "RGBAHalf", 8),
		};
		return new[] {
			new BraraRoPlane("газ R/G/B" + half, 3, 8, div, "BC6H", 1),
			new BraraRoPlane("ЧТ 2500/6000/40000" + half, 3, 8, div, "BC6H", 1),
			new BraraRoPlane("звёзды RGB", 3, 8, 1, "BC6H", 1),
			new BraraRoPlane("Y·lnT звёзд, доля и свет пола", 3, 8, 1, "BC6H", 1),
		};
	}

	private static bool RequireSplit(BraraRoPackingVariant v, BraraRoPlaneLayout layout) {
		if (layout == BraraRoPlaneLayout.Rgba) return false;
		// Unknown layout values throw here rather than being treated as Default.
		if (layout != BraraRoPlaneLayout.Rgb4 && layout != BraraRoPlaneLayout.Hybrid) throw new ArgumentOutOfRangeException(nameof(layout));
		if (v != BraraRoPackingVariant.FullChannels && v != BraraRoPackingVariant.HalfResolutionComponents)
			throw new ArgumentException($"Layout {layout} applies only to FullChannels and HalfResolutionComponents, not {v}.", nameof(layout));
		return true;
	}

	/// <summary>The one VRAM account: bytes per face across a plane description, raw or compressed.</summary>
	public static long BytesPerFace(IReadOnlyList<BraraRoPlane> planes, int size, bool compressed) {
		double sum = 0;
		foreach (var p in planes) {
			// Integer division per plane: a half-resolution plane on a 1024 face counts 512·512
			// texels; an odd size drops the last row and column.
			long texels = (long)(size / p.Divisor) * (size / p.Divisor);
			sum += texels * (compressed ? p.CompressedBytesPerTexel : p.RawBytesPerTexel);
		}
		// Summed as double because the BC6H rows cost 4/3 B/texel, e.g. 3·1024²·4/3 = 4194304
		// bytes; rounding happens once for the face, not per plane.
		return (long)System.Math.Round(sum);
	}

	/// <summary>Pack every face, store in the target format, unpack — the exact numeric effect of uploading the variant.</summary>
	public static float[][] RoundTrip(SpectralSkyCube cube, BraraRoPackingVariant v) {
		if (cube == null) throw new ArgumentNullException(nameof(cube));
		var faces = new float[6][];
		for (int k = 0; k < faces.Length; k++)
			faces[k] = RoundTripFace(cube.Components[k], cube.Colour[k], cube.Size, v);
		return faces;
	}

	/// <summary>The layout form of <see cref="RoundTrip(SpectralSkyCube, BraraRoPackingVariant)"/>: pack, store in the
	/// declared layout's formats, unpack — the exact numeric effect of uploading that variant × layout.</summary>
	public static float[][] RoundTrip(SpectralSkyCube cube, BraraRoPackingVariant v, BraraRoPlaneLayout layout) {
		if (cube == null) throw new ArgumentNullException(nameof(cube));
		var faces = new float[6][];
		for (int k = 0; k < faces.Length; k++)
			faces[k] = RoundTripFace(cube.Components[k], cube.Colour[k], cube.Size, v, layout);
		return faces;
	}

	public static float[] RoundTripFace(float[] comp, float[] colour, int n, BraraRoPackingVariant v)
		=> DecodeFace(EncodeFace(comp, colour, n, v), n, v);

	public static float[] RoundTripFace(float[] comp, float[] colour, int n, BraraRoPackingVariant v, BraraRoPlaneLayout layout)
		=> DecodeFace(EncodeFace(comp, colour, n, v, layout), n, v, layout);

	/// <summary>
	/// The layout form of <see cref="EncodeFace(float[], float[], int, BraraRoPackingVariant)"/>: two component planes of
	/// three channels (half resolution under HalfResolutionComponents), then Rgb4's star RGB plane and Y·lnT/floor plane,
	/// or Hybrid's floor plane and four-channel star plane.
	/// </summary>
	public static float[][] EncodeFace(float[] comp, float[] colour, int n, BraraRoPackingVariant v, BraraRoPlaneLayout layout) {
		if (!RequireSplit(v, layout)) return EncodeFace(comp, colour, n, v);
		if (comp == null) throw new ArgumentNullException(nameof(comp));
		bool half = v == BraraRoPackingVariant.HalfResolutionComponents;
		// Downsample reads 2×2 blocks and Upsample clamps its left neighbour to m−2, so the face
		// must be even and its half size at least 2.
		if (v == BraraRoPackingVariant.HalfResolutionComponents && (n < 4 || (n & 1) != 0))
			throw new ArgumentOutOfRangeException(nameof(n), "Even face size of at least 4 expected.");
		float[] nebA = half ? Downsample(comp, n, 0, 3, Half16) : Plane(comp, n, 0, 3, Half16);
		float[] nebB = half ? Downsample(comp, n, 3, 3, Half16) : Plane(comp, n, 3, 3, Half16);
		if (layout == BraraRoPlaneLayout.Hybrid) {
			// Channel 2 of this plane is never written and stays 0; decode reads only channels 0
			// and 1.
			var plane3 = new float[n * n * 3];
			for (int i = 0; i < n * n; i++) {
				plane3[3 * i] = Half16(comp[i * C + 6]);
				plane3[3 * i + 1] = Half16(comp[i * C + 7]);
			}
			return new[] { nebA, nebB, plane3, StarPlane(comp, n) };
		}
		// Star RGB goes into its own BC6H plane here, so Y·lnT moves to the floor plane's first
		// channel.
		float[] plane2 = Plane(comp, n, 8, 3, Half16);
		var plane3b = new float[n * n * 3];
		for (int i = 0; i < n * n; i++) {
			int b = i * C;
			plane3b[3 * i] = StarYLnT(comp, b);
			plane3b[3 * i + 1] = Half16(comp[b + 6]);
			plane3b[3 * i + 2] = Half16(comp[b + 7]);
		}
		return new[] { nebA, nebB, plane2, plane3b };
	}

	/// <summary>Decode one face from the declared layout's planes — the inverse of the layout encode.</summary>
	public static float[] DecodeFace(IReadOnlyList<float[]> planes, int n, BraraRoPackingVariant v, BraraRoPlaneLayout layout) {
		if (!RequireSplit(v, layout)) return DecodeFace(planes, n, v);
		if (planes == null) throw new ArgumentNullException(nameof(planes));
		// Both split layouts always produce exactly four planes; a different count means planes
		// from another variant or layout.
		if (planes.Count != 4) throw new ArgumentException(layout + " layout has 4 planes.", nameof(planes));
		var o = new float[n * n * C];
		bool half = v == BraraRoPackingVariant.HalfResolutionComponents;
		for (int k = 0; k < 2; k++) {
			// Half-resolution component planes are rebuilt bilinearly into the three slots at 3·k.
			if (half) { Upsample(planes[k], n, o, 3 * k, 3); continue; }
			for (int i = 0; i < n * n; i++)
				for (int j = 0; j < 3; j++)
					o[i * C + 3 * k + j] = planes[k][i * 3 + j];
		}
		if (layout == BraraRoPlaneLayout.Hybrid) {
			for (int i = 0; i < n * n; i++) {
				o[i * C + 6] = planes[2][i * 3];
				o[i * C + 7] = planes[2][i * 3 + 1];
			}
			DecodeStars(planes[3], n, o);
			return o;
		}
		for (int i = 0; i < n * n; i++) {
			int b = i * C;
			for (int j = 0; j < 3; j++) o[b + 8 + j] = planes[2][i * 3 + j];
			// Rgb4 stores Y·lnT first in plane 3, ahead of the two floor values, so the slot order
			// differs from encode's component order.
			o[b + 11] = planes[3][i * 3];
			o[b + 6] = planes[3][i * 3 + 1];
			o[b + 7] = planes[3][i * 3 + 2];
		}
		return o;
	}

	public static float[][] EncodeFace(float[] comp, float[] colour, int n, BraraRoPackingVariant v) {
		if (comp == null) throw new ArgumentNullException(nameof(comp));
		switch (v) {
			case BraraRoPackingVariant.FullChannels: {
				return new[] {
					Plane(comp, n, 0, Half16),
					Plane(comp, n, 4, Half16),
					StarPlane(comp, n),
				};
			}
			case BraraRoPackingVariant.HalfResolutionComponents: {
				// Same even, at-least-4 size rule as the layout encode, checked before any plane
				// is built.
				if (n < 4 || (n & 1) != 0) throw new ArgumentOutOfRangeException(nameof(n), "Even face size of at least 4 expected.");
				return new[] {
					Downsample(comp, n, 0, Half16),
					Downsample(comp, n, 4, Half16),
					StarPlane(comp, n),
				};
			}
			case BraraRoPackingVariant.PackedRgba:
			case BraraRoPackingVariant.PackedRgbaHalfResolution:
				return EncodeShares(comp, colour, n, halfNebula: v == BraraRoPackingVariant.PackedRgbaHalfResolution);
			default:
				throw new ArgumentOutOfRangeException(nameof(v));
		}
	}

	public static float[] DecodeFace(IReadOnlyList<float[]> planes, int n, BraraRoPackingVariant v) {
		if (planes == null) throw new ArgumentNullException(nameof(planes));
		var o = new float[n * n * C];
		switch (v) {
			case BraraRoPackingVariant.FullChannels:
			case BraraRoPackingVariant.HalfResolutionComponents: {
				// Component planes hold 4 channels; the star plane is plane 2.
				bool half = v == BraraRoPackingVariant.HalfResolutionComponents;
				for (int k = 0; k < 2; k++) {
					// Four-channel component planes land at slots 4·k, covering 0..7 in two
					// passes.
					if (half) { Upsample(planes[k], n, o, 4 * k); continue; }
					for (int i = 0; i < n * n; i++)
						for (int j = 0; j < 4; j++)
							o[i * C + 4 * k + j] = planes[k][i * 4 + j];
				}
				DecodeStars(planes[2], n, o);
				break;
			}
			case BraraRoPackingVariant.PackedRgba:
			case BraraRoPackingVariant.PackedRgbaHalfResolution:
				DecodeShares(planes, n, o, halfNebula: v == BraraRoPackingVariant.PackedRgbaHalfResolution);
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(v));
		}
		return o;
	}

	// --- encoders (write the target format's model of every stored value) ---

	private static float[] Plane(float[] buf, int n, int from, Func<float, float> quant) => Plane(buf, n, from, 4, quant);

	private static float[] Plane(float[] buf, int n, int from, int count, Func<float, float> quant) {
		var p = new float[n * n * count];
		for (int i = 0; i < n * n; i++)
			for (int j = 0; j < count; j++)
				p[i * count + j] = quant(buf[i * C + from + j]);
		return p;
	}

	/// <summary>The star plane: the three star channels as half floats, then the Y·lnT component.</summary>
	private static float[] StarPlane(float[] comp, int n) {
		var p = new float[n * n * 4];
		for (int i = 0; i < n * n; i++) {
			int b = i * C;
			for (int j = 0; j < 3; j++) p[i * 4 + j] = Half16(comp[b + 8 + j]);
			p[i * 4 + 3] = StarYLnT(comp, b);
		}
		return p;
	}

	/// <summary>The star's Y·lnT component rescaled to the Half16-stored star luminance, itself Half16-modeled.</summary>
	private static float StarYLnT(float[] comp, int b) {
		double y = comp[b + 8] * SkySpectral.Lum[0] + comp[b + 9] * SkySpectral.Lum[1] + comp[b + 10] * SkySpectral.Lum[2];
		// Written as !(y > …) so NaN luminance also yields 0 instead of propagating.
		if (!(y > 1e-12)) return 0f;
		double yh = Half16(comp[b + 8]) * SkySpectral.Lum[0] + Half16(comp[b + 9]) * SkySpectral.Lum[1] + Half16(comp[b + 10]) * SkySpectral.Lum[2];
		// Y·lnT is rescaled by the ratio of Half16-stored to true star luminance, so decode
		// divides by the same stored luminance it will see.
		return Half16((float)(comp[b + 11] / y * yh));
	}

	/// <summary>The star plane's four values put back at slots 8..11.</summary>
	private static void DecodeStars(float[] p, int n, float[] o) {
		for (int i = 0; i < n * n; i++) {
			int b = i * C;
			for (int j = 0; j < 4; j++) o[b + 8 + j] = p[i * 4 + j];
		}
	}

	private static float[][] EncodeShares(float[] comp, float[] colour, int n, bool halfNebula) {
		int area = n * n;
		var x = new float[area * 3];
		for (int i = 0; i < area; i++)
			for (int j = 0; j < 3; j++) x[3 * i + j] = Half16(colour[3 * i + j]);

		var c = new float[comp.Length];
		for (int i = 0; i < area; i++) {
			// Luminance comes from the Half16 rest colour, the value decode will rebuild from
			// plane 0, so the shares split what the GPU actually stores.
			double y = 0; for (int j = 0; j < 3; j++) y += x[3 * i + j] * SkySpectral.Lum[j];
			int b = i * C;
			if (!(y > 1e-12)) continue; // no light: every share stays 0.
			double w0 = comp[b + 8], w1 = comp[b + 9], w2 = comp[b + 10], y8 = w0 * SkySpectral.Lum[0] + w1 * SkySpectral.Lum[1] + w2 * SkySpectral.Lum[2];
			// The star share is quantised before the rest luminance is derived, so decode's p8 =
			// y·(1 − share) matches exactly.
			c[b + 8] = Unorm8((float)(y8 / y));           // star share of the luminance
			double p8 = y * (1f - c[b + 8]);              // luminance left to the rest
			if (p8 > 1e-12) {                             // the rest as shares of that luminance
				// Slot 6 is skipped here and copied raw below; it is the only slot not stored as a
				// share of p8.
				for (int k = 0; k < 6; k++) c[b + k] = (float)(comp[b + k] / p8);
				c[b + 7] = (float)(comp[b + 7] / p8);
			}
			c[b + 6] = comp[b + 6];
			if (y8 > 1e-12) {
				// The 1/4 scale keeps channel fractions up to 4 inside the Unorm8 [0,1] range;
				// green is not stored and is rebuilt from the luminance weights on decode.
				c[b + 9] = (float)(w0 / y8 / 4.0);        // star channel fractions over its luminance, scaled by 1/4
				c[b + 10] = (float)(w2 / y8 / 4.0);
				c[b + 11] = (float)((comp[b + 11] / y8 - LnTMin) / LnTSpan); // star lnT normalised over [LnTMin, LnTMin + LnTSpan]
			}
		}

		// Unorm8 store of every share; under halfNebula the nebula shares are quantised after the downsample.
		for (int i = 0; i < c.Length; i++)
			if (!halfNebula || i % C >= 8) c[i] = Unorm8(c[i]);
		var unc = new float[area * C];
		for (int i = 0; i < area; i++) {
			int b = i * C;
			unc[b] = c[b]; unc[b + 1] = c[b + 1]; unc[b + 2] = c[b + 2];
			// Slot 6 goes to position 3, so the first RGBA plane holds gas R/G/B plus the 2500
			// share and the second the other component shares plus slot 7.
			unc[b + 3] = c[b + 6]; unc[b + 4] = c[b + 3]; unc[b + 5] = c[b + 4]; unc[b + 6] = c[b + 5]; unc[b + 7] = c[b + 7];
		}
		Func<float, float> identity = x => x;
		var nebA = halfNebula ? Downsample(unc, n, 0, Unorm8) : Plane(unc, n, 0, identity);
		var nebB = halfNebula ? Downsample(unc, n, 4, Unorm8) : Plane(unc, n, 4, identity);
		return new[] { x, Plane(c, n, 8, identity), nebA, nebB };
	}

	private static void DecodeShares(IReadOnlyList<float[]> planes, int n, float[] o, bool halfNebula) {
		int area = n * n;
		float[] rest = planes[0], c = new float[area * C], nebulaFull = new float[area * C];
		for (int k = 0; k < 2; k++) {
			if (halfNebula) Upsample(planes[2 + k], n, nebulaFull, 4 * k);
			else for (int i = 0; i < area; i++)
				for (int j = 0; j < 4; j++) nebulaFull[i * C + 4 * k + j] = planes[2 + k][i * 4 + j];
		}
		for (int i = 0; i < area; i++) {
			int b = i * C;
			c[b] = nebulaFull[b]; c[b + 1] = nebulaFull[b + 1]; c[b + 2] = nebulaFull[b + 2];
			// Inverse of the encode reorder: position 3 returns to slot 6 and positions 4..6 to
			// slots 3..5.
			c[b + 6] = nebulaFull[b + 3]; c[b + 3] = nebulaFull[b + 4]; c[b + 4] = nebulaFull[b + 5]; c[b + 5] = nebulaFull[b + 6]; c[b + 7] = nebulaFull[b + 7];
			for (int j = 0; j < 4; j++) c[b + 8 + j] = planes[1][i * 4 + j];
		}
		for (int i = 0; i < area; i++) {
			int b = i * C;
			double y = 0; for (int j = 0; j < 3; j++) y += rest[3 * i + j] * SkySpectral.Lum[j];
			double y8 = c[b + 8] * y, p8 = y - y8; // the star share splits the luminance
			for (int k = 0; k < 6; k++) o[b + k] = (float)(c[b + k] * p8);
			o[b + 6] = c[b + 6];
			o[b + 7] = (float)(c[b + 7] * p8);
			double g = c[b + 9] * 4.0, bRatio = c[b + 10] * 4.0;
			// The unstored channel follows from the fractions summing to luminance 1:
			// Lum·(fractions) = 1.
			double r = (1.0 - SkySpectral.Lum[0] * g - SkySpectral.Lum[2] * bRatio) / SkySpectral.Lum[1];
			o[b + 8] = (float)(y8 * g);
			o[b + 9] = (float)(y8 * r);
			o[b + 10] = (float)(y8 * bRatio);
			o[b + 11] = (float)(y8 * (LnTMin + c[b + 11] * LnTSpan));
		}
	}

	// --- quantisers (the exact stored behaviour, so round-trip error is the format's real error) ---

	private static float[] Downsample(float[] buf, int n, int from, Func<float, float> quant) => Downsample(buf, n, from, 4, quant);

	private static float[] Downsample(float[] buf, int n, int from, int count, Func<float, float> quant) {
		// 2x2 box average, stored per the quantiser.
		int n2 = n / 2;
		var p = new float[n2 * n2 * count];
		for (int y = 0; y < n2; y++)
			for (int x = 0; x < n2; x++)
				for (int j = 0; j < count; j++) {
					int c0 = from + j;
					float a = buf[(2 * y * n + 2 * x) * C + c0], b = buf[((2 * y + 1) * n + 2 * x) * C + c0];
					float d = buf[(2 * y * n + 2 * x + 1) * C + c0], e = buf[((2 * y + 1) * n + 2 * x + 1) * C + c0];
					p[(y * n2 + x) * count + j] = quant(0.25f * (a + b + d + e));
				}
		return p;
	}

	private static void Upsample(float[] low, int n, float[] dst, int to) => Upsample(low, n, dst, to, 4);

	private static void Upsample(float[] low, int n, float[] dst, int to, int count) {
		// Bilinear reconstruction around full-resolution texel centres.
		int m = n / 2;
		for (int y = 0; y < n; y++) {
			// Low-res texel centres sit at half-integer positions; e.g. y = 0 gives fy = −0.25,
			// clamped by y0 = 0 and wy = 0, so edges repeat rather than extrapolate.
			double fy = (y + 0.5) / 2.0 - 0.5; int y0 = Clamp((int)Math.Floor(fy), 0, m - 2); double wy = Clamp01(fy - y0);
			for (int x = 0; x < n; x++) {
				double fx = (x + 0.5) / 2.0 - 0.5; int x0 = Clamp((int)Math.Floor(fx), 0, m - 2); double wx = Clamp01(fx - x0);
				for (int k = 0; k < count; k++) {
					double v00 = low[(y0 * m + x0) * count + k], v01 = low[(y0 * m + x0 + 1) * count + k];
					double v10 = low[((y0 + 1) * m + x0) * count + k], v11 = low[((y0 + 1) * m + x0 + 1) * count + k];
					dst[(y * n + x) * C + to + k] = (float)((v00 * (1 - wx) + v01 * wx) * (1 - wy) + (v10 * (1 - wx) + v11 * wx) * wy);
				}
			}
		}
	}

	/// <summary>Round-to-nearest-even float16 magnitude model; 65520 = binary16 overflow threshold.</summary>
	public static float Half16(float v) {
		if (float.IsNaN(v) || v == 0f) return v;
		double a = Math.Abs(v);
		// Magnitudes from 65520 upward round to infinity in binary16, so they are returned as a
		// signed infinity.
		if (a >= 65520.0) return v > 0f ? float.PositiveInfinity : float.NegativeInfinity;
		int exp = ((BitConverter.SingleToInt32Bits(v) >> 23) & 0xFF) - 127;
		// Below exponent −14 the half is subnormal with a fixed step of 2⁻²⁴; otherwise the step
		// is 2^(exp−10) for the 10-bit mantissa.
		int eff = exp < -14 ? -24 : exp - 10;
		// Builds the power of two 2^eff directly from double exponent bits.
		double ulp = BitConverter.Int64BitsToDouble((long)(1023 + eff) << 52);
		double q = Math.Round(a / ulp, MidpointRounding.ToEven) * ulp;
		return (float)(v < 0f ? -q : q);
	}

	/// <summary>A UNORM8 texture write: clamp then round to the nearest /255 (negatives clamp to 0).</summary>
	public static float Unorm8(float v) => (float)(Math.Round((v < 0f ? 0f : v > 1f ? 1f : v) * 255.0) / 255.0);

	private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
	private static double Clamp01(double v) => v < 0.0 ? 0.0 : v > 1.0 ? 1.0 : v;

	/// <summary>The rest-colour plane of the packed variants: RGB in BC6H.</summary>
	public static readonly BraraRoPlane RestColourPlane = new("цвет покоя RGB", 3, 8, 1, "BC6H", 1);

}
