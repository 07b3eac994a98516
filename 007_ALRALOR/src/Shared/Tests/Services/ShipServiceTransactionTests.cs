/*
 * Drives ShipServiceTransaction.Apply against an in-memory progress snapshot that holds three
 * owned ships, with Pony as the active one, and checks both accepted and refused service
 * purchases. Each test builds a snapshot through Candidate and prices an operation with
 * F2ServiceQuote.Build via the fixture's Input. It then applies the quote and reads the Pony
 * checkpoint back through Node to compare governor, durability, wallet and ledger fields. Refusal
 * cases capture Json before the call, require Apply to throw InvalidOperationException, and
 * require the serialized snapshot to be unchanged. A new F2ServiceFixture is created before every
 * test, and its static Reset runs after each one.
 */
namespace ALRALOR.Shared.Tests.Services;

using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// Транзакция сервиса: списание с кошелька, запись в узел корабля и в журнал. Инварианты:
/// кошелёк только падает, отказная видимая цена ничего не меняет; bill == apply;
/// один номер исполняется один раз; Спутник и Мир бит-в-бит.
/// </summary>
[TestFixture]
public sealed class ShipServiceTransactionTests
{
    /// <summary>
    /// Instance ids of the three fleet ships. Pony is the active ship that every quote and
    /// transaction here targets; Mir and Primary are bystanders whose checkpoints are checked to
    /// stay byte-identical.
    /// </summary>
    private const string Pony = "pilot:primary:19";
    private const string Mir = "pilot:primary:18";
    private const string Primary = "pilot:primary";

    /// <summary>
    /// Assigned in SetUp before each test; the null-forgiving initializer only satisfies nullable
    /// analysis until then.
    /// </summary>
    private F2ServiceFixture _f = null!;

    [SetUp]
    public void SetUp()
    {
        _f = new F2ServiceFixture();
    }

    [TearDown]
    public void TearDown()
    {
        // Runs after each test so that the next SetUp starts from a fresh fixture.
        F2ServiceFixture.Reset();
    }

    /// <summary>
    /// Builds a snapshot whose fleet holds Primary (Sputnik package), Mir and Pony, with Pony
    /// active at control version 3. Only the Pony checkpoint, Pony health (max 900), the wallet and
    /// whether a service ledger exists vary per test. With ledger false the fleet's ServiceLedger
    /// is null, which Apply must refuse.
    /// </summary>
    private ContractProgressSnapshot Candidate(
        F2ShipCheckpointV1 pony,
        long credits = 10_000,
        long reserved = 0,
        float health = 900f,
        bool ledger = true)
    {
        // Local factory for one owned ship. PresetId follows the hull id (strizh, severin_mir,
        // otherwise the Pony preset), the pose is fixed, and the F2 data comes from the given
        // checkpoint.
        OwnedShipData Ship(
            string id,
            F2ShipProfilePackage package,
            F2ShipCheckpointV1 checkpoint,
            float hp,
            float maxHp) => new()
            {
                ShipInstanceId = id,
                HullId = package.HullId,
                PresetId = package.HullId == "strizh" ? "strizh" :
                    package.HullId == "severin_mir" ? "f1_mir_fixed" : "f1_pony_fixed",
                PresetRevision = 1,
                Pose = new PersonalShipPose(1, 0f, 0f, 0f, 0f, 0f, 0f, true, 1),
                Health = hp,
                MaxHealth = maxHp,
                F2 = F2ShipCheckpointData.From(checkpoint),
            };

        // ControlVersion 3 matches the controlVersion passed to the hand-built quotes below, so
        // the only difference in those quotes is the one each test intends.
        var fleet = new OwnedFleetData
        {
            ActiveShipInstanceId = Pony,
            ControlVersion = 3,
            RetiredShips = new List<RetiredShipData>(),
            ServiceLedger = ledger ? new F2ServiceLedger() : null,
            Ships =
            {
                Ship(Primary, _f.Sputnik, F2ServiceFixture.Checkpoint(_f.Sputnik, Primary), 1000f, 1000f),
                Ship(Mir, _f.Mir, F2ServiceFixture.Checkpoint(_f.Mir, Mir), 3000f, 3000f),
                Ship(Pony, _f.Pony, pony, health, 900f),
            },
        };

        return new ContractProgressSnapshot
        {
            CreditsBalance = credits,
            CreditsReservedDeposit = reserved,
            ContractsCompletedTotal = 1,
            Fleet = fleet,
            Session = new ContractSessionData(),
        };
    }

