namespace ALRALOR.Shared.Config
{
    /// <summary>Jump-gate condition; lowercase names match the sector JSON. The wire carries it as int32.</summary>
    public enum GateCondition
    {
        operational,
        wrecked
    }
}
