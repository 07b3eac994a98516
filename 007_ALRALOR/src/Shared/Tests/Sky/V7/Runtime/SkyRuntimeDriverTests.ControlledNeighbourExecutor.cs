/*
 * A scripted neighbour executor drives the runtime driver tests, and two tests use the shared
 * fixture. The executor runs one work item at a time, told apart by Generation. Each new
 * generation resets the phase and is recorded in Started. Calls then step through cold or warm
 * program, EngineOpened, GpuConfirmed and Ready. Fields let a test inject one late step, refuse a
 * sector, or hold a sector at AwaitingGpu.
 */
using System.Threading.Channels;
using ALRALOR.Shared.Sky.V7.Cells;
using ALRALOR.Shared.Sky.V7.Delivery;
using ALRALOR.Shared.Sky.V7.Runtime;
using NUnit.Framework;

namespace ALRALOR.Shared.Tests.Sky.V7.Runtime;

public sealed partial class SkyRuntimeDriverTests {
	private sealed class ControlledNeighbourExecutor : ISkyNeighbourExecutor {
		private SkyNeighbourWork? active;
		private int phase;
		private readonly HashSet<string> warmPrograms = [];
		public readonly List<SkyNeighbourWork> Started = [];
		public int CellCapacity { get; set; } = 2;
		public int MaximumActive { get; private set; }
		public bool ResourcesLost => false;
		public SkyNeighbourStep? LateStep;
		public int RefuseSector;
		public int WaitBeforeReadySector;
		public bool RetirementPending;
		public void BeginFrame(int frameId, double budgetMs) { }
		public SkyNeighbourStep Step(SkyNeighbourWork work, int frameId, double budgetMs) {
			// A different generation starts new work, and the assertion requires the previous work
			// to have reached Ready or been retired.
			if (active is not { Generation: var generation } || generation != work.Generation) {
				Assert.That(active, Is.Null, "Одновременно допускается одно выполняемое задание.");
				active = work;
				Started.Add(work);
				MaximumActive = 1;
				phase = 0;
			}
			// LateStep is returned once, before the budget check, and then cleared.
			if (LateStep is { } late) { LateStep = null; return late; }
			// Covered entry bursts may get a budget of 4 or 12, and all other work must get
			// exactly 4.
			Assert.That(budgetMs, work.CoveredEntryBurst ? Is.EqualTo(4).Or.EqualTo(12) : Is.EqualTo(4));
			if (work.Sector == RefuseSector)
				return new SkyNeighbourStep(work, SkyNeighbourStepKind.Refused, "no-safe-work");
			switch (phase++) {
				case 0:
					return new SkyNeighbourStep(
						work,
						warmPrograms.Add(work.Sky.LookKey) ? SkyNeighbourStepKind.ColdProgramReady : SkyNeighbourStepKind.WarmProgramReady);
				case 1:
					return new SkyNeighbourStep(work, SkyNeighbourStepKind.EngineOpened);
				case 2:
					return new SkyNeighbourStep(work, SkyNeighbourStepKind.GpuConfirmed);
				default:
					// This sector stays at AwaitingGpu on every later call and keeps active set.
					if (WaitBeforeReadySector == work.Sector)
						return new SkyNeighbourStep(work, SkyNeighbourStepKind.AwaitingGpu);
					active = null;
					return new SkyNeighbourStep(work, SkyNeighbourStepKind.Ready);
			}
		}
		public bool Retire(SkyNeighbourWork work) {
			Assert.That(active?.Generation, Is.EqualTo(work.Generation));
			// Returning false keeps the work active so its generation can be retired later.
			if (RetirementPending)
				return false;
			active = null;
			return true;
		}
	}
	[Category("LeftOut")]
	[Test]
	public void SameSectorConfigRefresh_ReplacesTopologyWithoutReallocatingCurrent() {
		Inputs(1, "s");
		driver.Synchronize(Hub, 3, SkyCellHold.None, -1, false);
		Frames(120);
		SectorTopology refreshed = new(1, [new SkyGate(4, 5f)]);
		driver.Synchronize(refreshed, -1, SkyCellHold.None, -1, false);
		Frames(120);
		Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(4));
		Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Current, out _), Is.True);
		// One allocation across both synchronizations shows the current cell was kept.
		Assert.That(backend.CellAllocations, Is.EqualTo(1));
	}
	[Category("LeftOut")]
	[Test]
	public void ContextLoss_RebuildsPinnedInputs_WithoutPartialReady() {
		Inputs(1, "s");
		driver.Synchronize(Hub, 3, SkyCellHold.None, -1, false);
		Frames(120);
		backend.ContextLost = true;
		Frames(1);
		// A single frame of context loss must already clear destination readiness.
		Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.False);
		backend.ContextLost = false;
		Frames(120);
		Assert.That(driver.Prepared.TryGetReady(SkyCellRole.Destination, out _), Is.True);
		Assert.That(driver.Prepared.Policy!.Destination.Sector, Is.EqualTo(3));
		Assert.That(backend.Restores, Is.EqualTo(1));
	}
}
