/*
 * Tags a snapshot object as an entity (0) or an asteroid (1).
 */
namespace ALRALOR.Server.Network;

internal enum SnapshotObjectKind
{
    Entity = 0,
    Asteroid = 1
}
