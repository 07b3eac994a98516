using UnityEngine;

namespace ALRALOR.Game
{
    public sealed partial class OwnShipWindowMask
    {
        /// <summary>
        /// Takes the markers down: the LOD groups get their own renderers back, the marker objects
        /// and their materials are destroyed.
        /// </summary>
        private void Clear()
        {
            foreach (var (group, original) in lodBindings)
                if (group != null) group.SetLODs(original);
            lodBindings.Clear();
            foreach (var (_, marker) in markers)
                if (marker != null) Release(marker.gameObject);
            markers.Clear();
            foreach (var material in materials.Values)
                if (material != null) Release(material);
            materials.Clear();
        }
    }
}
