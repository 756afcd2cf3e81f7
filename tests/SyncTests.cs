/*
 * Runs the game as a TCP host in this process and joins a RemotePlayer client over loopback,
 * checking that the host's playlist reaches the client and that client actions change the host's
 * playback. HostWith builds the shared setup: it registers clips, starts the host on a free port,
 * adds videos through the host's window, and connects the client only once they have loaded. Each
 * test then acts through the client with Do or Add, waits on the host's own Screen for the effect,
 * and then checks what the client shows.
 */
using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>This process's game is the host; a RemotePlayer joins it over loopback TCP.</summary>
public class SyncTests : Session
{
    /// <summary>The host starts with its window and playlist open and the videos added from it, each one downloaded; then a client joins.</summary>
    private RemotePlayer HostWith(params string[] ids)
    {
        Media.Clip("aaa", "Test one", 2);
        Media.Clip("long", "Long one", 20);
        Media.Clip("ccc", "Third clip", 2);
        int port = RemotePlayer.FreePort();
        StartWithDevicesOn(TcpTransport.Host(port));
        Click("재생 목록");
        // The first id plays at once and the rest queue from 1, so HostWith("long", "aaa") leaves
        // Long one playing and Test one as item 1.
        foreach (string id in ids) Add("https://youtu.be/" + id);
        // The wait covers title loading and the TV playing an mp4, so the client joins a host that
        // already has a current video.
        Media.Until(() => !Screen().Contains("제목을 불러오는 중...") && TvPlays(".mp4"));
        var client = new RemotePlayer(port);
        // The client's window lists the host's current video once the handshake and a snapshot are through.
        client.Sees("label: ▶  재생 중");
        return client;
    }

    [Fact]
    public void ClientGetsTheHostsQueueOnJoiningAndItsAddReachesTheHost()
    {
        using var client = HostWith("long", "aaa");
        client.Sees("▶  재생 중\n    Long one\n" + "label: 1.  Test one");

        // The client's add is applied on the host, where the new clip becomes item 2 behind Test
        // one.
        client.Add("https://youtu.be/ccc");
        Media.Until(() => Screen().Contains("2.  Third clip"));
        client.Sees("2.  Third clip");
    }

    [Fact]
    public void ClientNextTrackPlaysTheHostsNextItem()
    {
        using var client = HostWith("long", "aaa");
        client.Sees("1.  Test one");
        client.Do("click 다음 곡");
        Media.Until(() => Screen().Contains("▶  재생 중\n    Test one"));
        client.Sees("✓  Long one");
    }

    [Fact]
    public void ClientStopClearEndsTheHostsPlayback()
    {
        using var client = HostWith("long", "aaa");
        client.Sees("1.  Test one");
        client.Do("click ■  전체 종료");
        Media.Until(() => Screen().Contains("재생 목록이 비어 있습니다."));
        Assert.False(TvPlays(".mp4"));
        client.Sees("재생 목록이 비어 있습니다.");
    }

    [Fact]
    public void ClientDeleteRemovesTheHostsQueuedItem()
    {
        using var client = HostWith("long", "aaa");
        client.Sees("1.  Test one");
        client.Do("click 삭제");
        Media.Until(() => Screen().Contains("대기열에서 삭제했습니다: Test one"));
        // The count includes the playing item: Long one plus Test one made 2, and the delete
        // leaves 1.
        client.Sees("재생 목록  ·  1");
    }

    [Fact]
    public void ClientShuffleShufflesTheHostsQueue()
    {
        using var client = HostWith("long", "aaa", "ccc");
        client.Sees("2.  Third clip");
        client.Do("click 셔플");
        Media.Until(() => Screen().Contains("다음 2곡의 순서를 섞었습니다."));
    }

    [Fact]
    public void ClientReplaysAndDeletesTheHostsHistory()
    {
        // Test one lasts 2 and plays first, so it soon moves to history while Long one plays.
        using var client = HostWith("aaa", "long");
        Media.Until(() => Screen().Contains("✓  Test one"));
        client.Sees("✓  Test one");
        client.Do("click 재생");
        Media.Until(() => Screen().Contains("▶  재생 중\n    Test one"));
        // Replaying the history item makes Long one, which was playing, the new history entry.
        client.Sees("✓  Long one");

        client.Do("click 삭제");
        Media.Until(() => Screen().Contains("재생 기록에서 삭제했습니다: Long one"));
        client.Sees("재생 목록  ·  1");
    }

    [Fact]
    public void ClientTakesTheHostsSnapshotWhileTheHostWaitsForItsNextItem()
    {
        Media.Clip("aaa", "Test one", 2);
        // Its conversion outlasts aaa, so the host waits with no current video.
        Media.Clip("slow", "Slow one", 150, "640x480", "-c:v libvpx-vp9 -deadline realtime -cpu-used 8 -c:a libopus", "webm");
        int port = RemotePlayer.FreePort();
        StartWithDevicesOn(TcpTransport.Host(port));
        Click("재생 목록");
        // Unlike HostWith, the client joins before anything is added, so everything it shows
        // arrives as later updates.
        using var client = new RemotePlayer(port);
        Add("https://youtu.be/aaa");
        Add("https://youtu.be/slow");
        Media.Until(() => Screen().Contains("다음 영상 미리 받기 마무리 중"), 60);

        // The client gets the history while the host still has no current video.
        client.Sees("✓  Test one");
        Assert.Contains("다음 영상 미리 받기 마무리 중", Screen());
        Media.Until(() => Screen().Contains("▶  재생 중\n    Slow one"), 60);
    }

    [Fact]
    public void HostRefusesAReceivedUrlThatFailsItsCheck()
    {
        // Console.Error is captured so the host's rejection message can be waited for.
        var log = new StringWriter();
        TextWriter error = Console.Error;
        Console.SetError(log);
        try
        {
            using var client = HostWith("long");
            // A query of 2100 characters makes the URL fail the host's length check.
            client.Add("https://youtu.be/aaa?t=" + new string('1', 2100));
            Media.Until(() => log.ToString().Contains("Rejected invalid network URL from client 1 AddUrl request: empty or too long."), 10);
            // Only Long one remains, so the refused URL was never queued.
            Assert.Contains("재생 목록  ·  1", Screen());
        }
        finally
        {
            // Restoring the original writer keeps later tests from writing into this StringWriter.
            Console.SetError(error);
        }
    }
}
