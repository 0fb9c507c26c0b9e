/*
 * Runs when AutoCAD loads this plugin and works through a fixed sequence. It captures the CAD main
 * thread, adds an assembly resolver for DLLs placed beside the plugin, starts the license and
 * payload services, prints a load line and reports the outcome of the last update. Each step has
 * its own try/catch, so one failing step does not stop the ones after it. Update results are
 * reported from a background task that waits and then posts back through CadThread, which is why
 * the main thread is captured first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace ZalleVel
{
    public class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Set once the update line has been written. It is volatile because the background loop
        /// reads it while the callback posted to the main thread writes it.
        /// </summary>
        private static volatile bool _echoSent;

        public void Initialize()
        {
            // 记住 CAD 主线程
            try { CadThread.CaptureMainThread(); } catch { }

            try
            {
                // Computed once here, so the resolver always looks next to the plugin DLL whatever
                // the current directory is.
                string baseDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
                AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                {
                    try
                    {
                        // Only the simple name is used, so a request for any version or culture of
                        // Foo resolves to Foo.dll in baseDir. Returning null lets the normal load
                        // failure happen.
                        string n = new AssemblyName(e.Name).Name;
                        string p = Path.Combine(baseDir, n + ".dll");
                        return File.Exists(p) ? Assembly.LoadFrom(p) : null;
                    }
                    catch { return null; }
                };
            }
            catch { }
            try { LicenseService.Init(); } catch { }
            try { PayloadLoader.EnsureLoaded(); } catch { }
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    // 静默：只把提示行打进 AutoCAD 命令行，不弹窗
                    doc.Editor.WriteMessage("\n云帆工具箱保护壳已加载（ZalleVel " + UpdateService.InstalledVersion + "）");
                }
            }
            catch { }

            // Runs last so the main thread and services set up above are ready when its delayed
            // output is posted.
            try { ReportLastUpdate(); }
            catch { }
        }

        /// <summary>
        /// 上次更新的结果：成功 → 命令行回显一行；失败 → 弹窗提示用户重试。
        /// </summary>
        private static void ReportLastUpdate()
        {
            // A status beginning with OK is a success, and the rest is the version: "OK 2.3" and
            // "OK2.3" both give "2.3", while "OK" alone falls back to the installed version. Any
            // other non-empty status counts as a failed update.
            string status = UpdateService.ConsumeUpdateStatus();
            if (string.IsNullOrEmpty(status)) return;

            if (status.StartsWith("OK", StringComparison.OrdinalIgnoreCase))
            {
                string ver = status.Substring(2).Trim();
                if (ver.Length == 0) ver = UpdateService.InstalledVersion;
                string line = "\n云帆工具箱已更新到 V" + ver + "。";
                // 后台每秒尝试一次，在 CAD 主线程上打印，最多 30 次，打印成功即停止。
                ElrinoCompat.Run(() =>
                {
                    // Stops after 30 tries, about 30 seconds, or as soon as a posted callback has
                    // written the line.
                    for (int i = 0; i < 30 && !_echoSent; i++)
                    {
                        Thread.Sleep(1000);
                        CadThread.Post(() =>
                        {
                            try
                            {
                                Document doc = Application.DocumentManager.MdiActiveDocument;
                                // The loop tests the flag before its sleep, so one more post can follow a written line.
                                if (doc != null && !_echoSent)
                                {
                                    doc.Editor.WriteMessage(line);
                                    _echoSent = true;
                                }
                            }
                            catch { }
                        });
                    }
                });
            }
            else
            {
                string msg = "上次更新未完成，已保留旧版本（当前 V" + UpdateService.InstalledVersion + "）。\n\n"
                    + "请先完全关闭所有 AutoCAD，然后双击安装目录 _update\\update.bat 重试；\n"
                    + "若仍失败，请把安装目录下 _update\\update_log.txt 的内容发给云帆。";
                // 稍等两秒再弹窗
                ElrinoCompat.Run(() =>
                {
                    Thread.Sleep(2000);
                    CadThread.Post(() => { try { Application.ShowAlertDialog(msg); } catch { } });
                });
            }
        }

        public void Terminate()
        {
            // Only the license service is shut down here.
            try { LicenseService.Shutdown(); } catch { }
        }
    }
}
