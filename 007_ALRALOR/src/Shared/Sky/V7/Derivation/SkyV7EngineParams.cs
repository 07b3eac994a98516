/*
 * Turns a validated SkyV7Input into the text parameters for an engine. Derive derives a nebula
 * region, then a sector from it, and writes both into one hand-built JSON object, together with
 * suns, solver matrices, star and sector settings, a cube-to-world basis, galaxies and permutation
 * tables. It also produces a separate options JSON, a look key and the input hash. All text comes
 * from the private Json builder, which formats numbers with the invariant culture. Every writer
 * except WriteTables leaves a trailing comma after its last member, so WriteTables must run last,
 * right before the closing brace.
 */
namespace ALRALOR.Shared.Sky.V7.Derivation;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using ALRALOR.Shared.Sky.V5.Identity;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Identity;

/// <summary>
/// Immutable result whose constructor is private, so instances come only from Derive.
/// </summary>
public sealed class SkyV7EngineParams
{
    public const string WingsLookKey = "wings";
    public string RecipeJson { get; }
    public string InputHash { get; }
    public string OptionsJson { get; }
    public string LookKey { get; }

    SkyV7EngineParams(string recipeJson, string optionsJson, string lookKey, string inputHash)
    {
        RecipeJson = recipeJson;
        InputHash = inputHash;
        OptionsJson = optionsJson;
        LookKey = lookKey;
    }

