/*
 * Builds the coefficients for the two-impulse burn calculation. Channel 0 is treated as forward
 * and channel 1 as reverse, each supplying nominal power, fuel per joule and electric per joule.
 * Thrust comes from the ship TTX, and hull systems power, charge capacity and generator settings
 * come from the descriptor.
 */
using ALRALOR.Shared.Domain;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network.F2
{
    /// <summary>Descriptor-to-coefficient bridge for the existing two-impulse finite-burn calculation.</summary>
    public static class F2TripWire
    {
        public static F2TripDescriptor Coefficients(F2ShipDescriptorProto d, ShipTtxProto ttx)
        {
            // Returns null when either input is null or either of the first two channels is
            // absent. A missing generator gives zeros.
            if (d == null || ttx == null || d.Channels.Count < 2
                || !d.Channels[0].Present || !d.Channels[1].Present) return null;
            F2DescriptorChannelProto forward = d.Channels[0], reverse = d.Channels[1];
            return new F2TripDescriptor
            {
                ForwardW = forward.NominalW,
                ReverseW = reverse.NominalW,
                ForwardN = ttx.ThrustForwardN,
                ReverseN = ttx.ThrustReverseN,
                ForwardKgPerJ = forward.KgPerJ,
                ReverseKgPerJ = reverse.KgPerJ,
                ForwardElectricJPerJ = forward.ElectricJPerJ,
                ReverseElectricJPerJ = reverse.ElectricJPerJ,
                HullSystemsW = d.HullSystemsW,
                ChargeCapacityJ = d.ChargeCapacityJ,
                GeneratorOnSoc = d.Generator?.OnSoc ?? 0,
                GeneratorFuelJPerKg = d.Generator?.FuelJPerKg ?? 0,
                GeneratorEfficiency = d.Generator?.Efficiency ?? 0
            };
        }
    }
}
