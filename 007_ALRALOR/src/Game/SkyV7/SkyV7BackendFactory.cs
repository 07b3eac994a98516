using ALRALOR.Shared.Sky.V7.Runtime;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>Selects the sky backend for the actual build.</summary>
    public static class SkyV7BackendFactory
    {
        /// <summary>
        /// WebGL takes precedence over the native player; a request on neither player gives
        /// Disabled.
        /// </summary>
        public static SkyV7BackendKind Select(bool requested, bool webGlPlayer, bool nativePlayer) =>
            !requested ? SkyV7BackendKind.Disabled : webGlPlayer ? SkyV7BackendKind.WebGl :
            nativePlayer ? SkyV7BackendKind.Unity : SkyV7BackendKind.Disabled;

        /// <summary>Unsupported backends fail; an unconfigured sky is reported as still compiling.</summary>
        public static SkyEngineStatus NativeProfileStatus(ISkyBuildBackend backend, bool configured) =>
            !backend.Supported ? SkyEngineStatus.Failed :
            !configured ? SkyEngineStatus.Compiling : SkyEngineStatus.Ready;

        /// <summary>Emits the tallies of all resource kinds, including zeroes.</summary>
        public static string Inventory(ISkyBuildBackend backend)
        {
            var builder = new System.Text.StringBuilder("[");
            // Goes over every enum value, so kinds with a zero tally still appear.
            foreach (SkyResourceKind kind in System.Enum.GetValues(typeof(SkyResourceKind)))
            {
                // A comma is added before every entry except the first, since only the "[" is in
                // the builder at that point.
                if (builder.Length > 1) builder.Append(',');
                var tally = backend.Tally(kind);
                builder.Append("{\"kind\":\"").Append(kind).Append("\",\"count\":").Append(tally.Count)
                    .Append(",\"bytes\":").Append(tally.Bytes).Append('}');
            }
            return builder.Append(']').ToString();
        }
    }
}
