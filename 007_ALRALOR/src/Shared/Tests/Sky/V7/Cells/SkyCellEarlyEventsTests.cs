using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Derivation;

namespace ALRALOR.Shared.Tests.Sky.V7.Cells;

[TestFixture]
public sealed class SkyCellEarlyEventsTests
{
    // Назначение собирается с первого момента: от входа в сектор,
    // до любого события Ворот и без удержания.
    [Test]
    public void Entry_StartsTheDestinationBuild_WithoutAnyGateEpisode()
    {
        var policy = new SkyCellPolicy();
        policy.EnterGame(SkyCellPolicyTests.Crossroads);
        Assert.That(policy.TakeCommands()
                .Count(c => c.Kind == SkyCellCommandKind.Build && c.Cell == policy.Destination!.Index
                    && c.Sector == 2),
            Is.EqualTo(1), "назначение собирается от входа в сектор, до любого события Ворот");
        Assert.That(policy.Hold, Is.EqualTo(SkyCellHold.None));
    }

    // Выбор маршрута — событие по назначению: сборка начинается сразу.
    // Эпизод Ворот (окно, подтверждение, ожидание пролёта) сборку не
    // перезапускает и не отменяет, и она доходит до готовности под удержанием.
    [Test]
    public void RouteSelection_StartsTheBuildAtOnce_AndTheGateEpisodeDoesNotRestartIt()
    {
        var policy = SkyCellPolicyTests.Entered(out var start);
        SkyCellPolicyTests.FinishAll(policy, start);

        policy.SelectGate(4);
        var selected = policy.TakeCommands();
        // Selecting a route issues exactly one command, a build of the destination cell for sector
        // 4, with no cancel before it.
        Assert.That(selected.Select(c => (c.Kind, c.Cell, c.Sector)),
            Is.EqualTo(new[] { (SkyCellCommandKind.Build, policy.Destination!.Index, 4) }),
            "сборка — от выбора маршрута");

        foreach (var hold in Holds)
        {
            policy.HoldDestination(hold);
            // Each hold is applied in turn on the same policy, so stacked holds must also emit
            // nothing.
            Assert.That(policy.TakeCommands(), Is.Empty,
                $"{hold}: эпизод Ворот не запускает и не отменяет сборку");
        }

        // The build is finished with the cell and generation from the selection, so a hold that
        // bumped the generation would make it stale and the view would not be ready.
        policy.BuildFinished(selected[0].Cell, selected[0].Generation, ok: true);
        Assert.That(policy.GateViewReady(4), Is.True, "ранняя сборка доходит до готовности и под удержанием");
    }

    // Удержание сборку не запускает и не отменяет, в каком бы состоянии ни было
    // назначение; снятие удержания без смены назначения тоже ничего не собирает.
    [Test]
    public void Hold_NeverStartsOrCancelsABuild_InAnyDestinationState(
        [Values(SkyCellHold.Window, SkyCellHold.Confirmation, SkyCellHold.AwaitingPass)] SkyCellHold hold,
        [Values] DestinationState state)
    {
        var policy = SkyCellPolicyTests.Entered(out var start);
        var destination = start.Single(c => c.Cell == policy.Destination!.Index);
        if (state != DestinationState.Building)
            policy.BuildFinished(destination.Cell, destination.Generation, state == DestinationState.Ready);
        var before = (policy.Destination!.Sector, policy.Destination.State, policy.Destination.Generation);

        policy.HoldDestination(hold);
        Assert.That(policy.TakeCommands(), Is.Empty, "удержание — не событие сборки");
        // Sector, state and generation together catch a silent rebuild as well as a cancel.
        Assert.That((policy.Destination.Sector, policy.Destination.State, policy.Destination.Generation),
            Is.EqualTo(before));

        policy.ReleaseDestination(hold);
        Assert.That(policy.TakeCommands(), Is.Empty, "откат без смены назначения ничего не собирает");
    }

    public enum DestinationState { Building, Ready, Failed }

    private static readonly SkyCellHold[] Holds = { SkyCellHold.Window, SkyCellHold.Confirmation, SkyCellHold.AwaitingPass };

    // Сразу после пролёта Ворота прилёта готовы, а выбор следующего маршрута
    // тут же запускает сборку.
    [Test]
    public void ArrivalSector_RouteChosenRightAfterThePass_StartsTheBuildAtOnce()
    {
        var policy = SkyCellPolicyTests.Entered(out var start);
        policy.SelectGate(4);
        SkyCellPolicyTests.FinishAll(policy,
            start.Concat(policy.TakeCommands()));
        // Confirming the pass needs the destination built; the new sector lists gate 5 at 100 and
        // gate 1 at 800.
        Assert.That(policy.ConfirmPass(SkyCellPolicyTests.T(4, (5, 100f), (1, 800f))), Is.True);
        // Gate 1 in the new sector leads back, so its view is the one just built before the pass.
        Assert.That(policy.GateViewReady(1), Is.True, "Ворота прилёта готовы сразу после пролёта");

        policy.SelectGate(5);
        Assert.That(policy.TakeCommands().Select(c => (c.Kind, c.Sector)),
            Is.EqualTo(new[] { (SkyCellCommandKind.Build, 5) }));
    }

    // Ключи вариантов берутся из LookKey входа неба: вход в сектор компилирует
    // недостающие, лист отдаёт лишние, а тот же ключ у другого сектора
    // повторно не компилируется.
    [Category("LeftOut")]
    [Test]
    public void VariantKeys_ComeFromTheSkyInputLookKey()
    {
        var byPlan = new Dictionary<int, string>
        {
            [1] = "perekrestok", [2] = "severny", [3] = "tianya", [4] = "bridgeport",
            [5] = "perekrestok",
        };
        var variants = new SkyVariantSet(s =>
            SkyV7EngineParams.Derive(SkyV7EngineParamsTests.InputOf(byPlan[s])).LookKey);

        Assert.That(variants.Enter(SkyCellPolicyTests.Crossroads).Compile,
            Is.EqualTo(new[] { "IonizationFront", "wings", "SerpentineVeil", "ShockVeil" }));

        // The leaf needs only keys already compiled, so nothing compiles and the keys it does not
        // use are released.
        var preview = variants.Enter(SkyCellPolicyTests.Leaf(2));
        Assert.That(preview.Compile, Is.Empty);
        Assert.That(preview.Release, Is.EqualTo(new[] { "SerpentineVeil", "ShockVeil" }));
        Assert.That(variants.Enter(SkyCellPolicyTests.T(5, (1, 100f))).Compile, Is.Empty,
            "тот же ключ варианта у другого сектора — без второй компиляции");
        // Only the key still in use after the releases remains held.
        Assert.That(variants.Held, Is.EquivalentTo(new[] { "IonizationFront" }));
    }
}
