/*
 * Manages a playlist of YouTube videos for in-game playback. An IMGUI panel draws the current
 * track, the played history and the pending queue. Each button goes through a Request method that
 * first offers the action to a network send and otherwise applies it locally, then calls
 * BroadcastAuthoritativeSnapshot. Queued items are downloaded and converted one at a time on a
 * background Task, and the workers post their progress and results back as actions on
 * _mainThreadActions. Two ids, _waitingForNextReadyId and _skipWhenReadyId, record which queued
 * item playback is waiting on; finished or skipped tracks are archived into _history for replay,
 * and an empty queue loops the last video.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Places the panel to the right of _windowRect and at the same height. Clicks are only
        /// recorded as ids while the rows are laid out, and they are acted on after EndScrollView.
        /// This keeps _queue and the history list from changing while they are being iterated, and
        /// it keeps the scroll view properly closed.
        /// </summary>
        private void DrawQueuePanel()
        {
            const float gap = 12f;
            float panelX = _windowRect.xMax + gap;
            // Example: if _windowRect.xMax is 600 on a 1280-wide screen, panelX is 612 and
            // availableWidth is 658, so the width is capped at 430. If xMax were 620 on a 900-wide
            // screen, availableWidth would be 258, below the 270 minimum, and no panel is drawn at
            // all.
            float availableWidth = Screen.width - panelX - 10f;
            float panelW = Mathf.Min(430f, availableWidth);
            if (panelW < 270f)
            {
                return;
            }

            Rect panel = new Rect(panelX, _windowRect.y, panelW, _windowRect.height);
            GUI.Box(panel, GUIContent.none, _panelStyle);

            // The now-playing row is counted as soon as any of these is set, including while the
            // first download is still running and no title has arrived yet.
            bool hasCurrentVideo = !string.IsNullOrWhiteSpace(_currentUrl) || _ownsPlayback || _mediaReady || _busy;
            // History entries with the same URL as the current track are hidden so the playing
            // video is not listed twice, and entries flagged Removed are skipped.
            List<QueuedVideo> activeHistory = _history.Where(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal)).ToList();
            int totalItems = (hasCurrentVideo ? 1 : 0) + activeHistory.Count + _queue.Count;
            GUI.Label(new Rect(panel.x + 18f, panel.y + 16f, panel.width - 150f, 26f), L("재생 목록", "PLAYLIST") + string.Format("  ·  {0}", totalItems), _titleStyle);

            // Shuffling needs at least two items to reorder across the queue and the reusable
            // history. It stays disabled while either pending id is set, because those ids point
            // at a specific queued item that playback is waiting on.
            bool canShuffle = _queue.Count + activeHistory.Count > 1 && _waitingForNextReadyId < 0 && _skipWhenReadyId < 0;
            GUI.enabled = canShuffle;
            if (GUI.Button(new Rect(panel.xMax - 118f, panel.y + 12f, 100f, 32f), L("셔플", "SHUFFLE"), _buttonStyle))
            {
                RequestShuffleQueue();
            }
            // Re-enables GUI so the controls drawn after the shuffle button are not greyed out.
            GUI.enabled = true;

            if (totalItems == 0)
            {
                GUI.Label(new Rect(panel.x + 18f, panel.y + 60f, panel.width - 36f, 58f), L("재생 목록이 비어 있습니다.", "Your playlist is empty."), _statusStyle);
                return;
            }

            Rect listRect = new Rect(panel.x + 14f, panel.y + 54f, panel.width - 28f, panel.height - 70f);
            const float itemHeight = 64f;
            const float itemGap = 8f;
            float viewWidth = listRect.width - 18f;
            // The content is never shorter than the visible list. Each row takes 72 px, so 5 items
            // need 360 px, and anything taller scrolls.
            float contentHeight = Mathf.Max(listRect.height, totalItems * (itemHeight + itemGap));
            const float deleteButtonWidth = 52f;
            const float deleteButtonGap = 6f;
            // A value of -1 means no button was clicked for that action during this draw.
            int removeQueueId = -1;
            int removeHistoryId = -1;
            int replayHistoryId = -1;

            _queueScroll = GUI.BeginScrollView(listRect, _queueScroll, new Rect(0f, 0f, viewWidth, contentHeight));

            int row = 0;
            if (hasCurrentVideo)
            {
                string currentTitle = string.IsNullOrWhiteSpace(_currentTitle) ? L("제목을 불러오는 중...", "Loading title...") : _currentTitle;
                float currentY = row * (itemHeight + itemGap);
                GUI.Label(new Rect(0f, currentY, viewWidth, itemHeight), "▶  " + L("재생 중", "NOW PLAYING") + "\n    " + currentTitle, _playingQueueItemStyle);
                row++;
            }

            foreach (QueuedVideo history in activeHistory)
            {
                float historyY = row * (itemHeight + itemGap);
                string historyTitle = string.IsNullOrWhiteSpace(history.Title) ? "YouTube" : history.Title;
                // Two 52 px buttons plus two 6 px gaps reserve 116 px. The title gets whatever is
                // left, but never less than 120 px even in a narrow panel.
                float buttonsW = deleteButtonWidth * 2f + deleteButtonGap * 2f;
                float titleW = Mathf.Max(120f, viewWidth - buttonsW);
                GUI.Label(new Rect(0f, historyY, titleW, itemHeight), "✓  " + historyTitle + "\n    [" + L("재생 완료", "PLAYED") + "]", _queueItemStyle);
                if (GUI.Button(new Rect(titleW + deleteButtonGap, historyY + 8f, deleteButtonWidth, itemHeight - 16f), L("재생", "PLAY"), _buttonStyle))
                {
                    replayHistoryId = history.Id;
                }
                if (GUI.Button(new Rect(titleW + deleteButtonGap * 2f + deleteButtonWidth, historyY + 8f, deleteButtonWidth, itemHeight - 16f), L("삭제", "DEL"), _smallDangerButtonStyle))
                {
                    removeHistoryId = history.Id;
                }
                row++;
            }

            for (int i = 0; i < _queue.Count; i++)
            {
                QueuedVideo item = _queue[i];
                float y = row * (itemHeight + itemGap);
                string title = string.IsNullOrWhiteSpace(item.Title) ? L("제목을 불러오는 중...", "Loading title...") : item.Title;
                string localizedStatus = item.Ready ? L("준비 완료", "Ready") : LocalizeStatus(item.PreloadStatus);
                // Queue numbering starts at 1 for the first pending item, no matter how many
                // current or history rows are drawn above it.
                string prefix = (i + 1) + ".  ";
                string suffix = "\n    [" + LocalizeStatus(localizedStatus) + "]";
                // Pending rows carry only a delete button, so 58 px is reserved for it instead of
                // 116.
                float itemTextW = Mathf.Max(120f, viewWidth - deleteButtonWidth - deleteButtonGap);

                GUI.Label(new Rect(0f, y, itemTextW, itemHeight), prefix + title + suffix, _queueItemStyle);
                if (GUI.Button(new Rect(itemTextW + deleteButtonGap, y + 8f, deleteButtonWidth, itemHeight - 16f), L("삭제", "DEL"), _smallDangerButtonStyle))
                {
                    removeQueueId = item.Id;
                }
                row++;
            }

            GUI.EndScrollView();

            // These run only after the scroll view is closed, so changing the lists here cannot
            // affect the rows already drawn this frame.
            if (removeQueueId >= 0)
            {
                RequestRemoveQueuedVideo(removeQueueId);
            }
            if (removeHistoryId >= 0)
            {
                RequestRemoveHistoryVideo(removeHistoryId);
            }
            if (replayHistoryId >= 0)
            {
                RequestReplayHistoryVideo(replayHistoryId);
            }
        }

        /// <summary>
        /// If the network send takes the request, only the status changes here; the actual shuffle
        /// then happens elsewhere. Otherwise the eligibility count is checked again rather than
        /// trusting the button state, and the result is broadcast.
        /// </summary>
        private void RequestShuffleQueue()
        {
            if (TrySendNetworkShuffleRequest())
            {
                _status = "방장에게 전체 재생목록 셔플을 요청했습니다.";
                return;
            }

            // This uses the same filter as the panel and as ShuffleQueueLocal: history entries
            // that are not removed and are not the current URL.
            int reusableHistoryCount = _history.Count(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal));
            if ((_queue.Count + reusableHistoryCount) < 2)
            {
                _status = "셔플할 곡이 2개 이상 필요합니다.";
                return;
            }

            ShuffleQueueLocal();
            BroadcastAuthoritativeSnapshot();
        }

        /// <summary>
        /// Moves every reusable history entry back to the end of the queue and then shuffles the
        /// whole queue. Played tracks therefore come back as pending items, and the history list
        /// loses them.
        /// </summary>
        private void ShuffleQueueLocal()
        {
            List<QueuedVideo> playedItems = _history.Where(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal)).ToList();
            foreach (QueuedVideo played in playedItems)
            {
                _history.Remove(played);
                // Clears the Removed flag so the item is not dropped by PlayNextQueuedOrFinish or
                // skipped by TryStartNextPreload.
                played.Removed = false;

                // An item whose cached file still exists becomes immediately playable. Any other
                // item is reset to the untouched state that TryStartNextPreload looks for, so it
                // gets downloaded again.
                if (!string.IsNullOrWhiteSpace(played.CachedPath) && File.Exists(played.CachedPath))
                {
                    played.Ready = true;
                    played.PreloadStarted = true;
                    played.PreloadStatus = "준비 완료";
                    played.PreloadError = string.Empty;
                }
                else
                {
                    // 캐시 파일은 각 클라이언트에 남지 않을 수 있으므로,
                    // 실제 재생 직전에는 방장이 다시 download/convert를 수행한다.
                    played.CachedPath = string.Empty;
                    played.Ready = false;
                    played.PreloadStarted = false;
                    played.PreloadStatus = "미리 받기 대기";
                    played.PreloadError = string.Empty;
                }

                _queue.Add(played);
            }

            // With fewer than two items there is nothing to reorder. Restored items may still need
            // a preload, though, and the pending ids are left as they are.
            if (_queue.Count < 2)
            {
                TryStartNextPreload();
                return;
            }

            // Fisher–Yates shuffle. UnityEngine.Random.Range with ints excludes the upper bound,
            // so i+1 lets index i swap with itself. For 3 items, i=2 picks from 0..2 and then i=1
            // picks from 0..1.
            for (int i = _queue.Count - 1; i > 0; i--)
            {
                int swapIndex = UnityEngine.Random.Range(0, i + 1);
                QueuedVideo temp = _queue[i];
                _queue[i] = _queue[swapIndex];
                _queue[swapIndex] = temp;
            }

            // After reordering, the item a wait or skip was tied to may no longer be at the head,
            // so both pending ids are cleared.
            _waitingForNextReadyId = -1;
            _skipWhenReadyId = -1;
            TryStartNextPreload();
            _status = playedItems.Count > 0
                ? string.Format("재생 완료 {0}곡을 다시 포함해서 총 {1}곡을 섞었습니다.", playedItems.Count, _queue.Count)
                : string.Format("다음 {0}곡의 순서를 섞었습니다.", _queue.Count);
            Logger.LogInfo(string.Format("Shuffled full playlist. restoredHistory={0}, pending={1}", playedItems.Count, _queue.Count));
        }

        /// <summary>
        /// Sends the snapshot only when the local replay actually happened; a missing item or a
        /// busy download broadcasts nothing.
        /// </summary>
        private void RequestReplayHistoryVideo(int itemId)
        {
            if (TrySendNetworkReplayHistoryRequest(itemId))
            {
                _status = "방장에게 이전 곡 다시 재생을 요청했습니다.";
                return;
            }

            if (ReplayHistoryVideoLocal(itemId))
            {
                BroadcastAuthoritativeSnapshot();
            }
        }

        /// <summary>
        /// Returns false without changing anything when the id is not in the history or has been
        /// removed, or while a download is in progress.
        /// </summary>
        private bool ReplayHistoryVideoLocal(int itemId)
        {
            QueuedVideo item = _history.FirstOrDefault(h => h.Id == itemId && !h.Removed);
            if (item == null)
            {
                return false;
            }

            if (_busy)
            {
                _status = "현재 영상을 준비 중이라 잠시 후 다시 눌러줘.";
                return false;
            }

            // Archiving has to happen before the stop. StopCurrentMediaForTransition blanks
            // _currentLocalPath, and ArchiveCurrentTrackForHistory returns early without a local
            // path, so the reverse order would lose the outgoing track.
            ArchiveCurrentTrackForHistory();
            StopCurrentMediaForTransition(preserveCurrentFile: true);
            _mediaReady = false;
            _loggedFirstFrame = false;
            _currentUrl = item.Url;
            _currentTitle = string.IsNullOrWhiteSpace(item.Title) ? "YouTube 영상" : item.Title;

            // A replay with its cached file still on disk plays straight away. The item stays in
            // the history, so after replay it is hidden from the panel only by its URL matching
            // _currentUrl.
            if (!string.IsNullOrWhiteSpace(item.CachedPath) && File.Exists(item.CachedPath))
            {
                _status = "이전 곡 다시 재생: " + _currentTitle;
                PlayLocalFile(item.CachedPath);
            }
            else
            {
                // The url and title are copied to locals because the current fields are blanked
                // here. StartDownload sets them again, and passing the title shows it instead of
                // the loading placeholder.
                string url = item.Url;
                string title = _currentTitle;
                _currentUrl = string.Empty;
                _currentTitle = string.Empty;
                _status = "캐시가 없어 다시 준비하는 중...";
                StartDownload(url, closeWindow: false, knownTitle: title);
            }
            return true;
        }

        private void RequestRemoveHistoryVideo(int itemId)
        {
            if (TrySendNetworkRemoveHistoryRequest(itemId))
            {
                _status = "방장에게 재생 기록 삭제를 요청했습니다.";
                return;
            }

            if (RemoveHistoryVideoLocal(itemId))
            {
                BroadcastAuthoritativeSnapshot();
            }
        }

        /// <summary>
        /// Looks the entry up by id even if it is already flagged Removed. Returns false only when
        /// the id is not in the history at all.
        /// </summary>
        private bool RemoveHistoryVideoLocal(int itemId)
        {
            QueuedVideo item = _history.FirstOrDefault(h => h.Id == itemId);
            if (item == null)
            {
                return false;
            }

            item.Removed = true;
            _history.Remove(item);
            // The cached file is deleted unless it is the path currently loaded (compared
            // case-insensitively), so removing the entry for a replayed track does not delete the
            // file that is playing.
            if (!string.IsNullOrWhiteSpace(item.CachedPath) && !string.Equals(item.CachedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                _pipeline.DeleteCachedFile(item.CachedPath);
            }
            _status = "재생 기록에서 삭제했습니다: " + item.Title;
            return true;
        }

        /// <summary>
        /// Records the outgoing track so it can be replayed. It does nothing unless both a URL and
        /// a local file are set.
        /// </summary>
        private void ArchiveCurrentTrackForHistory()
        {
            if (string.IsNullOrWhiteSpace(_currentUrl) || string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                return;
            }

            // Reuses an existing entry for the same URL instead of adding a duplicate. That entry
            // gets the newer title and keeps its own cached path while that file still exists.
            QueuedVideo existing = _history.FirstOrDefault(h => !h.Removed && string.Equals(h.Url, _currentUrl, StringComparison.Ordinal));
            if (existing != null)
            {
                existing.Title = string.IsNullOrWhiteSpace(_currentTitle) ? existing.Title : _currentTitle;
                if (string.IsNullOrWhiteSpace(existing.CachedPath) || !File.Exists(existing.CachedPath))
                {
                    existing.CachedPath = _currentLocalPath;
                }
                existing.Ready = true;
                existing.PreloadStatus = "재생 완료";
                return;
            }

            // The id comes from the same counter as queued items, so the ids these methods create
            // for history entries and queued items never collide.
            _history.Add(new QueuedVideo
            {
                Id = ++_nextQueueItemId,
                Url = _currentUrl,
                Title = string.IsNullOrWhiteSpace(_currentTitle) ? "YouTube 영상" : _currentTitle,
                CachedPath = _currentLocalPath,
                Ready = true,
                PreloadStarted = true,
                PreloadStatus = "재생 완료"
            });
        }

        private void RequestRemoveQueuedVideo(int itemId)
        {
            if (TrySendNetworkRemoveQueueItemRequest(itemId))
            {
                _status = "방장에게 대기열 삭제를 요청했습니다.";
                return;
            }

            if (RemoveQueuedVideoLocal(itemId))
            {
                BroadcastAuthoritativeSnapshot();
            }
        }

        /// <summary>
        /// Captures whether playback was waiting on this item before removing it. The item is
        /// flagged Removed as well as taken out of the list, so a preload worker that still holds
        /// it discards its result.
        /// </summary>
        private bool RemoveQueuedVideoLocal(int itemId)
        {
            QueuedVideo item = _queue.FirstOrDefault(q => q.Id == itemId);
            if (item == null)
            {
                return false;
            }

            string title = string.IsNullOrWhiteSpace(item.Title) ? "YouTube 영상" : item.Title;
            bool waitingForRemoved = _waitingForNextReadyId == itemId;
            bool skippingForRemoved = _skipWhenReadyId == itemId;
            item.Removed = true;
            _queue.Remove(item);

            // Unlike history entries, a queue entry's file is deleted outright, because nothing
            // else points at it once the item is gone.
            if (!string.IsNullOrWhiteSpace(item.CachedPath))
            {
                _pipeline.DeleteCachedFile(item.CachedPath);
                item.CachedPath = string.Empty;
            }

            if (waitingForRemoved)
            {
                _waitingForNextReadyId = -1;
            }
            if (skippingForRemoved)
            {
                _skipWhenReadyId = -1;
            }

            Logger.LogInfo(string.Format("Removed queued video. id={0}, remaining={1}, title={2}, preloadStarted={3}, ready={4}",
                itemId,
                _queue.Count,
                title,
                item.PreloadStarted,
                item.Ready));

            _status = "대기열에서 삭제했습니다: " + title;

            // If playback was waiting on this item it moves on to the next one. If a skip was
            // pending it is retried against the new head of the queue. In any other case the next
            // preload is started.
            if (waitingForRemoved)
            {
                PlayNextQueuedOrFinish();
            }
            else if (skippingForRemoved)
            {
                if (_queue.Count > 0)
                {
                    SkipToNext();
                }
                else
                {
                    _status = "대기열에서 삭제했습니다: " + title + " · 다음 영상이 없습니다";
                }
            }
            else
            {
                // If this item was the one being preloaded, _preloadWorkerRunning is still set, so
                // this call returns at once. HandlePreloadCompleted later deletes the unused
                // output.
                TryStartNextPreload();
            }
            return true;
        }

        private void ClearQueueAndReturnToVanilla()
        {
            if (TrySendNetworkClearRequest())
            {
                _status = "방장에게 음악 종료 / 대기열 비우기를 요청했습니다.";
                return;
            }

            // The count is read before StopPlayback so the message can report how many queued
            // items were cleared.
            int removed = _queue.Count;
            Logger.LogInfo(string.Format("Queue clear requested; returning to LethalTubeTV idle screen. queued={0}, ownsPlayback={1}, mediaReady={2}, busy={3}",
                removed,
                _ownsPlayback,
                _mediaReady,
                _busy));
            StopPlayback();
            _status = removed > 0
                ? string.Format("대기열 {0}개를 비우고 LethalTubeTV 대기 화면으로 돌아왔어.", removed)
                : "YouTube 재생을 끝내고 LethalTubeTV 대기 화면으로 돌아왔어.";
        }

        /// <summary>
        /// The checks run in order: URL validity, tool setup still running, tool setup error, and a
        /// fresh tool check. Only then is the link forwarded over the network, queued behind
        /// current playback, or downloaded directly.
        /// </summary>
        private void SubmitUrl(string rawUrl)
        {
            string normalized;
            string error;
            if (!MediaPipeline.IsSupportedYouTubeUrl(rawUrl, out normalized, out error))
            {
                _status = error;
                return;
            }

            if (_toolSetupStarted && !_toolSetupFinished)
            {
                _status = "필수 도구를 자동으로 준비 중입니다. 잠시 기다려 주세요.";
                return;
            }

            if (_toolSetupFinished && !string.IsNullOrWhiteSpace(_toolSetupError))
            {
                _status = _toolSetupError;
                return;
            }

            ToolCheckResult tools = _pipeline.CheckTools();
            if (!tools.Ok)
            {
                _status = tools.Message;
                return;
            }

            if (TrySendNetworkAddRequest(normalized))
            {
                _url = string.Empty;
                _status = "방장에게 YouTube 링크를 보냈어. 동기화 대기 중...";
                return;
            }

            // Anything already playing or downloading means the link waits in the queue; only an
            // idle player starts a download right away.
            if (_busy || _ownsPlayback || _mediaReady)
            {
                EnqueueVideo(normalized);
                _url = string.Empty;
                _status = string.Format("대기열에 추가했습니다. 백그라운드에서 미리 받아두겠습니다. (대기 {0}개)", _queue.Count);
                return;
            }

            _url = string.Empty;
            StartDownload(normalized, closeWindow: false);
        }

        /// <summary>
        /// New items start unstarted and not ready, which is exactly what TryStartNextPreload
        /// selects, so a lone new item begins preloading at once.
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
            Logger.LogInfo(string.Format("Queued video. queueCount={0}, id={1}, url={2}", _queue.Count, item.Id, normalized));
            TryStartNextPreload();
        }

        /// <summary>
        /// Only one preload runs at a time, and none runs while the main download is busy. It picks
        /// the first item that is not removed, not ready, not started and not marked with the
        /// failed status, so a failed item is never retried here.
        /// </summary>
        private void TryStartNextPreload()
        {
            if (_preloadWorkerRunning || _busy)
            {
                return;
            }

            QueuedVideo item = _queue.FirstOrDefault(q => !q.Removed && !q.Ready && !q.PreloadStarted && q.PreloadStatus != "미리 받기 실패");
            if (item == null)
            {
                return;
            }

            // The item is marked as started before the worker launches, so a second call cannot
            // select the same item again.
            item.PreloadStarted = true;
            item.PreloadStatus = "미리 받는 중...";
            _preloadWorkerRunning = true;
            int itemId = item.Id;

            Logger.LogInfo(string.Format("Queue preload started. id={0}, url={1}", item.Id, item.Url));

            // The worker reads only the item's URL and the resolution setting. Every status change
            // is posted back to the main thread.
            Task.Run(() =>
            {
                string normalized = item.Url;
                PipelineResult result;
                try
                {
                    result = _pipeline.DownloadAndConvert(normalized, _tvResolution.Value, progress =>
                    {
                        // Each progress message becomes a main-thread action, so the queue row
                        // shows the live download stage.
                        _mainThreadActions.Enqueue(() => item.PreloadStatus = progress);
                    });
                }
                catch (Exception ex)
                {
                    // A thrown step becomes a failed result, so the completion handler still
                    // clears _preloadWorkerRunning.
                    result = PipelineResult.Fail("오류: " + ex.Message);
                }

                // Completion is always posted, whether the pipeline succeeded, failed or threw, so
                // _preloadWorkerRunning is always released.
                _mainThreadActions.Enqueue(() => HandlePreloadCompleted(item, result));
            });
        }

        /// <summary>
        /// Clears the worker flag first, so every branch below can start the next preload.
        /// </summary>
        private void HandlePreloadCompleted(QueuedVideo item, PipelineResult result)
        {
            _preloadWorkerRunning = false;

            bool stillQueued = _queue.Any(q => q.Id == item.Id);
            // The item was deleted during its download, so any produced file is deleted too, and
            // the queue moves on to the next candidate.
            if (item.Removed || !stillQueued)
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

                if (!string.IsNullOrWhiteSpace(result.Title))
                {
                    item.Title = result.Title;
                }
                else if (string.IsNullOrWhiteSpace(item.Title) || item.Title == "제목을 불러오는 중...")
                {
                    // Falls back to a generic title only when the item still has no title or still
                    // shows the loading placeholder; any title set earlier is kept.
                    item.Title = "YouTube 영상";
                }

                Logger.LogInfo(string.Format("Queue preload ready. id={0}, title={1}, file={2}", item.Id, item.Title, item.CachedPath));
            }
            else
            {
                item.Ready = false;
                item.PreloadStatus = "미리 받기 실패";
                item.PreloadError = result.Message;

                if (string.IsNullOrWhiteSpace(item.Title) || item.Title == "제목을 불러오는 중...")
                {
                    item.Title = "미리 받기 실패";
                }

                Logger.LogError(string.Format("Queue preload failed. id={0}: {1}", item.Id, result.Message));
            }

            // Both pending ids are read before being cleared, because the branches below depend on
            // which kind of wait this item satisfied.
            bool waitingForThis = _waitingForNextReadyId == item.Id;
            bool skippingForThis = _skipWhenReadyId == item.Id;

            if (waitingForThis)
            {
                _waitingForNextReadyId = -1;
            }
            if (skippingForThis)
            {
                _skipWhenReadyId = -1;
            }

            // A failed item that playback was waiting on is dropped from the queue. A wait then
            // advances to whatever is next, and a skip is retried against the new head, while the
            // current video keeps playing.
            if (!result.Ok && (waitingForThis || skippingForThis))
            {
                _queue.Remove(item);
                if (waitingForThis)
                {
                    _status = "다음 영상 미리 받기에 실패하여 다음 대기열을 확인합니다.";
                    PlayNextQueuedOrFinish();
                }
                else if (skippingForThis)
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

            // The skip the user asked for can now happen: the outgoing track is archived and its
            // file kept, and then PlayNextQueuedOrFinish plays the ready head.
            if (result.Ok && skippingForThis)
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

            // Here the previous video has already finished and been cleared, so playback simply
            // resumes with the queue.
            if (result.Ok && waitingForThis)
            {
                PlayNextQueuedOrFinish();
                return;
            }

            TryStartNextPreload();
        }

        /// <summary>
        /// Sets up the current track directly when nothing is being downloaded; a busy player gets
        /// the link queued instead. Each call takes a new _loadToken value, and every callback
        /// compares against it, so results from a download the token has since moved past are
        /// ignored.
        /// </summary>
        private void StartDownload(string normalized, bool closeWindow, string knownTitle = null)
        {
            if (_busy)
            {
                EnqueueVideo(normalized);
                _status = string.Format("대기열에 추가했습니다. 백그라운드에서 미리 받아두겠습니다. (대기 {0}개)", _queue.Count);
                return;
            }

            _busy = true;
            _currentUrl = normalized;
            _currentTitle = string.IsNullOrWhiteSpace(knownTitle) ? "제목을 불러오는 중..." : knownTitle;
            int token = ++_loadToken;
            _status = "1/4 YouTube 영상 스트림 받는 중...";
            if (closeWindow && _showWindow)
            {
                CloseWindow();
            }

            Task.Run(() =>
            {
                try
                {
                    PipelineResult result = _pipeline.DownloadAndConvert(normalized, _tvResolution.Value, progress =>
                    {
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

                        _busy = false;
                        if (!result.Ok)
                        {
                            _status = result.Message;
                            Logger.LogError(result.Message);
                            // Under remote authority, the failure is reported and any pending
                            // remote current video is applied, instead of advancing the local
                            // queue.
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

                        // If the authority has since picked a different video, this download is
                        // thrown away and its file deleted.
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
                            ? string.Format("영상 준비가 완료되었습니다. 켜져 있는 장치에서 재생합니다. (다음 {0}개는 미리 받는 중)", _queue.Count)
                            : "영상 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다.";
                        PlayLocalFile(result.OutputPath);
                        // Preloading was blocked while _busy was set, so it resumes now that the
                        // main download is done.
                        TryStartNextPreload();
                    });
                }
                catch (Exception e)
                {
                    // An exception in the pipeline or in setting up the callbacks clears the
                    // current track and falls back just like a failed result.
                    _mainThreadActions.Enqueue(() =>
                    {
                        if (token != _loadToken)
                        {
                            return;
                        }
                        _busy = false;
                        _currentUrl = string.Empty;
                        _currentTitle = string.Empty;
                        _status = "오류: " + e.Message;
                        Logger.LogError(e);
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
        /// Advances playback from the head of the queue. Removed items and items marked with the
        /// failed status are dropped in a loop. A ready item whose file exists plays immediately.
        /// Any other head becomes the item playback waits for, and HandlePreloadCompleted calls
        /// back here once its preload ends.
        /// </summary>
        private void PlayNextQueuedOrFinish()
        {
            while (_queue.Count > 0)
            {
                QueuedVideo item = _queue[0];

                if (item.Removed)
                {
                    _queue.RemoveAt(0);
                    continue;
                }

                // Ready is not enough on its own; the cached file must still be on disk.
                if (item.Ready && !string.IsNullOrWhiteSpace(item.CachedPath) && File.Exists(item.CachedPath))
                {
                    _queue.RemoveAt(0);
                    _waitingForNextReadyId = -1;
                    _skipWhenReadyId = -1;

                    _currentUrl = item.Url;
                    _currentTitle = string.IsNullOrWhiteSpace(item.Title) ? "YouTube 영상" : item.Title;
                    _status = _queue.Count > 0 ? string.Format("미리 받아둔 다음 영상 바로 재생! (이후 {0}개 대기)", _queue.Count) : "미리 받아둔 다음 영상 바로 재생!";

                    Logger.LogInfo(string.Format("Playing preloaded queue item instantly. remaining={0}, title={1}, file={2}", _queue.Count, item.Title, item.CachedPath));
                    PlayLocalFile(item.CachedPath);
                    TryStartNextPreload();
                    return;
                }

                if (item.PreloadStatus == "미리 받기 실패")
                {
                    Logger.LogWarning(string.Format("Skipping failed preloaded queue item. id={0}, error={1}", item.Id, item.PreloadError));
                    _queue.RemoveAt(0);
                    continue;
                }

                // Playback waits on the head item. TryStartNextPreload is called in case no
                // preload is running yet.
                _waitingForNextReadyId = item.Id;
                _status = "다음 영상 미리 받기 마무리 중... (" + item.PreloadStatus + ")";
                TryStartNextPreload();
                return;
            }

            // When the queue empties here after HandleVideoFinished or a skip, _mediaReady has
            // already been cleared. RestartCurrentVideoLoop then ends the session instead of
            // looping.
            RestartCurrentVideoLoop();
        }


        /// <summary>
        /// Only the instance with _ownsPlayback advances the queue. With nothing queued, the same
        /// video restarts instead of being archived.
        /// </summary>
        private void HandleVideoFinished()
        {
            if (!_ownsPlayback)
            {
                return;
            }

            Logger.LogInfo(string.Format("Video finished. queueCount={0}", _queue.Count));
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
        /// Loops the current file from the start. It requires playback ownership, ready media and a
        /// local path; without them, or if any step throws, the queue session ends.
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
                if (_customAudio != null)
                {
                    _customAudio.Stop();
                }

                if (_customPlayer != null)
                {
                    _customPlayer.Pause();
                    // Some sources cannot seek by time, so the time is only set when canSetTime
                    // allows it, and the frame is reset either way.
                    if (_customPlayer.canSetTime)
                    {
                        _customPlayer.time = 0;
                    }
                    _customPlayer.frame = 0;
                }

                _loggedFirstFrame = false;

                // The host restarts the same local file and broadcasts epoch 0 so remote
                // last-video loops also return to t=0 instead of drifting to the old track end time.
                foreach (SyncedAudioDevice audio in _boomboxSync.Values.Concat(_cruiserSync.Values))
                {
                    try
                    {
                        if (audio?.CustomAudio != null && audio.CustomAudio.clip != null)
                        {
                            audio.CustomAudio.Pause();
                            audio.CustomAudio.time = 0f;
                        }
                    }
                    catch
                    {
                    }
                }
                ResetSharedPlaybackClock(0.0);

                _status = "대기열 없음 · 마지막 영상 반복 재생 중";
                Logger.LogInfo("Queue empty; shared timeline reset for loop. title=" + _currentTitle + ", file=" + _currentLocalPath);

                // When the TV is off, the stored method is invoked with false on the TV after the
                // reset.
                if (_tv != null && !_tv.tvOn)
                {
                    _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { false });
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Failed to loop last video: " + e);
                EndQueueSession("마지막 영상 반복 재생에 실패해서 LethalTubeTV 대기 화면으로 돌아왔어.");
            }
        }

        /// <summary>
        /// If the network send takes the request, only the status changes here. Otherwise, with a
        /// ready head, the switch happens at once; with an unready head, the current video keeps
        /// playing and the switch is deferred until that item is ready.
        /// </summary>
        private void SkipToNext()
        {
            if (TrySendNetworkSkipRequest())
            {
                _status = "방장에게 다음 영상으로 넘기기를 요청했습니다.";
                return;
            }

            // A busy flag means the very first video is still downloading, and there is no current
            // track to archive yet.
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

            // 넘기려는 영상이 아직 준비되지 않았으면, 준비되는 즉시 자동 전환한다.
            // 준비되지 않은 영상을 타고 넘어가면 중간에 재생 시도하다가 끊기는 문제가 생긴다.
            _skipWhenReadyId = next.Id;
            _status = "다음 영상을 미리 받는 중입니다. 준비되는 즉시 자동으로 넘어갑니다. (" + next.PreloadStatus + ")";
            TryStartNextPreload();
        }

        /// <summary>
        /// Resets the shared clock and stops the synced devices before the local player. Any
        /// exception from stopping the player is swallowed, so the file handling below still runs.
        /// </summary>
        private void StopCurrentMediaForTransition(bool preserveCurrentFile = false)
        {
            ResetSharedPlaybackClock(0.0);
            StopSyncedDevicesForTrackTransition();
            try
            {
                if (_customAudio != null)
                {
                    _customAudio.Stop();
                }

                if (_customPlayer != null)
                {
                    // Stop() releases the loaded stream so the next prepared file
                    // can take over the same VideoPlayer without carrying over audio.
                    _customPlayer.Stop();
                }
            }
            catch
            {
            }

            // By default the current cached file is deleted. With preserveCurrentFile, only the
            // pointer is cleared.
            if (!preserveCurrentFile)
            {
                DeleteCurrentCachedFile();
            }
            else
            {
                // The caller has archived this file for replay.  Only drop our pointer so
                // moving on to the next file cannot delete it.
                _currentLocalPath = string.Empty;
            }
        }

        /// <summary>
        /// Does nothing when no file is loaded, and clears the path after deleting so a second call
        /// is also a no-op.
        /// </summary>
        private void DeleteCurrentCachedFile()
        {
            if (string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                return;
            }

            _pipeline.DeleteCachedFile(_currentLocalPath);
            _currentLocalPath = string.Empty;
        }
    }
}
