/*
 * Describes what the gameplay menu needs from the running game: mode, location, sector, ship and
 * station reads, toggles for menu, overlay and in-flight commands, menu rendering, async shutdown
 * and scene loading, quit, and exception logging.
 */
using System;
using System.Threading.Tasks;
using ALRALOR.Input;
using ALRALOR.Network.Personal;
using ALRALOR.Network.Session;
using ALRALOR.UI.Menu;
using UnityEngine;

namespace ALRALOR.Game
{
    internal interface IGameplayMenuRuntime
    {
        GameWorldMode ActiveMode { get; }
        LocationState LocationState { get; }
        string SectorName { get; }
        string ShipDisplayName { get; }
        string StationName { get; }
        void SetPilotMenuOpen(bool open);
        void SetOverlayOpen(bool open);
        void RenderGameMenu(MenuRootPresenter.GameMenuView view);
        void SetCommandInFlight(bool inFlight);
        Task ShutdownNetworkAsync();
        Task ShutdownSessionAsync();
        Task LoadSceneAsync(string sceneName);
        void QuitApplication();
        void LogException(Exception exception);
    }
}
