/*
 * Turns a sector JSON file into a planet record, checking each field before it reaches the shader,
 * and also copies the generator's own double-precision shading objects into the same float
 * structures. TryRead checks the format and generator tags and picks the first "planet" object. It
 * then calls TryVector, TryShading (which calls TrySpot) and TryRing. Each of these stops at the
 * first bad field with a short message that the caller prefixes with its location. ShadingFrom,
 * ApplySpot and ApplyRingShading skip JSON entirely and map PlanetShading or PlanetRingShading
 * field by field. The private *Json classes exist only as JsonUtility targets.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;
using Mathf = UnityEngine.Mathf;
using Color = UnityEngine.Color;

namespace ALRALOR.Game {
    /// <summary>
    /// Дата планеты из файла формата v2: поля планеты и диска и оболочка shading
    /// (форма описана шедером v4) — ровно форма шедера, без упаковки.
    /// </summary>
    public static class CelestialPlanetData {
        /// <summary>
        /// Compared ordinally with the file's "format" field, so any difference in case or spacing
        /// rejects the file.
        /// </summary>
        public const string Format = "u2.sky.sector-objects.v2";
        /// <summary>
        /// Must equal bakeKey.generatorVersion exactly; data baked by any other generator string is
        /// refused before any planet field is read.
        /// </summary>
        private const string GeneratorVersion = "sky-celestial-v3";
        /// <summary>
        /// The ring shader keeps gap centres and widths in one Vector4 each, so four is the number
        /// of slots available.
        /// </summary>
        private const int MaxGaps = 4;

        /// <summary>Дата планеты и строка профиля из тех же данных сектора.</summary>
        public static bool TryRead(string json, out CelestialPlanetRecord record, out string error) {
            // Assigned first so every early return hands back a fresh record rather than an
            // unassigned out value.
            record = new CelestialPlanetRecord();

            FileJson file;
            // JsonUtility throws ArgumentException on malformed text; other exception types are
            // not caught here.
            try {
                file = UnityEngine.JsonUtility.FromJson<FileJson>(json);
            } catch (ArgumentException e) {
                error = "sector data is not valid JSON: " + e.Message;
                return false;
            }
            // A null result or a wrong format tag ends parsing before any nested block is
            // dereferenced.
            if (file == null || !string.Equals(file.format, Format, StringComparison.Ordinal)) {
                error = "data format '" + Format + "' expected";
                return false;
            }
            // The ?. in the message keeps a missing bakeKey from throwing while the error text is
            // built; the version part is then empty.
            if (file.bakeKey == null || !string.Equals(file.bakeKey.generatorVersion, GeneratorVersion, StringComparison.Ordinal)) {
                error = "generator version '" + file.bakeKey?.generatorVersion + "', expected '" + GeneratorVersion + "'";
                return false;
            }

            ObjectJson target = null;
            // Only the first entry whose kind is exactly "planet" is used; later planets in the
            // same sector are ignored.
            foreach (ObjectJson entry in file.objects ?? Array.Empty<ObjectJson>()) {
                if (entry != null && entry.kind == "planet") {
                    target = entry;
                    break;
                }
            }
            if (target == null || target.planet == null) { error = "sector data has no planet"; return false; }
            PlanetJson planet = target.planet;

            CelestialPlanetParameters parameters = CelestialPlanetParameters.Default;
            // Short-circuit order: once one vector fails, the later ones are not read. TryVector
            // also rejects a zero-length vector, so [0,0,0] fails with this "not a number"
            // message.
            if (!TryVector(target.direction, out parameters.Direction)
                || !TryVector(planet.poleAxis, out parameters.PoleAxis)
                || !TryVector(file.light?.direction, out parameters.LightDirection)
                || !Finite(target.angularRadius)) {
                error = "planet direction, pole axis, angular radius or light direction is not a number";
                return false;
            }
            // Only finiteness was checked above; no sign or range check on the radius happens in
            // this method.
            parameters.AngularRadiusRad = target.angularRadius;

            // TryShading returns a bare reason such as "storms are inconsistent", and the prefix
            // here tells which block produced it.
            if (!TryShading(planet.shading, out parameters.Shading, out error)) { error = "planet shading (planet.shading): " + error; return false; }
            parameters.HasShading = true;

            // Stays empty when the planet has no rings, so consumers get a non-null string either
            // way.
            record.RingMaterialProfile = string.Empty;
            if (planet.rings != null && planet.rings.Length > 0) {
                // Only the first ring is converted; any further entries in rings are ignored.
                RingJson r = planet.rings[0];
                if (!TryRing(r, out parameters.Ring, out error)) { error = "ring (rings[0]): " + error; return false; }
                parameters.HasRing = true;
                record.RingMaterialProfile = r.materialProfile;
            }
            record.Id = target.id;
            record.SurfaceProfile = planet.surfaceProfile;
            // The TryParse result is discarded. With NumberStyles.None only plain decimal digits
            // parse, so "42" gives 42, while "-1", " 42" or an empty seed leave Seed at 0.
            ulong.TryParse(target.seed, NumberStyles.None, CultureInfo.InvariantCulture, out record.Seed);
            record.Parameters = parameters;
            // By this point the record is fully filled, but the method's verdict still comes from
            // IsRenderable, which can reject the whole combination.
            return parameters.IsRenderable(out error);
        }

        /// <summary>
        /// Оболочка вычислений: те же числа, что выдаёт генератор, —
        /// для отладочного экрана и проверок без запуска шедера.
        /// </summary>
        public static CelestialPlanetShading ShadingFrom(PlanetShading s) {
            // Maps the generator's double-valued shading into the float shader form with no range
            // checks. Unlike TryShading, this path never calls IsValid.
            if (s == null) throw new ArgumentNullException(nameof(s));
            // Per-item arrays are sized from the generator's counts and filled by the loops below.
            // SurfaceColors always gets four slots, and the loop reads the first four source
            // colours.
            CelestialPlanetShading shading = new CelestialPlanetShading {
                ShaderClass = (int)s.ShaderClass,
                InsideLimb = (float)s.InsideLimb,
                SeedBytes = new Vector4((float)s.SeedBytes[0], (float)s.SeedBytes[1], (float)s.SeedBytes[2], (float)s.SeedBytes[3]),
                SurfaceColors = new Color[4],
                BandFrequency = (float)s.BandFrequency,
                BandWarp = (float)s.BandWarp,
                BandContrast = (float)s.BandContrast,
                AmbientLight = (float)s.AmbientLight,
                LimbDarkening = (float)s.LimbDarkening,
                Storms = new Vector4[s.Storms.Count],
                StormRotations = new Vector4[s.Storms.Count],
                Moons = new Vector4[s.Moons.Count],
                MoonColors = new Color[s.Moons.Count],
                Craters = new Vector4[s.Craters.Count],
                CraterDepths = new float[s.Craters.Count],
                CraterEjecta = new float[s.Craters.Count],
                RockyLook = s.RockyLook == PlanetRockyLook.Lunar ? 1f : 0f
            };
            // The struct was just created, so when there is no spot the spot fields keep their
            // default values.
            ApplySpot(ref shading, s.Spot);
            // Surface colours are opaque; alpha is fixed at 1 whatever the source holds.
            for (int i = 0; i < 4; i++) shading.SurfaceColors[i] = ToColor(s.SurfaceColors[i], 1.0);
            for (int i = 0; i < s.Storms.Count; i++) {
                PlanetStormShading v = s.Storms[i];
                shading.Storms[i] = new Vector4((float)v.CenterX, (float)v.CenterY, (float)v.Radius, (float)v.Strength);
                // Rotation is stored as a precomputed cos/sin pair in x and y, with z and w left
                // at zero.
                shading.StormRotations[i] = new Vector4((float)v.RotationCos, (float)v.RotationSin, 0f, 0f);
            }
            for (int i = 0; i < s.Moons.Count; i++) {
                PlanetMoonShading m = s.Moons[i];
                shading.Moons[i] = new Vector4((float)m.OffsetX, (float)m.OffsetY, (float)m.RadiusScale, (float)m.Phase);
                shading.MoonColors[i] = ToColor(m.Color, 1.0);
            }
            for (int i = 0; i < s.Craters.Count; i++) {
                PlanetCraterShading c = s.Craters[i];
                // The crater centre is a 3D point in disk coordinates, and the chord radius is
                // packed into w.
                shading.Craters[i] = new Vector4((float)c.Center.X, (float)c.Center.Y, (float)c.Center.Z, (float)c.Radius);
                shading.CraterDepths[i] = (float)c.Depth;
                shading.CraterEjecta[i] = (float)c.Ejecta;
            }
            return shading;
        }

        /// <summary>
        /// Большое пятно в форму шедера: флаг, класс вихря, полуоси в объёмах, цвет.
        /// Без пятна — выключено (как округлые планеты v4).
        /// </summary>
        public static void ApplySpot(ref CelestialPlanetShading shading, PlanetSpotShading spot) {
            // HasSpot and SpotStyle are always written. The remaining spot fields are written only
            // when a spot exists, so with a null spot they keep whatever the struct already held.
            shading.HasSpot = spot != null;
            shading.SpotStyle = spot != null ? spot.Style.ToString() : string.Empty;
            if (spot == null) return;
            shading.SpotCenter = new Vector3((float)spot.Center.X, (float)spot.Center.Y, (float)spot.Center.Z);
            shading.SpotSemiMajor = (float)spot.SemiMajor;
            shading.SpotElongation = (float)spot.Elongation;
            shading.SpotColor = ToColor(spot.Color, 1.0);
            shading.SpotContrast = (float)spot.Contrast;
            shading.SpotSwirlPhase = (float)spot.SwirlPhase;
            shading.SpotWake = (float)spot.Wake;
        }

        /// <summary>
        /// Поля материала кольца в форму шедера: тип падения, тип материала, плотность
        /// зональной волны, цвет и щели (не больше четырёх, остальные слоты ноль).
        /// </summary>
        public static void ApplyRingShading(ref CelestialPlanetRing ring, PlanetRingShading s) {
            // Only the material fields are written; radii, normal and opacity in the ring are left
            // untouched.
            if (s == null) throw new ArgumentNullException(nameof(s));
            ring.DensityProfile = (float)s.DensityProfile;
            ring.MaterialProfile = (float)s.MaterialProfile;
            ring.ZoneDensity = (float)s.ZoneDensity;
            ring.Color = ToColor(s.Color, s.ColorAlpha);
            // Extra gaps are dropped: six generator gaps give GapCount 4, and only indices 0–3 are
            // copied.
            ring.GapCount = Math.Min(MaxGaps, s.GapCenters.Count);
            // Zeroing both vectors first makes the slots past GapCount read as zero rather than
            // leftover values.
            ring.GapCenters = Vector4.zero;
            ring.GapWidths = Vector4.zero;
            for (int g = 0; g < ring.GapCount; g++) {
                // The Vector4 indexer writes component g: index 0 is x and index 3 is w.
                ring.GapCenters[g] = (float)s.GapCenters[g];
                ring.GapWidths[g] = (float)s.GapWidths[g];
            }
        }

        /// <summary>
        /// Alpha is passed separately because surface colours use 1 while the ring colour uses its
        /// own ColorAlpha.
        /// </summary>
        private static Color ToColor(SkyColor c, double alpha) => new Color((float)c.R, (float)c.G, (float)c.B, (float)alpha);

        /// <summary>
        /// JsonUtility matches these public field names to JSON keys. The NaN and empty-array
        /// initialisers make a value left unset fail the Finite and length checks instead of
        /// passing as zero.
        /// </summary>
        [Serializable]
        private sealed class FileJson {
            public string format = string.Empty;
            public BakeKeyJson bakeKey = new BakeKeyJson();
            public LightJson light = new LightJson();
            public ObjectJson[] objects = Array.Empty<ObjectJson>();
        }
        [Serializable]
        private sealed class BakeKeyJson { public string generatorVersion = string.Empty; }
        [Serializable]
        private sealed class LightJson { public float[] direction = Array.Empty<float>(); }
        [Serializable]
        private sealed class ObjectJson {
            public string id = string.Empty;
            public string kind = string.Empty;
            public string seed = string.Empty;
            public float[] direction = Array.Empty<float>();
            /// <summary>
            /// Stays NaN when unset, so TryRead's finiteness check rejects a planet with no angular
            /// radius.
            /// </summary>
            public float angularRadius = float.NaN;
            public PlanetJson planet = new PlanetJson();
        }
        [Serializable]
        private sealed class PlanetJson {
            public string surfaceProfile = string.Empty;
            public float[] poleAxis = Array.Empty<float>();
            public RingJson[] rings = Array.Empty<RingJson>();
            public ShadingJson shading = new ShadingJson();
        }
        [Serializable]
        private sealed class RingJson {
            public string materialProfile = string.Empty;
            public float innerRadius = float.NaN;
            public float outerRadius = float.NaN;
            public float[] normal = Array.Empty<float>();
            public float opacity = float.NaN;
            public RingShadingJson shading = new RingShadingJson();
        }
        [Serializable]
        private sealed class RingShadingJson {
            public float densityProfile = float.NaN;
            public float materialProfile = float.NaN;
            public float zoneDensity = float.NaN;
            public float[] color = Array.Empty<float>();
            public float[] gapCenters = Array.Empty<float>();
            public float[] gapWidths = Array.Empty<float>();
        }
        [Serializable]
        private sealed class ShadingJson {
            /// <summary>
            /// Read as a float and later range-checked by IsValid to 0…3.
            /// </summary>
            public float shaderClass = float.NaN;
            public float insideLimb = float.NaN;
            public float[] seedBytes = Array.Empty<float>();
            /// <summary>
            /// A flat list of four RGB triples, so exactly 12 numbers are required.
            /// </summary>
            public float[] surfaceColors = Array.Empty<float>();
            public float bandFrequency = float.NaN;
            public float bandWarp = float.NaN;
            public float bandContrast = float.NaN;
            public float ambientLight = float.NaN;
            public float limbDarkening = float.NaN;
            public StormJson[] storms = Array.Empty<StormJson>();
            public MoonJson[] moons = Array.Empty<MoonJson>();
            public CraterJson[] craters = Array.Empty<CraterJson>();
            /// <summary>
            /// Must be the text "V4" or "Lunar". The empty default is rejected, so the field is
            /// mandatory.
            /// </summary>
            public string rockyLook = string.Empty;
            /// <summary>
            /// Unlike rockyLook, an empty style here means "no spot" rather than an error.
            /// </summary>
            public SpotJson spot = new SpotJson();
        }
        [Serializable]
        private sealed class SpotJson {
            public string style = string.Empty;
            public float[] center = Array.Empty<float>();
            public float semiMajor = float.NaN;
            public float elongation = float.NaN;
            public float[] color = Array.Empty<float>();
            public float contrast = float.NaN;
            public float swirlPhase = float.NaN;
            public float wake = float.NaN;
        }
        [Serializable]
        private sealed class StormJson { public float[] center = Array.Empty<float>(); public float radius = float.NaN; public float strength = float.NaN; public float[] rotation = Array.Empty<float>(); }
        [Serializable]
        private sealed class MoonJson { public float[] offset = Array.Empty<float>(); public float radius = float.NaN; public float phase = float.NaN; public float[] color = Array.Empty<float>(); }
        [Serializable]
        private sealed class CraterJson { public float[] center = Array.Empty<float>(); public float radius = float.NaN; public float depth = float.NaN; public float ejecta = float.NaN; }

        /// <summary>Оболочка вычислений → параметры шедера v5 (массивы, цвета, компоненты).</summary>
        private static bool TryShading(ShadingJson s, out CelestialPlanetShading shading, out string error) {
            shading = default;
            error = string.Empty;
            // A null block or any non-finite scalar fails at once, before any field of shading is
            // set.
            if (s == null || !Finite(s.shaderClass, s.insideLimb, s.bandFrequency, s.bandWarp, s.bandContrast, s.ambientLight, s.limbDarkening)) {
                error = "shading numbers are missing"; return false;
            }
            // Seed bytes may be all zero, because TryVector4 has no length check. Surface colours
            // must be exactly 12 numbers long.
            if (!TryVector4(s.seedBytes, out shading.SeedBytes) || s.surfaceColors == null || s.surfaceColors.Length != 12) {
                error = "noise seed or four surface colours are missing"; return false;
            }
            shading.ShaderClass = s.shaderClass;
            shading.InsideLimb = s.insideLimb;
            shading.BandFrequency = s.bandFrequency;
            shading.BandWarp = s.bandWarp;
            shading.BandContrast = s.bandContrast;
            shading.AmbientLight = s.ambientLight;
            shading.LimbDarkening = s.limbDarkening;
            shading.SurfaceColors = new Color[4];
            // Colour i uses indices 3i to 3i+2; for example, colour 2 takes entries 6, 7 and 8.
            // Alpha is always 1.
            for (int i = 0; i < 4; i++) shading.SurfaceColors[i] = new Color(s.surfaceColors[i * 3], s.surfaceColors[i * 3 + 1], s.surfaceColors[i * 3 + 2], 1f);

            var storms = new List<Vector4>();
            var rotations = new List<Vector4>();
            foreach (StormJson st in s.storms ?? Array.Empty<StormJson>()) {
                // One malformed storm rejects the whole shading block rather than being skipped.
                // Storm count is checked only later, by IsValid.
                if (st == null || st.center == null || st.center.Length != 2 || st.rotation == null || st.rotation.Length != 2
                    || !Finite(st.radius, st.strength)) {
                    error = "storm without centre, radius, strength or rotation"; return false;
                }
                storms.Add(new Vector4(st.center[0], st.center[1], st.radius, st.strength));
                rotations.Add(new Vector4(st.rotation[0], st.rotation[1], 0f, 0f));
            }
            var moons = new List<Vector4>();
            var moonColors = new List<Color>();
            foreach (MoonJson m in s.moons ?? Array.Empty<MoonJson>()) {
                // A moon colour must be exactly three finite numbers. TryColor supplies alpha 1.
                if (m == null || m.offset == null || m.offset.Length != 2 || !Finite(m.radius, m.phase) || !TryColor(m.color, out Color c)) {
                    error = "moon without offset, radius, phase or colour"; return false;
                }
                moons.Add(new Vector4(m.offset[0], m.offset[1], m.radius, m.phase));
                moonColors.Add(c);
            }
            var craters = new List<Vector4>();
            var depths = new List<float>();
            var ejecta = new List<float>();
            foreach (CraterJson c in s.craters ?? Array.Empty<CraterJson>()) {
                // TryVector also refuses a zero-length centre, so a crater placed exactly at the
                // origin fails.
                if (c == null || !TryVector(c.center, out Vector3 p) || !Finite(c.radius, c.depth, c.ejecta)) {
                    error = "crater without centre, radius, depth or ejecta"; return false;
                }
                craters.Add(new Vector4(p.x, p.y, p.z, c.radius));
                depths.Add(c.depth);
                ejecta.Add(c.ejecta);
            }
            // Ordinal string comparison maps "V4" to 0 and "Lunar" to 1. Any other spelling, such
            // as "lunar", is an error.
            if (s.rockyLook == "V4") shading.RockyLook = 0f;
            else if (s.rockyLook == "Lunar") shading.RockyLook = 1f;
            else { error = "rocky look '" + s.rockyLook + "' is neither V4 nor Lunar"; return false; }
            // The spot is applied through ref before the arrays are assigned; on failure TrySpot's
            // message is returned unprefixed.
            if (!TrySpot(s.spot, ref shading, out error)) return false;
            shading.Storms = storms.ToArray();
            shading.StormRotations = rotations.ToArray();
            shading.Moons = moons.ToArray();
            shading.MoonColors = moonColors.ToArray();
            shading.Craters = craters.ToArray();
            shading.CraterDepths = depths.ToArray();
            shading.CraterEjecta = ejecta.ToArray();
            // Count limits (3 storms, 2 moons, 12 craters), the 0…3 class range and spot size
            // rules are enforced only here, in IsValid.
            return shading.IsValid(out error);
        }

        /// <summary>Блок пятна; его отсутствие — обычная планета без пятна.</summary>
        private static bool TrySpot(SpotJson s, ref CelestialPlanetShading shading, out string error) {
            error = string.Empty;
            // Cleared first so a planet without a spot never keeps spot flags from the struct it
            // was given.
            shading.HasSpot = false;
            shading.SpotStyle = string.Empty;
            // A missing block, or one whose style is absent or empty, is a valid planet without a
            // spot.
            if (s == null || string.IsNullOrEmpty(s.style)) return true;
            if (s.style != "Rust" && s.style != "Cream") {
                error = "great spot style '" + s.style + "' is neither Rust nor Cream"; return false;
            }
            // Centre and colour need three finite numbers each, and the centre must be non-zero.
            // SemiMajor > 0 and Elongation ≥ 1 are checked later by IsValid.
            if (!TryVector(s.center, out Vector3 spotCenter) || !TryColor(s.color, out Color spotColor)
                || !Finite(s.semiMajor, s.elongation, s.contrast, s.swirlPhase, s.wake)) {
                error = "great spot without centre, size, colour or shading numbers"; return false;
            }
            // Fields are written only after every check has passed, so a rejected spot leaves
            // HasSpot false.
            shading.HasSpot = true;
            shading.SpotStyle = s.style;
            shading.SpotCenter = spotCenter;
            shading.SpotSemiMajor = s.semiMajor;
            shading.SpotElongation = s.elongation;
            shading.SpotColor = spotColor;
            shading.SpotContrast = s.contrast;
            shading.SpotSwirlPhase = s.swirlPhase;
            shading.SpotWake = s.wake;
            return true;
        }

        /// <summary>Поля кольца в параметры шедера v5: тип падения, тип материала, зональная плотность, щели.</summary>
        private static bool TryRing(RingJson r, out CelestialPlanetRing ring, out string error) {
            // Starting from default leaves gap slots past GapCount at zero, matching what
            // ApplyRingShading produces.
            ring = default;
            error = string.Empty;
            RingShadingJson s = r.shading;
            // Only finiteness and a non-zero normal are checked here; ordering of the radii and
            // the opacity range are not tested.
            if (!Finite(r.innerRadius, r.outerRadius, r.opacity) || !TryVector(r.normal, out ring.Normal)) {
                error = "ring radii, normal or opacity is not a number"; return false;
            }
            // The colour here is RGBA with four numbers, unlike the three-number moon and spot
            // colours. Gap arrays must match in length and hold at most four entries.
            if (s == null || !Finite(s.densityProfile, s.materialProfile, s.zoneDensity) || s.color == null || s.color.Length != 4
                || s.gapCenters == null || s.gapWidths == null || s.gapCenters.Length != s.gapWidths.Length || s.gapCenters.Length > MaxGaps) {
                error = "ring shading is missing (rings[].shading)"; return false;
            }
            ring.InnerRadius = r.innerRadius;
            ring.OuterRadius = r.outerRadius;
            ring.Opacity = r.opacity;
            ring.DensityProfile = s.densityProfile;
            ring.MaterialProfile = s.materialProfile;
            ring.ZoneDensity = s.zoneDensity;
            ring.Color = new Color(s.color[0], s.color[1], s.color[2], s.color[3]);
            ring.GapCount = s.gapCenters.Length;
            // Safe to index directly because the check above keeps GapCount at four or fewer.
            for (int g = 0; g < ring.GapCount; g++) { ring.GapCenters[g] = s.gapCenters[g]; ring.GapWidths[g] = s.gapWidths[g]; }
            return true;
        }

        /// <summary>
        /// Rejects NaN and both infinities. An empty argument list counts as finite.
        /// </summary>
        private static bool Finite(params float[] values) { foreach (float v in values) if (float.IsNaN(v) || float.IsInfinity(v)) return false; return true; }
        private static bool TryVector(float[] v, out Vector3 vector) {
            vector = Vector3.zero;
            if (v == null || v.Length != 3 || !Finite(v[0], v[1], v[2])) return false;
            vector = new Vector3(v[0], v[1], v[2]);
            // The components are stored even when the method returns false. Mathf.Epsilon is the
            // smallest positive float, so essentially only a zero vector fails, for example
            // [0,0,0] or [1e-30,0,0], whose squared length underflows to 0.
            return vector.sqrMagnitude > Mathf.Epsilon;
        }
        private static bool TryVector4(float[] v, out Vector4 vector) {
            vector = Vector4.zero;
            // Unlike TryVector, there is no length check, so an all-zero four-vector is accepted.
            if (v == null || v.Length != 4 || !Finite(v[0], v[1], v[2], v[3])) return false;
            vector = new Vector4(v[0], v[1], v[2], v[3]);
            return true;
        }
        private static bool TryColor(float[] v, out Color color) {
            color = Color.black;
            if (v == null || v.Length != 3 || !Finite(v[0], v[1], v[2])) return false;
            // The three-argument Color constructor sets alpha to 1.
            color = new Color(v[0], v[1], v[2]);
            return true;
        }
    }
}
