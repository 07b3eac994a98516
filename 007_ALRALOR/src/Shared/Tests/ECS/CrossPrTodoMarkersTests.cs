/*
 * Checks, against real systems and source text, that the cross-PR hooks exist and behave as
 * promised. The PR-6 and PR-7 tests build a fresh GameContext and set up a player entity. They
 * then drive the session and contract systems and assert on the components left behind. The
 * docking test instead finds MessageProcessor.cs through FindSourceFile, which walks up the
 * directory tree, and searches its text for required and forbidden strings. Each behavioural test
 * destroys all entities at the end; the PR-7 test does so in a finally block, so this happens even
 * when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Фикстуры на реальный код: проверяют, что cross-PR маркеры замещены
/// реализацией (PR-6, PR-7, docking #4). Жёсткая связка
/// маркер → покрывающий тест: при возврате TODO-комментария тест падает.
/// </summary>
[TestFixture]
public class CrossPrTodoMarkersTests
{
    /// <summary>
    /// Поднимается от текущей рабочей директории к корню и ищет файл
    /// (последний элемент <paramref name="subPath"/>) в раскладках:
    /// ECS/Systems/X.cs, src/shared/ECS/Systems/X.cs и src/server/Network/X.cs.
    /// </summary>
    private static string? FindSourceFile(params string[] subPath)
    {
        // The search starts at the process working directory, so whether a file is found depends
        // on where the test runner is launched.
        var dir = new DirectoryInfo(Directory.GetCurrentDirectory());
        while (dir != null)
        {
            // Only the last element of subPath becomes the file name, and the earlier elements are
            // ignored: for ("src","server","MessageProcessor.cs") this first tries
            // dir/ECS/Systems/MessageProcessor.cs.
            var candidateProto = Path.Combine(new[] { dir.FullName, "ECS", "Systems" }
                .Concat(new[] { subPath[^1] }).ToArray());
            if (File.Exists(candidateProto)) return candidateProto;
            var candidateGodot = Path.Combine(new[] { dir.FullName, "src", "shared", "ECS", "Systems" }
                .Concat(new[] { subPath[^1] }).ToArray());
            if (File.Exists(candidateGodot)) return candidateGodot;
            // The src/server/Network layout is tried only when at least two elements are passed,
            // so a bare file name never reaches the server folder.
            if (subPath.Length >= 2)
            {
                var serverProto = Path.Combine(new[] { dir.FullName, "src", "server", "Network" }
                    .Concat(new[] { subPath[^1] }).ToArray());
                if (File.Exists(serverProto)) return serverProto;
            }
            // At the filesystem root Parent is null, which ends the loop and makes the method
            // return null.
            dir = dir.Parent;
        }
        return null;
    }
    /// <summary>
    /// Контракт маркера PR-6 (sky_station_proximity): hook регистрации
    /// (через <c>Matcher.AllOf(StationConfigComponent)</c>) в
    /// SessionLifecycleSystem. Тест фиксирует что сессионный жизненный цикл
    /// создаёт StationProximityComponent, заполненный по всем станциям
    /// фикстурного сектора, итого ByStationId.Count == 3.
    /// </summary>
    [Test]
    public void CrossPrTodoMarkers_PR6Hook_InSessionLifecycleSystem()
    {
        var context = new GameContext();
        // The sector must be initialized before the lifecycle system runs, so that station config
        // entities exist for the hook to find; the fixture sector yields the three stations
        // expected below.
        SectorInitializationSystem.Initialize(context, WorldContentTestData.LoadPerekrestok());

        var lifecycle = new SessionLifecycleSystem(context);
        var player = context.CreateEntity();
        player.AddTransform2D(new Shared.Math.Vector2(0, 0), 0f);

        lifecycle.OnConnectionAccepted(
            player,
            "Test Pilot",
            PlayerSessionTestFixture.CreateStrizhConfig(bayCapacityScu: 6f),
            serverNowMs: 1000.0);

        Assert.That(player.hasStationProximity, Is.True,
            "PR-6 hook должен создать StationProximityComponent (TODO заменён реализацией)");

        Assert.That(player.stationProximity.ByStationId.Count, Is.EqualTo(3),
            "pre-populated по 3 станциям сектора через Matcher.AllOf(StationConfig)");

        context.DestroyAllEntities();
    }

    /// <summary>
    /// Контракт маркера PR-7 (spec_contracts_server): сдача заказа через
    /// ContractCompleteSystem с каталогом из ContractOfferCatalogLoader.LoadDefault
    /// снимает FTUE-флаг, начисляет награду и снимает активный контракт;
    /// пул предложений пересобирается только когда игрок в доке.
    /// </summary>
    [TestCase(LocationState.Docked)]
    [TestCase(LocationState.InFlight)]
    public void CrossPrTodoMarkers_PR7Hook_ProducesActualPoolOnlyWhileDocked(LocationState location)
    {
        var context = new GameContext();
        try
        {
            var resolver = SectorAddressTestFixture.WithSector(context, sectorId: 1);
            var clientErrorSink = new RecordingClientErrorSink();
            var player = context.CreateEntity();
            player.AddWallet(0, 0L, 0);
            player.AddCargoHold(new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { ["potable_water"] = 4f }
            });
            player.AddIsInFtue();
            // The player starts docked at station 2, the contract's destination, at time 1000.
            player.AddLocationContext(LocationState.Docked, 2, 1000);
            player.AddActiveContract(
                contractId: 42, type: "cargo", origin: new StationAddress(1, 1),
                destination: new StationAddress(1, 2), cargoTypeId: "potable_water",
                scuTotal: 4f, reward: 380L, deposit: 0,
                deadlineGameTimeS: 900, acceptedAtGameTimeS: 0, level: "E",
                isFtueStarter: true);
            // OnDocked runs while the player is still docked, before the location is switched for
            // the test case below.
            new ContractLifecycleSystem(context, resolver, clientErrorSink).OnDocked(
                player, serverNowMs: 1000);
            // Переключаем состояние ДО сдачи: пул предложений пересобирается только в доке.
            player.ReplaceLocationContext(location,
                LocationState.Docked == location ? 2 : 0, 1000, null);

            var catalog = ContractOfferCatalogLoader.LoadDefault();

            var completeSystem = new ContractCompleteSystem(
                errorSink: clientErrorSink,
                generationStub: new ContractGenerationSystemStub(resolver, catalog),
                addressResolver: resolver);
            // ProcessSingle handles contract 42 directly rather than going through a queue.
            completeSystem.ProcessSingle(player, contractId: 42, serverNowMs: 1000);

            Assert.That(player.hasIsInFtue, Is.False);
            Assert.That(player.wallet.CreditsBalance, Is.EqualTo(380L));
            Assert.That(player.hasActiveContract, Is.False);
            // The offer pool is rebuilt only in the Docked case; the InFlight case also clears the
            // station id to 0 and must end with no AvailableContracts component.
            Assert.That(player.hasAvailableContracts, Is.EqualTo(location == LocationState.Docked));
            if (location == LocationState.Docked)
            {
                // Both the card count and the steel_plate cargo type come from the default catalog
                // loaded above, so changing that catalog changes these expectations.
                Assert.That(player.availableContracts!.Cards, Has.Count.EqualTo(2));
                Assert.That(player.availableContracts!.Cards.All(card =>
                    card.CargoTypeId == "steel_plate"), Is.True);
            }
        }
        finally
        {
            context.DestroyAllEntities();
        }
    }

    /// <summary>
    /// Контракт маркера «TODO (spec_docking_server #4)»:
    /// HandleDockRequest в MessageProcessor.
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void CrossPrTodoMarkers_DockingSystemHook_InMessageProcessor()
    {
        // Three elements are passed, so the src/server/Network layout is searched as well as the
        // two ECS layouts.
        var mpPath = FindSourceFile("src", "server", "MessageProcessor.cs");
        Assert.That(mpPath, Is.Not.Null, "MessageProcessor.cs must be findable");

        // The null-forgiving operator relies on the assertion above having already stopped the
        // test when the path is null.
        var mpSource = File.ReadAllText(mpPath!);

        // These are plain text searches, so renaming the method or the queue call, or rewording
        // the marker, changes the result even if behaviour stays the same.
        Assert.That(mpSource, Does.Not.Contain("TODO (spec_docking_server #4)"),
            "TODO-маркер DockingSystem #4 должен быть замещён реализацией (И1 PR A2)");
        Assert.That(mpSource, Does.Contain("private void HandleDockRequest"),
            "Production hook: routing DockRequest реализован в MessageProcessor");
        Assert.That(mpSource, Does.Contain("Docking.EnqueueDockRequest"),
            "Hook роутит DockRequest в per-client очередь DockingSystem");
        Assert.That(mpSource, Does.Contain("MessageOneofCase.DockRequest"),
            "switch маршрутизации содержит arm DockRequest");
    }
}
