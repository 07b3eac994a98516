/*
 * NUnit tests for PlayerSessionSerializer.CreatePlayerSessionSnapshot, which turns a player
 * entity's components into a session snapshot proto. Setup gives each test a fresh GameContext and
 * SessionLifecycleSystem. Each test builds an entity either through OnConnectionAccepted or
 * through the PlayerWithUndockResult helper, changes a few components and inspects the snapshot.
 * The first group checks when UndockHeadingResult is published: it should appear in flight while
 * the stored navigation resolution still matches the current target, and be omitted otherwise. The
 * rest check how the wallet, cargo, contracts, location, pilot, ship wear cosmetics and the
 * EntitySerializer facade are mapped. TearDown destroys every entity so no state carries into the
 * next test.
 */
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.Tests.Helpers;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Tests.ECS
{
    [TestFixture]
    public class PlayerSessionSerializerTests
    {
        /// <summary>
        /// Replaced in Setup before every test, so the null-forgiving initial value is never read
        /// by a test.
        /// </summary>
        private GameContext _context = null!;
        /// <summary>
        /// Bound to the same _context, so entities it initialises belong to the context the tests
        /// read from.
        /// </summary>
        private SessionLifecycleSystem _lifecycle = null!;
        /// <summary>
        /// Fixed server clock passed to OnConnectionAccepted; the full-fields test moves the
        /// location entered-at time to ServerNowMs + 100 = 1100 and expects that exact value back.
        /// </summary>
        private const double ServerNowMs = 1_000.0;

        /// <summary>
        /// Covers both target kinds with and without a gate. The helper gives Project targets
        /// project 7 and contract 0, Contract targets project 0 and contract 42, and gate id 10
        /// only when viaGate is true, so the expected ids below are derived from kind the same way.
        /// </summary>
        [TestCase(TargetKind.Project, false)]
        [TestCase(TargetKind.Project, true)]
        [TestCase(TargetKind.Contract, false)]
        [TestCase(TargetKind.Contract, true)]
        public void SuccessfulUndock_EmitsAppliedTargetForTheCurrentExit(TargetKind kind, bool viaGate)
        {
            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                PlayerWithUndockResult(kind, viaGate),
                inventory: null, ship: null, activeContract: null, availableContracts: null);
            var result = snapshot.UndockHeadingResult;
            Assert.That(result, Is.Not.Null);
            // The cast only matches if TargetKind and TargetKindProto share numeric values.
            Assert.That(result!.Target.Kind, Is.EqualTo((TargetKindProto)kind));
            Assert.That(result.Target.ProjectId, Is.EqualTo(kind == TargetKind.Project ? 7 : 0));
            Assert.That(result.Target.ContractId, Is.EqualTo(kind == TargetKind.Contract ? 42u : 0u));
            Assert.That(result.SourceSectorId, Is.EqualTo(2));
            // The via-gate id is optional in the result, so the presence flag is checked first and
            // the value only when it is set; an unset field would read as 0.
            Assert.That(result.HasViaJumpPointId, Is.EqualTo(viaGate));
            if (viaGate) Assert.That(result.ViaJumpPointId, Is.EqualTo(10));
            // 1234.5 is the entered-at time the helper writes into the location context, and it
            // carries through unchanged.
            Assert.That(snapshot.LocationContext.EnteredStateAtMs, Is.EqualTo(1234.5));
            Assert.That(snapshot.SchemaVersion, Is.EqualTo(2));
            // Writing 99 into the current-target message must leave result.Target at its old
            // value, which holds only if the two targets are built as separate proto objects.
            snapshot.CurrentTarget.ProjectId = 99;
            Assert.That(result.Target.ProjectId,
                Is.EqualTo(kind == TargetKind.Project ? 7 : 0),
                "Снимки текущей и применённой цели не должны разделять изменяемый protobuf-объект.");
        }

        /// <summary>
        /// Each case differs from the helper's stored target (Project, 7, 0): cleared, switched
        /// kind, other project, or the same project with a different contract id. The last case
        /// shows the match compares the contract id even for a Project target.
        /// </summary>
        [TestCase(TargetKind.None, 0, 0u)]
        [TestCase(TargetKind.Contract, 0, 42u)]
        [TestCase(TargetKind.Project, 8, 0u)]
        [TestCase(TargetKind.Project, 7, 99u)]
        public void ChangedOrClearedTarget_OmitsPreviousUndockResult(
            TargetKind kind,
            int projectId,
            uint contractId)
        {
            var entity = PlayerWithUndockResult();
            // Only the current target changes; the location context still holds the resolution
            // built for the old target.
            entity.ReplaceCurrentTarget(kind, projectId, contractId);

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

            Assert.That(snapshot.UndockHeadingResult, Is.Null);
        }

        /// <summary>
        /// Every non-flight state is expected to suppress the result even though the resolution is
        /// still stored.
        /// </summary>
        [TestCase(LocationState.Docking)]
        [TestCase(LocationState.Docked)]
        [TestCase(LocationState.Undocking)]
        public void OutsideFlight_DoesNotPublishEvenARetainedUndockResult(LocationState state)
        {
            var entity = PlayerWithUndockResult();
            // The state is set on the component field directly instead of through Replace; the
            // serializer is expected to read the field's current value.
            entity.locationContext.State = state;

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

            Assert.That(snapshot.UndockHeadingResult, Is.Null);
        }

        /// <summary>
        /// Each scenario removes or clears a different piece of the state the result depends on.
        /// </summary>
        [TestCase("initial")]
        [TestCase("no-location")]
        [TestCase("no-target")]
        [TestCase("reset")]
        public void MissingCurrentExitState_OmitsUndockResult(string scenario)
        {
            var entity = PlayerWithUndockResult();
            switch (scenario)
            {
                case "initial":
                    // A new connection whose location context never received a resolution; 2000 is
                    // the server time passed to the lifecycle.
                    entity = _context.CreateEntity();
                    _lifecycle.OnConnectionAccepted(
                        entity, "Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), 2000);
                    break;
                case "no-location":
                    entity.RemoveLocationContext();
                    break;
                case "no-target":
                    // Removes the target by component index, leaving the location resolution in
                    // place with nothing to match against.
                    entity.RemoveComponent(GameComponentsLookup.CurrentTarget);
                    break;
                case "reset":
                    // Same InFlight state, but a new entered-at time and a null resolution, so
                    // nothing is left to publish.
                    entity.ReplaceLocationContext(LocationState.InFlight, 0, 2000.0, null);
                    break;
            }
            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
            Assert.That(snapshot.UndockHeadingResult, Is.Null);
        }

        [Test]
        public void ReturningToPreviousTarget_DoesNotCreateANewExitIdentity()
        {
            var entity = PlayerWithUndockResult();
            // Moving to project 8 hides the result because it no longer matches the resolution's
            // target.
            entity.ReplaceCurrentTarget(TargetKind.Project, 8, 0);
            Assert.That(PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity).UndockHeadingResult, Is.Null);

            // Returning to project 7 makes the stored resolution match again, so the same result
            // reappears with the entered-at time still 1234.5 rather than a fresh one.
            entity.ReplaceCurrentTarget(TargetKind.Project, 7, 0);
            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

            Assert.That(snapshot.UndockHeadingResult, Is.Not.Null);
            Assert.That(snapshot.LocationContext.EnteredStateAtMs, Is.EqualTo(1234.5),
                "Возврат к цели A не превращает прежний выход в новое событие для клиента.");
        }

        /// <summary>
        /// Builds an in-flight entity whose current target matches its stored undock resolution, so
        /// each test only has to break one condition.
        /// </summary>
        private GameEntity PlayerWithUndockResult(
            TargetKind kind = TargetKind.Project,
            bool viaGate = false)
        {
            var entity = _context.CreateEntity();
            // The target must be added first because the resolution below is built from
            // entity.currentTarget.
            entity.AddCurrentTarget(
                kind,
                kind == TargetKind.Project ? 7 : 0,
                kind == TargetKind.Contract ? 42u : 0u);
            // Adds the location component without a resolution; the Replace call then attaches one
            // with the same state and time.
            entity.AddLocationContext(LocationState.InFlight, 0, 1234.5);
            entity.ReplaceLocationContext(
                LocationState.InFlight,
                0,
                1234.5,
                new NavigationTargetResolution(
                    entity.currentTarget,
                    sourceSectorId: 2,
                    position: new Vector2(-1000f, 8000f),
                    viaJumpPointId: viaGate ? 10 : (int?)null));
            return entity;
        }

        [SetUp]
        public void Setup()
        {
            _context = new GameContext();
            _lifecycle = new SessionLifecycleSystem(_context);
        }

        [TearDown]
        public void TearDown()
        {
            _context.DestroyAllEntities();
        }

        /// <summary>
        /// Connects a pilot, overwrites wallet, cargo, location, active contract and offered
        /// contracts, then checks that each lands in the matching snapshot field.
        /// </summary>
        [Test]
        public void CreatePlayerSessionSnapshot_AllFieldsPopulatedFromComponents()
        {
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            var shipConfig = PlayerSessionTestFixture.CreateStrizhConfig(6.0f);

            // Sets up the components replaced below; the 6.0 capacity passed in the ship config is
            // what the cargo assertion later expects.
            _lifecycle.OnConnectionAccepted(entity, "Alice", shipConfig, ServerNowMs);

            // Populate wallet: 200 + 180 = 380
            entity.ReplaceWallet(
                creditsBalance: 380L,
                creditsReservedDeposit: 0L,
                contractsCompletedTotal: 1);

            // Populate cargo
            entity.cargoHold.Bay.Contents["potable_water"] = 4.0f;
            // The bay dictionary is edited in place, so the hold is re-set with the same bay to
            // register the change on the component.
            entity.ReplaceCargoHold(entity.cargoHold.Bay);

            // Populate state
            // Baseline: Tianya station 1 → Perekrestok hub (Phase P2 Task 7 contract sector).
            entity.ReplaceLocationContext(LocationState.Docked, 2, ServerNowMs + 100.0);

            // Populate active contract
            // AC-5-38: snapshot must forward ActiveContract.IsFtueStarter; bool
            // field with default "false" was already in the serializer, but adding
            // an explicit assertion guards against accidental omission.
            // Baseline (Phase P2 Task 7): pickup = Tianya 1 (sector 3), drop-off = Perekrestok 2 (sector 1).
            entity.AddActiveContract(42u, "cargo", SectorAddressTestFixture.Tianya(1),
                SectorAddressTestFixture.Perekrestok(2), "potable_water", 4.0f,
                380L, 0L, 900.0, 60.5, "E", isFtueStarter: true);

            // Populate available contracts (1 card).
            // CONTRACT-16: FTUE starter pickup must be at the player's starter station
            // (Tianya 1) so the card passes the FTUE-grandfather filter and round-trips
            // through PlayerSessionSerializer.
            var card = PlayerSessionTestFixture.MakeFtueStarterCard(
                42u, origin: SectorAddressTestFixture.Tianya(1),
                deadlineGameTimeS: 901.0);
            // The offered list holds one card, matching the single-entry count asserted later.
            entity.AddAvailableContracts(SectorAddressTestFixture.Perekrestok(1), new List<ContractCard> { card }, ServerNowMs, ServerNowMs);

            // Passing nulls for the optional sources leaves the snapshot built from the entity's
            // components alone.
            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                entity,
                inventory: null,
                ship: null,
                activeContract: null,
                availableContracts: null);

            Assert.That(snapshot.Wallet, Is.Not.Null, "snapshot.Wallet");
            Assert.That(snapshot.Wallet.CreditsBalance, Is.EqualTo(380L), "snapshot.Wallet.CreditsBalance");
            Assert.That(snapshot.Wallet.ContractsCompletedTotal, Is.EqualTo(1), "snapshot.Wallet.ContractsCompletedTotal");

            Assert.That(snapshot.CargoHold, Is.Not.Null, "snapshot.CargoHold");
            Assert.That(snapshot.CargoHold.Bay, Is.Not.Null, "snapshot.CargoHold.Bay");
            // 6.0 comes from CreateStrizhConfig(6.0f) through OnConnectionAccepted, not from the
            // cargo added in this test.
            Assert.That(snapshot.CargoHold.Bay.CapacityScu, Is.EqualTo(6.0f).Within(1e-6f), "snapshot.CargoHold.Bay.CapacityScu");
            Assert.That(snapshot.CargoHold.Bay.Contents.Count, Is.EqualTo(1), "snapshot.CargoHold.Bay.Contents.Count");
            Assert.That(snapshot.CargoHold.Bay.Contents["potable_water"], Is.EqualTo(4.0f).Within(1e-6f),
                "snapshot.CargoHold.Bay.Contents[\"potable_water\"]");

            Assert.That(snapshot.ActiveContract, Is.Not.Null, "snapshot.ActiveContract");
            Assert.That(snapshot.ActiveContract.ContractId, Is.EqualTo(42u), "snapshot.ActiveContract.ContractId");
            Assert.That(snapshot.ActiveContract.CargoTypeId, Is.EqualTo("potable_water"), "snapshot.ActiveContract.CargoTypeId");
            Assert.That(snapshot.ActiveContract.ScuTotal, Is.EqualTo(4.0f).Within(1e-6f), "snapshot.ActiveContract.ScuTotal");
            Assert.That(snapshot.ActiveContract.Reward, Is.EqualTo(380L), "snapshot.ActiveContract.Reward");
            Assert.That(snapshot.ActiveContract.DeadlineGameTimeS, Is.EqualTo(900.0).Within(1e-9), "snapshot.ActiveContract.DeadlineGameTimeS");
            Assert.That(snapshot.ActiveContract.AcceptedAtGameTimeS, Is.EqualTo(60.5).Within(1e-9), "snapshot.ActiveContract.AcceptedAtGameTimeS");
            Assert.That(snapshot.ActiveContract.Level, Is.EqualTo("E"), "snapshot.ActiveContract.Level");
            Assert.That(snapshot.ActiveContract.IsFtueStarter, Is.True, "snapshot.ActiveContract.IsFtueStarter");
            // Baseline (Phase P2 Task 7): pickup = Tianya 1, drop-off = Perekrestok 2 — different regions,
            // so both the region StationId and the full SectorAddress are populated.
            Assert.That(snapshot.ActiveContract.OriginSectorId, Is.EqualTo(3u), "snapshot.ActiveContract.OriginSectorId");
            Assert.That(snapshot.ActiveContract.OriginStationId, Is.EqualTo(1u), "snapshot.ActiveContract.OriginStationId");
            Assert.That(snapshot.ActiveContract.DestinationSectorId, Is.EqualTo(1u), "snapshot.ActiveContract.DestinationSectorId");
            Assert.That(snapshot.ActiveContract.DestinationStationId, Is.EqualTo(2u), "snapshot.ActiveContract.DestinationStationId");

            Assert.That(snapshot.LocationContext, Is.Not.Null, "snapshot.LocationContext");
            // The location state is sent as its numeric value, so the enum is cast to uint for the
            // comparison.
            Assert.That(snapshot.LocationContext.State, Is.EqualTo((uint)LocationState.Docked), "snapshot.LocationContext.State");
            Assert.That(snapshot.LocationContext.StationIdOrZero, Is.EqualTo(2u), "snapshot.LocationContext.StationIdOrZero");
            Assert.That(snapshot.LocationContext.EnteredStateAtMs, Is.EqualTo(ServerNowMs + 100.0).Within(1e-9),
                "snapshot.LocationContext.EnteredStateAtMs");

            Assert.That(snapshot.AvailableContracts.Count, Is.EqualTo(1), "snapshot.AvailableContracts.Count");
            Assert.That(snapshot.AvailableContracts[0].ContractId, Is.EqualTo(card.ContractId), "snapshot.AvailableContracts[0].ContractId");
            Assert.That(snapshot.AvailableContracts[0].IsFtueStarter, Is.True, "snapshot.AvailableContracts[0].IsFtueStarter");
            // Baseline (Phase P2 Task 7): pickup = Tianya 1, drop-off = Perekrestok 2 — different regions.
            Assert.That(snapshot.AvailableContracts[0].OriginSectorId, Is.EqualTo(3u),
                "snapshot.AvailableContracts[0].OriginSectorId");
            Assert.That(snapshot.AvailableContracts[0].OriginStationId, Is.EqualTo(1u),
                "snapshot.AvailableContracts[0].OriginStationId");
            Assert.That(snapshot.AvailableContracts[0].DestinationSectorId, Is.EqualTo(1u),
                "snapshot.AvailableContracts[0].DestinationSectorId");
            Assert.That(snapshot.AvailableContracts[0].DestinationStationId, Is.EqualTo(2u),
                "snapshot.AvailableContracts[0].DestinationStationId");

            Assert.That(snapshot.PilotName, Is.EqualTo("Alice"), "snapshot.PilotName");
            // No component set in this test clears the tutorial flag, so the state left by
            // OnConnectionAccepted is expected to report true.
            Assert.That(snapshot.IsInFtue, Is.True, "snapshot.IsInFtue");
            Assert.That(snapshot.SchemaVersion, Is.EqualTo(PlayerSessionSerializer.SchemaVersionCurrent),
                "snapshot.SchemaVersion");
        }

        /// <summary>
        /// Passes a wear state as the ship argument and checks that every stamp field reaches
        /// ShipCosmetics unchanged.
        /// </summary>
        [Test]
        public void CreatePlayerSessionSnapshot_MapsFullAuthoritativeShipWearState()
        {
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            _lifecycle.OnConnectionAccepted(
                entity, "Wear Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);
            // One stamp with distinct values (sequence 12, coordinate 1234/5432, size 9, severity
            // 10, tangent 11, seed 12), so a swapped field mapping would fail its assertion.
            var wearState = new LivingPaintShipState(
                "personal:primary",
                "strizh",
                revision: 7,
                lastSequence: 12,
                stamps:
                [
                    new CanonicalWearStamp(
                        sequence: 12,
                        coordinate: new QuantizedWearCoordinate(1234, 5432),
                        kind: WearMarkKind.Scratch,
                        angularSize: 9,
                        severity: 10,
                        tangent: 11,
                        seed: 12)
                ]);

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                entity, null, wearState, null, null);

            // Assert.Multiple reports every mismatched field in one run instead of stopping at the
            // first.
            Assert.Multiple(() =>
            {
                Assert.That(snapshot.SchemaVersion, Is.EqualTo(2u));
                Assert.That(snapshot.ShipCosmetics, Is.Not.Null);
                Assert.That(snapshot.ShipCosmetics.ShipInstanceId, Is.EqualTo("personal:primary"));
                Assert.That(snapshot.ShipCosmetics.HullId, Is.EqualTo("strizh"));
                Assert.That(snapshot.ShipCosmetics.Revision, Is.EqualTo(7UL));
                Assert.That(snapshot.ShipCosmetics.LastSequence, Is.EqualTo(12UL));
                Assert.That(snapshot.ShipCosmetics.Stamps, Has.Count.EqualTo(1));
                Assert.That(snapshot.ShipCosmetics.Stamps[0].Sequence, Is.EqualTo(12UL));
                // The quantized coordinate splits into U and V: 1234 to U and 5432 to V.
                Assert.That(snapshot.ShipCosmetics.Stamps[0].U, Is.EqualTo(1234U));
                Assert.That(snapshot.ShipCosmetics.Stamps[0].V, Is.EqualTo(5432U));
                Assert.That(snapshot.ShipCosmetics.Stamps[0].Kind, Is.EqualTo((uint)WearMarkKind.Scratch));
                Assert.That(snapshot.ShipCosmetics.Stamps[0].AngularSize, Is.EqualTo(9U));
                Assert.That(snapshot.ShipCosmetics.Stamps[0].Severity, Is.EqualTo(10U));
                Assert.That(snapshot.ShipCosmetics.Stamps[0].Tangent, Is.EqualTo(11U));
                Assert.That(snapshot.ShipCosmetics.Stamps[0].Seed, Is.EqualTo(12U));
            });
        }

        /// <summary>
        /// With no wear state, ShipCosmetics is still expected to be present but empty, not null.
        /// </summary>
        [Test]
        public void CreatePlayerSessionSnapshot_WithoutOwnerState_SendsEmptyCosmeticState()
        {
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            _lifecycle.OnConnectionAccepted(
                entity, "Shared Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                entity, null, null, null, null);

            Assert.Multiple(() =>
            {
                Assert.That(snapshot.SchemaVersion, Is.EqualTo(2u));
                Assert.That(snapshot.ShipCosmetics, Is.Not.Null);
                // An empty instance id and no stamps mark the cosmetic state as present but blank.
                Assert.That(snapshot.ShipCosmetics.ShipInstanceId, Is.Empty);
                Assert.That(snapshot.ShipCosmetics.Stamps, Is.Empty);
            });
        }

        // AC-5-39: snapshot.ActiveContract должен быть null в proto, когда компонента нет.
        [Test]
        public void PlayerSessionSnapshot_NoActiveContract_ProtoHasActiveContractFalse()
        {
            // Connects a pilot without adding any contract, so the snapshot's contract field
            // depends only on the missing component.
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            var shipConfig = PlayerSessionTestFixture.CreateStrizhConfig(6.0f);
            _lifecycle.OnConnectionAccepted(entity, "Bob", shipConfig, ServerNowMs);

            Assert.That(entity.hasActiveContract, Is.False,
                "Pre-condition: entity without ActiveContract");

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                entity,
                inventory: null,
                ship: null,
                activeContract: null,
                availableContracts: null);

            // Сериализатор вернёт null, proto3 sub-message стоит как отсутствующий.
            Assert.That(snapshot.ActiveContract, Is.Null,
                "AC-5-39: snapshot.ActiveContract должен быть null при отсутствии компонента, не sentinel-zero");
        }

        // Sanity: присутствующий ActiveContract остаётся не-null.
        [Test]
        public void PlayerSessionSnapshot_WithActiveContract_ProtoHasActiveContractTrue()
        {
            // Adds a contract with the starter flag false, so a field that only ever read as true
            // or defaulted would be caught.
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            var shipConfig = PlayerSessionTestFixture.CreateStrizhConfig(6.0f);
            _lifecycle.OnConnectionAccepted(entity, "Charlie", shipConfig, ServerNowMs);
            entity.AddActiveContract(7u, "cargo", SectorAddressTestFixture.Perekrestok(1),
                SectorAddressTestFixture.Perekrestok(2), "iron_ore", 2.0f, 200L,
                0L, 600.0, 10.0, "E", isFtueStarter: false);

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

            Assert.That(snapshot.ActiveContract, Is.Not.Null, "snapshot.ActiveContract");
            Assert.That(snapshot.ActiveContract.ContractId, Is.EqualTo(7u), "snapshot.ActiveContract.ContractId");
            Assert.That(snapshot.ActiveContract.IsFtueStarter, Is.False, "snapshot.ActiveContract.IsFtueStarter");
        }

        [Test]
        public void EntitySerializer_CreatePlayerSessionSnapshot_DelegatesToPlayerSessionSerializer()
        {
            var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
            var shipConfig = PlayerSessionTestFixture.CreateStrizhConfig(6.0f);
            _lifecycle.OnConnectionAccepted(entity, "Dave", shipConfig, ServerNowMs);

            // Both paths get the same entity with no other changes, so any difference between them
            // would come from the facade.
            var viaFacade = EntitySerializer.CreatePlayerSessionSnapshot(entity);
            var viaDirect = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

            Assert.That(viaFacade.PilotName, Is.EqualTo(viaDirect.PilotName), "viaFacade.PilotName");
            Assert.That(viaFacade.SchemaVersion, Is.EqualTo(viaDirect.SchemaVersion), "viaFacade.SchemaVersion");
            // No contract was added, so both sides are expected to be null here.
            Assert.That(viaFacade.ActiveContract, Is.EqualTo(viaDirect.ActiveContract), "viaFacade.ActiveContract");
        }
    }
}
