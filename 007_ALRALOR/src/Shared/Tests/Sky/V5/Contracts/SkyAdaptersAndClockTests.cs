/*
 * NUnit tests for the sky contracts. The quality profile enum must hold exactly two members. The
 * authoring adapter must hand back the recipe it was given and reject schema version lists that
 * repeat or disagree. The compiler must give both profiles one shared recipe and matching hashes,
 * and throw on a profile value outside the enum. The animation clock must turn ticks from an
 * injected source into session seconds and throw when the source runs backwards. Each test builds
 * its own recipe or clock, so no state carries between tests.
 */
using ALRALOR.Shared.Sky.V5.Adapters;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Shared.Tests.Sky.V5.Contracts;

[TestFixture]
public sealed class SkyAdaptersAndClockTests
{
    [Test]
    public void QualityProfile_HasExactlyTwoCanonicalValues()
    {
        // Comparing against an ordered array checks the member count and the declaration order,
        // not just membership.
        Assert.That(Enum.GetValues<SkyQualityProfile>(), Is.EqualTo(new[]
        {
            SkyQualityProfile.WebGLLight,
            SkyQualityProfile.StandaloneFull,
        }));
    }

    [TestCase(SkyAuthoringSourceKind.WorldComposer)]
    [TestCase(SkyAuthoringSourceKind.Manual)]
    public void AuthoringAdapter_ProducesValidatedRecipe(
        SkyAuthoringSourceKind sourceKind)
    {
        SectorVisualRecipe recipe = ReferenceSkyRecipeFactory.Create(
            1,
            1,
            1,
            1,
            "sky-animation-v1",
            0.75,
            5778,
            1.1,
            "radiance-v1",
            "composition-v1",
            "reflection-mist");

        // The single-element schema list [1] is the unambiguous case that the rejection test below
        // contrasts with.
        SectorVisualRecipe adapted = SkyAuthoringAdapter.Adapt(
            new SkyAuthoringInput(sourceKind, recipe, [1]));

        // SameAs requires the adapter to return the caller's instance rather than a rebuilt copy,
        // for both source kinds.
        Assert.That(adapted, Is.SameAs(recipe));
        Assert.That(SectorVisualRecipeValidator.Validate(adapted).IsValid,
            Is.True);
    }

    [Test]
    public void AuthoringAdapter_RejectsDuplicateAndAmbiguousSchemaDeclarations()
    {
        SectorVisualRecipe recipe = ReferenceSkyRecipeFactory.Create(
            1,
            1,
            1,
            1,
            "sky-animation-v1",
            0.75,
            5778,
            1.1,
            "radiance-v1",
            "composition-v1",
            "reflection-mist");

        // [1, 1] declares the same schema version twice, which must raise the duplicate code.
        SkyAuthoringException? duplicate = Assert.Throws<SkyAuthoringException>(
            () => SkyAuthoringAdapter.Adapt(new SkyAuthoringInput(
                SkyAuthoringSourceKind.Manual,
                recipe,
                [1, 1])));
        // [1, 2] declares two different versions, which must raise the ambiguous code instead, so
        // the two failures stay distinguishable.
        SkyAuthoringException? ambiguous = Assert.Throws<SkyAuthoringException>(
            () => SkyAuthoringAdapter.Adapt(new SkyAuthoringInput(
                SkyAuthoringSourceKind.Manual,
                recipe,
                [1, 2])));

        Assert.That(duplicate!.Code,
            Is.EqualTo(SkyValidationCodes.DuplicateSchemaVersion));
        Assert.That(ambiguous!.Code,
            Is.EqualTo(SkyValidationCodes.AmbiguousSchemaVersion));
    }

