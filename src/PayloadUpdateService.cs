/*
 * Compares the server's payload version with the installed one. When the server's version is
 * newer, it downloads the zip into a sibling _new folder, unpacks it, stamps version.txt and swaps
 * the result in place of the payload folder, then asks PayloadLoader to reload. The optional log
 * and progress callbacks report each step, and every return path ends progress at 100. Every
 * outcome, failures included, comes back as a message string rather than an exception.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace ZalleVel
{
    /// <summary>
    /// 「检查更新」的第一条通道：出厂数据包（总包层 payload）。
    /// 有新版本就下载 zip、解压到新目录、整体换入，再让 PayloadLoader 重新加载。
    /// LispBridge.RunUpdate 只认返回文字里的 "总包已更新" / "总包已是最新" / "失败"。
    /// </summary>
    public static class PayloadUpdateService
    {
        /// <summary>没有总包层时视为出厂版本。</summary>
        internal const string FactoryVersion = "1.5.0";

        /// <summary>
        /// Blocking variant that only fetches the version record; problems come back through errOut
        /// rather than as a return value.
        /// </summary>
        internal static PayloadVersionResponse FetchPayloadVersionSync(int timeoutMs, out string errOut)
        {
            return UpdateService.FetchSync<PayloadVersionResponse>("/payload/version", timeoutMs, out errOut);
        }

        public static async Task<string> CheckAndUpdateAsync(Action<string> log, Action<int, string> progress)
        {
            // Null callbacks become no-ops, so the steps below can call them without checks.
            if (log == null) log = delegate { };
            if (progress == null) progress = delegate { };

            progress(2, "检查总包版本…");
            PayloadVersionResponse vr;
            try
            {
                vr = await ElrinoHttp.GetJsonAsync<PayloadVersionResponse>("/payload/version").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                progress(100, "检查失败");
                return "总包检查失败：" + ex.Message;
            }
            if (vr == null || string.IsNullOrEmpty(vr.Version))
            {
                progress(100, "检查失败");
                return "总包检查失败：服务端响应异常。";
            }

            // If CompareVersions does not place the server version above the current one, nothing
            // is changed, so an older version on the server is never installed.
            string cur = PayloadLoader.CurrentPayloadVersion ?? FactoryVersion;
            if (UpdateService.CompareVersions(vr.Version, cur) <= 0)
            {
                progress(100, "总包已是最新");
                return "总包已是最新（" + cur + "）。";
            }

            log("发现总包新版本 " + vr.Version);
            string dir = PayloadLoader.PayloadDir;
            // _new and _old sit in the same parent as payload, so the Directory.Move calls below
            // stay on one volume.
            string work = dir + "_new";
            string old = dir + "_old";
            try
            {
                // Leftovers from an interrupted earlier run are removed so the download starts in
                // an empty folder.
                if (Directory.Exists(work)) Directory.Delete(work, true);
                Directory.CreateDirectory(work);
                string zip = await UpdateService.DownloadAsync("/payload/download", Path.Combine(work, "payload.zip"), log, progress).ConfigureAwait(false);
                string unpacked = Path.Combine(work, "payload");
                ElrinoCompat.ExtractZip(zip, unpacked);
                // version.txt is written from the server's answer, overwriting any copy in the
                // zip, so CurrentPayloadVersion afterwards equals vr.Version; the encoding adds no
                // byte-order mark.
                File.WriteAllText(Path.Combine(unpacked, "version.txt"), vr.Version, new UTF8Encoding(false));

                // 换入：旧层先挪开，新层到位后再删旧层
                if (Directory.Exists(old)) Directory.Delete(old, true);
                // If the move of the new folder fails after this point, the catch block moves _old
                // back into place.
                if (Directory.Exists(dir)) Directory.Move(dir, old);
                Directory.Move(unpacked, dir);
                // Cleanup errors are ignored because the new layer is already in place.
                try { Directory.Delete(old, true); } catch { }
                try { Directory.Delete(work, true); } catch { }
            }
            catch (Exception ex)
            {
                // Restores the old layer only when the swap left no payload folder; a new folder
                // that is already in place is kept.
                try { if (!Directory.Exists(dir) && Directory.Exists(old)) Directory.Move(old, dir); } catch { }
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
                progress(100, "失败");
                return "总包更新失败：" + ex.Message;
            }

            // Reached only after a successful swap. Reload posts its work to the CAD thread, so
            // the returned text can come before the files actually load.
            PayloadLoader.Reload();
            progress(100, "总包已更新");
            return "总包已更新到 " + vr.Version + "，已重新加载。";
        }
    }
}
