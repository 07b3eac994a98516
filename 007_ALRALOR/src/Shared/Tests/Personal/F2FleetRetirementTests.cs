/*
 * Tests for replacing one ship of a personal fleet through F2FleetRetirement.ReplaceShip, which
 * edits a ContractProgressSnapshot in place. Each test builds a fresh three-ship candidate,
 * retires one ship, and checks the contract slot and confiscation outcomes, the retired snapshot,
 * the wallet, and the active ship with its control version. Other tests cover replay by operation
 * id, compaction of retired snapshots that no slot or confiscation still points at, rejection of
 * bad ids, and deep-copy isolation of the fleet and checkpoint trees. State comparisons use
 * serialized JSON, so a test can prove that nothing changed.
 */
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Tests.PowerThermal.F2Fixture;

namespace ALRALOR.Shared.Tests.Personal;

public class F2FleetRetirementTests
{
    /// <summary>
    /// Mir and Sputnik ids extend Pony's id with a suffix. Candidate always makes Pony the active
    /// ship, so retiring it exercises the active-ship path.
    /// </summary>
    const string Pony = "personal:primary", Mir = "personal:primary:18", Sputnik = "personal:primary:19";
    /// <summary>
    /// Fixed clock value, so runs are repeatable. Later calls that must differ in time add small
    /// offsets to it.
    /// </summary>
    const long Now = 1761400000000L;

    /// <summary>
    /// Builds an undocked checkpoint for the given ship id from a synthetic production flight
    /// profile without a cooler. The initializer supplies a seed that drives the profile's initial
    /// state, so the checkpoint is tied to the id.
    /// </summary>
    static F2ShipCheckpointData F2(string id)
    {
        var profile = F2SyntheticFlightProfiles.ProductionFlight(new F2SyntheticFlightProfiles.ProductionOptions { WithCooler = false }, 0.90, 1.0, 0.0);
        return F2ShipCheckpointData.From(F2ShipCheckpointInitializer.Create(profile,
            seed => F2SyntheticFlightProfiles.InitialState(profile.Governor, new F2SyntheticFlightProfiles.Options { RngSeed = seed }), id, docked: false, Now));
    }

    /// <summary>
    /// Docked ships get 3 as the last pose argument and undocked ships get 0. A null cargo becomes
    /// a new empty dictionary, so ships never share a hold, and each ship gets its own checkpoint.
    /// </summary>
    static OwnedShipData Ship(string id, string hull, bool docked, Dictionary<string, float>? cargo = null) => new()
    {
        ShipInstanceId = id, HullId = hull, PresetId = hull, PresetRevision = 1, CapacityScu = 6,
        Pose = new PersonalShipPose(1, 10, 20, 0, 0, 0, 0, docked, docked ? 3 : 0),
        Cargo = cargo ?? new Dictionary<string, float>(),
        F2 = F2(id),
    };

    /// <summary>
    /// Fleet of three with Pony active at ControlVersion 5 and Mir docked with 3 iron_ore. The
    /// wallet starts at 900 balance, 40 reserved and 2 completed. The session cargo is the very
    /// dictionary of Pony's hold, which lets the active-ship test check that it is re-pointed to
    /// the replacement.
    /// </summary>
    static ContractProgressSnapshot Candidate(ContractSlotData? slot = null, Dictionary<string, float>? ponyCargo = null,
                                              params ContractCargoForConfiscation[] confiscations)
    {
        var fleet = new OwnedFleetData
        {
            ActiveShipInstanceId = Pony, ControlVersion = 5,
            RetiredShips = new List<RetiredShipData>(),
            Ships =
            {
                Ship(Pony, "diesel_pony", false, ponyCargo),
                Ship(Mir, "severin_mir", true, new Dictionary<string, float> { ["iron_ore"] = 3 }),
                Ship(Sputnik, "severin_sputnik", false),
            },
        };
        return new ContractProgressSnapshot
        {
            CreditsBalance = 900, CreditsReservedDeposit = 40, ContractsCompletedTotal = 2,
            Fleet = fleet,
            Session = new ContractSessionData
            {
                Slot = slot, Cargo = fleet.Ship(Pony).Cargo,
                ForConfiscation = confiscations.ToList(),
            },
        };
    }

