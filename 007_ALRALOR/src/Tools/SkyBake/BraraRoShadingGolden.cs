using System.Globalization;
using System.Text.Json;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Generates the cross-language brararo-shading golden. The C# reference is
/// <c>BraraRoShading.Shade</c> plus <c>BraraRoDisplay.Tonemap2</c>.
/// </summary>
public static partial class BraraRoShadingGolden
{
    public const string FileName = "brararo-shading-golden-v1.csv";
    public const string RepositoryPath = "src/shared/Tests/Fixtures/sky-v5-speed/brararo-shading-golden-v1.csv";
    public const string Command = "dotnet run -c Release --project tools/SkyBake -- speed-shade-golden "
        + "--repo . --data severny=<speed12>,bridgeport=<speed12>,perekrestok=<speed12>,tianya=<speed12> "
        + "--out " + RepositoryPath;

    public static readonly double[] Dopplers = { 0.5, 0.7338, 1.0, 1.3628, 2.0, 4.36 };
    private static readonly double[] BandRows = { 0.125, 0.375, 0.625, 0.875 };
    private const int C = 12;
    private const string Header = "name,doppler,coldDustShare,floorGlow,floorGlowWarmAddition,saturation,"
        + "c0,c1,c2,c3,c4,c5,c6,c7,c8,c9,c10,c11,linearR,linearG,linearB,srgbR,srgbG,srgbB";
    private const int BandHeight = 2;

    /// <summary>A named texel with its twelve channel values.</summary>
    public sealed record Texel(string Name, float[] Channels);

    /// <summary>One golden row: a selected texel rendered under a parameter set and a doppler.</summary>
    public sealed record Case(
        string Name,
        double Doppler,
        BraraRoParameters Parameters,
        double Saturation,
        float[] Channels);

    /// <summary>The per-sector parameter sets: the regional recipe and two variations of it.</summary>
    public static IEnumerable<BraraRoParameters> ParameterSets(BraraRoParameters recipe)
    {
        yield return recipe;
        yield return recipe.With(floorGlow: 0.25);
        yield return recipe.With(coldDustShare: 0.5, floorGlow: 0.1);
    }

