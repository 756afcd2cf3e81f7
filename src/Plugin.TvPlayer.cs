/*
 * Drives the in-game TV with a separate VideoPlayer and AudioSource, while the TV's own player and
 * sound are recorded, then muted or set aside, so they can be put back later. EnsureCustomPlayer
 * finds the TV's player, screen texture and sound source by reflection and component search, and
 * saves their original settings once before anything changes them. The player's prepare, frame,
 * end and error callbacks set shared flags such as _mediaReady and the status text.
 * StartCustomPlayback plays only when those flags and the TV's power allow it. StopPlayback
 * empties the queue, history, cached files and loaded clip; ResetForLobbyOrSessionChange builds on
 * it to drop scene references, and OnDestroy restores the TV and frees the UI textures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        private readonly Dictionary<ulong, float> _pendingModHandshakes = new Dictionary<ulong, float>();
        private readonly HashSet<ulong> _verifiedModClients = new HashSet<ulong>();
        private string _remoteCurrentUrl = string.Empty;
        private string _remoteCurrentTitle = string.Empty;
        private string _pendingRemoteCurrentUrl = string.Empty;
        private string _pendingRemoteCurrentTitle = string.Empty;
        private string _networkFailedCurrentUrl = string.Empty;
        private readonly Dictionary<ulong, float> _clientPlaybackPresenceUntil = new Dictionary<ulong, float>();

        /// <summary>
        /// A concurrent queue, so actions can be enqueued from any thread without extra locking.
        /// </summary>
        private readonly ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();
        /// <summary>
        /// StopPlayback marks each item in both lists as Removed and deletes its cached file, if it
        /// has one, before clearing the list.
        /// </summary>
        private readonly List<QueuedVideo> _queue = new List<QueuedVideo>();
        private readonly List<QueuedVideo> _history = new List<QueuedVideo>();

        private readonly Dictionary<int, SyncedAudioDevice> _boomboxSync = new Dictionary<int, SyncedAudioDevice>();
        private readonly Dictionary<int, SyncedAudioDevice> _cruiserSync = new Dictionary<int, SyncedAudioDevice>();
        /// <summary>
        /// A value of -1 means no item; StopPlayback resets both of these to -1.
        /// </summary>
        private int _waitingForNextReadyId = -1;
        private int _skipWhenReadyId = -1;
        private string _currentLocalPath = string.Empty;
        /// <summary>
        /// OnVideoError compares this with _currentLocalPath, ignoring case, to tell whether the
        /// loaded synced clip belongs to the current media. StopPlayback empties it.
        /// </summary>
        private string _syncedAudioClipSourcePath = string.Empty;

        private string _url = string.Empty;
        private string _currentUrl = string.Empty;
        private string _currentTitle = string.Empty;
        private string _status = "준비됨";
        private Rect _windowRect = new Rect(0f, 0f, 720f, 420f);
        private bool _gameInputWasActive = true;
        /// <summary>
        /// long.MinValue marks that no frame has been recorded yet; OnVideoPrepared sets this back
        /// to it for each newly prepared video.
        /// </summary>
        private long _lastCustomVideoFrame = long.MinValue;
        private long _customVideoFrameBeforeSeek = long.MinValue;
        private string _toolSetupError = string.Empty;

        /// <summary>
        /// Each step runs only when its field is still null, so repeated calls fill in only what is
        /// missing. The method returns early when there is no TV, or when no TV VideoPlayer can be
        /// found, and then nothing further is created.
        /// </summary>
        private void EnsureCustomPlayer()
        {
            if (_tv == null)
            {
                return;
            }

            if (_videoField == null)
            {
                // The field is looked up once, including non-public members, and the result is
                // cached for later calls.
                _videoField = typeof(TVScript).GetField(
                    "video",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (_setTvScreenMaterialMethod == null)
            {
                _setTvScreenMaterialMethod = typeof(TVScript).GetMethod(
                    "SetTVScreenMaterial",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (_originalPlayer == null)
            {
                // If the reflected field was not found, ?. gives null and the component search
                // below runs instead.
                var fieldValue = _videoField?.GetValue(_tv);
                _originalPlayer = fieldValue as VideoPlayer;

                if (_originalPlayer == null)
                {
                    var players = _tv.GetComponents<VideoPlayer>();
                    // Prefers a player that already renders into a texture; otherwise takes the
                    // first one. If the TV has no VideoPlayer, this stays null and the error below
                    // ends the call.
                    _originalPlayer = players.FirstOrDefault(v => v != null && v.targetTexture != null)
                        ?? players.FirstOrDefault();
                }
            }

            // The flag makes this capture happen once, so later calls, made after the player has
            // been changed, cannot overwrite the original values. The saved target texture also
            // becomes the screen texture that the existing custom player is rebound to further
            // down.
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
                // The child search, which includes inactive objects, runs only if reading tvSFX
                // throws. It prefers a source whose name contains "TV" in any case, then falls
                // back to the first source.
                try
                {
                    _tvAudio = _tv.tvSFX;
                }
                catch
                {
                    var audioSources = _tv.GetComponentsInChildren<AudioSource>(true);
                    _tvAudio = audioSources.FirstOrDefault(
                            a => a != null && a.name.IndexOf("TV", StringComparison.OrdinalIgnoreCase) >= 0)
                        ?? audioSources.FirstOrDefault();
                }
            }

            if (_customAudio == null)
            {
                _customAudio = _tv.gameObject.AddComponent<AudioSource>();
                _customAudio.name = "LethalTubeTVAudio";
                _customAudio.playOnAwake = false;
                _customAudio.loop = false;
                _customAudio.mute = false;

                // Inherit the TV's spatial audio setup instead of becoming a
                // global 2D source.
                if (_tvAudio != null)
                {
                    _customAudio.outputAudioMixerGroup = _tvAudio.outputAudioMixerGroup;
                    // The configured volume is clamped to 0..1, so a setting of 1.4 plays at 1 and
                    // -0.2 plays at 0.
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
                    // With no TV source to copy, the sound is made fully 3D and fades between 1
                    // and 25 units from the TV.
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                    _customAudio.spatialBlend = 1f;
                    _customAudio.minDistance = 1f;
                    _customAudio.maxDistance = 25f;
                }

                Logger.LogInfo(
                    $"Created custom TV AudioSource. volume={_customAudio.volume:0.###}, " +
                    $"spatialBlend={_customAudio.spatialBlend:0.###}");
            }

            if (_customPlayer == null)
            {
                // Never place the renderer under the TV, so it is isolated
                // from the vanilla TV power state.
                if (_videoPlayerHost == null)
                {
                    _videoPlayerHost = new GameObject("LethalTubeTV.VideoPlayerHost");
                    // The host is parented to the plugin's own object, with its local position
                    // kept.
                    _videoPlayerHost.transform.SetParent(transform, false);
                    _videoPlayerHost.SetActive(true);
                    Logger.LogInfo("Created persistent TV VideoPlayer host isolated from vanilla TV power state.");
                }

                _customPlayer = _videoPlayerHost.AddComponent<VideoPlayer>();
                _customPlayer.playOnAwake = false;
                // The player waits for its first decoded frame before starting, and drops late
                // frames to keep up rather than slowing down.
                _customPlayer.waitForFirstFrame = true;
                _customPlayer.skipOnDrop = true;
                _customPlayer.source = VideoSource.Url;
                _customPlayer.renderMode = VideoRenderMode.RenderTexture;
                // The player renders into the same RenderTexture as the TV's own player, so the
                // screen shows this video.
                _customPlayer.targetTexture = _originalPlayer.targetTexture;

                // Disable the VideoPlayer's internal audio output; the custom
                // AudioSource is the audible output.
                _customPlayer.audioOutputMode = VideoAudioOutputMode.None;
                // Freerun lets the video advance on its own clock instead of following game time.
                _customPlayer.timeReference = VideoTimeReference.Freerun;
                // Frame events are needed only until OnFrameReady sees a frame; it then turns them
                // off.
                _customPlayer.sendFrameReadyEvents = true;
                _customPlayer.prepareCompleted += OnVideoPrepared;
                _customPlayer.errorReceived += OnVideoError;
                _customPlayer.frameReady += OnFrameReady;
                _customPlayer.loopPointReached += OnVideoFinished;

                Logger.LogInfo("Created isolated TV VideoPlayer. target=" +
                    DescribeTargetTexture(_customPlayer.targetTexture));
                // This runs only when the custom player is first created; later calls take the
                // else branch.
                IsolateVanillaVideoPlayer();
            }
            else
            {
                // Heal the persistent renderer if anything disabled it.
                EnsureCustomVideoPlayerActive();

                // Rebind to the TV screen's render texture if it changed.
                if (_tvScreenTargetTexture != null && _customPlayer.targetTexture != _tvScreenTargetTexture)
                {
                    _customPlayer.targetTexture = _tvScreenTargetTexture;
                    Logger.LogInfo("Rebound persistent TV VideoPlayer target to " +
                        DescribeTargetTexture(_customPlayer.targetTexture));
                }
            }
        }

        /// <summary>
        /// Returns "NULL" for a missing texture, or the name followed by the size, for example a
        /// 512 by 256 texture gives its name then "512x256".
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
        /// Runs when the player finishes preparing. It forces the player's own audio off again,
        /// unmutes the custom AudioSource and applies the clamped volume. It then sets _mediaReady,
        /// which StartCustomPlayback needs. Any exception is logged and shown in the status text
        /// instead of being thrown.
        /// </summary>
        private void OnVideoPrepared(VideoPlayer player)
        {
            try
            {
                Logger.LogInfo(
                    $"Video prepared. size={player.width}x{player.height}, " +
                    $"audioTracks={player.audioTrackCount}, " +
                    $"target={DescribeTargetTexture(player.targetTexture)}");

                player.audioOutputMode = VideoAudioOutputMode.None;

                if (_customAudio != null)
                {
                    _customAudio.enabled = true;
                    _customAudio.mute = false;
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                }

                _mediaReady = true;
                // Records the TV's power state at this moment as the last observed state.
                _haveObservedTvPower = true;
                _lastObservedTvOn = _tv != null && _tv.tvOn;

                // Clears the seek-recovery state so values from an earlier video do not carry
                // over.
                _customVideoAwaitingSeekFrame = false;
                _customVideoSeekRecoveryAttempts = 0;
                _customVideoSeekGraceUntil = 0f;
                _nextCustomVideoResyncTime = 0f;
                _lastCustomVideoFrame = long.MinValue;

                // If the TV is off, show the TV's off screen material.
                if (_tv != null && !_tv.tvOn)
                {
                    // When the TV is off, the screen material is set for the off state; if the
                    // method was not found by reflection, nothing is called.
                    _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { false });
                }

                _status = "재생 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다.";
                // Turns frame events back on for the new video.
                player.sendFrameReadyEvents = true;
            }
            catch (Exception ex)
            {
                _status = "재생 시작 실패: " + ex.Message;
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Returns without doing anything unless this instance owns playback, the media is ready,
        /// the player and TV exist and the TV is on. Play is called only when
        /// EnsureCustomVideoPlayerActive reports the player is usable.
        /// </summary>
        private void StartCustomPlayback()
        {
            if (!_ownsPlayback || !_mediaReady || _customPlayer == null || _tv == null || !_tv.tvOn)
            {
                return;
            }

            try
            {
                if (EnsureCustomVideoPlayerActive())
                {
                    _customPlayer.Play();
                }
            }
            catch (Exception ex)
            {
                _status = "재생 시작 실패: " + ex.Message;
                Logger.LogError(ex);
            }
        }

        private void OnFrameReady(VideoPlayer player, long frameIdx)
        {
            // On the first frame, the status text is set and per-frame callbacks are switched off,
            // so later frames do not run this handler.
            if (!_loggedFirstFrame)
            {
                _loggedFirstFrame = true;
                _status = "재생 중";
                player.sendFrameReadyEvents = false;
            }
        }

        private void OnVideoFinished(VideoPlayer player)
        {
            // Do not change playback state; the shared clock stays
            // authoritative.
            Logger.LogDebug("TV VideoPlayer reached EOF; shared clock remains authoritative.");
        }

        /// <summary>
        /// Stops the failed player and ignores any error from stopping it.
        /// </summary>
        private void OnVideoError(VideoPlayer player, string message)
        {
            Logger.LogError("VideoPlayer error; continuing audio-only playback: " + message);
            try
            {
                if (player != null && player.isPlaying)
                {
                    player.Stop();
                }
            }
            catch
            {
            }

            _status = "TV 영상 재생에 문제가 발생했습니다. 붐박스/크루저 오디오는 계속 재생합니다.";

            // If the synced audio clip was loaded from the current local file, media stays marked
            // ready, so playback continues with audio only. Paths that differ only in letter case
            // count as the same.
            if (_syncedAudioClip != null &&
                string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                _mediaReady = true;
            }
        }

        /// <summary>
        /// Does nothing when no TV AudioSource is known. Any exception is logged at debug level
        /// only.
        /// </summary>
        private void SuppressVanillaTvAudio()
        {
            if (_tvAudio == null)
            {
                return;
            }

            try
            {
                // The mute state and volume are captured only once, until RestoreVanillaTvAudio
                // clears the flag; the volume is recorded but not changed here.
                if (!_vanillaAudioStateCaptured)
                {
                    _vanillaAudioMuteBefore = _tvAudio.mute;
                    _vanillaAudioVolumeBefore = _tvAudio.volume;
                    _vanillaAudioStateCaptured = true;
                    Logger.LogInfo(
                        $"Captured vanilla TV audio state. mute={_vanillaAudioMuteBefore}, " +
                        $"volume={_vanillaAudioVolumeBefore:0.###}");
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
        /// Does nothing unless a state was captured by SuppressVanillaTvAudio.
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
                Logger.LogInfo(
                    $"Restored vanilla TV audio state. mute={_tvAudio.mute}, " +
                    $"volume={_tvAudio.volume:0.###}");
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Vanilla TV audio restore warning: " + ex.Message);
            }
            finally
            {
                // The flag is cleared even if restoring throws, so the next suppression captures
                // the state again.
                _vanillaAudioStateCaptured = false;
            }
        }

        /// <summary>
        /// Steps run in order. The window closes first so cursor and input are released.
        /// StopPlayback runs while the TV reference still exists, and it may suppress the TV's
        /// audio and isolate its player again. That is why both restores come after it, leaving the
        /// TV in its original state.
        /// </summary>
        private void ResetForLobbyOrSessionChange(string reason)
        {
            try
            {
                Logger.LogInfo("Resetting LethalTubeTV playback state: " + reason);

                // Close any UI that might have captured cursor/input state.
                if (_showWindow)
                {
                    CloseWindow();
                }

                _url = string.Empty;

                // Stop local playback and release cached/downloaded files.
                StopPlayback();

                // Detach the custom player from its render target.
                if (_customPlayer != null)
                {
                    try
                    {
                        _customPlayer.Stop();
                        _customPlayer.url = string.Empty;
                        // Clears the render target so the kept player no longer points at the old
                        // scene's texture.
                        _customPlayer.targetTexture = null;
                    }
                    catch
                    {
                    }
                }

                RestoreVanillaTvAudio();
                RestoreVanillaVideoPlayer();

                // Drop Unity object references from the old map/session.
                _tv = null;
                // With these references cleared, EnsureCustomPlayer has to find the TV's objects
                // again, and creates a new AudioSource, the next time it runs with a TV.
                _originalPlayer = null;
                _tvAudio = null;
                _customAudio = null;
                _tvScreenTargetTexture = null;
                _haveObservedTvPower = false;
                _lastObservedTvOn = false;
                _idleLogoApplied = false;
                // The search times are set back to zero.
                _nextTvSearchTime = 0f;
                _nextDeviceSyncSearchTime = 0f;
                _status = "새 게임 세션 대기 중";
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Session reset warning: " + ex.Message);
            }
        }

        private void OnDestroy()
        {
            try
            {
                // The cursor lock and visibility are restored only when the window is open.
                if (_showWindow)
                {
                    RestoreLookInput();
                    Cursor.lockState = _previousCursorLock;
                    Cursor.visible = _previousCursorVisible;
                }

                // The restores sit in a try with an empty catch, so the texture cleanup below
                // still runs if one of them throws.
                ShutdownNetworkSync();
                RestoreAllSyncedDevices(true);
                RestoreVanillaTvAudio();
                RestoreVanillaVideoPlayer();
            }
            catch
            {
            }

            if (_panelTexture != null) Destroy(_panelTexture);
            if (_headerTexture != null) Destroy(_headerTexture);
            if (_fieldFocusTexture != null) Destroy(_fieldFocusTexture);
            if (_progressFillTexture != null) Destroy(_progressFillTexture);
            if (_sliderThumbTexture != null) Destroy(_sliderThumbTexture);
            if (_accentTexture != null) Destroy(_accentTexture);
            if (_mutedTexture != null) Destroy(_mutedTexture);
            if (_playingPanelTexture != null) Destroy(_playingPanelTexture);
            if (_fieldTexture != null) Destroy(_fieldTexture);
            if (_statusTexture != null) Destroy(_statusTexture);
            if (_playingTexture != null) Destroy(_playingTexture);
            if (_buttonTexture != null) Destroy(_buttonTexture);
            if (_buttonHoverTexture != null) Destroy(_buttonHoverTexture);
            if (_dangerTexture != null) Destroy(_dangerTexture);
            if (_dangerHoverTexture != null) Destroy(_dangerHoverTexture);
            if (_idleLogoTexture != null) Destroy(_idleLogoTexture);
            if (_videoPlayerHost != null) Destroy(_videoPlayerHost);
            // Clears the static instance only if it still refers to this object.
            if (Instance == this) Instance = null;
            Logger?.LogInfo($"LethalTubeTV persistent runtime destroyed at frame={Time.frameCount}. Harmony bootstrap remains installed.");
        }

        /// <summary>
        /// Discards all playback: it changes the load tokens, clears the pending ids, queue and
        /// history, resets the shared clock to zero and restores the synced devices. It then stops
        /// the player and audio and frees the cached file and the synced clip. Exceptions are
        /// logged, not thrown.
        /// </summary>
        private void StopPlayback()
        {
            try
            {
                _loadToken++;
                _busy = false;
                _waitingForNextReadyId = -1;
                _skipWhenReadyId = -1;
                foreach (var item in _queue)
                {
                    item.Removed = true;
                    if (!string.IsNullOrWhiteSpace(item.CachedPath)) _pipeline.DeleteCachedFile(item.CachedPath);
                }
                _queue.Clear();

                foreach (var item in _history)
                {
                    item.Removed = true;
                    if (!string.IsNullOrWhiteSpace(item.CachedPath)) _pipeline.DeleteCachedFile(item.CachedPath);
                }
                _history.Clear();
                _currentUrl = string.Empty;
                _currentTitle = string.Empty;
                // The shared playback clock is set back to zero.
                ResetSharedPlaybackClock(0d);
                RestoreAllSyncedDevices(true);
                _ownsPlayback = false;
                _mediaReady = false;

                if (_customPlayer != null)
                {
                    _customPlayer.Stop();
                    _customPlayer.url = string.Empty;
                }

                // Stop the TV audio output.
                if (_customAudio != null)
                {
                    _customAudio.Stop();
                    _customAudio.clip = null;
                }

                DeleteCurrentCachedFile();

                if (_syncedAudioClip != null)
                {
                    // Destroying the clip frees the Unity object; only nulling the reference would
                    // not.
                    Destroy(_syncedAudioClip);
                    _syncedAudioClip = null;
                }

                _syncedAudioClipSourcePath = string.Empty;
                _syncedAudioClipLoading = false;
                // The clip load token is changed along with the cleared clip state.
                _syncedAudioClipLoadToken++;

                // Revert TV screen back to its built-in logo/static.
                if (_tv != null)
                {
                    // When a TV exists, the player is set up and isolated again, the TV's own
                    // sound is muted, and the screen material is set to match the power state.
                    EnsureCustomPlayer();
                    IsolateVanillaVideoPlayer();
                    SuppressVanillaTvAudio();
                    _setTvScreenMaterialMethod?.Invoke(
                        _tv,
                        new object[] { _tv.tvOn });
                    // The logo flag is cleared first, so the logo is applied again when the TV is
                    // on.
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
    }
}
