/*
 * Drives the speed-related HUD widgets from a synthetic state so the layout can be checked without
 * a live ship. Start builds a PredictionEngine whose physics config is zero except a MaxSpeed of
 * cPrime, seeds it with a state at rest, and hands it to each speed arc, speedometer, gamma gate
 * and compass in the scene. It also disables any network panel. Each Update re-initializes that
 * engine with a new velocity and heading, so the widgets reading it see speed swing smoothly
 * between zero and betaPeak·cPrime.
 */
using ALRALOR.Physics.Prediction;
using UnityEngine;

namespace ALRALOR.HUD
{
    // Demo-driver HUD — только для визуальной калибровки layout v2 без живого корабля.
    // Создаёт self-contained PredictionEngine (нулевая физика) и пушит его во все
    // виджеты скорости через их SetPredictionEngine. В рантайме демонстрирует gated-слоты
    // (γ ≈ 1.67 пересекает порог 1.50).
    [DisallowMultipleComponent]
    public sealed class HudV2DemoDriver : MonoBehaviour
    {
        [Tooltip("Период полного цикла разгон↔торможение демо-скорости, с. За цикл β проходит [0..betaPeak..0], демонстрируя gated γ.")]
        [SerializeField] float cycleSeconds = 16f;

        [Tooltip("Пиковая доля c' (β) в демо. 0.80 даёт γ ≈ 1.67 — выше порога показа γ-слота (1.50), чтобы продемонстрировать §9.3.")]
        [SerializeField] float betaPeak = 0.80f;

        float cPrime;
        PredictionEngine engine;
        /// <summary>
        /// Unscaled seconds accumulated by Update; it drives both the speed cycle and the heading.
        /// </summary>
        float phase;

        // Нулевая физика: engine замораживается инициализацией, скорость и поворот управляются руками.
        sealed class DemoPhysicsConfig : IPhysicsConfigProvider
        {
            readonly float maxSpeed;

            /// <summary>
            /// maxSpeed is the only nonzero value this config reports.
            /// </summary>
            public DemoPhysicsConfig(float cPrime) { maxSpeed = cPrime; }

            public float ForwardAccel => 0f;
            public float ReverseAccel => 0f;
            public float StrafeAccel => 0f;
            public float AngularAccelRadPerSec2 => 0f;
            public float MaxSpeed => maxSpeed;
            public float LinearDrag => 0f;
            public float AngularDrag => 0f;
        }

        void Start()
        {
            cPrime = 5000f; // эталонный c' (м/с)
            engine = new PredictionEngine(new DemoPhysicsConfig(cPrime));
            PredictedState initial = new PredictedState
            {
                Position = Vector2.zero,
                Velocity = Vector2.zero,
                Rotation = 0f,
                AngularVelocity = 0f
            };
            engine.Initialize(ref initial);
            InjectIntoPanels(engine);
        }

        void InjectIntoPanels(PredictionEngine demoEngine)
        {
            // FindObjectsByType without an inactive option finds only active objects, so widgets
            // that are inactive when Start runs never get the demo engine.
            foreach (SpeedArcPanel panel in FindObjectsByType<SpeedArcPanel>(FindObjectsSortMode.None))
                panel.SetPredictionEngine(demoEngine);
            foreach (CadillacSpeedometer panel in FindObjectsByType<CadillacSpeedometer>(FindObjectsSortMode.None))
                panel.SetPredictionEngine(demoEngine);
            foreach (GammaHudGate panel in FindObjectsByType<GammaHudGate>(FindObjectsSortMode.None))
                panel.SetPredictionEngine(demoEngine);
            foreach (CompassPanel panel in FindObjectsByType<CompassPanel>(FindObjectsSortMode.None))
                panel.SetPredictionEngine(demoEngine);
            // NetworkPanel опрашивает живое подключение, поэтому в демо-режиме он отключается.
            foreach (NetworkPanel panel in FindObjectsByType<NetworkPanel>(FindObjectsSortMode.None))
                panel.enabled = false;
        }

        void Update()
        {
            // Stays idle until Start has created the engine.
            if (engine == null)
                return;

            phase += Time.unscaledDeltaTime;
            // t is the fraction of the current cycle in [0, 1); a non-positive cycleSeconds pins
            // t, and so speed, to 0.
            float t = cycleSeconds > 0f ? (phase % cycleSeconds) / cycleSeconds : 0f;
            // Гладкий пинг-понг v̂: 0 → betaPeak·c' → 0 за один цикл (cos-полуволна).
            float shaped = 0.5f * (1f - Mathf.Cos(t * 2f * Mathf.PI));
            // Example: at t = 0.5, shaped = 1 and speed = 0.80 × 5000 = 4000 m/s; at t = 0.25,
            // shaped = 0.5 and speed = 2000.
            float speed = betaPeak * shaped * cPrime;
            // The heading turns 6 degrees per second, one full turn every 60 s, wrapped to [0,
            // 360) before conversion to radians.
            float heading = phase * 6f % 360f * Mathf.Deg2Rad; // спокойное вращение носа

            // Velocity points along the nose, so heading and direction of travel always match.
            Vector2 velocity = new Vector2(Mathf.Cos(heading) * speed, Mathf.Sin(heading) * speed);
            PredictedState state = new PredictedState
            {
                Position = Vector2.zero,
                Velocity = velocity,
                Rotation = heading,
                AngularVelocity = 0f
            };
            // Re-initializing every frame overwrites the engine's state directly, so readers see
            // exactly this state and nothing integrated by the zero physics.
            engine.Initialize(ref state);
        }
    }
}
