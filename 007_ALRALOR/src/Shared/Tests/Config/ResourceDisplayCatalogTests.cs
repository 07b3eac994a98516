/*
 * Checks through reflection that a ResourceDisplayCatalog type in the shared assembly maps
 * resource ids to English names, and that this naming stays separate from the cargo whitelist in
 * CargoBayInvariants. Whitelisted ids must have names and pass AssertValid on a 6 SCU bay holding
 * 2 units. Project resources such as credits and component ids get names but make AssertValid
 * throw InvalidOperationException. A last test fixes the whitelist at seven ids and checks that an
 * unknown id gets the fallback name.
 */
using System.Collections.Generic;
using System.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Tests.Config
{
    [TestFixture]
    public class ResourceDisplayCatalogTests
    {
        [TestCase("iron_ore", "Iron ore")]
        [TestCase("steel_plate", "Steel plates")]
        [TestCase("hydrogen_fuel", "Liquid hydrogen")]
        [TestCase("potable_water", "Drinking water")]
        [TestCase("trade_manifest", "Trade manifest")]
        [TestCase("floppy_disks", "Floppy disks")]
        [TestCase("black_box", "Black Box")]
        public void AllowedCargo_HasEnglishDisplayMetadata_WithoutChangingItsInventoryId(
            string id, string name)
        {
            Assert.That(DisplayName(id), Is.EqualTo(name));
            Assert.That(CargoBayInvariants.AllowedCargoTypeIds, Does.Contain(id));
            // Two units in a 6 SCU bay stay under capacity, which keeps the contents valid apart
            // from the id itself.
            Assert.DoesNotThrow(() => CargoBayInvariants.AssertValid(new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { [id] = 2f }
            }));
        }

        [TestCase("credits", "Credits")]
        [TestCase("c01_structural_profile", "Structural beams")]
        [TestCase("c02_construction_panel", "Hull panels")]
        [TestCase("solarka", "Fuel")]
        [TestCase("c03_drive_unit", "Drive units")]
        [TestCase("c04_fluid_unit", "Fluid units")]
        [TestCase("c08_power_converter", "Power converters")]
        [TestCase("c09_controller", "Controllers")]
        [TestCase("c12_signal_unit", "Signal units")]
        public void ProjectResource_HasDisplayMetadata_ButDoesNotBecomeValidCargo(string id, string name)
        {
            Assert.That(DisplayName(id), Is.EqualTo(name));
            Assert.That(CargoBayInvariants.AllowedCargoTypeIds, Does.Not.Contain(id));
            // These are the same bay contents as in the allowed-cargo test, so the id is the only
            // thing that changes between the two tests.
            Assert.Throws<System.InvalidOperationException>(() =>
                CargoBayInvariants.AssertValid(new CargoBay
                {
                    CapacityScu = 6f,
                    Contents = new Dictionary<string, float> { [id] = 2f }
                }));
        }

        [Test]
        public void CargoWhitelistCoverage_RemainsExactlySeven_AndUnknownIdsAreNotInventedNames()
        {
            // Seven matches the seven allowed-cargo cases above, so adding a whitelist id without
            // naming it here fails.
            Assert.That(CargoBayInvariants.AllowedCargoTypeIds.Count, Is.EqualTo(7));
            foreach (string id in CargoBayInvariants.AllowedCargoTypeIds)
                Assert.That(DisplayName(id), Is.Not.EqualTo("Unknown resource"));
            // An id the catalog does not know returns this fallback text, not a name built from
            // the id.
            Assert.That(DisplayName("c99_invented_resource"), Is.EqualTo("Unknown resource"));
        }

        private static string DisplayName(string id)
        {
            // The type is looked up by full name in the assembly that holds CargoBayInvariants, so
            // a missing catalog fails with a message instead of breaking compilation.
            System.Type type = typeof(CargoBayInvariants).Assembly.GetType("ALRALOR.Shared.Config.ResourceDisplayCatalog");
            Assert.That(type, Is.Not.Null,
                "The shared resource display metadata must exist independently of UI consumers.");
            // GetName must be public and static. Invoke passes one string argument, and its result
            // is cast to string.
            MethodInfo method = type.GetMethod("GetName", BindingFlags.Public | BindingFlags.Static);
            Assert.That(method, Is.Not.Null);
            return (string)method.Invoke(null, new object[] { id });
        }
    }
}
