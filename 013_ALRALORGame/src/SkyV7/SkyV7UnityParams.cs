/*
 * Turns an engine look key and two JSON strings into validated sky parameters and a shader
 * keyword. Parse maps the look key to a keyword and deserializes the options JSON and the recipe
 * JSON into the nested data contracts with DataContractJsonSerializer. It then checks the tables
 * every look needs, followed by the sections the chosen look needs, and throws on any unsupported
 * or incomplete input. FaceDirection is a separate helper that maps a cubemap face and pixel
 * position to an unnormalized direction.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V7.Derivation;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Разбирает параметры движка в данные рецепта, опции и ключевое слово шейдера.
    /// </summary>
    public sealed class SkyV7UnityParams
    {
        /// <summary>
        /// The serializer binds JSON keys to these field names exactly, case included. A missing
        /// key leaves its field null or zero, and only the checks in Parse catch that.
        /// </summary>
        [DataContract]
        public sealed class RecipeData
        {
            [DataMember] public string dna;
            [DataMember] public float saturation;
            [DataMember] public float[] center, axis;
            [DataMember] public float[] bandNormal;
            [DataMember] public float[] cubeToWorld;
            [DataMember] public float[] generatorRest;
            [DataMember] public PaletteData palette;
            [DataMember] public FrontData front;
            [DataMember] public SheetData[] sheets;
            [DataMember] public V4Data v4;
            [DataMember] public V4FrameData v4frame;
            [DataMember] public SerpentData serpent;
            [DataMember] public SerpentShapeData serpentShape;
            [DataMember] public FitData fitBodies;
            [DataMember] public SectorData sector;
            [DataMember] public PermData perm;
            [DataMember] public StarData starField;
            [DataMember] public GalaxyData[] galaxies;
        }

        [DataContract]
        public sealed class SheetData
        {
            [DataMember] public float[] normal, longAxis, crossAxis, center;
            [DataMember] public float amplitude, frequency, brightness, edge;
            [DataMember] public float[] phase;
        }

        [DataContract]
        public sealed class V4Data
        {
            [DataMember] public bool mist;
            [DataMember] public bool shell;
            [DataMember] public float sat, detail, porosity, emStr;
            [DataMember] public float[] layers, oiiiUnit, haUnit, starUnit;
            [DataMember] public float ox, oy, oz, yaw, identity;
            [DataMember] public float[] @void, dust, body, emission, reflection, oiii, lightTint, stellarTint, star;
            [DataMember] public float authoredBodyLuma, rmPainterly, charcoal, sx, sy, sz;
            [DataMember] public float[] p, sec, bin, ca, cxa, cya, ia, ixa, iya;
        }

        [DataContract]
        public sealed class V4FrameData
        {
            /// <summary>
            /// Unlike most contracts here, these members are PascalCase, so the JSON for this
            /// section must use capitalized keys.
            /// </summary>
            [DataMember] public string Dna;
            [DataMember] public float ShellSpacing, Px, Py, Pz, Xx, Xy, Xz, Yx, Yy, Yz;
            [DataMember] public float Scale, Stretch, FilamentStrength, ShellRadius, EmissionStrength;
            [DataMember] public float Identity, Contrast, DensityDelta;
            [DataMember] public float Sx, Sy, Sz, Ix, Iy, Iz, Jx, Jy, Jz;
        }

        [DataContract]
        public sealed class SerpentData
        {
            [DataMember] public float uHead, vHead, dir, len;
            [DataMember] public float[] cu, cv, cs, o3, ha, gold;
            [DataMember] public float sx, sy, sz;
        }

        [DataContract]
        public sealed class SerpentShapeData
        {
            [DataMember] public float halfLength, bendAmplitude, bendHalfWaves, curlTurns, curlRadius;
            [DataMember] public SheetData sheet;
        }

        [DataContract]
        public sealed class FitData { [DataMember] public float[] m; [DataMember] public float[][] pinv; }

        /// <summary>Опции времени выполнения, читаются отдельно от рецепта.</summary>
        [DataContract]
        public sealed class OptionsData
        {
            [DataMember] public WingsData wings;
        }

        [DataContract]
        public sealed class WingsData
        {
            [DataMember] public float lobe, gain, gscale, tilt;
        }

        [DataContract]
        public sealed class PaletteData
        {
            [DataMember] public float[] halpha, oxygen, haze, dust, band, ambient;
            [DataMember] public float[][] anchors;
        }

        [DataContract]
        public sealed class FrontData
        {
            [DataMember] public float[] normal, axisA, axisB, phase, cluster;
            [DataMember] public float amplitude;
            [DataMember] public SourceData[] sources;
        }

        [DataContract]
        public sealed class SourceData
        {
            [DataMember] public float[] pos;
            [DataMember] public float weight, radius;
        }

        [DataContract]
        public sealed class SectorData
        {
            [DataMember] public float micro, porosity, density;
            [DataMember] public float[] phase;
        }

        [DataContract]
        public sealed class PermData
        {
            [DataMember] public byte[] nz, dust, bg;
        }

        [DataContract]
        public sealed class StarData
        {
            [DataMember] public uint seedLo, seedHi;
            [DataMember] public double density, hotFraction;
        }

        [DataContract]
        public sealed class GalaxyData
        {
            [DataMember] public string kind;
            [DataMember] public float[] c, a, b;
            [DataMember] public byte[] noise;
            [DataMember] public float tanR, capAngle, cosCap, cosI, sinI, brightness, fLo, fMid, fHi, pitchCot, phase0;
            [DataMember] public float warp, laneShift, veinWidth, windCore, coreSoft2, hR, hz, hzd, rb, rn, q0, elong;
            [DataMember] public float bulge, nucleus, disc, armContrast, knotAmp, knotThr, kappa0;
            [DataMember] public int oLo, oMid, oHi, arms, steps;
        }

        public RecipeData Recipe { get; private set; }
        public OptionsData Options { get; private set; }
        /// <summary>
        /// Holds one of the four keywords chosen in Parse.
        /// </summary>
        public string ShaderKeyword { get; private set; }

        public static SkyV7UnityParams Parse(SkyV7EngineParams parameters)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");
            string variant;
            // Look keys are compared case-sensitively. For example, "ShockVeil" gives
            // DNA_SHOCKVEIL, and any other key throws NotSupportedException before any JSON is
            // read.
            switch (parameters.LookKey) { case "IonizationFront": variant="DNA_FRONT";break; case "ShockVeil": variant="DNA_SHOCKVEIL";break; case "wings": variant="DNA_WINGS";break; case "SerpentineVeil": variant="DNA_SERPENT";break; default: throw new NotSupportedException("N2: неподдержанный вид "+parameters.LookKey); }
            OptionsData options;
            // Options are read before the recipe; among the look checks below, only the wings look
            // needs anything from them.
            using (var ms=new MemoryStream(Encoding.UTF8.GetBytes(parameters.OptionsJson))) options=(OptionsData)new DataContractJsonSerializer(typeof(OptionsData)).ReadObject(ms);
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(parameters.RecipeJson)))
            {
                var recipe = (RecipeData)new DataContractJsonSerializer(typeof(RecipeData)).ReadObject(ms);
                // These checks hold for every look: cubeToWorld needs nine values and each perm
                // table 256 bytes, so a 255-byte bg table raises SerializationException.
                if (recipe == null || recipe.cubeToWorld.Length != 9 || recipe.perm.nz.Length != 256 || recipe.perm.dust.Length != 256 || recipe.perm.bg.Length != 256) throw new SerializationException("Неполные параметры неба");
                // Front needs front; ShockVeil needs sheets with at most eight entries; wings
                // needs v4, v4frame and the options' wings; SerpentineVeil needs serpent,
                // serpentShape and fitBodies.
                if ((variant=="DNA_FRONT" && recipe.front==null)||(variant=="DNA_SHOCKVEIL" && (recipe.sheets==null||recipe.sheets.Length>8))||(variant=="DNA_WINGS" && (recipe.v4==null||recipe.v4frame==null||options.wings==null))||(variant=="DNA_SERPENT" && (recipe.serpent==null||recipe.serpentShape==null||recipe.fitBodies==null))) throw new SerializationException("Неполные параметры вида "+parameters.LookKey);
                // The deserialized recipe and options objects are stored as they are, with no
                // further normalization.
                return new SkyV7UnityParams { Recipe = recipe, Options = options, ShaderKeyword = variant };
            }
        }

        /// <summary>Per-face screen direction under the engine's shared cubemap orientation convention.</summary>
        public static SkyVec3 FaceDirection(int face, double row, double col, int size)
        {
            // Row and col are not range-checked, so values outside 0..size give components beyond
            // ±1.
            if (face < 0 || face > 5) throw new ArgumentOutOfRangeException("face");
            if (size <= 0) throw new ArgumentOutOfRangeException("size");
            // Maps col and row from 0..size to -1..1, and the double operands avoid integer
            // division; for example, size 256, col 64 and row 192 give u = -0.5 and v = 0.5.
            double u = (col / size) * 2.0 - 1.0, v = (row / size) * 2.0 - 1.0;
            // Faces 0..5 fix the major axis at +X, -X, +Y, -Y, +Z and -Z, and the vector is not
            // normalized; the example above on face 4 gives (-0.5, -0.5, 1).
            switch (face)
            {
                case 0: return new SkyVec3(1, -v, -u);
                case 1: return new SkyVec3(-1, -v, u);
                // On the two Y faces v runs along Z instead of Y, with opposite signs on +Y and
                // -Y.
                case 2: return new SkyVec3(u, 1, v);
                case 3: return new SkyVec3(u, -1, -v);
                case 4: return new SkyVec3(u, -v, 1);
                default: return new SkyVec3(-u, -v, -1);
            }
        }
    }
}
