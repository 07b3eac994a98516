/*
 * Turns a ship descriptor and decoded F2 telemetry into HUD strings, fractions and low flags, with
 * revision counters that change only when the shown values change. The readout model re-derives
 * everything when its inputs change, and otherwise only ages a Ready readout into Stale using an
 * injected clock. The temperature gauge intersects per-module thermal bands into one common range.
 * The transition journal is bound to a control context first; it then queues server events, drops
 * repeats by per-ship sequence, can hold events until a fresh readout confirms them, and publishes
 * text entries, including gap markers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.F2
{
    public sealed class F2ShipReadoutModel
    {
        /// <summary>
        /// Returns seconds. The default divides the Stopwatch timestamp by its frequency.
        /// </summary>
        private readonly Func<double> clock;
        /// <summary>
        /// Clock time of the last accepted readout. Staleness is measured from this value.
        /// </summary>
        private double appliedAt;
        private F2ShipDescriptorProto previousDescriptor;
        private bool previousF2;
        public F2ReadoutState State { get; private set; }
        public F2ShipReadout Readout { get; private set; }
        public F2ShipDescriptorProto Descriptor { get; private set; }
        public F2ModuleMiniPanelState[] ModulePanels => Readout?.Modules;
        public string LimitReason(int channel) => Readout?.LimitReasons[channel];
        public F2TemperatureGaugeModel Temperature { get; private set; }
        public string FuelLabel { get; private set; } = "FUEL";
        public string FuelText { get; private set; } = "—";
        public F2FuelReserve[] FuelReserves { get; private set; } = Array.Empty<F2FuelReserve>();
        public string EnergyText { get; private set; } = "—";
        public string PowerText { get; private set; } = "";
        public int Revision { get; private set; }
        public int PowerRevision { get; private set; }
        /// <summary>
        /// Starts at -1, so the first Update with a non-negative revision always takes the full
        /// path.
        /// </summary>
        private int readoutRevision = -1;
        public string FuelIdentity => FuelReserves.Length == 1 ? FuelReserves[0].Id : "";
        public bool ElectricPropulsion { get; private set; }
        /// <summary>
        /// Because + binds tighter than ?:, the STALE suffix belongs only to the branch with
        /// reserves.
        /// </summary>
        public string FuelDetails => FuelReserves.Length == 0
            ? (ElectricPropulsion ? "ELECTRIC · NO PROPULSION TANK" : "FUEL —") + "\nBURN — kg/s · ENDURANCE —"
            : string.Join("\n\n", FuelReserves.Select(r => r.Name + " · " + r.Quantity + "\nBURN — kg/s · ENDURANCE —"))
            + (State == F2ReadoutState.Stale ? "\nSTALE" : "");
        public double FuelFraction { get; private set; }
        public double EnergyFraction { get; private set; }
        public bool FuelLow { get; private set; }
        public bool EnergyLow { get; private set; }

        public F2ShipReadoutModel(Func<double> clock = null)
        {
            this.clock = clock ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
        }

        public bool Update(bool hasF2, F2ShipDescriptorProto descriptor, F2FlightScheduleIngest flight, F2HudDisplayConfig config)
        {
            // With unchanged inputs, only aging is possible. For example, a readout applied at
            // 10.0 s with a stale limit of 3 s turns Stale at 13.0 s and returns true once. After
            // that, State is no longer Ready, so later calls return false.
            if (hasF2 == previousF2 && descriptor == previousDescriptor && flight.ReadoutRevision == readoutRevision)
            {
                if (State == F2ReadoutState.Ready && clock() - appliedAt >= config.TelemetryStaleSeconds)
                {
                    State = F2ReadoutState.Stale; Revision++; return true;
                }
                return false;
            }
            previousF2 = hasF2; previousDescriptor = descriptor; readoutRevision = flight.ReadoutRevision; Revision++;
            Descriptor = descriptor;
            // A negative tick is clamped to 0 before the cast to ulong, so it cannot wrap to a
            // huge value.
            Readout = hasF2 ? F2ShipReadoutIngest.Decode(flight.Readout, descriptor,
                (ulong)Math.Max(0L, flight.LastReadoutTick)) : null;
            // A readout whose fuel array does not match the descriptor's resources one to one, or
            // holds NaN, infinite or negative mass, is dropped and the model falls back to the
            // Waiting state.
            if (Readout != null && (Readout.FuelKg.Length != descriptor.Resources.Count ||
                Readout.FuelKg.Any(x => float.IsNaN(x) || float.IsInfinity(x) || x < 0f)))
                Readout = null;
            // appliedAt moves only for an accepted readout, so Waiting and Legacy never reset the
            // staleness timer.
            if (Readout != null) appliedAt = clock();
            State = !hasF2 ? F2ReadoutState.Legacy : Readout == null ? F2ReadoutState.Waiting : F2ReadoutState.Ready;
            // Every derived field is reset before the early return (power text by RefreshPower), so
            // a non-Ready state never shows values from an earlier readout.
            FuelText = EnergyText = "—"; FuelLabel = "FUEL"; FuelLow = EnergyLow = false; FuelFraction = EnergyFraction = 0;
            FuelReserves = Array.Empty<F2FuelReserve>(); ElectricPropulsion = false;
            // The gauge is rebuilt even without a readout. A null temperature yields the label "—
            // K".
            Temperature = F2TemperatureGaugeModel.Build(descriptor, (double?)Readout?.TemperatureK);
            if (State != F2ReadoutState.Ready) { RefreshPower(flight); return true; }
            // First builds one reserve per descriptor resource by index, then merges reserves that
            // share an Id by summing mass and capacity. For example, two "H2" tanks at 30/50 kg
            // and 20/50 kg become one reserve at 50/100 kg.
            FuelReserves = descriptor.Resources.Select((resource, index) =>
                new F2FuelReserve(resource.Id, Readout.FuelKg[index], resource.CapacityKg)).GroupBy(r => r.Id, StringComparer.Ordinal)
                .Select(group => new F2FuelReserve(group.Key, group.Sum(r => r.MassKg), group.Sum(r => r.CapacityKg))).ToArray();
            var power = descriptor.Channels.Where(c => c.Present).ToArray();
            // True only when there is at least one present channel, and every present channel
            // burns no propellant while drawing a finite, positive amount of electric energy.
            ElectricPropulsion = power.Length != 0 && power.All(c => c.KgPerJ == 0f && c.ElectricJPerJ > 0f && !float.IsInfinity(c.ElectricJPerJ));
            if (FuelReserves.Length == 1)
            {
                var reserve = FuelReserves[0];
                FuelLabel = "FUEL · " + reserve.Name;
                FuelText = reserve.Quantity;
                FuelFraction = reserve.Fraction;
                // The 1e-7 tolerance makes a fraction exactly at the threshold count as low
                // despite float rounding. A reserve with unknown content is never flagged.
                FuelLow = reserve.Known && FuelFraction <= config.FuelLow + 1e-7;
            }
            else FuelLabel = FuelReserves.Length == 0 && ElectricPropulsion ? "ELECTRIC" : "FUEL";
            // A descriptor with no charge capacity gives a fraction of 0, which counts as low for
            // any non-negative threshold.
            EnergyFraction = descriptor.ChargeCapacityJ > 0 ? Readout.ChargeJ / descriptor.ChargeCapacityJ : 0;
            // 3.6e9 J is 1 MWh and 3.6e6 J is 1 kWh. For example, 5.4e9 J shows "1.5 MWh", and
            // 1.8e5 J (0.05 kWh) shows "<0.1 kWh".
            EnergyText = Readout.ChargeJ >= 3.6e9 ? PositiveQuantity(Readout.ChargeJ / 3.6e9, .1, "MWh") : PositiveQuantity(Readout.ChargeJ / 3.6e6, .1, "kWh");
            EnergyLow = EnergyFraction <= config.EnergyLow + 1e-7;
            RefreshPower(flight);
            return true;
        }
        private void RefreshPower(F2FlightScheduleIngest flight)
        {
            // PowerRevision changes only when the final text differs from the previous text,
            // including when it is cleared.
            string old = PowerText; PowerText = "";
            if (Readout == null) { if (old != PowerText) PowerRevision++; return; }
            // The bits above bit 7 select the electric state, and the low seven bits carry a ratio
            // code. A state value not listed below yields an empty text.
            var state = (F2ElectricState)(Readout.ElectricSupply >> 7);
            double ratio = F2HudCodec.Ratio((int)Readout.ElectricSupply & 0x7F);
            PowerText = state == F2ElectricState.Unknown ? "NO DATA"
                : state == F2ElectricState.NoPower ? "NO POWER"
                : state == F2ElectricState.PowerLimited ? "POWER LIMITED " + Percent(ratio)
                : state == F2ElectricState.GeneratorOnly ? "GENERATOR ONLY"
                : state == F2ElectricState.Idle ? "IDLE" : "";
            if (old != PowerText) PowerRevision++;
        }
        /// <summary>
        /// Values strictly between 0 and 1% show "&lt;1%" instead of rounding down to "0%". Other
        /// values are clamped to 0..1 and rounded half away from zero, so 0.125 shows "13%".
        /// </summary>
        public static string Percent(double fraction) => fraction > 0 && fraction < .01 ? "<1%"
            : Math.Round(Math.Max(0, Math.Min(1, fraction)) * 100, MidpointRounding.AwayFromZero)
                .ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// Any positive value below precision shows as "&lt;" plus the precision. Other values
        /// print with one decimal, so 0.04 kWh shows "&lt;0.1 kWh" and 2.36 shows "2.4".
        /// </summary>
        public static string PositiveQuantity(double value, double precision, string unit) =>
            value > 0 && value < precision ? "<" + precision.ToString("0.0",
            System.Globalization.CultureInfo.InvariantCulture) + " " + unit :
            value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + unit;
    }
}

namespace ALRALOR.Network.F2
{
    public sealed class F2TemperatureGaugeModel
    {
        public bool Known { get; private set; }
        public bool HasTemperature { get; private set; }
        public double? TemperatureK { get; private set; }
        public double CriticalLow, WorkLow, WorkHigh, CriticalHigh, Marker;
        public bool CommonWorkRange { get; private set; }
        public string Label { get; private set; }
        public string Warning { get; private set; } = "";
        /// <summary>
        /// Combines the bands of every module, or only the enabled ids when given, into their
        /// intersection: the highest lower bounds and the lowest upper bounds. For example,
        /// critical 200–400 with work 250–350, plus critical 220–380 with work 260–360, gives
        /// critical 220–380 and work 260–350. At 300 K, the marker is (300−220)/160 = 0.5. A module
        /// without bands stops the build at once, naming that module and leaving Known false.
        /// </summary>
        public static F2TemperatureGaugeModel Build(F2ShipDescriptorProto descriptor, double? temperature,
            IEnumerable<string> enabled = null)
        {
            var g = new F2TemperatureGaugeModel { HasTemperature = temperature.HasValue, TemperatureK = temperature,
                Label = temperature.HasValue ? temperature.Value.ToString("0.0", CultureInfo.InvariantCulture) + " K" : "— K" };
            var enabledSet = enabled == null ? null : new HashSet<string>(enabled, StringComparer.Ordinal);
            var bands = new List<(string id, F2DescriptorBandsProto b)>();
            if (descriptor != null) foreach (var m in descriptor.Modules)
            {
                if (enabledSet != null && !enabledSet.Contains(m.Id)) continue;
                if (m.Bands == null) { g.Warning = "UNKNOWN · " + m.Id; return g; }
                bands.Add((m.Id, m.Bands));
            }
            // No bands at all, or any module whose critical low is not below its critical high
            // (NaN included), makes the gauge unknown.
            if (bands.Count == 0 || bands.Any(x => !(x.b.CriticalLowK < x.b.CriticalHighK))) { g.Warning = "UNKNOWN"; return g; }
            g.Known = true;
            g.CriticalLow = bands.Max(x => x.b.CriticalLowK);
            g.WorkLow = bands.Max(x => x.b.WorkLowK);
            g.WorkHigh = bands.Min(x => x.b.WorkHighK);
            g.CriticalHigh = bands.Min(x => x.b.CriticalHighK);
            g.CommonWorkRange = g.WorkLow < g.WorkHigh && g.CriticalLow < g.CriticalHigh;
            // Names the modules whose own work bound set the limiting low or high value.
            if (!g.CommonWorkRange) g.Warning = "NO COMMON WORK RANGE · " + string.Join(", ",
                bands.Where(x => x.b.WorkLowK == g.WorkLow || x.b.WorkHighK == g.WorkHigh).Select(x => x.id));
            g.Marker = temperature.HasValue && g.CriticalHigh > g.CriticalLow
                ? Math.Max(0, Math.Min(1, (temperature.Value - g.CriticalLow) / (g.CriticalHigh - g.CriticalLow))) : 0;
            return g;
        }
        /// <summary>
        /// Maps any kelvin value onto the same 0..1 critical scale as Marker. With an empty range
        /// it returns 0.
        /// </summary>
        public double Position(double k) => CriticalHigh > CriticalLow ? Math.Max(0, Math.Min(1, (k - CriticalLow) / (CriticalHigh - CriticalLow))) : 0;
    }

    /// <summary>
    /// For a gap entry, Sequence holds the last sequence handled before the gap, and Kind stays 0.
    /// </summary>
    public sealed class F2JournalEntry { public string Ship; public ulong Sequence; public ulong Tick; public string Text; public bool Gap; public int Kind; }

    public sealed class F2TransitionJournal
    {
        /// <summary>
        /// When true, queued events are released only once a fresh readout covers their tick, and
        /// they are checked against that readout.
        /// </summary>
        private readonly bool requireReadout;
        public event Action<F2JournalEntry> Published;
        /// <summary>
        /// Highest sequence handled per ship instance. It is used to drop repeats and to detect
        /// gaps.
        /// </summary>
        private readonly Dictionary<string, ulong> last = new Dictionary<string, ulong>(StringComparer.Ordinal);
        private readonly List<F2TransitionEventProto> waiting = new List<F2TransitionEventProto>();
        private bool fresh;
        /// <summary>
        /// Tick of the first readout after freshness was regained. In readout mode, events at or
        /// before this tick are consumed without being published.
        /// </summary>
        private ulong baselineTick;
        private F2ShipReadout applied;
        private ControlContextProto context;

        public F2TransitionJournal(bool requireReadout = false) { this.requireReadout = requireReadout; }
        public void Advance(F2ShipReadout readout, bool isFresh, F2ShipDescriptorProto descriptor)
        {
            // A missing or stale readout empties the queue and forgets the applied readout.
            if (!isFresh || readout == null) { waiting.Clear(); fresh = false; applied = null; return; }
            // The first fresh readout after a stale period sets a new baseline and discards events
            // queued earlier.
            if (!fresh) { waiting.Clear(); baselineTick = readout.Tick; }
            fresh = true; applied = readout; Flush(descriptor);
        }

        public void Bind(ControlContextProto next)
        {
            // Sequence history survives a context change unless the session generation differs.
            // The context is cloned so later edits to the caller's object cannot affect matching.
            if (FleetPreparationState.SameContext(context, next)) return;
            waiting.Clear(); fresh = false; applied = null;
            if (context?.SessionGeneration != next?.SessionGeneration) last.Clear();
            context = next?.Clone();
            waiting.Clear();
        }

        public void Accept(ControlContextProto envelope, F2TransitionEventsProto batch, F2ShipDescriptorProto descriptor = null)
        {
            // Batches for another context or ship are ignored. Before Bind, context is null, so
            // every batch is ignored.
            if (!SameTriple(context, envelope) || batch.ShipInstanceId != context.ShipInstanceId) return;
            // Without a fresh readout in readout mode, events are only marked as seen. They will
            // not be published later or reported as a gap.
            if (requireReadout && !fresh)
            {
                foreach (var e in batch.Events)
                {
                    last.TryGetValue(context.ShipInstanceId, out var known);
                    last[context.ShipInstanceId] = Math.Max(known, e.Sequence);
                }
                return;
            }
            // A single tick above this bound rejects the whole batch.
            if (batch.Events.Any(e => e.ServerTick > 281474976710654ul)) return;
            waiting.AddRange(batch.Events.Select(e => e.Clone()));
            // Keeps only the newest 256 pending events by dropping the oldest.
            if (waiting.Count > 256) waiting.RemoveRange(0, waiting.Count - 256);
            if (descriptor != null) Flush(descriptor);
        }

        private static bool SameTriple(ControlContextProto left, ControlContextProto right) => left != null && right != null &&
            left.SessionGeneration == right.SessionGeneration && left.Version == right.Version && left.ShipInstanceId == right.ShipInstanceId;
        public void DescriptorReady(F2ShipDescriptorProto descriptor) { if (descriptor != null) Flush(descriptor); }

        private void Flush(F2ShipDescriptorProto descriptor)
        {
            if (context == null) return;
            // In readout mode, only events at or before the applied readout's tick are ready; with
            // no applied readout, none are. Later events wait for a later Advance.
            var ready = waiting.Where(r => !requireReadout || (applied != null && r.ServerTick <= applied.Tick)).ToArray();
            foreach (var e in ready)
            {
                last.TryGetValue(context.ShipInstanceId, out var known);
                if (e.Sequence <= known) continue;
                // Events at or before the baseline, or with a module index outside the readout,
                // are consumed without being published.
                if (requireReadout && (e.ServerTick <= baselineTick || e.HasModuleIndex && e.ModuleIndex >= (ulong)applied.Modules.Length))
                {
                    last[context.ShipInstanceId] = e.Sequence;
                    continue;
                }
                // For example, if the last handled sequence is 4 and event 7 arrives, a gap entry
                // with Sequence 4 is published first, then event 7.
                if (e.Sequence > known + 1) Published?.Invoke(new F2JournalEntry { Ship = context.ShipInstanceId, Sequence = known, Tick = e.ServerTick, Text = "Some events were not received", Gap = true });
                if (e.Kind == F2TransitionKindProto.F2TransitionKindOutputChanged)
                {
                    var observation = fresh && applied != null && e.HasModuleIndex && e.ModuleIndex < (ulong)applied.Diagnostics.Length
                        ? applied.Diagnostics[(int)e.ModuleIndex] : null;
                    // An output change is published only when the readout diagnostics for that
                    // module show a request with nonzero causes, and both ratios lie in [0, 1)
                    // within 0.011 of each other. For example, an observed 0.50 accepts an event
                    // value of 0.51 but not 0.52.
                    bool authorized = observation != null && observation.HasRequest && observation.Causes != 0 &&
                        observation.OutputRatio >= 0 && observation.OutputRatio < 1 && e.Value >= 0 && e.Value < 1 &&
                        Math.Abs(observation.OutputRatio - e.Value) <= 0.011;
                    if (!authorized) { last[context.ShipInstanceId] = e.Sequence; continue; }
                }
                if (requireReadout && e.HasModuleIndex && e.ModuleIndex < (ulong)applied.Modules.Length)
                {
                    int expected = (int)e.ModuleIndex;
                    // A module-stopped event needs the readout's square for that module to be red.
                    // Other kinds pass.
                    bool authorized = e.Kind != F2TransitionKindProto.F2TransitionKindModuleStopped ||
                        applied.Modules[expected].Square == F2PanelColor.Red;
                    if (!authorized) { last[context.ShipInstanceId] = e.Sequence; continue; }
                }
                string module = descriptor != null && e.HasModuleIndex && e.ModuleIndex < (ulong)descriptor.Modules.Count ? F2ModulePanelBinding.ModuleName(descriptor, (int)e.ModuleIndex) + " · " : "";
                string code = System.Text.Encoding.UTF8.GetString(e.Reason.ToByteArray());
                // An empty reason adds nothing. A code listed by the descriptor is mapped to text,
                // and any other code, or any code when there is no descriptor, shows "UNKNOWN".
                string reason = code.Length == 0 ? "" : descriptor != null && descriptor.ReasonCodes.Contains(code) ? F2ModulePanelBinding.Reason(code) : "UNKNOWN";
                string text = module + KindText((int)e.Kind) + (reason.Length > 0 ? " · " + reason : "");
                if (e.Kind == F2TransitionKindProto.F2TransitionKindOutputChanged)
                    text += " " + F2ShipReadoutModel.Percent(e.Value);
                Published?.Invoke(new F2JournalEntry { Ship = context.ShipInstanceId, Sequence = e.Sequence, Tick = e.ServerTick, Text = text, Kind = (int)e.Kind });
                last[context.ShipInstanceId] = e.Sequence;
            }
            // Every ready event leaves the queue, whether it was published or skipped.
            foreach (var e in ready) waiting.Remove(e);
        }
        public static string KindText(int kind)
        {
            var texts = new[] { "F2 EVENT", "LIMIT STARTED", "LIMIT CHANGED", "LIMIT CLEARED", "PROTECTION STARTED", "PROTECTION CLEARED", "MODULE STOPPED", "MODULE STARTED", "RESTART RESULT", "FUEL EMPTY", "ENERGY EMPTY", "OUTPUT", "NEAR HEAT LIMIT", "NEAR COLD LIMIT", "INTEGRITY BELOW 10%", "INTEGRITY BELOW 5%", "INTEGRITY 0%", "FIRST FAILURE" };
            // An index outside the table falls back to the generic first entry.
            return kind < 0 || kind >= texts.Length ? texts[0] : texts[kind];
        }
    }

    public static class F2TripWire
    {
        /// <summary>
        /// Returns null unless both the descriptor and the TTX exist and the first two channels are
        /// present. Channel 0 fills the forward fields and channel 1 the reverse fields. A missing
        /// generator gives zeros for its three values.
        /// </summary>
        public static F2TripDescriptor Coefficients(F2ShipDescriptorProto d, ShipTtxProto ttx) => d == null || ttx == null || d.Channels.Count < 2 || !d.Channels[0].Present || !d.Channels[1].Present
            ? null : new F2TripDescriptor { ForwardW = d.Channels[0].NominalW, ReverseW = d.Channels[1].NominalW,
            ForwardN = ttx.ThrustForwardN, ReverseN = ttx.ThrustReverseN, ForwardKgPerJ = d.Channels[0].KgPerJ, ReverseKgPerJ = d.Channels[1].KgPerJ, ForwardElectricJPerJ = d.Channels[0].ElectricJPerJ, ReverseElectricJPerJ = d.Channels[1].ElectricJPerJ, HullSystemsW = d.HullSystemsW, ChargeCapacityJ = d.ChargeCapacityJ,
            GeneratorOnSoc = d.Generator?.OnSoc ?? 0, GeneratorFuelJPerKg = d.Generator?.FuelJPerKg ?? 0, GeneratorEfficiency = d.Generator?.Efficiency ?? 0 };
    }
    public static class StationIntegrityAggregate
    {
        /// <summary>
        /// A red bar or a module that needs repair counts as 0%.
        /// </summary>
        public static int ModulePercent(F2ModuleMiniPanelState panel) => panel.Bar == F2PanelColor.Red || panel.Action == F2PanelAction.RequiresRepair ? 0 : Math.Max(0, Math.Min(100, panel.BarPercent));
        /// <summary>
        /// Returns null for no panels, a null panel, a non-finite health, or a max health that is
        /// not a positive finite number. Otherwise it takes the lowest of the hull percent and each
        /// module percent.
        /// </summary>
        public static int? Compute(double health, double maxHealth, IReadOnlyList<F2ModuleMiniPanelState> modulePanels)
        {
            if (modulePanels == null || modulePanels.Count == 0 || double.IsNaN(health) || double.IsInfinity(health) ||
                !(maxHealth > 0) || double.IsInfinity(maxHealth))
                return null;
            // Positive health rounds up and is clamped to 1..100, so any remaining health shows at
            // least 1%. For example, 0.5 of 1000 gives 1%, and 999 of 1000 gives 100%.
            int value = health <= 0 ? 0 : (int)Math.Max(1, Math.Min(100, Math.Ceiling(100.0 * health / maxHealth)));
            foreach (var panel in modulePanels) { if (panel == null) return null; value = Math.Min(value, ModulePercent(panel)); }
            return value;
        }
    }
}
