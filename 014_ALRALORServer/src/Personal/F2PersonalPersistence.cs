namespace ALRALOR.Server.Personal;

using System;
using ALRALOR.Server.Config;
using ALRALOR.Shared.PowerThermal.Flight;

/// <summary>
/// F2-часть файла состояния приватного мира: каталог профилей, по которому проверяются узлы
/// f2 сохранения, и создание стартовых checkpoint'ов новых бортов.
/// </summary>
public sealed class F2PersonalPersistence
{
    private readonly Func<long> _nowUnixMs;

    public F2PersonalPersistence(F2ShipProfileCatalog catalog, F2ProfileUse use, Func<long> nowUnixMs)
    {
        Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        Use = use;
        _nowUnixMs = nowUnixMs ?? throw new ArgumentNullException(nameof(nowUnixMs));
    }

    public F2ShipProfileCatalog Catalog { get; }

    public F2ProfileUse Use { get; }

    /// <summary>Только проверка сохранений: checkpoint'ы новых бортов не создаются.</summary>
    public bool CanInitialize => Use != F2ProfileUse.Persistence;

    public long NowUnixMs() => _nowUnixMs();

    /// <summary>Проверка сохранений по каталогу профилей пакета контента.</summary>
    public static F2PersonalPersistence ForValidation(WorldContentRoot root)
    {
        F2PersonalPersistence persistence = new(
            F2ShipProfileLoader.LoadFromDirectory(F2ShipProfileLoader.DefaultDirectory(root), root),
            F2ProfileUse.Persistence,
            () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        return persistence;
    }

    /// <summary>Стартовый checkpoint борта из заводского профиля.</summary>
    public F2ShipCheckpointV1 Initialize(F2ShipProfilePackage package, string shipInstanceId, bool docked, long nowUnixMs)
    {
        if (!CanInitialize)
            throw new InvalidOperationException("F2-персистентность проверки не создаёт checkpoint'ы.");
        return F2ShipCheckpointInitializer.Create(package, shipInstanceId, docked, nowUnixMs);
    }

    /// <summary>
    /// Разбор файла состояния; узлы f2, которые каталог этой сборки не подтверждает,
    /// приходят как <see cref="F2SaveUnverifiableException"/>.
    /// </summary>
    public static PersonalWorldStateDocument ParseSave(byte[] bytes, LoadedGalaxy galaxy, Action<string>? warning, F2PersonalPersistence? f2)
        => PersonalStateReader.Parse(bytes, galaxy, warning, f2);

    /// <summary>Точный профиль, записанный в узле f2 борта.</summary>
    public static F2ShipProfilePackage PersistenceProfile(F2PersonalPersistence? f2, string presetId, int presetRevision,
        string hullId, string profileId, string profileRevision)
    {
        if (f2 is null)
            throw new F2ProfileUnavailableException(
                $"профиль {profileId}@{profileRevision}: F2 в этой сборке не включён, узел f2 не проверяется", null);
        try
        {
            return f2.Catalog.ResolveExact(presetId, presetRevision, hullId, profileId, profileRevision, F2ProfileUse.Persistence);
        }
        catch (F2FlightRefusalException exception)
        {
            throw new F2ProfileUnavailableException(
                $"профиль {profileId}@{profileRevision} борта {hullId} недоступен: {exception.Message}", exception);
        }
    }
}
