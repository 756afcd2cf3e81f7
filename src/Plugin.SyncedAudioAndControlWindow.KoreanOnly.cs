/*
 * Reads a 16-bit PCM WAV that sits beside a video file on a worker thread and turns it into one
 * shared AudioClip. The clip is built inside an action queued on _mainThreadActions, and a load
 * token discards results from loads that a newer request has superseded. Helpers mute the
 * boombox's and cruiser's own audio sources while synced audio plays, and later restore the mute
 * and volume they saved. The control window opens only when a TV, boombox or cruiser radio is in
 * range. While it is open, the player's look, move and chat flags are held through reflection and
 * gameplay input is switched off, and closing the window restores what was captured. The IMGUI
 * styles are built once, on first use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Asks for the WAV beside mp4Path, with the same name and a .wav extension, so
        /// "C:\v\clip.mp4" maps to "C:\v\clip.wav". The method returns before the clip exists.
        /// _syncedAudioClip changes only when the queued completion runs later, so callers cannot
        /// read the new clip on return.
        /// </summary>
        private void BeginLoadSyncedAudioClip(string mp4Path)
        {
            if (string.IsNullOrWhiteSpace(mp4Path))
            {
                return;
            }

            // The clip is already built from this path. The comparison ignores case, so "A.MP4"
            // and "a.mp4" count as the same source and no reload happens.
            if (_syncedAudioClip != null &&
                string.Equals(_syncedAudioClipSourcePath, mp4Path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // A load for this same path is already running. A request for a different path does
            // not stop here; it starts a new load, and the token makes the older one drop its
            // result.
            if (_syncedAudioClipLoading &&
                string.Equals(_syncedAudioClipSourcePath, mp4Path, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string wavPath = Path.ChangeExtension(mp4Path, ".wav");
            // A missing WAV only logs a warning. The loading flag and the source path keep their
            // earlier values.
            if (!File.Exists(wavPath))
            {
                Logger.LogWarning("Synchronized-device WAV is missing: " + wavPath);
                return;
            }

            // Both fields are set before the worker starts, so an identical call made meanwhile
            // hits the duplicate check above.
            _syncedAudioClipLoading = true;
            _syncedAudioClipSourcePath = mp4Path;
            // Each load gets a fresh token. Example: clip1 takes token 1 and then clip2 takes
            // token 2. If clip1 finishes last, its completion sees 1 != 2 and discards its result.
            int token = ++_syncedAudioClipLoadToken;
            Logger.LogInfo("Loading synchronized-device WAV: " + wavPath);

            // Parsing runs on a thread-pool thread. Any exception becomes an error message, so the
            // completion below is queued on both success and failure.
            Task.Run(() =>
            {
                WavData wav = null;
                string error = null;
                try
                {
                    wav = ReadPcm16Wav(wavPath);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // Unity objects (AudioClip, AudioSource) are touched only in this queued action,
                // never on the worker thread.
                _mainThreadActions.Enqueue(() =>
                {
                    // A superseded load returns at once and does not clear
                    // _syncedAudioClipLoading, because that flag now belongs to the newer load.
                    if (token != _syncedAudioClipLoadToken)
                    {
                        return;
                    }

                    _syncedAudioClipLoading = false;
                    // On failure the source path is cleared, so a later call for the same mp4 is
                    // not treated as a duplicate and retries the load.
                    if (wav == null || wav.Samples == null || wav.Samples.Length == 0)
                    {
                        _syncedAudioClipSourcePath = string.Empty;
                        Logger.LogWarning("Failed to load synchronized-device WAV: " + (error ?? "unknown error"));
                        return;
                    }

                    try
                    {
                        // The old clip is detached from every source that still plays it before it
                        // is destroyed, so no AudioSource keeps a destroyed clip.
                        if (_syncedAudioClip != null)
                        {
                            if (_customAudio != null && _customAudio.clip == _syncedAudioClip)
                            {
                                _customAudio.Stop();
                                _customAudio.clip = null;
                            }

                            foreach (SyncedAudioDevice device in _boomboxSync.Values.Concat(_cruiserSync.Values))
                            {
                                if (device?.CustomAudio != null && device.CustomAudio.clip == _syncedAudioClip)
                                {
                                    device.CustomAudio.Stop();
                                    device.CustomAudio.clip = null;
                                    // Clearing Prepared makes the device go through its setup
                                    // again before it plays anything.
                                    device.Prepared = false;
                                }
                            }

                            Destroy(_syncedAudioClip);
                        }

                        // With stream false, the whole sample array lives in the clip. The length
                        // argument is frames, that is samples per channel. Example: 882000
                        // interleaved stereo samples at 44100 Hz give 441000 frames, or 10
                        // seconds.
                        _syncedAudioClip = AudioClip.Create(
                            "LethalTubeTV_SynchronizedAudio",
                            wav.FrameCount,
                            wav.Channels,
                            wav.SampleRate,
                            stream: false);
                        // A false result is thrown into the catch below, which only logs a
                        // warning.
                        if (!_syncedAudioClip.SetData(wav.Samples, 0))
                        {
                            throw new InvalidOperationException("AudioClip.SetData returned false.");
                        }

                        Logger.LogInfo($"Synchronized AudioClip ready. length={_syncedAudioClip.length:0.00}s, channels={wav.Channels}, frequency={wav.SampleRate}, samples={wav.Samples.Length}");
                        // The media is marked ready only if this instance owns playback and the
                        // clip belongs to the current track. A clip that finishes for another path
                        // is kept but does not change the status. The status text depends on
                        // whether the video player is prepared.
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

                        // Every custom source is reset after a new clip is made. The TV-side
                        // source is stopped and cleared. Each device with a CustomAudio loses
                        // Prepared and LoadedPath, so it picks up the new clip the next time it is
                        // prepared. Devices without a CustomAudio are skipped.
                        if (_customAudio != null)
                        {
                            _customAudio.Stop();
                            _customAudio.clip = null;
                        }
                        foreach (SyncedAudioDevice device in _boomboxSync.Values.Concat(_cruiserSync.Values))
                        {
                            if (device?.CustomAudio == null) continue;
                            device.Prepared = false;
                            device.LoadedPath = string.Empty;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("Failed to create synchronized AudioClip: " + ex.Message);
                    }
                });
            });
        }

        /// <summary>
        /// Parses a RIFF/WAVE file held in memory and returns interleaved samples as floats in [-1,
        /// 1). It accepts only format tag 1 (PCM) at 16 bits per sample and throws
        /// InvalidDataException for anything else. That exception is what BeginLoadSyncedAudioClip
        /// turns into its error message.
        /// </summary>
        private static WavData ReadPcm16Wav(string path)
        {
            string FourCC(byte[] bytes, int offset)
            {
                return Encoding.ASCII.GetString(bytes, offset, 4);
            }

            byte[] data = File.ReadAllBytes(path);
            // 44 bytes is the smallest canonical header: 12 bytes of RIFF header, a 24-byte fmt
            // chunk and an 8-byte data chunk header.
            if (data.Length < 44) throw new InvalidDataException("WAV file is too small.");
            if (FourCC(data, 0) != "RIFF" || FourCC(data, 8) != "WAVE") throw new InvalidDataException("Not a RIFF/WAVE file.");

            int channels = 0, sampleRate = 0, bits = 0, format = 0;
            int dataOffset = -1, dataSize = 0;
            // The chunk walk starts after "RIFF", the 4-byte size and "WAVE". Each chunk is a
            // 4-byte id, a 4-byte size and then the payload.
            int pos = 12;
            while (pos + 8 <= data.Length)
            {
                string id = FourCC(data, pos);
                int size = BitConverter.ToInt32(data, pos + 4);
                int payload = pos + 8;
                // A negative size, or one that runs past the buffer, stops the walk. The checks
                // after the loop then decide whether enough was found.
                if (size < 0 || payload + size > data.Length) break;
                // Offsets inside fmt are: 0 for the format tag, 2 for channels, 4 for the sample
                // rate and 14 for bits per sample. Bytes 8 to 13 are skipped. If several fmt
                // chunks come before data, the last one wins.
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(data, payload);
                    channels = BitConverter.ToInt16(data, payload + 2);
                    sampleRate = BitConverter.ToInt32(data, payload + 4);
                    bits = BitConverter.ToInt16(data, payload + 14);
                }
                else if (id == "data")
                {
                    // The walk stops at the first data chunk, so fmt must come before it. A fmt
                    // chunk placed after data is never read, format stays 0, and the PCM check
                    // throws.
                    dataOffset = payload;
                    dataSize = size;
                    break;
                }
                // Chunks are padded to an even length. A 7-byte chunk at pos advances 8 + 7 + 1 =
                // 16 bytes.
                pos = payload + size + (size & 1);
            }

            if (format != 1) throw new InvalidDataException("Only PCM WAV is supported. format=" + format);
            if (channels <= 0 || sampleRate <= 0) throw new InvalidDataException("Invalid WAV format.");
            if (bits != 16) throw new InvalidDataException("Only 16-bit PCM WAV is supported. bits=" + bits);
            if (dataOffset < 0 || dataSize <= 0) throw new InvalidDataException("WAV data chunk not found.");

            // Each 16-bit sample takes two bytes, and an odd trailing byte is dropped. Example:
            // dataSize 8 in stereo gives 4 samples, which is 2 frames.
            int sampleCount = dataSize / 2;
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                byte low = data[dataOffset + i * 2];
                byte high = data[dataOffset + i * 2 + 1];
                // Samples are little-endian signed values. Low 0x00 and high 0x80 give -32768,
                // which maps to -1.0. Low 0xFF and high 0x7F give 32767, which maps to about
                // 0.99997.
                short value = unchecked((short)(low | (high << 8)));
                samples[i] = value / 32768.0f;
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
        /// Mutes the device's own source and its aux source, if there is one. The previous mute and
        /// volume are saved only when nothing has been captured yet, so repeated calls never
        /// overwrite the original state with the muted one. Volume is saved but not changed here.
        /// Any exception is swallowed, so a failure can leave the device only partly muted.
        /// </summary>
        private void SuppressDeviceVanillaAudio(SyncedAudioDevice target)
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
            catch
            {
            }
        }

        /// <summary>
        /// Writes back each captured mute and volume. When resumeIfOn is set, the vanilla source is
        /// restarted only if it has a clip and is not already playing. The finally block clears
        /// both captured flags even after an exception, so the next suppress records fresh state.
        /// </summary>
        private void RestoreDeviceVanillaAudio(SyncedAudioDevice target, bool resumeIfOn)
        {
            if (target == null) return;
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
            catch
            {
            }
            finally
            {
                target.VanillaStateCaptured = false;
                target.AuxStateCaptured = false;
            }
        }

        /// <summary>
        /// Stops and mutes every device's custom source and marks the device unprepared with no
        /// loaded path. Unlike RestoreAllSyncedDevices, it leaves the vanilla audio muted. Each
        /// device has its own try, so one failing device, or a null entry, does not stop the rest.
        /// </summary>
        private void StopSyncedDevicesForTrackTransition()
        {
            foreach (SyncedAudioDevice device in _boomboxSync.Values.Concat(_cruiserSync.Values))
            {
                try
                {
                    if (device.CustomAudio != null)
                    {
                        device.CustomAudio.Stop();
                        device.CustomAudio.clip = null;
                        device.CustomAudio.mute = true;
                    }
                    device.Prepared = false;
                    device.LoadedPath = string.Empty;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Resets every device as StopSyncedDevicesForTrackTransition does, then restores its
        /// vanilla audio. Vanilla playback resumes only when resumeVanilla is set and the device's
        /// own player is still on: isPlayingMusic for a boombox, IsCruiserRadioOn for a cruiser.
        /// Any other owner type gets its mute and volume back without resuming.
        /// </summary>
        private void RestoreAllSyncedDevices(bool resumeVanilla = true)
        {
            foreach (SyncedAudioDevice device in _boomboxSync.Values.Concat(_cruiserSync.Values))
            {
                try
                {
                    if (device.CustomAudio != null)
                    {
                        device.CustomAudio.Stop();
                        device.CustomAudio.clip = null;
                        device.CustomAudio.mute = true;
                    }
                    device.Prepared = false;
                    device.LoadedPath = string.Empty;

                    bool stillPlaying = false;
                    if (device.Owner is BoomboxItem boombox)
                    {
                        stillPlaying = boombox.isPlayingMusic;
                    }
                    else if (device.Owner is VehicleController vehicle)
                    {
                        stillPlaying = IsCruiserRadioOn(vehicle);
                    }
                    RestoreDeviceVanillaAudio(device, resumeVanilla && stillPlaying);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Acts as a toggle. An open window closes regardless of distance. Opening needs a control
        /// device nearby; otherwise the status names the configured key.
        /// </summary>
        private void HandleOpenKey()
        {
            if (_showWindow)
            {
                CloseWindow();
                return;
            }

            if (!TryFindNearbyControlDevice(out string deviceLabel))
            {
                _status = $"TV, 붐박스 또는 크루저 가까이 가서 {_openKey.Value}를 눌러줘.";
                return;
            }

            OpenWindow();
            Logger.LogInfo("Opened YouTube controls near: " + deviceLabel);
        }

        /// <summary>
        /// Picks the closest of the TV, all boomboxes and all cruiser radios within the interaction
        /// distance, and returns its label. The distance is clamped to at least 0.5, so a
        /// configured 0.2 acts as 0.5. Because the comparison is strict, an earlier candidate wins
        /// a tie, so the TV beats a boombox at the same distance.
        /// </summary>
        private bool TryFindNearbyControlDevice(out string deviceLabel)
        {
            deviceLabel = string.Empty;

            try
            {
                PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer == null) return false;

                Vector3 playerPosition = localPlayer.transform.position;
                float maxDistance = Mathf.Max(0.5f, _interactionDistance.Value);
                float bestDistance = float.MaxValue;
                string bestLabel = null;

                // The TV reference is cached and searched for only while it is null.
                if (_tv == null) _tv = FindTvIncludingInactive();
                if (_tv != null)
                {
                    float distance = Vector3.Distance(playerPosition, _tv.transform.position);
                    if (distance <= maxDistance && distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestLabel = "TV";
                    }
                }

                // The scene is scanned again on every call. FindObjectsOfType without
                // includeInactive returns only active objects.
                BoomboxItem[] boomboxes = UnityEngine.Object.FindObjectsOfType<BoomboxItem>();
                for (int i = 0; i < boomboxes.Length; i++)
                {
                    BoomboxItem device = boomboxes[i];
                    if (device == null) continue;
                    float distance = Vector3.Distance(playerPosition, device.transform.position);
                    if (distance <= maxDistance && distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestLabel = "붐박스";
                    }
                }

                VehicleController[] vehicles = UnityEngine.Object.FindObjectsOfType<VehicleController>();
                for (int i = 0; i < vehicles.Length; i++)
                {
                    VehicleController vehicle = vehicles[i];
                    if (vehicle == null) continue;

                    // Cruiser distance is measured from the radio's audio source when it exists,
                    // and from the vehicle root otherwise.
                    Transform radioOrigin = vehicle.radioAudio != null
                        ? vehicle.radioAudio.transform
                        : vehicle.transform;

                    float distance = Vector3.Distance(playerPosition, radioOrigin.position);
                    if (distance <= maxDistance && distance < bestDistance)
                    {
                        bestDistance = distance;
                        bestLabel = "크루저 라디오";
                    }
                }

                if (bestLabel == null) return false;
                deviceLabel = bestLabel;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception is treated as "nothing nearby", so HandleOpenKey leaves the window
                // closed.
                Logger.LogDebug("Nearby control device check warning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The cursor state is saved before the cursor is unlocked, so CloseWindow can put it back.
        /// Saving after the unlock would record the unlocked state. The status message is chosen by
        /// priority: busy first, then playing or ready, then idle.
        /// </summary>
        private void OpenWindow()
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
            if (_busy)
            {
                _status = $"현재 영상을 준비 중입니다. 새 링크는 대기열에 추가할 수 있습니다. (대기 {_queue.Count}개)";
            }
            else if (_ownsPlayback || _mediaReady)
            {
                _status = $"현재 영상 재생 중. 새 링크는 다음 영상으로 대기열에 추가돼. (대기 {_queue.Count}개)";
            }
            else
            {
                _status = "YouTube 링크를 붙여넣고 재생 시작을 눌러줘.";
            }
        }

        /// <summary>
        /// Reverses OpenWindow. It drops keyboard focus from the text field, restores the captured
        /// player and game input, then restores the saved cursor lock and visibility.
        /// </summary>
        private void CloseWindow()
        {
            _showWindow = false;
            _clearGuiFocusOnNextDraw = true;
            _focusUrlOnNextRepaint = false;
            try { GUIUtility.keyboardControl = 0; } catch { }
            RestoreLookInput();
            Cursor.lockState = _previousCursorLock;
            Cursor.visible = _previousCursorVisible;
        }

        /// <summary>
        /// The window is capped at 720x420 and kept at least 10 px from each edge. Example: on
        /// 1920x1080 it sits at x=600, y=330. On a 700 px wide screen the width becomes 680 and x
        /// becomes 10.
        /// </summary>
        private Rect GetCenteredWindowRect()
        {
            float width = Mathf.Min(720.0f, Screen.width - 20.0f);
            float height = Mathf.Min(420.0f, Screen.height - 20.0f);
            float x = Mathf.Max(10.0f, (Screen.width - width) * 0.5f);
            float y = Mathf.Max(10.0f, (Screen.height - height) * 0.5f);
            return new Rect(x, y, width, height);
        }

        /// <summary>
        /// Saves isTypingChat, disableLookInput and disableMoveInput the first time only, using the
        /// captured flags, then sets all three to true. The two disable fields are found by
        /// reflection and cached. A field that is missing or not a bool is skipped and never
        /// restored. Gameplay input is turned off last.
        /// </summary>
        private void CaptureAndBlockLookInput()
        {
            try
            {
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                if (player == null)
                {
                    return;
                }

                _uiPlayer = player;
                if (!_capturedTypingChat)
                {
                    _previousIsTypingChat = player.isTypingChat;
                    _capturedTypingChat = true;
                }
                player.isTypingChat = true;

                if (_disableLookInputField == null)
                {
                    _disableLookInputField = typeof(PlayerControllerB).GetField(
                        "disableLookInput",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                }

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
                {
                    _disableMoveInputField = typeof(PlayerControllerB).GetField(
                        "disableMoveInput",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                }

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
            catch (Exception ex)
            {
                Logger.LogDebug("UI input capture warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-applies the unlocked cursor and the true flags on each call, in case something else
        /// has changed them. It does not save earlier values; those come only from
        /// CaptureAndBlockLookInput.
        /// </summary>
        private void KeepUiInputCaptured()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            try
            {
                if (_uiPlayer == null)
                {
                    _uiPlayer = GameNetworkManager.Instance?.localPlayerController;
                }

                if (_uiPlayer != null)
                {
                    _uiPlayer.isTypingChat = true;

                    if (_disableLookInputField == null)
                    {
                        _disableLookInputField = typeof(PlayerControllerB).GetField(
                            "disableLookInput",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    }
                    if (_disableMoveInputField == null)
                    {
                        _disableMoveInputField = typeof(PlayerControllerB).GetField(
                            "disableMoveInput",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    }

                    if (_disableLookInputField != null && _disableLookInputField.FieldType == typeof(bool))
                    {
                        _disableLookInputField.SetValue(_uiPlayer, true);
                    }
                    if (_disableMoveInputField != null && _disableMoveInputField.FieldType == typeof(bool))
                    {
                        _disableMoveInputField.SetValue(_uiPlayer, true);
                    }
                }

                // Tries again to turn off gameplay input when earlier attempts have not succeeded,
                // for example when the settings instance was not yet available.
                if (!_gameInputDeactivated)
                {
                    DeactivateGameInput();
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("UI input hold warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds a type named IngamePlayerSettings in any loaded assembly and reads its static
        /// Instance, trying a property first and then a field. It then reads playerInput the same
        /// way and looks for parameterless DeactivateInput and ActivateInput methods on it. Each
        /// failed lookup returns quietly, so the caller retries later.
        /// </summary>
        private void DeactivateGameInput()
        {
            if (_gameInputDeactivated)
            {
                return;
            }

            try
            {
                Type IngamePlayerSettingsType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("IngamePlayerSettings", false))
                    .FirstOrDefault(t => t != null);
                if (IngamePlayerSettingsType == null)
                {
                    Logger.LogWarning("IngamePlayerSettings not found; movement fallback fields will be used.");
                    return;
                }

                object settingsInstance = IngamePlayerSettingsType
                    .GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    ?.GetValue(null)
                    ?? IngamePlayerSettingsType
                    .GetField("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    ?.GetValue(null);
                if (settingsInstance == null)
                {
                    return;
                }

                var playerInput = IngamePlayerSettingsType
                    .GetProperty("playerInput", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(settingsInstance)
                    ?? IngamePlayerSettingsType
                    .GetField("playerInput", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                    ?.GetValue(settingsInstance);
                if (playerInput == null)
                {
                    return;
                }

                Type inputAssetType = playerInput.GetType();
                var activeProperty = inputAssetType.GetProperty(
                    "inputIsActive",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                // Input counts as active unless a bool inputIsActive property reads false. A
                // missing or non-bool property is taken as active.
                _gameInputWasActive =
                    activeProperty == null ||
                    activeProperty.PropertyType != typeof(bool) ||
                    (bool)activeProperty.GetValue(playerInput);

                _deactivateGameInputMethod = inputAssetType.GetMethod(
                    "DeactivateInput",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                _activateGameInputMethod = inputAssetType.GetMethod(
                    "ActivateInput",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                _gameInputTarget = playerInput;

                // After this fallback, the methods are Disable and Enable on the actions object,
                // and _gameInputTarget points at that object rather than at playerInput.
                if (_deactivateGameInputMethod == null || _activateGameInputMethod == null)
                {
                    // Compatibility fallback for variants that expose the action
                    // map directly on the input asset.
                    var actions = inputAssetType
                        .GetProperty("actions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
                        ?.GetValue(playerInput);
                    if (actions == null)
                    {
                        return;
                    }
                    Type actionsType = actions.GetType();
                    _deactivateGameInputMethod = actionsType.GetMethod(
                        "Disable",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        Type.EmptyTypes,
                        null);
                    _activateGameInputMethod = actionsType.GetMethod(
                        "Enable",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                        null,
                        Type.EmptyTypes,
                        null);
                    _gameInputTarget = actions;
                }

                // The deactivated flag is set only after a successful invoke. If no method was
                // found, or input was already inactive, the flag stays false and
                // KeepUiInputCaptured repeats the whole reflection lookup on later calls.
                if (_deactivateGameInputMethod != null && _gameInputWasActive)
                {
                    _deactivateGameInputMethod.Invoke(_gameInputTarget, null);
                    _gameInputDeactivated = true;
                    Logger.LogDebug("Gameplay input disabled while LethalTubeTV UI is open.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("Gameplay input disable warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes back only the values that were captured. Gameplay input is re-enabled only if
        /// this code turned it off and it was active before. The finally block resets every
        /// captured flag, the player, the method targets and the was-active default, even after an
        /// exception, so the next OpenWindow starts clean. The cached FieldInfo objects are kept.
        /// </summary>
        private void RestoreLookInput()
        {
            try
            {
                if (_capturedLookInput && _uiPlayer != null && _disableLookInputField != null)
                {
                    _disableLookInputField.SetValue(_uiPlayer, _previousDisableLookInput);
                }
                if (_capturedMoveInput && _uiPlayer != null && _disableMoveInputField != null)
                {
                    _disableMoveInputField.SetValue(_uiPlayer, _previousDisableMoveInput);
                }
                if (_capturedTypingChat && _uiPlayer != null)
                {
                    _uiPlayer.isTypingChat = _previousIsTypingChat;
                }
                if (_gameInputDeactivated && _gameInputWasActive && _activateGameInputMethod != null && _gameInputTarget != null)
                {
                    _activateGameInputMethod.Invoke(_gameInputTarget, null);
                    Logger.LogDebug("Gameplay input restored after closing LethalTubeTV UI.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebug("UI input restore warning: " + ex.Message);
            }
            finally
            {
                _capturedLookInput = false;
                _capturedMoveInput = false;
                _capturedTypingChat = false;
                _uiPlayer = null;
                _gameInputTarget = null;
                _deactivateGameInputMethod = null;
                _activateGameInputMethod = null;
                _gameInputDeactivated = false;
                _gameInputWasActive = true;
            }
        }

        /// <summary>
        /// Builds a 1x1 solid-colour texture to use as a style background. HideAndDontSave keeps it
        /// out of the hierarchy and out of saved scenes.
        /// </summary>
        private Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        /// <summary>
        /// Builds every style once, guarded by _panelStyle. It reads GUI.skin, which Unity allows
        /// only during OnGUI, so the first call must come from GUI drawing code.
        /// </summary>
        private void EnsureGuiStyles()
        {
            if (_panelStyle != null)
            {
                return;
            }

            _panelTexture = MakeTexture(new Color(0.055f, 0.065f, 0.085f, 0.97f));
            _headerTexture = MakeTexture(new Color(0.09f, 0.12f, 0.17f, 1.00f));
            _fieldTexture = MakeTexture(new Color(0.025f, 0.030f, 0.045f, 0.98f));
            _statusTexture = MakeTexture(new Color(0.075f, 0.090f, 0.120f, 1.00f));
            _buttonTexture = MakeTexture(new Color(0.16f, 0.23f, 0.33f, 1.00f));
            _buttonHoverTexture = MakeTexture(new Color(0.21f, 0.32f, 0.47f, 1.00f));
            _dangerTexture = MakeTexture(new Color(0.35f, 0.13f, 0.14f, 1.00f));
            _dangerHoverTexture = MakeTexture(new Color(0.48f, 0.17f, 0.18f, 1.00f));

            _panelStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = _panelTexture },
                border = new RectOffset(0, 0, 0, 0)
            };

            _headerStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = _headerTexture },
                border = new RectOffset(0, 0, 0, 0)
            };

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.92f, 0.96f, 1.00f) }
            };

            _subtitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(0.58f, 0.70f, 0.83f) }
            };

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                normal = { textColor = new Color(0.84f, 0.88f, 0.93f) }
            };

            _statusStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(12, 12, 7, 7),
                normal = { background = _statusTexture, textColor = new Color(0.76f, 0.87f, 0.98f) }
            };

            _inputStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 14,
                padding = new RectOffset(10, 10, 7, 7),
                normal = { background = _fieldTexture, textColor = Color.white },
                focused = { background = _fieldTexture, textColor = Color.white }
            };

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                normal = { background = _buttonTexture, textColor = Color.white },
                hover = { background = _buttonHoverTexture, textColor = Color.white },
                active = { background = _buttonHoverTexture, textColor = Color.white }
            };

            // The copy constructor takes _buttonStyle's font settings and replaces only the
            // backgrounds. Later edits to _buttonStyle do not reach these copies.
            _dangerButtonStyle = new GUIStyle(_buttonStyle)
            {
                normal = { background = _dangerTexture, textColor = Color.white },
                hover = { background = _dangerHoverTexture, textColor = Color.white },
                active = { background = _dangerHoverTexture, textColor = Color.white }
            };

            _smallDangerButtonStyle = new GUIStyle(_dangerButtonStyle)
            {
                fontSize = 11,
                wordWrap = true,
                alignment = TextAnchor.MiddleCenter
            };

            _queueItemStyle = new GUIStyle(_statusStyle)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                padding = new RectOffset(12, 12, 8, 8)
            };

            // Copies the queue item style and changes only the weight, background and text colour
            // for the entry that is playing.
            _playingQueueItemStyle = new GUIStyle(_queueItemStyle)
            {
                fontStyle = FontStyle.Bold,
                normal = { background = _playingTexture, textColor = new Color(0.88f, 1.00f, 0.91f, 1.00f) }
            };

            // Inside the game window, draw without a fixed background.  A second
            // dark-offset label below provides contrast against bright video
            // frames while no heavy panel blocks the picture.
            _nowPlayingStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperRight,
                wordWrap = true,
                padding = new RectOffset(0, 0, 0, 0),
                normal = { background = null, textColor = new Color(0.92f, 0.96f, 1.00f, 1.00f) }
            };

            // Uses the same layout as _nowPlayingStyle with translucent black text, so the offset
            // copy lines up exactly with the bright label.
            _nowPlayingShadowStyle = new GUIStyle(_nowPlayingStyle)
            {
                normal = { background = null, textColor = new Color(0f, 0f, 0f, 0.78f) }
            };
        }
    }
}
