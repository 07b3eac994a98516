using System;
using System.Globalization;
using System.IO;
using System.Text;
using ALRALOR.Physics.Prediction;
using UnityEngine;

namespace ALRALOR.Physics.Telemetry
{
    /// <summary>
    /// Офлайн-экспорт телеметрии для оценки плавности рендера.
    ///
    /// Экспорт предназначен только для анализа: он не влияет на поведение игры и не
    /// меняет предсказание — он только читает состояние, уже посчитанное
    /// игрой, и записывает его в CSV.
    ///
    /// Архитектура:
    /// - Отдельный компонент без собственного Update()-цикла.
    /// - Вызывающий код сам вызывает CaptureFrame(nowMs).
    /// - Подписывается на PredictionEngine.OnReconcile и пишет события в events.csv.
    /// - Выключено по умолчанию (exportTelemetry == false).
    /// - При выключенном экспорте — нулевая нагрузка: никаких аллокаций,
    ///   никакого ToString/StringBuilder в горячем пути.
    ///
    /// Формат CSV — инвариантная культура, десятичная точка,
    /// header-first, UTF-8 без BOM, FramesHeader/EventsHeader — единственный источник истины.
    /// </summary>
    public sealed class SmoothnessTelemetryExporter : MonoBehaviour
    {
        /// <summary>
        /// Every number is formatted with the invariant culture, so the decimal point stays a '.'
        /// and never collides with the CSV comma separator.
        /// </summary>
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        // Лимиты ротации файлов.
        private const double MaxFileDurationMs = 60000d;
        /// <summary>
        /// 1048576 is 1 MiB. It is compared against the shared frames+events counter, not against
        /// each file separately.
        /// </summary>
        private const long MaxFileSizeBytes = 1048576L;

        // Раскладка колонок — единственный источник истины.
        internal const string FramesHeader =
            "time_ms,visual_pos_x,visual_pos_y,visual_rot_rad,visual_vel_x,visual_vel_y,expected_hermite_pos_x,expected_hermite_pos_y,expected_hermite_vel_x,expected_hermite_vel_y,predicted_pos_x,predicted_pos_y,predicted_vel_x,predicted_vel_y,input_only_pos_x,input_only_pos_y,input_only_vel_x,input_only_vel_y,render_segment_mode,input_queue_len";

        /// <summary>
        /// Column order must match the argument order in OnReconcileEvent.
        /// </summary>
        internal const string EventsHeader =
            "time_ms,event_kind,pre_reconcile_error_m,anti_reversal_clamped,teleport_snap,correction_debt_m_after_event,applied_position_correction_m";

        [SerializeField]
        [Tooltip("Включает дозапись CSV. При false — нулевая нагрузка.")]
        private bool exportTelemetry = false;

        [SerializeField]
        [Tooltip("Опциональный тег сессии — добавляется в имя поддиректории.")]
        private string telemetrySessionTag = "";

        /// <summary>
        /// Переопределяет базовый каталог сессии вместо Application.persistentDataPath.
        /// </summary>
        internal string OverrideBaseRoot { get; set; } = null;

        /// <summary>
        /// Тестовый инжект метки времени сессии.
        /// </summary>
        internal Func<string> TimestampProviderOverride { get; set; } = null;

        PredictionEngine _engine;
        IPredictionDiagnostics _diagnostics;

        string _sessionRoot;
        string _framesPath;
        string _eventsPath;
        StreamWriter _framesWriter;
        StreamWriter _eventsWriter;

        double _currentFileStartMs;
        // Счётчик записанного в текущие файлы — проверяется ДО записи строки.
        long _bytesWrittenCurrentFile;
        int _fileIndex;

        bool _subscribed;

        public bool ExportTelemetry
        {
            get => exportTelemetry;
            set => exportTelemetry = value;
        }

        public string TelemetrySessionTag
        {
            get => telemetrySessionTag;
            set => telemetrySessionTag = value ?? "";
        }

