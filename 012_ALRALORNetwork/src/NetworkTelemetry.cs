using System;
using System.Collections.Generic;
using ALRALOR.Shared.Proto;

namespace ALRALOR.Network
{
    /// <summary>
    /// Сетевая телеметрия клиента: RTT измеряется по эхо последней обработанной сервером
    /// последовательности ввода (локальное время минус время отправки), loss — пропуски
    /// tick-окна между снапшотами, jitter — peak-hold огибающая интервалов прихода снапшотов
    /// относительно идеального интервала.
    /// </summary>
    public sealed class NetworkTelemetry
    {
        /// <summary>
        /// 30 samples at about 30 snapshots per second cover roughly one second.
        /// </summary>
        private const int WindowSize = 30; // ~1 с @ 30 Гц
        private const int IdealIntervalMs = 33; // server publish-rate 30Hz (tick 33.33ms); эталон огибающей jitter
        // U2-2ck2 fix (деплой-проверка): sanity-кап на принимаемый inter-arrival. Иначе
        // необработанный >5s gap (пауза кадра, throttling) раздувает peak-hold огибающую
        // и залипает на жёлтом. 5 s >> любого реального pacing.
        private const int InterArrivalSaneCapMs = 5000;
        // U2-2ck2: окно выбора min-RTT базлайна.
        private const int BaselineWindow = 120;
        /// <summary>
        /// Once this count is exceeded, entries older than 5 s are swept; newer entries stay, so
        /// the dictionary can still grow beyond this count.
        /// </summary>
        private const int MaxOutgoingInputTimestamps = 1024;

        private readonly Func<long> nowMs;
        private readonly double envelopeDecay;
        // sequence ввода -> время отправки (мс). Записи удаляются по подтверждению снапшотом
        // и sweep-ом записей старше 5 с при переполнении.
        private readonly Dictionary<ulong, long> outgoingSentAt = new Dictionary<ulong, long>();
        private readonly Queue<int> rttSamples;
        // U2-2ck2: отдельное min-окно RTT для выбора базлайна.
        private readonly Queue<int> rttForBaseline;
        private readonly Queue<bool> lossSamples;

        // Peak-hold огибающая inter-arrival интервалов snapshots: decay на снапшот,
        // пик удерживается и затухает на спокойном участке.
        private double interArrivalEnvelopeMs;
        // Кеши RTT/loss/baseline: O(1)-геттеры, пересчитываются в PushRtt/PushLoss.
        private int cachedRttMs;
        private int cachedLossPercent;
        private int cachedBaselineMs;

        private ulong lastTick;
        private bool hasFirstTick;
        private long lastSnapshotAtMs;
        private bool hasJitterSample;

        public NetworkTelemetry(Func<long> nowMsProvider = null, double envelopeDecay = 0.98)
        {
            nowMs = nowMsProvider ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            this.envelopeDecay = envelopeDecay;
            rttSamples = new Queue<int>(WindowSize);
            rttForBaseline = new Queue<int>(BaselineWindow);
            lossSamples = new Queue<bool>(WindowSize);
        }

        /// <summary>Последнее медианное RTT клиента (мс) — замер снапшота, подтвердившего ввод; 0 = неизвестно.</summary>
        public int RttMs => cachedRttMs;
        /// <summary>True только после успешного input/snapshot measurement; Reset очищает окно.</summary>
        public bool HasRttSample => rttSamples.Count > 0;

        /// <summary>True только после обновления огибающей inter-arrival; первый snapshot не мерит jitter.</summary>
        public bool HasJitterSample => hasJitterSample;

        /// <summary>Оценка loss канала в процентах (пропуски tick-окна).</summary>
        public int LossPercent { get { return cachedLossPercent; } }

        /// <summary>
        /// Зазор (мс) с момента прихода последнего снапшота; -1 = снапшотов ещё не было.
        /// </summary>
        public long SnapshotGapMs => lastSnapshotAtMs == 0 ? -1 : nowMs() - lastSnapshotAtMs;

        public int SnapshotsPerSecond
        {
            get
            {
                // Оценка для диагностики: доля доставленных снапшотов от 30 Гц.
                if (lossSamples.Count < 2) return 0;
                // Example: with 10% loss, 30 * 0.9 = 27 snapshots per second.
                return Math.Max(0, (int)Math.Round(WindowSize * (1.0 - cachedLossPercent / 100.0)));
            }
        }

        public int SnapshotJitterMs
        {
            // Огибающая inter-arrival (peak-hold) минус идеальный интервал IdealIntervalMs.
            get { return Math.Max(0, (int)Math.Round(interArrivalEnvelopeMs - IdealIntervalMs)); }
        }

        /// <summary>
        /// U2-2ck2: базлайн RTT клиента (мс) — min по расширенному окну; 0 =
        /// образцов нет. Вход относительного RTT-сравнения.
        /// </summary>
        public int RttBaselineMs
        {
            get { return cachedBaselineMs; }
        }

        public void OnInputSent(ulong sequence)
        {
            // A repeated sequence overwrites the earlier send time.
            outgoingSentAt[sequence] = nowMs();
            if (outgoingSentAt.Count > MaxOutgoingInputTimestamps)
            {
                const long stallAbandonMs = 5000;
                long cutoff = nowMs() - stallAbandonMs;
                List<ulong> staleKeys = new List<ulong>();
                foreach (KeyValuePair<ulong, long> entry in outgoingSentAt)
                {
                    if (entry.Value < cutoff) staleKeys.Add(entry.Key);
                }
                foreach (ulong key in staleKeys) outgoingSentAt.Remove(key);
            }
        }

