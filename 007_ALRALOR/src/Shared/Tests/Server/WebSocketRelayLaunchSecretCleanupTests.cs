/*
 * Exercises a cleanup object built from relay groups and one final dispose callback, recorded as
 * "udp" in these tests. Each relay has an id, its clients, an unregister callback and a dispose
 * callback. The tests check the order of steps, error aggregation, deadline handling and that
 * repeated runs do not dispose twice. Tests that block a step wait until it is entered, cancel the
 * deadline and expect a TimeoutException. In finally they release the block and drain
 * WorkerCompletion so no stuck worker outlives the test. One test emits a fixture at runtime and
 * runs it through NUnit's runner to see how teardown failures are reported.
 */
using System.Collections.Concurrent;

namespace ALRALOR.Shared.Tests.Server;

[TestFixture]
public class WebSocketRelayLaunchSecretCleanupTests
{
    /// <summary>
    /// Bounds every wait in the tests, so a hung cleanup fails the test instead of stalling the
    /// run. It is separate from the deadline token handed to RunAsync.
    /// </summary>
    static readonly TimeSpan Guard = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Builds a test tree for an assembly emitted at runtime by wrapping its type named "Probe" as
    /// a fixture under a TestAssembly node. The overload that loads by name throws, because the
    /// probe exists only in memory.
    /// </summary>
    sealed class DynamicProbeBuilder:NUnit.Framework.Api.ITestAssemblyBuilder
    {
        public NUnit.Framework.Interfaces.ITest Build(System.Reflection.Assembly assembly,
            System.Collections.Generic.IDictionary<string,object> options)
        {
            var suite=new NUnit.Framework.Internal.TestAssembly(assembly,assembly.GetName().Name);
            // The null-forgiving operator relies on the probe test defining "Probe" before the
            // runner loads the assembly.
            foreach(var child in new NUnit.Framework.TestFixtureAttribute().BuildFrom(
                new NUnit.Framework.Internal.TypeWrapper(assembly.GetType("Probe"))!))suite.Add(child);
            return suite;
        }
        public NUnit.Framework.Interfaces.ITest Build(string name,
            System.Collections.Generic.IDictionary<string,object> options)
        {
            throw new System.NotSupportedException();
        }
    }
    /// <summary>
    /// RunContinuationsAsynchronously keeps a test's awaiting code from running inline inside the
    /// cleanup callback that calls TrySetResult. Otherwise assertions could run on the cleanup's
    /// thread while that step is still in progress.
    /// </summary>
    static TaskCompletionSource<bool> Signal()
    {
        return new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }
    static Task Done(CancellationToken _)
    {
        return Task.CompletedTask;
    }
    static void Nothing()
    {
    }
    /// <summary>
    /// The defaults are a close that completes at once and no-op abort and dispose, so each test
    /// overrides only the callbacks it watches.
    /// </summary>
    static WebSocketRelayLaunchSecretCleanup.Client Client(string id="client",
        Func<CancellationToken,Task>? close=null,Action? abort=null,Action? dispose=null)
    {
        return new WebSocketRelayLaunchSecretCleanup.Client(id,
            close??Done,abort??Nothing,dispose??Nothing);
    }
    /// <summary>
    /// Passing null clients yields one default client, not an empty group. Tests that need a relay
    /// without clients pass Array.Empty explicitly.
    /// </summary>
    static WebSocketRelayLaunchSecretCleanup.Relay Relay(string id="relay",
        WebSocketRelayLaunchSecretCleanup.Client[]?clients=null,
        Func<CancellationToken,Task>? unregister=null,Action? dispose=null)
    {
        return new WebSocketRelayLaunchSecretCleanup.Relay(id,
            clients??new[]{Client()},unregister??Done,dispose??Nothing);
    }

