using ALRALOR.Shared.Sky.V5.Contracts;
using ALRALOR.Shared.Sky.V5.Generation;
using static System.FormattableString;

namespace ALRALOR.Shared.Tests.Sky.V5.Generation;

using Math = System.Math;

/// <summary>
/// SHADERS_SKY_SPECS.md §12.3. Свойства генератора: детерминизм на 16 и 8 бит, все грани без чёрных дыр
/// из синтетического рецепта, соседние объявленные секторы положительно коррелированы, ⊥ другому региону.
/// </summary>
[TestFixture]
public sealed class NebulaGeneratorPropertiesTests
{
    const int Size = 64;
    const double SameShapeMinCorrelation = 0.8;
    const double ShapeMargin = 0.4;
    const double MinChangedFraction = 0.3;

    static (NebulaRegion R, NebulaSector S) Derive(ulong region, NebulaDna dna, NebulaFamily family, ulong sector)
    {
        var r = NebulaRecipeDerivation.DeriveRegion(new NebulaRegionRecipe(region, dna, family));
        return (r, NebulaRecipeDerivation.DeriveSector(r, sector));
    }

    /* 16-битный PNG детерминирован: та же рецепта → побайтово тот же байт-поток на обоих пайплайнах.
       Проверка на двух рецептах — на двух DNA, чтобы не проходило случайно (спецификация §12.3). */
    [TestCase(202uL, NebulaDna.IonizationFront, "IndigoDust", TestName = "Determinism_IonizationFront")]
    [TestCase(101uL, NebulaDna.ShockVeil, "PetrolNight", TestName = "Determinism_ShockVeil")]
    public void SameRecipe_TwoRuns_ByteIdentical(ulong region, NebulaDna dna, string family)
    {
        var (r1, s1) = Derive(region, dna, NebulaPaletteCatalog.Get(1, family), 3);
        int face = NebulaCubeBaker.FaceOf(r1.Axis);
        var lin = NebulaCubeBaker.BakeFace(r1, s1, face, Size, -1);

        var (r2, s2) = Derive(region, dna, NebulaPaletteCatalog.Get(1, family), 3);
        var lin2 = NebulaCubeBaker.BakeFace(r2, s2, face, Size, 1);
        Assert.That(ToBytes(lin2), Is.EqualTo(ToBytes(lin)), "linear float32 face");

        double exposure = SkyTonemap.DisplaySaturation(r1.Family);
        ushort[] u16 = SkyQuantizer.ToUInt16(SkyTonemap.ToSrgb(lin, exposure));
        byte[] png = SkyQuantizer.EncodePngRgb16(u16, Size, Size);
        ushort[] u16b = SkyQuantizer.ToUInt16(SkyTonemap.ToSrgb(lin2, exposure));
        Assert.That(SkyQuantizer.EncodePngRgb16(u16b, Size, Size), Is.EqualTo(png), "16-bit master PNG");

        /* 8 бит — тоже детерминирован: dither чист по (u,v,seed), без поточного RNG. */
        byte[] u8a = SkyQuantizer.ToUInt8BlueNoise(SkyTonemap.ToSrgb(lin, exposure), Size, Size, 7);
        byte[] u8b = SkyQuantizer.ToUInt8BlueNoise(SkyTonemap.ToSrgb(lin2, exposure), Size, Size, 7);
        Assert.That(u8b, Is.EqualTo(u8a), "8-bit dithered");
    }

