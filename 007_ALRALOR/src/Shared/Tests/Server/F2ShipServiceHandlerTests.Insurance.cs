/*
 * Exercises fleet insurance in the F2 ship service handler. A client sends a FleetInsuranceRequest
 * that retires the ship FlyingPony; the processor handles the bytes, UpdateAsync runs, and
 * TickFleetInsurance is called with a later time so the replacement is produced. The tests then
 * inspect the frames captured in _sent. Whether the retired ship is the active one decides whether
 * the control context changes and a context config is sent. Each test ends by resending the
 * identical request, with the same OperationId, and checks that the replay adds no new config,
 * version bump, commit or retirement.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Services;
namespace ALRALOR.Shared.Tests.Server;

using Math = System.Math;
public sealed partial class F2ShipServiceHandlerTests
{
    /// <summary>
    /// Cases cover an active ship retired in the last-dock sector (1), an active ship retired in
    /// another sector (2), and an inactive ship retired in sector 2.
    /// </summary>
    [TestCase(true,1),TestCase(true,2),TestCase(false,2)]
    public async Task InsuranceContextConfigIsDeliveredOnlyForActiveReplacement(bool activePony,int originalSectorId)
    {
        // The last dock set next is sector 1, station 2, so an active replacement must move the
        // connection to sector 1.
        CreateStack(true,true,true);SaveFleet();_personal.Fleet.ActiveShipInstanceId=activePony?FlyingPony:DockedMir;var active=_personal.Fleet.Ship(FlyingPony);
        active.Pose=active.Pose with{SectorId=originalSectorId};_personal.Session=new ContractSessionData{LastDock=new PilotLastDock{SectorId=1,StationId=2}};
        var (connection,source)=await Connect();await _loop.FlushFilteredSnapshotsForTest();
        // Clearing the descriptor record and _sent limits the frames inspected below to the
        // insurance step; before is kept to compare versions and equality later.
        var before=connection.ControlContext.Clone();connection.F2SentDescriptorShas.Clear();_sent.Clear();
        var request=new ClientMessageProto{ControlContext=before.Clone(),FleetInsuranceRequest=new()
        {
            OperationId=new String('c',32),RetireShipInstanceId=FlyingPony
        }};
        await _processor.ProcessMessage(request.ToByteArray(),connection.Endpoint);await _processor.UpdateAsync();
        // The tick time is 10 past Now(), so the insurance work queued by the request can complete
        // before snapshots are flushed.
        _processor.TickFleetInsurance(Now()+10);await _loop.FlushFilteredSnapshotsForTest();
        // Only frames for this connection's endpoint are kept, in send order, so the index
        // comparisons below assert ordering.
        var frames=_sent.Where(frame=>frame.Endpoint.Equals(connection.Endpoint)).Select(frame=>frame.Message).ToList();
        var resultIndex=frames.FindIndex(frame=>frame.FleetInsuranceResult!=null);
        Assert.That(resultIndex,Is.GreaterThanOrEqualTo(0));
        Assert.That(frames[resultIndex].FleetInsuranceResult.Success,Is.True,frames[resultIndex].FleetInsuranceResult.Reason);
        Assert.That(frames[resultIndex].FleetInsuranceResult.ControlChanged,Is.EqualTo(activePony));
        var snapshotIndex=frames.FindIndex(frame=>frame.WorldSnapshot!=null);
        Assert.That(snapshotIndex,Is.GreaterThan(resultIndex),"после страховки нужен реальный затронутый снимок");
        Assert.That(frames[snapshotIndex].WorldSnapshot.SectorId,Is.EqualTo(connection.SectorId));
        Assert.That(frames[snapshotIndex].ControlContext.Version,Is.EqualTo(connection.ControlContext.Version));
        // No snapshot may carry sector or location config; those arrive only inside a
        // ContextConfig frame.
        Assert.That(frames.Where(frame=>frame.WorldSnapshot!=null).All(frame=>
            frame.WorldSnapshot.SectorConfig==null&&frame.WorldSnapshot.LocationConfig==null),Is.True);
        if(activePony)
        {
            Assert.That(connection.SectorId,Is.EqualTo(1));
            // The control context version rises by exactly one for an active replacement.
            Assert.That(connection.ControlContext.Version,Is.EqualTo(before.Version+1));
            var configIndex=frames.FindIndex(frame=>frame.ContextConfig!=null);
            Assert.That(frames.Count(frame=>frame.ContextConfig!=null),Is.EqualTo(1));
            // Required order is result, then a single context config, then the ship descriptor,
            // then the first snapshot.
            Assert.That(configIndex,Is.GreaterThan(resultIndex).And.LessThan(snapshotIndex),
                "итог страховки → разовый 21 → первый снимок нового контекста");
            Assert.That(frames.FindIndex(frame=>frame.F2ShipDescriptor!=null),Is.GreaterThan(configIndex).And.LessThan(snapshotIndex));
            // The config frame and its embedded context must match the connection's current
            // context with the F2 part cleared.
            var expected=connection.ControlContext.Clone();expected.F2=null;
            Assert.That(frames[configIndex].ControlContext,Is.EqualTo(expected));
            Assert.That(frames[configIndex].ContextConfig.ControlContext,Is.EqualTo(expected));
            var world=_manager.GetWorld(connection.SectorId);
            // Both config payloads must equal values rebuilt from the world of the connection's
            // current sector.
            Assert.That(frames[configIndex].ContextConfig.SectorConfig,
                Is.EqualTo(_processor.Gate.BuildSectorConfigSnapshot(world.Context)));
            Assert.That(frames[configIndex].ContextConfig.LocationConfig,
                Is.EqualTo(EntitySerializer.ToProto(world.LocationConfig)));
        }
        else
        {
            // Retiring an inactive ship sends no config, leaves the context equal to before, and
            // keeps the same entity object.
            Assert.That(frames.Any(frame=>frame.ContextConfig!=null),Is.False,"замена неактивного борта не меняет контекст и не шлёт 21");
            Assert.That(connection.ControlContext,Is.EqualTo(before));
            Assert.That(Entity(connection),Is.SameAs(source));
        }
        // The replay uses the same serialized request, so it carries the same OperationId.
        _sent.Clear();
        await _processor.ProcessMessage(request.ToByteArray(),connection.Endpoint);await _processor.UpdateAsync();
        await _loop.FlushFilteredSnapshotsForTest();
        Assert.That(_sent.Any(frame=>frame.Message.ContextConfig!=null),Is.False,"повтор страховой квитанции не должен повторно слать конфиг той же тройки");
        // After the replay the version is still before+1 when active and unchanged when inactive,
        // so the replay did not bump it.
        Assert.That(connection.ControlContext.Version,Is.EqualTo(before.Version+(activePony?1UL:0)));
    }
    /// <summary>
    /// Cases include zero credits and fuel below, near and above the 3000 floor checked later.
    /// </summary>
    [TestCase(true,0,100.0),TestCase(true,10000,8000.0),TestCase(true,10000,12000.0),TestCase(false,0,100.0),TestCase(false,10000,12000.0)]
    public async Task InsuranceAlwaysAvailableAndReplay(bool activePony,long credits,double fuel)
    {
        CreateStack(true,true,true);SaveFleet();_personal.Credits=credits;
        _personal.Fleet.ActiveShipInstanceId=activePony?FlyingPony:DockedMir;
        // The checkpoint gives the retiring ship the case's fuel amount, which the replacement's
        // fuel is derived from.
        var old=_personal.Fleet.Ship(FlyingPony);old.F2=F2ShipCheckpointData.From(F2ServiceFixture.Checkpoint(_f.Pony,old.ShipInstanceId,fuel,0));
        _personal.Session=new ContractSessionData{LastDock=new PilotLastDock{SectorId=1,StationId=2}};
        // Moving the active ship to sector 2 makes the replacement's dock in sector 1 a sector
        // change.
        if(activePony)old.Pose=old.Pose with{SectorId=2};
        var (connection,_)=await Connect();
        await _loop.FlushFilteredSnapshotsForTest();
        // Frames from connect are cloned before _sent is cleared so the optional trace can include
        // them.
        var initialFrames=_sent.Select(x=>x.Message.Clone()).ToList();
        connection.F2SentDescriptorShas.Clear();
        var version=connection.ControlContext.Version;
        // oldKey names the retired ship's runtime entry under the current session generation; it
        // must be gone from _store afterwards.
        var before=connection.ControlContext.Clone();var oldKey=new F2RuntimeKey(connection.SessionGeneration,FlyingPony);_sent.Clear();
        var request=new ClientMessageProto{ControlContext=before,FleetInsuranceRequest=new()
        {
            OperationId=new String('a',32),RetireShipInstanceId=FlyingPony
        }};
        await _processor.ProcessMessage(request.ToByteArray(),connection.Endpoint);await _processor.UpdateAsync();
        _processor.TickFleetInsurance(Now()+10);
        var result=_sent.First(x=>x.Message.FleetInsuranceResult!=null).Message;
        Assert.That(result.FleetInsuranceResult.Success,Is.True,result.FleetInsuranceResult.Reason);
        var next=Entity(connection);var fleet=next.ownedFleet.State;var replacement=fleet.Ship(result.FleetInsuranceResult.NewShipInstanceId);
        // The expected result is three ships, one retired entry, and a replacement with Number 20.
        Assert.That((fleet.Ships.Count,fleet.RetiredShips!.Count,replacement.Number),Is.EqualTo((3,1,20)));
        Assert.That((replacement.Pose!.SectorId,replacement.Pose.StationId,replacement.Pose.Docked),Is.EqualTo((1,2,true)));
        // Fuel is raised to at least 3000: 100 gives 3000, while 8000 and 12000 stay as they are.
        Assert.That(replacement.F2!.Read(_f.Pony.Flight).Governor.resourceMassKg[0].massKg,Is.EqualTo(Math.Max(fuel,3000)));
        Assert.That(replacement.F2.Read(_f.Pony.Flight).Governor.electricalChargeJ,Is.EqualTo(9_000_000_000));
        // The balance is unchanged, including at zero credits, so insurance costs nothing here.
        Assert.That(next.wallet.CreditsBalance,Is.EqualTo(credits));Assert.That(_store.Contains(oldKey),Is.False);
        Assert.That(fleet.RetiredShips!.Single().Ship,Is.Null,"дверь D компактирует полный снимок без ссылок");
        Assert.That(connection.ControlContext.Version,Is.EqualTo(version+(activePony?1UL:0)));Assert.That(result.FleetInsuranceResult.ControlChanged,Is.EqualTo(activePony));
        // For an active replacement the result carries an F2 context for the same entity, and the
        // descriptor follows the result.
        if(activePony){Assert.That(result.ControlContext.F2,Is.Not.Null);Assert.That(result.ControlContext.EntityId,Is.EqualTo(connection.EntityId));Assert.That(_sent.FindIndex(x=>x.Message.F2ShipDescriptor!=null),Is.GreaterThan(_sent.FindIndex(x=>x.Message.FleetInsuranceResult!=null)));}else{Assert.That(result.ControlContext.F2,Is.Null);}
        await _loop.FlushFilteredSnapshotsForTest();
        // The trace is written only for the active, zero-credit case when the environment variable
        // is "1"; frames get synthetic times i*10 ms and are stored as base64 protobuf.
        if(activePony&&credits==0&&Environment.GetEnvironmentVariable("U2_WRITE_F2_INSURANCE_TRACE")=="1")
        {
            var frames=initialFrames.Concat(_sent.Select(x=>x.Message));
            var trace=new{raw="insurance",pony="diesel_pony",sectorId=0,entityId=0,controlVersion=0,frames=frames.Select((m,i)=>new
                {
                    kind="server",atMs=i*10,protobufB64=Convert.ToBase64String(m.ToByteArray())})};
            File.WriteAllText(Path.Combine(SectorTestPaths.RepoRoot(),"src/clients/unity/Assets/_Project/Tests/EditMode/F2Traces/insurance.json"),
                JsonSerializer.Serialize(trace));
        }
        // The commit count is recorded so the replay below can be shown to return an equal result
        // without persisting anything or adding a retired entry.
        var commits=_personal.Commits;_sent.Clear();
        await _processor.ProcessMessage(request.ToByteArray(),connection.Endpoint);await _processor.UpdateAsync();
        Assert.That(_sent.Single(x=>x.Message.FleetInsuranceResult!=null).Message.FleetInsuranceResult,Is.EqualTo(result.FleetInsuranceResult));
        Assert.That(_personal.Commits,Is.EqualTo(commits));Assert.That(fleet.RetiredShips!.Count,Is.EqualTo(1));
    }
}
