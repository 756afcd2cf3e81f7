using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One run of the host game with the plugin loaded, in its own BepInEx folder.</summary>
public abstract class Session : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));
    protected GameWorld World;

    protected GameWorld StartGame()
    {
        Environment.SetEnvironmentVariable("BEPINEX_ROOT", Root);
        World = GameWorld.Start();
        return World;
    }

    /// <summary>Ends the process's game: every object destroyed and the patches removed.</summary>
    protected void QuitGame()
    {
        EngineLoop.Reset();
        new Harmony("elnevex.lethaltubetv").UnpatchAll("elnevex.lethaltubetv");
    }

    protected static void Frames(int n) { for (int i = 0; i < n; i++) EngineLoop.Tick(); }
    protected static void Key(KeyCode key) { EngineLoop.PressKey(key); EngineLoop.Tick(); }
    protected static void Click(string label) { EngineLoop.Click(label); EngineLoop.Tick(); Assert.False(EngineLoop.LastClickMissed, "no button " + label); }
    protected static void Type(string text) { EngineLoop.TypeText(text); EngineLoop.Tick(); }
    protected static string Screen() { return string.Join("\n", EngineLoop.LastScreen); }
    protected static bool WindowOpen() { return EngineLoop.LastScreen.Any(d => d.Kind == "button" && d.Text == "×"); }
    protected string ConfigFile() { return Path.Combine(Root, "config", "elnevex.lethaltubetv.cfg"); }

    public void Dispose()
    {
        QuitGame();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
