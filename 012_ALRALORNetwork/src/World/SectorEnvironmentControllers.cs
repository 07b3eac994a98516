/*
 * Data and enums for sector environment control: gate preparation outputs and phases, sky latch
 * actions and phases, transition mode, a seamless-eligibility callback, and gate poses for a
 * seamless portal.
 */
using UnityEngine;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;

namespace ALRALOR.Network.World
{
    /// <summary>
    /// A mutable struct of action fields; a copy carries its own values, so changes to a copy do
    /// not reach the original.
    /// </summary>
    public struct GatePreparationActions
    {
        public bool EpisodeEnded;
        public int EndedDestSectorId;
        public uint EndedGateId;
        public int RequestSkySectorId;
        public bool PrepareFrame;
        public JumpGateSnapshot FrameGate;
    }

    public enum GatePreparationPhase
    {
        Idle = 0,
        AwaitingSky = 1,
        AwaitingFrame = 2,
        AckInFlight = 3,
        Acknowledged = 4,
        Released = 5,
    }

    public enum SkyLatchAction
    {
        None = 0,
        SwapToDestination = 1,
        RestoreSource = 2,
    }

    public enum SkyLatchPhase
    {
        Idle = 0,
        Armed = 1,
        Latched = 2,
        Confirmed = 3,
        RolledBack = 4,
    }

    public enum SectorTransitionMode
    {
        HardCut = 0,
        Seamless = 1,
    }

    /// <summary>
    /// Answers whether a jump to the given sector through the given jump point can take the
    /// Seamless path.
    /// </summary>
    public delegate bool SeamlessEligibilityProvider(int toSectorId, int jumpPointId);

    /// <summary>
    /// Plane position and rotation in degrees for the source and destination gates.
    /// </summary>
    public struct SeamlessPortalContext
    {
        public Vector2 SrcGatePlanePos;
        public float SrcGateRotationDeg;
        public Vector2 DstGatePlanePos;
        public float DstGateRotationDeg;
    }
}
