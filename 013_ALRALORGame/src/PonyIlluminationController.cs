/*
 * Drives the ship's thruster, hazard, beacon and laser glow by packing its public 0–1 levels into
 * shader vectors and writing them through one reused MaterialPropertyBlock onto the body renderers
 * and the separate effects renderer. ApplyNow does all the work. It runs on enable, on every
 * Update (edit mode included, through ExecuteAlways), from AllOff and from ApplyRuntimeState. The
 * private illuminationEnabled gate starts false and only ApplyRuntimeState sets it true; while it
 * is false every vector is zeroed, so inspector levels alone show nothing.
 */
using UnityEngine;

namespace ALRALOR.Game
{
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class PonyIlluminationController : MonoBehaviour
    {
        [SerializeField] private Renderer effectsRenderer;
        [SerializeField] private Renderer[] bodyRenderers = System.Array.Empty<Renderer>();

        /// <summary>
        /// Properties each body renderer receives, matching the cached IDs below; the effects list
        /// lacks _BeaconSweep because the effects renderer is never given it.
        /// </summary>
        static readonly string[] BodyShaderControlProperties = {
            "_DriveA",
            "_DriveB",
            "_DriveC",
            "_BeaconSweep",
            "_FxParams"
        };

        static readonly string[] EffectsShaderControlProperties = {
            "_DriveA",
            "_DriveB",
            "_DriveC",
            "_FxParams"
        };

        internal static System.Collections.Generic.IReadOnlyList<string> BodyShaderControlPropertyNames =>
            BodyShaderControlProperties;

        internal static System.Collections.Generic.IReadOnlyList<string> EffectsShaderControlPropertyNames =>
            EffectsShaderControlProperties;

        [Header("Двигатели — боковые по борту, поворотные по направлению поворота")]
        [Range(0f, 1f)] public float main;
        [Range(0f, 1f)] public float retro;
        [Range(0f, 1f)] public float rightStrafe;
        [Range(0f, 1f)] public float rightTurn;
        [Range(0f, 1f)] public float leftStrafe;
        [Range(0f, 1f)] public float leftTurn;
        [Tooltip("Прогретые сопла без тяги. Только подсветка внутри двигателя, без внешней струи.")]
        [Range(0f, 1f)] public float standby;

        [Header("Оборудование")]
        [Range(0f, 1f)] public float headlights;
        [Range(0f, 1f)] public float hazard;
        [Tooltip("Визуальная длина луча до цели в метрах; не зависит от мощности и не задаёт игровой урон.")]
        [Range(0f, 120f)] public float laserLength = 22f;
        [Range(0f, 1f)] public float miningLaser;
        [Tooltip("Скорость вращения светового сектора рабочего маячка, оборотов в секунду.")]
        [Range(0.2f, 3f)] public float beaconTurnsPerSecond = 25f / 30f;

        private MaterialPropertyBlock block;
        /// <summary>
        /// Set only by ApplyRuntimeState and cleared by AllOff; while false, all shader vectors are
        /// zero and the effects renderer is hidden.
        /// </summary>
        private bool illuminationEnabled;

        static readonly int DriveA = Shader.PropertyToID("_DriveA");
        static readonly int DriveB = Shader.PropertyToID("_DriveB");
        static readonly int DriveC = Shader.PropertyToID("_DriveC");
        static readonly int BeaconSweep = Shader.PropertyToID("_BeaconSweep");
        static readonly int FxParams = Shader.PropertyToID("_FxParams");

        /// <summary>
        /// Zeroes every level and the gate, then applies at once so the renderers go dark this
        /// frame instead of on the next Update.
        /// </summary>
        [ContextMenu("Выключить все системы")]
        public void AllOff()
        {
            main = retro = rightStrafe = rightTurn = leftStrafe = leftTurn = 0f;
            standby = 0f;
            headlights = hazard = miningLaser = 0f;
            illuminationEnabled = false;
            ApplyNow(Time.realtimeSinceStartup);
        }

        private void OnEnable()
        {
            ApplyNow(Time.realtimeSinceStartup);
        }

        private void OnDisable()
        {
            // Only the effects renderer is hidden; body renderers keep the last block written to
            // them.
            if (effectsRenderer != null)
                effectsRenderer.enabled = false;
        }

        private void Update()
        {
            ApplyNow(Time.realtimeSinceStartup);
        }

        public void ApplyNow(float time)
        {
            if (block == null)
                block = new MaterialPropertyBlock();

            // Clean maps NaN or infinity to 0 and clamps into 0..1, so no bad level reaches the
            // shader.
            var drive = new Vector4(Clean(main), Clean(retro), Clean(rightStrafe), Clean(rightTurn));
            float hazardLevel = Clean(hazard);
            bool hazardFloodActive = hazardLevel > 0f;
            float hazardFlash = HazardPulse(time);
            // w is the hazard level scaled by the slow cabin pulse; for example, hazard 1 at time
            // 1.2 gives 1 × 0.3 = 0.3.
            var driveTwo = new Vector4(Clean(leftStrafe), Clean(leftTurn), Clean(headlights), hazardLevel * CabinPulse(time));
            // x is the laser level, y the hazard flash (1 while hazard is off, so it never dims
            // anything), and z a 1/0 flag set when hazard or laser is active.
            var driveThree = new Vector4(Clean(miningLaser), hazardFloodActive ? hazardFlash : 1f, hazardFloodActive || Clean(miningLaser) > 0f ? 1f : 0f, 0f);
            if (!illuminationEnabled)
            {
                drive = Vector4.zero;
                driveTwo = Vector4.zero;
                driveThree = Vector4.zero;
            }

            float runtimeTime = float.IsNaN(time) || float.IsInfinity(time) ? 0f : time;
            float beaconTurnRate = float.IsNaN(beaconTurnsPerSecond) || float.IsInfinity(beaconTurnsPerSecond)
                ? 0f : beaconTurnsPerSecond;
            // The rate is clamped again, so the period stays between 1/3 s and 5 s; a NaN rate
            // becomes 0, then 0.2, which gives 5 s.
            float beaconPeriod = 1f / Mathf.Clamp(beaconTurnRate, 0.2f, 3f);
            // For example, rate 0.5 at time 3.5 gives period 2, wrap 1.5 and angle 1.5π, so the
            // vector is (−1, 0, 0, 0).
            float sweep = (Wrap(runtimeTime, beaconPeriod) / beaconPeriod) * Mathf.PI * 2f;
            var beaconSweep = new Vector4(Mathf.Sin(sweep), 0f, Mathf.Cos(sweep), 0f);
            float runtimeLaserLength = float.IsNaN(laserLength) || float.IsInfinity(laserLength)
                ? 0f : Mathf.Clamp(laserLength, 0f, 120f);
            // x is the 0..1 phase of a 1.2 s cycle, y the laser length in metres, and z the
            // standby glow.
            var fx = new Vector4(Wrap(runtimeTime, 1.2f) / 1.2f, runtimeLaserLength, Clean(standby), 0f);
            if (!illuminationEnabled)
            {
                beaconSweep = Vector4.zero;
                fx = Vector4.zero;
            }

            foreach (var r in bodyRenderers)
            {
                if (r == null)
                    continue;
                // Reading the renderer's current block first keeps properties set on it elsewhere;
                // only these vectors are overwritten.
                r.GetPropertyBlock(block);
                block.SetVector(DriveA, drive);
                block.SetVector(DriveB, driveTwo);
                block.SetVector(DriveC, driveThree);
                block.SetVector(BeaconSweep, beaconSweep);
                block.SetVector(FxParams, fx);
                r.SetPropertyBlock(block);
            }

            if (effectsRenderer != null)
            {
                effectsRenderer.GetPropertyBlock(block);
                block.SetVector(DriveA, drive);
                block.SetVector(DriveB, driveTwo);
                block.SetVector(DriveC, driveThree);
                block.SetVector(FxParams, fx);
                effectsRenderer.SetPropertyBlock(block);
                // Shown only while this component is enabled and a thruster glows or the laser is
                // on with a positive length; headlights, cabin pulse and standby alone leave it
                // hidden.
                effectsRenderer.enabled = enabled && (drive.sqrMagnitude > 0f || driveTwo.x > 0f || driveTwo.y > 0f ||
                    (driveThree.x > 0f && runtimeLaserLength > 0f));
            }
        }

        internal void ApplyRuntimeState(bool enableIllumination, float time)
        {
            illuminationEnabled = enableIllumination;
            ApplyNow(time);
        }

        public static float HazardPulse(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time))
                return 0f;
            // Double flash per 1.2 s: on for [0, 0.18) and [0.32, 0.50). For example, time 1.5
            // wraps to 0.3 and gives 0, while 1.6 wraps to 0.4 and gives 1.
            float cycle = Wrap(time, 1.2f);
            return cycle < 0.18f || (cycle >= 0.32f && cycle < 0.50f) ? 1f : 0f;
        }

        public static float CabinPulse(float time)
        {
            if (float.IsNaN(time) || float.IsInfinity(time))
                return 0.3f;
            // A cosine swing over 2.4 s between 1.0 (wrapped time 0) and 0.3 (wrapped time 1.2);
            // non-finite time returns the floor of 0.3.
            return 0.3f + 0.7f * (0.5f + 0.5f * Mathf.Cos(Wrap(time, 2.4f) * Mathf.PI * 2f / 2.4f));
        }

        private static float Wrap(float time, float period)
        {
            // C# % keeps the dividend's sign, so a negative result is shifted up one period; for
            // example, Wrap(−0.5, 1.2) gives −0.5 + 1.2 = 0.7.
            float wrapped = time % period;
            return wrapped < 0f ? wrapped + period : wrapped;
        }

        private static float Clean(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp01(value);
        }
    }
}
