/*
 * Writes two JSON files per bake. The manifest records the recipe identity and input hashes, the
 * bake key, the cube texture's cross layout and display encoding, the nebula view basis and the
 * speed-data file. The stats file records timings, memory, star counts and output file sizes. Both
 * methods build the JSON in an in-memory buffer with an indented Utf8JsonWriter and write the
 * bytes in one call. Write reads the cube, meta and speed files from disk to get their sizes and
 * SHA-256 hashes, so it must run after they are written. SkyBakePipeline.Bake calls Write and then
 * WriteStats.
 */
using System.Text.Json;

using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Манифест одного пакета: ровно то, что описывает форму текстуры, — кадрирование (вид для сверки с движком), сумерки и сеть.
/// Движок читает эти числа и не хардкодит ничего про форму.
/// Клиенты никогда это не читают.
/// </summary>
public static class SkyBakeManifest
{
    /// <summary>
    /// Both writers share this one options instance; indentation changes only whitespace, not the
    /// values.
    /// </summary>
    private static readonly JsonWriterOptions Indented = new() { Indented = true };

    /// <summary>
    /// n is the face size in pixels, and saturation is the value Bake actually passed to the
    /// tonemap, so the manifest records what was applied rather than recomputing it.
    /// </summary>
    public static void Write(
        string path,
        SkySectorRecipeFile file,
        BakeKey key,
        int n,
        double saturation,
        string cubePath,
        string metaPath,
        string speedPath,
        NebulaRegion region,
        NebulaSector sector)
    {
        // The three input hashes are recomputed here from the recipe rather than taken from the
        // bake key.
        var identity = SkyGenerationInput.Create(file.Recipe);
        // This is the same Camera call with zero arguments that SkyBakePreviews uses for its
        // nebula frame, so the manifest basis matches the preview camera.
        var (right, up, forward) = NebulaRecipeDerivation.Camera(region, 0, 0);

        // The writer is disposed at the end of the inner block before buffer.ToArray runs.
        // Disposal flushes the writer's pending bytes, so reading the buffer inside the block
        // could return truncated JSON.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, Indented))
        {
            writer.WriteStartObject();
            writer.WriteString("format", SkyBakePipeline.ManifestFormat);
            writer.WriteString("regionId", file.RegionId);
            writer.WriteNumber("sectorId", file.SectorId);
            writer.WriteString("sectorKey", file.SectorKey);
            writer.WriteString("scopeKey", file.Recipe.ScopeKey);

            writer.WriteStartObject("recipe");
            // Only file names are stored, not full paths, so the manifest holds no
            // machine-specific directories.
            writer.WriteString("sectorFile", Path.GetFileName(file.SectorPath));
            writer.WriteString("sectorFileSha256", file.SectorFileSha256);
            writer.WriteString("regionFile", Path.GetFileName(file.RegionPath));
            writer.WriteString("regionFileSha256", file.RegionFileSha256);
            writer.WriteString("recipeRevision", file.Recipe.RecipeRevision);
            writer.WriteString("sectorVisualRecipeHash", identity.SectorVisualRecipeHash.Value);
            writer.WriteString("smoothBackgroundInputHash", identity.SmoothBackgroundInputHash.Value);
            writer.WriteString("starCatalogInputHash", identity.StarCatalogInputHash.Value);
            writer.WriteNumber("regionSeed", file.Recipe.RegionSeed);
            writer.WriteNumber("sectorSeed", file.Recipe.SectorSeed);
            writer.WriteString("nebulaDna", file.Recipe.Nebula.Dna.ToString());
            writer.WriteString("nebulaFamily", file.Recipe.Nebula.FamilyId);
            writer.WriteEndObject();

            writer.WriteStartObject("bakeKey");
            writer.WriteString("inputHash", key.InputHash.Value);
            writer.WriteString("generatorVersion", key.GeneratorVersion);
            writer.WriteString("outputProfile", key.OutputProfile.ToString());
            writer.WriteString("bakeEnvironmentFingerprint", key.BakeEnvironmentFingerprint);
            // Bake builds the key with the same n, so this faceSize equals the one written under
            // background.
            writer.WriteNumber("faceSize", key.FaceSize);
            writer.WriteEndObject();

            writer.WriteStartObject("background");
            FileEntry(writer, cubePath);
            writer.WriteString("unityImportMeta", Path.GetFileName(metaPath));
            // Геометрия развёртки — её должен знать любой читатель.
            writer.WriteString("layout", "horizontal-cross-4x3: row0 [_, +Y, _, _], row1 [-X, +Z, +X, -Z], row2 [_, -Y, _, _]");
            writer.WriteNumber("faceSize", n);
            // The width and height follow the cross layout that WriteCross produces. For example,
            // n = 2048 gives an 8192 by 6144 image.
            writer.WriteNumber("width", 4 * n);
            writer.WriteNumber("height", 3 * n);
            writer.WriteString("pixelType", "half");
            writer.WriteString("channels", "RGB");
            writer.WriteString("compression", "zip");
            writer.WriteString("mipmaps", "unity-import, box 2x2 (= CubeMips)");

            // Кодировка (юнити-раб, Q16): дисплейная — тон-карта и кривая экрана прожаты, шейдер
            // только умножает текстуру на skyboxMultiplier.
            writer.WriteStartObject("encoding");
            writer.WriteString("kind", "display-referred");
            writer.WriteString("rule", "texture = srgbToLinear(SkyTonemap(linear)) / skyboxMultiplier");
            // These two literals must stay equal to the black and white values that
            // SkyBakePipeline.Bake passes to SkyTonemap.ToSrgb. Otherwise the manifest describes
            // an encoding the texture does not have.
            writer.WriteNumber("tonemapBlack", 0.045);
            writer.WriteNumber("tonemapWhite", 5.0);
            writer.WriteNumber("tonemapSaturation", saturation);
            writer.WriteString("skyboxShader", "Skybox/Cubemap (builtin, fileID 103)");
            writer.WriteNumber("materialTint", 1);
            writer.WriteNumber("materialExposure", SkyDisplay.MaterialExposure);
            writer.WriteNumber("skyboxMultiplier", SkyDisplay.SkyboxMultiplier);
            writer.WriteEndObject();

            // Вид: базис камеры на туманность (порядок r,u,f) и смещение сектора.
            writer.WriteStartObject("view");
            // The vectors are written forward, up, right, which is the reverse of the right, up,
            // forward order that Camera returns.
            Vec(writer, "nebulaForward", forward);
            Vec(writer, "nebulaUp", up);
            Vec(writer, "nebulaRight", right);
            // The offsets are stored in radians; DescribePlacement converts the same values to
            // degrees for its log.
            writer.WriteNumber("sectorYawOffsetRadians", sector.YawOffset);
            writer.WriteNumber("sectorPitchOffsetRadians", sector.PitchOffset);
            writer.WriteEndObject();
            // This closes background, so both encoding and view are nested inside the background
            // object.
            writer.WriteEndObject();

            writer.WriteStartObject("speedData");
            FileEntry(writer, speedPath);
            writer.WriteBoolean("deliveredToClients", false);
            writer.WriteString("version", "sky-speed-spectral-v6-cs-2");
            writer.WriteString("layout",
                "faces stacked top to bottom: +X, -X, +Y, -Y, +Z, -Z; face rows as in the cross");
            writer.WriteNumber("faceSize", n);
            writer.WriteString("pixelType", "float");
            writer.WriteString("compression", "zip");
            writer.WriteStartArray("channels");
            // The names come from the same array that WriteSpeed hands to ExrFile, so the listed
            // channels match the file's channels.
            foreach (var name in SkyBakePipeline.SpeedChannelNames) writer.WriteStringValue(name);
            writer.WriteEndArray();
            writer.WriteEndObject();

            writer.WriteEndObject();
        }

        File.WriteAllBytes(path, buffer.ToArray());
    }

