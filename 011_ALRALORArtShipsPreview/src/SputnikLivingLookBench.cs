/*
 * Sets up a preview of the ship under three colour-night sky families and three star colours, with
 * a camera orbit and LOD-driven outline proxies. Bind checks and stores the scene references, then
 * SelectEnvironment clones the sky preset once and writes sky colours, key light and trilight
 * ambient into it and into RenderSettings. OnDisable puts the preset back and destroys the clone.
 * LateUpdate moves the orbit camera, recomputes outline visibility from the object's projected
 * size and, in play mode, averages FPS over two-second windows that OnGUI displays next to its
 * buttons.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALRALOR.Art.Ships.Preview
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class SputnikLivingLookBench : MonoBehaviour
    {
        /// <summary>
        /// These arrays are parallel and three long: FamilyNames, Anchors, Dusts and Clouds are
        /// indexed by family, and StarNames, StarColors and StarDirections by star, matching the 0
        /// to 2 ranges below.
        /// </summary>
        static readonly string[] FamilyNames = { "Indigo Dust", "Petrol Night", "Wine Ash" };
        static readonly string[] StarNames = { "Gold", "White", "Blue-white" };
        static readonly string[] Anchors = { "#111328", "#091F25", "#21131F" };
        static readonly string[] Dusts = { "#352D54", "#244B49", "#503341" };
        static readonly string[] Clouds = { "#524B69", "#41605B", "#62505A" };
        static readonly string[] StarColors = { "#FFD08B", "#EFF3F0", "#B7D6FF" };
        /// <summary>
        /// Not unit length; SelectEnvironment normalizes each before use.
        /// </summary>
        static readonly Vector3[] StarDirections = {
            new Vector3(0.72f, 0.04f, -0.69f),
            new Vector3(0.64f, 0.05f, -0.77f),
            new Vector3(0.55f, 0.06f, -0.83f)
        };
        #pragma warning disable 0414
        [SerializeField] GameObject ship;
        [SerializeField] SputnikPowertrainController powertrain;
        [SerializeField] Camera view;
        [SerializeField] Skybox sky;
        [SerializeField] Material skyPreset;
        [SerializeField] Light key;
        [SerializeField] LODGroup lod;
        [SerializeField] MeshRenderer[] outlines;
        [SerializeField, Range(0, 2)] int family;
        [SerializeField, Range(0, 2)] int star;
        [SerializeField] bool orbit;
        #pragma warning restore 0414
        /// <summary>
        /// Runtime clone of skyPreset, owned by this component and destroyed in RestoreSkyPreset.
        /// </summary>
        Material skyInstance;
        MaterialPropertyBlock outlineBlock;
        /// <summary>
        /// fpsStart and frames define the current averaging window, and fps holds the last finished
        /// one.
        /// </summary>
        float orbitStart, fpsStart, fps;
        int frames;

        /// <summary>
        /// Throws rather than returning a default colour, so a bad table entry stops
        /// SelectEnvironment before anything is written.
        /// </summary>
        static Color Parse(string hex)
        {
            Color c;
            if (!ColorUtility.TryParseHtmlString(hex, out c))
                throw new ArgumentException("Invalid Color Night color: " + hex);
            return c;
        }
        public void Bind(GameObject target, SputnikPowertrainController drive,
            Camera camera, Skybox background, Material backgroundPreset, Light directional,
            LODGroup group, MeshRenderer[] proxies)
        {
            // Requires a directional key light and exactly two outline proxies, one for each index
            // that ApplyOutline passes to Visibility.
            if (target == null || drive == null || camera == null || background == null ||
                directional == null || backgroundPreset == null ||
                directional.type != LightType.Directional || group == null ||
                proxies == null || proxies.Length != 2)
                throw new ArgumentException("Incomplete Sputnik Living Look bench");
            ship = target; powertrain = drive; view = camera; sky = background;
            skyPreset = backgroundPreset; key = directional; lod = group;
            outlines = proxies;
            if (outlineBlock == null) outlineBlock = new MaterialPropertyBlock();
            // Reapplies the stored family and star so the freshly bound sky and light match the
            // serialized choice.
            SelectEnvironment(family, star);
        }
        void OnEnable()
        {
            // Only reapplies when already bound, because SelectEnvironment throws on missing
            // references.
            if (sky != null && skyPreset != null && key != null) SelectEnvironment(family, star);
        }
        void OnDisable() => RestoreSkyPreset();
        public void RestoreSkyPreset()
        {
            if (skyInstance == null) return;
            // The skybox gets the preset back before the clone is destroyed so it never points at
            // a destroyed material.
            if (sky != null) sky.material = skyPreset;
            // Destroy cannot be used outside play mode, so edit mode needs DestroyImmediate.
            if (Application.isPlaying) Destroy(skyInstance); else DestroyImmediate(skyInstance);
            skyInstance = null;
        }
        public void SelectEnvironment(int nightFamily, int starType)
        {
            if (nightFamily < 0 || nightFamily >= 3 || starType < 0 || starType >= 3)
                throw new ArgumentOutOfRangeException("Color Night choice out of range");
            if (sky == null || skyPreset == null || key == null)
                throw new InvalidOperationException("Bench is not bound");
            family = nightFamily; star = starType;
            // The clone is made once and reused, so switching family or star updates it instead of
            // leaking new materials.
            if (skyInstance == null)
            {
                skyInstance = new Material(skyPreset) { name = "Sputnik Color Night (runtime)" };
                sky.material = skyInstance;
            }
            Color anchor = Parse(Anchors[family]), dust = Parse(Dusts[family]);
            Color cloud = Parse(Clouds[family]), starColor = Parse(StarColors[star]);
            Vector3 d = StarDirections[star].normalized;
            skyInstance.SetColor("_NightAnchor", anchor);
            skyInstance.SetColor("_DustColor", dust);
            skyInstance.SetColor("_CloudColor", cloud);
            skyInstance.SetColor("_StarColor", starColor);
            skyInstance.SetVector("_StarDirection", new Vector4(d.x, d.y, d.z, 0f));
            // Forward is set to -d, so the light shines from the star's sky direction toward the
            // scene.
            key.transform.rotation = Quaternion.LookRotation(-d, Vector3.up);
            key.color = starColor; key.intensity = 1.35f;
            RenderSettings.sun = key;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            // Each ambient band mixes the anchor toward dust or cloud and brightens it; the sky
            // band, for example, is 85% of the way to dust, scaled by 2.8.
            RenderSettings.ambientSkyColor = Color.Lerp(anchor, dust, .85f) * 2.8f;
            RenderSettings.ambientEquatorColor = Color.Lerp(anchor, cloud, .55f) * 2.4f;
            RenderSettings.ambientGroundColor = Color.Lerp(anchor, dust, .42f) * 1.7f;
            RenderSettings.ambientIntensity = 1f;
        }
        public void SetPowertrain(int index) => powertrain.SetPreset(index);
        public void SetOrbit(bool value)
        {
            // Resetting orbitStart makes the lap start at phase zero, at the closest distance.
            orbit = value; orbitStart = Time.realtimeSinceStartup;
            if (!value && view != null)
            {
                // Stopping the orbit returns the camera to one fixed framing.
                view.transform.position = new Vector3(-24f, 7f, 30f);
                view.transform.LookAt(new Vector3(0f, -.5f, 1f));
            }
        }
        void LateUpdate()
        {
            if (view == null || ship == null || lod == null) return;
            if (orbit)
            {
                // One lap takes 24 seconds of real time.
                float loop = ((Time.realtimeSinceStartup - orbitStart) / 24f);
                // u rises from 0 to 1 and back over each lap: 0 at the start, 1 at half a lap.
                float u = .5f - .5f * Mathf.Cos(loop * Mathf.PI * 2f);
                // Interpolating in log space makes distance grow geometrically: 38 at u = 0, 1200
                // at u = 1, and about 213.5, the geometric mean, at u = 0.5.
                float distance = Mathf.Exp(Mathf.Lerp(Mathf.Log(38f), Mathf.Log(1200f), u));
                float a = loop * Mathf.PI * 2f;
                // The direction circles in the XZ plane and bobs vertically twice per lap;
                // normalizing keeps the camera exactly at distance.
                view.transform.position = ship.transform.position +
                    new Vector3(Mathf.Sin(a), .2f * Mathf.Sin(2f * a), Mathf.Cos(a)).normalized * distance;
                view.transform.LookAt(ship.transform.position);
            }
            ApplyOutline();
            // FPS is counted only in play mode, where LateUpdate runs every frame.
            if (!Application.isPlaying) return;
            frames++;
            float elapsed = Time.realtimeSinceStartup - fpsStart;
            if (elapsed >= 2f)
            {
                fps = frames / elapsed;
                frames = 0; fpsStart = Time.realtimeSinceStartup;
            }
        }
        public void ApplyOutline()
        {
            if (view == null || lod == null || outlines == null || outlines.Length != 2) return;
            // Recreated here because ApplyOutline is public and LateUpdate can call it before Bind
            // has run.
            if (outlineBlock == null) outlineBlock = new MaterialPropertyBlock();
            Vector3 center = lod.transform.TransformPoint(lod.localReferencePoint), scale = lod.transform.lossyScale;
            // Diameter is the LOD size times the largest absolute world scale axis, so a mirrored
            // scale does not give a negative value.
            float diameter = lod.size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            // The clamp keeps the perspective division finite when the camera sits on the centre.
            float distance = Mathf.Max(Vector3.Distance(view.transform.position, center), .001f);
            // Projected size is the fraction of screen height: with diameter 10, a 60° field of
            // view (m11 ≈ 1.732) and distance 38, it gives 10 × 1.732 / 76 ≈ 0.228 before the LOD
            // bias.
            float projected = view.orthographic ? diameter / (2f * view.orthographicSize) :
                diameter * Mathf.Abs(view.projectionMatrix.m11) / (2f * distance);
            projected *= QualitySettings.lodBias;
            for (int i = 0; i < 2; i++)
            {
                if (outlines[i] == null) continue;
                // Reads the existing block first so that other per-renderer overrides survive the
                // write.
                outlines[i].GetPropertyBlock(outlineBlock);
                outlineBlock.SetFloat("_OutlineVisibility",
                    SputnikRenderComparison.Visibility(projected, i));
                outlines[i].SetPropertyBlock(outlineBlock);
            }
        }
        void OnGUI()
        {
            // OnGUI needs the powertrain because the first button row calls SetPreset on it.
            if (powertrain == null) return;
            GUI.Label(new Rect(12, 10, 1050, 23), string.Format(
                "Sputnik Living Look · {0} · {1} · {2:F1} FPS",
                FamilyNames[family], StarNames[star], fps));
            string[] names = { "Diesel", "Hydrogen", "Electric" };
            for (int i = 0; i < 3; i++)
            {
                if (GUI.Button(new Rect(12 + i * 130, 38, 124, 26), names[i])) SetPowertrain(i);
                if (GUI.Button(new Rect(12 + i * 130, 68, 124, 26), FamilyNames[i])) SelectEnvironment(i, star);
                if (GUI.Button(new Rect(12 + i * 130, 98, 124, 26), StarNames[i])) SelectEnvironment(family, i);
            }
            // The toggle calls SetOrbit so that orbitStart is reset or the fixed camera is
            // restored.
            if (GUI.Button(new Rect(12, 132, 390, 26), orbit ? "Stop orbit / LOD sweep" : "Orbit through LOD0 → 1 → 2")) SetOrbit(!orbit);
        }
    }
}
