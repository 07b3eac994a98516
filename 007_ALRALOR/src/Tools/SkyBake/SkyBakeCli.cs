/*
 * Turns a command-line verb and its options into a call on the sky baking, checking, packing and
 * golden-data tools, and returns a process exit code. Run first rejects an unknown verb, then
 * parses every option into locals, and then dispatches. Verbs that need no sector recipe are
 * handled first; after them a recipe is always loaded, and the remaining verbs branch off it, with
 * bake reached only when nothing else matched. Failures are mapped to exit codes in one place: 0
 * success, 1 a handled error, 2 usage, 3 out of memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Stateless entry point; every call to Run parses its own arguments and writes only to the two
/// writers it is given, plus any files the chosen verb produces.
/// </summary>
public static class SkyBakeCli
{
    /// <summary>
    /// Exceptions outside the filtered list at the bottom are not caught here and propagate to the
    /// caller.
    /// </summary>
    public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
    {
        try
        {
            // A missing or unknown verb prints usage and returns 2 before any option is read, so
            // bad options on an unknown verb are never reported.
            if (args.Length == 0 || (args[0] != "bake" && args[0] != "check" && args[0] != "suggest-galaxies"
                && args[0] != "describe" && args[0] != "objects" && args[0] != "place-planet"
                && args[0] != "speed-seam" && args[0] != "speed-frames" && args[0] != "speed-reference"
                && args[0] != "speed-pack" && args[0] != "speed-pack-check" && args[0] != "speed-gpu"
                && args[0] != "speed-decoded-check" && args[0] != "speed-hybrid-check"
                && args[0] != "speed-shader-tables" && args[0] != "speed-shade-golden"
                && args[0] != "speed-render-golden" && args[0] != "speed-deliver" && args[0] != "speed-ab-frames"))
            {
                // Usage always returns 2, which keeps "wrong verb" apart from exit 1, used for
                // errors in a known verb's options.
                return Usage(stderr);
            }
            string? recipePath = null;
            string? outputDirectory = null;
            string? previewDirectory = null;
            string? manifestPath = null;
            string? cubePath = null;
            string? speedPath = null;
            string? referencePath = null;
            string? speedSaturation = null;
            string? variantName = null;
            string? sizesArgument = null;
            string? layoutName = null;
            string? decodedPath = null;
            string? orientationName = null;
            string? hybridName = null;
            string? repositoryPath = null;
            string? dataArgument = null;
            string? packPath = null;
            // Defaults used when an option is absent; -1 for threads is passed to the bake
            // unchanged.
            int faceSize = 2048;
            int maximumThreads = -1;
            int frameWidth = 1920;
            int frameHeight = 1080;
            int lineStride = 2;
            // Records whether --frame was given, so the speed verbs can tell an explicit 1920x1080
            // from the untouched default and switch only the default to 1280x720.
            bool frameGiven = false;
            bool bytesOnly = false;
            bool verifyOnly = false;
            double frameFov = 60d;
            // Options start after the verb at index 0; every verb accepts every option, and
            // options a verb does not use are silently ignored, apart from --layout, which is
            // checked later.
            for (int i = 1; i < args.Length; i++)
            {
                // Local function that captures i and pre-increments it, so the value is consumed
                // and the loop does not read it again as an option; an option in last position
                // throws an ArgumentException, which ends in exit 1.
                string Next() => i + 1 < args.Length
                    ? args[++i]
                    : throw new ArgumentException(args[i] + " needs a value.");
                switch (args[i])
                {
                    case "--recipe": recipePath = Next(); break;
                    case "--out": outputDirectory = Next(); break;
                    case "--preview": previewDirectory = Next(); break;
                    // int.Parse and double.Parse throw FormatException on text that is not a
                    // number; that is caught below and reported as exit 1. The invariant culture
                    // makes "60.5" parse the same on any machine locale.
                    case "--size": faceSize = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--threads": maximumThreads = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--fov": frameFov = double.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--frame":
                    {
                        // "1280x720" splits into ["1280","720"]; "1280" or "1x2x3" gives a part
                        // count other than 2 and is rejected.
                        string[] parts = Next().Split('x');
                        if (parts.Length != 2)
                        {
                            throw new ArgumentException("--frame expects WxH.");
                        }
                        frameWidth = int.Parse(parts[0], CultureInfo.InvariantCulture);
                        frameHeight = int.Parse(parts[1], CultureInfo.InvariantCulture);
                        frameGiven = true;
                        break;
                    }
                    case "--manifest": manifestPath = Next(); break;
                    case "--cube": cubePath = Next(); break;
                    case "--speed": speedPath = Next(); break;
                    case "--reference": referencePath = Next(); break;
                    case "--stride": lineStride = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--speed-saturation": speedSaturation = Next(); break;
                    case "--variant": variantName = Next(); break;
                    case "--sizes": sizesArgument = Next(); break;
                    case "--layout": layoutName = Next(); break;
                    case "--decoded": decodedPath = Next(); break;
                    case "--orientation": orientationName = Next(); break;
                    case "--hybrid": hybridName = Next(); break;
                    // Flag options take no value, so they do not call Next.
                    case "--bytes-only": bytesOnly = true; break;
                    case "--repo": repositoryPath = Next(); break;
                    case "--data": dataArgument = Next(); break;
                    case "--pack": packPath = Next(); break;
                    case "--verify-only": verifyOnly = true; break;
                    default: throw new ArgumentException("Unknown option " + args[i] + ".");
                }
            }
            // These verbs need no recipe, so they run and return before the --recipe check.
            if (args[0] == "speed-reference")
            {
                if (referencePath is null || outputDirectory is null)
                {
                    throw new ArgumentException("speed-reference needs --reference and --out.");
                }
                // A stride of 0 or below is rejected here, before SkySpeedReference.Run is called.
                if (lineStride < 1)
                {
                    throw new ArgumentException("--stride must be positive.");
                }
                SkySpeedReference.Run(referencePath, outputDirectory, lineStride, stdout);
                Peak(stdout);
                return 0;
            }
            if (args[0] == "speed-shader-tables")
            {
                if (outputDirectory is null)
                {
                    throw new ArgumentException("speed-shader-tables needs --out.");
                }
                // Writes two table files into the output directory; the message prints the two
                // paths it expects there.
                BraraRoShaderTables.Write(outputDirectory);
                stdout.WriteLine("[speed-shader-tables] " + Path.Combine(outputDirectory, "BraraRoTables.hlsl")
                    + ", " + Path.Combine(outputDirectory, "BraraRoTables.bytes"));
                return 0;
            }
            if (args[0] == "speed-shade-golden")
            {
                if (repositoryPath is null || dataArgument is null || outputDirectory is null)
                {
                    throw new ArgumentException("speed-shade-golden needs --repo, --data and --out.");
                }
                // Parses "--data k1=p1,k2=p2" into ordered pairs. The split is at the first '=',
                // so "a=b=c" gives key "a" and path "b=c". A separator index of -1 (no '=') or 0
                // (empty key) throws, and so does a trailing comma, because it leaves an empty
                // item.
                List<(string Key, string Path)> data = [.. dataArgument.Split(',')
                    .Select(item =>
                    {
                        int separator = item.IndexOf('=');
                        if (separator <= 0)
                        {
                            throw new ArgumentException("--data expects key=path, got '" + item + "'.");
                        }
                        return (item[..separator], item[(separator + 1)..]);
                    })];
                // The golden document is built fully in memory and written only after it is
                // complete.
                string document = BraraRoShadingGolden.Generate(repositoryPath, data, stdout);
                // For this verb --out names the output file, not a directory, so only its parent
                // directory is created; GetDirectoryName returns null for a root path, and then
                // nothing is created.
                string? directory = Path.GetDirectoryName(Path.GetFullPath(outputDirectory));
                if (directory is not null)
                {
                    Directory.CreateDirectory(directory);
                }
                // The document is written as ASCII bytes; any character outside ASCII would be
                // replaced by the encoder.
                File.WriteAllBytes(outputDirectory, Encoding.ASCII.GetBytes(document));
                stdout.WriteLine("[speed-shade-golden] " + outputDirectory);
                Peak(stdout);
                return 0;
            }
            if (args[0] == "speed-render-golden")
            {
                if (outputDirectory is null)
                {
                    throw new ArgumentException("speed-render-golden needs --out.");
                }
                string? directory = Path.GetDirectoryName(Path.GetFullPath(outputDirectory));
                if (directory is not null)
                {
                    Directory.CreateDirectory(directory);
                }
                // Same parent-directory handling as speed-shade-golden; this generator takes no
                // inputs at all.
                File.WriteAllBytes(outputDirectory, Encoding.ASCII.GetBytes(BraraRoRenderGolden.Generate()));
                stdout.WriteLine("[speed-render-golden] " + outputDirectory);
                return 0;
            }
            if (args[0] == "speed-gpu")
            {
                // Without --sizes this measures [2048, 1024]; a size that is not a number throws
                // FormatException, which gives exit 1.
                int[] sizes = [.. (sizesArgument ?? "2048,1024").Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture))];
                foreach (string row in SkySpeedPack.GpuTable(sizes))
                {
                    stdout.WriteLine(row);
                }
                return 0;
            }
            // Every verb past this point reads the sector recipe, even those such as speed-pack
            // that only use the layout and files given by other options.
            if (recipePath is null)
            {
                throw new ArgumentException("--recipe is required.");
            }
            SkySectorRecipeFile sector = SkyRecipeJson.Load(recipePath);
            // ParseLayout runs even when --layout was absent, so its handling of null decides the
            // layout every later verb receives.
            BraraRoPlaneLayout layout = SkySpeedPack.ParseLayout(layoutName);
            // Rejects --layout for any verb that would ignore it; the layout has already been
            // parsed at this point, so an invalid name may fail first, inside ParseLayout.
            if (layoutName is not null && args[0] != "speed-pack" && args[0] != "speed-pack-check")
            {
                throw new ArgumentException("--layout applies to speed-pack and speed-pack-check only.");
            }
            if (args[0] == "speed-pack")
            {
                if (manifestPath is null || speedPath is null || outputDirectory is null || variantName is null)
                {
                    throw new ArgumentException("speed-pack needs --manifest, --speed, --out and --variant.");
                }
                // "all" expands to every variant that VariantsFor returns for the chosen layout;
                // any other name must parse as a single variant.
                BraraRoPackingVariant[] variants = variantName == "all"
                    ? SkySpeedPack.VariantsFor(layout)
                    : [SkySpeedPack.ParseVariant(variantName)];
                foreach (BraraRoPackingVariant variant in variants)
                {
                    // Each variant gets its own subdirectory named by the variant, for example
                    // <out>/PackedRgba, so the variants never overwrite each other's files.
                    SkySpeedPack.Write(manifestPath, speedPath, variant, layout,
                        Path.Combine(outputDirectory, variant.ToString()), stdout);
                    // Forces a collection between variants, so the buffers of one variant can be
                    // reclaimed before the next is built and the peak reported below reflects a
                    // single variant.
                    GC.Collect();
                }
                Peak(stdout);
                return 0;
            }
            if (args[0] == "speed-deliver")
            {
                if (manifestPath is null || packPath is null)
                {
                    throw new ArgumentException("speed-deliver needs --manifest and --pack.");
                }
                // verifyOnly is passed through unchanged; only the file list of the result is
                // printed.
                IReadOnlyList<string> files = SkySpeedDeliver.Write(sector, manifestPath, packPath, verifyOnly, stdout).Files;
                foreach (string file in files)
                {
                    stdout.WriteLine("  " + file);
                }
                return 0;
            }
            if (args[0] == "suggest-galaxies")
            {
                // The region is derived from the recipe in the same way the generator input is
                // built, so suggestions match what a bake of this recipe would see.
                NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(
                    NebulaRecipeBinding.ToGeneratorInput(sector.Recipe).Region);
                foreach (GalaxyComponent galaxy in GalaxyDerivation.ForSector(region, sector.Recipe.SectorSeed))
                {
                    // Writes one JSON-shaped object per line; doubled braces emit literal braces,
                    // and the invariant culture with "R" formatting gives round-trippable doubles
                    // with '.' decimals on any locale.
                    stdout.WriteLine(FormattableString.Invariant(
                        $"{{ \"kind\": \"{galaxy.Kind}\", \"direction\": [{galaxy.Direction.X:R}, {galaxy.Direction.Y:R}, {galaxy.Direction.Z:R}], \"angularSizeDegrees\": {galaxy.AngularSizeDegrees:R}, \"inclinationDegrees\": {galaxy.InclinationDegrees:R}, \"positionAngleDegrees\": {galaxy.PositionAngleDegrees:R}, \"brightness\": {galaxy.Brightness:R}, \"seed\": {galaxy.Seed} }}"));
                }
                return 0;
            }
            if (args[0] == "describe")
            {
                foreach (string line in SkyBakePipeline.DescribePlacement(sector))
                {
                    stdout.WriteLine(line);
                }
                return 0;
            }
            if (args[0] == "check")
            {
                // Builds the same kind of cache key a bake would use, from the recipe, face size,
                // output profile, environment fingerprint and a fixed generator version string,
                // without baking anything.
                BakeKey key = NebulaRecipeBinding.BakeKeyFor(
                    sector.Recipe, faceSize, SkyOutputProfile.BakeMasterHdr, SkyBakePipeline.EnvironmentFingerprint(),
                    "sky-nebula-lookdev-v2-cs-5");
                stdout.WriteLine($"OK {sector.RegionId}/{sector.SectorKey} (sector {sector.SectorId}): input {key.InputHash.Value}, " +
                    $"generator {key.GeneratorVersion}, env {key.BakeEnvironmentFingerprint}");
                return 0;
            }
            if (args[0] == "place-planet")
            {
                if (outputDirectory is null)
                {
                    throw new ArgumentException("--out is required for place-planet.");
                }
                // place-planet does not take --cube; it expects the bake output named
                // sky-<SectorKey>.cube.exr inside --out.
                string cubePath1 = Path.Combine(outputDirectory, "sky-" + sector.SectorKey + ".cube.exr");
                // A header row is printed before the placement description.
                stdout.WriteLine("| сектор | азимут | высота | допустимо по камере | окно | до туманности | до светила |");
                stdout.WriteLine(SkyPlanetPlacement.Describe(SkyPlanetPlacement.Place(sector, cubePath1)));
                return 0;
            }
            if (args[0] == "speed-ab-frames")
            {
                if (manifestPath is null || speedPath is null || outputDirectory is null)
                {
                    throw new ArgumentException("speed-ab-frames needs --manifest, --speed and --out.");
                }
                // Without --frame these frame verbs render at 1280x720 instead of the bake
                // default; an explicit --frame, even 1920x1080, is kept.
                if (!frameGiven)
                {
                    frameWidth = 1280;
                    frameHeight = 720;
                }
                // cubePath may be null here, because --cube is optional for this verb.
                foreach (string file in SkySpeedAbFrames.Run(sector, manifestPath, cubePath, speedPath, outputDirectory,
                    frameWidth, frameHeight, frameFov, stdout))
                {
                    stdout.WriteLine("  " + file);
                }
                Peak(stdout);
                return 0;
            }
            if (args[0] == "speed-seam" || args[0] == "speed-frames" || args[0] == "speed-pack-check"
                || args[0] == "speed-decoded-check" || args[0] == "speed-hybrid-check")
            {
                if (manifestPath is null || speedPath is null || outputDirectory is null)
                {
                    throw new ArgumentException(args[0] + " needs --manifest, --speed and --out.");
                }
                // All five verbs in this group need the recipe's braraRo block; a recipe without
                // it throws SkyRecipeException, which gives exit 1.
                BraraRoParameters speedParameters = sector.Recipe.BraraRo
                    ?? throw new SkyRecipeException(sector.SectorKey + ": the region recipe has no braraRo block.");
                // Stays null unless "family" was asked for, and is passed on as is, so each tool
                // otherwise keeps its own saturation.
                double? probeSaturation = null;
                if (speedSaturation == "family")
                {
                    // Takes the saturation from the sector's nebula family and checks it against
                    // background.encoding.tonemapSaturation in the manifest. A missing property
                    // throws KeyNotFoundException from GetProperty, and a difference above 1e-12
                    // throws, so a probe never runs with a saturation the manifest does not
                    // record.
                    NebulaRegion probeRegion = NebulaRecipeDerivation.DeriveRegion(
                        NebulaRecipeBinding.ToGeneratorInput(sector.Recipe).Region);
                    probeSaturation = SkyTonemap.DisplaySaturation(probeRegion.Family);
                    using JsonDocument manifestDocument = System.Text.Json.JsonDocument.Parse(File.ReadAllText(manifestPath));
                    double manifestSaturation = manifestDocument.RootElement
                        .GetProperty("background").GetProperty("encoding").GetProperty("tonemapSaturation").GetDouble();
                    if (Math.Abs(manifestSaturation - probeSaturation.Value) > 1e-12)
                    {
                        throw new ArgumentException(
                            $"{sector.SectorKey}: family saturation {probeSaturation} differs from the manifest {manifestSaturation}.");
                    }
                    stdout.WriteLine(FormattableString.Invariant(
                        $"[{args[0]}] ЗАМЕР: насыщенность вывода скорости {probeSaturation:R} (семья сектора) вместо 1.08"));
                }
                else if (speedSaturation != null)
                {
                    // Any value other than "family" is an error, not a number.
                    throw new ArgumentException("--speed-saturation accepts only 'family'.");
                }
                if (args[0] == "speed-seam")
                {
                    (SeamStats seam, _) = SkySpeedSeam.Run(manifestPath, cubePath, speedPath, speedParameters, outputDirectory, stdout, probeSaturation);
                    // The tolerance verdict is only printed: the verb returns 0 whether the seam
                    // is inside or outside it. A mean of 0.8 with an outside maximum of 4, for
                    // example, prints as outside tolerance and still exits 0.
                    bool inTolerance = seam.MeanAll <= 1.0 && seam.MaxOutside <= 3;
                    stdout.WriteLine(FormattableString.Invariant(
                        $"[speed-seam] {sector.SectorKey}: среднее {seam.MeanAll:F3} (вне звёзд {seam.MeanOutside:F3}), наибольшее вне звёзд {seam.MaxOutside} (всего {seam.MaxAll}) — {(inTolerance ? "в допуске" : "вне допуска")}"));
                    Peak(stdout);
                    return 0;
                }
                // speed-seam has already returned, so only the frame-rendering checks get the
                // 1280x720 default.
                if (!frameGiven)
                {
                    frameWidth = 1280;
                    frameHeight = 720;
                }
                if (args[0] == "speed-pack-check")
                {
                    SkySpeedPackCheck.Run(sector, manifestPath, speedPath, outputDirectory,
                        frameWidth, frameHeight, frameFov, probeSaturation, layout, stdout);
                    Peak(stdout);
                    return 0;
                }
                if (args[0] == "speed-decoded-check" || args[0] == "speed-hybrid-check")
                {
                    if (decodedPath is null)
                    {
                        throw new ArgumentException(args[0] + " needs --decoded.");
                    }
                    if (args[0] == "speed-hybrid-check" && hybridName is null)
                    {
                        throw new ArgumentException("speed-hybrid-check needs --hybrid H1|H2|H3|H4.");
                    }
                    int? transformOverride = null;
                    if (orientationName is not null)
                    {
                        // Looks for a transform whose name matches among indices 0 to 7. If none
                        // matches, a plain integer from 0 to 7 is accepted: "5" gives 5, while "9"
                        // or "-1" throws. When a name matches, the index is at least 0 and
                        // TryParse is skipped.
                        int index = Array.FindIndex(Enumerable.Range(0, 8).ToArray(),
                            t => SkySpeedDecoded.TransformName(t) == orientationName);
                        if (index < 0 && (!int.TryParse(orientationName, out index) || index < 0 || index > 7))
                        {
                            throw new ArgumentException("--orientation: unknown transform '" + orientationName + "'.");
                        }
                        transformOverride = index;
                    }
                    if (args[0] == "speed-hybrid-check")
                    {
                        // hybridName is known to be non-null here, because speed-hybrid-check
                        // without --hybrid was rejected above; only this verb receives bytesOnly.
                        SkySpeedHybrid.Run(sector, manifestPath, speedPath, decodedPath, outputDirectory, hybridName!,
                            frameWidth, frameHeight, frameFov, probeSaturation, transformOverride, bytesOnly, stdout);
                    }
                    else
                    {
                        SkySpeedDecoded.Run(sector, manifestPath, speedPath, decodedPath, outputDirectory,
                            frameWidth, frameHeight, frameFov, probeSaturation, transformOverride, stdout);
                    }
                    Peak(stdout);
                    return 0;
                }
                // speed-frames is the only verb left in this group at this point.
                foreach (string file in SkySpeedFrames.Run(sector, manifestPath, cubePath, speedPath, outputDirectory,
                    frameWidth, frameHeight, frameFov, stdout, probeSaturation))
                {
                    stdout.WriteLine("  " + file);
                }
                Peak(stdout);
                return 0;
            }
            if (args[0] == "objects")
            {
                if (outputDirectory is null)
                {
                    throw new ArgumentException("--out is required for objects.");
                }
                foreach (string file in SkySectorObjects.Write(sector, outputDirectory, stdout).Files)
                {
                    stdout.WriteLine("  " + file);
                }
                return 0;
            }
            // Every other verb has returned by now, so only bake reaches here.
            if (outputDirectory is null)
            {
                throw new ArgumentException("--out is required for bake.");
            }
            SkyBakeResult result = SkyBakePipeline.Bake(sector, new SkyBakeOptions
            {
                FaceSize = faceSize,
                MaxDegreeOfParallelism = maximumThreads,
                OutputDirectory = outputDirectory,
                PreviewDirectory = previewDirectory,
                FrameWidth = frameWidth,
                FrameHeight = frameHeight,
                FrameVerticalFovDegrees = frameFov
            }, stdout);
            // The bake reports its own peak working set; dividing by 2^30 gives GiB, so
            // 3,221,225,472 bytes prints as 3.00.
            double peakGib = result.PeakWorkingSetBytes / 1_073_741_824.0;
            stdout.WriteLine(FormattableString.Invariant(
                $"[skybake] {sector.SectorKey}: готово за {result.TotalSeconds:F1} с (запекание {result.BakeSeconds:F1} с), пик памяти {peakGib:F2} ГиБ"));
            // File paths are printed first, then preview paths, each indented by two spaces.
            foreach (string file in result.Files)
            {
                stdout.WriteLine("  " + file);
            }
            foreach (string preview in result.Previews)
            {
                stdout.WriteLine("  " + preview);
            }
            return 0;
        }
        catch (OutOfMemoryException failure)
        {
            // Out of memory gets exit 3 and the full exception text, stack included, so it stays
            // distinct from ordinary input errors.
            stderr.WriteLine($"skybake: out of memory: {failure}");
            return 3;
        }
        catch (Exception failure) when (failure is ArgumentException or FormatException or SkyRecipeException or IOException
            or InvalidDataException or KeyNotFoundException)
        {
            stderr.WriteLine("skybake: " + failure.Message);
            return 1;
        }
    }

    /// <summary>
    /// Prints the peak working set of the whole process so far in GiB with two decimals; the peak
    /// is process-wide, so it also counts any verb-independent work done before.
    /// </summary>
    private static void Peak(TextWriter stdout)
        => stdout.WriteLine(FormattableString.Invariant(
            $"[skybake] пик памяти {Process.GetCurrentProcess().PeakWorkingSet64 / 1_073_741_824.0:F2} ГиБ"));

    /// <summary>
    /// Lists every verb with its required and optional options; it is shown only for a missing or
    /// unknown verb, while bad options surface through the exception message instead.
    /// </summary>
    private static int Usage(TextWriter stderr)
    {
        stderr.WriteLine("usage: skybake bake --recipe <sector.json> --out <dir> [--size 2048] [--preview <dir>] [--threads N] [--frame 1920x1080] [--fov 60]");
        stderr.WriteLine("       skybake check --recipe <sector.json> [--size 2048]");
        stderr.WriteLine("       skybake suggest-galaxies --recipe <sector.json>");
        stderr.WriteLine("       skybake objects --recipe <sector.json> --out <dir with the sector manifest.json>");
        stderr.WriteLine("       skybake place-planet --recipe <sector.json> --out <dir with sky-<sector>.cube.exr>");
        stderr.WriteLine("       skybake speed-seam --recipe <sector.json> --manifest <manifest.json> --speed <sky-<sector>.speed12.exr> --out <dir> [--cube <cube.exr>] [--speed-saturation family]");
        stderr.WriteLine("       skybake speed-frames --recipe <sector.json> --manifest <manifest.json> --speed <speed12.exr> --out <dir> [--cube <cube.exr>] [--frame 1280x720] [--fov 60] [--speed-saturation family]");
        stderr.WriteLine("       skybake speed-ab-frames --recipe <sector.json> --manifest <manifest.json> --speed <speed12.exr> --out <dir> [--cube <cube.exr>] [--frame 1280x720] [--fov 60]");
        stderr.WriteLine("       skybake speed-reference --reference <speed-reference-1610.json> --out <dir> [--stride 2]");
        stderr.WriteLine("       skybake speed-pack --recipe <sector.json> --manifest <manifest.json> --speed <speed12.exr> --out <dir> --variant <FullChannels|HalfResolutionComponents|PackedRgba|PackedRgbaHalfResolution|all> [--layout rgba|rgb4|hybrid]");
        stderr.WriteLine("       skybake speed-pack-check --recipe <sector.json> --manifest <manifest.json> --speed <speed12.exr> --out <dir> [--frame 1280x720] [--speed-saturation family] [--layout rgba|rgb4|hybrid]");
        stderr.WriteLine("       skybake speed-decoded-check --recipe <sector.json> --manifest <manifest.json> --speed <speed12.exr> --decoded <dir of Unity-decoded cases | one case> --out <dir> [--frame 1280x720] [--speed-saturation family] [--orientation flipY|0..7]");
        stderr.WriteLine("       skybake speed-hybrid-check --recipe <sector.json> --manifest <manifest.json> --speed <speed12.exr> --decoded <dir of Unity-decoded cases> --out <dir> --hybrid H1|H2|H3|H4 [--bytes-only] [--frame 1280x720] [--speed-saturation family] [--orientation flipY|0..7]");
        stderr.WriteLine("       skybake speed-deliver --recipe <sector.json> --manifest <Generated/<sector>/manifest.json> --pack <dir with speed-pack.json (FullChannels, hybrid)> [--verify-only]");
        stderr.WriteLine("       skybake speed-gpu [--sizes 2048,1024]");
        stderr.WriteLine("       skybake speed-shader-tables --out <dir for BraraRoTables.hlsl and BraraRoTables.bytes>");
        stderr.WriteLine("       skybake speed-render-golden --out <golden.csv>");
        stderr.WriteLine("       skybake speed-shade-golden --repo <repository root> --data <sector>=<speed12.exr>[,<sector>=<speed12.exr>...] --out <golden.csv>");
        return 2;
    }
}
