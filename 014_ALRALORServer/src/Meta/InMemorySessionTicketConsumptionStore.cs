using ALRALOR.ServerPerimeter;

namespace ALRALOR.Server.Meta;

/// <summary>
/// Process-local, retention-bounded replay memory.
/// <para>
/// Entries are held until their token expires and are then removed by a periodic sweep
/// driven by the insert path.  The sweep only ever discards entries whose token could
/// no longer pass validation, so it has no effect on correctness — it is what keeps
/// memory proportional to the number of <i>live</i> tokens rather than to the lifetime
/// of the process.
/// </para>
/// </summary>
internal sealed class InMemorySessionTicketConsumptionStore : ISessionTicketConsumptionStore
{
    private readonly SessionTicketConsumptionStoreOptions _options;
    private readonly TimeProvider _timeProvider;
    private readonly long _minCeilingPruneIntervalTicks;

    /// <summary><c>ConcurrentDictionary.Count</c> takes every stripe lock, so the store keeps its own count.</summary>
    private int _trackedCount;
    private int _pruneInProgress;
    private int _addsSincePrune;
    private long _lastPruneAtTicks = long.MinValue;

    /// <summary>
    /// The inclusive retention floor the store has <i>published</i>: it is in effect whenever the
    /// sweep that established it finished, so every insert afterwards is screened against it.
    /// </summary>
    private long _expiryFloorTicks = long.MinValue;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTimeOffset> _consumed =
        new(StringComparer.Ordinal);

    public InMemorySessionTicketConsumptionStore(SessionTicketConsumptionStoreOptions? options = null,
        TimeProvider? timeProvider = null)
    {
        _options = options ?? new SessionTicketConsumptionStoreOptions();
        _options.Validate();
        _minCeilingPruneIntervalTicks = _options.MinCeilingPruneInterval.Ticks;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal int TrackedCount => Volatile.Read(ref _trackedCount);

    /// <summary><b>Verification-only:</b> how many sweeps have actually walked the members.</summary>
    internal int PruneRunCount => Volatile.Read(ref _pruneRunCount);
    private int _pruneRunCount;

    /// <summary>
    /// Outcomes: Consumed for a first use; AlreadyConsumed for a replay; Unavailable when the entry
    /// is already past the floor or the ceiling can't be relieved. A rejected insert takes back its
    /// own entry.
    /// </summary>
    public ValueTask<SessionTicketConsumptionOutcome> TryConsumeAsync(string jti, DateTimeOffset retainUntil,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(jti);
        cancellationToken.ThrowIfCancellationRequested();

        // The token expires exactly when the clock reaches its bound (`now >= tokenExpiresAt`),
        // so an insert at or after the bound could only add an entry the sweep deletes here.
        var floorTicks = Math.Max(_timeProvider.GetUtcNow().UtcTicks, Volatile.Read(in _expiryFloorTicks));
        if (retainUntil.UtcTicks <= floorTicks)
            return ValueTask.FromResult(SessionTicketConsumptionOutcome.StoreUnavailable);

        if (!_consumed.TryAdd(jti, retainUntil))
            return ValueTask.FromResult(SessionTicketConsumptionOutcome.AlreadyConsumed);

        // The count is raised before the ceiling check, so concurrent inserts can go over briefly;
        // each one over the limit takes back its own entry.
        if (Interlocked.Increment(ref _trackedCount) > _options.MaxTrackedTickets)
        {
            TryRelieveCeiling();

            // The ceiling outranks the throttle, so a saturated server can never hold more
            // than the configured maximum.
            if (Volatile.Read(in _trackedCount) > _options.MaxTrackedTickets)
            {
                // Removes by key and value, so a replayed jti's original entry is never taken out
                // by mistake.
                Withdraw(jti, retainUntil);
                return ValueTask.FromResult(SessionTicketConsumptionOutcome.StoreUnavailable);
            }
        }

        if (Interlocked.Increment(ref _addsSincePrune) >= _options.PruneThreshold)
        {
            // The counter is reset before the sweep; an add that races in between may be lost,
            // which only delays the next sweep.
            Interlocked.Exchange(ref _addsSincePrune, 0);
            PruneExpired();
        }

        // The sweep above may have published a newer floor, so the entry is screened one more
        // time before it is reported as remembered.
        if (retainUntil.UtcTicks <= Volatile.Read(in _expiryFloorTicks))
        {
            Withdraw(jti, retainUntil);
            return ValueTask.FromResult(SessionTicketConsumptionOutcome.StoreUnavailable);
        }

        return ValueTask.FromResult(SessionTicketConsumptionOutcome.Consumed);
    }

    private void Withdraw(string jti, DateTimeOffset retainUntil)
    {
        var pair = new KeyValuePair<string, DateTimeOffset>(jti, retainUntil);
        if (_consumed.TryRemove(pair))
            ReleaseSlot();
    }

    /// <summary>Returns a slot whichever path removes the entry.</summary>
    private void ReleaseSlot() => Interlocked.Decrement(ref _trackedCount);

    /// <summary>Publishes the floor only in the raise direction, so a stale reader can never lower it.</summary>
    private void PublishExpiryFloor(DateTimeOffset now)
    {
        var nowTicks = now.UtcTicks;
        long observed;
        do
        {
            observed = Volatile.Read(in _expiryFloorTicks);
            // A floor at or above now is left as it is, so a sweep with an older clock reading can
            // never lower it.
            if (nowTicks <= observed) return;
        } while (Interlocked.CompareExchange(ref _expiryFloorTicks, nowTicks, observed) != observed);
    }

    /// <summary>
    /// Relief at the memory ceiling, throttled to at most one sweep per minimum prune interval.
    /// </summary>
    private void TryRelieveCeiling()
    {
        var lastPruneAt = Volatile.Read(in _lastPruneAtTicks);
        // The check is skipped on the first run or if the clock went backwards, which allows an
        // immediate sweep.
        if (lastPruneAt != long.MinValue
            && _timeProvider.GetUtcNow().UtcTicks - lastPruneAt is >= 0 and var elapsedTicks &&
            elapsedTicks < _minCeilingPruneIntervalTicks)
            return;
        PruneExpired();
    }

    private void PruneExpired()
    {
        // Only one sweep runs at a time; a concurrent caller returns at once without waiting.
        if (Interlocked.CompareExchange(ref _pruneInProgress, 1, 0) != 0)
            return;

        try
        {
            var now = _timeProvider.GetUtcNow();
            Interlocked.Increment(ref _pruneRunCount);
            // The floor is published before the walk, so inserts during the sweep are screened by
            // the same bound the walk uses.
            PublishExpiryFloor(now);
            foreach (var entry in _consumed)
                if (entry.Value <= now && _consumed.TryRemove(entry))
                    ReleaseSlot();
            Volatile.Write(ref _lastPruneAtTicks, now.UtcTicks);
        }
        finally
        {
            Volatile.Write(ref _pruneInProgress, 0);
        }
    }
}
