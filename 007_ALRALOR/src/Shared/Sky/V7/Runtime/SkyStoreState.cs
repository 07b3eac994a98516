/*
 * Byte-backed store state; Disabled has value zero and is the default.
 */
namespace ALRALOR.Shared.Sky.V7.Runtime;

public enum SkyStoreState : byte { Disabled, NotSupported, Enabled, ContextLost }
