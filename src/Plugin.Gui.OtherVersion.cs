/*
 * Draws the mod's immediate-mode GUI: a centred control window, a bottom status bar while work is
 * in progress, and a corner now-playing readout shown only near a device that is playing. All
 * textures are generated in code as rounded 9-slice images and turned into GUIStyles once, lazily,
 * from inside OnGUI. OnGUI runs once per GUI event: it handles the open key first, then draws the
 * window over a dimmed screen while it is shown. The window reads shared playback fields (title,
 * duration, elapsed time, queue) and writes back the URL, per-device volumes and button actions.
 * RestoreLookInput undoes the player input capture that KeepUiInputCaptured keeps in place while
 * the window is open, then clears every capture field.
 */
using System;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;
using Debug = UnityEngine.Debug;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Each saved value is written back only when its matching captured flag is set, so a field
        /// that was never recorded is not overwritten with a default. The look and move flags are
        /// set on the player through the reflected field handles.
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

                // Gameplay input is reactivated only if this UI deactivated it and it was active
                // before, so input that was already off stays off.
                if (_gameInputDeactivated && _gameInputWasActive && _activateGameInputMethod != null && _gameInputTarget != null)
                {
                    _activateGameInputMethod.Invoke(_gameInputTarget, null);
                    Logger.LogDebug("Gameplay input restored after closing LethalTubeTV UI.");
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level; the finally block below still resets
                // all state.
                Logger.LogDebug("UI input restore warning: " + ex.Message);
            }
            finally
            {
                // Every flag and cached reference is cleared whether or not the restore succeeded,
                // so a later close cannot write stale values into a player object captured
                // earlier. _gameInputWasActive goes back to true as its resting value.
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
        /// Builds a 1x1 solid-colour texture that GUI styles stretch to any size. HideAndDontSave
        /// keeps it out of the hierarchy and stops scene loads from unloading it.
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
        /// Builds a 64x64 rounded rectangle for 9-slice use. Each pixel centre is clamped into the
        /// rectangle inset by the radius, and its distance from that clamped point is 0 along the
        /// straight edges and grows only inside the corners. For radius 12, pixel (0,0) has centre
        /// (0.5,0.5) and clamps to (12,12), so the distance is about 16.3 and outerMask =
        /// clamp01(12.5 - 16.3) = 0, making it transparent. Pixel (32,0) clamps to (32.5,12), so
        /// the distance is 11.5 and the mask is 1, making it opaque.
        /// </summary>
        private Texture2D MakeRoundedTexture(Color fill, int radius, Color borderColor, int outline = 1)
        {
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[size * size];
            float outerRadius = Mathf.Max(1f, (float)radius);
            float borderThickness = Mathf.Max(0f, (float)outline);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    float clampedX = Mathf.Clamp(px, outerRadius, size - outerRadius);
                    float clampedY = Mathf.Clamp(py, outerRadius, size - outerRadius);
                    float dxOuter = px - clampedX;
                    float dyOuter = py - clampedY;
                    float outerDistance = Mathf.Sqrt(dxOuter * dxOuter + dyOuter * dyOuter);
                    // The +0.5 makes the edge fade over about one pixel, which gives an
                    // anti-aliased outline.
                    float outerMask = Mathf.Clamp01(outerRadius + 0.5f - outerDistance);

                    // The inner shape is inset by the border thickness and uses radius -
                    // thickness, with 0.5 as the floor. With outline 2 and radius 12, innerRadius
                    // is 10 and the clamp range is [12,52]. The edge pixel at x = 0.5 gets
                    // innerMask = clamp01(10.5 - 11.5) = 0, which is border colour, and x = 2.5
                    // gets 1, which is fill, so the border is two pixels wide. With outline 0 the
                    // mask is forced to 1, so borderColor is never shown.
                    float innerRadius = Mathf.Max(0.5f, outerRadius - borderThickness);
                    float innerClampedX = Mathf.Clamp(px, borderThickness + innerRadius, size - borderThickness - innerRadius);
                    float innerClampedY = Mathf.Clamp(py, borderThickness + innerRadius, size - borderThickness - innerRadius);
                    float dxInner = px - innerClampedX;
                    float dyInner = py - innerClampedY;
                    float innerDistance = Mathf.Sqrt(dxInner * dxInner + dyInner * dyInner);
                    float innerMask = borderThickness > 0f
                        ? Mathf.Clamp01(innerRadius + 0.5f - innerDistance)
                        : 1f;

                    Color c = Color.Lerp(borderColor, fill, innerMask);
                    // Alpha is multiplied rather than replaced, so a translucent fill or border
                    // keeps its own transparency inside the shape.
                    c.a *= outerMask;
                    pixels[y * size + x] = c;
                }
            }

            texture.SetPixels(pixels);
            // No mipmaps are generated, and makeNoLongerReadable drops the CPU copy; after this
            // the pixels cannot be read or changed.
            texture.Apply(false, true);
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }


        /// <summary>
        /// Builds the 32x32 round slider thumb, a teal ring around an ivory centre. The outer edge
        /// fades at radius 15 (16 - 1) and the inner edge at radius 12 (16 - 4). A pixel at
        /// distance 13.5 gets outerMask 1 and innerMask 0, so it is pure TealMain and lies in the
        /// ring.
        /// </summary>
        private Texture2D MakeVolumeThumbTexture()
        {
            const int size = 32;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[size * size];
            float center = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - center;
                    float dy = y + 0.5f - center;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    float outerMask = Mathf.Clamp01((size * 0.5f) - 1f - distance);
                    float innerMask = Mathf.Clamp01((size * 0.5f) - 4f - distance);

                    Color color = Color.Lerp(TealMain, IvoryField, innerMask);
                    color.a *= outerMask;
                    pixels[y * size + x] = color;
                }
            }

            texture.SetPixels(pixels);
            texture.Apply(false, true);
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        /// <summary>
        /// Draws the visible track and fill as plain boxes first, then a HorizontalSlider whose own
        /// track style has no background, so only its thumb shows on top. The value is clamped to
        /// 0..1 before drawing, so an out-of-range config value cannot overflow the fill. The
        /// slider result is returned and the caller compares it with the value it passed in.
        /// </summary>
        private float DrawVolumeSlider(Rect rect, float value)
        {
            float clamped = Mathf.Clamp01(value);
            // The track is inset 10 px on each side and is 8 px tall at 4 px down. Its width never
            // falls below 1 px.
            Rect track = new Rect(rect.x + 10f, rect.y + 4f, Mathf.Max(1f, rect.width - 20f), 8f);
            GUI.Box(track, GUIContent.none, _volumeTrackStyle);

            if (clamped > 0f)
            {
                // The fill is at least 8 px, so a tiny non-zero volume still shows a visible
                // rounded cap, and it is capped at the track width. On a 300 px track, 0.5 gives
                // 150 px and 0.01 gives 3 px, which is raised to 8.
                float fillWidth = Mathf.Min(track.width, Mathf.Max(8f, track.width * clamped));
                GUI.Box(new Rect(track.x, track.y, fillWidth, track.height), GUIContent.none, _volumeFillStyle);
            }

            return GUI.HorizontalSlider(rect, clamped, 0f, 1f, _sliderTrackStyle, _sliderThumbStyle);
        }

        /// <summary>
        /// Copies the basis style and sets the 9-slice border, so the corners keep their size while
        /// the middle stretches. Each caller here passes an edge a few pixels larger than the
        /// texture's radius (for example 22 for radius 19), so the whole curve stays in the
        /// unstretched part.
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
        /// Builds every texture and style once, using _panelStyle as the "already built" marker. It
        /// has to run inside OnGUI because it reads GUI.skin, which Unity allows only there, so
        /// each OnGUI draw path calls it before drawing.
        /// </summary>
        private void EnsureGuiStyles()
        {
            if (_panelStyle != null) return;

            _panelTexture = MakeRoundedTexture(IvoryPanel, 19, SoftBorder);
            _headerTexture = MakeRoundedTexture(IvoryHeader, 17, SoftBorder);
            _accentTexture = MakeTexture(TealMain);
            _mutedTexture = MakeRoundedTexture(new Color32(217, 210, 193, 255), 6, new Color32(217, 210, 193, 255), 0);
            _progressFillTexture = MakeRoundedTexture(TealMain, 6, TealMain, 0);
            _playingPanelTexture = MakeRoundedTexture(IvoryCard, 13, SoftBorder);
            _fieldTexture = MakeRoundedTexture(IvoryField, 12, SoftBorder);
            _fieldFocusTexture = MakeRoundedTexture(IvoryField, 12, TealMain, 2);
            _statusTexture = MakeRoundedTexture(new Color32(244, 234, 215, 255), 10, new Color32(230, 215, 189, 255));
            _buttonTexture = MakeRoundedTexture(TealMain, 12, TealMain);
            _buttonHoverTexture = MakeRoundedTexture(TealHover, 12, TealHover);
            _dangerTexture = MakeRoundedTexture(ClayDanger, 12, ClayDanger);
            _dangerHoverTexture = MakeRoundedTexture(ClayHover, 12, ClayHover);
            _playingTexture = MakeRoundedTexture(new Color32(218, 241, 231, 255), 10, new Color32(135, 195, 174, 255));
            _sliderThumbTexture = MakeVolumeThumbTexture();

            _panelStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _panelTexture, 22);
            _headerStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _headerTexture, 20);
            _summaryCardStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _playingPanelTexture, 16);
            _progressTrackStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _mutedTexture, 8);
            _progressFillStyle = CreateRoundedBackgroundStyle(GUI.skin.box, _progressFillTexture, 8);

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 22,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = BrownTitle }
            };

            _subtitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = BrownSubtle }
            };

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                normal = { textColor = BrownText }
            };

            _statusStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(12, 12, 7, 7),
                border = new RectOffset(14, 14, 14, 14),
                normal = { background = _statusTexture, textColor = BrownText }
            };


            _inputStyle = new GUIStyle(GUI.skin.textField)
            {
                fontSize = 14,
                padding = new RectOffset(12, 12, 7, 7),
                border = new RectOffset(15, 15, 15, 15),
                normal = { background = _fieldTexture, textColor = BrownText },
                focused = { background = _fieldFocusTexture, textColor = BrownText },
                hover = { background = _fieldTexture, textColor = BrownText },
                active = { background = _fieldFocusTexture, textColor = BrownText }
            };

            _buttonStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter,
                border = new RectOffset(15, 15, 15, 15),
                normal = { background = _buttonTexture, textColor = Color.white },
                hover = { background = _buttonHoverTexture, textColor = Color.white },
                active = { background = _buttonHoverTexture, textColor = Color.white },
                focused = { background = _buttonTexture, textColor = Color.white }
            };

            // Derived from _buttonStyle, so it inherits font, border and alignment and only swaps
            // the backgrounds. _buttonStyle must therefore be built first.
            _dangerButtonStyle = new GUIStyle(_buttonStyle)
            {
                normal = { background = _dangerTexture, textColor = Color.white },
                hover = { background = _dangerHoverTexture, textColor = Color.white },
                active = { background = _dangerHoverTexture, textColor = Color.white },
                focused = { background = _dangerTexture, textColor = Color.white }
            };

            // A smaller, word-wrapping variant of the danger button, built on _dangerButtonStyle.
            _smallDangerButtonStyle = new GUIStyle(_dangerButtonStyle)
            {
                fontSize = 11,
                wordWrap = true,
                alignment = TextAnchor.MiddleCenter
            };

            // Inherits the status texture and its 14 px border from _statusStyle. It changes only
            // the font size and padding.
            _queueItemStyle = new GUIStyle(_statusStyle)
            {
                fontSize = 12,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = true,
                padding = new RectOffset(12, 12, 8, 8)
            };

            // Swaps the queue item's background to the green "playing" texture and uses bold teal
            // text for the highlighted row.
            _playingQueueItemStyle = new GUIStyle(_queueItemStyle)
            {
                fontStyle = FontStyle.Bold,
                normal = { background = _playingTexture, textColor = new Color32(24, 111, 96, 255) }
            };

            // The volume track uses the muted texture with a 3 px vertical border so the 8 px-tall
            // box stretches cleanly.
            _volumeTrackStyle = new GUIStyle(GUIStyle.none)
            {
                border = new RectOffset(8, 8, 3, 3),
                normal = { background = _mutedTexture }
            };

            _volumeFillStyle = new GUIStyle(GUIStyle.none)
            {
                border = new RectOffset(4, 4, 3, 3),
                normal = { background = _progressFillTexture }
            };

            // The slider's own track is deliberately invisible; DrawVolumeSlider draws the visible
            // track and fill underneath it.
            _sliderTrackStyle = new GUIStyle(GUIStyle.none)
            {
                fixedHeight = 16f,
                border = new RectOffset(0, 0, 0, 0),
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                normal = { background = null }
            };

            // The thumb is a fixed 20x20 and uses the same texture in every state, so it looks the
            // same on hover and while dragging.
            _sliderThumbStyle = new GUIStyle(GUIStyle.none)
            {
                border = new RectOffset(0, 0, 0, 0),
                fixedWidth = 20f,
                fixedHeight = 20f,
                margin = new RectOffset(0, 0, 0, 0),
                padding = new RectOffset(0, 0, 0, 0),
                normal = { background = _sliderThumbTexture },
                hover = { background = _sliderThumbTexture },
                active = { background = _sliderThumbTexture },
                focused = { background = _sliderThumbTexture }
            };

            _nowPlayingStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperRight,
                wordWrap = true,
                padding = new RectOffset(0, 0, 0, 0),
                normal = { background = null, textColor = new Color(0.98f, 0.98f, 0.94f, 1f) }
            };

            // Same layout as the now-playing text, but in 80% black. DrawNowPlayingHud draws it 2
            // px down and right beneath the light text as a drop shadow.
            _nowPlayingShadowStyle = new GUIStyle(_nowPlayingStyle)
            {
                normal = { background = null, textColor = new Color(0f, 0f, 0f, 0.80f) }
            };
        }

        /// <summary>
        /// Unity calls this once per GUI event (layout, repaint, key and so on), so each block
        /// below may run several times per frame.
        /// </summary>
        private void OnGUI()
        {
            Event current = Event.current;
            // The open key is checked before anything is drawn so the keystroke can be consumed
            // here and never typed into the URL field. It is ignored while the local player is in
            // the terminal menu, so typing there is not intercepted.
            if (current != null && current.type == EventType.KeyDown && current.keyCode == _openKey.Value)
            {
                PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer == null || !localPlayer.inTerminalMenu)
                {
                    try
                    {
                        // Clears keyboard focus before toggling so a focused text field lets go of
                        // the keyboard. Any exception from this is ignored.
                        GUI.FocusControl(null);
                        GUIUtility.keyboardControl = 0;
                    }
                    catch
                    {
                    }

                    current.Use();
                    HandleOpenKey();
                }
            }

            if (_showWindow)
            {
                EnsureGuiStyles();

                // Focus is cleared on every event until a Repaint event has passed, and only then
                // is the flag dropped. This guarantees at least one drawn frame with no focused
                // control.
                if (_clearGuiFocusOnNextDraw)
                {
                    try
                    {
                        GUI.FocusControl(null);
                        GUIUtility.keyboardControl = 0;
                    }
                    catch
                    {
                    }

                    if (Event.current == null || Event.current.type == EventType.Repaint)
                    {
                        _clearGuiFocusOnNextDraw = false;
                    }
                }

                // Input capture is reasserted on every event while the window is open, and the
                // rect is recomputed so it follows resolution changes.
                KeepUiInputCaptured();
                _windowRect = GetCenteredWindowRect();
                Color oldColor = GUI.color;
                // The white texture is tinted to 42% black to dim the whole screen. The old
                // GUI.color is restored afterwards so the window itself is not tinted.
                GUI.color = new Color(0f, 0f, 0f, 0.42f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = oldColor;
                DrawWindow(811081);
            }

            // The busy status bar is drawn whether or not the window is open. It is up to 760 px
            // wide with 20 px margins, so on a 1920 px screen it starts at x = 580, 62 px above
            // the bottom.
            if (_busy)
            {
                EnsureGuiStyles();
                float w = Mathf.Min(Screen.width - 40f, 760f);
                GUI.Label(new Rect((Screen.width - w) * 0.5f, Screen.height - 62f, w, 40f), LocalizeStatus(_status), _statusStyle);
            }

            // The HUD shows only with the window closed, the setting on, some playback state
            // present, a non-blank title, and the player near a device that is actually playing.
            if (_showNowPlayingHud.Value && !_showWindow)
            {
                bool hasActivePlayback = _ownsPlayback || _mediaReady;
                if (hasActivePlayback && !string.IsNullOrWhiteSpace(_currentTitle) && IsNearActivePlaybackDevice())
                {
                    EnsureGuiStyles();
                    DrawNowPlayingHud();
                }
            }
        }

        /// <summary>
        /// Titles longer than 72 characters are cut to 69 plus "..." (72 in total). Elapsed time is
        /// clamped to the duration when a duration is known (over 0.1 s); otherwise only negative
        /// values are clamped and the total shows as --:--.
        /// </summary>
        private void DrawNowPlayingHud()
        {
            string title = (_currentTitle ?? string.Empty).Trim();
            if (title.Length > 72)
            {
                title = title.Substring(0, 69) + "...";
            }

            string state = _sharedPlaybackRunning ? L("▶ 현재 재생", "▶ NOW PLAYING") : L("⏸ 현재 영상", "⏸ PAUSED");
            double elapsed = GetSharedPlaybackTime();
            double currentDuration = GetCurrentMediaDuration();
            if (currentDuration > 0.1)
            {
                elapsed = Math.Max(0, Math.Min(elapsed, currentDuration));
            }
            else
            {
                elapsed = Math.Max(0, elapsed);
            }

            string progressText = currentDuration > 0.1
                ? FormatPlaybackTime(elapsed) + " / " + FormatPlaybackTime(currentDuration)
                : FormatPlaybackTime(elapsed) + " / --:--";
            // The HUD is anchored top-right, up to 460 px wide, 18 px from the right edge and 58
            // px from the top. The title sits 18 px below the state line.
            float width = Mathf.Min(460f, Screen.width - 36f);
            float x = Screen.width - width - 18f;
            float y = 58f;

            Rect stateRect = new Rect(x, y, width, 20f);
            Rect titleRect = new Rect(x, y + 18f, width, 34f);
            string stateText = state + "   " + progressText;

            Rect stateShadowRect = new Rect(stateRect.x + 2f, stateRect.y + 2f, stateRect.width, stateRect.height);
            Rect titleShadowRect = new Rect(titleRect.x + 2f, titleRect.y + 2f, titleRect.width, titleRect.height);

            // Each shadow is drawn before its text so the light text ends up on top.
            GUI.Label(stateShadowRect, stateText, _nowPlayingShadowStyle);
            GUI.Label(stateRect, stateText, _nowPlayingStyle);
            GUI.Label(titleShadowRect, title, _nowPlayingShadowStyle);
            GUI.Label(titleRect, title, _nowPlayingStyle);
        }

        /// <summary>
        /// NaN, infinite and negative inputs all become 0. Seconds are floored, so 3725.9 gives
        /// 1:02:05 and 65 gives 1:05. Minutes are zero-padded only when there is an hour part.
        /// </summary>
        private static string FormatPlaybackTime(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0d)
            {
                seconds = 0d;
            }

            long total = (long)Math.Floor(seconds);
            long hours = total / 3600;
            long minutes = (total % 3600) / 60;
            long secs = total % 60;
            if (hours > 0)
            {
                return string.Format("{0}:{1:00}:{2:00}", hours, minutes, secs);
            }
            return string.Format("{0}:{1:00}", minutes, secs);
        }

        /// <summary>
        /// Returns true at the first playing device within range. The TV is checked first, then
        /// synced boomboxes, then cruiser radios. Anything other than an active shared session, a
        /// missing local player, or an exception returns false.
        /// </summary>
        private bool IsNearActivePlaybackDevice()
        {
            if (!_sharedPlaybackRunning)
            {
                return false;
            }

            try
            {
                PlayerControllerB localPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localPlayer == null)
                {
                    return false;
                }

                Vector3 listener = localPlayer.transform.position;
                // The setting is floored at 2 units, so a zero or negative config value does not
                // hide the HUD everywhere.
                float maxDistance = Mathf.Max(2f, _nowPlayingHudDistance.Value);

                if (_tv != null && _tv.tvOn && _customPlayer != null && _customPlayer.isPlaying)
                {
                    // Distance is measured from the mod's own audio source when it exists,
                    // otherwise from the TV itself. The TV counts only while it is on and the
                    // custom player is playing.
                    Transform tvReference = _customAudio != null ? _customAudio.transform : _tv.transform;
                    if (Vector3.Distance(listener, tvReference.position) <= maxDistance)
                    {
                        return true;
                    }
                }

                foreach (SyncedAudioDevice syncedDevice in _boomboxSync.Values)
                {
                    // Entries whose owner is not a BoomboxItem are skipped by the failed cast. A
                    // boombox must be playing music and its custom audio must be playing to count.
                    BoomboxItem boombox = syncedDevice?.Owner as BoomboxItem;
                    if ((object)boombox == null || syncedDevice.CustomAudio == null || !boombox.isPlayingMusic || !syncedDevice.CustomAudio.isPlaying)
                    {
                        continue;
                    }

                    if (Vector3.Distance(listener, syncedDevice.CustomAudio.transform.position) <= maxDistance)
                    {
                        return true;
                    }
                }

                foreach (SyncedAudioDevice syncedDevice in _cruiserSync.Values)
                {
                    // Cruiser entries are filtered the same way, with the radio-on check taking
                    // the place of isPlayingMusic.
                    VehicleController vehicle = syncedDevice?.Owner as VehicleController;
                    if ((object)vehicle == null || syncedDevice.CustomAudio == null || !IsCruiserRadioOn(vehicle) || !syncedDevice.CustomAudio.isPlaying)
                    {
                        continue;
                    }

                    if (Vector3.Distance(listener, syncedDevice.CustomAudio.transform.position) <= maxDistance)
                    {
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.LogDebug("Now-playing HUD proximity check warning: " + exception.Message);
            }

            return false;
        }

        /// <summary>
        /// Ctrl or Cmd+V is handled by hand. It replaces the whole URL with the trimmed clipboard,
        /// clears the status, and asks for the field to be focused. The event is consumed only when
        /// the clipboard has text, so an empty paste falls through to the text field.
        /// </summary>
        private void DrawWindow(int id)
        {
            Event current = Event.current;
            if (current != null && current.type == EventType.KeyDown)
            {
                if (current.control || current.command)
                {
                    if (current.keyCode == KeyCode.V)
                    {
                        try
                        {
                            string clipboard = GUIUtility.systemCopyBuffer;
                            if (!string.IsNullOrWhiteSpace(clipboard))
                            {
                                _url = clipboard.Trim();
                                _status = string.Empty;
                                _focusUrlOnNextRepaint = true;
                                current.Use();
                            }
                        }
                        catch (Exception exception)
                        {
                            Logger.LogDebug("Clipboard paste warning: " + exception.Message);
                        }
                    }
                }
            }

            // Every position below is relative to _windowRect, with 22 px side padding. The header
            // is 69 px tall and has a 3 px accent line at 66 px.
            float x = _windowRect.x + 22f;
            float y = _windowRect.y;
            float innerWidth = _windowRect.width - 44f;

            GUI.Box(_windowRect, GUIContent.none, _panelStyle);
            GUI.Box(new Rect(_windowRect.x + 1f, y + 1f, _windowRect.width - 2f, 69f), GUIContent.none, _headerStyle);
            GUI.DrawTexture(new Rect(_windowRect.x, y + 66f, _windowRect.width, 3f), _accentTexture);

            GUI.Label(new Rect(x, y + 9f, innerWidth - 62f, 32f), "▶  LethalTubeTV", _titleStyle);
            GUI.Label(new Rect(x + 28f, y + 38f, innerWidth - 82f, 17f), L("함선 TV · 붐박스 · 크루저 라디오", "SHIP TV  •  BOOMBOX  •  CRUISER RADIO"), _subtitleStyle);

            // Returns straight after closing so no further controls are drawn or handled in this
            // event.
            if (GUI.Button(new Rect(_windowRect.xMax - 48f, y + 16f, 30f, 30f), "×", _dangerButtonStyle))
            {
                CloseWindow();
                return;
            }

            // Broader than the HUD's test: a pending URL or a busy state also counts as activity,
            // for choosing the title placeholder.
            bool hasActivePlayback = !string.IsNullOrWhiteSpace(_currentUrl) || _ownsPlayback || _mediaReady || _busy;

            GUI.Box(new Rect(x, y + 82f, innerWidth, 82f), GUIContent.none, _summaryCardStyle);
            GUI.Label(new Rect(x + 14f, y + 91f, innerWidth - 150f, 19f), _sharedPlaybackRunning ? L("● 재생 중", "● NOW PLAYING") : (_busy ? L("● 준비 중", "● PREPARING") : L("● 대기 중", "● STANDBY")), _subtitleStyle);

            // A _currentTitle that still holds the Korean loading placeholder is treated as not
            // loaded yet, so the placeholder is shown through L instead. Titles longer than 46
            // characters become 43 plus "...".
            string titleText = !hasActivePlayback
                ? L("YouTube 링크를 추가해 주세요", "Add a YouTube URL to begin")
                : (string.IsNullOrWhiteSpace(_currentTitle) || _currentTitle == "제목을 불러오는 중..."
                    ? L("제목을 불러오는 중...", "Loading title...")
                    : _currentTitle);
            if (titleText.Length > 46)
            {
                titleText = titleText.Substring(0, 43) + "...";
            }
            GUI.Label(new Rect(x + 14f, y + 110f, innerWidth - 28f, 25f), titleText, _labelStyle);

            double timerDuration = GetCurrentMediaDuration();
            double timerElapsed = GetSharedPlaybackTime();
            // Unlike the HUD, both halves show --:-- while the duration is unknown.
            string timerText = timerDuration > 0.1
                ? FormatPlaybackTime(timerElapsed) + " / " + FormatPlaybackTime(timerDuration)
                : "--:-- / --:--";

            GUI.Label(new Rect(x + innerWidth - 185f, y + 90f, 170f, 20f), timerText, _subtitleStyle);

            Rect progressTrackRect = new Rect(x + 14f, y + 147f, innerWidth - 28f, 7f);
            GUI.Box(progressTrackRect, GUIContent.none, _progressTrackStyle);
            if (timerDuration > 0.1)
            {
                // The ratio is clamped to [0,1], and a non-zero fill is at least 4 px wide. At 30
                // s of 120 s on a 500 px track, the fill is 125 px.
                float progress = (float)Math.Max(0d, Math.Min(1d, timerElapsed / timerDuration));
                if (progress > 0f)
                {
                    GUI.Box(new Rect(progressTrackRect.x, progressTrackRect.y, Mathf.Max(4f, progressTrackRect.width * progress), progressTrackRect.height), GUIContent.none, _progressFillStyle);
                }
            }

            GUI.Label(new Rect(x, y + 177f, innerWidth, 22f), L("YOUTUBE 링크", "YOUTUBE URL"), _labelStyle);
            // The name lets the focus request below target this field. Focus is moved only during
            // a Repaint, and the request flag is cleared then.
            GUI.SetNextControlName("LethalTubeUrl");
            _url = GUI.TextField(new Rect(x, y + 202f, innerWidth, 40f), _url ?? string.Empty, _inputStyle);
            if (_focusUrlOnNextRepaint)
            {
                if (Event.current == null || Event.current.type == EventType.Repaint)
                {
                    try { GUI.FocusControl("LethalTubeUrl"); } catch { }
                    _focusUrlOnNextRepaint = false;
                }
            }

            GUI.Label(new Rect(x, y + 251f, innerWidth, 34f), LocalizeStatus(_status), _statusStyle);

            // controlY is 290 + 122 = 412 for the button row, and the cruiser slider sits at 290 +
            // 87 = 377. Together with the 321 and 349 literals, this spaces the three slider rows
            // 28 px apart.
            const float volumeRowHeight = 20f;
            const float volumeSectionY = 290f;
            const float controlY = volumeSectionY + 122f;

            GUI.Label(new Rect(x, y + volumeSectionY, innerWidth, 20f), L("장치별 볼륨", "DEVICE VOLUME"), _subtitleStyle);

            // Volumes are read from config and clamped, and the label shows the rounded
            // percentage, so 0.456 shows as 46%. Slider width never drops below 20 px.
            float youtubeVolume = Mathf.Clamp01(_youtubeVolume.Value);
            float boomboxVolume = Mathf.Clamp01(_boomboxVolume.Value);
            float cruiserVolume = Mathf.Clamp01(_cruiserVolume.Value);
            const float volumeSliderLeft = 124f;
            float volumeSliderWidth = Mathf.Max(20f, innerWidth - volumeSliderLeft - 9f);

            GUI.Label(new Rect(x + 6f, y + 316f, 124f, volumeRowHeight), L("TV", "TV") + "  " + Mathf.RoundToInt(youtubeVolume * 100f) + "%", _labelStyle);
            float newYoutubeVolume = DrawVolumeSlider(new Rect(x + volumeSliderLeft, y + 321f, volumeSliderWidth, 16f), youtubeVolume);
            // Config is written only when the slider moved by more than 0.001, so it is not
            // assigned on every GUI event. The TV volume goes straight to _customAudio, while
            // boombox and cruiser volumes are pushed through ApplySyncedDeviceVolumes.
            if (Math.Abs(newYoutubeVolume - youtubeVolume) > 0.001f)
            {
                _youtubeVolume.Value = newYoutubeVolume;
                if (_customAudio != null) { _customAudio.volume = newYoutubeVolume; }
            }

            GUI.Label(new Rect(x + 6f, y + 344f, 124f, volumeRowHeight), L("붐박스", "BOOMBOX") + "  " + Mathf.RoundToInt(boomboxVolume * 100f) + "%", _labelStyle);
            float newBoomboxVolume = DrawVolumeSlider(new Rect(x + volumeSliderLeft, y + 349f, volumeSliderWidth, 16f), boomboxVolume);
            if (Math.Abs(newBoomboxVolume - boomboxVolume) > 0.001f)
            {
                _boomboxVolume.Value = newBoomboxVolume;
                ApplySyncedDeviceVolumes();
            }

            GUI.Label(new Rect(x + 6f, y + 372f, 124f, volumeRowHeight), L("크루저", "CRUISER") + "  " + Mathf.RoundToInt(cruiserVolume * 100f) + "%", _labelStyle);
            const float cruiserVolumeSliderY = volumeSectionY + 87f;
            float newCruiserVolume = DrawVolumeSlider(new Rect(x + volumeSliderLeft, y + cruiserVolumeSliderY, volumeSliderWidth, 16f), cruiserVolume);
            if (Math.Abs(newCruiserVolume - cruiserVolume) > 0.001f)
            {
                _cruiserVolume.Value = newCruiserVolume;
                ApplySyncedDeviceVolumes();
            }

            const float buttonSpacing = 8f;
            // The three buttons share the width equally after two 8 px gaps, so an innerWidth of
            // 556 gives 180 px each.
            float buttonWidth = (innerWidth - buttonSpacing * 2f) / 3f;
            float buttonRowY = y + controlY;

            if (GUI.Button(new Rect(x, buttonRowY, buttonWidth, 42f), L("＋  추가 / 재생", "+  ADD / PLAY"), _buttonStyle))
            {
                SubmitUrl(_url);
            }

            // NEXT is enabled only when idle with something queued. STOP is enabled when there is
            // anything to stop or clear. GUI.enabled is reset afterwards so later controls are not
            // greyed out.
            GUI.enabled = !_busy && _queue.Count > 0;
            if (GUI.Button(new Rect(x + buttonWidth + buttonSpacing, buttonRowY, buttonWidth, 42f), L("다음 곡", "NEXT TRACK"), _buttonStyle))
            {
                SkipToNext();
            }

            GUI.enabled = true;
            GUI.enabled = _queue.Count > 0 || _ownsPlayback || _mediaReady || _busy;
            if (GUI.Button(new Rect(x + (buttonWidth + buttonSpacing) * 2f, buttonRowY, buttonWidth, 42f), L("■  전체 종료", "■  STOP / CLEAR"), _dangerButtonStyle))
            {
                ClearQueueAndReturnToVanilla();
            }

            GUI.enabled = true;

            // The playlist toggle sits in the header. The queue panel is drawn last so it appears
            // on top of the main controls.
            if (GUI.Button(new Rect(_windowRect.xMax - 168f, y + 18f, 108f, 28f), _showQueuePanel ? L("목록 닫기", "CLOSE LIST") : L("재생 목록", "PLAYLIST"), _buttonStyle))
            {
                _showQueuePanel = !_showQueuePanel;
            }

            if (_showQueuePanel)
            {
                DrawQueuePanel();
            }

            // Escape and Enter are checked after the text field has drawn. Escape requests
            // quick-menu suppression for two frames before closing, since the same key press is
            // still live.
            Event keyboardEvent = Event.current;
            if (keyboardEvent != null && keyboardEvent.type == EventType.KeyDown)
            {
                if (keyboardEvent.keyCode == KeyCode.Escape)
                {
                    SuppressQuickMenuForFrames(2);
                    keyboardEvent.Use();
                    CloseWindow();
                    return;
                }
                // Enter submits the current URL, the same as the ADD / PLAY button.
                if (keyboardEvent.keyCode == KeyCode.Return || keyboardEvent.keyCode == KeyCode.KeypadEnter)
                {
                    keyboardEvent.Use();
                    SubmitUrl(_url);
                }
            }
        }

        /// <summary>
        /// The current entry is chosen in this order: a loading placeholder while busy with no
        /// title, then the title, then a generic "YouTube" when playback exists without a title,
        /// and finally "None".
        /// </summary>
        private string BuildPlaybackSummary()
        {
            string current;
            if (_busy && string.IsNullOrWhiteSpace(_currentTitle))
            {
                current = L("제목을 불러오는 중...", "Loading title...");
            }
            else if (!string.IsNullOrWhiteSpace(_currentTitle))
            {
                current = _currentTitle;
            }
            else if (_ownsPlayback || _mediaReady)
            {
                current = "YouTube";
            }
            else
            {
                current = L("없음", "None");
            }

            // The next entry always comes from _queue[0]: its title (or the loading placeholder)
            // and either a ready marker or its localized PreloadStatus.
            string next;
            if (_queue.Count > 0)
            {
                next = string.IsNullOrWhiteSpace(_queue[0].Title) ? L("제목을 불러오는 중...", "Loading title...") : _queue[0].Title;
            }
            else
            {
                next = L("없음", "None");
            }

            string nextState;
            if (_queue.Count > 0)
            {
                nextState = _queue[0].Ready ? L("준비 완료", "Ready") : LocalizeStatus(_queue[0].PreloadStatus);
            }
            else
            {
                nextState = string.Empty;
            }

            // An empty queue returns a fixed short form. Otherwise the text shows the queue count
            // and the next title with its state in brackets, for example 3 and "[Ready]" when the
            // first queued item is ready.
            if (_queue.Count <= 0)
            {
                return "현재 재생: " + current + "\n대기열: 0개 / 다음: 없음";
            }

            return string.Format("현재 재생: {0}\n대기열: {1}개 / 다음: {2} [{3}]", current, _queue.Count, next, nextState);
        }
    }
}
