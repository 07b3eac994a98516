/*
 * Defines the personal save document and the small records it holds, as serialized with the
 * PersonalStateJson options. Fresh builds a new save at CurrentSchemaVersion. The ship pose nodes
 * use their own converter, and PersonalShipPoseState turns a stored node into a runtime pose and
 * back, using doubles on disk and single-precision floats in the runtime pose.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Server.Personal;

public sealed class PersonalWorldStateDocument
{
    public const int CurrentSchemaVersion = 4;
    public const int F2SchemaVersion = 5;
    public const int MaxReadableSchemaVersion = 5;
    public const int LegacyShipPoseMapVersion = 1;

    /// <summary>
    /// Nullable so that a document without schemaVersion reads as null rather than 0.
    /// </summary>
    public int? SchemaVersion { get; set; }
    public PersonalWalletState Wallet { get; set; } = new();
    public List<PersonalGateConditionState> GateConditions { get; set; } = new();
    public List<PersonalProjectState> Projects { get; set; } = new();
    /// <summary>
    /// ContractSession, Fleet and ShipCosmetics have no initializer, so a document read without
    /// these nodes leaves them null, whereas Fresh fills them.
    /// </summary>
    public ContractSessionData ContractSession { get; set; }
    public OwnedFleetData Fleet { get; set; }
    /// <summary>
    /// The converter turns an unreadable target into null, and a null target is left out of the
    /// file.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(PersonalNavigationStateConverter))]
    public PersonalNavigationState NavigationTarget { get; set; }
    public List<string> DiscoveredObjects { get; set; } = new();
    public List<PersonalShipCosmeticState> ShipCosmetics { get; set; }

    /// <summary>
    /// Both pose nodes are left out when null; PersonalShipPoseMapResolver reads ShipPoseOnMap
    /// first and treats ShipPose as map version 1.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PersonalShipPoseState ShipPose { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PersonalShipPoseState ShipPoseOnMap { get; set; }

    /// <summary>
    /// When a saved document has ftueFlags, the serializer's default replace handling swaps in the
    /// saved dictionary, so this default entry remains only when the node is absent.
    /// </summary>
    public Dictionary<string, bool> FtueFlags { get; set; } = new()
    {
        ["ftue_completed"] = false,
    };

    /// <summary>
    /// Starts with the given credit balance, an empty contract session, an empty cosmetics list and
    /// the starter fleet; GateConditions, Projects and DiscoveredObjects keep their empty defaults.
    /// </summary>
    public static PersonalWorldStateDocument Fresh(long creditsBalance = 0)
        => new()
        {
            SchemaVersion = CurrentSchemaVersion,
            Wallet = new PersonalWalletState { CreditsBalance = creditsBalance },
            ContractSession = new ContractSessionData(),
            Fleet = OwnedFleetData.Starter("personal:primary"),
            ShipCosmetics = new List<PersonalShipCosmeticState>(),
        };
}

public sealed class PersonalWalletState
{
    public long CreditsBalance { get; set; }
    public long CreditsReservedDeposit { get; set; }
    public int ContractsCompletedTotal { get; set; }
}

public sealed class PersonalGateConditionState
{
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Serialized by name through the string enum converter.
    /// </summary>
    public Shared.Config.GateCondition Condition { get; set; }
}

public sealed class PersonalProjectState
{
    public string Key { get; set; } = string.Empty;
    public long ContributedCredits { get; set; }
    public bool Completed { get; set; }
}

public sealed class PersonalShipCosmeticState
{
    public string ShipInstanceId { get; set; } = string.Empty;
    public string HullId { get; set; } = string.Empty;
    public ulong Revision { get; set; }
    public ulong LastSequence { get; set; }
    public List<PersonalWearStampState> Stamps { get; set; } = new();
}

public sealed class PersonalWearStampState
{
    public ulong Sequence { get; set; }
    public ushort U { get; set; }
    public ushort V { get; set; }
    public WearMarkKind Kind { get; set; }
    public byte AngularSize { get; set; }
    public byte Severity { get; set; }
    public ushort Tangent { get; set; }
    public uint Seed { get; set; }
}

[JsonConverter(typeof(PersonalShipPoseStateConverter))]
public sealed class PersonalShipPoseState
{
    // Узел без shipPoseOnMap + mapVersion=1 объявляется координатами старой карты
    // (migration-source.md §3.3.6); в текущей карте к нему применяются F2/v1.
    public int? MapVersion { get; set; }
    public int SectorId { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Heading { get; set; }
    public double VelocityX { get; set; }
    public double VelocityY { get; set; }
    public double AngularVelocity { get; set; }
    public bool Docked { get; set; }
    public int StationId { get; set; }

    /// <summary>
    /// Set only by the converter's Corrupt helper; any non-null value makes ToPose return null.
    /// </summary>
    [JsonIgnore]
    public string CorruptReason { get; init; }

    public PersonalShipPose ToPose()
    {
        if (CorruptReason is not null)
            return null;
        // Doubles narrow to float here; a value beyond float range, such as 1e40, becomes infinity
        // before the IsFinite check.
        var result = new PersonalShipPose(SectorId, (float)X, (float)Y, (float)Heading,
            (float)VelocityX, (float)VelocityY, (float)AngularVelocity, Docked, StationId);
        return result.IsFinite ? result : null;
    }

    /// <summary>
    /// Widening float to double is exact, so FromPose followed by ToPose keeps the same values;
    /// mapVersion stays null unless the caller supplies one.
    /// </summary>
    public static PersonalShipPoseState FromPose(PersonalShipPose pose, int? mapVersion = null)
        => new()
        {
            MapVersion = mapVersion,
            SectorId = pose.SectorId,
            X = pose.X,
            Y = pose.Y,
            Heading = pose.Heading,
            VelocityX = pose.VelocityX,
            VelocityY = pose.VelocityY,
            AngularVelocity = pose.AngularVelocity,
            Docked = pose.Docked,
            StationId = pose.StationId,
        };
}
