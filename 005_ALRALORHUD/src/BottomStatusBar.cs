/*
 * Drives the bottom HUD strip: a flight-assist indicator (coloured square, state word and a "[F]"
 * key hint), an overload readout in g, a fuel readout and a local light-speed label. The pilot
 * controller, prediction engine and network bootstrap are found lazily in the scene, because the
 * ship spawns at runtime. Flight-assist state is cached from the pilot's events and repainted
 * every frame. Overload is refreshed every 0.1 s of unscaled time and smoothed through
 * GForceDisplay. Fuel is redrawn only when the network readout's revision changes.
 */
using TMPro;
using ALRALOR.Input;
using ALRALOR.Network;
using ALRALOR.Network.F2;
using ALRALOR.Physics;
using ALRALOR.Physics.Prediction;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Only one instance is allowed per GameObject. Every widget reference may be left unassigned,
    /// and each render step skips any widget that is null.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BottomStatusBar : MonoBehaviour
    {
        [Header("Ассистент [F]")]
        [Tooltip("Квадрат-индикатор состояния FA (Image, красится по состоянию ВКЛ/ВЫКЛ/СБОЙ). Опционален.")]
        [SerializeField] private Image faSquare;
        [Tooltip("TMP со словом состояния FA (ВКЛ/ВЫКЛ/СБОЙ).")]
        [SerializeField] private TMP_Text faStateText;
        /// <summary>
        /// This can stay null in the scene. Awake searches once, and Refresh keeps searching each
        /// frame until a subscription succeeds.
        /// </summary>
        [Tooltip("Источник FA-намерения (PilotInputController). Если null — Awake/Update ищет в сцене (корабль спавнится в рантайме).")]
        [SerializeField] private PilotInputController pilot;

        [Header("Перегрузка")]
        [Tooltip("TMP со значением перегрузки (g).")]
        [SerializeField] private TMP_Text overloadText;

        [Header("Топливо")]
        [Tooltip("TMP с числовым значением топлива (mock «4.2 т»).")]
        [SerializeField] private TMP_Text fuelText;

        [Header("Локальная скорость света")]
        [Tooltip("TMP со значением c′ («c′ 5000 m/s» в стартовом мире, §10.4).")]
        [SerializeField] private TMP_Text lightSpeedText;

        [Tooltip("Цвет FA ВКЛ (зелёный из палитры).")]
        [SerializeField] private Color faOnColor = new Color(0.48f, 0.67f, 0.32f); // #7AAB52
        [Tooltip("Цвет FA ВЫКЛ (янтарный из палитры).")]
        [SerializeField] private Color faOffColor = new Color32(255, 170, 51, 255); // #FFAA33
        [Tooltip("Цвет FA СБОЙ (красный пульсирующий из палитры).")]
        [SerializeField] private Color faErrColor = new Color(0.82f, 0.23f, 0.17f);

        /// <summary>
        /// OverloadColor picks among these three colours using the ratio of current g to the crew
        /// limit.
        /// </summary>
        [Tooltip("Цвет значения < 75% лимита (обычный янтарь).")]
        [SerializeField] private Color overloadNormalColor = new Color32(255, 170, 51, 255); // #FFAA33
        [Tooltip("Цвет значения >= 75% лимита (янтарный акцент).")]
        [SerializeField] private Color overloadWarnColor = new Color32(255, 170, 51, 255); // #FFAA33
        [Tooltip("Цвет значения >= 100% лимита (красный акцент).")]
        [SerializeField] private Color overloadCritColor = new Color(0.82f, 0.23f, 0.17f);

        /// <summary>
        /// This starts as ON only until SubscribeFa copies the pilot's real state.
        /// </summary>
        private bool faOn = true;
        private bool faErr;
        /// <summary>
        /// This guards against attaching the pilot handlers twice. While it is false, Refresh
        /// retries the lookup and subscription every frame.
        /// </summary>
        private bool faSubscribed;

        /// <summary>
        /// Positive infinity means no crew limit is known. It makes g / limit equal 0, so the
        /// normal colour is used.
        /// </summary>
        private float crewGLimit = float.PositiveInfinity;
        private float currentG;
        private const float GRefreshIntervalS = 0.1f;
        private float gRefreshTimer;

        /// <summary>
        /// The engine is taken from pilot.Predictor on first use. SetPilot clears it so the next
        /// refresh reads from the new pilot.
        /// </summary>
        private PredictionEngine predictionEngine;

        public const string FaKeyMark = "[F]";
        private const float FaKeyGap = 8f;
        private TMP_Text faKeyText;
        private TouchTapTarget assistTap;
        /// <summary>
        /// Set once the tap handler is attached, so WireAssistTap cannot add it twice. OnDisable
        /// clears it so the handler is re-added on the next enable.
        /// </summary>
        private bool assistTapWired;

        private NetworkBootstrap fuelNetwork;
        /// <summary>
        /// The first RenderFuel call flips this and stores the fuel text's original colour and
        /// title. They are restored whenever the readout is in the Legacy state.
        /// </summary>
        private bool fuelTextBound;
        private string legacyFuelTitle;
        private TMP_Text fuelTitle;
        private Image fuelFill;

        private Image fuelIcon;
        private Image fuelHose;
        private Image fuelNozzle;
        private Color legacyFuelColor;
        /// <summary>
        /// Holds the last drawn readout revision. -1 means nothing has been drawn yet, so the next
        /// readout is redrawn.
        /// </summary>
        private int fuelRevision = -1;
        private bool faTouchMode;
        private FaDisplayState faDisplay = FaDisplayState.On;

        /// <summary>
        /// Handlers are detached from the old pilot before the swap, so its events can no longer
        /// repaint this bar. The overload timer restarts, and subscription to the new controller
        /// happens at once.
        /// </summary>
        public void SetPilot(PilotInputController controller)
        {
            UnsubscribeFa();
            pilot = controller;
            predictionEngine = null;
            gRefreshTimer = 0f;
            SubscribeFa();
        }

        /// <summary>
        /// Treats the fuel text's world corners as screen pixels: corner 0 is bottom-left, 1 is
        /// top-left and 2 is top-right. Y is flipped from the screen height and raised by 100,
        /// width is at least 170, and height is fixed at 58. Example: with a top edge at y = 120 on
        /// a 1080-pixel screen, rect.y = 1080 − 120 − 100 = 860.
        /// </summary>
        public bool TryEnergyScreenRect(out Rect rect)
        {
            rect = default;
            if (fuelText == null)
            {
                return false;
            }

            Vector3[] workerCorners = new Vector3[4];
            fuelText.rectTransform.GetWorldCorners(workerCorners);
            rect = new Rect(workerCorners[0].x, Screen.height - workerCorners[1].y - 100f, Mathf.Max(170f, workerCorners[2].x - workerCorners[1].x), 58f);
            return true;
        }

        private void Awake()
        {
            // Корабль спавнится в рантайме — ленивый поиск.
            if (pilot == null)
            {
                pilot = FindFirstObjectByType<PilotInputController>();
            }

            // Shows dash placeholders before any pilot or network data exists.
            RenderStatic();
        }

        private void OnEnable()
        {
            // Passing true bypasses both the 0.1 s throttle and the smoothing, so the bar shows
            // the current g as soon as it is enabled.
            Refresh(true);
            WireAssistTap();
            // The event only reports later changes, so the current hint mode is applied
            // immediately after subscribing.
            TouchInputHub.HintModeChanged += ApplyHintMode;
            ApplyHintMode(TouchInputHub.HintMode);
        }

        private void OnDisable()
        {
            // Refresh resubscribes on the next enable, because faSubscribed is now false.
            UnsubscribeFa();
            if (assistTap != null)
            {
                assistTap.Tapped -= OnAssistTapped;
            }

            assistTapWired = false;
            TouchInputHub.HintModeChanged -= ApplyHintMode;
        }

        internal TMP_Text Internal_FaKeyText => faKeyText;
        internal TMP_Text Internal_FaStateText => faStateText;

        internal void Internal_ApplyHintMode(InputHintMode mode) => ApplyHintMode(mode);

        /// <summary>
        /// The key label is visible only in Keys hint mode. It is created on first use, and
        /// SetActive is called only when visibility actually changes.
        /// </summary>
        private void ApplyHintMode(InputHintMode mode)
        {
            EnsureFaKeyText();
            if (faKeyText == null)
            {
                return;
            }

            bool show = mode == InputHintMode.Keys;
            if (faKeyText.gameObject.activeSelf != show)
            {
                faKeyText.gameObject.SetActive(show);
            }
        }

        /// <summary>
        /// Creates the key label as a sibling of the state text under the same parent, copying its
        /// anchors, font and size. The colour comes from a sibling named "Title", falling back to
        /// faOffColor. If the label already exists, it is only re-laid out.
        /// </summary>
        private void EnsureFaKeyText()
        {
            if (faKeyText != null)
            {
                LayoutFaKeyText();
                return;
            }

            if (faStateText == null || faStateText.transform.parent == null)
            {
                return;
            }

            Transform panelTransform = faStateText.transform.parent;
            RectTransform stateRect = faStateText.rectTransform;

            GameObject keyObject = new GameObject("FaKey", typeof(RectTransform));
            RectTransform keyRect = (RectTransform)keyObject.transform;
            keyRect.SetParent(panelTransform, false);
            keyRect.anchorMin = stateRect.anchorMin;
            keyRect.anchorMax = stateRect.anchorMax;
            keyRect.pivot = new Vector2(0f, stateRect.pivot.y);
            keyRect.sizeDelta = new Vector2(40f, stateRect.sizeDelta.y);
            var keyTmp = keyObject.AddComponent<TextMeshProUGUI>();
            keyTmp.font = faStateText.font;
            keyTmp.fontSize = faStateText.fontSize;
            Transform titleTransform = panelTransform.Find("Title");
            var titleTmp = titleTransform != null ? titleTransform.GetComponent<TMP_Text>() : null;
            keyTmp.color = titleTmp != null ? titleTmp.color : faOffColor;
            keyTmp.alignment = TextAlignmentOptions.Left;
            keyTmp.enableWordWrapping = false;
            keyTmp.overflowMode = TextOverflowModes.Overflow;
            keyTmp.raycastTarget = false;
            keyTmp.text = FaKeyMark;
            faKeyText = keyTmp;
            LayoutFaKeyText();
        }

        // Метка клавиши ставится за самым широким словом состояния, чтобы не прыгать при смене слова.
        internal void LayoutFaKeyText()
        {
            if (faKeyText == null || faStateText == null)
            {
                return;
            }

            RectTransform stateRect = faStateText.rectTransform;
            float widestWord = 0f;
            // Measures all four possible state words with the state text's own settings, so the
            // key position depends on the widest one rather than the word currently shown.
            foreach (FaVisual visual in new[] { FaVisual.On, FaVisual.Off, FaVisual.Pending, FaVisual.Err })
            {
                widestWord = Mathf.Max(widestWord, faStateText.GetPreferredValues(StateWord(visual)).x);
            }

            // The left edge in anchored coordinates is x − pivot × width. For non-left alignment,
            // the word is treated as centred. Example: x = 100, pivot 0.5, width 80 and widest
            // word 30 give left = 60 and wordEnd = 60 + 55 = 115, so the key sits at 123.
            float stateLeft = stateRect.anchoredPosition.x - stateRect.pivot.x * stateRect.sizeDelta.x;
            float wordEnd = faStateText.horizontalAlignment == HorizontalAlignmentOptions.Left
                ? stateLeft + widestWord
                : stateLeft + 0.5f * (stateRect.sizeDelta.x + widestWord);
            RectTransform keyRect = faKeyText.rectTransform;
            keyRect.anchorMin = stateRect.anchorMin;
            keyRect.anchorMax = stateRect.anchorMax;
            keyRect.pivot = new Vector2(0f, stateRect.pivot.y);
            keyRect.anchoredPosition = new Vector2(wordEnd + FaKeyGap, stateRect.anchoredPosition.y);
            keyRect.sizeDelta = new Vector2(keyRect.sizeDelta.x, stateRect.sizeDelta.y);
            faKeyText.font = faStateText.font;
            faKeyText.fontSize = faStateText.fontSize;
        }

        /// <summary>
        /// Any value other than the first three, including Err, maps to "ERR".
        /// </summary>
        internal static string StateWord(FaVisual visual) => visual switch
        {
            FaVisual.On => "ON",
            FaVisual.Off => "OFF",
            FaVisual.Pending => "WAIT",
            _ => "ERR",
        };

        internal TouchTapTarget Internal_AssistTap => assistTap;

        /// <summary>
        /// Fails when there is no tap target, when it is inactive, or when it does not currently
        /// report itself as a pointer target.
        /// </summary>
        public bool TryGetAssistScreenRect(out Rect screenRect)
        {
            screenRect = default;
            if (assistTap == null || !assistTap.isActiveAndEnabled || !assistTap.Internal_IsPointerTarget)
            {
                return false;
            }

            return ObjectInteractionHudView.ScreenRectOf(
                (RectTransform)assistTap.transform, out screenRect);
        }

        /// <summary>
        /// Puts the tap target on the square's parent, reusing an existing TouchTapTarget there if
        /// one is present.
        /// </summary>
        private void WireAssistTap()
        {
            if (assistTapWired || faSquare == null || faSquare.transform.parent == null)
            {
                return;
            }

            GameObject targetHost = faSquare.transform.parent.gameObject;
            assistTap = targetHost.GetComponent<TouchTapTarget>();
            if (assistTap == null)
            {
                assistTap = targetHost.AddComponent<TouchTapTarget>();
            }

            assistTap.Tapped += OnAssistTapped;
            assistTapWired = true;
        }

        /// <summary>
        /// Taps that arrive before a pilot is found are ignored.
        /// </summary>
        private void OnAssistTapped()
        {
            if (pilot != null)
            {
                pilot.RequestToggleFlightAssist();
            }
        }

        /// <summary>
        /// Rebinding the same four images does nothing. Otherwise the revision is reset so the new
        /// images receive colours. They are painted immediately only if a readout was already drawn
        /// and the bar is active; otherwise the next Refresh draws them.
        /// </summary>
        internal void BindFuelGraphics(Image fill, Image icon, Image hose, Image nozzle)
        {
            if (fuelFill == fill && fuelIcon == icon && fuelHose == hose && fuelNozzle == nozzle)
            {
                return;
            }

            fuelFill = fill;
            fuelIcon = icon;
            fuelHose = hose;
            fuelNozzle = nozzle;
            bool renderVisibleOrRetryable = fuelRevision >= 0 && isActiveAndEnabled;
            fuelRevision = -1;
            if (renderVisibleOrRetryable)
            {
                RenderF2Fuel();
            }
        }

        /// <summary>
        /// Finds NetworkBootstrap lazily and returns silently while it does not exist, leaving the
        /// placeholders in place.
        /// </summary>
        private void RenderF2Fuel()
        {
            if (fuelText == null)
            {
                return;
            }

            if (fuelNetwork == null)
            {
                fuelNetwork = FindFirstObjectByType<NetworkBootstrap>();
            }

            if (fuelNetwork == null)
            {
                return;
            }

            RenderFuel(fuelNetwork.F2Readout);
        }

        internal void RenderFuel(F2ShipReadoutModel model)
        {
            if (fuelText == null)
            {
                return;
            }

            if (!fuelTextBound)
            {
                fuelTextBound = true;
                legacyFuelColor = fuelText.color;
                fuelTitle = fuelText.transform.parent?.Find("Title")?.GetComponent<TMP_Text>();
                legacyFuelTitle = fuelTitle?.text;
            }

            // An unchanged revision means nothing new to draw. This check runs after the one-time
            // capture, so the legacy values are stored even on a skipped call.
            if (fuelRevision == model.Revision)
            {
                return;
            }

            fuelRevision = model.Revision;
            // The Legacy state shows a dash in the original colour with the original title, and
            // leaves the fill at zero width.
            bool stream = model.State == F2ReadoutState.Legacy;
            // Hydrogen fuel gets a fixed green tone, and every other fuel uses the normal colour.
            // When fuel is low, the critical colour is applied only to the icon, hose and nozzle;
            // the text and fill keep the primary tone.
            Color livePrimaryTone = !stream && model.FuelIdentity == "hydrogen"
                ? new Color32(151, 189, 118, 255)
                : overloadNormalColor;
            Color liveTone = !stream && model.FuelLow ? overloadCritColor : livePrimaryTone;
            fuelText.text = stream ? "—" : model.FuelText;
            fuelText.color = stream ? legacyFuelColor : livePrimaryTone;
            if (fuelTitle != null)
            {
                fuelTitle.text = stream
                    ? legacyFuelTitle
                    : (model.State == F2ReadoutState.Stale ? "STALE · " : string.Empty) + model.FuelLabel;
                if (!stream)
                {
                    fuelTitle.color = overloadNormalColor;
                }
            }

            if (fuelIcon != null)
            {
                fuelIcon.color = liveTone;
            }

            if (fuelHose != null)
            {
                fuelHose.color = liveTone;
            }

            if (fuelNozzle != null)
            {
                fuelNozzle.color = liveTone;
            }

            if (fuelFill != null)
            {
                fuelFill.color = livePrimaryTone;
                // The fraction is clamped to 0..1 and scales a full width of 104.72728 at a fixed
                // height. Example: a fraction of 0.5 gives a width of about 52.36, and 1.7 clamps
                // to the full width.
                float fuelPercent = stream ? 0f : Mathf.Clamp01((float)model.FuelFraction);
                fuelFill.rectTransform.sizeDelta = new Vector2(104.72728f * fuelPercent, 8.727273f);
            }
        }

        private void Update()
        {
            Refresh(false);
        }

        /// <summary>
        /// FA colours are repainted every frame so the Err pulse animates over unscaled time, even
        /// when no pilot event fires.
        /// </summary>
        private void Refresh(bool immediate)
        {
            if (!faSubscribed)
            {
                if (pilot == null)
                {
                    pilot = FindFirstObjectByType<PilotInputController>();
                }

                SubscribeFa();
            }

            RenderFaColor();

            UpdateOverload(immediate);
            RenderF2Fuel();

            // This repeats the network lookup because RenderF2Fuel returns before searching when
            // fuelText is null. The light-speed label still needs the bootstrap in that case.
            if (fuelNetwork == null)
            {
                fuelNetwork = FindFirstObjectByType<NetworkBootstrap>();
            }

            if (lightSpeedText != null)
            {
                lightSpeedText.text = HudWorldSpeed.Label(HudWorldSpeed.Resolve(fuelNetwork));
            }
        }

        /// <summary>
        /// The timer accumulates unscaled time, so pausing via timeScale does not freeze the
        /// readout. The accumulated elapsed time is fed into the smoothing, so one 0.1 s tick
        /// advances the lag by 0.1 s.
        /// </summary>
        private void UpdateOverload(bool immediate)
        {
            if (overloadText == null)
            {
                return;
            }

            if (!immediate)
            {
                gRefreshTimer += Time.unscaledDeltaTime;
            }

            if (!immediate && gRefreshTimer < GRefreshIntervalS)
            {
                return;
            }

            float elapsed = gRefreshTimer;
            gRefreshTimer = 0f;

            if (predictionEngine == null && pilot != null)
            {
                predictionEngine = pilot.Predictor;
            }

            // Until the predictor exists and is initialized, only a dash is shown, and the colour
            // is left unchanged.
            if (predictionEngine == null || !predictionEngine.IsInitialized)
            {
                overloadText.text = "g —";
                return;
            }

            // The crew limit is re-read on every refresh. A pilot without a ShipConfigBinding
            // leaves the limit at infinity.
            ShipConfigBinding binding = pilot != null ? pilot.GetComponent<ShipConfigBinding>() : null;
            crewGLimit = binding != null ? binding.CrewGLimitLinearG : float.PositiveInfinity;

            // Example: an acceleration magnitude of 19.6133 m/s² gives a raw value of 2.0 g. An
            // immediate refresh shows that value exactly; otherwise the display moves toward it
            // over time.
            float target = GForceDisplay.RawFromAcceleration(predictionEngine.LastStepAccelerationMps2);
            currentG = immediate
                ? target
                : GForceDisplay.Smooth(currentG, target, elapsed, GForceDisplay.TimeConstantSec);
            // Invariant culture keeps the decimal point as a dot regardless of system locale, for
            // example "g 2.0".
            overloadText.text = "g " + currentG.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            overloadText.color = OverloadColor(currentG, crewGLimit);
        }

        /// <summary>
        /// Copies the pilot's current state before attaching handlers, so the indicator is correct
        /// even before the first event arrives.
        /// </summary>
        private void SubscribeFa()
        {
            if (pilot == null || faSubscribed)
            {
                return;
            }

            faOn = pilot.CurrentFlightAssist;
            faErr = pilot.IsStunned;
            faDisplay = pilot.CurrentFaDisplay;
            faTouchMode = pilot.TouchModeActive;
            pilot.FaDisplayChanged += HandleFaDisplayChanged;
            pilot.FlightAssistChanged += HandleFlightAssistChanged;
            pilot.StunChanged += HandleStunChanged;
            faSubscribed = true;
            RenderFaColor();
        }

        /// <summary>
        /// With a destroyed or missing pilot, only the flag is cleared, so a later SubscribeFa can
        /// attach to a new controller.
        /// </summary>
        private void UnsubscribeFa()
        {
            if (!faSubscribed)
            {
                return;
            }

            if (pilot != null)
            {
                pilot.FaDisplayChanged -= HandleFaDisplayChanged;
                pilot.FlightAssistChanged -= HandleFlightAssistChanged;
                pilot.StunChanged -= HandleStunChanged;
            }

            faSubscribed = false;
        }

        private FaVisual CurrentFaVisual() =>
            FaIndicatorState.ResolveForMode(faTouchMode, faOn, faErr, faDisplay);

        internal FaVisual Internal_FaVisual => CurrentFaVisual();

        private void HandleFaDisplayChanged(FaDisplayState display)
        {
            faDisplay = display;
            // Touch mode is re-read only when the display state changes. The other two handlers
            // leave it as it was.
            faTouchMode = pilot != null && pilot.TouchModeActive;
            RenderFaColor();
        }

        private void HandleFlightAssistChanged(bool newFaOn)
        {
            faOn = newFaOn;
            RenderFaColor();
        }

        private void HandleStunChanged(bool active)
        {
            faErr = active;
            RenderFaColor();
        }

        private void RenderStatic()
        {
            if (overloadText != null)
            {
                overloadText.text = "g —";
                overloadText.color = overloadNormalColor;
            }

            if (fuelText != null)
            {
                fuelText.text = "—";
            }

            if (lightSpeedText != null)
            {
                lightSpeedText.text = "—";
            }

            RenderFaColor();
        }

        /// <summary>
        /// Err uses a pulsed version of its colour, and every other state uses a steady colour. The
        /// square and the text always receive the same colour.
        /// </summary>
        private void RenderFaColor()
        {
            if (faSquare == null && faStateText == null)
            {
                return;
            }

            FaVisual visual = CurrentFaVisual();
            Color source = FaIndicatorState.ResolveColor(visual, faOnColor, faOffColor, faErrColor);
            Color target = visual == FaVisual.Err
                ? FaIndicatorState.Pulsed(source, Time.unscaledTime)
                : source;

            if (faSquare != null)
            {
                faSquare.color = target;
            }

            if (faStateText != null)
            {
                faStateText.color = target;
                faStateText.text = StateWord(visual);
            }
        }

        /// <summary>
        /// A non-positive limit always yields the normal colour. Example with a limit of 6 g: 4.4 g
        /// gives a ratio of 0.73 (normal), 4.5 g gives 0.75 (warning), and 6.0 g gives 1.0
        /// (critical).
        /// </summary>
        private Color OverloadColor(float g, float limit)
        {
            if (limit <= 0f)
            {
                return overloadNormalColor;
            }

            float ratio = g / limit;
            if (ratio >= 1f)
            {
                return overloadCritColor;
            }

            if (ratio >= 0.75f)
            {
                return overloadWarnColor;
            }

            return overloadNormalColor;
        }
    }

    /// <summary>
    /// Converts acceleration to g and eases the displayed value toward it with a first-order lag.
    /// </summary>
    public static class GForceDisplay
    {
        public const float TimeConstantSec = 0.3f;
        public const float StandardGravityMps2 = 9.80665f;

        /// <summary>
        /// A non-finite magnitude reads as 0 g instead of spreading NaN or infinity into the HUD.
        /// </summary>
        public static float RawFromAcceleration(Vector2 accelerationMps2)
        {
            float magnitude = accelerationMps2.magnitude;
            return float.IsFinite(magnitude) ? magnitude / StandardGravityMps2 : 0f;
        }

        /// <summary>
        /// The guards run in order. A non-finite raw value keeps the shown value, or 0 if that is
        /// also invalid. An invalid shown value or a non-positive time constant snaps to the raw
        /// value. Example: shown 0, raw 2, dt 0.1 and tau 0.3 give 2 × (1 − e^−0.333) ≈ 0.567.
        /// </summary>
        public static float Smooth(
            float shown,
            float raw,
            float dt,
            float timeConstantSec = TimeConstantSec)
        {
            if (!float.IsFinite(raw))
            {
                return float.IsFinite(shown) ? shown : 0f;
            }
            if (!float.IsFinite(shown) || timeConstantSec <= 0f)
            {
                return raw;
            }
            // Written as !(dt > 0) so that a NaN dt also leaves the shown value unchanged.
            if (!(dt > 0f))
            {
                return shown;
            }

            // Analytically correct first-order lag progression for a repeated
            // fixed-time sample: at dt == TimeConstantSec this is exactly 1 - 1/e.
            return shown + (raw - shown) * (1f - Mathf.Exp(-dt / timeConstantSec));
        }
    }
}
