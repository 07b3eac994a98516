/*
 * Checks that three constructor arguments of MessageProcessor reach the per-sector systems it
 * builds: the personal-profile flag, a player-session seed provider and a contract-reward
 * callback. Each test builds a fresh processor over the fixture's UDP server, connection manager
 * and game world. It then either reads IsPersonalProfile or drives the sector 0 systems from
 * SystemsForSector directly, with no network messages. Seed tests call
 * Lifecycle.OnConnectionAccepted on a bare player entity and inspect its wallet and FTUE tag.
 * Reward tests dock a player that holds an active contract through ContractLifecycle, then call
 * Complete.ProcessSingle and check the callback and the credited balance.
 */
using System.Net;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;

namespace ALRALOR.Shared.Tests.Server;
using ECS = ALRALOR.Shared.ECS;
using Personal = ALRALOR.Shared.Personal;

/// <summary>
/// Приватный профиль включает новые механики спринта
/// (contracts/trading/industry) поверх Shared Online. Флаг обязан доезжать
/// до <see cref="MessageProcessor"/> через конструктор.
/// Умолчание здесь = публичный профиль.
/// </summary>
[TestFixture]
public class MessageProcessorPersonalProfileTests
{
    /// <summary>
    /// Setup recreates these fields before every test, so each processor and its entities live in a
    /// world no other test has touched.
    /// </summary>
    private UdpServer _udpServer = null!;
    private ConnectionManager _connectionManager = null!;
    private GameWorld _gameWorld = null!;

    private const int DefaultSectorId = 0;

    [SetUp]
    public void Setup()
    {
        // Every CreateProcessor variant passes all three of these objects into the
        // MessageProcessor constructor.
        _udpServer = new UdpServer(0, NullLogger<UdpServer>.Instance, IPAddress.Loopback);
        _connectionManager = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
        _gameWorld = new GameWorld(speedOfLight_mps: 5000f, deltaTime: 1f / 60f);
    }

    [TearDown]
    public void TearDown()
    {
        // Both the server and the world are released after every test, matching their recreation
        // in Setup.
        _udpServer.Dispose();
        _gameWorld.TearDown();
    }

    // Тот же конструктор, что использует остальной набор
    // MessageProcessor-тестов.
    private MessageProcessor CreateProcessor()
        => new(
            NullLogger<MessageProcessor>.Instance,
            _connectionManager,
            _gameWorld,
            _udpServer,
            allowRestart: false,
            inboundQueueCapacity: 4096,
            worldManager: null,
            gatesAllOpen: false);

    /// <summary>
    /// Matches the parameterless overload except that isPersonalProfile is passed explicitly. The
    /// tests can then compare the default against both explicit values.
    /// </summary>
    private MessageProcessor CreateProcessor(bool isPersonalProfile)
        => new(
            NullLogger<MessageProcessor>.Instance,
            _connectionManager,
            _gameWorld,
            _udpServer,
            allowRestart: false,
            inboundQueueCapacity: 4096,
            worldManager: null,
            gatesAllOpen: false,
            isPersonalProfile: isPersonalProfile);

    [Test]
    [Description("Умолчание — публичный профиль: новые механики спринта не включаются сами собой.")]
    public void PersonalProfile_DefaultsToFalse()
    {
        // Uses the overload that omits isPersonalProfile, so this pins the parameter's default
        // rather than any value the test chose.
        Assert.That(CreateProcessor().IsPersonalProfile, Is.False);
    }

    [Test]
    [Description("Приватный профиль доезжает до обработчика.")]
    public void PersonalProfile_WhenRequested_IsVisibleToProcessor()
    {
        Assert.That(CreateProcessor(isPersonalProfile: true).IsPersonalProfile, Is.True);
    }

    [Test]
    [Description("Публичный профиль доезжает как публичный — шов не переворачивает значение.")]
    public void PersonalProfile_WhenNotRequested_StaysFalse()
    {
        // If the flag were inverted on its way into the processor, an explicit false would come
        // out true and this assertion would fail.
        Assert.That(CreateProcessor(isPersonalProfile: false).IsPersonalProfile, Is.False);
    }

    // Тот же конструктор с именованными аргументами.
    private MessageProcessor CreateSeededProcessor(
        Func<Personal.PlayerSessionSeed?>? seedProvider = null,
        Action<GameEntity>? durableMoment = null)
        => new(
            NullLogger<MessageProcessor>.Instance,
            _connectionManager,
            _gameWorld,
            _udpServer,
            allowRestart: false,
            inboundQueueCapacity: 4096,
            worldManager: null,
            gatesAllOpen: false,
            isPersonalProfile: false,
            playerSessionSeedProvider: seedProvider,
            contractRewardDurableMoment: durableMoment);

