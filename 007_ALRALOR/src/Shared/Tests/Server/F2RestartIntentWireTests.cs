/*
 * Exercises the restart-intent message path end to end. Each test builds an F2ProtocolStack and
 * connects a client, then stops one non-vital module with queued damage and a tick. It then
 * serializes a ClientMessageProto carrying a control context and an F2RestartIntent and pushes it
 * through Processor.ProcessMessage followed by UpdateAsync. Outcomes are read back as the
 * F2RestartResult messages sent to that client's endpoint. Refusals are proven harmless by
 * comparing StateVersion, IntentHighWater and the canonical checkpoint JSON before and after.
 * ConnectWithStoppedModule assigns the shared stack field, so every test must call it before any
 * other helper.
 */
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using NUnit.Framework;
using ALRALOR.Server.Network;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.Tests.Server;

/// <summary>
/// Слой проводного намерения: сообщение, его забор контекста, разбор номера модуля, ответ с номером
/// экземпляра корабля.
/// </summary>
[TestFixture, Category("Integration")]
public sealed class F2RestartIntentWireTests
{
    /// <summary>
    /// Set only by ConnectWithStoppedModule. TearDown uses ?. so that a test failing before the
    /// assignment does not also throw on disposal.
    /// </summary>
    private F2ProtocolStack _s = null!;

    [TearDown]
    public void TearDown() => _s?.Dispose();

    /// <summary>
    /// Соединение, у которого один не-VITAL модуль остановлен повреждением; второй такой модуль работает.
    /// </summary>
    private async Task<(ClientConnection C, F2RuntimeKey Key, string Stopped, string Running)>
        ConnectWithStoppedModule(string mode = "catalog")
    {
        // The "none" mode builds a stack whose ship has no F2. NonF2ShipF2Disabled relies on this
        // to get the F2Disabled code.
        _s = new F2ProtocolStack(mode, 56300);
        var c = await _s.Connect();
        // With no F2 there is no runtime key or descriptor to inspect, so the tuple returns
        // default and empty ids. The caller may only send by raw index.
        if (mode == "none")
            return (c, default, "", "");
        var key = _s.Key(c);
        // Setup needs at least two non-vital modules. robust[0] becomes the stopped one and
        // robust[1] is returned as the still-running one, so fewer modules would throw on
        // indexing.
        var robust = _s.Store.Profile(key).Durability.Modules.Where(m => !m.IsVital).ToArray();
        var stoppedProfile = robust[0];
        // Damage is set relative to the module's current R. For example, with R = 0.2 and
        // EmergencyDepthFraction = 0.4, the queued value is 0.2 + 0.2 = 0.4, i.e. halfway into the
        // emergency band above the present state.
        var r = _s.Store.DurabilityState(key).Module(stoppedProfile.ModuleId).R;
        // Single damage event below the emergency depth ⇒ REMOVED.
        _s.Store.QueueDamage(key, stoppedProfile.ModuleId, r + stoppedProfile.EmergencyDepthFraction / 2);
        _s.Entity(c).SetLastPilotInput(0f, 0f, 0f, 0f);
        // The queued damage is applied by this tick, one second past now. Until it runs, the
        // module is not yet stopped.
        _s.Tick(F2ProtocolStack.Now() + 1000L);
        return (c, key, stoppedProfile.ModuleId, robust[1].ModuleId);
    }

    /// <summary>
    /// The wire carries the module's position in the descriptor the client received, not its id.
    /// Tests translate ids into that number the same way a client would.
    /// </summary>
    private uint Index(ClientConnection c, string moduleId) =>
        (uint)c.F2Descriptor!.IndexOf(moduleId);

