/*
 * Tests whether the packed star planes still give back the same star temperatures and speed errors
 * after GPU-style filtering. Each test builds a face of 12 channels per texel and packs it with
 * EncodeFace. It then applies Box (mip averaging) or Corner (bilinear) to the packed planes,
 * unpacks them with DecodeFace, and compares the result with the unpacked floats filtered in the
 * same way. AssertWithinAcG12 runs Check on the two faces and requires every reported speed error
 * to stay within SpeedTolerance.
 */
using System.Globalization;
using NUnit.Framework;
using static ALRALOR.Shared.Sky.V5.Generation.SkySpectral;
using static ALRALOR.Shared.Sky.V5.Generation.BraraRoPacking;
using static ALRALOR.Shared.Sky.V5.Generation.BraraRoVerification;
using static ALRALOR.Tools.SkyBake.SkySpeedData;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// Checks that packed star planes keep their temperature and speed accuracy under the GPU's
/// box mip and bilinear filtering.
/// </summary>
[TestFixture]
public sealed class BraraRoStarFilteringTests
{
	/// <summary>
	/// Channels per texel. Star values sit in channels 8 to 11, and all other channels stay zero in
	/// these tests.
	/// </summary>
	private const int C = 12;
	private static string FixturePath => Path.Combine(SectorTestPaths.RepoRoot(), "src", "shared",
		"Tests", "Fixtures", "sky-v5-speed", "speed-stars-perekrestok-region.csv");

	[Test]
	public void StarNextToEmptyTexels_KeepsItsTemperatureUnderTheGpuFilter()
	{
		var star = new float[4 * C];
		float a = 1f;
		float b = 0.6f;
		float c = 0.35f;
		// Channel 11 stores this Lum-weighted sum multiplied by ln(T). Dividing it by the same
		// weighted sum gives back ln(T) no matter how much the texel has been scaled.
		double blocker = a * Lum[0] + b * Lum[1] + c * Lum[2];

		// Only texel 0 of the 2×2 face gets star data, so the box mean divides every star channel
		// by about four.
		star[8] = a;
		star[9] = b;
		star[10] = c;
		star[11] = (float)(blocker * Math.Log(3000.0));

		// box filter the 2×2 face down to 1×1
		var planes = DecodeFace(Filter(EncodeFace(star, new float[C], 2, BraraRoPackingVariant.FullChannels,
			BraraRoPlaneLayout.Hybrid), 2, Box, storeHalf: true), 1, BraraRoPackingVariant.FullChannels,
			BraraRoPlaneLayout.Hybrid);

		double opticalDepth = planes[8] * Lum[0] + planes[9] * Lum[1] + planes[10] * Lum[2];
		// Because all four channels shrink by the same factor, the ratio stays near ln(3000) ≈
		// 8.006, and Exp brings it back to about 3000 K. Half rounding is the only thing allowed
		// to move it, within 0.5%.
		double kelvin = Math.Exp(planes[11] / opticalDepth);
		TestContext.Out.WriteLine(FormattableString.Invariant($"температура звезды после фильтра: {kelvin:F0} K"));

		Assert.That(kelvin, Is.EqualTo(3000.0).Within(0.5).Percent);
	}

	[Category("LeftOut")]
	[Test]
	public void RealSectorStars_GamePathMatchesTheOfflineFrameSample()
	{
		var (comp, size) = ReadFixture();

		// The reference path packs the face, samples the packed planes bilinearly, and then
		// unpacks them. Corner turns a size-n face into a face of size n-1.
		var expected = Decode(Filter(EncodeFace(comp, new float[size * size * 3], size,
			BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Hybrid), size, Corner, storeHalf: false),
			size - 1);

		AssertWithinAcG12("bilinear-mip0 vs float32", Filter(new[] { comp }, size, Corner, storeHalf: false)[0],
			expected, size - 1);
	}

	[Category("LeftOut")]
	[TestCase("mip1", 1, false)]
	[TestCase("bilinear-mip1", 1, true)]
	[TestCase("mip2", 2, false)]
	[TestCase("mip3", 3, false)]
	public void RealSectorStars_ShaderDecodingCommutesWithTheGpuFilter(string name, int mipLevel, bool bilinear)
	{
		var (comp, size) = ReadFixture();

		// The same encoded data feeds both paths. Decoding it first means both sides start from
		// identical values, so any later difference comes from the filter.
		var bytes = EncodeFace(comp, new float[size * size * 3], size, BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Hybrid);
		var floats = new[] { Decode(bytes, size) };
		int n = size;

		for (int i = 0; i < mipLevel; i++)
		{
			bytes = Filter(bytes, n, Box, storeHalf: true);
			floats = Filter(floats, n, Box, storeHalf: true);
			// Each box step halves the side, so mip level k leaves n = size / 2^k.
			n /= 2;
		}

		if (bilinear)
		{
			bytes = Filter(bytes, n, Corner, storeHalf: false);
			floats = Filter(floats, n, Corner, storeHalf: false);
			// Corner sampling removes one row and one column.
			n--;
		}

		AssertWithinAcG12(name, floats[0], Decode(bytes, n), n);
	}

