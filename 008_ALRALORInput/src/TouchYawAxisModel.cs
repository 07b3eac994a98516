using UnityEngine;

namespace ALRALOR.Input
{
	/// <summary>
	/// The yaw axis: horizontal-only displacement from the spawn anchor
	/// through dead zone and curve, times yaw sensitivity, clamped to
	/// [-1, 1]. Only displacement while the slot is active moves the yaw.
	/// </summary>
	public sealed class TouchYawAxisModel
	{
		private readonly TouchAxisTuning tuning;
		private readonly float sensitivity;

		public TouchYawAxisModel(TouchAxisTuning tuning, float sensitivity)
		{
			this.tuning = tuning;
			this.sensitivity = sensitivity;
		}

		public bool Active { get; private set; }
		public Vector2 Anchor { get; private set; }
		public Vector2 Knob { get; private set; }
		public float Value { get; private set; }
		public float Travel => tuning.travel;

		public void Begin(Vector2 position)
		{
			if (float.IsNaN(position.x) || float.IsInfinity(position.x)
				|| float.IsNaN(position.y) || float.IsInfinity(position.y))
			{
				return;
			}
			Active = true;
			Anchor = position;
			Knob = position;
			Value = 0f;
		}

		public void Move(Vector2 position)
		{
			// Only x is validated because y is never read during Move.
			if (!Active || float.IsNaN(position.x) || float.IsInfinity(position.x)
				|| !(tuning.travel > 0f))
			{
				return;
			}
			// Horizontal only: vertical finger movement has no yaw effect.
			float dx = Mathf.Clamp(position.x - Anchor.x, -tuning.travel, tuning.travel);
			Knob = new Vector2(Anchor.x + dx, Anchor.y);
			float magnitude = TouchAxisResponse.Apply(
				Mathf.Abs(dx) / tuning.travel, tuning);
			// A non-positive sensitivity falls back to 1, so yaw still responds.
			float gain = sensitivity > 0f ? sensitivity : 1f;
			// Sensitivity above 1 reaches full yaw before full travel. For example, a gain of 2 at
			// a response of 0.5 clamps to 1.
			Value = Mathf.Clamp(Mathf.Sign(dx) * magnitude * gain, -1f, 1f);
		}

		public void End()
		{
			Active = false;
			Value = 0f;
			Knob = Anchor;
		}
	}
}
