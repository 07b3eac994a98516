/*
 * Chooses how far behind server time to render, based on how irregularly snapshots arrive. Each
 * received snapshot updates a peak-hold envelope of arrival gaps. The buffer is that envelope
 * times PeakHoldMultiplier plus SafetyMs, clamped to the configured range. GetRenderTimeMs
 * subtracts the buffer from server time, and Reset returns to the starting state.
 */
using UnityEngine;

namespace ALRALOR.Network
{
    public struct AdaptiveRenderBufferConfig
    {
        public float MinMs;
        public float MaxMs;
        public float SafetyMs;
        public float PeakHoldMultiplier;
        public float Decay;

        public static AdaptiveRenderBufferConfig Default => new AdaptiveRenderBufferConfig
        {
            MinMs = AdaptiveRenderBuffer.DefaultMinMs,
            MaxMs = AdaptiveRenderBuffer.DefaultMaxMs,
            SafetyMs = AdaptiveRenderBuffer.DefaultSafetyMs,
            PeakHoldMultiplier = AdaptiveRenderBuffer.DefaultPeakHoldMultiplier,
            Decay = AdaptiveRenderBuffer.DefaultDecay
        };
    }

    public sealed class AdaptiveRenderBuffer
    {
        public const float DefaultMinMs = 100f;
        public const float DefaultMaxMs = 400f;
        public const float DefaultSafetyMs = 30f;
        public const float DefaultPeakHoldMultiplier = 1.2f;
        public const float DefaultDecay = 0.995f;
        public const float HardClampMs = 600f; // code-level safety against bad config

        private readonly AdaptiveRenderBufferConfig config;
        /// <summary>
        /// Largest recent gap between snapshots in ms, reduced by Decay at each snapshot.
        /// </summary>
        private float interArrivalEnvelopeMs;
        private long lastReceiveTimeMs;
        private bool hasFirstSample;
        private float currentBufferMs;
        private bool hardClampWarned;

        public AdaptiveRenderBuffer(AdaptiveRenderBufferConfig? config = null)
        {
            this.config = config ?? AdaptiveRenderBufferConfig.Default;
            currentBufferMs = this.config.MinMs;
            interArrivalEnvelopeMs = 0f;
            lastReceiveTimeMs = 0L;
            hasFirstSample = false;
            hardClampWarned = false;
        }

        public float CurrentBufferMs => currentBufferMs;

        public void OnSnapshotReceived(long receivedAtMs)
        {
            if (hasFirstSample)
            {
                long arrivalDeltaMs = receivedAtMs - lastReceiveTimeMs;
                // Gaps of zero or less, or of 5000 ms and more, leave the envelope unchanged,
                // though the receive time still advances.
                if (arrivalDeltaMs > 0L && arrivalDeltaMs < 5000L)
                {
                    float decayed = interArrivalEnvelopeMs * config.Decay;
                    // Example with defaults: envelope 100 and a 50 ms gap give max(99.5, 50) =
                    // 99.5; a 180 ms gap replaces it with 180.
                    interArrivalEnvelopeMs = Mathf.Max(decayed, (float)arrivalDeltaMs);
                }
            }
            lastReceiveTimeMs = receivedAtMs;
            hasFirstSample = true;

            // Example: envelope 100 gives 100*1.2 + 30 = 150, inside 100..400; with no gap yet the
            // envelope is 0, so 30 is clamped up to MinMs.
            float pump = interArrivalEnvelopeMs * config.PeakHoldMultiplier + config.SafetyMs;
            float clamped = Mathf.Clamp(pump, config.MinMs, config.MaxMs);
            // Reachable only when the config's MaxMs exceeds 600; the warning is logged once until
            // Reset.
            if (clamped > HardClampMs)
            {
                clamped = HardClampMs;
                if (!hardClampWarned)
                {
                    hardClampWarned = true;
                    Debug.LogWarning($"[AdaptiveRenderBuffer] cap hit at {HardClampMs}ms — extreme jitter");
                }
            }
            currentBufferMs = clamped;
        }

        public double GetRenderTimeMs(double serverTimeNowMs)
        {
            // Example: server time 10000 with a 150 ms buffer renders at 9850.
            return serverTimeNowMs - currentBufferMs;
        }

        public void Reset()
        {
            interArrivalEnvelopeMs = 0f;
            lastReceiveTimeMs = 0L;
            hasFirstSample = false;
            currentBufferMs = config.MinMs;
            hardClampWarned = false;
        }
    }

}
