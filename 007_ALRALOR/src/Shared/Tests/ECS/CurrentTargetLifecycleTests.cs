using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Server.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Текущая цель игрока: жизненный цикл. Цель не переживает сущность,
/// на которую указывает.
///
/// Когда заказ-цель сдан или от него отказались, компонент цели не удаляется,
/// а переводится в «снята» (<c>TargetKind.None</c>) с затёртым id — так клиент
/// отличает «цель пропала» от «сервер о цели молчал». Снятие идёт через одну
/// точку <c>GameEntity.InvalidateCurrentTarget</c>, которую вызывают
/// обработчики смены связанных сущностей.
/// </summary>
[TestFixture]
public class CurrentTargetLifecycleTests
{
    private const uint HeldContractId = 42;
    private const int KnownProjectId = 7;
    private const int DestinationStationId = 2;
    private const double ServerNowMs = 1000.0;

    /// <summary>
    /// Recreated in Setup for every test, so no entity or queued request carries over between
    /// cases.
    /// </summary>
    private GameContext _context = null!;
    private RecordingClientErrorSink _sink = null!;
    private ContractCompleteSystem _complete = null!;
    private ContractAbandonSystem _abandon = null!;

    [SetUp]
    public void Setup()
    {
        _context = new GameContext();
        _sink = new RecordingClientErrorSink();
        var resolver = SectorAddressTestFixture.WithSector(_context, sectorId: 1);
        _complete = new ContractCompleteSystem(
            errorSink: _sink,
            generationStub: new ContractGenerationSystemStub(resolver, ContractOfferCatalogLoader.LoadDefault()),
            addressResolver: resolver);
        _abandon = new ContractAbandonSystem(errorSink: _sink);
    }

    [TearDown]
    public void TearDown()
    {
        _context.DestroyAllEntities();
    }

    /// <summary>
    /// Игрок в доке станции назначения с активным контрактом. Цели на нем нет —
    /// каждый кейс сам ставит нужное состояние, чтобы не связывать исходы между собой.
    /// </summary>
    private GameEntity CreatePlayerWithActiveContract()
    {
        var player = _context.CreateEntity();
        player.AddWallet(0, 0L, 0);
        player.AddCargoHold(new CargoBay
        {
            CapacityScu = 6f,
            Contents = new Dictionary<string, float> { ["potable_water"] = 4f }
        });
        player.AddLocationContext(
            LocationState.Docked,
            DestinationStationId,
            ServerNowMs);
        // The available-contracts list starts empty and expires at ServerNowMs, so any cards
        // present after completion come from the offer stub, not from this setup.
        player.AddAvailableContracts(
            SectorAddressTestFixture.Perekrestok(DestinationStationId),
            new List<ContractCard>(),
            generatedAtMs: ServerNowMs,
            lastRefreshAtMs: ServerNowMs);
        player.AddPilotIdentity("Test Pilot", Guid.NewGuid());
        // The deadline of 900 is already past at ServerNowMs 1000; the completion cases still
        // expect the contract to be removed.
        player.AddActiveContract(
            contractId: HeldContractId,
            type: "cargo",
            origin: SectorAddressTestFixture.Perekrestok(1),
            destination: SectorAddressTestFixture.Perekrestok(DestinationStationId),
            cargoTypeId: "potable_water",
            scuTotal: 4f,
            reward: 380L,
            deposit: 0L,
            deadlineGameTimeS: 900.0,
            acceptedAtGameTimeS: 0.0,
            level: "E",
            isFtueStarter: false);
        return player;
    }

