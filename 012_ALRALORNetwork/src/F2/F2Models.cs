/*
 * Holds the HUD display thresholds and a fuel reserve value that derives a display name, fill
 * fraction and tonnage from raw mass and capacity.
 */
using System;
namespace ALRALOR.Network.F2 {
[Serializable] public sealed class F2HudDisplayConfig{public float FuelLow=.1f,EnergyLow=.1f,DiagnosticAlternationSeconds=2f;public double TelemetryStaleSeconds=2.5;public double StageReturnDwellSeconds=.5;}
/// <summary>
/// Known rejects zero, negative, NaN and infinite capacity, so Fraction becomes 0 and Quantity a
/// dash instead of dividing by a bad capacity. For example, 2500 kg is passed on as 2.5 with step
/// .1 and unit "t".
/// </summary>
public sealed class F2FuelReserve{public string Id{get;}public string Name=>Id=="diesel"||Id=="solarka"?"SOLARKA":Id=="hydrogen"?"HYDROGEN":Id;public double MassKg{get;}public double CapacityKg{get;}public bool Known=>CapacityKg>0&&!double.IsNaN(CapacityKg)&&!double.IsInfinity(CapacityKg);public double Fraction=>Known?MassKg/CapacityKg:0;public string Quantity=>Known?F2ShipReadoutModel.PositiveQuantity(MassKg/1000,.1,"t"):"—";public F2FuelReserve(string id,double massKg,double capacityKg){Id=id;MassKg=massKg;CapacityKg=capacityKg;}}
}
