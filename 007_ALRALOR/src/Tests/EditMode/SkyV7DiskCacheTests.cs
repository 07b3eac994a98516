/*
  SkyV7DiskCacheTests — R7 v7: формат диска, публикация, демо-квота и локальность
  отказа R17.
*/
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7DiskCacheTests
    {
        /// <summary>
        /// Per-test temporary cache directory; a fresh GUID suffix keeps test runs from sharing
        /// files, and TearDown deletes it recursively.
        /// </summary>
        private string root;
        [SetUp] public void Setup() { root = Path.Combine(Path.GetTempPath(), "u2-sky-cache-" + Guid.NewGuid()); }
        [TearDown] public void Cleanup() { if (Directory.Exists(root)) Directory.Delete(root, true); }

        /// <summary>
        /// Builds a deterministic payload of exactly PayloadBytes(size) bytes where byte i is i %
        /// 251, so values run 0..250 and repeat every 251 bytes; because it is deterministic,
        /// separate Pixels(8) calls compare equal, which the round-trip assertions rely on.
        /// </summary>
        private static byte[] Pixels(int size) { return Enumerable.Range(0, (int)SkyV7DiskCache.PayloadBytes(size)).Select(i => (byte)(i % 251)).ToArray(); }

        /// <summary>
        /// Writes one complete resolution-8 entry (begin, append the full payload, commit); the
        /// non-null assert makes a quota or session refusal fail the calling test here rather than
        /// with a null reference later.
        /// </summary>
        private static async Task Write(SkyV7DiskCache cache, string key)
        {
            var writer = await cache.BeginWriteAsync(key, 8);
            Assert.That(writer, Is.Not.Null);
            await writer.AppendAsync(Pixels(8));
            await writer.CommitAsync();
        }

        /// <summary>
        /// Matches the exact exception type only, so a subclass such as FileNotFoundException does
        /// not satisfy an IOException expectation; Assert.Fail throws, so the final return null is
        /// only there to satisfy the compiler.
        /// </summary>
        private static async Task<TException> CaptureExceptionAsync<TException>(Func<Task> code) where TException:Exception
        {
            try { await code(); }
            catch (Exception error) when (error.GetType() == typeof(TException)) { return (TException)error; }
            catch (Exception error) { Assert.Fail($"Ожидалось исключение {typeof(TException).Name}, получено {error.GetType().Name}."); }
            Assert.Fail("Ожидалось исключение " + typeof(TException).Name + ".");
            return null;
        }
        /// <summary>
        /// The default limit grows to fit the requested working set, e.g. 8 entries of header plus
        /// a 2048 payload, while an explicitly passed limit of 1024 is left unchanged by
        /// ConfigureWorkingSet.
        /// </summary>
        [Test] public void DemoWorkingSetAccommodatesFourComplete2048PairsAndHonorsExplicitLimit()
        {
            var defaultCache = new SkyV7DiskCache(root);
            Assert.That(defaultCache.Limit, Is.EqualTo(SkyV7DiskCache.DefaultLimit));
            defaultCache.ConfigureWorkingSet(8, 2048);
            Assert.That(defaultCache.Limit, Is.EqualTo(8L * (SkyV7DiskCache.HeaderBytes + SkyV7DiskCache.PayloadBytes(2048))));
            var limited = new SkyV7DiskCache(root, 1024);
            limited.ConfigureWorkingSet(8, 2048);
            Assert.That(limited.Limit, Is.EqualTo(1024));
        }
        // v7.3: R17. Ожидание read-шлюза попадает в метрики только после его захвата;
        // само чтение при этом остаётся валидным.
        [Test] public void ReadGateMetrics_ContentionIsRecordedOnlyAfterAcquisition_AndReadStaysValid()
        {
            // Waits at most 10 seconds so a stuck worker fails the test instead of hanging it,
            // then GetResult rethrows the task's own exception rather than an AggregateException.
            Action<Task> Complete = (task) => { Assert.That(task.Wait(TimeSpan.FromSeconds(10)), Is.True, "Bounded cache worker wait"); task.GetAwaiter().GetResult(); };
            using (var held = new ManualResetEventSlim())
            using (var release = new ManualResetEventSlim())
            {
                int reads = 0;
                // The hook is called with an operation name; only the first "read" (Interlocked
                // makes this exact under concurrency) signals held and then blocks while the gate
                // is held, so every later read passes straight through.
                var session = new SkyV7CacheSession(operation =>
                {
                    if (operation == "read" && Interlocked.Increment(ref reads) == 1)
                    {
                        held.Set();
                        if (!release.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("Read gate release");
                    }
                });
                var cache = new SkyV7DiskCache(root, session: session);
                string key = SkyV7DiskCache.Key("gate-metrics"); byte[] pixels = Pixels(8);
                // The test method is synchronous, so each async cache step is driven to completion
                // through Complete before the next one starts.
                var write = cache.BeginWriteAsync(key, 8); Complete(write);
                using (var writer = write.Result) { Complete(writer.AppendAsync(pixels)); Complete(writer.CommitAsync()); }
                Task<SkyV7DiskReader> first = null, second = null;
                try
                {
                    first = cache.ReadAsync(key, 8);
                    // Once held is set, the first reader is inside the gate and stays there until
                    // release is set, which lets the second reader's contention be observed.
                    Assert.That(held.Wait(TimeSpan.FromSeconds(10)), Is.True);
                    double before = session.ReadGateWaitWallMs;
                    second = cache.ReadAsync(key, 8);
                    // Attempts reaching 2 shows the second reader has tried the gate; acquires
                    // staying at 1 and the unchanged wait time show that an unfinished wait is not
                    // counted.
                    Assert.That(SpinWait.SpinUntil(() => session.ReadGateAttempts == 2, TimeSpan.FromSeconds(10)), Is.True);
                    Assert.That(session.ReadGateAcquires, Is.EqualTo(1), "The second worker has attempted but cannot enter the held mutex");
                    Assert.That(session.ReadGateWaitWallMs, Is.EqualTo(before), "An unfinished wait is not fabricated as an acquired interval");
                    // Releasing the hook lets the first reader leave the gate, after which the
                    // second acquires it and adds its measured wait to ReadGateWaitWallMs.
                    release.Set(); Complete(first); Complete(second);
                    Assert.That(first.Result, Is.Not.Null); Assert.That(second.Result, Is.Not.Null);
                    Assert.That(session.ReadGateAcquires, Is.EqualTo(2));
                    Assert.That(session.ReadGateWaitWallMs, Is.GreaterThan(before), "No wall-time threshold: the synchronized contender contributes its actual wait");
                    // The payload read passes through the same gate once more, which is why
                    // attempts and acquires both move from 2 to 3.
                    var payload = first.Result.ReadAsync(pixels.Length); Complete(payload); Assert.That(payload.Result, Is.EqualTo(pixels));
                    Assert.That(session.ReadGateAttempts, Is.EqualTo(3));
                    Assert.That(session.ReadGateAcquires, Is.EqualTo(3));
                    Assert.That(session.Disabled, Is.False);
                }
                finally
                {
                    // Releases again in finally so that a failed assertion does not leave a worker
                    // blocked in the hook; each task is then completed before its reader is
                    // disposed.
                    release.Set();
                    if (first != null) { Complete(first); first.Result?.Dispose(); }
                    if (second != null) { Complete(second); second.Result?.Dispose(); }
                }
            }
        }
        // v7.2 R32a: удерживаемый читатель не блокирует повторное чтение того же файла после сохранения.
        [Test] public void R32_MonoRetainedReaderDoesNotBlockSameFileReadAfterSave()
        {
            Action<Task> Complete = (task) => { Assert.That(task.Wait(TimeSpan.FromSeconds(10)), Is.True, "Bounded cache worker wait expired."); task.GetAwaiter().GetResult(); };

            var cache = new SkyV7DiskCache(root);
            string key = SkyV7DiskCache.Key("mono-retained-reader");
            byte[] pixels = Pixels(8);

            var writeTask = cache.BeginWriteAsync(key, 8);
            Complete(writeTask);
            using (var writer = writeTask.GetAwaiter().GetResult())
            {
                Assert.That(writer, Is.Not.Null);
                Complete(writer.AppendAsync(pixels));
                Complete(writer.CommitAsync());
            }

            SkyV7DiskReader first = null;
            SkyV7DiskReader second = null;
            try
            {
                var firstReadTask = cache.ReadAsync(key, 8);
                Complete(firstReadTask);
                first = firstReadTask.GetAwaiter().GetResult();
                // FirstFailure is passed as the assertion message so a null reader reports the
                // cache's own recorded failure.
                Assert.That(first, Is.Not.Null, cache.Session.FirstFailure);
                // Opening the first reader validates the file once; the later open and both full
                // reads below must leave HashChecks at 1.
                Assert.That(cache.Session.HashChecks, Is.EqualTo(1));

                // The second reader is opened while the first is still held, so both leases are on
                // the same file at once.
                var secondReadTask = cache.ReadAsync(key, 8);
                Complete(secondReadTask);
                second = secondReadTask.GetAwaiter().GetResult();
                Assert.That(second, Is.Not.Null, cache.Session.FirstFailure);

                var firstBatchTask = first.ReadAsync(pixels.Length);
                Complete(firstBatchTask);
                Assert.That(firstBatchTask.GetAwaiter().GetResult(), Is.EqualTo(pixels));

                var secondBatchTask = second.ReadAsync(pixels.Length);
                Complete(secondBatchTask);
                Assert.That(secondBatchTask.GetAwaiter().GetResult(), Is.EqualTo(pixels));
                Assert.That(cache.Session.HashChecks, Is.EqualTo(1), "An unchanged retained file is validated once.");
                Assert.That(cache.Session.Disabled, Is.False);
                Assert.That(cache.Session.FirstFailure, Is.Null);
            }
            finally
            {
                second?.Dispose();
                first?.Dispose();
            }
        }

        /// <summary>
        /// Stage 0 closes before any read, stage 1 after a partial 8-byte read, and stage 2 after
        /// reading the whole payload.
        /// </summary>
        [TestCase(0), TestCase(1), TestCase(2)]
        public async Task R17_CancelledReaderAtEachStageDoesNotDisableSameFileRead(int stage)
        {
            var disk = new SkyV7DiskCache(root);
            string key = SkyV7DiskCache.Key("cancel"); await Write(disk, key);
            var reader = await disk.ReadAsync(key, 8);
            if (stage == 1) await reader.ReadAsync(8);
            if (stage == 2) await reader.ReadAsync(Pixels(8).Length);
            await reader.CloseAsync();
            // A read on a closed lease may fail with either exception type; both are tolerated
            // because the test checks only that the late work leaves the session usable.
            try { await reader.ReadAsync(8); }
            catch (ObjectDisposedException) { }
            catch (OperationCanceledException) { }
            Assert.That(disk.Session.Disabled, Is.False, "Late work of a cancelled lease must not disable storage.");
            var retry = await disk.ReadAsync(key, 8);
            Assert.That(retry, Is.Not.Null);
            Assert.That(await retry.ReadAsync(Pixels(8).Length), Is.EqualTo(Pixels(8)));
            await retry.CloseAsync();
        }

        // v7: один IOException при чтении фрагмента. Запись перестаёт считаться готовой,
        // но глобальная сессия жива и следующее чтение возможно.
        [Test] public async Task R17_OneFileReadFailureDoesNotDisableOtherEntriesOrNextRead()
        {
            bool fail = false;
            // Throws one IOException on the next "chunk-read" after fail is set and clears the
            // flag first, so later reads of the same key succeed.
            var session = new SkyV7CacheSession(op => { if (fail && op == "chunk-read") { fail = false; throw new IOException("one transfer"); } });
            var disk = new SkyV7DiskCache(root, session: session);
            string key = SkyV7DiskCache.Key("onefile"); await Write(disk, key);
            var reader = await disk.ReadAsync(key, 8);
            fail = true; await CaptureExceptionAsync<IOException>(() => reader.ReadAsync(8));
            await reader.CloseAsync();
            // After the failed transfer HasCommitted reports false, while the session stays
            // enabled and the same key can still be opened again.
            Assert.That(disk.HasCommitted(key), Is.False, "A failed entry cannot remain a ready-on-disk predicate.");
            Assert.That(session.Disabled, Is.False);
            var next = await disk.ReadAsync(key, 8);
            Assert.That(next, Is.Not.Null);
            await next.CloseAsync();
            // Writing an unrelated key confirms that other entries are still writable after the
            // single failure.
            await Write(disk, SkyV7DiskCache.Key("other"));
        }
        // v7: запрос с неверным разрешением отклоняет только эту запись; верный размер по-прежнему читается.
        [Test] public async Task R17_WrongResolutionIsEntryLocalAndCorrectSizeStillReads()
        { var disk=new SkyV7DiskCache(root); string key=SkyV7DiskCache.Key("size"); await Write(disk,key);
          // Asking for resolution 16 on an entry written at 8 yields null without disabling the
          // session; the correct size then opens normally.
          Assert.That(await disk.ReadAsync(key,16),Is.Null); Assert.That(disk.Session.Disabled,Is.False);
          var ok=await disk.ReadAsync(key,8); Assert.That(ok,Is.Not.Null); await ok.CloseAsync(); }
        [TestCase(false),TestCase(true)]
        public async Task R17_AccessDeniedOrActualDiskFullStopsSession(bool full)
        {
            // Every hook call throws: either an IOException carrying a specific HResult or an
            // UnauthorizedAccessException, and both cases are expected to disable the session.
            var session=new SkyV7CacheSession(_=>{ if(full) throw new IOException("full",unchecked((int)0x80070070)); throw new UnauthorizedAccessException(); });
            var disk=new SkyV7DiskCache(root,session:session); string key=SkyV7DiskCache.Key("fatal");
            Assert.That(await disk.BeginWriteAsync(key,8),Is.Null); Assert.That(session.Disabled,Is.True);
            // A second BeginWriteAsync on the disabled session returns null without increasing
            // WriteAttempts, so it does no write work.
            int count=session.WriteAttempts; Assert.That(await disk.BeginWriteAsync(key,8),Is.Null); Assert.That(session.WriteAttempts,Is.EqualTo(count));
        }
        // v7: неизменённый файл хэшируется один раз; изменение хранящегося файла делает запись
        // недоверенной.
        [Test] public async Task R17_UnchangedFileIsHashedOnce_ChangedFileIsNotTrusted()
        {
            var disk=new SkyV7DiskCache(root); string key=SkyV7DiskCache.Key("validation"); await Write(disk,key);
            // Two full reads of the unchanged file give HashChecks 1 and ReadBytes equal to twice
            // the payload length.
            for(int i=0;i<2;i++){ var r=await disk.ReadAsync(key,8); await r.ReadAsync(Pixels(8).Length); await r.CloseAsync(); }
            Assert.That(disk.Session.HashChecks,Is.EqualTo(1)); Assert.That(disk.Session.ReadBytes,Is.EqualTo(2*Pixels(8).Length));
            // The payload's last byte is at most 250, so writing 255 always changes the content;
            // the write time is moved 2 seconds ahead so the change also shows in the file's
            // timestamp.
            string path=Path.Combine(root,key+".sky"); using(var s=File.OpenWrite(path)) { s.Position=s.Length-1; s.WriteByte(255);} File.SetLastWriteTimeUtc(path,DateTime.UtcNow.AddSeconds(2));
            // The changed file is hashed again (HashChecks becomes 2), rejected with null, and
            // only that entry is affected.
            Assert.That(await disk.ReadAsync(key,8),Is.Null); Assert.That(disk.Session.HashChecks,Is.EqualTo(2)); Assert.That(disk.Session.Disabled,Is.False);
        }
        // v7: первый отказ формирует ровно одну диагностику и не содержит сырых сообщений системы.
        [Test] public async Task R17_FirstFailureIsLoggedOnceWithoutRawIoMessage()
        {
            bool inject=true; var messages=new List<string>();
            // While inject is set the hook throws on every operation, and Diagnostic collects
            // whatever the session emits.
            var session=new SkyV7CacheSession(_=>{ if(inject) throw new IOException("PRIVATE IO MESSAGE"); }){Diagnostic=messages.Add};
            var disk=new SkyV7DiskCache(root,session:session);
            // Two failing reads with a flush after each still give a single message, which names
            // the operation and leaves out the exception text.
            await disk.ReadAsync(SkyV7DiskCache.Key("first"),8); session.FlushDiagnostic(); await disk.ReadAsync(SkyV7DiskCache.Key("next"),8); session.FlushDiagnostic();
            Assert.That(messages.Count,Is.EqualTo(1)); Assert.That(messages[0],Does.Contain("operation=open-read").And.Not.Contain("PRIVATE IO MESSAGE"));
            // With injection off a normal write succeeds and the session stays enabled, so the
            // failed open-read did not disable storage.
            inject=false; await Write(disk,SkyV7DiskCache.Key("working")); Assert.That(session.Disabled,Is.False);
        }

        [Test] public async Task CompleteMipsRoundTripOnlyAfterAtomicCommit()
        {
            var cache = new SkyV7DiskCache(root, 20000);
            string key = SkyV7DiskCache.Key("recipe", "device");
            var writer = await cache.BeginWriteAsync(key, 8);
            await writer.AppendAsync(Pixels(8));
            // An appended but uncommitted entry is not readable; it becomes visible only after
            // CommitAsync.
            Assert.That(await cache.ReadAsync(key, 8), Is.Null);
            await writer.CommitAsync();
            var reader = await cache.ReadAsync(key, 8);
            Assert.That(reader, Is.Not.Null);
            var buffer = new byte[Pixels(8).Length];
            // ReadIntoAsync fills the caller's buffer and returns that same array instance.
            Assert.That(await reader.ReadIntoAsync(buffer), Is.SameAs(buffer));
            Assert.That(buffer, Is.EqualTo(Pixels(8)));
            await reader.CloseAsync();
        }

        [Test] public async Task BatchReadsKeepChunkOrderAndLeasePositionAcrossPrefetch()
        { var cache=new SkyV7DiskCache(root); string key=SkyV7DiskCache.Key("covered-upload"); byte[] expected=Pixels(8); await Write(cache,key);
          var reader=await cache.ReadAsync(key,8);
          using(reader)
          {
              // The first batch's chunks total 11 + 69 + 512 + 8 = 600 bytes, and the second batch
              // takes the rest, so both batches in order must rebuild the payload exactly.
              var first=new[]{ new byte[11], new byte[69], new byte[512], new byte[8] };
              var last=new[]{ new byte[expected.Length-600] };
              await reader.ReadBatchAsync(first);
              await reader.ReadBatchAsync(last);
              Assert.That(first.Concat(last).SelectMany(chunk=>chunk),Is.EqualTo(expected));
          }
        }

        [Test] public async Task CorruptionOrWrongResolutionIsLocalWhileCorrectFilesRemainUsable()
        {
            var cache = new SkyV7DiskCache(root, 20000); string key = SkyV7DiskCache.Key("input");
            await Write(cache, key);
            Assert.That(await cache.ReadAsync(key, 16), Is.Null);
            Assert.That(cache.Session.Disabled, Is.False);
            // A fresh cache instance is built before each step; Write on the same key then
            // produces the single .sky file that Single() requires.
            cache = new SkyV7DiskCache(root, 20000); await Write(cache, key);
            // Flips the last byte of the only stored file to corrupt it without changing its
            // length.
            using (var stream=File.OpenWrite(Directory.GetFiles(root,"*.sky").Single())) { stream.Position=stream.Length-1; stream.WriteByte(255); }
            Assert.That(await cache.ReadAsync(key, 8), Is.Null);
            Assert.That(cache.Session.Disabled, Is.False);
            cache = new SkyV7DiskCache(root, 20000); await Write(cache, key);
            var reader = await cache.ReadAsync(key, 8); Assert.That(reader, Is.Not.Null); await reader.CloseAsync();
        }

        [Test] public async Task LimitEvictsOldestAndNeverPublishesIncompleteWrite()
        {
            // One entry is the payload plus 116 bytes, so a limit of two entries fits a and b but
            // not a third.
            long entry = SkyV7DiskCache.PayloadBytes(8) + 116;
            var cache = new SkyV7DiskCache(root, entry * 2); string a=SkyV7DiskCache.Key("a"), b=SkyV7DiskCache.Key("b"), c=SkyV7DiskCache.Key("c");
            await Write(cache,a); await Write(cache,b);
            string pathA=Path.Combine(root,a+".sky");
            // Setting a's access time two days back makes it the least recently accessed entry, so
            // writing c must evict a.
            File.SetLastAccessTimeUtc(pathA,DateTime.UtcNow.AddDays(-2));
            await Write(cache,c);
            Assert.That(File.Exists(pathA),Is.False);
            // The files left in root must total no more than the two-entry limit after the
            // eviction.
            Assert.That(Directory.GetFiles(root).Sum(path=>new FileInfo(path).Length),Is.LessThanOrEqualTo(entry*2));
            // Only 10 bytes are appended, so commit fails with InvalidDataException, and after
            // close the key still reads as null.
            var writer=await cache.BeginWriteAsync(a,8); await writer.AppendAsync(new byte[10]);
            await CaptureExceptionAsync<InvalidDataException>(() => writer.CommitAsync());
            await writer.CloseAsync(); Assert.That(await cache.ReadAsync(a,8),Is.Null);
        }

        // v7.1 E12: штатное LRU-вытеснение не отключает сессию, а внешняя потеря файла
        // затрагивает только свою запись.
        [TestCase(false), TestCase(true)]
        public async Task OwnLruEvictionAndExternalFileLossRemainEntryLocal(bool unityForwardSlashes)
        {
            // Swapping backslashes for forward slashes checks that eviction and lookup work with
            // forward-slash paths too.
            if (unityForwardSlashes) root = root.Replace('\\', '/');
            long entry = SkyV7DiskCache.PayloadBytes(8) + 116;
            var cache = new SkyV7DiskCache(root, entry * 2);
            string a = SkyV7DiskCache.Key("a"), b = SkyV7DiskCache.Key("b"), c = SkyV7DiskCache.Key("c");
            await Write(cache, a); await Write(cache, b);
            File.SetLastAccessTimeUtc(Path.Combine(root,a+".sky"),DateTime.UtcNow.AddDays(-2));
            await Write(cache,c);
            Assert.That(File.Exists(Path.Combine(root,a+".sky")),Is.False);
            // The second cache shares the first one's session, so its view of the evicted a and
            // later the deleted b is reflected in cache.Session.Disabled.
            var reconnect=new SkyV7DiskCache(root,entry*2, session:cache.Session);
            Assert.That(await reconnect.ReadAsync(a,8),Is.Null);
            Assert.That(cache.Session.Disabled,Is.False,"Собственное штатное LRU-вытеснение не является внешней потерей файла.");
            var remaining=await reconnect.ReadAsync(b,8); Assert.That(remaining,Is.Not.Null); await remaining.CloseAsync();
            File.Delete(Path.Combine(root,b+".sky"));
            Assert.That(await reconnect.ReadAsync(b,8),Is.Null);
            Assert.That(cache.Session.Disabled,Is.False,"R17: external loss is confined to this entry.");
        }

        [Test] public async Task ActiveReaderPinsFileAndFailedReservationDoesNotExceedLimit()
        {
            long entry = SkyV7DiskCache.PayloadBytes(8) + 116;
            // The limit fits exactly one entry, so while the reader holds a open, b cannot be
            // reserved and BeginWriteAsync returns null.
            var cache = new SkyV7DiskCache(root, entry);
            string a = SkyV7DiskCache.Key("a"), b = SkyV7DiskCache.Key("b");
            await Write(cache, a);
            var reader = await cache.ReadAsync(a, 8);
            Assert.That(await cache.BeginWriteAsync(b, 8), Is.Null);
            Assert.That(cache.Session.Disabled, Is.False);
            Assert.That(await reader.ReadAsync(Pixels(8).Length), Is.EqualTo(Pixels(8)));
            // A second CloseAsync completes without error; once a is released, writing b evicts
            // it, so a then reads as null.
            await reader.CloseAsync(); await reader.CloseAsync(); await Write(cache, b);
            Assert.That(await cache.ReadAsync(a, 8), Is.Null);
        }

        [Test] public async Task InvalidParentIsLocalAndCanBecomeAvailable()
        {
            // root is a plain file here, so the read cannot find a cache directory and returns
            // null.
            File.WriteAllText(root, "not a directory");
            var cache = new SkyV7DiskCache(root);
            Assert.That(await cache.ReadAsync(SkyV7DiskCache.Key("a"), 8), Is.Null);
            File.Delete(root); Directory.CreateDirectory(root);
            // The same cache instance can write once root is a real directory, so the earlier
            // failure did not disable it.
            var writer = await cache.BeginWriteAsync(SkyV7DiskCache.Key("b"), 8);
            Assert.That(writer, Is.Not.Null); await writer.CloseAsync();
        }

        [Test] public async Task CorruptReadDoesNotDisableUnrelatedWrites()
        {
            var cache = new SkyV7DiskCache(root);
            string key = SkyV7DiskCache.Key("bad"); await Write(cache,key);
            // Overwriting the entry with a short text makes it invalid; the read returns null
            // while an unrelated key remains writable.
            File.WriteAllText(Path.Combine(root,key+".sky"),"truncated");
            Assert.That(await cache.ReadAsync(key,8),Is.Null);
            var writer=await cache.BeginWriteAsync(SkyV7DiskCache.Key("new sector"),8);
            Assert.That(writer,Is.Not.Null); await writer.CloseAsync();
        }
        [Test] public async Task EvictedKnownEntryCanBeRegenerated()
        {
            var cache = new SkyV7DiskCache(root); string key=SkyV7DiskCache.Key("evicted"); await Write(cache,key);
            // After external deletion the read returns null, and rewriting the same key succeeds.
            File.Delete(Path.Combine(root,key+".sky")); Assert.That(await cache.ReadAsync(key,8),Is.Null); await Write(cache,key);
        }

        [TestCase("read"), TestCase("write"), TestCase("append"), TestCase("commit")]
        public async Task FatalAccessFailureStopsQueuedOperationsAcrossNewCacheInstances(string stage)
        {
            int failures=0, callsAfter=0;
            // Counts each injected failure at the chosen stage, and callsAfter counts any hook
            // call made after the first failure.
            var session=new SkyV7CacheSession(op=>{ if(failures!=0) callsAfter++; if(op==stage){ failures++; throw new UnauthorizedAccessException("injected refusal"); } });
            var cache=new SkyV7DiskCache(root,session:session); string key=SkyV7DiskCache.Key("a");
            if(stage=="read") Assert.That(await cache.ReadAsync(key,8),Is.Null);
            else
            {
                var writer=await cache.BeginWriteAsync(key,8);
                if(stage=="write") Assert.That(writer,Is.Null);
                else
                {
                    try
                    {
                        if(stage=="append") await CaptureExceptionAsync<UnauthorizedAccessException>(() => writer.AppendAsync(Pixels(8)));
                        else
                        {
                            await writer.AppendAsync(Pixels(8));
                            await CaptureExceptionAsync<UnauthorizedAccessException>(() => writer.CommitAsync());
                        }
                    }
                    finally { await writer.CloseAsync(); }
                }
            }
            // Three new caches sharing the session each return null for a read and a write, and
            // the hook is never called again, so callsAfter stays 0.
            for(int i=0;i<3;i++)
            {
                var other=new SkyV7DiskCache(root,session:session);
                var read=other.ReadAsync(SkyV7DiskCache.Key("sector",i.ToString()),8);
                var write=other.BeginWriteAsync(SkyV7DiskCache.Key("sector",i.ToString()),8);
                Assert.That(await read,Is.Null);
                Assert.That(await write,Is.Null);
            }
            Assert.That(failures,Is.EqualTo(1)); Assert.That(callsAfter,Is.Zero);
            // WriteAttempts is 0 when the failure came from a read, and 1 when it came from the
            // single write attempt.
            Assert.That(session.Failures,Is.EqualTo(1)); Assert.That(session.WriteAttempts,Is.EqualTo(stage=="read"?0:1));
        }

        [Test] public async Task KnownUnavailableDoesNoIoAndOrdinaryFirstMissRemainsWritable()
        {
            // The session is disabled before any use, so reads and writes return null and the
            // counting hook stays at zero.
            int calls=0; var session=new SkyV7CacheSession(_=>calls++); session.Disable();
            var cache=new SkyV7DiskCache(root,session:session); string key=SkyV7DiskCache.Key("a");
            Assert.That(await cache.ReadAsync(key,8),Is.Null);
            Assert.That(await cache.BeginWriteAsync(key,8),Is.Null); Assert.That(calls,Is.Zero);
            // A new cache with its own session treats an ordinary first miss as a miss, and the
            // key can be written afterwards.
            cache=new SkyV7DiskCache(root); Assert.That(await cache.ReadAsync(key,8),Is.Null);
            Assert.That(cache.Session.Disabled,Is.False); await Write(cache,key); Assert.That(cache.Session.Disabled,Is.False);
        }

        [Test] public async Task OrphanedPartialOnlyInvalidatesItsEntryAndNextWriteCanReplaceIt()
        {
            Directory.CreateDirectory(root); string key=SkyV7DiskCache.Key("a");
            // A leftover ".interrupted.partial" file for the key makes the first read return null,
            // and the next write replaces it with a single write attempt.
            File.WriteAllText(Path.Combine(root,key+".interrupted.partial"),"partial");
            var cache=new SkyV7DiskCache(root);
            Assert.That(await cache.ReadAsync(key,8),Is.Null); await Write(cache,key);
            Assert.That(cache.Session.Disabled,Is.False); Assert.That(cache.Session.WriteAttempts,Is.EqualTo(1));
        }

        [Test] public async Task SecondSessionOnSameRootKeepsTheOtherSessionsLiveWrite()
        {
            var first=new SkyV7DiskCache(root); string key=SkyV7DiskCache.Key("a");
            // The first cache's write stays open while a second cache on the same root writes
            // another key, and it must still commit and read back.
            var writer=await first.BeginWriteAsync(key,8); await writer.AppendAsync(Pixels(8));
            // A write begun by another session's cache is live, not an orphan of an interrupted write.
            await Write(new SkyV7DiskCache(root),SkyV7DiskCache.Key("b"));
            await writer.CommitAsync(); await writer.CloseAsync();
            var reader=await first.ReadAsync(key,8); Assert.That(reader,Is.Not.Null); await reader.CloseAsync();
        }

        [Test] public async Task ReadFailureRevokesAnAlreadyOpenedWriterBeforeItWritesAgain()
        {
            // Every read throws UnauthorizedAccessException, so the read below disables the
            // session while the writer is already open.
            var session=new SkyV7CacheSession(op=>{ if(op=="read") throw new UnauthorizedAccessException(); });
            var cache=new SkyV7DiskCache(root,session:session);
            var writer=await cache.BeginWriteAsync(SkyV7DiskCache.Key("write"),8);
            Assert.That(await cache.ReadAsync(SkyV7DiskCache.Key("read"),8),Is.Null);
            // The writer opened earlier is refused on its next append with an IOException, and no
            // .sky file is published.
            await CaptureExceptionAsync<IOException>(() => writer.AppendAsync(Pixels(8)));
            await writer.CloseAsync();
            Assert.That(Directory.GetFiles(root,"*.sky"),Is.Empty);
        }

        [Test] public void DefaultQuotaHoldsCurrentAndThreeNeighborsIncludingAllHeaders()
        {
            // Four 2048 entries, each with 116 bytes of header, must fit inside DefaultLimit.
            long four=4L*(SkyV7DiskCache.PayloadBytes(2048)+116);
            Assert.That(SkyV7DiskCache.DefaultLimit,Is.GreaterThanOrEqualTo(four),"Текущее небо и три соседа должны помещаться вместе с четырьмя заголовками.");
        }
        [Test] public void IdentitySeparatesInputGeneratorSizeApiGpuAndDriver()
        {
            string[] values={"input","recipe","generator","2048","Metal","gpu","driver"}; string original=SkyV7DiskCache.Key(values);
            // Appending "2" to any single component must change the key.
            for(int i=0;i<values.Length;i++) { var changed=(string[])values.Clone(); changed[i]+="2"; Assert.That(SkyV7DiskCache.Key(changed),Is.Not.EqualTo(original)); }
            // Moving a character across a component boundary must also change the key, so the
            // components are not simply concatenated.
            Assert.That(SkyV7DiskCache.Key("ab","c"),Is.Not.EqualTo(SkyV7DiskCache.Key("a","bc")));
        }
    }
}
