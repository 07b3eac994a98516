/*
 * Checks that the restoration-protocol messages survive a protobuf binary round trip and keep
 * their wire identity. Most tests build a message, serialize it with ToByteArray, parse it back
 * through the generated Parser and compare fields, often ending with whole-message equality.
 * Encoding and decoding share the same generated code, so a renumbering would still round-trip.
 * Separate tests therefore pin enum numbers by casting to int, pin field tags through descriptors,
 * and decode hand-written bytes. Others cover absent fields (null sub-messages, empty maps and
 * lists, zero scalars), an unknown enum value and snake_case field names; each test builds its own
 * messages, so no state is shared and order does not matter.
 */
using NUnit.Framework;
using System.Text.RegularExpressions;
using Google.Protobuf;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Proto;

/// <summary>
/// Round-trip контракт расширения протокола восстановления (спринт 6):
/// <c>proto/ecs/restoration.proto</c>, <c>ecs_messages.proto</c>,
/// <c>ecs_session.proto</c> и карты имён сектора.
/// <list type="bullet">
/// <item><description>каждая новая сущность проходит round-trip через C#-проекцию;</description></item>
/// <item><description>номера энумов и тегов прибиты явно: бинарный round-trip НЕ видит
/// сдвиг, потому что кодирует и декодирует один и тот же неверный сдвиг;</description></item>
/// <item><description>имена полей новых сообщений проверяются на строгий snake_case.</description></item>
/// </list>
/// </summary>
[TestFixture]
public class Sprint6ProtocolRoundTripTests
{
    // ===================================================== restoration.proto

    /// <summary>
    /// Все поля требования проекта едут round-trip'ом.
    /// </summary>
    [Test]
    public void ProjectRequirementProto_RoundTrip_CarriesAllFields()
    {
        // Every field gets a distinct value so the asserts below show each one came back. The flag
        // is false, which is also the scalar default, so this case alone would still pass if the
        // flag were dropped; the next test covers true.
        ProjectRequirementProto source = new ProjectRequirementProto
        {
            ResourceId = "structural_alloy",
            Required = 250,
            Contributed = 40,
            AvailableInDemo = false,
        };

        // ToByteArray followed by Parser.ParseFrom is the round trip used throughout: the same
        // generated classes produce and read the bytes.
        ProjectRequirementProto destination =
            ProjectRequirementProto.Parser.ParseFrom(source.ToByteArray());

        Assert.That(destination.ResourceId, Is.EqualTo("structural_alloy"));
        Assert.That(destination.Required, Is.EqualTo(250L));
        Assert.That(destination.Contributed, Is.EqualTo(40L));
        Assert.That(destination.AvailableInDemo, Is.False);
        // Generated protobuf messages compare by value over all fields, so this also catches any
        // field the individual asserts above do not name.
        Assert.That(destination, Is.EqualTo(source));
    }

    /// <summary>Флаг демо-доступности едет и в истинном значении.</summary>
    [Test]
    public void ProjectRequirementProto_RoundTrip_AvailableInDemoTrue()
    {
        // Only two fields are set; the rest stay at defaults. True is the flag value that must
        // actually be carried, which the previous test with false could not show.
        ProjectRequirementProto source = new ProjectRequirementProto
        {
            ResourceId = "credits",
            AvailableInDemo = true,
        };

        Assert.That(
            ProjectRequirementProto.Parser.ParseFrom(source.ToByteArray()).AvailableInDemo,
            Is.True);
    }

