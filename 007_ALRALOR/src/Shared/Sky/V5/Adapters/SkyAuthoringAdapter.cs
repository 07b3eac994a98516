/*
 * Gates sky recipes coming from build-time authoring and packs them for a quality profile. Adapt
 * checks the source kind and the declared schema version against the recipe, runs
 * SectorVisualRecipeValidator, and returns the same recipe. SkyRecipeCompiler pairs a recipe with
 * one of two accepted profiles and derives its generation input. Failures throw
 * SkyAuthoringException with a machine-readable code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.Sky.V5.Contracts;

namespace ALRALOR.Shared.Sky.V5.Adapters
{
    public sealed class SkyAuthoringInput
    {
        public SkyAuthoringSourceKind SourceKind { get; }
        public SectorVisualRecipe Recipe { get; }
        public IReadOnlyList<int> DeclaredSchemaVersions { get; }

        public SkyAuthoringInput(SkyAuthoringSourceKind sourceKind, SectorVisualRecipe recipe,
            IEnumerable<int> declaredSchemaVersions)
        {
            SourceKind = sourceKind;
            Recipe = recipe;
            // Copies the versions into a private read-only list, so later edits to the caller's
            // sequence don't change the input; null becomes an empty list.
            DeclaredSchemaVersions = new System.Collections.ObjectModel.ReadOnlyCollection<int>(
                new List<int>(declaredSchemaVersions ?? Array.Empty<int>()));
        }
    }

    public sealed class SkyAuthoringException : Exception
    {
        /// <summary>
        /// Holds codes such as DUPLICATE_SCHEMA_VERSION, or a code taken straight from the recipe
        /// validator.
        /// </summary>
        public string Code { get; }

        public SkyAuthoringException(string code, string message) : base(message)
        {
            Code = code;
        }
    }

    public static class SkyAuthoringAdapter
    {
        public static SectorVisualRecipe Adapt(SkyAuthoringInput input)
        {
            if (input.SourceKind != SkyAuthoringSourceKind.WorldComposer &&
                input.SourceKind != SkyAuthoringSourceKind.Manual)
            {
                throw new SkyAuthoringException("UNSUPPORTED_AUTHORING_SOURCE",
                    "Only World Composer and manual build-time authoring inputs are supported.");
            }

            // Versions [2, 2] give one distinct value against a count of two, so they fail as
            // duplicates before the single-version check runs.
            var declared = input.DeclaredSchemaVersions.Distinct().ToArray();
            if (input.DeclaredSchemaVersions.Count != declared.Length)
            {
                throw new SkyAuthoringException("DUPLICATE_SCHEMA_VERSION",
                    "A schema version may be declared only once.");
            }

            // Reached only without duplicates, so this fires on an empty list or on two or more
            // different versions.
            if (declared.Length != 1)
            {
                throw new SkyAuthoringException("AMBIGUOUS_SCHEMA_VERSION",
                    "Authoring input must declare exactly one schema version.");
            }

            if (declared[0] != input.Recipe.SchemaVersion)
            {
                throw new SkyAuthoringException("AMBIGUOUS_SCHEMA_VERSION",
                    "Authoring envelope and recipe schema versions differ.");
            }

            var result = SectorVisualRecipeValidator.Validate(input.Recipe);
            if (!result.IsValid)
            {
                // Only the first validator error surfaces; the rest are dropped from the
                // exception.
                throw new SkyAuthoringException(result.Errors[0].Code, result.Errors[0].Message);
            }

            // The recipe is passed through as the same instance, not copied.
            return input.Recipe;
        }
    }

    public sealed class SkyProfileCompilation
    {
        public SkyQualityProfile Profile { get; }
        public SectorVisualRecipe Recipe { get; }
        public Identity.SkyGenerationInput GenerationInput { get; }

        internal SkyProfileCompilation(SkyQualityProfile profile, SectorVisualRecipe recipe,
            Identity.SkyGenerationInput generationInput)
        {
            Profile = profile;
            Recipe = recipe;
            GenerationInput = generationInput;
        }
    }

    public static class SkyRecipeCompiler
    {
        public static SkyProfileCompilation Compile(SectorVisualRecipe recipe,
            SkyQualityProfile profile)
        {
            // Only the profile is checked here; the recipe is not validated again.
            if (profile != SkyQualityProfile.WebGLLight &&
                profile != SkyQualityProfile.StandaloneFull)
            {
                throw new SkyAuthoringException("UNSUPPORTED_QUALITY_PROFILE",
                    "Only WebGLLight and StandaloneFull are canonical quality profiles.");
            }

            return new SkyProfileCompilation(
                profile,
                recipe,
                Identity.SkyGenerationInput.Create(recipe));
        }
    }
}
