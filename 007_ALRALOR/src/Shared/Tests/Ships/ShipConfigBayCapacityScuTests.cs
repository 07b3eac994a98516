/*
 * Checks the hull's bay capacity in SCU at each stage. A new ShipConfig must carry a non-null hull
 * whose capacity is zero. A hand-built Strizh hull must keep the 6 it is given. Both the raw
 * SharedPhysics.Data and the mapped ToShipConfig result must hold 6. Checking both sides shows
 * whether a wrong value comes from loading or from the mapping into ShipConfig.
 */
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Ships
{
    [TestFixture]
    public class ShipConfigBayCapacityScuTests
    {
        [Test]
        public void ShipConfig_BayCapacityScu_DefaultZero_OnNewInstance()
        {
            var config = new ShipConfig();

            Assert.That(config.Hull, Is.Not.Null);
            // Zero is the required default, so a hull that never sets the capacity has no bay
            // space.
            Assert.That(config.Hull.BayCapacityScu, Is.EqualTo(0f),
                "Новый ShipConfig не должен наследовать ничего gameplay-значимого по умолчанию.");
        }

        [Test]
        public void ShipConfig_Strizh_BayCapacityScu_Equals6()
        {
            var strizhHull = new ShipHull
            {
                DryMass_t = 12.0f,
                MaxCargoMass_t = 3.6f,
                Hull_HP = 120.0f,
                BayCapacityScu = 6.0f,
            };

            Assert.That(strizhHull.BayCapacityScu, Is.EqualTo(6.0f),
                "Стриж: вместимость единственного Bay = 6 SCU per ship_size_sheet v0.5 §4.1.1.");
        }

        [Test]
        public void SharedPhysics_ToShipConfig_Strizh_BayCapacityScu_Equals6()
        {
            var config = SharedPhysics.ToShipConfig();

            Assert.That(config.Hull, Is.Not.Null);
            // Compared within 1e-6, so a tiny float difference from loading and conversion still
            // passes.
            Assert.That(config.Hull.BayCapacityScu, Is.EqualTo(6.0f).Within(1e-6f),
                "Production loader должен вернуть Strizh-вместимость 6.0 SCU из physics.json.");
        }

        [Test]
        public void SharedPhysics_Data_Hull_BayCapacityScu_LoadedFromPhysicsJson()
        {
            var data = SharedPhysics.Data;
            // Reads the raw loaded field Bay_capacity_scu, so a failure here points at loading
            // rather than at the ToShipConfig mapping tested above.
            Assert.That(data.Hull.Bay_capacity_scu, Is.EqualTo(6.0f).Within(1e-6f),
                "physics.json hull.bay_capacity_scu = 6.0 (Strizh per ship_size_sheet v0.5 §4.1.1).");
        }
    }
}
