/*
 * NUnit edit-mode tests for a launch guard. The guard marks a launch as armed on disk before heavy
 * work, counts consecutive deaths from markers left by launches that ended without disarming, and
 * reports one decision line. Each test gets a fresh temp directory as the store root, a clock read
 * through a closure, and one shared test owner probe that decides whether a marker's owner is
 * alive. Open and OpenLogged build new guards over native stores at that root, so several guards
 * in one test share state the way separate launches would. Stub stores inject IO failures into
 * arming, removal and capability reads and writes, and the tests require these to end in the full
 * path with cause Storage instead of an exception. The static formatters DecisionLine and
 * BrowserCause and the browser decision latch are checked against fixed strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NUnit.Framework;
using ALRALOR.Game.SkyV7;

namespace ALRALOR.Tests.EditMode
{
    public sealed class SkyV7LaunchGuardTests
    {
        /// <summary>
        /// Each test gets a unique directory from a GUID, so markers and state from other tests or
        /// earlier runs cannot be seen. Several tests replace this path with a plain file to make
        /// the store unusable.
        /// </summary>
        private string root;
        /// <summary>
        /// Guards read this field through the lambda passed at construction. Changing it after
        /// Open, as TimeoutDoesNotDisarm does with now += 60, is therefore seen by guards that
        /// already exist.
        /// </summary>
        private double now;
        /// <summary>
        /// This probe is shared by every guard built in one test. Tests switch its Alive set, Fixed
        /// state, CurrentReadable and Throw flags partway through to steer how the next Open judges
        /// an existing marker's owner.
        /// </summary>
        private SkyV7TestOwnerProbe owners;

        [SetUp]
        public void SetUp()
        {
            // The "N" format gives 32 hex digits with no hyphens, so the directory name is one
            // plain path segment.
            root = Path.Combine(Path.GetTempPath(), "sky-guard-" + Guid.NewGuid().ToString("N"));
            now = 1000;
            owners = new SkyV7TestOwnerProbe();
        }

        [TearDown]
        public void TearDown()
        {
            // The delete is recursive because markers and the recovery lock sit in a per-stamp
            // subdirectory under the root. The Exists check skips tests that never created the
            // directory.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Decorator over the native store. Transaction and ReadArms pass straight through, so
        /// decisions work on real disk state. Arm and Remove throw IOException only while their
        /// flag is set, and tests set the flag after setup so the earlier arming still succeeds.
        /// </summary>
        private sealed class RemoveFailingStore : ISkyV7LaunchGuardStore
        {
            private readonly SkyV7LaunchGuardNativeStore inner;
            public bool FailRemove;
            public bool FailArm;
            /// <summary>
            /// Counts every Remove attempt, including ones that throw.
            /// RepeatedQuitAfterRemoveFailureRetriesRemoval relies on this and expects 2 after two
            /// failed quits.
            /// </summary>
            public int RemoveCalls;

            public RemoveFailingStore(string root)
            {
                inner = new SkyV7LaunchGuardNativeStore(root);
            }

            public T Transaction<T>(string stamp, Func<SkyV7GuardRecovery, T> update)
                => inner.Transaction(stamp, update);

            public IReadOnlyList<SkyV7GuardArm> ReadArms(string stamp)
                => inner.ReadArms(stamp);

            public void Arm(SkyV7GuardArm arm)
            {
                if (FailArm) throw new IOException("arm denied");
                inner.Arm(arm);
            }

            public void Remove(SkyV7GuardArm arm)
            {
                // The increment comes before the failure check so that denied attempts are still
                // counted.
                RemoveCalls++;
                if (FailRemove) throw new IOException("remove denied");
                inner.Remove(arm);
            }
        }

        /// <summary>
        /// Capability store where every read and write throws after bumping its counter. The
        /// counters prove that the guard made the attempt and that the attempt did not escape as an
        /// exception.
        /// </summary>
        private sealed class FailingCapabilityStore : ISkyV7CapabilityStore
        {
            public int Reads;
            public int Writes;

            public bool ReadCapable(string profile)
            {
                Reads++;
                throw new IOException("read denied");
            }

            public void WriteCapable(string profile)
            {
                Writes++;
                throw new IOException("write denied");
            }
        }

        /// <summary>
        /// Store whose recovery transaction always sees a deadline of 1e300 seconds, far past
        /// anything a calendar date can hold. It has no markers, and arming and removal do nothing.
        /// This isolates how the guard formats a deadline it cannot convert.
        /// </summary>
        private sealed class FarDeadlineStore : ISkyV7LaunchGuardStore
        {
            public T Transaction<T>(string stamp, Func<SkyV7GuardRecovery, T> update)
                => update(new SkyV7GuardRecovery { BlockedUntilUtc = 1e300 });

            public IReadOnlyList<SkyV7GuardArm> ReadArms(string stamp)
                => Array.Empty<SkyV7GuardArm>();

            public void Arm(SkyV7GuardArm arm)
            {
            }

            public void Remove(SkyV7GuardArm arm)
            {
            }
        }

        /// <summary>
        /// Each call is a new launch identified by the launch string. Guards with the same client
        /// and generator share one stamp, and so one state directory under root. The log sink is
        /// null, so nothing is logged. The generator is also passed as the last argument, and
        /// CapabilityFactSurvivesClientVersionAndIsKeyedByProfile shows that the capability fact
        /// follows it and not the client.
        /// </summary>
        private SkyV7LaunchGuard Open(
            string launch,
            string client = "1",
            string generator = "2/kernel",
            ISkyV7CapabilityStore capability = null) => new SkyV7LaunchGuard(
            new SkyV7LaunchGuardNativeStore(root),
            owners,
            SkyV7LaunchGuard.Stamp(client, generator),
            launch,
            () => now,
            null,
            capability ?? new SkyV7LaunchGuardNativeStore(root),
            generator);

        /// <summary>
        /// Arms through RunHeavy and then drops the guard without Finish or Quit, leaving its
        /// marker on disk. With the probe at its defaults, the next Open counts that marker as a
        /// death.
        /// </summary>
        private void Crash(string launch)
            => Assert.That(Open(launch).RunHeavy(() => { }), Is.True);

        /// <summary>
        /// Builds a chain of two deaths: "skip" reviews the first crash, and "blocked" reviews the
        /// second. Both asserts confirm that each review raised a choice, so callers start from
        /// ConsecutiveDeaths == 2.
        /// </summary>
        private void TwoDeaths()
        {
            Crash("a");
            Assert.That(Open("skip").ChoiceRequired, Is.True);
            Crash("b");
            Assert.That(Open("blocked").ChoiceRequired, Is.True);
        }

        /// <summary>
        /// Uses a fresh store rather than a guard, so the count reflects what is on disk under the
        /// default stamp and not any guard's in-memory Armed flag.
        /// </summary>
        private int ArmCount()
            => new SkyV7LaunchGuardNativeStore(root)
                .ReadArms(SkyV7LaunchGuard.Stamp("1", "2/kernel")).Count;

        /// <summary>
        /// A marker's Owner equals the launch string passed to Open;
        /// SuccessResetsConsecutiveDeathsToZero compares it with "retry" the same way.
        /// </summary>
        private int ArmsOwnedBy(string owner)
        {
            var count = 0;
            foreach (var arm in new SkyV7LaunchGuardNativeStore(root)
                .ReadArms(SkyV7LaunchGuard.Stamp("1", "2/kernel")))
                if (arm.Owner == owner) count++;
            return count;
        }

        /// <summary>
        /// The transaction lambda only returns the stored value and changes nothing, so this reads
        /// the deadline without side effects.
        /// </summary>
        private double StoredDeadline()
            => new SkyV7LaunchGuardNativeStore(root)
                .Transaction(SkyV7LaunchGuard.Stamp("1", "2/kernel"), s => s.BlockedUntilUtc);

        /// <summary>
        /// Inside the heavy callback, a second guard already sees a choice. This proves the marker
        /// was written to disk before the first heavy call ran.
        /// </summary>
        [Test]
        public void ArmCommitPrecedesFirstHeavyCall()
        {
            Assert.That(Open("a").RunHeavy(() =>
            {
                Assert.That(Open("observer").ChoiceRequired, Is.True);
            }), Is.True);
        }

        /// <summary>
        /// A single death raises a choice but does not stop the heavy work. Opening "next" a second
        /// time gives the same decision. Once "next" quits cleanly, a later launch ("retry") gets
        /// no choice, so the death raised a choice for only the one launch that reviewed it.
        /// </summary>
        [Test]
        public void FirstCrashDoesNotSkipEntryAndFlagsChoiceOnce()
        {
            Crash("a");
            var calls = 0;
            var next = Open("next");
            Assert.That(next.ChoiceRequired, Is.True,
                "Прошлый запуск погиб — нужен выбор игрока");
            Assert.That(next.RunHeavy(() => calls++), Is.True);
            Assert.That(calls, Is.EqualTo(1));
            Assert.That(Open("next").ChoiceRequired, Is.True,
                "Повторное чтение того же запуска даёт то же решение");
            next.Quit();
            Assert.That(next.Armed || ArmsOwnedBy("next") != 0, Is.False,
                "SETUP: после штатного выхода своей отметки нет");
            Assert.That(Open("retry").ChoiceRequired, Is.False,
                "Гибель засчитана одному запуску");
        }

        /// <summary>
        /// The death count stays at 1 when "retry" opens after "skip", so the same marker is not
        /// counted twice. "retry-again" gets no choice, which shows the choice is raised once while
        /// the counter persists.
        /// </summary>
        [Test]
        public void SameAttemptIsCountedOnce()
        {
            Crash("a");
            Assert.That(Open("skip").ConsecutiveDeaths, Is.EqualTo(1));
            Assert.That(Open("retry").ConsecutiveDeaths, Is.EqualTo(1));
            Assert.That(Open("retry-again").ChoiceRequired, Is.False);
        }

        /// <summary>
        /// Runs with and without a capability fact recorded beforehand. Crash "a" and let "one"
        /// review it, giving 1 death. "one" then arms and is dropped, so "two" counts 2. Both still
        /// run the heavy callback, no deadline is stored, the cause is PreviousDeath, and Capable
        /// matches the setup.
        /// </summary>
        [TestCase(false)]
        [TestCase(true)]
        public void OneAndTwoDeathsGiveFullPathWithChoiceAndNoDeadline(bool capable)
        {
            if (capable)
            {
                Open("shown").MarkCapable();
                Assert.That(Open("check").Capable, Is.True,
                    "SETUP: факт успеха записан");
            }
            var calls = 0;
            Crash("a");
            var one = Open("one");
            Assert.That(one.ChoiceRequired && one.ConsecutiveDeaths == 1, Is.True,
                "SETUP: одна гибель засчитана");
            Assert.That(one.RunHeavy(() => calls++), Is.True,
                "Одна гибель не даёт простого неба");

            var two = Open("two");
            Assert.That(two.ChoiceRequired && two.ConsecutiveDeaths == 2, Is.True,
                "SETUP: вторая гибель подряд засчитана");
            Assert.That(two.RunHeavy(() => calls++), Is.True,
                "Две гибели не дают простого неба");
            Assert.That(calls, Is.EqualTo(2));
            Assert.That(StoredDeadline(), Is.Zero, "Срок не ставится");
            Assert.That(two.Cause, Is.EqualTo(SkyV7LaunchGuardCause.PreviousDeath));
            Assert.That(two.Capable, Is.EqualTo(capable));
        }

        /// <summary>
        /// Writes state by hand with two deaths, epoch 2 and a deadline one week ahead. The guard
        /// must ignore that deadline: it runs heavy work, reports cause None with no choice, and
        /// logs until=none.
        /// </summary>
        [Test]
        public void StoredWeeklyDeadlineOfPreviousVersionGivesNoPlainSky()
        {
            new SkyV7LaunchGuardNativeStore(root).Transaction(
                SkyV7LaunchGuard.Stamp("1", "2/kernel"),
                s =>
                {
                    s.ConsecutiveDeaths = 2;
                    s.Epoch = 2;
                    // 604800 seconds is 7 × 86400, one week. With now = 1000 the stored deadline
                    // is 605800.
                    s.BlockedUntilUtc = now + 604800d;
                    return true;
                });
            Assert.That(StoredDeadline(), Is.GreaterThan(now),
                "SETUP: в состоянии лежит действующий недельный срок");
            var log = new List<string>();
            var observer = OpenLogged("after", log);
            var calls = 0;
            Assert.That(observer.RunHeavy(() => calls++), Is.True);
            Assert.That(calls, Is.EqualTo(1));
            Assert.That(observer.Cause, Is.EqualTo(SkyV7LaunchGuardCause.None));
            Assert.That(observer.ChoiceRequired, Is.False,
                "Новой гибели нет — выбора нет");
            observer.ReportDecision();
            Assert.That(log, Is.EqualTo(new[] { "launch-guard decision=full cause=none until=none capable=unknown choice=none" }));
        }

        /// <summary>
        /// Either a new client or a new generator changes the stamp, so the state left by TwoDeaths
        /// lives under a different directory and the new launch arms normally.
        /// </summary>
        [TestCase("2", "2/kernel")]
        [TestCase("1", "3/kernel")]
        public void NewClientOrGeneratorAllowsRearm(string client, string generator)
        {
            TwoDeaths();
            Assert.That(
                Open("new", client, generator).RunHeavy(() => { }),
                Is.True);
        }

        /// <summary>
        /// Finish(true, true) after the crash and skip must remove retry's own marker and reset the
        /// count. Contrast HandledFailureDoesNotResetPreviousDeath, where Finish(false, true) keeps
        /// the count at 1.
        /// </summary>
        [Test]
        public void SuccessResetsConsecutiveDeathsToZero()
        {
            Crash("a");
            // "skip" reviews the crash of "a" first, so "retry" is a later launch in the same
            // chain.
            Open("skip");
            var retry = Open("retry");
            retry.RunHeavy(() => { });
            retry.Finish(true, true);
            foreach (var record in new SkyV7LaunchGuardNativeStore(root)
                .ReadArms(SkyV7LaunchGuard.Stamp("1", "2/kernel")))
                Assert.That(record.Owner, Is.Not.EqualTo("retry"),
                    "Успех обязан удалить собственную Arm из хранилища");
            var next = Open("next");
            Assert.That(next.ChoiceRequired, Is.False);
            Assert.That(next.ConsecutiveDeaths, Is.Zero);
        }

        /// <summary>
        /// With the second Finish argument false the marker stays. The guard is then dropped, so
        /// the next launch counts a death even though the first argument reported success.
        /// </summary>
        [Test]
        public void IncompleteNeighborKeepsArmed()
        {
            var a = Open("a");
            a.RunHeavy(() => { });
            a.Finish(true, false);
            Assert.That(Open("next").ChoiceRequired, Is.True);
        }

        /// <summary>
        /// Sixty seconds on the clock does not expire a marker; only the owner check decides
        /// whether it is a death.
        /// </summary>
        [Test]
        public void TimeoutDoesNotDisarm()
        {
            Open("a").RunHeavy(() => { });
            now += 60;
            Assert.That(Open("next").ChoiceRequired, Is.True);
        }

        /// <summary>
        /// After Finish(true, true) disarms, a second RunHeavy must write a new marker before its
        /// callback runs, as the observer inside the callback confirms.
        /// </summary>
        [Test]
        public void NextEpisodeRearmsBeforeHeavyCall()
        {
            var a = Open("a");
            a.RunHeavy(() => { });
            a.Finish(true, true);
            Assert.That(a.RunHeavy(() =>
            {
                Assert.That(Open("observer").ChoiceRequired, Is.True);
            }), Is.True);
        }

        /// <summary>
        /// AwaitCleanup returns a completion callback. Until that callback runs, RunHeavy returns
        /// false and skips its work (the Assert.Fail inside is never reached). Calling it disarms
        /// the guard, and RunHeavy then works again.
        /// </summary>
        [Test]
        public void CleanupBlocksNewWorkUntilReceipt()
        {
            var a = Open("a");
            a.RunHeavy(() => { });
            var completed = a.AwaitCleanup();
            Assert.That(a.RunHeavy(() => Assert.Fail("cleanup ещё идёт")), Is.False);
            completed();
            Assert.That(a.Armed, Is.False);
            Assert.That(a.RunHeavy(() => { }), Is.True);
        }

        /// <summary>
        /// Finish(false, true) still removes the marker, so a failed or cancelled episode leaves no
        /// death behind.
        /// </summary>
        [Test]
        public void FailureOrCancelAfterCleanupDisarms()
        {
            var failed = Open("a");
            failed.RunHeavy(() => { });
            failed.Finish(false, true);
            Assert.That(Open("next").ChoiceRequired, Is.False);
        }

        /// <summary>
        /// The handled failure removes retry's marker but leaves the earlier death in the count,
        /// which stays at 1.
        /// </summary>
        [Test]
        public void HandledFailureDoesNotResetPreviousDeath()
        {
            Crash("a");
            Open("skip");
            var failed = Open("retry");
            failed.RunHeavy(() => { });
            failed.Finish(false, true);
            Assert.That(Open("next").ConsecutiveDeaths, Is.EqualTo(1));
        }

        /// <summary>
        /// After Finish(false, true), the second RunHeavy re-arms and the guard is dropped.
        /// "blocked" therefore counts 2, because only a successful finish resets the chain.
        /// </summary>
        [Test]
        public void ProgramOnlyCompletionKeepsDeathChainUntilFullSkySucceeds()
        {
            Crash("a");
            Open("skip");
            var retry = Open("retry");
            retry.RunHeavy(() => { });
            retry.Finish(false, true);
            retry.RunHeavy(() => { });
            Assert.That(Open("blocked").ConsecutiveDeaths, Is.EqualTo(2));
        }

        /// <summary>
        /// Removing the crashed launch's markers by hand erases the evidence, so the next launch
        /// sees no death.
        /// </summary>
        [Test]
        public void ClearedMarkerAllowsBuild()
        {
            Crash("a");
            var store = new SkyV7LaunchGuardNativeStore(root);
            foreach (var record in store.ReadArms(SkyV7LaunchGuard.Stamp("1", "2/kernel")))
                store.Remove(record);
            var next = Open("next");
            Assert.That(next.ChoiceRequired, Is.False);
            Assert.That(next.RunHeavy(() => { }), Is.True);
        }

        /// <summary>
        /// The marker object returned by ReadArms is mutable. Changing its Owner makes the native
        /// store's Remove throw IOException and leave the file, so the next launch still counts the
        /// death.
        /// </summary>
        [Test]
        public void ForeignTokenCannotDisarm()
        {
            Crash("a");
            var store = new SkyV7LaunchGuardNativeStore(root);
            var arm = store.ReadArms(SkyV7LaunchGuard.Stamp("1", "2/kernel"))[0];
            arm.Owner = "foreign";
            Assert.Throws<IOException>(() => store.Remove(arm));
            Assert.That(Open("next").ChoiceRequired, Is.True);
        }

        /// <summary>
        /// While the recovery lock is held exclusively, the guard cannot run its recovery
        /// transaction. It reports cause Storage, still runs heavy work once, and never arms, both
        /// during the lock and after the lock is released.
        /// </summary>
        [Test]
        public void LostRecoveryLockRunsFullPathWithoutArm()
        {
            // This Open creates the stamp directory and the lock file; without it FileMode.Open
            // would throw before the test starts.
            Open("prepare");
            var locks = Path.Combine(
                root,
                SkyV7LaunchGuard.Stamp("1", "2/kernel"),
                "recovery.lock");
            var calls = 0;
            SkyV7LaunchGuard denied;
            // FileShare.None refuses every other open of the file until the using block disposes
            // the stream.
            using (new FileStream(locks, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                denied = Open("denied");
                Assert.That(denied.Cause, Is.EqualTo(SkyV7LaunchGuardCause.Storage),
                    "SETUP: lock недоступен");
                Assert.That(denied.RunHeavy(() => calls++), Is.True);
            }
            Assert.That(calls, Is.EqualTo(1));
            Assert.That(denied.Armed, Is.False, "Отметка на этот запуск не ставится");
            Assert.That(ArmCount(), Is.Zero);
        }

        /// <summary>
        /// Both guards arm. Quitting "a" removes only its own marker, so the dropped "b" marker is
        /// the single death the next launch counts.
        /// </summary>
        [Test]
        public void NormalQuitDisarmsOnlyOwnRecord()
        {
            var own = Open("a");
            var foreign = Open("b");
            own.RunHeavy(() => { });
            foreign.RunHeavy(() => { });
            own.Quit();
            Assert.That(Open("next").ConsecutiveDeaths, Is.EqualTo(1));
        }

        /// <summary>
        /// Same stamp and generator as Open's defaults, but lines go to the given list, and an
        /// optional store replaces the native one. The capability store stays native at root in
        /// every case.
        /// </summary>
        private SkyV7LaunchGuard OpenLogged(
            string launch,
            List<string> log,
            ISkyV7LaunchGuardStore store = null)
            => new SkyV7LaunchGuard(
                store ?? new SkyV7LaunchGuardNativeStore(root),
                owners,
                SkyV7LaunchGuard.Stamp("1", "2/kernel"),
                launch,
                () => now,
                log.Add,
                new SkyV7LaunchGuardNativeStore(root),
                "2/kernel");

        /// <summary>
        /// Ordinal comparison keeps the prefix match independent of the current culture.
        /// </summary>
        private static List<string> QuitLines(List<string> log)
            => log.FindAll(line => line.StartsWith("launch-guard quit", StringComparison.Ordinal));

        /// <summary>
        /// A clean Quit after arming logs armed=true removed=true, clears Armed, and leaves no
        /// death for the next launch.
        /// </summary>
        [Test]
        public void QuitWithArmLogsRemoved()
        {
            var log = new List<string>();
            var guard = OpenLogged("a", log);
            Assert.That(guard.RunHeavy(() => { }) && guard.Armed, Is.True,
                "SETUP: сторож обязан поставить отметку");
            guard.Quit();
            Assert.That(QuitLines(log),
                Is.EqualTo(new[] { "launch-guard quit armed=true removed=true reason=removed" }));
            Assert.That(guard.Armed, Is.False);
            Assert.That(Open("next").ConsecutiveDeaths, Is.Zero,
                "Снятая отметка не считается гибелью");
        }

        /// <summary>
        /// Without a RunHeavy call the guard never armed, so Quit reports not-armed and attempts no
        /// removal.
        /// </summary>
        [Test]
        public void QuitWithoutArmLogsNotArmed()
        {
            var log = new List<string>();
            var guard = OpenLogged("a", log);
            Assert.That(guard.Armed, Is.False, "SETUP: сторож без отметки");
            guard.Quit();
            Assert.That(QuitLines(log),
                Is.EqualTo(new[] { "launch-guard quit armed=false removed=false reason=not-armed" }));
        }

        /// <summary>
        /// Arming succeeds first, and only then is removal made to fail. The log must hold exactly
        /// two lines, in order: the storage failure line, then the quit line carrying the exception
        /// type name. Armed stays true, and the next launch counts the stranded marker as a death.
        /// </summary>
        [Test]
        public void QuitRemoveFailureLogsTypeAndKeepsStorageFailureLine()
        {
            var log = new List<string>();
            var store = new RemoveFailingStore(root);
            var guard = OpenLogged("a", log, store);
            Assert.That(guard.RunHeavy(() => { }) && guard.Armed, Is.True,
                "SETUP: сторож обязан поставить отметку");
            // A successful arm through a working store writes nothing to the log.
            Assert.That(log, Is.Empty, "SETUP: до выхода журнал пуст");
            store.FailRemove = true;

            guard.Quit();

            Assert.That(QuitLines(log), Is.EqualTo(new[]
            {
                "launch-guard quit armed=true removed=false reason=remove-failed:IOException"
            }));
            Assert.That(log, Is.EqualTo(new[]
            {
                "launch-guard storage failure: IOException",
                "launch-guard quit armed=true removed=false reason=remove-failed:IOException"
            }), "Прежняя строка отказа хранилища сохраняется и идёт перед строкой выхода");
            Assert.That(guard.Armed, Is.True, "Отметка при отказе удаления остаётся");
            Assert.That(Open("next").ChoiceRequired, Is.True,
                "Неснятая отметка мёртвого хозяина засчитывается следующим запуском");
        }

        /// <summary>
        /// After a successful removal, a second Quit logs not-armed and does not call Remove again;
        /// RemoveCalls stays at 1.
        /// </summary>
        [Test]
        public void RepeatedQuitAfterRemovalLogsNotArmed()
        {
            var log = new List<string>();
            var store = new RemoveFailingStore(root);
            var guard = OpenLogged("a", log, store);
            Assert.That(guard.RunHeavy(() => { }), Is.True,
                "SETUP: сторож обязан поставить отметку");

            guard.Quit();
            guard.Quit();

            Assert.That(QuitLines(log), Is.EqualTo(new[]
            {
                "launch-guard quit armed=true removed=true reason=removed",
                "launch-guard quit armed=false removed=false reason=not-armed"
            }));
            Assert.That(store.RemoveCalls, Is.EqualTo(1));
        }

        /// <summary>
        /// After a failed removal the guard is still armed, so the second Quit tries Remove again
        /// (RemoveCalls = 2). Both quit lines are logged, but the storage failure line appears only
        /// once.
        /// </summary>
        [Test]
        public void RepeatedQuitAfterRemoveFailureRetriesRemoval()
        {
            var log = new List<string>();
            var store = new RemoveFailingStore(root);
            var guard = OpenLogged("a", log, store);
            Assert.That(guard.RunHeavy(() => { }), Is.True,
                "SETUP: сторож обязан поставить отметку");
            store.FailRemove = true;

            guard.Quit();
            guard.Quit();

            Assert.That(QuitLines(log), Is.EqualTo(new[]
            {
                "launch-guard quit armed=true removed=false reason=remove-failed:IOException",
                "launch-guard quit armed=true removed=false reason=remove-failed:IOException"
            }));
            Assert.That(
                log.FindAll(line => line.StartsWith("launch-guard storage failure", StringComparison.Ordinal)).Count,
                Is.EqualTo(1));
            Assert.That(store.RemoveCalls, Is.EqualTo(2));
        }

        /// <summary>
        /// "first" stays in memory while later launches build the chain. "skip" counts its marker,
        /// and "retry" arms and is dropped, so "blocked" makes 2. When "first" finally finishes
        /// successfully, the count must stay at 2.
        /// </summary>
        [Test]
        public void LateSuccessCannotResetNewerDeathChain()
        {
            var first = Open("a");
            first.RunHeavy(() => { });
            Open("skip");
            Open("retry").RunHeavy(() => { });
            Open("blocked");
            first.Finish(true, true);
            Assert.That(Open("after").ConsecutiveDeaths, Is.EqualTo(2));
        }

        /// <summary>
        /// A new guard reusing the name "a" after the chain was built succeeds, yet the count seen
        /// afterwards is still 2.
        /// </summary>
        [Test]
        public void RecreatedLaunchCannotAdoptNewerEpoch()
        {
            Open("a").RunHeavy(() => { });
            Open("skip");
            Open("retry").RunHeavy(() => { });
            Open("blocked");
            var stale = Open("a");
            stale.RunHeavy(() => { });
            stale.Finish(true, true);
            Assert.That(Open("after").ConsecutiveDeaths, Is.EqualTo(2));
        }

        /// <summary>
        /// A file at the root path means the store directory cannot be created, so the guard
        /// reports Storage, runs heavy work, does not arm, and reads Capable as false. After the
        /// file is deleted, the same guard still does not arm, while a new launch arms again. calls
        /// reaches 3: one call before the delete, one after, one by the new guard.
        /// </summary>
        [Test]
        public void StorageFailureRunsFullPathWithoutArm()
        {
            File.WriteAllText(root, "Каталог недоступен");
            var guard = Open("a");
            var calls = 0;
            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.Storage),
                "SETUP: хранилище недоступно");
            Assert.That(guard.RunHeavy(() => calls++), Is.True);
            Assert.That(calls, Is.EqualTo(1));
            Assert.That(guard.Armed, Is.False);
            Assert.That(guard.Capable, Is.False, "Отказ чтения факта — «неизвестно»");
            File.Delete(root);
            Assert.That(guard.RunHeavy(() => calls++), Is.True);
            Assert.That(guard.Armed, Is.False,
                "Отметка на этот запуск не ставится и после восстановления диска");
            var fresh = Open("new-launch");
            Assert.That(fresh.RunHeavy(() => calls++) && fresh.Armed, Is.True,
                "Новый запуск снова ставит отметку");
            Assert.That(calls, Is.EqualTo(3));
        }

        /// <summary>
        /// The decision itself succeeds, so the cause is None at open. The failed arm then changes
        /// the cause to Storage and logs once, but the heavy callback still runs. Clearing FailArm
        /// does not let this guard arm later.
        /// </summary>
        [Test]
        public void ArmFailureRunsFullPathWithoutArm()
        {
            var log = new List<string>();
            var store = new RemoveFailingStore(root) { FailArm = true };
            var guard = OpenLogged("a", log, store);
            var calls = 0;
            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.None),
                "SETUP: решение вынесено без отказа");
            Assert.That(guard.RunHeavy(() => calls++), Is.True);
            Assert.That(calls, Is.EqualTo(1));
            Assert.That(guard.Armed, Is.False);
            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.Storage));
            store.FailArm = false;
            Assert.That(guard.RunHeavy(() => calls++) && !guard.Armed, Is.True,
                "Отказ запоминается на весь запуск");
            Assert.That(log, Is.EqualTo(new[] { "launch-guard storage failure: IOException" }));
        }

        /// <summary>
        /// The capability read runs once at construction. Its failure reads as Capable = false, and
        /// MarkCapable swallows the failing write. Neither failure changes the cause from None, and
        /// arming and Quit still work. A second launch with the same failing store behaves the same
        /// way.
        /// </summary>
        [Test]
        public void CapabilityStoreFailureLeavesDeviceUnknownOnFullPath()
        {
            var capabilityStore = new FailingCapabilityStore();
            var guard = Open("a", "1", "2/kernel", capabilityStore);
            Assert.That(capabilityStore.Reads, Is.EqualTo(1),
                "SETUP: факт успеха читался");
            Assert.That(guard.Capable, Is.False);
            Assert.DoesNotThrow(() => guard.MarkCapable());
            Assert.That(capabilityStore.Writes, Is.EqualTo(1),
                "SETUP: запись факта пробовалась");
            Assert.That(guard.Capable, Is.False);
            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.None));
            Assert.That(
                guard.RunHeavy(() => { }) && guard.Armed,
                Is.True);
            guard.Quit();
            Assert.That(ArmCount(), Is.Zero,
                "SETUP: после штатного выхода отметок нет");

            var next = Open("b", "1", "2/kernel", capabilityStore);
            Assert.That(next.ChoiceRequired, Is.False,
                "SETUP: прошлый запуск завершён штатно");
            Assert.That(next.Capable, Is.False, "Отказ чтения факта — «неизвестно»");
            Assert.That(next.RunHeavy(() => { }), Is.True);
        }

        /// <summary>
        /// The markers sit in the stamp subdirectory, hence the recursive search. A lone "{" is not
        /// valid JSON, so the next launch cannot read the marker: it reports Storage, runs the
        /// heavy work, and does not arm.
        /// </summary>
        [Test]
        public void CorruptMarkerRunsFullPathWithoutArm()
        {
            Open("a").RunHeavy(() => { });
            foreach (var path in Directory.GetFiles(root, "arm-*.json", SearchOption.AllDirectories))
                File.WriteAllText(path, "{");
            var next = Open("next");
            Assert.That(next.Cause, Is.EqualTo(SkyV7LaunchGuardCause.Storage),
                "SETUP: битая отметка не читается");
            Assert.That(next.RunHeavy(() => { }), Is.True);
            Assert.That(next.Armed, Is.False);
        }

        /// <summary>
        /// The fact survives a new client ("2" with the same generator) but not a new generator
        /// ("3/kernel"). With a new generator Capable is false, and the launch still runs the full
        /// path with no choice.
        /// </summary>
        [Test]
        public void CapabilityFactSurvivesClientVersionAndIsKeyedByProfile()
        {
            var shown = Open("a");
            Assert.That(shown.Capable, Is.False, "SETUP: устройство без истории");
            shown.MarkCapable();
            Assert.That(shown.Capable, Is.True);
            Assert.That(Open("b").Capable, Is.True);
            Assert.That(Open("c", "2").Capable, Is.True,
                "Обновление игры факт не стирает");
            var other = Open("d", "2", "3/kernel");
            Assert.That(other.Capable, Is.False, "Другой профиль — запись непригодна");
            Assert.That(other.ChoiceRequired, Is.False);
            Assert.That(other.RunHeavy(() => { }), Is.True,
                "Непригодная запись не объявляет устройство слабым");
        }

        /// <summary>
        /// MarkCapable is called while armed, and Finish(true, false) keeps the marker. The next
        /// launch therefore sees both the capability fact and a death, and still runs the heavy
        /// work.
        /// </summary>
        [Test]
        public void FactWrittenAtOwnFullSkyBeforeNeighborsSurvivesCrash()
        {
            var shown = Open("a");
            Assert.That(shown.RunHeavy(() => { }), Is.True,
                "SETUP: отметка поставлена");
            shown.MarkCapable();
            shown.Finish(true, false);
            Assert.That(shown.Armed, Is.True,
                "SETUP: соседи ещё готовятся — отметка не снята");

            var next = Open("b");
            Assert.That(next.Capable, Is.True);
            Assert.That(next.ChoiceRequired, Is.True, "Гибель засчитана");
            Assert.That(next.RunHeavy(() => { }), Is.True,
                "Следующий вход без санкции");
        }

        /// <summary>
        /// Adding the probe's LastId to Alive makes the first owner count as alive. "b" then counts
        /// no death and leaves the marker in place. Clearing Alive lets "c" count the death once;
        /// "d" still sees 1.
        /// </summary>
        [Test]
        public void LiveOwnerMarkIsNotDeathAndStaysForNextReview()
        {
            Assert.That(Open("a").RunHeavy(() => { }), Is.True,
                "SETUP: первый процесс поставил отметку");
            owners.Alive.Add(owners.LastId);
            var second = Open("b");
            Assert.That(second.ChoiceRequired, Is.False);
            Assert.That(second.ConsecutiveDeaths, Is.Zero);
            Assert.That(ArmCount(), Is.EqualTo(1),
                "Отметка живого хозяина остаётся");
            owners.Alive.Clear();
            var third = Open("c");
            Assert.That(third.ChoiceRequired, Is.True,
                "Хозяин умер — гибель");
            Assert.That(third.ConsecutiveDeaths, Is.EqualTo(1));
            Assert.That(Open("d").ConsecutiveDeaths, Is.EqualTo(1),
                "Та же отметка не засчитывается второй раз");
        }

        /// <summary>
        /// With the probe fixed to Unknown, the marker is neither a death nor removed. Resetting
        /// Fixed to null lets the later launch count the death.
        /// </summary>
        [Test]
        public void UnknownOwnerLivenessIsNotDeath()
        {
            Crash("a");
            owners.Fixed = SkyV7OwnerState.Unknown;
            var next = Open("b");
            Assert.That(next.ChoiceRequired || next.ConsecutiveDeaths != 0, Is.False);
            Assert.That(ArmCount(), Is.EqualTo(1),
                "Отметка остаётся на следующий разбор");
            owners.Fixed = null;
            Assert.That(Open("c").ChoiceRequired, Is.True,
                "Позже доказанная смерть — гибель");
        }

        /// <summary>
        /// Crash runs while the probe cannot read the current process. The later Open leaves the
        /// Checks counter unchanged, so the probe is not consulted for that marker. No death is
        /// counted, and the marker stays.
        /// </summary>
        [Test]
        public void MarkWithoutOwnerStartTimeIsNeverDeath()
        {
            owners.CurrentReadable = false;
            Crash("a");
            owners.CurrentReadable = true;
            var checks = owners.Checks;
            Assert.That(Open("b").ChoiceRequired, Is.False);
            Assert.That(owners.Checks, Is.EqualTo(checks));
            Assert.That(ArmCount(), Is.EqualTo(1));
        }

        /// <summary>
        /// A probe that throws is treated like an unknown owner: no death, cause None, and the
        /// guard still arms.
        /// </summary>
        [Test]
        public void ThrowingOwnerProbeIsUnknown()
        {
            Crash("a");
            owners.Throw = true;
            var next = Open("b");
            Assert.That(next.ChoiceRequired, Is.False);
            Assert.That(next.Cause, Is.EqualTo(SkyV7LaunchGuardCause.None));
            Assert.That(next.RunHeavy(() => { }) && next.Armed, Is.True);
        }

        /// <summary>
        /// Uses the real process probe. The current id and start time read as Alive. The same id
        /// with a start time one unit later reads as Dead, as does id int.MaxValue, which the test
        /// expects no running process to hold.
        /// </summary>
        [Test]
        public void ProcessProbeKnowsOwnProcessAndRejectsOtherStartTime()
        {
            var probe = new SkyV7ProcessOwnerProbe();
            Assert.That(probe.TryCurrent(out var id, out var start), Is.True,
                "SETUP: номер и время старта текущего процесса читаются");
            Assert.That(probe.Check(id, start), Is.EqualTo(SkyV7OwnerState.Alive));
            Assert.That(probe.Check(id, start + 1), Is.EqualTo(SkyV7OwnerState.Dead),
                "Номер занят процессом с другим временем старта");
            Assert.That(probe.Check(int.MaxValue, start), Is.EqualTo(SkyV7OwnerState.Dead));
        }

        /// <summary>
        /// Each signal is sent twice: cleanup completion, failed finish, and quit. The repeats must
        /// add no deaths and leave no marker behind.
        /// </summary>
        [Test]
        public void RepeatedEpisodeSignalsAddNoDeaths()
        {
            var guard = Open("a");
            Assert.That(guard.RunHeavy(() => { }), Is.True,
                "SETUP: отметка поставлена");
            var completed = guard.AwaitCleanup();
            completed();
            completed();
            guard.Finish(false, true);
            guard.Finish(false, true);
            guard.Quit();
            guard.Quit();
            var next = Open("b");
            Assert.That(next.ChoiceRequired || next.ConsecutiveDeaths != 0, Is.False);
            Assert.That(ArmCount(), Is.Zero);
        }

        [Test]
        public void CauseIsNoneForFullDecision()
        {
            var guard = Open("a");
            Assert.That(guard.ChoiceRequired, Is.False, "SETUP: первый запуск без отметок");
            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.None));
        }

        /// <summary>
        /// The same launch name read twice gives PreviousDeath both times. "retry", a later launch,
        /// gets cause None even though the count is still 1.
        /// </summary>
        [Test]
        public void CauseIsPreviousDeathAfterOneCrash()
        {
            Crash("a");
            var skip = Open("skip");
            Assert.That(skip.ChoiceRequired && skip.ConsecutiveDeaths == 1, Is.True,
                "SETUP: одна гибель засчитана");
            Assert.That(skip.Cause, Is.EqualTo(SkyV7LaunchGuardCause.PreviousDeath));
            Assert.That(Open("skip").Cause, Is.EqualTo(SkyV7LaunchGuardCause.PreviousDeath),
                "Повторное чтение того же запуска даёт то же основание");
            Assert.That(Open("retry").Cause, Is.EqualTo(SkyV7LaunchGuardCause.None));
        }

        [Test]
        public void CauseIsStorageWhenRecoveryFails()
        {
            File.WriteAllText(root, "Каталог недоступен");
            var guard = Open("a");
            Assert.That(guard.Armed, Is.False, "SETUP: недоступное хранилище");
            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.Storage));
        }

        /// <summary>
        /// A removal failure at Quit changes an earlier None cause to Storage.
        /// </summary>
        [Test]
        public void CauseBecomesStorageOnLateStorageFailure()
        {
            var log = new List<string>();
            var store = new RemoveFailingStore(root);
            var guard = OpenLogged("a", log, store);
            Assert.That(
                guard.RunHeavy(() => { }) && guard.Cause == SkyV7LaunchGuardCause.None,
                Is.True,
                "SETUP: полное небо с отметкой");
            store.FailRemove = true;

            guard.Quit();

            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.Storage));
        }

        /// <summary>
        /// Three scenarios. A clean first launch logs the all-default line. The "dead" guard arms,
        /// records capability and is dropped, so "skip" logs previous-death with capable=yes and
        /// choice=required. "retry" then arms and is dropped, and "twice" sees 2 deaths, yet its
        /// line is still decision=full.
        /// </summary>
        [Test]
        public void ReportDecisionLogsDecisionCauseAndUntil()
        {
            var full = new List<string>();
            OpenLogged("a", full).ReportDecision();
            Assert.That(full, Is.EqualTo(new[]
            {
                "launch-guard decision=full cause=none until=none capable=unknown choice=none"
            }));
            var death = new List<string>();
            var crashed = OpenLogged("dead", death);
            Assert.That(crashed.RunHeavy(() => { }), Is.True,
                "SETUP: отметка поставлена");
            crashed.MarkCapable();
            OpenLogged("skip", death).ReportDecision();
            Assert.That(death, Is.EqualTo(new[]
            {
                "launch-guard decision=full cause=previous-death until=none capable=yes choice=required"
            }));

            Open("retry").RunHeavy(() => { });
            var twice = new List<string>();
            var blocked = OpenLogged("twice", twice);
            Assert.That(blocked.ConsecutiveDeaths, Is.EqualTo(2),
                "SETUP: вторая гибель подряд");
            blocked.ReportDecision();
            Assert.That(twice, Is.EqualTo(new[]
            {
                "launch-guard decision=full cause=previous-death until=none capable=yes choice=required"
            }));
        }

        /// <summary>
        /// The stamp "far", the null capability store and the empty generator keep this guard away
        /// from the temp directory. Despite the 1e300 deadline, the cause is None and the line says
        /// until=none.
        /// </summary>
        [Test]
        public void ReportDecisionWithOutOfRangeDeadlineDoesNotThrow()
        {
            var log = new List<string>();
            var guard = new SkyV7LaunchGuard(
                new FarDeadlineStore(),
                owners,
                "far",
                "a",
                () => now,
                log.Add,
                null,
                "");
            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.None),
                "Срок за пределами календаря не читается");

            Assert.DoesNotThrow(guard.ReportDecision);

            Assert.That(log, Is.EqualTo(new[]
            {
                "launch-guard decision=full cause=none until=none capable=unknown choice=none"
            }));
        }

        /// <summary>
        /// The constructor writes exactly one storage failure line. ReportDecision must append the
        /// decision with cause storage-failure, so the failure line stays at index 0.
        /// </summary>
        [Test]
        public void ReportDecisionAfterStorageFailureKeepsFailureLineFirst()
        {
            File.WriteAllText(root, "Каталог недоступен");
            var log = new List<string>();
            var guard = OpenLogged("a", log);
            Assert.That(log.Count, Is.EqualTo(1),
                "SETUP: конструктор пишет только прежнюю строку отказа");

            guard.ReportDecision();

            Assert.That(log[1],
                Is.EqualTo("launch-guard decision=full cause=storage-failure until=none capable=unknown choice=none"));
            Assert.That(log[0], Does.StartWith("launch-guard storage failure: "));
        }

        /// <summary>
        /// BrowserCause takes a code, a deadline and now = 1000. Code 0 maps to None, 2 to
        /// GraphicsLost, 3 to Storage, and the unlisted 9 to None. For code 1, a deadline of 0 or
        /// exactly 1000 maps to PreviousDeath, while 1000.5 maps to WeeklyBlock, so only a deadline
        /// strictly after now counts as a block.
        /// </summary>
        [TestCase(0, 0d, SkyV7LaunchGuardCause.None)]
        [TestCase(1, 0d, SkyV7LaunchGuardCause.PreviousDeath)]
        [TestCase(1, 1000d, SkyV7LaunchGuardCause.PreviousDeath)]
        [TestCase(1, 1000.5, SkyV7LaunchGuardCause.WeeklyBlock)]
        [TestCase(2, 605800d, SkyV7LaunchGuardCause.GraphicsLost)]
        [TestCase(3, 0d, SkyV7LaunchGuardCause.Storage)]
        [TestCase(9, 0d, SkyV7LaunchGuardCause.None)]
        public void BrowserCauseMapsSnapshotReason(
            int code,
            double blockedUntilUtc,
            SkyV7LaunchGuardCause expected)
        {
            Assert.That(
                SkyV7LaunchGuard.BrowserCause(code, blockedUntilUtc, 1000),
                Is.EqualTo(expected));
        }

        /// <summary>
        /// The sink receives the decision line once and throws. ReportDecision must swallow the
        /// exception, and the cause and choice stay as they were.
        /// </summary>
        [Test]
        public void ReportDecisionWithThrowingSinkDoesNotThrow()
        {
            var calls = 0;
            var guard = new SkyV7LaunchGuard(
                new SkyV7LaunchGuardNativeStore(root),
                owners,
                SkyV7LaunchGuard.Stamp("1", "2/kernel"),
                "a",
                () => now,
                line =>
                {
                    calls++;
                    throw new InvalidOperationException("sink");
                },
                null,
                "");
            Assert.That(guard.Cause, Is.EqualTo(SkyV7LaunchGuardCause.None),
                "SETUP: исправное хранилище");

            Assert.DoesNotThrow(() => guard.ReportDecision());

            Assert.That(calls, Is.EqualTo(1), "SETUP: приёмник получил строку решения");
            Assert.That(
                guard.Cause != SkyV7LaunchGuardCause.None || guard.ChoiceRequired,
                Is.False,
                "Сбой журнала не меняет решение");
        }

        /// <summary>
        /// The three-argument form prints only decision, cause and until, with cause names such as
        /// storage-failure and webgl-context-lost. A deadline of 0 prints none. 605800 seconds is 7
        /// days plus 1000 seconds after the Unix epoch, giving 1970-01-08T00:16:40Z. 1e300, -1e300
        /// and NaN print invalid.
        /// </summary>
        [TestCase(
            false,
            SkyV7LaunchGuardCause.None,
            0d,
            "launch-guard decision=full cause=none until=none")]
        [TestCase(
            true,
            SkyV7LaunchGuardCause.PreviousDeath,
            0d,
            "launch-guard decision=minimal cause=previous-death until=none")]
        [TestCase(
            true,
            SkyV7LaunchGuardCause.WeeklyBlock,
            605800d,
            "launch-guard decision=minimal cause=weekly-block until=1970-01-08T00:16:40Z")]
        [TestCase(
            true,
            SkyV7LaunchGuardCause.WeeklyBlock,
            1e300,
            "launch-guard decision=minimal cause=weekly-block until=invalid")]
        [TestCase(
            true,
            SkyV7LaunchGuardCause.WeeklyBlock,
            double.NaN,
            "launch-guard decision=minimal cause=weekly-block until=invalid")]
        [TestCase(
            true,
            SkyV7LaunchGuardCause.WeeklyBlock,
            -1e300,
            "launch-guard decision=minimal cause=weekly-block until=invalid")]
        [TestCase(
            true,
            SkyV7LaunchGuardCause.Storage,
            0d,
            "launch-guard decision=minimal cause=storage-failure until=none")]
        [TestCase(
            true,
            SkyV7LaunchGuardCause.GraphicsLost,
            0d,
            "launch-guard decision=minimal cause=webgl-context-lost until=none")]
        public void DecisionLineFormatsSharedText(
            bool minimal,
            SkyV7LaunchGuardCause cause,
            double until,
            string expected)
        {
            Assert.That(
                SkyV7LaunchGuard.DecisionLine(minimal, cause, until),
                Is.EqualTo(expected));
        }

        /// <summary>
        /// The five-argument form adds capable=yes for true and capable=unknown for false, and
        /// choice=required or choice=none.
        /// </summary>
        [TestCase(
            SkyV7LaunchGuardCause.None,
            false,
            false,
            "launch-guard decision=full cause=none until=none capable=unknown choice=none")]
        [TestCase(
            SkyV7LaunchGuardCause.PreviousDeath,
            true,
            true,
            "launch-guard decision=full cause=previous-death until=none capable=yes choice=required")]
        [TestCase(
            SkyV7LaunchGuardCause.PreviousDeath,
            false,
            true,
            "launch-guard decision=full cause=previous-death until=none capable=unknown choice=required")]
        [TestCase(
            SkyV7LaunchGuardCause.Storage,
            true,
            false,
            "launch-guard decision=full cause=storage-failure until=none capable=yes choice=none")]
        public void DecisionLineCarriesCapabilityAndChoice(
            SkyV7LaunchGuardCause cause,
            bool capable,
            bool choice,
            string expected)
        {
            Assert.That(
                SkyV7LaunchGuard.DecisionLine(false, cause, 0d, capable, choice),
                Is.EqualTo(expected));
        }

        /// <summary>
        /// TwoDeaths already opened "blocked", and opening it again gives the same decision. Its
        /// ReportDecision output must equal DecisionLine built from its own Cause, Capable and
        /// ChoiceRequired with a zero deadline.
        /// </summary>
        [Test]
        public void ReportDecisionUsesSharedFormatter()
        {
            TwoDeaths();
            var log = new List<string>();
            var blocked = OpenLogged("blocked", log);
            blocked.ReportDecision();
            Assert.That(log, Is.EqualTo(new[]
            {
                SkyV7LaunchGuard.DecisionLine(
                    false,
                    blocked.Cause,
                    0,
                    blocked.Capable,
                    blocked.ChoiceRequired)
            }));
        }

        /// <summary>
        /// In these tests, a first argument of 0 means no decision yet: nothing is logged and the
        /// cause getter is not called. The first negative value logs a minimal line, built here
        /// from GraphicsLost and 605800.
        /// </summary>
        [Test]
        public void BrowserDecisionLatchReportsOnceAfterDecision()
        {
            var log = new List<string>();
            var latch = new SkyV7LaunchGuardDecisionLatch();
            var reads = 0;
            Func<SkyV7LaunchGuardCause> cause = () =>
            {
                reads++;
                return SkyV7LaunchGuardCause.GraphicsLost;
            };
            Func<double> until = () => 605800d;
            Func<bool> no = () => false;

            latch.Observe(0, cause, until, no, no, log.Add);
            latch.Observe(0, cause, until, no, no, log.Add);
            Assert.That(log, Is.Empty, "Решение ещё не вынесено — строки нет");
            Assert.That(reads, Is.Zero, "До решения причина не читается");

            // Only this first negative call reports. The later -1, 0 and 1 calls add no line and
            // read the cause no more, so reads ends at 1.
            latch.Observe(-1, cause, until, no, no, log.Add);
            latch.Observe(-1, cause, until, no, no, log.Add);
            latch.Observe(0, cause, until, no, no, log.Add);
            latch.Observe(1, cause, until, no, no, log.Add);
            Assert.That(log, Is.EqualTo(new[]
            {
                SkyV7LaunchGuard.DecisionLine(
                    true,
                    SkyV7LaunchGuardCause.GraphicsLost,
                    605800d,
                    false,
                    false)
            }));
            Assert.That(reads, Is.EqualTo(1), "После строки причина больше не читается");
            Assert.That(latch.Reported, Is.True);
        }

        /// <summary>
        /// A positive first argument yields a decision=full line. False flags print capable=unknown
        /// and choice=none.
        /// </summary>
        [Test]
        public void BrowserDecisionLatchFullDecision()
        {
            var log = new List<string>();
            var latch = new SkyV7LaunchGuardDecisionLatch();
            latch.Observe(
                1,
                () => SkyV7LaunchGuardCause.PreviousDeath,
                () => 0d,
                () => true,
                () => true,
                log.Add);
            Assert.That(log, Is.EqualTo(new[]
            {
                "launch-guard decision=full cause=previous-death until=none capable=yes choice=required"
            }));
            var unknown = new List<string>();
            new SkyV7LaunchGuardDecisionLatch().Observe(
                1,
                () => SkyV7LaunchGuardCause.None,
                () => 0d,
                () => false,
                () => false,
                unknown.Add);
            Assert.That(unknown, Is.EqualTo(new[]
            {
                "launch-guard decision=full cause=none until=none capable=unknown choice=none"
            }));
        }

        /// <summary>
        /// The throwing sink is called once, the exception is swallowed, and the second Observe
        /// does not retry. A cause getter or flag getter that throws also leaves the latch with
        /// Reported set and no exception escaping.
        /// </summary>
        [Test]
        public void BrowserDecisionLatchThrowingSinkDoesNotThrowOrRetry()
        {
            var calls = 0;
            var latch = new SkyV7LaunchGuardDecisionLatch();
            Action<string> sink = _ =>
            {
                calls++;
                throw new InvalidOperationException("sink");
            };
            Func<bool> no = () => false;

            Assert.DoesNotThrow(() => latch.Observe(
                -1,
                () => SkyV7LaunchGuardCause.PreviousDeath,
                () => 0d,
                no,
                no,
                sink));
            Assert.DoesNotThrow(() => latch.Observe(
                -1,
                () => SkyV7LaunchGuardCause.PreviousDeath,
                () => 0d,
                no,
                no,
                sink));
            Assert.That(calls, Is.EqualTo(1));

            var failing = new SkyV7LaunchGuardDecisionLatch();
            Assert.DoesNotThrow(() => failing.Observe(
                1,
                () => throw new InvalidOperationException("cause"),
                () => 0d,
                no,
                no,
                _ => { }));
            Assert.That(failing.Reported, Is.True);

            var failingFlag = new SkyV7LaunchGuardDecisionLatch();
            Assert.DoesNotThrow(() => failingFlag.Observe(
                1,
                () => SkyV7LaunchGuardCause.None,
                () => 0d,
                () => throw new InvalidOperationException("flag"),
                no,
                _ => { }));
            Assert.That(failingFlag.Reported, Is.True);
        }
    }
}
