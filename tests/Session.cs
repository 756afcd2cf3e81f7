/*
 * A base class for host-game tests: each instance gets its own BepInEx root under temp, starts the
 * game through GameWorld, drives frames, keys, clicks and typing through EngineLoop, and reads
 * state from the last drawn screen. Dispose quits the game and deletes the root. Test
 * parallelization is off because the engine loop, environment variables and Harmony patches are
 * shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One run of the host game with the plugin loaded, in its own BepInEx folder.</summary>
public abstract class Session : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
    protected GameWorld World;

    protected GameWorld StartGame(Unity.Netcode.Transport transport = null)
    {
        // Set before Start so the plugin's config and other BepInEx files land under this test's
        // Root, where ConfigFile looks.
        Environment.SetEnvironmentVariable("BEPINEX_ROOT", Root);
        World = GameWorld.Start(transport);
        return World;
    }

    /// <summary>Ends the process's game: every object destroyed and the patches removed.</summary>
    protected void QuitGame()
    {
        EngineLoop.Reset();
        // Removing the patches by the plugin's Harmony id lets the next StartGame in the same
        // process patch again.
        new Harmony("elnevex.lethaltubetv").UnpatchAll("elnevex.lethaltubetv");
    }

    protected static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Tick(); }
    protected static void Key(KeyCode key) { EngineLoop.PressKey(key); EngineLoop.Tick(); }
    /// <summary>
    /// Asserts the label matched a button, so a typo fails here instead of later.
    /// </summary>
    protected static void Click(string label) { EngineLoop.Click(label); EngineLoop.Tick(); Assert.False(EngineLoop.LastClickMissed, "no button " + label); }
    protected static void Type(string text) { EngineLoop.TypeText(text); EngineLoop.Tick(); }
    protected static string Screen() { return string.Join("\n", EngineLoop.LastScreen); }
    /// <summary>
    /// The window counts as open when its × close button was drawn.
    /// </summary>
    protected static bool WindowOpen() { return EngineLoop.LastScreen.Any(d => d.Kind == "button" && d.Text == "×"); }
    protected string ConfigFile() { return Path.Combine(Root, "config", "elnevex.lethaltubetv.cfg"); }

    protected static bool TvPlays(string file) { return Resources.FindObjectsOfTypeAll<VideoPlayer>().Any(v => v.isPlaying && v.url.EndsWith(file)); }
    /// <summary>
    /// The plugin's audio is told apart from the boombox's own by its clip name.
    /// </summary>
    protected bool BoomboxPlays() { return World.Boombox.GetComponentsInChildren<AudioSource>().Any(a => a.isPlaying && a.clip != null && a.clip.name == "LethalTubeTV_SynchronizedAudio"); }

    protected void StartWithDevicesOn(Unity.Netcode.Transport transport = null)
    {
        Media.InstallTools(Media.PluginTools);
        StartGame(transport);
        World.Tv.TurnTVOnOff(true);
        World.Boombox.StartMusic(true);
        Key(KeyCode.H);
    }

    /// <summary>Adds the URL from the window, again while the window asks to wait for the tool setup.</summary>
    protected static void Add(string url)
    {
        // Retries on each Until pass until the window stops showing the tool-setup wait message.
        Media.Until(() => { Type(url); Click("＋  추가 / 재생"); return !Screen().Contains("필수 도구를 자동으로 준비 중입니다."); });
    }

    public void Dispose()
    {
        QuitGame();
        // An IOException while deleting is ignored, so a file left in use does not fail the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
