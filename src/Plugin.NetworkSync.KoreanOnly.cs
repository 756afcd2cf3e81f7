/*
 * Keeps a host and its clients in step over Unity Netcode named messages. The host checks that
 * each remote client runs the same protocol number and version string, disconnects any client that
 * does not answer in time, and periodically sends full playback snapshots. Clients send a hello,
 * wait for the acknowledgement, and forward user actions to the host as requests.
 * UpdateNetworkSync runs on every update: it notices a session starting, changing or ending, binds
 * the handlers through InitializeNetworkSync and removes them through ShutdownNetworkSync.
 * Handshake state is shared through _pendingModHandshakes (client id to deadline) and
 * _verifiedModClients, and the host checks the latter before it serves any request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Written first in every hello, acknowledgement and snapshot. Host and client must agree
        /// on this and on PluginVersion, or the handshake fails.
        /// </summary>
        private const int NetworkProtocol = 2;
        /// <summary>
        /// Names registered with CustomMessagingManager. Both sides must register identical strings
        /// for a message to reach its handler.
        /// </summary>
        private const string MsgHello = "elnevex.lethaltubetv.hello";
        private const string MsgHelloAck = "elnevex.lethaltubetv.helloAck";
        private const string MsgSnapshot = "elnevex.lethaltubetv.snapshot";
        private const string MsgRequest = "elnevex.lethaltubetv.request";
        /// <summary>
        /// Seconds the host waits after a client connects, or after the host initializes, before it
        /// disconnects a client that has sent no valid hello.
        /// </summary>
        private const float HandshakeTimeoutSeconds = 5f;
        /// <summary>
        /// Minimum gap between periodic host broadcasts. It is measured in unscaled time, so a
        /// time-scale change does not slow or stall syncing.
        /// </summary>
        private const float SnapshotIntervalSeconds = 0.4f;
        /// <summary>
        /// Caps the queue entries and, separately, the history entries written into one snapshot.
        /// Entries past this count are not sent.
        /// </summary>
        private const int MaxNetworkQueueItems = 64;
        /// <summary>
        /// Longest URL accepted from the network. It also serves as the maximum size of the hello
        /// and acknowledgement writers.
        /// </summary>
        private const int MaxNetworkUrlLength = 2048;
        /// <summary>
        /// The manager the handlers are bound to. UpdateNetworkSync compares it by reference with
        /// the singleton to detect a replaced session.
        /// </summary>
        private NetworkManager _networkManager;
        private CustomMessagingManager _customMessaging;
        /// <summary>
        /// True only after all four named handlers have been registered. Shutdown uses it to decide
        /// whether to unregister them.
        /// </summary>
        private bool _networkHandlersRegistered;
        /// <summary>
        /// Set while a listening session is seen, so the session's end or replacement triggers
        /// exactly one reset.
        /// </summary>
        private bool _networkSessionWasActive;
        /// <summary>
        /// Unscaled time after which a client may send its hello again. Each send attempt,
        /// successful or not, moves it one second ahead.
        /// </summary>
        private float _nextNetworkHelloAt;
        /// <summary>
        /// On a client, this becomes true once the host acknowledges a matching protocol and
        /// version. A host sets it to true at initialization.
        /// </summary>
        private bool _networkHandshakeAccepted;
        /// <summary>
        /// Together with the handshake flag, decides whether UseRemoteNetworkAuthority holds. Here
        /// it is only set at initialization and cleared on shutdown or disconnect.
        /// </summary>
        private bool _networkSnapshotReceived;
        /// <summary>
        /// Next unscaled time the host broadcasts. The first broadcast is scheduled 0.15 s after
        /// initialization.
        /// </summary>
        private float _nextNetworkSnapshotAt;
        /// <summary>
        /// Host counter, pre-incremented for every snapshot sent to any client. Each snapshot
        /// therefore carries a larger number than every earlier one in the session.
        /// </summary>
        private long _networkSnapshotRevision;
        private bool _remotePlaybackRunning;
        private double _remotePlaybackTime;
        private double _remoteSnapshotServerTime;
        private long _remoteSnapshotRevision;
        private float _networkFailedCurrentRetryAt;

        public const string PluginGuid = "elnevex.lethaltubetv";
        public const string PluginName = "LethalTubeTV";
        public const string PluginVersion = "0.3.1";
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private ConfigEntry<KeyCode> _openKey;
        private ConfigEntry<float> _interactionDistance;
        private ConfigEntry<int> _tvResolution;
        private ConfigEntry<bool> _useVanillaBoombox;
        private ConfigEntry<float> _youtubeVolume;
        private ConfigEntry<float> _boomboxVolume;
        private ConfigEntry<float> _cruiserVolume;
        private ConfigEntry<float> _cruiserMaxDistance;
        private int _nextQueueItemId;
        private ConfigEntry<bool> _showNowPlayingHud;
        private ConfigEntry<float> _nowPlayingHudDistance;
        private float _nextDeviceSyncSearchTime;
        private FieldInfo _cruiserRadioOnField;
        private bool _preloadWorkerRunning;
        private AudioClip _syncedAudioClip;
        private bool _syncedAudioClipLoading;
        private int _syncedAudioClipLoadToken;
        private TVScript _tv;
        private double _sharedPlaybackTime;
        private float _sharedPlaybackAnchorUnscaledTime;
        private bool _sharedPlaybackRunning;
        private bool _handlingSharedTrackEnd;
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
        private bool _clearGuiFocusOnNextDraw;
        private bool _focusUrlOnNextRepaint;
        private bool _showQueuePanel;
        private Vector2 _queueScroll;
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
        private Texture2D _panelTexture;
        private Texture2D _headerTexture;
        private Texture2D _fieldTexture;
        private Texture2D _statusTexture;
        private Texture2D _playingTexture;
        private Texture2D _buttonTexture;
        private Texture2D _buttonHoverTexture;
        private Texture2D _dangerTexture;
        private Texture2D _dangerHoverTexture;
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
        /// Checks a URL received from another peer before anything acts on it, and logs a warning
        /// that names the source when the check fails. Normalization and the YouTube-specific rules
        /// come from MediaPipeline.IsSupportedYouTubeUrl, and callers use the normalized output,
        /// not the raw text.
        /// </summary>
        private bool TryValidateReceivedYouTubeUrl(string rawUrl, out string normalizedUrl, string source)
        {
            // Assigned first so the out value is empty when the length check rejects the input
            // early.
            normalizedUrl = string.Empty;

            // Length is checked before parsing, so oversized payloads never reach the URL parser.
            // For example, a 3000-character string is rejected here.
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
        /// True while a manager is bound and listening, that is, while a host or client session is
        /// running.
        /// </summary>
        private bool NetworkSessionAvailable
        {
            get { return _networkManager != null && _networkManager.IsListening; }
        }


        /// <summary>
        /// True for a connected client that is not also the host. All of the request senders below
        /// act only in this role.
        /// </summary>
        private bool IsNetworkClientNonHost
        {
            get { return NetworkSessionAvailable && _networkManager.IsClient && !_networkManager.IsHost; }
        }


        /// <summary>
        /// A client follows host state only when both the handshake has been accepted and a
        /// snapshot has arrived. Until then, UpdateNetworkSync does not call
        /// TryApplyPendingRemoteCurrent.
        /// </summary>
        private bool UseRemoteNetworkAuthority
        {
            get { return IsNetworkClientNonHost && _networkHandshakeAccepted && _networkSnapshotReceived; }
        }


        /// <summary>
        /// Per-update driver. It runs in this order: handle a session that ended, handle a replaced
        /// manager, initialize or retry initialization, then do the work for the host or client
        /// role.
        /// </summary>
        private void UpdateNetworkSync()
        {
            NetworkManager nm = NetworkManager.Singleton;

            // With no listening manager, the handlers are released. The reset runs only if a
            // session had been seen, so idle updates do nothing.
            if (nm == null || !nm.IsListening)
            {
                if (_networkManager != null)
                    ShutdownNetworkSync();

                if (_networkSessionWasActive)
                {
                    _networkSessionWasActive = false;
                    ResetForLobbyOrSessionChange("network session ended");
                }

                return;
            }

            // A different manager instance during an active session means a new session. Here the
            // state is reset before unbinding, while on session end the unbinding comes first.
            if (_networkSessionWasActive && _networkManager != null && !ReferenceEquals(_networkManager, nm))
            {
                ResetForLobbyOrSessionChange("network session changed");
                ShutdownNetworkSync();
            }

            _networkSessionWasActive = true;

            // Initialization also runs again when the handlers are not registered. If
            // CustomMessagingManager was null on an earlier attempt, this retries on every update
            // until registration succeeds.
            if (!ReferenceEquals(_networkManager, nm) || !_networkHandlersRegistered)
                InitializeNetworkSync(nm);

            // InitializeNetworkSync can set _networkManager and then stop early, so the listening
            // state is checked again.
            if (_networkManager == null || !_networkManager.IsListening)
                return;

            // Handshake deadlines are enforced on every update. The next broadcast time is set
            // before sending, so a failed send still waits a full interval before the next try.
            if (_networkManager.IsHost)
            {
                EnforceRequiredModHandshake();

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

            // Pending remote tracks are applied only after both the handshake and the first
            // snapshot have completed.
            if (UseRemoteNetworkAuthority)
                TryApplyPendingRemoteCurrent();
        }


        /// <summary>
        /// Starts from a clean state by calling shutdown first, which removes handlers bound to any
        /// earlier manager. If nm has no CustomMessagingManager, _networkManager stays set but
        /// nothing is registered, and UpdateNetworkSync calls this method again on the next update.
        /// </summary>
        private void InitializeNetworkSync(NetworkManager nm)
        {
            ShutdownNetworkSync();

            _networkManager = nm;
            _customMessaging = nm.CustomMessagingManager;

            if (_customMessaging == null)
                return;

            _customMessaging.RegisterNamedMessageHandler(MsgHello, OnNetworkHello);
            _customMessaging.RegisterNamedMessageHandler(MsgHelloAck, OnNetworkHelloAck);
            _customMessaging.RegisterNamedMessageHandler(MsgSnapshot, OnNetworkSnapshot);
            _customMessaging.RegisterNamedMessageHandler(MsgRequest, OnNetworkRequest);
            _networkHandlersRegistered = true;

            nm.OnClientConnectedCallback += OnNetworkClientConnected;
            nm.OnClientDisconnectCallback += OnNetworkClientDisconnected;

            // The host is its own authority, so it starts both accepted and snapshot-received. A
            // client starts with both flags false.
            _nextNetworkHelloAt = Time.unscaledTime;
            _networkHandshakeAccepted = nm.IsHost;
            _networkSnapshotReceived = nm.IsHost;
            _nextNetworkSnapshotAt = Time.unscaledTime + 0.15f;

            // The host counts itself as verified. Each remote client that is already connected
            // gets a fresh deadline: initializing at time 100 gives every such client a deadline
            // of 105.
            if (nm.IsHost)
            {
                _verifiedModClients.Clear();
                _verifiedModClients.Add(nm.LocalClientId);

                foreach (ulong clientId in nm.ConnectedClientsIds)
                {
                    if (clientId != nm.LocalClientId)
                        _pendingModHandshakes[clientId] = Time.unscaledTime + HandshakeTimeoutSeconds;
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
        /// Unbinds the handlers and callbacks, then clears handshake, revision and remote-track
        /// state. Exceptions during unbinding are swallowed, so the field reset below always runs.
        /// When nothing is bound, the guards skip the unbinding.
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
            // Both revision counters restart at zero, so the first snapshot of a later session is
            // numbered 1.
            _networkSnapshotRevision = 0L;
            _remoteSnapshotRevision = 0L;
            _pendingModHandshakes.Clear();
            _verifiedModClients.Clear();
            _remoteCurrentUrl = string.Empty;
            _remoteCurrentTitle = string.Empty;
            _pendingRemoteCurrentUrl = string.Empty;
            _pendingRemoteCurrentTitle = string.Empty;
        }


        /// <summary>
        /// On the host, this starts the handshake clock for each new remote client and ignores the
        /// host's own connection. On a client, it sends a hello as soon as its own connection
        /// completes.
        /// </summary>
        private void OnNetworkClientConnected(ulong clientId)
        {
            if (_networkManager == null)
                return;

            if (_networkManager.IsHost)
            {
                if (clientId == _networkManager.LocalClientId)
                    return;

                _pendingModHandshakes[clientId] = Time.unscaledTime + HandshakeTimeoutSeconds;
                Logger.LogInfo(string.Format(
                    "Client {0} connected; waiting for LethalTubeTV {1} handshake.",
                    clientId,
                    PluginVersion));
                return;
            }

            if (_networkManager.IsClient && clientId == _networkManager.LocalClientId)
                SendHelloToHost();
        }


        /// <summary>
        /// Removes the id from both handshake collections whatever the role. When a non-host sees
        /// its own id leave, it drops both sync flags and queues the reset on _mainThreadActions
        /// instead of running it inside the callback. _networkSessionWasActive is cleared first, so
        /// UpdateNetworkSync does not run the reset a second time.
        /// </summary>
        private void OnNetworkClientDisconnected(ulong clientId)
        {
            _pendingModHandshakes.Remove(clientId);
            _verifiedModClients.Remove(clientId);

            if (_networkManager != null && !_networkManager.IsHost && clientId == _networkManager.LocalClientId)
            {
                _networkHandshakeAccepted = false;
                _networkSnapshotReceived = false;

                if (_networkSessionWasActive)
                {
                    _networkSessionWasActive = false;
                    _mainThreadActions.Enqueue(delegate
                    {
                        ResetForLobbyOrSessionChange("local client disconnected");
                    });
                }
            }
        }


        /// <summary>
        /// Host only: disconnects every client whose deadline has passed without verification. The
        /// loop works over a copy because entries are removed during iteration.
        /// </summary>
        private void EnforceRequiredModHandshake()
        {
            if (_networkManager == null || !_networkManager.IsHost || _pendingModHandshakes.Count == 0)
                return;

            float now = Time.unscaledTime;
            foreach (KeyValuePair<ulong, float> pending in _pendingModHandshakes.ToArray())
            {
                // A deadline counts as expired at exactly its value. With a deadline of 105 and
                // now equal to 105.0, the client is handled.
                if (now < pending.Value)
                    continue;

                ulong clientId = pending.Key;
                // An expired entry is removed even if that client is verified, so each deadline is
                // acted on at most once.
                _pendingModHandshakes.Remove(clientId);
                if (_verifiedModClients.Contains(clientId))
                    continue;

                Logger.LogWarning(string.Format(
                    "Disconnecting client {0}: LethalTubeTV {1} handshake not received.",
                    clientId,
                    PluginVersion));

                // A failed disconnect is only logged. The entry has already been removed, so this
                // method does not try that client again.
                try
                {
                    // Reason text shown to the player who is disconnected.
                    _networkManager.DisconnectClient(clientId, "LethalTubeTV 0.3.1 모드가 필요합니다. 같은 버전을 설치한 뒤 다시 접속해주세요.");
                }
                catch (System.Exception ex)
                {
                    Logger.LogWarning("Failed to disconnect client without LethalTubeTV: " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Client only: sends the protocol number and the version string to the server with
        /// reliable sequenced delivery. The retry time moves one second ahead whether the send
        /// succeeds or throws.
        /// </summary>
        private void SendHelloToHost()
        {
            if (_networkManager == null || _customMessaging == null || !_networkManager.IsClient || _networkManager.IsHost)
                return;

            try
            {
                // The buffer starts at 256 bytes and can grow up to MaxNetworkUrlLength bytes.
                using (var writer = new FastBufferWriter(256, Allocator.Temp, MaxNetworkUrlLength))
                {
                    int protocol = NetworkProtocol;
                    // The order here, protocol then version, must match the reads in
                    // OnNetworkHello.
                    writer.WriteValueSafe(in protocol);
                    writer.WriteValueSafe(PluginVersion);
                    _customMessaging.SendNamedMessage(MsgHello, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                    _nextNetworkHelloAt = Time.unscaledTime + 1f;
                    Logger.LogInfo(string.Format("Sent multiplayer hello to host. protocol={0}, version={1}", NetworkProtocol, PluginVersion));
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Failed to send multiplayer hello: " + ex.Message);
                _nextNetworkHelloAt = Time.unscaledTime + 1f;
            }
        }


        /// <summary>
        /// Host only: checks a remote client's hello. On a mismatch, the host removes the client's
        /// deadline and disconnects it at once. On a match, the host marks the client verified,
        /// acknowledges, and sends a snapshot right away instead of waiting for the next broadcast.
        /// A malformed payload throws and is only logged; its deadline stays, so
        /// EnforceRequiredModHandshake removes the client later if no valid hello follows.
        /// </summary>
        private void OnNetworkHello(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || !_networkManager.IsHost || senderClientId == _networkManager.LocalClientId)
                return;

            try
            {
                reader.ReadValueSafe(out int protocol);
                reader.ReadValueSafe(out string version);

                // Ordinal comparison, so the version strings must match character for character.
                if (protocol != NetworkProtocol || !string.Equals(version, PluginVersion, System.StringComparison.Ordinal))
                {
                    _pendingModHandshakes.Remove(senderClientId);
                    Logger.LogWarning(string.Format(
                        "Rejecting client {0}: incompatible LethalTubeTV protocol/version {1}/{2}.",
                        senderClientId,
                        protocol,
                        version));

                    // Reason text shown to the rejected player.
                    _networkManager.DisconnectClient(senderClientId, "LethalTubeTV 버전이 맞지 않습니다. 방장은 0.3.1 버전을 사용 중입니다.");
                    return;
                }

                _pendingModHandshakes.Remove(senderClientId);
                _verifiedModClients.Add(senderClientId);
                SendHelloAck(senderClientId);
                SendAuthoritativeSnapshot(senderClientId);
                Logger.LogInfo(string.Format("Client {0} verified for LethalTubeTV multiplayer sync.", senderClientId));
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning(string.Format("Invalid LethalTubeTV hello from client {0}: {1}", senderClientId, ex.Message));
            }
        }


        /// <summary>
        /// Sends the same protocol-then-version layout back, so the client can check the host's
        /// values. It has no catch of its own, so an exception reaches the catch in OnNetworkHello.
        /// </summary>
        private void SendHelloAck(ulong clientId)
        {
            if (_customMessaging == null)
                return;

            using (var writer = new FastBufferWriter(256, Allocator.Temp, MaxNetworkUrlLength))
            {
                int protocol = NetworkProtocol;
                writer.WriteValueSafe(in protocol);
                writer.WriteValueSafe(PluginVersion);
                _customMessaging.SendNamedMessage(MsgHelloAck, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }


        /// <summary>
        /// Client only, and only from the server id. On a mismatch, it sets _status and stays
        /// unaccepted, so UpdateNetworkSync keeps resending the hello each second. On a match, it
        /// accepts and asks for a snapshot.
        /// </summary>
        private void OnNetworkHelloAck(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || _networkManager.IsHost || senderClientId != NetworkManager.ServerClientId)
                return;

            try
            {
                reader.ReadValueSafe(out int protocol);
                reader.ReadValueSafe(out string version);

                if (protocol != NetworkProtocol || !string.Equals(version, PluginVersion, System.StringComparison.Ordinal))
                {
                    // The status text shows both the host's version and the local version to the
                    // player.
                    _status = "방장과 LethalTubeTV 버전이 달라. 방장: " + version + " / 나: " + PluginVersion;
                    Logger.LogWarning(_status);
                    return;
                }

                _networkHandshakeAccepted = true;
                _status = "멀티 동기화 연결됨 · 방장 재생 상태를 따라가는 중";
                Logger.LogInfo("LethalTubeTV multiplayer handshake accepted by host.");
                // The host already sends a snapshot when it verifies a client, so this request can
                // lead to a second snapshot arriving.
                SendRequest(NetworkRequestType.RequestSnapshot, string.Empty);
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Invalid hello acknowledgement from host: " + ex.Message);
            }
        }


        /// <summary>
        /// The return value tells the caller who handled the action. False means this peer is not a
        /// non-host client, so the caller acts locally. True means the action was taken over by
        /// networking: either the request was sent, or it was held back during the handshake wait
        /// with a status message set. The other request senders below follow the same pattern.
        /// </summary>
        private bool TrySendNetworkAddRequest(string normalizedUrl)
        {
            if (!IsNetworkClientNonHost)
                return false;

            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }

            SendRequest(NetworkRequestType.AddUrl, normalizedUrl);
            return true;
        }


        /// <summary>
        /// Asks the host to skip the current track, with an empty payload.
        /// </summary>
        private bool TrySendNetworkSkipRequest()
        {
            if (!IsNetworkClientNonHost)
                return false;

            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }

            SendRequest(NetworkRequestType.Skip, string.Empty);
            return true;
        }


        /// <summary>
        /// Asks the host to clear the queue, with an empty payload.
        /// </summary>
        private bool TrySendNetworkClearRequest()
        {
            if (!IsNetworkClientNonHost)
                return false;

            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }

            SendRequest(NetworkRequestType.Clear, string.Empty);
            return true;
        }



        /// <summary>
        /// Sends the item id as decimal text in the string payload. The host reads it back with
        /// int.TryParse and ignores the request if parsing fails.
        /// </summary>
        private bool TrySendNetworkRemoveQueueItemRequest(int itemId)
        {
            if (!IsNetworkClientNonHost)
                return false;

            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }

            SendRequest(NetworkRequestType.RemoveQueueItem, itemId.ToString());
            return true;
        }

        /// <summary>
        /// Asks the host to replay a history entry by id, sent as decimal text.
        /// </summary>
        private bool TrySendNetworkReplayHistoryRequest(int itemId)
        {
            if (!IsNetworkClientNonHost)
                return false;

            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }

            SendRequest(NetworkRequestType.ReplayHistoryItem, itemId.ToString());
            return true;
        }

        /// <summary>
        /// Asks the host to remove a history entry by id, sent as decimal text.
        /// </summary>
        private bool TrySendNetworkRemoveHistoryRequest(int itemId)
        {
            if (!IsNetworkClientNonHost)
                return false;

            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }

            SendRequest(NetworkRequestType.RemoveHistoryItem, itemId.ToString());
            return true;
        }

        /// <summary>
        /// Asks the host to shuffle its queue, with an empty payload.
        /// </summary>
        private bool TrySendNetworkShuffleRequest()
        {
            if (!IsNetworkClientNonHost)
                return false;

            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }

            SendRequest(NetworkRequestType.ShuffleQueue, string.Empty);
            return true;
        }


        /// <summary>
        /// Wire layout is one byte for the request type, then the string payload, with null sent as
        /// empty. The writer can grow up to 8192 bytes; a longer payload makes the write throw, and
        /// the exception is logged here.
        /// </summary>
        private void SendRequest(NetworkRequestType requestType, string payload)
        {
            if (_customMessaging == null || _networkManager == null || !_networkManager.IsClient || _networkManager.IsHost)
                return;

            try
            {
                using (var writer = new FastBufferWriter(512, Allocator.Temp, 8192))
                {
                    byte requestByte = (byte)requestType;
                    writer.WriteValueSafe(in requestByte);
                    writer.WriteValueSafe(payload ?? string.Empty);
                    _customMessaging.SendNamedMessage(MsgRequest, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning("Failed to send LethalTubeTV request: " + ex.Message);
            }
        }


        /// <summary>
        /// Host only, and only for verified remote clients. The byte is cast straight to the enum,
        /// so unknown values fall to default and return without effect. Unparsable ids and rejected
        /// URLs also return without a broadcast. RequestSnapshot answers only the sender, while
        /// every other handled request runs its local operation and then broadcasts.
        /// </summary>
        private void OnNetworkRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || !_networkManager.IsHost || senderClientId == _networkManager.LocalClientId)
                return;

            if (!_verifiedModClients.Contains(senderClientId))
            {
                Logger.LogWarning(string.Format(
                    "Ignoring LethalTubeTV request from unverified client {0}.",
                    senderClientId));
                return;
            }

            try
            {
                reader.ReadValueSafe(out byte requestByte);
                reader.ReadValueSafe(out string payload);

                NetworkRequestType requestType = (NetworkRequestType)requestByte;

                switch (requestType)
                {
                    case NetworkRequestType.AddUrl:
                        string normalizedUrl;
                        // The normalized URL is queued, not the raw payload.
                        if (!TryValidateReceivedYouTubeUrl(payload, out normalizedUrl, "client " + senderClientId + " AddUrl request"))
                            return;

                        SubmitUrl(normalizedUrl);
                        break;

                    case NetworkRequestType.Skip:
                        SkipToNext();
                        break;

                    case NetworkRequestType.Clear:
                        ClearQueueAndReturnToVanilla();
                        break;

                    case NetworkRequestType.RequestSnapshot:
                        SendAuthoritativeSnapshot(senderClientId);
                        return;

                    case NetworkRequestType.RemoveQueueItem:
                        int queueItemId;
                        if (!int.TryParse(payload, out queueItemId))
                            return;

                        RemoveQueuedVideoLocal(queueItemId);
                        break;

                    case NetworkRequestType.ReplayHistoryItem:
                        int historyReplayItemId;
                        if (!int.TryParse(payload, out historyReplayItemId))
                            return;

                        ReplayHistoryVideoLocal(historyReplayItemId);
                        break;

                    case NetworkRequestType.RemoveHistoryItem:
                        int historyRemoveItemId;
                        if (!int.TryParse(payload, out historyRemoveItemId))
                            return;

                        RemoveHistoryVideoLocal(historyRemoveItemId);
                        break;

                    case NetworkRequestType.ShuffleQueue:
                        ShuffleQueueLocal();
                        break;

                    default:
                        return;
                }

                // The change is rebroadcast at once so every verified client sees it without
                // waiting for the periodic timer.
                BroadcastAuthoritativeSnapshot();
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning(string.Format(
                    "Failed to process LethalTubeTV request from {0}: {1}",
                    senderClientId,
                    ex.Message));
            }
        }


        /// <summary>
        /// Sends one snapshot per verified remote client. The loop works over a copy because ids
        /// that are no longer connected are pruned during it. Each client gets its own call, so
        /// each client's copy carries a different revision number.
        /// </summary>
        private void BroadcastAuthoritativeSnapshot()
        {
            if (_networkManager == null || !_networkManager.IsHost || _customMessaging == null)
                return;

            foreach (ulong clientId in _verifiedModClients.ToArray())
            {
                if (clientId == _networkManager.LocalClientId)
                    continue;

                if (!_networkManager.ConnectedClientsIds.Contains(clientId))
                {
                    _verifiedModClients.Remove(clientId);
                    continue;
                }

                SendAuthoritativeSnapshot(clientId);
            }
        }


        /// <summary>
        /// Serializes the whole host state in this order: protocol, revision, server time, busy
        /// flag, current URL, current title, running flag, playback time, queue count and entries,
        /// then history count and entries. Each entry is id, URL, title. The receiver must read in
        /// exactly this order. The writer can grow up to 262144 bytes, and fragmented reliable
        /// delivery allows messages larger than one packet.
        /// </summary>
        private void SendAuthoritativeSnapshot(ulong clientId)
        {
            if (_networkManager == null || !_networkManager.IsHost || _customMessaging == null)
                return;

            try
            {
                using (var writer = new FastBufferWriter(
                    4096,
                    Allocator.Temp,
                    262144))
                {
                    // Busy means loading, owning playback, media ready, or a non-blank current
                    // URL. The playback position is sampled only when busy and is sent as 0
                    // otherwise.
                    bool busy = _busy || _ownsPlayback || _mediaReady || !string.IsNullOrWhiteSpace(_currentUrl);
                    double playbackTime = busy ? GetSharedPlaybackTime() : 0.0;
                    // Network server time at the moment of sending, sent with the position so a
                    // receiver can tell when the position was sampled.
                    double serverTime = _networkManager.ServerTime.Time;
                    // Only the first entries in list order are sent. For example, 70 queued items
                    // send 64.
                    int queueCount = System.Math.Min(_queue.Count, MaxNetworkQueueItems);

                    int protocol = NetworkProtocol;
                    writer.WriteValueSafe(in protocol);
                    // Pre-increment, so the first snapshot of a session carries revision 1.
                    long snapshotRevision = ++_networkSnapshotRevision;
                    writer.WriteValueSafe(in snapshotRevision);
                    writer.WriteValueSafe(in serverTime);
                    writer.WriteValueSafe(in busy);
                    writer.WriteValueSafe(_currentUrl ?? string.Empty);
                    writer.WriteValueSafe(_currentTitle ?? string.Empty);
                    writer.WriteValueSafe(in _sharedPlaybackRunning);
                    writer.WriteValueSafe(in playbackTime);
                    writer.WriteValueSafe(in queueCount);

                    for (int i = 0; i < queueCount; i++)
                    {
                        QueuedVideo item = _queue[i];
                        writer.WriteValueSafe(in item.Id);
                        writer.WriteValueSafe(item.Url ?? string.Empty);
                        writer.WriteValueSafe(item.Title ?? string.Empty);
                    }

                    // History uses the same cap as the queue, counted separately.
                    int historyCount = System.Math.Min(_history.Count, MaxNetworkQueueItems);
                    writer.WriteValueSafe(in historyCount);

                    for (int i = 0; i < historyCount; i++)
                    {
                        QueuedVideo item = _history[i];
                        writer.WriteValueSafe(in item.Id);
                        writer.WriteValueSafe(item.Url ?? string.Empty);
                        writer.WriteValueSafe(item.Title ?? string.Empty);
                    }

                    _customMessaging.SendNamedMessage(MsgSnapshot, clientId, writer, NetworkDelivery.ReliableFragmentedSequenced);
                }
            }
            catch (System.Exception ex)
            {
                Logger.LogWarning(string.Format(
                    "Failed to send LethalTubeTV snapshot to client {0}: {1}",
                    clientId,
                    ex.Message));
            }
        }

    }
}
