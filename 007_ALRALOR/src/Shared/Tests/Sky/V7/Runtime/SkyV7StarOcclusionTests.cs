/*
 * Checks star occlusion by reading shader and script sources from the repository as text and
 * asserting that exact code fragments are present or absent. Matching is by literal substring, so
 * even a change in spacing on a checked line fails the test.
 */
using System.IO;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

public sealed class SkyV7StarOcclusionTests
{
    /// <summary>
    /// Paths are relative to the repository root, as located by SectorTestPaths.RepoRoot.
    /// </summary>
    private static string Read(string path) => File.ReadAllText(Path.Combine(SectorTestPaths.RepoRoot(), path));

    [Category("LeftOut")]
    [TestCase("Resources/SkyV7MinimalSky.shader")]
    [TestCase("Resources/SkyV7WebGlView.shader")]
    [TestCase("Shaders/Sky/V7/SkyV8NativePreview.shader")]
    public void SkyViews_ApplyWorldDensityExclusivelyToScreenStars(string shader)
    {
        var source = Read("src/clients/unity/Assets/_Project/" + shader);
        // MinimalSky must assign the star result to rgb, while the other two views add it to their
        // existing colour.
        var operation = shader.Contains("MinimalSky")
            ? "rgb=SkyV7VisibleScreenStars("
            : "rgb+=SkyV7VisibleScreenStars(";
        Assert.That(source, Does.Contain(operation));
    }

    [Category("LeftOut")]
    [Test]
    public void ScreenLayer_ReadsDensityAndScalesOnlyStarLight()
    {
        var sky = "src/clients/unity/Assets/_Project/Shaders/Sky/V7/";
        Assert.That(Read(sky + "SkyV7ScreenStarLayer.hlsl"),
            Does.Contain("return layer.rgb * SkyV7StarTransmission(layer.a);"));
        Assert.That(Read(sky + "SkyV7StarOcclusion.hlsl"),
            Does.Contain("return 1.0 - saturate(density);"));
    }

    [Category("LeftOut")]
    [TestCase("Gas.shader")]
    [TestCase("SoftGlow.shader")]
    [TestCase("Composite.shader")]
    public void RiverDensityPass_PreservesStarRadianceInRgb(string shader)
    {
        var source = Read("src/clients/unity/Assets/_Project/Shaders/Fields/RiverD/" + shader);
        // Only text from the StarDensity pass onward is checked, so the same directives in earlier
        // passes do not count.
        var maskPass = source.IndexOf("Name \"StarDensity\"", System.StringComparison.Ordinal);
        Assert.That(maskPass, Is.GreaterThan(0));
        Assert.That(source[maskPass..], Does.Contain("ColorMask A").And
            .Contain("Blend One OneMinusSrcAlpha"));
    }

    [Category("LeftOut")]
    [Test]
    public void NativeAndWebGl_UseSkyAttenuationForForegroundStars()
    {
        var native = Read("src/clients/unity/Assets/_Project/Resources/SkyV7ScreenStars.shader");
        var webGl = Read("tools/skygen-v7/gpu/engine.js");
        // Both renderers must sample attenuation and must not contain the old foreground branch
        // text.
        Assert.That(native, Does.Contain("attenuation=_SkyV7AttenuationCube.SampleLevel")
            .And.Not.Contain("input.foreground>.5?"));
        Assert.That(webGl, Does.Contain("vAtt=texelFetch(uAtt,")
            .And.Not.Contain("aFore>0.5?"));
    }
}
