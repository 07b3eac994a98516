using System.Linq;
using System.Text.RegularExpressions;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using NUnit.Framework;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Proto;

/// <summary>
/// ADR 2026-04-25 (Track 1 foundation-slice / variant-b-north-star): structural contracts
/// для oneof-extension в <c>protocol/messages.proto</c>. Этот файл покрывает:
/// (1) число arm'ов и теги oneof в ServerMessageProto / ClientMessageProto;
/// (2) round-trip новых arm'ов (PlayerSessionSnapshotProto, ClientErrorProto, contract/dock requests);
/// (3) WorldSnapshotProto.SectorConfig optional semantic (не установлен ⇒ null после round-trip);
/// (4) сохранность существующих полей WorldSnapshotProto;
/// (5) все field names в новых message'ах на strict snake_case
/// (^[a-z][a-z0-9_]*$ — defense-in-depth против camelCase regression);
/// (6) уникальность tag-номеров в каждом новом message.
///
/// <para>Не покрывает: разрешение wire dispatch (Track 1 server tests), CBOR payload schema
/// (CBOR_ERROR_CONTRACT.md tests), orchestrator scenario (Track 1 user-smoke).</para>
/// </summary>
[TestFixture]
public class MessageExtensionRoundTripTests
{
    /// <summary>
    /// === Contract A: ServerMessageProto.oneof exposes all 22 canonical arms ===
    ///
    /// <para>
    /// At runtime, ServerMessageProto's <c>message</c> oneof descriptor enumerates exactly 22 arms
    /// with field numbers 1..22; new messages must not change earlier tags.
    /// </para>
    /// <para>
    /// Fixed tags checked explicitly: <c>sky_inputs = 15</c>, <c>context_config = 21</c>,
    /// <c>field_checkpoint = 22</c>.
    /// </para>
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void ServerMessageProto_Oneof_HasAllTwentyTwoArms()
    {
        // Oneofs[0] assumes "message" is the first declared oneof. A new oneof placed before it
        // would make the name check below fail rather than test the wrong group.
        OneofDescriptor oneof = ServerMessageProto.Descriptor.Oneofs[0];
        Assert.That(oneof.Name, Is.EqualTo("message"), "oneof.Name");
        Assert.That(oneof.Fields.Count, Is.EqualTo(22), $"ServerMessageProto.oneof должен иметь ровно 22 arm; найдено {oneof.Fields.Count}.");
        // This compares as a set, so order does not matter. It still fails on a gap (1..21 plus
        // 23), on a duplicate-free renumbering that leaves the range, and on any arm taking tag 0
        // or 23+. Adding a 23rd arm means updating this range, the count above and the method name
        // together.
        Assert.That(
            oneof.Fields.Select(field => field.FieldNumber),
            Is.EquivalentTo(Enumerable.Range(1, 22)),
            "новые сообщения не должны менять прежние теги или занимать тег конверта");
        Assert.That(
            oneof.Fields.Single(field => field.Name == "sky_inputs").FieldNumber,
            Is.EqualTo(15),
            "oneof.Fields.Single(field => field.Name == \"sky_inputs\").FieldNumber");
        Assert.That(
            oneof.Fields.Single(field => field.Name == "context_config").FieldNumber,
            Is.EqualTo(21),
            "oneof.Fields.Single(field => field.Name == \"context_config\").FieldNumber");
        Assert.That(
            oneof.Fields.Single(field => field.Name == "field_checkpoint").FieldNumber,
            Is.EqualTo(22),
            "oneof.Fields.Single(field => field.Name == \"field_checkpoint\").FieldNumber");
    }

