/*
 * NUnit tests check that entity extension methods on a GameContext store, replace and remove
 * component values as given. Each test makes one entity in a fresh context and calls Add, Replace
 * or Remove. It then reads the result back through the has-flag and the component properties.
 * Replace tests also count the entities a GameMatcher group returns, to show that no second entity
 * carrying that component appeared. SetUp and TearDown bracket every test, so no entities carry
 * over between them.
 */
using System;
using System.Collections.Generic;
using NUnit.Framework;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.Tests.ECS
{
    [TestFixture]
    public class GameEntityExtensionsTests
    {
        /// <summary>
        /// Replaced in SetUp before each test, so GetEntities counts only see entities created by
        /// the current test.
        /// </summary>
        private GameContext _context;

        [SetUp]
        public void SetUp()
        {
            _context = new GameContext();
        }

        [TearDown]
        public void TearDown()
        {
            // Runs after every test, including failed ones, so the context holds no entities once
            // the test ends.
            _context.DestroyAllEntities();
        }

        [Test]
        public void AddWallet_StoresValues_RoundTrip()
        {
            var entity = _context.CreateEntity();
            // Positional arguments map to balance 100, reserved deposit 25 and contracts completed
            // 3. The distinct values make a swapped parameter order fail the assertions below.
            entity.AddWallet(100L, 25L, 3);

            Assert.That(entity.hasWallet, Is.True);
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(100L));
            Assert.That(entity.wallet.CreditsReservedDeposit, Is.EqualTo(25L));
            Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(3));
        }

        [Test]
        public void ReplaceWallet_MutatesInPlace_NotDuplicate()
        {
            var entity = _context.CreateEntity();
            entity.AddWallet(100L, 0L, 0);

            // Called on an entity that already has a wallet, with every value changed from the Add
            // call above.
            entity.ReplaceWallet(200L, 50L, 1);

            // Only one entity exists in this context. A count of exactly one therefore shows the
            // wallet is still attached after Replace and that no duplicate entity was created.
            Assert.That(_context.GetEntities(GameMatcher.Wallet).Length, Is.EqualTo(1));
            Assert.That(entity.wallet.CreditsBalance, Is.EqualTo(200L));
            Assert.That(entity.wallet.CreditsReservedDeposit, Is.EqualTo(50L));
            Assert.That(entity.wallet.ContractsCompletedTotal, Is.EqualTo(1));
        }

        [Test]
        public void AddCargoHold_StoresValues_RoundTrip()
        {
            var entity = _context.CreateEntity();
            var bay = new CargoBay
            {
                CapacityScu = 6f,
                Contents = new Dictionary<string, float> { { "iron_ore", 2f } }
            };
            entity.AddCargoHold(bay);

            Assert.That(entity.hasCargoHold, Is.True);
            // Is.SameAs checks reference identity: the component holds the caller's CargoBay
            // object, so later changes to bay would be visible through the entity.
            Assert.That(entity.cargoHold.Bay, Is.SameAs(bay));
            Assert.That(entity.cargoHold.Bay.CapacityScu, Is.EqualTo(6.0f));
            Assert.That(entity.cargoHold.Bay.Contents.Count, Is.EqualTo(1));
            Assert.That(entity.cargoHold.Bay.Contents["iron_ore"], Is.EqualTo(2.0f));
        }

        [Test]
        public void ReplaceCargoHold_MutatesInPlace_NotDuplicate()
        {
            var entity = _context.CreateEntity();
            var bay = new CargoBay { CapacityScu = 6f, Contents = new Dictionary<string, float>() };
            entity.AddCargoHold(bay);

            var newBay = new CargoBay
            {
                CapacityScu = 12f,
                Contents = new Dictionary<string, float> { { "steel_plate", 3f } }
            };
            entity.ReplaceCargoHold(newBay);

            Assert.That(_context.GetEntities(GameMatcher.CargoHold).Length, Is.EqualTo(1));
            // The component now points at the new CargoBay object, which shows Replace swaps the
            // reference rather than merging the old bay's contents.
            Assert.That(entity.cargoHold.Bay, Is.SameAs(newBay));
            Assert.That(entity.cargoHold.Bay.CapacityScu, Is.EqualTo(12.0f));
            Assert.That(entity.cargoHold.Bay.Contents["steel_plate"], Is.EqualTo(3.0f));
        }

        [Test]
        public void AddActiveContract_StoresAllTwelveFields_RoundTrip()
        {
            var entity = _context.CreateEntity();
            // Twelve positional arguments, in order: contract id, type, origin, destination, cargo
            // type, SCU total, reward, deposit, deadline, accepted-at time, level and starter
            // flag. Each is checked below against its property.
            entity.AddActiveContract(
                42u,
                "cargo",
                new StationAddress(1, 1),
                new StationAddress(1, 2),
                "iron_ore",
                4f,
                5000L,
                0L,
                1234.5,
                100.0,
                "E",
                true);

            Assert.That(entity.hasActiveContract, Is.True);
            var ac = entity.activeContract;
            Assert.That(ac.ContractId, Is.EqualTo(42u));
            Assert.That(ac.Type, Is.EqualTo("cargo"));
            // A separately constructed StationAddress is expected to match, so this assertion
            // relies on StationAddress equality comparing values rather than references.
            Assert.That(ac.Origin, Is.EqualTo(new StationAddress(1, 1)));
            Assert.That(ac.Destination, Is.EqualTo(new StationAddress(1, 2)));
            Assert.That(ac.CargoTypeId, Is.EqualTo("iron_ore"));
            Assert.That(ac.ScuTotal, Is.EqualTo(4.0f));
            Assert.That(ac.Reward, Is.EqualTo(5000L));
            Assert.That(ac.Deposit, Is.EqualTo(0L));
            Assert.That(ac.DeadlineGameTimeS, Is.EqualTo(1234.5));
            Assert.That(ac.AcceptedAtGameTimeS, Is.EqualTo(100.0));
            Assert.That(ac.Level, Is.EqualTo("E"));
            Assert.That(ac.IsFtueStarter, Is.True);
        }

        [Test]
        public void RemoveActiveContract_DropsComponent_NotEntity()
        {
            var entity = _context.CreateEntity();
            entity.AddActiveContract(
                1u, "cargo", new StationAddress(1, 1), new StationAddress(1, 2),
                "iron_ore", 1f, 100L, 0L, 100d, 50d, "E", false);
            Assert.That(entity.hasActiveContract, Is.True);

            // Removes only the contract component from the entity.
            entity.RemoveActiveContract();

            Assert.That(entity.hasActiveContract, Is.False);
            // The entity stays enabled after the removal, so dropping a component does not destroy
            // the entity that carried it.
            Assert.That(entity.isEnabled, Is.True);
            // The ActiveContract group becomes empty once its only member loses the component.
            Assert.That(_context.GetEntities(GameMatcher.ActiveContract).Length, Is.EqualTo(0));
        }

        [Test]
        public void AddLocationContext_StoresValues_RoundTrip()
        {
            var entity = _context.CreateEntity();
            // Positional arguments are state Docked, station 7 and entered-at time 12345.0.
            entity.AddLocationContext(LocationState.Docked, 7, 12345.0);

            Assert.That(entity.hasLocationContext, Is.True);
            Assert.That(entity.locationContext.State, Is.EqualTo(LocationState.Docked));
            Assert.That(entity.locationContext.StationIdOrZero, Is.EqualTo(7));
            Assert.That(entity.locationContext.EnteredStateAtMs, Is.EqualTo(12345.0));
        }

        [Test]
        public void ReplaceLocationContext_MutatesInPlace_NotDuplicate()
        {
            var entity = _context.CreateEntity();
            entity.AddLocationContext(LocationState.InFlight, 0, 100.0);

            // The fourth argument is passed as null, and only the first three values are asserted
            // afterward.
            entity.ReplaceLocationContext(LocationState.Docking, 3, 200.0, null);

            Assert.That(_context.GetEntities(GameMatcher.LocationContext).Length, Is.EqualTo(1));
            Assert.That(entity.locationContext.State, Is.EqualTo(LocationState.Docking));
            Assert.That(entity.locationContext.StationIdOrZero, Is.EqualTo(3));
            Assert.That(entity.locationContext.EnteredStateAtMs, Is.EqualTo(200.0));
        }

        [Test]
        public void AddAvailableContracts_StoresCardsListAndMetadata_RoundTrip()
        {
            var entity = _context.CreateEntity();
            var cards = new List<ContractCard>
            {
                new ContractCard { ContractId = 1u, Type = "cargo", CargoTypeId = "iron_ore", ScuTotal = 2f, Reward = 500L, Level = "E" },
                new ContractCard { ContractId = 2u, Type = "cargo", CargoTypeId = "steel_plate", ScuTotal = 3f, Reward = 900L, Level = "E" }
            };
            // Positional arguments are station (1, 5), the card list, generated-at time 1000.0 and
            // last-refresh time 1500.0.
            entity.AddAvailableContracts(new StationAddress(1, 5), cards, 1000.0, 1500.0);

            Assert.That(entity.hasAvailableContracts, Is.True);
            Assert.That(entity.availableContracts.Station, Is.EqualTo(new StationAddress(1, 5)));
            // The component keeps the caller's list instance, so the checks on count and
            // individual cards read the same objects built above.
            Assert.That(entity.availableContracts.Cards, Is.SameAs(cards));
            Assert.That(entity.availableContracts.Cards.Count, Is.EqualTo(2));
            Assert.That(entity.availableContracts.Cards[0].ContractId, Is.EqualTo(1u));
            Assert.That(entity.availableContracts.Cards[1].CargoTypeId, Is.EqualTo("steel_plate"));
            Assert.That(entity.availableContracts.GeneratedAtMs, Is.EqualTo(1000.0));
            Assert.That(entity.availableContracts.LastRefreshAtMs, Is.EqualTo(1500.0));
        }

        [Test]
        public void AddPilotIdentity_StoresNameAndGuid_RoundTrip()
        {
            var entity = _context.CreateEntity();
            // A new GUID each run, so the equality check below can only pass if the value is
            // passed through unchanged.
            var sessionGuid = Guid.NewGuid();
            // A name with non-ASCII characters checks that the string is stored exactly as given.
            entity.AddPilotIdentity("Стриж-42", sessionGuid);

            Assert.That(entity.hasPilotIdentity, Is.True);
            Assert.That(entity.pilotIdentity.PilotName, Is.EqualTo("Стриж-42"));
            Assert.That(entity.pilotIdentity.SessionGuid, Is.EqualTo(sessionGuid));
        }
    }
}