    /// <summary>
    /// It reads the length of each path in result.Files at call time, so those files must still
    /// exist.
    /// </summary>
    public static void WriteStats(string path, SkySectorRecipeFile file, SkyBakeResult result, StarCatalog stars, SkyBakeOptions options)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, Indented))
        {
            writer.WriteStartObject();
            writer.WriteString("sectorKey", file.SectorKey);
            writer.WriteNumber("faceSize", options.FaceSize);
            // The times are rounded to one decimal place.
            writer.WriteNumber("bakeSeconds", Math.Round(result.BakeSeconds, 1));
            writer.WriteNumber("totalSeconds", Math.Round(result.TotalSeconds, 1));
            writer.WriteNumber("peakWorkingSetBytes", result.PeakWorkingSetBytes);
            // This is the GC's view of available memory at the moment the stats are written, not
            // during the bake.
            writer.WriteNumber("gcAvailableMemoryBytes", GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
            writer.WriteNumber("processorCount", Environment.ProcessorCount);
            writer.WriteNumber("maxDegreeOfParallelism", options.MaxDegreeOfParallelism);
            writer.WriteNumber("stars", stars.Count);
            // Only entries with a non-negative group are counted as constellation stars.
            writer.WriteNumber("constellationStars", stars.Group.Count(g => g >= 0));
            writer.WriteStartObject("fileBytes");
            foreach (var f in result.Files) writer.WriteNumber(Path.GetFileName(f), new FileInfo(f).Length);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        File.WriteAllBytes(path, buffer.ToArray());
    }

    /// <summary>
    /// This writes file, bytes and sha256 properties into the object currently open on the writer.
    /// The hash reads the whole file and is lowercased hex; a missing file makes FileInfo.Length
    /// throw.
    /// </summary>
    private static void FileEntry(Utf8JsonWriter w, string path)
    {
        w.WriteString("file", Path.GetFileName(path));
        w.WriteNumber("bytes", new FileInfo(path).Length);
        using var stream = File.OpenRead(path);
        w.WriteString("sha256", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant());
    }

    /// <summary>
    /// It writes the vector as a three-element array in X, Y, Z order.
    /// </summary>
    private static void Vec(Utf8JsonWriter w, string name, SkyVec3 v)
    {
        w.WriteStartArray(name);
        w.WriteNumberValue(v.X);
        w.WriteNumberValue(v.Y);
        w.WriteNumberValue(v.Z);
        w.WriteEndArray();
    }
}
