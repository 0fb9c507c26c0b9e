/*
 * Finds the payload folder beside the installed plug-in, reads its version.txt, and queues a LISP
 * load of every .lsp, .fas and .vlx file in that folder into the active drawing. EnsureLoaded does
 * its work on the CAD main thread and records success in a shared flag, so later calls do nothing
 * until Reload clears that flag. PayloadUpdateService calls Reload after it swaps in a new folder.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace ZalleVel
{
    /// <summary>
    /// 总包层：ZalleVel.dll 旁的 payload 文件夹（version.txt + LISP 文件）。
    /// 加载即在当前图纸上依名称顺序排队 (load "…")。
    /// </summary>
    public static class PayloadLoader
    {
        /// <summary>
        /// Set only after every file is queued, so a call made with no folder or no drawing leaves
        /// it false and a later call tries again. It is volatile because Reload can clear it from a
        /// background thread, after PayloadUpdateService's ConfigureAwait(false), while the main
        /// thread reads it.
        /// </summary>
        private static volatile bool _loaded;
        /// <summary>
        /// Compared against lower-cased extensions, so a file named TOOLS.LSP matches too.
        /// </summary>
        private static readonly string[] LispExtensions = { ".lsp", ".fas", ".vlx" };

        internal static string PayloadDir
        {
            get { return Path.Combine(UpdateService.InstallDir, "payload"); }
        }

        /// <summary>payload\version.txt 的内容；无总包层返回 null。</summary>
        public static string CurrentPayloadVersion
        {
            get
            {
                try
                {
                    string f = Path.Combine(PayloadDir, "version.txt");
                    // A missing, unreadable or whitespace-only version.txt gives null, which
                    // PayloadUpdateService treats as FactoryVersion.
                    if (!File.Exists(f)) return null;
                    string v = File.ReadAllText(f).Trim();
                    return v.Length > 0 ? v : null;
                }
                catch { return null; }
            }
        }

        /// <summary>只加载一次；没有总包层或没有图纸时什么也不做。</summary>
        public static void EnsureLoaded()
        {
            // The load is queued on the CAD main thread, so a background update can call this too.
            CadThread.Post(delegate
            {
                if (_loaded || !Directory.Exists(PayloadDir)) return;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // Names are sorted ignoring case, so 01-base.lsp is queued before 02-Tools.lsp and
                // the loads run in that order.
                string[] files = Directory.GetFiles(PayloadDir)
                    .Where(f => LispExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Backslashes become forward slashes because a backslash inside a LISP string
                // starts an escape.
                foreach (string f in files)
                    doc.SendStringToExecute("(load \"" + f.Replace('\\', '/') + "\") ", false, false, false);
                _loaded = true;
            });
        }

        public static void Reload()
        {
            // Clearing the flag first makes the posted EnsureLoaded queue every file again, even
            // files that were loaded before.
            _loaded = false;
            EnsureLoaded();
        }
    }
}
