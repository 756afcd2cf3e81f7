/*
 * End-to-end playback tests on a host game. They cover tool setup reported in the window, a video
 * on the TV with its sound on the boombox, preloading of queued items, and moving on to the next
 * item.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class PlaybackTests : Session
{
    [Fact]
    public void ToolSetupReportsReadyOrItsFailureInTheWindow()
    {
        Media.InstallTools(Media.PluginTools);
        StartGame();
        Key(KeyCode.H);
        Add("https://youtu.be/aaa");
        // With tools installed, the add shows the preparing status at once.
        Assert.Contains("● 준비 중", Screen());
        QuitGame();

        // Tool downloads go to a closed local port, so once the folder is gone the automatic setup
        // fails and the window says so.
        Directory.Delete(Media.PluginTools, true);
        StartGame();
        Key(KeyCode.H);
        Add("https://youtu.be/aaa");
        Assert.Contains("필수 도구 자동 준비에 실패했습니다: ", Screen());
    }

    [Fact]
    public void AddPlaysTheVideoOnTheTvAndItsSoundOnTheBoombox()
    {
        Media.Clip("aaa", "Test one", 2);
        StartWithDevicesOn();
        Add("https://notyoutube.com/watch?v=aaa");
        Assert.Contains("v0.1에서는 YouTube 링크만 지원해.", Screen());

        Add("https://youtu.be/aaa");
        Media.Until(() => TvPlays("current.mp4") && BoomboxPlays());
        Assert.Contains("Test one", Screen());
    }

    [Fact]
    public void QueuedItemsArePreloadedWhileAnotherPlays()
    {
        Media.Clip("long", "Long one", 20);
        Media.Clip("bbb", "Webm two", 2, codecs: "-c:v libvpx-vp9 -c:a libopus", ext: "webm");
        StartWithDevicesOn();
        Add("https://youtu.be/long");
        Media.Until(() => TvPlays("current.mp4"));
        Add("https://www.youtube.com/watch?v=bbb");
        Click("재생 목록");
        // The second item reaches the ready state while the long first one is still on the TV, and
        // its converted file is written to the cache as queue_1.mp4.
        Media.Until(() => Screen().Contains("[준비 완료]"));
        Assert.True(TvPlays("current.mp4"));
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "cache", "queue_1.mp4")));
    }

    [Fact]
    public void AtTheEndTheNextQueuedItemPlaysAndTheTvPowerPausesIt()
    {
        Media.Clip("aaa", "Test one", 2);
        Media.Clip("bbb", "Webm two", 2, codecs: "-c:v libvpx-vp9 -c:a libopus", ext: "webm");
        StartWithDevicesOn();
        Add("https://youtu.be/aaa");
        Add("https://youtu.be/bbb");
        Media.Until(() => TvPlays("queue_1.mp4"));
        Assert.Contains("Webm two", Screen());

        // Turning the TV off stops its video but not the boombox audio.
        World.Tv.TurnTVOnOff(false);
        Assert.False(World.Tv.tvOn);
        Assert.False(TvPlays("queue_1.mp4"));
        Assert.True(BoomboxPlays());
    }
}
