/*
 * Byte-backed authoring source and quality profile enums; zero names no member.
 */
namespace ALRALOR.Shared.Sky.V5.Adapters;

public enum SkyAuthoringSourceKind : byte
{
    WorldComposer = 1,
    Manual = 2
}

public enum SkyQualityProfile : byte
{
    WebGLLight = 1,
    StandaloneFull = 2
}
