/*
 * NUnit tests that pin down who owns the memory on each environment query path, and a fixture for
 * moving-field checks. The tests fill caller-supplied contribution and path-interval arrays
 * through EnvironmentSource, FieldPathSampler, FieldGeometrySampler and ConstantEnvironmentSource.
 * They check that returned samples and filled buffers stay independent. A rejected query must
 * leave a buffer as it was, and warmed repeated queries must allocate nothing. DynamicFieldFixture
 * builds a sector runtime whose fields move harmonically, computes their expected state in closed
 * form, and can replace the first compiled field with a copy carrying one perturbed parameter.
 */
using System;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Fields;
using ALRALOR.Shared.Math;
using static ALRALOR.Shared.Tests.Fields.FieldModelTests;

namespace ALRALOR.Shared.Tests.Fields
{
    using PowerThermal = ALRALOR.Shared.PowerThermal;
    /// <summary>Owns caller buffer lifetime and warmed no-GC sampling for both static and moving fields.</summary>
    public class FieldQueryLifetimeTests
    {
        /// <summary>Confirms context buffers are live independent copies and returned snapshots survive the next query.</summary>
        [Test]
        public void IndependentContextsBuffersAndOwnSnapshotsDoNotAlias()
        {
            // Source a has one thermal circle; b uses a separately created dataset whose thermal
            // payload is -100, so the two sources' results are easy to tell apart.
            EnvironmentSource a=new(Dataset(Circle("field","thermal",100,.9)));
            EnvironmentSource b=new(EnvironmentDataset.Create(500,4,5,new[]{Thermal("thermal",-100)},new[]{Circle("field","thermal",100,.9)}));
            FieldContribution[] first=new FieldContribution[1],second=new FieldContribution[1];
            // The returned sample is held across later queries so the test can check that it is a
            // snapshot and does not point into the buffer.
            EnvironmentSample held=a.Query(new EnvironmentQuery(Vector2.Zero,0),first);
            // Clone copies the array, so later writes into first must not show up in copy.
            FieldContribution[] copy=(FieldContribution[])first.Clone();
            b.Query(new EnvironmentQuery(new Vector2(95,0),2),second);
            // Reusing first overwrites its slot; at x=95 the delta is half the centre value (20
            // against 40), and b's -100 payload gives -50 at the same point.
            a.Query(new EnvironmentQuery(new Vector2(95,0),3),first);
            // Still 340 after two further queries, so the earlier sample stays valid.
            Assert.That(held.TemperatureK,Is.EqualTo(340));
            Assert.That(copy[0].Thermal!.Value.DeltaTemperatureK,Is.EqualTo(40));
            Assert.That(first[0].Thermal!.Value.DeltaTemperatureK,Is.EqualTo(20));
            Assert.That(second[0].Thermal!.Value.DeltaTemperatureK,Is.EqualTo(-50));
        }

