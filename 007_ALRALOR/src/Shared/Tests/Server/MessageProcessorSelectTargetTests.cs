using System.Net;
using System.Threading.Tasks;
using Google.Protobuf;
using Microsoft.Extensions.Logging.Abstractions;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Tests.Helpers;

namespace ALRALOR.Shared.Tests.Server
{
    // Команда клиента SelectTarget (M8 S1): что бы сервер ни решил, КЛИЕНТ обязан это узнать — иначе
    // выбранный в меню заказ останется фикцией. Поэтому проверяется не только компонент CurrentTarget
    // на entity, но и то, что успешная смена цели помечает сессию грязной (тот же конвейер доставки,
    // что для проводки, M7 S1), а отказ — не делает ничего.
    [TestFixture]
    public class MessageProcessorSelectTargetTests
    {
        private UdpServer _udpServer;
        private ConnectionManager _connectionManager;
        private GameWorld _gameWorld;

        // Номер проекта из реального json-базиса (restoration_projects.json, id "7"), а не "1":
        // тот же эталонный id, которым пользуется RestorationAdvanceTests — опечатку ловит сравнение
        // с ожидаемым проектом, порождённым НЕ из этого чтения (обоснование — там).
        private const int KnownProjectId = 7;

        private const uint HeldContractId = 42;

        // Секторный адрес из общей песочницы RestorationTestData: 0/0 — «эта ссылка ведёт в это же
        // НСУ» (SystemArchiveSerializer и тесты зовут так же по умолчанию). Отказные ветви цели адрес
        // не читают, а удержанный заказ положить обязан ДОСТОВЕРНЫМ секторным адресом (S4a:
        // GameEntity.AddActiveContract бросит исключение на пустом и «чужом» 128-битном адресе).
        private static StationAddress SandboxAddr(int stationId) => new StationAddress(0, stationId);

        [SetUp]
        public void Setup()
        {
            // Port 0 lets the OS pick a free port, so fixtures running side by side do not clash.
            _udpServer = new UdpServer(
                0,
                NullLogger<UdpServer>.Instance,
                System.Net.IPAddress.Loopback);
            _connectionManager = new ConnectionManager(NullLogger<ConnectionManager>.Instance);
            // A fresh world per test keeps entity creation indices, and so the EntityId math in
            // SetupPlayer, the same in every test.
            _gameWorld = new GameWorld(speedOfLight_mps: 5000f, deltaTime: 0.016666668f);
        }

        [TearDown]
        public void TearDown()
        {
            _udpServer.Dispose();
            // Both the server socket and the world are released after each test; a leftover world
            // would carry entities into the next test.
            _gameWorld.TearDown();
        }

        // Личный профиль: меню (TargetSelection) и цели РАСКРЫВАЮТСЯ только внутри него.
        private MessageProcessor CreatePersonalProfileProcessor() => new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _connectionManager, _gameWorld, _udpServer,
            false,
            isPersonalProfile: true);

        // Общий мир (M8 S2/P1-A): по умолчанию команды прицеливания на сервере не существует.
        private MessageProcessor CreateDefaultProfileProcessor() => new MessageProcessor(
            NullLogger<MessageProcessor>.Instance, _connectionManager, _gameWorld, _udpServer,
            false,
            isPersonalProfile: false);

