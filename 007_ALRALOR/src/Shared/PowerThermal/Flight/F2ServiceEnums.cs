namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>Rounding of service prices (catalog purchase.rounding).</summary>
public enum F2PriceRounding
{
    /// <summary>"ceil-per-operation": each operation is rounded up to a whole credit.</summary>
    CeilPerOperation,
    /// <summary>"ceil-to-10": each operation is rounded up to a multiple of 10 credits.</summary>
    CeilTo10,
}

/// <summary>Partial purchase policy (catalog purchase.partial).</summary>
public enum F2PartialPurchase
{
    /// <summary>"max-affordable": buy as much as the free credits allow.</summary>
    MaxAffordable,
    /// <summary>"full-only": refuse unless the full amount is affordable.</summary>
    FullOnly,
}

/// <summary>Ship size class; ordered, a repair tier accepts sizes up to its own. Parsed by name.</summary>
public enum F2ShipSize
{
    S,
    M,
    L,
}

/// <summary>Ship generation; ordered, a repair tier accepts generations up to its own. Parsed by name.</summary>
public enum F2ShipGeneration
{
    G0,
    G1,
    G2,
}
