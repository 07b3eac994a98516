/*
 * Tests that drive ship-service quotes and confirms through the server's message path and check
 * the replies and the state they leave behind. A typical test calls CreateStack, connects a
 * client, and docks it. It then feeds serialized ClientMessageProto bytes to
 * _processor.ProcessMessage and drains them with UpdateAsync. Confirms only take effect after Tick
 * runs the game loop. Replies are read back from the shared _sent list, newest last, and the
 * effect is checked in _store checkpoints, the wallet and the service ledger. The cases cover
 * outbound size limits, refused quotes, one-click repair with a byte-identical retry, and replayed
 * or stale confirms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Entitas;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Network.F2;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Services;

namespace ALRALOR.Shared.Tests.Server;

// Полный F2-путь корабельных сервисов: UDP → MessageProcessor → ShipServiceHandler →
// ServerInputQueue → ServerGameLoop (ShipServiceSystem) → ledger/checkpoint/wallet.
public sealed partial class F2ShipServiceHandlerTests
{
    [Test]
    public async Task FinalFleetEnvelopeIsBounded()
    {
        CreateStack(true, true, false, null, 0UL);
        SaveFleet();
        var (client, _) = await Connect();
        var snapshot = new PlayerSessionSnapshotProto();
        snapshot.Fleet.Add(new FleetShipProto
        {
            ShipInstanceId = "pony",
            F2 = new FleetShipF2SummaryProto()
        });
        // Pads PilotName so the snapshot sits a few bytes under the reliable limit, and the
        // ServerMessageProto wrapper still fits (asserted next). Only the transport's own envelope
        // then pushes the datagram over the limit.
        snapshot.PilotName = new string('x', F2WireLimits.MaxReliableMessageBytes - snapshot.CalculateSize() - 8);
        ServerMessageProto message = new() { PlayerSessionSnapshot = snapshot };
        Assert.That(message.CalculateSize(), Is.LessThanOrEqualTo(F2WireLimits.MaxReliableMessageBytes));
        // Drops replies produced by Connect, so the emptiness check below sees only this
        // SendAsync.
        _sent.Clear();

        await _udp.SendAsync(message.ToByteArray(), client.Endpoint, OutboundKind.Control, reliable: true);
        Assert.That(_sent, Is.Empty, "конверт выводит сообщение за предел — оно не отправляется");
    }

    [Test]
    public async Task OversizedServiceReplyUsesShortRefusal()
    {
        CreateStack(true, true, false, null, 0UL);
        SaveFleet();
        var (client, _) = await Connect();
        _sent.Clear();
        // The Reason alone is as large as the whole limit, so the quote cannot fit. The handler is
        // expected to send exactly one short ShipServiceResult instead, keeping the quote's
        // RequestId 77 and OperationNumber 5 with reason "message_too_big".
        _processor.SendServiceWire(client, new ServerMessageProto
        {
            ShipServiceQuote = new ShipServiceQuoteProto
            {
                RequestId = 77, OperationNumber = 5,
                Reason = new string('x', F2WireLimits.MaxReliableMessageBytes),
            },
        });
        Assert.That(_sent.Count, Is.EqualTo(1));
        var reply = _sent.Single();
        Assert.That(reply.Endpoint, Is.EqualTo(client.Endpoint));
        Assert.That(reply.Message.CalculateSize(), Is.LessThanOrEqualTo(F2WireLimits.MaxReliableMessageBytes));
        Assert.That(reply.Message.ShipServiceResult, Is.Not.Null);
        Assert.That((reply.Message.ShipServiceResult.RequestId,
                        reply.Message.ShipServiceResult.OperationNumber, reply.Message.ShipServiceResult.Reason),
            Is.EqualTo((RequestId: 77UL, OperationNumber: 5UL, Reason: "message_too_big")));
    }

    [Test]
    public async Task PublicRefusedPriceSurvivesWireAndCannotSpendOrRefill()
    {
        CreateStack(false, true, false, null, 0UL);
        var (client, ship) = await Connect();
        var now = Dock(client, ship, Now() + 1000, Aurora.Id);
        SetFuel(client, 0, now + 10);
        F2ShipCheckpointV1 before = _store.Checkpoint(Key(client))!;
        // Records the ledger high-water mark before the attempt, treating a missing ledger as 0,
        // so the test can later show that no receipt was written.
        var ledger = (long)(ship.ownedFleet.State.ServiceLedger?.HighWater ?? 0UL);

        await _processor.ProcessMessage(new ClientMessageProto
        {
            ControlContext = client.ControlContext.Clone(),
            ShipServiceQuoteRequest = new ShipServiceQuoteRequestProto
            {
                RequestId = 51, Kind = ShipServiceKindProto.ShipServiceKindFuel,
            },
        }.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();
        var quote = _sent.Last(x => x.Message.ShipServiceQuote != null).Message.ShipServiceQuote!;
        // A refused quote still carries the public price: 1500 credits for 6000 fuel units. Only
        // Ok and Reason mark it as refused.
        Assert.That((quote.Ok, quote.Reason, quote.TotalCredits, quote.Lines.Single().Units),
            Is.EqualTo((false, "insufficient_funds", 1500L, 6000UL)));
        // An empty digest gives the client nothing valid to echo back in a confirm.
        Assert.That(quote.Digest, Is.EqualTo(ByteString.Empty));

        // Confirms the refused quote anyway, echoing its empty digest, to prove it cannot be
        // turned into a spend or a refill.
        await _processor.ProcessMessage(new ClientMessageProto
        {
            ControlContext = client.ControlContext.Clone(),
            ShipServiceConfirm = new ShipServiceConfirmProto
            {
                RequestId = quote.RequestId, Kind = quote.Kind,
                OperationNumber = quote.OperationNumber, QuoteDigest = quote.Digest,
            },
        }.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();
        // Confirms are applied by the game loop, so a Tick is needed before any effect or result
        // can appear.
        Tick(now + 33);

        Assert.That(ship.wallet.CreditsBalance, Is.Zero);
        // Fuel mass in the checkpoint must equal the value captured before the confirm.
        Assert.That(_store.Checkpoint(Key(client))!.Governor.resourceMassKg[0].massKg,
            Is.EqualTo(before.Governor.resourceMassKg[0].massKg));
        Assert.That(ship.ownedFleet.State.ServiceLedger?.HighWater ?? 0, Is.EqualTo(ledger));
        var refusal = _sent.Last(x => x.Message.ShipServiceResult?.RequestId == quote.RequestId).Message.ShipServiceResult!;
        Assert.That((refusal.Status, refusal.Reason), Is.EqualTo((ShipServiceStatusProto.ShipServiceStatusRefused, "insufficient_funds")));
    }

    [TestCase(false)]
    [TestCase(true)]
    public async Task OneClickRepairUsesDisplayedPriceAndWireRetryChargesOnce(bool singleModule)
    {
        CreateStack(true, true, false, null, 0UL);
        SaveFleet();
        // Seeds the active ship docked at Aurora with Health 450, engine-march at 0.64 and
        // generator at 0.70. Both modules are below 1, so an "all" repair covers both.
        OwnedShipData pony = _personal.Fleet.Ship(FlyingPony);
        _personal.Fleet.ActiveShipInstanceId = FlyingPony;
        pony.Pose = new PersonalShipPose(1, Aurora.Position.X, Aurora.Position.Y, 0, 0, 0, 0, true, Aurora.Id);
        pony.Health = 450;
        pony.F2 = F2ShipCheckpointData.From(F2ServiceFixture.Checkpoint(_f.Pony, FlyingPony, null, null,
            new Dictionary<string, double>
            {
                ["engine-march"] = 0.64,
                ["generator"] = 0.70,
            }));
        var (client, ship) = await Connect();
        var now = Dock(client, ship, Now() + 1000, Aurora.Id);
        // Acts like a real client. Request builds the quote request and Receive takes a shown
        // quote. Confirm builds the confirm from the stored quote, and in the single-module branch
        // Receive returns the confirm directly.
        var genuineClient = new F2ServiceClientState();

        var shown = await Quote(client, genuineClient.Request(
            ShipServiceKindProto.ShipServiceKindRepair, "all", 0, default));
        Assert.That(shown.Ok, Is.True, shown.Reason);
        genuineClient.Receive(shown);
        // The expected charge is the engine-march line from the full quote. The single-item quote
        // must therefore charge exactly the price that was displayed.
        var price = singleModule
            ? shown.Lines.Single(l => l.ItemId == "engine-march").Credits
            : shown.TotalCredits;
        var confirm = singleModule
            ? genuineClient.Receive(await Quote(client, genuineClient.RequestRepairItem("engine-march", 0)))
            : genuineClient.Confirm();
        Assert.That(confirm, Is.Not.Null);
        // Kept as bytes-to-be so the identical message can be resent below as a network retry.
        var wire = new ClientMessageProto { ControlContext = client.ControlContext.Clone(), ShipServiceConfirm = confirm };

        await _processor.ProcessMessage(wire.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();
        Tick(now + 33);
        Assert.That(_sent.Last(x => x.Message.ShipServiceResult != null).Message
            .ShipServiceResult!.Status, Is.EqualTo(ShipServiceStatusProto.ShipServiceStatusApplied));
        var repaired = _store.Checkpoint(Key(client))!;
        Assert.That(repaired.Durability.Module("engine-march").R, Is.EqualTo(1));
        // Заказ только на engine-march не трогает generator: один клик — все плохие модули.
        Assert.That(repaired.Durability.Module("generator").R,
            Is.EqualTo(singleModule ? .7 : 1).Within(1e-9));
        // A full repair raises Health from 450 to 900. Repairing only engine-march leaves it at
        // 450.
        Assert.That(ship.health.Current_HP, Is.EqualTo(singleModule ? 450 : 900));
        Assert.That(ship.wallet.CreditsBalance, Is.EqualTo(Credits - price));
        // Calling Confirm again after applying yields byte-identical output, so any client retry
        // carries exactly the same confirm.
        Assert.That(genuineClient.Confirm()!.ToByteArray(), Is.EqualTo(confirm.ToByteArray()));

        // Resends the same wire bytes. The result must be Duplicate, the balance must be
        // unchanged, and the ledger must hold only one receipt.
        await _processor.ProcessMessage(wire.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();
        Tick(now + 66);
        Assert.That(_sent.Last(x => x.Message.ShipServiceResult != null).Message
            .ShipServiceResult!.Status, Is.EqualTo(ShipServiceStatusProto.ShipServiceStatusDuplicate));
        Assert.That(ship.wallet.CreditsBalance, Is.EqualTo(Credits - price));
        Assert.That(ship.ownedFleet.State.ServiceLedger!.Receipts, Has.Count.EqualTo(1));
    }

    /// <summary>
    /// Sends a quote request, drains it, and returns the newest quote in _sent. Last throws if no
    /// quote was sent, which fails the calling test.
    /// </summary>
    private async Task<ShipServiceQuoteProto> Quote(
        ClientConnection client, ShipServiceQuoteRequestProto request)
    {
        ClientMessageProto message = new()
        {
            ControlContext = client.ControlContext.Clone(),
            ShipServiceQuoteRequest = request,
        };
        await _processor.ProcessMessage(message.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();
        return _sent.Last(x => x.Message.ShipServiceQuote != null).Message.ShipServiceQuote!;
    }

    [Test]
    public async Task WireQuoteConfirmReplayAndStaleContext()
    {
        CreateStack(true, true, false, null, 0UL);
        SaveFleet();
        var (client, ship) = await Connect();
        var now = Dock(client, ship, Now() + 1000, Aurora.Id);
        SetFuel(client, 0, now + 10);
        var request = new ClientMessageProto
        {
            ControlContext = client.ControlContext.Clone(),
            ShipServiceQuoteRequest = new ShipServiceQuoteRequestProto
            {
                RequestId = 41,
                Kind = ShipServiceKindProto.ShipServiceKindFuel,
            },
        };
        await _processor.ProcessMessage(request.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();

        var reply = _sent.Last(x => x.Message.ShipServiceQuote != null);
        ShipServiceQuoteProto quote = reply.Message.ShipServiceQuote!;
        Assert.That(reply.Endpoint, Is.EqualTo(client.Endpoint));
        // With fuel set to 0, the docked ship is quoted 6000 units for 1500 credits, matching the
        // refused case above.
        Assert.That((quote.RequestId, quote.Ok, quote.TotalCredits, quote.Lines.Single().Units),
            Is.EqualTo((41UL, true, 1500L, 6000UL)));
        // A successful quote carries a 32-byte digest, which the confirm must echo.
        Assert.That(quote.Digest.Length, Is.EqualTo(32));

        // The confirm uses RequestId 42, not the quote's 41. It still applies, so matching relies
        // on OperationNumber, Kind and digest rather than the request id.
        var confirm = new ClientMessageProto
        {
            ControlContext = request.ControlContext.Clone(),
            ShipServiceConfirm = new ShipServiceConfirmProto
            {
                RequestId = 42, OperationNumber = quote.OperationNumber,
                QuoteDigest = quote.Digest, Kind = quote.Kind,
            },
        };
        await _processor.ProcessMessage(confirm.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();
        Tick(now + 33);
        var applied = _sent.Last(x => x.Message.ShipServiceResult != null);
        Assert.That((int)applied.Message.ShipServiceResult!.Status, Is.EqualTo((int)ShipServiceStatusProto.ShipServiceStatusApplied));
        Assert.That(applied.Message.ShipServiceResult.CreditsAfter, Is.EqualTo(Credits - 1500));
        // The result carries no F2 control context and stays within the reliable size limit.
        Assert.That(applied.Message.ControlContext.F2, Is.Null);
        Assert.That(applied.Message.CalculateSize(), Is.LessThanOrEqualTo(F2WireLimits.MaxReliableMessageBytes));

        // Snapshots player state before the replays, so each replay can be shown to change
        // nothing.
        string before = FivePlaces(client, ship);
        // A replay with a much newer context Version is still recognised as a Duplicate.
        confirm.ControlContext.Version += 100;
        await _processor.ProcessMessage(confirm.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();
        Assert.That((int)_sent.Last(x => x.Message.ShipServiceResult != null).Message.ShipServiceResult!.Status,
            Is.EqualTo((int)ShipServiceStatusProto.ShipServiceStatusDuplicate));
        Assert.That(FivePlaces(client, ship), Is.EqualTo(before));

        // An OperationNumber that does not match the current context is refused as "stale_context"
        // and leaves the state untouched.
        confirm.ShipServiceConfirm.OperationNumber++;
        await _processor.ProcessMessage(confirm.ToByteArray(), client.Endpoint);
        await _processor.UpdateAsync();
        Assert.That(_sent.Last(x => x.Message.ShipServiceResult != null).Message.ShipServiceResult!.Reason,
            Is.EqualTo("stale_context"));
        Assert.That(FivePlaces(client, ship), Is.EqualTo(before));
    }
}