    /// <summary>
    /// Contract 77 carries 2 steel_plate on Pony by default. Its deposit of 40 matches the
    /// candidate's reserved deposit.
    /// </summary>
    static ContractSlotData Slot(ContractLifecycleState state, string carrier = Pony, bool ftue = false, float scu = 2) => new()
    {
        ContractId = 77, CarrierShipInstanceId = carrier, CargoTypeId = "steel_plate", ScuTotal = scu,
        Reward = 300, Deposit = 40, State = state, IsFtueStarter = ftue, RemainingGameTimeS = 100,
    };

    static ContractCargoForConfiscation Conf(uint contract, string carrier, string type, float scu,
                                             ContractConfiscationReason reason = ContractConfiscationReason.Expired) => new()
    {
        ContractId = contract, CarrierShipInstanceId = carrier, CargoTypeId = type, ScuTotal = scu, Reason = reason,
    };

    static OwnedShipData NewPony(string id = "personal:pony-2") => Ship(id, "diesel_pony", false);

    /// <summary>
    /// Whole-object serialization gives a cheap deep equality check between before and after
    /// states.
    /// </summary>
    static string Json(object x) => System.Text.Json.JsonSerializer.Serialize(x);

    /// <summary>
    /// Tuple of the three wallet counters, compared as one value to show a retirement left credits
    /// untouched.
    /// </summary>
    static (long balance, long deposit, int completed) Wallet(ContractProgressSnapshot c) =>
        (c.CreditsBalance, c.CreditsReservedDeposit, c.ContractsCompletedTotal);

