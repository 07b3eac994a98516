/*
 * Decides when to show a short "target dead ahead" HUD line after the ship leaves a station, and
 * what place it names. UndockHeadingCueModel receives session updates through Observe, spots a new
 * in-flight entry by its EnteredStateAtMs stamp, then waits up to PlaceWaitSeconds for
 * UndockHeadingCueText.ResolvePlace to return a non-empty name, with Tick retrying while it waits.
 * Once a name arrives, the formatted line stays readable through VisibleText for VisibleSeconds. A
 * wait that runs out leaves a one-shot reason that the caller collects with TakeSkipReason.
 */
using System;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using ALRALOR.Shared.Proto;

namespace ALRALOR.HUD
{
    public static class UndockHeadingCueText
    {
        private const string Prefix = "TARGET: ";
        private const string Suffix = " — DEAD AHEAD";
        private const string GatePrefix = "GATE ";

        /// <summary>
        /// Wraps the place in the fixed prefix and suffix, so "GATE X" becomes "TARGET: GATE X —
        /// DEAD AHEAD".
        /// </summary>
        public static string Format(string place)
        {
            return Prefix + place + Suffix;
        }

        /// <summary>
        /// Returns an empty string whenever no single clear name can be found. Callers treat empty
        /// as "not available yet" and retry, so empty here means keep waiting rather than give up.
        /// </summary>
        public static string ResolvePlace(PlayerSessionStore session, RenderSnapshotStore render)
        {
            if (session == null || !UndockHeadingCueModel.ResultMatchesCurrentTarget(session))
                return string.Empty;
            var result = session.UndockHeadingResult;
            var target = session.CurrentTarget;
            // When the heading result routes through a jump point, the gate is named only while
            // the player is still in the result's source sector, because gate snapshots are read
            // from the current sector.
            if (result.HasViaJumpPointId)
            {
                if (render == null ||
                    render.CurrentSectorId != result.SourceSectorId ||
                    result.ViaJumpPointId <= 0)
                    return string.Empty;
                return GateName(render, (uint)result.ViaJumpPointId);
            }
            // For a contract target, the name comes from the active contract's destination, and
            // only when that contract is the one the target points at; a null display name also
            // gives empty.
            if (target.Kind == TargetKindProto.TargetKindProject)
            {
                var contract = session.ActiveContract;
                return contract != null && contract.ContractId == target.ContractId
                    && ALRALOR.Network.Station.StationAddressBinding.ResolveDisplayName(
                        session, render,
                        ALRALOR.Network.Station.StationAddressBinding.Destination(contract)) is { } name
                    ? name
                    : string.Empty;
            }
            // Finds the restoration project with the target's id. A second match counts as
            // ambiguous and returns empty rather than picking one.
            RestorationProjectProto project = null;
            foreach (var item in session.RestorationProjects)
            {
                if (item.ProjectId != target.ProjectId)
                    continue;
                if (project != null)
                    return string.Empty;
                project = item;
            }
            if (project == null)
                return string.Empty;
            // Finds a gate project's gate by building its world-object key from the current sector
            // and the gate id, then comparing that key ordinally with the project's key. A
            // matching gate with no destination name falls through to the project card name.
            if (project.ObjectKind == RestorationObjectKindProto.RestorationObjectKindGate && render != null)
            {
                foreach (var gate in render.PeekJumpGates())
                {
                    if (!string.Equals(
                        ALRALOR.Network.Project.OnsiteProjectContext.GateWorldObjectKey(
                            render.CurrentSectorId, gate.Id),
                        project.WorldObjectKey, StringComparison.Ordinal))
                        continue;
                    if (string.IsNullOrEmpty(gate.DestinationName))
                        break;
                    return GatePrefix + gate.DestinationName;
                }
            }
            // Otherwise uses the name the projects screen would show on this project's card.
            return new ALRALOR.Network.Project.ProjectCardRow(
                    project,
                    ALRALOR.Network.Project.ProjectsScreenBinding.BuildInput(session, render))
                .Name ?? string.Empty;
        }

        /// <summary>
        /// Names the gate only when exactly one snapshot has this id. For example, ids [3, 7, 3]
        /// with gateId 3 give count 2 and return empty.
        /// </summary>
        private static string GateName(RenderSnapshotStore render, uint gateId)
        {
            var count = 0;
            JumpGateSnapshot match = default;
            foreach (var gate in render.PeekJumpGates())
            {
                if (gate.Id != gateId) continue;
                count++;
                match = gate;
            }
            return count == 1 && !string.IsNullOrEmpty(match.DestinationName)
                ? GatePrefix + match.DestinationName : string.Empty;
        }
    }

    public sealed class UndockHeadingCueModel
    {
        public const double VisibleSeconds = 2.5;
        public const double PlaceWaitSeconds = 1.0;
        public const string PlaceTimeoutReason =
            "place name not available within 1 s after undock; cue skipped";

        /// <summary>
        /// Stays false until the first observation with a known location. That first observation
        /// never shows a cue, so a session that starts already in flight only records its exit
        /// stamp.
        /// </summary>
        private bool hasBaseline;
        private bool hasHandledExit;
        /// <summary>
        /// Stamp of the in-flight entry already handled, so repeated Observe calls during the same
        /// flight don't start the cue again.
        /// </summary>
        private double handledExitAtMs;
        private string text;
        /// <summary>
        /// shownAt and exitSeenAt use the caller's now clock. handledExitAtMs is only ever compared
        /// with EnteredStateAtMs.
        /// </summary>
        private double shownAt;
        private bool awaitingPlace;
        private double exitSeenAt;
        private string skipReason;

