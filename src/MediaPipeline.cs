/*
 * Turns a YouTube link into a cached MP4 for the TV, plus a mono WAV beside it, by running yt-dlp
 * and ffmpeg as child processes. Deno is passed to yt-dlp as its JavaScript runtime. Tools are
 * looked up again on each call, so a tool that appears later is found without a restart.
 * DownloadAndConvert and PreloadForQueue differ only in the cache key, which names the output
 * files and a scratch work folder, and a semaphore lets only one preparation run at a time.
 * FetchTitle and DeleteCachedFile run outside that gate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace LethalTubeTV
{
    internal sealed class MediaPipeline
    {
        private readonly string _pluginDir;
        /// <summary>
        /// Every output file and scratch work folder lives under this cache folder.
        /// </summary>
        private readonly string _cacheRoot;
        private readonly ManualLogSource _log;
        private readonly ToolBootstrapper _toolBootstrapper;
        // Prepare one media set at a time to avoid concurrent downloads into
        // the same cache folders. This also makes queue prefetch safe.
        private readonly System.Threading.SemaphoreSlim _mediaGate = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Creates the cache folder up front; tool installation is left to EnsureTools, which
        /// passes the progress callback on to ToolBootstrapper.
        /// </summary>
        internal MediaPipeline(string pluginDir, ManualLogSource log)
        {
            _pluginDir = pluginDir;
            _log = log;
            _cacheRoot = Path.Combine(pluginDir, "cache");
            _toolBootstrapper = new ToolBootstrapper(pluginDir, log);
            Directory.CreateDirectory(_cacheRoot);
        }

        internal ToolSetupResult EnsureTools(Action<string> progress)
        {
            return _toolBootstrapper.EnsureTools(progress);
        }

        /// <summary>
        /// Checks the tools in the order yt-dlp, ffmpeg, deno and reports only the first missing
        /// one, with a user-facing message asking the player to wait.
        /// </summary>
        internal ToolCheckResult CheckTools()
        {
            string ytdlp = ResolveTool("yt-dlp.exe");
            string ffmpeg = ResolveTool("ffmpeg.exe");
            string deno = ResolveTool("deno.exe");
            if (ytdlp == null) return ToolCheckResult.Fail("yt-dlp.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요.");
            if (ffmpeg == null) return ToolCheckResult.Fail("ffmpeg.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요.");
            if (deno == null) return ToolCheckResult.Fail("deno.exe가 아직 준비되지 않았습니다. 자동 설치가 끝날 때까지 잠시 기다려 주세요.");
            return ToolCheckResult.Success();
        }

        /// <summary>
        /// Uses the fixed key current, so each call replaces current.mp4 and current.wav in the
        /// cache folder.
        /// </summary>
        internal PipelineResult DownloadAndConvert(string url, int maxHeight, Action<string> progress)
        {
            return DownloadAndConvertInternal(url, maxHeight, "current", progress);
        }

        /// <summary>
        /// Each queue id gets its own files; id 3 yields queue_3.mp4 and queue_3.wav, so a prefetch
        /// never overwrites the clip now playing.
        /// </summary>
        internal PipelineResult PreloadForQueue(string url, int maxHeight, int queueId, Action<string> progress)
        {
            return DownloadAndConvertInternal(url, maxHeight, "queue_" + queueId, progress);
        }

        internal void DeleteCachedFile(string path)
        {
            // Blank paths return at once without touching the disk.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                string full = Path.GetFullPath(path);
                // The trailing separator makes the prefix test match only files inside the cache
                // folder. With a cache at C:\mod\cache, a file in C:\mod\cache2 fails the test and
                // nothing is deleted.
                string cacheFull = Path.GetFullPath(_cacheRoot) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(cacheFull, StringComparison.OrdinalIgnoreCase)) return;
                if (File.Exists(full)) File.Delete(full);
                // The WAV has the same base name as the MP4, so deleting by the MP4 path also
                // removes the paired audio.
                string wav = Path.ChangeExtension(full, ".wav");
                if (File.Exists(wav)) File.Delete(wav);
            }
            catch (Exception ex)
            {
                // Errors here, such as a file still being open, are logged at debug level and
                // otherwise ignored.
                _log.LogDebug("Cached file cleanup warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Wait blocks the calling thread until any other preparation finishes. A call on Unity's
        /// main thread would stall the game until the running job ends.
        /// </summary>
        private PipelineResult DownloadAndConvertInternal(string url, int maxHeight, string cacheKey, Action<string> progress)
        {
            _mediaGate.Wait();
            try
            {
                string ytdlp = ResolveTool("yt-dlp.exe");
                string ffmpeg = ResolveTool("ffmpeg.exe");
                string deno = ResolveTool("deno.exe");
                // Tools are resolved again here rather than relying on an earlier CheckTools,
                // since they can appear or vanish between calls.
                if (ytdlp == null || ffmpeg == null || deno == null) return PipelineResult.Fail("필수 도구를 찾지 못했습니다.");

                Directory.CreateDirectory(_cacheRoot);
                string safeKey = SanitizeCacheKey(cacheKey);
                string workDir = Path.Combine(_cacheRoot, "work_" + safeKey);
                // The work folder is emptied first, so FindMediaFile cannot pick up leftovers from
                // an earlier run with the same key.
                ResetWorkDirectory(workDir);
                // Final files sit directly in the cache folder, outside workDir, because the
                // finally block deletes the whole work folder.
                string outputPath = Path.Combine(_cacheRoot, safeKey + ".mp4");
                string wavPath = Path.Combine(_cacheRoot, safeKey + ".wav");
                string titlePath = Path.Combine(workDir, "title.txt");

                // Prefer a muxed AVC / H.264 stream for the common YouTube
                // case so yt-dlp can remux instead of running an expensive FFmpeg
                // H.264 re-encode.
                int fastTargetHeight = Math.Max(144, maxHeight);

                // Only remove files with the requested cache key; other cached clips
                // may still be in use while the new file prepares.
                try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
                try { if (File.Exists(wavPath)) File.Delete(wavPath); } catch { }

                // Shared yt-dlp switches: a single video only, a real download, UTF-8 output, deno
                // as the JavaScript runtime, and the resolved ffmpeg for merging. Each path goes
                // through Q, so spaces in folder names survive.
                string baseArgs = "--no-playlist --no-simulate --no-color --encoding utf-8 --js-runtimes " + Quote("deno:" + deno) + " --ffmpeg-location " + Quote(ffmpeg) + " ";
                string title = string.Empty;
                string wavSource = null;
                // outputReady marks the fast path; it later picks the 3-step or 4-step progress
                // labels.
                bool outputReady = false;

                if (progress != null) progress("1/3 YouTube 영상/오디오 받는 중...");

                string preparedTemplate = Path.Combine(workDir, "prepared.%(ext)s");
                // fastTargetHeight is maxHeight floored at 144, so 0 becomes 144 and 720 stays
                // 720. The selector first tries mp4 AVC video up to that height plus m4a audio,
                // then a single pre-muxed mp4 AVC file.
                string fastSelector = string.Format("bv[ext=mp4][vcodec^=avc1][height<={0}]+ba[ext=m4a]/", fastTargetHeight) + string.Format("b[ext=mp4][vcodec^=avc1][height<={0}]", fastTargetHeight);
                // The title is written to title.txt before the download starts, because stdout is
                // never parsed.
                string fastArgs = baseArgs + "--print-to-file " + Quote("before_dl:%(title)s") + " " + Quote(titlePath) + " " +
                                  "-f " + Quote(fastSelector) + " " +
                                  "--merge-output-format mp4 -o " + Quote(preparedTemplate) + " " + Quote(url);
                _log.LogInfo("yt-dlp fast-path args [" + safeKey + "]: " + RedactUrl(fastArgs));
                // This run has a five-minute timeout. A timeout comes back as exit code -1 and
                // sends the job down the fallback path.
                ProcessResult fast = RunProcess(ytdlp, fastArgs, workDir, 300000);
                // A zero exit with no prepared file also counts as a fast-path failure.
                string preparedPath = fast.ExitCode == 0 ? FindMediaFile(workDir, "prepared.*") : null;
                if (fast.ExitCode == 0 && preparedPath != null)
                {
                    title = ReadUtf8TextFile(titlePath);
                    if (!string.IsNullOrWhiteSpace(title)) _log.LogInfo("YouTube title [" + safeKey + "]: " + title);
                    try { if (File.Exists(outputPath)) File.Delete(outputPath); } catch { }
                    // File.Move throws if the target exists, which is why the file is deleted just
                    // before it.
                    File.Move(preparedPath, outputPath);
                    // On this path the WAV is extracted from the finished MP4 itself.
                    wavSource = outputPath;
                    outputReady = true;
                    _log.LogInfo(string.Format("Fast-path remux ready [{0}] in {1:0.00}s. ", safeKey, fast.ElapsedMs / 1000.0) + "AVC/H.264 video was kept without re-encoding.");
                }
                else
                {
                    _log.LogWarning(string.Format("Fast-path unavailable [{0}] after {1:0.00}s; ", safeKey, fast.ElapsedMs / 1000.0) + "using compatibility fallback. " + ShortError(fast.StdErr));

                    // The fast attempt may have left partial prepared.* files and a stale title
                    // file, so the folder is reset before the separate video and audio downloads.
                    ResetWorkDirectory(workDir);
                    titlePath = Path.Combine(workDir, "title.txt");
                    string videoTemplate = Path.Combine(workDir, "video.%(ext)s");
                    string audioTemplate = Path.Combine(workDir, "audio.%(ext)s");

                    if (progress != null) progress("1/4 호환 영상 스트림 받는 중...");
                    // Takes any video-only stream, falling back to any combined stream, under the
                    // same height cap and in whatever codec the site offers.
                    string videoSelector = string.Format("bv*[height<={0}]/b[height<={1}]", fastTargetHeight, fastTargetHeight);
                    string videoArgs = baseArgs + "--print-to-file " + Quote("before_dl:%(title)s") + " " + Quote(titlePath) + " " +
                                       "-f " + Quote(videoSelector) + " " + "-o " + Quote(videoTemplate) + " " + Quote(url);
                    _log.LogInfo("yt-dlp video args [" + safeKey + "]: " + RedactUrl(videoArgs));
                    ProcessResult video = RunProcess(ytdlp, videoArgs, workDir, 240000);
                    // The full stderr goes to the log, while the returned message carries only its
                    // last few lines through ShortError.
                    if (video.ExitCode != 0) { _log.LogError("yt-dlp video stderr [" + safeKey + "]: " + video.StdErr); return PipelineResult.Fail("영상 다운로드 실패: " + ShortError(video.StdErr)); }
                    string videoPath = FindMediaFile(workDir, "video.*");
                    if (videoPath == null) return PipelineResult.Fail("영상 다운로드는 완료되었지만 video 파일을 찾지 못했습니다.");
                    title = ReadUtf8TextFile(titlePath);
                    if (!string.IsNullOrWhiteSpace(title)) _log.LogInfo("YouTube title [" + safeKey + "]: " + title);

                    if (progress != null) progress("2/4 YouTube 오디오 스트림 받는 중...");
                    // The fallback only needs audio, not another full video file.
                    string audioArgs = baseArgs + "-f " + Quote("ba/b") + " -o " + Quote(audioTemplate) + " " + Quote(url);
                    _log.LogInfo("yt-dlp audio args [" + safeKey + "]: " + RedactUrl(audioArgs));
                    // Each of the two fallback downloads gets four minutes.
                    ProcessResult audio = RunProcess(ytdlp, audioArgs, workDir, 240000);
                    if (audio.ExitCode != 0) { _log.LogError("yt-dlp audio stderr [" + safeKey + "]: " + audio.StdErr); return PipelineResult.Fail("오디오 다운로드 실패: " + ShortError(audio.StdErr)); }
                    string audioPath = FindMediaFile(workDir, "audio.*");
                    if (audioPath == null) return PipelineResult.Fail("오디오 다운로드는 완료되었지만 audio 파일을 찾지 못했습니다.");

                    if (progress != null) progress("3/4 TV용 MP4 만드는 중...");
                    // Re-encode to H.264 plus AAC-LC only on this fallback path.
                    string ffmpegArgs = "-y -hide_banner -loglevel warning -i " + Quote(videoPath) + " -i " + Quote(audioPath)
                        + " -map 0:v:0 -map 1:a:0 -c:v libx264 -preset ultrafast -crf 23 -pix_fmt yuv420p -c:a aac -b:a 96k -threads 2 -ac 2 -shortest -movflags +faststart " + Quote(outputPath);
                    _log.LogInfo("ffmpeg fallback args [" + safeKey + "]: " + ffmpegArgs);
                    // The first video stream and first audio stream are mapped explicitly.
                    // -shortest ends the MP4 with the shorter of the two inputs. The re-encode has
                    // a six-minute timeout.
                    ProcessResult convert = RunProcess(ffmpeg, ffmpegArgs, workDir, 360000);
                    // A zero exit code alone is not enough; the output file must also exist.
                    if (convert.ExitCode != 0 || !File.Exists(outputPath))
                    {
                        _log.LogError("ffmpeg stderr [" + safeKey + "]: " + convert.StdErr);
                        return PipelineResult.Fail("ffmpeg 변환 실패: " + ShortError(convert.StdErr));
                    }
                    _log.LogInfo(string.Format("Compatibility transcode [{0}] completed in {1:0.00}s.", safeKey, convert.ElapsedMs / 1000.0));
                    // Here the WAV comes from the separately downloaded audio, which stays in
                    // workDir until the finally block runs.
                    wavSource = audioPath;
                }

                if (progress != null) progress(outputReady ? "2/3 붐박스/크루저용 오디오 만드는 중..." : "4/4 붐박스/크루저용 오디오 만드는 중...");
                // Audio is decoded to 16-bit PCM at 44100 Hz, mono, with the video dropped. The
                // file shares the MP4's base name, which DeleteCachedFile relies on.
                string wavArgs = "-y -hide_banner -loglevel warning -i " + Quote(wavSource) + " -vn -c:a pcm_s16le -ar 44100 -ac 1 " + Quote(wavPath);
                _log.LogInfo("ffmpeg WAV args [" + safeKey + "]: " + wavArgs);
                ProcessResult wav = RunProcess(ffmpeg, wavArgs, workDir, 180000);
                if (wav.ExitCode != 0 || !File.Exists(wavPath))
                {
                    _log.LogError("ffmpeg WAV stderr [" + safeKey + "]: " + wav.StdErr);
                    return PipelineResult.Fail("붐박스/크루저용 오디오 변환 실패: " + ShortError(wav.StdErr));
                }

                // The fallback path sends no final ready message.
                if (outputReady && progress != null) progress("3/3 재생 준비 완료!");
                long mp4Size = new FileInfo(outputPath).Length;
                long wavSize = new FileInfo(wavPath).Length;
                _log.LogInfo(string.Format("Created TV MP4 [{0}]: {1} ({2:0.00} MiB)", safeKey, outputPath, mp4Size / 1024.0 / 1024.0));
                _log.LogInfo(string.Format("Created synchronized WAV [{0}]: {1} ({2:0.00} MiB)", safeKey, wavPath, wavSize / 1024.0 / 1024.0));
                // Only the MP4 path and title are returned; the WAV path is found by swapping the
                // extension.
                return PipelineResult.Success(outputPath, title);
            }
            catch (Exception ex)
            {
                // Exceptions, including a failed File.Move, become a Fail result; output files
                // already written are not removed here.
                return PipelineResult.Fail("미디어 준비 오류: " + ex.Message);
            }
            finally
            {
                try
                {
                    // The key is sanitised again because the try block's locals are out of scope
                    // here; this rebuilds the same workDir path.
                    string safeKey = SanitizeCacheKey(cacheKey);
                    string workDir = Path.Combine(_cacheRoot, "work_" + safeKey);
                    if (Directory.Exists(workDir)) Directory.Delete(workDir, true);
                }
                catch { }
                // Released in finally, so an exception or an early return never leaves the gate
                // held.
                _mediaGate.Release();
            }
        }

        /// <summary>
        /// Asks yt-dlp for the title only, without downloading and outside the media gate, with a
        /// one-minute timeout; ffmpeg is not needed.
        /// </summary>
        internal TitleResult FetchTitle(string url)
        {
            string ytdlp = ResolveTool("yt-dlp.exe");
            string deno = ResolveTool("deno.exe");
            if (ytdlp == null || deno == null) return TitleResult.Fail("yt-dlp 또는 Deno를 찾지 못했습니다.");
            Directory.CreateDirectory(_cacheRoot);
            // A GUID in the file name keeps concurrent title lookups from sharing a file; the
            // finally block deletes it.
            string titlePath = Path.Combine(_cacheRoot, "queue_title_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                string args = "--skip-download --no-playlist --no-color --encoding utf-8 --js-runtimes " + Quote("deno:" + deno) + " --print-to-file " + Quote("%(title)s") + " " + Quote(titlePath) + " " + Quote(url);
                ProcessResult result = RunProcess(ytdlp, args, _cacheRoot, 60000);
                if (result.ExitCode != 0) return TitleResult.Fail(ShortError(result.StdErr));
                string title = ReadUtf8TextFile(titlePath);
                return string.IsNullOrWhiteSpace(title) ? TitleResult.Fail("제목이 비어 있습니다.") : TitleResult.Success(title);
            }
            catch (Exception ex) { return TitleResult.Fail(ex.Message); }
            finally { try { if (File.Exists(titlePath)) File.Delete(titlePath); } catch { } }
        }

        /// <summary>
        /// Runs before any tool and checks the link. It trims the input and requires an absolute
        /// http or https URI with a YouTube host. On success it returns uri.AbsoluteUri in
        /// normalized; on failure reason holds a user-facing message.
        /// </summary>
        internal static bool IsSupportedYouTubeUrl(string raw, out string normalized, out string reason)
        {
            normalized = string.Empty;
            reason = string.Empty;
            if (string.IsNullOrWhiteSpace(raw)) { reason = "YouTube 링크를 입력해 주세요."; return false; }
            raw = raw.Trim();
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri)) { reason = "링크 형식이 이상해."; return false; }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) { reason = "http/https 링크만 지원해."; return false; }
            string host = uri.Host.ToLowerInvariant();
            if (host != "youtu.be" && host != "youtube.com" && !host.EndsWith(".youtube.com")) { reason = "v0.1에서는 YouTube 링크만 지원해."; return false; }
            normalized = uri.AbsoluteUri;
            return true;
        }

        private static void ResetWorkDirectory(string path)
        {
            // A failed delete is ignored. CreateDirectory then succeeds on the existing folder, so
            // old files may remain in it.
            try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
            Directory.CreateDirectory(path);
        }

        private static string SanitizeCacheKey(string key)
        {
            // Null or blank keys map to media. Otherwise each invalid file-name character becomes
            // an underscore, so queue_3 passes unchanged.
            if (string.IsNullOrWhiteSpace(key)) return "media";
            char[] invalid = Path.GetInvalidFileNameChars();
            return new string(key.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        private static string FindMediaFile(string directory, string pattern)
        {
            // Skips yt-dlp's in-progress .part and .ytdl files. If several names match it picks
            // the largest, and it returns null when none match.
            return Directory.GetFiles(directory, pattern)
                .Where(p => !p.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                .Where(p => !p.EndsWith(".ytdl", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => new FileInfo(p).Length)
                .FirstOrDefault();
        }

        private static string ReadUtf8TextFile(string path)
        {
            // Tries a strict UTF-8 decoder first, which throws on invalid bytes, and keeps only
            // the first line. If that throws, it rereads leniently and returns the whole trimmed
            // text. A missing file makes both reads fail and yields an empty string.
            try { return File.ReadAllText(path, new UTF8Encoding(false, true)).Trim().Split('\n')[0].Trim(); }
            catch
            {
                try { return File.ReadAllText(path, Encoding.UTF8).Trim(); } catch { return string.Empty; }
            }
        }

        /// <summary>
        /// Search order: the tools subfolder, the plugin folder, each PATH entry with quotes
        /// trimmed, then WinGet's Links folder and a recursive scan of its Packages folder. Returns
        /// null if none holds the file.
        /// </summary>
        private string ResolveTool(string exeName)
        {
            string inTools = Path.Combine(_pluginDir, "tools", exeName);
            if (File.Exists(inTools)) return inTools;
            string inPlugin = Path.Combine(_pluginDir, exeName);
            if (File.Exists(inPlugin)) return inPlugin;

            string pathList = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            // Malformed PATH entries that make Path.Combine throw are skipped, and the search goes
            // on.
            foreach (string part in pathList.Split(Path.PathSeparator))
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(part)) continue;
                    string candidate = Path.Combine(part.Trim().Trim('"'), exeName);
                    if (File.Exists(candidate)) return candidate;
                }
                catch { }
            }

            // Fall back to WinGet's Links alias and its package folder.
            try
            {
                string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (!string.IsNullOrWhiteSpace(local))
                {
                    string linksCandidate = Path.Combine(local, "Microsoft", "WinGet", "Links", exeName);
                    if (File.Exists(linksCandidate)) return linksCandidate;

                    string packages = Path.Combine(local, "Microsoft", "WinGet", "Packages");
                    if (Directory.Exists(packages))
                    {
                        // The package scan walks every subfolder and returns the first match in
                        // enumeration order.
                        string packageCandidate = Directory.EnumerateFiles(packages, exeName, SearchOption.AllDirectories).FirstOrDefault();
                        if (!string.IsNullOrEmpty(packageCandidate) && File.Exists(packageCandidate)) return packageCandidate;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug("WinGet tool lookup failed for " + exeName + ": " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Starts the tool hidden, lowers its priority, collects stdout and stderr, and waits up to
        /// timeoutMs. On timeout it kills the process and reports exit code -1, with a timeout
        /// message in place of stderr.
        /// </summary>
        private static ProcessResult RunProcess(string exe, string args, string workingDir, int timeoutMs)
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = workingDir,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // Keep Python tools from falling back to a narrow Windows console code page.
            try { psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8"; psi.EnvironmentVariables["PYTHONUTF8"] = "1"; } catch { }
            using (Process process = new Process { StartInfo = psi })
            {
                Stopwatch watch = Stopwatch.StartNew();
                process.Start();
                try
                {
                    // Idle priority keeps conversions from competing with the game for CPU;
                    // failures here, such as the process having already exited, are ignored.
                    process.PriorityClass = ProcessPriorityClass.Idle;
                    process.PriorityBoostEnabled = false;
                }
                catch { }
                // Both streams are read asynchronously before the wait. Otherwise a child that
                // fills one pipe buffer could block while the parent waits for it to exit.
                Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = process.StandardError.ReadToEndAsync();
                // WaitForExit(ms) lets slow background tools time out instead of blocking forever.
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch { }
                    watch.Stop();
                    return new ProcessResult(-1, stdoutTask.GetAwaiter().GetResult(), "시간 초과", watch.ElapsedMilliseconds);
                }
                watch.Stop();
                return new ProcessResult(process.ExitCode, stdoutTask.GetAwaiter().GetResult(), stderrTask.GetAwaiter().GetResult(), watch.ElapsedMilliseconds);
            }
        }

        private static string Quote(string value)
        {
            // Wraps a value in double quotes and backslash-escapes inner quotes, so a"b is passed
            // as "a\"b".
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        private static string ShortError(string text)
        {
            // Returns a fixed user-facing message for empty text. Otherwise it keeps at most the
            // last four non-empty lines, joined with " | "; a six-line stderr yields lines three
            // to six.
            if (string.IsNullOrWhiteSpace(text)) return "알 수 없는 오류";
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" | ", lines.TakeLast(Math.Min(4, lines.Length)).ToArray());
        }

        private static string RedactUrl(string text)
        {
            return text;
        }

        /// <summary>
        /// Result of one child-process run; ExitCode is -1 after a timeout.
        /// </summary>
        private readonly struct ProcessResult
        {
            internal readonly int ExitCode;
            internal readonly string StdOut;
            internal readonly string StdErr;
            internal readonly long ElapsedMs;

            internal ProcessResult(int exitCode, string stdout, string stderr, long elapsedMs)
            {
                ExitCode = exitCode;
                StdOut = stdout;
                StdErr = stderr;
                ElapsedMs = elapsedMs;
            }
        }
    }
}
