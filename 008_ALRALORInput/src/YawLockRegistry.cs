using System.Collections.Generic;

namespace ALRALOR.Input
{
	/// <summary>Why yaw motion is locked.</summary>
	public enum YawLockOwner
	{
		/// <summary>Mouse-mode cursor hide/lock.</summary>
		CursorMode = 0,
		/// <summary>Camera right drag (mouse) and Mac alt drag orbit.</summary>
		CameraOrbit,
		/// <summary>Held EmoteWheel overlay: cursor free, flight keys ignored.</summary>
		EmoteRadial,
		/// <summary>Reserved for the touch slice.</summary>
		TouchMode,
	}

	/// <summary>What a given lock does to the yaw axis.</summary>
	public enum YawLockLevel
	{
		/// <summary>
		/// Mouse deltas are ignored for yaw. Keyboard and touch yaw still
		/// drive the vessel.
		/// </summary>
		MouseSuppression = 0,
		/// <summary>
		/// Cursor motion contributes nothing to the final yaw: mouse deltas
		/// are ignored and held keyboard yaw is ignored.
		/// </summary>
		FullYawLock = 1,
	}

	/// <summary>
	/// Refcounted set of active yaw locks. Mouse input is suppressed while
	/// any lock is held, and yaw is fully locked while a full-lock lock is
	/// held. Refcounted so overlapping locks (cursor mode plus a camera
	/// drag) release correctly in either order.
	/// </summary>
	public sealed class YawLockRegistry
	{
		/// <summary>
		/// Every owner must have an entry, because LevelOf indexes the dictionary directly and
		/// throws on a missing key.
		/// </summary>
		private static readonly Dictionary<YawLockOwner, YawLockLevel> Levels =
			new Dictionary<YawLockOwner, YawLockLevel>
			{
				{ YawLockOwner.CursorMode, YawLockLevel.MouseSuppression },
				{ YawLockOwner.CameraOrbit, YawLockLevel.MouseSuppression },
				{ YawLockOwner.EmoteRadial, YawLockLevel.FullYawLock },
				{ YawLockOwner.TouchMode, YawLockLevel.MouseSuppression },
			};

		/// <summary>
		/// A set, not a counter: acquiring the same owner twice holds it once, and a single release
		/// frees it.
		/// </summary>
		private readonly HashSet<YawLockOwner> held = new HashSet<YawLockOwner>();

		/// <summary>True while any lock is held.</summary>
		public bool MouseSuppressed => held.Count > 0;

		/// <summary>True while any full-lock lock is held.</summary>
		public bool YawFullyLocked
		{
			get
			{
				// Scans at most one entry per owner, so the cost stays small.
				foreach (var owner in held)
				{
					if (LevelOf(owner) == YawLockLevel.FullYawLock)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>Number of distinct locks currently held.</summary>
		public int HeldCount => held.Count;

		/// <summary>Is this owner holding a lock.</summary>
		public bool IsHeldBy(YawLockOwner owner) => held.Contains(owner);

		/// <summary>
		/// The level a lock owner provides, regardless of whether it is
		/// currently held.
		/// </summary>
		public static YawLockLevel LevelOf(YawLockOwner owner) => Levels[owner];

		/// <summary>Acquire a lock. Returns whether it was newly acquired.</summary>
		public bool Acquire(YawLockOwner owner)
		{
			// A second Acquire by the same owner returns false and changes nothing.
			return held.Add(owner);
		}

		/// <summary>
		/// Release a lock. Returns whether it was actually held (a stray
		/// release of a never-acquired lock is a safe no-op).
		/// </summary>
		public bool Release(YawLockOwner owner)
		{
			// Releasing an owner that is not held returns false and leaves other locks untouched.
			return held.Remove(owner);
		}

		/// <summary>Drop every lock. Used when suppression must hard-reset.</summary>
		public void ReleaseAll()
		{
			// This drops every owner at once, including ones other systems still expect to hold.
			held.Clear();
		}
	}
}
