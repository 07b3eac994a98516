/*
 * Switches a ship that has an LODGroup between three looks and moves the camera around it. Bind
 * checks the assets, undoes any earlier state and calls Initialize. Initialize records the
 * untouched LOD setup, body materials and outline renderers, and prepares two hidden proxy outline
 * renderers. SetMode swaps materials and rebuilds the LOD list from that record, and Restore
 * writes it back. Each LateUpdate moves the camera, by the timed sweep started in SetAutoOrbit or
 * by the mouse. ApplyForCamera then feeds the proxies a fade computed from the ship's projected
 * screen height.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ALRALOR.Art.Ships.Preview
{
    /// <summary>
    /// Переключение трёх вариантов Render Core прототипа.
    /// Исходные prefab/материалы не копируются: варианты подменяются в LODGroup
    /// и при выключении восстанавливаются.
    /// </summary>
    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class SputnikRenderComparison : MonoBehaviour
    {
        [SerializeField] private GameObject ship;
        [SerializeField] private Material[] targetMaterials;
        [SerializeField] private Mesh[] proxyMeshes;
        [SerializeField] private Material proxyMaterial;
        /// <summary>
        /// 0 keeps the recorded look. 1 swaps the body materials and hides the full outlines. 2
        /// does the same and adds the proxy outlines to LOD0 and LOD1.
        /// </summary>
        [SerializeField, Range(0, 2)] private int mode;
        private LODGroup group;
        /// <summary>
        /// Captured by Initialize and written back by Restore. SetMode builds new arrays from it
        /// instead of changing it.
        /// </summary>
        private LOD[] baselineLods;
        private Renderer[] bodies;
        private Renderer[] fullOutlines;
        private Material[] baselineMaterials;
        /// <summary>
        /// Parallel to fullOutlines, index for index.
        /// </summary>
        private bool[] baselineOutlineEnabled;
        private MeshRenderer[] proxies;
        private MaterialPropertyBlock block;
        private bool initialized, autoOrbit, benchWasEnabled;
        private Camera orbitCamera;
        private SputnikPreviewBench orbitBench;
        private Vector3 savedCameraPosition;
        private Quaternion savedCameraRotation;
        private float orbitStart;

        public bool AutoOrbit => autoOrbit;
        /// <summary>
        /// Example: a 1920-pixel-wide screen gives 1.875; widths under 768 stay at 0.75.
        /// </summary>
        private float UiScale => Mathf.Clamp(Screen.width / 1024f, 0.75f, 2f);

        public int Mode => mode;
        public GameObject Ship => ship;
        public LODGroup Group => group;
        public MeshRenderer[] Proxies => proxies;

        public void Bind(GameObject target, Material[] materials, Mesh[] meshes, Material outline)
        {
            // Validation throws before any state changes, so a bad call leaves the current look in
            // place.
            if (target == null || target.GetComponent<LODGroup>() == null ||
                materials == null || materials.Length != 3 || materials.Any(m => m == null) ||
                meshes == null || meshes.Length != 2 || meshes.Any(m => m == null) || outline == null)
            {
                throw new ArgumentException("Неполный набор Render Core ресурсов");
            }

            for (var i = 0; i < 3; i++)
            {
                if (target.transform.Find($"SeverinSputnik_LOD{i}")?.GetComponent<Renderer>() == null)
                {
                    throw new ArgumentException($"Отсутствует исходный body LOD{i}");
                }
            }

            // Returns to the original look before rebinding, so the next capture records untouched
            // materials and LODs rather than swapped ones.
            if (initialized)
            {
                SetAutoOrbit(false);
                Restore();
            }

            ship = target;
            targetMaterials = materials;
            proxyMeshes = meshes;
            proxyMaterial = outline;
            // Clearing the flag forces Initialize to capture again, even for the same ship.
            initialized = false;
            Initialize();
            SetMode(mode);
        }

        void Initialize()
        {
            if (initialized) return;

            group = ship.GetComponent<LODGroup>();
            baselineLods = group.GetLODs();
            bodies = Enumerable.Range(0, 3)
                .Select(i => ship.transform.Find($"SeverinSputnik_LOD{i}").GetComponent<Renderer>())
                .ToArray();
            baselineMaterials = bodies.Select(b => b.sharedMaterial).ToArray();
            // Collected from every LOD and de-duplicated, since one renderer can sit in several
            // LODs. Only names with the outline prefix count.
            fullOutlines = baselineLods.SelectMany(l => l.renderers)
                .Where(r => r != null && r.name.StartsWith("SeverinSputnik_Outline"))
                .Distinct()
                .ToArray();
            baselineOutlineEnabled = fullOutlines.Select(r => r.enabled).ToArray();

            proxies = new MeshRenderer[2];
            for (var i = 0; i < 2; i++)
            {
                var name = $"RenderCore_Outline_LOD{i}";
                var child = ship.transform.Find(name);
                // An existing child with the same name is reused, so repeated binds do not add
                // more proxies.
                if (child == null)
                {
                    child = new GameObject(name).transform;
                    child.SetParent(ship.transform, false);
                    child.gameObject.AddComponent<MeshFilter>();
                    child.gameObject.AddComponent<MeshRenderer>();
                }
                child.GetComponent<MeshFilter>().sharedMesh = proxyMeshes[i];
                var proxy = child.GetComponent<MeshRenderer>();
                proxy.sharedMaterial = proxyMaterial;
                proxy.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                proxy.receiveShadows = false;
                proxy.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                proxy.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                // Proxies start hidden; only SetMode with mode 2 turns them on.
                proxy.enabled = false;
                proxies[i] = proxy;
            }

            block = new MaterialPropertyBlock();
            initialized = true;
        }

        public void SetMode(int value)
        {
            if (value < 0 || value > 2) throw new ArgumentOutOfRangeException(nameof(value));
            Initialize();
            mode = value;

            if (mode == 0)
            {
                Restore();
                return;
            }

            for (var i = 0; i < 3; i++)
            {
                bodies[i].sharedMaterial = targetMaterials[i];
            }

            foreach (var outline in fullOutlines)
            {
                outline.enabled = false;
            }

            foreach (var proxy in proxies)
            {
                proxy.enabled = mode == 2;
            }

            // The new array keeps each recorded transition height and fade width, so only the
            // renderer lists differ from the original.
            var lods = new LOD[baselineLods.Length];
            for (var i = 0; i < lods.Length; i++)
            {
                // полный outline убирается из всех LOD; в режиме C на LOD0/LOD1
                // вместо него встаёт дешёвый
                var renderers = baselineLods[i].renderers.Where(r => !fullOutlines.Contains(r)).ToList();
                if (mode == 2 && i < 2) renderers.Add(proxies[i]);
                lods[i] = new LOD(baselineLods[i].screenRelativeTransitionHeight, renderers.ToArray());
                lods[i].fadeTransitionWidth = baselineLods[i].fadeTransitionWidth;
            }
            // Visibility is pushed at once, so a mode switch does not wait for the next
            // LateUpdate.
            group.SetLODs(lods);
            ApplyForCamera(Camera.main);
        }

        void Restore()
        {
            // Null checks let this run even after parts of the ship were destroyed.
            if (!initialized || group == null) return;
            for (var i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] != null) bodies[i].sharedMaterial = baselineMaterials[i];
            }
            for (var i = 0; i < fullOutlines.Length; i++)
            {
                if (fullOutlines[i] != null) fullOutlines[i].enabled = baselineOutlineEnabled[i];
            }
            foreach (var proxy in proxies)
            {
                if (proxy != null) proxy.enabled = false;
            }
            group.SetLODs(baselineLods);
        }

        /// <summary>
        /// Gives the fade for the proxy of one LOD at a projected height. LOD0's fade rises
        /// smoothly from 0 at 0.35 to 1 at 0.48. LOD1's rises over 0.10–0.15 and falls over
        /// 0.26–0.35, so at 0.2 it is 1, while at 0.415 LOD0's is 0.5. Any other index gets 0.
        /// </summary>
        public static float Visibility(float height, int lod)
        {
            float Smooth(float low, float high) =>
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(low, high, height));
            switch (lod)
            {
                case 0: return Smooth(0.35f, 0.48f);
                case 1: return Smooth(0.10f, 0.15f) * (1f - Smooth(0.26f, 0.35f));
                default: return 0f;
            }
        }

        public float ProjectedHeight(Camera cam)
        {
            if (!initialized || cam == null) return 0f;
            // World diameter is the group size times the largest absolute scale axis.
            var scale = group.transform.lossyScale;
            var diameter = group.size * Mathf.Max(
                Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            var distance = Vector3.Distance(cam.transform.position,
                group.transform.TransformPoint(group.localReferencePoint));
            // Perspective case: diameter times |m11|, the cotangent of half the vertical field of
            // view, over twice the distance. Example: size 10, scale 1, 60° field of view and
            // distance 50 give 10·1.732/100 ≈ 0.173, before the LOD bias. Distance is floored at
            // 0.001 to avoid dividing by zero.
            var relative = cam.orthographic
                ? diameter / (2f * cam.orthographicSize)
                : (diameter * Mathf.Abs(cam.projectionMatrix.m11)) /
                  (2f * Mathf.Max(distance, 0.001f));
            return relative * QualitySettings.lodBias;
        }

        public void ApplyForCamera(Camera cam)
        {
            if (!initialized || cam == null || mode != 2) return;
            var h = ProjectedHeight(cam);
            for (var i = 0; i < proxies.Length; i++)
            {
                // Reads each renderer's current block first so other properties already on it
                // survive. The one shared block is reused for both proxies.
                proxies[i].GetPropertyBlock(block);
                block.SetFloat("_OutlineVisibility", Visibility(h, i));
                proxies[i].SetPropertyBlock(block);
            }
        }

        void OnEnable()
        {
            // Also runs in edit mode. With a ship assigned it rebinds from the serialized fields
            // and throws if they are incomplete.
            if (ship != null) Bind(ship, targetMaterials, proxyMeshes, proxyMaterial);
        }

        public void SetAutoOrbit(bool value, Camera cam = null)
        {
            if (value == autoOrbit) return;
            if (value)
            {
                // Defaults to the main camera. Orthographic cameras are refused because the sweep
                // depends on projected height falling with distance.
                if (cam == null) cam = Camera.main;
                if (!initialized || cam == null || cam.orthographic)
                {
                    throw new InvalidOperationException("LOD orbit requires a bound ship and perspective camera");
                }
                orbitCamera = cam;
                savedCameraPosition = cam.transform.position;
                savedCameraRotation = cam.transform.rotation;
                orbitBench = cam.GetComponent<SputnikPreviewBench>();
                // стенд сам двигает камеру — на время круга он выключается
                benchWasEnabled = orbitBench != null && orbitBench.enabled;
                if (orbitBench != null) orbitBench.enabled = false;
                orbitStart = Time.realtimeSinceStartup;
                autoOrbit = true;
                // -1 hands LOD choice back to the group's own automatic selection.
                group.ForceLOD(-1);
                return;
            }

            // The camera pose and the bench's enabled state go back to what they were when the
            // sweep started.
            autoOrbit = false;
            if (orbitCamera != null)
            {
                orbitCamera.transform.SetPositionAndRotation(savedCameraPosition, savedCameraRotation);
            }
            if (orbitBench != null) orbitBench.enabled = benchWasEnabled;
            orbitCamera = null;
            orbitBench = null;
        }

        void OnDisable()
        {
            // Stops the sweep first so the camera and bench are returned, then writes back the
            // recorded look.
            SetAutoOrbit(false);
            Restore();
        }

        void LateUpdate()
        {
            if (autoOrbit && orbitCamera != null)
            {
                // 24 s period; the projected size eases between the near and far extremes.
                var elapsed = Time.realtimeSinceStartup - orbitStart;
                var phase = elapsed / 24f;
                // ease runs 0 → 1 → 0 over each period and reaches 1 at 12 s.
                var ease = 0.5f - 0.5f * Mathf.Cos(phase * Mathf.PI * 2f);
                // This is the target projected height, interpolated in log space. It is 0.65 at
                // ease 0, 0.06 at ease 1, and about 0.197, the geometric mean, at ease 0.5.
                var distance = Mathf.Exp(Mathf.Lerp(Mathf.Log(0.65f), Mathf.Log(0.06f), ease));
                var pivot = ship.transform.position;
                var center = group.transform.TransformPoint(group.localReferencePoint);
                // Projected height falls as 1/distance, so current height times current distance
                // over the target gives the camera distance that reaches the target. Example: 0.2
                // at 50 units with a target of 0.65 gives about 15.4.
                var heightBase = ProjectedHeight(orbitCamera) *
                                 Vector3.Distance(orbitCamera.transform.position, center) / distance;

                var angle = phase * Mathf.PI * 2f;
                // A horizontal circle with a vertical wobble that rises and falls twice per loop.
                // Normalizing keeps the offset length equal to heightBase.
                var direction = new Vector3(Mathf.Sin(angle), 0.22f * Mathf.Sin(angle * 2f), Mathf.Cos(angle)).normalized;
                orbitCamera.transform.position = pivot + direction * heightBase;
                orbitCamera.transform.LookAt(pivot);
            }

            if (!autoOrbit) ManualOrbit(Camera.main);
            // Runs every frame, so the proxy fade follows whichever camera is being moved.
            ApplyForCamera(autoOrbit ? orbitCamera : Camera.main);
        }

        // мышь над панелью кнопок в левом верхнем углу камеру не крутит;
        // прямоугольники кнопок не известны, поэтому пропускается вся полоса
        private void ManualOrbit(Camera cam)
        {
            var mouse = Mouse.current;
            if (!initialized || cam == null || mouse == null) return;
            var pos = mouse.position.ReadValue();
            // Mouse y counts from the bottom, so Screen.height - pos.y is the distance from the
            // top. The scaled 770-by-155 strip covers the OnGUI buttons, which end at x 757 and y
            // 122 before scaling.
            if (pos.x < 770f * UiScale && Screen.height - pos.y < 155f * UiScale) return;

            var pressed = mouse.leftButton.isPressed || mouse.rightButton.isPressed ||
                          mouse.middleButton.isPressed;
            var scroll = mouse.scroll.ReadValue().y;
            if (!pressed && Mathf.Abs(scroll) < 0.01f) return;

            var pivot = ship.transform.position;
            // Angles are rebuilt from the camera's current position each time, so mouse orbit
            // continues from wherever the sweep or anything else left the camera.
            var delta = cam.transform.position - pivot;
            var distance = Mathf.Max(delta.magnitude, 1f);
            var yaw = Mathf.Atan2(delta.x, delta.z);
            var tilt = Mathf.Asin(Mathf.Clamp(delta.y / distance, -1f, 1f));

            if (pressed)
            {
                // A 100-pixel drag turns about 0.44 radians, and tilt stays within ±1.48 radians.
                var drag = mouse.delta.ReadValue() * 0.004363323f;
                yaw += drag.x;
                tilt = Mathf.Clamp(tilt - drag.y, -1.48f, 1.48f);
            }

            if (Mathf.Abs(scroll) >= 0.01f)
            {
                // The same 0.9 and about 1/0.9 zoom steps as the bench, here kept between 20 and
                // 2200.
                distance = Mathf.Clamp(distance * (scroll > 0f ? 0.9f : 1.1111112f), 20f, 2200f);
            }

            var direction = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(tilt), Mathf.Sin(tilt),
                                        Mathf.Cos(yaw) * Mathf.Cos(tilt));
            cam.transform.position = pivot + direction * distance;
            cam.transform.LookAt(pivot);
        }

        void OnGUI()
        {
            if (!initialized) return;
            var previous = GUI.matrix;
            // Everything below is laid out in units for a 1024-wide screen and scaled by UiScale.
            // The previous matrix is put back at the end.
            GUI.matrix = Matrix4x4.Scale(new Vector3(UiScale, UiScale, 1f));
            GUI.Label(new Rect(12, 10, 1100, 24),
                      "Sputnik v16 · Render Core Pilot · drag outside controls / wheel to orbit");
            var labels = new[]
            {
                "A: v16 + full outline",
                "B: new shader / outline OFF",
                "C: new shader + cheap outline",
            };
            for (var i = 0; i < 3; i++)
            {
                // Three buttons side by side, 250 units apart; the dot marks the active mode.
                if (GUI.Button(new Rect(12 + i * 250, 58, 245, 28),
                               (mode == i ? "● " : "") + labels[i]))
                {
                    SetMode(i);
                }
            }
            if (GUI.Button(new Rect(12, 94, 245, 28),
                           autoOrbit ? "Stop orbit / LOD sweep" : "Orbit through LOD0 → 1 → 2"))
            {
                SetAutoOrbit(!autoOrbit);
            }
            if (autoOrbit)
            {
                var h = ProjectedHeight(orbitCamera);
                // Picks the expected LOD from the recorded transition heights, which needs at
                // least two LODs. For LOD2, Visibility gives 0.
                var lod = h >= baselineLods[0].screenRelativeTransitionHeight ? 0 :
                          h >= baselineLods[1].screenRelativeTransitionHeight ? 1 : 2;
                GUI.Label(new Rect(268, 96, 600, 24), $"Projected height {h:F3} · expected LOD{lod} · outline {Visibility(h, lod):F2}");
            }
            GUI.matrix = previous;
        }
    }
}
