/*
 * Connects the panel to a TunerChannel and keeps that connection consistent across Unity's
 * lifecycle. The subscribed flag ensures DisplayChanged is attached at most once and detached only
 * when attached. Awake, and Update while no channel is known, search the scene for a channel.
 * OnEnable subscribes, listens for cursor changes and requests a refresh. Update also advances
 * speech timing every frame.
 */
using ALRALOR.Input;
using ALRALOR.Tuner;
using UnityEngine;
using System;

namespace ALRALOR.HUD
{
    public sealed partial class U2TunerPanelController : MonoBehaviour
    {
        public void SetChannel(TunerChannel value)
        {
            // Detaches from the old channel first so it stops driving this panel.
            Unsubscribe();
            channel = value;
            Subscribe();
        }

        private void Awake()
        {
            Internal_EnsureTouchTargets();
            if (channel == null) channel = UnityEngine.Object.FindFirstObjectByType<TunerChannel>();
        }

        private void OnEnable()
        {
            Internal_EnsureTouchTargets();
            Subscribe();
            TouchInputHub.CursorPointerChanged += OnCursorPointerChanged;
            if (channel != null) channel.RequestDisplayRefresh();
        }

        private void OnDisable()
        {
            TouchInputHub.CursorPointerChanged -= OnCursorPointerChanged;
            Unsubscribe();
        }

        private void OnCursorPointerChanged(bool active)
        {
            // Only the cursor turning inactive matters: hover and press states are cleared so no
            // arrow or heart stays highlighted.
            if (active) return;
            foreach (var feedback in new[] { prevFeedback, nextFeedback, heartFeedback })
                if (feedback != null) feedback.Clear();
        }

        private void Update()
        {
            // Unscaled time keeps karaoke scrolling running when the time scale is paused.
            AdvanceSpeech(Time.unscaledDeltaTime);
            if (channel != null) return;
            var found = UnityEngine.Object.FindFirstObjectByType<TunerChannel>();
            if (found == null) return;
            // If an earlier channel was destroyed while subscribed, the flag would still read true
            // and block the new subscription, so it is reset first.
            subscribed = false;
            channel = found;
            Subscribe();
            channel.RequestDisplayRefresh();
        }

        private void Subscribe()
        {
            if (channel == null || subscribed) return;
            channel.DisplayChanged += OnDisplayChanged;
            subscribed = true;
        }

        private void Unsubscribe()
        {
            if (channel == null || !subscribed) return;
            channel.DisplayChanged -= OnDisplayChanged;
            subscribed = false;
        }
    }
}
