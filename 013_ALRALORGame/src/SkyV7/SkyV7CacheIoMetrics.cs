/*
 * Holds a fixed copy of a cache session's read, hash and read-gate counters and wall times, taken
 * at construction, plus an optional upload time, so later session activity does not change it.
 */
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7
{
    public readonly struct SkyV7CacheIoMetrics
    {
        /// <summary>
        /// ReadOpens is filled from the session's ReadAttempts.
        /// </summary>
        public readonly int ReadOpens, HashChecks, ReadGateAttempts, ReadGateAcquires;
        public readonly long ReadBytes;
        public readonly double HashWallMs, ReadWallMs, ReadGateWaitWallMs;
        /// <summary>
        /// Null when the caller passed no upload timing.
        /// </summary>
        public readonly double? UploadWallMs;
        public readonly string FirstFailure;

        public SkyV7CacheIoMetrics(SkyV7CacheSession session, double? upload)
        {
            ReadOpens = session.ReadAttempts;
            HashChecks = session.HashChecks;
            ReadBytes = session.ReadBytes;
            HashWallMs = session.HashWallMs;
            ReadWallMs = session.ReadWallMs;
            ReadGateAttempts = session.ReadGateAttempts;
            ReadGateAcquires = session.ReadGateAcquires;
            ReadGateWaitWallMs = session.ReadGateWaitWallMs;
            UploadWallMs = upload;
            FirstFailure = session.FirstFailure;
        }
    }
}
