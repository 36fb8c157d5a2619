/*
 * Covers MainForm.Connect's login checks and RemoteFileControl's folder view without showing a
 * window. Connect takes a code and a RustDesk id, returns the gateway info and the file list, and
 * saves the session after success. RemoteFileControl builds folders from flat relative paths.
 * Given an engine that stays paused on an unreachable address, it queues downloads whose local
 * paths can be checked with nothing transferred.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuickSupportV3.Tests
{
    public class WindowTests : TestBase
    {
        [Fact]
        public void ConnectShowsTheFriendly401AndSavesAGoodSession()
        {
            StartGateway();
            Gateway.RustDeskId = "123456789";
            File.WriteAllText(Path.Combine(Gateway.Root, "r.txt"), "r");

            // A well-formed code the gateway doesn't hold gives 401 with the friendly text; the
            // right code with an id other than RustDeskId gives 403.
            var ex = Assert.Throws<ApiException>(() => MainForm.Connect("20261201-WXYZ-2345", "123456789", CancellationToken.None));
            Assert.Equal("驗證碼不正確或已過期，請向客服確認。", ApiClient.ToFriendlyErrorMessage(ex));
            Assert.Equal(403, Assert.Throws<ApiException>(() => MainForm.Connect(Code, "999", CancellationToken.None)).StatusCode);

            // The code is cut out of surrounding text and uppercased, and the id's spaces are
            // dropped; CodeDate is the code's leading eight digits written as yyyy-MM-dd.
            var result = MainForm.Connect(" 客戶代碼 " + Code.ToLowerInvariant(), "123 456 789", CancellationToken.None);
            Assert.Equal("測試機", result.info.PcLabel);
            Assert.Equal("2026-12-01", result.info.CodeDate);
            Assert.Equal("r.txt", result.files.Single().RelativePath);
            Assert.Equal((Code, "123456789"), AppConfig.LoadSavedSession());
        }

        [Fact]
        public void RemotePaneMakesFoldersFromPathsAndADraggedFolderLandsUnderTheLocalFolder()
        {
            var files = new[] { "a/b/c.txt", "a/b/d/e.txt", "a/b2/x.txt", "A/f.txt", "top.md" }
                .Select(p => new RemoteFileItem { RelativePath = p, Size = 1 }).ToList();
            string local = Dir("local");
            AppConfig.Initialize(new[] { "--local-dir", local });
            using (var control = new RemoteFileControl())
            {
                var engine = new TransferEngine(new ApiClient("http://127.0.0.1:1"));
                engine.PauseAll();
                control.Attach(new ApiClient("http://127.0.0.1:1"), engine, files);
                Assert.Equal(local, control.LocalDir);
                // Only top-level entries show: "a" stands for every path below it, and "A/f.txt"
                // is folded into it regardless of case.
                Assert.Equal(new[] { "a", "top.md" }, Names(control.RemoteList));

                control.ShowRemote("a");
                // Inside a folder, ".." comes first, then subfolders, then files; the ".." tag's
                // FullPath is the parent, "" at the root.
                Assert.Equal(new[] { "..", "b", "b2", "f.txt" }, Names(control.RemoteList));
                var tags = control.RemoteList.Items.Cast<ListViewItem>().Select(i => (RemoteNodeTag)i.Tag).ToList();
                Assert.Equal("", tags[0].FullPath);

                // Folder a/b yields every file below it, nested ones included, but nothing from
                // a/b2.
                var payload = control.BuildRemotePayload(tags.Where(t => t.FullPath == "a/b"));
                Assert.Equal(new[] { "a/b/c.txt", "a/b/d/e.txt" }, payload.Files.Select(f => f.RelativePath));
                // The local paths keep the dragged folder's own name, b, under LocalDir and drop
                // its parent, a.
                control.Download(payload);
                Assert.Equal(new[] { Path.Combine(local, "b", "c.txt"), Path.Combine(local, "b", "d", "e.txt") },
                    engine.SnapshotJobs().Select(j => j.LocalPath));
            }
        }

        private static string[] Names(ListView list)
        {
            return list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray();
        }
    }
}
