/*
 * Memoises one bright-star float array per sector. A stored array is reused only when both the
 * input hash and the algorithm tag match those it was built with. Otherwise the create callback
 * rebuilds it and the new array replaces the sector's old entry.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V7.Identity;

namespace ALRALOR.Game.SkyV7 {
    internal sealed class SkyV7ScreenStarCatalogCache {
        internal const string AlgorithmVersion="sfBrightList-v1";
        private sealed class Entry {
            internal SkyV7InputHash Input;
            internal string Algorithm="";
            internal float[] Bright;
        }
        private readonly Dictionary<int,Entry> entries=new Dictionary<int,Entry>();
        internal void Clear(){entries.Clear();}
        internal bool TryGet(int sector,SkyV7InputHash input,out float[] bright,
            string algorithm=AlgorithmVersion){
            // An entry for the sector with a different input or algorithm counts as a miss and is
            // left in place.
            Entry entry; if(entries.TryGetValue(sector,out entry)&&entry.Input==input
                &&entry.Algorithm==algorithm){
                bright=entry.Bright;return true;
            }
            bright=null;return false;
        }
        internal float[] GetOrCreate(int sector,SkyV7InputHash input,Func<float[]> create,
            string algorithm=AlgorithmVersion){
            if(create==null){throw new ArgumentNullException("create");}
            float[] bright;
            if(TryGet(sector,input,out bright,algorithm)){return bright;}
            // A null result from create is stored as an empty array, so GetOrCreate never returns
            // null.
            bright=create()??Array.Empty<float>();
            entries[sector]=new Entry{Input=input,Algorithm=algorithm,Bright=bright};
            return bright;
        }
    }
}
