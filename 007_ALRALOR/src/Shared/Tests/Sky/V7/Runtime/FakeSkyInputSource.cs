/*
 * Serves sky inputs per sector from an in-memory map. Named inputs come from a static cache that
 * builds each input and its hash once, under a lock, and is shared by every instance. Set and
 * WithNachalo fill the per-instance map from that cache, SetRaw stores any pair as given, and
 * TryGetInput counts every call, hit or miss, in Lookups.
 */
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime
{
    /// <summary>
    /// Внутренний источник: входы лежат в коде, идентичность — те же байты.
    /// lookups считает обращения, чтобы проверять отсутствие горячего IO.
    /// </summary>
    sealed class FakeSkyInputSource : ISkyInputSource
    {
        /// <summary>
        /// Sector numbers index this array. WithNachalo starts at 1, so the empty entry at 0 leaves
        /// sector 0 unset.
        /// </summary>
        public static readonly string[] Nachalo = new[]
        {
            "", "perekrestok", "severny", "tianya", "bridgeport",
        };

        static readonly Dictionary<string,
            (SkyV7Input input, SkyV7InputHash hash)> Loaded =
            new Dictionary<string, (SkyV7Input, SkyV7InputHash)>();

        public static (SkyV7Input Input, SkyV7InputHash Hash) Load(
            string name)
        {
            lock (Loaded)
            {
                if (!Loaded.TryGetValue(name, out var r))
                {
                    var input = SkyV7EngineParamsTests.InputOf(name);
                    // The hash is computed once per name, so every Set with that name stores the
                    // same input object and hash.
                    Loaded[name] = r = (input, SkyV7InputHash.Of(input));
                }
                return r;
            }
        }

        public static FakeSkyInputSource WithNachalo()
        {
            var source = new FakeSkyInputSource();
            for (var i = 1; i < Nachalo.Length; i++)
                source.Set(i, Nachalo[i]);
            return source;
        }

        readonly Dictionary<int, (SkyV7Input, SkyV7InputHash)> _inputs =
            new Dictionary<int, (SkyV7Input, SkyV7InputHash)>();
        public int Lookups;

        public FakeSkyInputSource Set(int sector, string name)
        {
            _inputs[sector] = Load(name);
            return this;
        }

        public FakeSkyInputSource SetRaw(int sector, SkyV7Input input,
            SkyV7InputHash hash)
        {
            _inputs[sector] = (input, hash);
            return this;
        }

        public void Remove(int sector) { _inputs.Remove(sector); }

        public bool TryGetInput(int sector, out SkyV7Input input,
            out SkyV7InputHash hash)
        {
            Lookups++;
            if (_inputs.TryGetValue(sector, out var r))
            {
                input = r.Item1;
                hash = r.Item2;
                return true;
            }
            // A missing sector yields false, a null input and the default hash.
            input = null;
            hash = default(SkyV7InputHash);
            return false;
        }
    }
}
