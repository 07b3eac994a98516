namespace ALRALOR.Game;

/// <summary>
/// Shared "make the planet body show just surface + rings" processing: depending on the
/// <see cref="PlanetProcessingParams"/> it hides ring asteroids and the atmosphere shell,
/// turns off planet shadows and tints the named planet renderers.
/// </summary>
public static class PlanetProcessing
{
    /// <summary>
    /// Mutates <paramref name="bodyRoot"/> in place and returns the planet SPHERE's Unity diameter
    /// (0 when the root carries no sphere renderer). Each surface switch is authored per
    /// <see cref="PlanetProcessingParams"/> call site.
    /// </summary>
    public static float Apply(UnityEngine.GameObject bodyRoot, in PlanetProcessingParams p)
    {
        // A null root is treated like a body without a sphere, so callers always get a number
        // back.
        if (bodyRoot == null)
        {
            return 0f;
        }

        var diameter = 0f;
        // Passing true includes inactive children, so renderers that start hidden are still
        // stripped, measured and tinted.
        var renderers = bodyRoot.GetComponentsInChildren<UnityEngine.Renderer>(true);
        // One property block is reused for every renderer; GetPropertyBlock overwrites it each
        // time, so no tint carries over from an earlier renderer.
        var block = new UnityEngine.MaterialPropertyBlock();
        foreach (var r in renderers)
        {
            // Hiding wins over everything else: a hidden renderer is never measured,
            // shadow-stripped or tinted.
            if (p.HideRingAsteroids && !string.IsNullOrEmpty(p.RingAsteroidPrefix)
                && r.gameObject.name.StartsWith(p.RingAsteroidPrefix, System.StringComparison.Ordinal))
            {
                r.gameObject.SetActive(false);
            }
            else if (p.HideAtmosphere && r.gameObject.name == p.AtmosphereRendererName)
            {
                r.gameObject.SetActive(false);
            }
            else
            {
                // If several renderers share the sphere name, the last one visited sets the
                // diameter.
                if (!string.IsNullOrEmpty(p.SphereRendererName) && r.gameObject.name == p.SphereRendererName)
                {
                    // Unity diameter straight off the authored sphere renderer.
                    diameter = r.bounds.size.y;
                }

                if (p.DisablePlanetShadows)
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }

                if (p.DimPlanet && p.DimRendererNames != null
                    && System.Array.IndexOf(p.DimRendererNames, r.gameObject.name) >= 0)
                {
                    // Reading the existing block first keeps any other per-renderer overrides and
                    // changes only _BaseColor.
                    r.GetPropertyBlock(block);
                    block.SetColor("_BaseColor", p.PlanetTint);
                    r.SetPropertyBlock(block);
                }
            }
        }

        return diameter;
    }
}
