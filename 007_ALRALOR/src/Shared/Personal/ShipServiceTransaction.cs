using System;
using System.Linq;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Personal
{
    /// <summary>
    /// One station service changes four authorities together:
    /// wallet credits,
    /// the serviced ship's durable f2 body (reserves or block durability),
    /// the ship's health,
    /// and the service ledger decision.
    /// They are applied to ONE candidate snapshot which the caller commits through the single
    /// commit+publish path, so a refused commit publishes nothing
    /// and the numbered sequence never outruns an accepted settlement.
    ///
    /// The checkpoint is re-validated against the profile before it is sealed:
    /// a service never lands a governor state the profile would refuse.
    /// No checkpoint is executed here —
    /// execution stays in the checkpoint gates, never in ship/service authority.
    /// </summary>
    public static class ShipServiceTransaction
    {
        /// <summary>Joules in one megajoule (the service tariff's charge unit).</summary>
        const double JoulesPerMegajoule = 1.0e6;

        /// <summary>
        /// Apply the quote to the candidate snapshot.
        /// The priced ordinal routes through the high-water decision once:
        /// Execute debits the exact quoted total; every other answer is refused and remembers nothing.
        /// </summary>
        /// <param name="candidate">Progress snapshot; its Fleet must be the live one.</param>
        /// <param name="quote">The constraint-valid quote; ok required.</param>
        /// <param name="profile">The active profile (bounds and resource identities).</param>
        /// <param name="nowUnixMs">The seal time, from the ship's own clock.</param>
        /// <returns>The settlement receipt of this operation's journal record.</returns>
        public static F2ServiceReceiptV1 Apply(ContractProgressSnapshot candidate, F2ServiceQuote quote,
            F2FlightProfile profile, long nowUnixMs) {
            ArgumentNullException.ThrowIfNull(candidate);
            ArgumentNullException.ThrowIfNull(quote);
            ArgumentNullException.ThrowIfNull(profile);
            if (!quote.Ok)
                throw new InvalidOperationException($"Транзакция требует принятый quote: {quote.Reason}");
            var fleetOrNull = candidate.Fleet;
            if (fleetOrNull is null)
                throw new InvalidOperationException("Транзакция услуги требует парк в candidate.");
            var fleet = fleetOrNull;
            var ledger = fleet.ServiceLedger
                ?? throw new InvalidOperationException("Парк без журнала услуг (schema ≤ 4): услуги только при F2.");
            // Services apply only to the active ship, which is the one whose runtime the governor
            // state comes from.
            if (fleet.ActiveShipInstanceId != quote.ShipInstanceId)
                throw new InvalidOperationException("Услуга адресована не активному борту.");
            // The only durable decision: map the priced ordinal against the ledger high-water.
            // A non-execute decision spends nothing and appends nothing.
            var decision = ledger.Decide(quote.OperationNumber, quote.Digest, out var remembered);
            if (decision != F2ServiceLedgerDecision.Execute)
                throw new InvalidOperationException("Номер операции не следует за high-water журнала.");
            // Reserved deposits cannot be spent. For example, a balance of 500 with 200 reserved
            // leaves 300 free, so a quote of 301 is refused.
            var credits = candidate.CreditsBalance - candidate.CreditsReservedDeposit;
            if (quote.TotalCredits <= 0 || quote.TotalCredits > credits)
                throw new InvalidOperationException("Сумма quote вне свободных средств.");
            var ship = fleet.Ship(quote.ShipInstanceId);
            var current = (ship.F2
                ?? throw new InvalidOperationException("У активного борта нет узла f2."))
                .Read(profile);
            var state = current.Governor;
            var durability = current.Durability;
            var health = ship.Health;
            // Fuel always goes to the profile's first mass-bearing resource.
            var resourceId = profile.MassBearingResourceIds[0];
            foreach (var line in quote.Lines)
            {
                switch (quote.Kind)
                {
                    case F2ServiceKind.Fuel:
                        // Single throws if the resource is missing or listed twice, so a malformed
                        // state aborts the service before anything is saved.
                        state.resourceMassKg.Single(x => x.id == resourceId).massKg += line.Units;
                        state.cumulativeServiceInputs.fuelKgByResource
                            .Single(x => x.id == resourceId).massKg += line.Units;
                        break;
                    case F2ServiceKind.Charge:
                        state.electricalChargeJ += line.Units * JoulesPerMegajoule;
                        state.cumulativeServiceInputs.electricalJ += line.Units * JoulesPerMegajoule;
                        break;
                    case F2ServiceKind.Repair when line.ItemId == "hull":
                        health = ship.MaxHealth;
                        break;
                    case F2ServiceKind.Repair:
                        var module = durability.Module(line.ItemId)
                            ?? throw new InvalidOperationException(
                                $"Неизвестный модуль ремонта {line.ItemId}");
                        var before = module.R;
                        durability = F2ModuleDurability.ApplyRepair(
                            durability, profile.Durability, line.ItemId, 1.0);
                        state.cumulativeServiceInputs.repairByModule
                            .Single(x => x.id == line.ItemId).durabilityDeltaR
                            += 1.0 - before;
                        break;
                    default:
                        throw new InvalidOperationException("Вид услуги вне перечисления.");
                }
            }
            // Every accepted service advances the governor's receipt sequence by exactly one.
            state.serviceReceiptSequence += 1.0;
            current.Governor = F2ModuleDurability.Project(durability, state);
            current.Durability = durability;
            // Never land a state the profile would refuse on the next read.
            current.Validate(profile);
            var receipt = new F2ServiceReceiptV1
            {
                OperationNumber = quote.OperationNumber,
                Digest = quote.Digest,
                Kind = quote.Kind,
                ShipInstanceId = quote.ShipInstanceId,
                SectorId = quote.SectorId,
                StationId = quote.StationId,
                TotalCredits = quote.TotalCredits,
                AppliedAtUnixMs = nowUnixMs,
                Lines = quote.Lines
                    .Select(l => new F2ServiceLineV1 { Item = l.ItemId, Unit = l.Unit, Units = l.Units, Credits = l.Credits })
                    .ToList(),
            };
            receipt.ValidateWithoutProfile();
            // The debit is applied only after all validation has passed; checked makes an overflow
            // throw instead of wrapping around.
            candidate.CreditsBalance = checked(candidate.CreditsBalance - quote.TotalCredits);
            WalletInvariants.AssertValid(new WalletComponent
            {
                CreditsBalance = candidate.CreditsBalance,
                CreditsReservedDeposit = candidate.CreditsReservedDeposit,
                ContractsCompletedTotal = candidate.ContractsCompletedTotal,
            });
            // The ship, its health and the ledger are written last, after every check that can
            // throw has already passed.
            ship.F2 = F2ShipCheckpointData.From(current);
            ship.Health = health;
            ledger.Append(receipt);
            return receipt.Clone();
        }
    }
}
