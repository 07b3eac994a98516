/*
 * NUnit tests drive UdpDatagramIntakeCleanup with recording or blocking delegates to check phase
 * order, deadline handling, single execution and error reporting. Each test builds the cleanup
 * from five lambdas that log their phase into a queue or counter. It then runs the cleanup and
 * asserts on the recorded sequence and on the thrown exception. Blocking tests use completion
 * sources to learn when a worker has entered its phase. They bound every wait with HarnessGuard,
 * so a hang fails the test instead of stalling the run.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using NUnit.Framework;

using ALRALOR.Shared.Tests.Server;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>UDP disconnect-gated intake cleanup은 blocking bounded harness로 검증한다.</summary>
[TestFixture]
public class UdpDatagramIntakeCleanupTests
{
    private static readonly TimeSpan HarnessGuard = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Asynchronous continuations keep a worker's TrySetResult from running the test's awaiting
    /// code inline on that worker thread.
    /// </summary>
    private static TaskCompletionSource<bool> Signal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Test]
    public async Task Cleanup_WaitsForOwnUnregisterBeforeDispose()
    {
        var order = new ConcurrentQueue<string>();
        var entered = Signal();
        var disconnected = new UdpDatagramIntakeCleanup.Disconnects();
        var own = new IPEndPoint(IPAddress.Loopback, 50001);
        var cleanup = new UdpDatagramIntakeCleanup(
            _ => { order.Enqueue("close"); return Task.CompletedTask; },
            () => Assert.Fail("unexpected abort"),
            async token =>
            {
                // Signals that the worker is inside unregister, so the assertions below see close
                // done and disposal not yet started.
                entered.TrySetResult(true);
                await disconnected.WaitAsync(own, token);
                order.Enqueue("unregister");
            },
            () => order.Enqueue("client"),
            () => order.Enqueue("relay"));

        using var deadline = new CancellationTokenSource(HarnessGuard);
        var run = cleanup.RunAsync(deadline.Token);
        try
        {
            await entered.Task.WaitAsync(HarnessGuard);
            // A different port is a different key in Disconnects, so this record must leave the
            // wait on the own endpoint pending.
            disconnected.Record(new(IPAddress.Loopback, 50002));
            Assert.That(run.IsCompleted, Is.False, "foreign disconnect cannot finish cleanup");
            Assert.That(order.ToArray(), Is.EqualTo(new[] { "close" }));
            disconnected.Record(own);
            await run.WaitAsync(HarnessGuard);
            // A second call returns the cached completed task, and the order check below shows
            // that no phase ran again.
            await cleanup.RunAsync(deadline.Token);
            Assert.That(order.ToArray(),
                Is.EqualTo(new[] { "close", "unregister", "client", "relay" }));
        }
        finally
        {
            // Unblocks unregister if an assertion failed earlier; a repeat record is a no-op, so
            // this is harmless after success.
            disconnected.Record(own);
            await run.WaitAsync(HarnessGuard);
        }
    }

    [Test]
    public async Task Cleanup_RemembersEarlyDisconnect()
    {
        var disconnected = new UdpDatagramIntakeCleanup.Disconnects();
        var own = new IPEndPoint(IPAddress.Loopback, 50001);
        // Recording before any waiter exists must still complete a later wait for the same
        // endpoint.
        disconnected.Record(own);
        await disconnected.WaitAsync(own, CancellationToken.None).WaitAsync(HarnessGuard);
    }

    [TestCase("close")]
    [TestCase("abort")]
    [TestCase("client-dispose")]
    [TestCase("relay-dispose")]
    public async Task Cleanup_BlockedSynchronousPhaseFailsOnceOnDeadline(string phase)
    {
        using var gate = new ManualResetEventSlim(false);
        var entered = Signal();
        var exited = Signal();
        var calls = 0;
        // Counts its entries, signals entry, then holds its worker thread on the gate until the
        // finally block releases it.
        void Blocked()
        {
            Interlocked.Increment(ref calls);
            entered.TrySetResult(true);
            try { gate.Wait(); } finally { exited.TrySetResult(true); }
        }
        var cleanup = new UdpDatagramIntakeCleanup(
            _ => { if (phase == "close") Blocked(); if (phase == "abort") throw new InvalidOperationException("close failed"); return Task.CompletedTask; },
            () => { if (phase == "abort") Blocked(); },
            _ => Task.CompletedTask,
            () => { if (phase == "client-dispose") Blocked(); },
            () => { if (phase == "relay-dispose") Blocked(); });

        using var deadline = new CancellationTokenSource();
        var run = cleanup.RunAsync(deadline.Token);
        try
        {
            await entered.Task.WaitAsync(HarnessGuard);
            // Cancelling while the worker is blocked means the timeout must come from the deadline
            // wait, not from the worker finishing.
            deadline.Cancel();
            var error = Assert.ThrowsAsync<TimeoutException>(
                async () => await run.WaitAsync(HarnessGuard));
            Assert.That(error!.Message, Does.Contain(phase));
            // The gate is still closed here, so run failed while its worker was still blocked,
            // showing that the deadline does not wait for the worker.
            Assert.That(gate.IsSet, Is.False, "FAIL must precede release of blocked worker");
            Assert.That(calls, Is.EqualTo(1));
            // A later call with the same cancelled token returns the already failed task instead
            // of starting cleanup again.
            Assert.That(cleanup.RunAsync(deadline.Token), Is.SameAs(run));
        }
        finally
        {
            // Releasing the gate and awaiting the worker and run leaves no thread blocked after
            // the test; run's TimeoutException was already asserted above.
            gate.Set();
            await exited.Task.WaitAsync(HarnessGuard);
            try { await cleanup.WorkerCompletion.WaitAsync(HarnessGuard); }
            catch (InvalidOperationException) when (phase == "abort") { }
            try { await run.WaitAsync(HarnessGuard); } catch (TimeoutException) { }
        }
    }

    [Test]
    public void Cleanup_CloseFaultRemainsFailureAfterAbort()
    {
        var order = new ConcurrentQueue<string>();
        var error = new InvalidOperationException("close failed");
        var cleanup = new UdpDatagramIntakeCleanup(
            _ => throw error, () => order.Enqueue("abort"),
            _ => { order.Enqueue("unregister"); return Task.CompletedTask; },
            () => order.Enqueue("client"), () => order.Enqueue("relay"));
        var actual = Assert.ThrowsAsync<AggregateException>(
            () => cleanup.RunAsync(CancellationToken.None));
        Assert.That(actual!.InnerExceptions, Does.Contain(error));
        Assert.That(order.ToArray(),
            Is.EqualTo(new[] { "abort", "unregister", "client", "relay" }));
    }

    [Test]
    public async Task Cleanup_MissingDisconnectFailsWithoutDisposal()
    {
        var entered = Signal();
        var calls = 0;
        var cleanup = new UdpDatagramIntakeCleanup(
            _ => Task.CompletedTask, () => { },
            async token => { entered.TrySetResult(true); await Task.Delay(-1, token); },
            () => calls++, () => calls++);
        using var deadline = new CancellationTokenSource();
        var run = cleanup.RunAsync(deadline.Token);
        await entered.Task.WaitAsync(HarnessGuard);
        deadline.Cancel();
        var error = Assert.ThrowsAsync<TimeoutException>(async () => await run.WaitAsync(HarnessGuard));
        Assert.That(error!.Message, Does.Contain("unregister"));
        // Zero calls shows that the unregister timeout stopped cleanup before either disposal ran.
        Assert.That(calls, Is.Zero);
    }

    [Test]
    public async Task Cleanup_NoConnectedSessionDisposesOnce()
    {
        var calls = new ConcurrentQueue<string>();
        var cleanup = new UdpDatagramIntakeCleanup(
            _ => Task.CompletedTask, () => Assert.Fail(),
            _ => Task.CompletedTask, () => calls.Enqueue("client"),
            () => calls.Enqueue("relay"));
        await cleanup.RunAsync(CancellationToken.None);
        // The second call returns the cached task, so client and relay each appear once.
        await cleanup.RunAsync(CancellationToken.None);
        Assert.That(calls.ToArray(), Is.EqualTo(new[] { "client", "relay" }));
    }

    [Test]
    public void Cleanup_BodyAndCleanupFailuresRemainVisible()
    {
        var body = new InvalidOperationException("body");
        var cleanup = new InvalidOperationException("cleanup");
        var error = Assert.ThrowsAsync<AggregateException>(() => UdpDatagramIntakeCleanup.RunBodyAsync(
            () => throw body,
            () => throw cleanup));
        // Both failures come out in one AggregateException, body first and cleanup second.
        Assert.That(error!.InnerExceptions, Is.EqualTo(new[] { body, cleanup }));
        // When cleanup succeeds, the body's own exception instance is rethrown unwrapped.
        Assert.That(Assert.ThrowsAsync<InvalidOperationException>(() => UdpDatagramIntakeCleanup.RunBodyAsync(
            () => throw body, () => Task.CompletedTask)), Is.SameAs(body));
    }

    [Test]
    public void Cleanup_DisposeFaultStillReleasesOtherResourceAndFails()
    {
        var error = new InvalidOperationException("client dispose");
        var relayCalls = 0;
        var cleanup = new UdpDatagramIntakeCleanup(
            _ => Task.CompletedTask, () => { }, _ => Task.CompletedTask,
            () => throw error, () => relayCalls++);
        var actual = Assert.ThrowsAsync<AggregateException>(
            () => cleanup.RunAsync(CancellationToken.None));
        Assert.That(actual!.InnerExceptions, Does.Contain(error));
        Assert.That(relayCalls, Is.EqualTo(1));
    }

    [Test]
    public void Cleanup_CancellationBetweenPhasesDoesNotStartNextWorker()
    {
        using var deadline = new CancellationTokenSource();
        var calls = 0;
        var cleanup = new UdpDatagramIntakeCleanup(
            _ => Task.CompletedTask, () => calls++,
            _ => { deadline.Cancel(); return Task.CompletedTask; },
            () => calls++, () => calls++);
        Assert.ThrowsAsync<TimeoutException>(() => cleanup.RunAsync(deadline.Token));
        Assert.That(calls, Is.Zero, "the same budget must cover phases after unregister");
    }
}
