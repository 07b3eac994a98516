/*
 * Integrates one step of ship motion with Physics.ShipIntegrator for ControlState-driven entities
 * that have no PowerThermalRuntime binding. Execute picks ships that are not destroyed, docked or
 * at zero HP. IntegratePhysics builds the control and kinematic state, rebuilds ship parameters
 * from config and mass, steps them, and replaces momentum, velocity, transform and turn direction.
 * Mass and inertia are read but not written.
 */
using System;
using Entitas;
using ALRALOR.Shared.Combat;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Heat;
using ALRALOR.Shared.Ships;
using ALRALOR.Shared.Math;
using ALRALOR.Shared.Physics;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Shared.ECS.Systems
{
    public class PhysicsSystem : IExecuteSystem
    {
        private readonly GameContext _context;
        private readonly float _speedOfLight_mps;
        private readonly float _deltaTime;

        public PhysicsSystem(GameContext context, float speedOfLight_mps, float deltaTime = 1f / 60f)
        {
            _context = context;
            _speedOfLight_mps = speedOfLight_mps;
            _deltaTime = deltaTime;
        }

        public void Execute()
        {
            var entities = _context.GetEntities(Entitas.Matcher<GameEntity>.AllOf(
                Components.ComponentIds.Mass,
                Components.ComponentIds.Momentum,
                Components.ComponentIds.Velocity,
                Components.ComponentIds.Transform2D,
                Components.ComponentIds.ShipConfig,
                Components.ComponentIds.ControlState)
                .NoneOf(Components.ComponentIds.IsDestructed,
                    Components.ComponentIds.RideTop,
                    Components.ComponentIds.PowerThermalRuntime));

            foreach (var entity in entities)
            {
                // Entities without Health are always integrated; only a known HP at or below zero
                // skips the step.
                if (entity.hasHealth && entity.health.Current_HP <= 0f)
                    continue;
                IntegratePhysics(entity);
            }
        }

        /// <summary>
        /// Один шаг Physics.ShipIntegrator.Step по ControlState. При CollisionStun управление обнуляется
        /// и помечается потерянным; нулевой импульс восстанавливается из текущей скорости;
        /// HeadingTarget-режим yaw берётся из FlightAssist.
        /// </summary>
        private void IntegratePhysics(GameEntity entity)
        {
            var isControlLost = entity.hasCollisionStun;

            ControlStateComponent control;
            if (isControlLost)
            {
                // Under stun every axis is zero regardless of the stored ControlState, which stays
                // unchanged on the entity.
                control = new ControlStateComponent { Thrust = 0f, Strafe_X = 0f, Strafe_Y = 0f, Yaw_Input = 0f };
            }
            else
            {
                control = PhysicsGateway.ClampControl(entity.controlState);
            }

            var config = entity.shipConfig.Config;
            var mass = entity.mass;
            var velocity = entity.velocity;
            var transform2D = entity.transform2D;

            var linear = entity.momentum.Linear;
            var angular = entity.momentum.Angular;

            // If stored momentum is effectively zero while velocity is not, momentum is rebuilt as
            // γ·m·v so the integrator does not start from rest; for γ = 1.25 and 1000 kg, velocity
            // (100, 0) gives (125000, 0). The 1e-6 thresholds compare squared magnitudes.
            if (linear.SqrMagnitude < 1e-6f && velocity.Linear.SqrMagnitude > 1e-6f)
            {
                float beta = RelativisticMath.CalculateBeta(velocity.Linear.Magnitude, _speedOfLight_mps);
                float gamma = RelativisticMath.Gamma(beta);
                linear = velocity.Linear * (gamma * mass.Mass_kg);
            }
            // Angular momentum is rebuilt without a relativistic factor as ω·I: 0.5 rad/s with 200
            // kg·m² gives 100.
            if (MathF.Abs(angular) < 1e-6f && MathF.Abs(velocity.Angular) > 1e-6f)
            {
                angular = velocity.Angular * mass.Inertia_kgm2;
            }

            var state = new ShipKinematicState
            {
                Position = transform2D.Position,
                Rotation = transform2D.Rotation,
                LinearMomentum = linear,
                AngularMomentum = angular,
                TurnDir = entity.hasTurnDir ? entity.turnDir.Value : 1,
            };

            // Yaw defaults to a torque fraction; only a FlightAssist component recording
            // HeadingTarget switches to heading mode, taking the heading from LastPilotYaw_Input,
            // and this holds even while control is lost.
            var yawKind = YawCommandKind.TorqueFraction;
            float yawHeading = 0f;
            if (entity.hasFlightAssist)
            {
                var flight = entity.flightAssist;
                if (flight.LastPilotYawKind == YawCommandKind.HeadingTarget)
                {
                    yawKind = YawCommandKind.HeadingTarget;
                    yawHeading = flight.LastPilotYaw_Input;
                }
            }
            var shipControl = new ShipControl
            {
                Thrust = control.Thrust,
                StrafeX = control.Strafe_X,
                StrafeY = control.Strafe_Y,
                YawKind = yawKind,
                YawInput = control.Yaw_Input,
                YawHeadingRad = yawHeading,
                ControlLost = isControlLost,
            };
            var shipParams = ShipParamsBuilder.Build(config, mass.Mass_kg, mass.Inertia_kgm2);
            ShipIntegrator.Step(ref state, in shipControl, in shipParams, _speedOfLight_mps, _deltaTime);

            // TurnDir is replaced even on entities that lacked it, so after one step each
            // integrated entity carries the component.
            entity.ReplaceMomentum(state.LinearMomentum, state.AngularMomentum);
            entity.ReplaceVelocity(state.LinearVelocity, state.AngularVelocity);
            entity.ReplaceTransform2D(state.Position, state.Rotation);
            entity.ReplaceTurnDir(state.TurnDir);
        }
    }
}
