/*
 * Each LateUpdate moves this object distance metres from the camera along sunWorldDirection and
 * turns it to face the camera. It uses SkyAnchorMath with a zero sphere diameter, so no vertical
 * offset is added. The camera is trackedCamera when set; otherwise it is a cached Camera.main,
 * fetched again when the cache reads as null or the component is re-enabled.
 */
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Держит объект неба (солнце) на фиксированной дистанции от камеры в заданном мировом направлении
    /// и каждый кадр разворачивает его к камере. Формулы вынесены в <see cref="SkyAnchorMath"/>.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SkyBillboard : MonoBehaviour
    {
        [Tooltip("Камера, за позицией которой следует солнце. Если null — берётся Camera.main. Unity fake-null: проверяем явным == null.")]
        [SerializeField] private Camera trackedCamera;
        [Tooltip("Мировое направление ОТ камеры НА солнце (нормализуется в рантайме). Задаётся билдером и совмещается с направлением Directional Light сцены.")]
        [SerializeField] private Vector3 sunWorldDirection = new Vector3(0.45f, 0.18f, 0.87f);
        [Tooltip("Дистанция размещения солнца от камеры, метры. Должна быть заметно больше soft-walls 20x20 км и в пределах far clip камеры (50000).")]
        [SerializeField] private float distance = 38000f;

        private Camera resolvedCamera;

        /// <summary>
        /// Returns the raw serialized vector, unlike SunWorldDirection, which normalizes it.
        /// </summary>
        public Vector3 AnchorWorldDirection => sunWorldDirection;
        public float AnchorDistanceM => distance;

        private void OnEnable()
        {
            // Сброс кэша камеры при повторной активации компонента, чтобы заново взять актуальную Camera.main.
            resolvedCamera = null;
        }

        private void LateUpdate()
        {
            Camera camera = ResolveCamera();
            if (camera == null)
            {
                return;
            }

            Vector3 cameraPosition = camera.transform.position;
            // Example: a camera at the origin with the default direction and 38000 m gives roughly
            // (17180, 6870, 33200).
            Vector3 bodyPosition = SkyAnchorMath.ComputeBodyPosition(cameraPosition, sunWorldDirection, distance, 0f, 0f);
            Quaternion bodyRotation = SkyAnchorMath.ComputeBillboardRotation(sunWorldDirection);
            transform.SetPositionAndRotation(bodyPosition, bodyRotation);
        }

        private Camera ResolveCamera()
        {
            if (trackedCamera != null)
            {
                return trackedCamera;
            }

            // Unity's == null also catches a destroyed cached camera, so it is fetched again.
            if (resolvedCamera == null)
            {
                resolvedCamera = Camera.main;
            }

            return resolvedCamera;
        }

        public Vector3 SunWorldDirection
        {
            get
            {
                // Written as a negated comparison so that a NaN length also falls back to forward.
                if (!(sunWorldDirection.sqrMagnitude > Mathf.Epsilon))
                {
                    return Vector3.forward;
                }

                return sunWorldDirection.normalized;
            }
        }

        /// <summary>
        /// Задаёт направление и дистанцию без рефлексии — для билдера сцены и EditMode-тестов.
        /// </summary>
        public void ConfigureForEditor(Vector3 worldDirection, float placeDistance)
        {
            // Nothing is validated here; a zero direction is handled later by the forward
            // fallback.
            sunWorldDirection = worldDirection;
            distance = placeDistance;
        }
    }
}
