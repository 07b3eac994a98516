/*
 * Creates the panel's invisible touch targets once and wires each tap to a command on the tuner
 * channel. Pointer feedback components on the previous, next and heart targets call
 * RenderInteractive whenever their hover or press state changes. Each tap handler checks for a
 * channel, so taps do nothing until one is attached. OnDestroy detaches the named tap handlers and
 * the feedback subscriptions.
 */
using ALRALOR.Input;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    public sealed partial class U2TunerPanelController
    {
        /// <summary>
        /// Stretched over the whole panel. No tap handler is attached to it here.
        /// </summary>
        private TouchTapTarget panelZone;
        private TouchTapTarget heartTap;
        private TouchTapTarget prevTap;
        private TouchTapTarget nextTap;
        private TouchTapTarget volumeIconTap;
        /// <summary>
        /// The target at index i sets volume level i + 1.
        /// </summary>
        private readonly TouchTapTarget[] segmentTaps = new TouchTapTarget[10];
        private RadioPointerFeedback prevFeedback;
        private RadioPointerFeedback nextFeedback;
        private RadioPointerFeedback heartFeedback;

        internal void Internal_EnsureTouchTargets()
        {
            // Awake, OnEnable and InstallHud22 all call this method, and this check makes every
            // call after the first a no-op.
            if (panelZone != null) return;
            var root = (RectTransform)transform;
            panelZone = TouchTarget("RadioPanelZone", root);
            Stretch((RectTransform)panelZone.transform);
            heartTap = TouchTarget("LikeTap", root);
            heartTap.Tapped += OnHeartTapped;
            prevTap = TouchTarget("PrevStationTap", root);
            prevTap.Tapped += OnPrevTapped;
            nextTap = TouchTarget("NextStationTap", root);
            nextTap.Tapped += OnNextTapped;
            volumeIconTap = TouchTarget("VolumeIconTap", root);
            volumeIconTap.Tapped += OnVolumeIconTapped;
            for (var i = 0; i < 10; i++)
            {
                // A per-iteration copy is needed because a for-loop variable is shared across
                // iterations. Capturing i directly would make every lambda see 10. Segment 0 sets
                // level 1, and segment 9 sets level 10.
                var level = i + 1;
                var target = TouchTarget("VolumeSegmentTap" + i, root);
                target.Tapped += () => { if (channel != null) channel.SetVolumeLevel(level); };
                segmentTaps[i] = target;
            }
            prevFeedback = Feedback(prevTap);
            nextFeedback = Feedback(nextTap);
            heartFeedback = Feedback(heartTap);
        }

        /// <summary>
        /// Adds hover and press tracking to a tap target. Every change repaints the arrows and the
        /// heart through RenderInteractive.
        /// </summary>
        private RadioPointerFeedback Feedback(TouchTapTarget tap)
        {
            var feedback = tap.gameObject.AddComponent<RadioPointerFeedback>();
            feedback.Changed += RenderInteractive;
            return feedback;
        }

        /// <summary>
        /// The anchors and pivot sit at the parent's top-left. A transparent Image gives the object
        /// a Graphic that UI raycasts can hit while nothing is drawn; SetArrowTarget toggles that
        /// Graphic's raycastTarget.
        /// </summary>
        private static TouchTapTarget TouchTarget(string name, RectTransform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            go.AddComponent<Image>().color = Color.clear;
            return go.AddComponent<TouchTapTarget>();
        }

        private void OnHeartTapped() { if (channel != null) channel.ToggleLike(); }
        private void OnPrevTapped() { if (channel != null) channel.PreviousStation(); }
        private void OnNextTapped() { if (channel != null) channel.NextStation(); }
        private void OnVolumeIconTapped() { if (channel != null) channel.ToggleMute(); }

        private void OnDestroy()
        {
            if (heartTap != null) heartTap.Tapped -= OnHeartTapped;
            if (prevTap != null) prevTap.Tapped -= OnPrevTapped;
            if (nextTap != null) nextTap.Tapped -= OnNextTapped;
            if (volumeIconTap != null) volumeIconTap.Tapped -= OnVolumeIconTapped;
            foreach (var feedback in new[] { prevFeedback, nextFeedback, heartFeedback })
                if (feedback != null) feedback.Changed -= RenderInteractive;
        }
    }
}
