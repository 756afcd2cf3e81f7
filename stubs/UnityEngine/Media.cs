// Stand-in for Unity's textures, audio and video player (the engine can't be had here). Nothing
// is rendered or heard: textures keep their size and pixels, an AudioClip keeps its samples, an
// AudioSource advances its play time with the frames, and a VideoPlayer reads a local MP4's length
// from its header, prepares on the next frame, plays as frames pass and reports its end.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Audio;

namespace UnityEngine
{
    internal interface IEngineTicked { void EngineTick(float deltaTime); }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] Pixels;
        private static Texture2D _white;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reinitialize(width, height); }
        public static Texture2D whiteTexture { get { return _white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false); } }
        internal void Reinitialize(int w, int h) { width = w; height = h; Pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) { Pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length)); }
        /// <summary>
        /// Empty here, so nothing is uploaded; in Unity, Apply sends the texture's pixel changes to
        /// the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Takes the image size from a PNG header; the pixels stay blank.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            // Only PNG data is taken here, and JPEG data gives false, though Unity's LoadImage
            // also decodes JPEG.
            if (tex == null || data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Reinitialize(w, h);
            return true;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public bool Create() { return true; }
        public void Release() { }
        /// <summary>
        /// Always true here, even before Create; in Unity it is false until the GPU texture exists.
        /// </summary>
        public bool IsCreated() { return true; }
    }

    public static class Graphics
    {
        /// <summary>
        /// Empty here, so the destination keeps its contents; in Unity, Blit copies the source into
        /// the destination through a shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset) { }
    }

    public static class GL
    {
        /// <summary>
        /// Empty here; in Unity this clears the active render target.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        internal float[] Data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > Data.Length) return false;
            Array.Copy(data, 0, Data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour, IEngineTicked
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get; set; }

        public void Play() { if (clip != null) isPlaying = true; }
        public void Pause() { isPlaying = false; }
        public void Stop() { isPlaying = false; time = 0f; }

        void IEngineTicked.EngineTick(float deltaTime)
        {
            if (!isPlaying || clip == null) return;
            time += deltaTime * pitch;
            if (time < clip.length) return;
            if (loop) time %= Math.Max(clip.length, 0.001f);
            else Stop();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Video
{
    public enum VideoRenderMode { CameraFarPlane, CameraNearPlane, RenderTexture, MaterialOverride, APIOnly }
    public enum VideoAudioOutputMode { None, AudioSource, Direct, APIOnly }
    public enum VideoSource { VideoClip, Url }
    public enum VideoTimeReference { InternalTime, ExternalTime, Freerun }

    public class VideoClip : Object { }

    public class VideoPlayer : Behaviour, IEngineTicked
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        /// <summary>
        /// A fixed rate here, so frame numbers and frameReady events always count 30 per second;
        /// Unity uses the clip's own frame rate.
        /// </summary>
        private const double FrameRate = 30d;
        private bool _preparing;

        public string url { get; set; } = string.Empty;
        public VideoClip clip { get; set; }
        public VideoSource source { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoTimeReference timeReference { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool isLooping { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public bool canSetTime { get { return true; } }
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }
        public double length { get; private set; }
        public double time { get; set; }
        public long frame { get { return (long)(time * FrameRate); } set { time = value / FrameRate; } }
        public ushort audioTrackCount { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }

        public void Prepare() { isPrepared = false; _preparing = true; }
        public void Play() { if (!isPrepared && !_preparing) Prepare(); isPlaying = true; }
        public void Pause() { isPlaying = false; }
        public void Stop() { isPlaying = false; isPrepared = false; _preparing = false; time = 0d; }

        void IEngineTicked.EngineTick(float deltaTime)
        {
            if (_preparing)
            {
                _preparing = false;
                string error = Open();
                if (error != null) { isPlaying = false; errorReceived?.Invoke(this, error); return; }
                isPrepared = true;
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!isPlaying || !isPrepared || !enabled) return;
            long before = frame;
            time += deltaTime * playbackSpeed;
            if (time >= length)
            {
                if (isLooping) time = 0d;
                else { time = length; isPlaying = false; }
                loopPointReached?.Invoke(this);
                return;
            }
            if (sendFrameReadyEvents && frame != before) frameReady?.Invoke(this, frame);
        }

        /// <summary>Reads the movie length from the MP4 'mvhd' box; returns an error text on failure.</summary>
        private string Open()
        {
            try
            {
                // Only url is opened here, whatever source and clip are set to; Unity plays the
                // assigned clip when source is VideoClip.
                string path = url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
                byte[] data = File.ReadAllBytes(path);
                int at = IndexOf(data, new byte[] { (byte)'m', (byte)'v', (byte)'h', (byte)'d' });
                if (at < 0) return "Cannot read movie header: " + path;
                int p = at + 4;
                bool v1 = data[p] == 1;
                p += v1 ? 20 : 12;
                uint scale = ReadUInt32(data, p);
                ulong duration = v1 ? ((ulong)ReadUInt32(data, p + 4) << 32) | ReadUInt32(data, p + 8) : ReadUInt32(data, p + 4);
                length = scale == 0 ? 0d : (double)duration / scale;
                // Gives 1 if the bytes "soun" appear anywhere in the file, else 0; Unity counts
                // the file's actual audio tracks.
                audioTrackCount = (ushort)(IndexOf(data, new byte[] { (byte)'s', (byte)'o', (byte)'u', (byte)'n' }) >= 0 ? 1 : 0);
                // Fixed here; Unity reports the video's real frame size.
                width = 640;
                height = 360;
                time = 0d;
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private static uint ReadUInt32(byte[] d, int p) { return (uint)(d[p] << 24 | d[p + 1] << 16 | d[p + 2] << 8 | d[p + 3]); }

        private static int IndexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i + pattern.Length <= data.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
