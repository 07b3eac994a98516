/*
 * Holds a player's fleet state: the active ship id, a control version, the owned ships, retired
 * ships and an optional service ledger. Lookups search the owned ships, and CarrierShip also falls
 * back to retired ships. Clone copies the ship list, the cargo dictionaries, the retired list and
 * the ledger, so a clone can be changed independently of them.
 */
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Personal
{
    public sealed class OwnedFleetData
    {
        public string ActiveShipInstanceId { get; set; } = string.Empty;

        /// <summary>
        /// Starts at 1 for every new fleet.
        /// </summary>
        public ulong ControlVersion { get; set; } = 1UL;

        public List<OwnedShipData> Ships { get; set; } = new List<OwnedShipData>();

        // Выведенные из флота корабли вместе с их receipt'ами.
        public List<RetiredShipData> RetiredShips { get; set; }

        // Корабельный журнал услуг; может отсутствовать (null).
        public F2ServiceLedger ServiceLedger { get; set; }

        /// <summary>
        /// The three hard-coded ships, numbered 17, 18 and 19, are used only when the preset
        /// factory returns null. The first one reuses primaryId, so the active id always names an
        /// existing ship.
        /// </summary>
        public static OwnedFleetData Starter(string primaryId = "personal:primary")
        {
            return new OwnedFleetData
            {
                ActiveShipInstanceId = primaryId,
                Ships = FixedShipPresets.CreateStarter(primaryId) ?? new List<OwnedShipData>
                {
                    new OwnedShipData { ShipInstanceId = primaryId, Number = 17 },
                    new OwnedShipData { ShipInstanceId = primaryId + ":18", Number = 18 },
                    new OwnedShipData { ShipInstanceId = primaryId + ":19", Number = 19 },
                },
            };
        }

        public OwnedShipData Ship(string instanceId)
        {
            // Searches only owned ships and throws if the id is missing or appears more than once.
            // Retired ships need CarrierShip.
            return Ships.Single(ship => ship.ShipInstanceId == instanceId);
        }

        // Корабль по id: сначала среди действующих, затем среди выведенных.
        public OwnedShipData CarrierShip(string instanceId)
        {
            // Returns null when the id is found in neither list. A null RetiredShips list counts
            // as empty.
            OwnedShipData ship = Ships.FirstOrDefault(s => s.ShipInstanceId == instanceId);
            if (ship == null)
            {
                RetiredShipData retired = RetiredShips?.FirstOrDefault(r =>
                    r.Receipt.RetiredShipInstanceId == instanceId);
                ship = retired?.Ship;
            }

            return ship;
        }

        public bool IsRetired(string instanceId)
        {
            // A null RetiredShips list means no ship is retired.
            return RetiredShips != null
                && RetiredShips.Any(r => r.Receipt.RetiredShipInstanceId == instanceId);
        }

        public OwnedFleetData Clone()
        {
            return new OwnedFleetData
            {
                ActiveShipInstanceId = ActiveShipInstanceId,
                ControlVersion = ControlVersion,
                Ships = Ships.Select(ship => ship.Clone()).ToList(),
                RetiredShips = RetiredShips?.Select(r => r.Clone()).ToList(),
                ServiceLedger = ServiceLedger?.Clone(),
            };
        }
    }

    public sealed class OwnedShipData
    {
        public string ShipInstanceId { get; set; } = string.Empty;

        public string HullId { get; set; } = "strizh";

        public string PresetId { get; set; } = "strizh";

        public int PresetRevision { get; set; } = 1;

        public int MapVersion { get; set; } = 2;

        public int Number { get; set; }

        public float CapacityScu { get; set; } = 6f;

        public Dictionary<string, float> Cargo { get; set; } = new Dictionary<string, float>();

        public float Health { get; set; } = 1000f;

        public float MaxHealth { get; set; } = 1000f;

        public bool FlightAssistEnabled { get; set; } = true;

        public int TurnDirection { get; set; } = 1;

        public PersonalShipPose Pose { get; set; }

        // Состояние корабля после столкновения.
        public float CollisionStunSeconds { get; set; }

        public float CollisionEnergyJ { get; set; }

        /// <summary>
        /// Null when the ship has no F2 checkpoint; Clone passes the null through.
        /// </summary>
        public F2ShipCheckpointData F2 { get; set; }

        public OwnedShipData Clone()
        {
            OwnedShipData clone = (OwnedShipData)MemberwiseClone();
            // The cargo gets its own dictionary. F2 is shared, because its Clone returns the same
            // immutable instance.
            clone.Cargo = new Dictionary<string, float>(Cargo);
            clone.F2 = F2?.Clone();
            return clone;
        }
    }
}
