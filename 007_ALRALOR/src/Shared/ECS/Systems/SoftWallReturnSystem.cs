using System;
using Entitas;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.ECS.Systems
{
    /// <summary>
    /// Boundary-механика «Soft Wall» для прямоугольной границы.
    /// В зоне затухания [HalfExtent - A; HalfExtent] (A = ActivationDistance_m) по каждой оси
    /// независимо считает нормализованный прогресс depth = (|pos| - (HalfExtent - A))/A
    /// и прикладывает ускорение к центру:
    /// ΔV_axis = Sign(pos)·(-1)·MaxReturnAccel_mps2·depth^{CurveExponent}·dt.
    /// Если сущность уже движется к центру по оси, ускорение по этой оси не прикладывается.
    /// </summary>
    public class SoftWallReturnSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly float _halfWidth;
        private readonly float _halfHeight;
        private readonly SoftWallConfig _config;
        private readonly float _deltaTime;
        private readonly float _speedOfLight_mps;

        public SoftWallReturnSystem(
            GameContext context,
            float halfExtentX_m,
            float halfExtentY_m,
            SoftWallConfig config,
            float simulationTickSeconds,
            float maxSpeedOverload_mps)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config),
                    "SoftWallConfig обязателен для BoundaryMode.SoftWall");
            // The zone depth divides by ActivationDistance_m, so zero or negative is rejected
            // here.
            if (config.ActivationDistance_m <= 0f)
                throw new ArgumentOutOfRangeException(nameof(config),
                    "ActivationDistance_m должен быть > 0 (защита от деления на ноль).");

            _context = context;
            // Extents are halved because positions are measured from the world center: a 10000 m
            // wide world gives ±5000 m.
            _halfWidth = halfExtentX_m / 2f;
            _halfHeight = halfExtentY_m / 2f;
            _config = config;
            _deltaTime = simulationTickSeconds;
            _speedOfLight_mps = maxSpeedOverload_mps;
        }

        public void Execute()
        {
            // Сущности с Transform2D + Velocity; Stationary и Destructible исключены.
            var matcher = Entitas.Matcher<GameEntity>.AllOf(GameComponentsLookup.Transform2D, GameComponentsLookup.Velocity)
                .NoneOf(GameComponentsLookup.Stationary, GameComponentsLookup.Destructible);

            foreach (var entity in _context.GetEntities(matcher))
            {
                var pos = entity.transform2D.Position;
                var vel = entity.velocity.Linear;

                float rawAxisX = ComputeAxisRawAccel(pos.X, vel.X, _halfWidth);
                float rawAxisY = ComputeAxisRawAccel(pos.Y, vel.Y, _halfHeight);

                // Entities outside both zones, or heading inward on every active axis, are left
                // untouched.
                if (rawAxisX == 0f && rawAxisY == 0f) continue;

                // Entities lacking mass or momentum get a raw velocity change with no cap.
                if (!entity.hasMass || !entity.hasMomentum)
                {
                    // Kinematic-fallback: direct velocity adjust, без clamp и Lorentz
                    // projection.
                    var nextVel = new Vector2(vel.X + rawAxisX * _deltaTime,
                                              vel.Y + rawAxisY * _deltaTime);
                    entity.ReplaceVelocity(nextVel, entity.velocity.Angular);
                }
                else
                {
                    // Последовательность: (1) сила = масса × ускорение, (2) разложение
                    // par/perp относительно v̂, (3) Lorentz-projected cap по каждой компоненте
                    // (par: γ³·cap, perp: γ·cap), (4) сборка ограниченной силы, (5) по-осевой
                    // clamp, (6) p + Δp и пересчёт v из импульса.
                    float mass = entity.mass.Mass_kg;
                    // Converting acceleration to force lets the cap scale with mass the same way
                    // on every path.
                    var forceVector = new Vector2(mass * rawAxisX, mass * rawAxisY);

                    float cap = _config.MaxReturnAccel_mps2;
                    float vMag = vel.Magnitude;

                    Vector2 cappedForce;
                    // Below 1e-3 m/s, or with a non-finite speed, v̂ is undefined, so only total
                    // force is capped.
                    if (!float.IsFinite(vMag) || vMag < 1e-3f)
                    {
                        // Near-zero v (|v| < 1e-3) — decomposition singular (v̂ undefined), fallback
                        // на isotropic cap по модулю силы.
                        float capForce = cap * mass;
                        cappedForce = ClampVectorMagnitude(forceVector, capForce);
                    }
                    else
                    {
                        // Gamma uses the speed as a fraction of the light speed passed to the
                        // constructor.
                        float gamma = RelativisticMath.Gamma(vMag / _speedOfLight_mps);

                        var vHat = vel / vMag;
                        float forceParallel = Vector2.Dot(forceVector, vHat);
                        var parallelComponent = vHat * forceParallel;
                        var perpendicularComponent = forceVector - parallelComponent;

                        // Lorentz-projected per-component caps:
                        //   par cap = γ³·cap·m
                        //   perp cap = γ·cap·m
                        float capParallel = cap * gamma * gamma * gamma * mass;
                        float capPerpendicular = cap * gamma * mass;

                        var cappedParallel = ClampVectorMagnitude(parallelComponent, capParallel);
                        var cappedPerpendicular = ClampVectorMagnitude(perpendicularComponent, capPerpendicular);
                        cappedForce = cappedParallel + cappedPerpendicular;
                    }

                    // Per-axis spatial clamp (safety-net на новом cappedForce direction):
                    // если сила по оси направлена от центра (sign(pos) == sign(F)),
                    // а скорость — к центру, компонента по этой оси обнуляется.
                    // Other axes continue — partial clamp granularity.
                    if (entity.transform2D.Position.X * cappedForce.X > 0f
                        && entity.transform2D.Position.X * vel.X < 0f)
                        cappedForce = new Vector2(0f, cappedForce.Y);
                    if (entity.transform2D.Position.Y * cappedForce.Y > 0f
                        && entity.transform2D.Position.Y * vel.Y < 0f)
                        cappedForce = new Vector2(cappedForce.X, 0f);

                    // Velocity is derived from the new momentum, keeping both components in step.
                    var p = entity.momentum.Linear;
                    var pDelta = cappedForce * _deltaTime;
                    var pNew = p + pDelta;
                    var vNew = RelativisticMath.MomentumToVelocity(pNew, mass, _speedOfLight_mps);
                    entity.ReplaceMomentum(pNew, entity.momentum.Angular);
                    entity.ReplaceVelocity(vNew, entity.velocity.Angular);
                }
            }
        }

        /// <summary>
        /// Magnitude clamp с сохранением direction — когда ‖v‖ > capMag, масштабирует v к
        /// магнитуде ровно capMag. Когда ‖v‖ ≤ capMag — возвращает v unchanged (не растягивает
        /// sub-cap значения).
        /// </summary>
        private static Vector2 ClampVectorMagnitude(Vector2 v, float capMag)
        {
            float mag = v.Magnitude;
            // When capMag is 0, any nonzero vector is scaled to zero.
            return mag <= capMag ? v : v * (capMag / mag);
        }

        /// <summary>
        /// Per-axis ускорение вдоль оси: depth^{p}·MaxReturnAccel_mps2 в зоне
        /// [HalfExtent - A; HalfExtent], знак к центру (sign(pos)·(-1)).
        /// Движение к центру (Sign(pos) != Sign(vel)) — ускорение 0.
        /// </summary>
        private float ComputeAxisRawAccel(float positionAxis, float velocityAxis, float halfExtent)
        {
            float activationStart = halfExtent - _config.ActivationDistance_m;
            float absPos = System.MathF.Abs(positionAxis);

            // Positions at or inside HalfExtent - A get no push, the boundary point included.
            if (absPos <= activationStart)
                return 0f;

            // Exact zero velocity still gets pushed; only motion strictly toward the center is
            // exempt.
            if (positionAxis * velocityAxis < 0f)
                return 0f;

            float distanceInZone = absPos - activationStart;
            // Example: HalfExtent 5000, A 1000, pos 4500 gives depth 0.5; with exponent 2 the
            // accel is 0.25·MaxReturnAccel.
            float normalized = distanceInZone / _config.ActivationDistance_m;
            // Past the edge depth goes above 1, so the push keeps growing beyond MaxReturnAccel.
            float accelMagnitude = _config.MaxReturnAccel_mps2
                * System.MathF.Pow(normalized, _config.CurveExponent);

            // Position exactly at zero counts as negative, but it only gets here when A exceeds
            // HalfExtent.
            float signToCenter = positionAxis > 0f ? -1f : 1f;
            return signToCenter * accelMagnitude;
        }
    }
}
