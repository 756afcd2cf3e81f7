/*
 * Keeps a Unity Netcode session in step with the host. Each frame UpdateNetworkSync follows the
 * NetworkManager singleton: it registers the named-message handlers when a listening manager
 * appears or changes, and it unhooks them and resets playback state when the manager goes away. A
 * remote client must prove it runs the same protocol number and plugin version through a hello/ack
 * exchange, and the host disconnects any client whose matching hello does not arrive before its
 * deadline. After the handshake the host pushes snapshots to verified clients on a fixed interval
 * and again after every request it applies. Clients never change the shared queue locally; they
 * send typed requests to the host and report whether they have a playable device, which the host
 * keeps with a per-client expiry.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.SceneManagement;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Written first in both the hello and the ack and compared for exact equality with the
        /// peer's value; a difference here or in PluginVersion fails the handshake.
        /// </summary>
        private const int NetworkProtocol = 2;

        /// <summary>
        /// Names under which the handlers below are registered; sender and receiver must use
        /// identical strings, or the message reaches no handler on the other side.
        /// </summary>
        private const string MsgHello = "elnevex.lethaltubetv.hello";
        private const string MsgHelloAck = "elnevex.lethaltubetv.helloAck";
        private const string MsgSnapshot = "elnevex.lethaltubetv.snapshot";
        private const string MsgRequest = "elnevex.lethaltubetv.request";
        private const string MsgPlaybackPresence = "elnevex.lethaltubetv.presence";
        /// <summary>
        /// A client resends an unchanged presence state at most every 0.65 s, and the host keeps an
        /// ACTIVE report alive for 2.5 s. Example: a send at t=0 expires at 2.5, so the sends
        /// planned for 0.65 and 1.30 can be lost as long as the one at 1.95 arrives, while a gap
        /// reaching 2.60 lets the entry lapse.
        /// </summary>
        private const float PlaybackPresenceInterval = 0.65f;
        private const float PlaybackPresenceTimeout = 2.50f;

        /// <summary>
        /// Host-side deadline measured from connect. Because a client resends its hello every 1 s
        /// until acknowledged, roughly five attempts fit inside it.
        /// </summary>
        private const float HandshakeTimeoutSeconds = 5.0f;
        /// <summary>
        /// Gives about 2.5 periodic broadcasts per second; OnNetworkRequest broadcasts extra
        /// snapshots on top of these.
        /// </summary>
        private const float SnapshotIntervalSeconds = 0.40f;
        private const int MaxNetworkQueueItems = 64;
        /// <summary>
        /// Upper bound for any URL received over the network, checked before parsing. It also sizes
        /// the hello buffers (2048 bytes) and the request buffer (2048 * 4 = 8192 bytes).
        /// </summary>
        private const int MaxNetworkUrlLength = 2048;

        private NetworkManager _networkManager;
        private CustomMessagingManager _customMessaging;
        private bool _networkHandlersRegistered;
        /// <summary>
        /// True while a listening manager has been seen. The reset paths clear it before calling
        /// ResetForLobbyOrSessionChange, so a session end triggers that reset once rather than on
        /// every frame.
        /// </summary>
        private bool _networkSessionWasActive;
        /// <summary>
        /// Unscaled time at which a client that is not yet acknowledged may send its next hello;
        /// each send attempt moves it 1 s ahead.
        /// </summary>
        private float _nextNetworkHelloAt;
        /// <summary>
        /// Set on the host at init, and on a client only after an ack with matching protocol and
        /// version. Until then the client keeps resending its hello and answers UI actions with a
        /// waiting status.
        /// </summary>
        private bool _networkHandshakeAccepted;
        private bool _networkSnapshotReceived;
        private float _nextNetworkSnapshotAt;
        private long _networkSnapshotRevision;
        private bool _remotePlaybackRunning;
        private double _remotePlaybackTime;
        private double _remoteSnapshotServerTime;
        private long _remoteSnapshotRevision;
        private float _networkFailedCurrentRetryAt;
        /// <summary>
        /// Next time an unchanged presence state may be resent; a change of state is sent without
        /// waiting for it.
        /// </summary>
        private float _nextPresenceMessageAt;
        private bool _lastPresenceOn;

        public const string PluginGuid = "elnevex.lethaltubetv";
        public const string PluginName = "LethalTubeTV";
        public const string PluginVersion = "0.3.3";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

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

        // Settings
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

        // Runtime state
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

        // UI-only input isolation.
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

        // Queue panel state
        private bool _showQueuePanel;
        private Vector2 _queueScroll;

        // Custom UI styles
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

        // Media pipeline state.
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
        /// Screens a URL received from a peer before it reaches SubmitUrl. The null, whitespace and
        /// length checks run first, so for example a 3000-character string is rejected without
        /// being parsed. Otherwise MediaPipeline.IsSupportedYouTubeUrl decides and supplies the
        /// normalized URL and the error text that is logged with the source label. On any rejection
        /// the caller gets false, and normalizedUrl is empty on the early path.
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
        /// True only while a manager has been captured by InitializeNetworkSync and that manager is
        /// still listening.
        /// </summary>
        private bool NetworkSessionAvailable
        {
            get { return _networkManager != null && _networkManager.IsListening; }
        }

        /// <summary>
        /// Distinguishes a pure client from the host: a host is also a client in Netcode, so
        /// IsClient alone would include it.
        /// </summary>
        private bool IsNetworkClientNonHost
        {
            get { return NetworkSessionAvailable && _networkManager.IsClient && !_networkManager.IsHost; }
        }

        /// <summary>
        /// The local machine follows the host's playback only when it is a non-host client, the
        /// host has accepted its handshake, and a snapshot has been received. If any of the three
        /// is missing, it keeps acting on local state.
        /// </summary>
        private bool UseRemoteNetworkAuthority
        {
            get
            {
                return IsNetworkClientNonHost &&
                       _networkHandshakeAccepted &&
                       _networkSnapshotReceived;
            }
        }

        /// <summary>
        /// Per-frame driver for sync. It detects the end or replacement of a session,
        /// (re)initializes handlers, and then runs either the host duties (handshake deadlines,
        /// periodic snapshots) or the client duties (hello retries, applying pending remote media).
        /// </summary>
        private void UpdateNetworkSync()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening)
            {
                // Unhooking happens on the first frame without a listening manager; the reset
                // follows only if a session had actually been active.
                if (_networkManager != null)
                {
                    ShutdownNetworkSync();
                }
                if (_networkSessionWasActive)
                {
                    _networkSessionWasActive = false;
                    ResetForLobbyOrSessionChange("network session ended");
                }
                return;
            }

            // The singleton was replaced while a session was active, so the old session's playback
            // state is reset and its handlers are unhooked before the new manager is wired below.
            if (_networkSessionWasActive &&
                _networkManager != null &&
                !ReferenceEquals(_networkManager, nm))
            {
                ResetForLobbyOrSessionChange("network session changed");
                ShutdownNetworkSync();
            }

            _networkSessionWasActive = true;

            // Also retries when registration did not complete. InitializeNetworkSync leaves
            // _networkHandlersRegistered false if the manager had no CustomMessagingManager yet,
            // so initialization is attempted again on each frame until it succeeds.
            if (!ReferenceEquals(_networkManager, nm) || !_networkHandlersRegistered)
            {
                InitializeNetworkSync(nm);
            }

            if (_networkManager == null || !_networkManager.IsListening)
            {
                return;
            }

            // The host checks handshake deadlines on every frame but throttles snapshot broadcasts
            // to SnapshotIntervalSeconds.
            if (_networkManager.IsHost)
            {
                EnforceRequiredModHandshake();
                if (Time.unscaledTime >= _nextNetworkSnapshotAt)
                {
                    _nextNetworkSnapshotAt = Time.unscaledTime + SnapshotIntervalSeconds;
                    BroadcastAuthoritativeSnapshot();
                }
            }
            else if (_networkManager.IsClient &&
                     !_networkHandshakeAccepted &&
                     Time.unscaledTime >= _nextNetworkHelloAt)
            {
                SendHelloToHost();
            }

            // Evaluated for the host as well, but only a non-host client can satisfy
            // UseRemoteNetworkAuthority.
            if (UseRemoteNetworkAuthority)
            {
                TryApplyPendingRemoteCurrent();
            }
        }

        /// <summary>
        /// Binds sync to one NetworkManager: it registers the five named handlers, subscribes to
        /// connect and disconnect callbacks, and seeds the handshake state for the local role.
        /// </summary>
        private void InitializeNetworkSync(NetworkManager nm)
        {
            // Unhooks handlers and callbacks from any earlier manager, so that re-initializing on
            // the same manager does not subscribe the callbacks twice.
            ShutdownNetworkSync();

            _networkManager = nm;
            _customMessaging = nm.CustomMessagingManager;
            // Without a messaging manager nothing is registered, and _networkHandlersRegistered
            // stays false so UpdateNetworkSync retries.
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
            // The host is its own authority, so both handshake flags start true for it; a client
            // starts with both false.
            _networkHandshakeAccepted = nm.IsHost;
            _networkSnapshotReceived = nm.IsHost;
            // The first host broadcast comes 0.15 s after init rather than a full interval later.
            _nextNetworkSnapshotAt = Time.unscaledTime + 0.15f;

            // The host trusts only itself at first. Clients already connected when sync starts get
            // the same 5 s hello deadline as newly joining ones.
            if (nm.IsHost)
            {
                _verifiedModClients.Clear();
                _verifiedModClients.Add(nm.LocalClientId);

                var connectedClients = nm.ConnectedClientsIds;
                for (int i = 0; i < connectedClients.Count; i++)
                {
                    var clientId = connectedClients[i];
                    if (clientId == nm.LocalClientId)
                    {
                        continue;
                    }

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
        /// Unhooks everything registered by InitializeNetworkSync and returns all handshake,
        /// presence and remote-media state to its initial values. _networkSessionWasActive is left
        /// as it is because the callers manage it.
        /// </summary>
        private void ShutdownNetworkSync()
        {
            // Errors while unregistering are swallowed so that the state reset below runs
            // regardless.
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
            _nextNetworkHelloAt = 0.0f;
            _networkHandshakeAccepted = false;
            _networkSnapshotReceived = false;
            _networkSnapshotRevision = 0;
            _remoteSnapshotRevision = 0;
            _pendingModHandshakes.Clear();
            _verifiedModClients.Clear();
            _clientPlaybackPresenceUntil.Clear();
            _nextPresenceMessageAt = 0.0f;
            _lastPresenceOn = false;
            _remoteCurrentUrl = string.Empty;
            _remoteCurrentTitle = string.Empty;
            _pendingRemoteCurrentUrl = string.Empty;
            _pendingRemoteCurrentTitle = string.Empty;
        }

        /// <summary>
        /// Client side. It tells the host whether this client has a playable device, but only after
        /// the handshake is accepted. A changed state is sent at once, and an unchanged state is
        /// resent at most every PlaybackPresenceInterval so that the host's expiry keeps being
        /// refreshed.
        /// </summary>
        private void ReportLocalPlaybackPresence(bool playable)
        {
            if (!IsNetworkClientNonHost || !_networkHandshakeAccepted || _customMessaging == null || _networkManager == null)
            {
                return;
            }
            // Example: if playable stays true, calls in between are skipped until 0.65 s have
            // passed; a switch to false goes out on the very next call.
            if (playable == _lastPresenceOn && Time.unscaledTime < _nextPresenceMessageAt)
            {
                return;
            }

            try
            {
                // The payload is a single bool. A failed send leaves _lastPresenceOn unchanged, so
                // a pending change of state is tried again on the next call.
                using (var writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp, MaxNetworkQueueItems))
                {
                    writer.WriteValueSafe(playable);
                    _customMessaging.SendNamedMessage(
                        MsgPlaybackPresence,
                        NetworkManager.ServerClientId,
                        writer,
                        NetworkDelivery.ReliableSequenced);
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
                _nextPresenceMessageAt = Time.unscaledTime + PlaybackPresenceInterval;
            }
        }

        /// <summary>
        /// Host side. It records a verified client's presence report: true refreshes the client's
        /// expiry to now + 2.5 s, and false removes the entry. Reports from clients that are not
        /// verified are ignored. A short or malformed packet makes ReadValueSafe throw, which is
        /// logged.
        /// </summary>
        private void OnNetworkPlaybackPresence(ulong clientId, FastBufferReader reader)
        {
            if (_networkManager == null || !_networkManager.IsHost || !_verifiedModClients.Contains(clientId))
            {
                return;
            }
            try
            {
                reader.ReadValueSafe(out bool playable);
                // The previous state is computed before the update, so only actual transitions are
                // logged. An entry that has expired counts as inactive.
                bool wasActive = _clientPlaybackPresenceUntil.TryGetValue(clientId, out var expiresAt) &&
                    Time.unscaledTime < expiresAt;
                if (playable)
                {
                    _clientPlaybackPresenceUntil[clientId] = Time.unscaledTime + PlaybackPresenceTimeout;
                }
                else
                {
                    _clientPlaybackPresenceUntil.Remove(clientId);
                }
                if (wasActive != playable)
                {
                    Logger.LogInfo(string.Format("Remote playback device on client {0}: {1}",
                        clientId, playable ? "ACTIVE" : "INACTIVE"));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Invalid playback presence packet: " + ex.Message);
            }
        }

        /// <summary>
        /// Host only. It returns true as soon as it finds one unexpired entry for a client that is
        /// still verified. Expired or unverified entries passed over on the way are deleted, and
        /// entries after the first live one are left for later calls.
        /// </summary>
        private bool HasActiveRemotePlaybackDevice()
        {
            if (_networkManager == null || !_networkManager.IsHost)
            {
                return false;
            }
            // Iterates over a copied array because entries are removed inside the loop.
            foreach (var pair in _clientPlaybackPresenceUntil.ToArray())
            {
                if (Time.unscaledTime >= pair.Value || !_verifiedModClients.Contains(pair.Key))
                {
                    _clientPlaybackPresenceUntil.Remove(pair.Key);
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Netcode connect callback. On the host it starts a remote client's handshake deadline; on
        /// a client it fires for its own connection and sends the hello immediately instead of
        /// waiting for the retry timer.
        /// </summary>
        private void OnNetworkClientConnected(ulong clientId)
        {
            if (_networkManager == null)
            {
                return;
            }

            if (_networkManager.IsHost)
            {
                if (clientId == _networkManager.LocalClientId)
                {
                    return;
                }

                // The deadline is overwritten if the client id connects again, so a reconnect gets
                // a fresh 5 s.
                _pendingModHandshakes[clientId] = Time.unscaledTime + HandshakeTimeoutSeconds;
                Logger.LogInfo(string.Format(
                    "Client {0} connected; waiting for LethalTubeTV {1} handshake.",
                    clientId,
                    PluginVersion));
            }
            else if (_networkManager.IsClient && clientId == _networkManager.LocalClientId)
            {
                SendHelloToHost();
            }
        }

        /// <summary>
        /// Drops the client from every host-side table; on a client these tables are simply not in
        /// use. When the local client itself is disconnected, it also clears both handshake flags
        /// and schedules a single session reset.
        /// </summary>
        private void OnNetworkClientDisconnected(ulong clientId)
        {
            _pendingModHandshakes.Remove(clientId);
            _verifiedModClients.Remove(clientId);
            _clientPlaybackPresenceUntil.Remove(clientId);

            if (_networkManager != null && !_networkManager.IsHost && clientId == _networkManager.LocalClientId)
            {
                _networkHandshakeAccepted = false;
                _networkSnapshotReceived = false;

                // This callback is already on Unity's main thread when Netcode runs normally.
                // The queued action is defensive and keeps all reset work centralized.
                if (_networkSessionWasActive)
                {
                    // Clearing the flag here prevents the "network session ended" branch of
                    // UpdateNetworkSync from resetting a second time.
                    _networkSessionWasActive = false;
                    _mainThreadActions.Enqueue(delegate()
                    {
                        ResetForLobbyOrSessionChange("local client disconnected");
                    });
                }
            }
        }

        /// <summary>
        /// Host only. It disconnects every client whose handshake deadline has passed without
        /// verification; verified clients that still have an entry are just dropped from the
        /// pending table.
        /// </summary>
        private void EnforceRequiredModHandshake()
        {
            if (_networkManager == null || !_networkManager.IsHost || _pendingModHandshakes.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Works on a copy because expired entries are removed during the loop; entries whose
            // deadline is still ahead are left untouched.
            foreach (var pair in _pendingModHandshakes.ToArray())
            {
                if (now < pair.Value)
                {
                    continue;
                }

                ulong clientId = pair.Key;
                _pendingModHandshakes.Remove(clientId);

                // OnNetworkHello normally removes the entry on success, so this mainly covers an
                // entry re-added after the client was verified.
                if (_verifiedModClients.Contains(clientId))
                {
                    continue;
                }

                Logger.LogWarning(string.Format(
                    "Disconnecting client {0}: LethalTubeTV {1} handshake not received.",
                    clientId,
                    PluginVersion));

                try
                {
                    _networkManager.DisconnectClient(
                        clientId,
                        "LethalTubeTV 0.3.3 모드가 필요합니다. 같은 버전을 설치한 뒤 다시 접속해주세요.");
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Failed to disconnect client without LethalTubeTV: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Client only. It sends the protocol number and plugin version to the host;
        /// UpdateNetworkSync calls it again every second until an ack is accepted.
        /// </summary>
        private void SendHelloToHost()
        {
            if (_networkManager == null || _customMessaging == null || !_networkManager.IsClient || _networkManager.IsHost)
            {
                return;
            }

            try
            {
                using (var writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, MaxNetworkUrlLength))
                {
                    // The write order (int, then string) must match the read order in
                    // OnNetworkHello.
                    int protocol = NetworkProtocol;
                    writer.WriteValueSafe(in protocol);
                    writer.WriteValueSafe(PluginVersion);

                    _customMessaging.SendNamedMessage(
                        MsgHello,
                        NetworkManager.ServerClientId,
                        writer,
                        NetworkDelivery.ReliableSequenced);

                    // Set on success and on failure alike, so retries never happen more than once
                    // per second.
                    _nextNetworkHelloAt = Time.unscaledTime + 1.0f;
                    Logger.LogInfo(string.Format(
                        "Sent multiplayer hello to host. protocol={0}, version={1}",
                        NetworkProtocol,
                        PluginVersion));
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to send multiplayer hello: " + ex.Message);
                _nextNetworkHelloAt = Time.unscaledTime + 1.0f;
            }
        }

        /// <summary>
        /// Host handler for a client's hello. A mismatch in protocol or version (ordinal
        /// comparison, so even a trailing space differs) disconnects the sender. A match moves the
        /// sender from pending to verified and replies with an ack followed by a snapshot. A
        /// truncated packet throws inside ReadValueSafe and is only logged, which leaves the
        /// deadline running.
        /// </summary>
        private void OnNetworkHello(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || !_networkManager.IsHost || senderClientId == _networkManager.LocalClientId)
            {
                return;
            }

            try
            {
                reader.ReadValueSafe(out int protocol);
                reader.ReadValueSafe(out string version);

                if (protocol != NetworkProtocol || !string.Equals(version, PluginVersion, StringComparison.Ordinal))
                {
                    _pendingModHandshakes.Remove(senderClientId);
                    Logger.LogWarning(string.Format(
                        "Rejecting client {0}: incompatible LethalTubeTV protocol/version {1}/{2}.",
                        senderClientId,
                        protocol,
                        version));

                    _networkManager.DisconnectClient(
                        senderClientId,
                        "LethalTubeTV 버전이 맞지 않습니다. 방장은 0.3.3 버전을 사용 중입니다.");
                    return;
                }

                // The client must be verified before the snapshot is sent. After this point its
                // requests and presence reports are accepted, and it is included in broadcasts.
                _pendingModHandshakes.Remove(senderClientId);
                _verifiedModClients.Add(senderClientId);

                SendHelloAck(senderClientId);
                // Sending directly means the new client does not have to wait for the next
                // periodic broadcast.
                SendAuthoritativeSnapshot(senderClientId);
                Logger.LogInfo(string.Format(
                    "Client {0} verified for LethalTubeTV multiplayer sync.",
                    senderClientId));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format(
                    "Invalid LethalTubeTV hello from client {0}: {1}",
                    senderClientId,
                    ex.Message));
            }
        }

        /// <summary>
        /// Replies with the host's protocol and version in the same layout as the hello, so the
        /// client can check compatibility from its side as well.
        /// </summary>
        private void SendHelloAck(ulong clientId)
        {
            if (_customMessaging == null)
            {
                return;
            }

            using (var writer = new FastBufferWriter(256, Unity.Collections.Allocator.Temp, MaxNetworkUrlLength))
            {
                int protocol = NetworkProtocol;
                writer.WriteValueSafe(in protocol);
                writer.WriteValueSafe(PluginVersion);
                _customMessaging.SendNamedMessage(MsgHelloAck, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        /// <summary>
        /// Client handler for the host's ack; only messages from the server id are accepted. A
        /// match marks the handshake accepted and asks for a snapshot right away.
        /// </summary>
        private void OnNetworkHelloAck(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || _networkManager.IsHost || senderClientId != NetworkManager.ServerClientId)
            {
                return;
            }

            try
            {
                reader.ReadValueSafe(out int protocol);
                reader.ReadValueSafe(out string version);

                // On a mismatch the handshake stays unaccepted, so UpdateNetworkSync keeps
                // resending the hello every second while the status shows both versions.
                if (protocol != NetworkProtocol || !string.Equals(version, PluginVersion, StringComparison.Ordinal))
                {
                    _status = "방장과 LethalTubeTV 버전이 달라. 방장: " + version + " / 나: " + PluginVersion;
                    Logger.LogWarning(_status);
                    return;
                }

                _networkHandshakeAccepted = true;
                _status = "멀티 동기화 연결됨 · 방장 재생 상태를 따라가는 중";
                Logger.LogInfo("LethalTubeTV multiplayer handshake accepted by host.");
                // Asks for an immediate snapshot, because UseRemoteNetworkAuthority stays false
                // until one arrives.
                SendRequest(NetworkRequestType.RequestSnapshot, string.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Invalid hello acknowledgement from host: " + ex.Message);
            }
        }

        /// <summary>
        /// Each TrySendNetwork* method returns false when the caller should act locally (host or no
        /// session). It returns true when the action belongs to the host: the request is either
        /// sent, or, before the handshake, dropped with a waiting status and not queued for later.
        /// </summary>
        private bool TrySendNetworkAddRequest(string normalizedUrl)
        {
            if (!IsNetworkClientNonHost)
            {
                return false;
            }
            // The action is consumed without being sent; the user has to repeat it after the
            // handshake completes.
            if (!_networkHandshakeAccepted)
            {
                _status = "방장과 멀티 동기화 연결을 기다리는 중입니다.";
                return true;
            }

            SendRequest(NetworkRequestType.AddUrl, normalizedUrl);
            return true;
        }

        /// <summary>
        /// Same routing rule as the add request; a skip needs no payload.
        /// </summary>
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

        /// <summary>
        /// Same routing rule; the host answers a clear request by clearing its queue and returning
        /// to vanilla.
        /// </summary>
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

        /// <summary>
        /// Same routing rule. The item id travels as decimal text in the string payload, and the
        /// host parses it back with int.TryParse.
        /// </summary>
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

            // Example: item id 17 is sent as the payload "17".
            SendRequest(NetworkRequestType.RemoveQueueItem, itemId.ToString());
            return true;
        }

        /// <summary>
        /// Same routing rule and id encoding as the queue-removal request, but the id refers to a
        /// history entry to replay.
        /// </summary>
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

        /// <summary>
        /// Same routing rule and id encoding; the host removes the matching history entry.
        /// </summary>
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

        /// <summary>
        /// Same routing rule as the other requests; shuffling is carried out only on the host.
        /// </summary>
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
        /// Client only. It writes a one-byte request type followed by a string payload to the host;
        /// null becomes an empty string, so the host can always read two values.
        /// </summary>
        private void SendRequest(NetworkRequestType requestType, string payload)
        {
            if (_customMessaging == null || _networkManager == null || !_networkManager.IsClient || _networkManager.IsHost)
            {
                return;
            }

            try
            {
                // The buffer starts at 512 bytes and may grow to 8192, enough for a URL payload up
                // to the 2048-character cap.
                using (var writer = new FastBufferWriter(512, Unity.Collections.Allocator.Temp, MaxNetworkUrlLength * 4))
                {
                    // The enum travels as a single byte, so its underlying values must stay below
                    // 256 and match on both ends.
                    byte raw = (byte)requestType;
                    writer.WriteValueSafe(in raw);
                    writer.WriteValueSafe(payload ?? string.Empty);

                    _customMessaging.SendNamedMessage(
                        MsgRequest,
                        NetworkManager.ServerClientId,
                        writer,
                        NetworkDelivery.ReliableSequenced);
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Failed to send LethalTubeTV request: " + ex.Message);
            }
        }

        /// <summary>
        /// Host handler for client requests. The sender must be verified. The host decodes the type
        /// byte and payload, applies the action locally, and then broadcasts a snapshot so that
        /// every client sees the change before the next periodic tick. Exceptions from reading or
        /// applying are logged per sender.
        /// </summary>
        private void OnNetworkRequest(ulong senderClientId, FastBufferReader reader)
        {
            if (_networkManager == null || !_networkManager.IsHost || senderClientId == _networkManager.LocalClientId)
            {
                return;
            }
            // Requests sent before the hello is verified, or after a version rejection, are
            // dropped here.
            if (!_verifiedModClients.Contains(senderClientId))
            {
                Logger.LogWarning(string.Format(
                    "Ignoring LethalTubeTV request from unverified client {0}.",
                    senderClientId));
                return;
            }

            try
            {
                reader.ReadValueSafe(out byte raw);
                reader.ReadValueSafe(out string payload);

                // Any byte value can be cast to the enum; values without a case fall to default
                // and are ignored.
                NetworkRequestType requestType = (NetworkRequestType)raw;
                switch (requestType)
                {
                    case NetworkRequestType.AddUrl:
                    {
                        if (!TryValidateReceivedYouTubeUrl(payload, out var validatedUrl, "client " + senderClientId + " AddUrl request"))
                        {
                            return;
                        }
                        SubmitUrl(validatedUrl);
                        break;
                    }
                    case NetworkRequestType.Skip:
                        SkipToNext();
                        break;
                    case NetworkRequestType.Clear:
                        ClearQueueAndReturnToVanilla();
                        break;
                    // A snapshot request is answered only to the sender, and the return skips the
                    // broadcast because nothing changed.
                    case NetworkRequestType.RequestSnapshot:
                        SendAuthoritativeSnapshot(senderClientId);
                        return;
                    case NetworkRequestType.RemoveQueueItem:
                        // A payload that does not parse as an int drops the request silently,
                        // without a broadcast.
                        if (!int.TryParse(payload, out var removeItemId))
                        {
                            return;
                        }
                        RemoveQueuedVideoLocal(removeItemId);
                        break;
                    case NetworkRequestType.ReplayHistoryItem:
                        if (!int.TryParse(payload, out var replayItemId))
                        {
                            return;
                        }
                        ReplayHistoryVideoLocal(replayItemId);
                        break;
                    case NetworkRequestType.RemoveHistoryItem:
                        if (!int.TryParse(payload, out var removeHistoryItemId))
                        {
                            return;
                        }
                        RemoveHistoryVideoLocal(removeHistoryItemId);
                        break;
                    case NetworkRequestType.ShuffleQueue:
                        ShuffleQueueLocal();
                        break;
                    // Unknown request types change nothing, so no broadcast is sent.
                    default:
                        return;
                }

                // Reached only after an action was applied; the rejecting and snapshot cases above
                // return before this.
                BroadcastAuthoritativeSnapshot();
            }
            catch (Exception ex)
            {
                Logger.LogWarning(string.Format(
                    "Failed to process LethalTubeTV request from {0}: {1}",
                    senderClientId,
                    ex.Message));
            }
        }

        /// <summary>
        /// Host only. It sends the current snapshot to every verified remote client and uses the
        /// pass to prune clients that are no longer connected.
        /// </summary>
        private void BroadcastAuthoritativeSnapshot()
        {
            if (_networkManager == null || !_networkManager.IsHost || _customMessaging == null)
            {
                return;
            }

            foreach (var clientId in _verifiedModClients.ToArray())
            {
                if (clientId == _networkManager.LocalClientId)
                {
                    continue;
                }

                // Verified ids whose connection has gone are removed here, in case no disconnect
                // callback removed them. The loop runs over a copy so that this removal is
                // allowed.
                if (!_networkManager.ConnectedClientsIds.Contains(clientId))
                {
                    _verifiedModClients.Remove(clientId);
                    continue;
                }

                SendAuthoritativeSnapshot(clientId);
            }
        }
    }
}
