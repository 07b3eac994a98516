/*
 * Each LateUpdate turns the local pilot's session, stun state and predicted propulsion into a
 * PonyEffectState and writes it into the bound PonyIlluminationController, which applies it to the
 * shaders at once. Any gap (no snapshot, not in flight, unknown stun validity, missing pilot or
 * non-finite intent) gives the all-off state. After a rebind, enable, stun change, session reset
 * or gap, output stays dark until the predictor reports a new propulsion version, so a sample from
 * before the event is never shown. Stun and session-reset events arrive by subscription and update
 * the output immediately.
 */
using ALRALOR.Network;
using ALRALOR.Network.Session;
using ALRALOR.Physics;
using UnityEngine;

namespace ALRALOR.Game
{
    public readonly struct PonyEffectState
    {
        public readonly float Main;
        public readonly float Retro;
        public readonly float RightStrafe;
        public readonly float RightTurn;
        public readonly float LeftStrafe;
        public readonly float LeftTurn;
        public readonly float Headlights;
        public readonly float Hazard;
        public readonly float MiningLaser;
        public readonly float Standby;
        public readonly bool IlluminationEnabled;

        public PonyEffectState(
            float main,
            float retro,
            float rightStrafe,
            float rightTurn,
            float leftStrafe,
            float leftTurn,
            float headlights,
            float hazard,
            float miningLaser,
            float standby,
            bool illuminationEnabled)
        {
            Main = main;
            Retro = retro;
            RightStrafe = rightStrafe;
            RightTurn = rightTurn;
            LeftStrafe = leftStrafe;
            LeftTurn = leftTurn;
            Headlights = headlights;
            Hazard = hazard;
            MiningLaser = miningLaser;
            Standby = standby;
            IlluminationEnabled = illuminationEnabled;
        }

        /// <summary>
        /// Every level is 0 and IlluminationEnabled is false, which the controller renders as fully
        /// dark.
        /// </summary>
        public static PonyEffectState AllOff => default;
    }

    [DisallowMultipleComponent]
    public sealed class PonyPlayerEffectsDriver : MonoBehaviour
    {
        [SerializeField] private PonyIlluminationController pony;
        [SerializeField] private PilotInputController pilot;
        [SerializeField] private NetworkBootstrap networkBootstrap;

        private bool stunned;
        private bool stunSubscribed;
        /// <summary>
        /// Predictor and version recorded when the latch was last armed; propulsion counts as fresh
        /// only from the same predictor with a different version and a valid sample.
        /// </summary>
        private ALRALOR.Physics.Prediction.PredictionEngine blockedPredictor;
        private ulong blockedPropulsionVersion;
        /// <summary>
        /// Starts true; false blocks all output until a stun event or session reset sets it again.
        /// </summary>
        private bool stunStateValid = true;
        private bool awaitingFreshPropulsion = true;

        /// <summary>
        /// The old controller is switched off before being dropped so it does not keep the last
        /// thruster state; the new one starts off and waits for fresh propulsion.
        /// </summary>
        public void Rebind(PonyIlluminationController controller)
        {
            if (pony != null)
                pony.AllOff();
            pony = controller;
            RequireFreshPropulsion();
            if (pony != null)
                pony.AllOff();
        }

        private void Awake()
        {
            if (pony == null)
                pony = GetComponentInChildren<PonyIlluminationController>(true);
            if (pilot == null)
                pilot = GetComponentInParent<PilotInputController>();
            if (networkBootstrap == null)
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            if (pony != null)
                pony.AllOff();
        }

        private void OnEnable()
        {
            RequireFreshPropulsion();
            SubscribeStun();
            if (networkBootstrap != null)
                networkBootstrap.SessionReset += HandleSessionReset;
        }

        private void LateUpdate()
        {
            RefreshState();
        }