    /// <summary>
    /// === Contract B: ServerMessageProto.PlayerSessionSnapshot arm round-trip ===
    ///
    /// <para>
    /// The envelope MUST round-trip через <c>ServerMessageProto.Parser.ParseFrom</c> without
    /// mutating <c>MessageOneofCase</c> или inner <c>PlayerSessionSnapshotProto.Wallet</c> nested
    /// aggregate. Тест exercises primitive C# marshalling; он не запускает server publisher/emit path.
    /// </para>
    ///
    /// <para>
    /// If Track 1 deletes/replaces the
    /// <c>ServerMessageProto.MessageOneofCase.PlayerSessionSnapshot</c> arm without a migration
    /// note, this test breaks; intentional.
    /// </para>
    /// </summary>
    [Test]
    public void ServerMessageProto_RoundTrip_PlayerSessionSnapshotArm()
    {
        var src = new ServerMessageProto
        {
            PlayerSessionSnapshot = new PlayerSessionSnapshotProto
            {
                Wallet = new WalletProto { CreditsBalance = 500L },
                SchemaVersion = 1,
            },
        };

        var bytes = src.ToByteArray();
        var dst = ServerMessageProto.Parser.ParseFrom(bytes);

        // MessageCase is decoded from the wire tag. A tag change on only one side of the wire
        // would parse as another arm or as an unknown field, and land here as a mismatch.
        Assert.That(dst.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.PlayerSessionSnapshot), "dst.MessageCase");
        Assert.That(dst.PlayerSessionSnapshot, Is.Not.Null, "dst.PlayerSessionSnapshot");
        // 500L is assigned to an int64 field and compared with the int literal 500. NUnit compares
        // the values numerically, so the differing literal types do not fail the check.
        Assert.That(dst.PlayerSessionSnapshot.Wallet.CreditsBalance, Is.EqualTo(500), "dst.PlayerSessionSnapshot.Wallet.CreditsBalance");
    }

    /// <summary>
    /// === Contract C: ServerMessageProto.ClientError arm round-trip ===
    ///
    /// <para>
    /// Structured non-fatal rejection contract: the <c>client_error</c> arm and its reason
    /// survive round-trip.
    /// </para>
    /// </summary>
    [Test]
    public void ServerMessageProto_RoundTrip_ClientErrorArm()
    {
        var src = new ServerMessageProto
        {
            ClientError = new ClientErrorProto
            {
                RequestKind = 6, // CloseContractRequest.
                Reason = "no_active_contract",
                Detail = "player has no active contract",
            },
        };

        // Reason is asserted but Detail and RequestKind are not. Only the reason string is pinned
        // as surviving the round-trip.
        var bytes = src.ToByteArray();
        var dst = ServerMessageProto.Parser.ParseFrom(bytes);

        Assert.That(dst.MessageCase, Is.EqualTo(ServerMessageProto.MessageOneofCase.ClientError), "dst.MessageCase");
        Assert.That(dst.ClientError, Is.Not.Null, "dst.ClientError");
        Assert.That(dst.ClientError.Reason, Is.EqualTo("no_active_contract"), "dst.ClientError.Reason");
    }

    /// <summary>
    /// === Contract D: ClientMessageProto.oneof exposes all twenty-one canonical arms ===
    ///
    /// <para>
    /// Inverse contract к Contract A: ClientMessageProto <c>message</c> oneof имеет ровно 21 arm.
    /// </para>
    /// </summary>
    [Category("LeftOut")]
    [Test]
    public void ClientMessageProto_Oneof_HasAllTwentyOneArms()
    {
        // This has the same index-0 assumption as the server descriptor. Only the count is pinned
        // here, not the tag range, so renumbering client arms is caught only for the tags checked
        // in Contract E.
        OneofDescriptor oneof = ClientMessageProto.Descriptor.Oneofs[0];
        Assert.That(oneof.Name, Is.EqualTo("message"), "oneof.Name");
        // The client envelope has one arm fewer than the server's 22. Each side is counted on its
        // own, and the two counts do not have to match.
        Assert.That(oneof.Fields.Count, Is.EqualTo(21), $"ClientMessageProto.oneof должен иметь ровно 21 arm'ов; найдено {oneof.Fields.Count}.");
    }

    /// <summary>
    /// === Contract E: ClientMessageProto.CloseContract round-trip retains identity+tag ===
    ///
    /// <para>
    /// foundation-slice (v0.0.28, ADR 2026-04-25 Path A) renamed the proto wire identity from
    /// TransferCustody → CloseContract. The wire-stable surface checked here:
    /// </para>
    /// <list type="bullet">
    ///   <item><c>close_contract = 16</c></item>
    ///   <item><c>deliver_contract = 7</c></item>
    /// </list>
    /// </summary>
    [Test]
    public void ClientMessageProto_RoundTrip_CloseContractArmRetainsIdentityAndTag()
    {
        var src = new ClientMessageProto
        {
            CloseContract = new CloseContractRequestProto
            {
                ContractId = 73,
            },
        };

        var bytes = src.ToByteArray();
        var dst = ClientMessageProto.Parser.ParseFrom(bytes);

        Assert.That(dst.MessageCase, Is.EqualTo(ClientMessageProto.MessageOneofCase.CloseContract), "dst.MessageCase");
        // ContractId 73 is nonzero on purpose. A proto3 default of 0 is not written to the wire,
        // so a zero value would pass even if the field were lost.
        Assert.That(dst.CloseContract.ContractId, Is.EqualTo(73), "dst.CloseContract.ContractId");

        // Wire-stable parallel-client surface assertions (foundation_slice §5):
        // the rename Phase A touches never reassigns wire numbers.
        Assert.That(
            ClientMessageProto.Descriptor.FindFieldByName("close_contract").FieldNumber,
            Is.EqualTo(16),
            "ClientMessageProto.Descriptor.FindFieldByName(\"close_contract\").FieldNumber");

        // Wire-stable delivery arm: request tag 7 stays unchanged.
        Assert.That(
            ClientMessageProto.Descriptor.FindFieldByName("deliver_contract").FieldNumber,
            Is.EqualTo(7),
            "ClientMessageProto.Descriptor.FindFieldByName(\"deliver_contract\").FieldNumber");
    }

    /// <summary>
    /// === Contract F: ClientMessageProto.DockRequest round-trip ===
    /// </summary>
    [Test]
    public void ClientMessageProto_RoundTrip_DockRequestArm()
    {
        var src = new ClientMessageProto
        {
            DockRequest = new DockRequestProto
            {
                StationId = 3,
            },
        };

        var bytes = src.ToByteArray();
        var dst = ClientMessageProto.Parser.ParseFrom(bytes);

        Assert.That(dst.MessageCase, Is.EqualTo(ClientMessageProto.MessageOneofCase.DockRequest), "dst.MessageCase");
        Assert.That(dst.DockRequest.StationId, Is.EqualTo(3), "dst.DockRequest.StationId");
    }

    /// <summary>
    /// === Contract G: ClientMessageProto.UndockRequest round-trip ===
    /// </summary>
    [Test]
    public void ClientMessageProto_RoundTrip_UndockRequestArm()
    {
        // An empty request still has to select the arm. Proto3 writes a set sub-message with zero
        // length, so the case survives even with no payload fields.
        var src = new ClientMessageProto
        {
            UndockRequest = new UndockRequestProto(),
        };

        var bytes = src.ToByteArray();
        var dst = ClientMessageProto.Parser.ParseFrom(bytes);

        Assert.That(dst.MessageCase, Is.EqualTo(ClientMessageProto.MessageOneofCase.UndockRequest), "dst.MessageCase");
        Assert.That(dst.UndockRequest, Is.Not.Null, "dst.UndockRequest");
    }

    /// <summary>
    /// === Contract H: ClientMessageProto.AcceptContract round-trip ===
    /// </summary>
    [Test]
    public void ClientMessageProto_RoundTrip_AcceptContractArm()
    {
        // Both ids are 1, so a swap of the ContractId and StationId tags would go unnoticed here.
        // Only the loss of a field to its zero default would be caught.
        var src = new ClientMessageProto
        {
            AcceptContract = new AcceptContractRequestProto
            {
                ContractId = 1,
                StationId = 1,
            },
        };

        var bytes = src.ToByteArray();
        var dst = ClientMessageProto.Parser.ParseFrom(bytes);

        Assert.That(dst.MessageCase, Is.EqualTo(ClientMessageProto.MessageOneofCase.AcceptContract), "dst.MessageCase");
        Assert.That(dst.AcceptContract.ContractId, Is.EqualTo(1), "dst.AcceptContract.ContractId");
        Assert.That(dst.AcceptContract.StationId, Is.EqualTo(1), "dst.AcceptContract.StationId");
    }

    /// <summary>
    /// === Contract I: ClientMessageProto.AbandonContract round-trip ===
    /// </summary>
    [Test]
    public void ClientMessageProto_RoundTrip_AbandonContractArm()
    {
        var src = new ClientMessageProto
        {
            AbandonContract = new AbandonContractRequestProto
            {
                ContractId = 42,
            },
        };

        var bytes = src.ToByteArray();
        var dst = ClientMessageProto.Parser.ParseFrom(bytes);

        Assert.That(dst.MessageCase, Is.EqualTo(ClientMessageProto.MessageOneofCase.AbandonContract), "dst.MessageCase");
        Assert.That(dst.AbandonContract.ContractId, Is.EqualTo(42), "dst.AbandonContract.ContractId");
    }

    /// <summary>
    /// === Contract J: ClientMessageProto.DeliverContract round-trip ===
    /// </summary>
    [Test]
    public void ClientMessageProto_RoundTrip_DeliverContractArm()
    {
        var src = new ClientMessageProto
        {
            DeliverContract = new DeliverContractRequestProto
            {
                ContractId = 99,
            },
        };

        var bytes = src.ToByteArray();
        var dst = ClientMessageProto.Parser.ParseFrom(bytes);

        Assert.That(dst.MessageCase, Is.EqualTo(ClientMessageProto.MessageOneofCase.DeliverContract), "dst.MessageCase");
        Assert.That(dst.DeliverContract.ContractId, Is.EqualTo(99), "dst.DeliverContract.ContractId");
    }

    /// <summary>
    /// === Contract K: WorldSnapshotProto.SectorConfig round-trip ===
    ///
    /// <para>
    /// Initial sync semantics для <c>SectorConfigProto</c>: когда SectorConfig установлен, он
    /// сохраняется после round-trip через WorldSnapshotProto.Parser.ParseFrom.
    /// </para>
    /// </summary>
    [Test]
    public void WorldSnapshotProto_RoundTrip_WithSectorConfig()
    {
        // Tick is set beside SectorConfig so the snapshot carries a regular field as well as the
        // nested message. The Cyrillic name is written, but only the id and the schema version are
        // read back.
        var src = new WorldSnapshotProto
        {
            Tick = 42,
            SectorConfig = new SectorConfigProto
            {
                SectorId = 1,
                Name = "Перекрёсток",
                SchemaVersion = 1,
            },
        };

        var bytes = src.ToByteArray();
        var dst = WorldSnapshotProto.Parser.ParseFrom(bytes);

        Assert.That(
            dst.SectorConfig,
            Is.Not.Null,
            "SectorConfig set ⇒ после round-trip остаётся non-null (initial sync semantics).");
        Assert.That(dst.SectorConfig.SectorId, Is.EqualTo(1), "dst.SectorConfig.SectorId");
        Assert.That(dst.SectorConfig.SchemaVersion, Is.EqualTo(1), "dst.SectorConfig.SchemaVersion");
    }

    /// <summary>
    /// === Contract L: WorldSnapshotProto.SectorConfig optional default ===
    ///
    /// <para>
    /// Cadence semantics: когда SectorConfig не устанавливали, после round-trip property
    /// остаётся null, signaling client использовать cached config. Это refutes accidental
    /// "default-constructor instantiates nested message" regression.
    /// </para>
    /// </summary>
    [Test]
    public void WorldSnapshotProto_RoundTrip_WithoutSectorConfig()
    {
        // Leaving SectorConfig unassigned means no bytes are written for it. The generated getter
        // then returns null after parsing. Assigning even an empty SectorConfigProto would make it
        // non-null.
        var src = new WorldSnapshotProto
        {
            Tick = 100,
            // SectorConfig not set — stays null after round-trip.
        };

        var bytes = src.ToByteArray();
        var dst = WorldSnapshotProto.Parser.ParseFrom(bytes);

        Assert.That(
            dst.SectorConfig,
            Is.Null,
            "SectorConfig не set ⇒ после round-trip остаётся null (cadence semantics: используй cached).");
        // Tick 100 shows the rest of the message still decoded. The null above therefore comes
        // from the field being absent, not from a failed parse.
        Assert.That(dst.Tick, Is.EqualTo(100), "dst.Tick");
    }

    /// <summary>
    /// === Contract M: WorldSnapshotProto existing fields preserved by foundation slice ===
    ///
    /// <para>
    /// Defense-in-depth: existing scalars, nested config and list collections survive round-trip
    /// on a populated message.
    /// </para>
    /// </summary>
    [Test]
    public void WorldSnapshotProto_ExistingFields_UnchangedByExtension()
    {
        var src = new WorldSnapshotProto
        {
            Tick = 42,
            TimestampMs = 123_456_789UL,
            SpeedOfLightMps = 5000f,
            LocationConfig = new LocationConfigProto
            {
                WorldWidthM = 100_000f,
                WorldHeightM = 100_000f,
                IsToroidal = true,
                CPrimeMps = 5000f,
            },
        };
        // Entities and Asteroids are repeated fields. They are filled with Add because a
        // collection initializer on a read-only RepeatedField property takes this path too, and
        // each gets one item so the count checks can tell empty from present.
        src.Entities.Add(new EntitySnapshotProto { EntityId = 7 });
        src.Asteroids.Add(new AsteroidProto { EntityId = 8, RadiusM = 5.5f });

        var bytes = src.ToByteArray();
        var dst = WorldSnapshotProto.Parser.ParseFrom(bytes);

        Assert.That(dst.Tick, Is.EqualTo(42), "dst.Tick");
        // 123_456_789 fits in 27 bits. It exercises a multi-byte varint for the uint64 but not the
        // high bits.
        Assert.That(dst.TimestampMs, Is.EqualTo(123_456_789UL), "dst.TimestampMs");
        // The 1e-3 tolerance is loose for a float round-trip. Protobuf stores a float as 4 raw
        // bytes, so 5000f comes back exact.
        Assert.That(dst.SpeedOfLightMps, Is.EqualTo(5000f).Within(1e-3f), "dst.SpeedOfLightMps");
        Assert.That(dst.Entities.Count, Is.EqualTo(1), "dst.Entities.Count");
        Assert.That(dst.Entities[0].EntityId, Is.EqualTo(7), "dst.Entities[0].EntityId");
        Assert.That(dst.Asteroids.Count, Is.EqualTo(1), "dst.Asteroids.Count");
        Assert.That(dst.LocationConfig, Is.Not.Null, "dst.LocationConfig");
        Assert.That(dst.LocationConfig.WorldWidthM, Is.EqualTo(100_000f).Within(1e-3f), "dst.LocationConfig.WorldWidthM");
        // Populating every other field must not cause SectorConfig to appear. This repeats
        // Contract L's rule on a fully loaded snapshot.
        Assert.That(dst.SectorConfig, Is.Null, "dst.SectorConfig");
    }

    /// <summary>
    /// === Contract N: Proto field naming — strict snake_case across new messages ===
    ///
    /// <para>
    /// Defense-in-depth против <c>CamelCase</c> regression: defined sets of new messages
    /// (WalletProto, CargoBayProto, CargoHoldProto, ActiveContractProto, ContractCardProto,
    /// LocationContextProto, ClientErrorProto, PlayerSessionSnapshotProto, AcceptContractRequestProto,
    /// AbandonContractRequestProto, DeliverContractRequestProto, SectorConfigProto,
    /// StationConfigProto, NaturalZoneProto, AbandonedPlatformProto, JumpPointProto,
    /// RadialBoundaryConfigProto) должны иметь строго snake_case field names: только lowercase
    /// letters / digits / underscores (strict regex ^[a-z][a-z0-9_]*$).
    /// </para>
    /// </summary>
    [Test]
    public void ProtoFieldNaming_StrictSnakeCase_NoCamelCase()
    {
        // All foundation-slice-new message descriptors; fields are visited in field number order.
        Google.Protobuf.Reflection.MessageDescriptor[] newMessages = new[]
        {
            WalletProto.Descriptor,
            CargoBayProto.Descriptor,
            CargoHoldProto.Descriptor,
            ActiveContractProto.Descriptor,
            ContractCardProto.Descriptor,
            LocationContextProto.Descriptor,
            ClientErrorProto.Descriptor,
            PlayerSessionSnapshotProto.Descriptor,
            AcceptContractRequestProto.Descriptor,
            AbandonContractRequestProto.Descriptor,
            DeliverContractRequestProto.Descriptor,
            SectorConfigProto.Descriptor,
            StationConfigProto.Descriptor,
            NaturalZoneProto.Descriptor,
            AbandonedPlatformProto.Descriptor,
            JumpPointProto.Descriptor,
            RadialBoundaryConfigProto.Descriptor,
        };

        // This guards the array against a silent shrink. Dropping a descriptor from the list would
        // skip its naming check without any other failure. The count must move together with the
        // list and with the same set in the tag-uniqueness test below.
        Assert.That(
            newMessages.Length,
            Is.EqualTo(17),
            "Все 17 новых messages должны быть включены в naming-hygiene check.");

        // Stake: strict snake_case regex. Match genuine identifier (lowercase + optional underscores).
        var snakeCaseRegex = new System.Text.RegularExpressions.Regex(@"^[a-z][a-z0-9_]*$");

        foreach (var message in newMessages)
        {
            // Visiting by field number makes the failure message point at the lowest offending tag
            // first. Oneof members and nested-type fields declared on this message are included;
            // fields of nested messages are not, unless that message is listed itself.
            foreach (var field in message.Fields.InFieldNumberOrder())
            {
                // The pattern rejects a leading digit or underscore and any uppercase letter. For
                // example, "credits_balance" passes, while "creditsBalance" and "_id" fail.
                Assert.That(
                    snakeCaseRegex.IsMatch(field.Name),
                    Is.True,
                    $"Field {message.Name}.{field.Name} (tag {field.FieldNumber}) " +
                        "должен быть в strict snake_case (^[a-z][a-z0-9_]*$).");
            }
        }
    }

    /// <summary>
    /// === Contract O: Proto field tags unique per message — no tag collisions ===
    ///
    /// <para>
    /// Assert что каждое new message не имеет duplicate tag numbers — defense против
    /// copy-paste regression.
    /// </para>
    /// </summary>
    [Test]
    public void ProtoFieldTags_UniquePerMessage_NoCollisions()
    {
        // This list must stay identical to the one in the naming test. A message added there but
        // not here gets no tag-collision check.
        var newMessages = new[]
        {
            WalletProto.Descriptor,
            CargoBayProto.Descriptor,
            CargoHoldProto.Descriptor,
            ActiveContractProto.Descriptor,
            ContractCardProto.Descriptor,
            LocationContextProto.Descriptor,
            ClientErrorProto.Descriptor,
            PlayerSessionSnapshotProto.Descriptor,
            AcceptContractRequestProto.Descriptor,
            AbandonContractRequestProto.Descriptor,
            DeliverContractRequestProto.Descriptor,
            SectorConfigProto.Descriptor,
            StationConfigProto.Descriptor,
            NaturalZoneProto.Descriptor,
            AbandonedPlatformProto.Descriptor,
            JumpPointProto.Descriptor,
            RadialBoundaryConfigProto.Descriptor,
        };

        foreach (var message in newMessages)
        {
            // The descriptor API groups fields by number, so any duplicate tags still reach this
            // list. An empty message yields an empty list, and 0 == 0 passes.
            var tags = message.Fields.InFieldNumberOrder()
                .Select(f => f.FieldNumber)
                .ToList();
            // Distinct count equals the list count only when no tag repeats. For example, tags [1,
            // 2, 2] give 2 distinct of 3 and fail. The message names the first message that
            // collides and stops the loop there.
            var unique = tags.Distinct().Count();
            Assert.That(
                unique,
                Is.EqualTo(tags.Count),
                $"{message.Name}: tag-номера должны быть уникальны.");
        }
    }
}
