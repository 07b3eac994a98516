/*
 * A view of a remote entity that receives position and rotation, and a factory that creates and
 * destroys such views.
 */
#nullable enable

using UnityEngine;

namespace ALRALOR.Network.World
{
    public interface IEntityView
    {
        uint EntityId { get; }
        void ApplyState(Vector2 position, float rotation);
        void SetActive(bool active);
    }

    public interface IEntityViewFactory
    {
        /// <summary>
        /// May return null, and Destroy accepts null, so callers can pass through whatever Create
        /// gave them.
        /// </summary>
        IEntityView? Create(uint entityId, RemoteEntityKind kind, EntityPrefabKey key);
        void Destroy(IEntityView? view);
    }
}
