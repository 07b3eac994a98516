/*
 * Exercises the ship-service flow through the network processor in four scenarios: build a quote,
 * queue a confirm, then advance the game loop so the confirm runs in a later tick. Each test
 * builds its own stack, connects a client, docks it, empties its fuel and then quotes, so the
 * first purchase is always 6,000 kg for 1,500 credits. Afterwards the tests compare the result,
 * ECS wallet and mass, store checkpoint, fleet ledger and personal document. A replay of an
 * applied quote must return Duplicate, and any refusal must leave the FivePlaces snapshot
 * unchanged.
 */
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Сетевой обработчик услуг «У станции», end-to-end через конвейер приёма: запрос доходит до
/// <see cref="MessageProcessor"/>, операция ставится в очередь и исполняется в такте
/// <see cref="NetworkGameLoop"/>.
/// </summary>
public sealed partial class F2ShipServiceHandlerTests
{
    /// <summary>Успех: один commit, пять мест согласны бит-в-бит, проекция снимка несёт массу.</summary>
    [Test]
    public async Task AppliedOneCommit()
    {
        CreateStack();
        SaveFleet();
        var (c, ship) = await Connect();
        // Later timestamps are offsets from this base (+100, +10, +33, +66, +99), so each Tick
        // moves time forward.
        var now = Now() + 1000;
        Tick(now);
        var docked = Dock(c, ship, now + 100, Aurora.Id);
        SetFuel(c, 0.0, docked + 10);
        // The commit count is captured before the confirm so that the assertion below can require
        // exactly one more commit.
        var commits = _personal.Commits;
        var massBefore = ship.mass.Mass_kg;

        // With an empty tank the quote is 6,000 kg for 1,500 credits, which is 0.25 credits per
        // kg, and it carries operation number 1 because no service has run yet.
        var quote = _processor.BuildShipServiceQuote(c, F2ServiceKind.Fuel);
        Assert.That(quote.Ok, Is.True, quote.Reason);
        Assert.That((quote.OperationNumber, quote.Lines.Single().Units, quote.TotalCredits),
            Is.EqualTo((1UL, 6_000UL, 1_500L)), "Спутник с пустым баком: 6 000 кг за 1 500 ₵");
        // Queueing does not apply the confirm, so one confirm stays pending until the tick below
        // drains it.
        _processor.QueueShipServiceConfirm(c, Confirm(c, quote, 1));
        Assert.That(_processor.PendingShipServiceCount(c.ClientId), Is.EqualTo(1));

        Tick(docked + 33);
        var result = _processor.LastShipServiceResult(c.ClientId);
        var key = Key(c);
        var stored = _store.Checkpoint(key);
        var state = ship.ownedFleet!.State;
        Assert.Multiple(() =>
        {
            Assert.That(result.Status, Is.EqualTo(ShipServiceStatus.Applied), result.Reason);
            // Credits is the starting balance, so each place that holds money must show it reduced
            // by exactly the 1,500 from the quote.
            Assert.That(result.CreditsAfter, Is.EqualTo(Credits - 1_500));
            Assert.That(_personal.Commits, Is.EqualTo(commits + 1), "ровно один commit");
            Assert.That(ship.wallet.CreditsBalance, Is.EqualTo(Credits - 1_500), "кошелёк ECS");
            Assert.That(stored.Governor.resourceMassKg[0].massKg, Is.EqualTo(6_000), "запас в store");
            Assert.That(stored.Governor.serviceReceiptSequence, Is.EqualTo(1));
            Assert.That(stored.Governor.cumulativeServiceInputs.fuelKgByResource[0].massKg,
                Is.EqualTo(6_000));
            // The ledger high-water equals the last applied operation number, so it is 1 after
            // this first purchase.
            Assert.That(state.ServiceLedger.HighWater, Is.EqualTo(1UL), "high-water = N");
            Assert.That(state.ServiceLedger.Receipts.Single().Digest, Is.EqualTo(quote.Digest));
            Assert.That(state.Ship(Primary).F2!.CanonicalJson(), Is.EqualTo(Node(c)),
                "узел f2 парка в ECS = store");
            Assert.That(_personal.Fleet!.Ship(Primary).F2!.CanonicalJson(), Is.EqualTo(Node(c)),
                "документ Personal = store");
            Assert.That(_personal.Fleet.ServiceLedger.HighWater, Is.EqualTo(1UL), "журнал в документе");
            Assert.That(_personal.Credits, Is.EqualTo(Credits - 1_500), "кошелёк в документе");
            Assert.That(result.Receipt!.TotalCredits, Is.EqualTo(1500));
            // Mass is a float, so it is compared within a tolerance; it must rise by the purchased
            // 6,000 kg.
            Assert.That(ship.mass.Mass_kg - massBefore, Is.EqualTo(6_000f).Within(0.01f),
                "масса сущности выросла ровно на купленные кг");
        });

        // Clearing the capture keeps only snapshots from this flush, and Last selects the newest
        // entry for this client's entity.
        _sent.Clear();
        await _loop.FlushFilteredSnapshotsForTest();
        var entity = _sent.Where(s => s.Endpoint.Equals(c.Endpoint) && s.Message.WorldSnapshot is not null)
            .SelectMany(s => s.Message.WorldSnapshot!.Entities)
            .Last(e => e.EntityId == c.EntityId);
        Assert.That(entity.Mass.MassKg, Is.EqualTo(ship.mass.Mass_kg).Within(0.01f),
            "снимок несёт массу владельца A4");
        // This snapshot taken after the apply is the baseline that the replay below must not
        // change.
        var five = FivePlaces(c, ship);

        // The same quote under request id 2 is expected to return Duplicate, not a second charge.
        _processor.QueueShipServiceConfirm(c, Confirm(c, quote, 2));
        Tick(docked + 66);
        Assert.That(_processor.LastShipServiceResult(c.ClientId).Status,
            Is.EqualTo(ShipServiceStatus.Duplicate));
        Assert.That(FivePlaces(c, ship), Is.EqualTo(five), "повтор ничего не меняет");
    }

