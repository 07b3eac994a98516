/*
 * Fixes a label's width to its text plus one trailing space and stops it shrinking in flex layout.
 * The width is computed at construction and again on each geometry change until Dispose.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Station
{
    /// <summary>
    /// Keeps a glyph label at a fixed, non-shrinking width that covers its text and one trailing space.
    /// </summary>
    internal sealed class StationInlinePrefix : IDisposable
    {
        private readonly Label label;

        public StationInlinePrefix(Label label)
        {
            this.label = label;
            label.style.flexShrink = 0f;
            label.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            UpdateWidth();
        }

        public void Dispose() => label.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
        private void OnGeometryChanged(GeometryChangedEvent evt) => UpdateWidth();

        private void UpdateWidth()
        {
            // With no panel or no text nothing is measured; a later geometry change retries.
            if (label.panel is null || string.IsNullOrEmpty(label.text))
                return;

            // Measuring "X X" minus "X" gives the width of "X" plus the space, including any
            // spacing between them; for example, 24 minus 10 gives 14.
            float prefixWidth = Measure(label.text + " " + label.text) - Measure(label.text);
            if (float.IsNaN(prefixWidth) || prefixWidth <= 0f)
                return;

            // Writing only on a change stops the geometry event caused by this assignment from
            // setting the width again.
            if (label.style.width.value.value != prefixWidth)
                label.style.width = prefixWidth;
        }

        private float Measure(string text) => label.MeasureTextSize(
            text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
    }
}
