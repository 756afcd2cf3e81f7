/*
 * Tests the plugin's patches on the game's boombox and the cleanup that puts devices back. Each
 * test starts a host game through Session. It then checks device state after frames pass, after
 * the session ends, or after the plugin object is destroyed.
 */
using System.IO;
using LethalTubeTV;
using UnityEngine;
using Xunit;

public class PatchTests : Session
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BoomboxBatteryWeightAndPocketFollowTheVanillaSetting(bool vanilla)
    {
        // The config is written before StartGame so the plugin reads this setting when it loads.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile()));
        File.WriteAllText(ConfigFile(), "[Boombox]\nUseVanillaBoombox = " + (vanilla ? "true" : "false") + "\n");
        StartGame();
        var boombox = World.Boombox;
        Assert.Equal(vanilla ? 1.19f : 1f, boombox.itemProperties.weight);

        boombox.StartMusic(true);
        boombox.insertedBattery.charge = 0.5f;
        // Frames let the boombox's Update run. Only in vanilla does the charge drain below 0.5;
        // with the plugin it is put back to 1.
        Frames(3);
        Assert.Equal(vanilla, boombox.insertedBattery.charge < 0.5f);
        Assert.Equal(!vanilla, boombox.insertedBattery.charge == 1f);

        boombox.PocketItem();
        Assert.True(boombox.isPocketed);
        // Pocketing stops the music only in vanilla mode.
        Assert.Equal(!vanilla, boombox.isPlayingMusic);
        // Only the stop made by pocketing is skipped.
        boombox.StartMusic(false);
        Assert.False(boombox.isPlayingMusic);
    }

    [Fact]
    public void VanillaBoomboxSoundIsMutedWhileThePluginPlaysAndRestoredAfter()
    {
        Media.Clip("aaa", "Test one", 2);
        StartWithDevicesOn();
        Add("https://youtu.be/aaa");
        Media.Until(() => BoomboxPlays());
        // While the plugin's audio plays, the boombox's own source stays muted.
        Assert.True(World.Boombox.boomboxAudio.mute);

        Click("■  전체 종료");
        Frames(2);
        Assert.False(BoomboxPlays());
        Assert.False(World.Boombox.boomboxAudio.mute);
    }

    [Fact]
    public void LeavingTheSessionResetsQueueHistoryAndPlayback()
    {
        Media.Clip("aaa", "Test one", 2);
        Media.Clip("long", "Long one", 20);
        StartWithDevicesOn();
        Add("https://youtu.be/aaa");
        Media.Until(() => TvPlays("current.mp4"));
        Add("https://youtu.be/long");
        Media.Until(() => TvPlays("queue_1.mp4"));

        // Shutting down the network ends the session. After a new host starts, the history list
        // must show neither earlier title.
        World.Network.Shutdown();
        Frames(2);
        Assert.False(WindowOpen());
        Assert.False(TvPlays(".mp4"));
        Assert.False(BoomboxPlays());
        World.Network.StartHost();
        Key(KeyCode.H);
        Click("재생 목록");
        Assert.DoesNotContain("Test one", Screen());
        Assert.DoesNotContain("Long one", Screen());
    }

    [Fact]
    public void DestroyingTheRuntimeRestoresTheDevices()
    {
        Media.Clip("aaa", "Test one", 2);
        StartWithDevicesOn();
        Add("https://youtu.be/aaa");
        Media.Until(() => TvPlays("current.mp4") && BoomboxPlays());

        // The runtime is destroyed directly rather than through a session end; one frame is enough
        // for the TV video to stop and the mute to be lifted.
        Object.Destroy(Plugin.Instance.gameObject);
        Frames(1);
        Assert.Null(Plugin.Instance);
        Assert.False(TvPlays(".mp4"));
        Assert.False(World.Boombox.boomboxAudio.mute);
    }
}
