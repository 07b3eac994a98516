using ALRALOR.Network;
using ALRALOR.Physics;
using ALRALOR.Physics.Prediction;
using UnityEngine;
using TMPro;

namespace ALRALOR.HUD;

/// <summary>Presenter дополнительного HUD-info <c>γ</c>-слота (spec
/// <c>hud-dynamics-visualization-2026-05-18.md §9</c>). Гейтится по скорости корабля:
/// <c>γ</c> считается из модуля скорости и локального <c>c′</c> через
/// <see cref="RelativisticHelpers.ComputeBetaGamma"/>; слот появляется при
/// <c>γ ≥ <see cref="showThreshold"/></c> и гасится при <c>γ ≤ <see cref="hideThreshold"/></c>
/// (двойной порог = гистерезис, защита от мерцания у порога). <c>c′</c> резолвится через
/// <see cref="HudWorldSpeed.Resolve"/> (override или <see cref="NetworkBootstrap"/>); при NaN слот
/// скрыт (fail-visibly).</summary>
[DisallowMultipleComponent]
public sealed class GammaHudGate : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Источник позы корабля (PredictionEngine через Predictor). Если null — Awake() ищет в сцене.")]
    [SerializeField] private PilotInputController? pilot;

    [Tooltip("TMP-слот γ рядом с красной зоной β-дуги. Скрыт в обычном режиме; показывает «γ X.XX» при γ ≥ порога показа.")]
    [SerializeField] private TMP_Text? gammaText;

    [Tooltip("Опциональный gated-контейнер. Если задан — видимость переключается у него целиком (значение + подпись внутри). Если null — гейтится сам gammaText.gameObject.")]
    [SerializeField] private GameObject? gatedRoot;

    [Header("Hysteresis (spec §9.3)")]
    [Tooltip("Порог ПОЯВЛЕНИЯ γ-слота (показать при γ ≥ этого). spec §9.3: 1.50.")]
    [SerializeField] private float showThreshold = 1.5f;

    [Tooltip("Порог ГАШЕНИЯ γ-слота (скрыть при γ ≤ этого). spec §9.3: 1.40. Гистерезис показ>гашение защищает от мерцания у порога.")]
    [SerializeField] private float hideThreshold = 1.4f;

    [Tooltip("Период обновления, с.")]
    [SerializeField] private float refreshIntervalS = 0.1f;

    /// <summary>Override <c>c′</c> (м/с), передаётся в <see cref="HudWorldSpeed.Resolve"/> вместе с сетевым источником.</summary>
    private float? cPrimeMpsOverride;
    private PredictionEngine? predictionEngine;
    private float refreshTimer;

    /// <summary>
    /// In HUD 2.2 mode visibility also depends on energy status and fuel disclosure.
    /// </summary>
    private bool hud22;
    private NetworkBootstrap? network;

    /// <summary>HUD 2.2: включает режим с подписью «LORENTZ FACTOR» и дополнительными условиями видимости.</summary>
    public void InstallHud22()
    {
        hud22 = true;
        enabled = true;
    }

    /// <summary>
    /// The second slot shows only while Lorentz is visible and there is no energy status text.
    /// </summary>
    public static bool SecondaryVisible(bool lorentzVisible, string energyStatus)
        => lorentzVisible && string.IsNullOrEmpty(energyStatus);

    /// <summary>Override локального <c>c′</c> (м/с).</summary>
    public void SetCPrimeMps(float cPrimeMps) => cPrimeMpsOverride = cPrimeMps;

    /// <summary>Явная прокладка prediction-engine — предпочтительна перед <see cref="PilotInputController.Predictor"/>.</summary>
    public void SetPredictionEngine(PredictionEngine engine)
    {
        predictionEngine = engine;
    }

    private void Awake()
    {
        if (pilot == null)
            pilot = FindFirstObjectByType<PilotInputController>();

        ApplyVisibility(visible: false);
        // Starting the timer at the interval makes the first Update evaluate at once.
        refreshTimer = refreshIntervalS; // refresh сразу, не ждать первый интервал.
    }

    private void Update()
    {
        refreshTimer += Time.unscaledDeltaTime;
        if (refreshTimer < refreshIntervalS)
            return;
        refreshTimer = 0f;

        if (pilot == null)
            pilot = FindFirstObjectByType<PilotInputController>();

        if (predictionEngine == null && pilot != null)
            predictionEngine = pilot.Predictor;

        // No initialised prediction means no speed, so the slot is hidden.
        if (predictionEngine == null || !predictionEngine.IsInitialized)
        {
            if (gammaVisible)
            {
                gammaVisible = false;
                ApplyVisibility(visible: false);
            }
            return;
        }

        var pose = predictionEngine.GetVisualState();
        var vMag = pose.Velocity.magnitude;

        // c_loc резолв через HudWorldSpeed (override из SetCPrimeMps → NetworkBootstrap).
        // При NaN c_loc слот скрыт (fail-visibly).
        if (network == null)
            network = FindFirstObjectByType<NetworkBootstrap>();
        var cLoc = HudWorldSpeed.Resolve(network, cPrimeMpsOverride);
        // A NaN local c hides the slot, unlike a NaN gamma, which shows it.
        if (float.IsNaN(cLoc))
        {
            gammaVisible = false; ApplyVisibility(visible: false);
            return;
        }

        var (_, gamma) = RelativisticHelpers.ComputeBetaGamma(vMag, cLoc);

        UpdateGate(gamma);
    }

    private bool gammaVisible;

    private void UpdateGate(float gamma)
    {
        // The hysteresis band depends on gammaVisible being kept between refreshes.
        var nextVisible = ResolveVisible(gammaVisible, gamma, showThreshold, hideThreshold);
        if (nextVisible != gammaVisible)
        {
            gammaVisible = nextVisible;
            ApplyVisibility(visible: gammaVisible);
        }

        // Applied every refresh, not only on change, because the HUD 2.2 conditions can change
        // while gamma does not.
        ApplyVisibility(visible: gammaVisible);

        if (gammaVisible && gammaText != null)
        {
            gammaText.text = (hud22 ? "LORENTZ FACTOR " : "") + FormatGamma(gamma);
        }
    }

    private void ApplyVisibility(bool visible)
    {
        if (hud22)
        {
            // In HUD 2.2 mode the gamma result is only an upper bound; energy text or fuel
            // disclosure can still hide it.
            visible = SecondaryVisible(visible, network != null ? network.F2Readout.PowerText : "");
            var h22 = GetComponentInParent<Hud22Controller>();
            if (h22 != null && h22.FuelDisclosureVisible)
                visible = false;
        }
        GameObject? target;
        if (gatedRoot != null)
            target = gatedRoot;
        else if (gammaText != null)
            target = gammaText.gameObject;
        else
            return;

        // SetActive is called only on a real change.
        if (target.activeSelf != visible)
            target.SetActive(visible);
    }

    /// <summary>Чистая логика гистерезиса (spec §9.3), заголовочно-тестируемая:
    /// показать при γ ≥ <paramref name="show"/>; гасить при γ ≤ <paramref name="hide"/>; в
    /// промежутке (hide &lt; γ &lt; show) СОХРАНИТЬ текущее состояние <paramref name="currentlyVisible"/>
    /// — именно это защищает от мерцания у порога. Исключение (fail-visibly): NaN/+∞ γ (некаузально/
    /// ∞-кап) → виден (граница справедливости видна).</summary>
    public static bool ResolveVisible(bool currentlyVisible, float gamma, float show, float hide)
    {
        // NaN or +∞ forces the slot visible and skips the thresholds.
        if (float.IsNaN(gamma) || float.IsPositiveInfinity(gamma))
            return true; // fail-visibly: некаузальность / ∞-кап — граница видна.

        if (gamma >= show)
            return true;
        if (gamma <= hide)
            return false;
        // E.g. with show 1.5 and hide 1.4, a gamma of 1.45 keeps whatever was last shown.
        return currentlyVisible; // hysteresis band (hide < gamma < show) — без мерцания.
    }

    private static string FormatGamma(float gamma)
    {
        // FormatGamma prints ∞ and NaN as symbols, since ResolveVisible shows the slot for them.
        if (float.IsPositiveInfinity(gamma)) return "γ = ∞";
        if (float.IsNaN(gamma))              return "γ = --";
        return "γ = " + gamma.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    }
}
