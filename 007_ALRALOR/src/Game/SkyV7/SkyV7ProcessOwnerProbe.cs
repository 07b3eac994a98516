/*
 * Identifies a process by its id together with its UTC start time in ticks, so a reused id reads
 * as Dead. TryCurrent returns false with zeros when either value is unavailable or not positive.
 */
using System;
using System.Diagnostics;
namespace ALRALOR.Game.SkyV7
{
    public sealed class SkyV7ProcessOwnerProbe : ISkyV7OwnerProbe
    {
        public bool TryCurrent(out int processId, out long startTicks)
        { try { using (var process = Process.GetCurrentProcess()) { processId = process.Id; startTicks = process.StartTime.ToUniversalTime().Ticks; } if (processId > 0 && startTicks > 0) return true; } catch (Exception) { } processId = 0; startTicks = 0; return false; }
        public SkyV7OwnerState Check(int processId, long startTicks)
        {
            Process process;
            // GetProcessById throws ArgumentException when no such process runs, meaning Dead; any
            // other failure is Unknown.
            try { process = Process.GetProcessById(processId); } catch (ArgumentException) { return SkyV7OwnerState.Dead; } catch (Exception) { return SkyV7OwnerState.Unknown; }
            using (process) { try { return process.StartTime.ToUniversalTime().Ticks == startTicks ? SkyV7OwnerState.Alive : SkyV7OwnerState.Dead; } catch (Exception) { return SkyV7OwnerState.Unknown; } }
        }
    }
}
