using System.Collections.Generic;
using UnityEngine;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// Picks a gate sign or name from its per-locale map: the wanted locale, then the fallback
    /// locale, then the first non-blank value; "" when the map holds nothing usable.
    /// </summary>
    public static class GateSignResolver
    {
        public static string Resolve(IEnumerable<KeyValuePair<string, string>> byLocale,
            string locale = SectorConfigMapper.NativeLocale, string fallback = "en")
        {
            if (byLocale == null) return string.Empty;
            string wanted = null, second = null, any = null;
            foreach (var pair in byLocale)
            {
                if (string.IsNullOrWhiteSpace(pair.Value)) continue;
                if (wanted == null && pair.Key == locale) wanted = pair.Value;
                if (second == null && pair.Key == fallback) second = pair.Value;
                if (any == null) any = pair.Value;
            }
            return wanted ?? second ?? any ?? string.Empty;
        }
    }

    /// <summary>The partner gate of a jump, on the destination sector's plane.</summary>
    public readonly struct GateTwinData
    {
        public GateTwinData(Vector2 planePosition, float rotationDeg)
        {
            PlanePosition = planePosition;
            RotationDeg = rotationDeg;
        }

        public Vector2 PlanePosition { get; }
        public float RotationDeg { get; }
    }

    /// <summary>
    /// Finds a gate's twin — the destination jump point it leads to — in the cached preview of the
    /// destination sector.
    /// </summary>
    public static class GateTwinResolver
    {
        public static bool TryResolve(in JumpGateSnapshot source, SectorPreviewStore previews, out GateTwinData twin)
        {
            twin = default;
            if (previews == null || source.DestinationSectorId <= 0 || source.DestinationJumpPointId <= 0) return false;
            if (!previews.TryGetForGate(source.DestinationSectorId, out var entry) || entry.Config == null) return false;
            foreach (var gate in SectorConfigMapper.MapJumpGates(entry.Config.JumpPoints))
            {
                if (gate.Id != (uint)source.DestinationJumpPointId) continue;
                twin = new GateTwinData(gate.Position, gate.RotationDeg);
                return true;
            }
            return false;
        }
    }
}
