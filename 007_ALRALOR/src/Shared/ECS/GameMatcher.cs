/*
 * Builds and caches the Entitas matchers that systems use to query GameEntity groups, each
 * selecting entities by one or more numeric component indices. Each property creates its matcher
 * on first access and returns the cached instance afterwards. Several properties are aliases that
 * return another property's matcher, so two names can share one instance. The static AllOf and
 * AnyOf helpers combine raw indices or existing matchers into new, uncached matchers, as
 * AsteroidDampingSystem does for its asteroid query. The integer in each property must match the
 * component index GameEntity uses; a wrong number silently selects a different component.
 */
using Entitas;

namespace ALRALOR.Shared.ECS
{
    public static class GameMatcher
    {
        /// <summary>
        /// Each field is null until its property is first read, then holds that matcher for the
        /// rest of the process.
        /// </summary>
        private static IMatcher<GameEntity> _transform2D;
        private static IMatcher<GameEntity> _velocity;
        private static IMatcher<GameEntity> _momentum;
        private static IMatcher<GameEntity> _mass;
        private static IMatcher<GameEntity> _controlState;
        private static IMatcher<GameEntity> _flightAssist;
        private static IMatcher<GameEntity> _shipConfig;
        private static IMatcher<GameEntity> _health;
        private static IMatcher<GameEntity> _playerOwned;
        private static IMatcher<GameEntity> _asteroid;
        private static IMatcher<GameEntity> _spawnProtection;
        private static IMatcher<GameEntity> _collisionStun;
        private static IMatcher<GameEntity> _inactiveShip;
        private static IMatcher<GameEntity> _stationaryEntity;
        private static IMatcher<GameEntity> _sectorConfig;
        private static IMatcher<GameEntity> _stationConfig;
        private static IMatcher<GameEntity> _naturalZone;
        private static IMatcher<GameEntity> _abandonedPlatform;
        private static IMatcher<GameEntity> _jumpPoint;
        private static IMatcher<GameEntity> _wallet;
        private static IMatcher<GameEntity> _cargoHold;
        private static IMatcher<GameEntity> _activeContract;
        private static IMatcher<GameEntity> _locationContext;
        private static IMatcher<GameEntity> _availableContracts;
        private static IMatcher<GameEntity> _pilotIdentity;
        private static IMatcher<GameEntity> _isInFtue;
        private static IMatcher<GameEntity> _isPlayerSessionDirty;
        private static IMatcher<GameEntity> _stationProximity;
        private static IMatcher<GameEntity> _decoration;
        private static IMatcher<GameEntity> _dockingLock;
        private static IMatcher<GameEntity> _powerThermalRuntime;
        private static IMatcher<GameEntity> _exemptFromToroidalWrap;
        /// <summary>
        /// Backs both Projectile and Expired, holding an AllOf matcher built from an empty index
        /// array.
        /// </summary>
        private static IMatcher<GameEntity> _none;

        /// <summary>
        /// The ?? assignment builds the matcher only when the field is still null, so every later
        /// read returns the same object; AllOf(0) matches entities that have component index 0.
        /// </summary>
        public static IMatcher<GameEntity> Transform2D =>
            _transform2D ?? (_transform2D = Matcher<GameEntity>.AllOf(0));

        public static IMatcher<GameEntity> Velocity =>
            _velocity ?? (_velocity = Matcher<GameEntity>.AllOf(1));

        public static IMatcher<GameEntity> Momentum =>
            _momentum ?? (_momentum = Matcher<GameEntity>.AllOf(2));

        public static IMatcher<GameEntity> Mass =>
            _mass ?? (_mass = Matcher<GameEntity>.AllOf(3));

        public static IMatcher<GameEntity> ControlState =>
            _controlState ?? (_controlState = Matcher<GameEntity>.AllOf(4));

        public static IMatcher<GameEntity> FlightAssist =>
            _flightAssist ?? (_flightAssist = Matcher<GameEntity>.AllOf(5));

        public static IMatcher<GameEntity> ShipConfig =>
            _shipConfig ?? (_shipConfig = Matcher<GameEntity>.AllOf(6));

        public static IMatcher<GameEntity> Health =>
            _health ?? (_health = Matcher<GameEntity>.AllOf(7));

        public static IMatcher<GameEntity> PlayerOwned =>
            _playerOwned ?? (_playerOwned = Matcher<GameEntity>.AllOf(8));

        public static IMatcher<GameEntity> Asteroid =>
            _asteroid ?? (_asteroid = Matcher<GameEntity>.AllOf(9));

        public static IMatcher<GameEntity> SpawnProtection =>
            _spawnProtection ?? (_spawnProtection = Matcher<GameEntity>.AllOf(10));

        public static IMatcher<GameEntity> CollisionStun =>
            _collisionStun ?? (_collisionStun = Matcher<GameEntity>.AllOf(11));

        public static IMatcher<GameEntity> InactiveShip =>
            _inactiveShip ?? (_inactiveShip = Matcher<GameEntity>.AllOf(12));

        /// <summary>
        /// Index 13 is also one of the two indices in ExemptFromToroidalWrap, and Destroyed returns
        /// this same instance.
        /// </summary>
        public static IMatcher<GameEntity> StationaryEntity =>
            _stationaryEntity ?? (_stationaryEntity = Matcher<GameEntity>.AllOf(13));

        public static IMatcher<GameEntity> SectorConfig =>
            _sectorConfig ?? (_sectorConfig = Matcher<GameEntity>.AllOf(14));