        // Минимальный игрок: сущность с играбельным проектом и удержанным честным заказом.
        // Удержанный заказ нужен обе проверки принадлежности цели (S3b/S3c): чужой или «местный»,
        // но не удержанный заказ обязан отказать из-за ПРИНАДЛЕЖНОСТИ цели, а не потому что в
        // хранилище пусто.
        private (GameEntity entity, ClientConnection connection, IPEndPoint endpoint) SetupPlayer()
        {
            var endpoint = new IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 12345);
            var entity = _gameWorld.CreatePlayerEntity(1u);
            // The current project is 0 here, which lets the SetCurrentProject test below check
            // that a rejected command leaves it at 0.
            entity.AddRestorationProjects(
                new System.Collections.Generic.List<RestorationProjectEntry>
                {
                    RestorationTestData.PlayerEntry(
                        KnownProjectId, "test_object", RestorationObjectKind.Station, 0,
                        System.Array.Empty<RestorationRequirementEntry>()),
                },
                0);
            // The held contract uses sector addresses 1 and 2 from the sandbox; AddActiveContract
            // requires a valid sector address, so an empty address cannot be used here.
            entity.AddActiveContract(
                HeldContractId, "cargo", SandboxAddr(1), SandboxAddr(2),
                "potable_water", 4f, 380, 0, 0d, 0d, "E", false);

