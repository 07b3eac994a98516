/*
 * Loads a canonical sector config from bytes checked against a SHA-256 digest and answers
 * questions about each instance by its index in that config. The constructor indexes definitions
 * by id and rejects harmonic drifts whose peak speed leaves float range. Evaluate turns an
 * instance and a time into a FieldState holding the drifted position, velocity, radii, edge and
 * family value, and AllowsState checks a supplied state against the same instance's family and
 * shape rules. Sample takes position and shape from a given state rather than recomputing them,
 * wraps them in a stationary CompiledField and hands both to FieldGeometrySampler.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;

namespace ALRALOR.Shared.Fields
{
    using Math = System.Math;
    public sealed class CanonicalFieldEvaluator
    {
        private readonly SectorEnvironmentConfig config;
        /// <summary>
        /// Keyed ordinally by DefinitionId; Add in the constructor throws on a repeated id, and
        /// every per-index lookup below goes through this map, so an instance naming an unknown
        /// definition fails with KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<string, FieldDefinition> definitions = new Dictionary<string, FieldDefinition>(StringComparer.Ordinal);
        public int Count => config.Instances.Length;
        public double BaseTemperatureK => config.Base.temperatureK;
        public double BaseHeatingW => config.Base.externalHeatingW;
        public double BaseCoolingW => config.Base.externalCoolingW;
        public CanonicalFieldEvaluator(byte[] bytes, byte[] sha256)
        {
            config = SectorEnvironmentRuntime.ReadCanonical(bytes, sha256);
            foreach (var d in config.Definitions)
            {
                definitions.Add(d.DefinitionId, d);
            }
            foreach (var i in config.Instances)
            {
                if (i.Drift is HarmonicTranslation ht)
                {
                    // Peak speed of a sine drift is amplitude times the angular frequency
                    // 2π/period; a zero amplitude short-circuits to 0 so that a zero period cannot
                    // produce 0 times infinity, which is NaN. Example: amplitude 5 m and period 10
                    // s give about 3.14 m/s.
                    double Speed(double amplitude, double period) => amplitude == 0d ? 0d : amplitude * (2d * Math.PI / period);
                    // Each axis must be finite and at most float.MaxValue, otherwise Require
                    // throws FieldValidationException tagged canonical.motion, so a bad drift
                    // fails during construction.
                    EnvironmentDataset.Require(EnvironmentDataset.Finite(Speed(ht.AmplitudeXM, ht.PeriodXSeconds)) && Speed(ht.AmplitudeXM, ht.PeriodXSeconds) <= float.MaxValue && EnvironmentDataset.Finite(Speed(ht.AmplitudeYM, ht.PeriodYSeconds)) && Speed(ht.AmplitudeYM, ht.PeriodYSeconds) <= float.MaxValue, "canonical.motion", "Velocity exceeds finite motion admission");
                }
            }
        }
        /// <summary>
        /// Only ResourceArea instances get a descriptor; every other family returns null.
        /// </summary>
        public ResourceAreaDescriptor? GetResourceArea(int index) => definitions[config.Instances[index].DefinitionId].Family == FieldFamily.ResourceArea ? new ResourceAreaDescriptor(config.Instances[index]) : null;
        public bool IsMoving(int index)
        {
            // A harmonic drift with both amplitudes zero counts as stationary, the same case in
            // which Evaluate leaves the center at its base position with zero velocity.
            return config.Instances[index].Drift is HarmonicTranslation ht && (ht.AmplitudeXM != 0d || ht.AmplitudeYM != 0d);
        }
        internal bool AllowsValue(int index, double value)
        {
            // Thermal deltas may be negative; every other family needs a value of zero or more,
            // and NaN fails that comparison.
            return definitions[config.Instances[index].DefinitionId].Family == FieldFamily.Thermal || value >= 0d;
        }
        internal bool AllowsState(int index, FieldState state)
        {
            var instance = config.Instances[index];
            var family = definitions[instance.DefinitionId].Family;
            // Any shape that is not a circle, annulus or strip is classed as an ellipse here.
            var geometry = instance.Shape is CircleShape ? FieldShapeKind.Circle : instance.Shape is AnnulusShape ? FieldShapeKind.Annulus : instance.Shape is StripShape ? FieldShapeKind.Strip : FieldShapeKind.Ellipse;
            // ResourceArea states are never accepted, whatever their content.
            if (family == FieldFamily.ResourceArea) return false;
            // Common checks: finite, matching family and shape, 0 ≤ Inner < Outer, a value the
            // family allows and a positive edge.
            if (!state.IsFinite || state.Family != family || state.Shape != geometry || state.Inner < 0d || state.Outer <= state.Inner || !AllowsValue(index, state.Value) || state.Edge <= 0d) return false;
            if (geometry == FieldShapeKind.Strip)
            {
                // For a strip SemiAxisBM holds the full width, as Evaluate fills it, so the width
                // must reach twice the minimum semi-axis and the edge may use at most half of the
                // shorter of length and width.
                if (!(state.SemiAxisBM >= 2d * EnvironmentDataset.MinimumEllipseSemiAxisM && state.Outer >= EnvironmentDataset.MinimumEllipseSemiAxisM && state.Edge <= Math.Min(state.Outer, state.SemiAxisBM) / 2d)) return false;
            }
            else if (geometry == FieldShapeKind.Annulus)
            {
                // An annulus edge may span at most half the ring thickness; radii 10 and 30 allow
                // an edge up to 10.
                if (!(state.Edge <= (state.Outer - state.Inner) / 2d)) return false;
            }
            else if (!(state.EdgeStartQ0 >= 0d && state.EdgeStartQ0 < 1d)) return false;
            // Circles and ellipses reach here only with q0 in [0,1); an ellipse also needs a
            // positive minor axis.
            return geometry != FieldShapeKind.Ellipse || state.SemiAxisBM > 0d;
        }
        public FieldState Evaluate(int index, double time)
        {
            FieldGeometrySampler.ValidateTime(time);
            var instance = config.Instances[index];
            var definition = definitions[instance.DefinitionId];
            double x = instance.BaseCenter.X, y = instance.BaseCenter.Y, ax = 0d, ay = 0d;
            if (instance.Drift is HarmonicTranslation motion)
            {
                // Time is reduced modulo the period before it is scaled to an angle, which keeps
                // the sine argument small for large times. Example: period 10 s, t = 25 s and
                // phase 0 give 25 % 10 = 5, an angle of π, an offset of about 0 and a velocity of
                // -A·2π/10.
                double px = 2d * Math.PI * (time % motion.PeriodXSeconds / motion.PeriodXSeconds) + motion.PhaseXRadians;
                double py = 2d * Math.PI * (time % motion.PeriodYSeconds / motion.PeriodYSeconds) + motion.PhaseYRadians;
                x += motion.AmplitudeXM * Math.Sin(px);
                y += motion.AmplitudeYM * Math.Sin(py);
                // Velocity is the time derivative of the offset; a zero amplitude yields exactly 0
                // without evaluating 2π/period.
                ax = motion.AmplitudeXM == 0d ? 0d : motion.AmplitudeXM * (2d * Math.PI / motion.PeriodXSeconds) * Math.Cos(px);
                ay = motion.AmplitudeYM == 0d ? 0d : motion.AmplitudeYM * (2d * Math.PI / motion.PeriodYSeconds) * Math.Cos(py);
            }
            bool ring = instance.Shape is AnnulusShape;
            double inner = ring ? ((AnnulusShape)instance.Shape).InnerRadiusM : 0d;
            var ellipse = instance.Shape as EllipseShape;
            var strip = instance.Shape as StripShape;
            double dx = strip == null ? 0d : strip.EndXM - instance.BaseCenter.X;
            double dy = strip == null ? 0d : strip.EndYM - instance.BaseCenter.Y;
            // Outer is the strip length from base center to its end point, the annulus outer
            // radius, semi-axis A of an ellipse, or otherwise the circle radius; any other shape
            // fails the circle cast.
            double outer = strip != null ? FieldGeometrySampler.Hypot(dx, dy) : ring ? ((AnnulusShape)instance.Shape).OuterRadiusM : (ellipse?.SemiAxisAM ?? ((CircleShape)instance.Shape).RadiusM);
            // ResourceArea has no edge; circles and ellipses derive it from q0, so outer 100 and
            // q0 0.8 give 20; annuli and strips use the authored width.
            double edge = definition.Family == FieldFamily.ResourceArea ? 0d : !ring && strip == null ? outer * (1d - instance.EdgeStartQ0!.Value) : instance.EdgeWidthM!.Value;
            // Thermal, SolarWind and Resistance values come from the shared definition, while Dust
            // and EmStorm values come from each instance's payload.
            double value = definition.Payload switch { ThermalPayload p => p.DeltaTemperatureK, SolarWindPayload p => p.Strength, ResistancePayload p => p.ResistanceCoefficient, DustPayload => ((DustInstancePayload)instance.Payload!).VisualAttenuationPerKm, EmStormPayload => ((EmStormInstancePayload)instance.Payload!).PeakPowerW, ResourceAreaPayload => 0d, _ => throw new ArgumentException("Invalid canonical family") };
            // The state id is index + 1. The minor slot holds the strip width or ellipse axis B,
            // and rotation is the strip's direction angle or the ellipse rotation.
            var state = new FieldState(index + 1, x, y, ax, ay, inner, outer, edge, value, definition.Family, strip != null ? FieldShapeKind.Strip : ring ? FieldShapeKind.Annulus : ellipse == null ? FieldShapeKind.Circle : FieldShapeKind.Ellipse, strip?.WidthM ?? ellipse?.SemiAxisBM ?? 0d, strip != null ? Math.Atan2(dy, dx) : ellipse?.RotationRadians ?? 0d, instance.EdgeStartQ0.GetValueOrDefault(), dx, dy);
            // The state and its motion terms must also pass MotionTolerance without NaN, or
            // Require throws FieldValidationException.
            EnvironmentDataset.Require(state.IsFinite && !double.IsNaN(FieldState.MotionTolerance(x)) && !double.IsNaN(FieldState.MotionTolerance(y)) && !double.IsNaN(FieldState.MotionTolerance(ax)) && !double.IsNaN(FieldState.MotionTolerance(ay)), "canonical.motion", "Numerical motion admission refused");
            return state;
        }
        internal FieldContribution Sample(int index, EnvironmentQuery query, FieldState state)
        {
            var i = config.Instances[index];
            var definition = definitions[i.DefinitionId];
            // Position, radii, edge and value come from the given state, so the compiled copy gets
            // a zero center and the drift values ValidateCore uses for a static drift: zero
            // amplitudes, unit periods and zero phases.
            var compiled = new CompiledField(i.FieldId, definition.Family, state.Edge, state.Value, 0d, 0d, state.Inner, state.Outer, state.Shape == FieldShapeKind.Annulus, 0d, 0d, 1d, 1d, 0d, 0d, i.WindingSign.GetValueOrDefault(), state.SemiAxisBM, state.RotationRadians, state.EdgeStartQ0, state.Shape == FieldShapeKind.Strip, state.StripDeltaXM, state.StripDeltaYM);
            // The evaluated center reaches the sampler through FieldGeometry, built from state.X
            // and state.Y.
            return FieldGeometrySampler.Sample(in compiled, query, new FieldGeometry(state.X, state.Y, compiled.Ring, state.Inner, state.Outer, compiled.Minor, compiled.Rotation, compiled.Strip, compiled.StripDeltaXM, compiled.StripDeltaYM));
        }
    }
}
