using System.Text.Json;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V7.Adapters;
using ALRALOR.Shared.Sky.V7.Contracts;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// The sky v7 sector file (<c>u2.sky.sector-v7.v1</c>): one slot of the dome = one recipe (by
/// reference) + this slot's own look and per‑slot bake knobs. Wings are optional; when absent none
/// are passed on.
/// </summary>
public sealed class SkyV7SectorFile
{
    public SkySectorRecipeFile Recipe { get; }
    public SkyV7Input Input { get; }
    public string Path { get; }
    public string FileSha256 { get; }

    internal SkyV7SectorFile(SkySectorRecipeFile recipe, SkyV7Input input, string path, string fileSha256)
    {
        Recipe = recipe;
        Input = input;
        Path = path;
        FileSha256 = fileSha256;
    }
}

/// <summary>
/// Loads a <see cref="SkyV7SectorFile"/>. Deliberately thin: pull the recipe by reference
/// (<see cref="SkyRecipeJson"/>), read the look + wings + speedSet, and validate through
/// <see cref="SkyV7InputAdapter"/>. It substitutes no defaults: a missing <c>look</c> is the
/// adapter's missing input; <c>wings</c> is optional.
/// </summary>
public static class SkyV7RecipeLoader
{
    public const string Format = "u2.sky.sector-v7.v1";
    private const string ParentPrefix = "../";

