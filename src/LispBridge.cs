/*
 * Exposes licensing, update and utility operations to AutoLISP as named functions. Each handler
 * reads its arguments from the ResultBuffer, delegates to LicenseService, UpdateService,
 * PayloadLoader or MachineIdentity, and maps the outcome to a string, integer or nil that LISP can
 * test. RunUpdate checks for updates in two channels, the payload package first and then the
 * program, and ProgressSpan maps each channel's own 0-100 into a share of one overall bar.
 * UpdateBegin runs that pipeline through ElrinoCompat.Run and publishes progress and the verdict
 * in volatile static fields, which the panel polls through the UpdateRunning, UpdatePercent,
 * UpdateText and UpdateResult functions. MachineIdentity supplies the fingerprint, preferring a
 * pinned value over a probed one that is computed once.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ZalleVel
{
    /// <summary>
    /// 把 C# 功能按名字暴露给 AutoLISP（.lsp 完全不用改，可热替换）。
    /// 在 LISP 里调用形如：(ABN:Activate "授权码")、(ABN:Level)、(ABN:Version)、(ABN:Fingerprint)、(ABN:Reload)。
    /// 约定：成功返回字符串/数值；失败返回 nil。
    /// </summary>
    public static class LispBridge
    {
        /// <summary>
        /// Returns the pinned fingerprint when one is set, otherwise the probed one, as resolved by
        /// MachineIdentity.Current.
        /// </summary>
        [LispFunction("ABN:Fingerprint")]
        public static string Fingerprint(ResultBuffer args)
        {
            return MachineIdentity.Current;
        }

        /// <summary>当前权限级别：1 / 2 / 3；未授权返回 -1（因为 LISP 里 0 也是真值，不能用 nil 表示）。</summary>
        [LispFunction("ABN:Level")]
        public static int Level(ResultBuffer args)
        {
            LicenseInfo lic = LicenseService.CurrentLicense;
            // PermissionLevel is passed through unchanged when a license object exists, and -1
            // marks its absence.
            return (lic == null) ? -1 : lic.PermissionLevel;
        }

        /// <summary>剩余天数：0 = 今天到期；没有到期日时返回 nil。</summary>
        [LispFunction("ABN:DaysLeft")]
        public static object DaysLeft(ResultBuffer args)
        {
            // The nullable day count is returned boxed, so a null value reaches LISP as nil and
            // any integer, negative ones included, passes through unchanged.
            return LicenseService.DaysLeft;
        }

        /// <summary>授权是否处于"确定已过期"的硬锁定状态（LISP 用它和 Level 联合判断）。</summary>
        [LispFunction("ABN:IsBlocked")]
        public static int IsBlocked(ResultBuffer args)    { return LicenseService.IsExpiredBlocked ? 1 : 0; }

        /// <summary>
        /// Returns 1 when LicenseService holds a license object and 0 otherwise, using integers
        /// like the other status functions.
        /// </summary>
        [LispFunction("ABN:IsLicensed")]
        public static int IsLicensed(ResultBuffer args)   { return LicenseService.CurrentLicense != null ? 1 : 0; }

        /// <summary>
        /// Reports LicenseService.Revoked as 1 or 0.
        /// </summary>
        [LispFunction("ABN:RevokedP")]
        public static int RevokedP(ResultBuffer args)     { return LicenseService.Revoked ? 1 : 0; }

        /// <summary>给 LISP "帮助"菜单显示用：完整状态文字，例如 "已激活 L3（MONTH-...，剩余 28 天）"。</summary>
        [LispFunction("ABN:Status")]
        public static string Status(ResultBuffer args)
        {
            LicenseInfo lic = LicenseService.CurrentLicense;
            if (lic == null) return "未激活";
            // Offline licenses show no code. A missing or negative day count uses the expired
            // wording, so DaysLeft 5 shows five days remaining and DaysLeft -2 shows expired.
            if (lic.Type == "offline")
            {
                int? d0 = LicenseService.DaysLeft;
                return "已激活 L" + lic.PermissionLevel.ToString() + "（离线授权，" + ((d0.HasValue && d0.Value >= 0) ? ("剩余 " + d0.Value.ToString() + " 天") : "已到期") + "）";
            }
            // Online licenses append the code and either the remaining days or, when there is no
            // expiry, the permanent label. Here a negative count is printed as a number.
            int? dLeft = LicenseService.DaysLeft;
            string tail = dLeft.HasValue ? ("，剩余 " + dLeft.Value.ToString() + " 天") : "，永久";
            return "已激活 L" + lic.PermissionLevel.ToString() + "（" + lic.Code + tail + "）";
        }

        /// <summary>授权到期日（yyyyMMdd）。</summary>
        [LispFunction("ABN:ExpireYmd")]
        public static string ExpireYmd(ResultBuffer args) { return LicenseService.ExpireYmd; }
        
        /// <summary>最近一次 Verify 的错误结论。</summary>
        [LispFunction("ABN:LastError")]
        public static object LastError(ResultBuffer args) { return LicenseService.LastVerifyError; }

        /// <summary>激活：(ABN:Activate "授权码" ["微信号" ["bound|first_bind"]]) -> 成功返回操作摘要，失败返回错误原因。
        /// 第二/三参数由激活面板传入。</summary>
        [LispFunction("ABN:Activate")]
        public static string Activate(ResultBuffer args)
        {
            // Arguments are positional: the code, then the second and third values passed by the
            // activation panel. A nil entry still uses up its position, so (ABN:Activate nil "x")
            // leaves code null. Anything after the third argument is ignored.
            string code = null, wechat = null, bindType = null;
            int n = 0;
            if (args != null)
            {
                foreach (TypedValue tv in args)
                {
                    if (tv.Value == null) { n++; continue; }
                    if (n == 0) code = Convert.ToString(tv.Value);
                    else if (n == 1) wechat = Convert.ToString(tv.Value);
                    else if (n == 2) bindType = Convert.ToString(tv.Value);
                    n++;
                    if (n >= 3) break;
                }
            }
            // Only the code is required. The other two values may stay null and are passed on as
            // they are.
            if (string.IsNullOrWhiteSpace(code)) return "缺少授权码参数。";
            try
            {
                // The code is trimmed before activation and the returned text comes from
                // LicenseService. Any exception becomes a prefixed failure message instead of
                // propagating into LISP.
                var r = ElrinoCompat.Run(() => LicenseService.ActivateAsync(code.Trim(), wechat, bindType));
                return r.Result;
            }
            catch (Exception ex)
            {
                return "激活失败：" + ex.Message;
            }
        }

        /// <summary>离线授权码激活（ELRINO- 开头）。失败返回原因。</summary>
        [LispFunction("ABN:OfflineActivate")]
        public static string OfflineActivate(ResultBuffer args)
        {
            // The first non-nil argument is taken as the code, and any later arguments are
            // ignored.
            if (args == null) return "缺少离线授权码参数。";
            string c = null;
            foreach (TypedValue tv in args) { if (tv.Value != null) { c = Convert.ToString(tv.Value); break; } }
            if (string.IsNullOrWhiteSpace(c)) return "缺少离线授权码参数。";
            // ActivateOffline returns the user-facing result text. Exceptions are turned into a
            // prefixed failure message.
            try { return LicenseService.ActivateOffline(c.Trim()); }
            catch (Exception ex) { return "离线激活失败：" + ex.Message; }
        }

        /// <summary>当前是否为离线授权（帮助菜单显示用）。离线授权时返回说明文字，否则 nil。</summary>
        [LispFunction("ABN:OfflineStatus")]
        public static object OfflineStatus(ResultBuffer args)
        {
            LicenseInfo lic = LicenseService.CurrentLicense;
            // Returns nil when there is no license or the license is not offline, so LISP can test
            // the result directly.
            if (lic == null || lic.Type != "offline") return null;
            int? d = LicenseService.DaysLeft;
            // When the license has expired, only the first ten characters of ExpiresAt are shown
            // as the date. When there is no day count, ExpiresAt is shown in full.
            string t = d.HasValue
                ? ((d.Value >= 0) ? ("剩余 " + d.Value.ToString() + " 天") : ("已于 " + lic.ExpiresAt.Substring(0, 10) + " 到期"))
                : ("至 " + lic.ExpiresAt);
            return "离线授权 L" + lic.PermissionLevel.ToString() + "（" + t + "）";
        }

        [LispFunction("ABN:Deactivate")]
        public static int Deactivate(ResultBuffer args)
        {
            // Returns 1 once Deactivate returns.
            LicenseService.Deactivate();
            return 1;
        }

        /// <summary>强制向服务器校验一次（LISP 的"检查授权"按钮用），返回校验结论的数值。</summary>
        [LispFunction("ABN:Verify")]
        public static int Verify(ResultBuffer args)
        {
            try
            {
                // The outcome is cast to int for LISP. Any exception, including one raised while
                // reading Result, maps to 2.
                var r = ElrinoCompat.Run(() => LicenseService.VerifyWithOutcomeAsync());
                return (int)r.Result;
            }
            catch
            {
                return 2;
            }
        }

        // ---- 自动更新 ----

        /// <summary>当前本机程序版本。</summary>
        [LispFunction("ABN:Version")]
        public static string Version(ResultBuffer args)
        {
            // Returns UpdateService.InstalledVersion as it stands.
            return UpdateService.InstalledVersion;
        }

        /// <summary>出厂数据包版本号；无总包层返回 nil。</summary>
        [LispFunction("ABN:PayloadVersion")]
        public static object PayloadVersion(ResultBuffer args)
        {
            // Null when there is no payload layer, which LISP sees as nil.
            return PayloadLoader.CurrentPayloadVersion;
        }

        /// <summary>用默认浏览器打开网址：(ABN:OpenUrl "网址")。成功返回 ""，失败返回原因。没有协议头时补 https://。</summary>
        [LispFunction("ABN:OpenUrl")]
        public static string OpenUrl(ResultBuffer args)
        {
            // The first non-nil argument is the URL.
            string url = null;
            if (args != null)
            {
                foreach (TypedValue tv in args) { if (tv.Value != null) { url = Convert.ToString(tv.Value); break; } }
            }
            if (string.IsNullOrWhiteSpace(url)) return "缺少网址参数。";
            url = url.Trim();
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url;
            try
            {
                // UseShellExecute hands the URL to the shell so the default handler opens it. An
                // empty string signals success to LISP.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                return "";
            }
            catch (Exception ex) { return "打开网页失败：" + ex.Message; }
        }

        /// <summary>检查是否有新版本（联网）。返回要弹给用户看的文字；
        /// 以 "检查更新失败" 开头表示这次是故障而不是没版本。</summary>
        [LispFunction("ABN:CheckUpdate")]
        public static string CheckUpdate(ResultBuffer args)
        {
            // This synchronous path runs the full update with no progress sink, so progress
            // reports are discarded.
            try { return RunUpdate(null); }
            catch (Exception ex) { return "检查更新失败：" + ex.Message; }
        }

        /// <summary>把一段相对进度 0-100 换算成本阶段对总进度条的 0-100。</summary>
        private static Action<int, string> ProgressSpan(double lo, double hi, Action<int, string> sink)
        {
            // A null sink yields a no-op, so callers can report progress unconditionally.
            if (sink == null) return (p, s) => { };
            return (p, s) =>
            {
                // The input is clamped to 0-100 and then mapped linearly. With lo 60 and hi 100, p
                // 50 gives 60 + 40 * 50 / 100 = 80, and p 150 is clamped to 100, giving 100.
                int v = (int)Math.Round(lo + (hi - lo) * Math.Max(0, Math.Min(100, p)) / 100.0);
                sink(v, s);
            };
        }

        /// <summary>检查更新的完整流程（两条通道：先总包，再程序）。返回要弹给用户看的结论。
        /// 给面板异步任务和同步入口共用。
        /// progress(p,"")里的 0-100 是这一次"检查更新"的总进度（已整体换算，直接填进度条）。</summary>
        private static string RunUpdate(Action<int, string> progress)
        {
            // Log lines are posted to the CAD command line through CommandLog, so this method can
            // run off the CAD thread.
            Action<string> log = CommandLog();
            if (progress == null) progress = (p, s) => { };

            // ---------- 第一条通道：出厂数据包（授权/更新/功能入口/命令 + 常用工具）----------
            string pay = ElrinoCompat.Run(() => PayloadUpdateService.CheckAndUpdateAsync(log, ProgressSpan(0, 60, progress))).Result;

            // ---------- 第二条通道：程序本体 ----------
            if (pay != null && pay.Contains("总包已更新"))
            {
                // This branch is reached only when the payload channel reports that it updated.
                // The program channel fills 60-100 of the bar and its verdict picks the reply: up
                // to date returns the payload text alone, a finished download returns the restart
                // instructions, and anything else appends the program verdict in parentheses.
                string core = ElrinoCompat.Run(() => UpdateService.CheckAndStageAsync(log, ProgressSpan(60, 100, progress))).Result;
                // Marks the whole check complete wherever the program channel stopped.
                progress(100, "完成");
                if (core != null && core.Contains("已是最新版本")) return pay;
                if (core != null && core.Contains("已下载完成")) return "总包已更新并已生效；另检测到程序新版本，已下载完成。请保存图纸后关闭 AutoCAD，关闭后自动完成安装，重新打开即为完整新版本。";
                return pay + "（程序通道：" + core + "）";
            }
            // The payload did not update (already current, failed, or another outcome), and the
            // program channel still runs over the same 60-100 span.
            string back = ElrinoCompat.Run(() => UpdateService.CheckAndStageAsync(log, ProgressSpan(60, 100, progress))).Result;

            // When both channels are current, one combined message shows the payload version, or
            // the factory label when PayloadLoader has none, together with the installed program
            // version.
            bool packOk = pay != null && pay.Contains("总包已是最新");
            bool coreOk = back != null && back.Contains("已是最新版本");
            if (packOk && coreOk)
                return "已是最新版本（总包 " + (PayloadLoader.CurrentPayloadVersion ?? "出厂") + " / 程序 " + UpdateService.InstalledVersion + "）。";
            // A payload failure reports both channels side by side. Otherwise only the program
            // verdict is returned, so a payload message that is neither current nor failed is not
            // shown.
            if (pay != null && pay.Contains("失败"))
                return "【总包通道】" + pay + " ｜【程序通道】" + back;
            return back;
        }

        // -------- 异步更新任务（面板用，离开 CAD 线程执行）--------
        // 状态放在 static 字段里，面板轮询读这些字段渲染进度条与文字。
        private static volatile bool s_UpdRunning;
        /// <summary>
        /// Holds the highest percentage reported so far. The progress callback only raises it, so
        /// the bar never moves backwards.
        /// </summary>
        private static volatile int s_UpdPercent;
        /// <summary>
        /// Holds the latest non-empty status text from the progress callback.
        /// </summary>
        private static volatile string s_UpdText = "";
        /// <summary>
        /// Holds the final verdict of the last run and is reset to empty when a new run begins.
        /// </summary>
        private static volatile string s_UpdResult = "";
        /// <summary>
        /// Set by UpdateResult when the verdict is read, which stops the fallback alert.
        /// </summary>
        private static volatile bool s_UpdResultTaken;

        /// <summary>开始一次"检查＋下载"更新：(ABN:UpdateBegin) -> 启动了返回 1，已有一次在跑返回 0。
        /// 结论只弹一次：谁先读 UpdateResult（管理菜单）谁负责弹/写提示；没人读走时由任务稍后兜底弹一次。</summary>
        [LispFunction("ABN:UpdateBegin")]
        public static int UpdateBegin(ResultBuffer args)
        {
            // Returns 0 while a run is active. Otherwise every shared field is reset before the
            // work starts, so pollers never see the previous run's verdict.
            if (s_UpdRunning) return 0;
            s_UpdRunning = true;
            s_UpdPercent = 0;
            s_UpdText = "正在检查更新…";
            s_UpdResult = "";
            s_UpdResultTaken = false;
            // The pipeline is handed to ElrinoCompat.Run, and its outcome is observed only through
            // the static fields.
            ElrinoCompat.Run(delegate
            {
                string r;
                try
                {
                    // Progress only moves forward: a report of 40 after 55 keeps 55, and empty
                    // text keeps the previous message.
                    r = RunUpdate((p, t) => { if (p > s_UpdPercent) s_UpdPercent = p; if (!string.IsNullOrEmpty(t)) s_UpdText = t; });
                }
                catch (Exception ex)
                {
                    r = "检查更新失败：" + ex.Message;
                }
                // The verdict is stored before s_UpdRunning is cleared, so a poller that sees
                // running as 0 can read it at once.
                s_UpdResult = r ?? "";
                s_UpdPercent = 100;
                s_UpdRunning = false;
                // The message is captured here for the delayed fallback below.
                string msg = s_UpdResult ?? "";
                // 稍等片刻给管理菜单读走结论；没被读走就在这里兜底弹一次
                ElrinoCompat.Delay(800).ContinueWith(delegate
                {
                    // After 800 ms, if nobody has read UpdateResult, the verdict is shown once as
                    // an alert posted to the CAD thread. Errors from the alert are swallowed.
                    if (!s_UpdResultTaken && !string.IsNullOrEmpty(msg))
                        CadThread.Post(delegate { try { Autodesk.AutoCAD.ApplicationServices.Application.ShowAlertDialog(msg); } catch { } });
                });
            });
            return 1;
        }
        /// <summary>
        /// These three polling readers only read the shared fields. UpdateResult also marks the
        /// verdict as taken.
        /// </summary>
        [LispFunction("ABN:UpdateRunning")] public static int UpdateRunning(ResultBuffer args) { return s_UpdRunning ? 1 : 0; }
        [LispFunction("ABN:UpdatePercent")] public static int UpdatePercent(ResultBuffer args) { return s_UpdPercent; }
        [LispFunction("ABN:UpdateText")]    public static string UpdateText(ResultBuffer args) { return s_UpdText ?? ""; }
        /// <summary>读结论（管理菜单一拿就把结论交出来；面板不读，它的提示条靠 ABN:CheckLatest）。</summary>
        [LispFunction("ABN:UpdateResult")]  public static string UpdateResult(ResultBuffer args) { s_UpdResultTaken = true; return s_UpdResult ?? ""; }
        /// <summary>静默询问新版本（面板顶栏"未更新"提示条用）；出错时返回以 "检查更新失败" 开头的文字。</summary>
        [LispFunction("ABN:CheckLatest")]
        public static string CheckLatest(ResultBuffer args)
        {
            // A null from CheckLatestAlert becomes an empty string. Failures use the same prefix
            // as CheckUpdate.
            try { return UpdateService.CheckLatestAlert() ?? ""; }
            catch (Exception ex) { return "检查更新失败：" + ex.Message; }
        }

        /// <summary>把"检查更新"的自述写到 CAD 命令行（没有文档就吞掉——后台也会调）。</summary>
        private static Action<string> CommandLog()
        {
            // Each message is posted to the CAD thread and written to the active document's
            // command line. With no active document, or on any error, the message is dropped.
            return s =>
            {
                CadThread.Post(delegate
                {
                    try
                    {
                        Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                        if (doc != null) doc.Editor.WriteMessage("\n[更新] " + s);
                    }
                    catch { }
                });
            };
        }

        /// <summary>让 PayloadLoader 重新执行（LISP 更新下载完后调用）。</summary>
        [LispFunction("ABN:Reload")]
        public static int Reload(ResultBuffer args)
        {
            // Returns 1 once PayloadLoader.Reload returns.
            PayloadLoader.Reload();
            return 1;
        }
    }

    /// <summary>机器指纹：依次取 WMI 硬件 UUID、注册表 MachineGuid、计算机名，
    /// 都取不到时退回机器名与用户名的哈希。</summary>
    public static class MachineIdentity
    {
        /// <summary>钉定的授权指纹（为空则使用探测值）。</summary>
        private static volatile string _authorized;
        /// <summary>
        /// Caches the probe result once it is computed, and nothing here resets it.
        /// </summary>
        private static string _fresh;   // 探测结果，只算一次

        /// <summary>钉定授权指纹；传入空值即取消钉定。</summary>
        public static void Pin(string fingerprint)
        {
            // Null or whitespace clears the pin. Any other value is trimmed before it is stored.
            string v = string.IsNullOrWhiteSpace(fingerprint) ? null : fingerprint.Trim();
            _authorized = v;
        }
        /// <summary>取消钉定，退回探测取值。</summary>
        public static void Unpin() { _authorized = null; }

        /// <summary>参与授权计算的机器指纹：已钉定时返回钉定值，否则返回 Fresh。</summary>
        public static string Current
        {
            get
            {
                // The volatile field is read once, so the check and the return use the same value.
                string v = _authorized;
                if (!string.IsNullOrEmpty(v)) return v;
                return Fresh;
            }
        }

        /// <summary>新鲜探测的机器指纹，不受钉定影响。</summary>
        public static string Fresh
        {
            get
            {
                // Computed on first access and reused after that.
                if (_fresh != null) return _fresh;
                _fresh = ComputeFresh();
                return _fresh;
            }
        }

        /// <summary>
        /// Tries each source in order and returns the first usable value, prefixed with a tag for
        /// its source, so a registry GUID yields "MACHINEGUID:" plus the trimmed GUID. Each probe
        /// swallows its own exceptions, so a failure falls through to the next source. The all-F
        /// UUID is skipped and the next row is tried.
        /// </summary>
        private static string ComputeFresh()
        {
            // 1) WMI 硬件 UUID（跳过全 F 的占位值）
            try
            {
                using (System.Management.ManagementObjectSearcher s = new System.Management.ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (System.Management.ManagementBaseObject mo in s.Get())
                    {
                        string u = Convert.ToString(((System.Management.ManagementObject)mo)["UUID"]);
                        if (string.IsNullOrWhiteSpace(u)) continue;
                        if (u == "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF") continue;
                        return "UUID:" + u.Trim();
                    }
                }
            }
            catch { }
            // 2) 注册表 MachineGuid
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string g = k == null ? null : Convert.ToString(k.GetValue("MachineGuid"));
                    if (!string.IsNullOrWhiteSpace(g)) return "MACHINEGUID:" + g.Trim();
                }
            }
            catch { }
            // 3) 计算机名
            {
                try
                {
                    string c = System.Environment.GetEnvironmentVariable("COMPUTERNAME");
                    if (!string.IsNullOrWhiteSpace(c)) return "COMPUTERNAME:" + c.Trim();
                }
                catch { }
            }
            // 4) 兜底：机器名 + 用户名 的哈希
            return "HASH:" + Sha256Trim(System.Environment.MachineName + "|" + System.Environment.UserName, 16);
        }

        /// <summary>
        /// Takes the SHA-256 of the UTF-8 text as Base64, removes '+', '/' and '=', and cuts the
        /// result to len characters. A 32-byte hash gives 44 Base64 characters before removal.
        /// </summary>
        private static string Sha256Trim(string raw, int len)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                string b64 = Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(raw)))
                    .Replace("+", "").Replace("/", "").Replace("=", "");
                return b64.Substring(0, Math.Min(len, b64.Length));
            }
        }
    }
}
