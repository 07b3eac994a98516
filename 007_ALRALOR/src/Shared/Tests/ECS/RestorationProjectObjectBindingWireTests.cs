/*
 * Tests that restoration project messages carry a world object key and an interaction range as
 * fields 8 and 9, and that fields 1 to 7 keep their names and tags. Each test gets a fresh
 * GameWorld and creates players in it. A RestorationProjectsInitializer, given a catalog and a
 * discovery store, attaches projects to a player on connection. The snapshot is then turned into
 * bytes, either by PlayerSessionSerializer or by PlayerSessionSnapshotCadenceSystem, and parsed
 * back. AssertBinding reads fields 8 and 9 by tag number. Other tests parse hand-built old bytes,
 * read new bytes tag by tag, and check that the catalog builder and the config validator reject
 * bad keys and ranges.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Restoration;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.ECS;

/// <summary>
/// Decision 3: the committed gate association reaches every wire path additively and byte-for-byte; old payloads
/// remain valid; new payloads remain legacy-readable.
/// </summary>
[TestFixture]
public class RestorationProjectObjectBindingWireTests
{
    /// <summary>
    /// Recreated in Setup and torn down after every test, so players and components never carry
    /// over between tests.
    /// </summary>
    private GameWorld _world = null!;

    [SetUp]
    public void Setup()
    {
        _world = new GameWorld(
            speedOfLight_mps: 5000f,
            deltaTime: 1f / 60f,
            enableCollisions: true);
    }

    [TearDown]
    public void TearDown() => _world.TearDown();

    // ---------------- wire shape ----------------

    [Test]
    public void Descriptor_ExposesAdditiveBindingWithoutChangingExistingTags()
    {
        var fields = RestorationProjectProto.Descriptor.Fields;
        // BindingField fails the test with a message if tag 8 or 9 is missing, rather than
        // returning null.
        var key = BindingField(8);
        var range = BindingField(9);
        Assert.Multiple(() =>
        {
            Assert.That(key.Name, Is.EqualTo("world_object_key"));
            Assert.That(key.FieldType, Is.EqualTo(FieldType.String));
            Assert.That(range.Name, Is.EqualTo("interaction_range_m"));
            Assert.That(range.FieldType, Is.EqualTo(FieldType.Float));
            // Listing the first seven fields in tag order shows that adding 8 and 9 did not rename
            // or renumber any older field.
            Assert.That(fields.InFieldNumberOrder().Take(7).Select(f => f.Name), Is.EqualTo(new[]
            {
                "project_id", "logical_object_id", "name_by_locale", "object_kind",
                "state", "requirements", "sector_id",
            }));
        });
    }

    [Test]
    public void CommittedCatalog_ReachesWireWithExactPhysicalGateKeysAndRanges()
    {
        var owner = _world.CreatePlayerEntity(1u);
        // Uses the shared combat catalog with an empty discovery store, so only objects the
        // catalog itself makes known should reach the owner.
        new RestorationProjectsInitializer(RestorationTestData.CombatCatalog(), new RecordingObjectDiscoveryStore())
            .OnConnectionAccepted(owner);

        // Reach the emitted bytes first; otherwise a missing physical field would be vacuous.
        var wire = RoundTrip(owner);

        Assert.Multiple(() =>
        {
            AssertBinding(wire.RestorationProjects.Single(p => p.ProjectId == 1), "gate:1:2", 5000f);
            AssertBinding(wire.RestorationProjects.Single(p => p.ProjectId == 2), "gate:1:3", 5000f);
            AssertBinding(wire.RestorationProjects.Single(p => p.ProjectId == 3), "platform:1", 5000f);
            // Decision 5: undiscovered objects are absent from the owner wire and cannot leak the new fields.
            Assert.That(wire.RestorationProjects, Has.Count.EqualTo(3), "неосмотренные объекты не должны утечь вместе с новыми полями");
        });
    }

    [Test]
    public void Binding_IsIndependentOfProjectNumberAndLocalizedName()
    {
        var owner = _world.CreatePlayerEntity(1u);
        var sector = SyntheticSector();
        new RestorationProjectsInitializer(RestorationCatalog.Build([sector]), new RecordingObjectDiscoveryStore())
            .OnConnectionAccepted(owner);

        // Single() holds because object 91 in SyntheticSector is not known from start and the
        // discovery store is empty, so only project 42 is emitted.
        var project = RoundTrip(owner).RestorationProjects.Single();
        Assert.Multiple(() =>
        {
            Assert.That(project.ProjectId, Is.EqualTo(42));
            Assert.That(project.NameByLocale["en"], Is.EqualTo("Same name"));
            // Both synthetic objects share the same localized names, so the key and the 1375 range
            // here can only come from object 42's own authored binding.
            AssertBinding(project, "gate:7:4", 1375f);
        });
    }

    [Test]
    public void Cadence_DispatchesOnlyEachOwnersKnownBindings_AndNeverStaleDiscovery()
    {
        var catalog = RestorationCatalog.Build([SyntheticSector()]);
        var owner = _world.CreatePlayerEntity(11u);
        var other = _world.CreatePlayerEntity(22u);
        // The owner's store lists "hidden", which matches object 91, and "removed_from_catalog",
        // which matches no catalog object; the test expects the latter to add nothing.
        new RestorationProjectsInitializer(catalog, new RecordingObjectDiscoveryStore(
            "hidden", "removed_from_catalog")).OnConnectionAccepted(owner);
        new RestorationProjectsInitializer(catalog, new RecordingObjectDiscoveryStore())
            .OnConnectionAccepted(other);

        var emitted = new List<(uint ClientId, ServerMessageProto Message)>();
        // The callback receives the client id and the serialized bytes; parsing each back lets the
        // test check what each client would actually receive.
        var cadence = new PlayerSessionSnapshotCadenceSystem((id, bytes) => emitted.Add((id, ServerMessageProto.Parser.ParseFrom(bytes))));

        cadence.EmitForPlayer(owner);
        cadence.EmitForPlayer(other);

        // Emission order follows call order: owner 11 first, then other 22.
        Assert.That(emitted.Select(e => e.ClientId), Is.EqualTo(new uint[] { 11, 22 }));
        var firstWire = emitted[0].Message.PlayerSessionSnapshot;
        var secondWire = emitted[1].Message.PlayerSessionSnapshot;
        Assert.Multiple(() =>
        {
            Assert.That(firstWire.RestorationProjects.Select(p => p.ProjectId), Is.EqualTo(new[] { 42, 91 }));
            // The second player's empty discovery store yields only the object known from start.
            Assert.That(secondWire.RestorationProjects.Select(p => p.ProjectId), Is.EqualTo(new[] { 42 }));
            AssertBinding(firstWire.RestorationProjects.Single(p => p.ProjectId == 91), "gate:7:8", 825f);
            AssertBinding(secondWire.RestorationProjects.Single(p => p.ProjectId == 42), "gate:7:4", 1375f);
        });
    }

    [Test]
    public void KeepaliveAndReconnect_DoNotRewriteBindingFromLaterMutableConfigChanges()
    {
        var authored = SyntheticSector();
        var initializer = new RestorationProjectsInitializer(RestorationCatalog.Build([authored]),
            new RecordingObjectDiscoveryStore());
        var owner = _world.CreatePlayerEntity(1u);
        initializer.OnConnectionAccepted(owner);

        // Mutates the authored sector after the catalog was built; the snapshots below must still
        // show the original "gate:7:4" and 1375.
        authored.RestorationObjects[0].WorldObjectKey = "gate:7:8";
        authored.RestorationObjects[0].InteractionRange_m = 99999f;
        initializer.OnConnectionAccepted(owner); // reconnect must not reconcile against the mutable graph

        var bytes = new List<byte[]>();
        var cadence = new PlayerSessionSnapshotCadenceSystem((_, value) => bytes.Add(value));
        cadence.EmitForPlayer(owner);
        cadence.EmitForPlayer(owner, 5000d); // keepalive cadence
        // Both the first emit and the keepalive emit must produce a message, so each one's binding
        // is checked.
        Assert.That(bytes, Has.Count.EqualTo(2));
        foreach (var value in bytes)
            AssertBinding(ServerMessageProto.Parser.ParseFrom(value).PlayerSessionSnapshot.RestorationProjects.Single(),
                "gate:7:4", 1375f);
    }

    [Test]
    public void LegacyRecord_DoesNotInventPhysicalBinding()
    {
        var owner = _world.CreatePlayerEntity(1u);
        // Adds the project entry directly, without any catalog object, so no key or range is ever
        // supplied.
        owner.AddRestorationProjects(
            [RestorationTestData.PlayerEntry(42, "opaque_logical_id", RestorationObjectKind.Gate, 7)], currentProjectId: 0);

        // An unset string and float read back as the generated defaults, empty and zero, rather
        // than some binding made up from project 42 or sector 7.
        AssertBinding(RoundTrip(owner).RestorationProjects.Single(), "", 0f);
    }

    [Test]
    public void OldPayloadWithoutExtensions_ParsesWithAbsentBinding_AndExistingFieldsIntact()
    {
        var oldWire = new byte[]
        {
            0x08, 42,                              // project_id
            0x12, 1, (byte)'x',                    // logical_object_id
            0x20, 1,                               // object_kind gate
            0x28, 1,                               // state completed
            0x38, 7,                               // sector_id
        };
        // These bytes hold no tag 8 or 9, so parsing must leave the binding unset while keeping
        // the older fields.
        var project = RestorationProjectProto.Parser.ParseFrom(oldWire);
        Assert.Multiple(() =>
        {
            Assert.That(project.ProjectId, Is.EqualTo(42));
            Assert.That(project.LogicalObjectId, Is.EqualTo("x"));
            Assert.That(project.SectorId, Is.EqualTo(7));
            AssertBinding(project, "", 0f);
        });
    }

    [Test]
    public void NewPayload_LegacyFieldReaderKeepsOldTagsAndSkipsOnlyBindingExtensions()
    {
        var owner = _world.CreatePlayerEntity(1u);
        new RestorationProjectsInitializer(RestorationCatalog.Build([SyntheticSector()]),
            new RecordingObjectDiscoveryStore()).OnConnectionAccepted(owner);

        var bytes = RoundTrip(owner).RestorationProjects.Single().ToByteArray();
        // An older generated message behaves as an unknown-field reader: it keeps old tags and skips 8/9.
        var input = new CodedInputStream(bytes);
        var extensions = new List<uint>();
        int oldId = 0, oldSector = 0;
        uint tag;
        // ReadTag returns 0 at end of input, which ends the loop.
        while ((tag = input.ReadTag()) != 0)
        {
            if (tag == WireFormat.MakeTag(1, WireFormat.WireType.Varint)) oldId = input.ReadInt32();
            else if (tag == WireFormat.MakeTag(7, WireFormat.WireType.Varint)) oldSector = input.ReadInt32();
            else { if (WireFormat.GetTagFieldNumber(tag) > 7) extensions.Add(tag); input.SkipLastField(); }
        }
        Assert.Multiple(() =>
        {
            Assert.That(oldId, Is.EqualTo(42));
            Assert.That(oldSector, Is.EqualTo(7));
            // A protobuf tag is (field << 3) | wire type: (8 << 3) | 2 = 0x42 for a
            // length-delimited string, and (9 << 3) | 5 = 0x4D for a fixed32 float. Each appears
            // once, in that order.
            Assert.That(extensions, Is.EqualTo(new uint[] { 0x42, 0x4D }), "добавления должны занимать только tag8 string и tag9 float");
        });
    }

    // ---------------- invalid committed package is non-vacuous ----------------

    [TestCase("gate:07:4")]
    [TestCase("gate:8:4")]
    [TestCase("gate:7:8")]
    [TestCase("station:7:4")]
    public void InvalidCatalogBinding_IsRejectedBeforeItCanReachOwnerSnapshot(string invalidKey)
    {
        var sector = SyntheticSector();
        sector.RestorationObjects[0].WorldObjectKey = invalidKey;

        // The test expects the catalog build itself to throw, so none of these keys can reach a
        // snapshot.
        Assert.Throws<InvalidOperationException>(() => RestorationCatalog.Build([sector]));
    }

    [TestCase(0f)]
    [TestCase(-1f)]
    [TestCase(float.NaN)]
    [TestCase(float.PositiveInfinity)]
    public void InvalidInteractionRange_IsRejectedByTheAuthoredConfigBoundary(float invalidRange)
    {
        var config = WorldContentTestData.LoadPerekrestok();
        // First checks that the unmodified content passes, so the failure below can only come from
        // the range change.
        Assert.That(SectorConfigValidator.Validate(config).IsValid, Is.True,
            "исходный граф должен проходить тот же валидатор, что boot");

        config.Sector.RestorationObjects[0].InteractionRange_m = invalidRange;
        var validation = SectorConfigValidator.Validate(config);

        Assert.Multiple(() =>
        {
            Assert.That(validation.IsValid, Is.False);
            // The failure must name interactionRange_m, not just flip IsValid because of some
            // other error.
            Assert.That(validation.Errors.Any(error => error.Contains("interactionRange_m")), Is.True);
        });
    }

    // ---------------- helpers ----------------

    private static SectorConfigData SyntheticSector()
    {
        // Sector 7 with jump points 4 and 8. Object 42 is known from start and keyed "gate:7:4"
        // with range 1375. Object 91 is hidden and keyed "gate:7:8" with range 825. Each key's
        // numbers match the sector id and that object's jump point id.
        return new SectorConfigData
        {
            SectorId = 7,
            JumpPoints =
            [
                new JumpPointData { JumpPointId = 4, Position = new Vector2(120, 800) },
                new JumpPointData { JumpPointId = 8, Position = new Vector2(340, 1600) },
            ],
            RestorationObjects =
            [
                Object(42, "known", "gate:7:4", 4, 1375f, known: true),
                Object(91, "hidden", "gate:7:8", 8, 825f, known: false),
            ],
        };
    }

    /// <summary>
    /// Builds a gate object that varies only in ids, key, jump point, range and start visibility.
    /// The names and the single credits requirement are identical for every object.
    /// </summary>
    private static RestorationObjectData Object(int project, string logical, string key, int gate, float range,
        bool known)
    {
        return new RestorationObjectData
        {
            ProjectId = project,
            LogicalObjectId = logical,
            WorldObjectKey = key,
            ObjectKind = RestorationObjectKind.Gate,
            KnownFromStart = known,
            JumpPointIdOrZero = gate,
            InteractionRange_m = range,
            NameByLocale = new Dictionary<string, string> { ["en"] = "Same name",
                    ["zh"] = "同名" },
            Requirements =
            [
                new ProjectRequirementData { ResourceId = "credits", Required = 230, AvailableInDemo = true },
            ],
        };
    }

    /// <summary>
    /// Serializes the snapshot and parses the bytes back, so assertions see what the wire carries
    /// rather than the in-memory message.
    /// </summary>
    private static PlayerSessionSnapshotProto RoundTrip(GameEntity player)
        => PlayerSessionSnapshotProto.Parser.ParseFrom(PlayerSessionSerializer
            .CreatePlayerSessionSnapshot(player).ToByteArray());

    /// <summary>
    /// Looks up the field by tag number and throws AssertionException when the descriptor lacks it,
    /// which fails the test with a message instead of a null reference.
    /// </summary>
    private static FieldDescriptor BindingField(int number)
    {
        return RestorationProjectProto.Descriptor.FindFieldByNumber(number)
            ?? throw new AssertionException($"wire не содержит физическую связь проекта: отсутствует tag{number}");
    }

    /// <summary>
    /// Reads values through the descriptor accessors for tags 8 and 9, so the check is tied to tag
    /// numbers rather than to generated property names.
    /// </summary>
    private static void AssertBinding(RestorationProjectProto project, string key, float range)
    {
        Assert.That(BindingField(8).Accessor.GetValue(project), Is.EqualTo(key));
        Assert.That(BindingField(9).Accessor.GetValue(project), Is.EqualTo(range));
    }
}
