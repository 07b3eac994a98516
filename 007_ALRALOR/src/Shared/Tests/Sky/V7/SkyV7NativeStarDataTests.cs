/*
 * Checks that native star data built for four named sectors still matches frozen reference values.
 * Each test runs the same chain: engine parameters are derived from the sector's input, parsed
 * into Unity-side parameters, and the parsed recipe is handed to the star data constructor, so a
 * change in any stage shows up as a mismatch here. The compared values are a SHA-256 of the bright
 * id list, faint and bright counts, the shader keyword, the first bright record and the first
 * color lookup entry.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Derivation;

namespace ALRALOR.Shared.Tests.Sky.V7;

public sealed class SkyV7NativeStarDataTests
{
    [Category("LeftOut")]
    [TestCase("perekrestok", "3bf721dd8ae5f9adc035225c2ef7dc294601a9328968735cfa648a23dae91f57")]
    [TestCase("bridgeport", "c4e28fb8cc9e3820db39c0f72bf499824a1039f1c4520a461de23f82980f5f13")]
    [TestCase("severny", "2048260dec9defd0844c96343d41c54cc69ab5e4febc2429f87de25ec86c0973")]
    [TestCase("tianya", "4c568626137404ef59036b930294b3e4a4c84e0260fc306da78af3c0f32e99f4")]
    public void FourSectors_KeepEveryFrozenStarId(string sector, string expected)
    {
        var parameters = SkyV7UnityParams.Parse(SkyV7EngineParams.Derive(SkyV7EngineParamsTests.InputOf(sector)));
        var stars = new SkyV7N1StarData(parameters.Recipe);
        // BinaryWriter writes each uint as four little-endian bytes, so the hash covers the ids in
        // list order; reordering, adding or dropping a single id changes it.
        using var idBytes = new MemoryStream();
        using var writer = new BinaryWriter(idBytes);
        foreach (uint id in stars.BrightIds)
            writer.Write(id);
        Assert.That(
            Convert.ToHexString(SHA256.HashData(idBytes.ToArray())).ToLowerInvariant(), Is.EqualTo(expected));

        // Bright holds eight floats per star, so the id list must have exactly one entry per
        // record; for perekrestok that is 11259 ids against 90072 floats.
        Assert.That(stars.BrightIds.Length * 8, Is.EqualTo(stars.Bright.Length));
    }

    [Category("LeftOut")]
    [TestCase("perekrestok", "DNA_FRONT", 3484008, 11259)]
    [TestCase("bridgeport", "DNA_SHOCKVEIL", 2961407, 6558)]
    [TestCase("severny", "DNA_WINGS", 4529210, 9952)]
    [TestCase("tianya", "DNA_SERPENT", 2090405, 4532)]
    public void FourSectors_PreserveFrozenBrowserStarCounts(string sector, string keyword, int faint, int bright)
    {
        var parameters = SkyV7UnityParams.Parse(SkyV7EngineParams.Derive(SkyV7EngineParamsTests.InputOf(sector)));
        Assert.That(parameters.ShaderKeyword, Is.EqualTo(keyword));
        var stars = new SkyV7N1StarData(parameters.Recipe);
        Assert.That(stars.FaintCount, Is.EqualTo(faint));
        Assert.That(stars.Bright.Length, Is.EqualTo(bright * 8));
        // float.IsFinite fails on NaN or either infinity, so one bad value anywhere in the buffer
        // fails the case.
        Assert.That(Array.TrueForAll(stars.Bright, float.IsFinite), Is.True);
        if (sector == "severny")
        {
            Assert.That(parameters.Options.wings.tilt, Is.EqualTo(-35));
            Assert.That(parameters.Options.wings.lobe, Is.EqualTo(.37f));
        }
    }

    [Category("LeftOut")]
    [Test]
    public void FirstSector_StarListMatchesFrozenBrowser()
    {
        var parameters = SkyV7UnityParams.Parse(SkyV7EngineParams.Derive(SkyV7EngineParamsTests.InputOf("perekrestok")));
        var data = new SkyV7N1StarData(parameters.Recipe);
        Assert.That((int)data.FaintCount, Is.EqualTo(3484008));
        Assert.That((int)data.Bright.Length, Is.EqualTo(11259 * 8));
        // These eight values are the whole first bright record; the 0.00002 tolerance absorbs
        // float rounding but still catches any real drift.
        float[] first =
        {
            -.20548058f, -.09729386f, -.97381294f, 10.314903f,
            10.580426f, 12.505729f, 3.8210595f, 0,
        };
        for (int i = 0; i < first.Length; i++)
            Assert.That((float)data.Bright[i], Is.EqualTo(first[i]).Within(.00002f));
        Assert.That((float)data.ColorLut[0], Is.EqualTo(1.829594374f).Within(.000001f));
    }
}