    /* Соседние объявленные сектора региона — вид одной туманности из разных точек: тот же паттерн
       (положительная корреляция), но другой ракурс и фаза. Чужой регион этого же паттерна не имеет. */
    [TestCase(202uL, 909uL, NebulaDna.IonizationFront, "IndigoDust", TestName = "SectorVariation_IonizationFront")]
    [TestCase(101uL, 707uL, NebulaDna.ShockVeil, "IndigoDust", TestName = "SectorVariation_ShockVeil")]
    public void OtherSectorOfSameRegion_SameShapeFamily_DifferentFrame(
        ulong region, ulong otherRegion, NebulaDna dna, string family)
    {
        var f = NebulaPaletteCatalog.Get(1, family);
        var (r, s0) = Derive(region, dna, f, 0);
        var s1 = NebulaRecipeDerivation.DeriveSector(r, 1);
        int face = NebulaCubeBaker.FaceOf(r.Axis);

        /* Ракурс соседних секторов: главное направление сдвинулось больше чем на 1°, но меньше 2·√(11² + 4²)°. */
        var toReference = NebulaCubeBaker.CubeDirectionOf(r, s0, r.Axis);
        var toNeighbour = NebulaCubeBaker.CubeDirectionOf(r, s1, r.Axis);
        double viewShiftDeg = Math.Acos(Math.Min(1, toReference.Dot(toNeighbour))) * 180 / Math.PI;
        Assert.That(viewShiftDeg, Is.GreaterThan(1.0).And.LessThan(2 * Math.Sqrt(11 * 11 + 4 * 4)), "sector view shift");

        /* Без сдвига взгляда: сектора сравниваются в одном ракурсе, различие даёт только фаза. */
        var s0Fixed = s0 with { YawOffset = 0, PitchOffset = 0 };
        var s1Fixed = s1 with { YawOffset = 0, PitchOffset = 0 };
        var a0 = NebulaCubeBaker.BakeFace(r, s0Fixed, face, Size);
        var a1 = NebulaCubeBaker.BakeFace(r, s1Fixed, face, Size);

        var (ro, so) = Derive(otherRegion, dna, f, 0);
        var b = NebulaCubeBaker.BakeFace(ro, so with { YawOffset = 0, PitchOffset = 0 }, face, Size);

        /* Со сдвигом взгляда сектора различаются сильнее, чем без него. */
        double changedWithView = ChangedFraction(
            NebulaCubeBaker.BakeFace(r, s0, face, Size), NebulaCubeBaker.BakeFace(r, s1, face, Size));
        Assert.That(changedWithView, Is.GreaterThan(ChangedFraction(a0, a1)), "view adds to the difference");

        double[] L0 = BlockLuminance(a0), L1 = BlockLuminance(a1), LB = BlockLuminance(b);
        double sameShape = Correlation(L0, L1), otherShape = Correlation(L0, LB);
        double changed = ChangedFraction(a0, a1);

        TestContext.Out.WriteLine(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"view shift {viewShiftDeg:F2}°; corr(sector0, sector1) {sameShape:F3}; " +
            $"corr(sector0, other region) {otherShape:F3}; " +
            $"texels changed {changed:P1}, with view {changedWithView:P1}"));

