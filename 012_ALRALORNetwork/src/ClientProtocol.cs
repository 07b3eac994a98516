/*
 * Holds the protocol version and the two version-mismatch reason strings, plus the timer that
 * bounds each wait phase of a connection attempt. The phase timer is driven from outside:
 * BeginSocketOpen when the socket starts opening, TryBeginAwaitingAccept once the request is sent,
 * Tick every frame, and Stop on success or abandon. Tick returns which timeout expired.
 */
using System;
using ALRALOR.Shared.Config;
using UnityEngine;

namespace ALRALOR.Network
{
    /// <summary>Shared c24/c42 version identity; messages never carry local side objects.</summary>
    public static class ClientProtocol
    {
        public const uint Version = 31;
        public const int MaxReliableMessageBytes = 65536;
        public const string ReasonProtocolTooOld = "protocol_too_old";
        public const string ReasonProtocolTooNew = "protocol_too_new";
        /// <summary>
        /// Exact, case-sensitive comparison; null or any other reason returns false.
        /// </summary>
        public static bool IsVersionMismatchReason(string reason) { return reason == ReasonProtocolTooOld || reason == ReasonProtocolTooNew; }
    }

    /// <summary>Абсолютные фазы ожидания: открытие сокета (заявка ещё не
    /// ушла) и приём (заявка ушла). Таймер жив только в одной фазе.</summary>
    internal sealed class ConnectAttemptPhases
    {
        private readonly double socketOpenTimeoutMs;
        private readonly double handshakeTimeoutMs;
        private readonly double frameCapMs;
        private readonly double wallCeilingMs;
        private double wallMs;

        public ConnectAttemptPhases(int socketOpenTimeoutMs, int handshakeTimeoutMs,
            int frameCapMs, int wallCeilingMs)
        {
            // All four limits must be positive, or the constructor throws
            // ArgumentOutOfRangeException.
            this.socketOpenTimeoutMs = RequirePositive(socketOpenTimeoutMs, "socketOpenTimeoutMs");
            this.handshakeTimeoutMs = RequirePositive(handshakeTimeoutMs, "handshakeTimeoutMs");
            this.frameCapMs = RequirePositive(frameCapMs, "frameCapMs");
            this.wallCeilingMs = RequirePositive(wallCeilingMs, "wallCeilingMs");
        }

        public static ConnectAttemptPhases FromConfig(NetworkConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            return new ConnectAttemptPhases(config.SocketOpenTimeoutMs, config.HandshakeTimeoutMs,
                config.ConnectTimerFrameCapMs, config.ConnectTimerWallCeilingMs);
        }

        public ConnectWaitPhase Phase { get; private set; }
        public double ChargedMs { get; private set; }
        public bool WallCeilingCrossed { get; private set; }

        public void BeginSocketOpen() { Enter(ConnectWaitPhase.SocketOpen); }

        /// <summary>
        /// Moves to the accept phase only from SocketOpen, while the machine is still connecting
        /// and the request was sent in the current generation; otherwise the phase is left as it
        /// is.
        /// </summary>
        public bool TryBeginAwaitingAccept(uint sentGeneration, uint currentGeneration, bool machineConnecting)
        {
            if (!machineConnecting || Phase != ConnectWaitPhase.SocketOpen
                || sentGeneration != currentGeneration)
                return false;
            Enter(ConnectWaitPhase.AwaitingAccept);
            return true;
        }

        public void Stop() { Enter(ConnectWaitPhase.Idle); }

        /// <summary>
        /// A frame adds at most frameCapMs to the phase budget but its full length to wall time,
        /// and a negative frame time counts as zero. With cap 250 and threshold 5000, a 2 s frame
        /// charges only 250, so 20 such frames would be needed. Wall time reaches a 15000 ceiling
        /// after 8 of them, and the phase expires on the next tick.
        /// </summary>
        public ConnectWaitExpiry Tick(float frameSeconds)
        {
            if (Phase == ConnectWaitPhase.Idle)
                return ConnectWaitExpiry.None;
            if (WallCeilingCrossed)
                return Expire();
            double delta = frameSeconds > 0f ? frameSeconds * 1000d : 0d;
            ChargedMs += Math.Min(delta, frameCapMs);
            wallMs += delta;
            double threshold = Phase == ConnectWaitPhase.SocketOpen
                ? socketOpenTimeoutMs : handshakeTimeoutMs;
            // The budget is checked before the wall ceiling, so a frame that crosses both expires
            // by budget.
            if (ChargedMs >= threshold)
                return Expire();
            if (wallMs >= wallCeilingMs)
                WallCeilingCrossed = true;
            return ConnectWaitExpiry.None;
        }

        private ConnectWaitExpiry Expire()
        {
            // The result names the phase that was active; the timer then returns to Idle.
            var result = Phase == ConnectWaitPhase.SocketOpen
                ? ConnectWaitExpiry.SocketOpenTimeout : ConnectWaitExpiry.HandshakeTimeout;
            Stop();
            return result;
        }

        private void Enter(ConnectWaitPhase phase)
        {
            Phase = phase;
            // Entering any phase, Idle included, restarts both counters and clears the ceiling
            // flag.
            ChargedMs = 0d;
            wallMs = 0d;
            WallCeilingCrossed = false;
        }

        private static double RequirePositive(int valueMs, string name)
        {
            if (valueMs <= 0)
                throw new ArgumentOutOfRangeException(name, valueMs, "срок фазы обязан быть положительным");
            return valueMs;
        }
    }
}
