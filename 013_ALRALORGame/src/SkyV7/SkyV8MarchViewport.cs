namespace ALRALOR.Game.SkyV7 {
    /// <summary>Immutable visible output bounds for one broker-owned march operation.</summary>
    public readonly struct SkyV8MarchViewport {
        public readonly int X;
        public readonly int Y;
        public readonly int Edge;

        public SkyV8MarchViewport(int x, int y, int edge) {
            X = x; Y = y; Edge = edge;
        }

        // COMPOSE/ATT operate in massless whole-face coordinates; all direct
        // march, normal-dependent, and effect steps are parent-tile-local.
        public static SkyV8MarchViewport For(SkyV8MarchStep step, int tileX, int tileY, int parentEdge) {
            bool massless = step.Pass == "COMPOSE" || step.Pass == "ATT";
            int edge = step.RegionEdge > 0 ? step.RegionEdge : parentEdge;
            // This bound is the concrete output/projection safety invariant.
            bool inside = edge > 0 && edge <= parentEdge
                && step.RegionX >= 0 && step.RegionY >= 0
                && step.RegionX + edge <= parentEdge && step.RegionY + edge <= parentEdge;
            if (!inside)
                throw new System.ArgumentException("Region outside parent viewport");
            // Only COMPOSE and ATT add the tile origin; other passes stay tile-local.
            return new SkyV8MarchViewport((massless ? tileX : 0) + step.RegionX,
                (massless ? tileY : 0) + step.RegionY, edge);
        }
    }
}
