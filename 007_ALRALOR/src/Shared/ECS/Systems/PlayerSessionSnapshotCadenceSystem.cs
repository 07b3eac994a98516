/*
 * Decides per player entity whether to serialize and dispatch a PlayerSessionSnapshot, remembering
 * per entity the last send time and the wear revision that send carried. Both dictionaries are
 * keyed by creationIndex and cleared for an entity only through OnEntityRemoved. Each optional
 * provider feeds an extra section into the snapshot and may be null, in which case it is skipped.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.ECS.Serialization;
using ALRALOR.Shared.Paint;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Отправляет PlayerSessionSnapshot игроку, если сущность помечена dirty, сменилась ревизия износа
    /// или с прошлой отправки прошло не меньше <see cref="KeepaliveMs"/>.
    /// </summary>
    public sealed class PlayerSessionSnapshotCadenceSystem
    {
        public const double KeepaliveMs = 5_000d;

        private readonly System.Action<uint, byte[]> _dispatch;
        private readonly Func<GameEntity, WorldDirectoryProto> _worldDirectory;
        private readonly F2GameAdapterOptions _f2;
        private readonly Func<GameEntity, InsurancePreviewProto> _insurancePreview;
        private readonly Func<GameEntity, LivingPaintShipState> _shipWearState;
        private readonly Func<GameEntity, StationAddress, ContractRouteHint?> _contractRoute;
        private readonly Dictionary<int, double> _lastEmissionMs = new();
        private readonly Dictionary<int, ulong> _lastWearRevision = new();

        public PlayerSessionSnapshotCadenceSystem(
            System.Action<uint, byte[]> dispatch,
            Func<GameEntity, WorldDirectoryProto> worldDirectory = null,
            Func<GameEntity, LivingPaintShipState> shipWearState = null,
            Func<GameEntity, StationAddress, ContractRouteHint?> contractRoute = null,
            F2GameAdapterOptions f2 = null,
            Func<GameEntity, InsurancePreviewProto> insurancePreview = null)
        {
            _dispatch = dispatch ?? throw new ArgumentNullException(nameof(dispatch));
            _worldDirectory = worldDirectory;
            _shipWearState = shipWearState;
            _contractRoute = contractRoute;
            _f2 = f2;
            _insurancePreview = insurancePreview;
        }

        /// <returns>true, если в этот вызов был реально отправлен PlayerSessionSnapshot.</returns>
        public bool EmitForPlayer(GameEntity player, double serverNowMs = 0)
        {
            if (player is null) return false;
            if (!player.hasPlayerOwned) return false;

            // The connection ID handed to dispatch is the player ID cast to uint.
            uint connId = (uint)player.playerOwned.PlayerId;
            bool dirty = player.hasIsPlayerSessionDirty;
            int key = player.creationIndex;

            // With no earlier record the heartbeat fires, so the first call for an entity always
            // sends; a last send at 10000 ms fires again at 15000 ms but not at 14999. Callers
            // that leave serverNowMs at 0 get no heartbeat after the first send.
            bool periodicHeartbeat = !_lastEmissionMs.TryGetValue(key, out var lastMs)
                || serverNowMs - lastMs >= KeepaliveMs;
            var wearState = _shipWearState?.Invoke(player);
            ulong wearRevision = wearState?.Revision ?? 0;
            // A wear change counts only against a previously recorded revision; without a wear
            // provider the revision stays 0 and never changes.
            bool wearChanged = _lastWearRevision.TryGetValue(key, out var lastRevision)
                && lastRevision != wearRevision;
            if (!dirty && !periodicHeartbeat && !wearChanged)
                return false;

            var bytes = WrapAndSerialize(PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                player, _worldDirectory?.Invoke(player), wearState,
                _contractRoute == null
                    ? null
                    : new Func<StationAddress, ContractRouteHint?>(destination => _contractRoute(player, destination)),
                _f2, (long)serverNowMs, _insurancePreview?.Invoke(player)));
            // Dispatch precedes all bookkeeping; if serialization or dispatch throws, the dirty
            // flag and both records stay as they were and the next call retries.
            _dispatch(connId, bytes);
            if (dirty) player.RemoveIsPlayerSessionDirty();
            _lastEmissionMs[key] = serverNowMs;
            _lastWearRevision[key] = wearRevision;
            return true;
        }

        /// <summary>
        /// Забывает состояние каденции удалённой сущности, чтобы словари не копили ключи.</summary>
        public void OnEntityRemoved(int entityCreationIndex)
        {
            _lastEmissionMs.Remove(entityCreationIndex);
            _lastWearRevision.Remove(entityCreationIndex);
        }

        internal bool HasEmittedFor(int entityCreationIndex) => _lastEmissionMs.ContainsKey(entityCreationIndex);
        internal double? LastEmissionMs(int entityCreationIndex)
            => _lastEmissionMs.TryGetValue(entityCreationIndex, out var value) ? value : null;

        /// <summary>
        /// Places the snapshot in the PlayerSessionSnapshot field of a ServerMessageProto envelope
        /// and encodes it with protobuf.
        /// </summary>
        public static byte[] WrapAndSerialize(PlayerSessionSnapshotProto snapshot)
            => new ServerMessageProto { PlayerSessionSnapshot = snapshot }.ToByteArray();
    }
}
