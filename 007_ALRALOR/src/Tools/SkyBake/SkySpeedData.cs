/*
 * Reads baked sky data back as SpectralSkyCube instances, either from a 12-channel speed-data EXR
 * holding six stacked faces or from NumPy coefficient and star arrays. Both paths build per-face
 * arrays of 12 floats per texel, then derive a 3-channel rest colour per texel through
 * BraraRoShading.RestColor. A separate reader splits a cross-layout cube into per-face interleaved
 * arrays, and a helper hashes files.
 */
namespace ALRALOR.Tools.SkyBake;

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using ALRALOR.Shared.Sky.V5.Generation;

// Loading the speed-data cube back, and the look-dev inputs of --sky-bake-lookdev.
public static class SkySpeedData
	{
	/// <summary>
	/// Floats per texel in every per-face component array; texel i, slot c sits at i*C + c.
	/// </summary>
	private const int C = 12;

	/// Speed-data cube face f read back as (n*n, 12): the 12 CS values per texel,
	/// ready for BraraRoShading. No packing, no 8 bits in between.
	public static float[] ReadSpeedFace(string speedPath, int face, int n)
		{
		if (face < 0 || face >= 6) throw new ArgumentOutOfRangeException(nameof(face));
		// Faces are stacked vertically, n rows each; with n=64, face 2 reads rows 128 to 191.
		var rows = ExrFile.ReadRows(speedPath, face * n, n);
		if (rows.Width != n) throw new InvalidDataException($"Speed data face is {rows.Width} wide, expected {n}.");
		// Channel count and names must match in order, because planes are later copied by index.
		for (int c = 0; c < C; c++)
			if (rows.Channels.Count != C || rows.Channels[c] != SkyBakePipeline.SpeedChannelNames[c])
				throw new InvalidDataException("Speed data channels differ from sky-speed-spectral-v6-cs-2.");
		var values = new float[n * n * C];
		for (int c = 0; c < C; c++)
			{ var plane = rows.Planes[c]; for (int i = 0; i < n * n; i++) values[i * C + c] = plane[i]; }
		return values;
		}

	public static float[][] ReadCrossFaces(string cubePath, int n) => ReadCrossFaces(cubePath, n, 3);

	public static float[][] ReadCrossFaces(string cubePath, int n, int channels)
		{
		float[][] faces = new float[6][];
		string[] names = ["R", "G", "B", "A"];
		// The cross is three bands of n rows and four cells wide; each band is read once and its
		// cells are cut out.
		for (int fileRow = 0; fileRow < 3; fileRow++)
			{
			var rows = ExrFile.ReadRows(cubePath, fileRow * n, n);
			if (rows.Width != 4 * n) throw new InvalidDataException($"Cross is {rows.Width} wide, expected {4 * n}.");
			float[][] planes = new float[channels][];
			// Takes the first channels names of R, G, B, A, so channels above 4 runs past the name
			// array.
			for (int c = 0; c < channels; c++) planes[c] = rows.Plane(names[c]);
			foreach ((int face, int col, int row) in SkyCubeLayout.CrossCells)
				if (row == fileRow)
					{
					var face4 = new float[n * n * channels];
					for (int py = 0; py < n; py++)
						for (int px = 0; px < n; px++)
							for (int c = 0; c < channels; c++)
								face4[(py * n + px) * channels + c] = planes[c][py * 4 * n + col * n + px];
					faces[face] = face4;
					}
			}
		return faces;
		}

	/// sky-speed-spectral-v6-cs-2.exr (the minimal v5 sky task: coefficients + 4 extra stars):
	/// the only place the v5 path reads the EXR back.
	public static SpectralSkyCube LoadSpeedCube(string speedPath, int n)
		{
		var speedFaces = new float[6][];
		// Reads the file once per face, each call checking width and channels again.
		for (int face = 0; face < speedFaces.Length; face++) speedFaces[face] = SkySpeedData.ReadSpeedFace(speedPath, face, n);
		return new SpectralSkyCube(n, RestColours(speedFaces, n), speedFaces, null);
		}

	/// sky_lookdev.npz: the 6 band coefficients (6-band part only) + the 4 extra stars.
	public static SpectralSkyCube FromLookdev(string coefPath, string starsPath)
		{
		var coefShape = NpyFile.Shape(coefPath);
		var starsShape = NpyFile.Shape(starsPath);
		// Faces must be square and both arrays must share N.
		if (coefShape.Length != 4 || coefShape[0] != 6 || coefShape[1] != coefShape[2] || coefShape[3] != 6) throw new InvalidDataException("Coefficients must be (6, N, N, 6).");
		if (starsShape.Length != 4 || starsShape[0] != 6 || starsShape[1] != coefShape[1] || starsShape[2] != coefShape[2] || starsShape[3] != 4) throw new InvalidDataException("Stars must be (6, N, N, 4).");
		int n = coefShape[1];
		var comps = new float[6][];
		for (int face = 0; face < comps.Length; face++)
			{
			var coef = NpyFile.ReadSlice(coefPath, face);
			var stars = NpyFile.ReadSlice(starsPath, face);
			var e = new float[n * n * C];
			for (int i = 0; i < n * n; i++)
				{
				// Coefficients fill slots 0 to 5 and stars slots 8 to 11; slots 6 and 7 stay zero.
				for (int k = 0; k < 6; k++) e[i * C + k] = coef[i * 6 + k];
				for (int k = 0; k < 4; k++) e[i * C + 8 + k] = stars[i * 4 + k];
				}
			comps[face] = e;
			}
		return new SpectralSkyCube(n, RestColours(comps, n), comps, null);
		}

	private static float[][] RestColours(float[][] comps, int n)
		{
		var colors = new float[comps.Length][];
		for (int face = 0; face < comps.Length; face++) colors[face] = RestColourFace(comps[face], n);
		return colors;
		}

	/// Per-texel rest colour of a face = the shader at dust 0 (the samples). (n*n, 12) -> (n*n, 3).
	public static float[] RestColourFace(float[] comp, int n)
		{
		var rest = new float[n * n * 3];
		// One stack buffer is reused for every texel, since RestColor writes its result into it.
		Span<double> rgb = stackalloc double[3];
		for (int s = 0; s < n * n; s++)
			{
			BraraRoShading.RestColor(new ReadOnlySpan<float>(comp, s * C, C), rgb);
			for (int c = 0; c < 3; c++) rest[3 * s + c] = (float)rgb[c];
			}
		return rest;
		}

	public static string Sha256(string path)
		{
		using var stream = File.OpenRead(path);
		// Returns 64 lowercase hex characters, hashing the file as a stream.
		return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
		}
	}

/// One decoded plane: f32 planes + the pack's real semantics.
public sealed record SkyDecodedPlane(string Name, int Channels, int Divisor, int DecodedFaceSize, string[] Faces, JsonElement Info);

public sealed record SkyDecodedCase(string Dir, string CaseId, string SectorKey,
									BraraRoPackingVariant Variant, BraraRoPlaneLayout Layout, int FaceSize, IReadOnlyList<SkyDecodedPlane> Planes, JsonElement Info);

public sealed record SkyFaceMap(int UnityFace, int SkyFace, int Transform, double Error, double SecondError);
