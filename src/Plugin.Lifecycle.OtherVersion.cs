/*
 * Runs the per-frame runtime of a media player that drives a TV, boomboxes and cruiser radios from
 * one shared playback clock. Awake binds config entries, builds the MediaPipeline and starts tool
 * setup on a worker thread, which reports back only through _mainThreadActions. Update drains that
 * queue, keeps the TV found and its idle screen maintained, then calls
 * UpdateSyncedPlaybackDevices. That method advances or pauses the clock, detects the end of the
 * track, and pushes the clock time into the TV's VideoPlayer and AudioSource and into the extra
 * AudioSources created for each discovered boombox and cruiser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {

        /// <summary>
        /// Returns a translated string: an exact match wins first, then the first prefix in array
        /// order, else the input unchanged.
        /// </summary>
        private static string TranslateText(string input, Dictionary<string, string> exact, KeyValuePair<string, string>[] prefixes)
        {
            if (exact.TryGetValue(input, out var value)) return value;
            foreach (var kv in prefixes)
            {
                // Ordinal comparison, so case and culture never widen a match; because the first
                // hit returns, a longer prefix must come before any shorter prefix it starts with.
                if (!input.StartsWith(kv.Key, StringComparison.Ordinal)) continue;
                // Keeps the untranslated tail, e.g. key "A:" with value "B:" turns input "A:x"
                // into "B:x".
                return kv.Value + input.Substring(kv.Key.Length);
            }

            return input;
        }

        // ------------------------------------------------------------------ Unity lifecycle
        private void Awake()
        {
            // Only one runtime may exist; a second instance destroys its own GameObject and stops
            // before touching any shared state.
            if (Instance != null && Instance != this)
            {
                Logger?.LogWarning("Duplicate LethalTubeTV runtime detected; destroying duplicate.");
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            Instance = this;
            // Keeps the runtime alive across scene loads so the queue, clock and device maps
            // survive level changes.
            UnityEngine.Object.DontDestroyOnLoad(gameObject);

            Log = BootstrapPlugin.SharedLog ?? Log;
            // Every Config.Bind and log call below needs both objects, so without them the runtime
            // removes itself and clears Instance so a later start is not treated as a duplicate.
            if (Logger == null || Config == null)
            {
                Log?.LogError("LethalTubeTV runtime started without bootstrap logger/config; destroying runtime.");
                if (Instance == this) Instance = null;
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            _uiLanguage = Config.Bind("UI", "Language", "Korean",
                new ConfigDescription(
                    "UI language: Korean / English / Japanese / ChineseSimplified (简体中文)",
                    new AcceptableValueList<string>("Korean", "English", "Japanese", "ChineseSimplified")));
            _openKey = Config.Bind("General", "OpenKey", KeyCode.H,
                "TV / 붐박스 / 크루저 근처에서 YouTube 제어창을 여는 키");
            // A stored OpenKey of F6 is rewritten to H and saved, so the config file keeps the new
            // value on the next launch.
            if (_openKey.Value == KeyCode.F6)
            {
                _openKey.Value = KeyCode.H;
                Config.Save();
                Logger.LogInfo("Migrated OpenKey from F6 to H.");
            }
            _interactionDistance = Config.Bind("General", "InteractionDistance", 4.5f,
                "TV / 붐박스 / 크루저 제어창을 열 수 있는 최대 거리");
            _tvResolution = Config.Bind("Video", "TVResolution", 480,
                new ConfigDescription("TV용 YouTube 영상 해상도입니다. 기본값은 480p이며 360/480/720 중 선택할 수 있습니다.",
                    new AcceptableValueList<int>(360, 480, 720)));
            _useVanillaBoombox = Config.Bind("Boombox", "UseVanillaBoombox", false,
                "기본값(false): 붐박스 배터리 무한, 추가 무게 0kg, 다른 아이템으로 바꿔도 음악이 계속 재생됩니다. true로 변경하면 붐박스 배터리, 무게, 아이템 전환 동작을 바닐라 방식으로 사용합니다.");
            _youtubeVolume = Config.Bind("Audio", "YouTubeVolume", 0.25f,
                new ConfigDescription("TV에서 재생되는 YouTube 볼륨. 0.0 = 음소거, 1.0 = 최대", new AcceptableValueRange<float>(0f, 1f)));
            _boomboxVolume = Config.Bind("Audio", "BoomboxVolume", 0.6f,
                new ConfigDescription("붐박스에서 재생되는 YouTube 볼륨", new AcceptableValueRange<float>(0f, 1f)));
            _cruiserVolume = Config.Bind("Audio", "CruiserVolume", 0.7f,
                new ConfigDescription("크루저 라디오에서 재생되는 YouTube 볼륨", new AcceptableValueRange<float>(0f, 1f)));
            _cruiserMaxDistance = Config.Bind("Audio", "CruiserMaxDistance", 22f,
                new ConfigDescription("크루저 YouTube 오디오가 들리는 최대 거리. 크루저 오디오는 항상 완전한 3D 거리 감쇠를 사용함.",
                    new AcceptableValueRange<float>(5f, 60f)));
            _showNowPlayingHud = Config.Bind("UI", "ShowNowPlayingHud", true,
                "H 메뉴를 닫았을 때 재생 중인 장치 근처에서 현재 YouTube 제목을 표시");
            _nowPlayingHudDistance = Config.Bind("UI", "NowPlayingHudDistance", 10f,
                new ConfigDescription("현재 재생 HUD가 보이는 장치와의 최대 거리",
                    new AcceptableValueRange<float>(2f, 30f)));

            // Plugin folder falls back from the bootstrap's shared path to this assembly's folder
            // to the BepInEx plugin path.
            var pluginDir = BootstrapPlugin.SharedPluginDir ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Paths.PluginPath;
            _pipeline = new MediaPipeline(pluginDir, Logger);
            // Must come after _pipeline is assigned, because StartAutomaticToolSetup returns at
            // once while _pipeline is null.
            StartAutomaticToolSetup();

            Logger.LogInfo("LethalTubeTV 0.3.3 runtime initialized (target: Lethal Company v81)");
            Logger.LogInfo($"Press {_openKey.Value} near the TV, a boombox, or the cruiser radio to open the YouTube controls.");
        }

        /// <summary>
        /// Start the dependency check without blocking the UI.
        /// </summary>
        private void StartAutomaticToolSetup()
        {
            // Guarded by _toolSetupStarted, so repeated calls never start a second concurrent
            // setup.
            if (_toolSetupStarted || _pipeline == null) return;
            _toolSetupStarted = true;
            _toolSetupFinished = false;
            _toolSetupError = string.Empty;

            // EnsureTools runs off the main thread; any Unity-facing state changes are queued as
            // actions for Update to run.
            Task.Run(() =>
            {
                ToolSetupResult result;

                try
                {
                    result = _pipeline.EnsureTools(message =>
                    {
                        Logger.LogInfo("[ToolSetup] " + message);

                        // Progress text only replaces _status while nothing is loading or playing,
                        // so setup messages never overwrite playback status.
                        _mainThreadActions.Enqueue(() =>
                        {
                            if (!_busy && !_ownsPlayback && !_mediaReady)
                            {
                                _status = message;
                            }
                        });
                    });
                }
                catch (Exception ex)
                {
                    // An exception becomes an ordinary failed result, so the completion action
                    // below always runs and _toolSetupFinished is always set.
                    result = ToolSetupResult.Fail(ex.Message);
                }

                _mainThreadActions.Enqueue(() =>
                {
                    _toolSetupFinished = true;

                    if (result.Ok)
                    {
                        _toolSetupError = string.Empty;

                        if (!_busy && !_ownsPlayback && !_mediaReady)
                        {
                            _status = "필수 도구 준비 완료 · YouTube 링크를 입력해 주세요.";
                        }

                        Logger.LogInfo("LethalTubeTV automatic tool setup finished successfully.");
                    }
                    else
                    {
                        // On failure the error replaces _status unconditionally, unlike the
                        // success path, so it is shown even during playback.
                        _toolSetupError = result.Message;
                        _status = result.Message;
                        Logger.LogError("LethalTubeTV automatic tool setup failed: " + result.Message);
                    }
                });
            });
        }
        /// <summary>
        /// Returns the active TV if there is one, otherwise an inactive TV that belongs to a loaded
        /// scene, otherwise null.
        /// </summary>
        private TVScript FindTvIncludingInactive()
        {
            try
            {
                var active = UnityEngine.Object.FindObjectOfType<TVScript>();
                if (active != null) return active;

                // FindObjectsOfTypeAll also returns prefabs and assets that live in no scene; the
                // valid-and-loaded scene check skips those.
                var all = Resources.FindObjectsOfTypeAll<TVScript>();
                for (var i = 0; i < all.Length; i++)
                {
                    var candidate = all[i];
                    if (candidate == null || candidate.gameObject == null) continue;
                    var scene = candidate.gameObject.scene;
                    if (scene.IsValid() && scene.isLoaded) return candidate;
                }
            }
            catch (Exception ex)
            {
                // Failure is logged at debug level and yields null, so Update simply retries on
                // its next search interval.
                Logger.LogDebug("TV discovery warning: " + ex.Message);
            }

            return null;
        }


        private void Update()
        {
            // Drains every queued action before anything else, so results from the worker thread
            // take effect in this same frame; one throwing action is logged and the rest still
            // run.
            while (_mainThreadActions.TryDequeue(out var action))
            {
                try { action(); }
                catch (Exception ex) { Logger.LogError(ex); }
            }

            UpdateNetworkSync();

            if (_showWindow)
            {
                KeepUiInputCaptured();
            }

            // The TV search is throttled to once every 2 seconds of unscaled time and only runs
            // while no TV is cached.
            if (Time.unscaledTime >= _nextTvSearchTime)
            {
                _nextTvSearchTime = Time.unscaledTime + 2f;
                if (_tv == null)
                {
                    _tv = FindTvIncludingInactive();
                }
            }

            if (_tv != null)
            {
                try
                {
                    EnsureCustomPlayer();
                    IsolateVanillaVideoPlayer();
                    SuppressVanillaTvAudio();
                    // Reapplied every frame so changes to the YouTubeVolume config take effect
                    // without a restart.
                    if (_customAudio != null) _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);

                    // The first observed power state only seeds _lastObservedTvOn, so finding the
                    // TV is not logged as a power change.
                    if (!_haveObservedTvPower)
                    {
                        _lastObservedTvOn = _tv.tvOn;
                        _haveObservedTvPower = true;
                    }

                    var currentTvPower = _tv.tvOn;
                    if (currentTvPower != _lastObservedTvOn)
                    {
                        _lastObservedTvOn = currentTvPower;
                        // Any power flip clears the idle-logo flag so the logo branch below runs
                        // again for the new state.
                        _idleLogoApplied = false;
                        Logger.LogInfo("TV power changed by game/player: " + (currentTvPower ? "ON" : "OFF"));
                    }

                    // 영상을 재생 중이 아닐 때도 TV 켜짐/꺼짐 상태를 직접 유지합니다.
                    // TV가 켜져 있으면 로고를 1회만 복원합니다.
                    if (!_ownsPlayback || !_mediaReady)
                    {
                        // Idle presentation is handled only while no media is owned and ready;
                        // during playback SyncTvDevice owns the screen.
                        if (currentTvPower)
                        {
                            if (!_idleLogoApplied)
                            {
                                // Invoked through a stored reflection handle; a null handle makes
                                // the call a no-op instead of an error.
                                _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { true });
                                ShowIdleLogo(false);
                            }
                        }
                        else
                        {
                            // TV가 다시 켜지면 Update가 로고를 다시 올립니다.
                            _idleLogoApplied = false;
                        }
                    }
                    else
                    {
                        // Cleared during playback so the idle logo is restored once playback
                        // stops.
                        _idleLogoApplied = false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("TV presentation maintenance warning: " + ex.Message);
                }
            }

            // Runs even when no TV was found, because boomboxes and cruisers are synchronized
            // independently of the TV.
            UpdateSyncedPlaybackDevices();
        }

        private void UpdateSyncedPlaybackDevices()
        {
            // Without owned, ready media and a local file, nothing can play: presence is reported
            // as false and a running clock is paused, keeping its time.
            if (!_ownsPlayback || !_mediaReady || string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                ReportLocalPlaybackPresence(false);
                if (_sharedPlaybackRunning) PauseSharedPlaybackClock();
                return;
            }

            if (Time.unscaledTime >= _nextDeviceSyncSearchTime)
            {
                _nextDeviceSyncSearchTime = Time.unscaledTime + 2f;
                // New boomboxes and vehicles are looked for at most every 2 seconds; known ones
                // stay in the maps.
                DiscoverSyncedDevices();
            }

            var tvOn = _tv != null && _tv.tvOn;
            var boomboxPlaying = false;
            var cruiserPlaying = false;

            // Iterates over a copy so destroyed owners can be removed from the dictionary during
            // the loop.
            foreach (var pair in _boomboxSync.ToArray())
            {
                var target = pair.Value;
                if (target?.Owner == null)
                {
                    _boomboxSync.Remove(pair.Key);
                    continue;
                }

                if (target.Owner is BoomboxItem box && box.isPlayingMusic) boomboxPlaying = true;
            }

            foreach (var pair in _cruiserSync.ToArray())
            {
                var target = pair.Value;
                if (target?.Owner == null)
                {
                    _cruiserSync.Remove(pair.Key);
                    continue;
                }

                if (target.Owner is VehicleController vehicle && IsCruiserRadioOn(vehicle)) cruiserPlaying = true;
            }

            // Audio counts as ready only when the loaded PCM clip came from the current file path,
            // compared case-insensitively.
            var sourceReady = _syncedAudioClip != null && string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase);
            var tvPlaying = tvOn && _customPlayer != null && _customPlayer.isPrepared && sourceReady;
            var boomPlaying = boomboxPlaying && sourceReady;
            var cruisePlaying = cruiserPlaying && sourceReady;
            var localPlaying = tvPlaying || boomPlaying || cruisePlaying;
            ReportLocalPlaybackPresence(localPlaying);

            // With remote authority the network dictates the clock; otherwise it runs while any
            // local or remote device is playing and pauses when none is.
            if (UseRemoteNetworkAuthority)
                ApplyRemoteNetworkClock();
            else if (localPlaying || HasActiveRemotePlaybackDevice())
                StartSharedPlaybackClock();
            else
                PauseSharedPlaybackClock();

            var sharedTime = GetSharedPlaybackTime();
            var currentDuration = GetCurrentMediaDuration();
            // Ends the track when the clock reaches the duration minus 0.04s, e.g. a 180s clip
            // ends at 179.96s; a duration of 0.1s or less is treated as unknown and never ends it.
            if (!UseRemoteNetworkAuthority && _sharedPlaybackRunning && !_handlingSharedTrackEnd && currentDuration > 0.1 && sharedTime >= currentDuration - 0.04)
            {
                // Set before HandleVideoFinished so a re-entrant call in this path cannot trigger
                // the end handling twice; the finally block always clears it.
                _handlingSharedTrackEnd = true;
                PauseSharedPlaybackClock();
                // Pins the paused clock exactly at the end instead of a few hundredths short of
                // it.
                _sharedPlaybackTime = currentDuration;

                try
                {
                    Logger.LogInfo($"Shared track finished. time={sharedTime:0.00}s, duration={currentDuration:0.00}s, queueCount={_queue.Count}");
                    HandleVideoFinished();
                }
                finally
                {
                    _handlingSharedTrackEnd = false;
                }

                // Returns so devices are not synchronized to the ended track for the rest of this
                // frame.
                return;
            }

            SyncTvDevice(tvOn, _sharedPlaybackRunning, sharedTime);

            foreach (var pair in _boomboxSync.ToArray())
            {
                var target = pair.Value;
                if (target?.Owner == null)
                {
                    _boomboxSync.Remove(pair.Key);
                    continue;
                }

                // A boombox only outputs synchronized audio while its own music state is on.
                var on = target.Owner is BoomboxItem box && box.isPlayingMusic;
                SyncAudioDevice(target, on, _sharedPlaybackRunning, sharedTime);
            }

            foreach (var pair in _cruiserSync.ToArray())
            {
                var target = pair.Value;
                if (target?.Owner == null)
                {
                    _cruiserSync.Remove(pair.Key);
                    continue;
                }

                var on = IsCruiserRadioOn(target.Owner as VehicleController);
                SyncAudioDevice(target, on, _sharedPlaybackRunning, sharedTime);
            }
        }

        /// <summary>
        /// While paused returns the stored time; while running adds unscaled seconds since the
        /// anchor, e.g. stored 10s, anchor 100s, now 103.5s gives 13.5s. Both results are clamped
        /// to zero or more.
        /// </summary>
        private double GetSharedPlaybackTime()
        {
            if (!_sharedPlaybackRunning) return Math.Max(0d, _sharedPlaybackTime);
            return Math.Max(0d, _sharedPlaybackTime + (Time.unscaledTime - _sharedPlaybackAnchorUnscaledTime));
        }

        private void StartSharedPlaybackClock()
        {
            // The anchor is set only on the paused-to-running transition, so calling this every
            // frame does not reset elapsed time.
            if (_sharedPlaybackRunning) return;
            _sharedPlaybackAnchorUnscaledTime = Time.unscaledTime;
            _sharedPlaybackRunning = true;
            Logger.LogInfo($"Shared playback clock START. time={_sharedPlaybackTime:0.00}s");
        }

        private void PauseSharedPlaybackClock()
        {
            if (!_sharedPlaybackRunning) return;
            // Folds the elapsed time into the stored value before the flag is cleared; reversed,
            // GetSharedPlaybackTime would return the stale stored time.
            _sharedPlaybackTime = GetSharedPlaybackTime();
            _sharedPlaybackRunning = false;
            Logger.LogInfo($"Shared playback clock PAUSE. time={_sharedPlaybackTime:0.00}s");
        }

        /// <summary>
        /// Stops the clock at the given time, clamping negatives to 0, and clears the track-end
        /// guard.
        /// </summary>
        private void ResetSharedPlaybackClock(double time = 0d)
        {
            _sharedPlaybackTime = Math.Max(0d, time);
            _sharedPlaybackAnchorUnscaledTime = Time.unscaledTime;
            _sharedPlaybackRunning = false;
            _handlingSharedTrackEnd = false;
        }

        /// <summary>
        /// Prefers the PCM clip length, falls back to the prepared video length, and returns 0 when
        /// neither is known; exceptions from either read fall through to the next option.
        /// </summary>
        private double GetCurrentMediaDuration()
        {
            try
            {
                if (_syncedAudioClip != null && _syncedAudioClip.length > 0.1f) return _syncedAudioClip.length;
            }
            catch { }

            try
            {
                if (_customPlayer != null && _customPlayer.isPrepared && _customPlayer.length > 0.1) return _customPlayer.length;
            }
            catch { }

            return 0d;
        }

        private void SyncTvDevice(bool desiredOn, bool sharedPlaying, double sharedTime)
        {
            // Needs both the TV and the custom VideoPlayer; without either the TV is left
            // untouched.
            if (_tv == null || _customPlayer == null) return;

            try
            {
                // When the TV should be off both outputs pause and all pending seek tracking is
                // reset, so the next start begins a fresh join.
                if (!desiredOn)
                {
                    if (_customPlayer.isPlaying) _customPlayer.Pause();
                    if (_customAudio != null && _customAudio.isPlaying) _customAudio.Pause();
                    _customVideoAwaitingSeekFrame = false;
                    _customVideoSeekRecoveryAttempts = 0;
                    _customVideoSeekGraceUntil = 0f;
                    return;
                }

                SuppressVanillaTvAudio();
                _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { true });

                if (!EnsureCustomVideoPlayerActive())
                {
                    return;
                }

                if (_tvScreenTargetTexture != null && _customPlayer.targetTexture != _tvScreenTargetTexture)
                    _customPlayer.targetTexture = _tvScreenTargetTexture;

                // Nothing below can run before the video is prepared, because length, frame and
                // time are not usable yet.
                if (!_customPlayer.isPrepared) return;

                if (_syncedAudioClip == null || !string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    // 현재 소스의 PCM AudioClip 로딩이 끝날 때까지 기다립니다.
                    BeginLoadSyncedAudioClip(_currentLocalPath);
                    // Called on every frame until the clip for the current path is loaded; the TV
                    // stays silent and unsynced until then.
                    return;
                }

                if (_customAudio != null && _customAudio.clip != _syncedAudioClip)
                {
                    // Stops the source before swapping clips so playback of the old clip does not
                    // continue into the new one.
                    _customAudio.Stop();
                    _customAudio.clip = _syncedAudioClip;
                    _customAudio.loop = false;
                    Logger.LogInfo($"TV synchronized AudioClip attached. length={_syncedAudioClip.length:0.00}s, " +
                        $"channels={_syncedAudioClip.channels}, frequency={_syncedAudioClip.frequency}");
                }
                if (_customAudio != null)
                {
                    _customAudio.enabled = true;
                    _customAudio.mute = false;
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                }

                var activeVideoDuration = Math.Max(0.01, _customPlayer.length);
                var audioTrackDuration = _customAudio != null && _customAudio.clip != null
                    ? Math.Max(0.01, _customAudio.clip.length)
                    : activeVideoDuration;
                // Targets are clamped to 0 through length minus 0.01s, e.g. a shared time of 200s
                // on a 180s video seeks to 179.99s.
                var videoTargetTime = Math.Max(0, Math.Min(sharedTime, activeVideoDuration - 0.01));
                var audioTargetTime = Math.Max(0, Math.Min(sharedTime, audioTrackDuration - 0.01));

                // Internal time with speed 1 keeps the video advancing on its own clock between
                // corrections.
                _customPlayer.timeReference = VideoTimeReference.InternalTime;
                _customPlayer.playbackSpeed = 1f;
                // AudioClip은 PCM 시작 지점이 명확하므로, 이미 재생 중일 때도
                // seek 프레임이나 VideoPlayer의 optimistic time을 기다리지 않고
                // 오차가 있으면 바로 보정합니다.
                if (_customAudio != null && _customAudio.clip != null && Math.Abs(_customAudio.time - audioTargetTime) > 0.06)
                {
                    // Applied even while paused, so audio resumes at the shared position with at
                    // most 0.06s of error.
                    _customAudio.time = (float)audioTargetTime;
                }

                // When the shared clock is paused both outputs pause after the audio position is
                // set.
                if (!sharedPlaying)
                {
                    if (_customPlayer.isPlaying) _customPlayer.Pause();
                    if (_customAudio != null && _customAudio.isPlaying) _customAudio.Pause();
                    return;
                }

                var now = Time.unscaledTime;
                // A stopped player is joined with a single seek and play; completion is tracked
                // through the frame number rather than the time value.
                if (!_customPlayer.isPlaying)
                {
                    if (!EnsureCustomVideoPlayerActive())
                    {
                        Logger.LogWarning("TV VideoPlayer could not be activated; keeping shared audio playback alive.");
                        return;
                    }

                    // 늦게 합류하더라도 초기화 순간에는 seek 하나로만 맞춥니다.
                    // 여전히 다른 위치에 있으면 아래 recovery 로직이 재시도합니다.
                    _customVideoFrameBeforeSeek = _customPlayer.frame;
                    // Players that cannot set time just start playing; the drift and retry logic
                    // below then handles the offset.
                    if (_customPlayer.canSetTime)
                    {
                        _customPlayer.time = videoTargetTime;
                    }
                    _customPlayer.Play();
                    _customVideoAwaitingSeekFrame = true;
                    _customVideoSeekGraceUntil = now + PlaybackPresenceTimeout;
                    _nextCustomVideoResyncTime = now + 3f;
                    _customVideoSeekRecoveryAttempts = 0;
                    Logger.LogInfo($"TV video join requested (single seek). target={videoTargetTime:0.00}s, " +
                        $"actual={_customPlayer.time:0.00}s, frame={_customPlayer.frame}, " +
                        $"isPlaying={_customPlayer.isPlaying}, enabled={_customPlayer.enabled}, " +
                        $"active={_customPlayer.gameObject.activeInHierarchy}");
                }

                // VideoPlayer.time은 프레임을 완료할 때까지 직전 값으로 보일 수 있습니다.
                // seek가 player.frame에 반영됐는지로 완료를 판단합니다.
                long currentCustomVideoFrame = _customPlayer.frame;
                // Any frame change counts as progress; the pending seek counts as complete only
                // when the frame is valid and differs from the frame recorded before the seek.
                if (currentCustomVideoFrame != _lastCustomVideoFrame)
                {
                    _lastCustomVideoFrame = currentCustomVideoFrame;
                    _lastCustomVideoFrameAdvanceTime = now;

                    if (_customVideoAwaitingSeekFrame && currentCustomVideoFrame >= 0 &&
                        currentCustomVideoFrame != _customVideoFrameBeforeSeek)
                    {
                        _customVideoAwaitingSeekFrame = false;
                        _customVideoSeekRecoveryAttempts = 0;
                        // 방금 세운 첫 배치를 바로 검증하지 않는다.
                        // drift는 3초 뒤부터 아래 검증에서 보정한다.
                        _nextCustomVideoResyncTime = now + 3f;
                        Logger.LogInfo($"TV video seek caught up. frame={currentCustomVideoFrame}, actual={_customPlayer.time:0.00}s, target={videoTargetTime:0.00}s");
                    }
                }

                if (_customVideoAwaitingSeekFrame)
                {
                    // 유예 시간이 지나도 seek 완료로 보지 않고 최대 2회만 재시도한다.
                    if (now >= _customVideoSeekGraceUntil &&
                        now >= _nextCustomVideoResyncTime &&
                        _customPlayer.canSetTime && _customVideoSeekRecoveryAttempts < 2)
                    {
                        _customVideoSeekRecoveryAttempts++;
                        _customVideoFrameBeforeSeek = _customPlayer.frame;
                        // Pause, seek, play is used so the retry restarts decoding from the new
                        // position.
                        _customPlayer.Pause();
                        _customPlayer.time = videoTargetTime;
                        _customPlayer.Play();
                        _customVideoSeekGraceUntil = now + PlaybackPresenceTimeout;
                        _nextCustomVideoResyncTime = now + 3f;
                        Logger.LogWarning($"TV video seek retry {_customVideoSeekRecoveryAttempts}/2. target={videoTargetTime:0.00}s, " +
                            $"frame={_customPlayer.frame}, isPlaying={_customPlayer.isPlaying}");
                    }
                }
                else if (now >= _nextCustomVideoResyncTime && _customPlayer.canSetTime)
                {
                    // Drift is checked once a second while in sync, e.g. target 60s and actual
                    // 61.5s gives 1.5s and a reseek, while actual 60.8s only schedules the next
                    // check.
                    var drift = Math.Abs(_customPlayer.time - videoTargetTime);
                    if (drift > 1.25)
                    {
                        _customVideoFrameBeforeSeek = _customPlayer.frame;
                        _customPlayer.time = videoTargetTime;
                        _customVideoAwaitingSeekFrame = true;
                        // Drift reseeks use a fixed 2-second grace instead of
                        // PlaybackPresenceTimeout.
                        _customVideoSeekGraceUntil = now + 2f;
                        _nextCustomVideoResyncTime = now + 3f;
                        _customVideoSeekRecoveryAttempts = 0;
                        Logger.LogInfo($"TV video drift resync requested. drift={drift:0.00}s, target={videoTargetTime:0.00}s, actual={_customPlayer.time:0.00}s");
                    }
                    else
                    {
                        _nextCustomVideoResyncTime = now + 1f;
                    }
                }

                // Audio starts at the shared position whenever it is stopped, independent of the
                // video seek state, so sound continues if the video lags.
                if (_customAudio != null && _customAudio.clip != null && !_customAudio.isPlaying)
                {
                    _customAudio.time = (float)audioTargetTime;
                    _customAudio.Play();
                    Logger.LogInfo($"TV AudioClip joined shared clock. target={audioTargetTime:0.00}s, " +
                        $"actual={_customAudio.time:0.00}s");
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("TV shared sync warning: " + ex.Message);
            }
        }

        private void DiscoverSyncedDevices()
        {
            try
            {
                // Devices are keyed by instance ID, so each boombox and vehicle gets exactly one
                // custom AudioSource however often discovery runs.
                foreach (var box in UnityEngine.Object.FindObjectsOfType<BoomboxItem>())
                {
                    if (box == null || box.boomboxAudio == null) continue;
                    var id = box.GetInstanceID();
                    if (_boomboxSync.ContainsKey(id)) continue;

                    _boomboxSync[id] = CreateSyncedAudioDevice(box, box.boomboxAudio, null, "Boombox");
                    Logger.LogInfo("Discovered boombox for synchronized YouTube audio. id=" + id);
                }

                foreach (var vehicle in UnityEngine.Object.FindObjectsOfType<VehicleController>())
                {
                    if (vehicle == null || vehicle.radioAudio == null) continue;
                    var id = vehicle.GetInstanceID();
                    if (_cruiserSync.ContainsKey(id)) continue;

                    AudioSource radioInterference = null;
                    // The interference source is read in its own try so a failing read leaves it
                    // null instead of skipping the vehicle.
                    try { radioInterference = vehicle.radioInterference; } catch { }

                    _cruiserSync[id] = CreateSyncedAudioDevice(vehicle, vehicle.radioAudio, radioInterference, "Cruiser radio");
                    Logger.LogInfo("Discovered cruiser radio for synchronized YouTube audio. id=" + id);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Device discovery warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds a new muted, non-looping AudioSource beside the device's existing audio and wraps
        /// it with the owner, label and original sources.
        /// </summary>
        private SyncedAudioDevice CreateSyncedAudioDevice(Component owner, AudioSource vanillaAudio, AudioSource auxAudio, string label)
        {
            var target = new SyncedAudioDevice { Owner = owner, Label = label, VanillaAudio = vanillaAudio, AuxAudio = auxAudio };
            // Hosted on the vanilla source's GameObject when there is one so it sits at the same
            // position in 3D.
            var go = vanillaAudio != null ? vanillaAudio.gameObject : owner.gameObject;
            var custom = go.AddComponent<AudioSource>();
            custom.playOnAwake = false;
            custom.loop = false;
            custom.mute = true;
            // Copies routing and 3D settings first; the cruiser overrides below must come after
            // it, or the copy would replace them.
            CopyAudioSourceSettings(vanillaAudio, custom);

            if (owner is VehicleController)
            {
                // Cruiser audio is fully 3D with logarithmic falloff from 2 units to the
                // configured maximum, never below 5.
                custom.spatialBlend = 1f;
                custom.rolloffMode = AudioRolloffMode.Logarithmic;
                custom.minDistance = 2f;
                custom.maxDistance = Mathf.Max(5f, _cruiserMaxDistance.Value);
                custom.dopplerLevel = 0f;
                custom.spread = 0f;
            }

            custom.volume = GetSyncedDeviceVolume(target);
            target.CustomAudio = custom;

            Logger.LogInfo($"Created {label} synchronized AudioSource. host=" + go.name + ", " +
                $"volume={custom.volume:0.###}, spatialBlend={custom.spatialBlend:0.###}, " +
                $"minDistance={custom.minDistance:0.##}, maxDistance={custom.maxDistance:0.##}");
            return target;
        }

        /// <summary>
        /// Copies mixer, pitch, priority, 3D and bypass settings only; clip, volume, mute, loop and
        /// playOnAwake keep the destination's values. Does nothing when either source is null.
        /// </summary>
        private static void CopyAudioSourceSettings(AudioSource source, AudioSource destination)
        {
            if (source == null || destination == null) return;
            destination.outputAudioMixerGroup = source.outputAudioMixerGroup;
            destination.pitch = source.pitch;
            destination.priority = source.priority;
            destination.spatialBlend = source.spatialBlend;
            destination.dopplerLevel = source.dopplerLevel;
            destination.spread = source.spread;
            destination.rolloffMode = source.rolloffMode;
            destination.minDistance = source.minDistance;
            destination.maxDistance = source.maxDistance;
            destination.bypassEffects = source.bypassEffects;
            destination.bypassListenerEffects = source.bypassListenerEffects;
            destination.bypassReverbZones = source.bypassReverbZones;
        }

        /// <summary>
        /// Picks the volume setting by owner type: boombox, cruiser, and anything else including a
        /// null target uses the TV volume.
        /// </summary>
        private float GetSyncedDeviceVolume(SyncedAudioDevice target)
        {
            if (target?.Owner is BoomboxItem) return Mathf.Clamp01(_boomboxVolume.Value);
            if (target?.Owner is VehicleController) return Mathf.Clamp01(_cruiserVolume.Value);
            return Mathf.Clamp01(_youtubeVolume.Value);
        }

        /// <summary>
        /// Pushes current config values into every existing device source; cruisers also get their
        /// 3D settings reapplied, so a changed CruiserMaxDistance reaches sources already created.
        /// </summary>
        private void ApplySyncedDeviceVolumes()
        {
            foreach (var target in _boomboxSync.Values)
                if (target?.CustomAudio != null) target.CustomAudio.volume = Mathf.Clamp01(_boomboxVolume.Value);
            foreach (var target in _cruiserSync.Values)
                if (target?.CustomAudio != null)
                {
                    target.CustomAudio.volume = Mathf.Clamp01(_cruiserVolume.Value);
                    target.CustomAudio.spatialBlend = 1f;
                    target.CustomAudio.rolloffMode = AudioRolloffMode.Logarithmic;
                    target.CustomAudio.minDistance = 2f;
                    target.CustomAudio.maxDistance = Mathf.Max(5f, _cruiserMaxDistance.Value);
                    target.CustomAudio.dopplerLevel = 0f;
                }
        }
    }
}