    /// <summary>Отправка намерения и один шаг обработки сервером.</summary>
    private async Task Send(ClientConnection c, uint moduleIndex, ulong sequence,
        ControlContextProto? envelope = null, byte[]? sha = null)
    {
        // The context is cloned so the message never shares the connection's own object. The SHA
        // falls back from the explicit argument to the connection's descriptor, and to a 32-byte
        // buffer only when there is no descriptor at all.
        var message = new ClientMessageProto
        {
            ControlContext = (envelope ?? c.ControlContext!).Clone(),
            F2RestartIntent = new F2RestartIntentProto
            {
                ModuleIndex = moduleIndex,
                Sequence = sequence,
                DescriptorSha256 = ByteString.CopyFrom(sha ?? c.F2Descriptor?.Sha256 ?? new byte[32]),
            },
        };
        // Results are observed only after UpdateAsync. Every Send is therefore one full processing
        // step, and callers can read Results immediately afterwards.
        await _s.Processor.ProcessMessage(message.ToByteArray(), c.Endpoint);
        await _s.Processor.UpdateAsync();
    }

    /// <summary>
    /// Resolves the id through the current descriptor. After a ship switch, the same id can map to
    /// the same number on a different ship instance.
    /// </summary>
    private Task Send(ClientConnection c, string moduleId, ulong sequence,
        ControlContextProto? envelope = null) =>
        Send(c, Index(c, moduleId), sequence, envelope);

    /// <summary>Итоги, полученные соединением.</summary>
    private F2RestartResultProto[] Results(ClientConnection c) =>
        _s.To(c.Endpoint)
            .Where(m => m.MessageCase == ServerMessageProto.MessageOneofCase.F2RestartResult)
            .Select(m => m.F2RestartResult).ToArray();

    /// <summary>
    /// The checkpoint is compared as canonical JSON. Any state change that leaves StateVersion
    /// untouched, such as queue or high-water content, still shows up as a string difference.
    /// </summary>
    private string Node(F2RuntimeKey key) =>
        F2ShipCheckpointV1.CanonicalJson(_s.Store.Checkpoint(key).ToTree());

    /// <summary>Намерение доходит до store; один итог владельцу, второму клиенту — ни одного.</summary>
    [Test]
    public async Task IntentReachesSubmitRestartWithContextFence()
    {
        // The second connection exists only to prove that the result is addressed to the owner and
        // not broadcast.
        var (c, key, stopped, _) = await ConnectWithStoppedModule();
        var other = await _s.Connect();
        var revision = _s.Store.StateVersion(key);

        await Send(c, stopped, 1);

        var results = Results(c);
        Assert.Multiple(() =>
        {
            Assert.That(results.Select(r => r.Code), Is.EqualTo(new[] { "Queued" }),
                "ровно один итог владельцу");
            Assert.That(results[0].ShipInstanceId, Is.EqualTo(c.ControlContext!.ShipInstanceId));
            Assert.That(results[0].ModuleIndex, Is.EqualTo(Index(c, stopped)),
                "итог несёт номер модуля в описании");
            Assert.That(results[0].Sequence, Is.EqualTo(1UL));
            // High-water equals the sequence accepted so far, which is 1 after the first intent.
            Assert.That(results[0].IntentHighWater, Is.EqualTo(1UL),
                "итог несёт high-water экземпляра");
            // Exactly +1 shows that the store recorded a single write for the accepted intent.
            Assert.That(_s.Store.StateVersion(key), Is.EqualTo(revision + 1), "store принял намерение");
            Assert.That(Results(other), Is.Empty, "второму клиенту итог не уходит");
            // Result messages carry no F2 fence in their context, so a client handles them outside
            // the ship-binding check.
            Assert.That(_s.To(c.Endpoint)
                .Where(m => m.MessageCase == ServerMessageProto.MessageOneofCase.F2RestartResult)
                .All(m => m.ControlContext?.F2 == null), Is.True,
                "итог — обычное сообщение, без привязки");
        });
    }

