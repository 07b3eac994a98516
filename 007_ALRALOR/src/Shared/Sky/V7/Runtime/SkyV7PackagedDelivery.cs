/*
 * Checks what a v7 build may ship. IsBakedAsset classifies a path by its directory segments and by
 * its normalized file name. IsBakedJson opens JSON files, which may be gzip or Brotli compressed,
 * and recognizes bake, speed and smooth-background manifests by their content. The Validate
 * methods run both checks over an output directory, a StreamingAssets directory or a packed
 * inventory. They throw InvalidOperationException at the first baked artifact or at the first
 * required shader or asset that is missing. SkyV7WebGlProfilePolicy holds the WebGL rule for when
 * a profile must be configured and builds the fixed 1024 profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
namespace ALRALOR.Shared.Sky.V7.Runtime
{
    /// <summary>Pure v7 package validation/policy for the editor build entry.</summary>
    public static class SkyV7ReleaseDeliveryPolicy
    {
        /// <summary>True for every artifact owned by the v7 minimal sky path.</summary>
        public static bool IsBakedAsset(string path)
        {
            // The path is normalized to forward slashes and wrapped in slashes, so directory tests
            // match whole segments only. For example, "Assets\Sky\Generated\a.png" becomes
            // "/Assets/Sky/Generated/a.png/" and matches "/Sky/Generated/".
            path = (path ?? "").Replace('\\', '/').Trim('/');
            string project = "/" + path + "/";
            string name = path.Substring(path.LastIndexOf('/') + 1).ToLowerInvariant();
            // Suffixes are stripped in a fixed order: .meta, then .br or .gz, then .manifest. So
            // "x.manifest.gz.meta" reduces to "x", but "x.gz.manifest" keeps its ".gz".
            if (name.EndsWith(".meta", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 5);
            if (name.EndsWith(".br", StringComparison.Ordinal) || name.EndsWith(".gz", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 3);
            if (name.EndsWith(".manifest", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 9);
            // Names starting with "speed" or "h1" count as baked only through the return at the
            // end, and only with an .exr, .bytes or .asset extension.
            bool isActualDiagnostic = name.StartsWith("speed", StringComparison.Ordinal) || name.StartsWith("h1", StringComparison.Ordinal);
            // Directory tests ignore case. Name tests are ordinal, but the name was already
            // lowercased. For example, "Sky-01.Cube.EXR.meta" reduces to "sky-01.cube.exr" and
            // matches the .cube.exr test.
            if (project.IndexOf("/Sky/Generated/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                project.IndexOf("/Materials/Skybox/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                project.IndexOf("/StreamingAssets/Skies/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                project.IndexOf("/StreamingAssets/SkyV5/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                project.IndexOf("/StreamingAssets/SkyV5.meta/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                IsLegacyArtifactName(name) ||
                name.EndsWith(".skybundle", StringComparison.Ordinal) ||
                name.Contains(".skybundle.") || name.EndsWith(".cube.exr", StringComparison.Ordinal) ||
                name.Contains(".cube.exr.") || name.EndsWith(".bc6h", StringComparison.Ordinal) ||
                name.Contains(".bc6h.") ||
                (name.EndsWith(".exr", StringComparison.Ordinal) &&
                    (name.StartsWith("sky-", StringComparison.Ordinal) || name.Contains("star"))) ||
                (name.StartsWith("sky-", StringComparison.Ordinal) &&
                    name.EndsWith(".speed.json", StringComparison.Ordinal)) ||
                (name.StartsWith("sky_", StringComparison.Ordinal) &&
                    name.EndsWith("_skybox.mat", StringComparison.Ordinal)) ||
                (name.EndsWith(".cubemap", StringComparison.Ordinal) &&
                    (name.Contains("star") || name.Contains("sky"))))
                return true;
            return isActualDiagnostic && (name.EndsWith(".exr", StringComparison.Ordinal) ||
                name.EndsWith(".bytes", StringComparison.Ordinal) || name.EndsWith(".asset", StringComparison.Ordinal));
        }

        /// <summary>
        /// The listed names are compared only after lowercasing and suffix stripping, so their
        /// .meta, compressed and .manifest forms match as well.
        /// </summary>
        static bool IsLegacyArtifactName(string name)
        {
            switch (name)
            {
                case "sectorskymanifest.asset":
                case "sectorskydeliverytable.asset":
                case "sectorskydeliverytable_speed.asset":
                case "smooth-background-manifest.json":
                case "smooth-background-bake-master-hdr-manifest.json":
                case "smooth-background-webgl-high-ldr-manifest.json":
                case "smooth-background-standalone-hdr-manifest.json":
                case "smooth-background-webgl-baseline-ldr.png":
                case "smooth-background-webgl-high-ldr.png":
                case "smooth-background-standalone-hdr.exr":
                case "smooth-background-bake-master-hdr.exr":
                case "smooth-background-contact-sheet.png":
                case "smooth-background-bake-master-hdr-contact-sheet.png":
                case "smooth-background-webgl-high-ldr-contact-sheet.png":
                case "smooth-background-standalone-hdr-contact-sheet.png":
                case "smooth-background-1024-hdr-tone-mapped-contact-sheet.png":
                case "smooth-background-1024-ldr-contact-sheet.png":
                    return true;
                default:
                    return false;
            }
        }

        static bool IsBakedJson(string path, Func<string, Stream> openJson)
        {
            // Only a .gz or .br ending is peeled off before looking for .json, so "a.json.gz" is
            // opened while "a.txt.gz" returns false without being read.
            bool gzip = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase);
            bool brotli = path.EndsWith(".br", StringComparison.OrdinalIgnoreCase);
            bool isJson = (gzip || brotli ? path.Substring(0, path.Length - 3) : path)
                .EndsWith(".json", StringComparison.OrdinalIgnoreCase);
            if (!isJson) return false;
            try
            {
                // The decompressor is opened with leaveOpen true, and the outer using disposes the
                // raw stream. A plain .json file is read from the raw stream directly.
                using (Stream raw = openJson(path))
                using (Stream inner = !gzip && !brotli ? null :
                    gzip ? (Stream)new GZipStream(raw, CompressionMode.Decompress, true) :
                    (Stream)new BrotliStream(raw, CompressionMode.Decompress, true))
                using (XmlDictionaryReader reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(
                    inner ?? raw, XmlDictionaryReaderQuotas.Max))
                {
                    // JsonReaderWriterFactory maps JSON onto XML, with each value's kind held in a
                    // "type" attribute. A root that is not an object, for example an array, is not
                    // classified as baked.
                    XElement root = XElement.Load(reader);
                    if ((string)root.Attribute("type") != "object") return false;
                    // Any "format" property holding one of the three listed string values marks
                    // the file as baked; otherwise the smooth-background shape is tested.
                    return JsonProperties(root, "format").Any(format =>
                    {
                        string value = ReadString(format);
                        return value == "u2.sky.bake-manifest.v1" || value == "u2.sky.bake-manifest.v2" ||
                            value == "u2.sky.sector-speed.v1";
                    }) || IsSmoothBackgroundManifest(root);
                }
            }
            // Non-JSON is a valid v7 delivery; unreadable JSON it cannot classify must stop output.
            catch (XmlException) { return false; }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException || error is InvalidDataException)
            { throw new InvalidOperationException("Не удалось проверить содержимое JSON: " + path, error); }
        }

        static bool IsSmoothBackgroundManifest(XElement root)
        {
            XElement version = JsonProperties(root, "manifestVersion").FirstOrDefault();
            // The version must be a JSON number whose text is exactly "1", so "1.0" does not
            // match.
            if ((string)version?.Attribute("type") != "number" || version.Value != "1") return false;
            XElement variant = JsonProperties(root, "variant").FirstOrDefault();
            if ((string)variant?.Attribute("type") != "object") return false;
            string format = ReadString(JsonProperties(variant, "containerFormat").FirstOrDefault());
            string artifactFile = ReadString(JsonProperties(variant, "artifactFile").FirstOrDefault());
            // Each container format is accepted only together with its two matching artifact file
            // names; a PNG format paired with an EXR artifact does not match.
            return (format == "PNG_RGBA8_CUBEMAP_CROSS" &&
                    (artifactFile == "smooth-background-webgl-baseline-ldr.png" ||
                     artifactFile == "smooth-background-webgl-high-ldr.png")) ||
                (format == "EXR_RGBA16F_CUBEMAP_CROSS" &&
                    (artifactFile == "smooth-background-bake-master-hdr.exr" ||
                     artifactFile == "smooth-background-standalone-hdr.exr"));
        }

        static IEnumerable<XElement> JsonProperties(XElement obj, string name)
        {
            // A property is found either by its element name or, for names the JSON-to-XML mapping
            // cannot use as element names, through an "item" element that carries the name in its
            // "item" attribute.
            return obj.Elements().Where(field => field.Name == name ||
                (field.Name == XName.Get("item", "item") && (string)field.Attribute("item") == name));
        }

        static string ReadString(XElement field)
        {
            // Returns null for a missing property and for any non-string value, so numbers or
            // nested objects never match a string comparison.
            return (string)field?.Attribute("type") == "string" ? field.Value : null;
        }

        public static void ValidateOutputDirectory(string output)
        {
            // A missing output directory is an error, while a missing StreamingAssets directory
            // below simply passes.
            if (!Directory.Exists(output)) throw new InvalidOperationException("Нет output: " + output);
            ValidateRawAssets(output, "", "В output остался baked asset: ");
        }

        public static void ValidateStreamingAssetsDirectory(string directory)
        {
            if (!Directory.Exists(directory)) return;
            ValidateRawAssets(directory, "StreamingAssets/", "Во входах сборки v7 остался baked asset: ");
        }

        static void ValidateRawAssets(string root, string relativePrefix, string error)
        {
            foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // The relative path with its prefix feeds the name rules, while the absolute path
                // is opened for content. For example, "Skies/a.bin" becomes
                // "StreamingAssets/Skies/a.bin" and matches the StreamingAssets rule. The first
                // match throws, so later files are not checked.
                if (IsBakedAsset(relativePrefix + Path.GetRelativePath(root, path)) ||
                    IsBakedJson(path, File.OpenRead)) throw new InvalidOperationException(error + path);
            }
        }

        static HashSet<string> ValidateCommonAssets(IEnumerable<string> paths, Func<string, Stream> openJson)
        {
            var packed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in paths)
            {
                // Empty entries are skipped. The remaining paths are checked as given, and only
                // the stored copy has backslashes turned into forward slashes.
                if (string.IsNullOrEmpty(path)) continue;
                if (IsBakedAsset(path) || IsBakedJson(path, openJson))
                    throw new InvalidOperationException("В поставку v7 попал baked asset: " + path);
                packed.Add(path.Replace('\\', '/'));
            }
            // An inventory with no usable paths is refused, so an empty report cannot pass the
            // required-asset checks.
            if (packed.Count == 0) throw new InvalidOperationException("Нет packed inventory: требуется Detailed Build Report.");
            foreach (string required in new[] {
                "Assets/_Project/Resources/SectorObjectsCatalog.asset",
                "Assets/_Project/Resources/SkyV7MinimalSky.shader",
                "Assets/_Project/Resources/SkyV7ScreenStars.shader" })
                if (!packed.Contains(required))
                    throw new InvalidOperationException("В поставке v7 отсутствует " + required);
            // Paths are stored case-insensitively, so the callers' extra required-asset checks
            // ignore case as well.
            return packed;
        }

        /// <summary>WebGL forbids ComputeBuffer/AsyncGPUReadback. Package only the final view shader.</summary>
        public static void ValidatePackedAssets(IEnumerable<string> paths, Func<string, Stream> openJson)
        {
            HashSet<string> packed = ValidateCommonAssets(paths, openJson);
            // On top of the common assets, the WebGL inventory must contain the WebGL view shader.
            if (!packed.Contains("Assets/_Project/Resources/SkyV7WebGlView.shader"))
                throw new InvalidOperationException("В поставке v7 отсутствует Assets/_Project/Resources/SkyV7WebGlView.shader");
        }

        /// <summary>Native v8 ships both bake/final programs and their shader variants.</summary>
        public static void ValidateNativePackedAssets(IEnumerable<string> paths, Func<string, Stream> openJson)
        {
            HashSet<string> packed = ValidateCommonAssets(paths, openJson);
            // The native inventory must also contain the native preview, bake and stars shaders
            // and the shader variant collection.
            foreach (string required in new[] {
                "Assets/_Project/Shaders/Sky/V7/SkyV8NativePreview.shader",
                "Assets/_Project/Shaders/Sky/V7/SkyV7Bake.shader",
                "Assets/_Project/Shaders/Sky/V7/SkyV7N1Stars.shader",
                "Assets/_Project/Resources/SkyV7NativePrograms.shadervariants" })
                if (!packed.Contains(required))
                    throw new InvalidOperationException("В native-поставке v7 отсутствует " + required);
        }
    }

    /// <summary>Pure v7 WebGL/debug controls.</summary>
    public static class SkyV7WebGlProfilePolicy
    {
        /// <summary>
        /// Returns true only for WebGL with a supported backend while entering the game and before
        /// any profile exists; the development flag does not affect the result.
        /// </summary>
        public static bool ShouldConfigure(bool webGl, bool development, bool supported,
            bool enteringGame, bool hasProfile) => webGl && supported && enteringGame && !hasProfile;

        /// <summary>R29 fixed WebGL profile of 1024 cells.</summary>
        public static SkyStoreSettings CreateR29FixedProfile()
        {
            // Only Size is set here; the other members keep whatever SkyStoreSettings initializes
            // them to.
            return new SkyStoreSettings { Size = 1024 };
        }
    }
}
