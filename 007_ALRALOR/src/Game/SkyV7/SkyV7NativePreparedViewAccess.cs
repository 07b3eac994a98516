/*
 * Adapts a SkyPreparedStore and a native backend adapter to the prepared-view access contract.
 * Keys carry their own input hash and generator version. A ready cell combines the store's content
 * key and policy cell generation with the backend's resource and GPU generation, and it counts as
 * alive only while all of these still match. TryRetain checks liveness, asks the backend for a
 * pin, then checks again, so a cell replaced in between is refused. Pin-release callbacks are
 * forwarded to a single slot on the backend.
 */
using System;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7 {
    public sealed class SkyV7NativePreparedViewAccess<TResource> : ISkyV7PreparedViewAccess<SkyPreparedKey, TResource>,
            ISkyV7NativeStarAttenuation<TResource> where TResource : class {
        readonly SkyPreparedStore store;
        readonly SkyV7NativeBackendAdapter backend;

        public SkyV7NativePreparedViewAccess(SkyPreparedStore store, SkyV7NativeBackendAdapter backend) {
            this.store = store ?? throw new ArgumentNullException("store");
            this.backend = backend ?? throw new ArgumentNullException("backend");
        }

        public SkyV7InputHash InputHashOf(SkyPreparedKey key) { return key.Input; }

        public int GeneratorVersionOf(SkyPreparedKey key) { return key.GeneratorVersion; }

        public int CellCapacity { get { return backend.ResidentCellCapacity; } }

        public TResource ReadStarAttenuation(int cell) {
            return backend.ReadStarAttenuation<TResource>(cell);
        }

        /// <summary>
        /// Overwrites whatever callback the backend already held; there is only one slot.
        /// </summary>
        public void RegisterUnusedCellPinRelease(Func<int, bool> callback) {
            backend.ReleaseUnusedCellPin = callback;
        }

        /// <summary>
        /// Clears the slot only if it still holds an equal delegate, so a callback registered later
        /// by someone else is left in place.
        /// </summary>
        public void UnregisterUnusedCellPinRelease(Func<int, bool> callback) {
            if (backend.ReleaseUnusedCellPin == callback) backend.ReleaseUnusedCellPin = null;
        }

        /// <summary>
        /// Any early false leaves cell null: no policy, no ready index for the sector, no content
        /// key at that index, or no backend resource for that index and key. A built cell always
        /// reports Complete parts.
        /// </summary>
        public bool TryReadReady(int sectorId, out SkyV7ReadyCell<SkyPreparedKey, TResource> cell) {
            cell = null;
            SkyCellPolicy policy = store.Policy;
            if (policy == null) return false;
            int index;
            if (!store.TryGetReady(sectorId, out index)) return false;
            SkyPreparedKey? content = store.ContentOf(index);
            if (!content.HasValue) return false;
            SkyPreparedKey key = content.Value;
            SkyCell state = policy.Cells[index];
            TResource resource;
            long gpuGeneration;
            if (!backend.TryReadPreparedResource<TResource>(index, key, out resource, out gpuGeneration)) return false;
            cell = new SkyV7ReadyCell<SkyPreparedKey, TResource>(key, index, state.Generation, gpuGeneration, resource, SkyV7ViewParts.Complete);
            return true;
        }

        public bool IsResourceAlive(SkyV7ReadyCell<SkyPreparedKey, TResource> cell) {
            SkyCellPolicy policy = store.Policy;
            // The bounds test on cell.Cell guards the policy.Cells indexer below; a null cell or
            // policy is reported as dead.
            if (cell == null || policy == null || cell.Cell < 0 || cell.Cell >= policy.Cells.Count) return false;
            SkyCell state = policy.Cells[cell.Cell];
            TResource resource;
            long gpuGeneration;
            // All must hold: same content key at the index, same cell generation, a backend
            // resource still readable for that key with the same GPU generation, and the very same
            // resource object by reference, not by Equals.
            return store.ContentOf(cell.Cell) == cell.Key && state.Generation == cell.CellGeneration
                && backend.TryReadPreparedResource<TResource>(cell.Cell, cell.Key, out resource, out gpuGeneration)
                && gpuGeneration == cell.GpuGeneration && ReferenceEquals(resource, cell.Resource);
        }

        public bool TryRetain(SkyV7ReadyCell<SkyPreparedKey, TResource> cell, out IDisposable pin) {
            pin = null;
            IDisposable retained;
            if (!IsResourceAlive(cell) || !backend.TryRetainPreparedResource<TResource>(cell, out retained)) return false;
            // This second check catches a cell that changed while the pin was being taken. The pin
            // is disposed before returning false, so a refused retain holds nothing.
            if (!IsResourceAlive(cell)) {
                retained.Dispose();
                return false;
            }
            pin = retained;
            return true;
        }
    }
}
