/*
 * Advances one ship through a single fixed 1/30 s flight tick, coupling the pilot control laws to
 * the energy governor. Step first picks the governor state: verified, else provisional from a
 * replay chain, else the stored one. It then validates the input, rescales momentum for the
 * resource-dependent mass and asks the governor kernel for per-module limits. The control law runs
 * against limit-scaled authority, and its effort becomes per-channel energy demand that is
 * dispatched into grants; if any channel is short, the law runs again with that channel's
 * authority cut to the granted share. Settled work drives wear and the next governor state, and
 * without a replay it also drives schema validation and availability, before the kinematics are
 * integrated and rescaled to the new mass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    /// <summary>Канонический F2-шаг 30 Гц.</summary>
    public static class F2FlightStep
    {
        public const double CanonicalDeltaTime = 1.0 / 30.0;
        /// <summary>
        /// IsThirtyHz compares exactly against this float, so any other value, even one off in the
        /// last bit, fails validation with WRONG_CLOCK.
        /// </summary>
        public const float CanonicalStep = 1f / 30f;
        /// <summary>
        /// Relative slack ActualWork allows before a channel's settled work counts as exceeding its
        /// grant; inside this slack the work is clipped to the grant instead of refused.
        /// </summary>
        private const double GrantRoundingTolerance = 1e-5;
        /// <summary>
        /// Relative threshold used by Short; ActualWork also adds it as an absolute term in its
        /// overrun check.
        /// </summary>
        private const double ShortageRelativeTolerance = 1e-9;

        public static bool IsThirtyHz(float deltaTime) => deltaTime == CanonicalStep;

        /// <summary>
        /// Public entry without a replay chain, so the result carries a verified next state and the
        /// governor output is schema-validated.
        /// </summary>
        public static F2FlightStepResult Step(F2FlightStepInput input) => Step(input, null);

        internal static F2FlightStepResult Step(F2FlightStepInput input, F2ReplayChain replay)
        {
            // Prefers a governor state the input state holds as verified for this governor
            // profile; whenever one is found the kernel's trusted entry is used below.
            var prior = input?.State is not null && input.Profile is not null
                ? input.State.VerifiedFor(input.Profile.GovernorUnsafe)
                : null;
            // Only when nothing is verified and a replay chain is given does it fall back to a
            // provisional state from that chain.
            prior ??= replay is not null && input?.State is not null
                ? input.State.ProvisionalFor(replay)
                : null;
            // With neither, the raw stored governor is used and the proposal goes through the
            // validating kernel entry; Validate must follow this choice because it checks the
            // chosen governor's profile binding and durability projection.
            var governor = prior ?? input?.State?.Governor;
            Validate(input, governor);
            var profile = input.Profile;
            var state = input.State;
            var ttx = input.Ttx;
            var pilot = input.Pilot;
            float dt = input.DeltaTime;

            // Mass and inertia are the base hull plus resource mass read from the starting
            // governor state; the end of the step repeats this with the settled state.
            F2FlightMass.Compute(ttx.BaseMassKg, profile.ResourceMassKg(governor), ttx.LengthM, ttx.WidthM, out var mass, out var inertia);
            // Stored momenta belong to the mass saved in the state, so they are rescaled to the
            // mass just computed before any law reads them.
            ShipKinematicState StartKinematics = Rescale(state.Kinematics, state.MassKg, state.InertiaKgm2, mass, inertia);
            var GovernorProfile = profile.GovernorUnsafe;
            // The generator latch is decided once from the starting charge; both the request list
            // and the adapter state written at the end use this value.
            bool GeneratorLatched = NextGeneratorLatch(profile, state.Adapter.GeneratorLatched, governor);
            double TemperatureK = GovernorIntegratorV03.ShipTemperature(GovernorProfile, governor.shipEnergyJ, governor.shipEnergyRemainderJ);
            long TickIndex = (long)governor.tickIndex;
            // Wear is advanced before dispatch at the starting temperature, and the projection
            // writes it into the governor state the kernel reads.
            var Durability = F2ModuleDurability.PreTick(state.Durability, profile.Durability, TemperatureK, TickIndex, 30);
            var GovernorStart = F2ModuleDurability.Project(Durability, governor);

            // Module ids are passed to the kernel in profile channel order.
            string[] orderedModuleIds = profile.Channels.Select(channel => channel.ModuleId).ToArray();
            string[] moduleIds = new string[orderedModuleIds.Length];
            for (int index = 0; index < orderedModuleIds.Length; index++) moduleIds[index] = orderedModuleIds[index];
            var requests = Requests(profile, GeneratorLatched);
            // Both branches pass the same requests, policies, carried resources and announcement;
            // only the prior-state branch skips the wrapped tick input that the validating entry
            // takes.
            var proposal = prior is not null
                ? GovernorKernelV03.BeginPropulsionTickTrusted(
                    GovernorProfile, GovernorStart, input.RequestedMode, requests, input.Environment,
                    moduleIds, ProductionDispatchPolicyV03.Production,
                    state.Adapter.ResourceCarryKg, GovernorProtectionPolicyV03.ExternalAvailability,
                    input.Announced)
                : GovernorKernelV03.BeginPropulsionTick(
                    new GovernorTickInputV03
                    {
                        profile = GovernorProfile, state = GovernorStart, requestedMode = input.RequestedMode,
                        requests = requests, environment = input.Environment,
                    },
                    moduleIds, ProductionDispatchPolicyV03.Production,
                    state.Adapter.ResourceCarryKg, GovernorProtectionPolicyV03.ExternalAvailability, input.Announced);
            // Pilot axes are clamped to [-1, 1] before any law sees them.
            var raw = Clamped(pilot.Raw);
            // This timestamp span covers only the HUD demand estimate below and is reported as
            // HudObservationTicks.
            long hudStarted = Stopwatch.GetTimestamp();
            // The HUD probe uses nominal ratings at the current mass, and any channel the profile
            // lacks gets a zero rating so it cannot produce effort.
            var probe = ttx.Nominal;
            probe.MassKg = mass;
            probe.InertiaKgm2 = inertia;
            if (profile.Forward is null) probe.ThrustForwardN = 0f;
            if (profile.Reverse is null) probe.ThrustReverseN = 0f;
            if (profile.Lateral is null) probe.ThrustLateralN = 0f;
            if (profile.Yaw is null) probe.YawAccelRadPerSec2 = 0f;
            // This first law result feeds only the HUD requested-energy list, never the dispatch.
            var firstLaw = Laws(raw, pilot, StartKinematics, probe, ttx.Assist, dt);
            var demandEntries = new List<EnergyAmountV03>();
            var effortChannels = ChannelForces(firstLaw.Effort, ttx.Nominal, profile);
            foreach (var item in effortChannels)
            {
                var channel = item.Channel;
                // Requested energy is rated power times the applied share of full force times the
                // tick; a 3000 W channel at 500 of 1000 N asks 3000 × 0.5 / 30 = 50 J, and a
                // channel with zero full force asks nothing.
                var energyJ = item.Ideal <= 0d ? 0d : channel.RatedUsefulW * item.Applied / item.Ideal * CanonicalDeltaTime;
                demandEntries.Add(new EnergyAmountV03 { id = channel.ModuleId, energyJ = energyJ });
            }
            foreach (var request in profile.ServiceRequests)
                demandEntries.Add(new EnergyAmountV03 { id = request.id, energyJ = request.requestedW * CanonicalDeltaTime });
            long hudObservationTicks = Stopwatch.GetTimestamp() - hudStarted;
            // Dispatch runs on authority scaled by the kernel's limits, not on the nominal probe.
            var probeAuthority = Authority(ttx.Nominal, profile, proposal.Limits, mass, inertia);
            var probeLaw = Laws(raw, pilot, StartKinematics, probeAuthority, ttx.Assist, dt);
            var proposed = Demand(probeLaw.Effort, ttx.Nominal, profile, proposal.Limits);
            // Grants are requested once; the second law, if any, settles against these same
            // grants.
            var probeGrants = proposal.Dispatch(proposed);
            var hudDispatch = proposal.ObserveHud();
            // A single short channel is enough to trigger the second law evaluation.
            bool short_ = false;
            foreach (var grant in probeGrants)
            {
                var id = grant.moduleId;
                var demand = GovernorSeqV03.Single(proposed, item => item.id == id);
                if (Short(grant.grantedJ, demand.energyJ)) { short_ = true; break; }
            }
            // When short, only the short channels have their authority lowered; the others keep
            // the limit-scaled values.
            var authority = short_
                ? ShortageParams(probeAuthority, probeLaw.Effort, profile, proposed, probeGrants)
                : probeAuthority;
            // Re-running the law makes the effort fit the lowered authority; LawEvaluations then
            // reports 2.
            var secondLaw = short_ ? Laws(raw, pilot, StartKinematics, authority, ttx.Assist, dt) : probeLaw;
            // ActualWork refuses the tick if any channel's work exceeds its grant beyond
            // tolerance.
            var actualEffort = ActualWork(secondLaw.Effort, ttx.Nominal, profile, probeGrants);
            var settled = proposal.Settle(actualEffort);
            // Work evidence is summed per id, so repeated ids in WorkEvidence add up instead of
            // overwriting each other.
            var moduleWork = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var item in proposal.WorkEvidence)
                moduleWork[item.id] = (moduleWork.TryGetValue(item.id, out var previous) ? previous : 0d) + item.energyJ;
            // Post-tick wear still uses the starting temperature; the announced flag is passed
            // along.
            var durability = F2ModuleDurability.PostTick(Durability, profile.Durability, TemperatureK, TickIndex,
                moduleWork, 30, input.Announced is not null);
            // With an announcement, wear also sees the temperature of the settled governor energy.
            if (input.Announced is not null)
            {
                durability = F2ModuleDurability.AfterThermalStep(durability, profile.Durability,
                    GovernorIntegratorV03.ShipTemperature(
                        GovernorProfile, settled.state.shipEnergyJ, settled.state.shipEnergyRemainderJ), TickIndex);
            }
            var governorNext = F2ModuleDurability.Project(durability, settled.state);
            // Both stay null on the replay path, and availability also stays null when an
            // announcement is present.
            GovernorStateV03 nextGovernor = null;
            double[] availabilityNext = null;

            // The adapter keeps the latch chosen this tick and the kernel's outgoing resource
            // carry, with the version string Validate later demands.
            var adapter = new F2AdapterStateV1
            {
                Version = "f2-adapter-state/1", ProfileRevision = state.Adapter.ProfileRevision,
                GeneratorLatched = GeneratorLatched, ResourceCarryKg = proposal.ResourceCarryOut,
            };
            // Schema validation and availability run only without a replay chain, matching the
            // verified next state built below.
            if (replay is null)
            {
                var validated = GovernorSchemaV03.ValidateStateTyped(governorNext, GovernorProfile);
                if (!validated.ok)
                    throw new F2FlightRefusalException("INVALID_STATE",
                        "кандидат после проекции износа: " + string.Join(";", validated.errors.Select(x => x.path + ":" + x.code)));
                // The durability node is checked against the profile as well before the candidate
                // is accepted.
                durability.Validate(profile);
                nextGovernor = validated.value;
                if (input.Announced is null)
                {
                    // Four slots are allocated and filled by F2FlightAvailability.Compute.
                    availabilityNext = new double[4];
                    F2FlightAvailability.Compute(profile, nextGovernor, true, adapter, input.Environment, input.RequestedMode,
                        proposed, short_, availabilityNext);
                }
            }
            var kinematics = StartKinematics;
            // Integration uses the settled law's effort with the final authority, so a shortage
            // also limits motion.
            ShipIntegrator.StepResolved(ref kinematics, secondLaw.Effort, authority, input.CPrime, dt);
            // End mass comes from the settled governor state, so resources consumed this tick
            // change the mass the next tick starts from.
            F2FlightMass.Compute(ttx.BaseMassKg, profile.ResourceMassKg(settled.state), ttx.LengthM, ttx.WidthM, out var massNext, out var inertiaNext);
            // Momenta are rescaled from the start mass to the end mass, which is also what the
            // next state stores as MassKg.
            kinematics = Rescale(kinematics, mass, inertia, massNext, inertiaNext);
            if (!Finite(kinematics)) throw new F2FlightRefusalException("NON_FINITE_RESULT", "такт дал нефинитную кинематику");
            var nextState = new F2FlightState
            {
                ShipInstanceId = state.ShipInstanceId, Kinematics = kinematics,
                MassKg = massNext, InertiaKgm2 = inertiaNext, Adapter = adapter, Durability = durability,
            };
            return new F2FlightStepResult
            {
                Next = replay is null ? nextState.WithVerified(nextGovernor, GovernorProfile) : nextState.WithProvisional(
                    governorNext, replay),
                WorkJ = proposal.WorkEvidence, Effort = secondLaw.Effort,
                CommandThrust = secondLaw.Command.Thrust, CommandStrafeX = secondLaw.Command.StrafeX,
                CommandStrafeY = raw.StrafeY, CommandYawInput = secondLaw.YawInput,
                AlphaEffRadPerSec2 = ShipForces.ComputeAlphaEff(authority),
                StartMassKg = mass, Grants = probeGrants,
                ActualJ = actualEffort, Governor = settled, Limits = proposal.Limits, DemandJ = proposed,
                HudRequestedJ = demandEntries.ToArray(), HudObservationTicks = hudObservationTicks,
                HudDispatch = hudDispatch, HudStartTemperatureK = TemperatureK,
                LawEvaluations = short_ ? 2 : 1,
                ProbeEffort = probeLaw.Effort, Reservations = proposal.ReservationEvidence, EffortBranch = secondLaw.Branch,
                AvailabilityNext = availabilityNext,
            };
        }

        /// <summary>Pilot-owned generator: one profile decision per exact sample.</summary>
        internal static bool NextGeneratorLatch(F2FlightProfile profile, bool latched, GovernorStateV03 governor)
        {
            // Without a generator dispatch the latch stays as it was. The dispatch sees charge as
            // a share of storage capacity (2 MJ of 8 MJ gives 0.25), and with zero or negative
            // capacity it is given 1.
            if (profile.GeneratorDispatch is null) return latched;
            var capacity = profile.GovernorUnsafe.electrical.storage.capacityJ.value;
            return profile.GeneratorDispatch.Next(latched, capacity > 0d ? governor.electricalChargeJ / capacity : 1d);
        }

        /// <summary>Request order used by the pilot: channels, services, source.</summary>
        internal static ModuleRequestV03[] Requests(F2FlightProfile profile, bool latched)
        {
            // Each channel requests its rated power and services follow as given; the generator
            // source is appended last, only while latched, requesting its maximum output.
            var governor = profile.GovernorUnsafe;
            var requests = new List<ModuleRequestV03>();
            foreach (var channel in profile.Channels)
                requests.Add(new ModuleRequestV03 { id = channel.ModuleId, requestedW = channel.RatedUsefulW });
            requests.AddRange(profile.ServiceRequests);
            if (latched && profile.GeneratorDispatch is not null)
            {
                var sourceId = profile.GeneratorDispatch.SourceModuleId;
                requests.Add(new ModuleRequestV03
                {
                    id = sourceId,
                    requestedW = GovernorSeqV03.Single(governor.electrical.sources, source => source.moduleId == sourceId)
                        .maxOutputW.value,
                });
            }
            return requests.ToArray();
        }

        /// <summary>
        /// Demand 40 J with grant 30 J is short (10 &gt; 4e-8); with zero demand it is short only
        /// for a negative grant.
        /// </summary>
        private static bool Short(double grant, double demand) =>
            demand - grant > ShortageRelativeTolerance * demand;

        /// <summary>
        /// Runs flight assist, then resolves the effort the integrator would apply for that
        /// command, returning both plus which branches ended terminal.
        /// </summary>
        private static LawResult Laws(in ShipControl raw, in F2PilotInput pilot, in ShipKinematicState kin,
            in ShipParams p, in FlightAssistParams assist, float dt)
        {
            var lateral = FlightAssistLaw.Apply(in raw, kin.LinearVelocity, kin.Rotation, in p, in assist, dt,
                pilot.FlightAssistEnabled, out var lateralTerminal);
            // A heading target carries no torque fraction, so the yaw input is zero in that mode.
            var yaw = raw.YawKind == YawCommandKind.HeadingTarget ? 0f : raw.YawInput;
            bool heading = raw.YawKind == YawCommandKind.HeadingTarget;
            // Lost control zeroes every axis but keeps the yaw mode and heading, and passes
            // ControlLost on to the integrator.
            var command = new ShipControl
            {
                Thrust = pilot.ControlLost ? 0f : Clamp(lateral.Thrust),
                StrafeX = pilot.ControlLost ? 0f : Clamp(lateral.StrafeX),
                StrafeY = pilot.ControlLost ? 0f : raw.StrafeY,
                YawKind = heading ? YawCommandKind.HeadingTarget : YawCommandKind.TorqueFraction,
                YawInput = pilot.ControlLost ? 0f : Clamp(yaw),
                YawHeadingRad = heading ? raw.YawHeadingRad : 0f,
                ControlLost = pilot.ControlLost,
            };
            var effort = ShipIntegrator.ResolveEffort(in kin, in command, in p, dt, out var yawTerminal);
            // Command and YawInput are kept as they were before control-loss zeroing, and
            // LateralTerminal is cleared when control is lost.
            return new LawResult
            {
                Command = lateral, YawInput = yaw, Effort = effort,
                Branch = new F2EffortBranch
                {
                    LateralTerminal = lateralTerminal && !pilot.ControlLost,
                    YawTerminal = yawTerminal,
                },
            };
        }

        /// <summary>
        /// Demand is the rated-power share of the probe effort, capped by the kernel capacity: 50 J
        /// by formula with 40 J capacity gives 40 J. The list is sorted by id in ordinal order.
        /// </summary>
        private static EnergyAmountV03[] Demand(ResolvedShipEffort probe, ShipParams nominal, F2FlightProfile profile,
            GovernorPropulsionLimitV03[] limits)
        {
            var list = new List<EnergyAmountV03>();
            foreach (var item in ChannelForces(probe, nominal, profile))
            {
                var channel = item.Channel;
                var id = channel.ModuleId;
                var capacity = GovernorSeqV03.Single(limits, l => l.moduleId == id).capacityJ;
                var formulaDemand = item.Ideal > 0d
                    ? channel.RatedUsefulW / item.Ideal * item.Applied * CanonicalDeltaTime
                    : 0d;
                list.Add(new EnergyAmountV03 { id = channel.ModuleId, energyJ = Math.Min(capacity, formulaDemand) });
            }
            return GovernorSeqV03.SortOrdinal(list, x => x.id);
        }

        /// <summary>
        /// Splits the effort into channels: forward takes positive body thrust, reverse takes the
        /// negated negative part, lateral and yaw take magnitudes. Each is paired with its
        /// full-rating force.
        /// </summary>
        private static IEnumerable<(F2PropulsionChannel Channel, double Applied, double Ideal)> ChannelForces(
            ResolvedShipEffort effort, ShipParams nominal, F2FlightProfile profile)
        {
            if (profile.Forward is not null)
                yield return (profile.Forward, effort.BodyThrustN > 0f ? effort.BodyThrustN : 0f, nominal.ThrustForwardN);
            if (profile.Reverse is not null)
                yield return (profile.Reverse, effort.BodyThrustN < 0f ? -effort.BodyThrustN : 0f, nominal.ThrustReverseN);
            if (profile.Lateral is not null)
                yield return (profile.Lateral, Math.Abs(effort.BodyStrafeN), nominal.ThrustLateralN);
            // Yaw's full rating is expressed as torque, the rated angular acceleration times the
            // yaw inertia.
            if (profile.Yaw is not null)
                yield return (profile.Yaw, Math.Abs(effort.TorqueNm),
                    (double)nominal.YawAccelRadPerSec2 * nominal.YawTorqueInertiaKgm2);
        }

        /// <summary>
        /// For each short channel, authority becomes the probe force scaled by the granted share:
        /// 500 N applied, 40 J demanded, 30 J granted gives 375 N.
        /// </summary>
        private static ShipParams ShortageParams(ShipParams probe, ResolvedShipEffort probeEffort,
            F2FlightProfile profile, EnergyAmountV03[] demand, GovernorPropulsionGrantV03[] grants)
        {
            var result = probe;
            foreach (var item in ChannelForces(probeEffort, probe, profile))
            {
                var channel = item.Channel;
                var id = channel.ModuleId;
                var d = GovernorSeqV03.Single(demand, x => x.id == id).energyJ;
                var g = GovernorSeqV03.Single(grants, x => x.moduleId == id).grantedJ;
                if (!Short(g, d)) continue;
                var cap = item.Applied * (g / d);
                // Channels are matched to axes by reference; any short channel that is not
                // forward, reverse or lateral is treated as yaw.
                if (ReferenceEquals(channel, profile.Forward)) result.ThrustForwardN = (float)cap;
                else if (ReferenceEquals(channel, profile.Reverse)) result.ThrustReverseN = (float)cap;
                else if (ReferenceEquals(channel, profile.Lateral)) result.ThrustLateralN = (float)cap;
                else result.YawAccelRadPerSec2 = probe.YawTorqueInertiaKgm2 > 0f ? (float)(cap / probe.YawTorqueInertiaKgm2) : 0f;
            }
            return result;
        }

        /// <summary>
        /// Scales each nominal rating by its channel's capacity-to-request ratio and puts in the
        /// current mass and inertia.
        /// </summary>
        private static ShipParams Authority(ShipParams nominal, F2FlightProfile profile,
            GovernorPropulsionLimitV03[] limits, float massKg, float inertiaKgm2)
        {
            var result = nominal;
            result.MassKg = massKg; result.InertiaKgm2 = inertiaKgm2;
            result.ThrustForwardN = Scale(nominal.ThrustForwardN, profile.Forward, limits);
            result.ThrustReverseN = Scale(nominal.ThrustReverseN, profile.Reverse, limits);
            result.ThrustLateralN = Scale(nominal.ThrustLateralN, profile.Lateral, limits);
            result.YawAccelRadPerSec2 = Scale(nominal.YawAccelRadPerSec2, profile.Yaw, limits);
            return result;
        }

        private static float Scale(float nominal, F2PropulsionChannel channel, GovernorPropulsionLimitV03[] limits)
        {
            if (channel is null) return 0f;
            var id = channel.ModuleId;
            var limit = GovernorSeqV03.Single(limits, x => x.moduleId == id);
            // Capacity 60 J against 100 J requested gives 0.6; the ratio is held in [0, 1], and a
            // zero request or an absent channel gives zero authority.
            double ratio = limit.requestedJ > 0d ? Math.Max(0d, Math.Min(1d, limit.capacityJ / limit.requestedJ)) : 0d;
            return (float)(nominal * ratio);
        }

        /// <summary>
        /// Uses the same rated-power formula as Demand but without the capacity cap, in forward,
        /// reverse, lateral, yaw order instead of sorted, and checks each result against its grant.
        /// </summary>
        private static EnergyAmountV03[] ActualWork(ResolvedShipEffort effort, ShipParams nominal,
            F2FlightProfile profile, GovernorPropulsionGrantV03[] grants)
        {
            var result = new List<EnergyAmountV03>();
            void Add(F2PropulsionChannel channel, double magnitude, double fullMagnitude)
            {
                if (channel is null) return;
                double ideal = fullMagnitude > 0d
                    ? channel.RatedUsefulW / fullMagnitude * magnitude * CanonicalDeltaTime : 0d;
                var id = channel.ModuleId;
                var granted = GovernorSeqV03.Single(grants, x => x.moduleId == id).grantedJ;
                if (ideal > granted)
                {
                    // With a 40 J grant, work up to 40 × 1.00001 + 1e-9 ≈ 40.0004 J is clipped to
                    // 40 J; anything larger refuses the tick.
                    if (ideal > granted * (1.0 + GrantRoundingTolerance) + ShortageRelativeTolerance)
                        throw new F2FlightRefusalException("SETTLEMENT_EXCEEDS_GRANT",
                            $"канал {channel.ModuleId} превысил выданную работу");
                    ideal = granted;
                }
                result.Add(new EnergyAmountV03 { id = channel.ModuleId, energyJ = ideal });
            }
            Add(profile.Forward, effort.BodyThrustN > 0f ? effort.BodyThrustN : 0f, nominal.ThrustForwardN);
            Add(profile.Reverse, effort.BodyThrustN < 0f ? -effort.BodyThrustN : 0f, nominal.ThrustReverseN);
            Add(profile.Lateral, Math.Abs(effort.BodyStrafeN), nominal.ThrustLateralN);
            Add(profile.Yaw, Math.Abs(effort.TorqueNm), (double)nominal.YawAccelRadPerSec2 * nominal.YawTorqueInertiaKgm2);
            return result.ToArray();
        }

        /// <summary>
        /// Momenta are multiplied by the mass and inertia ratios, keeping momentum per unit mass
        /// unchanged: 5000 at 1000 kg becomes 4500 at 900 kg.
        /// </summary>
        private static ShipKinematicState Rescale(ShipKinematicState s, float fromMass, float fromInertia, float toMass, float toInertia)
        {
            if (fromMass != toMass) s.LinearMomentum *= toMass / fromMass;
            if (fromInertia != toInertia) s.AngularMomentum *= toInertia / fromInertia;
            return s;
        }

        private static ShipControl Clamped(ShipControl raw)
        {
            raw.Thrust = Clamp(raw.Thrust); raw.StrafeX = Clamp(raw.StrafeX);
            raw.StrafeY = Clamp(raw.StrafeY); raw.YawInput = Clamp(raw.YawInput);
            return raw;
        }

        /// <summary>
        /// NaN passes through unchanged, since both comparisons are false; Validate refuses
        /// non-finite pilot input before this is reached.
        /// </summary>
        private static float Clamp(float value) => value > 1f ? 1f : value < -1f ? -1f : value;

        private static bool Finite(ShipKinematicState s) => float.IsFinite(s.Position.X) && float.IsFinite(s.Position.Y)
            && float.IsFinite(s.Rotation) && float.IsFinite(s.LinearMomentum.X)
            && float.IsFinite(s.LinearMomentum.Y) && float.IsFinite(s.AngularMomentum)
            && float.IsFinite(s.LinearVelocity.X) && float.IsFinite(s.LinearVelocity.Y)
            && float.IsFinite(s.AngularVelocity);

        /// <summary>
        /// Besides finiteness, ratings and yaw inertia must not be negative.
        /// </summary>
        private static bool Finite(ShipParams p) => float.IsFinite(p.ThrustForwardN) && float.IsFinite(p.ThrustReverseN)
            && float.IsFinite(p.ThrustLateralN) && float.IsFinite(p.YawAccelRadPerSec2)
            && float.IsFinite(p.YawTorqueInertiaKgm2) && float.IsFinite(p.YawOmegaMaxRadPerSec)
            && float.IsFinite(p.YawStopTimeS) && float.IsFinite(p.YawCourseEpsRad) && float.IsFinite(p.YawAntipodeEpsRad)
            && p.ThrustForwardN >= 0f && p.ThrustReverseN >= 0f && p.ThrustLateralN >= 0f
            && p.YawAccelRadPerSec2 >= 0f && p.YawTorqueInertiaKgm2 >= 0f;

        private static bool Finite(FlightAssistParams a) => float.IsFinite(a.SpeedLimitForwardMps)
            && float.IsFinite(a.SpeedLimitReverseMps) && float.IsFinite(a.SpeedLimitLateralMps)
            && float.IsFinite(a.CrewGLimitLinearG) && float.IsFinite(a.ComfortableBrakingTimeS)
            && float.IsFinite(a.EmergencyBrakingTimeS) && float.IsFinite(a.ComfortableLateralDampingAccelMps2)
            && float.IsFinite(a.CoastDeadzoneMps);

        /// <summary>
        /// Checks run in a fixed order, and the first failing check throws a refusal with its code.
        /// </summary>
        private static void Validate(F2FlightStepInput input, GovernorStateV03 governor)
        {
            if (input is null || input.Profile is null || input.State is null || governor is null || input.Environment is null)
                throw new F2FlightRefusalException("INVALID_INPUT", "профиль, состояние и среда обязательны");
            var profile = input.Profile; var state = input.State;
            if (governor.profileId != profile.ProfileId || governor.profileRevision != profile.Revision)
                throw new F2FlightRefusalException("PROFILE_MISMATCH", "состояние привязано к другому профилю или revision");
            if (string.IsNullOrEmpty(state.ShipInstanceId) || state.ShipInstanceId != input.ExpectedShipInstanceId)
                throw new F2FlightRefusalException("INSTANCE_MISMATCH", "состояние не принадлежит ожидаемому экземпляру");
            if (!IsThirtyHz(input.DeltaTime)) throw new F2FlightRefusalException("WRONG_CLOCK", "F2 flight step исполняется только с шагом 1/30 с");
            if (!float.IsFinite(input.CPrime) || input.CPrime <= 0f) throw new F2FlightRefusalException("NON_FINITE_INPUT", "c' обязана быть конечной и положительной");
            var raw = input.Pilot.Raw;
            if (!float.IsFinite(raw.Thrust) || !float.IsFinite(raw.StrafeX) || !float.IsFinite(raw.StrafeY)
                || !float.IsFinite(raw.YawInput) || !float.IsFinite(raw.YawHeadingRad)
                || raw.YawKind != YawCommandKind.TorqueFraction && raw.YawKind != YawCommandKind.HeadingTarget)
                throw new F2FlightRefusalException("NON_FINITE_INPUT", "ввод пилота обязан быть конечным и типизированным");
            var ttx = input.Ttx;
            if (!Finite(ttx.Nominal) || !Finite(ttx.Assist) || !float.IsFinite(ttx.BaseMassKg) || ttx.BaseMassKg <= 0f
                || !float.IsFinite(ttx.LengthM) || ttx.LengthM <= 0f || !float.IsFinite(ttx.WidthM) || ttx.WidthM <= 0f)
                throw new F2FlightRefusalException("NON_FINITE_INPUT", "ТТХ полёта обязаны быть конечными");
            if (!Finite(state.Kinematics) || !float.IsFinite(state.MassKg) || state.MassKg <= 0f
                || !float.IsFinite(state.InertiaKgm2) || state.InertiaKgm2 <= 0f)
                throw new F2FlightRefusalException("NON_FINITE_INPUT", "кинематика и масса обязаны быть конечными");
            // The version must equal the literal string Step writes, and the revision must match
            // the current profile.
            if (state.Adapter is null || state.Adapter.Version != "f2-adapter-state/1"
                || state.Adapter.ProfileRevision != profile.Revision || state.Adapter.ResourceCarryKg is null)
                throw new F2FlightRefusalException("ADAPTER_STATE_MISMATCH", "состояние adapter отсутствует или создано для другой revision профиля");
            if (state.Durability is null) throw new F2FlightRefusalException("INVALID_DURABILITY_STATE", "узел износа экземпляра обязателен");
            state.Durability.Validate(profile);
            // The governor's module fields must agree with the durability node before any wear is
            // projected.
            if (!F2ModuleDurability.ProjectionMatches(state.Durability, governor))
                throw new F2FlightRefusalException("DURABILITY_PROJECTION_MISMATCH",
                    "поля модулей состояния ядра не совпадают с узлом износа");
        }

        /// <summary>
        /// One control-law evaluation: assist command, yaw input before zeroing, resolved effort
        /// and terminal-branch flags.
        /// </summary>
        private struct LawResult
        {
            public LinearControl Command;
            public float YawInput;
            public ResolvedShipEffort Effort;
            public F2EffortBranch Branch;
        }
    }
}
