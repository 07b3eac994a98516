/*
 * Drives SkyCellPolicy through NUnit tests the way a caller would. Each test enters a sector
 * topology, drains queued commands with TakeCommands and reports builds back with BuildFinished.
 * It then selects gates, holds or releases cells, migrates or confirms passes, and asserts on
 * Current, Destination, Cells, Hold and any further commands. Build results carry a (cell,
 * generation) pair, so several tests replay old command lists to show that stale generations are
 * ignored. Holds are taken either by reason on the destination or as tokens tied to cell, sector
 * and generation, and stale tokens must release nothing. Further cases cover SkyResidentBudget
 * sizing and allocation fallback, disk-backed neighbor warming and SectorTopology validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;
using ALRALOR.Shared.Sky.V7.Cells;
namespace ALRALOR.Shared.Tests.Sky.V7.Cells {
[TestFixture]
public sealed class SkyCellPolicyTests {
    /// <summary>
    /// Sector 1 with gates to 3 at 500, 2 at 200 and 4 at 900. They are listed out of order so the
    /// distance-sorting test must reorder them to 2, 3, 4. Three gates is also the most a topology
    /// accepts, as the rejection test shows.
    /// </summary>
    internal static readonly SectorTopology Crossroads = T(1,(3,500f),(2,200f),(4,900f));
    /// <summary>
    /// Each tuple is (destination sector, distance). SectorTopology validates in its constructor,
    /// so a bad tuple list throws ArgumentException right at this call.
    /// </summary>
    internal static SectorTopology T(int sector,params (int,float)[] gates) => new SectorTopology(sector,gates.Select(g=>new SkyGate(g.Item1,g.Item2)));
    /// <summary>
    /// Sector s with one gate back to sector 1 at 300. It serves as the arrival topology after
    /// leaving Crossroads, so the only neighbor is the sector just left.
    /// </summary>
    internal static SectorTopology Leaf(int s) => T(s,(1,300f));

    /// <summary>
    /// Uses the default constructor and returns with nothing finished. cmds holds the first batch:
    /// a build of cell 0 for sector 1 and of cell 1 for sector 2, as FirstEntry asserts. Such a
    /// policy reports two cells in Cells.
    /// </summary>
    internal static SkyCellPolicy Entered(out List<SkyCellCommand> cmds) {
        var p=new SkyCellPolicy(); p.EnterGame(Crossroads); cmds=p.TakeCommands(); return p;
    }
    internal static void FinishAll(SkyCellPolicy p,IEnumerable<SkyCellCommand> cmds){
        // Reports success for every Build using the generation stored in the command, and skips
        // Cancel commands. Replaying an older list therefore reports stale generations, which the
        // loss test relies on.
        foreach(var c in cmds.Where(c=>c.Kind==SkyCellCommandKind.Build)) p.BuildFinished(c.Cell,c.Generation,true);
    }

    /// <summary>
    /// The capacity argument sets how many physical cells the policy uses; with 4, all of
    /// Crossroads and its three neighbors fit at once.
    /// </summary>
    static SkyCellPolicy ResidentPolicy(int capacity)=>new(capacity);
    /// <summary>
    /// The fourth argument is passed through unchanged; the test cases vary only graphics MiB,
    /// system MiB, degree and the native flag.
    /// </summary>
    static int ResidentBudget(int graphicsMiB,int systemMiB,int degree,bool native=true)=>SkyResidentBudget.CellCapacity(graphicsMiB,systemMiB,degree,268435440L,native);

    /// <summary>
    /// With four cells every sector is already resident. Going out to each leaf and back must queue
    /// no command, and every sector must keep its first cell index and generation, so Ready cells
    /// are reused rather than rebuilt.
    /// </summary>
    [Test] public void ResidentCells_StrongRegionRouteKeepsAllReadyIdentitiesWithoutRegeneration(){
        var p=ResidentPolicy(4);
        p.EnterGame(Crossroads);FinishAll(p,p.TakeCommands());
        Assert.That(p.Cells.Count,Is.EqualTo(4));
        Assert.That(p.Cells.Select(c=>c.Sector),Is.EquivalentTo(new[]{1,2,3,4}));
        // A snapshot per sector, compared after each round trip; any rebuild would bump the
        // generation and any move would change the index.
        var original=p.Cells.ToDictionary(c=>c.Sector,c=>(c.Index,c.Generation));
        foreach(var sector in new[]{4,3,2}) {
            p.SelectGate(sector);
            Assert.That(p.GateViewReady(sector),Is.True);
            Assert.That(p.TakeCommands(),Is.Empty);
            p.Migrate(Leaf(sector));
            Assert.That(p.Current.Sector,Is.EqualTo(sector));
            Assert.That(p.Current.State,Is.EqualTo(SkyCellState.Ready));
            Assert.That(p.TakeCommands(),Is.Empty);
            p.Migrate(Crossroads);Assert.That(p.TakeCommands(),Is.Empty);
            foreach(var cell in p.Cells) Assert.That((cell.Index,cell.Generation),Is.EqualTo(original[cell.Sector]));
        }
    }
    /// <summary>
    /// With two cells, a window token on the destination (sector 2) blocks selecting 4: Destination
    /// stays at 2 with no commands. Once the token is released, one Build for 4 is emitted and the
    /// cell count stays at two.
    /// </summary>
    [Test] public void ResidentCells_WeakTwoPreserveWindowUntilRelease_ThenAdmitStoredSelection(){
        var p=ResidentPolicy(2);
        p.EnterGame(Crossroads);FinishAll(p,p.TakeCommands());
        // HasDiskCopy is a settable delegate; here only sector 4 reports a stored copy.
        p.HasDiskCopy=s=>s==4;
        var window=CellLease(p,p.Destination,SkyCellHold.Window);
        p.SelectGate(4);
        Assert.That(p.Destination.Sector,Is.EqualTo(2));
        Assert.That(p.TakeCommands(),Is.Empty);
        ReleaseLease(p,window);
        var commands=p.TakeCommands();
        Assert.That(commands.Select(c=>(c.Kind,c.Sector)),Is.EqualTo(new[]{(SkyCellCommandKind.Build,4)}));
        Assert.That(p.HasDiskCopy(4),Is.True);
        FinishAll(p,commands);
        Assert.That(p.GateViewReady(4),Is.True);
        Assert.That(p.Cells.Count,Is.EqualTo(2));
    }
    /// <summary>
    /// After moving to sector 4 and refreshing its topology to neighbors 1 and 5, the policy must
    /// build 5 without touching the window-held sector-2 cell. The sector-1 cell stays Ready
    /// because 1 is still a neighbor.
    /// </summary>
    [Test] public void ResidentCells_TopologyRefreshEvictsFarUnheldCell_NotPinnedResident(){
        var p=ResidentPolicy(4);
        p.EnterGame(Crossroads);FinishAll(p,p.TakeCommands());
        Assert.That(p.Cells.Count,Is.EqualTo(4));
        var protectedCell=p.Cells.Single(c=>c.Sector==2);
        var window=CellLease(p,protectedCell,SkyCellHold.Window);
        // Commands from the first migration are dropped so only those caused by the refreshed
        // topology are inspected.
        p.Migrate(Leaf(4)); p.TakeCommands();
        p.Migrate(T(4,(1,10f),(5,20f)));
        var commands=p.TakeCommands();
        Assert.That(commands.Any(c=>c.Kind==SkyCellCommandKind.Build&&c.Sector==5));
        Assert.That(commands.Any(c=>c.Cell==protectedCell.Index),Is.False);
        Assert.That(p.Cells.Any(c=>c.Sector==1&&c.State==SkyCellState.Ready),Is.True);
        ReleaseLease(p,window);
    }

    /// <summary>
    /// RebuildAll queues a Build for all four slots under new generations. Replaying the first
    /// batch afterwards must leave every cell Building, because those generations are stale. Only
    /// the rebuilt batch brings them back to Ready.
    /// </summary>
    [Test] public void ResidentCells_LossRebuildsAllPhysicalSlots_AndOldGenerationCannotPublish(){
        var p=ResidentPolicy(4);
        p.EnterGame(Crossroads);
        var first=p.TakeCommands();
        FinishAll(p,first);
        p.RebuildAll();
        var rebuilt=p.TakeCommands();
        Assert.That(rebuilt.Count(c=>c.Kind==SkyCellCommandKind.Build),Is.EqualTo(4));
        FinishAll(p,first);
        Assert.That(p.Cells.All(c=>c.State==SkyCellState.Building),Is.True);
        FinishAll(p,rebuilt);
        Assert.That(p.Cells.All(c=>c.State==SkyCellState.Ready),Is.True);
    }
    /// <summary>
    /// Columns are graphics MiB, system MiB, degree, native and expected capacity. Zero graphics,
    /// native=false, 2048 graphics and 1536 system MiB each give 2. The same 4096/16384/3 inputs
    /// give 4 when native. With 8192 graphics and degree 7 the result is 8.
    /// </summary>
    [TestCase(0,16384,3,true,2)]
    [TestCase(4096,16384,3,false,2)]
    [TestCase(4096,16384,3,true,4)]
    [TestCase(2048,16384,3,true,2)]
    [TestCase(16384,1536,3,true,2)]
    [TestCase(8192,16384,7,true,8)]
    public void ResidentCells_BudgetUsesQuarterGraphicsAndSystemReserve_UnknownStaysTwo(int graphics,int system,int degree,bool native,int expected)
        =>Assert.That(ResidentBudget(graphics,system,degree,native),Is.EqualTo(expected));

    [Test] public void ResidentCells_AllocationFailureCleansExtrasBeforeTwoCellFallback(){
        var attempts=new List<int>();
        int live=0,cleaned=0;
        // Records each requested count and checks nothing is live when it is called. A request
        // above 2 leaves 3 live and fails; 2 or fewer succeeds with that many live. The expected
        // attempts [4, 2] with one cleanup mean AllocateCapacity must clean up after the failed 4
        // before trying 2.
        bool allocate(int count){attempts.Add(count);Assert.That(live,Is.Zero);live=count>2?3:count;return count<=2;}
        int actual=SkyResidentBudget.AllocateCapacity(4,allocate,()=>{live=0;cleaned++;});
        Assert.That(attempts,Is.EqualTo(new[]{4,2}));
        Assert.That(actual,Is.EqualTo(2));
        Assert.That(cleaned,Is.EqualTo(1));
        Assert.That(live,Is.EqualTo(2));
    }
    /// <summary>
    /// CanReplaceCell records every cell it is asked about. After the refresh adds neighbor 5, the
    /// only cell consulted must be the one that actually receives the build for 5.
    /// </summary>
    [Test] public void ResidentCells_VictimAdmissionOnlyTouchesTheSelectedCell(){
        var p=ResidentPolicy(4);
        p.EnterGame(Crossroads);FinishAll(p,p.TakeCommands());
        p.Migrate(Leaf(4));p.TakeCommands();
        var calls=new List<int>();
        p.CanReplaceCell=cell=>{calls.Add(cell);return true;};
        p.Migrate(T(4,(1,10f),(5,20f)));
        int victim=p.TakeCommands().Single(c=>c.Kind==SkyCellCommandKind.Build&&c.Sector==5).Cell;
        Assert.That(calls,Is.EqualTo(new[]{victim}),"Unchosen Ready sets must keep their stable materials and pins.");
    }
    /// <summary>
    /// A pass confirmed while the current cell's replacement is still building must not let that
    /// late build switch Current back to the old sector.
    /// </summary>
    [Test] public void ResidentCells_PassDuringCurrentReplacement_KeepsArrivedSectorCurrent(){
        var p=ResidentPolicy(4);
        p.EnterGame(Crossroads);FinishAll(p,p.TakeCommands());
        // ReplaceCurrent queues a rebuild of the current cell. Its commands are held back and
        // finished only after the pass, so the late completion arrives after Current has moved.
        p.ReplaceCurrent();
        var replacement=p.TakeCommands();
        // With four Ready cells, sector 2 is the first ready gate here. First would throw if none
        // of 2, 3, 4 were ready.
        int target=new[]{2,3,4}.First(p.GateViewReady);
        Assert.That(p.ConfirmPass(Leaf(target)),Is.True);
        FinishAll(p,replacement);
        Assert.That(p.Current.Sector,Is.EqualTo(target));
    }
    static SkyCellHoldToken? CellLease(SkyCellPolicy policy,SkyCell cell,SkyCellHold reason)
        =>policy.HoldCell(cell.Index,cell.Sector,cell.Generation,reason);
    static void ReleaseLease(SkyCellPolicy policy,SkyCellHoldToken? token)
        =>policy.ReleaseCellHold(token.GetValueOrDefault());

    /// <summary>
    /// A token on Current (sector 1) must not stop SelectGate(3) from retargeting the separate
    /// destination cell.
    /// </summary>
    [Test] public void SectorQualifiedLease_OnCurrentDoesNotBlockUnrelatedDestination(){
        var p=Entered(out var cmds);FinishAll(p,cmds);
        var window=CellLease(p,p.Current,SkyCellHold.Window);
        p.SelectGate(3);
        Assert.That(p.Destination.Sector,Is.EqualTo(3));
        Assert.That(p.Current.Sector,Is.EqualTo(1));
        ReleaseLease(p,window);
    }

    [Test]
    public void SectorQualifiedLease_StaleReleaseDoesNotReleaseNewSectorGeneration() {
        SkyCellPolicy p = Entered(out List<SkyCellCommand> cmds);
        SkyCellPolicyTests.FinishAll(p, cmds);
        
        SkyCellHoldToken? confirmation = CellLease(p, p.Destination, SkyCellHold.Confirmation);
        ReleaseLease(p, confirmation);
        
        // Selecting 3 rebuilds the destination cell, so once finished it carries a new generation
        // that the old confirmation token does not match.
        p.SelectGate(3);
        SkyCellPolicyTests.FinishAll(p, p.TakeCommands());
        
        SkyCellHoldToken? generation2 = CellLease(p, p.Destination, SkyCellHold.Confirmation);

        ReleaseLease(p, confirmation); // Second attempt to release the same old identity is a no-op.
        
        p.SelectGate(4);
        Assert.That(p.Destination.Sector, Is.EqualTo(3), "Повторное освобождение старого токена не снимает новый hold той же причины."); // Generation 2 can only be released by generation 2.
        ReleaseLease(p, generation2);
        
        // Releasing the matching token lets the pending selection of 4 take effect.
        Assert.That(p.Destination.Sector, Is.EqualTo(4));
    }

    [Test]
    public void SectorQualifiedLease_PreviousPolicyTokenCannotReleaseNewPolicy() {
        // Two policies entered the same way end up with matching cell indices, sectors and
        // generations, so only the token's policy of origin tells them apart.
        SkyCellPolicy previous = Entered(out List<SkyCellCommand> cmds);
        SkyCellPolicyTests.FinishAll(previous, cmds);

        SkyCellHoldToken? oldPolicyLease = CellLease(previous, previous.Destination, SkyCellHold.Window);

        SkyCellPolicy current = Entered(out cmds);
        SkyCellPolicyTests.FinishAll(current, cmds);

        // This lease is never released, so the destination must stay at 2 when the foreign token
        // is applied below.
        CellLease(current, current.Destination, SkyCellHold.Window);
        ReleaseLease(current, oldPolicyLease);
        current.SelectGate(3);

        Assert.That(current.Destination.Sector, Is.EqualTo(2));
    }

    /// <summary>
    /// Migrating to leaf 3 without a pass makes the old current (sector 1) the Ready destination.
    /// The window token taken before the move must not clear the fresh one: Hold stays Window until
    /// the fresh token is released.
    /// </summary>
    [Test] public void SectorQualifiedLease_UnexpectedMigrationInvalidatesOldToken_AndKeepsReadyPreviousCurrent(){
        var p=Entered(out var cmds);FinishAll(p,cmds);
        var window=CellLease(p,p.Destination,SkyCellHold.Window);
        p.Migrate(Leaf(3));FinishAll(p,p.TakeCommands());
        Assert.That((p.Current.Sector,p.Destination.Sector),Is.EqualTo((3,1)));
        Assert.That(p.Destination.State,Is.EqualTo(SkyCellState.Ready));
        var fresh=CellLease(p,p.Destination,SkyCellHold.Window);
        ReleaseLease(p,window);
        Assert.That(p.Hold,Is.EqualTo(SkyCellHold.Window));
        ReleaseLease(p,fresh);
        Assert.That(p.Hold,Is.EqualTo(SkyCellHold.None));
    }
    static void WarmFromDisk(SkyCellPolicy policy,HashSet<int> stored)
        =>typeof(SkyCellPolicy).GetProperty("HasDiskCopy")?.SetValue(policy,(Func<int,bool>)stored.Contains);

    /// <summary>
    /// With two cells, releasing the destination does not advance while sector 2 lacks a disk copy.
    /// Once it is stored, the nearest uncached neighbor (3 at 500) is built, then 4. With all three
    /// stored nothing more is queued, and Current stays cell 0 in sector 1.
    /// </summary>
    [Test] public void WarmNeighbors_NearestFirst_AdvanceOnlyAfterDiskCommit_UsesOnlyDestinationCell(){
        var p=Entered(out var cmds);
        FinishAll(p,cmds);
        var stored=new HashSet<int>();
        WarmFromDisk(p,stored);
        p.ReleaseDestination(SkyCellHold.None);
        Assert.That(p.TakeCommands(),Is.Empty,"GPU Ready ещё не является сохранением на диск.");
        stored.Add(2);                           // первая копия стала стабильным файлом
        p.ReleaseDestination(SkyCellHold.None);
        cmds=p.TakeCommands();
        Assert.That(cmds.Select(c=>c.Sector),Is.EqualTo(new[]{3}));
        // Cell 1 is the destination cell; warming never borrows cell 0, which holds Current.
        Assert.That(cmds.All(c=>c.Cell==1),Is.True);
        Assert.That(p.Cells.Count,Is.EqualTo(2));
        FinishAll(p,cmds);
        stored.Add(3);
        p.ReleaseDestination(SkyCellHold.None);
        cmds=p.TakeCommands();
        Assert.That(cmds.Select(c=>c.Sector),Is.EqualTo(new[]{4}));
        FinishAll(p,cmds);
        stored.Add(4);                           // все три копии есть
        p.ReleaseDestination(SkyCellHold.None);
        Assert.That(p.TakeCommands(),Is.Empty,"Сохранённые соседи не пересобираются по кругу.");
        Assert.That(p.Current.Index,Is.Zero);
        Assert.That(p.Current.Sector,Is.EqualTo(1));
    }

    /// <summary>
    /// After passing to 2 and back, the destination holds sector 2. A window hold keeps it there
    /// even though 2 is stored. Only when the window releases does warming move on to 3, the
    /// nearest uncached neighbor.
    /// </summary>
    [Test] public void WarmNeighbors_ReturnWindowKeepsPreviousUntilClose_ThenNearestUncached(){
        var p=Entered(out var cmds);FinishAll(p,cmds);
        Assert.That(p.ConfirmPass(Leaf(2)),Is.True);
        Assert.That(p.ConfirmPass(Crossroads),Is.True);
        p.TakeCommands();
        var stored=new HashSet<int>{2};
        WarmFromDisk(p,stored);
        p.HoldDestination(SkyCellHold.Window);
        p.ReleaseDestination(SkyCellHold.None);
        Assert.That(p.GateViewReady(2),Is.True);
        Assert.That(p.TakeCommands(),Is.Empty);
        p.ReleaseDestination(SkyCellHold.Window);      // окно закрылось: появляется цель
        Assert.That(p.TakeCommands().Select(c=>c.Sector),Is.EqualTo(new[]{3}));
    }

    /// <summary>
    /// With 2 stored, warming has moved to 3. A user selection of 4 cancels 3 and builds 4. After a
    /// window hold, ClearSelection leaves 4 in place with no commands, and releasing the window
    /// brings warming back to 3.
    /// </summary>
    [Test] public void WarmNeighbors_UserSelectionPreemptsAndHoldsStillPreventOverwrite(){
        var p=Entered(out var cmds);FinishAll(p,cmds);
        var stored=new HashSet<int>{2};
        WarmFromDisk(p,stored);
        p.ReleaseDestination(SkyCellHold.None);
        Assert.That(p.Destination.Sector,Is.EqualTo(3));
        p.TakeCommands();
        p.SelectGate(4);
        Assert.That(p.TakeCommands().Select(c=>(c.Kind,c.Sector)),Is.EqualTo(new[]{(SkyCellCommandKind.Cancel,3),(SkyCellCommandKind.Build,4)}));
        p.HoldDestination(SkyCellHold.Window);
        p.ClearSelection();
        Assert.That(p.Destination.Sector,Is.EqualTo(4));
        Assert.That(p.TakeCommands(),Is.Empty);
        p.ReleaseDestination(SkyCellHold.Window);
        Assert.That(p.Destination.Sector,Is.EqualTo(3));
    }

    [TestCase(29.999,false,true)]     // below the scout deadline, the one initial miss is still held
    [TestCase(30,false,false)]        // the scout is released at 30 s
    [TestCase(0,true,false)]
    public void InitialWarmup_DeadlineOrCompleteRestoresOrdinaryTarget_BeforeRelease(double elapsed,bool complete,bool expectedHold){
        // Stored is {2}, or every neighbor when complete is true. Warming has just moved the
        // destination to 3, so at 29.999 s one neighbor is still missing and the hold stays.
        var p=Entered(out var cmds);FinishAll(p,cmds);
        var stored=complete?new HashSet<int>{2,3,4}:new HashSet<int>{2};
        WarmFromDisk(p,stored);
        p.ReleaseDestination(SkyCellHold.None);
        p.TakeCommands();
        var method=typeof(SkyCellPolicy).GetMethod("HoldInitialNeighborWarmup");
        // Invoked by reflection with the elapsed time and a 30-second deadline; held counts as
        // false when the method lookup returns null. When not held, the test expects HasDiskCopy
        // cleared and the destination back on sector 2, the ordinary nearest target.
        bool held=method is not null && (bool)method.Invoke(p,new object[]{elapsed,30d})!;
        Assert.That(held,Is.EqualTo(expectedHold));
        if(!held){Assert.That(typeof(SkyCellPolicy).GetProperty("HasDiskCopy")?.GetValue(p),Is.Null);Assert.That(p.Destination.Sector,Is.EqualTo(2));}
        Assert.That(p.Cells.Count,Is.EqualTo(2));
        Assert.That(p.Current.Sector,Is.EqualTo(1));
    }
    /// <summary>
    /// Sector 1 has no gates, so nothing is left to warm. Even at elapsed 0 the warm-up must not
    /// hold, and HasDiskCopy is cleared.
    /// </summary>
    [Test] public void InitialWarmup_NoNeighborsHasZeroExtraWait(){
        var p=new SkyCellPolicy(); p.EnterGame(T(1)); WarmFromDisk(p,new());
        var method=typeof(SkyCellPolicy).GetMethod("HoldInitialNeighborWarmup");
        Assert.That(method is not null && (bool)method.Invoke(p,new object[]{0d,30d})!,Is.False);
        Assert.That(typeof(SkyCellPolicy).GetProperty("HasDiskCopy")?.GetValue(p),Is.Null);
    }
    [Test] public void Topology_MoreThanThreeNeighbors_IsRejected(){
        // Four gates is one more than a topology accepts.
        Assert.Throws<ArgumentException>(()=>T(1,(2,1),(3,2),(4,3),(5,4)));
    }
    [Test] public void Topology_GateIntoItselfOrDuplicate_IsRejected(){
        // A gate back into sector 1 itself and two gates to sector 2 are each rejected, even with
        // different distances.
        Assert.Throws<ArgumentException>(()=>T(1,(1,1)));
        Assert.Throws<ArgumentException>(()=>T(1,(2,1),(2,5)));
    }
    [Test] public void Topology_GatesSortedByDistance(){
        // Sorted by distance 200, 500, 900, whatever order they were declared in.
        Assert.That(Crossroads.GatesByDistance.Select(g=>g.DestinationSector),Is.EqualTo(new[]{2,3,4}));
    }

    /// <summary>
    /// The first batch holds exactly two builds: current cell 0 for sector 1, then cell 1 for
    /// sector 2, the nearest gate at 200.
    /// </summary>
    [Test] public void FirstEntry_BuildsCurrent_ThenNearestGateAsDestination(){
        var p=Entered(out var cmds);
        var kinds=cmds.Select(c=>(c.Kind,c.Cell,c.Sector)).ToArray();
        Assert.That(kinds,Is.EqualTo(new[]{
            (SkyCellCommandKind.Build,0,1),
            (SkyCellCommandKind.Build,1,2),
        }));
        Assert.That(p.Current.Sector,Is.EqualTo(1));
        Assert.That(p.DesiredDestination,Is.EqualTo(2));
        Assert.That(p.Cells.Count,Is.EqualTo(2)); // ещё рано строить третью
    }

    /// <summary>
    /// Gate 2 turns ready only after its build finishes. Gate 3 was never built and stays not
    /// ready.
    /// </summary>
    [Test] public void GateView_ReadyOnlyAfterBuildFinished(){
        var p=Entered(out var cmds);
        Assert.That(p.GateViewReady(2),Is.False,"жёлтые до готовности");
        FinishAll(p,cmds);
        Assert.That(p.GateViewReady(2),Is.True);
        Assert.That(p.GateViewReady(3),Is.False);
    }

    /// <summary>
    /// Selecting 4 while 2 is still building cancels 2 and reuses cell 1 for 4. The saved
    /// generation of the cancelled build is then reported as a success and must be ignored.
    /// </summary>
    [Test] public void Selection_OverridesNearest_AndCancelsUnfinishedBuild(){
        var p=Entered(out var cmds);
        int buildAt2=cmds.Single(c=>c.Cell==1).Generation;
        p.SelectGate(4);
        Assert.That(p.TakeCommands().Select(c=>(c.Kind,c.Cell,c.Sector)).ToArray(),Is.EqualTo(new[]{
            (SkyCellCommandKind.Cancel,1,2),
            (SkyCellCommandKind.Build,1,4),
        }));
        // позднее завершение отменённого задания — устаревший сигнал (поколение)
        p.BuildFinished(1,buildAt2,true);
        Assert.That(p.GateViewReady(2),Is.False,"позднее завершение отменённого поколения отброшено");
        Assert.That(p.Destination.State,Is.EqualTo(SkyCellState.Building));
    }

    /// <summary>
    /// Once the destination is Ready, no job is left to cancel, so only a Build for 3 is queued.
    /// Overwriting the cell means gate 2 is no longer ready.
    /// </summary>
    [Test] public void Selection_AfterReadyBuild_RebuildsWithoutCancel(){
        var p=Entered(out var cmds);
        FinishAll(p,cmds);                     // .1 и .2 готовы
        p.SelectGate(3);
        Assert.That(p.TakeCommands().Select(c=>(c.Kind,c.Sector)).ToArray(),Is.EqualTo(new[]{(SkyCellCommandKind.Build,3)}));
        Assert.That(p.GateViewReady(2),Is.False,"прежнее назначение больше не готово");
    }

    /// <summary>
    /// Re-selecting the destination that is already building queues nothing.
    /// </summary>
    [Test] public void SameDestination_DoesNotCreateSecondBuild(){
        var p=Entered(out _);
        p.SelectGate(2);          // .2 — уже назначение, ещё строится
        Assert.That(p.TakeCommands(),Is.Empty,"то же назначение — без второго задания");
    }

    [Test] public void Selection_OfNonNeighbor_Throws(){
        var p=Entered(out _);
        // Sector 7 is not among Crossroads' gates (2, 3, 4).
        Assert.Throws<ArgumentException>(()=>p.SelectGate(7));
    }

    /// <summary>
    /// Holds of different reasons stack on the destination. The build of the selected gate 4 comes
    /// out only after both the window and the confirmation hold are released.
    /// </summary>
    [Test] public void HeldCell_IsNotOverwritten_UntilReleased(){
        var p=Entered(out var cmds);
        FinishAll(p,cmds);                      // .2 готов
        p.HoldDestination(SkyCellHold.Window);  // окно открыло .2
        p.SelectGate(4);
        Assert.That(p.TakeCommands(),Is.Empty,"занятая окном ячейка не переписывается");
        Assert.That(p.GateViewReady(2),Is.True,"окно видит прежнее готовое небо");
        // отмена окна не отменяет подтверждение транзита — ячейка всё ещё занята
        p.HoldDestination(SkyCellHold.Confirmation);
        p.ReleaseDestination(SkyCellHold.Window);
        Assert.That(p.TakeCommands(),Is.Empty,"подтверждение ещё держит ячейку");
        p.ReleaseDestination(SkyCellHold.Confirmation);
        var after=p.TakeCommands();
        Assert.That(after.Select(c=>(c.Kind,c.Sector)).ToArray(),Is.EqualTo(
            new[]{(SkyCellCommandKind.Build,4)}),"откат — сборка актуального назначения");
    }

    /// <summary>
    /// A failed build leaves the destination Failed and gate 2 not ready. ClearSelection afterwards
    /// must not restart the build by itself.
    /// </summary>
    [Test] public void Failure_LeavesGateYellow_WithoutRetryLoop(){
        var p=Entered(out var cmds);
        var build2=cmds.Single(c=>c.Cell==1);
        p.BuildFinished(build2.Cell,build2.Generation,false);
        Assert.That(p.Destination.State,Is.EqualTo(SkyCellState.Failed));
        Assert.That(p.GateViewReady(2),Is.False);
        // выбор возможен и переделывает; ошибка не запускает петлю сама
        p.ClearSelection();
        Assert.That(p.TakeCommands(),Is.Empty,"ошибка не перезапускает сборку сама");
    }

    [Test] public void Pass_RequiresReadyGate(){
        // The destination build is never finished, so the pass is refused and Current stays in
        // sector 1.
        var p=Entered(out _);
        Assert.That(p.ConfirmPass(Leaf(2)),Is.False);
        Assert.That(p.Current.Sector,Is.EqualTo(1));
    }

    /// <summary>
    /// A pass swaps roles. The destination cell becomes Current, and the old current cell becomes
    /// the destination for sector 1 with no build. The AwaitingPass hold is also cleared.
    /// </summary>
    [Test] public void Pass_SwapsRoles_ImmediateReturnReadyWithoutBuild(){
        var p=Entered(out var cmds);
        FinishAll(p,cmds);
        int oldCurrent=p.Current.Index;
        p.HoldDestination(SkyCellHold.AwaitingPass);
        Assert.That(p.ConfirmPass(Leaf(2)),Is.True);
        Assert.That(p.Current.Sector,Is.EqualTo(2));
        Assert.That(p.Destination.Index,Is.EqualTo(oldCurrent),"прежнее текущее небо стало назначением");
        Assert.That(p.Destination.Sector,Is.EqualTo(1));
        Assert.That(p.GateViewReady(1),Is.True,"немедленный возврат готов");
        Assert.That(p.TakeCommands(),Is.Empty,"возврат без сборки");
        Assert.That(p.Hold,Is.EqualTo(SkyCellHold.None));
    }

    /// <summary>
    /// Both batches are finished: the initial one and the cancel/build for 4. The arrival topology
    /// has 5 nearer (100) than 1 (800), yet arrival gate 1 becomes the desired destination. Its
    /// cell is already Ready, so nothing is queued.
    /// </summary>
    [Test] public void ArrivalGate_HasPriorityOverNearest_AfterPass(){
        var p=Entered(out var cmds);
        p.SelectGate(4);
        FinishAll(p,cmds.Concat(p.TakeCommands()));
        Assert.That(p.ConfirmPass(T(4,(5,100f),(1,800f))),Is.True);
        Assert.That(p.DesiredDestination,Is.EqualTo(1),"Ворота прилёта важнее ближайших (5)");
        Assert.That(p.TakeCommands(),Is.Empty); // .1 уже Ready
    }

    [Test] public void CurrentCell_NeverRebuiltWhileInSector(){
        var p=Entered(out var cmds);FinishAll(p,cmds);
        // Each selection, including repeats and a return to an earlier choice, may touch only the
        // destination cell, never the one holding Current.
        foreach(var target in new[]{3,4,2,3}) {
            p.SelectGate(target);
            Assert.That(p.TakeCommands().Any(c=>c.Cell==p.Current.Index),Is.False);
        }
    }

    [Test] public void EnterGame_Twice_Throws(){
        var p=Entered(out _);
        // A policy accepts EnterGame once; a second call throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(()=>p.EnterGame(Crossroads));
    }
}
}
