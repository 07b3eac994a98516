/*
 * Bakes the celestial objects of one sky sector into a JSON data file next to an existing
 * background bake, and records that file in the bake's manifest.json. Write first loads the
 * manifest and stops unless it matches the recipe's sector key, background input hash and
 * background generator string. It then generates the object set, deletes stale per-sector PNG
 * maps, and serializes light, landmarks and objects through small rounding helpers. The data file
 * and its import meta are written through temp-file moves and read back by Validate before the
 * manifest is patched, so the manifest only points at data that passed the structural check.
 * ValidateRecord runs Validate again after checking the manifest's objects entry and content hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;

namespace ALRALOR.Tools.SkyBake
{
    /// <summary>
    /// Stateless: every member works only from its arguments and files on disk, plus one shared
    /// read-only writer options instance.
    /// </summary>
    public static class SkySectorObjects
    {
        /// <summary>
        /// Written into every data file and compared by Validate, so a data file carrying any other
        /// format string fails validation.
        /// </summary>
        public const string DataFormat = "u2.sky.sector-objects.v2";
        /// <summary>
        /// Replaces the manifest's top-level format once PatchManifest has added the objects
        /// section.
        /// </summary>
        public const string ManifestFormatWithObjects = "u2.sky.bake-manifest.v2";
        public const string ManifestFileName = "manifest.json";

        /// <summary>
        /// Example: sector key "a1" gives "sky-a1.objects.json". The key is inserted as is. The
        /// .json ending keeps this name out of the "sky-{key}.*.png" pattern that
        /// RemoveObsoleteMaps deletes.
        /// </summary>
        public static string DataFileName(string sectorKey) => "sky-" + sectorKey + ".objects.json";

        /// <summary>
        /// Returns the data path, the files written in order (data, data meta, manifest) and the
        /// data size in bytes. The optional log receives only one summary line at the end.
        /// </summary>
        public static SkyObjectsResult Write(SkySectorRecipeFile file, string directory, TextWriter log = null)
        {
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException("Output directory required.", nameof(directory));

            var manifestPath = Path.Combine(directory, ManifestFileName);
            // Runs before anything is generated or deleted, so a missing or mismatched background
            // aborts with no file touched. Because the manifest must exist, the directory also
            // exists by the time RemoveObsoleteMaps lists it.
            var record = ReadBackgroundRecord(manifestPath, file);
            var set = CelestialObjectsGenerator.Generate(file.Recipe);

            var written = new List<string>();
            // Stale maps are removed before the new data is written and before validation runs.
            RemoveObsoleteMaps(directory, file.SectorKey);

            var dataName = DataFileName(file.SectorKey);
            var dataPath = Path.Combine(directory, dataName);
            // The byte array is kept so the same bytes feed the size in the result and the hash in
            // the manifest.
            byte[] bytes = DataBytes(file, set);
            WriteAtomic(dataPath, bytes);
            // The meta text holds a GUID that SkyUnityImport derives from the region id, sector
            // key and data file name.
            WriteAtomic(dataPath + ".meta",
                System.Text.Encoding.UTF8.GetBytes(SkyUnityImport.TextAssetMeta(SkyUnityImport.GuidForObjectFile(file.RegionId, file.SectorKey, dataName))));
            // Reads the written file back from disk rather than checking the in-memory set, so
            // what is checked is exactly what a later reader sees. On failure the data and meta
            // files stay written, but the manifest is left unchanged.
            var errors = Validate(dataPath);
            if (errors.Count > 0)
            {
                throw new SkyRecipeException(
                    dataPath + ": written objects are invalid: " + string.Join("; ", errors), null);
            }
            written.Add(dataPath);
            written.Add(dataPath + ".meta");

            // Mutates the record loaded at the start; the manifest is not re-read in between.
            PatchManifest(record, file, set, dataName, bytes);
            WriteAtomic(manifestPath, Serialize(record));
            written.Add(manifestPath);

            if (log != null) log.WriteLine($"[skybake] {file.SectorKey}: объекты {set.Objects.Count}, данные {bytes.Length} Б");
            return new SkyObjectsResult { DataPath = dataPath, Files = written, DataBytes = bytes.Length };
        }

        /// <summary>Фоновый бейк должен быть того же ключа: иначе объекты встанут не на те звёзды.</summary>
        internal static JsonObject ReadBackgroundRecord(string manifestPath, SkySectorRecipeFile file)
        {
            // A missing manifest means the background stage has not produced a record in this
            // directory.
            if (!File.Exists(manifestPath))
            {
                throw new SkyRecipeException(manifestPath + ": no background bake record — bake the sector background first.", null);
            }
            JsonObject record;
            try
            {
                // Malformed JSON throws JsonException, which is rewrapped below with the path.
                // Valid JSON whose root is not an object is rejected by the ?? throw.
                record = JsonNode.Parse(File.ReadAllBytes(manifestPath)) as JsonObject
                    ?? throw new SkyRecipeException(manifestPath + ": bake record is not a JSON object.", null);
            }
            catch (System.Text.Json.JsonException exception)
            {
                throw new SkyRecipeException(manifestPath + ": " + exception.Message, exception);
            }
            // Hashes are recomputed from the current recipe. Any recipe change that alters
            // SmoothBackgroundInputHash therefore forces a background rebake before objects can be
            // written.
            var expected = SkyGenerationInput.Create(file.Recipe);
            // Each lookup yields null when the key or the bakeKey object is absent, so a record
            // missing these fields fails the comparison below.
            var sectorKey = (record["sectorKey"] as JsonValue)?.GetValue<string>();
            var bakeInput = (record["bakeKey"]?["inputHash"] as JsonValue)?.GetValue<string>();
            var generator = (record["bakeKey"]?["generatorVersion"] as JsonValue)?.GetValue<string>();
            // All three values must match. The generator is compared against a fixed literal,
            // which the message repeats.
            if (sectorKey != file.SectorKey
                || bakeInput != expected.SmoothBackgroundInputHash.Value
                || generator != "sky-nebula-lookdev-v2-cs-5")
            {
                throw new SkyRecipeException(
                    $"{manifestPath}: background was baked for sector '{sectorKey}' from input {bakeInput} by '{generator}', the recipe needs " +
                    $"'{file.SectorKey}' / {expected.SmoothBackgroundInputHash.Value} / '{"sky-nebula-lookdev-v2-cs-5"}' — rebake the background first.", null);
            }
            return record;
        }

        /// <summary>
        /// Deletes every sky-{sectorKey}.*.png in the directory, and a .meta of the same name when
        /// one exists. Example: key "a1" matches sky-a1.surface.png but not sky-a1.objects.json.
        /// </summary>
        static void RemoveObsoleteMaps(string directory, string sectorKey)
        {
            foreach (var path in Directory.GetFiles(directory, "sky-" + sectorKey + ".*.png"))
            {
                File.Delete(path);
                if (File.Exists(path + ".meta"))
                {
                    File.Delete(path + ".meta");
                }
            }
        }

        /// <summary>Записанный фон дополняется секциями объектов; background.* остаётся нетронутым.</summary>
        static void PatchManifest(JsonObject manifest, SkySectorRecipeFile file, SectorCelestialSet set, string dataName, byte[] data)
        {
            // The input is rebuilt from the recipe here, and it supplies the three recipe hashes
            // recorded below.
            var input = SkyGenerationInput.Create(file.Recipe);
            manifest["format"] = ManifestFormatWithObjects;
            // Existing recipe keys not set below are kept. A missing or non-object recipe entry is
            // replaced by a fresh object.
            var recipe = manifest["recipe"] as JsonObject ?? new JsonObject();
            recipe["sectorFile"] = Path.GetFileName(file.SectorPath);
            recipe["sectorFileSha256"] = file.SectorFileSha256;
            recipe["regionFile"] = Path.GetFileName(file.RegionPath);
            recipe["regionFileSha256"] = file.RegionFileSha256;
            recipe["recipeRevision"] = file.Recipe.RecipeRevision;
            recipe["sectorVisualRecipeHash"] = input.SectorVisualRecipeHash.Value;
            recipe["starCatalogInputHash"] = input.StarCatalogInputHash.Value;
            recipe["celestialObjectsInputHash"] = input.CelestialObjectsInputHash.Value;
            manifest["recipe"] = recipe;

            var objects = new JsonObject();
            objects["file"] = dataName;
            // Hashes exactly the bytes written to disk. ValidateRecord recomputes the hash the
            // same way from the file and compares the two strings ordinally.
            objects["sha256"] = SkyTextContentHash.Sha256(data);
            objects["sha256Rule"] = "text: CRLF -> LF before SHA-256";
            objects["unityImportMeta"] = dataName + ".meta";
            objects["format"] = DataFormat;
            objects["bakeKey"] = BakeKeyNode(set);
            // Removing first drops any earlier objects section and makes the new one the last key,
            // since serialization follows insertion order. Assigning alone would keep the old key
            // position.
            manifest.Remove("objects");
            manifest["objects"] = objects;
        }

        /// <summary>
        /// Builds a fresh node on each call, because a JsonNode can have only one parent. DataBytes
        /// writes one copy into the data and PatchManifest attaches another to the manifest, so
        /// both carry the same input hash and generator version.
        /// </summary>
        static JsonObject BakeKeyNode(SectorCelestialSet set) => new JsonObject
        {
            ["inputHash"] = set.InputHash.Value,
            ["generatorVersion"] = set.GeneratorVersion,
            ["bakeEnvironmentFingerprint"] = SkyBakePipeline.EnvironmentFingerprint()
        };

        /// <summary>Канонический вид: порядок ключей как положили в узел, отступ 2 пробела.</summary>
        internal static byte[] Serialize(JsonNode node)
        {
            // The inner using disposes, and so flushes, the writer before the stream is copied.
            // Reading the stream inside that block could return an incomplete buffer.
            using (var memory = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(memory, Indented))
                {
                    // With the shared Indented options, keys come out in the order the node holds
                    // them.
                    node.WriteTo(writer, null);
                }
                return memory.ToArray();
            }
        }

        /// <summary>Рядом с конечным лежит .tmp: если запись оборвалась, обрывок не читается за настоящий.</summary>
        internal static void WriteAtomic(string path, byte[] bytes)
        {
            // If WriteAllBytes fails, the target keeps its previous content. A leftover .tmp is
            // simply overwritten on the next attempt.
            var temporary = path + ".tmp";
            File.WriteAllBytes(temporary, bytes);
            // Move with overwrite set replaces an existing target in one call instead of deleting
            // it first.
            File.Move(temporary, path, true);
        }

        /// <summary>
        /// Only indentation is set. Every other option keeps the System.Text.Json defaults,
        /// including default escaping of non-ASCII text.
        /// </summary>
        static readonly JsonWriterOptions Indented = new JsonWriterOptions
        {
            Indented = true
        };

        /// <summary>
        /// Writes the data document by hand, so the call order below is the key order in the file:
        /// identity fields, bakeKey, frame text, mappings, light, landmarks, then objects.
        /// </summary>
        static byte[] DataBytes(SkySectorRecipeFile file, SectorCelestialSet set)
        {
            using (var memory = new MemoryStream())
            {
                // Disposing the writer flushes it before ToArray reads the stream.
                using (var writer = new Utf8JsonWriter(memory, Indented))
                {
                    writer.WriteStartObject();
                    writer.WriteString("format", DataFormat);
                    writer.WriteString("regionId", file.RegionId);
                    writer.WriteNumber("sectorId", file.SectorId);
                    writer.WriteString("sectorKey", file.SectorKey);
                    writer.WriteString("scopeKey", file.Recipe.ScopeKey);
                    writer.WriteString("recipeRevision", file.Recipe.RecipeRevision);
                    writer.WritePropertyName("bakeKey");
                    // Same node shape as objects.bakeKey in the manifest.
                    BakeKeyNode(set).WriteTo(writer, null);
                    // A fixed description for readers of the file. Every direction vector later in
                    // the document is expressed in this frame.
                    writer.WriteString("frame", "directions: unit vectors in the sector cubemap frame = Unity world (x east, y up, z north), skybox rotation 0");

                    writer.WriteStartObject("mappings");
                    writer.WriteString("planet-shading", "planet.shading and rings[].shading: parameters of the shader U2/Sky/CelestialPlanet as is (port of the v4 planets); " +
                        "disk frame: x right, y = planet pole projected on the sky, z toward the viewer, lengths in planet radii; surfaceColors (4 x rgb), ring color and moon colors are the values v4 passed to Material.SetColor; " +
                        "planet.shading.spot (only when present): one great spot, center in the disk frame, semiMajor along the bands");
                    writer.WriteEndObject();

                    // Numbers inside light go through Num, Vec and Col, so they are rounded to 9
                    // decimals like all other doubles.
                    var light = set.Light;
                    writer.WriteStartObject("light");
                    writer.WriteString("primaryObjectId", light.PrimaryObjectId);
                    Vec(writer, "direction", light.Direction);
                    Col(writer, "linearColor", light.LinearColor);
                    Num(writer, "temperatureKelvin", light.TemperatureKelvin);
                    Num(writer, "intensity", light.Intensity);
                    writer.WriteStartObject("ambient");
                    // The enum is written as its name. Validate accepts only Flat or Trilight
                    // here.
                    writer.WriteString("mode", light.AmbientMode.ToString());
                    Col(writer, "sky", light.AmbientSky);
                    Col(writer, "equator", light.AmbientEquator);
                    Col(writer, "ground", light.AmbientGround);
                    writer.WriteEndObject();
                    Num(writer, "shadowStrength", light.ShadowStrength);
                    // shadowFill is present only when the light has one. Validate checks its shape
                    // only when the key exists.
                    if (light.ShadowFill.HasValue) Col(writer, "shadowFill", light.ShadowFill.GetValueOrDefault());
                    // Validate requires a profile name known to SkyColorGradingProfiles.
                    writer.WriteString("colorGrading", light.ColorGrading);
                    writer.WriteStartObject("nightFamily");
                    writer.WriteNumber("paletteCatalogVersion", light.NightFamilyPaletteVersion);
                    writer.WriteString("familyId", light.NightFamilyId);
                    writer.WriteEndObject();
                    writer.WriteEndObject();

                    // Прямые центра ветвей в системе координат куба: движку не нужен RegionSpace и его ось XZ.
                    var bridged = NebulaRecipeBinding.ToGeneratorInput(file.Recipe);
                    // Rebuilds the region derivation and sector rotation from the recipe, so the
                    // landmark directions are mapped through NebulaCubeBaker.CubeDirectionOf with
                    // the same inputs.
                    var derived = NebulaRecipeDerivation.DeriveRegion(bridged.Region);
                    var rotation = NebulaRecipeBinding.DeriveSector(bridged, derived);
                    writer.WriteStartObject("landmarks");
                    // The nebula landmark is the derived region axis, mapped into the cube frame
                    // and normalized to unit length as the frame text requires.
                    Vec(writer, "nebula", NebulaCubeBaker.CubeDirectionOf(derived, rotation, derived.Axis).Normalized());
                    writer.WriteStartArray("galaxies");
                    // One entry per recipe galaxy, in recipe order. Each direction is copied into
                    // a SkyVec3, mapped, then normalized.
                    foreach (var galaxy in file.Recipe.Galaxies)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("kind", galaxy.Kind.ToString());
                        Vec(writer, "direction", NebulaCubeBaker.CubeDirectionOf(derived, rotation, new SkyVec3(galaxy.Direction.X, galaxy.Direction.Y, galaxy.Direction.Z)).Normalized());
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                    writer.WriteEndObject();

                    writer.WriteStartArray("objects");
                    // Objects are written in the order the generated set holds them.
                    foreach (var o in set.Objects)
                    {
                        WriteObject(writer, o);
                    }
                    writer.WriteEndArray();

                    writer.WriteEndObject();
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// kind is "star" when Star is set and "planet" otherwise. An object with neither section
        /// is still labelled planet, and CheckObject then rejects it for lacking the planet
        /// section.
        /// </summary>
        static void WriteObject(Utf8JsonWriter w, CelestialObjectData o)
        {
            w.WriteStartObject();
            w.WriteString("id", o.Id);
            w.WriteString("kind", o.Star != null ? "star" : "planet");
            w.WriteString("archetype", o.Archetype.ToString());
            Vec(w, "direction", o.Direction);
            Num(w, "angularRadius", o.AngularRadius);
            w.WriteNumber("compositionPriority", o.CompositionPriority);
            // Зерно целиком пишется строкой, чтобы инструменты не прочли число неверно.
            w.WriteString("seed", o.Seed.ToString(CultureInfo.InvariantCulture));

            if (o.Star is StarData star)
            {
                w.WriteStartObject("star");
                Num(w, "temperatureKelvin", star.TemperatureKelvin);
                Col(w, "linearColor", star.LinearColor);
                w.WriteBoolean("colorAuthored", star.ColorAuthored);
                Num(w, "relativeLuminosity", star.RelativeLuminosity);
                // Any archetype other than MainSequenceStar is labelled Giant.
                w.WriteString("starKind", o.Archetype == CelestialArchetype.MainSequenceStar ? "MainSequence" : "Giant");
                Num(w, "brightness", star.Brightness);
                Num(w, "limbDarkening", star.LimbDarkening);
                Num(w, "coronaIntensity", star.CoronaIntensity);
                Num(w, "coronaOuterRadius", star.CoronaOuterRadius);
                Num(w, "coronaIrregularity", star.CoronaIrregularity);
                Num(w, "haloIntensity", star.HaloIntensity);
                Num(w, "haloRadius", star.HaloRadius);
                Num(w, "maxRadiance", star.MaxRadiance);
                Num(w, "coreWhite", star.CoreWhite);
                // Constant value; no animation parameters are stored for stars.
                w.WriteString("animation", "STATIC_BY_SEED");
                w.WriteStartObject("surface");
                w.WriteString("mode", star.SurfaceMode.ToString());
                Num(w, "strength", star.SurfaceStrength);
                Num(w, "scale", star.SurfaceScale);
                Num(w, "octaves", star.SurfaceOctaves);
                Num(w, "granulationContrast", star.GranulationContrast);
                Num(w, "laneStrength", star.LaneStrength);
                Num(w, "cellScale", star.CellScale);
                Num(w, "cellContrast", star.CellContrast);
                Num(w, "spotAmount", star.SpotAmount);
                Num(w, "spotScale", star.SpotScale);
                Num(w, "faculaeAmount", star.FaculaeAmount);
                // Unlike the object seed above, which is written as a string, the surface seed
                // goes through Num as a double rounded to 9 decimals.
                Num(w, "seed", star.SurfaceSeed);
                w.WriteEndObject();
                w.WriteEndObject();
            }

            if (o.Planet is PlanetBodyData body)
            {
                w.WriteStartObject("planet");
                w.WriteString("surfaceProfile", body.SurfaceProfile);
                w.WriteString("materialClass", body.MaterialClass.ToString());
                w.WriteStartArray("palette");
                // Palette entries are bare three-number arrays with no property names.
                foreach (var c in body.Palette) ColValue(w, c);
                w.WriteEndArray();
                Num(w, "atmosphereDepth", body.AtmosphereDepth);
                Col(w, "atmosphereColor", body.AtmosphereColor);
                Vec(w, "poleAxis", body.PoleAxis);
                w.WriteStartArray("rings");
                // Rings are written in body order, and an empty ring list gives an empty array.
                foreach (var ring in body.Rings)
                {
                    w.WriteStartObject();
                    w.WriteString("materialProfile", ring.MaterialProfile);
                    Num(w, "innerRadius", ring.InnerRadius);
                    Num(w, "outerRadius", ring.OuterRadius);
                    Vec(w, "normal", ring.Normal);
                    Num(w, "opacity", ring.Opacity);
                    // Every ring of the body gets the same shading block from body.Shading.Ring.
                    // When that is null, the rings have no shading and CheckObject reports each
                    // one.
                    if (body.Shading.Ring is PlanetRingShading ringShading) WriteRingShading(w, ringShading);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                // The shading object follows the rings inside the planet section.
                WriteShading(w, body.Shading);
                w.WriteEndObject();
            }

            w.WriteEndObject();
        }

        /// <summary>
        /// Serializes the planet shader parameters in the disk frame described by the
        /// planet-shading mapping text in DataBytes.
        /// </summary>
        static void WriteShading(Utf8JsonWriter w, PlanetShading s)
        {
            w.WriteStartObject("shading");
            // The shader class is written as its integer value, not its name.
            w.WriteNumber("shaderClass", (int)s.ShaderClass);
            Num(w, "insideLimb", s.InsideLimb);
            Nums(w, "seedBytes", s.SeedBytes);
            // Colors are flattened into one R, G, B sequence. Four colors give a 12-number array.
            Nums(w, "surfaceColors", s.SurfaceColors.SelectMany(c => new[] { c.R, c.G, c.B }));
            Num(w, "bandFrequency", s.BandFrequency);
            Num(w, "bandWarp", s.BandWarp);
            Num(w, "bandContrast", s.BandContrast);
            Num(w, "ambientLight", s.AmbientLight);
            Num(w, "limbDarkening", s.LimbDarkening);
            w.WriteStartArray("storms");
            foreach (var storm in s.Storms)
            {
                w.WriteStartObject();
                // Pairs become two-element arrays: center as [x, y] and rotation as [cos, sin].
                Nums(w, "center", new[] { storm.CenterX, storm.CenterY });
                Num(w, "radius", storm.Radius);
                Num(w, "strength", storm.Strength);
                Nums(w, "rotation", new[] { storm.RotationCos, storm.RotationSin });
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("moons");
            foreach (var moon in s.Moons)
            {
                w.WriteStartObject();
                Nums(w, "offset", new[] { moon.OffsetX, moon.OffsetY });
                // The moon radius is RadiusScale, written under the shorter key "radius".
                Num(w, "radius", moon.RadiusScale);
                Num(w, "phase", moon.Phase);
                Col(w, "color", moon.Color);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("craters");
            foreach (var crater in s.Craters)
            {
                w.WriteStartObject();
                Vec(w, "center", crater.Center);
                Num(w, "radius", crater.Radius);
                Num(w, "depth", crater.Depth);
                Num(w, "ejecta", crater.Ejecta);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            // Written as the enum name, as with the other enum fields.
            w.WriteString("rockyLook", s.RockyLook.ToString());
            // The spot section appears only when the shading has a spot.
            if (s.Spot is PlanetSpotShading spot)
            {
                w.WriteStartObject("spot");
                w.WriteString("style", spot.Style.ToString());
                Vec(w, "center", spot.Center);
                Num(w, "semiMajor", spot.SemiMajor);
                Num(w, "elongation", spot.Elongation);
                Col(w, "color", spot.Color);
                Num(w, "contrast", spot.Contrast);
                Num(w, "swirlPhase", spot.SwirlPhase);
                Num(w, "wake", spot.Wake);
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }

        /// <summary>
        /// The two profiles are written with WriteNumber directly and skip the 9-decimal rounding.
        /// The color becomes four numbers: R, G, B, then alpha.
        /// </summary>
        static void WriteRingShading(Utf8JsonWriter w, PlanetRingShading r)
        {
            w.WriteStartObject("shading");
            w.WriteNumber("densityProfile", r.DensityProfile);
            w.WriteNumber("materialProfile", r.MaterialProfile);
            Num(w, "zoneDensity", r.ZoneDensity);
            Nums(w, "color", new[] { r.Color.R, r.Color.G, r.Color.B, r.ColorAlpha });
            Nums(w, "gapCenters", r.GapCenters);
            Nums(w, "gapWidths", r.GapWidths);
            w.WriteEndObject();
        }

        /// <summary>
        /// Writes a named array and rounds each element through R9. An empty sequence gives [].
        /// </summary>
        static void Nums(Utf8JsonWriter w, string name, IEnumerable<double> values)
        {
            w.WriteStartArray(name);
            foreach (var v in values) w.WriteNumberValue(R9(v));
            w.WriteEndArray();
        }

        /// <summary>Округление до 9 знаков после запятой; -0 пишется как 0.</summary>
        static double R9(double v)
        {
            // Math.Round uses banker's rounding at an exact midpoint by default. Example:
            // 0.1234567894 becomes 0.123456789.
            var rounded = Math.Round(v, 9);
            // Because -0.0 == 0.0 is true, a negative zero (for example -1e-12 after rounding) is
            // replaced by positive 0. NaN fails the comparison and passes through, and
            // Utf8JsonWriter throws on non-finite numbers.
            return rounded == 0.0 ? 0.0 : rounded;
        }

        /// <summary>
        /// Named scalar, rounded like every array element.
        /// </summary>
        static void Num(Utf8JsonWriter w, string name, double v) => w.WriteNumber(name, R9(v));

        /// <summary>
        /// A vector becomes [x, y, z], each component rounded.
        /// </summary>
        static void Vec(Utf8JsonWriter w, string name, SkyVec3 v)
        {
            w.WriteStartArray(name);
            w.WriteNumberValue(R9(v.X));
            w.WriteNumberValue(R9(v.Y));
            w.WriteNumberValue(R9(v.Z));
            w.WriteEndArray();
        }

        /// <summary>
        /// Named color. ColValue alone writes the unnamed form used inside arrays such as the
        /// palette.
        /// </summary>
        static void Col(Utf8JsonWriter w, string name, SkyColor c)
        {
            w.WritePropertyName(name);
            ColValue(w, c);
        }

        /// <summary>
        /// A color becomes [r, g, b]. Any alpha is written separately by the callers that need it.
        /// </summary>
        static void ColValue(Utf8JsonWriter w, SkyColor c)
        {
            w.WriteStartArray();
            w.WriteNumberValue(R9(c.R));
            w.WriteNumberValue(R9(c.G));
            w.WriteNumberValue(R9(c.B));
            w.WriteEndArray();
        }

        /// <summary>Структурный контроль данных: форматы и опознанность записей. Пустой список — данные годны.</summary>
        public static IReadOnlyList<string> Validate(string dataPath)
        {
            // Collects every error instead of stopping at the first. Only a missing file or
            // unparsable JSON returns a single error early.
            var errors = new List<string>();
            if (!File.Exists(dataPath))
            {
                return new[] { dataPath + ": no sector objects data" };
            }
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(File.ReadAllBytes(dataPath));
            }
            catch (JsonException exception)
            {
                return new[] { dataPath + ": " + exception.Message };
            }
            // The using disposes the parsed document's pooled buffers on every return path below.
            using (document)
            {
                var root = document.RootElement;
                // Str returns null for a missing or non-string value, so a missing format is
                // reported the same way as a wrong one.
                if (Str(root, "format") != DataFormat) errors.Add("format must be '" + DataFormat + "'");
                // Compared with SkyCelestialVersions.Generator, which is separate from the
                // background generator literal checked in ReadBackgroundRecord.
                if (!root.TryGetProperty("bakeKey", out var bakeKey) || Str(bakeKey, "generatorVersion") != SkyCelestialVersions.Generator)
                {
                    errors.Add("bakeKey.generatorVersion must be '" + SkyCelestialVersions.Generator + "'");
                }

                // A top-level maps key is an error even if its content is empty.
                if (root.TryGetProperty("maps", out _)) errors.Add("maps are not part of the data: planets and rings are drawn from shader parameters");

                // Ordinal set of star ids collected by CheckObject and used for the primary light
                // check. Duplicate ids collapse without an error.
                var stars = new HashSet<string>(StringComparer.Ordinal);
                if (root.TryGetProperty("objects", out var objects) && objects.ValueKind == JsonValueKind.Array)
                {
                    foreach (var o in objects.EnumerateArray())
                    {
                        CheckObject(o, stars, errors);
                    }
                }
                else errors.Add("objects must be an array");

                // If objects is missing or not an array, the set stays empty, so that one problem
                // also produces the primary-light error.
                var primary = root.TryGetProperty("light", out var light) ? Str(light, "primaryObjectId") : null;
                if (primary == null || !stars.Contains(primary))
                {
                    errors.Add("light.primaryObjectId '" + primary + "' is not a star of this sector");
                }
                // Light details are checked only when a primary id string was found. That also
                // guarantees light was bound by TryGetProperty.
                if (primary != null)
                {
                    if (!light.TryGetProperty("ambient", out var ambient) || Str(ambient, "mode") is not ("Flat" or "Trilight"))
                    {
                        errors.Add("light.ambient.mode must be Flat or Trilight");
                    }
                    var grading = Str(light, "colorGrading");
                    if (string.IsNullOrEmpty(grading) || !SkyColorGradingProfiles.IsKnown(grading))
                    {
                        errors.Add("light.colorGrading '" + grading + "' is not a known profile");
                    }
                    // A present shadowFill must be an array of exactly three numbers, each finite
                    // and not negative. For example, [0.1, 0, 0.2] passes and [0.1, -0.2, 0]
                    // fails.
                    if (light.TryGetProperty("shadowFill", out var fill) && (fill.ValueKind != JsonValueKind.Array || fill.GetArrayLength() != 3 || fill.EnumerateArray().Any(c => c.ValueKind != JsonValueKind.Number || !(c.GetDouble() >= 0.0) || !double.IsFinite(c.GetDouble()))))
                    {
                        errors.Add("light.shadowFill must be three non-negative numbers");
                    }
                }
            }
            return errors;
        }

        /// <summary>Запись в record наследует проверку данных: её контрольная сумма ложная, если данных нет или они кривые.</summary>
        public static IReadOnlyList<string> ValidateRecord(string manifestPath)
        {
            // Missing file, bad JSON, missing section, bad file name and missing data each return
            // one error immediately.
            if (!File.Exists(manifestPath)) return new[] { manifestPath + ": no bake record" };
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
            }
            catch (JsonException exception)
            {
                return new[] { manifestPath + ": " + exception.Message };
            }
            using (document)
            {
                if (!document.RootElement.TryGetProperty("objects", out var section) || section.ValueKind != JsonValueKind.Object)
                {
                    return new[] { manifestPath + ": no objects section" };
                }
                var file = Str(section, "file") ?? "";
                // Rejects empty names and any name with a directory part. "sub/x.json" yields
                // "x.json" from GetFileName and so fails the equality.
                if (file.Length == 0 || file != Path.GetFileName(file))
                {
                    return new[] { manifestPath + ": objects.file '" + file + "' must be a file name next to the record" };
                }
                // Resolved against the manifest's full directory, not the current working
                // directory.
                var path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(manifestPath)), file);
                if (!File.Exists(path)) return new[] { manifestPath + ": objects data " + file + " is missing" };
                var errors = new List<string>();
                // A hash mismatch is recorded, but the data is still validated, so one call can
                // report both problems.
                if (!string.Equals(Str(section, "sha256"), SkyTextContentHash.Sha256(File.ReadAllBytes(path)), StringComparison.Ordinal))
                {
                    errors.Add(manifestPath + ": objects data " + file + " sha256 differs from the record");
                }
                errors.AddRange(Validate(path));
                return errors;
            }
        }

        /// <summary>
        /// Missing id or archetype become empty strings so the messages still print.
        /// </summary>
        static void CheckObject(JsonElement o, HashSet<string> stars, List<string> errors)
        {
            var id = Str(o, "id") ?? "";
            var archetype = Str(o, "archetype") ?? "";

            // A kind without its matching section falls through to the final else branch.
            if (Str(o, "kind") == "star" && o.TryGetProperty("star", out var star))
            {
                // The id is added before the surface and archetype checks, so a star with errors
                // still counts for the primary light check.
                stars.Add(id);
                // The surface must be an object whose mode is exactly None or Procedural.
                if (!star.TryGetProperty("surface", out var surface) || surface.ValueKind != JsonValueKind.Object || Str(surface, "mode") is not ("None" or "Procedural"))
                {
                    errors.Add("object '" + id + "': star surface parameters are missing");
                }
                if (archetype.Length == 0) errors.Add("object '" + id + "': archetype is missing");
            }
            else if (Str(o, "kind") == "planet" && o.TryGetProperty("planet", out var planet))
            {
                if (!planet.TryGetProperty("shading", out var shading) || shading.ValueKind != JsonValueKind.Object) errors.Add("object '" + id + "': planet shading parameters are missing");
                if (planet.TryGetProperty("surface", out _)) errors.Add("object '" + id + "': planet surface map is not part of the data");
                // Rings are optional: a missing or non-array rings entry is not reported.
                if (planet.TryGetProperty("rings", out var rings) && rings.ValueKind == JsonValueKind.Array)
                {
                    foreach (var ring in rings.EnumerateArray())
                    {
                        if (ring.TryGetProperty("map", out _)) errors.Add("object '" + id + "': ring map is not part of the data");
                        if (!ring.TryGetProperty("shading", out var ringShading) || ringShading.ValueKind != JsonValueKind.Object) errors.Add("object '" + id + "': ring shading parameters are missing");
                    }
                }
            }
            else errors.Add("object '" + id + "': kind must be star or planet with its section");
        }

        /// <summary>
        /// Returns null unless e is an object with a string property of that name, so callers treat
        /// absence and wrong type alike.
        /// </summary>
        static string Str(JsonElement e, string name)
        {
            return e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        }
    }
}
