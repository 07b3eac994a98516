/*
 * F2 ingest result flags, which can be combined, and readout states.
 */
using System;

namespace ALRALOR.Network.F2
{
    /// <summary>
    /// Flight and Readout are single bits, so Flight | Readout is 3 and None is 0.
    /// </summary>
    [Flags]
    public enum F2IngestResult
    {
        None = 0,
        Flight = 1,
        Readout = 2,
    }

    public enum F2ReadoutState
    {
        Legacy = 0,
        Waiting = 1,
        Ready = 2,
        Stale = 3,
    }
}
