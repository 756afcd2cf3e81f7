/*
 * Synchronizes video playback from the host to clients. The host packs its current track, playback
 * clock, queue and history into a versioned snapshot and sends it to one client. The client drops
 * stale revisions and bad URLs, then merges the snapshot into its local state. A new current track
 * is staged in pending fields and applied by TryApplyPendingRemoteCurrent, which either plays a
 * preloaded queued file or starts a download, retrying 15 seconds after a failure. The file also
 * holds static entry points for the single Plugin instance (creation, TV power, input blocking)
 * and translation of status text into English, Japanese or Simplified Chinese.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Video;
using Unity.Collections;
using Unity.Netcode;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Runs on the host only and returns early otherwise. The order of writes here must match
        /// the order of reads in OnNetworkSnapshot field for field, or every later value is
        /// misread.
        /// </summary>
        private void SendAuthoritativeSnapshot(ulong clientId)
        {
            if (_networkManager == null || !_networkManager.IsHost || _customMessaging == null) return;
            try
            {
                // The buffer starts at 4096 bytes and may grow to 262144. A write past that limit
                // throws and reaches the warning in the catch below. The using declaration frees
                // the Temp allocation when the method exits.
                using var writer = new FastBufferWriter(4096, Allocator.Temp, 262144);
                // Uses the same test as hadLocalSession in ApplyRemoteCurrentState: downloading,
                // owning playback, media ready or a URL set. With no session, the sent playback
                // time is 0.
                bool hasSession = _busy || _ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentUrl);
                double playbackTime = hasSession ? GetSharedPlaybackTime() : 0d;
                double serverTime;
                // The host's server time is stamped into the snapshot so a client can add the time
                // that passed in transit (see ApplyRemoteNetworkClock).
                serverTime = _networkManager.ServerTime.Time;
                // Only the first MaxNetworkQueueItems entries are sent. For example, with 30 items
                // queued and a cap of 20, indices 0 to 19 go out.
                int queueCount = Math.Min(_queue.Count, MaxNetworkQueueItems);
                int historyCount = Math.Min(_history.Count, MaxNetworkQueueItems);
                // The receiver ignores any snapshot whose version is not 2.
                int protocolVersion = 2;
                writer.WriteValueSafe(protocolVersion);
                // The pre-increment gives each send a larger revision than the last, so a client
                // can reject anything at or below the revision it last accepted.
                long revision = ++_networkSnapshotRevision;
                writer.WriteValueSafe(revision);
                writer.WriteValueSafe(serverTime);
                writer.WriteValueSafe(hasSession);
                // Null strings are written as empty. The false flag must match the flag the reader
                // passes, because both sides encode strings the same way.
                writer.WriteValueSafe(_currentUrl ?? string.Empty, false);
                writer.WriteValueSafe(_currentTitle ?? string.Empty, false);
                writer.WriteValueSafe(_sharedPlaybackRunning);
                writer.WriteValueSafe(playbackTime);
                // This count prefix tells the reader how many (Id, Url, Title) triples follow.
                // History uses the same layout after it.
                writer.WriteValueSafe(queueCount);
                for (int i = 0; i < queueCount; i++)
                {
                    QueuedVideo item = _queue[i];
                    writer.WriteValueSafe(item.Id);
                    writer.WriteValueSafe(item.Url ?? string.Empty, false);
                    writer.WriteValueSafe(item.Title ?? string.Empty, false);
                }
                writer.WriteValueSafe(historyCount);
                for (int i = 0; i < historyCount; i++)
                {
                    QueuedVideo item = _history[i];
                    writer.WriteValueSafe(item.Id);
                    writer.WriteValueSafe(item.Url ?? string.Empty, false);
                    writer.WriteValueSafe(item.Title ?? string.Empty, false);
                }
                // Fragmented delivery lets a snapshot larger than one packet arrive whole, and in
                // order with other sequenced messages.
                _customMessaging.SendNamedMessage(MsgSnapshot, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            catch (Exception ex) { Logger.LogWarning("Failed to send LethalTubeTV snapshot to client " + clientId + ": " + ex.Message); }
        }

        /// <summary>
        /// Client handler. It ignores snapshots when this machine is the host, or when the sender
        /// is not the server.
        /// </summary>
        private void OnNetworkSnapshot(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || _networkManager.IsHost || senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out int protocolVersion);
                // Returns before reading further, so a snapshot in another format is ignored.
                if (protocolVersion != 2) return;
                reader.ReadValueSafe(out long revision);
                reader.ReadValueSafe(out double serverTime);
                reader.ReadValueSafe(out bool hasSession);
                reader.ReadValueSafe(out string currentUrl, false);
                reader.ReadValueSafe(out string currentTitle, false);
                reader.ReadValueSafe(out bool playbackRunning);
                reader.ReadValueSafe(out double playbackTime);
                reader.ReadValueSafe(out int queueCount);
                // Duplicate or out-of-order snapshots are dropped here. Only the header has been
                // read at this point.
                if (revision <= _remoteSnapshotRevision) return;
                // An invalid current URL throws away the whole snapshot, queue and history
                // included. The revision is not recorded in that case. A valid URL is replaced
                // with its normalized form.
                if (hasSession && !string.IsNullOrWhiteSpace(currentUrl) && !TryValidateReceivedYouTubeUrl(currentUrl, out currentUrl, "host snapshot current track"))
                {
                    _status = "방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다.";
                    return;
                }
                // Without a session the URL is blanked, so ApplyRemoteCurrentState takes its
                // clearing branch.
                if (!hasSession) currentUrl = string.Empty;
                // Clamps the count to the range 0 to MaxNetworkQueueItems. A negative count
                // becomes 0.
                queueCount = Math.Max(0, Math.Min(queueCount, MaxNetworkQueueItems));
                var incomingQueue = new List<RemoteQueueState>(queueCount);
                for (int i = 0; i < queueCount; i++)
                {
                    reader.ReadValueSafe(out int id);
                    reader.ReadValueSafe(out string url, false);
                    reader.ReadValueSafe(out string title, false);
                    // Each triple is always read, so the stream stays aligned. Only entries whose
                    // URL passes validation are kept, stored in normalized form.
                    if (TryValidateReceivedYouTubeUrl(url, out string normalizedUrl, "host snapshot queue item " + id))
                        incomingQueue.Add(new RemoteQueueState { Id = id, Url = normalizedUrl, Title = title ?? string.Empty });
                }
                reader.ReadValueSafe(out int historyCount);
                historyCount = Math.Max(0, Math.Min(historyCount, MaxNetworkQueueItems));
                var incomingHistory = new List<RemoteQueueState>(historyCount);
                for (int i = 0; i < historyCount; i++)
                {
                    reader.ReadValueSafe(out int id);
                    reader.ReadValueSafe(out string url, false);
                    reader.ReadValueSafe(out string title, false);
                    if (TryValidateReceivedYouTubeUrl(url, out string normalizedUrl, "host snapshot history item " + id))
                        incomingHistory.Add(new RemoteQueueState { Id = id, Url = normalizedUrl, Title = title ?? string.Empty });
                }
                // State is committed only after the whole payload has parsed. An exception while
                // reading leaves the previous snapshot's values in place.
                _networkHandshakeAccepted = true;
                _networkSnapshotReceived = true;
                _remoteSnapshotRevision = revision;
                _remoteCurrentUrl = currentUrl ?? string.Empty;
                _remoteCurrentTitle = currentTitle ?? string.Empty;
                _remotePlaybackRunning = playbackRunning;
                // Negative playback times are clamped to 0.
                _remotePlaybackTime = Math.Max(0d, playbackTime);
                _remoteSnapshotServerTime = serverTime;
                // The current track is applied before the queue is reconciled. This lets
                // TryApplyPendingRemoteCurrent search the local queue as it was, and find a
                // preloaded file for the new track before the reconcile rebuilds it.
                ApplyRemoteCurrentState(hasSession, _remoteCurrentUrl, _remoteCurrentTitle);
                ReconcileRemoteQueue(incomingQueue);
                ReconcileRemoteHistory(incomingHistory);
            }
            catch (Exception ex) { Logger.LogWarning("Failed to read LethalTubeTV host snapshot: " + ex.Message); }
        }

        /// <summary>
        /// Rebuilds the local shared clock from the last snapshot. Example: the snapshot said 40 s
        /// at server time 100, and the server time is now 103, so a running track is set to 43 s. A
        /// paused track stays at 40 s. A negative elapsed time adds nothing.
        /// </summary>
        private void ApplyRemoteNetworkClock()
        {
            if (!UseRemoteNetworkAuthority || _networkManager == null) return;
            double playbackTime = _remotePlaybackTime;
            if (_remotePlaybackRunning)
            {
                double elapsed = _networkManager.ServerTime.Time - _remoteSnapshotServerTime;
                if (elapsed > 0d)
                {
                    playbackTime += elapsed;
                }
            }
            _sharedPlaybackTime = Math.Max(0d, playbackTime);
            // The extrapolated time is anchored to the current unscaled time. The local clock then
            // advances from this point rather than from when the snapshot arrived.
            _sharedPlaybackAnchorUnscaledTime = Time.unscaledTime;
            _sharedPlaybackRunning = _remotePlaybackRunning;
            // Resets the track-end flag, so a track end the host has already moved past is not
            // handled locally.
            _handlingSharedTrackEnd = false;
        }

        /// <summary>
        /// Brings the client's current track in line with the host's. The URL is validated and
        /// normalized again because this method does not depend on its caller having done so.
        /// </summary>
        private void ApplyRemoteCurrentState(bool hasSession, string currentUrl, string currentTitle)
        {
            if (hasSession && !string.IsNullOrWhiteSpace(currentUrl) && !TryValidateReceivedYouTubeUrl(currentUrl, out currentUrl, "remote current-state apply"))
            {
                _status = "방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다.";
                return;
            }
            bool hadLocalSession = _busy || _ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentUrl);
            // The host has no current track. Pending work and the failed-download marker are
            // cleared, and playback is stopped only if something local was active.
            if (!hasSession || string.IsNullOrWhiteSpace(currentUrl))
            {
                if (hadLocalSession)
                {
                    Logger.LogInfo("Host snapshot cleared the client's current track; oldUrl=" + _currentUrl + ", revision=" + _remoteSnapshotRevision + ".");
                }
                _pendingRemoteCurrentUrl = string.Empty;
                _pendingRemoteCurrentTitle = string.Empty;
                _networkFailedCurrentUrl = string.Empty;
                if (hadLocalSession) StopPlayback();
                _status = "방장 대기열 비어 있음 · 바닐라 장치 사용 중";
                return;
            }

            // Same track as the host. Only the title is refreshed, and an empty or placeholder
            // title is ignored so a resolved title is not overwritten.
            if (string.Equals(_currentUrl, currentUrl, StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(currentTitle) && currentTitle != "제목을 불러오는 중...") _currentTitle = currentTitle;
                return;
            }

            if (!string.IsNullOrWhiteSpace(_currentUrl)) Logger.LogInfo("Host current track changed from " + _currentUrl + " to " + currentUrl + "; revision=" + _remoteSnapshotRevision + ".");
            // A different track is staged as pending, with a placeholder title if none was sent.
            // If the apply step has to wait (for example while _busy), the pending fields persist
            // for a later call.
            _pendingRemoteCurrentUrl = currentUrl;
            _pendingRemoteCurrentTitle = string.IsNullOrWhiteSpace(currentTitle) ? "제목을 불러오는 중..." : currentTitle;
            TryApplyPendingRemoteCurrent();
        }

        /// <summary>
        /// Turns the staged pending track into actual playback. It clears the pending fields once
        /// the track is started, is already current, or fails validation. It keeps them when it
        /// must wait.
        /// </summary>
        private void TryApplyPendingRemoteCurrent()
        {
            if (!UseRemoteNetworkAuthority) return;
            string url;
            string title;
            if (string.IsNullOrWhiteSpace(_pendingRemoteCurrentUrl)) return;
            url = _pendingRemoteCurrentUrl;
            title = _pendingRemoteCurrentTitle;
            if (!TryValidateReceivedYouTubeUrl(url, out url, "pending remote track download"))
            {
                _pendingRemoteCurrentUrl = string.Empty; _pendingRemoteCurrentTitle = string.Empty;
                _status = "유효하지 않은 원격 YouTube URL을 차단했습니다.";
                return;
            }
            // The client is already on this URL. The pending entry is dropped and only a real
            // title is copied over.
            if (string.Equals(_currentUrl, url, StringComparison.Ordinal))
            {
                _pendingRemoteCurrentUrl = string.Empty; _pendingRemoteCurrentTitle = string.Empty;
                if (!string.IsNullOrWhiteSpace(title) && title != "제목을 불러오는 중...") _currentTitle = title;
                return;
            }
            // A download or load is in progress. The pending track stays staged for a later call.
            if (_busy) return;
            // Backoff after a failed download. The same URL is not retried until the time
            // NotifyNetworkCurrentDownloadFailed set. A different URL goes ahead at once.
            if (string.Equals(_networkFailedCurrentUrl, url, StringComparison.Ordinal) && Time.unscaledTime < _networkFailedCurrentRetryAt)
                return;
            _networkFailedCurrentUrl = string.Empty;

            // Looks for a queued item with this URL that is ready, not removed, and whose cached
            // file still exists on disk. Such an item can play without downloading.
            QueuedVideo preloaded = null;
            for (int i = 0; i < _queue.Count; i++)
            {
                QueuedVideo candidate = _queue[i];
                if (!candidate.Removed && candidate.Ready && string.Equals(candidate.Url, url, StringComparison.Ordinal) &&
                    !string.IsNullOrWhiteSpace(candidate.CachedPath) && File.Exists(candidate.CachedPath))
                {
                    preloaded = candidate;
                    break;
                }
            }
            // Whatever is currently loaded is archived into history and stopped before the switch.
            if (_ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                ArchiveCurrentTrackForHistory();
                StopCurrentMediaForTransition(true);
            }
            _mediaReady = false;
            _loggedFirstFrame = false;
            _currentUrl = url;
            _currentTitle = string.IsNullOrWhiteSpace(title) ? "제목을 불러오는 중..." : title;
            _pendingRemoteCurrentUrl = string.Empty; _pendingRemoteCurrentTitle = string.Empty;
            // Preloaded path: the item leaves the queue, its CachedPath is cleared and it is
            // marked Removed. The saved path is played, and preloading moves on to the next queued
            // item.
            if (preloaded != null)
            {
                _queue.Remove(preloaded);
                var cachedPath = preloaded.CachedPath;
                preloaded.CachedPath = string.Empty;
                preloaded.Removed = true;
                Logger.LogInfo("Client switching instantly to preloaded host track: " + preloaded.Title);
                PlayLocalFile(cachedPath);
                TryStartNextPreload();
                return;
            }
            // Download path: the URL and title set just above are cleared again, so _currentUrl is
            // empty while StartDownload runs. The title is passed to StartDownload instead.
            _currentUrl = string.Empty;
            _currentTitle = string.Empty;
            Logger.LogInfo("Client downloading host current track: " + url);
            StartDownload(url, false, title);
        }

        /// <summary>
        /// True when a different host track is pending than the one just downloaded. Example:
        /// pending B, downloaded A gives true. Pending A or nothing pending gives false.
        /// </summary>
        private bool HasDifferentPendingRemoteCurrent(string justDownloadedUrl)
        {
            if (!UseRemoteNetworkAuthority) return false;
            return !string.IsNullOrWhiteSpace(_pendingRemoteCurrentUrl) && !string.Equals(_pendingRemoteCurrentUrl, justDownloadedUrl, StringComparison.Ordinal);
        }

        /// <summary>
        /// Records the failed URL and a retry time 15 s from now. The check in
        /// TryApplyPendingRemoteCurrent reads both.
        /// </summary>
        private void NotifyNetworkCurrentDownloadFailed(string url)
        {
            if (!UseRemoteNetworkAuthority || string.IsNullOrWhiteSpace(url)) return;
            _networkFailedCurrentUrl = url;
            _networkFailedCurrentRetryAt = Time.unscaledTime + 15f;
            _status = "현재 동기화 영상 다운로드에 실패했습니다. 15초 뒤 자동으로 다시 시도합니다.";
        }

        /// <summary>
        /// Makes the local queue match the host's list and order. An item is kept only when both
        /// its Id and its URL match, which keeps its preload progress. Every other local item is
        /// dropped.
        /// </summary>
        private void ReconcileRemoteQueue(List<RemoteQueueState> incoming)
        {
            if (!UseRemoteNetworkAuthority) return;
            // A local item the host no longer lists, or has replaced, is marked Removed and its
            // cached file deleted.
            void DropLocalItem(QueuedVideo dropped) { dropped.Removed = true; if (!string.IsNullOrWhiteSpace(dropped.CachedPath)) _pipeline.DeleteCachedFile(dropped.CachedPath); }
            // ToDictionary throws if two local items share an Id. When this is called from
            // OnNetworkSnapshot, the exception is caught and logged there.
            var byId = _queue.ToDictionary(q => q.Id, q => q);
            var incomingIds = new HashSet<int>(incoming.Select(q => q.Id));
            // Iterates over a copy of the queue.
            foreach (QueuedVideo old in _queue.ToArray())
            {
                if (!incomingIds.Contains(old.Id)) DropLocalItem(old);
            }

            var reconciled = new List<QueuedVideo>(incoming.Count);
            foreach (RemoteQueueState state in incoming)
            {
                // Entries failing a second validation are skipped. They are not added, and a local
                // item with the same Id is not dropped by this loop.
                if (!TryValidateReceivedYouTubeUrl(state.Url, out string normalizedRemoteUrl, "remote queue reconcile item " + state.Id)) continue;
                state.Url = normalizedRemoteUrl;
                // A new item is created when the Id is unknown, or known but now pointing at a
                // different URL. In the second case the old item and its cached file are dropped
                // first.
                if (!byId.TryGetValue(state.Id, out QueuedVideo q) || !string.Equals(q.Url, state.Url, StringComparison.Ordinal))
                {
                    if (q != null) DropLocalItem(q);
                    q = new QueuedVideo { Id = state.Id, Url = state.Url, Title = string.IsNullOrWhiteSpace(state.Title) ? "제목을 불러오는 중..." : state.Title, PreloadStatus = "미리 받기 대기" };
                }
                else if (!string.IsNullOrWhiteSpace(state.Title) && state.Title != "제목을 불러오는 중...") q.Title = state.Title;
                // A reused item may have been marked Removed earlier, so the flag is reset before
                // it is added back.
                q.Removed = false;
                reconciled.Add(q);
            }
            // The queue is replaced in place with the host's order.
            _queue.Clear();
            _queue.AddRange(reconciled);
            // Keeps the local Id counter at least as high as any host Id. Example: local 5 and
            // incoming maximum 9 gives 9. An empty list leaves it unchanged.
            if (incoming.Count > 0) _nextQueueItemId = Math.Max(_nextQueueItemId, incoming.Max(x => x.Id));
            TryStartNextPreload();
        }

        /// <summary>
        /// Makes local history match the host's list. Entries are matched by normalized URL rather
        /// than Id, and take the host's Id.
        /// </summary>
        private void ReconcileRemoteHistory(List<RemoteQueueState> incoming)
        {
            if (!UseRemoteNetworkAuthority) return;
            var localHistory = _history.ToArray();
            var reconciled = new List<QueuedVideo>(incoming.Count);
            foreach (RemoteQueueState state in incoming)
            {
                if (!TryValidateReceivedYouTubeUrl(state.Url, out string normalizedRemoteUrl, "remote history reconcile item " + state.Id)) continue;
                // If the host lists the same URL twice, both entries resolve to the same local
                // object, and that object ends up with the later Id.
                QueuedVideo existing = localHistory.FirstOrDefault(h => !h.Removed && string.Equals(h.Url, normalizedRemoteUrl, StringComparison.Ordinal));
                if (existing == null)
                {
                    // A history entry new to this client starts not ready, with preload flagged as
                    // started and status set to played. It has no cached file.
                    existing = new QueuedVideo
                    {
                        Id = state.Id,
                        Url = normalizedRemoteUrl,
                        Title = string.IsNullOrWhiteSpace(state.Title) ? "YouTube 영상" : state.Title,
                        Ready = false,
                        PreloadStarted = true,
                        PreloadStatus = "재생 완료"
                    };
                }
                else
                {
                    existing.Id = state.Id;
                    existing.Url = normalizedRemoteUrl;
                    if (!string.IsNullOrWhiteSpace(state.Title))
                        existing.Title = state.Title;
                    existing.Removed = false;
                    existing.PreloadStatus = "재생 완료";
                }
                reconciled.Add(existing);
            }

            // Cached files still referenced by the rebuilt history are collected, compared without
            // regard to case.
            var keptPaths = new HashSet<string>(reconciled.Where(h => !string.IsNullOrWhiteSpace(h.CachedPath)).Select(h => h.CachedPath), StringComparer.OrdinalIgnoreCase);
            // Cached files of dropped history entries are deleted, except the file that is
            // currently playing.
            foreach (QueuedVideo old in localHistory)
            {
                if (!string.IsNullOrWhiteSpace(old.CachedPath) && !keptPaths.Contains(old.CachedPath) &&
                    !string.Equals(old.CachedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
                    _pipeline.DeleteCachedFile(old.CachedPath);
            }

            _history.Clear();
            _history.AddRange(reconciled);
            // The same Id-counter bump as in ReconcileRemoteQueue.
            if (incoming.Count > 0) _nextQueueItemId = Math.Max(_nextQueueItemId, incoming.Max(x => x.Id));
        }

        /// <summary>
        /// Uses the shared bootstrap log when it is set, otherwise Log.
        /// </summary>
        private BepInEx.Logging.ManualLogSource Logger => BootstrapPlugin.SharedLog ?? Log;
        private BepInEx.Configuration.ConfigFile Config => BootstrapPlugin.SharedConfig;

        /// <summary>
        /// Returns true only when it creates a new instance. First it tries to re-attach Instance
        /// to an existing Plugin component, including inactive ones. Any exception from that search
        /// is ignored.
        /// </summary>
        internal static bool EnsureCreated()
        {
            if (Instance == null)
            {
                // Re-attach to an already-created instance instead of creating a second MonoBehaviour.
                try
                {
                    var existing = Resources.FindObjectsOfTypeAll<Plugin>();
                    foreach (var candidate in existing)
                    {
                        if (candidate == null || candidate.gameObject == null) continue;
                        Instance = candidate;
                        break;
                    }
                }
                catch { }
            }
            if (Instance != null) return false;
            // The host object survives scene loads because of DontDestroyOnLoad.
            var host = new GameObject("LethalTubeTV.PersistentRuntime");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Plugin>();
            return true;
        }

        /// <summary>
        /// True only when an instance exists and its config entry is set to true.
        /// </summary>
        internal static bool UseVanillaBoombox => Instance?._useVanillaBoombox?.Value == true;

        /// <summary>
        /// Returns false only when there is no instance or tv is null. Otherwise it returns true,
        /// even after an exception.
        /// </summary>
        internal static bool TryHandleTvPowerOverride(TVScript tv, bool on)
        {
            Plugin instance = Instance;
            if (instance == null || tv == null) return false;
            try
            {
                instance._tv = tv;
                instance.EnsureCustomPlayer();
                instance.IsolateVanillaVideoPlayer();
                instance.SuppressVanillaTvAudio();

                tv.tvOn = on;
                // The reflected method is looked up once and cached. If it is not found, the
                // null-conditional call below does nothing.
                if (instance._setTvScreenMaterialMethod == null)
                {
                    instance._setTvScreenMaterialMethod = typeof(TVScript).GetMethod("SetTVScreenMaterial", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }
                instance._setTvScreenMaterialMethod?.Invoke(tv, new object[] { on });
                // Powering off pauses the custom video and audio. It also clears the idle-logo
                // flag so the logo is applied again on the next power-on.
                if (!on)
                {
                    instance._idleLogoApplied = false;
                    try
                    {
                        if (instance._customPlayer != null && instance._customPlayer.isPlaying) instance._customPlayer.Pause();
                        if (instance._customAudio != null && instance._customAudio.isPlaying) instance._customAudio.Pause();
                    }
                    catch { }
                }
                else if (!instance._ownsPlayback || !instance._mediaReady)
                {
                    // On power-on the idle logo is shown unless the plugin both owns playback and
                    // has media ready.
                    instance.ShowIdleLogo(true);
                }
                instance.Logger?.LogInfo("TV power handled by LethalTubeTV override: " + (on ? "ON" : "OFF"));
                return true;
            }
            catch (Exception ex)
            {
                instance.Logger?.LogWarning("TV power override warning: " + ex.Message);
                try
                {
                    tv.tvOn = on;
                    instance._setTvScreenMaterialMethod?.Invoke(tv, new object[] { on });
                }
                catch { }
                return true;
            }
        }

        internal static bool UiOpen => Instance != null && Instance._showWindow;
        internal static bool BlockGameplayInput => UiOpen;
        /// <summary>
        /// The quick menu stays blocked while the UI is open, and through the frame set by
        /// SuppressQuickMenuForFrames.
        /// </summary>
        internal static bool ShouldBlockQuickMenu() => UiOpen || Time.frameCount <= _suppressQuickMenuThroughFrame;
        internal static void SuppressQuickMenuForFrames(int frames = 2)
        {
            // Example: at frame 100 with frames = 2, the block lasts through frame 102. Max keeps
            // an existing longer window, and a frames value below 1 counts as 1.
            _suppressQuickMenuThroughFrame = Mathf.Max(_suppressQuickMenuThroughFrame, Time.frameCount + Mathf.Max(1, frames));
        }

        /// <summary>
        /// Korean is used when the config entry is missing.
        /// </summary>
        private string UiLanguage => _uiLanguage?.Value ?? "Korean";
        private bool UseEnglish => string.Equals(UiLanguage, "English", StringComparison.OrdinalIgnoreCase);
        private bool UseJapanese => string.Equals(UiLanguage, "Japanese", StringComparison.OrdinalIgnoreCase);
        private bool UseChineseSimplified => string.Equals(UiLanguage, "ChineseSimplified", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// English returns the english argument. Japanese and Chinese look up the Korean text as a
        /// key and fall back to Korean when no entry exists.
        /// </summary>
        private string L(string korean, string english)
        {
            if (UseEnglish) return english;
            if (UseJapanese && JapaneseTexts.TryGetValue(korean, out string japanese)) return japanese;
            if (UseChineseSimplified && ChineseSimplifiedTexts.TryGetValue(korean, out string chinese)) return chinese;
            return korean;
        }

        /// <summary>
        /// Returns empty for null input. Korean input comes back unchanged. English goes through
        /// table translation. Japanese and Chinese first try wrapper patterns, then counted
        /// patterns, then the tables.
        /// </summary>
        private string LocalizeStatus(string input)
        {
            if (string.IsNullOrEmpty(input)) return input ?? string.Empty;
            if (UseEnglish) return TranslateText(input, StatusEnglish, StatusPrefixEnglish);
            if (UseJapanese || UseChineseSimplified)
            {
                const string prepOpen = "다음 영상을 미리 받는 중입니다. 준비되는 즉시 자동으로 넘어갑니다. (";
                const string finishOpen = "다음 영상 미리 받기 마무리 중... (";
                // Wrapper messages: the text inside the final parentheses is translated
                // recursively, then wrapped in the target-language sentence with full-width
                // parentheses.
                if (input.StartsWith(prepOpen, StringComparison.Ordinal) && input.EndsWith(")", StringComparison.Ordinal))
                {
                    string detail = LocalizeStatus(input.Substring(prepOpen.Length, input.Length - prepOpen.Length - 1));
                    return UseJapanese
                        ? "次の動画を事前ダウンロード中です。準備でき次第切り替えます。（" + detail + "）"
                        : "正在预加载下一首，准备完成后自动切换。（" + detail + "）";
                }
                if (input.StartsWith(finishOpen, StringComparison.Ordinal) && input.EndsWith(")", StringComparison.Ordinal))
                {
                    string detail = LocalizeStatus(input.Substring(finishOpen.Length, input.Length - finishOpen.Length - 1));
                    return UseJapanese
                        ? "次の動画の事前ダウンロードを完了中...（" + detail + "）"
                        : "正在完成下一首预加载...（" + detail + "）";
                }
                // Messages that contain numbers are tried before the table lookup, since a fixed
                // table cannot hold every count.
                string counted = LocalizeCountedStatus(input);
                if (counted != null) return counted;
                return UseJapanese
                    ? TranslateText(input, JapaneseTexts, JapanesePrefixes)
                    : TranslateText(input, ChineseSimplifiedTexts, ChineseSimplifiedPrefixes);
            }
            return input;
        }
        /// <summary>
        /// Called only for Japanese or Chinese. Each pattern is anchored at both ends and must
        /// match the whole string. Captured numbers are placed into the translated sentence.
        /// Returns null when nothing matches, so the caller falls back to the tables.
        /// </summary>
        private string LocalizeCountedStatus(string input)
        {
            var m = Regex.Match(input, "^다음 (\\d+)곡의 순서를 섞었습니다\\.$");
            if (m.Success) return UseJapanese ? "次の" + m.Groups[1].Value + "曲をシャッフルしました。" : "已随机排序接下来的 " + m.Groups[1].Value + " 首歌曲。";
            m = Regex.Match(input, "^재생 완료 (\\d+)곡을 다시 포함해서 총 (\\d+)곡을 섞었습니다\\.$");
            if (m.Success) return UseJapanese
                ? "再生済みの" + m.Groups[1].Value + "曲を戻し、合計" + m.Groups[2].Value + "曲をシャッフルしました。"
                : "已将 " + m.Groups[1].Value + " 首播放过的歌曲重新加入，随机排序共 " + m.Groups[2].Value + " 首。";
            m = Regex.Match(input, "^대기열 (\\d+)개를 비우고 LethalTubeTV 대기 화면으로 돌아왔어\\.$");
            if (m.Success) return UseJapanese
                ? "キューから" + m.Groups[1].Value + "件を消去し、LethalTubeTVの待機画面に戻りました。"
                : "已清空队列中的 " + m.Groups[1].Value + " 项，返回 LethalTubeTV 待机画面。";
            m = Regex.Match(input, "^영상 준비가 완료되었습니다\\. 켜져 있는 장치에서 재생합니다\\. \\(다음 (\\d+)개는 미리 받는 중\\)$");
            if (m.Success) return UseJapanese
                ? "動画の準備完了。電源が入った機器で再生します。（次の" + m.Groups[1].Value + "件を事前ダウンロード中）"
                : "视频准备完成，将在已开启的设备上播放。（正在预加载接下来的 " + m.Groups[1].Value + " 项）";
            m = Regex.Match(input, "^미리 받아둔 다음 영상 바로 재생! \\(이후 (\\d+)개 대기\\)$");
            if (m.Success) return UseJapanese
                ? "事前ダウンロード済みの次の動画を再生！（残り" + m.Groups[1].Value + "件）"
                : "正在播放预加载的下一首！（后续等待 " + m.Groups[1].Value + " 项）";
            m = Regex.Match(input, "^현재 영상을 준비 중입니다\\. 새 링크는 대기열에 추가할 수 있습니다\\. \\(대기 (\\d+)개\\)$");
            if (m.Success) return UseJapanese
                ? "現在の動画を準備中です。新しいURLはキューに追加できます。（待機" + m.Groups[1].Value + "件）"
                : "当前视频正在准备，新链接可加入队列。（等待 " + m.Groups[1].Value + " 项）";
            m = Regex.Match(input, "^현재 영상 재생 중\\. 새 링크는 다음 영상으로 대기열에 추가돼\\. \\(대기 (\\d+)개\\)$");
            if (m.Success) return UseJapanese
                ? "再生中です。新しいURLは次の動画として追加されます。（待機" + m.Groups[1].Value + "件）"
                : "正在播放，新链接将排到下一首。（等待 " + m.Groups[1].Value + " 项）";
            m = Regex.Match(input, "^대기열에 추가했습니다\\. 백그라운드에서 미리 받아두겠습니다\\. \\(대기 (\\d+)개\\)$");
            if (m.Success) return UseJapanese
                ? "キューに追加しました。バックグラウンドで事前ダウンロードします。（待機" + m.Groups[1].Value + "件）"
                : "已加入队列，将在后台预加载。（等待 " + m.Groups[1].Value + " 项）";
            // Captures any non-empty text rather than digits, and inserts it as the key name.
            m = Regex.Match(input, "^TV, 붐박스 또는 크루저 가까이 가서 (.+)를 눌러줘\\.$");
            if (m.Success) return UseJapanese
                ? "TV・ラジカセ・クルーザーの近くで" + m.Groups[1].Value + "キーを押してください。"
                : "请靠近电视、录音机或巡洋车，按 " + m.Groups[1].Value + " 键。";
            if (input == "YouTube 재생을 끝내고 LethalTubeTV 대기 화면으로 돌아왔어.")
                return UseJapanese ? "YouTube再生を終了し、LethalTubeTVの待機画面に戻りました。" : "已结束 YouTube 播放，返回 LethalTubeTV 待机画面。";
            if (input == "미리 받아둔 다음 영상 바로 재생!") return UseJapanese ? "事前ダウンロード済みの次の動画を再生！" : "正在播放预加载的下一首！";
            if (input == "반복 재생할 마지막 영상을 찾지 못해서 LethalTubeTV 대기 화면으로 돌아왔어.")
                return UseJapanese ? "リピートする動画が見つからないため、待機画面に戻りました。" : "找不到可循环播放的视频，已返回待机画面。";
            return null;
        }
    }
}
