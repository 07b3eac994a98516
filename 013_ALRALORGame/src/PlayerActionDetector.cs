using ALRALOR.Shared.Proto;
using UnityEngine;
using ALRALOR.Network.Session;
using ALRALOR.Network.Signals;

namespace ALRALOR.Game;

/// <summary>
/// Player ACTIONS for the real-path journal, published as one-shot events on
/// <see cref="PlayerActionEventHub"/> from changed-event edges on
/// <see cref="PlayerSessionStore"/>:
/// <list type="bullet">
/// <item><description>location: Undocked→Docking is DOCKING STARTED, entering Docked is DOCKED,
/// leaving Docked is UNDOCKED, InTransit→Undocked is UNDOCK COMPLETE.</description></item>
/// <item><description>active contract id change to a nonzero id (ACCEPTED), contracts_completed
/// increase with its credits delta (PAYOUT, plus FTUE DONE while the player was in the FTUE), and
/// a terminal active contract (FAILED). The id-changed guard keeps a rejected accept that echoes
/// the existing active contract from reading as "accepted".</description></item>
/// <item><description>restoration project contributions per resource + launches (LAUNCH).</description></item>
/// <item><description>typed error replies from the store (REJECTED).</description></item>
/// <item><description>stun: a rising stun time while disarmed (COLLISION).</description></item>
/// </list>
/// Observation only: nothing here drives gameplay, accounting, streaming, or FTUE completion.
/// </summary>
public sealed class PlayerActionDetector
{
    /// <summary>
    /// Every failed contract is reported with this one fixed reason; the snapshot carries no cause.
    /// </summary>
    private const string ExpiredReason = "expired";

    private readonly PlayerActionEventHub hub;

    private PlayerSessionStore attached;
    /// <summary>
    /// False until the first capture of a received snapshot; while false, captures record state but
    /// publish nothing.
    /// </summary>
    private bool hasBaseline;
    private readonly System.Collections.Generic.Dictionary<string, long> contributed =
        new System.Collections.Generic.Dictionary<string, long>();
    private readonly System.Collections.Generic.Dictionary<int, bool> projectCompleted =
        new System.Collections.Generic.Dictionary<int, bool>();
    private uint activeContractId;
    private bool activeContractFailed;
    private long creditsBalance;
    private int contractsCompleted;
    private bool isInFtue;
    private LocationState location;
    private uint stationId;

    // Stun edge (DEV/ALPHA PLAYER-PATH JOURNAL): the last observed stun time, and whether stun
    // edges are suppressed. Armed until the first world snapshot after a (re)bind or session
    // reset, so a stun already in progress at world entry is adopted, not reported as a hit.
    private float stunTimeLeftS;
    /// <summary>
    /// Starts armed, so stun readings before the first world snapshot never produce a collision
    /// event.
    /// </summary>
    private bool stunArmed = true;

    public PlayerActionDetector(PlayerActionEventHub hub)
    {
        this.hub = hub ?? throw new System.ArgumentNullException(nameof(hub));
    }

    /// <summary>
    /// Subscribes to <paramref name="store"/>'s change edge. A store already holding a received snapshot
    /// is captured as the baseline at once; a store still awaiting its first snapshot waits for the first
    /// <see cref="OnChanged"/> with a received snapshot, so state merely preloaded from local storage is
    /// never treated as a live-snapshot change.
    /// </summary>
    public void Attach(PlayerSessionStore store)
    {
        // Re-attaching the same store keeps its baseline, so no edge is replayed or lost.
        if (ReferenceEquals(attached, store))
        {
            return;
        }

        Detach();
        if (store == null)
        {
            return;
        }

        attached = store;
        store.Changed += OnChanged;
        store.ErrorReceived += OnError;
        // A new store never diffs against the previous store's counters.
        ResetBaseline();
        if (store.HasReceivedSnapshot)
        {
            // Captures the current state silently, so values already present when attaching are
            // not reported as edges.
            Capture(store, emit: false);
        }
    }

    /// <summary>Drops the subscription (the scene's state simply vanishes; no final deltas).</summary>
    public void Detach()
    {
        if (attached == null)
        {
            return;
        }

        attached.Changed -= OnChanged;
        attached.ErrorReceived -= OnError;
        attached = null;
    }

    /// <summary>
    /// The store's change edge. The first Changed observed with a received snapshot is the baseline (no events);
    /// store Changed fires once per applied delta, so per-edge counter differences compose exactly when
    /// several deltas land in one frame.
    /// </summary>
    public void OnChanged()
    {
        var store = attached;
        if (store == null)
        {
            return;
        }

        if (!store.HasReceivedSnapshot)
        {
            // A store that has lost its snapshot drops the baseline, so the next received snapshot
            // is captured silently.
            ResetBaseline();
            return;
        }

        Capture(store, emit: hasBaseline);
    }

    private void OnError(ClientErrorProto error)
    {
        // Every typed error reply is journaled as a rejected action.
        Publish(PlayerActionEvent.ActionRejected(error.RequestKind, error.Reason));
    }

