/*
 * Parses one sector-objects JSON document with JsonUtility and turns it into a SectorObjects
 * value, refusing anything that deviates from a single format. TryRead runs fixed stages in order:
 * parse, identity check, key light, primary star, agreement of the light and star directions, then
 * an optional planet. The first stage that fails stops the run and supplies the error text.
 * Numeric fields in the JSON classes default to NaN and arrays to empty, so a value absent from
 * the text fails the finiteness and length checks instead of passing as zero.
 */
using System;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Читатель u2.sky.sector-objects.v2 — ровно один формат. Проверяет идентичность файла, свет,
    /// главную звезду и планету; неверная структура или границы → <c>false</c> и текст ошибки.
    /// </summary>
    public sealed class SectorObjectsV2Reader : ISectorObjectsReader
    {
        /// <summary>
        /// CheckIdentity compares this with an exact ordinal match.
        /// </summary>
        public const string Format = "u2.sky.sector-objects.v2";

        // Направление света должно совпадать с направлением главной звезды (допуск в градусах).
        private const float MaxLightStarAngleDeg = 0.1f;

        /// <summary>
        /// On every failure, objects stays null and error is non-empty; on success, error is empty.
        /// </summary>
        public bool TryRead(int sectorId, string text, out SectorObjects objects, out string error)
        {
            objects = null;
            if (string.IsNullOrEmpty(text))
            {
                error = "sector objects data is empty";
                return false;
            }

            FileJson file;
            try
            {
                // JsonUtility throws ArgumentException on malformed text; other exception types
                // are not caught here.
                file = JsonUtility.FromJson<FileJson>(text);
            }
            catch (ArgumentException e)
            {
                error = "sector objects data is not JSON: " + e.Message;
                return false;
            }

            // A null result is handled apart from the exception and reported without details.
            if (file == null)
            {
                error = "sector objects data is not JSON";
                return false;
            }

            if (!CheckIdentity(sectorId, file, out error))
            {
                return false;
            }

            // The light is read before the star because the star lookup uses
            // light.primaryObjectId.
            if (!TryReadLight(file.light, out var light, out error))
            {
                return false;
            }

            if (!TryReadPrimaryStar(file, out var star, out error))
            {
                return false;
            }

            // Both directions were normalized by TryDirection, so only their orientation is
            // compared; more than 0.1 degrees between them rejects the file.
            if (Vector3.Angle(light.StarDirection, star.Direction) > MaxLightStarAngleDeg)
            {
                error = "light.direction differs from the primary star direction";
                return false;
            }

            // The raw text is passed along because the planet record is parsed from it by
            // CelestialPlanetData, not from FileJson.
            if (!TryReadPlanet(file, text, out var hasPlanet, out var planet, out error))
            {
                return false;
            }

            // Температура освещения планеты — от главной звезды.
            planet.LightTemperatureKelvin = star.TemperatureKelvin;
            // The bake input hash, already checked to be non-blank, is carried into the result.
            objects = new SectorObjects(
                sectorId,
                file.bakeKey.inputHash,
                star,
                light,
                hasPlanet,
                planet);
            error = string.Empty;
            return true;
        }

        private static bool TryReadPlanet(
            FileJson file, string text, out bool hasPlanet, out CelestialPlanetParameters planet, out string error)
        {
            // Without a planet the method succeeds with default parameters and hasPlanet false, so
            // planet is set on every successful path.
            planet = CelestialPlanetParameters.Default;
            error = string.Empty;

            string planetId = string.Empty;
            hasPlanet = false;
            // Only the first object of kind "planet" counts; its id is used only as a prefix in
            // the error message.
            foreach (var o in file.objects ?? Array.Empty<ObjectJson>())
            {
                if (o != null && o.kind == "planet")
                {
                    hasPlanet = true;
                    planetId = o.id;
                    break;
                }
            }

            if (!hasPlanet)
            {
                return true;
            }

            // The planet record is read from the whole document text, not from the matched object.
            if (!CelestialPlanetData.TryRead(text, out var record, out var planetError))
            {
                error = "planet '" + planetId + "': " + planetError;
                return false;
            }

            planet = record.Parameters;
            return true;
        }

        /// <summary>
        /// The checks run in order and stop at the first mismatch: format, generator version, a
        /// non-blank input hash, the sector number, then the sector key.
        /// </summary>
        private static bool CheckIdentity(int sectorId, FileJson file, out string error)
        {
            error = string.Empty;
            if (!string.Equals(file.format, Format, StringComparison.Ordinal))
            {
                error = $"format '{file.format}', expected '{Format}'";
            }
            else if (file.bakeKey == null || !string.Equals(file.bakeKey.generatorVersion, "sky-celestial-v3", StringComparison.Ordinal))
            {
                error = $"bakeKey.generatorVersion '{file.bakeKey?.generatorVersion}', expected 'sky-celestial-v3'";
            }
            else if (string.IsNullOrWhiteSpace(file.bakeKey.inputHash))
            {
                error = "bakeKey.inputHash is missing";
            }
            else if (file.sectorId != sectorId)
            {
                error = $"data of sector {file.sectorId}, expected sector {sectorId}";
            }
            else
            {
                // A file with an empty sectorKey always fails. A non-empty key must equal
                // expectedKey exactly whenever expectedKey itself is non-empty.
                var expectedKey = SectorSkyIdentity.SectorKey(sectorId);
                if (string.IsNullOrEmpty(file.sectorKey)
                    || (expectedKey.Length > 0 && !string.Equals(file.sectorKey, expectedKey, StringComparison.Ordinal)))
                {
                    // Пустой expectedKey сравнению не подлежит: обязательность непустого ключа
                    // проверена выше.
                    error = $"sectorKey '{file.sectorKey}', expected '{expectedKey}'";
                }
            }

            // Success is signalled only by error staying empty.
            return error.Length == 0;
        }

        private static bool TryReadLight(LightJson l, out SectorKeyLightData light, out string error)
        {
            light = default;
            error = string.Empty;
            if (l == null)
            {
                error = "light is missing";
                return false;
            }

            // colorGrading — вес профиля сцены: имя профиля подтверждает, что сектор
            // просит именно этот Volume_WarmHorizon.
            float weight;
            // The profile name maps to a weight: exactly "WarmHorizon" gives 1 and exactly "None"
            // gives 0. Any other spelling, including a change of case, is an error.
            if (string.Equals(l.colorGrading, "WarmHorizon", StringComparison.Ordinal))
            {
                weight = 1f;
            }
            else if (string.Equals(l.colorGrading, "None", StringComparison.Ordinal))
            {
                weight = 0f;
            }
            else
            {
                error = $"light.colorGrading '{l.colorGrading}' is not a known profile (WarmHorizon | None)";
                return false;
            }

            bool dirOk = TryDirection(l.direction, out var direction);
            bool keyColorOk = TryColor(l.linearColor, out var keyColor);
            // Both TryDirection and TryColor have already run, but only the first failing check is
            // reported, in the order direction, colour, intensity, shadow strength.
            if (!dirOk)
            {
                error = "light.direction is not a unit vector of three numbers";
            }
            else if (!keyColorOk)
            {
                error = "light.linearColor is not three non-negative numbers";
            }
            else if (!Finite(l.intensity) || l.intensity < 0f)
            {
                error = "light.intensity is missing or negative";
            }
            else if (!Finite(l.shadowStrength) || l.shadowStrength < 0f || l.shadowStrength > 1f)
            {
                // The reader rejects a shadow strength outside 0..1, whereas TryCompute in the
                // applier only clamps it.
                error = "light.shadowStrength is not in 0..1";
            }

            if (error.Length > 0)
            {
                return false;
            }

            var a = l.ambient;
            Color sky;
            Color equator;
            Color ground;
            // Trilight needs three valid colours, and Flat needs only sky. A missing ambient
            // block, or any other mode, is an error.
            if (a != null && string.Equals(a.mode, "Trilight", StringComparison.Ordinal))
            {
                if (!TryColor(a.sky, out sky) || !TryColor(a.equator, out equator) || !TryColor(a.ground, out ground))
                {
                    error = "light.ambient sky / equator / ground — three non-negative numbers each";
                    return false;
                }
            }
            else if (a != null && string.Equals(a.mode, "Flat", StringComparison.Ordinal))
            {
                if (!TryColor(a.sky, out sky))
                {
                    error = "light.ambient.sky — three non-negative numbers";
                    return false;
                }

                // Flat ambient is stored as three equal colours, which the applier then writes as
                // Trilight.
                equator = sky;
                ground = sky;
            }
            else
            {
                error = $"light.ambient.mode '{a?.mode}' is not Flat or Trilight";
                return false;
            }

            // shadowFill обязателен для sky-celestial-v3.
            if (l.shadowFill == null || l.shadowFill.Length == 0)
            {
                // An absent or empty array gets its own message, separate from the malformed case
                // below.
                error = "light.shadowFill is missing (required by sky-celestial-v3)";
                return false;
            }

            if (!TryColor(l.shadowFill, out var fill))
            {
                error = "light.shadowFill is not three non-negative numbers";
                return false;
            }

            // HasShadowFill is always true for data from this reader, because a missing fill was
            // rejected above.
            light = new SectorKeyLightData
            {
                HasShadowFill = true,
                ShadowFillLinear = fill,
                StarDirection = direction,
                KeyColorLinear = keyColor,
                KeyIntensity = l.intensity,
                AmbientSkyLinear = sky,
                AmbientEquatorLinear = equator,
                AmbientGroundLinear = ground,
                ShadowStrength = l.shadowStrength,
                ColorGradingWeight = weight,
            };
            return true;
        }

        private static bool TryReadPrimaryStar(FileJson file, out CelestialStarParameters star, out string error)
        {
            star = CelestialStarParameters.Default;

            ObjectJson primary = null;
            foreach (var o in file.objects ?? Array.Empty<ObjectJson>())
            {
                // The loop does not stop at a match, so if several star objects share the primary
                // id, the last one wins. file.light is non-null here because TryReadLight already
                // refused a null light.
                if (o != null && o.kind == "star" && string.Equals(o.id, file.light.primaryObjectId, StringComparison.Ordinal))
                {
                    primary = o;
                }
            }

            // This also fails when the matching object has no star block.
            if (primary == null || primary.star == null)
            {
                error = $"light.primaryObjectId '{file.light.primaryObjectId}' is not a star of this sector";
                return false;
            }

            var s = primary.star;
            CelestialStarKind kind;
            // String == is ordinal and case-sensitive, like the other name checks.
            if (s.starKind == "MainSequence")
            {
                kind = CelestialStarKind.MainSequence;
            }
            else if (s.starKind == "Giant")
            {
                kind = CelestialStarKind.Giant;
            }
            else
            {
                error = $"star '{primary.id}': starKind '{s.starKind}' is not MainSequence or Giant";
                return false;
            }

            var surface = s.surface;
            bool procedural;
            // A null surface block gives a null mode and falls to default, so surface is non-null
            // below.
            switch (surface?.mode)
            {
                case "Procedural":
                    procedural = true;
                    break;
                case "None":
                    procedural = false;
                    break;
                default:
                    error = $"star '{primary.id}': surface.mode '{surface?.mode}' is not None or Procedural";
                    return false;
            }

            // angularRadius passes only when strictly positive, and the negated comparison also
            // rejects NaN. Every surface number must be finite even when the mode is None.
            if (!TryDirection(primary.direction, out var direction)
                || !Finite(primary.angularRadius) || !(primary.angularRadius > 0f)
                || !TryColor(s.linearColor, out var color)
                || !AllFinite(
                    s.temperatureKelvin, s.brightness, s.limbDarkening,
                    s.coronaIntensity, s.coronaOuterRadius, s.coronaIrregularity,
                    s.haloIntensity, s.haloRadius, s.maxRadiance, s.coreWhite)
                || !AllFinite(
                    surface.strength, surface.scale, surface.octaves,
                    surface.granulationContrast, surface.laneStrength, surface.cellScale,
                    surface.cellContrast, surface.spotAmount, surface.spotScale, surface.faculaeAmount)
                || !Finite(surface.seed))
            {
                error = $"star '{primary.id}': shader parameters are missing or not numbers";
                return false;
            }

            // With mode None, SurfaceStrength is forced to 0 while the other surface values are
            // still copied. The surface map is left null, and the companion fields come from
            // CelestialStarParameters.Default rather than from the file.
            star = new CelestialStarParameters
            {
                Direction = direction,
                AngularRadiusRad = primary.angularRadius,
                PhotosphereColorLinear = color,
                Brightness = s.brightness,
                TemperatureKelvin = s.temperatureKelvin,
                Kind = kind,
                LimbDarkening = s.limbDarkening,
                CoronaIntensity = s.coronaIntensity,
                CoronaOuterRadius = s.coronaOuterRadius,
                CoronaIrregularity = s.coronaIrregularity,
                HaloIntensity = s.haloIntensity,
                HaloRadius = s.haloRadius,
                MaxRadiance = s.maxRadiance,
                CoreWhite = s.coreWhite,
                SurfaceMap = null,
                SurfaceStrength = procedural ? surface.strength : 0f,
                SurfaceScale = surface.scale,
                SurfaceOctaves = surface.octaves,
                GranulationContrast = surface.granulationContrast,
                LaneStrength = surface.laneStrength,
                CellScale = surface.cellScale,
                CellContrast = surface.cellContrast,
                SpotAmount = surface.spotAmount,
                SpotScale = surface.spotScale,
                FaculaeAmount = surface.faculaeAmount,
                Seed = surface.seed,
                HasCompanion = false,
                CompanionOffset = CelestialStarParameters.Default.CompanionOffset,
                CompanionRadius = CelestialStarParameters.Default.CompanionRadius,
                CompanionColorLinear = CelestialStarParameters.Default.CompanionColorLinear,
                CompanionBrightness = CelestialStarParameters.Default.CompanionBrightness,
            };
            error = string.Empty;
            return true;
        }

        private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>
        /// Stops at the first non-finite value.
        /// </summary>
        private static bool AllFinite(params float[] values)
        {
            foreach (float v in values)
            {
                if (!Finite(v))
                {
                    return false;
                }
            }

            return true;
        }

        // Единичный вектор из трёх конечных чисел (направления светила и ключевого освещения).
        private static bool TryDirection(float[] v, out Vector3 dir)
        {
            dir = Vector3.zero;
            // The array must have exactly three finite entries.
            if (v == null || v.Length != 3 || !AllFinite(v[0], v[1], v[2]))
            {
                return false;
            }

            dir = new Vector3(v[0], v[1], v[2]);
            // Vectors with a squared length at or below 1e-6 (length up to 0.001) are rejected.
            // Longer ones need not be unit length and are normalized, so [0, 3, 4] becomes (0,
            // 0.6, 0.8).
            if (dir.sqrMagnitude <= 1e-6f)
            {
                return false;
            }

            dir.Normalize();
            return true;
        }

        // Линейный цвет: три конечных числа, каждый ≥ 0 — светило/окраска не бывают отрицательными.
        private static bool TryColor(float[] v, out Color c)
        {
            c = Color.black;
            // Zero is allowed in each channel; only negative values are refused.
            if (v == null || v.Length != 3 || !AllFinite(v[0], v[1], v[2]) || v[0] < 0f || v[1] < 0f || v[2] < 0f)
            {
                return false;
            }

            // The three-argument Color constructor sets alpha to 1.
            c = new Color(v[0], v[1], v[2]);
            return true;
        }

        /// <summary>
        /// JsonUtility maps JSON keys to these field names, and the initializers supply the value
        /// that a missing key leaves in place.
        /// </summary>
        [Serializable]
        private sealed class FileJson
        {
            public string format = string.Empty;
            public int sectorId = -1;
            public string sectorKey = string.Empty;
            public BakeKeyJson bakeKey = new BakeKeyJson();
            public LightJson light = new LightJson();
            public ObjectJson[] objects = Array.Empty<ObjectJson>();
        }

        [Serializable]
        private sealed class BakeKeyJson
        {
            public string inputHash = string.Empty;
            public string generatorVersion = string.Empty;
        }

        [Serializable]
        private sealed class LightJson
        {
            public string primaryObjectId = string.Empty;
            public float[] direction = Array.Empty<float>();
            public float[] linearColor = Array.Empty<float>();
            /// <summary>
            /// An absent intensity stays NaN and fails the Finite check in TryReadLight.
            /// </summary>
            public float intensity = float.NaN;
            public AmbientJson ambient = new AmbientJson();
            public float shadowStrength = float.NaN;
            public string colorGrading = string.Empty;

            // Обязательное поле: пустое — отказ (см. TryReadLight).
            public float[] shadowFill = Array.Empty<float>();
        }

        [Serializable]
        private sealed class AmbientJson
        {
            public string mode = string.Empty;
            public float[] sky = Array.Empty<float>();
            public float[] equator = Array.Empty<float>();
            public float[] ground = Array.Empty<float>();
        }

        [Serializable]
        private sealed class ObjectJson
        {
            public string id = string.Empty;
            public string kind = string.Empty;
            public float[] direction = Array.Empty<float>();
            public float angularRadius = float.NaN;
            public StarJson star = new StarJson();
        }

        [Serializable]
        private sealed class StarJson
        {
            public float temperatureKelvin = float.NaN;
            public float[] linearColor = Array.Empty<float>();
            public string starKind = string.Empty;
            public float brightness = float.NaN;
            public float limbDarkening = float.NaN;
            public float coronaIntensity = float.NaN;
            public float coronaOuterRadius = float.NaN;
            public float coronaIrregularity = float.NaN;
            public float haloIntensity = float.NaN;
            public float haloRadius = float.NaN;
            public float maxRadiance = float.NaN;
            public float coreWhite = float.NaN;
            public SurfaceJson surface = new SurfaceJson();
        }

        [Serializable]
        private sealed class SurfaceJson
        {
            public string mode = string.Empty;
            public float strength = float.NaN;
            public float scale = float.NaN;
            public float octaves = float.NaN;
            public float granulationContrast = float.NaN;
            public float laneStrength = float.NaN;
            public float cellScale = float.NaN;
            public float cellContrast = float.NaN;
            public float spotAmount = float.NaN;
            public float spotScale = float.NaN;
            public float faculaeAmount = float.NaN;
            /// <summary>
            /// The seed is a float and is checked with Finite like the other surface values.
            /// </summary>
            public float seed = float.NaN;
        }
    }
}
