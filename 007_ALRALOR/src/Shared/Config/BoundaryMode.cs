namespace ALRALOR.Shared.Config
{
    /// <summary>How a sector treats its boundary (ADR-0072).</summary>
    public enum BoundaryMode
    {
        /// <summary>Movement beyond the boundary folds into the opposite edge.</summary>
        Toroidal,
        /// <summary>A soft wall pushes ships back (SoftWallConfig).</summary>
        SoftWall,
        /// <summary>A radial soft wall pushes ships back toward the centre (RadialSoftWallConfig).</summary>
        RadialSoft,
        /// <summary>The boundary clamps movement.</summary>
        Hard
    }
}
