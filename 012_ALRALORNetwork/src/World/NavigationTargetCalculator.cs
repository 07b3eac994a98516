/*
 * Turns the player's current navigation target into a point to steer toward in the sector being
 * rendered. TryResolveAddress first maps the session's target to a sector and a world object key;
 * that target is either a restoration project or the active contract's destination station.
 * Resolve then checks that the target is still live. If the target is in the current sector,
 * Resolve finds that object in the render snapshot; otherwise it picks a jump gate to head for. A
 * failure at any step yields NavigationTargetPoint.None, and a lookup that finds more than one
 * candidate project or gate is treated as not found.
 */
using System;
using ALRALOR.Network.Project;
using ALRALOR.Network.Session;
using ALRALOR.Shared.Proto;
using UnityEngine;

namespace ALRALOR.Network.World
{
    public static class NavigationTargetCalculator
    {
        /// <summary>
        /// Succeeds only after a snapshot has arrived and while a target is set. A project target
        /// uses the project's own sector and key. A contract target needs the active contract to
        /// carry the target's contract id, and its key is built from the destination station.
        /// </summary>
        public static bool TryResolveAddress(PlayerSessionStore session,
                                             out NavigationTargetAddress address)
        {
            address = default(NavigationTargetAddress);
            CurrentTargetProto target = session != null &&
                                        session.HasReceivedSnapshot
                ? session.CurrentTarget : null;
            if (target == null) return false;
            if (target.Kind == TargetKindProto.TargetKindProject)
            {
                RestorationProjectProto project = FindProject(
                    session, target.ProjectId);
                // A project that is absent, listed twice or lacking a world object key cannot be
                // addressed.
                if (project == null || string.IsNullOrEmpty(
                        project.WorldObjectKey)) return false;
                address = new NavigationTargetAddress(
                    NavigationTargetKind.Project, project.SectorId,
                    project.WorldObjectKey);
                return true;
            }
            ActiveContractProto contract = session.ActiveContract;
            // Any target that is not a project must be a contract, and it must name the active
            // contract. The sector bound keeps the int cast below from wrapping.
            if (target.Kind != TargetKindProto.
                    TargetKindContract || contract == null ||
                contract.ContractId != target.ContractId ||
                contract.DestinationSectorId > int.MaxValue)
                return false;
            int sector = (int)contract.DestinationSectorId;
            string key = OnsiteProjectContext.StationWorldObjectKey(
                sector, contract.DestinationStationId);
            if (key.Length == 0) return false;
            address = new NavigationTargetAddress(
                NavigationTargetKind.Contract, sector, key);
            return true;
        }

        /// <summary>
        /// When the target lies in the current sector, the point is the target object itself.
        /// Otherwise it is the chosen gate's position, key and destination name, and the flag
        /// passed after the name is true. A current sector id of zero or below yields None.
        /// </summary>
        public static NavigationTargetPoint Resolve(
            PlayerSessionStore session,
            RenderSnapshotStore render,
            Vector2 shipPosition)
        {
            if (render == null || render.CurrentSectorId <= 0 ||
                !TryResolveAddress(session, out NavigationTargetAddress address))
                return NavigationTargetPoint.None;
            if (!Targetable(session, address)) return NavigationTargetPoint.None;
            int current = render.CurrentSectorId;
            bool local = address.SectorId == current;
            Vector2 position;
            string key;
            string name;
            if (local)
            {
                if (!OnsiteProjectContext.TryFindPhysicalObject(
                        render, address.Key,
                        out RestorationObjectKindProto _, out uint _,
                        out position)) return NavigationTargetPoint.None;
                key = address.Key;
                name = ObjectName(session, render, address);
            }
            else if (TryFindGateOnPath(session, render, address.SectorId,
                                       out JumpGateSnapshot gate))
            {
                position = gate.Position;
                key = OnsiteProjectContext.GateWorldObjectKey(current, gate.Id);
                name = gate.DestinationName ?? string.Empty;
            }
            else return NavigationTargetPoint.None;
            // Both the position and the distance from ShownDistance are checked, so a non-finite
            // value from either one yields None.
            float distance = ShownDistance.Between(shipPosition, position);
            if (!Finite(position) || float.IsNaN(distance) ||
                float.IsInfinity(distance)) return NavigationTargetPoint.None;
            return new NavigationTargetPoint(address.Kind, position, key,
                                             name, !local, distance);
        }

