/*
 * Hands out pinned leases on prepared GPU views only while session, context, control fence,
 * confirmed recipe binding, key hash, generator version and ready cell all agree with the request.
 * TryAcquire reads, pins through the access object, then rereads and requires the same cell and an
 * unchanged epoch. A lease repeats that check each time its view is asked for and disposes itself
 * on any mismatch. Invalidate bumps the epoch and disposes every outstanding lease; Dispose does
 * this once and makes all later reads fail.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;

namespace ALRALOR.Game.SkyV7 {
    // Hands out views only while the recipe, control context and resident GPU
    // resource still agree with the request; each view holds a resource pin.
    public sealed class SkyV7PreparedViewSource<TKey, TResource> : IDisposable where TKey : IEquatable<TKey> where TResource : class {
        /// <summary>
        /// Ready cells with an index at or above this bound are refused in TryRead.
        /// </summary>
        const int MaximumCells = 4;
        readonly SkyV7RecipeStore recipes;
        readonly ControlContextFence control;
        readonly ISkyV7PreparedViewAccess<TKey, TResource> access;
        bool disposed;
        /// <summary>
        /// Incremented by Invalidate. Leases and acquisitions in flight compare it with their
        /// captured value, so anything begun before an invalidation is refused.
        /// </summary>
        long epoch;
        readonly List<Lease> leases = new List<Lease>();

        public SkyV7PreparedViewSource(SkyV7RecipeStore recipes, ControlContextFence control, ISkyV7PreparedViewAccess<TKey, TResource> access) {
            this.recipes = recipes ?? throw new ArgumentNullException("recipes");
            this.control = control ?? throw new ArgumentNullException("control");
            this.access = access ?? throw new ArgumentNullException("access");
        }

        public bool TryAcquire(SkyV7ViewRequest<TKey> request, out Lease lease) {
            lease = null;
            if (request == null) throw new ArgumentNullException("request");
            // Captured before any read, so an Invalidate that runs while the cell is read or
            // pinned is detected after the reread.
            long started = epoch;
            SkyV7ReadyCell<TKey, TResource> cell;
            SkyV7Input input;
            if (!TryRead(request, out cell, out input)) return false;
            IDisposable pin = null;
            try {
                // A true result without a pin is treated as a failure.
                if (!access.TryRetain(cell, out pin) || pin == null) return false;
                // Re-read after pinning so a cell replaced meanwhile is rejected.
                SkyV7ReadyCell<TKey, TResource> current;
                // The epoch is tested on both sides of the reread, and SameCell rejects a
                // different generation or resource object even when the key matches.
                if (epoch != started || !TryRead(request, out current, out input) || epoch != started || !SameCell(cell, current)) return false;
                lease = new Lease(this, request, new SkyV7PreparedView<TKey, TResource>(cell, request, input), pin, epoch);
                leases.Add(lease);
                // Nulling the local hands ownership to the lease so finally does not release it;
                // every other exit from the try disposes the pin.
                pin = null;
                return true;
            } finally {
                if (pin != null) pin.Dispose();
            }
        }

        bool TryRead(SkyV7ViewRequest<TKey> request, out SkyV7ReadyCell<TKey, TResource> cell, out SkyV7Input input) {
            cell = null;
            input = null;
            // Session strings compare ordinally, and a store with no session refuses everything.
            if (disposed || request.Key == null || recipes.SessionGeneration == null
                || !string.Equals(recipes.SessionGeneration, request.SessionGeneration, StringComparison.Ordinal)
                || recipes.ContextGeneration != request.ContextGeneration
                || !control.Accepts(request.SessionGeneration, request.ControlVersion, request.ControlledShipId)) return false;
            SkyV7RecipeStatus status = recipes.Resolve(request.Binding.SectorId);
            // Only a Confirmed recipe with an input passes, and the key's own hash and generator
            // version must match the binding and the confirmed input.
            if (status.State != SkyV7RecipeState.Confirmed || status.Input == null || !request.Binding.Equals(status.Binding)
                || access.InputHashOf(request.Key) != request.Binding.InputHash
                || access.GeneratorVersionOf(request.Key) != status.Input.GeneratorVersion) return false;
            SkyV7ReadyCell<TKey, TResource> ready;
            // Parts is a mask test, so every Complete bit must be set. Liveness is checked again
            // here even though the access object built the cell.
            if (!access.TryReadReady(request.Binding.SectorId, out ready) || ready == null || ready.Key == null
                || !request.Key.Equals(ready.Key) || ready.Cell < 0 || ready.Cell >= MaximumCells
                || ready.CellGeneration < 0 || ready.GpuGeneration < 0 || ready.Resource == null
                || (ready.Parts & SkyV7ViewParts.Complete) != SkyV7ViewParts.Complete
                || !access.IsResourceAlive(ready)) return false;
            cell = ready;
            input = status.Input;
            return true;
        }

        /// <summary>
        /// Resource is compared by reference, so an equal but newly created resource counts as a
        /// different cell.
        /// </summary>
        static bool SameCell(SkyV7ReadyCell<TKey, TResource> a, SkyV7ReadyCell<TKey, TResource> b) {
            return a.Key.Equals(b.Key) && a.Cell == b.Cell && a.CellGeneration == b.CellGeneration
                && a.GpuGeneration == b.GpuGeneration && ReferenceEquals(a.Resource, b.Resource);
        }

        /// <summary>
        /// Each Lease.Dispose removes itself from leases, so the loop shrinks the list from the
        /// end, one lease per pass.
        /// </summary>
        public void Invalidate() {
            epoch++;
            while (leases.Count > 0) leases[leases.Count - 1].Dispose();
        }

        /// <summary>
        /// Setting disposed first makes TryRead refuse during and after the invalidation; a second
        /// call does nothing.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            Invalidate();
        }

        public sealed class Lease : IDisposable {
            readonly SkyV7PreparedViewSource<TKey, TResource> owner;
            readonly SkyV7ViewRequest<TKey> request;
            readonly SkyV7PreparedView<TKey, TResource> view;
            readonly long epoch;
            IDisposable pin;

            internal Lease(SkyV7PreparedViewSource<TKey, TResource> owner, SkyV7ViewRequest<TKey> request,
                    SkyV7PreparedView<TKey, TResource> view, IDisposable pin, long epoch) {
                this.owner = owner;
                this.request = request;
                this.view = view;
                this.pin = pin;
                this.epoch = epoch;
            }

            public bool TryGetView(out SkyV7PreparedView<TKey, TResource> result) {
                result = null;
                if (pin == null) return false;
                SkyV7ReadyCell<TKey, TResource> current;
                SkyV7Input input;
                // Pin and epoch are tested again after TryRead, so a lease disposed or invalidated
                // while it ran is not returned as valid.
                if (epoch != owner.epoch || !owner.TryRead(request, out current, out input) || pin == null
                    || epoch != owner.epoch || !SameCell(view.Cell, current)) {
                    Dispose();
                    return false;
                }
                result = view;
                return true;
            }

            /// <summary>
            /// The pin field is cleared before the list removal and release, so a reentrant Dispose
            /// returns at once and each pin is released only once.
            /// </summary>
            public void Dispose() {
                if (pin == null) return;
                IDisposable released = pin;
                pin = null;
                owner.leases.Remove(this);
                released.Dispose();
            }
        }
    }
}
