/*
 * Plays a WAV file that sits beside the current media file through boombox and cruiser radio audio
 * sources, kept in step with a master playback time, and runs the control window that takes over
 * cursor and gameplay input while it is open. SyncAudioDevice is called per device with the
 * desired on state, whether the master is playing and the master time. It mutes the device's own
 * audio, starts an asynchronous load through BeginLoadSyncedAudioClip when the shared clip is
 * missing or stale, binds the clip with PrepareSyncedAudioDevice, then seeks only when drift grows
 * too large. ReadPcm16Wav decodes the file on a worker task. The result goes back through
 * _mainThreadActions, and _syncedAudioClipLoadToken discards results from superseded loads. Every
 * device in _boomboxSync and _cruiserSync shares the single _syncedAudioClip, so replacing or
 * destroying it first detaches it from each source.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Reads the cruiser's "radioOn" field by reflection and caches the FieldInfo in
        /// _cruiserRadioOnField. If the field is missing, is not a bool or throws, it falls back to
        /// whether radioAudio is playing. A null cruiser gives false.
        /// </summary>
        bool IsCruiserRadioOn(VehicleController cruiser)
        {
            if (cruiser == null) return false;
            try
            {
                // A failed lookup leaves the cache null, so the reflection lookup is retried on
                // every call.
                if (_cruiserRadioOnField == null)
                    _cruiserRadioOnField = typeof(VehicleController).GetField("radioOn", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_cruiserRadioOnField != null && _cruiserRadioOnField.GetValue(cruiser) is bool on)
                    return on;
            }
            catch { }
            // Fallback when reflection gave no bool: the radio counts as on only while its
            // AudioSource is playing.
            try { return cruiser.radioAudio != null && cruiser.radioAudio.isPlaying; }
            catch { return false; }
        }

        /// <summary>
        /// Drives one device's custom AudioSource toward the master state. masterTime is in
        /// seconds. It returns at once when the target, its owner or its custom source is missing,
        /// and it may return early several times while the shared clip is still loading.
        /// </summary>
        void SyncAudioDevice(SyncedAudioDevice target, bool desiredOn, bool masterPlaying, double masterTime)
        {
            if (target == null || target.Owner == null || target.CustomAudio == null) return;

            // Turning off pauses rather than stops, so the clip binding and position survive.
            // Vanilla audio is restored with resumeIfOn false, so the device's own track is not
            // restarted here.
            if (!desiredOn)
            {
                if (target.CustomAudio.isPlaying) target.CustomAudio.Pause();
                target.CustomAudio.mute = true;
                RestoreDeviceVanillaAudio(target, false);
                return;
            }

            // Called on every on-state pass. SuppressDeviceVanillaAudio records the original mute
            // and volume only once, so these repeated calls are harmless.
            SuppressDeviceVanillaAudio(target);
            // Cruiser sources are made fully 3D with logarithmic rolloff. The configured max
            // distance is raised to at least 5, so a config value of 3 becomes 5. A doppler level
            // of 0 stops the vehicle's motion from shifting pitch.
            if (target.Owner is VehicleController)
            {
                target.CustomAudio.spatialBlend = 1f;
                target.CustomAudio.rolloffMode = AudioRolloffMode.Logarithmic;
                target.CustomAudio.minDistance = 2f;
                target.CustomAudio.maxDistance = Mathf.Max(5f, _cruiserMaxDistance.Value);
                target.CustomAudio.dopplerLevel = 0f;
            }

            // No clip yet, or a clip for a different file: request a load and stay silent for this
            // call. Later calls come back here, and BeginLoadSyncedAudioClip's guards stop a
            // second load of the same path while one is in flight.
            if (_syncedAudioClip == null || !string.Equals(_syncedAudioClipSourcePath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                BeginLoadSyncedAudioClip(_currentLocalPath);
                return;
            }

            // Rebinds when this device last prepared another path, or when its clip is no longer
            // the shared one, for example after a new clip replaced it.
            if (!string.Equals(target.LoadedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase)
                || target.CustomAudio.clip != _syncedAudioClip)
            {
                PrepareSyncedAudioDevice(target, _currentLocalPath);
            }

            // PrepareSyncedAudioDevice can fail and leave Prepared false. In that case nothing
            // plays until a later call succeeds.
            if (!target.Prepared || target.CustomAudio.clip == null) return;

            target.CustomAudio.enabled = true;
            target.CustomAudio.volume = GetSyncedDeviceVolume(target);
            // While the master is paused the device is paused and muted but keeps its clip, so
            // resuming only needs a seek check.
            if (!masterPlaying)
            {
                if (target.CustomAudio.isPlaying) target.CustomAudio.Pause();
                target.CustomAudio.mute = true;
                return;
            }

            try
            {
                target.CustomAudio.mute = false;
                // The clip length is floored at 0.01 so the clamp range is never inverted. The
                // target is clamped to [0, length−0.01]. For example, length 120 and master 130
                // give 119.99, which keeps the seek off the clip's end.
                double clipLength = Math.Max(0.01, target.CustomAudio.clip.length);
                double targetTime = Math.Max(0, Math.Min(masterTime, clipLength - 0.01));

                // Seeks only when drift exceeds 0.2 s. A device at 10.10 with the master at 10.25
                // drifts 0.15 and is left alone, so small drift is tolerated instead of seeking on
                // every call.
                if (Math.Abs(target.CustomAudio.time - targetTime) > 0.2)
                    target.CustomAudio.time = (float)targetTime;

                // Play is issued only when stopped or paused, so the start log appears once per
                // start rather than every call.
                if (!target.CustomAudio.isPlaying)
                {
                    target.CustomAudio.Play();
                    Logger.LogInfo(string.Format("{0} synchronized AudioClip playback started. time={1:0.00}s, clip={2}", target.Label, targetTime, target.CustomAudio.clip.name));
                }
            }
            catch (Exception e)
            {
                Logger.LogDebug(target.Label + " sync warning: " + e.Message);
            }
        }

        /// <summary>
        /// Binds the shared clip to one device as a non-looping source and records the path it was
        /// prepared for. Without a shared clip it changes nothing. Any exception leaves Prepared
        /// false, so SyncAudioDevice will not try to play it.
        /// </summary>
        void PrepareSyncedAudioDevice(SyncedAudioDevice target, string filePath)
        {
            if (target == null || target.CustomAudio == null || _syncedAudioClip == null) return;

            try
            {
                // Stopping first drops any old clip's playback before the clip is swapped.
                target.CustomAudio.Stop();
                target.CustomAudio.clip = _syncedAudioClip;
                target.CustomAudio.loop = false;
                target.CustomAudio.volume = GetSyncedDeviceVolume(target);
                target.CustomAudio.mute = false;
                target.LoadedPath = filePath;
                target.Prepared = true;
                Logger.LogInfo(string.Format(
                    "{0} synchronized AudioClip prepared. clip={1}, length={2:0.00}s, channels={3}, frequency={4}",
                    target.Label,
                    _syncedAudioClip.name,
                    _syncedAudioClip.length,
                    _syncedAudioClip.channels,
                    _syncedAudioClip.frequency));
            }
            catch (Exception e)
            {
                target.Prepared = false;
                Logger.LogWarning("Failed to prepare " + target.Label + " AudioClip: " + e.Message);
            }
        }

        /// <summary>
        /// Drops the current shared clip before a new track starts. Incrementing the token makes
        /// any in-flight load's queued callback fail its token check and do nothing. Every source
        /// is detached from the clip before it is destroyed, so none keeps a reference to a
        /// destroyed clip.
        /// </summary>
        void ResetSyncedAudioClipForNewTrack()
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

                // Covers boomboxes and cruisers in one pass. Every device is marked unprepared
                // with an empty path, whatever clip it held, so the next sync pass re-prepares it.
                foreach (SyncedAudioDevice target in System.Linq.Enumerable.Concat<SyncedAudioDevice>(_boomboxSync.Values, _cruiserSync.Values))
                {
                    if (target == null || target.CustomAudio == null) continue;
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
            catch (Exception e)
            {
                Logger.LogDebug("Synchronized AudioClip reset warning: " + e.Message);
            }
        }

        /// <summary>
        /// Expects the WAV beside the media file with the same base name, so "clip.mp4" looks for
        /// "clip.wav". It does nothing for a blank path, when a clip for this path
        /// (case-insensitive) is already loaded, or when a load for it is already running.
        /// </summary>
        void BeginLoadSyncedAudioClip(string mp4Path)
        {
            if (string.IsNullOrWhiteSpace(mp4Path)) return;
            if (_syncedAudioClip != null && string.Equals(_syncedAudioClipSourcePath, mp4Path, StringComparison.OrdinalIgnoreCase)) return;
            if (_syncedAudioClipLoading && string.Equals(_syncedAudioClipSourcePath, mp4Path, StringComparison.OrdinalIgnoreCase)) return;

            string wav = Path.ChangeExtension(mp4Path, ".wav");
            // A missing WAV only logs. Loading stays false, so the next SyncAudioDevice pass
            // checks again and logs again.
            if (!File.Exists(wav))
            {
                Logger.LogWarning("Synchronized-device WAV is missing: " + wav);
                return;
            }

            // The loading state and source path are set before the task starts, so the guards
            // above already see this load. The token captured here identifies this request.
            _syncedAudioClipLoading = true;
            _syncedAudioClipSourcePath = mp4Path;
            int token = ++_syncedAudioClipLoadToken;
            Logger.LogInfo("Loading synchronized-device WAV: " + wav);

            // Only file reading and decoding run on the worker task. Creating the AudioClip and
            // touching sources is queued to _mainThreadActions instead.
            System.Threading.Tasks.Task.Run(() =>
            {
                WavData data = null;
                string error = null;
                try { data = ReadPcm16Wav(wav); }
                catch (Exception e) { error = e.Message; }

                _mainThreadActions.Enqueue(() =>
                {
                    // A newer load or a reset has bumped the token since this request began, so
                    // this result is ignored.
                    if (token != _syncedAudioClipLoadToken) return;
                    _syncedAudioClipLoading = false;
                    // On failure the source path is cleared, so the next SyncAudioDevice pass
                    // starts a fresh load attempt.
                    if (data == null || data.Samples == null || data.Samples.Length == 0)
                    {
                        _syncedAudioClipSourcePath = string.Empty;
                        Logger.LogWarning("Failed to load synchronized-device WAV: " + (error ?? "unknown error"));
                        return;
                    }

                    try
                    {
                        // The previous clip is detached from _customAudio and from every device
                        // before Destroy, as in the reset path.
                        if (_syncedAudioClip != null)
                        {
                            if (_customAudio != null && _customAudio.clip == _syncedAudioClip)
                            {
                                _customAudio.Stop();
                                _customAudio.clip = null;
                            }
                            foreach (SyncedAudioDevice old in System.Linq.Enumerable.Concat<SyncedAudioDevice>(_boomboxSync.Values, _cruiserSync.Values))
                            {
                                if (old != null && old.CustomAudio != null && old.CustomAudio.clip == _syncedAudioClip)
                                {
                                    old.CustomAudio.Stop();
                                    old.CustomAudio.clip = null;
                                    old.Prepared = false;
                                }
                            }
                            UnityEngine.Object.Destroy(_syncedAudioClip);
                        }
                        // The clip length is given in frames per channel, not total samples.
                        // SetData takes the interleaved float samples from offset 0. Stream is
                        // false, so all data is held in memory.
                        _syncedAudioClip = AudioClip.Create("LethalTubeTV_SynchronizedAudio", data.FrameCount, data.Channels, data.SampleRate, false);
                        if (!_syncedAudioClip.SetData(data.Samples, 0))
                            throw new InvalidOperationException("AudioClip.SetData returned false.");
                        Logger.LogInfo(string.Format(
                            "Synchronized AudioClip ready. length={0:0.00}s, channels={1}, frequency={2}, samples={3}",
                            _syncedAudioClip.length,
                            data.Channels,
                            data.SampleRate,
                            data.Samples.Length));

                        // Media is marked ready only if this instance still owns playback and the
                        // loaded file is still the current one. The status text depends on whether
                        // the video player is also prepared.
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
                        // After the swap, _customAudio is cleared and every device is unprepared
                        // with an empty path. The next SyncAudioDevice pass then sees a path
                        // mismatch and rebinds through PrepareSyncedAudioDevice.
                        if (_customAudio != null)
                        {
                            _customAudio.Stop();
                            _customAudio.clip = null;
                        }
                        foreach (SyncedAudioDevice target in System.Linq.Enumerable.Concat<SyncedAudioDevice>(_boomboxSync.Values, _cruiserSync.Values))
                        {
                            if (target == null || target.CustomAudio == null) continue;
                            target.Prepared = false;
                            target.LoadedPath = string.Empty;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogWarning("Failed to create synchronized AudioClip: " + e.Message);
                    }
                });
            });
        }

        /// <summary>
        /// Decodes a whole RIFF/WAVE file into interleaved floats. It accepts only PCM (format 1)
        /// at 16 bits and throws InvalidDataException on anything else, on a bad header, or when no
        /// usable data chunk is found.
        /// </summary>
        static WavData ReadPcm16Wav(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // 44 bytes is the size of the smallest canonical PCM WAV header, which is RIFF plus
            // fmt plus the data chunk header.
            if (bytes.Length < 44) throw new InvalidDataException("WAV file is too small.");
            if (FourCC(bytes, 0) != "RIFF" || FourCC(bytes, 8) != "WAVE") throw new InvalidDataException("Not a RIFF/WAVE file.");

            int channels = 0;
            int sampleRate = 0;
            int bits = 0;
            int audioFormat = 0;
            int dataOffset = -1;
            int dataSize = 0;

            int offset = 12;
            // Each chunk is a 4-byte id, a 4-byte size and a payload. The loop condition
            // guarantees the 8-byte chunk header is inside the array before FourCC and ToInt32
            // read it.
            while (offset + 8 <= bytes.Length)
            {
                string id = FourCC(bytes, offset);
                int size = BitConverter.ToInt32(bytes, offset + 4);
                int next = offset + 8;
                // A negative size or a payload running past the end stops the walk. A truncated
                // data chunk is therefore never recorded, and the check below reports it as not
                // found.
                if (size < 0 || next + size > bytes.Length) break;

                // Reads the fmt fields at fixed payload offsets: format at +0, channels at +2,
                // sample rate at +4 and bits per sample at +14.
                if (id == "fmt " && size >= 16)
                {
                    audioFormat = BitConverter.ToInt16(bytes, next);
                    channels = BitConverter.ToInt16(bytes, next + 2);
                    sampleRate = BitConverter.ToInt32(bytes, next + 4);
                    bits = BitConverter.ToInt16(bytes, next + 14);
                }
                else if (id == "data")
                {
                    // The walk stops at the first data chunk. A fmt chunk that comes after it is
                    // never read, format stays 0 and the PCM check throws.
                    dataOffset = next;
                    dataSize = size;
                    break;
                }
                // Chunk payloads are padded to even length. A size of 7 advances 8 + 7 + 1 = 16
                // bytes.
                offset = next + size + (size & 1);
            }

            if (audioFormat != 1) throw new InvalidDataException("Only PCM WAV is supported. format=" + audioFormat);
            if (channels <= 0 || sampleRate <= 0) throw new InvalidDataException("Invalid WAV format.");
            if (bits != 16) throw new InvalidDataException("Only 16-bit PCM WAV is supported. bits=" + bits);
            if (dataOffset < 0 || dataSize <= 0) throw new InvalidDataException("WAV data chunk not found.");

            // Two bytes per sample, so an odd trailing byte is ignored.
            int sampleCount = dataSize / 2;
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                byte lo = bytes[dataOffset + i * 2];
                byte hi = bytes[dataOffset + i * 2 + 1];
                // Little-endian assembly is explicit here. Bytes 00 80 give −32768, which becomes
                // −1.0, and bytes FF 7F give 32767, which becomes about 0.99997.
                short value = (short)(lo | (hi << 8));
                samples[i] = value / 32768f;
            }

            // Integer division: 2 channels and 9 samples give 4 frames, while Samples still holds
            // all 9.
            return new WavData { Channels = channels, SampleRate = sampleRate, Samples = samples, FrameCount = sampleCount / channels };
        }

        /// <summary>
        /// Returns the 4 ASCII bytes at offset. Callers keep offset + 4 inside the array.
        /// </summary>
        static string FourCC(byte[] data, int offset)
        {
            return Encoding.ASCII.GetString(data, offset, 4);
        }

        /// <summary>
        /// Mutes the device's own source and its aux source. The pre-mute mute and volume are
        /// recorded only while nothing is captured yet, so repeated calls never overwrite the
        /// originals with the muted state. With no vanilla source it returns before touching aux.
        /// </summary>
        void SuppressDeviceVanillaAudio(SyncedAudioDevice target)
        {
            if (target?.VanillaAudio == null) return;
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
        /// Puts back the captured mute and volume. With resumeIfOn it restarts the vanilla source
        /// if that source is stopped and still has a clip. The aux source is restored but never
        /// restarted. The finally block clears both capture flags so the next suppression records
        /// fresh values.
        /// </summary>
        void RestoreDeviceVanillaAudio(SyncedAudioDevice target, bool resumeIfOn)
        {
            if (target == null) return;
            try
            {
                if (target.VanillaAudio != null && target.VanillaStateCaptured)
                {
                    target.VanillaAudio.mute = target.VanillaMuteBefore;
                    target.VanillaAudio.volume = target.VanillaVolumeBefore;
                    if (resumeIfOn && !target.VanillaAudio.isPlaying && target.VanillaAudio.clip != null)
                        target.VanillaAudio.Play();
                }
                if (target.AuxAudio != null && target.AuxStateCaptured)
                {
                    target.AuxAudio.mute = target.AuxMuteBefore;
                    target.AuxAudio.volume = target.AuxVolumeBefore;
                }
            }
            catch { }
            finally { target.VanillaStateCaptured = false; target.AuxStateCaptured = false; }
        }

        /// <summary>
        /// Detaches and mutes every device's custom source and marks it unprepared, but leaves
        /// vanilla audio suppressed, so the device's own music stays silent between tracks.
        /// </summary>
        void StopSyncedDevicesForTrackTransition()
        {
            foreach (SyncedAudioDevice target in System.Linq.Enumerable.Concat<SyncedAudioDevice>(_boomboxSync.Values, _cruiserSync.Values))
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

        /// <summary>
        /// Same teardown as the track-transition stop, plus vanilla restoration. The vanilla source
        /// resumes only when resumeVanilla is true and the owner still wants sound: a boombox
        /// playing music, or a cruiser whose radio is on.
        /// </summary>
        void RestoreAllSyncedDevices(bool resumeVanilla = true)
        {
            foreach (SyncedAudioDevice target in System.Linq.Enumerable.Concat<SyncedAudioDevice>(_boomboxSync.Values, _cruiserSync.Values))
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
                    bool shouldResume = false;
                    if (target.Owner is BoomboxItem bb) shouldResume = bb.isPlayingMusic;
                    else if (target.Owner is VehicleController cc) shouldResume = IsCruiserRadioOn(cc);
                    RestoreDeviceVanillaAudio(target, resumeVanilla && shouldResume);
                }
                catch { }
            }
        }

        /// <summary>
        /// The key toggles the window. Opening requires a TV, boombox or cruiser radio within
        /// range; otherwise only the status text changes.
        /// </summary>
        void HandleOpenKey()
        {
            if (_showWindow)
            {
                CloseWindow();
                return;
            }

            string nearbyDevice;
            if (!TryFindNearbyControlDevice(out nearbyDevice))
            {
                _status = string.Format("TV, 붐박스 또는 크루저 가까이 가서 {0}를 눌러줘.", _openKey.Value);
                return;
            }

            OpenWindow();
            Logger.LogInfo("Opened YouTube controls near: " + nearbyDevice);
        }

        /// <summary>
        /// Picks the nearest control device within the configured distance, with a minimum of 0.5.
        /// The comparison is strict, so on equal distance the earlier match wins, in the order TV,
        /// boombox, cruiser. Any exception yields false with an empty label.
        /// </summary>
        bool TryFindNearbyControlDevice(out string deviceLabel)
        {
            deviceLabel = string.Empty;
            try
            {
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                if (player == null) return false;
                Vector3 src = player.transform.position;
                float maxDistance = Mathf.Max(0.5f, _interactionDistance.Value);
                float best = float.MaxValue;
                string bestLabel = null;

                // The TV reference is looked up lazily and cached for later calls.
                if (_tv == null) _tv = FindTvIncludingInactive();
                if (_tv != null)
                {
                    float tvDistance = Vector3.Distance(src, _tv.transform.position);
                    if (tvDistance <= maxDistance && tvDistance < best)
                    {
                        best = tvDistance;
                        bestLabel = "TV";
                    }
                }

                foreach (BoomboxItem boombox in FindObjectsOfType<BoomboxItem>())
                {
                    if (boombox == null) continue;
                    float distance = Vector3.Distance(src, boombox.transform.position);
                    if (distance <= maxDistance && distance < best)
                    {
                        best = distance;
                        bestLabel = "붐박스";
                    }
                }

                foreach (VehicleController cruiser in FindObjectsOfType<VehicleController>())
                {
                    if (cruiser == null) continue;
                    // Cruisers are measured from the radio's audio transform when it exists,
                    // otherwise from the vehicle root.
                    Transform checkpoint = cruiser.radioAudio != null ? cruiser.radioAudio.transform : cruiser.transform;
                    float distance = Vector3.Distance(src, checkpoint.position);
                    if (distance <= maxDistance && distance < best)
                    {
                        best = distance;
                        bestLabel = "크루저 라디오";
                    }
                }

                if (bestLabel == null) return false;
                deviceLabel = bestLabel;
                return true;
            }
            catch (Exception e)
            {
                Logger.LogDebug("Nearby control device check warning: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The cursor state is saved before it is overwritten, so CloseWindow can put it back.
        /// Input capture happens before the cursor is unlocked. The status text favours an
        /// in-progress preparation, then active or ready playback, and otherwise shows a prompt.
        /// </summary>
        void OpenWindow()
        {
            _showWindow = true;
            _windowRect = GetCenteredWindowRect();
            _previousCursorLock = Cursor.lockState;
            _previousCursorVisible = Cursor.visible;
            _clearGuiFocusOnNextDraw = true;
            _focusUrlOnNextRepaint = true;
            CaptureAndBlockLookInput();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (_busy) _status = string.Format("현재 영상을 준비 중입니다. 새 링크는 대기열에 추가할 수 있습니다. (대기 {0}개)", _queue.Count);
            else if (_ownsPlayback || _mediaReady) _status = string.Format("현재 영상 재생 중. 새 링크는 다음 영상으로 대기열에 추가돼. (대기 {0}개)", _queue.Count);
            else _status = "YouTube 링크를 붙여넣고 재생 시작을 눌러줘.";
        }

        /// <summary>
        /// Reverses OpenWindow. Setting keyboardControl to 0 drops focus from any IMGUI text field
        /// so typed keys stop going to it.
        /// </summary>
        void CloseWindow()
        {
            _showWindow = false;
            _clearGuiFocusOnNextDraw = true;
            _focusUrlOnNextRepaint = false;
            try { GUIUtility.keyboardControl = 0; }
            catch { }
            RestoreLookInput();
            Cursor.lockState = _previousCursorLock;
            Cursor.visible = _previousCursorVisible;
        }

        /// <summary>
        /// The window size is capped at 720×476 and at the screen minus a 20-pixel margin. On
        /// 1280×720 this gives 720×476 at (280, 122). On a screen 600 wide, the width becomes 580
        /// and x stays at 10.
        /// </summary>
        Rect GetCenteredWindowRect()
        {
            float width = Mathf.Min(720f, Screen.width - 20f);
            float height = Mathf.Min(476f, Screen.height - 20f);
            return new Rect(Mathf.Max(10f, (Screen.width - width) * 0.5f), Mathf.Max(10f, (Screen.height - height) * 0.5f), width, height);
        }

        /// <summary>
        /// Records the player's typing-chat flag and the reflected disableLookInput and
        /// disableMoveInput values once, guarded by the captured flags, then forces each to true.
        /// Fields are used only when they exist and are bool. The player is kept in _uiPlayer for
        /// later reassertion.
        /// </summary>
        void CaptureAndBlockLookInput()
        {
            try
            {
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                if (player == null) return;
                _uiPlayer = player;
                if (!_capturedTypingChat)
                {
                    _previousIsTypingChat = player.isTypingChat;
                    _capturedTypingChat = true;
                }
                player.isTypingChat = true;

                if (_disableLookInputField == null)
                    _disableLookInputField = typeof(PlayerControllerB).GetField("disableLookInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_disableLookInputField != null && _disableLookInputField.FieldType == typeof(bool))
                {
                    if (!_capturedLookInput)
                    {
                        _previousDisableLookInput = (bool)_disableLookInputField.GetValue(player);
                        _capturedLookInput = true;
                    }
                    _disableLookInputField.SetValue(player, true);
                }

                if (_disableMoveInputField == null)
                    _disableMoveInputField = typeof(PlayerControllerB).GetField("disableMoveInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (_disableMoveInputField != null && _disableMoveInputField.FieldType == typeof(bool))
                {
                    if (!_capturedMoveInput)
                    {
                        _previousDisableMoveInput = (bool)_disableMoveInputField.GetValue(player);
                        _capturedMoveInput = true;
                    }
                    _disableMoveInputField.SetValue(player, true);
                }

                DeactivateGameInput();
            }
            catch (Exception e)
            {
                Logger.LogDebug("UI input capture warning: " + e.Message);
            }
        }

        /// <summary>
        /// Reasserts the cursor and the player blocks without recording anything, so it never
        /// disturbs the values saved by CaptureAndBlockLookInput. It retries DeactivateGameInput
        /// while that has not yet succeeded.
        /// </summary>
        void KeepUiInputCaptured()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            try
            {
                if (_uiPlayer == null) _uiPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (_uiPlayer != null)
                {
                    _uiPlayer.isTypingChat = true;

                    if (_disableLookInputField == null)
                        _disableLookInputField = typeof(PlayerControllerB).GetField("disableLookInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (_disableMoveInputField == null)
                        _disableMoveInputField = typeof(PlayerControllerB).GetField("disableMoveInput", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

                    if (_disableLookInputField != null && _disableLookInputField.FieldType == typeof(bool))
                        _disableLookInputField.SetValue(_uiPlayer, true);
                    if (_disableMoveInputField != null && _disableMoveInputField.FieldType == typeof(bool))
                        _disableMoveInputField.SetValue(_uiPlayer, true);
                }

                if (!_gameInputDeactivated)
                    DeactivateGameInput();
            }
            catch (Exception e)
            {
                Logger.LogDebug("UI input hold warning: " + e.Message);
            }
        }

        /// <summary>
        /// Finds IngamePlayerSettings by name across all loaded assemblies, takes its static
        /// Instance (property, then field) and that object's playerInput. It prefers parameterless
        /// DeactivateInput and ActivateInput on the input object, falling back to Disable and
        /// Enable on its actions. It stores the target and the activate method and invokes
        /// deactivate only if input was active. _gameInputDeactivated then makes later calls
        /// no-ops.
        /// </summary>
        void DeactivateGameInput()
        {
            if (_gameInputDeactivated) return;

            try
            {
                Type settingsType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("IngamePlayerSettings", false))
                    .FirstOrDefault(t => t != null);

                if (settingsType == null)
                {
                    Logger.LogWarning("IngamePlayerSettings not found; movement fallback fields will be used.");
                    return;
                }

                object settings = settingsType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null)
                    ?? settingsType.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
                if (settings == null) return;

                object playerInput = settingsType.GetProperty("playerInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(settings)
                    ?? settingsType.GetField("playerInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(settings);
                if (playerInput == null) return;

                Type inputType = playerInput.GetType();
                PropertyInfo activeProperty = inputType.GetProperty("inputIsActive", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A missing or non-bool inputIsActive is treated as active, so deactivation still
                // runs.
                _gameInputWasActive = activeProperty == null || activeProperty.PropertyType != typeof(bool) || (bool)activeProperty.GetValue(playerInput);
                _deactivateGameInputMethod = inputType.GetMethod("DeactivateInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _activateGameInputMethod = inputType.GetMethod("ActivateInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _gameInputTarget = playerInput;

                if (_deactivateGameInputMethod == null || _activateGameInputMethod == null)
                {
                    object actions = inputType.GetProperty("actions", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(playerInput);
                    if (actions == null) return;
                    Type actionsType = actions.GetType();
                    _deactivateGameInputMethod = actionsType.GetMethod("Disable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _activateGameInputMethod = actionsType.GetMethod("Enable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    _gameInputTarget = actions;
                }

                // If input was already inactive, nothing is invoked and the flag stays false, so
                // KeepUiInputCaptured repeats this lookup on later calls.
                if (_deactivateGameInputMethod != null && _gameInputWasActive)
                {
                    _deactivateGameInputMethod.Invoke(_gameInputTarget, null);
                    _gameInputDeactivated = true;
                    Logger.LogDebug("Gameplay input disabled while LethalTubeTV UI is open.");
                }
            }
            catch (Exception e)
            {
                Logger.LogDebug("Gameplay input disable warning: " + e.Message);
            }
        }
    }
}
