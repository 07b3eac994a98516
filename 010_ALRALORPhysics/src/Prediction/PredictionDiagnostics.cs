/*
 * Names the kinds of reconcile event and the render segment modes, and bundles average error,
 * input queue length and reconcile sample count.
 */
namespace ALRALOR.Physics.Prediction
{
public enum ReconcileEventKind
{
ReconcileOrdinary,
ReconcileTeleport,
AntiReversalClamp,
ApplyInputRebase
}
public enum RenderSegmentMode
{
Idle,
ApplyInput
}
public struct PredictionDiagnostics
{
public float AvgErrorM;
public int InputQueueLen;
public int ReconcileSampleCount;
}
}
