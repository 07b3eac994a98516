/*
 * Exercises SkyRecipeResolver against a FakeSkyInputSource. TryResolve maps a sector number to a
 * resolved sky, whose engine params come from that sector's input and whose EngineKey is the
 * input's fingerprint hash. Enter builds an ordered plan of skies for a topology, and Prune drops
 * cached derivations. The tests pin four rules: caching follows the fingerprint rather than the
 * sector, a sector whose stored hash does not match its content is refused and counted in
 * Rejected, and missing neighbours are skipped and counted in Unresolved.
 */
namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Contracts;
using ALRALOR.Shared.Sky.V7.Derivation;
using ALRALOR.Shared.Sky.V7.Identity;
using ALRALOR.Shared.Sky.V7.Runtime;

using static ALRALOR.Shared.Tests.Sky.V7.Cells.SkyCellPolicyTests;

[TestFixture]
public sealed class SkyRecipeResolverTests
{
    // -------------------------------------------------------------------------------------------- resolving

    [Test]
    public void Resolve_GivesTheEngineParamsOfTheInput_KeyedByItsFingerprint()
    {
        var resolver = new SkyRecipeResolver(FakeSkyInputSource.WithNachalo());
        // The loaded "severny" input and its hash below serve as the reference for what sector 2
        // of this source must resolve to.
        Assert.That(resolver.TryResolve(2, out var sky), Is.True);

        var (input, hash) = FakeSkyInputSource.Load("severny");
        Assert.That(sky!.Hash, Is.EqualTo(hash));
        Assert.That(sky.EngineKey, Is.EqualTo(hash.Value));
        Assert.That(sky.LookKey, Is.EqualTo("wings"));
        Assert.That(sky.GeneratorVersion, Is.EqualTo(input.GeneratorVersion));
        // The recipe is compared with a fresh SkyV7EngineParams.Derive of the same input, so the
        // resolver must not alter what derivation produces.
        Assert.That(sky.Params.RecipeJson, Is.EqualTo(SkyV7EngineParams.Derive(input).RecipeJson));
    }

    [Test]
    public void SameInputInTwoSectors_IsOneResolvedSky()
    {
        var resolver = new SkyRecipeResolver(FakeSkyInputSource.WithNachalo().Set(5, "perekrestok"));
        // Sector 5 is given the input this test expects sector 1 to hold. ReferenceEquals demands
        // the very same cached instance, not an equal copy.
        Assert.That(resolver.TryResolve(1, out var a) && resolver.TryResolve(5, out var b) && ReferenceEquals(a, b), Is.True,
            "вывод параметров кэшируется по отпечатку, не по сектору");
    }

    [Test]
    public void MissingInput_IsNotResolved()
    {
        var source = FakeSkyInputSource.WithNachalo();
        // With no input left for sector 3, TryResolve must answer false and leave the out value
        // null.
        source.Remove(3);
        var resolver = new SkyRecipeResolver(source);
        Assert.That(resolver.TryResolve(3, out var sky), Is.False);
        Assert.That(sky, Is.Null);
    }

    [Test]
    public void FingerprintThatDoesNotMatchTheInput_IsRejected()
    {
        // Sector 3 claims a fingerprint on disk that its own content does not reproduce.
        var inputA = FakeSkyInputSource.Load("tianya").Item1;
        var otherHash = FakeSkyInputSource.Load("bridgeport").Item2;
        // SetRaw pairs tianya's content with bridgeport's hash, so the indicated fingerprint
        // cannot be reproduced from the stored content.
        var resolver = new SkyRecipeResolver(new FakeSkyInputSource().SetRaw(3, inputA, otherHash));
        Assert.That(resolver.TryResolve(3, out _), Is.False, "небо другого сектора не выдаётся");
        // Each such refusal is counted, so one refused resolve leaves Rejected at 1.
        Assert.That(resolver.Rejected, Is.EqualTo(1));
    }