            var connection = _connectionManager.UpdateClient(endpoint);
            // Without IsAccepted the message would not reach the target logic, and each rejection
            // test would pass for the wrong reason.
            connection.IsAccepted = true;
            // The server looks the player up by EntityId, which here is the entity's creationIndex
            // plus one; an unaccepted connection or a different id would reject every command
            // before any target check runs.
            connection.EntityId = (uint)(entity.creationIndex + 1);
            return (entity, connection, endpoint);
        }

        // Посылает SelectTarget так, как его присылает реальный клиент: тем же конвертом ClientMessage,
        // через тот же приёмный путь (ProcessMessage) и через тот же проход применения (UpdateAsync).
        private static async Task SendSelectTarget(
            MessageProcessor processor, IPEndPoint endpoint, SelectTargetRequestProto request)
        {
            var bytes = new ClientMessageProto { SelectTarget = request }.ToByteArray();
            await processor.ProcessMessage(bytes, endpoint);
            // ProcessMessage only queues the command; the target changes during UpdateAsync, so
            // asserting before this call would see the old state.
            await processor.UpdateAsync();
        }

        // ── прицеливание — личный профиль (Task 2.3a: вместе с HasTargetSelection) ────────────────

        [Test]
        public async Task SelectTarget_Project_Accepted_WhenProjectIsKnown()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindProject,
                    ProjectId = KnownProjectId,
                });

            // Only a success marks the session dirty; that flag is what delivers the change to the
            // client.
            Assert.That(entity.hasCurrentTarget, Is.True, "цель обязана появиться на entity игрока");
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Project));
            Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(KnownProjectId));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True,
                "успешная смена цели помечает сессию грязной — иначе клиент о цели не узнает");
        }

        [Test]
        public async Task SelectTarget_Contract_Accepted_WhenPlayerHoldsIt()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindContract,
                    ContractId = HeldContractId,
                });

            Assert.That(entity.hasCurrentTarget, Is.True);
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Contract));
            Assert.That(entity.currentTarget.ContractId, Is.EqualTo(HeldContractId));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True);
        }

        [Test]
        public async Task SelectTarget_None_ClearsTarget()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            // Сначала цель выставлена — очистка должна её не просто забыть, а сообщить сервером.
            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindProject,
                    ProjectId = KnownProjectId,
                });
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Project), "предусловие кейса: цель выставлена");

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto { Kind = TargetKindProto.TargetKindNone });

            // Clearing keeps the component with kind None, so the snapshot can carry an explicit
            // "cleared" value.
            Assert.That(entity.hasCurrentTarget, Is.True, "снятие цели — это вид None, а НЕ удаление компонента: клиент обязан отличать «цель снята» от «сервер о цели ничего не сказал»");
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.None));
            // The earlier project id must be reset to zero, not left next to kind None.
            Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(0), "id прежней цели затёрт");
            Assert.That(entity.currentTarget.ContractId, Is.EqualTo(0u));
        }

        [Test]
        public async Task SelectTarget_Project_Rejected_WhenProjectUnknown_StateUnchanged()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            // Отказ проверяется на уже выставленной прежней цели: отказ ничего не меняет и
            // ничего не «очищает».
            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindContract,
                    ContractId = HeldContractId,
                });
            // The dirty flag from the first, successful selection is cleared so that the later
            // assertion on it checks only the rejection.
            entity.RemoveIsPlayerSessionDirty();

            // 107 — несуществующий в json-базисе проект.
            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindProject,
                    ProjectId = 107,
                });

            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Contract), "отказ обязан оставить прежнюю цель нетронутой");
            Assert.That(entity.currentTarget.ContractId, Is.EqualTo(HeldContractId));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                "отказ не меняет состояние — значит и грязной сессию не помечает");
        }

        [TestCase(TargetKind.Contract)]
        [TestCase(TargetKind.None)]
        [TestCase(TargetKind.Unspecified)]
        public async Task SelectTarget_Project_Rejected_WhenProjectCompleted_TargetUnchanged(TargetKind before)
        {
            // Выбор ЗАВЕРШЁННОГО проекта в качестве цели — отказ наравне с неизвестным id.
            // Дополнительно проверяется, что причина отказа видна в журнале, а прежняя цель
            // сохраняет свой конкретный вид.
            var logger = new CapturingLogger<MessageProcessor>();
            var processor = new MessageProcessor(
                logger, _connectionManager, _gameWorld, _udpServer,
                false,
                isPersonalProfile: true);
            var (entity, _, endpoint) = SetupPlayer();

            // TargetKind.None — компонент ЕСТЬ и цель снята явно; TargetKind.Unspecified —
            // компонента НЕТ совсем.
            if (before == TargetKind.Contract)
                entity.AddCurrentTarget(TargetKind.Contract, 0, HeldContractId);
            else if (before == TargetKind.None)
                entity.AddCurrentTarget(TargetKind.None, 0, 0);

            // The project is completed in place after SetupPlayer, so the id stays known and only
            // completion can cause the rejection, not an unknown id.
            entity.restorationProjects.Find(KnownProjectId).IsCompleted = true;

            await SendSelectTarget(processor, endpoint, new SelectTargetRequestProto
            {
                Kind = TargetKindProto.TargetKindProject,
                ProjectId = KnownProjectId,
            });

            Assert.Multiple(() =>
            {
                // Состояние цели — инвариант отказа, как и на неизвестном id: он ничего не меняет и
                // не «очищает».
                Assert.That(entity.hasCurrentTarget, Is.EqualTo(before != TargetKind.Unspecified),
                    "отказ не создаёт и не убирает компонент цели");
                if (entity.hasCurrentTarget)
                {
                    Assert.That(entity.currentTarget.Kind, Is.EqualTo(before), "прежняя цель не подменена");
                    Assert.That(entity.currentTarget.ProjectId, Is.Zero);
                    // Only the Contract starting state carries a contract id; None keeps zero, and
                    // the rejected project id must never be written.
                    Assert.That(entity.currentTarget.ContractId, Is.EqualTo(before == TargetKind.Contract ? HeldContractId : 0u));
                }
                Assert.That(entity.hasIsPlayerSessionDirty, Is.False,
                    "отказ не меняет состояние — значит и грязной сессию не помечает");

                // Exactly one line: a completed project is rejected and logged once, neither
                // silently nor twice.
                Assert.That(logger.CountLinesContaining("SelectTarget rejected"), Is.EqualTo(1),
                    $"отказ виден в журнале. Лог: {logger.Dump()}");
            });
        }

        [Test]
        public async Task SelectTarget_Contract_Rejected_WhenPlayerDoesNotHoldIt_StateUnchanged()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            // Цель контракта допустима ТОЛЬКО если заказ у игрока удержан. Любой чужой id
            // или несуществующий контракт не должен становиться целью.
            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindProject,
                    ProjectId = KnownProjectId,
                });
            // Clearing the flag left by the accepted project selection; otherwise
            // hasIsPlayerSessionDirty would be true no matter what the rejection did.
            entity.RemoveIsPlayerSessionDirty();

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindContract,
                    ContractId = 142u, // заказ, которого у игрока нет
                });

            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Project), "чужой/несуществующий заказ не становится целью");
            Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(KnownProjectId));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        }

        [Test]
        public async Task SelectTarget_Unspecified_Rejected_FailClosed()
        {
            // Неопределённый вид цели не создаёт цель, даже если в запросе указан известный проект.
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto { Kind = TargetKindProto.TargetKindUnspecified, ProjectId = KnownProjectId });

            // The known ProjectId is filled in on purpose: if the server ignored the kind and used
            // the id, a target would appear.
            Assert.That(entity.hasCurrentTarget, Is.False, "неопределённый вид цели не создаёт цель");
        }

        [Test]
        public async Task SelectTarget_UnknownKindValue_Rejected_FailClosed()
        {
            // Значение вне {Unspecified, Project, Contract, None} — от более старого или сломанного
            // клиента — не создаёт цель: fail-closed.
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto { Kind = (TargetKindProto)99, ProjectId = KnownProjectId });

            Assert.That(entity.hasCurrentTarget, Is.False, "неизвестное значение вида цели не создаёт цель");
        }

        // ── порог состава команд по профилям (Task 2.3a: вместе с HasTargetSelection) ────────────

        [Test]
        public async Task SelectTarget_RejectedOutsidePersonalProfile_DefaultParameterValue()
        {
            var processor = CreateDefaultProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint, new SelectTargetRequestProto
            {
                Kind = TargetKindProto.TargetKindProject,
                ProjectId = KnownProjectId,
            });

            // This is paired with the personal-profile test below: the same request differs only
            // in the profile flag, so any difference comes from the profile gate.
            Assert.That(entity.hasCurrentTarget, Is.False, "вне личного профиля команда спринта состояние НЕ меняет (fail-closed)");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        }

        [Test]
        public async Task SelectTarget_AcceptedInsidePersonalProfile_PairedCaseForGate()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint, new SelectTargetRequestProto
            {
                Kind = TargetKindProto.TargetKindProject,
                ProjectId = KnownProjectId,
            });

            Assert.That(entity.hasCurrentTarget, Is.True, "в личном профиле та же самая команда состояние МЕНЯЕТ");
            Assert.That(entity.currentTarget.ProjectId, Is.EqualTo(KnownProjectId));
        }

        // ── прицеливание — общий мир (M8 S2/P1-A, Task 2.3a: те же два кейса на HasTargetSelection) ─

        [Test]
        public async Task SelectTarget_Contract_AcceptedOutsidePersonalProfile()
        {
            // S2/P1-A: общий мир не открывает проект, но выбор цели-контракта работает —
            // сервер хранит цель и помечает сессию грязной, чтобы цель доехала до клиента.
            var processor = CreateDefaultProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint, new SelectTargetRequestProto
            {
                Kind = TargetKindProto.TargetKindContract,
                ContractId = HeldContractId,
            });

            // In the shared world only contract targets and clearing are accepted; project targets
            // stay personal-profile only.
            Assert.That(entity.hasCurrentTarget, Is.True, "в общем мире свой заказ становится целью");
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Contract));
            Assert.That(entity.currentTarget.ContractId, Is.EqualTo(HeldContractId));
            Assert.That(entity.hasIsPlayerSessionDirty, Is.True, "клиент обязан узнать о цели");

            // The snapshot is built directly from the entity, so this checks how the contract
            // target is serialized, not network delivery.
            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
            Assert.That(snapshot.CurrentTarget.Kind, Is.EqualTo(TargetKindProto.TargetKindContract));
        }

        [Test]
        public async Task SelectTarget_Clearing_AcceptedOutsidePersonalProfile()
        {
            var processor = CreateDefaultProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint, new SelectTargetRequestProto
            {
                Kind = TargetKindProto.TargetKindContract,
                ContractId = HeldContractId,
            });
            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.Contract), "предусловие: цель выставлена");

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto { Kind = TargetKindProto.TargetKindNone });

            Assert.That(entity.currentTarget.Kind, Is.EqualTo(TargetKind.None), "снятие цели в общем мире выполняется");
            Assert.That(entity.currentTarget.ContractId, Is.EqualTo(0u));
        }

        [Test]
        public async Task SelectTarget_ForeignContract_RejectedOutsidePersonalProfile_StateUnchanged()
        {
            // Общий мир отказывает той же проверкой принадлежности цели, что и личный профиль —
            // стейт при чужом заказе остаётся нетронут.
            var processor = CreateDefaultProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint, new SelectTargetRequestProto
            {
                Kind = TargetKindProto.TargetKindContract,
                ContractId = 142u, // заказ, которого у игрока нет
            });

            // The fresh player has no target component, so a rejection here must not create one.
            Assert.That(entity.hasCurrentTarget, Is.False, "чужой заказ целью не становится");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        }

        /// <summary>
        /// Project, Unspecified and the unknown value 99 are all rejected in the shared world,
        /// while Contract and None are accepted there by the tests above.
        /// </summary>
        [TestCase(TargetKindProto.TargetKindProject)]
        [TestCase(TargetKindProto.TargetKindUnspecified)]
        [TestCase((TargetKindProto)99)]
        public async Task SelectTarget_ProjectOrUnknownKind_StillRejectedOutsidePersonalProfile(TargetKindProto kind)
        {
            var processor = CreateDefaultProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint, new SelectTargetRequestProto
            {
                Kind = kind,
                ProjectId = KnownProjectId,
            });

            Assert.That(entity.hasCurrentTarget, Is.False, $"вид {kind} вне личного профиля состояние не меняет");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        }

        [Test]
        public async Task SetCurrentProject_StillRejectedOutsidePersonalProfile()
        {
            var processor = CreateDefaultProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            var bytes = new ClientMessageProto
            {
                SetCurrentProject = new SetCurrentProjectRequestProto { ProjectId = KnownProjectId },
            }.ToByteArray();
            await processor.ProcessMessage(bytes, endpoint);
            await processor.UpdateAsync();

            // SetCurrentProject is a separate command from SelectTarget; it too must not change
            // the project or the target outside the personal profile.
            Assert.That(entity.restorationProjects.CurrentProjectId, Is.EqualTo(0), "текущий проект не назначен");
            Assert.That(entity.hasCurrentTarget, Is.False, "цель не стала проектом");
            Assert.That(entity.hasIsPlayerSessionDirty, Is.False);
        }

        [Test]
        public async Task SelectTarget_RejectionRecord_IsThrottled()
        {
            // Сто подряд одинаковых отказов дают ОДНУ строку журнала.
            var logger = new CapturingLogger<MessageProcessor>();
            // Shared-world profile: the foreign contract is rejected by the ownership check, which
            // also applies there, so the throttled log line comes from a domain rejection.
            var processor = new MessageProcessor(
                logger, _connectionManager, _gameWorld, _udpServer,
                false,
                isPersonalProfile: false);
            var (_, _, endpoint) = SetupPlayer();

            var foreign = new SelectTargetRequestProto
            {
                Kind = TargetKindProto.TargetKindContract,
                ContractId = 142u, // чужой заказ — узнаваемая причина отказа по доменной проверке
            };

            await SendSelectTarget(processor, endpoint, foreign);
            // The first rejection must show in the log right away; throttling only suppresses
            // repeats.
            Assert.That(logger.CountLinesContaining("SelectTarget rejected"), Is.EqualTo(1),
                $"первый отказ виден сразу. Лог: {logger.Dump()}");

            // Ninety-nine more sends on top of the first make a hundred identical rejections; the
            // count must stay at one, so repeats of the same reason are not logged again.
            for (int i = 0; i < 99; i++)
            {
                await SendSelectTarget(processor, endpoint, foreign);
            }

            Assert.That(logger.CountLinesContaining("SelectTarget rejected"), Is.EqualTo(1),
                $"сто отказов — одна запись. Лог: {logger.Dump()}");
        }

        // ── проводка в снапшот сессии ──────────────────────────────────────────────────────

        [Test]
        public async Task Snapshot_CarriesCurrentTarget_AfterSuccessfulSelection()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindProject,
                    ProjectId = KnownProjectId,
                });

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
            Assert.That(snapshot.CurrentTarget, Is.Not.Null, "цель обязана уехать клиенту");
            Assert.That(snapshot.CurrentTarget.Kind, Is.EqualTo(TargetKindProto.TargetKindProject));
            Assert.That(snapshot.CurrentTarget.ProjectId, Is.EqualTo(KnownProjectId));
        }

        [Test]
        public async Task Snapshot_CarriesContractTarget_AfterSelectingContract()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint, new SelectTargetRequestProto
            {
                Kind = TargetKindProto.TargetKindContract,
                ContractId = HeldContractId,
            });

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
            Assert.That(snapshot.CurrentTarget.Kind, Is.EqualTo(TargetKindProto.TargetKindContract));
            Assert.That(snapshot.CurrentTarget.ContractId, Is.EqualTo(HeldContractId));
        }

        [Test]
        public async Task Snapshot_CarriesNoneKind_AfterClearingTarget()
        {
            var processor = CreatePersonalProfileProcessor();
            var (entity, _, endpoint) = SetupPlayer();

            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto
                {
                    Kind = TargetKindProto.TargetKindProject,
                    ProjectId = KnownProjectId,
                });
            await SendSelectTarget(processor, endpoint,
                new SelectTargetRequestProto { Kind = TargetKindProto.TargetKindNone });

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);
            // Очистка — состояние, а не отсутствие данных: поле присутствует со значением None
            // (семантика message-presence: иначе «цель снята» и «сервер о цели не сказал» неразличимы).
            Assert.That(snapshot.CurrentTarget, Is.Not.Null, "после снятия цель ПРИСУТСТВУЕТ в снапшоте — с видом «снята»");
            Assert.That(snapshot.CurrentTarget.Kind, Is.EqualTo(TargetKindProto.TargetKindNone));
        }

        [Test]
        public void Snapshot_OmitsCurrentTarget_WhenComponentAbsent()
        {
            // Компонент цели отсутствует — поля нет в снапшоте.
            var entity = _gameWorld.CreatePlayerEntity(1u);

            // No SelectTarget was ever sent, so the entity has no CurrentTarget component.
            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

            // The field is a message, so its absence is null; this is how "no component" differs
            // from the None kind.
            Assert.That(snapshot.CurrentTarget, Is.Null, "компонент цели отсутствует ⇒ поля нет в снапшоте (message-presence)");
        }

        [Test]
        public void Snapshot_CarriesProjectFields_FilledByOwnerTask()
        {
            // 2.3a: поля RestorationProjects/CurrentProjectId уезжают клиенту в снапшоте сессии.
            var entity = _gameWorld.CreatePlayerEntity(1u);
            entity.AddRestorationProjects(
                new System.Collections.Generic.List<RestorationProjectEntry>
                {
                    RestorationTestData.PlayerEntry(
                        KnownProjectId, "test_object", RestorationObjectKind.Station, 0,
                        System.Array.Empty<RestorationRequirementEntry>()),
                },
                KnownProjectId);

            var snapshot = PlayerSessionSerializer.CreatePlayerSessionSnapshot(entity);

            Assert.That(snapshot.RestorationProjects.Count, Is.EqualTo(1), "известный игроку проект обязан уехать клиенту");
            Assert.That(snapshot.RestorationProjects[0].ProjectId, Is.EqualTo(KnownProjectId));
            Assert.That(snapshot.CurrentProjectId, Is.EqualTo(KnownProjectId));
        }
    }
}
