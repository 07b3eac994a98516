/*
 * Tests how a two-cell sky policy reacts when it is moved into another sector with Migrate, and
 * when it is rebuilt in place with RebuildAll. Each test first sets up an entered policy through
 * the shared helpers, which also hands back the build tasks. It either finishes some or all of
 * those tasks or leaves them running, then makes the call. The results are checked as (kind, cell,
 * sector) tuples from TakeCommands, plus the current cell, the destination and gate readiness.
 */
using System.Linq;
using NUnit.Framework;
using Is = NUnit.Framework.Is;
using ALRALOR.Shared.Sky.V7.Cells;

namespace ALRALOR.Shared.Tests.Sky.V7.Cells
{
    [TestFixture]
    public sealed class SkyCellPolicyMigrationTests
    {
        [Test]
        public void Migrate_ReadyGate_IsTheSameAsAConfirmedPass()
        {
            // Two policies are prepared the same way, so a confirmed pass on one and a migration
            // on the other must leave identical state, and the migration must add no commands.
            var a = SkyCellPolicyTests.Entered(out var tasksA);
            SkyCellPolicyTests.FinishAll(a, tasksA);
            var b = SkyCellPolicyTests.Entered(out var tasksB);
            SkyCellPolicyTests.FinishAll(b, tasksB);
            Assert.That(a.ConfirmPass(SkyCellPolicyTests.Leaf(2)), Is.True);

            b.Migrate(SkyCellPolicyTests.Leaf(2));

            Assert.That((b.Current.Index, b.Current.Sector, b.Destination.Sector,
                    b.DesiredDestination),
                Is.EqualTo((a.Current.Index, a.Current.Sector, a.Destination.Sector,
                    a.DesiredDestination)));
            Assert.That(b.TakeCommands(), Is.Empty);
            Assert.That(b.GateViewReady(1), Is.True, "немедленный возврат готов");
        }

        [Test]
        public void Migrate_DestinationStillBuilding_ContinuesAsCurrent_WithoutASecondBuild()
        {
            var p = SkyCellPolicyTests.Entered(out var tasks);
            // Only cell 0 is reported finished, so the build that cell 1 started stays in flight
            // through the migration.
            p.BuildFinished(0, tasks[0].Generation, true);
            var build = tasks.Single(c => c.Cell == 1);

            p.Migrate(SkyCellPolicyTests.Leaf(2));

            Assert.That(p.TakeCommands(), Is.Empty,
                "сборка нового текущего уже идёт — второго задания нет");
            Assert.That((p.Current.Index, p.Current.Sector, p.Current.State),
                Is.EqualTo((1, 2, SkyCellState.Building)));
            // The generation captured before Migrate is still accepted afterwards, so the
            // migration keeps the running build's generation rather than restarting it.
            p.BuildFinished(1, build.Generation, true);
            Assert.That(p.Current.State, Is.EqualTo(SkyCellState.Ready));
            Assert.That(p.GateViewReady(1), Is.True,
                "прежнее текущее — назначение для немедленного возврата");
        }

        [Test]
        public void Migrate_ToAnotherSector_BuildsTheNewCurrent_InTheDestinationCell()
        {
            var p = SkyCellPolicyTests.Entered(out var tasks);
            SkyCellPolicyTests.FinishAll(p, tasks);
            // The window hold is set so the test can confirm that changing sector clears it.
            p.HoldDestination(SkyCellHold.Window);

            p.Migrate(SkyCellPolicyTests.T(3, (1, 50f)));

            // Cell 0 keeps the old sector's sky, so the new sector's current is built in cell 1,
            // the former destination cell, and gate view 1 stays ready.
            var after = p.TakeCommands();
            Assert.That(after.Select(c => (c.Kind, c.Cell, c.Sector)),
                Is.EqualTo(new[] { (SkyCellCommandKind.Build, 1, 3) }),
                "текущее нового сектора — в бывшей ячейке назначения; удержание снято вместе с эпизодом");
            Assert.That(p.Current.Sector, Is.EqualTo(3));
            Assert.That(p.Hold, Is.EqualTo(SkyCellHold.None));
            Assert.That(p.GateViewReady(1), Is.True, "небо прежнего сектора готово для возврата");
        }

        [Test]
        public void Migrate_CancelsAnUnfinishedBuildOfAnotherSector()
        {
            var p = SkyCellPolicyTests.Entered(out var tasks);
            p.BuildFinished(0, tasks[0].Generation, true);

            // Cell 1 was still building sector 2 when this runs, so a Cancel for it must come
            // before the Build of sector 3 in that same cell.
            p.Migrate(SkyCellPolicyTests.T(3, (1, 50f)));

            Assert.That(p.TakeCommands().Select(c => (c.Kind, c.Cell, c.Sector)),
                Is.EqualTo(new[]
                {
                    (SkyCellCommandKind.Cancel, 1, 2),
                    (SkyCellCommandKind.Build, 1, 3),
                }));
        }

        [Test]
        public void Migrate_WithoutAGateBack_TakesTheNearestGate()
        {
            var p = SkyCellPolicyTests.Entered(out var tasks);
            SkyCellPolicyTests.FinishAll(p, tasks);

            // Gates 8 and 9 carry 10f and 20f. With no gate back, 8 is chosen because 10 is less
            // than 20, and it is built in cell 0 while the new current goes to cell 1.
            p.Migrate(SkyCellPolicyTests.T(7, (8, 10f), (9, 20f)));

            Assert.That(p.DesiredDestination, Is.EqualTo(8));
            Assert.That(p.TakeCommands().Select(c => (c.Kind, c.Cell, c.Sector)),
                Is.EqualTo(new[]
                {
                    (SkyCellCommandKind.Build, 1, 7),
                    (SkyCellCommandKind.Build, 0, 8),
                }));
        }

        [Test]
        public void Migrate_IntoTheSameSector_KeepsTheCells()
        {
            var p = SkyCellPolicyTests.Entered(out var tasks);
            SkyCellPolicyTests.FinishAll(p, tasks);

            // The current index stays 0 and gate view 2 stays ready, so a migration into the
            // sector the policy already occupies issues nothing.
            p.Migrate(SkyCellPolicyTests.Crossroads);

            Assert.That(p.TakeCommands(), Is.Empty);
            Assert.That((p.Current.Index, p.GateViewReady(2)), Is.EqualTo((0, true)));
        }

        [Test]
        public void RebuildAll_RestartsBothCells_AndDropsLateCompletions()
        {
            var p = SkyCellPolicyTests.Entered(out var tasks);
            SkyCellPolicyTests.FinishAll(p, tasks);
            p.HoldDestination(SkyCellHold.Window);

            // RebuildAll reissues the builds of both cells for the same pair of sectors, in cell
            // order.
            p.RebuildAll();
            var again = p.TakeCommands();
            Assert.That(again.Select(c => (c.Kind, c.Cell, c.Sector)), Is.EqualTo(new[]
            {
                (SkyCellCommandKind.Build, 0, 1),
                (SkyCellCommandKind.Build, 1, 2),
            }), "та же пара секторов, удержание окна не мешает пересборке того же неба");

            SkyCellPolicyTests.FinishAll(p, tasks);//старые задания уже устарели
            Assert.That(p.GateViewReady(2), Is.False, "завершение до потери отброшено");
            // Only completions that report the generations from the new commands are accepted,
            // after which the destination view and the current cell become ready.
            SkyCellPolicyTests.FinishAll(p, again);
            Assert.That(p.GateViewReady(2), Is.True);
            Assert.That(p.Current.State, Is.EqualTo(SkyCellState.Ready));
        }
    }
}
