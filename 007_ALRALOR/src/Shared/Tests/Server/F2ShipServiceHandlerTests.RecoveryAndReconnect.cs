/*
 * Tests the ship-service handler across carrier insurance replacement, repeated replacements,
 * idempotent retries after failed saves or replayed confirms, per-session privacy of outbound
 * messages, and fresh state after reconnect. Each test calls CreateStack first and then works
 * through the shared fixture fields: _processor dispatches work, _personal counts or fails
 * commits, _sent captures outbound messages, and _loop and _store hold session state. The usual
 * flow is to seed, connect, act through Insure, Buy or Send, and then check the entity state and
 * the captured messages.
 */
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.PowerThermal.Qualification;
using ALRALOR.Shared.Tests.Services;

namespace ALRALOR.Shared.Tests.Server;

public sealed partial class F2ShipServiceHandlerTests
{
    /// <summary>
    /// Runs once with active true and once with false; only the active run expects the control
    /// version to rise and a new entity object.
    /// </summary>
    [TestCase(true), TestCase(false)]
    public async Task S3_S4_RecoverySettlesCarrierAndPreservesOtherShips(bool active)
    {
        CreateStack(); SeedCarrier(active, true, false, 0, active?2:1);
        var (c,source)=await Connect();
        // Records the other ships' canonical JSON and the control version before insuring, so the
        // test can prove afterwards that only the carrier changed.
        var before=source.ownedFleet.State;var others=before.Ships.Where(s=>s.ShipInstanceId!=FlyingPony).ToDictionary(s=>s.ShipInstanceId,s=>s.F2!.CanonicalJson());var version=c.ControlContext.Version;
        var result=await Insure(c,FlyingPony,1);Assert.That(result.Success,Is.True,result.Reason);
        var current=Entity(c);var fleet=current.ownedFleet.State;var fresh=fleet.Ship(result.NewShipInstanceId);
        // The replacement gets number 20 and is placed at the station passed as the last
        // SeedCarrier argument (2 when active, 1 otherwise), with no cargo, no contract and a zero
        // balance.
        Assert.That((fresh.Number,fresh.Pose!.StationId),Is.EqualTo((20,active?2:1)));Assert.That(fresh.Cargo,Is.Empty);Assert.That(current.hasActiveContract,Is.False);Assert.That(current.wallet.CreditsBalance,Is.Zero);
        Assert.That(fleet.RetiredShips!.Single().Receipt.Settled.Single().Outcome,Is.EqualTo(F2SettledCargoV1.LostWithRetiredCarrier));
        foreach(var item in others)Assert.That(fleet.Ship(item.Key).F2!.CanonicalJson(),Is.EqualTo(item.Value));
        // For example, when active the version goes from v to v+1, and when inactive it stays at
        // v; in both cases the fleet's ControlVersion must equal the context's.
        Assert.That(c.ControlContext.Version,Is.EqualTo(version+(active?1ul:0)));Assert.That(fleet.ControlVersion,Is.EqualTo(c.ControlContext.Version));
        if(!active)Assert.That(current,Is.SameAs(source));
        if(active)
        {
            // Builds a qualification run from the replacement's own governor state, so the flight
            // check uses the state the insurance produced.
            var profile=F2QualificationTests.Ships().Single(x=>x.Hull==fresh.HullId);var state=fresh.F2!.Read(_f.Pony.Flight).Governor;
            var run=F2QualificationRun.Start(_f.Profiles,profile,3,_=>state);
            var receipt=F2QualificationScenarios.Q2(_f.Profiles,profile,run,new[]{new Vector2(64000f,0f)});
            // The Q2 target at x = 64000 must be passed beyond x = 60000 while fuel stays between
            // 1 and 2999 kg.
            Assert.That(receipt.Failures,Is.Empty);Assert.That(run.FuelKg,Is.InRange(1,2999));Assert.That(run.Entity.transform2D.Position.X,Is.GreaterThan(60_000));
            Undock(c,current,Now()+1000);Dock(c,current,Now()+6000,Aurora.Id);
            // The balance is still zero here, so a fuel quote must be refused before any contract
            // income.
            Assert.That(_processor.BuildShipServiceQuote(c,F2ServiceKind.Fuel).Reason,Is.EqualTo("insufficient_funds"));
            // Takes the first unlocked card in sector 1 whose destination is not Aurora, so the
            // ship has to travel to deliver it.
            var card=current.availableContracts.Cards.First(x=>!x.IsClassLocked&&x.Destination.SectorId==1&&x.Destination.StationId!=Aurora.Id);
            await Send(c,new(){AcceptContract=new(){ContractId=card.ContractId,StationId=(uint)Aurora.Id}});_processor.DispatchContractRequests(Now()+7000);
            Assert.That(current.hasActiveContract,Is.True);
            // Dispatch runs at +15001, after the delivery dock at +12000, so the delivery can
            // settle.
            Undock(c,current,Now()+8000);Dock(c,current,Now()+12000,card.Destination.StationId);await Send(c,new(){DeliverContract=new(){ContractId=card.ContractId}});_processor.DispatchContractRequests(Now()+15001);
            Assert.That(current.wallet.CreditsBalance,Is.GreaterThan(0));Undock(c,current,Now()+16000);Dock(c,current,Now()+20000,Aurora.Id);
            // Once the delivery has paid credits, the same fuel purchase that failed before now
            // applies.
            Assert.That((await Buy(c,F2ServiceKind.Fuel)).Status,Is.EqualTo(ShipServiceStatusProto.ShipServiceStatusApplied));
        }
    }

