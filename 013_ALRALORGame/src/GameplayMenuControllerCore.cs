/*
 * Keeps the pause menu's open state and runs the leave commands without touching Unity directly,
 * working only through IGameplayMenuRuntime. Opening and closing set the pilot and overlay flags,
 * render the view and raise journal events. A command shuts down the network, then the session,
 * then runs its transition, and while it is in flight opening, resuming and starting another
 * command are all ignored.
 */
namespace ALRALOR.Game;

using System;
using System.Threading.Tasks;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Session;
using ALRALOR.UI.Menu;

internal sealed class GameplayMenuControllerCore
{
    private const string MainMenuSceneName = "MainMenu";

    internal const string MenuJournalOpen = "menu:open";
    internal const string MenuJournalClose = "menu:close";

    private readonly IGameplayMenuRuntime runtime;
    private readonly Func<bool?> readMotionGrid;
    private readonly Func<bool> toggleMotionGrid;
    /// <summary>
    /// Set when a command starts and reset only on failure, so after a successful command the menu
    /// stays locked while the scene load or quit takes effect.
    /// </summary>
    private bool commandInFlight;

    public GameplayMenuControllerCore(
        IGameplayMenuRuntime runtime,
        Func<bool?> readMotionGrid = null,
        Func<bool> toggleMotionGrid = null,
        ALRALOR.Physics.ShipBodyResponseSelection bodyResponse = null)
    {
        this.runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        this.readMotionGrid = readMotionGrid;
        this.toggleMotionGrid = toggleMotionGrid;
    }

    public void ToggleMotionGrid()
    {
        // Re-renders only when the toggle callback reports that it succeeded.
        if (IsOpen && !this.commandInFlight && this.toggleMotionGrid?.Invoke() == true)
        {
            this.RenderCurrentView();
        }
    }

    public bool IsOpen { get; private set; }

    public void Open()
    {
        if (this.IsOpen || this.commandInFlight)
        {
            return;
        }

        this.IsOpen = true;
        // Opening sets the pilot flag, then the overlay; CloseOpenMenu clears them in the reverse
        // order.
        this.runtime.SetPilotMenuOpen(true);
        this.runtime.SetOverlayOpen(true);
        this.RenderCurrentView();
        ALRALOR.Input.TouchInputHub.RaiseJournalEvent(MenuJournalOpen);
    }

    public void Resume()
    {
        if (!this.IsOpen || this.commandInFlight)
        {
            return;
        }

        this.CloseOpenMenu();
    }

    /// <summary>
    /// Unlike Resume, this closes the menu even while a command is in flight.
    /// </summary>
    public void UnwindLifecycle()
    {
        if (!this.IsOpen)
        {
            return;
        }

        this.CloseOpenMenu();
    }

    public void RefreshView()
    {
        if (this.IsOpen)
        {
            this.RenderCurrentView();
        }
    }

    public Task ReturnToMainMenuAsync()
    {
        return this.RunCommandAsync(() => this.runtime.LoadSceneAsync(MainMenuSceneName));
    }

    public Task ExitGameAsync()
    {
        return this.RunCommandAsync(() =>
        {
            this.runtime.QuitApplication();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Example: Personal, InFlight, sector " Alpha ", ship "Kite" gives "PRIVATE WORLD", "Alpha ·
    /// aboard Kite", "progress is saved"; Docked with an empty station name gives "Unknown station
    /// · docked".
    /// </summary>
    public static MenuRootPresenter.GameMenuView BuildView(
        GameWorldMode mode,
        LocationState location,
        string sectorName,
        string shipDisplayName,
        string stationName,
        bool? motionGrid = null)
    {
        var title = mode == GameWorldMode.Personal ? "PRIVATE WORLD" : "PUBLIC WORLD";
        var persistence = mode == GameWorldMode.Personal
            ? "progress is saved"
            : "world keeps running";
        string place;
        if (location == LocationState.Docked)
        {
            place = ValueOrFallback(stationName, "Unknown station") + " · docked";
        }
        else
        {
            var sector = ValueOrFallback(sectorName, "Unknown sector");
            var ship = shipDisplayName?.Trim() ?? string.Empty;
            place = ship.Length == 0 ? sector : sector + " · aboard " + ship;
        }
        return new(title, place, persistence, motionGrid);
    }

    private void RenderCurrentView()
    {
        this.runtime.RenderGameMenu(BuildView(
            this.runtime.ActiveMode,
            this.runtime.LocationState,
            this.runtime.SectorName,
            this.runtime.ShipDisplayName,
            this.runtime.StationName,
            this.readMotionGrid?.Invoke()));
    }

    private void CloseOpenMenu()
    {
        this.IsOpen = false;
        this.runtime.SetOverlayOpen(false);
        this.runtime.SetPilotMenuOpen(false);
        ALRALOR.Input.TouchInputHub.RaiseJournalEvent(MenuJournalClose);
    }

    private async Task RunCommandAsync(Func<Task> transition)
    {
        if (this.commandInFlight)
        {
            return;
        }

        this.commandInFlight = true;
        this.runtime.SetCommandInFlight(true);
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so later runtime calls touch
            // Unity objects from the same thread.
            await this.runtime.ShutdownNetworkAsync().ConfigureAwait(true);
            await this.runtime.ShutdownSessionAsync().ConfigureAwait(true);
            await transition().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // On failure the flag is cleared so the player can try again from the menu.
            this.runtime.LogException(exception);
            this.commandInFlight = false;
            this.runtime.SetCommandInFlight(false);
        }
    }

    /// <summary>
    /// Whitespace-only values count as missing, and kept values are trimmed.
    /// </summary>
    private static string ValueOrFallback(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
