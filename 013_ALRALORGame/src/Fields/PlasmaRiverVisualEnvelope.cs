/*
 * Computes the plasma river's animated edge height as a pure function of angle, time, seed, flow
 * sign and width. TransportPhase turns time into an angular offset. UpperEdge subtracts that
 * offset from the angle and adds a small time-varying ripple to BaseEdge's seeded wave pattern.
 * LocalEdge then shrinks that edge by a circular taper across the river's radial width. Time is
 * validated through PlasmaRiverVisualEvents.ValidateTime, so negative or non-finite times throw.
 */
using System;
using ALRALOR.Shared.Fields;
using UnityEngine;

namespace ALRALOR.Game.Fields
{
    /// <summary>R9 visual-envelope constants and deterministic scalar probes.</summary>
    public static class PlasmaRiverVisualEnvelope
    {
        /// <summary>
        /// As a worked bound, BaseEdge peaks at (0.31667+0.14+0.04+0.045+0.015)*width =
        /// 0.5567*width, and the 0.004 ripple brings UpperEdge to at most 0.5607*width.
        /// </summary>
        public const double BodyMaxRatio = 0.561;
        public const double EventMaxRatio = 0.200;
        public const double MeshErrorBudgetRatio = 0.08;

        /// <summary>Canonical backward angular body/core/plume transport.</summary>
        public static double TransportPhase(double time, double sign, double factor)
        {
            PlasmaRiverVisualEvents.ValidateTime(time);
            // Only factors 1 and 10 are accepted, and the sign must be finite, though it may be
            // any magnitude.
            if ((factor != 1d && factor != 10d) || double.IsNaN(sign) || double.IsInfinity(sign))
                throw new ArgumentException("Expected supported transport factor and finite direction");
            // Time wraps at 2560, is scaled, wraps again, then maps to radians at one full turn
            // per 2560 units; time 640 with factor 1 gives π/2, while factor 10 gives 6400 % 2560
            // = 1280, so π.
            return sign * (((time % 2560.0) * factor) % 2560.0) * (Tau / 2560.0);
        }

        /// <summary>Displaced transport-only river upper edge, including modulation.</summary>
        public static double UpperEdge(
            double angle,
            double time,
            int seed,
            double sign,
            double width,
            double transportFactor = 1)
        {
            PlasmaRiverVisualEvents.ValidateTime(time);
            if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
                throw new ArgumentException("Expected positive finite width");
            // Subtracting the phase slides the whole edge pattern along the angle as time
            // advances.
            double moving = angle - TransportPhase(time, sign, transportFactor);
            const double FieldModulation = 0.004, FieldFrequency = 37.0;
            // The ripple's time term advances π/20 per unit, a 40-unit period that divides 2560
            // exactly 64 times, so the ripple has no jump when time wraps.
            return BaseEdge(moving, seed, width)
                + width * Math.Sin(moving * FieldFrequency
                    + (time % 2560.0)
                        * Math.PI / 20.0) * FieldModulation;
        }

        /// <summary>Actual sampler local river edge with its exact lower vertical taper.</summary>
        public static double LocalEdge(
            double angle,
            double radius,
            double time,
            int seed,
            double sign,
            double width,
            double midRadius,
            double transportFactor = 1)
        {
            // The clamp to 0.999 keeps thickness at least about 0.045, so the edge never collapses
            // to zero, even outside the band; at radius == midRadius, thickness is 1 and the
            // result equals UpperEdge.
            double normalized = Math.Min(0.999, Math.Abs((radius - midRadius) / (width * .5)));
            double thickness = Math.Sqrt(1.0 - normalized * normalized);
            // The subtracted sag term is zero at thickness 0 and 1 and largest at 0.5, where it
            // removes 0.00625*width.
            return UpperEdge(angle, time, seed, sign, width, transportFactor)
                * thickness - width * 0.025 * thickness * (1.0 - thickness);
        }

        /// <summary>
        /// Seeded periodic edge profile, always between about 0.2517*width and 0.5567*width, since
        /// the two peak terms are never negative.
        /// </summary>
        public static double BaseEdge(double theta, int seed, double width)
        {
            const double TurbulencePhaseScale = 4096.0;
            const double TurbulencePhaseStep = 0.013;
            const double SineWeight = 0.14, SharpWeight = 0.04;
            const double Rest = 0.3166666666666667, SlowWeight = 0.045;
            const double FastWeight = -0.015;
            const double AngularFrequency = 17.0, SharpFrequency = 43.0;
            const double SlowFrequency = 29.0, FastFrequency = 59.0;
            const double SharpExponent = 8.0, FastExponent = 16.0;
            // Casting to uint maps negative seeds into range; phase lies in [0, 4095*0.013], about
            // [0, 53.2].
            double phase = (uint)seed % TurbulencePhaseScale * TurbulencePhaseStep;
            // Clamping negative sine to 0 and raising it to the 8th or 16th power turns each lobe
            // into a narrow spike.
            double envelope = Math.Pow(Math.Max(0, Math.Sin(theta * AngularFrequency + phase)),
                    SharpExponent) * SineWeight
                + Math.Pow(Math.Max(0, Math.Sin(theta * SharpFrequency - phase)), FastExponent)
                    * SharpWeight;
            return width * (Rest + envelope + Math.Sin(theta * SlowFrequency + phase) * SlowWeight
                + Math.Cos(theta * FastFrequency) * FastWeight);
        }

        /// <summary>
        /// One full turn in radians, used to convert the 2560-unit cycle to an angle.
        /// </summary>
        private const double Tau = 2 * Math.PI;
    }
}
