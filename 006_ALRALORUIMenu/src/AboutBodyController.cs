/*
 * Wires the ABOUT body: puts the version text into the optional AboutVersion label and makes the
 * required AboutCreditsItem node activatable, forwarding each activation to CreditsRequested.
 * Dispose releases that activation, and later calls return early.
 */
using System;
using UnityEngine.UIElements;

namespace ALRALOR.UI.Menu
{
    /// <summary>
    /// Тело экрана ABOUT: версия сборки и ссылка на CREDITS, которая поднимает
    /// <see cref="CreditsRequested"/>.
    /// </summary>
    public sealed class AboutBodyController : IDisposable
    {
        readonly IDisposable creditsActivation;
        bool released;

        public event Action CreditsRequested;

        public AboutBodyController(VisualElement body, string version)
        {
            if (body == null) throw new ArgumentNullException(nameof(body));
            var versionLabel = body.Q<Label>("AboutVersion");
            if (versionLabel != null) versionLabel.text = version ?? string.Empty;
            // A missing credits node throws InvalidOperationException and stops construction,
            // while a missing version label is simply skipped.
            var credits = body.Q<VisualElement>("AboutCreditsItem")
                ?? throw new InvalidOperationException("Экран ABOUT: нет узла 'AboutCreditsItem'.");
            creditsActivation = MenuActivation.MakeActivatable(credits, () => CreditsRequested?.Invoke());
        }

        public void Dispose()
        {
            // The released flag turns every Dispose after the first into a no-op, so the credits
            // activation is disposed at most once.
            if (released) return;
            released = true;
            creditsActivation.Dispose();
        }
    }
}
