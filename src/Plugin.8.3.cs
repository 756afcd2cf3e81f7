using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;

namespace LethalTubeTV
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "LethalTubeTV";
        public const string PLUGIN_NAME = "LethalTubeTV";
        public const string PLUGIN_VERSION = "0.3.1";
    }

    internal readonly struct ToolSetupResult
    {
        internal readonly bool Ok;
        internal readonly string Message;

        private ToolSetupResult(bool ok, string message)
        {
            Ok = ok;
            Message = message ?? string.Empty;
        }

        internal static ToolSetupResult Success()
        {
            return new ToolSetupResult(true, string.Empty);
        }

        internal static ToolSetupResult Fail(string message)
        {
            return new ToolSetupResult(false, message);
        }
    }

    internal sealed class ToolBootstrapper
    {
        private const string YtDlpUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";
        private const string DenoUrl = "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip";
        private const string FfmpegUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

        private readonly string _pluginDir;
        private readonly string _toolsDir;
        private readonly ManualLogSource _log;

        internal ToolBootstrapper(string pluginDir, ManualLogSource log)
        {
            _pluginDir = pluginDir;
            _toolsDir = Path.Combine(pluginDir, "tools");
            _log = log;
        }

        internal ToolSetupResult EnsureTools(Action<string> progress)
        {
            try
            {
                Directory.CreateDirectory(_toolsDir);
                if (progress != null) progress("필수 도구 확인 중...");

                EnsureYtDlp(progress);
                EnsureDeno(progress);
                EnsureFfmpeg(progress);

                string ytDlp = Path.Combine(_toolsDir, "yt-dlp.exe");
                string deno = Path.Combine(_toolsDir, "deno.exe");
                string ffmpeg = Path.Combine(_toolsDir, "ffmpeg.exe");

                if (!File.Exists(ytDlp)) return ToolSetupResult.Fail("yt-dlp.exe 자동 준비에 실패했습니다.");
                if (!File.Exists(deno)) return ToolSetupResult.Fail("deno.exe 자동 준비에 실패했습니다.");
                if (!File.Exists(ffmpeg)) return ToolSetupResult.Fail("ffmpeg.exe 자동 준비에 실패했습니다.");

                if (progress != null) progress("필수 도구 준비 완료!");
                _log.LogInfo("Automatic tool setup complete.");
                _log.LogInfo("yt-dlp: " + ytDlp);
                _log.LogInfo("Deno: " + deno);
                _log.LogInfo("ffmpeg: " + ffmpeg);
                return ToolSetupResult.Success();
            }
            catch (Exception ex)
            {
                _log.LogError("Automatic tool setup failed: " + ex);
                return ToolSetupResult.Fail("필수 도구 자동 준비에 실패했습니다: " + ex.Message);
            }
        }

        private void EnsureYtDlp(Action<string> progress)
        {
            string destination = Path.Combine(_toolsDir, "yt-dlp.exe");
            if (IsNonEmptyFile(destination))
            {
                _log.LogInfo("Bundled/local yt-dlp already exists.");
                return;
            }

            if (progress != null) progress("yt-dlp 다운로드 준비 중...");
            DownloadFile(YtDlpUrl, destination, "yt-dlp", progress);
            if (!IsNonEmptyFile(destination)) throw new IOException("yt-dlp.exe 다운로드 파일이 비어 있습니다.");
        }

        private void EnsureDeno(Action<string> progress)
        {
            string destination = Path.Combine(_toolsDir, "deno.exe");
            if (IsNonEmptyFile(destination))
            {
                _log.LogInfo("Bundled/local Deno already exists.");
                return;
            }

            string zipPath = Path.Combine(_toolsDir, "deno.download.zip");
            try
            {
                if (progress != null) progress("Deno 다운로드 준비 중...");
                DownloadFile(DenoUrl, zipPath, "Deno", progress);
                if (progress != null) progress("Deno 압축 푸는 중...");
                ExtractSingleExecutable(zipPath, "deno.exe", destination);
                if (!IsNonEmptyFile(destination)) throw new IOException("Deno 압축에서 deno.exe를 찾지 못했습니다.");
            }
            finally
            {
                SafeDelete(zipPath);
            }
        }

        private void EnsureFfmpeg(Action<string> progress)
        {
            string destination = Path.Combine(_toolsDir, "ffmpeg.exe");
            if (IsNonEmptyFile(destination))
            {
                _log.LogInfo("Bundled/local ffmpeg already exists.");
                return;
            }

            string zipPath = Path.Combine(_toolsDir, "ffmpeg.download.zip");
            try
            {
                if (progress != null) progress("ffmpeg 다운로드 준비 중...");
                DownloadFile(FfmpegUrl, zipPath, "ffmpeg", progress);
                if (progress != null) progress("ffmpeg 압축 푸는 중...");
                ExtractSingleExecutable(zipPath, "ffmpeg.exe", destination);
                if (!IsNonEmptyFile(destination)) throw new IOException("ffmpeg 압축에서 ffmpeg.exe를 찾지 못했습니다.");
            }
            finally
            {
                SafeDelete(zipPath);
            }
        }

        private void DownloadFile(string url, string destination, string displayName, Action<string> progress)
        {
            string tempPath = destination + ".download";
            SafeDelete(tempPath);

            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(15);
                client.DefaultRequestHeaders.UserAgent.Clear();
                client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LethalTubeTV", "0.3.1"));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));

                _log.LogInfo("Downloading " + displayName + " from " + url);
                using (HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;
                    using (Stream source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan))
                    {
                        byte[] buffer = new byte[131072];
                        long downloaded = 0;
                        int lastPercent = -10;
                        while (true)
                        {
                            int read = source.Read(buffer, 0, buffer.Length);
                            if (read <= 0) break;
                            output.Write(buffer, 0, read);
                            downloaded += read;
                            if (total.HasValue && total.Value > 0)
                            {
                                int percent = (int)(downloaded * 100 / total.Value);
                                if (percent >= lastPercent + 5 || percent == 100)
                                {
                                    lastPercent = percent;
                                    if (progress != null) progress(string.Format("{0} 다운로드 중... {1}%", displayName, percent));
                                }
                            }
                            else if ((downloaded % (10 * 1024 * 1024)) < buffer.Length)
                            {
                                if (progress != null) progress(string.Format("{0} 다운로드 중... {1:0} MiB", displayName, downloaded / 1024.0 / 1024.0));
                            }
                        }
                        output.Flush();
                    }
                }
            }

            if (!IsNonEmptyFile(tempPath)) throw new IOException(displayName + " 다운로드 결과가 비어 있습니다.");
            ReplaceFileWithRetry(tempPath, destination);
            _log.LogInfo(string.Format("Downloaded {0}: {1:0.00} MiB", displayName, new FileInfo(destination).Length / 1024.0 / 1024.0));
            if (progress != null) progress(displayName + " 다운로드 완료");
        }

        private static void ExtractSingleExecutable(string zipPath, string executableName, string destination)
        {
            if (!IsNonEmptyFile(zipPath)) throw new FileNotFoundException("압축 파일을 찾지 못했습니다.", zipPath);

            using (FileStream zipStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read, false))
            {
                ZipArchiveEntry entry = archive.Entries.FirstOrDefault(e => string.Equals(e.Name, executableName, StringComparison.OrdinalIgnoreCase));
                if (entry == null) throw new InvalidDataException(executableName + " 항목을 ZIP에서 찾지 못했습니다.");

                string tempPath = destination + ".extracting";
                SafeDelete(tempPath);
                using (Stream input = entry.Open())
                using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan))
                {
                    input.CopyTo(output);
                }
                if (!IsNonEmptyFile(tempPath)) throw new InvalidDataException(executableName + " 압축 해제 결과가 비어 있습니다.");
                ReplaceFileWithRetry(tempPath, destination);
            }
        }

        private static void ReplaceFileWithRetry(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");
            Exception last = null;
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    SafeDelete(destination);
                    File.Move(source, destination);
                    return;
                }
                catch (IOException ex)
                {
                    last = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    last = ex;
                }
                Thread.Sleep(150);
            }
            throw new IOException("다운로드한 파일을 최종 위치로 옮기지 못했습니다: " + Path.GetFileName(destination), last);
        }

        private static bool IsNonEmptyFile(string path)
        {
            try { return File.Exists(path) && new FileInfo(path).Length > 1024L; }
            catch { return false; }
        }

        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
    internal static class LethalTubeTvCrouchPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            return !Plugin.BlockGameplayInput;
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
    internal static class LethalTubeTvQuickMenuPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            return !Plugin.ShouldBlockQuickMenu();
        }
    }
}