    /// <summary>
    /// Отказ записи: <c>save_failed</c>, пять мест бит-в-бит, версия записи та же, масса прежняя;
    /// повтор после восстановления записи исполняется.
    /// </summary>
    [Test]
    public async Task SaveFailedLeavesAllFive()
    {
        CreateStack();
        SaveFleet();
        var (c, ship) = await Connect();
        var now = Now() + 1000;
        Tick(now);
        var docked = Dock(c, ship, now + 100, Aurora.Id);
        SetFuel(c, 0.0, docked + 10);
        var quote = _processor.BuildShipServiceQuote(c, F2ServiceKind.Fuel);
        // State, store version and mass are captured before the confirm so the refusal can be
        // checked bit for bit.
        var before = FivePlaces(c, ship);
        var version = _store.StateVersion(Key(c));
        var mass = ship.mass.Mass_kg;

        // One commit is set to fail; the second confirm below succeeds, so the test relies on this
        // failure being used up by the first attempt.
        _personal.FailCommits = 1;
        _processor.QueueShipServiceConfirm(c, Confirm(c, quote, 1));
        Tick(docked + 33);
        var result = _processor.LastShipServiceResult(c.ClientId);
        Assert.Multiple(() =>
        {
            Assert.That((result.Status, result.Reason),
                Is.EqualTo((ShipServiceStatus.Refused, ShipServiceReason.SaveFailed)));
            Assert.That(FivePlaces(c, ship), Is.EqualTo(before), "пять мест бит-в-бит");
            // An unchanged state version shows that the failed commit wrote nothing to the store.
            Assert.That(_store.StateVersion(Key(c)), Is.EqualTo(version), "версия записи не тронута");
            Assert.That(ship.mass.Mass_kg, Is.EqualTo(mass), "масса прежняя");
        });

        // Retrying the same quote after the failure is applied, so a refused operation number
        // stays free for reuse.
        _processor.QueueShipServiceConfirm(c, Confirm(c, quote, 2));
        Tick(docked + 66);
        Assert.That(_processor.LastShipServiceResult(c.ClientId).Status,
            Is.EqualTo(ShipServiceStatus.Applied), "повтор после восстановления записи исполняется");
    }

