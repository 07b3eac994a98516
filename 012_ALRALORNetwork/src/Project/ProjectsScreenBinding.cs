/*
 * Collects the session and render state the projects screen needs, including a map from sector id
 * to display name.
 */
using ALRALOR.Network.Session;
using ALRALOR.Network.Station;
using ALRALOR.Network.World;
using ALRALOR.Shared.Proto;
using System.Collections.Generic;

namespace ALRALOR.Network.Project
{
    public static class ProjectsScreenBinding
    {
        public static ProjectsScreenInput BuildInput(PlayerSessionStore session, RenderSnapshotStore render)
        {
            var names = new Dictionary<int, string>();
            // Sector ids above int.MaxValue are skipped so the cast to int is exact. When several
            // names exist for one id, the last one resolved wins.
            if (session?.WorldDirectory != null) foreach (var sector in session.WorldDirectory.Sectors) if (sector.SectorId <= int.MaxValue) { var name = StationAddressDirectory.ResolveSectorName(session.WorldDirectory, (int)sector.SectorId); if (!string.IsNullOrEmpty(name)) names[(int)sector.SectorId] = name; }
            // Used only without a world directory. The current sector name and gate destination
            // names fill in, and the first name stored for an id is kept.
            if (render != null && session?.WorldDirectory == null) { if (render.CurrentSectorId>0&&!string.IsNullOrEmpty(render.CurrentSectorName)&&!names.ContainsKey(render.CurrentSectorId))names[render.CurrentSectorId]=render.CurrentSectorName;foreach(var gate in render.PeekJumpGates())if(gate.DestinationSectorId>0&&!string.IsNullOrEmpty(gate.DestinationName)&&!names.ContainsKey(gate.DestinationSectorId))names[gate.DestinationSectorId]=gate.DestinationName; }
            // Unlike FreeCredits, the reserve is subtracted without checks. A negative result is
            // clamped to zero by the ProjectsScreenInput constructor.
            return new ProjectsScreenInput(session?.HasReceivedSnapshot ?? false, session?.RestorationProjects, session?.CurrentProjectId ?? 0, session == null ? 0 : session.Wallet.CreditsBalance - session.Wallet.CreditsReservedDeposit, session?.CurrentTarget, names, session?.WorldDirectory);
        }
    }
}
