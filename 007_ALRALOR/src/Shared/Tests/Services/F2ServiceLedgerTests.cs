/*
 * Tests the F2 service ledger's operation-number rules. Decide returns Execute only for highWater
 * + 1, Duplicate for a stored number with the same digest, Conflict for a stored number with a
 * different digest, Unknown for numbers further ahead, and Expired for 0 or an evicted number.
 * Append accepts only the next number. The tests also cover trimming to MaxReceipts, deep copies
 * through Clone and OwnedFleetData.Clone, and the invariants Validate rejects. Receipt and Build
 * supply receipts and ledgers that pass validation before each test's mutation.
 */
using System.Text.Json;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Personal;

namespace ALRALOR.Shared.Tests.Services;

// Журнал услуг Ф2: номер операции — highWater + 1; повтор с другим digest —
// конфликт; вытесненные номера заново не исполняются.
[TestFixture]
public sealed class F2ServiceLedgerTests
{
    /// <summary>
    /// Yields 64 copies of one letter from 'a' to 'f', so the result is always valid 64-character
    /// hex. Hex(1) is all 'b' and Hex(2) all 'c', which makes them distinct digests. Hex(7) equals
    /// Hex(1), because 7 % 6 = 1.
    /// </summary>
    private static string Hex(int n) => new((char)('a' + (n % 6)), 64);

    /// <summary>
    /// The single line carries the full total, so the sum check in Validate passes. The default
    /// digest differs between neighbouring numbers.
    /// </summary>
    private static F2ServiceReceiptV1 Receipt(ulong number, string? digest = null, long credits = 10) =>
        new()
        {
            OperationNumber = number, Digest = digest ?? Hex((int)number),
            Kind = F2ServiceKind.Fuel, ShipInstanceId = "pilot:primary:19",
            SectorId = 1, StationId = 1, TotalCredits = credits, AppliedAtUnixMs = 1_000,
            Lines = { new F2ServiceLineV1 { Item = "diesel", Unit = "kg", Units = 40, Credits = credits } },
        };

    [Test]
    public void NumberRule()
    {
        var ledger = new F2ServiceLedger();
        Assert.That(ledger.NextOperationNumber(), Is.EqualTo(1UL));
        Assert.That(ledger.Decide(1, Hex(1), out _), Is.EqualTo(F2ServiceLedgerDecision.Execute), "N = highWater + 1");
        // With high-water 0, the next valid number is 1, so 2 is ahead of the ledger and comes
        // back Unknown.
        Assert.That(ledger.Decide(2, Hex(2), out _), Is.EqualTo(F2ServiceLedgerDecision.Unknown), "номер через один");
        // Number 0 is never valid, so it reports Expired rather than Unknown.
        Assert.That(ledger.Decide(0, Hex(0), out _), Is.EqualTo(F2ServiceLedgerDecision.Expired), "номер 0 — исполнения нет");

        ledger.Append(Receipt(1));
        Assert.Multiple(() =>
        {
            Assert.That(ledger.HighWater, Is.EqualTo(1UL));
            Assert.That(ledger.NextOperationNumber(), Is.EqualTo(2UL));
            Assert.That(ledger.Decide(1, Hex(1), out var saved), Is.EqualTo(F2ServiceLedgerDecision.Duplicate), "тот же номер и digest");
            Assert.That(saved!.TotalCredits, Is.EqualTo(10), "сохранённый receipt");
            Assert.That(ledger.Decide(1, Hex(2), out _), Is.EqualTo(F2ServiceLedgerDecision.Conflict), "тот же номер, другой digest");
            Assert.That(ledger.Decide(2, Hex(2), out _), Is.EqualTo(F2ServiceLedgerDecision.Execute));
            Assert.That(ledger.Decide(3, Hex(3), out _), Is.EqualTo(F2ServiceLedgerDecision.Unknown));
        });

        // Append: только N = highWater + 1.
        Assert.Throws<InvalidOperationException>(() => ledger.Append(Receipt(3)), "receipt не по порядку");
        // Both rejected appends leave high-water at 1, as the following assertion checks.
        Assert.Throws<InvalidOperationException>(() => ledger.Append(Receipt(1)), "повторный номер");
        Assert.That(ledger.HighWater, Is.EqualTo(1UL), "отказ не меняет журнал");
    }

    [Test]
    public void EvictionNeverReexecutes()
    {
        var ledger = new F2ServiceLedger();
        // Appends 33 receipts, one more than MaxReceipts, so exactly receipt 1 is dropped.
        for (ulong n = 1; n <= 33; n++)
            ledger.Append(Receipt(n));

        Assert.Multiple(() =>
        {
            Assert.That(ledger.Receipts.Count, Is.EqualTo(F2ServiceLedger.MaxReceipts), "хвост обрезан до 32");
            Assert.That(ledger.Receipts.First().OperationNumber, Is.EqualTo(2UL), "первая запись вытеснена");
            Assert.That(ledger.HighWater, Is.EqualTo(33UL));

            // Вытеснено — ни исполнить заново, ни вернуть receipt.
            Assert.That(ledger.Decide(1, Hex(1), out _), Is.EqualTo(F2ServiceLedgerDecision.Expired), "вытесненный номер — никогда не исполняется заново");
            Assert.That(ledger.Decide(2, Hex(2), out _), Is.EqualTo(F2ServiceLedgerDecision.Duplicate));
            Assert.That(ledger.Decide(34, Hex(34), out _), Is.EqualTo(F2ServiceLedgerDecision.Execute));
        });
        // A trimmed ledger whose high-water equals its last stored number still validates.
        Assert.DoesNotThrow(ledger.Validate);
    }