    /// <summary>
    /// Публичный сервер без записи документа: без денег — <c>insufficient_funds</c>, с деньгами
    /// услуга исполняется, журнал живёт в памяти сеанса.
    /// </summary>
    [Test]
    public async Task PublicNoStore()
    {
        // No personal document is kept here, yet the store checkpoint below still gets the fuel,
        // and the ledger lives only in the fleet state in memory.
        CreateStack(personal: false);
        var (c, ship) = await Connect();
        var now = Now() + 1000;
        Tick(now);
        var docked = Dock(c, ship, now + 100, Aurora.Id);
        SetFuel(c, 0.0, docked + 10);

        // The starting wallet here is expected to be too small for the 1,500-credit quote.
        Assert.That(_processor.BuildShipServiceQuote(c, F2ServiceKind.Fuel).Reason,
            Is.EqualTo(F2ServiceReason.InsufficientFunds));
        // 2,000 credits covers the 1,500 charge and leaves the 500 asserted below.
        ship.ReplaceWallet(2_000, 0, 0);
        var quote = _processor.BuildShipServiceQuote(c, F2ServiceKind.Fuel);
        Assert.That((quote.Ok, quote.Lines.Single().Units, quote.TotalCredits),
            Is.EqualTo((true, 6_000UL, 1_500L)));
        _processor.QueueShipServiceConfirm(c, Confirm(c, quote, 1));
        Tick(docked + 33);
        var result = _processor.LastShipServiceResult(c.ClientId);
        Assert.Multiple(() =>
        {
            Assert.That(result.Status, Is.EqualTo(ShipServiceStatus.Applied), result.Reason);
            Assert.That(ship.wallet.CreditsBalance, Is.EqualTo(500));
            Assert.That(_store.Checkpoint(Key(c)).Governor.resourceMassKg[0].massKg, Is.EqualTo(6_000));
            Assert.That(ship.ownedFleet!.State.ServiceLedger.HighWater, Is.EqualTo(1UL),
                "журнал в памяти сеанса");
        });

        _processor.QueueShipServiceConfirm(c, Confirm(c, quote, 2));
        Tick(docked + 66);
        Assert.That(_processor.LastShipServiceResult(c.ClientId).Status,
            Is.EqualTo(ShipServiceStatus.Duplicate));
    }

