using System;

namespace ALRALOR.Network
{
    /// <summary>
    /// Holds the first connect until the world has been drawn: at least MinFrames frames since
    /// Arm, the last SettledFrames of them each no longer than SettledFrameMs, or MaxWaitMs
    /// elapsed whatever the frames. The frame Arm is called in is not counted.
    /// </summary>
    public sealed class InitialConnectDeferral
    {
        private readonly int minFrames;
        private readonly int settledFrames;
        private readonly double settledFrameMs;
        private readonly double maxWaitMs;
        private int settledRun;
        private bool skipFirstTick;

        public InitialConnectDeferral(int minFrames, int settledFrames, double settledFrameMs, double maxWaitMs)
        {
            this.minFrames = Math.Max(0, minFrames);
            this.settledFrames = Math.Max(0, settledFrames);
            this.settledFrameMs = Math.Max(0d, settledFrameMs);
            this.maxWaitMs = Math.Max(0d, maxWaitMs);
        }

        public static InitialConnectDeferral FromConfig(NetworkConfig config)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));
            return new InitialConnectDeferral(config.InitialConnectMinFrames, config.InitialConnectSettledFrames,
                config.InitialConnectSettledFrameMs, config.InitialConnectMaxWaitMs);
        }

        public bool IsArmed { get; private set; }
        public bool IsWithdrawn { get; private set; }
        public int FramesSinceArm { get; private set; }
        public double ElapsedMs { get; private set; }

        /// <summary>Starts waiting; a withdrawn deferral stays unarmed.</summary>
        public void Arm()
        {
            if (IsWithdrawn) return;
            IsArmed = true;
            FramesSinceArm = 0;
            ElapsedMs = 0d;
            settledRun = 0;
            skipFirstTick = true;
        }

        /// <summary>One frame of frameSeconds; true when the connect is due.</summary>
        public bool Tick(float frameSeconds)
        {
            if (!IsArmed) return false;
            // The frame that armed the deferral may carry the load hitch before it; it is skipped.
            if (skipFirstTick)
            {
                skipFirstTick = false;
                return false;
            }
            double frameMs = float.IsNaN(frameSeconds) || frameSeconds < 0f ? 0d : frameSeconds * 1000d;
            FramesSinceArm++;
            ElapsedMs += frameMs;
            settledRun = frameMs <= settledFrameMs ? settledRun + 1 : 0;
            if (ElapsedMs >= maxWaitMs) return true;
            return FramesSinceArm >= minFrames && settledRun >= settledFrames;
        }

        public void Disarm()
        {
            IsArmed = false;
        }

        /// <summary>The launch was withdrawn: the deferral never fires again.</summary>
        public void Withdraw()
        {
            IsWithdrawn = true;
            IsArmed = false;
        }
    }
}
