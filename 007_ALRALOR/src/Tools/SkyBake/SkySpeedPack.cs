/*
 * Writes a sector's speed data as a set of plane image files with a JSON manifest, and reads such
 * a pack back. Write takes the key, face size and .speed hash from the sector manifest and
 * verifies the .speed. It then encodes each of the six faces into per-plane buffers and tiles each
 * plane's faces into a 4×3 cross. The cross becomes a half-float EXR for 8-byte-texel planes and
 * an 8-bit PNG otherwise, and each file's size and SHA256 are listed in speed-pack.json. Read
 * checks those hashes and regroups the planes by face, while FaceBytes and GpuTable estimate GPU
 * memory without touching files.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// The plane pack without an opaque container: per-plane files (EXR half-float cross /
/// RGBA PNG), a manifest over the SHA256 of each file and a back-link to the source .speed.
/// See v6-sky-speed-doc.md §3.
/// </summary>
public static class SkySpeedPack
{
	/// <summary>
	/// Written into every manifest and required verbatim by Read, so changing it makes Read reject
	/// packs written with the old value.
	/// </summary>
	public const string Format = "u2.sky.speed-pack.v1";

	/// <summary>channel content of the planes; see v6-sky-speed-doc.md §3.3.</summary>
	static readonly Dictionary<BraraRoPackingVariant, string[]> ChannelMaps = new()
	{
		[BraraRoPackingVariant.FullChannels] =
		[
			"R lines_r, G lines_g, B lines_b, A bb2500",
			"R bb6000, G bb40000, B floor_fraction, A floor_luminance",
			"R star_r, G star_g, B star_b, A y_ln_t",
		],
		[BraraRoPackingVariant.HalfResolutionComponents] =
		[
			"R lines_r, G lines_g, B lines_b, A bb2500 (half)",
			"R bb6000, G bb40000, B floor_fraction, A floor_luminance (half)",
			"R star_r, G star_g, B star_b, A y_ln_t",
		],
		[BraraRoPackingVariant.PackedRgba] =
		[
			"RGB rest colour (linear)",
			"R star_share, G star_r/Y/4, B star_b/Y/4, A (ln_t - ln1000)/ln100",
			"R/G/B lines shares, A floor_fraction",
			"R/G/B bb2500/6000/40000 shares, A floor_luminance share",
		],
		[BraraRoPackingVariant.PackedRgbaHalfResolution] =
		[
			"RGB rest colour (linear)",
			"R star_share, G star_r/Y/4, B star_b/Y/4, A (ln_t - ln1000)/ln100",
			"R/G/B lines shares, A floor_fraction (half)",
			"R/G/B bb2500/6000/40000 shares, A floor_luminance share (half)",
		],
	};

	/// <summary>RGB layouts derived from the separate layouts: the same textures, three channels per file.</summary>
	static readonly Dictionary<BraraRoPackingVariant, string[]> Rgb4ChannelMaps = new()
	{
		[BraraRoPackingVariant.FullChannels] =
		[
			"R lines_r, G lines_g, B lines_b", "R bb2500, G bb6000, B bb40000",
			"R star_r, G star_g, B star_b", "R y_ln_t, G floor_fraction, B floor_luminance",
		],
		[BraraRoPackingVariant.HalfResolutionComponents] =
		[
			"R lines_r, G lines_g, B lines_b (half)", "R bb2500, G bb6000, B bb40000 (half)",
			"R star_r, G star_g, B star_b", "R y_ln_t, G floor_fraction, B floor_luminance",
		],
	};

	/// <summary>
	/// Manifest texts for the hybrid layout, looked up by variant and then by plane index. Only the
	/// two variants that VariantsFor returns for non-RGBA layouts have entries, so a lookup for any
	/// other variant throws KeyNotFoundException.
	/// </summary>
	static readonly Dictionary<BraraRoPackingVariant, string[]> HybridChannelMaps = new()
	{
		[BraraRoPackingVariant.FullChannels] =
		[
			"R lines_r, G lines_g, B lines_b", "R bb2500, G bb6000, B bb40000",
			"R floor_fraction, G floor_luminance, B 0",
			"R star_r, G star_g, B star_b, A y_ln_t",
		],
		[BraraRoPackingVariant.HalfResolutionComponents] =
		[
			"R lines_r, G lines_g, B lines_b (half)", "R bb2500, G bb6000, B bb40000 (half)",
			"R floor_fraction, G floor_luminance, B 0",
			"R star_r, G star_g, B star_b, A y_ln_t",
		],
	};

	public static BraraRoPackingVariant ParseVariant(string s)
	{
		// Enum.TryParse ignores case but also accepts numeric strings. The int.TryParse check
		// rejects input such as "2", so only names pass, and IsDefined rejects values the enum
		// does not name.
		if (!Enum.TryParse(s, true, out BraraRoPackingVariant v) || !Enum.IsDefined(v) || int.TryParse(s, out _))
			throw new ArgumentException($"Unknown packing variant '{s}'.");
		return v;
	}

	/// <summary>
	/// Matching is case-sensitive, and null maps to rgba, which is how Read treats a manifest
	/// without planeLayout.
	/// </summary>
	public static BraraRoPlaneLayout ParseLayout(string? s) => s switch
	{
		null or "rgba" => BraraRoPlaneLayout.Rgba,
		"rgb4" => BraraRoPlaneLayout.Rgb4,
		"hybrid" => BraraRoPlaneLayout.Hybrid,
		_ => throw new ArgumentException($"Unknown plane layout '{s}' (rgba, rgb4 or hybrid)."),
	};

	/// <summary>
	/// Inverse of ParseLayout; any value other than Rgb4 or Hybrid is named "rgba".
	/// </summary>
	public static string LayoutName(BraraRoPlaneLayout layout) =>
		layout == BraraRoPlaneLayout.Rgb4 ? "rgb4" : layout == BraraRoPlaneLayout.Hybrid ? "hybrid" : "rgba";

	/// <summary>
	/// Only the rgba layout accepts every variant; the other two accept exactly the variants keyed
	/// in Rgb4ChannelMaps and HybridChannelMaps.
	/// </summary>
	public static BraraRoPackingVariant[] VariantsFor(BraraRoPlaneLayout layout) =>
		layout == BraraRoPlaneLayout.Rgba
			? (BraraRoPackingVariant[])Enum.GetValues(typeof(BraraRoPackingVariant))
			: [BraraRoPackingVariant.FullChannels, BraraRoPackingVariant.HalfResolutionComponents];

	/// <summary>
	/// Planes with 8 raw bytes per texel are treated as half-float and go to EXR; all others go to
	/// 8-bit PNG, both here and in GpuTable's format choice.
	/// </summary>
	static bool IsHdr(BraraRoPlane p) => p.RawBytesPerTexel == 8;

	/// <summary>
	/// Reads a sector .speed and writes the planes for the given variant and layout plus a
	/// manifest speed-pack.json over the SHA256 of each file and of the source .speed.
	/// </summary>
	public static IReadOnlyList<string> Write(string manifestPath, string speedPath,
		BraraRoPackingVariant v, string outDir, TextWriter log) =>
		Write(manifestPath, speedPath, v, BraraRoPlaneLayout.Rgba, outDir, log);

	/// <summary>
	/// Returns the plane files in plane order, followed by the manifest path as the last entry.
	/// </summary>
	public static IReadOnlyList<string> Write(string manifestPath, string speedPath,
		BraraRoPackingVariant v, BraraRoPlaneLayout layout, string outDir, TextWriter log)
	{
		// The plane list fixes count, divisor and channels; EncodeFace must return its buffers in
		// this same order, because they are stored by the same index p.
		var planes = BraraRoPacking.Describe(v, layout);
		bool rgb = layout != BraraRoPlaneLayout.Rgba;
		using var src = JsonDocument.Parse(File.ReadAllText(manifestPath));
		var root = src.RootElement;
		var key = root.GetProperty("sectorKey").GetString()!;
		int size = root.GetProperty("background").GetProperty("faceSize").GetInt32();
		string speedHash = root.GetProperty("speedData").GetProperty("sha256").GetString()!;
		// Runs before any face is read or any output file created, so a mismatch is caught before
		// anything is written.
		SkySpeedSeam.Verify(speedPath, speedHash, key);

		// each of the six faces is read from the .speed and encoded once
		var faces = new float[planes.Count][][];
		// Buffers are grouped [plane][face] so that all six faces of one plane can be tiled into
		// one file.
		for (int p = 0; p < planes.Count; p++) faces[p] = new float[6][];
		for (int f = 0; f < 6; f++)
		{
			float[] speed = SkySpeedData.ReadSpeedFace(speedPath, f, size);
			// The rest colour is derived from the same face buffer, so each face is read from disk
			// only once.
			float[][] encoded = BraraRoPacking.EncodeFace(speed, SkySpeedData.RestColourFace(speed, size), size, v, layout);
			for (int p = 0; p < planes.Count; p++) faces[p][f] = encoded[p];
		}

		Directory.CreateDirectory(outDir);
		var files = new List<string>();
		var written = new List<(BraraRoPlane Plane, string File, int Size)>();
		for (int p = 0; p < planes.Count; p++)
		{
			var plane = planes[p];
			// Integer division by the plane's divisor: size 512 with divisor 2 gives 256, and 513
			// also gives 256.
			int n = size / plane.Divisor;
			// For key "a1", FullChannels, the rgb4 layout and an HDR plane 0, the name is
			// speed-a1-FullChannels-rgb4-p0.exr. The rgba layout adds no layout suffix.
			string file = Path.Combine(outDir, $"speed-{key}-{v}{(rgb ? "-" + LayoutName(layout) : "")}-p{p}{(IsHdr(plane) ? ".exr" : ".png")}");
			if (IsHdr(plane)) SkyBakePipeline.WriteCross(file, faces[p], n, plane.Channels);
			else File.WriteAllBytes(file, SkyQuantizer.EncodePngRgba8(CrossBytes(faces[p], n), 4 * n, 3 * n));
			// Dropping the reference lets the plane's six face buffers be collected before the
			// next plane is encoded; faces[p] must not be used after this.
			faces[p] = null!;
			written.Add((plane, file, n));
			files.Add(file);
			log.WriteLine($"[speed-pack] {key} {v}: {Path.GetFileName(file)} {new FileInfo(file).Length} B");
		}

		string path = Path.Combine(outDir, "speed-pack.json");
		using (var fs = File.Create(path))
		using (var w = new Utf8JsonWriter(fs, new JsonWriterOptions
		       {
			       Indented = true, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
		       }))
		{
			w.WriteStartObject();
			w.WriteString("format", Format);
			w.WriteString("sectorKey", key);
			w.WriteString("variant", v.ToString());
			w.WriteString("planeLayout", LayoutName(layout));
			w.WriteString("dataVersion", "sky-speed-spectral-v6-cs-2");
			w.WriteString("sourceSpeedSha256", speedHash);
			w.WriteNumber("faceSize", size);
			w.WriteString("layout", "horizontal-cross-4x3 как cube.exr фона: row0 [_, +Y, _, _], row1 [-X, +Z, +X, -Z], row2 [_, -Y, _, _]");
			w.WriteString("colourSpace", "все плоскости линейные (PNG — без sRGB)");
			w.WriteStartArray("planes");
			for (int p = 0; p < written.Count; p++)
			{
				var (plane, file, n) = written[p];
				w.WriteStartObject();
				w.WriteString("name", plane.Name);
				w.WriteString("file", Path.GetFileName(file));
				w.WriteString("kind", IsHdr(plane) ? "exr-half" : "png-unorm8-linear");
				w.WriteNumber("channels", plane.Channels);
				// Hybrid uses the hybrid texts and rgb4 the Rgb4 texts, while rgba uses
				// ChannelMaps. The [v][p] lookup needs an entry for this variant and one for each
				// plane index.
				w.WriteString("channelMap", (layout == BraraRoPlaneLayout.Hybrid ? HybridChannelMaps : rgb ? Rgb4ChannelMaps : ChannelMaps)[v][p]);
				w.WriteNumber("divisor", plane.Divisor);
				w.WriteNumber("faceSize", n);
				w.WriteString("compressedFormatEstimate", plane.CompressedFormat);
				// Size and hash are taken from the file as written on disk, and Read later
				// compares against this hash.
				w.WriteNumber("bytes", new FileInfo(file).Length);
				w.WriteString("sha256", SkySpeedData.Sha256(file));
				w.WriteEndObject();
			}
			w.WriteEndArray();
			w.WriteEndObject();
		}
		files.Add(path);
		return files;
	}

	/// <summary>
	/// Tiles the six RGBA faces of an 8-bit plane into the horizontal cross (the cube.exr
	/// pattern, n×n tiles), quantising each value to a byte.
	/// </summary>
	static byte[] CrossBytes(float[][] faces, int n)
	{
		// The cross is 4n wide and 3n high with 4 bytes per pixel; cells not listed in CrossCells
		// stay zero.
		int w = 4 * n, h = 3 * n;
		var bytes = new byte[w * h * 4];
		foreach (var (face, col, row) in SkyCubeLayout.CrossCells)
			for (int y = 0; y < n; y++)
				for (int x = 0; x < n; x++)
					for (int c = 0; c < 4; c++)
						bytes[((row * n + y) * w + col * n + x) * 4 + c] = (byte)Math.Round(faces[face][(y * n + x) * 4 + c] * 255.0);
		return bytes;
	}

	/// <summary>
	/// Reads a pack written by <see cref="Write"/> back: checks the sha256 of each plane
	/// against the manifest and returns six faces × the planes (float RGBA, row-major,
	/// as stored in the plane files).
	/// </summary>
	public static SkySpeedPackData Read(string dir)
	{
		// The manifest name is fixed; Read finds the planes only through its "planes" array.
		using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "speed-pack.json")));
		var root = doc.RootElement;
		if (root.GetProperty("format").GetString() != Format)
			throw new InvalidDataException($"Pack format must be {Format}.");
		var variant = ParseVariant(root.GetProperty("variant").GetString()!);
		// A missing planeLayout passes null, which ParseLayout maps to rgba.
		var layout = ParseLayout(root.TryGetProperty("planeLayout", out var lj) ? lj.GetString() : null);
		int size = root.GetProperty("faceSize").GetInt32();
		var planes = new List<float[][]>();
		foreach (var p in root.GetProperty("planes").EnumerateArray())
		{
			string file = Path.Combine(dir, p.GetProperty("file").GetString()!);
			// Exact string comparison against the value Write stored, so a changed or truncated
			// plane file stops the read.
			if (SkySpeedData.Sha256(file) != p.GetProperty("sha256").GetString())
				throw new InvalidDataException($"sha256 of {file} differs from the pack manifest.");
			// The per-plane face size is used here, not the root faceSize, because a divisor
			// shrinks the plane.
			int n = p.GetProperty("faceSize").GetInt32();
			int channels = p.GetProperty("channels").GetInt32();
			if (p.GetProperty("kind").GetString() == "exr-half")
				planes.Add(SkySpeedData.ReadCrossFaces(file, n, channels));
			else planes.Add(PngFaces(file, n));
		}
		// Regroups plane-major [plane][face] into face-major [face][plane]; it assumes each plane
		// reader returned six faces.
		var faces = new float[6][][];
		for (int f = 0; f < faces.Length; f++)
		{
			faces[f] = new float[planes.Count][];
			for (int p = 0; p < planes.Count; p++) faces[f][p] = planes[p][f];
		}
		return new SkySpeedPackData { Variant = variant, Layout = layout, FaceSize = size, Faces = faces };
	}

	/// <summary>
	/// Reads a horizontal cross PNG (4n×3n, linear unorm8) to linear tiles;
	/// PNG is always RGBA.
	/// </summary>
	static float[][] PngFaces(string file, int n)
	{
		var rgba = SkyPng.Decode8(File.ReadAllBytes(file), out int w, out int h, out int ch);
		// Checks channels and dimensions against the manifest's n before indexing, so a resized
		// PNG fails here rather than reading out of range.
		if (ch != 4 || w != 4 * n || h != 3 * n)
			throw new InvalidDataException($"{Path.GetFileName(file)}: RGBA cross {4 * n}x{3 * n} expected.");
		var faces = new float[6][];
		foreach (var (face, col, row) in SkyCubeLayout.CrossCells)
		{
			var f = new float[n * n * 4];
			for (int y = 0; y < n; y++)
				for (int x = 0; x < n; x++)
					for (int c = 0; c < 4; c++)
						f[(y * n + x) * 4 + c] = (float)(rgba[((row * n + y) * w + col * n + x) * 4 + c] / 255.0);
			faces[face] = f;
		}
		return faces;
	}

	/// <summary>Size in bytes of one face in the given format incl. the mip chain down to 1×1.</summary>
	public static long FaceBytes(int size, SkyGpuFormat format)
	{
		long total = 0;
		for (int m = size; ; m /= 2)
		{
			// Block formats count whole 4×4 tiles, rounding up: for BC7 at size 8 the levels are
			// 8,4,2,1 with 2,1,1,1 tiles per side, giving 64+16+16+16 = 112 bytes.
			long tiles = (m + 3) / 4;
			total += format switch
			{
				SkyGpuFormat.Bc6h or SkyGpuFormat.Bc7 => tiles * tiles * 16,
				SkyGpuFormat.Rgba16F or SkyGpuFormat.Rgb16F => (long)m * m * 8,
				SkyGpuFormat.Rgba8 => (long)m * m * 4,
				_ => throw new ArgumentOutOfRangeException(nameof(format)),
			};
			// The check comes after the add, so the 1×1 level is counted once; size 0 adds nothing
			// and returns 0. Non-powers of two halve by integer division, so 6 goes to 3 and then
			// to 1.
			if (m <= 1) break;
		}
		return total;
	}

	/// <summary>
	/// A markdown table with the GPU sizes of the variants for the given cube face sizes:
	/// per plane, the uncompressed format versus a block-compressed one, and the
	/// totals. The compressed format is an estimate.
	/// </summary>
	public static IReadOnlyList<string> GpuTable(IEnumerable<int> sizes)
	{
		var table = new List<string>
		{
			"| вариант | грань | плоскость | без сжатия | байт | сжатие | байт |",
			"|---|---|---|---|---|---|---|",
		};
		foreach (int size in sizes)
			foreach (BraraRoPackingVariant v in Enum.GetValues(typeof(BraraRoPackingVariant)))
			{
				// Totals over all planes of one variant at one face size, written as the bold
				// summary row.
				long raw = 0, comp = 0;
				// Uses the layout-less Describe overload, so the table covers one plane set per
				// variant and not the rgb4 or hybrid layouts.
				foreach (var plane in BraraRoPacking.Describe(v))
				{
					int n = size / plane.Divisor;
					// Three-channel HDR planes are costed as Rgb16F, but FaceBytes charges Rgb16F
					// the same 8 bytes per texel as Rgba16F.
					var rawFormat = IsHdr(plane)
						? (plane.Channels == 3 ? SkyGpuFormat.Rgb16F : SkyGpuFormat.Rgba16F)
						: SkyGpuFormat.Rgba8;
					var compFormat = IsHdr(plane) ? SkyGpuFormat.Bc6h : SkyGpuFormat.Bc7;
					// Each cost is multiplied by six, for the six cube faces.
					long br = 6 * FaceBytes(n, rawFormat), bc = 6 * FaceBytes(n, compFormat);
					raw += br;
					comp += bc;
					table.Add(string.Format(CultureInfo.InvariantCulture,
						"| {0} | {1} | {2} ({3}², {4} кан.) | {5} | {6:N0} | {7} | {8:N0} |",
						v, size, plane.Name, n, plane.Channels, rawFormat, br, compFormat, bc));
				}
				// The "samples per pixel" figure in this row is simply the number of planes of the
				// variant.
				table.Add(string.Format(CultureInfo.InvariantCulture,
					"| **{0}** | {1} | итого, выборок на пиксель: {2} | | **{3:N0}** | | **{4:N0}** |",
					v, size, BraraRoPacking.Describe(v).Count, raw, comp));
			}
		return table;
	}
}
