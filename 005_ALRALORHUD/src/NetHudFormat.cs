using System;

namespace ALRALOR.HUD
{
    /// <summary>Чистые функции форматирования и порогов для сетевого status-pill HUD. Без UnityEngine-зависимостей — unit-тестируемо EditMode.</summary>
    public static class NetHudFormat
    {
        /// <summary>Значение метрики ("ping"/"jitter") или "stale"-заглушка. RTT и jitter.</summary>
        public static string Metric(int value, bool observed, bool stale)
        {
            // An unobserved metric shows a dash instead of a misleading 0. Stale beats the value,
            // and numbers use the invariant culture.
            if (!observed) return "—";
            return stale ? "STALE" : value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms";
        }

        // Anti-jitter: jitter показывается квантованным (шагом 5 мс), чтобы при скачущем значении на TV-display цифра не мелькала.
        public static int QuantizeMs(int value, int step)
        {
            // A step of zero or less disables quantizing.
            if (step <= 0) return value;
            // Rounds to the nearest step with midpoints away from zero: with a step of 5, 12 gives
            // 10, 12.5 gives 15, and -12.5 gives -15.
            return step * (int)Math.Round(value / (double)step, MidpointRounding.AwayFromZero);
        }

        // Stall должен читаться в одном pill, не заставляя пользователя сопоставлять три разных экрана.
        public static bool IsStalled(long gapMs, int stallGapMs) => gapMs > stallGapMs;
    }

    /// <summary>Чистые функции color-resolve для network/HUD-полей. Не UnityEngine-зависимо — легко тестировать EditMode.</summary>
    public static class NetStatusColor
    {
        /// <summary>Цвет для ConnectionState. Spec HUD (`unity_client/Assets/Tools/U2HudMockups.cs`): зелёная #7baa52 / жёлтая #e6a833 / красная #d13c2b. Connected — зелёный; Reconnecting/Degraded/Connecting — жёлтый; Disconnected/Failed — красный.</summary>
        public static UnityEngine.Color Resolve(ALRALOR.Network.ConnectionState state,
                                                UnityEngine.Color connected,
                                                UnityEngine.Color degraded,
                                                UnityEngine.Color failed)
        {
            switch (state)
            {
                case ALRALOR.Network.ConnectionState.Connected:    return connected;
                case ALRALOR.Network.ConnectionState.Reconnecting:
                case ALRALOR.Network.ConnectionState.Degraded:
                case ALRALOR.Network.ConnectionState.Connecting:
                    return degraded;
                case ALRALOR.Network.ConnectionState.Fatal:
                case ALRALOR.Network.ConnectionState.Failed:       return failed;
                // States not listed fall to the degraded colour, not to connected.
                default:                                       return degraded;
            }
        }

        // Stall override: even when the state machine still reports Connected, a stale snapshot *is* a
        // connection problem. A lit stall counter must repaint red, not green.
        public static UnityEngine.Color Resolve(ALRALOR.Network.ConnectionState state,
                                                UnityEngine.Color connected,
                                                UnityEngine.Color degraded,
                                                UnityEngine.Color failed,
                                                bool stall)
        {
            // Other states keep their own colour, so Reconnecting and Degraded stay yellow during
            // a stall.
            if (stall && (state == ALRALOR.Network.ConnectionState.Connected || state == ALRALOR.Network.ConnectionState.Connecting)) return failed;
            return Resolve(state, connected, degraded, failed);
        }

        // Current state machine state; the cached state is kept only when there is no state machine.
        public static ALRALOR.Network.ConnectionState ResolveObservedState(
            ALRALOR.Network.ConnectionState cached, ALRALOR.Network.ConnectionStateMachine sm)
        {
            return sm == null ? cached : sm.State;
        }
    }
}
