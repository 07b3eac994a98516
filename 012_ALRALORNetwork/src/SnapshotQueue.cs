using System;
using System.Collections.Generic;

namespace ALRALOR.Network
{
    // Per-envelope record. SocketGeneration stamps the envelope with the WS
    // transport generation at enqueue time; RawSnapshotApplier drops envelopes
    // whose generation does not match the live transport.
    public readonly struct SnapshotEnvelope
    {
        public readonly ALRALOR.Shared.Proto.WorldSnapshotProto Snapshot;
        /// <summary>
        /// Kept as a plain field; the queue's ordering uses only the snapshot tick, never this
        /// time.
        /// </summary>
        public readonly long ReceivedAtUnixMs;
        public readonly uint SocketGeneration;
        public SnapshotEnvelope(ALRALOR.Shared.Proto.WorldSnapshotProto snap, long recvUnixMs, uint gen)
        {
            Snapshot = snap;
            ReceivedAtUnixMs = recvUnixMs;
            SocketGeneration = gen;
        }
    }

    // Bounded snapshot queue with drop-oldest overflow; duplicate and
    // out-of-order ticks are rejected.
    public sealed class SnapshotQueue
    {
        public event System.Action<SnapshotEnvelope> SnapshotEnqueued;
        public event System.Action<ulong> DuplicateDropped;
        public event System.Action<ulong> StaleDropped;
        public event System.Action OverflowOldestDropped;

        private readonly int capacity;
        private readonly Queue<SnapshotEnvelope> buffer;

        private ulong latestTick;
        private bool hasReceivedAny;

        public int Count { get { return buffer.Count; } }
        public ulong LatestTick { get { return latestTick; } }

        // Tick of the oldest envelope still in the queue; 0 when empty.
        public ulong OldestTick
        {
            get
            {
                // Reads the front of the FIFO, which after overflow drops is the oldest surviving
                // tick, not the first ever received.
                return hasReceivedAny && buffer.Count > 0 ? buffer.Peek().Snapshot.Tick : 0UL;
            }
        }

        public SnapshotQueue(int capacity)
        {
            if (capacity < 1) {
                throw new System.ArgumentOutOfRangeException(nameof(capacity), "capacity must be >= 1");
            }
            this.capacity = capacity;
            this.buffer = new Queue<SnapshotEnvelope>(capacity);
        }

        // Returns true if enqueued; false if dropped as out-of-range, duplicate or out-of-order.
        public bool Enqueue(SnapshotEnvelope env)
        {
            // Reject ticks beyond the supported range without signalling.
            ulong tick = env.Snapshot.Tick;
            // Ticks above this bound are refused silently and do not move latestTick, so they
            // never raise events or block later ticks.
            if (tick > 281474976710654UL) {
                return false;
            }
            if (hasReceivedAny)
            {
                // Ordering compares with the last enqueued tick even if it has since been
                // dequeued, so draining the buffer does not reopen older ticks.
                if (tick == latestTick)
                {
                    DuplicateDropped?.Invoke(tick);
                    return false;
                }
                if (tick < latestTick)
                {
                    StaleDropped?.Invoke(tick);
                    return false;
                }
            }
            // Overflow policy: drop oldest so the consumer sees the freshest data;
            // signal each drop.
            while (buffer.Count >= capacity)
            {
                buffer.Dequeue();
                OverflowOldestDropped?.Invoke();
            }
            buffer.Enqueue(env);
            // Set only after acceptance, so rejected envelopes never advance the ordering window.
            latestTick = tick;
            hasReceivedAny = true;

            // Raised after the buffer and ordering state are updated, so handlers see the new
            // envelope already queued.
            SnapshotEnqueued?.Invoke(env);
            return true;
        }

        public bool TryPeek(out SnapshotEnvelope env)
        {
            if (buffer.Count == 0) {
                env = default;
                return false;
            }
            env = buffer.Peek();
            return true;
        }

        public bool TryDequeue(out SnapshotEnvelope env)
        {
            if (buffer.Count == 0) {
                env = default;
                return false;
            }
            env = buffer.Dequeue();
            return true;
        }

        public void Clear()
        {
            // Empties the buffer but keeps latestTick, so ticks at or below the last accepted one
            // are still rejected; use ResetForFreshConnection to restart ordering.
            buffer.Clear();
        }

        // Reset ordering state on a socket reconnect so fresh envelopes are not
        // dropped as duplicate or stale; buffered envelopes from the previous
        // connection are discarded too.
        public void ResetForFreshConnection()
        {
            buffer.Clear();
            latestTick = 0;
            hasReceivedAny = false;
        }
    }
}
