/*
 * Packs per-module HUD observations into 32-bit words and back: two 7-bit percent codes, 16 cause
 * bits, a request bit and an integrity bit. A separate word carries the electric state above a
 * charge percent.
 */
using System;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    using Math = System.Math;
    /// <summary>
    /// Pack does not carry NearHeatK or NearColdK, so Unpack leaves them null.
    /// </summary>
    public sealed class F2ModuleObservation
    {
        public ushort Causes;
        public bool HasRequest;
        public bool CriticalIntegrity;
        public double OutputRatio = double.NaN, ThermalRatio = double.NaN;
        public double? NearHeatK, NearColdK;
    }

    /// <summary>Fixed-size module word: 7+7 bit ratio percent, 16 cause bits, request and integrity bits.</summary>
    public static class F2HudCodec
    {
        public const uint SchemaVersion = 1;
        public const int ExtraBytes = 3;
        /// <summary>
        /// NaN gives 127, meaning unknown; a ratio above zero but below 0.01 gives 101 so it still
        /// shows as nonzero. Otherwise the code is rounded away from zero, 0.125 giving 13.
        /// </summary>
        public static byte Percent(double ratio)
        {
            if (double.IsNaN(ratio)) return 127;
            if (double.IsInfinity(ratio) || ratio < 0d || ratio > 1d) throw new ArgumentOutOfRangeException(nameof(ratio));
            return ratio > 0d && ratio < .01d ? (byte)101 : (byte)Math.Round(ratio * 100d, MidpointRounding.AwayFromZero);
        }
        public static bool ValidPercent(int code) => code <= 101 || code == 127;
        public static double Ratio(int code)
        {
            // A negative code passes ValidPercent but is refused here; 101 decodes to 0.005.
            if (!ValidPercent(code) || code < 0) throw new ArgumentException("неверный процент HUD");
            return code == 127 ? double.NaN : code == 101 ? .5 / 100d : code / 100d;
        }

        public static ushort Cause(string reason)
        {
            if (string.IsNullOrEmpty(reason) || reason == "idle") return 0;
            int index = Array.IndexOf(F2LimitReasonCodes.Table, reason);
            // Only table entries 2 through 17 are representable, mapping to cause bits 0 through
            // 15.
            if ((uint)(index - 2) > 15) throw new ArgumentException("непредставимая причина HUD: " + reason);
            return checked((ushort)(1 << index - 2));
        }

        public static uint Pack(F2ModuleObservation value)
        {
            // Output fills bits 0–6, thermal bits 7–13, causes bits 14–29, request bit 30 and
            // integrity bit 31.
            return (uint)(Percent(value.OutputRatio) | Percent(value.ThermalRatio) << 7 | value.Causes << 14)
                | (value.HasRequest ? 1u << 30 : 0u) | (value.CriticalIntegrity ? 1u << 31 : 0u);
        }
        public static F2ModuleObservation Unpack(uint bits) => new()
        {
            OutputRatio = Ratio((int)bits & 127), ThermalRatio = Ratio((int)(bits >> 7) & 127),
            Causes = (ushort)(bits >> 14), HasRequest = (bits & 1u << 30) != 0, CriticalIntegrity = (bits & 1u << 31) != 0,
        };
        /// <summary>
        /// The state must be 0–5 and goes above the 7-bit percent, so ValidElectric accepts only
        /// values below 6 &lt;&lt; 7 = 768.
        /// </summary>
        public static uint Electric(F2ElectricState state, double ratio)
        {
            if ((uint)state > 5) throw new ArgumentException("неверное питание HUD");
            return (uint)state << 7 | Percent(ratio);
        }
        public static bool ValidElectric(uint bits) => bits < 768 && ValidPercent((int)bits & 127);
    }
}