    /// <summary>
    /// Проект со всеми полями, картой имён <c>name_by_locale</c> и репитед
    /// требований — один round-trip прибивает и карту, и список.
    /// </summary>
    [Test]
    public void RestorationProjectProto_RoundTrip_CarriesAllFields()
    {
        // Values are chosen off their defaults (id 7, sector 2, Gate, Ready), so a dropped field
        // would show up as 0 or Unspecified in the asserts.
        RestorationProjectProto source = new RestorationProjectProto
        {
            ProjectId = 7,
            LogicalObjectId = "gate_severny_north",
            ObjectKind = RestorationObjectKindProto.RestorationObjectKindGate,
            State = RestorationProjectStateProto.RestorationProjectStateReady,
            SectorId = 2,
        };
        // Three locales with Cyrillic and CJK text check that map values keep non-ASCII strings
        // intact, not just ASCII.
        source.NameByLocale["ru"] = "Ворота Северного";
        source.NameByLocale["zh"] = "北域之门";
        source.NameByLocale["en"] = "Severny Gate";
        // Two requirements with different ids let the index check below confirm that list order is
        // kept, not only the count.
        source.Requirements.Add(new ProjectRequirementProto
        {
            ResourceId = "credits",
            Required = 10_000,
            Contributed = 2_500,
            AvailableInDemo = true,
        });
        source.Requirements.Add(new ProjectRequirementProto
        {
            ResourceId = "structural_alloy",
            Required = 80,
            Contributed = 0,
            AvailableInDemo = false,
        });

        RestorationProjectProto destination =
            RestorationProjectProto.Parser.ParseFrom(source.ToByteArray());

        Assert.That(destination.ProjectId, Is.EqualTo(7));
        Assert.That(destination.LogicalObjectId, Is.EqualTo("gate_severny_north"));
        Assert.That(destination.ObjectKind, Is.EqualTo(RestorationObjectKindProto.RestorationObjectKindGate));
        Assert.That(destination.State, Is.EqualTo(RestorationProjectStateProto.RestorationProjectStateReady));
        Assert.That(destination.SectorId, Is.EqualTo(2));
        // Map entries are keyed, so the count together with the per-key lookups shows no entry was
        // lost or added.
        Assert.That(destination.NameByLocale.Count, Is.EqualTo(3),
            "все локали манифеста едут в карте имён");
        Assert.That(destination.NameByLocale["ru"], Is.EqualTo("Ворота Северного"));
        Assert.That(destination.NameByLocale["zh"], Is.EqualTo("北域之门"));
        Assert.That(destination.NameByLocale["en"], Is.EqualTo("Severny Gate"));
        Assert.That(destination.Requirements.Count, Is.EqualTo(2));
        // Index 1 is the second Add above; if order were not kept, this would read "credits"
        // instead.
        Assert.That(destination.Requirements[1].ResourceId, Is.EqualTo("structural_alloy"));
        Assert.That(destination.Requirements[1].AvailableInDemo, Is.False);
        Assert.That(destination, Is.EqualTo(source));
    }

    /// <summary>
    /// Точечный пин номеров видов объекта: рассинхрон числа ловится падением
    /// конкретного случая.
    /// </summary>
    [TestCase(RestorationObjectKindProto.RestorationObjectKindUnspecified, 0)]
    [TestCase(RestorationObjectKindProto.RestorationObjectKindGate, 1)]
    [TestCase(RestorationObjectKindProto.RestorationObjectKindStation, 2)]
    [TestCase(RestorationObjectKindProto.RestorationObjectKindPlatform, 3)]
    [TestCase(RestorationObjectKindProto.RestorationObjectKindOther, 4)]
    public void RestorationObjectKind_HasStableWireNumbers(RestorationObjectKindProto kind, int expectedNumber)
    {
        // Casting the generated enum to int yields the number assigned in the schema. One TestCase
        // per value means a shift fails only the affected case.
        Assert.That((int)kind, Is.EqualTo(expectedNumber),
            "номера видов объекта — wire-контракт: менять их нельзя без бампа и правки клиента");
    }

    /// <summary>Точечный пин номеров состояния проекта.</summary>
    [TestCase(RestorationProjectStateProto.RestorationProjectStateUnspecified, 0)]
    [TestCase(RestorationProjectStateProto.RestorationProjectStateAvailable, 1)]
    [TestCase(RestorationProjectStateProto.RestorationProjectStateBlocked, 2)]
    [TestCase(RestorationProjectStateProto.RestorationProjectStateReady, 3)]
    [TestCase(RestorationProjectStateProto.RestorationProjectStateCompleted, 4)]
    public void RestorationProjectState_HasStableWireNumbers(RestorationProjectStateProto state, int expectedNumber)
    {
        // Same pin as for object kinds; Unspecified at 0 is the value an unset state field parses
        // to.
        Assert.That((int)state, Is.EqualTo(expectedNumber));
    }

    /// <summary>
    /// Вручную закодированные байты обязаны декодироваться в ТЕ ЖЕ значения.
    /// Бинарный round-trip НЕ ловит сдвиг, когда и кодер, и декодер используют
    /// одинаково неверный порядок; пин сериализованных БАЙТОВ ловит его, потому что
    /// закодированный вид зависит только от номеров тегов и значений, а не от имён.
    /// </summary>
    [Test]
    public void RestorationProjectProto_ReadsRawVarintKindAndState_WireCompatible()
    {
        // Вручную закодированный RestorationProjectProto: тег 4 (object_kind) =
        // RestorationObjectKindStation (2), тег 5 (state) =
        // RestorationProjectStateCompleted (4).
        byte[] source = { 0x20, 0x02, 0x28, 0x04 };

        // Each key byte is (tag << 3) | wire type 0 for varint: 4 << 3 = 0x20 and 5 << 3 = 0x28,
        // each followed by a one-byte value. The parse therefore depends only on tag and enum
        // numbers in the generated code.
        RestorationProjectProto destination = RestorationProjectProto.Parser.ParseFrom(source);

        // If the schema's field numbers or enum numbering drift, these bytes land in other fields
        // or decode to other values, and these asserts fail.
        Assert.That(destination.ObjectKind, Is.EqualTo(RestorationObjectKindProto.RestorationObjectKindStation));
        Assert.That(destination.State, Is.EqualTo(RestorationProjectStateProto.RestorationProjectStateCompleted));
    }

