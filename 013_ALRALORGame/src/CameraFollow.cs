/*
 * Places the camera each LateUpdate at a target-relative shoulder offset. The offset is scaled by
 * zoom and turned by free-look orbit angles taken from CameraOrbitState. The camera then either
 * jumps there or eases toward it through CameraFollowMotionState. A jump is requested through
 * pendingSnap by target changes, sector changes, session resets, fleet snap requests and ship
 * envelope updates. FollowFrame consumes that request exactly once. Awake sets up culling,
 * resolves a fallback target and subscribes to NetworkBootstrap events, which OnDestroy removes.
 * After a session reset, following pauses until the bootstrap reports a newer local root pose that
 * contains the target.
 */
using ALRALOR.UI;
using ALRALOR.Input;
using U2.Settings;

using UnityEngine;
using UnityEngine.InputSystem;
using ALRALOR.Network;
using ALRALOR.Network.World;
using ALRALOR.Game.SkyV7;

namespace ALRALOR.Game
{
    [DisallowMultipleComponent]
    public sealed class CameraFollow : MonoBehaviour
    {
        #region Inspector fields

        /// <summary>
        /// Awake looks this name up with GameObject.Find only when target is still null and the
        /// name is non-empty; Find sees active objects only.
        /// </summary>
        [Tooltip("Имя fallback-цели, если target не задан в Inspector. Sprint 3 PR-3 iter 9 fix против блокера subjective gate.")]
        [SerializeField] string fallbackTargetName = "Visual_Pivot";

        [Tooltip("Цель следования. Должен быть Visual_Pivot инстанса корабля. Если null — Awake() ищет GameObject по имени Visual_Pivot.")]
        [SerializeField] Transform target;

        /// <summary>
        /// SetShipEnvelope overwrites this value at runtime; the inspector value survives in
        /// authoredOffset and is the basis for every rescale.
        /// </summary>
        [Tooltip("Смещение камеры в локальных координатах цели (chase-over-shoulder). Default: x=0, y=15, z=-60. Учитывает реальный визуальный размер Strizh prefab (~40-50 m с 8 cargo pods, в отличие от серверного Length_m=11.5 — это только collision radius). При z=-20 камера оказывалась ВНУТРИ корпуса между pods. При z=-60 камера сзади за хвостом, y=15 — над верхней плоскостью cargo pods. TODO post-MVP: alternative cockpit view (V toggle) — offset из позиции пилотской кабины, не из центра масс корабля.")]
        [SerializeField] Vector3 offset = new Vector3(0f, 15f, -60f);

        /// <summary>
        /// Passed to Vector3.SmoothDamp inside CameraFollowMotionState.Step; rotationSmoothTime
        /// below becomes the exponential Slerp factor there.
        /// </summary>
        [Tooltip("Time constant позиции (секунды). Sec до ~63% приближения. 0.1 — резко, чуть подёргивается на спайках; 0.3 — мягче, заметный lag. Time-based, frame-rate independent (SmoothDamp).")]
        [Range(0.01f, 1f)][SerializeField] float positionSmoothTime = 0.1f;
        [Tooltip("Time constant поворота (секунды). См. positionSmoothTime.")]
        [Range(0.01f, 1f)][SerializeField] float rotationSmoothTime = 0.08f;

