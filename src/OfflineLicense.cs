/*
 * Verifies offline activation codes on the machine with no network access. TryActivate normalizes
 * the typed code and Parse identifies the format by length. The signed payload is then rebuilt
 * from this machine's fingerprint short code and the dates, and checked with ECDSA P-256 SHA-256
 * against the embedded public key. Short-term codes carry only a month and day, so FindV5Payload
 * tries candidate years and issue dates until a signature matches. A successful check produces an
 * OfflineCode and a nonce derived from the payload, which RecordNonce appends to a per-user file
 * and ReadNonces reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalleVel
{
    /// <summary>
    /// 离线授权：用内置公钥验签可手输的短授权码，并绑定本机指纹与到期日。
    /// 公钥边界：<see cref="K1_QX"/>/<see cref="K1_QY"/> 是客户端唯一信任根；私钥不进仓库/包。
    /// </summary>
    public static class OfflineLicense
    {
        // ---- 公钥：只放公钥！NIST P-256 点的两个坐标。
        private const string K1_QX = "539AC565018CA90B33FC2C23CBFB443A5276B8649A68BE5E6EEFCACB76C9E5D3";
        /// <summary>
        /// Key id 1 is the only key VerifySignature accepts.
        /// </summary>
        private const string K1_QY = "2038397356B35DF97CEAB949F5D4D367FE55BE5DA9059647B96D3CCFCAD3D037";

        // Crockford Base32 字母表（无填充、大写）
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>短期码最长有效天数。</summary>
        public const int MaxShortTermDays = 30;

        /// <summary>
        /// Holds the result of parsing and verification. Parse sets Level and KeyId to 1, and a
        /// Days value above zero selects the short-term path in TryActivate.
        /// </summary>
        public sealed class OfflineCode
        {
            public int Level;
            public int KeyId;
            public DateTime ExpiresOn;
            public DateTime IssuedOn;
            public int Days;          // v5 附带的有限天数；v4 为 0
            public string Nonce;      // 由签名载荷派生，用于回退检测
            public string Raw;        // 规范化后的授权码（日志用）
        }

        /// <summary>
        /// 解析并验真一个离线授权码。成功时 result 已填好；失败返回面向用户的原因。
        /// 只做无状态验真（验签 + 指纹 + 日期），不写文件、不碰网络。
        /// </summary>
        public static string TryActivate(string codeInput, out OfflineCode result)
        {
            result = null;
            // Normalization removes separators and converts to upper case, so lowercase or dashed
            // input still matches the prefix.
            string code = Normalize(codeInput);
            if (code.Length == 0) return "请输入离线授权码。";
            if (!code.StartsWith("ELRINO", StringComparison.Ordinal)) return "这不是离线授权码（应以 ELRINO- 开头）。";

            OfflineCode oc;
            string perr = Parse(code, out oc);
            if (perr != null) return perr;

            string payload;
            if (oc.Days > 0)
            {
                // v5 短期码：ELRINO|V5|K1|<指纹>|I<签发日>|E<到期日> + sig。
                // 码里只有到期月日，年份与签发日由 <see cref="FindV5Payload"/> 逐个候选验签得出。
                string matched;
                // A matched payload also supplies the actual expiry, issue date and day count,
                // which FindV5Payload writes back into oc.
                if (!FindV5Payload(oc, code, out matched)) return "授权码无效（与本机不匹配、已损坏，或有效期超过 " + MaxShortTermDays.ToString() + " 天）。";
                payload = matched;
            }
            else
            {
                // v4 码：ELRINO|V4|K1|<指纹>|E<到期日> + sig
                payload = "ELRINO|V4|K1|" + FingerprintShortCode() + "|E" + oc.ExpiresOn.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // The fingerprint comes from this machine, so a code issued for another
                // fingerprint fails this signature check.
                if (!VerifySignature(1, Encoding.UTF8.GetBytes(payload), DecodeBase32(SigSegment(code))))
                    return "授权码无效（与本机不匹配或已损坏）。";
            }

            // Expiry is inclusive: on the expiry day itself EffectiveToday equals ExpiresOn and
            // activation succeeds.
            if (LicenseService.EffectiveToday > oc.ExpiresOn) return "离线授权已于 " + oc.ExpiresOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 到期，请向开发者申请新的授权码。";
            // The nonce comes from the matched payload, so the same code on the same machine
            // always yields the same nonce.
            oc.Nonce = DeriveNonce(payload);
            result = oc;
            return null;
        }

        /// <summary>
        /// v5 短期码载荷识别（ELRINO|V5|K1|指纹|I<签发日>|E<到期日>）。
        /// 用 oc.ExpiresOn 的月日拼出前后三年的候选到期日（当年没有这一天就跳过），
        /// 每个候选再枚举签发日 1..MaxShortTermDays 天前逐个验签：
        ///   ‧ 到期日不早于今天的那一个直接采用；
        ///   ‧ 否则退到能验签的、到期日最晚的那一个。
        /// 失败返回 false。</summary>
        private static bool FindV5Payload(OfflineCode oc, string code, out string matched)
        {
            matched = null;
            byte[] sig = DecodeBase32(SigSegment(code));
            // Only a 64-byte signature, r and s of 32 bytes each, is tried.
            if (sig == null || sig.Length != 64) return false;
            string fpV5 = FingerprintShortCode();
            DateTime today = LicenseService.EffectiveToday;
            string anyMatch = null;
            DateTime anyExpire = DateTime.MinValue;   // 真实到期日（E），不是签发日
            // Candidate years are last year, this year and next year relative to EffectiveToday. A
            // 29 February month-day is skipped in years that lack it.
            for (int yo = -1; yo <= 1; yo++)
            {
                int y = today.Year + yo;
                int dim = DateTime.DaysInMonth(y, oc.ExpiresOn.Month);
                if (oc.ExpiresOn.Day > dim) continue;
                DateTime cand = new DateTime(y, oc.ExpiresOn.Month, oc.ExpiresOn.Day);
                // The search is bounded at 3 × 30 = 90 signature checks.
                for (int d = 1; d <= MaxShortTermDays; d++)
                {
                    DateTime iss = cand.AddDays(-d);
                    string p = "ELRINO|V5|K1|" + fpV5 + "|" + "I" + iss.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|" + "E" + cand.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    if (!VerifySignature(1, Encoding.UTF8.GetBytes(p), sig)) continue;
                    // The first match expiring today or later wins at once. If today is in
                    // December and the code's month-day is in early January, only next year's
                    // candidate can pass this test.
                    if (cand >= today)
                    {
                        oc.ExpiresOn = cand;
                        oc.IssuedOn  = iss;
                        oc.Days      = d;
                        matched = p;
                        return true;
                    }
                    // 这一个到期日已过：先记下到期日最晚的那一个
                    if (anyMatch == null || cand > anyExpire) { anyMatch = p; anyExpire = cand; oc.IssuedOn = iss; oc.Days = d; }
                }
            }
            // Falling back to an expired match lets TryActivate report the expiry date instead of
            // calling the code invalid.
            if (anyMatch != null) { oc.ExpiresOn = anyExpire; matched = anyMatch; return true; }
            return false;
        }

        /// <summary>由签名载荷派生 4 位 Base32 序号：SHA256("NONCE|"+载荷) 的前 20 bit，用于回退检测。</summary>
        private static string DeriveNonce(string payload)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("NONCE|" + payload));
                // Takes the top 20 bits of the hash: h[0] gives bits 19-12, h[1] bits 11-4, and
                // the high nibble of h[2] bits 3-0. Each 5-bit group then selects one alphabet
                // character, giving four characters.
                int v = (h[0] << 12) | (h[1] << 4) | (h[2] >> 4);   // v 共 20 bit
                return new string(new char[] { Alphabet[(v >> 15) & 31], Alphabet[(v >> 10) & 31], Alphabet[(v >> 5) & 31], Alphabet[v & 31] });
            }
        }

        /// <summary>记录本次成功验真使用过的 nonce（回退检测用）。</summary>
        public static void RecordNonce(string nonce)
        {
            try
            {
                // Appends one line per success: the nonce, a '|' and the local timestamp. Write
                // failures are swallowed.
                File.AppendAllText(NoncePath, nonce + "|" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>读出本机记录的全部 nonce（最近一次的在末尾）。</summary>
        public static List<string> ReadNonces()
        {
            List<string> list = new List<string>();
            try
            {
                if (!File.Exists(NoncePath)) return list;
                string[] lines = File.ReadAllLines(NoncePath, Encoding.UTF8);
                foreach (string L in lines)
                {
                    string ln = (L ?? "").Trim();
                    // Lines shorter than four characters are skipped, and only the first four
                    // characters of each line are kept.
                    if (ln.Length < 4) continue;
                    list.Add(ln.Substring(0, 4));   // 每行首段就是 nonce
                }
            }
            catch { }
            return list;
        }

        public static void ClearNonces()
        {
            // Deletes the whole nonce file and ignores errors.
            try { if (File.Exists(NoncePath)) File.Delete(NoncePath); } catch { }
        }

        // ---------------- internals ----------------

        private static string Normalize(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // 分组符/复制粘贴带进来的空白/全角空格一律丢掉；转大写
                if (c == '-' || c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\u3000') continue;
                sb.Append(char.ToUpperInvariant(c));
            }
            string code = sb.ToString();
            // Base32 易错字符修正 O→0、I/L→1：只动固定头之后的签名段
            int head = HeadLenOfNormalized(code);
            // The head length is known only for the two recognized lengths, measured after
            // separators are removed. Any other length skips the look-alike fix.
            if (head == 0 || code.Length <= head) return code;
            StringBuilder tail = new StringBuilder(code.Length - head);
            for (int i = head; i < code.Length; i++)
            {
                char t = code[i];
                if (t == 'O' || t == '0') tail.Append('0');
                else if (t == 'I' || t == 'L' || t == '1') tail.Append('1');
                else tail.Append(t);
            }
            return code.Substring(0, head) + tail.ToString();
        }

        private const int HeadV4 = 12;   // v4 固定头：ELRINO + 8 位到期日
        private const int HeadV5 = 8;    // v5 固定头：ELRINO + 4 位月日
        private const int CodeLenV5 = 111;  // v5 总长

        private static string SigSegment(string normalized)
        {
            // The head length is chosen by total length: 115 uses the 12-character head and any
            // other length uses the 8-character head.
            int head = (normalized.Length == CodeLenV4) ? HeadV4 : HeadV5;
            return (normalized.Length > head) ? normalized.Substring(head) : "";
        }

        /// <summary>按规范化后的码长识别固定头长度；未知长度返回 0。</summary>
        private static int HeadLenOfNormalized(string code)
        {
            if (code == null) return 0;
            if (code.Length == CodeLenV5) return HeadV5;
            if (code.Length == CodeLenV4) return HeadV4;
            return 0;
        }

        private const int CodeLenV4 = 115;  // v4 总长

        private static string Parse(string code, out OfflineCode oc)
        {
            oc = null;
            if (!code.StartsWith("ELRINO", StringComparison.Ordinal)) return "授权码格式不正确。";
            if (code.StartsWith("ABINL", StringComparison.Ordinal))
                return "这是 V3 旧版离线码，已作废，请向开发者索取新版授权码。";
            // The format is chosen purely by the normalized length.
            if (code.Length == CodeLenV5)
            {
                // 月日段：到期日的月、日（年份在验签时推算）。
                int m, dd;
                if (!int.TryParse(code.Substring(4, 2), out m) || !int.TryParse(code.Substring(6, 2), out dd) ||
                    m < 1 || m > 12 || dd < 1 || dd > 31) return "授权码格式不正确（到期日）。";

                // Days = 1 sends TryActivate down the short-term path, and only the month and day
                // of ExpiresOn are read later. FindV5Payload then sets the real expiry, issue date
                // and day count.
                oc = new OfflineCode { Level = 1, KeyId = 1, Days = 1, IssuedOn = DateTime.MinValue, ExpiresOn = new DateTime(2000, m, dd), Nonce = "", Raw = code };
                return null;
            }
            if (code.Length == CodeLenV4)
            {
                // v4：固定头里是 8 位到期日 yyyyMMdd。
                DateTime exp;
                // An exact eight-digit parse in the invariant culture, so impossible dates such as
                // month 13 are rejected.
                if (!DateTime.TryParseExact(code.Substring(4, 8), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out exp))
                    return "授权码格式不正确（截止日）。";
                oc = new OfflineCode { Level = 1, KeyId = 1, Days = 0, ExpiresOn = exp.Date, Nonce = "", Raw = code };
                return null;
            }
            // Length 107 is recognized only to tell the user that this kind of code needs online
            // activation.
            if (code.Length == CodeLenV6P) return "这是永久码，需要联网激活（面板联网后重新保存一次即可）。";
            return "授权码格式不正确（长度应为 " + CodeLenV5.ToString() + " 字符）。";
        }

        public const int CodeLenV6P = HeadV5 + 99;   // 联网永久码总长 107（仅用于提示）

        private static bool VerifySignature(int keyId, byte[] payload, byte[] sig)
        {
            // Any exception during verification counts as an invalid signature, so callers only
            // ever see true or false.
            if (sig == null || sig.Length != 64) return false;
            try
            {
                string qx, qy;
                if (keyId == 1) { qx = K1_QX; qy = K1_QY; }
                else return false;   // 未知 key_id 直接拒绝
                return ElrinoCompat.VerifyEcdsaP256Sha256(payload, sig, HexToBytes(qx), HexToBytes(qy));
            }
            catch { return false; }
        }

        // ---------------- 本机指纹码 ----------------

        /// <summary>本机指纹短码：SHA256(MachineIdentity.Current) 前 8 字节的 Base32。</summary>
        public static string FingerprintShortCode()
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Built from Current, so pinning a fingerprint changes the short code and
                // therefore which codes verify.
                byte[] b = sha.ComputeHash(Encoding.UTF8.GetBytes(MachineIdentity.Current));
                byte[] head8 = new byte[8];
                // Eight bytes are 64 bits, which encode to 13 Base32 characters; the last one
                // holds 4 data bits and one zero bit.
                Array.Copy(b, head8, 8);
                return EncodeBase32(head8);
            }
        }

        // ---------------- Base32 / 小工具 ----------------

        private static byte[] DecodeBase32(string s)
        {
            // Returns null for empty input or for any character outside the alphabet, and
            // VerifySignature treats null as a failure.
            if (string.IsNullOrEmpty(s)) return null;
            List<bool> bits = new List<bool>(s.Length * 5);
            foreach (char c in s)
            {
                int v = Alphabet.IndexOf(c);
                if (v < 0) return null;   // 非法字母 -> 应该已在 Normalize 里修正；残留就校验失败
                for (int b = 4; b >= 0; b--) bits.Add(((v >> b) & 1) != 0);
            }
            // Leftover bits that do not fill a byte are dropped. The 103-character signature
            // segment of either format gives 515 bits, which is 64 bytes with 3 bits left over.
            byte[] out_ = new byte[bits.Count / 8];
            for (int i = 0; i < out_.Length; i++)
                for (int b = 0; b < 8; b++)
                    if (bits[i * 8 + b]) out_[i] |= (byte)(1 << (7 - b));
            return out_;
        }

        private static string EncodeBase32(byte[] data)
        {
            StringBuilder sb = new StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bitsLeft = 0;
            foreach (byte b in data)
            {
                // Bits accumulate in buffer and are emitted five at a time from the top.
                buffer = (buffer << 8) | b;
                bitsLeft += 8;
                while (bitsLeft >= 5) { sb.Append(Alphabet[(buffer >> (bitsLeft - 5)) & 31]); bitsLeft -= 5; }
            }
            // Any remaining bits are shifted left and padded with zeros to make one final
            // character.
            if (bitsLeft > 0) sb.Append(Alphabet[(buffer << (5 - bitsLeft)) & 31]);
            return sb.ToString();
        }

        private static byte[] HexToBytes(string hex)
        {
            // Converts two hex digits into each byte, and is applied to the embedded key
            // coordinates.
            byte[] b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return b;
        }

        /// <summary>
        /// The nonce log sits in a per-user folder under LocalApplicationData.
        /// </summary>
        private static readonly string NoncePath = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "阿滨工具箱"),
            "offline-nonces.txt");
    }
}
