/*
 * EditMode NUnit tests that drive SkyV7NativeBackendAdapter frame by frame through a scripted fake
 * device and check what it reports for allocation, engine status, prewarm, jobs, readiness and
 * resource tallies. Between BeginFrame calls the tests flip the fake Device's public fields (Done,
 * Lost, WarmPending, Failure, WarmError, WarmCost) to model GPU completion, context loss, pending
 * submissions and failures. A job counts as submitted after one TrySubmit and completes only once
 * Done is set. Most tests rely on the exact call order of the Start helper. Launch-guard tests
 * plug SkyV7LaunchGuard.EnsureArmed into LaunchAdmission over a throwaway temp directory, and
 * fixture tests load sector input bytes found by walking up from the working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Serialization;

namespace ALRALOR.Tests.EditMode
{
    /// <summary>
    /// Each test builds its own Device and adapter, so adapter state never carries between tests;
    /// only the temp directories and the fixture tree on disk are shared.
    /// </summary>
    public sealed class SkyV7NativeAdapterTests
    {
        /// <summary>
        /// Runs the resume check twice: once with no sky work at all, and once after a full job has
        /// reached Ready, been finished and the guard finished with both flags true.
        /// </summary>
        [TestCase(false)]
        [TestCase(true)]
        public void NativeResumeFrameWithoutWorkDoesNotArm(bool completedSky)
        {
            // A GUID in "N" form makes the directory unique per run, so arm records from other
            // runs or parallel tests cannot leak into the store checks; the finally block removes
            // it.
            var directory = Path.Combine(
                Path.GetTempPath(),
                "sky-resume-guard-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The same stamp is used by this guard, by store.ReadArms and by the second guard
                // below, so all three read and write the same arm records.
                var stamp = SkyV7LaunchGuard.Stamp("1", "kernel");
                var store = new SkyV7LaunchGuardNativeStore(directory);
                // The guard's clock is pinned at 1000 so any time-based decision inside it is the
                // same on every run.
                var guard = new SkyV7LaunchGuard(
                    store,
                    new SkyV7TestOwnerProbe(),
                    stamp,
                    "launch",
                    () => 1000d);
                var device = new Device();
                // LaunchAdmission is bound to guard.EnsureArmed, so every admission check the
                // adapter makes goes through the guard and may write an arm record to the store.
                var adapter = new SkyV7NativeBackendAdapter(device, () => 0d)
                {
                    LaunchAdmission = guard.EnsureArmed
                };
                // Only the completed path does GPU work; in the other case no job exists when the
                // idle frames below run.
                if (completedSky)
                {
                    var job = Start(adapter);
                    // Frame 4 submits the job while Done is still false, so it stays pending;
                    // after Done is set, the step in frame 5 polls Complete and the job becomes
                    // Ready.
                    adapter.BeginFrame(4, 4d);
                    adapter.StepJob(job);
                    device.Done = true;
                    adapter.BeginFrame(5, 4d);
                    Assert.That(
                        adapter.StepJob(job),
                        Is.EqualTo(SkyJobState.Ready));
                    adapter.GenerateMips(0);
                    adapter.FinishJob(job);
                    // LaunchWorkComplete must be true after mips and FinishJob before the guard is
                    // told the launch finished.
                    Assert.That(adapter.LaunchWorkComplete, Is.True);
                    guard.Finish(true, true);
                }

                // Two frames with the entry phase off and no new work; the asserts require that
                // such frames neither leave the guard armed nor leave any arm record in the store.
                adapter.BeginFrame(6, 4d);
                adapter.SetEntryPhase(false, false);
                adapter.BeginFrame(7, 4d);
                Assert.That(guard.Armed, Is.False);
                Assert.That(store.ReadArms(stamp), Is.Empty);
                // A fresh guard over a new store on the same directory reads only what is
                // persisted; no choice required and zero consecutive deaths show the first guard
                // left nothing that this next launch counts against it.
                var next = new SkyV7LaunchGuard(
                    new SkyV7LaunchGuardNativeStore(directory),
                    new SkyV7TestOwnerProbe(),
                    stamp,
                    "next",
                    () => 1000d);
                Assert.That(next.ChoiceRequired, Is.False);
                Assert.That(next.ConsecutiveDeaths, Is.Zero);
                adapter.ReleaseCells();
            }
            finally
            {
                // Recursive delete removes whatever arm files the native store wrote, and it runs
                // even when an assertion above has thrown.
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
        }

        [Test]
        public void ArmCommitPrecedesNativeDeviceAllocation()
        {
            var directory = Path.Combine(
                Path.GetTempPath(),
                "sky-device-guard-" + Guid.NewGuid().ToString("N"));
            try
            {
                var stamp = SkyV7LaunchGuard.Stamp("1", "kernel");
                var store = new SkyV7LaunchGuardNativeStore(directory);
                var guard = new SkyV7LaunchGuard(
                    store,
                    new SkyV7TestOwnerProbe(),
                    stamp,
                    "launch",
                    () => 1000d);
                // AllocationAction runs inside Device.Allocate before cells are set, so the check
                // sees the store at the exact moment of allocation; a count of 1 excludes both
                // arming after allocation (0) and arming twice (2).
                var device = new Device
                {
                    AllocationAction = () =>
                    {
                        Assert.That(store.ReadArms(stamp).Count, Is.EqualTo(1));
                    }
                };
                var adapter = new SkyV7NativeBackendAdapter(device, () => 0d)
                {
                    LaunchAdmission = guard.EnsureArmed
                };
                Assert.That(
                    adapter.AllocateCells(1024, SkyCellFormat.Rgba16F),
                    Is.True);
            }
            finally
            {
                if (Directory.Exists(directory))
                {
                    Directory.Delete(directory, true);
                }
            }
        }

        [Test]
        public void LaunchGuardStorageFailureSuppressesAllocationAndProgramPreparation()
        {
            var device = new Device();
            // With admission refused, the test expects the device never to gain resources:
            // allocation returns false, PreparePrograms returns -1 and both tallies stay at zero.
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d)
            {
                LaunchAdmission = () => false
            };
            adapter.BeginFrame(0, 4d);
            Assert.That(
                adapter.AllocateCells(1024, SkyCellFormat.Rgba16F),
                Is.False);
            Assert.That(adapter.PreparePrograms(), Is.EqualTo(-1));
            Assert.That(adapter.Tally(SkyResourceKind.Cell).Count, Is.Zero);
            Assert.That(adapter.Tally(SkyResourceKind.Program).Count, Is.Zero);
        }

        /// <summary>
        /// The cases read requested, web, native, expected: nothing requested gives Disabled on any
        /// platform; requested on web gives WebGl; requested on native non-web gives Unity;
        /// requested with neither gives Disabled.
        /// </summary>
        [TestCase(false, false, true, SkyV7BackendKind.Disabled)]
        [TestCase(false, true, false, SkyV7BackendKind.Disabled)]
        [TestCase(true, true, false, SkyV7BackendKind.WebGl)]
        [TestCase(true, false, true, SkyV7BackendKind.Unity)]
        [TestCase(true, false, false, SkyV7BackendKind.Disabled)]
        public void Factory_DefaultOffAndPlatformSelection(
            bool requested,
            bool web,
            bool native,
            SkyV7BackendKind expected)
        {
            Assert.That(
                SkyV7BackendFactory.Select(
                    requested,
                    web,
                    native),
                Is.EqualTo(expected));
        }

        [Test]
        public void ProgramsBeforeRequest_AllocateNoCells_ReleaseClearsLease()
        {
            var device = new Device();
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            adapter.BeginFrame(0, 4d);
            Assert.That(adapter.PreparePrograms(), Is.EqualTo(1));
            Assert.That(
                adapter.Tally(SkyResourceKind.Cell).Count,
                Is.Zero);
            Assert.That(
                adapter.Tally(SkyResourceKind.Program).Count,
                Is.EqualTo(1));
            // After ReleaseCells the program tally must drop to zero as well, so the release
            // reaches the device without keeping programs; in the fake only Release with
            // keepPrograms false clears programs.
            adapter.ReleaseCells();
            Assert.That(
                adapter.Tally(SkyResourceKind.Program).Count,
                Is.Zero);
        }

        /// <summary>
        /// Builds engine parameters for a sector by deserializing its fixture bytes with
        /// SkyV7InputCodec and deriving SkyV7EngineParams from the result.
        /// </summary>
        private static SkyV7EngineParams Parameters(string sector)
        {
            return SkyV7EngineParams.Derive(
                SkyV7InputCodec.Deserialize(ReadInputFixture(sector)));
        }

        /// <summary>
        /// Searches from the current directory up to the file system root for the fixture path and
        /// returns the first match. For a working directory /a/b it tries /a/b/src/shared/..., then
        /// /a/src/shared/..., then /src/shared/...; if none exists it throws FileNotFoundException
        /// carrying the sector name.
        /// </summary>
        private static byte[] ReadInputFixture(string sector)
        {
            for (var directory = new DirectoryInfo(
                     Directory.GetCurrentDirectory());
                 directory is not null;
                 directory = directory.Parent)
            {
                var candidate = Path.Combine(
                    directory.FullName,
                    "src/shared/Tests/Fixtures/sky-v7/input_" + sector + ".bin");
                if (File.Exists(candidate))
                {
                    return File.ReadAllBytes(candidate);
                }
            }
            throw new FileNotFoundException(sector);
        }

        [Test]
        [Category("LeftOut")]
        public void NeighbourNative_ColdFlightUsesSmallTarget_ThenWaitsForTheRealJobReceipt()
        {
            var parameters = Parameters("severny");
            var device = new Device();
            // The third constructor argument is true here, as in the runtime test below; the other
            // tests use the two-argument form.
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d, true);
            Assert.That(adapter.AllocateCells(1024, SkyCellFormat.Rgba16F), Is.True);
            adapter.BeginFrame(1, 4d);
            // An engine cannot be opened in flight before a first engine has been prewarmed; the
            // same check becomes true after the prewarm below returns 0.
            Assert.That(adapter.CanOpenEngineInFlight(parameters), Is.False);
            adapter.OpenEngine("cold", parameters.LookKey, parameters);
            Assert.That(adapter.EngineStatus("cold"), Is.EqualTo(SkyEngineStatus.Ready));
            adapter.WarmEngine("cold", 1024, 128);
            adapter.BeginFrame(2, 4d);
            // Prewarm steps report 1 while work remains and 0 once done: frame 2 returns 1, frame
            // 3 returns 0.
            Assert.That(adapter.PrewarmStep("cold", 0), Is.EqualTo(1));
            adapter.BeginFrame(3, 4d);
            Assert.That(adapter.PrewarmStep("cold", 0), Is.EqualTo(0));
            // The caller passed cell 0, yet the device recorded cell -1, so in this mode the
            // adapter prewarms against -1 rather than the caller's cell; the field's default of 0
            // would also fail this check, so the device must have been called.
            Assert.That(device.LastPrewarmCell, Is.EqualTo(-1));
            Assert.That(adapter.CanOpenEngineInFlight(parameters), Is.True);

            adapter.BeginFrame(4, 4d);
            // Starts generation 1 on cell 0 with a 4 ms budget; a positive id means the job was
            // accepted.
            var job = adapter.StartJob("cold", 0, 1, 4d, 0d);
            Assert.That(job, Is.GreaterThan(0));
            // Submission alone moves progress above zero while confirmed packets stay at zero,
            // because the fake's Poll stays Pending until Done is set.
            Assert.That(adapter.StepJob(job), Is.EqualTo(SkyJobState.Running));
            Assert.That(
                adapter.JobProgress(job),
                Is.GreaterThan(0),
                "Отправка уже двигает курсор работы.");
            Assert.That(
                adapter.ConfirmedPackets(job),
                Is.Zero,
                "Отправка ещё не означает завершение GPU.");

            // With Done set, the next frame's step polls Complete, giving Ready and exactly one
            // confirmed packet, matching the single TrySubmit.
            device.Done = true;
            adapter.BeginFrame(5, 4d);
            Assert.That(adapter.StepJob(job), Is.EqualTo(SkyJobState.Ready));
            Assert.That(adapter.ConfirmedPackets(job), Is.EqualTo(1));
            adapter.FinishJob(job);
            adapter.CloseEngine("cold");
            // Finishing the job and closing the engine must leave no neighbour work outstanding.
            Assert.That(adapter.NeighbourWorkRetired, Is.True);

            adapter.BeginFrame(6, 4d);
            // A second engine with the same parameters reaches Ready and finishes prewarm in two
            // frames, yet the device's prewarm counter stays at 1 across both engines, so this
            // engine never calls Device.Prewarm.
            adapter.OpenEngine("same-program", parameters.LookKey, parameters);
            Assert.That(
                adapter.EngineStatus("same-program"),
                Is.EqualTo(SkyEngineStatus.Ready));
            adapter.WarmEngine("same-program", 1024, 128);
            adapter.BeginFrame(7, 4d);
            Assert.That(
                adapter.PrewarmStep("same-program", -1),
                Is.EqualTo(1));
            adapter.BeginFrame(8, 4d);
            Assert.That(
                adapter.PrewarmStep("same-program", -1),
                Is.Zero);
            Assert.That(
                device.PrewarmCalls,
                Is.EqualTo(1));
        }

        [Test]
        [Category("LeftOut")]
        public void NeighbourNativeRuntime_DropsReadyCellOnLoss_AndRebuildsOnlyAfterRestoration()
        {
            // The logger collects every runtime log line so the test can search for the event=
            // markers it emits.
            var logger = new List<string>();
            var recipes = new SkyV7RecipeStore();
            var device = new Device();
            var backend = new SkyV7NativeBackendAdapter(
                device,
                () => 0d,
                true);
            var profile = new SkyStoreSettings();
            // The runtime gets the Mac platform, the recipe store, a factory that wraps the same
            // backend in a SkyNeighbourExecutor, the shared profile, a clock fixed at 0 and the
            // logger.
            var runtime = SkyNeighbourRuntime.CreateForPlatform(
                SkyClientPlatform.Mac,
                SkyNeighbourPlatforms.Mac,
                recipes,
                () => new SkyNeighbourExecutor(backend, profile),
                profile,
                () => 0d,
                logger.Add);
            var bytes = ReadInputFixture("severny");
            // The binding ties sector 2 to the fixture bytes through their canonical input hash;
            // the same sector number and bytes are fed to the recipe store below so the runtime
            // can match them.
            var binding = new SkyV7Binding(
                2,
                "severny",
                "r1",
                1,
                SkyV7InputHash.FromCanonicalBytes(bytes));
            recipes.AcceptOwnDescription("s", 2, binding, "");
            recipes.AcceptInputs(
                "s",
                2,
                new[] { new SkyV7WireInput(2, binding, bytes, "") });
            // Synchronizing against a topology with sector 2 and no gates must succeed before any
            // tick.
            Assert.That(
                runtime.Synchronize(
                    new SectorTopology(2, Array.Empty<SkyGate>()),
                    -1,
                    false),
                Is.True);
            // The frame counter is captured by the lambda, so successive advance calls keep
            // numbering frames upward instead of restarting at 1.
            int frame = 0;
            Action<int> advance = count =>
            {
                for (var step = 0; step < count; step++)
                {
                    // Every tick uses the same budget and flags; only the frame number changes.
                    runtime.Tick(++frame, 4d, true, false, false, false);
                }
            };
            // Sixteen ticks while Done is false: no job can complete, so no first-gpu event is
            // logged and sector 2 is not ready.
            advance(16);
            Assert.That(logger, Has.None.Contains("event=first-gpu"));
            Assert.That(runtime.TryGetReady(2, out _), Is.False);

            // Once Done is set, four ticks are enough for the job to complete, log first-gpu for
            // sector 2 and make the sector ready.
            device.Done = true;
            advance(4);
            Assert.That(
                logger,
                Has.Some.Contains("event=first-gpu sector=2"));
            Assert.That(runtime.TryGetReady(2, out _), Is.True);

            // Readiness drops as soon as Lost is set, before any tick, so TryGetReady consults the
            // loss state directly rather than waiting for the next tick.
            device.Lost = true;
            Assert.That(runtime.TryGetReady(2, out _), Is.False);
            advance(1);
            Assert.That(
                logger,
                Has.Some.Contains("event=graphics-context-lost"));
            Assert.That(runtime.TryGetReady(2, out _), Is.False);

            // The fake clears Lost only inside Device.Allocate, so the flag drops back to false
            // only when something allocates again; after 16 ticks the test expects a restored
            // event and the sector ready again.
            advance(16);
            Assert.That(
                logger,
                Has.Some.Contains("event=graphics-context-restored"));
            Assert.That(runtime.TryGetReady(2, out _), Is.True);
        }

        [Test]
        [Category("LeftOut")]
        public void NativeCompileAhead_UndrawnAfterRelease_DoesNotPrewarm()
        {
            var parameters = Parameters("severny");
            var device = new Device();
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            Assert.That(adapter.AllocateCells(1024, SkyCellFormat.Rgba16F), Is.True);

            // An engine opened during the program entry phase reaches Ready at the 12 ms budget,
            // while one opened after leaving that phase at 4 ms ends Failed.
            adapter.SetProgramEntryPhase(true, false);
            adapter.OpenEngine("ahead", parameters.LookKey, parameters);
            adapter.BeginFrame(1, 12d);
            Assert.That(
                adapter.EngineStatus("ahead"),
                Is.EqualTo(SkyEngineStatus.Ready));

            adapter.SetProgramEntryPhase(false, false);
            adapter.OpenEngine("cold", parameters.LookKey, parameters);
            adapter.BeginFrame(2, 4d);
            Assert.That(
                adapter.EngineStatus("cold"),
                Is.EqualTo(SkyEngineStatus.Failed));

            // After leaving the entry phase, the engine opened ahead is refused prewarm with -1,
            // and Device.Warm is never called.
            adapter.WarmEngine("ahead", 1024, 128);
            Assert.That(
                adapter.PrewarmStep("ahead", -1),
                Is.EqualTo(-1));
            Assert.That(device.WarmCalls, Is.Zero);
        }

        [Test]
        [Category("LeftOut")]
        public void NativeFleetCover_OnlyAdmitsItsExactEngineAndDrainsBeforeFlight()
        {
            var parameters = Parameters("severny");
            // An 18 ms warm cost and a prewarm result of 1 mean the device reports a costly warm
            // and keeps reporting further prewarm work on every call.
            var device = new Device
            {
                WarmCost = 18,
                PrewarmResult = 1
            };
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            Assert.That(adapter.AllocateCells(1024, SkyCellFormat.Rgba16F), Is.True);

            adapter.SetProgramEntryPhase(false, false);
            // While fleet preparation names "target", only that exact engine key is admitted:
            // "unrelated" fails and "target" becomes Ready.
            adapter.SetFleetPreparation(1, "target");
            adapter.BeginFrame(1, 12d);
            adapter.OpenEngine("unrelated", parameters.LookKey, parameters);
            Assert.That(
                adapter.EngineStatus("unrelated"),
                Is.EqualTo(SkyEngineStatus.Failed));

            adapter.OpenEngine("target", parameters.LookKey, parameters);
            Assert.That(
                adapter.EngineStatus("target"),
                Is.EqualTo(SkyEngineStatus.Ready));
            adapter.WarmEngine("target", 1024, 128);
            adapter.SetFleetPreparation(2, "target");
            adapter.BeginFrame(2, 12d);
            // Both prewarm steps return 1, yet the device sees only one Prewarm call across the
            // two frames.
            Assert.That(
                adapter.PrewarmStep("target", -1),
                Is.EqualTo(1));

            adapter.SetFleetPreparation(3, "target");
            adapter.BeginFrame(3, 12d);
            Assert.That(
                adapter.PrewarmStep("target", -1),
                Is.EqualTo(1));
            Assert.That(device.PrewarmCalls, Is.EqualTo(1));

            // FleetPreparationFence follows the device's pending work live: it stays Pending while
            // WarmPending is true and turns Completed as soon as it clears, with no frame in
            // between.
            device.WarmPending = true;
            Assert.That(
                adapter.FleetPreparationFence,
                Is.EqualTo(SkyEntryFenceState.Pending));
            // Clearing fleet preparation and dropping to a 4 ms frame sets the budget limit to 4;
            // the same engine, whose device reports an 18 ms warm cost, then gets -1 from prewarm.
            adapter.SetFleetPreparation(3, null);
            adapter.BeginFrame(3, 4d);
            Assert.That(
                adapter.Budget.Limit,
                Is.EqualTo(4));
            Assert.That(
                adapter.PrewarmStep("target", -1),
                Is.EqualTo(-1));

            Assert.That(
                adapter.FleetPreparationFence,
                Is.EqualTo(SkyEntryFenceState.Pending));
            device.WarmPending = false;
            Assert.That(
                adapter.FleetPreparationFence,
                Is.EqualTo(SkyEntryFenceState.Completed));
        }

        [Test]
        [Category("LeftOut")]
        public void NativeCompletedDrawBeforeWorld_LateEngineReachesReady()
        {
            var parameters = Parameters("severny");
            var device = new Device();
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);

            Assert.That(adapter.AllocateCells(1024, SkyCellFormat.Rgba16F), Is.True);
            // During the program entry phase, programs are prepared before any world engine, and
            // opening in flight is still refused.
            adapter.SetProgramEntryPhase(true, false);
            adapter.BeginFrame(0, 12d);
            Assert.That(
                adapter.PreparePrograms(),
                Is.EqualTo(1));
            Assert.That(adapter.CanOpenEngineInFlight(parameters), Is.False);
            adapter.OpenEngine("own", parameters.LookKey, parameters);
            adapter.BeginFrame(1, 12d);
            Assert.That(
                adapter.EngineStatus("own"),
                Is.EqualTo(SkyEngineStatus.Ready));
            adapter.WarmEngine("own", 1024, 128);
            adapter.BeginFrame(2, 12d);
            Assert.That(adapter.PrewarmStep("own", -1), Is.EqualTo(1));
            // While device work is pending the prewarm step keeps returning 1 and in-flight
            // opening stays refused; the step returns 0 only in the frame after WarmPending
            // clears.
            device.WarmPending = true;
            adapter.BeginFrame(3, 12d);
            Assert.That(adapter.PrewarmStep("own", -1), Is.EqualTo(1));
            Assert.That(
                adapter.CanOpenEngineInFlight(parameters),
                Is.False);
            device.WarmPending = false;
            adapter.BeginFrame(4, 12d);
            Assert.That(adapter.PrewarmStep("own", -1), Is.Zero);
            // Closing the entry engine and leaving the program phase is what makes in-flight
            // opening possible for the late engine.
            adapter.CloseEngine("own");
            adapter.SetProgramEntryPhase(false, false);
            Assert.That(adapter.CanOpenEngineInFlight(parameters), Is.True);

            adapter.OpenEngine("late", parameters.LookKey, parameters);
            adapter.BeginFrame(6, 4d);
            Assert.That(
                adapter.EngineStatus("late"),
                Is.EqualTo(SkyEngineStatus.Ready));
            adapter.WarmEngine("late", 1024, 128);
            adapter.BeginFrame(7, 4d);
            adapter.PrewarmStep("late", -1);
            adapter.BeginFrame(8, 4d);
            Assert.That(adapter.PrewarmStep("late", -1), Is.Zero);
            // The late engine starts a job after its prewarm returns 0, and the device prewarm
            // counter is still 1 from the earlier engine.
            var job = adapter.StartJob("late", 0, 1, 4d, 0d);
            Assert.That(job, Is.GreaterThan(0));
            Assert.That(device.PrewarmCalls, Is.EqualTo(1));
            adapter.BeginFrame(9, 4d);
            adapter.StepJob(job);
            // Done set between frames 9 and 10 lets the job reach Ready in frame 10.
            device.Done = true;
            adapter.BeginFrame(10, 4d);
            Assert.That(adapter.StepJob(job), Is.EqualTo(SkyJobState.Ready));

            // Losing the device resources also withdraws permission to open an engine in flight.
            device.Lost = true;
            Assert.That(
                adapter.CanOpenEngineInFlight(parameters),
                Is.False);
        }

        /// <summary>
        /// Shared setup used by most tests: allocate cells, open engine "key" with null parameters,
        /// confirm Ready in frame 1, warm at size 1024 and tile 128, run prewarm in frames 2 and 3,
        /// then start generation 7 on cell 0. Callers continue from frame 4, and a positive return
        /// means the job was accepted.
        /// </summary>
        private static int Start(SkyV7NativeBackendAdapter adapter)
        {
            Assert.That(
                adapter.AllocateCells(1024, SkyCellFormat.Rgba16F),
                Is.True);
            adapter.OpenEngine("key", "look", null);
            adapter.BeginFrame(1, 4d);
            Assert.That(adapter.EngineStatus("key"), Is.EqualTo(SkyEngineStatus.Ready));
            adapter.WarmEngine("key", 1024, 128);
            adapter.BeginFrame(2, 4d);
            adapter.PrewarmStep("key", -1);
            adapter.BeginFrame(3, 4d);
            adapter.PrewarmStep("key", -1);
            return adapter.StartJob("key", 0, 7, 4d, 0d);
        }

        [TestCase(2)]
        [TestCase(4)]
        public void ResidentCells_EveryAllocatedCellStarts_AndCancelledOwnerWaitsForItsReceipt(int count)
        {
            // Capacity sets how many cells Device.Allocate reports, and CanReplaceCell accepts
            // only 0 to cells - 1.
            var device = new Device { Capacity = count };
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            var jobs = new int[count];
            jobs[0] = Start(adapter);
            for (var cell = 1; cell < count; cell++)
            {
                // Each further cell gets its own generation 7 + cell; for count 4 the cells 0 to 3
                // carry generations 7, 8, 9 and 10.
                jobs[cell] = adapter.StartJob("key", cell, 7 + cell, 4d, 0d);
            }

            for (var cell = 0; cell < count; cell++)
            {
                Assert.That(
                    jobs[cell],
                    Is.GreaterThan(0),
                    $"Allocated physical cell {cell} must accept a job");
            }
            // Starting again on cell 0, which already has an owner, is refused; so is cell count,
            // one past the last allocated cell (cell 4 when count is 4).
            Assert.That(
                adapter.StartJob("key", 0, 99, 4d, 0d),
                Is.LessThanOrEqualTo(0),
                "An existing owner cannot be replaced");
            Assert.That(
                adapter.StartJob("key", count, 99, 4d, 0d),
                Is.LessThanOrEqualTo(0),
                "Only actually allocated cells exist");

            // Stepping every job in frame 4 submits it, so each cell now holds a GPU submission
            // that has not completed.
            adapter.BeginFrame(4, 4d);
            foreach (var job in jobs)
            {
                adapter.StepJob(job);
            }
            // The last cell is cancelled; with its submission still pending, a new start on that
            // cell must be refused.
            var cancelled = count - 1;
            adapter.CancelJob(jobs[cancelled]);
            Assert.That(
                adapter.StartJob(
                    "key",
                    cancelled,
                    99,
                    4d,
                    0d),
                Is.LessThanOrEqualTo(0),
                "Cancellation does not release an owned GPU receipt");

            // After Done is set and one frame passes, the cancelled job's submission completes and
            // the same cell accepts a new owner.
            device.Done = true;
            adapter.BeginFrame(5, 4d);
            Assert.That(
                adapter.StartJob(
                    "key",
                    cancelled,
                    99,
                    4d,
                    0d),
                Is.GreaterThan(0),
                "Own completion retires the physical-cell owner");
        }

        [Test]
        public void ReadyRequiresCompletion_CancelRevokesIt_ReleaseWaitsForGpu()
        {
            var device = new Device();
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            var job = Start(adapter);
            Assert.That(job, Is.GreaterThan(0));
            adapter.BeginFrame(4, 4d);
            // A submitted job that has not completed is Running, and its generation is not ready.
            Assert.That(adapter.StepJob(job), Is.EqualTo(SkyJobState.Running));
            Assert.That(adapter.IsReady(0, 7), Is.False);

            // Releasing while the job is in flight leaves the fake's two default cells held until
            // the GPU completes; after Done and one frame the cell tally reaches zero, and the
            // released generation never becomes ready.
            adapter.ReleaseCells();
            Assert.That(adapter.Tally(SkyResourceKind.Cell).Count, Is.EqualTo(2));
            device.Done = true;
            adapter.BeginFrame(5, 4d);
            Assert.That(adapter.Tally(SkyResourceKind.Cell).Count, Is.Zero);
            Assert.That(adapter.IsReady(0, 7), Is.False);
        }

        [Test]
        public void CompletedGenerationSurvivesFinishButIsRevokedOnRtLossAndRestoredEmpty()
        {
            var device = new Device();
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            var job = Start(adapter);
            adapter.BeginFrame(4, 4d);
            adapter.StepJob(job);
            device.Done = true;
            adapter.BeginFrame(5, 4d);
            Assert.That(adapter.StepJob(job), Is.EqualTo(SkyJobState.Ready));
            // Generation 7 stays ready after mips and FinishJob, and readiness is per generation:
            // generation 8 on the same cell is not ready.
            adapter.GenerateMips(0);
            adapter.FinishJob(job);
            Assert.That(adapter.IsReady(0, 7), Is.True);
            Assert.That(adapter.IsReady(0, 8), Is.False);

            // Setting Lost revokes readiness and raises ContextLost at once; the next BeginFrame
            // clears ContextLost so the caller can restore.
            device.Lost = true;
            Assert.That(adapter.IsReady(0, 7), Is.False);
            Assert.That(adapter.ContextLost, Is.True);
            adapter.BeginFrame(6, 4d);
            Assert.That(
                adapter.ContextLost,
                Is.False,
                "Store должен получить возможность вызвать Restore");
            // Restore allocates again, giving back the two default cells, but the lost generation
            // 7 does not come back as ready.
            Assert.That(adapter.RestoreAfterContextLoss(), Is.True);
            Assert.That(adapter.IsReady(0, 7), Is.False);
            Assert.That(adapter.Tally(SkyResourceKind.Cell).Count, Is.EqualTo(2));
        }

        [Test]
        public void CancellingSupersededJobKeepsNewerCompletedGenerationReady()
        {
            var device = new Device();
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            var old = Start(adapter);
            adapter.BeginFrame(4, 4d);
            adapter.StepJob(old);
            device.Done = true;
            adapter.BeginFrame(5, 4d);
            Assert.That(adapter.StepJob(old), Is.EqualTo(SkyJobState.Ready));
            // Pending device work keeps the finished job tracked while generation 8 takes the cell.
            device.WarmPending = true;
            adapter.FinishJob(old);
            // Generation 8 takes cell 0 while the finished generation-7 job is still tracked.
            var next = adapter.StartJob("key", 0, 8, 4d, 0d);
            adapter.BeginFrame(6, 4d);
            // The first step submits; because Done is already true, the second step in the same
            // frame polls Complete and the job becomes Ready.
            adapter.StepJob(next);
            Assert.That(adapter.StepJob(next), Is.EqualTo(SkyJobState.Ready));
            // Cancelling the older, superseded job must not revoke the newer generation's
            // readiness on the shared cell.
            adapter.CancelJob(old);
            Assert.That(adapter.IsReady(0, 8), Is.True);
        }

        [Test]
        public void ClosingWarmEngineWaitsForItsGpuSubmission()
        {
            var device = new Device();
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            Start(adapter);
            // The fake's Close throws while WarmPending is true; the test requires CloseEngine not
            // to surface that exception.
            device.WarmPending = true;
            Assert.DoesNotThrow(() => adapter.CloseEngine("key"));
            // Cells stay held while the warm submission is pending; once it clears, a Pump call is
            // enough to release them with no new frame.
            adapter.ReleaseCells();
            Assert.That(adapter.Tally(SkyResourceKind.Cell).Count, Is.EqualTo(2));
            device.WarmPending = false;
            adapter.Pump();
            Assert.That(adapter.Tally(SkyResourceKind.Cell).Count, Is.Zero);
        }

        [Test]
        public void HeavyWarmCannotRunOutsideConnectingHold()
        {
            // A 40 ms warm cost at a 4 ms budget, with no connecting hold set: the second prewarm
            // step returns -1 and the engine ends Failed.
            var device = new Device { WarmCost = 40d };
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            adapter.AllocateCells(1024, SkyCellFormat.Rgba16F);
            adapter.OpenEngine("key", "look", null);
            adapter.BeginFrame(1, 4d);
            adapter.EngineStatus("key");
            adapter.WarmEngine("key", 1024, 128);
            adapter.BeginFrame(2, 4d);
            adapter.PrewarmStep("key", -1);
            adapter.BeginFrame(3, 4d);
            Assert.That(
                adapter.PrewarmStep("key", -1),
                Is.EqualTo(-1));
            Assert.That(
                adapter.EngineStatus("key"),
                Is.EqualTo(SkyEngineStatus.Failed));
        }

        [Test]
        public void RecoveryTouchOutsideEntryCompletesUnderOrdinaryBudget()
        {
            var device = new Device();
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            adapter.BeginFrame(0, 4d);
            // Programs are prepared first so the program tally after restore can be checked
            // against 1.
            adapter.PreparePrograms();

            int completed = Start(adapter);
            adapter.BeginFrame(4, 4d);
            adapter.StepJob(completed);
            device.Done = true;
            adapter.BeginFrame(5, 4d);
            adapter.StepJob(completed);
            adapter.FinishJob(completed);

            device.Lost = true;
            Assert.That(adapter.ContextLost, Is.True);
            adapter.BeginFrame(6, 4d);
            // Restore after the loss must keep one program prepared.
            Assert.That(adapter.RestoreAfterContextLoss(), Is.True);
            Assert.That(adapter.Tally(SkyResourceKind.Program).Count, Is.EqualTo(1));

            adapter.SetEntryPhase(false, false);
            adapter.OpenEngine("next", "look", null);
            adapter.BeginFrame(7, 4d);
            adapter.EngineStatus("next");
            adapter.WarmEngine("next", 1024, 128);
            // TouchCell marks cell 0 for the next engine; the fake reports NaN for touch cost, and
            // three prewarm frames at the ordinary 4 ms budget finish with 0.
            adapter.TouchCell("next", 0);
            adapter.BeginFrame(8, 4d);
            adapter.PrewarmStep("next", 0);
            adapter.BeginFrame(9, 4d);
            adapter.PrewarmStep("next", 0);
            adapter.BeginFrame(10, 4d);
            Assert.That(
                adapter.PrewarmStep("next", 0),
                Is.EqualTo(0));
            // Done is still true from before, so the job submitted in frame 11 completes in frame
            // 12 and generation 8 becomes ready.
            var job = adapter.StartJob("next", 0, 8, 4d, 0d);
            adapter.BeginFrame(11, 4d);
            adapter.StepJob(job);
            adapter.BeginFrame(12, 4d);
            Assert.That(
                adapter.StepJob(job),
                Is.EqualTo(SkyJobState.Ready));
            Assert.That(adapter.IsReady(0, 8), Is.True);
        }

        [Test]
        public void UnsupportedNativeProfileFailsInsteadOfHoldingEntry()
        {
            // A device reporting unsupported must give Failed from the native profile check, not a
            // status that keeps entry waiting.
            var device = new Device { IsSupported = false };
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            var status = SkyV7BackendFactory.NativeProfileStatus(adapter, false);
            Assert.That(status, Is.EqualTo(SkyEngineStatus.Failed));
        }

        [Test]
        public void CompletedGpuFaultDoesNotWaitForAbandonedTimingSample()
        {
            // The two calls differ only in the first argument: true yields Pending, false yields
            // Failed.
            Assert.That(
                SkyV7CompletionPolicy.Resolve(true, true, true, false),
                Is.EqualTo(SkyV7GpuCompletion.Pending));
            Assert.That(
                SkyV7CompletionPolicy.Resolve(false, true, true, false),
                Is.EqualTo(SkyV7GpuCompletion.Failed));
        }

        [Test]
        public void NativeStagingAllowsAdaptiveRegionsWithoutReducingCubeResolution()
        {
            var device = new Device();
            // Start warms with size 1024 and tile 128, and the device records both values.
            Start(new SkyV7NativeBackendAdapter(device, () => 0d));
            Assert.That(device.WarmSize, Is.EqualTo(1024));

            // A fresh budget's tile edge for a NaN cost must lie in 1 to 32; the warm tile must be
            // at least that edge and divide the cube size evenly, as 128 divides 1024 eight times.
            var budget = new SkyV7NativeWorkBudget();
            int firstEdge = budget.TileEdge(double.NaN);
            Assert.That(firstEdge, Is.InRange(1, 32));
            Assert.That(device.WarmTile, Is.GreaterThanOrEqualTo(firstEdge));
            Assert.That(1024 % device.WarmTile, Is.Zero);
        }

        [Test]
        public void FailedReceiptReachesBackendAndSurvivesEndJob()
        {
            // A non-empty Failure makes the fake's Poll return Failed once Done is set; the text
            // carries the stage and timing that the reason checks look for.
            var device = new Device { Failure = "stage=TILE; issueFrame=221; skyGpuMs=17.913833318743855; budgetMs=12" };
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            var job = Start(adapter);
            adapter.BeginFrame(4, 12d);
            adapter.StepJob(job);
            device.Done = true;
            adapter.BeginFrame(5, 12d);
            Assert.That(adapter.StepJob(job), Is.EqualTo(SkyJobState.Failed));
            // The job's failure reason comes from the device text, so it contains TILE and 17.913,
            // and the same reason is passed back through ReportFailure.
            Assert.That(
                adapter.JobFailureReason(job),
                Does.Contain("TILE").And.Contain("17.913"));
            Assert.That(
                device.ReportedFailure,
                Is.EqualTo(adapter.JobFailureReason(job)));
            // The fake returns 0.5 only while submitted and not ended, and 0 after EndJob, so the
            // expected 0.5 is the submitted value; the failed generation is never ready.
            Assert.That(adapter.JobProgress(job), Is.EqualTo(0.5));
            Assert.That(adapter.IsReady(0, 7), Is.False);
        }

        [Test]
        public void UnknownJobHasAnExplicitFailureReason()
        {
            var adapter = new SkyV7NativeBackendAdapter(new Device(), () => 0d);
            // An id that was never issued steps as Failed, and its reason names the id.
            Assert.That(adapter.StepJob(999), Is.EqualTo(SkyJobState.Failed));
            Assert.That(
                adapter.JobFailureReason(999),
                Does.Contain("999"));
        }

        [Test]
        public void PrewarmTimerFailureRetainsExceptionAndDoesNotRetry()
        {
            // Warm throws this exception on every call, after counting the call.
            var device = new Device
            {
                WarmError = new NotSupportedException(
                    "Owned GPU recorder unavailable")
            };
            var adapter = new SkyV7NativeBackendAdapter(device, () => 0d);
            adapter.AllocateCells(1024, SkyCellFormat.Rgba16F);
            adapter.OpenEngine("key", "look", null);
            adapter.BeginFrame(1, 12d);
            adapter.EngineStatus("key");
            adapter.WarmEngine("key", 1024, 128);
            adapter.SetEntryPhase(true, true);
            adapter.BeginFrame(2, 12d);
            // The failed warm returns -1, and the reason records the method, the exception type
            // and its message.
            Assert.That(adapter.PrewarmStep("key", 0), Is.EqualTo(-1));
            Assert.That(adapter.EngineFailureReason("key"), Does.Contain("Warm")
                .And.Contain("NotSupportedException")
                .And.Contain("Owned GPU recorder unavailable"));
            Assert.That(
                adapter.EngineFailureReason("key"),
                Does.Contain("Device.Warm"));
            // A later frame still returns -1 while the warm call count stays at 1, so a failed
            // warm is not retried.
            adapter.BeginFrame(3, 12d);
            Assert.That(adapter.PrewarmStep("key", 0), Is.EqualTo(-1));
            Assert.That(device.WarmCalls, Is.EqualTo(1));
        }

        [Test]
        public void PrewarmNegativeReturnHasExplicitReason()
        {
            // Every Prewarm call returns -1; after Start, the engine's failure reason must name
            // Prewarm and the -1 value.
            var adapter = new SkyV7NativeBackendAdapter(
                new Device { PrewarmResult = -1 },
                () => 0d);
            Start(adapter);
            Assert.That(
                adapter.EngineFailureReason("key"),
                Does.Contain("Prewarm").And.Contain("-1"));
        }

        [Test]
        public void LaunchGuardRefusal_HasExplicitReason_ForJobStartAndEngine()
        {
            // The admission lambda captures this local, so flipping it changes what the adapter
            // sees at its next check.
            var admit = true;
            var adapter = new SkyV7NativeBackendAdapter(new Device(), () => 0d)
            {
                LaunchAdmission = () => admit
            };
            ISkyBuildFailureDiagnostics diagnostics = adapter;
            Assert.That(diagnostics, Is.Not.Null,
                "адаптер отдаёт причину хранилищу");
            var job = Start(adapter);
            Assert.That(job, Is.GreaterThan(0),
                "SETUP: задание принято при допуске");
            // A start on an engine that was never opened returns -1; the reason for -1 names the
            // missing key and not the launch guard.
            Assert.That(adapter.StartJob("missing", 1, 8, 4d, 0d), Is.EqualTo(-1),
                "SETUP: старт без движка отклонён");
            Assert.That(diagnostics.JobFailureReason(-1),
                Does.Contain("missing").And.Not.Contain("launch-guard"));

            // With admission withdrawn, the step, a new start and a new engine all fail, and each
            // reports the same launch-guard-not-admitted reason; rejected starts report under id
            // -1.
            admit = false;
            adapter.BeginFrame(4, 4d);
            Assert.That(adapter.StepJob(job), Is.EqualTo(SkyJobState.Failed),
                "SETUP: сторож не допустил шаг");
            Assert.That(diagnostics.JobFailureReason(job),
                Is.EqualTo("launch-guard-not-admitted"));
            Assert.That(adapter.StartJob("key", 1, 8, 4d, 0d), Is.EqualTo(-1),
                "SETUP: сторож не допустил старт");
            Assert.That(diagnostics.JobFailureReason(-1),
                Is.EqualTo("launch-guard-not-admitted"));

            adapter.OpenEngine("other", "look", null);
            adapter.BeginFrame(5, 4d);
            Assert.That(adapter.EngineStatus("other"), Is.EqualTo(SkyEngineStatus.Failed),
                "SETUP: сторож не допустил движок");
            Assert.That(diagnostics.EngineFailureReason("other"),
                Is.EqualTo("launch-guard-not-admitted"));

            // Once admission returns, the same job steps as Running again, and its reason no
            // longer reads the guard text, so the reason follows the latest step.
            admit = true;
            adapter.BeginFrame(6, 4d);
            Assert.That(adapter.StepJob(job), Is.EqualTo(SkyJobState.Running),
                "SETUP: допуск вернулся");
            Assert.That(diagnostics.JobFailureReason(job),
                Is.Not.EqualTo("launch-guard-not-admitted"),
                "причина — по последнему шагу");
        }

        /// <summary>
        /// Scripted device shared by every test; tests set its public fields to control results,
        /// and it records what the adapter passed in. Cell and program counts are private and
        /// change only through Allocate, Release and PreparePrograms.
        /// </summary>
        private sealed class Device : ISkyV7NativeDevice, ISkyV7ResidentNativeDevice
        {
            /// <summary>
            /// Runs inside Allocate before cells are set, so a test can observe state at the moment
            /// of allocation.
            /// </summary>
            public Action AllocationAction;
            /// <summary>
            /// Number of cells Allocate reports; the default of 2 is why several tests expect a
            /// cell tally of 2.
            /// </summary>
            public int Capacity = 2;
            public string Failure = "";
            public string ReportedFailure = "";
            public string ProgressDiagnostic = "";
            /// <summary>
            /// NaN by default; a number makes prewarm report that GPU cost for every key.
            /// </summary>
            public double WarmCost = double.NaN;
            public bool IsSupported = true;
            public int WarmSize;
            public int WarmTile;
            public int WarmCalls;
            public int PrewarmCalls;
            public int PrewarmResult;
            /// <summary>
            /// Cell from the last Prewarm call; it starts at 0 because no initializer is given.
            /// </summary>
            public int LastPrewarmCell;
            public Exception WarmError;
            public Action WarmAction;
            /// <summary>
            /// Gates completion: while false every Poll returns Pending.
            /// </summary>
            public bool Done;
            public bool Lost;
            /// <summary>
            /// Drives HasPendingWork and makes Close throw while true.
            /// </summary>
            public bool WarmPending;
            private int cells;
            private int programs;

            public int ResidentCellCapacity => cells;

            public bool CanReplaceCell(int cell)
            {
                // Only indices from 0 up to the allocated count are replaceable, so nothing is
                // replaceable before Allocate or after Release.
                return cell >= 0 && cell < cells;
            }

            public bool Supported => IsSupported;

            public bool ResourcesLost => Lost;

            public bool HasPendingWork => WarmPending;

            public void Pump()
            {
            }

            public double PrewarmGpuCostMs(string key)
            {
                return WarmCost;
            }

            public double TouchGpuCostMs(string key)
            {
                return double.NaN;
            }

            public bool Allocate(int size, SkyCellFormat format)
            {
                // AllocationAction runs before cells are set, and Lost is cleared here and nowhere
                // else in the fake.
                AllocationAction?.Invoke();
                cells = Capacity;
                Lost = false;
                return true;
            }

            public void Release(bool keepPrograms = false)
            {
                // Release always drops cells; programs are dropped unless keepPrograms is true.
                cells = 0;
                if (!keepPrograms)
                {
                    programs = 0;
                }
            }

            public int PreparePrograms()
            {
                programs = 1;
                return 1;
            }

            public bool Open(string key, string look, SkyV7EngineParams parameters)
            {
                return true;
            }

            public void Close(string key)
            {
                // Closing while warm work is pending throws, which tests use to check that the
                // adapter does not close an engine during a pending submission.
                if (WarmPending)
                {
                    throw new InvalidOperationException("pending warm");
                }
            }

            public void Warm(string key, int size, int tile)
            {
                // The call is counted before WarmError is thrown, so a failing warm still shows up
                // in WarmCalls.
                WarmCalls++;
                if (WarmError != null)
                {
                    throw WarmError;
                }
                WarmAction?.Invoke();
                WarmSize = size;
                WarmTile = tile;
            }

            public void Touch(string key, int cell)
            {
            }

            public int Prewarm(string key, int cell)
            {
                LastPrewarmCell = cell;
                PrewarmCalls++;
                // Every call returns the same PrewarmResult; the default 0 reports no remaining
                // work.
                return PrewarmResult;
            }

            public ISkyV7JobCommands CreateJob(string key, int cell, int generation, SkyV7FrameBudget budget)
            {
                // Each job gets its own Commands object, but all of them read the same Done and
                // Failure fields of this device.
                return new Commands(this);
            }

            public void EndJob(ISkyV7JobCommands commands)
            {
                ((Commands)commands).Ended = true;
            }

            public SkyResourceTally Tally(SkyResourceKind kind)
            {
                int count;
                switch (kind)
                {
                    case SkyResourceKind.Program:
                        count = programs;
                        break;
                    case SkyResourceKind.Cell:
                        count = cells;
                        break;
                    default:
                        count = 0;
                        break;
                }
                // Cell and program counts come from the private fields; other kinds report 0, and
                // the second value is always 0.
                return new SkyResourceTally(count, 0L);
            }

            /// <summary>
            /// Single-packet job: one TrySubmit exhausts it, and completion and failure are read
            /// from the owning device at poll time.
            /// </summary>
            private sealed class Commands : ISkyV7JobCommands, ISkyV7JobDiagnostics, ISkyV7JobProgressDiagnostics
            {
                private readonly Device device;
                private bool submitted;
                public bool Ended;

                public Commands(Device device)
                {
                    this.device = device;
                }

                public string FailureReason => device.Failure;

                public string Diagnostic => device.ProgressDiagnostic;

                public void ReportFailure(string reason)
                {
                    device.ReportedFailure = reason;
                }

                /// <summary>
                /// True until the first TrySubmit, so each job has exactly one packet to submit.
                /// </summary>
                public bool HasNext => !submitted;

                public double Progress
                {
                    get
                    {
                        // Progress is 0 before submission and after EndJob, and 0.5 in between.
                        if (Ended || !submitted)
                        {
                            return 0d;
                        }
                        return 0.5;
                    }
                }

                public double GpuCostMs => 1d;

                public double CpuCostMs => 0.1;

                public bool TrySubmit(out long ticket)
                {
                    // Every job returns ticket 1; Poll ignores the ticket and reads only the
                    // device flags.
                    ticket = 1L;
                    submitted = true;
                    return true;
                }

                public SkyV7GpuCompletion Poll(long ticket)
                {
                    // Done is checked before Failure, so a failure text shows up only once the
                    // device reports completion.
                    if (!device.Done)
                    {
                        return SkyV7GpuCompletion.Pending;
                    }
                    if (!string.IsNullOrEmpty(device.Failure))
                    {
                        return SkyV7GpuCompletion.Failed;
                    }
                    return SkyV7GpuCompletion.Complete;
                }

                public void Retire(long ticket)
                {
                }
            }
        }
    }
}