        public static IMatcher<GameEntity> StationConfig =>
            _stationConfig ?? (_stationConfig = Matcher<GameEntity>.AllOf(15));

        public static IMatcher<GameEntity> NaturalZone =>
            _naturalZone ?? (_naturalZone = Matcher<GameEntity>.AllOf(16));

        public static IMatcher<GameEntity> AbandonedPlatform =>
            _abandonedPlatform ?? (_abandonedPlatform = Matcher<GameEntity>.AllOf(17));

        public static IMatcher<GameEntity> JumpPoint =>
            _jumpPoint ?? (_jumpPoint = Matcher<GameEntity>.AllOf(18));

        /// <summary>
        /// Decoration's place in the source order does not set its index; the literal 28 does, even
        /// though it sits between JumpPoint (18) and Wallet (19).
        /// </summary>
        public static IMatcher<GameEntity> Decoration =>
            _decoration ?? (_decoration = Matcher<GameEntity>.AllOf(28));

        public static IMatcher<GameEntity> Wallet =>
            _wallet ?? (_wallet = Matcher<GameEntity>.AllOf(19));

        public static IMatcher<GameEntity> CargoHold =>
            _cargoHold ?? (_cargoHold = Matcher<GameEntity>.AllOf(20));

        public static IMatcher<GameEntity> ActiveContract =>
            _activeContract ?? (_activeContract = Matcher<GameEntity>.AllOf(21));

        public static IMatcher<GameEntity> LocationContext =>
            _locationContext ?? (_locationContext = Matcher<GameEntity>.AllOf(22));

        public static IMatcher<GameEntity> AvailableContracts =>
            _availableContracts ?? (_availableContracts = Matcher<GameEntity>.AllOf(23));

        public static IMatcher<GameEntity> PilotIdentity =>
            _pilotIdentity ?? (_pilotIdentity = Matcher<GameEntity>.AllOf(24));

        public static IMatcher<GameEntity> IsInFtue =>
            _isInFtue ?? (_isInFtue = Matcher<GameEntity>.AllOf(25));

        public static IMatcher<GameEntity> IsPlayerSessionDirty =>
            _isPlayerSessionDirty ?? (_isPlayerSessionDirty = Matcher<GameEntity>.AllOf(26));

        public static IMatcher<GameEntity> StationProximity =>
            _stationProximity ?? (_stationProximity = Matcher<GameEntity>.AllOf(27));

        /// <summary>
        /// Index 29 is shared by Docked, DockingLockFlag and Dead, which all return this instance,
        /// and is the second index in ExemptFromToroidalWrap.
        /// </summary>
        public static IMatcher<GameEntity> DockingLock =>
            _dockingLock ?? (_dockingLock = Matcher<GameEntity>.AllOf(29));

        /// <summary>
        /// Uses index 36; the indices 30 to 35 have no matcher in this class.
        /// </summary>
        public static IMatcher<GameEntity> PowerThermalRuntime =>
            _powerThermalRuntime ?? (_powerThermalRuntime = Matcher<GameEntity>.AllOf(36));

        /// <summary>
        /// Names the systems use for the matchers above: a ship is an entity with a ShipConfig, player
        /// presence is PlayerOwned, a docked or docking-locked ship holds the DockingLock, and Destroyed
        /// stands for the stationary tag (a stationary entity is never respawned).
        /// </summary>
        public static IMatcher<GameEntity> Ship => ShipConfig;
        public static IMatcher<GameEntity> PlayerPresence => PlayerOwned;
        public static IMatcher<GameEntity> Docked => DockingLock;
        public static IMatcher<GameEntity> DockingLockFlag => DockingLock;
        public static IMatcher<GameEntity> Destroyed => StationaryEntity;

        /// <summary>Stationary and docking-locked entities stay where they are.</summary>
        public static IMatcher<GameEntity> ExemptFromToroidalWrap =>
            _exemptFromToroidalWrap ?? (_exemptFromToroidalWrap = Matcher<GameEntity>.AnyOf(13, 29));

        /// <summary>
        /// Projectiles and expiry have no component in this game, so these name no index and
        /// exclude nothing in NoneOf. A docking-locked ship is out of play: Dead is the DockingLock,
        /// so StationProximitySystem passes it by (DockingSystemTests.Proximity_LockedPlayer_EmitsNoEvents).
        /// </summary>
        public static IMatcher<GameEntity> Projectile => _none ?? (_none = Matcher<GameEntity>.AllOf(new int[0]));
        /// <summary>
        /// Returns the very instance Projectile caches, so reading either first fills _none for
        /// both.
        /// </summary>
        public static IMatcher<GameEntity> Expired => Projectile;
        public static IMatcher<GameEntity> Dead => DockingLock;

        /// <summary>
        /// These overloads are not cached, so each call builds a new matcher; store the result if a
        /// system needs it every tick.
        /// </summary>
        public static IMatcher<GameEntity> AllOf(params int[] indices) => Matcher<GameEntity>.AllOf(indices);
        public static IMatcher<GameEntity> AnyOf(params int[] indices) => Matcher<GameEntity>.AnyOf(indices);
        /// <summary>
        /// The matcher overloads combine the component indices of the matchers passed in, so
        /// GameMatcher.AllOf(Asteroid, Velocity) selects entities having both index 9 and index 1.
        /// </summary>
        public static IMatcher<GameEntity> AllOf(params IMatcher<GameEntity>[] matchers) => Matcher<GameEntity>.AllOf(matchers);
        public static IMatcher<GameEntity> AnyOf(params IMatcher<GameEntity>[] matchers) => Matcher<GameEntity>.AnyOf(matchers);
    }
}