        [Header("Свободный обзор (ПКМ-орбита + зум)")]
        [Tooltip("Скорость орбиты yaw — градусов на единицу Mouse.delta.x. ПКМ зажата → горизонтальное движение мыши вращает камеру вокруг корабля в его локальных осях (free-look).")]
        [Range(0.01f, 1f)][SerializeField] float orbitYawSpeed = 0.2f;
        [Tooltip("Скорость орбиты pitch — градусов на единицу Mouse.delta.y. Вертикальное движение мыши при зажатой ПКМ.")]
        [Range(0.01f, 1f)][SerializeField] float orbitPitchSpeed = 0.2f;
        [Tooltip("Нижняя граница pitch орбиты (градусы). Защита от переворота камеры через полюс при упоре в вертикаль.")]
        [Range(-89f, 0f)][SerializeField] float orbitPitchMin = -80f;
        [Tooltip("Верхняя граница pitch орбиты (градусы).")]
        [Range(0f, 89f)][SerializeField] float orbitPitchMax = 80f;
        [Tooltip("Скорость зума — изменение множителя дистанции на единицу Mouse.scroll.y. Колесо от себя приближает, на себя — отдаляет.")]
        [Range(0.001f, 0.05f)][SerializeField] float zoomSpeed = 0.01f;
        [Tooltip("Нижняя граница зум-множителя offset. Не даёт камере влететь внутрь корпуса корабля.")]
        [Range(0.1f, 1f)][SerializeField] float zoomDistanceMin = 0.3f;
        [Tooltip("Верхняя граница зум-множителя offset. Дальше корабль слишком мелкий, чтобы его осматривать.")]
        [Range(1f, 6f)][SerializeField] float zoomDistanceMax = 3f;
        [Tooltip("Time constant возврата камеры в chase-ракурс после отпускания ПКМ (секунды до ~63% возврата). Меньше — резвее, больше — мягче. Frame-rate independent.")]
        [Range(0.05f, 1f)][SerializeField] float orbitReturnTime = 0.2f;

        [Header("U2-3w1w: масштабируемый per-layer culling")]
        [Tooltip("Дистанция отсечения для мелочи (астероиды/корабли/NPC на default-слое), метры. Дальше этой дистанции НЕ рендерятся — GPU не грузит тысячи дальних мелких объектов при наполнении сектора. 5000-10000.")]
        [SerializeField] float defaultCullDistance_m = 10000f;
        [Tooltip("Дистанция отсечения для крупных навигационных ориентиров (слой Landmark: станции/платформа/планета/солнце), метры. Видны издалека для навигации — дальняя станция Перекрёстка ~103 км от спавна. Газовый гигант-задник (U2-j5ht) стоит на ~280 км, его кольцо тянется до ~396 км (far-край), поэтому порог поднят до 420 км. Не может превышать far clip камеры (450000): per-layer cull — вторая, независимая от far clip система отсечения, и именно она (а не far clip) прятала дальний гигант.")]
        [SerializeField] float landmarkCullDistance_m = 420000f;

        /// <summary>
        /// Applied in SetupLayerCulling, and only if a camera was found there.
        /// </summary>
        [Tooltip("Near clip камеры (м). Поднят с дефолтных ~0.3 до 5, чтобы depth-буфер не насыщался у far-плоскости. Планета-задник на 280 км при near=0.3 имела NDC-глубину всего ~6 уровней от 1.0 и z-fight'ила со скайбоксом: фрагменты сферы округлялись до 1.0 и туманность просвечивала сквозь них → серые пятна, мельтешащие покадрово (граница округления плывёт с камерой). near=5 даёт ~114 уровней запаса. Геймплею безопасно: ближняя геометрия (корабль) дальше 5 м даже на максимальном зуме.")]
        [SerializeField] float nearClip_m = 5f;

        #endregion

        /// <summary>
        /// Created in Awake; input reading and FollowFrame depend on it existing.
        /// </summary>
        CameraOrbitState orbitState;
        readonly CameraFollowMotionState motionState = new CameraFollowMotionState();
        [SerializeField] NetworkBootstrap networkBootstrap;

        /// <summary>
        /// Captured on the first SetShipEnvelope call so repeated calls scale from the inspector
        /// offset instead of compounding on an already scaled one.
        /// </summary>
        Vector3? authoredOffset;
        /// <summary>
        /// One-shot request: FollowFrame copies and clears it before acting, so a snap happens on
        /// exactly one frame.
        /// </summary>
        bool pendingSnap;
        /// <summary>
        /// Set by OnSessionReset; while true FollowFrame returns early until LocalRootPoseRevision
        /// exceeds sessionRootRevision.
        /// </summary>
        bool awaitingSessionRoot;
        long sessionRootRevision;
        /// <summary>
        /// Fleet snap ids come from this increasing counter; pendingFleetSnap holds the id to
        /// honour and appliedFleetSnap the last one honoured, with 0 meaning none.
        /// </summary>
        long fleetSnapSequence;
        long pendingFleetSnap;
        long appliedFleetSnap;
        SeamlessPortalContext? pendingPortal;
        bool bootstrapSubscribed = false;
        /// <summary>
        /// The target motionState was last reset for; a mismatch means the target changed and
        /// forces a snap.
        /// </summary>
        Transform motionTarget;
        int appliedFlightSector;
        Transform appliedFlightTarget;
        /// <summary>
        /// The frame the sector/target pair was captured; -1 can never equal Time.frameCount, so it
        /// marks the cache empty.
        /// </summary>
        int appliedFlightFrame = -1;

