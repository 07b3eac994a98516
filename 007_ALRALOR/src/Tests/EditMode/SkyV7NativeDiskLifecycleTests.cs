/*
 * NUnit edit-mode tests that drive a disk-backed cached native sky device through its lifecycle
 * against fake collaborators. The fake Device counts opens and builds, and the fake Gpu hands out
 * Commands and Save objects whose flags the tests flip to simulate GPU completion, storage failure
 * or a drained save. A typical test seeds committed entries in a per-test temp directory and
 * allocates cells. It polls OpenCached or Prepare until the status leaves Compiling, creates and
 * steps a job until Ready, then ends the job and awaits Gpu.Closed so the disk readers and writers
 * are closed before TearDown deletes the directory. Hit, miss and build counters prove whether a
 * result came from disk or from regeneration.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using Sky = ALRALOR.Game.SkyV7;
using SkyV7 = ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7NativeDiskLifecycleTests
    {
        /// <summary>
        /// Per-test cache directory; Setup only builds the path, so the directory exists only once
        /// the disk cache or a test creates it.
        /// </summary>
        private string root;
        [SetUp] public void Setup() { root = Path.Combine(Path.GetTempPath(), "u2-sky-life-" + Guid.NewGuid()); }
        /// <summary>
        /// Guarded because a test may never create the directory; the recursive delete removes
        /// every seeded or saved entry.
        /// </summary>
        [TearDown] public void Cleanup() { if (Directory.Exists(root)) Directory.Delete(root, true); }
        /// <summary>
        /// Derives fresh parameters on each call; a test that compares cache keys uses one instance
        /// for all of its devices.
        /// </summary>
        static SkyV7EngineParams Parameters() => SkyV7EngineParams.Derive(Sky.SkyV7NativeCalibrationWorkload.Input());

        /// <summary>
        /// Finds the six-argument constructor by reflection: native device, disk cache, background
        /// cache GPU, identity string, log callback and attenuation cache GPU. It fails with the
        /// message below when that overload is absent, then builds the device with identity
        /// "device" and no logger.
        /// </summary>
        private Sky.SkyV7CachedNativeDevice<object> R34Device(Device inner, Sky.SkyV7DiskCache disk, Gpu background, Gpu attenuation)
        {
            var constructor = typeof(Sky.SkyV7CachedNativeDevice<object>).GetConstructor(new[] {typeof(Sky.ISkyV7NativeDevice), typeof(Sky.SkyV7DiskCache), typeof(Sky.ISkyV7CacheGpu), typeof(string), typeof(Action<string>), typeof(Sky.ISkyV7CacheGpu)});
            Assert.That(constructor, Is.Not.Null, "R6: native R34 cache должен сохранять затенение вместе с фоном");
            return (Sky.SkyV7CachedNativeDevice<object>)constructor.Invoke(new object[] {inner, disk, background, "device", null, attenuation});
        }

        /// <summary>
        /// Writes and commits a zero-filled entry of PayloadBytes(size) bytes in chunks of at most
        /// 1 MiB. For example, a 2.5 MiB payload appends the reused 1 MiB chunk twice, then a fresh
        /// 0.5 MiB array, because AppendAsync takes the whole array. The using declaration disposes
        /// the writer after the commit.
        /// </summary>
        private static async Task SeedSmall(Sky.SkyV7DiskCache disk, string key, int size = 8)
        {
            using Sky.SkyV7DiskWriter writer = await disk.BeginWriteAsync(key, size);
            long left = Sky.SkyV7DiskCache.PayloadBytes(size); var chunk = new byte[(int)Math.Min(left, 1u << 20)];
            while (left > 0) { int n = (int)Math.Min(left, chunk.Length); await writer.AppendAsync(n == chunk.Length ? chunk : new byte[n]); left -= n; }
            await writer.CommitAsync();
        }

        /// <summary>
        /// The four inputs all get background entries, but only the three neighbours get
        /// attenuation entries. After a simulated restart, the complete pairs must prime as hits
        /// and "own" must be the only miss.
        /// </summary>
        [Test] public async Task DemoRestartPrimesCompletePairsBeforeRebuildingTheIncompleteOwnSector()
        {
            var disk = new Sky.SkyV7DiskCache(root);
            var device = R34Device(new Device(), disk, new Gpu(), new Gpu());
            device.Allocate(8, SkyV7.SkyCellFormat.Rgba16F);
            string[] inputs = {"own","east","north","south"};
            var parameters = Parameters();
            foreach (string input in inputs)
            {
                string background = device.CacheKey(input, parameters);
                await SeedSmall(disk, background);
                // The attenuation key is derived from the background key under the
                // "native-r34-att-v1" name, so each background has exactly one attenuation
                // partner.
                if (input != "own") await SeedSmall(disk, Sky.SkyV7DiskCache.Key("native-r34-att-v1", background));
            }
            // Releasing the first device and opening a new SkyV7DiskCache on the same root stands
            // for a process restart that has only the files on disk.
            device.Release();
            var restart = new Sky.SkyV7DiskCache(root);
            var cached = R34Device(new Device(), restart, new Gpu(), new Gpu());
            cached.Allocate(8, SkyV7.SkyCellFormat.Rgba16F);
            for (int frame = 0; frame < 1000; ++frame)
            {
                bool complete = true;
                // The &= operator evaluates PrimeRead for every input on every pass, unlike &&, so
                // no input stops priming once an earlier one reports incomplete.
                foreach (string input in inputs) complete &= cached.PrimeRead(input, parameters);
                if (complete) break; await Task.Delay(1);
            }
            // ReadAttempts is checked again after OpenCached, which proves that opening reuses the
            // primed reads and adds no new file reads.
            Assert.That(restart.Session.ReadAttempts, Is.EqualTo(8));
            foreach (string input in inputs)
                Assert.That(cached.OpenCached(input, parameters.LookKey, parameters), Is.EqualTo(SkyV7.SkyEngineStatus.Ready));
            Assert.That(cached.Misses, Is.EqualTo(1));
            Assert.That(cached.Hits, Is.EqualTo(3));
            Assert.That(restart.Session.ReadAttempts, Is.EqualTo(8));
            cached.Release();
        }

        /// <summary>
        /// Only the background half is seeded under the new identity, so OpenCached must treat it
        /// as a miss and rebuild. The legacy four-argument device shares the inner device and disk
        /// but must produce a different key.
        /// </summary>
        [Test] public async Task R34CacheRejectsBackgroundWithoutAttenuationAndUsesNewIdentity()
        {
            var disk=new Sky.SkyV7DiskCache(root);
            var inner=new Device();var cached=R34Device(inner,disk,new Gpu{ExpectedSize=8},new Gpu{ExpectedSize=8});
            var legacy=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,new Gpu(),"device");
            cached.Allocate(8,SkyV7.SkyCellFormat.Rgba16F);legacy.Allocate(8,SkyV7.SkyCellFormat.Rgba16F);
            var p=Parameters();
            string identity=cached.CacheKey("input",p);
            Assert.That(identity,Is.Not.EqualTo(legacy.CacheKey("input",p)));
            await SeedSmall(disk,identity);
            var state=SkyV7.SkyEngineStatus.Compiling;
            // Polls up to 1000 times and delays only while the status is still Compiling, so a
            // Ready or failed status exits at once.
            for(int i=0;i<1000&&state==SkyV7.SkyEngineStatus.Compiling;i++){state=cached.OpenCached("input",p.LookKey,p);if(state==SkyV7.SkyEngineStatus.Compiling)await Task.Delay(1);}
            Assert.That(state,Is.EqualTo(SkyV7.SkyEngineStatus.Ready));
            Assert.That(cached.Hits,Is.Zero);Assert.That(cached.Misses,Is.EqualTo(1));
            cached.Close("input");cached.Release();
        }

        /// <summary>
        /// Both halves are seeded at size 1024 to match ExpectedSize, which Gpu.Warm and Gpu.Load
        /// assert. The job must stay Running while only the background upload is done, and reach
        /// Ready only after both uploads complete, with no inner build.
        /// </summary>
        [Test] public async Task R34CacheHitWaitsForBothUploadsWithoutBuildingAgain()
        {
            var disk=new Sky.SkyV7DiskCache(root);
            var inner=new Device();var background=new Gpu{ExpectedSize=1024};var attenuation=new Gpu{ExpectedSize=1024};
            var cached=R34Device(inner,disk,background,attenuation);
            var adapter=new Sky.SkyV7NativeBackendAdapter(cached,()=>0);
            var p=Parameters();
            Assert.That(adapter.AllocateCells(1024,SkyV7.SkyCellFormat.Rgba16F),Is.True);
            string identity=cached.CacheKey("input",p);
            await SeedSmall(disk,identity,1024);
            await SeedSmall(disk,Sky.SkyV7DiskCache.Key("native-r34-att-v1",identity),1024);
            adapter.OpenEngine("input",p.LookKey,p);
            var state=SkyV7.SkyEngineStatus.Compiling;var frame=0;
            // BeginFrame runs before each EngineStatus read so that the adapter advances its
            // asynchronous cache work between polls; the frame cap of 1000 bounds a stuck open.
            while(state==SkyV7.SkyEngineStatus.Compiling && frame<1000){await Task.Delay(1);adapter.BeginFrame(++frame,12);state=adapter.EngineStatus("input");}
            Assert.That(state,Is.EqualTo(SkyV7.SkyEngineStatus.Ready));
            adapter.WarmEngine("input",1024,128);
            int left;
            // Prewarm steps continue until no work remains, with about ten extra frames allowed
            // past the open loop.
            do{adapter.BeginFrame(++frame,12);left=adapter.PrewarmStep("input",0);}while(left>0 && frame<1010);
            Assert.That(left,Is.Zero);
            int job=adapter.StartJob("input",0,1,4,0);
            Assert.That(job,Is.GreaterThan(0));
            // Gpu.Load stores its opening task in Opened, so these awaits return once both disk
            // readers have been opened.
            await background.Opened;await attenuation.Opened;
            background.Commands.Complete=true;
            for(int i=0;i<8;i++){adapter.BeginFrame(++frame,12);Assert.That(adapter.StepJob(job),Is.EqualTo(SkyV7.SkyJobState.Running));}
            // The existing message says that a background alone is not a complete R34 set.
            Assert.That(adapter.IsReady(0,1),Is.False,"один фон не является полным набором Р34");
            attenuation.Commands.Complete=true;
            SkyV7.SkyJobState result=SkyV7.SkyJobState.Running;
            for(int i=0;i<8&&result==SkyV7.SkyJobState.Running;i++){adapter.BeginFrame(++frame,12);result=adapter.StepJob(job);}
            Assert.That(result,Is.EqualTo(SkyV7.SkyJobState.Ready));
            Assert.That(inner.Builds,Is.Zero);
            adapter.FinishJob(job);adapter.ReleaseCells();
            // Ending the job disposes both Commands, whose Close hooks rebind Closed to the reader
            // CloseAsync continuations awaited here.
            await background.Closed;await attenuation.Closed;
        }

        /// <summary>
        /// Nothing is seeded, so the job builds through the fake device, whose commands are already
        /// Complete, and then saves both halves. The expected 5 ms upload time is background
        /// UploadMs 2 plus attenuation UploadMs 3.
        /// </summary>
        [Test] public async Task R34ColdReadySavesBothHalvesAndPinsCellUntilBothSavesDrain()
        {
            var disk=new Sky.SkyV7DiskCache(root);var inner=new Device();
            var background=new Gpu{ExpectedSize=1024,UploadMs=2};var attenuation=new Gpu{ExpectedSize=1024,UploadMs=3};
            var cached=R34Device(inner,disk,background,attenuation);
            var adapter=new Sky.SkyV7NativeBackendAdapter(cached,()=>0);
            var p=Parameters();
            Assert.That(adapter.AllocateCells(1024,SkyV7.SkyCellFormat.Rgba16F),Is.True);
            int frame=await Prepare(adapter,p);
            int job=adapter.StartJob("input",0,1,4,0);
            var state=SkyV7.SkyJobState.Running;
            for(int i=0;i<8&&state==SkyV7.SkyJobState.Running;i++){adapter.BeginFrame(++frame,12);state=adapter.StepJob(job);}
            Assert.That(state,Is.EqualTo(SkyV7.SkyJobState.Ready));
            Assert.That(background.SaveCalls,Is.EqualTo(1));
            Assert.That(attenuation.SaveCalls,Is.EqualTo(1));
            Assert.That(cached.CacheIo.UploadWallMs,Is.EqualTo(5),"R9: upload timing включает фон и ATT");
            // Оба save-а остаются владельцами ячейки, пока их записи
            // не закрыты; до этого RT нельзя переиспользовать.
            Assert.That(cached.CanReplaceCell(0),Is.False);
            // Setting Complete clears GpuPending; Pump lets the device finish that save, and
            // disposing it rebinds Closed to the writer close awaited here.
            background.Saved.Complete=true;adapter.Pump();await background.Closed;
            Assert.That(cached.CanReplaceCell(0),Is.False,"ATT-save всё ещё владеет ячейкой");
            attenuation.Saved.Complete=true;adapter.Pump();await attenuation.Closed;
            Assert.That(cached.CanReplaceCell(0),Is.True);
            adapter.FinishJob(job);adapter.ReleaseCells();
        }
        /// <summary>
        /// Same chunked write as SeedSmall, but the size is fixed at 2048 to match the default
        /// Gpu.ExpectedSize that Warm and Load assert.
        /// </summary>
        private static async Task Seed(Sky.SkyV7DiskCache disk,string key)
        {
            Sky.SkyV7DiskWriter writer=await disk.BeginWriteAsync(key,2048);long remaining=Sky.SkyV7DiskCache.PayloadBytes(2048);var b=new byte[1048576];
            while(remaining>0){int n=(int)Math.Min(remaining,b.Length);await writer.AppendAsync(n==b.Length?b:new byte[n]);remaining-=n;}
            await writer.CommitAsync();
        }
        /// <summary>
        /// Opens "input", polls status with 1 ms delays until it leaves Compiling, then warms and
        /// prewarm steps to zero. It returns the last frame number; the optional start frame lets a
        /// caller continue after earlier frames so frame numbers keep increasing.
        /// </summary>
        private static async Task<int> Prepare(Sky.SkyV7NativeBackendAdapter adapter,SkyV7EngineParams p,int frame=0)
        {
            adapter.OpenEngine("input",p.LookKey,p);
            SkyV7.SkyEngineStatus state;
            // The do-while runs at least one BeginFrame before the first status read.
            do{await Task.Delay(1);adapter.BeginFrame(++frame,12);state=adapter.EngineStatus("input");}while(state==SkyV7.SkyEngineStatus.Compiling&&frame<5000);
            Assert.That(state,Is.EqualTo(SkyV7.SkyEngineStatus.Ready));
            adapter.WarmEngine("input",1024,128);int left;
            do{adapter.BeginFrame(++frame,12);left=adapter.PrewarmStep("input",0);}while(left>0&&frame<5010);
            Assert.That(left,Is.Zero);
            return frame;
        }

        /// <summary>
        /// A session gate blocks foreign "read" operations while the flag is set, holding
        /// Session.Gate. A second job on cell 0 must then wait for its reader without stalling the
        /// queue, while the already-loaded job on cell 1 still issues its upload.
        /// </summary>
        [Test] public void DeferredCacheUpload_ReaderLeaseWaitDoesNotBlockAnotherReadyCell()
        {
            using ManualResetEventSlim held=new ManualResetEventSlim();using ManualResetEventSlim release=new ManualResetEventSlim();
            int block=0;
            // The callback runs on the reader's thread. It signals held once a blocked read is
            // inside the gate, then waits up to 10 seconds for release, so a hang becomes a
            // TimeoutException instead of a stuck test.
            var gate=new Sky.SkyV7CacheSession(op=>{if(op=="read" && Volatile.Read(ref block)!=0){held.Set();if(!release.Wait(TimeSpan.FromSeconds(10)))throw new TimeoutException("Read gate release");}});
            var disk=new Sky.SkyV7DiskCache(root,null,gate);
            var io=new Gpu{ExpectedSize=8};
            var cached=new Sky.SkyV7CachedNativeDevice<object>(new Device(),disk,io,"device");
            var p=Parameters();cached.Allocate(8,SkyV7.SkyCellFormat.Rgba16F);
            // The test is synchronous, so every task wait goes through WaitBounded instead of
            // await.
            var opening=disk.BeginWriteAsync(cached.CacheKey("input",p),8);WaitBounded(opening);
            using(var writer=opening.Result){WaitBounded(writer.AppendAsync(new byte[(int)Sky.SkyV7DiskCache.PayloadBytes(8)]));WaitBounded(writer.CommitAsync());}
            var status=SkyV7.SkyEngineStatus.Compiling;
            for(int i=0;i<1000&&status==SkyV7.SkyEngineStatus.Compiling;i++){status=cached.OpenCached("input",p.LookKey,p);if(status==SkyV7.SkyEngineStatus.Compiling)WaitBounded(Task.Delay(1));}
            Assert.That(status,Is.EqualTo(SkyV7.SkyEngineStatus.Ready));
            var budget=new Sky.SkyV7FrameBudget(()=>0);var queue=new Sky.SkyV7UnityQueue(budget,4,2);
            var support=cached.CreateJob("input",1,1,budget);
            // Each Load call overwrites Gpu.Commands, so the support job's commands are captured
            // here before the second CreateJob replaces them.
            WaitBounded(io.Opened);var commands=io.Commands;Task<Sky.SkyV7DiskReader> secondRead=null;Sky.ISkyV7JobCommands self=null;
            Sky.SkyV7UnityJob primary=null,held2=null;
            try{
                // Volatile.Write makes the flag visible to the gate callback running on another
                // thread.
                Volatile.Write(ref block,1);
                // First foreign file read holds Session.Gate.
                secondRead=disk.ReadAsync(Sky.SkyV7DiskCache.Key("held-read"),8);Assert.That(held.Wait(TimeSpan.FromSeconds(10)),Is.True);
                self=cached.CreateJob("input",0,2,budget);
                Assert.That(io.Opened.IsCompleted,Is.False,"Real retained reader Fork waits on the held Session.Gate");
                // Stepping held2 must return even though its reader open is parked on the gate;
                // PendingCount zero then shows that nothing is left queued behind it.
                held2=queue.Start(self,0,2);primary=queue.Start(support,1,1);budget.BeginFrame(0,4);held2.Step();
                Assert.That(queue.PendingCount,Is.Zero);primary.Step();Assert.That(commands.Issued,Is.True,"Typed no-issue must survive the actual cached-device wrapper");
            }
            finally{release.Set();if(secondRead!=null)WaitBounded(secondRead);held2?.Cancel();commands.Complete=true;queue.Pump();primary?.Cancel();if(self!=null){cached.EndJob(self);WaitBounded(io.Closed);}cached.EndJob(support);WaitBounded(io.Closed);cached.Release();}
        }

        /// <summary>
        /// No entry exists, so OpenCached misses, and Warm and Ready put a result in cell 0. The
        /// finally block completes io.Saved, so a save of cell 0 is expected to be pending while
        /// the tests run. That save must block a job on cell 0 but not a job on cell 1.
        /// </summary>
        [Test] public async Task ResidentCells_ForeignSaveDoesNotBlockAnotherRt_ButOwnSaveStillBlocks()
        {
            var inner=new Device();var io=new Gpu{ExpectedSize=8};var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"resident");
            var p=Parameters();cached.Allocate(8,SkyV7.SkyCellFormat.Rgba16F);
            var status=SkyV7.SkyEngineStatus.Compiling;
            // This loop has no iteration cap and relies on the miss path reaching a non-Compiling
            // status.
            while(status==SkyV7.SkyEngineStatus.Compiling){status=cached.OpenCached("input",p.LookKey,p);await Task.Delay(1);}
            cached.Warm("input",8,8);cached.Ready("input",0);
            var sprTouch=new Sky.SkyV7FrameBudget(()=>0);cached.BeginFrame(sprTouch);
            var own=cached.CreateJob("input",0,1,sprTouch);
            var other=cached.CreateJob("input",1,2,sprTouch);
            try
            {
                Assert.That(own.TrySubmit(out _),Is.False);
                bool allowed=other.TrySubmit(out long ticket);
                Assert.That(allowed,Is.True,"Disk save owns only its source RT, not every resident cell.");
                // A ticket is polled and retired only after a successful submit, so no unissued
                // ticket is retired.
                if(allowed){other.Poll(ticket);other.Retire(ticket);}
            }
            finally{cached.EndJob(own);cached.EndJob(other);io.Saved.Complete=true;cached.Pump();await io.Closed;cached.Release();}
        }

        /// <summary>
        /// A seeded entry is admitted as a hit, then its storage is marked failed before the first
        /// submit. The device must fall back to one inner build, log a line with the cold-fallback
        /// prefix and keep the session enabled.
        /// </summary>
        [Test] public async Task R17_DiskAdmissionFallbackReportsColdAndKeepsCacheAlive()
        {
            var inner=new Device();var io=new Gpu{ExpectedSize=8};var disk=new Sky.SkyV7DiskCache(root);
            var messages=new System.Collections.Generic.List<string>();
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"device",messages.Add);
            var p=Parameters();cached.Allocate(8,SkyV7.SkyCellFormat.Rgba16F);
            var writer=await disk.BeginWriteAsync(cached.CacheKey("input",p),8);
            await writer.AppendAsync(new byte[(int)Sky.SkyV7DiskCache.PayloadBytes(8)]);
            await writer.CommitAsync();
            var status=SkyV7.SkyEngineStatus.Compiling;
            while(status==SkyV7.SkyEngineStatus.Compiling){status=cached.OpenCached("input",p.LookKey,p);await Task.Delay(1);}
            cached.Warm("input",8,8);
            var commands=cached.CreateJob("input",0,1,new Sky.SkyV7FrameBudget(()=>0));
            await io.Opened;
            // io.Commands is the Commands created by Load for this job; setting StorageFailedValue
            // makes its TrySubmit return false without issuing.
            io.Commands.StorageFailedValue=true;commands.TrySubmit(out _);
            Assert.That(inner.Builds,Is.EqualTo(1));
            Assert.That(disk.Session.Disabled,Is.False);
            Assert.That(messages.Exists(m=>m.StartsWith("native-disk-cache cold-fallback ")),Is.True);
            cached.EndJob(commands);await io.Closed;cached.Release();
        }


        /// <summary>
        /// Two warm-and-load rounds on cell 0, for generations 1 and 2, each open and close an
        /// upload. The session must record a single read attempt, meaning uploads reuse the reader
        /// validated at admission.
        /// </summary>
        [Test] public async Task R17_EngineAdmissionAndRepeatedUploadsUseOneReaderAndValidation()
        {
            var inner=new Device();var io=new Gpu{ExpectedSize=8};var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"device");
            var p=Parameters();cached.Allocate(8,SkyV7.SkyCellFormat.Rgba16F);
            var writer=await disk.BeginWriteAsync(cached.CacheKey("input",p),8);
            await writer.AppendAsync(new byte[(int)Sky.SkyV7DiskCache.PayloadBytes(8)]);
            await writer.CommitAsync();
            var status=SkyV7.SkyEngineStatus.Compiling;
            while(status==SkyV7.SkyEngineStatus.Compiling){status=cached.OpenCached("input",p.LookKey,p);await Task.Delay(1);}
            for(int image=0;image<2;++image)
            {
                cached.Warm("input",8,8);var commands=cached.CreateJob("input",0,image+1,new Sky.SkyV7FrameBudget(()=>0));
                await io.Opened;cached.EndJob(commands);await io.Closed;
            }
            Assert.That(disk.Session.ReadAttempts,Is.EqualTo(1),"No second file reader/hash under the gate after admission.");
            cached.Release();
        }

        /// <summary>
        /// Ends the load job at different points. Stage 0 ends it right after CreateJob; stage 1
        /// ends it after the reader opens; stages 2 and 3 end it after a full submit, poll and
        /// retire, and differ only in generation. Afterwards a fresh read of the same key must
        /// succeed, which shows that the job released the file.
        /// </summary>
        [TestCase(0),TestCase(1),TestCase(2),TestCase(3)]
        public async Task R17_CancelLoadStagesDrainOwnerAndAllowSameFileRead(int stage)
        {
            var inner=new Device();var io=new Gpu{ExpectedSize=8};
            var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"device");
            var p=Parameters();cached.Allocate(8,SkyV7.SkyCellFormat.Rgba16F);
            string key=cached.CacheKey("input",p);
            var writer=await disk.BeginWriteAsync(key,8);
            await writer.AppendAsync(new byte[(int)Sky.SkyV7DiskCache.PayloadBytes(8)]); await writer.CommitAsync();
            var status=SkyV7.SkyEngineStatus.Compiling;
            while(status==SkyV7.SkyEngineStatus.Compiling){status=cached.OpenCached("input",p.LookKey,p);await Task.Delay(1);}
            cached.Warm("input",8,8);
            var commands=cached.CreateJob("input",0,stage+1,new Sky.SkyV7FrameBudget(()=>0));
            if(stage>0)await io.Opened;
            if(stage>1)
            {
                Assert.That(commands.TrySubmit(out long ticket),Is.True);
                // Poll reflects only the Complete flag, so the same ticket reads Pending and then
                // Complete once the flag is set.
                Assert.That(commands.Poll(ticket),Is.EqualTo(Sky.SkyV7GpuCompletion.Pending));
                io.Commands.Complete=true;
                Assert.That(commands.Poll(ticket),Is.EqualTo(Sky.SkyV7GpuCompletion.Complete));
                commands.Retire(ticket);
            }
            cached.EndJob(commands);await io.Closed;
            // Reading the same key succeeds only after the job's reader has been closed; the
            // reader is closed again here so Release and TearDown see no open file.
            var next=await disk.ReadAsync(key,8);Assert.That(next,Is.Not.Null);await next.CloseAsync();
            Assert.That(disk.Session.Disabled,Is.False);cached.Release();
        }

        /// <summary>
        /// The first OpenCached finds no entry and counts a miss. The entry is committed
        /// afterwards, and CreateJob must still load it from disk, with no build, one Load and one
        /// Warm, instead of generating the sky a second time.
        /// </summary>
        [Test] public async Task NewlyCommittedSkyAfterInitialMissIsLoadedWithoutSecondGeneration()
        {
            var inner=new Device();var io=new Gpu{ExpectedSize=8};
            var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"same-device");
            var p=Parameters();cached.Allocate(8,SkyV7.SkyCellFormat.Rgba16F);
            var status=SkyV7.SkyEngineStatus.Compiling;
            for(int i=0;i<100&&status==SkyV7.SkyEngineStatus.Compiling;i++){status=cached.OpenCached("input",p.LookKey,p);await Task.Delay(1);}
            Assert.That(status,Is.EqualTo(SkyV7.SkyEngineStatus.Ready));
            Assert.That(cached.Misses,Is.EqualTo(1));
            cached.Warm("input",8,8);
            var writer=await disk.BeginWriteAsync(cached.CacheKey("input",p),8);
            await writer.AppendAsync(new byte[(int)Sky.SkyV7DiskCache.PayloadBytes(8)]);
            await writer.CommitAsync();
            var commands=cached.CreateJob("input",0,1,new Sky.SkyV7FrameBudget(()=>0));
            // The existing message says that an initial miss does not forbid a later read of a sky
            // saved successfully under R21.
            Assert.That(inner.Builds,Is.Zero,"Начальный miss не запрещает позднее чтение успешно сохранённого R21-неба.");
            Assert.That(io.Commands,Is.Not.Null);
            Assert.That(io.WarmCalls,Is.EqualTo(1));
            cached.EndJob(commands);await io.Closed;cached.Release();
        }


        /// <summary>
        /// A hit must open the inner device once but never build. The cell reports ready only for
        /// generation 9 and only after the upload commands complete. After ReleaseCells and the
        /// reader close, the inner device must be deallocated.
        /// </summary>
        [Test] public async Task CacheHitSkipsGenerationAndPublishesOnlyAfterUploadCompletion()
        {
            var inner=new Device();var io=new Gpu();
            var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"generator|api|gpu|driver");
            var adapter=new Sky.SkyV7NativeBackendAdapter(cached,()=>0);
            var p=Parameters();
            Assert.That(adapter.AllocateCells(1024,SkyV7.SkyCellFormat.Rgba16F),Is.True);
            await Seed(disk,cached.CacheKey("input",p));
            int frame=await Prepare(adapter,p);
            int job=adapter.StartJob("input",0,9,4,0);
            await io.Opened;
            adapter.BeginFrame(++frame,12);
            Assert.That(adapter.StepJob(job),Is.EqualTo(SkyV7.SkyJobState.Running));
            Assert.That(adapter.IsReady(0,9),Is.False);
            Assert.That(inner.Opens,Is.EqualTo(1));
            io.Commands.Complete=true;adapter.BeginFrame(++frame,12);
            Assert.That(adapter.StepJob(job),Is.EqualTo(SkyV7.SkyJobState.Ready));
            Assert.That(adapter.IsReady(0,9),Is.True);Assert.That(adapter.IsReady(0,8),Is.False);
            Assert.That(inner.Builds,Is.Zero);
            adapter.FinishJob(job);adapter.ReleaseCells();
            await io.Closed;
            Assert.That(inner.Allocated,Is.False);
        }
        /// <summary>
        /// The job is cancelled and cells released while the upload is issued but not retired. The
        /// inner device must stay allocated until the GPU completes and a pump drains it, and
        /// neither generation 1 nor any other state may be published.
        /// </summary>
        [Test] public async Task CancelledCacheUploadKeepsCellUntilGpuDrainAndNeverPublishes()
        {
            var inner=new Device();var io=new Gpu();
            var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"device");
            var adapter=new Sky.SkyV7NativeBackendAdapter(cached,()=>0);
            var p=Parameters();
            adapter.AllocateCells(1024,SkyV7.SkyCellFormat.Rgba16F);
            await Seed(disk,cached.CacheKey("input",p));
            int frame=await Prepare(adapter,p);
            int job=adapter.StartJob("input",0,1,4,0);
            await io.Opened;
            adapter.BeginFrame(++frame,12);adapter.StepJob(job);
            adapter.CancelJob(job);adapter.ReleaseCells();
            Assert.That(inner.Allocated,Is.True);
            Assert.That(adapter.IsReady(0,1),Is.False);
            io.Commands.Complete=true;adapter.BeginFrame(++frame,4);adapter.Pump();
            await io.Closed;
            Assert.That(inner.Allocated,Is.False);Assert.That(adapter.IsReady(0,1),Is.False);
        }


        /// <summary>
        /// A file with junk text sits where the entry for this key is expected, under the key plus
        /// ".sky". Loading must fail validation, rebuild once and save once, and the session must
        /// stay enabled so the entry can be rewritten.
        /// </summary>
        [Test] public async Task CorruptEntryRegeneratesAndCanBeRewrittenWithoutDisablingSession()
        {
            var inner=new Device();var io=new Gpu();
            var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"device");
            var adapter=new Sky.SkyV7NativeBackendAdapter(cached,()=>0);
            var p=Parameters();
            adapter.AllocateCells(1024,SkyV7.SkyCellFormat.Rgba16F);
            // Created explicitly because Setup only builds the path and the file is written
            // directly, not through the disk cache.
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root,cached.CacheKey("input",p)+".sky"),"corrupt");
            int frame=await Prepare(adapter,p);int job=adapter.StartJob("input",0,1,4,0);await io.Opened;
            adapter.BeginFrame(++frame,12);adapter.StepJob(job);
            adapter.BeginFrame(++frame,12);Assert.That(adapter.StepJob(job),Is.EqualTo(SkyV7.SkyJobState.Ready));
            Assert.That(inner.Builds,Is.EqualTo(1));Assert.That(io.SaveCalls,Is.EqualTo(1));
            io.Saved.Complete=true;adapter.Pump();await io.Closed;
            Assert.That(disk.Session.Disabled,Is.False);
            adapter.ReleaseCells();adapter.Pump();
            Assert.That(inner.Allocated,Is.False);
            await io.Closed;
        }


        /// <summary>
        /// After a cached generation 1 is published, the fake device reports lost resources. The
        /// adapter must revoke generation 1, and after restore a new generation 2 must be loaded
        /// from the cache with no build. Restore works because Device.Allocate clears Lost.
        /// </summary>
        [Test] public async Task LostCachedReadyIsRevokedAndRestoredThroughCacheInNewGeneration()
        {
            var inner=new Device();var io=new Gpu();
            var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"device");
            var adapter=new Sky.SkyV7NativeBackendAdapter(cached,()=>0);
            var p=Parameters();
            adapter.AllocateCells(1024,SkyV7.SkyCellFormat.Rgba16F);
            await Seed(disk,cached.CacheKey("input",p));
            int frame=await Prepare(adapter,p);int job=adapter.StartJob("input",0,1,4,0);
            await io.Opened;
            adapter.BeginFrame(++frame,12);adapter.StepJob(job);
            io.Commands.Complete=true;adapter.BeginFrame(++frame,12);
            Assert.That(adapter.StepJob(job),Is.EqualTo(SkyV7.SkyJobState.Ready));
            adapter.FinishJob(job);
            await io.Closed;
            inner.Lost=true;
            Assert.That(adapter.ContextLost,Is.True);
            Assert.That(adapter.IsReady(0,1),Is.False);
            Assert.That(adapter.RestoreAfterContextLoss(),Is.True);
            frame=await Prepare(adapter,p,frame);
            job=adapter.StartJob("input",0,2,4,0);await io.Opened;
            adapter.BeginFrame(++frame,12);adapter.StepJob(job);
            io.Commands.Complete=true;adapter.BeginFrame(++frame,12);Assert.That(adapter.StepJob(job),Is.EqualTo(SkyV7.SkyJobState.Ready));
            Assert.That(adapter.IsReady(0,1),Is.False);
            Assert.That(adapter.IsReady(0,2),Is.True);
            Assert.That(inner.Builds,Is.Zero);
            adapter.FinishJob(job);adapter.ReleaseCells();await io.Closed;
        }


        /// <summary>
        /// The entry file is deleted after admission but before the job starts. The upload must
        /// still complete from the reader validated at admission, without a rebuild, a save or a
        /// disabled session.
        /// </summary>
        [Test] public async Task EvictionBetweenHitAndUploadKeepsValidatedReaderWithoutRegeneration()
        {
            var inner=new Device();var io=new Gpu();
            var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"device");
            var adapter=new Sky.SkyV7NativeBackendAdapter(cached,()=>0);
            var p=Parameters();
            adapter.AllocateCells(1024,SkyV7.SkyCellFormat.Rgba16F);
            string key=cached.CacheKey("input",p);
            await Seed(disk,key);
            int frame=await Prepare(adapter,p);
            File.Delete(Path.Combine(root,key+".sky"));
            int job=adapter.StartJob("input",0,4,4,0);await io.Opened;
            // Complete is set before stepping, so the load finishes in the same step that issues
            // it.
            io.Commands.Complete=true;SkyV7.SkyJobState state=SkyV7.SkyJobState.Running;
            for(int i=0;i<6&&state==SkyV7.SkyJobState.Running;i++){adapter.BeginFrame(++frame,4);state=adapter.StepJob(job);}
            Assert.That(state,Is.EqualTo(SkyV7.SkyJobState.Ready));
            Assert.That(adapter.IsReady(0,4),Is.True);
            Assert.That(inner.Builds,Is.Zero);Assert.That(io.SaveCalls,Is.Zero);
            Assert.That(disk.Session.Disabled,Is.False);
            adapter.FinishJob(job);adapter.ReleaseCells();await io.Closed;
        }

        /// <summary>
        /// Storage fails after the upload has been issued. The job must keep Running and publish
        /// nothing until the issued GPU work completes and is retired; only then does it rebuild
        /// once and save the result.
        /// </summary>
        [Test] public async Task PartialUploadFailureDrainsThenRegeneratesWithoutPublishingPartialSky()
        {
            var inner=new Device();var io=new Gpu();
            var disk=new Sky.SkyV7DiskCache(root);
            var cached=new Sky.SkyV7CachedNativeDevice<object>(inner,disk,io,"device");
            var adapter=new Sky.SkyV7NativeBackendAdapter(cached,()=>0);
            var p=Parameters();
            adapter.AllocateCells(1024,SkyV7.SkyCellFormat.Rgba16F);
            string key=cached.CacheKey("input",p);
            await Seed(disk,key);
            int frame=await Prepare(adapter,p);int job=adapter.StartJob("input",0,7,4,0);await io.Opened;
            adapter.BeginFrame(++frame,4);Assert.That(adapter.StepJob(job),Is.EqualTo(SkyV7.SkyJobState.Running));
            io.Commands.StorageFailedValue=true;
            // StorageFailed does not change Pending once Issued is set, so the job must wait for
            // completion before it abandons the partial upload.
            adapter.BeginFrame(++frame,4);Assert.That(adapter.StepJob(job),Is.EqualTo(SkyV7.SkyJobState.Running));
            Assert.That(adapter.IsReady(0,7),Is.False);Assert.That(inner.Builds,Is.Zero);
            io.Commands.Complete=true;SkyV7.SkyJobState state=SkyV7.SkyJobState.Running;
            for(int i=0;i<6&&state==SkyV7.SkyJobState.Running;i++){adapter.BeginFrame(++frame,4);state=adapter.StepJob(job);}
            Assert.That(state,Is.EqualTo(SkyV7.SkyJobState.Ready));
            Assert.That(inner.Builds,Is.EqualTo(1));
            Assert.That(io.Commands.Retired,Is.True);
            Assert.That(io.SaveCalls,Is.EqualTo(1));
            io.Saved.Complete=true;adapter.Pump();await io.Closed;
            adapter.FinishJob(job);adapter.ReleaseCells();await io.Closed;
        }
        /// <summary>
        /// Fake native device. Open increments Opens and CreateJob increments Builds, returning
        /// commands that are already Complete so a build finishes as soon as it is submitted.
        /// Allocate sets Allocated and clears Lost, and Release clears Allocated whatever
        /// keepPrograms says.
        /// </summary>
        sealed class Device:Sky.ISkyV7NativeDevice,Sky.ISkyV7NativeCellResources<object>
        {
            public int Opens;public int Builds;public bool Allocated;public bool Lost;
            public bool Supported=>true;public bool ResourcesLost=>Lost;public bool HasPendingWork=>false;
            public void Pump(){}
            public bool Allocate(int size,SkyV7.SkyCellFormat format){Allocated=true;Lost=false;return true;}
            public void Release(bool keepPrograms=false){Allocated=false;}
            public int PreparePrograms()=>1;
            public double PrewarmGpuCostMs(string k) => 1;
            public double TouchGpuCostMs(string k) => 1;
            public bool Open(string k,string l,SkyV7EngineParams p){Opens++;return true;}
            public void Close(string k){}public void Warm(string k,int s,int t){}
            public void Touch(string k,int c){}public int Prewarm(string k,int c)=>0;
            public Sky.ISkyV7JobCommands CreateJob(string k,int c,int g,Sky.SkyV7FrameBudget b){Builds++;return new Commands{Complete=true};}
            public void EndJob(Sky.ISkyV7JobCommands c){}
            /// <summary>
            /// Reports two render textures while allocated and zero otherwise, which lets the cache
            /// see whether the inner device still holds GPU memory.
            /// </summary>
            public SkyV7.SkyResourceTally Tally(SkyV7.SkyResourceKind k)=>new SkyV7.SkyResourceTally(k==SkyV7.SkyResourceKind.RenderTexture&&Allocated?2:0,0);
            public object ReadCell(int c)=>this;public bool IsAlive(object r)=>Allocated;
        }
        /// <summary>
        /// Scriptable job commands shared by builds and cache loads. TrySubmit sets
        /// DeferredWithoutGpuWork and refuses while the opening is not ready, refuses without that
        /// flag when storage has failed, and otherwise issues ticket 1. Poll follows Complete,
        /// Retire sets Retired, and Dispose runs the Close hook.
        /// </summary>
        sealed class Commands:Sky.ISkyV7CacheLoad,Sky.ISkyV7JobCommands,IDisposable,Sky.ISkyV7DeferredSubmission
        {
            public bool Issued;public bool Complete;public bool Retired;
            /// <summary>
            /// Storage counts as failed when set by hand or when the opening task reports failure.
            /// </summary>
            public bool StorageFailed=>StorageFailedValue || OpeningFailed();
            public Func<bool> OpeningReady=()=>true;
            public Func<bool> OpeningFailed=()=>false;

            public bool StorageFailedValue;public Action Close;
            public bool Pending=>Issued && !Retired;
            public bool HasNext=>!Issued;
            public double Progress=>Issued?1:0;public bool DeferredWithoutGpuWork{get;private set;}
            public double GpuCostMs=>double.NaN;public double CpuCostMs=>.1;
            public bool TrySubmit(out long t){DeferredWithoutGpuWork=false;t=0;
                if(!OpeningReady()){DeferredWithoutGpuWork=true;return false;}
                if(StorageFailed) return false;Issued=true;t=1;return true;}
            public Sky.SkyV7GpuCompletion Poll(long t)=>Complete?Sky.SkyV7GpuCompletion.Complete:Sky.SkyV7GpuCompletion.Pending;
            public void Retire(long t)=>Retired=true;
            public void Dispose()=>Close?.Invoke();
        }
        /// <summary>
        /// Fake cache GPU. Load asserts the size, records the reader-opening task in Opened and
        /// builds Commands whose readiness and failure follow that task. Save counts calls and
        /// keeps the Save. Both Close hooks rebind Closed to the matching reader or writer close,
        /// so tests await the most recent one.
        /// </summary>
        sealed class Gpu:Sky.ISkyV7CacheGpu,IDisposable,Sky.ISkyV7CacheUploadMetrics
        {
            public Task Opened=Task.CompletedTask,Closed=Task.CompletedTask;
            public double UploadMs;public double UploadWallMs=>UploadMs;
            public int ExpectedSize=2048;
            public void Warm(int s)
            {
                WarmCalls++;Assert.That(s,Is.EqualTo(ExpectedSize));
            }
            /// <summary>
            /// An upload counts as pending from issue until retire, which mirrors Commands.Pending.
            /// </summary>
            public bool Faulted=>false;public bool UploadPending=>Commands!=null && Commands.Issued && !Commands.Retired;public SkyV7.SkyResourceTally Tally=>new SkyV7.SkyResourceTally(0,0);
            public void Dispose(){}
            public Sky.ISkyV7JobCommands Load(int c,int s,Task<Sky.SkyV7DiskReader> opening)
            {
                Assert.That(s,Is.EqualTo(ExpectedSize));
                // Opening fails when the task faults or yields no reader. The Close continuation
                // closes the reader only if opening ran to completion with a reader, and Unwrap
                // makes Closed complete after CloseAsync itself, not after the continuation is
                // scheduled.
                Opened=opening;Commands=new Commands{OpeningReady=()=>opening.IsCompleted,OpeningFailed=()=>opening.IsCompleted && (opening.IsFaulted || opening.Result==null),Close=()=>Closed=opening.ContinueWith(async t=>{if(t.Status==TaskStatus.RanToCompletion&&t.Result!=null)await t.Result.CloseAsync();}).Unwrap()};
                return Commands;
            }
            public Sky.ISkyV7CacheSave Save(int c,int s,Task<Sky.SkyV7DiskWriter> opening)
            {
                SaveCalls++;Saved=new Save{Close=()=>Closed=opening.ContinueWith(async t=>{if(t.Result!=null)await t.Result.CloseAsync();}).Unwrap()};return Saved;
            }
            public Commands Commands;public Save Saved;public int SaveCalls;public int WarmCalls;
        }
        /// <summary>
        /// Fake save whose GPU work stays pending until a test sets Complete; Pump and Abort do
        /// nothing, and Dispose runs the Close hook supplied by Gpu.Save.
        /// </summary>
        sealed class Save:Sky.ISkyV7CacheSave
        {
            public Action Close;public bool Complete{get;set;}public bool GpuPending=>!Complete;
            public void Pump(Sky.SkyV7FrameBudget b){}public void Abort(){}public void Dispose()=>Close();
        }
        /// <summary>
        /// Waits at most 10 seconds so a deadlock fails the test instead of hanging it; GetResult
        /// then rethrows a task fault as its original exception, not an AggregateException.
        /// </summary>
        internal static void WaitBounded(Task task)
        {
            Assert.That(task.Wait(TimeSpan.FromSeconds(10)),Is.True,"Bounded worker wait");task.GetAwaiter().GetResult();
        }
    }
}
