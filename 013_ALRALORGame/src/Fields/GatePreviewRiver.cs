/*
 * Shows a ring-shaped plasma river from a neighbouring preview environment inside a gate window,
 * in edit mode as well as play mode. Present runs once per frame. It binds to a candidate, looks
 * up the ring index once, and samples the state for the given tick and fraction. On the first good
 * frame it builds the renderer child, and after that it only updates it. Release tears the child
 * down and restores the camera's depth option. A candidate that threw is remembered and skipped
 * until a different candidate arrives.
 */
using System;
using ALRALOR.Shared;
using ALRALOR.Shared.Proto;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ALRALOR.Game.Fields
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class GatePreviewRiver : MonoBehaviour
    {
        PreparedEnvironment environment;
        /// <summary>
        /// Set only after an exception, to the candidate that caused it; Present then returns early
        /// for that same reference.
        /// </summary>
        PreparedEnvironment failed;
        /// <summary>
        /// -1 means the ring has not been looked up yet; a negative lookup result means the
        /// environment has no ring and nothing is drawn.
        /// </summary>
        int fieldIndex = -1;
        PlasmaRiverVisualRenderer renderer;
        UniversalAdditionalCameraData depthCamera;
        CameraOverrideOption previousDepth;
        /// <summary>
        /// Never reset, not even by Release, so only the first warning in the component's life is
        /// logged.
        /// </summary>
        bool warned;
        public PlasmaRiverVisualRenderer Renderer { get { return renderer; } }
        internal bool IsDisplaying(PreparedEnvironment candidate)
        { return renderer != null && ReferenceEquals(environment, candidate); }
        public void Present(PreparedEnvironment candidate, ulong tick,
            double fraction, Camera camera)
        {
            if (!isActiveAndEnabled) return;
            if (candidate == null || !candidate.Token.IsPreview) { Release();
                WarnOnce("Нет проверенной preview-среды соседа — окно без реки"); return; }
            // A new candidate drops the old child and clears the failed mark, so it gets a fresh
            // attempt.
            if (!ReferenceEquals(environment, candidate)) { Release(); environment = candidate;
                failed = null; }
            if (ReferenceEquals(failed, candidate)) return;
            try
            {
                if (camera == null) throw new ArgumentNullException("camera");
                // NaN fails every comparison, so it is checked explicitly; valid fractions lie in
                // [0, 1).
                if (double.IsNaN(fraction) || fraction < 0 || fraction >= 1)
                    throw new ArgumentOutOfRangeException("fraction");
                SimulationTickRange.RequireWorld(tick);
                // With a 0.05 s step and fraction 0.5, time is the tick's time plus 0.025 s.
                double time = candidate.Binding.GetTime(tick)
                    + fraction * candidate.Binding.StepDurationSeconds;
                // Looked up once per binding, at the time of the first frame, and cached until
                // Release.
                if (fieldIndex == -1) fieldIndex = F3RingPresentation.FindRing(candidate, time);
                if (fieldIndex < 0) { WarnOnce("В среде соседа нет огненной реки — окно без реки"); return; }
                var state = candidate.Presentation.Sample(fieldIndex, tick, fraction);
                // The child is built only once; later frames go through renderer.Present with the
                // new time and state.
                if (renderer == null)
                {
                    var assets = F3RingVisualAssets.Load();
                    var dataset = candidate.Runtime.Dataset;
                    // DontSave keeps this child out of saved scenes when it is created in edit
                    // mode.
                    var owner = new GameObject("F3_PreviewRing")
                        { hideFlags = HideFlags.DontSave };
                    // Passing false keeps the child's local transform, so it sits in this object's
                    // coordinates.
                    owner.transform.SetParent(transform, false);
                    renderer = owner.AddComponent<PlasmaRiverVisualRenderer>();
                    renderer.UseParentCoordinates = true;
                    renderer.Configure(dataset, fieldIndex, assets.Body,
                        assets.Eruptions, assets.FireSource, true, 8127,
                        time, assets.Halo, true,
                        PlasmaRiverVisualProfile.TransportFactorFor(
                            "ring-config"),
                        true, state.Edge, true, false, state);
                    // The child takes this object's layer, so the same camera culling applies to
                    // it.
                    RenderLayers.SetRecursively(owner, gameObject.layer);
                    // Forces the camera's depth texture on and saves the old value for Release.
                    // Only the camera passed on the creating frame is changed.
                    depthCamera = camera.GetUniversalAdditionalCameraData();
                    previousDepth = depthCamera.requiresDepthOption;
                    depthCamera.requiresDepthOption = CameraOverrideOption.On;
                }
                else renderer.Present(time, state);
            }
            catch (Exception e) when (e is ArgumentException ||
                e is InvalidOperationException)
            {
                // Release clears environment, so it is set again afterwards. Without this, the
                // next call would treat the candidate as new and retry it every frame.
                Release();
                environment = candidate;
                failed = candidate;
                WarnOnce("Река соседа не показана: " + e.Message);
            }
        }
        void WarnOnce(string message)
        { if (warned) return; warned = true; Debug.LogWarning("[GatePreviewRiver] " + message, this); }
        public void Release()
        {
            if (depthCamera != null) { depthCamera.requiresDepthOption = previousDepth; depthCamera = null; }
            if (renderer != null)
            {
                var owner = renderer.gameObject;
                // The child is deactivated first so it disappears at once, because Destroy only
                // takes effect later in play mode. Edit mode needs DestroyImmediate.
                renderer.Dispose();
                owner.SetActive(false);
                if (Application.isPlaying) Destroy(owner); else DestroyImmediate(owner);
                renderer = null;
            }
            // failed is kept, so a candidate that threw stays skipped after an external Release.
            environment = null; fieldIndex = -1;
        }
        void OnDisable() { Release(); } void OnDestroy() { Release(); }
    }
}