        /// <summary>
        /// Receives the target pose read in FollowFrame before any camera math uses it.
        /// </summary>
        internal System.Action<Vector3, Quaternion> Internal_OnPoseReadForTests;

        /// <summary>
        /// Rescales the authored offset so that at minimum zoom the camera sits 1.2 radii away,
        /// never shrinking below the authored size. Example: basis (0,15,-60) has length ≈61.85,
        /// times 0.3 ≈18.55; radius 50 gives 60/18.55 ≈3.23, an offset of length ≈200, and 200×0.3
        /// = 60. With radius 5 the ratio is ≈0.32 and Max lifts it to 1. The touch zoom and height
        /// factors apply on top.
        /// </summary>
        public void SetShipEnvelope(Transform pivot, float radius)
        {
            // A new pivot drops session waits, portal and fleet snap requests that belonged to the
            // previous one.
            if (target != pivot)
            {
                awaitingSessionRoot = false;
                pendingPortal = null;
                pendingFleetSnap = 0L;
            }
            authoredOffset ??= offset;
            target = pivot;
            var basis = authoredOffset.Value;
            float desired = Mathf.Max(1f, radius * 1.2f /
                Mathf.Max(0.01f, basis.magnitude * zoomDistanceMin));
            offset = basis * desired;
            pendingSnap = true;
        }

        /// <summary>
        /// Returns a fresh positive id for the caller to poll with HasAppliedFleetSnap, or 0 if
        /// pivot is not the current target.
        /// </summary>
        public long RequestFleetSnap(Transform pivot)
        {
            if (target != pivot || target == null)
                return 0L;
            awaitingSessionRoot = false;
            pendingFleetSnap = ++fleetSnapSequence;
            pendingSnap = true;
            pendingPortal = null;
            return pendingFleetSnap;
        }

        /// <summary>
        /// True only once a snap frame has recorded this id and the same non-null pivot is still
        /// followed.
        /// </summary>
        public bool HasAppliedFleetSnap(long request, Transform pivot) =>
            request > 0L && appliedFleetSnap == request &&
            target == pivot && target != null;

        void Awake()
        {
            // With vSyncCount 1, Unity paces frames to the display and ignores targetFrameRate,
            // which -1 leaves at its platform default.
            QualitySettings.vSyncCount = 1;
            Application.targetFrameRate = -1;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            SetupLayerCulling();
            AssignStaticLandmarkLayers();
            // Initial distance 1 means the offset is used at full length until the user zooms.
            orbitState = new CameraOrbitState(
                orbitPitchMin,
                orbitPitchMax,
                zoomDistanceMin,
                zoomDistanceMax,
                orbitReturnTime, 1f);

            // Если target не задан в Inspector (SerializeField null), пытаемся
            // найти GameObject по fallbackTargetName. Без этого CameraFollow
            // тихо no-op'ит forever — условие «target == null» в LateUpdate
            // просто пропускает update, камера статична, gate невозможен.
            if (target == null && !string.IsNullOrEmpty(fallbackTargetName))
            {
                var found = GameObject.Find(fallbackTargetName);
                if (found != null)
                {
                    target = found.transform;
                    Debug.Log($"[CameraFollow] auto-resolved target '{fallbackTargetName}' on {found.name}.", this);
                }
                else
                {
                    Debug.LogWarning($"[CameraFollow] target не задан в Inspector и fallback '{fallbackTargetName}' не найден. Камера останется статичной — субъективный gate не сработает.", this);
                }
            }
            // Without a bootstrap no sector or session events arrive, and GetAppliedFlightSector
            // can only report 0.
            if (networkBootstrap == null)
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            if (networkBootstrap != null)
            {
                networkBootstrap.SectorChanged += OnSectorChanged;
                networkBootstrap.SessionReset += OnSessionReset;
                bootstrapSubscribed = true;
            }
        }

