/*
 * Holds the ship, the selected preset and three powertrain profiles, along with cached exhaust and
 * body renderers and a property block. When enabled with a ship and exactly three profiles
 * assigned, it calls Bind with them; RequireRenderer resolves a named child renderer and throws if
 * it is not there.
 */
using System;
using UnityEngine;

namespace ALRALOR.Art.Ships.Preview
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed partial class SputnikPowertrainController : MonoBehaviour
    {
        [SerializeField] GameObject ship;
        [SerializeField, Range(0, 2)] int preset;
        [SerializeField] SputnikPowertrainProfile[] profiles = Array.Empty<SputnikPowertrainProfile>();

        /// <summary>
        /// Cached renderers and a reusable property block, filled by binding rather than
        /// serialized.
        /// </summary>
        Renderer exhaust;
        Renderer[] bodies;
        MaterialPropertyBlock block;

        public int Preset => preset;

        /// <summary>
        /// Transform.Find resolves the name as a child or a slash-separated path under the ship;
        /// throws if there is no such child or it has no Renderer.
        /// </summary>
        Renderer RequireRenderer(string name)
        {
            Renderer renderer = ship.transform.Find(name)?.GetComponent<Renderer>();
            if (renderer == null) throw new ArgumentException("Sputnik renderer missing: " + name);
            return renderer;
        }

        void OnEnable()
        {
            // Binding is skipped unless exactly three profiles are assigned.
            if (ship != null && profiles != null && profiles.Length == 3)
                Bind(ship, profiles);
        }
    }
}
