using System.Globalization;
using ALRALOR.Network;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Resolves the speed of light for the read-only speed readout: the
    /// authoritative snapshot value, else the resolver's accepted value, else no
    /// value at all (NaN).
    /// </summary>
    public static class HudWorldSpeed
    {
        /// <summary>Resolve from a live bootstrap; an explicit value is for replay/tests.</summary>
        public static float Resolve(NetworkBootstrap network, float? explicitValue = null)
        {
            // A valid explicit value always wins, even over live network values.
            if (explicitValue != null && Valid(explicitValue.Value)) return explicitValue.Value;
            float snapshot = network != null ? network.CurrentSpeedOfLightMps : 0.0f;
            float accepted = network != null && network.Resolver != null ? network.Resolver.CPrimeMps : 0.0f;
            return Select(snapshot, accepted);
        }

        public static float Select(float snapshot, float accepted)
        {
            // The snapshot value comes first; the accepted value is used only when the snapshot is
            // zero, negative or not finite.
            if (!Valid(snapshot)) return Valid(accepted) ? accepted : float.NaN;
            return snapshot;
        }

        private static bool Valid(float value) => value > 0.0f && !float.IsInfinity(value) && !float.IsNaN(value);

        /// <summary>Locale-independent whole-number readout text.</summary>
        public static string Label(float value) =>
            !Valid(value) ? "—" : value.ToString("0", CultureInfo.InvariantCulture) + " m/s";
    }
}
