/*
 * Converts ECS game entities to protobuf wire messages and back. Per-entity and per-asteroid
 * snapshots feed the full and per-viewer world snapshots, and ComputeEntityDelta diffs two entity
 * snapshots into a delta whose ChangeMask bits say which fields it carries. Inbound,
 * ApplyPlayerInput takes the last frame of a batch and passes its control message to
 * ApplyControlState, which cleans every axis before writing the control state and the pilot's last
 * input. ToSnapshot reads back the choice made there between a heading and a torque fraction,
 * taking the yaw branch from the flight assist's last yaw kind.
 */
using System;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.Paint;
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
        /// <summary>
        /// Each block is guarded by the matching has-flag, so a missing component leaves its wire
        /// field unset rather than zeroed; lastProcessedSequence is copied as given.
        /// </summary>
        public static EntitySnapshotProto ToSnapshot(GameEntity entity, ulong lastProcessedSequence = 0UL)
        {
            ArgumentNullException.ThrowIfNull(entity);
            // The checked cast maps creationIndex 0 to id 1; a creationIndex whose +1 overflows
            // int, or is negative, throws OverflowException instead of wrapping.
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
                // ApplyControlState writes yaw 0 into the control state on the heading path, so
                // the heading itself comes from the flight assist's last pilot yaw; without
                // FlightAssist, or with any other yaw kind, Yaw_Input goes out as a torque
                // fraction.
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
            // A hull id is sent only when Config, Meta and Id are all non-null; otherwise HullId
            // keeps its proto default.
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

        /// <summary>
        /// Reads the asteroid component directly; a missing transform or velocity goes out as zero
        /// position, velocity, rotation and angular velocity.
        /// </summary>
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
            // A field-by-field copy with no conversion or checks; the nested ErrConfig is always
            // created, while AsteroidField is attached below only when the config has one and its
            // populations list is null.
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
            // The canonical population profile (populations) is never published to the client.
            if (config.AsteroidField is { } field && field.Populations == null)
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
            // A null or empty batch changes nothing, not even flight assist; only the last frame
            // counts, so a batch with sequences 7, 8, 9 applies only 9.
            if (input == null || input.Inputs.Count == 0) return;
            var frame = input.Inputs[^1];
            // A frame with no control message is applied as an empty one: all axes 0 and no yaw
            // branch, so torque 0, which is a full neutral command rather than keeping the
            // previous one.
            ApplyControlState(entity, frame.ControlState ?? new ControlStateProto());
            if (entity.hasFlightAssist)
            {
                // The component is replaced only when the flag differs, so an unchanged flag
                // causes no replace; an entity without FlightAssist gets it added.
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
            // Each linear axis goes through Axis, so NaN or infinite values become 0 and the rest
            // are clamped to [−1, 1].
            var thrust = Axis(control.Thrust);
            var strafeX = Axis(control.StrafeX);
            var strafeY = Axis(control.StrafeY);
            // The heading branch needs both the heading case and a finite value; a NaN or infinite
            // heading falls through, and since the case is then not TorqueFraction, torque becomes
            // 0.
            if (control.YawCommandCase == ControlStateProto.YawCommandOneofCase.HeadingTargetRad
                && float.IsFinite(control.HeadingTargetRad))
            {
                // Yaw in the control state is 0 on this path; the normalized heading is kept only
                // through SetLastPilotHeading.
                SetControl(entity, thrust, strafeX, strafeY, 0f);
                entity.SetLastPilotHeading(thrust, strafeX, strafeY, NormalizeAngle(control.HeadingTargetRad));
                return;
            }
            // The empty oneof (case None) and a non-finite heading both end here with 0 torque.
            var torque = control.YawCommandCase == ControlStateProto.YawCommandOneofCase.TorqueFraction
                ? Axis(control.TorqueFraction)
                : 0f;
            SetControl(entity, thrust, strafeX, strafeY, torque);
            entity.SetLastPilotInput(thrust, strafeX, strafeY, torque);
        }

        /// <summary>
        /// Adds the component on first use and replaces it afterwards, so callers need not know
        /// whether the entity already has a control state.
        /// </summary>
        private static void SetControl(GameEntity entity, float thrust, float strafeX, float strafeY, float yaw)
        {
            if (entity.hasControlState)
                entity.ReplaceControlState(thrust, strafeX, strafeY, yaw);
            else
                entity.AddControlState(thrust, strafeX, strafeY, yaw);
        }

        /// <summary>
        /// NaN and ±Infinity become 0, and finite values are clamped: 1.7 → 1, −3 → −1, 0.25 stays
        /// 0.25.
        /// </summary>
        private static float Axis(float value) => float.IsFinite(value) ? Math.Clamp(value, -1f, 1f) : 0f;

        /// <summary>
        /// IEEERemainder rounds the quotient to the nearest even integer, so its result lies in
        /// [−π, π], and the two checks then keep it in (−π, π] by folding −π to π. For example, 4.0
        /// → 4 − 2π ≈ −2.283; 3π → −π → π; −π → π.
        /// </summary>
        private static float NormalizeAngle(float radians)
        {
            var angle = (float)Math.IEEERemainder(radians, 2.0 * Math.PI);
            if (angle <= -MathF.PI) angle += 2f * MathF.PI;
            if (angle > MathF.PI) angle -= 2f * MathF.PI;
            return angle;
        }

        /// <summary>Фасад <see cref="PlayerSessionSerializer.CreatePlayerSessionSnapshot"/>.</summary>
        public static PlayerSessionSnapshotProto CreatePlayerSessionSnapshot(
            GameEntity player,
            WorldDirectoryProto inventory = null,
            LivingPaintShipState ship = null,
            Func<StationAddress, ContractRouteHint?> activeContract = null,
            F2GameAdapterOptions availableContracts = null,
            long faultGeneration = 0L,
            InsurancePreviewProto insurance = null)
            => PlayerSessionSerializer.CreatePlayerSessionSnapshot(
                player, inventory, ship, activeContract, availableContracts, faultGeneration, insurance);

        /// <summary>Биты <see cref="EntityDeltaProto.ChangedMask"/>.</summary>
        public static class ChangeMask
        {
            /// <summary>
            /// ComputeEntityDelta ORs these together, one bit per delta field at positions 0
            /// through 8; a delta where only Velocity and Health changed carries mask 4 | 16 = 20.
            /// </summary>
            public const uint Position = 1u << 0;
            public const uint Rotation = 1u << 1;
            public const uint Velocity = 1u << 2;
            public const uint AngularVelocity = 1u << 3;
            public const uint Health = 1u << 4;
            public const uint ControlState = 1u << 5;
            public const uint ErrState = 1u << 6;
            public const uint TurnDir = 1u << 7;
            public const uint LastProcessedSequence = 1u << 8;
        }

        /// <summary>
        /// Delta of one entity between two snapshots; null when nothing changed. The control state is
        /// compared as a whole message, so a switch of the yaw oneof branch counts even with equal payloads.
        /// </summary>
        public static EntityDeltaProto ComputeEntityDelta(EntitySnapshotProto previous, EntitySnapshotProto current)
        {
            ArgumentNullException.ThrowIfNull(current);
            // A null previous counts as an empty snapshot, so the first delta for an entity flags
            // every field that differs from the proto defaults, such as a non-zero position or
            // TurnDir.
            previous ??= new EntitySnapshotProto();
            var delta = new EntityDeltaProto { EntityId = current.EntityId };
            uint mask = 0;
            // Message fields use protobuf value equality, where two nulls are equal; a field
            // present before but absent now sets its bit and is sent as an empty message. Values
            // are cloned so the delta shares no message instance with current.
            if (!Equals(previous.Transform?.Position, current.Transform?.Position))
            { mask |= ChangeMask.Position; delta.Position = current.Transform?.Position?.Clone() ?? new Vector2Proto(); }
            // Scalars read an absent parent as 0, so a missing transform and a rotation of exactly
            // 0 are not told apart.
            if ((previous.Transform?.Rotation ?? 0f) != (current.Transform?.Rotation ?? 0f))
            { mask |= ChangeMask.Rotation; delta.Rotation = current.Transform?.Rotation ?? 0f; }
            if (!Equals(previous.Velocity?.Linear, current.Velocity?.Linear))
            { mask |= ChangeMask.Velocity; delta.Velocity = current.Velocity?.Linear?.Clone() ?? new Vector2Proto(); }
            if ((previous.Velocity?.Angular ?? 0f) != (current.Velocity?.Angular ?? 0f))
            { mask |= ChangeMask.AngularVelocity; delta.AngularVelocity = current.Velocity?.Angular ?? 0f; }
            // Only current HP is compared and carried; a change of max HP alone sets no bit.
            if ((previous.Health?.CurrentHp ?? 0f) != (current.Health?.CurrentHp ?? 0f))
            { mask |= ChangeMask.Health; delta.Health = current.Health?.CurrentHp ?? 0f; }
            if (!Equals(previous.ControlState, current.ControlState))
            { mask |= ChangeMask.ControlState; delta.ControlState = current.ControlState?.Clone() ?? new ControlStateProto(); }
            if (!Equals(previous.ErrState, current.ErrState))
            { mask |= ChangeMask.ErrState; delta.ErrState = current.ErrState?.Clone() ?? new CollisionStunProto(); }
            if (previous.TurnDir != current.TurnDir)
            { mask |= ChangeMask.TurnDir; delta.TurnDir = current.TurnDir; }
            // A new acknowledged sequence alone yields a delta: unchanged state going from
            // sequence 41 to 42 gives mask 256.
            if (previous.LastProcessedSequence != current.LastProcessedSequence)
            { mask |= ChangeMask.LastProcessedSequence; delta.LastProcessedSequence = current.LastProcessedSequence; }
            // Callers get null instead of a delta with mask 0.
            if (mask == 0) return null;
            delta.ChangedMask = mask;
            return delta;
        }

        /// <summary>
        /// Full world snapshot: every entity that can be sent (has a transform, is neither an
        /// asteroid nor stationary) and every asteroid.
        /// </summary>
        public static WorldSnapshotProto CreateWorldSnapshot(GameContext context, ulong tick, ulong lastProcessedCommandSeq, float cPrime)
        {
            ArgumentNullException.ThrowIfNull(context);
            var snapshot = new WorldSnapshotProto { Tick = tick, SpeedOfLightMps = cPrime };
            // Asteroids are listed whether or not they have a transform (ToAsteroidProto then
            // sends zeros), and every sendable entity carries the same lastProcessedCommandSeq.
            foreach (var entity in context.GetEntities())
            {
                if (entity.hasAsteroid) snapshot.Asteroids.Add(ToAsteroidProto(entity));
                else if (CanBeSent(entity)) snapshot.Entities.Add(ToSnapshot(entity, lastProcessedCommandSeq));
            }
            return snapshot;
        }

        /// <summary>
        /// Same as the cPrime overload, with the speed of light taken from the location; config
        /// must be non-null.
        /// </summary>
        public static WorldSnapshotProto CreateWorldSnapshot(GameContext context, ulong tick, ulong lastProcessedCommandSeq, LocationConfig config)
        {
            ArgumentNullException.ThrowIfNull(config);
            return CreateWorldSnapshot(context, tick, lastProcessedCommandSeq, config.CPrime_mps);
        }

        /// <summary>
        /// Snapshot for one viewer: every sendable entity, plus the asteroids within the view radius
        /// of <paramref name="origin"/>, nearest first, at most <paramref name="maxAsteroids"/>
        /// (negative: the location's cap). Configs are not attached.
        /// </summary>
        public static WorldSnapshotProto CreateFilteredSnapshot(GameContext context, ulong clientAck, ulong snapshotTick,
            LocationConfig location, ALRALOR.Shared.Math.Vector2 origin, Func<int, ulong> lastProcessedSequence = null, int maxAsteroids = -1)
        {
            ArgumentNullException.ThrowIfNull(context);
            ArgumentNullException.ThrowIfNull(location);
            var snapshot = new WorldSnapshotProto { Tick = snapshotTick, SpeedOfLightMps = location.CPrime_mps };
            // Distances are compared squared, which avoids a square root: a 500 m view radius
            // gives a threshold of 250000.
            float viewSquared = location.ViewRadius_m * location.ViewRadius_m;
            var rocks = new System.Collections.Generic.List<(GameEntity Entity, float DistanceSquared)>();
            // Only asteroids are filtered by distance; every other sendable entity is included
            // wherever it is, with its acknowledged sequence looked up by creationIndex (not by
            // wire id), or 0 when no lookup is given.
            foreach (var entity in context.GetEntities())
            {
                if (entity.hasAsteroid)
                {
                    // Unlike CreateWorldSnapshot, a rock without a transform is skipped here,
                    // since it has no position to measure.
                    if (!entity.hasTransform2D) continue;
                    float d = DistanceSquared(origin, entity.transform2D.Position, location);
                    if (d <= viewSquared) rocks.Add((entity, d));
                }
                else if (CanBeSent(entity))
                    snapshot.Entities.Add(ToSnapshot(entity, lastProcessedSequence?.Invoke(entity.creationIndex) ?? 0UL));
            }
            // A negative maxAsteroids, including the default −1, falls back to the location's
            // MaxAsteroidsPerSnapshot; 0 sends no asteroids.
            int cap = maxAsteroids < 0 ? location.MaxAsteroidsPerSnapshot : maxAsteroids;
            // OrderBy is stable, so rocks at equal distance keep the order GetEntities gave them;
            // Take then keeps the nearest ones, so 200 rocks in view with a cap of 64 send the 64
            // nearest.
            foreach (var rock in System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderBy(rocks, r => r.DistanceSquared), cap))
                snapshot.Asteroids.Add(ToAsteroidProto(rock.Entity));
            return snapshot;
        }

        /// <summary>Клиентское сообщение ввода из одного кадра.</summary>
        public static ClientMessageProto CreatePlayerInputMessage(uint clientId, ulong sequenceNumber, ulong timestampMs, ControlStateProto control, bool flightAssist)
        {
            // Builds a one-frame batch, which ApplyPlayerInput applies as its last frame; a null
            // control is sent as an empty message, meaning neutral axes and no yaw branch.
            var input = new PlayerInputProto { ClientId = clientId };
            input.Inputs.Add(new InputFrameProto
            {
                SequenceNumber = sequenceNumber,
                TimestampMs = timestampMs,
                ControlState = control ?? new ControlStateProto(),
                FlightAssist = flightAssist,
            });
            return new ClientMessageProto { PlayerInput = input };
        }

        /// <summary>
        /// Sendable means the entity has a position and is neither an asteroid, which goes to the
        /// Asteroids list instead, nor stationary.
        /// </summary>
        private static bool CanBeSent(GameEntity entity) => entity.hasTransform2D && !entity.hasAsteroid && !entity.hasStationary;

        /// <summary>
        /// Squared distance from the viewer to a rock; on a location that is not toroidal it is the
        /// plain difference on each axis.
        /// </summary>
        private static float DistanceSquared(ALRALOR.Shared.Math.Vector2 from, ALRALOR.Shared.Math.Vector2 to, LocationConfig location)
        {
            float dx = to.X - from.X, dy = to.Y - from.Y;
            if (location.IsToroidal)
            {
                // Toroidal sectors wrap: the shorter way round on each axis.
                float w = location.WorldWidth_m, h = location.WorldHeight_m;
                dx = MathF.Abs(dx); dy = MathF.Abs(dy);
                // With width 1000 and x going from 50 to 980, |dx| = 930 > 500, so dx = 70; a
                // width or height of 0 or less skips wrapping on that axis.
                if (w > 0f && dx > w / 2f) dx = w - dx;
                if (h > 0f && dy > h / 2f) dy = h - dy;
            }
            return dx * dx + dy * dy;
        }

        private static Vector2Proto ToProto(ALRALOR.Shared.Math.Vector2 value) => new() { X = value.X, Y = value.Y };
    }
}
