namespace ALRALOR.Game
{
    /// <summary>
    /// Stencil bit indices used by the renderer.
    /// </summary>
    public static class RenderStencil
    {
        /// <summary>Bit 2 (value 4) — the own-ship window gate.</summary>
        public const int OwnShipWindowBit = 2;

        /// <summary>Bit 4: the ring does not take the per-sector SpeedTint.</summary>
        public const int SpeedTintExcludedBit = 4;
    }
}
