/*
 * Read-only view of prediction internals: the current render segment's start and end states,
 * timing and mode, the input queue length, an input-only state, and reconcile notifications.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
namespace ALRALOR.Physics.Prediction
{
public interface IPredictionDiagnostics
{
PredictedState RenderFromState { get; }
PredictedState RenderToState { get; }
double RenderSegmentStartMs { get; }
float RenderPositionDurationMs { get; }
RenderSegmentMode RenderSegmentMode { get; }
int InputQueueLen { get; }
PredictedState InputOnlyState { get; }
event Action<ReconcileEvent> OnReconcile;
}
}