    /// <summary>
    /// Prices an operation for Pony from the snapshot's current state. The checkpoint is read back
    /// from the ship, free credits are balance minus reserved deposit, and health and control
    /// version come from the snapshot. Callers receive only accepted quotes, because the assertion
    /// fails the test with the quote's Reason otherwise.
    /// </summary>
    private F2ServiceQuote Quote(
        ContractProgressSnapshot c,
        F2ServiceKind kind,
        ulong number = 1,
        IReadOnlyList<string>? items = null)
    {
        // Assumes the fleet and the Pony ship exist; the null-forgiving operators perform no
        // check.
        var pony = c.Fleet!.Ship(Pony)!;
        var quote = F2ServiceQuote.Build(_f.Input(
            _f.Pony,
            F2ServiceFixture.Aurora,
            kind,
            pony.F2!.Read(_f.Pony.Flight),
            c.CreditsBalance - c.CreditsReservedDeposit,
            number,
            pony.Health,
            pony.MaxHealth,
            items,
            instanceId: Pony,
            controlVersion: c.Fleet.ControlVersion));
        Assert.That(quote.Ok, Is.True, quote.Reason);
        return quote;
    }

    /// <summary>
    /// Serializes every field a transaction could touch into one string: wallet, completed count,
    /// active ship, control version, each ship's health and canonical F2 JSON, and the ledger.
    /// Equal strings before and after a call therefore show the snapshot was not mutated. A missing
    /// ledger serializes as null instead of throwing.
    /// </summary>
    private static string Json(ContractProgressSnapshot c) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            c.CreditsBalance,
            c.CreditsReservedDeposit,
            c.ContractsCompletedTotal,
            Active = c.Fleet!.ActiveShipInstanceId,
            Ctrl = c.Fleet.ControlVersion,
            Ships = c.Fleet.Ships.Select(s => new { s.ShipInstanceId, s.Health, F2Json = s.F2!.CanonicalJson() }),
            Ledger = c.Fleet.ServiceLedger is null
                ? null
                : System.Text.Json.JsonSerializer.Serialize(c.Fleet.ServiceLedger),
        });

    /// <summary>
    /// Reads a ship's checkpoint (Pony by default) and always decodes it with the Pony flight
    /// definition.
    /// </summary>
    private F2ShipCheckpointV1 Node(ContractProgressSnapshot c, string id = Pony) =>
        c.Fleet!.Ship(id)!.F2!.Read(_f.Pony.Flight);

    // --- отказная видимая цена: ноль мутаций --------------------------------------

    [TestCase(F2ServiceKind.Fuel)]
    [TestCase(F2ServiceKind.Charge)]
    [TestCase(F2ServiceKind.Repair)]
    public void VisibleRefusedPriceCannotMutateWalletShipOrLedger(F2ServiceKind kind)
    {
        // Пустой бак, нулевой заряд, корпус 450/900 и пустой кошелёк: цена видна,
        // но quote.Ok = false.
        var c = Candidate(
            F2ServiceFixture.Checkpoint(_f.Pony, Pony, fuelKg: 0, chargeJ: 0),
            credits: 0,
            health: 450f);
        var before = Json(c);
        // Built by hand rather than through Quote, because Quote asserts Ok and this quote is
        // meant to be refused.
        var quote = F2ServiceQuote.Build(_f.Input(
            _f.Pony,
            F2ServiceFixture.Aurora,
            kind,
            Node(c),
            freeCredits: 0,
            operationNumber: 1,
            health: 450f,
            maxHealth: 900f,
            instanceId: Pony,
            controlVersion: 3));
        // A refused quote still carries a reason, lines and a positive total, but its digest is
        // empty. Apply rejecting it shows that a visible price is not permission to buy.
        Assert.That(quote.Reason, Is.EqualTo(F2ServiceReason.InsufficientFunds));
        Assert.That(quote.TotalCredits, Is.GreaterThan(0));
        Assert.That(quote.Lines, Is.Not.Empty);
        Assert.That(quote.Ok, Is.False);
        Assert.That(quote.Digest, Is.Empty);

        Assert.Throws<InvalidOperationException>(() =>
            ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now));
        Assert.That(Json(c), Is.EqualTo(before), "отказная видимая цена не является разрешением покупки");
    }

    [Test]
    public void SingleCandidateAllFields()
    {
        // Бак 11 000 кг, заряд 0; единственное действие — доливка до полного бака.
        var c = Candidate(F2ServiceFixture.Checkpoint(_f.Pony, Pony, fuelKg: 11_000, chargeJ: 0));
        // Bystander checkpoints are captured so the test can prove that only the Pony node is
        // written.
        var mirBefore = c.Fleet!.Ship(Mir)!.F2!.CanonicalJson();
        var primaryBefore = c.Fleet.Ship(Primary)!.F2!.CanonicalJson();
        var before = Node(c);

        var quote = Quote(c, F2ServiceKind.Fuel);
        // Topping 11 000 kg up to the 12 000 kg tank needs 1 000 kg, priced at 250 credits.
        Assert.That((quote.Lines.Single().Units, quote.TotalCredits), Is.EqualTo((1_000UL, 250L)));

        var receipt = ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now);
        var after = Node(c);

        Assert.Multiple(() =>
        {
            Assert.That(c.CreditsBalance, Is.EqualTo(9_750), "кошелёк минус total");
            Assert.That(after.Governor.resourceMassKg[0].massKg, Is.EqualTo(12_000), "бак полон");
            Assert.That(after.Governor.cumulativeServiceInputs.fuelKgByResource[0].massKg,
                Is.EqualTo(1_000), "накопительный вход на те же кг");
            // Each applied operation advances the node's receipt sequence by exactly one.
            Assert.That(after.Governor.serviceReceiptSequence,
                Is.EqualTo(before.Governor.serviceReceiptSequence + 1));
            Assert.That(after.Governor.electricalChargeJ, Is.EqualTo(0), "заряд не тронут");
            Assert.That(after.Durability.Encode(), Is.EqualTo(before.Durability.Encode()),
                "узел износа не тронут");
            // Ledger high water equals the last applied operation number, and the stored receipt
            // keeps the quote's digest.
            Assert.That(c.Fleet.ServiceLedger!.HighWater, Is.EqualTo(1));
            Assert.That(c.Fleet.ServiceLedger.Receipts.Single().Digest, Is.EqualTo(quote.Digest));
            Assert.That(receipt.Lines.Single().Units, Is.EqualTo(1_000));
            Assert.That(receipt.TotalCredits, Is.EqualTo(250));
            Assert.That(receipt.AppliedAtUnixMs, Is.EqualTo(F2ServiceFixture.Now));
            Assert.That(c.Fleet.Ship(Mir)!.F2!.CanonicalJson(), Is.EqualTo(mirBefore), "Мир бит-в-бит");
            Assert.That(c.Fleet.Ship(Primary)!.F2!.CanonicalJson(), Is.EqualTo(primaryBefore), "Спутник бит-в-бит");
        });

        // Следующий номер: заряд до полного, масса не меняется.
        var charge = Quote(c, F2ServiceKind.Charge, 2);
        // Operation 2 charges from 0 to 9e9 J for 90 credits (9 750 falls to 9 660), with the
        // timestamp moved on by one.
        ShipServiceTransaction.Apply(c, charge, _f.Pony.Flight, F2ServiceFixture.Now + 1);
        var charged = Node(c);
        Assert.Multiple(() =>
        {
            Assert.That(charged.Governor.electricalChargeJ, Is.EqualTo(9e9));
            Assert.That(charged.Governor.cumulativeServiceInputs.electricalJ, Is.EqualTo(9e9));
            Assert.That(charged.Governor.serviceReceiptSequence, Is.EqualTo(2));
            // ResourceMassKg confirms that charging adds no mass to the 12 000 kg already aboard.
            Assert.That(_f.Pony.Flight.ResourceMassKg(charged.Governor), Is.EqualTo(12_000),
                "заряд массы не добавляет");
            Assert.That(c.CreditsBalance, Is.EqualTo(9_660));
            Assert.That(c.Fleet.ServiceLedger!.HighWater, Is.EqualTo(2));
        });
    }

    [Test]
    public void RepairModuleAndHull()
    {
        // Всё в одном заказе: двигатель R=0.7, генератор R=-0.2 и корпус HP=450/900.
        // engine-march 199, generator 120, hull 3938 → 4257.
        var c = Candidate(F2ServiceFixture.Checkpoint(
            _f.Pony,
            Pony,
            fuelKg: null,
            chargeJ: null,
            new Dictionary<string, double> { ["engine-march"] = 0.7, ["generator"] = -0.2 }),
            health: 450f);
        var quote = Quote(c, F2ServiceKind.Repair);
        // Repair lines come in the order engine-march, generator, hull; the hull line is priced
        // from health 450 of 900.
        Assert.That(quote.Lines.Select(l => l.ItemId), Is.EqualTo(new[] { "engine-march", "generator", "hull" }));
        Assert.That(quote.TotalCredits, Is.EqualTo(199 + 120 + 3_938));

        ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now);
        var after = Node(c);
        Assert.Multiple(() =>
        {
            Assert.That(after.Durability.Module("engine-march").R, Is.EqualTo(1));
            Assert.That(after.Durability.Module("generator").R, Is.EqualTo(1));
            Assert.That(after.Governor.moduleStateById.Single(m => m.id == "generator").durabilityR,
                Is.EqualTo(1), "проекция в ядро");
            // The cumulative repair input records the restored amount: 1 − 0.7 = 0.3 for the
            // engine and 1 − (−0.2) = 1.2 for the generator. Both are compared within 1e-12 to
            // absorb floating-point error.
            Assert.That(after.Governor.cumulativeServiceInputs.repairByModule
                    .Single(m => m.id == "engine-march").durabilityDeltaR,
                Is.EqualTo(0.3).Within(1e-12));
            Assert.That(after.Governor.cumulativeServiceInputs.repairByModule
                    .Single(m => m.id == "generator").durabilityDeltaR,
                Is.EqualTo(1.2).Within(1e-12));
            Assert.That(after.Governor.resourceMassKg[0].massKg, Is.EqualTo(12_000), "ремонт не трогает топливо");
            Assert.That(after.Governor.electricalChargeJ, Is.EqualTo(9e9), "ремонт не трогает заряд");
            Assert.That(c.Fleet!.Ship(Pony)!.Health, Is.EqualTo(900f), "корпус до полной прочности");
            // 10 000 − 4 257 leaves 5 743.
            Assert.That(c.CreditsBalance, Is.EqualTo(10_000 - 4_257));
        });
        TestContext.Out.WriteLine(
            $"Pony q1-accepted.5: engine R=0.7 + generator R=-0.2 + hull HP=450/900: " +
            $"paid={quote.TotalCredits}, balance={c.CreditsBalance}, HP={c.Fleet!.Ship(Pony)!.Health}");
    }

    [Test]
    public void RepairInstalledLaserRestoresDurabilityAndRecordsPayment()
    {
        var c = Candidate(F2ServiceFixture.Checkpoint(
            _f.Pony,
            Pony,
            fuelKg: null,
            chargeJ: null,
            new Dictionary<string, double> { ["mining-laser"] = 0.7 }));

        var quote = Quote(c, F2ServiceKind.Repair);
        // Restoring the laser from R 0.7 to 1 costs 165, leaving 9 835, and the ledger receipt
        // records the same 165.
        Assert.That(quote.TotalCredits, Is.EqualTo(165));
        ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now);

        var after = Node(c);
        Assert.Multiple(() =>
        {
            Assert.That(after.Durability.Module("mining-laser").R, Is.EqualTo(1));
            Assert.That(after.Governor.moduleStateById.Single(m => m.id == "mining-laser").durabilityR,
                Is.EqualTo(1));
            Assert.That(after.Governor.cumulativeServiceInputs.repairByModule
                    .Single(m => m.id == "mining-laser").durabilityDeltaR,
                Is.EqualTo(0.3).Within(1e-12));
            Assert.That(c.CreditsBalance, Is.EqualTo(9_835));
            Assert.That(c.Fleet!.ServiceLedger!.Receipts.Single().TotalCredits, Is.EqualTo(165));
        });
        TestContext.Out.WriteLine(
            $"Pony mining-laser: paid={quote.TotalCredits}, R={after.Durability.Module("mining-laser").R}, " +
            $"balance={c.CreditsBalance}");
    }

    [Test]
    public void RepairDoesNotClearThermalLatch()
    {
        // The latch is set directly on the checkpoint; repair restores R
        // and must leave the latch fields untouched.
        var checkpoint = F2ServiceFixture.Checkpoint(
            _f.Pony,
            Pony,
            fuelKg: null,
            chargeJ: null,
            new Dictionary<string, double> { ["engine-march"] = 0.7 });
        checkpoint.Durability.Module("engine-march").ThermalLatch = F2ThermalLatch.Hot;
        checkpoint.Durability.Module("engine-march").ThermalReadyTick = 90;
        // Re-projects the governor from the edited durability, so the governor reflects the latch
        // before Validate runs and before the candidate is built.
        checkpoint.Governor = F2ModuleDurability.Project(checkpoint.Durability, checkpoint.Governor);
        checkpoint.Validate(_f.Pony.Flight);

        var candidate = Candidate(checkpoint);
        ShipServiceTransaction.Apply(
            candidate,
            Quote(candidate, F2ServiceKind.Repair),
            _f.Pony.Flight,
            F2ServiceFixture.Now);

        // R returns to 1 while the latch and ready tick keep the values set above.
        var module = Node(candidate).Durability.Module("engine-march");
        Assert.Multiple(() =>
        {
            Assert.That(module.R, Is.EqualTo(1));
            Assert.That(module.ThermalLatch, Is.EqualTo(F2ThermalLatch.Hot), "тепловая защёлка остаётся");
            Assert.That(module.ThermalReadyTick, Is.EqualTo(90));
        });
    }

    // --- кошелек: резерв не тратится ------------------------------------------------

    [Test]
    public void WalletInvariant()
    {
        // Резерв 2 900 при балансе 3 000: доступно 100 кредитов, это 400 кг
        // частичной заправки; кошелек после = до − total ≥ reserved.
        var c = Candidate(
            F2ServiceFixture.Checkpoint(_f.Pony, Pony, fuelKg: 0),
            credits: 3_000,
            reserved: 2_900);
        // Free credits are 3 000 − 2 900 = 100, which buys 400 kg, so the quote is partial.
        var quote = Quote(c, F2ServiceKind.Fuel);
        Assert.That((quote.Lines.Single().Units, quote.Partial), Is.EqualTo((400UL, true)));
        ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now);
        // The whole 100 is spent, leaving a balance exactly equal to the reserved deposit.
        Assert.That((c.CreditsBalance, c.CreditsReservedDeposit), Is.EqualTo((2_900L, 2_900L)),
            "кошелёк после = до − total ≥ reserved");

        // Цена, посчитанная для полного кошелька, не проходит на бедном.
        var rich = Candidate(F2ServiceFixture.Checkpoint(_f.Pony, Pony, fuelKg: 0));
        // Priced against a 10 000 balance for a full tank from empty. Applying it to a snapshot
        // with only 2 000 credits must throw and leave that snapshot unchanged.
        var expensive = Quote(rich, F2ServiceKind.Fuel);
        var poor = Candidate(F2ServiceFixture.Checkpoint(_f.Pony, Pony, fuelKg: 0), credits: 2_000);
        var before = Json(poor);
        Assert.Throws<InvalidOperationException>(() =>
            ShipServiceTransaction.Apply(poor, expensive, _f.Pony.Flight, F2ServiceFixture.Now));
        Assert.That(Json(poor), Is.EqualTo(before), "отказ не меняет candidate");
    }

    // --- каждый отказ до мутации ---------------------------------------------------

    [Test]
    public void RefusalsLeaveCandidateUntouched()
    {
        var c = Candidate(F2ServiceFixture.Checkpoint(_f.Pony, Pony, fuelKg: 0));
        var before = Json(c);
        // Valid quote for operation 1, reused at the end for the successful apply and the
        // duplicate apply.
        var quote = Quote(c, F2ServiceKind.Fuel);

        // Accepted at quote level, but the empty ledger expects operation 1, so number 2 skips
        // ahead and Apply refuses it.
        var wrongNumber = Quote(c, F2ServiceKind.Fuel, 2);
        Assert.Throws<InvalidOperationException>(
            () => ShipServiceTransaction.Apply(c, wrongNumber, _f.Pony.Flight, F2ServiceFixture.Now),
            "номер через один");

        // Нулевой бюджет: quote отказной.
        var refused = F2ServiceQuote.Build(_f.Input(
            _f.Pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel, Node(c),
            freeCredits: 0, operationNumber: 1, health: 900, maxHealth: 900,
            instanceId: Pony, controlVersion: 3));
        // Zero free credits yield a refused quote, which Apply rejects like the refused quote in
        // the first test.
        Assert.Throws<InvalidOperationException>(
            () => ShipServiceTransaction.Apply(c, refused, _f.Pony.Flight, F2ServiceFixture.Now),
            "отказный quote");

        // Парк без журнала (schema ≤ 4).
        var noLedger = Candidate(F2ServiceFixture.Checkpoint(_f.Pony, Pony, fuelKg: 0), ledger: false);
        // The quote comes from c, which has a ledger, while the target fleet's ServiceLedger is
        // null, so only the missing journal causes the refusal.
        Assert.Throws<InvalidOperationException>(
            () => ShipServiceTransaction.Apply(noLedger, Quote(c, F2ServiceKind.Fuel), _f.Pony.Flight, F2ServiceFixture.Now),
            "парк без журнала (schema ≤ 4)");

        // Борт из quote не активен.
        c.Fleet!.ActiveShipInstanceId = Mir;
        // With Mir active, the quote's instance is no longer the active ship. The id is restored
        // afterwards so that the Json comparison and the later apply see the original state.
        Assert.Throws<InvalidOperationException>(
            () => ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now),
            "не активный борт");
        c.Fleet.ActiveShipInstanceId = Pony;
        // All four refusals together left the snapshot identical to the initial capture.
        Assert.That(Json(c), Is.EqualTo(before));

        // Применили; второй Apply по тем же номеру и digest → отказ без второй записи.
        ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now);
        // State after the single accepted apply, used to show that the repeat changes nothing.
        var applied = Json(c);
        Assert.Throws<InvalidOperationException>(
            () => ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now));
        Assert.That(Json(c), Is.EqualTo(applied), "номер исполняется не больше одного раза");
        // The ledger classifies a repeat of operation 1 with the same digest as Duplicate.
        Assert.That(c.Fleet.ServiceLedger!.Decide(1, quote.Digest, out _), Is.EqualTo(F2ServiceLedgerDecision.Duplicate));
    }

    // --- накопительный вход и номер операции ----------------------------------------

    [Test]
    public void CumulativeInputsAndSequence()
    {
        // Номер 1 доливает бак, номер 2 дозаряжает, на номере 3 делать уже нечего.
        var c = Candidate(F2ServiceFixture.Checkpoint(_f.Pony, Pony, fuelKg: 11_000, chargeJ: 8.5e9));
        // Operation 1 fuels 11 000 → 12 000 kg for 250 credits. Operation 2 charges 8.5e9 → 9e9 J,
        // that is 5e8 J, for 5 credits. Operation 3 finds nothing left, so the loop stops there.
        for (ulong n = 1; n <= 3; n++)
        {
            if (n == 2) Node(c);
            // Quotes are built by hand so that a refused one can be inspected here instead of
            // failing inside Quote.
            var quote = F2ServiceQuote.Build(_f.Input(
                _f.Pony, F2ServiceFixture.Aurora, n == 1 ? F2ServiceKind.Fuel : F2ServiceKind.Charge,
                Node(c), freeCredits: 10_000, operationNumber: n, health: 900, maxHealth: 900,
                instanceId: Pony, controlVersion: 3));
            // Only NothingToDo may end the loop; any other refusal reason fails the assertion.
            if (!quote.Ok)
            {
                Assert.That(quote.Reason, Is.EqualTo(F2ServiceReason.NothingToDo));
                break;
            }
            // Each operation gets a distinct timestamp, offset by its number.
            ShipServiceTransaction.Apply(c, quote, _f.Pony.Flight, F2ServiceFixture.Now + (long)n);
        }
        var after = Node(c);
        Assert.Multiple(() =>
        {
            // Only two operations were applied, so sequence, high water and receipt kinds all
            // reflect exactly two.
            Assert.That(after.Governor.serviceReceiptSequence, Is.EqualTo(2), "две исполненные операции");
            Assert.That(after.Governor.cumulativeServiceInputs.fuelKgByResource[0].massKg,
                Is.EqualTo(1_000));
            Assert.That(after.Governor.cumulativeServiceInputs.electricalJ, Is.EqualTo(5e8));
            Assert.That(c.Fleet!.ServiceLedger!.HighWater, Is.EqualTo(2));
            Assert.That(c.Fleet.ServiceLedger.Receipts.Select(r => r.Kind),
                Is.EqualTo(new[] { F2ServiceKind.Fuel, F2ServiceKind.Charge }));
            // Виден ровно total; кошелек тратит ровно его же.
            Assert.That(c.CreditsBalance, Is.EqualTo(10_000 - 250 - 5));
        });
    }
}