    /// <summary>
    /// Неизвестное ЗНАЧЕНИЕ (схему выпустили раньше клиента) обязано ДЕКОДИРОВАТЬСЯ
    /// и УЕХАТЬ ОБРАТНО, а не схлопнуться в <c>0 = Unspecified</c>.
    /// </summary>
    [Test]
    public void RestorationObjectKind_UnknownValue_SurvivesRoundTrip()
    {
        // 99 has no named member in the enum, so the message carries a value the generated code
        // does not know.
        RestorationProjectProto source = new RestorationProjectProto
        {
            ObjectKind = (RestorationObjectKindProto)99,
        };

        RestorationProjectProto destination =
            RestorationProjectProto.Parser.ParseFrom(source.ToByteArray());

        // The C# enum holds the raw integer, so the parsed value compares equal to 99 rather than
        // being reset to 0.
        Assert.That((int)destination.ObjectKind, Is.EqualTo(99));
        Assert.That(destination.ObjectKind, Is.Not.EqualTo(
            RestorationObjectKindProto.RestorationObjectKindUnspecified),
            "неизвестное значение НЕ схлопывается в «не задан»");
    }

    // ====================================================== ecs_messages.proto

    /// <summary>
    /// Каждый вид цели едет в запросе выбора round-trip'ом.
    /// </summary>
    [TestCase(TargetKindProto.TargetKindUnspecified)]
    [TestCase(TargetKindProto.TargetKindNone)]
    [TestCase(TargetKindProto.TargetKindProject)]
    [TestCase(TargetKindProto.TargetKindContract)]
    public void SelectTargetRequestProto_RoundTrip_CarriesEveryKind(TargetKindProto kind)
    {
        // Both ids are set for every kind, and the asserts show both come back whatever Kind is.
        // The round trip does not clear one id based on the other.
        SelectTargetRequestProto source = new SelectTargetRequestProto
        {
            Kind = kind,
            ProjectId = 11,
            ContractId = 42,
        };

        SelectTargetRequestProto destination =
            SelectTargetRequestProto.Parser.ParseFrom(source.ToByteArray());

        // For TargetKindUnspecified the value is 0, the default, so that case passes whether or
        // not the field was carried; the other cases need it on the wire.
        Assert.That(destination.Kind, Is.EqualTo(kind));
        Assert.That(destination.ProjectId, Is.EqualTo(11));
        Assert.That(destination.ContractId, Is.EqualTo(42u));
    }

    /// <summary>
    /// Пин канона перечня видов цели: номера значений и их количество в схеме.
    /// </summary>
    [Test]
    public void TargetKindProto_HasExactlyFourValuesWithCanonicalNumbers()
    {
        // These number pins and the descriptor count below together fix the whole set: a new value
        // fails the count even if existing numbers are unchanged.
        Assert.That((int)TargetKindProto.TargetKindUnspecified, Is.EqualTo(0));
        Assert.That((int)TargetKindProto.TargetKindNone, Is.EqualTo(1));
        Assert.That((int)TargetKindProto.TargetKindProject, Is.EqualTo(2));
        Assert.That((int)TargetKindProto.TargetKindContract, Is.EqualTo(3));

        // FindTypeByName looks the enum up by name in the file descriptor exposed by
        // EcsReflection. It returns null when the name is not declared there, hence the nullable
        // type and the null check.
        Google.Protobuf.Reflection.EnumDescriptor? kindEnum =
            EcsReflection.Descriptor.FindTypeByName<Google.Protobuf.Reflection.EnumDescriptor>("TargetKindProto");

        Assert.That(kindEnum, Is.Not.Null, "перечень видов цели обязан быть объявлен в схеме");
        // Values.Count includes Unspecified, so 4 means exactly the numbers 0 through 3 pinned
        // above.
        Assert.That(kindEnum!.Values.Count, Is.EqualTo(4),
            "новое значение вида цели обязано быть согласовано с клиентом (.18) — молча расширять перечень нельзя");
    }

