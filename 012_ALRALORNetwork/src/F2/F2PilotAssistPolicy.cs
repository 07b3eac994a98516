/*
 * Turns the flight schedule's value at a tick into brake availability, scaled braking acceleration
 * and a status label. A separate edge detector reports when the fuel or energy reserve newly turns
 * low.
 */
using System;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.PowerThermal.Flight;
namespace ALRALOR.Network.F2
{
    public static class F2BrakeAvailability
    {
        /// <summary>
        /// A null schedule yields zero availability.
        /// </summary>
        public static float Current(F2FlightSchedule schedule, ulong tick) => schedule?.AvailabilityAt(tick, 1) ?? 0f;
        /// <summary>
        /// A nominal value that is zero, negative, infinite or NaN yields zero, because NaN fails
        /// the &gt; 0 test.
        /// </summary>
        public static float Acceleration(float nominal, F2FlightSchedule schedule, ulong tick) => nominal > 0f && !float.IsInfinity(nominal) ? nominal * Current(schedule, tick) : 0f;
        public static string Text(F2FlightSchedule schedule, ulong tick, string reason)
        {
            if (schedule == null) return "BRAKING —";
            var availability = Current(schedule, tick);
            // Returns an empty string at full availability. A reason suffix is added only when
            // availability is partial.
            return availability <= 0f ? "BRAKE UNAVAILABLE" : availability < 1f ? "BRAKING WEAKER" + (string.IsNullOrEmpty(reason) ? "" : " · " + F2ServiceClientState.Reason(reason).ToUpperInvariant()) : "";
        }
    }
    public sealed class F2LowReserveTransitions
    {
        private bool seen,fuel,energy;
        public void Reset(){seen=false;fuel=energy=false;}
        /// <summary>
        /// Bit 1 means fuel just became low and bit 2 means energy just did. The first call after
        /// construction or Reset returns 0 and only records state. Example: (false,false), then
        /// (true,true) returns 3, and a repeated (true,true) returns 0.
        /// </summary>
        public int Observe(bool fuelLow,bool energyLow)
        { var bits=!seen?0:((fuelLow&&!fuel?1:0)|(energyLow&&!energy?2:0));seen=true;fuel=fuelLow;energy=energyLow;return bits; }
    }
}
