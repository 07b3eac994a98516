using System;
using System.Globalization;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// The CONTROLS screen's two adjustable settings — mouse sensitivity and inverted Y —
    /// and the numbers the sliders bind to. A stored correction is loaded at construction and
    /// clamped into the slider range; without one the shipped defaults apply. Every change is
    /// saved through the store before <see cref="Changed"/> is raised.
    /// </summary>
    public sealed class ControlsSettings
    {
        private readonly IControlsSettingsStore store;

        /// <param name="defaultSensitivityX">the shipped sensitivity, used when nothing is stored;
        /// clamped into the slider range.</param>
        /// <param name="defaultInvertY">the shipped inverted-Y setting, used when nothing is stored.</param>
        /// <param name="minSensitivityX">the lower edge of the slider range.</param>
        /// <param name="maxSensitivityX">the upper edge of the slider range.</param>
        /// <param name="store">the correction store; null keeps the settings in memory only.</param>
        public ControlsSettings(
            float defaultSensitivityX,
            bool defaultInvertY,
            float minSensitivityX,
            float maxSensitivityX,
            IControlsSettingsStore store = null)
        {
            // Equal bounds are accepted and pin the slider to one value; only an inverted range is
            // rejected.
            if (maxSensitivityX < minSensitivityX)
            {
                throw new System.ArgumentException(
                    "Верхняя граница ползунка ниже нижней.", nameof(maxSensitivityX));
            }
            this.store = store;
            Minimum = minSensitivityX;
            Maximum = maxSensitivityX;
            // The default is clamped too, so a shipped value outside the range cannot show on a
            // slider that cannot reach it.
            DefaultSensitivityX = Clamp(defaultSensitivityX);
            DefaultInvertY = defaultInvertY;
            // The store is read once here; later changes only write to it and never reload.
            ControlsOverride stored = store != null ? store.Load() : null;
            // A stored value is clamped on load, so a correction saved under a wider range is
            // pulled to the nearest edge. With a range of 0.5 to 5, a stored 7.2 loads as 5.
            SensitivityX = stored != null ? Clamp(stored.SensitivityX) : DefaultSensitivityX;
            // Without a stored correction both values fall back together, since the correction
            // carries sensitivity and inversion as one record.
            InvertY = stored?.InvertY ?? DefaultInvertY;
        }

        /// <summary>Raised when either value changes, after the correction is persisted.</summary>
        public event Action Changed;

        public float Minimum { get; }
        public float Maximum { get; }

        public float DefaultSensitivityX { get; }

        public bool DefaultInvertY { get; }

        public float SensitivityX { get; private set; }

        public bool InvertY { get; private set; }

        /// <summary>The sensitivity with one decimal — the value the slider shows.</summary>
        public string SensitivityLabel => SensitivityX.ToString("0.0", CultureInfo.InvariantCulture);

        /// <param name="value">clamped into the range before it is kept.</param>
        public void SetSensitivityX(float value)
        {
            float clamped = Clamp(value);
            // A move smaller than 0.0001 counts as no change, so float noise from a slider drag
            // neither saves nor raises Changed. A value clamped to the edge it already sits on
            // also returns here.
            if (Math.Abs(clamped - SensitivityX) < 0.0001f)
            {
                return;
            }
            SensitivityX = clamped;
            Persist();
        }

        public void SetInvertY(bool value)
        {
            if (value == InvertY)
            {
                return;
            }
            InvertY = value;
            Persist();
        }

        /// <summary>
        /// Both values are always saved together, whichever one changed, so the stored record never
        /// mixes old and new.
        /// </summary>
        private void Persist()
        {
            // Saving comes before the event, so a listener that reads the store sees the new
            // values. With no store the event still fires.
            store?.Save(new ControlsOverride(SensitivityX, InvertY));
            Changed?.Invoke();
        }

        private float Clamp(float value)
            => value < Minimum ? Minimum : value > Maximum ? Maximum : value;
    }
}
