using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

/// <summary>
/// A second player: the example run as a client in its own process, from its own copy of the build
/// (so its tools, cache and BepInEx folder are its own), driven through its standard input. While
/// it is awaited, this process's game (the host) keeps ticking in real time.
/// </summary>
public sealed class RemotePlayer : IDisposable
{
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "plugin-client-" + Guid.NewGuid().ToString("N"));
    private readonly BlockingCollection<string> _output = new BlockingCollection<string>();
    private readonly Process _process;
    private readonly StringBuilder _log = new StringBuilder();
    private string _lastScreen = string.Empty;

    public RemotePlayer(int port)
    {
        Directory.CreateDirectory(_folder);
        foreach (string file in new[] { "Example.dll", "Example.deps.json", "Example.runtimeconfig.json", "LethalTubeTV.dll", "Stubs.dll", "0Harmony.dll" })
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(_folder, file));
        }
        Media.InstallTools(Path.Combine(_folder, "tools"));
        var start = new ProcessStartInfo("dotnet", "Example.dll --client --port " + port)
        {
            WorkingDirectory = _folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardInputEncoding = new UTF8Encoding(false),
        };
        start.Environment["BEPINEX_ROOT"] = Path.Combine(_folder, "BepInEx");
        _process = Process.Start(start);
        _process.OutputDataReceived += (sender, e) => { if (e.Data != null) _output.Add(e.Data); };
        _process.ErrorDataReceived += (sender, e) => { lock (_log) _log.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Do("key H");
        Do("click 재생 목록");
    }

    public void Do(string line) { _process.StandardInput.WriteLine(line); }

    /// <summary>The client's screen, asked for with its `screen` command.</summary>
    public string Screen()
    {
        Do("screen");
        var lines = new StringBuilder();
        var clock = Stopwatch.StartNew();
        while (true)
        {
            Assert.True(clock.Elapsed.TotalSeconds < 30 && !_process.HasExited, "the client did not answer");
            if (!_output.TryTake(out string line, (int)(EngineLoop.FrameSeconds * 1000))) { EngineLoop.Tick(); continue; }
            if (line == "--") return _lastScreen = lines.ToString();
            lines.Append(line).Append('\n');
        }
    }

    public void Sees(string text)
    {
        var clock = Stopwatch.StartNew();
        while (!Screen().Contains(text))
        {
            Assert.True(clock.Elapsed.TotalSeconds < 30, "the client did not show " + text + "; its screen:\n" + _lastScreen + "\nits log:\n" + _log);
            Pass();
        }
    }

    /// <summary>A few frames pass in real time on both sides.</summary>
    private static void Pass()
    {
        for (int i = 0; i < 3; i++) { EngineLoop.Tick(); System.Threading.Thread.Sleep((int)(EngineLoop.FrameSeconds * 1000)); }
    }

    /// <summary>Adds the URL from the client's window, again until the client is connected and sends it.</summary>
    public void Add(string url)
    {
        var clock = Stopwatch.StartNew();
        for (; ; Pass())
        {
            Do("type " + url);
            Do("click ＋  추가 / 재생");
            if (Screen().Contains("방장에게 YouTube 링크를 보냈어.")) return;
            Assert.True(clock.Elapsed.TotalSeconds < 30, "the client did not send " + url + "; its screen:\n" + _lastScreen + "\nits log:\n" + _log);
        }
    }

    public void Dispose()
    {
        try { Do("quit"); } catch (IOException) { }
        if (!_process.WaitForExit(5000)) _process.Kill();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}
