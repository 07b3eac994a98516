using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Shared.Sky.V7.Runtime
{
    /// <summary>Validated recipe resolved into values usable by DSkyManager and the backend.</summary>
    public sealed class SkyResolvedSky
    {
        public SkyV7InputHash Hash { get; }
        /// <summary>Main GPU cache key; not a log line, an asset name, or a Chunk slot.</summary>
        public string EngineKey { get; }
        /// <summary>DSkyManager sharing key used when entering the current sector.</summary>
        public string LookKey { get; }
        public int GeneratorVersion { get; }
        public SkyV7EngineParams Params { get; }

        internal SkyResolvedSky(SkyV7InputHash hash, int generatorVersion, SkyV7EngineParams engineParams)
        {
            Hash = hash;
            // EngineKey is the hash's hex text, so identical recipes in different sectors share
            // one GPU cache entry. LookKey comes from the derived params and may be shared across
            // different hashes.
            EngineKey = hash.Value;
            LookKey = engineParams.LookKey;
            GeneratorVersion = generatorVersion;
            Params = engineParams;
        }
    }
}
