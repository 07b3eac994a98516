using System;
using System.Collections.Generic;
using System.Linq;

namespace ALRALOR.Shared.Personal
{
    // Корабельный журнал услуг: хранит последние MaxReceipts receipt'ов и
    // наибольший применённый номер операции (high-water). Номера строго
    // возрастают; повтор с тем же digest возвращает сохранённый receipt.
    public sealed class F2ServiceLedger
    {
        public const int MaxReceipts = 32;

        public List<F2ServiceReceiptV1> Receipts { get; set; } = new List<F2ServiceReceiptV1>();

        public ulong HighWater { get; set; }

        public F2ServiceLedger Clone()
        {
            return new F2ServiceLedger
            {
                HighWater = HighWater,
                Receipts = Receipts.Select(r => r.Clone()).ToList(),
            };
        }

        // Следующий номер операции; первая операция использует 1.
        public ulong NextOperationNumber()
        {
            // Checked: once HighWater is ulong.MaxValue this throws instead of wrapping back to 0.
            return checked(HighWater + 1UL);
        }

        public F2ServiceReceiptV1 Find(ulong operationNumber)
        {
            return Receipts.FirstOrDefault(r => r.OperationNumber == operationNumber);
        }

        // Решение по номеру без записи: следующий за high-water — выполнение;
        // выше — unknown; не выше high-water без записи — expired; запись с
        // другим digest — conflict; с тем же — повтор с копией receipt'а.
        public F2ServiceLedgerDecision Decide(ulong operationNumber, string digest, out F2ServiceReceiptV1 receipt)
        {
            receipt = null;
            // This check comes first, so a fresh number is executed even when an old receipt
            // happens to share it.
            if (operationNumber == HighWater + 1)
            {
                return F2ServiceLedgerDecision.Execute;
            }

            if (operationNumber > HighWater)
            {
                return F2ServiceLedgerDecision.Unknown;
            }

            F2ServiceReceiptV1 existing = Find(operationNumber);
            if (existing == null)
            {
                // A number at or below high-water without a receipt has been pushed out of the
                // last MaxReceipts entries, and the outcome is unknown.
                return F2ServiceLedgerDecision.Expired;
            }

            if (!string.Equals(existing.Digest, digest, StringComparison.Ordinal))
            {
                return F2ServiceLedgerDecision.Conflict;
            }

            // A copy is returned, so the caller cannot change the stored receipt.
            receipt = existing.Clone();
            return F2ServiceLedgerDecision.Duplicate;
        }

        // Запись ровно следующим за high-water номером; записей не больше
        // MaxReceipts — старейший receipt выталкивается.
        public void Append(F2ServiceReceiptV1 receipt)
        {
            if (receipt == null)
            {
                throw new ArgumentNullException(nameof(receipt));
            }

            if (receipt.OperationNumber != HighWater + 1)
            {
                throw new InvalidOperationException("Receipt услуги не следует за high-water журнала.");
            }

            // The ledger stores its own copy, so later changes to the argument do not reach it.
            Receipts.Add(receipt.Clone());
            HighWater = receipt.OperationNumber;
            while (Receipts.Count > MaxReceipts)
            {
                // Because numbers only increase, index 0 always holds the oldest receipt.
                Receipts.RemoveAt(0);
            }
        }

        public void Validate()
        {
            if (Receipts == null || Receipts.Count > MaxReceipts)
            {
                throw new InvalidOperationException("Некорректный журнал услуг.");
            }

            // Starting at 0 also rejects a first receipt with number 0.
            ulong previous = 0UL;
            foreach (F2ServiceReceiptV1 receipt in Receipts)
            {
                (receipt ?? throw new InvalidOperationException("Пустая запись журнала услуг."))
                    .ValidateWithoutProfile();
                if (receipt.OperationNumber <= previous)
                {
                    throw new InvalidOperationException("Номера журнала услуг обязаны возрастать без повторов.");
                }

                previous = receipt.OperationNumber;
            }

            // HighWater may be above the last stored number, but never below it.
            if (HighWater < previous)
            {
                throw new InvalidOperationException("High-water журнала услуг меньше наибольшего номера.");
            }
        }
    }
}
