using System;

namespace ALRALOR.Input
{
	/// <summary>
	/// The per axis response used by touch flight.
	/// Dead zone, exponential curve, output in [0, 1].
	/// </summary>
	public static class TouchAxisResponse
	{
		/// <summary>
		/// Response output for a normalized magnitude in [0, 1]:
		/// 0 at or below the dead zone, exponential shaping after,
		/// reaching 1 at full input. Magnitudes above 1 behave as 1.
		/// </summary>
		public static float Apply(float magnitude, TouchAxisTuning tuning)
		{
			// Both NaN and non-positive input give 0, so callers may pass raw magnitudes.
			if (float.IsNaN(magnitude) || magnitude <= 0f)
			{
				return 0f;
			}
			float input = Math.Min(1f, magnitude);
			float dead = tuning.deadzone;
			// A dead zone of 1 or more would make the divisor below zero or negative, so it
			// returns 0.
			if (input <= dead || dead >= 1f)
			{
				return 0f;
			}
			// Rescales so output starts at 0 at the dead-zone edge. For example, dead 0.2 and
			// input 0.6 give t = 0.5, and exponent 2 gives 0.25.
			float t = (input - dead) / (1f - dead);
			// A non-positive exponent falls back to linear.
			float exponent = tuning.curveExponent > 0f ? tuning.curveExponent : 1f;
			float output = exponent == 1f
				? t
				: (float)Math.Pow(t, exponent);
			return Math.Min(1f, Math.Max(0f, output));
		}
	}
}
