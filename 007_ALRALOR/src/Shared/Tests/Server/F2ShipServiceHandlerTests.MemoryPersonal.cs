/*
 * Gives the ship service handler tests an in-memory player store and a helper that sends one quote
 * request through the message processor. The store seeds a session from its own fields, copies
 * contract commits into those same fields, and can be told to fail a set number of commits before
 * it succeeds. QuoteAsync sends a request with a copy of the connection's control context, runs
 * one processor update and returns the newest quote that was sent.
 */
using System.IO;
using System.Linq;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server;

public sealed partial class F2ShipServiceHandlerTests
    {
        private sealed class MemoryPersonal : IContractProgressStore, IPersonalShipPoseStore, IPersonalFleetCaptureStore
        {
            public long Credits = 5000;
            public bool FtueCompleted = true;
            public OwnedFleetData Fleet;
            public int FailCommits;
            public int Commits;
            public ContractSessionData Session;
            public PlayerSessionSeed Seed() =>
                new(Credits, 0, 0, FtueCompleted, Session?.Clone(), Fleet?.Clone(), null);
            public void CommitContractProgress(ContractProgressSnapshot snapshot)
            {
                // Each failing commit uses up one of FailCommits and leaves all fields untouched,
                // so FailCommits = 2 makes the first two commits throw and the third apply.
                if (FailCommits > 0)
                {
                    FailCommits--;
                    throw new IOException("запись Personal отказала (тест)");
                }
                Fleet = snapshot.Fleet?.Clone();
                Session = snapshot.Session?.Clone();
                FtueCompleted = snapshot.FtueCompleted;
                Credits = snapshot.CreditsBalance;
                Commits++;
            }
            public PersonalShipPose GetRestorePose() => Fleet?.Ship(Fleet.ActiveShipInstanceId).Pose;
            public void CapturePose(PersonalShipPose pose) { }
            public void PersistPose() { }
            public void CaptureShip(OwnedShipData ship, ulong controlVersion)
            {
                if (Fleet == null) return;
                var i = Fleet.Ships.FindIndex(s => s.ShipInstanceId == ship.ShipInstanceId);
                Fleet.Ships[i] = ship.Clone();
            }
        }

        private async System.Threading.Tasks.Task<ShipServiceQuoteProto> QuoteAsync(ClientConnection c, ShipServiceQuoteRequestProto request)
        {
            await _processor.ProcessMessage(new ClientMessageProto
            {
                ControlContext = c.ControlContext.Clone(),
                ShipServiceQuoteRequest = request,
            }.ToByteArray(), c.Endpoint);
            await _processor.UpdateAsync();
            // Last returns the newest quote, so quotes left in _sent by earlier calls are skipped;
            // it throws InvalidOperationException if no quote was sent.
            return _sent.Last(x => x.Message.ShipServiceQuote != null).Message.ShipServiceQuote;
        }
    }
