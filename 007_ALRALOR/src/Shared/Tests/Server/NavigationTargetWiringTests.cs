/*
 * These tests drive the server's message processor end to end, from contract acceptance through
 * undocking. Each builds a docked player entity with contract cards and registers an accepted
 * loopback connection for it. It then accepts a contract or sets a target, requests undock, and
 * ticks docking at 10000 ms and again at 12000 ms. The first tick must leave the player in
 * Undocking and the second in flight (the first test checks only the first). The ship's rotation
 * is then compared with an atan2 angle either toward the target or away from the home station. The
 * UndockHeading result is checked on the location context and in the session snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Entitas;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
///     Выбор цели навигации доходит до выхода из отстыковки: нос корабля поворачивается к цели,
///     а результат наведения попадает в состояние локации и снимок сессии.
/// </summary>
[TestFixture]
public class NavigationTargetWiringTests
{
    /// <summary>
    ///     Явный сетевой выбор цели после принятия заказа применяется на выходе из отстыковки:
    ///     нос на проект или станцию заказа; без цели — прочь от станции, результата наведения нет.
    /// </summary>
    [TestCase(TargetKind.Project)]
    [TestCase(TargetKind.Contract)]
    [TestCase(TargetKind.None)]
    public async Task ExplicitSelectionAfterAccept_IsUsedAtExit_InSingleWorldMode(TargetKind selected)
    {
        // A single twin-sector configuration feeds both the restoration catalog and the world, so
        // the first catalog project is a project in sector 1 that the player can track.
        var config = GalaxyTestFixtures.TwinSector();
        var catalog = RestorationCatalog.Build([config.Sector]);
        var project = catalog.All.First();
        var world = new GameWorld(config, 1f / 30f, false);
        try
        {
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance);
            var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            // This single-world processor gets the personal-profile flag and the catalog. The
            // shared-profile test below builds the same processor without the personal flag and
            // expects no nose turn toward a project.
            var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, connections, world,
                udp, false, 4096, isPersonalProfile: true, restorationCatalog: catalog);

            var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(world.Context, new StationAddress(1, 1),
                [PlayerSessionTestFixture.MakeFtueStarterCard()]);
            player.AddPlayerOwned(1);
            player.AddTransform2D(Vector2.Zero, 0f);
            player.AddVelocity(Vector2.Zero, 0f);
            player.AddMomentum(Vector2.Zero, 0f);
            player.AddDockingLock();
            // The player carries one restoration entry for the catalog project, and
            // CurrentProjectId points at it. After acceptance the current target is expected to be
            // the project rather than the contract.
            player.AddRestorationProjects([RestorationTestData.PlayerEntry(project.ProjectId,
                    "test_object", RestorationObjectKind.Station,
                    0)],
                0);
            player.restorationProjects.CurrentProjectId = project.ProjectId;

            var endpoint = new IPEndPoint(IPAddress.Loopback, 12345);
            var connection = connections.UpdateClient(endpoint);
            connection.IsAccepted = true;
            // The connection is tied to the entity by creationIndex + 1. The Connect helper at the
            // bottom uses the same formula.
            connection.EntityId = (uint)(player.creationIndex + 1);
            // Contract id 42 is the value later expected in ContractId. The request only queues
            // work; nothing changes until Execute runs on the next line.
            processor.AcceptSystem.EnqueueRequest(player, 42u, 1, 1000);
            processor.AcceptSystem.Execute();
            Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.Project));

            // Undock is queued directly on the docking system here instead of through a network
            // message, which the multi-sector test uses.
            processor.Docking.EnqueueUndockRequest(connection.ClientId, player);
            // At 10000 ms the player is only Undocking and UndockHeading is still null, so the
            // heading result is not computed at the start of undocking.
            processor.TickDocking(10000);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Undocking));
            Assert.That(player.locationContext.UndockHeading, Is.Null);

            // The target is chosen while the ship is already undocking, between the two docking
            // ticks. The TargetKind value is cast straight to the proto enum, which relies on the
            // two enums sharing numeric values. ProjectId and ContractId are zero for kinds that
            // do not use them.
            await processor.ProcessMessage(new ClientMessageProto
            {
                SelectTarget = new SelectTargetRequestProto
                {
                    Kind = (TargetKindProto)selected,
                    ProjectId = selected == TargetKind.Project ? project.ProjectId : 0,
                    ContractId = (uint)(selected == TargetKind.Contract
                        ? 42
                        : 0)
                }
            }.ToByteArray(), endpoint);
            // UpdateAsync applies the queued SelectTarget before the exit tick. Without it the old
            // Project target would still be in place at exit.
            await processor.UpdateAsync();
            // The 12000 ms tick is the exit from undocking. EnteredStateAtMs is later expected to
            // equal this timestamp.
            processor.TickDocking(12000);

            var exit = player.transform2D.Position;
            var stations = world.Context.GetEntities(GameMatcher.StationConfig);
            // The reference point is the project position for Project, station 2 for Contract, and
            // the home station 1 for None.
            var position = selected == TargetKind.Project
                ? project.Position
                : stations.Single(entity => entity.stationConfig.Id == (selected == TargetKind.Contract ? 2 : 1))
                    .stationConfig.Position;
            // For None the angle runs from the station to the exit point (nose away). Otherwise it
            // runs from the exit point to the target. For example, exit (0,0) and target (0,10)
            // give atan2(10,0) = π/2.
            var expected = selected == TargetKind.None
                ? MathF.Atan2(exit.Y - position.Y, exit.X - position.X)
                : MathF.Atan2(position.Y - exit.Y, position.X - exit.X);
            Assert.That(player.transform2D.Rotation, Is.EqualTo(expected).Within(1e-6));
            Assert.That(player.currentTarget.Kind, Is.EqualTo(selected));
            // Both sides are compared as int because the snapshot exposes the proto enum rather
            // than TargetKind.
            Assert.That((int)PlayerSessionSerializer.CreatePlayerSessionSnapshot(player).CurrentTarget.Kind,
                Is.EqualTo((int)selected));

            var result = player.locationContext.UndockHeading;
            // With no target, the heading result must stay null and the test ends here. The
            // snapshot and component checks that follow apply only to Project and Contract.
            if (selected == TargetKind.None)
            {
                Assert.That(result, Is.Null);
                return;
            }

            Assert.That(result, Is.Not.Null);
            Assert.That(result!.Kind, Is.EqualTo(selected));
            Assert.That(result.ProjectId, Is.EqualTo(selected == TargetKind.Project ? project.ProjectId : 0));
            Assert.That(result.ContractId, Is.EqualTo(selected == TargetKind.Contract ? 42u : 0u));
            // Source sector is 1 and there is no jump point, because in this single-world case the
            // target lies in the ship's own sector.
            Assert.That(result.SourceSectorId, Is.EqualTo(1));
            Assert.That(result.ViaJumpPointId, Is.Null);
            Assert.That(result.Position.X, Is.EqualTo(position.X));
            Assert.That(result.Position.Y, Is.EqualTo(position.Y));
            Assert.That(player.locationContext.EnteredStateAtMs, Is.EqualTo(12000));

            // Результат — снимок применённой цели: смена компонента его не трогает (ADR-016/017).
            player.ReplaceCurrentTarget(TargetKind.None, 0);
            Assert.That(result.Kind, Is.EqualTo(selected),
                "Снимок применённой цели не меняется вместе с компонентом.");
        }
        finally
        {
            world.TearDown();
        }
    }

    /// <summary>
    ///     Принятый заказ проходит через снимок сессии и отстыковку в обоих профилях: при открытом
    ///     пути нос на станцию-цель или точку прыжка, иначе — прочь от станции без результата наведения.
    /// </summary>
    /// <param name="personal">Профиль: личный или разделяемый мир.</param>
    /// <param name="sectorId">Сектор, где стоит корабль.</param>
    /// <param name="remoteTarget">Станция-цель в другом секторе (путь через точку прыжка).</param>
    /// <param name="gatesAllOpen">Все ворота открыты.</param>
    /// <param name="wrecked">Сектор сценария разрушен.</param>
    [TestCase(true, 1, false)]
    [TestCase(true, 2, false)]
    [TestCase(true, 2, true)]
    [TestCase(false, 2, false)]
    [TestCase(false, 2, true)]
    [TestCase(true, 2, true, false, true)]
    [TestCase(true, 2, true, true, true)]
    [TestCase(false, 2, true, false, true)]
    [TestCase(false, 2, true, true, true)]
    public async Task AcceptedContract_TravelsThroughSnapshotAndUndockFactory(bool personal,
        int sectorId, bool remoteTarget, bool gatesAllOpen = false, bool wrecked = false)
    {
        // The configurations are keyed by sector id, as configs[sectorId] below shows. Clearing
        // restoration objects leaves no project to target. The second station entry is moved to
        // (-9000, -sectorId·13000), e.g. (-9000, -26000) in sector 2.
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        foreach (var config in configs.Values)
        {
            config.Sector.RestorationObjects = [];
            config.Sector.Stations[1].Position = new Vector2(-9000f, -config.Sector.SectorId * 13000);
        }

        // Wreck is applied only to the sector the ship sits in, which controls whether a path to
        // the target counts as open.
        if (wrecked)
            GalaxyTestFixtures.Wreck(configs[sectorId]);

        var manager = new GameWorldManager(GalaxyTestFixtures.TwinManifest(), configs, 1f / 30f, false, false);
        try
        {
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance);
            var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            // The processor gets manager.StartWorld instead of a fixed world, plus the
            // personal-profile and gatesAllOpen flags from the test case.
            var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, connections,
                manager.StartWorld, udp, worldManager: manager, isPersonalProfile: personal,
                gatesAllOpen: gatesAllOpen);
            var world = manager.Worlds[sectorId];

            var station = new StationAddress(sectorId, 1);
            // For a remote target, 3 - sectorId swaps sector 1 and sector 2, so the destination is
            // station 2 in the other sector. Otherwise it is station 2 in the same sector.
            var target = new StationAddress(remoteTarget ? 3 - sectorId : sectorId, 2);
            var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(
                world.Context, station,
                [PlayerSessionTestFixture.MakeFtueStarterCard(origin: station, destination: target)]);
            player.AddShipConfig(ShipCatalog.ResolveDefault());
            player.AddPlayerOwned(1);
            player.AddTransform2D(Vector2.Zero, 0f);
            player.AddVelocity(Vector2.Zero, 0f);
            player.AddMomentum(Vector2.Zero, 0f);
            player.AddDockingLock();

            var endpoint = new IPEndPoint(IPAddress.Loopback, 12345);
            var connection = connections.UpdateClient(endpoint);
            connection.IsAccepted = true;
            connection.EntityId = (uint)(player.creationIndex + 1);
            // SectorId is set so that messages from this endpoint are handled by this sector's
            // systems, the same ones fetched by SystemsForSector below.
            connection.SectorId = sectorId;
            var systems = processor.SystemsForSector(sectorId);
            systems.Accept.EnqueueRequest(player, 42u, 1, 1000);
            systems.Accept.Execute();
            // Only hasActiveContract is checked after acceptance. The snapshot assertions that
            // follow check that the contract reached the current target in both profiles.
            Assert.That(player.hasActiveContract, Is.True);

            // ADR-021: снимок несёт выбор в обоих профилях.
            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);
            Assert.That(snapshot.CurrentTarget.Kind, Is.EqualTo(TargetKindProto.TargetKindContract),
                $"personal={personal}: принятый заказ — цель в обоих профилях");
            Assert.That(snapshot.CurrentTarget.ContractId, Is.EqualTo(42u));
            // Here undock goes through a network UndockRequest, which only takes effect after
            // UpdateAsync. The two docking ticks then move the state to Undocking and then
            // InFlight.
            await processor.ProcessMessage(new ClientMessageProto { UndockRequest = new UndockRequestProto() }
                .ToByteArray(), endpoint);
            await processor.UpdateAsync();
            processor.TickDocking(10000);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.Undocking));
            processor.TickDocking(12000);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight));

            var stationConfig = world.Context
                .GetEntities(GameMatcher.StationConfig).Single(entity => entity.stationConfig.Id == station.StationId)
                .stationConfig;
            var exit = player.transform2D.Position;
            // Despite its name, this variable holds a position. For a remote target it is jump
            // point 1 in the ship's sector; otherwise it is the destination station in the same
            // sector.
            var targetStationConfig = remoteTarget
                ? world.Context.GetEntities(GameMatcher.JumpPoint)
                    .Single(entity => entity.jumpPoint.JumpPointId == 1).jumpPoint.Position
                : world.Context.GetEntities(GameMatcher.StationConfig)
                    .Single(entity => entity.stationConfig.Id == target.StationId)
                    .stationConfig.Position;
            // The path counts as open unless the sector is wrecked with gates closed. Case
            // (true,2,true,false,true) is closed, while (true,2,true,true,true) is open because
            // gatesAllOpen overrides the wreck.
            var targetOpen = !wrecked || gatesAllOpen;
            var expectedRotation = targetOpen
                ? MathF.Atan2(targetStationConfig.Y - exit.Y, targetStationConfig.X - exit.X)
                : MathF.Atan2(exit.Y - stationConfig.Position.Y, exit.X - stationConfig.Position.X);
            Assert.That(player.transform2D.Rotation, Is.EqualTo(expectedRotation).Within(1e-6));
            // Whatever the heading, the exit point lies UndockExitDistance_m from the home
            // station, within one centimetre.
            Assert.That((exit - stationConfig.Position).Magnitude,
                Is.EqualTo(stationConfig.UndockExitDistance_m).Within(1e-2));
            // The contract stays the current target even when no heading result is produced.
            Assert.That(player.currentTarget.ContractId, Is.EqualTo(42u));

            var result = player.locationContext.UndockHeading;
            if (targetOpen)
            {
                Assert.That(result, Is.Not.Null);
                Assert.That(result!.Kind, Is.EqualTo(TargetKind.Contract));
                Assert.That(result.ContractId, Is.EqualTo(42u));
                Assert.That(result.SourceSectorId, Is.EqualTo(sectorId));
                Assert.That(result.Position.X, Is.EqualTo(targetStationConfig.X));
                Assert.That(result.Position.Y, Is.EqualTo(targetStationConfig.Y));
                // ViaJumpPointId is 1 only when the target sits in the other sector. It is null
                // for a same-sector destination.
                Assert.That(result.ViaJumpPointId, Is.EqualTo(remoteTarget ? (int?)1 : null));
                Assert.That(player.locationContext.EnteredStateAtMs, Is.EqualTo(12000));
                // Результат наведения уходит клиенту в снимке сессии в обоих профилях.
                var published = PlayerSessionSerializer.CreatePlayerSessionSnapshot(player).UndockHeadingResult;
                Assert.That(published, Is.Not.Null, "результат наведения уходит клиенту в обоих профилях");
                Assert.That(published!.Target.ContractId, Is.EqualTo(42u));
            }
            else
            {
                Assert.That(result, Is.Null, "Без открытого пути успешного наведения нет.");
            }
        }
        finally
        {
            manager.TearDown();
        }
    }

    /// <summary>Разделяемый профиль с целью-проектом: прежняя отстыковка, нос прочь от станции, снимок результата пуст.</summary>
    [Test]
    public void SharedProfile_ProjectTarget_DoesNotTurnNose()
    {
        var config = GalaxyTestFixtures.TwinSector();
        var catalog = RestorationCatalog.Build([config.Sector]);
        var project = catalog.All.First();
        var world = new GameWorld(config, 1f / 30f, false);
        try
        {
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance);
            var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            // isPersonalProfile is not passed here, and the test treats this processor as the
            // shared profile.
            var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, connections, world,
                udp, false, 4096, restorationCatalog: catalog);

            // The player has no contract cards; the project target is assigned directly rather
            // than by accepting anything.
            var player = DockedPlayer(world.Context, new StationAddress(1, 1), 1, []);
            player.AddRestorationProjects([RestorationTestData.PlayerEntry(project.ProjectId,
                    "test_object", RestorationObjectKind.Station, 0)], 0);
            player.ReplaceCurrentTarget(TargetKind.Project, project.ProjectId);
            // A null sector leaves SectorId unset, as fits this single-world setup.
            var connection = Connect(connections, player, 12345, null);

            processor.Docking.EnqueueUndockRequest(connection.ClientId, player);
            // Both ticks run back to back with no messages between them, so only the preset
            // Project target can influence the exit.
            processor.TickDocking(10000);
            processor.TickDocking(12000);
            Assert.That(player.locationContext.State, Is.EqualTo(LocationState.InFlight));

            var stationConfig = world.Context
                .GetEntities(GameMatcher.StationConfig).Single(entity => entity.stationConfig.Id == 1).stationConfig;
            var exit = player.transform2D.Position;
            // The expected angle runs from station to exit, the same away-from-station rule the
            // None case uses in the first test.
            Assert.That(player.transform2D.Rotation,
                Is.EqualTo(MathF.Atan2(exit.Y - stationConfig.Position.Y,
                    exit.X - stationConfig.Position.X)).Within(1e-6),
                "проект вне личного мира — нос прочь от станции, как прежде");
            Assert.That(player.locationContext.UndockHeading, Is.Null);
            Assert.That(
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(player).UndockHeadingResult, Is.Null);
        }
        finally
        {
            world.TearDown();
        }
    }

    /// <summary>
    ///     ADR-021: у двоих на одной станции выбор цели и результат наведения свои у каждого.
    ///     Первый принимает заказ и поворачивает нос к станции-цели; второй выбирает чужой заказ,
    ///     цель ему не назначается, и отстыковка у него прежняя — без полей цели в снимке.
    /// </summary>
    [Test]
    public async Task SharedProfile_TwoPlayersAtOneStation_TargetAndHeadingStayPerPlayer()
    {
        var configs = GalaxyTestFixtures.TwinSectorConfigs();
        foreach (var config in configs.Values)
        {
            config.Sector.RestorationObjects = [];
            config.Sector.Stations[1].Position = new Vector2(-9000f, -config.Sector.SectorId * 13000);
        }

        // The manager is built without the extra flag the earlier multi-sector test passes. The
        // processor below also omits the personal flag, giving the shared profile.
        var manager = new GameWorldManager(GalaxyTestFixtures.TwinManifest(), configs, 1f / 30f, false);
        try
        {
            using var udp = new UdpServer(0, NullLogger<UdpServer>.Instance);
            var connections = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            var processor = new MessageProcessor(NullLogger<MessageProcessor>.Instance, connections,
                manager.StartWorld, udp, worldManager: manager);
            var world = manager.Worlds[2];
            var from = new StationAddress(2, 1);
            var destination = new StationAddress(2, 2);
            // Both players start at station 1 of sector 2 with cards to station 2. The first card
            // uses the default contract id, which acceptance below expects to be 42; the second
            // card carries 43.
            var first = DockedPlayer(world.Context, from, 1,
                [PlayerSessionTestFixture.MakeFtueStarterCard(
                    origin: from, destination: destination)]);
            var second = DockedPlayer(world.Context, from, 2,
                [PlayerSessionTestFixture.MakeFtueStarterCard(
                    43u, from, destination)]);
            var firstEndpoint = new IPEndPoint(IPAddress.Loopback, 12345);
            var secondEndpoint = new IPEndPoint(IPAddress.Loopback, 12346);
            // The ports match the two endpoints, so messages from each endpoint resolve to the
            // right player.
            Connect(connections, first, 12345, 2);
            Connect(connections, second, 12346, 2);

            var firstSystems = processor.SystemsForSector(2);
            // Only the first player accepts contract 42; the second player never accepts anything.
            firstSystems.Accept.EnqueueRequest(first, 42u, 1, 1000);
            firstSystems.Accept.Execute();
            Assert.That(first.currentTarget.ContractId, Is.EqualTo(42u));
            Assert.That(second.hasCurrentTarget, Is.False, "принятие первого не задаёт цель второму");

            // The second player selects contract 42, which it never accepted. The assertion after
            // UpdateAsync expects this selection to be ignored.
            await processor.ProcessMessage(new ClientMessageProto
            {
                SelectTarget = new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindContract,
                    ContractId = 42u
                }
            }.ToByteArray(), secondEndpoint);

            // Both undock requests are queued before a single UpdateAsync, so both players leave
            // through the same pair of docking ticks.
            foreach (var endpoint in new[] { firstEndpoint, secondEndpoint })
            {
                await processor.ProcessMessage(new ClientMessageProto { UndockRequest = new UndockRequestProto() }
                    .ToByteArray(), endpoint);
            }
            await processor.UpdateAsync();
            Assert.That(second.hasCurrentTarget, Is.False, "чужой заказ целью второго не становится");
            processor.TickDocking(10000);
            processor.TickDocking(12000);

            var station = world.Context.GetEntities(GameMatcher.StationConfig)
                .Single(entity => entity.stationConfig.Id == from.StationId).stationConfig.Position;
            var target = world.Context.GetEntities(GameMatcher.StationConfig)
                .Single(entity => entity.stationConfig.Id == destination.StationId).stationConfig.Position;
            Assert.That(first.locationContext.State, Is.EqualTo(LocationState.InFlight));
            Assert.That(second.locationContext.State, Is.EqualTo(LocationState.InFlight));
            var firstExit = first.transform2D.Position;
            var secondExit = second.transform2D.Position;
            // The first player's nose points from its exit toward the destination station. The
            // second player's nose points from the home station outward.
            Assert.That(first.transform2D.Rotation,
                Is.EqualTo(MathF.Atan2(target.Y - firstExit.Y,
                    target.X - firstExit.X)).Within(1e-6));
            Assert.That(second.transform2D.Rotation,
                Is.EqualTo(MathF.Atan2(secondExit.Y - station.Y,
                    secondExit.X - station.X)).Within(1e-6),
                "без принятого заказа отстыковка прежняя — нос прочь от станции");

            Assert.That(first.locationContext.UndockHeading, Is.Not.Null);
            Assert.That(first.locationContext.UndockHeading!.ContractId,
                Is.EqualTo(42u));
            Assert.That(second.locationContext.UndockHeading, Is.Null);
            Assert.That(
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(second).UndockHeadingResult,
                Is.Null);
            // For the player without a contract, the snapshot carries neither a target nor a
            // heading result.
            Assert.That(
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(second).CurrentTarget, Is.Null,
                "без заказа сервер о цели ничего не сообщает");
            // The first player's target is checked again after the second player's selection,
            // showing it was not overwritten.
            Assert.That(first.currentTarget.ContractId,
                Is.EqualTo(42u));
        }
        finally
        {
            manager.TearDown();
        }
    }

    /// <summary>
    /// DockedPlayer adds the ship config, owner id, zero transform, velocity and momentum, and a
    /// docking lock. The tests then undock the entity through the docking ticks.
    /// </summary>
    private static GameEntity DockedPlayer(GameContext context, StationAddress station, int playerId,
        List<ContractCard> cards)
    {
        var player = PlayerSessionTestFixture.CreateDockedPlayerWithCards(context, station, cards);
        player.AddShipConfig(ShipCatalog.ResolveDefault());
        player.AddPlayerOwned(playerId);
        player.AddTransform2D(Vector2.Zero, 0f);
        player.AddVelocity(Vector2.Zero, 0f);
        player.AddMomentum(Vector2.Zero, 0f);
        player.AddDockingLock();
        return player;
    }

    /// <summary>
    /// Connect marks the client accepted, binds it by creationIndex + 1, and sets SectorId only
    /// when a sector is given; a null sector is used in single-world mode.
    /// </summary>
    private static ClientConnection Connect(ConnectionManager connections, GameEntity player, int port,
        int? sectorId)
    {
        var connection = connections.UpdateClient(new IPEndPoint(IPAddress.Loopback, port));
        connection.IsAccepted = true;
        connection.EntityId = (uint)(player.creationIndex + 1);
        if (sectorId.HasValue)
            connection.SectorId = sectorId.Value;
        return connection;
    }
}
