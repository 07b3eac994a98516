using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ALRALOR.Shared.ECS;
using ALRALOR.Shared.ECS.Systems;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Network.Transport;
using ALRALOR.Shared.Proto;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Server.Network
{
    public partial class MessageProcessor
    {
        /// <summary>
        /// Свежий полный контекст клиенту, чей сектор изменился без смены штампа (запуск проекта
        /// восстановления включил ворота или станцию); цикл сервера зовёт это перед снимками.
        /// </summary>
        internal void SendContextConfigIfRearmed(ALRALOR.Shared.Network.ClientConnection connection)
        {
            if (_gate.ConsumeRearm(connection.ClientId))
            {
                RearmContextConfig(connection.ClientId);
                SendContextConfig(connection);
            }
        }

        /// <summary>
        /// Рукопожатие клиента: проверка протокола и транспорта, сущность игрока (или повтор
        /// принятия для уже принятого соединения), сессия, стартовая посылка общего мира,
        /// восстановление позы и навигации, парк и управляющий контекст, ConnectionAccepted.
        /// </summary>
        private async Task HandleConnectionRequest(ConnectionRequestProto request, IPEndPoint endpoint)
        {
            if (request.ProtocolVersion < PROTOCOL_VERSION)
            {
                await SendDisconnectAsync(endpoint, "protocol_too_old");
                return;
            }
            if (request.ProtocolVersion > PROTOCOL_VERSION)
            {
                await SendDisconnectAsync(endpoint, "protocol_too_new");
                return;
            }
            // Мир с F2 обслуживает владельца только через WebSocket: UDP-снимок не вмещает его блоки.
            if (HostsF2Protocol()
                && (!string.Equals(request.TransportType, Transports.WebSocket, StringComparison.OrdinalIgnoreCase)
                    || WebSocketRelay.ShouldApplyMtuCap(endpoint)))
            {
                await SendDisconnectAsync(endpoint, "f2_transport_unsupported");
                return;
            }

            var serverNowMs = (double)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Демо-небо идёт только по надёжному каналу (WebSocket), что бы ни заявил клиент.
            var demoSky = request.RequestDemoSkyInputs && !WebSocketRelay.ShouldApplyMtuCap(endpoint);
            var existing = _connectionManager.GetClient(endpoint);
            if (existing is { IsAccepted: true, EntityId: { } existingId })
            {
                // Повторное рукопожатие того же соединения: сессия сохраняется, клиент получает
                // принятие и конфиг заново.
                existing.UpdateLastSeen();
                // The new request may come from another client build, so the per-version policies
                // are computed again.
                existing.RequiresGatePreviewAck = GatePreviewAckPolicy.IsAckRequired(_gateReadinessRequiresClientAck, request.Version);
                existing.FleetSkyPrepareNegotiated = request.FleetSkyPrepare;
                var existingEntity = ResolveWorld(existing).GetEntityById(checked((int)existingId) - 1);
                if (existingEntity != null)
                {
                    // Клиент начинает заново: каденция снимков сессии тоже (первый снимок — сразу).
                    ResolveSystems(existing).Cadence.OnEntityRemoved(existingEntity.creationIndex);
                    // ...и весь начальный обмен: полный контекст и первая синхронизация сектора.
                    _gate.RearmForSectorChange(existing.ClientId);
                    ResolveSystems(existing).Lifecycle.OnConnectionAccepted(
                        existingEntity, existing.PlayerName, existingEntity.shipConfig.Config, serverNowMs);
                    await SendConnectionAcceptedAsync(existing, endpoint, demoSky, isRetry: true);
                    return;
                }
            }

            var connection = _connectionManager.UpdateClient(endpoint);
            connection.PlayerName = string.IsNullOrWhiteSpace(request.PlayerName) ? "Pilot" : request.PlayerName.Trim();
            connection.RequiresGatePreviewAck = GatePreviewAckPolicy.IsAckRequired(_gateReadinessRequiresClientAck, request.Version);
            connection.FleetSkyPrepareNegotiated = request.FleetSkyPrepare;

            // Принятое соединение без сущности (grace после её уничтожения) пересоздаётся в своём
            // секторе. Иначе сохранённая поза выбирает сектор появления; без неё — стартовый мир.
            var recreateSector = existing is { IsAccepted: true, EntityId: null } && _worldManager != null
                && _worldManager.Worlds.ContainsKey(existing.SectorId) ? existing.SectorId : (int?)null;
            var pose = recreateSector == null ? ResolveRestorePose() : null;
            var world = recreateSector is { } keptSector ? _worldManager!.GetWorld(keptSector)
                : pose != null && _worldManager != null ? _worldManager.GetWorld(pose.SectorId) : (_worldManager?.StartWorld ?? _gameWorld);
            var sectorId = world.LocationConfig.Sector?.SectorId ?? 0;
            var seedFleet = _playerSessionSeedProvider?.Invoke()?.Fleet;
            var seedActive = seedFleet?.Ships.FirstOrDefault(ship => ship.ShipInstanceId == seedFleet.ActiveShipInstanceId);
            ShipConfig? hull = seedActive != null && ShipCatalog.TryGet(seedActive.HullId, out var seededHull) ? seededHull : null;

            var entity = world.CreatePlayerEntity(connection.ClientId, hull);
            connection.EntityId = checked((uint)(entity.creationIndex + 1));
            connection.SectorId = sectorId;
            try
            {
                if (pose != null) ApplyRestoredPose(world, entity, pose);
                var systems = ResolveSystems(connection);
                systems.Lifecycle.OnConnectionAccepted(entity, connection.PlayerName, entity.shipConfig.Config, serverNowMs);
                _restorationProjectsInitializer?.OnConnectionAccepted(entity);
                // Новый пилот общего мира получает стартовую посылку, если слот контракта свободен
                // (кроме отладочного сервера с перезапуском мира: U2_ALLOW_RESTART).
                if (!_isPersonalProfile && !_allowRestart && existing == null && !entity.hasActiveContract && _offerCatalog.StarterParcel is { } parcel
                    && systems.ContractLifecycle.Accept(entity, MakeStarterParcelCard(parcel, serverNowMs), serverNowMs))
                    DefaultNavigationTarget.Apply(entity, _isPersonalProfile);
                RestoreNavigation(entity);
                InitializeOwnedFleet(connection, world, entity, serverNowMs);
            }
            catch (Exception ex) when (ex is F2AdmissionRefusedException or FieldValidationException
                or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                _logger.LogError(ex, "Handshake refused for {Endpoint}", endpoint);
                ReleaseF2Generation(connection, world, entity);
                entity.Destroy();
                _connectionManager.RemoveConnection(endpoint);
                OnConnectionCleanup(connection.ClientId);
                await SendDisconnectAsync(endpoint, ex is FieldValidationException ? "environment_invalid" : "admission_refused");
                return;
            }

            connection.IsAccepted = true;
            // The connection outlived its entity: the client needs the initial sync and the
            // context config of the new entity again.
            if (existing != null) _gate.RearmForSectorChange(connection.ClientId);
            entity.MarkPlayerSessionDirty();
            await SendConnectionAcceptedAsync(connection, endpoint, demoSky);
            SendF2Descriptor(connection);
        }
    }
}
