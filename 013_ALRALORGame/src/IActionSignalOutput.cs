namespace ALRALOR.Game
{
    /// <summary>A replaceable consumer of action-cue playback (a test double records calls
    /// instead of producing audio).</summary>
    public interface IActionSignalOutput
    {
        /// <summary>
        /// Valid voice indices run from 0 to VoiceCount minus 1.
        /// </summary>
        int VoiceCount { get; }
        float ClipLength(ActionSignalCue cue);
        void Play(int voice, ActionSignalCue cue, float volume);
        void SetVolume(int voice, float volume);
        void Stop(int voice);
    }
}
