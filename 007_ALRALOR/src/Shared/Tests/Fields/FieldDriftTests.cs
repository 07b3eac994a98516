/*
 * Tests that the geometry sampler places a drifting field's centre as a pure function of the time
 * it is given, and that ring-shaped solar-wind fields circulate and validate as intended. Each
 * case builds a fresh dataset through the FieldModelTests helpers or EnvironmentDataset.Create,
 * then samples at a chosen time and point.
 */
namespace ALRALOR.Shared.Tests.Fields;

using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;

public class FieldDriftTests
{
    /// <summary>
    /// The expected centres fit 100·sin(2πt/120) on X and 50·sin(2πt/60) on Y. For example, at t=15
    /// X is 100·sin(π/4)=70.71 and Y is 50·sin(π/2)=50. At t=60 and t=120 both sines are zero.
    /// </summary>
    [TestCase(0d, 0d, 0d), TestCase(15d, 70.7106781187, 50d), TestCase(30d, 100d, 0d), TestCase(60d, 0d, 0d), TestCase(120d, 0d, 0d)]
    public void HarmonicTranslationUsesExplicitTime(double time, double x, double y){ var f=FieldModelTests.Circle("field","thermal",100,.9); f.Drift=new HarmonicTranslation(100,120,0,50,60,0); var g=FieldGeometrySampler.Geometry(FieldModelTests.Dataset(f),0,time); Assert.That(g.Center.X,Is.EqualTo(x).Within(.001)); Assert.That(g.Center.Y,Is.EqualTo(y).Within(.001));}[Test]
    public void ReorderedTimeCallsAndIndependentMaterializationsAreRepeatable(){var f=FieldModelTests.Circle("field","thermal",100,.9); f.Drift=new HarmonicTranslation(100,120,System.Math.PI/2,0,60,1); var one=FieldModelTests.Dataset(f); var two=FieldModelTests.Dataset(f); var t2=FieldGeometrySampler.Geometry(one,0,17.0); FieldGeometrySampler.Geometry(one,0,1.0); Assert.That(FieldGeometrySampler.Geometry(one,0,17.0).Center.X,Is.EqualTo(t2.Center.X)); Assert.That(FieldGeometrySampler.Geometry(one,0,17.0).Center.Y,Is.EqualTo(t2.Center.Y)); Assert.That(FieldGeometrySampler.Geometry(two,0,17.0).Center.X,Is.EqualTo(t2.Center.X)); Assert.That(FieldGeometrySampler.Geometry(two,0,17.0).Center.Y,Is.EqualTo(t2.Center.Y)); Assert.That(FieldGeometrySampler.Geometry(one,0,0.0).Center.X,Is.EqualTo(100).Within(.001));
        // With zero amplitudes, even double.MaxValue as the time must leave the centre exactly on
        // BaseCenter, and StaticDrift must do the same.
        f.Drift=new HarmonicTranslation(0,1,0,0,2,1); f.BaseCenter=new Vector2(3,4); Assert.That(FieldGeometrySampler.Geometry(FieldModelTests.Dataset(f),0,double.MaxValue).Center.X,Is.EqualTo(3)); Assert.That(FieldGeometrySampler.Geometry(FieldModelTests.Dataset(f),0,double.MaxValue).Center.Y,Is.EqualTo(4)); f.Drift=new StaticDrift(); Assert.That(FieldGeometrySampler.Geometry(FieldModelTests.Dataset(f),0,double.MaxValue).Center.X,Is.EqualTo(3)); Assert.That(FieldGeometrySampler.Geometry(FieldModelTests.Dataset(f),0,double.MaxValue).Center.Y,Is.EqualTo(4));}
    /// <summary>
    /// A query 150 m out lies midway inside the 100–200 m annulus. With winding -1 the flow turns
    /// east→north→west→south. The point at the centre lies inside the hole and gets no wind.
    /// </summary>
    [TestCase(0,.15,-1,0), TestCase(-.15,0,0,-1), TestCase(0,-.15,1,0), TestCase(.15,0,0,1)]
    public void MapCounterClockwiseWindUsesNegativeRuntimeWinding(double east, double north, double flowEast, double flowNorth){ var source=new FieldDefinition("wind",FieldFamily.SolarWind,new SolarWindPayload(4)); var data=EnvironmentDataset.Create(300,0,0,new[]{source},new[]{new FieldInstance("ring","wind",Vector2.Zero,new AnnulusShape(100,200),new StaticDrift(),windingSign:-1,edgeWidthM:10)}); var sample=FieldGeometrySampler.Sample(data,0,new EnvironmentQuery(DesignMap.Km(east,north),0)); var expected=DesignMap.Km(flowEast/1000,flowNorth/1000); Assert.That(sample.Wind.HasValue,Is.True); Assert.That(sample.Wind!.Value.Direction.X,Is.EqualTo(expected.X).Within(1e-6)); Assert.That(sample.Wind.Value.Direction.Y,Is.EqualTo(expected.Y).Within(1e-6)); Assert.That(FieldGeometrySampler.Sample(data,0,new EnvironmentQuery(Vector2.Zero,0)).Wind,Is.Null);}
    /// <summary>
    /// A circle with winding 1 is refused, and so is a ring with winding 0 or 2.
    /// </summary>
    [TestCase(false,1), TestCase(true,0), TestCase(true,2)]
    public void UnsupportedWindTopologyAndWindingAreRefused(bool ring,int winding){ var source=new FieldDefinition("wind",FieldFamily.SolarWind,new SolarWindPayload(4)); var shape=ring?(FieldShape)new AnnulusShape(100,200):new CircleShape(100); var field=new FieldInstance("ring","wind",Vector2.Zero,shape,new StaticDrift(),windingSign:winding,edgeStartQ0:ring?null:.9,edgeWidthM:ring?10:null); Assert.Throws<FieldValidationException>(()=>EnvironmentDataset.Create(300,0,0,new[]{source},new[]{field}));}
}