        public void OnSnapshot(WorldSnapshotProto snapshot, uint? localEntityId)
        {
            long now = nowMs();

            // Loss: разрыв tick-окна между снапшотами = потерянные tick-ы.
            if (hasFirstTick)
            {
                if (snapshot.Tick > lastTick)
                {
                    // Example: last tick 10 and new tick 14 give a gap of 3, so three misses and
                    // one hit are pushed. The checked cast throws if the difference does not fit
                    // in a long.
                    long gap = checked((long)(snapshot.Tick - lastTick)) - 1;
                    // Misses are capped at the window size, since extra misses would be dequeued
                    // immediately.
                    for (long i = 0; i < Math.Min(gap, WindowSize); i++) PushLoss(true);
                    PushLoss(false);
                    lastTick = snapshot.Tick;
                }
                // snapshot.Tick <= lastTick — поздний дубликат, в окно не идёт.
            }
            else
            {
                lastTick = snapshot.Tick;
                hasFirstTick = true;
                PushLoss(false);
            }

            // Jitter = огибающая inter-arrival интервалов относительно publish-rate 30 Гц.
            if (lastSnapshotAtMs != 0)
            {
                // The arrival time is recorded even when the interval is rejected, so the next
                // interval is measured from this snapshot.
                long interArrivalMs = now - lastSnapshotAtMs;
                // Sanity-кап: gap >5s = пауза кадра/throttling, не реальный jitter.
                if (interArrivalMs > 0 && interArrivalMs < InterArrivalSaneCapMs)
                {
                    hasJitterSample = true;
                    // Example with decay 0.98: an envelope of 100 ms followed by a 33 ms interval
                    // gives max(98, 33) = 98 ms.
                    interArrivalEnvelopeMs = Math.Max(interArrivalEnvelopeMs * envelopeDecay, interArrivalMs);
                }
            }
            lastSnapshotAtMs = now;

            // RTT: снапшот отдаёт последнюю обработанную сервером последовательность ввода
            // локального игрока; подтверждённые записи удаляются.
            if (localEntityId.HasValue)
            {
                EntitySnapshotProto local = null;
                foreach (var e in snapshot.Entities)
                {
                    if (e.EntityId == localEntityId.Value) { local = e; break; }
                }
                if (local != null && local.LastProcessedSequence > 0)
                {
                    ulong lastAck = local.LastProcessedSequence;
                    // RTT is measured only when the acknowledged sequence was still tracked; if
                    // its entry was swept, nothing is measured and nothing is removed.
                    if (outgoingSentAt.TryGetValue(lastAck, out var sentAt))
                    {
                        // The value is clamped to int.MaxValue before the cast; a negative value
                        // from a clock going backwards is dropped.
                        int rtt = (int)Math.Min(int.MaxValue, now - sentAt);
                        if (rtt >= 0) PushRtt(rtt);
                        List<ulong> ackedKeys = new List<ulong>();
                        foreach (KeyValuePair<ulong, long> entry in outgoingSentAt)
                        {
                            // Every sequence at or below the acknowledged one is removed,
                            // including those that were never echoed.
                            if (entry.Key <= lastAck) ackedKeys.Add(entry.Key);
                        }
                        foreach (ulong key in ackedKeys) outgoingSentAt.Remove(key);
                    }
                }
            }
        }

        public void Reset()
        {
            outgoingSentAt.Clear();
            rttSamples.Clear();
            rttForBaseline.Clear();
            lossSamples.Clear();
            lastTick = 0;
            hasFirstTick = false;
            lastSnapshotAtMs = 0;
            hasJitterSample = false;
            interArrivalEnvelopeMs = 0;
            cachedRttMs = 0;
            cachedLossPercent = 0;
            cachedBaselineMs = 0;
        }

        private void PushRtt(int rtt)
        {
            while (rttSamples.Count >= WindowSize) rttSamples.Dequeue();
            rttSamples.Enqueue(rtt);
            cachedRttMs = ComputeMedian(rttSamples);
            while (rttForBaseline.Count >= BaselineWindow) rttForBaseline.Dequeue();
            rttForBaseline.Enqueue(rtt);
            // baseline = min по расширенному окну.
            int minV = int.MaxValue;
            foreach (int r in rttForBaseline) if (r < minV) minV = r;
            // The queue always holds at least the sample just added, so this yields the true
            // minimum of the window.
            cachedBaselineMs = minV == int.MaxValue ? 0 : minV;
        }

        private void PushLoss(bool missed)
        {
            while (lossSamples.Count >= WindowSize) lossSamples.Dequeue();
            lossSamples.Enqueue(missed);
            // loss % считается по заполненной части окна.
            int missedCount = 0;
            foreach (bool m in lossSamples) if (m) missedCount++;
            // Example: 3 misses among 30 samples give 10%; with only one sample the result is
            // either 0% or 100%.
            cachedLossPercent = (int)Math.Round(100.0 * missedCount / lossSamples.Count);
        }

        private static int ComputeMedian(IEnumerable<int> samples)
        {
            List<int> sorted = new List<int>(samples);
            if (sorted.Count == 0) return 0;
            sorted.Sort();
            int mid = sorted.Count / 2;
            // With an even count, the integer mean of the two middle values is used: 40 and 45
            // give 42.
            if (sorted.Count % 2 == 0) return (sorted[mid - 1] + sorted[mid]) / 2;
            return sorted[mid];
        }
    }
}