        /// <summary>
        /// Resolve calls this only after TryResolveAddress has succeeded, so session and
        /// CurrentTarget are non-null here. A contract stays targetable until it has failed, and a
        /// project until it is completed.
        /// </summary>
        private static bool Targetable(PlayerSessionStore session,
                                       NavigationTargetAddress address)
        {
            if (address.Kind == NavigationTargetKind.Contract)
                return session.ActiveContract != null &&
                       session.ActiveContract.LifecycleState !=
                       ContractLifecycleStateProto.
                       ContractLifecycleStateFailed;
            RestorationProjectProto project = FindProject(
                session, session.CurrentTarget.ProjectId);
            return project != null && project.State !=
                   RestorationProjectStateProto.
                   RestorationProjectStateCompleted;
        }

        /// <summary>
        /// Tries three rules in order, and each one needs exactly one matching gate. First comes
        /// the gate named by the undock heading, if that heading was computed from this sector for
        /// the same target. Next comes the only working gate into the target sector, then the only
        /// working gate in the sector. For example, with two working gates that both lead
        /// elsewhere, rule two finds none and rule three finds two, so no gate is chosen.
        /// </summary>
        private static bool TryFindGateOnPath(
            PlayerSessionStore session, RenderSnapshotStore render,
            int targetSector, out JumpGateSnapshot gate)
        {
            gate = default(JumpGateSnapshot);
            UndockHeadingResultProto heading =
                session.UndockHeadingResult;
            CurrentTargetProto target = session.CurrentTarget;
            if (heading != null && heading.HasViaJumpPointId &&
                heading.SourceSectorId == render.CurrentSectorId &&
                heading.Target != null && heading.Target.Kind ==
                target.Kind && heading.Target.ProjectId ==
                target.ProjectId && heading.Target.ContractId ==
                target.ContractId && TrySingleGate(render, (g) =>
                    (int)g.Id == heading.ViaJumpPointId &&
                    heading.ViaJumpPointId > 0, out gate)) return true;
            if (TrySingleGate(render, (g) => Working(g) &&
                    g.DestinationSectorId == targetSector, out gate))
                return true;
            return TrySingleGate(render, Working, out gate);
        }

        /// <summary>
        /// Scans every gate instead of stopping at the first hit, so that duplicates are counted.
        /// On failure, gate may still hold the last match, so callers use it only when true is
        /// returned.
        /// </summary>
        private static bool TrySingleGate(
            RenderSnapshotStore render, Func<JumpGateSnapshot, bool> match,
            out JumpGateSnapshot gate)
        {
            gate = default(JumpGateSnapshot);
            int count = 0;
            foreach (JumpGateSnapshot item in render.PeekJumpGates())
            {
                if (!match(item)) continue;
                count++;
                gate = item;
            }
            return count == 1;
        }

        private static bool Working(JumpGateSnapshot gate)
        {
            return gate.IsActive && gate.Condition ==
                   ALRALOR.Shared.Config.GateCondition.operational;
        }

        private static string ObjectName(PlayerSessionStore session,
                                         RenderSnapshotStore render,
                                         NavigationTargetAddress address)
        {
            if (address.Kind == NavigationTargetKind.Project)
            {
                RestorationProjectProto project = FindProject(
                    session, session.CurrentTarget.ProjectId);
                return project == null ? string.Empty :
                    ProjectCardRow.DisplayName(project,
                                               session.WorldDirectory);
            }
            // A contract name comes from the station whose key, rebuilt with the current sector,
            // equals the address key. This matches because names are only asked for targets in the
            // current sector.
            foreach (StationSnapshot station in
                     render.PeekStationSnapshots())
                if (OnsiteProjectContext.StationWorldObjectKey(
                        render.CurrentSectorId, station.Id) ==
                    address.Key) return station.Name ?? string.Empty;
            return string.Empty;
        }

        /// <summary>
        /// Returns null when the id is absent or shared. For example, two entries with id 7 give
        /// null rather than either one.
        /// </summary>
        private static RestorationProjectProto FindProject(
            PlayerSessionStore session, int projectId)
        {
            RestorationProjectProto found = null;
            foreach (RestorationProjectProto project in
                     session.RestorationProjects)
                if (project.ProjectId == projectId)
                {
                    if (found != null) return null;
                    found = project;
                }
            return found;
        }

        private static bool Finite(Vector2 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
                   !float.IsNaN(value.y) && !float.IsInfinity(value.y);
        }
    }
}
