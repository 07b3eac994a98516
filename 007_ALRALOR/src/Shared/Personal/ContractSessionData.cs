/*
 * Holds one pilot's contract session as plain data: the last dock, the optional active contract
 * slot, cargo amounts by type, and cargo entries waiting for confiscation. The session's Clone
 * deep-copies each part (dock, slot, cargo dictionary and confiscation list), so a clone can be
 * changed without touching the source. Slot and confiscation entries copy themselves with
 * MemberwiseClone, which is enough because every member they hold is a number, bool, enum or
 * string.
 */
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Personal
{
    /// <summary>
    /// The portable schema-5 contract value:
    /// this is still one pilot's contract session,
    /// but probes and init no longer name a player ship object.
    /// </summary>
    public sealed class ContractSessionData
    {
        public PilotLastDock LastDock { get; set; }

        /// <summary>
        /// Null means no active contract; restore then removes any active contract from the player
        /// and stops there.
        /// </summary>
        public ContractSlotData Slot { get; set; }

        /// <summary>
        /// Maps cargo type id to amount; Clone copies the dictionary, so keys and amounts are not
        /// shared with the source.
        /// </summary>
        public Dictionary<string, float> Cargo { get; set; } = new();

        public List<ContractCargoForConfiscation> ForConfiscation { get; set; } = new();

        public ContractSessionData Clone()
        {
            return new ContractSessionData
            {
                LastDock = LastDock?.Clone(),
                Slot = Slot?.Clone(),
                Cargo = new Dictionary<string, float>(Cargo),
                ForConfiscation = ForConfiscation.Select(item => item.Clone()).ToList(),
            };
        }
    }

    public sealed class ContractSlotData
    {
        public uint ContractId { get; set; }

        public string Type { get; set; } = string.Empty;

        /// <summary>
        /// Immutable historical carrier/authority key.
        /// It is never a mutable ship label and does not imply that the ship is still active.
        /// </summary>
        public string CarrierShipInstanceId { get; set; } = string.Empty;

        public int OriginSectorId { get; set; }

        public int OriginStationId { get; set; }

        public int DestinationSectorId { get; set; }

        public int DestinationStationId { get; set; }

        public string CargoTypeId { get; set; } = string.Empty;

        public float ScuTotal { get; set; }

        public long Reward { get; set; }

        public long Deposit { get; set; }

        public double AcceptedAtGameTimeS { get; set; }

        public string Level { get; set; } = string.Empty;

        public bool IsFtueStarter { get; set; }

        public ContractLifecycleState State { get; set; }

        public double RemainingGameTimeS { get; set; }

        public ContractSlotData Clone()
        {
            // A shallow copy is a full copy here, because no member refers to a mutable object.
            return (ContractSlotData)MemberwiseClone();
        }
    }

    public sealed class ContractCargoForConfiscation
    {
        public uint ContractId { get; set; }

        public string CargoTypeId { get; set; } = string.Empty;

        public string CarrierShipInstanceId { get; set; } = string.Empty;

        public float ScuTotal { get; set; }

        public ContractConfiscationReason Reason { get; set; }

        public ContractCargoForConfiscation Clone()
        {
            // Same as the slot: every member is a value or string, so the shallow copy is
            // independent.
            return (ContractCargoForConfiscation)MemberwiseClone();
        }
    }

    public sealed class PilotLastDock
    {
        public int SectorId { get; set; }

        public int StationId { get; set; }

        public PilotLastDock Clone()
        {
            // Built field by field; the copy is independent because both fields are ints.
            return new PilotLastDock { SectorId = SectorId, StationId = StationId };
        }
    }
}
