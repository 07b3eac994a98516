using ALRALOR.Input;
using UnityEngine;

namespace ALRALOR.HUD;

/// <summary>Resolve-порядок визуала FA-индикатора PILOT | НЕУПРАВЛЯЕМ | ИНЕРЦИЯ | FA.</summary>
public static class FaIndicatorState
{
    /// <summary>Полный период пульса (spec 3.1.4: <c>~0.8 s</c>).</summary>
    public const float PulsePeriodS = 0.8f;
    /// <summary>Минимальная яркость пульса — не погасать в ноль.</summary>
    public const float PulseMinIntensity = 0.35f;

    /// <summary>Pilot-режим (не touch): чистый detection-driven <c>on/off/err</c> без промежуточных состояний.
    /// <paramref name="faOn"/> — VSM view-флаг (= <c>flightComputerOn</c>), <paramref name="errActive"/> —
    /// true пока сервер обнаружил FC OFF неделиберно (spec
    /// <c>2026-05-28-fa-indicator-uncontrolled-and-errors-design.md</c> п.2.1.1).</summary>
    public static FaVisual Resolve(bool faOn, bool errActive)
    {
        // An error takes priority over the on/off flag.
        if (errActive) return FaVisual.Err;
        return faOn ? FaVisual.On : FaVisual.Off;
    }

    /// <summary>ALRALOR-qo10b: режим-зависимый resolve. Pilot делегирует в <see cref="Resolve"/> (без изменений).
    /// Touch читает ТОЛЬКО из Confirmed-слота state-machine
    /// (<c>Docs/controls/state-machines/fa-button.yaml</c>) — никогда <c>flightComputerOn</c> напрямую.
    /// Остальные состояния Confirmed дают Pending. Caller снимает Confirmed сам.</summary>
    public static FaVisual ResolveForMode(
        bool touchMode,
        bool faOn,
        bool errActive,
        FaDisplayState confirmed)
    {
        // In touch mode only the confirmed state counts; faOn and errActive are ignored.
        if (!touchMode) return Resolve(faOn, errActive);
        switch (confirmed)
        {
            case FaDisplayState.On:
                return FaVisual.On;
            case FaDisplayState.Off:
                return FaVisual.Off;
            case FaDisplayState.Err:
                return FaVisual.Err;
            default:
                return FaVisual.Pending;
        }
    }

    /// <summary>Цвет по визуалу: <b>Err → <paramref name="errColor"/></b> (RED, spec §1.2 —
    /// <c>2026-05-28-fa-indicator-uncontrolled-and-errors-design.md</c>). Pending — приглушённый
    /// <paramref name="offColor"/> (alpha ×0.5). On/Off — соответствующие параметры.
    /// Параметризовано для тестов.</summary>
    public static Color ResolveColor(
        FaVisual visual,
        Color onColor,
        Color offColor,
        Color errColor)
    {
        switch (visual)
        {
            case FaVisual.On:
                return onColor;
            case FaVisual.Off:
                return offColor;
            case FaVisual.Pending:
                // spec 3.1.4 OPTIMISTIC: тот же DIM FA OFF-tell (не яркий RED).
                return new Color(offColor.r, offColor.g, offColor.b, offColor.a * 0.5f);
            default:
                return errColor;
        }
    }

    /// <summary>Яркость FA ERR (spec §1.5 п.8): <c>0.35 + 0.65·(0.5 + 0.5·cos(2π·t/0.8))</c>,
    /// диапазон [0.35…1.0], период <c>0.8 s</c>. Pulse — чистая функция времени.</summary>
    public static float PulseIntensity(float timeSeconds)
    {
        // At t=0 the phase is 0 and intensity is 1; at t=0.4 the intensity reaches its 0.35
        // minimum.
        var phase = (timeSeconds / PulsePeriodS) * (Mathf.PI * 2f);
        var wave = (Mathf.Cos(phase) + 1f) * 0.5f;
        return Mathf.Lerp(PulseMinIntensity, 1f, wave);
    }

    /// <summary>Пульсирующий RED = базовый <paramref name="baseColor"/>, умноженный на
    /// <see cref="PulseIntensity"/> (RGB; alpha сохраняется). spec §1.1 визуал #7:
    /// «пульсирующий RED, яркость … через <c>PulseIntensity()</c>».</summary>
    public static Color Pulsed(Color baseColor, float timeSeconds)
    {
        var i = PulseIntensity(timeSeconds);
        // Alpha is kept so pulsing dims the color without making it see-through.
        return new Color(baseColor.r * i, baseColor.g * i, baseColor.b * i, baseColor.a);
    }
}
