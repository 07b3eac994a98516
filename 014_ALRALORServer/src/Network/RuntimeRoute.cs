namespace ALRALOR.Server.Network;

using ALRALOR.Server;
using ALRALOR.Shared.Math;

/// Resolved gameplay route from the authoritative matrix router.
internal sealed record RuntimeRoute(
    double DistanceMeters,
    Vector2? FirstExit,
    IReadOnlyList<GalaxyEdge> Edges);
