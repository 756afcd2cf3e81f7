/*
 * Declares the plain data types the Plugin component works with: a one-byte request code and
 * mutable records for remote and local queue entries, synced audio devices and decoded WAV audio.
 */
using UnityEngine;

namespace LethalTubeTV
{
    public sealed partial class Plugin : MonoBehaviour
    {
        /// <summary>
        /// Backed by byte so a request kind fits in one byte; numbering starts at 1, which leaves 0
        /// without a named member.
        /// </summary>
        private enum NetworkRequestType : byte
        {
            AddUrl = 1,
            Skip = 2,
            Clear = 3,
            RequestSnapshot = 4,
            RemoveQueueItem = 5,
            ReplayHistoryItem = 6,
            RemoveHistoryItem = 7,
            ShuffleQueue = 8
        }

        private sealed class RemoteQueueState
        {
            internal int Id;
            internal string Url = string.Empty;
            internal string Title = string.Empty;
        }

        /// <summary>
        /// A new entry starts with placeholder title and status text, an empty cached path and
        /// error, and every flag false.
        /// </summary>
        private sealed class QueuedVideo
        {
            internal int Id;
            internal string Url = string.Empty;
            internal string Title = "제목을 불러오는 중...";
            internal bool PreloadStarted;
            internal bool Ready;
            internal string CachedPath = string.Empty;
            internal string PreloadStatus = "대기";
            internal string PreloadError = string.Empty;
            internal bool Removed;
        }

        /// <summary>
        /// Each captured flag is paired with the mute and volume fields named after it, kept
        /// separately for the vanilla and aux sources.
        /// </summary>
        private sealed class SyncedAudioDevice
        {
            internal UnityEngine.Component Owner;
            internal AudioSource VanillaAudio;
            internal AudioSource AuxAudio;
            internal AudioSource CustomAudio;
            internal bool Prepared;
            internal bool VanillaStateCaptured;
            internal bool VanillaMuteBefore;
            internal float VanillaVolumeBefore;
            internal bool AuxStateCaptured;
            internal bool AuxMuteBefore;
            internal float AuxVolumeBefore;
            internal string Label = string.Empty;
            internal string LoadedPath = string.Empty;
        }

        private sealed class WavData
        {
            internal int Channels;
            internal int SampleRate;
            internal float[] Samples;
            internal int FrameCount;
        }
    }
}