    /// <summary>
    /// One stun reading from the bootstrap's stun-state edge. A rising stun time while disarmed is
    /// one collision event. Public so focused behavior tests can drive it directly.
    /// </summary>
    public void ObserveStun(float timeLeftS, float energyJ)
    {
        // Non-finite or non-positive readings count as no stun.
        var value = float.IsFinite(timeLeftS) && timeLeftS > 0f ? timeLeftS : 0f;
        // Updated even while armed, so the first reading after disarming is compared to the latest
        // value, not an old one.
        var risen = value > stunTimeLeftS;
        stunTimeLeftS = value;
        // A falling or steady stun time is the stun running down, not a new hit.
        if (stunArmed || !risen)
        {
            return;
        }

        // Fresh stun time is a new absorbed hit; the event carries the whole remaining window.
        Publish(PlayerActionEvent.Collision(energyJ, value));
    }

    /// <summary>
    /// Suppresses stun edges until the next world snapshot (bind or session reset).
    /// </summary>
    public void ArmStunBaseline() => stunArmed = true;

    /// <summary>
    /// A world snapshot landed on the live session: stun readings from here on are reported.
    /// </summary>
    public void OnWorldSnapshot() => stunArmed = false;

    private void Publish(PlayerActionEvent evt) => hub.Publish(evt);

    // A session change (reconnect/logout) discards the baseline so the next store Changed
    // re-establishes it from scratch rather than diffing across two different sessions.
    private void ResetBaseline()
    {
        hasBaseline = false;
        contributed.Clear();
        projectCompleted.Clear();
    }

    private void Capture(PlayerSessionStore store, bool emit)
    {
        ActiveContractProto contract = store.ActiveContract;
        // No active contract counts as id 0, which is never reported as an accept.
        var contractId = contract?.ContractId ?? 0;

        // A terminal active contract still in the snapshot counts as failed.
        var failed = contract is
        {
            LifecycleState: ContractLifecycleStateProto.ContractLifecycleStateFailed,
        };

        var balance = store.Wallet.CreditsBalance;
        var completed = store.Wallet.ContractsCompletedTotal;
        // An unknown location keeps the previous values, so a gap in location data does not
        // produce false dock or undock edges.
        var nextLocation = store.HasKnownLocationState ? store.LocationState : location;
        var nextStationId = store.HasKnownLocationState ? store.StationIdOrZero : stationId;

        if (emit)
        {
            // Location edges fire only on the server-reported location state, not on
            // input/prediction intent.
            if (nextLocation == LocationState.Docking && location == LocationState.InFlight)
            {
                Publish(PlayerActionEvent.DockingStarted(nextStationId));
            }

            // Docked and Undocked are exclusive per capture; Undocked reports the station being
            // left, not the new one.
            if (nextLocation == LocationState.Docked && location != LocationState.Docked)
            {
                Publish(PlayerActionEvent.Docked(nextStationId));
            }
            else if (location == LocationState.Docked && nextLocation != LocationState.Docked)
            {
                Publish(PlayerActionEvent.Undocked(stationId));
            }

            if (location == LocationState.Undocking && nextLocation == LocationState.InFlight)
            {
                Publish(PlayerActionEvent.UndockComplete(stationId));
            }

            // A different nonzero id = an accepted contract (the reset to zero when the
            // completed contract leaves the snapshot is deliberately not an event).
            if (contractId != 0 && contractId != activeContractId)
            {
                Publish(PlayerActionEvent.ContractAccepted(contractId));
            }

            // Compared against the last capture only: a drop in the completed total, or in the
            // balance, writes nothing.
            if (completed > contractsCompleted)
            {
                // CONTRACTS_COMPLETED_TOTAL increasing = completed contract(s) with the credits
                // gained since the last capture.
                Publish(PlayerActionEvent.ContractPayout(balance - creditsBalance, completed));

                // A contract completed while in the FTUE completes the FTUE.
                if (isInFtue)
                {
                    Publish(PlayerActionEvent.FtueDone());
                }
            }

            // Failure edge: one line per contract — activeContractFailed keeps an already-failed
            // terminal contract from firing again on later snapshots.
            if (failed
                && (contractId != activeContractId || !activeContractFailed))
            {
                Publish(PlayerActionEvent.ContractFailed(contractId, ExpiredReason));
            }
        }

        foreach (RestorationProjectProto project in store.RestorationProjects)
        {
            foreach (ProjectRequirementProto requirement in project.Requirements)
            {
                var key = project.ProjectId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                          + "/" + requirement.ResourceId;
                contributed.TryGetValue(key, out var previous);
                // Only increases are reported, each as the amount added since the last capture; a
                // first sighting after the baseline counts from zero.
                if (emit && requirement.Contributed > previous)
                {
                    Publish(PlayerActionEvent.ProjectContribution(
                        project.ProjectId,
                        requirement.ResourceId,
                        requirement.Contributed - previous));
                }

                contributed[key] = requirement.Contributed;
            }

            var isCompleted = project.State == RestorationProjectStateProto.RestorationProjectStateCompleted;
            // A project first seen already completed has no previous entry and writes no launch.
            if (emit && isCompleted && projectCompleted.TryGetValue(project.ProjectId, out var wasCompleted) && !wasCompleted)
            {
                // Rising edge into Completed = LAUNCH; project records leaving the snapshot are
                // absent from the loop and emit nothing.
                Publish(PlayerActionEvent.ProjectLaunched(project.ProjectId));
            }

            projectCompleted[project.ProjectId] = isCompleted;
        }

        // Committed for both silent and reporting captures, so the next capture always compares
        // against this snapshot.
        activeContractId = contractId;
        activeContractFailed = failed;
        creditsBalance = balance;
        contractsCompleted = completed;
        isInFtue = store.IsInFtue;
        location = nextLocation;
        stationId = nextStationId;
        hasBaseline = true;
    }
}
