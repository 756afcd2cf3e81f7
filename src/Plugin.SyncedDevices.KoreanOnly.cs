/*
 * Keeps the TV screen and every discovered boombox and cruiser radio playing one decoded AudioClip
 * in step with a single shared playback clock. UpdateSyncedPlaybackDevices does the per-call work:
 * it rescans the scene for devices at most every 0.75 s and decides whether any device can play
 * the shared clip. It then starts or pauses the clock, or applies the network clock under remote
 * authority, and detects track end from the shared time. Finally it pushes that time into the TV
 * VideoPlayer and AudioSource and into each device's added AudioSource. The clock is a stored
 * position plus an unscaled-time anchor while running, kept in fields shared with the rest of the
 * partial class, and the clip is destroyed and cleared from every device when a new track begins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Video;
namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Each call runs four stages in order: throttled discovery, clock start, pause or remote
        /// update, end-of-track check, then per-device sync against the resulting shared time.
        /// </summary>
        private void UpdateSyncedPlaybackDevices()
        {
            // Without playback ownership, ready media or a local file path there is nothing to
            // sync. The clock is only paused, not reset, so the position is kept if these
            // conditions return.
            if (!_ownsPlayback || !_mediaReady || string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                if (_sharedPlaybackRunning)
                {
                    PauseSharedPlaybackClock();
                }

                return;
            }

            // FindObjectsOfType searches the whole scene, so it is throttled to once per 0.75 s of
            // unscaled time; a call at 10.0 s schedules the next search for 10.75 s.
            if (Time.unscaledTime >= _nextDeviceSyncSearchTime)
            {
                _nextDeviceSyncSearchTime = Time.unscaledTime + 0.75f;
                DiscoverSyncedDevices();
            }

            bool tvDesiredOn = _tv != null && _tv.tvOn;

            bool boomboxDesiredOn = false;
            // This first pass only decides whether any boombox is playing music. Looping over a
            // ToArray copy lets entries whose owner was destroyed be removed mid-loop; Unity's
            // overloaded == makes destroyed components compare equal to null.
            foreach (KeyValuePair<int, SyncedAudioDevice> item in _boomboxSync.ToArray())
            {
                SyncedAudioDevice target = item.Value;
                if (target?.Owner == null)
                {
                    _boomboxSync.Remove(item.Key);
                    continue;
                }

                BoomboxItem boombox = target.Owner as BoomboxItem;
                if (boombox != null && boombox.isPlayingMusic)
                {
                    boomboxDesiredOn = true;
                }
            }

            // Same pass for cruisers: the flag becomes true if at least one tracked cruiser
            // reports its radio on.
            bool cruiserDesiredOn = false;
            foreach (KeyValuePair<int, SyncedAudioDevice> item in _cruiserSync.ToArray())
            {
                SyncedAudioDevice target = item.Value;
                if (target?.Owner == null)
                {
                    _cruiserSync.Remove(item.Key);
                    continue;
                }

                VehicleController cruiser = target.Owner as VehicleController;
                if (cruiser != null && IsCruiserRadioOn(cruiser))
                {
                    cruiserDesiredOn = true;
                }
            }

            // A decoded clip only counts if it came from the current path, compared
            // case-insensitively, so a clip left from the previous track cannot start the clock.
            // The TV also needs its video player prepared.
            bool syncedClipAvailable = _syncedAudioClip != null && string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase);
            bool tvSyncDesired = tvDesiredOn && _customPlayer != null && _customPlayer.isPrepared && syncedClipAvailable;
            bool boomboxSyncDesired = boomboxDesiredOn && syncedClipAvailable;
            bool cruiserSyncDesired = cruiserDesiredOn && syncedClipAvailable;
            // The clock runs only when at least one device can actually play the shared clip;
            // otherwise it pauses, so a device switched on later resumes from where the clock
            // stopped.
            bool sharedAudioDesired = tvSyncDesired || boomboxSyncDesired || cruiserSyncDesired;

            // Under remote authority the network drives the clock, so local start or pause is
            // skipped, and the end-of-track check below is skipped too.
            if (UseRemoteNetworkAuthority)
            {
                ApplyRemoteNetworkClock();
            }
            else if (sharedAudioDesired)
            {
                StartSharedPlaybackClock();
            }
            else
            {
                PauseSharedPlaybackClock();
            }

            // Read after the clock was started or paused above, so the time reflects this call's
            // running state.
            double sharedTime = GetSharedPlaybackTime();
            double duration = GetCurrentMediaDuration();

            // 映像の最終フレーム値は停止時にうっかり大きな値へ進むことがあるため、
            // 次曲送りには使わない。TV、VC無線、Boomboxの3音源は共有PTSだけで同じ境界を見て同時に次曲へ進む。
            // 同一クライアントで同じ終端処理が複数回呼ばれないよう、既存フラグで多重発火だけ防止する。
            if (!UseRemoteNetworkAuthority && _sharedPlaybackRunning && !_handlingSharedTrackEnd && duration > 0.1 && sharedTime >= duration - 0.04)
            {
                // The flag is set before HandleVideoFinished so a re-entrant call during the
                // handler cannot advance the queue twice. Pausing and pinning the time to the
                // duration stops the clock from running past the end. With a duration of 180.00 s
                // the end fires once the shared time reaches 179.96 s; a duration of 0.1 s or
                // less, including an unknown 0, never fires.
                _handlingSharedTrackEnd = true;
                PauseSharedPlaybackClock();
                _sharedPlaybackTime = duration;

                try
                {
                    Logger.LogInfo($"Shared track finished. time={sharedTime:0.00}s, duration={duration:0.00}s, queueCount={_queue.Count}");
                    HandleVideoFinished();
                }
                finally
                {
                    // Cleared in finally so an exception from the handler still lets the next
                    // track end normally.
                    _handlingSharedTrackEnd = false;
                }

                // Device sync is skipped this call; the next call syncs against whatever track and
                // clock state the handler left.
                return;
            }

            // The TV gets its own on/off state plus the clock's running flag and time; it handles
            // missing or stale clips itself.
            SyncTvDevice(tvDesiredOn, _sharedPlaybackRunning, sharedTime);

            // Second boombox pass drives each device from its own state, so a silent boombox is
            // paused and muted, with its original audio restored, while another boombox keeps
            // playing.
            foreach (KeyValuePair<int, SyncedAudioDevice> item in _boomboxSync.ToArray())
            {
                SyncedAudioDevice target = item.Value;
                if (target?.Owner == null)
                {
                    _boomboxSync.Remove(item.Key);
                    continue;
                }

                BoomboxItem boombox = target.Owner as BoomboxItem;
                bool desiredOn = boombox != null && boombox.isPlayingMusic;
                SyncAudioDevice(target, desiredOn, _sharedPlaybackRunning, sharedTime);
            }

            // A failed cast leaves cruiser null, and IsCruiserRadioOn returns false for null, so
            // that entry is treated as off.
            foreach (KeyValuePair<int, SyncedAudioDevice> item in _cruiserSync.ToArray())
            {
                SyncedAudioDevice target = item.Value;
                if (target?.Owner == null)
                {
                    _cruiserSync.Remove(item.Key);
                    continue;
                }

                VehicleController cruiser = target.Owner as VehicleController;
                bool desiredOn = IsCruiserRadioOn(cruiser);
                SyncAudioDevice(target, desiredOn, _sharedPlaybackRunning, sharedTime);
            }
        }

        /// <summary>
        /// While running, the time is the stored base plus unscaled seconds since the anchor: base
        /// 12.5 s, anchor 100.0 s, now 103.2 s gives 15.7 s. Unscaled time keeps the clock at real
        /// speed whatever Time.timeScale is, and the result is never negative.
        /// </summary>
        private double GetSharedPlaybackTime()
        {
            // Shared playback is the live PTS source of truth.
            // Do not trust VideoPlayer.time after a stalled/idle TV player; after the
            // queue advances, TV can still look stalled for one frame while Boombox/
            // Cruiser already need to detect the new PTS. A live PTS will be resolved
            // again by the TV custom-player sync on the next tick, so a Boombox/Cruiser
            // preparing state must not block the shared clock or next-track detection.
            if (!_sharedPlaybackRunning)
            {
                // Paused: the stored position is the whole answer.
                return Math.Max(0, _sharedPlaybackTime);
            }

            return Math.Max(0, _sharedPlaybackTime + (Time.unscaledTime - _sharedPlaybackAnchorUnscaledTime));
        }

        /// <summary>
        /// Calling this while already running does nothing, which keeps the anchor from moving and
        /// the time from jumping back. Anchoring to now makes the clock resume exactly from the
        /// stored position.
        /// </summary>
        private void StartSharedPlaybackClock()
        {
            if (_sharedPlaybackRunning)
            {
                return;
            }

            _sharedPlaybackAnchorUnscaledTime = Time.unscaledTime;
            _sharedPlaybackRunning = true;
            Logger.LogInfo($"Shared playback clock START. time={_sharedPlaybackTime:0.00}s");
        }

        /// <summary>
        /// Elapsed time is folded into the stored position before the running flag is cleared. This
        /// order matters because GetSharedPlaybackTime reads the flag; clearing it first would lose
        /// the time since the anchor.
        /// </summary>
        private void PauseSharedPlaybackClock()
        {
            if (!_sharedPlaybackRunning)
            {
                return;
            }

            _sharedPlaybackTime = GetSharedPlaybackTime();
            _sharedPlaybackRunning = false;
            Logger.LogInfo($"Shared playback clock PAUSE. time={_sharedPlaybackTime:0.00}s");
        }

        /// <summary>
        /// Sets a position and leaves the clock paused; a negative input becomes 0. It also clears
        /// the end-handling flag so the next track can trigger its own end.
        /// </summary>
        private void ResetSharedPlaybackClock(double time = 0)
        {
            _sharedPlaybackTime = Math.Max(0, time);
            _sharedPlaybackAnchorUnscaledTime = Time.unscaledTime;
            _sharedPlaybackRunning = false;
            _handlingSharedTrackEnd = false;
        }

        /// <summary>
        /// Prefers the decoded clip's length, then a prepared video's length, and returns 0 if
        /// neither is known or both throw. The caller treats 0 as unknown and does no end
        /// detection.
        /// </summary>
        private double GetCurrentMediaDuration()
        {
            // Duration is informational. The shared clock itself is driven by PTS and elapsed
            // time, so VideoPlayer idle/stopped state must not block synchronized audio devices.
            try
            {
                if (_syncedAudioClip != null && _syncedAudioClip.length > 0.1f)
                {
                    return _syncedAudioClip.length;
                }
            }
            catch
            {
            }

            try
            {
                if (_customPlayer != null && _customPlayer.isPrepared && _customPlayer.length > 0.1)
                {
                    return _customPlayer.length;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Drives the TV from the shared clock: screen and vanilla audio state first, then clip
        /// attachment, audio position, video join, seek-arrival tracking, limited seek retries,
        /// drift correction, and finally audio start.
        /// </summary>
        private void SyncTvDevice(bool desiredOn, bool sharedPlaying, double sharedTime)
        {
            if (_tv == null || _customPlayer == null)
            {
                return;
            }

            try
            {
                // Turning off pauses video and audio and clears all seek-recovery state, so a
                // later turn-on starts a fresh join instead of resuming stale retries. The screen
                // material method may be null, in which case the screen is left as is.
                if (!desiredOn)
                {
                    if (_customPlayer.isPlaying)
                    {
                        _customPlayer.Pause();
                    }

                    if (_customAudio != null && _customAudio.isPlaying)
                    {
                        _customAudio.Pause();
                    }

                    _customVideoAwaitingSeekFrame = false;
                    _customVideoSeekRecoveryAttempts = 0;
                    _customVideoSeekGraceUntil = 0;
                    _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { false });
                    return;
                }

                // Turning on mutes the TV's own audio path and switches the screen material to the
                // custom video.
                SuppressVanillaTvAudio();
                _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { true });

                if (!EnsureCustomVideoPlayerActive())
                {
                    return;
                }

                // Re-points the player at the screen's render texture if something changed it.
                if (_tvScreenTargetTexture != null && _customPlayer.targetTexture != _tvScreenTargetTexture)
                {
                    _customPlayer.targetTexture = _tvScreenTargetTexture;
                }

                // Nothing can be positioned until the player is prepared; later calls retry.
                if (!_customPlayer.isPrepared)
                {
                    return;
                }

                // If the decoded clip is missing or belongs to another path, loading starts and
                // the TV stays silent this call.
                if (_syncedAudioClip == null || !string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    BeginLoadSyncedAudioClip(_currentLocalPath);
                    return;
                }

                // v5.1: decode the shared MP4 audio once and feed it to TV, Boombox, and Cruiser intercepts.
                // The TV's normal VideoPlayer audio output is intentionally not used for warning-clip playback.
                if (_customAudio != null && _customAudio.clip != _syncedAudioClip)
                {
                    // Stopping before the swap keeps the previous clip from continuing; loop is
                    // off so audio ends at the track end rather than restarting.
                    _customAudio.Stop();
                    _customAudio.clip = _syncedAudioClip;
                    _customAudio.loop = false;
                    Logger.LogInfo($"TV synchronized AudioClip attached. length={_syncedAudioClip.length:0.00}s, " +
                        $"channels={_syncedAudioClip.channels}, frequency={_syncedAudioClip.frequency}");
                }

                // The TV source is forced enabled and unmuted each call, at the YouTube volume
                // clamped to 0..1.
                if (_customAudio != null)
                {
                    _customAudio.enabled = true;
                    _customAudio.mute = false;
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                }

                // Target times are clamped just under each length; with a length of 200 s and a
                // shared time of 205 s the seek target is 199.99 s. The 0.01 floor guards a zero
                // length.
                double mediaDuration = Math.Max(0.01, _customPlayer.length);
                double audioDuration = _customAudio != null && _customAudio.clip != null ? Math.Max(0.01, _customAudio.clip.length) : mediaDuration;
                double seekTime = Math.Max(0, Math.Min(sharedTime, mediaDuration - 0.01));
                double audioTime = Math.Max(0, Math.Min(sharedTime, audioDuration - 0.01));
                float now = Time.unscaledTime;
                // The player runs on its own internal time at normal speed, so correction happens
                // only through the explicit seeks below.
                _customPlayer.timeReference = VideoTimeReference.InternalTime;
                _customPlayer.playbackSpeed = 1f;

                if (_customAudio != null && _customAudio.clip != null)
                {
                    // Audio is only re-seeked when it is more than 0.06 s off; smaller offsets are
                    // tolerated to avoid audible repeated jumps.
                    if (Math.Abs(_customAudio.time - audioTime) > 0.06)
                    {
                        _customAudio.time = (float)audioTime;
                    }
                }

                // With the clock paused both sources pause, but the audio was already positioned
                // above, so it resumes at the right spot.
                if (!sharedPlaying)
                {
                    if (_customPlayer.isPlaying)
                    {
                        _customPlayer.Pause();
                    }

                    if (_customAudio != null && _customAudio.isPlaying)
                    {
                        _customAudio.Pause();
                    }

                    return;
                }

                const float videoSeekRetryInterval = 3.0f;

                // Join: the frame before the seek is recorded so a different frame arriving later
                // proves the seek landed. A 2.5 s grace period and a 3 s retry interval start now.
                if (!_customPlayer.isPlaying)
                {
                    if (!EnsureCustomVideoPlayerActive())
                    {
                        Logger.LogWarning("TV VideoPlayer could not be activated; keeping shared audio playback alive.");
                        return;
                    }

                    _customVideoFrameBeforeSeek = _customPlayer.frame;

                    if (_customPlayer.canSetTime)
                    {
                        _customPlayer.time = seekTime;
                    }

                    _customPlayer.Play();
                    _customVideoAwaitingSeekFrame = true;
                    _customVideoSeekGraceUntil = now + 2.5f;
                    _nextCustomVideoResyncTime = now + videoSeekRetryInterval;
                    _customVideoSeekRecoveryAttempts = 0;
                    Logger.LogInfo($"TV video join requested (single seek). target={seekTime:0.00}s, " +
                        $"actual={_customPlayer.time:0.00}s, frame={_customPlayer.frame}, " +
                        $"isPlaying={_customPlayer.isPlaying}, enabled={_customPlayer.enabled}, " +
                        $"active={_customPlayer.gameObject.activeInHierarchy}");
                }

                // Tracks the last frame change and when it happened.
                long currentVideoFrame = _customPlayer.frame;
                if (currentVideoFrame != _lastCustomVideoFrame)
                {
                    _lastCustomVideoFrame = currentVideoFrame;
                    _lastCustomVideoFrameAdvanceTime = now;

                    // The seek counts as done when a valid frame different from the pre-seek frame
                    // appears; drift checks then resume after 3 s.
                    if (_customVideoAwaitingSeekFrame && currentVideoFrame >= 0 && currentVideoFrame != _customVideoFrameBeforeSeek)
                    {
                        _customVideoAwaitingSeekFrame = false;
                        _customVideoSeekRecoveryAttempts = 0;
                        _nextCustomVideoResyncTime = now + 3f;
                        Logger.LogInfo($"TV video seek caught up. frame={currentVideoFrame}, actual={_customPlayer.time:0.00}s, " +
                            $"target={seekTime:0.00}s");
                    }
                }

                if (_customVideoAwaitingSeekFrame)
                {
                    // If no new frame arrives after the grace period and retry interval, it
                    // pauses, re-seeks and plays again, at most twice. After that it stops
                    // retrying until a frame arrives, the TV is switched off, or a new join
                    // starts.
                    if (now >= _customVideoSeekGraceUntil && now >= _nextCustomVideoResyncTime && _customPlayer.canSetTime && _customVideoSeekRecoveryAttempts < 2)
                    {
                        _customVideoSeekRecoveryAttempts++;
                        _customVideoFrameBeforeSeek = _customPlayer.frame;
                        _customPlayer.Pause();
                        _customPlayer.time = seekTime;
                        _customPlayer.Play();
                        _customVideoSeekGraceUntil = now + 2.5f;
                        _nextCustomVideoResyncTime = now + videoSeekRetryInterval;
                        Logger.LogWarning($"TV video seek retry {_customVideoSeekRecoveryAttempts}/2. target={seekTime:0.00}s, " +
                            $"frame={_customPlayer.frame}, isPlaying={_customPlayer.isPlaying}");
                    }
                }
                else if (now >= _nextCustomVideoResyncTime && _customPlayer.canSetTime)
                {
                    // Outside a pending seek, drift above 1.25 s triggers a re-seek without
                    // pausing: video at 50.0 s with a target of 51.5 s gives 1.5 s and seeks.
                    // Smaller drift is checked again after 1 s.
                    double drift = Math.Abs(_customPlayer.time - seekTime);
                    if (drift > 1.25)
                    {
                        _customVideoFrameBeforeSeek = _customPlayer.frame;
                        _customPlayer.time = seekTime;
                        _customVideoAwaitingSeekFrame = true;
                        _customVideoSeekGraceUntil = now + 2.0f;
                        _nextCustomVideoResyncTime = now + videoSeekRetryInterval;
                        _customVideoSeekRecoveryAttempts = 0;
                        Logger.LogInfo($"TV video drift resync requested. drift={drift:0.00}s, " +
                            $"target={seekTime:0.00}s, actual={_customPlayer.time:0.00}s");
                    }
                    else
                    {
                        _nextCustomVideoResyncTime = now + 1.0f;
                    }
                }

                // Audio is started at the shared position whenever it is not playing, independent
                // of whether the video join has succeeded.
                if (_customAudio != null && _customAudio.clip != null && !_customAudio.isPlaying)
                {
                    _customAudio.time = (float)audioTime;
                    _customAudio.Play();
                    Logger.LogInfo($"TV AudioClip joined shared clock. target={audioTime:0.00}s, " +
                        $"actual={_customAudio.time:0.00}s");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged at debug level and swallowed so a TV failure does not
                // propagate out of the update.
                Logger.LogDebug($"TV shared sync warning: {ex.Message}");
            }
        }
        /// <summary>
        /// Registers each boombox and cruiser not yet tracked, keyed by instance ID. Objects
        /// without their audio source are skipped, and tracked ones are left alone so no second
        /// AudioSource is added to them.
        /// </summary>
        private void DiscoverSyncedDevices()
        {
            try
            {
                BoomboxItem[] boomboxes = UnityEngine.Object.FindObjectsOfType<BoomboxItem>();
                foreach (BoomboxItem boombox in boomboxes)
                {
                    if (boombox == null || boombox.boomboxAudio == null)
                    {
                        continue;
                    }

                    int id = boombox.GetInstanceID();
                    if (_boomboxSync.ContainsKey(id))
                    {
                        continue;
                    }

                    _boomboxSync[id] = CreateSyncedAudioDevice(
                        boombox,
                        boombox.boomboxAudio,
                        null,
                        "Boombox");

                    Logger.LogInfo($"Discovered boombox for synchronized YouTube audio. id={id}");
                }

                VehicleController[] cruisers = UnityEngine.Object.FindObjectsOfType<VehicleController>();
                foreach (VehicleController cruiser in cruisers)
                {
                    if (cruiser == null || cruiser.radioAudio == null)
                    {
                        continue;
                    }

                    int id = cruiser.GetInstanceID();
                    if (_cruiserSync.ContainsKey(id))
                    {
                        continue;
                    }

                    // The interference source is read in its own try so a failure there still
                    // registers the cruiser, just with no auxiliary source.
                    AudioSource aux = null;
                    try
                    {
                        aux = cruiser.radioInterference;
                    }
                    catch
                    {
                    }

                    _cruiserSync[id] = CreateSyncedAudioDevice(
                        cruiser,
                        cruiser.radioAudio,
                        aux,
                        "Cruiser radio");

                    Logger.LogInfo($"Discovered cruiser radio for synchronized YouTube audio. id={id}");
                }
            }
            catch (Exception ex)
            {
                // One exception ends the rest of this scan; the next throttled search tries again.
                Logger.LogDebug($"Device discovery warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds a new AudioSource to the object that hosts the device's original source, or to the
        /// owner if there is none. It starts muted and idle and copies the original's routing and
        /// 3D settings so it sounds from the same place.
        /// </summary>
        private SyncedAudioDevice CreateSyncedAudioDevice(
            Component owner,
            AudioSource vanillaAudio,
            AudioSource auxAudio,
            string label)
        {
            SyncedAudioDevice target = new SyncedAudioDevice
            {
                Owner = owner,
                Label = label,
                VanillaAudio = vanillaAudio,
                AuxAudio = auxAudio
            };

            GameObject host = vanillaAudio != null
                ? vanillaAudio.gameObject
                : owner.gameObject;

            AudioSource custom = host.AddComponent<AudioSource>();
            custom.playOnAwake = false;
            custom.loop = false;
            custom.mute = true;
            CopyAudioSourceSettings(vanillaAudio, custom);

            // Cruiser sources are forced fully 3D with logarithmic rolloff, a 2 m minimum distance
            // and a configured maximum of at least 5 m; a setting of 3 becomes 5. Doppler and
            // spread are zeroed.
            if (owner is VehicleController)
            {
                // v5.9: VCの無線スピーカー。極端に離れても完全消音にならないよう、
                // 最小距離と減衰距離を広めに設定する。
                custom.spatialBlend = 1.0f;
                custom.rolloffMode = AudioRolloffMode.Logarithmic;
                custom.minDistance = 2.0f;
                custom.maxDistance = Mathf.Max(5.0f, _cruiserMaxDistance.Value);
                custom.dopplerLevel = 0.0f;
                custom.spread = 0.0f;
            }

            custom.volume = GetSyncedDeviceVolume(target);
            target.CustomAudio = custom;

            Logger.LogInfo(
                $"Created {label} synchronized AudioSource. host={host.name}, " +
                $"volume={custom.volume:0.###}, spatialBlend={custom.spatialBlend:0.###}, " +
                $"minDistance={custom.minDistance:0.##}, maxDistance={custom.maxDistance:0.##}"
            );

            return target;
        }

        /// <summary>
        /// Does nothing if either source is null. It copies mixer routing, pitch, priority, 3D and
        /// rolloff settings and bypass flags, but not clip, volume, loop or mute.
        /// </summary>
        private static void CopyAudioSourceSettings(AudioSource source, AudioSource destination)
        {
            if (source == null || destination == null)
            {
                return;
            }

            destination.outputAudioMixerGroup = source.outputAudioMixerGroup;
            destination.pitch = source.pitch;
            destination.priority = source.priority;
            destination.spatialBlend = source.spatialBlend;
            destination.dopplerLevel = source.dopplerLevel;
            destination.spread = source.spread;
            destination.rolloffMode = source.rolloffMode;
            destination.minDistance = source.minDistance;
            destination.maxDistance = source.maxDistance;
            destination.bypassEffects = source.bypassEffects;
            destination.bypassListenerEffects = source.bypassListenerEffects;
            destination.bypassReverbZones = source.bypassReverbZones;
        }

        /// <summary>
        /// Volume is chosen by owner type and clamped to 0..1, so a setting of 1.4 yields 1; other
        /// owners fall back to the YouTube volume.
        /// </summary>
        private float GetSyncedDeviceVolume(SyncedAudioDevice target)
        {
            if (target?.Owner is BoomboxItem)
            {
                return Mathf.Clamp01(_boomboxVolume.Value);
            }

            if (target?.Owner is VehicleController)
            {
                return Mathf.Clamp01(_cruiserVolume.Value);
            }

            return Mathf.Clamp01(_youtubeVolume.Value);
        }

        /// <summary>
        /// Reapplies configured volumes to all tracked devices; cruisers also get their 3D settings
        /// re-asserted. The TV source is not touched here.
        /// </summary>
        private void ApplySyncedDeviceVolumes()
        {
            foreach (SyncedAudioDevice target in _boomboxSync.Values)
            {
                if (target?.CustomAudio != null)
                {
                    target.CustomAudio.volume = Mathf.Clamp01(_boomboxVolume.Value);
                }
            }

            foreach (SyncedAudioDevice target in _cruiserSync.Values)
            {
                if (target?.CustomAudio != null)
                {
                    target.CustomAudio.volume = Mathf.Clamp01(_cruiserVolume.Value);
                    target.CustomAudio.spatialBlend = 1.0f;
                    target.CustomAudio.rolloffMode = AudioRolloffMode.Logarithmic;
                    target.CustomAudio.minDistance = 2.0f;
                    target.CustomAudio.maxDistance = Mathf.Max(5.0f, _cruiserMaxDistance.Value);
                    target.CustomAudio.dopplerLevel = 0.0f;
                }
            }
        }

        /// <summary>
        /// The radioOn field is looked up by name once, for public or non-public fields, and
        /// cached. If it is missing, not a bool or throws, the answer falls back to whether the
        /// radio's own AudioSource is playing.
        /// </summary>
        private bool IsCruiserRadioOn(VehicleController cruiser)
        {
            if (cruiser == null)
            {
                return false;
            }

            try
            {
                if (_cruiserRadioOnField == null)
                {
                    _cruiserRadioOnField = typeof(VehicleController).GetField(
                        "radioOn",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    );
                }

                if (_cruiserRadioOnField != null)
                {
                    object value = _cruiserRadioOnField.GetValue(cruiser);
                    if (value is bool)
                    {
                        return (bool)value;
                    }
                }
            }
            catch
            {
            }

            try
            {
                return cruiser.radioAudio != null && cruiser.radioAudio.isPlaying;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Per-device counterpart of SyncTvDevice with a looser 0.20 s drift tolerance and no video
        /// handling.
        /// </summary>
        private void SyncAudioDevice(SyncedAudioDevice target, bool desiredOn, bool masterPlaying, double masterTime)
        {
            if (target == null || target.Owner == null || target.CustomAudio == null)
            {
                return;
            }

            // Off: the added source pauses and mutes, and the device's original audio is restored.
            if (!desiredOn)
            {
                if (target.CustomAudio.isPlaying)
                {
                    target.CustomAudio.Pause();
                }

                target.CustomAudio.mute = true;
                RestoreDeviceVanillaAudio(target, false);
                return;
            }

            // On: the original audio is suppressed so only the shared clip is heard. Cruiser 3D
            // settings are re-asserted on every call.
            SuppressDeviceVanillaAudio(target);

            if (target.Owner is VehicleController)
            {
                target.CustomAudio.spatialBlend = 1.0f;
                target.CustomAudio.rolloffMode = AudioRolloffMode.Logarithmic;
                target.CustomAudio.minDistance = 2.0f;
                target.CustomAudio.maxDistance = Mathf.Max(5.0f, _cruiserMaxDistance.Value);
                target.CustomAudio.dopplerLevel = 0.0f;
            }

            if (_syncedAudioClip == null || !string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                // The shared decoded AudioClip is not ready yet for this track. Keep the
                // device muted/silent instead of letting raw streamed PCM play directly.
                BeginLoadSyncedAudioClip(_currentLocalPath);
                return;
            }

            // Re-prepares when the device last loaded a different path or holds a different clip,
            // as after a track change.
            if (!string.Equals(target.LoadedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase) || target.CustomAudio.clip != _syncedAudioClip)
            {
                PrepareSyncedAudioDevice(target, _currentLocalPath);
            }

            // Preparation failed or produced no clip; nothing plays this call.
            if (!target.Prepared || target.CustomAudio.clip == null)
            {
                return;
            }

            target.CustomAudio.enabled = true;
            target.CustomAudio.volume = GetSyncedDeviceVolume(target);

            // Clock paused: the source pauses and mutes but keeps its position.
            if (!masterPlaying)
            {
                if (target.CustomAudio.isPlaying)
                {
                    target.CustomAudio.Pause();
                }

                target.CustomAudio.mute = true;
                return;
            }

            try
            {
                target.CustomAudio.mute = false;

                // Clamps the target just under the clip length, then re-seeks only when the source
                // is more than 0.20 s off.
                double clipDuration = Math.Max(0.01, target.CustomAudio.clip.length);
                double localTime = Math.Max(0, Math.Min(masterTime, clipDuration - 0.01));

                if (Math.Abs(target.CustomAudio.time - localTime) > 0.20)
                {
                    target.CustomAudio.time = (float)localTime;
                }

                // Play is only issued when not already playing; later calls just correct drift.
                if (!target.CustomAudio.isPlaying)
                {
                    target.CustomAudio.Play();
                    Logger.LogInfo($"{target.Label} synchronized AudioClip playback started. time={localTime:0.00}s, clip={target.CustomAudio.clip.name}");
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"{target.Label} sync warning: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the source before attaching the shared clip so it starts from a known state.
        /// LoadedPath and Prepared are set only after the assignments succeed, and a failure leaves
        /// Prepared false, which makes SyncAudioDevice return early.
        /// </summary>
        private void PrepareSyncedAudioDevice(SyncedAudioDevice target, string filePath)
        {
            if (target == null || target.CustomAudio == null || _syncedAudioClip == null)
            {
                return;
            }

            try
            {
                target.CustomAudio.Stop();
                target.CustomAudio.clip = _syncedAudioClip;
                target.CustomAudio.loop = false;
                target.CustomAudio.volume = GetSyncedDeviceVolume(target);
                target.CustomAudio.mute = false;

                target.LoadedPath = filePath;
                target.Prepared = true;

                Logger.LogInfo($"{target.Label} synchronized AudioClip prepared. clip={_syncedAudioClip.name}, length={_syncedAudioClip.length:0.00}s, channels={_syncedAudioClip.channels}, frequency={_syncedAudioClip.frequency}");
            }
            catch (Exception ex)
            {
                target.Prepared = false;
                Logger.LogWarning($"Failed to prepare {target.Label} AudioClip: {ex.Message}");
            }
        }

        /// <summary>
        /// Invalidates the current decoded clip so the next track loads its own. Clearing the
        /// source path makes every path check against _currentLocalPath fail until a new clip
        /// arrives.
        /// </summary>
        private void ResetSyncedAudioClipForNewTrack()
        {
            _syncedAudioClipLoadToken++;
            _syncedAudioClipLoading = false;
            _syncedAudioClipSourcePath = string.Empty;

            try
            {
                // Stop/clear devices that currently hold the previous track's shared
                // AudioClip, but do not mute/pause the other currently playing sources.
                // This prevents a queue transition from making the ears silent until
                // both TV and Boombox are recreated/discovered again.
                if (_customAudio != null && _customAudio.clip == _syncedAudioClip)
                {
                    // Only sources still holding the old clip are stopped and cleared; other
                    // sources keep playing.
                    _customAudio.Stop();
                    _customAudio.clip = null;
                }

                foreach (SyncedAudioDevice target in _boomboxSync.Values.Concat(_cruiserSync.Values))
                {
                    if (target?.CustomAudio == null)
                    {
                        continue;
                    }

                    if (target.CustomAudio.clip == _syncedAudioClip)
                    {
                        target.CustomAudio.Stop();
                        target.CustomAudio.clip = null;
                    }

                    // Every device is marked unprepared, even one not holding the old clip, so
                    // each re-prepares against the new clip.
                    target.Prepared = false;
                    target.LoadedPath = string.Empty;
                }

                if (_syncedAudioClip != null)
                {
                    // The clip is destroyed only after it is detached from all sources, and the
                    // field is nulled so the availability checks treat it as missing.
                    UnityEngine.Object.Destroy(_syncedAudioClip);
                    _syncedAudioClip = null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug($"Synchronized AudioClip reset warning: {ex.Message}");
            }
        }
    }
}
