/*
 * Turns build and operator flags into sky runtime decisions. Three predicates gate native preview,
 * trial diagnostics and the owned GPU timer, and Resolve builds an options value that compares by
 * value. In a development build that is not measuring, a null volume becomes "auto" and the field
 * stays on unless it is given as "0", so a null field also enables it.
 */
namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Value equality over all five fields, with Volume compared as a string, so two resolutions
    /// from the same inputs are equal and hash alike.
    /// </summary>
    public readonly struct SkyV7MeasureOptions : System.IEquatable<SkyV7MeasureOptions>
    {
        public bool RuntimeRequested { get; }
        public bool PreviewAllowed { get; }
        public int ResidentCells { get; }
        public string Volume { get; }
        public bool FieldEnabled { get; }
        public SkyV7MeasureOptions(bool runtimeRequested, bool previewAllowed, int residentCells, string volume, bool fieldEnabled)
        { RuntimeRequested = runtimeRequested; PreviewAllowed = previewAllowed; ResidentCells = residentCells; Volume = volume; FieldEnabled = fieldEnabled; }
        public bool Equals(SkyV7MeasureOptions other) => RuntimeRequested == other.RuntimeRequested && PreviewAllowed == other.PreviewAllowed && ResidentCells == other.ResidentCells && Volume == other.Volume && FieldEnabled == other.FieldEnabled;
        public override bool Equals(object obj) => obj is SkyV7MeasureOptions value && Equals(value);
        public override int GetHashCode() => System.HashCode.Combine(RuntimeRequested, PreviewAllowed, ResidentCells, Volume, FieldEnabled);
    }

    /// <summary>Evaluates the operator switches for the sky runtime.</summary>
    public static class SkyV7MeasurePolicy
    {
        /// <summary>
        /// True only for a Windows player outside the editor and not on WebGL.
        /// </summary>
        public static bool NativePreviewAllowed(bool windows, bool editor, bool webgl, bool measure, bool development, string variable) =>
            windows && !editor && !webgl;

        /// <summary>
        /// Requires a development build, and then either the measure flag or the variable set
        /// exactly to "1".
        /// </summary>
        public static bool TrialDiagnosticsAllowed(bool development, bool measure, string variable) =>
            development && (measure || variable == "1");

        /// <summary>
        /// Development builds always get the timer; other builds only when measuring on Metal.
        /// </summary>
        public static bool OwnedGpuTimerAllowed(bool measure, bool development, bool metal) =>
            development || (measure && metal);

        /// <summary>Non-development and measured builds use the fixed profile; development builds may override volume and field.</summary>
        public static SkyV7MeasureOptions Resolve(bool measure, bool development, string sky,
            string nativeView, string volume, string field) =>
            !development || measure ? new SkyV7MeasureOptions(true, true, 4, "auto", true) :
            new SkyV7MeasureOptions(true, true, 4, volume ?? "auto", field != "0");
    }
}
