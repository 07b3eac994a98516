/*
 * Holds HUD display thresholds and a read-only fuel reserve whose fraction and quantity text
 * depend on a positive, finite capacity.
 */
namespace ALRALOR.Network.F2;

[System.Serializable] public sealed class F2HudDisplayConfig { public float FuelLow = .1f, EnergyLow = .1f, DiagnosticAlternationSeconds = 2; public double TelemetryStaleSeconds = 2.5; public double StageReturnDwellSeconds = .5; }
public sealed class F2FuelReserve
{
    public string Id { get; } public string Name => Id == "diesel" || Id == "solarka" ? "SOLARKA" : Id == "hydrogen" ? "HYDROGEN" : Id;
    public double MassKg { get; } public double CapacityKg { get; } public bool Known => CapacityKg > 0 && !double.IsNaN(CapacityKg) && !double.IsInfinity(CapacityKg);
    /// <summary>
    /// Unknown capacity yields 0; 250 kg of 1000 kg gives 0.25, unclamped above capacity.
    /// </summary>
    public double Fraction => Known ? MassKg / CapacityKg : 0;
    public string Quantity => Known ? F2ShipReadoutModel.PositiveQuantity(MassKg / 1000, .1, "t") : "—";
    public F2FuelReserve(string id, double massKg, double capacityKg) { Id = id; MassKg = massKg; CapacityKg = capacityKg; }
}
