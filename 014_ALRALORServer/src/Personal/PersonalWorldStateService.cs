/*
 * Holds one private world's state document in memory for the server's lifetime and serves it
 * through six store interfaces. Reads answer straight from the document. Changes to discovery,
 * restoration, contracts and the wallet write the whole document through the writer at once. Pose,
 * ship and navigation captures only change memory and reach disk when PersistPose,
 * PersistNavigation or Save runs. Completing a gate also sets the condition of its twin, which is
 * found through the loaded galaxy.
 */
namespace ALRALOR.Server.Personal;

using System;
using System.Collections.Generic;
using System.Linq;
using ALRALOR.Server.Config;
using ALRALOR.Shared.Config;
using ALRALOR.Shared.Personal;
using ALRALOR.Shared.Restoration;

/// <summary>
/// Состояние приватного мира на время работы сервера: документ файла состояния, из которого
/// MessageProcessor получает стартовые данные игрока, и хранилища, через которые прогресс
/// (кошелёк, контракты, парк, обнаружения, восстановление, навигация, поза) пишется обратно
/// в файл.
/// </summary>
public sealed class PersonalWorldStateService :
    IObjectDiscoveryStore,
    IRestorationProgressStore,
    IContractProgressStore,
    IPersonalShipPoseStore,
    IPersonalFleetCaptureStore,
    IPersonalNavigationStore
{
    private readonly PersonalStateWriter _writer;
    /// <summary>
    /// The single mutable document. Every property and store method reads or edits it in place, and
    /// Save serializes it as a whole.
    /// </summary>
    private readonly PersonalWorldStateDocument _document;

    public PersonalWorldStateService(
        PersonalStateWriter writer,
        PersonalWorldStateDocument document,
        LoadedGalaxy galaxy,
        F2PersonalPersistence? f2 = null)
    {
        _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        _document = document ?? throw new ArgumentNullException(nameof(document));
        Galaxy = galaxy ?? throw new ArgumentNullException(nameof(galaxy));
        F2 = f2;
        // A document may come without a contract session or a fleet. Filling them in here lets
        // PlayerSeed and the pose and ship methods use them without null checks. The defaults
        // reach disk only with the next Save.
        _document.ContractSession ??= new ContractSessionData();
        _document.Fleet ??= OwnedFleetData.Starter("personal:primary");
    }

    public LoadedGalaxy Galaxy { get; }

    public F2PersonalPersistence? F2 { get; }

    public PersonalWorldStateDocument Document => _document;

    public IReadOnlyCollection<string> DiscoveredObjects => _document.DiscoveredObjects;

    public PersonalWalletState Wallet => _document.Wallet;

    /// <summary>Стартовые данные сессии игрока из сохранения.</summary>
    public PlayerSessionSeed PlayerSeed => new(
        _document.Wallet.CreditsBalance,
        _document.Wallet.CreditsReservedDeposit,
        _document.Wallet.ContractsCompletedTotal,
        _document.FtueFlags.TryGetValue("ftue_completed", out var completed) && completed,
        _document.ContractSession,
        _document.Fleet,
        _document.NavigationTarget);

    /// <summary>Объекты восстановления, завершённые в сохранении.</summary>
    public IReadOnlyCollection<WorldObjectKey> CompletedObjects => GetCompleted();

    /// <summary>Записывает документ в файл состояния.</summary>
    public void Save() => _writer.Write(_document);

    // ------------------------------------------------------------------
    // Обнаружение объектов
    // ------------------------------------------------------------------

    public IReadOnlyCollection<string> GetDiscovered() => _document.DiscoveredObjects.ToArray();

    public void MarkDiscovered(string logicalObjectId)
    {
        // A duplicate id returns before saving, so repeated reports cost no disk write. New ids
        // keep the list in ordinal order: adding "b" to ["a","c"] gives ["a","b","c"].
        if (_document.DiscoveredObjects.Contains(logicalObjectId, StringComparer.Ordinal)) return;
        _document.DiscoveredObjects.Add(logicalObjectId);
        _document.DiscoveredObjects.Sort(StringComparer.Ordinal);
        Save();
    }

    // ------------------------------------------------------------------
    // Восстановление
    // ------------------------------------------------------------------

    private PersonalProjectState? Project(WorldObjectKey key)
        => _document.Projects.FirstOrDefault(project => project.Key == key.ToString());

    public RestorationProgress GetProgress(WorldObjectKey key)
    {
        var project = Project(key);
        // A gate also counts as completed when the document marks its condition operational, even
        // with no project entry. This covers the twin side of a gate that was opened from the
        // other end.
        var completed = project?.Completed == true || IsOperationalGate(key);
        return new RestorationProgress(project?.ContributedCredits ?? 0, completed);
    }

    /// <summary>
    /// Only project entries are listed here. A twin gate opened through its pair has no project, so
    /// it is missing from this list even though GetProgress reports it completed.
    /// </summary>
    public IReadOnlyCollection<WorldObjectKey> GetCompleted()
        => _document.Projects.Where(project => project.Completed)
            .Select(project => WorldObjectKey.Parse(project.Key))
            .ToArray();

    /// <summary>
    /// The project entry is created on the first contribution, and contributions add up: 300 and
    /// then 200 credits leave ContributedCredits at 500. The wallet balance is stored as given and
    /// is not derived from the contribution.
    /// </summary>
    public void CommitCreditContribution(WorldObjectKey key, long contribution, long creditsBalanceAfter)
    {
        var project = Project(key);
        if (project == null)
            _document.Projects.Add(project = new PersonalProjectState { Key = key.ToString() });
        project.ContributedCredits += contribution;
        _document.Wallet.CreditsBalance = creditsBalanceAfter;
        Save();
    }

    /// <summary>
    /// Marks the key's project completed. For a gate, the key and its galaxy twin get the same
    /// condition. The whole change is saved once, at the end.
    /// </summary>
    public void Complete(WorldObjectKey key, GateCondition condition)
    {
        var project = Project(key);
        if (project == null)
            _document.Projects.Add(project = new PersonalProjectState { Key = key.ToString() });
        project.Completed = true;
        if (key.Kind == WorldObjectKind.Gate)
        {
            SetGate(key, condition);
            // Ворота открываются парой: сторона-близнец получает то же состояние.
            if (PersonalGalaxyState.TryGetTwin(Galaxy, key, out var twin))
                SetGate(twin, condition);
        }
        Save();
    }

    private void SetGate(WorldObjectKey key, GateCondition condition)
    {
        var text = key.ToString();
        var entry = _document.GateConditions.FirstOrDefault(gate => gate.Key == text);
        if (entry == null)
        {
            _document.GateConditions.Add(new PersonalGateConditionState { Key = text, Condition = condition });
            // Sorting on insert keeps GateConditions in ordinal key order, so the written file
            // does not depend on the order in which gates were completed.
            _document.GateConditions.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        }
        else
            entry.Condition = condition;
    }

    /// <summary>
    /// The match compares the key's string form, the same form SetGate stores.
    /// </summary>
    private bool IsOperationalGate(WorldObjectKey key)
        => key.Kind == WorldObjectKind.Gate
           && _document.GateConditions.Any(gate => gate.Key == key.ToString() && gate.Condition == GateCondition.operational);

    // ------------------------------------------------------------------
    // Контракты, кошелёк и парк
    // ------------------------------------------------------------------

    public void CommitContractProgress(ContractProgressSnapshot snapshot)
    {
        // The snapshot replaces the balance, deposit, completed-contract count, first-time flag
        // and contract session outright.
        _document.Wallet.CreditsBalance = snapshot.CreditsBalance;
        _document.Wallet.CreditsReservedDeposit = snapshot.CreditsReservedDeposit;
        _document.Wallet.ContractsCompletedTotal = snapshot.ContractsCompletedTotal;
        _document.FtueFlags["ftue_completed"] = snapshot.FtueCompleted;
        _document.ContractSession = snapshot.Session;
        // A snapshot without a fleet leaves the document's fleet as it was.
        if (snapshot.Fleet != null) _document.Fleet = snapshot.Fleet.Clone();
        Save();
    }

    // ------------------------------------------------------------------
    // Поза корабля и парк
    // ------------------------------------------------------------------

    public PersonalShipPose GetRestorePose()
    {
        // The fleet is never null here because the constructor fills it in.
        var fleet = _document.Fleet;
        var active = fleet.Ships.FirstOrDefault(ship => ship.ShipInstanceId == fleet.ActiveShipInstanceId);
        // The active ship's own pose comes first. If no fleet ship matches ActiveShipInstanceId,
        // the document-level ShipPose is used, and the result is null when that is missing too.
        return active?.Pose ?? _document.ShipPose?.ToPose();
    }

    public void CapturePose(PersonalShipPose pose)
    {
        var fleet = _document.Fleet;
        var active = fleet.Ships.FirstOrDefault(ship => ship.ShipInstanceId == fleet.ActiveShipInstanceId);
        // Mirrors GetRestorePose: the pose goes to the active ship when there is one and to the
        // document-level pose otherwise. Nothing is written until PersistPose.
        if (active != null) active.Pose = pose;
        else _document.ShipPose = PersonalShipPoseState.FromPose(pose);
    }

    public void CaptureShip(OwnedShipData ship, ulong controlVersion)
    {
        var fleet = _document.Fleet;
        var index = fleet.Ships.FindIndex(candidate => candidate.ShipInstanceId == ship.ShipInstanceId);
        // A ship id not already in the fleet is ignored, so capturing never adds ships. A known
        // ship is replaced in its slot and becomes the active one under the given control version.
        if (index < 0) return;
        fleet.Ships[index] = ship.Clone();
        fleet.ActiveShipInstanceId = ship.ShipInstanceId;
        fleet.ControlVersion = controlVersion;
    }

    /// <summary>
    /// Pose and ship captures stay in memory until this call writes the whole document.
    /// </summary>
    public void PersistPose() => Save();

    // ------------------------------------------------------------------
    // Навигация
    // ------------------------------------------------------------------

    public void CaptureNavigation(PersonalNavigationState target) => _document.NavigationTarget = target;

    /// <summary>
    /// A captured navigation target is only written here, together with everything else changed
    /// since the last save.
    /// </summary>
    public void PersistNavigation() => Save();
}