        private void RefreshState()
        {
            if (pony == null)
                return;

            var session = networkBootstrap?.PlayerSession;
            if (session == null || !session.HasReceivedSnapshot
                || !session.HasKnownLocationState || session.LocationState != LocationState.InFlight)
            {
                RequireFreshPropulsion();
                ApplyState(PonyEffectState.AllOff);
                return;
            }

            if (!stunStateValid)
            {
                RequireFreshPropulsion();
                ApplyState(PonyEffectState.AllOff);
                return;
            }

            var intent = pilot != null ? pilot.CurrentIntent : default;
            if (pilot == null || !IsFiniteIntent(intent))
            {
                RequireFreshPropulsion();
                ApplyState(PonyEffectState.AllOff);
                return;
            }

            var predictor = pilot.Predictor;
            var applied = predictor?.AppliedPropulsion ?? default;
            // A different predictor instance re-bases the latch on its own current version rather
            // than comparing against the old one's.
            if (!ReferenceEquals(predictor, blockedPredictor))
            {
                blockedPredictor = predictor;
                blockedPropulsionVersion = predictor?.AppliedPropulsionVersion ?? 0;
                awaitingFreshPropulsion = true;
            }
            else if (awaitingFreshPropulsion && predictor != null && applied.IsValid
                && predictor.AppliedPropulsionVersion != blockedPropulsionVersion)
            {
                awaitingFreshPropulsion = false;
            }

            if (awaitingFreshPropulsion || !applied.IsValid)
            {
                // While waiting, a stunned ship still shows the stun look (hazard on, no thrust)
                // built from a zero sample; an unstunned ship stays dark.
                ApplyState(stunned
                    ? ResolveState(new ALRALOR.Physics.Prediction.AppliedPropulsionSample(0f, 0f, 0f), session.LocationState, true)
                    : PonyEffectState.AllOff);
                return;
            }

            PonyEffectState state = ResolveState(applied, session.LocationState, stunned);
            ApplyState(state);
        }

        private void OnDisable()
        {
            UnsubscribeStun();
            if (networkBootstrap != null)
                networkBootstrap.SessionReset -= HandleSessionReset;
            if (pony != null)
                pony.AllOff();
        }

        private void SubscribeStun()
        {
            // Prevents a double subscription; the current stun values are copied first, so they
            // hold even if no event ever fires.
            if (pilot == null || stunSubscribed)
                return;
            stunned = pilot.IsStunned;
            stunStateValid = pilot.HasValidStunState;
            pilot.StunChanged += HandleStunChanged;
            stunSubscribed = true;
        }

        private void UnsubscribeStun()
        {
            if (!stunSubscribed)
                return;
            if (pilot != null)
                pilot.StunChanged -= HandleStunChanged;
            // Cleared even when the pilot is gone, so a later SubscribeStun can attach again.
            stunSubscribed = false;
        }

        private void HandleStunChanged(bool active)
        {
            RequireFreshPropulsion();
            stunned = active;
            // Refreshes now rather than waiting for LateUpdate; with no pilot, RefreshState goes
            // dark at its pilot check.
            stunStateValid = pilot == null || pilot.HasValidStunState;
            RefreshState();
        }

        private void HandleSessionReset()
        {
            // Clears stun and validity without consulting the pilot.
            stunned = false;
            stunStateValid = true;
            RequireFreshPropulsion();
            ApplyState(PonyEffectState.AllOff);
        }

        private void RequireFreshPropulsion()
        {
            // The baseline is the current predictor and its version, or 0 when there is none.
            blockedPredictor = pilot != null ? pilot.Predictor : null;
            blockedPropulsionVersion = blockedPredictor?.AppliedPropulsionVersion ?? 0;
            awaitingFreshPropulsion = true;
        }

        private static bool IsFiniteIntent(PilotIntentSnapshot intent)
        {
            return float.IsFinite(intent.Thrust)
                && float.IsFinite(intent.StrafeX)
                && float.IsFinite(intent.StrafeY)
                && float.IsFinite(intent.Yaw);
        }