    [Test] public void SettlementBySlotState()
    {
        // 1a: Accepted на списываемом — груз заказа утрачен, прочее в снимке, кошелёк без изменений
        var accepted = Candidate(Slot(ContractLifecycleState.Accepted), new Dictionary<string, float> { ["steel_plate"] = 2, ["iron_ore"] = 1 });
        var wallet = Wallet(accepted);
        // Arguments are the candidate, the id to retire, the replacement ship, the operation id
        // and the time. The result is a receipt that lists the settled contract items.
        var rAccepted = F2FleetRetirement.ReplaceShip(accepted, Pony, NewPony(), "op-1", Now);
        Assert.That(accepted.Session!.Slot, Is.Null, "слот снят");
        Assert.That(accepted.Session.ForConfiscation!, Is.Empty, "запись конфискации получила окончательный исход");
        Assert.That(rAccepted.Settled!.Select(s => (s.ContractId, s.From, s.PriorState, s.Outcome)),
            Is.EqualTo(new[] { (77u, "slot", "Accepted", F2SettledCargoV1.LostWithRetiredCarrier) }));
        // Trace: the hold had 2 steel_plate and 1 iron_ore, and the Accepted slot covers 2
        // steel_plate. The snapshot keeps only iron_ore 1.
        Assert.That(accepted.Fleet!.RetiredShips!.Single().Ship!.Cargo, Is.EqualTo(new Dictionary<string, float> { ["iron_ore"] = 1 }),
            "груз заказа утрачен один раз, прочее — в снимке");
        Assert.That(Wallet(accepted), Is.EqualTo(wallet), "кошелёк — как у Abandon: без изменений");

        // 1b: Failed — исход утраты уже был выдан, груз снимают не дважды
        var failed = Candidate(Slot(ContractLifecycleState.Failed), new Dictionary<string, float> { ["steel_plate"] = 4 },
            Conf(77, Pony, "steel_plate", 2));
        var rFailed = F2FleetRetirement.ReplaceShip(failed, Pony, NewPony(), "op-2", Now);
        Assert.That(failed.Session!.Slot, Is.Null);
        // The Failed slot and its confiscation entry both name contract 77. The test expects only
        // the entry's 2 SCU to be removed from the 4 in the hold.
        Assert.That(failed.Fleet!.RetiredShips!.Single().Ship!.Cargo["steel_plate"], Is.EqualTo(2),
            "4 − 2: списано один раз, не по слоту и записи дважды");
        Assert.That(rFailed.Settled!.Single().PriorState, Is.EqualTo("Failed"));

        // 1c: Delivered — слот остаётся для действующей доставки, исходов нет
        var delivered = Candidate(Slot(ContractLifecycleState.Delivered), null);
        var rDelivered = F2FleetRetirement.ReplaceShip(delivered, Pony, NewPony(), "op-3", Now);
        Assert.That(delivered.Session!.Slot!.State, Is.EqualTo(ContractLifecycleState.Delivered));
        Assert.That(rDelivered.Settled!, Is.Empty);
        // Compact returns how many retired snapshots it dropped. Here it is zero because the
        // Delivered slot still names Pony as carrier.
        Assert.That(F2FleetRetirement.Compact(delivered.Fleet!, delivered.Session), Is.EqualTo(0), "живая ссылка Delivered держит снимок");
        Assert.That(delivered.Fleet!.CarrierShip(Pony), Is.Not.Null, "носитель Delivered разрешается в снимок");

        // 1d: стартовый заказ FTUE — FtueStarterReoffered, без награды
        var ftue = Candidate(Slot(ContractLifecycleState.Accepted, ftue: true), new Dictionary<string, float> { ["steel_plate"] = 2 });
        Assert.That(F2FleetRetirement.ReplaceShip(ftue, Pony, NewPony(), "op-4", Now).Settled!.Single().Outcome,
            Is.EqualTo(F2SettledCargoV1.FtueStarterReoffered));
        Assert.That(ftue.Session!.Slot, Is.Null);
        // A fresh Candidate carries the default wallet, so equality shows the FTUE settlement paid
        // nothing.
        Assert.That(Wallet(ftue), Is.EqualTo(Wallet(Candidate())), "награды нет");

        // 1e: в сеансе заказ другого носителя — трюм не списывают; 1f: конфискация списываемого удаляется
        var mixed = Candidate(null, new Dictionary<string, float> { ["hydrogen_fuel"] = 1 },
            Conf(5, Pony, "hydrogen_fuel", 1, ContractConfiscationReason.Abandoned),
            Conf(6, Mir, "iron_ore", 3));
        // Captured before retiring Pony so the test can prove that Mir's confiscation entry did
        // not touch Mir's hold.
        var mirBefore = Json(mixed.Fleet!.Ship(Mir));
        var rMixed = F2FleetRetirement.ReplaceShip(mixed, Pony, NewPony(), "op-5", Now);
        Assert.That(rMixed.Settled!.Select(s => (s.ContractId, s.From, s.PriorState)),
            Is.EqualTo(new[] { (5u, "confiscation", "Abandoned") }));
        Assert.That(mixed.Session!.ForConfiscation!.Select(i => i.ContractId), Is.EqualTo(new[] { 6u }), "конфискация Мира осталась");
        Assert.That(Json(mixed.Fleet!.Ship(Mir)), Is.EqualTo(mirBefore));
    }

