/*
 * Covers starting the sky runtime. SkyV7WebGlProfilePolicy decides whether to configure a fixed
 * profile and builds it. SkyRuntimeActivation combines a recipe store with a FakeSkyBuildBackend
 * and yields a driver only after Configure accepts a valid profile on a supported backend. Cells
 * are allocated on the driver's first Synchronize, not on Configure. Stop leaves that driver with
 * no prepared resources, and a later GetDriver returns a new one. Repeating Configure with the
 * same settings keeps the driver and its cells, while a different size is refused.
 */
namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

using System;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Runtime;

[TestFixture]
public sealed class SkyRuntimeActivationTests
{
    /// <summary>
    /// Columns are webGl, development, supported, enteringGame, hasProfile, expected. Only rows
    /// with webGl, supported and enteringGame true and hasProfile false give true; development does
    /// not change the outcome in these rows.
    /// </summary>
    [TestCase(true, true, true, true, false, true, TestName = "WebGlProfile_DevelopmentRequestedEnteringWithoutProfile_Configures")]
    [TestCase(true, true, false, true, false, false, TestName = "WebGlProfile_WithoutRequest_DoesNotConfigure")]
    [TestCase(true, false, true, true, false, true, TestName = "ReleaseConfiguresFixedProfile")]
    [TestCase(false, true, true, true, false, false, TestName = "WebGlProfile_NativePlatform_DoesNotConfigure")]
    [TestCase(true, true, true, true, true, false, TestName = "WebGlProfile_ExistingProfile_DoesNotOverwrite")]
    [TestCase(true, true, true, false, false, false, TestName = "WebGlProfile_BeforeEnteringGame_DoesNotConfigure")]
    public void WebGlFixedProfilePolicy_RequiresEveryAdmissionCondition(bool webGl, bool development, bool supported,
        bool enteringGame, bool hasProfile, bool expected) =>
        Assert.That(SkyV7WebGlProfilePolicy.ShouldConfigure(webGl, development, supported, enteringGame, hasProfile), Is.EqualTo(expected));
    [Test]
    public void WebGlFixedProfile_UsesNativeR29StoreFields()
    {
        var profile = SkyV7WebGlProfilePolicy.CreateR29FixedProfile();

        Assert.That(profile.Size, Is.EqualTo(1024));
        Assert.That(profile.Format, Is.EqualTo(SkyCellFormat.Rgba16F));
        Assert.That(profile.Tile, Is.EqualTo(128));
        Assert.That(profile.FrameBudgetMs, Is.EqualTo(4.0));
    }

    [Category("LeftOut")]
    [Test]
    public void MissingProfile_LateConfigureUsesAlreadyReceivedInputs_StopCanEnableAgain()
    {
        var store = new SkyV7RecipeStore();
        var backend = new FakeSkyBuildBackend();
        // The store gets sector 1's inputs and its own description before the activation exists;
        // the late Configure must work from these without them being sent again.
        store.AcceptInputs("s", 1, [SkyV7InputSourceTests.Wire(1, "perekrestok")]);
        store.AcceptOwnDescription("s", 1, SkyV7InputSourceTests.Wire(1, "perekrestok").Binding, "");

        using var activation = new SkyRuntimeActivation(store, backend, () => 0, null);

        // Before any profile is configured there is no driver and no cell has been allocated.
        Assert.That(activation.Driver, Is.Null);
        Assert.That(backend.CellAllocations, Is.Zero);
        Assert.That(activation.Configure(new SkyStoreSettings { Size = 1024 }), Is.True);

        var first = activation.GetDriver()!;
        Assert.That(first, Is.Not.Null);
        // This Synchronize, for sector 1 with no neighbours, causes the first and only cell
        // allocation.
        first.Synchronize(new SectorTopology(1, []), -1, SkyCellHold.None, -1, false);
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
        activation.Stop();

        // Stop empties the old driver's prepared resources without disabling the activation: the
        // next GetDriver builds a different driver.
        Assert.That(first.Prepared.TotalResources().Count, Is.Zero);
        Assert.That(activation.GetDriver(), Is.Not.SameAs(first));
    }

    [Category("LeftOut")]
    [Test]
    public void SameProfileConfigure_RetainsClientDriverAndCells()
    {
        var store = new SkyV7RecipeStore();
        var backend = new FakeSkyBuildBackend();
        store.AcceptInputs("s", 1, [SkyV7InputSourceTests.Wire(1, "perekrestok")]);
        store.AcceptOwnDescription("s", 1, SkyV7InputSourceTests.Wire(1, "perekrestok").Binding, "");
        using var activation = new SkyRuntimeActivation(store, backend, () => 0, null);
        activation.Configure(new SkyStoreSettings { Size = 1024 });
        var first = activation.GetDriver()!;
        first.Synchronize(new SectorTopology(1, []), -1, SkyCellHold.None, -1, false);

        activation.Configure(new SkyStoreSettings { Size = 1024 }); // 29.12 — WebGL R29 may request the same fixed profile on every game entry

        // A repeat of identical settings keeps the same driver instance.
        Assert.That(activation.GetDriver(), Is.SameAs(first));
        Assert.That(activation.Configure(new SkyStoreSettings { Size = 2048 }), Is.False); // a profile change requires an explicit stop/restart
        Assert.That(activation.GetDriver(), Is.SameAs(first));
        // Neither the repeated nor the refused Configure allocated again, and the existing cells
        // are still held.
        Assert.That(backend.CellAllocations, Is.EqualTo(1));
        Assert.That(first.Prepared.TotalResources().Count, Is.GreaterThan(0));
    }

    /// <summary>
    /// Size 0 and 2049 are refused, while 1024 is accepted elsewhere; with size 1024, a budget of 0
    /// or NaN is refused as well.
    /// </summary>
    [TestCase(0, 4.0)]
    [TestCase(2049, 4.0)]
    [TestCase(1024, 0)]
    [TestCase(1024, double.NaN)]
    public void InvalidProfile_CannotAllocate(int size, double budget)
    {
        var backend = new FakeSkyBuildBackend();
        using var activation = new SkyRuntimeActivation(new SkyV7RecipeStore(), backend, () => 0, null);
        Assert.That(activation.Configure(new SkyStoreSettings { Size = size, FrameBudgetMs = budget }), Is.False);
        Assert.That(activation.GetDriver(), Is.Null);
        Assert.That(backend.CellAllocations, Is.Zero);
    }

    [Test]
    public void DisabledOrUnsupported_CannotStartEvenWithValidProfile()
    {
        var backend = new FakeSkyBuildBackend { Supported = false };
        using var activation = new SkyRuntimeActivation(new SkyV7RecipeStore(), backend, () => 0, null);
        // Configure accepts the valid profile even on an unsupported backend, yet no driver is
        // produced and nothing is allocated, so accepting settings and starting are separate
        // steps.
        Assert.That(activation.Configure(new SkyStoreSettings { Size = 1024 }), Is.True);
        Assert.That(activation.GetDriver(), Is.Null);
        Assert.That(backend.CellAllocations, Is.Zero);
    }
}
