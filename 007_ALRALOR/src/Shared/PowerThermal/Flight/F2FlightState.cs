/*
 * Tracks one hull's governor state across flight steps, along with its kinematics, mass, adapter
 * and durability. The governor lives in one of three slots: an adopted current state, a pending
 * verified state tied to a profile, or a pending provisional state tied to an F2ReplayChain; every
 * writer clears the other slots, so at most one is filled. VerifiedFor and ProvisionalFor return a
 * pending state only to the same profile or chain object. PeekGovernor reads without changing
 * anything, while reading Governor adopts the pending state for good.
 */
using System.Collections.Generic;
using ALRALOR.Shared.Physics;

namespace ALRALOR.Shared.PowerThermal.Flight
{
    // The state of one hull's locomotion loop.
    public sealed class F2FlightState
    {
        public string ShipInstanceId { get; set; }
        private GovernorStateV03 governor;
        private GovernorStateV03 verified;
        private GovernorProfileV03 verifiedProfile;
        private GovernorStateV03 provisional;
        private F2ReplayChain provisionalOwner;

        // Reading the governor adopts a pending verified state (as a copy) or a
        // provisional state as the current one.
        public GovernorStateV03 Governor
        {
            get
            {
                // A verified state is adopted as a copy, so the caller's object is left unchanged,
                // but a provisional state is taken as is; either way its slot and owner are
                // cleared, so later VerifiedFor or ProvisionalFor calls return null.
                if (verified != null)
                {
                    governor = GovernorSchemaV03.Copy(verified);
                    verified = null;
                    verifiedProfile = null;
                }
                if (provisional != null)
                {
                    governor = provisional;
                    provisional = null;
                    provisionalOwner = null;
                }
                return governor;
            }
            set
            {
                // Assigning discards any pending state without adopting it.
                governor = value;
                verified = null;
                verifiedProfile = null;
                provisional = null;
                provisionalOwner = null;
            }
        }
        internal void SetVerified(GovernorStateV03 value, GovernorProfileV03 profile)
        {
            // Clearing governor makes PeekGovernor and the next Governor read return the pending
            // value instead of the old current state.
            governor = null;
            verified = value;
            verifiedProfile = profile;
            provisional = null;
            provisionalOwner = null;
        }

        internal F2FlightState WithProvisional(GovernorStateV03 value, F2ReplayChain owner)
        {
            governor = null;
            verified = null;
            verifiedProfile = null;
            provisional = value;
            provisionalOwner = owner;
            return this;
        }

        internal GovernorStateV03 ProvisionalFor(F2ReplayChain owner)
        {
            // The owner is matched by reference, so a different chain object with equal contents
            // gets null.
            return provisional == null || !ReferenceEquals(provisionalOwner, owner) ? null : provisional;
        }

        /// <summary>
        /// Unlike Governor, this has no side effect and leaves a pending state pending.
        /// </summary>
        internal GovernorStateV03 PeekGovernor => verified ?? provisional ?? governor;

        internal F2FlightState WithVerified(GovernorStateV03 value, GovernorProfileV03 profile)
        {
            SetVerified(value, profile);
            return this;
        }

        internal GovernorStateV03 VerifiedFor(GovernorProfileV03 profile)
        {
            return verified == null || !ReferenceEquals(verifiedProfile, profile) ? null : verified;
        }
        public ShipKinematicState Kinematics { get; set; }
        public float MassKg { get; set; }
        public float InertiaKgm2 { get; set; }

        public F2AdapterStateV1 Adapter { get; set; }

        public F2ModuleDurabilityStateV1 Durability { get; set; }

        /// <summary>
        /// The tick comes from whichever state PeekGovernor finds, so a pending state's tick counts
        /// before it is adopted.
        /// </summary>
        public double Tick => PeekGovernor.tickIndex;

        public F2FlightState Fork()
        {
            // Adapter and Durability go through their Copy methods, and a null one stays null.
            var copy = new F2FlightState
            {
                ShipInstanceId = ShipInstanceId,
                Kinematics = Kinematics,
                MassKg = MassKg,
                InertiaKgm2 = InertiaKgm2,
                Adapter = Adapter?.Copy(),
                Durability = Durability?.Copy()
            };
            // A pending verified state stays pending on the fork, still tied to the same profile
            // object; a provisional state is instead adopted straight into the fork's governor, so
            // the fork's ProvisionalFor returns null for every chain.
            if (verified != null)
            {
                copy.SetVerified(GovernorSchemaV03.Copy(verified), verifiedProfile);
            }
            else copy.Governor = GovernorSchemaV03.Copy(provisional ?? governor);
            return copy;
        }
    }

    public static class F2FlightMass
    {
        // Mass is the base mass plus the resource mass; inertia follows that mass.
        public static void Compute(float baseMassKg, double resourceMassKg, float lengthM, float widthM,
            out float massKg, out float inertiaKgm2)
        {
            // The resource mass is narrowed from double to float before the addition. Example:
            // 1000 kg base and 250.5 kg of resources give 1250.5 kg, which is passed with the
            // length and width to get the inertia.
            massKg = baseMassKg + (float)resourceMassKg;
            inertiaKgm2 = ShipParamsBuilder.ComputeInertiaKgm2(massKg, lengthM, widthM);
        }
    }

    /// <summary>
    /// Only settable properties; nothing in this class checks that they are set or consistent with
    /// each other.
    /// </summary>
    public sealed class F2FlightStepInput
    {
        public F2FlightProfile Profile { get; set; }
        public F2FlightState State { get; set; }
        public string ExpectedShipInstanceId { get; set; }
        public F2PilotInput Pilot { get; set; }

        public F2FlightTtx Ttx { get; set; }
        public float CPrime { get; set; }
        public float DeltaTime { get; set; }
        public GovernorEnvironmentV03 Environment { get; set; }
        public string RequestedMode { get; set; }
        public IReadOnlyDictionary<string, GovernorAnnouncedAvailabilityV03> Announced { get; set; }
    }

    /// <summary>
    /// Next carries the state for the following step; the other properties hold that step's outputs
    /// and get no values here beyond their type defaults.
    /// </summary>
    public sealed class F2FlightStepResult
    {
        public F2FlightState Next { get; set; }
        public Physics.ResolvedShipEffort Effort { get; set; }
        public float CommandThrust { get; set; }
        public float CommandStrafeX { get; set; }
        public float CommandStrafeY { get; set; }
        public float CommandYawInput { get; set; }
        public float AlphaEffRadPerSec2 { get; set; }
        public float StartMassKg { get; set; }
        public GovernorPropulsionGrantV03[] Grants { get; set; }
        public EnergyAmountV03[] ActualJ { get; set; }
        public GovernorTickResultV03 Governor { get; set; }
        public GovernorPropulsionLimitV03[] Limits { get; set; }
        public EnergyAmountV03[] DemandJ { get; set; }
        public EnergyAmountV03[] HudRequestedJ { get; set; }

        public long HudObservationTicks { get; set; }
        public F2HudDispatchEvidence HudDispatch { get; set; }

        public double HudStartTemperatureK { get; set; }
        public int LawEvaluations { get; set; }
        public Physics.ResolvedShipEffort ProbeEffort { get; set; }
        public ResourceLedgerV03 Reservations { get; set; }
        public EnergyAmountV03[] WorkJ { get; set; }
        public F2EffortBranch EffortBranch { get; set; }
        public double[] AvailabilityNext { get; set; }
    }
}
