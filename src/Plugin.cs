/*
 * Keeps the add-on's multiplayer state in step over Netcode named messages, with the host as the
 * authority and remote clients relaying their requests to it. UpdateNetworkSync drives everything:
 * it follows the NetworkManager singleton and registers or drops the message handlers as sessions
 * start, change or end. It enforces a version handshake on the host, sends periodic snapshots, and
 * retries the client's hello. A client counts as following the host only after the host
 * acknowledges its hello and a snapshot arrives. Until then, the queue requests from the
 * TrySendNetwork* helpers are withheld with a waiting status. Clients also report whether they
 * have a working playback device, and the host tracks this with expiry times.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        public const string PluginGuid = "elnevex.lethaltubetv";
        public const string PluginName = "LethalTubeTV";
        public const string PluginVersion = "0.3.5";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        // --- Network sync ---
        private const int NetworkProtocol = 2;
        private const string MsgHello = "elnevex.lethaltubetv.hello";
        private const string MsgHelloAck = "elnevex.lethaltubetv.helloAck";
        private const string MsgSnapshot = "elnevex.lethaltubetv.snapshot";
        private const string MsgRequest = "elnevex.lethaltubetv.request";
        private const string MsgPlaybackPresence = "elnevex.lethaltubetv.presence";
        /// <summary>
        /// Clients resend presence at least this often, in seconds. The host's 2.5 s timeout
        /// therefore allows about three missed messages before a client counts as inactive.
        /// </summary>
        private const float PlaybackPresenceInterval = 0.65f;
        private const float PlaybackPresenceTimeout = 2.5f;
        /// <summary>
        /// A remote client gets this many seconds after connecting or being seen by a newly started
        /// host to send a matching hello, or the host disconnects it.
        /// </summary>
        private const float HandshakeTimeoutSeconds = 5f;
        private const float SnapshotIntervalSeconds = 0.4f;
        private const int MaxNetworkQueueItems = 64;
        /// <summary>
        /// This cap is the longest URL accepted from the network and also the largest size the
        /// hello and ack writers may grow to.
        /// </summary>
        private const int MaxNetworkUrlLength = 2048;

        private Unity.Netcode.NetworkManager _networkManager;
        private CustomMessagingManager _customMessaging;
        private bool _networkHandlersRegistered;
        private bool _networkSessionWasActive;
        private float _nextNetworkHelloAt;
        private bool _networkHandshakeAccepted;
        private bool _networkSnapshotReceived;
        private float _nextNetworkSnapshotAt;
        private long _networkSnapshotRevision;
        private bool _remotePlaybackRunning;
        private double _remotePlaybackTime;
        private double _remoteSnapshotServerTime;
        private long _remoteSnapshotRevision;
        private float _networkFailedCurrentRetryAt;
        private float _nextPresenceMessageAt;
        private bool _lastPresenceOn;

        /// <summary>
        /// True only while a NetworkManager has been captured by InitializeNetworkSync and is still
        /// listening.
        /// </summary>
        private bool NetworkSessionAvailable
        {
            get { return _networkManager != null && _networkManager.IsListening; }
        }

        private bool IsNetworkClientNonHost
        {
            // A host is also a client in Netcode, so this excludes the host explicitly. Only pure
            // remote clients relay requests instead of acting locally.
            get { return NetworkSessionAvailable && _networkManager.IsClient && !_networkManager.IsHost; }
        }

        private bool UseRemoteNetworkAuthority
        {
            // Both flags start true on the host, but this is still false there because
            // IsNetworkClientNonHost is false.
            get { return IsNetworkClientNonHost && _networkHandshakeAccepted && _networkSnapshotReceived; }
        }

        private ManualLogSource Logger
        {
            // Prefers the bootstrap plugin's shared log and falls back to the static Log when that
            // is null.
            get { return BootstrapPlugin.SharedLog ?? Log; }
        }

        private ConfigFile Config
        {
            get { return BootstrapPlugin.SharedConfig; }
        }

        private int _nextQueueItemId;
        private float _nextDeviceSyncSearchTime;
        private FieldInfo _cruiserRadioOnField;
        private bool _preloadWorkerRunning;
        private AudioClip _syncedAudioClip;
        private bool _syncedAudioClipLoading;
        private int _syncedAudioClipLoadToken;
        private double _sharedPlaybackTime;
        private float _sharedPlaybackAnchorUnscaledTime;
        private bool _sharedPlaybackRunning;
        private bool _handlingSharedTrackEnd;
        private ConfigEntry<KeyCode> _openKey;
        private ConfigEntry<string> _uiLanguage;
        private ConfigEntry<float> _interactionDistance;
        private ConfigEntry<int> _tvResolution;
        private ConfigEntry<bool> _useVanillaBoombox;
        private ConfigEntry<float> _youtubeVolume;
        private ConfigEntry<float> _boomboxVolume;
        private ConfigEntry<float> _cruiserVolume;
        private ConfigEntry<float> _cruiserMaxDistance;
        private ConfigEntry<bool> _showNowPlayingHud;
        private ConfigEntry<float> _nowPlayingHudDistance;
        /// <summary>
        /// Reads as false whenever the plugin instance or its config entry does not exist yet.
        /// </summary>
        internal static bool UseVanillaBoombox { get { return Instance != null && Instance._useVanillaBoombox != null && Instance._useVanillaBoombox.Value; } }

        private TVScript _tv;
        private float _nextTvSearchTime;
        private bool _showWindow;
        private bool _busy;
        private bool _ownsPlayback;
        private bool _loggedFirstFrame;
        private bool _mediaReady;
        private bool _haveObservedTvPower;
        private bool _lastObservedTvOn;
        private int _loadToken;
        private CursorLockMode _previousCursorLock;
        private bool _previousCursorVisible;
        private PlayerControllerB _uiPlayer;
        private FieldInfo _disableLookInputField;
        private bool _previousDisableLookInput;
        private bool _capturedLookInput;
        private FieldInfo _disableMoveInputField;
        private bool _previousDisableMoveInput;
        private bool _capturedMoveInput;
        private bool _previousIsTypingChat;
        private bool _capturedTypingChat;
        private object _gameInputTarget;
        private MethodInfo _deactivateGameInputMethod;
        private MethodInfo _activateGameInputMethod;
        private bool _gameInputDeactivated;
        internal static bool UiOpen { get { return Instance != null && Instance._showWindow; } }

        /// <summary>
        /// Gameplay input is blocked exactly while the window is shown.
        /// </summary>
        internal static bool BlockGameplayInput { get { return UiOpen; } }

        private bool _clearGuiFocusOnNextDraw;
        private bool _focusUrlOnNextRepaint;
        private bool _showQueuePanel;
        private Vector2 _queueScroll;







        /// <summary>
        /// Defaults to "Korean" before config is bound. The Use* checks below compare
        /// case-insensitively, so "english" also selects English, and an unknown value selects none
        /// of the three.
        /// </summary>
        private string UiLanguage { get { return _uiLanguage == null ? "Korean" : _uiLanguage.Value; } }
        private bool UseEnglish { get { return string.Equals(UiLanguage, "English", StringComparison.OrdinalIgnoreCase); } }
        private bool UseJapanese { get { return string.Equals(UiLanguage, "Japanese", StringComparison.OrdinalIgnoreCase); } }
        private bool UseChineseSimplified { get { return string.Equals(UiLanguage, "ChineseSimplified", StringComparison.OrdinalIgnoreCase); } }

        private GUIStyle _panelStyle;
        private GUIStyle _headerStyle;
        private GUIStyle _titleStyle;
        private GUIStyle _subtitleStyle;
        private GUIStyle _labelStyle;
        private GUIStyle _statusStyle;
        private GUIStyle _inputStyle;
        private GUIStyle _buttonStyle;
        private GUIStyle _dangerButtonStyle;
        private GUIStyle _smallDangerButtonStyle;
        private GUIStyle _queueItemStyle;
        private GUIStyle _playingQueueItemStyle;
        private GUIStyle _nowPlayingStyle;
        private GUIStyle _nowPlayingShadowStyle;
        private GUIStyle _summaryCardStyle;
        private GUIStyle _progressTrackStyle;
        private GUIStyle _progressFillStyle;
        private GUIStyle _sliderTrackStyle;
        private GUIStyle _sliderThumbStyle;
        private GUIStyle _volumeTrackStyle;
        private GUIStyle _volumeFillStyle;
        private Texture2D _panelTexture;
        private Texture2D _headerTexture;
        private Texture2D _accentTexture;
        private Texture2D _mutedTexture;
        private Texture2D _playingPanelTexture;
        private Texture2D _fieldTexture;
        private Texture2D _statusTexture;
        private Texture2D _playingTexture;
        private Texture2D _buttonTexture;
        private Texture2D _buttonHoverTexture;
        private Texture2D _dangerTexture;
        private Texture2D _dangerHoverTexture;
        private Texture2D _fieldFocusTexture;
        private Texture2D _progressFillTexture;
        private Texture2D _sliderThumbTexture;
        private GameObject _videoPlayerHost;
        private VideoPlayer _customPlayer;
        private VideoPlayer _originalPlayer;
        private RenderTexture _tvScreenTargetTexture;
        private RenderTexture _vanillaVideoSinkTexture;
        private Texture2D _idleLogoTexture;
        private bool _idleLogoApplied;
        private bool _originalVideoStateCaptured;
        private bool _originalVideoEnabledBefore;
        private RenderTexture _originalVideoTargetBefore;
        private VideoAudioOutputMode _originalVideoAudioModeBefore;
        private float _lastCustomVideoFrameAdvanceTime;
        private float _customVideoSeekGraceUntil;
        private float _nextCustomVideoResyncTime;
        private bool _customVideoAwaitingSeekFrame;
        private int _customVideoSeekRecoveryAttempts;
        private AudioSource _tvAudio;
        private AudioSource _customAudio;
        private bool _vanillaAudioStateCaptured;
        private bool _vanillaAudioMuteBefore;
        private float _vanillaAudioVolumeBefore;
        private FieldInfo _videoField;
        private MethodInfo _setTvScreenMaterialMethod;
        private MediaPipeline _pipeline;
        private bool _toolSetupStarted;
        private bool _toolSetupFinished;


        /// <summary>
        /// Validates a URL received over the network. It does a cheap empty/length check first, so
        /// a 3000-character string is rejected without reaching
        /// MediaPipeline.IsSupportedYouTubeUrl. The source argument only labels the log line. On
        /// the early rejection, normalizedUrl stays empty. On a pipeline rejection, it holds
        /// whatever the pipeline wrote.
        /// </summary>
        private bool TryValidateReceivedYouTubeUrl(string rawUrl, out string normalizedUrl, string source)
        {
            normalizedUrl = string.Empty;
            if (string.IsNullOrWhiteSpace(rawUrl) || rawUrl.Length > MaxNetworkUrlLength)
            {
                Logger.LogWarning("Rejected invalid network URL from " + source + ": empty or too long.");
                return false;
            }

            string error;
            if (!MediaPipeline.IsSupportedYouTubeUrl(rawUrl, out normalizedUrl, out error))
            {
                Logger.LogWarning("Rejected invalid network URL from " + source + ": " + error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tracks the NetworkManager singleton each call. If no session is listening, it tears down
        /// sync and resets once when a session has just ended. If the singleton was replaced
        /// mid-session, it resets and shuts down, which nulls _networkManager so the
        /// re-initialization check below fires. It then runs the host or client duties.
        /// </summary>
        private void UpdateNetworkSync()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
            {
                if (_networkManager != null)
                {
                    ShutdownNetworkSync();
                }
                // _networkSessionWasActive makes the reset happen once per session end rather than
                // on every call while idle.
                if (_networkSessionWasActive)
                {
                    _networkSessionWasActive = false;
                    ResetForLobbyOrSessionChange("network session ended");
                }
                return;
            }

            if (_networkSessionWasActive && _networkManager != null && _networkManager != nm)
            {
                ResetForLobbyOrSessionChange("network session changed");
                ShutdownNetworkSync();
            }
            _networkSessionWasActive = true;

            // This also retries initialization when an earlier attempt found no
            // CustomMessagingManager and left the handlers unregistered.
            if (_networkManager != nm || !_networkHandlersRegistered)
            {
                InitializeNetworkSync(nm);
            }

            if (_networkManager == null || !_networkManager.IsListening)
            {
                return;
            }

            if (_networkManager.IsHost)
            {
                EnforceRequiredModHandshake();
                // Snapshots go out about every 0.4 s of unscaled time, so pausing or time scaling
                // in the game does not slow them.
                if (Time.unscaledTime >= _nextNetworkSnapshotAt)
                {
                    _nextNetworkSnapshotAt = Time.unscaledTime + SnapshotIntervalSeconds;
                    BroadcastAuthoritativeSnapshot();
                }
            }
            else if (_networkManager.IsClient && !_networkHandshakeAccepted && Time.unscaledTime >= _nextNetworkHelloAt)
            {
                SendHelloToHost();
            }

            if (UseRemoteNetworkAuthority)
            {
                TryApplyPendingRemoteCurrent();
            }
        }

        /// <summary>
        /// Always shuts down first so handlers from an earlier manager are unregistered before the
        /// new ones bind. If CustomMessagingManager is null, it returns with _networkManager set
        /// but _networkHandlersRegistered false, so the next UpdateNetworkSync tries again.
        /// </summary>
        private void InitializeNetworkSync(NetworkManager nm)
        {
            ShutdownNetworkSync();
            _networkManager = nm;
            _customMessaging = nm.CustomMessagingManager;
            if (_customMessaging == null)
            {
                return;
            }

            _customMessaging.RegisterNamedMessageHandler(MsgHello, OnNetworkHello);
            _customMessaging.RegisterNamedMessageHandler(MsgHelloAck, OnNetworkHelloAck);
            _customMessaging.RegisterNamedMessageHandler(MsgSnapshot, OnNetworkSnapshot);
            _customMessaging.RegisterNamedMessageHandler(MsgRequest, OnNetworkRequest);
            _customMessaging.RegisterNamedMessageHandler(MsgPlaybackPresence, OnNetworkPlaybackPresence);
            _networkHandlersRegistered = true;
            nm.OnClientConnectedCallback += OnNetworkClientConnected;
            nm.OnClientDisconnectCallback += OnNetworkClientDisconnected;
            _nextNetworkHelloAt = Time.unscaledTime;
            // The host is its own authority, so it starts accepted and treated as having a
            // snapshot. A client must earn both flags.
            _networkHandshakeAccepted = nm.IsHost;
            _networkSnapshotReceived = nm.IsHost;
            // The first host snapshot goes out 0.15 s after initialization instead of waiting a
            // full interval.
            _nextNetworkSnapshotAt = Time.unscaledTime + 0.15f;

            if (nm.IsHost)
            {
                // The host marks itself verified. It gives every client already connected before
                // sync started the same five-second handshake deadline as a newly connected one.
                _verifiedModClients.Clear();
                _verifiedModClients.Add(nm.LocalClientId);
                foreach (ulong clientId in nm.ConnectedClientsIds)
                {
                    if (clientId != nm.LocalClientId)
                    {
                        _pendingModHandshakes[clientId] = Time.unscaledTime + HandshakeTimeoutSeconds;
                    }
                }
                Logger.LogInfo("Multiplayer sync initialized as HOST. LethalTubeTV is required for every remote client.");
            }
            else if (nm.IsClient)
            {
                SendHelloToHost();
                Logger.LogInfo("Multiplayer sync initialized as CLIENT. Waiting for host handshake.");
            }
        }

        /// <summary>
        /// Unhooking errors are swallowed so the state reset below always runs. Afterwards every
        /// handshake table, presence entry, revision counter and remote "current item" field is
        /// empty. A fresh InitializeNetworkSync can therefore start from a clean slate.
        /// </summary>
        private void ShutdownNetworkSync()
        {
            try
            {
                if (_networkHandlersRegistered && _customMessaging != null)
                {
                    _customMessaging.UnregisterNamedMessageHandler(MsgHello);
                    _customMessaging.UnregisterNamedMessageHandler(MsgHelloAck);
                    _customMessaging.UnregisterNamedMessageHandler(MsgSnapshot);
                    _customMessaging.UnregisterNamedMessageHandler(MsgRequest);
                    _customMessaging.UnregisterNamedMessageHandler(MsgPlaybackPresence);
                }

                if (_networkManager != null)
                {
                    _networkManager.OnClientConnectedCallback -= OnNetworkClientConnected;
                    _networkManager.OnClientDisconnectCallback -= OnNetworkClientDisconnected;
                }
            }
            catch
            {
            }

            _networkManager = null;
            _customMessaging = null;
            _networkHandlersRegistered = false;
            _nextNetworkHelloAt = 0f;
            _networkHandshakeAccepted = false;
            _networkSnapshotReceived = false;
            _networkSnapshotRevision = 0;
            _remoteSnapshotRevision = 0;
            _pendingModHandshakes.Clear();
            _verifiedModClients.Clear();
            _clientPlaybackPresenceUntil.Clear();
            _nextPresenceMessageAt = 0f;
            _lastPresenceOn = false;
            _remoteCurrentUrl = string.Empty;
            _remoteCurrentTitle = string.Empty;
            _pendingRemoteCurrentUrl = string.Empty;
            _pendingRemoteCurrentTitle = string.Empty;
        }

        /// <summary>
        /// Runs only on a verified non-host client. A message is skipped only when the state is
        /// unchanged and the interval has not elapsed. A change from playable to not playable is
        /// sent at once, while an unchanged state is repeated every 0.65 s as a keepalive.
        /// </summary>
        private void ReportLocalPlaybackPresence(bool playable)
        {
            if (!IsNetworkClientNonHost || !_networkHandshakeAccepted || _customMessaging == null || _networkManager == null)
            {
                return;
            }
            if (playable == _lastPresenceOn && Time.unscaledTime < _nextPresenceMessageAt)
            {
                return;
            }

            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp, MaxNetworkQueueItems))
                {
                    // The payload is a single bool, and the host reads it back with ReadValueSafe
                    // in OnNetworkPlaybackPresence.
                    writer.WriteValueSafe(ref playable);
                    _customMessaging.SendNamedMessage(MsgPlaybackPresence, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                    if (playable != _lastPresenceOn)
                    {
                        Logger.LogInfo("Client playback device presence: " + (playable ? "ACTIVE" : "INACTIVE"));
                    }
                    _lastPresenceOn = playable;
                    _nextPresenceMessageAt = Time.unscaledTime + PlaybackPresenceInterval;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Playback presence send warning: " + ex.Message);
                // A failed send still pushes the next attempt out by one interval, but
                // _lastPresenceOn is not updated. A state change therefore bypasses that delay and
                // is retried on the next call.
                _nextPresenceMessageAt = Time.unscaledTime + PlaybackPresenceInterval;
            }
        }

        /// <summary>
        /// The host accepts presence only from verified clients. wasPlayable is computed before the
        /// update, so the log fires only on transitions. A true message extends the expiry to now
        /// plus 2.5 s, and a false message drops the entry at once.
        /// </summary>
        private void OnNetworkPlaybackPresence(ulong clientId, FastBufferReader reader)
        {
            if (_networkManager == null || !_networkManager.IsHost || !_verifiedModClients.Contains(clientId))
            {
                return;
            }
            try
            {
                bool playable;
                reader.ReadValueSafe(out playable);
                float previousUntil;
                bool wasPlayable = _clientPlaybackPresenceUntil.TryGetValue(clientId, out previousUntil) && Time.unscaledTime < previousUntil;
                if (playable)
                {
                    _clientPlaybackPresenceUntil[clientId] = Time.unscaledTime + PlaybackPresenceTimeout;
                }
                else
                {
                    _clientPlaybackPresenceUntil.Remove(clientId);
                }
                if (wasPlayable != playable)
                {
                    Logger.LogInfo(string.Format("Remote playback device on client {0}: {1}", clientId, playable ? "ACTIVE" : "INACTIVE"));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Invalid playback presence packet: " + ex.Message);
            }
        }

        /// <summary>
        /// Iterates a copy so stale entries can be removed inside the loop. Entries that expired or
        /// whose client is no longer verified are pruned until the first live one is found. That
        /// live entry returns true, and later entries are left for the next call.
        /// </summary>
        private bool HasActiveRemotePlaybackDevice()
        {
            if (_networkManager == null || !_networkManager.IsHost)
            {
                return false;
            }
            foreach (KeyValuePair<ulong, float> item in _clientPlaybackPresenceUntil.ToArray())
            {
                if (Time.unscaledTime >= item.Value || !_verifiedModClients.Contains(item.Key))
                {
                    _clientPlaybackPresenceUntil.Remove(item.Key);
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// On the host, each new remote client starts a handshake deadline. On a client, the event
        /// for its own id means its connection just completed, so it sends hello right away instead
        /// of waiting for the retry timer.
        /// </summary>
        private void OnNetworkClientConnected(ulong clientId)
        {
            if (_networkManager == null)
            {
                return;
            }
            if (_networkManager.IsHost)
            {
                if (clientId != _networkManager.LocalClientId)
                {
                    _pendingModHandshakes[clientId] = Time.unscaledTime + HandshakeTimeoutSeconds;
                    Logger.LogInfo(string.Format("Client {0} connected; waiting for LethalTubeTV {1} handshake.", clientId, PluginVersion));
                }
                return;
            }

            if (_networkManager.IsClient && clientId == _networkManager.LocalClientId)
            {
                SendHelloToHost();
            }
        }

        /// <summary>
        /// The host tables are cleaned for any id. On a client, the tables are empty, so the
        /// removals change nothing. Only the local client's own disconnect goes on to clear its
        /// handshake and snapshot flags.
        /// </summary>
        private void OnNetworkClientDisconnected(ulong clientId)
        {
            _pendingModHandshakes.Remove(clientId);
            _verifiedModClients.Remove(clientId);
            _clientPlaybackPresenceUntil.Remove(clientId);
            if (_networkManager == null || _networkManager.IsHost || clientId != _networkManager.LocalClientId)
            {
                return;
            }

            _networkHandshakeAccepted = false;
            _networkSnapshotReceived = false;
            // Clearing _networkSessionWasActive here stops UpdateNetworkSync from running the same
            // reset again. The reset is deferred through _mainThreadActions instead of running
            // inside the disconnect callback.
            if (_networkSessionWasActive)
            {
                _networkSessionWasActive = false;
                _mainThreadActions.Enqueue(delegate
                {
                    ResetForLobbyOrSessionChange("local client disconnected");
                });
            }
        }

        /// <summary>
        /// Walks a copy of the pending table because entries are removed during the loop. Example:
        /// a client connecting at t=10 gets a deadline of 15. At t=15.0 the now &lt; 15 test fails,
        /// so the entry is removed, and the client is disconnected unless a valid hello already
        /// verified it.
        /// </summary>
        private void EnforceRequiredModHandshake()
        {
            if (_networkManager == null || !_networkManager.IsHost || _pendingModHandshakes.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            foreach (KeyValuePair<ulong, float> pending in _pendingModHandshakes.ToArray())
            {
                if (now < pending.Value)
                {
                    continue;
                }
                ulong clientId = pending.Key;
                _pendingModHandshakes.Remove(clientId);
                if (_verifiedModClients.Contains(clientId))
                {
                    continue;
                }
                Logger.LogWarning(string.Format("Disconnecting client {0}: LethalTubeTV {1} handshake not received.", clientId, PluginVersion));
                try
                {
                    // DisconnectClient can throw, and catching it per client keeps the remaining
                    // overdue clients from being skipped.
                    _networkManager.DisconnectClient(clientId, "LethalTubeTV 0.3.5 모드가 필요합니다. 같은 버전을 설치한 뒤 다시 접속해주세요.");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to disconnect client without LethalTubeTV: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Only a pure remote client sends hello, to the server id. The wire layout is an int
        /// protocol number followed by the version string, written with full two-byte characters.
        /// OnNetworkHello must read in the same order with the same flag.
        /// </summary>
        private void SendHelloToHost()
        {
            if (_networkManager == null || _customMessaging == null || !_networkManager.IsClient || _networkManager.IsHost)
            {
                return;
            }
            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(256, Allocator.Temp, MaxNetworkUrlLength))
                {
                    int protocol = NetworkProtocol;
                    writer.WriteValueSafe(ref protocol);
                    writer.WriteValueSafe(PluginVersion, false);
                    _customMessaging.SendNamedMessage(MsgHello, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                    // Both success and failure push the next automatic retry one second out.
                    _nextNetworkHelloAt = Time.unscaledTime + 1f;
                    Logger.LogInfo(string.Format("Sent multiplayer hello to host. protocol={0}, version={1}", NetworkProtocol, PluginVersion));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to send multiplayer hello: " + ex.Message);
                _nextNetworkHelloAt = Time.unscaledTime + 1f;
            }
        }

        /// <summary>
        /// A protocol number and version string that match exactly, compared ordinally, are
        /// required. A mismatch removes the pending entry and disconnects the sender at once. A
        /// malformed packet throws into the catch and leaves the client pending, so the handshake
        /// timeout disconnects it later.
        /// </summary>
        private void OnNetworkHello(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || !_networkManager.IsHost || senderClientId == _networkManager.LocalClientId)
            {
                return;
            }
            try
            {
                int protocol;
                string version;
                reader.ReadValueSafe(out protocol);
                reader.ReadValueSafe(out version, false);
                if (protocol != NetworkProtocol || !string.Equals(version, PluginVersion, StringComparison.Ordinal))
                {
                    _pendingModHandshakes.Remove(senderClientId);
                    Logger.LogWarning(string.Format("Rejecting client {0}: incompatible LethalTubeTV protocol/version {1}/{2}.", senderClientId, protocol, version));
                    _networkManager.DisconnectClient(senderClientId, "LethalTubeTV 버전이 맞지 않습니다. 방장은 0.3.5 버전을 사용 중입니다.");
                    return;
                }
                _pendingModHandshakes.Remove(senderClientId);
                _verifiedModClients.Add(senderClientId);
                // The ack goes out before the snapshot, and the handshake is no longer pending, so
                // the timeout can no longer disconnect this client.
                SendHelloAck(senderClientId);
                SendAuthoritativeSnapshot(senderClientId);
                Logger.LogInfo(string.Format("Client {0} verified for LethalTubeTV multiplayer sync.", senderClientId));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format("Invalid LethalTubeTV hello from client {0}: {1}", senderClientId, ex.Message));
            }
        }

        /// <summary>
        /// Mirrors the hello layout so the client can check the host's protocol and version the
        /// same way. It has no try/catch of its own, so a failure surfaces in OnNetworkHello's
        /// catch and leaves the client unverified.
        /// </summary>
        private void SendHelloAck(ulong clientId)
        {
            if (_customMessaging == null)
            {
                return;
            }
            using (FastBufferWriter writer = new FastBufferWriter(256, Allocator.Temp, MaxNetworkUrlLength))
            {
                int protocol = NetworkProtocol;
                writer.WriteValueSafe(ref protocol);
                writer.WriteValueSafe(PluginVersion, false);
                _customMessaging.SendNamedMessage(MsgHelloAck, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private void OnNetworkHelloAck(ulong senderClientId, FastBufferReader reader)
        {
            // Acks are honoured only from the server id, which keeps other clients from granting
            // acceptance.
            if (_networkManager == null || _networkManager.IsHost || senderClientId != NetworkManager.ServerClientId)
            {
                return;
            }
            try
            {
                int protocol;
                string version;
                reader.ReadValueSafe(out protocol);
                reader.ReadValueSafe(out version, false);
                if (protocol != NetworkProtocol || !string.Equals(version, PluginVersion, StringComparison.Ordinal))
                {
                    // On a version mismatch the client stays unaccepted and shows a status message
                    // with both versions. UpdateNetworkSync keeps resending hello because the
                    // handshake flag is still false.
                    _status = "방장과 LethalTubeTV 버전이 달라. 방장: " + version + " / 나: 0.3.5";
                    Logger.LogWarning(_status);
                    return;
                }
                _networkHandshakeAccepted = true;
                _status = "멀티 동기화 연결됨 · 방장 재생 상태를 따라가는 중";
                Logger.LogInfo("LethalTubeTV multiplayer handshake accepted by host.");
                // Acceptance alone does not make the host authoritative on this client. It asks
                // for a snapshot, and UseRemoteNetworkAuthority stays false until one arrives.
                SendRequest(NetworkRequestType.RequestSnapshot, string.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Invalid hello acknowledgement from host: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns false only when this peer is not a remote client, so the caller should apply the
        /// action locally. True means the action was handled here. Either it was sent to the host,
        /// or, before the handshake, it was dropped and replaced by a waiting status message. The
        /// other TrySendNetwork* helpers below follow the same contract.
        /// </summary>
        private bool TrySendNetworkAddRequest(string normalizedUrl)
        {
            if (!IsNetworkClientNonHost)
            {
                return false;
            }
            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }
            SendRequest(NetworkRequestType.AddUrl, normalizedUrl);
            return true;
        }

        private bool TrySendNetworkSkipRequest()
        {
            if (!IsNetworkClientNonHost)
            {
                return false;
            }
            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }
            SendRequest(NetworkRequestType.Skip, string.Empty);
            return true;
        }

        private bool TrySendNetworkClearRequest()
        {
            if (!IsNetworkClientNonHost)
            {
                return false;
            }
            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }
            SendRequest(NetworkRequestType.Clear, string.Empty);
            return true;
        }

        private bool TrySendNetworkRemoveQueueItemRequest(int itemId)
        {
            if (!IsNetworkClientNonHost)
            {
                return false;
            }
            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }
            // Item ids travel as decimal text in the string payload, so id 42 becomes "42". The
            // host has to parse it back.
            SendRequest(NetworkRequestType.RemoveQueueItem, itemId.ToString());
            return true;
        }

        private bool TrySendNetworkReplayHistoryRequest(int itemId)
        {
            if (!IsNetworkClientNonHost)
            {
                return false;
            }
            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }
            SendRequest(NetworkRequestType.ReplayHistoryItem, itemId.ToString());
            return true;
        }

        private bool TrySendNetworkRemoveHistoryRequest(int itemId)
        {
            if (!IsNetworkClientNonHost)
            {
                return false;
            }
            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }
            SendRequest(NetworkRequestType.RemoveHistoryItem, itemId.ToString());
            return true;
        }

        private bool TrySendNetworkShuffleRequest()
        {
            if (!IsNetworkClientNonHost)
            {
                return false;
            }
            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }
            SendRequest(NetworkRequestType.ShuffleQueue, string.Empty);
            return true;
        }

        /// <summary>
        /// Packs one byte for the request type, then the payload string in full-width characters,
        /// and sends it reliably in order to the server. The writer starts at 512 bytes and may
        /// grow to 8192. A send failure is logged and not retried.
        /// </summary>
        private void SendRequest(NetworkRequestType requestType, string payload)
        {
            if (_customMessaging == null || _networkManager == null || !_networkManager.IsClient || _networkManager.IsHost)
            {
                return;
            }
            try
            {
                using (FastBufferWriter writer = new FastBufferWriter(512, Allocator.Temp, 8192))
                {
                    byte raw = (byte)requestType;
                    writer.WriteValueSafe(ref raw);
                    // A null payload is sent as an empty string, so the host always finds a string
                    // after the type byte.
                    writer.WriteValueSafe(payload ?? string.Empty, false);
                    _customMessaging.SendNamedMessage(MsgRequest, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to send LethalTubeTV request: " + ex.Message);
            }
        }
    }
}
