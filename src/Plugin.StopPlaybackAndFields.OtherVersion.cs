/*
 * Stops YouTube playback on the TV and clears all of the playback state this part of Plugin holds.
 * It cancels pending loads, drops queued and past videos and deletes their cached files, and stops
 * the custom video and audio players. It then frees the synced audio clip and re-applies the TV
 * screen material, showing the idle logo if the set is on. The fields below hold that state, along
 * with handshake, remote-sync and cross-thread bookkeeping. A failure during teardown is logged,
 * not thrown.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Video;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        private void StopPlayback()
        {
            try
            {
                // Bumping the token sets loads started before this stop apart from later ones.
                _loadToken++;
                _busy = false;
                // -1 means no id is awaited or marked to skip, matching the field initializers.
                _waitingForNextReadyId = -1;
                _skipWhenReadyId = -1;

                foreach (QueuedVideo item in _queue)
                {
                    // The flag is set on the object itself, so anything still holding a reference
                    // sees it after the list is cleared.
                    item.Removed = true;
                    if (!string.IsNullOrWhiteSpace(item.CachedPath)) _pipeline.DeleteCachedFile(item.CachedPath);
                }

                _queue.Clear();
                // History entries get the same treatment, so their cached files are deleted too.
                foreach (QueuedVideo item in _history)
                {
                    item.Removed = true;
                    if (!string.IsNullOrWhiteSpace(item.CachedPath)) _pipeline.DeleteCachedFile(item.CachedPath);
                }

                _history.Clear();
                _currentUrl = string.Empty;
                _currentTitle = string.Empty;
                // The shared clock restarts at zero, so the next video does not inherit an old
                // position.
                ResetSharedPlaybackClock(0.0);
                RestoreAllSyncedDevices(true);
                _ownsPlayback = false;
                _mediaReady = false;

                if (_customPlayer != null)
                {
                    _customPlayer.Stop();
                    _customPlayer.url = string.Empty;
                }

                if (_customAudio != null)
                {
                    _customAudio.Stop();
                    _customAudio.clip = null;
                }

                DeleteCurrentCachedFile();
                if (_syncedAudioClip != null)
                {
                    Destroy(_syncedAudioClip);
                    _syncedAudioClip = null;
                }
                _syncedAudioClipSourcePath = string.Empty;
                _syncedAudioClipLoading = false;
                // The clip load token is bumped after the loading flag is cleared, so a clip load
                // begun earlier is set apart from a new one.
                _syncedAudioClipLoadToken++;

                if (_tv != null)
                {
                    EnsureCustomPlayer();
                    IsolateVanillaVideoPlayer();
                    SuppressVanillaTvAudio();
                    _setTvScreenMaterialMethod?.Invoke(_tv, new object[] { _tv.tvOn });
                    // Clearing the flag forces ShowIdleLogo to apply afresh. When the TV is off,
                    // the flag simply stays false.
                    _idleLogoApplied = false;
                    if (_tv.tvOn) ShowIdleLogo(true);
                }

                _status = "YouTube 재생 정지됨 · 대기열 비움";
            }
            catch (Exception exception)
            {
                // Exceptions are swallowed here, so a throw midway leaves the later reset steps
                // undone.
                Logger.LogError(exception);
            }
        }

        private readonly Dictionary<ulong, float> _pendingModHandshakes = new Dictionary<ulong, float>();
        private readonly HashSet<ulong> _verifiedModClients = new HashSet<ulong>();
        private string _remoteCurrentUrl = string.Empty;
        private string _remoteCurrentTitle = string.Empty;
        private string _pendingRemoteCurrentUrl = string.Empty;
        private string _pendingRemoteCurrentTitle = string.Empty;
        private string _networkFailedCurrentUrl = string.Empty;
        private readonly Dictionary<ulong, float> _clientPlaybackPresenceUntil = new Dictionary<ulong, float>();
        /// <summary>
        /// A concurrent queue lets other threads enqueue actions without extra locking.
        /// </summary>
        private readonly ConcurrentQueue<Action> _mainThreadActions = new ConcurrentQueue<Action>();
        private readonly List<QueuedVideo> _queue = new List<QueuedVideo>();
        private readonly List<QueuedVideo> _history = new List<QueuedVideo>();
        private readonly Dictionary<int, SyncedAudioDevice> _boomboxSync = new Dictionary<int, SyncedAudioDevice>();
        private readonly Dictionary<int, SyncedAudioDevice> _cruiserSync = new Dictionary<int, SyncedAudioDevice>();

        private int _waitingForNextReadyId = -1;
        private int _skipWhenReadyId = -1;
        private string _currentLocalPath = string.Empty;
        private string _syncedAudioClipSourcePath = string.Empty;
        private string _url = string.Empty;
        private string _currentUrl = string.Empty;
        private string _currentTitle = string.Empty;
        private string _status = "준비됨";
        private Rect _windowRect = new Rect(0f, 0f, 720f, 420f);
        private bool _gameInputWasActive = true;
        /// <summary>
        /// long.MinValue marks that no frame has been recorded yet.
        /// </summary>
        private long _lastCustomVideoFrame = long.MinValue;
        private long _customVideoFrameBeforeSeek = long.MinValue;
        private string _toolSetupError = string.Empty;
    }
}
