/*
 * Immutable value for one module panel row: a label and panel state, with optional detail text and
 * an optional output fraction, all set once by the constructor.
 */
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.HUD
{
    public readonly struct F2ModulePanelRow
    {
        public F2ModulePanelRow(string label, F2ModuleMiniPanelState state, string detail = "",
            double? outputFraction = null)
        {
            Label = label;
            State = state;
            Detail = detail;
            OutputFraction = outputFraction;
        }

        public string Label { get; }
        public F2ModuleMiniPanelState State { get; }
        public string Detail { get; }
        /// <summary>
        /// Null when no fraction was passed; nothing here checks its range.
        /// </summary>
        public double? OutputFraction { get; }
    }
}
