/*
 * Turns the bytes of a personal world-state file into a validated PersonalWorldStateDocument and
 * upgrades older schema versions step by step to the current one. Parse drives everything: it
 * strips a UTF-8 BOM, rejects versions above 5 early, deserializes, and then migrates 1→2→3→4, and
 * 4→5 only when F2 persistence is supplied. A schema 5 file goes a different way: its per-ship f2
 * nodes, retiredShips and serviceLedger are split out as raw JSON text. The remaining general part
 * is validated first, and the split-out nodes are then reattached and checked. Validate and its
 * helpers enforce the structure, cross-references and cargo balances, and report failures as
 * InvalidDataException or one of the dedicated exception types.
 */
using System.Buffers;
using System.Text.Json;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.PowerThermal.Flight;

namespace ALRALOR.Server.Personal;

/// <summary>
/// Versioned reader/validator for the personal open-world state file.
/// </summary>
internal static class PersonalStateReader
{
    /// <summary>
    /// Reads the whole file into memory and parses it with no warning sink, so a dropped ship pose
    /// is discarded silently.
    /// </summary>
    internal static PersonalWorldStateDocument ReadExisting(string path, LoadedGalaxy? galaxy = null, F2PersonalPersistence? f2 = null)
        => Parse(File.ReadAllBytes(path), galaxy, null, f2);

    /// <summary>
    /// Stages run in a fixed order: version guard, deserialization, shape check, chained
    /// migrations, validation, and compaction for schema 5. Each migration step moves SchemaVersion
    /// forward, so a version-1 file passes through every later step in this one call.
    /// </summary>
    internal static PersonalWorldStateDocument Parse(byte[] bytes, LoadedGalaxy? galaxy = null, Action<string>? warning = null, F2PersonalPersistence? f2 = null)
    {
        // Slicing off the BOM keeps both the raw JsonDocument probes and the serializer from
        // failing on the three leading bytes.
        ReadOnlyMemory<byte> payload = TrimUtf8Bom(bytes);
        // Runs before deserialization so a newer file fails with
        // FuturePersonalStateVersionException rather than a generic JSON or shape error caused by
        // nodes this code does not know.
        ThrowIfFutureSchemaVersion(payload);
        DetachedF2Nodes? detached = null;
        PersonalWorldStateDocument document;
        try
        {
            // Only a numeric schemaVersion of exactly 5 takes the detached path. Any other version
            // is deserialized in one piece and must then have no f2 nodes at all.
            document = IsF2Schema(payload)
                ? DeserializeGeneralPart(payload, out detached)
                : JsonSerializer.Deserialize<PersonalWorldStateDocument>(payload.Span, PersonalStateJson.Options)
                  ?? throw new InvalidDataException("JSON содержит null вместо состояния мира.");
        }
        catch (JsonException exception)
        {
            // Malformed JSON, including errors raised while the general part is being rewritten,
            // reaches callers as InvalidDataException.
            throw new InvalidDataException("JSON файла состояния не читается: " + exception.Message, exception);
        }

        // Runs before the null checks in Validate, because the migrations below fill in nodes and
        // would otherwise hide f2 nodes that an older version must not carry.
        ValidateF2Shape(document);
        // A version-1 file that already has a contract session is rejected instead of having it
        // overwritten by the fresh session created on the next line.
        if (document.SchemaVersion == 1 && document.ContractSession is not null)
            throw new InvalidDataException("Формат 1 не может содержать contractSession.");
        if (document.SchemaVersion == 1)
        {
            document.ContractSession = new ContractSessionData();
            document.SchemaVersion = 2;
        }
        // Any cosmetics in a version-2 file are replaced by an empty list, because version 3 is
        // where cosmetics become part of the document.
        if (document.SchemaVersion == 2)
        {
            document.ShipCosmetics = [];
            document.SchemaVersion = 3;
        }
        // Runs before the version-3 validation and the fleet migration, so an unreadable pose
        // becomes null with a warning instead of failing Validate or reaching the pose resolver.
        DropUnusableShipPose(document, warning);
        if (document.SchemaVersion == 3)
        {
            // At version 3 Validate gets no fleet, so contract cargo is checked against the
            // session's own cargo before that cargo moves onto the active ship.
            Validate(document, galaxy);
            try
            {
                // The starter fleet receives the session cargo, the resolved pose and all carrier
                // references. After migration every contract reservation points at the active
                // ship, and the per-carrier balance check in Validate then holds.
                OwnedFleetData fleet = OwnedFleetData.Starter("personal:primary");
                OwnedShipData active = fleet.Ship(fleet.ActiveShipInstanceId);
                active.Cargo = new(document.ContractSession.Cargo);
                active.Pose = PersonalShipPoseMapResolver.Resolve(document, galaxy, 2);
                if (document.ContractSession.Slot is not null)
                    document.ContractSession.Slot.CarrierShipInstanceId = active.ShipInstanceId;
                foreach (ContractCargoForConfiscation cargo in document.ContractSession.ForConfiscation)
                    cargo.CarrierShipInstanceId = active.ShipInstanceId;
                document.Fleet = fleet;
                document.SchemaVersion = 4;
            }
            catch (Exception exception)
            {
                throw new PersonalStateMigrationException(exception);
            }
        }
        // Without F2 persistence a version-4 document stays at version 4 and is returned as such
        // after validation.
        if (document.SchemaVersion == 4 && f2 is not null)
        {
            Validate(document, galaxy);
            try { MigrateToF2(document, f2); }
            catch (Exception exception) { throw new PersonalStateMigrationException(exception); }
        }
        // Validation runs in two phases here. Errors in the general part come out of the first
        // call as InvalidDataException, and errors found once the f2 nodes are attached are
        // wrapped by AttachAndVerifyF2Nodes.
        if (detached is not null)
        {
            Validate(document, galaxy, f2, true);
            AttachAndVerifyF2Nodes(document, detached, galaxy, f2);
        }
        else
            Validate(document, galaxy, f2);
        // Compaction runs only after validation has passed, so it always works on a fleet whose
        // retirement records are known to be consistent.
        if (document.SchemaVersion >= 5)
            F2FleetRetirement.Compact(document.Fleet!, document.ContractSession);
        return document;
    }