        void OnDestroy()
        {
            // The flag ensures handlers are removed only if Awake actually added them.
            if (bootstrapSubscribed && networkBootstrap != null)
            {
                networkBootstrap.SectorChanged -= OnSectorChanged;
                networkBootstrap.SessionReset -= OnSessionReset;
                bootstrapSubscribed = false;
            }
        }


        /// <summary>
        /// Takes the bootstrap's pending portal at event time; the next snap tries to carry the
        /// camera through it and otherwise jumps to the desired pose.
        /// </summary>
        void OnSectorChanged(int newSectorId)
        {
            // смена сектора = телепорт целиком, не плавное следование камеры.
            awaitingSessionRoot = false;
            pendingSnap = true;
            pendingPortal = networkBootstrap != null
                ? networkBootstrap.PendingSeamlessPortal
                : null;
        }

        /// <summary>
        /// Records the current root revision so following resumes only after a strictly newer root
        /// pose has been applied.
        /// </summary>
        void OnSessionReset()
        {
            pendingSnap = true;
            awaitingSessionRoot = networkBootstrap != null;
            sessionRootRevision = networkBootstrap != null
                ? networkBootstrap.LocalRootPoseRevision : 0L;
            pendingPortal = null;
        }

        /// <summary>
        /// Uses the camera on this object, else Camera.main; with none, culling and near clip stay
        /// untouched. Spherical culling compares radial distance rather than depth along the view
        /// axis.
        /// </summary>
        void SetupLayerCulling()
        {
            var cam = GetComponent<Camera>();
            if (cam == null) cam = Camera.main;
            if (cam == null) return;
            // Unity has 32 layers, so every layer gets an entry.
            var distances = new float[32];
            for (int i = 0; i < distances.Length; i++) distances[i] = defaultCullDistance_m;
            int landmarkLayer = LayerMask.NameToLayer("Landmark");
            if (landmarkLayer >= 0) distances[landmarkLayer] = landmarkCullDistance_m;
            // Receives the filled array before it is assigned, so any changes it makes take
            // effect.
            RenderLayers.IncludeSkyBodies(cam, distances, landmarkCullDistance_m);
            cam.layerCullDistances = distances;
            cam.layerCullSpherical = true;
            cam.nearClipPlane = nearClip_m;
        }

        /// <summary>
        /// Does nothing when the project has no Landmark layer; missing background objects are
        /// skipped one by one.
        /// </summary>
        void AssignStaticLandmarkLayers()
        {
            int layer = LayerMask.NameToLayer("Landmark");
            if (layer < 0)
                return;
            // Фоновые планета и солнце переводятся на слой Landmark, чтобы получить
            // дальнюю дистанцию per-layer culling.
            foreach (string rootName in new[] { "MVP0_Background_Planet", "MVP0_Background_Sun" })
            {
                var root = GameObject.Find(rootName);
                if (root != null)
                    RenderLayers.SetRecursively(root, layer);
            }
        }

        /// <summary>
        /// Floors the zoom at 0.15, e.g. distance 0.3 with factor 0.4 gives 0.12, raised to 0.15.
        /// </summary>
        public static float EffectiveZoomDistance(float orbitDistance) =>
            Mathf.Max(orbitDistance * TouchInputHub.CameraZoomFactor, 0.15f);

        /// <summary>
        /// Only the height component is scaled; lateral and back distances stay as authored.
        /// </summary>
        public static Vector3 EffectiveCameraOffset(Vector3 offset) =>
            new Vector3(offset.x, offset.y * TouchInputHub.CameraHeightFactor, offset.z);

        /// <summary>
        /// Reports the sector captured during this same frame for this pivot, and 0 when stale,
        /// snapping or disabled.
        /// </summary>
        internal int GetAppliedFlightSector(Transform pivot) =>
            isActiveAndEnabled && !pendingSnap &&
            appliedFlightFrame == Time.frameCount &&
            appliedFlightTarget == pivot
                ? appliedFlightSector
                : 0;

