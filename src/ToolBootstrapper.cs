/*
 * Downloads and unpacks three external executables into a tools folder beside the plugin, skipping
 * any already present. EnsureTools runs the yt-dlp, Deno and ffmpeg steps in that order; each step
 * throws on failure, and the first exception ends setup as a failed ToolSetupResult without
 * running later steps. Every download and extraction is written under a temporary name and moved
 * into place by ReplaceFileWithRetry, and temporary archives and staging folders are removed in
 * finally blocks. All work is synchronous, blocks the calling thread and reports text through an
 * optional progress callback.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using BepInEx.Logging;

namespace LethalTubeTV
{
    internal sealed class ToolBootstrapper
    {
        private const string YtDlpUrl = "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp_win.zip";
        private const string DenoUrl = "https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip";
        private const string FfmpegUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";

        private readonly string _pluginDir;
        private readonly string _toolsDir;
        private readonly ManualLogSource _log;

        /// <summary>
        /// The tools folder is always the "tools" subfolder of pluginDir; EnsureTools creates it.
        /// </summary>
        internal ToolBootstrapper(string pluginDir, ManualLogSource log)
        {
            _pluginDir = pluginDir;
            _toolsDir = Path.Combine(pluginDir, "tools");
            _log = log;
        }

        /// <summary>
        /// Returns Success only when all three executables exist afterwards; progress may be null,
        /// and every use of it is guarded.
        /// </summary>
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
            catch (Exception e)
            {
                _log.LogError("Automatic tool setup failed: " + e);
                return ToolSetupResult.Fail("필수 도구 자동 준비에 실패했습니다: " + e.Message);
            }
        }

        /// <summary>
        /// yt-dlp counts as installed only when yt-dlp.exe and _internal/base_library.zip are both
        /// larger than 1 KiB; an executable without that file is replaced by downloading the
        /// unpackaged build again.
        /// </summary>
        private void EnsureYtDlp(Action<string> progress)
        {
            string ytDlp = Path.Combine(_toolsDir, "yt-dlp.exe");
            string bundledBase = Path.Combine(_toolsDir, "_internal", "base_library.zip");
            if (IsNonEmptyFile(ytDlp) && IsNonEmptyFile(bundledBase))
            {
                _log.LogInfo("Local yt-dlp (unpackaged build) already exists.");
                return;
            }

            if (IsNonEmptyFile(ytDlp))
            {
                _log.LogInfo("Found single-file yt-dlp.exe without _internal; replacing it with the unpackaged build.");
            }

            string archive = Path.Combine(_toolsDir, "yt-dlp.download.zip");
            try
            {
                if (progress != null) progress("yt-dlp 다운로드 준비 중...");
                DownloadFile(YtDlpUrl, archive, "yt-dlp", progress);
                if (progress != null) progress("yt-dlp 압축 푸는 중...");
                ExtractYtDlpBundle(archive);
                if (!IsNonEmptyFile(ytDlp) || !IsNonEmptyFile(bundledBase))
                    throw new IOException("yt-dlp 압축에서 yt-dlp.exe 또는 _internal 폴더를 찾지 못했습니다.");
            }
            finally
            {
                // The archive is removed whether extraction succeeded or threw.
                SafeDelete(archive);
            }
        }

        /// <summary>
        /// Extracts only the archive folder that holds yt-dlp.exe into a fresh staging folder, then
        /// moves its _internal folder and executable into the tools folder.
        /// </summary>
        private void ExtractYtDlpBundle(string zipPath)
        {
            if (!IsNonEmptyFile(zipPath))
                throw new FileNotFoundException("압축 파일을 찾지 못했습니다.", zipPath);

            // A leftover staging folder is removed first so stale files cannot mix into the new
            // extraction.
            string extractDir = Path.Combine(_toolsDir, "yt-dlp.extracting");
            SafeDeleteDirectory(extractDir);
            Directory.CreateDirectory(extractDir);
            // The trailing separator keeps the containment check below from accepting sibling
            // paths that merely share the prefix, such as a folder named yt-dlp.extracting2.
            string extractFull = Path.GetFullPath(extractDir) + Path.DirectorySeparatorChar;

            try
            {
                using (FileStream stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Read, false))
                {
                    ZipArchiveEntry executable = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "yt-dlp.exe", StringComparison.OrdinalIgnoreCase));
                    if (executable == null) throw new InvalidDataException("yt-dlp.exe 항목을 ZIP에서 찾지 못했습니다.");
                    // root is the executable's folder prefix inside the archive, e.g. FullName
                    // "pack/yt-dlp.exe" with Name "yt-dlp.exe" gives "pack/"; if the executable
                    // sits at the archive root, root is empty and every entry is extracted.
                    string root = executable.FullName.Substring(0, executable.FullName.Length - executable.Name.Length);

                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Entries outside root are skipped and the prefix is stripped, so
                        // "pack/_internal/base_library.zip" lands at
                        // extractDir/_internal/base_library.zip; the root folder entry itself
                        // yields an empty relative path and is skipped.
                        if (!entry.FullName.StartsWith(root, StringComparison.Ordinal)) continue;
                        string relative = entry.FullName.Substring(root.Length);
                        if (relative.Length == 0) continue;
                        string output = Path.GetFullPath(Path.Combine(extractDir, relative.Replace('/', Path.DirectorySeparatorChar)));
                        // Any entry whose resolved path leaves the staging folder, for example
                        // through "../", aborts the whole extraction.
                        if (!output.StartsWith(extractFull, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("ZIP 항목 경로가 올바르지 않습니다: " + entry.FullName);
                        // Zip directory entries end with a slash and only create their folder;
                        // file entries get their parent folders created, since a directory entry
                        // may be absent.
                        if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                        {
                            Directory.CreateDirectory(output);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(output) ?? extractDir);
                            using (Stream input = entry.Open())
                            using (FileStream outputStream = new FileStream(output, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
                                input.CopyTo(outputStream);
                        }
                    }
                }

                string extractedExe = Path.Combine(extractDir, "yt-dlp.exe");
                string extractedInternal = Path.Combine(extractDir, "_internal");
                // The staging result must hold an executable over 1 KiB and an _internal folder
                // before anything in the tools folder is touched.
                if (!IsNonEmptyFile(extractedExe) || !Directory.Exists(extractedInternal))
                    throw new InvalidDataException("yt-dlp 압축 해제 결과가 올바르지 않습니다.");

                string finalInternal = Path.Combine(_toolsDir, "_internal");
                // Directory.Move fails when the target exists, so the old _internal is deleted
                // first; if that deletion silently fails, the move throws.
                SafeDeleteDirectory(finalInternal);
                Directory.Move(extractedInternal, finalInternal);
                ReplaceFileWithRetry(extractedExe, Path.Combine(_toolsDir, "yt-dlp.exe"));
                _log.LogInfo("Extracted yt-dlp unpackaged build.");
            }
            finally
            {
                SafeDeleteDirectory(extractDir);
            }
        }

        /// <summary>
        /// Skips the download when deno.exe already exists and is larger than 1 KiB; otherwise
        /// copies out the first archive entry named deno.exe.
        /// </summary>
        private void EnsureDeno(Action<string> progress)
        {
            string deno = Path.Combine(_toolsDir, "deno.exe");
            if (IsNonEmptyFile(deno)) { _log.LogInfo("Bundled/local Deno already exists."); return; }
            string archive = Path.Combine(_toolsDir, "deno.download.zip");
            try
            {
                if (progress != null) progress("Deno 다운로드 준비 중...");
                DownloadFile(DenoUrl, archive, "Deno", progress);
                if (progress != null) progress("Deno 압축 푸는 중...");
                ExtractSingleExecutable(archive, "deno.exe", deno);
                if (!IsNonEmptyFile(deno)) throw new IOException("Deno 압축에서 deno.exe를 찾지 못했습니다.");
            }
            finally { SafeDelete(archive); }
        }

        /// <summary>
        /// Same flow as EnsureDeno; ffmpeg.exe is matched by name at any depth, so the archive's
        /// folder layout does not matter.
        /// </summary>
        private void EnsureFfmpeg(Action<string> progress)
        {
            string ffmpeg = Path.Combine(_toolsDir, "ffmpeg.exe");
            if (IsNonEmptyFile(ffmpeg)) { _log.LogInfo("Bundled/local ffmpeg already exists."); return; }
            string archive = Path.Combine(_toolsDir, "ffmpeg.download.zip");
            try
            {
                if (progress != null) progress("ffmpeg 다운로드 준비 중...");
                DownloadFile(FfmpegUrl, archive, "ffmpeg", progress);
                if (progress != null) progress("ffmpeg 압축 푸는 중...");
                ExtractSingleExecutable(archive, "ffmpeg.exe", ffmpeg);
                if (!IsNonEmptyFile(ffmpeg)) throw new IOException("ffmpeg 압축에서 ffmpeg.exe를 찾지 못했습니다.");
            }
            finally { SafeDelete(archive); }
        }

        /// <summary>
        /// Streams url into destination + ".download" and moves it onto destination only after the
        /// body has been read fully and exceeds 1 KiB, so a failed or partial download leaves
        /// destination untouched; non-2xx status codes throw from EnsureSuccessStatusCode.
        /// </summary>
        private void DownloadFile(string url, string destination, string displayName, Action<string> progress)
        {
            string temp = destination + ".download";
            SafeDelete(temp);
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            {
                client.DefaultRequestHeaders.UserAgent.Clear();
                client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("LethalTubeTV", MyPluginInfo.PLUGIN_VERSION));
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
                _log.LogInfo("Downloading " + displayName + " from " + url);
                // ResponseHeadersRead returns once headers arrive, so the body is copied in 128
                // KiB chunks instead of being buffered whole in memory.
                using (HttpResponseMessage response = client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;
                    using (Stream input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
                    {
                        byte[] buffer = new byte[128 * 1024];
                        long done = 0L;
                        // Starting at -10 makes the first chunk report, since any percent from 0
                        // up meets lastPercent + 5; after that a report needs a rise of at least 5
                        // points, e.g. 0%, 5%, 10% for a large file read in small steps, plus 100%
                        // at the end.
                        int lastPercent = -10;
                        while (true)
                        {
                            int read = input.Read(buffer, 0, buffer.Length);
                            if (read <= 0) break;
                            output.Write(buffer, 0, read);
                            done += read;
                            // Percent reporting needs a known, positive Content-Length; otherwise
                            // progress is given in MiB.
                            if (total.HasValue && total.Value > 0L)
                            {
                                int percent = (int)(done * 100L / total.Value);
                                if (percent >= lastPercent + 5 || percent == 100)
                                {
                                    lastPercent = percent;
                                    if (progress != null) progress(string.Format("{0} 다운로드 중... {1}%", displayName, percent));
                                }
                            }
                            else if (done % (10 * 1024 * 1024) < buffer.Length)
                            {
                                // The remainder test holds for the chunk that crosses each 10 MiB
                                // boundary and for the first chunk, because one read never exceeds
                                // the buffer; several short reads just past a boundary can repeat
                                // the same figure.
                                if (progress != null) progress(string.Format("{0} 다운로드 중... {1:0} MiB", displayName, done / 1024.0 / 1024.0));
                            }
                        }
                        output.Flush();
                    }
                }
            }
            // A body of 1 KiB or less counts as a failed download; the temp file stays until the
            // next call deletes it.
            if (!IsNonEmptyFile(temp)) throw new IOException(displayName + " 다운로드 결과가 비어 있습니다.");
            ReplaceFileWithRetry(temp, destination);
            _log.LogInfo(string.Format("Downloaded {0}: {1:0.00} MiB", displayName, new FileInfo(destination).Length / 1024.0 / 1024.0));
            if (progress != null) progress(displayName + " 다운로드 완료");
        }

        /// <summary>
        /// Copies the first entry whose file name matches executableName, case-insensitively and at
        /// any depth, into destination + ".extracting", which replaces destination only if it is
        /// larger than 1 KiB.
        /// </summary>
        private static void ExtractSingleExecutable(string zipPath, string executableName, string destination)
        {
            if (!IsNonEmptyFile(zipPath)) throw new FileNotFoundException("압축 파일을 찾지 못했습니다.", zipPath);
            using (FileStream input = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read, false))
            {
                ZipArchiveEntry entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, executableName, StringComparison.OrdinalIgnoreCase));
                if (entry == null) throw new InvalidDataException(executableName + " 항목을 ZIP에서 찾지 못했습니다.");
                string temp = destination + ".extracting";
                SafeDelete(temp);
                using (Stream stream = entry.Open())
                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.SequentialScan))
                {
                    stream.CopyTo(output);
                }
                if (!IsNonEmptyFile(temp)) throw new InvalidDataException(executableName + " 압축 해제 결과가 비어 있습니다.");
                ReplaceFileWithRetry(temp, destination);
            }
        }

        /// <summary>
        /// Retries up to 20 times with a 150 ms pause after each failure, about 3 seconds in all,
        /// on IOException or UnauthorizedAccessException; other exceptions propagate at once, and
        /// the last caught one becomes the inner exception.
        /// </summary>
        private static void ReplaceFileWithRetry(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? ".");
            Exception last = null;
            for (int attempt = 1; attempt <= 20; attempt++)
            {
                try
                {
                    // File.Move does not overwrite, so the destination is deleted first;
                    // SafeDelete ignores a locked file, so the move then fails and is retried.
                    SafeDelete(destination);
                    File.Move(source, destination);
                    return;
                }
                catch (IOException e) { last = e; }
                catch (UnauthorizedAccessException e) { last = e; }
                Thread.Sleep(150);
            }
            throw new IOException("다운로드한 파일을 최종 위치로 옮기지 못했습니다: " + Path.GetFileName(destination), last);
        }

        /// <summary>
        /// Files of 1024 bytes or less, and any path that raises an error while being checked,
        /// count as absent instead of throwing.
        /// </summary>
        private static bool IsNonEmptyFile(string path)
        {
            try { return File.Exists(path) && new FileInfo(path).Length > 1024L; }
            catch { return false; }
        }

        /// <summary>
        /// Errors are swallowed, so callers cannot tell whether the deletion happened and must
        /// check the result themselves.
        /// </summary>
        private static void SafeDeleteDirectory(string path)
        {
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
        }

        private static void SafeDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Outcome of EnsureTools: Ok with an empty message, or not Ok with a user-facing message; a
    /// null message is stored as empty.
    /// </summary>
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
}
