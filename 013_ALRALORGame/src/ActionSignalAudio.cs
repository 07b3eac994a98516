/*
 * Plays the sounds that confirm player actions. After a scene loads it creates one persistent
 * object. That object holds a pool of 2D AudioSources whose size comes from the config asset. It
 * also runs an ActionSignalPlayer subscribed to the shared PlayerActionEventHub. The player
 * decides what plays and calls back into this component through IActionSignalOutput, using voice
 * indices into the source pool. Each frame, Step runs in this order: it rebinds to a
 * NetworkBootstrap at most every half second, unlocks audio on the first qualifying input gesture
 * (only WebGL starts locked), and then ticks the player. StartPlayer unbinds and detaches any
 * earlier player before building a new one, so only one player listens to the hub.
 */
using System;
using ALRALOR.Network;
using ALRALOR.Network.Signals;
using ALRALOR.UI.Menu;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ALRALOR.Game
{
    /// <summary>
    /// MonoBehaviour аудиоконтура подтверждений действий (App 21, Б1–Б3): постоянные
    /// AudioSource, клипы из конфигурации, громкость — SoundsSettings (§7.1).
    ///
    /// На платформе WebGL звук открывается первым жестом пользователя.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ActionSignalAudio : MonoBehaviour, IActionSignalOutput
    {
        // Поиск NetworkBootstrap для привязки к границам сессии (план 0.27.7) — не чаще раза в 0,5 с.
        const double BootstrapSearchIntervalSec = 0.5;

        // Источники — план 0.27.6, Б1.
        // Количество задаётся конфигурацией в редакторе.
        AudioSource[] sources = new AudioSource[0];

        /// <summary>
        /// Null when the asset is not found in Resources. Every use checks for null, and in that
        /// case there are zero sources and ClipLength returns 0, so nothing plays.
        /// </summary>
        ActionSignalAudioConfig config;
        ActionSignalPlayer player;
        ActionSignalSessionBinding sessionBinding;
        /// <summary>
        /// Realtime timestamp of the next bootstrap search. Zero makes the first Step search at
        /// once.
        /// </summary>
        double nextBootstrapSearchAt;

        /// <summary>
        /// Unity calls this after the first scene loads. The lookup skips creation when an instance
        /// already exists in the scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void AutoSpawn()
        {
            // Один контур на загрузку: несколько оболочек не дублируют воспроизведение.
            if (FindAnyObjectByType<ActionSignalAudio>() != null) return;
            new GameObject(nameof(ActionSignalAudio)).AddComponent<ActionSignalAudio>();
        }

        /// <summary>
        /// ActionSignalPlayer reads this in its constructor to size its voice table, so Awake must
        /// fill sources before StartPlayer.
        /// </summary>
        public int VoiceCount => sources.Length;

        void Awake()
        {
            // Keeps the object across scene loads. The call is only valid while playing.
            if (Application.isPlaying) DontDestroyOnLoad(gameObject);
            config = ActionSignalAudioConfig.LoadFromResources();
            int count = config != null ? config.VoiceCount : 0;
            // Sources are created once here and never resized. A later player sees the same count.
            sources = new AudioSource[count];
            for (int i = 0; i < count; i++)
            {
                var a = gameObject.AddComponent<AudioSource>();
                a.playOnAwake = false;
                a.loop = false;
                // A spatial blend of 0 makes each source fully 2D, so its loudness does not depend
                // on where the listener is.
                a.spatialBlend = 0f;
                sources[i] = a;
            }
            // A default ActionSignalTuning skips the constructor, so every value is 0. This is
            // only reached with no config, when there are no sources anyway.
            var tuning = config != null ? config.Tuning : default;
            // Unscaled time keeps repeat guards and delays running while timeScale is 0.
            StartPlayer(this, tuning, () => Time.unscaledTimeAsDouble,
                UnityEngine.Application.platform == RuntimePlatform.WebGLPlayer);
        }

        void StartPlayer(IActionSignalOutput output, ActionSignalTuning tuning, Func<double> clock, bool requiresGesture)
        {
            // Софт-перезапуск (тесты) не оставляет старый плеер читать пакеты.
            sessionBinding?.Unbind();
            player?.Detach();
            // Volume is a delegate read on each volume calculation, so a settings change takes
            // effect at the next Tick.
            player = new ActionSignalPlayer(output, tuning, () => SoundsSettings.Shared.Volume, clock, requiresGesture);
            player.Attach(PlayerActionEventHub.Shared);
            sessionBinding = new ActionSignalSessionBinding(player);
            // Forces the new binding to search for a bootstrap on the next Step.
            nextBootstrapSearchAt = 0;
        }

        void Update()
        {
            Step();
        }

        void Step()
        {
            if (player == null) return;
            BindSessionBoundaries();
            // Input is checked only while audio is locked. Once unlocked, it stays unlocked for
            // this player.
            if (!player.AudioUnlocked && GestureThisFrame()) player.NotifyGesture();
            player.Tick();
        }

        void OnDestroy()
        {
            // Removes this object's handlers from the shared hub and the bootstrap, so they stop
            // calling into a destroyed component.
            sessionBinding?.Unbind();
            player?.Detach();
        }

        // Привязка ленивая (Б4): NetworkBootstrap может появиться не сразу, поэтому он ищется
        // периодически (план 0.27.7, п. 6).
        void BindSessionBoundaries()
        {
            if (sessionBinding == null) return;
            if (Time.realtimeSinceStartupAsDouble < nextBootstrapSearchAt) return;
            nextBootstrapSearchAt = Time.realtimeSinceStartupAsDouble + BootstrapSearchIntervalSec;
            // Bind returns early for the same bootstrap. A null result, such as when the bootstrap
            // was destroyed, unbinds.
            sessionBinding.Bind(FindAnyObjectByType<NetworkBootstrap>());
        }

        internal void Internal_StartForTests(IActionSignalOutput output, ActionSignalTuning tuning, Func<double> clock)
        {
            // The gesture lock is off here, so the injected output can play immediately.
            StartPlayer(output, tuning, clock, requiresGesture: false);
        }

        internal void Internal_Step() => Step();

        internal NetworkBootstrap Internal_BoundBootstrap => sessionBinding?.Bound;

        internal void Internal_Stop()
        {
            sessionBinding?.Unbind();
            player?.Detach();
        }

        /// <summary>
        /// Returns 0 for a missing clip. The player treats 0 as "do not play" and takes no voice.
        /// </summary>
        public float ClipLength(ActionSignalCue cue)
        {
            var clip = config != null ? config.ClipOf(cue) : null;
            return clip != null ? clip.length : 0f;
        }

        public void Play(int voice, ActionSignalCue cue, float volume)
        {
            var src = Source(voice);
            var clip = config != null ? config.ClipOf(cue) : null;
            // An out-of-range voice or an empty clip slot is ignored without error.
            if (src == null || clip == null) return;
            src.clip = clip;
            src.volume = volume;
            src.Play();
        }

        public void SetVolume(int voice, float volume)
        {
            var src = Source(voice);
            if (src != null) src.volume = volume;
        }

        public void Stop(int voice)
        {
            var src = Source(voice);
            if (src != null) src.Stop();
        }

        AudioSource Source(int voice)
        {
            // Keeps the player's voice index inside the pool. It also yields null when the pool is
            // empty.
            return voice >= 0 && voice < sources.Length ? sources[voice] : null;
        }

        // Жест — нажатие клавиши (кроме Escape), кнопки мыши или отпускание касания;
        // движения мыши в него не входят.
        static bool GestureThisFrame()
        {
            var keyboard = Keyboard.current;
            // Escape alone does not unlock audio, and neither does any key pressed in the same
            // frame as Escape.
            if (keyboard != null && keyboard.anyKey.wasPressedThisFrame && !keyboard.escapeKey.wasPressedThisFrame) return true;
            var mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame || mouse.middleButton.wasPressedThisFrame)) return true;
            var touch = Touchscreen.current;
            // A touch counts on release, not on press.
            return touch != null && touch.primaryTouch.press.wasReleasedThisFrame;
        }
    }
}
