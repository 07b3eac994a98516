/*
 * Test fixture that builds the real F2 station service catalog from on-disk config and hands tests
 * ready-made quote inputs. The constructor fills the global ship catalog and preset registries,
 * loads the profile package and galaxy, builds the catalog context, and then loads the catalog
 * bytes together with their SHA-256. CatalogWith and CatalogWithRevision re-parse a text-edited
 * copy of the same snapshot against the same context. Checkpoint and Input produce the per-test
 * ship state and the quote request. Reset clears the global registries that the constructor
 * filled.
 */
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Ships;

namespace ALRALOR.Shared.Tests.Services;

// Фабрика каталога услуг Ф2 для тестов:
//   F1 данные + галактика + пакет профилей
//     + диск-каталог услуг → F2StationServiceCatalogContext
//   через F2StationServiceCatalogLoader.Context.
//
// Станции: Aurora (1/1), Tiangong (1/2), ProfitShare (1/3).
internal sealed class F2ServiceFixture
{
    // Якорь времени для инициализатора чекпойнтов.
    public const long Now = 1_761_600_000_000;

    public static readonly StationAddress Aurora = new(1, 1);
    public static readonly StationAddress Tiangong = new(1, 2);
    public static readonly StationAddress ProfitShare = new(1, 3);

    /// <summary>
    /// Package set for the Qualification profile use; Context is built from it and the galaxy
    /// sectors.
    /// </summary>
    public F2ShipProfileCatalog Profiles { get; }
    public F2StationServiceCatalogContext Context { get; }
    public F2StationServiceCatalog Catalog { get; }
    public string CatalogText { get; }

    public F2ServiceFixture()
    {
        // Данные настоящие (с диска): F1-классы → пресеты → пакет профилей
        // → галактика → каталог услуг.
        ShipCatalogLoader.LoadDirectory(WorldContentTestSetup.DiscoveryRoot);
        FixedShipPresetLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "ship-presets", "f1.json"));
        Profiles = F2ShipProfileLoader.LoadFromDirectory(F2ShipProfileLoader.DefaultDirectory());
        var galaxy = GalaxyConfigLoader.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "configs", "galaxy", "nachalo.json"));
        Context = F2StationServiceCatalogLoader.Context(galaxy.Sectors, Profiles, F2ProfileUse.Qualification);
        var bytes = File.ReadAllBytes(F2StationServiceCatalogLoader.DefaultPath());
        // Kept as text so the variant builders can patch JSON fragments without reading the disk
        // again.
        CatalogText = new System.Text.UTF8Encoding(false).GetString(bytes);
        // The digest passed in is computed from the same bytes that are being parsed.
        Catalog = F2StationServiceCatalog.Load(bytes, F2ShipProfileCatalog.Sha256(bytes), F2ProfileUse.Qualification, Context);
    }

    public static void Reset()
    {
        // Both registries are static and were filled by the constructor, so tests call this to
        // avoid leaking loaded classes and presets into other tests.
        ShipCatalog.Reset();
        FixedShipPresets.Reset();
    }

    // Каталог с заменённым округлением/режимом частичной покупки (тот же
    // снимок).
    public F2StationServiceCatalog CatalogWith(F2PriceRounding rounding, F2PartialPurchase partial)
    {
        // Replace only matches these exact fragments with this spacing. If the file spells them
        // differently, nothing changes and the catalog stays as on disk. CeilTo10 maps to
        // "ceil-to-10", and any other rounding maps to "ceil-per-operation". FullOnly maps to
        // "full-only", and any other mode maps to "max-affordable".
        var text = CatalogText
            .Replace("\"rounding\": \"ceil-per-operation\"", $"\"rounding\": \"{(rounding == F2PriceRounding.CeilTo10 ? "ceil-to-10" : "ceil-per-operation")}\"")
            .Replace("\"partial\": \"max-affordable\"", $"\"partial\": \"{(partial == F2PartialPurchase.FullOnly ? "full-only" : "max-affordable")}\"");
        // Parse is given a tree rather than bytes, so no digest is attached to this variant.
        return F2StationServiceCatalog.Parse(F2JsonTree.Parse(text), F2ProfileUse.Qualification, Context);
    }

    public F2StationServiceCatalog CatalogWithRevision(string revision)
    {
        // Only takes effect while the disk catalog still carries revision "q5-candidate.1".
        var text = CatalogText.Replace("\"catalogRevision\": \"q5-candidate.1\"", $"\"catalogRevision\": \"{revision}\"");
        return F2StationServiceCatalog.Parse(F2JsonTree.Parse(text), F2ProfileUse.Qualification, Context);
    }

    /// <summary>
    /// Single throws if the hull is missing from the context or appears more than once.
    /// </summary>
    public F2ShipProfilePackage Package(string hullId) => Context.Profiles.Single(p => p.HullId == hullId);

    public F2ShipProfilePackage Pony => Package("diesel_pony");
    public F2ShipProfilePackage Mir => Package("severin_mir");
    public F2ShipProfilePackage Sputnik => Package("strizh");

    // Свежий чекпойнт пакета с необязательными правками топлива, заряда и
    // состояния модулей; проверяется по профилю полёта.
    public static F2ShipCheckpointV1 Checkpoint(
        F2ShipProfilePackage package,
        string instanceId,
        double? fuelKg = null,
        double? chargeJ = null,
        IReadOnlyDictionary<string, double>? moduleR = null)
    {
        var checkpoint = F2ShipCheckpointInitializer.Create(package, instanceId, true, Now);
        // Fuel overrides only the first resource-mass entry.
        if (fuelKg is { } fuel) checkpoint.Governor.resourceMassKg[0].massKg = fuel;
        if (chargeJ is { } charge) checkpoint.Governor.electricalChargeJ = charge;
        if (moduleR is not null)
        {
            foreach (var (moduleId, r) in moduleR)
                checkpoint.Durability.Module(moduleId).R = r;
            // Re-projects the governor after the module R edits, so the governor reflects the
            // changed durability.
            checkpoint.Governor = F2ModuleDurability.Project(checkpoint.Durability, checkpoint.Governor);
        }
        // Runs after all overrides, so an override that breaks the flight profile surfaces here
        // rather than inside the quote under test.
        checkpoint.Validate(package.Flight);
        return checkpoint;
    }

    public F2ServiceQuoteInput Input(
        F2ShipProfilePackage package,
        StationAddress station,
        F2ServiceKind kind,
        F2ShipCheckpointV1 checkpoint,
        long freeCredits,
        ulong operationNumber = 1,
        float health = 900f,
        float maxHealth = 900f,
        IReadOnlyList<string>? items = null,
        F2StationServiceCatalog? catalog = null,
        string instanceId = "pilot:primary:19",
        ulong controlVersion = 3)
    {
        // Station and ship class are resolved through whichever catalog is used, so a variant
        // catalog affects them as well.
        catalog ??= Catalog;
        return new F2ServiceQuoteInput
        {
            Catalog = catalog,
            Station = catalog.Resolve(station),
            Profile = package.Flight,
            ShipClass = catalog.ShipClass(package.HullId),
            Checkpoint = checkpoint,
            Health = health,
            MaxHealth = maxHealth,
            FreeCredits = freeCredits,
            OperationNumber = operationNumber,
            Kind = kind,
            RepairItems = items ?? Array.Empty<string>(),
            SectorId = station.SectorId,
            StationId = station.StationId,
            ShipInstanceId = instanceId,
            ControlVersion = controlVersion,
        };
    }
}