        /// <summary>
        /// Привязывает экспортёр к PredictionEngine и подписывается на OnReconcile.
        /// Предыдущая привязка снимается, открытые файлы закрываются.
        /// </summary>
        public void Bind(PredictionEngine engine)
        {
            // Detaches from the previous engine before rebinding, so OnReconcileEvent is never
            // subscribed twice. This also closes the current files; the next enabled write opens a
            // new session directory.
            if (_subscribed)
            {
                UnsubscribeAndClose();
            }

            _engine = engine;
            // The engine is also read through IPredictionDiagnostics for the input-only state,
            // segment mode and queue length.
            _diagnostics = engine;

            // Binding to null leaves the exporter detached, and CaptureFrame returns early.
            if (engine != null)
            {
                engine.OnReconcile += OnReconcileEvent;
                _subscribed = true;
            }
        }

        /// <summary>
        /// Один кадровый тик — записывает одну строку frames.csv.
        /// При exportTelemetry == false — сразу возвращается: НИКАКИХ аллокаций,
        /// сборки строк, ToString, StringBuilder.
        ///
        /// Компонент сам этот вызов не выполняет — его ведёт вызывающий код.
        /// </summary>
        public void CaptureFrame(double nowMs)
        {
            // This check comes first so that a disabled exporter costs a single bool test per
            // frame.
            if (!exportTelemetry)
            {
                // Выключено — НИКАКИХ аллокаций, никакого ToString / StringBuilder.
                return;
            }

            if (_engine == null || _diagnostics == null)
            {
                return;
            }

            // Before initialization the engine states hold no meaningful data, so no file is
            // created and no row is written.
            if (!_engine.IsInitialized)
            {
                return;
            }

            // Opening comes before rotation: the first call creates the session and the files, and
            // rotation then checks the limits against the files that are already open.
            EnsureSessionOpen(nowMs);
            MaybeRotateFile(nowMs);

            var visual = _engine.GetVisualState(nowMs);
            var authoritative = _engine.GetAuthoritativePredictedState();
            var inputOnly = _diagnostics.InputOnlyState;
            ComputeExpectedHermite(nowMs, out var expectedPos, out var expectedVel);

            var mode = _diagnostics.RenderSegmentMode;
            var queueLen = _diagnostics.InputQueueLen;

            // Инвариантная культура: десятичные точки, без пробелов вокруг запятых.
            var line = string.Format(Invariant,
                "{0:R},{1:R},{2:R},{3:R},{4:R},{5:R},{6:R},{7:R},{8:R},{9:R},{10:R},{11:R},{12:R},{13:R},{14:R},{15:R},{16:R},{17:R},{18},{19}",
                nowMs,
                visual.Position.x, visual.Position.y,
                visual.Rotation, visual.Velocity.x, visual.Velocity.y,
                expectedPos.x, expectedPos.y,
                expectedVel.x, expectedVel.y,
                authoritative.Position.x, authoritative.Position.y,
                authoritative.Velocity.x, authoritative.Velocity.y,
                inputOnly.Position.x, inputOnly.Position.y,
                inputOnly.Velocity.x, inputOnly.Velocity.y,
                mode.ToString(), queueLen);

            WriteFrameLine(line);
        }

        /// <summary>
        /// Позиция и скорость отрендеренного сегмента в момент nowMs.
        /// </summary>
        private void ComputeExpectedHermite(double nowMs, out Vector2 expectedPos, out Vector2 expectedVel)
        {
            var seg = _engine.SampleRenderedSegment(nowMs);
            expectedPos = seg.Position;
            expectedVel = seg.Velocity;
        }