    [Test]
    public async Task S3b_TenHealthyReplacementsHaveUniqueIdsAndNoWaiting()
    {
        // The set starts with the original id, so reusing it in any replacement would fail the
        // uniqueness check.
        CreateStack();SeedCarrier(true, false, true, 10000, 1);var (c,ship)=await Connect();Dock(c,ship,Now()+1000,Aurora.Id);var current=FlyingPony;var ids=new HashSet<string> { FlyingPony };
        for(var n=1;n<=10;n++)
        {
            var result = await Insure(c, current, n);
            Assert.That(result.Success, Is.True, result.Reason);current=result.NewShipInstanceId;Assert.That(ids.Add(current),Is.True);var now=Entity(c);var fleet=now.ownedFleet.State;var pony=fleet.Ship(current);
            // The replacement number grows by one each round (20 at n=1, 29 at n=10), while the
            // fleet stays at three ships with exactly one Pony preset.
            Assert.That((pony.Number,fleet.Ships.Count,fleet.Ships.Count(s=>s.PresetId=="f1_pony_fixed")),Is.EqualTo((19+n,3,1)));Assert.That(pony.F2!.Read(_f.Pony.Flight).Governor.resourceMassKg[0].massKg,Is.EqualTo(12000));
            // The balance stays at 10000 across all ten rounds, and every retired record holds no
            // ship object.
            Assert.That(now.wallet.CreditsBalance,Is.EqualTo(10000));Assert.That(now.hasActiveContract,Is.False);Assert.That(fleet.RetiredShips!.All(r=>r.Ship==null),Is.True);Assert.That(fleet.RetiredShips[0].Receipt.Settled.Single().Outcome,Is.EqualTo(F2SettledCargoV1.LostWithRetiredCarrier));
        }
    }

