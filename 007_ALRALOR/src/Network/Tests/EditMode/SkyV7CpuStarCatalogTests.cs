/*
 * These tests cover how SkyV7CpuStarCatalog turns a SkyV7RecipeStore's state into star arrays. A
 * sector yields a catalog once its input bytes hash to the value in its binding. An explicit
 * description that is null or that conflicts with the binding blocks it. The tests also check that
 * results are cached by reference, that BuildCount counts derivations, and that a prepared-array
 * delegate can replace derivation. Reset must discard old results, and SkyV7ScreenStarCatalogCache
 * must key on sector, hash and algorithm tag. Confirm and Input load fixture inputs from files
 * found above the directory that holds ALRALOR.sln.
 */
using System; using System.IO; using System.Runtime.InteropServices; using NUnit.Framework; using ALRALOR.Game.SkyV7;
using ALRALOR.Shared.Sky.V7.Contracts; using ALRALOR.Shared.Sky.V7.Delivery; using ALRALOR.Shared.Sky.V7.Derivation; using ALRALOR.Shared.Sky.V7.Identity; using ALRALOR.Shared.Sky.V7.Serialization;

namespace ALRALOR.Network.Tests.EditMode
{
    [Category("LeftOut")]
    public sealed class SkyV7CpuStarCatalogTests
    {
        [Test] public void VerifiedNeighbor_BeforePreviewDescription_HasCatalogButRejectsExplicitMismatch()
        {
            // The binding hash is computed from the same serialized bytes that are sent, so each
            // wire input verifies against its own binding.
            SkyV7WireInput Wire(int sector, string key) { byte[] g = SkyV7InputCodec.Serialize(Input(key)); return new SkyV7WireInput(sector, new SkyV7Binding(sector, key, "rev", 1, SkyV7InputHash.FromCanonicalBytes(g)), g, ""); }
            // Only sector 1 receives its own description, so sector 2 has verified inputs but no
            // description yet.
            var store = new SkyV7RecipeStore(); using var cat = new SkyV7CpuStarCatalog(store, null, null); var current = Wire(1, "perekrestok"); var neighbor = Wire(2, "severny"); store.AcceptInputs("session", 1, new[] { current, neighbor }); store.AcceptOwnDescription("session", 1, current.Binding, "");
            Assert.That(store.Resolve(2).State, Is.EqualTo(SkyV7RecipeState.Unknown), "Превью ещё не пришло.");
            // 9952 matches the severny star count used in the parameterised test below, at eight
            // floats per star.
            Assert.That(cat.TryGet(2, out float[] early), Is.True, "Проверенный вход соседа годится для простого набора до превью."); Assert.That(early.Length, Is.EqualTo(9952 * 8));
            store.AcceptPreviewDescription("session", 2, neighbor.Binding, ""); Assert.That(cat.TryGet(2, out float[] confirmed), Is.True); Assert.That(confirmed, Is.SameAs(early), "Описание того же входа не загружает каталог заново.");
            // The replacement binding keeps the neighbor's input hash and changes only the
            // revision string. The rejection therefore comes from the description, not from the
            // bytes.
            store.AcceptPreviewDescription("session", 2, null, ""); Assert.That(cat.TryGet(2, out _), Is.False, "Явное NoSky не обходится проверенным входом."); store.AcceptPreviewDescription("session", 2, new SkyV7Binding(2, "severny", "other", 1, neighbor.Binding.InputHash), ""); Assert.That(cat.TryGet(2, out _), Is.False, "Явное несовпадение описания не обходится проверенным входом."); store.Reset(); Assert.That(cat.TryGet(2, out _), Is.False);
        }
        /// <summary>
        /// Each count is the expected number of stars for that fixture. For example, tianya gives
        /// 4532 × 8 = 36256 floats.
        /// </summary>
        [TestCase(1, "perekrestok", 11259)] [TestCase(2, "severny", 9952)] [TestCase(3, "tianya", 4532)] [TestCase(4, "bridgeport", 6558)]
        public void ConfirmedWithoutGpu_UsesEntireFullSkyListAndCachesIt(int sector, string key, int count)
        {
            // Confirm alone triggers the build, so BuildCount is already 1 before any TryGet call.
            var store = new SkyV7RecipeStore(); using var catalog = new SkyV7CpuStarCatalog(store, null, null); Confirm(store, sector, key);
            Assert.That(catalog.BuildCount, Is.EqualTo(1), "подтверждение готовит список до запроса renderer");
            Assert.That(catalog.TryGet(sector, out var first), Is.True); Assert.That(first.Length, Is.EqualTo(count * 8));
            var full = new SkyV7N1StarData(SkyV7UnityParams.Parse(SkyV7EngineParams.Derive(Input(key))).Recipe);
            // The arrays are compared as raw bytes, so every float bit pattern must match the
            // Bright list derived directly from the same fixture.
            Assert.That(MemoryMarshal.AsBytes(first.AsSpan()).ToArray(), Is.EqualTo(MemoryMarshal.AsBytes(full.Bright.AsSpan()).ToArray()));
            // Repeated reads must return the same array instance without deriving again.
            for (int i = 0; i < 5; i++) { Assert.That(catalog.TryGet(sector, out var warm), Is.True); Assert.That(warm, Is.SameAs(first)); }
            Assert.That(catalog.BuildCount, Is.EqualTo(1), "подтверждение заранее готовит каталог ровно один раз");
        }
        [Test] public void PreparedCatalog_ReadsOnlyTheConfirmedHashAndSkipsDuplicateDerivation()
        {
            // The lookup delegate returns the eight-float array only for the hash of the
            // perekrestok fixture and null for any other hash. The last delegate always returns
            // true.
            var store = new SkyV7RecipeStore(); var prepared = new float[8]; var inputBytes = SkyV7InputCodec.Serialize(Input("perekrestok")); var confirmedHash = SkyV7InputHash.FromCanonicalBytes(inputBytes); using var catalog = new SkyV7CpuStarCatalog(store, hash => hash == confirmedHash ? prepared : null, () => true);
            Assert.That(catalog.TryGet(1, out _), Is.False); Confirm(store, 1, "perekrestok"); Assert.That(catalog.BuildCount, Is.Zero); Assert.That(catalog.TryGet(1, out var result), Is.True); Assert.That(result, Is.SameAs(prepared)); Assert.That(catalog.BuildCount, Is.Zero);
            // Reconfirming sector 1 with tianya gives a hash the delegate answers with null. The
            // catalog then derives the list itself: 4532 × 8 floats, and BuildCount becomes 1.
            Confirm(store, 1, "tianya"); Assert.That(catalog.TryGet(1, out var fallback), Is.True); Assert.That(fallback, Has.Length.EqualTo(4532 * 8)); Assert.That(catalog.BuildCount, Is.EqualTo(1));
        }
        [Test] public void PendingAndReset_DoNotReturnPreviousContext()
        {
            // After Reset, even identical input builds a new array, so BuildCount reaches 2 and
            // nothing cached survives the reset.
            var store = new SkyV7RecipeStore(); using var cat = new SkyV7CpuStarCatalog(store, null, null); Assert.That(cat.TryGet(1, out _), Is.False); Confirm(store, 1, "perekrestok"); Assert.That(cat.TryGet(1, out var old), Is.True); store.Reset(); Assert.That(cat.TryGet(1, out _), Is.False); Confirm(store, 1, "perekrestok"); Assert.That(cat.TryGet(1, out var fresh), Is.True); Assert.That(fresh, Is.Not.SameAs(old)); Assert.That(cat.BuildCount, Is.EqualTo(2));
        }
        [Test] public void ColorLut_IsSharedAndCannotBeChangedByConsumer()
        {
            // Two star-data objects built from one recipe share a single ColorLut. It is exposed
            // as a read-only IList, so writing to it throws NotSupportedException.
            var recipe = SkyV7UnityParams.Parse(SkyV7EngineParams.Derive(Input("tianya"))).Recipe; var first = new SkyV7N1StarData(recipe); Assert.That(new SkyV7N1StarData(recipe).ColorLut, Is.SameAs(first.ColorLut)); Assert.That(first.ColorLut, Is.Not.InstanceOf<float[]>()); Assert.That(((System.Collections.Generic.IList<float>)first.ColorLut).IsReadOnly, Is.True); Assert.Throws<NotSupportedException>(() => ((System.Collections.Generic.IList<float>)first.ColorLut)[0] = 0);
        }
        [Test] public void EmptyCatalog_IsValidAndAlgorithmChangeInvalidatesCache()
        {
            // Zero star density together with a null front yields an empty Bright list, and the
            // test expects that to be a valid result.
            var recipe = SkyV7UnityParams.Parse(SkyV7EngineParams.Derive(Input("tianya"))).Recipe; recipe.starField.density = 0; recipe.front = null; Assert.That(new SkyV7N1StarData(recipe).Bright, Is.Empty);
            var cache = new SkyV7ScreenStarCatalogCache(); var hash = SkyV7InputHash.FromCanonicalBytes(new byte[] { 1 }); int builds = 0; Func<float[]> build = () => { builds++; return new float[0]; }; var first = cache.GetOrCreate(1, hash, build, "sfBrightList-v1");
            // The test expects a call without a tag to hit the entry stored under
            // "sfBrightList-v1". The build counter then goes 1, then 2 for the new tag, 3 for
            // sector 2, and 4 for the other hash.
            Assert.That(cache.GetOrCreate(1, hash, build), Is.SameAs(first)); Assert.That(builds, Is.EqualTo(1)); Assert.That(cache.GetOrCreate(1, hash, build, "changed-algorithm"), Is.Not.SameAs(first)); Assert.That(builds, Is.EqualTo(2)); cache.GetOrCreate(2, hash, build); cache.GetOrCreate(1, SkyV7InputHash.FromCanonicalBytes(new byte[] { 2 }), build); Assert.That(builds, Is.EqualTo(4), "сектор и hash входят в ключ независимо");
        }
        [Test] public void UnconfirmedHash_DoesNotBuildAnyCatalog()
        {
            // The binding hash comes from the single byte 1 rather than from the serialized input,
            // so the inputs never verify and nothing is built.
            var store = new SkyV7RecipeStore(); using var catalog = new SkyV7CpuStarCatalog(store, null, null); var bytes = SkyV7InputCodec.Serialize(Input("tianya")); var binding = new SkyV7Binding(1, "tianya", "rev", 1, SkyV7InputHash.FromCanonicalBytes(new byte[] { 1 })); store.AcceptOwnDescription("session", 1, binding, ""); store.AcceptInputs("session", 1, new[] { new SkyV7WireInput(1, binding, bytes, "") }); Assert.That(catalog.TryGet(1, out _), Is.False); Assert.That(catalog.BuildCount, Is.Zero);
        }

        /// <summary>
        /// Registers an own description and then inputs whose hash matches it, which is the pair
        /// the tests treat as a confirmed sector.
        /// </summary>
        static void Confirm(SkyV7RecipeStore store, int sector, string key)
        { var d = SkyV7InputCodec.Serialize(Input(key)); var b = new SkyV7Binding(sector, key, "rev", 1, SkyV7InputHash.FromCanonicalBytes(d)); store.AcceptOwnDescription("session", sector, b, ""); store.AcceptInputs("session", sector, new[] { new SkyV7WireInput(sector, b, d, "") }); }
        static SkyV7Input Input(string key)
        {
            // Each start directory is walked upward until one contains ALRALOR.sln, and the
            // fixture input_<key>.bin is then read relative to that root.
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            { var dir = new DirectoryInfo(start); while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ALRALOR.sln"))) dir = dir.Parent; if (dir != null) return SkyV7InputCodec.Deserialize(File.ReadAllBytes(Path.Combine(dir.FullName, "src/shared/Tests/Fixtures/sky-v7/input_" + key + ".bin"))); }
            // Reached only when neither start directory has ALRALOR.sln in itself or in any
            // parent.
            throw new DirectoryNotFoundException("Не найден корень U2 для frozen-входов");
        }
    }
}
