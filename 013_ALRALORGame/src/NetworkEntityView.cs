using System;
using ALRALOR.Network;
using ALRALOR.Network.World;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Mirrors server state onto a transform. Positions come only from ApplyState, with no local
    /// physics.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetworkEntityView : MonoBehaviour, IEntityView
    {
        [Tooltip("Вертикальная координата плоскости мира (Unity Y). Сервер оперирует 2D-плоскостью — все мировые объекты лежат " +
                 "на одной высоте. Default 0.")]
        [SerializeField] private float planeY = 0f;

        private uint _entityId;
        private Transform _meshContainer;
        private bool _firstStateApplied;

        /// <summary>Fires once after the first authoritative state is applied.</summary>
        public event Action FirstStateApplied;

        public uint EntityId => _entityId;

        public void Bind(uint entityId)
        {
            _entityId = entityId;
        }

        public float PlaneY
        {
            get => planeY;
            set => planeY = value;
        }

        public void BindMeshContainer(Transform meshContainer)
        {
            _meshContainer = meshContainer;
        }

        public void SetVisualScale(Vector3 scale)
        {
            // When a mesh container is bound, the scale goes on it so the root transform that
            // ApplyState drives stays unscaled.
            Transform target = _meshContainer != null ? _meshContainer : transform;
            target.localScale = scale;
        }

        public void ApplyState(Vector2 position, float rotation)
        {
            // Визуал — чистая функция полученного состояния: позиция 2D→3D через
            // общий PlaneMapping, ротация yaw-ом вокруг Y.
            transform.SetPositionAndRotation(
                MapPosition(position, planeY),
                MapRotation(rotation));

            // Fires once for the component's lifetime. Rebinding to another entity does not reset
            // it.
            if (!_firstStateApplied)
            {
                _firstStateApplied = true;
                FirstStateApplied?.Invoke();
            }
        }

        public void SetActive(bool active)
        {
            // Calls SetActive only when activeSelf actually differs.
            if (gameObject.activeSelf != active)
                gameObject.SetActive(active);
        }

        /// <summary>
        /// Маппинг позиции сервера (2D-плоскость) в мир Unity через общий <see cref="PlaneMapping"/>.
        /// </summary>
        public static Vector3 MapPosition(Vector2 position, float planeY)
            => PlaneMapping.PlanePositionToWorld(position, planeY);

        /// <summary>
        /// Маппинг yaw сервера в Unity-ротацию через общий <see cref="PlaneMapping"/>.
        /// </summary>
        public static Quaternion MapRotation(float rotationRad)
            => PlaneMapping.YawToWorldRotation(rotationRad);
    }

}
