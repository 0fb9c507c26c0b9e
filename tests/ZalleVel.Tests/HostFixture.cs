using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AcadStub;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalleVel.Tests
{
    /// <summary>
    /// The plug-in as the host stand-in loads it, with per-user folders in a temp directory, the
    /// server stand-in on a loopback port serving Release, and stubs/bin (cmd.exe) on PATH.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps separate runs from sharing or deleting each other's
        /// folders.
        /// </summary>
        public readonly string Temp = Path.Combine(Path.GetTempPath(), "zallevel-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Release;
        public readonly string ServerUrl;
        private readonly HttpListener _server;
        private readonly object _savedUrl;

        public HostFixture()
        {
            Release = Path.Combine(Temp, "release");
            Directory.CreateDirectory(Path.Combine(Release, "plugin"));
            Directory.CreateDirectory(Path.Combine(Release, "payload"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            // Walks up from the test binaries until it reaches a folder that contains stubs; this
            // relies on the binaries sitting somewhere beneath that folder.
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs"))) repo = Path.GetDirectoryName(repo);
            // The ':' separator is the Unix one, matching the Mono runs.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

            // FreePort binds port 0 so the OS picks a free loopback port, then releases it for the
            // server to bind.
            int port = FreePort();
            _server = ServerStub.Server.Start(Release, port);
            ServerUrl = "http://127.0.0.1:" + port;
            // Saved before it is overwritten so Dispose can restore it; null means the value did
            // not exist.
            _savedUrl = Key().GetValue("ServerUrl");
            SetServerUrl(ServerUrl);
            CleanInstallDir();
            // Loading comes last, so the plug-in's Initialize already sees the test server and an
            // empty install folder.
            Host.Load(typeof(Plugin).Assembly.Location);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// CreateSubKey opens the key and creates it if it is absent, so callers always get a key
        /// to write to.
        /// </summary>
        private static RegistryKey Key() { return Registry.CurrentUser.CreateSubKey(@"Software\A7C9D2F4"); }

        public void SetServerUrl(string url)
        {
            using (RegistryKey k = Key()) k.SetValue("ServerUrl", url);
        }

        public void Publish(string dir, string file, string text)
        {
            File.WriteAllText(Path.Combine(Release, dir, file), text);
        }

        /// <summary>Removes what updates leave beside ZalleVel.dll.</summary>
        public void CleanInstallDir()
        {
            foreach (string d in new[] { "payload", "_update" })
            {
                string p = Path.Combine(UpdateService.InstallDir, d);
                if (Directory.Exists(p)) Directory.Delete(p, true);
            }
            // File.Delete does not throw for a missing file, so no existence check is needed.
            foreach (string f in new[] { "update.bat", "_update_status.txt" })
                File.Delete(Path.Combine(UpdateService.InstallDir, f));
        }

        /// <summary>Runs action and returns what the host printed meanwhile.</summary>
        public static string Capture(Action action)
        {
            // Console.Out is process-wide and Host.Write reads it at call time, so everything the
            // host prints during the action, from any thread, lands in the StringWriter.
            TextWriter old = Console.Out;
            var sw = new StringWriter();
            Console.SetOut(sw);
            try { action(); }
            finally { Console.SetOut(old); }
            return sw.ToString();
        }

        /// <summary>Lets the host go idle for ms, so work posted to the main thread runs.</summary>
        public static void Idle(int ms)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            do
            {
                // Each round raises Idle and pumps Windows Forms messages in place of the message
                // loop Host.Main would run, then sleeps 20 ms. At least one round always runs,
                // even when ms is 0.
                Autodesk.AutoCAD.ApplicationServices.Application.RaiseIdle();
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            } while (DateTime.UtcNow < end);
        }

        public void Dispose()
        {
            _server.Stop();
            using (RegistryKey k = Key())
            {
                // Restores the URL that was there before, or removes the value if there was none;
                // false keeps DeleteValue from throwing when the value is already gone.
                if (_savedUrl != null) k.SetValue("ServerUrl", _savedUrl);
                else k.DeleteValue("ServerUrl", false);
            }
            CleanInstallDir();
            // Errors while deleting the temp tree are ignored.
            try { Directory.Delete(Temp, true); } catch { }
        }
    }

    /// <summary>
    /// Every class marked [Collection("host")] shares this one fixture instance and runs one at a
    /// time.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