    [Test] public void ActiveAndInactiveRetirement()
    {
        var active = Candidate();
        var mirBefore = Json(active.Fleet!.Ship(Mir));
        var sputnikBefore = Json(active.Fleet.Ship(Sputnik));
        var ra = F2FleetRetirement.ReplaceShip(active, Pony, NewPony(), "op-a", Now);
        // Trace: ControlVersion goes from 5 to 6 because the active ship was retired, and the
        // replacement id becomes active.
        Assert.That((active.Fleet.ActiveShipInstanceId, active.Fleet.ControlVersion, ra.WasActive),
            Is.EqualTo(("personal:pony-2", 6UL, true)), "списан активный → активен новый, версия + 1");
        Assert.That(active.Fleet.Ships!.Select(s => s.ShipInstanceId), Is.EqualTo(new[] { "personal:pony-2", Mir, Sputnik }),
            "новый на месте старого, выбираемых три");
        Assert.That((Json(active.Fleet.Ship(Mir)), Json(active.Fleet.Ship(Sputnik))), Is.EqualTo((mirBefore, sputnikBefore)),
            "Мир и Спутник бит-в-бит");
        // SameAs checks reference identity, so the session must share the replacement's dictionary
        // and not hold a copy.
        Assert.That(active.Session!.Cargo, Is.SameAs(active.Fleet.Ship("personal:pony-2")!.Cargo),
            "груз сеанса — трюм нового активного");
        Assert.That(active.Fleet.RetiredShips!.Single().Receipt, Has.Property("RetiredShipInstanceId").EqualTo(Pony).And.Property("Reason").EqualTo("insurance-replacement"));
        // Ship throws for a retired id, while CarrierShip resolves retired carriers to their
        // snapshot or null.
        Assert.That(() => active.Fleet.Ship(Pony), Throws.InvalidOperationException, "списанный не выбирается");

        // 2b: неактивный сосед — WasActive=false, активный и версия без изменений
        var inactive = Candidate();
        var ri = F2FleetRetirement.ReplaceShip(inactive, Sputnik, NewPony("personal:sputnik-2"), "op-b", Now);
        Assert.That((inactive.Fleet!.ActiveShipInstanceId, inactive.Fleet.ControlVersion, ri.WasActive),
            Is.EqualTo((Pony, 5UL, false)), "списан неактивный → активный и версия прежние");
    }

    [Test] public void ReplayByOperationId()
    {
        var c = Candidate(Slot(ContractLifecycleState.Accepted), new Dictionary<string, float> { ["steel_plate"] = 2 });
        var first = F2FleetRetirement.ReplaceShip(c, Pony, NewPony("personal:pony-2"), "op-r", Now);
        // Serialized state after the first call is the baseline that every replay must leave
        // untouched.
        var after = Json(c);

        // 4a: повтор с новым недоверенным new и ЛЮБЫМ другим списываемым — тот же receipt, состояние то же
        var again = F2FleetRetirement.ReplaceShip(c, Pony, NewPony("personal:pony-3"), "op-r", Now + 5);
        Assert.That(Json(again), Is.EqualTo(Json(first)), "повтор — тот же receipt");
        Assert.That(Json(c), Is.EqualTo(after), "повтор ничего не меняет");
        // Same operation id with Mir as target still reports Pony as retired. The key alone
        // selects the stored receipt, and Mir stays in the fleet.
        Assert.That(F2FleetRetirement.ReplaceShip(c, Mir, NewPony("personal:pony-4"), "op-r", Now).RetiredShipInstanceId,
            Is.EqualTo(Pony), "повтор определяется только ключом: второй борт не списан");
        Assert.That(c.Fleet!.Ships!.Any(s => s.ShipInstanceId == Mir), Is.True);

        // 4b: после компактирования повтор цел
        F2FleetRetirement.Compact(c.Fleet, c.Session);
        Assert.That(c.Fleet.RetiredShips!.Single().Ship, Is.Null, "после settlement ссылок нет — снимок сжат");
        Assert.That(Json(F2FleetRetirement.ReplaceShip(c, Pony, NewPony("personal:pony-5"), "op-r", Now)), Is.EqualTo(Json(first)),
            "повтор после компактирования");

        // 4c: другой operationId — новая замена уже нового борта
        Assert.That(F2FleetRetirement.ReplaceShip(c, "personal:pony-2", NewPony("personal:pony-6"), "op-s", Now).RetiredShipInstanceId, Is.EqualTo("personal:pony-2"),
            "новый operationId — новая замена");
        Assert.That(c.Fleet!.RetiredShips!.Count, Is.EqualTo(2));
    }

