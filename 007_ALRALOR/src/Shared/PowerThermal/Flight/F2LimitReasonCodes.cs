using System;
using System.Collections.Generic;

namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// HUD reason table (schema 1), sent once in the ship descriptor. Code 0 is no reason, 1 is
/// "idle"; codes 2–17 are the limiting reasons and map to HUD cause bits 0–15 (F2HudCodec.Cause).
/// </summary>
public static class F2LimitReasonCodes
{
    public static readonly string[] Table =
    {
        "", "idle",
        "resource-empty", "resource-reserved", "power-limited", "shared-port-limited",
        "temperature-head", "hot-derating", "cold-derating", "mode-not-permitted",
        "quiet-hot-path-forbidden", "ship-cold-protection", "tank-cold-protection", "critical-hot-stop",
        "critical-cold-stop", "durability-failure", "incompatible-thermal-bands", "nonpositive-net-cooling",
    };

    /// <summary>
    /// Wire code of a limiting reason. An empty reason is 0; a governor reason the HUD table does not
    /// carry (the restart waits while a module is already stopped) is sent as 0 as well.
    /// </summary>
    public static byte Code(string reason)
    {
        if (string.IsNullOrEmpty(reason)) return 0;
        int index = Array.IndexOf(Table, reason);
        return index < 0 ? (byte)0 : (byte)index;
    }

    /// <summary>Reason text of a wire code under the descriptor's table; a code outside it throws.</summary>
    public static string Reason(int code, IReadOnlyList<string> codes)
    {
        if (codes == null) throw new ArgumentNullException(nameof(codes));
        if (code < 0 || code >= codes.Count) throw new ArgumentOutOfRangeException(nameof(code), "неизвестный код причины HUD");
        return codes[code] ?? "";
    }
}
