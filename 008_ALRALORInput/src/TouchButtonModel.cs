namespace ALRALOR.Input
{
	/// <summary>
	/// A touch button: hold (pressed while held) or tap (one edge per
	/// contact, toggle interpretation left to consumers).
	/// </summary>
	public sealed class TouchButtonModel
	{
		private int pendingTaps;

		public TouchButtonModel(TouchButtonKind kind)
		{
			Kind = kind;
		}

		public TouchButtonKind Kind { get; }
		public bool Held { get; private set; }

		/// <summary>
		/// A press. A tap produces one consumable edge per press;
		/// a repeated press while already held produces none.
		/// </summary>
		public void Press()
		{
			// Repeated press reports while a finger is down are ignored, so one contact gives at
			// most one tap edge.
			if (Held)
			{
				return;
			}
			Held = true;
			if (Kind == TouchButtonKind.Tap)
			{
				// Taps accumulate until consumed, so several contacts between reads are all
				// counted.
				pendingTaps++;
			}
		}

		public void Release()
		{
			Held = false;
		}

		/// <summary>Returns and clears the pending tap edge count.</summary>
		public int ConsumeTaps()
		{
			int t = pendingTaps;
			pendingTaps = 0;
			return t;
		}

		public void Reset()
		{
			Held = false;
			pendingTaps = 0;
		}
	}
}
