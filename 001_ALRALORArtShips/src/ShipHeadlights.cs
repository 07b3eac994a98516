using System;
using UnityEngine;

namespace ALRALOR.Art.Ships
{
    /// <summary>
    /// Фары корабля: выключаемые Spot-источники. Настоящий свет включается только при видимом
    /// ближнем уровне детализации, на дальних уровнях светятся одни линзы.
    /// Амплитуда берётся из значения DriveB в блоке свойств рендерера корпуса.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class ShipHeadlights : MonoBehaviour
    {
        [SerializeField] private Light[] lamps = Array.Empty<Light>();
        [SerializeField] private Renderer body;
        private MaterialPropertyBlock block;

        /// <summary>Яркость одного источника при полностью включённых фарах.</summary>
        [Tooltip("Яркость одного источника при полностью включённых фарах.")]
        [Min(0f)] public float intensity = 500f;
        /// <summary>Дальность освещения, м.</summary>
        [Tooltip("Дальность освещения, м.")]
        [Min(1f)] public float range = 70f;
        /// <summary>Полный угол конуса, градусы.</summary>
        [Tooltip("Полный угол конуса, градусы.")]
        [Range(5f, 120f)] public float spotAngle = 44f;
        /// <summary>Тёплый белый свет ламп.</summary>
        [Tooltip("Тёплый белый свет ламп.")]
        public Color color = new Color(1f, 0.90f, 0.76f, 1f);
        /// <summary>Ближний уровень детализации (у «Спутника» — только LOD0): настоящий свет —
        /// только пока он виден (в игре); на дальних уровнях светятся одни линзы — WebGL-бюджет
        /// источников.</summary>
        [Tooltip("Ближний уровень детализации (у «Спутника» — только LOD0): настоящий свет — только пока он виден (в игре); на дальних уровнях светятся одни линзы — WebGL-бюджет источников.")]
        [SerializeField] private Renderer[] near = Array.Empty<Renderer>();

        public Renderer Body => body;
        public Light[] Lamps => lamps;

        /// <summary>
        /// Привязка к рендереру корпуса, источникам света и ближнему уровню детализации.
        /// </summary>
        public void Bind(Renderer bodyRenderer, Light[] lights, Renderer[] nearLods = null)
        {
            body = bodyRenderer;
            lamps = lights ?? Array.Empty<Light>();
            near = nearLods ?? Array.Empty<Renderer>();
            Apply();
        }

        private bool Near
        {
            get
            {
                // Outside play mode, or with no near renderers assigned, real light stays on,
                // because isVisible only tracks cameras while playing.
                if (!Application.isPlaying || near.Length == 0) return true;   // в редакторе всегда включено
                foreach (Renderer r in near)
                    if (r != null && r.isVisible) return true;
                return false;
            }
        }

        private static readonly int DriveB = Shader.PropertyToID("_DriveB");

        public float Drive
        {
            get
            {
                if (body == null) return 0f;
                if (block == null) block = new MaterialPropertyBlock();
                body.GetPropertyBlock(block);
                // Drive level is the z component of _DriveB, clamped to 0..1, so intensity never
                // exceeds the configured value.
                return Mathf.Clamp01(block.GetVector(DriveB).z);
            }
        }

        private void OnEnable()
        {
            Apply();
        }

        private void LateUpdate()
        {
            // Runs every frame because both the drive value and near-level visibility can change
            // without notifying this component.
            Apply();
        }

        public void Apply()
        {
            // When no near renderer is visible, drive is forced to zero and every lamp is
            // disabled, leaving only the lenses to glow.
            float drive = Near ? Drive : 0f;
            foreach (Light l in lamps)
            {
                if (l == null) continue;
                l.type = LightType.Spot;
                l.range = range;
                l.spotAngle = spotAngle;
                // Inner cone is 55% of the full angle, e.g. 44° gives a 24.2° inner cone.
                l.innerSpotAngle = spotAngle * 0.55f;
                l.color = color;
                l.intensity = intensity * drive;
                // Lamps below a drive of 0.001 are switched off rather than left at near-zero
                // intensity, so they cost nothing.
                l.enabled = drive > 0.001f;
            }
        }
    }
}
