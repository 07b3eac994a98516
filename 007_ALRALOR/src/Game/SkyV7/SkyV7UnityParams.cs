/*
 * Parses an engine parameter set into typed recipe and options objects plus a shader keyword
 * chosen by look key. Parse maps the look key to a keyword, deserializes OptionsJson and
 * RecipeJson with DataContractJsonSerializer into the nested data classes, and rejects recipes
 * missing the tables or sections the chosen look needs. FaceDirection is independent of the parsed
 * data: it turns a cube-map face and a texel position into an unnormalized direction vector.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Formation;
using ALRALOR.Shared.Sky.V5.Rendering;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Dna;

namespace ALRALOR.Game.SkyV7
{
    /// <summary>
    /// Instances come only from Parse; the setters are private, so the three properties are fixed
    /// once returned.
    /// </summary>
    public sealed class SkyV7UnityParams
    {
        /// <summary>
        /// Field names are the JSON keys, since DataMember without a Name uses the member name;
        /// renaming a field changes the wire format, and a missing key leaves the field at its
        /// default.
        /// </summary>
        [DataContract]
        public sealed class RecipeData
        {
            /// <summary>
            /// Parse checks only cubeToWorld (9 entries), perm and the section its look requires;
            /// other arrays such as center and axis are not length-checked here.
            /// </summary>
            [DataMember] public string dna; [DataMember] public float saturation; [DataMember] public float[] center; [DataMember] public float[] axis;
            [DataMember] public float[] bandNormal; [DataMember] public float[] cubeToWorld; [DataMember] public float[] generatorRest;
            [DataMember] public PaletteData palette; [DataMember] public FrontData front; [DataMember] public SheetData[] sheets;
            /// <summary>
            /// Sections like v4, serpent and fitBodies may be absent for looks that do not use
            /// them; Parse demands each only for its own look.
            /// </summary>
            [DataMember] public V4Data v4; [DataMember] public V4FrameData v4frame; [DataMember] public SerpentData serpent; [DataMember] public SerpentShapeData serpentShape; [DataMember] public FitData fitBodies; [DataMember] public SectorData sector;
            [DataMember] public PermData perm; [DataMember] public StarData starField; [DataMember] public GalaxyData[] galaxies;
        }
        /// <summary>
        /// SheetData is shared by the sheets array of the ShockVeil look and by
        /// SerpentShapeData.sheet.
        /// </summary>
        [DataContract]
        public sealed class SheetData { [DataMember] public float[] normal; [DataMember] public float[] longAxis; [DataMember] public float[] crossAxis; [DataMember] public float[] center; [DataMember] public float amplitude; [DataMember] public float frequency; [DataMember] public float brightness; [DataMember] public float edge; [DataMember] public float[] phase; }
        [DataContract]
        public sealed class V4Data
        {
            [DataMember] public bool mist; [DataMember] public bool shell; [DataMember] public float sat; [DataMember] public float detail; [DataMember] public float porosity; [DataMember] public float emStr;
            [DataMember] public float[] layers; [DataMember] public float[] oiiiUnit; [DataMember] public float[] haUnit; [DataMember] public float[] starUnit; [DataMember] public float ox; [DataMember] public float oy; [DataMember] public float oz; [DataMember] public float yaw; [DataMember] public float identity;
            [DataMember] public float[] @void; [DataMember] public float[] dust; [DataMember] public float[] body; [DataMember] public float[] emission; [DataMember] public float[] reflection; [DataMember] public float[] oiii; [DataMember] public float[] lightTint; [DataMember] public float[] stellarTint; [DataMember] public float[] star;
            [DataMember] public float authoredBodyLuma; [DataMember] public float rmPainterly; [DataMember] public float charcoal; [DataMember] public float sx; [DataMember] public float sy; [DataMember] public float sz;
            [DataMember] public float[] p; [DataMember] public float[] sec; [DataMember] public float[] bin; [DataMember] public float[] ca; [DataMember] public float[] cxa; [DataMember] public float[] cya; [DataMember] public float[] ia; [DataMember] public float[] ixa; [DataMember] public float[] iya;
        }
        [DataContract]
        public sealed class V4FrameData
        {
            [DataMember] public string Dna; [DataMember] public float ShellSpacing;
            [DataMember] public float Px; [DataMember] public float Py; [DataMember] public float Pz; [DataMember] public float Xx; [DataMember] public float Xy; [DataMember] public float Xz; [DataMember] public float Yx; [DataMember] public float Yy; [DataMember] public float Yz;
            [DataMember] public float Scale; [DataMember] public float Stretch; [DataMember] public float FilamentStrength; [DataMember] public float ShellRadius; [DataMember] public float EmissionStrength; [DataMember] public float Identity; [DataMember] public float Contrast; [DataMember] public float DensityDelta;
            [DataMember] public float Sx; [DataMember] public float Sy; [DataMember] public float Sz; [DataMember] public float Ix; [DataMember] public float Iy; [DataMember] public float Iz; [DataMember] public float Jx; [DataMember] public float Jy; [DataMember] public float Jz;
        }
        [DataContract]
        public sealed class SerpentData { [DataMember] public float uHead; [DataMember] public float vHead; [DataMember] public float dir; [DataMember] public float len; [DataMember] public float[] cu; [DataMember] public float[] cv; [DataMember] public float[] cs; [DataMember] public float[] o3; [DataMember] public float[] ha; [DataMember] public float[] gold; [DataMember] public float sx; [DataMember] public float sy; [DataMember] public float sz; }
        [DataContract]
        public sealed class SerpentShapeData
        {
            [DataMember] public float halfLength; [DataMember] public float bendAmplitude; [DataMember] public float bendHalfWaves; [DataMember] public float curlTurns; [DataMember] public float curlRadius;
            [DataMember] public SheetData sheet;
        }
        [DataContract]
        public sealed class FitData
        {
            /// <summary>
            /// pinv is a jagged array, so each row may have its own length; nothing here checks its
            /// shape.
            /// </summary>
            [DataMember] public float[] m; [DataMember] public float[][] pinv;
        }
        /// <summary>
        /// Options are deserialized separately from OptionsJson; only the wings look requires wings
        /// to be present.
        /// </summary>
        [DataContract]
        public sealed class OptionsData { [DataMember] public WingsData wings; }
        [DataContract]
        public sealed class WingsData { [DataMember] public float lobe; [DataMember] public float gain; [DataMember] public float gscale; [DataMember] public float tilt; }
        [DataContract]
        public sealed class PaletteData { [DataMember] public float[] halpha; [DataMember] public float[] oxygen; [DataMember] public float[] haze; [DataMember] public float[] dust; [DataMember] public float[] band; [DataMember] public float[] ambient; [DataMember] public float[][] anchors; }
        [DataContract]
        public sealed class FrontData
        {
            /// <summary>
            /// FrontData is required only for the IonizationFront look.
            /// </summary>
            [DataMember] public float[] normal; [DataMember] public float[] axisA; [DataMember] public float[] axisB; [DataMember] public float[] phase; [DataMember] public float[] cluster; [DataMember] public float amplitude;
            [DataMember] public SourceData[] sources;
        }
        [DataContract] public sealed class SourceData { [DataMember] public float[] pos; [DataMember] public float weight; [DataMember] public float radius; }
        [DataContract]
        public sealed class SectorData { [DataMember] public float micro; [DataMember] public float porosity; [DataMember] public float density; [DataMember] public float[] phase; }
        [DataContract]
        public sealed class PermData
        {
            /// <summary>
            /// Parse requires each of these byte arrays to hold exactly 256 entries.
            /// </summary>
            [DataMember] public byte[] nz; [DataMember] public byte[] dust; [DataMember] public byte[] bg;
        }
        [DataContract]
        public sealed class StarData { [DataMember] public uint seedLo; [DataMember] public uint seedHi; [DataMember] public double density; [DataMember] public double hotFraction; }
        [DataContract]
        public sealed class GalaxyData
        {
            /// <summary>
            /// noise is a byte array like the perm tables, but Parse does not check its length.
            /// </summary>
            [DataMember] public string kind; [DataMember] public float[] c; [DataMember] public float[] a; [DataMember] public float[] b; [DataMember] public byte[] noise;
            [DataMember] public float tanR; [DataMember] public float capAngle; [DataMember] public float cosCap; [DataMember] public float cosI; [DataMember] public float sinI; [DataMember] public float brightness;
            [DataMember] public float fLo; [DataMember] public float fMid; [DataMember] public float fHi; [DataMember] public float pitchCot; [DataMember] public float phase0; [DataMember] public float warp;
            [DataMember] public float laneShift; [DataMember] public float veinWidth;
            [DataMember] public float windCore; [DataMember] public float coreSoft2;
            [DataMember] public float hR; [DataMember] public float hz; [DataMember] public float hzd; [DataMember] public float rb; [DataMember] public float rn; [DataMember] public float q0;
            [DataMember] public float elong; [DataMember] public float bulge; [DataMember] public float nucleus;
            [DataMember] public float disc; [DataMember] public float armContrast;
            [DataMember] public float knotAmp; [DataMember] public float knotThr; [DataMember] public float kappa0;
            [DataMember] public int oLo; [DataMember] public int oMid; [DataMember] public int oHi; [DataMember] public int arms; [DataMember] public int steps;
        }
        public RecipeData Recipe { get; private set; }
        public OptionsData Options { get; private set; }
        /// <summary>
        /// ShaderKeyword is one of DNA_FRONT, DNA_SHOCKVEIL, DNA_WINGS or DNA_SERPENT, as set by
        /// Parse.
        /// </summary>
        public string ShaderKeyword { get; private set; }
        public static SkyV7UnityParams Parse(SkyV7EngineParams parameters)
        {
            if (parameters == null) throw new ArgumentNullException(nameof(parameters));
            // Look keys match exactly and case-sensitively; wings is lowercase while the other
            // three are PascalCase, and any other key throws NotSupportedException before any JSON
            // is read.
            string shader; switch (parameters.LookKey) { case "IonizationFront": shader = "DNA_FRONT"; break; case "ShockVeil": shader = "DNA_SHOCKVEIL"; break; case "wings": shader = "DNA_WINGS"; break; case "SerpentineVeil": shader = "DNA_SERPENT"; break; default: throw new NotSupportedException("N2: неподдержанный вид " + parameters.LookKey); }
            OptionsData options;
            // OptionsJson is parsed before RecipeJson, so a malformed options string throws even
            // when the recipe is fine.
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(parameters.OptionsJson))) options = (OptionsData)new DataContractJsonSerializer(typeof(OptionsData)).ReadObject(stream);
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(parameters.RecipeJson)))
            {
                var recipe = (RecipeData)new DataContractJsonSerializer(typeof(RecipeData)).ReadObject(stream);
                // A null recipe or wrong table sizes throw SerializationException; for example a
                // perm.bg with 255 bytes fails here even if every other field is complete.
                if (recipe == null || recipe.cubeToWorld.Length != 9 || recipe.perm.nz.Length != 256 || recipe.perm.dust.Length != 256 || recipe.perm.bg.Length != 256) throw new SerializationException("Неполные параметры неба");
                // Each look checks only its own sections: ShockVeil accepts up to 8 sheets,
                // including an empty array, and wings also needs options.wings.
                if ((shader == "DNA_FRONT" && recipe.front == null) || (shader == "DNA_SHOCKVEIL" && (recipe.sheets == null || recipe.sheets.Length > 8)) || (shader == "DNA_WINGS" && (recipe.v4 == null || recipe.v4frame == null || options.wings == null)) || (shader == "DNA_SERPENT" && (recipe.serpent == null || recipe.serpentShape == null || recipe.fitBodies == null))) throw new SerializationException("Неполные параметры вида " + parameters.LookKey);
                return new SkyV7UnityParams { Recipe = recipe, Options = options, ShaderKeyword = shader };
            }
        }
        /// <summary>
        /// Accepts fractional row and col, so callers may sample any point inside a texel; values
        /// outside 0..size give u or v beyond ±1.
        /// </summary>
        public static SkyVec3 FaceDirection(int face, double row, double col, int size)
        {
            if (face < 0 || face > 5) throw new ArgumentOutOfRangeException(nameof(face));
            // size must be positive because it divides both coordinates.
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
            // col and row map linearly from 0..size to -1..1; for size 4, col 2 gives u = 0 and
            // row 0 gives v = -1, so face 0 returns (1, 1, 0).
            double u=col/size*2-1, v=row/size*2-1;
            // Faces 0 to 5 fix +X, -X, +Y, -Y, +Z, -Z at ±1 in that order; the result is not
            // normalized, so its length runs from 1 at a face centre to √3 at corners.
            switch (face)
            {
                case 0: return new SkyVec3(1, -v, -u);
                case 1: return new SkyVec3(-1, -v, u);
                case 2: return new SkyVec3(u, 1, v);
                case 3: return new SkyVec3(u, -1, -v);
                case 4: return new SkyVec3(u, -v, 1);
                // default only receives face 5, since the range check above rejects everything
                // else.
                default: return new SkyVec3(-u, -v, -1);
            }
        }
    }
}
