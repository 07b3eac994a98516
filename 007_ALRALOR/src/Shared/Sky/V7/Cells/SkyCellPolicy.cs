/*
 * Decides which sky sectors occupy a fixed set of cells. One cell holds the sector the player is
 * in, and the others are kept filled with sectors reachable through its Gates; one of them is the
 * destination, chosen from the selected gate, the sector the player came from or the first gate.
 * No building happens here: each decision is queued as a Build or Cancel command tagged with cell,
 * sector and generation, which the caller drains with TakeCommands and answers through
 * BuildFinished, where results for an old generation are ignored. EnterGame must run first, and
 * most later calls end in Reconcile, which works out what to build from the graph, holds, fleet
 * preparation and any pending replacement. Holds are tokens bound to a cell's sector and
 * generation, so starting a new build on a cell invalidates them. With exactly two cells a
 * separate branch swaps the current and destination slots instead of searching for a victim.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALRALOR.Shared.Sky.V7.Cells
{
    /// <summary>
    /// Политика резидентных ячеек v7 (граф v6 + ячейки v7).
    /// <para>
    /// v7: число ячеек — ёмкость буфера (от 2). Текущая ячейка неприкосновенна;
    /// остальные по возможности держат соседей по Воротам.
    /// При ёмкости 2 вся логика вырождается ровно в v6: одна выездная ячейка
    /// напротив текущей.
    /// </para>
    /// </summary>
    public sealed class SkyCellPolicy
    {
        /// <summary>
        /// One slot per cell; the array length is the capacity and never changes after
        /// construction.
        /// </summary>
        private readonly SkyCell[] _cells;
        /// <summary>
        /// Per-slot use stamp taken from _useClock, raised when a build starts, when a gate to that
        /// slot is selected or when the slot becomes current; ChooseVictim uses the smallest stamp
        /// to break distance ties.
        /// </summary>
        private readonly long[] _lastUse;
        /// <summary>
        /// Pre-incremented before every use, so each stamp is larger than all earlier ones.
        /// </summary>
        private long _useClock;
        /// <summary>
        /// Index of the slot holding the player's sector; it starts at 0, so EnterGame builds into
        /// slot 0.
        /// </summary>
        private int _current;
        /// <summary>
        /// Shared by all slots, so a generation value names exactly one build, which lets
        /// BuildFinished and hold tokens detect that a slot was rebuilt.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Graph of the sector the player is in; null until EnterGame, which is what Started and
        /// RequireStarted test.
        /// </summary>
        private SectorTopology _topology;
        /// <summary>
        /// Arrival that the two-cell branch of Migrate could not place because both slots were held
        /// or locked; while it is set, every Reconcile retries Migrate and does nothing else.
        /// </summary>
        private SectorTopology _pendingArrival;
        /// <summary>
        /// Set by ReplaceCurrent; cleared when the replacement build finishes or the player moves.
        /// </summary>
        private bool _replaceCurrent;

        /// <summary>Компат: две ячейки (v6).</summary>
        public SkyCellPolicy()
            : this(2)
        {
        }

        /// <summary>v7: политика с ёмкостью буфера (число ячеек);
        /// capacity == 2 прозрачно вырождается в v6.</summary>
        public SkyCellPolicy(int capacity)
        {
            // With fewer than two cells there would be no slot besides the current one to prepare
            // a destination in.
            if (capacity < 2)
            {
                throw new ArgumentOutOfRangeException("capacity");
            }
            this._cells = new SkyCell[capacity];
            this._lastUse = new long[capacity];
            for (int index = 0; index < capacity; index++)
            {
                // Each cell carries its own index, which commands and hold tokens refer to.
                this._cells[index] = new SkyCell(index);
            }
        }

        /// <summary>v7: наличие сектора на диске; null = сведений нет →
        /// приоритет по диску пропускается.</summary>
        public Func<int, bool> HasDiskCopy { get; set; }

        /// <summary>v7: можно ли разрушить резидентный слот; null = можно.</summary>
        public Func<int, bool> CanReplaceCell { get; set; }

        /// <summary>
        /// Выбранный игроком сектор назначения. Он всегда относится к текущему
        /// графу Ворот; при смене графа сбрасывается.
        /// </summary>
        public int SelectedDestination
        {
            // -1 means no gate is selected; ConfirmPass, Migrate and ClearSelection reset it to
            // that.
            get { return this._selected; }
        }

        public bool HasNeighbors
        {
            // A graph with an empty gate list counts as having no neighbours.
            get { return this._topology != null && this._topology.GatesByDistance.Count > 0; }
        }

        /// <summary>Число соседей текущего графа.</summary>
        public int TopologyNeighborCount
        {
            get { return this._topology == null ? 0 : this._topology.GatesByDistance.Count; }
        }

        /// <summary>v7: сколько соседних секторов уже готовы.</summary>
        public int CountReadyNeighbors(Func<int, bool> ready)
        {
            // Zero when not started; the callback decides each destination sector, e.g. gates to
            // sectors 4, 7 and 9 with only 7 ready give 1.
            int count = 0;
            if (this._topology != null)
            {
                foreach (SkyGate gate in this._topology.GatesByDistance)
                {
                    if (ready(gate.DestinationSector))
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>v7: все соседи текущего сектора готовы.</summary>
        public bool AllNeighborSectorsReady(Func<int, bool> ready)
        {
            // Not started gives false; a started graph with no gates skips the loop and gives
            // true.
            if (this._topology == null)
            {
                return false;
            }
            foreach (SkyGate gate in this._topology.GatesByDistance)
            {
                if (!ready(gate.DestinationSector))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>v7: все Ворота текущего сектора есть на диске.
        /// Нет графа или пустой HasDiskCopy → false.</summary>
        public bool AllNeighborsOnDisk
        {
            get
            {
                // With no gates the loop never runs, so the result is true even when HasDiskCopy
                // is null; with gates, a null callback fails on the first one.
                if (this._topology == null)
                {
                    return false;
                }
                foreach (SkyGate gate in this._topology.GatesByDistance)
                {
                    if (this.HasDiskCopy == null || !this.HasDiskCopy(gate.DestinationSector))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>v7: окно первого прогрева графа на входе в игру: true, пока
        /// есть Ворота без копии на диске и лимит не истёк. Иначе приоритет по
        /// диску снимается (HasDiskCopy = null) и возвращается false.</summary>
        public bool HoldInitialNeighborWarmup(double elapsedSec, double limitSec)
        {
            // Keeps waiting only while all four conditions hold, e.g. 2.5 of 3 seconds elapsed
            // with one gate sector still missing on disk.
            if (this.HasDiskCopy != null && this.HasNeighbors
                && !this.AllNeighborsOnDisk && elapsedSec < limitSec)
            {
                return true;
            }
            // Dropping the callback stays in effect until the caller sets it again;
            // DesiredDestination then stops preferring gates without disk copies, and Reconcile
            // re-targets at once.
            this.HasDiskCopy = null;
            this.Reconcile();
            return false;
        }

        /// <summary>Текущий сектор — слот _current, не Cells[0].</summary>
        public SkyCell Current
        {
            // After a pass or a replacement the current sector can sit in any slot, so the index
            // is tracked, not fixed.
            get { return this._cells[this._current]; }
        }

        /// <summary>Выездная ячейка — под выбранные или ближайшие Ворота.</summary>
        public SkyCell Destination
        {
            // With two cells the destination is always the other slot (1 - 0 = 1, 1 - 1 = 0); with
            // more it is the slot Reconcile last made resident for DesiredDestination, initially
            // slot 1.
            get { return this._cells[this._cells.Length == 2 ? 1 - this._current : this._destination]; }
        }

        public IReadOnlyList<SkyCell> Cells
        {
            // Exposes the live slot objects, whose fields change as the policy rebuilds them.
            get { return this._cells; }
        }

        /// <summary>Удержания выездной ячейки.</summary>
        public SkyCellHold Hold
        {
            get { return this.HoldsFor(this.Destination.Index); }
        }

        /// <summary>Причины удержания одного слота.</summary>
        public SkyCellHold HoldsFor(int cell)
        {
            // An out-of-range index reports no holds rather than throwing.
            if (cell < 0 || cell >= this._cells.Length)
            {
                return SkyCellHold.None;
            }
            SkyCell slot = this._cells[cell];
            SkyCellHold result = SkyCellHold.None;
            foreach (SkyCellHoldToken token in this._holds)
            {
                // Tokens whose sector or generation no longer match the slot belong to an earlier
                // build; they are ignored here but not removed.
                if (token.Cell == cell && token.Sector == slot.Sector
                    && token.Generation == slot.Generation)
                {
                    result |= token.Reason;
                }
            }
            return result;
        }

        public bool IsHoldActive(SkyCellHoldToken token)
        {
            // Active means: issued by this instance, not the default token returned on refusal
            // (real ids start at 1), pointing at an existing slot, still matching that slot's
            // build and still in the list.
            if (token.Owner != this._holdOwner || token.Id == 0
                || token.Cell < 0 || token.Cell >= this._cells.Length)
            {
                return false;
            }
            SkyCell slot = this._cells[token.Cell];
            if (slot.Sector != token.Sector || slot.Generation != token.Generation)
            {
                return false;
            }
            foreach (SkyCellHoldToken active in this._holds)
            {
                if (active.Id == token.Id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Держать слот текущей пары; чужая пара не принимается.</summary>
        public SkyCellHoldToken HoldCell(
            int cell,
            int sector,
            int generation,
            SkyCellHold reason)
        {
            this.RequireStarted();
            // A token with no reason could never show up in HoldsFor.
            if (reason == SkyCellHold.None)
            {
                throw new ArgumentException("пустая причина удержания");
            }
            // Refusals return the default token, whose Id of 0 IsHoldActive rejects.
            if (cell < 0 || cell >= this._cells.Length)
            {
                return default(SkyCellHoldToken);
            }
            SkyCell slot = this._cells[cell];
            // The caller must name the build it saw; if the slot has since been rebuilt or
            // reassigned, the hold is refused rather than pinning a different sector.
            if (slot.Sector != sector || slot.Generation != generation)
            {
                return default(SkyCellHoldToken);
            }
            // Ids come from a pre-incremented counter, so the first is 1 and no two tokens of this
            // instance share one.
            SkyCellHoldToken token = new SkyCellHoldToken(
                cell,
                sector,
                generation,
                reason,
                ++this._nextHold,
                this._holdOwner);
            this._holds.Add(token);
            return token;
        }

        public void ReleaseCellHold(SkyCellHoldToken token)
        {
            // Tokens from another policy instance are ignored even if their Id coincides.
            if (token.Owner != this._holdOwner)
            {
                return;
            }
            this._legacyDestinationHolds.Remove(token.Id);
            bool removed = false;
            // Walks backwards so RemoveAt does not shift entries still to be checked.
            for (int index = this._holds.Count - 1; index >= 0; index--)
            {
                if (this._holds[index].Id == token.Id)
                {
                    this._holds.RemoveAt(index);
                    removed = true;
                }
            }
            // Only an actual removal can free a slot, so Reconcile is skipped otherwise.
            if (removed)
            {
                this.Reconcile();
            }
        }

        public bool Started
        {
            get { return this._topology != null; }
        }

        /// <summary>Цель выездной: выбранные Ворота; при HasDiskCopy — первые
        /// Ворота без копии на диске, затем сектор выездной, если он сосед;
        /// далее сектор, из которого пришли, иначе ближайшие Ворота графа.</summary>
        public int DesiredDestination
        {
            get
            {
                if (this._topology == null)
                {
                    return -1;
                }
                // A selection that is no longer a neighbour of the current graph is passed over,
                // not returned.
                if (this._selected >= 0 && this._topology.HasNeighbor(this._selected))
                {
                    return this._selected;
                }
                if (this.HasDiskCopy != null)
                {
                    // Сначала полностью прогреть граф — потом держать выездную.
                    foreach (SkyGate pref in this._topology.GatesByDistance)
                    {
                        if (!this.HasDiskCopy(pref.DestinationSector))
                        {
                            return pref.DestinationSector;
                        }
                    }
                    // Once every gate sector has a disk copy, the sector already in the
                    // destination slot is kept if it is still a neighbour, so it is not rebuilt
                    // for another gate.
                    if (this._topology.HasNeighbor(this.Destination.Sector))
                    {
                        return this.Destination.Sector;
                    }
                }
                // Without a selection, the sector the player came from comes next, so the way back
                // stays prepared.
                if (this._arrivedFrom >= 0 && this._topology.HasNeighbor(this._arrivedFrom))
                {
                    return this._arrivedFrom;
                }
                // Falls back to the first entry of GatesByDistance; an empty list gives -1, which
                // Reconcile treats as nothing to build.
                return this._topology.GatesByDistance.Count == 0
                    ? -1
                    : this._topology.GatesByDistance[0].DestinationSector;
            }
        }

        /// <summary>Готовность конкретных Ворот: их ячейка готова. Текущую не считают.</summary>
        public bool GateViewReady(int sector)
        {
            if (this._topology == null || !this._topology.HasNeighbor(sector))
            {
                return false;
            }
            // With two cells only the destination slot counts.
            if (this._cells.Length == 2)
            {
                return this.Destination.Sector == sector && this.Destination.State == SkyCellState.Ready;
            }
            int slot = this.FindSector(sector);
            // Excluding the current slot means the current sector never counts as a ready gate;
            // the slot must be Ready, not Building or Failed.
            return slot >= 0 && slot != this._current && this._cells[slot].State == SkyCellState.Ready;
        }

        public SkyCell Resident(int sector)
        {
            // A sector in a Building, Ready or Failed slot is found; a slot marked Empty is not.
            int slot = this.FindSector(sector);
            return slot >= 0 ? this._cells[slot] : null;
        }

        /// <summary>v7: зарезервировать ячейки под сектора маршрута. Текущая,
        /// удержанные, занятые другими секторами маршрута и запрещённые
        /// CanReplaceCell ячейки не трогаются.</summary>
        internal void ReservePreparationCells(IReadOnlyList<int> sectors)
        {
            // Sectors are handled in list order, each taking the first eligible slot in array
            // order; a sector with no eligible slot is skipped without error.
            foreach (int sector in sectors)
            {
                if (this.FindSector(sector) >= 0)
                {
                    continue;
                }
                foreach (SkyCell slot in this._cells)
                {
                    // The Contains test also protects slots reserved earlier in this loop, since
                    // StartBuild has already set their Sector to a route sector.
                    if (slot.Index == this._current
                        || this.HoldsFor(slot.Index) != SkyCellHold.None
                        || sectors.Contains(slot.Sector)
                        || this.CanReplaceCell?.Invoke(slot.Index) == false)
                    {
                        continue;
                    }
                    // CancelBuild queues a Cancel only for a Building slot and must run before
                    // StartBuild overwrites the sector and generation it reports.
                    this.CancelBuild(slot);
                    this.StartBuild(slot, sector);
                    break;
                }
            }
        }

        /// <summary>v7: флот грузит сектор — держать под него слот при каждом
        /// Reconcile; 0 — подготовки нет.</summary>
        internal void SetFleetPreparation(int sector)
        {
            this._fleetSector = sector;
            // Zero clears the request without reconciling. While the value is nonzero, Reconcile
            // does nothing but serve it, and only a positive sector gets a cell.
            if (sector != 0)
            {
                this.Reconcile();
            }
        }

        internal void EndFleetPreparation(bool discardBuild)
        {
            // Read before clearing so the discard below can still locate the sector.
            int sector = this._fleetSector;
            this._fleetSector = 0;
            if (discardBuild)
            {
                SkyCell slot = this.Resident(sector);
                // Only a build that could have been started for the fleet is dropped: not the
                // current slot, not held, still Building; a Ready slot keeps its sector.
                if (slot != null && slot.Index != this._current
                    && this.HoldsFor(slot.Index) == SkyCellHold.None
                    && slot.State == SkyCellState.Building)
                {
                    // Cancel first, while the slot still reports its sector and generation, then
                    // mark it Empty with sector -1 so FindSector and ChooseVictim treat it as
                    // free.
                    this.CancelBuild(slot);
                    slot.Sector = -1;
                    slot.State = SkyCellState.Empty;
                }
            }
            this.Reconcile();
        }

        /// <summary>v7: снять недособранную ячейку сектора, если он не текущий
        /// и не сосед текущего.</summary>
        internal void AbortPreparation(int sector)
        {
            SkyCell slot = this.Resident(sector);
            // RequireStarted is reached only after the other tests pass; a sector that is current
            // or a neighbour of the current one is left building.
            if (slot == null || slot.State != SkyCellState.Building
                || slot.Index == this._current || this.RequireStarted().HasNeighbor(sector))
            {
                return;
            }
            this.CancelBuild(slot);
            slot.State = SkyCellState.Empty;
            slot.Sector = -1;
        }

        /// <summary>v7: отменить недособранную ячейку сектора и запустить её
        /// сборку заново.</summary>
        internal void RestartPreparation(int sector)
        {
            SkyCell slot = this.Resident(sector);
            // Only an unfinished build is restarted; a Ready or Failed slot is left as it is.
            if (slot == null || slot.State != SkyCellState.Building)
            {
                return;
            }
            this.CancelBuild(slot);
            // The same sector gets a new generation, so a late BuildFinished for the cancelled
            // build is ignored.
            this.StartBuild(slot, sector);
        }

        /// <summary>Отмена идущей сборки ячейки.</summary>
        private void CancelBuild(SkyCell cell)
        {
            // A Ready, Failed or Empty slot has nothing running, so nothing is queued.
            if (cell.State == SkyCellState.Building)
            {
                this._commands.Add(new SkyCellCommand(
                    SkyCellCommandKind.Cancel, cell.Index, cell.Sector, cell.Generation));
            }
        }

        /// <summary>Явная пересборка резидента. false — слот удержан,
        /// запрещён к замене или ещё строится; StartBuild снимает все токены
        /// со слота.</summary>
        public bool RefreshResident(int cell)
        {
            this.RequireStarted();
            // The current slot is not excluded, so the player's own sector can be rebuilt in
            // place.
            if (cell < 0 || cell >= this._cells.Length
                || this.HoldsFor(cell) != SkyCellHold.None
                || (this.CanReplaceCell != null && !this.CanReplaceCell(cell)))
            {
                return false;
            }
            SkyCell slot = this._cells[cell];
            if (slot.State == SkyCellState.Building)
            {
                // Поверх идущей сборки не пересобираем — откладываем до Ready/Failed.
                return false;
            }
            // Same sector, new generation; StartBuild also drops the slot's holds.
            this.StartBuild(slot, slot.Sector);
            return true;
        }

        /// <summary>v7: явная замена текущей ячейки на тот же сектор. Строится
        /// новая ячейка; без свободной жертвы замена ожидает.</summary>
        public void ReplaceCurrent()
        {
            this.RequireStarted();
            // While this flag is set, Reconcile only handles the replacement, so neighbour and
            // destination targeting pause until it finishes or the player moves.
            this._replaceCurrent = true;
            this.Reconcile();
        }

        public bool CurrentReplacementWaiting
        {
            // True between ReplaceCurrent and the moment Reconcile finds a spare slot.
            get { return this._replaceCurrent && this._replacement < 0; }
        }

        public bool CurrentReplacementActive
        {
            // Stays true while the spare builds; BuildFinished, ConfirmPass and Migrate clear it.
            get { return this._replaceCurrent; }
        }

        public List<SkyCellCommand> TakeCommands()
        {
            // Copies before clearing, so the caller owns the returned list and later commands go
            // to the next call; order is decision order, with each Cancel ahead of the Build that
            // reuses its slot.
            List<SkyCellCommand> taken = new List<SkyCellCommand>(this._commands);
            this._commands.Clear();
            return taken;
        }

        /// <summary>Вход в игру: все ячейки пустые, первая строит текущий сектор.</summary>
        public void EnterGame(SectorTopology topology)
        {
            if (this.Started)
            {
                throw new InvalidOperationException("вход в игру уже был");
            }
            // A null graph throws before assignment, so the policy stays unstarted.
            this._topology = topology ?? throw new ArgumentNullException("topology");
            this.Learn(topology);
            // _current is still 0 here, so slot 0 becomes the current sector's cell; Reconcile
            // then queues the gate builds.
            this.StartBuild(this.Current, topology.Sector);
            this.Reconcile();
        }

        /// <summary>Выбор игроком Ворот текущего сектора.</summary>
        public void SelectGate(int destinationSector)
        {
            SectorTopology topology = this.RequireStarted();
            // Only gates of the current graph can be selected; anything else throws.
            if (!topology.HasNeighbor(destinationSector))
            {
                throw new ArgumentException("у сектора " + topology.Sector
                    + " нет Ворот в сектор " + destinationSector);
            }
            this._selected = destinationSector;

            int slot = this.FindSector(destinationSector);
            if (slot >= 0)
            {
                // Making the slot's stamp the newest means it loses ties in ChooseVictim.
                this._lastUse[slot] = ++this._useClock;
            }
            this.Reconcile();
        }

        /// <summary>Снять выбор Ворот.</summary>
        public void ClearSelection()
        {
            this.RequireStarted();
            // With -1, DesiredDestination falls back to disk order, the arrival sector or the
            // first gate.
            this._selected = -1;
            this.Reconcile();
        }

        public void HoldDestination(SkyCellHold reason)
        {
            this.RequireStarted();
            if (reason == SkyCellHold.None)
            {
                throw new ArgumentException("пустая причина удержания");
            }
            // The token uses the destination's own sector and generation, so it is not refused for
            // a mismatch.
            SkyCellHoldToken token = this.HoldCell(
                this.Destination.Index,
                this.Destination.Sector,
                this.Destination.Generation,
                reason);
            // Recording the Id marks this hold as one that ClearMigrationHolds drops when the
            // player changes sector.
            this._legacyDestinationHolds.Add(token.Id);
        }

        public void ReleaseDestination(SkyCellHold reason)
        {
            this.RequireStarted();
            // Matches by cell only, so tokens left from earlier builds of that slot are trimmed
            // too; walks backwards so removals keep indexes valid.
            for (int index = this._holds.Count - 1; index >= 0; index--)
            {
                SkyCellHoldToken token = this._holds[index];
                if (token.Cell != this.Destination.Index)
                {
                    continue;
                }
                // Only the given bits are stripped; a token holding two reasons released for one
                // keeps the other under the same Id.
                SkyCellHold remaining = token.Reason & ~reason;
                if (remaining == SkyCellHold.None)
                {
                    this._holds.RemoveAt(index);
                    this._legacyDestinationHolds.Remove(token.Id);
                }
                else if (remaining != token.Reason)
                {
                    this._holds[index] = new SkyCellHoldToken(
                        token.Cell,
                        token.Sector,
                        token.Generation,
                        remaining,
                        token.Id,
                        this._holdOwner);
                }
            }
            // Runs even when no token matched.
            this.Reconcile();
        }

        public void BuildFinished(int cell, int generation, bool ok)
        {
            this.RequireStarted();
            // cell must be a valid index into the slot array.
            SkyCell slot = this._cells[cell];
            // A result for an older generation, or for a slot no longer Building after a cancel,
            // is dropped, so a rebuilt slot never takes a stale result.
            if (slot.Generation != generation || slot.State != SkyCellState.Building)
            {
                return;
            }
            // A Failed slot keeps its sector; Reconcile does not rebuild it on its own, while
            // RefreshResident, RebuildAll or the two-cell Migrate can.
            slot.State = ok ? SkyCellState.Ready : SkyCellState.Failed;
            // The replacement slot holds a second copy of the current sector; on success it
            // becomes current and the old slot is an ordinary resident.
            if (cell == this._replacement)
            {
                // Старая при ошибке остаётся Current.
                if (ok)
                {
                    this._current = cell;
                }
                this._replacement = -1;
                this._replaceCurrent = false;
            }
        }

        /// <summary>
        /// Подтверждение прохода через Ворота: ячейка этих Ворот должна быть
        /// готова, а в графе прибытия должны быть ответные Ворота.
        /// </summary>
        public bool ConfirmPass(SectorTopology arrived)
        {
            SectorTopology previous = this.RequireStarted();
            if (arrived == null)
            {
                throw new ArgumentNullException("arrived");
            }
            // The gate check comes first, so an unready gate returns false without checking the
            // way back and without changing any state.
            if (!this.GateViewReady(arrived.Sector))
            {
                return false;
            }
            // The arrival graph must lead back, since the previous sector becomes _arrivedFrom.
            if (!arrived.HasNeighbor(previous.Sector))
            {
                throw new ArgumentException("из сектора " + arrived.Sector + " нет Ворот обратно в " + previous.Sector);
            }
            this._arrivedFrom = previous.Sector;
            this._replaceCurrent = false;
            // A pending replacement is dropped here without queueing a Cancel for its build.
            this._replacement = -1;
            // With two cells the roles swap; with more, the Ready slot GateViewReady found becomes
            // current.
            this._current = this._cells.Length == 2 ? 1 - this._current : this.FindSector(arrived.Sector);
            this._topology = arrived;
            this.Learn(arrived);
            this._selected = -1;
            if (this._cells.Length == 2)
            {
                // Only the two-cell branch drops destination holds on a pass, because its old
                // current slot is about to become the destination.
                this.ClearMigrationHolds();
            }
            this._lastUse[this._current] = ++this._useClock;
            this.Reconcile();
            return true;
        }

        /// <summary>
        /// Сектор принял игрока. Свободная выездная обычно меняет роли; если она
        /// удержана, под новый сектор занимается текущая ячейка старого сектора.
        /// </summary>
        public void Migrate(SectorTopology arrived)
        {
            SectorTopology previous = this.RequireStarted();
            if (arrived == null)
            {
                throw new ArgumentNullException("arrived");
            }
            // Arriving in the same sector only refreshes its graph; cells and selection stay.
            if (arrived.Sector == previous.Sector)
            {
                this._topology = arrived;
                this.Learn(arrived);
                this.Reconcile();
                return;
            }
            this._replaceCurrent = false;
            this._replacement = -1;
            if (this._cells.Length > 2)
            {
                // N≥3: вход в уже резидентный сектор — только смена текущей;
                // иначе под него занимается ячейка по общему выбору жертвы.
                int vacated = this.Current.Sector;
                this.Learn(arrived);
                // The new graph is installed before choosing a victim, so distance and
                // neighbourhood are measured from the arrived sector.
                this._topology = arrived;
                int slotA = this.FindSector(arrived.Sector);
                if (slotA < 0)
                {
                    // Allowing required cells means even a neighbour of the arrival may be
                    // evicted; only the current and held slots are off limits.
                    slotA = this.ChooseVictim(true);
                    if (slotA < 0)
                    {
                        // Подходящей ячейки нет: граф остаётся прежним.
                        this._topology = previous;
                        // Learn has already merged the arrival's gates into the graph, and the
                        // replacement state stays cleared.
                        return;
                    }
                    if (this._cells[slotA].State == SkyCellState.Building)
                    {
                        this._commands.Add(new SkyCellCommand(
                            SkyCellCommandKind.Cancel, slotA,
                            this._cells[slotA].Sector, this._cells[slotA].Generation));
                    }
                    this.StartBuild(this._cells[slotA], arrived.Sector);
                }
                this._current = slotA;
                // -1 when the new sector has no gate back.
                this._arrivedFrom = arrived.HasNeighbor(vacated) ? vacated : -1;
                this._selected = -1;
                this._lastUse[slotA] = ++this._useClock;
                this.Reconcile();
                return;
            }
            // v6-ветвь (2 ячейки).
            this.ClearMigrationHolds();
            SkyCell destination = this.Destination;
            // If the destination slot already holds the arrival sector, it is used regardless of
            // its holds.
            if (destination.Sector != arrived.Sector)
            {
                // Выездная удержана или запрещена к замене — пробуем текущую.
                if (this.HoldsFor(destination.Index) != SkyCellHold.None
                    || (this.CanReplaceCell != null && !this.CanReplaceCell(destination.Index)))
                {
                    SkyCell current = this.Current;
                    if (this.HoldsFor(current.Index) != SkyCellHold.None
                        || (this.CanReplaceCell != null && !this.CanReplaceCell(current.Index)))
                    {
                        // Both slots are pinned: nothing changes, the arrival is remembered, and
                        // Reconcile repeats this Migrate until a release frees a slot.
                        this._pendingArrival = arrived;
                        return;
                    }
                    // The player moves into the old current slot, while the held destination slot
                    // keeps its sector.
                    destination = current;
                }
            }
            this._pendingArrival = null;
            if (destination.Sector != arrived.Sector)
            {
                if (destination.State == SkyCellState.Building)
                {
                    this._commands.Add(new SkyCellCommand(
                        SkyCellCommandKind.Cancel, destination.Index, destination.Sector, destination.Generation));
                }
                this.StartBuild(destination, arrived.Sector);
            }
            else if (destination.State == SkyCellState.Empty || destination.State == SkyCellState.Failed)
            {
                this.StartBuild(destination, arrived.Sector);
            }
            this._arrivedFrom = arrived.HasNeighbor(previous.Sector) ? previous.Sector : -1;
            this._current = destination.Index;
            this._topology = arrived;
            this._selected = -1;
            this.ClearMigrationHolds();
            this.Reconcile();
        }

        /// <summary>Пересобрать все занятые ячейки заново; идущие сборки отменяются.</summary>
        public void RebuildAll()
        {
            this.RequireStarted();
            foreach (SkyCell slot in this._cells)
            {
                // Slots with sector -1 are skipped; every other slot, the current one included,
                // gets a new generation and loses all its holds.
                if (slot.Sector >= 0)
                {
                    if (slot.State == SkyCellState.Building)
                    {
                        this._commands.Add(new SkyCellCommand(
                            SkyCellCommandKind.Cancel, slot.Index, slot.Sector, slot.Generation));
                    }
                    this.StartBuild(slot, slot.Sector);
                }
            }
            this.Reconcile();
        }

        private void Reconcile()
        {
            // Order of precedence: pending arrival, fleet preparation, replacement of the current
            // cell, then gate targeting; each earlier case returns before the later ones run.
            if (this._pendingArrival != null)
            {
                // Migrate clears _pendingArrival before its own Reconcile, so this does not loop;
                // if still blocked it returns without reconciling.
                this.Migrate(this._pendingArrival);
                return;
            }
            if (this._fleetSector != 0)
            {
                // A negative fleet sector still returns below without building anything.
                if (this._fleetSector > 0
                    && this.EnsureResident(this._fleetSector, false) < 0)
                {
                    // Сначала без вытеснения соседей, затем с ним.
                    this.EnsureResident(this._fleetSector, true);
                }
                return;
            }
            if (this._replaceCurrent)
            {
                // A spare is already building; nothing more happens until BuildFinished.
                if (this._replacement >= 0)
                {
                    return;
                }
                // Neighbours may be evicted here; if every other slot is current, held or locked,
                // the request keeps waiting.
                int replacementVictim = this.ChooseVictim(true);
                if (replacementVictim < 0)
                {
                    return;
                }
                SkyCell spare = this._cells[replacementVictim];
                if (spare.State == SkyCellState.Building)
                {
                    this._commands.Add(new SkyCellCommand(
                        SkyCellCommandKind.Cancel, replacementVictim, spare.Sector, spare.Generation));
                }
                this._replacement = replacementVictim;
                // The spare builds a second copy of the current sector; BuildFinished hands over
                // current status.
                this.StartBuild(spare, this.Current.Sector);
                return;
            }
            if (this._cells.Length > 2)
            {
                // v7: цель — выбранные или ближайшие Ворота.
                int destinationSector = this.DesiredDestination;
                // Only a positive sector is pursued; -1 means no target.
                if (destinationSector > 0)
                {
                    int onTarget = this.EnsureResident(destinationSector, true);
                    if (onTarget >= 0)
                    {
                        // _destination moves only on success; otherwise Destination keeps its
                        // previous slot.
                        this._destination = onTarget;
                    }
                }
                // Остальные соседи — только без вытеснения соседей.
                if (this._topology != null)
                {
                    foreach (SkyGate gate in this._topology.GatesByDistance)
                    {
                        if (gate.DestinationSector != destinationSector)
                        {
                            // E.g. four cells and gates to three sectors: the target may evict any
                            // slot but the current or a held one, while the other two only take
                            // empty slots or slots whose sector is neither current nor a
                            // neighbour.
                            this.EnsureResident(gate.DestinationSector, false);
                        }
                    }
                }
                return;
            }
            int desired = this.DesiredDestination;
            SkyCell destination = this.Destination;
            // A Building, Ready or Failed destination already on the target is left alone, so
            // Failed is not retried here.
            if (desired < 0 || (destination.Sector == desired && destination.State != SkyCellState.Empty))
            {
                return;
            }
            // Удержанная выездная не переключается.
            if (this.HoldsFor(destination.Index) != SkyCellHold.None)
            {
                return;
            }
            if (this.CanReplaceCell != null && !this.CanReplaceCell(destination.Index))
            {
                return;
            }
            if (destination.State == SkyCellState.Building)
            {
                this._commands.Add(new SkyCellCommand(
                    SkyCellCommandKind.Cancel, destination.Index, destination.Sector, destination.Generation));
            }
            this.StartBuild(destination, desired);
        }

        private void ClearMigrationHolds()
        {
            // Survivors are tokens not placed by HoldDestination that carry AwaitingPass or Fleet;
            // everything else, valid or stale, is removed.
            this._holds.RemoveAll(token =>
                this._legacyDestinationHolds.Contains(token.Id)
                || (token.Reason & (SkyCellHold.AwaitingPass | SkyCellHold.Fleet)) == 0);
            this._legacyDestinationHolds.Clear();
        }

        private int FindSector(int sector)
        {
            // Checking the current slot first means that while a spare holds a second copy of the
            // current sector, the current slot is the one returned.
            if (this.Current.Sector == sector && this.Current.State != SkyCellState.Empty)
            {
                return this._current;
            }
            foreach (SkyCell slot in this._cells)
            {
                // Slots marked Empty are skipped even if their Sector still names the value.
                if (slot.Sector == sector && slot.State != SkyCellState.Empty)
                {
                    return slot.Index;
                }
            }
            return -1;
        }

        private void Learn(SectorTopology topology)
        {
            // The sector's own entry is replaced by its gate list, while each neighbour only gains
            // a link back, so the map accumulates every graph seen.
            HashSet<int> neighbors = new HashSet<int>();
            foreach (SkyGate gate in topology.GatesByDistance)
            {
                neighbors.Add(gate.DestinationSector);
            }
            this._graph[topology.Sector] = neighbors;
            foreach (int neighbor in neighbors)
            {
                if (!this._graph.TryGetValue(neighbor, out HashSet<int> backlinks))
                {
                    this._graph[neighbor] = backlinks = new HashSet<int>();
                }
                backlinks.Add(topology.Sector);
            }
        }

        /// <summary>
        /// Breadth-first search from the current sector: current A with a gate to B, and B learned
        /// with a gate to C, gives Distance(C) = 2; no graph or no path gives int.MaxValue.
        /// </summary>
        private int Distance(int sector)
        {
            if (this._topology == null)
            {
                return int.MaxValue;
            }
            Queue<(int Sector, int Steps)> pending = new Queue<(int, int)>();
            // The origin is marked visited up front so it is never queued again.
            HashSet<int> visited = new HashSet<int> { this._topology.Sector };
            pending.Enqueue((this._topology.Sector, 0));
            while (pending.Count > 0)
            {
                (int current, int steps) = pending.Dequeue();
                if (current == sector)
                {
                    return steps;
                }
                if (this._graph.TryGetValue(current, out HashSet<int> neighbors))
                {
                    foreach (int neighbor in neighbors)
                    {
                        if (visited.Add(neighbor))
                        {
                            pending.Enqueue((neighbor, steps + 1));
                        }
                    }
                }
            }
            return int.MaxValue;
        }

        private int ChooseVictim(bool allowRequired)
        {
            // Collects slots CanReplaceCell refused; each round excludes one more, so the loop
            // ends after at most one round per slot.
            HashSet<int> denied = null;
            while (true)
            {
                int victim = -1, victimDistance = -1;
                long oldest = long.MaxValue;
                foreach (SkyCell probe in this._cells)
                {
                    // Текущая, удержанная и уже отвергнутая ячейки не годятся.
                    if (probe.Index == this._current || this.HoldsFor(probe.Index) != SkyCellHold.None
                        || (denied != null && denied.Contains(probe.Index)))
                    {
                        continue;
                    }
                    // An Empty slot ends the scan and wins over any occupied candidate found
                    // before it.
                    if (probe.State == SkyCellState.Empty)
                    {
                        victim = probe.Index;
                        break; // пустая — сразу
                    }
                    // Bound slots hold the current sector or one of its neighbours; without
                    // allowRequired they are never chosen.
                    bool bound = this._topology != null
                        && (probe.Sector == this._topology.Sector || this._topology.HasNeighbor(probe.Sector));
                    if (bound && !allowRequired)
                    {
                        continue;
                    }
                    int distance = this.Distance(probe.Sector);
                    // The farthest sector wins, unreachable ones counting as int.MaxValue; ties go
                    // to the smaller use stamp, e.g. two slots at distance 2 stamped 5 and 9 give
                    // the one stamped 5.
                    if (victim < 0 || distance > victimDistance
                        || (distance == victimDistance && this._lastUse[probe.Index] < oldest))
                    {
                        victim = probe.Index;
                        victimDistance = distance;
                        oldest = this._lastUse[probe.Index];
                    }
                }
                // -1 (nothing eligible) is returned as it is; a refused pick is added to denied
                // and the scan restarts.
                if (victim < 0 || this.CanReplaceCell == null || this.CanReplaceCell(victim))
                {
                    return victim;
                }
                (denied ?? (denied = new HashSet<int>())).Add(victim);
            }
        }

        private int EnsureResident(int sector, bool allowRequired)
        {
            // A resident sector in any state but Empty, Failed included, counts as present and is
            // not rebuilt.
            int existing = this.FindSector(sector);
            if (existing >= 0)
            {
                return existing;
            }
            int victim = this.ChooseVictim(allowRequired);
            if (victim < 0)
            {
                return -1;
            }
            SkyCell slot = this._cells[victim];
            if (slot.State == SkyCellState.Building)
            {
                this._commands.Add(new SkyCellCommand(
                    SkyCellCommandKind.Cancel, victim, slot.Sector, slot.Generation));
            }
            this.StartBuild(slot, sector);
            return victim;
        }

        private void StartBuild(SkyCell cell, int sector)
        {
            // Новое поколение: все токены слота устаревают.
            this._holds.RemoveAll(token => token.Cell == cell.Index);
            cell.Sector = sector;
            this._lastUse[cell.Index] = ++this._useClock;
            cell.State = SkyCellState.Building;
            cell.Generation = ++this._generation;
            // The Build carries the new generation, which BuildFinished must echo back to be
            // accepted.
            this._commands.Add(new SkyCellCommand(
                SkyCellCommandKind.Build, cell.Index, sector, cell.Generation));
        }

        private SectorTopology RequireStarted()
        {
            // Returns the graph so callers can use it directly.
            return this._topology ?? throw new InvalidOperationException(
                "сначала вход в игру (EnterGame)");
        }

        /// <summary>
        /// Adjacency sets keyed by sector, filled by Learn and read by Distance.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> _graph = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Queue of pending commands, emptied by TakeCommands.
        /// </summary>
        private readonly List<SkyCellCommand> _commands = new List<SkyCellCommand>();
        /// <summary>
        /// Starting destination slot for capacities above two; the two-cell Destination does not
        /// read it.
        /// </summary>
        private int _destination = 1;
        /// <summary>
        /// -1 when unknown or when no gate leads back.
        /// </summary>
        private int _arrivedFrom = -1;
        private int _selected = -1;
        /// <summary>
        /// -1 when there is none; only Reconcile sets it, and BuildFinished, ConfirmPass and
        /// Migrate reset it.
        /// </summary>
        private int _replacement = -1; // новая ячейка-замена текущей
        private readonly List<SkyCellHoldToken> _holds = new List<SkyCellHoldToken>();
        /// <summary>
        /// Ids of holds placed through HoldDestination.
        /// </summary>
        private readonly HashSet<long> _legacyDestinationHolds = new HashSet<long>();
        /// <summary>
        /// Identity object stamped into every token; IsHoldActive and ReleaseCellHold reject tokens
        /// carrying a different one.
        /// </summary>
        private readonly object _holdOwner = new object();
        private long _nextHold;
        /// <summary>
        /// 0 means no fleet preparation.
        /// </summary>
        private int _fleetSector;
    }
}
