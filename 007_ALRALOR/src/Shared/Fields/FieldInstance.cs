/*
 * Mutable description of a placed field. An instance names its definition, gives a base centre,
 * one shape and one drift, and may override edge start, edge width and winding sign and carry a
 * payload. Shapes and drifts are plain property holders: nothing here validates or combines them,
 * and a null optional value means the override is absent.
 */
namespace ALRALOR.Shared.Fields;

using ALRALOR.Shared.Math;

public abstract class FieldShape { protected FieldShape() { } }
public sealed class StripShape : FieldShape { public double EndXM { get; set; } public double EndYM { get; set; } public double WidthM { get; set; } public StripShape(double endXM, double endYM, double widthM) { EndXM = endXM; EndYM = endYM; WidthM = widthM; } }
public sealed class EllipseShape : FieldShape { public double SemiAxisAM { get; set; } public double SemiAxisBM { get; set; } public double RotationRadians { get; set; } public EllipseShape(double semiAxisAM, double semiAxisBM, double rotationRadians) { SemiAxisAM = semiAxisAM; SemiAxisBM = semiAxisBM; RotationRadians = rotationRadians; } }
public sealed class CircleShape : FieldShape { public double RadiusM { get; set; } public CircleShape(double radiusM) => RadiusM = radiusM; }
public sealed class AnnulusShape : FieldShape { public double InnerRadiusM { get; set; } public double OuterRadiusM { get; set; } public AnnulusShape(double innerRadiusM, double outerRadiusM) { InnerRadiusM = innerRadiusM; OuterRadiusM = outerRadiusM; } }
public abstract class FieldDrift { protected FieldDrift() { } }
public sealed class StaticDrift : FieldDrift { public StaticDrift() { } }
/// <summary>
/// Each axis has its own amplitude in metres, period in seconds and phase in radians, so the X and
/// Y motions are independent.
/// </summary>
public sealed class HarmonicTranslation : FieldDrift { public double AmplitudeXM { get; set; } public double PeriodXSeconds { get; set; } public double PhaseXRadians { get; set; } public double AmplitudeYM { get; set; } public double PeriodYSeconds { get; set; } public double PhaseYRadians { get; set; } public HarmonicTranslation(double amplitudeXM, double periodXSeconds, double phaseXRadians, double amplitudeYM, double periodYSeconds, double phaseYRadians) { AmplitudeXM = amplitudeXM; PeriodXSeconds = periodXSeconds; PhaseXRadians = phaseXRadians; AmplitudeYM = amplitudeYM; PeriodYSeconds = periodYSeconds; PhaseYRadians = phaseYRadians; } }
public sealed class FieldInstance
{
    public string FieldId { get; set; }
    public string DefinitionId { get; set; }
    public Vector2 BaseCenter { get; set; }
    public FieldShape Shape { get; set; }
    public FieldDrift Drift { get; set; }
    public double? EdgeStartQ0 { get; set; }
    public double? EdgeWidthM { get; set; }
    public int? WindingSign { get; set; }
    public FieldInstancePayload Payload { get; set; }
    /// <summary>
    /// The parameter order differs from the property order: winding sign comes before the edge
    /// overrides, and payload comes last, so positional callers must follow this order.
    /// </summary>
    public FieldInstance(string fieldId, string definitionId, Vector2 baseCenter, FieldShape shape, FieldDrift drift, int? windingSign = null, double? edgeStartQ0 = null, double? edgeWidthM = null, FieldInstancePayload payload = null) { FieldId = fieldId; DefinitionId = definitionId; BaseCenter = baseCenter; Shape = shape; Drift = drift; Payload = payload; WindingSign = windingSign; EdgeStartQ0 = edgeStartQ0; EdgeWidthM = edgeWidthM; }
}
