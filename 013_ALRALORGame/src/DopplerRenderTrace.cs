using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Profiling;
using UnityEngine.Rendering.Universal;

namespace ALRALOR.Game
{
    /// <summary>
    /// One Doppler-relevant draw as the render passes report it (pass, branch taken, reason,
    /// target size and formats, field time) for the Doppler probe.
    /// </summary>
    public readonly struct DopplerRenderSample
    {
        public DopplerRenderSample(Camera camera, RenderPassEvent phase, string pass, string branch,
            string reason, int width, int height, GraphicsFormat colorFormat, GraphicsFormat depthFormat,
            double fieldTime = 0.0)
        {
            Camera = camera;
            Phase = phase;
            Pass = pass ?? string.Empty;
            Branch = branch ?? string.Empty;
            Reason = reason ?? string.Empty;
            Width = width;
            Height = height;
            ColorFormat = colorFormat;
            DepthFormat = depthFormat;
            FieldTime = fieldTime;
            Frame = Time.frameCount;
            // The sky bound to the camera when the pass was recorded; null when none is bound.
            Sky = BraraRoViewContexts.ForCamera(camera);
        }

        public Camera Camera { get; }
        public RenderPassEvent Phase { get; }
        public string Pass { get; }
        public string Branch { get; }
        public string Reason { get; }
        public int Width { get; }
        public int Height { get; }
        public GraphicsFormat ColorFormat { get; }
        public GraphicsFormat DepthFormat { get; }
        public double FieldTime { get; }
        public int Frame { get; }
        public BraraRoFrame Sky { get; }
    }

    /// <summary>
    /// Sink of the samples: passes record only while someone listens (the Doppler probe during
    /// a benchmark), so the trace costs nothing otherwise.
    /// </summary>
    public static class DopplerRenderTrace
    {
        public static event Action<DopplerRenderSample> Recorded;

        public static bool Enabled => Recorded != null;

        public static void Record(in DopplerRenderSample sample) => Recorded?.Invoke(sample);
    }

    /// <summary>
    /// GPU markers that name the Doppler passes per camera in a GPU capture. Only a benchmark run
    /// asks for them; otherwise the passes draw without markers (null).
    /// </summary>
    public static class DopplerGpuTrace
    {
        private static readonly Dictionary<string, CustomSampler> samplers = new Dictionary<string, CustomSampler>();

        public static CustomSampler Marker(Camera camera, string pass)
        {
            if (!BraraRoViewContexts.Benchmarking || camera == null || string.IsNullOrEmpty(pass)) return null;
            string name = "U2Doppler/" + camera.name + "/" + pass;
            if (!samplers.TryGetValue(name, out var sampler))
                samplers[name] = sampler = CustomSampler.Create(name);
            return sampler;
        }
    }

    /// <summary>
    /// Coverage capture of the Doppler bench (F4): names the coverage frame
    /// "&lt;prefix&gt;-coverage-&lt;frame&gt;" in the bench log, beside the coverage that
    /// SkyV7ScreenStars.MeasureCoverage measures for the same frame.
    /// </summary>
    public static class DopplerCoverageCapture
    {
        public static string LastRequest { get; private set; }

        public static void Request(Camera camera, string prefix)
        {
            if (camera == null || string.IsNullOrEmpty(prefix)) return;
            LastRequest = prefix + "-coverage-" + Time.frameCount;
            Debug.Log("[SkyDoppler] coverage capture camera=" + camera.name + " name=" + LastRequest);
        }
    }
}
