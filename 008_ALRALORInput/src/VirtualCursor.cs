using UnityEngine;

namespace ALRALOR.Input
{
	/// <summary>
	/// A virtual cursor position kept inside the current viewport.
	/// </summary>
	public sealed class VirtualCursor
	{
		/// <summary>
		/// Position is held as double while the size is float; the public getters narrow back to
		/// float.
		/// </summary>
		private double x;
		private double y;
		private float width;
		private float height;

		public float X => (float)x;
		public float Y => (float)y;

		/// <summary>
		/// Stores the viewport size and moves the cursor to its center.
		/// </summary>
		public void ResetToCenter(float viewportWidth, float viewportHeight)
		{
			// A non-positive size is stored as 0, which pins every later snap to the origin.
			width = viewportWidth > 0f ? viewportWidth : 0f;
			height = viewportHeight > 0f ? viewportHeight : 0f;
			x = width * 0.5;
			y = height * 0.5;
		}

		/// <summary>
		/// Snaps to the pointer position (clamped to the
		/// current viewport). Non-finite positions are ignored.
		/// </summary>
		public void SnapTo(float pointerX, float pointerY)
		{
			if (float.IsNaN(pointerX) || float.IsInfinity(pointerX)
				|| float.IsNaN(pointerY) || float.IsInfinity(pointerY))
			{
				return;
			}
			// If ResetToCenter was never called, width and height are 0 and every snap lands at
			// (0, 0).
			x = Clamp(pointerX, 0.0, width);
			y = Clamp(pointerY, 0.0, height);
		}

		private static double Clamp(double v, double min, double max)
		{
			return v < min ? min : (v > max ? max : v);
		}
	}
}
