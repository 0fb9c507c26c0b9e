/*
 * Lets LISP load an encrypted LISP source only while the license allows it. AbzLoad reads a file
 * path and an optional command name from the LISP arguments. It then asks LicenseBlockReason
 * whether LicenseService blocks custom commands, and DecryptFile turns the file into plain bytes.
 * Those bytes go to a randomly named temp .lsp file. A LISP expression queued on the active
 * document loads that file with SECURELOAD set to 0, deletes it and restores SECURELOAD.
 * _lastBlockEcho keeps repeated calls from printing the same block message twice in a row.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ZalleVel
{
    public static class CmdVault
    {
        private static readonly byte[] Key = System.Text.Encoding.ASCII.GetBytes(
            "REPLACE-WITH-32-BYTE-AES-KEY-000");
        /// <summary>
        /// Holds the last block reason printed, so each reason is echoed once until a different one
        /// appears; nothing here resets it when a later load succeeds.
        /// </summary>
        private static string _lastBlockEcho = null;

        [LispFunction("ABZ:LOAD")]
        public static bool AbzLoad(ResultBuffer args)
        {
            try
            {
                string filePath = null;
                string autoCmd = null;
                if (args != null)
                {
                    // The first string argument is the path and the second string is the command
                    // to run; non-string values are skipped and any further strings are ignored.
                    bool first = true;
                    foreach (TypedValue tv in args)
                    {
                        string s = tv.Value as string;
                        if (s == null) continue;
                        if (first) { filePath = s; first = false; }
                        else if (autoCmd == null) { autoCmd = s; }
                    }
                }
                if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                    return false;

                string blockReason = LicenseBlockReason();
                if (blockReason != null)
                {
                    if (blockReason != _lastBlockEcho)
                    {
                        Echo("\n[BDZ] " + blockReason + "。");
                        _lastBlockEcho = blockReason;
                    }
                    return false;
                }

                // DecryptFile returns null on any format or cipher failure, and results shorter
                // than 8 bytes are rejected both there and here.
                byte[] clean = DecryptFile(filePath);
                if (clean == null || clean.Length < 8) return false;

                string tempLsp = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "abz-" + Guid.NewGuid().ToString("N").Substring(0, 12) + ".lsp");
                File.WriteAllBytes(tempLsp, clean);
                // Backslash is an escape inside LISP string literals, so forward slashes keep the
                // path intact inside the quoted load and vl-file-delete calls.
                string tempFs = tempLsp.Replace('\\', '/');

                Document doc = Application.DocumentManager.MdiActiveDocument;
                // With no active document, no LISP will run to delete the temp file, so it is
                // removed here before giving up.
                if (doc == null)
                {
                    try { System.IO.File.Delete(tempLsp); } catch {}
                    return false;
                }

                string extra = "";
                // The command name is spliced into the LISP text unquoted, so it must pass SafeCmd
                // and be at most 64 characters; for example "draw_1" becomes " (C:DRAW_1)".
                if (!string.IsNullOrEmpty(autoCmd) && autoCmd.Length <= 64 && SafeCmd(autoCmd))
                    extra = " (C:" + autoCmd.ToUpperInvariant() + ")";

                // The load is wrapped in vl-catch-all-apply so a load error still lets the delete
                // and the SECURELOAD restore run; the previous value is kept in abzsec and written
                // back only if it was non-nil.
                string cmd =
                    "(progn " +
                      "(setq abzsec (getvar \"SECURELOAD\")) " +
                      "(setvar \"SECURELOAD\" 0) " +
                      "(vl-catch-all-apply '(lambda () (load \"" + tempFs + "\"))) " +
                      "(vl-file-delete \"" + tempFs + "\") " +
                      "(if abzsec (setvar \"SECURELOAD\" abzsec))" +
                      extra +
                      " (princ)) ";
                // SendStringToExecute only queues the text, so returning true means the expression
                // was queued, not that the load succeeded.
                doc.SendStringToExecute(cmd, false, false, false);
                return true;
            }
            catch { return false; }
        }

        private static bool SafeCmd(string c)
        {
            foreach (char ch in c)
            {
                // ASCII characters must be letters, digits or underscore; characters above 127 are
                // not restricted by this test.
                if (!(char.IsLetterOrDigit(ch) || ch == '_') && ch <= 127) return false;
            }
            return true;
        }

        private static string LicenseBlockReason()
        {
            // Checks run in the order revoked, not activated, expired, and the first match wins;
            // null means loading may proceed.
            if (LicenseService.Revoked)
                return "激活码已被服务端停用，定制命令已锁定，请联系作者重新发码";
            if (LicenseService.CurrentLicense == null)
                return "青松工具箱未激活，定制命令不可用（输入 AB 打开面板激活）";
            if (LicenseService.IsExpiredBlocked)
                return "授权已过期或断网超期，定制命令暂不可用（续期或联网校验后自动恢复）";
            return null;
        }

        private static void Echo(string msg)
        {
            // Failures writing to the command line are swallowed, so echoing a message cannot make
            // AbzLoad fail.
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc != null) doc.Editor.WriteMessage(msg);
            }
            catch {}
        }

        private static byte[] DecryptFile(string path)
        {
            try
            {
                byte[] all = System.IO.File.ReadAllBytes(path);
                if (all.Length < 32) return null;
                // 固定魔数 4: "ABZ1"
                if (all[0] != 0x41 || all[1] != 0x42 || all[2] != 0x5A || all[3] != 0x31) return null;
                // 紧随: ASCII "LEN=<数字>" + '\n'
                int p = 4;
                // Scans to the newline, rejecting any byte other than a digit or a letter of the
                // header prefix; if no newline is found, the next check fails.
                while (p < all.Length && all[p] != 0x0A)
                {
                    byte ch = all[p];
                    if (!((ch >= 48 && ch <= 57) || ch == 76 || ch == 69 || ch == 78 || ch == 61)) return null;
                    p++;
                }
                if (p >= all.Length) return null;
                string headStr = System.Text.Encoding.ASCII.GetString(all, 4, p - 4);
                if (!headStr.StartsWith("LEN=", StringComparison.Ordinal)) return null;
                int expected;
                if (!int.TryParse(headStr.Substring(4), out expected) || expected < 0 || expected > 8192) return null;
                // The expected bytes after the newline are skipped rather than decrypted, and the
                // IV begins after them; for "ABZ1LEN=5\n" the newline sits at index 9, so the IV
                // starts at 9 + 1 + 5 = 15.
                int ivOffset = p + 1 + expected;
                // Requires at least one ciphertext byte after the 16-byte IV; a wrong ciphertext
                // length or bad padding throws, and the catch turns that into null.
                if (ivOffset + 16 >= all.Length) return null;
                byte[] body = new byte[all.Length - ivOffset];
                Buffer.BlockCopy(all, ivOffset, body, 0, body.Length);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = Key;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    byte[] iv = new byte[16];
                    Buffer.BlockCopy(body, 0, iv, 0, 16);
                    aes.IV = iv;
                    using (ICryptoTransform d = aes.CreateDecryptor())
                    {
                        byte[] dec = d.TransformFinalBlock(body, 16, body.Length - 16);
                        return dec != null && dec.Length >= 8 ? dec : null;
                    }
                }
            }
            catch { return null; }
        }
    }
}
