/*
 * Static catalog of the station sections: display order, titles, slot element names and whether
 * each is available. Most sections use a fixed flag. Fuel and charge, and repair, depend on being
 * docked, on the ship readout and on the station's services.
 */
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Network.F2;
using ALRALOR.Shared.Proto;

namespace ALRALOR.UI.Station
{
    /// <summary>
    /// Definition of one station section: its key, its display title and its fixed availability
    /// flag.
    /// </summary>
    public readonly struct StationSectionDefinition
    {
        public readonly StationSectionKey Key; public readonly string Title; public readonly bool IsAvailable;
        public StationSectionDefinition(StationSectionKey key, string title, bool isAvailable)
        { Key = key; Title = title; IsAvailable = isAvailable; }
    }

    /// <summary>Owns section order, labels, slot names, and availability predicates.</summary>
    public static class StationSectionCatalog
    {
        public const string SoonLabel = "SOON";
        public const string SlotNamePrefix = "SectionSlot";
        /// <summary>
        /// Array order is the display order; the Fleet key is titled HANGAR.
        /// </summary>
        private static readonly StationSectionDefinition[] SectionList = {
            new StationSectionDefinition(StationSectionKey.Fleet, "HANGAR", true),
            new StationSectionDefinition(StationSectionKey.Storage, "STORAGE", false),
            new StationSectionDefinition(StationSectionKey.Exchange, "EXCHANGE", false),
            new StationSectionDefinition(StationSectionKey.Contracts, "CONTRACTS", true),
            new StationSectionDefinition(StationSectionKey.Projects, "PROJECTS", true),
            new StationSectionDefinition(StationSectionKey.Production, "PRODUCTION", false),
            new StationSectionDefinition(StationSectionKey.FuelCharge, "FUEL & CHARGE", false),
            new StationSectionDefinition(StationSectionKey.Repair, "REPAIR", false) };

        /// <summary>
        /// Fuel and charge, and repair, ignore their fixed false flags. They need a non-Legacy
        /// model, docking and services. Repair also needs a RepairGeneration above 0, and fuel and
        /// charge need electric charging or a ship resource id listed in FuelSpecies.
        /// </summary>
        public static bool Available(StationSectionKey key, F2ShipReadoutModel model, StationServicesProto services, bool docked)
        {
            if (key != StationSectionKey.FuelCharge && key != StationSectionKey.Repair) return Definition(key).IsAvailable;
            if (model is null || model.State == F2ReadoutState.Legacy || !docked || services is null) return false;
            if (key == StationSectionKey.Repair) return services.RepairGeneration > 0;
            return services.ChargeElectric || (model.Descriptor is not null &&
                model.Descriptor.Resources.Any(r => services.FuelSpecies.Contains(r.Id)));
        }

        public static IReadOnlyList<StationSectionDefinition> Sections => SectionList;
        public static StationSectionKey DefaultSection => StationSectionKey.Contracts;
        /// <summary>
        /// Concatenation uses the enum's name, so Contracts becomes "SectionSlotContracts".
        /// </summary>
        public static string SlotName(StationSectionKey key) => SlotNamePrefix + key;
        /// <summary>
        /// A key with no entry falls back to the first definition, the HANGAR section.
        /// </summary>
        public static StationSectionDefinition Definition(StationSectionKey key)
        { foreach (var section in SectionList) if (section.Key == key) return section; return SectionList[0]; }
    }
}
