/*
 * Declares one selection method that turns a context, an observer entity, a tick, a location and a
 * sequence lookup into a read-only list of visible snapshot objects.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS;

namespace ALRALOR.Server.Network;

internal interface IVisibleSnapshotSource
{
    IReadOnlyList<VisibleSnapshotObject> Select(
        GameContext context,
        GameEntity observer,
        ulong tick,
        LocationConfig location,
        Func<int, ulong> lastProcessedSequence);
}
