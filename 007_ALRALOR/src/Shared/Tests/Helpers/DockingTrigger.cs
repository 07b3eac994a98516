/*
 * Test helper that sets a player entity's location state, station id and server time, replacing
 * its location context when it has one and adding one otherwise; station id and time default to 0.
 */
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Tests.Helpers
{
    public static class DockingTrigger
    {
        public static void SetState(GameEntity playerEntity, LocationState newState, int stationIdOrZero = 0, double serverNowMs = 0)
        {
            if (playerEntity.hasLocationContext)
            {
                playerEntity.ReplaceLocationContext(newState, stationIdOrZero, serverNowMs, null);
                return;
            }

            playerEntity.AddLocationContext(newState, stationIdOrZero, serverNowMs);
        }
    }
}
