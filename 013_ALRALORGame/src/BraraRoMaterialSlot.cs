using System;
using UnityEngine;
using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Game
{
    /// <summary>
    /// Per-path material lifetime: holds one brararo material, kept alive as long
    /// as its SectorSkySet so resolving the same set again reuses it instead of
    /// rebuilding.
    /// </summary>
    public sealed class BraraRoMaterialSlot
    {
        /// <summary>
        /// The set the material was built for; null whenever Material is null.
        /// </summary>
        public SectorSkySet Set { get; private set; }
        public Material Material { get; private set; }

        public Material Resolve(SectorSkySet set, Material template, Texture2D tables)
        {
            if (set == null || set.BraraRo == null || template == null || tables == null)
                return null;
            // Reuses only for the same set instance, not an equal one.
            if (ReferenceEquals(Set, set) && Material != null)
                return Material;
            // A different set destroys the old material before building the new one.
            Release();
            var sky = set.BraraRo;
            Material = BraraRoMaterialFactory.Create(template, tables, sky.Cubemaps, sky.Parameters, sky.DisplaySaturation, sky.SkyboxMultiplier, set.Skybox);
            Set = set;
            return Material;
        }

        /// <summary>
        /// Takes over the other slot's material for the same set instead of creating
        /// another. Ownership moves with the material; the other slot stops tracking it.
        /// </summary>
        public bool TryAdoptFrom(BraraRoMaterialSlot other, SectorSkySet set)
        {
            if (other == null || ReferenceEquals(other, this) || set == null)
                return false;
            // Only the other slot's current material for exactly this set.
            if (!ReferenceEquals(other.Set, set) || other.Material == null)
                return false;
            // Avoids destroying the material being taken over when both slots already hold it.
            if (!ReferenceEquals(Material, other.Material))
                Release();
            Material = other.Material;
            Set = set;
            // The other slot is cleared so its Release cannot destroy the adopted material.
            other.Material = null;
            other.Set = null;
            return true;
        }

        public void Release()
        {
            if (Material != null)
            {
                // Destroy is deferred in play mode; edit mode needs DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(Material);
                else UnityEngine.Object.DestroyImmediate(Material);
            }
            Material = null;
            Set = null;
        }
    }
}