    [Test]
    public void MismatchedPayload_DoesNotBlockTheIndicatedHashForItsOwnInput()
    {
        // Sector 3 wrongly indicates bridgeport's fingerprint; sector 4 carries bridgeport itself.
        var bridgeport = FakeSkyInputSource.Load("bridgeport");
        var source = new FakeSkyInputSource().SetRaw(3, FakeSkyInputSource.Load("tianya").Item1, bridgeport.Hash).Set(4, "bridgeport");
        var resolver = new SkyRecipeResolver(source);
        // Sector 3 is resolved first on purpose: its refusal must not leave bridgeport's hash
        // unusable when sector 4 then resolves it.
        Assert.That(resolver.TryResolve(3, out _), Is.False);
        Assert.That(resolver.TryResolve(4, out var sky), Is.True);
        Assert.That(sky!.Hash, Is.EqualTo(bridgeport.Hash));
    }

    [Test]
    public void Enter_CurrentFirst_ThenNeighborsByDistance_VariantsByLookKey()
    {
        var resolver = new SkyRecipeResolver(FakeSkyInputSource.WithNachalo());
        var plan = resolver.Enter(Crossroads, null);

        // The expected order is the current sector's sky first, then neighbours, nearer before
        // farther. Here the compile variants list the same LookKeys in the same order.
        Assert.That(plan.Skies.Select(s => s.LookKey), Is.EqualTo(new[] { "IonizationFront", "wings", "SerpentineVeil", "ShockVeil" }));
        Assert.That(plan.Skies[0].Hash, Is.EqualTo(FakeSkyInputSource.Load("perekrestok").Item2));
        Assert.That(plan.Variants.Compile, Is.EqualTo(new[] { "IonizationFront", "wings", "SerpentineVeil", "ShockVeil" }));
        Assert.That(plan.Unresolved, Is.EqualTo(0));

        var leaf = resolver.Enter(Leaf(2), null);
        // For this topology the plan has only two skies, and Release holds the two LookKeys that
        // the Crossroads plan had and this plan lacks.
        Assert.That(leaf.Skies.Select(s => s.LookKey), Is.EqualTo(new[] { "wings", "IonizationFront" }));
        Assert.That(leaf.Variants.Release, Is.EqualTo(new[] { "SerpentineVeil", "ShockVeil" }));
    }

    [Test]
    public void Enter_SkipsUnresolvedNeighbors_AndCountsThem()
    {
        var source = FakeSkyInputSource.WithNachalo();
        source.Remove(3);
        var plan = new SkyRecipeResolver(source).Enter(Crossroads, null);
        // Only sector 3's sky drops out, the order of the rest is unchanged, and the missing one
        // is counted rather than failing the plan.
        Assert.That(plan.Skies.Select(s => s.LookKey), Is.EqualTo(new[] { "IonizationFront", "wings", "ShockVeil" }));
        Assert.That(plan.Unresolved, Is.EqualTo(1));
    }

    [Test]
    public void Enter_TwoSectorsWithOneInput_OpenOneEngine()
    {
        // The daemon holds both entries and resolves to one recipe: two stages, one engine — the single-entry
        // cache opens it once.
        var resolver = new SkyRecipeResolver(FakeSkyInputSource.WithNachalo().Set(5, "perekrestok"));
        var plan = resolver.Enter(T(5, (1, 10), (2, 20)), null);
        // Sectors sharing one input contribute one entry, so the plan counts distinct resolved
        // skies, not sectors.
        Assert.That(plan.Skies.Count, Is.EqualTo(2), "Перекрёсток и его двойник — один движок");
    }

    // ----------------------------------------------------------------------------------------------- prune

    [Test]
    public void Prune_DropsDerivedParamsThatAreNoLongerKept()
    {
        var resolver = new SkyRecipeResolver(FakeSkyInputSource.WithNachalo());
        resolver.TryResolve(2, out var first);
        // A predicate that keeps nothing clears the cache. The next resolve therefore derives a
        // new instance with the same hash, and Cached is back to 1.
        resolver.Prune(_ => false);
        resolver.TryResolve(2, out var second);
        Assert.That(ReferenceEquals(first, second), Is.False);
        Assert.That(second!.Hash, Is.EqualTo(first!.Hash));
        Assert.That(resolver.Cached, Is.EqualTo(1));
    }
}
