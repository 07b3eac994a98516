using System.Collections.Generic;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Config
{
    /// <summary>
    /// Player-facing resource names (ADR-0062: content-carried, never a code label), keyed by
    /// resource id.
    /// </summary>
    public static class ResourceDisplayCatalog
    {
        /// <summary>
        /// Ordinal lookup: "Iron_Ore" does not find "iron_ore".
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> Names =
            new Dictionary<string, string>(System.StringComparer.Ordinal) // ordinal ids — never culture folding
            {
                ["iron_ore"] = "Iron ore",
                ["steel_plate"] = "Steel plates",
                ["hydrogen_fuel"] = "Liquid hydrogen",
                ["potable_water"] = "Drinking water",
                ["trade_manifest"] = "Trade manifest",
                ["floppy_disks"] = "Floppy disks",
                ["black_box"] = "Black Box",
                ["credits"] = "Credits",
                ["c01_structural_profile"] = "Structural beams",
                ["c02_construction_panel"] = "Hull panels",
                ["solarka"] = "Fuel",
                ["c03_drive_unit"] = "Drive units",
                ["c04_fluid_unit"] = "Fluid units",
                ["c08_power_converter"] = "Power converters",
                ["c09_controller"] = "Controllers",
                ["c12_signal_unit"] = "Signal units",
            };

        /// <summary>The en name, or a neutral placeholder for an UNKNOWN id — never
        /// the raw wire id leaked into a player-facing string.</summary>
        public static string GetName(string resourceId) =>
            resourceId != null && Names.TryGetValue(resourceId, out var name)
                ? name : "Unknown resource";
    }

    /// <summary>
    /// Server-side station/object entry (ref. §13 - тот же контракт что
    /// UiStationAggregator для клиента, только без метаданных Client Edge).
    /// </summary>
    public sealed class RuntimeStationEntry
    {
        public StationAddress Address { get; }
        public Vector2 Position { get; }
        public bool IsRestorationPending { get; }
        public IReadOnlyList<string> ProducedCargoIds { get; }
        public IReadOnlyDictionary<string, string> NameByLocale { get; }
        public string LogicalObjectId { get; }

        public RuntimeStationEntry(
            StationAddress address,
            Vector2 position,
            bool isRestorationPending,
            IReadOnlyList<string> producedCargoIds,
            IReadOnlyDictionary<string, string> nameByLocale,
            string logicalObjectId)
        {
            Address = address;
            Position = position;
            IsRestorationPending = isRestorationPending;
            // Collections are stored as passed, so changes the caller makes to them later show
            // through this entry.
            ProducedCargoIds = producedCargoIds;
            NameByLocale = nameByLocale;
            LogicalObjectId = logicalObjectId;
        }
    }
}
