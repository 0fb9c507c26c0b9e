using System.IO;
using AcadStub;
using Xunit;

namespace ZalleVel.Tests
{
    [Collection("host")]
    public class StartTests
    {
        private readonly HostFixture _fx;
        public StartTests(HostFixture fx) { _fx = fx; }

        private static string Status { get { return Path.Combine(UpdateService.InstallDir, "_update_status.txt"); } }

        [Fact]
        public void LoadPrintsBannerAndReportsASuccessfulUpdateOnce()
        {
            // An OK line, trailing CRLF included, counts as a successful update to 1.2.3; loading
            // consumes the status file.
            File.WriteAllText(Status, "OK 1.2.3\r\n");
            string loaded = HostFixture.Capture(() => Host.Load(typeof(Plugin).Assembly.Location));
            Assert.Contains("云帆工具箱保护壳已加载（ZalleVel 1.0.0）", loaded);
            Assert.False(File.Exists(Status));

            // The success note is echoed later by idle work, so the host is pumped for 2.5 s and
            // the text must appear exactly once.
            string echoed = HostFixture.Capture(() => HostFixture.Idle(2500));
            Assert.Equal(1, echoed.Split(new[] { "云帆工具箱已更新到 V1.2.3。" }, System.StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void AFailedUpdateRaisesTheAlert()
        {
            // A FAIL line gives an alert that names the running version, not the version in the
            // file, and no success note.
            File.WriteAllText(Status, "FAIL 1.2.3");
            string output = HostFixture.Capture(() =>
            {
                Host.Load(typeof(Plugin).Assembly.Location);
                HostFixture.Idle(3000);
            });
            Assert.Contains("alert: 上次更新未完成，已保留旧版本（当前 V1.0.0）。", output);
            Assert.DoesNotContain("已更新到", output);
        }

        [Fact]
        public void VersionsAndOpenUrl()
        {
            Assert.Equal("\"1.0.0\"", Host.Eval("(ABN:Version)"));
            // nil because the fixture removed any payload folder.
            Assert.Equal("nil", Host.Eval("(ABN:PayloadVersion)"));
            Assert.Equal("\"缺少网址参数。\"", Host.Eval("(ABN:OpenUrl)"));
            // Mono cannot hand a URL to a browser: the plug-in's own error path answers.
            Assert.StartsWith("\"打开网页失败：", Host.Eval("(ABN:OpenUrl \"example.org\")"));
        }
    }
}
