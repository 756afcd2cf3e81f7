/*
 * Tests plugin loading and its window. They check that every patch target is hooked and that only
 * one runtime object exists. They also check that the settings are written with defaults and read
 * back on the next start, and that the open key works only near a device and blocks game input
 * while the window is open.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using LethalTubeTV;
using UnityEngine;
using Xunit;

public class PluginTests : Session
{
    [Fact]
    public void LoadAppliesEveryPatchAndCreatesTheRuntimeOnce()
    {
        var world = StartGame();
        // Patched methods are compared by type and method name, so each listed target must appear
        // among Harmony's patches.
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (string target in new[] { "GameNetworkManager.Start", "StartOfRound.Awake", "PlayerControllerB.ConnectClientToPlayerObject",
            "BoomboxItem.Update", "BoomboxItem.StartMusic", "BoomboxItem.PocketItem", "BoomboxItem.Start",
            "PlayerControllerB.Crouch_performed", "TVScript.TurnTVOnOff", "QuickMenuManager.OpenQuickMenu" })
        {
            Assert.Contains(target, patched);
        }
        Assert.Single(Resources.FindObjectsOfTypeAll<Plugin>());

        // Connecting the player and creating a StartOfRound run patched hooks again, yet there
        // must still be one Plugin.
        world.Player.ConnectClientToPlayerObject();
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Frames(2);
        Assert.Single(Resources.FindObjectsOfTypeAll<Plugin>());
    }

    [Fact]
    public void SettingsAreWrittenAndReadBackOnTheNextStart()
    {
        StartGame();
        string text = File.ReadAllText(ConfigFile());
        foreach (string key in new[] { "Language = Korean", "OpenKey = H", "InteractionDistance = 4.5", "TVResolution = 480", "UseVanillaBoombox = false",
            "YouTubeVolume = 0.25", "BoomboxVolume = 0.6", "CruiserVolume = 0.7", "CruiserMaxDistance = 22", "ShowNowPlayingHud = true", "NowPlayingHudDistance = 10" })
        {
            Assert.Contains(key, text);
        }
        QuitGame();

        // The quit between starts removes the patches, so the second start loads the edited
        // language and key afresh.
        File.WriteAllText(ConfigFile(), text.Replace("Language = Korean", "Language = English").Replace("OpenKey = H", "OpenKey = F"));
        StartGame();
        Key(KeyCode.H);
        Assert.False(WindowOpen());
        Key(KeyCode.F);
        Assert.Contains("SHIP TV  •  BOOMBOX  •  CRUISER RADIO", Screen());
    }

    [Fact]
    public void OpenKeyNearADeviceOpensTheWindowAndVetoesGameInput()
    {
        var world = StartGame();
        Key(KeyCode.H);
        Assert.True(WindowOpen());
        // While the window is open, crouching, the quick menu and player input are all held off;
        // closing it with × gives them back.
        world.Crouch();
        world.QuickMenu.OpenQuickMenu();
        Assert.False(world.Player.isCrouching);
        Assert.False(world.QuickMenu.isMenuOpen);
        Assert.False(world.Settings.playerInput.inputIsActive);

        Click("×");
        Assert.False(WindowOpen());
        Assert.True(world.Settings.playerInput.inputIsActive);
        world.Crouch();
        Assert.True(world.Player.isCrouching);

        // Forty units away is far beyond the 4.5 interaction distance, so the key does nothing.
        world.Player.transform.position = new Vector3(40f, 0f, 0f);
        Key(KeyCode.H);
        Assert.False(WindowOpen());
    }
}
