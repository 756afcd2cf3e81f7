/*
 * Manages the TV video queue and the playback lifecycle. A submitted link is validated and then
 * sent to the network host, queued, or started as the current download. Downloads run on
 * background tasks and post their results back through main-thread action queues. Only one queue
 * item preloads at a time, guarded by _preloadWorkerRunning and _busy. Two markers hold a pending
 * switch: _waitingForNextReadyId plays an item once it is ready after the current track ended, and
 * _skipWhenReadyId skips to it once ready. PlayLocalFile points a custom VideoPlayer at the TV
 * screen texture and sends the game's own player into a private sink texture.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Linq;
using PlayerControllerB = global::GameNetcodeStuff.PlayerControllerB;
using Object = System.Object;
using Array = System.Array;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Returns false when no queued item has this id. Otherwise it drops the item and its
        /// preloaded file, clears any ready or skip marker that named it, and then either moves
        /// playback on or lets the next preload start.
        /// </summary>
        private bool RemoveQueuedVideoLocal(int itemId)
        {
            QueuedVideo item = _queue.FirstOrDefault(q => q.Id == itemId);
            if (item == null)
            {
                return false;
            }

            // The title is taken before removal so the log and status lines below can still name
            // the item; a generic fallback covers items whose title never loaded.
            string title = string.IsNullOrWhiteSpace(item.Title) ? "YouTube 영상" : item.Title;
            // Both markers must be read before they are reset below, because they pick which
            // follow-up branch runs at the end.
            bool waitingForRemovedItem = _waitingForNextReadyId == itemId;
            bool skipWaitingForRemovedItem = _skipWhenReadyId == itemId;

            // The flag is set as well as the list removal because a running preload task still
            // holds this object; its progress callback and HandlePreloadCompleted check Removed
            // and drop their results.
            item.Removed = true;
            _queue.Remove(item);

            // Only a finished preload has a CachedPath. A download still in flight is cleaned up
            // later by HandlePreloadCompleted, which deletes the output of items that are gone.
            if (!string.IsNullOrWhiteSpace(item.CachedPath))
            {
                _pipeline.DeleteCachedFile(item.CachedPath);
                item.CachedPath = string.Empty;
            }

            // Resetting the markers keeps a dead id from matching anything later.
            if (waitingForRemovedItem) _waitingForNextReadyId = -1;
            if (skipWaitingForRemovedItem) _skipWhenReadyId = -1;

            Logger.LogInfo($"Removed queued video. id={itemId}, remaining={_queue.Count}, title={title}, preloadStarted={item.PreloadStarted}, ready={item.Ready}");
            _status = $"대기열에서 삭제했습니다: {title}";

            // The current track already ended while waiting for this item, so playback must move
            // to the new queue head (or loop or end) right away.
            if (waitingForRemovedItem)
            {
                // 다음 영상이 막 준비되는 순간이라 대기 중이던 항목을 삭제한 경우에는
                // 남은 대기열의 다음 항목으로 바로 넘어가서 화면이 멈춘 것처럼 보이지 않게 합니다.
                PlayNextQueuedOrFinish();
                return true;
            }

            // The current track is still playing here; SkipToNext looks at the new head and either
            // switches now or sets a new skip marker on it.
            if (skipWaitingForRemovedItem)
            {
                if (_queue.Count > 0)
                {
                    SkipToNext();
                }
                else
                {
                    _status = $"대기열에서 삭제했습니다: {title} · 다음 영상이 없습니다";
                }

                return true;
            }

            // If the removed item was the one being preloaded, _preloadWorkerRunning is still true
            // and this call does nothing; the next preload then starts from
            // HandlePreloadCompleted.
            TryStartNextPreload();
            return true;
        }

        /// <summary>
        /// When a network clear request goes out, the host does the work and nothing changes
        /// locally; otherwise playback is stopped here.
        /// </summary>
        private void ClearQueueAndReturnToVanilla()
        {
            if (TrySendNetworkClearRequest())
            {
                _status = "방장에게 음악 종료 / 대기열 비우기를 요청했습니다.";
                return;
            }

            // The count is read before StopPlayback runs so the status can report how many items
            // were queued.
            int removedCount = _queue.Count;

            Logger.LogInfo($"Queue clear requested; returning to LethalTubeTV idle screen. queued={removedCount}, ownsPlayback={_ownsPlayback}, mediaReady={_mediaReady}, busy={_busy}");
            StopPlayback();
            _status = removedCount > 0
                ? $"대기열 {removedCount}개를 비우고 LethalTubeTV 대기 화면으로 돌아왔어."
                : "YouTube 재생을 끝내고 LethalTubeTV 대기 화면으로 돌아왔어.";
        }

        /// <summary>
        /// Checks run in a fixed order: URL format, tool setup state, tool availability, network
        /// forwarding, and only then local handling, so nothing is forwarded or queued while the
        /// tools are unusable.
        /// </summary>
        private void SubmitUrl(string rawUrl)
        {
            if (!MediaPipeline.IsSupportedYouTubeUrl(rawUrl, out string normalized, out string err))
            {
                _status = err;
                return;
            }

            // Setup has started but not finished; links are refused until it completes.
            if (_toolSetupStarted && !_toolSetupFinished)
            {
                _status = "필수 도구를 자동으로 준비 중입니다. 잠시 기다려 주세요.";
                return;
            }

            // Setup finished with an error, so that error is shown instead of trying the tools.
            if (_toolSetupFinished && !string.IsNullOrWhiteSpace(_toolSetupError))
            {
                _status = _toolSetupError;
                return;
            }

            var toolCheck = _pipeline.CheckTools();
            if (!toolCheck.Ok)
            {
                _status = toolCheck.Message;
                return;
            }

            // A forwarded link is not queued locally; the input box is cleared and the host is
            // expected to sync it back.
            if (TrySendNetworkAddRequest(normalized))
            {
                _url = string.Empty;
                _status = "방장에게 YouTube 링크를 보냈어. 동기화 대기 중...";
                return;
            }

            // Any one of the three flags means a track is downloading, playing or prepared, so the
            // new link is queued instead of replacing it.
            bool localPlaybackIsOccupied = _busy || _ownsPlayback || _mediaReady;
            if (localPlaybackIsOccupied)
            {
                EnqueueVideo(normalized);
                _url = string.Empty;
                _status = $"대기열에 추가했습니다. 백그라운드에서 미리 받아두겠습니다. (대기 {_queue.Count}개)";
                return;
            }

            // Nothing occupies the player, so the link becomes the current download directly, and
            // closeWindow false leaves the window open.
            _url = string.Empty;
            StartDownload(normalized, false);
        }

        /// <summary>
        /// Each enqueue takes a fresh pre-incremented id. The placeholder title set here is the
        /// same text HandlePreloadCompleted checks when it decides whether to replace the title.
        /// </summary>
        private void EnqueueVideo(string normalized)
        {
            QueuedVideo item = new QueuedVideo
            {
                Id = ++_nextQueueItemId,
                Url = normalized,
                Title = "제목을 불러오는 중...",
                PreloadStatus = "미리 받기 대기"
            };

            _queue.Add(item);
            Logger.LogInfo($"Queued video. queueCount={_queue.Count}, id={item.Id}, url={normalized}");
            TryStartNextPreload();
        }

        /// <summary>
        /// Starts at most one background preload at a time. It returns while a preload task runs or
        /// while the main download is busy. Otherwise it takes the first item in queue order that
        /// is not removed, not ready, not started and not marked failed.
        /// </summary>
        private void TryStartNextPreload()
        {
            if (_preloadWorkerRunning || _busy)
            {
                return;
            }

            // Failed items are matched by their failure status text, so they are never retried
            // here; PlayNextQueuedOrFinish drops them when they reach the head.
            QueuedVideo nextItem = _queue.FirstOrDefault(q => !q.Removed && !q.Ready && !q.PreloadStarted && q.PreloadStatus != "미리 받기 실패");
            if (nextItem == null)
            {
                return;
            }

            // The started and running flags are set on the main thread before Task.Run, so another
            // call made before the task begins cannot pick this item or start a second worker.
            nextItem.PreloadStarted = true;
            nextItem.PreloadStatus = "미리 받는 중...";
            _preloadWorkerRunning = true;
            int itemId = nextItem.Id;

            Logger.LogInfo($"Queue preload started. id={nextItem.Id}, url={nextItem.Url}");

            // The task only calls the pipeline; every change to the item or plugin state is posted
            // back to the main thread.
            Task.Run(() =>
            {
                try
                {
                    PipelineResult result = _pipeline.PreloadForQueue(
                        nextItem.Url,
                        _tvResolution.Value,
                        itemId,
                        progress =>
                        {
                            _mainThreadActions.Enqueue(() =>
                            {
                                // Progress messages that arrive after the item was removed are
                                // dropped.
                                if (!nextItem.Removed)
                                {
                                    nextItem.PreloadStatus = progress;
                                }
                            });
                        });

                    _mainThreadActions.Enqueue(() => HandlePreloadCompleted(nextItem, result));
                }
                catch (Exception ex)
                {
                    // An exception becomes a failed result, so the same completion path still
                    // clears _preloadWorkerRunning and the queue does not stall.
                    _mainThreadActions.Enqueue(() => HandlePreloadCompleted(nextItem, PipelineResult.Fail("오류: " + ex.Message)));
                }
            });
        }

        /// <summary>
        /// Runs on the main thread after a preload task. It clears the running flag first so any
        /// TryStartNextPreload call below can start the next item. It then discards results for
        /// removed items, records success or failure, and settles the markers that point at this
        /// item.
        /// </summary>
        private void HandlePreloadCompleted(QueuedVideo item, PipelineResult result)
        {
            _preloadWorkerRunning = false;

            // Both the flag and list membership are checked. A successful output for an item that
            // is gone would never be played, so its file is deleted.
            if (item.Removed || !_queue.Any(q => q.Id == item.Id))
            {
                if (result.Ok)
                {
                    _pipeline.DeleteCachedFile(result.OutputPath);
                }

                TryStartNextPreload();
                return;
            }

            if (result.Ok)
            {
                item.Ready = true;
                item.CachedPath = result.OutputPath;
                item.PreloadStatus = "준비 완료";
                item.PreloadError = string.Empty;

                // A title from the pipeline wins. Otherwise the loading placeholder is replaced
                // with a generic name, but a title already set is kept.
                if (!string.IsNullOrWhiteSpace(result.Title))
                {
                    item.Title = result.Title;
                }
                else if (string.IsNullOrWhiteSpace(item.Title) || item.Title == "제목을 불러오는 중...")
                {
                    item.Title = "YouTube 영상";
                }

                Logger.LogInfo($"Queue preload ready. id={item.Id}, title={item.Title}, file={item.CachedPath}");
            }
            else
            {
                item.Ready = false;
                item.PreloadStatus = "미리 받기 실패";
                item.PreloadError = result.Message;

                // On failure only the placeholder is overwritten, so a known title stays visible
                // next to the failed status.
                if (string.IsNullOrWhiteSpace(item.Title) || item.Title == "제목을 불러오는 중...")
                {
                    item.Title = "미리 받기 실패";
                }

                Logger.LogError($"Queue preload failed. id={item.Id}: {result.Message}");
            }

            // The markers are read and then cleared, so each pending switch runs at most once for
            // this item.
            bool waitingForThisItem = _waitingForNextReadyId == item.Id;
            bool skippingToThisItem = _skipWhenReadyId == item.Id;

            if (waitingForThisItem) _waitingForNextReadyId = -1;
            if (skippingToThisItem) _skipWhenReadyId = -1;

            // A failed item that was a switch target leaves the queue at once. In the waiting case
            // the old track has already ended, so the next entry is tried. In the skip case
            // SkipToNext retries with the new head if one remains.
            if (!result.Ok && (waitingForThisItem || skippingToThisItem))
            {
                _queue.Remove(item);

                if (waitingForThisItem)
                {
                    _status = "다음 영상 미리 받기에 실패하여 다음 대기열을 확인합니다.";
                    PlayNextQueuedOrFinish();
                }
                else
                {
                    _status = "다음 영상 미리 받기에 실패했습니다. 현재 영상은 계속 재생됩니다.";
                    if (_queue.Count > 0)
                    {
                        SkipToNext();
                    }
                }

                TryStartNextPreload();
                return;
            }

            // The skip target is ready, so the still-playing track is torn down. With
            // preserveCurrentFile true its file stays on disk and only _currentLocalPath is
            // cleared. Then the queue head is played.
            if (result.Ok && skippingToThisItem)
            {
                ArchiveCurrentTrackForHistory();
                StopCurrentMediaForTransition(preserveCurrentFile: true);
                _currentUrl = string.Empty;
                _currentTitle = string.Empty;
                _mediaReady = false;
                _loggedFirstFrame = false;
                PlayNextQueuedOrFinish();
                return;
            }

            // In the waiting case HandleVideoFinished already tore down the old track, so the
            // ready item can simply be played.
            if (result.Ok && waitingForThisItem)
            {
                PlayNextQueuedOrFinish();
                return;
            }

            // No marker named this item, so preloading just moves on to the next unprepared entry.
            TryStartNextPreload();
        }

        /// <summary>
        /// Downloads a link as the current video rather than as a queue item, and queues it instead
        /// if another main download is running. _loadToken is incremented for each call, and every
        /// callback compares it with its captured token. For example, if this call took token 5 and
        /// the value is now 6, its progress and completion callbacks return without touching _busy
        /// or the status.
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
            int token = ++_loadToken;
            _status = "1/4 YouTube 영상 스트림 받는 중...";
            // The window is closed only when the caller asks for it and it is open.
            if (closeWindow && _showWindow) CloseWindow();

            Task.Run(() =>
            {
                try
                {
                    var result = _pipeline.DownloadAndConvert(normalized, _tvResolution.Value, progress =>
                    {
                        // Progress is posted to the main thread and shown only while this load is
                        // still the current one.
                        _mainThreadActions.Enqueue(() =>
                        {
                            if (token == _loadToken)
                            {
                                _status = progress;
                            }
                        });
                    });

                    _mainThreadActions.Enqueue(() =>
                    {
                        if (token != _loadToken)
                        {
                            return;
                        }

                        // _busy is cleared before any branch so the PlayNextQueuedOrFinish and
                        // TryStartNextPreload calls below are not blocked by it.
                        _busy = false;

                        if (!result.Ok)
                        {
                            _status = result.Message;
                            Logger.LogError(result.Message);

                            // In remote-authority mode a failure is reported over the network and
                            // a pending remote current is applied, instead of advancing the local
                            // queue.
                            if (UseRemoteNetworkAuthority)
                            {
                                NotifyNetworkCurrentDownloadFailed(normalized);
                                _currentUrl = string.Empty;
                                _currentTitle = string.Empty;
                                TryApplyPendingRemoteCurrent();
                                return;
                            }
                            else
                            {
                                _currentUrl = string.Empty;
                                _currentTitle = string.Empty;
                            }

                            // In local mode the failed download is replaced by the queue head, or
                            // by the loop or end path when the queue is empty.
                            PlayNextQueuedOrFinish();
                            return;
                        }

                        // In remote-authority mode the current video may have changed during the
                        // download; if a different one is pending, this file is deleted and the
                        // pending one is applied.
                        if (UseRemoteNetworkAuthority && HasDifferentPendingRemoteCurrent(normalized))
                        {
                            _pipeline.DeleteCachedFile(result.OutputPath);
                            _currentUrl = string.Empty;
                            _currentTitle = string.Empty;
                            TryApplyPendingRemoteCurrent();
                            return;
                        }

                        _currentTitle = string.IsNullOrWhiteSpace(result.Title) ? "YouTube 영상" : result.Title;
                        _status = _queue.Count > 0
                            ? $"영상 준비가 완료되었습니다. 켜져 있는 장치에서 재생합니다. (다음 {_queue.Count}개는 미리 받는 중)"
                            : "영상 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다.";
                        // Preloading starts only after playback has been set up, and it can
                        // proceed now because _busy is false.
                        PlayLocalFile(result.OutputPath);
                        TryStartNextPreload();
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions use the same token guard, so a superseded load cannot clear state
                    // that belongs to a newer one.
                    _mainThreadActions.Enqueue(() =>
                    {
                        if (token != _loadToken)
                        {
                            return;
                        }

                        _busy = false;
                        _currentUrl = string.Empty;
                        _currentTitle = string.Empty;
                        _status = "오류: " + ex.Message;
                        Logger.LogError(ex);
                        if (UseRemoteNetworkAuthority)
                        {
                            NotifyNetworkCurrentDownloadFailed(normalized);
                            TryApplyPendingRemoteCurrent();
                            return;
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
        /// Works on the queue head in a loop. Removed and failed entries are dropped and the loop
        /// continues. A ready entry whose file still exists is played at once. An entry still
        /// preloading becomes the wait target and ends the loop. When the loop empties the queue,
        /// the last track is looped.
        /// </summary>
        private void PlayNextQueuedOrFinish()
        {
            // Prefer an already prepared queue item. This is what removes the long wait
            // between songs after a preload finished in the background.
            while (_queue.Count > 0)
            {
                QueuedVideo next = _queue[0];

                if (next.Removed)
                {
                    _queue.RemoveAt(0);
                    continue;
                }

                // All three checks must hold: ready, a cached path, and a file that still exists
                // on disk.
                if (next.Ready && !string.IsNullOrWhiteSpace(next.CachedPath) && File.Exists(next.CachedPath))
                {
                    _queue.RemoveAt(0);
                    // Both markers are cleared because the head they might name is now the playing
                    // track.
                    _waitingForNextReadyId = -1;
                    _skipWhenReadyId = -1;

                    _currentUrl = next.Url;
                    _currentTitle = string.IsNullOrWhiteSpace(next.Title) ? "YouTube 영상" : next.Title;
                    _status = _queue.Count > 0
                        ? $"미리 받아둔 다음 영상 바로 재생! (이후 {_queue.Count}개 대기)"
                        : "미리 받아둔 다음 영상 바로 재생!";

                    Logger.LogInfo($"Playing preloaded queue item instantly. remaining={_queue.Count}, title={next.Title}, file={next.CachedPath}");
                    PlayLocalFile(next.CachedPath);
                    // The next unprepared item starts preloading in the background while this one
                    // plays.
                    TryStartNextPreload();
                    return;
                }

                // Failed entries are logged and discarded, and the loop checks the entry behind
                // them.
                if (next.PreloadStatus == "미리 받기 실패")
                {
                    Logger.LogWarning($"Skipping failed preloaded queue item. id={next.Id}, error={next.PreloadError}");
                    _queue.RemoveAt(0);
                    continue;
                }

                // The item has not finished preloading yet. Keep the current player running,
                // then start it as soon as the background preload completes.
                _waitingForNextReadyId = next.Id;
                _status = $"다음 영상 미리 받기 마무리 중... ({next.PreloadStatus})";
                // This starts the head's preload if no worker is running; when it finishes,
                // HandlePreloadCompleted sees the wait marker and plays it.
                TryStartNextPreload();
                return;
            }

            // An empty queue no longer returns to the idle screen. The just-finished
            // Video Player track is repeated until the server host plays the next track.
            RestartCurrentVideoLoop();
        }

        /// <summary>
        /// Does nothing unless this plugin owns playback. With an empty queue the finished track is
        /// looped. Otherwise the current media is torn down but its file is kept, and the queue
        /// head is played or waited for.
        /// </summary>
        private void HandleVideoFinished()
        {
            if (!_ownsPlayback)
            {
                return;
            }

            Logger.LogInfo($"Video finished. queueCount={_queue.Count}");

            if (_queue.Count == 0)
            {
                RestartCurrentVideoLoop();
                return;
            }

            // Clear the video surface promptly, but keep loading the next item while the
            // current audio/video track either finishes or is manually skipped.
            ArchiveCurrentTrackForHistory();
            // ArchiveCurrentTrackForHistory runs while the fields below still describe the
            // finished track. preserveCurrentFile true clears _currentLocalPath without deleting
            // the file.
            StopCurrentMediaForTransition(preserveCurrentFile: true);
            _mediaReady = false;
            _loggedFirstFrame = false;
            _currentUrl = string.Empty;
            _currentTitle = string.Empty;
            PlayNextQueuedOrFinish();
        }

        /// <summary>
        /// Repeats the most recently prepared media file when the server queue is empty.
        /// The audio clip, TV player, boombox, and cruiser are restarted together from second
        /// zero so the transition back into caching/playback remains synchronized.
        /// </summary>
        private void RestartCurrentVideoLoop()
        {
            // Looping needs ownership, prepared media and a known file. After a transition has
            // cleared _mediaReady and _currentLocalPath, for example a skip whose queue turned out
            // empty, this check fails and the session ends instead.
            if (!_ownsPlayback || !_mediaReady || string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                EndQueueSession("반복 재생할 마지막 영상을 찾지 못해서 LethalTubeTV 대기 화면으로 돌아왔어.");
                return;
            }

            try
            {
                if (_customAudio != null)
                {
                    _customAudio.Stop();
                }

                // The TV player is paused and rewound. time is written only when canSetTime allows
                // it, while frame is set to 0 either way.
                if (_customPlayer != null)
                {
                    _customPlayer.Pause();
                    if (_customPlayer.canSetTime)
                    {
                        _customPlayer.time = 0d;
                    }
                    _customPlayer.frame = 0L;
                }

                _loggedFirstFrame = false;

                // Every synced boombox and cruiser with a loaded clip is paused and rewound to 0;
                // an exception on one device is swallowed so the others still rewind.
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
                    catch
                    {
                    }
                }

                // Resetting the shared clock to 0 gives the TV, the clip and every device the same
                // restart point.
                ResetSharedPlaybackClock(0d);
                _status = "대기열 없음 · 마지막 영상 반복 재생 중";
                Logger.LogInfo($"Queue empty; shared timeline reset for loop. title={_currentTitle}, file={_currentLocalPath}");

                // When the TV is off, its screen material is set to the off state.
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
        /// A network skip request takes precedence. Locally, skipping is refused while the first
        /// download is busy or the queue is empty. A ready head is switched to at once. Otherwise
        /// the head becomes the skip target and the current track keeps playing until
        /// HandlePreloadCompleted switches.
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

            QueuedVideo next = _queue[0];

            if (next.Ready && !string.IsNullOrWhiteSpace(next.CachedPath) && File.Exists(next.CachedPath))
            {
                // The same teardown as HandleVideoFinished: archive first, keep the file, then
                // clear the current fields so PlayNextQueuedOrFinish starts clean.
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

            // Requirement: if the next video has not finished preloading yet, do not show the
            // next download/progress state. Keep the current video playing and switch at 100%.
            _skipWhenReadyId = next.Id;
            _status = "다음 영상을 미리 받는 중입니다. 준비되는 즉시 자동으로 넘어갑니다. (" + next.PreloadStatus + ")";
            // The head starts preloading now if no worker is busy; otherwise it begins after the
            // running preload completes.
            TryStartNextPreload();
        }

        /// <summary>
        /// The clock is reset and synced devices are stopped before the TV audio and video stop,
        /// and stop errors are ignored. preserveCurrentFile false deletes the cached file; true
        /// only forgets its path and leaves the file on disk.
        /// </summary>
        private void StopCurrentMediaForTransition(bool preserveCurrentFile = false)
        {
            ResetSharedPlaybackClock(0d);
            StopSyncedDevicesForTrackTransition();

            try
            {
                if (_customAudio != null) _customAudio.Stop();
                if (_customPlayer != null) _customPlayer.Stop();
            }
            catch
            {
            }

            if (!preserveCurrentFile)
            {
                DeleteCurrentCachedFile();
            }
            else
            {
                _currentLocalPath = string.Empty;
            }
        }

        /// <summary>
        /// Does nothing without a path. The path is cleared after deleting so a second call is a
        /// no-op.
        /// </summary>
        private void DeleteCurrentCachedFile()
        {
            if (!string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                _pipeline.DeleteCachedFile(_currentLocalPath);
                _currentLocalPath = string.Empty;
            }
        }

        /// <summary>
        /// Tears down to the idle screen. It reattaches synced devices, clears ownership, current
        /// fields and both markers, drops the synced audio clip and the current file, clears the
        /// player URL, and then restores the TV screen and logo. The queue list itself is not
        /// modified here, and cleanup errors are logged at debug level while the status is still
        /// set.
        /// </summary>
        private void EndQueueSession(string status)
        {
            RestoreAllSyncedDevices(true);
            _ownsPlayback = false;
            _mediaReady = false;
            _currentUrl = string.Empty;
            _currentTitle = string.Empty;
            _waitingForNextReadyId = -1;
            _skipWhenReadyId = -1;

            ResetSharedPlaybackClock(0d);

            try
            {
                _syncedAudioClipLoadToken++;
                _syncedAudioClipLoading = false;
                if (_syncedAudioClip != null)
                {
                    // The clip is detached from the TV audio source only when it is the assigned
                    // clip, and this happens before the clip is destroyed.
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

                if (_customAudio != null)
                {
                    _customAudio.Stop();
                }

                // On the TV the vanilla player is isolated and muted again, the screen material is
                // set to match the TV power state, and the idle flag is reset so the logo is
                // redrawn when the TV is on.
                if (_tv != null)
                {
                    EnsureCustomPlayer();
                    IsolateVanillaVideoPlayer();
                    SuppressVanillaTvAudio();
                    _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { _tv.tvOn });
                    _idleLogoApplied = false;
                    if (_tv.tvOn)
                    {
                        ShowIdleLogo(true);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Queue session cleanup warning: " + ex.Message);
            }

            _status = status;
        }

        /// <summary>
        /// Starts a new track from a local file. Ownership is taken first, synced devices, the
        /// audio clip and the clock are reset, and the audio clip load begins before any TV lookup.
        /// A missing TV or player leaves audio-only playback. Otherwise the custom VideoPlayer is
        /// reconfigured for the file and prepared.
        /// </summary>
        private void PlayLocalFile(string filePath)
        {
            try
            {
                _ownsPlayback = true;
                StopSyncedDevicesForTrackTransition();
                ResetSyncedAudioClipForNewTrack();
                ResetSharedPlaybackClock(0d);
                _currentLocalPath = filePath;
                // _mediaReady stays false here; this method never sets it to true.
                _mediaReady = false;
                _loggedFirstFrame = false;
                DiscoverSyncedDevices();
                // Because the audio load starts before the TV checks, the early returns below
                // still leave boombox and cruiser audio loading.
                BeginLoadSyncedAudioClip(filePath);

                if (_tv == null)
                {
                    _tv = FindTvIncludingInactive();
                }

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
                // Each track resets the player: URL source, output into a render texture, no audio
                // output of its own, and a free-running time reference.
                _customPlayer.Stop();
                _customPlayer.clip = null;
                _customPlayer.source = VideoSource.Url;
                _customPlayer.renderMode = VideoRenderMode.RenderTexture;
                _customPlayer.playOnAwake = false;
                // First-frame image is required before the main TV is rendered, while
                // audio/timing is deliberately decoupled from that visual readiness.
                _customPlayer.waitForFirstFrame = true;
                _customPlayer.skipOnDrop = true;
                _customPlayer.isLooping = false;
                _customPlayer.audioOutputMode = VideoAudioOutputMode.None;
                _customPlayer.timeReference = VideoTimeReference.Freerun;

                // IsolateVanillaVideoPlayer moves the game player's target to the sink, so from
                // the second track on _originalPlayer.targetTexture is the sink and
                // _tvScreenTargetTexture must supply the real screen texture.
                if (_originalPlayer != null && _originalPlayer.targetTexture != null)
                {
                    // Keep the game's existing RenderTexture/material path unchanged.
                    _customPlayer.targetTexture = _tvScreenTargetTexture ?? _originalPlayer.targetTexture;
                }

                // Isolation runs after the target is assigned, so on the first call the real
                // screen texture is read before it is replaced by the sink.
                IsolateVanillaVideoPlayer();

                _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { _tv.tvOn });

                _customPlayer.url = new Uri(filePath).AbsoluteUri;
                _status = "영상/오디오 재생 준비 중입니다...";

                Logger.LogInfo("Preparing local video: " + filePath);
                Logger.LogInfo("Custom player target texture: " + DescribeTargetTexture(_customPlayer.targetTexture));
                Logger.LogInfo("TV audio source: " + (_tvAudio != null ? _tvAudio.name : "NULL"));

                // Prepare returns before the video is ready, so _mediaReady is still false when
                // this method exits.
                _customPlayer.Prepare();
            }
            catch (Exception ex)
            {
                // An exception here leaves the audio clip load that already started running, so
                // audio-only playback can continue.
                _status = "TV 영상 준비에 실패했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다.";
                Logger.LogError("TV preparation failed; keeping audio-only playback alive: " + ex);
            }
        }

        /// <summary>
        /// Sends the game's own TV player into a 16x16 private texture and mutes it while keeping
        /// the component enabled. The first call saves its enabled state, target and audio mode for
        /// RestoreVanillaVideoPlayer and takes the real screen texture from the saved target.
        /// </summary>
        private void IsolateVanillaVideoPlayer()
        {
            if (_originalPlayer == null || _originalPlayer == _customPlayer) return;

            try
            {
                if (!_originalVideoStateCaptured)
                {
                    _originalVideoEnabledBefore = _originalPlayer.enabled;
                    _originalVideoTargetBefore = _originalPlayer.targetTexture;
                    _originalVideoAudioModeBefore = _originalPlayer.audioOutputMode;
                    _tvScreenTargetTexture = _originalVideoTargetBefore;
                    _originalVideoStateCaptured = true;
                }
                else if (_tvScreenTargetTexture == null && _originalVideoTargetBefore != null)
                {
                    _tvScreenTargetTexture = _originalVideoTargetBefore;
                }

                // The sink is created once, hidden and never saved with the scene, and it is
                // reused until RestoreVanillaVideoPlayer destroys it.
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

                // Stop/redirect the native clip without disabling the component. Some
                // clients and TV states keep VideoPlayer disabled, which prevents the
                // vanilla path from preparing and silently falls back to idle video.
                if (_originalPlayer.isPlaying)
                {
                    _originalPlayer.Stop();
                }

                if (!_originalPlayer.enabled)
                {
                    _originalPlayer.enabled = true;
                }

                // Each property is written only when it differs from the wanted value.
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
        /// Loads the embedded logo once and caches it. It returns null on a missing resource, a
        /// decode failure or an exception, and a null result is not cached, so later calls try
        /// again.
        /// </summary>
        private Texture2D GetIdleLogoTexture()
        {
            if (_idleLogoTexture != null)
            {
                return _idleLogoTexture;
            }

            const string resourceName = "LethalTubeTV.idle_logo.png";
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.LogWarning("Embedded LethalTubeTV logo resource was not found.");
                        return null;
                    }

                    // The checked cast throws for streams larger than int.MaxValue, and that
                    // exception is caught below. Read can return fewer bytes than asked for, so
                    // the loop continues until the buffer is full or the stream ends.
                    byte[] bytes = new byte[checked((int)stream.Length)];
                    int offset = 0;
                    while (offset < bytes.Length)
                    {
                        int read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read <= 0) break;
                        offset += read;
                    }

                    // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded
                    // image.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "LethalTubeTV.IdleLogo",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };

                    // A texture that failed to decode is destroyed so it is not leaked.
                    if (!ImageConversion.LoadImage(texture, bytes, false))
                    {
                        UnityEngine.Object.Destroy(texture);
                        Logger.LogWarning("Failed to decode embedded LethalTubeTV logo.");
                        return null;
                    }

                    _idleLogoTexture = texture;
                    Logger.LogInfo($"Loaded embedded LethalTubeTV idle logo. size={texture.width}x{texture.height}");
                    return _idleLogoTexture;
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to load LethalTubeTV idle logo: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Draws only when a TV exists, is switched on and has a screen texture, and only once
        /// unless force is set. Without a logo the screen is cleared to black.
        /// </summary>
        private void ShowIdleLogo(bool force = false)
        {
            if (_tv == null || !_tv.tvOn || _tvScreenTargetTexture == null || (_idleLogoApplied && !force))
            {
                return;
            }

            try
            {
                Texture2D logo = GetIdleLogoTexture();
                if (logo == null)
                {
                    // The active RenderTexture is saved and restored so GL.Clear affects only the
                    // TV screen.
                    RenderTexture previous = RenderTexture.active;
                    RenderTexture.active = _tvScreenTargetTexture;
                    GL.Clear(true, true, Color.black);
                    RenderTexture.active = previous;
                }
                else
                {
                    // Blit maps each screen UV to source UV times scale plus offset. The logo
                    // region from 0.27 to 0.73 across and 0.18 to 0.82 up, centred on 0.5, is
                    // stretched over the whole screen.
                    float offsetX = 0.27f;
                    float offsetY = 0.18f;
                    Graphics.Blit(
                        logo,
                        _tvScreenTargetTexture,
                        new Vector2(0.46f, 0.64f),
                        new Vector2(offsetX, offsetY)
                    );
                }
                // The flag is set only after a successful draw, so an exception leaves it false
                // and a later call tries again.
                _idleLogoApplied = true;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("TV idle logo render warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Puts back the saved player state only if a capture happened. The sink is released and
        /// destroyed either way, and the capture flag is reset so the next isolation saves the
        /// state again. _tvScreenTargetTexture is not cleared here.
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
        /// Activates the player's GameObject and component and returns whether both are active in
        /// the hierarchy; an inactive parent still makes it return false even after SetActive.
        /// </summary>
        private bool EnsureCustomVideoPlayerActive()
        {
            if (_customPlayer == null)
            {
                return false;
            }

            try
            {
                GameObject player = _customPlayer.gameObject;
                if (player == null)
                {
                    return false;
                }

                if (!player.activeSelf)
                {
                    player.SetActive(true);
                }

                if (!_customPlayer.enabled)
                {
                    _customPlayer.enabled = true;
                }

                return player.activeInHierarchy && _customPlayer.isActiveAndEnabled;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("TV VideoPlayer activation warning: " + ex.Message);
                return false;
            }
        }
    }
}