    /// <summary>
    /// Builds a player that completion can act on immediately: an active cargo contract with id 42,
    /// a zero wallet, and a hold already carrying the 4 units of potable_water named in the
    /// contract.
    /// </summary>
    private GameEntity CreatePlayerWithActiveContract()
    {
        var player = _gameWorld.Context.CreateEntity();
        // The wallet starts at zero, so after completion the balance equals exactly what
        // completion credited. Both reward tests expect 380, the same number passed to
        // AddActiveContract below.
        player.AddWallet(0, 0, 0);
        // The hold's 6 capacity matches the bay capacity used in the seed tests, and its 4 units
        // equal the contract quantity passed below.
        player.AddCargoHold(new ECS.Components.CargoBay
        {
            CapacityScu = 6f,
            Contents = new System.Collections.Generic.Dictionary<string, float> { ["potable_water"] = 4f }
        });
        player.AddLocationContext(ECS.Components.LocationState.Docked, 2, 1000);
        player.AddPilotIdentity("Test Pilot", Guid.NewGuid());
        player.AddIsInFtue();
        // Id 42 must match the contractId: 42u that the reward tests pass to ProcessSingle.
        player.AddActiveContract(
            42,
            "cargo",
            ALRALOR.Shared.Tests.Helpers.SectorAddressTestFixture.Perekrestok(1),
            ALRALOR.Shared.Tests.Helpers.SectorAddressTestFixture.Perekrestok(2),
            "potable_water",
            4f,
            380,
            0,
            0,
            0,
            "E",
            true);
        return player;
    }

