using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace ZalleVel
{
    // ==========================================================
    // ElrinoCompat ── .NET Framework 4.0 兼容层 + 共享工具
    //
    // Task.Run / Task.Delay 是 .NET 4.5 才引入的，这里用 4.0 已有的 API 给出等价实现；
    // 另含 zip 解压、ECDSA 验签、Unix 时间戳等小工具。
    // ==========================================================
    internal static class ElrinoCompat
    {
        // ----- Task.Run 的 4 个重载（Task.Factory.StartNew(..., TaskScheduler.Default) 的等价物）-----
        public static Task Run(Action action)
        {
            // TaskScheduler.Default is passed explicitly so the work goes to the thread pool even
            // when called from a task running on another scheduler, as Task.Run does.
            return Task.Factory.StartNew(action, System.Threading.CancellationToken.None,
                TaskCreationOptions.None, TaskScheduler.Default);
        }

        public static Task<T> Run<T>(Func<T> func)
        {
            return Task.Factory.StartNew(func, System.Threading.CancellationToken.None,
                TaskCreationOptions.None, TaskScheduler.Default);
        }

        public static Task Run(Func<Task> func)
        {
            // StartNew with a Func<Task> yields Task<Task>; Unwrap returns a proxy that completes
            // when the inner task does, so callers wait for the async work itself, not just its
            // start.
            return Task.Factory.StartNew(func, System.Threading.CancellationToken.None,
                TaskCreationOptions.None, TaskScheduler.Default).Unwrap();
        }

        public static Task<T> Run<T>(Func<Task<T>> func)
        {
            // Unwrap flattens Task<Task<T>> so awaiting the result gives the inner task's value.
            return Task.Factory.StartNew(func, System.Threading.CancellationToken.None,
                TaskCreationOptions.None, TaskScheduler.Default).Unwrap();
        }

        // ----- Task.Delay 的等价物（一次性 Timer + TaskCompletionSource）-----
        public static Task Delay(int milliseconds)
        {
            // Only completion matters here; the bool result is never read and the task is handed
            // out typed as a plain Task.
            var tcs = new TaskCompletionSource<bool>();
            // The period is Infinite, so the timer fires once. SetResult throws if the task is
            // already complete, and that exception is swallowed. The callback holds the timer, so
            // it is not collected before it fires; timer is still null only if it fires at once.
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ =>
            {
                try { tcs.SetResult(true); } catch { }
                if (timer != null) timer.Dispose();
            }, null, milliseconds, System.Threading.Timeout.Infinite);
            return tcs.Task;
        }

        // ----- DateTimeOffset.ToUnixTimeSeconds 的等价物（DateTimeOffset 本身是 4.0 就有）-----
        public static long UnixSeconds(DateTimeOffset dto)
        {
            // The long cast truncates toward zero: 1.9 s after the epoch gives 1, and 1.9 s before
            // it gives -1.
            return (long)(dto.UtcDateTime - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// 解压 zip。手动解析中央目录：存储（方法 0）直接拷贝，DEFLATE（方法 8）用 DeflateStream 解压，
        /// 不依赖 .NET 4.5 的 ZipFile。未标 UTF-8 的文件名按 GBK 解码。
        /// </summary>
        public static void ExtractZip(string zipPath, string destDir)
        {
            ExtractZipRaw(zipPath, destDir);
        }

        private static void ExtractZipRaw(string zipPath, string destDir)
        {
            // The whole archive is held in memory and every offset below indexes this array; a
            // header offset past its end makes ReadLe throw IndexOutOfRangeException.
            byte[] z = System.IO.File.ReadAllBytes(zipPath);
            if (!System.IO.Directory.Exists(destDir)) System.IO.Directory.CreateDirectory(destDir);
            // A trailing separator is added so the prefix test below cannot match a sibling folder
            // such as C:\out2 when destDir is C:\out.
            string baseFull = System.IO.Path.GetFullPath(destDir);
            if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                baseFull += System.IO.Path.DirectorySeparatorChar;
            // 找 EOCD（从末尾 22 字节起向前找）
            int eocd = -1;
            // The EOCD record is 22 bytes and may be followed by a comment of up to 65535 bytes,
            // so the scan starts 22 bytes from the end and goes back at most that far; the
            // signature nearest the end wins.
            for (int i = z.Length - 22; i >= 0 && i >= z.Length - 22 - 65535; i--)
                if (ReadLe(z, i) == 0x06054b50) { eocd = i; break; }
            if (eocd < 0) throw new System.IO.InvalidDataException("zip: EOCD 未找到");
            // Entry count is read from EOCD offset 10 and the central directory start from offset
            // 16.
            int total = ReadLe16(z, eocd + 10);
            int cd = ReadLe(z, eocd + 16);
            int p = cd;
            // The p + 46 bound ends the loop quietly, without throwing, once a fixed-size central
            // header would run past the array.
            for (int i = 0; i < total && p + 46 <= z.Length; i++)
            {
                if (ReadLe(z, p) != 0x02014b50) throw new System.IO.InvalidDataException("zip: central header 异常");
                int method = ReadLe16(z, p + 10);
                int comp = ReadLe(z, p + 20);
                int nLen = ReadLe16(z, p + 28), exLen = ReadLe16(z, p + 30), cmLen = ReadLe16(z, p + 32);
                int localOff = ReadLe(z, p + 42);
                // Bit 0x800 of the general-purpose flags marks a UTF-8 name; ReadLe reads four
                // bytes here, but the mask keeps only that bit.
                bool utf8 = (ReadLe(z, p + 8) & 0x800) != 0;
                string name = utf8
                    ? Encoding.UTF8.GetString(z, p + 46, nLen)
                    : Encoding.GetEncoding("gbk").GetString(z, p + 46, nLen);
                // p moves to the next central header before any continue below; each header is 46
                // fixed bytes plus its name, extra and comment fields.
                p += 46 + nLen + exLen + cmLen;
                string outPath = System.IO.Path.GetFullPath(
                    System.IO.Path.Combine(destDir, name.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                // Throws when the resolved path is neither under baseFull nor destDir itself; for
                // destDir C:\out an entry "../x" resolves to C:\x and is rejected.
                if (!outPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(outPath + System.IO.Path.DirectorySeparatorChar, baseFull, StringComparison.OrdinalIgnoreCase))
                    throw new System.IO.InvalidDataException("zip: 条目路径超出目标目录 " + name);
                // Names ending in a slash are directory entries; they only create the folder and
                // write no file.
                if (name.EndsWith("/") || name.EndsWith("\\"))
                {
                    System.IO.Directory.CreateDirectory(outPath);
                    continue;
                }
                string dir = System.IO.Path.GetDirectoryName(outPath);
                // Parent folders are created here because a zip need not list a directory entry
                // before the files inside it.
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                // local header：签名 4 + ... + filename_len(26) + extra_len(28) → name 起始 + 30
                if (ReadLe(z, localOff) != 0x04034b50) throw new System.IO.InvalidDataException("zip: local header 异常");
                // The local header's own name and extra lengths are used because they can differ
                // from the central header's, which would shift the data start.
                int lnLen = ReadLe16(z, localOff + 26), lexLen = ReadLe16(z, localOff + 28);
                int dataOff = localOff + 30 + lnLen + lexLen;
                // File.Create replaces any existing file at outPath.
                using (var fs = System.IO.File.Create(outPath))
                {
                    if (method == 0)
                    {
                        // For stored entries the compressed size is the file size, so comp bytes
                        // are copied unchanged.
                        fs.Write(z, dataOff, comp);
                    }
                    else if (method == 8)
                    {
                        // The MemoryStream is a read-only window over the array's data range;
                        // DeflateStream takes raw DEFLATE data, which is what method 8 stores.
                        using (var ms = new System.IO.MemoryStream(z, dataOff, comp, false))
                        using (var ds = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
                            ds.CopyTo(fs);
                    }
                    else throw new System.IO.InvalidDataException("zip: 不支持的压缩方法 " + method);
                }
            }
        }

        private static int ReadLe(byte[] b, int at)
        {
            // Assembles a little-endian 32-bit value from four bytes; reading past the array end
            // throws.
            return b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24);
        }

        private static int ReadLe16(byte[] b, int at)
        {
            // Little-endian 16-bit read, giving 0 to 65535.
            return b[at] | (b[at + 1] << 8);
        }

        /// <summary>
        /// 验签 ECDSA P-256 / SHA-256。公钥以 X / Y 坐标给出，拼成 BCrypt 公钥 blob 后导入。
        /// 任何异常都返回 false。
        /// </summary>
        public static bool VerifyEcdsaP256Sha256(byte[] payload, byte[] sig64, byte[] pubX, byte[] pubY)
        {
            try
            {
                // The blob is a 4-byte magic, a 4-byte key length, then X and Y; the length comes
                // from pubX, so X and Y are expected to be the same size, 32 bytes each for P-256.
                byte[] pub = new byte[8 + pubX.Length + pubY.Length];
                WriteLe(pub, 0, 0x31534345);           // magic ECS1（ECDSA P-256 公钥）
                WriteLe(pub, 4, pubX.Length);
                Array.Copy(pubX, 0, pub, 8, pubX.Length);
                Array.Copy(pubY, 0, pub, 8 + pubX.Length, pubY.Length);
                using (var key = System.Security.Cryptography.CngKey.Import(pub,
                    System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new System.Security.Cryptography.ECDsaCng(key))
                {
                    // Builds an 8-byte header of magic and half length, then copies the two halves
                    // of sig64 in their original order.
                    int half = sig64.Length / 2;
                    byte[] sig = new byte[8 + sig64.Length];
                    WriteLe(sig, 0, 0x32534345);       // magic ECS2
                    WriteLe(sig, 4, half);
                    Array.Copy(sig64, 0, sig, 8, half);
                    Array.Copy(sig64, half, sig, 8 + half, half);
                    ecdsa.HashAlgorithm = System.Security.Cryptography.CngAlgorithm.Sha256;
                    // VerifyData hashes payload with the SHA-256 set above; a mismatch returns
                    // false, and any exception, such as a key blob CNG rejects, reaches the catch
                    // and also returns false.
                    return ecdsa.VerifyData(payload, sig);
                }
            }
            catch { return false; }
        }

        private static void WriteLe(byte[] b, int at, int v)
        {
            // Lowest byte first, the same layout ReadLe reads back.
            b[at] = (byte)v;
            b[at + 1] = (byte)(v >> 8);
            b[at + 2] = (byte)(v >> 16);
            b[at + 3] = (byte)(v >> 24);
        }
    }

    // ==========================================================
    // ElrinoHttp ── 与服务器的 HTTPS 通信 + JSON 序列化
    // ==========================================================
    public class ElrinoHttpException : HttpRequestException
    {
        /// <summary>
        /// ServerMessage is null when the body had no usable "error" string; JsonBody records
        /// whether the body looked like JSON.
        /// </summary>
        public int HttpStatus { get; private set; }
        public string ServerMessage { get; private set; }
        public bool JsonBody { get; private set; }

        public ElrinoHttpException(int httpStatus, string serverMessage, bool jsonBody, string message)
            : base(message)
        {
            HttpStatus = httpStatus;
            ServerMessage = serverMessage;
            JsonBody = jsonBody;
        }
    }

    public static class ElrinoHttp
    {
        // 默认服务器根 URL；注册表里的 ServerUrl 可覆盖。
        public const string DefaultBase = "https://api.license-server.example";

        /// <summary>
        /// Both clients are created once in the static constructor and shared for the process
        /// lifetime; _client serves every JSON call with a 30-second timeout.
        /// </summary>
        private static readonly HttpClient _client;
        // 下载用客户端：超时 10 分钟，足够覆盖慢网络下的大文件。
        public static readonly HttpClient DownloadClient;

        static ElrinoHttp()
        {
            _client = new HttpClient();
            _client.Timeout = TimeSpan.FromSeconds(30);
            DownloadClient = new HttpClient();
            DownloadClient.Timeout = TimeSpan.FromMinutes(10);
            try
            {
                // |= adds TLS 1.1 and 1.2 to the process-wide setting while keeping protocols
                // already enabled; any failure here is ignored and the defaults stay in effect.
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            }
            catch { }
        }

        public static string ServerUrl
        {
            get
            {
                try
                {
                    // The registry is read on every access, so a changed ServerUrl value applies
                    // to the next request; a missing key or value, a blank value or any registry
                    // error falls back to DefaultBase.
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\A7C9D2F4"))
                    {
                        var v = k == null ? null : Convert.ToString(k.GetValue("ServerUrl"));
                        // Trailing slashes are removed because paths are appended directly, and a
                        // value ending in '/' plus a path starting with '/' would give a double
                        // slash.
                        if (!string.IsNullOrWhiteSpace(v)) return v.Trim().TrimEnd('/');
                    }
                }
                catch { }
                return DefaultBase;
            }
        }

        static string Url(string path)
        {
            // Any path starting with "http" in any case is used as an absolute URL; other paths
            // are appended to ServerUrl with no separator added, so they should start with '/'.
            return path.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? path : ServerUrl + path;
        }
        #region async/await

        /// <returns>服务器返回的 JSON 反序列化得到的对象</returns>
        /// <exception cref="HttpRequestException">网络失败，或服务器返回非 2xx。Message 合并了可读文案。</exception>
        public static async Task<T> PostJsonAsync<T>(string path, object body)
        {
            // ConfigureAwait(false) resumes on a pool thread, not the caller's synchronization
            // context; the body is read before the status check so error text can go into the
            // exception.
            using (var content = new StringContent(Serialize(body), Encoding.UTF8, "application/json"))
            using (var resp = await _client.PostAsync(Url(path), content).ConfigureAwait(false))
            {
                string txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A 2xx body that does not fit T makes Deserialize throw instead of
                // ElrinoHttpException.
                if (!resp.IsSuccessStatusCode) throw BuildHttpError(resp, txt);
                return Deserialize<T>(txt);
            }
        }

        /// <summary>带超时（毫秒）的 POST，超时后取消请求。</summary>
        public static async Task<T> PostJsonAsync<T>(string path, object body, int timeoutMs)
        {
            // Serialization happens before the timer starts, so it does not count against
            // timeoutMs.
            string json = Serialize(body);
            using (var cts = new System.Threading.CancellationTokenSource())
            {
                // The client's own 30-second timeout still applies, so the smaller limit wins;
                // when the token fires, PostAsync ends in a cancellation exception, not
                // ElrinoHttpException.
                cts.CancelAfter(timeoutMs);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var resp = await _client.PostAsync(Url(path), content, cts.Token).ConfigureAwait(false))
                {
                    string txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) throw BuildHttpError(resp, txt);
                    return Deserialize<T>(txt);
                }
            }
        }

        /// <summary>GET 拿 JSON 并反序列化。</summary>
        public static async Task<T> GetJsonAsync<T>(string path)
        {
            // Same flow as the POST overloads, without a request body.
            using (var resp = await _client.GetAsync(Url(path)).ConfigureAwait(false))
            {
                string txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) throw BuildHttpError(resp, txt);
                return Deserialize<T>(txt);
            }
        }

        /// <summary>
        /// 把非 2xx 响应转成 ElrinoHttpException：服务端 JSON 里的 "error" 文案优先，
        /// 拿不到就退化成 "HTTP 状态码"（正文不是 JSON 时另加说明）。
        /// </summary>
        private static ElrinoHttpException BuildHttpError(HttpResponseMessage resp, string body)
        {
            // A 500 with body {"error":"bad key"} gives Message "bad key"; a 502 with an HTML page
            // gives "HTTP 502" plus the not-JSON note.
            int status = (int)resp.StatusCode;
            string serverMsg = ExtractError(body);
            bool isJson = IsJsonBody(resp, body);
            string message = !string.IsNullOrEmpty(serverMsg)
                ? serverMsg
                : "HTTP " + status + (isJson ? "" : "（服务端返回的不是 JSON）");
            return new ElrinoHttpException(status, serverMsg, isJson, message);
        }

        /// <summary>Content-Type 含 "json" 视为 JSON；否则看正文首字符。</summary>
        private static bool IsJsonBody(HttpResponseMessage resp, string body)
        {
            try
            {
                // Any exception while reading the header falls through to checking the body.
                MediaTypeHeaderValue ct = resp.Content.Headers.ContentType;
                if (ct != null && !string.IsNullOrEmpty(ct.MediaType) &&
                    ct.MediaType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch { }
            if (string.IsNullOrEmpty(body)) return false;
            // Only the first non-whitespace character counts: "  [1]" is JSON, "<html>" is not,
            // and an all-whitespace body returns false.
            for (int i = 0; i < body.Length; i++)
            {
                char c = body[i];
                if (char.IsWhiteSpace(c)) continue;
                return c == '{' || c == '[';
            }
            return false;
        }

        /// <summary>
        /// 从响应体里取 "error" 字段的字符串值（最小 JSON 扫描器，不识别 {"error":{...}} 嵌套）。
        /// 逐个命中 "error"，跳过 key 之后的空白，要求下一个字符是冒号，**再**跳过冒号后的空白，
        /// 取出紧随其后的双引号字符串。
        /// </summary>
        private static string ExtractError(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            int n = body.Length;
            int i = 0;
            while (i < n)
            {
                // The match is ordinal and includes the quotes; if it is not followed by a colon
                // and a string, or the string trims to empty, the search resumes just after this
                // match.
                int k = body.IndexOf("\"error\"", i, StringComparison.Ordinal);
                if (k < 0) return null;
                int j = k + 7; // len("\"error\"")
                while (j < n && char.IsWhiteSpace(body[j])) j++;
                if (j < n && body[j] == ':')
                {
                    j++;
                    while (j < n && char.IsWhiteSpace(body[j])) j++;
                    if (j < n && body[j] == '"')
                    {
                        var sb = new System.Text.StringBuilder();
                        j++;
                        while (j < n)
                        {
                            char c = body[j];
                            // A backslash as the very last character is not treated as an escape
                            // and is appended as is.
                            if (c == '\\' && j + 1 < n)
                            {
                                char e = body[j + 1];
                                switch (e)
                                {
                                    case 'n': sb.Append('\n'); break;
                                    case 'r': sb.Append('\r'); break;
                                    case 't': sb.Append('\t'); break;
                                    case 'b': sb.Append('\b'); break;
                                    case 'f': sb.Append('\f'); break;
                                    case 'u':
                                        int cp;
                                        if (j + 5 < n && int.TryParse(body.Substring(j + 2, 4),
                                                System.Globalization.NumberStyles.HexNumber,
                                                System.Globalization.CultureInfo.InvariantCulture, out cp))
                                        {
                                            sb.Append((char)cp);
                                            j += 4;
                                        }
                                        break;
                                    // Covers \" \\ and \/ by appending the escaped character
                                    // itself.
                                    default: sb.Append(e); break;
                                }
                                j += 2;
                                continue;
                            }
                            if (c == '"') break;
                            sb.Append(c);
                            j++;
                        }
                        // A string with no closing quote still returns what was gathered up to the
                        // end of the body.
                        string r = sb.ToString().Trim();
                        if (r.Length > 0) return r;
                    }
                }
                i = k + 7;
            }
            return null;
        }

        #endregion

        // ----------------- JSON 处理 -----------------

        public static string Serialize(object o)
        {
            if (o != null) {
                Type ot = o.GetType();
                // inherit is false, so only an attribute on the runtime type itself counts; a
                // subclass without its own [DataContract] goes to WriteJson.
                if (ot.IsDefined(typeof(DataContractAttribute), false)) {
                    var ser = new DataContractJsonSerializer(ot);
                    using (var ms = new System.IO.MemoryStream()) {
                        ser.WriteObject(ms, o);
                        return Encoding.UTF8.GetString(ms.ToArray());
                    }
                }
            }
            var sb = new StringBuilder();
            WriteJson(sb, o);
            return sb.ToString();
        }

        /// <summary>最小 JSON 写出器（字符串 / 数值 / 布尔 / DateTime / 集合 / 自定义类）。</summary>
        private static void WriteJson(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is string) { WriteJsonString(sb, (string)o); return; }
            if (o is bool) { sb.Append((bool)o ? "true" : "false"); return; }
            if (o is DateTime)
            {
                // ToUniversalTime treats a DateTime of Unspecified kind as local time, and the
                // format drops fractional seconds.
                sb.Append('\"').Append(((DateTime)o).ToUniversalTime()
                    .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture)).Append('\"');
                return;
            }

            Type t = o.GetType();
            if (t.IsPrimitive || t.IsEnum || o is decimal)
            {
                // Invariant culture keeps '.' as the decimal mark whatever the machine's locale.
                sb.Append(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture));
                return;
            }

            // Tested after string so a string is not written as an array of chars; a dictionary is
            // enumerable too and comes out as an array of entries with Key and Value properties.
            var en = o as System.Collections.IEnumerable;
            if (en != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (var e in en) { if (!first) sb.Append(','); first = false; WriteJson(sb, e); }
                sb.Append(']');
                return;
            }

            // 对象：公开可读属性（无索引器）+ 公开实例字段
            sb.Append('{');
            bool f = true;
            // Properties come before fields, each in the order reflection returns them, which need
            // not be declaration order.
            foreach (var p in t.GetProperties())
            {
                if (!p.CanRead || p.GetIndexParameters().Length > 0) continue;
                if (!f) sb.Append(',');
                f = false;
                WriteJsonString(sb, p.Name); sb.Append(':');
                WriteJson(sb, p.GetValue(o, null));
            }
            foreach (var fld in t.GetFields())
            {
                // GetFields() with no arguments also returns public static fields, which are
                // skipped here.
                if (!fld.IsPublic || fld.IsStatic) continue;
                if (!f) sb.Append(',');
                f = false;
                WriteJsonString(sb, fld.Name); sb.Append(':');
                WriteJson(sb, fld.GetValue(o));
            }
            sb.Append('}');
        }

        private static void WriteJsonString(StringBuilder sb, string s)
        {
            sb.Append('\"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('\"');
        }

        public static T Deserialize<T>(string json)
        {
            // A fresh serializer is built on each call; text that does not match T's data contract
            // makes ReadObject throw.
            var ser = new DataContractJsonSerializer(typeof(T));
            using (var ms = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)ser.ReadObject(ms);
        }
    }

    // ==========================================================
    // CadThread ── 向宿主主线程投递工作：在主线程上直接执行，
    //   否则挂一个一次性 Idle 侦听器，在下一次 Idle 时执行。
    // ==========================================================
    internal static class CadThread
    {
        static int _mainThreadId;
        /// <summary>
        /// _known stays false until CaptureMainThread runs, so IsMainThread is false on every
        /// thread before then.
        /// </summary>
        static volatile bool _known;

        /// <summary>在插件入口（主线程）调用一次。</summary>
        public static void CaptureMainThread()
        {
            // Calling this again from another thread makes that thread the one IsMainThread
            // matches.
            _mainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            _known = true;
        }

        public static bool IsMainThread
        {
            get { return _known && System.Threading.Thread.CurrentThread.ManagedThreadId == _mainThreadId; }
        }

        /// <summary>在 CAD 主线程上执行。本线程 → 立即执行；否则在下一次 Idle 事件里执行。</summary>
        public static void Post(System.Action action)
        {
            if (action == null) return;
            if (IsMainThread)
            {
                // Exceptions from the action are swallowed here and on the Idle path, so the
                // caller gets no error signal either way.
                try { action(); } catch { }
                return;
            }
            // 经 Idle 一次性侦听器执行；侦听器自删。
            // 连续 Post 会各挂一个侦听器，彼此不保证顺序。
            EventHandler h = null;
            // The handler unsubscribes before running the action, so it runs at most once even if
            // the action throws or posts again.
            h = (s, e) =>
            {
                try { Autodesk.AutoCAD.ApplicationServices.Application.Idle -= h; } catch { }
                try { action(); } catch { }
            };
            // If subscribing fails, the action is dropped without running.
            try { Autodesk.AutoCAD.ApplicationServices.Application.Idle += h; } catch { }
        }
    }
}
