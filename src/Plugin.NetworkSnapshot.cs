/*
 * Keeps the shared video queue in sync between host and clients, and also handles TV power,
 * quick-menu blocking and status localization. On the host, requests from verified clients are
 * decoded and applied to the local queue or history, and then a snapshot is broadcast. A snapshot
 * carries a protocol number, an increasing revision, the server time, the current track, the
 * playback clock, and capped queue and history lists. On a client, each snapshot from the server
 * is checked for protocol and revision and every URL is re-validated. It is then applied through
 * ApplyRemoteCurrentState and the two reconcile methods, which rebuild _queue and _history while
 * keeping matching local items and their cached files. A changed current track is parked in the
 * pending fields, and TryApplyPendingRemoteCurrent switches to it, either instantly from a
 * preloaded queue file or by starting a download, with a 15-second block after a failed download.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

using Unity.Collections;
using Unity.Netcode;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Handled only on the host; the host's own id and any client missing from
        /// _verifiedModClients are ignored. The payload is one byte naming the request type, then
        /// one string: a URL for AddUrl, a decimal item id for the three id-based requests, and
        /// unused otherwise.
        /// </summary>
        private void OnNetworkRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || !_networkManager.IsHost || senderClientId == _networkManager.LocalClientId) return;
            if (!_verifiedModClients.Contains(senderClientId))
            {
                Logger.LogWarning($"Ignoring LethalTubeTV request from unverified client {senderClientId}.");
                return;
            }
            try
            {
                byte type;
                string value;
                reader.ReadValueSafe(out type);
                reader.ReadValueSafe(out value);
                // An unknown type byte falls to the default branch and returns, so no snapshot is
                // sent for it.
                switch ((NetworkRequestType)type)
                {
                    case NetworkRequestType.AddUrl:
                        string normalizedRemoteUrl;
                        // The URL is normalized before submission, and a URL that fails validation
                        // drops the request with no broadcast.
                        if (!TryValidateReceivedYouTubeUrl(value, out normalizedRemoteUrl, $"client {senderClientId} AddUrl request")) return;
                        SubmitUrl(normalizedRemoteUrl);
                        break;
                    case NetworkRequestType.Skip:
                        SkipToNext();
                        break;
                    case NetworkRequestType.Clear:
                        ClearQueueAndReturnToVanilla();
                        break;
                    case NetworkRequestType.RequestSnapshot:
                        // Returns instead of breaking, so only the asking client gets a snapshot
                        // and nothing is broadcast to the others.
                        SendAuthoritativeSnapshot(senderClientId);
                        return;
                    case NetworkRequestType.RemoveQueueItem:
                        int removeId;
                        // An id that does not parse, such as "abc", ends the request with no state
                        // change and no broadcast.
                        if (!int.TryParse(value, out removeId)) return;
                        RemoveQueuedVideoLocal(removeId);
                        break;
                    case NetworkRequestType.ReplayHistoryItem:
                        int replayId;
                        if (!int.TryParse(value, out replayId)) return;
                        ReplayHistoryVideoLocal(replayId);
                        break;
                    case NetworkRequestType.RemoveHistoryItem:
                        int historyId;
                        if (!int.TryParse(value, out historyId)) return;
                        RemoveHistoryVideoLocal(historyId);
                        break;
                    case NetworkRequestType.ShuffleQueue:
                        ShuffleQueueLocal();
                        break;
                    default:
                        return;
                }
                // Every case that may change state ends up here, so all verified clients receive
                // the new state in one pass.
                BroadcastAuthoritativeSnapshot();
            }
            catch (Exception ex)
            {
                // A truncated or malformed payload makes ReadValueSafe throw; it is logged here
                // and nothing is broadcast.
                Logger.LogWarning($"Failed to process LethalTubeTV request from {senderClientId}: {ex.Message}");
            }
        }

        private void BroadcastAuthoritativeSnapshot()
        {
            if (_networkManager == null || !_networkManager.IsHost || _customMessaging == null) return;
            // Iterates over a copy because clients that have left are removed from the set inside
            // the loop.
            foreach (var id in _verifiedModClients.ToArray())
            {
                if (id == _networkManager.LocalClientId) continue;
                // Broadcasting also prunes disconnected ids from the verified set, so they are not
                // sent snapshots later.
                if (!_networkManager.ConnectedClientsIds.Contains(id)) { _verifiedModClients.Remove(id); continue; }
                SendAuthoritativeSnapshot(id);
            }
        }

        /// <summary>
        /// The write order here must match the read order in OnNetworkSnapshot field for field,
        /// because the reader has no tags to resync on.
        /// </summary>
        private void SendAuthoritativeSnapshot(ulong clientId)
        {
            if (_networkManager == null || !_networkManager.IsHost || _customMessaging == null) return;
            try
            {
                // The buffer starts at 4096 bytes and may grow to 262144; a write past that limit
                // throws and is caught below, so that client gets no snapshot this time.
                using (var writer = new FastBufferWriter(4096, Allocator.Temp, 262144))
                {
                    // A session exists while a download is running, playback is owned, media is
                    // ready, or a current URL is set; without one the clock is sent as 0.
                    bool hasSession = _busy || _ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentUrl);
                    double playbackTime = hasSession ? GetSharedPlaybackTime() : 0;
                    double serverTime = _networkManager.ServerTime.Time;
                    // Both lists are capped at MaxNetworkQueueItems, so only the first count
                    // entries reach clients.
                    int count = Math.Min(_queue.Count, MaxNetworkQueueItems);
                    int historyCount = Math.Min(_history.Count, MaxNetworkQueueItems);
                    // Must equal the value OnNetworkSnapshot accepts; a client expecting another
                    // number drops the whole message.
                    int protocol = 2;
                    writer.WriteValueSafe(protocol);
                    // Incremented on every send, including single-client replies. Each client
                    // therefore sees strictly increasing revisions, though not consecutive ones.
                    long revision = ++_networkSnapshotRevision;
                    writer.WriteValueSafe(revision);
                    // Sent so the client can add the transit delay to a running clock in
                    // ApplyRemoteNetworkClock.
                    writer.WriteValueSafe(serverTime);
                    writer.WriteValueSafe(hasSession);
                    writer.WriteValueSafe(_currentUrl ?? string.Empty);
                    writer.WriteValueSafe(_currentTitle ?? string.Empty);
                    writer.WriteValueSafe(_sharedPlaybackRunning);
                    writer.WriteValueSafe(playbackTime);
                    writer.WriteValueSafe(count);
                    for (int i = 0; i < count; i++)
                    {
                        var item = _queue[i];
                        writer.WriteValueSafe(item.Id);
                        writer.WriteValueSafe(item.Url ?? string.Empty);
                        writer.WriteValueSafe(item.Title ?? string.Empty);
                    }
                    writer.WriteValueSafe(historyCount);
                    for (int i = 0; i < historyCount; i++)
                    {
                        var item = _history[i];
                        writer.WriteValueSafe(item.Id);
                        writer.WriteValueSafe(item.Url ?? string.Empty);
                        writer.WriteValueSafe(item.Title ?? string.Empty);
                    }
                    // Fragmented delivery lets a snapshot exceed one packet, and sequencing keeps
                    // snapshots in send order.
                    _customMessaging.SendNamedMessage(MsgSnapshot, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Failed to send LethalTubeTV snapshot to client {clientId}: {ex.Message}");
            }
        }


        private void OnNetworkSnapshot(ulong senderClientId, FastBufferReader reader)
        {
            // Accepted only on a non-host client and only when the sender is the server id.
            if (_networkManager == null || _networkManager.IsHost || senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                int protocol;
                reader.ReadValueSafe(out protocol);
                // Any other protocol number drops the snapshot silently, leaving client state
                // unchanged.
                if (protocol != 2) return;
                long revision;
                reader.ReadValueSafe(out revision);
                double serverTime;
                bool hasCurrent;
                string currentUrl;
                string currentTitle;
                bool remotePlaying;
                reader.ReadValueSafe(out serverTime);
                reader.ReadValueSafe(out hasCurrent);
                reader.ReadValueSafe(out currentUrl);
                reader.ReadValueSafe(out currentTitle);
                reader.ReadValueSafe(out remotePlaying);
                double remotePlaybackTime;
                int count;
                reader.ReadValueSafe(out remotePlaybackTime);
                reader.ReadValueSafe(out count);
                // Checked after the header is read. A revision not greater than the last applied
                // one is stale or duplicate and is dropped; for example, after revision 7, a
                // second 7 or a 6 is ignored.
                if (revision <= _remoteSnapshotRevision) return;
                if (hasCurrent && !string.IsNullOrWhiteSpace(currentUrl))
                {
                    string normalizedRemoteCurrentUrl;
                    // An invalid current URL rejects the whole snapshot, so even the revision
                    // stays at its old value.
                    if (!TryValidateReceivedYouTubeUrl(currentUrl, out normalizedRemoteCurrentUrl, "host snapshot current track"))
                    {
                        _status = "방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다."; return;
                    }
                    currentUrl = normalizedRemoteCurrentUrl;
                }
                else
                {
                    currentUrl = string.Empty;
                }
                // Clamped to the range 0 to MaxNetworkQueueItems; for example, a negative count of
                // -5 becomes 0 and no items are read.
                count = Math.Max(0, Math.Min(count, MaxNetworkQueueItems));
                List<RemoteQueueState> incoming = new List<RemoteQueueState>(count);
                for (int i = 0; i < count; i++)
                {
                    int rid;
                    string url;
                    string title;
                    reader.ReadValueSafe(out rid);
                    reader.ReadValueSafe(out url);
                    reader.ReadValueSafe(out title);
                    string normalizedRemoteUrl;
                    // An invalid item is skipped individually, but its three fields have already
                    // been read, so later reads stay aligned.
                    if (TryValidateReceivedYouTubeUrl(url, out normalizedRemoteUrl, $"host snapshot queue item {rid}")) incoming.Add(new RemoteQueueState { Id = rid, Url = normalizedRemoteUrl, Title = title ?? string.Empty });
                }
                int historyCount;
                reader.ReadValueSafe(out historyCount);
                historyCount = Math.Max(0, Math.Min(historyCount, MaxNetworkQueueItems));
                List<RemoteQueueState> incomingHistory = new List<RemoteQueueState>(historyCount);
                for (int i = 0; i < historyCount; i++)
                {
                    int rid;
                    string url;
                    string title;
                    reader.ReadValueSafe(out rid);
                    reader.ReadValueSafe(out url);
                    reader.ReadValueSafe(out title);
                    string normalizedRemoteUrl;
                    if (TryValidateReceivedYouTubeUrl(url, out normalizedRemoteUrl, $"host snapshot history item {rid}")) incomingHistory.Add(new RemoteQueueState { Id = rid, Url = normalizedRemoteUrl, Title = title ?? string.Empty });
                }
                // State is assigned only after the whole payload has been parsed, so an exception
                // partway through leaves the previous snapshot's state untouched.
                _networkHandshakeAccepted = true;
                _networkSnapshotReceived = true;
                _remoteSnapshotRevision = revision;
                _remoteCurrentUrl = currentUrl ?? string.Empty;
                _remoteCurrentTitle = currentTitle ?? string.Empty;
                _remotePlaybackRunning = remotePlaying;
                _remotePlaybackTime = Math.Max(0, remotePlaybackTime);
                _remoteSnapshotServerTime = serverTime;
                // The current track is applied before the queue is reconciled.
                // TryApplyPendingRemoteCurrent therefore searches the old queue, where the track
                // the host just promoted is likely still preloaded. Reconciling first would mark
                // that item Removed and delete its cached file.
                ApplyRemoteCurrentState(hasCurrent, _remoteCurrentUrl, _remoteCurrentTitle);
                ReconcileRemoteQueue(incoming);
                ReconcileRemoteHistory(incomingHistory);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to read LethalTubeTV host snapshot: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns the last snapshot into the local shared clock. If the snapshot said 30.0 at server
        /// time 100.0 and server time is now 100.4, a running clock becomes 30.4; a paused clock
        /// stays at 30.0.
        /// </summary>
        private void ApplyRemoteNetworkClock()
        {
            if (!UseRemoteNetworkAuthority || _networkManager == null) return;
            double clock = _remotePlaybackTime;
            if (_remotePlaybackRunning)
            {
                double transitDelay = _networkManager.ServerTime.Time - _remoteSnapshotServerTime;
                if (transitDelay > 0) clock += transitDelay;
            }
            _sharedPlaybackTime = Math.Max(0, clock);
            // Anchors the clock to the current unscaled time, so local extrapolation counts from
            // this moment.
            _sharedPlaybackAnchorUnscaledTime = UnityEngine.Time.unscaledTime;
            _sharedPlaybackRunning = _remotePlaybackRunning;
            _handlingSharedTrackEnd = false;
        }

        private void ApplyRemoteCurrentState(bool hasSession, string currentUrl, string currentTitle)
        {
            if (hasSession && !string.IsNullOrWhiteSpace(currentUrl))
            {
                string normalizedRemoteCurrentUrl;
                if (!TryValidateReceivedYouTubeUrl(currentUrl, out normalizedRemoteCurrentUrl, "remote current-state apply"))
                {
                    _status = "방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다."; return;
                }
                currentUrl = normalizedRemoteCurrentUrl;
            }
            // No session or an empty URL means the host has nothing playing: pending and failure
            // markers are cleared, and local playback stops if any was active.
            if (!hasSession || string.IsNullOrWhiteSpace(currentUrl))
            {
                if (_busy || _ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentUrl))
                    Logger.LogInfo($"Host snapshot cleared the client's current track; oldUrl={_currentUrl}, revision={_remoteSnapshotRevision}.");
                _pendingRemoteCurrentUrl = string.Empty; _pendingRemoteCurrentTitle = string.Empty; _networkFailedCurrentUrl = string.Empty;
                if (_busy || _ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentUrl)) StopPlayback();
                _status = "방장 대기열 비어 있음 · 바닐라 장치 사용 중";
                return;
            }
            // Same track as now: only the title is refreshed, and the loading placeholder never
            // overwrites a real title.
            if (string.Equals(_currentUrl, currentUrl, StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(currentTitle) && currentTitle != "제목을 불러오는 중...") _currentTitle = currentTitle;
                return;
            }
            if (!string.IsNullOrWhiteSpace(_currentUrl))
                Logger.LogInfo($"Host current track changed from {_currentUrl} to {currentUrl}; revision={_remoteSnapshotRevision}.");
            // A different track is parked as pending. If TryApplyPendingRemoteCurrent defers, the
            // pending fields remain for a later call.
            _pendingRemoteCurrentUrl = currentUrl;
            _pendingRemoteCurrentTitle = string.IsNullOrWhiteSpace(currentTitle) ? "제목을 불러오는 중..." : currentTitle;
            TryApplyPendingRemoteCurrent();
        }

        private void TryApplyPendingRemoteCurrent()
        {
            // Does nothing unless remote authority is active and a pending URL exists.
            if (!UseRemoteNetworkAuthority || string.IsNullOrWhiteSpace(_pendingRemoteCurrentUrl)) return;
            string url = _pendingRemoteCurrentUrl;
            string title = _pendingRemoteCurrentTitle;
            string normalizedPendingUrl;
            if (!TryValidateReceivedYouTubeUrl(url, out normalizedPendingUrl, "pending remote track download"))
            {
                _pendingRemoteCurrentUrl = string.Empty;
                _pendingRemoteCurrentTitle = string.Empty;
                _status = "유효하지 않은 원격 YouTube URL을 차단했습니다.";
                return;
            }
            url = normalizedPendingUrl;
            // The pending track is already current, so the pending slot is simply cleared.
            if (string.Equals(_currentUrl, url, StringComparison.Ordinal))
            {
                _pendingRemoteCurrentUrl = string.Empty; _pendingRemoteCurrentTitle = string.Empty;
                if (!string.IsNullOrWhiteSpace(title) && title != "제목을 불러오는 중...") _currentTitle = title;
                return;
            }
            // Waits while a download is running, or while this same URL is still inside its retry
            // block. The pending fields stay set in both cases.
            if (_busy || (string.Equals(_networkFailedCurrentUrl, url, StringComparison.Ordinal) && UnityEngine.Time.unscaledTime < _networkFailedCurrentRetryAt)) return;
            _networkFailedCurrentUrl = string.Empty;
            QueuedVideo cachedCurrentItem = null;
            // Looks for a ready, non-removed queue item with the same URL whose cached file still
            // exists, so the switch can skip downloading.
            for (int i = 0; i < _queue.Count; i++)
            {
                var candidate = _queue[i];
                if (!candidate.Removed && candidate.Ready && string.Equals(candidate.Url, url, StringComparison.Ordinal) &&
                    !string.IsNullOrWhiteSpace(candidate.CachedPath) && File.Exists(candidate.CachedPath))
                {
                    cachedCurrentItem = candidate;
                    break;
                }
            }
            // The outgoing track is archived to history before its media is stopped.
            if (_ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                ArchiveCurrentTrackForHistory();
                StopCurrentMediaForTransition(true);
            }
            _mediaReady = false; _loggedFirstFrame = false; _currentUrl = url; _currentTitle = string.IsNullOrWhiteSpace(title) ? "제목을 불러오는 중..." : title;
            _pendingRemoteCurrentUrl = string.Empty; _pendingRemoteCurrentTitle = string.Empty;
            if (cachedCurrentItem != null)
            {
                // Detaching CachedPath before marking the item Removed keeps later cleanup of
                // removed items from deleting the file that is about to play.
                _queue.Remove(cachedCurrentItem); string path = cachedCurrentItem.CachedPath; cachedCurrentItem.CachedPath = string.Empty; cachedCurrentItem.Removed = true;
                Logger.LogInfo("Client switching instantly to preloaded host track: " + cachedCurrentItem.Title);
                // After an instant switch, preloading moves on to the next queued item.
                PlayLocalFile(path); TryStartNextPreload(); return;
            }
            // The current fields are cleared, and the URL and title are handed to StartDownload
            // instead.
            _currentUrl = string.Empty; _currentTitle = string.Empty;
            Logger.LogInfo("Client downloading host current track: " + url);
            StartDownload(url, false, title);
        }

        /// <summary>
        /// True when a different host track arrived while a download ran; for example, pending B
        /// after downloading A gives true.
        /// </summary>
        private bool HasDifferentPendingRemoteCurrent(string justDownloadedUrl)
        {
            return UseRemoteNetworkAuthority && !string.IsNullOrWhiteSpace(_pendingRemoteCurrentUrl) && !string.Equals(_pendingRemoteCurrentUrl, justDownloadedUrl, StringComparison.Ordinal);
        }

        private void NotifyNetworkCurrentDownloadFailed(string url)
        {
            if (UseRemoteNetworkAuthority && !string.IsNullOrWhiteSpace(url))
            {
                // Blocks retries of this URL in TryApplyPendingRemoteCurrent for 15 seconds of
                // unscaled time.
                _networkFailedCurrentUrl = url; _networkFailedCurrentRetryAt = UnityEngine.Time.unscaledTime + 15f; _status = "현재 동기화 영상 다운로드에 실패했습니다. 15초 뒤 자동으로 다시 시도합니다.";
            }
        }

        /// <summary>
        /// Replaces _queue with the host's order and contents. Local items absent from the snapshot
        /// are marked Removed and their cached files deleted.
        /// </summary>
        private void ReconcileRemoteQueue(List<RemoteQueueState> incoming)
        {
            if (!UseRemoteNetworkAuthority) return;
            // A local item the host no longer lists, or has replaced, is marked Removed and its
            // cached file deleted.
            void DropLocalItem(QueuedVideo dropped) { dropped.Removed = true; if (!string.IsNullOrWhiteSpace(dropped.CachedPath)) _pipeline.DeleteCachedFile(dropped.CachedPath); }
            var existing = _queue.ToDictionary(q => q.Id, q => q);
            var present = new HashSet<int>(incoming.Select(q => q.Id));
            foreach (var q in _queue.ToArray())
            {
                if (!present.Contains(q.Id)) DropLocalItem(q);
            }
            var next = new List<QueuedVideo>(incoming.Count);
            foreach (var remote in incoming)
            {
                string normalizedRemoteUrl;
                if (!TryValidateReceivedYouTubeUrl(remote.Url, out normalizedRemoteUrl, $"remote queue reconcile item {remote.Id}")) continue;
                remote.Url = normalizedRemoteUrl;
                QueuedVideo q;
                // A local item is reused only when both id and URL match, which keeps its preload
                // state; otherwise a fresh item waiting for preload is created.
                if (!existing.TryGetValue(remote.Id, out q) || !string.Equals(q.Url, remote.Url, StringComparison.Ordinal))
                {
                    if (q != null) DropLocalItem(q);
                    q = new QueuedVideo { Id = remote.Id, Url = remote.Url, Title = string.IsNullOrWhiteSpace(remote.Title) ? "제목을 불러오는 중..." : remote.Title, PreloadStatus = "미리 받기 대기" };
                }
                else if (!string.IsNullOrWhiteSpace(remote.Title) && remote.Title != "제목을 불러오는 중...") q.Title = remote.Title;
                q.Removed = false;
                next.Add(q);
            }
            _queue.Clear();
            _queue.AddRange(next);
            // Guarded because Max throws on an empty sequence. Local 4 with incoming ids 3 and 9
            // gives 9, keeping ids at least as high as the host's.
            if (incoming.Count > 0) _nextQueueItemId = Math.Max(_nextQueueItemId, incoming.Max(x => x.Id));
            TryStartNextPreload();
        }

        /// <summary>
        /// Rebuilds _history from the host list, reusing old local entries matched by URL rather
        /// than id so their cached files can be kept.
        /// </summary>
        private void ReconcileRemoteHistory(List<RemoteQueueState> incoming)
        {
            if (!UseRemoteNetworkAuthority) return;
            var oldHistory = _history.ToArray();
            var next = new List<QueuedVideo>(incoming.Count);
            foreach (var remote in incoming)
            {
                string normalizedRemoteUrl;
                if (!TryValidateReceivedYouTubeUrl(remote.Url, out normalizedRemoteUrl, $"remote history reconcile item {remote.Id}")) continue;
                QueuedVideo existing = oldHistory.FirstOrDefault(h => !h.Removed && string.Equals(h.Url, normalizedRemoteUrl, StringComparison.Ordinal));
                var item = existing ?? new QueuedVideo
                {
                    Id = remote.Id,
                    Url = normalizedRemoteUrl,
                    Title = string.IsNullOrWhiteSpace(remote.Title) ? "YouTube 영상" : remote.Title,
                    Ready = false,
                    PreloadStarted = true,
                    PreloadStatus = "재생 완료"
                };
                // A reused entry takes the host's id, so later history requests by id refer to the
                // same item on both sides.
                item.Id = remote.Id;
                item.Url = normalizedRemoteUrl;
                if (!string.IsNullOrWhiteSpace(remote.Title)) item.Title = remote.Title;
                item.Removed = false;
                item.PreloadStatus = "재생 완료";
                next.Add(item);
            }
            // Old history files are deleted unless a new entry keeps them or they are the file now
            // playing. Paths are compared case-insensitively.
            var retainedPaths = new HashSet<string>(next.Where(x => !string.IsNullOrWhiteSpace(x.CachedPath)).Select(x => x.CachedPath), StringComparer.OrdinalIgnoreCase);
            foreach (var old in oldHistory)
            {
                if (!string.IsNullOrWhiteSpace(old.CachedPath) &&
                    !retainedPaths.Contains(old.CachedPath) &&
                    !string.Equals(old.CachedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    _pipeline.DeleteCachedFile(old.CachedPath);
                }
            }
            _history.Clear();
            _history.AddRange(next);
            if (incoming.Count > 0) _nextQueueItemId = Math.Max(_nextQueueItemId, incoming.Max(x => x.Id));
        }

        internal static bool EnsureCreated()
        {
            // Searches every loaded Plugin object, including inactive ones, before creating
            // anything; exceptions from the search are ignored.
            if (Instance == null)
            {
                try
                {
                    foreach (var candidate in Resources.FindObjectsOfTypeAll<Plugin>())
                    {
                        if (candidate == null || candidate.gameObject == null) continue;
                        Instance = candidate;
                        break;
                    }
                }
                catch { }
            }
            // Returns true only when a new persistent object had to be created.
            if (Instance != null) return false;
            var go = new GameObject("LethalTubeTV.PersistentRuntime");
            // Keeps the runtime object alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Plugin>();
            return true;
        }

        internal static bool TryHandleTvPowerOverride(TVScript tv, bool on)
        {
            var plugin = Instance;
            // Returns false only when there is no plugin or no TV. Every other path returns true,
            // including the exception fallback below.
            if (plugin == null || tv == null) return false;
            try
            {
                plugin._tv = tv;
                plugin.EnsureCustomPlayer();
                plugin.IsolateVanillaVideoPlayer();
                plugin.SuppressVanillaTvAudio();
                tv.tvOn = on;
                // The reflected method is looked up once and cached; if it is not found, the
                // invocation is skipped.
                plugin._setTvScreenMaterialMethod ??= typeof(TVScript).GetMethod("SetTVScreenMaterial", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                plugin._setTvScreenMaterialMethod?.Invoke(tv, new object[] { on });
                if (!on)
                {
                    // Resetting the idle-logo flag while the TV is off lets the logo be applied
                    // again on the next power-on.
                    plugin._idleLogoApplied = false;
                    try
                    {
                        if (plugin._customPlayer != null && plugin._customPlayer.isPlaying) plugin._customPlayer.Pause();
                        if (plugin._customAudio != null && plugin._customAudio.isPlaying) plugin._customAudio.Pause();
                    }
                    catch { }
                }
                else if (!plugin._ownsPlayback || !plugin._mediaReady)
                {
                    // When powered on without ready, owned playback, the idle logo is shown
                    // instead of a blank screen.
                    plugin.ShowIdleLogo(true);
                }
                plugin.Logger?.LogInfo("TV power handled by LethalTubeTV override: " + (on ? "ON" : "OFF"));
                return true;
            }
            catch (Exception ex)
            {
                plugin.Logger?.LogWarning("TV power override warning: " + ex.Message);
                // Even after a failure, the power flag and screen material are still set so the TV
                // reflects the requested state.
                try { tv.tvOn = on; plugin._setTvScreenMaterialMethod?.Invoke(tv, new object[] { on }); } catch { }
                return true;
            }
        }

        internal static bool ShouldBlockQuickMenu()
        {
            // Blocks while the UI is open, or up to and including the recorded frame.
            return UiOpen || Time.frameCount <= _suppressQuickMenuThroughFrame;
        }

        internal static void SuppressQuickMenuForFrames(int frames = 2)
        {
            // With frameCount 100 and frames 2, the menu is blocked through frame 102. A value of
            // 0 is raised to 1, and an existing later frame is never lowered.
            _suppressQuickMenuThroughFrame = Mathf.Max(_suppressQuickMenuThroughFrame, Time.frameCount + Mathf.Max(1, frames));
        }

        /// <summary>
        /// English wins outright; otherwise the Korean text is looked up in the Japanese table,
        /// then the Simplified Chinese one. A missing key falls back to the Korean text.
        /// </summary>
        private string L(string korean, string english)
        {
            if (UseEnglish) return english;
            string translated;
            if (UseJapanese && JapaneseTexts.TryGetValue(korean, out translated)) return translated;
            if (UseChineseSimplified && ChineseSimplifiedTexts.TryGetValue(korean, out translated)) return translated;
            return korean;
        }

        private string LocalizeStatus(string input)
        {
            // Null becomes an empty string, and an empty string passes through unchanged.
            if (string.IsNullOrEmpty(input)) return input ?? string.Empty;
            if (UseEnglish) return TranslateText(input, StatusEnglish, StatusPrefixEnglish);
            if (UseJapanese || UseChineseSimplified)
            {
                const string preloadPrefix = "다음 영상을 미리 받는 중입니다. 준비되는 즉시 자동으로 넘어갑니다. (";
                const string preparePrefix = "다음 영상 미리 받기 마무리 중... (";
                // The two prefixed wrappers hold another status inside parentheses. That inner
                // part is localized recursively and then rewrapped in the target language with
                // full-width parentheses.
                if (input.StartsWith(preloadPrefix, StringComparison.Ordinal) && input.EndsWith(")", StringComparison.Ordinal))
                {
                    string inner = LocalizeStatus(input.Substring(preloadPrefix.Length, input.Length - preloadPrefix.Length - 1));
                    if (!UseJapanese) return "正在预加载下一首，准备完成后自动切换。（" + inner + "）";
                    return "次の動画を事前ダウンロード中です。準備でき次第切り替えます。（" + inner + "）";
                }
                if (input.StartsWith(preparePrefix, StringComparison.Ordinal) && input.EndsWith(")", StringComparison.Ordinal))
                {
                    string inner = LocalizeStatus(input.Substring(preparePrefix.Length, input.Length - preparePrefix.Length - 1));
                    if (!UseJapanese) return "正在完成下一首预加载...（" + inner + "）";
                    return "次の動画の事前ダウンロードを完了中...（" + inner + "）";
                }
                // Counted statuses are tried before the general table and prefix translation.
                string counted = LocalizeCountedStatus(input);
                if (counted != null) return counted;
                return UseJapanese ? TranslateText(input, JapaneseTexts, JapanesePrefixes) : TranslateText(input, ChineseSimplifiedTexts, ChineseSimplifiedPrefixes);
            }
            // With no language option set, the Korean text is returned unchanged.
            return input;
        }
    }
}
