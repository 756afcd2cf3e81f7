/*
 * Keeps a client's player in step with the host and runs the persistent runtime behind it. A host
 * snapshot message is parsed in full and validated before any state changes. The result is then
 * applied in a fixed order: the remote clock fields, the current track through
 * ApplyRemoteCurrentState and TryApplyPendingRemoteCurrent, and then the queue and history
 * reconcilers. These share _currentUrl, _queue, _history, the pending-track fields and _status. On
 * the runtime side, one Plugin instance is created or adopted, config is bound in Awake, and
 * external tools are set up on a worker thread. That worker hands results back through
 * _mainThreadActions, which Update drains before it maintains the TV and synced devices.
 */
using System;
using System.Collections.Concurrent;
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
using UnityEngine.SceneManagement;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// The read order is fixed: appId, revision, server time, session flag, current URL and
        /// title, playing flag, position, queue count, the queue triples (id, URL, title), history
        /// count, then the history triples.
        /// </summary>
        private void OnNetworkSnapshot(ulong senderClientId, FastBufferReader reader)
        {
            // Only non-host clients act on snapshots, and only when the snapshot comes from the
            // server's client id; anything else is dropped unread.
            if (_networkManager == null || _networkManager.IsHost || senderClientId != NetworkManager.ServerClientId) return;
            try
            {
                reader.ReadValueSafe(out int appId);
                // A payload whose appId is not 2 is ignored before anything else is read.
                if (appId != 2) return;
                reader.ReadValueSafe(out long revision);
                reader.ReadValueSafe(out double serverTime);
                reader.ReadValueSafe(out bool hasSession);
                reader.ReadValueSafe(out string currentUrlRaw);
                reader.ReadValueSafe(out string currentTitle);
                reader.ReadValueSafe(out bool playing);
                reader.ReadValueSafe(out double position);
                reader.ReadValueSafe(out int queueCount);
                // Stale snapshots stop here, before any field is stored. With a stored revision of
                // 7, an incoming 7 is dropped and an incoming 8 is accepted. The rest of the
                // payload is simply left unread.
                if (revision <= _remoteSnapshotRevision) return;

                string currentUrl;
                if (hasSession && !string.IsNullOrWhiteSpace(currentUrlRaw))
                {
                    // An invalid current URL rejects the whole snapshot, so the stored revision
                    // does not advance and the same revision could be accepted later.
                    if (!TryValidateReceivedYouTubeUrl(currentUrlRaw, out currentUrl, "host snapshot current track"))
                    {
                        _status = "방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다.";
                        return;
                    }
                }
                else
                {
                    currentUrl = string.Empty;
                }

                // The count is clamped before allocating, so a negative count becomes 0 and a very
                // large count is capped at MaxNetworkQueueItems.
                queueCount = Math.Max(0, Math.Min(queueCount, MaxNetworkQueueItems));
                var queuedItems = new List<RemoteQueueState>(queueCount);
                for (int i = 0; i < queueCount; i++)
                {
                    reader.ReadValueSafe(out int id); reader.ReadValueSafe(out string itemUrlRaw); reader.ReadValueSafe(out string title);
                    // All three fields are read before validation, so skipping an invalid item
                    // still leaves the reader on the next item's id.
                    if (TryValidateReceivedYouTubeUrl(itemUrlRaw, out string itemUrl, $"host snapshot queue item {id}"))
                        queuedItems.Add(new RemoteQueueState { Id = id, Url = itemUrl, Title = title ?? string.Empty });
                }
                reader.ReadValueSafe(out int historyCount);
                historyCount = Math.Max(0, Math.Min(historyCount, MaxNetworkQueueItems));
                var historyItems = new List<RemoteQueueState>(historyCount);
                for (int i = 0; i < historyCount; i++)
                {
                    reader.ReadValueSafe(out int id); reader.ReadValueSafe(out string itemUrlRaw); reader.ReadValueSafe(out string title);
                    if (TryValidateReceivedYouTubeUrl(itemUrlRaw, out string itemUrl, $"host snapshot history item {id}"))
                        historyItems.Add(new RemoteQueueState { Id = id, Url = itemUrl, Title = title ?? string.Empty });
                }

                // Fields are assigned only after the whole payload has parsed, so a read exception
                // caught below leaves the previous snapshot and revision intact.
                _networkHandshakeAccepted = true;
                _networkSnapshotReceived = true;
                _remoteSnapshotRevision = revision;
                _remoteCurrentUrl = currentUrl ?? string.Empty;
                _remoteCurrentTitle = currentTitle ?? string.Empty;
                _remotePlaybackRunning = playing;
                // A negative position from the host is stored as 0.
                _remotePlaybackTime = Math.Max(0d, position);
                _remoteSnapshotServerTime = serverTime;
                // The current track is applied before the queue is reconciled. That lets
                // TryApplyPendingRemoteCurrent take a preloaded copy of the new track from the old
                // queue before reconciliation drops and deletes items the host no longer lists.
                ApplyRemoteCurrentState(hasSession, _remoteCurrentUrl, _remoteCurrentTitle);
                ReconcileRemoteQueue(queuedItems);
                ReconcileRemoteHistory(historyItems);
            }
            catch (Exception e) { Logger.LogWarning("Failed to read LethalTubeTV host snapshot: " + e.Message); }
        }

        /// <summary>
        /// Turns the last snapshot into the shared clock. While playing, the time elapsed on the
        /// server is added: position 30 captured at server time 100, read at server time 104.5,
        /// gives 34.5. A non-positive elapsed time adds nothing, so the clock never runs backwards.
        /// </summary>
        private void ApplyRemoteNetworkClock()
        {
            if (!UseRemoteNetworkAuthority || _networkManager == null) return;
            double position = _remotePlaybackTime;
            if (_remotePlaybackRunning)
            {
                double elapsed = _networkManager.ServerTime.Time - _remoteSnapshotServerTime;
                if (elapsed > 0d) position += elapsed;
            }
            _sharedPlaybackTime = Math.Max(0d, position);
            // The derived position is anchored to the current unscaled time together with the
            // running flag.
            _sharedPlaybackAnchorUnscaledTime = Time.unscaledTime;
            _sharedPlaybackRunning = _remotePlaybackRunning;
            _handlingSharedTrackEnd = false;
        }

        private void ApplyRemoteCurrentState(bool hasSession, string currentUrl, string currentTitle)
        {
            // The URL is validated and replaced by its normalized form through the out parameter,
            // so the comparisons below use the same form as _currentUrl.
            if (hasSession && !string.IsNullOrWhiteSpace(currentUrl) && !TryValidateReceivedYouTubeUrl(currentUrl, out currentUrl, "remote current-state apply"))
            {
                _status = "방장으로부터 유효하지 않은 YouTube URL을 받아 무시했습니다.";
                return;
            }

            // With no session or no URL, the pending track and the remembered download failure are
            // cleared, and local playback stops only if something is loading, owned, ready or
            // recorded as current.
            if (!hasSession || string.IsNullOrWhiteSpace(currentUrl))
            {
                _pendingRemoteCurrentUrl = string.Empty;
                _pendingRemoteCurrentTitle = string.Empty;
                _networkFailedCurrentUrl = string.Empty;
                if (_busy || _ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentUrl))
                {
                    StopPlayback();
                }
                _status = "방장 대기열 비어 있음 · 바닐라 장치 사용 중";
                return;
            }

            // Ordinal match with the track already current: only the title may change, and the
            // placeholder title never overwrites a real one.
            if (string.Equals(_currentUrl, currentUrl, StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(currentTitle) && currentTitle != "제목을 불러오는 중...")
                    _currentTitle = currentTitle;
                return;
            }

            // A different track is stored as pending first. If TryApplyPendingRemoteCurrent cannot
            // switch now (busy, or inside a failure back-off), the pending URL remains set.
            _pendingRemoteCurrentUrl = currentUrl;
            _pendingRemoteCurrentTitle = string.IsNullOrWhiteSpace(currentTitle) ? "제목을 불러오는 중..." : currentTitle;
            TryApplyPendingRemoteCurrent();
        }

        /// <summary>
        /// Switches the local player to the pending host track, either from a ready preloaded queue
        /// item or by starting a download. It returns early without clearing pending while busy or
        /// while the same URL is inside its 15-second failure back-off.
        /// </summary>
        private void TryApplyPendingRemoteCurrent()
        {
            if (!UseRemoteNetworkAuthority || string.IsNullOrWhiteSpace(_pendingRemoteCurrentUrl)) return;
            var url = _pendingRemoteCurrentUrl;
            var title = _pendingRemoteCurrentTitle;
            // An invalid pending URL is discarded outright rather than kept for retry.
            if (!TryValidateReceivedYouTubeUrl(url, out url, "pending remote track download"))
            {
                _pendingRemoteCurrentUrl = string.Empty;
                _pendingRemoteCurrentTitle = string.Empty;
                _status = "유효하지 않은 원격 YouTube URL을 차단했습니다.";
                return;
            }
            // The pending track is already current, so pending is cleared and only a
            // non-placeholder title is copied.
            if (string.Equals(_currentUrl, url, StringComparison.Ordinal))
            {
                _pendingRemoteCurrentUrl = string.Empty;
                _pendingRemoteCurrentTitle = string.Empty;
                if (!string.IsNullOrWhiteSpace(title) && title != "제목을 불러오는 중...") _currentTitle = title;
                return;
            }
            if (_busy) return;
            // A URL that recently failed is not retried before _networkFailedCurrentRetryAt. Any
            // other URL clears the failure record on the next line.
            if (string.Equals(_networkFailedCurrentUrl, url, StringComparison.Ordinal) && Time.unscaledTime < _networkFailedCurrentRetryAt) return;
            _networkFailedCurrentUrl = string.Empty;

            // Consume a fully prepared cache entry of this track instead of re-downloading it.
            QueuedVideo instantTrack = null;
            // An item counts only if it is not Removed, is Ready, matches the URL exactly and its
            // cached file still exists on disk.
            for (int i = 0; i < _queue.Count; i++)
            {
                QueuedVideo item = _queue[i];
                if (!item.Removed && item.Ready && string.Equals(item.Url, url, StringComparison.Ordinal) &&
                    !string.IsNullOrWhiteSpace(item.CachedPath) && File.Exists(item.CachedPath))
                {
                    instantTrack = item;
                    break;
                }
            }

            // Whatever is loaded or playing is archived to history and stopped before the new
            // track's fields are written.
            if (_ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                ArchiveCurrentTrackForHistory();
                StopCurrentMediaForTransition(true);
            }
            _mediaReady = false;
            _loggedFirstFrame = false;
            _currentUrl = url;
            _currentTitle = string.IsNullOrWhiteSpace(title) ? "제목을 불러오는 중..." : title;
            _pendingRemoteCurrentUrl = string.Empty;
            _pendingRemoteCurrentTitle = string.Empty;

            if (instantTrack != null)
            {
                // The item leaves the queue and loses its CachedPath before playback. This way a
                // later queue reconcile or deletion cannot delete the file now being played.
                _queue.Remove(instantTrack);
                string cachedPath = instantTrack.CachedPath;
                instantTrack.CachedPath = string.Empty;
                instantTrack.Removed = true;
                Logger.LogInfo("Client switching instantly to preloaded host track: " + instantTrack.Title);
                PlayLocalFile(cachedPath);
                TryStartNextPreload();
                return;
            }

            // On the download path, current URL and title are cleared again, so no track is
            // recorded as current while it downloads; the requested URL and title go only to
            // StartDownload.
            _currentUrl = string.Empty;
            _currentTitle = string.Empty;
            Logger.LogInfo("Client downloading host current track: " + url);
            StartDownload(url, false, title);
        }

        /// <summary>
        /// Returns true when another pending host track has arrived since this download began.
        /// Pending B after downloading A gives true; pending A, or no pending URL, gives false.
        /// </summary>
        private bool HasDifferentPendingRemoteCurrent(string justDownloadedUrl)
        {
            return UseRemoteNetworkAuthority && !string.IsNullOrWhiteSpace(_pendingRemoteCurrentUrl) &&
                !string.Equals(_pendingRemoteCurrentUrl, justDownloadedUrl, StringComparison.Ordinal);
        }

        /// <summary>
        /// Records the failed URL with a retry time 15 seconds ahead. TryApplyPendingRemoteCurrent
        /// refuses that same URL until then.
        /// </summary>
        private void NotifyNetworkCurrentDownloadFailed(string url)
        {
            if (!UseRemoteNetworkAuthority || string.IsNullOrWhiteSpace(url)) return;
            _networkFailedCurrentUrl = url;
            _networkFailedCurrentRetryAt = Time.unscaledTime + 15f;
            _status = "현재 동기화 영상 다운로드에 실패했습니다. 15초 뒤 자동으로 다시 시도합니다.";
        }

        /// <summary>
        /// Makes the local queue match the host's order and ids. A local item is reused only when
        /// both its Id and its URL match, which keeps its preload progress. Otherwise it is dropped
        /// and rebuilt as a fresh item waiting to preload.
        /// </summary>
        private void ReconcileRemoteQueue(List<RemoteQueueState> incoming)
        {
            if (!UseRemoteNetworkAuthority) return;
            // A local item the host no longer lists, or has replaced, is marked Removed and its
            // cached file deleted.
            void DropLocalItem(QueuedVideo dropped) { dropped.Removed = true; if (!string.IsNullOrWhiteSpace(dropped.CachedPath)) _pipeline.DeleteCachedFile(dropped.CachedPath); }
            var existing = _queue.ToDictionary(q => q.Id, q => q);
            var incomingIds = new HashSet<int>(incoming.Select(q => q.Id));

            // Iterates over a copy, and only marks items and deletes files here; the list itself
            // is rebuilt further down.
            foreach (var old in _queue.ToArray())
            {
                if (!incomingIds.Contains(old.Id)) DropLocalItem(old);
            }

            var reordered = new List<QueuedVideo>(incoming.Count);
            foreach (var remote in incoming)
            {
                if (!TryValidateReceivedYouTubeUrl(remote.Url, out string remoteUrl, $"remote queue reconcile item {remote.Id}"))
                    continue;
                remote.Url = remoteUrl;
                // A missing id, or the same id with a different URL, both lead to a new item. In
                // the second case the old item and its cached file are dropped first.
                if (!existing.TryGetValue(remote.Id, out var item) || !string.Equals(item.Url, remote.Url, StringComparison.Ordinal))
                {
                    if (item != null) DropLocalItem(item);
                    item = new QueuedVideo
                    {
                        Id = remote.Id,
                        Url = remote.Url,
                        Title = string.IsNullOrWhiteSpace(remote.Title) ? "제목을 불러오는 중..." : remote.Title,
                        PreloadStatus = "미리 받기 대기"
                    };
                }
                else if (!string.IsNullOrWhiteSpace(remote.Title) && remote.Title != "제목을 불러오는 중...")
                {
                    item.Title = remote.Title;
                }
                // Reused items are un-marked in case an earlier pass had set Removed on them.
                item.Removed = false;
                reordered.Add(item);
            }

            _queue.Clear();
            _queue.AddRange(reordered);
            // Raises _nextQueueItemId to at least the largest host id: local 5 with a host maximum
            // of 12 gives 12, and local 20 stays 20.
            if (incoming.Count > 0) _nextQueueItemId = Math.Max(_nextQueueItemId, incoming.Max(x => x.Id));
            TryStartNextPreload();
        }

        /// <summary>
        /// History entries are matched by normalized URL rather than by id. The first non-removed
        /// old entry with that URL is reused and takes the host's id; unmatched URLs become new
        /// entries marked as played but not ready.
        /// </summary>
        private void ReconcileRemoteHistory(List<RemoteQueueState> incoming)
        {
            if (!UseRemoteNetworkAuthority) return;
            var oldItems = _history.ToArray();
            var reconciled = new List<QueuedVideo>(incoming.Count);

            foreach (var remote in incoming)
            {
                if (!TryValidateReceivedYouTubeUrl(remote.Url, out string normalizedRemoteUrl, $"remote history reconcile item {remote.Id}"))
                    continue;
                QueuedVideo existing = oldItems.FirstOrDefault(h => !h.Removed && string.Equals(h.Url, normalizedRemoteUrl, StringComparison.Ordinal));
                if (existing == null)
                {
                    existing = new QueuedVideo
                    {
                        Id = remote.Id,
                        Url = normalizedRemoteUrl,
                        Title = string.IsNullOrWhiteSpace(remote.Title) ? "YouTube 영상" : remote.Title,
                        Ready = false,
                        PreloadStarted = true,
                        PreloadStatus = "재생 완료"
                    };
                }
                else
                {
                    existing.Id = remote.Id;
                    existing.Url = normalizedRemoteUrl;
                    if (!string.IsNullOrWhiteSpace(remote.Title)) existing.Title = remote.Title;
                    existing.Removed = false;
                    existing.PreloadStatus = "재생 완료";
                }
                reconciled.Add(existing);
            }

            // Old history files are deleted unless a reconciled entry still refers to them or they
            // are the file currently playing. Paths are compared case-insensitively.
            var keptCachePaths = new HashSet<string>(reconciled.Where(x => !string.IsNullOrWhiteSpace(x.CachedPath)).Select(x => x.CachedPath), StringComparer.OrdinalIgnoreCase);
            foreach (var old in oldItems)
            {
                if (!string.IsNullOrWhiteSpace(old.CachedPath) && !keptCachePaths.Contains(old.CachedPath) &&
                    !string.Equals(old.CachedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    _pipeline.DeleteCachedFile(old.CachedPath);
                }
            }

            _history.Clear();
            _history.AddRange(reconciled);
            // As with the queue, the shared id counter is raised to the largest history id
            // received.
            if (incoming.Count > 0) _nextQueueItemId = Math.Max(_nextQueueItemId, incoming.Max(x => x.Id));
        }


        /// <summary>
        /// Uses the bootstrap's shared log when present, otherwise the instance's own Log.
        /// </summary>
        BepInEx.Logging.ManualLogSource Logger => BootstrapPlugin.SharedLog ?? Log;
        /// <summary>
        /// Config comes only from the bootstrap, and Awake destroys the runtime if it is null.
        /// </summary>
        ConfigFile Config => BootstrapPlugin.SharedConfig;

        /// <summary>
        /// Returns true only when it had to create a new runtime object. Any existing Plugin found,
        /// including inactive ones, is adopted as Instance instead, and errors from that search are
        /// swallowed.
        /// </summary>
        internal static bool EnsureCreated()
        {
            if (Instance == null)
            {
                try
                {
                    Plugin[] allRuntimes = Resources.FindObjectsOfTypeAll<Plugin>();
                    foreach (Plugin runtime in allRuntimes)
                    {
                        if (runtime == null || runtime.gameObject == null) continue;
                        Instance = runtime;
                        break;
                    }
                }
                catch
                {
                }
            }

            if (Instance != null) return false;

            // The new object survives scene loads, and AddComponent runs Awake, which registers it
            // as Instance.
            var go = new GameObject("LethalTubeTV.PersistentRuntime");
            DontDestroyOnLoad(go);
            go.AddComponent<Plugin>();
            return true;
        }

        /// <summary>
        /// False when there is no runtime or the option is not bound yet.
        /// </summary>
        internal static bool UseVanillaBoombox => Instance?._useVanillaBoombox?.Value == true;

        /// <summary>
        /// Handles a TV power change in place of the game's code. It returns false only when there
        /// is no runtime or no TV. Otherwise it returns true, even after an exception, once the
        /// TV's power flag and screen material have been set.
        /// </summary>
        internal static bool TryHandleTvPowerOverride(TVScript tv, bool on)
        {
            Plugin p = Instance;
            if (p == null || tv == null) return false;

            try
            {
                p._tv = tv;
                p.EnsureCustomPlayer();
                p.IsolateVanillaVideoPlayer();
                p.SuppressVanillaTvAudio();

                tv.tvOn = on;
                // The screen-material method is looked up by reflection once, with public and
                // non-public binding, and cached in the field for later calls.
                p._setTvScreenMaterialMethod ??= typeof(TVScript).GetMethod("SetTVScreenMaterial", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                p._setTvScreenMaterialMethod?.Invoke(tv, new object[] { on });

                if (!on)
                {
                    // Resetting this flag lets the idle logo be applied again the next time the TV
                    // turns on.
                    p._idleLogoApplied = false;
                    try
                    {
                        if (p._customPlayer != null && p._customPlayer.isPlaying) p._customPlayer.Pause();
                        if (p._customAudio != null && p._customAudio.isPlaying) p._customAudio.Pause();
                    }
                    catch { }
                }
                else if (!p._ownsPlayback || !p._mediaReady)
                {
                    p.ShowIdleLogo(true);
                }

                p.Logger?.LogInfo($"TV power handled by LethalTubeTV override: {(on ? "ON" : "OFF")}");
                return true;
            }
            catch (Exception e)
            {
                p.Logger?.LogWarning("TV power override warning: " + e.Message);
                try
                {
                    // Fallback after a failure: at least the power flag and screen material follow
                    // the request.
                    tv.tvOn = on;
                    p._setTvScreenMaterialMethod?.Invoke(tv, new object[] { on });
                }
                catch { }
                return true;
            }
        }


        internal static bool UiOpen => Instance != null && Instance._showWindow;
        internal static bool BlockGameplayInput => UiOpen;
        internal static bool ShouldBlockQuickMenu()
        {
            // Quick-menu input stays blocked while the window is open and through the frame stored
            // by SuppressQuickMenuForFrames.
            return UiOpen || Time.frameCount <= _suppressQuickMenuThroughFrame;
        }
        internal static void SuppressQuickMenuForFrames(int frames = 2)
        {
            // The window only ever extends. At frame 100 with frames=2 it runs through 102, and
            // frames=0 still gives 101. An existing value of 105 stays 105.
            _suppressQuickMenuThroughFrame = Mathf.Max(
                _suppressQuickMenuThroughFrame,
                Time.frameCount + Mathf.Max(1, frames));
        }
        void Awake()
        {
            // A second runtime destroys itself, so the first one keeps Instance.
            if (Instance != null && Instance != this)
            {
                Logger?.LogWarning("Duplicate LethalTubeTV runtime detected; destroying duplicate.");
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            Instance = this;
            UnityEngine.Object.DontDestroyOnLoad(gameObject);

            // Without the bootstrap's logger and config, the runtime clears Instance and destroys
            // itself.
            Log = BootstrapPlugin.SharedLog ?? Log;
            if (Logger == null || Config == null)
            {
                Log?.LogError("LethalTubeTV runtime started without bootstrap logger/config; destroying runtime.");
                if (Instance == this) Instance = null;
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            // Migrate the old F6 default to H; any other chosen key is kept.
            _openKey = Config.Bind("General", "OpenKey", KeyCode.H, "TV / 붐박스 / 크루저 근처에서 YouTube 제어창을 여는 키");
            if (_openKey.Value == KeyCode.F6)
            {
                _openKey.Value = KeyCode.H;
                Config.Save();
                Logger.LogInfo("Migrated OpenKey from F6 to H.");
            }
            _interactionDistance = Config.Bind("General", "InteractionDistance", 4.5f, "TV / 붐박스 / 크루저 제어창을 열 수 있는 최대 거리");
            // The resolution is limited to 360, 480 or 720 by the acceptable-value list.
            _tvResolution = Config.Bind("Video", "TVResolution", 480,
                new ConfigDescription("TV용 YouTube 영상 해상도입니다. 기본값은 480p이며 360/480/720 중 선택할 수 있습니다.",
                    new AcceptableValueList<int>(360, 480, 720)));
            _useVanillaBoombox = Config.Bind("Boombox", "UseVanillaBoombox", false,
                "기본값(false): 붐박스 배터리 무한, 추가 무게 0kg, 다른 아이템으로 바꿔도 음악이 계속 재생됩니다. "
                + "true로 변경하면 붐박스 배터리, 무게, 아이템 전환 동작을 바닐라 방식으로 사용합니다.");
            _youtubeVolume = Config.Bind("Audio", "YouTubeVolume", 0.25f, new ConfigDescription("TV에서 재생되는 YouTube 볼륨. 0.0 = 음소거, 1.0 = 최대", new AcceptableValueRange<float>(0f, 1f)));
            _boomboxVolume = Config.Bind("Audio", "BoomboxVolume", 0.6f, new ConfigDescription("붐박스에서 재생되는 YouTube 볼륨", new AcceptableValueRange<float>(0f, 1f)));
            _cruiserVolume = Config.Bind("Audio", "CruiserVolume", 0.7f, new ConfigDescription("크루저 라디오에서 재생되는 YouTube 볼륨", new AcceptableValueRange<float>(0f, 1f)));
            _cruiserMaxDistance = Config.Bind("Audio", "CruiserMaxDistance", 22f, new ConfigDescription("크루저 YouTube 오디오가 들리는 최대 거리. 크루저 오디오는 항상 완전한 3D 거리 감쇠를 사용함.", new AcceptableValueRange<float>(5f, 60f)));
            _showNowPlayingHud = Config.Bind("UI", "ShowNowPlayingHud", true, "H 메뉴를 닫았을 때 재생 중인 장치 근처에서 현재 YouTube 제목을 표시");
            _nowPlayingHudDistance = Config.Bind("UI", "NowPlayingHudDistance", 10f, new ConfigDescription("현재 재생 HUD가 보이는 장치와의 최대 거리", new AcceptableValueRange<float>(2f, 30f)));

            // The plugin directory comes from the bootstrap, then from this assembly's location,
            // then from the BepInEx plugin path.
            string pluginDir = BootstrapPlugin.SharedPluginDir ?? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Paths.PluginPath;
            _pipeline = new MediaPipeline(pluginDir, Logger);
            // Tool setup runs after _pipeline is assigned, since it does nothing while _pipeline
            // is null.
            StartAutomaticToolSetup();
            Logger.LogInfo("LethalTubeTV 0.3.1 runtime initialized (target: Lethal Company v81)");
            Logger.LogInfo($"Press {_openKey.Value} near the TV, a boombox, or the cruiser radio to open the YouTube controls.");
        }

        /// <summary>
        /// Runs once, guarded by _toolSetupStarted, calling EnsureTools on the thread pool.
        /// Progress is logged straight from the worker, but every status change is queued for
        /// Update on the main thread. Progress only overwrites the status while nothing is loading
        /// or playing; a failure always overwrites it.
        /// </summary>
        private void StartAutomaticToolSetup()
        {
            if (_toolSetupStarted || _pipeline == null) return;
            _toolSetupStarted = true;
            _toolSetupFinished = false;
            _toolSetupError = string.Empty;

            Task.Run(() =>
            {
                ToolSetupResult result;
                try
                {
                    result = _pipeline.EnsureTools(message =>
                    {
                        Logger.LogInfo("[ToolSetup] " + message);
                        _mainThreadActions.Enqueue(() =>
                        {
                            if (!_busy && !_ownsPlayback && !_mediaReady) _status = message;
                        });
                    });
                }
                catch (Exception e)
                {
                    // An exception becomes a failed result, so the completion action is still
                    // queued and _toolSetupFinished still becomes true.
                    result = ToolSetupResult.Fail(e.Message);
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
                        _toolSetupError = result.Message;
                        _status = result.Message;
                        Logger.LogError("LethalTubeTV automatic tool setup failed: " + result.Message);
                    }
                });
            });
        }

        private TVScript FindTvIncludingInactive()
        {
            try
            {
                // An active TV is preferred; the scan of all objects below runs only when none is
                // found.
                TVScript activeTv = UnityEngine.Object.FindObjectOfType<TVScript>();
                if (activeTv != null) return activeTv;

                // Resources.FindObjectsOfTypeAll can return assets and objects from special scenes
                // such as HideAndDestroy. Only adopt an object that is physically loaded in a real
                // scene; otherwise we would permanently target a hidden prefab/stale TV instance.
                TVScript[] allTvs = Resources.FindObjectsOfTypeAll<TVScript>();
                foreach (TVScript candidate in allTvs)
                {
                    if (candidate == null || candidate.gameObject == null) continue;
                    Scene scene = candidate.gameObject.scene;
                    if (scene.IsValid() && scene.isLoaded) return candidate;
                }
            }
            catch (Exception e)
            {
                Logger.LogDebug("TV discovery warning: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Each frame drains queued actions, syncs the network state, keeps UI input captured,
        /// looks for the TV, maintains its screen and audio, and then updates the synced devices.
        /// </summary>
        void Update()
        {
            // Each queued action runs inside its own try/catch, so one failing action is logged
            // without stopping the rest. Actions enqueued during the drain also run this frame.
            while (_mainThreadActions.TryDequeue(out var action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logger.LogError(e);
                }
            }

            UpdateNetworkSync();

            if (_showWindow) KeepUiInputCaptured();

            // FindObjectOfType is expensive enough that it must be throttled.
            if (Time.unscaledTime >= _nextTvSearchTime)
            {
                // The search runs at most every 2 seconds, and only while no TV is held; a
                // destroyed TV compares equal to null and triggers a new search.
                _nextTvSearchTime = Time.unscaledTime + 2f;
                if (_tv == null) _tv = FindTvIncludingInactive();
            }

            if (_tv != null)
            {
                try
                {
                    // The custom player, vanilla isolation and audio suppression are re-applied
                    // every frame the TV exists, and the custom audio volume follows the config
                    // clamped to 0–1.
                    EnsureCustomPlayer();
                    IsolateVanillaVideoPlayer();
                    SuppressVanillaTvAudio();
                    if (_customAudio != null) _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);

                    // The first reading only sets a baseline, so the TV's initial power state is
                    // not logged as a change.
                    if (!_haveObservedTvPower)
                    {
                        _lastObservedTvOn = _tv.tvOn;
                        _haveObservedTvPower = true;
                    }

                    bool isOn = _tv.tvOn;
                    // A power change made outside the override is logged and re-arms the idle
                    // logo.
                    if (isOn != _lastObservedTvOn)
                    {
                        _lastObservedTvOn = isOn;
                        _idleLogoApplied = false;
                        Logger.LogInfo($"TV power changed by game/player: {(isOn ? "ON" : "OFF")}");
                    }

                    // Without owned, ready media, the screen material follows the TV's power and
                    // the idle logo is shown while it is on. During owned playback, the logo flag
                    // is just cleared.
                    if (!_ownsPlayback || !_mediaReady)
                    {
                        if (isOn)
                        {
                            _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { true });
                            ShowIdleLogo(false);
                        }
                        else
                        {
                            _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { false });
                            _idleLogoApplied = false;
                        }
                    }
                    else
                    {
                        _idleLogoApplied = false;
                    }
                }
                catch (Exception e)
                {
                    Logger.LogDebug("TV presentation maintenance warning: " + e.Message);
                }
            }

            UpdateSyncedPlaybackDevices();
        }
    }
}