    /// <summary>
    /// Round trip of a contribution request: the project id, resource id and amount all come back
    /// unchanged.
    /// </summary>
    [Test]
    public void ContributeToProjectRequestProto_RoundTrip()
    {
        ContributeToProjectRequestProto source = new ContributeToProjectRequestProto
        {
            ProjectId = 5,
            ResourceId = "credits",
            Amount = 1500,
        };

        ContributeToProjectRequestProto destination =
            ContributeToProjectRequestProto.Parser.ParseFrom(source.ToByteArray());

        Assert.That(destination.ProjectId, Is.EqualTo(5));
        Assert.That(destination.ResourceId, Is.EqualTo("credits"));
        Assert.That(destination.Amount, Is.EqualTo(1_500L));
    }

    [Test]
    public void CurrentTargetProto_RoundTrip_CarriesAllFields()
    {
        // ProjectId is left at 0 while ContractId is set, the shape of a contract target.
        // Whole-message equality below also covers the zero field.
        CurrentTargetProto source = new CurrentTargetProto
        {
            Kind = TargetKindProto.TargetKindContract,
            ProjectId = 0,
            ContractId = 77,
        };

        CurrentTargetProto destination =
            CurrentTargetProto.Parser.ParseFrom(source.ToByteArray());

        Assert.That(destination.Kind, Is.EqualTo(TargetKindProto.TargetKindContract));
        Assert.That(destination.ContractId, Is.EqualTo(77u));
        Assert.That(destination, Is.EqualTo(source));
    }

    /// <summary>
    /// Minimal single-field round trip; the non-zero id 5 shows the value was carried rather than
    /// defaulted.
    /// </summary>
    [Test]
    public void SetCurrentProjectRequestProto_RoundTrip()
    {
        SetCurrentProjectRequestProto destination =
            SetCurrentProjectRequestProto.Parser.ParseFrom(
                new SetCurrentProjectRequestProto { ProjectId = 5 }.ToByteArray());

        Assert.That(destination.ProjectId, Is.EqualTo(5));
    }

    /// <summary>
    /// Same single-field check for launch requests, using id 9.
    /// </summary>
    [Test]
    public void LaunchProjectRequestProto_RoundTrip()
    {
        LaunchProjectRequestProto destination =
            LaunchProjectRequestProto.Parser.ParseFrom(
                new LaunchProjectRequestProto { ProjectId = 9 }.ToByteArray());

        Assert.That(destination.ProjectId, Is.EqualTo(9));
    }

    [Test]
    public void GatePreviewAcknowledgeProto_RoundTrip_CarriesEchoOfDestination()
    {
        // Both fields are non-zero and distinct (3 and 2), so a swap between them would fail the
        // asserts.
        GatePreviewAcknowledgeProto source = new GatePreviewAcknowledgeProto
        {
            JumpPointId = 3,
            DestinationSectorId = 2,
        };

        GatePreviewAcknowledgeProto destination =
            GatePreviewAcknowledgeProto.Parser.ParseFrom(source.ToByteArray());

        Assert.That(destination.JumpPointId, Is.EqualTo(3));
        Assert.That(destination.DestinationSectorId, Is.EqualTo(2),
            "анти-чит-эхо принятого превью едет отдельным полем");
    }

    /// <summary>
    /// String round trip for the logical object id, the only field set here.
    /// </summary>
    [Test]
    public void InspectObjectRequestProto_RoundTrip()
    {
        InspectObjectRequestProto destination =
            InspectObjectRequestProto.Parser.ParseFrom(
                new InspectObjectRequestProto { LogicalObjectId = "platform_abandoned_01" }
                    .ToByteArray());

        Assert.That(destination.LogicalObjectId, Is.EqualTo("platform_abandoned_01"));
    }

    /// <summary>
    /// Успех обязан нести И id обнаруженного проекта, И карту имён объекта.
    /// </summary>
    [Test]
    public void InspectObjectResultProto_RoundTrip_SuccessCarriesNamesAndProject()
    {
        // Success case: Kind is Platform and a discovered project id is set, alongside the names
        // added below.
        InspectObjectResultProto source = new InspectObjectResultProto
        {
            Success = true,
            LogicalObjectId = "platform_abandoned_01",
            RejectReason = string.Empty,
            ObjectKind = RestorationObjectKindProto.RestorationObjectKindPlatform,
            DiscoveredProjectId = 12,
        };
        // Only two locales are added. The asserts look up ru by key, and the final equality covers
        // the en entry.
        source.NameByLocale["ru"] = "Заброшенная платформа";
        source.NameByLocale["en"] = "Abandoned Platform";

        InspectObjectResultProto destination =
            InspectObjectResultProto.Parser.ParseFrom(source.ToByteArray());

        Assert.That(destination.Success, Is.True);
        Assert.That(destination.LogicalObjectId, Is.EqualTo("platform_abandoned_01"));
        // After parsing, an unset string field reads as an empty string, not null, so Is.Empty
        // holds here.
        Assert.That(destination.RejectReason, Is.Empty, "при success причина отказа пуста");
        Assert.That(destination.ObjectKind,
            Is.EqualTo(RestorationObjectKindProto.RestorationObjectKindPlatform));
        Assert.That(destination.DiscoveredProjectId, Is.EqualTo(12));
        Assert.That(destination.NameByLocale["ru"], Is.EqualTo("Заброшенная платформа"));
        // Whole-message equality also covers the en map entry, which is not asserted by key.
        Assert.That(destination, Is.EqualTo(source));
    }

