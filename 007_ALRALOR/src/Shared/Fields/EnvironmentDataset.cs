/*
 * Validates authored field definitions and instances and compiles them into a read-only, id-sorted
 * array of CompiledField records that callers read by index. Create runs Validate, which checks
 * the base temperature and powers and then the full rule set, and then runs the rule set a second
 * time to fill the compiled array before sorting it ordinally by field id. ValidateCore carries
 * all rules: unique ids, resolvable references, family and payload pairing, shape and edge
 * constraints, drift ranges, and extents that fit single-precision floats. With checkNumbers off
 * it skips the numeric range checks, and ValidateStructure uses that mode. Every failure throws
 * FieldValidationException with a path such as instances[3](id).shape and a reason.
 */
using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.Fields
{
    using Math = System.Math;
    /// <summary>Read-only canonical sector snapshot; stored arrays never expose mutation.</summary>
    public sealed class EnvironmentDataset
    {
        /// <summary>
        /// Smallest accepted ellipse semi-axis, strip length and strip half-width; AllowsState in
        /// the evaluator applies the same bound.
        /// </summary>
        internal const double MinimumEllipseSemiAxisM = 3.028613416067506e-269;
        /// <summary>
        /// Sorted ordinally by Id in Create, so indices follow id order, not input order.
        /// </summary>
        internal readonly CompiledField[] Fields;
        public double BaseTemperatureK { get; }
        public double BaseHeatingW { get; }
        public double BaseCoolingW { get; }
        public int Count => Fields.Length;

        public string GetFieldId(int index) => Fields[index].Id;

        /// <summary>
        /// Non-null only for ResourceArea fields, set when the field is compiled.
        /// </summary>
        public ResourceAreaDescriptor? GetResourceArea(int index) => Fields[index].ResourceArea;

        private EnvironmentDataset(double temperature, double heating, double cooling, CompiledField[] fields) { BaseTemperatureK = temperature; BaseHeatingW = heating; BaseCoolingW = cooling; Fields = fields; }
        public static EnvironmentDataset Create(double baseTemperatureK, double baseHeatingW, double baseCoolingW, FieldDefinition[] definitions, FieldInstance[] instances)
        {
            // Validate already runs the full rules once; the second ValidateCore pass repeats them
            // while filling the array.
            Validate(baseTemperatureK, baseHeatingW, baseCoolingW, definitions, instances);
            var compiled = new CompiledField[instances.Length];
            // Slot d is written for instance d, since any instance that fails throws before Create
            // returns.
            ValidateCore(definitions, instances, compiled, true);
            // Field ids are unique, so the ordinal sort yields a single order whatever the input
            // order was.
            Array.Sort(compiled, (a, b) => StringComparer.Ordinal.Compare(a.Id, b.Id));
            return new EnvironmentDataset(baseTemperatureK, baseHeatingW, baseCoolingW, compiled);
        }
        public static void Validate(double baseTemperatureK, double baseHeatingW, double baseCoolingW, FieldDefinition[] definitions, FieldInstance[] instances)
        {
            // Base temperature must be finite and above zero; heating and cooling may be zero.
            Require(Positive(baseTemperatureK), "base.temperatureK", "Expected finite positive temperature");
            Require(Nonnegative(baseHeatingW), "base.externalHeatingW", "Expected finite nonnegative power");
            Require(Nonnegative(baseCoolingW), "base.externalCoolingW", "Expected finite nonnegative power");
            ValidateCore(definitions, instances, null, true);
        }
        internal static void ValidateStructure(FieldDefinition[] definitions, FieldInstance[] instances)
        {
            // Structural mode still enforces ids, references, payload types, shape and family
            // pairing, the presence of edge parameters, winding and drift kinds, but not numeric
            // ranges or extents, and it compiles nothing.
            ValidateCore(definitions, instances, null, false);
        }
        private static void ValidateCore(FieldDefinition[] definitions, FieldInstance[] instances, CompiledField[] fields, bool checkNumbers)
        {
            Require(definitions != null, "definitions", "Required input");
            Require(instances != null, "instances", "Required input");
            // Maps each definition id to its family and its definition-level peak for the instance
            // pass.
            var known = new Dictionary<string, (FieldFamily Family, double Peak)>(StringComparer.Ordinal);
            for (int d = 0; d < definitions.Length; d++)
            {
                var definition = definitions[d];
                string path = "definitions[" + d + "]";
                Require(definition != null, path, "Required definition");
                Require(!string.IsNullOrWhiteSpace(definition.DefinitionId), path + ".definitionId", "Expected nonempty id");
                // Later paths carry the id, for example definitions[2](heat).
                path += "(" + definition.DefinitionId + ")";
                Require(!known.ContainsKey(definition.DefinitionId), path, "Duplicate definitionId");
                // The payload type must match the family; Thermal, SolarWind and ResistiveMedium
                // take their peak from the definition, while Dust, EmStorm and ResourceArea record
                // 0 here because their peak, if any, is read from the instance.
                double peak = definition.Family switch { FieldFamily.Thermal when definition.Payload is ThermalPayload p => p.DeltaTemperatureK, FieldFamily.SolarWind when definition.Payload is SolarWindPayload p => p.Strength, FieldFamily.ResistiveMedium when definition.Payload is ResistancePayload p => p.ResistanceCoefficient, FieldFamily.Dust when definition.Payload is DustPayload => 0d, FieldFamily.EmStorm when definition.Payload is EmStormPayload => 0d, FieldFamily.ResourceArea when definition.Payload is ResourceAreaPayload => 0d, _ => throw new FieldValidationException(path + ".payload", "Unsupported family or mismatched payload") };
                if (checkNumbers)
                {
                    // Only Thermal may be negative.
                    Require(Finite(peak) && (definition.Family == FieldFamily.Thermal || peak >= 0d), path + ".payload", "Invalid family value");
                }
                known.Add(definition.DefinitionId, (definition.Family, peak));
            }
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            double dustPeakSum = 0d, emPeakSum = 0d;
            for (int d = 0; d < instances.Length; d++)
            {
                var instance = instances[d];
                string path = "instances[" + d + "]";
                Require(instance != null, path, "Required instance");
                Require(!string.IsNullOrWhiteSpace(instance.FieldId), path + ".fieldId", "Expected nonempty id");
                path += "(" + instance.FieldId + ")";
                // HashSet.Add returns false on a repeated id, which fails the check.
                Require(identifiers.Add(instance.FieldId), path, "Duplicate fieldId");
                Require(!string.IsNullOrWhiteSpace(instance.DefinitionId), path + ".definitionId", "Expected nonempty id");
                // A reference to an undeclared definition fails here, in structural mode too.
                Require(known.TryGetValue(instance.DefinitionId, out var definition), path + ".definitionId", "Dangling definition reference");
                double peak = definition.Peak;
                if (definition.Family == FieldFamily.Dust)
                {
                    Require(instance.Payload is DustInstancePayload, path + ".payload", "Expected Dust instance peak");
                    // Dust and EmStorm peaks come from the instance and are summed per family.
                    peak = ((DustInstancePayload)instance.Payload!).VisualAttenuationPerKm;
                    dustPeakSum += peak;
                }
                else if (definition.Family == FieldFamily.EmStorm)
                {
                    Require(instance.Payload is EmStormInstancePayload, path + ".payload", "Expected EmStorm instance peak");
                    peak = ((EmStormInstancePayload)instance.Payload!).PeakPowerW;
                    emPeakSum += peak;
                }
                else if (definition.Family == FieldFamily.ResourceArea)
                {
                    Require(instance.Payload is ResourceAreaInstancePayload, path + ".payload", "Expected resource area profile");
                    var resource = (ResourceAreaInstancePayload)instance.Payload!;
                    Require(resource.Content == ResourceAreaContent.Ore || resource.Content == ResourceAreaContent.Debris, path + ".payload.content", "Unknown area content");
                    // Structural mode only requires the three resource parameters to be present;
                    // numeric mode also needs them finite and positive.
                    Require(resource.ActivationDistance_m.HasValue && (!checkNumbers || Positive(resource.ActivationDistance_m.Value)), path + ".payload.activationDistance_m", "Expected authored finite positive D");
                    Require(resource.MaxReturnAccel_mps2.HasValue && (!checkNumbers || Positive(resource.MaxReturnAccel_mps2.Value)), path + ".payload.maxReturnAccel_mps2", "Expected authored finite positive A");
                    Require(resource.CurveExponent.HasValue && (!checkNumbers || Positive(resource.CurveExponent.Value)), path + ".payload.curveExponent", "Expected authored finite positive n");
                }
                else
                {
                    // Other families may not carry an instance payload.
                    Require(instance.Payload == null, path + ".payload", "Foreign instance payload");
                }
                if (checkNumbers)
                {
                    Require(Finite(peak) && (definition.Family == FieldFamily.Thermal || peak >= 0d), path + ".payload", "Invalid instance peak");
                }
                if (checkNumbers)
                {
                    // The running Dust and EmStorm sums must stay finite, so two instances each
                    // near double.MaxValue fail at the second with the overlap error.
                    Require(Finite(dustPeakSum) && Finite(emPeakSum), path + ".payload", "Unrepresentable peak overlap");
                }
                bool strip = instance.Shape is StripShape;
                double sx = 0d, sy = 0d;
                double outer = 0d, inner = 0d, minor = 0d, rotation = 0d;
                bool ring = instance.Shape is AnnulusShape;
                var stripShape = instance.Shape as StripShape;
                if (stripShape != null)
                {
                    if (checkNumbers) Require(Finite(stripShape.EndXM) && Finite(stripShape.EndYM) && Positive(stripShape.WidthM), path + ".shape", "Invalid strip endpoint or width");
                    // The strip runs from the base center to its end point; sx, sy is that vector,
                    // outer its length and minor the full width.
                    sx = stripShape.EndXM - instance.BaseCenter.X;
                    sy = stripShape.EndYM - instance.BaseCenter.Y;
                    outer = FieldGeometrySampler.Hypot(sx, sy);
                    minor = stripShape.WidthM;
                    // Length and half-width must both reach the minimum semi-axis.
                    if (checkNumbers) Require(Positive(outer) && outer >= MinimumEllipseSemiAxisM && minor / 2.0 >= MinimumEllipseSemiAxisM, path + ".shape", "Degenerate or numerically unsupported strip");
                    rotation = Math.Atan2(sy, sx);
                }
                else if (instance.Shape is CircleShape circle)
                {
                    outer = circle.RadiusM;
                }
                else if (instance.Shape is AnnulusShape annulus)
                {
                    inner = annulus.InnerRadiusM;
                    outer = annulus.OuterRadiusM;
                }
                else if (instance.Shape is EllipseShape ellipse)
                {
                    outer = ellipse.SemiAxisAM;
                    minor = ellipse.SemiAxisBM;
                    rotation = ellipse.RotationRadians;
                    // Axis B must be positive and rotation finite, and both axes must reach the
                    // minimum semi-axis.
                    if (checkNumbers) Require(Positive(minor) && Finite(rotation), path + ".shape", "Invalid ellipse axes or rotation");
                    if (checkNumbers)
                    {
                        Require(outer >= MinimumEllipseSemiAxisM && minor >= MinimumEllipseSemiAxisM, path + ".shape", "Ellipse axes below double normalization limit");
                    }
                }
                else
                {
                    // A null shape or any other shape type is rejected in both modes.
                    throw new FieldValidationException(path + ".shape", "Unsupported topology");
                }
                // Every shape needs a positive outer size; an annulus also needs 0 < inner <
                // outer.
                if (checkNumbers) Require(Positive(outer) && (!ring || (Positive(inner) && inner < outer)), path + ".shape", "Invalid radii");
                double edge;
                if (definition.Family == FieldFamily.ResourceArea)
                {
                    // Resource areas must be ellipses with neither q0 nor an edge width, and they
                    // compile with edge 0.
                    Require(instance.Shape is EllipseShape && instance.EdgeStartQ0 == null && instance.EdgeWidthM == null, path + ".shape", "Resource area requires ellipse axes without scalar edge");
                    edge = 0d;
                }
                else if (ring || strip)
                {
                    // Annuli and strips need an absolute edge width and no q0; the width may be at
                    // most half the ring thickness (radii 10 and 30 allow 10) or half of the
                    // shorter of strip length and width.
                    Require(instance.EdgeStartQ0 == null && instance.EdgeWidthM != null && (!checkNumbers || (Positive(instance.EdgeWidthM.Value) && instance.EdgeWidthM.Value <= (strip ? Math.Min(outer, minor) : (outer - inner)) / 2.0)), path + ".edgeWidthM", "Expected metric width within shape support");
                    edge = instance.EdgeWidthM!.Value;
                }
                else
                {
                    Require(instance.EdgeWidthM == null && instance.EdgeStartQ0 != null && (!checkNumbers || (Finite(instance.EdgeStartQ0.Value) && instance.EdgeStartQ0.Value >= 0d && instance.EdgeStartQ0.Value < 1d)), path + ".edgeStartQ0", "Expected q0 in [0,1)");
                    // Circles and ellipses convert q0 to a width measured inward from the outer
                    // size, so outer 50 and q0 0.9 give about 5; the result must still be positive
                    // after rounding.
                    edge = outer * (1d - instance.EdgeStartQ0!.Value);
                    if (checkNumbers) Require(Positive(edge), path + ".edgeStartQ0", "Unrepresentable edge");
                }
                // Family and topology pairing: SolarWind uses an annulus or a strip, strips are
                // SolarWind only, Dust uses a circle or an ellipse, and EmStorm an ellipse.
                Require(definition.Family != FieldFamily.SolarWind || ring || strip, path + ".shape", "SolarWind requires annulus or strip topology");
                Require(!strip || definition.Family == FieldFamily.SolarWind, path + ".shape", "Strip belongs to SolarWind");
                Require(definition.Family != FieldFamily.Dust || instance.Shape is CircleShape || instance.Shape is EllipseShape, path + ".shape", "Dust requires circle or ellipse");
                Require(definition.Family != FieldFamily.EmStorm || instance.Shape is EllipseShape, path + ".shape", "EmStorm requires ellipse");
                // A winding sign of exactly 1 or -1 is required for a SolarWind annulus and
                // forbidden on every other instance.
                Require((definition.Family != FieldFamily.SolarWind || !ring) && instance.WindingSign == null || (definition.Family == FieldFamily.SolarWind && ring && (instance.WindingSign == 1 || instance.WindingSign == -1)), path + ".windingSign", "Missing, invalid or foreign direction");
                // Dust, EmStorm and ResourceArea fields cannot drift.
                Require((definition.Family != FieldFamily.Dust && definition.Family != FieldFamily.EmStorm && definition.Family != FieldFamily.ResourceArea) || instance.Drift is StaticDrift, path + ".drift", "This family requires a static area");
                // A static drift compiles as zero amplitude, unit period and zero phase, so its
                // offset stays zero.
                double amplitudeX = 0d, amplitudeY = 0d, periodX = 1d, periodY = 1d, phaseX = 0d, phaseY = 0d;
                if (instance.Drift is HarmonicTranslation motion)
                {
                    amplitudeX = motion.AmplitudeXM;
                    amplitudeY = motion.AmplitudeYM;
                    periodX = motion.PeriodXSeconds;
                    periodY = motion.PeriodYSeconds;
                    phaseX = motion.PhaseXRadians;
                    phaseY = motion.PhaseYRadians;
                    if (checkNumbers) Require(Nonnegative(amplitudeX) && Nonnegative(amplitudeY), path + ".drift.amplitude", "Expected finite nonnegative amplitude");
                    if (checkNumbers) Require(Positive(periodX) && Positive(periodY), path + ".drift.period", "Expected finite positive period");
                    // Phases are limited to [0, 2π).
                    if (checkNumbers) Require(Nonnegative(phaseX) && phaseX < 2d * Math.PI && Nonnegative(phaseY) && phaseY < 2d * Math.PI, path + ".drift.phase", "Phase outside [0,2pi)");
                }
                else if (!(instance.Drift is StaticDrift))
                {
                    // Null or unknown drift kinds are rejected.
                    throw new FieldValidationException(path + ".drift", "Unsupported drift");
                }
                if (checkNumbers)
                {
                    double bx = instance.BaseCenter.X;
                    double by = instance.BaseCenter.Y;
                    if (strip)
                    {
                        var stripShapeFinal = (StripShape)instance.Shape!;
                        // The strip's half-width projected onto each axis: a horizontal strip (sy
                        // = 0) adds nothing in x and its full half-width in y.
                        double maximumStripX = Math.Abs(sy / outer) * (minor / 2.0);
                        double maximumStripY = Math.Abs(sx / outer) * (minor / 2.0);
                        // The farther end coordinate plus the drift amplitude plus the projected
                        // half-width must stay within float.MaxValue on each axis.
                        Require(Finite(bx) && Finite(by) && Math.Max(Math.Abs(bx), Math.Abs(stripShapeFinal.EndXM)) + amplitudeX + maximumStripX <= float.MaxValue && Math.Max(Math.Abs(by), Math.Abs(stripShapeFinal.EndYM)) + amplitudeY + maximumStripY <= float.MaxValue, path + ".extents", "Strip not representable as finite Vector2");
                    }
                    else
                    {
                        // Other shapes bound each axis by the center plus the amplitude plus the
                        // larger of outer and minor.
                        Require(Finite(bx) && Finite(by) && Math.Abs(bx) + amplitudeX + Math.Max(outer, minor) <= float.MaxValue && Math.Abs(by) + amplitudeY + Math.Max(outer, minor) <= float.MaxValue, path + ".extents", "Geometry not representable as finite Vector2");
                    }
                    // Fields are compiled only in numeric mode and only when Create passes an
                    // array; the slot matches the input index.
                    if (fields != null) fields[d] = new CompiledField(instance.FieldId!, definition.Family, edge, peak, bx, by, inner, outer, ring, amplitudeX, amplitudeY, periodX, periodY, phaseX, phaseY, instance.WindingSign.GetValueOrDefault(), minor, rotation, instance.EdgeStartQ0.GetValueOrDefault(), strip, sx, sy, definition.Family == FieldFamily.ResourceArea ? new ResourceAreaDescriptor(instance) : null);
                }
            }
        }
        /// <summary>
        /// NaN and both infinities fail; Positive and Nonnegative build on this, so NaN fails them
        /// too.
        /// </summary>
        internal static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        private static bool Positive(double value) => Finite(value) && value > 0d;
        private static bool Nonnegative(double value) => Finite(value) && value >= 0d;
        /// <summary>
        /// Every rule failure goes through here as a FieldValidationException carrying the path and
        /// reason.
        /// </summary>
        internal static void Require(bool condition, string path, string reason) { if (!condition) throw new FieldValidationException(path, reason); }
    }

    /// <summary>
    /// Flattened, read-only record of one validated field as samplers consume it.
    /// </summary>
    internal readonly struct CompiledField
    {
        /// <summary>
        /// Shape is derived, not stored: Strip takes precedence over Ring, then a positive Minor
        /// means ellipse and anything else a circle, so a resource area compiles as an ellipse.
        /// </summary>
        internal readonly string Id; internal readonly FieldFamily Family; internal readonly double Edge, Value, X, Y, Inner, Outer, Ax, Ay, Px, Py, Fx, Fy, Minor, Rotation, Q0; internal readonly bool Ring, Strip; internal readonly double StripDeltaXM; internal readonly double StripDeltaYM; internal readonly int Sign; internal readonly FieldShapeKind Shape => Strip ? FieldShapeKind.Strip : Ring ? FieldShapeKind.Annulus : Minor > 0d ? FieldShapeKind.Ellipse : FieldShapeKind.Circle;
        internal readonly ResourceAreaDescriptor? ResourceArea;
        internal CompiledField(string id, FieldFamily family, double edge, double value, double x, double y, double inner, double outer, bool ring, double ax, double ay, double px, double py, double fx, double fy, int sign, double minor = 0d, double rotation = 0d, double? q0 = null, bool strip = false, double stripDeltaXM = 0d, double stripDeltaYM = 0d, ResourceAreaDescriptor? resourceArea = null)
        {
            ResourceArea = resourceArea;
            // When q0 is omitted a ring gets 0 and other shapes get 1 - edge/outer, so outer 100
            // and edge 25 give 0.75; ValidateCore always passes a value.
            Id = id; Family = family; Edge = edge; Value = value; X = x; Y = y; Inner = inner; Outer = outer; Minor = minor; Rotation = rotation; Q0 = q0 ?? (ring ? 0d : 1d - edge / outer); Strip = strip; StripDeltaXM = stripDeltaXM; StripDeltaYM = stripDeltaYM; Ring = ring; Ax = ax; Ay = ay; Px = px; Py = py; Fx = fx; Fy = fy; Sign = sign;
        }
    }
}
