// Stand-in for the Unity engine (Camera, Light, Skybox, ParticleSystem): keep their settings; camera matrices and
// screen/world conversions are computed for real from the transform and the screen size; nothing is drawn.
namespace UnityEngine
{
    /// <summary>
    /// Keeps camera, light, skybox and particle settings as plain properties; a camera derives its
    /// projection, view and culling matrices from its settings, transform and target size unless an
    /// override was set, and the screen, viewport and world conversions chain through pixelRect and
    /// those matrices. Particle systems only track a playing flag and a particle count.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;

        Matrix4x4? m_Projection, m_WorldToCamera, m_Culling;
        float? m_Aspect;

        public static Camera main => Engine.FindObjects<Camera>(false).FirstOrDefault(c => c.CompareTag("MainCamera"));
        /// <summary>
        /// Always null, as nothing renders here; Unity sets it to the camera being rendered while
        /// rendering runs.
        /// </summary>
        public static Camera current => null;
        public static Camera[] allCameras => Engine.FindObjects<Camera>(false).ToArray();
        public static int allCamerasCount => allCameras.Length;
        public static int GetAllCameras(Camera[] cameras)
        {
            var all = allCameras; int n = Math.Min(all.Length, cameras.Length);
            Array.Copy(all, cameras, n);
            return n;
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool stereoEnabled => false;
        public int targetDisplay { get; set; }
        public RenderTexture targetTexture { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];
        public bool layerCullSpherical { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public bool usePhysicalProperties { get; set; }
        public ulong overrideSceneCullingMask { get; set; }

        int TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public Rect pixelRect
        {
            get => new Rect(rect.x * TargetWidth, rect.y * TargetHeight, rect.width * TargetWidth, rect.height * TargetHeight);
            set => rect = new Rect(value.x / TargetWidth, value.y / TargetHeight, value.width / TargetWidth, value.height / TargetHeight);
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        public float aspect { get => m_Aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => m_Aspect = value; }
        public void ResetAspect() => m_Aspect = null;

        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? (orthographic
                ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
                : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane));
            set => m_Projection = value;
        }
        /// <summary>
        /// The setter discards its value, whereas Unity keeps a separate non-jittered matrix.
        /// </summary>
        public Matrix4x4 nonJitteredProjectionMatrix { get => projectionMatrix; set { } }
        /// <summary>
        /// Built from this frame's matrices; Unity gives the previous frame's view-projection.
        /// </summary>
        public Matrix4x4 previousViewProjectionMatrix => projectionMatrix * worldToCameraMatrix;
        public void ResetProjectionMatrix() => m_Projection = null;
        // Camera space looks down -z (the OpenGL convention), so the view matrix flips z.
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;
            set => m_WorldToCamera = value;
        }
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        public void ResetWorldToCameraMatrix() => m_WorldToCamera = null;
        public Matrix4x4 cullingMatrix { get => m_Culling ?? projectionMatrix * worldToCameraMatrix; set => m_Culling = value; }
        public void ResetCullingMatrix() => m_Culling = null;

        // Oblique near plane (Lengyel): clipPlane is a camera-space plane.
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            var p = projectionMatrix;
            var q = p.inverse * new Vector4(MathF.Sign(clipPlane.x), MathF.Sign(clipPlane.y), 1f, 1f);
            var c = clipPlane * (2f / Vector4.Dot(clipPlane, q));
            p[2, 0] = c.x - p[3, 0]; p[2, 1] = c.y - p[3, 1]; p[2, 2] = c.z - p[3, 2]; p[2, 3] = c.w - p[3, 3];
            return p;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var view = worldToCameraMatrix.MultiplyPoint3x4(position);
            var clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = MathF.Abs(clip.w) < 1e-12f ? 1e-12f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position); var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            var ndc = new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, 0f, 1f);
            var inv = (projectionMatrix * worldToCameraMatrix).inverse;
            // Point on the near plane, then moved to the wanted distance along the ray from the camera.
            var near = inv * new Vector4(ndc.x, ndc.y, -1f, 1f);
            var nearPoint = new Vector3(near.x, near.y, near.z) / near.w;
            if (orthographic) return nearPoint + transform.forward * (position.z - nearClipPlane);
            var origin = transform.position; var dir = (nearPoint - origin).normalized;
            float cos = Vector3.Dot(dir, transform.forward);
            return origin + dir * (position.z / (cos == 0f ? 1f : cos));
        }
        public Vector3 ScreenToViewportPoint(Vector3 p) { var r = pixelRect; return new Vector3((p.x - r.x) / r.width, (p.y - r.y) / r.height, p.z); }
        public Vector3 ViewportToScreenPoint(Vector3 p) { var r = pixelRect; return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z); }
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(ScreenToViewportPoint(p));
        public Ray ViewportPointToRay(Vector3 p)
        {
            var near = ViewportToWorldPoint(new Vector3(p.x, p.y, nearClipPlane));
            return orthographic ? new Ray(near, transform.forward) : new Ray(transform.position, near - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(ScreenToViewportPoint(p));
        public Ray ScreenPointToRay(Vector2 p) => ScreenPointToRay((Vector3)p);

        public void Render() { }
        /// <summary>
        /// Always gives false with default parameters; Unity gives true for a camera that can be
        /// culled.
        /// </summary>
        public bool TryGetCullingParameters(out Rendering.ScriptableCullingParameters p) { p = default; return false; }
        /// <summary>
        /// Copies only these ten settings; Unity's CopyFrom copies all camera settings and also the
        /// transform and layer.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; rect = other.rect; depth = other.depth;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float shadowStrength { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public bool useColorTemperature { get; set; }
        public float colorTemperature { get; set; } = 6570f;
        public float bounceIntensity { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public uint renderingLayerMask { get; set; } = 1;
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constantMax = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; }
            public float rateOverTimeMultiplier { get => rateOverTime.constant; set => rateOverTime = value; }
        }
        public sealed class MainModule
        {
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public Color startColor { get; set; } = Color.white;
            public bool loop { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public float duration { get; set; } = 5f;
            public float simulationSpeed { get; set; } = 1f;
        }
        readonly EmissionModule m_Emission = new EmissionModule();
        readonly MainModule m_Main = new MainModule();
        public EmissionModule emission => m_Emission;
        public MainModule main => m_Main;
        public bool isPlaying { get; private set; }
        public bool isStopped => !isPlaying;
        public bool isEmitting => isPlaying;
        public int particleCount { get; private set; }
        public void Play() => Play(true);
        /// <summary>
        /// Only sets the flag; unlike Unity, no particles are emitted.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        { isPlaying = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0; }
        public void Pause(bool withChildren = true) => isPlaying = false;
        public void Clear(bool withChildren = true) => particleCount = 0;
        /// <summary>
        /// Particles never die here, so the count only grows, capped at maxParticles, until Clear
        /// or a clearing Stop.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(m_Main.maxParticles, particleCount + count);
    }
}
