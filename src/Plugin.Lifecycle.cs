/*
 * Runs as a single persistent runtime that binds settings, prepares helper tools off the main
 * thread, and keeps the in-game TV, boomboxes and cruiser radios playing the current video in
 * step. Background work never touches shared state directly: it queues closures on
 * _mainThreadActions, and Update runs those before anything else each frame. Awake has to finish
 * first, because it binds the config entries that Update reads and creates the pipeline that tool
 * setup needs. Playback timing comes from one shared clock, stored as a paused time plus the wall
 * time elapsed since an anchor. When that clock reaches the media duration, control passes to
 * HandleVideoFinished.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

namespace LethalTubeTV;

public sealed partial class Plugin : MonoBehaviour
{
    /// <summary>
    /// Tries each counted pattern in order, and the first match builds the Japanese text when
    /// UseJapanese is set, otherwise Simplified Chinese, reusing the captured numbers unchanged. A
    /// message that matches nothing returns null rather than the input, so a caller can tell an
    /// unknown message from a translated one.
    /// </summary>
    private string LocalizeCountedStatus(string input)
    {
        var matchNext = Regex.Match(input, @"^다음 (\d+)곡의 순서를 섞었습니다\.$");
        if (matchNext.Success) return UseJapanese ? $"次の{matchNext.Groups[1].Value}曲をシャッフルしました。" : $"已随机排序接下来的 {matchNext.Groups[1].Value} 首歌曲。";

        // Two captures are used here: group 1 is the played count that was added back, and group 2
        // is the total that was shuffled.
        matchNext = Regex.Match(input, @"^재생 완료 (\d+)곡을 다시 포함해서 총 (\d+)곡을 섞었습니다\.$");
        if (matchNext.Success) return UseJapanese ? $"再生済みの{matchNext.Groups[1].Value}曲を戻し、合計{matchNext.Groups[2].Value}曲をシャッフルしました。" : $"已将 {matchNext.Groups[1].Value} 首播放过的歌曲重新加入，随机排序共 {matchNext.Groups[2].Value} 首。";

        matchNext = Regex.Match(input, @"^대기열 (\d+)개를 비우고 LethalTubeTV 대기 화면으로 돌아왔어\.$");
        if (matchNext.Success) return UseJapanese ? $"キューから{matchNext.Groups[1].Value}件を消去し、LethalTubeTVの待機画面に戻りました。" : $"已清空队列中的 {matchNext.Groups[1].Value} 项，返回 LethalTubeTV 待机画面。";

        matchNext = Regex.Match(input, @"^영상 준비가 완료되었습니다\. 켜져 있는 장치에서 재생합니다\. \(다음 (\d+)개는 미리 받는 중\)$");
        if (matchNext.Success) return UseJapanese ? $"動画の準備完了。電源が入った機器で再生します。（次の{matchNext.Groups[1].Value}件を事前ダウンロード中）" : $"视频准备完成，将在已开启的设备上播放。（正在预加载接下来的 {matchNext.Groups[1].Value} 项）";

        // The anchors and the parenthesized tail are required, so the same message without a count
        // does not match here and is handled by the exact switch below.
        matchNext = Regex.Match(input, @"^미리 받아둔 다음 영상 바로 재생! \(이후 (\d+)개 대기\)$");
        if (matchNext.Success) return UseJapanese ? $"事前ダウンロード済みの次の動画を再生！（残り{matchNext.Groups[1].Value}件）" : $"正在播放预加载的下一首！（后续等待 {matchNext.Groups[1].Value} 项）";

        matchNext = Regex.Match(input, @"^현재 영상을 준비 중입니다\. 새 링크는 대기열에 추가할 수 있습니다\. \(대기 (\d+)개\)$");
        if (matchNext.Success) return UseJapanese ? $"現在の動画を準備中です。新しいURLはキューに追加できます。（待機{matchNext.Groups[1].Value}件）" : $"当前视频正在准备，新链接可加入队列。（等待 {matchNext.Groups[1].Value} 项）";

        matchNext = Regex.Match(input, @"^현재 영상 재생 중\. 새 링크는 다음 영상으로 대기열에 추가돼\. \(대기 (\d+)개\)$");
        if (matchNext.Success) return UseJapanese ? $"再生中です。新しいURLは次の動画として追加されます。（待機{matchNext.Groups[1].Value}件）" : $"正在播放，新链接将排到下一首。（等待 {matchNext.Groups[1].Value} 项）";

        matchNext = Regex.Match(input, @"^대기열에 추가했습니다\. 백그라운드에서 미리 받아두겠습니다\. \(대기 (\d+)개\)$");
        if (matchNext.Success) return UseJapanese ? $"キューに追加しました。バックグラウンドで事前ダウンロードします。（待機{matchNext.Groups[1].Value}件）" : $"已加入队列，将在后台预加载。（等待 {matchNext.Groups[1].Value} 项）";

        // (.+) captures the key name as written, for example H, and puts it into the translation
        // without change.
        matchNext = Regex.Match(input, @"^TV, 붐박스 또는 크루저 가까이 가서 (.+)를 눌러줘\.$");
        if (matchNext.Success) return UseJapanese ? $"TV・ラジカセ・クルーザーの近くで{matchNext.Groups[1].Value}キーを押してください。" : $"请靠近电视、录音机或巡洋车，按 {matchNext.Groups[1].Value} 键。";

        // Exact, count-free messages are the last resort; any other text falls to null.
        return input switch
        {
            "YouTube 재생을 끝내고 LethalTubeTV 대기 화면으로 돌아왔어." => UseJapanese ? "YouTube再生を終了し、LethalTubeTVの待機画面に戻りました。" : "已结束 YouTube 播放，返回 LethalTubeTV 待机画面。",
            "미리 받아둔 다음 영상 바로 재생!" => UseJapanese ? "事前ダウンロード済みの次の動画を再生！" : "正在播放预加载的下一首！",
            "반복 재생할 마지막 영상을 찾지 못해서 LethalTubeTV 대기 화면으로 돌아왔어." => UseJapanese ? "リピートする動画が見つからないため、待機画面に戻りました。" : "找不到可循环播放的视频，已返回待机画面。",
            _ => null
        };
    }

    /// <summary>
    /// An exact entry always wins over prefixes. Prefixes are tried in array order, and the first
    /// one that matches replaces only the matched head and keeps the rest. For example, a prefix
    /// "A: " mapped to "B: " turns "A: x" into "B: x". Unmatched input comes back unchanged, unlike
    /// LocalizeCountedStatus.
    /// </summary>
    private static string TranslateText(string input, Dictionary<string, string> exact, KeyValuePair<string, string>[] prefixes)
    {
        if (exact.TryGetValue(input, out var direct)) return direct;
        foreach (var prefix in prefixes)
        {
            if (input.StartsWith(prefix.Key, StringComparison.Ordinal))
                return prefix.Value + input.Substring(prefix.Key.Length);
        }
        return input;
    }

    private void Awake()
    {
        // Only one runtime may exist, so a second instance destroys its own GameObject and leaves
        // the first in place.
        if (Instance != null && Instance != this)
        {
            Logger?.LogWarning("Duplicate LethalTubeTV runtime detected; destroying duplicate.");
            Destroy(gameObject);
            return;
        }
        Instance = this;

        DontDestroyOnLoad(gameObject);

        // Prefers the bootstrap's shared log and keeps the existing one when that is null.
        Log = BootstrapPlugin.SharedLog ?? Log;

        // Everything below depends on Logger and Config. Instance is cleared first so that a
        // later, correctly bootstrapped instance is not rejected as a duplicate.
        if (Logger == null || Config == null)
        {
            Log?.LogError("LethalTubeTV runtime started without bootstrap logger/config; destroying runtime.");
            if (Instance == this) Instance = null;
            Destroy(gameObject);
            return;
        }

        _uiLanguage = Config.Bind("UI", "Language", "Korean", new ConfigDescription("UI language: Korean / English / Japanese / ChineseSimplified (简体中文)", new AcceptableValueList<string>("Korean", "English", "Japanese", "ChineseSimplified")));
        _openKey = Config.Bind("General", "OpenKey", KeyCode.H, "TV / 붐박스 / 크루저 근처에서 YouTube 제어창을 여는 키");
        // A stored value of F6 is rewritten to H and saved, so the change persists in the config
        // file rather than only for this session.
        if (_openKey.Value == KeyCode.F6)
        {
            _openKey.Value = KeyCode.H;
            Config.Save();
            Logger.LogInfo("Migrated OpenKey from F6 to H.");
        }
        _interactionDistance = Config.Bind("General", "InteractionDistance", 4.5f, "TV / 붐박스 / 크루저 제어창을 열 수 있는 최대 거리");
        // AcceptableValueList limits the setting to 360, 480 or 720.
        _tvResolution = Config.Bind("Video", "TVResolution", 480, new ConfigDescription("TV용 YouTube 영상 해상도입니다. 기본값은 480p이며 360/480/720 중 선택할 수 있습니다.", new AcceptableValueList<int>(360, 480, 720)));
        _useVanillaBoombox = Config.Bind("Boombox", "UseVanillaBoombox", false, "기본값(false): 붐박스 배터리 무한, 추가 무게 0kg, 다른 아이템으로 바꿔도 음악이 계속 재생됩니다. true로 변경하면 붐박스 배터리, 무게, 아이템 전환 동작을 바닐라 방식으로 사용합니다.");
        _youtubeVolume = Config.Bind("Audio", "YouTubeVolume", 0.25f, new ConfigDescription("TV에서 재생되는 YouTube 볼륨. 0.0 = 음소거, 1.0 = 최대", new AcceptableValueRange<float>(0f, 1f)));
        _boomboxVolume = Config.Bind("Audio", "BoomboxVolume", 0.6f, new ConfigDescription("붐박스에서 재생되는 YouTube 볼륨", new AcceptableValueRange<float>(0f, 1f)));
        _cruiserVolume = Config.Bind("Audio", "CruiserVolume", 0.7f, new ConfigDescription("크루저 라디오에서 재생되는 YouTube 볼륨", new AcceptableValueRange<float>(0f, 1f)));
        _cruiserMaxDistance = Config.Bind("Audio", "CruiserMaxDistance", 22f, new ConfigDescription("크루저 YouTube 오디오가 들리는 최대 거리. 크루저 오디오는 항상 완전한 3D 거리 감쇠를 사용함.", new AcceptableValueRange<float>(5f, 60f)));
        _showNowPlayingHud = Config.Bind("UI", "ShowNowPlayingHud", true, "H 메뉴를 닫았을 때 재생 중인 장치 근처에서 현재 YouTube 제목을 표시");
        _nowPlayingHudDistance = Config.Bind("UI", "NowPlayingHudDistance", 10f, new ConfigDescription("현재 재생 HUD가 보이는 장치와의 최대 거리", new AcceptableValueRange<float>(2f, 30f)));

        // Falls back from the bootstrap's directory to the assembly location, then to BepInEx's
        // plugin path.
        var pluginDir = BootstrapPlugin.SharedPluginDir
                        ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                        ?? Paths.PluginPath;
        _pipeline = new MediaPipeline(pluginDir, Logger);
        // Must follow pipeline creation, because StartAutomaticToolSetup returns early while
        // _pipeline is null.
        StartAutomaticToolSetup();

        Logger.LogInfo("LethalTubeTV 0.3.5 runtime initialized (target: Lethal Company v81)");
        Logger.LogInfo($"Press {_openKey.Value} near the TV, a boombox, or the cruiser radio to open the YouTube controls.");
    }

    private void StartAutomaticToolSetup()
    {
        // Guards against a second start; the flags are reset before the task is launched, so
        // readers see an unfinished setup.
        if (_toolSetupStarted || _pipeline == null) return;

        _toolSetupStarted = true;
        _toolSetupFinished = false;
        _toolSetupError = string.Empty;

        // EnsureTools runs on a thread-pool thread. Progress is logged there, but every status or
        // flag change is queued for the main thread.
        Task.Run(() =>
        {
            ToolSetupResult result;
            try
            {
                result = _pipeline.EnsureTools(message =>
                {
                    Logger.LogInfo($"[ToolSetup] {message}");
                    _mainThreadActions.Enqueue(() =>
                    {
                        // Progress replaces the status only while nothing is busy, owned or ready,
                        // so playback messages are not overwritten.
                        if (!_busy && !_ownsPlayback && !_mediaReady) _status = message;
                    });
                });
            }
            catch (Exception ex)
            {
                // A thrown exception becomes a failed result, so the completion action below still
                // runs and _toolSetupFinished is set either way.
                result = ToolSetupResult.Fail(ex.Message);
            }

            _mainThreadActions.Enqueue(() =>
            {
                _toolSetupFinished = true;
                if (result.Ok)
                {
                    _toolSetupError = string.Empty;
                    if (!_busy && !_ownsPlayback && !_mediaReady) _status = "필수 도구 준비 완료 · YouTube 링크를 입력해 주세요.";
                    Logger.LogInfo("LethalTubeTV automatic tool setup finished successfully.");
                }
                else
                {
                    // A failure overwrites the status unconditionally, unlike success, so the
                    // error stays visible even during playback.
                    _toolSetupError = result.Message;
                    _status = result.Message;
                    Logger.LogError($"LethalTubeTV automatic tool setup failed: {result.Message}");
                }
            });
        });
    }

    /// <summary>
    /// Looks for an active TV first. Failing that, it accepts an inactive one found by Resources,
    /// but only if it belongs to a valid, loaded scene. Errors are logged at debug level and give
    /// null.
    /// </summary>
    private TVScript FindTvIncludingInactive()
    {
        try
        {
            var active = FindObjectOfType<TVScript>();
            if (active != null) return active;

            foreach (var tv in Resources.FindObjectsOfTypeAll<TVScript>())
            {
                if (tv == null || tv.gameObject == null) continue;
                var scene = tv.gameObject.scene;
                if (!scene.IsValid() || !scene.isLoaded) continue;
                return tv;
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug("TV discovery warning: " + ex.Message);
        }
        return null;
    }

    private void Update()
    {
        // Drains every queued action this frame; one that throws is logged and does not stop the
        // rest.
        while (_mainThreadActions.TryDequeue(out var action))
        {
            try { action(); }
            catch (Exception ex) { Logger.LogError(ex); }
        }

        UpdateNetworkSync();

        // While our UI is open, capture pointer locally under Plugin.Update so the game
        // does not receive hand/camera look or trigger interaction at the same time.
        if (_showWindow) KeepUiInputCaptured();

        // The search is throttled to once every 2 unscaled seconds, and it only runs while no TV
        // is known.
        if (Time.unscaledTime >= _nextTvSearchTime)
        {
            _nextTvSearchTime = Time.unscaledTime + 2f;
            if (_tv == null) _tv = FindTvIncludingInactive();
        }

        if (_tv != null)
        {
            try
            {
                EnsureCustomPlayer();
                IsolateVanillaVideoPlayer();
                SuppressVanillaTvAudio();
                if (_customAudio != null)
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);

                // The first observation seeds the last known power state, so the initial frame is
                // not reported as a power change.
                if (!_haveObservedTvPower)
                {
                    _lastObservedTvOn = _tv.tvOn;
                    _haveObservedTvPower = true;
                }

                // OFF -> ON: reapply idle logo as if this were the first visit.
                bool isOn = _tv.tvOn;
                if (isOn != _lastObservedTvOn)
                {
                    _lastObservedTvOn = isOn;
                    _idleLogoApplied = false;
                    Logger.LogInfo($"TV power changed by game/player: {(isOn ? "ON" : "OFF")}");
                }

                // The idle logo is handled only while local playback does not own the TV. Clearing
                // _idleLogoApplied when the TV is off or playing makes the logo reapply the next
                // time it is on and idle.
                bool localTvOwnsPlayback = _ownsPlayback && _mediaReady;
                if (!localTvOwnsPlayback)
                {
                    if (isOn)
                    {
                        if (!_idleLogoApplied)
                        {
                            // The null-conditional call skips the screen-material call when no
                            // method is held.
                            _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { true });
                            ShowIdleLogo(false);
                        }
                    }
                    else
                    {
                        _idleLogoApplied = false;
                    }
                }
                else
                {
                    _idleLogoApplied = false;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("TV presentation maintenance warning: " + ex.Message);
            }
        }

        UpdateSyncedPlaybackDevices();
    }

    private void UpdateSyncedPlaybackDevices()
    {
        // With nothing playing locally, this reports absence and freezes the clock at its current
        // time, then skips all device syncing.
        if (!_ownsPlayback || !_mediaReady || string.IsNullOrWhiteSpace(_currentLocalPath))
        {
            ReportLocalPlaybackPresence(false);
            if (_sharedPlaybackRunning) PauseSharedPlaybackClock();
            return;
        }

        // Device discovery is throttled to every 2 unscaled seconds.
        if (Time.unscaledTime >= _nextDeviceSyncSearchTime)
        {
            _nextDeviceSyncSearchTime = Time.unscaledTime + 2f;
            DiscoverSyncedDevices();
        }

        bool tvOn = _tv != null && _tv.tvOn;

        bool boomboxActive = false;
        // Iterates a copy because entries whose owner is gone are removed during the loop.
        foreach (var pair in _boomboxSync.ToArray())
        {
            var device = pair.Value;
            if (device?.Owner == null) { _boomboxSync.Remove(pair.Key); continue; }
            var boombox = device.Owner as BoomboxItem;
            if (boombox != null && boombox.isPlayingMusic) boomboxActive = true;
        }

        bool cruiserActive = false;
        foreach (var pair in _cruiserSync.ToArray())
        {
            var device = pair.Value;
            if (device?.Owner == null) { _cruiserSync.Remove(pair.Key); continue; }
            var cruiser = device.Owner as VehicleController;
            if (cruiser != null && IsCruiserRadioOn(cruiser)) cruiserActive = true;
        }

        // The clip counts as ready only if it was loaded from the current path, compared without
        // regard to case.
        bool ready = _syncedAudioClip != null && string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase);

        // Host audio starts the shared clock for TV/boombox/cruiser. The clock is monotonic wall time while active,
        // not each AudioSource.time, so range/network differences cannot seek backwards or forwards spasmodically.
        bool hostAudioActive = (tvOn && _customPlayer != null && _customPlayer.isPrepared) || boomboxActive || cruiserActive;
        bool sharedAttached = ready && hostAudioActive;

        ReportLocalPlaybackPresence(sharedAttached);

        // Under remote authority the clock follows the network. Otherwise it runs while a local or
        // remote device is active and pauses when none is.
        if (UseRemoteNetworkAuthority) ApplyRemoteNetworkClock();
        else if (sharedAttached || HasActiveRemotePlaybackDevice()) StartSharedPlaybackClock();
        else PauseSharedPlaybackClock();

        double elapsed = GetSharedPlaybackTime();
        double duration = GetCurrentMediaDuration();
        // Only the local authority ends tracks. The 0.04 s margin fires slightly early, for
        // example at elapsed 179.97 with a duration of 180. A duration of 0.1 s or less is treated
        // as unknown and never fires.
        if (!UseRemoteNetworkAuthority && _sharedPlaybackRunning && !_handlingSharedTrackEnd &&
            duration > 0.1 && elapsed >= duration - 0.04)
        {
            // The flag blocks re-entry while HandleVideoFinished runs, and the clock is pinned to
            // the duration. The finally block clears the flag even if the handler throws.
            _handlingSharedTrackEnd = true;
            PauseSharedPlaybackClock();
            _sharedPlaybackTime = duration;
            try
            {
                Logger.LogInfo($"Shared track finished. time={elapsed:0.00}s, duration={duration:0.00}s, queueCount={_queue.Count}");
                HandleVideoFinished();
            }
            finally
            {
                _handlingSharedTrackEnd = false;
            }
        }
        else
        {
            // When the track is not ending, the TV and every live boombox and cruiser are moved to
            // the same elapsed time.
            SyncTvDevice(tvOn, _sharedPlaybackRunning, elapsed);

            foreach (var pair in _boomboxSync.ToArray())
            {
                var device = pair.Value;
                if (device?.Owner == null) { _boomboxSync.Remove(pair.Key); continue; }
                var boombox = device.Owner as BoomboxItem;
                bool active = boombox != null && boombox.isPlayingMusic;
                SyncAudioDevice(device, active, _sharedPlaybackRunning, elapsed);
            }

            foreach (var pair in _cruiserSync.ToArray())
            {
                var device = pair.Value;
                if (device?.Owner == null) { _cruiserSync.Remove(pair.Key); continue; }
                var cruiser = device.Owner as VehicleController;
                bool active = IsCruiserRadioOn(cruiser);
                SyncAudioDevice(device, active, _sharedPlaybackRunning, elapsed);
            }
        }
    }

    /// <summary>
    /// Paused, this returns the stored time. Running, it adds the wall time since the anchor:
    /// stored 12.0, anchor 100.0 and now 103.5 give 15.5. The result is never negative.
    /// </summary>
    private double GetSharedPlaybackTime()
    {
        if (!_sharedPlaybackRunning)
            return Math.Max(0, _sharedPlaybackTime);

        return Math.Max(0, _sharedPlaybackTime + (Time.unscaledTime - _sharedPlaybackAnchorUnscaledTime));
    }

    /// <summary>
    /// Anchoring at start makes the running clock continue from the stored time rather than jump.
    /// </summary>
    private void StartSharedPlaybackClock()
    {
        if (_sharedPlaybackRunning) return;

        _sharedPlaybackAnchorUnscaledTime = Time.unscaledTime;
        _sharedPlaybackRunning = true;
        Logger.LogInfo($"Shared playback clock START. time={_sharedPlaybackTime:0.00}s");
    }

    /// <summary>
    /// Folds the elapsed wall time into the stored time before stopping, so a later start resumes
    /// from the same point.
    /// </summary>
    private void PauseSharedPlaybackClock()
    {
        if (!_sharedPlaybackRunning) return;

        _sharedPlaybackTime = GetSharedPlaybackTime();
        _sharedPlaybackRunning = false;
        Logger.LogInfo($"Shared playback clock PAUSE. time={_sharedPlaybackTime:0.00}s");
    }

    /// <summary>
    /// Seeks to the given time, with negatives clamped to 0, and leaves the clock paused. It also
    /// clears the track-end flag.
    /// </summary>
    private void ResetSharedPlaybackClock(double time = 0)
    {
        _sharedPlaybackTime = Math.Max(0, time);
        _sharedPlaybackAnchorUnscaledTime = Time.unscaledTime;
        _sharedPlaybackRunning = false;
        _handlingSharedTrackEnd = false;
    }

    /// <summary>
    /// Prefers the decoded clip's length, then the prepared video player's length. It returns 0
    /// when neither is above 0.1 s, and exceptions from either source are ignored.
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
        return 0;
    }
}
