/*
 * Adds failure-reason queries to the fake build backend. Each query counts its calls and throws
 * ReasonError when one is set. Otherwise it picks a reason from whether the base fake still knows
 * the job or engine.
 */
using System;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime
{
    sealed class FakeDiagnosedSkyBuildBackend :
        FakeSkyBuildBackend, ISkyBuildFailureDiagnostics
    {
        public const string JobReleased = "job-already-released";
        public const string EngineClosed = "engine-already-closed";
        public string JobReason = "job-failed\nsecond line";
        public string StartReason = "start-refused";
        public string EngineReason = "engine-failed\r\nat Stack";
        public Exception ReasonError;
        public int JobReasonCalls, EngineReasonCalls;

        /// <summary>Освобождённый или несуществующий id не меняет сообщение ядра.</summary>
        public string JobFailureReason(int job)
        {
            JobReasonCalls++;
            if (ReasonError != null) throw ReasonError;
            // Non-positive ids, such as the -1 a refused StartJob returns, get StartReason. Live
            // ids get JobReason, and released or never-issued ids get JobReleased.
            if (job <= 0) return StartReason;
            return HasJob(job) ? JobReason : JobReleased;
        }

        public string EngineFailureReason(string engineKey)
        {
            EngineReasonCalls++;
            if (ReasonError != null) throw ReasonError;
            return HasEngine(engineKey) ? EngineReason : EngineClosed;
        }
    }
}
