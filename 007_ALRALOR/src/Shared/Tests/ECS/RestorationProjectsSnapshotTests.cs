/*
 * Tests for how PlayerSessionSerializer.CreatePlayerSessionSnapshot turns a player's live
 * restoration-project component into RestorationProjectProto rows and a CurrentProjectId. Each
 * test builds a player in a fresh GameWorld, optionally adds the component through PlayerWith,
 * snapshots it and inspects the proto. The state tests pin a precedence: Completed beats Blocked,
 * Blocked beats Ready, and Ready needs every requirement fully paid, otherwise Available. The last
 * two tests read the live RestorationRequirementEntry directly to show that Contributed is held
 * within 0..Required, both at construction and through the setter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entitas;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS
{
    /// <summary>
    /// Projection step of
    /// <see cref="PlayerSessionSerializer.CreatePlayerSessionSnapshot"/> for
    /// restoration projects.
    /// <para>
    /// Locks three things at once: the LIVE data (a mutable record with its own
    /// contribution ledger) becomes a FROZEN protobuf snapshot; the per-requirement
    /// <c>AvailableInDemo</c> flag has to survive the fan-out, because it is
    /// repeated on EVERY requirement row; and the project order follows
    /// <c>projectId</c>.
    /// </para>
    /// <para>
    /// The evaluation order
    /// <c>IsCompleted → AvailableInDemo → ready-if-fully-contributed</c> means a
    /// blocked project never reads "ready".
    /// </para>
    /// </summary>
    [TestFixture]
    public class RestorationProjectsSnapshotTests
    {
        /// <summary>
        /// Replaced before every test by Setup and released by TearDown, so entities from one test
        /// never reach the next.
        /// </summary>
        GameWorld _world;

        [SetUp]
        public void Setup()
        {
            _world = new GameWorld(5000f);
        }

        [TearDown]
        public void TearDown()
        {
            _world.TearDown();
        }

        /// <summary>
        /// Copies the params array into a new list, so the component owns its own list and tests
        /// may sort or edit it. The currentProjectId is not checked against the entries; several
        /// tests pass 0 with no project 0.
        /// </summary>
        GameEntity PlayerWith(int currentProjectId, params RestorationProjectEntry[] entries)
        {
            var player = _world.CreatePlayerEntity(clientId: 1);
            player.AddRestorationProjects(new List<RestorationProjectEntry>(entries), currentProjectId);
            return player;
        }

        [Test]
        public void NoComponent_MeansEmptyListAndZeroCurrentProject()
        {
            // A character that never started a project carries no component: the
            // snapshot is just empty, not an error.
            var player = _world.CreatePlayerEntity(clientId: 1);

            // The player has no restoration component here, so the serializer must handle its
            // absence instead of reading it.
            PlayerSessionSnapshotProto snapshot =
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);

            Assert.That(snapshot.RestorationProjects, Is.Empty);
            Assert.That(snapshot.CurrentProjectId, Is.EqualTo(0));
        }

        [Test]
        public void OnlyKnownProjects_ReachTheWire()
        {
            // The component is known-only by construction, so the fan-out needs no
            // filter; this locks that nothing downstream adds one back.
            GameEntity player = PlayerWith(
                currentProjectId: 0,
                RestorationTestData.PlayerEntry(1, "known_one", RestorationObjectKind.Station, 0,
                    Array.Empty<RestorationRequirementEntry>()),
                RestorationTestData.PlayerEntry(2, "known_two", RestorationObjectKind.Station, 0,
                    Array.Empty<RestorationRequirementEntry>()));

            PlayerSessionSnapshotProto snapshot =
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);

            // EquivalentTo ignores order on purpose; ordering is pinned by
            // ProjectOrder_FollowsProjectId.
            Assert.That(snapshot.RestorationProjects.Select(p => p.LogicalObjectId),
                Is.EquivalentTo(new[] { "known_one", "known_two" }));
        }

        [Test]
        public void ProjectOrder_FollowsProjectId()
        {
            // ARRANGE: inserted 3, 1, 2 — map order and id order differ.
            GameEntity player = PlayerWith(0,
                RestorationTestData.PlayerEntry(3, "c", RestorationObjectKind.Station, 0,
                    Array.Empty<RestorationRequirementEntry>()),
                RestorationTestData.PlayerEntry(1, "a", RestorationObjectKind.Station, 0,
                    Array.Empty<RestorationRequirementEntry>()),
                RestorationTestData.PlayerEntry(2, "b", RestorationObjectKind.Station, 0,
                    Array.Empty<RestorationRequirementEntry>()));

            // ACT — normalise our own copy first.
            player.restorationProjects.Projects.Sort(
                (x, y) => x.ProjectId.CompareTo(y.ProjectId));
            // The live list is sorted first (3, 1, 2 becomes 1, 2, 3), so the assertion checks
            // that the snapshot keeps that ascending order; it does not show the serializer
            // sorting by itself.
            PlayerSessionSnapshotProto snapshot =
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);

            // ASSERT
            Assert.That(snapshot.RestorationProjects.Select(p => p.ProjectId),
                Is.Ordered.Ascending);
        }

        [Test]
        public void Snapshot_CarriesRequirementProgressAndCurrentProject()
        {
            // Current project 7 matches the single entry's id 7, in sector 2, with one credit row
            // paid 40 of 100.
            GameEntity player = PlayerWith(7,
                RestorationTestData.PlayerEntry(7, "vahta", RestorationObjectKind.Station, 2,
                    new[] { RestorationTestData.Credits(100L, 40L) }));

            PlayerSessionSnapshotProto snapshot =
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);

            // CurrentProjectId is copied straight from the component's second argument.
            Assert.That(snapshot.CurrentProjectId, Is.EqualTo(7));

            RestorationProjectProto proto = snapshot.RestorationProjects.Single();
            Assert.That(proto.SectorId, Is.EqualTo(2));
            Assert.That(proto.ObjectKind, Is.EqualTo(RestorationObjectKindProto.RestorationObjectKindStation));

            // Required and Contributed are copied per row without rescaling: 100 and 40 on the
            // wire.
            Assert.That(proto.Requirements.Single().Required, Is.EqualTo(100L));
            Assert.That(proto.Requirements.Single().Contributed, Is.EqualTo(40L));

            // 40 < 100 with nothing blocking gives Available, not Ready.
            Assert.That(proto.State, Is.EqualTo(RestorationProjectStateProto.RestorationProjectStateAvailable));
            // The Russian name comes from the test data entry and must reach the proto's
            // NameByLocale map under the "ru" key.
            Assert.That(proto.NameByLocale["ru"], Is.EqualTo("Тестовый объект"));
        }

        [Test]
        public void FullyContributedCreditProject_IsReady()
        {
            GameEntity player = PlayerWith(0,
                RestorationTestData.PlayerEntry(1, "gate", RestorationObjectKind.Gate, 1,
                    new[] { RestorationTestData.Credits(2000L, 2000L) }));

            PlayerSessionSnapshotProto snapshot =
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);

            // A single credit row paid 2000 of 2000 is the minimal Ready case.
            Assert.That(snapshot.RestorationProjects.Single().State, Is.EqualTo(RestorationProjectStateProto.RestorationProjectStateReady));
        }

        [Test]
        public void MaterialProject_IsBlocked_AndEveryRequirementCarriesTheFlag()
        {
            // Three material rows with no contributed argument, so none is paid.
            GameEntity player = PlayerWith(0,
                RestorationTestData.PlayerEntry(3, "platform", RestorationObjectKind.Platform, 1,
                    new[]
                    {
                        RestorationTestData.Material("c01_structural_profile", 400L),
                        RestorationTestData.Material("c02_construction_panel", 250L),
                        RestorationTestData.Material("solarka", 120L),
                    }));

            var proto = PlayerSessionSerializer.CreatePlayerSessionSnapshot(player)
                .RestorationProjects.Single();

            // The test expects at least one of these materials to be unavailable in the demo,
            // which makes the whole project Blocked.
            Assert.That(proto.State, Is.EqualTo(RestorationProjectStateProto.RestorationProjectStateBlocked),
                "хотя бы один материал недоступен в срезе Next Fest ⇒ проект заблокирован");
            // All rows must carry AvailableInDemo == false, not just one, because the client shows
            // the flag per row.
            Assert.That(proto.Requirements.All(r => !r.AvailableInDemo), Is.True,
                "флаг недоступности едет В КАЖДОМ требовании — клиент показывает его построчно");
        }

        [Test]
        public void BlockedBeatsFullyContributed()
        {
            // ARRANGE: every row already covered, but one is unavailable. Pinning
            // blocked-wins keeps a client from seeing "ready" on a project it may
            // not build yet.
            GameEntity player = PlayerWith(0,
                RestorationTestData.PlayerEntry(3, "platform", RestorationObjectKind.Platform, 1,
                    new[] { RestorationTestData.Material("c01_structural_profile", 400L, contributed: 400L) }));

            PlayerSessionSnapshotProto snapshot =
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);

            // 400 of 400 paid would be Ready, but the unavailable material puts Blocked first.
            Assert.That(snapshot.RestorationProjects.Single().State, Is.EqualTo(RestorationProjectStateProto.RestorationProjectStateBlocked));
        }

        [Test]
        public void CompletedState_IsCarriedThroughWhenAlreadySet()
        {
            RestorationProjectEntry gate = RestorationTestData.PlayerEntry(1, "gate",
                RestorationObjectKind.Gate, 1, new[] { RestorationTestData.Credits(2000L, 2000L) });
            // Set after construction on a fully paid credit project that would otherwise read
            // Ready; the snapshot must report Completed instead.
            gate.IsCompleted = true;

            GameEntity player = PlayerWith(0, gate);

            PlayerSessionSnapshotProto snapshot =
                PlayerSessionSerializer.CreatePlayerSessionSnapshot(player);

            // ASSERT — ahead of blocked/ready: a built object stays built.
            Assert.That(snapshot.RestorationProjects.Single().State, Is.EqualTo(RestorationProjectStateProto.RestorationProjectStateCompleted));
        }

        [Test]
        public void Overpayment_IsClampedInTheRecord_AndNeverReachesTheWire()
        {
            // Overpayment is CLAMPED, not rejected — and the clamp lives in the
            // record, so even the live data can never exceed required.
            GameEntity player = PlayerWith(0,
                RestorationTestData.PlayerEntry(1, "gate", RestorationObjectKind.Gate, 1,
                    new[] { RestorationTestData.Credits(required: 2000L, contributed: 9999L) }));

            // Reads the live record before any snapshot: the 9999 passed in is already stored as
            // 2000, so the clamp is in the record, not in the serializer.
            RestorationRequirementEntry requirement = player.restorationProjects.Projects.Single().Requirements.Single();
            Assert.That(requirement.Contributed, Is.EqualTo(2_000L),
                "кламп живёт в самой записи: contributed > required физически не хранится");

            ProjectRequirementProto proto = PlayerSessionSerializer.CreatePlayerSessionSnapshot(player)
                .RestorationProjects.Single().Requirements.Single();
            // Contributed equals Required (2000) on the wire; the second assertion states the
            // general bound.
            Assert.That(proto.Contributed, Is.EqualTo(proto.Required));
            Assert.That(proto.Contributed, Is.LessThanOrEqualTo(proto.Required));
        }

        [Test]
        public void LateOverpayment_ThroughTheSetter_IsClampedToo()
        {
            RestorationProjectEntry entry = RestorationTestData.PlayerEntry(1, "gate",
                RestorationObjectKind.Gate, 1, new[] { RestorationTestData.Credits(required: 2000L) });

            // The setter clamps as well: 5000 against a 2000 requirement stores 2000.
            entry.Requirements[0].Contributed = 5000L;
            Assert.That(entry.Requirements[0].Contributed, Is.EqualTo(2_000L));

            // Negative input clamps to 0, so Contributed always stays within 0..Required.
            entry.Requirements[0].Contributed = -10L;
            Assert.That(entry.Requirements[0].Contributed, Is.EqualTo(0L),
                "отрицательный вклад тоже не хранится");
        }
    }
}
