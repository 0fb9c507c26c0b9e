using System;
using System.IO;
using System.Net;
using System.Text;
using AcadStub;
using Xunit;

namespace ZalleVel.Tests
{
    /// <summary>The licence jobs, run from the unlicensed side: nothing here gets past a licence check.</summary>
    [Collection("host")]
    public class LicenseTests
    {
        private readonly HostFixture _fx;
        public LicenseTests(HostFixture fx) { _fx = fx; }

        [Fact]
        public void StatusFunctionsOnAnUnlicensedHost()
        {
            // An unlicensed host reports level -1, and the flag queries return the integer 0
            // rather than nil.
            Assert.Equal("-1", Host.Eval("(ABN:Level)"));
            Assert.Equal("nil", Host.Eval("(ABN:DaysLeft)"));
            Assert.Equal("0", Host.Eval("(ABN:IsBlocked)"));
            Assert.Equal("0", Host.Eval("(ABN:IsLicensed)"));
            Assert.Equal("0", Host.Eval("(ABN:RevokedP)"));
            Assert.Equal("\"未激活\"", Host.Eval("(ABN:Status)"));
            Assert.Equal("nil", Host.Eval("(ABN:ExpireYmd)"));
            Assert.Equal("nil", Host.Eval("(ABN:OfflineStatus)"));
            Assert.Equal("\"" + MachineIdentity.Fresh + "\"", Host.Eval("(ABN:Fingerprint)"));
        }

        [Fact]
        public void ActivateIsRefusedWithTheServersMessage()
        {
            // The server's 403 text is passed through after the 激活失败： prefix, and the level stays
            // -1 afterwards.
            Assert.Equal("\"激活失败：授权服务器拒绝了请求（测试服务器不签发授权）。\"", Host.Eval("(ABN:Activate \"TEST-CODE-1\" \"wx\" \"first_bind\")"));
            Assert.Equal("\"缺少授权码参数。\"", Host.Eval("(ABN:Activate)"));
            // A nil first argument counts as a missing code, the same as calling with no
            // arguments, when the host passes a null ResultBuffer.
            Assert.Equal("\"缺少授权码参数。\"", Host.Eval("(ABN:Activate nil \"wx\")"));
            Assert.Equal("-1", Host.Eval("(ABN:Level)"));
        }

        [Fact]
        public void OfflineActivateGivesTheRefusalReason()
        {
            // The checks run in this order: missing argument, a code that is blank once spaces and
            // dashes go ("- -"), a wrong prefix (the check ignores case, since elrino-1234 gets
            // past it), a wrong length, then a recognised code kind.
            Assert.Equal("\"缺少离线授权码参数。\"", Host.Eval("(ABN:OfflineActivate)"));
            Assert.Equal("\"请输入离线授权码。\"", Host.Eval("(ABN:OfflineActivate \"- -\")"));
            Assert.Equal("\"这不是离线授权码（应以 ELRINO- 开头）。\"", Host.Eval("(ABN:OfflineActivate \"ABIN-1234\")"));
            Assert.Equal("\"授权码格式不正确（长度应为 111 字符）。\"", Host.Eval("(ABN:OfflineActivate \"elrino-1234\")"));
            // A code of CodeLenV6P characters is classed as permanent and refused offline.
            Assert.Equal("\"这是永久码，需要联网激活（面板联网后重新保存一次即可）。\"",
                Host.Eval("(ABN:OfflineActivate \"ELRINO" + new string('2', OfflineLicense.CodeLenV6P - 6) + "\")"));
            // At 111 characters the same filler instead fails on its expiry date.
            Assert.Equal("\"授权码格式不正确（到期日）。\"", Host.Eval("(ABN:OfflineActivate \"ELRINO" + new string('2', 105) + "\")"));
            Assert.Equal("0", Host.Eval("(ABN:IsLicensed)"));
        }

        [Fact]
        public void VerifyWithoutALicenceIsRefusedWithoutAServerCall()
        {
            // Nothing listens on loopback port 1, so any request would fail; the result "1" with
            // 未激活 shows that Verify returns before making a network call.
            _fx.SetServerUrl("http://127.0.0.1:1");
            try
            {
                Assert.Equal("1", Host.Eval("(ABN:Verify)"));
                Assert.Equal("\"未激活\"", Host.Eval("(ABN:LastError)"));
                Assert.Equal("0", Host.Eval("(ABN:RevokedP)"));
            }
            finally { _fx.SetServerUrl(_fx.ServerUrl); }
        }

        [Fact]
        public void DeactivateForgetsTheLicence()
        {
            // Pinning a different identity first shows that Deactivate resets
            // MachineIdentity.Current to the freshly computed value.
            MachineIdentity.Pin("PINNED");
            Assert.Equal("1", Host.Eval("(ABN:Deactivate)"));
            Assert.Equal(MachineIdentity.Fresh, MachineIdentity.Current);
            Assert.Equal("nil", Host.Eval("(ABN:LastError)"));
            // Under Mono, LocalApplicationData follows XDG_DATA_HOME, which the fixture points
            // into the temp tree.
            string stored = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "阿滨工具箱", "license.json");
            Assert.False(File.Exists(stored));
        }

        [Fact]
        public void AbzLoadIsGatedByTheLicence()
        {
            string script = Path.Combine(_fx.Temp, "cmd.abz");
            File.WriteAllText(script, "ABZ1LEN=0\n0123456789abcdef0123456789abcdef");
            Assert.Equal("nil", Host.Eval("(ABZ:LOAD \"" + Path.Combine(_fx.Temp, "missing.abz") + "\" \"X\")"));
            string output = HostFixture.Capture(() =>
            {
                Assert.Equal("nil", Host.Eval("(ABZ:LOAD \"" + script + "\" \"X\")"));
                Assert.Equal("nil", Host.Eval("(ABZ:LOAD \"" + script + "\" \"X\")"));
            });
            // Two refused loads inside Capture print the message once in total, so a repeated
            // refusal adds no more output.
            Assert.Equal("\n[BDZ] 青松工具箱未激活，定制命令不可用（输入 AB 打开面板激活）。", output);
        }

        [Fact]
        public void HttpErrorsCarryTheServersText()
        {
            int port = HostFixture.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            try
            {
                string url = "http://127.0.0.1:" + port;
                // The expected text shows that a string error field is used even when it follows a
                // numeric one, with escapes decoded and the trailing newline trimmed.
                Assert.Equal("码已停用", Error(listener, url, 403, "application/json", "{\"x\":1, \"error\" : 5, \"error\": \"\\u7801\\u5df2停用\\n\"}"));
                // Whether the "not JSON" note appears depends on the body parsing as JSON, not on
                // the content type: " [1]" sent as text/plain gives only the status.
                Assert.Equal("HTTP 503（服务端返回的不是 JSON）", Error(listener, url, 503, "text/html", "<h1>down</h1>"));
                Assert.Equal("HTTP 500", Error(listener, url, 500, "text/plain", " [1]"));
            }
            finally { listener.Stop(); }
        }

        private static string Error(HttpListener listener, string url, int status, string type, string body)
        {
            // The request starts before GetContext so the listener has a request to accept; Wait
            // then surfaces the ElrinoHttpException wrapped in an AggregateException.
            var call = ElrinoHttp.GetJsonAsync<VerifyResponse>(url + "/x");
            HttpListenerContext ctx = listener.GetContext();
            byte[] b = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
            var ex = Assert.IsType<ElrinoHttpException>(Assert.Throws<AggregateException>(() => call.Wait()).InnerException);
            Assert.Equal(status, ex.HttpStatus);
            return ex.Message;
        }
    }
}
