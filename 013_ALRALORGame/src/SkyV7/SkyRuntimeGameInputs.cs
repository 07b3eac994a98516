/*
 * Builds a sector topology of outbound jump gates with their distances from the ship, and works
 * out which destination sector the player has targeted. TryTopology turns each gate in the render
 * snapshot into a SkyGate, and can keep only the nearest gate per destination. SelectedDestination
 * takes a manual gate selection first; otherwise it falls back to a navigation target routed via a
 * gate. It then maps that gate key back to a destination through the current sector's gates.
 */
using System.Collections.Generic;
using ALRALOR.Network.Project;
using UnityEngine;
using ALRALOR.Network.Session;
using ALRALOR.Network.World;
using ALRALOR.Shared.Sky.V7.Cells;

namespace ALRALOR.Game.SkyV7
{
    public static class SkyRuntimeGameInputs
    {
        public static bool TryTopology(RenderSnapshotStore world, Vector2 ship, out SectorTopology topology, bool mergeGatesToSameDestination = false)
        {
            topology = null;
            // Fails when no sector is current or when the gate set was captured for a different
            // sector, so stale gates never enter the topology.
            if (world == null || world.CurrentSectorId <= 0 || world.JumpGateSetSectorId != world.CurrentSectorId) return false;
            var gates = new List<SkyGate>();
            foreach (JumpGateSnapshot g in world.PeekJumpGates())
            {
                // Skips gates with no valid destination and gates that lead back into the current
                // sector.
                if (g.DestinationSectorId <= 0 || g.DestinationSectorId == world.CurrentSectorId) continue;
                float distance = (g.Position - ship).magnitude;
                // A single non-finite distance rejects the whole topology, and topology stays
                // null.
                if (float.IsNaN(distance) || float.IsInfinity(distance)) return false;
                var candidate = new SkyGate(g.DestinationSectorId, distance);
                // With merging, gates to sector 5 at distances 30 and 12 collapse to one entry
                // with distance 12, kept at the first gate's list position.
                int existing = mergeGatesToSameDestination ? gates.FindIndex(item => item.DestinationSector == candidate.DestinationSector) : -1;
                if (existing < 0) gates.Add(candidate);
                else if (distance < gates[existing].Distance) gates[existing] = candidate;
            }
            topology = new SectorTopology(world.CurrentSectorId, gates);
            return true;
        }

        public static int SelectedDestination(PlayerSessionStore session, RenderSnapshotStore world, Vector2 ship, WorldObjectSelectionSnapshot selection)
            => SelectedDestination(session, world, ship, selection, out _);

        internal static int SelectedDestination(
            PlayerSessionStore session,
            RenderSnapshotStore world,
            Vector2 ship,
            WorldObjectSelectionSnapshot selection,
            out bool manualGate)
        {
            manualGate = false;
            if (world == null) return -1;
            string selected = selection.HasSelection
                && selection.IsManual
                && selection.Kind == WorldObjectSelectionKind.Gate
                ? selection.WorldObjectKey : string.Empty;
            // Only a key taken from the manual selection counts as manual; a navigation fallback
            // leaves it false.
            bool manual = selected.Length > 0;
            if (selected.Length == 0)
            {
                NavigationTargetPoint point = NavigationTargetCalculator.Resolve(session, world, ship);
                if (point.HasPoint && point.ViaGate) selected = point.Key;
            }
            if (selected.Length == 0) return -1;
            foreach (JumpGateSnapshot g in world.PeekJumpGates())
            {
                // Gates are matched by the key built from the current sector and gate id, which is
                // the same key form a selection carries.
                if (OnsiteProjectContext.GateWorldObjectKey(world.CurrentSectorId, g.Id) == selected)
                {
                    manualGate = manual;
                    return g.DestinationSectorId;
                }
            }
            // No matching gate gives -1, and manualGate stays false.
            return -1;
        }
    }
}
