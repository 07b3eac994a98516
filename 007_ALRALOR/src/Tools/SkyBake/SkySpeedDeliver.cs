/*
 * Delivers a sector's speed planes and a small JSON data file into the client folder beside the
 * sector manifest, and separately checks a delivery that was already written. Write reads the
 * manifest record and checks the speed data version, face size, braraRo parameters and display
 * values. It then validates the plane pack with ReadPack before it touches any client file. Planes
 * are copied and their .meta files written, DataBytes builds the data JSON, and PatchManifest
 * rewrites speedData.delivery in the in-memory record, which is written last. ValidateRecord
 * re-reads such a manifest and returns problems as a list instead of throwing. SkyCamera, in the
 * same file, builds an orthonormal basis from a look direction and turns pixel coordinates into
 * unit view rays.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Tools.SkyBake;

/// <summary>
/// Ставит speed12 сектора в клиентскую поставку `Client/Assets/Sky`:
/// четыре EXR/half-плоскости и небольшой JSON с параметрами и отображением — всё как
/// импортированные Unity-ассеты со стабильными GUID. Данные speed12 пишет только SkyBake;
/// тепло цвета этой командой не перестраивается.
/// </summary>
public static class SkySpeedDeliver
{
    /// <summary>Правило sha256 того же JSON, что у пыли (SkySectorBackgroundBaker).</summary>
    public const string Sha256TextRule = "text: CRLF -> LF before SHA-256";

    /// <summary>
    /// Ставит или проверяет speed-ассеты сектора. Плоскости копируются побайтно из пакета;
    /// записи <c>.meta</c> — стабильные GUID (<see cref="SkyUnityImport.GuidForSpeedFile"/>).
    /// Манифест пишется только после плоскостей и файла данных и только без режима проверки.
    /// </summary>
    public static SkySpeedDeliverResult Write(
        SkySectorRecipeFile file, string manifestPath, string packDir, bool verifyOnly, TextWriter? log = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        // The record is kept as a mutable JsonObject: PatchManifest edits its speedData node in
        // place, and this same record is serialized back to manifestPath at the end.
        JsonObject record = SkySectorObjects.ReadBackgroundRecord(manifestPath, file);
        string clientDir = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        JsonObject speedData = record["speedData"] as JsonObject
            ?? throw new SkyRecipeException(manifestPath + ": no speedData section — bake the sector background first.");
        string speedSha = Text(speedData, "sha256", manifestPath);
        string dataVersion = Text(speedData, "version", manifestPath);
        // The version is compared exactly, and the same literal is written into the data file and
        // the delivery block, so a manifest with any other version stops here before the pack is
        // opened.
        if (dataVersion != "sky-speed-spectral-v6-cs-2")
            throw new SkyRecipeException(
                $"{manifestPath}: speed data version '{dataVersion}', the client reads 'sky-speed-spectral-v6-cs-2'.");
        // A missing faceSize throws here; the value must match the pack's faceSize in ReadPack and
        // is copied into the data file.
        int faceSize = (record["background"]?["faceSize"] as JsonValue
            ?? throw new SkyRecipeException(manifestPath + ": background.faceSize is missing.")).GetValue<int>();
        BraraRoParameters braraRo = file.Recipe.BraraRo
            ?? throw new SkyRecipeException(file.SectorKey + ": the region recipe has no braraRo block.");
        if (!braraRo.IsValid())
            throw new SkyRecipeException(file.SectorKey + ": braraRo parameters are out of range.");
        (double saturation, double multiplier) = Display(record, file, manifestPath);
        // ReadPack hashes every plane before any client file is written, so a bad pack fails the
        // command with the client folder untouched; this also runs in verify mode.
        Plane[] planes = ReadPack(file, packDir, speedSha, dataVersion, faceSize);

        var files = new List<string>();
        long bytes = 0;
        int keptPlanes = 0;
        // Exactly four planes are handled, matching the count ReadPack enforces; index p also
        // selects each plane's format and role.
        for (int p = 0; p < 4; p++)
        {
            // Bytes are summed before the verify check, so a verify run still reports the total
            // pack size while writing nothing and leaving keptPlanes at 0.
            bytes += planes[p].Bytes;
            if (verifyOnly)
                continue;
            string target = Path.Combine(clientDir, planes[p].File);
            // An existing target is kept only if both its length and its sha256 match the pack;
            // the cheap length check comes first, so the hash is computed only for same-sized
            // files.
            if (File.Exists(target) && new FileInfo(target).Length == planes[p].Bytes
                && SkySpeedData.Sha256(target) == planes[p].Sha256)
                keptPlanes++;
            else
            {
                // The pack file is copied to a .tmp sibling and then moved over the target, so a
                // copy that fails midway leaves the previous target in place rather than a partial
                // file.
                string temp = target + ".tmp";
                File.Copy(Path.Combine(packDir, planes[p].File), temp, overwrite: true);
                File.Move(temp, target, overwrite: true);
            }
            // The .meta is rewritten even for kept planes; its GUID is taken only from region id,
            // sector key and file name, with no per-run input.
            string planeMeta = SkyUnityImport.GuidForSpeedFile(file.RegionId, file.SectorKey, planes[p].File);
            SkySectorObjects.WriteAtomic(target + ".meta", Encoding.UTF8.GetBytes(
                SkyUnityImport.SpeedPlaneMeta(planeMeta, BraraRoDelivery.PlaneFormat(p))));
            files.Add(target);
            files.Add(target + ".meta");
        }

        // Данные платформ и запись манифеста.
        string dataFileName = BraraRoDelivery.DataFileName(file.SectorKey);
        // The data bytes are built in both modes, so verify mode can still report their length in
        // the log line.
        byte[] dataBytes = DataBytes(file, speedSha, faceSize, planes, braraRo, saturation, multiplier);
        if (!verifyOnly)
        {
            string datumPath = Path.Combine(clientDir, dataFileName);
            SkySectorObjects.WriteAtomic(datumPath, dataBytes);
            string datumMeta = SkyUnityImport.GuidForSpeedFile(file.RegionId, file.SectorKey, dataFileName);
            SkySectorObjects.WriteAtomic(datumPath + ".meta",
                Encoding.UTF8.GetBytes(SkyUnityImport.TextAssetMeta(datumMeta)));
            files.Add(datumPath);
            files.Add(datumPath + ".meta");
            // The manifest is patched and written only after all planes and the data file are in
            // place; an exception earlier leaves the manifest file as it was.
            PatchManifest(speedData, file, dataFileName, dataBytes, planes);
            SkySectorObjects.WriteAtomic(manifestPath, SkySectorObjects.Serialize(record));
            files.Add(manifestPath);
        }
        string suffix = verifyOnly ? " — только проверка, ничего не записано" : "";
        log?.WriteLine(FormattableString.Invariant(
            $"[speed-deliver] {file.SectorKey}: H1, плоскостей 4 ({bytes} Б, на месте {keptPlanes}), данные {dataBytes.Length} Б{suffix}"));
        // In verify mode Files is empty and PlanesKept is 0.
        return new SkySpeedDeliverResult { Files = files, PlaneBytes = bytes, PlanesKept = keptPlanes };
    }

    /// <summary>
    /// Плоскости — только из пакета, записанного под эту версию speed12: имя каждой плоскости 0..3,
    /// формат и sha256 в записи пакета, обязательное сравнение хэша speed12 в записи со sha256
    /// speedData манифеста. Любое несовпадение и любой отсутствующий файл — ошибка.
    /// </summary>
    private static Plane[] ReadPack(SkySectorRecipeFile file, string packDir, string speedSha,
        string dataVersion, int faceSize)
    {
        // The pack descriptor must sit in packDir under this fixed name; the plane files it names
        // are resolved against the same directory.
        string packPath = Path.Combine(packDir, "speed-pack.json");
        if (!File.Exists(packPath))
            throw new SkyRecipeException(packPath +
                ": no speed pack — run skybake speed-pack --variant FullChannels --layout hybrid.");
        JsonObject pack;
        // JSON parse errors are rethrown as SkyRecipeException with the original as inner
        // exception; valid JSON that is an array or scalar fails through the as-cast.
        try { pack = JsonNode.Parse(File.ReadAllBytes(packPath)) as JsonObject
                ?? throw new SkyRecipeException(packPath + ": not a JSON object."); }
        catch (JsonException ex) { throw new SkyRecipeException(packPath + ": " + ex.Message, ex); }
        Expect(pack, "format", "u2.sky.speed-pack.v1", packPath);
        Expect(pack, "sectorKey", file.SectorKey, packPath);
        Expect(pack, "variant", BraraRoPackingVariant.FullChannels.ToString(), packPath);
        Expect(pack, "planeLayout", "hybrid", packPath);
        Expect(pack, "dataVersion", dataVersion, packPath);
        // Tying the pack to the manifest's speedData sha256 rejects a pack built from an older
        // bake even when its format, variant and layout all match.
        if (Text(pack, "sourceSpeedSha256", packPath) != speedSha)
            throw new SkyRecipeException(
                $"{packPath}: the pack is made from another speed data ({Text(pack, "sourceSpeedSha256", packPath)}), " +
                $"the sector bake record has {speedSha} — repack from the sector speed12.");
        // If faceSize is absent the left side is null, which never equals an int, so a missing
        // value fails the same way as a different one.
        if ((pack["faceSize"] as JsonValue)?.GetValue<int>() != faceSize)
            throw new SkyRecipeException($"{packPath}: face size differs from the sector background ({faceSize}).");
        JsonArray records = pack["planes"] as JsonArray
            ?? throw new SkyRecipeException(packPath + ": planes are missing.");
        if (records.Count != 4)
            throw new SkyRecipeException($"{packPath}: {records.Count} planes, profile H1 " +
                "has 4.");
        var planes = new Plane[4];
        for (int p = 0; p < planes.Length; p++)
        {
            // Records are positional: entry p must carry the file name for index p, so reordered
            // entries fail even when all four files exist.
            if (records[p] is not JsonObject item)
                throw new SkyRecipeException($"{packPath}: plane {p} is not an object.");
            string name = Text(item, "file", packPath);
            if (name != BraraRoDelivery.PlaneFileName(file.SectorKey, p))
                throw new SkyRecipeException(
                    $"{packPath}: plane {p} is '{name}', expected '{BraraRoDelivery.PlaneFileName(file.SectorKey, p)}'.");
            Expect(item, "kind", "exr-half", packPath);
            Expect(item, "compressedFormatEstimate", BraraRoDelivery.PlaneFormat(p), packPath);
            string path = Path.Combine(packDir, name);
            if (!File.Exists(path))
                throw new SkyRecipeException(path + ": plane file is missing.");
            string shaInPack = Text(item, "sha256", packPath);
            // Each plane file is hashed and compared with its pack entry; the size stored next is
            // the file's actual length, which Write later compares with the client copy.
            if (SkySpeedData.Sha256(path) != shaInPack)
                throw new SkyRecipeException(path + ": sha256 differs from the pack record — the plane is replaced or damaged.");
            planes[p] = new Plane(name, new FileInfo(path).Length, shaInPack);
        }
        return planes;
    }

    /// <summary>Параметры отображения, уже записанные в encoding background-а при bake.</summary>
    private static (double Saturation, double Multiplier) Display(JsonObject manifest, SkySectorRecipeFile file,
        string manifestPath)
    {
        JsonObject encoding = manifest["background"]?["encoding"] as JsonObject
            ?? throw new SkyRecipeException(manifestPath + ": background.encoding is missing.");
        // The stored tonemapSaturation is not taken as is: it is recomputed from the recipe's
        // derived region family and must agree within 1e-12, so a recipe whose family changed
        // since the bake demands a rebake.
        double saturationInRecord = (encoding["tonemapSaturation"] as JsonValue
            ?? throw new SkyRecipeException(manifestPath + ": encoding.tonemapSaturation is missing.")).GetValue<double>();
        double multiplier = (encoding["skyboxMultiplier"] as JsonValue
            ?? throw new SkyRecipeException(manifestPath + ": encoding.skyboxMultiplier is missing.")).GetValue<double>();
        double saturationOfTheRecipe = SkyTonemap.DisplaySaturation(
            NebulaRecipeDerivation.DeriveRegion(NebulaRecipeBinding.ToGeneratorInput(file.Recipe).Region).Family);
        if (Math.Abs(saturationOfTheRecipe - saturationInRecord) > 1e-12)
            throw new SkyRecipeException(
                $"{manifestPath}: tonemapSaturation {saturationInRecord} differs from the sector family " +
                $"{saturationOfTheRecipe} — rebake the background.");
        // The negated comparison also rejects NaN, since NaN > 0 is false, and IsFinite rejects
        // positive infinity: 0, -1, NaN and +∞ all throw, 0.75 passes.
        if (!(multiplier > 0) || !double.IsFinite(multiplier))
            throw new SkyRecipeException(manifestPath + ": skyboxMultiplier must be positive.");
        return (saturationInRecord, multiplier);
    }

    private static byte[] DataBytes(SkySectorRecipeFile file, string speedSha, int faceSize, Plane[] planes,
        BraraRoParameters p, double saturation, double multiplier)
    {
        using var stream = new MemoryStream();
        // The writer has its own using block so that disposing it flushes all output into the
        // stream before ToArray reads the buffer.
        using (Utf8JsonWriter writer = new(stream, Indented))
        {
            // Properties come in a fixed order from fixed literals and the given inputs, so the
            // same inputs produce the same bytes and the same data hash.
            writer.WriteStartObject();
            writer.WriteString("format", "u2.sky.sector-speed.v1");
            writer.WriteString("regionId", file.RegionId);
            writer.WriteNumber("sectorId", file.SectorId);
            writer.WriteString("sectorKey", file.SectorKey);
            writer.WriteString("dataVersion", "sky-speed-spectral-v6-cs-2");
            writer.WriteString("sourceSpeedSha256", speedSha);
            writer.WriteString("profile", "H1");
            writer.WriteString("variant", BraraRoPackingVariant.FullChannels.ToString());
            writer.WriteString("planeLayout", "hybrid");
            writer.WriteNumber("faceSize", faceSize);
            writer.WriteStartArray("planes");
            // planes keeps pack order, so role, asset name and format for index i line up with the
            // file ReadPack checked at that index.
            for (int i = 0; i < planes.Length; i++)
            {
                writer.WriteStartObject();
                writer.WriteString("role", BraraRoDelivery.Role(i));
                writer.WriteString("file", planes[i].File);
                writer.WriteString("asset", BraraRoDelivery.PlaneAssetName(file.SectorKey, i));
                writer.WriteString("format", BraraRoDelivery.PlaneFormat(i));
                writer.WriteString("sha256", planes[i].Sha256);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteStartObject("braraRo");
            writer.WriteNumber("coldDustShare", p.ColdDustShare);
            writer.WriteNumber("floorGlow", p.FloorGlow);
            writer.WriteNumber("floorGlowWarmAddition", p.FloorGlowWarmAddition);
            writer.WriteNumber("glowThreshold", p.GlowThreshold);
            writer.WriteNumber("glowWeight", p.GlowWeight);
            writer.WriteBoolean("glowInWebGl", p.GlowInWebGl);
            writer.WriteNumber("webGlComponentDivisor", p.WebGlComponentDivisor);
            writer.WriteEndObject();
            writer.WriteStartObject("display");
            writer.WriteNumber("saturation", saturation);
            writer.WriteNumber("skyboxMultiplier", multiplier);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Блок speedData: доставленность, объявленная доставка и файлы. Прежний блок доставки
    /// заменяется целиком.
    /// </summary>
    private static void PatchManifest(JsonObject speedData, SkySectorRecipeFile file, string dataName, byte[] data,
        Plane[] planes)
    {
        speedData["deliveredToClients"] = true;
        var plane = new JsonArray();
        // Each entry records the plane's role, pack size, sha256 and .meta name; standaloneFormat
        // and webGlFormat are both set from the same PlaneFormat(p) value.
        for (int p = 0; p < planes.Length; p++)
            plane.Add(new JsonObject
            {
                ["role"] = BraraRoDelivery.Role(p),
                ["file"] = planes[p].File,
                ["bytes"] = planes[p].Bytes,
                ["sha256"] = planes[p].Sha256,
                ["unityImportMeta"] = planes[p].File + ".meta",
                ["standaloneFormat"] = BraraRoDelivery.PlaneFormat(p),
                ["webGlFormat"] = BraraRoDelivery.PlaneFormat(p),
            });
        // The old delivery block is dropped first, so no field from a previous delivery survives
        // in the new one.
        speedData.Remove("delivery");
        // The data file is hashed with SkyTextContentHash, while planes use SkySpeedData.Sha256;
        // ValidateRecord later checks each with the same function.
        speedData["delivery"] = new JsonObject
        {
            ["format"] = "u2.sky.speed-delivery.v1",
            ["profile"] = "H1",
            ["variant"] = BraraRoPackingVariant.FullChannels.ToString(),
            ["planeLayout"] = "hybrid",
            ["dataVersion"] = "sky-speed-spectral-v6-cs-2",
            ["data"] = new JsonObject
            {
                ["file"] = dataName,
                ["sha256"] = SkyTextContentHash.Sha256(data),
                ["sha256Rule"] = Sha256TextRule,
                ["unityImportMeta"] = dataName + ".meta",
                ["format"] = "u2.sky.sector-speed.v1",
            },
            ["planes"] = plane,
        };
    }

    /// <summary>
    /// Проверка записанной поставки: speed data в записи — доставлена, версия и профиль верны,
    /// файлы рядом с манифестом существуют с записанными sha256.
    /// </summary>
    public static IReadOnlyList<string> ValidateRecord(string manifestPath)
    {
        // Problems are collected rather than thrown; only an unreadable manifest, a missing
        // speedData or a missing delivery block ends the check early.
        var problems = new List<string>();
        JsonObject manifest;
        // IO and JSON errors both become a one-item result; parsed JSON that is not an object is
        // reported through a JsonException as well.
        try { manifest = JsonNode.Parse(File.ReadAllBytes(manifestPath)) as JsonObject
                ?? throw new JsonException("not an object"); }
        catch (Exception ex) when (ex is JsonException or IOException)
        { return [manifestPath + ": " + ex.Message]; }
        string directory = Path.GetDirectoryName(Path.GetFullPath(manifestPath))!;
        if (manifest["speedData"] is not JsonObject speedData)
            return [manifestPath + ": no speedData section"];
        if ((speedData["deliveredToClients"] as JsonValue)?.GetValue<bool>() != true)
            problems.Add("speedData.deliveredToClients is not true");
        // Without a delivery block nothing else can be checked, so the problems found so far are
        // returned with this one appended.
        if (speedData["delivery"] is not JsonObject delivery)
            return problems.Append("speedData.delivery is missing").ToArray();
        if (Str(delivery, "format") != "u2.sky.speed-delivery.v1")
            problems.Add("delivery.format must be 'u2.sky.speed-delivery.v1'");
        if (Str(delivery, "profile") != "H1")
            problems.Add("delivery.profile must be 'H1'");
        if (Str(delivery, "dataVersion") != "sky-speed-spectral-v6-cs-2"
            || Str(speedData, "version") != "sky-speed-spectral-v6-cs-2")
            problems.Add("speed data version must be 'sky-speed-spectral-v6-cs-2'");
        // If delivery has no data object, delivery["data"] is null and Str returns null, which is
        // then reported as a missing file.
        string? dataName = Str(delivery["data"], "file");
        string dataPath = Path.Combine(directory, dataName ?? "");
        // Names must be bare file names: "sub/a.json" differs from its GetFileName result "a.json"
        // and is reported missing, so delivered files are looked up only beside the manifest.
        if (dataName is null || dataName != Path.GetFileName(dataName) || !File.Exists(dataPath))
            problems.Add($"speed data file '{dataName}' is missing");
        else
        {
            byte[] dataBytes = File.ReadAllBytes(dataPath);
            if (SkyTextContentHash.Sha256(dataBytes) != Str(delivery["data"], "sha256"))
                problems.Add($"speed data {dataName} sha256 differs from the record");
            using JsonDocument doc = JsonDocument.Parse(dataBytes);
            // The source hash is compared only when the data file has sourceSpeedSha256; a file
            // without that property passes this check.
            if (doc.RootElement.TryGetProperty("sourceSpeedSha256", out JsonElement viaSha)
                && viaSha.GetString() != Str(speedData, "sha256"))
                problems.Add($"speed data {dataName} is made from another speed12");
        }
        // A planes value that is not an array, or does not have exactly four entries, gives one
        // problem and the per-plane checks are skipped.
        if (delivery["planes"] is not JsonArray planes || planes.Count != 4)
            problems.Add("delivery.planes must list 4 planes");
        else
            foreach (JsonNode? item in planes)
            {
                string? name = Str(item, "file");
                string plane = Path.Combine(directory, name ?? "");
                if (name is null || name != Path.GetFileName(name) || !File.Exists(plane))
                    problems.Add($"speed plane '{name}' is missing");
                else if (SkySpeedData.Sha256(plane) != Str(item, "sha256"))
                    problems.Add($"speed plane {name} sha256 differs from the record");
            }
        return problems;
    }

    /// <summary>
    /// Returns null when the node is null, the property is absent, or its value is not a JSON
    /// string, so a parsed number such as 5 yields null rather than "5".
    /// </summary>
    private static string? Str(JsonNode? node, string name)
        => (node?[name] as JsonValue)?.TryGetValue<string>(out string? value) == true ? value : null;
    /// <summary>
    /// Throwing form of Str, for places where a missing string must stop the command.
    /// </summary>
    private static string Text(JsonObject node, string name, string where)
        => Str(node, name) ?? throw new SkyRecipeException(where + ": '" + name + "' is missing.");
    private static void Expect(JsonObject node, string name, string expected, string where)
    {
        // A missing property makes actual null, which interpolates as '' in the message.
        string? actual = Str(node, name);
        if (actual != expected)
            throw new SkyRecipeException($"{where}: '{name}' is '{actual}', expected '{expected}'.");
    }

    /// <summary>
    /// Indentation is part of the data file's bytes and therefore of the hash stored for it.
    /// </summary>
    private static readonly JsonWriterOptions Indented = new() { Indented = true };
    /// <summary>
    /// Bytes is the pack file's length and Sha256 the pack record's hash, both checked against the
    /// file by ReadPack.
    /// </summary>
    private sealed record Plane(string File, long Bytes, string Sha256);
}

/// <summary>Камера: глаз в начале луча, +Z вперёд, +Y вверх, +X вправо.</summary>
public readonly record struct SkyCamera(SkyVec3 Right, SkyVec3 Up, SkyVec3 Forward)
{
    /// <summary>Камера, смотрящая по <paramref name="forward"/>. Крен — вокруг взгляда.</summary>
    public static SkyCamera Look(SkyVec3 forward, SkyVec3 worldUp)
    {
        SkyVec3 f = forward.Normalized();
        // worldUp only fixes roll: right is worldUp × f, and up is rebuilt as f × right, so the
        // axes are orthonormal even when worldUp is not perpendicular to forward. Example: forward
        // (0,0,1) with worldUp (0,1,0) gives right (1,0,0) and up (0,1,0). forward must not be
        // parallel to worldUp, because their cross product is then zero.
        SkyVec3 right = worldUp.Cross(f).Normalized();
        return new SkyCamera(right, f.Cross(right), f);
    }

    /// <summary>Единичный луч через центр пикселя на плоскости на единичном расстоянии вперёд.</summary>
    public SkyVec3 Ray(int x, int y, int width, int height, double vfovDegrees)
    {
        // vfovDegrees is the full vertical field of view; the tangent of half of it is the
        // half-height of the image plane at distance one.
        double tan = Math.Tan(vfovDegrees * Math.PI / 180.0 / 2);
        // Both axes are scaled by height/2, so pixels are square and the horizontal extent follows
        // from width/height; the +0.5 aims at the pixel centre. Example: width 4, height 2, x 0 at
        // 90°: tan 1, u = (0.5 - 2) / 1 = -1.5.
        double u = ((x + 0.5 - width / 2.0) / (height / 2.0)) * tan;
        // v is negated because pixel rows grow downward while Up points up: row 0 of a
        // 2-pixel-high image at 90° gives v = -((0.5 - 1) / 1) = 0.5.
        double v = -((y + 0.5 - height / 2.0) / (height / 2.0)) * tan;
        SkyVec3 d = (Right * u + Up * v + Forward).Normalized();
        // The normalized direction is returned with each component cast to float.
        return new SkyVec3((float)d.X, (float)d.Y, (float)d.Z);
    }
}
