/*
 * Holds an asteroid's material and surface state, and throws ArgumentException from the
 * constructor or Validate for any value that is not a declared enum member or is the None member.
 */
using System;

namespace ALRALOR.Shared.ECS
{
    /// <summary>Asteroid material and surface state, validated on construction.</summary>
    public struct AsteroidSurface
    {
        public AsteroidMaterial Material { get; set; }
        public AsteroidSurfaceState State { get; set; }

        public AsteroidSurface(AsteroidMaterial material, AsteroidSurfaceState state)
        {
            Material = material;
            State = state;
            Validate(this);
        }

        /// <summary>
        /// Validate reads only the two properties, so it can be called on any value, including one
        /// built with the default constructor or changed through the setters.
        /// </summary>
        public static void Validate(AsteroidSurface surface)
        {
            if (!Enum.IsDefined(typeof(AsteroidMaterial), surface.Material) ||
                surface.Material == AsteroidMaterial.None ||
                !Enum.IsDefined(typeof(AsteroidSurfaceState), surface.State) ||
                surface.State == AsteroidSurfaceState.None)
                throw new ArgumentException("Unknown asteroid material or surface state");
        }
    }
}
