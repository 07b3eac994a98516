namespace ALRALOR.Shared.Config
{
    /// <summary>Jump-gate size class; the wire carries it as int32 (JumpPointProto.caliber).</summary>
    public enum GateCaliber
    {
        S,
        M,
        L,
        XL
    }
}