        /// <summary>Proves undersizing is side-effect-free for point, static path, and moving path buffers.</summary>
        [Test]
        public void TooSmallBuffersReportRequiredCapacityAndRetainOldContents()
        {
            FieldContribution[] point=new FieldContribution[1];
            // Seeds the one-slot buffer with a contribution whose id is "sentinel" so any partial
            // write would be visible.
            new EnvironmentSource(Dataset(Circle("sentinel","thermal",100,.9))).Query(new EnvironmentQuery(Vector2.Zero,0),point);
            EnvironmentSource source=new(Dataset(Circle("a","thermal",100,.9),Circle("b","thermal",100,.9)));
            // Two overlapping fields need two slots; the exception reports that count instead of
            // writing the first one.
            Assert.That(Assert.Throws<FieldBufferTooSmallException>(()=>source.Query(new EnvironmentQuery(Vector2.Zero,0),point))!.RequiredCapacity,Is.EqualTo(2));
            Assert.That(point[0].FieldId,Is.EqualTo("sentinel"));
            FieldPathInterval[] path=new FieldPathInterval[1];
            FieldPathSampler.Query(Dataset(Circle("sentinel","thermal",100,.9)),Vector2.Zero,Vector2.One,0,path);
            // An annulus from 100 to 200 with a fixed 10 m edge: a segment from x=-300 to 300
            // crosses it once on each side of the hole (-200..-100 and 100..200), which gives two
            // intervals.
            FieldInstance ring=Circle("field","thermal",100,.9);ring.Shape=new AnnulusShape(100,200);ring.EdgeStartQ0=null;ring.EdgeWidthM=10;
            Assert.That(Assert.Throws<FieldBufferTooSmallException>(()=>FieldPathSampler.Query(Dataset(ring),new Vector2(-300,0),new Vector2(300,0),0,path))!.RequiredCapacity,Is.EqualTo(2));
            // The path buffer keeps its earlier interval after the capacity failure.
            Assert.That(path[0].FieldId,Is.EqualTo("sentinel"));
        }
        /// <summary>Every required sampler-boundary input is finite where floating-point divides/kernels use it.</summary>
        [TestCase(double.NaN,0f,0f)][TestCase(double.PositiveInfinity,0f,0f)][TestCase(-1.0,0f,0f)][TestCase(0.0,float.NaN,0f)][TestCase(0.0,0f,float.PositiveInfinity)]
        public void InvalidQueriesAreRejectedBeforeOutputWrites(double time,float x,float y)
        {
            // Each case carries one bad input: NaN, infinite or negative time, or a non-finite
            // coordinate.
            EnvironmentDataset data=Dataset(Circle("field","thermal",100,.9));EnvironmentSource source=new(data);FieldContribution[] buffer=new FieldContribution[1];
            // A valid query at the centre first puts weight 1 in slot 0; the check after the throw
            // shows that validation runs before any write.
            source.Query(new EnvironmentQuery(Vector2.Zero,0),buffer);EnvironmentQuery query=new(new Vector2(x,y),time);
            Assert.Throws<FieldValidationException>(()=>source.Query(query,buffer));Assert.That(buffer[0].Weight01,Is.EqualTo(1));
            // The bad position is tried as both the start and the end of a path, so each endpoint
            // is validated on its own.
            Assert.Throws<FieldValidationException>(()=>FieldGeometrySampler.Sample(data,0,query));Assert.Throws<FieldValidationException>(()=>FieldPathSampler.Query(data,query.Position,Vector2.One,time,new FieldPathInterval[2]));Assert.Throws<FieldValidationException>(()=>FieldPathSampler.Query(data,Vector2.One,query.Position,time,new FieldPathInterval[2]));
            // Even the constant source checks the query, though it writes no contributions.
            Assert.Throws<FieldValidationException>(()=>new ConstantEnvironmentSource(300,0,0).Query(query,Array.Empty<FieldContribution>()));
        }
        /// <summary>Required nullable objects fail with the field exception rather than hidden NullReferenceExceptions.</summary>
        [Test]
        public void NullRequiredInputsAreAddressed()
        {
            EnvironmentDataset data=Dataset(Circle("field","thermal",100,.9));EnvironmentQuery q=new(Vector2.Zero,0);
            Assert.Throws<FieldValidationException>(()=>new EnvironmentSource(null!));Assert.Throws<FieldValidationException>(()=>new EnvironmentSource(data).Query(q,null!));
            // An index of -1 into the compiled fields is rejected with the field exception as
            // well.
            Assert.Throws<FieldValidationException>(()=>FieldGeometrySampler.Sample((EnvironmentDataset)null!,0,q));Assert.Throws<FieldValidationException>(()=>FieldGeometrySampler.Geometry(data,-1,0));
            // The path sampler checks the dataset and the output array for null.
            Assert.Throws<FieldValidationException>(()=>FieldPathSampler.Query(null!,Vector2.Zero,Vector2.One,0,new FieldPathInterval[1]));Assert.Throws<FieldValidationException>(()=>FieldPathSampler.Query(data,Vector2.Zero,Vector2.One,0,null!));
        }

        /// <summary>Empty, one, many: every compiled provider has zero allocation over repeated hot queries.</summary>
        [TestCase(0)][TestCase(1)][TestCase(32)] public void WarmedSamplingAndProviderPathsAllocateZeroManagedBytes(int count)
        {
            FieldInstance[] fields=new FieldInstance[count];
            // Every field gets harmonic drift so the moving-geometry code is part of what is
            // measured.
            for(int index=0;index<count;index++) {fields[index]=Circle(index.ToString(),"thermal",100,.9);fields[index].Drift=new HarmonicTranslation(1,120,0,1,60,0);}
            EnvironmentDataset dataset=Dataset(fields);EnvironmentSource source=new(dataset);ConstantEnvironmentSource constant=new(300,0,0);
            // Buffers are sized for the worst case: one contribution per field and two path
            // intervals per field.
            FieldContribution[] buffer=new FieldContribution[count];FieldPathInterval[] path=new FieldPathInterval[count*2];EnvironmentQuery query=new(new Vector2(95,0),15);Vector2 a=new(-200,0),b=new(200,0);
            // 10000 warm-up rounds let one-time work such as JIT compilation finish before
            // measuring starts.
            for(int warmup=0;warmup<10000;warmup++){ source.Query(query,buffer);FieldPathSampler.Query(dataset,a,b,15,path);constant.Query(query,buffer); }
            // GC.GetAllocatedBytesForCurrentThread counts managed bytes allocated on this thread
            // only, so the difference isolates the loop below.
            long before=GC.GetAllocatedBytesForCurrentThread();double checksum=0;
            // Results feed a checksum so they are used; Sample at index 0 runs only when at least
            // one field exists.
            for(int iteration=0;iteration<10000;iteration++){checksum+=source.Query(query,buffer).TemperatureK;checksum+=FieldPathSampler.Query(dataset,a,b,15,path);checksum+=constant.Query(query,buffer).TemperatureK;if(count>0)checksum+=FieldGeometrySampler.Sample(dataset,0,query).Weight01;}
            long allocated=GC.GetAllocatedBytesForCurrentThread()-before;
            TestContext.WriteLine($"{count} fields / 10000 point+path+constant queries: {allocated} B");
            // Zero bytes holds for every tested count, including the empty dataset with
            // zero-length buffers.
            Assert.That(allocated,Is.Zero);Assert.That(checksum,Is.GreaterThan(0));
        }
    }

