/*
 * Checks the station proximity data: a fresh per-station state has all four flags false, a map
 * from station id to state can be attached to a game entity and read back through it, and removing
 * the component leaves the entity without it. Each test builds its own GameContext, so no state is
 * shared between tests.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using System.Collections.Generic;

namespace ALRALOR.Shared.Tests.ECS
{
    [TestFixture]
    public class StationProximityComponentTests
    {
        [Test]
        public void StationProximityState_Defaults_AllFalse()
        {
            var state = new StationProximityState();
            Assert.That(state.InsideWelcomeZone, Is.False);
            Assert.That(state.InsideCommunicationZone, Is.False);
            Assert.That(state.InsideDockZone, Is.False);
            Assert.That(state.LastDockReadySignal, Is.False);
        }

        [Test]
        public void StationProximityComponent_Shape_HasByStationIdAndNestedState()
        {
            var context = new GameContext();
            var entity = context.CreateEntity();

            // Only station 1 sets flags (welcome and communication), so its dock flag and every
            // flag on stations 2 and 3 keep their defaults.
            var byStationId = new Dictionary<int, StationProximityState>
            {
                [1] = new StationProximityState { InsideWelcomeZone = true, InsideCommunicationZone = true },
                [2] = new StationProximityState(),
                [3] = new StationProximityState()
            };

            entity.AddStationProximity(byStationId);

            Assert.That(entity.hasStationProximity, Is.True);
            // A count of 3 shows that entries holding only default values are kept too.
            Assert.That(entity.stationProximity.ByStationId.Count, Is.EqualTo(3));
            Assert.That(entity.stationProximity.ByStationId[1].InsideWelcomeZone, Is.True);
            Assert.That(entity.stationProximity.ByStationId[1].InsideCommunicationZone, Is.True);
            Assert.That(entity.stationProximity.ByStationId[1].InsideDockZone, Is.False);
            Assert.That(entity.stationProximity.ByStationId[2].InsideWelcomeZone, Is.False);
        }

        [Test]
        public void StationProximityComponent_Remove_ClearsComponent()
        {
            var context = new GameContext();
            var entity = context.CreateEntity();

            // An empty map is enough to attach the component before removing it.
            entity.AddStationProximity(new Dictionary<int, StationProximityState>());
            entity.RemoveStationProximity();

            Assert.That(entity.hasStationProximity, Is.False);
        }
    }
}
