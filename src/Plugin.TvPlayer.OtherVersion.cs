/*
 * Drives the in-game TV for queued playback. It finds the vanilla TV VideoPlayer by reflection and
 * parks it on a private 16x16 sink texture with its audio off. Local files then play through a
 * separate VideoPlayer, hosted on a child of this component, that draws into the TV screen
 * texture. Synced boombox and cruiser audio is set up before any TV work, so TV failures are
 * logged and leave audio-only playback running instead of ending the session. Vanilla video and
 * audio state is captured once before it is changed, and the restore methods write it back and
 * clear the capture flags. Starting a track takes two stages: PlayLocalFile calls Prepare,
 * OnVideoPrepared marks the media ready, and StartCustomPlayback plays only while the TV is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Tears down a queue session. It first restores synced devices, drops ownership and track
        /// identifiers, and rewinds the shared clock to zero. Inside the try it releases the synced
        /// clip and clears the custom player's URL. When a TV is known, it re-isolates the vanilla
        /// player and re-applies the screen material for the current power state. The status is
        /// assigned after the try/catch, so it is set even when cleanup throws partway.
        /// </summary>
        private void EndQueueSession(string status)
        {
            RestoreAllSyncedDevices(restoreSharedPlayback: true);
            _ownsPlayback = false;
            _mediaReady = false;
            _currentUrl = string.Empty;
            _currentTitle = string.Empty;
            _waitingForNextReadyId = -1;
            _skipWhenReadyId = -1;
            ResetSharedPlaybackClock(0d);

            try
            {
                // Bumping the token before the clip is destroyed means a load begun earlier no
                // longer matches the current token value.
                _syncedAudioClipLoadToken++;
                _syncedAudioClipLoading = false;
                if (_syncedAudioClip != null)
                {
                    // The AudioSource is stopped and detached only when it holds the clip about to
                    // be destroyed; a source playing some other clip is left alone.
                    if (_customAudio != null && _customAudio.clip == _syncedAudioClip)
                    {
                        _customAudio.Stop();
                        _customAudio.clip = null;
                    }

                    Destroy(_syncedAudioClip);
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

                if (_tv != null)
                {
                    // Re-resolving here makes sure the vanilla player, TV audio source and screen
                    // texture are known before they are isolated and muted again.
                    EnsureCustomPlayer();
                    IsolateVanillaVideoPlayer();
                    SuppressVanillaTvAudio();

                    // The reflected TVScript material method receives tvOn, so the screen material
                    // matches the current power state instead of the last track's.
                    if (_setTvScreenMaterialMethod != null)
                    {
                        _setTvScreenMaterialMethod.Invoke(_tv, new object[] { _tv.tvOn });
                    }

                    // Clearing the flag and passing force=true makes the logo redraw even if it
                    // was drawn before this session.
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
        /// Starts a new track from a local file. Synced-device discovery and clip loading run
        /// before any TV lookup. Because of that, a missing TV, an unavailable player or an
        /// exception later in this method still leaves audio-only playback preparing. On the TV
        /// path it reconfigures the custom player for URL-sourced, video-only output and calls
        /// Prepare. Play happens later, after OnVideoPrepared and StartCustomPlayback.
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
                _mediaReady = false;
                _loggedFirstFrame = false;

                // Boombox and cruiser audio is independent from TV discovery.
                DiscoverSyncedDevices();
                BeginLoadSyncedAudioClip(filePath);

                if (_tv == null)
                {
                    _tv = FindTvIncludingInactive();
                }

                if (_tv == null)
                {
                    // Without a TV there is no power state to compare against, so the
                    // observed-power flag is cleared.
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
                // Records the TV's current power state as the baseline, together with the flag
                // saying one has been observed.
                _lastObservedTvOn = _tv.tvOn;
                EnsureCustomVideoPlayerActive();
                // The previous track is stopped and its clip dropped before the player is
                // reconfigured, so nothing from it keeps rendering.
                _customPlayer.Stop();
                _customPlayer.clip = null;
                _customPlayer.source = VideoSource.Url;
                _customPlayer.renderMode = VideoRenderMode.RenderTexture;
                _customPlayer.playOnAwake = false;
                _customPlayer.waitForFirstFrame = true;
                _customPlayer.skipOnDrop = true;
                _customPlayer.isLooping = false;

                // The custom player outputs video only. Audio is rendered separately.
                _customPlayer.audioOutputMode = VideoAudioOutputMode.None;

                // Freerun lets the player advance on its own clock rather than following game
                // time.
                _customPlayer.timeReference = VideoTimeReference.Freerun;

                // The captured screen texture is preferred over the vanilla player's current
                // target. Nothing is assigned when the vanilla player has no target at all.
                if (_originalPlayer != null && _originalPlayer.targetTexture != null)
                {
                    _customPlayer.targetTexture = _tvScreenTargetTexture ?? _originalPlayer.targetTexture;
                }

                // Isolation runs after the custom target has been chosen, because it redirects the
                // vanilla player's target to the sink.
                IsolateVanillaVideoPlayer();
                _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { _tv.tvOn });

                _customPlayer.url = new Uri(filePath).AbsoluteUri;
                _status = "영상/오디오 재생 준비 중입니다...";
                Logger.LogInfo("Preparing local video: " + filePath);
                Logger.LogInfo("Custom player target texture: " + DescribeTargetTexture(_customPlayer.targetTexture));
                Logger.LogInfo("TV audio source: " + (_tvAudio != null ? _tvAudio.name : "NULL"));
                // Prepare completes asynchronously and raises prepareCompleted, which
                // EnsureCustomPlayer wired to OnVideoPrepared.
                _customPlayer.Prepare();
            }
            catch (Exception ex)
            {
                _status = "TV 영상 준비에 실패했습니다. 붐박스 또는 크루저 오디오는 계속 준비합니다.";
                Logger.LogError("TV preparation failed; keeping audio-only playback alive: " + ex);
            }
        }

        /// <summary>
        /// Keeps the vanilla TV player enabled but aimed at a private sink texture with its audio
        /// output off, so its output reaches neither the screen nor the speakers. The first call
        /// snapshots its enabled flag, target and audio mode. Later calls only refill the screen
        /// texture if it has been cleared. Each property is written only when it differs from the
        /// wanted value.
        /// </summary>
        private void IsolateVanillaVideoPlayer()
        {
            // Returns when there is nothing to isolate: the player is unresolved, or the reference
            // points at the custom player itself.
            if (_originalPlayer == null || _originalPlayer == _customPlayer)
            {
                return;
            }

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

                if (_vanillaVideoSinkTexture == null)
                {
                    // Uses a tiny colour-only texture (no depth buffer). HideAndDontSave keeps it
                    // out of the hierarchy and out of scene saving. RestoreVanillaVideoPlayer
                    // releases and destroys it.
                    _vanillaVideoSinkTexture = new RenderTexture(16, 16, 0, RenderTextureFormat.ARGB32)
                    {
                        name = "LethalTubeTV.VanillaVideoSink",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    _vanillaVideoSinkTexture.Create();
                    Logger.LogInfo("Created private sink RenderTexture for vanilla TV VideoPlayer.");
                }

                if (_originalPlayer.isPlaying)
                {
                    _originalPlayer.Stop();
                }

                if (!_originalPlayer.enabled)
                {
                    _originalPlayer.enabled = true;
                }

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
        /// Lazily loads the embedded PNG and caches it after the first success. It returns null
        /// when the resource is missing, decoding fails or anything throws. Nothing is cached on
        /// failure, so each later call tries again.
        /// </summary>
        private Texture2D GetIdleLogoTexture()
        {
            if (_idleLogoTexture != null)
            {
                return _idleLogoTexture;
            }

            try
            {
                const string resourceName = "LethalTubeTV.idle_logo.png";
                Assembly assembly = Assembly.GetExecutingAssembly();
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        Logger.LogWarning("Embedded LethalTubeTV logo resource was not found.");
                        return null;
                    }

                    // The checked cast throws OverflowException for a stream longer than
                    // int.MaxValue bytes, which the catch handles. The loop exists because Read
                    // may return fewer bytes than asked. A zero return stops early and leaves the
                    // rest of the buffer zeroed.
                    byte[] data = new byte[checked((int)stream.Length)];
                    int total = 0;
                    while (total < data.Length)
                    {
                        int read = stream.Read(data, total, data.Length - total);
                        if (read <= 0) break;
                        total += read;
                    }

                    // The 2x2 size is a placeholder: LoadImage resizes the texture to the PNG's
                    // own dimensions. Passing false as its last argument keeps the pixels readable
                    // on the CPU.
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "LethalTubeTV.IdleLogo",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };

                    if (!ImageConversion.LoadImage(texture, data, false))
                    {
                        // The partly built texture is destroyed so a failed decode does not leave
                        // an orphaned texture behind.
                        Destroy(texture);
                        Logger.LogWarning("Failed to decode embedded LethalTubeTV logo.");
                        return null;
                    }

                    _idleLogoTexture = texture;
                    Logger.LogInfo("Loaded embedded LethalTubeTV idle logo. size=" + texture.width + "x" + texture.height);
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
        /// Draws the logo onto the TV screen texture while the TV is on. It draws once unless
        /// forced. Without a logo it clears the screen to black instead. The applied flag is set
        /// only if drawing did not throw, so a failed draw is retried on the next call.
        /// </summary>
        private void ShowIdleLogo(bool force = false)
        {
            if (_tv == null || !_tv.tvOn || _tvScreenTargetTexture == null) return;
            if (_idleLogoApplied && !force) return;

            try
            {
                Texture2D logo = GetIdleLogoTexture();
                if (logo == null)
                {
                    // RenderTexture.active is saved and restored so GL.Clear hits the screen
                    // texture without disturbing whatever else was bound.
                    RenderTexture previous = RenderTexture.active;
                    RenderTexture.active = _tvScreenTargetTexture;
                    GL.Clear(true, true, Color.black);
                    RenderTexture.active = previous;
                }
                else
                {
                    // Blit's scale and offset act on the source UVs: each screen point samples the
                    // logo at uv*scale+offset. Here that spans u 0.27 to 0.73 and v 0.18 to 0.82.
                    // The result is a centred crop, 0.27 and 0.18 trimmed from each side,
                    // stretched across the whole screen.
                    float offsetX = 0.27f;
                    float offsetY = 0.18f;

                    Graphics.Blit(
                        logo,
                        _tvScreenTargetTexture,
                        new Vector2(0.46f, 0.64f),
                        new Vector2(offsetX, offsetY));
                }

                _idleLogoApplied = true;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("TV idle logo render warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the captured vanilla player state back, then releases and destroys the sink
        /// texture. The sink cleanup runs outside the first try, so it happens even if the restore
        /// threw. Clearing the capture flag makes the next isolation take a fresh snapshot.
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
                // Release errors are ignored so Destroy still runs and the reference is cleared.
                try { _vanillaVideoSinkTexture.Release(); } catch { }
                Destroy(_vanillaVideoSinkTexture);
                _vanillaVideoSinkTexture = null;
            }

            _originalVideoStateCaptured = false;
            _originalVideoTargetBefore = null;
        }

        /// <summary>
        /// Activates the host object and enables the player. It returns true only when the player
        /// is really active in the hierarchy. It stays false if an ancestor, such as this
        /// component's own object, is inactive, even after SetActive(true).
        /// </summary>
        private bool EnsureCustomVideoPlayerActive()
        {
            if (_customPlayer == null)
            {
                return false;
            }

            try
            {
                GameObject host = _customPlayer.gameObject;
                // Uses Unity's overloaded null check, which also treats a destroyed object as
                // null.
                if (host == null)
                {
                    return false;
                }

                if (!host.activeSelf)
                {
                    host.SetActive(true);
                }

                if (!_customPlayer.enabled)
                {
                    _customPlayer.enabled = true;
                }

                return host.activeInHierarchy && _customPlayer.isActiveAndEnabled;
            }
            catch (Exception ex)
            {
                Logger.LogDebug("TV VideoPlayer activation warning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Resolves and caches, in order: the reflected TVScript members, the vanilla VideoPlayer,
        /// the TV's sound source, a custom AudioSource on the TV object, and the custom
        /// VideoPlayer. Each step skips once its value is cached. So repeat calls mostly just
        /// re-activate the existing player and keep its target on the screen texture. With no TV
        /// nothing happens, and with no vanilla player it stops after logging an error.
        /// </summary>
        private void EnsureCustomPlayer()
        {
            if (_tv == null)
            {
                return;
            }

            if (_videoField == null)
            {
                _videoField = typeof(TVScript).GetField("video", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }

            if (_setTvScreenMaterialMethod == null)
            {
                _setTvScreenMaterialMethod = typeof(TVScript).GetMethod("SetTVScreenMaterial", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }

            if (_originalPlayer == null)
            {
                // The private "video" field is tried first. Failing that, it takes the first
                // VideoPlayer on the TV that has a target, then any VideoPlayer. On an empty array
                // the result stays null.
                _originalPlayer = _videoField?.GetValue(_tv) as VideoPlayer;

                if (_originalPlayer == null)
                {
                    VideoPlayer[] players = _tv.GetComponents<VideoPlayer>();
                    _originalPlayer = players.FirstOrDefault(v => v != null && v.targetTexture != null) ?? players.FirstOrDefault();
                }
            }

            // This is the same snapshot IsolateVanillaVideoPlayer takes. The flag lets only the
            // first caller capture, so a later call cannot record the sink as the vanilla target.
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
                // tvSFX is read directly. If that throws, it falls back to child AudioSources,
                // preferring one whose name contains "TV" in any case.
                try { _tvAudio = _tv.tvSFX; }
                catch
                {
                    AudioSource[] audios = _tv.GetComponentsInChildren<AudioSource>(true);
                    _tvAudio = audios.FirstOrDefault(a => a != null && a.name.IndexOf("TV", StringComparison.OrdinalIgnoreCase) >= 0) ?? audios.FirstOrDefault();
                }
            }

            if (_customAudio == null)
            {
                // Unlike the video player, this source lives on the TV object. It copies the TV
                // sound's mixer group and 3D settings so it is heard from the TV's position. The
                // configured volume is clamped to 0..1, so 1.4 becomes 1.
                _customAudio = _tv.gameObject.AddComponent<AudioSource>();
                _customAudio.name = "LethalTubeTVAudio";
                _customAudio.playOnAwake = false;
                _customAudio.loop = false;
                _customAudio.mute = false;

                if (_tvAudio != null)
                {
                    _customAudio.outputAudioMixerGroup = _tvAudio.outputAudioMixerGroup;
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
                    // With no TV sound to copy, it falls back to fully 3D sound audible from 1 to
                    // 25 units.
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                    _customAudio.spatialBlend = 1f;
                    _customAudio.minDistance = 1f;
                    _customAudio.maxDistance = 25f;
                }

                Logger.LogInfo("Created custom TV AudioSource. volume=" + _customAudio.volume.ToString("0.###") + ", spatialBlend=" + _customAudio.spatialBlend.ToString("0.###"));
            }

            if (_customPlayer == null)
            {
                // Host the receiver outside TVScript. The vanilla object can be deactivated by
                // its own power logic, and a player colocated on that GameObject would then be
                // disabled either implicitly or by the receiver's material fallback.
                if (_videoPlayerHost == null)
                {
                    _videoPlayerHost = new GameObject("LethalTubeTV.VideoPlayerHost");
                    _videoPlayerHost.transform.SetParent(transform, false);
                    _videoPlayerHost.SetActive(true);
                    Logger.LogInfo("Created persistent TV VideoPlayer host isolated from vanilla TV power state.");
                }

                // The event handlers are attached only here, where the player is first created, so
                // each handler is subscribed once.
                _customPlayer = _videoPlayerHost.AddComponent<VideoPlayer>();
                _customPlayer.playOnAwake = false;
                _customPlayer.waitForFirstFrame = true;
                _customPlayer.skipOnDrop = true;
                _customPlayer.source = VideoSource.Url;
                _customPlayer.renderMode = VideoRenderMode.RenderTexture;
                // This reads the vanilla target before IsolateVanillaVideoPlayer below swaps the
                // vanilla player onto the sink.
                _customPlayer.targetTexture = _originalPlayer.targetTexture;
                _customPlayer.audioOutputMode = VideoAudioOutputMode.None;
                _customPlayer.timeReference = VideoTimeReference.Freerun;
                _customPlayer.sendFrameReadyEvents = true;
                _customPlayer.prepareCompleted += OnVideoPrepared;
                _customPlayer.errorReceived += OnVideoError;
                _customPlayer.frameReady += OnFrameReady;
                _customPlayer.loopPointReached += OnVideoFinished;
                Logger.LogInfo("Created isolated TV VideoPlayer. target=" + DescribeTargetTexture(_customPlayer.targetTexture));
                IsolateVanillaVideoPlayer();
            }
            else
            {
                // For an existing player, it re-activates it and rebinds its target if it differs
                // from the screen texture, for example after a session reset set the target to
                // null.
                EnsureCustomVideoPlayerActive();
                if (_tvScreenTargetTexture != null && _customPlayer.targetTexture != _tvScreenTargetTexture)
                {
                    _customPlayer.targetTexture = _tvScreenTargetTexture;
                    Logger.LogInfo("Rebound persistent TV VideoPlayer target to " + DescribeTargetTexture(_customPlayer.targetTexture));
                }
            }
        }

        /// <summary>
        /// Formats a texture for logs as name plus size, e.g. "Screen 512x512", or "NULL" when
        /// absent.
        /// </summary>
        private static string DescribeTargetTexture(RenderTexture texture)
        {
            if (texture == null)
            {
                return "NULL";
            }

            return texture.name + " " + texture.width + "x" + texture.height;
        }

        /// <summary>
        /// Marks the media ready and clears the seek-recovery and resync bookkeeping. The frame
        /// marker is set to long.MinValue, below any real frame index. It re-enables the custom
        /// AudioSource at the configured volume but never starts video. When the TV is off, it
        /// re-applies the off-screen material.
        /// </summary>
        private void OnVideoPrepared(VideoPlayer player)
        {
            try
            {
                Logger.LogInfo("Video prepared. size=" + player.width + "x" + player.height + ", audioTracks=" + player.audioTrackCount + ", target=" + DescribeTargetTexture(player.targetTexture));
                // Forced off again so the file's own audio track cannot play through the video
                // player.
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
                _customVideoSeekGraceUntil = 0f;
                _nextCustomVideoResyncTime = 0f;
                _lastCustomVideoFrame = long.MinValue;

                // Never Play() here. Keep this receiver stopped while the programmable power
                // switch is off. A later power-on event is required before video can start.
                if (_tv != null && !_tv.tvOn)
                {
                    _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { false });
                }

                _status = "재생 준비가 완료되었습니다. TV / 붐박스 / 크루저 중 켜진 장치에서 재생합니다.";
                // Re-enabled so OnFrameReady fires for the first rendered frame, which then
                // switches the events off again.
                player.sendFrameReadyEvents = true;
            }
            catch (Exception ex)
            {
                _status = "재생 시작 실패: " + ex.Message;
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// Plays only when every condition holds: owns playback, media ready, player present, TV
        /// known and on. Otherwise it returns silently, so the same call can simply be repeated
        /// later.
        /// </summary>
        private void StartCustomPlayback()
        {
            if (!_ownsPlayback || !_mediaReady || _customPlayer == null || _tv == null || !_tv.tvOn) return;

            try
            {
                if (!EnsureCustomVideoPlayerActive())
                {
                    // A newly powered-on CRT can take a frame to re-enable/activate its own object.
                    // Keep the prepared receiver for the next update instead of wedging it in a
                    // prepared-but-not-playing state and blocking the synchronized timeline.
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
        /// Acts once per track: _loggedFirstFrame is reset in PlayLocalFile, and frame events are
        /// turned off after the first frame.
        /// </summary>
        private void OnFrameReady(VideoPlayer player, long frameIdx)
        {
            if (_loggedFirstFrame) return;
            _loggedFirstFrame = true;
            _status = "재생 중";
            player.sendFrameReadyEvents = false;
        }


        private void OnVideoFinished(VideoPlayer player)
        {
            // Queue mode is authoritative. No single TV decides the wall-clock round timeline.
            Logger.LogDebug("TV VideoPlayer reached EOF; shared clock remains authoritative.");
        }

        /// <summary>
        /// Stops a failed video player but keeps the session alive for synced audio. If the synced
        /// clip was already loaded from the current local file, it marks the media ready so the
        /// timeline can go on without video. The path comparison ignores case, so C:\A.mp4 matches
        /// c:\a.mp4. Otherwise _mediaReady is left as it was.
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
            catch { }

            // A broken Unity VideoPlayer/TV texture must not take down the whole LAN playback session.
            // Boombox and cruiser still receive synchronized audio from _currentLocalPath/_currentUrl.
            _status = "TV 영상 재생에 문제가 발생했습니다. 붐박스/크루저 오디오는 계속 재생합니다.";

            if (_syncedAudioClip != null && string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                _mediaReady = true;
            }
        }

        /// <summary>
        /// Captures the TV sound's mute and volume once, then stops and mutes it on every call.
        /// Volume is only recorded here, never changed; RestoreVanillaTvAudio writes both values
        /// back.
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

                    Logger.LogInfo(
                        "Captured vanilla TV audio state. mute=" +
                        _vanillaAudioMuteBefore +
                        ", volume=" +
                        _vanillaAudioVolumeBefore.ToString("0.###"));
                }

                // Stop any currently queued/playing clip first so nothing slips out before mute.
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
        /// Does nothing unless state was captured. The finally clears the flag even if restoring
        /// throws, so the next suppression snapshots fresh values.
        /// </summary>
        private void RestoreVanillaTvAudio()
        {
            if (_tvAudio == null)
            {
                return;
            }

            if (!_vanillaAudioStateCaptured)
            {
                return;
            }

            try
            {
                _tvAudio.Stop();
                _tvAudio.mute = _vanillaAudioMuteBefore;
                _tvAudio.volume = _vanillaAudioVolumeBefore;

                Logger.LogInfo(
                    "Restored vanilla TV audio state. mute=" +
                    _tvAudio.mute +
                    ", volume=" +
                    _tvAudio.volume.ToString("0.###"));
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
        /// Closes the window, clears the URL, stops playback and detaches the custom player from
        /// the screen texture. It then restores vanilla audio and video. Those restores read
        /// _tvAudio and _originalPlayer, so the references are nulled only afterwards. The custom
        /// player and its host are kept for EnsureCustomPlayer to reuse and rebind. _customAudio is
        /// only dereferenced, not destroyed.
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
                        _customPlayer.url = string.Empty;
                        _customPlayer.targetTexture = null;
                    }
                    catch { }
                }

                RestoreVanillaTvAudio();
                RestoreVanillaVideoPlayer();

                _tv = null;
                _originalPlayer = null;
                _tvAudio = null;
                _customAudio = null;
                _tvScreenTargetTexture = null;
                _haveObservedTvPower = false;
                _lastObservedTvOn = false;
                _idleLogoApplied = false;
                // Zeroing the search timers makes the next TV and device searches due straight
                // away.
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
        /// If the window is open, it returns look input and the cursor to their saved states. It
        /// then shuts down network sync and restores synced devices and vanilla TV state.
        /// Exceptions there are swallowed so the texture and host cleanup below still runs. The
        /// static Instance is cleared only when it still refers to this object.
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
                RestoreAllSyncedDevices(restoreSharedPlayback: true);
                RestoreVanillaTvAudio();
                RestoreVanillaVideoPlayer();
            }
            catch { }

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
            // Destroying the host also destroys the custom VideoPlayer attached to it.
            if (_videoPlayerHost != null) Destroy(_videoPlayerHost);
            if (ReferenceEquals(Instance, this)) Instance = null;
            Logger?.LogInfo("LethalTubeTV persistent runtime destroyed at frame=" + Time.frameCount + ". Harmony bootstrap remains installed.");
        }
    }
}
