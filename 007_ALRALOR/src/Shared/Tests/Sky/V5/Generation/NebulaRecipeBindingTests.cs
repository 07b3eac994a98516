/*
 * Checks that NebulaRecipeBinding turns a SectorVisualRecipe's nebula component into the nebula
 * generator's input, and that baking through the binding gives exactly what the generator gives
 * when driven directly. Each bake test builds the same recipe, derives region and sector by hand
 * with NebulaRecipeDerivation, bakes with NebulaCubeBaker or SectorSkyBaker, and compares the
 * result with the binding's output. Other tests pin the refusal cases: a recipe with no nebula, a
 * family the catalog does not know, and a recipe written for another generator version. They also
 * check which inputs feed the BakeKey.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation
{
    /// <summary>Item 1: the WebGL sky V5 can generate the new lookdev nebulas — and it is a binding, not a
    /// second dialect. One recipe, the fields the generator already reads plus the Nebula component; one bake
    /// key; one cache. These prove it on the real generator, both faces.</summary>
    [TestFixture]
    public sealed class NebulaRecipeBindingTests
    {
        /// <summary>
        /// Builds the reference recipe with every field fixed except the nebula component, so a
        /// test can vary only the generator version, DNA or palette family. The defaults give a
        /// recipe for the current generator with ShockVeil and IndigoDust, which the binding
        /// accepts.
        /// </summary>
        private static SectorVisualRecipe Recipe(string generator = NebulaCubeBaker.GeneratorVersion, NebulaDna dna = NebulaDna.ShockVeil, string family = "IndigoDust")
        {
            return ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1, componentVersion: 2, paletteVersion: 1, semanticsVersion: 1,
                animationVersion: "sky-animation-v1", backgroundIntensity: 0.75, mainCelestialTemperatureKelvin: 5778, compositionExposure: 1.1,
                radianceVersion: "radiance-v1", compositionVersion: "composition-v1", backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula, backgroundModifierKind: BackgroundModifierKind.StellarWind, backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR", licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseCount: 1, licenseUsage: "visual-data", catalogRevision: "catalog-a",
                nebula: new NebulaComponent(dna, 1, family, generator));
        }

        [Test]
        public void GeneratorInput_UsesRecipeSeedsDnaAndCatalogFamily()
        {
            // The family is passed by name, via nameof, so the string is exactly the catalog
            // member's name that the binding must look up.
            SectorVisualRecipe recipe = Recipe(NebulaCubeBaker.GeneratorVersion, NebulaDna.IonizationFront, nameof(NebulaPaletteCatalog.PetrolNight));
            NebulaSectorRecipe input = NebulaRecipeBinding.ToGeneratorInput(recipe);
            // Both seeds must pass through unchanged; any remapping here would make the binding
            // bake a different sky than the recipe's own seeds describe.
            Assert.That(input.Region.RegionSeed, Is.EqualTo(recipe.RegionSeed));
            Assert.That(input.SectorSeed, Is.EqualTo(recipe.SectorSeed));
            Assert.That(input.Region.Dna, Is.EqualTo(NebulaDna.IonizationFront));
            // SameAs rather than EqualTo: the binding must resolve the name to the catalog's own
            // palette instance, not build a lookalike.
            Assert.That(input.Region.Family, Is.SameAs(NebulaPaletteCatalog.PetrolNight));
        }

        [Test]
        public void BakeFaceFromRecipe_EqualsDirectBake()
        {
            SectorVisualRecipe recipe = Recipe();
            NebulaSectorRecipe input = NebulaRecipeBinding.ToGeneratorInput(recipe);
            // The direct path runs in this order: derive the region, then derive the sector from
            // that region plus the sector seed, then pick the face the region's axis points at.
            // The binding must reproduce the same chain for the faces to match.
            NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(input.Region);
            NebulaSector sector = NebulaRecipeDerivation.DeriveSector(region, input.SectorSeed);
            int face = NebulaCubeBaker.FaceOf(region.Axis);
            // Face size 16 keeps the bake small; the test needs only exact equality between the
            // two bakes, not full resolution.
            Assert.That(
                NebulaRecipeBinding.BakeFace(recipe, face, 16),
                Is.EqualTo(NebulaCubeBaker.BakeFace(region, sector, face, 16)));
        }

        [Test]
        public void BakeCubeFromRecipe_CarriesConstellationsToTheGenerator()
        {
            // [N6a] Without this, the star cube baked from the recipe would differ from the direct bake —
            // the stars would have flickered in the player depending on which path answered.
            SectorVisualRecipe recipe = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1, componentVersion: 2, paletteVersion: 1, semanticsVersion: 1,
                animationVersion: "sky-animation-v1", backgroundIntensity: 0.75, mainCelestialTemperatureKelvin: 5778, compositionExposure: 1.1,
                radianceVersion: "radiance-v1", compositionVersion: "composition-v1", backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula, backgroundModifierKind: BackgroundModifierKind.StellarWind, backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR", licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseCount: 1, licenseUsage: "visual-data", catalogRevision: "catalog-a",
                nebula: new NebulaComponent(NebulaDna.ShockVeil, 1, "IndigoDust", NebulaCubeBaker.GeneratorVersion),
                constellations: ConstellationLayout.Default);

            NebulaSectorRecipe input = NebulaRecipeBinding.ToGeneratorInput(recipe);
            // The layout must reach the generator input as the very same object the recipe holds.
            Assert.That(input.Region.Constellations, Is.SameAs(recipe.Constellations));

            SectorSkyCube cube = NebulaRecipeBinding.BakeCube(recipe, 16);
            NebulaRegion region = NebulaRecipeDerivation.DeriveRegion(input.Region);
            // The whole cube is baked directly from the same derived region and sector, so any
            // field the binding drops would show up as a face mismatch.
            SectorSkyCube direct = SectorSkyBaker.Bake(region, NebulaRecipeDerivation.DeriveSector(region, input.SectorSeed), 16);
            // A cube has six faces, and each is compared separately so a failure names the face
            // that differs.
            for (int f = 0; f < 6; f++)
            {
                Assert.That(cube.Faces[f], Is.EqualTo(direct.Faces[f]));
            }
            // Counts star entries with a non-negative group. Requiring more than 200 keeps the
            // equality above from passing trivially on two bakes that both ignored the
            // constellation layout.
            Assert.That(cube.Stars.Group.Count(g => g >= 0), Is.GreaterThan(200));
        }

        [Test]
        public void RecipeWithoutNebula_IsRefused()
        {
            // The same reference recipe with no nebula argument, so there is no nebula component
            // for the binding to read.
            SectorVisualRecipe recipe = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1, componentVersion: 2, paletteVersion: 1, semanticsVersion: 1,
                animationVersion: "sky-animation-v1", backgroundIntensity: 0.75, mainCelestialTemperatureKelvin: 5778, compositionExposure: 1.1,
                radianceVersion: "radiance-v1", compositionVersion: "composition-v1", backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula, backgroundModifierKind: BackgroundModifierKind.StellarWind, backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR", licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseCount: 1, licenseUsage: "visual-data", catalogRevision: "catalog-a");

            // A missing nebula is refused as a plain argument error, a different exception from
            // the contract failure below.
            Assert.Throws<ArgumentException>(() => NebulaRecipeBinding.ToGeneratorInput(recipe));

            // [N6a] A recipe naming a family the catalog does not know is not invisible either — the SEALED
            // contract refuses it, so a mismatch that matters is never silent.
            SectorVisualRecipe invalid = ReferenceSkyRecipeFactory.Create(
                schemaVersion: 1, componentVersion: 2, paletteVersion: 1, semanticsVersion: 1,
                animationVersion: "sky-animation-v1", backgroundIntensity: 0.75, mainCelestialTemperatureKelvin: 5778, compositionExposure: 1.1,
                radianceVersion: "radiance-v1", compositionVersion: "composition-v1", backgroundProfile: "reflection-mist",
                backgroundLayerKind: SmoothBackgroundLayerKind.Nebula, backgroundModifierKind: BackgroundModifierKind.StellarWind, backgroundLandmarkKind: BackgroundLandmarkKind.Cultural,
                licenseId: "LicenseRef-ALRALOR", licenseNoticePath: "Assets/StreamingAssets/ThirdPartyNotices/ALRALOR.txt",
                licenseCount: 1, licenseUsage: "visual-data", catalogRevision: "catalog-a",
                nebula: new NebulaComponent(NebulaDna.ShockVeil, 1, "CrimsonDust", NebulaCubeBaker.GeneratorVersion));
            // CrimsonDust is not a catalog family, and refusing it proves an unknown name is
            // rejected rather than swapped for some default palette.
            Assert.Throws<SkyContractValidationException>(() => NebulaRecipeBinding.ToGeneratorInput(invalid));
        }

        [Test]
        public void BakeKey_ChangesWithGeneratorVersionFaceSizeAndOutputProfile()
        {
            SectorVisualRecipe recipe = Recipe();
            // The bake key is asked for with the generator version given explicitly, so the next
            // assertions can compare it against the default.
            BakeKey key = NebulaRecipeBinding.BakeKeyFor(recipe, faceSize: 512, outputProfile: SkyOutputProfile.StandaloneHdr, bakeEnvironmentFingerprint: "env-a", generatorVersion: NebulaCubeBaker.GeneratorVersion);
            Assert.That(key.GeneratorVersion, Is.EqualTo(NebulaCubeBaker.GeneratorVersion));
            Assert.That(key.FaceSize, Is.EqualTo(512));
            // The input hash is the smooth-background hash that SkyGenerationInput already
            // computes for the recipe, so nebula bakes share the existing cache keying.
            Assert.That(key.InputHash, Is.EqualTo(SkyGenerationInput.Create(recipe).SmoothBackgroundInputHash));
            // Leaving out generatorVersion yields an equal key, which shows the default is
            // NebulaCubeBaker.GeneratorVersion.
            Assert.That(NebulaRecipeBinding.BakeKeyFor(recipe, faceSize: 512, outputProfile: SkyOutputProfile.StandaloneHdr, bakeEnvironmentFingerprint: "env-a"), Is.EqualTo(key));

            // [N6a] A new generator version (a NEW look) must be an honest cache miss: the same recipe
            // under the next generator does NOT wear the old look.
            string next = "sky-nebula-lookdev-v2-cs-next";
            // The recipe and the key both name the next version. Otherwise the version guard
            // tested in the last test would throw instead of returning a key.
            BakeKey nextKey = NebulaRecipeBinding.BakeKeyFor(Recipe(generator: next), faceSize: 512, outputProfile: SkyOutputProfile.StandaloneHdr, bakeEnvironmentFingerprint: "env-a", generatorVersion: next);
            Assert.That(nextKey, Is.Not.EqualTo(key));
            // This key differs from the original only in the generator version string, which
            // isolates that field as enough on its own to make a cache miss.
            Assert.That(new BakeKey(key.InputHash, next, key.OutputProfile, key.BakeEnvironmentFingerprint, key.FaceSize), Is.Not.EqualTo(key), "generator version alone changes the key");

            // Each of the three assertions changes one input from the original key: face size
            // here, then output profile, then environment fingerprint. Each change alone must give
            // a different key.
            Assert.That(NebulaRecipeBinding.BakeKeyFor(recipe, faceSize: 2048, outputProfile: SkyOutputProfile.StandaloneHdr, bakeEnvironmentFingerprint: "env-a"), Is.Not.EqualTo(key));
            Assert.That(NebulaRecipeBinding.BakeKeyFor(recipe, faceSize: 512, outputProfile: SkyOutputProfile.WebGlBaselineLdr, bakeEnvironmentFingerprint: "env-a"), Is.Not.EqualTo(key));
            Assert.That(NebulaRecipeBinding.BakeKeyFor(recipe, faceSize: 512, outputProfile: SkyOutputProfile.StandaloneHdr, bakeEnvironmentFingerprint: "env-b"), Is.Not.EqualTo(key));
        }

        [Test]
        public void RecipeForAnotherGeneratorVersion_IsNotBakedByThisGenerator()
        {
            SectorVisualRecipe recipe = Recipe(generator: "sky-nebula-lookdev-v2-cs-1"); // a prior generation
            // The recipe names a different generator than the one asked for. Both key computation
            // and face baking refuse it, so an old recipe can neither be baked by this generator
            // nor reuse a cache entry keyed to it.
            Assert.Throws<ArgumentException>(() => NebulaRecipeBinding.BakeKeyFor(recipe, 512, SkyOutputProfile.StandaloneHdr, "env", NebulaCubeBaker.GeneratorVersion));
            Assert.Throws<ArgumentException>(() => NebulaRecipeBinding.BakeFace(recipe, 0, 8));
        }
    }
}
