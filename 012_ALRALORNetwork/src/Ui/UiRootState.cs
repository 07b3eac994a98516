#nullable enable

using System;

namespace ALRALOR.Network.Ui
{
    /// <summary>
    /// Top-level shell phase.
    /// </summary>
    public enum UiShellPhase
    {
        MainMenu = 0,
        InGame = 1,
    }

    public enum MenuScreenKind
    {
        /// <summary>
        /// None means no menu screen is shown.
        /// </summary>
        None = 0,
        Main = 1,
        GameMenu = 2,
        Child = 3,
    }

    public enum WorldRootKind
    {
        /// <summary>
        /// None means no world root is active.
        /// </summary>
        None = 0,
        FlightHud = 1,
        StationShell = 2,
        OpenSpaceShell = 3,
    }

    /// <summary>
    /// Applies a UI root plan.
    /// </summary>
    public interface IUiRootPlanConsumer
    {
        void ApplyPlan(UiRootPlan plan);
    }

    /// <summary>
    /// Raises a request to close the current workspace.
    /// </summary>
    public interface IUiWorkspaceCloseSource
    {
        event Action? CloseRequested;
    }

    public interface IUiChildScreenSource
    {
        /// <summary>
        /// Raised with the new open state whenever it changes.
        /// </summary>
        bool ChildScreenOpen { get; }
        event Action<bool>? ChildScreenOpenChanged;
    }
}