        Assert.That(s1.Phase, Is.Not.EqualTo(s0.Phase));
        Assert.That(sameShape, Is.GreaterThan(SameShapeMinCorrelation));
        Assert.That(sameShape, Is.GreaterThan(otherShape + ShapeMargin));
        Assert.That(changed, Is.GreaterThan(MinChangedFraction));
    }

    /* Инвариант просмотра: вид сектора — поворот куба региона на (YawOffset, PitchOffset);
       базис эталонной камеры переходит в базис камеры сектора, нулевой сдвиг даёт тождество. */
    [Test]
    public void SectorView_MapsReferenceForwardToSectorCameraForward()
    {
        var (region, sector) = Derive(202, NebulaDna.IonizationFront, NebulaPaletteCatalog.IndigoDust, 1);
        Assert.That(sector.YawOffset, Is.Not.EqualTo(0.0));

        var view = NebulaCubeBaker.SectorView.For(region, sector);
        void AssertMaps(SkyVec3 from, SkyVec3 to)
        {
            float x = (float)from.X, y = (float)from.Y, z = (float)from.Z;
            view.Apply(ref x, ref y, ref z);
            Assert.That(new SkyVec3(x, y, z).Dot(to), Is.EqualTo(1.0).Within(1e-6));
            Assert.That(view.WorldToCube(to).Dot(from), Is.EqualTo(1.0).Within(1e-12));
        }

        var (left, up, forward) = NebulaRecipeDerivation.Camera(region, 0, 0);
        var (sectorLeft, sectorUp, sectorForward) = NebulaRecipeDerivation.Camera(region, sector.YawOffset, sector.PitchOffset);
        AssertMaps(forward, sectorForward);
        AssertMaps(left, sectorLeft);
        AssertMaps(up, sectorUp);

        Assert.That(forward.Dot(sectorForward), Is.EqualTo(Math.Cos(sector.YawOffset) * Math.Cos(sector.PitchOffset))
            .Within(1e-12));
        var zero = NebulaCubeBaker.SectorView.For(region, sector with { YawOffset = 0, PitchOffset = 0 });
        Assert.That(zero.Identity, Is.True);
    }

    /* Яркостная блочная картина грани: суммы люминанса в сетке 8×8 блоков. */
    static double[] BlockLuminance(float[] face)
    {
        const int block = 8;
        var lum = new double[block * block];
        for (int v = 0; v < Size; v++)
        {
            for (int u = 0; u < Size; u++)
            {
                int p = (v * Size + u) * 3;
                double lm = 0.2126 * face[p] + 0.7152 * face[p + 1] + 0.0722 * face[p + 2];
                lum[(v / (Size / block)) * block + u / (Size / block)] += lm;
            }
        }

        return lum;
    }

    static double Correlation(double[] a, double[] b)
    {
        double ma = a.Average(), mb = b.Average();
        double sab = 0, saa = 0, sbb = 0;
        for (int i = 0; i < a.Length; i++)
        {
            sab += (a[i] - ma) * (b[i] - mb);
            saa += (a[i] - ma) * (a[i] - ma);
            sbb += (b[i] - mb) * (b[i] - mb);
        }

        return sab / Math.Sqrt(saa * sbb);
    }

    /* Доля текселей, где относительное яркостное различие больше 1%. */
    static double ChangedFraction(float[] a, float[] b)
    {
        int changed = 0, total = (a.Length / 3);
        for (int i = 0; i < total; i++)
        {
            double la = 0.2126 * a[3 * i] + 0.7152 * a[3 * i + 1] + 0.0722 * a[3 * i + 2];
            double lb = 0.2126 * b[3 * i] + 0.7152 * b[3 * i + 1] + 0.0722 * b[3 * i + 2];
            if (Math.Abs(la - lb) > 0.01 * Math.Max(la, lb)) changed++;
        }

        return (double)changed / total;
    }

    /* Синтетические рецепты: любой регион, DNA, семейство и сектор дают валидные грани. */
    [TestCase(7_000_001uL, NebulaDna.IonizationFront, "PetrolNight", 0uL)]
    [TestCase(123_456_789_012_345uL, NebulaDna.ShockVeil, "IndigoDust", 17uL)]
    [TestCase(ulong.MaxValue, NebulaDna.IonizationFront, "IndigoDust", 1_000_000uL)]
    [TestCase(0uL, NebulaDna.ShockVeil, "PetrolNight", 999uL)]
    public void SyntheticRegionRecipe_AllFacesValid(ulong region, NebulaDna dna, string family, ulong sector)
    {
        var (r, s) = Derive(region, dna, NebulaPaletteCatalog.Get(1, family), sector);

        /* §6: главная ось — единичный SkyVec3 в поясе ±5°: |Y| ≤ sin(5°). */
        Assert.That(r.Axis.Norm(), Is.EqualTo(1.0).Within(1e-12));
        Assert.That(Math.Abs(r.Axis.Y), Is.LessThanOrEqualTo(Math.Sin(5 * Math.PI / 180) + 1e-12),
            "главная ось в поясе ±5° у эклиптики");

        if (dna == NebulaDna.ShockVeil) Assert.That(r.Sheets, Has.Count.EqualTo(3));
        else Assert.That(r.Front!.Sources, Has.Count.EqualTo(3));

        int face = NebulaCubeBaker.FaceOf(r.Axis);
        double exposure = SkyTonemap.DisplaySaturation(r.Family);
        var meanLum = new double[6];
        for (int target = 0; target < 6; target++)
        {
            var lin = NebulaCubeBaker.BakeFace(r, s, target, 24);
            double minLum = double.MaxValue, sum = 0;
            for (int i = 0; i < lin.Length; i += 3)
            {
                Assert.That(float.IsFinite(lin[i]) && float.IsFinite(lin[i + 1]) && float.IsFinite(lin[i + 2]), Is.True,
                    "finite");
                Assert.That(Math.Min(lin[i], Math.Min(lin[i + 1], lin[i + 2])), Is.GreaterThanOrEqualTo(0f),
                    "non-negative light");
                double lum = 0.2126 * lin[i] + 0.7152 * lin[i + 1] + 0.0722 * lin[i + 2];
                minLum = Math.Min(minLum, lum);
                sum += lum;
            }

            meanLum[target] = sum / (24 * 24);
            Assert.That(minLum, Is.GreaterThan(1e-5), $"face {target}: no black void");
            /* Грань не квантуется в плоский цвет: на мини-картинке 24² больше 16 различных 16-битных значений. */
            Assert.That(SkyQuantizer.ToUInt16(SkyTonemap.ToSrgb(lin, exposure)).Distinct().Count(), Is.GreaterThan(16),
                $"face {target}: not flat");
        }

        int opposite = face ^ 1;
        TestContext.Out.WriteLine(Invariant(
            $"main face {face}: mean {meanLum[face]:G3}; opposite face {opposite}: mean {meanLum[opposite]:G3}"));
        Assert.That(meanLum[face], Is.GreaterThan(meanLum[opposite]));
    }

    static byte[] ToBytes(float[] f)
    {
        var bytes = new byte[f.Length * sizeof(float)];
        Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
        return bytes;
    }
}
