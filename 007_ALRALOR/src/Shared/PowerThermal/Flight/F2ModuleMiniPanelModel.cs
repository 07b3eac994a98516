using ALRALOR.Shared.PowerThermal;

namespace ALRALOR.Shared.PowerThermal.Flight;

using Math = System.Math;

/// <summary>Состояние модуля в панели индикации: цвета и диагностика раздельны.</summary>
public sealed class F2ModuleMiniPanelState
{
    /// <summary>Идентификатор модуля.</summary>
    public string ModuleId { get; set; }
    /// <summary>Цвет квадратика доступности: название и цвет вместе.</summary>
    public F2PanelColor Square { get; set; } = F2PanelColor.Green;
    /// <summary>Цвет полосы: сплошная ёмкость или индикация аварийной остановки.</summary>
    public F2PanelColor Bar { get; set; } = F2PanelColor.Green;
    /// <summary>Процент полосы 0..100 целым округлением вверх.</summary>
    public int BarPercent { get; set; }
    /// <summary>Признак низкой целостности при неотрицательном r: отдельный низкоприоритетный флаг.</summary>
    public bool LowIntegrity { get; set; }
    /// <summary>Штриховая дополнительная полоса готовности к рестарту для r &lt; 0: 1..99, иначе отсутствует.</summary>
    public int? RestartPercent { get; set; }
    /// <summary>Состояние действия и обратный отсчёт готовности.</summary>
    public F2PanelAction Action { get; set; }
    /// <summary>Целые секунды обратного отсчёта: RESTART, прогрева или разгона, иначе пусто.</summary>
    public int? SecondsLeft { get; set; }
    /// <summary>Порог температуры в кельвинах для недогрева или перегрева, иначе пусто.</summary>
    public double? ThresholdK { get; set; }
    /// <summary>Кнопка RESTART активна только в пассивном ожидании; никогда в жёлтом отсчёте попыток.</summary>
    public bool IsButton { get; set; }
    /// <summary>Раздельная диагностика отказа или неработоспособности.</summary>
    public F2PanelDiagnostic Diagnostic { get; set; }
    /// <summary>Причина для текста диагностики.</summary>
    public F2DurabilityCause Cause { get; set; }
}

/// <summary>Чистый писатель мини-панели ADR-0066: один на модуль, цвет и диагностика раздельны, порядок решений фиксирован.</summary>
public static class F2ModuleMiniPanelModel
{
    /// <summary>Окно обратной связи RUNNING/FAILED в отсчётах: короткое подтверждение попытки.</summary>
    public const int FeedbackTicks = 30;

    /// <summary>
    /// Rounds up so a partly elapsed second still counts. For example, 31 ticks at 30 Hz gives 2
    /// and 0 ticks gives 0. Negative remainders clamp to 0, so an expired deadline shows 0 rather
    /// than a negative count.
    /// </summary>
    private static int Seconds(long ticks, int tickHz) => (int)Math.Ceiling(Math.Max(0L, ticks) / (double)tickHz);

