/*
 * Gives Entitas entities typed access to the game's components, each bound to a fixed integer slot
 * in the entity's component array. Every Add method gets an instance from CreateComponent for that
 * slot, fills its fields from the arguments and registers it with AddComponent. Every Replace
 * method fetches the instance already attached, overwrites its fields in place and passes that
 * same object to ReplaceComponent, so the change is announced to listeners. The has-properties and
 * getters read the same slots, so each group's index must agree across all of its accessors. A few
 * helpers do more than this: they create a missing component before writing to it, skip an Add
 * when a tag is already present, or clear a target selection when the item it names goes away.
 */
using Entitas;
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.ECS
{
    /// <summary>
    /// Every accessor here is a hand-written wrapper over the base Entity's index-based API. Slot
    /// numbers such as 0 for the transform or 31 for turn direction are written literally in each
    /// accessor, not taken from a shared constant.
    /// </summary>
    public sealed class GameEntity : Entity
    {
        // ========== Transform2D ==========
        public bool hasTransform2D { get { return HasComponent(0); } }

        public Transform2DComponent transform2D
        {
            // Casts whatever sits in slot 0. Entitas GetComponent throws when the slot is empty,
            // so check hasTransform2D first on entities that may not have a transform.
            get { return (Transform2DComponent)GetComponent(0); }
        }

        /// <summary>
        /// Entitas AddComponent throws if slot 0 is already occupied. Call this once per entity and
        /// use ReplaceTransform2D after that. CreateComponent can hand back a pooled instance that
        /// still holds old values, which is why every field is assigned explicitly.
        /// </summary>
        public void AddTransform2D(Vector2 position, float rotation)
        {
            var comp = CreateComponent<Transform2DComponent>(0);
            comp.Position = position;
            comp.Rotation = rotation;
            AddComponent(0, comp);
        }

        public void ReplaceTransform2D(Vector2 position, float rotation)
        {
            // Mutates the attached instance instead of building a new one, then gives the same
            // object to ReplaceComponent. Entitas still raises its replaced event, so groups or
            // reactive systems watching transforms see the update. The component must already be
            // present: on an empty slot, GetComponent fails before ReplaceComponent could add one.
            var comp = (Transform2DComponent)GetComponent(0);
            comp.Position = position;
            comp.Rotation = rotation;
            ReplaceComponent(0, comp);
        }

        // ========== Velocity ==========
        public bool hasVelocity { get { return HasComponent(1); } }

        public VelocityComponent velocity
        {
            get { return (VelocityComponent)GetComponent(1); }
        }

        public void AddVelocity(Vector2 linear, float angular)
        {
            // Same Add pattern in slot 1. Linear is a 2D vector and angular is a single scalar,
            // matching the one rotation value the transform carries.
            var comp = CreateComponent<VelocityComponent>(1);
            comp.Linear = linear;
            comp.Angular = angular;
            AddComponent(1, comp);
        }

        public void ReplaceVelocity(Vector2 linear, float angular)
        {
            // Overwrites the linear and angular parts together. To change only one, pass the
            // other's current value read from velocity.
            var comp = (VelocityComponent)GetComponent(1);
            comp.Linear = linear;
            comp.Angular = angular;
            ReplaceComponent(1, comp);
        }

        // ========== Momentum ==========
        public bool hasMomentum { get { return HasComponent(2); } }

        public MomentumComponent momentum
        {
            get { return (MomentumComponent)GetComponent(2); }
        }

        public void AddMomentum(Vector2 linear, float angular)
        {
            // Momentum in slot 2 has the same linear/angular shape as velocity but is a separate
            // component. Setting one never updates the other in this class.
            var comp = CreateComponent<MomentumComponent>(2);
            comp.Linear = linear;
            comp.Angular = angular;
            AddComponent(2, comp);
        }

        public void ReplaceMomentum(Vector2 linear, float angular)
        {
            var comp = (MomentumComponent)GetComponent(2);
            comp.Linear = linear;
            comp.Angular = angular;
            ReplaceComponent(2, comp);
        }

        // ========== Mass ==========
        public bool hasMass { get { return HasComponent(3); } }

        public MassComponent mass
        {
            get { return (MassComponent)GetComponent(3); }
        }

        public void AddMass(float mass_kg, float inertia_kgm2)
        {
            // Mass in kilograms and rotational inertia in kg·m² are stored exactly as given, with
            // no range checks. A zero argument arrives in the component as zero.
            var comp = CreateComponent<MassComponent>(3);
            comp.Mass_kg = mass_kg;
            comp.Inertia_kgm2 = inertia_kgm2;
            AddComponent(3, comp);
        }

        // ========== ControlState ==========
        public bool hasControlState { get { return HasComponent(4); } }

        public ControlStateComponent controlState
        {
            get { return (ControlStateComponent)GetComponent(4); }
        }

        public void AddControlState(float thrust, float strafe_x, float strafe_y, float yaw_input)
        {
            // The four pilot axes go into slot 4 as raw floats with no clamping. Whatever range
            // the input layer produces is what later readers of controlState receive.
            var comp = CreateComponent<ControlStateComponent>(4);
            comp.Thrust = thrust;
            comp.Strafe_X = strafe_x;
            comp.Strafe_Y = strafe_y;
            comp.Yaw_Input = yaw_input;
            AddComponent(4, comp);
        }

        public void ReplaceControlState(float thrust, float strafe_x, float strafe_y, float yaw_input)
        {
            // All four axes are rewritten on each call. A caller that only changes thrust must
            // pass the other three current values back.
            var comp = (ControlStateComponent)GetComponent(4);
            comp.Thrust = thrust;
            comp.Strafe_X = strafe_x;
            comp.Strafe_Y = strafe_y;
            comp.Yaw_Input = yaw_input;
            ReplaceComponent(4, comp);
        }

        // ========== FlightAssist ==========
        public bool hasFlightAssist { get { return HasComponent(5); } }

        public FlightAssistComponent flightAssist
        {
            get { return (FlightAssistComponent)GetComponent(5); }
        }

        public void AddFlightAssist(bool enabled)
        {
            // Only Enabled is assigned. The last-pilot fields of a freshly created instance are
            // not reset here, so they stay as CreateComponent delivered them until
            // SetLastPilotInput or SetLastPilotHeading writes them.
            var comp = CreateComponent<FlightAssistComponent>(5);
            comp.Enabled = enabled;
            AddComponent(5, comp);
        }

        public void ReplaceFlightAssist(bool enabled)
        {
            // Changes only the Enabled flag. The recorded last-pilot input in the same component
            // is left untouched.
            var comp = (FlightAssistComponent)GetComponent(5);
            comp.Enabled = enabled;
            ReplaceComponent(5, comp);
        }

        // ADR-044 §4 P-1: сохранить ввод пилота. Если компонента нет —
        // создать.
        public void SetLastPilotInput(float thrust, float strafe_x, float strafe_y, float yaw_input)
        {
            // Creates the component with assist switched off, so pilot input can be recorded even
            // on entities that never had flight assist. If the component already exists, its
            // Enabled value is never changed here.
            if (!this.hasFlightAssist)
            {
                this.AddFlightAssist(false);
            }

            var comp = (FlightAssistComponent)this.GetComponent(5);
            comp.LastPilotThrust = thrust;
            comp.LastPilotStrafe_X = strafe_x;
            comp.LastPilotStrafe_Y = strafe_y;
            // TorqueFraction marks LastPilotYaw_Input as a rotation command rather than a heading.
            // Readers must check LastPilotYawKind before interpreting that value.
            comp.LastPilotYawKind = YawCommandKind.TorqueFraction;
            comp.LastPilotYaw_Input = yaw_input;
            // Passing the same instance to ReplaceComponent still fires the replaced notification,
            // so listeners learn that the stored input changed.
            this.ReplaceComponent(5, comp);
        }

        // ADR-044 §4 P-1 + ADR-046 P-3.1: heading-форма ввода без
        // FA-decision.
        public void SetLastPilotHeading(float thrust, float strafe_x, float strafe_y, float headingTargetRad)
        {
            // Uses the same creation guard as SetLastPilotInput, so the two setters can be called
            // in either order and on any entity.
            if (!this.hasFlightAssist)
            {
                this.AddFlightAssist(false);
            }

            var comp = (FlightAssistComponent)this.GetComponent(5);
            comp.LastPilotThrust = thrust;
            comp.LastPilotStrafe_X = strafe_x;
            comp.LastPilotStrafe_Y = strafe_y;
            // HeadingTarget makes the shared LastPilotYaw_Input field hold an absolute heading in
            // radians. Whichever setter ran last decides both the kind and the value, so only the
            // most recent input form is kept.
            comp.LastPilotYawKind = YawCommandKind.HeadingTarget;
            comp.LastPilotYaw_Input = headingTargetRad;
            this.ReplaceComponent(5, comp);
        }

        // ========== TurnDir (ADR-048 F5-P4) ==========
        public bool hasTurnDir { get { return HasComponent(31); } }

        public TurnDirComponent turnDir
        {
            get { return (TurnDirComponent)GetComponent(31); }
        }

        public void AddTurnDir(int value)
        {
            // Stores the integer direction without range checks. AddComponent throws if the
            // component is already present, which ReplaceTurnDir avoids.
            var comp = CreateComponent<TurnDirComponent>(31);
            comp.Value = value;
            AddComponent(31, comp);
        }

        // Idempotent: создаёт компонент если нет.
        public void ReplaceTurnDir(int value)
        {
            // When the component is absent, AddTurnDir is used and the method returns at once.
            // Falling through would call GetComponent on an empty slot.
            if (!hasTurnDir)
            {
                AddTurnDir(value);
                return;
            }
            var comp = (TurnDirComponent)GetComponent(31);
            comp.Value = value;
            ReplaceComponent(31, comp);
        }

        // ========== ShipConfig ==========
        public bool hasShipConfig { get { return HasComponent(6); } }

        public ShipConfigComponent shipConfig
        {
            get { return (ShipConfigComponent)GetComponent(6); }
        }

        public void AddShipConfig(ShipConfig config)
        {
            // Stores the passed ShipConfig in slot 6. Any later change has to come either through
            // the held object or through the base Entity API.
            var comp = CreateComponent<ShipConfigComponent>(6);
            comp.Config = config;
            AddComponent(6, comp);
        }

        // ========== Health ==========
        public bool hasHealth { get { return HasComponent(7); } }

        public HealthComponent health
        {
            get { return (HealthComponent)GetComponent(7); }
        }

        public void AddHealth(float current_hp, float max_hp)
        {
            // Current and maximum HP are independent arguments. Nothing keeps current at or below
            // max, so a call with 120 and 100 stores exactly those numbers.
            var comp = CreateComponent<HealthComponent>(7);
            comp.Current_HP = current_hp;
            comp.Max_HP = max_hp;
            AddComponent(7, comp);
        }

        public void ReplaceHealth(float current_hp, float max_hp)
        {
            // Both values are rewritten on every call. A damage step must pass Max_HP back
            // unchanged, for example ReplaceHealth(health.Current_HP - 25, health.Max_HP) takes
            // 100/100 to 75/100.
            var comp = (HealthComponent)GetComponent(7);
            comp.Current_HP = current_hp;
            comp.Max_HP = max_hp;
            ReplaceComponent(7, comp);
        }

        // ========== PlayerOwned ==========
        public bool hasPlayerOwned { get { return HasComponent(8); } }

        public PlayerOwnedComponent playerOwned
        {
            get { return (PlayerOwnedComponent)GetComponent(8); }
        }

        public void AddPlayerOwned(int playerId)
        {
            var comp = CreateComponent<PlayerOwnedComponent>(8);
            comp.PlayerId = playerId;
            AddComponent(8, comp);
        }

        // ========== Asteroid ==========
        public bool hasAsteroid { get { return HasComponent(9); } }

        public AsteroidComponent asteroid
        {
            get { return (AsteroidComponent)GetComponent(9); }
        }

        public void AddAsteroid(float radius_m, int asteroidType, AsteroidSurface? surface = null)
        {
            // The surface argument defaults to null, so asteroids created without it carry no
            // surface data. Radius and type are stored as given.
            var comp = CreateComponent<AsteroidComponent>(9);
            comp.Radius_m = radius_m;
            comp.AsteroidType = asteroidType;
            comp.Surface = surface;
            AddComponent(9, comp);
        }

        // ========== SpawnProtection ==========
        public bool hasSpawnProtection { get { return HasComponent(10); } }

        public SpawnProtectionComponent spawnProtection
        {
            get { return (SpawnProtectionComponent)GetComponent(10); }
        }

        public void AddSpawnProtection(float timeLeft_s)
        {
            // Add, Replace and Remove together let a protection timer be started, updated and
            // ended. Adding while protection is already running throws in AddComponent, so a
            // running timer needs ReplaceSpawnProtection.
            var comp = CreateComponent<SpawnProtectionComponent>(10);
            comp.TimeLeft_s = timeLeft_s;
            AddComponent(10, comp);
        }

        public void ReplaceSpawnProtection(float timeLeft_s)
        {
            var comp = (SpawnProtectionComponent)GetComponent(10);
            comp.TimeLeft_s = timeLeft_s;
            ReplaceComponent(10, comp);
        }

        public void RemoveSpawnProtection()
        {
            // Frees slot 10. After this, hasSpawnProtection is false and the spawnProtection
            // getter fails.
            RemoveComponent(10);
        }

        // ========== CollisionStun ==========
        public bool hasCollisionStun { get { return HasComponent(11); } }

        public CollisionStunComponent collisionStun
        {
            get { return (CollisionStunComponent)GetComponent(11); }
        }

        public void AddCollisionStun(float timeLeft_s, float collisionEnergy_J)
        {
            // Stun time and collision energy in joules are stored together.
            var comp = CreateComponent<CollisionStunComponent>(11);
            comp.TimeLeft_s = timeLeft_s;
            comp.CollisionEnergy_J = collisionEnergy_J;
            AddComponent(11, comp);
        }

        public void ReplaceCollisionStun(float timeLeft_s, float collisionEnergy_J)
        {
            // Overwrites both fields, so a new hit replaces the earlier energy value rather than
            // adding to it.
            var comp = (CollisionStunComponent)GetComponent(11);
            comp.TimeLeft_s = timeLeft_s;
            comp.CollisionEnergy_J = collisionEnergy_J;
            ReplaceComponent(11, comp);
        }

        public void RemoveCollisionStun()
        {
            RemoveComponent(11);
        }

        // ========== InactiveShip (ADR-014) ==========
        public bool hasInactiveShip { get { return HasComponent(12); } }

        public InactiveShipComponent inactiveShip
        {
            get { return (InactiveShipComponent)GetComponent(12); }
        }

        public void AddInactiveShip()
        {
            // Tag component: only its presence in slot 12 matters. Nothing is written into the
            // created instance.
            var comp = CreateComponent<InactiveShipComponent>(12);
            AddComponent(12, comp);
        }

        // ========== Stationary (ADR-030) ==========
        public bool hasStationary { get { return HasComponent(13); } }

        public void AddStationary()
        {
            // Another tag, in slot 13. It is read only through hasStationary, since no typed
            // getter exists for it.
            var comp = CreateComponent<StationaryEntityComponent>(13);
            AddComponent(13, comp);
        }

        public void RemoveStationary()
        {
            RemoveComponent(13);
        }

        // ========== SectorConfig (ADR-030) ==========
        public bool hasSectorConfig { get { return HasComponent(14); } }

        public SectorConfigComponent sectorConfig
        {
            get { return (SectorConfigComponent)GetComponent(14); }
        }

        public void AddSectorConfig(
            int sectorId,
            string name,
            float radius_m,
            BoundaryMode boundaryMode,
            float boundaryActivationDistance_m,
            float boundaryMaxReturnAccel_mps2,
            float boundaryCurveExponent)
        {
            // Copies seven sector settings into slot 14 in one call. The boundary values are
            // stored as given, without checks between them or against the radius.
            var comp = CreateComponent<SectorConfigComponent>(14);
            comp.SectorId = sectorId;
            comp.Name = name;
            comp.Radius_m = radius_m;
            comp.BoundaryMode = boundaryMode;
            comp.BoundaryActivationDistance_m = boundaryActivationDistance_m;
            comp.BoundaryMaxReturnAccel_mps2 = boundaryMaxReturnAccel_mps2;
            comp.BoundaryCurveExponent = boundaryCurveExponent;
            AddComponent(14, comp);
        }

        public void RemoveSectorConfig()
        {
            RemoveComponent(14);
        }

        // ========== StationConfig (ADR-030) ==========
        public bool hasStationConfig { get { return HasComponent(15); } }

        public StationConfigComponent stationConfig
        {
            get { return (StationConfigComponent)GetComponent(15); }
        }

        public void AddStationConfig(
            int id,
            Dictionary<string, string> nameByLocale,
            Vector2 position,
            float rotation_deg,
            StationSpecialization specialization,
            List<string> producedCargoIds,
            float dockRadius_m,
            string visualProfile,
            float welcomeZoneRadius_m,
            float communicationZoneRadius_m,
            float dockSpeedThreshold_mps,
            float leaveHysteresisFactor,
            bool suppressWelcomeDuringFtue,
            float dockingDuration_s,
            float undockingDuration_s,
            float undockExitDistance_m,
            float undockExitSpeed_mps,
            // D.8.4-B1 + E.7: per-station restoration project.
            // По умолчанию — не pending (для контента без проекта).
            bool isRestorationPending = false,
            int restorationProjectId = 0,
            string restorationLogicalObjectId = "")
        {
            // The locale dictionary and the cargo list are stored by reference, so later edits the
            // caller makes to those collections show up in the component. Omitting the last three
            // arguments stores false, 0 and an empty string.
            var comp = CreateComponent<StationConfigComponent>(15);
            comp.Id = id;
            comp.NameByLocale = nameByLocale;
            comp.Position = position;
            comp.Rotation_deg = rotation_deg;
            comp.Specialization = specialization;
            comp.ProducedCargoIds = producedCargoIds;
            comp.DockRadius_m = dockRadius_m;
            comp.VisualProfile = visualProfile;
            comp.WelcomeZoneRadius_m = welcomeZoneRadius_m;
            comp.CommunicationZoneRadius_m = communicationZoneRadius_m;
            comp.DockSpeedThreshold_mps = dockSpeedThreshold_mps;
            comp.LeaveHysteresisFactor = leaveHysteresisFactor;
            comp.SuppressWelcomeDuringFtue = suppressWelcomeDuringFtue;
            comp.DockingDuration_s = dockingDuration_s;
            comp.UndockingDuration_s = undockingDuration_s;
            comp.UndockExitDistance_m = undockExitDistance_m;
            comp.UndockExitSpeed_mps = undockExitSpeed_mps;
            comp.IsRestorationPending = isRestorationPending;
            comp.RestorationProjectId = restorationProjectId;
            comp.RestorationLogicalObjectId = restorationLogicalObjectId;
            AddComponent(15, comp);
        }

        public void RemoveStationConfig()
        {
            RemoveComponent(15);
        }

        // ========== NaturalZone (ADR-030 FS.5) ==========
        public bool hasNaturalZone { get { return HasComponent(16); } }

        public NaturalZoneComponent naturalZone
        {
            get { return (NaturalZoneComponent)GetComponent(16); }
        }

        public void AddNaturalZone(
            int zoneId,
            NaturalZoneType zoneType,
            Vector2 center,
            float radius_m,
            float visibilityRange_m,
            int seed,
            float densityHint)
        {
            // Stores the zone's geometry together with its seed and density hint. Nothing in this
            // method generates content from the seed.
            var comp = CreateComponent<NaturalZoneComponent>(16);
            comp.ZoneId = zoneId;
            comp.ZoneType = zoneType;
            comp.Center = center;
            comp.Radius_m = radius_m;
            comp.VisibilityRange_m = visibilityRange_m;
            comp.Seed = seed;
            comp.DensityHint = densityHint;
            AddComponent(16, comp);
        }

        public void RemoveNaturalZone()
        {
            RemoveComponent(16);
        }

        // ========== AbandonedPlatform (ADR-030 FS.5 + ADR-031 decorator) ==========
        public bool hasAbandonedPlatform { get { return HasComponent(17); } }

        public AbandonedPlatformComponent abandonedPlatform
        {
            get { return (AbandonedPlatformComponent)GetComponent(17); }
        }

        public void AddAbandonedPlatform(Vector2 position, float rotation_deg, float size_m)
        {
            // Position, rotation in degrees and size are stored as given in slot 17.
            var comp = CreateComponent<AbandonedPlatformComponent>(17);
            comp.Position = position;
            comp.Rotation_deg = rotation_deg;
            comp.Size_m = size_m;
            AddComponent(17, comp);
        }

        public void RemoveAbandonedPlatform()
        {
            RemoveComponent(17);
        }

        // ========== Decoration (ADR-031 §7) ==========
        public bool hasDecoration { get { return HasComponent(28); } }

        public DecorationComponent decoration
        {
            get { return (DecorationComponent)GetComponent(28); }
        }

        public void AddDecoration(int id, Vector2 position, float rotation_deg, string visualProfile, float size_m)
        {
            // Decoration shares the station's fields for id, position, rotation, visual profile
            // and size, but lives in its own slot, 28.
            var comp = CreateComponent<DecorationComponent>(28);
            comp.Id = id;
            comp.Position = position;
            comp.Rotation_deg = rotation_deg;
            comp.VisualProfile = visualProfile;
            comp.Size_m = size_m;
            AddComponent(28, comp);
        }

        public void RemoveDecoration()
        {
            RemoveComponent(28);
        }

        // ========== JumpPoint (ADR-020 FS.7) ==========
        public bool hasJumpPoint { get { return HasComponent(18); } }

        public JumpPointComponent jumpPoint
        {
            get { return (JumpPointComponent)GetComponent(18); }
        }

        public void AddJumpPoint(
            int jumpPointId,
            int destinationSectorIdOrNull,
            int destinationJumpPointIdOrNull,
            Vector2 position,
            float rotation_deg,
            Config.GateCaliber caliber,
            Config.GateCondition condition,
            float beaconVisibilityRange_m,
            float activationRange_m,
            bool isActive,
            Dictionary<string, string> signTextByLocale)
        {
            // Destination ids are plain ints. The sign-text dictionary is kept by reference, like
            // the station name map.
            var comp = CreateComponent<JumpPointComponent>(18);
            comp.JumpPointId = jumpPointId;
            comp.DestinationSectorIdOrNull = destinationSectorIdOrNull;
            comp.DestinationJumpPointIdOrNull = destinationJumpPointIdOrNull;
            comp.Position = position;
            comp.Rotation_deg = rotation_deg;
            comp.Caliber = caliber;
            comp.Condition = condition;
            comp.BeaconVisibilityRange_m = beaconVisibilityRange_m;
            comp.ActivationRange_m = activationRange_m;
            comp.IsActive = isActive;
            comp.SignTextByLocale = signTextByLocale;
            AddComponent(18, comp);
        }

        public void RemoveJumpPoint()
        {
            RemoveComponent(18);
        }

        // ========== Wallet (ADR-006 volume_3 §4.2) ==========
        public bool hasWallet { get { return HasComponent(19); } }

        public WalletComponent wallet
        {
            get { return (WalletComponent)GetComponent(19); }
        }

        public void AddWallet(long creditsBalance, long creditsReservedDeposit, int contractsCompletedTotal)
        {
            // Credits are long values, so balances above int range fit. The reserved deposit and
            // the completed-contract count sit in the same component.
            var comp = CreateComponent<WalletComponent>(19);
            comp.CreditsBalance = creditsBalance;
            comp.CreditsReservedDeposit = creditsReservedDeposit;
            comp.ContractsCompletedTotal = contractsCompletedTotal;
            AddComponent(19, comp);
        }

        // ADR-043 §9 step 10: баланс мутируется через
        // `pilotEntity.ReplaceWallet(...)`.
        public void ReplaceWallet(long creditsBalance, long creditsReservedDeposit, int contractsCompletedTotal)
        {
            // All three fields are rewritten together. For example, to credit 500 to a balance of
            // 1,000 with 200 reserved and 3 completed contracts, pass 1,500, 200 and 3.
            var comp = (WalletComponent)GetComponent(19);
            comp.CreditsBalance = creditsBalance;
            comp.CreditsReservedDeposit = creditsReservedDeposit;
            comp.ContractsCompletedTotal = contractsCompletedTotal;
            ReplaceComponent(19, comp);
        }

        public void RemoveWallet()
        {
            RemoveComponent(19);
        }

        // ========== CargoHold (ADR-006 volume_3 §5.1) ==========
        public bool hasCargoHold { get { return HasComponent(20); } }

        public CargoHoldComponent cargoHold
        {
            get { return (CargoHoldComponent)GetComponent(20); }
        }

        public void AddCargoHold(CargoBay bay)
        {
            // Holds the given CargoBay reference. ReplaceCargoHold swaps in a different bay object
            // instead of copying its contents.
            var comp = CreateComponent<CargoHoldComponent>(20);
            comp.Bay = bay;
            AddComponent(20, comp);
        }

        public void ReplaceCargoHold(CargoBay bay)
        {
            var comp = (CargoHoldComponent)GetComponent(20);
            comp.Bay = bay;
            ReplaceComponent(20, comp);
        }

        public void RemoveCargoHold()
        {
            RemoveComponent(20);
        }

        // ========== ActiveContract (ADR-006 volume_3 §9.1) ==========
        public bool hasActiveContract { get { return HasComponent(21); } }

        public ActiveContractComponent activeContract
        {
            get { return (ActiveContractComponent)GetComponent(21); }
        }

        public void AddActiveContract(
            uint contractId,
            string type,
            StationAddress origin,
            StationAddress destination,
            string cargoTypeId,
            float scuTotal,
            long reward,
            long deposit,
            double deadlineGameTimeS,
            double acceptedAtGameTimeS,
            string level,
            bool isFtueStarter = false)
        {
            // Builds the contract's runtime state from the offer arguments. State is forced to
            // Accepted, the carrier ship is captured from the fleet, and two timer fields are
            // derived from the game-time arguments.
            var comp = CreateComponent<ActiveContractComponent>(21);
            // The carrier id is read from ownedFleet at this moment. An entity that receives its
            // fleet only after accepting keeps the empty id, and later active-ship switches are
            // not reflected here.
            comp.ContractId = contractId;
            // ADR-049 §3: снимок ship_instance_id активного корабля флота.
            // Пустая строка — флот не инициализирован.
            comp.CarrierShipInstanceId = this.hasOwnedFleet
                ? this.ownedFleet.State.ActiveShipInstanceId
                : string.Empty;
            comp.Type = type;
            comp.Origin = origin;
            comp.Destination = destination;
            comp.CargoTypeId = cargoTypeId;
            comp.ScuTotal = scuTotal;
            comp.Reward = reward;
            comp.Deposit = deposit;
            comp.DeadlineGameTimeS = deadlineGameTimeS;
            comp.AcceptedAtGameTimeS = acceptedAtGameTimeS;
            comp.Level = level;
            comp.IsFtueStarter = isFtueStarter;
            comp.State = ContractLifecycleState.Accepted;
            // Remaining time is the deadline minus the acceptance time, floored at zero. Accepted
            // at 1,000 s with a deadline of 1,300 s gives 300 s; a deadline of 900 s gives 0
            // instead of a negative value.
            comp.RemainingGameTimeS = System.Math.Max(0, deadlineGameTimeS - acceptedAtGameTimeS);
            // The acceptance time in seconds is scaled to milliseconds as the starting clock
            // reference, so 1,000 s becomes 1,000,000 ms.
            comp.LastClockTimeMs = acceptedAtGameTimeS * 1000.0;
            AddComponent(21, comp);
        }

        public void RemoveActiveContract()
        {
            RemoveComponent(21);
        }

        // ========== LocationContext (ADR-006 volume_3 §14.3) ==========
        public bool hasLocationContext { get { return HasComponent(22); } }

        public LocationContextComponent locationContext
        {
            get { return (LocationContextComponent)GetComponent(22); }
        }

        public void AddLocationContext(LocationState state, int stationId, double timestamp)
        {
            // The timestamp argument is stored in EnteredStateAtMs unchanged, so callers pass
            // milliseconds. stationId goes into StationIdOrZero.
            var comp = CreateComponent<LocationContextComponent>(22);
            comp.State = state;
            comp.StationIdOrZero = stationId;
            comp.EnteredStateAtMs = timestamp;
            // ADR-028 §2.1: AddLocationContext всегда ставит undockHeading = null.
            comp.UndockHeading = null;
            AddComponent(22, comp);
        }

        // ADR-006 S6+ server_location_stack: Replace обновляет
        // state + stationId + enteredStateAtMs + undockHeading одним вызовом
        // вместо Remove+Add.
        public void ReplaceLocationContext(
            LocationState state,
            int stationId,
            double enteredStateAtMs,
            NavigationTargetResolution undockHeading = null)
        {
            // Because undockHeading defaults to null, a call that omits it clears any heading
            // stored earlier. Pass the existing value to keep it.
            var comp = (LocationContextComponent)GetComponent(22);
            comp.State = state;
            comp.StationIdOrZero = stationId;
            comp.EnteredStateAtMs = enteredStateAtMs;
            // ADR-028 §2.1: undockHeading в контексте → новое значение.
            comp.UndockHeading = undockHeading;
            ReplaceComponent(22, comp);
        }

        public void RemoveLocationContext()
        {
            RemoveComponent(22);
        }

        // ========== AvailableContracts (ADR-006 volume_3 §9.3) ==========
        public bool hasAvailableContracts { get { return HasComponent(23); } }

        public AvailableContractsComponent availableContracts
        {
            get { return (AvailableContractsComponent)GetComponent(23); }
        }

        public void AddAvailableContracts(
            StationAddress station,
            List<ContractCard> cards,
            double generatedAtMs,
            double lastRefreshAtMs)
        {
            // The cards list is stored by reference. Generation and last-refresh times are kept as
            // separate millisecond values.
            var comp = CreateComponent<AvailableContractsComponent>(23);
            comp.Station = station;
            comp.Cards = cards;
            comp.GeneratedAtMs = generatedAtMs;
            comp.LastRefreshAtMs = lastRefreshAtMs;
            AddComponent(23, comp);
        }

        public void RemoveAvailableContracts()
        {
            RemoveComponent(23);
        }

        // ========== PilotIdentity (ADR-006 P-1) ==========
        public bool hasPilotIdentity { get { return HasComponent(24); } }

        public PilotIdentityComponent pilotIdentity
        {
            get { return (PilotIdentityComponent)GetComponent(24); }
        }

        public void AddPilotIdentity(string pilotName, Guid sessionGuid)
        {
            // Stores the pilot name and session Guid as given, with no check for an empty name or
            // Guid.Empty.
            var comp = CreateComponent<PilotIdentityComponent>(24);
            comp.PilotName = pilotName;
            comp.SessionGuid = sessionGuid;
            AddComponent(24, comp);
        }

        // ========== IsInFtue (ADR-017 §4.18) ==========
        public bool hasIsInFtue { get { return HasComponent(25); } }

        public void AddIsInFtue()
        {
            // Tag in slot 25: its presence alone carries the meaning, and no fields are set.
            var comp = CreateComponent<IsInFtueComponent>(25);
            AddComponent(25, comp);
        }

        public void RemoveIsInFtue()
        {
            RemoveComponent(25);
        }

        // ========== IsPlayerSessionDirty (S3-A dirty-tag) ==========
        public bool hasIsPlayerSessionDirty { get { return HasComponent(26); } }

        public void AddIsPlayerSessionDirty()
        {
            // Dirty tag in slot 26. Adding it a second time throws, so systems go through
            // MarkPlayerSessionDirty instead.
            var comp = CreateComponent<IsPlayerSessionDirtyComponent>(26);
            AddComponent(26, comp);
        }

        public void RemoveIsPlayerSessionDirty()
        {
            RemoveComponent(26);
        }

        // Helper для систем: помечает pilot для snapshot-emit на следующем тике.
        // Idempotent — AddIsPlayerSessionDirty failure-ит AddComponent если уже
        // есть, поэтому guard через hasIsPlayerSessionDirty.
        public void MarkPlayerSessionDirty()
        {
            // Any number of marks before the tag is removed collapse into a single tag.
            if (!this.hasIsPlayerSessionDirty)
            {
                this.AddIsPlayerSessionDirty();
            }
        }

        // ========== DockingLock (ADR-030) ==========
        public bool hasDockingLock { get { return HasComponent(29); } }

        public void AddDockingLock()
        {
            // Tag in slot 29 with no data. Adding it twice throws, so callers check hasDockingLock
            // first when the lock may already be held.
            var comp = CreateComponent<DockingLockComponent>(29);
            AddComponent(29, comp);
        }

        public void RemoveDockingLock()
        {
            RemoveComponent(29);
        }

        // ========== StationProximity (ADR-030) ==========
        public bool hasStationProximity { get { return HasComponent(27); } }

        public StationProximityComponent stationProximity
        {
            get { return (StationProximityComponent)GetComponent(27); }
        }

        public void AddStationProximity(Dictionary<int, StationProximityState> byStationId)
        {
            // Per-station proximity states are stored in a dictionary keyed by station id, held by
            // reference.
            var comp = CreateComponent<StationProximityComponent>(27);
            comp.ByStationId = byStationId;
            AddComponent(27, comp);
        }

        public void ReplaceStationProximity(Dictionary<int, StationProximityState> byStationId)
        {
            // Swaps in the whole dictionary reference. Editing the held dictionary in place
            // without calling this changes the data but raises no replaced notification.
            var comp = (StationProximityComponent)GetComponent(27);
            comp.ByStationId = byStationId;
            ReplaceComponent(27, comp);
        }

        public void RemoveStationProximity()
        {
            RemoveComponent(27);
        }

        // ========== GateReadiness (ADR-030) ==========
        public bool hasGateReadiness { get { return HasComponent(30); } }

        public GateReadinessComponent gateReadiness
        {
            get { return (GateReadinessComponent)GetComponent(30); }
        }

        public void AddGateReadiness(Dictionary<int, GateReadinessEntry> byJumpPointId)
        {
            // Readiness entries are keyed by jump point id, and the dictionary is held by
            // reference.
            var comp = CreateComponent<GateReadinessComponent>(30);
            comp.ByJumpPointId = byJumpPointId;
            AddComponent(30, comp);
        }

        public void RemoveGateReadiness()
        {
            RemoveComponent(30);
        }

        // ========== CurrentTarget (ADR-032) ==========
        public bool hasCurrentTarget { get { return HasComponent(32); } }

        public CurrentTargetComponent currentTarget
        {
            get { return (CurrentTargetComponent)GetComponent(32); }
        }

        public void AddCurrentTarget(TargetKind kind, int projectId, uint contractId)
        {
            // Kind and both ids are stored. AddComponent throws if a target already exists, which
            // ReplaceCurrentTarget avoids.
            var comp = CreateComponent<CurrentTargetComponent>(32);
            comp.Kind = kind;
            comp.ProjectId = projectId;
            comp.ContractId = contractId;
            AddComponent(32, comp);
        }

        public void ReplaceCurrentTarget(TargetKind kind, int projectId = 0, uint contractId = 0u)
        {
            // Adds the component when it is missing and returns, so this method is usable on any
            // entity.
            if (!this.hasCurrentTarget)
            {
                this.AddCurrentTarget(kind, projectId, contractId);
                return;
            }
            // The ids default to 0 and 0u, so ReplaceCurrentTarget(kind) on its own also resets
            // both ids.
            var comp = (CurrentTargetComponent)GetComponent(32);
            comp.Kind = kind;
            comp.ProjectId = projectId;
            comp.ContractId = contractId;
            ReplaceComponent(32, comp);
        }

        // ADR-032: авто-инвалидация — target сбрасывается в None, если он
        // указывает на этот Project/Contract.
        public bool InvalidateCurrentTarget(TargetKind kind, int projectId, uint contractId)
        {
            // Only Project and Contract targets can be matched. None or any other kind returns
            // false at once, without touching the component.
            if (kind != TargetKind.Project && kind != TargetKind.Contract) return false;
            if (!this.hasCurrentTarget) return false;
            var ct = this.currentTarget;
            if (ct.Kind != kind) return false;
            // Project targets compare ProjectId and Contract targets compare ContractId; the other
            // id is ignored. Example: with the current target Project 7, a call with Project and 7
            // resets it and returns true, while a call with Project and 8, or with Contract,
            // returns false.
            var idMatches = kind == TargetKind.Project
                ? ct.ProjectId == projectId
                : ct.ContractId == contractId;
            if (!idMatches) return false;
            // Resetting goes through ReplaceCurrentTarget so watchers see the change. Both ids
            // become 0.
            this.ReplaceCurrentTarget(TargetKind.None, 0, 0u);
            return true;
        }

        // ========== RestorationProjects (ADR-032) ==========
        public bool hasRestorationProjects { get { return HasComponent(33); } }

        public RestorationProjectsComponent restorationProjects
        {
            get { return (RestorationProjectsComponent)GetComponent(33); }
        }

        public void AddRestorationProjects(List<RestorationProjectEntry> projects, int currentProjectId = 0)
        {
            // The projects list is stored by reference. currentProjectId defaults to 0 when
            // omitted.
            var comp = CreateComponent<RestorationProjectsComponent>(33);
            comp.Projects = projects;
            comp.CurrentProjectId = currentProjectId;
            AddComponent(33, comp);
        }

        // ========== FtueAuroraDocked (ADR-017 §4.16, ADR-032 gate) ==========
        public bool hasFtueAuroraDocked { get { return HasComponent(34); } }

        public void AddFtueAuroraDocked()
        {
            // Tag in slot 34, added once. A second Add throws in AddComponent.
            var comp = CreateComponent<FtueAuroraDockedComponent>(34);
            AddComponent(34, comp);
        }

        // ========== OwnedFleet (ADR-049: F4 — Ship/Fleet data layer) ==========
        public bool hasOwnedFleet { get { return HasComponent(35); } }

        public OwnedFleetComponent ownedFleet
        {
            get { return (OwnedFleetComponent)GetComponent(35); }
        }

        public void AddOwnedFleet(OwnedFleetData state)
        {
            // The OwnedFleetData is kept as given. AddActiveContract reads ActiveShipInstanceId
            // from it, so attach the fleet before accepting contracts.
            var comp = CreateComponent<OwnedFleetComponent>(35);
            comp.State = state;
            AddComponent(35, comp);
        }

        // ========== PowerThermalRuntime (ADR-056: F2 Redesign) ==========
        public bool hasPowerThermalRuntime { get { return HasComponent(36); } }

        public PowerThermalRuntimeComponent powerThermalRuntime
        {
            get { return (PowerThermalRuntimeComponent)GetComponent(36); }
        }

        public void AddPowerThermalRuntime(F2ShipRuntimeStore store, F2RuntimeKey key)
        {
            // Stores a runtime store together with the key for this entity's entry in it.
            // RemovePowerThermalRuntime only detaches the component and does not touch the store
            // itself.
            var comp = CreateComponent<PowerThermalRuntimeComponent>(36);
            comp.Store = store;
            comp.Key = key;
            AddComponent(36, comp);
        }

        public void RemovePowerThermalRuntime()
        {
            RemoveComponent(36);
        }
    }
}
