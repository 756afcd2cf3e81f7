/*
 * A BepInEx plugin installs Harmony patches at load but defers building its runtime until one of
 * several game lifecycle methods has run. Those postfixes call EnsureRuntime, which asks
 * Plugin.EnsureCreated to build the persistent runtime. The Plugin part shown drives a separate
 * VideoPlayer, kept on its own host object, that renders into the vanilla TV's render texture. Its
 * sound goes through an added AudioSource that copies the TV's audio settings, while the vanilla
 * TV audio and video are suppressed and later restored. Further patches take over TV power
 * switching and change boombox pocketing, weight and battery when vanilla boombox mode is off.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace LethalTubeTV
{
    [BepInPlugin("elnevex.lethaltubetv", "LethalTubeTV", "0.3.1")]
    public sealed class BootstrapPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static handles that the separately created Plugin runtime reads, because that runtime is
        /// not a BepInEx plugin and gets no Logger or Config of its own.
        /// </summary>
        internal static ManualLogSource SharedLog;
        internal static ConfigFile SharedConfig;
        internal static string SharedPluginDir;
        internal static Harmony SharedHarmony;

        /// <summary>
        /// Plugin.Log is assigned before PatchAll so that any patch running right away can log. No
        /// runtime object is built here; that waits for the lifecycle postfixes.
        /// </summary>
        private void Awake()
        {
            SharedLog = Logger;
            SharedConfig = Config;
            // GetDirectoryName returns null when given a root or null path, so the BepInEx plugin
            // folder is the fallback.
            SharedPluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Paths.PluginPath;
            Plugin.Log = Logger;
            SharedHarmony = new Harmony("elnevex.lethaltubetv");
            // PatchAll applies every [HarmonyPatch] class in this assembly, including the
            // lifecycle bootstrap and the TV and boombox patches below.
            SharedHarmony.PatchAll();
            Logger.LogInfo("LethalTubeTV 0.3.1 bootstrap loaded (target: Lethal Company v81).");
            Logger.LogInfo("Runtime creation is delayed until normal game lifecycle startup so the mod works in a clean BepInEx profile.");
        }

        /// <summary>
        /// Entry point for every lifecycle postfix, so it can run many times per session. It logs
        /// only when EnsureCreated returns true.
        /// </summary>
        internal static void EnsureRuntime(string source)
        {
            try
            {
                if (Plugin.EnsureCreated())
                {
                    SharedLog?.LogInfo($"[Runtime] Bootstrapped from {source} at frame={Time.frameCount}.");
                }
            }
            catch (Exception ex)
            {
                SharedLog?.LogError($"[Runtime] Bootstrap failed from {source}: {ex}");
            }
        }

        /// <summary>
        /// Only logs. The Harmony patches stay installed, so later lifecycle calls can still reach
        /// EnsureRuntime.
        /// </summary>
        private void OnDestroy()
        {
            Logger?.LogWarning($"LethalTubeTV bootstrap component destroyed at frame={Time.frameCount}; Harmony bootstrap remains installed.");
        }
    }

    /// <summary>
    /// No target in the attribute: Harmony takes its targets from TargetMethods and applies the one
    /// Postfix to each of them.
    /// </summary>
    [HarmonyPatch]
    internal static class LethalTubeRuntimeBootstrapPatch
    {
        /// <summary>
        /// Yields up to three game methods. Each lookup that returns null is skipped, so a method
        /// missing from the game drops only that trigger and does not stop the whole patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            var gameNetworkStart = AccessTools.Method(typeof(GameNetworkManager), "Start");
            if (gameNetworkStart != null) yield return gameNetworkStart;

            var startOfRoundAwake = AccessTools.Method(typeof(StartOfRound), "Awake");
            if (startOfRoundAwake != null) yield return startOfRoundAwake;

            var clientConnectClip = AccessTools.Method(typeof(GameNetcodeStuff.PlayerControllerB), "ConnectClientToPlayerObject");
            if (clientConnectClip != null) yield return clientConnectClip;
        }

        [HarmonyPostfix]
        private static void Postfix(MethodBase __originalMethod)
        {
            // Builds a label such as "StartOfRound.Awake" for the bootstrap log, or "game
            // lifecycle" when Harmony passes no method.
            BootstrapPlugin.EnsureRuntime(__originalMethod == null ? "game lifecycle" : (__originalMethod.DeclaringType?.Name + "." + __originalMethod.Name));
        }
    }

    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Starts at -1, which is below any Time.frameCount, so no frame counts as suppressed at
        /// startup.
        /// </summary>
        private static int _suppressQuickMenuThroughFrame = -1;

        private readonly Dictionary<ulong, float> _pendingModHandshakes = new Dictionary<ulong, float>();
        private readonly HashSet<ulong> _verifiedModClients = new HashSet<ulong>();
        private string _remoteCurrentUrl = string.Empty;
        private string _remoteCurrentTitle = string.Empty;
        private string _pendingRemoteCurrentUrl = string.Empty;
        private string _pendingRemoteCurrentTitle = string.Empty;
        private string _networkFailedCurrentUrl = string.Empty;
        /// <summary>
        /// A ConcurrentQueue, so actions can be enqueued from non-Unity threads and later run on
        /// the main thread.
        /// </summary>
        private readonly ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();
        private readonly List<QueuedVideo> _queue = new List<QueuedVideo>();
        private readonly List<QueuedVideo> _history = new List<QueuedVideo>();
        /// <summary>
        /// Per-device playback state for boomboxes and cruisers, keyed by int;
        /// RestoreAllSyncedDevices is the call that undoes it.
        /// </summary>
        private readonly Dictionary<int, SyncedAudioDevice> _boomboxSync = new Dictionary<int, SyncedAudioDevice>();
        private readonly Dictionary<int, SyncedAudioDevice> _cruiserSync = new Dictionary<int, SyncedAudioDevice>();
        /// <summary>
        /// -1 means no queue entry is awaited or marked for skipping; StopPlayback puts both back
        /// to -1.
        /// </summary>
        private int _waitingForNextReadyId = -1;
        private int _skipWhenReadyId = -1;
        private string _currentLocalPath = string.Empty;
        private string _syncedAudioClipSourcePath = string.Empty;
        private string _url = string.Empty;
        private string _currentUrl = string.Empty;
        private string _currentTitle = string.Empty;
        private string _status = "준비됨";
        private Rect _windowRect = new Rect(0f, 0f, 720f, 420f);
        private bool _gameInputWasActive = true;
        /// <summary>
        /// long.MinValue marks that no frame has been seen yet; OnVideoPrepared sets this back to
        /// it for each new video.
        /// </summary>
        private long _lastCustomVideoFrame = long.MinValue;
        private long _customVideoFrameBeforeSeek = long.MinValue;
        private string _toolSetupError = string.Empty;

        /// <summary>
        /// Lazy setup that can be called again and again: each lookup or creation runs only while
        /// its field is still null. An existing player is only reactivated and, if needed, pointed
        /// back at the TV screen texture. Without a TV it does nothing.
        /// </summary>
        private void EnsureCustomPlayer()
        {
            if (_tv == null)
            {
                return;
            }

            if (_videoField == null)
            {
                // The video field and SetTVScreenMaterial are looked up by reflection with both
                // public and non-public flags, so they are found whatever their access level.
                _videoField = typeof(TVScript).GetField("video", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }

            if (_setTvScreenMaterialMethod == null)
            {
                _setTvScreenMaterialMethod = typeof(TVScript).GetMethod("SetTVScreenMaterial", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }

            if (_originalPlayer == null)
            {
                _originalPlayer = _videoField?.GetValue(_tv) as VideoPlayer;

                if (_originalPlayer == null)
                {
                    var players = _tv.GetComponents<VideoPlayer>();
                    // Prefers a VideoPlayer that already has a target texture, since that is the
                    // one drawing to the screen, and falls back to the first component.
                    _originalPlayer = players.FirstOrDefault(v => v != null && v.targetTexture != null) ?? players.FirstOrDefault();
                }
            }

            // The original state is captured only once, so later calls cannot overwrite it with
            // the state after isolation. The screen texture kept here is what the custom player is
            // later rebound to.
            if (_originalPlayer != null && !_originalVideoStateCaptured)
            {
                _originalVideoEnabledBefore = _originalPlayer.enabled;
                _originalVideoTargetBefore = _originalPlayer.targetTexture;
                _originalVideoAudioModeBefore = _originalPlayer.audioOutputMode;
                _tvScreenTargetTexture = _originalVideoTargetBefore;
                _originalVideoStateCaptured = true;
            }

            if (_originalPlayer == null)
            {
                Logger.LogError("Could not find vanilla TV VideoPlayer.");
                return;
            }

            if (_tvAudio == null)
            {
                // If reading tvSFX throws, child AudioSources are searched, inactive ones
                // included: first one whose name contains "TV" in any case, otherwise the first
                // found.
                try
                {
                    _tvAudio = _tv.tvSFX;
                }
                catch
                {
                    var sources = _tv.GetComponentsInChildren<AudioSource>(true);
                    _tvAudio = sources.FirstOrDefault(a => a != null && a.name.IndexOf("TV", StringComparison.OrdinalIgnoreCase) >= 0) ?? sources.FirstOrDefault();
                }
            }

            if (_customAudio == null)
            {
                // The custom source sits on the TV object and copies the vanilla mixer group and
                // 3D falloff, so custom audio is heard from the TV's position the way vanilla TV
                // sound is.
                _customAudio = _tv.gameObject.AddComponent<AudioSource>();
                _customAudio.name = "LethalTubeTVAudio";
                _customAudio.playOnAwake = false;
                _customAudio.loop = false;
                _customAudio.mute = false;

                if (_tvAudio != null)
                {
                    _customAudio.outputAudioMixerGroup = _tvAudio.outputAudioMixerGroup;
                    // The configured volume is clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes
                    // 0.
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                    _customAudio.pitch = _tvAudio.pitch;
                    _customAudio.priority = _tvAudio.priority;
                    _customAudio.spatialBlend = _tvAudio.spatialBlend;
                    _customAudio.dopplerLevel = _tvAudio.dopplerLevel;
                    _customAudio.spread = _tvAudio.spread;
                    _customAudio.rolloffMode = _tvAudio.rolloffMode;
                    _customAudio.minDistance = _tvAudio.minDistance;
                    _customAudio.maxDistance = _tvAudio.maxDistance;
                    _customAudio.bypassEffects = _tvAudio.bypassEffects;
                    _customAudio.bypassListenerEffects = _tvAudio.bypassListenerEffects;
                    _customAudio.bypassReverbZones = _tvAudio.bypassReverbZones;
                }
                else
                {
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                    // With no vanilla source to copy, a fully 3D source is used with audible range
                    // 1 to 25 units.
                    _customAudio.spatialBlend = 1.0f;
                    _customAudio.minDistance = 1.0f;
                    _customAudio.maxDistance = 25.0f;
                }

                Logger.LogInfo($"Created custom TV AudioSource. volume={_customAudio.volume:0.###}, spatialBlend={_customAudio.spatialBlend:0.###}");
            }

            if (_customPlayer == null)
            {
                if (_videoPlayerHost == null)
                {
                    // The host is parented to the plugin's own transform with worldPositionStays
                    // false, so turning the TV object on or off does not deactivate the player.
                    _videoPlayerHost = new GameObject("LethalTubeTV.VideoPlayerHost");
                    _videoPlayerHost.transform.SetParent(transform, false);
                    _videoPlayerHost.SetActive(true);
                    Logger.LogInfo("Created persistent TV VideoPlayer host isolated from vanilla TV power state.");
                }

                _customPlayer = _videoPlayerHost.AddComponent<VideoPlayer>();
                _customPlayer.playOnAwake = false;
                // Frames are drawn into the render texture. The player's own audio is off because
                // sound plays through _customAudio. Freerun timing and frame-ready events are
                // needed for OnFrameReady to fire.
                _customPlayer.waitForFirstFrame = true;
                _customPlayer.skipOnDrop = true;
                _customPlayer.source = VideoSource.Url;
                _customPlayer.renderMode = VideoRenderMode.RenderTexture;
                _customPlayer.targetTexture = _originalPlayer.targetTexture;
                _customPlayer.audioOutputMode = VideoAudioOutputMode.None;
                _customPlayer.timeReference = VideoTimeReference.Freerun;
                _customPlayer.sendFrameReadyEvents = true;
                // These handlers are attached only when the player is created, so they are never
                // attached twice.
                _customPlayer.prepareCompleted += OnVideoPrepared;
                _customPlayer.errorReceived += OnVideoError;
                _customPlayer.frameReady += OnFrameReady;
                _customPlayer.loopPointReached += OnVideoFinished;
                Logger.LogInfo("Created isolated TV VideoPlayer. target=" + DescribeTargetTexture(_customPlayer.targetTexture));

                // The vanilla player is isolated only after the custom one has taken over its
                // target texture.
                IsolateVanillaVideoPlayer();
            }
            else
            {
                // The player already exists: it is reactivated and, if its target differs from the
                // captured screen texture (for example after a reset set it to null), rebound to
                // that texture.
                EnsureCustomVideoPlayerActive();
                if (_tvScreenTargetTexture != null && _customPlayer.targetTexture != _tvScreenTargetTexture)
                {
                    _customPlayer.targetTexture = _tvScreenTargetTexture;
                    Logger.LogInfo("Rebound persistent TV VideoPlayer target to " + DescribeTargetTexture(_customPlayer.targetTexture));
                }
            }
        }

        /// <summary>
        /// Returns "NULL" for a missing texture, otherwise name and size, e.g. "TVScreen 512x512".
        /// </summary>
        private static string DescribeTargetTexture(RenderTexture texture)
        {
            if (texture == null)
            {
                return "NULL";
            }

            return $"{texture.name} {texture.width}x{texture.height}";
        }

        /// <summary>
        /// Runs when the custom player has prepared its media. It keeps the player's audio off and
        /// enables _customAudio at the configured volume, then marks media ready. It records
        /// current TV power and clears all seek and resync tracking. It never calls Play itself;
        /// starting is left to StartCustomPlayback.
        /// </summary>
        private void OnVideoPrepared(VideoPlayer player)
        {
            try
            {
                Logger.LogInfo($"Video prepared. size={player.width}x{player.height}, audioTracks={player.audioTrackCount}, target={DescribeTargetTexture(player.targetTexture)}");

                player.audioOutputMode = VideoAudioOutputMode.None;
                if (_customAudio != null)
                {
                    _customAudio.enabled = true;
                    _customAudio.mute = false;
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                }

                _mediaReady = true;
                _haveObservedTvPower = true;
                _lastObservedTvOn = _tv != null && _tv.tvOn;
                _customVideoAwaitingSeekFrame = false;
                _customVideoSeekRecoveryAttempts = 0;
                _customVideoSeekGraceUntil = 0.0f;
                _nextCustomVideoResyncTime = 0.0f;
                // Clearing the last-frame marker stops frame numbers from the previous video from
                // being compared with those of the new one.
                _lastCustomVideoFrame = long.MinValue;

                // If the TV is off when preparation ends, the screen material is set to its off
                // state so the prepared video does not show on a dark TV.
                if (_tv != null && !_tv.tvOn)
                {
                    _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { false });
                }

                _status = "재생 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다.";
                Logger.LogInfo("Video is prepared. TV can join the existing shared playback clock.");
            }
            catch (Exception ex)
            {
                _status = "재생 시작 실패: " + ex.Message;
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Plays only if this client owns playback, media is prepared, the player exists and the TV
        /// is on. Otherwise it returns without changing status.
        /// </summary>
        private void StartCustomPlayback()
        {
            if (!_ownsPlayback || !_mediaReady || _customPlayer == null || _tv == null || !_tv.tvOn)
            {
                return;
            }

            try
            {
                // EnsureCustomVideoPlayerActive returning false means the player cannot be used
                // yet, so Play is not attempted.
                if (!EnsureCustomVideoPlayerActive())
                {
                    return;
                }

                _customPlayer.Play();
            }
            catch (Exception ex)
            {
                _status = "재생 시작 실패: " + ex.Message;
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Acts only while _loggedFirstFrame is false and then sets it. Later frames return at once
        /// and only the first rendered frame updates status and logs.
        /// </summary>
        private void OnFrameReady(VideoPlayer player, long frameIdx)
        {
            if (_loggedFirstFrame)
            {
                return;
            }

            _loggedFirstFrame = true;
            _status = "재생 중";
            Logger.LogInfo($"FIRST FRAME rendered. frame={frameIdx}, texture={DescribeTargetTexture(player.targetTexture)}");
        }

        /// <summary>
        /// Reaching EOF only logs: the player is neither stopped nor advanced here, because the
        /// shared clock decides where playback is.
        /// </summary>
        private void OnVideoFinished(VideoPlayer player)
        {
            Logger.LogDebug("TV VideoPlayer reached EOF; shared clock remains authoritative.");
        }

        /// <summary>
        /// A video error stops only the TV picture. If the decoded synced clip came from the file
        /// now playing (path compared without case), _mediaReady is set true again so attached
        /// devices keep playing audio.
        /// </summary>
        private void OnVideoError(VideoPlayer player, string message)
        {
            Logger.LogError("VideoPlayer error; continuing audio-only playback: " + message);
            // Stop errors are swallowed so the error handler always reaches the status update.
            try { if (player != null && player.isPlaying) { player.Stop(); } } catch { }
            _status = "TV 영상 재생에 문제가 발생했습니다. 붐박스/크루저 오디오는 계속 재생합니다.";

            // Keep the already-decoded synchronized clip alive so attached boomboxes/cruisers
            // do not go silent after a video error.
            if (_syncedAudioClip != null && String.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                _mediaReady = true;
            }
        }

        /// <summary>
        /// Stores the vanilla mute and volume only on the first call after a restore, then stops
        /// and mutes the TV SFX. A repeat call therefore keeps the true original values rather than
        /// the muted ones.
        /// </summary>
        private void SuppressVanillaTvAudio()
        {
            if (_tvAudio == null)
            {
                return;
            }

            try
            {
                if (!_vanillaAudioStateCaptured)
                {
                    _vanillaAudioMuteBefore = _tvAudio.mute;
                    _vanillaAudioVolumeBefore = _tvAudio.volume;
                    _vanillaAudioStateCaptured = true;
                    Logger.LogInfo($"Captured vanilla TV audio state. mute={_vanillaAudioMuteBefore}, volume={_vanillaAudioVolumeBefore:0.###}");
                }

                if (_tvAudio.isPlaying)
                {
                    _tvAudio.Stop();
                }

                _tvAudio.mute = true;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Vanilla TV audio suppression warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Undoes SuppressVanillaTvAudio only if state was captured. The finally clears the flag
        /// even when restoring throws, so the next suppression captures fresh values.
        /// </summary>
        private void RestoreVanillaTvAudio()
        {
            if (_tvAudio == null || !_vanillaAudioStateCaptured)
            {
                return;
            }

            try
            {
                _tvAudio.Stop();
                _tvAudio.mute = _vanillaAudioMuteBefore;
                _tvAudio.volume = _vanillaAudioVolumeBefore;
                Logger.LogInfo($"Restored vanilla TV audio state. mute={_tvAudio.mute}, volume={_tvAudio.volume:0.###}");
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Vanilla TV audio restore warning: " + ex.Message);
            }
            finally
            {
                _vanillaAudioStateCaptured = false;
            }
        }

        /// <summary>
        /// Tears down playback for a new lobby or session. StopPlayback runs while _tv is still
        /// set, then the player is stopped and detached from its texture. Vanilla audio and video
        /// are restored before the TV references are dropped, so the next session finds and binds
        /// its own TV from scratch.
        /// </summary>
        private void ResetForLobbyOrSessionChange(string reason)
        {
            try
            {
                Logger.LogInfo("Resetting LethalTubeTV playback state: " + reason);

                if (_showWindow)
                {
                    CloseWindow();
                }

                _url = string.Empty;

                StopPlayback();

                if (_customPlayer != null)
                {
                    try
                    {
                        _customPlayer.Stop();
                        // Clearing url and targetTexture keeps the surviving player from drawing
                        // into a texture from the old session.
                        _customPlayer.url = string.Empty;
                        _customPlayer.targetTexture = null;
                    }
                    catch
                    {
                    }
                }

                RestoreVanillaTvAudio();
                RestoreVanillaVideoPlayer();

                // After these are cleared, the next EnsureCustomPlayer must find the TV, player
                // and audio again. The search timers are put back to 0.
                _tv = null;
                _originalPlayer = null;
                _tvAudio = null;
                _customAudio = null;
                _tvScreenTargetTexture = null;
                _haveObservedTvPower = false;
                _lastObservedTvOn = false;
                _idleLogoApplied = false;
                _nextTvSearchTime = 0f;
                _nextDeviceSyncSearchTime = 0f;

                _status = "새 게임 세션 대기 중";
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Session reset warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Final cleanup. If the window is open, look input and the saved cursor state are restored
        /// first. Network sync, devices and vanilla TV state are restored inside a catch-all so
        /// that texture destruction below still runs.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (_showWindow)
                {
                    RestoreLookInput();
                    Cursor.lockState = _previousCursorLock;
                    Cursor.visible = _previousCursorVisible;
                }

                ShutdownNetworkSync();
                RestoreAllSyncedDevices(true);
                RestoreVanillaTvAudio();
                RestoreVanillaVideoPlayer();
            }
            catch
            {
            }

            // The UI textures and the idle logo are runtime-made objects that are destroyed here.
            if (_panelTexture != null)
            {
                Destroy(_panelTexture);
            }

            if (_headerTexture != null)
            {
                Destroy(_headerTexture);
            }

            if (_fieldTexture != null)
            {
                Destroy(_fieldTexture);
            }

            if (_statusTexture != null)
            {
                Destroy(_statusTexture);
            }

            if (_playingTexture != null)
            {
                Destroy(_playingTexture);
            }

            if (_buttonTexture != null)
            {
                Destroy(_buttonTexture);
            }

            if (_buttonHoverTexture != null)
            {
                Destroy(_buttonHoverTexture);
            }

            if (_dangerTexture != null)
            {
                Destroy(_dangerTexture);
            }

            if (_dangerHoverTexture != null)
            {
                Destroy(_dangerHoverTexture);
            }

            if (_idleLogoTexture != null)
            {
                Destroy(_idleLogoTexture);
            }

            if (_videoPlayerHost != null)
            {
                Destroy(_videoPlayerHost);
            }

            // Instance is cleared only if it still points at this object, so a newer runtime that
            // replaced it keeps its reference.
            if (ReferenceEquals(Instance, this))
            {
                Instance = null;
            }

            Logger?.LogInfo($"LethalTubeTV persistent runtime destroyed at frame={Time.frameCount}. Harmony bootstrap remains installed.");
        }

        /// <summary>
        /// Full stop: empties the queue and history and deletes their cached files, resets the
        /// shared clock to 0 and restores synced devices. It then releases the player, audio and
        /// decoded clip. If a TV is bound, that TV is left isolated with its audio muted and shows
        /// the idle logo when on.
        /// </summary>
        private void StopPlayback()
        {
            try
            {
                // Changing the token lets loads started after this stop be told apart from earlier
                // ones; _syncedAudioClipLoadToken is changed the same way below.
                _loadToken++;
                _busy = false;
                _waitingForNextReadyId = -1;
                _skipWhenReadyId = -1;

                foreach (var queued in _queue)
                {
                    // Removed is set on each entry before the list is cleared, so code still
                    // holding an entry can see it was dropped.
                    queued.Removed = true;
                    if (!string.IsNullOrWhiteSpace(queued.CachedPath))
                    {
                        _pipeline.DeleteCachedFile(queued.CachedPath);
                    }
                }

                _queue.Clear();

                foreach (var played in _history)
                {
                    played.Removed = true;
                    if (!string.IsNullOrWhiteSpace(played.CachedPath))
                    {
                        _pipeline.DeleteCachedFile(played.CachedPath);
                    }
                }

                _history.Clear();
                _currentUrl = string.Empty;
                _currentTitle = string.Empty;
                ResetSharedPlaybackClock(0d);
                RestoreAllSyncedDevices(true);
                _ownsPlayback = false;
                _mediaReady = false;

                if (_customPlayer != null)
                {
                    _customPlayer.Stop();
                    _customPlayer.url = string.Empty;
                }

                if (_customAudio != null)
                {
                    _customAudio.Stop();
                    _customAudio.clip = null;
                }

                // The current cached file is deleted only after the player's url and the audio
                // clip have been cleared.
                DeleteCurrentCachedFile();

                if (_syncedAudioClip != null)
                {
                    // Destroy is used for the decoded AudioClip; removing the reference alone does
                    // not free the Unity object.
                    Destroy(_syncedAudioClip);
                    _syncedAudioClip = null;
                }

                _syncedAudioClipSourcePath = string.Empty;
                _syncedAudioClipLoading = false;
                _syncedAudioClipLoadToken++;

                if (_tv != null)
                {
                    // The vanilla player and audio are isolated and muted again so that stopping
                    // does not bring back vanilla TV content. The screen material then follows the
                    // current power state.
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

                _status = "YouTube 재생 정지됨 · 대기열 비움";
            }
            catch (Exception ex)
            {
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Holds the id, URL and title of one entry as reported by a remote peer.
        /// </summary>
        private sealed class RemoteQueueState
        {
            internal int Id;
            internal string Url = string.Empty;
            internal string Title = string.Empty;
        }

        /// <summary>
        /// One queue or history entry: its preload progress and error text, cached file path, and
        /// the Removed flag set when StopPlayback drops it.
        /// </summary>
        private sealed class QueuedVideo
        {
            internal int Id;
            internal bool PreloadStarted;
            internal bool Ready;
            internal bool Removed;
            internal string Url = string.Empty;
            internal string Title = "제목을 불러오는 중...";
            internal string CachedPath = string.Empty;
            internal string PreloadStatus = "대기";
            internal string PreloadError = string.Empty;
        }

        /// <summary>
        /// One boombox or cruiser being driven: its owner, the vanilla and auxiliary sources with
        /// their mute and volume captured for restoring, the added custom source, and the file path
        /// it has loaded.
        /// </summary>
        private sealed class SyncedAudioDevice
        {
            internal Component Owner;
            internal AudioSource VanillaAudio;
            internal AudioSource AuxAudio;
            internal AudioSource CustomAudio;
            internal bool Prepared;
            internal bool VanillaStateCaptured;
            internal bool VanillaMuteBefore;
            internal float VanillaVolumeBefore;
            internal bool AuxStateCaptured;
            internal bool AuxMuteBefore;
            internal float AuxVolumeBefore;
            internal string Label = string.Empty;
            internal string LoadedPath = string.Empty;
        }

        /// <summary>
        /// Decoded PCM audio: channel count, sample rate, float samples and frame count.
        /// </summary>
        private sealed class WavData
        {
            internal int Channels;
            internal int SampleRate;
            internal float[] Samples;
            internal int FrameCount;
        }

        /// <summary>
        /// Backed by a byte so a request type fits in one byte. Values start at 1, so 0 is not a
        /// request type.
        /// </summary>
        private enum NetworkRequestType : byte
        {
            AddUrl = 1,
            Skip = 2,
            Clear = 3,
            RequestSnapshot = 4,
            RemoveQueueItem = 5,
            ReplayHistoryItem = 6,
            RemoveHistoryItem = 7,
            ShuffleQueue = 8,
        }
    }

    [HarmonyPatch(typeof(TVScript), nameof(TVScript.TurnTVOnOff))]
    internal static class LethalTubeTvPowerPatch
    {
        /// <summary>
        /// Returning false skips vanilla TurnTVOnOff. That happens only when
        /// TryHandleTvPowerOverride returns true, meaning the mod handled the power change.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(TVScript __instance, bool on)
        {
            return !Plugin.TryHandleTvPowerOverride(__instance, on);
        }
    }

    internal static class LethalTubeTvBoomboxPocketState
    {
        /// <summary>
        /// Shared by the PocketItem and StartMusic patches: it holds boomboxes that were playing
        /// when PocketItem began.
        /// </summary>
        internal static readonly HashSet<BoomboxItem> PocketingPlayingBoomboxes = new HashSet<BoomboxItem>();
    }

    // Remember boomboxes that are being pocketed while playing, for the duration of PocketItem.
    [HarmonyPatch(typeof(BoomboxItem), nameof(BoomboxItem.PocketItem))]
    internal static class LethalTubeTvBoomboxPocketPatch
    {
        [HarmonyPrefix]
        private static void Prefix(BoomboxItem __instance)
        {
            // Only playing boomboxes are recorded, and only when the mod's boombox handling is on.
            if (Plugin.UseVanillaBoombox || __instance == null || !__instance.isPlayingMusic)
            {
                return;
            }
            LethalTubeTvBoomboxPocketState.PocketingPlayingBoomboxes.Add(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(BoomboxItem __instance)
        {
            // Removes the entry whatever the mode, so no boombox stays in the set after
            // PocketItem. If StartMusic already removed it, this does nothing.
            if (__instance != null)
            {
                LethalTubeTvBoomboxPocketState.PocketingPlayingBoomboxes.Remove(__instance);
            }
        }
    }

    // Skip the StartMusic(false) call made while a playing boombox is being pocketed;
    // all other calls run normally.
    [HarmonyPatch(typeof(BoomboxItem), nameof(BoomboxItem.StartMusic))]
    internal static class LethalTubeTvBoomboxPocketMusicPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(BoomboxItem __instance, bool startMusic)
        {
            // Start calls and vanilla mode always run the original method.
            if (Plugin.UseVanillaBoombox || __instance == null || startMusic)
            {
                return true;
            }
            // Remove returns true only for a recorded boombox, so exactly one StartMusic(false) is
            // skipped per pocketing. Example: pocketing a playing boombox skips its first stop
            // call, and a second stop call in the same pocketing runs normally.
            return !LethalTubeTvBoomboxPocketState.PocketingPlayingBoomboxes.Remove(__instance);
        }
    }

    // Set the boombox item weight to 1 after Start on every client.
    [HarmonyPatch(typeof(BoomboxItem), nameof(BoomboxItem.Start))]
    internal static class LethalTubeTvBoomboxZeroWeightPatch
    {
        [HarmonyPostfix]
        private static void Postfix(BoomboxItem __instance)
        {
            // Does nothing in vanilla mode or when the item has no properties.
            if (Plugin.UseVanillaBoombox || __instance?.itemProperties == null)
            {
                return;
            }
            __instance.itemProperties.weight = 1f;
        }
    }

    // Keep the inserted battery full before and after each boombox update.
    [HarmonyPatch(typeof(BoomboxItem), "Update")]
    internal static class LethalTubeTvBoomboxInfiniteBatteryPatch
    {
        /// <summary>
        /// Refilling before Update means the boombox's own Update always starts from a full charge.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(BoomboxItem __instance)
        {
            if (!Plugin.UseVanillaBoombox)
            {
                Refill(__instance);
            }
        }

        /// <summary>
        /// Refilling again after Update undoes any drain that Update applied, so charge is 1
        /// between frames.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(BoomboxItem __instance)
        {
            if (!Plugin.UseVanillaBoombox)
            {
                Refill(__instance);
            }
        }

        /// <summary>
        /// Does nothing when there is no boombox or no inserted battery. Otherwise it sets charge
        /// to 1 and clears the empty flag.
        /// </summary>
        private static void Refill(BoomboxItem boombox)
        {
            if (boombox?.insertedBattery == null)
            {
                return;
            }
            boombox.insertedBattery.charge = 1f;
            boombox.insertedBattery.empty = false;
        }
    }
}