    /// <summary>Отказ несёт причину и НЕ знает проекта.</summary>
    [Test]
    public void InspectObjectResultProto_RoundTrip_RejectCarriesReasonAndNoProject()
    {
        // Reject case: a reason is set, no names are added, and DiscoveredProjectId is explicitly
        // 0.
        InspectObjectResultProto source = new InspectObjectResultProto
        {
            Success = false,
            LogicalObjectId = "gate_unknown",
            RejectReason = "too_far",
            DiscoveredProjectId = 0,
        };

        InspectObjectResultProto destination =
            InspectObjectResultProto.Parser.ParseFrom(source.ToByteArray());

        // A reject parses back with its reason, a zero project id and an empty name map.
        Assert.That(destination.Success, Is.False);
        Assert.That(destination.RejectReason, Is.EqualTo("too_far"));
        Assert.That(destination.DiscoveredProjectId, Is.EqualTo(0));
        Assert.That(destination.NameByLocale.Count, Is.EqualTo(0));
    }

    [Test]
    public void ClientMessageProto_RoundTrip_SetCurrentProjectArm()
    {
        // Setting one property of the oneof selects that arm. After parsing, MessageCase reports
        // which arm arrived, so the check fails if the bytes decode into another arm.
        ClientMessageProto destination = ClientMessageProto.Parser.ParseFrom(
            new ClientMessageProto
            {
                SetCurrentProject = new SetCurrentProjectRequestProto { ProjectId = 4 },
            }.ToByteArray());

        Assert.That(destination.MessageCase,
            Is.EqualTo(ClientMessageProto.MessageOneofCase.SetCurrentProject));
        Assert.That(destination.SetCurrentProject.ProjectId, Is.EqualTo(4));
    }

    [Test]
    public void ClientMessageProto_RoundTrip_ContributeToProjectArm()
    {
        // Amount 900 is read from the parsed arm to show the nested message's fields came through,
        // not just the case marker.
        ClientMessageProto destination = ClientMessageProto.Parser.ParseFrom(
            new ClientMessageProto
            {
                ContributeToProject =
                    new ContributeToProjectRequestProto { ProjectId = 4, ResourceId = "credits", Amount = 900 },
            }.ToByteArray());

        Assert.That(destination.MessageCase,
            Is.EqualTo(ClientMessageProto.MessageOneofCase.ContributeToProject));
        Assert.That(destination.ContributeToProject.Amount, Is.EqualTo(900L));
    }

    [Test]
    public void ClientMessageProto_RoundTrip_LaunchProjectArm()
    {
        // Same oneof check for the launch arm.
        ClientMessageProto destination = ClientMessageProto.Parser.ParseFrom(
            new ClientMessageProto
            {
                LaunchProject = new LaunchProjectRequestProto { ProjectId = 4 },
            }.ToByteArray());

        Assert.That(destination.MessageCase,
            Is.EqualTo(ClientMessageProto.MessageOneofCase.LaunchProject));
        Assert.That(destination.LaunchProject.ProjectId, Is.EqualTo(4));
    }

    [Test]
    public void ClientMessageProto_RoundTrip_GatePreviewAckArm()
    {
        // Only DestinationSectorId is asserted here; the GatePreviewAcknowledgeProto round-trip
        // test above checks both fields.
        ClientMessageProto destination = ClientMessageProto.Parser.ParseFrom(
            new ClientMessageProto
            {
                GatePreviewAck = new GatePreviewAcknowledgeProto { JumpPointId = 1, DestinationSectorId = 2 },
            }.ToByteArray());

        Assert.That(destination.MessageCase,
            Is.EqualTo(ClientMessageProto.MessageOneofCase.GatePreviewAck));
        Assert.That(destination.GatePreviewAck.DestinationSectorId, Is.EqualTo(2));
    }

    [Test]
    public void ClientMessageProto_RoundTrip_SelectTargetArm()
    {
        // ContractId is left unset in this arm; only the kind and the project id are checked.
        ClientMessageProto destination = ClientMessageProto.Parser.ParseFrom(
            new ClientMessageProto
            {
                SelectTarget = new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindProject,
                    ProjectId = 6,
                },
            }.ToByteArray());

