/*
 * Checks a touch layout and returns every problem as a list instead of throwing. Validate tests
 * the layout's own tuning values, then builds a named list of effective control areas and tests
 * their finiteness and sizes. For each supplied canvas size, CheckCanvas resolves the layout and
 * tests bounds and pairwise spacing. All checks append to one list, so a layout can yield several
 * issues of the same kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ALRALOR.Input
{
	/// <summary>
	/// A stable problem classification for the touch editor and diagnostics.
	/// </summary>
	public enum TouchLayoutIssueKind
	{
		/// <summary>
		/// Later members take implicit values counting up from here, so inserting or reordering a
		/// member renumbers every member after it.
		/// </summary>
		MissingId = 0,
		NotImplementedInSlice1,
		MissingBrake,
		UnavailableAxis,
		ZeroTravel,
		BadDeadzone,
		BadCurve,
		BadSensitivity,
		DebounceTooShort,
		ButtonTooSmall,
		AreasOverlap,
		OutsideCanvas,
		NonFinite,
		BadSynthetic,
		BadZone,
		BadCameraZoom,
		BadTargetPanel,
		BadCameraHeight,
		BadCameraOrbit,
		BadCameraPinch,
		BadTap,
	}

	/// <summary>
	/// Validates a touch layout against geometry and tuning rules.
	/// Pure data in, a problem list out.
	/// </summary>
	public static class TouchLayoutValidator
	{
		/// <summary>
		/// Validates geometry against canvases and tuning defaults.
		/// <paramref name="canvasSizes"/> may be null for a geometry-only check.
		/// </summary>
		public static List<TouchLayoutIssue> Validate(
			TouchLayoutData layout,
			IReadOnlyList<Vector2> canvasSizes)
		{
			var issues = new List<TouchLayoutIssue>();
			// A null layout yields exactly one MissingId issue and stops, since every later check
			// reads the layout.
			if (layout == null)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.MissingId,
					"touch layout is missing"));
				return issues;
			}
			if (string.IsNullOrWhiteSpace(layout.Id))
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.MissingId,
					"touch layout has no id"));
			}
			// Any kind other than TcA, and any anchor mode other than UnderFinger, is reported but
			// does not stop the remaining checks.
			if (layout.Kind != TouchLayoutKind.TcA)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.NotImplementedInSlice1,
					$"layout {layout.Kind}: not implemented in slice 1"));
			}
			if (layout.AnchorMode != TouchAnchorMode.UnderFinger)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.NotImplementedInSlice1,
					"fixed stick anchor: not implemented in slice 1"));
			}
			CheckAxis(issues, "move stick", layout.Move);
			CheckAxis(issues, "yaw strip", layout.Yaw);
			if (!Finite(layout.YawSensitivity) || layout.YawSensitivity <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadSensitivity,
					"yaw sensitivity must be positive"));
			}
			// DebounceSec is a double; NaN and anything below 0.5 s fail, while exactly 0.5
			// passes.
			if (double.IsNaN(layout.DebounceSec) || layout.DebounceSec < 0.5)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.DebounceTooShort,
					"mode debounce must be at least 500 ms"));
			}
			if (double.IsNaN(layout.SyntheticWindowSec) || layout.SyntheticWindowSec < 0.0
				|| !Finite(layout.SyntheticRadius) || layout.SyntheticRadius < 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadSynthetic,
					"synthetic mouse window and radius must be non-negative"));
			}
			// Line width is only checked when the outline is visible: alpha 0 with width 0 passes,
			// alpha 0.5 with width 0 fails.
			if (!Finite(layout.ZoneAlpha) || layout.ZoneAlpha < 0f || layout.ZoneAlpha > 1f
				|| (layout.ZoneAlpha > 0f && (!Finite(layout.ZoneLineWidth) || layout.ZoneLineWidth <= 0f)))
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadZone,
					"zone outline: alpha must be in [0, 1] and line width positive"));
			}
			if (!Finite(layout.TouchCameraZoom) || layout.TouchCameraZoom <= 0f
				|| layout.TouchCameraZoom > 1f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadCameraZoom,
					"touch camera zoom must be in (0, 1]"));
			}
			if (!Finite(layout.TouchCameraHeight) || layout.TouchCameraHeight <= 0f
				|| layout.TouchCameraHeight > 1f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadCameraHeight,
					"touch camera height must be in (0, 1]"));
			}
			if (!Finite(layout.CameraOrbitYawSpeed) || layout.CameraOrbitYawSpeed <= 0f
				|| !Finite(layout.CameraOrbitPitchSpeed) || layout.CameraOrbitPitchSpeed <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadCameraOrbit,
					"camera orbit speeds must be positive"));
			}
			if (!Finite(layout.CameraOrbitThreshold) || layout.CameraOrbitThreshold <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadCameraOrbit,
					"camera orbit start threshold must be positive"));
			}
			if (!Finite(layout.CameraPinchSensitivity) || layout.CameraPinchSensitivity <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadCameraPinch,
					"camera pinch sensitivity must be positive"));
			}
			if (!Finite(layout.CameraPinchThreshold) || layout.CameraPinchThreshold <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadCameraPinch,
					"camera pinch start threshold must be positive"));
			}
			if (!Finite(layout.TapMaxSeconds) || layout.TapMaxSeconds <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadTap,
					"tap max duration must be positive"));
			}
			if (!Finite(layout.TapTolerance) || layout.TapTolerance <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadTap,
					"tap tolerance must be positive"));
			}
			if (!Finite(layout.ZoneTopInset) || layout.ZoneTopInset < 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.UnavailableAxis,
					"zone top inset must be non-negative"));
			}
			// The BRAKE comparison applies only when HasTargetPanelBand is set; without the band
			// only sign and finiteness are tested.
			if (!Finite(layout.TargetPanelBottom) || layout.TargetPanelBottom < 0f
				|| (layout.HasTargetPanelBand && layout.TargetPanelBottom >= layout.BrakeButton.y))
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadTargetPanel,
					"target panel bottom must be non-negative and below the BRAKE button"));
			}
			// CheckCanvas picks the resolved move and yaw zones by matching these exact names. FA
			// and ACTION join only when enabled, so disabled buttons are never checked for bounds
			// or overlap.
			var named = new List<(string Name, TouchArea Area)>
			{
				("move stick", layout.EffectiveMove),
				("yaw strip", layout.EffectiveYaw),
				("BRAKE", layout.EffectiveBrake),
			};
			if (layout.HasFa)
			{
				named.Add(("FA", layout.EffectiveFa));
			}
			if (layout.HasAction)
			{
				named.Add(("ACTION", layout.EffectiveAction));
			}
			foreach (var item in named)
			{
				var area = item.Area;
				if (!Finite(area.x) || !Finite(area.y)
					|| !Finite(area.width) || !Finite(area.height))
				{
					issues.Add(new TouchLayoutIssue(
						TouchLayoutIssueKind.NonFinite,
						$"{item.Name}: non-finite geometry"));
				}
			}
			// A zero-size BRAKE counts as missing and skips the size check, so it is not reported
			// twice; BRAKE uses MinBrakeSize, FA and ACTION use MinButtonSize.
			if (layout.BrakeButton.width <= 0f || layout.BrakeButton.height <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.MissingBrake,
					"BRAKE button is missing"));
			}
			else
			{
				CheckMinSize(issues, "BRAKE", layout.BrakeButton, layout.MinBrakeSize);
			}
			if (layout.HasFa)
			{
				CheckMinSize(issues, "FA", layout.FaButton, layout.MinButtonSize);
			}
			if (layout.HasAction)
			{
				CheckMinSize(issues, "ACTION", layout.ActionButton, layout.MinButtonSize);
			}
			// These test the raw MoveArea and YawArea, whereas the canvas pass tests the zones
			// resolved per canvas.
			if (layout.MoveArea.width <= 0f || layout.MoveArea.height <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.UnavailableAxis,
					"move stick area is empty"));
			}
			if (layout.YawArea.width <= 0f || layout.YawArea.height <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.UnavailableAxis,
					"yaw strip area is empty"));
			}
			// Each canvas is checked separately, so a fault present on two canvases appears twice
			// with different size labels.
			if (canvasSizes != null)
			{
				foreach (var canvas in canvasSizes)
				{
					CheckCanvas(issues, layout, named, canvas);
				}
			}
			return issues;
		}

		// Resolve the effective geometry for the canvas (move/yaw come
		// from the resolved zones, not the legacy Move/Yaw field).
		private static void CheckCanvas(
			List<TouchLayoutIssue> issues,
			TouchLayoutData layout,
			List<(string Name, TouchArea Area)> named,
			Vector2 canvas)
		{
			// Sizes are rounded to whole units in invariant culture, so 1920.4 by 1080 gives the
			// label 1920x1080.
			var label = canvas.x.ToString("0", CultureInfo.InvariantCulture)
				+ "x" + canvas.y.ToString("0", CultureInfo.InvariantCulture);
			// A non-finite or negative MinGap is treated as 0.
			float minGap = Mathf.Max(0f, Finite(layout.MinGap) ? layout.MinGap : 0f);
			var geo = layout.Resolve(canvas);
			// Geometric, unscaled min gap.
			var rects = new List<Rect>(named.Count);
			foreach (var item in named)
			{
				// rects holds one entry per named item at the same index; move and yaw take the
				// resolved zones, other areas are converted using the canvas width.
				rects.Add(item.Name == "move stick" ? geo.Move
					: item.Name == "yaw strip" ? geo.Yaw
					: item.Area.ToCanvasRect(canvas.x));
			}
			// Only height is tested; each zone with no height on this canvas adds its own
			// UnavailableAxis issue.
			foreach (var zone in new[] { geo.Move, geo.Yaw })
			{
				if (zone.height <= 0f)
				{
					issues.Add(new TouchLayoutIssue(
						TouchLayoutIssueKind.UnavailableAxis,
						"organ zone has no height on " + label));
				}
			}
			for (int i = 0; i < named.Count; i++)
			{
				var rect = rects[i];
				if (rect.xMin < 0f || rect.yMin < 0f
					|| rect.xMax > canvas.x || rect.yMax > canvas.y)
				{
					issues.Add(new TouchLayoutIssue(
						TouchLayoutIssueKind.OutsideCanvas,
						named[i].Name + " is outside the safe screen area on " + label));
				}
				// Each unordered pair is tested once. Only the first rect grows by minGap on every
				// side, and Rect.Overlaps uses strict comparisons: with gap 8 and a rect ending at
				// x 100, a vertically overlapping neighbour starting at 107 is reported and one at
				// 108 is not.
				for (int j = i + 1; j < named.Count; j++)
				{
					var other = rects[j];
					var expanded = new Rect(
						rect.xMin - minGap,
						rect.yMin - minGap,
						rect.width + 2f * minGap,
						rect.height + 2f * minGap);
					if (expanded.Overlaps(other))
					{
						issues.Add(new TouchLayoutIssue(
							TouchLayoutIssueKind.AreasOverlap,
							named[i].Name + " and " + named[j].Name
								+ " overlap or are closer than the minimum gap on " + label));
					}
				}
			}
		}

		private static void CheckAxis(
			List<TouchLayoutIssue> issues, string name, TouchAxisTuning axis)
		{
			// Travel must be finite and above 0; TouchMoveStickModel and TouchYawAxisModel ignore
			// moves when it is not.
			if (!Finite(axis.travel) || axis.travel <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.ZeroTravel,
					name + ": travel must be positive"));
			}
			// A dead zone of 1 or more makes TouchAxisResponse return 0 for every input, hence the
			// half-open [0, 1) range.
			if (!Finite(axis.deadzone) || axis.deadzone < 0f || axis.deadzone >= 1f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadDeadzone,
					name + ": dead zone must be in [0, 1)"));
			}
			// TouchAxisResponse treats a non-positive exponent as 1 without complaint; this check
			// reports it instead.
			if (!Finite(axis.curveExponent) || axis.curveExponent <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.BadCurve,
					name + ": response curve must be positive"));
			}
		}

		private static void CheckMinSize(
			List<TouchLayoutIssue> issues, string name, TouchArea area, float min)
		{
			// The non-positive tests catch empty areas even when min is 0 or NaN, where the min
			// comparisons alone never fire.
			if (area.width < min || area.height < min || area.width <= 0f || area.height <= 0f)
			{
				issues.Add(new TouchLayoutIssue(
					TouchLayoutIssueKind.ButtonTooSmall,
					name + " button is smaller than the minimum size"));
			}
		}

		private static bool Finite(float v)
		{
			return !float.IsNaN(v) && !float.IsInfinity(v);
		}
	}
}
