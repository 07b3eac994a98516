/*
 * Immutable description of the view a caller wants: prepared key, sector binding, session and
 * context generations, control version and controlled ship id. SkyV7PreparedViewSource compares
 * each of these against current state. The constructor rejects a null binding, session or ship id;
 * a null key is accepted but refused later in TryRead.
 */
using System;
using ALRALOR.Shared.Sky.V7.Delivery;

namespace ALRALOR.Game.SkyV7 {
    public sealed class SkyV7ViewRequest<TKey> where TKey : IEquatable<TKey> {
        public TKey Key { get; }
        public SkyV7Binding Binding { get; }
        public string SessionGeneration { get; }
        public int ContextGeneration { get; }
        public ulong ControlVersion { get; }
        public string ControlledShipId { get; }

        public SkyV7ViewRequest(TKey key, SkyV7Binding binding, string sessionGeneration, int contextGeneration,
                ulong controlVersion, string controlledShipId) {
            Key = key;
            Binding = binding ?? throw new ArgumentNullException("binding");
            SessionGeneration = sessionGeneration ?? throw new ArgumentNullException("sessionGeneration");
            ContextGeneration = contextGeneration;
            ControlVersion = controlVersion;
            ControlledShipId = controlledShipId ?? throw new ArgumentNullException("controlledShipId");
        }
    }
}
