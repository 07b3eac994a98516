/*
 * Shows one line of tier-two HUD text near the top of the screen, fed by player action events,
 * plain-sky gate warnings and the F2 systems readout. Awake builds an overlay canvas with a hidden
 * label and subscribes to the shared action hub and the gate event; OnDestroy unsubscribes from
 * both. Each Update finds the bootstrap, resets both models when the local control context
 * changes, and installs a systems row of priority 1 or less as the persistent stage. It then
 * copies the model's visible text and colour onto the label. The event handlers pass a docked flag
 * from the session store, and the model drops input while docked.
 */
using UnityEngine;
using TMPro;

namespace ALRALOR.HUD
{
    using Game;
    using Network;
    using Network.F2;
    using Network.Project;
    using Network.Session;
    using Network.Signals;

    /// <summary>
    /// Blocker-first tier-two HUD band. Blocker systems always hold the practical
    /// stage lane; an ordinary ordered user event or cursor retirement may overlay
    /// briefly only when the whole preferred queue fits now. A 1080-reference band
    /// between the mode plaque and compass holds at most one human short-line; existing
    /// stages may hold longer without history.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ActionEventStripView : MonoBehaviour
    {
        /// <summary>
        /// Throttles scene searches for a NetworkBootstrap when none is assigned, so a missing
        /// bootstrap costs at most one FindFirstObjectByType every half second.
        /// </summary>
        private const double BootstrapSearchIntervalSeconds = 0.5;

        [Tooltip("Сетевой bootstrap — источник session-стора (место игрока, имена проектов). Если пусто — ищется в сцене.")]
        [SerializeField] private NetworkBootstrap networkBootstrap;
        [Tooltip("Кегль, px в 1080p-пространстве CanvasScaler.")]
        [SerializeField] private float fontSize = 24f;
        [Tooltip("Отступ от верха экрана, px (1080p): ниже надписи после отлёта (240 + 44 px).")]
        [SerializeField] private float topOffsetPx = 292f;
        [Tooltip("Порядок сортировки собственного оверлей-канваса.")]
        [SerializeField] private int sortingOrder = 97;
        [Tooltip("Палитра HUD (канон chase v2). Если пусто — грузится из Resources.")]
        [SerializeField] private HudPalette palette;

        private readonly ActionEventStripModel model = new ActionEventStripModel();
        private readonly Hud22SystemsModel systems = new Hud22SystemsModel();
        /// <summary>
        /// Last seen control-context key; any change means a different session, ship or version and
        /// resets both models.
        /// </summary>
        private string hudContext;
        /// <summary>
        /// Blocker state from the previous frame, used to clear stages on the frame the blocker
        /// goes away.
        /// </summary>
        private bool hadBlocker;
        private TextMeshProUGUI label;
        private IPlayerActionEventSource source;
        /// <summary>
        /// True only when ResolveColor created the palette itself, so OnDestroy destroys that
        /// instance and never an assigned or loaded asset.
        /// </summary>
        private bool ownsFallbackPalette;
        private double nextBootstrapSearchAt;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AutoSpawn()
        {
            // Runs once after the first scene loads and skips spawning if any instance already
            // exists; DontDestroyOnLoad in Awake keeps the spawned one across later scenes.
            if (Object.FindFirstObjectByType<ActionEventStripView>() != null)
            {
                return;
            }
            new GameObject("ActionEventStrip").AddComponent<ActionEventStripView>();
        }

        private void Awake()
        {
            // DontDestroyOnLoad is only called in play mode.
            if (Application.isPlaying)
            {
                DontDestroyOnLoad(gameObject);
            }
            var canvasObject = new GameObject("ActionEventStripCanvas", typeof(RectTransform));
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = canvasObject.AddComponent<UnityEngine.UI.CanvasScaler>();
            HudCanvasScaling.Apply(scaler);
            var labelObject = new GameObject("ActionEventStripLabel", typeof(RectTransform));
            labelObject.transform.SetParent(canvasObject.transform, false);
            var rect = (RectTransform)labelObject.transform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // Anchors and pivot sit at top centre, so the negative offset puts the label's top
            // edge topOffsetPx below the screen top in 1080p reference units; the default 292
            // gives 292 px.
            rect.anchoredPosition = new Vector2(0f, -topOffsetPx);
            rect.sizeDelta = new Vector2(1400f, 40f);
            label = labelObject.AddComponent<TextMeshProUGUI>();
            var mono = HudTypography.LoadMono(this);
            if (mono != null)
            {
                label.font = mono;
            }
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.text = string.Empty;
            ResolveColor();
            // Starts hidden; Update enables it only when the model has visible text.
            label.enabled = false;
            // The hub reference is stored so OnDestroy unsubscribes from the same source.
            source = PlayerActionEventHub.Shared;
            source.ActionOccurred += OnAction;
            GateWindowManager.PlainSkyGateOpened += OnPlainSkyGateOpened;
        }

        private void OnDestroy()
        {
            GateWindowManager.PlainSkyGateOpened -= OnPlainSkyGateOpened;
            if (source != null)
            {
                source.ActionOccurred -= OnAction;
            }
            source = null;
            if (ownsFallbackPalette && palette != null)
            {
                Destroy(palette);
                palette = null;
                ownsFallbackPalette = false;
            }
        }

        private void Update()
        {
            if (label == null)
            {
                return;
            }
            FindSession();
            if (networkBootstrap != null)
            {
                var control = networkBootstrap.LocalControlContext;
                // The null-conditional concatenation gives "::" when there is no control context,
                // which still differs from the initial null and so causes one reset on the first
                // frame.
                var context = control?.SessionGeneration + ":" + control?.ShipInstanceId + ":" + control?.Version;
                if (hudContext != context)
                {
                    hudContext = context;
                    model.Reset();
                    systems.Reset();
                }
                var read = networkBootstrap.F2Readout;
                systems.Update(read, Time.unscaledTimeAsDouble);
                // A blocker needs a Ready readout and a primary row of priority 1 or less; a
                // higher priority or a missing row leaves the lane free for events.
                var blocker = read.State == F2ReadoutState.Ready
                    && systems.PrimaryRow is { Priority: <= 1 };
                // Stages are cleared on the blocker-to-none edge and on every frame the readout is
                // not Ready, so attempts tied to a vanished source do not linger.
                if ((hadBlocker && !blocker) || read.State != F2ReadoutState.Ready)
                {
                    model.ClearStages();
                }
                hadBlocker = blocker;
                // Passing null when there is no blocker clears the persistent stage on that frame.
                model.SetPersistent(blocker ? systems.Primary : null);
            }
            var now = Time.unscaledTimeAsDouble;
            var text = model.VisibleText(now);
            // Hides the label when nothing is visible; here and below, values are only assigned
            // when they change.
            if (text == null)
            {
                if (label.enabled)
                {
                    label.enabled = false;
                }
                return;
            }
            if (label.text != text)
            {
                label.text = text;
            }
            if (palette != null)
            {
                // The Warn colour is used only when the visible text came from ObserveWarning;
                // otherwise the colour is Amber.
                var color = model.VisibleIsWarning(now) ? palette.Warn : palette.Amber;
                if (label.color != color)
                {
                    label.color = color;
                }
            }
            if (!label.enabled)
            {
                label.enabled = true;
            }
        }

        private void OnAction(PlayerActionEvent evt)
        {
            var session = FindSession();
            // The name lambda captures the session found at event time; an empty result makes the
            // model fall back to the generic project word.
            model.Observe(evt, Time.unscaledTimeAsDouble, IsDocked(session), id => ProjectName(session, id));
        }

        private void OnPlainSkyGateOpened(string message)
        {
            model.ObserveWarning(
                message,
                Time.unscaledTimeAsDouble,
                IsDocked(FindSession()));
        }

        private static bool IsDocked(PlayerSessionStore session)
        {
            // A null session counts as not docked, so events still show before the bootstrap is
            // found.
            return session != null && session.LocationState == LocationState.Docked;
        }

        private PlayerSessionStore FindSession()
        {
            if (networkBootstrap == null)
            {
                var now = Time.unscaledTimeAsDouble;
                // Returns null until the next search time; once a bootstrap is found, it is kept
                // and the search is skipped.
                if (now < nextBootstrapSearchAt)
                {
                    return null;
                }
                nextBootstrapSearchAt = now + BootstrapSearchIntervalSeconds;
                networkBootstrap = Object.FindFirstObjectByType<NetworkBootstrap>();
            }
            return networkBootstrap != null ? networkBootstrap.PlayerSession : null;
        }

        private string ProjectName(PlayerSessionStore session, int projectId)
        {
            if (session == null)
            {
                return string.Empty;
            }
            // Linear scan over the session's projects; an unknown id gives an empty string.
            foreach (var project in session.RestorationProjects)
            {
                if (project.ProjectId == projectId)
                {
                    return ProjectCardRow.DisplayName(project, session.WorldDirectory);
                }
            }
            return string.Empty;
        }

        /// <summary>Warm amber `HudPalette` binding; no per-user-setting colour choice.</summary>
        private void ResolveColor()
        {
            // Fallback order: the assigned palette, then the Resources asset named HudPalette,
            // then a new default instance owned by this component.
            if (palette == null)
            {
                palette = Resources.Load<HudPalette>("HudPalette");
            }
            if (palette == null)
            {
                palette = ScriptableObject.CreateInstance<HudPalette>();
                ownsFallbackPalette = true;
            }
            if (label != null)
            {
                label.color = palette.Amber;
            }
        }
    }
}
