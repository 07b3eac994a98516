/*
 * Plays one dispatcher voice clip through an AudioSource lent by the caller, and reports whether
 * it finished or failed. SetLine stages the clip and its labels. Activate checks the clip, saves
 * the source's volume once, starts playback and runs a coroutine on the host that counts down the
 * clip length before raising PlaybackCompleted. A generation counter, bumped by Activate and Stop,
 * makes any older coroutine exit without raising events. Stop puts back the saved volume and lets
 * go of the source. DispatcherVoiceLine bundles a catalog entry, its clip, stage, owner and call
 * into one read-only record.
 */
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.Collections.Generic;

namespace ALRALOR.Tuner
{
    /// <summary>Dispatcher-owned voice attached after the ordinary FM ladder.</summary>
public sealed class DispatcherSource : ITunerSource
{
    readonly MonoBehaviour coroutineHost;
    AudioSource output;
    AudioClip pendingClip;
    private Sprite portrait;
    Coroutine completionWatch;
    bool muted;
    bool active;
    bool hasSavedSourceVolume;
    /// <summary>
    /// Incremented on every Activate and Stop; a completion coroutine acts only while the
    /// generation it captured is still the current one.
    /// </summary>
    int playbackGeneration;
    string displayName = string.Empty;
        private string subtitle = string.Empty;
    private string speakerName = string.Empty;
    /// <summary>
    /// The borrowed source's volume from before the first Activate, written back by Stop so the
    /// source regains its own level.
    /// </summary>
    float savedSourceVolume = 1f;
    float voiceVolume = 1f;
    public string ContentFailure { get; private set; } = "";

    public DispatcherSource(MonoBehaviour coroutineHost)
    {
        this.coroutineHost = coroutineHost;
    }

    public int Priority => 2;
    public string DisplayName => displayName;
    public string SecondaryLine => subtitle;
    public string SpeakerName => speakerName;
    public Sprite Portrait { get { return portrait; } }
    /// <summary>
    /// Returns 0 when no clip is staged.
    /// </summary>
    public float LineSeconds => pendingClip != null ? pendingClip.length : 0f;
    public bool IsPlaying => active && output != null && output.isPlaying;

    public event Action PlaybackCompleted;
    public event Action PlaybackFailed;
    public event Action<string, float> SubtitleUpdated;

        public void SetLine(AudioClip clip, string callsign, string subtitleText, string speaker = "", Sprite speakerPortrait = null)
    {
        pendingClip = clip;
        displayName = callsign ?? string.Empty;
        subtitle = subtitleText ?? string.Empty;
        speakerName = speaker ?? string.Empty;
        portrait = speakerPortrait;
    }

    public void SetMuted(bool value)
    {
        muted = value;
        if (active && output != null)
            ApplyMuteVolume();
    }

    public void SetVoiceVolume(float value)
    {
        // Input is clamped to the range 0 to 1. While muted, the new level is only stored, and
        // SetMuted(false) applies it later through ApplyMuteVolume.
        voiceVolume = Mathf.Clamp01(value);
        if (active && output != null && !muted)
            output.volume = voiceVolume;
    }

    public void Activate(AudioSource output)
    {
        StopWatch();
        playbackGeneration++;
        this.output = output;
        ContentFailure = "";
        if (pendingClip == null)
        {
            Fail("CONTENT UNAVAILABLE");
            return;
        }
        // Rejects a zero, negative, NaN or infinite length because WatchCompletion counts down
        // this value and could otherwise never finish.
        if (output == null || pendingClip.loadState == AudioDataLoadState.Failed || pendingClip.length <= 0f
            || float.IsNaN(pendingClip.length) || float.IsInfinity(pendingClip.length))
        {
            Fail("PLAYBACK ERROR");
            return;
        }
        // Saved only once per Activate–Stop cycle, so a second Activate does not record the
        // dispatcher's own voice volume as the original.
        if (!hasSavedSourceVolume)
        {
            savedSourceVolume = output.volume;
            hasSavedSourceVolume = true;
        }
        active = true;
        output.loop = false;
        output.clip = pendingClip;
        // Always restarts the line from its beginning, even if the source was partway through the
        // same clip.
        output.time = 0f;
        ApplyMuteVolume();
        output.Play();
        SubtitleUpdated?.Invoke(subtitle, pendingClip.length);
        // PlaybackCompleted is published only by this Dispatcher-owned routine. The normal-station ladder cannot observe or drive the dispatcher.
        if (coroutineHost != null)
        {
            StopWatch();
            // With no host, no watcher runs and PlaybackCompleted is never raised for this line.
            completionWatch = coroutineHost.StartCoroutine(WatchCompletion(playbackGeneration, pendingClip, pendingClip.length));
        }
    }

    public void Pause()
    {
        if (output != null) output.Pause();
    }

    public void Resume()
    {
        if (output != null) output.UnPause();
    }

    public void Stop()
    {
        playbackGeneration++;
        StopWatch();
        if (output != null)
        {
            output.Stop();
            if (hasSavedSourceVolume)
                output.volume = savedSourceVolume;
        }
        // Cleared so the next Activate saves the volume of whatever source it receives.
        hasSavedSourceVolume = false;
        active = false;
        output = null;
    }

    void ApplyMuteVolume()
    {
        output.volume = muted ? 0f : voiceVolume;
    }

    void Fail(string reason)
    {
        ContentFailure = reason;
        PlaybackFailed?.Invoke();
    }

    System.Collections.IEnumerator WatchCompletion(int generation, AudioClip clip, float duration)
    {
        float remaining = duration;
        // Counts down in unscaled time, so Time.timeScale changes do not affect it; for example, a
        // 3.5 s clip at 60 fps completes after about 210 frames.
        while (remaining > 0f && generation == playbackGeneration)
        {
            yield return null;
            if (generation != playbackGeneration)
                yield break;
            // Fails if the clip was destroyed or failed to load, if Stop released the source, or
            // if another clip was placed on the shared source.
            if (clip == null || clip.loadState == AudioDataLoadState.Failed || output == null || output.clip != clip)
            {
                completionWatch = null;
                Fail("PLAYBACK ERROR");
                yield break;
            }
            remaining -= Time.unscaledDeltaTime;
        }
        // Stop or a new Activate may have run during the final frame; in that case this older run
        // stays silent.
        if (generation != playbackGeneration)
            yield break;
        completionWatch = null;
        PlaybackCompleted?.Invoke();
    }

    void StopWatch()
    {
        if (completionWatch != null && coroutineHost != null)
            coroutineHost.StopCoroutine(completionWatch);
        completionWatch = null;
    }
}

/// <summary>A due immutable dispatch line with immutable player identity.</summary>
public sealed class DispatcherVoiceLine
{
    public readonly StationCommsCatalog.Entry Entry;
    public readonly AudioClip Clip;
    public readonly DispatcherVoiceStage Stage;
    public readonly string Owner;
    public readonly ALRALOR.Network.StationCommsCall Episode;
    /// <summary>
    /// Empty unless DispatcherVoiceNumbers.ShowsSubtitle allows subtitles for this stage.
    /// </summary>
    public string Subtitle => DispatcherVoiceNumbers.ShowsSubtitle(Stage) ? Entry.englishSubtitle : string.Empty;

    public DispatcherVoiceLine(StationCommsCatalog.Entry entry,
        AudioClip clip,
        DispatcherVoiceStage stage,
        string owner,
        ALRALOR.Network.StationCommsCall episode)
    {
        Entry = entry;
        Clip = clip;
        Stage = stage;
        Owner = owner;
        Episode = episode;
    }
}
}
