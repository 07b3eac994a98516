/*
 * Computes a station-side integrity percentage and gives each ship module a display label. The
 * integrity value is the lowest of the hull percentage and every module's panel percentage. A
 * module's label comes first from the descriptor's channel or generator binding, then from its
 * module id, then from its kind. When several modules share a label, each gets a " #n" suffix
 * numbered by module position. A plain journal-entry record is also declared here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.F2
{
    /// <summary>Station-owned integrity only.</summary>
    public static class StationIntegrityAggregate
    {
        /// <summary>
        /// A module counts as 0 when its bar is red or it needs repair. Otherwise its BarPercent is
        /// clamped to 0..100.
        /// </summary>
        public static int ModulePercent(F2ModuleMiniPanelState panel)
            => panel.Bar == F2PanelColor.Red || panel.Action == F2PanelAction.RequiresRepair
                ? 0 : Math.Max(0, Math.Min(100, panel.BarPercent));
        public static int? Compute(double health, double maxHealth,
            IReadOnlyList<F2ModuleMiniPanelState> modulePanels)
        {
            // Returns null instead of a number when there are no panels, health is not finite, or
            // maxHealth is not a positive finite value. The !(maxHealth > 0) form also rejects
            // NaN.
            if (modulePanels == null || modulePanels.Count == 0 || double.IsNaN(health)
                || double.IsInfinity(health) || !(maxHealth > 0) || double.IsInfinity(maxHealth)) return null;
            // The hull percentage rounds up and is at least 1, so any positive health shows as 1%
            // or more. For example, health 0.4 of 100 gives ceil(0.4) = 1, and 50.2 of 100 gives
            // 51.
            int result = health <= 0 ? 0 : (int)Math.Max(1, Math.Min(100, Math.Ceiling(100 * health / maxHealth)));
            foreach (F2ModuleMiniPanelState panel in modulePanels)
            {
                // A single null panel voids the whole result rather than being skipped.
                if (panel == null) return null;
                result = Math.Min(result, ModulePercent(panel));
            }
            return result;
        }
    }
    public sealed class F2JournalEntry
    {
        public string Ship; public ulong Sequence, Tick; public string Text; public bool Gap; public int Kind;
    }

    /// <summary>Duplicate display names receive stable suffixes in module order.</summary>
    public static class F2ModuleDisplayNames
    {
        public static string Name(F2ShipDescriptorProto descriptor, int index)
        {
            string label = BaseName(descriptor, index);
            // Counts how many modules in the whole descriptor resolve to the same base label.
            // BaseName is recomputed for every index.
            int total = Enumerable.Range(0, descriptor.Modules.Count).Count(i => BaseName(descriptor, i) == label);
            // The suffix is this module's rank among the same-labelled modules up to its own
            // index. The count is evaluated before the assignment, so it still compares against
            // the base label. For example, COOLER modules at indices 3 and 5 become "COOLER #1"
            // and "COOLER #2".
            if (total > 1) label += " #" + Enumerable.Range(0, index + 1).Count(i => BaseName(descriptor, i) == label);
            return label;
        }
        private static string BaseName(F2ShipDescriptorProto d, int index)
        {
            // These four names pair with the first four channel slots, in order.
            string[] names = { "MARCH ENGINE", "RETRO THRUSTERS", "STRAFE THRUSTERS", "TURN THRUSTERS" };
            // Channel bindings take priority over id and kind. Only the first four channels are
            // checked.
            for (int i = 0; i < d.Channels.Count && i < 4; i++)
                if (d.Channels[i].Present && (int)d.Channels[i].ModuleIndex == index) return names[i];
            if (d.Generator?.Present == true && (int)d.Generator.ModuleIndex == index) return "GENERATOR";
            // When nothing is bound to this index, the label falls back to a fixed id match and
            // then to a kind match. Unlisted kinds become "UNKNOWN MODULE".
            string id = d.Modules[index].Id;
            string kind = d.Modules[index].Kind;
            if (id == "engine-march") return names[0];
            if (id == "engine-retro") return names[1];
            if (id == "engine-strafe") return names[2];
            if (id == "engine-turn") return names[3];
            if (id == "generator") return "GENERATOR";
            if (id == "hull-systems") return "SHIP SYSTEMS";
            if (id == "mining-laser") return "MINING LASER";
            return kind switch {
                "sensor" => "SENSORS",
                "towing-beam" => "TOWING BEAM",
                "generator" => "GENERATOR",
                "active-radiator" => "RADIATOR",
                "heater" => "HEATER",
                "h2-cooler" or "water-cooler" => "COOLER",
                "thermoinverter" => "THERMOINVERTER",
                _ => "UNKNOWN MODULE"
            };
        }
    }
}