    /// <summary>
    /// Throws ArgumentNullException for null input and SkyContractValidationException when the
    /// validator reports a failure; nothing is derived or serialized before both checks pass.
    /// </summary>
    public static SkyV7EngineParams Derive(SkyV7Input input)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }
        var validation = SkyV7InputValidator.Validate(input);
        if (!validation.IsValid)
        {
            throw new SkyContractValidationException(validation);
        }

        var family = NebulaPaletteCatalog.Get(input.PaletteCatalogVersion, input.FamilyId);
        // The sector recipe wraps this region recipe, and DeriveSector also takes the derived
        // region, so the region must be derived first.
        var regionRecipe = new NebulaRegionRecipe(input.RegionSeed, input.Dna, family, null, input.ShapeSeed, input.Shape);
        var region = NebulaRecipeDerivation.DeriveRegion(regionRecipe);
        var sectorRecipe = new NebulaSectorRecipe(regionRecipe, input.SectorSeed, input.Galaxies) { Illuminator = Illuminator(input) };
        var sector = NebulaRecipeBinding.DeriveSector(sectorRecipe, region);

        // The outer braces are written here, and each writer appends whole "key":value members in
        // a fixed order.
        var j = new Json();
        j.Raw("{");
        WriteRegion(j, region);
        WriteMorphology(j, region, sector);
        WriteSuns(j, input);
        WriteTables(j, input, region, sector);
        j.Raw("}");

        // The look key is the constant "wings" for BipolarWings and the DNA's string form for
        // every other look.
        return new SkyV7EngineParams(
            j.ToString(),
            Options(input),
            input.Look == SkyV7Look.BipolarWings ? WingsLookKey : input.Dna.ToString(),
            SkyV7InputHash.Of(input).Value);
    }

    /// <summary>
    /// Scales the illuminator direction to unit length by dividing by its norm: (0,3,4) has norm 5
    /// and becomes (0,0.6,0.8). A missing illuminator yields null.
    /// </summary>
    static NebulaIlluminator? Illuminator(SkyV7Input input)
    {
        var value = input.Illuminator;
        if (value is null)
        {
            return null;
        }
        var direction = new SkyVec3(value.Direction.X, value.Direction.Y, value.Direction.Z);
        return new(direction / direction.Norm(), value.TemperatureKelvin);
    }

    /// <summary>
    /// With no wings the result is the empty object "{}". Otherwise it is a single nested "wings"
    /// object holding lobe, gain, gscale and tilt.
    /// </summary>
    static string Options(SkyV7Input input)
    {
        var wings = input.Wings;
        if (wings is null)
        {
            return "{}";
        }
        var j = new Json();
        j.Raw("{\"wings\":{\"lobe\":").D(wings.LobeSeparation)
            .Raw(",\"gain\":").D(wings.Gain)
            .Raw(",\"gscale\":").D(wings.FormScale)
            .Raw(",\"tilt\":").D(wings.TiltDegrees)
            .Raw("}}");
        return j.ToString();
    }

    /// <summary>
    /// Front and sheets are optional. The "sheets" key is left out entirely, rather than written as
    /// an empty array, when the region has no sheets.
    /// </summary>
    static void WriteRegion(Json j, NebulaRegion region)
    {
        var palette = region.Palette;
        j.Key("dna").Str(region.Dna.ToString()).Raw(",");
        j.Key("saturation").D(SkyTonemap.DisplaySaturation(region.Family)).Raw(",");
        j.Key("center").V(region.Center).Raw(",").Key("axis").V(region.Axis).Raw(",").Key("bandNormal").V(region.BandNormal).Raw(",");
        j.Key("palette").Raw("{").Key("halpha").V(palette.NebulaHalpha).Raw(",").Key("oxygen").V(palette.NebulaOxygen).Raw(",").Key("haze").V(palette.NebulaHaze).Raw(",").Key("dust").V(palette.Dust).Raw(",").Key("band").V(palette.Band).Raw(",").Key("ambient").V(palette.Ambient).Raw(",").Key("anchors").List(palette.Anchors, (jj, a) => jj.V(a)).Raw("},");
        if (region.Front is { } front)
        {
            j.Key("front").Raw("{").Key("normal").V(front.Normal).Raw(",").Key("axisA").V(front.AxisA).Raw(",").Key("axisB").V(front.AxisB).Raw(",").Key("amplitude").D(front.Amplitude).Raw(",").Key("phase").V(front.Phase).Raw(",").Key("cluster").V(front.ClusterCenter).Raw(",").Key("sources").List(front.Sources, (jj, s) => jj.Raw("{").Key("pos").V(s.Position).Raw(",").Key("weight").D(s.Weight).Raw(",").Key("radius").D(s.Radius).Raw("}")).Raw("},");
        }
        if (region.Sheets.Count > 0)
        {
            j.Key("sheets").List(region.Sheets, Sheet).Raw(",");
        }
    }

    /// <summary>
    /// Writes one sheet object with no trailing comma, so each caller supplies the separator. It
    /// serves both the sheets list and the serpent shape.
    /// </summary>
    static Json Sheet(Json j, NebulaSheet s) => j.Raw("{")
        .Key("normal").V(s.Normal).Raw(",").Key("longAxis").V(s.LongAxis).Raw(",").Key("crossAxis").V(s.CrossAxis).Raw(",")
        .Key("center").V(s.Center).Raw(",").Key("amplitude").D(s.Amplitude).Raw(",").Key("frequency").D(s.Frequency).Raw(",")
        .Key("brightness").D(s.Brightness).Raw(",").Key("edge").D(s.Edge).Raw(",").Key("phase").V(s.Phase).Raw("}");

    /// <summary>
    /// One SectorView is built and shared by the v4 morphology and by the serpent, which uses it to
    /// move the illuminator direction from cube to world space.
    /// </summary>
    static void WriteMorphology(Json j, NebulaRegion region, NebulaSector sector)
    {
        var view = NebulaCubeBaker.SectorView.For(region, sector);
        var v4 = NebulaCubeBaker.CreateV4(region, sector, view);
        // When CreateV4 returns null, both the "v4" and "v4frame" members are omitted.
        if (v4 is not null)
        {
            j.Key("v4").Raw("{")
                .Key("mist").B(v4._mist).Raw(",").Key("shell").B(v4._shell).Raw(",")
                .Key("sat").F(v4._sat).Raw(",").Key("detail").F(v4._detail).Raw(",").Key("porosity").F(v4._porosity).Raw(",")
                .Key("emStr").F(v4._emStr).Raw(",").Key("layers").List(v4._layers, (jj, x) => jj.F(x)).Raw(",")
                .Key("oiiiUnit").C(v4._oiiiUnit).Raw(",").Key("haUnit").C(v4._haUnit).Raw(",").Key("starUnit").C(v4._starUnit).Raw(",")
                .Key("ox").F(v4._ox).Raw(",").Key("oy").F(v4._oy).Raw(",").Key("oz").F(v4._oz).Raw(",").Key("yaw").F(v4._yaw).Raw(",")
                .Key("identity").F(v4._identity).Raw(",").Key("void").C(v4._void).Raw(",").Key("dust").C(v4._dust).Raw(",")
                .Key("body").C(v4._body).Raw(",").Key("emission").C(v4._emission).Raw(",").Key("reflection").C(v4._reflection).Raw(",")
                .Key("oiii").C(v4._oiii).Raw(",").Key("lightTint").C(v4._lightTint).Raw(",").Key("stellarTint").C(v4._stellarTint).Raw(",").Key("star").C(v4._star).Raw(",")
                .Key("authoredBodyLuma").F(v4._authoredBodyLuma).Raw(",").Key("rmPainterly").F(v4._rmPainterly).Raw(",").Key("charcoal").F(v4._charcoal).Raw(",")
                .Key("sx").F(v4._sx).Raw(",").Key("sy").F(v4._sy).Raw(",").Key("sz").F(v4._sz).Raw(",").Key("p").V(v4._p).Raw(",").Key("sec").V(v4._sec).Raw(",")
                .Key("bin").V(v4._bin).Raw(",").Key("ca").V(v4._ca).Raw(",").Key("cxa").V(v4._cxa).Raw(",").Key("cya").V(v4._cya).Raw(",")
                .Key("ia").V(v4._ia).Raw(",").Key("ixa").V(v4._ixa).Raw(",").Key("iya").V(v4._iya).Raw("},");
            var f = v4._f;
            j.Key("v4frame").Raw("{")
                .Key("Dna").Str(f.Dna.ToString()).Raw(",").Key("ShellSpacing").F(f.ShellSpacing).Raw(",")
                .Key("Px").F(f.Px).Raw(",").Key("Py").F(f.Py).Raw(",").Key("Pz").F(f.Pz).Raw(",")
                .Key("Xx").F(f.Xx).Raw(",").Key("Xy").F(f.Xy).Raw(",").Key("Xz").F(f.Xz).Raw(",")
                .Key("Yx").F(f.Yx).Raw(",").Key("Yy").F(f.Yy).Raw(",").Key("Yz").F(f.Yz).Raw(",")
                .Key("Scale").F(f.Scale).Raw(",").Key("Stretch").F(f.Stretch).Raw(",").Key("FilamentStrength").F(f.FilamentStrength).Raw(",")
                .Key("ShellRadius").F(f.ShellRadius).Raw(",").Key("EmissionStrength").F(f.EmissionStrength).Raw(",").Key("Identity").F(f.Identity).Raw(",")
                .Key("Contrast").F(f.Contrast).Raw(",").Key("DensityDelta").F(f.DensityDelta).Raw(",")
                .Key("Sx").F(f.Sx).Raw(",").Key("Sy").F(f.Sy).Raw(",").Key("Sz").F(f.Sz).Raw(",")
                .Key("Ix").F(f.Ix).Raw(",").Key("Iy").F(f.Iy).Raw(",").Key("Iz").F(f.Iz).Raw(",")
                .Key("Jx").F(f.Jx).Raw(",").Key("Jy").F(f.Jy).Raw(",").Key("Jz").F(f.Jz).Raw("},");
        }
        if (region.Serpent is { } serpent)
        {
            var illuminator = sector.Illuminator;
            // Without a sector illuminator the volume gets a null direction and a temperature of
            // 3600 K.
            var volume = new NebulaSerpentVolume(region, sector, illuminator is null ? null : view.CubeToWorld(illuminator.CubeDirection), illuminator?.TemperatureKelvin ?? 3600d);
            j.Key("serpent").Raw("{")
                .Key("uHead").D(volume._uHead).Raw(",").Key("vHead").D(volume._vHead).Raw(",").Key("dir").D(volume._dir).Raw(",").Key("len").D(volume._len).Raw(",")
                .Key("cu").List(volume._cu, (jj, x) => jj.D(x)).Raw(",").Key("cv").List(volume._cv, (jj, x) => jj.D(x)).Raw(",").Key("cs").List(volume._cs, (jj, x) => jj.D(x)).Raw(",")
                .Key("o3").C(volume._o3).Raw(",").Key("ha").C(volume._ha).Raw(",").Key("gold").C(volume._gold).Raw(",")
                .Key("sx").F(volume._sx).Raw(",").Key("sy").F(volume._sy).Raw(",").Key("sz").F(volume._sz).Raw("},");
            // The "sheet" key is written without a value; the Sheet call below fills in the object
            // and then closes serpentShape with "},".
            j.Key("serpentShape").Raw("{")
                .Key("halfLength").D(serpent.HalfLength).Raw(",").Key("bendAmplitude").D(serpent.BendAmplitude).Raw(",").Key("bendHalfWaves").D(serpent.BendHalfWaves).Raw(",")
                .Key("curlTurns").D(serpent.CurlTurns).Raw(",").Key("curlRadius").D(serpent.CurlRadius).Raw(",").Key("sheet");
            Sheet(j, serpent.Sheet).Raw("},");
        }
    }

    /// <summary>
    /// Suns are objects with neither a planet nor a moon and a positive temperature, sorted by Id
    /// with ordinal comparison so the output order does not depend on input order. If none qualify,
    /// the result is "suns":[]. The limb value falls back to StarAppearance.Default when Appearance
    /// is null.
    /// </summary>
    static void WriteSuns(Json j, SkyV7Input input)
    {
        var suns = input.CelestialObjects
            .Where(o => o.Planet is null && o.Moon is null && o.Emission.TemperatureKelvin > 0d)
            .OrderBy(o => o.Id, StringComparer.Ordinal)
            .ToList();
        j.Key("suns").List(suns, (jj, o) => jj.Raw("{").Key("dir").Raw("[").D(o.Direction.X).Raw(",").D(o.Direction.Y).Raw(",").D(o.Direction.Z).Raw("],")
            .Key("radius").D(o.AngularRadius).Raw(",")
            .Key("color").Raw("[").D(o.Emission.LinearColor.R).Raw(",").D(o.Emission.LinearColor.G).Raw(",").D(o.Emission.LinearColor.B).Raw("],")
            .Key("limb").D(o.Appearance?.LimbDarkening ?? StarAppearance.Default.LimbDarkening).Raw("}")).Raw(",");
    }

    static void WriteTables(Json j, SkyV7Input input, NebulaRegion region, NebulaSector sector)
    {
        // Only the first solver of the pair is written: its _m as a flat list and _pinv as a list
        // of row lists.
        var solver = SpectralDecomposition.Solvers.Value.Item1;
        j.Key("fitBodies").Raw("{").Key("m").List(solver._m, (jj, x) => jj.D(x)).Raw(",")
            .Key("pinv").List(solver._pinv, (jj, row) => jj.List(row, (jjj, x) => jjj.D(x))).Raw("},");
        // The 64-bit star seed is split into two 32-bit halves. For a seed of 0x0000000500000003,
        // seedLo is 3 (masked) and seedHi is 5 (shifted right by 32).
        j.Key("starField").Raw("{").Key("seedLo").U(input.Stars.Seed & 0xFFFFFFFFUL).Raw(",").Key("seedHi").U(input.Stars.Seed >> 32).Raw(",").Key("density").D(input.Stars.Density).Raw(",").Key("hotFraction").D(input.Stars.HotFraction).Raw("},");
        j.Key("sector").Raw("{").Key("seed").U(sector.SectorSeed).Raw(",").Key("yaw").D(sector.YawOffset).Raw(",").Key("pitch").D(sector.PitchOffset).Raw(",")
            .Key("micro").D(sector.Micro).Raw(",").Key("porosity").D(sector.Porosity).Raw(",").Key("density").D(sector.Density).Raw(",").Key("phase").V(sector.Phase).Raw("},");
        // Builds a row-major 3×3 basis whose row n is the world direction of cube axis n. For
        // example, axis 1 maps (0,1,0) and fills indices 3, 4 and 5.
        var basis = new double[9];
        for (var axis = 0; axis < 3; axis++)
        {
            var unit = new SkyVec3(axis == 0 ? 1 : 0, axis == 1 ? 1 : 0, axis == 2 ? 1 : 0);
            var world = NebulaCubeBaker.CubeDirectionOf(region, sector, unit);
            basis[axis * 3] = world.X;
            basis[axis * 3 + 1] = world.Y;
            basis[axis * 3 + 2] = world.Z;
        }
        j.Key("cubeToWorld").List(basis, (jj, x) => jj.D(x)).Raw(",");
        j.Key("generatorRest").List(SkySpectral.GeneratorRest, (jj, x) => jj.D(x)).Raw(",");
        // A null field from GalaxyField.Create becomes an empty array, so "galaxies":[] is still
        // written.
        var galaxies = GalaxyField.Create(input.Galaxies)?._galaxies ?? Array.Empty<GalaxyField.Galaxy>();
        j.Key("galaxies").List(galaxies, (jj, g) => Galaxy(jj, g)).Raw(",");
        // Three tables are built from the region noise seed XORed with different fixed constants.
        // The last member carries no trailing comma because the outer object closes right after
        // this call.
        j.Key("perm").Raw("{").Key("nz").List(Perm(region.NoiseSeed), (jj, x) => jj.I(x)).Raw(",")
            .Key("dust").List(Perm(region.NoiseSeed ^ 0x5A5AUL), (jj, x) => jj.I(x)).Raw(",")
            .Key("bg").List(Perm(region.NoiseSeed ^ 0xB6UL), (jj, x) => jj.I(x)).Raw("}");
    }
    /// <summary>
    /// Keeps only the first 256 entries of the generator's permutation array, however long that
    /// array is.
    /// </summary>
    static int[] Perm(ulong seed)
    {
        var noise = new PerlinNoise3(seed);
        return noise._perm.Take(256).ToArray();
    }
    /// <summary>
    /// Writes one galaxy object, truncating its noise permutation to 256 entries in the same way as
    /// Perm.
    /// </summary>
    static Json Galaxy(Json j, GalaxyField.Galaxy g) => j.Raw("{")
        .Key("kind").Str(g._kind.ToString()).Raw(",").Key("c").V(g._c).Raw(",").Key("a").V(g._a).Raw(",").Key("b").V(g._b).Raw(",")
        .Key("tanR").D(g._tanR).Raw(",").Key("capAngle").D(g._capAngle).Raw(",").Key("cosCap").D(g._cosCap).Raw(",")
        .Key("cosI").D(g._cosI).Raw(",").Key("sinI").D(g._sinI).Raw(",").Key("brightness").D(g._brightness).Raw(",")
        .Key("noise").List(g._noise._perm.Take(256), (jj, x) => jj.I(x)).Raw(",").Key("fLo").D(g._fLo).Raw(",").Key("fMid").D(g._fMid).Raw(",").Key("fHi").D(g._fHi).Raw(",")
        .Key("oLo").I(g._oLo).Raw(",").Key("oMid").I(g._oMid).Raw(",").Key("oHi").I(g._oHi).Raw(",")
        .Key("arms").I(g._arms).Raw(",").Key("steps").I(g._steps).Raw(",").Key("pitchCot").D(g._pitchCot).Raw(",")
        .Key("phase0").D(g._phase0).Raw(",").Key("warp").D(g._warp).Raw(",").Key("laneShift").D(g._laneShift).Raw(",").Key("veinWidth").D(g._veinWidth).Raw(",")
        .Key("windCore").D(g._windCore).Raw(",").Key("coreSoft2").D(g._coreSoft2).Raw(",")
        .Key("hR").D(g._hR).Raw(",").Key("hz").D(g._hz).Raw(",").Key("hzd").D(g._hzd).Raw(",")
        .Key("rb").D(g._rb).Raw(",").Key("rn").D(g._rn).Raw(",").Key("q0").D(g._q0).Raw(",")
        .Key("elong").D(g._elong).Raw(",").Key("bulge").D(g._bulge).Raw(",").Key("nucleus").D(g._nucleus).Raw(",").Key("disc").D(g._disc).Raw(",")
        .Key("armContrast").D(g._armContrast).Raw(",").Key("knotAmp").D(g._knotAmp).Raw(",").Key("knotThr").D(g._knotThr).Raw(",").Key("kappa0").D(g._kappa0).Raw("}");

    /// <summary>
    /// An append-only builder in which every method returns the same instance so calls can be
    /// chained. Key and Str place text between quotes exactly as given.
    /// </summary>
    sealed class Json
    {
        readonly StringBuilder _sb = new();
        public Json Raw(string text) { _sb.Append(text); return this; }
        public Json Key(string name) => Raw("\"").Raw(name).Raw("\":");
        public Json Str(string text) => Raw("\"").Raw(text).Raw("\"");
        public Json B(bool value) => Raw(value ? "true" : "false");
        /// <summary>
        /// The "R" format with the invariant culture always uses '.' as the decimal separator and
        /// writes digits that parse back to the same double.
        /// </summary>
        public Json D(double value) => Raw(value.ToString("R", Inv));
        public Json F(float value) => Raw(value.ToString("R", Inv));
        public Json I(int value) => Raw(value.ToString(Inv));
        public Json U(ulong value) => Raw(value.ToString(Inv));
        public Json V(SkyVec3 v) => Raw("[").D(v.X).Raw(",").D(v.Y).Raw(",").D(v.Z).Raw("]");
        public Json C(C3 c) => Raw("[").F(c.R).Raw(",").F(c.G).Raw(",").F(c.B).Raw("]");
        /// <summary>
        /// Puts a comma between items but not after the last one, so an empty sequence gives "[]".
        /// The sequence is enumerated once.
        /// </summary>
        public Json List<T>(IEnumerable<T> items, Func<Json, T, Json> write)
        {
            Raw("[");
            var first = true;
            foreach (var item in items)
            {
                if (!first) Raw(",");
                first = false;
                write(this, item);
            }
            return Raw("]");
        }
        public override string ToString() => _sb.ToString();
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
