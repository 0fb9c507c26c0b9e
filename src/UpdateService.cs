/*
 * Checks a server for a newer plugin build, downloads it into a staging folder under the install
 * directory, and leaves the real file replacement to a generated batch script that runs after the
 * host processes exit. CheckAndStageAsync drives the flow: it fetches version info, reuses or
 * rebuilds the staged package, then writes the batch and failure-dialog scripts and launches the
 * batch hidden. The C# side and the batch script share three on-disk paths: the `_update` work
 * folder, `_pending.txt` (version plus creation time), and `_update_status.txt` (OK/FAIL result).
 * ConsumeUpdateStatus reads that result on a later run, and CheckLatestAlert compares both the
 * payload and program channels synchronously.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text;
using System.Reflection;

namespace ZalleVel
{
    /// <summary>
    /// 「检查更新」：不在 AutoCAD 内部覆盖自身，等 AutoCAD 关闭后再替换。
    ///
    /// 流程：
    ///   1) 下载新程序（依版本：zip 总包 / 单文件 dll）到  安装目录\_update\staged\
    ///   2) 写一个 update.bat 和失败提示用的 vbs
    ///   3) 用 cmd.exe 以 auto 模式隐藏启动 update.bat（脱离当前进程）
    ///   4) update.bat 自己轮询 acad.exe / accoreconsole.exe 是否已退出；退出后备份并覆盖
    ///      ROOT 及 net8 / net10 / net40 / net45 下的 dll，结果写入 _update_status.txt
    /// </summary>
    public static class UpdateService
    {
        /// <summary>插件安装目录（ZalleVel.dll 所在处）。</summary>
        public static string InstallDir
        {
            // Depends on Assembly.Location, so every derived path (work folder, batch, staging)
            // sits next to the loaded dll.
            get { return Path.GetDirectoryName(typeof(UpdateService).Assembly.Location); }
        }

        /// <summary>
        /// 共用根目录：安装目录名为 net8 / net10 / net40 / net45 时取其上级目录，否则取安装目录本身；
        /// 须与 update.bat 中的 ROOT 一致。
        /// </summary>
        public static string ReplaceRoot
        {
            get
            {
                // Trailing separators are stripped so that Path.GetFileName returns the last
                // folder name rather than an empty string.
                string dir = (InstallDir ?? "").TrimEnd('\\', '/');
                if (dir.Length == 0) return InstallDir;
                string leaf = Path.GetFileName(dir);
                // Example: an install folder `X\net8` gives leaf `net8`, so the root becomes `X`;
                // an install folder `X\bin` is returned unchanged.
                if (string.Equals(leaf, "net8", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(leaf, "net10", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(leaf, "net40", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(leaf, "net45", StringComparison.OrdinalIgnoreCase))
                {
                    string parent = Path.GetDirectoryName(dir);
                    if (!string.IsNullOrEmpty(parent)) return parent;
                }
                return dir;
            }
        }

        /// <summary>
        /// The work folder always lives under InstallDir, not ReplaceRoot, and WriteBat relies on
        /// InstallDir starting with ReplaceRoot when it takes the relative tail.
        /// </summary>
        static string WorkDir { get { return Path.Combine(InstallDir, "_update"); } }
        static string StagedDir { get { return Path.Combine(WorkDir, "staged"); } }
        static string BatPath { get { return Path.Combine(InstallDir, "update.bat"); } }
        /// <summary>
        /// Placed at ReplaceRoot so it matches `%ROOT%\_update_status.txt` in the batch; every
        /// target-framework subfolder therefore reads the same status file.
        /// </summary>
        static string StatusPath { get { return Path.Combine(ReplaceRoot ?? InstallDir ?? "", "_update_status.txt"); } }

        /// <summary>
        /// 读取并删除上次更新留下的状态文件（_update_status.txt），返回其内容；没有则返回空串。
        /// </summary>
        public static string ConsumeUpdateStatus()
        {
            try
            {
                // The file is read and then deleted, so each batch result (for example "OK 1.2.3"
                // or "FAIL 1.2.3") is reported only once; read or delete failures fall back to an
                // empty string.
                string path = StatusPath;
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return "";
                }

                string text = "";
                try
                {
                    text = (File.ReadAllText(path) ?? "").Trim();
                }
                catch
                {
                }

                try
                {
                    File.Delete(path);
                }
                catch
                {
                }

                return text;
            }
            catch
            {
                return "";
            }
        }

        static bool PendingMatches(string pendingPath, string version)
        {
            try
            {
                if (string.IsNullOrEmpty(pendingPath) || !File.Exists(pendingPath))
                {
                    return false;
                }

                string[] lines = File.ReadAllLines(pendingPath);
                if (lines.Length == 0)
                {
                    return false;
                }
                if (!string.Equals((lines[0] ?? "").Trim(), version, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                long created = 0;
                if (lines.Length > 1)
                {
                    // A missing or unparsable stamp leaves created at 0, which fails the check
                    // below and forces a fresh download.
                    long.TryParse((lines[1] ?? "").Trim(), out created);
                }
                if (created <= 0)
                {
                    return false;
                }
                // Example: a stamp of T checked at T+90000 gives 90000 > 86400, so the pending
                // package is treated as stale.
                return (ElrinoCompat.UnixSeconds(DateTimeOffset.UtcNow) - created) <= 24 * 3600;
            }
            catch
            {
                return false;
            }
        }

        public static string InstalledVersion
        {
            get
            {
                Version v = typeof(UpdateService).Assembly.GetName().Version;
                // Only Major.Minor.Build is used; the revision number is ignored in comparisons.
                return v != null ? v.Major + "." + v.Minor + "." + v.Build : "1.0.0";
            }
        }

        /// <summary>
        /// Returns 1, -1 or 0 by comparing dot-separated integers in order, with missing parts
        /// counted as 0. For example, "1.10.0" vs "1.9.2" returns 1 at the second part, and "1.2"
        /// vs "1.2.0" returns 0. Any non-numeric part makes int.Parse throw, and the result is then
        /// 0, which callers read as "not newer".
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            try
            {
                string[] pa = (a ?? "").Split('.');
                string[] pb = (b ?? "").Split('.');
                int n = Math.Max(pa.Length, pb.Length);
                for (int i = 0; i < n; i++)
                {
                    int ai = i < pa.Length ? int.Parse(pa[i]) : 0;
                    int bi = i < pb.Length ? int.Parse(pb[i]) : 0;
                    if (ai > bi) return 1;
                    if (ai < bi) return -1;
                }
                return 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// 检查程序更新并在后台下载；返回给用户看的一句结果。
        /// 安装结果由 update.bat 落盘，交 ConsumeUpdateStatus 读取。
        /// progress(0..100, msg)，log(...)。
        /// </summary>
        public static async Task<string> CheckAndStageAsync(Action<string> log, Action<int, string> progress)
        {
            // Null callbacks are replaced with no-ops so later calls need no null checks; because
            // of ConfigureAwait(false), they may be invoked on a thread-pool thread.
            if (log == null) log = delegate { };
            if (progress == null) progress = delegate { };

            progress(2, "检查程序版本…");
            VersionResponse vr;
            try
            {
                vr = await ElrinoHttp.GetJsonAsync<VersionResponse>("/plugin/version").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                progress(100, "检查失败");
                return "检查更新失败：" + ex.Message;
            }
            if (vr == null || string.IsNullOrEmpty(vr.Version))
            {
                progress(100, "检查失败");
                return "检查更新失败：服务端响应异常。";
            }

            string cur = InstalledVersion;
            // A server version that is equal, older or unparsable all end here as "already
            // latest".
            if (CompareVersions(vr.Version, cur) <= 0)
            {
                progress(100, "程序已是最新");
                return "已是最新版本（" + cur + "）。";
            }

            log("发现新版本 " + vr.Version);
            string pending = Path.Combine(WorkDir, "_pending.txt");
            // If a package for this same version is already staged and recent, the batch is
            // assumed to be waiting already, so nothing is downloaded or relaunched.
            if (PendingMatches(pending, vr.Version))
            {
                log("更新包已在等待 AutoCAD 关闭，复用现有包。");
                progress(100, "更新包已就绪");
                return "更新已下载完成。请保存图纸后关闭 AutoCAD，关闭后自动完成安装，重新打开即为新版本。";
            }

            try
            {
                // The whole work folder, including any older staged files and `_pending.txt`, is
                // wiped first so that stale content cannot mix with the new download.
                if (Directory.Exists(WorkDir)) Directory.Delete(WorkDir, true);
                Directory.CreateDirectory(StagedDir);
                // A positive BundleSize selects the zip bundle, which is extracted into staging.
                // Otherwise a single file is downloaded under the server-supplied name.
                if (vr.BundleSize > 0)
                {
                    string zip = Path.Combine(WorkDir, "bundle.zip");
                    string got = await DownloadAsync("/plugin/download?fmt=zip", zip, log, progress).ConfigureAwait(false);
                    ElrinoCompat.ExtractZip(got, StagedDir);
                }
                else
                {
                    // Path.GetFileName keeps only the last segment, so the download cannot land
                    // outside StagedDir; empty, "." and ".." fall back to the default dll name.
                    string name = string.IsNullOrEmpty(vr.FileName) ? "ZalleVel.dll" : Path.GetFileName(vr.FileName);
                    if (string.IsNullOrEmpty(name) || name == "." || name == "..") name = "ZalleVel.dll";
                    await DownloadAsync("/plugin/download", Path.Combine(StagedDir, name), log, progress).ConfigureAwait(false);
                }

                string stagedDll = Path.Combine(StagedDir, "ZalleVel.dll");
                if (!File.Exists(stagedDll))
                {
                    // Covers archives that wrap their content in a top-level folder; the first
                    // match anywhere under staging is used.
                    string[] found = Directory.GetFiles(StagedDir, "ZalleVel.dll", SearchOption.AllDirectories);
                    if (found.Length > 0) stagedDll = found[0];
                }
                if (!File.Exists(stagedDll))
                {
                    try { Directory.Delete(WorkDir, true); } catch { }
                    progress(100, "失败");
                    return "更新包结构异常：未找到 ZalleVel.dll，已取消更新（现有版本未做任何改动）。";
                }

                // When the dll sits in a subfolder, that subfolder becomes the batch's SRC, so the
                // net8/net10/net40/net45 subfolders are looked up relative to it.
                string stagedSrcDir = Path.GetDirectoryName(stagedDll).Length > StagedDir.Length
                    ? Path.GetDirectoryName(stagedDll)
                    : StagedDir;
                // The failure VBS must exist before the batch runs, since the giveup and badsrc
                // paths start it from %TEMP%.
                WriteBat(stagedSrcDir, vr.Version);
                WriteFailVbs();
                // An old status file is removed so that a previous result is not reported for this
                // new attempt.
                try { File.Delete(StatusPath); } catch { }
                // The pending marker uses the same two-line format that PendingMatches parses. A
                // write failure is ignored, and only the reuse shortcut is lost.
                try { File.WriteAllText(pending, vr.Version + "\r\n" + ElrinoCompat.UnixSeconds(DateTimeOffset.UtcNow), new UTF8Encoding(false)); } catch { }

                // Launched last, after the batch, VBS and marker are all on disk.
                LaunchBatHidden();
                progress(100, "更新包已就绪");
                return "更新已下载完成。请保存图纸后关闭 AutoCAD，关闭后自动完成安装，重新打开即为新版本。";
            }
            catch (Exception ex)
            {
                // Any failure while downloading or staging removes the work folder, so the
                // installed files are never touched.
                try
                {
                    if (Directory.Exists(WorkDir))
                    {
                        Directory.Delete(WorkDir, true);
                    }
                }
                catch
                {
                }

                progress(100, "失败");
                return "下载更新失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Used by CheckLatestAlert. It has the same endpoint as CheckAndStageAsync, but with a
        /// blocking wait.
        /// </summary>
        internal static VersionResponse FetchProgramVersionSync(int timeoutMs, out string errOut)
        {
            return FetchSync<VersionResponse>("/plugin/version", timeoutMs, out errOut);
        }

        internal static T FetchSync<T>(string path, int timeoutMs, out string errOut) where T : class
        {
            errOut = null;
            try
            {
                // Wait with a timeout only stops waiting; the request task itself keeps running
                // after a timeout.
                var t = ElrinoHttp.GetJsonAsync<T>(path);
                if (!t.Wait(timeoutMs))
                {
                    errOut = "网络超时";
                    return null;
                }
                return t.Result;
            }
            catch (Exception ex)
            {
                // Wait and Result wrap failures in AggregateException, so the inner message is
                // what reaches errOut.
                Exception inner = ex.InnerException ?? ex;
                errOut = inner.Message;
                return null;
            }
        }

        /// <summary>命令行 CHECKUPDATES 用：返回给工程师看的文字（空串 = 总包或程序有新版本）。</summary>
        public static string CheckLatestAlert()
        {
            // Both channels are fetched first and a network error on either one is reported before
            // response contents are checked; each call may block for up to 8 seconds.
            string errP;
            PayloadVersionResponse payloadVr = PayloadUpdateService.FetchPayloadVersionSync(8000, out errP);
            if (errP != null)
            {
                return "检查更新失败（总包通道）：" + errP;
            }

            string errProg;
            VersionResponse vr = FetchProgramVersionSync(8000, out errProg);
            if (errProg != null)
            {
                return "检查更新失败（程序通道）：" + errProg;
            }

            if (payloadVr == null || string.IsNullOrEmpty(payloadVr.Version))
            {
                return "检查更新失败：服务端响应异常（总包通道）。";
            }
            if (vr == null || string.IsNullOrEmpty(vr.Version))
            {
                return "检查更新失败：服务端响应异常（程序通道）。";
            }

            // When neither a loaded payload version nor a factory version is known, the payload
            // counts as newer.
            string curP = PayloadLoader.CurrentPayloadVersion ?? PayloadUpdateService.FactoryVersion;
            bool payloadNewer = curP == null || CompareVersions(payloadVr.Version, curP) > 0;
            bool progNewer = CompareVersions(vr.Version, InstalledVersion) > 0;
            if (payloadNewer || progNewer)
            {
                // An empty string signals "an update exists" to the caller; only the up-to-date
                // case returns text.
                return "";
            }

            return "已是最新版本（总包 " + (curP ?? "出厂") + " / 程序 " + InstalledVersion + "）。";
        }

        /// <summary>流式下载到 dest，进度 0..100（path 为服务端相对路径或 http(s) 绝对 URL）。返回最终路径。</summary>
        internal static async Task<string> DownloadAsync(string path, string dest, Action<string> log, Action<int, string> progress)
        {
            // Any path beginning with "http" is used as an absolute URL; anything else is appended
            // to the server base URL.
            string url = path.StartsWith("http") ? path : ElrinoHttp.ServerUrl + path;
            // ResponseHeadersRead lets the body be streamed in 64 KB chunks instead of being
            // buffered in memory first.
            using (var resp = await ElrinoHttp.DownloadClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // Without a Content-Length header, total stays 0, so percentage progress is
                // skipped and only KB counts are logged.
                long total = resp.Content.Headers.ContentLength ?? 0L;
                // Data goes to a `.part` file first, so a partial download never sits at the final
                // name.
                string part = dest + ".part";
                long got = 0;
                Stopwatch sw = Stopwatch.StartNew();
                long lastLogMs = 0;
                int lastPct = -1;

                using (var netStream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
                {
                    byte[] buf = new byte[64 * 1024];
                    int read;
                    while ((read = await netStream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                    {
                        await fs.WriteAsync(buf, 0, read).ConfigureAwait(false);
                        got += read;
                        long ms = sw.ElapsedMilliseconds;
                        if (total > 0)
                        {
                            // Example: 65536 of 200000 bytes gives 32; progress fires only when
                            // the integer percent changes.
                            int pct = (int)(got * 100L / total);
                            if (pct != lastPct)
                            {
                                lastPct = pct;
                                progress(pct, "正在下载 " + pct + "%");
                            }
                        }
                        // Log lines are throttled to at most one every 500 ms of elapsed time.
                        if (ms - lastLogMs >= 500)
                        {
                            lastLogMs = ms;
                            if (total > 0)
                                log("下载中 " + (got * 100 / total) + "%（" + (got / 1024) + " KB / " + (total / 1024) + " KB）");
                            else
                                log("下载中 " + (got / 1024) + " KB");
                        }
                    }
                    fs.Flush();
                }

                // Any existing target is removed because File.Move will not overwrite an existing
                // file.
                try { if (File.Exists(dest)) File.Delete(dest); } catch { }
                File.Move(part, dest);
            }

            FileInfo fi = new FileInfo(dest);
            // Files under 1 KB are rejected as incomplete, and the exception propagates to
            // CheckAndStageAsync's cleanup.
            if (!fi.Exists || fi.Length < 1024)
            {
                throw new Exception("下载文件不完整");
            }
            return dest;
        }

        /// <summary>
        /// 写入 update.bat（ROOT 由脚本所在目录推出，路径以相对形式写入）：
        ///   1) 轮询 AutoCAD（acad.exe / accoreconsole.exe）是否已退出
        ///   2) 备份为 .old 后覆盖 ROOT 及 net8 / net10 / net40 / net45 下的 dll（带重试与逐字节校验）
        ///   3) 成功或失败状态写入 _update_status.txt，失败原因写入 update_log.txt
        ///   4) 失败则弹出不含路径的“已保留旧版本”提示
        /// </summary>
        static void WriteBat(string stagedSrcDir, string newVersion)
        {
            string root = ReplaceRoot;
            // When the install folder is a framework subfolder, the batch must go up one level
            // from its own location (`%~dp0`) to reach ROOT.
            string up = string.Equals(root, InstallDir, StringComparison.OrdinalIgnoreCase) ? "" : "..";
            // Only relative tails are embedded, so an absolute path with non-ASCII characters is
            // never written into the script. Example: root `X`, install `X\net8`, giving workRel
            // `net8\_update`.
            string srcRel = stagedSrcDir.Substring(root.Length).TrimStart('\\');
            string workRel = WorkDir.Substring(root.Length).TrimStart('\\');
            var sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            sb.Append("rem ZalleVel update helper - ASCII only\r\n");
            sb.Append("cd /d \"%~dp0" + up + "\"\r\n");
            sb.Append("set \"ROOT=%CD%\"\r\n");
            sb.Append("set \"WORK=%ROOT%\\" + workRel + "\"\r\n");
            sb.Append("set \"LOG=%WORK%\\update_log.txt\"\r\n");
            sb.Append("set \"SRC=%ROOT%\\" + srcRel + "\"\r\n");
            // Only the sanitized version text goes into the script, because it is echoed into the
            // status file.
            sb.Append("set \"NEWVER=" + BatSafe(newVersion) + "\"\r\n");
            sb.Append("set \"STATUS=%ROOT%\\_update_status.txt\"\r\n");
            sb.Append("set \"PENDING=%WORK%\\_pending.txt\"\r\n");
            sb.Append("if not exist \"%SRC%\\ZalleVel.dll\" goto badsrc\r\n");
            // With the "auto" argument the script polls the host processes; without it, the script
            // waits for a key press before replacing.
            sb.Append("if /I \"%~1\"==\"auto\" goto auto_mode\r\n");
            sb.Append("echo Please close AutoCAD, then press any key...\r\n");
            sb.Append("pause >nul\r\n");
            sb.Append("goto replace\r\n");
            sb.Append(":auto_mode\r\n");
            sb.Append(":waitloop\r\n");
            // findstr sets errorlevel 0 when the process name is listed, so "not errorlevel 1"
            // means that process is still running.
            sb.Append("\"%SystemRoot%\\System32\\tasklist.exe\" /FI \"IMAGENAME eq acad.exe\" 2>nul | \"%SystemRoot%\\System32\\findstr.exe\" /I /C:\"acad.exe\" >nul\r\n");
            sb.Append("if not errorlevel 1 goto still_running\r\n");
            sb.Append("\"%SystemRoot%\\System32\\tasklist.exe\" /FI \"IMAGENAME eq accoreconsole.exe\" 2>nul | \"%SystemRoot%\\System32\\findstr.exe\" /I /C:\"accoreconsole.exe\" >nul\r\n");
            sb.Append("if errorlevel 1 goto proceed\r\n");
            sb.Append(":still_running\r\n");
            sb.Append("call :wait 1\r\n");
            sb.Append("goto waitloop\r\n");
            sb.Append(":proceed\r\n");
            // After both processes are gone there is an extra 2-second pause before copying
            // begins.
            sb.Append("call :wait 2\r\n");
            sb.Append(":replace\r\n");
            // BAKED ensures the `.old` backups are taken only on the first pass. Later retries and
            // returns from backwait skip straight to copying, so backups are not overwritten with
            // partially copied files.
            sb.Append("if defined BAKED goto trycopy\r\n");
            sb.Append("set \"BAKED=1\"\r\n");
            sb.Append("if exist \"%ROOT%\\ZalleVel.dll\" copy /Y \"%ROOT%\\ZalleVel.dll\" \"%ROOT%\\ZalleVel.dll.old\" >nul\r\n");
            sb.Append("if exist \"%ROOT%\\net8\\ZalleVel.dll\" copy /Y \"%ROOT%\\net8\\ZalleVel.dll\" \"%ROOT%\\net8\\ZalleVel.dll.old\" >nul\r\n");
            sb.Append("if exist \"%ROOT%\\net10\\ZalleVel.dll\" copy /Y \"%ROOT%\\net10\\ZalleVel.dll\" \"%ROOT%\\net10\\ZalleVel.dll.old\" >nul\r\n");
            sb.Append("if exist \"%ROOT%\\net40\\ZalleVel.dll\" copy /Y \"%ROOT%\\net40\\ZalleVel.dll\" \"%ROOT%\\net40\\ZalleVel.dll.old\" >nul\r\n");
            sb.Append("if exist \"%ROOT%\\net45\\ZalleVel.dll\" copy /Y \"%ROOT%\\net45\\ZalleVel.dll\" \"%ROOT%\\net45\\ZalleVel.dll.old\" >nul\r\n");
            // cnt counts copy retries; backwait resets it to 0 whenever the host reappears.
            sb.Append("set /a cnt=0\r\n");
            sb.Append(":trycopy\r\n");
            // The framework subfolders are created so the copies below have a destination.
            sb.Append("if not exist \"%ROOT%\\net8\" md \"%ROOT%\\net8\" >nul 2>nul\r\n");
            sb.Append("if not exist \"%ROOT%\\net10\" md \"%ROOT%\\net10\" >nul 2>nul\r\n");
            sb.Append("if not exist \"%ROOT%\\net40\" md \"%ROOT%\\net40\" >nul 2>nul\r\n");
            sb.Append("if not exist \"%ROOT%\\net45\" md \"%ROOT%\\net45\" >nul 2>nul\r\n");
            sb.Append("copy /Y \"%SRC%\\ZalleVel.dll\" \"%ROOT%\\ZalleVel.dll\" >nul 2>>\"%LOG%\"\r\n");
            sb.Append("if exist \"%SRC%\\net8\\ZalleVel.dll\" copy /Y \"%SRC%\\net8\\ZalleVel.dll\" \"%ROOT%\\net8\\ZalleVel.dll\" >nul 2>>\"%LOG%\"\r\n");
            sb.Append("if exist \"%SRC%\\net10\\ZalleVel.dll\" copy /Y \"%SRC%\\net10\\ZalleVel.dll\" \"%ROOT%\\net10\\ZalleVel.dll\" >nul 2>>\"%LOG%\"\r\n");
            // For net40/net45, every dll in the staged folder is copied, not only ZalleVel.dll;
            // the verification lines below match this.
            sb.Append("if exist \"%SRC%\\net40\\*.dll\" for %%F in (\"%SRC%\\net40\\*.dll\") do copy /Y \"%%~fF\" \"%ROOT%\\net40\" >nul 2>>\"%LOG%\"\r\n");
            sb.Append("if exist \"%SRC%\\net45\\*.dll\" for %%F in (\"%SRC%\\net45\\*.dll\") do copy /Y \"%%~fF\" \"%ROOT%\\net45\" >nul 2>>\"%LOG%\"\r\n");
            // OK starts set, and any failed comparison in samefile clears it.
            sb.Append("set \"OK=1\"\r\n");
            sb.Append("call :samefile \"%SRC%\\ZalleVel.dll\" \"%ROOT%\\ZalleVel.dll\"\r\n");
            sb.Append("if exist \"%SRC%\\net8\\ZalleVel.dll\" call :samefile \"%SRC%\\net8\\ZalleVel.dll\" \"%ROOT%\\net8\\ZalleVel.dll\"\r\n");
            sb.Append("if exist \"%SRC%\\net10\\ZalleVel.dll\" call :samefile \"%SRC%\\net10\\ZalleVel.dll\" \"%ROOT%\\net10\\ZalleVel.dll\"\r\n");
            sb.Append("if exist \"%SRC%\\net40\\*.dll\" for %%F in (\"%SRC%\\net40\\*.dll\") do call :samefile \"%%~fF\" \"%ROOT%\\net40\\%%~nxF\"\r\n");
            sb.Append("if exist \"%SRC%\\net45\\*.dll\" for %%F in (\"%SRC%\\net45\\*.dll\") do call :samefile \"%%~fF\" \"%ROOT%\\net45\\%%~nxF\"\r\n");
            sb.Append("if defined OK goto copied\r\n");
            // If verification fails because the host has started again, the script returns to
            // waiting instead of spending retries.
            sb.Append("\"%SystemRoot%\\System32\\tasklist.exe\" /FI \"IMAGENAME eq acad.exe\" 2>nul | \"%SystemRoot%\\System32\\findstr.exe\" /I /C:\"acad.exe\" >nul\r\n");
            sb.Append("if not errorlevel 1 goto backwait\r\n");
            sb.Append("\"%SystemRoot%\\System32\\tasklist.exe\" /FI \"IMAGENAME eq accoreconsole.exe\" 2>nul | \"%SystemRoot%\\System32\\findstr.exe\" /I /C:\"accoreconsole.exe\" >nul\r\n");
            sb.Append("if not errorlevel 1 goto backwait\r\n");
            sb.Append("set /a cnt+=1\r\n");
            // At most 36 retries 5 seconds apart, so roughly three minutes of locked files, before
            // giving up.
            sb.Append("if %cnt% geq 36 goto giveup\r\n");
            sb.Append("call :wait 5\r\n");
            sb.Append("goto trycopy\r\n");
            sb.Append(":backwait\r\n");
            sb.Append("set /a cnt=0\r\n");
            sb.Append("goto waitloop\r\n");
            sb.Append(":copied\r\n");
            // A final existence check, since verification is skipped for framework files that were
            // not staged.
            sb.Append("if not exist \"%ROOT%\\ZalleVel.dll\" set \"OK=\"\r\n");
            sb.Append("if exist \"%SRC%\\net8\\ZalleVel.dll\" if not exist \"%ROOT%\\net8\\ZalleVel.dll\" set \"OK=\"\r\n");
            sb.Append("if exist \"%SRC%\\net10\\ZalleVel.dll\" if not exist \"%ROOT%\\net10\\ZalleVel.dll\" set \"OK=\"\r\n");
            sb.Append("if not defined OK goto giveup\r\n");
            // Writes "OK <version>" for ConsumeUpdateStatus and removes the marker and the whole
            // work folder, including the staged files.
            sb.Append(">\"%STATUS%\" echo OK %NEWVER%\r\n");
            sb.Append("del /Q \"%PENDING%\" >nul 2>nul\r\n");
            sb.Append("rd /S /Q \"%WORK%\" >nul 2>&1\r\n");
            sb.Append("exit /b 0\r\n");
            // On failure the work folder and the `.old` backups are kept; only the pending marker
            // is removed, so the next check downloads again.
            sb.Append(":giveup\r\n");
            sb.Append(">>\"%LOG%\" echo [FAIL] copy did not complete.\r\n");
            sb.Append(">>\"%LOG%\" echo SRC : %SRC%\r\n");
            sb.Append(">>\"%LOG%\" echo ROOT: %ROOT%\r\n");
            sb.Append(">\"%STATUS%\" echo FAIL %NEWVER%\r\n");
            sb.Append("del /Q \"%PENDING%\" >nul 2>nul\r\n");
            // start runs the VBS dialog in its own process so the batch can exit at once.
            sb.Append("start \"\" \"%SystemRoot%\\System32\\wscript.exe\" //B \"%TEMP%\\ElrinoUpdate_fail.vbs\"\r\n");
            sb.Append("exit /b 1\r\n");
            // Reached when SRC has no ZalleVel.dll. No backup or copy has happened at this point.
            sb.Append(":badsrc\r\n");
            sb.Append(">\"%LOG%\" echo [FAIL] staged source missing: %SRC%\r\n");
            sb.Append(">\"%STATUS%\" echo FAIL %NEWVER%\r\n");
            sb.Append("del /Q \"%PENDING%\" >nul 2>nul\r\n");
            sb.Append("start \"\" \"%SystemRoot%\\System32\\wscript.exe\" //B \"%TEMP%\\ElrinoUpdate_fail.vbs\"\r\n");
            sb.Append("exit /b 1\r\n");
            sb.Append(":wait\r\n");
            // timeout.exe takes the seconds as %~1. If it reports an error, ping with N+1 echoes
            // to localhost is used instead, giving about N seconds because echoes are about one
            // second apart.
            sb.Append("\"%SystemRoot%\\System32\\timeout.exe\" /t %~1 /nobreak >nul 2>nul\r\n");
            sb.Append("if not errorlevel 1 exit /b\r\n");
            sb.Append("set /a WANT=%~1+1\r\n");
            sb.Append("\"%SystemRoot%\\System32\\ping.exe\" -n %WANT% 127.0.0.1 >nul 2>nul\r\n");
            sb.Append("exit /b\r\n");
            // Compares two files: a missing source or unequal sizes (from %%~zA) clears OK, and
            // only files of equal size go on to the byte comparison.
            sb.Append(":samefile\r\n");
            sb.Append("set \"SZ1=\"\r\n");
            sb.Append("set \"SZ2=\"\r\n");
            sb.Append("if exist \"%~1\" for %%A in (\"%~1\") do set \"SZ1=%%~zA\"\r\n");
            sb.Append("if exist \"%~2\" for %%A in (\"%~2\") do set \"SZ2=%%~zA\"\r\n");
            sb.Append("if not defined SZ1 set \"OK=\"\r\n");
            sb.Append("if not \"%SZ1%\"==\"%SZ2%\" set \"OK=\"\r\n");
            sb.Append("if defined OK call :samebytes \"%~1\" \"%~2\"\r\n");
            sb.Append("exit /b\r\n");
            sb.Append(":samebytes\r\n");
            // Without fc.exe the size comparison alone decides.
            sb.Append("if not exist \"%SystemRoot%\\System32\\fc.exe\" exit /b\r\n");
            sb.Append("\"%SystemRoot%\\System32\\fc.exe\" /b \"%~1\" \"%~2\" >nul 2>nul\r\n");
            // fc /b returns errorlevel 1 when contents differ; the mismatched target is logged and
            // OK is cleared.
            sb.Append("if errorlevel 1 (set \"OK=\" & >>\"%LOG%\" echo [MISMATCH] %~2\r\n)\r\n");
            sb.Append("exit /b\r\n");

            // Written without a BOM, because BOM bytes at the start would corrupt the first
            // command as cmd reads it.
            File.WriteAllText(BatPath, sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>用 cmd.exe 脱离当前进程启动 update.bat：自动模式 + 完全不显示任何窗口</summary>
        static void LaunchBatHidden()
        {
            // cmd's /c strips the outer quote pair, leaving the quoted batch path followed by the
            // "auto" argument. The process is not awaited, so this method returns as soon as the
            // process starts.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"\"" + BatPath + "\" auto\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = InstallDir,
            };
            Process.Start(psi);
        }

        /// <summary>失败提示 VBS：独立进程里弹一个不含任何路径信息的提示框</summary>
        static void WriteFailVbs()
        {
            string title = "阿滨工具箱更新";
            string msg =
                "更新失败，已保留旧版本。请关闭所有 AutoCAD 后，双击安装目录 _update\\update.bat 重试；若仍失败，请把安装目录下 _update\\update_log.txt 的内容发给阿滨。";
            // VBScript escapes a quote inside a string literal by doubling it.
            string safe = msg.Replace("\"", "\"\"");
            string t = title.Replace("\"", "\"\"");
            // 48 is the MsgBox warning-icon style.
            string vbs = "MsgBox \"" + safe + "\", 48, \"" + t + "\"\r\n";
            // Saved as UTF-16 with BOM so that wscript shows the non-ASCII message correctly; the
            // file name must match the one the batch starts from %TEMP%.
            File.WriteAllText(Path.Combine(Path.GetTempPath(), "ElrinoUpdate_fail.vbs"), vbs, Encoding.Unicode);
        }

        /// <summary>嵌进 BAT 的内容只能是纯 ASCII 安全字符，避免任何代码页解析问题</summary>
        static string BatSafe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Keeps only ASCII letters, digits, '.', '-' and '_' and drops everything else.
                // Example: "1.2.3 beta&x" becomes "1.2.3betax", so no batch metacharacters
                // survive.
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '.' || c == '-' || c == '_')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
