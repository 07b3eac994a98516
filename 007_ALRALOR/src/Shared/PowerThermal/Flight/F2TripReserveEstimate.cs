namespace ALRALOR.Shared.PowerThermal.Flight;

using Math = System.Math;

/// <summary>
/// Protocol-only coefficients of a trip estimate (F2TripWire.Coefficients): forward and reverse
/// channel nominal power, thrust, fuel and electric cost per joule, hull systems load, the charge
/// store and the generator.
/// </summary>
public sealed class F2TripDescriptor
{
    public double ForwardW, ReverseW;
    public double ForwardN, ReverseN;
    public double ForwardKgPerJ, ReverseKgPerJ;
    public double ForwardElectricJPerJ, ReverseElectricJPerJ;
    public double HullSystemsW;
    public double ChargeCapacityJ;
    public double GeneratorOnSoc;
    public double GeneratorFuelJPerKg;
    public double GeneratorEfficiency;
}

/// <summary>Fuel a trip costs: total, the braking share, and the charge left on arrival.</summary>
public readonly struct F2TripReserve
{
    public F2TripReserve(double usedKg, double brakeKg, double generatorKg, double arrivalChargeJ, bool brakeWarning)
    {
        UsedKg = usedKg;
        BrakeKg = brakeKg;
        GeneratorKg = generatorKg;
        ArrivalChargeJ = arrivalChargeJ;
        BrakeWarning = brakeWarning;
    }

    public double UsedKg { get; }
    public double BrakeKg { get; }
    public double GeneratorKg { get; }
    public double ArrivalChargeJ { get; }
    /// <summary>The fuel on board does not cover the trip through its braking burn.</summary>
    public bool BrakeWarning { get; }
}

/// <summary>
/// Two-impulse finite-burn estimate: full forward thrust up to the cruise speed (or the lower peak
/// a short distance allows), coast, full reverse thrust to a stop. Thrust fuel is channel joules
/// times kg/J; the electric load (channel joules times electric J/J plus hull systems over the trip
/// time) comes out of the charge, and below the generator's switch-on level the generator covers
/// it with fuel.
/// </summary>
public static class F2TripReserveEstimate
{
    public static F2TripReserve Estimate(F2TripDescriptor trip, double fuelKg, double massKg, double distanceM,
        double speedMps, double chargeJ = double.NaN)
    {
        if (trip == null) throw new System.ArgumentNullException(nameof(trip));
        double capacity = Positive(trip.ChargeCapacityJ);
        double startCharge = double.IsNaN(chargeJ) ? capacity : Math.Max(0d, chargeJ);
        if (!(distanceM > 0d) || !(massKg > 0d) || !(speedMps > 0d) || !(trip.ForwardN > 0d) || !(trip.ReverseN > 0d)
            || double.IsInfinity(distanceM) || double.IsInfinity(massKg) || double.IsInfinity(speedMps))
            return new F2TripReserve(0d, 0d, 0d, startCharge, false);

        double forwardAccel = trip.ForwardN / massKg, reverseAccel = trip.ReverseN / massKg;
        // A short trip never reaches cruise speed: the peak is where the two burns meet.
        double peak = Math.Min(speedMps, Math.Sqrt(2d * distanceM / (1d / forwardAccel + 1d / reverseAccel)));
        double accelS = peak / forwardAccel, brakeS = peak / reverseAccel;
        double burnDistance = peak * peak / (2d * forwardAccel) + peak * peak / (2d * reverseAccel);
        double coastS = Math.Max(0d, distanceM - burnDistance) / peak;

        double forwardJ = Positive(trip.ForwardW) * accelS, reverseJ = Positive(trip.ReverseW) * brakeS;
        double accelKg = forwardJ * Positive(trip.ForwardKgPerJ);
        double brakeKg = reverseJ * Positive(trip.ReverseKgPerJ);

        double electricJ = forwardJ * Positive(trip.ForwardElectricJPerJ) + reverseJ * Positive(trip.ReverseElectricJPerJ)
                           + Positive(trip.HullSystemsW) * (accelS + coastS + brakeS);
        // The charge runs down to the generator's switch-on level; the generator covers the rest.
        double floor = Math.Min(startCharge, Positive(trip.GeneratorOnSoc) * capacity);
        double fromCharge = Math.Min(electricJ, Math.Max(0d, startCharge - floor));
        double deficit = electricJ - fromCharge;
        double generatorYield = Positive(trip.GeneratorFuelJPerKg) * Positive(trip.GeneratorEfficiency);
        double generatorKg = deficit > 0d && generatorYield > 0d ? deficit / generatorYield : 0d;
        double arrival = startCharge - fromCharge;

        double used = accelKg + brakeKg + generatorKg;
        return new F2TripReserve(used, brakeKg, generatorKg, arrival, fuelKg < used);
    }

    private static double Positive(double value) => double.IsNaN(value) || double.IsInfinity(value) || value < 0d ? 0d : value;
}
