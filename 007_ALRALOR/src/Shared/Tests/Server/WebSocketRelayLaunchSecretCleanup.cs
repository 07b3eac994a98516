/*
 * Tears down a test server fixture's WebSocket relays, their clients and a UDP resource under one
 * cancellation deadline, collecting failures instead of stopping at the first. Each relay's
 * clients are closed, falling back to abort if closing fails. The relay is then unregistered and,
 * only after that succeeds, its clients and the relay are disposed. UDP is disposed last. Each
 * step runs on a thread-pool worker that is awaited against the deadline, and the ids not yet
 * disposed are reported on timeout or failure.
 */
namespace ALRALOR.Shared.Tests.Server;

internal sealed class WebSocketRelayLaunchSecretCleanup
{
    private readonly Relay[] _relays;
    private readonly Action _disposeUdp;
    private Task? _run;
    private readonly object _gate = new();

    /// <summary>
    /// Holds the latest worker task, so a caller can still observe a step that kept running after
    /// the deadline abandoned the wait.
    /// </summary>
    internal Task WorkerCompletion { get; private set; } = Task.CompletedTask;

    internal sealed record Client(
        string Id,
        Func<CancellationToken, Task> Close,
        Action Abort,
        Action Dispose);

    internal sealed record Relay(
        string Id,
        IReadOnlyList<Client> Clients,
        Func<CancellationToken, Task> Unregister,
        Action Dispose);

    internal WebSocketRelayLaunchSecretCleanup(
        IReadOnlyList<Relay> relays,
        Action disposeUdp)
    {
        // Copies each client list into a new array, so cleanup walks a fixed snapshot even if the
        // caller's lists change later.
        _relays = relays.Select(relay => relay with { Clients = relay.Clients.ToArray() }).ToArray();
        _disposeUdp = disposeUdp;
    }

    internal Task RunAsync(CancellationToken deadline)
    {
        lock (_gate)
        {
            // Later calls get the first call's task, so cleanup runs once and their deadlines are
            // ignored.
            return _run ??= RunCoreAsync(deadline);
        }
    }

    private async Task RunCoreAsync(CancellationToken deadline)
    {
        var errors = new List<Exception>();
        // A relay r1 with client c1 gives udp, r1 and r1/c1; an id leaves only when its dispose
        // step succeeds.
        var pending = new HashSet<string> { "udp" };
        foreach (var relay in _relays)
        {
            pending.Add(relay.Id);
            foreach (var client in relay.Clients) pending.Add($"{relay.Id}/{client.Id}");
        }

        TimeoutException Timeout(string phase)
        {
            return new TimeoutException(
                $"Fixture cleanup deadline at {phase}; remaining: {string.Join(", ", pending.OrderBy(id => id, StringComparer.Ordinal))}",
                errors.Count == 0 ? null : new AggregateException(errors));
        }

        // Returns true on success and false on a recorded error, and throws TimeoutException once
        // the deadline is cancelled.
        async Task<bool> Run(string phase, Func<Task> operation)
        {
            if (deadline.IsCancellationRequested) throw Timeout(phase);
            try
            {
                var worker = Task.Run(() =>
                {
                    deadline.ThrowIfCancellationRequested();
                    return operation();
                });
                WorkerCompletion = worker;
                // Reading a faulted worker's exception marks it observed, which matters when the
                // wait below was abandoned.
                _ = worker.ContinueWith(
                    static task => _ = task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                // Stops waiting at the deadline but does not stop the worker.
                await worker.WaitAsync(deadline).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                throw Timeout(phase);
            }
            catch (Exception exception)
            {
                errors.Add(new InvalidOperationException($"Fixture cleanup {phase} failed", exception));
                return false;
            }
        }

        async Task Resource(string phase, string resource, Action operation)
        {
            if (await Run(phase, () =>
                {
                    operation();
                    return Task.CompletedTask;
                }).ConfigureAwait(false)) pending.Remove(resource);
        }

        foreach (var relay in _relays)
        {
            foreach (var client in relay.Clients)
            {
                var id = $"{relay.Id}/{client.Id}";
                if (!await Run($"{id}:close", () => client.Close(deadline)).ConfigureAwait(false))
                    await Run($"{id}:abort", () =>
                    {
                        client.Abort();
                        return Task.CompletedTask;
                    }).ConfigureAwait(false);
            }
            // If unregister fails, the relay and its clients are not disposed and stay pending.
            if (await Run($"{relay.Id}:unregister", () => relay.Unregister(deadline)).ConfigureAwait(false))
            {
                foreach (var client in relay.Clients)
                    await Resource($"{relay.Id}/{client.Id}:client-dispose", $"{relay.Id}/{client.Id}", client.Dispose).ConfigureAwait(false);
                await Resource($"{relay.Id}:relay-dispose", relay.Id, relay.Dispose).ConfigureAwait(false);
            }
        }

        await Resource("udp-dispose", "udp", _disposeUdp).ConfigureAwait(false);

        // Timeouts have already thrown, so this reports only recorded step failures, after UDP
        // disposal was attempted.
        if (errors.Count > 0)
        {
            throw new AggregateException(
                $"Fixture cleanup failed; remaining: {string.Join(", ", pending)}",
                errors);
        }
    }
}