	private static float[] Decode(float[][] planes, int n) => DecodeFace(planes, n,
		BraraRoPackingVariant.FullChannels, BraraRoPlaneLayout.Hybrid);

	private delegate float[] PlaneFilter(float[] plane, int n, int channels, bool storeHalf);

	private static void AssertWithinAcG12(string name, float[] expected, float[] game, int n)
	{
		// The rest-colour face is built from the float-path result and is used as the baseline for
		// both faces being compared.
		var report = Check([expected], [RestColourFace(expected, n)], [game]);
		TestContext.Out.WriteLine($"{name}: {string.Join(", ", report.SpeedErrors.Select(s => FormattableString.Invariant($"D {s.Item1:F3}: {s.Item2:P3}")))}");

		foreach (var (speed, error) in report.SpeedErrors)
		{
			Assert.That(error, Is.LessThanOrEqualTo(SpeedTolerance), FormattableString.Invariant($"{name}, D {speed:F3}"));
		}
	}

	/// <summary>
	/// Reads the star texels of the fixture sector.
	/// </summary>
	private static (float[] Comp, int Size) ReadFixture()
	{
		int size = 0;
		float[]? comp = null;

		foreach (string line in File.ReadAllLines(FixturePath))
		{
			// Empty lines and lines starting with '#' are skipped.
			if (line.Length == 0 || line[0] == '#') continue;
			var c = line.Split(',');

			if (c[0] == "size")
			{
				size = int.Parse(c[1], CultureInfo.InvariantCulture);
				// The size line must come before any texel lines, because this is where the buffer
				// is allocated.
				comp = new float[size * size * C];
			}
			else
			{
				Assert.That(c[0], Is.EqualTo("texel"));
				int i = int.Parse(c[1], CultureInfo.InvariantCulture);

				for (int b = 0; b < 4; b++)
				{
					// Columns 2 to 5 fill star channels 8 to 11 of texel i.
					comp![i * C + 8 + b] = float.Parse(c[2 + b], NumberStyles.Float, CultureInfo.InvariantCulture);
				}
			}
		}

		Assert.That(comp, Is.Not.Null);
		return (comp!, size);
	}

	private static float[][] Filter(float[][] planes, int n, PlaneFilter filter, bool storeHalf) =>
		[.. planes.Select(p => filter(p, n, p.Length / (n * n), storeHalf))];

	/// <summary>Box filter of the previous mip level, optionally rounded to binary16.</summary>
	private static float[] Box(float[] p, int n, int channels, bool storeHalf)
	{
		// For an odd n, the last row and column are dropped. For example, n=4 gives h=2, and
		// output (1,0) averages inputs (2,0), (3,0), (2,1) and (3,1).
		int h = n / 2;
		var q = new float[h * h * channels];

		for (int y = 0; y < h; y++)
		{
			for (int x = 0; x < h; x++)
			{
				for (int c = 0; c < channels; c++)
				{
					float mean = 0.25f * (p[(2 * y * n + 2 * x) * channels + c]
						+ p[(2 * y * n + 2 * x + 1) * channels + c]
						+ p[((2 * y + 1) * n + 2 * x) * channels + c]
						+ p[((2 * y + 1) * n + 2 * x + 1) * channels + c]);

					q[(y * h + x) * channels + c] = storeHalf ? Half16(mean) : mean;
				}
			}
		}

		return q;
	}

	/// <summary>Bilinear sample at texel corners: mean of four neighbours at unit offsets, exact float32.</summary>
	private static float[] Corner(float[] p, int n, int channels, bool storeHalf)
	{
		// storeHalf is ignored here, so this result is always full float32. With n=1 the output is
		// empty.
		int h = n - 1;
		var q = new float[h * h * channels];

		for (int y = 0; y < h; y++)
		{
			for (int x = 0; x < h; x++)
			{
				for (int c = 0; c < channels; c++)
				{
					q[(y * h + x) * channels + c] = 0.25f * (p[(y * n + x) * channels + c]
						+ p[(y * n + x + 1) * channels + c]
						+ p[((y + 1) * n + x) * channels + c]
						+ p[((y + 1) * n + x + 1) * channels + c]);
				}
			}
		}

		return q;
	}
}