    /// <summary>
    /// Gives each fleet ship an initialized F2 checkpoint resolved from its preset, revision and
    /// hull. It also creates an empty retirement list and service ledger, which the schema 5
    /// validators require to be non-null.
    /// </summary>
    private static void MigrateToF2(PersonalWorldStateDocument document, F2PersonalPersistence f2)
    {
        OwnedFleetData fleet = document.Fleet!;
        // A single timestamp is taken once and shared by every ship's initial checkpoint.
        long now = f2.NowUnixMs();
        foreach (OwnedShipData ship in fleet.Ships)
        {
            F2ShipProfilePackage profile = f2.Catalog.Resolve(ship.PresetId, ship.PresetRevision, ship.HullId, f2.Use);
            // A ship with no pose is initialized as not docked.
            ship.F2 = F2ShipCheckpointData.From(f2.Initialize(profile, ship.ShipInstanceId, ship.Pose?.Docked ?? false, now));
        }
        fleet.RetiredShips = [];
        fleet.ServiceLedger = new();
        document.SchemaVersion = 5;
    }

    /// <summary>
    /// Returns false for unparseable JSON, so the ordinary deserializer in Parse raises the JSON
    /// error. A value of 5.0 also counts as 5.
    /// </summary>
    private static bool IsF2Schema(ReadOnlyMemory<byte> payload)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(payload);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("schemaVersion", out JsonElement version)
                && version.ValueKind == JsonValueKind.Number && version.TryGetDouble(out double value) && value == 5d;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Rebuilds the JSON without the F2-specific nodes, keeping them as raw text in the output
    /// parameter, and deserializes the rest. The f2 contents therefore cannot make this first
    /// deserialization fail.
    /// </summary>
    private static PersonalWorldStateDocument DeserializeGeneralPart(ReadOnlyMemory<byte> payload, out DetachedF2Nodes nodes)
    {
        DetachedF2Nodes owned = new();
        nodes = owned;
        using JsonDocument document = JsonDocument.Parse(payload);
        ArrayBufferWriter<byte> output = new();
        using (Utf8JsonWriter writer = new(output))
        {
            JsonElement root = document.RootElement;
            // A root that is not an object is copied unchanged so the serializer reports it the
            // usual way.
            if (root.ValueKind != JsonValueKind.Object)
                root.WriteTo(writer);
            else
            {
                writer.WriteStartObject();
                foreach (JsonProperty property in root.EnumerateObject())
                {
                    // A repeated fleet property clears the nodes collected so far, so the detached
                    // nodes always belong to the last fleet object written.
                    if (property.NameEquals("fleet") && property.Value.ValueKind == JsonValueKind.Object)
                    {
                        owned.ShipF2.Clear();
                        owned.RetiredShips = null;
                        owned.ServiceLedger = null;
                        writer.WritePropertyName(property.Name);
                        WriteFleetWithoutF2(property.Value, writer, owned);
                    }
                    else
                        property.WriteTo(writer);
                }
                writer.WriteEndObject();
            }
        }
        return JsonSerializer.Deserialize<PersonalWorldStateDocument>(output.WrittenSpan, PersonalStateJson.Options)
            ?? throw new InvalidDataException("JSON содержит null вместо состояния мира.");
    }

