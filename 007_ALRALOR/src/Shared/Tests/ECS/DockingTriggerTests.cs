/*
 * Tests that DockingTrigger.SetState writes state, station id and entry time into an entity's
 * location context, both when the entity already has that component and when it doesn't. Setup
 * gives each test a fresh GameContext, and TearDown destroys all its entities so nothing carries
 * over between tests.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

[TestFixture]
public class DockingTriggerTests
{
    /// <summary>
    /// Assigned in Setup before every test, so the null-forgiving initializer is never read.
    /// </summary>
    private GameContext _context = null!;

    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
    }

    [TearDown]
    public void TearDown()
    {
        _context.DestroyAllEntities();
    }

    /// <summary>Тест 2.C: LocationContext = Docked, StationIdOrZero=1, EnteredStateAtMs=1000.</summary>
    [Test]
    public void DockingTrigger_SetState_UpdatesLocationContext()
    {
        var entity = _context.CreateEntity();
        // Starts InFlight with station 0 and time 0, so all three asserted values must be changed
        // by SetState.
        entity.AddLocationContext(LocationState.InFlight, 0, 0);

        DockingTrigger.SetState(entity, LocationState.Docked, 1, 1000);

        Assert.That(entity.locationContext.State, Is.EqualTo(LocationState.Docked));
        Assert.That(entity.locationContext.StationIdOrZero, Is.EqualTo(1));
        // The integer 1000 passed to SetState is compared here as the double 1000.0.
        Assert.That(entity.locationContext.EnteredStateAtMs, Is.EqualTo(1000.0));
    }

    /// <summary>SetState на сущность без LocationContext — компонент добавляется.</summary>
    [Test]
    public void DockingTrigger_SetState_OnEntityWithoutContext_AddsComponent()
    {
        var entity = _context.CreateEntity();
        // Confirms the component is absent first, so the test proves SetState adds it rather than
        // updating one.
        Assert.That(entity.hasLocationContext, Is.False, "pre-condition");

        DockingTrigger.SetState(entity, LocationState.Docked, 2, 500);

        Assert.That(entity.hasLocationContext, Is.True);
        Assert.That(entity.locationContext.State, Is.EqualTo(LocationState.Docked));
        Assert.That(entity.locationContext.StationIdOrZero, Is.EqualTo(2));
    }
}