        Assert.That(destination.MessageCase,
            Is.EqualTo(ClientMessageProto.MessageOneofCase.SelectTarget));
        Assert.That(destination.SelectTarget.Kind, Is.EqualTo(TargetKindProto.TargetKindProject));
        Assert.That(destination.SelectTarget.ProjectId, Is.EqualTo(6));
    }

    [Test]
    public void ClientMessageProto_RoundTrip_InspectObjectArm()
    {
        // Oneof check for the inspect arm, which carries a string payload.
        ClientMessageProto destination = ClientMessageProto.Parser.ParseFrom(
            new ClientMessageProto
            {
                InspectObject = new InspectObjectRequestProto { LogicalObjectId = "station_01" },
            }.ToByteArray());

        Assert.That(destination.MessageCase,
            Is.EqualTo(ClientMessageProto.MessageOneofCase.InspectObject));
        Assert.That(destination.InspectObject.LogicalObjectId, Is.EqualTo("station_01"));
    }

    [Test]
    public void ServerMessageProto_RoundTrip_InspectObjectResultArm()
    {
        // Server side: the result arm of ServerMessageProto, with the discovered project id
        // checked through the nested message.
        ServerMessageProto destination = ServerMessageProto.Parser.ParseFrom(
            new ServerMessageProto
            {
                InspectObjectResult = new InspectObjectResultProto
                {
                    Success = true,
                    LogicalObjectId = "station_01",
                    DiscoveredProjectId = 3,
                },
            }.ToByteArray());

        Assert.That(destination.MessageCase,
            Is.EqualTo(ServerMessageProto.MessageOneofCase.InspectObjectResult));
        Assert.That(destination.InspectObjectResult.DiscoveredProjectId, Is.EqualTo(3));
    }

    // --------------------------------------------- tag wire-compat

    /// <summary>
    /// Пин тегов новых arm'ов <c>ClientMessageProto</c>: каждый тег занят своим полем.
    /// </summary>
    [TestCase(10, "set_current_project")]
    [TestCase(11, "contribute_to_project")]
    [TestCase(12, "launch_project")]
    [TestCase(13, "gate_preview_ack")]
    [TestCase(14, "select_target")]
    [TestCase(15, "inspect_object")]
    public void ClientMessageProto_NewArms_KeepCanonicalTagNumbers(int tag, string fieldName)
    {
        // FindFieldByNumber returns the field declared with that tag, or null. Comparing Name
        // catches two fields swapping tags, which a binary round trip would not show.
        Google.Protobuf.Reflection.FieldDescriptor? field =
            ClientMessageProto.Descriptor.FindFieldByNumber(tag);

        // The assert message names the expected field, so a failure says which arm lost its tag.
        Assert.That(field, Is.Not.Null, $"тег {tag} обязан быть занят полем {fieldName}");
        Assert.That(field!.Name, Is.EqualTo(fieldName));
    }

    [Test]
    public void ServerMessageProto_InspectObjectResult_KeepsTagEleven()
    {
        // The server envelope is checked on its own descriptor; ClientMessageProto's tag 11
        // belongs to a different field.
        Google.Protobuf.Reflection.FieldDescriptor? field =
            ServerMessageProto.Descriptor.FindFieldByNumber(11);

        Assert.That(field, Is.Not.Null);
        Assert.That(field!.Name, Is.EqualTo("inspect_object_result"));
    }

    // ---------------------------------------------------- ecs_session.proto

    /// <summary>
    /// Снимок и с проектами, и с целью: message-presence цели и список проектов.
    /// </summary>
    [Test]
    public void PlayerSessionSnapshotProto_RoundTrip_CarriesProjectsAndCurrentTarget()
    {
        // CurrentProjectId, the target's ProjectId and the listed project all use 7. The test only
        // checks that each of these comes back, not that they agree.
        PlayerSessionSnapshotProto source = new PlayerSessionSnapshotProto
        {
            SchemaVersion = 1,
            CurrentProjectId = 7,
            CurrentTarget = new CurrentTargetProto
            {
                Kind = TargetKindProto.TargetKindProject,
                ProjectId = 7,
            },
        };
        source.RestorationProjects.Add(new RestorationProjectProto
        {
            ProjectId = 7,
            LogicalObjectId = "gate_severny_north",
            ObjectKind = RestorationObjectKindProto.RestorationObjectKindGate,
            State = RestorationProjectStateProto.RestorationProjectStateAvailable,
            SectorId = 1,
        });

        PlayerSessionSnapshotProto destination =
            PlayerSessionSnapshotProto.Parser.ParseFrom(source.ToByteArray());

        // A count of 1 together with the project id shows that the repeated message list is
        // carried.
        Assert.That(destination.RestorationProjects.Count, Is.EqualTo(1));
        Assert.That(destination.RestorationProjects[0].ProjectId, Is.EqualTo(7));
        Assert.That(destination.CurrentProjectId, Is.EqualTo(7));
        // In the C# projection a message-typed field is null when absent, so non-null here proves
        // the target was carried.
        Assert.That(destination.CurrentTarget, Is.Not.Null,
            "message-presence: цель выставлена");
        Assert.That(destination.CurrentTarget.Kind, Is.EqualTo(TargetKindProto.TargetKindProject));
        Assert.That(destination.CurrentTarget.ProjectId, Is.EqualTo(7));
    }

    /// <summary>
    /// Прежний снимок (без цели и проектов) НЕ обязан знать новых полей: нет цели ⇒
    /// поле отсутствует (message-presence), а не заполнено дефолтами.
    /// </summary>
    [Test]
    public void PlayerSessionSnapshotProto_WithoutNewFields_KeepsPresenceFalseAndEmptyList()
    {
        // Only SchemaVersion and PilotName are set; the restoration fields stay unset.
        PlayerSessionSnapshotProto source = new PlayerSessionSnapshotProto
        {
            SchemaVersion = 1,
            PilotName = "Тестовый",
        };

        PlayerSessionSnapshotProto destination =
            PlayerSessionSnapshotProto.Parser.ParseFrom(source.ToByteArray());

        // An unset sub-message parses as null, not as an empty CurrentTargetProto, so readers must
        // null-check before using Kind.
        Assert.That(destination.CurrentTarget, Is.Null,
            "нет цели ⇒ поле ОТСУТСТВУЕТ (message-presence), а не заполнено дефолтами");
        Assert.That(destination.RestorationProjects.Count, Is.EqualTo(0));
        // 0 is the scalar default, and the assert message reads it as "no current project".
        Assert.That(destination.CurrentProjectId, Is.EqualTo(0), "0 = нет текущего проекта");
        // Confirms that leaving the new fields unset does not disturb an existing field.
        Assert.That(destination.PilotName, Is.EqualTo("Тестовый"), "прежние поля не задеты");
    }

    /// <summary>Пин тегов новых полей снимка сессии.</summary>
    [TestCase(10, "restoration_projects")]
    [TestCase(11, "current_project_id")]
    [TestCase(12, "current_target")]
    public void PlayerSessionSnapshotProto_NewFields_KeepCanonicalTagNumbers(int tag, string fieldName)
    {
        // Same descriptor lookup as for ClientMessageProto, applied to the snapshot's tags 10 to
        // 12.
        Google.Protobuf.Reflection.FieldDescriptor? field =
            PlayerSessionSnapshotProto.Descriptor.FindFieldByNumber(tag);

        Assert.That(field, Is.Not.Null, $"тег {tag} обязан быть занят полем {fieldName}");
        Assert.That(field!.Name, Is.EqualTo(fieldName));
    }

    // ---------------------------------- ecs_universe_sector.proto: карты имён

    /// <summary>
    /// Обе карты имён едут рядом со СКАЛЯРНЫМ именем <c>name</c> (тег 2) и не
    /// вытесняют его.
    /// </summary>
    [Test]
    public void SectorConfigProto_RoundTrip_CarriesBothLocaleMaps()
    {
        // The scalar Name and the ru map entry hold the same text; the test shows the map sits
        // beside the scalar rather than replacing it.
        SectorConfigProto source = new SectorConfigProto
        {
            SectorId = 1,
            Name = "Перекрёсток",
            SchemaVersion = 2,
        };
        source.NameByLocale["ru"] = "Перекрёсток";
        source.NameByLocale["zh"] = "十字路口";
        source.NameByLocale["en"] = "Crossroads";
        // The region map uses the same three locales as the name map. Its en value differs from
        // the name map's and is checked below.
        source.RegionNameByLocale["ru"] = "Начало";
        source.RegionNameByLocale["zh"] = "起点";
        source.RegionNameByLocale["en"] = "Nachalo";

        SectorConfigProto destination =
            SectorConfigProto.Parser.ParseFrom(source.ToByteArray());

        // Counts plus one lookup per map; the zh and en checks exercise CJK and Latin values.
        Assert.That(destination.NameByLocale.Count, Is.EqualTo(3));
        Assert.That(destination.NameByLocale["zh"], Is.EqualTo("十字路口"));
        Assert.That(destination.RegionNameByLocale.Count, Is.EqualTo(3));
        Assert.That(destination.RegionNameByLocale["en"], Is.EqualTo("Nachalo"));
        Assert.That(destination.Name, Is.EqualTo("Перекрёсток"),
            "скаляр name (тег 2) сохранён рядом с картами, а не вытеснен ими");
    }

    /// <summary>
    /// Запись без карт парсится с ПУСТЫМИ картами и нетронутым скаляром.
    /// </summary>
    [Test]
    public void SectorConfigProto_ParsedWithoutNewMaps_KeepsScalarNameAndEmptyMaps()
    {
        // RadiusM is set to show that an unrelated scalar also survives while both maps stay
        // empty.
        SectorConfigProto source = new SectorConfigProto
        {
            SectorId = 1,
            Name = "Перекрёсток",
            RadiusM = 30_000f,
            SchemaVersion = 2,
        };

        SectorConfigProto destination =
            SectorConfigProto.Parser.ParseFrom(source.ToByteArray());

        Assert.That(destination.Name, Is.EqualTo("Перекрёсток"));
        // The float is compared with a 1e-3 tolerance; 30000 is exactly representable as a float,
        // so the tolerance is only a margin.
        Assert.That(destination.RadiusM, Is.EqualTo(30_000f).Within(1e-3f));
        // Unset maps parse as empty collections, not null, so Count can be read directly.
        Assert.That(destination.NameByLocale.Count, Is.EqualTo(0),
            "без источника карта имён пуста");
        Assert.That(destination.RegionNameByLocale.Count, Is.EqualTo(0),
            "без источника карта региона пуста");
    }

    /// <summary>Пин тегов карт имён сектора.</summary>
    [TestCase(11, "name_by_locale")]
    [TestCase(12, "region_name_by_locale")]
    public void SectorConfigProto_NewMaps_KeepCanonicalTagNumbers(int tag, string fieldName)
    {
        // Tags 11 and 12 are expected to hold the two locale maps, by name.
        Google.Protobuf.Reflection.FieldDescriptor? field =
            SectorConfigProto.Descriptor.FindFieldByNumber(tag);

        Assert.That(field, Is.Not.Null, $"тег {tag} обязан быть занят полем {fieldName}");
        Assert.That(field!.Name, Is.EqualTo(fieldName));
    }

    /// <summary>Скаляр-дефолт обязан остаться на своём теге (тег 2).</summary>
    [Test]
    public void SectorConfigProto_ScalarName_StillOnTagTwo()
    {
        // Tag 2 must still resolve to "name", so the maps sit on other tags and the scalar keeps
        // its number.
        Google.Protobuf.Reflection.FieldDescriptor? field =
            SectorConfigProto.Descriptor.FindFieldByNumber(2);

        Assert.That(field, Is.Not.Null);
        Assert.That(field!.Name, Is.EqualTo("name"));
    }

    /// <summary>
    /// Гигиена имён полей спринта 6: каждое поле каждого нового сообщения
    /// проверяется через дескрипторы на строгий snake_case.
    /// </summary>
    [Test]
    public void Sprint6Messages_FieldNames_AreStrictSnakeCase()
    {
        // The ten descriptors are listed by hand; a message missing from this array is not checked
        // at all.
        Google.Protobuf.Reflection.MessageDescriptor[] sprint6Messages =
        {
            ProjectRequirementProto.Descriptor,
            RestorationProjectProto.Descriptor,
            SelectTargetRequestProto.Descriptor,
            CurrentTargetProto.Descriptor,
            SetCurrentProjectRequestProto.Descriptor,
            ContributeToProjectRequestProto.Descriptor,
            LaunchProjectRequestProto.Descriptor,
            GatePreviewAcknowledgeProto.Descriptor,
            InspectObjectRequestProto.Descriptor,
            InspectObjectResultProto.Descriptor,
        };

        // The count check on the literal array fails when an entry is removed without updating the
        // expected number.
        Assert.That(sprint6Messages.Length, Is.EqualTo(10),
            "все 10 новых сообщений спринта 6 обязаны быть в проверке гигиены имён");

        Regex snakeCase = new Regex("^[a-z][a-z0-9_]*$");
        foreach (Google.Protobuf.Reflection.MessageDescriptor message in sprint6Messages)
        {
            foreach (Google.Protobuf.Reflection.FieldDescriptor field
                in message.Fields.InFieldNumberOrder())
            {
                // The failure text includes the message name, field name and tag, so the offending
                // field can be found without rerunning.
                Assert.That(
                    snakeCase.IsMatch(field.Name),
                    Is.True,
                    $"Field {message.Name}.{field.Name} (тег {field.FieldNumber}) " +
                    "обязан быть в строгом snake_case (^[a-z][a-z0-9_]*$).");
            }
        }
    }
}
