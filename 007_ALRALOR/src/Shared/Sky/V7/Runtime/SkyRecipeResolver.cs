/*
 * Turns sector numbers into validated, cached SkyResolvedSky values. ISkyInputSource supplies a
 * recipe and the hash it claims to have. The resolver recomputes that hash before deriving engine
 * parameters, and caches the result by hash. Enter resolves the current sector, the destinations
 * of its gates and any preparation sectors, and records each one in _planned. It then asks
 * SkyVariantSet for a variant plan, which reads Look keys back through LookKeyOf. Because of that,
 * LookKeyOf only works for sectors planned during the most recent Enter.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Shared.Sky.V7.Runtime
{
    /// <summary>Server sector input to client engine key, Look, and hard shell targets.</summary>
    public sealed class SkyRecipeResolver
    {
        readonly ISkyInputSource _source;
        SkyVariantSet _variants;
        /// <summary>
        /// _cache and _rejected are keyed by recipe hash, not by sector, so sectors that share a
        /// recipe share one SkyResolvedSky instance.
        /// </summary>
        readonly Dictionary<SkyV7InputHash, SkyResolvedSky> _cache = new Dictionary<SkyV7InputHash, SkyResolvedSky>();
        readonly HashSet<SkyV7InputHash> _rejected = new HashSet<SkyV7InputHash>();
        readonly Dictionary<int, SkyResolvedSky> _planned = new Dictionary<int, SkyResolvedSky>();
        /// <summary>
        /// Hash mismatches are only counted, not stored in _rejected, so a mismatching input is
        /// checked again on every later call and adds to the count each time.
        /// </summary>
        int _mismatches;

        public SkyRecipeResolver(ISkyInputSource source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
            _variants = new SkyVariantSet(LookKeyOf);
        }

        public int Rejected { get { return _rejected.Count + _mismatches; } }
        public int Cached { get { return _cache.Count; } }

        /// <summary>Offline/debug resolve; runtime generation is unavailable.</summary>
        public bool TryResolve(int sector, out SkyResolvedSky sky)
        {
            sky = null;
            // Resolution fails when the source has no input for the sector or returns a null
            // recipe; the indicated hash is not consulted in that case.
            if (!_source.TryGetInput(sector, out SkyV7Input input, out SkyV7InputHash indicated) || input == null)
                return false;
            return TryResolve(input, indicated, out sky);
        }

        internal bool TryResolve(SkyV7Input input, SkyV7InputHash hash, out SkyResolvedSky sky)
        {
            // A cache hit returns before any check, so each hash is validated and derived at most
            // once while it stays cached.
            if (_cache.TryGetValue(hash, out sky))
                return true;
            if (_rejected.Contains(hash))
                return false;
            try
            {
                // Never trust a foreign or network indication by itself; the payload recomputes the hash.
                if (SkyV7InputHash.Of(input) != hash)
                {
                    _mismatches++;
                    sky = null;
                    return false;
                }
                sky = new SkyResolvedSky(hash, input.GeneratorVersion, SkyV7EngineParams.Derive(input));
            }
            catch (SkyContractValidationException)
            {
                // A recipe that fails contract validation is remembered by hash, so later calls
                // with the same hash return false without trying to derive it again.
                _rejected.Add(hash);
                sky = null;
                return false;
            }
            _cache[hash] = sky;
            return true;
        }

        /// <summary>Plan Look hard indexes before notifying DSkyManager.</summary>
        public SkyEntryPlan Enter(SectorTopology topology, IReadOnlyList<int> preparation = null)
        {
            if (topology == null)
                throw new ArgumentNullException(nameof(topology));
            // _planned is cleared first so that LookKeyOf only sees sectors from this entry.
            _planned.Clear();
            var skies = new List<SkyResolvedSky>();
            var gates = new List<SkyGate>();
            int unresolved = 0;

            // Gates are planned in GatesByDistance order, and only gates whose destination
            // resolved are kept. The variant plan therefore sees a topology without any unresolved
            // gate.
            bool current = Plan(topology.Sector, skies, ref unresolved);
            foreach (SkyGate gate in topology.GatesByDistance)
            {
                if (Plan(gate.DestinationSector, skies, ref unresolved))
                    gates.Add(gate);
            }
            if (preparation != null)
            {
                // Preparation sectors that are already planned are skipped, but two gates leading
                // to the same unresolved sector each add to the unresolved count.
                foreach (int sector in preparation)
                    if (!_planned.ContainsKey(sector)) Plan(sector, skies, ref unresolved);
            }

            // If the current sector did not resolve, no variant work is done and an empty plan
            // with two empty arrays is returned.
            SkyVariantPlan variants = current
                ? _variants.Enter(new SectorTopology(topology.Sector, gates))
                : new SkyVariantPlan(new string[0], new string[0]);
            return new SkyEntryPlan(skies, variants, unresolved);
        }

        /// <summary>Drop unreachable Sky/VariantPack headers without touching persistence.</summary>
        public void Prune(Func<string, bool> keepEngine)
        {
            if (keepEngine == null)
                throw new ArgumentNullException(nameof(keepEngine));
            // Keys are collected first and removed afterwards, because removing entries from a
            // Dictionary while enumerating it throws. Rejected hashes and the mismatch count are
            // left unchanged.
            List<SkyV7InputHash> doomed = null;
            foreach (KeyValuePair<SkyV7InputHash, SkyResolvedSky> item in _cache)
            {
                if (!keepEngine(item.Value.EngineKey))
                    (doomed ?? (doomed = new List<SkyV7InputHash>())).Add(item.Key);
            }
            if (doomed != null)
                foreach (SkyV7InputHash hash in doomed)
                    _cache.Remove(hash);
        }

        public void Reset()
        {
            // Only the variant set is replaced; the hash cache and the rejection set survive a
            // Reset.
            _variants = new SkyVariantSet(LookKeyOf);
        }

        bool Plan(int sector, List<SkyResolvedSky> skies, ref int unresolved)
        {
            if (!TryResolve(sector, out SkyResolvedSky sky) || sky == null)
            {
                unresolved++;
                return false;
            }
            _planned[sector] = sky;
            // Skies are deduplicated by reference. This works because the cache hands out the same
            // instance for a hash, so two sectors with one recipe add one entry.
            foreach (SkyResolvedSky known in skies)
            {
                if (ReferenceEquals(known, sky)) return true;
            }
            skies.Add(sky);
            return true;
        }

        string LookKeyOf(int sector)
        {
            // Throws KeyNotFoundException for any sector that was not planned during the current
            // Enter.
            return _planned[sector].LookKey;
        }
    }
}
