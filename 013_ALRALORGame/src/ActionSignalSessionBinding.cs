using ALRALOR.Network;
using ALRALOR.Network.Signals;
using UnityEngine;

namespace ALRALOR.Game
{
    /// <summary>
    /// Привязка ActionSignalPlayer к границам сессии (Б4, 0.27.7): сброс состояния подхода,
    /// когда сессия сбрасывается и когда меняется сектор.
    /// </summary>
    internal sealed class ActionSignalSessionBinding
    {
        /// <summary>
        /// Constructed with a player; ResetApproach is called on it each time the bound bootstrap
        /// raises SessionReset or SectorChanged.
        /// </summary>
        readonly ActionSignalPlayer player;
        NetworkBootstrap bound;

        public ActionSignalSessionBinding(ActionSignalPlayer player)
        {
            this.player = player;
        }

        public NetworkBootstrap Bound => bound;

        public void Bind(NetworkBootstrap bootstrap)
        {
            // Rebinding the same bootstrap is a no-op, so the periodic search never
            // double-subscribes handlers.
            if (ReferenceEquals(bound, bootstrap)) return;
            // Handlers on the previous bootstrap are removed first; a null argument leaves the
            // binding empty.
            Unbind();
            if (bootstrap == null) return;
            bound = bootstrap;
            bound.SessionReset += OnSessionReset;
            bound.SectorChanged += OnSectorChanged;
        }

        public void Unbind()
        {
            // ReferenceEquals skips Unity's overloaded null check, so handlers still get removed
            // from a bootstrap that was already destroyed.
            if (ReferenceEquals(bound, null)) return;
            bound.SessionReset -= OnSessionReset;
            bound.SectorChanged -= OnSectorChanged;
            bound = null;
        }

        void OnSessionReset()
        {
            player.ResetApproach();
        }

        void OnSectorChanged(int _)
        {
            // Смена сектора начинает новый подход: состояние предупреждения сбрасывается.
            player.ResetApproach();
        }
    }
}
