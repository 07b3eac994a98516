using ALRALOR.Shared.Proto;

namespace ALRALOR.Network
{
    /// <summary>
    /// U2-2ck2: raw input для многопараметрической health-классификации. POCO — чистые
    /// данные без кеша/дебаунса (всё это делает телеметрия выше по потоку: огибающая
    /// jitter с peak-hold, базлайн RTT, свежий снапшот).
    /// </summary>
    public readonly struct NetworkHealthSample
    {
        /// <summary>
        /// All values are in milliseconds; a baseline of 0 means no RTT sample yet, matching
        /// NetworkTelemetry.RttBaselineMs.
        /// </summary>
        public readonly int RttMs;
        public readonly int SnapshotGapMs;
        public readonly int JitterMs;
        public readonly int RttBaselineMs;

        public NetworkHealthSample(
            int rttMs,
            int snapshotGapMs,
            int jitterMs,
            int rttBaselineMs)
        {
            RttMs = rttMs;
            SnapshotGapMs = snapshotGapMs;
            JitterMs = jitterMs;
            RttBaselineMs = rttBaselineMs;
        }
    }

    /// <summary>
    /// U2-2ck2: пороги классификации деградации.
    /// RTT задан как относительный фактор к базлайну с абсолютной добавкой — стабильный
    /// высокий ping не триггерит.
    /// </summary>
    public readonly struct NetworkHealthThresholds
    {
        /// <summary>
        /// NetworkConfig keeps this absolute threshold at 0 or above and the relative factor at 1
        /// or above.
        /// </summary>
        public readonly int DegradedRttMs;
        public readonly int DegradedSnapshotGapMs;
        public readonly int DegradedJitterMs;
        /// <summary>
        /// Example with factor 1.8 and delta 80: a baseline of 50 needs RTT above both 90 and 130,
        /// so the delta term wins on low baselines.
        /// </summary>
        public readonly float RttRelFactor;
        public readonly int RttAbsDeltaMs;

        public NetworkHealthThresholds(
            int degradedRttMs,
            int degradedSnapshotGapMs,
            int degradedJitterMs,
            float rttRelFactor,
            int rttAbsDeltaMs)
        {
            DegradedRttMs = degradedRttMs;
            DegradedSnapshotGapMs = degradedSnapshotGapMs;
            DegradedJitterMs = degradedJitterMs;
            RttRelFactor = rttRelFactor;
            RttAbsDeltaMs = rttAbsDeltaMs;
        }
    }
}
