/*
 * Keeps the TV's video player and a set of boombox and cruiser-radio audio sources playing one
 * shared clip at a shared time, and mutes the game's own sources while they do. The sync methods
 * take a desired on state, a shared playing flag and a shared time. When the clip for the current
 * local path is missing, they call BeginLoadSyncedAudioClip, which parses a 16-bit PCM WAV next to
 * the video on a worker thread and queues clip creation onto the main-thread action queue.
 * Discovered devices live in two dictionaries keyed by instance ID, and each gets an added
 * AudioSource. A load token makes sure only the newest load's result is applied, and a device's
 * original mute and volume are captured once on suppression and restored when it is switched off.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;
using System.Linq;
using AudioRolloffMode = UnityEngine.AudioRolloffMode;
using GameObject = UnityEngine.GameObject;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Moves the TV's custom VideoPlayer and its AudioSource toward the shared clock. Audio and
        /// video are aligned separately: audio is snapped when it is more than 0.06 s off, while
        /// video is seeked on join and then checked for drift. A video seek counts as pending until
        /// the frame counter moves away from the frame recorded before it.
        /// </summary>
        private void SyncTvDevice(bool desiredOn, bool sharedPlaying, double sharedTime)
        {
            // Without the TV or its player there is nothing to drive, and no state is reset in
            // this case.
            if (_tv == null || _customPlayer == null)
            {
                return;
            }

            try
            {
                // Switching off pauses rather than stops, so the clips stay attached. It also
                // clears the pending-seek state so that a later join starts a fresh seek cycle.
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
                    _customVideoSeekGraceUntil = 0f;
                    return;
                }

                // The game's own TV audio is muted and the screen material is switched to the on
                // state through a reflected method, which is skipped when that method was not
                // found.
                SuppressVanillaTvAudio();
                _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { true });

                if (!EnsureCustomVideoPlayerActive())
                {
                    return;
                }

                if (_tvScreenTargetTexture != null && _customPlayer.targetTexture != _tvScreenTargetTexture)
                {
                    _customPlayer.targetTexture = _tvScreenTargetTexture;
                }

                // Length and time are not usable until the VideoPlayer has prepared, so the call
                // returns and leaves the work to a later call.
                if (!_customPlayer.isPrepared)
                {
                    return;
                }

                // The shared clip is tied to the path it was loaded from. A missing clip, or a
                // clip from another track, starts a load and returns; audio joins only once that
                // clip is ready.
                if (_syncedAudioClip == null || !string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    BeginLoadSyncedAudioClip(_currentLocalPath);
                    return;
                }

                // The source is stopped before a new clip is attached. Looping is off because the
                // position follows the shared clock rather than wrapping.
                if (_customAudio != null && _customAudio.clip != _syncedAudioClip)
                {
                    _customAudio.Stop();
                    _customAudio.clip = _syncedAudioClip;
                    _customAudio.loop = false;
                    Logger.LogInfo(string.Format("TV synchronized AudioClip attached. length={0:0.00}s, ", _syncedAudioClip.length) +
                                   string.Format("channels={0}, frequency={1}", _syncedAudioClip.channels, _syncedAudioClip.frequency));
                }

                if (_customAudio != null)
                {
                    _customAudio.enabled = true;
                    _customAudio.mute = false;
                    // Volume is reapplied on every call, so a change to the setting takes effect
                    // without re-creating the source.
                    _customAudio.volume = Mathf.Clamp01(_youtubeVolume.Value);
                }

                // Durations are floored at 0.01 s so that the targets below can never go negative.
                // Targets are clamped to just under the end: with a 120 s video and a shared time
                // of 130 s, the video target is 119.99 s, and a shared time of -2 becomes 0.
                double videoDuration = Math.Max(0.01, _customPlayer.length);
                double audioDuration = (_customAudio != null && _customAudio.clip != null)
                    ? Math.Max(0.01, _customAudio.clip.length)
                    : videoDuration;
                double targetVideoTime = Math.Max(0.0, Math.Min(sharedTime, videoDuration - 0.01));
                double targetAudioTime = Math.Max(0.0, Math.Min(sharedTime, audioDuration - 0.01));

                // Freerun keeps the player on its own clock instead of game time, and speed is
                // forced to 1 so drift is measured in real seconds.
                _customPlayer.timeReference = VideoTimeReference.Freerun;
                _customPlayer.playbackSpeed = 1f;

                // Audio is moved only when it is more than 0.06 s away from the target. For
                // example, audio at 10.00 s with a target of 10.05 s is left alone, but at 10.10 s
                // it is moved.
                if (_customAudio != null && _customAudio.clip != null && Math.Abs(_customAudio.time - targetAudioTime) > 0.06)
                {
                    _customAudio.time = (float)targetAudioTime;
                }

                // A shared pause pauses both sources. Their positions were already aligned above,
                // so resuming starts near the right point.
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

                // Unscaled time keeps the grace and resync timers running when the game's time
                // scale changes.
                float now = Time.unscaledTime;
                // Join path: the current frame is recorded, the player seeks once if allowed, and
                // then it starts playing. The grace window and the 3 s resync time keep retries
                // and drift checks from firing while this seek settles.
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
                        _customPlayer.time = targetVideoTime;
                    }

                    _customPlayer.Play();
                    _customVideoAwaitingSeekFrame = true;
                    _customVideoSeekGraceUntil = now + PlaybackPresenceTimeout;
                    _nextCustomVideoResyncTime = now + 3f;
                    _customVideoSeekRecoveryAttempts = 0;

                    Logger.LogInfo(string.Format("TV video join requested (single seek). target={0:0.00}s, ", targetVideoTime) +
                                   string.Format("actual={0:0.00}s, frame={1}, ", _customPlayer.time, _customPlayer.frame) +
                                   string.Format("isPlaying={0}, enabled={1}, ", _customPlayer.isPlaying, _customPlayer.enabled) +
                                   string.Format("active={0}", _customPlayer.gameObject.activeInHierarchy));
                }

                // Any frame change records the time of progress. A change to a valid frame other
                // than the pre-seek frame ends the pending seek and resets the retry count.
                long currentFrame = _customPlayer.frame;
                if (currentFrame != _lastCustomVideoFrame)
                {
                    _lastCustomVideoFrame = currentFrame;
                    _lastCustomVideoFrameAdvanceTime = now;

                    if (_customVideoAwaitingSeekFrame && currentFrame >= 0 && currentFrame != _customVideoFrameBeforeSeek)
                    {
                        _customVideoAwaitingSeekFrame = false;
                        _customVideoSeekRecoveryAttempts = 0;
                        _nextCustomVideoResyncTime = now + 3f;
                        Logger.LogInfo(string.Format("TV video seek caught up. frame={0}, actual={1:0.00}s, ", currentFrame, _customPlayer.time) +
                                       string.Format("target={0:0.00}s", targetVideoTime));
                    }
                }

                // While a seek is pending, it is retried only after both the grace window and the
                // resync time have passed, and at most twice. Within this method, the pending flag
                // is cleared only by a new frame or by switching the TV off.
                if (_customVideoAwaitingSeekFrame)
                {
                    if (now >= _customVideoSeekGraceUntil && now >= _nextCustomVideoResyncTime && _customPlayer.canSetTime && _customVideoSeekRecoveryAttempts < 2)
                    {
                        _customVideoSeekRecoveryAttempts++;
                        _customVideoFrameBeforeSeek = _customPlayer.frame;
                        // A retry pauses, seeks and plays again, rather than seeking while playing
                        // as the join path does.
                        _customPlayer.Pause();
                        _customPlayer.time = targetVideoTime;
                        _customPlayer.Play();
                        _customVideoSeekGraceUntil = now + PlaybackPresenceTimeout;
                        _nextCustomVideoResyncTime = now + 3f;
                        Logger.LogWarning(string.Format("TV video seek retry {0}/2. target={1:0.00}s, ", _customVideoSeekRecoveryAttempts, targetVideoTime) +
                                          string.Format("frame={0}, isPlaying={1}", _customPlayer.frame, _customPlayer.isPlaying));
                    }
                }
                else if (now >= _nextCustomVideoResyncTime && _customPlayer.canSetTime)
                {
                    double drift = Math.Abs(_customPlayer.time - targetVideoTime);
                    if (drift > 1.25)
                    {
                        _customVideoFrameBeforeSeek = _customPlayer.frame;
                        _customPlayer.time = targetVideoTime;
                        _customVideoAwaitingSeekFrame = true;
                        _customVideoSeekGraceUntil = now + 2f;
                        _nextCustomVideoResyncTime = now + 3f;
                        _customVideoSeekRecoveryAttempts = 0;
                        Logger.LogInfo(string.Format("TV video drift resync requested. drift={0:0.00}s, ", drift) +
                                       string.Format("target={0:0.00}s, actual={1:0.00}s", targetVideoTime, _customPlayer.time));
                    }
                    else
                    {
                        _nextCustomVideoResyncTime = now + 1f;
                    }
                }

                // Audio starts from the clamped target whenever it is stopped, even while the
                // video is still catching up, so sound joins the shared clock without waiting for
                // frames.
                if (_customAudio != null && _customAudio.clip != null && !_customAudio.isPlaying)
                {
                    _customAudio.time = (float)targetAudioTime;
                    _customAudio.Play();
                    Logger.LogInfo(string.Format("TV AudioClip joined shared clock. target={0:0.00}s, ", targetAudioTime) +
                                   string.Format("actual={0:0.00}s", _customAudio.time));
                }
            }
            catch (Exception caught)
            {
                // Any exception ends this call with only a debug log, leaving whatever state had
                // been reached up to that point.
                Logger.LogDebug("TV shared sync warning: " + caught.Message);
            }
        }

        /// <summary>
        /// Scans the scene for boomboxes and cruisers, but adds only those whose instance ID is not
        /// already in a dictionary, so repeated scans never create duplicate AudioSources. No
        /// entries are removed here.
        /// </summary>
        private void DiscoverSyncedDevices()
        {
            try
            {
                foreach (BoomboxItem boombox in UnityEngine.Object.FindObjectsOfType<BoomboxItem>())
                {
                    // Objects that have no vanilla audio source are not recorded, so a later scan
                    // can still pick them up once the source exists.
                    if (boombox == null || boombox.boomboxAudio == null)
                    {
                        continue;
                    }

                    int id = boombox.GetInstanceID();
                    if (_boomboxSync.ContainsKey(id))
                    {
                        continue;
                    }

                    _boomboxSync[id] = CreateSyncedAudioDevice(boombox, boombox.boomboxAudio, null, "Boombox");
                    Logger.LogInfo("Discovered boombox for synchronized YouTube audio. id=" + id);
                }

                foreach (VehicleController cruiser in UnityEngine.Object.FindObjectsOfType<VehicleController>())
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

                    AudioSource interference = null;
                    // The interference source is read in its own try, so a failure there still
                    // lets the radio be registered without one.
                    try { interference = cruiser.radioInterference; } catch { }
                    _cruiserSync[id] = CreateSyncedAudioDevice(cruiser, cruiser.radioAudio, interference, "Cruiser radio");
                    Logger.LogInfo("Discovered cruiser radio for synchronized YouTube audio. id=" + id);
                }
            }
            catch (Exception caught)
            {
                Logger.LogDebug("Device discovery warning: " + caught.Message);
            }
        }

        /// <summary>
        /// Builds the device record and adds a new muted, non-looping AudioSource to the vanilla
        /// source's GameObject, or to the owner's when there is none, so the custom sound comes
        /// from the same place. Settings are copied from the vanilla source first, and cruisers
        /// then receive fixed 3D settings on top.
        /// </summary>
        private SyncedAudioDevice CreateSyncedAudioDevice(Component owner, AudioSource vanillaAudio, AudioSource auxAudio, string label)
        {
            SyncedAudioDevice target = new SyncedAudioDevice
            {
                Owner = owner,
                Label = label,
                VanillaAudio = vanillaAudio,
                AuxAudio = auxAudio
            };

            GameObject host = vanillaAudio != null ? vanillaAudio.gameObject : owner.gameObject;
            AudioSource custom = host.AddComponent<AudioSource>();
            custom.playOnAwake = false;
            custom.loop = false;
            custom.mute = true;
            CopyAudioSourceSettings(vanillaAudio, custom);

            // Cruiser sources are made fully 3D, with logarithmic falloff from 2 m out to the
            // configured range, which never drops below 5 m. For example, a setting of 3 gives 5 m
            // and a setting of 40 gives 40 m. Doppler and spread are set to zero.
            if (owner is VehicleController)
            {
                custom.spatialBlend = 1f;
                custom.rolloffMode = AudioRolloffMode.Logarithmic;
                custom.minDistance = 2f;
                custom.maxDistance = Mathf.Max(5f, _cruiserMaxDistance.Value);
                custom.dopplerLevel = 0f;
                custom.spread = 0f;
            }

            // The source stays muted after creation; SyncAudioDevice unmutes it when playback
            // runs.
            custom.volume = GetSyncedDeviceVolume(target);
            target.CustomAudio = custom;

            Logger.LogInfo("Created " + label + " synchronized AudioSource. host=" + host.name + ", " +
                           string.Format("volume={0:0.###}, spatialBlend={1:0.###}, ", custom.volume, custom.spatialBlend) +
                           string.Format("minDistance={0:0.##}, maxDistance={1:0.##}", custom.minDistance, custom.maxDistance));
            return target;
        }

        /// <summary>
        /// Copies mixer routing, pitch, priority, 3D and bypass settings, but not volume, mute,
        /// clip or loop, which callers set themselves. Nothing happens when either side is null.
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
        /// Picks the configured volume by owner type and clamps it to 0..1. For example, a boombox
        /// setting of 1.4 gives 1. A null target or any other owner falls back to the YouTube
        /// volume.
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
        /// Reapplies the configured volumes to every registered device. For cruisers it also
        /// reapplies the fixed 3D settings, so a changed range takes effect without re-creating
        /// sources.
        /// </summary>
        private void ApplySyncedDeviceVolumes()
        {
            foreach (SyncedAudioDevice boombox in _boomboxSync.Values)
            {
                if (boombox?.CustomAudio != null)
                {
                    boombox.CustomAudio.volume = Mathf.Clamp01(_boomboxVolume.Value);
                }
            }

            foreach (SyncedAudioDevice cruiser in _cruiserSync.Values)
            {
                if (cruiser?.CustomAudio != null)
                {
                    cruiser.CustomAudio.volume = Mathf.Clamp01(_cruiserVolume.Value);
                    cruiser.CustomAudio.spatialBlend = 1f;
                    cruiser.CustomAudio.rolloffMode = AudioRolloffMode.Logarithmic;
                    cruiser.CustomAudio.minDistance = 2f;
                    cruiser.CustomAudio.maxDistance = Mathf.Max(5f, _cruiserMaxDistance.Value);
                    cruiser.CustomAudio.dopplerLevel = 0f;
                }
            }
        }

        /// <summary>
        /// Reads the cruiser's radioOn field by reflection and keeps the FieldInfo once it has been
        /// found. If the field is missing, not a bool, or throws, the result falls back to whether
        /// the vanilla radio source is playing, and to false if that check throws too.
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
                    _cruiserRadioOnField = typeof(VehicleController).GetField("radioOn", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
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
            catch { }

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
        /// Drives one boombox or radio source. When off, it pauses and mutes the custom source and
        /// hands sound back to the game. When on, it mutes the game's sound, makes sure the shared
        /// clip is loaded and attached, and then follows the shared play state and time.
        /// </summary>
        private void SyncAudioDevice(SyncedAudioDevice target, bool desiredOn, bool masterPlaying, double masterTime)
        {
            if (target == null || target.Owner == null || target.CustomAudio == null)
            {
                return;
            }

            // Pausing rather than stopping keeps the clip attached. The restore call passes false,
            // so the game's own audio is unmuted but not restarted.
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

            SuppressDeviceVanillaAudio(target);

            // Cruiser 3D settings are reapplied on every on-call, so range changes reach radios
            // that are already playing.
            if (target.Owner is VehicleController)
            {
                target.CustomAudio.spatialBlend = 1f;
                target.CustomAudio.rolloffMode = AudioRolloffMode.Logarithmic;
                target.CustomAudio.minDistance = 2f;
                target.CustomAudio.maxDistance = Mathf.Max(5f, _cruiserMaxDistance.Value);
                target.CustomAudio.dopplerLevel = 0f;
            }

            // Same clip check as the TV: a load is started and this device waits until it has
            // finished.
            if (_syncedAudioClip == null || !string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                BeginLoadSyncedAudioClip(_currentLocalPath);
                return;
            }

            // The clip is re-attached when this device last loaded another path or lost its clip,
            // which happens after each new clip is created in BeginLoadSyncedAudioClip.
            if (!string.Equals(target.LoadedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase) || target.CustomAudio.clip != _syncedAudioClip)
            {
                PrepareSyncedAudioDevice(target, _currentLocalPath);
            }

            if (!target.Prepared || target.CustomAudio.clip == null)
            {
                return;
            }

            target.CustomAudio.enabled = true;
            target.CustomAudio.volume = GetSyncedDeviceVolume(target);

            // During a shared pause the custom source is paused and muted, while the game's own
            // audio stays muted.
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
                double clipDuration = Math.Max(0.01, target.CustomAudio.clip.length);
                // Devices tolerate 0.20 s of offset before seeking, looser than the TV's 0.06 s.
                // For example, a clip at 30.0 s with a target of 30.15 s is left alone, but at
                // 30.3 s it is moved. The target is clamped to just under the clip end.
                double desiredTime = Math.Max(0.0, Math.Min(masterTime, clipDuration - 0.01));
                if (Math.Abs(target.CustomAudio.time - desiredTime) > 0.20)
                {
                    target.CustomAudio.time = (float)desiredTime;
                }

                if (!target.CustomAudio.isPlaying)
                {
                    target.CustomAudio.Play();
                    Logger.LogInfo(string.Format("{0} synchronized AudioClip playback started. time={1:0.00}s, clip={2}", target.Label, desiredTime, target.CustomAudio.clip.name));
                }
            }
            catch (Exception caught)
            {
                Logger.LogDebug(target.Label + " sync warning: " + caught.Message);
            }
        }

        /// <summary>
        /// Attaches the shared clip, applies the volume, records the path and marks the device
        /// prepared. Any exception leaves the device unprepared, so SyncAudioDevice keeps waiting.
        /// Nothing happens when no shared clip exists.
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
                Logger.LogInfo(string.Format("{0} synchronized AudioClip prepared. clip={1}, length={2:0.00}s, channels={3}, frequency={4}",
                    target.Label, _syncedAudioClip.name, _syncedAudioClip.length, _syncedAudioClip.channels, _syncedAudioClip.frequency));
            }
            catch (Exception caught)
            {
                target.Prepared = false;
                Logger.LogWarning("Failed to prepare " + target.Label + " AudioClip: " + caught.Message);
            }
        }


        /// <summary>
        /// Bumping the token makes a load that is still running discard its result when its queued
        /// action runs. The clip is then detached from the TV and every device, each device is
        /// marked unprepared, and the clip is destroyed. Together with the cleared source path,
        /// this makes the next sync call start a fresh load.
        /// </summary>
        private void ResetSyncedAudioClipForNewTrack()
        {
            _syncedAudioClipLoadToken++;
            _syncedAudioClipLoading = false;
            _syncedAudioClipSourcePath = string.Empty;

            try
            {
                if (_customAudio != null && _customAudio.clip == _syncedAudioClip)
                {
                    _customAudio.Stop();
                    _customAudio.clip = null;
                }

                foreach (var target in _boomboxSync.Values.Concat(_cruiserSync.Values))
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

                    target.Prepared = false;
                    target.LoadedPath = string.Empty;
                }

                if (_syncedAudioClip != null)
                {
                    UnityEngine.Object.Destroy(_syncedAudioClip);
                    _syncedAudioClip = null;
                }
            }
            catch (Exception caught)
            {
                Logger.LogDebug("Synchronized AudioClip reset warning: " + caught.Message);
            }
        }

        /// <summary>
        /// Starts loading the WAV next to the given video path, unless the path is blank or the
        /// same path is already loaded or loading. Reading and decoding run on a worker thread,
        /// while the AudioClip is created in an action queued to _mainThreadActions, because Unity
        /// objects must be created on the main thread.
        /// </summary>
        private void BeginLoadSyncedAudioClip(string mp4Path)
        {
            if (string.IsNullOrWhiteSpace(mp4Path) ||
                (_syncedAudioClip != null && string.Equals(_syncedAudioClipSourcePath, mp4Path, StringComparison.OrdinalIgnoreCase)) ||
                (_syncedAudioClipLoading && string.Equals(_syncedAudioClipSourcePath, mp4Path, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // The WAV is expected beside the video with the same name, so "songs/clip.mp4" becomes
            // "songs/clip.wav".
            string wavPath = Path.ChangeExtension(mp4Path, ".wav");
            if (!File.Exists(wavPath))
            {
                // A missing WAV only logs a warning, and the loading flag stays unset, so later
                // sync calls check for the file again.
                Logger.LogWarning("Synchronized-device WAV is missing: " + wavPath);
                return;
            }

            // The source path is set before loading finishes, so the duplicate check above blocks
            // a second load of the same file. The token captured here identifies this particular
            // load.
            _syncedAudioClipLoading = true;
            _syncedAudioClipSourcePath = mp4Path;
            int token = ++_syncedAudioClipLoadToken;
            Logger.LogInfo("Loading synchronized-device WAV: " + wavPath);

            Task.Run(() =>
            {
                WavData wav = null;
                string error = null;
                try
                {
                    wav = ReadPcm16Wav(wavPath);
                }
                catch (Exception caught)
                {
                    error = caught.Message;
                }

                _mainThreadActions.Enqueue(() =>
                {
                    // A load that was overtaken by a newer load or a reset carries an old token,
                    // so its result is dropped without touching the current state.
                    if (token != _syncedAudioClipLoadToken)
                    {
                        return;
                    }

                    _syncedAudioClipLoading = false;
                    // On failure, the loading flag and the source path are cleared, so the old clip
                    // no longer passes for this file, and a warning is logged.
                    if (wav == null || wav.Samples == null || wav.Samples.Length == 0)
                    {
                        _syncedAudioClipSourcePath = string.Empty;
                        Logger.LogWarning("Failed to load synchronized-device WAV: " + (error ?? "unknown error"));
                        return;
                    }

                    try
                    {
                        // The previous clip is detached from every source still using it before it
                        // is destroyed.
                        if (_syncedAudioClip != null)
                        {
                            if (_customAudio != null && _customAudio.clip == _syncedAudioClip)
                            {
                                _customAudio.Stop();
                                _customAudio.clip = null;
                            }

                            foreach (var oldTarget in _boomboxSync.Values.Concat(_cruiserSync.Values))
                            {
                                if (oldTarget?.CustomAudio != null && oldTarget.CustomAudio.clip == _syncedAudioClip)
                                {
                                    oldTarget.CustomAudio.Stop();
                                    oldTarget.CustomAudio.clip = null;
                                    oldTarget.Prepared = false;
                                }
                            }

                            UnityEngine.Object.Destroy(_syncedAudioClip);
                        }

                        // The clip is created non-streamed with a length in frames, meaning
                        // samples per channel, and the interleaved samples are written from offset
                        // 0. A false return from SetData is turned into an exception so that the
                        // failure is logged below.
                        _syncedAudioClip = AudioClip.Create("LethalTubeTV_SynchronizedAudio", wav.FrameCount, wav.Channels, wav.SampleRate, false);
                        bool ok = _syncedAudioClip.SetData(wav.Samples, 0);
                        if (!ok)
                        {
                            throw new InvalidOperationException("AudioClip.SetData returned false.");
                        }

                        Logger.LogInfo(string.Format("Synchronized AudioClip ready. length={0:0.00}s, channels={1}, frequency={2}, samples={3}",
                            _syncedAudioClip.length, wav.Channels, wav.SampleRate, wav.Samples.Length));
                        // Media is reported ready only when this client owns playback and the
                        // loaded path is still the current track. The status text differs
                        // depending on whether the TV video is also prepared.
                        if (_ownsPlayback && string.Equals(_currentLocalPath, mp4Path, StringComparison.OrdinalIgnoreCase))
                        {
                            _mediaReady = true;
                            _status = _customPlayer != null && _customPlayer.isPrepared
                                ? "재생 준비가 완료되었습니다. 켜져 있는 장치에서 재생합니다."
                                : "오디오 준비가 완료되었습니다. 붐박스 또는 크루저에서 재생할 수 있습니다.";
                            Logger.LogInfo(_customPlayer != null && _customPlayer.isPrepared
                                ? "Media ready: synchronized audio and TV video are available."
                                : "Audio-only media ready: synchronized WAV is available without requiring TV video.");
                        }

                        // After a new clip is created, the TV source is cleared and every device
                        // is marked unprepared with no loaded path, so the next sync calls attach
                        // the new clip and seek to the shared time.
                        if (_customAudio != null)
                        {
                            _customAudio.Stop();
                            _customAudio.clip = null;
                        }

                        foreach (var target in _boomboxSync.Values.Concat(_cruiserSync.Values))
                        {
                            if (target?.CustomAudio != null)
                            {
                                target.Prepared = false;
                                target.LoadedPath = string.Empty;
                            }
                        }
                    }
                    catch (Exception caught)
                    {
                        Logger.LogWarning("Failed to create synchronized AudioClip: " + caught.Message);
                    }
                });
            });
        }

        /// <summary>
        /// Reads the whole RIFF/WAVE file into memory and walks its chunks from byte 12, taking the
        /// format fields from "fmt " and stopping at the first "data" chunk. Only PCM format 1 at
        /// 16 bits is accepted. Samples are divided by 32768, so -32768 becomes -1.0 and 16384
        /// becomes 0.5.
        /// </summary>
        private static WavData ReadPcm16Wav(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            // A minimal header with fmt and data chunk headers takes 44 bytes, so anything shorter
            // is rejected.
            if (data.Length < 44)
            {
                throw new InvalidDataException("WAV file is too small.");
            }

            Func<byte[], int, string> fourCC = (bytes, offset) => Encoding.ASCII.GetString(bytes, offset, 4);
            if (fourCC(data, 0) != "RIFF" || fourCC(data, 8) != "WAVE")
            {
                throw new InvalidDataException("Not a RIFF/WAVE file.");
            }

            int channels = 0;
            int sampleRate = 0;
            int bits = 0;
            int audioFormat = 0;
            int dataOffset = -1;
            int dataSize = 0;

            int offsetCursor = 12;
            // Each chunk consists of a 4-byte ID, a 4-byte size and the payload. A negative size,
            // or one that runs past the end of the file, stops the walk.
            while (offsetCursor + 8 <= data.Length)
            {
                string id = fourCC(data, offsetCursor);
                int size = BitConverter.ToInt32(data, offsetCursor + 4);
                int payload = offsetCursor + 8;
                if (size < 0 || payload + size > data.Length)
                {
                    break;
                }

                // Within the fmt chunk, the format is at offset +0, channels at +2, sample rate at
                // +4 and bits per sample at +14.
                if (id == "fmt " && size >= 16)
                {
                    audioFormat = BitConverter.ToInt16(data, payload);
                    channels = BitConverter.ToInt16(data, payload + 2);
                    sampleRate = BitConverter.ToInt32(data, payload + 4);
                    bits = BitConverter.ToInt16(data, payload + 14);
                }
                else if (id == "data")
                {
                    dataOffset = payload;
                    dataSize = size;
                    break;
                }

                // Chunks are padded to an even length: a 17-byte chunk at offset 12 puts the next
                // chunk at 12 + 8 + 17 + 1 = 38.
                offsetCursor = payload + size + (size & 1);
            }

            if (audioFormat != 1)
            {
                throw new InvalidDataException("Only PCM WAV is supported. format=" + audioFormat);
            }
            if (channels <= 0 || sampleRate <= 0)
            {
                throw new InvalidDataException("Invalid WAV format.");
            }
            if (bits != 16)
            {
                throw new InvalidDataException("Only 16-bit PCM WAV is supported. bits=" + bits);
            }
            if (dataOffset < 0 || dataSize <= 0)
            {
                throw new InvalidDataException("WAV data chunk not found.");
            }

            // Each 16-bit sample takes two bytes, so an odd trailing byte is dropped. The frame
            // count divides the total by the channel count, so 48000 stereo samples give 24000
            // frames.
            int sampleCount = dataSize / 2;
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                int o = dataOffset + i * 2;
                short raw = (short)(data[o] | (data[o + 1] << 8));
                samples[i] = raw / 32768f;
            }

            return new WavData
            {
                Channels = channels,
                SampleRate = sampleRate,
                Samples = samples,
                FrameCount = sampleCount / channels
            };
        }

        /// <summary>
        /// Saves the game source's mute and volume only the first time after a restore, so repeated
        /// suppression never overwrites the saved values with the muted state. The game source and
        /// any interference source are then muted, and failures are ignored.
        /// </summary>
        private void SuppressDeviceVanillaAudio(SyncedAudioDevice target)
        {
            if (target?.VanillaAudio == null)
            {
                return;
            }

            try
            {
                if (!target.VanillaStateCaptured)
                {
                    target.VanillaMuteBefore = target.VanillaAudio.mute;
                    target.VanillaVolumeBefore = target.VanillaAudio.volume;
                    target.VanillaStateCaptured = true;
                }
                target.VanillaAudio.mute = true;

                if (target.AuxAudio != null)
                {
                    if (!target.AuxStateCaptured)
                    {
                        target.AuxMuteBefore = target.AuxAudio.mute;
                        target.AuxVolumeBefore = target.AuxAudio.volume;
                        target.AuxStateCaptured = true;
                    }
                    target.AuxAudio.mute = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Puts back the saved mute and volume, and can optionally restart the game source if it
        /// has a clip and is not playing. The captured flags are cleared in finally even if
        /// restoring throws, so the next suppression records fresh values.
        /// </summary>
        private void RestoreDeviceVanillaAudio(SyncedAudioDevice target, bool resumeIfOn)
        {
            if (target == null)
            {
                return;
            }

            try
            {
                if (target.VanillaAudio != null && target.VanillaStateCaptured)
                {
                    target.VanillaAudio.mute = target.VanillaMuteBefore;
                    target.VanillaAudio.volume = target.VanillaVolumeBefore;

                    if (resumeIfOn && !target.VanillaAudio.isPlaying && target.VanillaAudio.clip != null)
                    {
                        target.VanillaAudio.Play();
                    }
                }

                if (target.AuxAudio != null && target.AuxStateCaptured)
                {
                    target.AuxAudio.mute = target.AuxMuteBefore;
                    target.AuxAudio.volume = target.AuxVolumeBefore;
                }
            }
            catch { }
            finally
            {
                target.VanillaStateCaptured = false;
                target.AuxStateCaptured = false;
            }
        }

        /// <summary>
        /// Stops and mutes every device source, removes its clip and marks it unprepared with no
        /// loaded path, so the next sync re-attaches whatever clip is current. Each device is
        /// handled in its own try, so one failure does not skip the rest.
        /// </summary>
        private void StopSyncedDevicesForTrackTransition()
        {
            foreach (SyncedAudioDevice target in _boomboxSync.Values.Concat(_cruiserSync.Values))
            {
                try
                {
                    if (target.CustomAudio != null)
                    {
                        target.CustomAudio.Stop();
                        target.CustomAudio.clip = null;
                        target.CustomAudio.mute = true;
                    }

                    target.Prepared = false;
                    target.LoadedPath = string.Empty;
                }
                catch { }
            }
        }

    }
}