    /// <summary>
    /// Чужой или пустой конверт — забор: ни store, ни итога.
    /// </summary>
    [Test]
    public async Task ForeignContextDropped()
    {
        var (c, key, stopped, _) = await ConnectWithStoppedModule();
        var revision = _s.Store.StateVersion(key);
        // Snapshot taken before all four bad sends. Equality at the end covers every variant at
        // once.
        var node = Node(key);

        // Устаревшая версия, другой корабль, другая сессия — забор в каждом случае.
        var stale = c.ControlContext!.Clone();
        // Decrementing the version gives a context one step behind the current one. Everything
        // else in it matches.
        stale.Version -= 1;
        var foreignShip = c.ControlContext.Clone();
        foreignShip.ShipInstanceId = _s.OtherShip(c);
        var foreignProfile = c.ControlContext.Clone();
        foreignProfile.SessionGeneration = "other-session";
        // The three fenced envelopes differ from the valid one in exactly one field each. Sending
        // each with sequence 1 shows that none of them consumed the sequence.
        foreach (var envelope in new[] { stale, foreignShip, foreignProfile })
            await Send(c, stopped, 1, envelope);
        // Пустой конверт — тоже забор.
        var unfenced = new ClientMessageProto
        {
            F2RestartIntent = new F2RestartIntentProto { ModuleIndex = Index(c, stopped), Sequence = 1 },
        };
        await _s.Processor.ProcessMessage(unfenced.ToByteArray(), c.Endpoint);
        await _s.Processor.UpdateAsync();

        Assert.Multiple(() =>
        {
            // Fenced messages are dropped silently. Unlike a refusal, they produce no result
            // message at all.
            Assert.That(Results(c), Is.Empty, "чужой или пустой конверт отсечён забором — итога нет");
            Assert.That(_s.Store.StateVersion(key), Is.EqualTo(revision), "store не тронут");
            Assert.That(Node(key), Is.EqualTo(node));
        });
    }

    /// <summary>Устаревшее описание и номер вне колоды — отказ без исполнения.</summary>
    [Test]
    public async Task StaleDescriptorAndUnknownIndexRefusedWithoutExecution()
    {
        var (c, key, stopped, _) = await ConnectWithStoppedModule();
        var revision = _s.Store.StateVersion(key);
        var node = Node(key);
        // The connection's SHA is cloned before flipping the first byte, so the descriptor itself
        // stays valid for the final send.
        var tampered = (byte[])c.F2Descriptor!.Sha256.Clone();
        tampered[0] ^= 0xff;

        await Send(c, Index(c, stopped), 1, sha: tampered);               // SHA не наш
        // Length is the first out-of-range index. For a descriptor of 5 modules, index 5 is
        // refused as UnknownModule.
        await Send(c, (uint)c.F2Descriptor.ModuleIds.Length, 2);          // первый индекс сверх колоды
        // The largest possible index checks that lookup does not wrap or overflow.
        await Send(c, uint.MaxValue, 3);                                  // крайний индекс

        var results = Results(c);
        Assert.Multiple(() =>
        {
            Assert.That(results.Select(r => r.Code),
                Is.EqualTo(new[] { "NotRestartable", "NotRestartable", "NotRestartable" }));
            Assert.That(results.Select(r => r.Reason),
                Is.EqualTo(new[] { "StaleDescriptor", "UnknownModule", "UnknownModule" }));
            // No intent has been accepted on this connection yet, so every refusal reports
            // high-water 0.
            Assert.That(results.All(r => r.IntentHighWater == 0), Is.True,
                "high-water не вырос — намерение не исполнялось");
            Assert.That(_s.Store.StateVersion(key), Is.EqualTo(revision), "store не тронут");
            Assert.That(Node(key), Is.EqualTo(node));
        });

        // Сессия жива: верный SHA и номер тут же исполняются.
        await Send(c, stopped, 4);
        Assert.That(Results(c).Last().Code, Is.EqualTo("Queued"),
            "верный SHA и номер — исполняется");
    }

