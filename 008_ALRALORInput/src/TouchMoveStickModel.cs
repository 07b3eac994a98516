/*
 * Turns one finger drag into strafe and thrust values in [-1, 1] relative to where the finger
 * landed. Begin fixes the anchor, each Move recomputes knob and axes from the offset, End zeroes
 * the axes and returns the knob to the anchor. Non-finite positions change nothing.
 */
using System;
using UnityEngine;

namespace ALRALOR.Input
{
	/// <summary>
	/// The under-finger engine and arm stick: an axis pair in [-1, 1],
	/// normalized magnitude through dead zone and curve. Pure data, no
	/// Unity controls in the engine code.
	/// </summary>
	public sealed class TouchMoveStickModel
	{
		private readonly TouchAxisTuning tuning;
		private readonly TouchStickShape shape;

		public TouchMoveStickModel(TouchAxisTuning tuning, TouchStickShape shape)
		{
			this.tuning = tuning;
			this.shape = shape;
		}

		public bool Active { get; private set; }
		public Vector2 Anchor { get; private set; }
		public Vector2 Knob { get; private set; }
		public float Thrust { get; private set; }
		public float StrafeX { get; private set; }
		public float Travel => tuning.travel;

		public void Begin(Vector2 position)
		{
			if (!Finite(position))
			{
				return;
			}
			Active = true;
			Anchor = position;
			Knob = position;
			Thrust = 0f;
			StrafeX = 0f;
		}

		public void Move(Vector2 position)
		{
			// The negated comparison also rejects a NaN travel.
			if (!Active || !Finite(position) || !(tuning.travel > 0f))
			{
				return;
			}
			var offset = position - Anchor;
			float travel = tuning.travel;
			Vector2 displayed;
			// Square: each axis is clamped and shaped on its own, so travel 100 and offset (150,
			// 50) give StrafeX Apply(1) and Thrust Apply(0.5).
			if (shape == TouchStickShape.Square)
			{
				displayed = new Vector2(
					Mathf.Clamp(offset.x, -travel, travel),
					Mathf.Clamp(offset.y, -travel, travel));
				Knob = Anchor + displayed;
				StrafeX = Math.Sign(displayed.x)
					* TouchAxisResponse.Apply(Math.Abs(displayed.x) / travel, tuning);
				Thrust = Math.Sign(displayed.y)
					* TouchAxisResponse.Apply(Math.Abs(displayed.y) / travel, tuning);
				return;
			}
			float magnitude = offset.magnitude;
			// Circle: the knob is pulled back onto the travel radius and the curve is applied once
			// to the length, then split along the offset direction; offset (60, 80) with travel
			// 100 and a dead zone below 1 gives StrafeX 0.6 and Thrust 0.8.
			displayed = magnitude > travel ? offset * (travel / magnitude) : offset;
			Knob = Anchor + displayed;
			float norm = Math.Min(1f, magnitude / travel);
			float axis = TouchAxisResponse.Apply(norm, tuning);
			if (axis <= 0f || magnitude <= 0f)
			{
				StrafeX = 0f;
				Thrust = 0f;
				return;
			}
			var direction = offset / magnitude;
			StrafeX = Mathf.Clamp(direction.x * axis, -1f, 1f);
			Thrust = Mathf.Clamp(direction.y * axis, -1f, 1f);
		}

		public void End()
		{
			Active = false;
			Thrust = 0f;
			StrafeX = 0f;
			Knob = Anchor;
		}

		private static bool Finite(Vector2 v)
		{
			return !float.IsNaN(v.x) && !float.IsInfinity(v.x)
				&& !float.IsNaN(v.y) && !float.IsInfinity(v.y);
		}
	}
}
