using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Personal
{
    /// <summary>
    /// Immutable, log-only proof that a ship was replaced by insurance after a wreck:
    /// which hull/preset it was (its exact resolution stays on the sealed ship dictionary),
    /// when, what its replacement is, and what happened to every cargo slot it carried.
    ///
    /// Nothing here is ever re-resolved against live content:
    /// the receipt is the authoritative account of a loss that already occurred,
    /// exactly like every other settlement receipt in local-v1.
    /// </summary>
    public sealed class F2RetirementReceiptV1
    {
        public const String InsuranceReplacement = "insurance-replacement";

        public String OperationId { get; set; } = string.Empty;

        public String RetiredShipInstanceId { get; set; } = string.Empty;

        public String HullId { get; set; } = string.Empty;

        public String PresetId { get; set; } = string.Empty;

        public Int32 PresetRevision { get; set; }

        public Int64 RetiredAtUnixMs { get; set; }

        public String Reason { get; set; } = InsuranceReplacement;

        public String ReplacementShipInstanceId { get; set; } = string.Empty;

        public Boolean WasActive { get; set; }

        public List<F2SettledCargoV1> Settled { get; set; } = new List<F2SettledCargoV1>();

        public void ValidateWithoutProfile() {
            // Reason must equal the single known value, so receipts of any other kind fail
            // validation.
            if (String.IsNullOrWhiteSpace(OperationId)
                || String.IsNullOrWhiteSpace(RetiredShipInstanceId)
                || String.IsNullOrWhiteSpace(HullId)
                || String.IsNullOrWhiteSpace(PresetId)
                || PresetRevision <= 0
                || RetiredAtUnixMs < 0
                || Reason != InsuranceReplacement
                || String.IsNullOrWhiteSpace(ReplacementShipInstanceId)
                || Settled is null)
                throw new InvalidOperationException("Некорректный receipt списанного борта.");
            foreach (var e in Settled) (e
                ?? throw new InvalidOperationException("Пустой элемент settlement списанного борта."))
                .ValidateWithoutProfile();
        }

        public F2RetirementReceiptV1 Clone() {
            var c = (F2RetirementReceiptV1)MemberwiseClone();
            // Settled entries are cloned one by one, so a clone shares no mutable entries with the
            // original.
            c.Settled = Settled.ConvertAll(x => x.Clone());
            return c;
        }
    }

    /// <summary>
    /// One cargo slot of a retired ship and the settlement it received.
    /// 'slot' received the categorical stale reject:
    /// LostWithRetiredCarrier, or FtueStarterReoffered.
    ///
    /// 'confiscation' preserves the independently older state it already held:
    /// Expired/Abandoned entries lose with the carrier.
    /// </summary>
    public sealed class F2SettledCargoV1
    {
        public const String FromSlot = "slot";
        public const String FromConfiscation = "confiscation";
        public const String LostWithRetiredCarrier = "lost-with-retired-carrier";
        public const String FtueStarterReoffered = "ftue-starter-reoffered";

        public UInt32 ContractId { get; set; }

        public String CargoTypeId { get; set; } = string.Empty;

        public Single Scu { get; set; }

        public String From { get; set; } = FromSlot;

        public String PriorState { get; set; } = string.Empty;

        public String Outcome { get; set; } = LostWithRetiredCarrier;

        public void ValidateWithoutProfile() {
            if (String.IsNullOrWhiteSpace(CargoTypeId)
                || Single.IsNaN(Scu) || Single.IsInfinity(Scu) || Scu < 0f
                || !IsKnown(From, PriorState, Outcome))
                throw new InvalidOperationException(
                    "Некорректный элемент settlement списанного борта.");
        }

        public static Boolean IsKnown(String from, String priorState, String outcome) {
            // The accepted prior states must match the strings written by ReplaceShip from the
            // enum names; renaming those enum members would break validation.
            if (from == FromSlot)
                return (priorState == "Accepted" || priorState == "Failed")
                    && (outcome == LostWithRetiredCarrier
                        || outcome == FtueStarterReoffered);
            return from == FromConfiscation
                && (priorState == "Expired" || priorState == "Abandoned")
                && outcome == LostWithRetiredCarrier;
        }

        public F2SettledCargoV1 Clone() {
            return (F2SettledCargoV1)MemberwiseClone();
        }
    }

    /// <summary>
    /// A retired ship: its immutable receipt plus the ship snapshot.
    /// The snapshot is kept only while a cargo-recovery path still names the ship
    /// (see compaction); the receipt alone is durable log.
    /// </summary>
    public sealed class RetiredShipData
    {
        public F2RetirementReceiptV1 Receipt { get; set; } = new F2RetirementReceiptV1();

        public OwnedShipData Ship { get; set; }

        public RetiredShipData Clone()
        {
            // Ship is null after compaction, so the clone keeps it null.
            return new RetiredShipData { Receipt = Receipt.Clone(), Ship = Ship?.Clone() };
        }
    }
}
