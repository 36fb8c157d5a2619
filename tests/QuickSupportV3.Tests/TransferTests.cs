/*
 * Drives TransferEngine end to end against the loopback gateway stub. Connect starts a gateway,
 * logs in through MainForm.Connect and wraps the returned ApiClient. Jobs are queued, and the
 * tests poll SnapshotJobs until all are finished, then compare files byte for byte. To pause
 * mid-transfer, RunAndPause slows the gateway and hooks JobUpdated, so the first reported progress
 * triggers PauseAll; the throttle is lifted before resuming.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace QuickSupportV3.Tests
{
    public class TransferTests : TestBase
    {
        private TransferEngine Connect(bool parallel = false)
        {
            StartGateway(parallel);
            // Connect returns a tuple; only its api is kept here, while the folder test reads its
            // files list from a second call.
            return new TransferEngine(MainForm.Connect(Code, "", CancellationToken.None).api);
        }

        private static void WaitAllDone(TransferEngine engine)
        {
            // Waits until every job is Completed or Failed, then requires Completed for all, so a
            // failed job shows as an assertion rather than a timeout.
            WaitFor(() => engine.SnapshotJobs().All(j => j.Status == TransferStatus.Completed || j.Status == TransferStatus.Failed));
            Assert.All(engine.SnapshotJobs(), j => Assert.Equal(TransferStatus.Completed, j.Status));
        }

        private static void AssertSameTree(string expected, string actual)
        {
            var files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories);
            // File counts are compared first, then each file's bytes by its path relative to the
            // root, which covers empty files too.
            Assert.Equal(files.Length, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Length);
            foreach (var f in files)
                Assert.Equal(File.ReadAllBytes(f), File.ReadAllBytes(actual + f.Substring(expected.Length)));
        }

        /// <summary>Runs the enqueue on a slowed gateway and pauses everything at the first progress.</summary>
        private TransferJob RunAndPause(TransferEngine engine, Action enqueue)
        {
            // At 4,000,000 bytes a second, a 20 MB transfer takes about five seconds, which leaves
            // room to pause after the first progress.
            Gateway.BytesPerSecond = 4_000_000;
            Action<TransferJob> pauseOnProgress = j => { if (j.TransferredBytes > 0 && j.Status == TransferStatus.Running) engine.PauseAll(); };
            engine.JobUpdated += pauseOnProgress;
            enqueue();
            // The job just queued is the last one in the snapshot; waiting on the paused text
            // rather than on a status ensures the pause has settled with progress kept.
            var job = engine.SnapshotJobs().Last();
            WaitFor(() => job.StatusText == "已暫停（進度已保留）");
            engine.JobUpdated -= pauseOnProgress;
            // Lifting the throttle lets the resumed transfer run at full speed.
            Gateway.BytesPerSecond = 0;
            return job;
        }

        [Fact]
        public void FolderUploadsAndDownloadsBackByteForByte()
        {
            var engine = Connect(parallel: true);
            string source = Dir(Path.Combine("local", "專案 A"));
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            // 2,600,000 bytes spans three 1 MiB chunks, the last one partial; the empty file and
            // the space and '#' in names cover zero-length files and encoded paths.
            File.WriteAllBytes(Path.Combine(source, "big #1.bin"), RandomBytes(2_600_000));
            File.WriteAllBytes(Path.Combine(source, "sub", "empty.txt"), new byte[0]);
            File.WriteAllBytes(Path.Combine(source, "sub", "小.txt"), RandomBytes(10));

            // The folder lands under the remote "客戶" folder with its own name kept.
            engine.EnqueueUploads(new[] { source }, "客戶", out List<string> warnings);
            Assert.Empty(warnings);
            WaitAllDone(engine);
            AssertSameTree(source, Path.Combine(Gateway.Root, "客戶", "專案 A"));

            // A second Connect returns the list that now includes the uploaded files.
            var remote = MainForm.Connect(Code, "", CancellationToken.None).files;
            string back = Dir("back");
            // Downloading below the "客戶" prefix drops that prefix, so the tree arrives as back/專案
            // A.
            engine.EnqueueDownloads(remote, "客戶", back, out warnings);
            Assert.Empty(warnings);
            WaitAllDone(engine);
            AssertSameTree(source, Path.Combine(back, "專案 A"));
        }

        [Fact]
        public void PausedTransfersResumeIntact()
        {
            var engine = Connect();
            string local = Dir("local");
            var data = RandomBytes(20_000_000);
            File.WriteAllBytes(Path.Combine(Gateway.Root, "movie.mp4"), data);

            var job = RunAndPause(engine, () => engine.EnqueueDownloads(new[] { new RemoteFileItem { RelativePath = "movie.mp4" } }, "", local, out _));
            Assert.True(engine.IsGlobalPaused);
            // While paused, the data sits in LocalPath plus ".part"; once complete, only LocalPath
            // remains.
            Assert.True(File.Exists(job.LocalPath + ".part"));
            engine.ResumeAll();
            WaitAllDone(engine);
            Assert.Equal(data, File.ReadAllBytes(job.LocalPath));
            Assert.False(File.Exists(job.LocalPath + ".part"));

            // A sequential upload paused after its first chunk goes on from the server's offset.
            File.WriteAllBytes(Path.Combine(local, "up.bin"), RandomBytes(20_000_000));
            RunAndPause(engine, () => engine.EnqueueUploads(new[] { Path.Combine(local, "up.bin") }, "", out _));
            engine.ResumeAll();
            WaitAllDone(engine);
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, "up.bin")), File.ReadAllBytes(Path.Combine(Gateway.Root, "up.bin")));

            // Resumed before the paused transfer has unwound, the job runs again.
            int paused = 0;
            // The handler pauses and resumes at once on the first progress; Interlocked.Exchange
            // makes this happen once even if updates overlap, and later calls do nothing while the
            // handler stays attached.
            engine.JobUpdated += j => { if (j.TransferredBytes > 0 && j.Status == TransferStatus.Running && Interlocked.Exchange(ref paused, 1) == 0) { engine.PauseAll(); engine.ResumeAll(); } };
            Gateway.BytesPerSecond = 4_000_000;
            engine.EnqueueDownloads(new[] { new RemoteFileItem { RelativePath = "up.bin" } }, "", Dir("again"), out _);
            WaitAllDone(engine);
            job = engine.SnapshotJobs().Last();
            Assert.Equal(1, paused);
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, "up.bin")), File.ReadAllBytes(job.LocalPath));
        }

        [Fact]
        public void RemoteFileChangedUnderAPartIsFetchedAgainAndTheOldPartKeptAsStale()
        {
            // The remote file shrinks from 8,000,000 to 3,000,000 bytes while paused, so on resume
            // the engine fetches it again and moves the old part aside under a name starting
            // data.bin.part.stale-.
            var engine = Connect();
            string local = Dir("local");
            string remoteFile = Path.Combine(Gateway.Root, "data.bin");
            File.WriteAllBytes(remoteFile, RandomBytes(8_000_000));
            var job = RunAndPause(engine, () => engine.EnqueueDownloads(new[] { new RemoteFileItem { RelativePath = "data.bin" } }, "", local, out _));

            var fresh = RandomBytes(3_000_000);
            File.WriteAllBytes(remoteFile, fresh);
            engine.ResumeAll();
            WaitAllDone(engine);
            Assert.Equal(fresh, File.ReadAllBytes(job.LocalPath));
            Assert.Single(Directory.GetFiles(local, "data.bin.part.stale-*"));
        }

        [Fact]
        public void ExpiredCodePausesTheQueueAndMissingFileRaisesAnAlert()
        {
            var engine = Connect();
            string local = Dir("local");
            var alerts = new List<string>();
            // alerts is read by the polling WaitFor loop, so additions happen under a lock.
            engine.PermanentErrorAlert += (name, message) => { lock (alerts) alerts.Add(name + ":" + message); };
            engine.EnqueueDownloads(new[] { new RemoteFileItem { RelativePath = "gone/missing.txt" } }, "", local, out _);
            WaitFor(() => alerts.Count == 1);
            // A missing remote file is a permanent error: one alert carries the file name and the
            // not-found message, and the job fails.
            Assert.StartsWith("missing.txt:找不到指定的檔案", alerts[0]);

            string expired = null;
            engine.AuthExpired += message => expired = message;
            // Changing the gateway's code invalidates the logged-in session, so the next request
            // gets 401; the same file is queued twice to see what happens to the job after the
            // failing one.
            Gateway.Code = "20261231-ZZZZ-ZZZZ";
            File.WriteAllText(Path.Combine(Gateway.Root, "a.txt"), "a");
            engine.EnqueueDownloads(new[] { new RemoteFileItem { RelativePath = "a.txt" }, new RemoteFileItem { RelativePath = "a.txt" } }, "", local, out _);
            WaitFor(() => expired != null);
            Assert.Equal(ApiClient.DefaultFriendlyHttpMessage(401), expired);
            Assert.True(engine.IsGlobalPaused);
            // In order: the missing-file job Failed, the first a.txt job Failed on the 401, and
            // the second a.txt job is held Paused by the global pause that came with AuthExpired.
            Assert.Equal(new[] { TransferStatus.Failed, TransferStatus.Failed, TransferStatus.Paused }, engine.SnapshotJobs().Select(j => j.Status).ToArray());
        }
    }
}
