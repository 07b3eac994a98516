/*
 * Four outcomes, with Continue at 0 and therefore the enum's default value.
 */
namespace ALRALOR.Server.Network;

internal enum WebSocketAssemblyVerdict
{
    Continue,
    MessageReady,
    MessageTooBig,
    TooManyChunks
}
