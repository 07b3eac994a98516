/*
 * Carries out a confirmed station service through a fixed series of gates: the control context
 * must match, the ship service context must resolve, and the service ledger must treat the
 * operation number as new. A freshly built quote must then carry the same digest the client
 * confirmed. Only after that is the transaction applied to a captured candidate, which
 * ContractProgressCommit stores and passes to PublishShipService to copy into the live entity.
 * Each failed gate returns a refusal with a reason, and a repeated operation is answered with its
 * remembered receipt instead of being applied again.
 */
using System;
using System.IO;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Server.Network
{
    public partial class MessageProcessor
    {
        /// <summary>
        /// Исполнение подтверждённой станционной услуги (заправка, зарядка, ремонт): журнал
        /// услуг решает судьбу номера операции, свежий quote обязан совпасть с подтверждённым,
        /// транзакция применяется к снимку прогресса, который сохраняется и публикуется в мир.
        /// </summary>
        internal ShipServiceResult ExecuteShipService(ALRALOR.Shared.Network.ClientConnection connection,
            ShipServiceConfirm confirm, long nowMs)
        {
            if (!ContextMatches(connection, confirm.Context))
                return Refusal(confirm, ShipServiceReason.StaleContext);
            var c = ResolveShipService(connection, out var refusal);
            if (c == null) return Refusal(confirm, refusal);
            var ledger = c.Entity.ownedFleet.State.ServiceLedger;
            if (ledger == null) return Refusal(confirm, ShipServiceReason.F2Disabled);
            // Decisions other than these four fall through to the quote step. The Duplicate branch
            // answers with the receipt remembered for that operation and the current balance,
            // without applying the service again.
            switch (ledger.Decide(confirm.OperationNumber, confirm.QuoteDigest, out var remembered))
            {
                case F2ServiceLedgerDecision.Duplicate:
                    return new ShipServiceResult { RequestId = confirm.RequestId, OperationNumber = confirm.OperationNumber,
                        Status = ShipServiceStatus.Duplicate, Receipt = remembered, CreditsAfter = c.Entity.wallet.CreditsBalance };
                case F2ServiceLedgerDecision.Conflict:
                    return Refusal(confirm, ShipServiceReason.OperationConflict);
                case F2ServiceLedgerDecision.Expired:
                    return Refusal(confirm, ShipServiceReason.OperationExpired);
                case F2ServiceLedgerDecision.Unknown:
                    return Refusal(confirm, ShipServiceReason.OperationUnknown);
            }

            var quote = BuildQuote(connection, c, confirm.Kind, confirm.RepairItems, confirm.OperationNumber);
            if (!quote.Ok) return Refusal(confirm, quote.Reason);
            // A digest that differs from the confirmed one is refused as QuoteChanged, and the
            // fresh quote is returned with the refusal.
            if (!string.Equals(quote.Digest, confirm.QuoteDigest, StringComparison.Ordinal))
                return Refusal(confirm, ShipServiceReason.QuoteChanged, quote);

            // Apply works on the captured candidate. The live entity changes only later, through
            // PublishShipService during the commit step.
            var candidate = FleetActivation.CaptureCandidate(c.Entity, connection.SectorId);
            F2ServiceReceiptV1 receipt;
            try
            {
                receipt = ShipServiceTransaction.Apply(candidate, quote, c.Profile, nowMs);
            }
            catch (InvalidOperationException)
            {
                // Both failure kinds from Apply are reported as QuoteChanged with the fresh quote,
                // not as distinct errors.
                return Refusal(confirm, ShipServiceReason.QuoteChanged, quote);
            }
            catch (F2FlightRefusalException)
            {
                return Refusal(confirm, ShipServiceReason.QuoteChanged, quote);
            }
            try
            {
                // An IO or access failure during the commit yields SaveFailed. Other exception
                // types are not caught here and propagate to the caller.
                ContractProgressCommit.Commit(_contractProgressStore, candidate, next => PublishShipService(c, next));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Refusal(confirm, ShipServiceReason.SaveFailed);
            }
            // CreditsAfter is read after the commit step, so it shows the wallet written by
            // PublishShipService if the callback ran.
            return new ShipServiceResult { RequestId = confirm.RequestId, OperationNumber = confirm.OperationNumber,
                Status = ShipServiceStatus.Applied, Receipt = receipt, CreditsAfter = c.Entity.wallet.CreditsBalance };
        }

        /// <summary>Сохранённый итог услуги переходит в живой мир: кошелёк, парк, здоровье и F2-состояние борта.</summary>
        private static void PublishShipService(ShipServiceContext c, ContractProgressSnapshot next)
        {
            var entity = c.Entity;
            entity.ReplaceWallet(next.CreditsBalance, next.CreditsReservedDeposit, next.ContractsCompletedTotal);
            entity.ownedFleet.State = next.Fleet;
            // The entity's health is taken from the active ship of the new fleet, not from the
            // previous live state.
            var ship = next.Fleet.Ship(next.Fleet.ActiveShipInstanceId);
            entity.ReplaceHealth(ship.Health, ship.MaxHealth);
            // The checkpoint keeps its current state version and takes the F2 state read from the
            // active ship with the service profile.
            c.Store.ReplaceCheckpoint(c.Key, c.Store.StateVersion(c.Key), ship.F2.Read(c.Profile), c.World.F2Adapter);
            // Масса борта следует за купленным топливом сразу, не дожидаясь такта полёта.
            ALRALOR.Shared.ECS.Systems.CargoMassSystem.Refresh(entity);
            entity.MarkPlayerSessionDirty();
        }
    }
}
