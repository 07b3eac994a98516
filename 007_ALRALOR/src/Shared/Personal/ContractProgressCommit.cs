using System;

namespace ALRALOR.Shared.Personal
{
    /// <summary>
    /// Commit and publish one complete contract-progress snapshot.
    ///
    /// <para>
    /// The debounced store owns a local-v1 staging file, publication, and recovery;
    /// callers that need a visible replacement to outlive a process exit still trigger a flush.
    /// The in-memory adapters store the same immutable record,
    /// establishing one source for tests and local startup recovery.
    /// </para>
    /// </summary>
    public static class ContractProgressCommit
    {
        /// <summary>
        /// Save first, then publish to world ECS; a failed save must not provision
        /// an empty holder through the legacy-player fallback.
        /// </summary>
        public static void Commit(IContractProgressStore store,
            ContractProgressSnapshot next, Action<ContractProgressSnapshot> publish,
            Action<ContractProgressSnapshot> prepare = null)
        {
            // Compaction runs before the save, so only normalized snapshots are ever stored.
            next.Normalize();
            prepare?.Invoke(next);
            // If the store throws here, publish is never reached and the world ECS stays
            // unchanged.
            store?.CommitContractProgress(next);
            publish?.Invoke(next);
        }
    }
}
