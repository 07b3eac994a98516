namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// HUD readout of one ship (schema 1): charge, fuel, temperature, electric supply word, flags, four
/// channel limiting reasons (forward, reverse, lateral, yaw) and one panel plus one diagnostic per
/// module in the descriptor's module order.
/// </summary>
public sealed class F2ShipReadout
{
    public ulong Tick;
    public uint HudSchemaVersion = F2HudCodec.SchemaVersion;
    /// <summary>Packed by F2HudCodec.Electric: state in bits 7–9, percent in bits 0–6.</summary>
    public uint ElectricSupply;
    public float ChargeJ;
    public float[] FuelKg = System.Array.Empty<float>();
    public float TemperatureK;
    public F2ReadoutFlags Flags;
    /// <summary>Per channel; "" means no limiting reason.</summary>
    public string[] LimitReasons = { "", "", "", "" };
    public F2ModuleMiniPanelState[] Modules = System.Array.Empty<F2ModuleMiniPanelState>();
    public F2ModuleObservation[] Diagnostics = System.Array.Empty<F2ModuleObservation>();
}
