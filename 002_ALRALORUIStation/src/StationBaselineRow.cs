/*
 * Aligns the text baselines of the labels inside one UI Toolkit row. The largest font ascent among
 * the labels sets a shared baseline, and each label gets a top margin equal to how far its own
 * ascent falls short of it. The constructor hooks geometry-change callbacks on the row and on
 * every label, so the alignment reruns after each layout pass. Dispose removes those same
 * callbacks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Station
{
    internal sealed class StationBaselineRow : IDisposable
    {
        private readonly VisualElement row;
        private readonly List<Label> labels;

        public StationBaselineRow(VisualElement row)
        {
            this.row = row;
            // The label list is captured once, so labels added to the row later are neither
            // aligned nor unhooked.
            labels = row.Query<Label>().ToList();
            // With every label pinned to the row's top edge, a difference in top margin becomes a
            // difference in baseline position.
            row.style.alignItems = Align.FlexStart;
            row.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            foreach (Label label in labels)
            {
                label.RegisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            }
            AlignLabels();
        }

        public void Dispose()
        {
            row.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            foreach (Label label in labels)
            {
                label.UnregisterCallback<GeometryChangedEvent>(OnGeometryChanged);
            }
        }

        private void OnGeometryChanged(GeometryChangedEvent evt)
        {
            AlignLabels();
        }

        private void AlignLabels()
        {
            float rowAscent = 0f;
            foreach (Label label in labels)
            {
                // Example: ascents of 12 and 9 give a row ascent of 12, so the margins are 0 and
                // 3.
                rowAscent = Math.Max(rowAscent, Ascent(label));
            }
            foreach (Label label in labels)
            {
                float marginTop = rowAscent - Ascent(label);
                // Writes happen only when the value differs, so a callback that would change
                // nothing leaves the style untouched.
                if (label.style.marginTop.value.value != marginTop)
                {
                    label.style.marginTop = marginTop;
                }

                // The label's top should sit at the row's border plus padding plus its margin, and
                // y is that target minus where layout actually put it.
                float y = row.resolvedStyle.borderTopWidth + row.resolvedStyle.paddingTop
                    + marginTop - label.layout.y;
                // The layout position is NaN before the first layout, so no translate is applied
                // until real geometry exists.
                if (!float.IsNaN(y) && label.style.translate.value.y.value != y)
                {
                    label.style.translate = new Translate(0f, y);
                }
            }
        }

        private static float Ascent(Label label)
        {
            UnityEngine.TextCore.Text.FontAsset font = label.resolvedStyle.unityFontDefinition.fontAsset;
            if (font == null || font.faceInfo.pointSize <= 0f)
            {
                return 0f;
            }
            // Converts the font's ascent line into pixels at the label's size. Example: ascentLine
            // 40, scale 1, pointSize 50 and fontSize 20 give 16.
            return font.faceInfo.ascentLine * font.faceInfo.scale
                * label.resolvedStyle.fontSize / font.faceInfo.pointSize;
        }
    }
}
