using System;
using System.Collections.Generic;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// The local player's per-gate readiness from PlayerSessionSnapshot. The server sends only the
    /// gates that are not Cold, so each ingest replaces the whole set and a missing gate is Cold.
    /// </summary>
    public sealed class GateReadinessStore
    {
        private readonly Action<string> warn;
        private readonly Dictionary<int, GateReadinessState> states = new Dictionary<int, GateReadinessState>();

        public GateReadinessStore(Action<string> warn)
        {
            this.warn = warn;
        }

        public void Ingest(IEnumerable<(int JumpPointId, uint State)> entries)
        {
            states.Clear();
            if (entries == null) return;
            foreach (var (jumpPointId, state) in entries)
            {
                if (state > (uint)GateReadinessState.Ready)
                {
                    warn?.Invoke($"[GateReadinessStore] jump point {jumpPointId}: unknown readiness state {state}, kept Cold");
                    continue;
                }
                states[jumpPointId] = (GateReadinessState)state;
            }
        }

        public GateReadinessState Get(int jumpPointId)
            => states.TryGetValue(jumpPointId, out var state) ? state : GateReadinessState.Cold;

        public void Clear() => states.Clear();
    }
}
