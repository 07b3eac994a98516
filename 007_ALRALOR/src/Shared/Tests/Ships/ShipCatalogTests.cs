/*
 * Tests the static ship registry ShipCatalog: registering configs, looking them up by id,
 * resolving the default spawn ship and clearing the registry. The catalog is shared static state,
 * so every test runs between two Reset calls. Otherwise registrations from one test could change
 * another test's count or default. The two default-resolution tests compare the result against
 * SharedPhysics.ToShipConfig. When a default ship is registered, ResolveDefault must return it and
 * not that config. When nothing is registered, it must return that config.
 */
using System;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Ships
{
    [TestFixture]
    public class ShipCatalogTests
    {
        [SetUp]
        public void SetUp()
        {
            // Reset before each test clears anything another test or fixture left in the static
            // catalog.
            ShipCatalog.Reset();
        }

        [TearDown]
        public void TearDown()
        {
            // Reset again afterwards so this fixture's registrations do not reach later fixtures
            // that use the same catalog.
            ShipCatalog.Reset();
        }

        [Test]
        public void ResolveDefault_AfterSeedingCatalog_ResolvesStrizh_NotPhysicsJson()
        {
            var strizh = ShipCatalogTestData.CanonStrizh();
            ShipCatalog.Register(strizh);

            var actual = ShipCatalog.ResolveDefault();
            Assert.That(actual, Is.SameAs(strizh),
                "Спавн-дефолт обязан резолвиться в каталожного Стрижа.");
            Assert.That(ShipCatalog.HasDefaultShip, Is.True);
            // The seeded ship's Meta.Id must equal DefaultShipId, which is how ResolveDefault
            // finds it and why HasDefaultShip turns true.
            Assert.That(actual.Meta.Id, Is.EqualTo(ShipCatalog.DefaultShipId));

            // Каталожный и заглушечный Стриж обязаны различаться по угловым ТТХ.
            Assert.That(actual.Propulsion.AngularAcceleration_dps2.Yaw,
                Is.Not.EqualTo(SharedPhysics.ToShipConfig().Propulsion.AngularAcceleration_dps2.Yaw),
                "Каталожный Стриж и physics.json-заглушка обязаны различаться по угловым ТТХ (48 против 200 °/с²).");
        }

        [Test]
        public void ResolveDefault_WithoutSeeding_FallsBackToPhysicsJson()
        {
            // The catalog is empty here because of SetUp, so this exercises the fallback path.
            var resolved = ShipCatalog.ResolveDefault();
            var fallback = SharedPhysics.ToShipConfig();

            // The helper compares the two configs instead of using Is.SameAs.
            ShipCatalogTestData.AssertEqual(fallback, resolved);
            Assert.That(ShipCatalog.HasDefaultShip, Is.False);
        }

        [Test]
        public void RegisterThenTryGet_RoundTrips()
        {
            var strizh = ShipCatalogTestData.CanonStrizh();
            ShipCatalog.Register(strizh);

            // The literal "strizh" must match the Meta.Id that CanonStrizh sets, since the entry
            // is read back only by this key.
            var found = ShipCatalog.TryGet("strizh", out var got);
            Assert.That(found, Is.True);
            Assert.That(got, Is.SameAs(strizh), "TryGet возвращает ту же ссылку, что зарегистрирована.");
        }

        [Test]
        public void TryGet_UnknownId_ReturnsFalse()
        {
            Assert.That(ShipCatalog.TryGet("does_not_exist", out _), Is.False);
        }

        [Test]
        public void TryGet_NullOrEmptyId_ReturnsFalse()
        {
            // Null, empty and whitespace-only ids must all report not found rather than throw.
            Assert.That(ShipCatalog.TryGet(null!, out _), Is.False);
            Assert.That(ShipCatalog.TryGet("", out _), Is.False);
            Assert.That(ShipCatalog.TryGet("   ", out _), Is.False);
        }

        [Test]
        public void Register_EmptyMetaId_Throws()
        {
            var ship = ShipCatalogTestData.CanonStrizh();
            // A whitespace-only id counts as empty, so registration must reject it with
            // ArgumentException, not only an empty string.
            ship.Meta.Id = "  ";
            Assert.Throws<ArgumentException>(() => ShipCatalog.Register(ship));
        }

        [Test]
        public void Register_SameId_LastWins()
        {
            var first = ShipCatalogTestData.CanonStrizh();
            var second = ShipCatalogTestData.CanonStrizh();
            // The name change only tells the two instances apart for a reader; the check below
            // relies on reference identity.
            second.Meta.Name = "Стриж (v2)";

            ShipCatalog.Register(first);
            ShipCatalog.Register(second);

            // Two registrations under one id replace the entry, so the count stays 1, not 2.
            Assert.That(ShipCatalog.Count, Is.EqualTo(1), "Один id — одна запись.");
            Assert.That(ShipCatalog.TryGet("strizh", out var got), Is.True);
            Assert.That(got, Is.SameAs(second), "Повторная регистрация того же id перезаписывает.");
        }

        [Test]
        public void Reset_ClearsRegistry()
        {
            ShipCatalog.Register(ShipCatalogTestData.CanonStrizh());
            Assert.That(ShipCatalog.Count, Is.EqualTo(1));

            // Reset empties the registry in place: the count drops to 0 and the previously
            // registered id no longer resolves.
            ShipCatalog.Reset();
            Assert.That(ShipCatalog.Count, Is.EqualTo(0));
            Assert.That(ShipCatalog.TryGet("strizh", out _), Is.False);
        }
    }
}
