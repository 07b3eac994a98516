/*
 * Renders the ship status block and its ship-name label. The name comes from
 * ShipPresentationCatalog, looked up by the resolver's hull id. The body is either an F2 readout
 * (hull, energy, power, cargo, temperature with a gauge) or a legacy placeholder. In F2 mode
 * Update re-renders only when the readout revision, power revision or hull fraction changes;
 * otherwise it re-renders on a timer. Resolver Resolved and Cleared events force an extra render
 * so the name follows identity changes. The indicator elements are always forced empty and
 * transparent.
 */
using System;
using System.Text;
using TMPro;
using ALRALOR.Network;
using ALRALOR.Network.F2;
using ALRALOR.Network.Session;
using ALRALOR.Shared.Ships;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    [DisallowMultipleComponent]
    public sealed class ShipStatusPanel : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("TMP overlay для текста панели. Если null — Awake() возьмёт TMP_Text с того же GameObject.")]
        [SerializeField] private TMP_Text targetText;

        [SerializeField]
        private GameObject[] legacyStatusVisuals = Array.Empty<GameObject>();

        [Tooltip("Сетевая сессия с авторитетным hull_id. Если null — Awake() ищет в сцене.")]
        [SerializeField] private NetworkBootstrap networkBootstrap;

        [Tooltip("Верхняя подпись корабля. Её значение всегда берётся из ShipPresentationCatalog.")]
        [SerializeField] private TMP_Text shipNameText;

        [Header("Indicator (пусто)")]
        [Tooltip("Отдельный TMP-элемент индикатора. Опционален; всегда пуст.")]
        [SerializeField] private TMP_Text faIndicatorText;

        [Tooltip("Квадрат-индикатор из макета v18 (Image). Опционален; всегда прозрачен.")]
        [SerializeField] private Image faSquare;

        [Tooltip("Период обновления текста, с.")]
        [SerializeField] private float refreshIntervalS = 0.25f;

        private readonly StringBuilder buffer = new(160);

        private LocalEntityResolver identityResolver;

        private float refreshTimer;
        /// <summary>
        /// -1 never matches a real revision, so the first F2 frame always renders; it is reset to
        /// -1 in legacy mode so that switching back to F2 renders again.
        /// </summary>
        private int f2Revision = -1;
        private int powerRevision = -1;
        /// <summary>
        /// Compared as a nullable, so a change from a value to null, or back, also triggers a
        /// render.
        /// </summary>
        private double? hullFraction;
        private F2TemperatureGaugeView temperatureView;

        /// <summary>
        /// Turning off the component and its object runs OnDisable, which detaches the resolver
        /// events; the temperature gauge is hidden as well.
        /// </summary>
        public void RetireRenderer()
        {
            enabled = false;
            gameObject.SetActive(false);
            if (temperatureView != null) temperatureView.Hide();
        }

        private void Awake()
        {
            if (targetText == null)
            {
                targetText = GetComponent<TMP_Text>();
            }

            if (networkBootstrap == null)
            {
                networkBootstrap = FindFirstObjectByType<NetworkBootstrap>();
            }

            if (shipNameText == null)
            {
                // Includes inactive children and takes the first one named "ShipName".
                TMP_Text[] texts = GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i].name == "ShipName") { shipNameText = texts[i]; break; }
                }
            }

            if (targetText != null)
            {
                targetText.text = "[Ship] initializing...";
            }

            // Starting at the full interval makes the first legacy-mode Update render at once.
            refreshTimer = refreshIntervalS;
        }

        private void OnEnable()
        {
            WireIdentityResolver();
            RenderText();
            RenderIndicator();
        }

        private void OnDisable()
        {
            UnwireIdentityResolver();
        }

        private void WireIdentityResolver()
        {
            // The bootstrap's resolver can change between enables, so subscriptions are moved only
            // when the instance differs, and events are never attached twice to the same resolver.
            LocalEntityResolver current = networkBootstrap?.Resolver;
            if (identityResolver == current)
            {
                return;
            }

            UnwireIdentityResolver();
            identityResolver = current;
            if (identityResolver == null)
            {
                return;
            }

            identityResolver.Resolved += HandleIdentityResolved;
            identityResolver.Cleared += HandleIdentityCleared;
        }

        private void UnwireIdentityResolver()
        {
            if (identityResolver == null)
            {
                return;
            }

            identityResolver.Resolved -= HandleIdentityResolved;
            identityResolver.Cleared -= HandleIdentityCleared;
            identityResolver = null;
        }

        private void HandleIdentityResolved(uint localEntityId)
        {
            // hull_id (авторитетный) пришёл — имя становится видимым.
            RenderText();
        }

        /// <summary>
        /// The re-render reads whatever HullId the resolver now reports, so the name label tracks
        /// the cleared identity.
        /// </summary>
        private void HandleIdentityCleared()
        {
            RenderText();
        }

        private void Update()
        {
            if (networkBootstrap != null && networkBootstrap.F2Readout.State != F2ReadoutState.Legacy)
            {
                F2ShipReadoutModel readout = networkBootstrap.F2Readout;
                double? fraction = networkBootstrap.F2HullFraction;
                if (f2Revision != readout.Revision || powerRevision != readout.PowerRevision || hullFraction != fraction)
                {
                    f2Revision = readout.Revision;
                    powerRevision = readout.PowerRevision;
                    hullFraction = fraction;
                    RenderText();
                }
                // F2 mode returns before the timer, so RenderIndicator runs here only on the
                // legacy path.
                return;
            }
            f2Revision = -1;
            refreshTimer += Time.unscaledDeltaTime;
            if (refreshTimer < refreshIntervalS)
            {
                return;
            }

            refreshTimer = 0f;
            RenderText();
            RenderIndicator();
        }

        private void RenderText()
        {
            // The name is written before the targetText guard, so the label updates even when
            // there is no status text to fill.
            string friendlyName = ResolveShipDisplayName(networkBootstrap?.Resolver?.HullId);

            if (shipNameText != null)
            {
                shipNameText.text = friendlyName;
            }

            // If the status text and the indicator are the same element, it is left alone so the
            // indicator stays empty.
            if (targetText == null || targetText == faIndicatorText)
            {
                return;
            }

            F2ShipReadoutModel readout = networkBootstrap?.F2Readout;
            if (legacyStatusVisuals.Length > 0)
            {
                bool f2 = readout != null && readout.State != F2ReadoutState.Legacy;
                foreach (GameObject visual in legacyStatusVisuals)
                {
                    if (visual != null) visual.SetActive(!f2);
                }
                // A separate text object is toggled whole; if the text sits on this panel's own
                // object, only the component is disabled so this object, and its Update, stay
                // active.
                if (targetText.gameObject != gameObject) targetText.gameObject.SetActive(f2);
                else targetText.enabled = f2;
                if (!f2)
                {
                    if (temperatureView != null) temperatureView.Hide();
                    return;
                }
            }
            if (readout != null && readout.State != F2ReadoutState.Legacy)
            {
                PlayerSessionStore cargo = networkBootstrap.PlayerSession;
                double? hull = networkBootstrap.F2HullFraction;
                string hullText = hull.HasValue ? F2ShipReadoutModel.Percent(hull.Value) : "—";
                // The energy line gets a red square when energy is low. The power and temperature
                // warning lines are left out when their strings are empty, and cargo shows "—"
                // without a player session.
                string energyPrefix = readout.EnergyLow ? "<color=#D13B2B>■</color> " : "■ ";
                targetText.text = "HULL " + hullText +
                    "\n" + energyPrefix + "ENERGY " + readout.EnergyText +
                    (readout.PowerText.Length == 0 ? "" : "\n" + readout.PowerText) +
                    "\nCARGO " + (cargo != null ? cargo.CargoHold.UsedScu.ToString("0.0") : "—") +
                    " SCU\nTEMPERATURE " + readout.Temperature.Label +
                    (readout.Temperature.Warning.Length == 0 ? "" : "\n" + readout.Temperature.Warning);
                // The gauge component is added once to the text's GameObject and reused on later
                // renders.
                if (temperatureView == null)
                    temperatureView = targetText.gameObject.AddComponent<F2TemperatureGaugeView>();
                temperatureView.Show(readout.Temperature, targetText);
                return;
            }
            // Legacy placeholder: hull and fuel always show "--".
            if (temperatureView != null) temperatureView.Hide();

            buffer.Clear();
            buffer.Append("Ship: ").Append(friendlyName).Append('\n');
            buffer.Append("Hull: --  Fuel: --");
            targetText.text = buffer.ToString();
        }

        public static string ResolveShipDisplayName(string hullId)
        {
            // Empty when the catalog cannot resolve the id, so the name label stays blank until a
            // resolvable hull id is available.
            return ShipPresentationCatalog.TryResolve(hullId, out ShipPresentation presentation) ? presentation.Name : string.Empty;
        }

        // Нейтральный квадрат-индикатор макета v18; оставлен пустым.
        internal string Internal_IndicatorText =>
            faIndicatorText != null ? faIndicatorText.text : string.Empty;

        /// <summary>
        /// Runs from OnEnable and from each legacy-mode refresh, and leaves both optional elements
        /// transparent and empty.
        /// </summary>
        private void RenderIndicator()
        {
            // Индикатор пуст и прозрачен: ни «ok», ни предупреждения условий полёта.
            if (faSquare != null)
            {
                faSquare.color = Color.clear;
            }

            if (faIndicatorText != null)
            {
                faIndicatorText.color = Color.clear;
                faIndicatorText.text = string.Empty;
            }
        }
    }
}
