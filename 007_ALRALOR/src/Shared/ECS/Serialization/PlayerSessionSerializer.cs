/*
 * Builds one PlayerSessionSnapshotProto for a player entity by reading each optional component in
 * turn and converting it through the private ToProto overloads. A missing component leaves its
 * field unset or its list empty. The route function passed as activeContract is shared by the
 * active contract and every contract card, so both get the same gate and remaining-distance hint
 * for a given destination. Fleet entries combine the persisted fleet record with live entity state
 * for the active ship. A fleet entry also gets an F2 summary stamped with faultGeneration when a
 * store and a session generation are both available and the store holds that ship's key. The world
 * directory and the insurance preview arrive prebuilt and are attached unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.ECS.Serialization
{
    /// <summary>
    /// Снимок сессии игрока (PlayerSessionSnapshotProto, 18 полей) из компонентов сущности:
    /// кошелёк, трюм, активный контракт, локация, карточки, готовность ворот, реставрация, текущая
    /// цель, флот и косметика. Отсутствующий компонент — отсутствующая ветвь (или пустой список).
    /// </summary>
    public static class PlayerSessionSerializer
    {
        /// <summary>2: UndockHeadingResult и ShipCosmetics.</summary>
        public const uint SchemaVersionCurrent = 2;

        /// <param name="player">Сущность игрока.</param>
        /// <param name="inventory">Справочник мира (секторы и станции), как есть.</param>
        /// <param name="ship">Авторитетное состояние износа активного корабля; null — пустая косметика.</param>
        /// <param name="activeContract">Подсказка маршрута к станции назначения контракта и карточек.</param>
        /// <param name="availableContracts">Опции F2: хранилище для сводок F2 кораблей флота.</param>
        /// <param name="faultGeneration">Время сервера (unix ms) для сводок F2.</param>
        /// <param name="insurance">Предпросмотр страховки, как есть.</param>
        public static PlayerSessionSnapshotProto CreatePlayerSessionSnapshot(
            GameEntity player,
            WorldDirectoryProto inventory = null,
            LivingPaintShipState ship = null,
            Func<StationAddress, ContractRouteHint?> activeContract = null,
            F2GameAdapterOptions availableContracts = null,
            long faultGeneration = 0L,
            InsurancePreviewProto insurance = null)
        {
            // A null player is the only argument that throws; every other parameter may be null or
            // zero and only leaves its part of the snapshot empty.
            if (player == null) throw new ArgumentNullException(nameof(player));
            var route = activeContract;
            // The schema version is stamped before any branch, so a player with no components
            // still yields a versioned snapshot whose only other content is an empty cosmetics
            // message.
            var snapshot = new PlayerSessionSnapshotProto { SchemaVersion = SchemaVersionCurrent };

            // Without a wallet component the Wallet field stays unset rather than being sent as
            // zeroed counters.
            if (player.hasWallet)
            {
                var wallet = player.wallet;
                snapshot.Wallet = new WalletProto
                {
                    CreditsBalance = wallet.CreditsBalance,
                    CreditsReservedDeposit = wallet.CreditsReservedDeposit,
                    ContractsCompletedTotal = wallet.ContractsCompletedTotal,
                };
            }
            // Both the component and its bay must exist; a hold component whose Bay is null sends
            // no CargoHold at all.
            if (player.hasCargoHold && player.cargoHold.Bay != null)
                snapshot.CargoHold = new CargoHoldProto { Bay = ToProto(player.cargoHold.Bay) };
            // The active contract uses the same route function as the cards below, so its route
            // fields are filled only when that function returns a hint for the contract's
            // destination.
            if (player.hasActiveContract)
                snapshot.ActiveContract = ToProto(player.activeContract, route);
            if (player.hasLocationContext)
            {
                var location = player.locationContext;
                snapshot.LocationContext = new LocationContextProto
                {
                    State = (uint)location.State,
                    StationIdOrZero = (uint)location.StationIdOrZero,
                    EnteredStateAtMs = location.EnteredStateAtMs,
                };
            }
            // Cards keep the order of the component's list; a null list is treated like a missing
            // component.
            if (player.hasAvailableContracts && player.availableContracts.Cards != null)
                foreach (var card in player.availableContracts.Cards)
                    snapshot.AvailableContracts.Add(ToProto(card, route));
            // A present identity with a null name sends an empty string, while a missing identity
            // leaves the field at its default.
            if (player.hasPilotIdentity) snapshot.PilotName = player.pilotIdentity.PilotName ?? string.Empty;
            // The IsInFtue flag is just the presence of the component, so it is always written,
            // and it is false when the component is absent.
            snapshot.IsInFtue = player.hasIsInFtue;

            // Cold is the absence of an entry; the rest go out ordered by jump point id.
            if (player.hasGateReadiness && player.gateReadiness.ByJumpPointId != null)
                foreach (var pair in player.gateReadiness.ByJumpPointId.OrderBy(p => p.Key))
                    if (pair.Value != null && pair.Value.State != GateReadinessState.Cold)
                        snapshot.GateReadiness.Add(new GateReadinessEntryProto { JumpPointId = pair.Key, State = (uint)pair.Value.State });

            // Projects and the current project id come from the same component; the id is copied
            // even when the project list is null.
            if (player.hasRestorationProjects)
            {
                var restoration = player.restorationProjects;
                if (restoration.Projects != null)
                    foreach (var project in restoration.Projects)
                        snapshot.RestorationProjects.Add(ToProto(project));
                snapshot.CurrentProjectId = restoration.CurrentProjectId;
            }

            if (player.hasCurrentTarget) snapshot.CurrentTarget = ToProto(player.currentTarget);
            // The directory is attached as the caller built it; a null argument leaves the field
            // unset.
            if (inventory != null) snapshot.WorldDirectory = inventory;
            // Null unless the player is in flight and still aimed at the target the undock
            // resolved; see UndockHeadingResult below.
            snapshot.UndockHeadingResult = UndockHeadingResult(player);
            // Always assigned: a null ship still produces an empty cosmetics message, not a
            // missing one.
            snapshot.ShipCosmetics = ToProto(ship);

            // A fleet component with a null State is skipped entirely, leaving the active ship id
            // and the fleet list unset.
            if (player.hasOwnedFleet && player.ownedFleet.State is { } fleet)
            {
                snapshot.ActiveShipInstanceId = fleet.ActiveShipInstanceId ?? string.Empty;
                // The store from the options comes first; without options, or with a null Store in
                // them, the live runtime component's store is used if the player has one.
                var store = availableContracts?.Store ?? (player.hasPowerThermalRuntime ? player.powerThermalRuntime.Store : null);
                // The session generation comes only from the runtime component, so without that
                // component no ship gets an F2 summary even when the options supply a store.
                string generation = player.hasPowerThermalRuntime ? player.powerThermalRuntime.Key.SessionGeneration : null;
                // A null ship list counts as empty; each ship is compared against the raw active
                // id, so the empty-string fallback above does not change which ship counts as
                // active.
                foreach (var owned in fleet.Ships ?? new List<OwnedShipData>())
                    snapshot.Fleet.Add(ToProto(player, owned, fleet.ActiveShipInstanceId, store, generation, faultGeneration));
            }
            // Passed through unchanged; null leaves the preview unset.
            if (insurance != null) snapshot.InsurancePreview = insurance;
            return snapshot;
        }

        /// <summary>
        /// Capacity is always copied; contents and confiscation records are added only when their
        /// collections exist, and null strings in each record become empty.
        /// </summary>
        private static CargoBayProto ToProto(CargoBay bay)
        {
            var proto = new CargoBayProto { CapacityScu = bay.CapacityScu };
            if (bay.Contents != null) proto.Contents.Add(bay.Contents);
            // The confiscation reason is cast straight to the proto enum, so the two enums must
            // share numeric values.
            if (bay.ForConfiscation != null)
                foreach (var cargo in bay.ForConfiscation)
                    proto.ForConfiscation.Add(new ContractCargoForConfiscationProto
                    {
                        CarrierShipInstanceId = cargo.CarrierShipInstanceId ?? string.Empty,
                        ContractId = cargo.ContractId,
                        CargoTypeId = cargo.CargoTypeId ?? string.Empty,
                        ScuTotal = cargo.ScuTotal,
                        Reason = (ContractConfiscationReasonProto)cargo.Reason,
                    });
            return proto;
        }

        /// <summary>
        /// Null strings become empty and each station address is split into sector and station ids
        /// before the route function is asked about the destination.
        /// </summary>
        private static ActiveContractProto ToProto(ActiveContractComponent contract, Func<StationAddress, ContractRouteHint?> route)
        {
            var proto = new ActiveContractProto
            {
                CarrierShipInstanceId = contract.CarrierShipInstanceId ?? string.Empty,
                ContractId = contract.ContractId,
                Type = contract.Type ?? string.Empty,
                OriginSectorId = (uint)contract.Origin.SectorId,
                OriginStationId = (uint)contract.Origin.StationId,
                DestinationSectorId = (uint)contract.Destination.SectorId,
                DestinationStationId = (uint)contract.Destination.StationId,
                CargoTypeId = contract.CargoTypeId ?? string.Empty,
                ScuTotal = contract.ScuTotal,
                Reward = contract.Reward,
                Deposit = contract.Deposit,
                DeadlineGameTimeS = contract.DeadlineGameTimeS,
                AcceptedAtGameTimeS = contract.AcceptedAtGameTimeS,
                Level = contract.Level ?? string.Empty,
                IsFtueStarter = contract.IsFtueStarter,
                LifecycleState = (ContractLifecycleStateProto)contract.State,
            };
            // The hint is a nullable struct: a null function or a null result leaves both route
            // fields at their proto defaults.
            if (route?.Invoke(contract.Destination) is { } hint)
            {
                proto.RouteGateJumpPointId = hint.GateJumpPointId;
                proto.RouteRemainingM = hint.RemainingM;
            }
            return proto;
        }

        /// <summary>
        /// Same shape as the active-contract conversion, but without carrier, acceptance time or
        /// lifecycle state, and with the class lock and author name added.
        /// </summary>
        private static ContractCardProto ToProto(ContractCard card, Func<StationAddress, ContractRouteHint?> route)
        {
            var proto = new ContractCardProto
            {
                ContractId = card.ContractId,
                Type = card.Type ?? string.Empty,
                OriginSectorId = (uint)card.Origin.SectorId,
                OriginStationId = (uint)card.Origin.StationId,
                DestinationSectorId = (uint)card.Destination.SectorId,
                DestinationStationId = (uint)card.Destination.StationId,
                CargoTypeId = card.CargoTypeId ?? string.Empty,
                ScuTotal = card.ScuTotal,
                Reward = card.Reward,
                Deposit = card.Deposit,
                DeadlineGameTimeS = card.DeadlineGameTimeS,
                Level = card.Level ?? string.Empty,
                IsClassLocked = card.IsClassLocked,
                IsFtueStarter = card.IsFtueStarter,
                AuthorName = card.AuthorName ?? string.Empty,
            };
            // Same lookup as the active contract, so a card and an accepted contract with the same
            // destination get the same hint from that function.
            if (route?.Invoke(card.Destination) is { } hint)
            {
                proto.RouteGateJumpPointId = hint.GateJumpPointId;
                proto.RouteRemainingM = hint.RemainingM;
            }
            return proto;
        }

        /// <summary>
        /// The state sent is ResolveState()'s result, and a default WorldObjectKey goes out as an
        /// empty string instead of its ToString form.
        /// </summary>
        private static RestorationProjectProto ToProto(RestorationProjectEntry project)
        {
            var proto = new RestorationProjectProto
            {
                ProjectId = project.ProjectId,
                LogicalObjectId = project.LogicalObjectId ?? string.Empty,
                ObjectKind = (RestorationObjectKindProto)project.ObjectKind,
                State = (RestorationProjectStateProto)project.ResolveState(),
                SectorId = project.SectorId,
                WorldObjectKey = project.WorldObjectKey.Equals(default(WorldObjectKey)) ? string.Empty : project.WorldObjectKey.ToString(),
                InteractionRangeM = project.InteractionRangeM,
            };
            // Null localized names are sent as empty strings; a null dictionary sends no names.
            if (project.NameByLocale != null)
                foreach (var pair in project.NameByLocale) proto.NameByLocale[pair.Key] = pair.Value ?? string.Empty;
            // Contributed is capped at Required: with Required 10 and Contributed 14 the wire
            // shows 10 of 10, while 6 of 10 passes unchanged.
            if (project.Requirements != null)
                foreach (var requirement in project.Requirements)
                    proto.Requirements.Add(new ProjectRequirementProto
                    {
                        ResourceId = requirement.ResourceId ?? string.Empty,
                        Required = requirement.Required,
                        // Overpayment never reaches the wire.
                        Contributed = System.Math.Min(requirement.Contributed, requirement.Required),
                        AvailableInDemo = requirement.AvailableInDemo,
                    });
            return proto;
        }

        /// <summary>
        /// Both ids are copied whatever the kind is.
        /// </summary>
        private static CurrentTargetProto ToProto(CurrentTargetComponent target) => new CurrentTargetProto
        {
            Kind = (TargetKindProto)target.Kind,
            ProjectId = target.ProjectId,
            ContractId = target.ContractId,
        };

        /// <summary>
        /// The exit heading is published only in flight, and only while the current target is the
        /// one the undock resolved for; any other target, or a missing piece, hides it.
        /// </summary>
        private static UndockHeadingResultProto UndockHeadingResult(GameEntity player)
        {
            // The comparison needs both the location and the current target, so either one missing
            // returns null.
            if (!player.hasLocationContext || !player.hasCurrentTarget) return null;
            var location = player.locationContext;
            var resolution = location.UndockHeading;
            // Any state other than in flight hides the heading, even while a resolution is still
            // stored.
            if (location.State != LocationState.InFlight || resolution == null) return null;
            var target = player.currentTarget;
            // All three parts must match: a resolution for project 4 stops being sent once the
            // target changes to project 5 or to any contract, although it stays stored on the
            // location.
            if (resolution.Kind != target.Kind || resolution.ProjectId != target.ProjectId || resolution.ContractId != target.ContractId)
                return null;
            var result = new UndockHeadingResultProto
            {
                Target = new CurrentTargetProto
                {
                    Kind = (TargetKindProto)resolution.Kind,
                    ProjectId = resolution.ProjectId,
                    ContractId = resolution.ContractId,
                },
                SourceSectorId = resolution.SourceSectorId,
            };
            // The via jump point is set only when the resolution has one; otherwise the field
            // keeps its default.
            if (resolution.ViaJumpPointId is int via) result.ViaJumpPointId = via;
            return result;
        }

        /// <summary>Without owner wear state the message is present but empty.</summary>
        private static ShipCosmeticStateProto ToProto(LivingPaintShipState state)
        {
            var proto = new ShipCosmeticStateProto();
            if (state == null) return proto;
            // Identity and revision counters are copied first; the stamps follow in list order,
            // with each coordinate split into U and V and the kind widened to uint.
            proto.ShipInstanceId = state.ShipInstanceId ?? string.Empty;
            proto.HullId = state.HullId ?? string.Empty;
            proto.Revision = state.Revision;
            proto.LastSequence = state.LastSequence;
            if (state.Stamps != null)
                foreach (var stamp in state.Stamps)
                    proto.Stamps.Add(new WearStampProto
                    {
                        Sequence = stamp.Sequence,
                        U = stamp.Coordinate.U,
                        V = stamp.Coordinate.V,
                        Kind = (uint)stamp.Kind,
                        AngularSize = stamp.AngularSize,
                        Severity = stamp.Severity,
                        Tangent = stamp.Tangent,
                        Seed = stamp.Seed,
                    });
            return proto;
        }

        /// <summary>
        /// One fleet ship from the persistent fleet record; the active ship takes its hull and hold
        /// from the live entity. A ship with an F2 runtime in the store also carries its F2 summary.
        /// </summary>
        private static FleetShipProto ToProto(GameEntity player, OwnedShipData ship, string activeId,
            F2ShipRuntimeStore store, string generation, long nowMs)
        {
            // Plain string equality with the fleet's active id picks the active ship.
            bool active = ship.ShipInstanceId == activeId;
            // For the active ship a live health component overrides the stored health and max
            // health; a ship that is not active, or a player without that component, uses the
            // fleet record's values.
            float health = active && player.hasHealth ? player.health.Current_HP : ship.Health;
            float maxHealth = active && player.hasHealth ? player.health.Max_HP : ship.MaxHealth;
            var proto = new FleetShipProto
            {
                ShipInstanceId = ship.ShipInstanceId ?? string.Empty,
                HullId = ship.HullId ?? string.Empty,
                PresetId = ship.PresetId ?? string.Empty,
                PresetRevision = ship.PresetRevision,
                Number = ship.Number,
                SectorId = ship.Pose?.SectorId ?? 0,
                StationId = ship.Pose?.StationId ?? 0,
                Docked = ship.Pose?.Docked ?? false,
                CapacityScu = ship.CapacityScu,
                Health = health,
                MaxHealth = maxHealth,
            };
            // The live hold replaces both cargo and capacity for the active ship whenever its bay
            // exists, so even a null Contents there hides the stored cargo.
            var cargo = ship.Cargo;
            if (active && player.hasCargoHold && player.cargoHold.Bay != null)
            {
                cargo = player.cargoHold.Bay.Contents;
                proto.CapacityScu = player.cargoHold.Bay.CapacityScu;
            }
            if (cargo != null) proto.Cargo.Add(cargo);
            // A summary needs a store, a non-empty generation, a valid key and a store entry for
            // this ship; it receives the health chosen above, so the active ship's summary uses
            // live HP.
            if (store != null && !string.IsNullOrEmpty(generation))
            {
                var key = new F2RuntimeKey(generation, ship.ShipInstanceId);
                if (key.IsValid && store.Contains(key)) proto.F2 = F2ServiceWire.FleetSummary(store, key, health, nowMs);
            }
            return proto;
        }
    }
}
