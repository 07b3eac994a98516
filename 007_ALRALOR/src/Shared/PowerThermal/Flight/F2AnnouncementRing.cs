/*
 * Keeps a ring of per-tick availability announcements for every module, filled D ticks ahead of
 * the kernel so readers can see each tick's factor before it is simulated. Reset seeds the whole
 * window from one state. Announce then appends the newest tick after each kernel step, and
 * ElapseIdle slides the window by one tick without a kernel step, repeating the last entry. Each
 * entry combines a gate (durability failure or a reserve trip) with a thermal derating factor into
 * one Q8 byte per module. Current, Window, ChannelVector and the lookup methods read those bytes
 * back. The temperature reference, the trip flags and the last mode persist between fills, so each
 * fill depends on the ones before it.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    /// <summary>Одно ядровое объявление с τ-сдвигом.</summary>
    public sealed class F2AnnouncementRing
    {
        /// <summary>
        /// Gate reason for a module whose fuel resource, or, for electric modules, whose storage
        /// charge has reached its reserve; a gate reason takes priority over any thermal reason.
        /// </summary>
        public const string ReasonReserve = "resource-reserved";

        // Длина слота ring равна τ+1: один такт, уже отработанный корнем, остается видимым еще
        // на один такт как предыдущий кадр разностного окна.
        private readonly Entry[] ring;
        /// <summary>
        /// Every per-module array here and in each entry is indexed in this order.
        /// </summary>
        private readonly ModuleProfileV03[] modules;
        /// <summary>
        /// Per module, the resource whose reserve trip closes its gate, or null when it has none.
        /// </summary>
        private readonly string[] fuelResource;
        /// <summary>
        /// True for modules with positive electric draw per joule; only these close when the charge
        /// reserve trips.
        /// </summary>
        private readonly bool[] electric;
        /// <summary>
        /// Module index for the forward, reverse, lateral and yaw channels, in that order; -1 when
        /// the channel is absent or its module id is not listed, which reads as zero availability.
        /// </summary>
        private readonly int[] channelModule = {-1, -1, -1, -1};
        /// <summary>
        /// Mass per resource id at or below which that resource trips; ids missing here never trip.
        /// </summary>
        private readonly Dictionary<string, double> reserveKg = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Per-resource trips latch once set and are cleared only by Reset.
        /// </summary>
        private readonly Dictionary<string, bool> fuelTripped = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// The charge trips at reserveChargeJ and clears only once it exceeds the higher
        /// chargeReturnJ, which forms a hysteresis band.
        /// </summary>
        private readonly double reserveChargeJ, chargeReturnJ;
        private bool chargeTripped;
        /// <summary>
        /// A ship temperature outside this domain makes a fill use the raw ship temperature for
        /// every module.
        /// </summary>
        private readonly double domainLowK, domainHighK;
        /// <summary>
        /// One availability object per module id, rewritten in place by every Current call and
        /// handed to callers.
        /// </summary>
        private readonly Dictionary<string, GovernorAnnouncedAvailabilityV03> current
            = new Dictionary<string, GovernorAnnouncedAvailabilityV03>(StringComparer.Ordinal);
        /// <summary>
        /// referenceK moves only in steps of at least ZoneK. lastK is the previous fill's ship
        /// temperature and is used to detect jumps larger than DeltaK.
        /// </summary>
        private double referenceK, lastK;
        private bool hasReference;
        /// <summary>
        /// The mode the stored entries were computed for; a different requested mode in Current
        /// recomputes the thermal part of the window.
        /// </summary>
        private string lastMode;
        // Внутренний массив остается одного порядка. Уходящий пустой такт переносится
        // в конец, поэтому последующее наполнение не требует O(τ) обхода.
        private int idleRotation;
        /// <summary>
        /// When set, a non-NaN result for a tick and module id replaces the computed thermal
        /// factor.
        /// </summary>
        internal static Func<long, string, double> SeriesForTests;

        public F2FlightProfile Profile { get; }
        /// <summary>
        /// Response delay in ticks, which is also how many ticks are announced ahead.
        /// </summary>
        public int D { get; }
        public double DeltaK { get; }
        /// <summary>
        /// Temperature zone width: a third of D times DeltaK, but never below 1 K.
        /// </summary>
        public double ZoneK { get; }

        /// <summary>
        /// Derives the reserve and temperature thresholds from the profile and preallocates every
        /// entry's arrays. Throws when the profile is null or its delay is below one tick.
        /// </summary>
        public F2AnnouncementRing(F2FlightProfile profile)
        {
            Profile = profile ?? throw new ArgumentNullException(nameof(profile));
            D = profile.ResponseDelayTicks;
            if (D < 1)
            {
                throw new ArgumentException("кольцо объявлений требует τ > 0", nameof(profile));
            }
            GovernorProfileV03 g = profile.GovernorUnsafe;
            modules = g.modules; DeltaK = F2WireAdmission.TickDeltaK(profile);
            // For example, D = 6 and DeltaK = 2 K give 4 K, while D = 3 and DeltaK = 0.5 K give
            // 0.5, which is raised to 1 K.
            ZoneK = Math.Max(1.0, D * DeltaK / 3.0);
            domainLowK = g.numerical.minEnvironmentK.value;
            // The upper bound is the larger of the ship's critical high temperature and the
            // highest environment temperature.
            domainHighK = Math.Max(g.ship.temperatures.criticalHighK.value,
                                   g.numerical.maxEnvironmentK.value);
            fuelResource = new string[modules.Length]; electric = new bool[modules.Length];
            for (int i = 0; i < modules.Length; i++)
            {
                ModuleProfileV03 m = modules[i]; electric[i] = m.electricJPerJ.value > 0.0;
                if (m.resourceId != null && m.massKgPerJ.value > 0.0) fuelResource[i] = m.resourceId;
                foreach (GovernorProfileElectricalSourcesV03 s in g.electrical.sources)
                    if (s.moduleId == m.id && s.resourceId != null && s.fuelJPerKg != null) fuelResource[i] = s.resourceId;
                current[m.id] = new GovernorAnnouncedAvailabilityV03 { factor = 1.0, reason = "idle" };
            }
            // Reserves scale with D / 30: with D = 6 the scale is 0.2, so a resource with a peak
            // flow of 5 kg/s gets a 1 kg reserve.
            double churnS = D / 30.0;
            foreach (GovernorProfileResourcesV03 r in g.resources)
            {
                reserveKg[r.id] = churnS * F2WireAdmission.PeakResourceFlowKgPerS(profile, r.id);
                fuelTripped[r.id] = false;
            }
            reserveChargeJ = churnS * F2WireAdmission.PeakElectricDrawW(profile);
            // For example, a 0.2 scale, a 1000 W peak draw and a 2000 W maximum charge rate put
            // the trip at 200 J and the clear level above 600 J.
            chargeReturnJ = reserveChargeJ + churnS * g.electrical.storage.maxChargeW.value;
            F2PropulsionChannel[] channels = { profile.Forward, profile.Reverse, profile.Lateral, profile.Yaw };
            for (int c = 0; c < channels.Length; c++) if (channels[c] != null)
            {
                // FindIndex gives -1 when no module has the channel's id.
                channelModule[c]
                    = Array.FindIndex(modules, m => m.id == channels[c].ModuleId);
            }
            // With D = 3 the ring has four slots: three announced ticks plus the previous frame.
            ring = new Entry[D + 1];
            for (int i = 0; i < ring.Length; i++) ring[i] = new Entry
            {
                TemperatureK = new double[modules.Length],
                InWorkRange = new bool[modules.Length],
                Thermal = new double[modules.Length],
                ThermalReason = new string[modules.Length],
                Gate = new double[modules.Length],
                GateReason = new string[modules.Length],
                Q8 = new byte[modules.Length]
            };
        }

        /// <summary>
        /// Unknown resource ids get 0.
        /// </summary>
        public double ReserveKg(string resourceId)
            => reserveKg.TryGetValue(resourceId, out double kg) ? kg : 0.0;
        public double ReserveChargeJ => reserveChargeJ;
        public double ChargeReturnJ => chargeReturnJ;

        /// <summary>
        /// Adding the length before the final modulo keeps the index non-negative for negative
        /// ticks. idleRotation shifts every mapping by one per idle step.
        /// </summary>
        private Entry Slot(long tick) => ring[(int)((tick % ring.Length + ring.Length + idleRotation) % ring.Length)];

        /// <summary>
        /// Advances the announced schedule by one tick while the next kernel tick stays put, and
        /// does nothing unless that tick is held. Example with D = 3, idleRotation 0 and next 10:
        /// ticks 9..12 sit in slots 1, 2, 3 and 0. Afterwards slot 3, which held 11, answers for
        /// 10, and slot 1 becomes tick 12 as a copy of the old tick-12 entry.
        /// </summary>
        internal void ElapseIdle(long nextKernelTick)
        {
            if (!Contains(nextKernelTick))
            {
                return;
            }
            // The current tail entry, which is also the source copied into the new tail.
            Entry evicted = Slot(nextKernelTick + D - 1L);
            foreach (Entry old in ring)
            {
                // This decrement, together with the rotation below, keeps every entry reachable:
                // the entry that held tick t now answers for t - 1 from the same slot.
                old.Tick--;
            }
            idleRotation = (idleRotation + 1) % ring.Length;
            // After the rotation, this slot is the one that held the previous frame; that frame is
            // dropped and the slot is reused as the new tail.
            Entry e = Slot(nextKernelTick + D - 1L);
            e.Tick = nextKernelTick + D - 1L;
            // Copying into the slot's existing arrays makes the last announcement repeat without
            // allocating.
            e.ShipK = evicted.ShipK; e.Mode = evicted.Mode;
            Array.Copy(evicted.TemperatureK, e.TemperatureK, modules.Length);
            Array.Copy(evicted.InWorkRange, e.InWorkRange, modules.Length);
            Array.Copy(evicted.Thermal, e.Thermal, modules.Length);
            Array.Copy(evicted.ThermalReason, e.ThermalReason, modules.Length);
            Array.Copy(evicted.Gate, e.Gate, modules.Length);
            Array.Copy(evicted.GateReason, e.GateReason, modules.Length);
            Array.Copy(evicted.Q8, e.Q8, modules.Length);
        }

        /// <summary>
        /// Rebuilds the whole window from one state. It clears the trips and the temperature
        /// reference, then fills ticks tickIndex through tickIndex + D - 1. The fills set the trips
        /// again from the state, but the charge hysteresis restarts from the untripped side.
        /// </summary>
        public void Reset(GovernorStateV03 state, F2ModuleDurabilityStateV1 durability, string requestedMode,
                          GovernorEnvironmentV03 environment)
        {
            hasReference = false; chargeTripped = false;
            foreach (GovernorProfileResourcesV03 r in Profile.GovernorUnsafe.resources) fuelTripped[r.id] = false;
            lastMode = requestedMode;
            long baseTick = (long)state.tickIndex;
            // Сначала берется один корневой снимок, затем объявления вычисляются от этой же
            // неподвижной точки.
            for (int offset = 0; offset < D; offset++)
            {
                // Clearing the reference before each fill marks every fill as outside, so all
                // entries use the same raw ship temperature.
                hasReference = false;
                Fill(Slot(baseTick + offset), baseTick + offset, state, durability, requestedMode, environment);
            }
        }

        public void Announce(GovernorStateV03 stateAfter, F2ModuleDurabilityStateV1 durabilityAfter,
                             string requestedMode, GovernorEnvironmentV03 environment)
        {
            // After a kernel step to tick N, the newest tick is N + D - 1. With D = 3 and N = 11
            // this fills tick 13, which overwrites tick 9's slot and keeps tick 10 as the previous
            // frame.
            long tick = (long)stateAfter.tickIndex - 1L + D;
            Fill(Slot(tick), tick, stateAfter, durabilityAfter, requestedMode, environment);
        }

        /// <summary>
        /// When the tick is not held, this first rebuilds the ring from the given state. When the
        /// requested mode changed, it recomputes the thermal factors of the D ticks starting at
        /// tick. The returned objects are the same on every call and are overwritten by the next
        /// call.
        /// </summary>
        public IReadOnlyDictionary<string, GovernorAnnouncedAvailabilityV03> Current(
            long tick, GovernorStateV03 state, F2ModuleDurabilityStateV1 durability,
            string requestedMode, GovernorEnvironmentV03 environment)
        {
            if (Slot(tick).Tick != tick) Reset(state, durability, requestedMode, environment);
            if (!string.Equals(requestedMode, lastMode, StringComparison.Ordinal))
            {
                // Only the thermal factors are recomputed; the gates and temperatures stored at
                // fill time stay.
                for (int i = 0; i < D; i++) Reannounce(Slot(tick + i), state, requestedMode, environment);
                lastMode = requestedMode;
            }
            Entry e = Slot(tick);
            for (int i = 0; i < modules.Length; i++)
            {
                GovernorAnnouncedAvailabilityV03 availability = current[modules[i].id];
                // A Q8 of 255 gives 1.0 and 128 gives about 0.502.
                availability.factor = e.Q8[i] / 255.0;
                // A closed gate's reason wins over a thermal reason; "idle" appears only when both
                // factors are 1.
                availability.reason = e.Gate[i] < 1.0 ? e.GateReason[i]
                                    : e.Thermal[i] < 1.0 ? e.ThermalReason[i] : "idle";
            }
            return current;
        }

        /// <summary>
        /// Computes one entry from a state: the ship temperature, raw or zoned module temperatures,
        /// the reserve trips, and the gate and thermal factor per module. It updates referenceK,
        /// lastK and the trip flags.
        /// </summary>
        private void Fill(Entry e, long tick, GovernorStateV03 state, F2ModuleDurabilityStateV1 durability,
                          string requestedMode, GovernorEnvironmentV03 environment)
        {
            GovernorProfileV03 g = Profile.GovernorUnsafe;
            double shipK = GovernorIntegratorV03.ShipTemperature(g, state.shipEnergyJ,
                state.shipEnergyRemainderJ);
            // Raw temperatures are used with no reference, after a move of more than DeltaK since
            // the last fill, or outside the domain.
            bool outside = !hasReference || Math.Abs(shipK - lastK) > DeltaK
                        || shipK < domainLowK || shipK > domainHighK;
            // The reference jumps to the current temperature only after a drift of at least ZoneK
            // from it.
            if (!hasReference || Math.Abs(shipK - referenceK) >= ZoneK)
            {
                referenceK = shipK; hasReference = true;
            }
            lastK = shipK;
            // Trips are updated before the gates read them, so a state at a reserve closes the
            // gate in this same entry.
            UpdateReserves(state);
            string effectiveMode = GovernorModesV03.Resolve(g, state, requestedMode, shipK, environment.temperatureK).effectiveMode;
            e.Tick = tick; e.Mode = requestedMode; e.ShipK = shipK;
            for (int i = 0; i < modules.Length; i++)
            {
                ModuleProfileV03 m = modules[i]; ThermalBandsV03 b = m.temperatures;
                bool inside = shipK >= b.workLowK.value && shipK <= b.workHighK.value;
                // An out-of-band module, when not outside, is judged at the reference pushed one
                // zone toward the violated bound. Example: reference 300 K, ZoneK 4 K, work high
                // 301 K and ship 302 K give 304 K, which holds until the reference moves or a jump
                // occurs.
                double temperature = inside || outside ? shipK : shipK > b.workHighK.value
                    ? referenceK + ZoneK : referenceK - ZoneK;
                e.InWorkRange[i] = inside;
                e.TemperatureK[i] = temperature;
                F2ModuleWearStateV1 wear = durability.Module(m.id);
                // A module that durability reports unavailable gets gate 0, with a reason naming
                // its thermal latch when one is set.
                if (!F2ModuleDurability.Available(wear))
                {
                    e.Gate[i] = 0.0;
                    e.GateReason[i] = wear.ThermalLatch == F2ThermalLatch.Hot ? "critical-hot-stop"
                                    : wear.ThermalLatch == F2ThermalLatch.Cold ? "critical-cold-stop"
                                    : "durability-failure";
                }
                else if (fuelResource[i] != null && fuelTripped[fuelResource[i]]
                      || electric[i] && chargeTripped)
                {
                    // A module can match both conditions; either one is enough to close the gate.
                    e.Gate[i] = 0.0; e.GateReason[i] = ReasonReserve;
                }
                else { e.Gate[i] = 1.0; e.GateReason[i] = "idle"; }
                // Thermal also stores the product with the gate as Q8.
                Thermal(e, i, effectiveMode);
                if (SeriesForTests != null)
                {
                    double value = SeriesForTests(tick, m.id);
                    if (!double.IsNaN(value))
                    {
                        // The override keeps the gate, so a closed gate still yields a Q8 of 0.
                        e.Thermal[i] = value; e.ThermalReason[i] = value < 1 ? "hot-derating" : "idle";
                        e.Q8[i] = F2FlightSchedule.ToQ8(e.Thermal[i] * e.Gate[i]);
                    }
                }
            }
        }

        /// <summary>
        /// The thermal factor is 1 inside the work band; otherwise it is the governor's factor for
        /// the stored temperature and effective mode.
        /// </summary>
        private void Thermal(Entry e, int i, string effectiveMode)
        {
            if (e.InWorkRange[i]) { e.Thermal[i] = 1; e.ThermalReason[i] = "idle"; }
            else
            {
                ThermalFactorV03 value = GovernorModesV03.ThermalFactor(Profile.GovernorUnsafe, effectiveMode, modules[i], e.TemperatureK[i]);
                e.Thermal[i] = value.factor; e.ThermalReason[i] = value.reason;
            }
            e.Q8[i] = F2FlightSchedule.ToQ8(e.Thermal[i] * e.Gate[i]);
        }

        /// <summary>
        /// Resolves the effective mode from the entry's stored ship temperature and the current
        /// state, then recomputes every module's thermal factor and Q8.
        /// </summary>
        private void Reannounce(Entry e, GovernorStateV03 state, string requestedMode,
                                GovernorEnvironmentV03 environment)
        {
            string effectiveMode = GovernorModesV03.Resolve(Profile.GovernorUnsafe, state, requestedMode,
                                                            e.ShipK, environment.temperatureK).effectiveMode;
            e.Mode = requestedMode;
            for (int i = 0; i < modules.Length; i++) Thermal(e, i, effectiveMode);
        }

        /// <summary>
        /// Example with a 200 J reserve and a 600 J return level: 150 J trips the charge, 500 J
        /// keeps it tripped, and 601 J clears it. Fuel trips are never cleared here.
        /// </summary>
        private void UpdateReserves(GovernorStateV03 state)
        {
            ResourceAmountV03[] resources = state.resourceMassKg;
            for (int i = 0; i < resources.Length; i++)
            {
                // Only resources with a reserve entry can trip.
                if (reserveKg.TryGetValue(resources[i].id, out double reserve) && resources[i].massKg <= reserve)
                {
                    fuelTripped[resources[i].id] = true;
                }
            }
            double charge = state.electricalChargeJ;
            if (charge <= reserveChargeJ)
            {
                chargeTripped = true;
            }
            else if (chargeTripped && charge > chargeReturnJ)
            {
                chargeTripped = false;
            }
        }

        /// <summary>
        /// Writes the four channel values into into[0..3], so the array needs room for four. A
        /// missing channel or an unheld tick gives 0.
        /// </summary>
        public void ChannelVector(long tick, double[] into)
        {
            Entry e = Slot(tick);
            for (int c = 0; c < channelModule.Length; c++) into[c] = channelModule[c] < 0 || e.Tick != tick ? 0.0 : e.Q8[channelModule[c]] / 255.0;
        }

        /// <summary>
        /// This does no tick check; callers confirm the entry's tick first.
        /// </summary>
        private void ChannelQ8(Entry e, byte[] into)
        {
            for (int c = 0; c < channelModule.Length; c++) into[c] = channelModule[c] < 0 ? (byte)0 : e.Q8[channelModule[c]];
        }

        /// <summary>
        /// Packs the channel values from nextKernelTick onward into a schedule. Offset 1 is the
        /// head, stored in AvailabilityQ8, and offsets 2 to D record only changes. Throws when the
        /// head tick is not held.
        /// </summary>
        public F2FlightSchedule Window(ulong baseTick, long nextKernelTick)
        {
            F2FlightSchedule s = new F2FlightSchedule { BaseTick = baseTick, LastCoveredOffset = (uint)D };
            Entry head = Slot(nextKernelTick);
            if (head.Tick != nextKernelTick) throw new InvalidOperationException("F2: кольцо объявлений не содержит такта " + nextKernelTick);
            ChannelQ8(head, s.AvailabilityQ8);
            byte[] previous = s.AvailabilityQ8;
            List<byte> offsets = new List<byte>();
            List<byte[]> values = new List<byte[]>();
            // Example: D = 5 and channel bytes A, A, B, B, C for ticks next to next+4 give records
            // at offsets 3 (B) and 5 (C), with LastCoveredOffset 5.
            for (int offset = 2; offset <= D; offset++)
            {
                Entry e = Slot(nextKernelTick + offset - 1L);
                // Coverage stops before the first tick that is not held.
                if (e.Tick != nextKernelTick + offset - 1L) { s.LastCoveredOffset = (uint)(offset - 1); break; }
                byte[] q = new byte[4]; ChannelQ8(e, q);
                // An offset counts as unchanged only if all four channels match the last recorded
                // value.
                bool same = true; for (int c = 0; c < q.Length && same; c++) same = q[c] == previous[c];
                if (!same)
                {
                    // At most ten change records are kept; a tick that would need an eleventh ends
                    // coverage just before it.
                    if (offsets.Count == 10) { s.LastCoveredOffset = (uint)(offset - 1); break; }
                    offsets.Add((byte)offset); values.Add(q); previous = q;
                }
            }
            s.RecordOffsets = offsets.ToArray();
            s.RecordQ8 = values.ToArray();
            return s;
        }

        /// <summary>
        /// Returns NaN when the tick is not held or the module id is unknown; the id lookup is a
        /// linear search.
        /// </summary>
        public double AnnouncedFactor(long tick, string moduleId)
        {
            Entry e = Slot(tick); int index = Array.FindIndex(modules, m => m.id == moduleId);
            return e.Tick == tick && index >= 0 ? e.Q8[index] / 255.0 : double.NaN;
        }

        public double ThermalTemperatureK(long tick, string moduleId)
        {
            Entry e = Slot(tick); int index = Array.FindIndex(modules, m => m.id == moduleId);
            return e.Tick == tick && index >= 0 ? e.TemperatureK[index] : double.NaN;
        }

        /// <summary>
        /// Uses the same reason priority as Current, and returns null when the tick or module is
        /// missing.
        /// </summary>
        public string AnnouncedReason(long tick, string moduleId)
        {
            Entry e = Slot(tick); int index = Array.FindIndex(modules, m => m.id == moduleId);
            if (e.Tick != tick || index < 0) return null;
            return e.Gate[index] < 1.0 ? e.GateReason[index] : e.Thermal[index] < 1.0 ? e.ThermalReason[index] : "idle";
        }

        public bool Contains(long tick) => Slot(tick).Tick == tick;

        /// <summary>
        /// One tick's announcement. Its arrays are allocated once per slot and overwritten by
        /// fills.
        /// </summary>
        private sealed class Entry
        {
            /// <summary>
            /// -1 marks a slot that was never filled.
            /// </summary>
            public long Tick = -1;
            public double ShipK;
            public string Mode;
            /// <summary>
            /// The temperature the thermal factor was computed from, either raw or zoned.
            /// </summary>
            public double[] TemperatureK;
            public bool[] InWorkRange;
            public double[] Thermal;
            public string[] ThermalReason;
            public double[] Gate;
            public string[] GateReason;
            /// <summary>
            /// Thermal factor times gate, passed through ToQ8; readers use only this value as
            /// availability.
            /// </summary>
            public byte[] Q8;
        }
    }
}
