/*
 * Checks ShipPresentationCatalog, which maps a hull id to display fields: name, short name, size
 * and class. The default id taken from ShipCatalog must resolve to a fixed identity. Each listed
 * real hull must match the meta and classification fields of its own JSON file under
 * configs/ships, read from disk at test time. Unknown, empty or null ids must fail instead of
 * falling back to the default identity.
 */
using System;
using System.IO;
using System.Text.Json;
using NUnit.Framework;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Ships
{
    [TestFixture]
    public sealed class ShipPresentationCatalogTests
    {
        [Test]
        public void Default_Hull_Id_Resolves_To_The_Operator_Approved_Identity()
        {
            // Uses ShipCatalog.DefaultShipId so the presentation and ship catalogs must agree on
            // which id is the default.
            Assert.That(ShipPresentationCatalog.TryResolve(ShipCatalog.DefaultShipId, out var presentation), Is.True);
            Assert.That(presentation.Name, Is.EqualTo("Спутник · Sputnik · 卫星"));
            Assert.That(presentation.ShortName, Is.EqualTo("Спутник"));
            Assert.That(presentation.Size, Is.EqualTo("S"));
            Assert.That(presentation.Class, Is.EqualTo("CIVILIAN"));
        }

        // Each accepted real hull must bind to its own shipped config identity,
        // never borrowing Sputnik or a sibling identity.
        [TestCase("severin_mir", "Северин Мир")]
        [TestCase("diesel_pony", "Diesel Pony")]
        public void ApprovedRealHull_ResolvesExactConfigPresentation(string hull, string expectedName)
        {
            // The test binary runs from a build folder, so the code walks up the parent
            // directories to the one holding ALRALOR.sln to find the config files.
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            // If no ancestor holds the solution file, the loop ends with root null, and the
            // assertion below fails the test before any dereference.
            while (root != null && !File.Exists(Path.Combine(root.FullName, "ALRALOR.sln")))
                root = root.Parent;
            Assert.That(root, Is.Not.Null);

            // The file name is the hull id plus .json, so each TestCase id must match a file under
            // configs/ships.
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(root.FullName, "configs", "ships", hull + ".json")));
            var data = document.RootElement;

            Assert.That(ShipPresentationCatalog.TryResolve(hull, out var presentation), Is.True,
                "accepted hull must not be blank or borrow Sputnik identity");
            Assert.That(presentation.Name, Is.EqualTo(data.GetProperty("meta").GetProperty("name").GetString()));
            // Checking both the JSON name and the literal catches a presentation that echoes
            // whatever the file holds as well as an edited file.
            Assert.That(presentation.Name, Is.EqualTo(expectedName));
            Assert.That(presentation.ShortName, Is.EqualTo(presentation.Name), "no unapproved short or translated name");
            // Expected size is derived: classification.size "medium" maps to M and any other value
            // to S, so a "small" hull expects S.
            Assert.That(presentation.Size, Is.EqualTo(
                data.GetProperty("classification").GetProperty("size").GetString() == "medium" ? "M" : "S"));
            // Expected class is the JSON type upper-cased with invariant culture, so a type of
            // "civilian" expects CIVILIAN.
            Assert.That(presentation.Class, Is.EqualTo(
                data.GetProperty("classification").GetProperty("type").GetString()!.ToUpperInvariant()));
        }

        [Test]
        public void Unknown_Or_Empty_Hull_Id_Does_Not_Borrow_The_Default_Identity()
        {
            // All three must return false; none may resolve to the default entry.
            Assert.That(ShipPresentationCatalog.TryResolve("unknown", out _), Is.False);
            Assert.That(ShipPresentationCatalog.TryResolve(string.Empty, out _), Is.False);
            Assert.That(ShipPresentationCatalog.TryResolve(null, out _), Is.False);
        }
    }
}
