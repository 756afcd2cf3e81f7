/*
 * Draws the mod's IMGUI overlay and manages playlist edits made from it. OnGUI runs once per IMGUI
 * event and does four things in turn: it handles the open key, draws the centered control window
 * over a dimmed screen, shows a busy status strip, and shows a now-playing HUD only when the local
 * player is near a TV, boombox or cruiser radio that is playing. The window and its side playlist
 * panel read the shared playback state (_queue, _history, _currentUrl, _currentTitle, _busy,
 * _mediaReady, _ownsPlayback) and the volume config entries. Each playlist edit (shuffle, replay,
 * remove) first tries a network request. When that call returns false, the edit runs locally and
 * an authoritative snapshot is broadcast.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Unity calls this several times per frame, once for each IMGUI event (layout, input,
        /// repaint). The open-key check therefore comes first, so the key is consumed before any
        /// window control can see it.
        /// </summary>
        private void OnGUI()
        {
            Event currentEvent = Event.current;
            // The key only counts on KeyDown, and it is ignored while the local player is in the
            // terminal menu, so typing there never toggles the overlay.
            if (currentEvent != null && currentEvent.type == EventType.KeyDown && currentEvent.keyCode == _openKey.Value)
            {
                PlayerControllerB localTerminalPlayer = GameNetworkManager.Instance?.localPlayerController;
                if (localTerminalPlayer == null || !localTerminalPlayer.inTerminalMenu)
                {
                    // Keyboard focus is cleared so a focused text field does not also take the
                    // key. Any failure here is ignored so the toggle still happens.
                    try
                    {
                        GUI.FocusControl(null);
                        GUIUtility.keyboardControl = 0;
                    }
                    catch { }

                    // Marking the event used makes later controls in this same pass see it as
                    // consumed.
                    currentEvent.Use();
                    HandleOpenKey();
                }
            }

            if (_showWindow)
            {
                EnsureGuiStyles();
                if (_clearGuiFocusOnNextDraw)
                {
                    try
                    {
                        GUI.FocusControl(null);
                        GUIUtility.keyboardControl = 0;
                    }
                    catch { }

                    // The request to clear focus stays set through layout and input events. It is
                    // dropped only once a Repaint pass has run with focus cleared.
                    if (Event.current == null || Event.current.type == EventType.Repaint)
                    {
                        _clearGuiFocusOnNextDraw = false;
                    }
                }

                // Input capture and window position are refreshed on every pass, so the window
                // stays centered if the screen size changes.
                KeepUiInputCaptured();
                _windowRect = GetCenteredWindowRect();

                Color previousGuiColor = GUI.color;
                // Before the window is drawn, the whole screen is covered by a black texture at
                // 42% opacity. The previous GUI color is restored afterwards so later drawing is
                // not tinted.
                GUI.color = new Color(0f, 0f, 0f, 0.42f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = previousGuiColor;
                DrawWindow(811081);
            }

            // The busy strip is drawn whether or not the window is open, so download progress
            // stays visible. On a 1920-wide screen the width caps at 760 and the strip starts at x
            // = 580, 62 px above the bottom.
            if (_busy)
            {
                EnsureGuiStyles();
                float width = Mathf.Min(Screen.width - 40f, 760f);
                GUI.Label(new Rect((Screen.width - width) * 0.5f, Screen.height - 62f, width, 40f), LocalizeStatus(_status), _statusStyle);
            }

            // The HUD needs all of these at once: the setting is on, the window is closed,
            // playback is owned or media is ready, a title exists, and a playing device is within
            // range.
            if (_showNowPlayingHud.Value && !_showWindow && (_ownsPlayback || _mediaReady) && !string.IsNullOrWhiteSpace(_currentTitle) && IsNearActivePlaybackDevice())
            {
                EnsureGuiStyles();
                DrawNowPlayingHud();
            }
        }

        private void DrawNowPlayingHud()
        {
            string title = _currentTitle?.Trim() ?? string.Empty;
            // A title longer than 72 characters keeps its first 69 characters plus "...", so the
            // result is exactly 72.
            if (title.Length > 72)
            {
                title = title.Substring(0, 69) + "...";
            }

            string state = _sharedPlaybackRunning ? L("▶ 현재 재생", "▶ NOW PLAYING") : L("⏸ 현재 영상", "⏸ PAUSED");
            double current = GetSharedPlaybackTime();
            double duration = GetCurrentMediaDuration();
            // When the duration is known (over 0.1 s), the current time is clamped into [0,
            // duration], so 125.4 with a 120 duration shows as 2:00. Otherwise the time is only
            // kept from going negative.
            current = duration > 0.1 ? Math.Max(0, Math.Min(current, duration)) : Math.Max(0, current);
            string timeText = duration > 0.1
                ? $"{FormatPlaybackTime(current)} / {FormatPlaybackTime(duration)}"
                : $"{FormatPlaybackTime(current)} / --:--";

            // The HUD is up to 460 px wide, sits 18 px from the right edge and 58 px from the top.
            // On a 1920-wide screen it starts at x = 1442.
            float width = Mathf.Min(460f, Screen.width - 36f);
            float x = Screen.width - width - 18f;
            float y = 58f;
            Rect topRect = new Rect(x, y, width, 20f);
            Rect titleRect = new Rect(x, y + 18f, width, 34f);
            string topText = state + "   " + timeText;

            // Shadow copies are drawn first, offset 2 px down and right, so the main text lands on
            // top of them.
            Rect topShadowRect = new Rect(topRect.x + 2f, topRect.y + 2f, topRect.width, topRect.height);
            Rect titleShadowRect = new Rect(titleRect.x + 2f, titleRect.y + 2f, titleRect.width, titleRect.height);
            GUI.Label(topShadowRect, topText, _nowPlayingShadowStyle);
            GUI.Label(topRect, topText, _nowPlayingStyle);
            GUI.Label(titleShadowRect, title, _nowPlayingShadowStyle);
            GUI.Label(titleRect, title, _nowPlayingStyle);
        }

        private static string FormatPlaybackTime(double seconds)
        {
            // NaN, infinity and negative inputs all become 0. This keeps the long math below from
            // producing nonsense.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
            {
                seconds = 0;
            }

            // The value is floored to whole seconds, and hours appear only when nonzero. For
            // example, 3725.9 gives 1:02:05 and 65 gives 1:05.
            long total = (long)Math.Floor(seconds);
            long hours = total / 3600;
            long minutes = (total % 3600) / 60;
            long secs = total % 60;
            return hours > 0 ? $"{hours}:{minutes:00}:{secs:00}" : $"{minutes}:{secs:00}";
        }

        private bool IsNearActivePlaybackDevice()
        {
            // The HUD is never shown unless shared playback is running, whatever devices are
            // nearby.
            if (!_sharedPlaybackRunning)
            {
                return false;
            }

            try
            {
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                if (player == null)
                {
                    return false;
                }

                Vector3 playerPosition = player.transform.position;
                // The configured range has a floor of 2 units, so a zero or negative setting still
                // allows a small radius.
                float distance = Mathf.Max(2f, _nowPlayingHudDistance.Value);

                if (_tv != null && _tv.tvOn && _customPlayer != null && _customPlayer.isPlaying)
                {
                    // TV distance is measured from the custom audio source when one exists, and
                    // from the TV object otherwise.
                    Transform tvOutput = _customAudio != null ? _customAudio.transform : _tv.transform;
                    if (Vector3.Distance(playerPosition, tvOutput.position) <= distance)
                    {
                        return true;
                    }
                }

                // A boombox counts only if its owner is a BoomboxItem, it has a custom audio
                // source, and both the item's music flag and the audio source report playing. The
                // first device in range ends the search.
                foreach (SyncedAudioDevice device in _boomboxSync.Values)
                {
                    BoomboxItem box = device?.Owner as BoomboxItem;
                    if (box == null || device.CustomAudio == null || !box.isPlayingMusic || !device.CustomAudio.isPlaying)
                    {
                        continue;
                    }

                    if (Vector3.Distance(playerPosition, device.CustomAudio.transform.position) <= distance)
                    {
                        return true;
                    }
                }

                foreach (SyncedAudioDevice device in _cruiserSync.Values)
                {
                    VehicleController cruiser = device?.Owner as VehicleController;
                    // Cruisers follow the same rule, except the vehicle's radio must be on instead
                    // of a music flag.
                    if (cruiser == null || device.CustomAudio == null || !IsCruiserRadioOn(cruiser) || !device.CustomAudio.isPlaying)
                    {
                        continue;
                    }

                    if (Vector3.Distance(playerPosition, device.CustomAudio.transform.position) <= distance)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception during the check is logged at debug level, and the player is
                // treated as not near any device.
                Logger.LogDebug("Now-playing HUD proximity check warning: " + ex.Message);
            }

            return false;
        }

        private void DrawWindow(int id)
        {
            Event currentEvent = Event.current;
            // Ctrl or Cmd+V replaces the whole URL with the trimmed clipboard instead of inserting
            // at the cursor. The event is used only when the clipboard has text, so an empty
            // clipboard falls through to the text field.
            if (currentEvent != null && currentEvent.type == EventType.KeyDown && (currentEvent.control || currentEvent.command) && currentEvent.keyCode == KeyCode.V)
            {
                try
                {
                    string clipboard = GUIUtility.systemCopyBuffer;
                    if (!string.IsNullOrWhiteSpace(clipboard))
                    {
                        _url = clipboard.Trim();
                        _status = string.Empty;
                        // The field is refocused on the next repaint, so typing can continue after
                        // the replaced text.
                        _focusUrlOnNextRepaint = true;
                        currentEvent.Use();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogDebug("Clipboard paste warning: " + ex.Message);
                }
            }
            // Every control is placed relative to the window rect, with 22 px side margins on each
            // side.
            float x = _windowRect.x + 22f;
            float y = _windowRect.y;
            float contentWidth = _windowRect.width - 44f;

            GUI.Box(_windowRect, GUIContent.none, _panelStyle);
            GUI.Box(new Rect(_windowRect.x + 1f, y + 1f, _windowRect.width - 2f, 69f), GUIContent.none, _headerStyle);
            GUI.DrawTexture(new Rect(_windowRect.x, y + 66f, _windowRect.width, 3f), _accentTexture);
            GUI.Label(new Rect(x, y + 9f, contentWidth - 62f, 32f), "▶  LethalTubeTV", _titleStyle);
            GUI.Label(new Rect(x + 28f, y + 38f, contentWidth - 82f, 17f), L("함선 TV · 붐박스 · 크루저 라디오", "SHIP TV  •  BOOMBOX  •  CRUISER RADIO"), _subtitleStyle);
            // After closing, the method returns at once so no further controls are drawn or
            // handled in this pass.
            if (GUI.Button(new Rect(_windowRect.xMax - 48f, y + 16f, 30f, 30f), "×", _dangerButtonStyle))
            {
                CloseWindow();
                return;
            }

            // A video counts as active if any of these is set: a current URL, owned playback,
            // ready media, or a busy download. This decides whether a title or a prompt is shown.
            bool hasActiveVideo = !string.IsNullOrWhiteSpace(_currentUrl) || _ownsPlayback || _mediaReady || _busy;
            GUI.Box(new Rect(x, y + 82f, contentWidth, 82f), GUIContent.none, _summaryCardStyle);
            Rect stateBadgeRect = new Rect(x + 14f, y + 91f, contentWidth - 150f, 19f);
            string stateBadge;
            // The badge prefers "playing" over "preparing", and "preparing" over "standby".
            if (_sharedPlaybackRunning)
            {
                stateBadge = L("● 재생 중", "● NOW PLAYING");
            }
            else if (_busy)
            {
                stateBadge = L("● 준비 중", "● PREPARING");
            }
            else
            {
                stateBadge = L("● 대기 중", "● STANDBY");
            }
            GUI.Label(stateBadgeRect, stateBadge, _subtitleStyle);

            string displayTitle;
            if (hasActiveVideo)
            {
                // A blank title and the stored placeholder text both show the localized loading
                // label.
                displayTitle = string.IsNullOrWhiteSpace(_currentTitle) || _currentTitle == "제목을 불러오는 중..."
                    ? L("제목을 불러오는 중...", "Loading title...")
                    : _currentTitle;
            }
            else
            {
                displayTitle = L("YouTube 링크를 추가해 주세요", "Add a YouTube URL to begin");
            }

            if (displayTitle.Length > 46)
            {
                // Titles are cut to 43 characters plus "..." so they fit the summary card.
                displayTitle = displayTitle.Substring(0, 43) + "...";
            }

            GUI.Label(new Rect(x + 14f, y + 110f, contentWidth - 28f, 25f), displayTitle, _labelStyle);

            double progressDuration = GetCurrentMediaDuration();
            double progressCurrent = GetSharedPlaybackTime();
            string timeText = progressDuration > 0.1
                ? $"{FormatPlaybackTime(progressCurrent)} / {FormatPlaybackTime(progressDuration)}"
                : "--:-- / --:--";
            GUI.Label(new Rect(x + contentWidth - 185f, y + 90f, 170f, 20f), timeText, _subtitleStyle);

            GUI.Box(new Rect(x + 14f, y + 147f, contentWidth - 28f, 7f), GUIContent.none, _progressTrackStyle);
            if (progressDuration > 0.1)
            {
                // The fill ratio is clamped to 0–1 and the bar is at least 4 px wide. For example,
                // at 30 s of 120 s with a 500 px content width, the fill is 472 × 0.25 = 118 px.
                float progress = (float)Math.Max(0.0, Math.Min(1.0, progressCurrent / progressDuration));
                if (progress > 0f)
                {
                    GUI.Box(new Rect(x + 14f, y + 147f, Mathf.Max(4f, (contentWidth - 28f) * progress), 7f), GUIContent.none, _progressFillStyle);
                }
            }

            GUI.Label(new Rect(x, y + 177f, contentWidth, 22f), L("YOUTUBE 링크", "YOUTUBE URL"), _labelStyle);
            // The control name lets the FocusControl call below target this field.
            GUI.SetNextControlName("LethalTubeUrl");
            _url = GUI.TextField(new Rect(x, y + 202f, contentWidth, 40f), _url ?? string.Empty, _inputStyle);

            if (_focusUrlOnNextRepaint)
            {
                // Focus is applied only during Repaint, and the flag is cleared then, matching how
                // the focus-clear flag above is handled.
                if (Event.current == null || Event.current.type == EventType.Repaint)
                {
                    try
                    {
                        GUI.FocusControl("LethalTubeUrl");
                    }
                    catch { }
                    _focusUrlOnNextRepaint = false;
                }
            }

            GUI.Label(new Rect(x, y + 251f, contentWidth, 34f), LocalizeStatus(_status), _statusStyle);

            GUI.Label(new Rect(x, y + 290f, contentWidth, 20f), L("장치별 볼륨", "DEVICE VOLUME"), _subtitleStyle);
            // Sliders show the config values clamped to 0–1.
            float youtubeVol = Mathf.Clamp01(_youtubeVolume.Value);
            float boomboxVol = Mathf.Clamp01(_boomboxVolume.Value);
            float cruiserVol = Mathf.Clamp01(_cruiserVolume.Value);
            float sliderLeft = x + 124f;
            float sliderWidth = Mathf.Max(20f, contentWidth - 124f - 9f);

            GUI.Label(new Rect(x + 6f, y + 316f, 124f, 20f), L("TV", "TV") + "  " + Mathf.RoundToInt(youtubeVol * 100f) + "%", _labelStyle);
            float nextYouTubeVol = DrawVolumeSlider(new Rect(sliderLeft, y + 321f, sliderWidth, 16f), youtubeVol);
            // A change is stored only when the slider moves more than 0.001, so the config is not
            // rewritten on every pass. TV volume goes straight to the TV audio source, while
            // boombox and cruiser volumes are pushed out through ApplySyncedDeviceVolumes.
            if (Math.Abs(nextYouTubeVol - youtubeVol) > 0.001f)
            {
                _youtubeVolume.Value = nextYouTubeVol;
                if (_customAudio != null)
                {
                    _customAudio.volume = nextYouTubeVol;
                }
            }

            GUI.Label(new Rect(x + 6f, y + 344f, 124f, 20f), L("붐박스", "BOOMBOX") + "  " + Mathf.RoundToInt(boomboxVol * 100f) + "%", _labelStyle);
            float nextBoomboxVol = DrawVolumeSlider(new Rect(sliderLeft, y + 349f, sliderWidth, 16f), boomboxVol);
            if (Math.Abs(nextBoomboxVol - boomboxVol) > 0.001f)
            {
                _boomboxVolume.Value = nextBoomboxVol;
                ApplySyncedDeviceVolumes();
            }

            GUI.Label(new Rect(x + 6f, y + 372f, 124f, 20f), L("크루저", "CRUISER") + "  " + Mathf.RoundToInt(cruiserVol * 100f) + "%", _labelStyle);
            float nextCruiserVol = DrawVolumeSlider(new Rect(sliderLeft, y + 377f, sliderWidth, 16f), cruiserVol);
            if (Math.Abs(nextCruiserVol - cruiserVol) > 0.001f)
            {
                _cruiserVolume.Value = nextCruiserVol;
                ApplySyncedDeviceVolumes();
            }

            float gap = 8f;
            // The three action buttons share the width minus two 8 px gaps. With a 500 px content
            // width, each is 161.3 px.
            float actionButtonWidth = (contentWidth - gap * 2f) / 3f;
            float actionButtonY = y + 412f;
            if (GUI.Button(new Rect(x, actionButtonY, actionButtonWidth, 42f), L("＋  추가 / 재생", "+  ADD / PLAY"), _buttonStyle))
            {
                SubmitUrl(_url);
            }

            // GUI.enabled disables the next button. "Next" is disabled while busy or when the
            // queue is empty.
            GUI.enabled = !_busy && _queue.Count > 0;
            if (GUI.Button(new Rect(x + actionButtonWidth + gap, actionButtonY, actionButtonWidth, 42f), L("다음 곡", "NEXT TRACK"), _buttonStyle))
            {
                SkipToNext();
            }

            GUI.enabled = true;
            // "Stop / clear" stays enabled while anything is queued, owned, ready or downloading.
            GUI.enabled = _queue.Count > 0 || _ownsPlayback || _mediaReady || _busy;
            if (GUI.Button(new Rect(x + (actionButtonWidth + gap) * 2f, actionButtonY, actionButtonWidth, 42f), L("■  전체 종료", "■  STOP / CLEAR"), _dangerButtonStyle))
            {
                ClearQueueAndReturnToVanilla();
            }

            GUI.enabled = true;

            // The header button toggles the side playlist panel. The panel is drawn every pass
            // while the toggle is on.
            if (GUI.Button(new Rect(_windowRect.xMax - 168f, y + 18f, 108f, 28f), _showQueuePanel ? L("목록 닫기", "CLOSE LIST") : L("재생 목록", "PLAYLIST"), _buttonStyle))
            {
                _showQueuePanel = !_showQueuePanel;
            }

            if (_showQueuePanel)
            {
                DrawQueuePanel();
            }

            Event keyEvent = Event.current;
            // Escape and Enter are handled after all controls are drawn. Escape is consumed and
            // the quick menu is suppressed for two frames before the window closes. Enter submits
            // the URL, just like the add button.
            if (keyEvent != null && keyEvent.type == EventType.KeyDown)
            {
                if (keyEvent.keyCode == KeyCode.Escape)
                {
                    SuppressQuickMenuForFrames(2);
                    keyEvent.Use();
                    CloseWindow();
                    return;
                }
                if (keyEvent.keyCode == KeyCode.Return || keyEvent.keyCode == KeyCode.KeypadEnter)
                {
                    keyEvent.Use();
                    SubmitUrl(_url);
                }
            }
        }

        /// <summary>
        /// The summary text uses fixed Korean labels no matter which language L picks; only the
        /// title and status parts go through localization.
        /// </summary>
        private string BuildPlaybackSummary()
        {
            string nowTitle;
            // When there is no title: a busy download shows the loading text, no playback at all
            // shows "None", and otherwise the generic "YouTube" is used.
            if (_busy && string.IsNullOrWhiteSpace(_currentTitle))
            {
                nowTitle = L("제목을 불러오는 중...", "Loading title...");
            }
            else if (string.IsNullOrWhiteSpace(_currentTitle))
            {
                nowTitle = !_ownsPlayback && !_mediaReady ? L("없음", "None") : "YouTube";
            }
            else
            {
                nowTitle = _currentTitle;
            }

            string nextTitle;
            if (_queue.Count <= 0)
            {
                nextTitle = L("없음", "None");
            }
            else
            {
                // The "next" entry is always the head of the queue. Its state is "Ready" or its
                // localized preload status, giving for example "대기열: 3개 / 다음: Y [Ready]".
                nextTitle = string.IsNullOrWhiteSpace(_queue[0].Title) ? L("제목을 불러오는 중...", "Loading title...") : _queue[0].Title;
            }

            string nextState;
            if (_queue.Count <= 0)
            {
                nextState = string.Empty;
            }
            else
            {
                nextState = _queue[0].Ready ? L("준비 완료", "Ready") : LocalizeStatus(_queue[0].PreloadStatus);
            }

            if (_queue.Count <= 0)
            {
                return "현재 재생: " + nowTitle + "\n대기열: 0개 / 다음: 없음";
            }

            return string.Format("현재 재생: {0}\n대기열: {1}개 / 다음: {2} [{3}]", nowTitle, _queue.Count, nextTitle, nextState);
        }

        private void DrawQueuePanel()
        {
            // The panel sits 12 px to the right of the main window and is up to 430 px wide. If
            // less than 270 px of screen remains, it is not drawn at all. For example, a window
            // ending at x = 900 on a 1280 screen gives a 358 px panel.
            float panelX = _windowRect.xMax + 12f;
            float panelWidth = Screen.width - panelX - 10f;
            float existingPanelWidth = Mathf.Min(430f, panelWidth);
            if (existingPanelWidth < 270f)
            {
                return;
            }

            Rect panelRect = new Rect(panelX, _windowRect.y, existingPanelWidth, _windowRect.height);
            GUI.Box(panelRect, GUIContent.none, _panelStyle);
            bool hasCurrentForQueueView = !string.IsNullOrWhiteSpace(_currentUrl) || _ownsPlayback || _mediaReady || _busy;
            // Played rows leave out removed entries and any entry whose URL is the current one, so
            // the playing track is not listed twice. The total counts one extra row for the
            // current track.
            List<QueuedVideo> playedForQueueView = _history.Where(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal)).ToList();
            int visibleTotalCount = (hasCurrentForQueueView ? 1 : 0) + playedForQueueView.Count + _queue.Count;
            GUI.Label(new Rect(panelRect.x + 18f, panelRect.y + 16f, panelRect.width - 150f, 26f), L("재생 목록", "PLAYLIST") + string.Format("  ·  {0}", visibleTotalCount), _titleStyle);

            // Shuffle is enabled only with at least two queued or restorable played items and
            // when neither the wait-for-ready id nor the skip id is set (a negative value means
            // unset).
            GUI.enabled = _queue.Count + playedForQueueView.Count > 1 && _waitingForNextReadyId < 0 && _skipWhenReadyId < 0;
            if (GUI.Button(new Rect(panelRect.xMax - 118f, panelRect.y + 12f, 100f, 32f), L("셔플", "SHUFFLE"), _buttonStyle))
            {
                RequestShuffleQueue();
            }
            GUI.enabled = true;

            if (visibleTotalCount <= 0)
            {
                GUI.Label(new Rect(panelRect.x + 18f, panelRect.y + 60f, panelRect.width - 36f, 58f), L("재생 목록이 비어 있습니다.", "Your playlist is empty."), _statusStyle);
                return;
            }

            Rect scrollRect = new Rect(panelRect.x + 14f, panelRect.y + 54f, panelRect.width - 28f, panelRect.height - 70f);
            float rowHeight = 64f;
            float rowGap = 8f;
            float contentWidth = scrollRect.width - 18f;
            // Each row takes 64 px plus an 8 px gap. The scroll content is at least as tall as the
            // viewport, so 10 rows need 720 px.
            float contentHeight = Mathf.Max(scrollRect.height, visibleTotalCount * (rowHeight + rowGap));
            float rowActionButtonWidth = 52f;
            float rowActionButtonGap = 6f;
            // Clicked ids are only recorded while rows are drawn. The requests run after
            // EndScrollView, so _queue and _history are not changed while they are being iterated,
            // and the scroll view calls stay paired.
            int removeQueueId = -1;
            int removeHistoryId = -1;
            int replayHistoryId = -1;
            _queueScroll = GUI.BeginScrollView(scrollRect, _queueScroll, new Rect(0f, 0f, contentWidth, contentHeight));

            int drawIndex = 0;

            // The current-track row has no buttons and always comes first, at index 0.
            if (hasCurrentForQueueView)
            {
                string currentTitle = string.IsNullOrWhiteSpace(_currentTitle) ? L("제목을 불러오는 중...", "Loading title...") : _currentTitle;
                float rowY = drawIndex * (rowHeight + rowGap);
                drawIndex++;
                GUI.Label(new Rect(0f, rowY, contentWidth, rowHeight), "▶  " + L("재생 중", "NOW PLAYING") + "\n    " + currentTitle, _playingQueueItemStyle);
            }

            foreach (QueuedVideo played in playedForQueueView)
            {
                float rowY = drawIndex * (rowHeight + rowGap);
                drawIndex++;
                string playedTitle = string.IsNullOrWhiteSpace(played.Title) ? "YouTube" : played.Title;
                // Played rows reserve room for two 52 px buttons with two 6 px gaps (116 px
                // total); queued rows reserve one button. Labels never shrink below 120 px.
                float rowActionButtonsWidth = rowActionButtonWidth * 2f + rowActionButtonGap * 2f;
                float rowLabelWidth = Mathf.Max(120f, contentWidth - rowActionButtonsWidth);
                GUI.Label(new Rect(0f, rowY, rowLabelWidth, rowHeight), "✓  " + playedTitle + "\n    [" + L("재생 완료", "PLAYED") + "]", _queueItemStyle);
                if (GUI.Button(new Rect(rowLabelWidth + rowActionButtonGap, rowY + 8f, rowActionButtonWidth, rowHeight - 16f), L("재생", "PLAY"), _buttonStyle))
                {
                    replayHistoryId = played.Id;
                }
                if (GUI.Button(new Rect(rowLabelWidth + rowActionButtonGap * 2f + rowActionButtonWidth, rowY + 8f, rowActionButtonWidth, rowHeight - 16f), L("삭제", "DEL"), _smallDangerButtonStyle))
                {
                    removeHistoryId = played.Id;
                }
            }

            for (int i = 0; i < _queue.Count; i++)
            {
                QueuedVideo item = _queue[i];
                float rowY = drawIndex * (rowHeight + rowGap);
                drawIndex++;
                string title = string.IsNullOrWhiteSpace(item.Title) ? L("제목을 불러오는 중...", "Loading title...") : item.Title;
                string state = item.Ready ? L("준비 완료", "Ready") : LocalizeStatus(item.PreloadStatus);
                float rowLabelWidth = Mathf.Max(120f, contentWidth - rowActionButtonWidth - rowActionButtonGap);
                // Queued items are numbered from 1 in queue order, followed by either "Ready" or
                // their preload status.
                GUI.Label(new Rect(0f, rowY, rowLabelWidth, rowHeight), string.Format("{0}.  {1}\n    [{2}]", i + 1, title, LocalizeStatus(state)), _queueItemStyle);

                if (GUI.Button(new Rect(rowLabelWidth + rowActionButtonGap, rowY + 8f, rowActionButtonWidth, rowHeight - 16f), L("삭제", "DEL"), _smallDangerButtonStyle))
                {
                    removeQueueId = item.Id;
                }
            }

            GUI.EndScrollView();
            if (removeQueueId >= 0)
            {
                RequestRemoveQueuedVideo(removeQueueId);
            }
            if (removeHistoryId >= 0)
            {
                RequestRemoveHistoryVideo(removeHistoryId);
            }
            if (replayHistoryId >= 0)
            {
                RequestReplayHistoryVideo(replayHistoryId);
            }
        }

        private void RequestShuffleQueue()
        {
            // When the network request is sent, only a status message is set here; the shuffle
            // itself is left to the receiver.
            if (TrySendNetworkShuffleRequest())
            {
                _status = "방장에게 전체 재생목록 셔플을 요청했습니다.";
                return;
            }

            // Played items that can be restored count toward the minimum of two, so a single
            // queued item plus one played item can still be shuffled.
            int restoredPlayedCount = _history.Count(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal));
            if (_queue.Count + restoredPlayedCount < 2)
            {
                _status = "셔플할 곡이 2개 이상 필요합니다.";
                return;
            }

            ShuffleQueueLocal();
            BroadcastAuthoritativeSnapshot();
        }

        private void ShuffleQueueLocal()
        {
            // The same filter as the playlist view picks the history entries to move back into the
            // queue, so the current track stays in history.
            List<QueuedVideo> restoredPlayedItems = _history
                .Where(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal))
                .ToList();
            foreach (QueuedVideo played in restoredPlayedItems)
            {
                _history.Remove(played);
                played.Removed = false;
                // An item whose cached file is still on disk comes back as ready. Otherwise its
                // cache path and flags are reset, so the preloader downloads it again.
                if (!string.IsNullOrWhiteSpace(played.CachedPath) && File.Exists(played.CachedPath))
                {
                    played.Ready = true;
                    played.PreloadStarted = true;
                    played.PreloadStatus = "준비 완료";
                    played.PreloadError = string.Empty;
                }
                else
                {
                    played.CachedPath = string.Empty;
                    played.Ready = false;
                    played.PreloadStarted = false;
                    played.PreloadStatus = "미리 받기 대기";
                    played.PreloadError = string.Empty;
                }
                _queue.Add(played);
            }

            // With fewer than two items there is nothing to reorder, but the preloader is still
            // kicked for any restored item.
            if (_queue.Count < 2)
            {
                TryStartNextPreload();
                return;
            }

            // This is a Fisher–Yates shuffle. Unity's integer Random.Range excludes its maximum,
            // so i + 1 is needed to include index i in the pick.
            for (int i = _queue.Count - 1; i > 0; i--)
            {
                int pick = UnityEngine.Random.Range(0, i + 1);
                QueuedVideo tmp = _queue[i];
                _queue[i] = _queue[pick];
                _queue[pick] = tmp;
            }

            // Pending wait and skip ids are cleared because they referred to the old order before
            // preloading restarts.
            _waitingForNextReadyId = -1;
            _skipWhenReadyId = -1;
            TryStartNextPreload();
            _status = restoredPlayedItems.Count > 0
                ? string.Format("재생 완료 {0}곡을 다시 포함해서 총 {1}곡을 섞었습니다.", restoredPlayedItems.Count, _queue.Count)
                : string.Format("다음 {0}곡의 순서를 섞었습니다.", _queue.Count);
            Logger.LogInfo("Shuffled full playlist. restoredHistory=" + restoredPlayedItems.Count + ", pending=" + _queue.Count);
        }

        private void RequestReplayHistoryVideo(int itemId)
        {
            if (TrySendNetworkReplayHistoryRequest(itemId))
            {
                _status = "방장에게 이전 곡 다시 재생을 요청했습니다.";
                return;
            }

            // A snapshot is broadcast only when the local replay actually started.
            if (ReplayHistoryVideoLocal(itemId))
            {
                BroadcastAuthoritativeSnapshot();
            }
        }

        private bool ReplayHistoryVideoLocal(int itemId)
        {
            // Only entries not marked removed can be replayed. An unknown id returns false, and
            // nothing is changed.
            QueuedVideo item = _history.FirstOrDefault(h => h.Id == itemId && !h.Removed);
            if (item == null)
            {
                return false;
            }

            // Replay is refused while a download is in progress, leaving the current state as it
            // was.
            if (_busy)
            {
                _status = "현재 영상을 준비 중이라 잠시 후 다시 눌러줘.";
                return false;
            }

            // The playing track is archived before it is stopped, so it stays in history and can
            // be replayed later.
            ArchiveCurrentTrackForHistory();
            StopCurrentMediaForTransition(true);
            _mediaReady = false;
            _loggedFirstFrame = false;
            _currentUrl = item.Url;
            _currentTitle = string.IsNullOrWhiteSpace(item.Title) ? "YouTube 영상" : item.Title;

            if (!string.IsNullOrWhiteSpace(item.CachedPath) && File.Exists(item.CachedPath))
            {
                _status = "이전 곡 다시 재생: " + _currentTitle;
                PlayLocalFile(item.CachedPath);
            }
            else
            {
                // Without a cache, the current URL and title are cleared and the replay becomes a
                // fresh download. The title is passed along so it is kept through the download.
                string targetUrl = item.Url;
                string title = _currentTitle;
                _currentUrl = string.Empty;
                _currentTitle = string.Empty;
                _status = "캐시가 없어 다시 준비하는 중...";
                StartDownload(targetUrl, false, title);
            }

            return true;
        }

        private void RequestRemoveHistoryVideo(int itemId)
        {
            if (TrySendNetworkRemoveHistoryRequest(itemId))
            {
                _status = "방장에게 재생 기록 삭제를 요청했습니다.";
                return;
            }

            if (RemoveHistoryVideoLocal(itemId))
            {
                BroadcastAuthoritativeSnapshot();
            }
        }

        private bool RemoveHistoryVideoLocal(int itemId)
        {
            // Unlike replay, this lookup does not check the Removed flag, so a matching id is
            // always removed.
            QueuedVideo item = _history.FirstOrDefault(h => h.Id == itemId);
            if (item == null)
            {
                return false;
            }

            // The Removed flag is set as well as the item being taken out of the list, so any
            // filter on Removed that still holds this object skips it.
            item.Removed = true;
            _history.Remove(item);
            // The cached file is deleted unless it is the file now playing, comparing paths
            // without regard to case.
            if (!string.IsNullOrWhiteSpace(item.CachedPath) && !string.Equals(item.CachedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                _pipeline.DeleteCachedFile(item.CachedPath);
            }

            _status = "재생 기록에서 삭제했습니다: " + item.Title;
            return true;
        }

        private void ArchiveCurrentTrackForHistory()
        {
            // Archiving needs both a URL and a local file. Without a cached path, the track is not
            // recorded.
            if (string.IsNullOrWhiteSpace(_currentUrl) || string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                return;
            }

            // Entries are deduplicated by exact URL among non-removed history, so replaying a
            // track updates its entry instead of adding another.
            QueuedVideo existing = _history.FirstOrDefault(h => !h.Removed && string.Equals(h.Url, _currentUrl, StringComparison.Ordinal));
            if (existing == null)
            {
                // New entries take an id from the same counter as queue items, so history and
                // queue ids do not collide.
                _history.Add(new QueuedVideo
                {
                    Id = ++_nextQueueItemId,
                    Url = _currentUrl,
                    Title = string.IsNullOrWhiteSpace(_currentTitle) ? "YouTube 영상" : _currentTitle,
                    CachedPath = _currentLocalPath,
                    Ready = true,
                    PreloadStarted = true,
                    PreloadStatus = "재생 완료"
                });
                return;
            }

            // An existing entry keeps its old title when the current one is blank. Its cache path
            // is replaced only when the stored file is missing.
            existing.Title = string.IsNullOrWhiteSpace(_currentTitle) ? existing.Title : _currentTitle;
            if (string.IsNullOrWhiteSpace(existing.CachedPath) || !File.Exists(existing.CachedPath))
            {
                existing.CachedPath = _currentLocalPath;
            }
            existing.Ready = true;
            existing.PreloadStatus = "재생 완료";
        }

        private void RequestRemoveQueuedVideo(int itemId)
        {
            // This follows the same pattern as the other requests: a sent network request only
            // updates the status, and otherwise a successful local removal is broadcast.
            if (TrySendNetworkRemoveQueueItemRequest(itemId))
            {
                _status = "방장에게 대기열 삭제를 요청했습니다.";
                return;
            }

            if (RemoveQueuedVideoLocal(itemId))
            {
                BroadcastAuthoritativeSnapshot();
            }
        }
    }
}