        internal void InvalidateAppliedFlightSector() => appliedFlightFrame = -1;

        void CaptureAppliedSector()
        {
            appliedFlightSector = networkBootstrap != null ? networkBootstrap.CurrentSectorId : 0;
            appliedFlightTarget = target;
            appliedFlightFrame = Time.frameCount;
        }

        void LateUpdate()
        {
            FollowFrame(Time.deltaTime);
        }

        void FollowFrame(float dt)
        {
            // The cached sector is cleared first and recaptured only if this frame actually places
            // the camera, so early returns leave it at 0.
            bool requestedMotion = networkBootstrap != null && networkBootstrap.MotionGridRequested;
            if (requestedMotion) InvalidateAppliedFlightSector();

            // Clearing everything here makes the next assigned target start with a snap and no
            // stale portal.
            if (target == null)
            {
                motionState.Reset();
                motionTarget = null;
                pendingSnap = true;
                pendingPortal = null;
                return;
            }
            if (awaitingSessionRoot)
            {
                var root = networkBootstrap != null ? networkBootstrap.AppliedLocalRoot : null;
                // Waits while the root is missing, its revision is not newer, the target lies
                // outside it, or its context differs from the transport's control context; the
                // camera stays where it is.
                if (root == null || networkBootstrap.LocalRootPoseRevision <= sessionRootRevision ||
                    (target != root && !target.IsChildOf(root)) ||
                    !FleetPreparationState.SameContext(
                        networkBootstrap.AppliedLocalRootContext,
                        networkBootstrap.Transport?.ControlContext))
                    return;
                awaitingSessionRoot = false;
            }
            // A switched target invalidates the smoothed shoulder and any portal, so the camera
            // jumps.
            if (motionTarget != target)
            {
                motionTarget = target;
                motionState.Reset();
                pendingSnap = true;
                pendingPortal = null;
            }

            // Input is read before the pose so this frame's orbit angles are used; a pending fleet
            // snap also zeroes them to land straight in chase view.
            ReadOrbitInput(dt);
            if (pendingSnap && pendingFleetSnap > 0L)
                orbitState.ResetAngles();

            Vector3 targetPosition = target.position;
            Quaternion targetRotation = target.rotation;
            Internal_OnPoseReadForTests?.Invoke(targetPosition, targetRotation);
            // Computed around the origin so the result is a target-relative shoulder that the
            // smoother can follow without lagging behind target translation.
            Vector3 desiredShoulder = ComputeDesiredPosition(
                Vector3.zero,
                targetRotation,
                orbitState.Yaw,
                orbitState.Pitch,
                EffectiveCameraOffset(offset),
                EffectiveZoomDistance(orbitState.Distance));
            Vector3 desiredPosition = targetPosition + desiredShoulder;

            // Both requests are cleared before use so each is honoured once, even if later steps
            // fail.
            bool snap = pendingSnap;
            pendingSnap = false;
            var portal = pendingPortal;
            pendingPortal = null;

            if (snap)
            {
                bool hadPortal = portal.HasValue;

                Quaternion desiredRotation = ComputeDesiredRotation(
                    targetPosition, targetRotation, desiredPosition, orbitState.IsOrbiting);
                // Only a portal is attempted first; on failure the camera jumps to the desired
                // pose with zero velocity.
                ComputeSnapPose(transform.position, transform.rotation, motionState.Velocity,
                    desiredPosition, desiredRotation, portal,
                    out var snapPosition, out var snapRotation, out var snapVelocity,
                    out bool portalApplied);

                if (hadPortal && !portalApplied)
                    Debug.LogWarning("[CameraFollow] Seamless портал-контекст невалиден — fallback на snap-в-desired (мгновенный скачок лучше NaN-камеры).", this);
                Debug.Log($"[CameraFollow] Sector snap: {(portalApplied ? "SeamlessCameraFlip (портал)" : "snap-в-desired")} " +
                    $"frame={Time.frameCount}");

                transform.SetPositionAndRotation(snapPosition, snapRotation);
                // Re-seeds the smoother from the snapped pose so the next Step continues from it
                // instead of easing back from the old offset.
                motionState.Synchronize(targetPosition, snapPosition, snapVelocity);
                appliedFleetSnap = pendingFleetSnap;
                pendingFleetSnap = 0L;
                SkyV7GateView.ApplyIfRequested(transform);
                SkyV7PairCameraPose.ApplyIfRequested(transform);
                if (requestedMotion) CaptureAppliedSector();
                return;
            }

            // Normal frame: position follows the target rigidly while only the shoulder offset and
            // the rotation are eased.
            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            motionState.Step(targetPosition, targetRotation, desiredShoulder, orbitState.IsOrbiting,
                positionSmoothTime, rotationSmoothTime, dt,
                ref position, ref rotation);
            transform.SetPositionAndRotation(position, rotation);
            SkyV7GateView.ApplyIfRequested(transform);
            SkyV7PairCameraPose.ApplyIfRequested(transform);
            if (requestedMotion) CaptureAppliedSector();
        }