    /// <summary>
    /// SHA описания прежнего корабля при контексте нового — отказ как устаревшее описание, модуль
    /// нового корабля не тронут; после возврата свой SHA снова принимается.
    /// </summary>
    [Test]
    public async Task StaleShaOfPreviousShipDescriptorDoesNotTouchModuleOfNewShip()
    {
        var (c, keyA, stopped, _) = await ConnectWithStoppedModule();
        var shaA = (byte[])c.F2Descriptor!.Sha256.Clone();
        var index = Index(c, stopped);
        var home = c.ControlContext!.ShipInstanceId;

        // Второй корабль — модуль того же id, но останов в нём не наступал.
        await _s.RequestSwitch(c, 1, _s.OtherShip(c));
        _s.Tick(F2ProtocolStack.Now() + 2000L);
        var keyB = _s.Key(c);
        var shaB = (byte[])c.F2Descriptor.Sha256.Clone();

        Assert.That(shaB, Is.Not.EqualTo(shaA), "другой профиль — другой SHA");
        // The same index names the same module id on B. This is why only the SHA can tell which
        // ship the number was meant for.
        Assert.That(c.F2Descriptor.ModuleIds[(int)index], Is.EqualTo(stopped),
            "один номер — модуль с тем же id, но другого экземпляра");
        Assert.That(_s.Store.DurabilityState(keyB).Module(stopped).Durability, Is.EqualTo(F2DurabilityStatus.Running),
            "модуль B под этим номером работает");
        Assert.That(_s.Store.DurabilityState(keyA).Module(stopped).Durability, Is.Not.EqualTo(F2DurabilityStatus.Running),
            "модуль A под этим номером остановлен");
        var revisionB = _s.Store.StateVersion(keyB);
        var nodeB = Node(keyB);
        var before = Results(c).Length;

        // SHA описания A при контексте B — отказ, store B не тронут.
        await Send(c, index, 1, sha: shaA);
        var stale = Results(c).Skip(before).ToArray();
        Assert.Multiple(() =>
        {
            Assert.That(stale.Select(x => x.Code), Is.EqualTo(new[] { "NotRestartable" }));
            Assert.That(stale.Select(x => x.Reason), Is.EqualTo(new[] { "StaleDescriptor" }),
                "SHA описания A при контексте B — устаревшее описание");
            Assert.That(_s.Store.StateVersion(keyB), Is.EqualTo(revisionB), "store B не тронут");
            Assert.That(Node(keyB), Is.EqualTo(nodeB));
        });

        // С верным SHA тем же номером намерение доходит до store B и решается по его модулю.
        await Send(c, index, 2, sha: shaB);
        var own = Results(c).Last();
        Assert.That(own.Code + "/" + own.Reason, Is.EqualTo("NotRestartable/Running"),
            "с SHA B ответ по модулю B (работает), а не по остановленному модулю A под тем же номером");
        // Sequence 1 was refused as stale and did not count. High-water reaches 2 from the
        // accepted sequence 2, even though that intent was refused as Running.
        Assert.That(_s.Store.IntentHighWater(keyB), Is.EqualTo(2), "намерение дошло до store B");

        // Возврат к A: SHA описания B теперь устаревший.
        await _s.RequestSwitch(c, 2, home);
        _s.Tick(F2ProtocolStack.Now() + 3000L);
        Assert.That(_s.Key(c), Is.EqualTo(keyA));
        var revisionA = _s.Store.StateVersion(keyA);
        var nodeA = Node(keyA);
        before = Results(c).Length;

        // After returning home, B's SHA is the stale one. The check is symmetric in both
        // directions.
        await Send(c, index, 3, sha: shaB);
        var staleBack = Results(c).Skip(before).ToArray();
        Assert.Multiple(() =>
        {
            Assert.That(staleBack.Select(x => x.Code + "/" + x.Reason),
                Is.EqualTo(new[] { "NotRestartable/StaleDescriptor" }),
                "SHA описания B при контексте A — устаревшее");
            Assert.That(_s.Store.StateVersion(keyA), Is.EqualTo(revisionA), "store A не тронут");
            Assert.That(Node(keyA), Is.EqualTo(nodeA));
        });

        // Sequence 4 is new for A's store because none of the earlier sends in this test reached
        // A.
        await Send(c, index, 4, sha: shaA);
        Assert.That(Results(c).Last().Code, Is.EqualTo("Queued"),
            $"с SHA описания A — исполняется; причина отказа: {Results(c).Last().Reason}");
    }

