namespace ALRALOR.Shared.Config
{
    /// <summary>Kind of a restoration object; values mirror RestorationObjectKindProto (0–4).</summary>
    public enum RestorationObjectKind
    {
        Unspecified = 0,
        Gate = 1,
        Station = 2,
        Platform = 3,
        Other = 4
    }
}
