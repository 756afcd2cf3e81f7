/*
 * Manages the video queue: one foreground download through StartDownload, background preloads
 * whose results arrive in HandlePreloadCompleted, and the switch between tracks when a video ends
 * or a skip is asked for. PlayNextQueuedOrFinish is the hub. It drops removed or failed head
 * items, plays a preloaded file at once, or records the item it is waiting for and returns so that
 * HandlePreloadCompleted can call it again later. StartDownload's worker task posts every state
 * change through _mainThreadActions, so shared fields such as _busy, the wait markers and the
 * current URL, title and path change only when those actions are drained. When the queue is empty
 * the last video is rewound and looped, and EndQueueSession returns everything to the idle logo.
 * The remaining helpers move the game's TV VideoPlayer onto a private sink texture, restore it,
 * keep the custom player active and draw the embedded logo.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV;

public sealed partial class Plugin : MonoBehaviour
{
    /// <summary>
    /// Called when a background preload finishes. The worker flag is cleared first so that
    /// TryStartNextPreload can start another preload from every exit path below.
    /// </summary>
    private void HandlePreloadCompleted(QueuedVideo item, PipelineResult result)
        {
            _preloadWorkerRunning = false;

            // An item that was removed or left the queue during its download is stale. Its file is
            // deleted because nothing will play it, and preloading moves on.
            bool stillQueued = !item.Removed && _queue.Any(q => q.Id == item.Id);
            if (!stillQueued)
            {
                if (result.Ok) _pipeline.DeleteCachedFile(result.OutputPath);
                TryStartNextPreload();
                return;
            }

            if (result.Ok)
            {
                item.Ready = true;
                item.CachedPath = result.OutputPath;
                item.PreloadStatus = "준비 완료";
                item.PreloadError = string.Empty;
                // A pipeline title wins. Otherwise only an empty title or the loading placeholder
                // is replaced, so a title that is already known is kept.
                if (!string.IsNullOrWhiteSpace(result.Title)) item.Title = result.Title;
                else if (string.IsNullOrWhiteSpace(item.Title) || item.Title == "제목을 불러오는 중...") item.Title = "YouTube 영상";
                Logger.LogInfo($"Queue preload ready. id={item.Id}, title={item.Title}, file={item.CachedPath}");
            }
            else
            {
                // The item stays queued with this failure status text. PlayNextQueuedOrFinish
                // later matches that exact text and drops the item.
                item.Ready = false;
                item.PreloadStatus = "미리 받기 실패";
                item.PreloadError = result.Message;
                if (string.IsNullOrWhiteSpace(item.Title) || item.Title == "제목을 불러오는 중...")
                    item.Title = "미리 받기 실패";
                Logger.LogError($"Queue preload failed. id={item.Id}: {result.Message}");
            }

            // Both markers are read and reset to -1 (no item) before acting, so they cannot keep
            // pointing at this item once it is handled.
            bool wasWaitingForNext = _waitingForNextReadyId == item.Id;
            bool wasSkipRequested = _skipWhenReadyId == item.Id;
            if (wasWaitingForNext) _waitingForNextReadyId = -1;
            if (wasSkipRequested) _skipWhenReadyId = -1;

            // A failed item that someone was waiting on is removed now. If playback was waiting
            // for it, the queue is checked again. If only a skip was pending, the current video
            // keeps playing and the skip is retried against the new head, if there is one.
            if (!result.Ok && (wasWaitingForNext || wasSkipRequested))
            {
                _queue.Remove(item);
                if (wasWaitingForNext)
                {
                    _status = "다음 영상 미리 받기에 실패하여 다음 대기열을 확인합니다.";
                    PlayNextQueuedOrFinish();
                }
                else
                {
                    _status = "다음 영상 미리 받기에 실패했습니다. 현재 영상은 계속 재생됩니다.";
                    if (_queue.Count > 0) SkipToNext();
                }
                TryStartNextPreload();
                return;
            }

            // A deferred skip now completes: the current track is archived and stopped with its
            // file kept, then the ready item plays.
            if (result.Ok && wasSkipRequested)
            {
                ArchiveCurrentTrackForHistory();
                StopCurrentMediaForTransition(preserveCurrentFile: true);
                _currentUrl = string.Empty;
                _currentTitle = string.Empty;
                _mediaReady = false;
                _loggedFirstFrame = false;
                PlayNextQueuedOrFinish();
            }
            else if (result.Ok && wasWaitingForNext)
            {
                // Playback had already stopped and was waiting for this item, which is now ready.
                PlayNextQueuedOrFinish();
            }
            else
            {
                // No one was waiting on this item, so the worker just continues with the rest of
                // the queue.
                TryStartNextPreload();
            }
        }
    /// <summary>
    /// Makes a URL the current video by downloading and converting it. While another foreground
    /// download runs, _busy sends the URL to the queue instead.
    /// </summary>
    private void StartDownload(string normalized, bool closeWindow, string knownTitle = null)
    {
        if (_busy)
        {
            EnqueueVideo(normalized);
            _status = $"대기열에 추가했습니다. 백그라운드에서 미리 받아두겠습니다. (대기 {_queue.Count}개)";
            return;
        }

        _busy = true;
        _currentUrl = normalized;
        _currentTitle = string.IsNullOrWhiteSpace(knownTitle) ? "제목을 불러오는 중..." : knownTitle;
        // Every start advances _loadToken, and each callback checks the token it captured. If
        // token 3 reports after _loadToken has become 4, that result changes nothing.
        int token = ++_loadToken;
        _status = "1/4 YouTube 영상 스트림 받는 중...";
        if (closeWindow && _showWindow) CloseWindow();

        // The pipeline runs on a thread-pool task. Progress text and the final outcome are both
        // wrapped in actions on _mainThreadActions rather than applied from the worker.
        Task.Run(() =>
        {
            try
            {
                PipelineResult result = _pipeline.DownloadAndConvert(normalized, _tvResolution.Value, progress =>
                    _mainThreadActions.Enqueue(() => { if (token == _loadToken) _status = progress; }));

                _mainThreadActions.Enqueue(() =>
                {
                    if (token != _loadToken) return;
                    _busy = false;
                    if (!result.Ok)
                    {
                        _status = result.Message;
                        Logger.LogError(result.Message);
                        // Under remote network authority a failure is reported and any pending
                        // remote current video is applied. The local queue does not advance.
                        if (UseRemoteNetworkAuthority)
                        {
                            NotifyNetworkCurrentDownloadFailed(normalized);
                            _currentUrl = string.Empty;
                            _currentTitle = string.Empty;
                            TryApplyPendingRemoteCurrent();
                        }
                        else
                        {
                            _currentUrl = string.Empty;
                            _currentTitle = string.Empty;
                            PlayNextQueuedOrFinish();
                        }
                        return;
                    }

                    // If the network chose a different current video while this one downloaded,
                    // the finished file is thrown away and the pending choice is applied.
                    if (UseRemoteNetworkAuthority && HasDifferentPendingRemoteCurrent(normalized))
                    {
                        _pipeline.DeleteCachedFile(result.OutputPath);
                        _currentUrl = string.Empty;
                        _currentTitle = string.Empty;
                        TryApplyPendingRemoteCurrent();
                        return;
                    }

                    _currentTitle = string.IsNullOrWhiteSpace(result.Title) ? "YouTube 영상" : result.Title;
                    _status = _queue.Count > 0 ? $"영상 준비가 완료되었습니다. 켜져 있는 장치에서 재생합니다. (다음 {_queue.Count}개는 미리 받는 중)" : "영상 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다.";
                    // Playback starts before the next preload so that the current video is set up
                    // first.
                    PlayLocalFile(result.OutputPath);
                    TryStartNextPreload();
                });
            }
            catch (Exception ex)
            {
                // An exception takes the same paths as a failed result, but the status shows the
                // exception message.
                _mainThreadActions.Enqueue(() =>
                {
                    if (token != _loadToken) return;
                    _busy = false;
                    _currentUrl = string.Empty;
                    _currentTitle = string.Empty;
                    _status = "오류: " + ex.Message;
                    Logger.LogError(ex);
                    if (UseRemoteNetworkAuthority)
                    {
                        NotifyNetworkCurrentDownloadFailed(normalized);
                        TryApplyPendingRemoteCurrent();
                    }
                    else
                    {
                        PlayNextQueuedOrFinish();
                    }
                });
            }
        });
    }

    /// <summary>
    /// Returns in one of three states: a preloaded item is playing, the head item is being waited
    /// for, or the queue was empty and the current video loops.
    /// </summary>
    private void PlayNextQueuedOrFinish()
    {
        while (_queue.Count > 0)
        {
            QueuedVideo nextVideo = _queue[0];
            // Items marked removed are dropped from the head, and the next item is examined.
            if (nextVideo.Removed)
            {
                _queue.RemoveAt(0);
                continue;
            }

            // 본편은 항상 이 순서를 기다린다. 미리 받기가 끝나지 않았을 때만
            // 기존과 동일하게 준비 완료 후 다시 진입한다.
            if (nextVideo.Ready && !string.IsNullOrWhiteSpace(nextVideo.CachedPath) && File.Exists(nextVideo.CachedPath))
            {
                // An item is played only if its cached file still exists. Clearing both wait
                // markers ends any wait or deferred skip that targeted it.
                _queue.RemoveAt(0);
                _waitingForNextReadyId = -1;
                _skipWhenReadyId = -1;
                _currentUrl = nextVideo.Url;
                _currentTitle = string.IsNullOrWhiteSpace(nextVideo.Title) ? "YouTube 영상" : nextVideo.Title;
                _status = _queue.Count > 0 ? $"미리 받아둔 다음 영상 바로 재생! (이후 {_queue.Count}개 대기)" : "미리 받아둔 다음 영상 바로 재생!";
                Logger.LogInfo($"Playing preloaded queue item instantly. remaining={_queue.Count}, title={nextVideo.Title}, file={nextVideo.CachedPath}");
                PlayLocalFile(nextVideo.CachedPath);
                TryStartNextPreload();
                return;
            }

            // This matches the failure status text that HandlePreloadCompleted sets. The item is
            // discarded without playing.
            if (nextVideo.PreloadStatus == "미리 받기 실패")
            {
                Logger.LogWarning($"Skipping failed preloaded queue item. id={nextVideo.Id}, error={nextVideo.PreloadError}");
                _queue.RemoveAt(0);
                continue;
            }

            // The head item is still downloading. Its id is recorded so that
            // HandlePreloadCompleted calls this method again when the download settles.
            _waitingForNextReadyId = nextVideo.Id;
            _status = "다음 영상 미리 받기 마무리 중... (" + nextVideo.PreloadStatus + ")";
            TryStartNextPreload();
            return;
        }

        // 대기열이 비었을 때만 예외적으로 현재 영상을 반복 재생한다.
        RestartCurrentVideoLoop();
    }

    /// <summary>
    /// Ignored unless this plugin owns playback. With an empty queue the video loops. Otherwise the
    /// finished track is archived and stopped with its cached file kept, and the queue is
    /// consulted.
    /// </summary>
    private void HandleVideoFinished()
    {
        if (!_ownsPlayback) return;
        Logger.LogInfo($"Video finished. queueCount={_queue.Count}");

        if (_queue.Count == 0)
        {
            RestartCurrentVideoLoop();
            return;
        }

        ArchiveCurrentTrackForHistory();
        StopCurrentMediaForTransition(preserveCurrentFile: true);
        _mediaReady = false;
        _loggedFirstFrame = false;
        _currentUrl = string.Empty;
        _currentTitle = string.Empty;
        PlayNextQueuedOrFinish();
    }

    /// <summary>
    /// Loops by rewinding the loaded media in place rather than reloading the file. It needs owned
    /// playback, prepared media and a known local path, otherwise the session ends.
    /// </summary>
    private void RestartCurrentVideoLoop()
    {
        if (!_ownsPlayback || !_mediaReady || string.IsNullOrWhiteSpace(_currentLocalPath))
        {
            EndQueueSession("반복 재생할 마지막 영상을 찾지 못해서 LethalTubeTV 대기 화면으로 돌아왔어.");
            return;
        }

        try
        {
            if (_customAudio != null) _customAudio.Stop();
            // canSetTime is checked before setting time, while the frame is reset in either case.
            if (_customPlayer != null)
            {
                _customPlayer.Pause();
                if (_customPlayer.canSetTime) _customPlayer.time = 0.0;
                _customPlayer.frame = 0L;
            }

            _loggedFirstFrame = false;
            // Every synced boombox and cruiser with a loaded clip is paused and rewound. An error
            // on one device is swallowed so that it does not stop the loop for the others.
            foreach (SyncedAudioDevice device in _boomboxSync.Values.Concat(_cruiserSync.Values))
            {
                try
                {
                    if (device?.CustomAudio != null && device.CustomAudio.clip != null)
                    {
                        device.CustomAudio.Pause();
                        device.CustomAudio.time = 0f;
                    }
                }
                catch { }
            }

            // The shared clock restarts so that the TV and all synced audio begin from the same
            // point.
            ResetSharedPlaybackClock();
            _status = "대기열 없음 · 마지막 영상 반복 재생 중";
            Logger.LogInfo("Queue empty; shared timeline reset for loop. title=" + _currentTitle + ", file=" + _currentLocalPath);

            // When the TV is off, the screen material is switched to its off state through a
            // method held in a field.
            if (_tv != null && !_tv.tvOn)
            {
                _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { false });
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("Failed to loop last video: " + ex);
            EndQueueSession("마지막 영상 반복 재생에 실패해서 LethalTubeTV 대기 화면으로 돌아왔어.");
        }
    }

    /// <summary>
    /// A skip sent over the network replaces local handling entirely. Locally, a skip is refused
    /// while the first video is still downloading or when the queue is empty.
    /// </summary>
    private void SkipToNext()
    {
        if (TrySendNetworkSkipRequest())
        {
            _status = "방장에게 다음 영상으로 넘기기를 요청했습니다.";
            return;
        }

        if (_busy)
        {
            _status = "현재 첫 영상을 준비 중입니다. 준비가 끝난 뒤 넘길 수 있습니다.";
            return;
        }

        if (_queue.Count == 0)
        {
            _status = "대기열에 다음 영상이 없습니다.";
            return;
        }

        QueuedVideo nextVideo = _queue[0];
        // If the head item is ready on disk, the switch happens now and PlayNextQueuedOrFinish
        // plays it.
        if (nextVideo.Ready && !string.IsNullOrWhiteSpace(nextVideo.CachedPath) && File.Exists(nextVideo.CachedPath))
        {
            ArchiveCurrentTrackForHistory();
            StopCurrentMediaForTransition(preserveCurrentFile: true);
            _mediaReady = false;
            _loggedFirstFrame = false;
            _currentUrl = string.Empty;
            _currentTitle = string.Empty;
            _status = "미리 받아둔 다음 영상으로 바로 넘어가는 중...";
            PlayNextQueuedOrFinish();
            return;
        }

        // Otherwise the skip is deferred. HandlePreloadCompleted finishes it once this item's
        // preload succeeds, or removes the item if the preload fails.
        _skipWhenReadyId = nextVideo.Id;
        _status = "다음 영상을 미리 받는 중입니다. 준비되는 즉시 자동으로 넘어갑니다. (" + nextVideo.PreloadStatus + ")";
        TryStartNextPreload();
    }

    /// <summary>
    /// With preserveCurrentFile the cached file stays on disk and only the path reference is
    /// cleared. Otherwise the file is deleted.
    /// </summary>
    private void StopCurrentMediaForTransition(bool preserveCurrentFile = false)
    {
        ResetSharedPlaybackClock();
        StopSyncedDevicesForTrackTransition();
        try
        {
            if (_customAudio != null) _customAudio.Stop();
            if (_customPlayer != null) _customPlayer.Stop();
        }
        catch { }

        if (!preserveCurrentFile)
        {
            DeleteCurrentCachedFile();
            return;
        }

        _currentLocalPath = string.Empty;
    }

    /// <summary>
    /// Does nothing when no local path is set, so calling it twice is harmless.
    /// </summary>
    private void DeleteCurrentCachedFile()
    {
        if (string.IsNullOrWhiteSpace(_currentLocalPath)) return;
        _pipeline.DeleteCachedFile(_currentLocalPath);
        _currentLocalPath = string.Empty;
    }

    /// <summary>
    /// Ends the queue session. Ownership, wait markers and current track are cleared before the
    /// cleanup inside try, so the session counts as ended even if cleanup throws. The status is set
    /// last.
    /// </summary>
    private void EndQueueSession(string status)
    {
        RestoreAllSyncedDevices(fadeOut: true);
        _ownsPlayback = false;
        _mediaReady = false;
        _currentUrl = string.Empty;
        _currentTitle = string.Empty;
        _waitingForNextReadyId = -1;
        _skipWhenReadyId = -1;
        ResetSharedPlaybackClock();
        try
        {
            _syncedAudioClipLoadToken++;
            _syncedAudioClipLoading = false;
            if (_syncedAudioClip != null)
            {
                // The synced clip is detached from _customAudio only when it is still assigned
                // there, and is then destroyed.
                if (_customAudio != null && _customAudio.clip == _syncedAudioClip)
                {
                    _customAudio.Stop();
                    _customAudio.clip = null;
                }
                UnityEngine.Object.Destroy(_syncedAudioClip);
                _syncedAudioClip = null;
            }
            _syncedAudioClipSourcePath = string.Empty;
            DeleteCurrentCachedFile();
            if (_customPlayer != null)
            {
                _customPlayer.Stop();
                _customPlayer.url = string.Empty;
            }
            if (_customAudio != null) _customAudio.Stop();
            if (_tv != null)
            {
                // When a TV exists, the custom player and isolation are set up again and the
                // screen material is refreshed to match power. The logo is forced to redraw
                // because _idleLogoApplied was just reset.
                EnsureCustomPlayer();
                IsolateVanillaVideoPlayer();
                SuppressVanillaTvAudio();
                _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { _tv.tvOn });
                _idleLogoApplied = false;
                if (_tv.tvOn) ShowIdleLogo(force: true);
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Queue session cleanup warning: " + ex.Message);
        }
        _status = status;
    }

    /// <summary>
    /// Starts playing a converted file. Synced audio begins loading before the TV is checked, so a
    /// missing TV or player, or an exception, still leaves audio-only playback on boomboxes and
    /// cruisers.
    /// </summary>
    private void PlayLocalFile(string filePath)
    {
        try
        {
            _ownsPlayback = true;
            StopSyncedDevicesForTrackTransition();
            ResetSyncedAudioClipForNewTrack();
            ResetSharedPlaybackClock();
            _currentLocalPath = filePath;
            _mediaReady = false;
            _loggedFirstFrame = false;

            DiscoverSyncedDevices();
            BeginLoadSyncedAudioClip(filePath);

            if (_tv == null) _tv = FindTvIncludingInactive();
            if (_tv == null)
            {
                _haveObservedTvPower = false;
                _status = "오디오 준비 중입니다. 붐박스 또는 크루저에서 재생할 수 있습니다.";
                Logger.LogWarning("TV not found; continuing with boombox/cruiser audio-only playback.");
                return;
            }

            EnsureCustomPlayer();
            if (_customPlayer == null)
            {
                _haveObservedTvPower = false;
                _status = "TV 영상을 준비하지 못했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다.";
                Logger.LogWarning("TV VideoPlayer is unavailable; continuing with synchronized audio-only playback.");
                return;
            }
            SuppressVanillaTvAudio();
            _haveObservedTvPower = true;
            _lastObservedTvOn = _tv.tvOn;

            EnsureCustomVideoPlayerActive();
            // The player is fully reconfigured for each track: URL source, render-texture output
            // and no audio of its own, since sound comes from the synced audio clip.
            _customPlayer.Stop();
            _customPlayer.clip = null;
            _customPlayer.source = VideoSource.Url;
            _customPlayer.renderMode = VideoRenderMode.RenderTexture;
            _customPlayer.playOnAwake = false;
            _customPlayer.waitForFirstFrame = true;
            _customPlayer.skipOnDrop = true;
            _customPlayer.isLooping = false;
            _customPlayer.audioOutputMode = VideoAudioOutputMode.None;
            _customPlayer.timeReference = VideoTimeReference.Freerun;

            // The captured TV surface is preferred. On the first call it may still be null, and
            // then the original player's targetTexture is still the real screen because isolation
            // only happens below.
            if (_originalPlayer != null && _originalPlayer.targetTexture != null)
            {
                _customPlayer.targetTexture = _tvScreenTargetTexture ?? _originalPlayer.targetTexture;
            }

            IsolateVanillaVideoPlayer();

            _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { _tv.tvOn });
            // The path becomes a file URI. Prepare is asynchronous, so _mediaReady stays false
            // here.
            _customPlayer.url = new Uri(filePath).AbsoluteUri;
            _status = "영상/오디오 재생 준비 중입니다...";
            Logger.LogInfo("Preparing local video: " + filePath);
            Logger.LogInfo("Custom player target texture: " + DescribeTargetTexture(_customPlayer.targetTexture));
            Logger.LogInfo("TV audio source: " + (_tvAudio != null ? _tvAudio.name : "NULL"));
            _customPlayer.Prepare();
        }
        catch (Exception ex)
        {
            _status = "TV 영상 준비에 실패했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다.";
            Logger.LogError("TV preparation failed; keeping audio-only playback alive: " + ex);
        }
    }

    /// <summary>
    /// Stops the game's own TV VideoPlayer and keeps it enabled, but points it at a hidden 16x16
    /// texture with no audio output. Its original settings are captured once, for
    /// RestoreVanillaVideoPlayer to put back.
    /// </summary>
    private void IsolateVanillaVideoPlayer()
    {
        if (_originalPlayer == null || _originalPlayer == _customPlayer)
        {
            return;
        }

        try
        {
            if (!_originalVideoStateCaptured)
            {
                _originalVideoEnabledBefore = _originalPlayer.enabled;
                _originalVideoTargetBefore = _originalPlayer.targetTexture;
                _originalVideoAudioModeBefore = _originalPlayer.audioOutputMode;
                // Capture the vanilla TV surface before the player is retargeted.
                _tvScreenTargetTexture = _originalVideoTargetBefore;
                _originalVideoStateCaptured = true;
            }
            else if (_tvScreenTargetTexture == null && _originalVideoTargetBefore != null)
            {
                _tvScreenTargetTexture = _originalVideoTargetBefore;
            }

            // The sink texture is created once and reused until RestoreVanillaVideoPlayer destroys
            // it.
            if (_vanillaVideoSinkTexture == null)
            {
                _vanillaVideoSinkTexture = new RenderTexture(16, 16, 0, RenderTextureFormat.ARGB32)
                {
                    name = "LethalTubeTV.VanillaVideoSink",
                    hideFlags = HideFlags.HideAndDontSave
                };
                _vanillaVideoSinkTexture.Create();
                Logger.LogInfo("Created private sink RenderTexture for vanilla TV VideoPlayer.");
            }

            if (_originalPlayer.isPlaying)
            {
                _originalPlayer.Stop();
            }

            if (!_originalPlayer.enabled)
            {
                _originalPlayer.enabled = true;
            }

            if (_originalPlayer.targetTexture != _vanillaVideoSinkTexture)
            {
                _originalPlayer.targetTexture = _vanillaVideoSinkTexture;
            }

            if (_originalPlayer.audioOutputMode != VideoAudioOutputMode.None)
            {
                _originalPlayer.audioOutputMode = VideoAudioOutputMode.None;
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Vanilla TV VideoPlayer isolation warning: " + ex.Message);
        }
    }

    /// <summary>
    /// Loads the embedded PNG once and caches it. On any failure it returns null without caching,
    /// so the next call tries again.
    /// </summary>
    private Texture2D GetIdleLogoTexture()
    {
        if (_idleLogoTexture != null)
        {
            return _idleLogoTexture;
        }

        try
        {
            using Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("LethalTubeTV.idle_logo.png");
            if (stream == null)
            {
                Logger.LogWarning("Embedded LethalTubeTV logo resource was not found.");
                return null;
            }

            // The checked cast throws for a stream longer than int.MaxValue, and the catch below
            // handles that. The loop is needed because Read can return fewer bytes than asked for,
            // and it stops early if the stream ends.
            byte[] data = new byte[checked((int)stream.Length)];
            int offset = 0;
            while (offset < data.Length)
            {
                int read = stream.Read(data, offset, data.Length - offset);
                if (read <= 0)
                {
                    break;
                }
                offset += read;
            }

            // The 2x2 size is only an initial size, because LoadImage resizes the texture to the
            // decoded image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "LethalTubeTV.IdleLogo",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            if (!texture.LoadImage(data, false))
            {
                UnityEngine.Object.Destroy(texture);
                Logger.LogWarning("Failed to decode embedded LethalTubeTV logo.");
                return null;
            }

            _idleLogoTexture = texture;
            Logger.LogInfo($"Loaded embedded LethalTubeTV idle logo. size={texture.width}x{texture.height}");
            return _idleLogoTexture;
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Failed to load LethalTubeTV idle logo: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Draws only when the TV is on and its screen texture is known. _idleLogoApplied prevents
    /// redrawing unless force is set.
    /// </summary>
    private void ShowIdleLogo(bool force = false)
    {
        if (_tv == null || !_tv.tvOn || _tvScreenTargetTexture == null)
        {
            return;
        }

        if (_idleLogoApplied && !force)
        {
            return;
        }

        try
        {
            Texture2D logo = GetIdleLogoTexture();
            if (logo == null)
            {
                // Without a logo the screen is cleared to black, and the previously active render
                // texture is restored afterwards.
                RenderTexture previousActive = RenderTexture.active;
                RenderTexture.active = _tvScreenTargetTexture;
                GL.Clear(true, true, Color.black);
                RenderTexture.active = previousActive;
            }
            else
            {
                // Blit samples the source at uv*scale+offset. The screen therefore shows the logo
                // region from 0.27 to 0.73 horizontally and 0.18 to 0.82 vertically, stretched to
                // fill it.
                var offset = new Vector2(0.27f, 0.18f);
                var scale = new Vector2(0.46f, 0.64f);
                Graphics.Blit(logo, _tvScreenTargetTexture, scale, offset);
            }

            _idleLogoApplied = true;
        }
        catch (Exception ex)
        {
            Logger.LogDebug("TV idle logo render warning: " + ex.Message);
        }
    }

    /// <summary>
    /// Reverses IsolateVanillaVideoPlayer using the captured values, then releases and destroys the
    /// sink. The captured flag is reset so that the next isolation captures fresh state.
    /// </summary>
    private void RestoreVanillaVideoPlayer()
    {
        try
        {
            if (_originalPlayer != null && _originalVideoStateCaptured)
            {
                if (_originalPlayer.isPlaying)
                {
                    _originalPlayer.Stop();
                }

                _originalPlayer.targetTexture = _originalVideoTargetBefore;
                _originalPlayer.audioOutputMode = _originalVideoAudioModeBefore;
                _originalPlayer.enabled = _originalVideoEnabledBefore;
            }
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Vanilla TV VideoPlayer restore warning: " + ex.Message);
        }

        if (_vanillaVideoSinkTexture != null)
        {
            try { _vanillaVideoSinkTexture.Release(); } catch { }
            UnityEngine.Object.Destroy(_vanillaVideoSinkTexture);
            _vanillaVideoSinkTexture = null;
        }

        _originalVideoStateCaptured = false;
        _originalVideoTargetBefore = null;
    }

    /// <summary>
    /// Returns whether the custom player can actually run. activeInHierarchy also depends on parent
    /// objects, which this method does not change.
    /// </summary>
    private bool EnsureCustomVideoPlayerActive()
    {
        if (_customPlayer == null)
        {
            return false;
        }

        try
        {
            GameObject host = _customPlayer.gameObject;
            if (host == null)
            {
                return false;
            }

            if (!host.activeSelf)
            {
                // A disabled child cannot play even when its VideoPlayer is enabled.
                // Activate only our private player host; vanilla TV objects stay untouched.
                host.SetActive(true);
            }

            if (!_customPlayer.enabled)
            {
                _customPlayer.enabled = true;
            }

            return host.activeInHierarchy && _customPlayer.isActiveAndEnabled;
        }
        catch (Exception ex)
        {
            Logger.LogDebug("TV VideoPlayer activation warning: " + ex.Message);
            return false;
        }
    }
}
