/*
 * NUnit tests that price fuel, charge and repair through F2ServiceQuote.Build, with no transport
 * or Entitas involved. Every test takes ship profiles, a station catalog and worn checkpoints from
 * a fresh F2ServiceFixture, builds an input with _f.Input, and checks the quote's Ok flag, refusal
 * reason, per-item lines, total credits, partial flag and digest. The expected figures are worked
 * by hand from the catalog's tariffs, so a tariff or rounding change shows up here as a number
 * mismatch. The Line helper at the end reads a quote's only line as an (item, units, credits)
 * tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Tests.Services
{
    /// <summary>
    /// Pure-shared проверки серверной котировки <see cref="F2ServiceQuote"/>: без транспорта и Entitas.
    /// </summary>
    [TestFixture]
    public sealed class F2ServiceQuoteTests
    {
        /// <summary>
        /// A new fixture is built before each test, so catalogs or inputs changed by one test never
        /// reach another.
        /// </summary>
        private F2ServiceFixture _f;

        [SetUp]
        public void SetUp() => _f = new F2ServiceFixture();

        /// <summary>
        /// Reset is static and is called on the fixture type rather than on _f; NUnit runs it after
        /// each test whose SetUp succeeded, even if that test failed.
        /// </summary>
        [TearDown]
        public void TearDown() => F2ServiceFixture.Reset();

        /// <summary>
        /// Ремонт корпуса Pony при 450/900 HP: масса корпуса берётся из ревизии профиля, указанной в чекпоинте.
        /// </summary>
        [TestCase("q1-candidate.2", 35000UL, 4375L)]
        [TestCase("q1-accepted.5", 31500UL, 3938L)]
        public void HullRepairUsesCheckpointRevision(string revision, ulong massKg, long credits)
        {
            // Picks one exact profile revision for qualification use, so the hull mass comes from
            // that revision: 35 000 kg for q1-candidate.2 and 31 500 kg for q1-accepted.5.
            F2ShipProfilePackage pony = _f.Profiles.ResolveExact("f2-profile:diesel-pony", revision, F2ProfileUse.Qualification);
            // Checkpoint(pony, "p") with no wear map gives a checkpoint with no worn items, so the
            // hull is the only thing left to repair here.
            F2ShipCheckpointV1 worn = F2ServiceFixture.Checkpoint(pony, "p");

            // The positional arguments after the checkpoint are free credits, operation number,
            // hull HP, hull maximum and an item filter; the filter limits the quote to the hull
            // line.
            F2ServiceQuote quote = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                worn, 10_000, 1, 450f, 900f, new[] { "hull" }));

            Assert.That(quote.Ok, Is.True, quote.Reason);
            // The expected credits fit 0.125 credits per kilogram of hull at half HP: 31 500 ×
            // 0.125 = 3 937.5, which rounds up to 3 938, and 35 000 × 0.125 = 4 375.
            Assert.That(Line(quote), Is.EqualTo(("hull", massKg, credits)));
            TestContext.Out.WriteLine($"Pony {revision}: hull HP=450/900, mass={massKg} kg, quote={quote.TotalCredits} credits");
        }

        /// <summary>
        /// Установленный лазер при R = 0,7 ремонтируется отдельной строкой: 2 200 кг за 165 ₵.
        /// </summary>
        [Test]
        public void InstalledLaserRepairUsesD16WithoutMining()
        {
            var pony = _f.Pony;
            // The wear map sets the installed mining laser's R to 0.7 and leaves every other item
            // intact, so the repair quote has exactly one line.
            var worn = F2ServiceFixture.Checkpoint(pony, "p", null, null,
                new Dictionary<string, double> { ["mining-laser"] = 0.7 });
            var quote = F2ServiceQuote.Build(_f.Input(_f.Pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                worn, 10_000));

            Assert.That(quote.Ok, Is.True, quote.Reason);
            // The same formula as the march engine, with the laser's 2 200 kg in place of 2 650
            // kg: 0.15 × 2 200 × 0.5 = 165 exactly.
            Assert.That(Line(quote), Is.EqualTo(("mining-laser", 2_200ul, 165L)));
            TestContext.Out.WriteLine($"Pony q1-accepted.5: mining-laser R=0.7, mass=2200 kg, quote={quote.TotalCredits} credits");
        }

        /// <summary>Нулевая покупка при недостатке средств раскрывает полную цену даже в режиме частичной покупки; такая котировка не получает digest.</summary>
        [TestCase(F2ServiceKind.Fuel, 3_000L)]
        [TestCase(F2ServiceKind.Charge, 90L)]
        public void InsufficientQuoteRetainsFullCostWithoutMakingAnOffer(F2ServiceKind kind, long expected)
        {
            // An empty tank and an empty battery make the full price the most the ship can take: 3
            // 000 credits of diesel or 90 credits of charge.
            var cp = F2ServiceFixture.Checkpoint(_f.Pony, "p", fuelKg: 0, chargeJ: 0);
            // Covers all four pairs of rounding rule and partial-purchase mode, because the
            // zero-credit refusal must look the same in each of them.
            foreach (var rounding in new[] { F2PriceRounding.CeilPerOperation, F2PriceRounding.CeilTo10 })
                foreach (var mode in new[] { F2PartialPurchase.FullOnly, F2PartialPurchase.MaxAffordable })
                {
                    var catalog = _f.CatalogWith(rounding, mode);
                    var zero = F2ServiceQuote.Build(_f.Input(_f.Pony, F2ServiceFixture.Aurora, kind,
                        cp, 0, catalog: catalog));
                    // With zero credits the refusal still reports the full price, on both the
                    // total and its single line, but gives no digest and is not marked partial.
                    Assert.That((zero.Ok, zero.Reason, zero.TotalCredits), Is.EqualTo((false, F2ServiceReason.InsufficientFunds, expected)));
                    Assert.That(zero.Lines.Single().Credits, Is.EqualTo(expected));
                    Assert.That(zero.Digest, Is.Empty);
                    Assert.That(zero.Partial, Is.False);

                    var small = F2ServiceQuote.Build(_f.Input(_f.Pony, F2ServiceFixture.Aurora, kind,
                        cp, 1, catalog: catalog));
                    // One credit buys something only under MaxAffordable with per-operation
                    // ceiling, where it covers 4 kg of diesel or 100 MJ of charge; under
                    // ceil-to-10 the smallest price is 10, so nothing fits.
                    bool affordable = mode == F2PartialPurchase.MaxAffordable && rounding == F2PriceRounding.CeilPerOperation;
                    Assert.That(small.Ok, Is.EqualTo(affordable));
                    Assert.That(small.TotalCredits, Is.EqualTo(affordable ? 1 : expected));
                    Assert.That(small.Partial, Is.EqualTo(affordable));

                    // Passing exactly the full price must give a complete, non-partial purchase in
                    // every rounding and partial mode.
                    var full = F2ServiceQuote.Build(_f.Input(_f.Pony, F2ServiceFixture.Aurora, kind,
                        cp, expected, catalog: catalog));
                    Assert.That(full.Ok, Is.True);
                    Assert.That(full.TotalCredits, Is.EqualTo(expected));
                    Assert.That(full.Partial, Is.False);
                }
            // Building twelve quotes from the same checkpoint must leave its fuel mass and
            // electrical charge at zero, so Build only reads the checkpoint.
            Assert.That(cp.Governor.resourceMassKg[0].massKg, Is.Zero);
            Assert.That(cp.Governor.electricalChargeJ, Is.Zero);
        }

        /// <summary>
        /// Топливо, заряд и ремонт Pony, Спутника и Мира: цены строк и причины отказов.
        /// </summary>
        [Test]
        public void FuelChargeRepairNumbers()
        {
            var pony = _f.Pony;
            // A Pony with an empty tank and an empty battery; it is reused for the fuel, charge
            // and refusal cases below.
            var emptyPony = F2ServiceFixture.Checkpoint(pony, "p", fuelKg: 0, chargeJ: 0);

            var fuel = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                emptyPony, 10_000));
            Assert.Multiple(() =>
            {
                Assert.That(fuel.Ok, Is.True, fuel.Reason);
                // The line's units are kilograms of diesel; After is the tank level after the
                // purchase, here 12 000 kg, which is a full tank.
                Assert.That(Line(fuel), Is.EqualTo(("diesel", 12_000ul, 3_000L)),
                    "Pony с пустым баком на Авроре: 12 000 кг за 3 000 ₵");
                Assert.That(fuel.Lines.Single().After, Is.EqualTo(12_000));
                Assert.That(fuel.Partial, Is.False);
                Assert.That(fuel.TotalCredits, Is.EqualTo(3_000));
            });

            var charge = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Charge,
                emptyPony, 10_000));
            // The charge line counts whole megajoules at 0.01 credits each, and After is given in
            // joules, so a full 9 000 MJ battery reads 9e9.
            Assert.That(charge.Ok && Line(charge) == ("charge", 9_000ul, 90L), Is.True,
                $"заряд Pony с нуля: 9 000 МДж за 90 ₵ ({charge.Reason})");
            Assert.That(charge.Lines.Single().After, Is.EqualTo(9e9), "батарея полная после");

            var sputnik = F2ServiceQuote.Build(_f.Input(_f.Sputnik, F2ServiceFixture.Aurora, F2ServiceKind.Charge,
                F2ServiceFixture.Checkpoint(_f.Sputnik, "s", chargeJ: 0), 10_000));
            // The Sputnik's 3.314 GJ capacity is taken down to whole megajoules, and 3 314 × 0.01
            // = 33.14 rounds up to 34 credits.
            Assert.That(Line(sputnik), Is.EqualTo(("charge", 3_314ul, 34L)),
                "Спутник с нуля: 3 314 МДж (3,314 ГДж вниз до целых) за 34 ₵");

            // Only the free space is sold: 12 000 − 11 970 = 30 kg, and 30 × 0.25 = 7.5 rounds up
            // to 8 credits.
            var topUp = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                F2ServiceFixture.Checkpoint(pony, "p", fuelKg: 11_970), 10_000));
            Assert.That(Line(topUp), Is.EqualTo(("diesel", 30ul, 8L)), "долив 30 кг — 8 ₵");

            var zero = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                emptyPony, 0));
            Assert.That((zero.Ok, zero.Reason), Is.EqualTo((false, F2ServiceReason.InsufficientFunds)), "0 ₵");

            var full = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                F2ServiceFixture.Checkpoint(pony, "p"), 10_000));
            Assert.That((full.Ok, full.Reason), Is.EqualTo((false, F2ServiceReason.NothingToDo)), "полный бак");

            // 0.5 kg of free space is less than one whole kilogram, so the case ends as
            // NothingToDo rather than a zero-credit sale.
            var belowKg = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                F2ServiceFixture.Checkpoint(pony, "p", fuelKg: 11_999.5), 10_000));
            Assert.That(belowKg.Reason, Is.EqualTo(F2ServiceReason.NothingToDo),
                "свободное место < 1 кг — не покупка за 0 ₵");

            var exact = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                emptyPony, 3_000));
            Assert.That(exact.Ok && exact.TotalCredits == 3_000 && !exact.Partial, Is.True,
                "средства ровно равны цене — покупка полная");

            // R of 0.7 on the march engine; the expected 199 fits a share of (1 − 0.7) / 2 = 0.15:
            // 0.15 × 2 650 × 0.5 = 198.75, rounded up to 199.
            var worn = F2ServiceFixture.Checkpoint(pony, "p", null, null,
                new Dictionary<string, double> { ["engine-march"] = 0.7 });
            var repair = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                worn, 10_000));
            Assert.That(repair.Ok, Is.True, repair.Reason);
            Assert.That(Line(repair), Is.EqualTo(("engine-march", 2_650ul, 199L)), "маршевый Pony R = 0,7 — 199 ₵");

            // A negative R still counts as wear: (1 + 0.2) / 2 = 0.6 share, and 0.6 × 400 × 0.5 =
            // 120 exactly.
            var genWorn = F2ServiceFixture.Checkpoint(pony, "p", null, null,
                new Dictionary<string, double> { ["generator"] = -0.2 });
            var genQuote = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                genWorn, 10_000));
            Assert.That(Line(genQuote), Is.EqualTo(("generator", 400ul, 120L)), "генератор Pony R = −0,2·R_max — 120 ₵");

            // With no item filter, every worn item and the damaged hull are quoted together: 199 +
            // 3 938 = 4 137.
            var hull = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                worn, 10_000, 1, 450f));
            Assert.That(hull.Lines.Select(l => (l.ItemId, l.Credits)), Is.EqualTo(new[] { ("engine-march", 199L), ("hull", 3_938L) }));
            Assert.That(hull.TotalCredits, Is.EqualTo(4_137));

            var only = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                worn, 10_000, 1, 450f, 900f, new[] { "hull" }));
            Assert.That(Line(only), Is.EqualTo(("hull", 31_500ul, 3_938L)));

            // 4 000 credits falls short of 4 137, and repair never becomes partial, so both lines
            // stay in the refusal and no subset is offered.
            var notEnough = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                worn, 4_000, 1, 450f));
            Assert.That((notEnough.Ok, notEnough.Reason, notEnough.TotalCredits),
                Is.EqualTo((false, F2ServiceReason.InsufficientFunds, 4_137L)),
                "на «всё» не хватает — отказ с ценами позиций, частичного набора нет");
            Assert.That(notEnough.Lines.Count, Is.EqualTo(2));

            var intact = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                F2ServiceFixture.Checkpoint(pony, "p"), 10_000));
            Assert.That(intact.Reason, Is.EqualTo(F2ServiceReason.NothingToDo), "R = 1 у всех и корпус цел");

            // R of −0.9 would give a share of 0.95, but the share is held at 0.80, so the price is
            // ⌈0.8 × 1 060 × 0.5⌉ = 424.
            var floorR = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                F2ServiceFixture.Checkpoint(pony, "p", null, null,
                    new Dictionary<string, double> { ["engine-retro"] = -0.9 }), 10_000));
            Assert.That(Line(floorR).credits, Is.EqualTo(424), "R близко к terminal floor — доля 0,80: ⌈0,8·1060·0,5⌉");

            // A filter naming an item the ship does not have is refused as InvalidItem, even
            // though the ship has a worn engine.
            var unknown = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                worn, 10_000, 1, 900f, 900f, new[] { "engine-warp" }));
            Assert.That(unknown.Reason, Is.EqualTo(F2ServiceReason.InvalidItem));

            var mirWorn = F2ServiceFixture.Checkpoint(_f.Mir, "m", null, null,
                new Dictionary<string, double> { ["engine-march"] = 0.7 });
            // Mir is repaired at Tiangong at the same tariff: 0.15 × 10 600 × 0.5 = 795 credits.
            var mirRepair = F2ServiceQuote.Build(_f.Input(_f.Mir, F2ServiceFixture.Tiangong, F2ServiceKind.Repair,
                mirWorn, 10_000, 1, 3_000f, 3_000f));
            Assert.That(mirRepair.Ok && Line(mirRepair) == ("engine-march", 10_600ul, 795L), Is.True,
                $"Мир на Тяньгуне: {mirRepair.Reason}");

            // One input is reused and only its ship class changes: size L or generation G2 is
            // above what Aurora will repair.
            var big = _f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair, worn, 10_000);
            big.ShipClass = new F2ShipServiceClass("diesel_pony", F2ShipSize.L, F2ShipGeneration.G1, "fixture");
            Assert.That(F2ServiceQuote.Build(big).Reason, Is.EqualTo(F2ServiceReason.RepairTierTooLow), "размер L");
            big.ShipClass = new F2ShipServiceClass("diesel_pony", F2ShipSize.S, F2ShipGeneration.G2, "fixture");
            Assert.That(F2ServiceQuote.Build(big).Reason, Is.EqualTo(F2ServiceReason.RepairTierTooLow), "поколение G2");

            // ProfitShare offers neither repair nor fuel; Tiangong does not sell the Pony's diesel
            // and offers no charge, and each of these gives its own reason.
            Assert.That(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.ProfitShare, F2ServiceKind.Repair, worn, 10_000)).Reason,
                Is.EqualTo(F2ServiceReason.NoService));
            Assert.That(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.ProfitShare, F2ServiceKind.Fuel, emptyPony, 10_000)).Reason,
                Is.EqualTo(F2ServiceReason.NoService));
            Assert.That(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Tiangong, F2ServiceKind.Fuel, emptyPony, 10_000)).Reason,
                Is.EqualTo(F2ServiceReason.IncompatibleFuel));
            Assert.That(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Tiangong, F2ServiceKind.Charge, emptyPony, 10_000)).Reason,
                Is.EqualTo(F2ServiceReason.NoChargeService));

            // An address missing from the catalog leaves Station null, and Build treats that as
            // NoService instead of failing.
            var absent = _f.Input(pony, new StationAddress(9, 9), F2ServiceKind.Fuel, emptyPony, 10_000);
            Assert.That(absent.Station, Is.Null);
            Assert.That(F2ServiceQuote.Build(absent).Reason, Is.EqualTo(F2ServiceReason.NoService), "станция вне каталога");
        }

        /// <summary>
        /// <see cref="F2PartialPurchase.MaxAffordable"/> берёт целые единицы, которые помещаются в свободные средства,
        /// и помечает покупку как частичную; <see cref="F2PartialPurchase.FullOnly"/> при нехватке средств отказывает.
        /// </summary>
        [Test]
        public void PartialMaxAffordable()
        {
            var pony = _f.Pony;
            var empty = F2ServiceFixture.Checkpoint(pony, "p", fuelKg: 0, chargeJ: 0);
            var partial = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                empty, 100));
            Assert.Multiple(() =>
            {
                Assert.That(partial.Ok, Is.True, partial.Reason);
                Assert.That(Line(partial), Is.EqualTo(("diesel", 400ul, 100L)), "свободных 100 ₵ — 400 кг за 100 ₵");
                Assert.That(partial.Partial, Is.True);
            });
            Assert.That(Line(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                empty, 101))), Is.EqualTo(("diesel", 404ul, 101L)));
            Assert.That(Line(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Charge,
                empty, 50))), Is.EqualTo(("charge", 5_000ul, 50L)));

            var fullOnly = _f.CatalogWith(F2PriceRounding.CeilPerOperation, F2PartialPurchase.FullOnly);
            var refused = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                empty, 100, catalog: fullOnly));
            Assert.That((refused.Ok, refused.Reason), Is.EqualTo((false, F2ServiceReason.InsufficientFunds)));
            Assert.That(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                empty, 3_000, catalog: fullOnly)).Ok, Is.True,
                "full-only при достаточных средствах");
        }

        /// <summary>
        /// Каталог с округлением ceil-to-10: долив, частичная покупка и ремонт округляются до десятков.
        /// </summary>
        [Test]
        public void CeilTo10Branch()
        {
            var pony = _f.Pony;
            var ceil10 = _f.CatalogWith(F2PriceRounding.CeilTo10, F2PartialPurchase.MaxAffordable);
            var topUp = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                F2ServiceFixture.Checkpoint(pony, "p", fuelKg: 11_970), 10_000, catalog: ceil10));
            Assert.That(Line(topUp), Is.EqualTo(("diesel", 30ul, 10L)),
                "долив 30 кг при ceil-to-10 — 10 ₵");
            var partial = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                F2ServiceFixture.Checkpoint(pony, "p", fuelKg: 0), 105, catalog: ceil10));
            Assert.That(Line(partial), Is.EqualTo(("diesel", 400ul, 100L)),
                "105 ₵ при ceil-to-10: 404 кг стоили бы 110 — берётся 400 кг за 100 ₵");
            var worn = F2ServiceFixture.Checkpoint(pony, "p", null, null,
                new Dictionary<string, double> { ["engine-march"] = 0.7 });
            Assert.That(Line(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Repair,
                worn, 10_000, catalog: ceil10))).credits, Is.EqualTo(200),
                "ремонт 199 → 200 при ceil-to-10");
        }

        /// <summary><see cref="F2ServiceQuote.Digest"/> то же, что <c>Sha256(UTF8(CanonicalString()))</c>, и цена входит в строку канона.</summary>
        [Test]
        public void DigestBindsEveryInput()
        {
            var pony = _f.Pony;
            var empty = F2ServiceFixture.Checkpoint(pony, "p", fuelKg: 0, chargeJ: 0);
            // Builds the baseline fuel quote (empty Pony, Aurora, 10 000 credits), lets mutate
            // change one input, requires the result still to succeed and returns its digest.
            string Digest(System.Func<F2ServiceQuoteInput, F2ServiceQuoteInput> mutate)
            {
                var quote = F2ServiceQuote.Build(mutate(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                    empty, 10_000)));
                Assert.That(quote.Ok, Is.True, quote.Reason);
                return quote.Digest;
            }
            string baseline = Digest(x => x);
            Assert.Multiple(() =>
            {
                Assert.That(F2ServiceReceiptV1.IsHex64(baseline), Is.True, "SHA-256 hex");
                Assert.That(Digest(x => x), Is.EqualTo(baseline), "одинаковый вход — одинаковый digest");
                // Each mutation below changes a single field and must change the digest; a field
                // left out of the canonical string would fail its own assertion.
                Assert.That(Digest(x => { x.Checkpoint = F2ServiceFixture.Checkpoint(pony, "p", fuelKg: 1, chargeJ: 0); return x; }),
                    Is.Not.EqualTo(baseline), "запас");
                Assert.That(Digest(x => { x.FreeCredits = 100; return x; }), Is.Not.EqualTo(baseline), "цена и единицы (partial)");
                Assert.That(Digest(x => { x.OperationNumber = 2; return x; }), Is.Not.EqualTo(baseline), "номер");
                Assert.That(Digest(x => { x.ControlVersion = 4; return x; }), Is.Not.EqualTo(baseline), "контекст: версия управления");
                Assert.That(Digest(x => { x.ShipInstanceId = "pilot:primary"; return x; }), Is.Not.EqualTo(baseline), "контекст: экземпляр");
                // The catalog and the station are swapped together, because the station must be
                // resolved from the same catalog whose revision is being varied.
                Assert.That(Digest(x => { x.Catalog = _f.CatalogWithRevision("q5-candidate.2"); x.Station = x.Catalog.Resolve(F2ServiceFixture.Aurora); return x; }),
                    Is.Not.EqualTo(baseline), "каталог: другая revision при тех же числах");
                // At 105 free credits under ceil-to-10 the purchase becomes a partial 400 kg for
                // 100 credits, so the price and rounding branch are covered by the digest.
                Assert.That(Digest(x => { x.Catalog = _f.CatalogWith(F2PriceRounding.CeilTo10, F2PartialPurchase.MaxAffordable);
                    x.Station = x.Catalog.Resolve(F2ServiceFixture.Aurora); x.FreeCredits = 105; return x; }),
                    Is.Not.EqualTo(baseline), "цена: другая ветвь округления при partial");
                Assert.That(Digest(x => { x.Kind = F2ServiceKind.Charge; return x; }), Is.Not.EqualTo(baseline), "вид");
            });

            var quote = F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel,
                empty, 10_000, 7));
            // The canonical string is pipe-separated and includes the kind, the operation number
            // 7, the item, its unit, the 12 000 units and the 3 000 credits.
            Assert.That(quote.CanonicalString(),
                Is.EqualTo("f2-service-quote/1|q5-candidate.1|1|1|pilot:primary:19|3|Fuel|7|diesel|kg|12000|3000|diesel|0000000000000000"));
            Assert.That(quote.Digest, Is.EqualTo(F2ShipProfileCatalog.Sha256(System.Text.Encoding.UTF8.GetBytes(quote.CanonicalString()))));
            // A refused quote (zero credits) has an empty digest, so it cannot be used as an
            // offer.
            Assert.That(F2ServiceQuote.Build(_f.Input(pony, F2ServiceFixture.Aurora, F2ServiceKind.Fuel, empty, 0)).Digest, Is.Empty);
        }

        /// <summary>Prices are integer ceilings, never truncation.</summary>
        [Test]
        public void PricesAreIntegerCeil()
        {
            // The tariff's figures fit a quarter credit per kilogram, always rounded up: 30 kg
            // gives 7.5, so 8; 4 kg gives exactly 1; 1 kg gives 0.25, so 1, never 0.
            var tariff = _f.Catalog.FuelTariff("diesel");
            Assert.Multiple(() =>
            {
                Assert.That(tariff.Price(30), Is.EqualTo(8));
                Assert.That(tariff.Price(4), Is.EqualTo(1));
                Assert.That(tariff.Price(1), Is.EqualTo(1), "1 кг — 1 ₵, не 0");
                Assert.That(tariff.Price(0), Is.EqualTo(0));
                Assert.That(F2ServiceQuote.RepairPrice(_f.Catalog.RepairTariff, F2ServiceQuote.Share(0.7), 2_650),
                    Is.EqualTo(199));
                Assert.That(F2ServiceQuote.RepairPrice(_f.Catalog.RepairTariff, F2ServiceQuote.Share(-0.2), 400), Is.EqualTo(120),
                    "0,6·400·0,5 = 120 ровно, без артефактов double");
                // Share is 0 when R is 1 and never goes above 0.80, however far R falls below
                // zero.
                Assert.That(F2ServiceQuote.Share(-5), Is.EqualTo(0.8), "доля не выше 0,80");
                Assert.That(F2ServiceQuote.Share(1), Is.EqualTo(0));
            });
        }

        /// <summary>
        /// Enumerable.Single throws unless the quote has exactly one line, so every test that uses
        /// this helper also checks that the line count is one.
        /// </summary>
        private static (string itemId, ulong units, long credits) Line(F2ServiceQuote q)
            => (q.Lines.Single().ItemId, q.Lines.Single().Units, q.Lines.Single().Credits);
    }
}
