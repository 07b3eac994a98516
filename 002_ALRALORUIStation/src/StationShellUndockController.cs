/*
 * Sends an undock request over the network whenever the sibling StationShellPresenter raises
 * UndockRequested, and tells the presenter when that attempt was not sent. OnEnable fills the
 * presenter and NetworkBootstrap references and subscribes; OnDisable and OnDestroy unsubscribe,
 * so the handler is attached only while the component is enabled. Each request carries the
 * presenter's current attempt id. SendUndock wraps the transport call together with the session's
 * station id in a RequestSentSignal.
 */
using System.Threading.Tasks;
using ALRALOR.Network;
using ALRALOR.Network.Session;
using ALRALOR.Network.Signals;
using UnityEngine;

namespace ALRALOR.UI.Station
{
    /// <summary>
    /// Сетевой адаптер кнопки отстыковки: отправляет запрос отстыковки по событию StationShellPresenter.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(StationShellPresenter))]
    public sealed class StationShellUndockController : MonoBehaviour
    {
        [Tooltip("Презентер новой оболочки станции.")]
        [SerializeField]
        private StationShellPresenter presenter;

        [Tooltip("Сетевой bootstrap, через который отправляется запрос отстыковки.")]
        [SerializeField]
        private NetworkBootstrap networkBootstrap;

        /// <summary>
        /// The presenter whose event currently holds the handler, kept apart from the serialized
        /// field so Unwire can detach from exactly that instance even if the field is reassigned.
        /// </summary>
        private StationShellPresenter wiredPresenter;

        private void OnEnable()
        {
            // Unity's overloaded null check also treats the editor's fake-null placeholder as null,
            // so a field that was never assigned is filled from the sibling component.
            if (presenter == null)
            {
                presenter = GetComponent<StationShellPresenter>();
            }
            if (networkBootstrap == null)
            {
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            }
            Wire();
        }

        private void OnDisable()
        {
            Unwire();
        }

        private void OnDestroy()
        {
            Unwire();
        }

        private void Wire()
        {
            // Makes repeated OnEnable calls idempotent, so the same handler is never added twice
            // to one presenter.
            if (ReferenceEquals(wiredPresenter, presenter))
            {
                return;
            }
            // Detaches from any earlier presenter before attaching to a different one.
            Unwire();
            if (presenter == null)
            {
                return;
            }
            wiredPresenter = presenter;
            wiredPresenter.UndockRequested += OnUndockRequested;
        }

        private void Unwire()
        {
            // Lets Unwire run from both OnDisable and OnDestroy; the second call finds null and
            // does nothing.
            if (wiredPresenter == null)
            {
                return;
            }
            wiredPresenter.UndockRequested -= OnUndockRequested;
            wiredPresenter = null;
        }

        /// <summary>
        /// Async void, so the whole body is guarded by try/catch; otherwise an exception from the
        /// send would escape to Unity's synchronization context instead of resetting the presenter.
        /// </summary>
        private async void OnUndockRequested()
        {
            // A local copy keeps the reply aimed at the presenter that raised the event, even if
            // the component is disabled during the await and wiredPresenter becomes null.
            StationShellPresenter activePresenter = wiredPresenter;
            if (activePresenter == null)
            {
                return;
            }
            ulong attemptId = activePresenter.UndockAttemptId;
            WebSocketTransport transport = networkBootstrap != null ? networkBootstrap.Transport : null;
            Debug.Log("[StationUndock] intent attempt=" + attemptId);
            try
            {
                // With no bootstrap or transport the && short-circuits to false, which takes the
                // same not-sent path as a refused send.
                bool sent = transport != null && await SendUndock(
                    transport.SendUndockRequest,
                    networkBootstrap != null ? networkBootstrap.PlayerSession : null,
                    PlayerActionEventHub.Shared);
                Debug.Log((sent ? "[StationUndock] send-accepted attempt="
                          : "[StationUndock] not-sent attempt=") + attemptId);
                // Unity's overloaded == also skips a presenter destroyed while the send was
                // awaited.
                if (!sent && activePresenter != null)
                {
                    activePresenter.NotifyUndockNotSent(attemptId);
                }
            }
            catch (System.Exception exc)
            {
                Debug.LogWarning("[StationUndock] send-failed attempt=" + attemptId + ": "
                                 + exc.GetType().Name + ": " + exc.Message);
                if (activePresenter != null)
                {
                    activePresenter.NotifyUndockNotSent(attemptId);
                }
            }
        }

        internal static Task<bool> SendUndock(
            System.Func<Task<bool>> send,
            PlayerSessionStore session,
            PlayerActionEventHub hub)
        {
            // A missing session, or one without a station, sends station id 0.
            return RequestSentSignal.Send(
                send,
                hub,
                PlayerActionEvent.UndockRequested(session?.StationIdOrZero ?? 0u));
        }
    }
}
