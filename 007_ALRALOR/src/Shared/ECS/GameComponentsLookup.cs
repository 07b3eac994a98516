/*
 * Gives each game component a fixed integer index from 0 to 36. It keeps two parallel arrays, one
 * of display names and one of component types, in that same index order, and TotalComponents as
 * their count. GameContext passes these three to Entitas to size and describe its component
 * storage. The rule that holds it together is that each constant's value equals the position of
 * its name in componentNames and of its type in componentTypes.
 */
namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// Entitas component lookup для всего игрового мира.
    /// </summary>
    public static class GameComponentsLookup
    {
        /// <summary>
        /// Indices are contiguous from 0 because they serve as array positions, so Transform2D = 0
        /// selects entry 0 of both arrays.
        /// </summary>
        public const int Transform2D = 0;
        public const int Velocity = 1;
        public const int Momentum = 2;
        public const int Mass = 3;
        public const int ControlState = 4;
        public const int FlightAssist = 5;
        public const int ShipConfig = 6;
        public const int Health = 7;
        public const int PlayerOwned = 8;
        public const int Asteroid = 9;
        public const int SpawnProtection = 10;
        public const int CollisionStun = 11;
        public const int InactiveShip = 12;
        public const int StationaryEntity = 13;
        public const int SectorConfig = 14;
        public const int StationConfig = 15;
        public const int NaturalZone = 16;
        public const int AbandonedPlatform = 17;
        public const int JumpPoint = 18;
        public const int Wallet = 19;
        public const int CargoHold = 20;
        public const int ActiveContract = 21;
        public const int LocationContext = 22;
        public const int AvailableContracts = 23;
        public const int PilotIdentity = 24;
        public const int IsInFtue = 25;
        public const int IsPlayerSessionDirty = 26;
        public const int StationProximity = 27;
        public const int Decoration = 28;
        public const int DockingLock = 29;
        public const int GateReadiness = 30;
        public const int TurnDir = 31;
        public const int CurrentTarget = 32;
        public const int RestorationProjects = 33;
        public const int FtueAuroraDocked = 34;
        public const int OwnedFleet = 35;
        public const int PowerThermalRuntime = 36;
        /// <summary>
        /// One past the last index (36), so it equals the length of both arrays, 37. A new
        /// component needs the next index, a name and a type at that position, and this count
        /// raised by one.
        /// </summary>
        public const int TotalComponents = 37;

        /// <summary>
        /// Names the systems use for indices above: Stationary is the stationary tag, Destructible the
        /// docking lock (a frozen ship is left to the docking system).
        /// </summary>
        public const int Stationary = StationaryEntity;
        /// <summary>
        /// These aliases add no slots of their own. Stationary resolves to 13 and Destructible to
        /// 29, so they are not counted in TotalComponents and have no separate entry in either
        /// array.
        /// </summary>
        public const int Destructible = DockingLock;

        /// <summary>
        /// The entry at position i names component index i, so componentNames[29] is "DockingLock".
        /// Reordering this list without reordering the constants would label components with the
        /// wrong names.
        /// </summary>
        public static readonly string[] componentNames = {
            "Transform2D", "Velocity", "Momentum", "Mass",
            "ControlState", "FlightAssist", "ShipConfig", "Health", "PlayerOwned",
            "Asteroid", "SpawnProtection", "CollisionStun", "InactiveShip", "StationaryEntity", "SectorConfig", "StationConfig", "NaturalZone",
            "AbandonedPlatform", "JumpPoint", "Wallet", "CargoHold", "ActiveContract", "LocationContext", "AvailableContracts",
            "PilotIdentity", "IsInFtue", "IsPlayerSessionDirty", "StationProximity", "Decoration", "DockingLock", "GateReadiness",
            "TurnDir", "CurrentTarget", "RestorationProjects", "FtueAuroraDocked", "OwnedFleet", "PowerThermalRuntime"
        };

        /// <summary>
        /// Type order must match the index constants. For example, Health = 7 relies on
        /// componentTypes[7] being HealthComponent, so a shifted entry would tie an index to the
        /// wrong component type.
        /// </summary>
        public static readonly System.Type[] componentTypes = {
            typeof(Components.Transform2DComponent),
            typeof(Components.VelocityComponent),
            typeof(Components.MomentumComponent),
            typeof(Components.MassComponent),
            typeof(Components.ControlStateComponent),
            typeof(Components.FlightAssistComponent),
            typeof(Components.ShipConfigComponent),
            typeof(Components.HealthComponent),
            typeof(Components.PlayerOwnedComponent),
            typeof(Components.AsteroidComponent),
            typeof(Components.SpawnProtectionComponent),
            typeof(Components.CollisionStunComponent),
            typeof(Components.InactiveShipComponent),
            typeof(Components.StationaryEntityComponent),
            typeof(Components.SectorConfigComponent),
            typeof(Components.StationConfigComponent),
            typeof(Components.NaturalZoneComponent),
            typeof(Components.AbandonedPlatformComponent),
            typeof(Components.JumpPointComponent),
            typeof(Components.WalletComponent),
            typeof(Components.CargoHoldComponent),
            typeof(Components.ActiveContractComponent),
            typeof(Components.LocationContextComponent),
            typeof(Components.AvailableContractsComponent),
            typeof(Components.PilotIdentityComponent),
            typeof(Components.IsInFtueComponent),
            typeof(Components.IsPlayerSessionDirtyComponent),
            typeof(Components.StationProximityComponent),
            typeof(Components.DecorationComponent),
            typeof(Components.DockingLockComponent),
            typeof(Components.GateReadinessComponent),
            typeof(Components.TurnDirComponent),
            typeof(Components.CurrentTargetComponent),
            typeof(Components.RestorationProjectsComponent),
            typeof(Components.FtueAuroraDockedComponent),
            typeof(Components.OwnedFleetComponent),
            typeof(Components.PowerThermalRuntimeComponent)
        };
    }
}