    /// <summary>
    /// Раздутое сообщение намерения сверх предела отвергается до исполнения независимо от предела
    /// транспорта; то же намерение обычного размера исполняется.
    /// </summary>
    [Test]
    public async Task OversizedIntentRefusedBeforeExecutionIndependentOfTransportLimit()
    {
        // The transport limit is read from this environment variable. The old value is restored in
        // finally; a null saved value removes the variable again.
        const string key = "U2_WS_MAX_MESSAGE_BYTES";
        var saved = System.Environment.GetEnvironmentVariable(key);
        System.Environment.SetEnvironmentVariable(key, (1024 * 1024).ToString());
        try
        {
            var (c, runtimeKey, stopped, _) = await ConnectWithStoppedModule();
            // The relay is built only to confirm that the transport would allow 1 MiB. The padded
            // message is then fed directly to the processor, so any refusal comes from the
            // processor's own limit.
            using var relay = new WebSocketRelay(
                Microsoft.Extensions.Logging.Abstractions.NullLogger<WebSocketRelay>.Instance, _s.Udp);
            Assert.That(relay.EffectiveMaxMessageBytes, Is.EqualTo(1024 * 1024),
                "транспорт настроен на 1 МиБ");
            var revision = _s.Store.StateVersion(runtimeKey);
            var node = Node(runtimeKey);
            var highWater = _s.Store.IntentHighWater(runtimeKey);
            var message = new ClientMessageProto
            {
                ControlContext = c.ControlContext!.Clone(),
                F2RestartIntent = new F2RestartIntentProto
                {
                    ModuleIndex = Index(c, stopped),
                    Sequence = 1,
                    DescriptorSha256 = ByteString.CopyFrom(c.F2Descriptor!.Sha256),
                },
            };
            var small = message.ToByteArray();
            using (var oversized = new System.IO.MemoryStream())
            {
                oversized.Write(small, 0, small.Length);
                var output = new CodedOutputStream(oversized, leaveOpen: true);
                // Appends an unknown length-delimited field 4000 with 65,536 zero bytes. The
                // protobuf parser keeps it as an unknown field, so parsing succeeds while the byte
                // length grows.
                output.WriteTag(4000, WireFormat.WireType.LengthDelimited);
                output.WriteBytes(ByteString.CopyFrom(new byte[65536]));
                output.Flush();
                var padded = oversized.ToArray();
                var parsed = ClientMessageProto.Parser.ParseFrom(padded);
                // The padded size is at least the small message plus 65,536 bytes. The assertion
                // confirms that this exceeds MaxReliableMessageBytes rather than assuming it.
                Assert.That(padded.Length, Is.GreaterThan(F2WireLimits.MaxReliableMessageBytes),
                    $"сообщение больше предела: {padded.Length} Б");
                Assert.That(parsed.F2RestartIntent.Sequence, Is.EqualTo(1UL),
                    "разбор проходит, поля намерения действительны");
                Assert.That(parsed.ControlContext.Version, Is.EqualTo(c.ControlContext!.Version));

                await _s.Processor.ProcessMessage(padded, c.Endpoint);
                await _s.Processor.UpdateAsync();
                Assert.Multiple(() =>
                {
                    // The size refusal is silent and leaves no result, unlike the descriptor and
                    // index refusals.
                    Assert.That(Results(c), Is.Empty, "итога нет — намерение не исполнялось");
                    Assert.That(_s.Store.StateVersion(runtimeKey), Is.EqualTo(revision), "store не тронут");
                    Assert.That(Node(runtimeKey), Is.EqualTo(node));
                    Assert.That(_s.Store.IntentHighWater(runtimeKey), Is.EqualTo(highWater),
                        "high-water не вырос");
                });

                await _s.Processor.ProcessMessage(small, c.Endpoint);
                await _s.Processor.UpdateAsync();
                // Only one Queued appears. This shows that the oversized send produced no result
                // and did not use up sequence 1.
                Assert.That(Results(c).Select(r => r.Code), Is.EqualTo(new[] { "Queued" }),
                    "то же намерение обычного размера исполняется");
            }
        }
        finally
        {
            System.Environment.SetEnvironmentVariable(key, saved);
        }
    }

