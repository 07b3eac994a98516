using ALRALOR.Physics;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Visual bank and pitch of the own ship's mesh from the pilot's raw intent: yaw and sideways
    /// strafe roll the mesh up to TiltLimitsDegrees.x, thrust pitches it up to TiltLimitsDegrees.y.
    /// Only the mesh under this object tilts; the ship root and the camera pivot stay level.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MeshBanking : MonoBehaviour
    {
        [SerializeField] private PilotInputController pilot;
        [Tooltip("Tilted mesh; empty = the first child.")]
        [SerializeField] private Transform mesh;
        [Tooltip("x — max bank (roll), y — max pitch, degrees.")]
        [SerializeField] private Vector2 tiltLimitsDegrees = new Vector2(18f, 5f);
        [Tooltip("How fast the tilt follows the intent, 1/s.")]
        [SerializeField] private float response = 4f;

        private Vector2 tilt;

        public Vector2 TiltLimitsDegrees => tiltLimitsDegrees;

        private void Awake()
        {
            if (pilot == null) pilot = GetComponentInParent<PilotInputController>();
            if (mesh == null && transform.childCount > 0) mesh = transform.GetChild(0);
        }

        private void LateUpdate()
        {
            if (mesh == null) return;
            var intent = pilot != null ? pilot.CurrentIntent : default;
            var target = new Vector2(
                -Mathf.Clamp(intent.Yaw + intent.StrafeX, -1f, 1f) * tiltLimitsDegrees.x,
                -Mathf.Clamp(intent.Thrust, -1f, 1f) * tiltLimitsDegrees.y);
            float follow = 1f - Mathf.Exp(-Mathf.Max(0f, response) * Time.deltaTime);
            tilt = Vector2.Lerp(tilt, target, follow);
            mesh.localRotation = Quaternion.Euler(tilt.y, 0f, tilt.x);
        }
    }
}
