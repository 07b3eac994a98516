/*
 * Runs a fixed teardown sequence: close, then abort only if close failed, then unregister, then
 * client and relay disposal. Each phase runs on a thread-pool worker bounded by one shared
 * deadline token. Phase failures are collected so later phases still run, but a failed unregister
 * stops before disposal, and a passed deadline ends the sequence with a TimeoutException. The
 * nested Disconnects class holds per-endpoint completion signals that an unregister delegate can
 * await, and RunBodyAsync combines a test body's outcome with cleanup's.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.ExceptionServices;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// UDP fixture disconnect와 deadline cleanup을 분리한다. cleanup은 자기 소유로 등록한
/// disconnect를 확인한 뒤 세션을 정리하며, 다른 세션은 cleanup 중에도 heartbeat를 받을 수 있다.
/// </summary>
internal sealed class UdpDatagramIntakeCleanup
{
    private readonly Func<CancellationToken, Task> _close;
    private readonly Action _abort;
    private readonly Func<CancellationToken, Task> _unregister;
    private readonly Action _disposeClient;
    private readonly Action _disposeRelay;
    private readonly object _gate = new();
    private Task? _run;
    /// <summary>
    /// Holds the most recently started phase worker, which may still be running after a timeout, so
    /// a caller can await that abandoned worker before finishing.
    /// </summary>
    internal Task WorkerCompletion { get; private set; } = Task.CompletedTask;

    internal UdpDatagramIntakeCleanup(
        Func<CancellationToken, Task> close,
        Action abort,
        Func<CancellationToken, Task> unregister,
        Action disposeClient,
        Action disposeRelay)
    {
        _close = close;
        _abort = abort;
        _unregister = unregister;
        _disposeClient = disposeClient;
        _disposeRelay = disposeRelay;
    }

    internal Task RunAsync(CancellationToken deadline)
    {
        // The first call's task is cached under the lock, so every later call returns that same
        // task whatever deadline it passes, and no phase runs twice.
        lock (_gate) return _run ??= RunCoreAsync(deadline);
    }

    private async Task RunCoreAsync(CancellationToken deadline)
    {
        var errors = new List<Exception>();
        // Returns true when the phase finished and false when it threw, keeping the error; a
        // passed deadline instead throws TimeoutException naming the phase, with earlier errors as
        // inner exception.
        async Task<bool> Run(string name, Func<Task> operation)
        {
            // Checking before Task.Run means a deadline that passed between phases starts no
            // further worker.
            if (deadline.IsCancellationRequested)
                throw new TimeoutException(
                    $"Fixture cleanup deadline: {name}",
                    errors.Count == 0 ? null : new AggregateException(errors));

            var task = Task.Run(operation);
            WorkerCompletion = task;
            // Reading Exception on a faulted worker keeps a worker abandoned after a timeout from
            // leaving an unobserved task exception.
            task.ContinueWith(
                static task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            try
            {
                // WaitAsync stops only the wait; the worker keeps running past the deadline, which
                // is why WorkerCompletion is exposed.
                await task.WaitAsync(deadline).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Fixture cleanup deadline: {name}",
                    errors.Count == 0 ? null : new AggregateException(errors));
            }
            catch (Exception error) { errors.Add(error); return false; }
        }

        // The close error stays in errors, so cleanup still fails at the end even if abort
        // succeeds.
        if (!await Run("close", () => _close(deadline)).ConfigureAwait(false))
            await Run("abort", () => { _abort(); return Task.CompletedTask; }).ConfigureAwait(false);

        // Disposal must not start while unregistration is unconfirmed, so this ends cleanup with
        // the errors gathered so far.
        if (!await Run("unregister", () => _unregister(deadline)).ConfigureAwait(false))
            throw new AggregateException(
                "Fixture unregister failed; relay disposal was not started", errors);

        // Client and relay disposal both run even if one throws; their errors surface together
        // below.
        await Run("client-dispose", () => { _disposeClient(); return Task.CompletedTask; })
              .ConfigureAwait(false);
        await Run("relay-dispose", () => { _disposeRelay(); return Task.CompletedTask; })
              .ConfigureAwait(false);
        if (errors.Count != 0) throw new AggregateException("Fixture cleanup failed", errors);
    }

    /// <summary>
    /// Test body와 cleanup result/fault를 모두 보존한다. Body 실패만 원래 예외 형태로 되돌리고,
    /// body와 cleanup이 모두 실패하면 두 예외를 함께 노출한다.
    /// 성공한 body 뒤 cleanup fault는 body 성공으로 숨기지 않는다.
    /// </summary>
    internal static async Task RunBodyAsync(Func<Task> body, Func<Task> cleanup)
    {
        Exception? bodyError = null;
        try { await body().ConfigureAwait(false); }
        catch (Exception error) { bodyError = error; }

        try { await cleanup().ConfigureAwait(false); }
        catch (Exception cleanupError)
        {
            if (bodyError is not null)
                throw new AggregateException("Body and fixture cleanup failed", bodyError, cleanupError);
            throw;
        }
        // Capture and Throw rethrow the body error itself with its original stack trace instead of
        // wrapping it.
        if (bodyError is not null) ExceptionDispatchInfo.Capture(bodyError).Throw();
    }

    internal sealed class Disconnects
    {
        private readonly ConcurrentDictionary<IPEndPoint, TaskCompletionSource<bool>> _signals = new();
        /// <summary>
        /// GetOrAdd lets Record and WaitAsync meet on the same source in either order, so a
        /// disconnect recorded before anyone waits is remembered; endpoints match by address and
        /// port.
        /// </summary>
        private TaskCompletionSource<bool> Signal(IPEndPoint endpoint) => _signals.GetOrAdd(
            endpoint,
            static _ => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
        /// <summary>
        /// TrySetResult makes repeat records for one endpoint a no-op.
        /// </summary>
        internal void Record(IPEndPoint endpoint) => Signal(endpoint).TrySetResult(true);
        /// <summary>
        /// The token cancels only this wait and leaves the signal unset for later waiters.
        /// </summary>
        internal Task WaitAsync(IPEndPoint endpoint, CancellationToken token) =>
            Signal(endpoint).Task.WaitAsync(token);
    }
}
