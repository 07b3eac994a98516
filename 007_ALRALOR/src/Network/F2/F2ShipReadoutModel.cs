/*
 * Turns the ingest's current readout and a ship descriptor into the text, fractions and warning
 * flags used by the HUD, and rebuilds them only when the F2 flag, the descriptor reference or the
 * ingest's readout revision changes. Between rebuilds, each Update call only checks the time since
 * the last applied readout and marks the display stale after the configured interval. A rebuild
 * first resets every display field, then fills fuel, energy, power and temperature values only
 * when a valid readout is present. F2TemperatureGaugeModel combines the temperature bands of the
 * modules into one shared gauge range and positions the current temperature on it.
 */
using System;
using System.Linq;
using ALRALOR.Shared.Proto;
using Flight = ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Network.F2
{
    /// <summary>F2 T57/T58 HUD model.  The low-bandwidth readout parts
    /// replace atomically as one whole set; unknown/incomplete/unsupported
    /// descriptors and stale readout suppress display.</summary>
    public sealed class F2ShipReadoutModel
    {
        /// <summary>
        /// Returns seconds as a double; the default reads Stopwatch ticks, and tests can inject a
        /// fixed clock.
        /// </summary>
        private readonly Func<double> clock;
        /// <summary>
        /// The clock time of the last successful decode; stale timing is measured from this value.
        /// </summary>
        private double appliedAt;
        private F2ShipDescriptorProto previousDescriptor;
        private bool previousF2;
        public F2ShipReadoutModel(Func<double> clock = null)
        { this.clock = clock ?? (() => System.Diagnostics.Stopwatch.GetTimestamp()
            / (double)System.Diagnostics.Stopwatch.Frequency); }

        public F2ReadoutState State { get; private set; }
        public Flight.F2ShipReadout Readout { get; private set; }
        public F2ShipDescriptorProto Descriptor { get; private set; }
        public Flight.F2ModuleMiniPanelState[] ModulePanels { get => Readout?.Modules; }
        public string LimitReason(int channel) => Readout?.LimitReasons[channel];
        public string FuelLabel { get; private set; } = "FUEL";
        public string FuelText { get; private set; } = "—";

        /// <summary>All resource reserves in descriptor order (T58/P1; Slice F).
        /// <see cref="FuelText"/>/<see cref="FuelFraction"/> stay the single-reserve
        /// fields for byte-stable single-fuel presentation.</summary>
        public F2FuelReserve[] FuelReserves { get; private set; } = Array.Empty<F2FuelReserve>();
        public string EnergyText { get; private set; } = "—";
        public string PowerText { get; private set; } = "";
        public F2TemperatureGaugeModel Temperature { get; private set; }
        /// <summary>Bumped by Update on every state/gauge change.  Native renderers
        /// rebuild per change, never per frame (T58 no per-frame allocation).</summary>
        public int Revision { get; private set; }
        public int PowerRevision { get; private set; }

        /// <summary>The single reserve's resource id (Slice F/P2), or "" when 0 or
        /// ≥2 — callers must never invent a resource.</summary>
        public string FuelIdentity
        { get => FuelReserves.Length == 1 ? FuelReserves[0].Id : ""; }
        /// <summary>Energy-only ship: propulsion channels all have KgPerJ==0 and
        /// finite ElectricJPerJ (Slice F/P1 failure cleanliness).</summary>
        public bool ElectricPropulsion { get; private set; }
        /// <summary>
        /// The STALE suffix applies only to the reserves branch, because `+` binds tighter than the
        /// conditional operator.
        /// </summary>
        public string FuelDetails
        {
            get => FuelReserves.Length == 0
                ? (ElectricPropulsion ? "ELECTRIC · NO PROPULSION TANK" : "FUEL —") + "\nBURN — kg/s · ENDURANCE —"
                : string.Join("\n\n", FuelReserves.Select(r => r.Name + " · " + r.Quantity + "\nBURN — kg/s · ENDURANCE —"))
                    + (State == F2ReadoutState.Stale ? "\nSTALE" : "");
        }
        public double FuelFraction { get; private set; }
        public double EnergyFraction { get; private set; }
        public bool FuelLow { get; private set; }
        public bool EnergyLow { get; private set; }

        /// <summary>Strict, byte-stable projection; true when the model was
        /// rebuilt or went stale.</summary>
        public bool Update(bool hasF2, F2ShipDescriptorProto descriptor, F2FlightScheduleIngest flight, F2HudDisplayConfig config)
        {
            // Descriptor changes are detected by reference, so a new descriptor object with equal
            // contents still triggers a rebuild.
            if (hasF2 == previousF2 && ReferenceEquals(descriptor, previousDescriptor)
                && flight.ReadoutRevision == readoutRevision)
            {   // T58: steady frames do no model work or allocation at all.
                // Only Ready can become Stale, so the staleness transition bumps Revision and
                // returns true once, until the next rebuild.
                if (State == F2ReadoutState.Ready && clock() - appliedAt >= config.TelemetryStaleSeconds)
                { State = F2ReadoutState.Stale; Revision++; return true; }
                return false;
            }
            previousF2 = hasF2; previousDescriptor = descriptor; readoutRevision = flight.ReadoutRevision;
            Revision++;
            Descriptor = descriptor;
            // A LastReadoutTick of -1 is clamped to tick 0 before decoding.
            Readout = hasF2 ? F2ShipReadoutIngest.Decode(flight.Readout, descriptor,
                (ulong)Math.Max(0L, flight.LastReadoutTick)) : null;
            if (Readout != null && (Readout.FuelKg.Length != descriptor.Resources.Count
                || Readout.FuelKg.Any(x => float.IsNaN(x) || float.IsInfinity(x) || x < 0f)))
                Readout = null;   // T58: a readout whose arrays don't index into the
            if (Readout != null) appliedAt = clock();   // descriptor never produces values
            // NotF2 takes precedence over NoReadout, and Ready requires a decoded readout.
            State = !hasF2 ? F2ReadoutState.NotF2 : Readout == null ? F2ReadoutState.NoReadout : F2ReadoutState.Ready;
            // Every display field is reset before the early return, so a state that is not Ready
            // never shows values from an earlier readout.
            FuelText = EnergyText = "—"; FuelLabel = "FUEL";
            FuelLow = EnergyLow = false; FuelFraction = EnergyFraction = 0;
            FuelReserves = Array.Empty<F2FuelReserve>();
            ElectricPropulsion = false;
            // The gauge is built even without a readout, so band warnings still show while the
            // temperature reads "— K".
            Temperature = F2TemperatureGaugeModel.Build(descriptor, Readout?.TemperatureK);
            RefreshPower(flight);
            if (State != F2ReadoutState.Ready) return true;

            // Resources with the same id are summed. Example: ids [A,B,A], fuel [10,5,20],
            // capacity [100,50,100] give A 30/200 followed by B 5/50.
            FuelReserves = descriptor.Resources.Select((F2DescriptorResourceProto resource, int index) =>
                new F2FuelReserve(resource.Id, Readout.FuelKg[index], resource.CapacityKg))
                // Groups in first-seen descriptor order, not alphabetical (T58/P1).
                .GroupBy(r => r.Id, StringComparer.Ordinal).Select(group => new F2FuelReserve(
                    group.Key, group.Sum(r => r.MassKg), group.Sum(r => r.CapacityKg))).ToArray();
            var present = descriptor.Channels.Where(c => c.Present).ToArray();
            // The ship counts as electric only if at least one channel is present and every
            // present channel uses no mass and has a positive, finite electric cost.
            ElectricPropulsion = present.Length > 0 && present.All(c =>
                c.KgPerJ == 0 && c.ElectricJPerJ > 0 && !float.IsInfinity(c.ElectricJPerJ));
            if (FuelReserves.Length == 1)
            {
                var reserve = FuelReserves[0];
                FuelLabel = "FUEL · " + reserve.Name; FuelText = reserve.Quantity; FuelFraction = reserve.Fraction;
                // The 1e-7 tolerance makes a fraction that sits at the threshold after rounding
                // count as low; an unknown reserve is never shown as low.
                FuelLow = reserve.Known && FuelFraction <= config.FuelLow + 1e-7;
            }
            else FuelLabel = FuelReserves.Length == 0 && ElectricPropulsion ? "ELECTRIC" : "FUEL";
            // Without a positive capacity, the fraction is 0, which still flags EnergyLow whenever
            // the threshold is non-negative.
            EnergyFraction = descriptor.ChargeCapacityJ > 0 ? Readout.ChargeJ / descriptor.ChargeCapacityJ : 0;
            // 3.6e9 J equals 1 MWh. For example, 7.2e9 J shows "2.0 MWh", 1.8e9 J shows "500.0
            // kWh", and 1e5 J shows "<0.1 kWh".
            EnergyText = Readout.ChargeJ >= 3.6e9 ? PositiveQuantity(Readout.ChargeJ / 3.6e9, .1, "MWh")
                : PositiveQuantity(Readout.ChargeJ / 3.6e6, .1, "kWh");
            EnergyLow = EnergyFraction <= config.EnergyLow + 1e-7;
            return true;
        }

        /// <summary>
        /// Starts at -1 so that the first Update always rebuilds.
        /// </summary>
        private int readoutRevision = -1;

        private void RefreshPower(F2FlightScheduleIngest flight)
        {
            string old = PowerText;
            PowerText = "";
            if (Readout == null) { if (old != PowerText) PowerRevision++; return; }
            // Bit 7 and above hold the supply state, and the low 7 bits hold the ratio code.
            var state = (Flight.F2ElectricState)(Readout.ElectricSupply >> 7);
            double ratio = Flight.F2HudCodec.Ratio((int)Readout.ElectricSupply & 127);
            // States not listed here yield an empty string.
            PowerText = state == Flight.F2ElectricState.NoPower ? "NO POWER"
                : state == Flight.F2ElectricState.PowerLimited ? "POWER LIMITED " + Percent(ratio)
                : state == Flight.F2ElectricState.GeneratorOnly ? "GENERATOR ONLY"
                : state == Flight.F2ElectricState.Idle ? "IDLE"
                : state == Flight.F2ElectricState.NoData ? "NO DATA" : "";
            // PowerRevision moves only when the text actually changes, not on every rebuild.
            if (old != PowerText) PowerRevision++;
        }

        /// <summary>
        /// Example: 0.005 gives "&lt;1%", 0.125 gives "13%" with midpoint rounding away from zero,
        /// and 1.5 is clamped to "100%".
        /// </summary>
        public static string Percent(double fraction) => fraction > 0 && fraction < .01 ? "<1%" :
            Math.Round(Math.Max(0, Math.Min(1, fraction)) * 100, MidpointRounding.AwayFromZero).ToString(
                "0", System.Globalization.CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Values above 0 but below the precision show as "&lt;0.1 unit"; zero and negative values
        /// are formatted as they are.
        /// </summary>
        public static string PositiveQuantity(double value, double precision, string unit) => value > 0 && value < precision
            ? "<" + precision.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + unit
            : value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " " + unit;
    }

    /// <summary>K gauge model (§7/T3/T51).  The zones are
    /// intersections of enabled module bounds; disabled modules and missing
    /// readouts keep the architecture and draw no value.</summary>
    public sealed class F2TemperatureGaugeModel
    {
        public string Warning { get; private set; } = "";
        public bool Known { get; private set; }
        public bool HasTemperature { get; private set; }
        public double? TemperatureK { get; private set; }   // null: not observable
        public double CriticalLow, WorkLow, WorkHigh, CriticalHigh, Marker;
        public bool CommonWorkRange { get; private set; }
        public string Label { get; private set; }   // fully formatted, culture-stable

        /// <summary>Modules outside the enabled set are skipped; an enabled module
        /// without bands makes the gauge unknown (T3/T51).</summary>
        public static F2TemperatureGaugeModel Build(F2ShipDescriptorProto descriptor, double? temperature,
            System.Collections.Generic.IEnumerable<string> enabled = null)
        {
            var m = new F2TemperatureGaugeModel { HasTemperature = temperature.HasValue,
                TemperatureK = temperature, Label = temperature.HasValue
                ? temperature.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " K" : "— K" };
            // A null list means every module counts; ids are matched ordinally.
            var enabledSet = enabled == null ? null : new System.Collections.Generic.HashSet<string>(enabled, StringComparer.Ordinal);
            var bands = new System.Collections.Generic.List<(string Id, F2DescriptorBandsProto Value)>();
            if (descriptor != null) foreach (var mod in descriptor.Modules)
            {
                if (enabledSet != null && !enabledSet.Contains(mod.Id)) continue;
                // One enabled module without bands makes the whole gauge unknown and names that
                // module.
                if (mod.Bands == null) { m.Warning = "UNKNOWN · " + mod.Id; return m; }
                bands.Add((mod.Id, mod.Bands));
            }
            // A module whose critical low is not below its critical high (this includes NaN) makes
            // the gauge unknown.
            if (bands.Count == 0 || bands.Any(x => !(x.Value.CriticalLowK < x.Value.CriticalHighK)))
            { m.Warning = "UNKNOWN"; return m; }
            m.Known = true;
            // The shared range is the intersection of the bands. Example: A with critical 200–400
            // and work 250–350, and B with critical 220–380 and work 300–360, give critical
            // 220–380 and work 300–350.
            m.CriticalLow = bands.Max(x => x.Value.CriticalLowK);
            m.WorkLow = bands.Max(x => x.Value.WorkLowK);
            m.WorkHigh = bands.Min(x => x.Value.WorkHighK);
            m.CriticalHigh = bands.Min(x => x.Value.CriticalHighK);
            m.CommonWorkRange = m.WorkLow < m.WorkHigh && m.CriticalLow < m.CriticalHigh;
            // Names the modules whose own work bound equals an intersected bound. Known stays
            // true, so the gauge is still drawn.
            if (!m.CommonWorkRange)
                m.Warning = "NO COMMON WORK RANGE · " + string.Join(", ",
                    bands.Where(x => x.Value.WorkLowK == m.WorkLow || x.Value.WorkHighK == m.WorkHigh)
                         .Select(x => x.Id));
            // Example from above: at 300 K the marker is (300−220)/160 = 0.5; temperatures outside
            // the range clamp to 0 or 1.
            m.Marker = temperature.HasValue && m.CriticalHigh > m.CriticalLow
                ? Math.Max(0, Math.Min(1, (temperature.Value - m.CriticalLow) / (m.CriticalHigh - m.CriticalLow))) : 0;
            return m;
        }

        /// <summary>Position of K on the gauge; 0 for a collapsed/unknown gauge.</summary>
        public double Position(double k) => !(CriticalHigh > CriticalLow) ? 0
            : Math.Max(0, Math.Min(1, (k - CriticalLow) / (CriticalHigh - CriticalLow)));
    }
}
