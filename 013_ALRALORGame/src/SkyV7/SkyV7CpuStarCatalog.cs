/*
 * Keeps a per-sector cache of bright-star float arrays, keyed by sector and input hash, and keeps
 * it in step with a recipe store. The constructor subscribes to the store's Changed event and runs
 * the handler once. The handler drops every cached entry when the store's context generation
 * moves, and pre-warms the store's current sector. TryGet resolves the sector's input and hash,
 * then returns a cached array, a prepared array from the optional reader, or one derived by Build.
 */
using System;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Game.SkyV7
{
    sealed class SkyV7CpuStarCatalog : IDisposable
    {
        readonly SkyV7RecipeStore store;
        readonly Func<SkyV7InputHash, float[]> readPrepared;
        readonly Func<bool> canReadPrepared;
        bool disposed;
        internal int BuildCount { get; private set; }
        readonly SkyV7ScreenStarCatalogCache cache = new SkyV7ScreenStarCatalogCache();
        int generation = -1;
        /// <summary>
        /// Both delegates are optional. Calling OnChanged at the end works because generation
        /// starts at -1, so the first call clears the cache and records the store's current
        /// generation.
        /// </summary>
        internal SkyV7CpuStarCatalog(SkyV7RecipeStore store, Func<SkyV7InputHash, float[]> readPrepared = null, Func<bool> canReadPrepared = null)
        {
            this.readPrepared = readPrepared;
            this.canReadPrepared = canReadPrepared;
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            store.Changed += OnChanged;
            OnChanged();
        }
        void OnChanged()
        {
            // A changed ContextGeneration invalidates every cached array at once, whatever its
            // sector or hash.
            if (generation != store.ContextGeneration) { cache.Clear(); generation = store.ContextGeneration; }
            // The current sector is warmed only when the prepared-read check is absent or does not
            // return true. The array itself is thrown away because the call is only for its cache
            // side effect.
            if (store.SectorId > 0 && canReadPrepared?.Invoke() != true) TryGet(store.SectorId, out _);
        }
        internal bool TryGet(int sector, out float[] bright)
        {
            using (SkyV7CpuProfile.Begin("SkyV7.CPU.CatalogRead")) {
            bright = null;
            // After Dispose this reports failure with bright left null, even if the cache once
            // held the sector.
            if (disposed) return false;
            if (!TryReadPresentationInput(store, sector, out SkyV7Input input, out SkyV7InputHash hash))
                return false;
            if (cache.TryGet(sector, hash, out bright, "sfBrightList-v1")) return true;
            var prepared = readPrepared?.Invoke(hash);
            // A prepared array is taken only if it is non-null and its length is a multiple of 8.
            // For example, 24 floats are cached as given, while 20 fall through to Build. Either
            // result is stored under the same tag, so the next call hits at the line above.
            bright = prepared != null && prepared.Length % 8 == 0 ? cache.GetOrCreate(sector, hash, () => prepared, "sfBrightList-v1") : Build(sector, input, hash);
            return true;
            }
        }
        internal static bool TryReadPresentationInput(SkyV7RecipeStore store, int sector, out SkyV7Input input, out SkyV7InputHash hash)
        {
            input = null;
            hash = default;
            // Only a Confirmed recipe with both input and binding uses the binding's hash. Unknown
            // falls back to staged input, and every other state yields false.
            var status = store.Resolve(sector);
            if (status.State == SkyV7RecipeState.Confirmed &&
                status.Input != null &&
                status.Binding != null) {
                input = status.Input;
                hash = status.Binding.InputHash;
                return true;
            }
            // The final clause assigns input inside the expression and always compares true, so
            // its only job is to set the out parameter.
            return status.State == SkyV7RecipeState.Unknown &&
                   store.TryGetInput(sector, out var staged, out hash) &&
                   staged != null &&
                   (input = staged) == staged;
        }
        /// <summary>
        /// BuildCount is incremented inside the factory, so it counts runs of the derivation, not
        /// calls to Build.
        /// </summary>
        float[] Build(int sector, SkyV7Input input, SkyV7InputHash hash) => cache.GetOrCreate(sector, hash, () => {
            SkyV7UnityParams.RecipeData v7;
            using (SkyV7CpuProfile.Begin("SkyV7.CPU.DeriveParse"))
                v7 = SkyV7UnityParams.Parse(SkyV7EngineParams.Derive(input)).Recipe;
            var stars = new SkyV7N1StarData(v7);
            BuildCount++;
            return stars.Bright;
        }, "sfBrightList-v1");
        /// <summary>
        /// A second Dispose does nothing. Unsubscribing first stops later store changes from
        /// touching the cleared cache.
        /// </summary>
        public void Dispose() { if (!disposed) { disposed = true; store.Changed -= OnChanged; cache.Clear(); } }
    }
}
