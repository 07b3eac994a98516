using System;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network
{
    /// <summary>
    /// The local player's identity as the server assigned it: client id, controlled entity id,
    /// hull id, the accepted speed of light C′ and the ship's TTX. Filled on ConnectionAccepted (and
    /// a fleet control change), moved on sector migration, cleared on reconnect.
    /// </summary>
    public sealed class LocalEntityResolver
    {
        public uint? LocalClientId { get; private set; }
        public uint? LocalEntityId { get; private set; }
        public bool IsResolved => LocalEntityId.HasValue;
        public string HullId { get; private set; }
        public float CPrimeMps { get; private set; }
        public ShipTtxProto ShipTtx { get; private set; }

        /// <summary>Raised with the local entity id each time it is (re)assigned.</summary>
        public event Action<uint> Resolved;
        public event Action Cleared;

        public void ApplyAccepted(ConnectionAcceptedProto accepted)
        {
            if (accepted == null) throw new ArgumentNullException(nameof(accepted));
            LocalClientId = accepted.ClientId;
            LocalEntityId = accepted.EntityId;
            HullId = string.IsNullOrEmpty(accepted.HullId) ? null : accepted.HullId;
            CPrimeMps = accepted.CPrimeMps;
            ShipTtx = accepted.ShipTtx;
            Resolved?.Invoke(accepted.EntityId);
        }

        /// <summary>The server moved the ship to a new sector under a new entity id.</summary>
        public void ApplySectorMigration(uint newEntityId)
        {
            LocalEntityId = newEntityId;
            Resolved?.Invoke(newEntityId);
        }

        /// <summary>A TTX update counts only for the local entity; it replaces the TTX object.</summary>
        public void ApplyShipTtxUpdate(ShipTtxUpdateProto update)
        {
            if (update == null || update.ShipTtx == null || !LocalEntityId.HasValue) return;
            if (update.EntityId != LocalEntityId.Value) return;
            ShipTtx = update.ShipTtx;
        }

        public void ClearForReconnect()
        {
            bool had = LocalClientId.HasValue || LocalEntityId.HasValue;
            LocalClientId = null;
            LocalEntityId = null;
            HullId = null;
            CPrimeMps = 0f;
            ShipTtx = null;
            if (had) Cleared?.Invoke();
        }
    }
}