        public bool IsAwaitingPlace { get { return awaitingPlace; } }

        /// <summary>
        /// Leaves shownAt and exitSeenAt as they are; each is read only after being set again, once
        /// text is non-null or awaitingPlace is true.
        /// </summary>
        public void Reset()
        {
            hasBaseline = false;
            hasHandledExit = false;
            handledExitAtMs = 0;
            text = null;
            awaitingPlace = false;
            skipReason = null;
        }

        public void Observe(PlayerSessionStore session, RenderSnapshotStore render, double now)
        {
            // Without a snapshot everything resets, so the next snapshot becomes a fresh baseline.
            if (session == null || !session.HasReceivedSnapshot)
            {
                Reset();
                return;
            }
            // An unknown location hides the cue and stops waiting, but keeps the baseline and the
            // handled exit stamp.
            if (!session.HasKnownLocationState)
            {
                text = null;
                awaitingPlace = false;
                return;
            }

            var undocked = session.LocationState == LocationState.InFlight;
            // On the first observation, or while docked, this only records the baseline. If the
            // ship is already in flight, that exit is marked handled so no cue appears for a
            // flight that began before watching started.
            if (!hasBaseline || !undocked)
            {
                hasBaseline = true;
                if (undocked)
                    MarkExitHandled(session.EnteredStateAtMs);
                text = null;
                awaitingPlace = false;
                return;
            }

            var exitAt = session.EnteredStateAtMs;
            // Same flight as before: drops a shown cue once the target no longer matches the
            // result, and keeps any pending wait going.
            if (hasHandledExit && exitAt == handledExitAtMs)
            {
                if (text != null && !ResultMatchesCurrentTarget(session))
                    text = null;
                if (awaitingPlace)
                    TryShowPending(session, render, now);
                return;
            }

            // Marks the new exit handled before checking the target. A target that only starts
            // matching later in this flight then lands in the same-flight branch, where nothing is
            // pending, so no late cue appears.
            MarkExitHandled(exitAt);
            text = null;
            awaitingPlace = false;
            if (!ResultMatchesCurrentTarget(session))
                return;
            exitSeenAt = now;
            awaitingPlace = true;
            TryShowPending(session, render, now);
        }

        /// <summary>
        /// Stops waiting without a skip reason once the session is no longer in the flight being
        /// handled.
        /// </summary>
        public void Tick(PlayerSessionStore session, RenderSnapshotStore render, double now)
        {
            if (!awaitingPlace)
                return;
            if (session == null || !session.HasReceivedSnapshot ||
                !session.HasKnownLocationState ||
                session.LocationState != LocationState.InFlight ||
                session.EnteredStateAtMs != handledExitAtMs)
            {
                awaitingPlace = false;
                return;
            }
            TryShowPending(session, render, now);
        }

        public string TakeSkipReason()
        {
            var reason = skipReason;
            skipReason = null;
            return reason;
        }

        private void TryShowPending(PlayerSessionStore session, RenderSnapshotStore render,
            double now)
        {
            if (!ResultMatchesCurrentTarget(session))
            {
                awaitingPlace = false;
                return;
            }

            // Example: exitSeenAt 10.0 and now 11.2 give elapsed 1.2, which is over 1.0, so the
            // cue is skipped with a reason; at now 10.9 it tries again. A clock reading earlier
            // than exitSeenAt also ends the wait.
            var elapsed = now - exitSeenAt;
            if (elapsed < 0.0 || elapsed > PlaceWaitSeconds)
            {
                awaitingPlace = false;
                skipReason = PlaceTimeoutReason;
                return;
            }

            var place = UndockHeadingCueText.ResolvePlace(session, render);
            // No name yet, so it stays pending; the next Tick or Observe retries.
            if (place.Length == 0)
                return;

            awaitingPlace = false;
            text = UndockHeadingCueText.Format(place);
            shownAt = now;
        }

        /// <summary>
        /// Clears text once the cue expires, so later calls return null straight away. Example:
        /// shown at 5.0, the cue hides at 7.5 because elapsed 2.5 is at least VisibleSeconds.
        /// </summary>
        public string VisibleText(double now)
        {
            if (text == null)
                return null;
            var elapsed = now - shownAt;
            if (elapsed < 0.0 || elapsed >= VisibleSeconds)
            {
                text = null;
                return null;
            }
            return text;
        }

        private void MarkExitHandled(double exitAtMs)
        {
            hasHandledExit = true;
            handledExitAtMs = exitAtMs;
        }

        /// <summary>
        /// A match needs both the heading result's target and the current target, with equal kind,
        /// project id and contract id, so a result computed for an earlier target is ignored. The
        /// text helper runs the same check first.
        /// </summary>
        internal static bool ResultMatchesCurrentTarget(PlayerSessionStore session)
        {
            var result = session.UndockHeadingResult;
            var target = session.CurrentTarget;
            if (result?.Target == null || target == null)
                return false;
            if (target.Kind != TargetKindProto.TargetKindProject &&
                target.Kind != TargetKindProto.TargetKindProject)
                return false;

            return result.Target.Kind == target.Kind &&
                result.Target.ProjectId == target.ProjectId &&
                result.Target.ContractId == target.ContractId;
        }
    }
}
