/*
 * Turns a recorded renderer session, stored as per-frame and per-event CSV rows, into a smoothness
 * report with a 0–100 score. Rows are parsed into FrameSample and EventSample objects, either from
 * one pair of files or from every chunk file in a directory sorted by its first time_ms. Analyze
 * then fills a SmoothnessReport stage by stage: duration and sample rate, implementation residual
 * and frame jump, intrinsic jerk, lateral oscillation and direction stability, reference-relative
 * distance, and reconcile diagnostics. The scoring stage reads what all earlier stages wrote, so
 * it must run last. The report round-trips through JSON using one shared set of serializer
 * options.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ALRALOR.Shared.Math;

namespace ALRALOR.Shared.Smoothness
{
    using Math = System.Math;

    /// <summary>
    /// Per-frame наблюдение паттерна renderer'а. Поля 1:1 соответствуют колонкам
    /// <c>frames.csv</c> (ADR-002 §3.5). После Cycle 9 (2026-04-29) добавлено поле
    /// <see cref="RenderSegmentMode"/> — отражение <c>_renderSegmentMode</c>
    /// EstimatedPositionService.
    /// Pure-CLR — никаких Unity-зависимых типов (тестируется в
    /// <c>tests/ExplorationSharedTests/EditMode</c>).
    /// </summary>
    public sealed class FrameSample
    {
        /// <summary>
        /// Timestamp in milliseconds. Duration, sample rate and the after-event windows are derived
        /// from first, last and neighbouring values, so the analysis assumes rows arrive in
        /// ascending time order.
        /// </summary>
        public double TimeMs;

        /// <summary>
        /// Rendered pose of the frame. Every metric is measured on these values, and the rotation
        /// sets the heading used for the body-frame lateral projection.
        /// </summary>
        public Single VisualPosX;
        public Single VisualPosY;
        public Single VisualRotRad;
        public Single VisualVelX;
        public Single VisualVelY;

        /// <summary>
        /// Position the renderer was expected to show. The implementation residual is the largest
        /// per-frame distance between this point and the visual position.
        /// </summary>
        public Single ExpectedHermitePosX;
        public Single ExpectedHermitePosY;
        public Single ExpectedHermiteVelX;
        public Single ExpectedHermiteVelY;

        public Single PredictedPosX;
        public Single PredictedPosY;
        public Single PredictedVelX;
        public Single PredictedVelY;

        /// <summary>
        /// Input-only trajectory. The reference-relative metric is the 95th percentile of its
        /// per-frame distance to the visual position.
        /// </summary>
        public Single InputOnlyPosX;
        public Single InputOnlyPosY;
        public Single InputOnlyVelX;
        public Single InputOnlyVelY;

        /// <summary>
        /// Cycle 9 (ADR-002 §6.10): режим активного render-сегмента в
        /// <c>EstimatedPositionService</c> — <c>"transition"</c> /
        /// <c>"steady_state"</c> / <c>"history_lock"</c>. Значение берётся из
        /// колонки 18 <c>frames.csv</c> как есть.
        /// </summary>
        public String RenderSegmentMode = String.Empty;

        /// <summary>
        /// Parsed from column index 19, the last of the twenty columns a frames row must have to be
        /// loaded.
        /// </summary>
        public Int32 InputQueueLen;
    }

    /// <summary>
    /// Per-event наблюдение (1 row events.csv, ADR-002 §3.5).
    /// </summary>
    public sealed class EventSample
    {
        /// <summary>
        /// TimeMs shares the frames' millisecond scale, because it is used to locate the 500 ms
        /// after-event window in the frame list.
        /// </summary>
        public Double TimeMs;
        /// <summary>
        /// Selects which reconcile counter an event increments. Kinds that match no case increment
        /// no counter but still take part in the maximum pre-reconcile error.
        /// </summary>
        public String EventKind = String.Empty;
        public Double PreReconcileErrorM;
        public Int32 AntiReversalClamped;
        public Int32 TeleportSnap;
        public Double CorrectionDebtMAfterEvent;
    }

    /// <summary>
    /// Итоговый report analyzer'а (ADR-002 §3.6).
    /// </summary>
    public sealed class SmoothnessReport
    {
        /// <summary>
        /// The JSON name comes from this attribute, not from the property name. Changing the
        /// attribute string changes the output, and earlier reports would no longer map onto the
        /// property.
        /// </summary>
        [JsonPropertyName("scenario")]
        public String Scenario { get; set; } = String.Empty;

        [JsonPropertyName("mode")]
        public String Mode { get; set; } = String.Empty;

        [JsonPropertyName("duration_sec")]
        public Double DurationSec { get; set; }

        [JsonPropertyName("frame_count")]
        public Int32 FrameCount { get; set; }

        [JsonPropertyName("sample_rate_hz")]
        public Double SampleRateHz { get; set; }

        [JsonPropertyName("implementation")]
        public ImplementationResidual Implementation { get; set; } = new ImplementationResidual();

        [JsonPropertyName("perceptual")]
        public PerceptualMetrics Perceptual { get; set; } = new PerceptualMetrics();

        [JsonPropertyName("reconcile")]
        public ReconcileDiagnostics Reconcile { get; set; } = new ReconcileDiagnostics();

        [JsonPropertyName("score")]
        public SmoothnessScore Score { get; set; } = new SmoothnessScore();

        /// <summary>
        /// Written only when non-null. Analyze never assigns it, so it appears only if a caller
        /// sets it before ToJson.
        /// </summary>
        [JsonPropertyName("baseline_comparison")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public BaselineComparison? BaselineComparison { get; set; }

        /// <summary>
        /// Indented output; NaN and infinite doubles are written as named literals, so a non-finite
        /// metric serializes instead of making the serializer throw.
        /// </summary>
        public String ToJson()
        {
            return JsonSerializer.Serialize(this, SerializerOptions);
        }

        /// <summary>
        /// Uses the same options as ToJson, so named floating-point literals written there parse
        /// back. The JSON text "null" yields a null report.
        /// </summary>
        public static SmoothnessReport? FromJson(String json)
        {
            return JsonSerializer.Deserialize<SmoothnessReport>(json, SerializerOptions);
        }

        private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
        };
    }

    /// <summary>
    /// The threshold is copied from the options next to the measured maximum jump so that readers
    /// of the report can compare the two; this analyzer does not compare them itself.
    /// </summary>
    public sealed class ImplementationResidual
    {
        [JsonPropertyName("max_implementation_residual_m")]
        public Double MaxImplementationResidualM { get; set; }

        [JsonPropertyName("max_frame_visual_jump_m")]
        public Double MaxFrameVisualJumpM { get; set; }

        [JsonPropertyName("max_frame_visual_jump_threshold_m")]
        public Double MaxFrameVisualJumpThresholdM { get; set; }
    }

    public sealed class PerceptualMetrics
    {
        [JsonPropertyName("intrinsic")]
        public IntrinsicMetrics Intrinsic { get; set; } = new IntrinsicMetrics();

        [JsonPropertyName("reference_relative")]
        public ReferenceRelativeMetrics ReferenceRelative { get; set; } = new ReferenceRelativeMetrics();
    }

    public sealed class IntrinsicMetrics
    {
        /// <summary>
        /// max ‖d³VisualPos/dt³‖ / max(1, ‖VisualVel‖), м/с⁴ (после 2nd-order detrend).
        /// </summary>
        [JsonPropertyName("jerk_per_speed")]
        public Double JerkPerSpeed { get; set; }

        /// <summary>
        /// Body-frame поперечная компонента в спектральном диапазоне 0.5–2 Гц
        /// (drift correction зона). Single-sided amplitude, м.
        /// </summary>
        [JsonPropertyName("body_frame_lateral_oscillation_0_5_2hz")]
        public Double BodyFrameLateralOscillation05_2Hz { get; set; }

        /// <summary>Body-frame поперечная 28–32 Гц (verlet-like jitter, T8 target).</summary>
        [JsonPropertyName("body_frame_lateral_oscillation_28_32hz")]
        public Double BodyFrameLateralOscillation28_32Hz { get; set; }

        /// <summary>Body-frame поперечная 9–16 Гц (indirect Hermite 3-edge residual, T6 target).</summary>
        [JsonPropertyName("body_frame_lateral_oscillation_9_16hz")]
        public Double BodyFrameLateralOscillation9_16Hz { get; set; }

        /// <summary>
        /// 1.0 = нет изменения направления поперечного ускорения за сессию;
        /// exp(-changesPerSec / 5) — стремится к 0 при частой смене направления
        /// (oscillation = дрожание).
        /// </summary>
        [JsonPropertyName("direction_stability_score")]
        public Double DirectionStabilityScore { get; set; }
    }

    public sealed class ReferenceRelativeMetrics
    {
        /// <summary>
        /// Metres. Analyze returns before this stage for an empty session, so the value always
        /// comes from at least one frame.
        /// </summary>
        [JsonPropertyName("visual_vs_input_only_p95_m")]
        public Double VisualVsInputOnlyP95M { get; set; }

        /// <summary>
        /// Null, если reference trajectory не задан в options или файл
        /// отсутствует.
        /// </summary>
        [JsonPropertyName("visual_vs_baseline_trajectory_p95_m")]
        public Double? VisualVsBaselineTrajectoryP95M { get; set; }

        /// <summary>
        /// Всегда null — TS reference analyzer'ом не вычисляется.
        /// </summary>
        [JsonPropertyName("visual_vs_ts_reference_p95_m")]
        public Double? VisualVsTsReferenceP95M { get; set; }
    }

    /// <summary>
    /// Hand-rolled CSV-driven анализатор smoothness. Pure-CLR класс — все
    /// вычисления детерминированы для тестов в <c>tests/ExplorationSharedTests</c>
    /// (synthetic frames CSV → expected score diapason).
    ///
    /// Pipeline (ADR-002 §3.2):
    ///   1. Load frames.csv + events.csv.
    ///   2. Compute sample rate from time_ms.
    ///   3. Implementation residual + max_frame_visual_jump_m.
    ///   4. Intrinsic perceptual: jerk_per_speed (2nd-order detrend), Goertzel
    ///      lateral oscillation 0.5–2 / 28–32 / 9–16 Hz, direction_stability_score.
    ///   5. Reference-relative perceptual: visual_vs_input_only P95.
    ///   6. Reconcile diagnostics: counts + Pearson correlation between
    ///      pre_reconcile_error_m и jerk peak в 500 ms after-event window.
    ///   7. Score 0–100 с документированными весами.
    /// </summary>
    public static class SmoothnessAnalyzer
    {
        /// <summary>
        /// Анализирует <paramref name="frames"/> + <paramref name="events"/> и
        /// возвращает готовый <see cref="SmoothnessReport"/>.
        /// </summary>
        public static SmoothnessReport Analyze(
            IReadOnlyList<FrameSample> frames,
            IReadOnlyList<EventSample> events,
            SmoothnessAnalyzerOptions options)
        {
            // Null arguments are rejected up front, but an empty frame list is a valid input and
            // gets an empty report.
            if (frames == null)
                throw new ArgumentNullException(nameof(frames));
            if (events == null)
                throw new ArgumentNullException(nameof(events));
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            // FrameCount is set before the empty check, so even an empty report states 0 frames.
            SmoothnessReport report = new SmoothnessReport
            {
                Scenario = options.Scenario,
                Mode = options.Mode,
                FrameCount = frames.Count
            };

            // Only the jump threshold is filled. Every metric and the score keep their defaults
            // because the compute stages, ComputeScore included, are skipped.
            if (frames.Count == 0)
            {
                // Пустая сессия — возвращаем пустой отчёт без exceptions (полезно
                // для tooling, который может вызвать Analyze до полного прогрева).
                report.Implementation.MaxFrameVisualJumpThresholdM =
                    options.MaxFrameVisualJumpThresholdM;
                return report;
            }

            // Only the first and last timestamps are used. For example, 0 ms to 2500 ms gives 2.5
            // s, no matter how frames are spaced in between.
            report.DurationSec = (frames[frames.Count - 1].TimeMs - frames[0].TimeMs) / 1000.0;
            report.SampleRateHz = EstimateSampleRate(frames);

            // Each stage writes into its own section of the report. ComputeScore reads the
            // intrinsic, reference-relative and reconcile sections, so it has to stay after them.
            ComputeImplementationResidual(frames, options, report.Implementation);
            ComputeIntrinsic(frames, report.SampleRateHz, options, report.Perceptual.Intrinsic);
            ComputeReferenceRelative(frames, options, report.Perceptual.ReferenceRelative);
            ComputeReconcileDiagnostics(frames, events, report.Reconcile);
            ComputeScore(report);

            return report;
        }

        /// <summary>
        /// Загружает CSV-файлы из ADR-002 §3.5 и делегирует в
        /// <see cref="Analyze"/>.
        /// </summary>
        public static SmoothnessReport AnalyzeFiles(
            String framesCsvPath,
            String eventsCsvPath,
            SmoothnessAnalyzerOptions options)
        {
            // Null, empty or nonexistent paths load as empty lists rather than throwing. A missing
            // events file therefore yields a report with zero reconciles.
            List<FrameSample> frames = LoadFrames(framesCsvPath);
            List<EventSample> events = LoadEvents(eventsCsvPath);
            return Analyze(frames, events, options);
        }

        /// <summary>
        /// P2 ADR-P2-001 §3.3: агрегирует все disconnect-chunk'и одного
        /// (session-id) — глобит <c>frames*.csv</c> + <c>events*.csv</c> в
        /// <paramref name="sessionDir"/>, загружает их последовательно по
        /// возрастанию первого time_ms, делегирует в
        /// <see cref="Analyze(IReadOnlyList{FrameSample}, IReadOnlyList{EventSample}, SmoothnessAnalyzerOptions)"/>.
        ///
        /// Contract: disconnect-reset chunk'и перезапускают monotonic time_ms
        /// (по ADR-P2-001 §3.3) — но аллокация frame lifecycle (sampleCount,
        /// time_ms_begin) непрерывна как Phase 1 baseline (ADR-P2-001 §4.11).
        /// Сортировка по первому time_ms каждого chunk-файла реконструирует
        /// хронологическую последовательность для analyzer math (intrinsic
        /// Goertzel ожидает uniform sample-grid по sample-rate).
        ///
        /// Tie-break: при совпадении первого time_ms — lexicographic ordinal
        /// comparison путей (детерминизм, F-P2-073).
        /// </summary>
        public static SmoothnessReport AnalyzeDirectory(
            String sessionDir,
            SmoothnessAnalyzerOptions options)
        {
            // Null and empty strings are rejected with ArgumentException, and a directory that
            // does not exist with DirectoryNotFoundException, before any files are touched.
            if (String.IsNullOrEmpty(sessionDir))
                throw new ArgumentException(
                    "sessionDir не может быть пустым.",
                    nameof(sessionDir));
            if (!Directory.Exists(sessionDir))
                throw new DirectoryNotFoundException(
                    $"Session directory не найден: {sessionDir}");

            // Шаг 1: glob всех chunk'ов одного session'а.
            String[] framePaths = Directory.GetFiles(sessionDir, "frames*.csv");
            // Matches names such as frames.csv and frames_2.csv in the top directory only;
            // subdirectories are not searched.
            String[] eventPaths = Directory.GetFiles(sessionDir, "events*.csv");

            // Шаг 2: sort by first time_ms с ordinal tie-break. Files без
            // detectable first time_ms (empty / corrupt) — sorted last
            // (fallback +∞ в comparer).
            Array.Sort(framePaths, CompareByFirstTimeMs);
            // Events are sorted separately from frames. Frames and events relate only through
            // TimeMs, never through file pairing.
            Array.Sort(eventPaths, CompareByFirstTimeMs);

            // Шаг 3: load + concatenate.
            List<FrameSample> allFrames = new List<FrameSample>();
            // Chunks are appended whole in sorted order. Rows keep their in-file order, and no
            // timestamps are shifted or re-sorted across chunk boundaries.
            foreach (String framePath in framePaths)
                allFrames.AddRange(LoadFrames(framePath));

            var allEvents = new List<EventSample>();
            // With no matching files both lists stay empty, and Analyze then returns the empty
            // report.
            foreach (String eventPath in eventPaths)
                allEvents.AddRange(LoadEvents(eventPath));

            // Шаг 4: пустая session — graceful no-op (Analyze returns empty report).

            // Шаг 5: delegate в existing Analyze API.
            return Analyze(allFrames, allEvents, options);
        }

        /// <summary>
        /// Comparer: паре имён CSV-файлов → numeric ordering by first time_ms
        /// с lexicographic fallback. Empty / unparseable first line — +∞
        /// (файлы без meaning sorted last).
        /// F-P2-073 determinism contract.
        /// </summary>
        internal static int CompareByFirstTimeMs(String pathA, String pathB)
        {
            // Each comparison reopens both files to read their first timestamps.
            Double timeA = ReadFirstTimeMs(pathA);
            Double timeB = ReadFirstTimeMs(pathB);

            // Double.CompareTo treats two PositiveInfinity values as equal, so two unreadable
            // files fall through to the path tie-break. A first field that parses as NaN ranks
            // below every number and sorts first.
            Int32 timeCompare = timeA.CompareTo(timeB);
            if (timeCompare != 0)
                return timeCompare;

            // Lexicographic ordinal — deterministic tie-break (e.g., два
            // empty / NaN файла). Ordinal (not current-culture) чтобы
            // cross-platform numeric stability.
            return StringComparer.Ordinal.Compare(pathA, pathB);
        }

        /// <summary>
        /// Прочитать первую time_ms строку из CSV. <see cref="Double.PositiveInfinity"/>
        /// на отсутствие header / non-numeric first time_ms (sort puts
        /// corrupt files last).
        /// </summary>
        private static Double ReadFirstTimeMs(String path)
        {
            // Only the first non-blank row after the header is examined. For example, a row
            // starting "12.5," returns 12.5, while "abc," returns positive infinity without
            // reading further rows.
            try
            {
                using var reader = new StreamReader(path);
                String? header = reader.ReadLine();
                if (header == null)
                    return Double.PositiveInfinity;

                // Skip blank lines до первой data row.
                String? line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (String.IsNullOrWhiteSpace(line))
                        continue;
                    Int32 comma = line.IndexOf(',');
                    // A row with no comma is treated as a single field.
                    String firstField = comma >= 0 ? line.Substring(0, comma) : line;
                    if (Double.TryParse(
                        firstField,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out Double firstTime))
                    {
                        return firstTime;
                    }
                    return Double.PositiveInfinity;
                }
                return Double.PositiveInfinity;
            }
            catch (IOException)
            {
                // Only IOException, which includes file-not-found, maps to positive infinity.
                // Other exception types propagate out of the comparer.
                return Double.PositiveInfinity;
            }
        }

        // ---------- implementation residual ---------------------------------

        private static void ComputeImplementationResidual(
            IReadOnlyList<FrameSample> frames,
            SmoothnessAnalyzerOptions options,
            ImplementationResidual outImpl)
        {
            // One pass computes two maxima: the residual is checked at every frame, while the jump
            // only starts at the second frame because it needs a predecessor.
            Double maxResidual = 0d;
            Double maxJump = 0d;

            for (Int32 i = 0; i < frames.Count; i++)
            {
                FrameSample f = frames[i];

                Double dx = f.VisualPosX - f.ExpectedHermitePosX;
                Double dy = f.VisualPosY - f.ExpectedHermitePosY;
                Double residual = Math.Sqrt(dx * dx + dy * dy);
                if (residual > maxResidual)
                    maxResidual = residual;

                // The jump is the straight-line distance between consecutive visual positions in
                // row order. For example, (0,0) then (3,4) is 5 m. With a single frame it stays 0.
                if (i > 0)
                {
                    FrameSample prev = frames[i - 1];
                    Double jx = f.VisualPosX - prev.VisualPosX;
                    Double jy = f.VisualPosY - prev.VisualPosY;
                    Double jump = Math.Sqrt(jx * jx + jy * jy);
                    if (jump > maxJump)
                        maxJump = jump;
                }
            }

            outImpl.MaxImplementationResidualM = maxResidual;
            outImpl.MaxFrameVisualJumpM = maxJump;
            // Copied even when the jump is 0, so the report always carries the threshold it should
            // be read against.
            outImpl.MaxFrameVisualJumpThresholdM = options.MaxFrameVisualJumpThresholdM;
        }

        // ---------- intrinsic perceptual ------------------------------------

        private static void ComputeIntrinsic(
            IReadOnlyList<FrameSample> frames,
            Double sampleRateHz,
            SmoothnessAnalyzerOptions options,
            IntrinsicMetrics outIntrinsic)
        {
            // With fewer than four frames or a non-positive rate, such as identical timestamps,
            // every intrinsic metric stays at zero. That includes DirectionStabilityScore, which
            // ComputeScore turns into the full 0.3 stability penalty.
            if (frames.Count < 4 || sampleRateHz <= 0)
                return;

            // ADR-002 §13.4 + Codex F-ana-3 mitigation: 2nd-order polynomial
            // detrend per axis ПЕРЕД jerk-расчётом. Defends от drift-induced spikes.
            Int32 n = frames.Count;

            // Positions are widened to double and detrended over the whole session. Removing the
            // best-fit quadratic per axis keeps steady motion and constant acceleration out of the
            // jerk and oscillation figures.
            Double[] xs = frames.Select(f => (Double)f.VisualPosX).ToArray();
            Double[] ys = frames.Select(f => (Double)f.VisualPosY).ToArray();
            Double[] detrendedX = DetrendPolynomial(xs, 2);
            Double[] detrendedY = DetrendPolynomial(ys, 2);

            // jerk-per-speed: max ‖Δ³x_t‖ / max(1, ‖V_t‖).
            // Δ³x_t = (x_t - 3 x_{t-1} + 3 x_{t-2} - x_{t-3}) * fs³
            // (backward-difference approximation).
            outIntrinsic.JerkPerSpeed = ComputeJerkPerSpeed(
                detrendedX, detrendedY, frames, sampleRateHz);

            // Body-frame lateral oscillation: проекция detrended позиции на ось,
            // перпендикулярную root heading. Π/2 rotation от visual_rot_rad:
            // normal = (-sin(rot), cos(rot)).
            Single[] lateralBody = new Single[n];
            // The normal (-sin, cos) is perpendicular to the heading (cos, sin). For example, rot
            // 0 gives normal (0,1), so lateral equals detrended Y; rot π/2 gives (-1,0), so
            // lateral equals minus detrended X.
            for (Int32 i = 0; i < n; i++)
            {
                Double rot = frames[i].VisualRotRad;
                Double normalX = -Math.Sin(rot);
                Double normalY = Math.Cos(rot);
                Double lateral = normalX * detrendedX[i] + normalY * detrendedY[i];
                // Narrowed to Single because BandAmplitude is passed a Single array.
                lateralBody[i] = (Single)lateral;
            }

            // All three bands read the same lateral series at the rate estimated from the first
            // and last timestamps, so uneven frame spacing is not accounted for.
            outIntrinsic.BodyFrameLateralOscillation05_2Hz =
                Goertzel.BandAmplitude(lateralBody, sampleRateHz, 0.5d, 2.0d, 0.5d);
            outIntrinsic.BodyFrameLateralOscillation9_16Hz =
                Goertzel.BandAmplitude(lateralBody, sampleRateHz, 9.0d, 16.0d, 0.5d);
            outIntrinsic.BodyFrameLateralOscillation28_32Hz =
                Goertzel.BandAmplitude(lateralBody, sampleRateHz, 28.0d, 32.0d, 0.5d);

            // direction_stability_score: assign sign к каждому lateral-acceleration
            // sample (1-frame backward difference body-frame lateral). Считаем
            // частоту смены sign — 0 Hz = stable (1.0), высокочастотный
            // oscillation = drops к 0.
            outIntrinsic.DirectionStabilityScore =
                ComputeDirectionStability(frames, sampleRateHz);
        }

        /// <summary>
        /// Polynomial detrend: fit polynomial of given degree к series,
        /// subtract. Used per-axis.
        ///
        /// Solver: Gaussian elimination над normal equations of the linear
        /// system A^T A c = A^T b, where A row i = [1, x_i, x_i², ..., x_i^deg],
        /// b = series. Точность достаточна для degree ≤ 5 (numerical drift
        /// negligible за smoothness use case).
        /// </summary>
        internal static Double[] DetrendPolynomial(Double[] series, Int32 degree)
        {
            // An empty input returns an empty array.
            Int32 n = series.Length;
            if (n == 0)
                return Array.Empty<Double>();
            // With n ≤ degree+1, for example three points for a quadratic, the input is returned
            // as an unchanged copy, never the caller's own array.
            if (n <= degree + 1)
            {
                // Degenerate — нечем fit. Return as-is.
                return (Double[])series.Clone();
            }

            // Normalize x into [-0.5, 0.5] для численной стабильности.
            Double halfN = (n - 1) / 2.0;
            Double invN = 1.0 / n;
            // Maps index to a centred coordinate. For example, n = 5 gives halfN 2 and invN 0.2,
            // so x runs -0.4, -0.2, 0, 0.2, 0.4. Dividing by n rather than n-1 keeps every x
            // strictly inside [-0.5, 0.5].
            Double XAt(Int32 idx) => (idx - halfN) * invN;

            Int32 terms = degree + 1;
            Double[,] ata = new Double[terms, terms];
            Double[] atb = new Double[terms];
            // Normal-matrix entry (row, col) equals Σx^(row+col), with exponents from 0 to
            // 2·degree. One pass over the samples therefore fills the whole matrix.
            Double[] powerSums = new Double[2 * degree + 1];

            // Pre-compute Σ x^k для k = 0..2*degree.
            for (Int32 i = 0; i < n; i++)
            {
                Double x = XAt(i);
                Double xp = 1.0;
                for (Int32 k = 0; k < powerSums.Length; k++)
                {
                    powerSums[k] += xp;
                    xp *= x;
                }
            }

            for (Int32 row = 0; row < terms; row++)
            {
                for (Int32 col = 0; col < terms; col++)
                {
                    ata[row, col] = powerSums[row + col];
                }
            }

            // b[row] = Σ x^row * y_i.
            for (Int32 i = 0; i < n; i++)
            {
                Double x = XAt(i);
                Double y = series[i];
                Double xp = 1.0;
                for (Int32 row = 0; row < terms; row++)
                {
                    // Right-hand side: the sum over samples of x^row times the sample value, built
                    // with the same running power as the matrix.
                    atb[row] += xp * y;
                    xp *= x;
                }
            }

            // Gaussian elimination с partial pivoting.
            Double[] coeffs = SolveLinearSystem(ata, atb);

            // Subtract fitted polynomial.
            Double[] residual = new Double[n];
            for (Int32 i = 0; i < n; i++)
            {
                Double x = XAt(i);
                Double yFit = 0;
                Double xp = 1.0;
                for (Int32 k = 0; k < terms; k++)
                {
                    yFit += coeffs[k] * xp;
                    xp *= x;
                }
                // If the solver reports a singular system it returns all-zero coefficients. The
                // fit is then zero and the residual equals the input series.
                residual[i] = series[i] - yFit;
            }

            return residual;
        }

        /// <summary>
        /// Solves a square system by Gaussian elimination with partial pivoting on an augmented
        /// copy, so the caller's matrix and vector are not modified. It returns all zeros when a
        /// pivot is effectively zero.
        /// </summary>
        private static Double[] SolveLinearSystem(Double[,] a, Double[] b)
        {
            Int32 n = b.Length;
            // Augmented matrix.
            Double[,] m = new Double[n, n + 1];
            for (Int32 r = 0; r < n; r++)
            {
                for (Int32 c = 0; c < n; c++)
                    m[r, c] = a[r, c];
                m[r, n] = b[r];
            }

            for (Int32 pivot = 0; pivot < n; pivot++)
            {
                // Partial pivoting.
                Int32 maxRow = pivot;
                Double maxAbs = Math.Abs(m[pivot, pivot]);
                for (Int32 r = pivot + 1; r < n; r++)
                {
                    Double abs = Math.Abs(m[r, pivot]);
                    if (abs > maxAbs)
                    {
                        maxAbs = abs;
                        maxRow = r;
                    }
                }

                // The row with the largest absolute value in the pivot column is swapped up,
                // right-hand column included, to limit round-off.
                if (maxRow != pivot)
                {
                    for (Int32 c = 0; c <= n; c++)
                    {
                        Double tmp = m[pivot, c];
                        m[pivot, c] = m[maxRow, c];
                        m[maxRow, c] = tmp;
                    }
                }

                Double pv = m[pivot, pivot];
                // The threshold is absolute, not scaled to the matrix, so a very small but
                // well-conditioned system would also be treated as singular.
                if (Math.Abs(pv) < 1e-12)
                {
                    // Singular — return zeros (caller treats as no fit).
                    return new Double[n];
                }

                for (Int32 r = pivot + 1; r < n; r++)
                {
                    Double factor = m[r, pivot] / pv;
                    for (Int32 c = pivot; c <= n; c++)
                        m[r, c] -= factor * m[pivot, c];
                }
            }

            Double[] x = new Double[n];
            // Back substitution from the last row. Each diagonal entry passed the pivot check, so
            // the division has a non-zero divisor.
            for (Int32 r = n - 1; r >= 0; r--)
            {
                Double sum = m[r, n];
                for (Int32 c = r + 1; c < n; c++)
                    sum -= m[r, c] * x[c];
                x[r] = sum / m[r, r];
            }
            return x;
        }

        /// <summary>
        /// Third backward difference divided by dt³. Coefficients 1, -3, 3, -1 cancel any
        /// quadratic: samples 0, 1, 4, 9 give 9-12+3-0 = 0. At 60 Hz, dt³ = 1/216000, so a third
        /// difference of 0.001 m becomes 216 m/s³.
        /// </summary>
        private static Double ComputeJerkPerSpeed(
            Double[] detrendedX,
            Double[] detrendedY,
            IReadOnlyList<FrameSample> frames,
            Double sampleRateHz)
        {
            Int32 n = detrendedX.Length;
            if (n < 4) return 0;

            Double dt = 1.0 / sampleRateHz;
            Double dt3 = dt * dt * dt;
            Double maxRatio = 0;

            for (Int32 i = 3; i < n; i++)
            {
                Double jx = (detrendedX[i] - 3 * detrendedX[i - 1] + 3 * detrendedX[i - 2] - detrendedX[i - 3]) / dt3;
                Double jy = (detrendedY[i] - 3 * detrendedY[i - 1] + 3 * detrendedY[i - 2] - detrendedY[i - 3]) / dt3;
                Double jerkNorm = Math.Sqrt(jx * jx + jy * jy);

                FrameSample f = frames[i];
                Double speed = Math.Sqrt(f.VisualVelX * f.VisualVelX + f.VisualVelY * f.VisualVelY);
                // Speed is taken from the raw visual velocity, not the detrended track, and
                // floored at 1 m/s. At 0.2 m/s the jerk is divided by 1, at 4 m/s by 4, so
                // near-stationary frames cannot inflate the ratio.
                Double denom = Math.Max(1.0, speed);
                Double ratio = jerkNorm / denom;
                if (ratio > maxRatio)
                    maxRatio = ratio;
            }

            return maxRatio;
        }

        /// <summary>
        /// Works on raw velocity differences, not detrended positions, and uses the estimated dt
        /// rather than per-frame timestamps. Fewer than three frames count as fully stable.
        /// </summary>
        private static Double ComputeDirectionStability(
            IReadOnlyList<FrameSample> frames,
            Double sampleRateHz)
        {
            Int32 n = frames.Count;
            if (n < 3) return 1.0;

            Double dt = 1.0 / sampleRateHz;
            Int32 signChanges = 0;
            Double previousSign = Double.NaN;

            for (Int32 i = 1; i < n; i++)
            {
                Double accelX = (frames[i].VisualVelX - frames[i - 1].VisualVelX) / dt;
                Double accelY = (frames[i].VisualVelY - frames[i - 1].VisualVelY) / dt;

                FrameSample f = frames[i];
                Double normalX = -Math.Sin(f.VisualRotRad);
                Double normalY = Math.Cos(f.VisualRotRad);
                Double lateralAccel = normalX * accelX + normalY * accelY;

                // A change counts only when both the current and previous samples are non-zero
                // with opposite signs. A zero sample becomes the new previous value, so the
                // sequence +, 0, - counts no change.
                if (!Double.IsNaN(previousSign)
                    && !Double.IsNaN(lateralAccel)
                    && Math.Sign(lateralAccel) != 0
                    && Math.Sign(previousSign) != 0
                    && Math.Sign(lateralAccel) != Math.Sign(previousSign))
                {
                    signChanges++;
                }

                previousSign = lateralAccel;
            }

            // Example: 121 frames at 60 Hz span 2 s. Ten sign changes give 5 per second, and the
            // score is e^-1 ≈ 0.37.
            Double totalSec = (n - 1) * dt;
            Double changesPerSec = totalSec > 0 ? signChanges / totalSec : 0;
            // 0 changes/sec → 1.0; 5 changes/sec → e⁻¹ (exp decay).
            return Math.Exp(-changesPerSec / 5.0);
        }

        // ---------- reference-relative perceptual ---------------------------

        private static void ComputeReferenceRelative(
            IReadOnlyList<FrameSample> frames,
            SmoothnessAnalyzerOptions options,
            ReferenceRelativeMetrics outRef)
        {
            // visual_vs_input_only_p95: |visual - inputOnly|, P95.
            List<Double> diffs = new List<Double>(frames.Count);
            // One distance per frame. Analyze only reaches this stage with at least one frame, so
            // the percentile never sees an empty list here.
            for (Int32 i = 0; i < frames.Count; i++)
            {
                FrameSample f = frames[i];
                Double dx = f.VisualPosX - f.InputOnlyPosX;
                Double dy = f.VisualPosY - f.InputOnlyPosY;
                diffs.Add(Math.Sqrt(dx * dx + dy * dy));
            }
            outRef.VisualVsInputOnlyP95M = Percentile(diffs, 0.95);

            // visual_vs_baseline_trajectory_p95 — только при существующем
            // reference trajectory файле; visual_vs_ts_reference_p95 всегда null.
            if (!String.IsNullOrEmpty(options.ReferenceTrajectoryPath)
                && File.Exists(options.ReferenceTrajectoryPath))
            {
                // The baseline percentile is computed only when the path is set and the file
                // exists; otherwise it is null, and ComputeScore then uses the input-only term
                // alone.
                List<Double> baselineDiffs = ComputeBaselineDiffs(
                    frames, options.ReferenceTrajectoryPath);
                outRef.VisualVsBaselineTrajectoryP95M = Percentile(baselineDiffs, 0.95);
            }
            else
            {
                outRef.VisualVsBaselineTrajectoryP95M = null;
            }

            outRef.VisualVsTsReferenceP95M = null;
        }

        private static List<Double> ComputeBaselineDiffs(
            IReadOnlyList<FrameSample> frames,
            String baselinePath)
        {
            // Load baseline trajectory (single ship snapshot); сравнение по
            // индексу frame'а, до длины более короткой последовательности.
            List<Vector2> baseline = LoadReferenceTrajectory(baselinePath);
            // Frames and baseline points are paired by index up to the shorter length. An empty
            // baseline gives an empty list, whose percentile is 0.
            Int32 count = Math.Min(frames.Count, baseline.Count);
            List<Double> diffs = new List<Double>(count);
            for (Int32 i = 0; i < count; i++)
            {
                Double dx = frames[i].VisualPosX - baseline[i].X;
                Double dy = frames[i].VisualPosY - baseline[i].Y;
                diffs.Add(Math.Sqrt(dx * dx + dy * dy));
            }
            return diffs;
        }

        /// <summary>
        /// The header line is discarded unread, and only the first two columns of each row are
        /// used. A non-numeric value throws FormatException out of Analyze.
        /// </summary>
        private static List<Vector2> LoadReferenceTrajectory(String path)
        {
            // Header пропускается; колонки 0 и 1 каждой строки читаются как x/y.
            // Строки с менее чем двумя колонками пропускаются.
            List<Vector2> result = new List<Vector2>();
            using var reader = new StreamReader(path);
            String? header = reader.ReadLine();
            String? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (String.IsNullOrWhiteSpace(line))
                    continue;
                String[] cells = line.Split(',');
                if (cells.Length < 2)
                    continue;
                Single x = Single.Parse(cells[0], NumberStyles.Float, Invariant);
                Single y = Single.Parse(cells[1], NumberStyles.Float, Invariant);
                result.Add(new Vector2(x, y));
            }
            return result;
        }

        // ---------- reconcile diagnostics -----------------------------------

        private static void ComputeReconcileDiagnostics(
            IReadOnlyList<FrameSample> frames,
            IReadOnlyList<EventSample> events,
            ReconcileDiagnostics outRecon)
        {
            // Counters are reset explicitly, so a report object that was filled before is not
            // accumulated into.
            outRecon.ReconcileCount = 0;
            outRecon.TeleportCount = 0;
            outRecon.AntiReversalClampCount = 0;
            outRecon.MaxPreReconcileErrorM = 0;

            List<Double> errors = new List<Double>();
            List<Double> jerkPeaks = new List<Double>();

            for (Int32 ei = 0; ei < events.Count; ei++)
            {
                EventSample e = events[ei];
                // A null kind is mapped to an empty string, so it matches no case instead of
                // throwing.
                switch (e.EventKind ?? String.Empty)
                {
                    case "reconcile_ordinary":
                        outRecon.ReconcileCount++;
                        break;
                    // Teleports increment both counters, so ReconcileCount, which the score uses,
                    // already includes them.
                    case "reconcile_teleport":
                        outRecon.ReconcileCount++;
                        outRecon.TeleportCount++;
                        break;
                    case "anti_reversal_clamp":
                        outRecon.AntiReversalClampCount++;
                        break;
                    case "apply_input_rebase":
                        break;
                }

                // The maximum covers every event kind, not only reconciles. It starts at 0, so an
                // all-negative error column leaves it at 0.
                if (e.PreReconcileErrorM > outRecon.MaxPreReconcileErrorM)
                    outRecon.MaxPreReconcileErrorM = e.PreReconcileErrorM;

                // Only ordinary and teleport reconciles enter the correlation, each paired with
                // the peak from its own after-event window.
                if (e.EventKind == "reconcile_ordinary" || e.EventKind == "reconcile_teleport")
                {
                    // Pearson: pre_reconcile_error_m vs jerk peak в 500 ms after-event window.
                    Double jerkPeak = JerkPeakIn500MsWindow(frames, e.TimeMs);
                    errors.Add(e.PreReconcileErrorM);
                    jerkPeaks.Add(jerkPeak);
                }
            }

            // Fewer than two reconcile events give a correlation of 0 rather than an undefined
            // value.
            outRecon.PearsonCorrelationErrorVsJerkPeak =
                errors.Count >= 2 ? PearsonCorrelation(errors, jerkPeaks) : 0;
        }

        /// <summary>
        /// The peak is the largest acceleration magnitude from velocity differences between
        /// consecutive frames with TimeMs in [event, event+500] inclusive. For an event at 1000 ms,
        /// frames from 1000 to 1500 ms count. Frame 0 is never measured, and the loop stops at the
        /// first frame past the window, which relies on ascending time.
        /// </summary>
        private static Double JerkPeakIn500MsWindow(
            IReadOnlyList<FrameSample> frames,
            Double eventTimeMs)
        {
            Double peak = 0;
            Double windowEnd = eventTimeMs + 500.0;
            for (Int32 i = 1; i < frames.Count; i++)
            {
                if (frames[i].TimeMs < eventTimeMs)
                    continue;
                if (frames[i].TimeMs > windowEnd)
                    break;

                Double dtSec = (frames[i].TimeMs - frames[i - 1].TimeMs) / 1000.0;
                // Duplicate or backwards timestamps, such as across a chunk restart, are skipped
                // to avoid dividing by zero or by a negative interval.
                if (dtSec <= 0)
                    continue;

                Double accelX = (frames[i].VisualVelX - frames[i - 1].VisualVelX) / dtSec;
                Double accelY = (frames[i].VisualVelY - frames[i - 1].VisualVelY) / dtSec;
                Double accelNorm = Math.Sqrt(accelX * accelX + accelY * accelY);
                if (accelNorm > peak)
                    peak = accelNorm;
            }
            return peak;
        }

        private static Double PearsonCorrelation(IReadOnlyList<Double> xs, IReadOnlyList<Double> ys)
        {
            // Only the common length is used. If either series has near-zero variance, for example
            // all jerk peaks identical, the result is 0.
            Int32 n = Math.Min(xs.Count, ys.Count);
            if (n < 2) return 0;

            Double meanX = 0, meanY = 0;
            for (Int32 i = 0; i < n; i++)
            {
                meanX += xs[i];
                meanY += ys[i];
            }
            meanX /= n;
            meanY /= n;

            Double num = 0, denomX = 0, denomY = 0;
            for (Int32 i = 0; i < n; i++)
            {
                Double dx = xs[i] - meanX;
                Double dy = ys[i] - meanY;
                num += dx * dy;
                denomX += dx * dx;
                denomY += dy * dy;
            }
            Double denom = Math.Sqrt(denomX * denomY);
            return denom < 1e-12 ? 0 : num / denom;
        }

        // ---------- smoothness score ----------------------------------------

        private static void ComputeScore(SmoothnessReport report)
        {
            // ADR-002 §11: intrinsic score [0;1] из 3 lateral oscillation
            // metrics + jerk_per_speed + direction_stability.
            IntrinsicMetrics intrinsic = report.Perceptual.Intrinsic;
            // Equal-weight mean of the three band amplitudes.
            Double lateralAvg = (
                intrinsic.BodyFrameLateralOscillation05_2Hz
              + intrinsic.BodyFrameLateralOscillation9_16Hz
              + intrinsic.BodyFrameLateralOscillation28_32Hz) / 3.0;
            // Linear normalization: oscillation amplitude / 0.5 m,
            // saturates at 1.0 от 0.5 m.
            Double lateralNorm = Math.Min(1.0, lateralAvg / 0.5);

            // For example, 500 gives 0.5; anything at or above 1000 saturates at 1.
            Double jerkNorm = Math.Min(1.0, intrinsic.JerkPerSpeed / 1000.0); // 1000 м/с⁴ = heavy jitter

            // Example: lateral mean 0.1 m gives norm 0.2, jerk 500 gives 0.5, and stability 0.8
            // gives a penalty of 0.2. The result is 1 - 0.08 - 0.15 - 0.06 = 0.71.
            Double intrScore = Math.Clamp(
                1.0
                - 0.4 * lateralNorm
                - 0.3 * jerkNorm
                - 0.3 * (1.0 - intrinsic.DirectionStabilityScore),
                0.0, 1.0);

            // Reference-relative score: divergence VisualPos vs inputOnly.
            // Linear normalization по 5 m; от 5 m и выше — score 0.
            ReferenceRelativeMetrics refRel = report.Perceptual.ReferenceRelative;
            // For example, an input-only P95 of 1 m gives 0.2 and a ref score of 0.8. Adding a 3 m
            // baseline (0.6) averages to 0.4, for a ref score of 0.6.
            Double refNorm = Math.Min(1.0, refRel.VisualVsInputOnlyP95M / 5.0);

            if (refRel.VisualVsBaselineTrajectoryP95M.HasValue)
            {
                Double baselineNorm = Math.Min(1.0, refRel.VisualVsBaselineTrajectoryP95M.Value / 5.0);
                refNorm = 0.5 * refNorm + 0.5 * baselineNorm;
            }

            Double refScore = Math.Clamp(1.0 - refNorm, 0.0, 1.0);

            // Reconcile cleanliness: линейно падает с числом reconcile'ов,
            // 0 при 30 и более.
            ReconcileDiagnostics recon = report.Reconcile;
            // Only the count matters, not the error sizes. For example, 15 reconciles give 0.5,
            // and 30 or more give 0.
            Double failureFraction = Math.Min(1.0, recon.ReconcileCount / 30.0);
            Double reconScore = Math.Clamp(1.0 - failureFraction, 0.0, 1.0);

            // The weights come from the report's own score breakdown. The weighted sum is not
            // clamped here, so the score stays within 0–100 only if those weights do.
            ScoreBreakdown breakdown = report.Score.ScoreBreakdown;
            Double score01 =
                intrScore * breakdown.IntrinsicWeight
                + refScore * breakdown.ReferenceRelativeWeight
                + reconScore * breakdown.ReconcileWeight;

            report.Score.Smoothness0_100 = score01 * 100.0;
        }

        /// <summary>
        /// Linear interpolation between the closest ranks on a sorted copy, so the caller's order
        /// is kept. For example, with 5 values and p 0.95, rank 3.8 gives 0.2·s[3] + 0.8·s[4]. A
        /// single value returns itself; an empty list returns 0.
        /// </summary>
        private static Double Percentile(List<Double> values, Double p)
        {
            if (values.Count == 0) return 0;
            List<Double> sorted = values.ToList();
            sorted.Sort();
            Double rank = p * (sorted.Count - 1);
            Int32 lo = (Int32)Math.Floor(rank);
            Int32 hi = (Int32)Math.Ceiling(rank);
            if (lo == hi) return sorted[lo];
            Double frac = rank - lo;
            return sorted[lo] * (1 - frac) + sorted[hi] * frac;
        }

        /// <summary>
        /// Intervals over elapsed time. For example, 61 frames from 0 to 1000 ms give 60 Hz. A
        /// single frame, or a last timestamp not after the first, gives 0, which disables the
        /// intrinsic stage.
        /// </summary>
        private static Double EstimateSampleRate(IReadOnlyList<FrameSample> frames)
        {
            if (frames.Count < 2) return 0;
            Double totalSec = (frames[frames.Count - 1].TimeMs - frames[0].TimeMs) / 1000.0;
            if (totalSec <= 0) return 0;
            return (frames.Count - 1) / totalSec;
        }

        // ---------- CSV I/O --------------------------------------------------

        public static List<FrameSample> LoadFrames(String path)
        {
            // A null, empty or nonexistent path and an empty file all give an empty list. A header
            // that does not start with the first two expected column names throws
            // InvalidDataException.
            List<FrameSample> result = new List<FrameSample>();
            if (String.IsNullOrEmpty(path))
                return result;
            if (!File.Exists(path))
                return result;

            using var reader = new StreamReader(path);
            String? header = reader.ReadLine();
            if (header == null)
                return result;
            if (!header.StartsWith("time_ms,visual_pos_x", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Unexpected frames.csv header in '{path}': {header}");
            }

            String? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (String.IsNullOrWhiteSpace(line))
                    continue;

                // Splitting on every comma does no quote handling, so a comma inside a field
                // shifts columns. Rows with fewer than 20 cells are skipped silently; extra cells
                // are ignored.
                String[] cells = line.Split(',');
                if (cells.Length < 20)
                    continue;

                // Columns map by fixed index. A malformed number throws FormatException and aborts
                // the load. The segment mode is kept verbatim, surrounding spaces included.
                FrameSample row = new FrameSample
                {
                    TimeMs = ParseDouble(cells[0]),
                    VisualPosX = ParseFloat(cells[1]),
                    VisualPosY = ParseFloat(cells[2]),
                    VisualRotRad = ParseFloat(cells[3]),
                    VisualVelX = ParseFloat(cells[4]),
                    VisualVelY = ParseFloat(cells[5]),
                    ExpectedHermitePosX = ParseFloat(cells[6]),
                    ExpectedHermitePosY = ParseFloat(cells[7]),
                    ExpectedHermiteVelX = ParseFloat(cells[8]),
                    ExpectedHermiteVelY = ParseFloat(cells[9]),
                    PredictedPosX = ParseFloat(cells[10]),
                    PredictedPosY = ParseFloat(cells[11]),
                    PredictedVelX = ParseFloat(cells[12]),
                    PredictedVelY = ParseFloat(cells[13]),
                    InputOnlyPosX = ParseFloat(cells[14]),
                    InputOnlyPosY = ParseFloat(cells[15]),
                    InputOnlyVelX = ParseFloat(cells[16]),
                    InputOnlyVelY = ParseFloat(cells[17]),
                    RenderSegmentMode = cells[18],
                    InputQueueLen = ParseInt(cells[19])
                };
                result.Add(row);
            }

            return result;
        }

        public static List<EventSample> LoadEvents(String path)
        {
            // Same rules as LoadFrames, with a different header prefix and a minimum of six cells
            // per row.
            List<EventSample> result = new List<EventSample>();
            if (String.IsNullOrEmpty(path))
                return result;
            if (!File.Exists(path))
                return result;

            using var reader = new StreamReader(path);
            String? header = reader.ReadLine();
            if (header == null)
                return result;
            if (!header.StartsWith("time_ms,event_kind", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Unexpected events.csv header in '{path}': {header}");
            }

            String? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (String.IsNullOrWhiteSpace(line))
                    continue;

                String[] cells = line.Split(',');
                if (cells.Length < 6)
                    continue;

                EventSample row = new EventSample
                {
                    TimeMs = ParseDouble(cells[0]),
                    EventKind = cells[1],
                    PreReconcileErrorM = ParseDouble(cells[2]),
                    AntiReversalClamped = ParseInt(cells[3]),
                    TeleportSnap = ParseInt(cells[4]),
                    CorrectionDebtMAfterEvent = ParseDouble(cells[5])
                };
                result.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Fixes '.' as the decimal separator regardless of the machine's culture, so files parse
        /// the same everywhere.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        private static Single ParseFloat(String s)
        {
            // Float style accepts surrounding whitespace, a sign, a decimal point and an exponent,
            // but no thousands separators.
            return Single.Parse(s, NumberStyles.Float, Invariant);
        }

        private static Double ParseDouble(String s)
        {
            return Double.Parse(s, NumberStyles.Float, Invariant);
        }

        private static Int32 ParseInt(String s)
        {
            // Integer style allows no decimal point, so a value such as "3.0" throws.
            return Int32.Parse(s, NumberStyles.Integer, Invariant);
        }
    }
}
