/*
 * Groups the tuner's building blocks: priority and pacing constants, a two-state channel machine,
 * loading of audio clips through UnityWebRequest, display data structs and a cache of voice clips.
 * VoiceClipLibrary.Require sets which voice entries are wanted, and each entry is fetched through
 * IRadioTrackLoader.LoadClip. Repeated Tick calls then poll each IRadioLoadOperation until it
 * leaves Pending. A successful clip is taken once with TakeClip and is owned by the caller, who
 * frees it with Release. Display data flows as TunerDisplayState, which carries a
 * TunerPanelContent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using ALRALOR.Network;
using ALRALOR.Physics;
using U2.Settings;

namespace ALRALOR.Tuner
{
    /// <summary>
    /// Values for ITunerSource.Priority. The three constants are distinct integers from 1 to 3.
    /// </summary>
    public static class TunerSourcePriority
    {
        public const int PlayerEmote = 1;
        public const int Dispatcher = 2;
        public const int Music = 3;
    }

    /// <summary>
    /// Song counts named for pacing host breaks. Only the constants are defined here.
    /// </summary>
    public static class RadioHostNumbers
    {
        public const int FirstBreakAfterSongs = 1;
        public const int BreakEverySongs = 3;
    }

    public enum DispatcherVoiceStage
    {
        Approach,
        DockReady,
        Docked,
        ContractPayout,
        UndockComplete,
    }

    public enum TunerChannelState { Radio, Comms }

    public enum TunerChannelEvent
    {
        CommsStart,
        CommsEnd,
    }

    public static class TunerStateMachine
    {
        /// <summary>
        /// Pure transition with no side effects. CommsStart always yields Comms, from any state.
        /// CommsEnd returns to Radio only from Comms, so Resolve(Radio, CommsEnd) stays Radio. Any
        /// other event value keeps the current state.
        /// </summary>
        public static TunerChannelState Resolve(TunerChannelState current, TunerChannelEvent evt)
        {
            switch (evt)
            {
                case TunerChannelEvent.CommsStart:
                    return TunerChannelState.Comms;
                case TunerChannelEvent.CommsEnd:
                    return current == TunerChannelState.Comms
                        ? TunerChannelState.Radio
                        : current;
                default:
                    return current;
            }
        }
    }

    public enum RadioSignalState { Idle, Tuning, Playing, NoSignal }

    public enum RadioFailureKind
    {
        None,
        TrackUnavailable,
        PlaybackError,
    }

    /// <summary>
    /// An operation stays Pending until its Update or Abort observes completion, and then never
    /// returns to Pending.
    /// </summary>
    public enum RadioLoadStatus { Pending, Succeeded, Failed }

    /// <summary>Обычная загрузка библиотечного клипа или необязательный предзагрузочный запрос.</summary>
    public interface IRadioLoadOperation
    {
        RadioLoadStatus Status { get; }
        string Error { get; }
        /// <summary>
        /// Must be polled by the owner, because the implementations here change Status only inside
        /// Update or Abort.
        /// </summary>
        void Update();
        /// <summary>
        /// Hands the loaded clip to the caller. ClipOperation returns it once, then null.
        /// </summary>
        AudioClip TakeClip();
        void Abort();
    }

    public interface IRadioTrackLoader
    {
        IRadioLoadOperation LoadClip(RadioStationRegistry.TrackEntry track);
        IRadioLoadOperation Prefetch(RadioStationRegistry.TrackEntry track);
        void Release(AudioClip clip);
    }

    public enum RadioLibraryFormat { Ogg, Mp3 }

    public sealed class UnityWebRequestRadioTrackLoader : IRadioTrackLoader
    {
        private readonly string root;
        /// <summary>
        /// Hook that actually starts a request. Both public constructors pass SendWebRequest, and
        /// the private constructor lets another starter be supplied.
        /// </summary>
        private readonly Action<UnityWebRequest> startRequest;

        public UnityWebRequestRadioTrackLoader(string streamingAssetsRoot)
            : this(streamingAssetsRoot, FormatForPlatform(Application.platform))
        {
        }

        public UnityWebRequestRadioTrackLoader(string streamingAssetsRoot, RadioLibraryFormat format)
            : this(streamingAssetsRoot, format, request => request.SendWebRequest())
        {
        }

        private UnityWebRequestRadioTrackLoader(
            string streamingAssetsRoot,
            RadioLibraryFormat format,
            Action<UnityWebRequest> startRequest)
        {
            // A null root is stored as empty, so BuildUrl and IsLocalRoot then treat it as a local
            // relative path.
            root = streamingAssetsRoot ?? string.Empty;
            Format = format;
            this.startRequest = startRequest;
        }

        public RadioLibraryFormat Format { get; }

        public static RadioLibraryFormat FormatForPlatform(RuntimePlatform platform)
        {
            // WebGL players get the Mp3 library and every other platform gets Ogg.
            return platform == RuntimePlatform.WebGLPlayer ? RadioLibraryFormat.Mp3 : RadioLibraryFormat.Ogg;
        }

        public string UrlFor(RadioStationRegistry.TrackEntry track)
        {
            // A null track gives a null file, which BuildUrl joins as an empty name, so the result
            // points at the root followed by "/".
            return BuildUrl(root, track?.FileFor(Format));
        }

        public IRadioLoadOperation LoadClip(RadioStationRegistry.TrackEntry track)
        {
            // The AudioType is chosen from the file's extension, not from Format, so an entry
            // whose file name disagrees with Format decodes by its extension.
            return new ClipOperation(UrlFor(track), AudioTypeFor(track?.FileFor(Format)), startRequest);
        }

        public IRadioLoadOperation Prefetch(RadioStationRegistry.TrackEntry track)
        {
            // A local root needs no prefetch, so a CompletedOperation that reports success at
            // once, with no clip, is returned.
            return IsLocalRoot(root)
                ? (IRadioLoadOperation)new CompletedOperation()
                : new PrefetchOperation(UrlFor(track), startRequest);
        }

        public void Release(AudioClip clip)
        {
            // A null clip is ignored. Otherwise the sample data is unloaded before the clip object
            // is destroyed.
            if (clip == null) return;
            clip.UnloadAudioData();
            DestroyClip(clip);
        }

        public static string BuildUrl(string streamingRoot, string file)
        {
            // The separators are normalised and exactly one slash is placed between the parts.
            // Root "Assets/Radio/" with file "\sub\a.ogg" gives "Assets/Radio/sub/a.ogg".
            string joined = (streamingRoot ?? string.Empty).TrimEnd('/', '\\') + "/" +
                            (file ?? string.Empty).Replace('\\', '/').TrimStart('/');
            // Anything that already has a scheme is returned unchanged. A plain path is made
            // absolute against the current directory and turned into a file URI by
            // Uri.AbsoluteUri.
            if (joined.Contains("://")) return joined;
            return new Uri(Path.GetFullPath(joined)).AbsoluteUri;
        }

        public static bool IsLocalRoot(string streamingRoot)
        {
            string value = streamingRoot ?? string.Empty;
            return !value.Contains("://") || value.StartsWith("file://", StringComparison.OrdinalIgnoreCase);
        }

        public static AudioType AudioTypeFor(string file)
        {
            // The extension is compared in lower case, so ".OGG" maps to OGGVORBIS. A missing or
            // unknown extension gives UNKNOWN.
            switch (Path.GetExtension(file ?? string.Empty).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".mp3": return AudioType.MPEG;
                case ".wav": return AudioType.WAV;
                default: return AudioType.UNKNOWN;
            }
        }

        private static void DestroyClip(AudioClip clip)
        {
            // Object.Destroy is used only in play mode. Outside play mode DestroyImmediate is
            // needed to free the clip.
            if (Application.isPlaying) UnityEngine.Object.Destroy(clip);
            else UnityEngine.Object.DestroyImmediate(clip);
        }

        /// <summary>
        /// Two phases: first the web request runs to completion, then the decoded clip's loadState
        /// is polled. After a failure or Abort, any request and untaken clip are disposed.
        /// </summary>
        private sealed class ClipOperation : IRadioLoadOperation
        {
            private UnityWebRequest request;
            private AudioClip clip;

            public RadioLoadStatus Status { get; private set; }
            public string Error { get; private set; } = string.Empty;

            public ClipOperation(string url, AudioType type, Action<UnityWebRequest> startRequest)
            {
                request = UnityWebRequestMultimedia.GetAudioClip(url, type);
                // The whole file is downloaded rather than streamed, and the clip keeps its data
                // compressed in memory.
                if (request.downloadHandler is DownloadHandlerAudioClip handler)
                {
                    handler.streamAudio = false;
                    handler.compressed = true;
                }
                // Only InvalidOperationException from starting the request is turned into an
                // immediate failure. Other exceptions propagate to the creator.
                try { startRequest(request); }
                catch (InvalidOperationException error) { Fail(error.Message); }
            }

            public void Update()
            {
                // Succeeded and Failed are terminal, so later calls do nothing.
                if (Status != RadioLoadStatus.Pending) return;
                // Once the request has produced a clip it is disposed and nulled, so later Updates
                // skip straight to the loadState check below.
                if (request != null)
                {
                    if (!request.isDone) return;
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        Fail(request.error);
                        return;
                    }
                    clip = DownloadHandlerAudioClip.GetContent(request);
                    DisposeRequest();
                    if (clip == null)
                    {
                        Fail("audio clip is empty");
                        return;
                    }
                    // Starts loading the sample data if it is not ready yet. Completion is seen on
                    // later Updates.
                    if (clip.loadState != AudioDataLoadState.Loaded) clip.LoadAudioData();
                }
                if (clip == null) return;
                // Loading or Unloaded states leave Status Pending for the next poll.
                switch (clip.loadState)
                {
                    case AudioDataLoadState.Loaded:
                        Status = RadioLoadStatus.Succeeded;
                        break;
                    case AudioDataLoadState.Failed:
                        Fail("audio decoding failed");
                        break;
                }
            }

            public AudioClip TakeClip()
            {
                // The clip field is cleared after the first hand-off, so ownership passes to the
                // caller exactly once.
                if (Status != RadioLoadStatus.Succeeded) return null;
                AudioClip value = clip;
                clip = null;
                return value;
            }

            /// <summary>
            /// Aborting after success keeps Status Succeeded but destroys a clip that was never
            /// taken.
            /// </summary>
            public void Abort()
            {
                request?.Abort();
                DisposeRequest();
                if (clip != null)
                {
                    DestroyClip(clip);
                    clip = null;
                }
                if (Status == RadioLoadStatus.Pending)
                {
                    Status = RadioLoadStatus.Failed;
                    Error = "aborted";
                }
            }

            private void Fail(string reason)
            {
                // An empty or null reason is replaced so Error is never blank after a failure.
                Error = string.IsNullOrEmpty(reason) ? "load failed" : reason;
                Status = RadioLoadStatus.Failed;
                DisposeRequest();
                if (clip != null)
                {
                    DestroyClip(clip);
                    clip = null;
                }
            }

            private void DisposeRequest()
            {
                request?.Dispose();
                request = null;
            }
        }

        /// <summary>
        /// Downloads the file with a plain GET and throws the bytes away, only reporting whether
        /// the fetch worked. No clip is produced.
        /// </summary>
        private sealed class PrefetchOperation : IRadioLoadOperation
        {
            private UnityWebRequest request;
            public RadioLoadStatus Status { get; private set; }
            public string Error { get; private set; } = string.Empty;

            public PrefetchOperation(string url, Action<UnityWebRequest> startRequest)
            {
                request = UnityWebRequest.Get(url);
                try { startRequest(request); }
                catch (InvalidOperationException error)
                {
                    Error = error.Message;
                    Status = RadioLoadStatus.Failed;
                    request.Dispose();
                    request = null;
                }
            }

            public void Update()
            {
                if (Status != RadioLoadStatus.Pending || request == null || !request.isDone) return;
                bool ready = request.result == UnityWebRequest.Result.Success;
                // Reads as ready ? Empty : (request.error ?? "prefetch failed"), so a failure
                // without an error text still gets a message.
                Error = ready ? string.Empty : request.error ?? "prefetch failed";
                Status = ready ? RadioLoadStatus.Succeeded : RadioLoadStatus.Failed;
                request.Dispose();
                request = null;
            }

            public AudioClip TakeClip() { return null; }
            public void Abort()
            {
                if (request != null)
                {
                    request.Abort();
                    request.Dispose();
                    request = null;
                }
                if (Status == RadioLoadStatus.Pending)
                {
                    Status = RadioLoadStatus.Failed;
                    Error = "aborted";
                }
            }
        }

        /// <summary>
        /// Stateless and always successful, so one instance can be polled any number of times.
        /// </summary>
        private sealed class CompletedOperation : IRadioLoadOperation
        {
            public RadioLoadStatus Status { get { return RadioLoadStatus.Succeeded; } }
            public string Error { get { return string.Empty; } }
            public void Update() { }
            public AudioClip TakeClip() { return null; }
            public void Abort() { }
        }
    }

    /// <summary>
    /// Contract for anything the tuner can play into a shared AudioSource. PlaybackCompleted
    /// signals that the source finished on its own.
    /// </summary>
    public interface ITunerSource
    {
        int Priority { get; }
        string DisplayName { get; }
        string SecondaryLine { get; }
        bool IsPlaying { get; }
        void Activate(AudioSource output);
        void Pause();
        void Resume();
        void Stop();
        event Action PlaybackCompleted;
    }

    public enum TunerPanelContext { Music, Host, Dispatcher, Pilot, NoSignal }

    /// <summary>
    /// Immutable panel text and picture. default(TunerPanelContent) has Context Music, because it
    /// is the first enum value, and null strings.
    /// </summary>
    public readonly struct TunerPanelContent
    {
        public readonly TunerPanelContext Context;
        public readonly string ChannelLine;
        public readonly string KindLine;
        public readonly string NameLine;
        public readonly string BodyLine;
        public readonly string StatusLine;
        public readonly Sprite Picture;
        public readonly float SpeechSeconds;
        public readonly bool HeartAvailable;
        public readonly bool Ally;

        public TunerPanelContent(
            TunerPanelContext context,
            string channelLine,
            string kindLine,
            string nameLine,
            string bodyLine,
            string statusLine = "",
            Sprite picture = null,
            float speechSeconds = 0f,
            bool heartAvailable = false,
            bool ally = false)
        {
            Context = context;
            ChannelLine = channelLine;
            KindLine = kindLine;
            NameLine = nameLine;
            BodyLine = bodyLine;
            StatusLine = statusLine;
            Picture = picture;
            SpeechSeconds = speechSeconds;
            HeartAvailable = heartAvailable;
            Ally = ally;
        }

        /// <summary>
        /// Dispatcher and Pilot count as comms. Host adds only to IsSpeech, and Music and NoSignal
        /// are neither.
        /// </summary>
        public bool IsComms { get { return Context == TunerPanelContext.Dispatcher || Context == TunerPanelContext.Pilot; } }
        public bool IsSpeech { get { return IsComms || Context == TunerPanelContext.Host; } }
        public string TagLine
        {
            get
            {
                // Only the two comms contexts get a tag. Every other context gets an empty string.
                switch (Context)
                {
                    case TunerPanelContext.Dispatcher: return "STATION";
                    case TunerPanelContext.Pilot: return "SHIP";
                    default: return string.Empty;
                }
            }
        }
    }

    /// <summary>
    /// Snapshot of what the tuner shows. The optional arguments default to not stale, an empty
    /// failure text and a default panel.
    /// </summary>
    public readonly struct TunerDisplayState
    {
        public readonly TunerChannelState State;
        public readonly string PrimaryLine;
        public readonly string AlbumLine;
        public readonly string SecondaryLine;
        public readonly float Frequency;
        public readonly bool IsLiked;
        public readonly float Volume01;
        public readonly bool Muted;
        public readonly bool CommsStale;
        public readonly string ContentFailure;
        public readonly TunerPanelContent Panel;

        public TunerDisplayState(
            TunerChannelState state,
            string primaryLine,
            string albumLine,
            string secondaryLine,
            float frequency,
            bool isLiked,
            float volume01,
            bool muted,
            bool commsStale = false,
            string contentFailure = "",
            TunerPanelContent panel = default)
        {
            State = state;
            PrimaryLine = primaryLine;
            AlbumLine = albumLine;
            SecondaryLine = secondaryLine;
            Frequency = frequency;
            IsLiked = isLiked;
            Volume01 = volume01;
            Muted = muted;
            CommsStale = commsStale;
            ContentFailure = contentFailure;
            Panel = panel;
        }
    }

    public interface IRandomSource
    {
        /// <summary>Целое в [0, maxExclusive).</summary>
        int Range(int maxExclusive);
    }

    /// <summary>
    /// Read-only view of playback position, so the timing logic can be driven without a real
    /// AudioSource.
    /// </summary>
    public interface IRadioPlaybackProbe
    {
        bool IsPlaying { get; }
        float Time { get; }
    }

    public interface IRadioHostLineSource
    {
        IReadOnlyList<RadioHostLine> LinesFor(string stationId);
    }

    /// <summary>
    /// Cache of voice clips keyed by trackId. Ready holds owned clips, loading holds operations in
    /// flight, and wanted holds the last requested set. An id sits in at most one of ready or
    /// loading.
    /// </summary>
    public sealed class VoiceClipLibrary
    {
        private readonly IRadioTrackLoader loader;
        private readonly Dictionary<string, AudioClip> ready =
            new Dictionary<string, AudioClip>();
        private readonly Dictionary<string, IRadioLoadOperation> loading =
            new Dictionary<string, IRadioLoadOperation>();
        private readonly Dictionary<string, RadioStationRegistry.TrackEntry> wanted =
            new Dictionary<string, RadioStationRegistry.TrackEntry>();

        public VoiceClipLibrary(IRadioTrackLoader loader)
        {
            this.loader = loader;
        }

        /// <summary>
        /// Replaces the wanted set. Null entries and empty ids are skipped, and for duplicate ids
        /// the last entry wins. A null sequence throws when enumerated.
        /// </summary>
        public void Require(IEnumerable<RadioStationRegistry.TrackEntry> voices)
        {
            wanted.Clear();
            foreach (var entry in voices)
                if (entry != null && !string.IsNullOrEmpty(entry.trackId))
                    wanted[entry.trackId] = entry;

            // The keys are copied so entries can be removed while iterating. Unwanted ready clips
            // are released and unwanted loads aborted.
            foreach (string id in new List<string>(ready.Keys))
                if (!wanted.ContainsKey(id)) { loader.Release(ready[id]); ready.Remove(id); }
            foreach (string id in new List<string>(loading.Keys))
                if (!wanted.ContainsKey(id)) { loading[id].Abort(); loading.Remove(id); }

            // New loads start only for ids that are neither ready nor already loading, so
            // repeating Require with the same set starts nothing.
            foreach (var pair in wanted)
                if (!ready.ContainsKey(pair.Key) && !loading.ContainsKey(pair.Key))
                    loading[pair.Key] = loader.LoadClip(pair.Value);
        }

        public void Tick()
        {
            // Must be called repeatedly, because loads advance only through operation.Update here.
            if (loading.Count == 0) return;
            foreach (string id in new List<string>(loading.Keys))
            {
                var operation = loading[id];
                operation.Update();
                if (operation.Status == RadioLoadStatus.Pending) continue;
                // A finished operation always leaves the loading map. A failed id is not retried
                // by Tick; the next Require sees it missing from both maps and starts it again.
                loading.Remove(id);
                AudioClip clip = operation.Status == RadioLoadStatus.Succeeded ? operation.TakeClip() : null;
                if (clip != null) ready[id] = clip;
                else
                {
                    // Abort frees a clip left in a failed or untaken operation before the warning
                    // is logged.
                    operation.Abort();
                    Debug.LogWarning("[U2Voice] запись " + id + " не загрузилась: " + operation.Error);
                }
            }
        }

        public AudioClip Get(string lineId)
        {
            AudioClip clip;
            // Null or empty ids, and ids still loading or failed, all return null.
            return !string.IsNullOrEmpty(lineId) && ready.TryGetValue(lineId, out clip) ? clip : null;
        }

        public bool IsLoading(string lineId)
        {
            return !string.IsNullOrEmpty(lineId) && loading.ContainsKey(lineId);
        }

        /// <summary>
        /// An empty wanted set releases every ready clip and aborts every pending load.
        /// </summary>
        public void Clear() { Require(System.Array.Empty<RadioStationRegistry.TrackEntry>()); }
    }

}