    [Test]
    public async Task SingleGroup_CloseUnregisterDisposeOrder()
    {
        // A concurrent queue, because the callbacks may run on a worker thread while the test
        // thread reads the order.
        var order=new ConcurrentQueue<string>();
        var ready=Signal();
        var entered=Signal();
        var client=Client("client",close:_=>{
            order.Enqueue("close");
            return Task.CompletedTask;
        },dispose:()=>order.Enqueue("client"));
        // Unregister signals that it was entered and then waits on ready. This lets the test look
        // mid-run: only close has happened and the run task is still pending.
        var relay=Relay("relay",new[]{client},async token=>{
            entered.TrySetResult(true);
            await ready.Task.WaitAsync(token);
            order.Enqueue("unregister");
        },()=>order.Enqueue("relay"));
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{relay},
            ()=>order.Enqueue("udp"));
        using var deadline=new CancellationTokenSource(Guard);
        var run=cleanup.RunAsync(deadline.Token);
        try
        {
            await entered.Task.WaitAsync(Guard);
            Assert.That(order.ToArray(),Is.EqualTo(new[]{"close"}));
            Assert.That(run.IsCompleted,Is.False);
        }
        finally
        {
            // Releasing ready in finally lets the run finish even if an assertion above failed,
            // instead of the await below waiting out Guard.
            ready.TrySetResult(true);
            await run.WaitAsync(Guard);
        }
        // Expected sequence: close the client, unregister the relay, dispose the client, dispose
        // the relay, then the final callback.
        Assert.That(order.ToArray(),Is.EqualTo(
            new[]{"close","unregister","client","relay","udp"}));
    }

    [Test]
    public async Task MultipleGroups_AllClientsOwnedAndEachRelayDisposedOnce()
    {
        var order=new ConcurrentQueue<string>();
        WebSocketRelayLaunchSecretCleanup.Relay Owned(string id)
        {
            // Each group gets clients "a" and "b", so ids read "onea", "oneb", and every callback
            // logs its own id.
            var owned=new[]{"a","b"}.Select(c=>Client(id+c,
                close:_=>{
                    order.Enqueue(id+c+":close");
                    return Task.CompletedTask;
                },dispose:()=>order.Enqueue(id+c+":dispose"))).ToArray();
            return Relay(id,owned,_=>{
                order.Enqueue(id+":unregister");
                return Task.CompletedTask;
            },()=>order.Enqueue(id+":dispose"));
        }
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{Owned("one"),Owned("two")},
            ()=>order.Enqueue("udp"));

        await cleanup.RunAsync(CancellationToken.None);
        // Group "one" must finish completely (both closes, unregister, both client disposes, relay
        // dispose) before any step of group "two" starts. The final callback runs once, at the
        // end, and each dispose appears exactly once.
        Assert.That(order.ToArray(),Is.EqualTo(new[]{
            "onea:close","oneb:close","one:unregister",
            "onea:dispose","oneb:dispose","one:dispose",
            "twoa:close","twob:close","two:unregister",
            "twoa:dispose","twob:dispose","two:dispose","udp"}));
    }

    [Test]
    public async Task RefusedOnly_NoSessionWait()
    {
        var disposed=0;
        // The unregister task is already completed. The run must still finish within Guard, with
        // the client disposed exactly once.
        var relay=Relay("relay",new[]{Client("client",dispose:()=>disposed++)},_=>Task.CompletedTask);
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{relay},Nothing);

        await cleanup.RunAsync(CancellationToken.None).WaitAsync(Guard);

        Assert.That(disposed,Is.EqualTo(1));
    }

    [Test]
    public async Task EarlyUnregister_DoesNotLoseCompletion()
    {
        var empty=Signal();
        // The source is completed before RunAsync starts, so unregister hands back a completed
        // task, and cleanup must still reach the end.
        empty.SetResult(true);
        var relay=Relay("relay",null,token=>empty.Task.WaitAsync(token));
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{relay},Nothing);

        await cleanup.RunAsync(CancellationToken.None).WaitAsync(Guard);
    }

    [TestCase("close")]
    [TestCase("abort")]
    [TestCase("client-dispose")]
    [TestCase("relay-dispose")]
    [TestCase("udp-dispose")]
    public async Task BlockedSynchronousPhase_DeadlineFailsBeforeRelease(string phase)
    {
        // The gate blocks the chosen step synchronously on its own thread, so cancelling the token
        // cannot unblock it. Only gate.Set in finally does.
        using var gate=new ManualResetEventSlim();
        var entered=Signal();
        var calls=0;
        // Counts entries, signals the test, then blocks until the gate opens.
        void Enter()
        {
            Interlocked.Increment(ref calls);
            entered.TrySetResult(true);
            gate.Wait();
        }
        // In the "abort" case close throws first. Abort is then reached and blocks, showing that a
        // faulting close leads on to abort.
        Task Close(CancellationToken _)
        {
            if(phase=="close")Enter();
            if(phase=="abort")throw new InvalidOperationException("close fault");
            return Task.CompletedTask;
        }
        void Abort()
        {
            if(phase=="abort")Enter();
        }
        var client=Client("client",Close,Abort,()=>{if(phase=="client-dispose")Enter();});
        var relay=Relay("relay",new[]{client},null,()=>{if(phase=="relay-dispose")Enter();});
        // The deadline has no timer; the test cancels it by hand once the blocked step has been
        // entered.
        using var deadline=new CancellationTokenSource();
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{relay},()=>{if(phase=="udp-dispose")Enter();});
        var run=cleanup.RunAsync(deadline.Token);
        try
        {
            await entered.Task.WaitAsync(Guard);
            deadline.Cancel();
            // The run task must fail with TimeoutException while the gate is still shut, so the
            // deadline wins over a stuck thread. The message must name the phase and list what is
            // "remaining:".
            var error=Assert.ThrowsAsync<TimeoutException>(async()=>await run.WaitAsync(Guard));
            Assert.That(error!.Message,Does.Contain(phase).And.Contain("remaining:"));
            Assert.That(gate.IsSet,Is.False);
            // The blocked step was entered once and not retried after the timeout.
            Assert.That(calls,Is.EqualTo(1));
            // A second RunAsync call returns the same failed task rather than starting another
            // attempt.
            Assert.That(cleanup.RunAsync(deadline.Token),Is.SameAs(run));
        }
        finally
        {
            gate.Set();
            // WorkerCompletion tracks the worker that was stuck behind the gate. Awaiting it makes
            // sure that thread finished before the test ends. The run task's TimeoutException was
            // already asserted, so it is swallowed here.
            await cleanup.WorkerCompletion.WaitAsync(Guard);
            try{await run.WaitAsync(Guard);}
            catch(TimeoutException){}
        }
    }

    [Test]
    public void OneBudget_CancellationBetweenGroupsStartsNoNewWorker()
    {
        using var deadline=new CancellationTokenSource();
        var laterCalls=0;
        // Group "one" has no clients, and its dispose cancels the deadline between groups. The
        // test expects a TimeoutException, with neither group "two"'s close nor the final callback
        // ever invoked.
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{
            Relay("one",null,null,deadline.Cancel),
            Relay("two",new[]{Client("client",_=>{
                laterCalls++;return Task.CompletedTask;})})},
            ()=>laterCalls++);

        Assert.ThrowsAsync<TimeoutException>(()=>cleanup.RunAsync(deadline.Token));
        Assert.That(laterCalls,Is.Zero);
    }

    [Test]
    public void DeadlineAlreadyCancelled_FailsWithTimeoutAndStartsNoStep()
    {
        var calls=0;
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{Relay("relay",
            dispose:()=>calls++)},()=>calls++);

        // A token that is already cancelled must surface as TimeoutException, not
        // OperationCanceledException, and no dispose step may run.
        Assert.ThrowsAsync<TimeoutException>(()=>cleanup.RunAsync(new CancellationToken(true)));
        Assert.That(calls,Is.Zero);
    }

    [Test]
    public void MultipleCleanupErrors_AllPreservedAndOtherGroupsReleased()
    {
        var otherDisposed=false;
        void ClientDispose()
        {
            throw new Exception("client-fault");
        }
        void RelayDispose()
        {
            throw new Exception("relay-fault");
        }
        void UdpDispose()
        {
            throw new Exception("udp-fault");
        }
        // Group "one" faults in close, abort, client dispose and relay dispose, and the final
        // callback faults too. All five messages must appear in one AggregateException, and group
        // "two" must still be disposed.
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{
            Relay("one",new[]{Client("client",close:_=>
                throw new Exception("close-fault"),
                abort:()=>throw new Exception("abort-fault"),
                dispose:ClientDispose)},null,RelayDispose),
            Relay("two",Array.Empty<WebSocketRelayLaunchSecretCleanup.Client>(),
                dispose:()=>otherDisposed=true)},
            UdpDispose);

        var error=Assert.ThrowsAsync<AggregateException>(()=>cleanup.RunAsync(CancellationToken.None));
        foreach(var text in new[]{"close-fault","abort-fault","client-fault",
            "relay-fault","udp-fault"})
        {
            Assert.That(error!.ToString(),Does.Contain(text));
        }
        Assert.That(otherDisposed,Is.True);
    }

    [Test]
    public void BodyAndCleanupFailure_BothVisibleInNUnitResult()
    {
        // A Guid in the assembly name keeps each emitted probe assembly distinct; Run access keeps
        // it in memory only.
        var assembly=System.Reflection.Emit.AssemblyBuilder.DefineDynamicAssembly(
            new System.Reflection.AssemblyName("CleanupProbe"+Guid.NewGuid().ToString("N")),
            System.Reflection.Emit.AssemblyBuilderAccess.Run);
        var module=assembly.DefineDynamicModule("probe");
        var type=module.DefineType("Probe",System.Reflection.TypeAttributes.Public);
        // Defines a public parameterless instance method that carries the given attribute. Its IL
        // calls this class's static method of the same name and returns the result, so the
        // teardown hands NUnit the Task from ProbeCleanup.
        void Method(string name,Type attribute,Type returns)
        {
            var method=type.DefineMethod(name,System.Reflection.MethodAttributes.Public,returns,Type.EmptyTypes);
            method.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(
                attribute.GetConstructor(Type.EmptyTypes)!,Array.Empty<object>()));
            var il=method.GetILGenerator();
            // GetMethod(name) finds only public methods, which is why ProbeBody and ProbeCleanup
            // are public.
            il.Emit(System.Reflection.Emit.OpCodes.Call,typeof(WebSocketRelayLaunchSecretCleanupTests)
                .GetMethod(name)!);
            il.Emit(System.Reflection.Emit.OpCodes.Ret);
        }
        type.SetCustomAttribute(new System.Reflection.Emit.CustomAttributeBuilder(
            typeof(NUnit.Framework.TestFixtureAttribute).GetConstructor(Type.EmptyTypes)!,
            Array.Empty<object>()));
        Method("ProbeBody",typeof(NUnit.Framework.TestAttribute),typeof(void));
        Method("ProbeCleanup",typeof(NUnit.Framework.TearDownAttribute),typeof(Task));
        type.CreateType();
        var runner=new NUnit.Framework.Api.NUnitTestAssemblyRunner(new DynamicProbeBuilder());
        var loaded=runner.Load(assembly,new Dictionary<string,object>{["NumberOfTestWorkers"]=0});
        Assert.That(loaded!.TestCaseCount,Is.EqualTo(1));
        var result=runner.Run(NUnit.Framework.Internal.TestListener.NULL,
            NUnit.Framework.Internal.TestFilter.Empty);
        Assert.That(result.FailCount,Is.EqualTo(1));
        // The result tree is assembly, then fixture, then test. Single at each level confirms
        // exactly one fixture holding one test.
        var leaf=result.Children!.Single().Children!.Single();
        Assert.That(leaf.ResultState.Status,
            Is.EqualTo(NUnit.Framework.Interfaces.TestStatus.Failed));
        // Both canaries must appear in the message, so the cleanup's failure in teardown is
        // reported alongside the body's failure rather than replacing it.
        Assert.That(leaf.Message,Does.Contain("body-canary").And.Contain("cleanup-canary"));
    }

    public static void ProbeBody()
    {
        NUnit.Framework.Assert.Fail("body-canary");
    }

    public static Task ProbeCleanup()
    {
        // No relays, so only the final callback runs. It throws, and the returned task carries
        // that fault into NUnit's teardown handling.
        return new WebSocketRelayLaunchSecretCleanup(Array.Empty<
            WebSocketRelayLaunchSecretCleanup.Relay>(),()=>
            throw new InvalidOperationException("cleanup-canary"))
            .RunAsync(CancellationToken.None);
    }

    [Test]
    public async Task RepeatedCleanup_NoDoubleDispose()
    {
        var calls=0;
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{Relay("relay",
            dispose:()=>calls++)},()=>calls++);

        // A call made while the first run is pending must return the same task. A call after it
        // completes must not rerun any callbacks, so calls stays at 2: relay dispose plus the
        // final callback.
        var first=cleanup.RunAsync(CancellationToken.None);
        Assert.That(cleanup.RunAsync(CancellationToken.None),Is.SameAs(first));
        await first;
        await cleanup.RunAsync(CancellationToken.None);

        Assert.That(calls,Is.EqualTo(2));
    }

    [Test]
    public async Task ConnectOrStartFailure_ReleasesCreatedResourcesAndEmptyRelay()
    {
        var calls=new ConcurrentQueue<string>();
        // A relay with no clients is still disposed. Groups are handled in the order given, and
        // the final callback comes last.
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{
            Relay("empty",Array.Empty<WebSocketRelayLaunchSecretCleanup.Client>(),
                dispose:()=>calls.Enqueue("empty")),
            Relay("failed-connect",new[]{Client("client",dispose:()=>calls.Enqueue("client"))},
                dispose:()=>calls.Enqueue("relay"))},
            ()=>calls.Enqueue("udp"));

        await cleanup.RunAsync(CancellationToken.None);
        Assert.That(calls.ToArray(),Is.EqualTo(new[]{"empty","client","relay","udp"}));
    }

    [Test]
    public void UnregisterFailure_SkipsUnsafeRelayDisposeButContinuesOtherGroup()
    {
        var calls=new ConcurrentQueue<string>();
        // Unregister of "bad" throws, so its relay dispose must be skipped, while "good" and the
        // final callback still run. The fault is collected into an AggregateException. The client
        // of "bad" uses the no-op dispose, so it never shows in calls.
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{
            Relay("bad",unregister:_=>throw new Exception("unregister-fault"),
                dispose:()=>calls.Enqueue("unsafe")),
            Relay("good",Array.Empty<WebSocketRelayLaunchSecretCleanup.Client>(),
                dispose:()=>calls.Enqueue("good"))},
            ()=>calls.Enqueue("udp"));

        var error=Assert.ThrowsAsync<AggregateException>(()=>cleanup.RunAsync(CancellationToken.None));
        Assert.That(error!.ToString(),Does.Contain("unregister-fault"));
        Assert.That(calls.ToArray(),Is.EqualTo(new[]{"good","udp"}));
    }

    [Test]
    public async Task Timeout_ReportsRemainingResourcesAndStopsBatch()
    {
        var entered=Signal();
        var calls=0;
        using var deadline=new CancellationTokenSource();
        // Unregister waits until the token is cancelled. After the test cancels, the
        // TimeoutException message must name the unregister step and the relay, client and udp
        // items still pending, and no dispose may have run.
        var cleanup=new WebSocketRelayLaunchSecretCleanup(new[]{Relay("relay",
            unregister:async token=>{entered.TrySetResult(true);
                await Task.Delay(Timeout.Infinite,token);},
            dispose:()=>calls++)},()=>calls++);

        var run=cleanup.RunAsync(deadline.Token);
        try
        {
            await entered.Task.WaitAsync(Guard);
            deadline.Cancel();
            var error=Assert.ThrowsAsync<TimeoutException>(async()=>await run.WaitAsync(Guard));
            Assert.That(error!.Message,
                Does.Contain("unregister").And.Contain("relay").And.Contain("client").And.Contain("udp"));
            Assert.That(calls,Is.Zero);
        }
        finally
        {
            // The delay observes this token, so WorkerCompletion can end cancelled. That
            // OperationCanceledException is expected and swallowed.
            deadline.Cancel();
            try{await cleanup.WorkerCompletion.WaitAsync(Guard);}
            catch(OperationCanceledException){}
            try{await run.WaitAsync(Guard);}
            catch(TimeoutException){}
        }
    }

    [Test]
    public async Task LateWorkerFault_ObservedAfterGateReleaseAndDrain()
    {
        using var gate=new ManualResetEventSlim();
        var entered=Signal();
        using var deadline=new CancellationTokenSource();
        // The final callback blocks on the gate and then throws. The run times out first, and once
        // the gate opens the fault must still surface through WorkerCompletion instead of being
        // lost.
        var cleanup=new WebSocketRelayLaunchSecretCleanup(Array.Empty<
            WebSocketRelayLaunchSecretCleanup.Relay>(),()=>
            {
                entered.TrySetResult(true);
                gate.Wait();
                throw new InvalidOperationException("late-fault");
            });
        var run=cleanup.RunAsync(deadline.Token);
        try
        {
            await entered.Task.WaitAsync(Guard);
            deadline.Cancel();
            Assert.ThrowsAsync<TimeoutException>(async()=>await run.WaitAsync(Guard));
        }
        finally
        {
            gate.Set();
            var error=Assert.ThrowsAsync<InvalidOperationException>(
                async()=>await cleanup.WorkerCompletion.WaitAsync(Guard));
            Assert.That(error!.Message,Is.EqualTo("late-fault"));
            try{await run.WaitAsync(Guard);}
            catch(TimeoutException){}
        }
    }
}
