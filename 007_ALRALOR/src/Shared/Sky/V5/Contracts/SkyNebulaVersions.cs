/*
 * One generator tag; it is a const, so referencing assemblies embed it at build time.
 */
using System.Text.Json.Serialization;

namespace ALRALOR.Shared.Sky.V5.Contracts;

public static class SkyNebulaVersions
{
    public const string Generator = "sky-nebula-lookdev-v2-cs-5";
}
