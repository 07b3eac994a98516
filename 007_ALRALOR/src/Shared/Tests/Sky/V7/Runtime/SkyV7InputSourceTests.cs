/*
 * Tests that a recipe store fed wire inputs also serves them through the runtime input-source
 * interface. Each test builds a wire input from a fixture file, passes it to AcceptInputs, then
 * queries the store.
 */
using System;
using System.IO;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Identity;
namespace ALRALOR.Shared.Tests.Sky.V7.Runtime; [TestFixture] public sealed class SkyV7InputSourceTests {
 /// <summary>
 /// Walks up from the test output folder until it finds ALRALOR.sln, then reads the fixture bytes.
 /// The binding's hash is computed from those same bytes, so an unmodified wire is consistent.
 /// </summary>
 internal static SkyV7WireInput Wire(int sector,string key){var d=new DirectoryInfo(AppContext.BaseDirectory);while(d!=null&&!File.Exists(Path.Combine(d.FullName,"ALRALOR.sln")))d=d.Parent;var b=File.ReadAllBytes(Path.Combine(d!.FullName,"src/shared/Tests/Fixtures/sky-v7","input_"+key+".bin"));return new SkyV7WireInput(sector,new SkyV7Binding(sector,key,"rev",1,SkyV7InputHash.FromCanonicalBytes(b)),b,"");}
 /// <summary>
 /// The interface lookup must return the very object the store holds, plus the expected hash, and
 /// must find nothing after Reset.
 /// </summary>
 [Category("LeftOut")]
 [Test] public void VerifiedNetworkStore_IsTheRuntimeSource_BeforeNeighbourPreview(){var s=new SkyV7RecipeStore();var w=Wire(47,"severny");s.AcceptInputs("session",19,new[]{w});Assert.That(s as ALRALOR.Shared.Sky.V7.Runtime.ISkyInputSource,Is.Not.Null,"runtime must consume the verified S7 state owner");var source=s as ALRALOR.Shared.Sky.V7.Runtime.ISkyInputSource; Assert.That(source!.TryGetInput(47,out var input,out var hash),Is.True); Assert.That(hash.Value,Is.EqualTo("f930fc350275e61d1ea24006a4d6da6f26923daab246e37eb00544a7cedd0dc3"));Assert.That(s.TryGetInput(47,out var received),Is.True); Assert.That(input,Is.SameAs(received)); s.Reset();Assert.That(source.TryGetInput(47,out _,out _),Is.False);}
 /// <summary>
 /// Flipping one bit after the hash was computed makes the bytes disagree with their binding, so
 /// the store must not expose the input.
 /// </summary>
 [Category("LeftOut")]
 [Test] public void InvalidWire_NeverBecomesRuntimeInput(){var w=Wire(47,"severny");w.CanonicalBytes[0]^=1;var s=new SkyV7RecipeStore();s.AcceptInputs("session",19,new[]{w});var source=s as ALRALOR.Shared.Sky.V7.Runtime.ISkyInputSource;Assert.That(source,Is.Not.Null); Assert.That(source!.TryGetInput(47,out var input,out _),Is.False);Assert.That(input,Is.Null);}}