    [Test]
    public void CloneDeep()
    {
        var ledger = new F2ServiceLedger();
        ledger.Append(Receipt(1));

        // Правки копии не должны задевать исходный журнал.
        var copy = ledger.Clone();
        copy.Append(Receipt(2));
        // These edits touch nested line and receipt objects of the copy, which would show through
        // in the original if Clone were shallow.
        copy.Receipts[0].Lines[0].Credits = 999;
        copy.Receipts[0].Digest = Hex(5);

        Assert.Multiple(() =>
        {
            Assert.That(ledger.HighWater, Is.EqualTo(1UL));
            Assert.That(ledger.Receipts.Count, Is.EqualTo(1));
            Assert.That(ledger.Receipts[0].Lines[0].Credits, Is.EqualTo(10), "строки не разделяются");
            Assert.That(ledger.Receipts[0].Digest, Is.EqualTo(Hex(1)));
        });

        // OwnedFleetData.Clone глубоко копирует журнал услуг.
        var fleet = new OwnedFleetData { ServiceLedger = ledger };
        var cloned = fleet.Clone();
        cloned.ServiceLedger.Append(Receipt(2));
        Assert.That(fleet.ServiceLedger.HighWater, Is.EqualTo(1UL), "Clone парка копирует журнал глубоко");
        // A fleet without a ledger clones to a fleet that still has no ledger.
        Assert.That(new OwnedFleetData().Clone().ServiceLedger, Is.Null, "без узла — null");

        // Receipt из Decide — копия: его правка не трогает журнал.
        ledger.Decide(1, Hex(1), out var buffered);
        // Shows that the receipt handed out by Decide is separate from the stored one.
        buffered!.TotalCredits = 777;
        Assert.That(ledger.Receipts[0].TotalCredits, Is.EqualTo(10));
    }

    [Test]
    public void ValidateRejectsBadLedger()
    {
        // The unmutated two-receipt ledger is the passing baseline, so each case below trips a
        // single rule.
        Assert.DoesNotThrow(() => Build(_ => { }).Validate());

        Assert.Multiple(() =>
        {
            // Receipt 2 is stored, so a high-water of 1 falls below the largest number.
            Assert.Throws<InvalidOperationException>(() => Build(l => l.HighWater = 1).Validate(), "high-water меньше наибольшего номера");
            Assert.Throws<InvalidOperationException>(() => Build(l => l.Receipts[1].OperationNumber = 1).Validate(), "повтор номера");
            Assert.Throws<InvalidOperationException>(() => Build(l => l.Receipts.Reverse()).Validate(), "номера не возрастают");
            Assert.Throws<InvalidOperationException>(() => Build(l => l.Receipts[0].TotalCredits = -1).Validate(), "сумма отрицательна");
            // The total of 11 no longer matches the single line's 10 credits.
            Assert.Throws<InvalidOperationException>(() => Build(l => l.Receipts[0].TotalCredits = 11).Validate(), "сумма не равна строкам");
            Assert.Throws<InvalidOperationException>(() => Build(l => l.Receipts[0].Digest = "zz").Validate(), "digest не 64 hex");
            // 9 lies outside the enum's defined values.
            Assert.Throws<InvalidOperationException>(() => Build(l => l.Receipts[0].Kind = (F2ServiceKind)9).Validate(), "вид вне перечисления");
            Assert.Throws<InvalidOperationException>(() => Build(l => l.Receipts[0].Lines[0].Credits = -5).Validate(), "строка отрицательна");
            Assert.Throws<InvalidOperationException>(() => Build(l =>
            {
                // Receipts 1 to 40 make 40 entries. High-water is set to 40 so that only the count
                // limit of 32 is violated.
                for (ulong n = 3; n <= 40; n++)
                    l.Receipts.Add(Receipt(n));
                l.HighWater = 40;
            }).Validate(), "больше 32 записей");
            // После вытеснения high-water выше наибольшего номера — норма.
            Assert.That(JsonSerializer.Serialize(Build(l => l.HighWater = 50)), Does.Contain("\"HighWater\":50"), "high-water выше наибольшего номера допустим (вытеснение)");
            Assert.DoesNotThrow(() => Build(l => l.HighWater = 50).Validate());
        });
    }

    // Два чистых receipt (1 и 2); мутация — до проверки.
    internal static F2ServiceLedger Build(Action<F2ServiceLedger> mutate)
    {
        var ledger = new F2ServiceLedger();
        ledger.Append(Receipt(1));
        ledger.Append(Receipt(2));
        mutate(ledger);
        return ledger;
    }
}