    /// <summary>
    /// Сдача заказа, на который указывала цель, означает «цели нет»:
    /// вид цели становится «ничего», id мёртвого заказа стирается.
    /// </summary>
    [Test]
    public void CurrentTarget_ContractKind_BecomesNone_OnContractComplete()
    {
        var player = CreatePlayerWithActiveContract();
        player.AddCurrentTarget(TargetKind.Contract, projectId: 0, contractId: HeldContractId);
        // Completion cases call OnDocked first, matching the flow in CrossPrTodoMarkersTests;
        // abandon cases skip it.
        new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), _sink)
            .OnDocked(player, ServerNowMs);

        // Requests are only queued here; nothing changes until Execute drains the queue.
        _complete.EnqueueRequest(player, HeldContractId, ServerNowMs);
        _complete.Execute();

        Assert.That(player.hasActiveContract, Is.False, "предусловие кейса: заказ сдан");
        Assert.That(player.hasCurrentTarget, Is.True,
            "цель НЕ удаляется — клиент обязан отличать «цель снята» от «сервер о цели молчал»");
        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.None),
            "цель указывала на сданный заказ — обязана стать «снята»");
        // A contract id of 0 is how a cleared target is represented, alongside TargetKind.None.
        Assert.That(player.currentTarget.ContractId, Is.EqualTo(0u),
            "id мёртвого заказа затёрт, иначе клиент продолжит вести к нему маршрут");
    }

    /// <summary>
    /// То же при отказе от заказа: цель-контракт становится «снята».
    /// </summary>
    [Test]
    public void CurrentTarget_ContractKind_BecomesNone_OnContractAbandon()
    {
        var player = CreatePlayerWithActiveContract();
        player.AddCurrentTarget(TargetKind.Contract, projectId: 0, contractId: HeldContractId);

        _abandon.EnqueueRequest(player, HeldContractId);
        _abandon.Execute();

        Assert.That(player.hasActiveContract, Is.False, "предусловие кейса: от заказа отказались");
        Assert.That(player.hasCurrentTarget, Is.True);
        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.None));
        Assert.That(player.currentTarget.ContractId, Is.EqualTo(0u));
    }

    /// <summary>
    /// Цель указывала на проект: сдача заказа цель-проект НЕ трогает.
    /// </summary>
    [Test]
    public void CurrentTarget_ProjectKind_Untouched_OnContractComplete()
    {
        var player = CreatePlayerWithActiveContract();
        player.AddCurrentTarget(TargetKind.Project, projectId: KnownProjectId, contractId: 0u);
        new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), _sink)
            .OnDocked(player, ServerNowMs);

        _complete.EnqueueRequest(player, HeldContractId, ServerNowMs);
        _complete.Execute();

        Assert.That(player.hasActiveContract, Is.False);
        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.Project),
            "сдача заказа не касается цели-проекта");
        Assert.That(player.currentTarget.ProjectId, Is.EqualTo(KnownProjectId));
    }

    [Test]
    public void CurrentTarget_ProjectKind_Untouched_OnContractAbandon()
    {
        var player = CreatePlayerWithActiveContract();
        player.AddCurrentTarget(TargetKind.Project, projectId: KnownProjectId, contractId: 0u);

        _abandon.EnqueueRequest(player, HeldContractId);
        _abandon.Execute();

        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.Project),
            "отказ от заказа не касается цели-проекта");
        Assert.That(player.currentTarget.ProjectId, Is.EqualTo(KnownProjectId));
    }

    [Test]
    public void CurrentTarget_NoneKind_StaysNone_OnContractComplete()
    {
        var player = CreatePlayerWithActiveContract();
        // A target already set to None must survive as a component, not be removed, so the client
        // keeps receiving an explicit "cleared".
        player.AddCurrentTarget(TargetKind.None, projectId: 0, contractId: 0u);
        new ContractLifecycleSystem(_context, new SectorAddressResolver(_context), _sink)
            .OnDocked(player, ServerNowMs);

        _complete.EnqueueRequest(player, HeldContractId, ServerNowMs);
        _complete.Execute();

        Assert.That(player.hasActiveContract, Is.False);
        Assert.That(player.hasCurrentTarget, Is.True, "уже снятая цель не исчезает");
        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.None));
    }

    [Test]
    public void CurrentTarget_Absent_StaysAbsent_OnContractAbandon()
    {
        var player = CreatePlayerWithActiveContract();

        _abandon.EnqueueRequest(player, HeldContractId);
        _abandon.Execute();

        // With no target component present, abandoning must not create one.
        Assert.That(player.hasCurrentTarget, Is.False);
    }

    /// <summary>
    /// Цель указывала на другой заказ — не тот, что кончился. Снимается только
    /// цель, которая действительно указывает на ушедший контракт.
    /// </summary>
    [Test]
    public void CurrentTarget_ContractKind_OtherContractId_Untouched()
    {
        var player = CreatePlayerWithActiveContract();
        player.AddCurrentTarget(
            TargetKind.Contract,
            projectId: 0,
            contractId: HeldContractId + 100u);

        _abandon.EnqueueRequest(player, HeldContractId);
        _abandon.Execute();

        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.Contract));
        Assert.That(player.currentTarget.ContractId, Is.EqualTo(HeldContractId + 100u),
            "отзыв одного контракта не трогает цель на другой");
    }

    /// <summary>
    /// Сама точка инвалидации: возвращаемое значение различает «цель не
    /// касалась этой сущности» и «цель указывала на исчезнувшее».
    /// </summary>
    [Test]
    public void InvalidateCurrentTarget_ReportsWhetherItActed()
    {
        var player = CreatePlayerWithActiveContract();
        player.AddCurrentTarget(
            TargetKind.Contract,
            projectId: 0,
            contractId: HeldContractId);

        Assert.That(player.InvalidateCurrentTarget(
            TargetKind.Contract, projectId: 0, contractId: HeldContractId),
            Is.True, "цель указывала на исчезнувший заказ — точка обязана сообщить, что сработала");

        // The second call finds Kind None, so it returns false; the return value reports a change,
        // not a match.
        Assert.That(player.InvalidateCurrentTarget(
            TargetKind.Contract, projectId: 0, contractId: HeldContractId),
            Is.False, "повторный вызов уже ничего не меняет");
    }

    /// <summary>
    /// Вызов с видом «снята» или Unspecified ничего не снимает и возвращает false;
    /// живая цель другого вида не затирается.
    /// </summary>
    [Test]
    public void InvalidateCurrentTarget_RefusesNoneAndUnspecified_FailClosed()
    {
        var player = CreatePlayerWithActiveContract();

        player.AddCurrentTarget(
            TargetKind.Project,
            projectId: KnownProjectId,
            contractId: 0u);
        // None and Unspecified are never valid targets to invalidate, so these calls must report
        // false and leave the Project target alone.
        Assert.That(player.InvalidateCurrentTarget(TargetKind.None, projectId: 0, contractId: 0u),
            Is.False);
        Assert.That(player.InvalidateCurrentTarget(TargetKind.Unspecified, projectId: 0, contractId: 0u),
            Is.False);
        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.Project),
            "живая цель не затёрта");
    }

    /// <summary>
    /// Та же точка инвалидации обслуживает и цели-проекты: цель на проект
    /// (<c>projectId</c>) снимается ровно одним вызовом, без второй точки.
    /// </summary>
    [Test]
    public void InvalidateCurrentTarget_ProjectKind_IsTheSamePointForTask28()
    {
        var player = CreatePlayerWithActiveContract();
        player.AddCurrentTarget(TargetKind.Project, KnownProjectId, contractId: 0u);

        Assert.That(
            player.InvalidateCurrentTarget(TargetKind.Project, KnownProjectId, contractId: 0u),
            Is.True);
        Assert.That(player.currentTarget.Kind, Is.EqualTo(TargetKind.None));
        // Clearing a project target resets ProjectId to 0, the same way ContractId is reset for
        // contract targets.
        Assert.That(player.currentTarget.ProjectId, Is.EqualTo(0));
    }
}
