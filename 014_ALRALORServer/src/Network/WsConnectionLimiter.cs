/*
 * Admits or refuses WebSocket connections by three limits: a global concurrent cap, a per-address
 * concurrent cap and a per-address handshake count per fixed window. It also bounds how many
 * addresses are tracked. TryAcquire reserves a global slot first and gives it back on every
 * refusal. Release undoes a successful acquire for the same address and drops its state once it is
 * idle and past its window. Per-address state changes only under a lock on that state object.
 */
using System.Collections.Concurrent;
using System.Net;

namespace ALRALOR.Server.Network;

internal sealed class WsConnectionLimiter
{
    private readonly int _maxTotal;
    private readonly int _maxPerIp;
    private readonly int _maxHandshakesPerWindow;
    private readonly TimeSpan _window;
    private readonly int _maxTrackedIps;
    private readonly Func<DateTime> _utcNow;
    private readonly ConcurrentDictionary<IPAddress, IpState> _perIp = new();
    private int _total;

    public WsConnectionLimiter(int maxTotal, int maxPerIp, int maxHandshakesPerWindow, TimeSpan window,
        int maxTrackedIps, Func<DateTime>? utcNow = null)
    {
        // Non-positive limits become 1, and a non-positive window becomes one second.
        _maxTotal = Math.Max(1, maxTotal);
        _maxPerIp = Math.Max(1, maxPerIp);
        _maxHandshakesPerWindow = Math.Max(1, maxHandshakesPerWindow);
        _window = window > TimeSpan.Zero ? window : TimeSpan.FromSeconds(1);
        _maxTrackedIps = Math.Max(1, maxTrackedIps);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    internal (bool Admit, int Status) TryAcquire(IPAddress ip)
    {
        // The global slot is taken by increment first, so concurrent callers cannot overshoot the
        // cap. An overflow is undone and answered with 503, while every per-address refusal
        // returns 429.
        if (Interlocked.Increment(ref _total) > _maxTotal)
        {
            Interlocked.Decrement(ref _total);
            return (false, 503);
        }

        var now = _utcNow();
        while (true)
        {
            if (!_perIp.TryGetValue(ip, out var state))
            {
                // When the map is full, idle addresses whose window has elapsed are evicted first.
                // A new address is refused only if eviction leaves the map still full.
                if (_perIp.Count >= _maxTrackedIps)
                {
                    EvictStale(now);
                    if (_perIp.Count >= _maxTrackedIps)
                    {
                        Interlocked.Decrement(ref _total);
                        return (false, 429);
                    }
                }
                state = _perIp.GetOrAdd(ip, _ => new IpState());
            }
            lock (state)
            {
                // Release or eviction can remove the state between lookup and lock. The mapping is
                // therefore checked again under the lock, and the loop retries if the state was
                // replaced.
                if (!_perIp.TryGetValue(ip, out var current) || current != state)
                    continue;
                if (state.Concurrent >= _maxPerIp)
                {
                    Interlocked.Decrement(ref _total);
                    return (false, 429);
                }
                var nowTicks = now.Ticks;
                // This is a fixed window. With 5 handshakes per 1 s window, a sixth inside the
                // same second is refused even under the concurrency cap, and the count resets once
                // a full window has passed.
                if (nowTicks - state.WindowStartTicks >= _window.Ticks)
                {
                    state.WindowStartTicks = nowTicks;
                    state.WindowCount = 0;
                }
                if (state.WindowCount >= _maxHandshakesPerWindow)
                {
                    Interlocked.Decrement(ref _total);
                    return (false, 429);
                }
                state.Concurrent++;
                state.WindowCount++;
                return (true, 0);
            }
        }
    }

    internal void Release(IPAddress ip)
    {
        // Releasing an untracked address leaves the global count unchanged.
        if (_perIp.TryGetValue(ip, out var state))
        {
            lock (state)
            {
                if (state.Concurrent > 0)
                {
                    state.Concurrent--;
                    DecrementTotalClamped();
                }
                if (state.Concurrent == 0 && _utcNow().Ticks - state.WindowStartTicks >= _window.Ticks)
                    _perIp.TryRemove(new KeyValuePair<IPAddress, IpState>(ip, state));
            }
        }
    }

    // Never let a release path drive the counter negative, which would inflate the usable capacity.
    private void DecrementTotalClamped()
    {
        while (true)
        {
            var snapshot = Volatile.Read(ref _total);
            if (snapshot <= 0)
                return;
            if (Interlocked.CompareExchange(ref _total, snapshot - 1, snapshot) == snapshot)
                return;
        }
    }

    private void EvictStale(DateTime now)
    {
        var nowTicks = now.Ticks;
        foreach (var entry in _perIp)
        {
            var state = entry.Value;
            lock (state)
                if (state.Concurrent == 0 && nowTicks - state.WindowStartTicks >= _window.Ticks)
                    _perIp.TryRemove(entry);
        }
    }

    internal int TotalActive => Volatile.Read(ref _total);
    internal int TrackedIpCount => _perIp.Count;

    private sealed class IpState
    {
        public int Concurrent;
        public long WindowStartTicks;
        public int WindowCount;
    }
}
