/*
 * Holds the settings an F2 game adapter is built from: runtime store, a copied governor
 * environment, requested governor mode, optional fleet-profile and descriptor-package resolvers, a
 * service catalog, and whether the world runs under Qualification or Runtime profile use. The
 * constructor checks its inputs eagerly and throws on a missing store, a non-finite environment,
 * an empty mode or any other profile use. FromCatalog builds the fleet resolver around a profile
 * catalog: ships without an F2 node are resolved by preset, revision and hull, while ships with
 * one are resolved exactly, including their stored profile id and revision.
 * F2ShipDescriptorPackage pairs a profile's raw bytes with their SHA-256 digest and module id
 * order.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Shared.PowerThermal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.ECS;

/// <summary>Пакет профиля корабля: байты профиля и их sha256 для сверки.</summary>
public sealed class F2ShipDescriptorPackage
{
    public F2ShipDescriptorPackage(
        string profileId,
        string revision,
        byte[] bytes,
        F2ProfileUse use,
        string[] moduleIds)
    {
        // Null or empty ids are rejected with an ArgumentException naming the parameter.
        ProfileId = !string.IsNullOrEmpty(profileId)
            ? profileId
            : throw new ArgumentException("profileId", nameof(profileId));
        Revision = !string.IsNullOrEmpty(revision)
            ? revision
            : throw new ArgumentException("revision", nameof(revision));
        Bytes = bytes ?? throw new ArgumentNullException(nameof(bytes));
        ModuleIds = moduleIds ?? throw new ArgumentNullException(nameof(moduleIds));
        // The digest is computed once, here. Bytes refers to the same array the caller passed, so
        // the digest describes its contents at construction time.
        using var sha = System.Security.Cryptography.SHA256.Create();
        Sha256 = sha.ComputeHash(bytes);
        Use = use;
    }
    public string ProfileId { get; }
    public string Revision { get; }
    public byte[] Bytes { get; }
    public byte[] Sha256 { get; }
    public F2ProfileUse Use { get; }
    /// <summary>Индексы модулей в профиле соответствуют индексам в этом массиве.</summary>
    public string[] ModuleIds { get; }
    /// <summary>
    /// Returns -1 for an unknown id and the first index if an id repeats.
    /// </summary>
    public int IndexOf(string moduleId) => Array.IndexOf(ModuleIds, moduleId);
    /// <summary>
    /// Matches only when length and every byte are equal.
    /// </summary>
    public bool ShaEquals(ReadOnlySpan<byte> sha) => sha.SequenceEqual(Sha256);
}

public sealed class F2GameAdapterOptions
{
    /// <summary>
    /// Profiles supplied at construction, kept as copies made through GovernorSchemaV03.Copy.
    /// </summary>
    private readonly GovernorProfileV03[] environmentProfiles;

    public F2GameAdapterOptions(
        F2ShipRuntimeStore store,
        GovernorEnvironmentV03 environment,
        string requestedMode,
        Func<ALRALOR.Shared.Personal.OwnedShipData, F2FleetShipSource>? fleetProfiles = null,
        Func<F2FlightProfile, F2ShipDescriptorPackage>? packageSource = null,
        ALRALOR.Shared.Config.F2StationServiceCatalog? serviceCatalog = null,
        F2ProfileUse profileUse = F2ProfileUse.Qualification,
        IEnumerable<GovernorProfileV03>? environmentProfiles = null)
    {
        // Persistence and any other value are refused; only Qualification and Runtime can back a
        // world.
        if (profileUse != F2ProfileUse.Qualification && profileUse != F2ProfileUse.Runtime)
            throw new System.ArgumentException(
                "Разрешение мира — Qualification или Runtime.", nameof(profileUse));
        ServiceCatalog = serviceCatalog;
        ProfileUse = profileUse;
        Store = store ?? throw new ArgumentNullException(nameof(store));
        // The environment must be non-null, and temperature, heating and cooling must all be
        // finite, rejecting NaN and infinities.
        if (environment == null
            || !double.IsFinite(environment.temperatureK)
            || !double.IsFinite(environment.externalHeatingW)
            || !double.IsFinite(environment.externalCoolingW))
            throw new ArgumentException(
                "Среда F2 обязана быть явной и конечной.", nameof(environment));
        if (System.String.IsNullOrEmpty(requestedMode))
            throw new ArgumentException("Режим governor обязан быть явным.", nameof(requestedMode));
        // Stored as a new instance, so later changes to the argument do not reach Environment.
        Environment = new GovernorEnvironmentV03
        {
            temperatureK = environment.temperatureK,
            externalHeatingW = environment.externalHeatingW,
            externalCoolingW = environment.externalCoolingW
        };
        RequestedMode = requestedMode;
        FleetProfiles = fleetProfiles;
        PackageSource = packageSource;
        // Null becomes an empty array, and the input is enumerated once here rather than on each
        // read.
        this.environmentProfiles = environmentProfiles == null
            ? System.Array.Empty<GovernorProfileV03>()
            : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                environmentProfiles, p => GovernorSchemaV03.Copy(p)));
    }

    /// <summary>Собирает production-адаптер из каталога и явного профиля камер внешней тепловой среды.</summary>
    public static F2GameAdapterOptions FromCatalog(
        F2ShipRuntimeStore store,
        F2ShipProfileCatalog catalog,
        F2ProfileUse use,
        GovernorEnvironmentV03 environment,
        string requestedMode,
        Func<F2FlightProfile, F2ShipDescriptorPackage> descriptorSource,
        ALRALOR.Shared.Config.F2StationServiceCatalog? serviceCatalog = null)
        => catalog == null
            ? throw new ArgumentNullException(nameof(catalog))
            : descriptorSource == null
            ? throw new ArgumentNullException(nameof(descriptorSource))
            : use != F2ProfileUse.Runtime && use != F2ProfileUse.Qualification
            ? throw new F2FlightRefusalException(
                "PROFILE_USE_FORBIDDEN", "для admission требуется явный Runtime или Qualification")
            : new F2GameAdapterOptions(
                store,
                environment,
                requestedMode,
                ship => F2FleetShipSource.From(
                    ship.F2 == null
                        ? catalog.Resolve(ship.PresetId, ship.PresetRevision, ship.HullId, use)
                        : catalog.ResolveExact(
                            ship.PresetId, ship.PresetRevision, ship.HullId,
                            ship.F2.ProfileId, ship.F2.ProfileRevision, use)),
                descriptorSource,
                serviceCatalog,
                use,
                catalog.EnvironmentProfiles());

    public F2ShipRuntimeStore Store { get; }
    public GovernorEnvironmentV03 Environment { get; }
    public string RequestedMode { get; }
    /// <summary>Разрешитель профиля корабля флота; null — флот не засевается.</summary>
    public Func<ALRALOR.Shared.Personal.OwnedShipData, F2FleetShipSource>? FleetProfiles { get; }
    /// <summary>Источник пакета корабля для сверки; может отсутствовать, как и FleetProfiles.</summary>
    public Func<F2FlightProfile, F2ShipDescriptorPackage>? PackageSource { get; }
    /// <summary>Каталог сервисных профилей этого мира.</summary>
    public ALRALOR.Shared.Config.F2StationServiceCatalog? ServiceCatalog { get; }
    /// <summary>Разрешение мира: Qualification локальная песочница, Runtime боевой wire.</summary>
    public F2ProfileUse ProfileUse { get; }
    /// <summary>
    /// Yields the constructor-supplied profiles first, then the store's profiles. The store is read
    /// lazily on each enumeration, so it reflects the store's state at that time.
    /// </summary>
    internal IEnumerable<GovernorProfileV03> EnvironmentProfiles
    {
        get
        {
            foreach (var profile in environmentProfiles)
                yield return profile;
            foreach (var profile in Store.EnvironmentProfiles)
                yield return profile;
        }
    }
}