        /// <summary>
        /// Создаёт уникально именованную поддиректорию сессии под каталогом данных
        /// игрока — когда первый включённый кадр или событие достигает экспортёра.
        /// </summary>
        private void EnsureSessionOpen(double nowMs)
        {
            // Files are opened only once per session. They reopen lazily after a Bind or a close,
            // so a disabled exporter never touches the disk.
            if (_framesWriter != null && _eventsWriter != null)
            {
                return;
            }

            var baseRoot = !string.IsNullOrEmpty(OverrideBaseRoot) ? OverrideBaseRoot : Application.persistentDataPath;
            // Example name: 20240101T120000Z, or 20240101T120000Z_my_tag when a session tag is
            // set. Two sessions started in the same second share one directory, and
            // FileMode.Create then overwrites the files.
            var timestamp = TimestampProviderOverride != null ? TimestampProviderOverride() : DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", Invariant);
            // A tag that is blank or only whitespace is ignored, so the name never gets a trailing
            // underscore.
            var dirName = string.IsNullOrWhiteSpace(telemetrySessionTag)
                ? timestamp
                : timestamp + "_" + SanitizeTag(telemetrySessionTag);

            _sessionRoot = Path.Combine(baseRoot, "U2", "telemetry", dirName);
            Directory.CreateDirectory(_sessionRoot);

            _fileIndex = 0;
            OpenFiles(nowMs);
        }

        private void OpenFiles(double nowMs)
        {
            var suffix = _fileIndex == 0 ? "" : string.Format("-{0}", _fileIndex);
            _framesPath = Path.Combine(_sessionRoot, "frames" + suffix + ".csv");
            _eventsPath = Path.Combine(_sessionRoot, "events" + suffix + ".csv");

            // FileShare.Read lets the CSV be read while it is still being written.
            _framesWriter = new StreamWriter(new FileStream(_framesPath, FileMode.Create, FileAccess.Write, FileShare.Read));
            _framesWriter.WriteLine(FramesHeader);

            _eventsWriter = new StreamWriter(new FileStream(_eventsPath, FileMode.Create, FileAccess.Write, FileShare.Read));
            _eventsWriter.WriteLine(EventsHeader);

            // Headers count toward the size limit. The count is in characters plus one terminator
            // per line; the header lines alone already take several hundred of the 1048576
            // allowed.
            _bytesWrittenCurrentFile = FramesHeader.Length + EventsHeader.Length + 2;
            // Duration is measured from the timestamp of the call that opened the pair, which is a
            // frame time or an event time.
            _currentFileStartMs = nowMs;
        }

        private void CloseFiles()
        {
            if (_framesWriter != null)
            {
                // Flush before Dispose so buffered rows reach the file. The writer is set to null
                // so EnsureSessionOpen can reopen it.
                _framesWriter.Flush();
                _framesWriter.Dispose();
                _framesWriter = null;
            }

            if (_eventsWriter != null)
            {
                _eventsWriter.Flush();
                _eventsWriter.Dispose();
                _eventsWriter = null;
            }
        }

        /// <summary>
        /// Переключается на следующую пару файлов, если превышен лимит длительности
        /// или размера текущих файлов.
        /// </summary>
        private void MaybeRotateFile(double nowMs)
        {
            if (_framesWriter == null || _eventsWriter == null)
            {
                return;
            }

            // The limits are checked before a line is written, so a file can exceed a limit by the
            // one line written after the check.
            var needDuration = nowMs - _currentFileStartMs >= MaxFileDurationMs;
            var needSize = _bytesWrittenCurrentFile >= MaxFileSizeBytes;

            if (!needDuration && !needSize)
            {
                return;
            }

            CloseFiles();
            // The index grows for the whole session, so the file names within a session never
            // repeat.
            _fileIndex += 1;
            OpenFiles(nowMs);
        }

        private void WriteFrameLine(string line)
        {
            _framesWriter.WriteLine(line);
            // The +1 counts the line terminator as one character.
            _bytesWrittenCurrentFile += line.Length + 1;
        }

        private void WriteEventLine(string line)
        {
            _eventsWriter.WriteLine(line);
            _bytesWrittenCurrentFile += line.Length + 1;
        }