    [Test] public void CompactionRule()
    {
        // ссылка Delivered держит снимок; без ссылки снимок сжимается
        var c = Candidate(Slot(ContractLifecycleState.Delivered));
        F2FleetRetirement.ReplaceShip(c, Pony, NewPony(), "op-0", Now);
        Assert.That(F2FleetRetirement.IsNormalized(c.Fleet!, c.Session), Is.True, "Delivered держит снимок — форма нормализована");
        // Removing the slot drops the last reference, so the fleet is no longer in normalized form
        // and one snapshot becomes compactable.
        c.Session!.Slot = null;
        Assert.That(F2FleetRetirement.IsNormalized(c.Fleet!, c.Session), Is.False);
        Assert.That(F2FleetRetirement.Compact(c.Fleet!, c.Session), Is.EqualTo(1));
        Assert.That(F2FleetRetirement.Compact(c.Fleet!, c.Session), Is.EqualTo(0), "идемпотентно");
        // After compaction the carrier lookup yields null, but the id still counts as retired.
        Assert.That(c.Fleet.CarrierShip(Pony), Is.Null, "компактированный носитель — null");
        Assert.That(c.Fleet.IsRetired(Pony), Is.True);

        // ссылка конфискации на списанный Mir держит его снимок
        var byConfiscation = Candidate();
        F2FleetRetirement.ReplaceShip(byConfiscation, Mir, NewPony("personal:mir-2"), "op-c", Now);
        // The entry is added after Mir's retirement, so it is the only reference keeping Mir's
        // snapshot.
        byConfiscation.Session!.ForConfiscation!.Add(Conf(9, Mir, "iron_ore", 1));
        Assert.That(F2FleetRetirement.Compact(byConfiscation.Fleet!, byConfiscation.Session), Is.EqualTo(0),
            "ссылка конфискации держит снимок");
        Assert.That(byConfiscation.Fleet.CarrierShip(Mir), Is.Not.Null);

        // 20 замен по кругу состояний слота — 20 receipt
        var many = Candidate();
        var carrier = Pony;
        // Cycle of four slot states, with null meaning no slot. Step i uses states[i % 4]: 0 is
        // Accepted, 1 is Failed, 2 is Delivered, 3 has no slot, then it repeats.
        ContractLifecycleState?[] states = { ContractLifecycleState.Accepted, ContractLifecycleState.Failed, ContractLifecycleState.Delivered, null };
        for (var i = 0; i < 20; i++)
        {
            var state = states[i % states.Length];
            many.Session!.Slot = state is null ? null : Slot(state.Value, carrier);
            if (state == ContractLifecycleState.Failed)
            {
                // Failed slots come with a matching confiscation entry on the same carrier, as the
                // lifecycle tests assume.
                many.Session.ForConfiscation!.Add(Conf(77, carrier, "steel_plate", 2));
            }

            var newId = "personal:pony-r" + i;
            // Each step retires the ship that replaced the previous one, so carrier ids chain
            // through pony-r0 to pony-r19.
            F2FleetRetirement.ReplaceShip(many, carrier, NewPony(newId), "op-" + i, Now + i);
            F2FleetRetirement.Compact(many.Fleet!, many.Session);
            var live = many.Fleet!.RetiredShips!.Count(r => r.Ship != null);
            // Counts retired ships that the current slot or any confiscation entry still names.
            // Compaction must leave no more full snapshots than that.
            var refs = many.Fleet.RetiredShips!.Count(r => many.Session!.Slot?.CarrierShipInstanceId == r.Receipt!.RetiredShipInstanceId
                || many.Session.ForConfiscation!.Exists(x => x.CarrierShipInstanceId == r.Receipt!.RetiredShipInstanceId));
            Assert.That(live, Is.LessThanOrEqualTo(refs), "не больше одного полного снимка на живую ссылку, шаг " + i);
            if (many.Session!.Slot?.State == ContractLifecycleState.Delivered)
            {
                many.Session.Slot = null;
            }

            // The next step retires this step's replacement.
            carrier = newId;
        }
        Assert.That(many.Fleet!.RetiredShips!.Count, Is.EqualTo(20), "ровно 20 receipt");
        // Distinct operation ids show that each step produced its own receipt and none was treated
        // as a replay.
        Assert.That(many.Fleet.RetiredShips!.Select(r => r.Receipt!.OperationId).Distinct().Count(), Is.EqualTo(20));
    }

