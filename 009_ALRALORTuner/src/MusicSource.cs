/*
 * Plays a station's songs one at a time through a Unity AudioSource passed in by Activate, loads
 * each clip through the loader, and prefetches the next rotation pick once a clip starts.
 * Activate, Resume, PlayNext and ContinueWithNextTrack choose an index through AdvanceTrack, then
 * BeginCurrent either replays the cached clip or calls StartLoad. Tick polls the load, enforces
 * the load timeout and counts down quiet retries. Load outcomes move SignalState between Tuning,
 * Playing and NoSignal, and SignalStateChanged announces each change. The paused and suspended
 * flags and savedTime tie these together: while paused, suspended or without output, Tick only
 * polls the prefetch.
 */
using System;
using U2.Settings;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>Источник «песня»: ротация треков, потоковое воспроизведение + предзагрузка следующего трека.
    /// Сетевой источник, поэтому отслеживает LoadStatus. Лайк сохраняется по trackId.</summary>
    public sealed class MusicSource : ITunerSource, IDisposable
    {
        /// <summary>
        /// May be null; track lookups go through CurrentEntry and OnAirEntry, which then return
        /// null, so BeginCurrent and StartLoad do nothing.
        /// </summary>
        readonly RadioStationRegistry.StationEntry station;
        readonly TrackRotation rotation;
        readonly IRadioTrackLoader loader;
        readonly RadioStreamingConfig config;
        AudioSource output;

        /// <summary>
        /// currentIndex is the track on the air or being loaded. nextIndex is a pick already taken
        /// from the rotation for prefetch, so AdvanceTrack plays it instead of drawing again. -1
        /// means none.
        /// </summary>
        int currentIndex = -1, nextIndex = -1;
        AudioClip currentClip;
        int currentClipIndex = -1; // индекс currentClip — чтобы не скачивать трек повторно
        IRadioLoadOperation loadOp;
        int loadIndex = -1; // индекс трека в loadOp
        /// <summary>
        /// startTime is the position to start at once the pending load succeeds. retryIn counts
        /// seconds down to the next quiet reload in NoSignal; a negative value turns the countdown
        /// off.
        /// </summary>
        float loadElapsed, startTime, retryIn = -1f;
        IRadioLoadOperation prefetchOp;
        float savedTime;
        bool paused, suspended, disposed;

        /// <summary>
        /// consecutiveFailures spans tracks, sets the retry delay and is reset only by a successful
        /// load. failuresOnTrack is also reset by AdvanceTrack and decides when Tick gives up on a
        /// track.
        /// </summary>
        int consecutiveFailures, failuresOnTrack;

        public MusicSource(RadioStationRegistry.StationEntry station, IRandomSource rng, IRadioTrackLoader loader, RadioStreamingConfig config)
        {
            this.station = station;
            this.loader = loader ?? throw new ArgumentNullException(nameof(loader));
            // A null config falls back to defaults, so later reads of loadTimeoutSec,
            // maxAttemptsPerTrack and prefetchNextTrack need no null checks.
            this.config = config != null ? config : RadioStreamingConfig.CreateDefault();
            // The rotation is sized by the track count, which is 0 when the station or its list is
            // null.
            rotation = new TrackRotation(station?.tracks?.Count ?? 0, rng);
        }

        public int Priority => 3;
        public RadioSignalState SignalState { get; private set; } = RadioSignalState.Idle;
        public event Action<RadioSignalState> SignalStateChanged;

        public RadioFailureKind Failure { get; private set; } = RadioFailureKind.None;

        public string DisplayName => station != null ? station.displayName : string.Empty;
        public string SecondaryLine => CurrentEntry != null ? CurrentEntry.Metadata.SecondaryLine : string.Empty;

        /// <summary>Строки для двух рядов экрана: альбом и название текущего трека.</summary>
        public string AlbumLine => CurrentEntry?.album ?? string.Empty;

        public string TrackLine => TrackLineOf(CurrentEntry);

        /// <summary>Строки трека, вещание которого уже началось (для экрана).</summary>
        public string OnAirAlbumLine => OnAirEntry?.album ?? string.Empty;

        public string OnAirTrackLine => TrackLineOf(OnAirEntry);

        static string TrackLineOf(RadioStationRegistry.TrackEntry entry)
            => entry == null ? string.Empty : string.IsNullOrEmpty(entry.title) ? entry.Metadata.SecondaryLine : entry.title;

        /// <summary>
        /// Requires both the Playing signal and a playing AudioSource, so a paused output or a
        /// finished clip reports false while SignalState stays Playing.
        /// </summary>
        public bool IsPlaying => SignalState == RadioSignalState.Playing && output != null && output.isPlaying;

        public event Action PlaybackCompleted;

        internal void RaisePlaybackCompleted() => PlaybackCompleted?.Invoke();

        /// <summary>Вызывается при каждом запуске клипа с фактическим временем, с которого он начал играть.</summary>
        public event Action<float> ClipStarted;

        /// <summary>Стабильный trackId песни сейчас в эфире (для логики лайков)</summary>
        public string CurrentTrackId => CurrentEntry?.trackId ?? string.Empty;

        RadioStationRegistry.TrackEntry CurrentEntry
        {
            get
            {
                if (station?.tracks == null) return null;
                if (currentIndex < 0 || currentIndex >= station.tracks.Count) return null;
                return station.tracks[currentIndex];
            }
        }

        /// <summary>Трек, вещание которого уже началось — для строк на экрана: обновляется, когда сигнал переходит в Playing.</summary>
        RadioStationRegistry.TrackEntry OnAirEntry
        {
            get
            {
                if (station?.tracks == null) return null;
                if (onAirIndex < 0 || onAirIndex >= station.tracks.Count) return null;
                return station.tracks[onAirIndex];
            }
        }

        /// <summary>
        /// Differs from currentIndex while a new track is loading: the on-air lines keep showing
        /// the last track that reached Playing until the new one does.
        /// </summary>
        int onAirIndex = -1; // индекс трека, чьё вещание уже началось; пишется в SetSignal(Playing)

        public void Activate(AudioSource output)
        {
            if (disposed) return;
            this.output = output;
            paused = false;
            if (output == null) return;
            // Looping is turned off so each clip plays once; moving to the next track is left to
            // ContinueWithNextTrack.
            output.loop = false;

            // While suspended, activation only stores the output and reports Idle;
            // SetSuspended(false) starts playback later.
            if (suspended) { SetSignal(RadioSignalState.Idle); return; }

            // The first activation draws a track and starts at 0. Later activations resume
            // currentIndex at savedTime and reuse its clip if it is still loaded.
            if (currentIndex < 0)
            {
                AdvanceTrack();
                BeginCurrent(0f);
            }
            else
            {
                BeginCurrent(savedTime);
            }
        }

        public void Pause()
        {
            if (disposed || paused) return;
            // savedTime is captured only while actually Playing. A pending load is not aborted,
            // but Tick stops polling it and its timeout until Resume.
            if (output != null && SignalState == RadioSignalState.Playing)
            {
                savedTime = output.time;
                output.Pause();
            }
            paused = true;
        }

        public void Resume()
        {
            if (disposed) return;
            paused = false;
            if (output == null) return;

            if (suspended) { SetSignal(RadioSignalState.Idle); return; }

            switch (SignalState)
            {
                case RadioSignalState.Idle:
                    if (currentIndex < 0) AdvanceTrack();
                    BeginCurrent(savedTime);
                    break;
                case RadioSignalState.Playing:
                    // If the clip was released, for example by suspension, the track is loaded
                    // again from savedTime.
                    if (currentClip != null) PlayClip(savedTime); else BeginCurrent(savedTime);
                    break;
                default: break; // NoSignal/Tuning — доведёт Tick (retryIn) или load
            }
        }

        public void Stop()
        {
            if (output != null) output.Stop();
            savedTime = 0f;
            // The signal drops to Idle only when a load was pending; otherwise SignalState keeps
            // its value.
            if (loadOp != null) { AbortLoad(); SetSignal(RadioSignalState.Idle); }
        }

        /// <summary>«Переключить трек» с кнопки: следующий трек по ротации с начала.</summary>
        public void PlayNext()
        {
            if (disposed || suspended) return;
            AdvanceTrack();
            Debug.Log("[U2Radio] next " + CurrentTrackId);
            // Skipping always starts the new track at 0, not at the old position.
            savedTime = 0f;
            BeginCurrent(0f);
        }

        /// <summary>Автопереход по концу трека: снимает паузу и переходит к следующему треку; без вывода или
        /// при приостановке только запоминает его.</summary>
        public void ContinueWithNextTrack()
        {
            if (disposed) return;
            paused = false;
            // The track advances even when suspended or without output, so the next Activate or
            // unsuspend starts the new track from 0.
            AdvanceTrack();
            savedTime = 0f;
            if (suspended || output == null) return;
            Debug.Log("[U2Radio] next " + CurrentTrackId);
            BeginCurrent(0f);
        }

        /// <summary>Перезапуск уже загруженного клипа с fromTime; на паузе, при приостановке или без сигнала — ничего.</summary>
        public void Replay(float fromTime)
        {
            if (disposed || paused || suspended || output == null || currentClip == null) return;
            if (SignalState != RadioSignalState.Playing) return;
            PlayClip(fromTime);
        }

        public void SetSuspended(bool value)
        {
            if (disposed || suspended == value) return;
            suspended = value;

            if (value)
            {
                // The position is saved before the clip is released, so unsuspending reloads the
                // track and resumes at the same point.
                if (!paused && output != null && SignalState == RadioSignalState.Playing) savedTime = output.time;
                AbortLoad();
                AbortPrefetch();
                retryIn = -1f;
                ReleaseCurrentClip();
                SetSignal(RadioSignalState.Idle);
            }
            else if (!paused)
            {
                if (output == null) return; // выключился, пока был suspended: Idle, Resume придёт с Activate
                if (currentIndex < 0) AdvanceTrack();
                BeginCurrent(savedTime);
            }
        }

        public void Tick(float deltaTime)
        {
            if (disposed) return;
            // The prefetch is polled before the paused and suspended checks, so a background
            // prefetch keeps progressing while playback is stopped.
            PollPrefetch();
            if (paused || suspended || output == null) return;

            if (loadOp != null)
            {
                // Only ticks that get this far add time, so paused or suspended time does not
                // count toward the timeout.
                loadElapsed += deltaTime;
                PollLoad();
                // With loadTimeoutSec 20, the load is aborted once the ticks sum to 20 s. It
                // counts as TrackUnavailable and the retry countdown starts.
                if (loadOp != null && loadElapsed >= config.loadTimeoutSec)
                {
                    Debug.LogWarning($"[MusicSource] Песня '{CurrentTrackId}' не загрузилась за {config.loadTimeoutSec:0} с — повтор позже.");
                    loadOp.Abort(); loadOp = null;
                    OnLoadFailed(RadioFailureKind.TrackUnavailable);
                }
                // Returning here keeps the retry countdown from running while a load is pending.
                return;
            }

            // With retryIn 2 and ticks of 0.5 s, the fourth tick brings it to 0 and the reload
            // starts.
            if (SignalState == RadioSignalState.NoSignal && retryIn >= 0f)
            {
                retryIn -= deltaTime;
                if (retryIn > 0f) return; // ещё не пора перезапрашивать
                retryIn = -1f;
                // With maxAttemptsPerTrack 3, the retry after the third failure on one track moves
                // on in the rotation and starts the new track at 0.
                if (failuresOnTrack >= config.maxAttemptsPerTrack)
                {
                    // трек недоступен — дальше по ротации с начала подачи
                    AdvanceTrack(); startTime = 0f; savedTime = 0f;
                }
                // quietRetry keeps the signal at NoSignal instead of switching it back to Tuning.
                StartLoad(currentIndex, startTime, quietRetry: true);
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            AbortLoad();
            AbortPrefetch();
            ReleaseCurrentClip();
            disposed = true;
            // Handlers are cleared after the release so a disposed source keeps no listeners
            // alive.
            SignalStateChanged = null;
            ClipStarted = null;
        }

        void AdvanceTrack()
        {
            // The prefetched pick is used first so the track that was prefetched is the one that
            // plays next.
            if (nextIndex >= 0)
            {
                currentIndex = nextIndex;
                nextIndex = -1;
            }
            else
            {
                currentIndex = rotation.Next();
            }
            failuresOnTrack = 0;
        }

        /// <summary>Начать трек currentIndex с fromTime: уже загруженный clip — сразу, иначе загрузка.</summary>
        void BeginCurrent(float fromTime)
        {
            if (CurrentEntry == null) return;
            // The cached clip is reused only if it belongs to currentIndex. SetSignal runs after
            // PlayClip so onAirIndex moves to this track.
            if (currentClip != null && currentClipIndex == currentIndex)
            {
                PlayClip(fromTime);
                SetSignal(RadioSignalState.Playing);
                return;
            }
            StartLoad(currentIndex, fromTime, quietRetry: false);
        }

        void StartLoad(int index, float fromTime, bool quietRetry)
        {
            // The entry comes from CurrentEntry, not from index; callers pass currentIndex.
            var entry = CurrentEntry;
            if (entry == null || output == null) return;

            // Any earlier load and prefetch are aborted and the old clip is released first, so at
            // most one clip is held.
            AbortLoad();
            AbortPrefetch();
            ReleaseCurrentClip();
            loadOp = loader.LoadClip(entry);
            Debug.Log($"[U2Radio] load {entry.trackId}");
            loadIndex = index;
            loadElapsed = 0f;
            startTime = fromTime;
            if (!quietRetry) SetSignal(RadioSignalState.Tuning);
            // Polling right away lets a load that is already complete start playback within this
            // call.
            PollLoad();
        }

        void PollLoad()
        {
            if (loadOp == null) return;
            loadOp.Update();
            switch (loadOp.Status)
            {
                case RadioLoadStatus.Succeeded:
                    var clip = loadOp.TakeClip();
                    loadOp = null;
                    // A Succeeded operation that yields no clip is handled as a PlaybackError
                    // failure.
                    if (clip == null) { OnLoadFailed(RadioFailureKind.PlaybackError); return; }
                    Failure = RadioFailureKind.None;
                    currentClip = clip;
                    currentClipIndex = loadIndex;
                    consecutiveFailures = 0;
                    failuresOnTrack = 0;
                    PlayClip(startTime);
                    SetSignal(RadioSignalState.Playing);
                    // StartLoad aborted any earlier prefetch, so prefetch restarts only once the
                    // current track is playing.
                    StartPrefetch();
                    break;

                case RadioLoadStatus.Failed:
                    Debug.LogWarning($"[MusicSource] Песня '{CurrentTrackId}' не загрузилась: {loadOp.Error}");
                    loadOp = null;
                    OnLoadFailed(RadioFailureKind.TrackUnavailable);
                    break;
            }
        }

        /// <summary>Неудачная загрузка: запоминает причину, считает попытки и назначает повтор с задержкой.</summary>
        void OnLoadFailed(RadioFailureKind failure = RadioFailureKind.TrackUnavailable)
        {
            Failure = failure;
            consecutiveFailures++;
            failuresOnTrack++;
            // The delay depends on failures across all tracks, not just the current one.
            retryIn = config.RetryDelay(consecutiveFailures);
            SetSignal(RadioSignalState.NoSignal);
        }

        /// <summary>Предзагрузка следующего по ротации трека в фоне.</summary>
        void StartPrefetch()
        {
            if (!config.prefetchNextTrack || suspended || station?.tracks == null) return;
            // nextIndex is drawn once and kept even if the prefetch fails; AdvanceTrack still uses
            // it.
            if (nextIndex < 0) nextIndex = rotation.Next();
            // Nothing is prefetched when there is no pick or the pick equals the current track,
            // which is already loaded.
            if (nextIndex < 0 || nextIndex == currentIndex) return;
            var entry = station.tracks[nextIndex];
            if (entry == null) return;

            AbortPrefetch();
            prefetchOp = loader.Prefetch(entry);
            PollPrefetch();
        }

        void PollPrefetch()
        {
            if (prefetchOp == null) return;
            prefetchOp.Update();
            // Any non-Pending status ends the operation; only nextIndex is used later, not the
            // prefetch result.
            if (prefetchOp.Status != RadioLoadStatus.Pending)
                prefetchOp = null; // предзагрузка завершилась (успех или ошибка) — операцию отпускаем
        }

        void PlayClip(float time)
        {
            if (output == null || currentClip == null) return;
            output.clip = currentClip;
            // For a 180 s clip, time 42.5 plays from 42.5, while 200, 0 or a negative value plays
            // from 0. ClipStarted receives the clamped value.
            float t = time > 0f && time < currentClip.length ? time : 0f; // время вне клипа — с начала
            output.time = t;
            output.Play();
            ClipStarted?.Invoke(t);
        }

        void AbortLoad()
        {
            if (loadOp == null) return;
            loadOp.Abort();
            loadOp = null;
        }

        void AbortPrefetch()
        {
            if (prefetchOp == null) return;
            prefetchOp.Abort();
            prefetchOp = null;
        }

        /// <summary>Снимает текущий клип с AudioSource и возвращает его загрузчику через IRadioTrackLoader.Release.</summary>
        void ReleaseCurrentClip()
        {
            if (currentClip == null) return;
            if (output != null && output.clip == currentClip)
            {
                output.Stop(); // снять клип с AudioSource до Release
                output.clip = null;
            }
            loader.Release(currentClip);
            currentClip = null;
            currentClipIndex = -1;
        }

        void SetSignal(RadioSignalState value)
        {
            // onAirIndex is updated even when the state is already Playing, for example when
            // BeginCurrent plays a cached clip, so the on-air lines follow the track.
            if (value == RadioSignalState.Playing) onAirIndex = currentIndex; // вещание трека началось — строки эфира
            // Repeating the same state raises no event.
            if (SignalState == value) return;
            SignalState = value;
            SignalStateChanged?.Invoke(value);
        }
    }
}
