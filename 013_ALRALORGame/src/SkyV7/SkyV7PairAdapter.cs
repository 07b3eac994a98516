/*
 * Hands out pinned views of a ready GPU cell for a sky sector, but only while the session, context
 * and control generations in a request still match the recipe store and the control fence.
 * TryAcquire reads the cell through TryRead, retains it through the access interface, reads again
 * and compares both reads before wrapping the pin in a Lease. Each Lease remembers the source
 * epoch, and TryGetView repeats the same checks, disposing itself on any mismatch. Invalidate
 * bumps the epoch and disposes every outstanding lease. Dispose does the same and also makes every
 * later read fail.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Personal;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7 {
    /// <summary>
    /// Snapshot of the generations a caller saw when it asked for a view. TryRead compares each one
    /// against live state, so a stale snapshot yields false rather than an exception; a null Key is
    /// accepted here but rejected by TryRead.
    /// </summary>
    public sealed class SkyV7ViewRequest<TKey> where TKey : IEquatable<TKey> {
        public TKey Key { get; }
        public SkyV7Binding Binding { get; }
        public string SessionGeneration { get; }
        public int ContextGeneration { get; }
        public ulong ControlVersion { get; }
        public string ControlledShipId { get; }

        public SkyV7ViewRequest(TKey key, SkyV7Binding binding, string sessionGeneration,
            int contextGeneration, ulong controlVersion, string controlledShipId) {
            Key = key;
            Binding = binding ?? throw new ArgumentNullException(nameof(binding));
            SessionGeneration = sessionGeneration ?? throw new ArgumentNullException(nameof(sessionGeneration));
            ContextGeneration = contextGeneration;
            ControlVersion = controlVersion;
            ControlledShipId = controlledShipId ?? throw new ArgumentNullException(nameof(controlledShipId));
        }
    }

    /// <summary>
    /// Ready cell as reported by the access layer. TryRead accepts it only with Cell in 0..3,
    /// non-negative generations, a non-null Resource and Parts containing every Complete flag.
    /// </summary>
    public sealed class SkyV7ReadyCell<TKey, TResource> where TKey : IEquatable<TKey> where TResource : class {
        public TKey Key { get; }
        public int Cell { get; }
        public int CellGeneration { get; }
        public long GpuGeneration { get; }
        public TResource Resource { get; }
        public SkyV7ViewParts Parts { get; }

        public SkyV7ReadyCell(TKey key, int cell, int cellGeneration, long gpuGeneration,
            TResource resource, SkyV7ViewParts parts) {
            Key = key;
            Cell = cell;
            CellGeneration = cellGeneration;
            GpuGeneration = gpuGeneration;
            Resource = resource;
            Parts = parts;
        }
    }

    public sealed class SkyV7PreparedView<TKey, TResource> where TKey : IEquatable<TKey> where TResource : class {
        public SkyV7ReadyCell<TKey, TResource> Cell { get; }
        public TResource Resource => Cell.Resource;
        public SkyV7ViewRequest<TKey> Request { get; }
        public SkyV7Binding Binding => Request.Binding;
        public SkyV7Input Input { get; }
        /// <summary>Звёзды входят только в этот первый независимый прямой проход без Sky DOF и тумана.</summary>
        public bool StarsInBackground => true;

        internal SkyV7PreparedView(SkyV7ReadyCell<TKey, TResource> cell, SkyV7ViewRequest<TKey> request,
            SkyV7Input input) {
            Cell = cell;
            Request = request;
            Input = input;
        }
    }

    public sealed class SkyV7PreparedViewSource<TKey, TResource> : IDisposable
        where TKey : IEquatable<TKey> where TResource : class {
        readonly SkyV7RecipeStore recipes;
        readonly ControlContextFence control;
        readonly ISkyV7PreparedViewAccess<TKey, TResource> access;
        readonly List<Lease> leases = new List<Lease>();
        bool disposed;
        /// <summary>
        /// Incremented by Invalidate. An acquire in progress or a lease that recorded a different
        /// value is treated as stale.
        /// </summary>
        long epoch;

        public SkyV7PreparedViewSource(SkyV7RecipeStore recipes, ControlContextFence control,
            ISkyV7PreparedViewAccess<TKey, TResource> access) {
            this.recipes = recipes ?? throw new ArgumentNullException(nameof(recipes));
            this.control = control ?? throw new ArgumentNullException(nameof(control));
            this.access = access ?? throw new ArgumentNullException(nameof(access));
        }

        public bool TryAcquire(SkyV7ViewRequest<TKey> request, out Lease lease) {
            lease = null;
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The epoch is captured before the first read, so an Invalidate that runs while the
            // store or access calls are in progress is noticed by the later comparisons.
            long observed = epoch;
            SkyV7ReadyCell<TKey, TResource> ready;
            SkyV7Input input;
            if (!TryRead(request, out ready, out input)) return false;
            IDisposable pin = null;
            try {
                // Даже при контексте и найденной ячейке равенство текущего указателя обязательно.
                if (!access.TryRetain(ready, out pin) || pin == null) return false;
                SkyV7ReadyCell<TKey, TResource> current;
                // The second read catches a cell swapped between TryRead and TryRetain. The epoch
                // is compared on both sides of it because TryRead itself calls into the store and
                // access. On every false return, the finally block disposes the pin.
                if (epoch != observed || !TryRead(request, out current, out input) || epoch != observed
                    || !SameCell(ready, current)) return false;
                lease = new Lease(this, request, new SkyV7PreparedView<TKey, TResource>(
                    ready, request, input), pin, observed);
                leases.Add(lease);
                // Ownership of the pin moves to the lease; clearing the local keeps the finally
                // block from disposing it.
                pin = null;
                return true;
            } finally {
                if (pin != null) pin.Dispose();
            }
        }

        bool TryRead(SkyV7ViewRequest<TKey> request, out SkyV7ReadyCell<TKey, TResource> cell,
            out SkyV7Input input) {
            cell = null;
            input = null;
            // Rejects a disposed source, a null key, a store with no session, and any session,
            // context or control-fence mismatch; sessions are compared ordinally.
            if (disposed || request.Key == null || recipes.SessionGeneration == null
                || !string.Equals(recipes.SessionGeneration, request.SessionGeneration, StringComparison.Ordinal)
                || recipes.ContextGeneration != request.ContextGeneration
                || !control.Accepts(request.SessionGeneration, request.ControlVersion, request.ControlledShipId)) return false;
            var resolved = recipes.Resolve(request.Binding.SectorId);
            // The recipe must be confirmed, and its binding, input hash and generator version must
            // all equal what the request and the key's resource report.
            if (resolved.State != SkyV7RecipeState.Confirmed || resolved.Input == null
                || !request.Binding.Equals(resolved.Binding)
                || access.InputHashOf(request.Key) != request.Binding.InputHash
                || access.GeneratorVersionOf(request.Key) != resolved.Input.GeneratorVersion) return false;
            SkyV7ReadyCell<TKey, TResource> ready;
            if (!access.TryReadReady(request.Binding.SectorId, out ready) || ready == null || ready.Key == null
                || !request.Key.Equals(ready.Key)
                || ready.Cell < 0 || ready.Cell >= 4
                || ready.CellGeneration < 0 || ready.GpuGeneration < 0
                || ready.Resource == null || (ready.Parts & SkyV7ViewParts.Complete) != SkyV7ViewParts.Complete
                || !access.IsResourceAlive(ready)) return false;
            cell = ready;
            input = resolved.Input;
            return true;
        }

        /// <summary>
        /// Two reads name the same cell only if key, slot, both generations and the very same
        /// resource object match. A reused slot whose CellGeneration goes from 5 to 6 counts as
        /// different.
        /// </summary>
        static bool SameCell(SkyV7ReadyCell<TKey, TResource> left, SkyV7ReadyCell<TKey, TResource> right) {
            return left.Key.Equals(right.Key) && left.Cell == right.Cell && left.CellGeneration == right.CellGeneration
                && left.GpuGeneration == right.GpuGeneration && ReferenceEquals(left.Resource, right.Resource);
        }

        /// <summary>
        /// Disposes from the end because each Lease.Dispose removes itself from leases, so the loop
        /// stops once the list is empty.
        /// </summary>
        public void Invalidate() {
            epoch++;
            while (leases.Count > 0) leases[leases.Count - 1].Dispose();
        }

        public void Dispose() {
            if (disposed) return;
            // Setting disposed first makes every later TryRead fail, so no new lease can appear
            // after Invalidate empties the list.
            disposed = true;
            Invalidate();
        }

        /// <summary>
        /// Owns one pin from access and releases it at most once, in Dispose. A null pin marks the
        /// lease as dead.
        /// </summary>
        public sealed class Lease : IDisposable {
            readonly SkyV7PreparedViewSource<TKey, TResource> owner;
            readonly SkyV7ViewRequest<TKey> request;
            readonly SkyV7PreparedView<TKey, TResource> view;
            readonly long epoch;
            IDisposable pin;
            internal Lease(SkyV7PreparedViewSource<TKey, TResource> owner, SkyV7ViewRequest<TKey> request,
                SkyV7PreparedView<TKey, TResource> view, IDisposable pin, long epoch) {
                this.owner = owner; this.request = request; this.view = view; this.pin = pin; this.epoch = epoch;
            }

            /// <summary>Заново повторяет все проверки источника; если эпоха, контекст или ячейка
            /// разошлись, освобождает этот Lease и view не возвращает.</summary>
            public bool TryGetView(out SkyV7PreparedView<TKey, TResource> result) {
                result = null;
                // A released lease answers false without consulting the source.
                if (pin == null) return false;
                SkyV7ReadyCell<TKey, TResource> current;
                SkyV7Input input;
                // On any mismatch the lease releases its own pin, so after a false result it stays
                // dead and keeps answering false.
                if (epoch != owner.epoch || !owner.TryRead(request, out current, out input) || pin == null
                    || epoch != owner.epoch || !SameCell(view.Cell, current)) {
                    Dispose();
                    return false;
                }
                result = view;
                return true;
            }
            public void Dispose() {
                if (pin == null) return;
                var current = pin;
                // The pin is cleared and the lease is removed from the owner before the pin is
                // disposed. A reentrant Dispose or Invalidate during pin disposal then sees this
                // lease as already gone.
                pin = null;
                owner.leases.Remove(this);
                current.Dispose();
            }
        }
    }
}