        /// <summary>
        /// The orbit rotation acts in target-local space before targetRotation. Example: identity
        /// target, yaw 90, pitch 0, offset (0,15,-60), zoom 1 gives (-60,15,0), so the camera sits
        /// to the target's left.
        /// </summary>
        public static Vector3 ComputeDesiredPosition(Vector3 targetPosition, Quaternion targetRotation,
            float orbitYawDeg, float orbitPitchDeg, Vector3 offset, float zoomDistance)
        {
            var scaledOffset = offset * zoomDistance;
            var orbitRot = Quaternion.Euler(orbitPitchDeg, orbitYawDeg, 0f);
            return targetPosition + targetRotation * orbitRot * scaledOffset;
        }

        /// <summary>
        /// Rotation камеры в RETURN/chase-режиме — взгляд наследует target.rotation.
        /// В ORBIT-режиме — LookAt target-центра.
        /// </summary>
        public static Quaternion ComputeDesiredRotation(Vector3 targetPosition, Quaternion targetRotation,
            Vector3 cameraPosition, bool isOrbiting)
        {
            // Chase view copies the target's orientation and ignores camera position.
            if (!isOrbiting)
                return targetRotation;

            var toTarget = targetPosition - cameraPosition;
            // The negated test also treats a NaN length as degenerate and falls back to the target
            // rotation.
            if (!(toTarget.sqrMagnitude > 1e-6f))
                return targetRotation;
            // up=targetRotation*up: орбита идёт вокруг местного верха корабля.
            return Quaternion.LookRotation(toTarget, targetRotation * Vector3.up);
        }

        /// <summary>
        /// The portal value is copied to a local because TryApplyPortal takes it by ref.
        /// </summary>
        public static void ComputeSnapPose(
            Vector3 currentPosition,
            Quaternion currentRotation,
            Vector3 currentVelocity,
            Vector3 desiredPosition,
            Quaternion desiredRotation,
            SeamlessPortalContext? portal,
            out Vector3 snapPosition,
            out Quaternion snapRotation,
            out Vector3 snapVelocity,
            out bool portalApplied)
        {
            if (portal.HasValue)
            {
                var world = currentPosition;
                var rotation = currentRotation;
                var velocity = currentVelocity;
                var context = portal.Value;
                if (SeamlessCameraFlip.TryApplyPortal(world, rotation, velocity, ref context,
                        out snapPosition, out snapRotation, out snapVelocity))
                {
                    portalApplied = true;
                    return;
                }
            }

            snapPosition = desiredPosition;
            snapRotation = desiredRotation;
            snapVelocity = Vector3.zero;
            portalApplied = false;
        }

        void UpdateOrbitInput() => ReadOrbitInput(Time.deltaTime);

