using ALRALOR.Network;
using ALRALOR.Network.Ui;
using ALRALOR.Network.Signals;
using ALRALOR.Network.World;
using ALRALOR.UI.Menu;
using UnityEngine;

namespace ALRALOR.Game;

/// <summary>
/// Drives the real-path journal with no per-scene wiring: it finds the
/// <see cref="NetworkBootstrap"/> and observes the player's path — world entry, sector changes,
/// stun changes, the first controllable frame, the menu being shown and the navigation target.
/// Player ACTIONS are observed by <see cref="PlayerActionDetector"/> (changed-event edges on
/// <see cref="PlayerSessionStore"/>) and serialized by <see cref="PlayerActionJournalWriter"/>
/// into the same journal (DEV/ALPHA PLAYER-PATH JOURNAL). Observation only.
///
/// Auto-spawned after the first scene loads: no scene or inspector setup, it survives scene
/// loads, and it never drives gameplay, streaming or navigation decisions.
/// </summary>
public sealed class PlayerPathJournalBinder : MonoBehaviour
{
    /// <summary>
    /// Throttles FindAnyObjectByType scene scans, which are too costly to run every frame once
    /// bound.
    /// </summary>
    private const double SearchIntervalSec = 0.5;

    private bool worldEnteredPublished;
    /// <summary>
    /// Field initializers run when the component is created, so every binder shares the
    /// process-wide hub and journal.
    /// </summary>
    private readonly PlayerActionDetector detector = new(PlayerActionEventHub.Shared);
    private readonly PlayerActionJournalWriter journalWriter = new(PlayerPathJournal.Shared);
    private readonly PlayerPathTargetObserver targetObserver = new(PlayerPathJournal.Shared);
    private NetworkBootstrap bootstrap;
    private MenuRootPresenter menu;
    private MenuScreenKind lastMenuScreen;
    private double nextSearchAt;

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void AutoSpawn()
    {
        // A second binder would double every line; DontDestroyOnLoad + this guard make one
        // exist per process.
        if (FindAnyObjectByType<PlayerPathJournalBinder>() != null)
        {
            return;
        }

        new GameObject("PlayerPathJournal").AddComponent<PlayerPathJournalBinder>();
    }

    private void Awake()
    {
        if (Application.isPlaying)
        {
            // Survives scene loads so world entry and later edges stay on the same trail; skipped
            // outside Play mode.
            DontDestroyOnLoad(gameObject);
        }

        journalWriter.Attach(PlayerActionEventHub.Shared);
    }

    private void Update()
    {
        PollMenu();
        // Re-read the settled answers every frame the bootstrap is live: a target served after
        // the snapshot, or after a travel-mode switch, still reaches the journal.
        if (bootstrap != null && bootstrap.HasLocalShipState)
        {
            // The observer writes a line only when the kind, key or via-gate flag changes, so
            // calling it every frame adds no duplicates.
            targetObserver.Observe(NavigationTargetCalculator.Resolve(
                bootstrap.PlayerSession, bootstrap.RenderStore, bootstrap.LocalShipPlanePosition));
        }

        // A bound bootstrap is only re-checked every SearchIntervalSec; with no bootstrap
        // (title screen, editor) it is searched for every frame.
        if (Time.realtimeSinceStartupAsDouble < nextSearchAt)
        {
            if (bootstrap == null)
            {
                EnsureBootstrapBound();
            }

            return;
        }

        // Scheduled before binding so a bound bootstrap is re-checked on the interval, not every frame.
        nextSearchAt = Time.realtimeSinceStartupAsDouble + SearchIntervalSec;
        EnsureBootstrapBound();
    }