    /// <summary>
    /// Дубликат до забора: прежняя квитанция без постановки в очередь, пять мест бит-в-бит;
    /// занятый номер с другим digest — конфликт; неизвестный номер 3 — unknown; устаревший
    /// контекст — stale_context.
    /// </summary>
    [Test]
    public async Task DuplicateBeforeFence()
    {
        CreateStack();
        SaveFleet();
        var (c, ship) = await Connect();
        var now = Now() + 1000;
        Tick(now);
        var docked = Dock(c, ship, now + 100, Aurora.Id);
        SetFuel(c, 0.0, docked + 10);
        var quote = _processor.BuildShipServiceQuote(c, F2ServiceKind.Fuel);
        var digest = quote.Digest;
        // The context is cloned before the apply so that a derived copy can be reused later for
        // the stale case.
        var ctx = c.ControlContext.Clone();
        _processor.QueueShipServiceConfirm(c, Confirm(c, quote, 1));
        Tick(docked + 33);
        Assert.That(_processor.LastShipServiceResult(c.ClientId).Status,
            Is.EqualTo(ShipServiceStatus.Applied));
        var after = FivePlaces(c, ship);

        // This context is one version ahead of the pre-apply context; the replay is still answered
        // as Duplicate, so duplicate detection comes before any context check.
        var fresh = ctx.Clone();
        fresh.Version += 1;
        _processor.QueueShipServiceConfirm(c, Confirm(c, quote, 2, fresh));
        // The result is read without a tick, so a duplicate is answered when it is queued.
        var replay = _processor.LastShipServiceResult(c.ClientId);
        Assert.Multiple(() =>
        {
            Assert.That(replay.Status, Is.EqualTo(ShipServiceStatus.Duplicate));
            Assert.That(replay.RequestId, Is.EqualTo(2UL));
            Assert.That(replay.Receipt!.Digest, Is.EqualTo(digest));
            Assert.That(_processor.PendingShipServiceCount(c.ClientId), Is.Zero, "повтор не ставится в очередь");
            Assert.That(FivePlaces(c, ship), Is.EqualTo(after));
            // The direct replay uses request 3 and operation 1 with the applied digest and is
            // expected to succeed with Duplicate.
            Assert.That(_processor.TryReplayShipService(c, 3, 1, digest, out var again) && again!.Status == ShipServiceStatus.Duplicate,
                Is.True, "прямой повтор до забора");
            // Same operation number with a different digest is not treated as a replay.
            Assert.That(_processor.TryReplayShipService(c, 3, 1, new string('0', 64), out _),
                Is.False, "другой digest — не повтор");
        });
        // After operation 1 is applied, the next quote of any kind gets number 2.
        Assert.That(_processor.BuildShipServiceQuote(c, F2ServiceKind.Charge).OperationNumber,
            Is.EqualTo(2UL), "quote после исполнения — следующий номер");
        // Operation 1 is already used with another digest, so this confirm is expected to be
        // refused as a conflict in the next tick.
        var conflict = new ShipServiceConfirm
        {
            RequestId = 4,
            OperationNumber = 1,
            QuoteDigest = new string('a', 64),
            Kind = F2ServiceKind.Charge,
            Context = c.ControlContext.Clone(),
        };
        _processor.QueueShipServiceConfirm(c, conflict);
        Tick(docked + 66);
        Assert.That(_processor.LastShipServiceResult(c.ClientId).Reason,
            Is.EqualTo(ShipServiceReason.OperationConflict));

        // The next expected number is 2, so number 3 is refused as unknown.
        var unknown = new ShipServiceConfirm
        {
            RequestId = 5,
            OperationNumber = 3,
            QuoteDigest = new string('b', 64),
            Kind = F2ServiceKind.Charge,
            Context = c.ControlContext.Clone(),
        };
        _processor.QueueShipServiceConfirm(c, unknown);
        Tick(docked + 99);
        Assert.That(_processor.LastShipServiceResult(c.ClientId).Reason,
            Is.EqualTo(ShipServiceReason.OperationUnknown));

        // Устаревший контекст: stale_context, не конфликт.
        var staleCtx = new ShipServiceConfirm
        {
            RequestId = 6,
            OperationNumber = 2,
            QuoteDigest = new string('c', 64),
            Kind = F2ServiceKind.Charge,
            Context = fresh,
        };
        // The context that passed the earlier duplicate check is refused here as stale for new
        // operation 2, and the result is ready without a tick.
        _processor.QueueShipServiceConfirm(c, staleCtx);
        Assert.That((_processor.LastShipServiceResult(c.ClientId).RequestId,
                _processor.LastShipServiceResult(c.ClientId).Reason),
            Is.EqualTo((6UL, ShipServiceReason.StaleContext)));
        // None of the three refusals may change the state captured after the apply.
        Assert.That(FivePlaces(c, ship), Is.EqualTo(after), "отказы ничего не меняют");
    }
}