    [Test]
    public async Task S6_SaveFailuresAndLostRepliesDoNotRepeatTransactions()
    {
        // Fuel is set to zero so that the fuel purchase below has something to supply.
        CreateStack();SaveFleet();var (c,ship)=await Connect();Dock(c,ship,Now()+1000,Aurora.Id);SetFuel(c,0,Now()+Credits);
        // FailCommits=1 makes one commit fail; FivePlaces must be unchanged afterwards, showing
        // nothing was partly applied.
        var before=FivePlaces(c,ship);_personal.FailCommits=1;Assert.That((await Buy(c,F2ServiceKind.Fuel)).Reason,Is.EqualTo("save_failed"));Assert.That(FivePlaces(c,ship),Is.EqualTo(before));
        await Buy(c,F2ServiceKind.Fuel);
        // Rebuilds a confirm that carries the digest of the last accepted quote, as a client would
        // resend it after losing the reply.
        var last=new ClientMessageProto{ShipServiceConfirm=new(){RequestId=3,OperationNumber=1,QuoteDigest=_sent.Last(x=>x.Message.ShipServiceQuote?.Ok==true).Message.ShipServiceQuote!.Digest,Kind=ShipServiceKindProto.ShipServiceKindFuel}};
        var commits=_personal.Commits;_sent.Clear();await Send(c,last);_processor.TickShipServices(Now()+6000);
        // The resent confirm must return Duplicate and leave the commit count unchanged.
        Assert.That(_sent.Single(x=>x.Message.ShipServiceResult!=null).Message.ShipServiceResult!.Status,Is.EqualTo(ShipServiceStatusProto.ShipServiceStatusDuplicate));Assert.That(_personal.Commits,Is.EqualTo(commits));
        // Uses the same failed-save-then-retry pattern for insurance with operation number 99.
        before=FivePlaces(c,ship);_personal.FailCommits=1;Assert.That((await Insure(c,FlyingPony,99)).Reason,Is.EqualTo("save_failed"));Assert.That(FivePlaces(c,ship),Is.EqualTo(before));
        // A third call with operation 99 must return a result equal to the earlier one without
        // another commit.
        var insured=await Insure(c,FlyingPony,99);Assert.That(insured.Success,Is.True);commits=_personal.Commits;Assert.That(await Insure(c,FlyingPony,99),Is.EqualTo(insured));Assert.That(_personal.Commits,Is.EqualTo(commits));
    }

    [Test]
    public async Task S7_PublicOwnersArePrivateAndReconnectIsFresh()
    {
        // Two sessions are connected; only the first is given credits, docked and emptied of fuel.
        CreateStack(personal:false,f2:true,protocol:true);var (a,first)=await Connect();var (b,second)=await Connect();first.ReplaceWallet(Credits,0,0);Dock(a,first,Now()+1000,Aurora.Id);SetFuel(a,0,Now()+Credits);
        _sent.Clear();await Buy(a,F2ServiceKind.Fuel);
        var target=second.ownedFleet.State.Ships.Single(s=>s.PresetId=="f1_pony_fixed").ShipInstanceId;var insured=await Insure(b,target,1);Assert.That(insured.Success,Is.True,insured.Reason);await _loop.FlushFilteredSnapshotsForTest();await _loop.EmitPlayerSessionSnapshotsForTest(Now());
        Assert.That(_sent.Count(x=>x.Message.PlayerSessionSnapshot!=null),Is.EqualTo(2));
        // Service quotes and results must reach only session a, and insurance results only session
        // b.
        Assert.That(_sent.Where(x=>x.Message.ShipServiceQuote!=null||x.Message.ShipServiceResult!=null).All(x=>x.Endpoint.Equals(a.Endpoint)),Is.True);Assert.That(_sent.Where(x=>x.Message.FleetInsuranceResult!=null).All(x=>x.Endpoint.Equals(b.Endpoint)),Is.True);
        foreach(var item in _sent.Where(x=>x.Message.PlayerSessionSnapshot!=null))
        {
            var owner=item.Endpoint.Equals(a.Endpoint)?Entity(a):Entity(b);var ids=owner.ownedFleet.State.Ships.Select(x=>x.ShipInstanceId).ToArray();
            // Each snapshot may list only ship ids from the receiving session's own fleet.
            Assert.That(item.Message.PlayerSessionSnapshot!.Fleet.All(s=>ids.Contains(s.ShipInstanceId)),Is.True);
        }
        // Disconnecting b must leave no store keys under its old session generation.
        var generation=b.SessionGeneration;_loop.HandleClientDisconnect(b.Endpoint);Assert.That(_store.Keys(generation),Is.Empty);
        var (again,newShip)=await Connect();Assert.That(again.SessionGeneration,Is.Not.EqualTo(generation));
        // The new session starts with a new generation, no retired ships, a zero ledger high-water
        // mark and a zero transition sequence.
        Assert.That(newShip.ownedFleet.State.RetiredShips,Is.Empty);Assert.That(newShip.ownedFleet.State.ServiceLedger!.HighWater,Is.Zero);Assert.That(_store.TransitionSequence(Key(again)),Is.Zero);
    }
}