    /// <summary>Повтор номера намерения — итог Duplicate без второй постановки.</summary>
    [Test]
    public async Task DuplicateSequenceNoSecondSchedule()
    {
        var (c, key, stopped, _) = await ConnectWithStoppedModule();
        await Send(c, stopped, 1);
        var revision = _s.Store.StateVersion(key);
        var node = Node(key);

        // The same sequence is sent again. It is answered as Duplicate instead of being scheduled
        // a second time.
        await Send(c, stopped, 1);

        Assert.Multiple(() =>
        {
            Assert.That(Results(c).Select(r => r.Code), Is.EqualTo(new[] { "Queued", "Duplicate" }));
            Assert.That(_s.Store.StateVersion(key), Is.EqualTo(revision), "повтор номера ничего не меняет");
            Assert.That(Node(key), Is.EqualTo(node), "очередь и high-water — второй раз не меняются");
        });
    }

    /// <summary>Корабль без F2 — итог F2Disabled.</summary>
    [Test]
    public async Task NonF2ShipF2Disabled()
    {
        var (c, _, _, _) = await ConnectWithStoppedModule("none");
        // Index 0 is sent blind because there is no descriptor. The ship-level F2 check answers
        // before any module lookup.
        await Send(c, 0u, 1);
        Assert.That(Results(c).Select(r => r.Code), Is.EqualTo(new[] { F2RestartWire.F2Disabled }));
    }

    /// <summary>Каждый код итога доходит до клиента.</summary>
    [Test]
    public async Task AllCodesDelivered()
    {
        var (c, _, stopped, running) = await ConnectWithStoppedModule();

        // Trace: seq 1 is Queued (high-water 1). Seq 1 again is Duplicate (1). Seq 2 for the
        // already queued module is AlreadyArmed (2). Seq 3 for the running module is
        // NotRestartable/Running (3). Seq 4 with an unknown index is NotRestartable/UnknownModule
        // and stays at 3.
        await Send(c, stopped, 1);
        await Send(c, stopped, 1);
        await Send(c, stopped, 2);
        await Send(c, running, 3);
        await Send(c, (uint)c.F2Descriptor!.ModuleIds.Length, 4);
        // The maximum sequence number yields StaleContext. Take(5) below leaves its high-water
        // unchecked.
        await Send(c, stopped, ulong.MaxValue);

        var results = Results(c);
        Assert.Multiple(() =>
        {
            Assert.That(results.Select(r => r.Code),
                Is.EqualTo(new[] { "Queued", "Duplicate", "AlreadyArmed", "NotRestartable", "NotRestartable", "StaleContext" }));
            Assert.That(results[3].Reason, Is.EqualTo("Running"));
            Assert.That(results[4].Reason, Is.EqualTo("UnknownModule"));
            Assert.That(results.Where(r => r.Code != "NotRestartable").All(r => r.Reason == ""), Is.True,
                "причина — только у NotRestartable");
            // Refusals for a running module still advance high-water, while an unknown index does
            // not: 3 stays at 3 for the fifth result.
            Assert.That(results.Take(5).Select(r => r.IntentHighWater), Is.EqualTo(new ulong[] { 1, 1, 2, 3, 3 }),
                "high-water в каждом итоге");
        });
    }

    /// <summary>Постановка поднимает ревизию и high-water; панель остановленного модуля красная.</summary>
    [Test]
    public async Task QueuedChangesRevisionAndPanel()
    {
        var (c, key, stopped, _) = await ConnectWithStoppedModule();
        // The baseline is read after Flush, so that the +1 below can be attributed to the single
        // intent.
        await _s.Flush();
        var before = _s.Store.StateVersion(key);

        await Send(c, stopped, 1);

        Assert.That(_s.Store.StateVersion(key), Is.EqualTo(before + 1), "ревизия выросла на постановку");
        Assert.That(_s.Store.IntentHighWater(key), Is.EqualTo(1), "high-water store");
        // Single requires exactly one panel entry for the stopped module id in the readout taken
        // at the current time.
        var panel = _s.Store.Readout(key, F2ProtocolStack.Now(), 1UL).Modules.Single(m => m.ModuleId == stopped);
        Assert.That(panel.Square, Is.EqualTo(F2PanelColor.Red),
            "итог панели остановленного модуля — красный квадрат");
    }
}