    /// <summary>Состояние панели модуля: чистая функция от состояния модуля, профиля, температуры носителя и отсчёта, один писатель на каждый модуль.</summary>
    public static F2ModuleMiniPanelState Build(
        F2ModuleWearStateV1 m,
        F2ModuleDurabilityProfile p,
        double t0,
        long tick,
        int tickHz = 30)
    {
        // LowIntegrity is set only for r in [0, 0.1). A negative r is shown by the red emergency
        // bar instead, never by this flag.
        var result = new F2ModuleMiniPanelState
        {
            ModuleId = m.ModuleId,
            LowIntegrity = m.R >= 0d && m.R < 0.1d,
        };
        // The square reflects availability alone, independent of bar colour and diagnostic, so a
        // green square can sit beside a failure diagnostic.
        var available = F2ModuleDurability.Available(m);
        result.Square = available ? F2PanelColor.Green : F2PanelColor.Red;

        // Inoperable wins over every later branch. It gives a full red bar and a repair-only
        // action, and returns before the countdown and button logic.
        if (m.Durability == F2DurabilityStatus.Inoperable)
        {
            result.Bar = F2PanelColor.Red;
            result.BarPercent = 100;
            result.Action = F2PanelAction.RequiresRepair;
            result.Diagnostic = F2PanelDiagnostic.Inoperable;
            result.Cause = m.Cause;
            return result;
        }

        if (m.R < 0d)
        {
            // While r < 0 the bar is clamped to 1..99 so it never reads as empty or full. The
            // dashed restart bar is the remainder. For example, a fraction of 0.254 gives bar 26
            // and restart 74.
            var fraction = 100d * F2ModuleDurability.EmergencyFraction(m.R, p.EmergencyDepthFraction);
            result.Bar = F2PanelColor.Red;
            result.BarPercent = Math.Max(1, Math.Min(99, (int)Math.Ceiling(fraction)));
            result.RestartPercent = 100 - result.BarPercent;
        }
        else
        {
            result.Bar = F2PanelColor.Green;
            // For r in [0, 1] the green bar is the ceiling of r in percent. For example, r = 0.101
            // gives 11, and any r above 0 shows at least 1.
            result.BarPercent = Math.Max(0, Math.Min(100, (int)Math.Ceiling(100d * m.R)));
        }

        // The emergency stop cause takes precedence over a thermal latch for the diagnostic text.
        if (m.Durability == F2DurabilityStatus.EmergencyStopped)
        {
            result.Diagnostic = F2PanelDiagnostic.Failure;
            result.Cause = m.Cause;
        }
        else if (m.ThermalLatch != F2ThermalLatch.None)
        {
            result.Diagnostic = F2PanelDiagnostic.Failure;
            result.Cause = m.ThermalLatch == F2ThermalLatch.Hot ? F2DurabilityCause.Overheat : F2DurabilityCause.Frozen;
        }

        if (available)
        {
            // An available module returns early and never shows a button or countdown. The only
            // action it can show is the short "started" feedback, for 30 ticks after the attempt.
            if (m.LastAttemptResult == F2AttemptResult.Started && tick - m.LastAttemptTick < FeedbackTicks)
                result.Action = F2PanelAction.RunningFeedback;
            return result;
        }

        // The negated range test also treats a NaN t0 as out of range. The temperature message is
        // shown only when something is actually waiting to restart, either a latch or an emergency
        // stop.
        if (!(t0 >= p.RestartColdK && t0 <= p.RestartHotK))
        {
            if (m.ThermalLatch != F2ThermalLatch.None || m.Durability == F2DurabilityStatus.EmergencyStopped)
            {
                // Any out-of-range value that is not above the hot limit is reported as too cold,
                // with the cold threshold.
                var hot = t0 > p.RestartHotK;
                result.Action = hot ? F2PanelAction.CoolDown : F2PanelAction.WarmUp;
                result.ThresholdK = hot ? p.RestartHotK : p.RestartColdK;
                return result;
            }
        }

        if (m.ThermalLatch != F2ThermalLatch.None)
        {
            if (m.Durability == F2DurabilityStatus.Running)
            {
                result.Action = F2PanelAction.StartingCountdown;
                // A running module under a latch is warming up or spinning up, so only the thermal
                // ready tick matters.
                result.SecondsLeft = Seconds(m.ThermalReadyTick - tick, tickHz);
            }
            else
            {
                result.Action = F2PanelAction.RestartCooldown;
                // A stopped module needs both the thermal wait and the attempt cooldown to pass,
                // so the later of the two ticks is used.
                result.SecondsLeft = Seconds(Math.Max(m.ThermalReadyTick, m.NextAttemptTick) - tick, tickHz);
            }

            return result;
        }

        // Failed-attempt feedback outranks the armed and cooldown states for 30 ticks after the
        // attempt.
        if (m.LastAttemptResult == F2AttemptResult.Failed && tick - m.LastAttemptTick < FeedbackTicks)
            result.Action = F2PanelAction.FailedToStart;
        else if (m.RestartArmed)
        {
            if (tick < m.NextAttemptTick)
            {
                // An armed restart waiting for its slot shows a countdown but never the button.
                // Repeated presses are not offered while an attempt is queued.
                result.Action = F2PanelAction.RetryWait;
                result.SecondsLeft = Seconds(m.NextAttemptTick - tick, tickHz);
            }
            else
                result.Action = F2PanelAction.Starting;
        }
        else if (tick < m.NextAttemptTick)
        {
            result.Action = F2PanelAction.RestartCooldown;
            result.SecondsLeft = Seconds(m.NextAttemptTick - tick, tickHz);
        }
        else
        {
            // This is the only path that enables the button: unarmed, no latch, cooldown elapsed,
            // and temperature acceptable or not required.
            result.Action = F2PanelAction.RestartReady;
            result.IsButton = true;
        }

        return result;
    }
}

/// <summary>Пакет ModuleRestartIntentV1: владение сессией и целостный слой, тик НЕ входит, сервер принимает свежий ввод на своём такте.</summary>
public sealed class F2ModuleRestartIntent
{
    /// <summary>Поколение сессии.</summary>
    public string SessionGeneration { get; set; }
    /// <summary>Версия слоя управления: intent принимается строго со свежей версией и не перезаписывает задачу полёта или запрос износа.</summary>
    public long ControlVersion { get; set; }
    /// <summary>Экземпляр судна.</summary>
    public string ShipInstanceId { get; set; }
    /// <summary>Модуль.</summary>
    public string ModuleId { get; set; }
    /// <summary>Строго растущий порядковый номер первичного нажатия; ретрай того же единичного нажатия им не порождается.</summary>
    public long Sequence { get; set; }
}
