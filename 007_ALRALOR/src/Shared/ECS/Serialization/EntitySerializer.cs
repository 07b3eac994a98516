using System;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Shared.ECS.Serialization
{
    using Math = System.Math;

    /// <summary>
    /// ECS ↔ protobuf: снимок сущности и астероида, конфиг локации для клиента и применение
    /// ввода пилота. Id сущности на проводе — creationIndex + 1.
    /// </summary>
    public static class EntitySerializer
    {
        public static EntitySnapshotProto ToSnapshot(GameEntity entity, ulong lastProcessedSequence = 0UL)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var snapshot = new EntitySnapshotProto
            {
                EntityId = checked((uint)(entity.creationIndex + 1)),
                LastProcessedSequence = lastProcessedSequence,
            };
            if (entity.hasTransform2D)
                snapshot.Transform = new Transform2DProto
                {
                    Position = ToProto(entity.transform2D.Position),
                    Rotation = entity.transform2D.Rotation,
                };
            if (entity.hasVelocity)
                snapshot.Velocity = new VelocityProto
                {
                    Linear = ToProto(entity.velocity.Linear),
                    Angular = entity.velocity.Angular,
                };
            if (entity.hasControlState)
            {
                var control = entity.controlState;
                var wire = new ControlStateProto
                {
                    Thrust = control.Thrust,
                    StrafeX = control.Strafe_X,
                    StrafeY = control.Strafe_Y,
                };
                if (entity.hasFlightAssist && entity.flightAssist.LastPilotYawKind == YawCommandKind.HeadingTarget)
                    wire.HeadingTargetRad = entity.flightAssist.LastPilotYaw_Input;
                else
                    wire.TorqueFraction = control.Yaw_Input;
                snapshot.ControlState = wire;
            }
            if (entity.hasFlightAssist)
                snapshot.FlightAssist = new FlightAssistProto { Enabled = entity.flightAssist.Enabled };
            if (entity.hasHealth)
                snapshot.Health = new HealthProto
                {
                    CurrentHp = entity.health.Current_HP,
                    MaxHp = entity.health.Max_HP,
                };
            if (entity.hasCollisionStun)
                snapshot.ErrState = new CollisionStunProto
                {
                    TimeLeftS = entity.collisionStun.TimeLeft_s,
                    CollisionEnergyJ = entity.collisionStun.CollisionEnergy_J,
                };
            if (entity.hasShipConfig && entity.shipConfig.Config?.Meta?.Id is { } hullId)
                snapshot.HullId = hullId;
            if (entity.hasMass)
                snapshot.Mass = new MassProto
                {
                    MassKg = entity.mass.Mass_kg,
                    InertiaKgm2 = entity.mass.Inertia_kgm2,
                };
            if (entity.hasTurnDir)
                snapshot.TurnDir = entity.turnDir.Value;
            return snapshot;
        }

        public static AsteroidProto ToAsteroidProto(GameEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var asteroid = entity.asteroid;
            var wire = new AsteroidProto
            {
                EntityId = checked((uint)(entity.creationIndex + 1)),
                Position = entity.hasTransform2D ? ToProto(entity.transform2D.Position) : new Vector2Proto(),
                RadiusM = asteroid.Radius_m,
                AsteroidType = asteroid.AsteroidType,
                Velocity = entity.hasVelocity ? ToProto(entity.velocity.Linear) : new Vector2Proto(),
                Rotation = entity.hasTransform2D ? entity.transform2D.Rotation : 0f,
                AngularVelocity = entity.hasVelocity ? entity.velocity.Angular : 0f,
            };
            // A rock without a surface omits field 8 entirely; a present one must be a valid code.
            if (asteroid.Surface is { } surface)
                wire.SurfaceKind = AsteroidSurfaceWire.Encode(surface);
            return wire;
        }

        /// <summary>Параметры локации, которые клиент получает в конфиге контекста.</summary>
        public static LocationConfigProto ToProto(this LocationConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            var wire = new LocationConfigProto
            {
                WorldWidthM = config.WorldWidth_m,
                WorldHeightM = config.WorldHeight_m,
                IsToroidal = config.IsToroidal,
                SpawnZoneRadiusM = config.SpawnZoneRadius_m,
                CPrimeMps = config.CPrime_mps,
                SpawnInvincibilityS = config.SpawnInvincibility_s,
                GodMode = config.GodMode,
                ErrConfig = new ErrConfigProto
                {
                    MinEnergyJ = config.ErrMinEnergy_J,
                    CapEnergyJ = config.ErrCapEnergy_J,
                    MinTimeS = config.ErrMinTime_s,
                    MaxTimeS = config.ErrMaxTime_s,
                },
                ViewRadiusM = config.ViewRadius_m,
                MaxAsteroidsPerSnapshot = config.MaxAsteroidsPerSnapshot,
                MtuTargetBytes = config.MtuTargetBytes,
            };
            if (config.AsteroidField is { } field)
                wire.AsteroidField = new AsteroidFieldConfigProto
                {
                    Count = field.Count,
                    MinRadiusM = field.MinRadius_m,
                    MaxRadiusM = field.MaxRadius_m,
                    DensityKgm3 = field.Density_kgm3,
                    CollisionRestitution = field.CollisionRestitution,
                    LinearDamping = field.LinearDamping,
                    AngularDamping = field.AngularDamping,
                    Seed = field.Seed,
                };
            return wire;
        }

        /// <summary>Применяет пакет ввода: последний кадр задаёт управление и режим ассиста.</summary>
        public static void ApplyPlayerInput(GameEntity entity, PlayerInputProto input)
        {
            ArgumentNullException.ThrowIfNull(entity);
            if (input == null || input.Inputs.Count == 0) return;
            var frame = input.Inputs[^1];
            ApplyControlState(entity, frame.ControlState ?? new ControlStateProto());
            if (entity.hasFlightAssist)
            {
                if (entity.flightAssist.Enabled != frame.FlightAssist)
                    entity.ReplaceFlightAssist(frame.FlightAssist);
            }
            else
                entity.AddFlightAssist(frame.FlightAssist);
        }

        /// <summary>
        /// Команда пилота: линейные оси клампятся в [−1, 1]; рыскание — доля момента (клампится)
        /// или курс в радианах (нормализуется в (−π, π]); битый курс и пустой oneof — нейтраль момента.
        /// </summary>
        public static void ApplyControlState(GameEntity entity, ControlStateProto control)
        {
            ArgumentNullException.ThrowIfNull(entity);
            ArgumentNullException.ThrowIfNull(control);
            var thrust = Axis(control.Thrust);
            var strafeX = Axis(control.StrafeX);
            var strafeY = Axis(control.StrafeY);
            if (control.YawCommandCase == ControlStateProto.YawCommandOneofCase.HeadingTargetRad
                && float.IsFinite(control.HeadingTargetRad))
            {
                SetControl(entity, thrust, strafeX, strafeY, 0f);
                entity.SetLastPilotHeading(thrust, strafeX, strafeY, NormalizeAngle(control.HeadingTargetRad));
                return;
            }
            var torque = control.YawCommandCase == ControlStateProto.YawCommandOneofCase.TorqueFraction
                ? Axis(control.TorqueFraction)
                : 0f;
            SetControl(entity, thrust, strafeX, strafeY, torque);
            entity.SetLastPilotInput(thrust, strafeX, strafeY, torque);
        }

        private static void SetControl(GameEntity entity, float thrust, float strafeX, float strafeY, float yaw)
        {
            if (entity.hasControlState)
                entity.ReplaceControlState(thrust, strafeX, strafeY, yaw);
            else
                entity.AddControlState(thrust, strafeX, strafeY, yaw);
        }

        private static float Axis(float value) => float.IsFinite(value) ? Math.Clamp(value, -1f, 1f) : 0f;

        private static float NormalizeAngle(float radians)
        {
            var angle = (float)Math.IEEERemainder(radians, 2.0 * Math.PI);
            if (angle <= -MathF.PI) angle += 2f * MathF.PI;
            if (angle > MathF.PI) angle -= 2f * MathF.PI;
            return angle;
        }

        private static Vector2Proto ToProto(ALRALOR.Shared.Math.Vector2 value) => new() { X = value.X, Y = value.Y };
    }
}
