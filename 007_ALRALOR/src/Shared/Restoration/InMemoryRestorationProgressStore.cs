/*
 * Tracks restoration progress for each world object key in a dictionary. A key with no entry reads
 * as the default progress, which is zero credits and not completed. A credit contribution and a
 * completion each rebuild the stored value from the current one. A contribution therefore never
 * clears completion, and completion keeps the credits already added.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Restoration
{
    /// <summary>
    /// Ход работ в памяти. Зависит только от ключей и чисел, не от игроков.
    /// </summary>
    public sealed class InMemoryRestorationProgressStore : IRestorationProgressStore
    {
        private readonly Dictionary<WorldObjectKey, RestorationProgress> _progress =
            new Dictionary<WorldObjectKey, RestorationProgress>();

        public RestorationProgress GetProgress(WorldObjectKey key)
        {
            RestorationProgress progress;
            return _progress.TryGetValue(key, out progress) ? progress : default;
        }

        public IReadOnlyCollection<WorldObjectKey> GetCompleted()
        {
            // A new list is built on each call, so the result is a snapshot that later commits do
            // not change.
            List<WorldObjectKey> completed = new List<WorldObjectKey>();
            foreach (KeyValuePair<WorldObjectKey, RestorationProgress> entry in _progress)
            {
                if (entry.Value.Completed)
                {
                    completed.Add(entry.Key);
                }
            }
            return completed;
        }

        public void CommitCreditContribution(WorldObjectKey key, long contribution, long creditsBalanceAfter)
        {
            // Хранилище само отклоняет некорректные значения, не полагаясь на проверки вызывающего.
            if (contribution <= 0)
            {
                throw new ArgumentOutOfRangeException("contribution");
            }
            if (creditsBalanceAfter < 0)
            {
                throw new ArgumentOutOfRangeException("creditsBalanceAfter");
            }

            RestorationProgress current = GetProgress(key);
            // checked makes a sum above long.MaxValue throw OverflowException before the
            // dictionary is written, which leaves the old progress in place. For example, 100
            // stored plus a contribution of 50 stores 150.
            _progress[key] = new RestorationProgress
            {
                ContributedCredits = checked(current.ContributedCredits + contribution),
                Completed = current.Completed
            };
        }

        /// <summary>
        /// Completing a key that is already completed stores the same credits with Completed still
        /// true, so repeated calls change nothing.
        /// </summary>
        public void Complete(WorldObjectKey key, GateCondition condition)
        {
            RestorationProgress current = GetProgress(key);
            _progress[key] = new RestorationProgress
            {
                ContributedCredits = current.ContributedCredits,
                Completed = true
            };
        }
    }
}
