/*
 * Draws the plugin's immediate-mode GUI and keeps its YouTube playlist. OnGUI handles the open key
 * and then draws, when needed, a dimmed modal window, a busy status line and a now-playing HUD.
 * The HUD only appears near a TV, boombox or cruiser that is playing. The window holds the URL
 * field, three volume sliders, transport buttons and an optional side panel listing the current
 * track, history and queue. Each user action goes through a Request method that first tries to
 * forward it to the host via a TrySendNetwork call; if nothing was sent, the matching Local method
 * changes _queue and _history and BroadcastAuthoritativeSnapshot publishes the result. Queued
 * items are preloaded one at a time on a background task whose results are applied later through
 * delegates posted to _backgroundActions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.Video;
using Object = UnityEngine.Object;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Runs for every IMGUI event (layout, repaint, input), so each block below can run several
        /// times per frame and must not assume a single pass.
        /// </summary>
        private void OnGUI()
        {
            Event e = Event.current;
            // The open key is checked before anything is drawn. It is ignored while the local
            // player is using the terminal, so typing there does not toggle the window.
            if (e != null && e.type == EventType.KeyDown && e.keyCode == _openKey.Value)
            {
                PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
                if (player == null || !player.inTerminalMenu)
                {
                    try
                    {
                        // Keyboard focus is dropped so the key press is not typed into the URL
                        // field. Any failure here is swallowed because focus loss is cosmetic.
                        GUI.FocusControl(null);
                        GUIUtility.keyboardControl = 0;
                    }
                    catch
                    {
                    }

                    // Consuming the event hides it from the rest of this GUI pass, including
                    // DrawWindow's own key handling.
                    e.Use();
                    HandleOpenKey();
                }
            }

            if (_showWindow)
            {
                EnsureGuiStyles();

                // The focus clear repeats on every event until a Repaint has gone through.
                // Clearing only during a Layout event could be undone before the frame is painted.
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

                KeepUiInputCaptured();
                // The window rect is recomputed on every pass, so it stays centred if the screen
                // size changes while it is open.
                _windowRect = GetCenteredWindowRect();

                Color oldColor = GUI.color;
                // Paints a full-screen black overlay at 42% alpha behind the window, then restores
                // GUI.color so later controls keep their own tint.
                GUI.color = new Color(0f, 0f, 0f, 0.42f);
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
                GUI.color = oldColor;

                DrawWindow(811081);
            }

            if (_busy)
            {
                EnsureGuiStyles();
                // Status width is the screen width minus 40, capped at 760. On a 1920-wide screen
                // it is 760, centred at x = 580, and sits 62 px above the bottom edge.
                float statusWidth = Mathf.Min(Screen.width - 40f, 760f);
                GUI.Label(new Rect((Screen.width - statusWidth) * 0.5f, Screen.height - 62f, statusWidth, 40f), _status, _statusStyle);
            }

            // The HUD needs the option enabled, the window closed, some playback owned or media
            // ready, a non-blank title, and the player within range of a running device.
            if (_showNowPlayingHud.Value && !_showWindow && (_ownsPlayback || _mediaReady) && !string.IsNullOrWhiteSpace(_currentTitle) && IsNearActivePlaybackDevice())
            {
                EnsureGuiStyles();
                DrawNowPlayingHud();
            }
        }

        private void DrawNowPlayingHud()
        {
            // Titles longer than 72 characters are cut to the first 69 plus "...", so the result
            // is exactly 72 characters.
            string title = _currentTitle ?? string.Empty;
            title = title.Trim();
            if (title.Length > 72)
            {
                title = title.Substring(0, 69) + "...";
            }

            string status = _sharedPlaybackRunning ? "▶ 현재 재생" : "⏸ 현재 영상";

            double elapsed = GetSharedPlaybackTime();
            double duration = GetCurrentMediaDuration();

            // A duration of 0.1 s or less counts as unknown. In that case elapsed is only kept
            // non-negative and the time shows as elapsed / --:--. Otherwise elapsed is clamped
            // into 0..duration.
            if (duration > 0.1)
            {
                elapsed = Math.Max(0.0, Math.Min(elapsed, duration));
            }
            else
            {
                elapsed = Math.Max(0.0, elapsed);
            }

            string timeText = duration > 0.1
                ? FormatPlaybackTime(elapsed) + " / " + FormatPlaybackTime(duration)
                : FormatPlaybackTime(elapsed) + " / --:--";

            // The HUD is anchored 18 px from the right edge, 58 px from the top, up to 460 px
            // wide. On a 1280-wide screen it is 460 wide at x = 802.
            float hudWidth = Mathf.Min(460f, Screen.width - 36f);
            float x = Screen.width - hudWidth - 18f;
            float y = 58f;

            Rect statusRect = new Rect(x, y, hudWidth, 20f);
            Rect titleRect = new Rect(x, y + 18f, hudWidth, 34f);

            string statusText = status + "   " + timeText;

            // Shadow rects are offset 2 px down and right and drawn first, so the main text paints
            // over them.
            Rect statusShadowRect = new Rect(statusRect.x + 2f, statusRect.y + 2f, statusRect.width, statusRect.height);
            Rect titleShadowRect = new Rect(titleRect.x + 2f, titleRect.y + 2f, titleRect.width, titleRect.height);

            GUI.Label(statusShadowRect, statusText, _nowPlayingShadowStyle);
            GUI.Label(statusRect, statusText, _nowPlayingStyle);
            GUI.Label(titleShadowRect, title, _nowPlayingShadowStyle);
            GUI.Label(titleRect, title, _nowPlayingStyle);
        }

        private static string FormatPlaybackTime(double seconds)
        {
            // NaN, infinity and negative inputs all show as 0:00 instead of throwing or printing
            // nonsense.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0.0)
            {
                seconds = 0.0;
            }

            // Fractions are floored, then split into hours, minutes and seconds. 3725.9 gives
            // 3725, which is 1:02:05. 125 gives 2:05; minutes are padded only when an hour part is
            // present.
            long totalSeconds = (long)Math.Floor(seconds);
            long hours = totalSeconds / 3600L;
            long minutes = (totalSeconds % 3600L) / 60L;
            long secs = totalSeconds % 60L;

            if (hours > 0)
            {
                return string.Format("{0}:{1:00}:{2:00}", hours, minutes, secs);
            }

            return string.Format("{0}:{1:00}", minutes, secs);
        }

        /// <summary>
        /// Returns true only while shared playback is running and some playing source is within
        /// range. Sources are checked in order: TV, then boomboxes, then cruiser radios.
        /// </summary>
        private bool IsNearActivePlaybackDevice()
        {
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

                Vector3 playerPos = player.transform.position;
                // The configured distance has a floor of 2 units, so a zero or negative setting
                // still allows a small radius.
                float distance = Mathf.Max(2f, _nowPlayingHudDistance.Value);

                // The TV counts only when it is switched on and the custom video player is
                // actually playing.
                if (_tv != null && _tv.tvOn && _customPlayer != null && _customPlayer.isPlaying)
                {
                    // Distance is measured from the custom audio source when it exists, otherwise
                    // from the TV's own transform.
                    Transform source = _customAudio != null ? _customAudio.transform : _tv.transform;
                    if (Vector3.Distance(playerPos, source.position) <= distance)
                    {
                        return true;
                    }
                }

                foreach (var pair in _boomboxSync)
                {
                    // Entries whose owner is not a BoomboxItem, or that have no custom audio, are
                    // skipped instead of failing the whole check.
                    BoomboxItem boom = pair.Value != null ? pair.Value.Owner as BoomboxItem : null;
                    if (boom == null || pair.Value.CustomAudio == null)
                    {
                        continue;
                    }

                    if (boom.isPlayingMusic && pair.Value.CustomAudio.isPlaying && Vector3.Distance(playerPos, pair.Value.CustomAudio.transform.position) <= distance)
                    {
                        return true;
                    }
                }

                foreach (var pair in _cruiserSync)
                {
                    VehicleController vehicle = pair.Value != null ? pair.Value.Owner as VehicleController : null;
                    if (vehicle == null || pair.Value.CustomAudio == null)
                    {
                        continue;
                    }

                    // A cruiser counts only when its radio is on and its custom audio is playing
                    // within range.
                    if (IsCruiserRadioOn(vehicle) && pair.Value.CustomAudio.isPlaying && Vector3.Distance(playerPos, pair.Value.CustomAudio.transform.position) <= distance)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged at debug level and the method falls through to false,
                // which hides the HUD.
                Logger.LogDebug("Now-playing HUD proximity check warning: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Everything is drawn in absolute screen coordinates taken from _windowRect, inside the
        /// caller's OnGUI pass.
        /// </summary>
        private void DrawWindow(int id)
        {
            Event e = Event.current;
            if (e != null && e.type == EventType.KeyDown)
            {
                // Ctrl+V or Cmd+V is handled before the TextField is drawn. It replaces the whole
                // URL with the trimmed clipboard text and clears the status. An empty clipboard
                // leaves the event unconsumed for the field's own handling.
                if (e.control || e.command)
                {
                    if (e.keyCode == KeyCode.V)
                    {
                        try
                        {
                            string clip = GUIUtility.systemCopyBuffer;
                            if (!string.IsNullOrWhiteSpace(clip))
                            {
                                _url = clip.Trim();
                                _status = string.Empty;
                                // Focus is returned to the URL field on the next repaint, because
                                // the paste consumed the event the field would otherwise have
                                // used.
                                _focusUrlOnNextRepaint = true;
                                e.Use();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogDebug("Clipboard paste warning: " + ex.Message);
                        }
                    }
                }
            }

            GUI.Box(_windowRect, GUIContent.none, _panelStyle);
            float x = _windowRect.x + 24f;
            float y = _windowRect.y;
            float contentW = _windowRect.width - 48f;

            // The close button returns straight away, so no further controls are drawn or handled
            // in the same pass after the window shuts.
            if (GUI.Button(new Rect(_windowRect.xMax - 48f, y + 12f, 32f, 30f), "X", _buttonStyle))
            {
                CloseWindow();
                return;
            }

            GUI.Label(new Rect(x, y + 18f, contentW - 44f, 22f), "YouTube URL", _labelStyle);
            // This control name must match the string passed to GUI.FocusControl below for focus
            // restoration to find the field.
            GUI.SetNextControlName("LethalTubeUrl");
            _url = GUI.TextField(new Rect(x, y + 45f, contentW, 46f), _url ?? string.Empty, _inputStyle);
            if (_focusUrlOnNextRepaint)
            {
                // Focus is applied only during a Repaint event, and the flag is cleared only then,
                // so the request survives intervening Layout or input events.
                if (Event.current == null || Event.current.type == EventType.Repaint)
                {
                    try
                    {
                        GUI.FocusControl("LethalTubeUrl");
                    }
                    catch
                    {
                    }

                    _focusUrlOnNextRepaint = false;
                }
            }
            GUI.Label(new Rect(x, y + 102f, contentW, 46f), _status, _statusStyle);

            // Each slider reads its config value clamped to 0..1 and writes back only when it
            // moved by more than 0.001. This keeps every GUI event from rewriting the config. TV
            // volume is pushed straight onto _customAudio.
            float localVolume = Mathf.Clamp01(_youtubeVolume.Value);
            GUI.Label(new Rect(x, y + 160f, 170f, 22f), string.Format("TV 볼륨  {0}%", Mathf.RoundToInt(localVolume * 100f)), _labelStyle);
            float newLocalVolume = GUI.HorizontalSlider(new Rect(x + 170f, y + 165f, contentW - 170f, 18f), localVolume, 0f, 1f);
            if (Math.Abs(newLocalVolume - localVolume) > 0.001f)
            {
                _youtubeVolume.Value = newLocalVolume;
                if (_customAudio != null)
                {
                    _customAudio.volume = newLocalVolume;
                }
            }

            float boomboxVolume = Mathf.Clamp01(_boomboxVolume.Value);
            GUI.Label(new Rect(x, y + 188f, 170f, 22f), string.Format("붐박스 볼륨  {0}%", Mathf.RoundToInt(boomboxVolume * 100f)), _labelStyle);
            float newBoomboxVolume = GUI.HorizontalSlider(new Rect(x + 170f, y + 193f, contentW - 170f, 18f), boomboxVolume, 0f, 1f);
            // Boombox and cruiser volumes are stored in config and then applied to every synced
            // device by ApplySyncedDeviceVolumes.
            if (Math.Abs(newBoomboxVolume - boomboxVolume) > 0.001f)
            {
                _boomboxVolume.Value = newBoomboxVolume;
                ApplySyncedDeviceVolumes();
            }

            float cruiserVolume = Mathf.Clamp01(_cruiserVolume.Value);
            GUI.Label(new Rect(x, y + 216f, 170f, 22f), string.Format("크루저 볼륨  {0}%", Mathf.RoundToInt(cruiserVolume * 100f)), _labelStyle);
            float newCruiserVolume = GUI.HorizontalSlider(new Rect(x + 170f, y + 221f, contentW - 170f, 18f), cruiserVolume, 0f, 1f);
            if (Math.Abs(newCruiserVolume - cruiserVolume) > 0.001f)
            {
                _cruiserVolume.Value = newCruiserVolume;
                ApplySyncedDeviceVolumes();
            }

            // The summary label leaves 138 px for the queue-panel toggle plus a 10 px gap, and
            // both share the 72 px row.
            GUI.Label(new Rect(x, y + 252f, contentW - 138f - 10f, 72f), BuildPlaybackSummary(), _statusStyle);
            if (GUI.Button(new Rect(x + contentW - 138f, y + 252f, 138f, 72f), _showQueuePanel ? "대기열 목록 닫기" : "대기열 목록 보기", _smallDangerButtonStyle))
            {
                _showQueuePanel = !_showQueuePanel;
            }

            if (_showQueuePanel)
            {
                DrawQueuePanel();
            }

            float gap = 10f;
            // Three buttons share the row with two 10 px gaps. A content width of 600 gives each
            // button (600 - 20) / 3 ≈ 193.3 px.
            float btnW = ((contentW - gap * 2f) / 3f);
            float btnY = y + 342f;
            if (GUI.Button(new Rect(x, btnY, btnW, 44f), "＋  대기열 추가", _buttonStyle))
            {
                SubmitUrl(_url);
            }

            // Next is greyed out while busy or when nothing is queued. GUI.enabled is reset
            // straight after, so later controls are not greyed out too.
            GUI.enabled = !_busy && _queue.Count > 0;
            if (GUI.Button(new Rect(x + btnW + gap, btnY, btnW, 44f), "⏭  다음", _buttonStyle))
            {
                SkipToNext();
            }
            GUI.enabled = true;

            // Stop stays usable whenever anything is queued, playing, ready or still loading.
            GUI.enabled = (_queue.Count > 0 || _ownsPlayback || _mediaReady || _busy);
            if (GUI.Button(new Rect(x + (btnW + gap) * 2f, btnY, btnW, 44f), "■  음악 끄기 / 대기열 비우기", _dangerButtonStyle))
            {
                ClearQueueAndReturnToVanilla();
            }
            GUI.enabled = true;

            // Escape and Enter are read after the controls are drawn, so any key event a control
            // consumed earlier in this pass is no longer a KeyDown here.
            Event keyEvent = Event.current;
            if (keyEvent != null && keyEvent.type == EventType.KeyDown)
            {
                if (keyEvent.keyCode == KeyCode.Escape)
                {
                    // Escape suppresses the game's quick menu for 2 frames before closing, so the
                    // same key press does not also open that menu.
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
        /// Picks the current title in priority order: a loading text when busy with no title yet,
        /// the real title, a generic label when media is owned or ready, else none. The next entry
        /// always comes from _queue[0].
        /// </summary>
        private string BuildPlaybackSummary()
        {
            string nowTitle;
            if (_busy && string.IsNullOrWhiteSpace(_currentTitle))
            {
                nowTitle = "제목을 불러오는 중...";
            }
            else if (!string.IsNullOrWhiteSpace(_currentTitle))
            {
                nowTitle = _currentTitle;
            }
            else if (_ownsPlayback || _mediaReady)
            {
                nowTitle = "YouTube 영상";
            }
            else
            {
                nowTitle = "없음";
            }

            string nextTitle = _queue.Count > 0 ? (string.IsNullOrWhiteSpace(_queue[0].Title) ? "제목을 불러오는 중..." : _queue[0].Title) : "없음";
            // The next item shows a ready label, or else its current preload status, which may be
            // a failure text.
            string nextStatus = _queue.Count > 0 ? (_queue[0].Ready ? "준비 완료" : _queue[0].PreloadStatus) : string.Empty;
            if (_queue.Count <= 0)
            {
                return "현재 재생: " + nowTitle + "\n대기열: 0개 / 다음: 없음";
            }

            return string.Format("현재 재생: {0}\n대기열: {1}개 / 다음: {2} [{3}]", nowTitle, _queue.Count, nextTitle, nextStatus);
        }

        private void DrawQueuePanel()
        {
            // The panel sits 12 px right of the window and is skipped entirely when less than 270
            // px remain. Example: screen 1920 and window xMax 1260 give panelX 1272, 638 px
            // remaining, and a width capped at 430.
            float panelX = _windowRect.xMax + 12f;
            float screenRemain = Screen.width - panelX - 10f;
            float panelWidth = Mathf.Min(430f, screenRemain);
            if (panelWidth < 270f)
            {
                return;
            }

            Rect panelRect = new Rect(panelX, _windowRect.y, panelWidth, _windowRect.height);
            GUI.Box(panelRect, GUIContent.none, _panelStyle);

            // A now-playing row is shown when there is a current URL, owned playback, ready media
            // or a pending load. History hides removed entries and the entry matching the current
            // URL, so the current track is not listed twice.
            bool hasNowPlaying = !string.IsNullOrWhiteSpace(_currentUrl) || _ownsPlayback || _mediaReady || _busy;
            List<QueuedVideo> visibleHistory = _history.Where(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal)).ToList();
            int totalDisplayCount = (hasNowPlaying ? 1 : 0) + visibleHistory.Count + _queue.Count;

            GUI.Label(new Rect(panelRect.x + 18f, panelRect.y + 16f, panelRect.width - 150f, 26f), string.Format("재생 목록  ·  {0}곡", totalDisplayCount), _titleStyle);

            // Shuffle needs at least two items across queue and visible history, and no pending
            // wait-for-ready or skip target, because shuffling resets both ids.
            GUI.enabled = _queue.Count + visibleHistory.Count > 1 && _waitingForNextReadyId < 0 && _skipWhenReadyId < 0;
            if (GUI.Button(new Rect(panelRect.xMax - 118f, panelRect.y + 12f, 100f, 32f), "🔀  셔플", _buttonStyle))
            {
                RequestShuffleQueue();
            }
            GUI.enabled = true;

            if (totalDisplayCount == 0)
            {
                GUI.Label(new Rect(panelRect.x + 18f, panelRect.y + 60f, panelRect.width - 36f, 58f), "재생 목록이 비어 있습니다.", _statusStyle);
                return;
            }

            Rect scrollRect = new Rect(panelRect.x + 14f, panelRect.y + 54f, panelRect.width - 28f, panelRect.height - 70f);
            float rowH = 64f;
            float rowGap = 8f;
            float viewW = scrollRect.width - 18f;
            // Each row takes 72 px (64 + 8 gap). Five rows need 360 px of content, and the content
            // is never shorter than the scroll area itself.
            float viewH = Mathf.Max(scrollRect.height, totalDisplayCount * (rowH + rowGap));

            float actionW = 52f;
            float actionGap = 6f;
            // Button clicks only record ids here. The actions run after EndScrollView, so _queue
            // and _history are not changed while rows are still being iterated and the scroll view
            // stays balanced.
            int removeQueueId = -1;
            int removeHistoryId = -1;
            int replayHistoryId = -1;

            _queueScroll = GUI.BeginScrollView(scrollRect, _queueScroll, new Rect(0f, 0f, viewW, viewH));
            int displayIndex = 0;

            if (hasNowPlaying)
            {
                string currentDisplayTitle = string.IsNullOrWhiteSpace(_currentTitle) ? "제목을 불러오는 중..." : _currentTitle;
                float y = displayIndex * (rowH + rowGap);
                GUI.Label(new Rect(0f, y, viewW, rowH), "▶  재생 중\n    " + currentDisplayTitle, _playingQueueItemStyle);
                displayIndex++;
            }

            foreach (QueuedVideo h in visibleHistory)
            {
                float historyY = displayIndex * (rowH + rowGap);
                string hTitle = string.IsNullOrWhiteSpace(h.Title) ? "YouTube 영상" : h.Title;
                // History rows reserve two 52 px buttons with two 6 px gaps (116 px). The text
                // keeps at least 120 px even on a narrow panel.
                float buttonHistoryTotalW = (actionW * 2f) + (actionGap * 2f);
                float historyTextW = Mathf.Max(120f, viewW - buttonHistoryTotalW);
                GUI.Label(new Rect(0f, historyY, historyTextW, rowH), "✓  " + hTitle + "\n    [재생 완료]", _queueItemStyle);
                if (GUI.Button(new Rect(historyTextW + actionGap, historyY + 8f, actionW, rowH - 16f), "재생", _buttonStyle))
                {
                    replayHistoryId = h.Id;
                }
                if (GUI.Button(new Rect(historyTextW + actionGap * 2f + actionW, historyY + 8f, actionW, rowH - 16f), "삭제", _smallDangerButtonStyle))
                {
                    removeHistoryId = h.Id;
                }
                displayIndex++;
            }

            for (int i = 0; i < _queue.Count; i++)
            {
                QueuedVideo item = _queue[i];
                float y = displayIndex * (rowH + rowGap);
                string displayTitle = string.IsNullOrWhiteSpace(item.Title) ? "제목을 불러오는 중..." : item.Title;
                string displayStatus = item.Ready ? "준비 완료" : item.PreloadStatus;
                float textW = Mathf.Max(120f, viewW - actionW - actionGap);
                // Queue numbers come from the queue position (i + 1), not from the display row, so
                // they start at 1 below the history rows.
                GUI.Label(new Rect(0f, y, textW, rowH), string.Format("{0}.  {1}\n    [{2}]", i + 1, displayTitle, displayStatus), _queueItemStyle);
                if (GUI.Button(new Rect(textW + actionGap, y + 8f, actionW, rowH - 16f), "삭제", _smallDangerButtonStyle))
                {
                    removeQueueId = item.Id;
                }
                displayIndex++;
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

        /// <summary>
        /// When the request is forwarded to the host, nothing changes locally; the host's snapshot
        /// is expected to carry the result.
        /// </summary>
        private void RequestShuffleQueue()
        {
            if (TrySendNetworkShuffleRequest())
            {
                _status = "방장에게 전체 재생목록 셔플을 요청했습니다.";
                return;
            }

            // The local check uses the same history filter as the panel, so the minimum of two
            // matches what the shuffle button showed.
            int rememberedHistoryCount = _history.Count(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal));
            if (_queue.Count + rememberedHistoryCount < 2)
            {
                _status = "셔플할 곡이 2개 이상 필요합니다.";
                return;
            }

            ShuffleQueueLocal();
            BroadcastAuthoritativeSnapshot();
        }

        /// <summary>
        /// Moves every visible history entry back into the pending queue and then shuffles the
        /// whole queue in place. The entry matching the current URL stays in history.
        /// </summary>
        private void ShuffleQueueLocal()
        {
            List<QueuedVideo> restoredHistory = _history.Where(h => !h.Removed && !string.Equals(h.Url, _currentUrl, StringComparison.Ordinal)).ToList();
            foreach (QueuedVideo historyItem in restoredHistory)
            {
                _history.Remove(historyItem);
                historyItem.Removed = false;
                // Restored entries whose cached file still exists are marked ready without a new
                // download. Otherwise their path and flags are reset, so TryStartNextPreload will
                // fetch them again.
                if (!string.IsNullOrWhiteSpace(historyItem.CachedPath) && File.Exists(historyItem.CachedPath))
                {
                    historyItem.Ready = true;
                    historyItem.PreloadStarted = true;
                    historyItem.PreloadStatus = "준비 완료";
                    historyItem.PreloadError = string.Empty;
                }
                else
                {
                    historyItem.CachedPath = string.Empty;
                    historyItem.Ready = false;
                    historyItem.PreloadStarted = false;
                    historyItem.PreloadStatus = "미리 받기 대기";
                    historyItem.PreloadError = string.Empty;
                }

                _queue.Add(historyItem);
            }

            // With fewer than two items there is nothing to reorder; only preloading is kicked.
            if (_queue.Count < 2)
            {
                TryStartNextPreload();
                return;
            }

            // Fisher–Yates shuffle. Random.Range's integer upper bound is exclusive, so i + 1 lets
            // element i stay where it is.
            for (int i = _queue.Count - 1; i > 0; i--)
            {
                int swapIndex = UnityEngine.Random.Range(0, i + 1);
                QueuedVideo temp = _queue[i];
                _queue[i] = _queue[swapIndex];
                _queue[swapIndex] = temp;
            }

            // Ids waiting on a specific item no longer make sense after reordering, so both are
            // cleared.
            _waitingForNextReadyId = -1;
            _skipWhenReadyId = -1;
            TryStartNextPreload();
            _status = restoredHistory.Count > 0
                ? string.Format("재생 완료 {0}곡을 다시 포함해서 총 {1}곡을 섞었습니다.", restoredHistory.Count, _queue.Count)
                : string.Format("다음 {0}곡의 순서를 섞었습니다.", _queue.Count);
            Logger.LogInfo(string.Format("Shuffled full playlist. restoredHistory={0}, pending={1}", restoredHistory.Count, _queue.Count));
        }

        /// <summary>
        /// Rebroadcasts the snapshot only when the local replay actually started.
        /// </summary>
        private void RequestReplayHistoryVideo(int itemId)
        {
            if (TrySendNetworkReplayHistoryRequest(itemId))
            {
                _status = "방장에게 이전 곡 다시 재생을 요청했습니다.";
                return;
            }

            if (ReplayHistoryVideoLocal(itemId))
            {
                BroadcastAuthoritativeSnapshot();
            }
        }

        /// <summary>
        /// Returns false when the id is not in visible history or a load is already in progress.
        /// The replayed entry itself stays in _history.
        /// </summary>
        private bool ReplayHistoryVideoLocal(int itemId)
        {
            QueuedVideo item = _history.FirstOrDefault(h => h.Id == itemId && !h.Removed);
            if (item == null)
            {
                return false;
            }

            if (_busy)
            {
                _status = "현재 영상을 준비 중이라 잠시 후 다시 눌러줘.";
                return false;
            }

            // The current track is archived before media is stopped, while _currentUrl and
            // _currentLocalPath still describe it.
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
                // Without a cached file, current URL and title are blanked and the saved title is
                // handed to StartDownload to start a fresh download.
                string replayUrl = item.Url;
                string replayTitle = _currentTitle;
                _currentUrl = string.Empty;
                _currentTitle = string.Empty;
                _status = "캐시가 없어 다시 준비하는 중...";
                StartDownload(replayUrl, false, replayTitle);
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
            // Matches the id even when the entry is already flagged Removed, so a repeated delete
            // still removes it from the list.
            QueuedVideo item = _history.FirstOrDefault(h => h.Id == itemId);
            if (item == null)
            {
                return false;
            }

            item.Removed = true;
            _history.Remove(item);
            // The cached file is deleted unless it is the file currently playing. The paths are
            // compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(item.CachedPath) && !string.Equals(item.CachedPath, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            {
                _pipeline.DeleteCachedFile(item.CachedPath);
            }

            _status = "재생 기록에서 삭제했습니다: " + item.Title;
            return true;
        }

        /// <summary>
        /// Records the current track in history only when both its URL and local file path are
        /// known.
        /// </summary>
        private void ArchiveCurrentTrackForHistory()
        {
            if (string.IsNullOrWhiteSpace(_currentUrl) || string.IsNullOrWhiteSpace(_currentLocalPath))
            {
                return;
            }

            // An existing visible entry with the same URL is reused instead of duplicated. Its
            // title is replaced only by a non-blank one, and its cached path only when the old
            // file is missing.
            QueuedVideo existing = _history.FirstOrDefault(h => !h.Removed && string.Equals(h.Url, _currentUrl, StringComparison.Ordinal));
            if (existing != null)
            {
                existing.Title = string.IsNullOrWhiteSpace(_currentTitle) ? existing.Title : _currentTitle;
                if (string.IsNullOrWhiteSpace(existing.CachedPath) || !File.Exists(existing.CachedPath))
                {
                    existing.CachedPath = _currentLocalPath;
                }
                existing.Ready = true;
                existing.PreloadStatus = "재생 완료";
                return;
            }

            // New entries take their id from the same counter as queued items, so ids stay unique
            // across queue and history.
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
        }

        private void RequestRemoveQueuedVideo(int itemId)
        {
            if (TrySendNetworkRemoveQueueItemRequest(itemId))
            {
                _status = "방장에게 대기열 삭제를 요청했습니다.";
                return;
            }

            // Rebroadcasts the snapshot only when an item with that id was actually removed.
            if (RemoveQueuedVideoLocal(itemId))
            {
                BroadcastAuthoritativeSnapshot();
            }
        }

        private bool RemoveQueuedVideoLocal(int itemId)
        {
            QueuedVideo item = _queue.FirstOrDefault(q => q.Id == itemId);
            if (item == null)
            {
                return false;
            }

            string removedTitle = string.IsNullOrWhiteSpace(item.Title) ? "YouTube 영상" : item.Title;
            // Whether this item was the wait target or the skip target is captured before removal,
            // because removal changes what must happen next.
            bool wasWaitingForThis = _waitingForNextReadyId == itemId;
            bool wasSkippingThis = _skipWhenReadyId == itemId;

            // Setting Removed and taking the item out of _queue lets a preload still running for
            // it detect this and delete its own result.
            item.Removed = true;
            _queue.Remove(item);

            if (!string.IsNullOrWhiteSpace(item.CachedPath))
            {
                _pipeline.DeleteCachedFile(item.CachedPath);
                item.CachedPath = string.Empty;
            }

            if (wasWaitingForThis)
            {
                _waitingForNextReadyId = -1;
            }

            if (wasSkippingThis)
            {
                _skipWhenReadyId = -1;
            }

            Logger.LogInfo(string.Format("Removed queued video. id={0}, remaining={1}, title={2}, preloadStarted={3}, ready={4}", itemId, _queue.Count, removedTitle, item.PreloadStarted, item.Ready));
            _status = "대기열에서 삭제했습니다: " + removedTitle;

            // Removing the item playback was waiting on moves straight to the next one or
            // finishes. Removing a skip target skips again when anything remains. Any other
            // removal just restarts preloading.
            if (wasWaitingForThis)
            {
                PlayNextQueuedOrFinish();
            }
            else if (wasSkippingThis)
            {
                if (_queue.Count > 0)
                {
                    SkipToNext();
                }
                else
                {
                    _status = "대기열에서 삭제했습니다: " + removedTitle + " · 다음 영상이 없습니다";
                }
            }
            else
            {
                TryStartNextPreload();
            }

            return true;
        }

        /// <summary>
        /// When nothing can be forwarded to the host, StopPlayback runs locally. The status text
        /// says whether queued items were discarded.
        /// </summary>
        private void ClearQueueAndReturnToVanilla()
        {
            if (TrySendNetworkClearRequest())
            {
                _status = "방장에게 음악 종료 / 대기열 비우기를 요청했습니다.";
                return;
            }

            int hadQueue = _queue.Count;
            Logger.LogInfo(string.Format("Queue clear requested; returning to LethalTubeTV idle screen. queued={0}, ownsPlayback={1}, mediaReady={2}, busy={3}", hadQueue, _ownsPlayback, _mediaReady, _busy));
            StopPlayback();
            _status = hadQueue > 0 ? string.Format("대기열 {0}개를 비우고 LethalTubeTV 대기 화면으로 돌아왔어.", hadQueue) : "YouTube 재생을 끝내고 LethalTubeTV 대기 화면으로 돌아왔어.";
        }

        /// <summary>
        /// Checks run in order: URL format, tool setup still running, tool setup error, tool check,
        /// forwarding to the host. After that the video is queued if anything is loading or
        /// playing, otherwise it starts right away.
        /// </summary>
        private void SubmitUrl(string rawUrl)
        {
            string normalized;
            string error;
            if (!MediaPipeline.IsSupportedYouTubeUrl(rawUrl, out normalized, out error))
            {
                _status = error;
                return;
            }

            if (_toolSetupStarted && !_toolSetupFinished)
            {
                _status = "필수 도구를 자동으로 준비 중입니다. 잠시 기다려 주세요.";
                return;
            }

            if (_toolSetupFinished && !string.IsNullOrWhiteSpace(_toolSetupError))
            {
                _status = _toolSetupError;
                return;
            }

            ToolCheckResult tools = _pipeline.CheckTools();
            if (!tools.Ok)
            {
                _status = tools.Message;
                return;
            }

            if (TrySendNetworkAddRequest(normalized))
            {
                _url = string.Empty;
                _status = "방장에게 YouTube 링크를 보냈어. 동기화 대기 중...";
                return;
            }

            // While something is loading or playing, the URL goes into the queue instead of
            // interrupting the current video.
            if (_busy || _ownsPlayback || _mediaReady)
            {
                EnqueueVideo(normalized);
                _url = string.Empty;
                _status = string.Format("대기열에 추가했습니다. 백그라운드에서 미리 받아두겠습니다. (대기 {0}개)", _queue.Count);
                return;
            }

            _url = string.Empty;
            StartDownload(normalized, false, null);
        }

        private void EnqueueVideo(string normalized)
        {
            // New items start with a placeholder title and a waiting status; the preload later
            // replaces both.
            QueuedVideo item = new QueuedVideo
            {
                Id = ++_nextQueueItemId,
                Url = normalized,
                Title = "제목을 불러오는 중...",
                PreloadStatus = "미리 받기 대기"
            };
            _queue.Add(item);

            Logger.LogInfo(string.Format("Queued video. queueCount={0}, id={1}, url={2}", _queue.Count, item.Id, normalized));
            TryStartNextPreload();
        }

        private void TryStartNextPreload()
        {
            // Only one preload runs at a time, and none while the main video is loading.
            if (_preloadWorkerRunning || _busy)
            {
                return;
            }

            // Picks the first item that is not removed, not ready, not started and not marked
            // failed. A failed item stays skipped until its status is reset.
            QueuedVideo item = _queue.FirstOrDefault(q => !q.Removed && !q.Ready && !q.PreloadStarted && q.PreloadStatus != "미리 받기 실패");
            if (item == null)
            {
                return;
            }

            item.PreloadStarted = true;
            item.PreloadStatus = "미리 받는 중...";
            _preloadWorkerRunning = true;
            int itemId = item.Id;

            Logger.LogInfo(string.Format("Queue preload started. id={0}, url={1}", item.Id, item.Url));

            Task.Run(async delegate
            {
                try
                {
                    // The file name combines the item id with a new GUID, so repeated or
                    // concurrent downloads never share a path.
                    string pendingPath = Path.Combine(CacheFolderPath, "q_" + itemId + "_" + Guid.NewGuid().ToString("N") + ".mp4");
                    Logger.LogInfo(string.Format("Queue background download task started. id={0}, pendingPath={1}", itemId, pendingPath));
                    MediaDownloadResult downloaded = await _pipeline.DownloadForLethalTube(item.Url, pendingPath, delegate (string message)
                    {
                        Logger.LogInfo("Queue preload progress: " + message);
                    });

                    // The worker does not touch _queue itself. The result is applied by a delegate
                    // on _backgroundActions, which looks the item up by id again in case it was
                    // removed meanwhile.
                    _backgroundActions.Enqueue(delegate
                    {
                        QueuedVideo stillExists = _queue.FirstOrDefault(q => q.Id == itemId);
                        if (stillExists == null)
                        {
                            // If the item is gone, the downloaded file is deleted at once.
                            _pipeline.DeleteCachedFile(downloaded.LocalPath);
                            Logger.LogInfo("Queue preload completed but queued item no longer exists. Deleted cache if possible. id=" + itemId);
                            return;
                        }

                        stillExists.CachedPath = downloaded.LocalPath;
                        stillExists.Title = downloaded.Title;
                        stillExists.Ready = true;
                        stillExists.PreloadStatus = "준비 완료";
                        Logger.LogInfo("Queue preload ready: " + downloaded.Title);
                    });
                }
                catch (Exception ex)
                {
                    // On failure the item is marked with the failed status, which keeps it out of
                    // future preload picks, and the error message is kept in PreloadError.
                    _backgroundActions.Enqueue(delegate
                    {
                        QueuedVideo failedItem = _queue.FirstOrDefault(q => q.Id == itemId);
                        if (failedItem != null)
                        {
                            failedItem.PreloadError = ex.Message;
                            failedItem.PreloadStatus = "미리 받기 실패";
                        }
                        else
                        {
                            Logger.LogInfo("Queue preload failed but queued item no longer exists. id=" + itemId);
                        }

                        Logger.LogError("Queue preload failed: " + ex);
                    });
                }
                finally
                {
                    // The running flag is cleared in finally even when the download throws. This
                    // worker does not start the next preload itself; that waits for the next
                    // TryStartNextPreload call.
                    _preloadWorkerRunning = false;
                    Logger.LogInfo("Queue preload worker finished. id=" + itemId);
                }
            });
        }
    }
}
