/*
 * Models a water tank by its enthalpy relative to a reference temperature, with a solid, mixed or
 * liquid phase. Read validates inputs and derives heat capacity and enthalpy thresholds. State
 * maps an enthalpy to temperature, phase and liquid fraction. Exchange moves heat between the tank
 * and a ship node, updates a protection latch and emits ledger transfers. Exchange calls State
 * before and after the change, so the old and new enthalpy must both lie in the envelope with a
 * matching phase.
 */
using System;
using System.Linq;

#nullable enable

namespace ALRALOR.Shared.PowerThermal
{
    using Math = System.Math;
    public static class GovernorWaterTankV03
    {
        private sealed class Parameters { public double mass, heat, freeze, latent, melted, lower, upper; }

        /// <summary>
        /// heat is mass × heat capacity, freeze is heat × (freezeK − reference), and melted is
        /// freeze + latent. lower and upper are the enthalpies at the envelope's minimum (solid)
        /// and maximum (liquid, latent included). Example: 10 kg, 4000 J/kgK, 334000 J/kg latent,
        /// reference equal to freezeK gives heat 40000 J/K, freeze 0 and melted 3.34e6 J.
        /// </summary>
        private static Parameters Read(WaterTankProfileV03 p, ResourceAmountV03[] resources, WaterEnvelopeV03 e)
        {
            GovernorConservationV03.StableId(p.id);
            GovernorConservationV03.StableId(p.resourceId);
            GovernorConservationV03.UniqueIds(resources.Select(x => x.id));
            foreach (var r in resources) GovernorConservationV03.Finite(r.massKg, "resource mass", 0);
            var water = resources.FirstOrDefault(x => x.id == p.resourceId) ?? throw new ArgumentOutOfRangeException("missing water resource");
            foreach (var v in new[] { p.heatCapacityJPerKgK, p.latentHeatJPerKg, p.referenceTemperatureK, p.freezeK }) if (GovernorConservationV03.Finite(v.value, "water profile", 0) == 0) throw new ArgumentOutOfRangeException("positive water property");
            GovernorConservationV03.Finite(e.minTemperatureK, "min temperature", 0);
            GovernorConservationV03.Finite(e.maxTemperatureK, "max temperature", 0);
            // Keeping the freezing point inside the envelope guarantees lower ≤ freeze and melted
            // ≤ upper.
            if (e.minTemperatureK > p.freezeK.value || e.maxTemperatureK < p.freezeK.value) throw new ArgumentOutOfRangeException("water envelope");
            foreach (var v in new[] { p.conductanceWPerK, p.exchangeCapW, p.heaterCapW, p.protectionOnK, p.protectionOffK }) GovernorConservationV03.Finite(v.value, "water cap", 0);
            if (p.protectionOnK.value >= p.protectionOffK.value) throw new ArgumentOutOfRangeException("water hysteresis");
            var heat = GovernorConservationV03.Finite(water.massKg * p.heatCapacityJPerKgK.value, "water heat", 0);
            var freeze = GovernorConservationV03.Finite(heat * (p.freezeK.value - p.referenceTemperatureK.value), "freeze enthalpy", double.NegativeInfinity);
            var latent = GovernorConservationV03.Finite(water.massKg * p.latentHeatJPerKg.value, "latent", 0);
            return new Parameters
            {
                mass = water.massKg,
                heat = heat,
                freeze = freeze,
                latent = latent,
                melted = GovernorConservationV03.Finite(freeze + latent, "melted", double.NegativeInfinity),
                lower = GovernorConservationV03.Finite(heat * (e.minTemperatureK - p.referenceTemperatureK.value), "lower", double.NegativeInfinity),
                upper = GovernorConservationV03.Finite(heat * (e.maxTemperatureK - p.referenceTemperatureK.value) + latent, "upper", double.NegativeInfinity)
            };
        }