    [Test] public void IdsNeverReused()
    {
        var c = Candidate();
        F2FleetRetirement.ReplaceShip(c, Pony, NewPony("personal:pony-2"), "op-1", Now);
        F2FleetRetirement.Compact(c.Fleet!, c.Session);
        var before = Json(c);

        // The compacted Pony id stays reserved, so a replacement may not reuse it.
        Assert.That(() => F2FleetRetirement.ReplaceShip(c, Mir, NewPony(Pony), "op-2", Now), Throws.InvalidOperationException, "id компактированного списанного");
        Assert.That(() => F2FleetRetirement.ReplaceShip(c, Mir, NewPony(Sputnik), "op-3", Now), Throws.InvalidOperationException, "id выбираемого");
        Assert.That(() => F2FleetRetirement.ReplaceShip(c, "ghost", NewPony("personal:x"), "op-4", Now), Throws.InvalidOperationException, "неизвестный списываемый");
        // A replacement without a checkpoint is rejected.
        var noF2 = NewPony("personal:y"); noF2.F2 = null;
        Assert.That(() => F2FleetRetirement.ReplaceShip(c, Mir, noF2, "op-5", Now), Throws.InvalidOperationException, "новый без f2");
        // All four rejections must leave the candidate byte-identical, so failures happen before
        // any mutation.
        Assert.That(Json(c), Is.EqualTo(before), "отказ без изменений candidate");
    }

    [Test] public void DeepCloneIsolation()
    {
        // A Delivered slot keeps the retired snapshot alive, so RetiredShips[0].Ship is non-null
        // below and its cargo can be mutated on the clone.
        var c = Candidate(Slot(ContractLifecycleState.Delivered));
        F2FleetRetirement.ReplaceShip(c, Pony, NewPony("personal:pony-2"), "op-1", Now);
        var fleet = c.Fleet!;
        var before = Json(fleet);

        var clone = fleet.Clone();
        clone.RetiredShips![0].Receipt!.OperationId = "x";
        clone.RetiredShips[0].Receipt!.Settled!.Add(new F2SettledCargoV1());
        clone.RetiredShips[0].Ship!.Cargo["iron_ore"] = 99;
        // Index 1 is Mir, because the replacement took Pony's place at index 0.
        clone.Ships![1].Cargo["iron_ore"] = 99;
        clone.Ships[1].F2 = null;
        Assert.That(Json(fleet), Is.EqualTo(before), "клон парка не делит receipt, снимок, груз и f2");

        var node = fleet.Ships![1].F2!;
        var json = node.CanonicalJson();
        // Tree hands out a mutable dictionary. Editing it, including a nested lifecycle node, must
        // not reach the node's canonical JSON.
        var tree = (Dictionary<string, object?>)node.Tree();
        ((Dictionary<string, object?>)tree["lifecycle"]!)["hangarAnchorUnixMs"] = 1d;
        tree["profileRevision"] = "mutated";
        Assert.That(node.CanonicalJson(), Is.EqualTo(json), "правка выданного дерева не меняет узел");

        var input = (Dictionary<string, object?>)F2JsonTree.Parse(json);
        // The constructor must copy the input tree, since the caller edits it afterwards.
        var built = new F2ShipCheckpointData(input);
        input["profileRevision"] = "mutated";
        Assert.That(built.CanonicalJson(), Is.EqualTo(json), "правка входного дерева не меняет узел");
    }
}
