using System;

namespace ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// Wire form of one module mini-panel, <see cref="Bytes"/> bytes per module; byte 7 is left to the
/// caller for the low byte of the packed diagnostic (F2FlightWire).
/// Byte 0: bit 0 red square, bit 1 red bar, bit 2 button, bit 3 low integrity, bits 5–6 diagnostic.
/// Byte 1: bar percent 0..100. Byte 2: restart percent 1..99, 0 for none. Byte 3: action 0..10.
/// Byte 4: cause. Bytes 5–6: seconds left, little-endian, saturated at 65534; 65535 for none.
/// The module id and the restart thresholds are not sent: Decode takes them from the descriptor.
/// </summary>
public static class F2PanelCodec
{
    public const int Bytes = 8;
    private const ushort NoSeconds = ushort.MaxValue;
    private const int MaxSeconds = ushort.MaxValue - 1;

    public static void Encode(F2ModuleMiniPanelState panel, byte[] dst, int offset)
    {
        if (panel == null) throw new ArgumentNullException(nameof(panel));
        if (dst == null) throw new ArgumentNullException(nameof(dst));
        if (offset < 0 || offset + Bytes > dst.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        if (panel.BarPercent < 0 || panel.BarPercent > 100) throw new ArgumentException("BarPercent вне 0..100");
        if (panel.RestartPercent is int restart && (restart < 1 || restart > 99)) throw new ArgumentException("RestartPercent вне 1..99");
        if ((uint)panel.Diagnostic > 2 || (uint)panel.Action > 10 || !Enum.IsDefined(typeof(F2DurabilityCause), panel.Cause))
            throw new ArgumentException("непредставимое состояние панели");
        int flags = (panel.Square == F2PanelColor.Red ? 1 : 0) | (panel.Bar == F2PanelColor.Red ? 2 : 0)
            | (panel.IsButton ? 4 : 0) | (panel.LowIntegrity ? 8 : 0) | ((int)panel.Diagnostic << 5);
        dst[offset] = (byte)flags;
        dst[offset + 1] = (byte)panel.BarPercent;
        dst[offset + 2] = (byte)(panel.RestartPercent ?? 0);
        dst[offset + 3] = (byte)panel.Action;
        dst[offset + 4] = (byte)panel.Cause;
        ushort seconds = panel.SecondsLeft is int s ? (ushort)System.Math.Clamp(s, 0, MaxSeconds) : NoSeconds;
        dst[offset + 5] = (byte)seconds;
        dst[offset + 6] = (byte)(seconds >> 8);
    }

    /// <summary>
    /// Reads one panel; the threshold is restored from the action: WarmUp shows the cold restart
    /// threshold, CoolDown the hot one. Throws ArgumentException on bytes no panel encodes to.
    /// </summary>
    public static F2ModuleMiniPanelState Decode(byte[] src, int offset, string moduleId, double restartColdK, double restartHotK)
    {
        if (src == null) throw new ArgumentNullException(nameof(src));
        if (offset < 0 || offset + Bytes > src.Length) throw new ArgumentOutOfRangeException(nameof(offset));
        int flags = src[offset];
        int diagnostic = (flags >> 5) & 3;
        int bar = src[offset + 1], restart = src[offset + 2], action = src[offset + 3], cause = src[offset + 4];
        if ((flags & 0x90) != 0 || diagnostic > 2 || bar > 100 || restart > 99 || action > 10 || !Enum.IsDefined(typeof(F2DurabilityCause), cause))
            throw new ArgumentException("неверные байты панели HUD");
        ushort seconds = (ushort)(src[offset + 5] | src[offset + 6] << 8);
        var panelAction = (F2PanelAction)action;
        return new F2ModuleMiniPanelState
        {
            ModuleId = moduleId,
            Square = (flags & 1) != 0 ? F2PanelColor.Red : F2PanelColor.Green,
            Bar = (flags & 2) != 0 ? F2PanelColor.Red : F2PanelColor.Green,
            IsButton = (flags & 4) != 0,
            LowIntegrity = (flags & 8) != 0,
            Diagnostic = (F2PanelDiagnostic)diagnostic,
            BarPercent = bar,
            RestartPercent = restart == 0 ? null : restart,
            Action = panelAction,
            Cause = (F2DurabilityCause)cause,
            SecondsLeft = seconds == NoSeconds ? null : seconds,
            ThresholdK = panelAction == F2PanelAction.WarmUp ? restartColdK : panelAction == F2PanelAction.CoolDown ? restartHotK : null,
        };
    }

    /// <summary>Whether two panels show the same thing (every displayed field, seconds after saturation).</summary>
    public static bool Same(F2ModuleMiniPanelState a, F2ModuleMiniPanelState b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        int? Seconds(int? s) => s is int v ? System.Math.Clamp(v, 0, MaxSeconds) : null;
        return a.ModuleId == b.ModuleId && a.Square == b.Square && a.Bar == b.Bar && a.BarPercent == b.BarPercent
            && a.RestartPercent == b.RestartPercent && a.Action == b.Action && Seconds(a.SecondsLeft) == Seconds(b.SecondsLeft)
            && Nullable.Equals(a.ThresholdK, b.ThresholdK) && a.IsButton == b.IsButton && a.LowIntegrity == b.LowIntegrity
            && a.Diagnostic == b.Diagnostic && a.Cause == b.Cause;
    }
}
