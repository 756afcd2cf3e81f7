using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>The outside tools and clips the media tests use: the tools install script and ffmpeg's test sources.</summary>
public static class Media
{
    public static readonly string PluginTools = Path.Combine(AppContext.BaseDirectory, "tools");
    public static readonly string Clips = Path.Combine(Path.GetTempPath(), "plugin-test-clips");

    static Media()
    {
        // No test reaches the web: the tool downloads go to a closed local port.
        Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("YTDLP_CLIPS_DIR", Clips);
        Directory.CreateDirectory(Clips);
    }

    public static void InstallTools(string folder)
    {
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "tools", "install"))) repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar));
        Run("bash", "\"" + Path.Combine(repo, "stubs", "tools", "install") + "\" \"" + folder + "\"");
    }

    /// <summary>A clip for the video id, made once: a test pattern and a tone of the given length, size and codecs.</summary>
    public static void Clip(string id, string title, int seconds, string size = "320x240", string codecs = "-c:v libx264 -pix_fmt yuv420p -c:a aac", string ext = "mp4")
    {
        string path = Path.Combine(Clips, id + "." + ext);
        if (File.Exists(path)) return;
        Run("ffmpeg", "-y -loglevel error -f lavfi -i testsrc=size=" + size + ":rate=30 -f lavfi -i sine=frequency=440 -t " + seconds
            + " -metadata title=\"" + title + "\" " + codecs + " \"" + path + "\"");
    }

    /// <summary>Frames pass in real time until the condition holds.</summary>
    public static void Until(Func<bool> condition, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out; screen:\n" + string.Join("\n", EngineLoop.LastScreen));
            EngineLoop.Tick();
            System.Threading.Thread.Sleep((int)(EngineLoop.FrameSeconds * 1000));
        }
    }

    static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardError = true });
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, file + ": " + error);
    }
}
