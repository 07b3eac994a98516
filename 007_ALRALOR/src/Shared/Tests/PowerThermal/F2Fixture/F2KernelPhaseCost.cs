/*
 * Measures what each part of one flight step costs. It rebuilds a scenario's final input from the
 * golden corpus, then runs the full step and its parts again and again with a timer read between
 * parts: replay, durability wear, the governor kernel's begin, dispatch and settle, schema
 * validation and encoding, copies, and reading the checkpoint anchor. Kernel and schema members
 * are reached by reflection, so their timings include the cost of invoking them. One PhaseTimer
 * collects ticks, and allocated bytes when a counter is supplied, under each phase name. It yields
 * one row per phase with mean microseconds and kilobytes per measured iteration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.PowerThermal.F2Fixture
{
    public static class F2KernelPhaseCost
    {
        /// <summary>
        /// Covers static members of any visibility, so kernel and schema methods can be found by
        /// name whether or not they are public.
        /// </summary>
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        private static readonly Assembly Shared = typeof(F2FlightStep).Assembly;

        /// <summary>
        /// throwOnError is true, so if the type name does not resolve, the static initialiser
        /// throws and the class cannot be used at all.
        /// </summary>
        private static readonly Type Kernel = Shared.GetType("ALRALOR.Shared.PowerThermal.GovernorKernelV03", true);

        private static readonly Type Schema = typeof(GovernorSchemaV03);

        /// <summary>
        /// Single throws when no non-generic static method, or more than one overload, has this
        /// name, so each name looked up here must be unique.
        /// </summary>
        private static MethodInfo M(Type t, string name)
        {
            return t.GetMethods(Static).Single(m => m.Name == name && !m.IsGenericMethodDefinition);
        }

        /// <summary>
        /// Resolves the enum type by full name in the shared assembly and parses the member name;
        /// an unknown type or member name throws.
        /// </summary>
        private static object Enum(string type, string value)
        {
            return System.Enum.Parse(Shared.GetType(type, true), value);
        }

        public static F2FlightStepInput FromCorpus(F2GoldenCorpus corpus, string scenarioName)
        {
            var scenario = corpus.scenarios.Single(s => s.name == scenarioName);
            var profile = F2GoldenRunner.Profile(corpus, scenario, new Dictionary<string, F2FlightProfile>(StringComparer.Ordinal));
            F2GoldenEntry result = null;
            // Only the last entry is kept, and the scenario must yield at least one, because that
            // entry's Next state becomes the returned input's state.
            foreach (var entry in F2GoldenRunner.Run(scenario, profile))
            {
                result = entry;
            }

            // The context comes from the last step that has a non-empty c, which may come before
            // the final step; the pilot is always taken from the final step.
            var last = scenario.steps.Last(s => s.c != null && s.c.Length != 0);
            var input = F2GoldenCodec.Context(last.c, profile);
            input.State = result.Result.Next;
            var final = scenario.steps.Last();
            input.Pilot = F2GoldenCodec.Pilot(final.p);
            return input;
        }

        /// <summary>
        /// Mutable timing state shared by every phase; mark and alloc hold the starting point of
        /// the phase now being measured.
        /// </summary>
        private sealed class PhaseTimer
        {
            public F2FlightProfile profile;

            public long alloc;

            public Func<long> allocated;

            public long mark;

            public bool on;

            public Dictionary<string, long> ticks;

            public List<string> names;

            public Dictionary<string, long> bytes;

            public int n;

            /// <summary>
            /// Predicate for Single: exactly one electrical source must carry the generator
            /// dispatch's module id, or the lookup throws.
            /// </summary>
            internal bool IsGeneratorSource(GovernorProfileElectricalSourcesV03 s)
            {
                return s.moduleId == profile.GeneratorDispatch.SourceModuleId;
            }

            /// <summary>
            /// Resets the starting point without recording anything, so work done just before it is
            /// charged to no phase.
            /// </summary>
            internal void Restart()
            {
                alloc = allocated == null ? 0 : allocated();
                mark = Stopwatch.GetTimestamp();
            }

            internal void Record(string name)
            {
                // The clock and the allocation counter are read before any dictionary work and the
                // start is reset after it, so the bookkeeping is charged neither to this phase nor
                // to the next. While on is false (warmup), nothing is stored, but the start is
                // still reset.
                long time = Stopwatch.GetTimestamp();
                long value = allocated == null ? 0 : allocated();
                if (on)
                {
                    if (!ticks.ContainsKey(name))
                    {
                        // Names are added on their first measured use, so the rows come out in the
                        // order the phases run.
                        names.Add(name);
                        ticks[name] = 0;
                        bytes[name] = 0;
                    }

                    ticks[name] += time - mark;
                    bytes[name] += value - alloc;
                }

                alloc = allocated == null ? 0 : allocated();
                mark = Stopwatch.GetTimestamp();
            }

            /// <summary>
            /// Mean per iteration, e.g. 50,000 ticks at a frequency of 10,000,000 with n = 100
            /// gives 50,000 × 1e6 / 1e7 / 100 = 50 µs; Kb is -1 when there is no allocation
            /// counter.
            /// </summary>
            internal F2PhaseRow ToRow(string x)
            {
                return new F2PhaseRow()
                {
                    Name = x,
                    MeanUs = ticks[x] * 1e6 / Stopwatch.Frequency / n,
                    Kb = allocated == null ? -1 : (double)bytes[x] / 1024 / n
                };
            }
        }

        /// <summary>
        /// Runs warmup + n iterations and keeps only the last n; if n is zero, the divisions in
        /// ToRow divide by zero.
        /// </summary>
        public static List<F2PhaseRow> Measure(F2FlightStepInput input, F2LifecycleStateV1 lifecycle, int warmup, int n, Func<long> allocated)
        {
            var state = new PhaseTimer();
            state.allocated = allocated;
            state.n = n;
            state.profile = input.Profile;
            // Reads the governor profile from a non-public instance property by reflection.
            var profile = (GovernorProfileV03)typeof(F2FlightProfile).GetProperty("GovernorUnsafe", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(state.profile);
            MethodInfo begin = M(Kernel, "BeginPropulsionTickTrusted");
            MethodInfo input1 = M(Schema, "ValidateTickInputTrusted");
            MethodInfo input2 = M(Schema, "ValidateTickInputTrustedTyped");
            MethodInfo state1 = M(Schema, "ValidateStateTyped");
            MethodInfo state2 = M(Schema, "ReadStateValidatedProfile");
            MethodInfo state3 = M(Schema, "Encode");
            MethodInfo copy = Schema.GetMethods(Static).Single(m => m.Name == "Copy" && m.IsGenericMethodDefinition);
            MethodInfo typed = copy.MakeGenericMethod(typeof(GovernorStateV03));
            MethodInfo typed1 = copy.MakeGenericMethod(typeof(GovernorTickResultV03));
            object production = Enum("ALRALOR.Shared.PowerThermal.ProductionDispatchPolicyV03", "Production");
            object policy = Enum("ALRALOR.Shared.PowerThermal.GovernorProtectionPolicyV03", "ExternalAvailability");
            F2FlightState before = input.State;
            // One real step runs before the loop. Its Next adapter decides whether a generator
            // request is added, and its DemandJ and ActualJ feed Dispatch and Settle in every
            // iteration.
            F2FlightStepResult result = F2FlightStep.Step(input);
            GovernorStateV03 pre = before.Fork().Governor;
            F2PropulsionChannel[] channels = state.profile.Channels.ToArray();
            // Each channel requests its rated useful watts, followed by the profile's service
            // requests; e.g. two channels and one service request give three entries, plus the
            // generator at its source's maximum output when it is latched.
            List<ModuleRequestV03> dispatch = channels.Select(c => new ModuleRequestV03()
            {
                id = c.ModuleId,
                requestedW = c.RatedUsefulW
            }).Concat(state.profile.ServiceRequests).ToList();
            if (result.Next.Adapter.GeneratorLatched && state.profile.GeneratorDispatch != null)
            {
                dispatch.Add(new ModuleRequestV03()
                {
                    id = state.profile.GeneratorDispatch.SourceModuleId,
                    requestedW = profile.electrical.sources.Single(state.IsGeneratorSource).maxOutputW.value
                });
            }

            var modules = dispatch.ToArray();
            var installed = channels.Select(c => c.ModuleId).ToArray();
            // The pre-tick ship temperature, tick index and checkpoint tree are computed once,
            // outside the loop, so they are never timed.
            double before1 = GovernorIntegratorV03.ShipTemperature(profile, pre.shipEnergyJ, pre.shipEnergyRemainderJ);
            long before2 = (long)pre.tickIndex;
            object cp0 = F2JsonTree.Parse(F2GoldenCodec.Node(before, state.profile, lifecycle));
            state.names = new List<string>();
            state.ticks = new Dictionary<string, long>();
            state.bytes = new Dictionary<string, long>();
            state.on = false;
            state.mark = 0;
            state.alloc = 0;
            for (int c = 0; c < warmup + state.n; c++)
            {
                state.on = c >= warmup;
                // Every iteration forks fresh copies of the starting state, so no iteration sees
                // another's changes. These forks and the replay begin come before Restart and are
                // not timed.
                var replay = F2ReplayChain.Begin(state.profile, before.Fork());
                F2FlightState work = before.Fork();
                state.Restart();
                F2FlightStep.Step(input);
                state.Record("step");
                // The replay.step phase also includes building this input object.
                replay.Step(new F2FlightStepInput()
                {
                    Profile = state.profile,
                    State = replay.Current,
                    ExpectedShipInstanceId = input.ExpectedShipInstanceId,
                    Pilot = input.Pilot,
                    Ttx = input.Ttx,
                    CPrime = input.CPrime,
                    DeltaTime = input.DeltaTime,
                    Environment = input.Environment,
                    RequestedMode = input.RequestedMode
                });
                state.Record("replay.step");
                replay.Finish();
                state.Record("replay.finish");
                F2ModuleDurabilityStateV1 durability = F2ModuleDurability.PreTick(before.Durability, state.profile.Durability, before1, before2, 30);
                state.Record("wear.preTick");
                GovernorStateV03 a = F2ModuleDurability.Project(durability, pre);
                state.Record("wear.projectPre");
                object kernel = begin.Invoke(null, new object[] { profile, a, input.RequestedMode, modules, input.Environment, installed, production, before.Adapter.ResourceCarryKg, policy, null });
                state.Record("kernel.begin");
                // Both validation methods get the same arguments and their results are thrown
                // away, so their costs can be compared side by side.
                input2.Invoke(null, new object[] { profile, a, input.RequestedMode, modules, input.Environment });
                state.Record("kernel.begin.validateTickInput");
                input1.Invoke(null, new object[] { profile, a, input.RequestedMode, modules, input.Environment });
                state.Record("tree.kernel.begin.validateTickInput");
                Type type = kernel.GetType();
                type.GetMethod("Dispatch").Invoke(kernel, new object[] { result.DemandJ });
                state.Record("kernel.dispatch");
                GovernorTickResultV03 tick = (GovernorTickResultV03)type.GetMethod("Settle").Invoke(kernel, new object[] { result.ActualJ });
                state.Record("kernel.settle");
                // No Record comes between this point and PostTick, so reading the work evidence
                // and building the map are charged to wear.postTick.
                EnergyAmountV03[] evidence = (EnergyAmountV03[])type.GetProperty("WorkEvidence").GetValue(kernel);
                // Energy is summed per module id with ordinal comparison, e.g. entries of 5 J and
                // 7 J for one id become 12 J.
                Dictionary<string, double> actual = evidence.GroupBy(x => x.id, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.Sum(y => y.energyJ), StringComparer.Ordinal);
                F2ModuleDurabilityStateV1 durability1 = F2ModuleDurability.PostTick(durability, state.profile.Durability, before1, before2, actual, 30, false);
                state.Record("wear.postTick");
                GovernorStateV03 b = F2ModuleDurability.Project(durability1, tick.state);
                state.Record("wear.projectPost");
                state1.Invoke(null, new object[] { b, profile });
                state.Record("output.validateTyped");
                object cp = state3.Invoke(null, new object[] { b });
                state.Record("tree.output.encode");
                state2.Invoke(null, new object[] { cp, profile });
                state.Record("tree.output.readValidated");
                durability1.Validate(state.profile);
                state.Record("output.wearValidate");
                typed.Invoke(null, new object[] { pre });
                state.Record("copy.state");
                typed1.Invoke(null, new object[] { tick });
                state.Record("copy.tickResult");
                // Times a bare fork and a Governor getter on their own.
                _ = before.Fork();
                state.Record("state.fork");
                _ = work.Governor;
                state.Record("state.governorGetter");
                F2ShipCheckpointV1.ValidateWithoutProfile(cp0);
                state.Record("anchor.rules");
                F2ShipCheckpointV1.Read(cp0, state.profile);
                state.Record("anchor.checkpointRead");
                F2OwnerAnchor board = F2OwnerAnchor.Read(before.ShipInstanceId, 1, 1, 1, 1, before.Kinematics, before.MassKg, before.InertiaKgm2, input.Ttx.BaseMassKg, input.Environment, input.RequestedMode, true, cp0, state.profile);
                state.Record("anchor.read");
                F2ShipCheckpointV1 checkpoint = board.Checkpoint();
                // Restart after Checkpoint() leaves that call untimed, so anchor.canonicalJson
                // covers only ToTree and CanonicalJson.
                state.Restart();
                F2ShipCheckpointV1.CanonicalJson(checkpoint.ToTree());
                state.Record("anchor.canonicalJson");
                board.ToFlightState();
                state.Record("anchor.toFlightState");
            }

            return state.names.Select(state.ToRow).ToList();
        }
    }
}