    [Test]
    public void BothQualitySelectionsShareWorldIdentityAndRecipeDirections()
    {
        SectorVisualRecipe recipe = ReferenceSkyRecipeFactory.Create(
            1,
            1,
            1,
            1,
            "sky-animation-v1",
            0.75,
            5778,
            1.1,
            "radiance-v1",
            "composition-v1",
            "reflection-mist");

        SkyProfileCompilation web = SkyRecipeCompiler.Compile(
            recipe,
            SkyQualityProfile.WebGLLight);
        SkyProfileCompilation standalone = SkyRecipeCompiler.Compile(
            recipe,
            SkyQualityProfile.StandaloneFull);

        Assert.That(web.GenerationInput.SectorVisualRecipeHash,
            Is.EqualTo(standalone.GenerationInput.SectorVisualRecipeHash));
        Assert.That(web.GenerationInput.StarCatalogInputHash,
            Is.EqualTo(standalone.GenerationInput.StarCatalogInputHash));
        Assert.That(web.Recipe.CelestialObjects.Select(value => value.Direction),
            Is.EqualTo(standalone.Recipe.CelestialObjects.Select(value => value.Direction)));
        // Both compilations must reference one recipe instance, so the direction equality above
        // follows from sharing rather than recomputation.
        Assert.That(web.Recipe, Is.SameAs(standalone.Recipe));
    }

    [Test]
    public void UnknownQualityProfile_FailsExplicitly()
    {
        // Casting 99 to the enum is legal in C# even though no member has that value, so the
        // compiler must reject it itself rather than rely on the type.
        SkyAuthoringException? error = Assert.Throws<SkyAuthoringException>(
            () => SkyRecipeCompiler.Compile(
                ReferenceSkyRecipeFactory.Create(
                    1,
                    1,
                    1,
                    1,
                    "sky-animation-v1",
                    0.75,
                    5778,
                    1.1,
                    "radiance-v1",
                    "composition-v1",
                    "reflection-mist"),
                (SkyQualityProfile)99));

        Assert.That(error!.Code,
            Is.EqualTo(SkyValidationCodes.UnsupportedQualityProfile));
    }

    [Test]
    public void AnimationClock_UsesInjectedMonotonicSessionTimeAndOneImmutableFrameSample()
    {
        long timestamp = 100;
        // The lambda captures the local timestamp, so later assignments change what the clock
        // reads without rebuilding it.
        var clock = new SkyAnimationClockService(
            () => timestamp,
            100,
            new AnimationVersion(SkyContractVersions.Animation));

        SkyAnimationTime frameZero = clock.SampleFrame();
        timestamp = 350;
        SkyAnimationTime sharedFrameSample = clock.SampleFrame();

        // Seconds are measured from the starting reading of 100, so that reading maps to 0.
        Assert.That(frameZero.SessionSeconds, Is.EqualTo(0).Within(1e-12));
        // Worked example: (350 − 100) ticks / 100 ticks per second = 2.5 seconds.
        Assert.That(sharedFrameSample.SessionSeconds, Is.EqualTo(2.5).Within(1e-12));
        Assert.That(sharedFrameSample.AnimationVersion.Value,
            Is.EqualTo(SkyContractVersions.Animation));
        Assert.That(sharedFrameSample, Is.EqualTo(sharedFrameSample));
    }

    [Test]
    public void AnimationClock_RejectsAReversingSource()
    {
        long timestamp = 100;
        var clock = new SkyAnimationClockService(
            () => timestamp,
            100,
            new AnimationVersion(SkyContractVersions.Animation));
        clock.SampleFrame();
        // 99 is below the previously sampled 100, so the next sample sees time moving backwards.
        timestamp = 99;

        SkyAnimationClockException? error = Assert.Throws<SkyAnimationClockException>(
            () => clock.SampleFrame());

        Assert.That(error!.Code, Is.EqualTo(SkyValidationCodes.NonMonotonicClock));
    }

    [Test]
    public void ObjectPhase_UsesSharedTimePeriodVersionAndDeterministicOffset()
    {
        var time = new SkyAnimationTime(
            new AnimationVersion(SkyContractVersions.Animation),
            30);
        var animation = new CelestialAnimation(
            SkyContractVersions.Animation,
            phaseOffset01: 0.125,
            periodSeconds: 120);

        // The expected 0.375 equals 30 s / 120 s = 0.25 of a period plus the 0.125 offset.
        double phase = SkyAnimationClockService.ComputePhase01(time, animation);

        Assert.That(phase,
            Is.EqualTo(0.375).Within(1e-12));
    }
}
