namespace ALRALOR.Game
{
    /// <summary>
    /// Which side of a gate an observer is on. The parade (front) side is the half-plane the
    /// gate's forward axis points into; the test uses the XZ plane only.
    /// </summary>
    public static class GateViewSide
    {
        /// <summary>An observer exactly in the gate plane counts as on the parade side.</summary>
        public static bool IsObserverOnParadeSide(float cameraX, float cameraZ, float gateX, float gateZ,
            float forwardX, float forwardZ)
            => (cameraX - gateX) * forwardX + (cameraZ - gateZ) * forwardZ >= 0f;
    }
}
