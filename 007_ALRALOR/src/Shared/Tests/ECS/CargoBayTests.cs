/*
 * Unit tests for the cargo bay component and its validation check. The checks require a positive
 * capacity, a known cargo type id for every key, a positive amount for every entry, and a total
 * that fits the capacity. Each test builds one bay and either asserts on its defaults or expects
 * `AssertValid` to throw, or not to throw, `InvalidOperationException`.
 */
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// ECS Components for Cargo (v0.7.5 §2.7.5).
    /// </summary>
    [TestFixture]
    public class CargoBayTests
    {
        [Test]
        public void CargoBay_Defaults_EmptyContentsAndZeroCapacity()
        {
            // A bay made with no initializer must already have a usable, empty dictionary, so
            // callers can add cargo without a null check.
            var bay = new CargoBay();

            Assert.That(bay.Contents, Is.Not.Null);
            Assert.That(bay.Contents.Count, Is.EqualTo(0));
            Assert.That(bay.CapacityScu, Is.EqualTo(0f));
        }

        [Test]
        public void CargoHold_Defaults_BayNotNull_DictionaryEmpty()
        {
            // The hold gets a bay that sets only capacity, so this test shows that the object
            // initializer still leaves the bay's dictionary created and empty.
            var hold = new CargoHoldComponent
            {
                Bay = new CargoBay { CapacityScu = 6f },
            };

            Assert.That(hold.Bay, Is.Not.Null);
            Assert.That(hold.Bay.Contents, Is.Not.Null);
            Assert.That(hold.Bay.Contents.Count, Is.EqualTo(0));
        }

        [Test]
        public void CargoBay_AssertValid_CapacityZero_Throws()
        {
            var bay = new CargoBay { CapacityScu = 0f };

            // With empty contents the only broken rule is the zero capacity, so that rule alone is
            // enough to make the check fail.
            Assert.Throws<System.InvalidOperationException>(() => CargoBayInvariants.AssertValid(bay));
        }

        [Test]
        public void CargoBay_AssertValid_VolumeExceedsCapacity_Throws()
        {
            // W3 potable_water (1.0 SCU/unit) × 7 = 7 SCU > 6 SCU bay.
            var bay = new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { ["potable_water"] = 7f },
            };

            // The check sums the amounts of all entries against capacity, so one entry of 7 in a
            // bay of 6 is rejected.
            Assert.Throws<System.InvalidOperationException>(() => CargoBayInvariants.AssertValid(bay));
        }

        [Test]
        public void CargoBay_AssertValid_MixingAllowed_BelowCapacity_NoThrow()
        {
            // §2.7.5/§7.2: mixed cargo allowed. W3 potable 4.0 + iron_ore 2.0 = 6.0 в bay 6 SCU.
            var bay = new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float>
                {
                    ["potable_water"] = 4f,
                    ["iron_ore"] = 2f,
                },
            };

            // The total of 4 + 2 equals the capacity exactly, so reaching the limit is allowed.
            Assert.DoesNotThrow(() => CargoBayInvariants.AssertValid(bay));
        }

        [Test]
        public void CargoBay_AssertValid_ZeroAmountKey_Throws()
        {
            var bay = new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { ["iron_ore"] = 0f },
            };

            // An entry of zero adds no volume yet is still rejected, so emptied cargo types must
            // be removed from the dictionary, not set to zero.
            Assert.Throws<System.InvalidOperationException>(() => CargoBayInvariants.AssertValid(bay));
        }

        [Test]
        public void CargoBay_AssertValid_InvalidCargoTypeId_Throws()
        {
            // Используем явно бессмысленный id, чтобы выдавалось исключение.
            var bay = new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { ["unobtainium"] = 1f },
            };

            // The amount of 1 fits well inside the capacity, so the failure can only come from the
            // unknown id.
            Assert.Throws<System.InvalidOperationException>(() => CargoBayInvariants.AssertValid(bay));
        }

        [Test]
        public void CargoBayInvariants_AllowedSet_MatchesCargoCatalogV07Exactly()
        {
            // `EquivalentTo` ignores order but needs the same elements, so adding or removing an
            // id fails this test.
            Assert.That(
                CargoBayInvariants.AllowedCargoTypeIds,
                Is.EquivalentTo(new[]
                {
                    "iron_ore",
                    "steel_plate",
                    "hydrogen_fuel",
                    "potable_water",
                    "trade_manifest",
                    "floppy_disks",
                    "black_box",
                }),
                "set обязан быть равен каталогу cargo_catalog v0.7 §4 (7 типов)");
        }

        [Test]
        public void CargoBay_AssertValid_FloppyDisks_NoThrow()
        {
            var bay = new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { ["floppy_disks"] = 4f },
            };

            Assert.DoesNotThrow(() => CargoBayInvariants.AssertValid(bay));
        }

        [Test]
        public void CargoBay_AssertValid_FloatTolerance_AtCapacityPlus1e4_NoThrow()
        {
            // potable_water 6.00001 в bay 6.0 — должно быть валид.
            var bay = new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { ["potable_water"] = 6.00001f },
            };

            // A total only about 0.00001 over capacity still passes, which shows that the capacity
            // check allows a small tolerance above the exact limit.
            Assert.DoesNotThrow(() => CargoBayInvariants.AssertValid(bay));
        }
    }
}
