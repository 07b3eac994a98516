using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Server.Config;

/// <summary>Наблюдаемый отказ обязательного боевого профиля; случайный fallback запрещён.</summary>
public sealed class F2ActivationException : Exception
{
    /// <summary>
    /// Every message gets an "F2: " prefix so failures of this profile can be told apart in logs.
    /// </summary>
    public F2ActivationException(string message, Exception? inner = null) : base(("F2: " + message), inner) { }
}

/// <summary>
/// Явный серверный выбор обязательного боевого профиля F2.
/// </summary>
public sealed class F2ActivationConfig
{
    /// <summary>
    /// The schema version string is compared exactly as written in the config.
    /// </summary>
    public const string SupportedSchemaVersion = "f2-activation/1";

    /// <summary>Обязательный профиль выбран явно.</summary>
    public bool Enabled { get; init; }

    /// <summary>Версия профильного контракта.</summary>
    public uint Protocol { get; init; }

    /// <summary>
    /// Empty is the default value, not a real digest.
    /// </summary>
    public string ProfileManifestSha256 { get; init; } = string.Empty;

    public string ServiceCatalogSha256 { get; init; } = string.Empty;

    /// <summary>
    /// Локальная среда governor'а.
    /// </summary>
    public GovernorEnvironmentV03 Environment { get; init; } = new();

    public string EnvironmentSource { get; init; } = string.Empty;
}
