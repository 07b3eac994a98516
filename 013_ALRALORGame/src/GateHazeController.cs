/*
 * Drives a haze particle effect parented to a gate. Configure instantiates the prefab once and
 * records its base emission rate. Update then re-evaluates a level of detail every pollIntervalS
 * seconds. Each evaluation first asks the gate's semaphore state, looked up by gate id in the
 * network render store, whether emission is allowed. It then checks that the main camera stands on
 * the parade side of the ring, and finally picks a tier from camera distance with hysteresis
 * against the current tier; ApplyLod turns that tier into a scaled emission rate or a stop, and
 * EmitBurst adds one-off particles outside this cycle.
 */
using UnityEngine;

using ALRALOR.Network;
using ALRALOR.Network.World;

namespace ALRALOR.Game
{
    /// <summary>
    /// Клиентский эффект дымки у кольца врат: клубы дыма с парадной стороны, эмиссия которых
    /// гейтится состоянием семафора ворот, стороной наблюдателя и дистанционным LOD камеры.
    /// Инстанс дымки создаётся дочерним объектом ворот.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class GateHazeController : MonoBehaviour
    {
        /// <summary>
        /// Entity ids of client-side static spawns are offset by this base; Awake subtracts it to
        /// get the gate id that is matched against jump-gate snapshots.
        /// </summary>
        private const uint ClientStaticBase = 4076863488u;

        [Header("Позиция дымки (парадная сторона)")]
        [Tooltip("Локальный офсет инстанса дымки от корня ворот к ПАРАДНОЙ стороне (метры). Ось «сквозь кольцо» — локальная Z ворот. Пространственное покрытие проёма даёт радиус ShapeModule (диск по апертуре кольца), а не офсет — поэтому офсет мал (дымка у передней плоскости кольца). Знак тюнит оператор на живом смоуке (парадная сторона зависит от rotation ворот). План K1 iter-2.")]
        [SerializeField] private Vector3 frontOffset = new Vector3(0f, 0f, 10f);

        [Header("LOD (пороги — в GateHazeLodModel)")]
        [Tooltip("Период пересчёта LOD-тира, с. Дистанционный LOD не требует покадрового апдейта.")]
        [SerializeField] private float pollIntervalS = 0.5f;

        [Header("References")]
        [Tooltip("Сетевой bootstrap — источник снапшотов ворот (гейт дымки по состоянию семафора, ALRALOR-1gfa). Если null — Awake ищет в сцене.")]
        [SerializeField] private NetworkBootstrap bootstrap;

        /// <summary>
        /// Stays 0 when the view is missing or its id is below ClientStaticBase;
        /// ResolveSemaphoreState treats 0 as unknown and answers Dimmed.
        /// </summary>
        private uint gateId;
        private GameObject hazeInstance;
        private ParticleSystem hazeParticles;
        /// <summary>
        /// Emission rate read from the prefab; each LOD multiplies this stored value, so scaling
        /// never compounds across updates.
        /// </summary>
        private float baseRateOverTime;
        private Camera mainCamera;
        private float pollTimer;
        /// <summary>
        /// Last tier applied; it is fed back into the hysteresis evaluation and lets ApplyLod
        /// detect transitions into and out of Off.
        /// </summary>
        private GateHazeLod currentLod;

        private void Awake()
        {
            if (bootstrap == null)
            {
                bootstrap = UnityEngine.Object.FindFirstObjectByType<NetworkBootstrap>();
            }

            var view = GetComponent<NetworkEntityView>();
            // Example: an id of ClientStaticBase + 5 gives gateId 5, while an id equal to the base
            // gives 0, which counts as no gate.
            if (view != null && view.EntityId >= ClientStaticBase)
            {
                // Контракт NetworkEntityView: Spawn(prefab, id) = base + id.
                gateId = view.EntityId - ClientStaticBase;
            }
        }

        /// <summary>
        /// Static, so the missing-prefab warning is logged at most once for all gate instances
        /// together.
        /// </summary>
        private static bool warnedNoPrefab;

        /// <summary>
        /// Создаёт инстанс дымки из префаба (EntityPrefabTable.GateHazePrefab).
        /// Без префаба — только warning; без дымки ворота остаются нормально функционирующими.
        /// </summary>
        public void Configure(GameObject hazePrefab)
        {
            // A second call returns here and keeps the first instance.
            if (hazeInstance != null)
            {
                return;
            }

            if (hazePrefab == null)
            {
                if (!warnedNoPrefab)
                {
                    warnedNoPrefab = true;
                    Debug.LogWarning("[GateHazeController] префаб дымки (EntityPrefabTable.GateHazePrefab) не назначен — дымка ворот не создаётся. Дальнейшие случаи подавлены.", this);
                }
                return;
            }

            // Parented to the gate, so the offset and identity rotation are in gate-local space,
            // with local Z running through the ring.
            hazeInstance = UnityEngine.Object.Instantiate(hazePrefab, transform);
            hazeInstance.name = "GateHaze";
            hazeInstance.transform.localPosition = frontOffset;
            hazeInstance.transform.localRotation = Quaternion.identity;

            hazeParticles = hazeInstance.GetComponentInChildren<ParticleSystem>();
            if (hazeParticles != null)
            {
                // Only the constant part of the curve is read; a curve-shaped or random rate would
                // be replaced by a constant once ApplyLod writes it.
                baseRateOverTime = hazeParticles.emission.rateOverTime.constant;
            }
            else
            {
                Debug.LogWarning("[GateHazeController] в префабе дымки нет ParticleSystem — LOD/эмиссия недоступны.", this);
            }
        }

        /// <summary>
        /// Периодический пересчёт LOD дымки: сначала гейт по состоянию семафора ворots
        /// (<see cref="GateSemaphoreModel"/>), затем сторона наблюдателя и дистанция камеры
        /// (пороги — в <see cref="GateHazeLodModel"/>).
        /// </summary>
        private void Update()
        {
            // Without particles (no prefab, no ParticleSystem, or Configure not yet called) the
            // controller does nothing.
            if (hazeParticles == null)
            {
                return;
            }

            pollTimer -= Time.deltaTime;
            if (pollTimer > 0f)
            {
                return;
            }

            pollTimer = pollIntervalS;

            // The semaphore check comes first, so a gate that disallows emission stops the haze
            // even when no camera exists.
            if (!GateHazeLodModel.EmissionAllowed(ResolveSemaphoreState()))
            {
                ApplyLod(GateHazeLod.Off);
                return;
            }

            if (mainCamera == null)
            {
                mainCamera = Camera.main;
            }

            // With no camera the tier is left unchanged until one appears.
            if (mainCamera == null)
            {
                return;
            }

            // The side test precedes distance: from behind the ring the haze is off at any range.
            if (!IsObserverOnParadeSide())
            {
                ApplyLod(GateHazeLod.Off);
                return;
            }

            float dist = Vector3.Distance(mainCamera.transform.position, transform.position);
            // Passing the current tier lets the model hold a tier near a threshold instead of
            // flipping on each poll.
            var newLod = GateHazeLodModel.EvaluateWithHysteresis(dist, currentLod);
            ApplyLod(newLod);
        }

        private GateSemaphoreState ResolveSemaphoreState()
        {
            // A missing bootstrap, missing store or zero gate id all fall back to Dimmed, the same
            // answer as for a gate absent from the snapshots.
            RenderSnapshotStore store = bootstrap != null ? bootstrap.RenderStore : null;
            if (store == null || gateId == 0)
            {
                return GateSemaphoreState.Dimmed;
            }

            // Linear scan for the first snapshot with this gate's id; the element is copied into a
            // local so it can be passed by in.
            foreach (JumpGateSnapshot gate in store.PeekJumpGates())
            {
                JumpGateSnapshot current = gate;
                if (current.Id == gateId)
                {
                    return GateSemaphoreModel.Evaluate(in current);
                }
            }

            return GateSemaphoreState.Dimmed;
        }

        private bool IsObserverOnParadeSide()
        {
            if (mainCamera == null)
            {
                mainCamera = Camera.main;
            }

            if (mainCamera == null)
            {
                // Without a camera the observer counts as being on the parade side.
                return true;
            }

            Vector3 g = transform.position;
            Vector3 cam = mainCamera.transform.position;
            Vector3 forward = transform.forward;
            // Only X and Z are passed, so camera height does not affect the side decision.
            return GateViewSide.IsObserverOnParadeSide(cam.x, cam.z, g.x, g.z, forward.x, forward.z);
        }

        private void ApplyLod(GateHazeLod lod)
        {
            if (hazeParticles == null)
            {
                return;
            }

            if (lod == GateHazeLod.Off)
            {
                // StopEmitting lets particles already alive finish their lifetime; the check skips
                // repeated stops while already Off.
                if (currentLod != GateHazeLod.Off && hazeParticles.isPlaying)
                {
                    hazeParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            else
            {
                var emission = hazeParticles.emission;
                // The rate is rebuilt from the base each time, e.g. base 20 with scale 0.5 gives
                // 10 particles per second.
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                    baseRateOverTime * GateHazeLodModel.EmissionScale(lod));
                // Play is called only on a transition out of Off; moving between non-Off tiers
                // just retunes the rate.
                if (currentLod == GateHazeLod.Off && !hazeParticles.isPlaying)
                {
                    hazeParticles.Play(true);
                }
            }

            // Recorded even for Off, so the next non-Off tier restarts playback.
            currentLod = lod;
        }

        /// <summary>
        /// Разовый выброс частиц дымки — независимо от текущего LOD.
        /// </summary>
        public void EmitBurst(int count = 12)
        {
            if (hazeParticles == null)
            {
                return;
            }

            // Emits directly, even while the LOD is Off and emission is stopped.
            hazeParticles.Emit(count);
        }
    }
}
