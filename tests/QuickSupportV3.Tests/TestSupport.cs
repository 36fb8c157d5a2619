/*
 * Gives each test a fresh temp folder, 1 MiB transfer and download chunks set through the
 * environment, and XDG data and config homes inside that folder, so saved sessions and RustDesk
 * peers stay out of the user's own. xUnit builds a new instance per test and calls Dispose
 * afterwards, which stops any gateway and deletes the folder. Parallel runs are turned off for the
 * assembly because these variables and AppConfig are shared by the whole process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GatewayStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuickSupportV3.Tests
{
    /// <summary>Per-test folders, small transfer chunks, and this user's data and RustDesk folders moved under a temp folder.</summary>
    public abstract class TestBase : IDisposable
    {
        protected const string Code = "20261201-ABCD-EFGH";
        protected readonly string Temp = Path.Combine(Path.GetTempPath(), "qs-test-" + Guid.NewGuid().ToString("N"));
        protected Gateway Gateway;
        protected string Url;

        protected TestBase()
        {
            Environment.SetEnvironmentVariable("QUICKSUPPORT_CHUNK_MIB", "1");
            Environment.SetEnvironmentVariable("QUICKSUPPORT_DOWNLOAD_MIB", "1");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Temp, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Temp, "config"));
            Directory.CreateDirectory(Temp);
        }

        protected string Dir(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Temp, name)).FullName;
        }

        protected void StartGateway(bool parallel = false)
        {
            // Binding to port 0 lets the system pick a free port, which is released and then
            // handed to the gateway.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Code is the only code this gateway accepts; ParallelUpload switches on the gateway's
            // parallel upload handling, which the folder round-trip test uses.
            Gateway = new Gateway(Dir("remote"), Code) { PcLabel = "測試機", ParallelUpload = parallel };
            Gateway.Start(port);
            Url = "http://127.0.0.1:" + port;
            // A zero reserve keeps free-space checks from refusing downloads on small test disks.
            AppConfig.Initialize(new[] { "--server", Url, "--reserve-mb", "0" });
        }

        protected static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            // Seeding Random with the length makes a given length always yield the same bytes.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Polls every 20 ms and fails through Assert once the deadline passes, instead of hanging.
        /// </summary>
        protected static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Gateway?.Stop();
            // Delete errors are swallowed, so a file still held open doesn't fail a test that
            // otherwise passed.
            try { Directory.Delete(Temp, true); } catch { }
        }
    }
}
