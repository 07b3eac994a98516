/*
 * Names the four contract request kinds, numbered from 0 (Accept) to 3 (Close).
 */
namespace ALRALOR.Server.Network;

public enum ContractRequestKind
{
    Accept,
    Abandon,
    Deliver,
    Close
}