        /// <summary>
        /// Переводит событие reconcile в строку events.csv. Вызывается через OnReconcile;
        /// экспортёр только записывает событие и ничего не меняет в движке.
        ///
        /// При выключенном экспорте возвращается сразу.
        /// </summary>
        private void OnReconcileEvent(ReconcileEvent evt)
        {
            // Reconcile events are delivered only while the exporter is subscribed. They are still
            // dropped when export is off, so the subscription costs only a flag check.
            if (!exportTelemetry)
            {
                return;
            }

            if (_engine == null)
            {
                return;
            }

            // Uses the event's own time, so rotation and session start follow event timestamps as
            // well as frame timestamps.
            EnsureSessionOpen(evt.TimeMs);
            MaybeRotateFile(evt.TimeMs);

            var kindLabel = ReconcileKindLabel(evt.Kind);

            var line = string.Format(Invariant,
                "{0:R},{1},{2:R},{3},{4},{5:R},{6:R}",
                evt.TimeMs,
                kindLabel,
                evt.PreReconcileErrorM,
                evt.AntiReversalClamped ? 1 : 0,
                evt.TeleportSnap ? 1 : 0,
                evt.CorrectionDebtMAfterEvent,
                evt.AppliedPositionCorrectionM);

            WriteEventLine(line);
        }

        private static string ReconcileKindLabel(ReconcileEventKind kind)
        {
            switch (kind)
            {
                case ReconcileEventKind.ReconcileOrdinary:
                    return "reconcile_ordinary";
                case ReconcileEventKind.ReconcileTeleport:
                    return "reconcile_teleport";
                case ReconcileEventKind.AntiReversalClamp:
                    return "anti_reversal_clamp";
                case ReconcileEventKind.ApplyInputRebase:
                    return "apply_input_rebase";
                default:
                    // Unknown kinds fall back to the enum name, so new kinds still appear in the
                    // CSV.
                    return kind.ToString();
            }
        }

        /// <summary>
        /// Every character other than a letter, digit, '-' or '_' becomes '_'. Example: "a b/c"
        /// becomes "a_b_c", which keeps the tag a single directory-name segment.
        /// </summary>
        private static string SanitizeTag(string tag)
        {
            var sb = new StringBuilder(tag.Length);
            foreach (var c in tag)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('_');
                }
            }

            return sb.ToString();
        }

        private void UnsubscribeAndClose()
        {
            // Unsubscribes only from the engine that was actually subscribed to.
            if (_engine != null && _subscribed)
            {
                _engine.OnReconcile -= OnReconcileEvent;
            }

            _subscribed = false;
            CloseFiles();
        }

        private void OnDestroy()
        {
            UnsubscribeAndClose();
        }

        private void OnDisable()
        {
            // Only flushes here. The files stay open so capture can continue after the component
            // is re-enabled.
            _framesWriter?.Flush();
            _eventsWriter?.Flush();
        }

        // -------- тестовые консюмеры --------

        internal string CurrentFramesPath => _framesPath;

        internal string CurrentEventsPath => _eventsPath;

        internal string SessionRoot => _sessionRoot;

        internal int FileIndex => _fileIndex;

        internal long BytesWrittenCurrentFile => _bytesWrittenCurrentFile;

        internal void FlushForTests()
        {
            _framesWriter?.Flush();
            _eventsWriter?.Flush();
        }

        /// <summary>
        /// Закрывает потоки записи кадров/событий, чтобы файлы можно было прочитать
        /// без конкурирующей блокировки.
        /// </summary>
        internal void CloseForTests()
        {
            CloseFiles();
        }

        /// <summary>
        /// Тестовый шов: задаёт счётчик записанного, чтобы проверить ротацию по размеру.
        /// </summary>
        internal void SetBytesWrittenForTests(long bytes)
        {
            // Setting this to at least 1048576 forces rotation on the next write.
            _bytesWrittenCurrentFile = bytes;
        }
    }
}