    [Test]
    [Description("Затравка сохранённых значений доезжает до начального fan-out'а сессии комнаты.")]
    public void PlayerSessionSeed_ReachesLifecycleSystemOfTheRoom()
    {
        // The provider always returns the same seed here. FtueCompleted: true is why the
        // assertions expect the FTUE tag to be absent after the fan-out.
        var processor = CreateSeededProcessor(() => new Personal.PlayerSessionSeed(
            CreditsBalance: 5000,
            CreditsReservedDeposit: 250,
            ContractsCompletedTotal: 9,
            FtueCompleted: true));
        var player = Tests.Helpers.PlayerSessionTestFixture.CreateBarePlayerEntity(_gameWorld.Context);

        // Sector 0 is the room whose systems the processor wired with the provider. The seed is
        // applied inside OnConnectionAccepted, when the entity receives its session components.
        processor.SystemsForSector(0).Lifecycle.OnConnectionAccepted(
            player,
            "Personal Pilot",
            Tests.Helpers.PlayerSessionTestFixture.CreateStrizhConfig(bayCapacityScu: 6f),
            serverNowMs: 1000d);

        Assert.Multiple(() =>
        {
            Assert.That(player.wallet.CreditsBalance, Is.EqualTo(5000L));
            Assert.That(player.wallet.CreditsReservedDeposit, Is.EqualTo(250L));
            Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(9));
            Assert.That(player.hasIsInFtue, Is.False);
        });
    }

    [Test]
    [Description("Без затравки (Shared Online) fan-out остаётся прежним ДО ЗНАЧЕНИЯ: 0/0/0 и тег FTUE.")]
    public void WithoutSeed_LifecycleFanOutIsUnchanged()
    {
        // With no arguments, both the seed provider and the reward callback are null, which is the
        // Shared Online case.
        var processor = CreateSeededProcessor();
        var player = Tests.Helpers.PlayerSessionTestFixture.CreateBarePlayerEntity(_gameWorld.Context);

        processor.SystemsForSector(0).Lifecycle.OnConnectionAccepted(
            player,
            "Public Pilot",
            Tests.Helpers.PlayerSessionTestFixture.CreateStrizhConfig(bayCapacityScu: 6f),
            serverNowMs: 1000d);

        Assert.Multiple(() =>
        {
            // Without a seed, the wallet gets 0/0/0 and the FTUE tag is kept. These are the
            // baseline values the seeded test must differ from.
            Assert.That(player.wallet.CreditsBalance, Is.EqualTo(0L));
            Assert.That(player.wallet.CreditsReservedDeposit, Is.EqualTo(0L));
            Assert.That(player.wallet.ContractsCompletedTotal, Is.EqualTo(0));
            Assert.That(player.hasIsInFtue, Is.True);
        });
    }

    [Test]
    [Description("Провайдер затравки читается на КАЖДОМ fan-out'е: новая сессия видит ТЕКУЩЕЕ состояние, а не снимок конструирования обработчика (внешнее ревью W=2, находка 1).")]
    public void PlayerSessionSeedProvider_IsReadPerFanOut_NotSnapshottedAtConstruction()
    {
        // Провайдер меняет состояние между двумя сессиями комнаты.
        // Если бы провайдер читался один раз при проводке, вторая сессия
        // увидела бы первое значение, и эта проверка упала бы.
        var current = new Personal.PlayerSessionSeed(
            CreditsBalance: 100,
            CreditsReservedDeposit: 0,
            ContractsCompletedTotal: 1,
            FtueCompleted: false);
        // The lambda captures the local variable current itself, not its value at this point.
        // Reassigning current later changes what the provider returns without rebuilding the
        // processor.
        var processor = CreateSeededProcessor(() => current);
        // The same lifecycle instance serves both sessions. A different result for the second
        // entity can therefore come only from the provider being called again.
        var lifecycle = processor.SystemsForSector(0).Lifecycle;

        var first = Tests.Helpers.PlayerSessionTestFixture.CreateBarePlayerEntity(_gameWorld.Context);
        lifecycle.OnConnectionAccepted(
            first,
            "Pilot",
            Tests.Helpers.PlayerSessionTestFixture.CreateStrizhConfig(bayCapacityScu: 6f),
            serverNowMs: 1000d);
        Assert.That(first.wallet.CreditsBalance, Is.EqualTo(100L));

        // Состояние изменилось между двумя fan-out'ами комнаты.
        current = new Personal.PlayerSessionSeed(
            CreditsBalance: 480,
            CreditsReservedDeposit: 0,
            ContractsCompletedTotal: 2,
            FtueCompleted: true);
        var second = Tests.Helpers.PlayerSessionTestFixture.CreateBarePlayerEntity(_gameWorld.Context);
        lifecycle.OnConnectionAccepted(
            second,
            "Pilot",
            Tests.Helpers.PlayerSessionTestFixture.CreateStrizhConfig(bayCapacityScu: 6f),
            serverNowMs: 2000d);

        Assert.Multiple(() =>
        {
            Assert.That(second.wallet.CreditsBalance, Is.EqualTo(480L),
                "затравка вычислена в момент создания entity, а не заморожена при конструировании");
            Assert.That(second.wallet.ContractsCompletedTotal, Is.EqualTo(2));
            // The second seed has FtueCompleted: true, so the tag must be gone even though the
            // first session kept it.
            Assert.That(second.hasIsInFtue, Is.False);
        });
    }

    [Test]
    [Description("Durable-момент награды доезжает до системы завершения контракта комнаты.")]
    public void ContractRewardDurableMoment_ReachesCompleteSystemOfTheRoom()
    {
        Tests.Helpers.SectorAddressTestFixture.WithSector(_gameWorld.Context, 1);
        GameEntity? recorded = null;
        // The callback only records the entity it receives. A null recorded value afterwards means
        // completion never invoked it.
        var processor = CreateSeededProcessor(durableMoment: entity => recorded = entity);
        var player = CreatePlayerWithActiveContract();
        player.activeContract.RemainingGameTimeS = 900d;

        // Док фиксируется ContractLifecycleSystem, завершение — системой
        // завершения контракта комнаты.
        processor.SystemsForSector(0).ContractLifecycle.OnDocked(player, serverNowMs: 1000d);

        // Complete must be reached through the same processor so that it carries the callback
        // wired by the constructor.
        var completeSystem = processor.SystemsForSector(0).Complete;
        completeSystem.ProcessSingle(player, contractId: 42u, serverNowMs: 1000d);

        Assert.Multiple(() =>
        {
            // SameAs checks reference identity, so the callback must receive this exact player
            // entity, not an equal copy.
            Assert.That(recorded, Is.SameAs(player),
                "без проводки durable-момент не вызовется вовсе");
            Assert.That(player.wallet.CreditsBalance, Is.EqualTo(380L));
        });
    }

    [Test]
    [Description("Без durable-момента (Shared Online) завершение контракта проходит как прежде.")]
    public void WithoutDurableMoment_ContractCompletionStillSucceeds()
    {
        Tests.Helpers.SectorAddressTestFixture.WithSector(_gameWorld.Context, 1);
        var processor = CreateSeededProcessor();
        var player = CreatePlayerWithActiveContract();
        player.activeContract.RemainingGameTimeS = 900d;

        // Док фиксируется ContractLifecycleSystem, завершение — системой
        // завершения контракта комнаты.
        processor.SystemsForSector(0).ContractLifecycle.OnDocked(player, serverNowMs: 1000d);

        // With a null callback, completion must neither throw nor skip the payout, so the balance
        // still reaches 380.
        Assert.DoesNotThrow(() => processor.SystemsForSector(0).Complete.ProcessSingle(
            player, contractId: 42u, serverNowMs: 1000d));
        Assert.That(player.wallet.CreditsBalance, Is.EqualTo(380L));
    }
}