    /// <summary>Renders the CSV text from all selected sector speed photos.</summary>
    /// <param name="repo">Repository root (absolute or relative to cwd).</param>
    /// <param name="data">Sector name → speed field path.</param>
    public static string Generate(string repo, IReadOnlyList<(string Name, string SpeedPath)> data, TextWriter log)
    {
        if (data.Count == 0)
        {
            throw new ArgumentException("--data needs at least one sector.");
        }
        var cases = new List<Case>();
        var comments = new List<string>
        {
            "# Sky v5 brararo shading golden v1 (0.27.12 Sh3a, AC-D3). GENERATED - DO NOT EDIT.",
            "# Reference: BraraRoShading.Shade -> linear RGB, BraraRoDisplay.Tonemap2 -> sRGB (C# double).",
            "# Speed data version: sky-speed-spectral-v6-cs-2",
            "# Regenerate: " + Command,
        };
        BraraRoParameters defaults = null!;
        foreach ((string name, string speedPath) in data)
        {
            SkySectorRecipeFile sectorRecipe = SkyRecipeJson.Load(
                Path.Combine(repo, "configs", "sky", "nachalo", name + ".json"));
            BraraRoParameters recipe = sectorRecipe.Recipe.BraraRo
                ?? throw new SkyRecipeException(name + ": the region recipe has no braraRo block.");
            defaults ??= recipe;
            // The display saturation, off the bound family - the manifest must echo it.
            double saturation = SkyTonemap.DisplaySaturation(
                NebulaRecipeDerivation.DeriveRegion(NebulaRecipeBinding.ToGeneratorInput(sectorRecipe.Recipe).Region).Family);
            using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(
                repo, "src", "clients", "unity", "Assets", "_Project", "Sky", "Generated", name, "manifest.json")));
            JsonElement document = manifest.RootElement;
            JsonElement speedData = document.GetProperty("speedData");
            if (speedData.GetProperty("version").GetString() != "sky-speed-spectral-v6-cs-2")
            {
                throw new InvalidDataException(name + ": speed data version is not sky-speed-spectral-v6-cs-2.");
            }
            double echoed = document.GetProperty("background").GetProperty("encoding")
                .GetProperty("tonemapSaturation").GetDouble();
            if (Math.Abs(echoed - saturation) > 1e-12)
            {
                throw new InvalidDataException(
                    $"{name}: family saturation {saturation} differs from the manifest {echoed}.");
            }
            string speedSha = speedData.GetProperty("sha256").GetString()!;
            SkySpeedSeam.Verify(speedPath, speedSha, name);
            int n = speedData.GetProperty("faceSize").GetInt32();
            comments.Add(FormattableString.Invariant(
                $"# Sector {name}: speed12 sha256 {speedSha}, display saturation {saturation:R}"));
            IReadOnlyList<Texel> texels = SelectTexels(speedPath, n, name);
            log.WriteLine("[speed-shade-golden] " + name + ": " + string.Join(", ", texels.Select(t => t.Name)));
            foreach (Texel texel in texels)
            {
                foreach (BraraRoParameters parameters in ParameterSets(recipe))
                {
                    foreach (double doppler in Dopplers)
                    {
                        cases.Add(new Case(texel.Name, doppler, parameters, saturation, texel.Channels));
                    }
                }
            }
        }
        comments.Add("# Synthetic edge cases: display saturation " + Invariant(1.08));
        foreach (Texel texel in Synthetic())
        {
            foreach (BraraRoParameters parameters in ParameterSets(defaults))
            {
                foreach (double doppler in Dopplers)
                {
                    cases.Add(new Case(texel.Name, doppler, parameters, 1.08, texel.Channels));
                }
            }
        }
        comments.Add("# " + Header);
        return Render(comments, cases);
    }

    /// <summary>The best texel per category for one sector, in a fixed category order.</summary>
    public static IReadOnlyList<Texel> SelectTexels(string speedPath, int n, string key)
    {
        var best = new Dictionary<string, (double Score, float[] Texel)>();
        void Offer(string name, double score, float[] texel)
        {
            if (!best.TryGetValue(name, out (double Score, float[] Texel) current) || score > current.Score)
            {
                best[name] = (score, texel);
            }
        }
        for (int face = 0; face < 6; face++)
        {
            foreach (double bandRow in BandRows)
            {
                int y = face * n + (int)(bandRow * n);
                ExrImage band = ExrFile.ReadRows(speedPath, y, BandHeight);
                if (band.Width != n || band.Channels.Count != C)
                {
                    throw new InvalidDataException($"{key}: speed data is not {n} wide with {C} channels.");
                }
                for (int c = 0; c < C; c++)
                {
                    // Hard-fail on a channel/order mismatch: selection picks texels by channel index.
                    if (band.Channels[c] != SkyBakePipeline.SpeedChannelNames[c])
                    {
                        throw new InvalidDataException("Speed data channels differ from sky-speed-spectral-v6-cs-2.");
                    }
                }
                for (int x = 0; x < n * BandHeight; x++)
                {
                    var texel = new float[C];
                    for (int c = 0; c < C; c++)
                    {
                        texel[c] = band.Planes[c][x];
                    }
                    double lineGas = texel[0] + texel[1] + texel[2];
                    double lineDust = texel[3] + texel[4] + texel[5];
                    double fraction = texel[6];
                    double gray = texel[8] * SkySpectral.Lum[0] + texel[9] * SkySpectral.Lum[1] + texel[10] * SkySpectral.Lum[2];
                    double total = lineGas + lineDust + gray;
                    double grayDust = lineDust * (1.0 - fraction);
                    double coldDust = lineDust * fraction;
                    if (total > 0 && lineGas > 0)
                    {
                        Offer("gas", lineGas * lineGas / total, texel);
                    }
                    if (total > 0 && grayDust > 0)
                    {
                        Offer("dust", grayDust * grayDust / total, texel);
                    }
                    if (total > 0 && coldDust > 0)
                    {
                        Offer("floor", coldDust * coldDust / total, texel);
                    }
                    if (total > 0 && gray > 1e-6
                        && gray >= 0.5 * total)
                    {
                        double k = texel[11] / gray;
                        Offer("star-hot", k, texel);
                        Offer("star-cool", -k, texel);
                        Offer("star-bright", gray, texel);
                    }
                    Offer("darkest", -Math.Abs(total), texel);
                }
            }
        }
        return (from name in new[] { "gas", "dust", "floor", "star-hot", "star-cool", "star-bright", "darkest" }
                where best.ContainsKey(name)
                select new Texel(key + "-" + name, best[name].Texel)).ToList();
    }

    /// <summary>The fixed synthetic edge-case texels.</summary>
    public static IReadOnlyList<Texel> Synthetic()
    {
        var texels = new List<Texel>();
        texels.Add(new Texel("synthetic-zero", Plane()));
        texels.Add(new Texel("synthetic-lines-red", Plane((0, 1.0f))));
        texels.Add(new Texel("synthetic-lines-green", Plane((1, 1.0f))));
        texels.Add(new Texel("synthetic-lines-blue", Plane((2, 1.0f))));
        texels.Add(new Texel("synthetic-body-2500", Plane((3, 1.0f))));
        texels.Add(new Texel("synthetic-body-6000", Plane((4, 1.0f))));
        texels.Add(new Texel("synthetic-body-40000", Plane((5, 1.0f))));
        texels.Add(new Texel("synthetic-floor-only", Plane((3, 0.2f), (4, 0.5f), (5, 0.3f), (6, 1.0f), (7, 1.0f))));
        texels.Add(new Texel("synthetic-star-below-grid", Plane(Star(0.30f, 0.20f, 0.10f, 100))));
        texels.Add(new Texel("synthetic-star-above-grid", Plane(Star(0.10f, 0.20f, 0.30f, 1e9))));
        texels.Add(new Texel("synthetic-star-faint", Plane((8, 1e-10f), (9, 1e-10f), (10, 1e-10f), (11, 1e-9f))));
        texels.Add(new Texel("synthetic-star-tint-limit", Plane(Star(0.0f, 0.0f, 1.0f, 2000))));
        // Bright gas through the display chain.
        texels.Add(new Texel("synthetic-gas-bright", Plane((0, 40.0f), (1, 20.0f), (2, 10.0f))));
        texels.Add(new Texel("synthetic-signed-weights", Plane((0, 0.05f), (1, -0.01f), (4, 0.02f), (5, -0.005f))));
        return texels;
    }

    /// <summary>Channel values by plane index (0..11).</summary>
    private static float[] Plane(params (int Index, float Value)[] values)
    {
        var plane = new float[C];
        foreach ((int index, float value) in values)
        {
            plane[index] = value;
        }
        return plane;
    }

    /// <summary>A star texel whose K channel is its luminance times ln(temperature).</summary>
    private static (int, float)[] Star(float r, float g, float b, double temperature)
    {
        double gray = r * SkySpectral.Lum[0] + g * SkySpectral.Lum[1] + b * SkySpectral.Lum[2];
        return new[]
        {
            (8, r),
            (9, g),
            (10, b),
            (11, (float)(gray * Math.Log(temperature))),
        };
    }

    /// <summary>Re-emits a golden CSV in the canonical format (drift check). Comment lines are kept verbatim.</summary>
    public static string Rerender(string csv)
    {
        var comments = new List<string>();
        var cases = new List<Case>();
        foreach (string line in csv.Split('\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }
            if (line.StartsWith('#'))
            {
                comments.Add(line);
                continue;
            }
            cases.Add(Parse(line));
        }
        return Render(comments, cases);
    }

    public static Case Parse(string line)
    {
        string[] fields = line.Split(',');
        if (fields.Length != 6 + C + 6)
        {
            throw new InvalidDataException($"Golden row has {fields.Length} columns: {line}");
        }
        var channels = new float[C];
        for (int c = 0; c < C; c++)
        {
            channels[c] = float.Parse(fields[6 + c], NumberStyles.Float, CultureInfo.InvariantCulture);
        }
        BraraRoParameters parameters = BraraRoParameters.Default.With(
            coldDustShare: D(fields[2]), floorGlow: D(fields[3]), floorGlowWarmAddition: D(fields[4]));
        return new Case(fields[0], D(fields[1]), parameters, D(fields[5]), channels);
    }

    private static double D(string value) =>
        double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);

    private static string Invariant(double value) => value.ToString("R", CultureInfo.InvariantCulture);
}