        public static WaterReadingV03 State(WaterTankProfileV03 profile, ResourceAmountV03[] resources, WaterStateV03 state, WaterEnvelopeV03 envelope)
        {
            var q = Read(profile, resources, envelope);
            GovernorConservationV03.Finite(state.enthalpyJ, "water enthalpy", double.NegativeInfinity);
            // With no water, only enthalpy 0 in the solid phase is accepted.
            if (q.mass == 0)
            {
                if (state.enthalpyJ != 0 || state.phase != "solid") throw new ArgumentOutOfRangeException("empty water state");
                return new WaterReadingV03 { temperatureK = profile.referenceTemperatureK.value, phase = "solid", liquidFraction = 0 };
            }
            if (state.enthalpyJ < q.lower || state.enthalpyJ > q.upper) throw new ArgumentOutOfRangeException("water envelope");
            var phase = state.enthalpyJ <= q.freeze ? "solid" : state.enthalpyJ < q.melted ? "mixed" : "liquid";
            // A stored phase that disagrees with the enthalpy throws rather than being corrected.
            if (state.phase != phase) throw new ArgumentOutOfRangeException("invalid phase transition");
            // Mixed sits at freezeK, and liquid subtracts the latent part first. In Read's
            // example, 1.67e6 J is mixed with liquid fraction 1.67e6 / 3.34e6 = 0.5.
            var temperature = phase == "mixed" ? profile.freezeK.value : profile.referenceTemperatureK.value + (state.enthalpyJ - (phase == "liquid" ? q.latent : 0)) / q.heat;
            return new WaterReadingV03 { temperatureK = GovernorConservationV03.Finite(temperature, "water temperature", 0), phase = phase, liquidFraction = phase == "solid" ? 0 : phase == "liquid" ? 1 : (state.enthalpyJ - q.freeze) / q.latent };
        }

        public static WaterExchangeResultV03 Exchange(WaterExchangeInputV03 i)
        {
            var profile = i.profile;
            // Sets at or below protectionOnK and, once set, holds until protectionOffK is reached.
            bool Latch(double t, bool prev) => t <= profile.protectionOnK.value || (prev && t < profile.protectionOffK.value);
            var current = State(profile, i.resources, i.state, i.envelope);
            var q = Read(profile, i.resources, i.envelope);
            GovernorConservationV03.StableId(i.id); GovernorConservationV03.StableId(i.ownerId); GovernorConservationV03.StableId(i.shipNodeId);
            GovernorConservationV03.Finite(i.shipTemperatureK, "ship temperature", 0); GovernorConservationV03.Finite(i.seconds, "seconds", 0); GovernorConservationV03.Finite(i.requestedJ, "exchange request", double.NegativeInfinity);
            var latched = Latch(current.temperatureK, i.protectionActive);
            var gradient = i.shipTemperatureK - current.temperatureK;
            var protection = i.requestedJ < 0;
            // Heat flows only down the gradient, only with water present, and withdrawals are
            // blocked while latched. The amount is the smallest of |request|, cap × seconds and
            // conductance × |gradient| × seconds. For example, 5000 J requested, ship 300 K, tank
            // 280 K, 10 W/K, 500 W cap and 10 s give 2000 J.
            var exchange = q.mass > 0 && i.requestedJ * gradient > 0 && !(protection && latched)
                ? Math.Sign(i.requestedJ) * Math.Min(Math.Abs(i.requestedJ), Math.Min(GovernorConservationV03.Finite(profile.exchangeCapW.value * i.seconds, "water port", 0), GovernorConservationV03.Finite(profile.conductanceWPerK.value * Math.Abs(gradient) * i.seconds, "water conductance", 0)))
                : 0.0;
            var committed = GovernorConservationV03.Finite(i.state.enthalpyJ + exchange, "water committed", double.NegativeInfinity);
            if (Math.Abs(committed - i.state.enthalpyJ - exchange) > GovernorTolerancesV03.Conservation(GovernorConservationV03.Finite(2 * Math.Abs(exchange), "water throughput", 0))) throw new ArgumentOutOfRangeException("water enthalpy precision");
            // Nothing clamps the new enthalpy, so State below throws if the exchange leaves the
            // envelope.
            var phase = q.mass == 0 || committed <= q.freeze ? "solid" : committed < q.melted ? "mixed" : "liquid";
            var next = new WaterStateV03 { enthalpyJ = committed, phase = phase };
            var reading = State(profile, i.resources, next, i.envelope);
            // Withdrawals are booked tank to ship node and deposits ship node to tank, for the
            // absolute amount; a zero exchange books nothing.
            return new WaterExchangeResultV03 { state = next, protectionActive = Latch(reading.temperatureK, latched), exchangeJ = exchange, entries = exchange == 0 ? Array.Empty<GovernorLedgerEntryV03>() : GovernorConservationV03.TransferEntries(i.id, i.ownerId, protection ? profile.id : i.shipNodeId, protection ? i.shipNodeId : profile.id, Math.Abs(exchange)) };
        }
    }
}
