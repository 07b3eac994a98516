/*
 * Source of the current world-object selection: a snapshot, interaction permissions, world
 * position and bounds lookups, a navigation-target request, and a change event.
 */
#nullable enable

using System;
using UnityEngine;

namespace ALRALOR.Network.World
{
    public interface IWorldObjectSelectionSource
    {
        WorldObjectSelectionSnapshot Snapshot { get; }
        bool InteractionInputAllowed { get; }
        bool InteractionPresentationAllowed { get; }
        /// <summary>
        /// These Try members use their return value to report whether the out value was produced.
        /// </summary>
        bool TryGetWorldPosition(out Vector3 position);
        bool TryGetWorldBounds(out Bounds bounds);
        bool TryGetObjectWorldBounds(string worldObjectKey, out Bounds bounds);
        bool SelectNavigationTarget();
        event Action? Changed;
    }

    public enum WorldObjectSelectionKind
    {
        None = 0,
        Gate = 1,
        Station = 2,
        Platform = 3,
    }
}
