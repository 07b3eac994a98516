/*
 * Shows ping and jitter pills and colours a status square and label from the connection state.
 * StateChanged and resolver events only update cached fields and force a redraw on the next
 * Update. Update throttles work to refreshIntervalS of unscaled time, pulls telemetry, resyncs the
 * state from the state machine and calls Render. The jitter number is quantized and changes at
 * most once per metricRefreshIntervalS. Subscriptions made in OnEnable are removed in OnDisable
 * through the same bootstrap.
 */
using System.Text;
using ALRALOR.Network;
using UnityEngine;
using UnityEngine.UI;

namespace ALRALOR.HUD
{
    /// <summary>
    /// Сетевой pill-HUD: отображает «ping= X ms» и «jitter= X ms», а также красит индикатор по состоянию соединения.
    /// Подписан на ConnectionStateMachine + LocalEntityResolver; обновляется не чаще refreshIntervalS.
    /// MonoBehaviour: компонент вешается на корневой network pill rect.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetworkPanel : MonoBehaviour
    {
        /// <summary>
        /// If left unassigned, the bootstrap is found once in Awake. When it is null, no events are
        /// wired and telemetry is never read.
        /// </summary>
        [SerializeField] private NetworkBootstrap bootstrap;
        [Tooltip("TMP с числом ping (RTT, ms). v18: значение справа от метки «ping».")]
        [SerializeField] private TMPro.TMP_Text pingText;
        [Tooltip("U2-2ck2: TMP с числом jitter (мс) — заменил мёртвый по TCP loss. v18: значение справа от метки «jitter». Имя поля сохранено ради prefab-сериализации и HUD-билдеров (SetSerialized lossText).")]
        [SerializeField] private TMPro.TMP_Text lossText;
        [Tooltip("Квадрат-индикатор состояния соединения (Image, красится по ConnectionState). Опционален.")]
        [SerializeField] private Image netSquare;
        [Tooltip("Legacy: единый TMP со сводкой сети (Sprint 3 Sandbox). На HUD v18 не используется — данные идут в pingText/lossText.")]
        [SerializeField] private TMPro.TMP_Text targetText;

        [Header("State palette")]
        [Tooltip("Цвет квадрата при штатном соединении (Connected).")]
        [SerializeField] private Color connectedColor = new Color(0.48f, 0.67f, 0.32f);   // #7baa52
        [Tooltip("Цвет квадрата при деградации/переподключении.")]
        [SerializeField] private Color degradedColor  = new Color(0.90f, 0.66f, 0.20f);   // #e6a833
        [Tooltip("Цвет квадрата при разрыве/ошибке соединения.")]
        [SerializeField] private Color failedColor    = new Color(0.82f, 0.23f, 0.17f);   // #d13c2b

        [Tooltip("Период обновления текста/состояния/цвета, с. Слишком частые refresh'ы грузят TMP без видимой пользы.")]
        [SerializeField] private float refreshIntervalS = 0.25f;

        [Tooltip("U2-2ck2: период обновления ЧИСЛА jitter, с (анти-мельтешение). Реже refreshIntervalS — цифра не дрожит. Огибающая peak-hold между обновлениями держит пик, редкий апдейт не теряет выброс.")]
        [SerializeField] private float metricRefreshIntervalS = 1.0f;
        private const int JitterQuantumMs = 5;    // шаг QuantizeMs для jitter, мс (антишум)

        /// <summary>
        /// Reused for the legacy summary so Render does not allocate a new builder each time.
        /// </summary>
        private readonly StringBuilder buffer = new StringBuilder(256);
        private float refreshTimer;
        private float metricRefreshTimer;

        /// <summary>
        /// Cached values drawn by Render. lastState holds the enum's default value until the first
        /// refresh.
        /// </summary>
        private ConnectionState lastState;
        private int lastRtt;
        private bool rttObserved;
        private bool jitterObserved;
        private int lastJitter;
        private bool lastStall;
        private int lastHz;
        private uint? lastEntityId;

        /// <summary>
        /// The component's own text is used only when none of the three text fields is assigned.
        /// </summary>
        private void Awake()
        {
            if (bootstrap == null) bootstrap = FindFirstObjectByType<NetworkBootstrap>();
            // Backward-compatible single-label mode only; normal v18 uses the pills.
            if (targetText == null && pingText == null && lossText == null) targetText = GetComponent<TMPro.TMP_Text>();
        }

        /// <summary>
        /// Renders straight after wiring so the fields are correct without waiting one refresh
        /// interval.
        /// </summary>
        private void OnEnable()
        {
            WireBootstrap();
            Render();
        }
        private void OnDisable() { UnwireBootstrap(); }

        private void WireBootstrap()
        {
            if (bootstrap == null) return;
            var sm = bootstrap.StateMachine;
            var rs = bootstrap.Resolver;
            if (sm != null)
            {
                sm.StateChanged += HandleStateChanged;
            }
            if (rs != null)
            {
                rs.Resolved += HandleEntityResolved;
                rs.Cleared += HandleEntityCleared;
            }
            // Reads the current state directly, so a transition that fired before the subscription
            // is not missed.
            RefreshConnectionState();
        }

        private void UnwireBootstrap()
        {
            if (bootstrap == null) return;
            var sm = bootstrap.StateMachine;
            var rs = bootstrap.Resolver;
            if (sm != null) sm.StateChanged -= HandleStateChanged;
            if (rs != null)
            {
                rs.Resolved -= HandleEntityResolved;
                rs.Cleared -= HandleEntityCleared;
            }
        }

        private void HandleStateChanged(ALRALOR.Network.ConnectionState prev, ALRALOR.Network.ConnectionState next)
        {
            lastState = next;
            // Setting the timer to the full interval makes the next Update pass its threshold
            // check at once.
            refreshTimer = refreshIntervalS;  // перерисовка на следующем Update без задержки
        }

        // Единая точка синхронизации lastState с bootstrap.StateMachine.
        // Вызывается на WireBootstrap в OnEnable и на каждом обновлении в Update, поэтому панель
        // не зависит от того, прошёл ли StateChanged до подписки.
        internal void RefreshConnectionState()
        {
            lastState = NetStatusColor.ResolveObservedState(lastState, bootstrap?.StateMachine);
        }

        private void HandleEntityResolved(uint entityId)
        {
            lastEntityId = entityId;
            refreshTimer = refreshIntervalS;
        }

        private void HandleEntityCleared()
        {
            lastEntityId = null;
            refreshTimer = refreshIntervalS;
        }

        private void Update()
        {
            // Панель — HUD реального времени: время UI в паузе не течёт.
            float dt = Time.unscaledDeltaTime;
            // The jitter timer advances every frame, not only on refresh frames. The refresh timer
            // is reset to zero rather than reduced, so its leftover time is dropped.
            refreshTimer += dt;
            metricRefreshTimer += dt;
            if (refreshTimer < refreshIntervalS) return;
            refreshTimer = 0f;

            if (bootstrap?.Telemetry != null)
            {
                var t = bootstrap.Telemetry;
                lastRtt = t.RttMs;
                rttObserved = t.HasRttSample;
                // Without a jitter sample the placeholder is shown until the next sample arrives.
                if (!t.HasJitterSample) jitterObserved = false;
                lastHz = t.SnapshotsPerSecond;
                // Without config the threshold is int.MaxValue, and a gap greater than that is
                // impossible, so no stall is reported.
                int stallMs = bootstrap.Config != null ? bootstrap.Config.SnapshotStallGapMs : int.MaxValue;
                lastStall = NetHudFormat.IsStalled(t.SnapshotGapMs, stallMs);
                if (t.HasJitterSample)
                {
                    // After a period with no sample, the first new sample shows at once; later
                    // ones wait for the metric interval. With a 5 ms step, 17 becomes 15.
                    if (!jitterObserved || metricRefreshTimer >= metricRefreshIntervalS)
                    {
                        metricRefreshTimer = 0f;
                        jitterObserved = true;
                        // The displayed number changes at most once per metricRefreshInterval (anti-flicker).
                        lastJitter = NetHudFormat.QuantizeMs(t.SnapshotJitterMs, JitterQuantumMs);
                    }
                }
            }
            RefreshConnectionState();

            Render();
        }

        private void Render()
        {
            // Any state other than Connected, or a stall, turns both values to STALE. A metric
            // that was never observed still shows the dash, because Metric checks that first.
            bool stale = lastStall || lastState != ConnectionState.Connected;
            if (pingText != null)
                pingText.text = NetHudFormat.Metric(lastRtt, rttObserved, stale);
            if (lossText != null)
            {
                lossText.text = NetHudFormat.Metric(lastJitter, jitterObserved, stale);
            }

            if (netSquare != null)
                netSquare.color = ColorForState(lastState, lastStall);

            // Метка «связь» красится тем же цветом состояния, что и квадрат.
            var linkLabel = transform.Find("NetLabel")?.GetComponent<TMPro.TMP_Text>();
            if (linkLabel != null) linkLabel.color = ColorForState(lastState, lastStall);

            // Legacy multi-line summary, used only when targetText is set.
            if (targetText != null)
            {
                buffer.Clear();
                buffer.Append("[Network] ").Append(lastState).Append('\n');
                buffer.Append("RTT: ").Append(lastRtt).Append("ms").Append('\n');
                buffer.Append("Jitter: ").Append(lastJitter).Append("ms").Append('\n');
                buffer.Append("Snapshots: ").Append(lastHz).Append("Hz").Append('\n');
                buffer.Append("LocalEntity: ");
                if (lastEntityId.HasValue) buffer.Append(lastEntityId.Value);
                else buffer.Append("unknown");
                targetText.text = buffer.ToString();
            }

        }

        /// <summary>
        /// A stall while Connected or Connecting forces the failed colour. Otherwise the colour
        /// follows the state alone.
        /// </summary>
        private Color ColorForState(ConnectionState state, bool stall)
        {
            return NetStatusColor.Resolve(state, connectedColor, degradedColor, failedColor, stall);
        }

    }
}
