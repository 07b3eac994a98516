/*
 * Locates the reference fixture directory, parses the manifest and parameter JSON once, and turns
 * manifest entries into typed cases whose file names tests then load as raw images from the same
 * directory. Every read combines its path with the resolved directory, so the first access to any
 * member except the record types triggers the directory search. A missing corpus therefore
 * surfaces at that first access rather than when the type loads.
 */
namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

/// <summary>Shared loader for the sky v5 generation reference corpus
/// (Tests/Fixtures/Sky/V5/Generation): the manifest, the parameters and the raw
/// float, 16-bit and byte reference images.</summary>
public static class LookdevReference
{
	/// <summary>
	/// Lazy&lt;T&gt; built from a factory alone is thread-safe by default, so the search and each
	/// parse run at most once even across parallel tests.
	/// </summary>
	private static readonly Lazy<string> Dir = new(FindDir);
	private static readonly Lazy<JsonDocument> ManifestDoc = new(() => Load("reference-manifest.json"));
	private static readonly Lazy<JsonDocument> ParamsDoc = new(() => Load("reference-params.json"));

	public static JsonElement Manifest => ManifestDoc.Value.RootElement;
	public static JsonElement Params => ParamsDoc.Value.RootElement;
	public static int Size => Manifest.GetProperty("size").GetInt32();

	public sealed record Case(string Name, ulong Region, NebulaDna Dna, string Family, ulong Sector, int Face,
		string LinearFile, string Srgb16File, string Dither8File, bool View);
	public sealed record StarCase(string Name, ulong Region, string Family, ulong Sector, int Face, int OtherFace,
		string StarsFile, string StarsOtherFile, string LinearFile);

	public static IReadOnlyList<Case> Cases()
	{
		var list = new List<Case>();
		foreach (var e in Manifest.GetProperty("cases").EnumerateArray())
		{
			var f = e.GetProperty("files");
			// Any dna string other than "F" maps to IonizationFront, and a case without a view
			// property counts as false.
			list.Add(new Case(
				e.GetProperty("name").GetString()!,
				e.GetProperty("region").GetUInt64(),
				e.GetProperty("dna").GetString() == "F" ? NebulaDna.ShockVeil : NebulaDna.IonizationFront,
				e.GetProperty("family").GetString()!,
				e.GetProperty("sector").GetUInt64(),
				e.GetProperty("face").GetInt32(),
				f.GetProperty("linear").GetString()!, f.GetProperty("srgb16").GetString()!,
				f.GetProperty("dither8").GetString()!,
				e.TryGetProperty("view", out var v) && v.GetBoolean()));
		}
		return list;
	}

	public static IReadOnlyList<StarCase> StarCases()
	{
		var list = new List<StarCase>();
		foreach (var e in Manifest.GetProperty("star_cases").EnumerateArray())
		{
			var f = e.GetProperty("files");
			list.Add(new StarCase(
				e.GetProperty("name").GetString()!,
				e.GetProperty("region").GetUInt64(),
				e.GetProperty("family").GetString()!,
				e.GetProperty("sector").GetUInt64(),
				e.GetProperty("face").GetInt32(),
				e.GetProperty("other_face").GetInt32(),
				f.GetProperty("stars").GetString()!, f.GetProperty("stars_other").GetString()!,
				f.GetProperty("linear").GetString()!));
		}
		return list;
	}

	/// <summary>The reference recipe derivation: the region reads the global palette.</summary>
	public static NebulaSectorRecipe Recipe(Case c) =>
		new(new NebulaRegionRecipe(c.Region, c.Dna, NebulaPaletteCatalog.Get(1, c.Family)), c.Sector);

	public static float[] ReadFloats(string file)
	{
		var bytes = File.ReadAllBytes(Path.Combine(Dir.Value, file));
		// The file length must be a multiple of 4, or BlockCopy throws because its byte count
		// exceeds the array; a 16384-byte file yields 4096 floats in machine byte order.
		var f = new float[bytes.Length / 4];
		Buffer.BlockCopy(bytes, 0, f, 0, bytes.Length);
		return f;
	}

	public static ushort[] ReadUInt16(string file)
	{
		var bytes = File.ReadAllBytes(Path.Combine(Dir.Value, file));
		// The same rule holds with 2-byte elements: an odd length makes BlockCopy throw.
		var f = new ushort[bytes.Length / 2];
		Buffer.BlockCopy(bytes, 0, f, 0, bytes.Length);
		return f;
	}

	public static byte[] ReadBytes(string file) => File.ReadAllBytes(Path.Combine(Dir.Value, file));

	public static double[] Doubles(JsonElement e)
	{
		var d = new double[e.GetArrayLength()];
		var i = 0;
		foreach (var x in e.EnumerateArray()) d[i++] = x.GetDouble();
		return d;
	}

	public static SkyVec3 Vec(JsonElement e)
	{
		var d = Doubles(e);
		// Only the first three elements are used; a shorter array throws IndexOutOfRangeException.
		return new(d[0], d[1], d[2]);
	}

	private static JsonDocument Load(string file) =>
		JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir.Value, file)));

	private static string FindDir()
	{
		// Each ancestor of the test output directory is tried upward, so the nearest match wins;
		// passing the root ends the loop and throws.
		for (var d = new DirectoryInfo(TestContext.CurrentContext.TestDirectory); d is not null; d = d.Parent)
		{
			var c = Path.Combine(d.FullName, "src", "Shared", "Tests", "Fixtures", "Sky", "V5", "Generation");
			if (File.Exists(Path.Combine(c, "reference-manifest.json"))) return c;
		}
		throw new DirectoryNotFoundException("Sky v5 generation reference fixtures were not found.");
	}
}
