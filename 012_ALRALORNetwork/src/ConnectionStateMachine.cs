using System;

namespace ALRALOR.Network
{
    /// <summary>
    /// Connection lifecycle driven by NetworkBootstrap: Idle → Connecting → Connected ⇄ Degraded,
    /// socket loss → Reconnecting → (retry) Connecting, budget spent → Failed. Fatal is terminal
    /// (protocol mismatch) and ignores every later event but Reset.
    /// </summary>
    public sealed class ConnectionStateMachine
    {
        private readonly Action<string> log;

        public ConnectionStateMachine(Action<string> log = null)
        {
            this.log = log;
        }

        public ConnectionState State { get; private set; } = ConnectionState.Idle;
        public int RetryCount { get; private set; }

        /// <summary>(previous, next); raised only when the state really changes.</summary>
        public event Action<ConnectionState, ConnectionState> StateChanged;

        /// <summary>A first connect (or one after Failed) starts; other states ignore it.</summary>
        public void Begin()
        {
            if (State == ConnectionState.Idle || State == ConnectionState.Failed)
            {
                RetryCount = 0;
                Transition(ConnectionState.Connecting);
            }
        }

        public void OnHandshakeAccepted()
        {
            if (State != ConnectionState.Connecting) return;
            RetryCount = 0;
            Transition(ConnectionState.Connected);
        }

        public void OnHandshakeTimeout() => LoseConnection("handshake timeout");

        public void OnSocketError(string reason) => LoseConnection("socket error: " + reason);

        public void OnSocketClose() => LoseConnection("socket closed");

        public void OnRetryAttempt()
        {
            if (State != ConnectionState.Reconnecting) return;
            RetryCount++;
            Transition(ConnectionState.Connecting);
        }

        public void OnRetryBudgetExhausted()
        {
            if (State == ConnectionState.Fatal) return;
            Transition(ConnectionState.Failed);
        }

        public void OnFatal() => Transition(ConnectionState.Fatal);

        /// <summary>Back to Idle with a fresh retry count (also leaves Fatal).</summary>
        public void Reset()
        {
            RetryCount = 0;
            Transition(ConnectionState.Idle);
        }

        /// <summary>
        /// Connected ⇄ Degraded from one health sample. Degraded when the snapshot gap or the jitter
        /// is over its threshold, or the RTT is over both baseline·factor and baseline+delta; a
        /// positive DegradedRttMs is the older absolute RTT threshold.
        /// </summary>
        public void OnHealthCheck(in NetworkHealthSample sample, in NetworkHealthThresholds thresholds)
        {
            if (State != ConnectionState.Connected && State != ConnectionState.Degraded) return;
            bool degraded = sample.SnapshotGapMs > thresholds.DegradedSnapshotGapMs
                            || sample.JitterMs > thresholds.DegradedJitterMs;
            if (sample.RttBaselineMs > 0
                && sample.RttMs > sample.RttBaselineMs * thresholds.RttRelFactor
                && sample.RttMs > sample.RttBaselineMs + thresholds.RttAbsDeltaMs)
                degraded = true;
            if (thresholds.DegradedRttMs > 0 && sample.RttMs > thresholds.DegradedRttMs)
                degraded = true;
            Transition(degraded ? ConnectionState.Degraded : ConnectionState.Connected);
        }

        private void LoseConnection(string why)
        {
            if (State != ConnectionState.Connecting && State != ConnectionState.Connected &&
                State != ConnectionState.Degraded)
                return;
            log?.Invoke("[ConnectionStateMachine] " + why + " in " + State);
            Transition(ConnectionState.Reconnecting);
        }

        private void Transition(ConnectionState next)
        {
            if (State == next) return;
            // Fatal is left only through Reset.
            if (State == ConnectionState.Fatal && next != ConnectionState.Idle) return;
            var previous = State;
            State = next;
            StateChanged?.Invoke(previous, next);
        }
    }
}
