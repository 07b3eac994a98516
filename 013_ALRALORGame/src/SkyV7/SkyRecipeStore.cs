/*
 * Keeps a SkyV7RecipeStore fed from a NetworkBootstrap's sky events and caches a CPrimeMps value
 * per sector. Attach subscribes four handlers that forward descriptions, inputs, demo inputs and
 * resets into the core store. After each accepted change, SyncContext drops the cached values
 * whenever the core's ContextGeneration has moved. Buffered demo inputs are pulled from the
 * bootstrap only while the core holds no demo sectors.
 */
#nullable enable
using System.Collections.Generic;
using ALRALOR.Network;
using ALRALOR.Network.World;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7;

namespace ALRALOR.Game.SkyV7
{
    public sealed class SkyRecipeStore
    {
        readonly SkyV7RecipeStore core = new SkyV7RecipeStore();
        NetworkBootstrap? attached;
        /// <summary>
        /// Generation that the cPrimeBySector entries belong to.
        /// </summary>
        int cPrimeGeneration;
        readonly Dictionary<int, float> cPrimeBySector = new Dictionary<int, float>();

        public SkyV7RecipeStore Core => core;
        public int ContextGeneration => core.ContextGeneration;
        public int SectorId => core.SectorId;
        public void Attach(NetworkBootstrap bootstrap)
        {
            // Unsubscribing first keeps a repeated Attach from leaving handlers on the earlier
            // bootstrap or subscribing twice.
            Detach();
            attached = bootstrap;
            bootstrap.SectorSkyDescribed += OnSectorSkyDescribed;
            bootstrap.SkyInputsReceived += OnSkyInputs;
            bootstrap.DemoSkyInputsReceived += OnDemoSkyInputs;
            bootstrap.SessionReset += OnSessionReset;
        }
        public void Detach()
        {
            if (attached == null) return;
            attached.SectorSkyDescribed -= OnSectorSkyDescribed;
            attached.SkyInputsReceived -= OnSkyInputs;
            attached.DemoSkyInputsReceived -= OnDemoSkyInputs;
            attached.SessionReset -= OnSessionReset;
            attached = null;
        }
        public void OnSectorSkyDescribed(SectorSkyDescription description, string sessionGeneration, bool isPreview)
        {
            // Descriptions with a sector id of zero or less change nothing, not even the cache.
            if (description.SectorId <= 0) return;
            if (isPreview)
            {
                // A rejected preview returns early, so neither the context nor the cache is
                // touched.
                if (!core.AcceptPreviewDescription(sessionGeneration, description.SectorId, description.Binding, description.Error)) return;
            }
            else
            {
                core.AcceptOwnDescription(sessionGeneration, description.SectorId, description.Binding, description.Error);
                ReadBufferedDemo();
            }
            // Syncing before storing keeps a generation change caused by this description from
            // wiping the value stored just below.
            SyncContext();
            // A CPrime of zero or less is not stored, so any earlier value for that sector stays.
            if (description.CPrimeMps > 0f) cPrimeBySector[description.SectorId] = description.CPrimeMps;
        }
        public void OnSkyInputs(int contextSectorId, IReadOnlyList<SkyV7WireInput> inputs, string sessionGeneration)
        {
            core.AcceptInputs(sessionGeneration, contextSectorId, inputs);
            ReadBufferedDemo();
            SyncContext();
        }
        void OnDemoSkyInputs(int contextSectorId, IReadOnlyList<SkyV7WireInput> inputs, string sessionGeneration)
            => core.AcceptDemoInputs(sessionGeneration, contextSectorId, inputs);
        void ReadBufferedDemo()
        {
            // Runs only when a bootstrap is attached and the core has no demo sectors.
            if (core.DemoSectors.Count == 0 && attached != null && attached.TryGetDemoSkyInputs(out var sector, out var demo, out var session))
                core.AcceptDemoInputs(session, sector, demo);
        }
        /// <summary>
        /// If the reset moves the generation, SyncContext empties the cache.
        /// </summary>
        public void OnSessionReset() { core.Reset(); SyncContext(); }
        public SkyV7RecipeStatus Resolve(int sectorId) => core.Resolve(sectorId);
        public bool TryGetCPrime(int sectorId, out float cPrimeMps) => cPrimeBySector.TryGetValue(sectorId, out cPrimeMps);

        void SyncContext()
        {
            if (cPrimeGeneration == core.ContextGeneration) return;
            cPrimeBySector.Clear();
            cPrimeGeneration = core.ContextGeneration;
        }
    }
}
