/*
 * Keeps one hidden, persistent object that executes queued command buffers when a game camera
 * starts rendering. It uses the SRP camera callback when a render pipeline is active and
 * Camera.onPreCull otherwise. Acquire and Release reference-count the users of that object, and
 * Enqueue throws if it does not exist. On Acquire and each LateUpdate it checks for any game
 * camera other than its own; if there is none, it enables a fallback camera that culls nothing and
 * draws into a 4x4 texture, so game-camera callbacks still occur.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Game.SkyV7 {
    /// <summary>
    /// The very high execution order runs this LateUpdate after scripts with lower order values.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class SkyV7RenderSubmission : MonoBehaviour {
        static readonly SkyV7RenderPacketQueue<CommandBuffer> pending =
            new SkyV7RenderPacketQueue<CommandBuffer>();
        static SkyV7RenderSubmission instance;
        /// <summary>
        /// Count of Acquire calls not yet matched by Release; the object is destroyed once it drops
        /// to zero.
        /// </summary>
        static int users;
        public static string LastPath { get; private set; } = "none";
        Camera[] cameras = new Camera[64];
        Camera fallback;
        RenderTexture target;

        public static void Acquire() {
            if (instance == null) {
                LastPath = "none";
                var created = new GameObject("SkyV7 render submission") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(created);
                instance = created.AddComponent<SkyV7RenderSubmission>();
            }
            users++;
            // If camera setup throws, Release undoes the count just added and destroys the object
            // when no other user remains.
            try { instance.EnsureCamera(); }
            catch { Release(); throw; }
        }
        public static void Release() {
            if (--users > 0) return;
            // OnDisable is called directly so the static render callbacks are unhooked at once,
            // because Object.Destroy only takes effect later in the frame.
            if (instance != null) { instance.OnDisable(); Object.Destroy(instance.gameObject); instance = null; }
        }
        public static void Enqueue(CommandBuffer buffer, int frame, System.Action issued, System.Action<System.Exception> failed,
            System.Func<bool> allowed = null) {
            if (instance == null) throw new System.InvalidOperationException("Sky render hook missing");
            pending.Enqueue(frame, buffer, issued, failed, allowed);
        }
        void OnEnable() {
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            Camera.onPreCull += BeginBuiltin;
        }
        void OnDisable() { RenderPipelineManager.beginCameraRendering -= BeginCamera; Camera.onPreCull -= BeginBuiltin; }
        void LateUpdate() { EnsureCamera(); }
        void EnsureCamera() {
            // Grows the buffer when more cameras exist than it holds, since GetAllCameras fills at
            // most its length.
            if (Camera.allCamerasCount > cameras.Length) cameras = new Camera[Camera.allCamerasCount];
            int count = Camera.GetAllCameras(cameras);
            bool providesWork = false;
            for (int index = 0; index < count; index++)
                providesWork |= cameras[index] != fallback && cameras[index].cameraType == CameraType.Game;
            if (!providesWork && fallback == null) {
                fallback = gameObject.AddComponent<Camera>();
                fallback.cullingMask = 0;
                fallback.clearFlags = CameraClearFlags.SolidColor;
                fallback.backgroundColor = Color.black;
                fallback.depth = -1000;
                fallback.allowHDR = false;
                fallback.allowMSAA = false;
                target = new RenderTexture(4, 4, 0) { name = "SkyV7 empty render", hideFlags = HideFlags.HideAndDontSave };
                target.Create();
                fallback.targetTexture = target;
            }
            // Once created, the fallback is kept and only toggled: disabled while another game
            // camera exists, enabled otherwise.
            if (fallback != null) fallback.enabled = !providesWork;
        }
        void BeginCamera(ScriptableRenderContext context, Camera camera) {
            if (camera.cameraType != CameraType.Game) return;
            LastPath = "srp-camera";
            pending.Flush(Time.frameCount, context.ExecuteCommandBuffer);
        }
        void BeginBuiltin(Camera camera) {
            // With an SRP active, BeginCamera does the flushing, so this hook returns early and
            // the queue is not flushed by both paths.
            if (GraphicsSettings.currentRenderPipeline != null || camera.cameraType != CameraType.Game) return;
            LastPath = "builtin-camera";
            pending.Flush(Time.frameCount, Graphics.ExecuteCommandBuffer);
        }
        void OnDestroy() { if (target != null) { target.Release(); Object.Destroy(target); } }
    }
}
