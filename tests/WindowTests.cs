/*
 * Drives the game's playlist window in one process without networking. Each test registers clips
 * with Media, starts the devices, adds links, clicks buttons by label and checks Screen for the
 * text each action should produce. Media.Until waits on downloads and title loading, and Frames
 * advances a fixed number of updates when an effect should appear within a frame or two. Other
 * tests cover the volume sliders and their config keys, the now-playing HUD's distance setting,
 * and the Language setting, which is read from the config file when the game starts.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class WindowTests : Session
{
    /// <summary>
    /// Long one lasts 20 and the others 2, so Long one stays current while the short clips sit
    /// queued or finish quickly.
    /// </summary>
    static void Clips()
    {
        Media.Clip("long", "Long one", 20);
        Media.Clip("aaa", "Test one", 2);
        Media.Clip("ccc", "Third clip", 2);
    }

    /// <summary>
    /// Single throws unless exactly one AudioSource under the device is playing, so a silent device
    /// or two playing sources fail the test.
    /// </summary>
    static AudioSource PlayingAudio(Component device) { return device.GetComponentsInChildren<AudioSource>().Single(a => a.isPlaying); }

    [Fact]
    public void UrlsQueueInOrderAndNextTrackPlaysTheHead()
    {
        Clips();
        StartWithDevicesOn();
        Add("https://youtu.be/long");
        Add("https://youtu.be/aaa");
        Add("https://youtu.be/ccc");
        Click("재생 목록");
        // Both queued clips must be downloaded before the next-track button can switch to the head
        // at once.
        Media.Until(() => Screen().Contains("1.  Test one\n    [준비 완료]") && Screen().Contains("2.  Third clip\n    [준비 완료]"));

        Click("다음 곡");
        Assert.Contains("▶  재생 중\n    Test one", Screen());
        Assert.Contains("✓  Long one", Screen());
        // Once Test one starts playing, Third clip moves up from 2 to 1.
        Assert.Contains("1.  Third clip", Screen());
    }

    [Fact]
    public void PlaylistDeletesShufflesAndStopClearsAll()
    {
        Clips();
        StartWithDevicesOn();
        Add("https://youtu.be/long");
        Add("https://youtu.be/aaa");
        Add("https://youtu.be/ccc");
        Click("재생 목록");
        Click("셔플");
        // Shuffle counts only the two queued clips, not the playing Long one.
        Assert.Contains("다음 2곡의 순서를 섞었습니다.", Screen());
        Media.Until(() => Screen().Contains("Test one") && Screen().Contains("Third clip"));

        Click("삭제");
        Assert.Contains("대기열에서 삭제했습니다: ", Screen());
        // The count covers the playing clip plus the queue: 3 before the delete, 2 after.
        Assert.Contains("재생 목록  ·  2", Screen());
        // Shuffle needs two queued items.
        Assert.DoesNotContain("button: 셔플", Screen());

        Click("■  전체 종료");
        Assert.Contains("재생 목록이 비어 있습니다.", Screen());
        Assert.False(TvPlays(".mp4"));
        // Nothing left to skip to.
        Assert.Contains("button (disabled): 다음 곡", Screen());
    }

    [Fact]
    public void RemovingTheItemNextTrackWaitsForKeepsTheCurrentPlaying()
    {
        Clips();
        StartWithDevicesOn();
        Add("https://youtu.be/long");
        Media.Until(() => TvPlays("current.mp4"));
        Add("https://youtu.be/ccc");
        // ccc has just been added and is not downloaded yet, so next-track only arms an automatic
        // switch.
        Click("다음 곡");
        Assert.Contains("다음 영상을 미리 받는 중입니다. 준비되는 즉시 자동으로 넘어갑니다.", Screen());

        Click("재생 목록");
        Click("삭제");
        // Deleting the pending item cancels the armed switch.
        Assert.Contains("· 다음 영상이 없습니다", Screen());
        Frames(2);
        // Two frames give a cancelled switch time to stop the current clip, if it were going to.
        Assert.True(TvPlays("current.mp4"));
        Assert.Contains("▶  재생 중\n    Long one", Screen());
    }

    [Fact]
    public void HistoryReplaysAndDeletesPlayedItems()
    {
        Clips();
        StartWithDevicesOn();
        Add("https://youtu.be/aaa");
        Add("https://youtu.be/long");
        Add("https://youtu.be/ccc");
        Click("재생 목록");
        // Test one runs 2, so it ends first and is shown as played while Long one plays and Third
        // clip is queued.
        Media.Until(() => Screen().Contains("✓  Test one\n    [재생 완료]") && TvPlays(".mp4"));
        // One queued item and one played item are enough to shuffle.
        Assert.Contains("button: 셔플", Screen());

        Click("재생");
        Media.Until(() => TvPlays(".mp4"));
        Assert.Contains("▶  재생 중\n    Test one", Screen());
        Assert.Contains("✓  Long one", Screen());

        Click("삭제");
        Assert.Contains("재생 기록에서 삭제했습니다: Long one", Screen());
        // No ✓ remains, because Test one left history when it was replayed and Long one was just
        // deleted.
        Assert.DoesNotContain("✓", Screen());
    }

    [Fact]
    public void VolumeSlidersSetThePlayingSourcesAndTheConfig()
    {
        Media.Clip("aaa", "Test one", 2);
        StartWithDevicesOn();
        // The radio is switched on so the cruiser also has a playing source to check.
        World.Cruiser.radioOn = true;
        Add("https://youtu.be/aaa");
        Media.Until(() => TvPlays("current.mp4") && BoomboxPlays() && World.Cruiser.GetComponentsInChildren<AudioSource>().Any(a => a.isPlaying));

        // Sliders 1, 2 and 3 map to the TV, boombox and cruiser, as the three asserts below show.
        EngineLoop.SetSlider(1, 0.5f);
        EngineLoop.SetSlider(2, 0.3f);
        EngineLoop.SetSlider(3, 0.2f);
        // One frame lets the new slider values reach the playing sources and the config file.
        Frames(1);
        Assert.Equal(0.5f, PlayingAudio(World.Tv).volume);
        Assert.Equal(0.3f, PlayingAudio(World.Boombox).volume);
        Assert.Equal(0.2f, PlayingAudio(World.Cruiser).volume);
        string config = File.ReadAllText(ConfigFile());
        Assert.Contains("YouTubeVolume = 0.5", config);
        Assert.Contains("BoomboxVolume = 0.3", config);
        Assert.Contains("CruiserVolume = 0.2", config);
    }

    [Fact]
    public void NowPlayingHudShowsWithinItsDistanceOfAPlayingDevice()
    {
        Media.Clip("long", "Long one", 20);
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile()));
        // The config is written before StartWithDevicesOn so the game reads the 5-unit HUD
        // distance at start.
        File.WriteAllText(ConfigFile(), "[UI]\nNowPlayingHudDistance = 5\n");
        StartWithDevicesOn();
        Add("https://youtu.be/long");
        Media.Until(() => TvPlays("current.mp4"));
        // With the window closed by ×, the now-playing HUD is expected on screen.
        Click("×");
        Assert.Contains("▶ 현재 재생", Screen());
        Assert.Contains("label: Long one", Screen());

        // At x=9 the player is outside the 5-unit distance and the HUD hides, while moving to x=6
        // brings it back.
        World.Player.transform.position = new Vector3(9f, 0f, 0f);
        Frames(1);
        Assert.DoesNotContain("Long one", Screen());
        World.Player.transform.position = new Vector3(6f, 0f, 0f);
        Frames(1);
        Assert.Contains("label: Long one", Screen());
    }

    [Theory]
    [InlineData("English", "NEXT TRACK", "Enter a YouTube link.")]
    [InlineData("Japanese", "次の曲", "YouTubeのURLを入力してください。")]
    [InlineData("ChineseSimplified", "下一首", "请输入 YouTube 链接。")]
    public void LanguageSettingSwitchesLabelsAndStatuses(string language, string next, string enterLink)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile()));
        // The language is written to the config before StartGame, because it is read at start.
        File.WriteAllText(ConfigFile(), "[UI]\nLanguage = " + language + "\n");
        StartGame();
        Key(KeyCode.H);
        // The add button's text changes with the language, so it is found by an ASCII or
        // full-width plus sign.
        Click(EngineLoop.LastScreen.First(d => d.Kind == "button" && (d.Text.Contains('+') || d.Text.Contains('＋'))).Text);
        // With nothing added yet, next-track is shown disabled in the chosen language.
        Assert.Contains("button (disabled): " + next, Screen());
        Assert.Contains("label: " + enterLink, Screen());
    }
}