        /// <summary>
        /// Precedence: left Alt discards pending touch deltas; blocked mouse uses touch input; no
        /// mouse returns to chase; otherwise the middle button or left Shift orbits.
        /// </summary>
        void ReadOrbitInput(float dt)
        {
            if (Keyboard.current != null && Keyboard.current.leftAltKey.isPressed)
            {
                TouchInputHub.ConsumeCameraOrbitDelta();
                TouchInputHub.ConsumeCameraZoomDelta();
                return;
            }

            if (TouchInputHub.MouseActionsBlocked)
            {
                Vector2 delta = TouchInputHub.ConsumeCameraOrbitDelta();
                float blockedZoom = TouchInputHub.ConsumeCameraZoomDelta();
                // Touch zoom applies even while orbit is not held.
                if (blockedZoom != 0f)
                    orbitState.ApplyZoom(blockedZoom);
                if (TouchInputHub.CameraOrbitHeld)
                {
                    if (delta.sqrMagnitude > 0f)
                        TouchInputHub.RaiseJournalEvent("camera");
                    orbitState.ApplyLook(delta.x, delta.y);
                }
                else
                    orbitState.ReturnToChase(dt);
                return;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null)
            {
                orbitState.ReturnToChase(dt);
                return;
            }
            var kb = Keyboard.current;
            // Свободный обзор: средняя кнопка мыши или зажатый левый Shift.
            if (mouse.middleButton.isPressed || (kb != null && kb.leftShiftKey.isPressed))
            {
                Vector2 delta = mouse.delta.ReadValue();
                if (delta.sqrMagnitude > 0f)
                    TouchInputHub.RaiseJournalEvent("camera");
                // Mouse y is negated before scaling by the pitch speed.
                orbitState.ApplyLook(delta.x * orbitYawSpeed, -delta.y * orbitPitchSpeed);
            }
            else
            {
                orbitState.ReturnToChase(dt);
            }

            // Scroll is read whether or not the camera is orbiting, so zoom works in both modes.
            float scroll = mouse.scroll.ReadValue().y;
            if (!Mathf.Approximately(scroll, 0f))
                orbitState.ApplyZoom(scroll * zoomSpeed);
        }

        internal CameraOrbitState Internal_OrbitState => orbitState;

        internal CameraFollowMotionState Internal_MotionState => motionState;

        internal void Internal_StepForTests(float dt) => FollowFrame(dt);
        internal void Internal_SetTargetForTests(Transform newTarget) => target = newTarget;
    }

    /// <summary>
    /// Keeps the smoothed shoulder (camera minus target) and its SmoothDamp velocity, so smoothing
    /// applies only to offset changes.
    /// </summary>
    internal sealed class CameraFollowMotionState
    {
        Vector3 shoulder;
        Vector3 velocity;
        bool initialized;

        public Vector3 Velocity => velocity;

        /// <summary>
        /// Leaves the smoother uninitialised so the next Step seeds itself from the camera's
        /// current position.
        /// </summary>
        public void Reset()
        {
            initialized = false;
            shoulder = velocity = Vector3.zero;
        }

        public void Synchronize(Vector3 targetPosition, Vector3 actualPosition, Vector3 actualVelocity)
        {
            shoulder = actualPosition - targetPosition;
            velocity = actualVelocity;
            initialized = true;
        }

        /// <summary>
        /// A zero, negative, NaN or infinite dt leaves position and rotation untouched.
        /// </summary>
        public void Step(Vector3 targetPosition, Quaternion targetRotation,
            Vector3 desiredShoulder, bool isOrbiting, float positionSmoothTime,
            float rotationSmoothTime, float dt, ref Vector3 position,
            ref Quaternion rotation)
        {
            if (float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0f) return;
            // Starts from the camera's current offset with no velocity, so there is no jump.
            if (!initialized) Synchronize(targetPosition, position, Vector3.zero);

            shoulder = Vector3.SmoothDamp(
                shoulder, desiredShoulder, ref velocity,
                positionSmoothTime, Mathf.Infinity, dt);
            position = targetPosition + shoulder;

            // Passing the shoulder as camera position with the target at the origin gives the same
            // look direction as using world positions.
            Quaternion desiredRotation = CameraFollow.ComputeDesiredRotation(
                Vector3.zero, targetRotation, shoulder, isOrbiting);
            // Frame-rate independent blend: dt 0.016 with time constant 0.08 gives 1 − e^−0.2 ≈
            // 0.18 of the way per frame.
            rotation = Quaternion.Slerp(
                rotation, desiredRotation,
                1f - Mathf.Exp(-dt / Mathf.Max(0.0001f, rotationSmoothTime)));
        }
    }
}
