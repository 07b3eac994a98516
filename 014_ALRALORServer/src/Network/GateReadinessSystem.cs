/*
 * Hands out unique connection identities, decides from the client's version whether a gate preview
 * must be acknowledged, and tracks per-player gate warmup. Identities are loopback endpoints built
 * from an atomically advanced counter that only grows. Tick visits each accepted connection and
 * each gate of the player's sector. It keeps the player's gateReadiness dictionary in step with
 * distance and route state, sends the destination sector preview, and marks the session dirty on
 * every change. TryAcknowledgePreview is the client-driven path that sets the acknowledgement
 * flag. When an ack is required, Tick waits for that flag before it promotes a Warming entry to
 * Ready.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using Entitas;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using ALRALOR.ServerPerimeter;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Network;
using ALRALOR.Shared.Proto;
using GalaxyEdgeFact = ALRALOR.Server.GalaxyEdge;

namespace ALRALOR.Server.Network
{
    /// <summary>Ключ объекта снимка: пара (вид, id). Равенство — по обоим полям, поэтому объекты разных видов
    /// с одинаковым id различаются.</summary>
    internal readonly record struct SnapshotObjectKey(SnapshotObjectKind Kind, uint Id);

    /// <summary>Переданный клиенту объект снимка с тиком его первой отправки.</summary>
    internal readonly record struct SnapshotDeparture(SnapshotObjectKey Key, ulong FirstSentTick);

    /// <summary>Выдатчик личностей соединений: каждая следующая — адрес 127.x.y.z и порт выше базового,
    /// без повторного использования. Выдача — атомарный захват очередного индекса.</summary>
    internal sealed class ConnectionIdAllocator
    {
        /// <summary>Число адресов 127.x.y.z, кодируемых тремя младшими октетами.</summary>
        private const int MaxAddressIndex = 16_777_215;
        private const byte LoopbackFirstOctet = 127;
        private const int MaxPort = 65535;
        private readonly int _basePort;
        private readonly int _portsPerGeneration;
        /// <summary>
        /// Total number of identities: addresses times ports per address. It is computed in long,
        /// because 16,777,215 × 15,535 (base port 50000) does not fit in an int.
        /// </summary>
        private readonly long _capacity;
        /// <summary>
        /// Index of the next identity to hand out. Only the CAS loop in TryAllocate and the test
        /// setter change it, so identities are never reissued.
        /// </summary>
        private long _nextIndex;
        /// <summary>
        /// Counts Release calls only; allocation never reads it.
        /// </summary>
        private long _releasedCount;

        internal ConnectionIdAllocator(int basePort)
        {
            // A base port of 65535 is rejected because no port lies above it. The highest accepted
            // base, 65534, leaves one port per address.
            if (basePort is < 0 or >= MaxPort)
                throw new ArgumentOutOfRangeException(nameof(basePort), basePort,
                    "базовый порт идентичностей обязан лежать внутри диапазона портов — иначе выдавать нечего");
            _basePort = basePort;
            _portsPerGeneration = MaxPort - basePort;
            _capacity = (long)MaxAddressIndex * _portsPerGeneration;
        }

        internal bool TryAllocate([MaybeNullWhen(false)] out IPEndPoint connectionId)
        {
            long current;
            do
            {
                // Optimistic loop: read the index and stop if the pool is exhausted; otherwise try
                // to claim it. If another thread advanced the index meanwhile, the CAS fails and
                // the loop rereads. Each index therefore goes to a single caller.
                current = Volatile.Read(ref _nextIndex);
                if (current >= _capacity)
                {
                    connectionId = null;
                    return false;
                }
            } while (Interlocked.CompareExchange(ref _nextIndex, current + 1, current) != current);

            connectionId = BuildIdentity(current);
            return true;
        }

        private IPEndPoint BuildIdentity(long index)
        {
            long generation = index / _portsPerGeneration;
            int slot = (int)(index % _portsPerGeneration);
            int addressIndex = (int)generation + 1; // значения 127.0.0.0 (addressIndex 0) не возникает: addressIndex ≥ 1
            // The three low octets hold addressIndex big-endian. The last valid index gives
            // addressIndex 16,777,215, which still fits in 24 bits, so the byte casts lose
            // nothing.
            var address = new IPAddress(new[]
            {
                LoopbackFirstOctet,
                (byte)(addressIndex >> 16), (byte)(addressIndex >> 8), (byte)addressIndex,
            });
            // Slot runs from 0 to _portsPerGeneration − 1, so the port ends exactly at 65535.
            return new IPEndPoint(address, _basePort + 1 + slot); // порт диапазона _basePort+1..0xFFFF — ни одного портового конфликта с базой
        }

        internal void Release(IPEndPoint connectionId)
        {
            if (connectionId is null) return;
            // Releasing only counts the return; the endpoint is not made available again. A null
            // argument is ignored.
            Interlocked.Increment(ref _releasedCount);
        }

        /// <summary>Пул исчерпан. Счётчик выдач монотонно растёт — повторного использования нет.</summary>
        internal bool IsExhausted => Volatile.Read(ref _nextIndex) >= _capacity;

        /// <summary>Сколько личностей было возвращено через Release.</summary>
        internal long ReleasedCountForTest => Interlocked.Read(ref _releasedCount);

        /// <summary>Тестовый сдвиг счётчика к произвольной позиции диапазона — проверка поведения у исчерпания.
        /// Значение срезается по [0, capacity].</summary>
        internal void SetNextForTest(long index) =>
            Interlocked.Exchange(ref _nextIndex, Math.Clamp(index, 0, _capacity));

        internal long CapacityForTest => _capacity;
        internal int PortsPerGenerationForTest => _portsPerGeneration;
        internal int BasePortForTest => _basePort;
    }

    /// <summary>Политика ack-обязательства Gate-превью. Версия клиента — три целых составляющих;
    /// суффикс после '-' отбрасывается.</summary>
    internal static class GatePreviewAckPolicy
    {
        /// <summary>Минимальная версия клиента с поддержкой прогрева Gate.</summary>
        internal const string MinimumAckClientVersion = "0.27.3";

        private static readonly (int Major, int Minor, int Patch) MinimumVersion = (0, 27, 3);

        internal static bool TryParseClientVersion(string? raw, out (int Major, int Minor, int Patch) version)
        {
            version = default;
            if (string.IsNullOrEmpty(raw)) return false;
            int separator = raw.IndexOf('-');
            var release = (separator >= 0 ? raw[..separator] : raw)
                .Split('.', StringSplitOptions.None);
            if (release.Length != 3) return false;
            if (!int.TryParse(release[0], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int major)
                || !int.TryParse(release[1], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int minor)
                || !int.TryParse(release[2], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int patch))
                return false;
            version = (major, minor, patch);
            return true;
        }

        /// <summary>Ack обязателен только при включённом флаге и версии клиента ≥ порога;
        /// неразборчивая или отсутствующая версия — legacy-путь без ack.</summary>
        internal static bool IsAckRequired(bool switchEnabled, string? clientVersion)
        {
            if (!switchEnabled || !TryParseClientVersion(clientVersion, out var version)) return false;
            // Tuple comparison is lexicographic over Major, Minor, Patch. (0, 28, 0) and (1, 0, 0)
            // pass; (0, 27, 2) fails.
            return version.CompareTo(MinimumVersion) >= 0;
        }
    }

    /// <summary>Прогрев ворот: игрок в полосе прогрева получает запись Warming и превью сектора назначения;
    /// по истечении срока (а при обязательном ack — после подтверждения превью) запись становится Ready.
    /// При выходе за полосу с запасом или закрытом маршруте запись снимается.</summary>
    internal sealed class GateReadinessSystem
    {
        internal const double WarmupDurationMs = 2_000.0;
        internal const double PersonalWarmupDurationMs = 2_400.0;
        internal const float CooldownRangeFactor = 1.25f;
        internal const float WarmupSafetyMarginSec = 3f;

        /// <summary>Бюджет размера превью; превышение только отмечается предупреждением в журнале.</summary>
        internal const int PreviewSizeBudgetBytes = 2_048;

        private readonly ILogger _logger;
        private readonly GameWorldManager _manager;
        private readonly ConnectionManager _connectionManager;
        private readonly bool _gatesAllOpen;
        private readonly WorldSnapshotInitialSyncGate _sectorConfigGate;
        /// <summary>
        /// Receives the client id and the serialized ServerMessageProto bytes of the preview.
        /// </summary>
        private readonly Action<uint, byte[]> _dispatchPreview;
        /// <summary>
        /// Optional. When it is absent, ControlContextWire.Ordinary is given null.
        /// </summary>
        private readonly Func<uint, ControlContextProto>? _previewContextProvider;

        /// <summary>
        /// Jump point entities per sector id, filled lazily by JumpPointsOf and never cleared.
        /// </summary>
        private readonly Dictionary<int, GameEntity[]> _jumpPointsBySector = new();
        private readonly double _warmupDurationMs;

        public GateReadinessSystem(
            ILogger logger,
            GameWorldManager manager,
            ConnectionManager connectionManager,
            bool gatesAllOpen,
            WorldSnapshotInitialSyncGate sectorConfigGate,
            Action<uint, byte[]> dispatchPreview,
            double warmupDurationMs,
            Func<uint, ControlContextProto>? previewContextProvider = null)
        {
            // Written as !(x > 0) so that NaN, which fails every comparison, is rejected along
            // with zero and negatives. IsInfinity then rejects positive infinity.
            if (!(warmupDurationMs > 0) || double.IsInfinity(warmupDurationMs))
                throw new ArgumentOutOfRangeException(nameof(warmupDurationMs), warmupDurationMs,
                    "Срок прогрева Ворот обязан быть конечным положительным числом миллисекунд.");
            _logger = logger;
            _manager = manager;
            _connectionManager = connectionManager;
            _gatesAllOpen = gatesAllOpen;
            _sectorConfigGate = sectorConfigGate;
            _dispatchPreview = dispatchPreview;
            _previewContextProvider = previewContextProvider;
            _warmupDurationMs = warmupDurationMs;
        }

        internal double WarmupDurationMsForTest => _warmupDurationMs;

        /// <summary>Полоса дальности прогрева: не меньше удвоенного радиуса активации ворот
        /// и 0.99 × пяти световых секунд.</summary>
        internal static float WarmupRange_m(JumpPointComponent jp, GameWorld world)
        {
            // Example: with SpeedOfLight 300 and ActivationRange_m 1000, fiveLs is 1485 and the
            // range is max(2000, 1485) = 2000.
            float fiveLs = 0.99f * world.SpeedOfLight * 5f;
            return MathF.Max(2f * jp.ActivationRange_m, fiveLs);
        }

        /// <summary>Шаг согласования: каждый принятый игрок проверяется против всех ворот своего сектора.</summary>
        public void Tick(double serverNowMs)
        {
            foreach (var connection in _connectionManager.GetAllConnections())
            {
                if (!connection.IsAccepted) continue;
                if (!connection.EntityId.HasValue) continue;
                // Sector 0 means the start sector. TryAcknowledgePreview resolves the sector the
                // same way, so both methods read the same world and the same entry.
                int playerSectorId = connection.SectorId != 0 ? connection.SectorId : _manager.StartSectorId;
                var playerWorld = _manager.GetWorld(playerSectorId);
                // The connection's EntityId is one above the id passed to GetEntityById: EntityId
                // 1 looks up entity 0.
                var playerEntity = playerWorld.GetEntityById((int)connection.EntityId.Value - 1);
                // Players without a transform are skipped, and their existing entries stay as they
                // are.
                if (playerEntity == null || !playerEntity.hasTransform2D) continue;
                Vector2 position = playerEntity.transform2D.Position;
                IReadOnlyList<GameEntity> gateCache = JumpPointsOf(playerSectorId, playerWorld);
                foreach (var jpEntity in gateCache)
                {
                    JumpPointComponent jp = jpEntity.jumpPoint;
                    // Закрытый маршрут снимает готовность до проверки дальности.
                    if (!GateRouteGuard.IsRouteOpen(jp, _gatesAllOpen, _manager.Router, playerSectorId, out GalaxyEdgeFact edge))
                    {
                        CoolDown(playerEntity, jp.JumpPointId, connection.ClientId);
                        continue;
                    }
                    float warmupRange = WarmupRange_m(jp, playerWorld);
                    float distance = (position - jp.Position).Magnitude;
                    GateReadinessEntry? entry = null;
                    if (playerEntity.hasGateReadiness)
                        playerEntity.gateReadiness.ByJumpPointId.TryGetValue(jp.JumpPointId, out entry);
                    // An entry is created only within the warmup range. Being farther away with no
                    // entry needs no action.
                    if (entry == null)
                    {
                        if (distance > warmupRange) continue;
                        if (!playerEntity.hasGateReadiness)
                            playerEntity.AddGateReadiness(new Dictionary<int, GateReadinessEntry>());
                        var fresh = new GateReadinessEntry
                        {
                            State = GateReadinessState.Warming,
                            WarmingStartedMs = serverNowMs,
                        };
                        playerEntity.gateReadiness.ByJumpPointId[jp.JumpPointId] = fresh;
                        playerEntity.MarkPlayerSessionDirty();
                        _logger.LogDebug("Gate warmup start: client {ClientId}, сектор {SectorId}, ворота {JumpPointId}",
                            connection.ClientId, playerSectorId, jp.JumpPointId);
                        DispatchPreview(connection.ClientId, jp.JumpPointId, edge, fresh);
                    }
                    else
                    {
                        // Hysteresis: with a range of 2000 m, an entry is created at 2000 m or
                        // less but removed only beyond 2500 m. Between the two, it keeps its
                        // state.
                        if (distance > CooldownRangeFactor * warmupRange)
                        {
                            CoolDown(playerEntity, jp.JumpPointId, connection.ClientId);
                            continue;
                        }
                        // All three conditions must hold. When an ack is required, the entry stays
                        // Warming past the warmup duration until TryAcknowledgePreview sets
                        // PreviewAcknowledged.
                        if (entry.State == GateReadinessState.Warming
                            && serverNowMs - entry.WarmingStartedMs >= _warmupDurationMs
                            && (!connection.RequiresGatePreviewAck || entry.PreviewAcknowledged))
                        {
                            entry.State = GateReadinessState.Ready;
                            playerEntity.MarkPlayerSessionDirty();
                            _logger.LogDebug("Gate ready: client {ClientId}, сектор {SectorId}, ворота {JumpPointId}",
                                connection.ClientId, playerSectorId, jp.JumpPointId);
                            // The Ready transition sends the preview a second time, after the one
                            // sent at warmup start.
                            DispatchPreview(connection.ClientId, jp.JumpPointId, edge, entry);
                        }
                        else if (entry.State == GateReadinessState.Warming && !entry.PreviewDispatched)
                        {
                            // Retries on each later tick when an earlier DispatchPreview returned
                            // early without setting PreviewDispatched.
                            DispatchPreview(connection.ClientId, jp.JumpPointId, edge, entry);
                        }
                    }
                }
            }
        }

        /// <summary>Готовность ворот для игрока — наличие записи в состоянии Ready.</summary>
        public bool IsReady(GameEntity playerEntity, int jumpPointId)
        {
            return playerEntity.hasGateReadiness
                && playerEntity.gateReadiness.ByJumpPointId.TryGetValue(jumpPointId, out var entry)
                && entry.State == GateReadinessState.Ready;
        }

        /// <summary>Подтверждение клиентом получения превью сектора назначения. Принимается только для принятого
        /// соединения с обязательным ack, известных ворот с открытым маршрутом, совпадающим сектором назначения
        /// и существующей записью прогрева; иначе возвращается причина отказа.</summary>
        public bool TryAcknowledgePreview(
            ClientConnection connection,
            int jumpPointId,
            int destinationSectorId,
            out string rejectReason)
        {
            // The order of these checks fixes which reason a caller gets when several conditions
            // fail at once.
            if (!connection.IsAccepted || !connection.EntityId.HasValue)
            {
                rejectReason = "unresolved_client";
                return false;
            }
            if (!connection.RequiresGatePreviewAck)
            {
                rejectReason = "ack_not_required";
                return false;
            }
            int playerSectorId = connection.SectorId != 0 ? connection.SectorId : _manager.StartSectorId;
            var world = _manager.GetWorld(playerSectorId);
            var playerEntity = world.GetEntityById((int)connection.EntityId.Value - 1);
            if (playerEntity == null)
            {
                rejectReason = "unresolved_client";
                return false;
            }
            // Linear search over the cached gates of the player's sector. An id from another
            // sector is reported as unknown_jump_point.
            GameEntity? jump = null;
            foreach (var candidate in JumpPointsOf(playerSectorId, world))
                if (candidate.jumpPoint.JumpPointId == jumpPointId) { jump = candidate; break; }
            if (jump == null)
            {
                rejectReason = "unknown_jump_point";
                return false;
            }
            if (!GateRouteGuard.IsRouteOpen(jump.jumpPoint, _gatesAllOpen, _manager.Router, playerSectorId, out GalaxyEdgeFact edge))
            {
                rejectReason = "route_closed";
                return false;
            }
            // The client names the sector it received the preview for. An ack naming any sector
            // other than the current edge's target is refused.
            if (edge.ToSectorId != destinationSectorId)
            {
                rejectReason = "destination_mismatch";
                return false;
            }
            if (!playerEntity.hasGateReadiness
                || !playerEntity.gateReadiness.ByJumpPointId.TryGetValue(jumpPointId, out var entry))
            {
                rejectReason = "no_warming_entry";
                return false;
            }
            rejectReason = string.Empty;
            // A repeated ack, or an ack after Ready, succeeds without changing state or logging.
            // An accepted ack does not mark the session dirty.
            if (entry.PreviewAcknowledged || entry.State == GateReadinessState.Ready)
                return true;
            // Tick reads this flag in its Warming-to-Ready condition.
            entry.PreviewAcknowledged = true;
            _logger.LogDebug("Gate preview acknowledged: client {ClientId}, сектор {SectorId}, ворота {JumpPointId}, сосед {DestinationSectorId}",
                connection.ClientId, playerSectorId, jumpPointId, destinationSectorId);
            return true;
        }

        /// <summary>Снимает запись прогрева ворот и помечает сессию игрока изменённой.</summary>
        private void CoolDown(GameEntity entity, int jumpPointId, uint clientId)
        {
            if (!entity.hasGateReadiness) return;
            // Remove returns false when no entry exists, so nothing is marked or logged. This
            // keeps repeated calls on a closed route quiet.
            if (entity.gateReadiness.ByJumpPointId.Remove(jumpPointId))
            {
                entity.MarkPlayerSessionDirty();
                _logger.LogDebug("Gate cooldown: client {ClientId}, ворота {JumpPointId}", clientId, jumpPointId);
            }
        }

        private void DispatchPreview(uint clientId, int viaJumpPointId, GalaxyEdgeFact edge, GateReadinessEntry entry)
        {
            // The preview describes the edge's target sector, not the player's own sector.
            var destinationWorld = _manager.GetWorld(edge.ToSectorId);
            var destinationContext = destinationWorld.Context;
            var snapshot = _sectorConfigGate.BuildSectorConfigSnapshot(destinationContext);
            // Returning here leaves PreviewDispatched false, so Tick retries on the next tick
            // while the entry is Warming.
            if (snapshot == null) return;
            ServerMessageProto message;
            byte[] payload;
            try
            {
                message = new ServerMessageProto
                {
                    SectorPreview = ContextEnvironmentWire.BuildPreview(
                        edge.ToSectorId, viaJumpPointId, snapshot,
                        destinationWorld.TimeBinding, destinationWorld.Environment),
                };
            }
            catch (ArgumentException ex)
            {
                // A refused build is only logged. The entry stays undispatched and is retried by
                // Tick.
                _logger.LogWarning(ex,
                    "Environment preview refused for sector {SectorId}", edge.ToSectorId);
                return;
            }
            message.ControlContext = ControlContextWire.Ordinary(
                _previewContextProvider?.Invoke(clientId));
            // The assembled envelope, control context included, must pass validation before it is
            // serialized.
            if (!ContextEnvironmentWire.TryValidatePreview(message))
            {
                _logger.LogWarning(
                    "Environment preview envelope refused for sector {SectorId}", edge.ToSectorId);
                return;
            }
            payload = message.ToByteArray();
            // Превышение бюджета размера только журналируется — превью всё равно отправляется.
            if (payload.Length > PreviewSizeBudgetBytes)
                _logger.LogWarning(
                    "Sector preview over budget: {Size} Б > PreviewSizeBudgetBytes {Budget} (client {ClientId}, ворота {JumpPointId}, сосед {SectorId})",
                    payload.Length, PreviewSizeBudgetBytes, clientId, viaJumpPointId, edge.ToSectorId);
            // Set only after every check has passed, just before the bytes are handed to the
            // delegate.
            entry.PreviewDispatched = true;
            _dispatchPreview(clientId, payload);
            _logger.LogDebug("Sector preview sent: client {ClientId}, ворота {JumpPointId}, сосед {SectorId}",
                clientId, viaJumpPointId, edge.ToSectorId);
        }

        // JumpPoint-сущности сектора выбираются при первом обращении и кэшируются по сектору.
        private GameEntity[] JumpPointsOf(int sectorId, GameWorld world)
        {
            // The cache key is the sector id alone. The world argument is read only on the first
            // call for a sector, and later calls return the same array.
            if (!_jumpPointsBySector.TryGetValue(sectorId, out var jumps))
            {
                jumps = world.Context.GetEntities(GameMatcher.JumpPoint);
                _jumpPointsBySector[sectorId] = jumps;
            }
            return jumps;
        }
    }
}
