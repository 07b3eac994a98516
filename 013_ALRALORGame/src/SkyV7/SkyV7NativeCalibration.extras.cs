/*
 * Loads the calibration baseline catalog from a bundled JSON resource and hands out baselines and
 * probes per graphics API. Also defines GPU price coverage counters and a view over prepared sky
 * cells that checks key, generation and resource identity before giving out or pinning a GPU
 * resource.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Runtime;
using ALRALOR.Shared.Sky.V7.Identity;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7
{
    public static class SkyV7NativeCalibrationRuntime
    {
        /// <summary>
        /// This must be declared before catalog. Static initializers run in text order, so Load's
        /// assignment would otherwise be overwritten with "missing".
        /// </summary>
        static string fingerprint = "missing";
        [Serializable] sealed class Catalog { public string Revision = "unqualified"; public SkyV7NativeCalibrationBaseline[] Records = Array.Empty<SkyV7NativeCalibrationBaseline>(); }
        static readonly Catalog catalog = Load();

        /// <summary>
        /// Combines the catalog revision with a hash of the raw resource text. With no resource
        /// present, this yields "unqualified|missing".
        /// </summary>
        public static string Revision => catalog.Revision + "|" + fingerprint;

        /// <summary>
        /// Runs once, during static initialization. A missing resource, parse failure or null parse
        /// result all produce an empty catalog with the default revision.
        /// </summary>
        static Catalog Load()
        {
            try
            {
                var text = Resources.Load<TextAsset>("SkyV7NativeCalibrationBaselines");
                if (text == null) return new();
                using var x = SHA256.Create();
                // Produces uppercase hex of the SHA-256 of the UTF-8 text; BitConverter separates
                // bytes with dashes, which are removed here.
                fingerprint = BitConverter.ToString(x.ComputeHash(Encoding.UTF8.GetBytes(text.text))).Replace("-", "");
                return JsonUtility.FromJson<Catalog>(text.text) ?? new();
            }
            catch { return new(); }
        }

        /// <summary>
        /// Requires exactly one record for the API, and that record must resolve. A second matching
        /// record, or one that fails validation, makes the result null even if another match was
        /// valid.
        /// </summary>
        public static CalibrationBaseline BaselineForApi(string api)
        {
            if (string.IsNullOrWhiteSpace(catalog.Revision) || catalog.Records == null) return null;
            CalibrationBaseline selected = null;
            foreach (var record in catalog.Records)
            {
                if (record == null || record.Api != api) continue;
                if (selected != null) return null;
                selected = record.Resolve(api);
                if (selected == null) return null;
            }
            return selected;
        }

        public static ISkyV7CalibrationProbe ProbeForApi(string api)
        {
            // A probe is built only for the API that is actually running, whose GraphicsDeviceType
            // name must equal the requested string. No probe is built while calibration retirement
            // is still pending.
            if (api is not ("Direct3D11" or "Direct3D12") ||
                SystemInfo.graphicsDeviceType.ToString() != api ||
                SkyV7CalibrationRetirement.Pending) return null;
            var input = SkyV7NativeCalibrationWorkload.Input();
            return new SkyV7NativeCalibrationProbe(new SkyV7UnityCalibrationDevice(SkyV7EngineParams.Derive(input)));
        }
    }

    public readonly struct SkyV7GpuPriceCoverage
    {
        public readonly long Epoch, Recorded, Real, Missing, Pending;
        /// <summary>
        /// Epoch comes from a counter that starts at 1, so only a default-constructed coverage
        /// value reports itself as unavailable.
        /// </summary>
        public bool Available => Epoch != 0L;
        public SkyV7GpuPriceCoverage(long epoch, long recorded, long real, long missing, long pending)
        { Epoch = epoch; Recorded = recorded; Real = real; Missing = missing; Pending = pending; }
    }

    internal sealed class SkyV7GpuPriceCounters
    {
        static long serial;
        /// <summary>
        /// Each counter set gets a distinct epoch from a process-wide serial, taken with
        /// Interlocked.
        /// </summary>
        readonly long epoch = Interlocked.Increment(ref serial);
        long recorded, real, missing, pending;
        public void Record() { recorded++; pending++; }
        /// <summary>
        /// Each Resolve moves one pending record into real or missing. For example, two Records
        /// followed by Resolve(true) gives recorded 2, real 1, missing 0 and pending 1.
        /// </summary>
        public void Resolve(bool genuine) { if (genuine) real++; else missing++; pending--; }
        public SkyV7GpuPriceCoverage Snapshot => new(epoch, recorded, real, missing, pending);
    }

    /// <summary>
    /// Exposes ready prepared cells from the store together with their backend GPU resources,
    /// stamped with generations so that later calls can tell whether a cell was reused.
    /// </summary>
    public sealed class SkyV7NativePreparedViewAccess<TResource> :
        ISkyV7PreparedViewAccess<SkyPreparedKey, TResource>, ISkyV7NativeStarAttenuation<TResource>
        where TResource : class
    {
        readonly SkyPreparedStore store;
        readonly SkyV7NativeBackendAdapter backend;
        public SkyV7NativePreparedViewAccess(SkyPreparedStore store, SkyV7NativeBackendAdapter backend)
        { this.store = store ?? throw new ArgumentNullException(nameof(store));
          this.backend = backend ?? throw new ArgumentNullException(nameof(backend)); }
        public SkyV7InputHash InputHashOf(SkyPreparedKey key) => key.Input;
        public int GeneratorVersionOf(SkyPreparedKey key) => key.GeneratorVersion;
        public int CellCapacity => backend.ResidentCellCapacity;

        public TResource ReadStarAttenuation(int cell) => backend.ReadStarAttenuation<TResource>(cell);
        public void RegisterUnusedCellPinRelease(Func<int, bool> callback) => backend.ReleaseUnusedCellPin = callback;
        /// <summary>
        /// Only clears the callback when it is the one currently registered, so a different
        /// registrant's callback is left in place.
        /// </summary>
        public void UnregisterUnusedCellPinRelease(Func<int, bool> callback) { if (backend.ReleaseUnusedCellPin == callback) backend.ReleaseUnusedCellPin = null; }

        public bool TryReadReady(int sectorId, out SkyV7ReadyCell<SkyPreparedKey, TResource> cell)
        {
            // The store must have a policy and a ready cell for the sector, and that cell must
            // have content, before the backend is asked for the resource.
            cell = null; var policy = store.Policy; if (policy == null || !store.TryGetReady(sectorId, out var index)) return false;
            var key = store.ContentOf(index); if (key == null) return false;
            var block = policy.Cells[index];
            if (!backend.TryReadPreparedResource<TResource>(index, key.Value, out var resource, out var generation)) return false;
            // The ready cell records both the policy block's generation and the backend's GPU
            // generation; IsResourceAlive compares both of them later.
            cell = new SkyV7ReadyCell<SkyPreparedKey, TResource>(key.Value, index, block.Generation, generation, resource, SkyV7ViewParts.Complete);
            return true;
        }
        public bool IsResourceAlive(SkyV7ReadyCell<SkyPreparedKey, TResource> cell)
        {
            var policy = store.Policy;
            if (cell == null || policy == null || cell.Cell < 0 || cell.Cell >= policy.Cells.Count) return false;
            var block = policy.Cells[cell.Cell];
            // A cell counts as alive only when the store content key, the block generation, the
            // GPU generation and the resource object are all unchanged since it was read.
            return store.ContentOf(cell.Cell) == cell.Key && block.Generation == cell.CellGeneration &&
                backend.TryReadPreparedResource<TResource>(cell.Cell, cell.Key, out var resource, out var generation) &&
                generation == cell.GpuGeneration && ReferenceEquals(resource, cell.Resource);
        }

        public bool TryRetain(SkyV7ReadyCell<SkyPreparedKey, TResource> cell, out IDisposable pin)
        {
            pin = null;
            if (!IsResourceAlive(cell)) return false;
            // Liveness is checked both before and after pinning. If the cell changed while the pin
            // was being taken, the pin is released so that no pin is held on a replaced resource.
            if (!backend.TryRetainPreparedResource(cell, out var backendPin)) return false;
            if (!IsResourceAlive(cell)) { backendPin.Dispose(); return false; }
            pin = backendPin; return true;
        }
    }
}