    /// <summary>Moving-field runtime, analytic expected state and single-fault injection fixture.</summary>
    internal static class DynamicFieldFixture
    {
        /// <summary>Builds one or more fields with static or harmonic motion.</summary>
        internal static SectorEnvironmentRuntime Runtime(int count=1,bool moving=true)=>SectorEnvironmentRuntime.Create(new SectorEnvironmentConfig
        {Base=new PowerThermal.GovernorEnvironmentV03{temperatureK=300},
            Definitions=new[]{new FieldDefinition("heat",FieldFamily.Thermal,new ThermalPayload(40))},
            Instances=Enumerable.Range(0,count).Select(n=>new FieldInstance("field-"+n.ToString("D3"),"heat",new Vector2(10,-20),new AnnulusShape(5,100),moving?new HarmonicTranslation(8,8,0,3,12,0):new StaticDrift(),null,null,2)).ToArray()},
            new PowerThermal.GovernorEnvironmentV03{temperatureK=300});
        /// <summary>Independent analytically differentiated expected state, not a copy of runtime arithmetic.</summary>
        internal static FieldState Oracle(int index,double t)=>new(index+1,10+8*System.Math.Sin(2*System.Math.PI*(t%8)/8),-20+3*System.Math.Sin(2*System.Math.PI*(t%12)/12),2*System.Math.PI*System.Math.Cos(2*System.Math.PI*(t%8)/8),System.Math.PI/2*System.Math.Cos(2*System.Math.PI*(t%12)/12),5,100,2,40,FieldFamily.Thermal);
        /// <summary>Assert all persisted/runtime geometric state independently with declared motion bounds.</summary>
        internal static void AssertState(FieldState actual,FieldState expected)
        {
            // The expected Index comes from the oracle, which adds one to the instance position.
            Assert.That(actual.Index,Is.EqualTo(expected.Index));
            // Motion values use FieldState.MotionTolerance, which depends on the expected value,
            // while the fixed shape and payload values below use 1e-9.
            Assert.That(actual.X,Is.EqualTo(expected.X).Within(FieldState.MotionTolerance(expected.X)));
            Assert.That(actual.Y,Is.EqualTo(expected.Y).Within(FieldState.MotionTolerance(expected.Y)));
            Assert.That(actual.Vx,Is.EqualTo(expected.Vx).Within(FieldState.MotionTolerance(expected.Vx)));
            Assert.That(actual.Vy,Is.EqualTo(expected.Vy).Within(FieldState.MotionTolerance(expected.Vy)));
            // Inner 5, outer 100 and edge 2 match the annulus and last constructor argument that
            // Runtime gives every instance.
            Assert.That(actual.Inner,Is.EqualTo(expected.Inner).Within(1e-9));
            Assert.That(actual.Outer,Is.EqualTo(expected.Outer).Within(1e-9));
            Assert.That(actual.Edge,Is.EqualTo(expected.Edge).Within(1e-9));
            Assert.That(actual.Value,Is.EqualTo(expected.Value).Within(1e-9));
        }
        /// <summary>Replaces the first compiled field with a copy carrying the single named fault.</summary>
        internal static void Corrupt(EnvironmentDataset dataset,string fault)
        {
            // Only slot 0 is replaced; all other compiled fields keep their values.
            CompiledField v=dataset.Fields[0];
            // Exactly one parameter changes, matched by name: scales grow by 1% and X and
            // amplitude gain 1.0 (a change that also shows on a zero value), while phase gains
            // 0.1. An unrecognised name yields an unchanged copy.
            dataset.Fields[0]=new CompiledField(v.Id,v.Family,fault=="edge"?v.Edge*1.01:v.Edge,fault=="value"?v.Value*1.01:v.Value,fault=="position"?(v.X+1.0):v.X,v.Y,v.Inner,fault=="radius"?v.Outer*1.01:v.Outer,v.Ring,fault=="amplitude"?v.Ax+1.0:v.Ax,v.Ay,fault=="period"?v.Px*1.01:v.Px,v.Py,fault=="phase"?v.Fx+0.1:v.Fx,v.Fy,v.Sign);
        }
    }
}
