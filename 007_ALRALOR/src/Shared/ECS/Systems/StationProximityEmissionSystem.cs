using System;
using System.Threading.Tasks;
using Google.Protobuf;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Drains pending proximity events into ServerMessageProto.station_proximity_event
    /// and sends them to the player via the dispatch delegate.
    /// </summary>
    public sealed class StationProximityEmissionSystem
    {
        private readonly Func<uint, byte[], Task> _dispatch;

        public StationProximityEmissionSystem(Func<uint, byte[], Task> dispatch)
        {
            _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
        }

        /// <summary>
        /// Drains pending events for a single player. Returns the number
        /// of events emitted this call. Idempotent on empty queues.
        /// </summary>
        public async Task<int> DrainForPlayer(GameEntity player, double serverNowMs)
        {
            if (player == null) return 0;
            if (!player.hasPlayerOwned) return 0;
            if (!player.hasStationProximity) return 0;

            var pending = player.stationProximity.PendingEvents;
            // Returning here leaves the queue untouched, so calling again with nothing pending
            // does no work.
            if (pending.Count == 0) return 0;

            uint clientId = (uint)player.playerOwned.PlayerId;
            foreach (var evt in pending)
            {
                // Zero means "not yet stamped". The time of the first drain is written into the
                // event itself.
                if (evt.ServerTimeMs == 0)
                    evt.ServerTimeMs = serverNowMs;

                var bytes = WrapAndSerialize(evt);
                // Events are sent one at a time in queue order, each awaited. If a dispatch
                // throws, the queue is not cleared, and the events already sent go out again on
                // the next drain.
                await _dispatch(clientId, bytes);
            }
            // The count is taken before Clear, so the return value is the number of events
            // dispatched.
            int count = pending.Count;
            player.stationProximity.PendingEvents.Clear();
            return count;
        }

        public static byte[] WrapAndSerialize(StationProximityEvent e)
        {
            var proto = StationProximityEventMapper.ToProto(e);
            var server = new ServerMessageProto { StationProximityEvent = proto };
            return server.ToByteArray();
        }
    }
}
