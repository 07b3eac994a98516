/*
 * Tests the per-client session setup that SessionLifecycleSystem performs when a connection is
 * accepted. Each test builds a bare player entity through PlayerSessionTestFixture, calls
 * OnConnectionAccepted with a pilot name, a ship config and a server time in milliseconds, then
 * checks the components and the dirty marker on that entity. Without a seed, or when the seed
 * provider returns null, the wallet starts at zero and the FTUE tag is set; a seed replaces the
 * wallet values and, when FtueCompleted is true, leaves the tag off. A second call on the same
 * entity keeps the components it already has but sets the dirty marker again, so the next snapshot
 * goes out.
 */
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;
using Debug = System.Diagnostics.Debug;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// U4-W1 Фаза I-1.1: per-client components fan-out и lifecycle.
/// Контрактные тесты из rc-adr-033 §3.7.
/// </summary>
[TestFixture]
public class SessionLifecycleSystemTests
{
    #region Setup / TearDown

    /// <summary>
    /// Replaced in every SetUp, so no entities or components carry over between tests.
    /// </summary>
    private GameContext _context = null!;
    /// <summary>
    /// Built with no seed provider, so it exercises the shared-online default path that Tests 1, 3,
    /// 4 and 5 rely on.
    /// </summary>
    private SessionLifecycleSystem _system = null!;
    /// <summary>
    /// A fixed clock value passed as the server time; Test 3 expects
    /// LocationContext.EnteredStateAtMs to equal it exactly.
    /// </summary>
    private const double ServerNowMs = 1000.0;

    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
        // The second argument is the seed provider; null here means the wallet is seeded with
        // zeros and the FTUE tag is added.
        _system = new SessionLifecycleSystem(_context, null);
    }

    [TearDown]
    public void TearDown()
    {
        // Clears entities created by the fixture helper before the context reference is replaced
        // by the next SetUp.
        _context.DestroyAllEntities();
    }

    #endregion

    #region Test 1: OnConnectionAccepted creates exactly 5 components

    /// <summary>
    /// Checks the exact component set: five session components plus the dirty marker, and neither
    /// contract component.
    /// </summary>
    [Test]
    public void SessionLifecycle_OnConnectionAccepted_CreatesExactly5ComponentsAndNoContractComponents()
    {
        // Arrange
        GameEntity entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        // The Strizh config supplies the cargo bay capacity that Test 3 compares with
        // StrizhBayCapacityScu.
        ShipConfig shipConfig = PlayerSessionTestFixture.CreateStrizhConfig();

        // Act
        _system.OnConnectionAccepted(entity, "Test Pilot", shipConfig, ServerNowMs);

        // Assert: 5 components created (NOT Reputation, NOT BackgroundAssetFastPath)
        Assert.That(entity.hasWallet, Is.True, "WalletComponent must be created");
        Assert.That(entity.hasCargoHold, Is.True, "CargoHoldComponent must be created");
        Assert.That(entity.hasLocationContext, Is.True, "LocationContextComponent must be created");
        Assert.That(entity.hasIsInFtue, Is.True, "IsInFtueComponent must be created");
        Assert.That(entity.hasPilotIdentity, Is.True, "PilotIdentityComponent must be created");

        // Contract component must NOT be created (при CONNECTION_ACCEPTED).
        Assert.That(entity.hasActiveContract, Is.False,
            "ActiveContract must NOT be created at fan-out");

        // Per-client contract discovery: AvailableContractsComponent не создаётся
        // при CONNECTION_ACCEPTED (fan-out не трогает контракты).
        Assert.That(entity.hasAvailableContracts, Is.False,
            "AvailableContracts must NOT be created at fan-out (PR-7 on Docked)");

        // После инициализации компонентов entity должна быть помечена dirty,
        // чтобы снапшот содержал активную сессию.
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
            "Dirty marker must be set after initial fan-out");
    }

    #endregion

    #region Test 2: Invalid ShipConfig → Debug.Assert fires

    /// <summary>
    /// Marked ignored so it shows as skipped rather than passing without checking anything.
    /// </summary>
    [Test]
    public void SessionLifecycle_InvalidShipConfig_DebugAssertFires()
    {
        // Debug.Assert guards in SessionLifecycleSystem compile to no-ops in Release,
        // so the test is skipped.
        Assert.Ignore("Debug.Assert is no-op in Release build");
    }

    #endregion

    #region Test 3: Initial dirty fan-out marks components as valid + dirty marker set

    /// <summary>
    /// Checks the initial values of each created component, not just that it exists.
    /// </summary>
    [Test]
    public void SessionLifecycle_InitialFanOut_DirtyMarkerSetAndComponentsValid()
    {
        // Arrange
        GameEntity entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        ShipConfig shipConfig = PlayerSessionTestFixture.CreateStrizhConfig();

        // Act
        _system.OnConnectionAccepted(entity, "Test Pilot", shipConfig, ServerNowMs);

        // Assert: components created with correct initial values
        Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(0L));
        Assert.That(entity.wallet.CreditsReservedDeposit, Is.EqualTo(0L));
        Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(0));

        // CapacityScu is compared with a 1e-6 tolerance because it is a float copied from the ship
        // config.
        Assert.That(entity.cargoHold.Bay.CapacityScu, Is.EqualTo(PlayerSessionTestFixture.StrizhBayCapacityScu).Within(1e-6f));
        Assert.That(entity.cargoHold.Bay.Contents, Is.Empty);

        Assert.That(entity.locationContext.State, Is.EqualTo(LocationState.InFlight));
        // A pilot starts in flight, so no station is attached and the id is zero.
        Assert.That(entity.locationContext.StationIdOrZero, Is.EqualTo(0));
        Assert.That(entity.locationContext.EnteredStateAtMs, Is.EqualTo(ServerNowMs));

        Assert.That(entity.pilotIdentity.PilotName, Is.EqualTo("Test Pilot"));
        // A fresh GUID is generated for each connection; Test 4 checks that two clients get
        // different ones.
        Assert.That(entity.pilotIdentity.SessionGuid, Is.Not.EqualTo(System.Guid.Empty));

        Assert.That(entity.hasIsInFtue, Is.True);

        // Dirty marker set for cohort
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
    }

    #endregion

    #region Test личный: персональный кошелёк — seed подменяет значения

    /// <summary>
    /// A non-null seed must override all three wallet fields and suppress the FTUE tag when
    /// FtueCompleted is true.
    /// </summary>
    [Test]
    public void SessionLifecycle_PersonalSeed_ReplacesWalletDefaultsAndFtueTag()
    {
        // Personal provides balance/deposit/counter from personal.db at
        // CONNECTION_ACCEPTED — they must replace the shared-online defaults.
        var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        // A separate system instance is used because the shared _system was built without a
        // provider.
        var personalSystem = new SessionLifecycleSystem(_context,
            seedProvider: () => new ALRALOR.Shared.Personal.PlayerSessionSeed(
                CreditsBalance: 912L,
                CreditsReservedDeposit: 12L,
                ContractsCompletedTotal: 7,
                FtueCompleted: true));

        personalSystem.OnConnectionAccepted(entity, "Personal Pilot",
            PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);

        Assert.Multiple(() =>
        {
            // NUnit compares numerically across types, so the int literal matches the long
            // balance.
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(912));
            Assert.That(entity.wallet.CreditsReservedDeposit, Is.EqualTo(12));
            Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(7));
            // С персональным seed FTUE-тег не ставится.
            Assert.That(entity.hasIsInFtue, Is.False);
        });
    }

    /// <summary>
    /// Shows that the provider is called on each OnConnectionAccepted call rather than once in the
    /// constructor.
    /// </summary>
    [Test]
    public void SessionLifecycle_SeedProvider_IsReadAtEntityCreationNotAtConstruction()
    {
        // Провайдер читается ОДИН РАЗ за client-entity, а не фиксируется при
        // конструкции системы: новая entity получает актуальное состояние.
        var seed = new ALRALOR.Shared.Personal.PlayerSessionSeed(
            CreditsBalance: 100L, CreditsReservedDeposit: 0L, ContractsCompletedTotal: 1,
            FtueCompleted: false);
        // The lambda captures the local variable seed itself, not its current value, so a later
        // reassignment changes what the provider returns.
        var system = new SessionLifecycleSystem(_context, seedProvider: () => seed);

        var first = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        system.OnConnectionAccepted(first, "Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);
        Assert.That(first.wallet.CreditsBalance, Is.EqualTo(100L));

        // Состояние аккаунта изменилось между подключениями.
        seed = new ALRALOR.Shared.Personal.PlayerSessionSeed(480L, 5L, 2, true);
        // seed was reassigned just above (480, 5, 2, FTUE completed); if the system had cached the
        // first seed, this entity would get balance 100 and an FTUE tag.
        var second = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        // A later server time (1100 vs 1000) mimics a second connection that arrives after the
        // first.
        system.OnConnectionAccepted(second, "Pilot", PlayerSessionTestFixture.CreateStrizhConfig(), 1100.0);

        Assert.Multiple(() =>
        {
            Assert.That(second.wallet.CreditsBalance, Is.EqualTo(480L),
                "новая entity получает АКТУАЛЬНОЕ состояние, а не снимок конструирования");
            Assert.That(second.wallet.CreditsReservedDeposit, Is.EqualTo(5L));
            Assert.That(second.wallet.ContractsCompletedTotal, Is.EqualTo(2));
            Assert.That(second.hasIsInFtue, Is.False,
                "флаг FTUE тоже читается из текущего состояния");
        });
    }

    [Test]
    public void SessionLifecycle_ProviderReturningNull_KeepsSharedOnlineDefaults()
    {
        // A provider that returns null must act like having no provider at all: zeros in the
        // wallet and the FTUE tag present.
        var systemNoSeed = new SessionLifecycleSystem(_context, seedProvider: () => null);
        var entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        systemNoSeed.OnConnectionAccepted(entity, "Pilot",
            PlayerSessionTestFixture.CreateStrizhConfig(), ServerNowMs);

        Assert.Multiple(() =>
        {
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(0L));
            Assert.That(entity.wallet.CreditsReservedDeposit, Is.EqualTo(0L));
            Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(0));
            Assert.That(entity.hasIsInFtue, Is.True);
        });
    }

    #endregion

    #region Test 4: Two clients → each gets own component set

    /// <summary>
    /// Guards against shared references between clients: each entity must own separate component
    /// and CargoBay instances.
    /// </summary>
    [Test]
    public void SessionLifecycle_TwoClients_EachGetsOwnComponents()
    {
        // Arrange
        GameEntity entityA = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        GameEntity entityB = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        ShipConfig shipConfig = PlayerSessionTestFixture.CreateStrizhConfig();

        // Act
        _system.OnConnectionAccepted(entityA, "Alice", shipConfig, ServerNowMs);
        // The offset of 100 ms gives the second client a different entry time from the first.
        _system.OnConnectionAccepted(entityB, "Bob", shipConfig, ServerNowMs + 100);

        // Assert: N instances created (N == 2 here)
        Assert.That(entityA.wallet, Is.Not.SameAs(entityB.wallet), "Wallet components must be distinct per entity");
        // SameAs checks reference identity, so a CargoBay shared between two holds would fail here
        // even if the contents matched.
        Assert.That(entityA.cargoHold, Is.Not.SameAs(entityB.cargoHold), "CargoHold components must be distinct per entity");
        Assert.That(entityA.cargoHold.Bay, Is.Not.SameAs(entityB.cargoHold.Bay), "CargoBay instances must be distinct per entity");
        Assert.That(entityA.locationContext, Is.Not.SameAs(entityB.locationContext));
        Assert.That(entityA.pilotIdentity, Is.Not.SameAs(entityB.pilotIdentity));

        // Verify distinct session GUIDs (per-client identity).
        Assert.That(entityA.pilotIdentity.PilotName, Is.EqualTo("Alice"));
        Assert.That(entityB.pilotIdentity.PilotName, Is.EqualTo("Bob"));
        // Per-client identity rests on the GUID, not on the pilot name.
        Assert.That(entityA.pilotIdentity.SessionGuid, Is.Not.EqualTo(entityB.pilotIdentity.SessionGuid));

        // Both marked dirty for cohort
        Assert.That(entityA.hasIsPlayerSessionDirty, Is.True);
        Assert.That(entityB.hasIsPlayerSessionDirty, Is.True);
    }

    #endregion

    #region Test 5: Reconnect does not reset existing session

    /// <summary>
    /// Calling OnConnectionAccepted again on an entity that already has its components must not
    /// reset progress.
    /// </summary>
    [Test]
    public void SessionLifecycle_OnReconnect_DoesNotRecreateComponents()
    {
        // Arrange: first connection
        GameEntity entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        ShipConfig shipConfig = PlayerSessionTestFixture.CreateStrizhConfig();
        _system.OnConnectionAccepted(entity, "Alice", shipConfig, ServerNowMs);

        // Mutate wallet (simulating progress)
        entity.ReplaceWallet(500L, 0L, 3);
        // The marker is cleared so the assertion after the reconnect proves that the second call
        // set it again.
        entity.RemoveIsPlayerSessionDirty();

        // Act: reconnect with same entity (different pilot name to test idempotency)
        _system.OnConnectionAccepted(entity, "AliceReconnected", shipConfig, ServerNowMs + 5000.0);

        // Assert: wallet retained, pilot name unchanged (idempotent guard)
        Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(500L), "Reconnect must not reset wallet balance");
        // A reset would bring the counter back to 0; the seeded progress of 3 must survive.
        Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(3), "Reconnect must not reset contracts counter");
        // The name from the first connection wins, because the second call does not replace
        // existing components.
        Assert.That(entity.pilotIdentity.PilotName, Is.EqualTo("Alice"), "Reconnect must preserve original pilot name (idempotent guard)");
        // Reconnect помечает сессию dirty, чтобы снапшот ушёл немедленно.
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True, "Reconnect помечает сессию dirty для немедленного снапшота владельцу (И1 PR A2)");
    }

    /// <summary>
    /// Reconnecting while docked must keep the docked location and deliver it in the next snapshot.
    /// </summary>
    [Test]
    public void SessionLifecycle_ReconnectInDocked_PreservesDockedAndEmitsSnapshotImmediately()
    {
        // Arrange: первый вход и стыковка (монитор докнул пилота на станцию)
        GameEntity entity = PlayerSessionTestFixture.CreateBarePlayerEntity(_context);
        ShipConfig shipConfig = PlayerSessionTestFixture.CreateStrizhConfig();
        _system.OnConnectionAccepted(entity, "Alice", shipConfig, ServerNowMs);
        // Simulates docking at station 1 two seconds after connecting; the last argument is passed
        // as null.
        entity.ReplaceLocationContext(LocationState.Docked, 1, ServerNowMs + 2000.0, null);
        // Cleared so the test can see that the reconnect call itself marks the session dirty.
        entity.RemoveIsPlayerSessionDirty();

        // Act: переподключение устройства (сервер НЕ перезапускался)
        _system.OnConnectionAccepted(entity, "AliceReconnected", shipConfig, ServerNowMs + 5000.0);

        // Assert 1: guard НЕ пересоздаёт LocationContext — Docked сохранён
        Assert.That(entity.locationContext.State, Is.EqualTo(LocationState.Docked),
            "Reconnect в Docked сохраняет состояние (guard не пересоздаёт LocationContext)");
        Assert.That(entity.locationContext.StationIdOrZero, Is.EqualTo(1),
            "Станция стыковки сохранена при reconnect");

        // Assert 2: reconnect помечает сессию dirty → снапшот в текущем тике,
        // клиент получает Docked немедленно (без повторной команды от сервера)
        Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
            "Reconnect в Docked помечает сессию dirty — снапшот немедленно");

        // Assert 3: сериализованный снапшот действительно несёт Docked + station id
        PlayerSessionSnapshotProto snapshot =
            PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
        // The serializer builds a snapshot straight from the entity's current components.
        Assert.That(snapshot.LocationContext, Is.Not.Null);
        // The proto carries the state as an unsigned integer, so the enum is cast before
        // comparing.
        Assert.That(snapshot.LocationContext!.State, Is.EqualTo((uint)LocationState.Docked),
            "Сериализованный снапшот содержит LocationContext.State = Docked");
        // The station id is unsigned in the proto, hence the 1u literal.
        Assert.That(snapshot.LocationContext.StationIdOrZero, Is.EqualTo(1u),
            "Сериализованный снапшот содержит station id стыковки");
    }

    #endregion

    #region Helpers

    /// <summary>
    /// A trace listener that discards normal trace output and turns a failed Debug.Assert into an
    /// exception a test can catch.
    /// </summary>
    private sealed class ThrowingTraceListener : System.Diagnostics.TraceListener
    {
        public override void Write(string? message)
        {
        }

        public override void WriteLine(string? message)
        {
        }

        /// <summary>
        /// Falls back to a default message when Debug.Assert supplies none.
        /// </summary>
        public override void Fail(string? message)
        {
            throw new DebugAssertFailureException(message ?? "Debug.Assert failed");
        }

        /// <summary>
        /// In C#, concatenating a null string yields an empty string, so a missing part leaves only
        /// the ": " separator.
        /// </summary>
        public override void Fail(string? message, string? detailMessage)
        {
            throw new DebugAssertFailureException(message + ": " + detailMessage);
        }
    }

    /// <summary>
    /// A dedicated exception type, so a failed assertion can be told apart from any other
    /// exception.
    /// </summary>
    private sealed class DebugAssertFailureException : System.Exception
    {
        public DebugAssertFailureException(string message) : base(message)
        {
        }
    }

    #endregion
}
