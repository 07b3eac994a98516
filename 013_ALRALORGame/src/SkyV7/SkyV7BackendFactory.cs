using System;
using ALRALOR.Shared.Sky.V7.Runtime;
using UnityEngine;

namespace ALRALOR.Game.SkyV7
{
    public static class SkyV7BackendFactory
    {
        public static SkyV7BackendKind Select(bool requested, bool webGlPlayer, bool nativePlayer)
            => requested
                ? webGlPlayer ? SkyV7BackendKind.WebGl : nativePlayer ? SkyV7BackendKind.Unity : SkyV7BackendKind.Disabled
                : SkyV7BackendKind.Disabled;

        public static SkyEngineStatus NativeProfileStatus(ISkyBuildBackend backend, bool configured)
            => backend.Supported ? configured ? SkyEngineStatus.Ready : SkyEngineStatus.Compiling : SkyEngineStatus.Failed;

        private static readonly SkyV7CacheSession NativeCacheSession = new(null);

        private static SkyV7MeasureOptions NativeOptions()
            => SkyV7MeasurePolicy.Resolve(
                false,
                false,
                Environment.GetEnvironmentVariable("U2_SKY_V7"),
                Environment.GetEnvironmentVariable("U2_SKY_V8_NATIVE_VIEW"),
                Environment.GetEnvironmentVariable("U2_SKY_V8_VOLUME"),
                Environment.GetEnvironmentVariable("U2_SKY_V8_FIELD"));

        public static bool RuntimeRequested()
            => NativeOptions().RuntimeRequested;

        public static ISkyBuildBackend CreateForRuntime(Func<bool> admission = null, bool neighbourMode = false)
        {
            var options = NativeOptions();
            bool requested = neighbourMode || options.RuntimeRequested;
            switch (Select(requested, false, true))
            {
                case SkyV7BackendKind.Unity:
                {
                    if (!neighbourMode && admission != null && !admission()) return SkyV7WebGlBackend.CreateNotAdmitted();
                    var unity = new SkyV7UnityBackend(
                        enabled: true,
                        kernel: SkyV7KernelVariant.Current,
                        marchQuantum: -1,
                        bgLow: true,
                        screenStars: true)
                    {
                        VolumeMode = options.FieldEnabled
                            ? SkyV8NativeFieldPlan.Parse(options.Volume)
                            : SkyV8VolumeMode.Off,
                        NeighbourPreparation = neighbourMode
                    };
                    unity.RequestedResidentCells = options.ResidentCells;
                    ISkyV7NativeDevice device = unity;
#if !UNITY_WEBGL
                    if (!NativeCacheSession.Disabled && SkyV7UnityCacheGpu.Supported)
                    {
                        string owner = string.Join("|",
                            2,
                            SkyV8NativeFieldPlan.CacheTag(unity.VolumeMode),
                            Application.buildGUID,
                            SystemInfo.graphicsDeviceType,
                            SystemInfo.graphicsDeviceVendorID,
                            SystemInfo.graphicsDeviceID,
                            SystemInfo.graphicsDeviceName,
                            SystemInfo.graphicsDeviceVersion,
                            SystemInfo.operatingSystem);
                        Action<string> diagnostic = message =>
                        {
                            if (Debug.isDebugBuild)
                            {
                                SkyRecipeStoreHost.Current?.NativeTrialSession?.Log(message);
                                Debug.Log("[SkyV7] " + message);
                            }
                            else if (message.Contains("failure")) Debug.LogWarning("[SkyV7] " + message);
                        };
                        NativeCacheSession.Diagnostic = diagnostic;
                        try
                        {
                            string root = Application.persistentDataPath;
                            if (string.IsNullOrWhiteSpace(root) || !System.IO.Path.IsPathRooted(root))
                            {
                                NativeCacheSession.Fail(new System.IO.IOException("Cache root unavailable"), "initialize", "-");
                            }
                            else
                            {
                                string cacheRoot = System.IO.Path.Combine(
                                    root,
                                    "SkyV7Cache-v1");
                                var disk = new SkyV7DiskCache(cacheRoot, null, NativeCacheSession);
                                device = new SkyV7CachedNativeDevice<RenderTexture>(
                                    unity,
                                    disk,
                                    new SkyV7UnityCacheGpu(unity),
                                    owner,
                                    diagnostic,
                                    new SkyV7UnityCacheGpu(unity.NativeStarAttenuation, () => unity.ResidentCellCapacity));
                            }
                        }
                        catch (Exception exception)
                        {
                            NativeCacheSession.Fail(exception, "initialize", "-");
                        }
                        NativeCacheSession.FlushDiagnostic();
                    }
#endif
                    var adapter = new SkyV7NativeBackendAdapter(
                        device,
                        () => Time.realtimeSinceStartupAsDouble * 1000.0,
                        neighbourMode);
                    if (neighbourMode) adapter.LaunchAdmission = admission;
                    return adapter;
                }
                case SkyV7BackendKind.WebGl:
                    return new SkyV7WebGlBackend();
                default:
                    return new SkyV7WebGlBackend();
            }
        }

        public static string Inventory(ISkyBuildBackend backend)
        {
            var json = new System.Text.StringBuilder("[");
            foreach (SkyResourceKind kind in Enum.GetValues(typeof(SkyResourceKind)))
            {
                if (json.Length > 1) json.Append(',');
                SkyResourceTally tally = backend.Tally(kind);
                json.Append("{\"kind\":\"").Append(kind)
                    .Append("\",\"count\":").Append(tally.Count)
                    .Append(",\"bytes\":").Append(tally.Bytes).Append('}');
            }
            return json.Append(']').ToString();
        }
    }
}
