/*
 * Puts the model's cue on screen as a Unity component. It spawns itself after scene load if none
 * exists, and Awake builds its own overlay canvas with one centred label near the top. Each frame
 * it finds the network bootstrap and its player session, ticks the model while a place name is
 * pending, and shows or hides the label from VisibleText. Session change events drive Observe, and
 * skip reasons go to the Unity log.
 */
using ALRALOR.Network;
using ALRALOR.Network.Session;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    [DisallowMultipleComponent]
    public sealed class UndockHeadingCueView : MonoBehaviour
    {
        [Tooltip("Сетевой bootstrap — источник session-стора и мира. Если пусто — ищется в сцене.")]
        [SerializeField] private NetworkBootstrap networkBootstrap;
        [Tooltip("Палитра HUD (канон chase v2). Если пусто — грузится из Resources.")]
        [SerializeField] private HudPalette palette;
        [Tooltip("Гарнитура строки. Если пусто — IBM Plex Mono HUD из Resources/HudTypography.")]
        [SerializeField] private TMPro.TMP_FontAsset labelFont;
        [Tooltip("Кегль, px в 1080p-пространстве CanvasScaler.")]
        [SerializeField] private float fontSize = 28f;
        [Tooltip("Отступ от верха экрана, px (1080p): ниже компаса и слота панели ворот.")]
        [SerializeField] private float topOffsetPx = 240f;
        [Tooltip("Порядок сортировки собственного оверлей-канваса.")]
        [SerializeField] private int sortingOrder = 97;

        /// <summary>
        /// The model is reset every time a session is wired or unwired, so its state never carries
        /// from one session to the next.
        /// </summary>
        private readonly UndockHeadingCueModel model = new UndockHeadingCueModel();
        private PlayerSessionStore session;
        private TMPro.TextMeshProUGUI label;
        /// <summary>
        /// Set only when the palette was created in memory here, so OnDestroy destroys that
        /// instance and never a loaded asset.
        /// </summary>
        private bool ownsFallbackPalette;
        /// <summary>
        /// While no bootstrap is known, the scene is searched at most once per half second instead
        /// of every frame.
        /// </summary>
        private const double BootstrapSearchIntervalSeconds = 0.5;
        private double nextBootstrapSearchAt;

        /// <summary>
        /// Creates one instance after scene load when none is already placed in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoSpawn()
        {
            if (FindFirstObjectByType<UndockHeadingCueView>() != null)
                return;
            var go = new GameObject("UndockHeadingCue");
            go.AddComponent<UndockHeadingCueView>();
        }

        private void Awake()
        {
            if (Application.isPlaying)
                DontDestroyOnLoad(gameObject);

            // Its own overlay canvas lets sortingOrder set the cue's layering apart from other HUD
            // canvases.
            var canvasGo = new GameObject("UndockHeadingCueCanvas", typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            HudCanvasScaling.Apply(canvasGo.AddComponent<CanvasScaler>());

            var labelGo = new GameObject("UndockHeadingCueLabel", typeof(RectTransform));
            labelGo.transform.SetParent(canvasGo.transform, false);
            var rt = (RectTransform)labelGo.transform;
            // Top-centre anchor and pivot make topOffsetPx a distance down from the top edge,
            // inside a 1400 by 44 box.
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -topOffsetPx);
            rt.sizeDelta = new Vector2(1400f, 44f);

            label = labelGo.AddComponent<TMPro.TextMeshProUGUI>();
            var font = labelFont != null ? labelFont : HudTypography.LoadMono(this);
            if (font != null)
                label.font = font;
            label.fontSize = fontSize;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            // Not a raycast target, so the label never blocks clicks under it.
            label.raycastTarget = false;
            label.text = string.Empty;
            ResolveColor();
            // Hidden until the model has text to show.
            label.enabled = false;
        }

        private void Update()
        {
            EnsureWired();
            // The model is ticked only while it waits for a place name; otherwise its state
            // changes only through session events.
            if (model.IsAwaitingPlace)
            {
                model.Tick(
                    session,
                    networkBootstrap != null ? networkBootstrap.RenderStore : null,
                    Time.unscaledTimeAsDouble);
                // Logs a timeout raised by Tick in the same frame.
                LogSkipReason();
            }
            var visible = model.VisibleText(Time.unscaledTimeAsDouble);
            if (label == null)
                return;
            if (visible == null)
            {
                if (label.enabled) label.enabled = false;
                return;
            }
            // The text and enabled state are set only when they change, not on every frame.
            if (label.text != visible)
                label.text = visible;
            if (!label.enabled) label.enabled = true;
        }

        private void OnDestroy()
        {
            Unwire();
            if (ownsFallbackPalette && palette != null)
            {
                Destroy(palette);
                palette = null;
                ownsFallbackPalette = false;
            }
        }

        private void EnsureWired()
        {
            // If the bootstrap is gone or now holds a different session, this unsubscribes and
            // resets before wiring again.
            if (session != null &&
                (networkBootstrap == null || networkBootstrap.PlayerSession != session))
                Unwire();

            if (session != null)
                return;

            if (networkBootstrap == null)
            {
                var now = Time.unscaledTimeAsDouble;
                if (now < nextBootstrapSearchAt)
                    return;
                nextBootstrapSearchAt = now + BootstrapSearchIntervalSeconds;
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            }
            if (networkBootstrap == null)
                return;

            var candidate = networkBootstrap.PlayerSession;
            if (candidate == null)
                return;

            // Resets, subscribes, and then observes at once, so the current state becomes the
            // baseline without waiting for the next change event.
            session = candidate;
            model.Reset();
            session.Changed += OnSessionChanged;
            OnSessionChanged();
        }

        private void Unwire()
        {
            if (session != null)
                session.Changed -= OnSessionChanged;
            session = null;
            model.Reset();
        }

        private void OnSessionChanged()
        {
            // A missing render store is passed as null; the text helper then returns empty for any
            // place that needs gate snapshots.
            model.Observe(
                session,
                networkBootstrap != null ? networkBootstrap.RenderStore : null,
                Time.unscaledTimeAsDouble);
            LogSkipReason();
        }

        private void LogSkipReason()
        {
            var reason = model.TakeSkipReason();
            if (reason != null)
                Debug.Log("[UndockHeadingCue] " + reason, this);
        }

        /// <summary>
        /// The palette comes from the inspector first, then the "HudPalette" resource, and last a
        /// new default instance that this component owns.
        /// </summary>
        private void ResolveColor()
        {
            if (palette == null)
                palette = Resources.Load<HudPalette>("HudPalette");
            if (palette == null)
            {
                palette = ScriptableObject.CreateInstance<HudPalette>();
                ownsFallbackPalette = true;
            }
            if (label != null)
                label.color = palette.Amber;
        }
    }
}
