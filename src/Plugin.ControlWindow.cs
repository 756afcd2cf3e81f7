/*
 * Lets the player open a control window near a TV, boombox or cruiser radio, blocks player input
 * while the window is open, resets synced audio devices, and builds the window's textures and
 * styles. HandleOpenKey toggles the window, and it opens only if TryFindNearbyControlDevice finds
 * a device within range. OpenWindow saves the cursor state and calls CaptureAndBlockLookInput,
 * which records the player's earlier input flags once, forces them on, and calls
 * DeactivateGameInput. KeepUiInputCaptured re-applies the block on each call, and CloseWindow
 * hands the saved values back through RestoreLookInput, which clears all capture state.
 * EnsureGuiStyles builds the textures and styles the first time it runs.
 */
using System;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalTubeTV;

public sealed partial class Plugin : MonoBehaviour
{
    /// <summary>
    /// Resets every boombox and cruiser entry: stops and mutes the custom source, drops its clip
    /// and clears Prepared and LoadedPath so later playback has to load media again. The game's own
    /// audio is resumed only when resumeVanilla is true and the device was already playing.
    /// </summary>
    private void RestoreAllSyncedDevices(bool resumeVanilla = true)
    {
        // Only the values of both maps are read, so boombox and cruiser entries go through the
        // same reset.
        foreach (SyncedAudioDevice item in _boomboxSync.Values.Concat(_cruiserSync.Values))
        {
            // Each device has its own try block, so an exception on one entry is swallowed and the
            // rest are still reset.
            try
            {
                if (item.CustomAudio != null)
                {
                    item.CustomAudio.Stop();
                    item.CustomAudio.clip = null;
                    item.CustomAudio.mute = true;
                }
                item.Prepared = false;
                item.LoadedPath = string.Empty;
                // vanillaWasOn holds whether the game's own audio was on. An owner that is neither a
                // boombox nor a vehicle keeps false, so its vanilla audio is never resumed.
                bool vanillaWasOn = false;
                if (item.Owner is BoomboxItem boomboxItem)
                {
                    vanillaWasOn = boomboxItem.isPlayingMusic;
                }
                else if (item.Owner is VehicleController vehicle)
                {
                    vanillaWasOn = IsCruiserRadioOn(vehicle);
                }
                // With resumeVanilla true and a boombox whose isPlayingMusic is false, this passes
                // false: the vanilla audio is restored but not resumed.
                RestoreDeviceVanillaAudio(item, resumeVanilla && vanillaWasOn);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The key toggles the window. Closing needs no nearby device, but opening requires one within
    /// range.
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
            // The window stays closed and the status text names the configured open key.
            _status = $"TV, 붐박스 또는 크루저 가까이 가서 {_openKey.Value}를 눌러줘.";
            return;
        }
        OpenWindow();
        Logger.LogInfo("Opened YouTube controls near: " + deviceLabel);
    }

    /// <summary>
    /// Picks the closest of the TV, any boombox and any vehicle within the interaction radius and
    /// returns a label for its kind. The strict &lt; test means that on equal distances the first
    /// one checked wins, in the order TV, boomboxes, vehicles.
    /// </summary>
    private bool TryFindNearbyControlDevice(out string deviceLabel)
    {
        deviceLabel = string.Empty;
        try
        {
            PlayerControllerB localPlayerController = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayerController == null)
            {
                return false;
            }
            Vector3 position = localPlayerController.transform.position;
            // The radius has a floor of 0.5, so a configured 0 still allows opening within half a
            // unit.
            float maxDistance = Mathf.Max(0.5f, _interactionDistance.Value);
            float closestDistance = float.MaxValue;
            string closestLabel = null;
            // The TV is cached in _tv and searched for again only when the field is null or the
            // object has been destroyed, because Unity's == treats destroyed objects as null.
            if (_tv == null)
            {
                _tv = FindTvIncludingInactive();
            }
            if (_tv != null)
            {
                float distance = Vector3.Distance(position, _tv.transform.position);
                if (distance <= maxDistance && distance < closestDistance)
                {
                    closestDistance = distance;
                    closestLabel = "TV";
                }
            }
            // FindObjectsOfType scans the scene on every open attempt, and it returns only active
            // objects.
            foreach (BoomboxItem boomboxItem in UnityEngine.Object.FindObjectsOfType<BoomboxItem>())
            {
                if (boomboxItem != null)
                {
                    float distance = Vector3.Distance(position, boomboxItem.transform.position);
                    if (distance <= maxDistance && distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestLabel = "붐박스";
                    }
                }
            }
            foreach (VehicleController vehicleController in UnityEngine.Object.FindObjectsOfType<VehicleController>())
            {
                if (vehicleController != null)
                {
                    // Vehicle distance is measured from the radio's audio source when there is
                    // one, otherwise from the vehicle's root transform.
                    Transform radioTransform = vehicleController.radioAudio != null ? vehicleController.radioAudio.transform : vehicleController.transform;
                    float distance = Vector3.Distance(position, radioTransform.position);
                    if (distance <= maxDistance && distance < closestDistance)
                    {
                        closestDistance = distance;
                        closestLabel = "크루저 라디오";
                    }
                }
            }
            // closestLabel stays null when no candidate was within range.
            if (closestLabel == null)
            {
                return false;
            }
            deviceLabel = closestLabel;
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogDebug("Nearby control device check warning: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The cursor state is saved before it is changed, so CloseWindow can put back exactly what was
    /// there. The window is centred again on every open.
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
        // The status is chosen by priority: a busy preparation first, then owned playback or ready
        // media, otherwise the prompt to paste a link. Both busy messages show the current queue
        // length.
        if (_busy)
        {
            _status = string.Format("현재 영상을 준비 중입니다. 새 링크는 대기열에 추가할 수 있습니다. (대기 {0}개)", _queue.Count);
        }
        else if (_ownsPlayback || _mediaReady)
        {
            _status = string.Format("현재 영상 재생 중. 새 링크는 다음 영상으로 대기열에 추가돼. (대기 {0}개)", _queue.Count);
        }
        else
        {
            _status = "YouTube 링크를 붙여넣고 재생 시작을 눌러줘.";
        }
    }

    private void CloseWindow()
    {
        _showWindow = false;
        _clearGuiFocusOnNextDraw = true;
        _focusUrlOnNextRepaint = false;
        try
        {
            // Clearing keyboardControl takes focus away from the text field, and a failure here is
            // ignored so input is still restored.
            GUIUtility.keyboardControl = 0;
        }
        catch
        {
        }
        // Input flags are restored before the cursor, both to the values saved in OpenWindow.
        RestoreLookInput();
        Cursor.lockState = _previousCursorLock;
        Cursor.visible = _previousCursorVisible;
    }

    /// <summary>
    /// The window is 720×476, shrunk to fit within the screen minus 20 px and centred, never closer
    /// than 10 px to the top-left. On 1920×1080 it sits at (600, 302). On 600×400 it is 580×380 at
    /// (10, 10).
    /// </summary>
    private Rect GetCenteredWindowRect()
    {
        float width = Mathf.Min(720f, Screen.width - 20);
        float height = Mathf.Min(476f, Screen.height - 20);
        return new Rect(Mathf.Max(10f, (Screen.width - width) * 0.5f), Mathf.Max(10f, (Screen.height - height) * 0.5f), width, height);
    }

    /// <summary>
    /// Records the previous chat-typing, look and move flags only when they are not already
    /// captured, so calling again before a restore cannot overwrite the originals with the forced
    /// values. The look and move fields are reached through reflection and written only when they
    /// exist and are bool.
    /// </summary>
    private void CaptureAndBlockLookInput()
    {
        try
        {
            PlayerControllerB localPlayerController = GameNetworkManager.Instance?.localPlayerController;
            if (localPlayerController == null)
            {
                return;
            }
            // The player is remembered so the restore writes back to the same controller even if
            // the local player reference changes.
            _uiPlayer = localPlayerController;
            if (!_capturedTypingChat)
            {
                _previousIsTypingChat = localPlayerController.isTypingChat;
                _capturedTypingChat = true;
            }
            localPlayerController.isTypingChat = true;
            if (_disableLookInputField == null)
            {
                _disableLookInputField = typeof(PlayerControllerB).GetField("disableLookInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (_disableLookInputField != null && _disableLookInputField.FieldType == typeof(bool))
            {
                if (!_capturedLookInput)
                {
                    _previousDisableLookInput = (bool)_disableLookInputField.GetValue(localPlayerController);
                    _capturedLookInput = true;
                }
                _disableLookInputField.SetValue(localPlayerController, true);
            }
            if (_disableMoveInputField == null)
            {
                _disableMoveInputField = typeof(PlayerControllerB).GetField("disableMoveInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            if (_disableMoveInputField != null && _disableMoveInputField.FieldType == typeof(bool))
            {
                if (!_capturedMoveInput)
                {
                    _previousDisableMoveInput = (bool)_disableMoveInputField.GetValue(localPlayerController);
                    _capturedMoveInput = true;
                }
                _disableMoveInputField.SetValue(localPlayerController, true);
            }
            DeactivateGameInput();
        }
        catch (Exception ex)
        {
            Logger.LogDebug("UI input capture warning: " + ex.Message);
        }
    }

    /// <summary>
    /// Re-forces the unlocked visible cursor and the input flags without recording previous values.
    /// That means a player adopted here, with no earlier CaptureAndBlockLookInput, has nothing
    /// captured, and RestoreLookInput will not reset those flags.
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
                    _disableLookInputField = typeof(PlayerControllerB).GetField("disableLookInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (_disableMoveInputField == null)
                {
                    _disableMoveInputField = typeof(PlayerControllerB).GetField("disableMoveInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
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
            // Retries deactivation while an earlier attempt has not succeeded, for example when
            // the settings instance or playerInput was still missing.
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
    /// Finds the IngamePlayerSettings type by name in any loaded assembly. It reads Instance
    /// (property, then field), then playerInput, and deactivates through DeactivateInput, or
    /// through actions.Disable as a fallback. Any early return leaves _gameInputDeactivated false,
    /// so KeepUiInputCaptured keeps retrying.
    /// </summary>
    private void DeactivateGameInput()
    {
        if (_gameInputDeactivated)
        {
            return;
        }
        try
        {
            Type settingsType = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("IngamePlayerSettings", throwOnError: false))
                .FirstOrDefault(t => t != null);
            if (settingsType == null)
            {
                Logger.LogWarning("IngamePlayerSettings not found; movement fallback fields will be used.");
                return;
            }
            object settings = settingsType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) ?? settingsType.GetField("Instance", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null);
            if (settings == null)
            {
                return;
            }
            object playerInput = settingsType.GetProperty("playerInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(settings) ?? settingsType.GetField("playerInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(settings);
            if (playerInput == null)
            {
                return;
            }
            Type playerInputType = playerInput.GetType();
            PropertyInfo property = playerInputType.GetProperty("inputIsActive", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Input counts as active unless an inputIsActive bool property reads false. If it
            // reads false, nothing is deactivated here and RestoreLookInput will not activate
            // anything either.
            _gameInputWasActive = property == null || property.PropertyType != typeof(bool) || (bool)property.GetValue(playerInput);
            _deactivateGameInputMethod = playerInputType.GetMethod("DeactivateInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            _activateGameInputMethod = playerInputType.GetMethod("ActivateInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            _gameInputTarget = playerInput;
            // If either method is missing, the pair and the target switch to the actions object's
            // Disable and Enable. If actions is null, the method returns without deactivating.
            if (_deactivateGameInputMethod == null || _activateGameInputMethod == null)
            {
                object actions = playerInputType.GetProperty("actions", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(playerInput);
                if (actions == null)
                {
                    return;
                }
                Type actionsType = actions.GetType();
                _deactivateGameInputMethod = actionsType.GetMethod("Disable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _activateGameInputMethod = actionsType.GetMethod("Enable", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                _gameInputTarget = actions;
            }
            // The flag is set only after a real Invoke, so the restore re-enables only input that
            // this code turned off.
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
    /// Writes the captured values back and re-activates game input only if it was deactivated here
    /// and had been active before. The finally block clears all capture state and cached targets
    /// even after an exception, so the next open captures fresh values. _gameInputWasActive goes
    /// back to its default of true.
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
    /// Builds a 1×1 solid-colour texture. HideAndDontSave keeps it out of the hierarchy and alive
    /// across scene loads, so it lasts until something destroys it.
    /// </summary>
    private Texture2D MakeTexture(Color color)
    {
        Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false);
        texture.SetPixel(0, 0, color);
        texture.Apply();
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    /// <summary>
    /// Draws a 64×64 rounded rectangle with anti-aliased edges for nine-slice backgrounds. Each
    /// pixel is sampled at its centre.
    /// </summary>
    private Texture2D MakeRoundedTexture(Color fill, int radius, Color borderColor, int outline = 1)
    {
        const int size = 64;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color[] pixels = new Color[size * size];
        float cornerRadius = Mathf.Max(1f, radius);
        float outlineWidth = Mathf.Max(0f, outline);
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float px = x + 0.5f;
                float py = y + 0.5f;
                // dx and dy are the offset of the pixel outside the rectangle inset by the
                // radius. Inside the straight middle band that offset is 0.
                float dx = px - Mathf.Clamp(px, cornerRadius, size - cornerRadius);
                float dy = py - Mathf.Clamp(py, cornerRadius, size - cornerRadius);
                // Alpha coverage: 1 within the radius and 0 beyond radius+0.5, with a one-pixel
                // fade for smoothing. Corner pixel (0,0) with radius 12 has offset (-11.5, -11.5),
                // distance about 16.3, so coverage is 0 and it is transparent.
                float coverage = Mathf.Clamp01(cornerRadius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy));
                // The inner fill shape is inset by the outline width, with radius minus outline as
                // its radius and a floor of 0.5.
                float innerRadius = Mathf.Max(0.5f, cornerRadius - outlineWidth);
                float innerDx = px - Mathf.Clamp(px, outlineWidth + innerRadius, size - outlineWidth - innerRadius);
                float innerDy = py - Mathf.Clamp(py, outlineWidth + innerRadius, size - outlineWidth - innerRadius);
                // fillBlend blends from border to fill. With outline 0 it is 1, so the result is pure
                // fill. For radius 12 and outline 1, edge pixel (32,0) has inner distance 11.5
                // against radius 11, so fillBlend is 0 and the pixel is border colour.
                float fillBlend = outlineWidth > 0f ? Mathf.Clamp01(innerRadius + 0.5f - Mathf.Sqrt(innerDx * innerDx + innerDy * innerDy)) : 1f;
                Color color = Color.Lerp(borderColor, fill, fillBlend);
                color.a *= coverage;
                pixels[y * size + x] = color;
            }
        }
        texture.SetPixels(pixels);
        // makeNoLongerReadable frees the CPU copy, so these pixels cannot be read or set again
        // afterwards.
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    /// <summary>
    /// Draws a 32×32 disc for the slider thumb. Alpha is full up to 14 px from the centre and fades
    /// out by 15 px. The colour is ivory up to 11 px and teal from 12 px outward, which leaves a
    /// teal ring about 3 px wide.
    /// </summary>
    private Texture2D MakeVolumeThumbTexture()
    {
        const int size = 32;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x + 0.5f - size / 2f;
                float dy = y + 0.5f - size / 2f;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                float coverage = Mathf.Clamp01(size / 2f - 1f - distance);
                float t = Mathf.Clamp01(size / 2f - 4f - distance);
                Color color = Color.Lerp(TealMain, IvoryField, t);
                color.a *= coverage;
                pixels[y * size + x] = color;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        texture.hideFlags = HideFlags.HideAndDontSave;
        return texture;
    }

    /// <summary>
    /// Draws a decorative track and fill, then lays an IMGUI slider with an invisible track style
    /// over the whole rect. The slider handles input and returns the new value in 0–1.
    /// </summary>
    private float DrawVolumeSlider(Rect rect, float value)
    {
        float clampedValue = Mathf.Clamp01(value);
        // The track is inset 10 px on each side and 4 px from the top, and is 8 px tall. Its width
        // is at least 1 so a narrow rect still draws.
        Rect track = new Rect(rect.x + 10f, rect.y + 4f, Mathf.Max(1f, rect.width - 20f), 8f);
        GUI.Box(track, GUIContent.none, _volumeTrackStyle);
        if (clampedValue > 0f)
        {
            // Any non-zero value shows at least 8 px of fill so its rounded ends stay visible,
            // capped at the track width. On a 200 px track, 0.02 would give 4 px but draws 8.
            float fillWidth = Mathf.Min(track.width, Mathf.Max(8f, track.width * clampedValue));
            GUI.Box(new Rect(track.x, track.y, fillWidth, track.height), GUIContent.none, _volumeFillStyle);
        }
        return GUI.HorizontalSlider(rect, clampedValue, 0f, 1f, _sliderTrackStyle, _sliderThumbStyle);
    }

    /// <summary>
    /// The equal border on all four sides makes nine-slice scaling keep the rounded corners
    /// unstretched at any size.
    /// </summary>
    private static GUIStyle CreateRoundedBackgroundStyle(GUIStyle basis, Texture2D texture, int edge)
    {
        return new GUIStyle(basis)
        {
            border = new RectOffset(edge, edge, edge, edge),
            normal = { background = texture }
        };
    }

    /// <summary>
    /// Builds all textures and styles the first time it runs, and returns at once when _panelStyle
    /// is set. It reads GUI.skin, which Unity only allows inside OnGUI, so it must be called from
    /// GUI drawing code.
    /// </summary>
    private void EnsureGuiStyles()
    {
        if (_panelStyle != null)
        {
            return;
        }
        _panelTexture = MakeRoundedTexture(IvoryPanel, 19, SoftBorder, 1);
        _headerTexture = MakeRoundedTexture(IvoryHeader, 17, SoftBorder, 1);
        _accentTexture = MakeTexture(TealMain);
        // Border colour equals fill and outline is 0, so this is a plain rounded block.
        _mutedTexture = MakeRoundedTexture(new Color32(217, 210, 193, byte.MaxValue), 6, new Color32(217, 210, 193, byte.MaxValue), 0);
        _progressFillTexture = MakeRoundedTexture(TealMain, 6, TealMain, 0);
        _playingPanelTexture = MakeRoundedTexture(IvoryCard, 13, SoftBorder, 1);
        _fieldTexture = MakeRoundedTexture(IvoryField, 12, SoftBorder, 1);
        // The focused field uses the same fill with a 2 px teal outline, so focus shows only as a
        // border change.
        _fieldFocusTexture = MakeRoundedTexture(IvoryField, 12, TealMain, 2);
        _statusTexture = MakeRoundedTexture(new Color32(244, 234, 215, byte.MaxValue), 10, new Color32(230, 215, 189, byte.MaxValue), 1);
        _buttonTexture = MakeRoundedTexture(TealMain, 12, TealMain, 1);
        _buttonHoverTexture = MakeRoundedTexture(TealHover, 12, TealHover, 1);
        _dangerTexture = MakeRoundedTexture(ClayDanger, 12, ClayDanger, 1);
        _dangerHoverTexture = MakeRoundedTexture(ClayHover, 12, ClayHover, 1);
        _playingTexture = MakeRoundedTexture(new Color32(218, 241, 231, byte.MaxValue), 10, new Color32(135, 195, 174, byte.MaxValue), 1);
        _sliderThumbTexture = MakeVolumeThumbTexture();
        // Each nine-slice border is a few pixels larger than the texture's corner radius, so the
        // whole curve stays inside the unscaled corners.
        _panelStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _panelTexture, 22);
        _headerStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _headerTexture, 20);
        _summaryCardStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _playingPanelTexture, 16);
        _progressTrackStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _mutedTexture, 8);
        _progressFillStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _progressFillTexture, 8);
        _titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 22,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft
        };
        _titleStyle.normal.textColor = BrownTitle;
        _subtitleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            alignment = TextAnchor.MiddleLeft
        };
        _subtitleStyle.normal.textColor = BrownSubtle;
        _labelStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13
        };
        _labelStyle.normal.textColor = BrownText;
        _statusStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            wordWrap = true,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(12, 12, 7, 7),
            border = new RectOffset(14, 14, 14, 14)
        };
        _statusStyle.normal.background = _statusTexture;
        _statusStyle.normal.textColor = BrownText;
        _inputStyle = new GUIStyle(GUI.skin.textField)
        {
            fontSize = 14,
            padding = new RectOffset(12, 12, 7, 7),
            border = new RectOffset(15, 15, 15, 15)
        };
        _inputStyle.normal.background = _fieldTexture;
        _inputStyle.normal.textColor = BrownText;
        _inputStyle.focused.background = _fieldFocusTexture;
        _inputStyle.focused.textColor = BrownText;
        _inputStyle.hover.background = _fieldTexture;
        _inputStyle.hover.textColor = BrownText;
        _inputStyle.active.background = _fieldFocusTexture;
        _inputStyle.active.textColor = BrownText;
        _buttonStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 14,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleCenter,
            border = new RectOffset(15, 15, 15, 15)
        };
        _buttonStyle.normal.background = _buttonTexture;
        _buttonStyle.normal.textColor = Color.white;
        _buttonStyle.hover.background = _buttonHoverTexture;
        _buttonStyle.hover.textColor = Color.white;
        _buttonStyle.active.background = _buttonHoverTexture;
        _buttonStyle.active.textColor = Color.white;
        _buttonStyle.focused.background = _buttonTexture;
        _buttonStyle.focused.textColor = Color.white;
        // The danger style copies the button style's size, font and border and replaces only
        // backgrounds and text colours.
        _dangerButtonStyle = new GUIStyle(_buttonStyle);
        _dangerButtonStyle.normal.background = _dangerTexture;
        _dangerButtonStyle.normal.textColor = Color.white;
        _dangerButtonStyle.hover.background = _dangerHoverTexture;
        _dangerButtonStyle.hover.textColor = Color.white;
        _dangerButtonStyle.active.background = _dangerHoverTexture;
        _dangerButtonStyle.active.textColor = Color.white;
        _dangerButtonStyle.focused.background = _dangerTexture;
        _dangerButtonStyle.focused.textColor = Color.white;
        _smallDangerButtonStyle = new GUIStyle(_dangerButtonStyle)
        {
            fontSize = 11,
            wordWrap = true,
            alignment = TextAnchor.MiddleCenter
        };
        // Queue items start from the status style, so they share its status texture and 14 px
        // border.
        _queueItemStyle = new GUIStyle(_statusStyle)
        {
            fontSize = 12,
            alignment = TextAnchor.MiddleLeft,
            wordWrap = true,
            padding = new RectOffset(12, 12, 8, 8)
        };
        _playingQueueItemStyle = new GUIStyle(_queueItemStyle)
        {
            fontStyle = FontStyle.Bold
        };
        _playingQueueItemStyle.normal.background = _playingTexture;
        _playingQueueItemStyle.normal.textColor = new Color32(24, 111, 96, byte.MaxValue);
        _volumeTrackStyle = new GUIStyle(GUIStyle.none)
        {
            border = new RectOffset(8, 8, 3, 3)
        };
        _volumeTrackStyle.normal.background = _mutedTexture;
        _volumeFillStyle = new GUIStyle(GUIStyle.none)
        {
            border = new RectOffset(4, 4, 3, 3)
        };
        _volumeFillStyle.normal.background = _progressFillTexture;
        // The slider track style has no background, so only the boxes drawn in DrawVolumeSlider
        // are seen. Its fixed height is 16 px.
        _sliderTrackStyle = new GUIStyle(GUIStyle.none)
        {
            fixedHeight = 16f,
            border = new RectOffset(0, 0, 0, 0),
            margin = new RectOffset(0, 0, 0, 0),
            padding = new RectOffset(0, 0, 0, 0)
        };
        _sliderTrackStyle.normal.background = null;
        // The thumb is fixed at 20×20 and shows the 32 px disc texture scaled down in every state.
        _sliderThumbStyle = new GUIStyle(GUIStyle.none)
        {
            border = new RectOffset(0, 0, 0, 0),
            fixedWidth = 20f,
            fixedHeight = 20f,
            margin = new RectOffset(0, 0, 0, 0),
            padding = new RectOffset(0, 0, 0, 0)
        };
        _sliderThumbStyle.normal.background = _sliderThumbTexture;
        _sliderThumbStyle.hover.background = _sliderThumbTexture;
        _sliderThumbStyle.active.background = _sliderThumbTexture;
        _sliderThumbStyle.focused.background = _sliderThumbTexture;
        _nowPlayingStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.UpperRight,
            wordWrap = true,
            padding = new RectOffset(0, 0, 0, 0)
        };
        _nowPlayingStyle.normal.background = null;
        _nowPlayingStyle.normal.textColor = new Color(0.98f, 0.98f, 0.94f, 1f);
        // The shadow variant copies the now-playing layout and changes only the text to 80 %
        // opaque black.
        _nowPlayingShadowStyle = new GUIStyle(_nowPlayingStyle);
        _nowPlayingShadowStyle.normal.background = null;
        _nowPlayingShadowStyle.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
    }
}
