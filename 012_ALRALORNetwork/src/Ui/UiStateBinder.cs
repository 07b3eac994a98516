/*
 * Keeps at most one handler subscribed to a PlayerSessionStore's Changed event, swapping it when
 * the store or handler changes and counting each subscribe and unsubscribe.
 */
using ALRALOR.Network.Session;
using System;

namespace ALRALOR.Network.Ui
{
    public sealed class UiStateBinder : IDisposable
    {
        private PlayerSessionStore source;
        private Action onChanged;

        public bool IsWired => source != null;

        public int WireCount { get; private set; }

        public int UnwireCount { get; private set; }

        public void EnsureWired(PlayerSessionStore store, Action handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));
            // A null store leaves any current subscription in place.
            if (store == null)
                return;

            // The same store with an equal delegate is already subscribed, so this skip prevents a
            // double subscription.
            if (ReferenceEquals(source, store) && Equals(onChanged, handler))
                return;

            // Detaches from the previous store first so that store stops calling the old handler.
            Unwire();
            source = store;
            onChanged = handler;
            store.Changed += handler;
            WireCount++;
        }

        public void Unwire()
        {
            if (source == null)
                return;

            if (onChanged != null)
                source.Changed -= onChanged;
            source = null;
            onChanged = null;
            UnwireCount++;
        }

        public void Dispose() => Unwire();
    }
}
