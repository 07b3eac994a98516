/*
 * Runs the ship's radio as one channel over three audio sources: songs from the current station's
 * MusicSource, spoken lines through a DispatcherSource, and a looping static bed. Awake builds the
 * collaborators and restores volume, mute and station from the key/value store. OnEnable starts
 * the station and subscribes to player actions and to the bootstrap's station voice signals. Each
 * Update ticks the loaders and the director, detects song ends, offers delivered station calls,
 * plays any dispatcher line or pending host break, and sets the static volume. The speaking field
 * decides who holds the channel and gates station changes, likes and breaks, while Publish raises
 * DisplayChanged only when what is shown differs.
 */
using System;
using System.Collections.Generic;
using ALRALOR.Network;
using ALRALOR.Network.Signals;
using U2.Settings;
using UnityEngine;

namespace ALRALOR.Tuner
{
    /// <summary>
    /// The ship's radio channel that the HUD tuner panel drives. It plays the registry's stations
    /// with the host's breaks between songs, and hands the channel to the station desk's voice when
    /// a station call reaches the ship (NetworkBootstrap.StationComms) or a docking stage speaks
    /// (StationVoiceSignalReceived, the action hub). DisplayChanged carries what the panel shows.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TunerChannel : MonoBehaviour
    {
        /// <summary>
        /// Each track's like flag is stored under this prefix plus the track id, as 1 for liked and
        /// 0 otherwise.
        /// </summary>
        private const string LikePrefix = "u2.radio.like.v1.";
        private const string VolumeKey = "u2.radio.volume.v1";
        private const string MutedKey = "u2.radio.muted.v1";
        private const string StationKey = "u2.radio.station.v1";
        /// <summary>
        /// Volume runs in ten steps, so the default level 7 plays at 0.7.
        /// </summary>
        private const int MaxVolumeLevel = 10;
        private const int DefaultVolumeLevel = 7;

        /// <summary>
        /// When left unassigned, Awake loads it from Resources under the type's name.
        /// </summary>
        [SerializeField] private RadioStationRegistry registry;
        [SerializeField] private RadioStreamingConfig streamingConfig;
        /// <summary>
        /// When left unassigned, a bootstrap is searched for on enable and again each Update until
        /// one is wired.
        /// </summary>
        [SerializeField] private NetworkBootstrap bootstrap;

        private readonly List<RadioStationRegistry.StationEntry> stations = new List<RadioStationRegistry.StationEntry>();
        private AudioSource musicOutput;
        private AudioSource voiceOutput;
        private AudioSource staticOutput;
        private IKeyValueStore store;
        private IRandomSource random;
        private IRadioTrackLoader loader;
        private RadioHostCatalog hosts;
        private RadioPictureCatalog pictures;
        private RadioHostRotation hostRotation;
        private VoiceClipLibrary hostVoices;
        private DispatcherSource voice;
        private DispatcherVoiceDirector director;
        private RadioStaticEnvelope staticEnvelope;
        private MusicSource music;
        /// <summary>
        /// -1 means no station; StartStation then publishes without creating music.
        /// </summary>
        private int stationIndex = -1;
        /// <summary>
        /// Moved only by TunerStateMachine on comms start and end, and reset to Radio on disable.
        /// </summary>
        private TunerChannelState state = TunerChannelState.Radio;
        // Music while the songs play; Host or Dispatcher while the voice source holds the channel.
        private TunerPanelContext speaking = TunerPanelContext.Music;
        /// <summary>
        /// The dispatcher line on air; its Episode is the station call that is completed when the
        /// line ends.
        /// </summary>
        private DispatcherVoiceLine playingLine;
        /// <summary>
        /// Compared by reference so each delivered call is offered to the director once.
        /// </summary>
        private StationCommsCall offeredCall;
        /// <summary>
        /// Chosen and preloaded while a song plays, then promoted to pendingBreak when the song
        /// ends and a break is due.
        /// </summary>
        private RadioHostLine upcomingBreak;
        /// <summary>
        /// Waits here until the voice source is free and its clip has loaded.
        /// </summary>
        private RadioHostLine pendingBreak;
        private int volumeLevel;
        private bool muted;
        /// <summary>
        /// The bootstrap whose voice signal event is currently subscribed.
        /// </summary>
        private NetworkBootstrap wired;
        /// <summary>
        /// Together with shown and shownPicture, this is the last published display that Publish
        /// compares against.
        /// </summary>
        private bool displayShown;
        private TunerDisplayState shown;
        private int shownPicture;
        /// <summary>
        /// Set when a clip starts and cleared when its end is detected, so each clip raises one
        /// completion.
        /// </summary>
        private bool songPlaying;

        public event Action<TunerDisplayState> DisplayChanged;

        private void Awake()
        {
            store = new PlayerPrefsStore();
            random = new SystemRandomSource();
            loader = new UnityWebRequestRadioTrackLoader(Application.streamingAssetsPath);
            if (streamingConfig == null) streamingConfig = RadioStreamingConfig.CreateDefault();
            if (registry == null) registry = Resources.Load<RadioStationRegistry>(nameof(RadioStationRegistry));
            hosts = Resources.Load<RadioHostCatalog>(RadioHostCatalog.ResourceName);
            pictures = Resources.Load<RadioPictureCatalog>(RadioPictureCatalog.ResourceName);
            var comms = Resources.Load<StationCommsCatalog>(StationCommsCatalog.ResourceName);
            // A missing catalog is replaced by an empty instance, so the director is never built
            // without one.
            if (comms == null) comms = ScriptableObject.CreateInstance<StationCommsCatalog>();

            musicOutput = gameObject.AddComponent<AudioSource>();
            voiceOutput = gameObject.AddComponent<AudioSource>();
            staticOutput = gameObject.AddComponent<AudioSource>();
            foreach (var source in new[] { musicOutput, voiceOutput, staticOutput }) source.playOnAwake = false;
            // Only the static source loops; its volume follows the envelope every frame.
            staticOutput.loop = true;
            staticOutput.clip = streamingConfig.staticLoopClip;

            voice = new DispatcherSource(this);
            // Failure is routed to the same handler as completion, so the channel goes back to
            // music either way.
            voice.PlaybackCompleted += OnVoiceEnded;
            voice.PlaybackFailed += OnVoiceEnded;
            director = new DispatcherVoiceDirector(comms, new VoiceClipLibrary(loader),
                new DispatcherVoicePolicy(store, random, () => Time.realtimeSinceStartupAsDouble));
            hostRotation = new RadioHostRotation(store);
            // The host breaks use their own clip library, separate from the director's.
            hostVoices = new VoiceClipLibrary(loader);
            staticEnvelope = new RadioStaticEnvelope(streamingConfig);

            // Stored values outside 0–10 are clamped, and mute is on only when stored as exactly
            // 1.
            volumeLevel = Mathf.Clamp(store.GetInt(VolumeKey, DefaultVolumeLevel), 0, MaxVolumeLevel);
            muted = store.GetInt(MutedKey, 0) == 1;
            if (registry != null) stations.AddRange(registry.PlayableStations());
            string saved = store.GetString(StationKey, string.Empty);
            // An unknown saved station makes FindIndex return -1, which Math.Max turns into the
            // first station; an empty list gives -1.
            stationIndex = stations.Count == 0 ? -1 : Math.Max(0, stations.FindIndex(s => s.stationId == saved));
        }

        private void OnEnable()
        {
            PlayerActionEventHub.Shared.ActionOccurred += OnPlayerAction;
            Wire(bootstrap != null ? bootstrap : FindFirstObjectByType<NetworkBootstrap>());
            // The first enable starts the saved station; later enables resume paused music only if
            // music holds the channel.
            if (music == null) StartStation(stationIndex);
            else if (speaking == TunerPanelContext.Music) music.Resume();
            ApplyVolume();
            // Forced, so a newly enabled panel gets the state even if nothing changed.
            Publish(true);
        }

        private void OnDisable()
        {
            PlayerActionEventHub.Shared.ActionOccurred -= OnPlayerAction;
            // Wiring null unsubscribes from the current bootstrap.
            Wire(null);
            music?.Pause();
            voice?.Stop();
            playingLine = null;
            // The pending break and the on-air line are dropped, and the channel is handed back to
            // music.
            pendingBreak = null;
            speaking = TunerPanelContext.Music;
            state = TunerChannelState.Radio;
        }

        /// <summary>
        /// Music is disposed and clip libraries are released only here; disable merely pauses.
        /// </summary>
        private void OnDestroy()
        {
            music?.Dispose();
            music = null;
            director?.Release();
            hostVoices?.Clear();
        }

        // ---------- the panel's controls ----------

        public void RequestDisplayRefresh() => Publish(true);

        public void NextStation() => StepStation(1);

        public void PreviousStation() => StepStation(-1);

        /// <summary>
        /// Likes apply only to an identified track while songs hold the channel.
        /// </summary>
        public void ToggleLike()
        {
            string trackId = music?.CurrentTrackId;
            if (string.IsNullOrEmpty(trackId) || speaking != TunerPanelContext.Music) return;
            // Flips the stored flag between 1 and 0.
            store.SetInt(LikePrefix + trackId, IsLiked(trackId) ? 0 : 1);
            store.Save();
            Publish(false);
        }

        public void ToggleMute()
        {
            muted = !muted;
            store.SetInt(MutedKey, muted ? 1 : 0);
            store.Save();
            ApplyVolume();
            Publish(false);
        }

        /// <summary>Level 0–10 from the volume segments; choosing a level also unmutes.</summary>
        public void SetVolumeLevel(int level)
        {
            // Out-of-range levels are clamped; the level and the cleared mute are both persisted
            // before the volume is applied.
            volumeLevel = Mathf.Clamp(level, 0, MaxVolumeLevel);
            muted = false;
            store.SetInt(VolumeKey, volumeLevel);
            store.SetInt(MutedKey, 0);
            store.Save();
            ApplyVolume();
            Publish(false);
        }

        // ---------- frame ----------

        private void Update()
        {
            // Runs only when no bootstrap was assigned and none is wired yet.
            if (wired == null && bootstrap == null) Wire(FindFirstObjectByType<NetworkBootstrap>());
            float dt = Time.unscaledDeltaTime;
            music?.Tick(dt);
            // The end of a song is seen here, once per started clip: the source played it out.
            if (songPlaying && speaking == TunerPanelContext.Music && music != null
                && music.SignalState == RadioSignalState.Playing && musicOutput.clip != null && !musicOutput.isPlaying)
            {
                songPlaying = false;
                music.RaisePlaybackCompleted();
            }
            hostVoices.Tick();
            director.Tick();
            OfferStationCall();
            // The busy flag is true while a voice plays or a host break holds the channel; any
            // line returned is played at once.
            var line = director.Next(dt, voice.IsPlaying || speaking == TunerPanelContext.Host);
            if (line != null) PlayDispatcherLine(line);
            // Retried every frame, since the break waits both for the channel and for its clip to
            // load.
            if (pendingBreak != null) TryPlayBreak();
            staticEnvelope.Tick(music?.SignalState ?? RadioSignalState.Idle, dt);
            // Static volume is the envelope level times the config scale times the volume, and
            // zero when muted: 0.5 × 0.4 × 0.7 gives 0.14.
            staticOutput.volume = staticEnvelope.Level * streamingConfig.StaticVolumeScale * (muted ? 0f : Volume01);
            // The loop starts once the envelope rises above zero and stops when it falls back to
            // zero.
            if (staticEnvelope.Level > 0f && staticOutput.clip != null && !staticOutput.isPlaying) staticOutput.Play();
            else if (staticEnvelope.Level <= 0f && staticOutput.isPlaying) staticOutput.Stop();
            Publish(false);
        }

        // ---------- music ----------

        private void StepStation(int step)
        {
            // Stations cannot change while a voice holds the channel.
            if (stations.Count == 0 || speaking != TunerPanelContext.Music) return;
            // Wraps in both directions: from index 0, stepping -1 over 5 stations gives (0 − 1 +
            // 5) % 5 = 4, and an index of -1 is treated as 0.
            StartStation(((stationIndex < 0 ? 0 : stationIndex) + step + stations.Count) % stations.Count);
        }

        private void StartStation(int index)
        {
            // Handlers are detached before disposal so the old source cannot call into the new
            // station.
            if (music != null)
            {
                music.PlaybackCompleted -= OnSongEnded;
                music.ClipStarted -= OnSongStarted;
                music.Stop();
                music.Dispose();
                music = null;
            }
            // Breaks belong to the old station, so they and their loaded clips are discarded.
            upcomingBreak = pendingBreak = null;
            hostVoices.Clear();
            stationIndex = index;
            if (index < 0 || index >= stations.Count) { Publish(false); return; }
            // A null station id is saved as an empty string.
            store.SetString(StationKey, stations[index].stationId ?? string.Empty);
            store.Save();
            music = new MusicSource(stations[index], random, loader, streamingConfig);
            music.PlaybackCompleted += OnSongEnded;
            music.ClipStarted += OnSongStarted;
            // The output is attached only while the component is active and enabled.
            if (isActiveAndEnabled) music.Activate(musicOutput);
            Publish(false);
        }

        private RadioStationRegistry.StationEntry CurrentStation =>
            stationIndex >= 0 && stationIndex < stations.Count ? stations[stationIndex] : null;

        private void OnSongStarted(float fromTime)
        {
            songPlaying = true;
            // The host's next line is chosen and loaded while the song before the break plays.
            string stationId = CurrentStation?.stationId;
            // Skips when a break is already picked, there are no hosts or station, or the rotation
            // says no break is due at the next song boundary.
            if (upcomingBreak != null || hosts == null || stationId == null || !hostRotation.IsDueAtNextBoundary(stationId)) return;
            upcomingBreak = PickBreak(stationId);
            if (upcomingBreak != null) hostVoices.Require(new[] { upcomingBreak.Voice });
        }

        private RadioHostLine PickBreak(string stationId)
            => RadioHostLinePicker.Pick(hosts.LinesFor(stationId), hostRotation.LastLine(stationId), random);

        /// <summary>
        /// When the rotation says a break is due, the preloaded line is used, or one is picked now.
        /// Music continues only after that break plays or is burned; with no line the break is
        /// burned at once.
        /// </summary>
        private void OnSongEnded()
        {
            string stationId = CurrentStation?.stationId;
            if (stationId != null && hostRotation.OnSongCompleted(stationId))
            {
                pendingBreak = upcomingBreak ?? (hosts == null ? null : PickBreak(stationId));
                upcomingBreak = null;
                if (pendingBreak != null)
                {
                    hostVoices.Require(new[] { pendingBreak.Voice });
                    TryPlayBreak();
                    return;
                }
                hostRotation.OnBreakBurned(stationId);
            }
            music?.ContinueWithNextTrack();
        }

        /// <summary>
        /// Called on song end and then each frame while a break is pending.
        /// </summary>
        private void TryPlayBreak()
        {
            string stationId = CurrentStation?.stationId;
            // With no station the break is dropped and music is not continued here.
            if (stationId == null) { pendingBreak = null; return; }
            // The desk's voice goes first; the break waits for the channel.
            if (voice.IsPlaying || speaking != TunerPanelContext.Music) return;
            var clip = hostVoices.Get(pendingBreak.LineId);
            if (clip == null)
            {
                // The clip is still loading, so this is tried again on the next frame.
                if (hostVoices.IsLoading(pendingBreak.LineId)) return;
                // The line could not be loaded: the break is burned and the songs go on.
                pendingBreak = null;
                hostRotation.OnBreakBurned(stationId);
                music?.ContinueWithNextTrack();
                return;
            }
            // The pending slot is cleared before playing, so the break plays once; OnVoiceEnded
            // then continues the music.
            var line = pendingBreak;
            pendingBreak = null;
            speaking = TunerPanelContext.Host;
            voice.SetLine(clip, CurrentStation.displayName, line.EnglishSubtitle, line.SpeakerName,
                pictures != null ? pictures.Portrait(line.SpeakerName) : null);
            voice.Activate(voiceOutput);
            hostRotation.OnBreakPlayed(stationId, line.LineId);
        }

        private bool IsLiked(string trackId) => !string.IsNullOrEmpty(trackId) && store.GetInt(LikePrefix + trackId, 0) == 1;

        // ---------- station comms ----------

        private void Wire(NetworkBootstrap next)
        {
            // Swapping subscriptions this way keeps the handler attached to at most one bootstrap,
            // and only once.
            if (ReferenceEquals(wired, next)) return;
            if (wired != null) wired.StationVoiceSignalReceived -= OnStationVoiceSignal;
            wired = next;
            if (wired != null) wired.StationVoiceSignalReceived += OnStationVoiceSignal;
        }

        /// <summary>
        /// Identifies the listener by pilot name, then by active ship instance id, and otherwise as
        /// "local".
        /// </summary>
        private string Owner
        {
            get
            {
                var session = wired?.PlayerSession;
                if (!string.IsNullOrEmpty(session?.PilotName)) return session.PilotName;
                return string.IsNullOrEmpty(session?.ActiveShipInstanceId) ? "local" : session.ActiveShipInstanceId;
            }
        }

        private string Ship => wired?.Resolver?.HullId ?? string.Empty;

        private bool FirstFlight => wired?.PlayerSession?.IsInFtue ?? false;

        /// <summary>
        /// On entering the comms zone, lines are prepared for the sector and ship before the visit
        /// begins; other signals are ignored.
        /// </summary>
        private void OnStationVoiceSignal(int sectorId, uint stationId, StationVoiceSignal signal)
        {
            switch (signal)
            {
                case StationVoiceSignal.CommsZoneEntered:
                    director.Prepare(sectorId, Ship);
                    director.BeginVisit(Owner, sectorId, stationId, FirstFlight);
                    break;
                case StationVoiceSignal.DockReady:
                    director.OnStationStage(Owner, sectorId, stationId, Ship, DispatcherVoiceStage.DockReady, FirstFlight);
                    break;
                case StationVoiceSignal.CommsZoneLeft:
                    director.EndVisit(Owner, sectorId, stationId);
                    break;
            }
        }

        /// <summary>
        /// The station comes from the event, or from the session when the event carries 0; without
        /// a positive sector and a station the action is ignored.
        /// </summary>
        private void OnPlayerAction(PlayerActionEvent evt)
        {
            if (wired == null) return;
            int sectorId = wired.CurrentSectorId;
            uint stationId = evt.StationId != 0 ? evt.StationId : wired.PlayerSession?.StationIdOrZero ?? 0u;
            if (sectorId <= 0 || stationId == 0) return;
            switch (evt.Kind)
            {
                case PlayerActionKind.Docked:
                    director.OnStationStage(Owner, sectorId, stationId, Ship, DispatcherVoiceStage.Docked, FirstFlight);
                    break;
                case PlayerActionKind.UndockComplete:
                    director.OnStationStage(Owner, sectorId, stationId, Ship, DispatcherVoiceStage.UndockComplete, FirstFlight);
                    break;
                case PlayerActionKind.ContractPayout:
                    // Payouts use OnStage without the first-flight flag, unlike the docking
                    // stages.
                    director.OnStage(Owner, sectorId, stationId, Ship, DispatcherVoiceStage.ContractPayout);
                    break;
            }
        }

        /// <summary>
        /// A station call counts once it has reached the ship (light delay included); the desk
        /// answers it with the approach line, and the call ends when that line ends or is declined.
        /// </summary>
        private void OfferStationCall()
        {
            var comms = wired?.StationComms;
            var call = comms?.Current;
            // Only a delivered call that differs from the last one offered goes through.
            if (call == null || !comms.Delivered || ReferenceEquals(call, offeredCall)) return;
            offeredCall = call;
            int sectorId = call.Context.SectorId;
            director.Prepare(sectorId, Ship);
            // When the director does not take the call, it is completed at once; otherwise
            // OnVoiceEnded completes it when the line ends.
            if (!director.OnStage(Owner, sectorId, call.StationId, Ship, DispatcherVoiceStage.Approach, call))
                comms.Complete(call);
        }

        /// <summary>
        /// A dispatcher line cuts off a host break, pauses the music and moves the state machine
        /// into comms.
        /// </summary>
        private void PlayDispatcherLine(DispatcherVoiceLine line)
        {
            if (speaking == TunerPanelContext.Host) voice.Stop();
            playingLine = line;
            speaking = TunerPanelContext.Dispatcher;
            state = TunerStateMachine.Resolve(state, TunerChannelEvent.CommsStart);
            music?.Pause();
            voice.SetLine(line.Clip, line.Entry.callsign, line.Subtitle, line.Entry.speakerName, line.Entry.portrait);
            voice.Activate(voiceOutput);
            // The director is told only after the voice source is active.
            director.Started(line);
            Publish(false);
        }

        /// <summary>
        /// Both completion and failure land here; the previous holder decides whether music resumes
        /// or moves to the next track.
        /// </summary>
        private void OnVoiceEnded()
        {
            var was = speaking;
            speaking = TunerPanelContext.Music;
            if (was == TunerPanelContext.Dispatcher)
            {
                // Completing the episode ends the station call that this line answered.
                if (playingLine?.Episode != null) wired?.StationComms.Complete(playingLine.Episode);
                playingLine = null;
                state = TunerStateMachine.Resolve(state, TunerChannelEvent.CommsEnd);
                music?.Resume();
            }
            else if (was == TunerPanelContext.Host)
            {
                // A host break ends by starting the next song, not by resuming the old one.
                music?.ContinueWithNextTrack();
            }
            Publish(false);
        }

        // ---------- output ----------

        private float Volume01 => volumeLevel / (float)MaxVolumeLevel;

        /// <summary>
        /// Mute silences music through its volume, while the voice source gets the level and the
        /// mute flag separately.
        /// </summary>
        private void ApplyVolume()
        {
            if (musicOutput != null) musicOutput.volume = muted ? 0f : Volume01;
            voice?.SetVoiceVolume(Volume01);
            voice?.SetMuted(muted);
        }

        /// <summary>
        /// Three shapes are possible: speech while a voice holds the channel, a no-signal panel, or
        /// the current song.
        /// </summary>
        private TunerDisplayState BuildDisplay()
        {
            var station = CurrentStation;
            float frequency = station?.frequency ?? 0f;
            string channel = station?.displayName ?? "RADIO";
            if (speaking != TunerPanelContext.Music)
            {
                bool desk = speaking == TunerPanelContext.Dispatcher;
                // Only a desk line tied to a call can show the comms clock as stale.
                bool stale = desk && playingLine?.Episode != null && (wired?.StationComms.ClockStale ?? false);
                var speech = new TunerPanelContent(speaking, voice.DisplayName, desk ? "STATION COMMS" : "ON AIR",
                    voice.SpeakerName, voice.SecondaryLine, voice.ContentFailure, voice.Portrait, voice.LineSeconds);
                return new TunerDisplayState(state, voice.DisplayName, string.Empty, voice.SecondaryLine, frequency,
                    false, Volume01, muted, stale, voice.ContentFailure, speech);
            }
            if (music == null || music.SignalState == RadioSignalState.NoSignal)
            {
                // With no music at all the failure text is empty; with music but no signal it
                // reads NO SIGNAL.
                string failure = music == null ? string.Empty : "NO SIGNAL";
                var silent = new TunerPanelContent(TunerPanelContext.NoSignal, channel, string.Empty, "NO SIGNAL",
                    stations.Count == 0 ? "No stations on this receiver." : "Searching for the signal…");
                return new TunerDisplayState(state, channel, string.Empty, string.Empty, frequency, false, Volume01,
                    muted, false, failure, silent);
            }
            string trackId = music.CurrentTrackId;
            string status = music.SignalState == RadioSignalState.Tuning ? "TUNING" : string.Empty;
            var song = new TunerPanelContent(TunerPanelContext.Music, channel, string.Empty, music.OnAirTrackLine,
                music.OnAirAlbumLine, status, pictures != null ? pictures.Cover(music.OnAirAlbumLine) : null, 0f,
                !string.IsNullOrEmpty(trackId));
            return new TunerDisplayState(state, music.DisplayName, music.OnAirAlbumLine, music.OnAirTrackLine, frequency,
                IsLiked(trackId), Volume01, muted, false, string.Empty, song);
        }

        /// <summary>Raises DisplayChanged when anything shown changed, or always when forced.</summary>
        private void Publish(bool force)
        {
            var display = BuildDisplay();
            var panel = display.Panel;
            // The picture is tracked by instance id because SameDisplay does not compare pictures.
            int picture = panel.Picture != null ? panel.Picture.GetInstanceID() : 0;
            // Unforced publishes are skipped when the display and picture both match the last one
            // sent.
            if (!force && displayShown && picture == shownPicture && SameDisplay(display, shown)) return;
            displayShown = true; shown = display; shownPicture = picture;
            DisplayChanged?.Invoke(display);
        }

        // Field by field as the panel prints them: a null line reads as an empty one.
        private static bool SameDisplay(in TunerDisplayState a, in TunerDisplayState b)
            => a.State == b.State && Same(a.PrimaryLine, b.PrimaryLine) && Same(a.AlbumLine, b.AlbumLine) &&
               Same(a.SecondaryLine, b.SecondaryLine) && Same(a.Frequency, b.Frequency) && a.IsLiked == b.IsLiked &&
               Same(a.Volume01, b.Volume01) && a.Muted == b.Muted && a.CommsStale == b.CommsStale &&
               Same(a.ContentFailure, b.ContentFailure) && a.Panel.Context == b.Panel.Context &&
               Same(a.Panel.ChannelLine, b.Panel.ChannelLine) && Same(a.Panel.KindLine, b.Panel.KindLine) &&
               Same(a.Panel.NameLine, b.Panel.NameLine) && Same(a.Panel.BodyLine, b.Panel.BodyLine) &&
               Same(a.Panel.StatusLine, b.Panel.StatusLine) && Same(a.Panel.SpeechSeconds, b.Panel.SpeechSeconds) &&
               a.Panel.HeartAvailable == b.Panel.HeartAvailable && a.Panel.Ally == b.Panel.Ally;

        /// <summary>
        /// A null line and an empty line compare equal, matching how the panel prints them.
        /// </summary>
        private static bool Same(string a, string b) => (a ?? string.Empty) == (b ?? string.Empty);

        // As printed: NaN matches NaN, 0 and -0 differ.
        private static bool Same(float a, float b)
            => BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b) || float.IsNaN(a) && float.IsNaN(b);
    }
}
