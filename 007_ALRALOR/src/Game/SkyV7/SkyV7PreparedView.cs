/*
 * Immutable pairing of a ready cell, the request it satisfied and the confirmed input; Resource
 * and Binding read through to the cell and the request. StarsInBackground is constant true, and
 * only same-assembly code can construct one.
 */
using System;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;

namespace ALRALOR.Game.SkyV7 {
    public sealed class SkyV7PreparedView<TKey, TResource> where TKey : IEquatable<TKey> where TResource : class {
        public SkyV7ReadyCell<TKey, TResource> Cell { get; }
        public TResource Resource { get { return Cell.Resource; } }
        public SkyV7ViewRequest<TKey> Request { get; }
        public SkyV7Binding Binding { get { return Request.Binding; } }
        public SkyV7Input Input { get; }
        public bool StarsInBackground { get { return true; } }

        internal SkyV7PreparedView(SkyV7ReadyCell<TKey, TResource> cell, SkyV7ViewRequest<TKey> request, SkyV7Input input) {
            Cell = cell;
            Request = request;
            Input = input;
        }
    }
}
