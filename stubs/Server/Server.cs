// Stand-in for the licence and update server. `mono server.exe <release-folder> <port>` serves,
// on 127.0.0.1 only:
//   GET /plugin/version    {"version": plugin/version.txt, "fileName", "fileSize", "bundleSize"}
//   GET /plugin/download   plugin/ZalleVel.dll (?fmt=zip: plugin/bundle.zip)
//   GET /payload/version   {"version": payload/version.txt}
//   GET /payload/download  payload/payload.zip
// A missing file answers 404 {"error":"…"}. Every request under /license/ answers 403: this
// stand-in issues no licence.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace ServerStub
{
    /// <summary>
    /// Start binds an HttpListener to the loopback prefix and runs a background thread that takes
    /// each request and hands it to the thread pool, so Main only has to sleep forever to keep
    /// serving. Handle routes on the path with trailing slashes trimmed, and every answer, error or
    /// not, ends in Send, which closes the response. ReadVersion writes its own 404 and returns
    /// null, so callers must stop on null. Any exception thrown while handling becomes a 500 JSON
    /// error.
    /// </summary>
    public static class Server
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono server.exe <release-folder> <port>");
                return 2;
            }
            Start(args[0], int.Parse(args[1]));
            Console.WriteLine("listening on http://127.0.0.1:" + args[1] + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public static HttpListener Start(string folder, int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            string root = Path.GetFullPath(folder);
            var loop = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(root, ctx));
                }
            });
            loop.IsBackground = true;
            loop.Start();
            return listener;
        }

        private static void Handle(string root, HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                if (path.StartsWith("/license/", StringComparison.Ordinal))
                    Error(ctx, 403, "授权服务器拒绝了请求（测试服务器不签发授权）。");
                else if (path == "/plugin/version")
                {
                    string dll = Path.Combine(root, "plugin", "ZalleVel.dll");
                    string zip = Path.Combine(root, "plugin", "bundle.zip");
                    string version = ReadVersion(ctx, Path.Combine(root, "plugin", "version.txt"));
                    if (version == null) return;
                    Json(ctx, 200, "{\"version\":" + Quote(version) + ",\"fileName\":\"ZalleVel.dll\",\"fileSize\":"
                        + Size(dll) + ",\"bundleSize\":" + Size(zip) + "}");
                }
                else if (path == "/plugin/download")
                    File(ctx, Path.Combine(root, "plugin", ctx.Request.QueryString["fmt"] == "zip" ? "bundle.zip" : "ZalleVel.dll"));
                else if (path == "/payload/version")
                {
                    string version = ReadVersion(ctx, Path.Combine(root, "payload", "version.txt"));
                    if (version != null) Json(ctx, 200, "{\"version\":" + Quote(version) + "}");
                }
                else if (path == "/payload/download")
                    File(ctx, Path.Combine(root, "payload", "payload.zip"));
                else
                    Error(ctx, 404, "没有这个接口：" + path);
            }
            catch (Exception ex)
            {
                try { Error(ctx, 500, ex.Message); } catch { }
            }
        }

        private static string ReadVersion(HttpListenerContext ctx, string file)
        {
            if (System.IO.File.Exists(file)) return System.IO.File.ReadAllText(file).Trim();
            Error(ctx, 404, "文件不存在：" + Path.GetFileName(file));
            return null;
        }

        private static long Size(string file)
        {
            return System.IO.File.Exists(file) ? new FileInfo(file).Length : 0;
        }

        private static void File(HttpListenerContext ctx, string file)
        {
            if (!System.IO.File.Exists(file))
            {
                Error(ctx, 404, "文件不存在：" + Path.GetFileName(file));
                return;
            }
            byte[] body = System.IO.File.ReadAllBytes(file);
            ctx.Response.ContentType = "application/octet-stream";
            Send(ctx, 200, body);
        }

        private static void Error(HttpListenerContext ctx, int status, string message)
        {
            Json(ctx, status, "{\"error\":" + Quote(message) + "}");
        }

        private static void Json(HttpListenerContext ctx, int status, string json)
        {
            ctx.Response.ContentType = "application/json; charset=utf-8";
            Send(ctx, status, Encoding.UTF8.GetBytes(json));
        }

        private static void Send(HttpListenerContext ctx, int status, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }

        private static string Quote(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}
