/*
 * Gives every caller the same time sample for the whole of one frame. Each read of Current asks
 * the frame-number delegate for the current frame. The sample delegate is called only when no
 * sample exists yet or the frame has changed. Reads within one frame therefore return identical
 * NowMs and DeltaTime values.
 */
using System;
using UnityEngine;

namespace ALRALOR.Physics
{
    /// <summary>
    /// Renderer frame time snapshot. Keeps identical bits within one Unity frame;
    /// a new sample is taken only when the frame number changes.
    /// </summary>
    internal readonly struct RenderFrameTime
    {
        internal readonly double NowMs;
        internal readonly float DeltaTime;
        internal RenderFrameTime(double nowMs, float deltaTime)
        {
            NowMs = nowMs;
            DeltaTime = deltaTime;
        }
    }

    internal sealed class RenderFrameClock
    {
        private readonly Func<int> frameNumber;
        private readonly Func<RenderFrameTime> sample;
        private bool hasSample;
        private int sampledFrame;
        private RenderFrameTime current;

        internal RenderFrameClock(Func<int> frameNumber, Func<RenderFrameTime> sample)
        {
            this.frameNumber = frameNumber;
            this.sample = sample;
        }

        internal RenderFrameTime Current
        {
            get
            {
                int now = frameNumber();
                // hasSample is needed because sampledFrame starts at 0, so without it a first read
                // on frame 0 would return the default, empty snapshot.
                if (!hasSample || sampledFrame != now)
                {
                    current = sample();
                    sampledFrame = now;
                    hasSample = true;
                }
                return current;
            }
        }

        /// <summary>
        /// NowMs is unscaled time converted to milliseconds, while DeltaTime stays in seconds. Both
        /// ignore Time.timeScale.
        /// </summary>
        internal static readonly RenderFrameClock UnityClock = new RenderFrameClock(
            () => Time.frameCount,
            () => new RenderFrameTime(Time.unscaledTimeAsDouble * 1000.0, Time.unscaledDeltaTime));
    }
}
