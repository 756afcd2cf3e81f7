/*
 * Tests MediaPipeline on its own, without a game running. They check that the URL check accepts
 * YouTube links and gives a reason for refused ones, and that the tool check names the first
 * missing tool in a fixed order. They also check that DownloadAndConvert ends with the message of
 * the step that failed. Each test that touches files works in a fresh temp folder and deletes it
 * afterwards.
 */
using System;
using System.IO;
using BepInEx.Logging;
using LethalTubeTV;
using Xunit;

public class MediaPipelineTests
{
    [Theory]
    [InlineData(" https://www.youtube.com/watch?v=abc ", "https://www.youtube.com/watch?v=abc")]
    [InlineData("http://youtube.com/watch?v=abc", "http://youtube.com/watch?v=abc")]
    [InlineData("https://m.youtube.com/watch?v=abc", "https://m.youtube.com/watch?v=abc")]
    [InlineData("https://youtu.be/abc", "https://youtu.be/abc")]
    public void UrlCheckAcceptsYouTubeLinks(string raw, string expected)
    {
        // The first case shows that surrounding spaces are trimmed, while the scheme and the host
        // (http, the m. subdomain, youtu.be) are kept exactly as given.
        Assert.True(MediaPipeline.IsSupportedYouTubeUrl(raw, out string normalized, out string reason));
        Assert.Equal(expected, normalized);
        Assert.Equal(string.Empty, reason);
    }

    [Theory]
    [InlineData("", "YouTube 링크를 입력해 주세요.")]
    [InlineData("   ", "YouTube 링크를 입력해 주세요.")]
    [InlineData("youtube.com/watch?v=abc", "링크 형식이 이상해.")]
    [InlineData("ftp://youtube.com/abc", "http/https 링크만 지원해.")]
    [InlineData("https://notyoutube.com/watch?v=abc", "v0.1에서는 YouTube 링크만 지원해.")]
    [InlineData("https://youtube.com.evil.example/watch?v=abc", "v0.1에서는 YouTube 링크만 지원해.")]
    public void UrlCheckRefusesOthersWithTheirReason(string raw, string expectedReason)
    {
        // The last case shows that a host which only begins with youtube.com is refused like any
        // other site.
        Assert.False(MediaPipeline.IsSupportedYouTubeUrl(raw, out string normalized, out string reason));
        Assert.Equal(string.Empty, normalized);
        Assert.Equal(expectedReason, reason);
    }

    [Fact]
    public void CheckToolsReportsTheFirstMissingTool()
    {
        // Uses a unique folder per run, so earlier runs leave no tool files behind; the finally
        // block removes it.
        string dir = Path.Combine(Path.GetTempPath(), "ltt-tools-" + Guid.NewGuid().ToString("N"));
        string tools = Path.Combine(dir, "tools");
        Directory.CreateDirectory(tools);
        try
        {
            var pipeline = new MediaPipeline(dir, new ManualLogSource("test"));
            // The check order is yt-dlp.exe, then ffmpeg.exe, then deno.exe; the message starts
            // with the missing tool's name.
            Assert.StartsWith("yt-dlp.exe", pipeline.CheckTools().Message);
            File.WriteAllText(Path.Combine(tools, "yt-dlp.exe"), "");
            Assert.StartsWith("ffmpeg.exe", pipeline.CheckTools().Message);
            // ffmpeg.exe is written to the plugin folder rather than tools, and the check still
            // moves on to deno.exe, so ffmpeg is accepted there.
            File.WriteAllText(Path.Combine(dir, "ffmpeg.exe"), "");
            ToolCheckResult noDeno = pipeline.CheckTools();
            Assert.False(noDeno.Ok);
            Assert.StartsWith("deno.exe", noDeno.Message);
            File.WriteAllText(Path.Combine(tools, "deno.exe"), "");
            Assert.True(pipeline.CheckTools().Ok);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void DownloadAndConvertFailsWithTheFailingStepsMessage()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ltt-pipeline-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var pipeline = new MediaPipeline(dir, new ManualLogSource("test"));
            // Without tools, the call stops before any download and returns the missing-tools
            // text.
            Assert.Equal("필수 도구를 찾지 못했습니다.", pipeline.DownloadAndConvert("https://youtu.be/aaa", 480, null).Message);

            Media.InstallTools(Path.Combine(dir, "tools"));
            // No clip is made for "nope", so yt-dlp fails, and its error line follows the download
            // step's prefix.
            Assert.StartsWith("영상 다운로드 실패: ERROR: [youtube] nope: Video unavailable", pipeline.DownloadAndConvert("https://youtu.be/nope", 480, null).Message);

            // An odd frame size that the site's VP9 allows and H.264 in 4:2:0 refuses.
            Media.Clip("odd", "Odd size", 1, "321x241", "-c:v libvpx-vp9 -c:a libopus", "webm");
            // The download of the made webm succeeds, so this failure comes from the conversion
            // step.
            PipelineResult odd = pipeline.DownloadAndConvert("https://youtu.be/odd", 480, null);
            Assert.False(odd.Ok);
            Assert.StartsWith("ffmpeg 변환 실패: ", odd.Message);
        }
        finally { Directory.Delete(dir, true); }
    }
}
