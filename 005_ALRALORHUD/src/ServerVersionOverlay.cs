/*
 * Shows a hidden panel with a message once the NetworkBootstrap reports an incompatible server
 * version. Awake resolves the bootstrap and hides the panel; OnEnable and OnDisable pair Subscribe
 * with Unsubscribe, and a flag keeps the handler from being attached twice. Subscribe also replays
 * the current incompatible state, so an overlay that comes up late still shows the message.
 */
using ALRALOR.Network;
using UnityEngine;
using TMPro;

namespace ALRALOR.HUD
{
    // Overlay «сервер несовместим»: подписывается на NetworkBootstrap.ServerVersionIncompatibleRaised
    // и показывает панель. Панель hidden by default: до события инкомпатибельности и при совместимой
    // версии экран не меняется.
    [DisallowMultipleComponent]
    public sealed class ServerVersionOverlay : MonoBehaviour
    {
        [SerializeField] [Tooltip("Корень панели-оверлея; скрыт, пока версия совместима.")]
        private GameObject panelRoot;

        [SerializeField] [Tooltip("Текст сообщения игроку (TextMeshPro).")]
        private TMP_Text messageText;

        [SerializeField] [Tooltip("NetworkBootstrap; пусто ⇒ поиск в сцене (он там один).")]
        private NetworkBootstrap networkBootstrap;

        /// <summary>
        /// True while ShowIncompatible is attached; it guards against double subscription when both
        /// OnEnable and Internal_ConfigureForTests call Subscribe.
        /// </summary>
        private bool subscribed;

        private void Awake()
        {
            if (networkBootstrap == null)
            {
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            }

            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }
        }

        private void OnEnable()
        {
            Subscribe();
        }

        private void OnDisable()
        {
            Unsubscribe();
        }

        private void Subscribe()
        {
            // Without a bootstrap nothing is attached, and only a later Subscribe call with one
            // assigned can attach.
            if (networkBootstrap == null || subscribed)
            {
                return;
            }

            networkBootstrap.ServerVersionIncompatibleRaised += ShowIncompatible;
            subscribed = true;
            // К моменту подписки сессия может уже быть несовместимой (оверлей зажёгся позже —
            // перезагрузка сцены, включение компонента): показываем по текущему состоянию.
            if (networkBootstrap.ServerVersionIncompatible)
            {
                ShowIncompatible(networkBootstrap.ServerVersionIncompatibleMessage);
            }
        }

        private void Unsubscribe()
        {
            if (networkBootstrap != null && subscribed)
            {
                networkBootstrap.ServerVersionIncompatibleRaised -= ShowIncompatible;
            }

            // Cleared even when the bootstrap is gone, so the next Subscribe can attach again.
            subscribed = false;
        }

        /// <summary>
        /// Sets the text before showing the panel. If either reference is missing, the part that is
        /// present is still applied and the message goes to the log. Nothing here hides the panel
        /// again.
        /// </summary>
        private void ShowIncompatible(string message)
        {
            if (messageText != null)
            {
                messageText.text = message;
            }

            if (panelRoot != null)
            {
                panelRoot.SetActive(true);
            }

            if (panelRoot == null || messageText == null)
            {
                Debug.LogWarning(
                    "[ServerVersionOverlay] " + message + " (панель/текст не заданы в сцене)", this);
            }
        }

        // Тест/интеграция (без рефлексии EditMode): привязать bootstrap вручную и подписаться.
        internal void Internal_ConfigureForTests(
            NetworkBootstrap nb, GameObject panel, TMP_Text text)
        {
            // References are replaced and the panel is hidden before Subscribe, so an
            // already-incompatible bootstrap shows the message right away.
            networkBootstrap = nb;
            panelRoot = panel;
            messageText = text;
            if (panelRoot != null)
            {
                panelRoot.SetActive(false);
            }

            Subscribe();
        }
    }
}