    /// <summary>
    /// DEV/ALPHA PLAYER-PATH JOURNAL — records <c>menu_shown</c> each time the menu's visible
    /// screen changes to the menu itself.
    /// </summary>
    private void PollMenu()
    {
        if (menu == null)
        {
            // While no presenter is known the last screen is Hidden, so finding a presenter
            // already on Menu still writes menu_shown.
            lastMenuScreen = MenuScreenKind.None;

            // Same cadence as the bootstrap search.
            if (Time.realtimeSinceStartupAsDouble < nextSearchAt)
            {
                // Reads nextSearchAt before Update moves it, so menu searches follow the same
                // half-second schedule.
                return;
            }

            menu = FindAnyObjectByType<MenuRootPresenter>();
            if (menu == null)
            {
                return;
            }
        }

        var screen = menu.VisibleScreen;
        if (screen == lastMenuScreen)
        {
            return;
        }

        // Any screen change is remembered, so leaving the menu and coming back writes menu_shown
        // again.
        lastMenuScreen = screen;
        if (screen == MenuScreenKind.Main)
        {
            PlayerPathJournal.Shared.Record("menu_shown");
        }
    }

    private void OnDestroy()
    {
        // Unsubscribes from the bootstrap so a destroyed binder is not kept alive or called by its
        // events.
        UnbindBootstrap();
        journalWriter.Detach();
    }

    private void EnsureBootstrapBound()
    {
        var found = FindAnyObjectByType<NetworkBootstrap>();
        // ReferenceEquals compares references only, so a destroyed-but-referenced bootstrap is not
        // treated as equal to null here; Unity's == does that.
        if (ReferenceEquals(found, bootstrap))
        {
            return;
        }

        // Events from a previous bootstrap are always dropped before a new one is bound, so no
        // handler is ever attached twice.
        UnbindBootstrap();
        if (found == null)
        {
            return;
        }

        bootstrap = found;
        found.SectorEstablished += OnSectorEstablished;
        found.SectorChanged += OnSectorChanged;
        found.LocalSnapshotForReconcile += OnLocalSnapshot;
        found.LocalStunStateChanged += OnStunChanged;
        // A session reset re-arms the stun baseline so stun carried across sessions is not
        // reported as a hit.
        found.SessionReset += detector.ArmStunBaseline;

        // Arm BEFORE attaching: a Connect can land its snapshot on the very next tick, and a
        // pre-arm stun reading (game-start world state) must not surface as a player stun.
        detector.ArmStunBaseline();
        detector.Attach(found.PlayerSession);
    }

    private void UnbindBootstrap()
    {
        // The detector is detached even when no bootstrap is bound, so it never keeps diffing a
        // store the binder no longer watches.
        detector.Detach();
        if (bootstrap == null)
        {
            return;
        }

        bootstrap.SectorEstablished -= OnSectorEstablished;
        bootstrap.SectorChanged -= OnSectorChanged;
        bootstrap.LocalSnapshotForReconcile -= OnLocalSnapshot;
        bootstrap.LocalStunStateChanged -= OnStunChanged;
        bootstrap.SessionReset -= detector.ArmStunBaseline;
        bootstrap = null;
    }

    private void OnSectorEstablished(int sectorId)
    {
        if (worldEnteredPublished)
        {
            return;
        }

        // Published exactly once per binder: a re-established sector or rebind must not
        // stamp a second world entry on the same trail.
        worldEnteredPublished = true;
        // Goes through the action hub and the writer, so world_entered reaches the journal and
        // starts tw.
        PlayerActionEventHub.Shared.Publish(PlayerActionEvent.WorldEntered(sectorId));
    }

    private static void OnSectorChanged(int sectorId)
    {
        PlayerPathJournal.Shared.Record("sector_changed", Sector(sectorId));
    }

    private void OnStunChanged()
    {
        // The detector ignores stun readings while it is armed (until the next world snapshot).
        if (bootstrap != null)
        {
            detector.ObserveStun(bootstrap.LocalStunTimeLeftS, bootstrap.LocalCollisionEnergyJ);
        }
    }

    private void OnLocalSnapshot(
        Vector2 position,
        Vector2 velocity,
        float rotation,
        float angularVelocity,
        ulong lastProcessedSequence,
        long serverTimeMs)
    {
        // Disarms the stun filter: readings from now on can produce collision events.
        detector.OnWorldSnapshot();

        // Only a reconcile that acknowledges processed input marks the ship controllable.
        if (lastProcessedSequence == 0)
        {
            return;
        }

        // RecordOnce keeps every later reconcile from repeating the line.
        PlayerPathJournal.Shared.RecordOnce("ship_controllable");
    }

    private static string Sector(int sectorId)
    {
        return "sector=" + sectorId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