    public static SkyV7SectorFile Load(string path)
    {
        // The recipe sits beside the sector's own folder: two GetDirectoryName calls climb from
        // the file to its folder and then to that folder's parent. For "/a/sky/s1.json" and
        // "x.json" this gives "/a/x.json", which matches the "../" rule in ReadDefinition.
        return Load(
            path,
            recipeName => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path))!)!, recipeName),
            File.ReadAllBytes,
            File.Exists);
    }

    /// <param name="resolveRecipe">Maps the recipe reference to a path (parent‑directory file on
    /// disk, or the package root resolver).</param>
    internal static SkyV7SectorFile Load(
        string path,
        Func<string, string> resolveRecipe,
        Func<string, byte[]> readBytes,
        Func<string, bool> fileExists)
    {
        // structureOnly is false here, so the recipe is loaded in full. The package reader passes
        // true and never reaches the adapter.
        var (recipe, dto, wings, bytes) = Read(path, resolveRecipe, readBytes, fileExists, structureOnly: false);

        SkyV7Input input;
        try
        {
            input = SkyV7InputAdapter.FromRecipe(recipe.Recipe, dto.Look, wings, dto.SpeedSet);
        }
        catch (SkyContractValidationException exception)
        {
            // Adapter validation errors are flattened into one message prefixed with the sector
            // path, so callers only ever see SkyRecipeException.
            throw new SkyRecipeException(
                path + ": sky v7 input is invalid: " +
                string.Join("; ", exception.Validation.Errors.Select(x => x.ToString())),
                exception);
        }

        // The hash is taken over the sector file's own bytes, not the recipe's, and the stored
        // path is absolute even when a relative path was passed in.
        return new SkyV7SectorFile(recipe, input, System.IO.Path.GetFullPath(path), SkyTextContentHash.Sha256(bytes));
    }

    /// <summary>
    /// The package‑side reader: the sector's recipe is resolved through
    /// <see cref="SkyRecipeJson.ResolvePackageReference"/>; the look, wings and structure checks
    /// are the same as the disk path.
    /// </summary>
    internal static SkySectorRecipeFile ReadPackageDefinition(string path, WorldContentRoot root)
    {
        return Read(
                path,
                file => SkyRecipeJson.ResolvePackageReference(root, path, file),
                root.ReadBytes,
                root.FileExists,
                structureOnly: true)
            .Recipe;
    }

    private static (SkySectorRecipeFile Recipe, SectorV7Dto Dto, SkyV7Wings? Wings, byte[] Bytes) Read(
        string path,
        Func<string, string> resolveRecipe,
        Func<string, byte[]> readBytes,
        Func<string, bool> fileExists,
        bool structureOnly)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Sky v7 sector file path required.", nameof(path));
        }

        var bytes = readBytes(path);
        var (dto, recipeRef) = ReadDefinition(path, bytes);

        // The reference is resolved before any existence check, so a resolver may map the name
        // anywhere. A missing target is reported with both the raw reference and the resolved
        // path.
        var recipePath = resolveRecipe(recipeRef);
        if (!fileExists(recipePath))
        {
            throw new SkyRecipeException(path + ": recipe '" + dto.Recipe + "' does not exist (" + recipePath + ").");
        }

        // The same resolver is handed on, so references inside the recipe are resolved the same
        // way as the sector's own reference.
        var recipe = SkyRecipeJson.Load(recipePath, resolveRecipe, readBytes, structureOnly: structureOnly);
        // This check needs the loaded recipe, so it cannot live in ReadDefinition. It runs before
        // the structure check, so a missing Doppler profile is reported first.
        if (dto.SpeedSet == "recipe" && recipe.Recipe.Doppler is null)
        {
            throw new SkyRecipeException(path + ": 'recipe' speedSet requires a Doppler profile.");
        }

        var wings = Wings(dto);
        RequireRecipeStructure(path, recipe, dto.Look, wings);
        return (recipe, dto, wings, bytes);
    }

    // The recipe's structural contract — identity, look, wings — checked against the recipe as a
    // whole, at authoring time too.
    private static void RequireRecipeStructure(
        string path,
        SkySectorRecipeFile recipe,
        SkyV7Look look,
        SkyV7Wings? wings)
    {
        var validation = SkyV7InputValidator.ValidateRecipeStructure(recipe.Recipe, look, wings);
        if (!validation.IsValid)
        {
            throw new SkyRecipeException(
                path + ": sky v7 input is invalid: " + string.Join("; ", validation.Errors));
        }
    }

    private static SkyV7Wings? Wings(SectorV7Dto dto)
    {
        var wings = dto.Wings;
        return wings is null
            ? null
            : new SkyV7Wings(wings.LobeSeparation, wings.Gain, wings.FormScale, wings.TiltDegrees);
    }

    private static (SectorV7Dto Dto, string RecipeRef) ReadDefinition(string path, byte[] bytes)
    {
        SectorV7Dto dto;
        try
        {
            dto = JsonSerializer.Deserialize<SectorV7Dto>(ConfigUtf8.Decode(bytes, path), SkyRecipeJson.Options)
                ?? throw new SkyRecipeException(path + ": empty sky v7 file.");
        }
        catch (JsonException exception)
        {
            throw new SkyRecipeException(path + ": " + exception.Message, exception);
        }

        if (!string.Equals(dto.Format, Format, StringComparison.Ordinal))
        {
            throw new SkyRecipeException(path + ": format must be '" + Format + "'.");
        }

        // Only a plain file name in the parent directory, written as "../<file>", is a reference.
        var recipeRef = dto.Recipe is not null && dto.Recipe.StartsWith(ParentPrefix, StringComparison.Ordinal)
            ? dto.Recipe[ParentPrefix.Length..]
            : string.Empty;
        // These checks reject an empty name, "." and "..", any nested path such as "../a/b.json",
        // and backslashes, which GetFileName does not split on every platform. The value must be
        // exactly one file in the parent folder.
        if (recipeRef is "" or "." or ".." || recipeRef != System.IO.Path.GetFileName(recipeRef) || recipeRef.Contains('\\'))
        {
            throw new SkyRecipeException(path + ": 'recipe' must be '" + ParentPrefix + "<file>.json' — a sector recipe in the parent directory.");
        }

        // Speed sets are checked against set 1. An unknown value fails here, before any recipe is
        // read.
        if (!SkyV7SpeedSets.IsKnown(1, dto.SpeedSet))
        {
            throw new SkyRecipeException(path + ": SKY_V7_UNKNOWN_SPEED_SET: unknown 'speedSet'.");
        }

        return (dto, recipeRef);
    }

    internal sealed class SectorV7Dto
    {
        /// <summary>
        /// With required members, System.Text.Json rejects a file missing one of them as a
        /// JsonException, so the error surfaces as a SkyRecipeException carrying the path.
        /// </summary>
        public required string Format { get; init; }
        public required string Recipe { get; init; }
        public string? Notes { get; init; }
        public required SkyV7Look Look { get; init; }
        /// <summary>
        /// Wings is the only optional block. When it is absent, Wings() returns null and no
        /// defaults are substituted.
        /// </summary>
        public WingsDto? Wings { get; init; }
        public required string SpeedSet { get; init; }
    }

    internal sealed class WingsDto
    {
        public required double LobeSeparation { get; init; }
        public required double Gain { get; init; }
        public required double FormScale { get; init; }
        public required double TiltDegrees { get; init; }
    }
}
