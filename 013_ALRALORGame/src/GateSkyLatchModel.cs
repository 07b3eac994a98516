using ALRALOR.Network.World;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Game
{
    /// <summary>
    /// Whether a gate can take the early sky swap (latch) while the ship passes it: only gates
    /// of a calibre whose geometry is known, so the passage can be predicted.
    /// </summary>
    public static class GateSkyLatchModel
    {
        public static bool IsCaliberSupported(JumpGateSnapshot gate)
            => GateGeometry.GapWidth_m(gate.Caliber) > 0f;
    }
}