    /// <summary>
    /// Copies a fleet object while capturing serviceLedger, retiredShips and each ship's f2 node. A
    /// ships value that is not an array is copied as it is, and no f2 nodes are taken from it.
    /// </summary>
    private static void WriteFleetWithoutF2(JsonElement fleet, Utf8JsonWriter writer, DetachedF2Nodes nodes)
    {
        writer.WriteStartObject();
        foreach (JsonProperty property in fleet.EnumerateObject())
        {
            if (property.NameEquals("serviceLedger")) nodes.ServiceLedger = property.Value.GetRawText();
            else if (property.NameEquals("retiredShips")) nodes.RetiredShips = property.Value.GetRawText();
            else if (!property.NameEquals("ships") || property.Value.ValueKind != JsonValueKind.Array) property.WriteTo(writer);
            else
            {
                nodes.ShipF2.Clear();
                writer.WritePropertyName(property.Name);
                writer.WriteStartArray();
                // The index advances for non-object elements too, so it stays equal to the ship's
                // position in the deserialized list that AttachAndVerifyF2Nodes walks.
                int index = 0;
                foreach (JsonElement ship in property.Value.EnumerateArray())
                {
                    if (ship.ValueKind != JsonValueKind.Object) ship.WriteTo(writer);
                    else
                    {
                        writer.WriteStartObject();
                        foreach (JsonProperty field in ship.EnumerateObject())
                        {
                            // Keyed by array position, so a ship whose object has no f2 field gets
                            // no entry and is later given a null node.
                            if (field.NameEquals("f2")) nodes.ShipF2[index] = field.Value.GetRawText();
                            else field.WriteTo(writer);
                        }
                        writer.WriteEndObject();
                    }
                    index++;
                }
                writer.WriteEndArray();
            }
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Deserializes each stored node back onto the ship at the same index, then runs the
    /// profile-free checks and the full validation. JSON, data and profile-availability failures
    /// are all reported as F2SaveUnverifiableException.
    /// </summary>
    private static void AttachAndVerifyF2Nodes(PersonalWorldStateDocument document, DetachedF2Nodes nodes, LoadedGalaxy? galaxy, F2PersonalPersistence? f2)
    {
        try
        {
            OwnedFleetData fleet = document.Fleet!;
            // A ship with no stored node gets F2 = null, and ValidateF2WithoutProfile rejects it
            // through NodeRules.
            for (int index = 0; index < fleet.Ships.Count; index++)
                fleet.Ships[index].F2 = nodes.ShipF2.TryGetValue(index, out string? raw) ? JsonSerializer.Deserialize<F2ShipCheckpointData>(raw, PersonalStateJson.Options) : null;
            fleet.RetiredShips = nodes.RetiredShips is null ? null : JsonSerializer.Deserialize<List<RetiredShipData>>(nodes.RetiredShips, PersonalStateJson.Options);
            fleet.ServiceLedger = nodes.ServiceLedger is null ? null : JsonSerializer.Deserialize<F2ServiceLedger>(nodes.ServiceLedger, PersonalStateJson.Options);
            ValidateF2WithoutProfile(fleet, document.ContractSession);
            Validate(document, galaxy, f2);
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or F2ProfileUnavailableException)
        {
            throw new F2SaveUnverifiableException(exception);
        }
    }

    /// <summary>
    /// Holds the raw JSON text of the nodes removed by DeserializeGeneralPart, with ship f2 nodes
    /// keyed by their index in the ships array.
    /// </summary>
    private sealed class DetachedF2Nodes
    {
        public Dictionary<int, string> ShipF2 { get; } = [];
        public string? RetiredShips { get; set; }
        public string? ServiceLedger { get; set; }
    }

    /// <summary>
    /// Either pose is replaced by null when unusable. The map pose also needs a map version, and
    /// the plain pose does not.
    /// </summary>
    private static void DropUnusableShipPose(PersonalWorldStateDocument document, Action<string>? warning)
    {
        if (IsUnusable(document.ShipPose, requireMapVersion: false, warning)) document.ShipPose = null;
        if (IsUnusable(document.ShipPoseOnMap, requireMapVersion: true, warning)) document.ShipPoseOnMap = null;
    }

    /// <summary>
    /// A null pose counts as usable. Any other pose is unusable when ToPose fails, and a map pose
    /// also when MapVersion is missing. Only an unusable pose triggers the warning and returns
    /// true.
    /// </summary>
    private static bool IsUnusable(PersonalShipPoseState? pose, bool requireMapVersion, Action<string>? warning)
    {
        if (pose is null) return false;
        // The pose's own CorruptReason is preferred, and the generic non-finite text is used only
        // when it is null.
        string? reason = pose.ToPose() is null
            ? pose.CorruptReason ?? "числа не конечны"
            : requireMapVersion && pose.MapVersion is null
                ? "нет версии карт"
                : null;
        if (reason is null) return false;
        warning?.Invoke($"Поза корабля в файле состояния отброшена ({reason}); корабль появится у стартовой станции, прогресс сохранён.");
        return true;
    }

    /// <summary>
    /// Only a numeric schemaVersion above 5 throws here. Unparseable JSON, a non-object root, or a
    /// missing or non-numeric version are left for the later stages to report. For example, 6 and
    /// 5.5 both throw, while the string "6" does not.
    /// </summary>
    private static void ThrowIfFutureSchemaVersion(ReadOnlyMemory<byte> payload)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(payload); }
        catch (JsonException) { return; }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("schemaVersion", out JsonElement version)
                || version.ValueKind != JsonValueKind.Number) return;
            if (version.TryGetDouble(out double numeric) && numeric > 5d)
                throw new FuturePersonalStateVersionException(version.GetRawText());
        }
    }

    /// <summary>
    /// The BOM is the three-byte UTF-8 sequence EF BB BF, so the payload is sliced from offset 3.
    /// </summary>
    private static ReadOnlyMemory<byte> TrimUtf8Bom(byte[] payload)
        => payload.AsSpan().StartsWith("\uFEFF"u8) ? payload.AsMemory(3) : payload;

    /// <summary>
    /// With generalPartOnly set, contract references to unknown carriers are skipped and the schema
    /// 5 fleet checks are left out. That mode is used before the detached f2 nodes are reattached,
    /// and the full pass follows afterwards.
    /// </summary>
    internal static void Validate(PersonalWorldStateDocument document, LoadedGalaxy? galaxy, F2PersonalPersistence? f2 = null, bool generalPartOnly = false)
    {
        // The accepted range is 1 to 5. Anything above 5 throws the future-version exception, and
        // zero or a negative value counts as corrupt.
        int version = document.SchemaVersion ?? throw new InvalidDataException("Обязательное поле schemaVersion отсутствует.");
        if (version > 5) throw new FuturePersonalStateVersionException(version);
        if (version <= 0) throw new InvalidDataException("Обязательное поле schemaVersion неположительно.");
        if (document.ShipCosmetics is null) throw new InvalidDataException("Обязательный узел shipCosmetics отсутствует или равен null.");
        if (document.Wallet is null || document.GateConditions is null || document.Projects is null
            || document.DiscoveredObjects is null || document.FtueFlags is null)
            throw new InvalidDataException("Обязательный узел состояния мира равен null.");
        if (document.ShipPose is not null && document.ShipPose.ToPose() is null)
            throw new InvalidDataException("shipPose содержит не-конечные или нечитаемые числа.");
        if (document.ShipPoseOnMap is not null && (document.ShipPoseOnMap.ToPose() is null || document.ShipPoseOnMap.MapVersion is null))
            throw new InvalidDataException("shipPoseOnMap содержит не-конечные числа или не несёт версию карт.");
        if (version >= 2)
        {
            if (document.ContractSession is null) throw new InvalidDataException("contractSession отсутствует в формате 2.");
            // The fleet is passed only from version 4. Below that, ValidateContractSession checks
            // reserved cargo against the session's own cargo, and from version 4 the per-carrier
            // check below does it.
            ValidateContractSession(document.ContractSession, version >= 4 ? document.Fleet : null);
        }
        if (version >= 4)
        {
            OwnedFleetData? fleet = document.Fleet;
            // A fleet must hold exactly three non-null ships with distinct, non-blank ordinal IDs
            // and a non-zero ControlVersion. Exactly one ship must match the active ID.
            if (fleet?.Ships is null
                || fleet.Ships.Count != 3
                || fleet.ControlVersion == 0
                || fleet.Ships.Any(ship => ship is null || string.IsNullOrWhiteSpace(ship.ShipInstanceId))
                || fleet.Ships.Select(ship => ship.ShipInstanceId).Distinct(StringComparer.Ordinal).Count() != fleet.Ships.Count
                || fleet.Ships.Count(ship => ship.ShipInstanceId == fleet.ActiveShipInstanceId) != 1)
                throw new InvalidDataException("Некорректный fleet или activeShipInstanceId.");
            foreach (OwnedShipData ship in fleet.Ships)
            {
                if (string.IsNullOrWhiteSpace(ship.HullId) || string.IsNullOrWhiteSpace(ship.PresetId)
                    || ship.PresetRevision <= 0 || ship.Cargo is null
                    || ship.Pose?.IsFinite == false
                    || !float.IsFinite(ship.Health) || !float.IsFinite(ship.MaxHealth)
                    || ship.Health < 0f || ship.MaxHealth <= 0f || ship.Health > ship.MaxHealth)
                    throw new InvalidDataException("Некорректное состояние борта.");
                try
                {
                    ALRALOR.Shared.ECS.Components.CargoBayInvariants.AssertValid(new()
                    {
                        CapacityScu = ship.CapacityScu,
                        Contents = ship.Cargo
                    });
                }
                catch (InvalidOperationException exception) { throw new InvalidDataException(exception.Message, exception); }
            }
            // Sums the reserved SCU per carrier and cargo type across confiscation records and an
            // Accepted slot. For example, 2.0 of one type for confiscation plus an accepted slot
            // of 1.5 on the same ship reserves 3.5, so that ship must hold at least 3.499 of it.
            Dictionary<(string CarrierShipInstanceId, string CargoTypeId), float> reservations = [];
            void Reserve(string carrier, string cargo, float amount, bool okay)
            {
                if (fleet.CarrierShip(carrier) is null)
                {
                    // Skipped entries are never added to the dictionary, so the CarrierShip lookup
                    // in the balance loop below always finds a ship.
                    if (okay) return;
                    throw new InvalidDataException("Контракт ссылается на неизвестный carrier.");
                }
                var key = (carrier, cargo); reservations[key] = reservations.GetValueOrDefault(key) + amount;
            }
            foreach (ContractCargoForConfiscation cargo in document.ContractSession!.ForConfiscation)
                Reserve(cargo.CarrierShipInstanceId, cargo.CargoTypeId, cargo.ScuTotal, generalPartOnly);
            ContractSlotData slot = document.ContractSession.Slot!;
            if (slot is not null)
            {
                if (fleet.CarrierShip(slot.CarrierShipInstanceId) is null && !generalPartOnly)
                    throw new InvalidDataException("Слот ссылается на неизвестный carrier.");
                if (slot.State == ContractLifecycleState.Accepted)
                    Reserve(slot.CarrierShipInstanceId, slot.CargoTypeId, slot.ScuTotal, generalPartOnly);
            }
            foreach (var reservation in reservations)
                if (reservation.Value > fleet.CarrierShip(reservation.Key.CarrierShipInstanceId)!.Cargo.GetValueOrDefault(reservation.Key.CargoTypeId) + 0.001f)
                    throw new InvalidDataException("Контрактный груз превышает остаток борта-носителя.");
            // Below version 5 the F2 nodes must be absent. At version 5 a full pass requires them
            // and checks them without a profile.
            if (version < 5)
            {
                if (fleet.RetiredShips is not null || fleet.ServiceLedger is not null || fleet.Ships.Any(ship => ship.F2 is not null))
                    throw new InvalidDataException("Узлы f2, retiredShips и serviceLedger допустимы только в schema5.");
            }
            else if (!generalPartOnly)
                ValidateF2WithoutProfile(fleet, document.ContractSession);
        }
        var wallet = new ALRALOR.Shared.ECS.Components.WalletComponent
        {
            CreditsBalance = document.Wallet.CreditsBalance,
            CreditsReservedDeposit = document.Wallet.CreditsReservedDeposit,
            ContractsCompletedTotal = document.Wallet.ContractsCompletedTotal
        };
        try { ALRALOR.Shared.ECS.Components.WalletInvariants.AssertValid(wallet); }
        catch (InvalidOperationException exception) { throw new InvalidDataException(exception.Message, exception); }
        // Keys are compared after parsing, so two texts that parse to the same WorldObjectKey
        // count as duplicates.
        var gates = new HashSet<WorldObjectKey>();
        foreach (PersonalGateConditionState state in document.GateConditions)
        {
            if (state is null) throw new InvalidDataException("gateConditions содержит null вместо записи.");
            // Existence in the galaxy is checked only when a galaxy is supplied. Without one, only
            // the syntax, uniqueness and Gate kind are enforced.
            WorldObjectKey key = RequireUniqueKey(state.Key, "gateConditions", gates);
            if (key.Kind != WorldObjectKind.Gate) throw new InvalidDataException($"gateConditions содержит ключ не ворот: '{state.Key}'.");
            if (galaxy is not null && !PersonalGalaxyState.HasGate(galaxy, key))
                throw new InvalidDataException($"gateConditions ссылается на несуществующие ворота '{state.Key}'.");
        }
        var projects = new HashSet<WorldObjectKey>();
        foreach (PersonalProjectState project in document.Projects)
        {
            if (project is null) throw new InvalidDataException("projects содержит null вместо записи.");
            RequireUniqueKey(project.Key, "projects", projects);
            if (project.ContributedCredits < 0)
                throw new InvalidDataException($"Некорректная запись проекта '{project.Key}'.");
        }
        var discovered = new HashSet<WorldObjectKey>();
        foreach (string key in document.DiscoveredObjects)
        {
            if (key is null) throw new InvalidDataException("discoveredObjects содержит null вместо записи.");
            RequireUniqueKey(key, "discoveredObjects", discovered);
        }
        // Each ship has at most one cosmetics entry, and the ship ID is compared ordinally.
        var cosmeticSeen = new HashSet<string>(StringComparer.Ordinal);
        foreach (PersonalShipCosmeticState cosmetic in document.ShipCosmetics)
        {
            if (cosmetic is null) throw new InvalidDataException("shipCosmetics содержит null вместо записи.");
            if (string.IsNullOrWhiteSpace(cosmetic.ShipInstanceId) || !cosmeticSeen.Add(cosmetic.ShipInstanceId))
                throw new InvalidDataException("shipCosmetics содержит пустой или повторный shipInstanceId.");
            if (string.IsNullOrWhiteSpace(cosmetic.HullId) || cosmetic.Stamps is null)
                throw new InvalidDataException($"Некорректная запись косметики '{cosmetic.ShipInstanceId}'.");
            if (cosmetic.Stamps.Count > 64)
                throw new InvalidDataException($"История косметики '{cosmetic.ShipInstanceId}' превышает лимит.");
            // Sequences must start above zero and strictly increase, and the last one seen feeds
            // the LastSequence check below.
            ulong previous = 0;
            foreach (PersonalWearStampState stamp in cosmetic.Stamps)
            {
                if (stamp is null || stamp.Sequence == 0 || stamp.Sequence <= previous
                    || !Enum.IsDefined(stamp.Kind) || stamp.AngularSize == 0 || stamp.Severity == 0)
                    throw new InvalidDataException($"Некорректный wear stamp корабля '{cosmetic.ShipInstanceId}'.");
                previous = stamp.Sequence;
            }
            // For stamps 3, 7, 9, LastSequence must be 9 and Revision at least 9. With no stamps,
            // LastSequence must be 0.
            if ((cosmetic.Stamps.Count == 0 && cosmetic.LastSequence != 0)
                || (cosmetic.Stamps.Count > 0 && cosmetic.LastSequence != previous)
                || cosmetic.Revision < cosmetic.LastSequence)
                throw new InvalidDataException($"Некорректная revision/sequence косметики '{cosmetic.ShipInstanceId}'.");
        }
        // The catalog check comes last, after every structural rule has passed, and is skipped on
        // a general-part-only pass.
        if (version >= 5 && !generalPartOnly) ValidateF2AgainstCatalog(document.Fleet!, f2!);
    }

    /// <summary>
    /// Tolerates a missing version, null fleet and null ships, because it runs right after
    /// deserialization and before any null checks.
    /// </summary>
    private static void ValidateF2Shape(PersonalWorldStateDocument document)
    {
        if (document.SchemaVersion is not int version) return;
        OwnedFleetData? fleet = document.Fleet;
        if (version < 5 && fleet is not null
            && (fleet.RetiredShips is not null || fleet.ServiceLedger is not null || fleet.Ships?.Any(ship => ship?.F2 is not null) == true))
            throw new InvalidDataException("Узлы f2, retiredShips и serviceLedger допустимы только в schema5.");
    }

    /// <summary>
    /// Checks schema 5 fleet data that needs no catalog profile. Every ship needs a structurally
    /// valid f2 node, and the retirement list and ledger must be present. Each retirement receipt
    /// is checked for consistency against the current ships and the contract session.
    /// </summary>
    private static void ValidateF2WithoutProfile(OwnedFleetData fleet, ContractSessionData? session)
    {
        if (fleet.Ships is null || fleet.Ships.Any(ship => ship is null)) throw new InvalidDataException("schema5: пустой элемент списка бортов.");
        foreach (OwnedShipData ship in fleet.Ships!)
            NodeRules(ship.ShipInstanceId, ship.F2);
        List<RetiredShipData> retired = fleet.RetiredShips ?? throw new InvalidDataException("schema5 без узла retiredShips.");
        F2ServiceLedger ledger = fleet.ServiceLedger ?? throw new InvalidDataException("schema5 без узла serviceLedger.");
        try { ledger.Validate(); }
        catch (InvalidOperationException exception) { throw new InvalidDataException("Некорректный журнал услуг: " + exception.Message, exception); }
        // The first loop checks that retired IDs and operation IDs are unique and never overlap
        // with a current ship ID. It also collects the full retired set that the second loop
        // needs.
        HashSet<string> ordinary = new(fleet.Ships.Select(ship => ship.ShipInstanceId), StringComparer.Ordinal);
        HashSet<string> retiredIds = new(StringComparer.Ordinal);
        HashSet<string> operations = new(StringComparer.Ordinal);
        foreach (RetiredShipData record in retired)
        {
            if (record?.Receipt is null) throw new InvalidDataException("Некорректная запись списанного борта.");
            try { record.Receipt.ValidateWithoutProfile(); }
            catch (InvalidOperationException exception) { throw new InvalidDataException(exception.Message, exception); }
            if (ordinary.Contains(record.Receipt.RetiredShipInstanceId) || !retiredIds.Add(record.Receipt.RetiredShipInstanceId)
                || !operations.Add(record.Receipt.OperationId)) throw new InvalidDataException("Некорректная запись списанного борта.");
        }
        // Done as a separate pass so a replacement may name a retired ship whose record comes
        // later in the list.
        foreach (RetiredShipData record in retired)
        {
            string id = record.Receipt.RetiredShipInstanceId;
            if (!ordinary.Contains(record.Receipt.ReplacementShipInstanceId) && !retiredIds.Contains(record.Receipt.ReplacementShipInstanceId))
                throw new InvalidDataException("Receipt ссылается на неизвестный борт-замену.");
            // Contract cargo is carrier-local, so an existing ship is not by itself a live
            // reference. Only references reachable from the current contract session count.
            bool liveReference = session is not null
                && (session.Slot?.CarrierShipInstanceId == id
                    || session.ForConfiscation?.Exists(item => item?.CarrierShipInstanceId == id) == true);
            // A compacted record has no ship snapshot, so it is valid only while no slot or
            // confiscation entry still names it as a carrier.
            if (record.Ship is null)
            {
                if (liveReference) throw new InvalidDataException("На компактированный списанный борт есть живая ссылка.");
                continue;
            }
            OwnedShipData ship = record.Ship;
            if (ship.ShipInstanceId != id || string.IsNullOrWhiteSpace(ship.HullId) || string.IsNullOrWhiteSpace(ship.PresetId)
                || ship.PresetRevision <= 0 || ship.Cargo is null || ship.Pose?.IsFinite == false
                || !float.IsFinite(ship.Health) || !float.IsFinite(ship.MaxHealth) || ship.Health < 0f || ship.MaxHealth <= 0f || ship.Health > ship.MaxHealth)
                throw new InvalidDataException("Некорректный снимок списанного борта.");
            try { ALRALOR.Shared.ECS.Components.CargoBayInvariants.AssertValid(new() { CapacityScu = ship.CapacityScu, Contents = ship.Cargo }); }
            catch (InvalidOperationException exception) { throw new InvalidDataException(exception.Message, exception); }
            NodeRules(ship.ShipInstanceId, ship.F2);
        }
    }

    /// <summary>
    /// Checks each current ship's node and each retired snapshot that is still present against its
    /// catalog profile. Compacted records have nothing to check.
    /// </summary>
    private static void ValidateF2AgainstCatalog(OwnedFleetData fleet, F2PersonalPersistence? f2)
    {
        foreach (OwnedShipData ship in fleet.Ships!) ValidateNode(ship, f2!);
        foreach (RetiredShipData record in fleet.RetiredShips!)
            if (record.Ship is not null) ValidateNode(record.Ship, f2!);
    }

    /// <summary>
    /// A missing node throws outright. Structural refusals from the checkpoint format are rethrown
    /// as InvalidDataException naming the ship.
    /// </summary>
    private static void NodeRules(string shipId, F2ShipCheckpointData? node)
    {
        if (node is null) throw new InvalidDataException($"schema5: у борта '{shipId}' нет узла f2 (стартовый узел не досоздаётся).");
        try { F2ShipCheckpointV1.ValidateWithoutProfile(node.Tree()); }
        catch (F2FlightRefusalException exception) { throw new InvalidDataException($"узел f2 борта '{shipId}' битый: {exception.Message}", exception); }
    }

    /// <summary>
    /// A profile that resolves to a different ID or revision than the node records throws
    /// F2ProfileUnavailableException. During reattachment that becomes F2SaveUnverifiableException,
    /// and other invalid node contents are rethrown as InvalidDataException.
    /// </summary>
    private static void ValidateNode(OwnedShipData ship, F2PersonalPersistence f2)
    {
        F2ShipProfilePackage profile = F2PersonalPersistence.PersistenceProfile(f2, ship.PresetId, ship.PresetRevision, ship.HullId, ship.F2!.ProfileId, ship.F2.ProfileRevision);
        if (profile.ProfileId != ship.F2.ProfileId || profile.Revision != ship.F2.ProfileRevision)
            throw new F2ProfileUnavailableException($"узел f2 борта '{ship.ShipInstanceId}' профиля {ship.F2.ProfileId}@{ship.F2.ProfileRevision}, в сборке {profile.ProfileId}@{profile.Revision}", null);
        try { ship.F2.Read(profile.Flight); }
        catch (F2FlightRefusalException exception) { throw new InvalidDataException($"узел f2 борта '{ship.ShipInstanceId}' невалиден: {exception.Message}", exception); }
    }

    /// <summary>
    /// Requires every cargo amount to be finite, positive and of an allowed type, and every
    /// confiscation contract ID to be non-zero and unique. It also totals the reserved cargo per
    /// type for the pre-fleet balance check.
    /// </summary>
    private static void ValidateContractSession(ContractSessionData session, OwnedFleetData? fleet)
    {
        // A missing LastDock is allowed. A present one needs a sector ID of 0 or more and a
        // station ID above 0.
        if (session.LastDock is { SectorId: < 0 } or { StationId: <= 0 })
            throw new InvalidDataException("Некорректный адрес последней станции пилота.");
        if (session.Cargo is null || session.ForConfiscation is null)
            throw new InvalidDataException("Обязательный узел contractSession равен null.");
        foreach (var cargo in session.Cargo)
            if (!ALRALOR.Shared.ECS.Components.CargoBayInvariants.AllowedCargoTypeIds.Contains(cargo.Key)
                || !float.IsFinite(cargo.Value) || cargo.Value <= 0f)
                throw new InvalidDataException("Некорректный сохранённый груз контракта.");
        var confiscationIds = new HashSet<uint>();
        var confiscationLoad = new Dictionary<string, float>();
        foreach (ContractCargoForConfiscation cargo in session.ForConfiscation)
        {
            if (cargo is null || cargo.ContractId == 0 || !confiscationIds.Add(cargo.ContractId)
                || !ALRALOR.Shared.ECS.Components.CargoBayInvariants.AllowedCargoTypeIds.Contains(cargo.CargoTypeId)
                || !float.IsFinite(cargo.ScuTotal) || cargo.ScuTotal <= 0f
                || !Enum.IsDefined(cargo.Reason))
                throw new InvalidDataException("Некорректная запись груза к изъятию.");
            confiscationLoad[cargo.CargoTypeId] = confiscationLoad.GetValueOrDefault(cargo.CargoTypeId) + cargo.ScuTotal;
        }
        ContractSlotData? slot = session.Slot;
        if (slot is not null)
        {
            if (slot.ContractId == 0 || !Enum.IsDefined(slot.State)
                || !ALRALOR.Shared.ECS.Components.CargoBayInvariants.AllowedCargoTypeIds.Contains(slot.CargoTypeId)
                || !float.IsFinite(slot.ScuTotal) || slot.ScuTotal <= 0f
                || !double.IsFinite(slot.RemainingGameTimeS) || slot.RemainingGameTimeS < 0
                || slot.Reward < 0 || slot.Deposit < 0)
                throw new InvalidDataException("Некорректное состояние контрактного слота.");
            // An initial Pickup compartment is already in the ship's general cargo before the
            // contract passes acceptance. Only a fully Active contract owns cargo parked for
            // confiscation.
            if (slot.State == ContractLifecycleState.Accepted)
                confiscationLoad[slot.CargoTypeId] = confiscationLoad.GetValueOrDefault(slot.CargoTypeId) + slot.ScuTotal;
        }
        // Only applies without a fleet. With cargo {X: 4}, confiscation of 3 and an accepted slot
        // of 1.5, the total of 4.5 exceeds 4.001 and throws.
        foreach (var load in confiscationLoad)
            if (fleet is null && load.Value > session.Cargo.GetValueOrDefault(load.Key) + 0.001f)
                throw new InvalidDataException("Контрактный груз превышает физический остаток трюма.");
    }

    /// <summary>
    /// Parses the text into a WorldObjectKey and adds it to the set. An unknown key or a duplicate
    /// throws with the node name, and the parsed key is returned for any further checks.
    /// </summary>
    private static WorldObjectKey RequireUniqueKey(string text, string node, HashSet<WorldObjectKey> seen)
    {
        if (!WorldObjectKey.TryParse(text, out WorldObjectKey key))
            throw new InvalidDataException($"{node} содержит неизвестный ключ '{text}'.");
        if (!seen.Add(key)) throw new InvalidDataException($"{node} содержит дубликат ключа '{text}'.");
        return key;
    }
}
