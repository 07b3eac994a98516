/*
 * Four outbound kinds, numbered in declared order, with Control at 0 and FieldCheckpoint at 3.
 */
namespace ALRALOR.Server.Network;

public enum OutboundKind
{
    Control,
    SessionSnapshot,
    Snapshot,
    FieldCheckpoint
}
