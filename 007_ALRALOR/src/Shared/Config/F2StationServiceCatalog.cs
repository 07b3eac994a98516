/*
 * Turns a hash-pinned JSON catalog into a read-only lookup of service tariffs, purchase policy,
 * per-station service offers, hull shipyard tiers, per-profile repair bases and an insurance fuel
 * floor. Load checks the byte hash and then calls Parse, which walks the tree in a fixed order:
 * fuel tariffs come first because stations name fuel species, and hull classes and repair bases
 * are checked against the supplied context. Every object is passed through Closed, which refuses
 * unknown keys and missing or null required ones. Parse runs in two modes: runtime mode keeps
 * integers within [min, MaxInteger] and reads wear from the flight profile, while definition mode
 * allows any long and reads declared durability.
 */
using System.Text.Json;
using ALRALOR.Shared.ECS.Components;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Shared.Config
{
    using Math = System.Math;
    /// <summary>
    /// F2 station/service/repair catalog: tariffs for fuel, charging and repair, purchase policy, the
    /// per-station service offers, the hull shipyard-tier table, the module→instance repair basis per
    /// ship profile, and the insurance fuel floor.
    /// Any deviation, unknown field, duplicate entry, unknown enum, fractional value or string number is a
    /// startup failure — never partial defaults.
    /// </summary>
    public sealed class F2StationServiceCatalog
    {
        /// <summary>Only admitted schema version.</summary>
        public const string SupportedSchemaVersion = "f2-station-services/1";
        /// <summary>Refusal code for every malformed-catalog reason.</summary>
        public const string RefusalCode = "INVALID_SERVICE_CATALOG";
        /// <summary>Upper bound for tariff and fraction integers at runtime.</summary>
        public const long MaxInteger = 1_000_000_000L;

        /// <summary>
        /// Keyed by (sector, station) address; only stations in loaded sectors are stored, so
        /// Resolve returns null for stations of skipped sectors as well as for stations that are
        /// not listed.
        /// </summary>
        private readonly Dictionary<StationAddress, F2StationServiceEntry> stations = new();
        private readonly Dictionary<string, F2ShipServiceClass> classes = new(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the exact (profile id, revision) pair, so two revisions of one profile are
        /// stored and looked up separately.
        /// </summary>
        private readonly Dictionary<(string ProfileId, string Revision), F2RepairBasis> bases = new();
        /// <summary>
        /// Keyed ordinally by species name; station entries can only name species that have a key
        /// here.
        /// </summary>
        private readonly Dictionary<string, F2ServiceTariff> fuel = new(StringComparer.Ordinal);

        /// <summary>
        /// Instances come only from Parse, which fills every field before returning, so callers
        /// never see a partly built catalog.
        /// </summary>
        private F2StationServiceCatalog() { }

        /// <summary>Authority the catalog was loaded under.</summary>
        public F2ProfileUse Use { get; private set; }
        /// <summary>Catalog revision token.</summary>
        public string CatalogRevision { get; private set; } = string.Empty;
        /// <summary>Status the catalog was admitted with.</summary>
        public string Status { get; private set; } = string.Empty;
        /// <summary>Source package version from the catalog's `source` block.</summary>
        public string SourcePackageVersion { get; private set; } = string.Empty;
        /// <summary>Source package commit from the catalog's `source` block.</summary>
        public string SourceCommit { get; private set; } = string.Empty;
        /// <summary>SHA-256 of the exact catalog bytes.</summary>
        public string Sha256 { get; private set; } = string.Empty;

        /// <summary>Charging tariff, per MJ.</summary>
        public F2ServiceTariff ChargeTariff { get; private set; }
        /// <summary>Repair tariff, per kg.</summary>
        public F2ServiceTariff RepairTariff { get; private set; }
        /// <summary>Price rounding policy.</summary>
        public F2PriceRounding Rounding { get; private set; }
        /// <summary>Partial purchase policy.</summary>
        public F2PartialPurchase Partial { get; private set; }
        /// <summary>Insurance replacement fuel floor (numerator).</summary>
        public long FuelFloorNum { get; private set; }
        /// <summary>Insurance replacement fuel floor (denominator).</summary>
        public long FuelFloorDen { get; private set; }

        /// <summary>Number of stations offering service.</summary>
        public int StationCount => stations.Count;

        /// <summary>
        /// Both helpers return the exception rather than throwing it, so call sites write `throw
        /// Refuse(...)` and the compiler sees the throw; this overload tags the message with the
        /// generic RefusalCode.
        /// </summary>
        static F2FlightRefusalException Refuse(string message) => new(RefusalCode, message);
        static F2FlightRefusalException Refuse(string code, string message) => new(code, message);

        /// <summary>Service offer of the addressed station, or null when the station offers none.</summary>
        public F2StationServiceEntry Resolve(StationAddress address) => stations.TryGetValue(address, out F2StationServiceEntry entry) ? entry : null;

        /// <summary>All stations in deterministic (sector, station) order.</summary>
        public IEnumerable<F2StationServiceEntry> AllStations() => stations.Values.OrderBy(e => e.Address.SectorId).ThenBy(e => e.Address.StationId);

        /// <summary>Shipyard-tier class of one hull, or null for an unknown hull.</summary>
        public F2ShipServiceClass ShipClass(string hullId) => hullId is not null && classes.TryGetValue(hullId, out F2ShipServiceClass shipClass) ? shipClass : null;

        /// <summary>
        /// Repair basis of the exact (profile, revision), or null — no other revision of the same
        /// profile is substituted.
        /// </summary>
        public F2RepairBasis RepairBasis(string profileId, string profileRevision) => profileId is not null && profileRevision is not null && bases.TryGetValue((profileId, profileRevision), out F2RepairBasis basis) ? basis : null;

        /// <summary>Fuel tariff of one species, or null.</summary>
        public F2ServiceTariff FuelTariff(string species) => species is not null && fuel.TryGetValue(species, out F2ServiceTariff tariff) ? tariff : null;

        /// <summary>Loads the bytes under the pinned SHA-256, then parses them. Refuses on any mismatch.</summary>
        /// <param name="bytes">Exact catalog bytes.</param>
        /// <param name="expectedSha256">Pinned SHA-256 of the catalog bytes.</param>
        /// <param name="use">Authority the caller loads the catalog under.</param>
        /// <param name="context">Sources the catalog resolves against.</param>
        /// <returns>Validated catalog with its SHA-256 bound.</returns>
        public static F2StationServiceCatalog Load(byte[] bytes, string expectedSha256, F2ProfileUse use, F2StationServiceCatalogContext context)
        {
            // The hash is computed over the raw bytes before any decoding, so an encoding
            // difference changes the hash and is refused here rather than during parsing.
            if (bytes == null) throw new ArgumentNullException(nameof(bytes));
            string actual = F2ShipProfileCatalog.Sha256(bytes);
            // The expected hash is trimmed and lower-cased before an ordinal comparison; a null,
            // empty or blank pin is refused the same way as a mismatch.
            if (string.IsNullOrWhiteSpace(expectedSha256) || !string.Equals(actual, expectedSha256.Trim().ToLowerInvariant(), StringComparison.Ordinal)) throw Refuse("SERVICE_CATALOG_HASH_MISMATCH", "sha256 каталога услуг " + actual + " ≠ закреплённому " + expectedSha256);
            F2StationServiceCatalog catalog = Parse(F2JsonTree.Parse(ConfigUtf8.Decode(bytes, "каталог услуг F2")), use, context);
            // Only Load sets Sha256, so a catalog built through the public Parse overload keeps
            // Sha256 empty.
            catalog.Sha256 = actual;
            return catalog;
        }

        /// <summary>Parses an already-decoded JSON tree without a hash check.</summary>
        /// <param name="raw">Decoded JSON tree.</param>
        /// <param name="use">Authority the tree is parsed under.</param>
        /// <param name="context">Sources the tree resolves against.</param>
        public static F2StationServiceCatalog Parse(object raw, F2ProfileUse use, F2StationServiceCatalogContext context) => Parse(raw, use, context, runtime: true);

        /// <summary>Validates one config-defined catalog against declared profile data without keeping the result.</summary>
        /// <param name="raw">Decoded JSON tree.</param>
        /// <param name="use">Authority the tree is parsed under.</param>
        /// <param name="context">Sources the tree resolves against.</param>
        internal static void ParseDefinition(object raw, F2ProfileUse use, F2StationServiceCatalogContext context) => Parse(raw, use, context, runtime: false);

        /// <summary>
        /// Checks the catalog status for the given use and returns its `source` commit, without
        /// validating anything else the catalog references.
        /// </summary>
        /// <param name="raw">Decoded catalog JSON tree.</param>
        /// <param name="use">Authority the catalog status must be admitted for.</param>
        /// <returns>Catalog source commit.</returns>
        public static string RequireAuthorization(object raw, F2ProfileUse use)
        {
            // Closed still requires all ten top-level keys to be present and non-null, even though
            // only status and source are read here.
            IDictionary<string, object> o = Closed(raw, TopFields, "catalog");
            RequireStatus(Text(o, "status", "catalog"), use);
            return Text(Closed(o["source"], SourceFields, "catalog.source"), "commit", "catalog.source");
        }

        static void RequireStatus(string status, F2ProfileUse use)
        {
            // Qualification admits "candidate" or "approved"; Runtime admits only "approved";
            // every other use is refused. For example, status "candidate" passes under
            // Qualification but is refused under Runtime.
            if (use == F2ProfileUse.Qualification ? status is not ("candidate" or "approved")
                : use != F2ProfileUse.Runtime || status != "approved") throw Refuse("SERVICE_CATALOG_NOT_AUTHORIZED", "каталог услуг status=" + status + " не допущен для " + use.ToString());
        }

        static F2StationServiceCatalog Parse(object raw, F2ProfileUse use, F2StationServiceCatalogContext context, bool runtime)
        {
            // A null context is an argument error rather than a catalog refusal, because every
            // later check reads from it.
            if (context == null) throw new ArgumentNullException(nameof(context));
            // Any other F2ProfileUse value is refused before the tree is read, so an unauthorized
            // use cannot get past this point even with a well-formed catalog.
            if (use is not (F2ProfileUse.Qualification or F2ProfileUse.Runtime)) throw Refuse("SERVICE_CATALOG_NOT_AUTHORIZED", "разрешение на использование каталога услуг обязательно (Qualification или Runtime)");
            IDictionary<string, object> o = Closed(raw, TopFields, "catalog");
            // Use is recorded before status is checked; if the check refuses, the half-built
            // instance is discarded.
            F2StationServiceCatalog catalog = new() { Use = use };
            if (Text(o, "schemaVersion", "catalog") != SupportedSchemaVersion) throw Refuse("неподдерживаемая schemaVersion каталога услуг");
            catalog.CatalogRevision = Text(o, "catalogRevision", "catalog");
            catalog.Status = Text(o, "status", "catalog");
            RequireStatus(catalog.Status, use);
            IDictionary<string, object> source = Closed(o["source"], SourceFields, "catalog.source");
            catalog.SourcePackageVersion = Text(source, "packageVersion", "catalog.source");
            catalog.SourceCommit = Text(source, "commit", "catalog.source");
            // The source path must be a non-blank string, but its value is not kept.
            Text(source, "path", "catalog.source");

            IDictionary<string, object> tariffs = Closed(o["tariffs"], TariffsFields, "catalog.tariffs");
            // Each element is paired with its index so that refusal messages can point to the
            // exact array slot, such as catalog.tariffs.fuel[2].
            foreach ((object entry, int i) in List(tariffs, "fuel", "catalog.tariffs").Select((x, i) => (x, i)))
            {
                string path = "catalog.tariffs.fuel[" + i.ToString() + "]";
                IDictionary<string, object> f = Closed(entry, FuelFields, path);
                string species = Text(f, "species", path);
                // A species may appear only once; a second entry is refused instead of overwriting
                // the first.
                if (catalog.fuel.ContainsKey(species)) throw Refuse(path + ": повтор вида топлива " + species);
                if (Text(f, "unit", path) != "kg") throw Refuse(path + ".unit обязан быть kg");
                // Credits and perUnits both need a minimum of 1 in runtime mode, so a tariff
                // always has a non-zero divisor.
                catalog.fuel[species] = Tariff(f, "perUnits", "kg", path, runtime);
            }
            IDictionary<string, object> charge = Closed(tariffs["charge"], ChargeFields, "catalog.tariffs.charge");
            if (Text(charge, "unit", "catalog.tariffs.charge") != "MJ") throw Refuse("catalog.tariffs.charge.unit обязан быть MJ");
            catalog.ChargeTariff = Tariff(charge, "perUnits", "MJ", "catalog.tariffs.charge", runtime);
            IDictionary<string, object> repair = Closed(tariffs["repair"], RepairFields, "catalog.tariffs.repair");
            // The repair tariff sits one level deeper, under creditsPerKg, and uses perKg as its
            // divisor key instead of perUnits.
            catalog.RepairTariff = Tariff(Closed(repair["creditsPerKg"], PerKgFields, "catalog.tariffs.repair.creditsPerKg"), "perKg", "kg", "catalog.tariffs.repair.creditsPerKg", runtime);

            IDictionary<string, object> purchase = Closed(o["purchase"], PurchaseFields, "catalog.purchase");
            // Only the two listed spellings match, compared exactly; any other string, including a
            // case variant, is refused.
            catalog.Rounding = Text(purchase, "rounding", "catalog.purchase") switch { "ceil-per-operation" => F2PriceRounding.CeilPerOperation, "ceil-to-10" => F2PriceRounding.CeilTo10, var s => throw Refuse("catalog.purchase.rounding вне перечисления: " + s) };
            catalog.Partial = Text(purchase, "partial", "catalog.purchase") switch { "max-affordable" => F2PartialPurchase.MaxAffordable, "full-only" => F2PartialPurchase.FullOnly, var s => throw Refuse("catalog.purchase.partial вне перечисления: " + s) };

            foreach ((object entry, int i) in List(o, "stations", "catalog").Select((x, i) => (x, i)))
            {
                string path = "catalog.stations[" + i.ToString() + "]";
                IDictionary<string, object> f = Closed(entry, StationFields, path);
                // These reads always use runtime bounds because runtime is not passed through, so
                // sectorId is in [0, MaxInteger] and stationId in [1, MaxInteger]. Both therefore
                // fit in an int.
                StationAddress address = new((int)Int(f, "sectorId", path, 0), (int)Int(f, "stationId", path, 1));
                // When the context restricts loaded sectors, entries for other sectors are skipped
                // without validation. A null set means no restriction, so every entry must then
                // match a known station.
                if (context.LoadedSectorIds != null && !context.LoadedSectorIds.Contains(address.SectorId)) continue;
                if (!context.Stations.Contains(address)) throw Refuse("UNKNOWN_STATION", path + ": станции (" + address.SectorId.ToString() + ", " + address.StationId.ToString() + ") нет в загруженных конфигах секторов");
                if (catalog.stations.ContainsKey(address)) throw Refuse("DUPLICATE_STATION", path + ": повтор адреса (" + address.SectorId.ToString() + ", " + address.StationId.ToString() + ")");
                // Every element must be a string; the index j in the refusal message identifies
                // the non-string element.
                string[] species = List(f, "fuelSpecies", path).Select((x, j) => x as string ?? throw Refuse(path + ".fuelSpecies[" + j.ToString() + "] обязан быть строкой")).ToArray();
                if (species.Distinct(StringComparer.Ordinal).Count() != species.Length) throw Refuse(path + ".fuelSpecies: повтор вида");
                // This check depends on the fuel loop having already run; a species without a
                // tariff is refused even if it is spelled correctly.
                foreach (string item in species) if (!catalog.fuel.ContainsKey(item)) throw Refuse(path + ".fuelSpecies: у вида " + item + " нет тарифа");
                F2RepairTier tier = null;
                // repairTier is exempt from Closed's required-field check, so presence is checked
                // here. An explicit null is allowed and means the station offers no repair,
                // leaving tier null.
                if (!f.TryGetValue("repairTier", out object t)) throw Refuse(path + ".repairTier отсутствует");
                if (t != null)
                {
                    IDictionary<string, object> dock = Closed(t, TierFields, path + ".repairTier");
                    tier = new(Size(Text(dock, "size", path + ".repairTier"), path + ".repairTier.size"), Generation(Text(dock, "generation", path + ".repairTier"), path + ".repairTier.generation"));
                }
                // The entry keeps the species array in authored order; duplicates were already
                // refused above.
                catalog.stations[address] = new(address, Flag(f, "chargeElectric", path), species, tier);
            }

            foreach ((object entry, int i) in List(o, "shipServiceClass", "catalog").Select((x, i) => (x, i)))
            {
                string path = "catalog.shipServiceClass[" + i.ToString() + "]";
                IDictionary<string, object> f = Closed(entry, ClassFields, path);
                string hull = Text(f, "hullId", path);
                // Hull ids must be unique; a repeated id is refused instead of overwriting the
                // earlier class.
                if (catalog.classes.ContainsKey(hull)) throw Refuse(path + ": повтор корпуса " + hull);
                catalog.classes[hull] = new(hull, Size(Text(f, "size", path), path + ".size"), Generation(Text(f, "generation", path), path + ".generation"), Text(f, "provenance", path));
            }
            // Runs after all classes are read, so every hull the context requires must appear
            // somewhere in shipServiceClass. Extra hulls not named by the context are kept.
            foreach (string hull in context.HullIds) if (!catalog.classes.ContainsKey(hull)) throw Refuse("корпус пресета " + hull + " не описан в shipServiceClass");

            foreach ((object entry, int i) in List(o, "repairBasis", "catalog").Select((x, i) => (x, i)))
            {
                string path = "catalog.repairBasis[" + i.ToString() + "]";
                IDictionary<string, object> f1 = Closed(entry, BasisFields, path);
                string profile = Text(f1, "profileId", path);
                string profileRevision = Text(f1, "profileRevision", path);
                // A basis must name a profile and revision that the context can resolve; it is
                // refused otherwise.
                F2ShipProfilePackage p = context.RepairProfile(profile, profileRevision) ?? throw Refuse("REPAIR_BASIS_MISMATCH", path + ": профиля " + profile + "@" + profileRevision + " нет в manifest профилей этой сборки");
                if (catalog.bases.ContainsKey((profile, profileRevision))) throw Refuse(path + ": повтор профиля");
                // Runtime mode takes module wear rates from the built flight durability model,
                // while definition mode uses the profile's declared durability map. Both are keyed
                // ordinally by module id.
                IReadOnlyDictionary<string, double> durability = runtime ? p.Flight.Durability.Modules.ToDictionary(module => module.ModuleId, module => module.WearPerEquivalentS, StringComparer.Ordinal) : p.DeclaredDurabilityModules;
                Dictionary<string, IReadOnlyList<string>> modules = new(StringComparer.Ordinal);
                foreach ((object entry1, int j) in List(f1, "modules", path).Select((x, j) => (x, j)))
                {
                    string path1 = path + ".modules[" + j.ToString() + "]";
                    IDictionary<string, object> f2 = Closed(entry1, BasisModuleFields, path1);
                    string module = Text(f2, "moduleId", path1);
                    // A module id must exist in the chosen durability map, whatever its wear rate.
                    if (!durability.ContainsKey(module)) throw Refuse("REPAIR_BASIS_MISMATCH", path1 + ": модуля " + module + " нет в профиле");
                    if (modules.ContainsKey(module)) throw Refuse(path1 + ": повтор модуля");
                    string[] instances = List(f2, "instanceIds", path1).Select((x, k) => x as string ?? throw Refuse(path1 + ".instanceIds[" + k.ToString() + "] обязан быть строкой")).ToArray();
                    // Each module needs at least one instance id and no repeats, so ["a","a"] and
                    // [] are both refused.
                    if (instances.Length == 0 || instances.Distinct(StringComparer.Ordinal).Count() != instances.Length) throw Refuse(path1 + ".instanceIds: непустой список без повторов");
                    // Each instance must appear in the profile's dry-mass ledger and must not be
                    // the hull shell. The shell is covered separately by hullInstanceId.
                    foreach (string id in instances) if (!p.LedgerDryMassKg.ContainsKey(id) || id == p.ShellInstanceId) throw Refuse("REPAIR_BASIS_MISMATCH", path1 + ": экземпляра " + id + " нет в ведомости профиля " + profile + "@" + profileRevision);
                    modules[module] = instances;
                }
                string hullInstanceId = Text(f1, "hullInstanceId", path);
                // The hull instance must equal the profile's shell instance exactly, using ordinal
                // string comparison.
                if (hullInstanceId != p.ShellInstanceId) throw Refuse("REPAIR_BASIS_MISMATCH", path + ".hullInstanceId " + hullInstanceId + " ≠ оболочке корпуса профиля " + p.ShellInstanceId);
                // Only modules with positive wear must have a basis. A module with wear 0 may be
                // left out, while one with wear 0.001 without an entry is refused.
                foreach ((string module, double wear) in durability) if (wear > 0d && !modules.ContainsKey(module)) throw Refuse("REPAIR_BASIS_MISMATCH", path + ": изнашиваемый модуль " + module + " без базы ремонта");
                catalog.bases[(profile, profileRevision)] = new(profile, profileRevision, modules, hullInstanceId, p);
            }
            // Every profile in the context needs a basis; bases for profiles outside this set are
            // still accepted if the context can resolve them.
            foreach (F2ShipProfilePackage profile in context.Profiles) if (!catalog.bases.ContainsKey((profile.ProfileId, profile.Revision))) throw Refuse("REPAIR_BASIS_MISMATCH", "нет базы ремонта для профиля " + profile.ProfileId + "@" + profile.Revision);

            // The fraction sits two closed objects deep; the insurance object may also carry an
            // optional decision field.
            IDictionary<string, object> insurance = Closed(Closed(o["insurance"], InsuranceFields, "catalog.insurance")["replacementFuelFloor"], FractionFields, "catalog.insurance.replacementFuelFloor");
            catalog.FuelFloorNum = Int(insurance, "num", "catalog.insurance.replacementFuelFloor", 1, runtime);
            catalog.FuelFloorDen = Int(insurance, "den", "catalog.insurance.replacementFuelFloor", 1, runtime);
            // In runtime mode both parts are at least 1, so this check confines the fraction to
            // (0, 1]. For example, 1/4 and 4/4 pass but 5/4 is refused. Definition mode skips both
            // the bound and this check.
            if (runtime && catalog.FuelFloorNum > catalog.FuelFloorDen) throw Refuse("catalog.insurance.replacementFuelFloor обязан быть долей в (0, 1]");
            return catalog;
        }

        static IDictionary<string, object> Closed(object raw, HashSet<string> fields, string path)
        {
            if (raw is not IDictionary<string, object> o) throw Refuse(path + " обязан быть объектом");
            foreach (string key in o.Keys) if (!fields.Contains(key)) throw Refuse("неизвестное поле " + path + "." + key);
            // decision and repairTier are the only optional keys. For every other listed key, a
            // JSON null counts as missing.
            foreach (string key in fields) if (key != "decision" && key != "repairTier" && (!o.ContainsKey(key) || o[key] == null)) throw Refuse(path + "." + key + " отсутствует");
            return o;
        }

        /// <summary>
        /// Whitespace-only strings are refused, and the value is returned untrimmed.
        /// </summary>
        static string Text(IDictionary<string, object> o, string key, string path) => o.TryGetValue(key, out object v) && v is string s && !string.IsNullOrWhiteSpace(s) ? s : throw Refuse(path + "." + key + " обязан быть непустой строкой");

        static bool Flag(IDictionary<string, object> o, string key, string path) => o[key] is bool b ? b : throw Refuse(path + "." + key + " обязан быть bool");

        /// <summary>
        /// A list must arrive as an object[]; any other value, including null, is refused.
        /// </summary>
        static object[] List(IDictionary<string, object> o, string key, string path) => o[key] is object[] list ? list : throw Refuse(path + "." + key + " обязан быть списком");

        static long Int(IDictionary<string, object> o, string key, string path, long min, bool runtime = true)
        {
            // Numbers arrive as doubles and must have no fractional part. Runtime mode needs [min,
            // MaxInteger], so 0 credits, 2.5 or 1e10 are refused. Definition mode accepts any
            // double that converts to long, with 2^63 as the exclusive upper bound. A string such
            // as "5" is never a double, so it is always refused.
            if (o[key] is double number && number == Math.Truncate(number) && (runtime ? number >= min && number <= MaxInteger : number >= long.MinValue && number < 9223372036854775808.0)) return (long)number;
            throw Refuse("INVALID_TARIFF", path + "." + key + " обязан быть целым в [" + min.ToString() + ", " + MaxInteger.ToString() + "]");
        }

        /// <summary>
        /// Both credits and the per-unit divisor go through Int with a minimum of 1.
        /// </summary>
        static F2ServiceTariff Tariff(IDictionary<string, object> o, string perKey, string unit, string path, bool runtime)
            => new(unit, Int(o, "credits", path, 1, runtime), Int(o, perKey, path, 1, runtime));

        /// <summary>
        /// Enum.TryParse is case-sensitive here and also accepts numeric text, so IsDefined and the
        /// int.TryParse check together refuse "7" and also "2", even when 2 maps to a defined
        /// member. Only a defined member name passes.
        /// </summary>
        static F2ShipSize Size(string text, string path) => Enum.TryParse(text, false, out F2ShipSize size) && Enum.IsDefined(typeof(F2ShipSize), size) && !int.TryParse(text, out _) ? size : throw Refuse("UNKNOWN_TIER", path + ": размер " + text + " вне XS…XL");

        /// <summary>
        /// Uses the same three checks as Size, for generations: case-sensitive names only, with
        /// numeric text refused.
        /// </summary>
        static F2ShipGeneration Generation(string text, string path) => Enum.TryParse(text, false, out F2ShipGeneration gen) && Enum.IsDefined(typeof(F2ShipGeneration), gen) && !int.TryParse(text, out _) ? gen : throw Refuse("UNKNOWN_TIER", path + ": поколение " + text + " вне G0…G4");

        /// <summary>
        /// These sets are the closed key lists passed to Closed; removing a key makes that field an
        /// unknown-field refusal, and adding one makes it required unless it is decision or
        /// repairTier.
        /// </summary>
        static readonly HashSet<string> TopFields = new(new[] { "schemaVersion", "catalogRevision", "status", "source", "tariffs", "purchase", "stations", "shipServiceClass", "repairBasis", "insurance" }, StringComparer.Ordinal);
        static readonly HashSet<string> SourceFields = new(new[] { "packageVersion", "commit", "path" }, StringComparer.Ordinal);
        static readonly HashSet<string> TariffsFields = new(new[] { "fuel", "charge", "repair" }, StringComparer.Ordinal);
        static readonly HashSet<string> FuelFields = new(new[] { "species", "unit", "credits", "perUnits", "decision" }, StringComparer.Ordinal);
        static readonly HashSet<string> ChargeFields = new(new[] { "unit", "credits", "perUnits", "decision" }, StringComparer.Ordinal);
        static readonly HashSet<string> RepairFields = new(new[] { "creditsPerKg", "decision" }, StringComparer.Ordinal);
        static readonly HashSet<string> PerKgFields = new(new[] { "credits", "perKg" }, StringComparer.Ordinal);
        static readonly HashSet<string> PurchaseFields = new(new[] { "rounding", "partial", "decision" }, StringComparer.Ordinal);
        static readonly HashSet<string> StationFields = new(new[] { "sectorId", "stationId", "chargeElectric", "fuelSpecies", "repairTier" }, StringComparer.Ordinal);
        static readonly HashSet<string> TierFields = new(new[] { "size", "generation" }, StringComparer.Ordinal);
        static readonly HashSet<string> ClassFields = new(new[] { "hullId", "size", "generation", "provenance" }, StringComparer.Ordinal);
        static readonly HashSet<string> BasisFields = new(new[] { "profileId", "profileRevision", "modules", "hullInstanceId" }, StringComparer.Ordinal);
        static readonly HashSet<string> BasisModuleFields = new(new[] { "moduleId", "instanceIds" }, StringComparer.Ordinal);
        static readonly HashSet<string> InsuranceFields = new(new[] { "replacementFuelFloor", "decision" }, StringComparer.Ordinal);
        static readonly HashSet<string> FractionFields = new(new[] { "num", "den" }, StringComparer.Ordinal);
    }
}
