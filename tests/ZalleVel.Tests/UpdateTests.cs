/*
 * Exercises the plugin's two update channels, the payload and the program, through Lisp calls
 * evaluated by the host fixture, plus the version comparer and the zip extractor. The constructor
 * publishes plugin 1.0.0 and payload 1.5.0 with a payload archive and a copy of the plugin
 * assembly; each test republishes the versions it needs before calling in. The install folder is
 * emptied before and after each test, so results never carry over between tests. Archives are
 * built by hand in the zip format, so entry flags, compression and name encoding stay under each
 * test's control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using AcadStub;
using Xunit;

namespace ZalleVel.Tests
{
    /// <summary>The update jobs against the server stand-in, as LispBridge joins both channels.</summary>
    [Collection("host")]
    public class UpdateTests : IDisposable
    {
        private readonly HostFixture _fx;
        private readonly string _install = UpdateService.InstallDir;

        public UpdateTests(HostFixture fx)
        {
            _fx = fx;
            // Clearing here as well as in Dispose means a test starts empty even if an earlier run
            // ended early.
            _fx.CleanInstallDir();
            Publish("1.0.0", "1.5.0");
            string lsp = ";; payload\n" + new string(';', 2000) + "\n";
            // The archive lists b.lsp before a.fas, and it also holds a text file and an empty
            // "sub/" directory entry; the payload test checks which of these get loaded and in
            // what order.
            File.WriteAllBytes(Path.Combine(_fx.Release, "payload", "payload.zip"),
                Zip(false, Encoding.UTF8, "b.lsp", lsp, "a.fas", "fas", "notes.txt", "x", "sub/", ""));
            // The running test assembly's plugin is published as the program binary, so a staged
            // program update is a real DLL.
            File.Copy(typeof(Plugin).Assembly.Location, Path.Combine(_fx.Release, "plugin", "ZalleVel.dll"), true);
        }

        public void Dispose() { _fx.CleanInstallDir(); }

        private void Publish(string program, string payload)
        {
            _fx.Publish("plugin", "version.txt", program + "\n");
            _fx.Publish("payload", "version.txt", payload + "\n");
        }

        [Fact]
        public void NewerPayloadIsSwappedInAndLoadedAgain()
        {
            // A payload version of 1.6.0 is newer than the published 1.5.0 baseline, while the
            // program stays at 1.0.0, so only the payload channel updates.
            Publish("1.0.0", "1.6.0");
            Directory.CreateDirectory(Path.Combine(_install, "payload"));
            // A leftover file in the old payload folder shows whether the folder is replaced
            // outright or merged.
            File.WriteAllText(Path.Combine(_install, "payload", "old.lsp"), "old");
            string output = HostFixture.Capture(() =>
            {
                Assert.Equal("\"\"", Host.Eval("(ABN:CheckLatest)"));
                Assert.Equal("\"总包已更新到 1.6.0，已重新加载。\"", Host.Eval("(ABN:CheckUpdate)"));
                // Loads are queued rather than run inside the Eval, so the fixture idles to let
                // them run before output is read.
                HostFixture.Idle(300);
            });
            Assert.Equal("\"1.6.0\"", Host.Eval("(ABN:PayloadVersion)"));
            Assert.False(File.Exists(Path.Combine(_install, "payload", "old.lsp")));
            // The host receives load paths with forward slashes, so the expected text is built the
            // same way.
            string dir = Path.Combine(_install, "payload").Replace('\\', '/');
            // a.fas is loaded before b.lsp even though the archive stores b.lsp first, and the
            // text file is never loaded.
            Assert.Contains("queued: (load \"" + dir + "/a.fas\") \nqueued: (load \"" + dir + "/b.lsp\") \n", output);
            Assert.DoesNotContain("notes.txt", output);
            Assert.Contains("[更新] 发现总包新版本 1.6.0", output);

            // Reload runs the loads again from the already installed payload, with no server round
            // trip.
            output = HostFixture.Capture(() => Assert.Equal("1", Host.Eval("(ABN:Reload)")));
            Assert.Contains("/b.lsp", output);
        }

        [Fact]
        public void NewerProgramIsStagedForTheBatchFileAndReused()
        {
            // Program 9.0.1 beats the running 1.0.0, so the DLL is staged for the batch file
            // instead of being loaded.
            Publish("9.0.1", "1.5.0");
            Assert.StartsWith("\"更新已下载完成。", Host.Eval("(ABN:CheckUpdate)"));
            Assert.True(File.Exists(Path.Combine(_install, "_update", "staged", "ZalleVel.dll")));
            Assert.Contains("set \"NEWVER=9.0.1\"", File.ReadAllText(Path.Combine(_install, "update.bat")));
            // The pending file starts with the new version followed by a CRLF line break.
            Assert.StartsWith("9.0.1\r\n", File.ReadAllText(Path.Combine(_install, "_update", "_pending.txt")));

            string output = HostFixture.Capture(() =>
            {
                // A second check for the same version finds the staged package and reuses it
                // instead of downloading again.
                Assert.StartsWith("\"更新已下载完成。", Host.Eval("(ABN:CheckUpdate)"));
                HostFixture.Idle(300);
            });
            Assert.Contains("复用现有包", output);
        }

        [Fact]
        public void BundleZipIsUnpackedAndItsDllStaged()
        {
            Publish("9.0.2", "1.5.0");
            byte[] dll = File.ReadAllBytes(typeof(Plugin).Assembly.Location);
            // A deflated bundle placed next to the DLL takes precedence; its inner folder "pkg" is
            // kept under the staging folder.
            File.WriteAllBytes(Path.Combine(_fx.Release, "plugin", "bundle.zip"),
                Zip(true, Encoding.UTF8, "pkg/ZalleVel.dll", dll));
            try
            {
                Assert.StartsWith("\"更新已下载完成。", Host.Eval("(ABN:CheckUpdate)"));
                Assert.Equal(dll, File.ReadAllBytes(Path.Combine(_install, "_update", "staged", "pkg", "ZalleVel.dll")));
            }
            finally { File.Delete(Path.Combine(_fx.Release, "plugin", "bundle.zip")); }
        }

        [Fact]
        public void BothChannelsUpToDate()
        {
            // Before any update has run, CheckUpdate reports the payload with a label instead of a
            // version number, while CheckLatest afterwards names 1.5.0.
            string expected = "\"已是最新版本（总包 出厂 / 程序 1.0.0）。\"";
            Assert.Equal(expected, Host.Eval("(ABN:CheckUpdate)"));
            Assert.Equal("\"已是最新版本（总包 1.5.0 / 程序 1.0.0）。\"", Host.Eval("(ABN:CheckLatest)"));
        }

        [Fact]
        public void ServerDownGivesTheFailureTexts()
        {
            // Pointing at a port with nothing listening makes both channels fail.
            _fx.SetServerUrl("http://127.0.0.1:1");
            try
            {
                string r = Host.Eval("(ABN:CheckUpdate)");
                Assert.StartsWith("\"【总包通道】总包检查失败：", r);
                // CheckUpdate joins the two channel messages with a full-width bar; CheckLatest
                // reports only the payload channel.
                Assert.Contains("｜【程序通道】检查更新失败：", r);
                Assert.StartsWith("\"检查更新失败（总包通道）：", Host.Eval("(ABN:CheckLatest)"));
            }
            finally { _fx.SetServerUrl(_fx.ServerUrl); }
        }

        [Fact]
        public void BackgroundUpdateReportsProgressAndResult()
        {
            Publish("1.0.0", "1.6.0");
            string output = HostFixture.Capture(() =>
            {
                Assert.Equal("1", Host.Eval("(ABN:UpdateBegin)"));
                // A second Begin while the first is still running returns 0, so only one
                // background update runs at a time.
                Assert.Equal("0", Host.Eval("(ABN:UpdateBegin)"));
                // Polls at most 200 times 50 ms, about ten seconds, before the progress values are
                // checked.
                for (int i = 0; i < 200 && Host.Eval("(ABN:UpdateRunning)") == "1"; i++) Thread.Sleep(50);
                Assert.Equal("100", Host.Eval("(ABN:UpdatePercent)"));
                Assert.Equal("\"完成\"", Host.Eval("(ABN:UpdateText)"));
                Assert.Equal("\"总包已更新到 1.6.0，已重新加载。\"", Host.Eval("(ABN:UpdateResult)"));
                HostFixture.Idle(1200);
            });
            // Reading UpdateResult here consumes the result, so no alert is raised after the idle.
            Assert.DoesNotContain("alert:", output);

            // Nobody reads the result: the task shows it itself.
            _fx.SetServerUrl("http://127.0.0.1:1");
            try
            {
                output = HostFixture.Capture(() =>
                {
                    Assert.Equal("1", Host.Eval("(ABN:UpdateBegin)"));
                    for (int i = 0; i < 200 && Host.Eval("(ABN:UpdateRunning)") == "1"; i++) Thread.Sleep(50);
                    HostFixture.Idle(1200);
                });
                Assert.Contains("alert: 【总包通道】总包检查失败：", output);
            }
            finally { _fx.SetServerUrl(_fx.ServerUrl); }
        }

        [Fact]
        public void CompareVersionsIsNumericPerSegment()
        {
            // Segments compare as numbers: 10 beats 9, although "1.10" sorts below "1.9" as text.
            Assert.Equal(1, UpdateService.CompareVersions("1.10.0", "1.9.9"));
            // Missing trailing segments count as zero, so "1.2" equals "1.2.0".
            Assert.Equal(0, UpdateService.CompareVersions("1.2", "1.2.0"));
            Assert.Equal(-1, UpdateService.CompareVersions("1.2", "1.2.1"));
            // A non-numeric segment makes "1.x" compare equal to "1.0.1", as asserted.
            Assert.Equal(0, UpdateService.CompareVersions("1.x", "1.0.1"));
        }

        [Fact]
        public void ExtractZipReadsStoredDeflatedAndGbkNames()
        {
            string dest = Path.Combine(_fx.Temp, "unzip-" + Guid.NewGuid().ToString("N"));
            string zip = dest + ".zip";
            // Without the UTF-8 flag the GBK-encoded name must still come out as the original
            // Chinese path.
            File.WriteAllBytes(zip, Zip(false, Encoding.GetEncoding("gbk"), "工具/说明.txt", "你好"));
            ElrinoCompat.ExtractZip(zip, dest);
            Assert.Equal("你好", File.ReadAllText(Path.Combine(dest, "工具", "说明.txt")));

            File.WriteAllBytes(zip, Zip(true, Encoding.UTF8, "深/a.lsp", new string('x', 5000)));
            // The same destination is reused, so extraction has to cope with a folder that already
            // exists.
            ElrinoCompat.ExtractZip(zip, dest);
            Assert.Equal(new string('x', 5000), File.ReadAllText(Path.Combine(dest, "深", "a.lsp")));

            File.WriteAllBytes(zip, Zip(false, Encoding.UTF8, "../escape.txt", "x"));
            // An entry whose name climbs out with ".." aborts extraction, and nothing is written
            // to the parent folder.
            Assert.Throws<InvalidDataException>(() => ElrinoCompat.ExtractZip(zip, dest));
            Assert.False(File.Exists(Path.Combine(_fx.Temp, "escape.txt")));
        }

        /// <summary>A zip of name / content (string or bytes) pairs; names flagged UTF-8 when they are.</summary>
        internal static byte[] Zip(bool deflate, Encoding nameEncoding, params object[] entries)
        {
            var body = new MemoryStream();
            var central = new MemoryStream();
            int count = entries.Length / 2;
            // Bit 0x800 is the zip flag marking entry names as UTF-8; names in any other encoding
            // leave it clear.
            ushort flags = (ushort)(nameEncoding is UTF8Encoding ? 0x800 : 0);
            for (int i = 0; i < entries.Length; i += 2)
            {
                byte[] name = nameEncoding.GetBytes((string)entries[i]);
                // String contents are always UTF-8; a byte array is stored as given.
                byte[] raw = entries[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)entries[i + 1]);
                byte[] data = raw;
                if (deflate)
                {
                    var ms = new MemoryStream();
                    // Disposing the DeflateStream flushes the compressed data into ms before
                    // ToArray reads it; leaveOpen keeps ms usable.
                    using (var ds = new DeflateStream(ms, CompressionMode.Compress, true)) ds.Write(raw, 0, raw.Length);
                    data = ms.ToArray();
                }
                // The local header's position is recorded so the central record can point back to
                // it.
                int offset = (int)body.Length;
                Header(body, 0x04034b50, false, flags, deflate, data.Length, raw.Length, name, 0);
                body.Write(data, 0, data.Length);
                Header(central, 0x02014b50, true, flags, deflate, data.Length, raw.Length, name, offset);
            }
            var w = new BinaryWriter(body);
            // The central directory is appended after all entry data, and its start offset goes
            // into the end record.
            int cd = (int)body.Length;
            central.WriteTo(body);
            w.Write(0x06054b50); w.Write((ushort)0); w.Write((ushort)0);
            // Entry counts and sizes go into 16- and 32-bit fields, so the helper suits small test
            // archives only.
            w.Write((ushort)count); w.Write((ushort)count);
            w.Write((int)central.Length); w.Write(cd); w.Write((ushort)0);
            return body.ToArray();
        }

        private static void Header(Stream s, int sig, bool central, ushort flags, bool deflate, int comp, int size, byte[] name, int offset)
        {
            var w = new BinaryWriter(s);
            w.Write(sig);
            // Only central records carry the leading "version made by" field.
            if (central) w.Write((ushort)20);
            w.Write((ushort)20); w.Write(flags); w.Write((ushort)(deflate ? 8 : 0));
            w.Write(0); w.Write(0); w.Write(comp); w.Write(size);
            w.Write((ushort)name.Length); w.Write((ushort)0);
            // Central records add comment length, disk number, internal and external attributes,
            // and the local header offset.
            if (central) { w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(0); w.Write(offset); }
            w.Write(name);
        }
    }
}
