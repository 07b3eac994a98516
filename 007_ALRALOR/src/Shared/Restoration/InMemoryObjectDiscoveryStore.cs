/*
 * Keeps the ids of discovered logical objects in a hash set held only in this process, so the set
 * starts empty after every restart. Ids are compared ordinally, so they are case-sensitive, and
 * null or empty ids are ignored.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Restoration
{
    /// <summary>
    /// Реестр обнаруженных объектов в памяти: ничего не хранит между рестартами.
    /// </summary>
    public sealed class InMemoryObjectDiscoveryStore : IObjectDiscoveryStore
    {
        private readonly HashSet<string> _discovered = new HashSet<string>(StringComparer.Ordinal);

        public IReadOnlyCollection<string> GetDiscovered()
        {
            // Returns the live set rather than a copy, so holders of the result see later
            // additions.
            return _discovered;
        }

        public void MarkDiscovered(string logicalObjectId)
        {
            if (!string.IsNullOrEmpty(logicalObjectId))
            {
                _discovered.Add(logicalObjectId);
            }
        }
    }
}