        public static PonyEffectState ResolveState(
            ALRALOR.Physics.Prediction.AppliedPropulsionSample propulsion,
            LocationState location,
            bool stunned)
        {
            if (location != LocationState.InFlight || !propulsion.IsValid)
                return PonyEffectState.AllOff;

            // Stun zeroes thrust and strafe but keeps yaw, so turn thrusters can still glow;
            // nothing is clamped here, and the controller clamps each level to 0..1.
            float thrust = stunned ? 0f : propulsion.Thrust;
            float strafeX = stunned ? 0f : propulsion.StrafeX;
            float yaw = propulsion.YawFraction;
            // Each axis splits into two one-sided levels, with strafe mirrored. For example,
            // thrust −0.4, StrafeX 0.5 and yaw −0.2 give retro 0.4, leftStrafe 0.5, leftTurn 0.2
            // and the rest 0. Standby is 1 unless stunned; hazard is 1 only when stunned.
            return new PonyEffectState(
                main: Mathf.Max(0f, thrust),
                retro: Mathf.Max(0f, -thrust),
                rightStrafe: Mathf.Max(0f, -strafeX),
                rightTurn: Mathf.Max(0f, yaw),
                leftStrafe: Mathf.Max(0f, strafeX),
                leftTurn: Mathf.Max(0f, -yaw),
                headlights: 0f,
                hazard: stunned ? 1f : 0f,
                miningLaser: 0f,
                standby: stunned ? 0f : 1f,
                illuminationEnabled: true);
        }

        /// <summary>
        /// Intent-based variant: yaw comes from the separate visual yaw activity, StrafeY also
        /// feeds retro, and stun yields only the hazard light with illumination on.
        /// </summary>
        public static PonyEffectState ResolveState(
            PilotIntentSnapshot intent,
            float visualYawActivity,
            LocationState location,
            bool stunned)
        {
            if (IsBad(intent.Thrust) || IsBad(intent.StrafeX) || IsBad(intent.StrafeY)
                || IsBad(intent.Yaw) || IsBad(visualYawActivity))
                return PonyEffectState.AllOff;
            if (location != LocationState.InFlight)
                return PonyEffectState.AllOff;
            if (stunned)
                return new PonyEffectState(0f, 0f, 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, true);

            float thrust = Mathf.Clamp(intent.Thrust, -1f, 1f);
            float strafeX = Mathf.Clamp(intent.StrafeX, -1f, 1f);
            float yaw = Mathf.Clamp(visualYawActivity, -1f, 1f);
            // For example, thrust 0.2 and StrafeY −0.7 give main 0.2 and retro max(0, 0.7) = 0.7.
            float mainActivity = Mathf.Clamp01(Mathf.Abs(intent.StrafeY));
            return new PonyEffectState(
                main: Mathf.Max(0f, thrust),
                retro: Mathf.Max(Mathf.Max(0f, -thrust), mainActivity),
                rightStrafe: Mathf.Max(0f, -strafeX),
                rightTurn: Mathf.Max(0f, yaw),
                leftStrafe: Mathf.Max(0f, strafeX),
                leftTurn: Mathf.Max(0f, -yaw),
                headlights: 0f,
                hazard: 0f,
                miningLaser: 0f,
                standby: 0f,
                illuminationEnabled: true);
        }

        private static bool IsBad(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value);
        }

        private void ApplyState(PonyEffectState state)
        {
            if (pony == null)
                return;
            pony.main = state.Main;
            pony.retro = state.Retro;
            pony.rightStrafe = state.RightStrafe;
            pony.rightTurn = state.RightTurn;
            pony.leftStrafe = state.LeftStrafe;
            pony.leftTurn = state.LeftTurn;
            pony.headlights = state.Headlights;
            pony.hazard = state.Hazard;
            pony.standby = state.Standby;
            // The mining laser is forced to 0 whatever the state holds, and the push happens at
            // once on the same realtime clock the controller's Update uses.
            pony.miningLaser = 0f;
            pony.ApplyRuntimeState(state.IlluminationEnabled, Time.realtimeSinceStartup);
        }
    }
}
