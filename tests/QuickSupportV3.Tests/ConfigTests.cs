/*
 * Checks how AppConfig reads its start-up sources and session data, and how PathSafety judges
 * paths and free space. It uses files written beside the test binary or under TestBase's temp
 * folder. Each step calls AppConfig.Initialize again, so a result depends only on the arguments,
 * environment and files present at that call. The tests run one at a time, so these process-wide
 * settings don't clash. Refusals are checked through UserFriendlyException and its ErrorCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace QuickSupportV3.Tests
{
    public class ConfigTests : TestBase
    {
        [Fact]
        public void ServerSourcesApplyInOrderAndAnInvalidUrlKeepsTheOneBefore()
        {
            // Both files sit in the application's base directory, where Initialize picks them up,
            // so the finally block deletes them to keep later tests from seeing them.
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway.ini");
            string over = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-override.txt");
            try
            {
                Environment.SetEnvironmentVariable("QUICKSUPPORT_SERVER", "http://env.test/");
                AppConfig.Initialize(new string[0]);
                Assert.Equal("http://env.test", AppConfig.ServerBaseUrl);

                // The comment line and the unrelated port key are skipped, and spaces around '='
                // are allowed.
                File.WriteAllText(ini, "# gateway\nport=1\ngateway_url = https://ini.test\n");
                AppConfig.Initialize(new string[0]);
                Assert.Equal("https://ini.test", AppConfig.ServerBaseUrl);

                // Only the override file's first line counts: the ftp URL is rejected and the http
                // line after it is never tried, so the ini value stays.
                File.WriteAllText(over, "ftp://bad.test\nhttp://never.test\n");
                AppConfig.Initialize(new string[0]);
                Assert.Equal("https://ini.test", AppConfig.ServerBaseUrl);

                File.WriteAllText(over, "http://override.test");
                // An invalid --server value is ignored rather than failing, so the override file's
                // value holds.
                AppConfig.Initialize(new[] { "--server", "not a url" });
                Assert.Equal("http://override.test", AppConfig.ServerBaseUrl);

                AppConfig.Initialize(new[] { "--server", "http://arg.test" });
                Assert.Equal("http://arg.test", AppConfig.ServerBaseUrl);
            }
            finally
            {
                Environment.SetEnvironmentVariable("QUICKSUPPORT_SERVER", null);
                File.Delete(ini);
                File.Delete(over);
            }
        }

        [Fact]
        public void CodeIsCutOutOfPastedTextAndFromACodeFile()
        {
            // The code is cut out of surrounding text and punctuation and uppercased, in the shape
            // of eight digits, four characters and four characters.
            Assert.True(AppConfig.TryExtractFormattedCode("王小明 ID 123 456 789\n碼：12345678-ab2c-xyz9，謝謝", out string code));
            Assert.Equal("12345678-AB2C-XYZ9", code);
            // A letter glued before the digits stops the match, and a 1 in the middle group is
            // refused while a 2 is accepted.
            Assert.False(AppConfig.TryExtractFormattedCode("x12345678-AB2C-XYZ9", out _));
            Assert.False(AppConfig.TryExtractFormattedCode("12345678-AB1C-XYZ9", out _));

            string file = Path.Combine(Dir("codes"), "客戶.qscode");
            File.WriteAllText(file, "請貼上：87654321-WXYZ-2345");
            // A first argument naming a .qscode file is read for its code; the --rustdesk-id value
            // loses its outer spaces and displays as three groups of three digits.
            AppConfig.Initialize(new[] { file, "--rustdesk-id", " 123 456 789 " });
            Assert.Equal("87654321-WXYZ-2345", AppConfig.InitialAccessCode);
            Assert.Equal("123 456 789", AppConfig.FormatRustDeskIdDisplay(AppConfig.InitialRustDeskId));
        }

        [Fact]
        public void SavedSessionIsReadBackAndTheLatestRustDeskPeerIsDetected()
        {
            // SaveSession pulls the code out of free text and stores the id without spaces; after
            // ClearSavedSession both parts come back as empty strings.
            AppConfig.SaveSession("code 12345678-ABCD-EFGH", "987 654 321");
            Assert.Equal(("12345678-ABCD-EFGH", "987654321"), AppConfig.LoadSavedSession());
            AppConfig.ClearSavedSession();
            Assert.Equal(("", ""), AppConfig.LoadSavedSession());

            // With no peers folder under the redirected XDG_CONFIG_HOME the result is empty.
            // Otherwise the most recently written .toml wins and its name without the extension is
            // the id, so the file backdated by a day loses.
            Assert.Equal("", RustDeskLauncher.DetectLatestRemoteId());
            string peers = Dir(Path.Combine("config", "RustDesk", "config", "peers"));
            File.WriteAllText(Path.Combine(peers, "111222333.toml"), "");
            File.SetLastWriteTimeUtc(Path.Combine(peers, "111222333.toml"), DateTime.UtcNow.AddDays(-1));
            File.WriteAllText(Path.Combine(peers, "444555666.toml"), "");
            Assert.Equal("444555666", RustDeskLauncher.DetectLatestRemoteId());
        }

        [Fact]
        public void PathsThatClimbOutOrBreakWindowsNamesAreRefused()
        {
            // Backslashes become slashes and "." segments drop out; "..", an empty path, '?', a
            // reserved device name such as CON, and a trailing dot are all refused.
            Assert.True(PathSafety.ValidateRelativePath("a\\b/./c.txt", out _));
            Assert.Equal("a/b/c.txt", PathSafety.NormalizeRelativePath("a\\b/./c.txt"));
            foreach (var bad in new[] { "a/../b", "", "a/b?.txt", "a/CON.txt", "a/b." })
                Assert.False(PathSafety.ValidateRelativePath(bad, out _), bad);

            string target = Dir("down");
            // A path leaving the target throws, while a good one is joined with the local
            // separator under the target.
            Assert.Throws<UserFriendlyException>(() => PathSafety.SafeCombineLocal(target, "../escape.txt"));
            Assert.Equal(Path.Combine(target, "a", "b.txt"), PathSafety.SafeCombineLocal(target, "a/b.txt"));
            // Each segment is percent-encoded as UTF-8, with space as %20 and # as %23, while the
            // slashes between segments stay.
            Assert.Equal("%E8%B3%87%E6%96%99/a%20b%23.txt", PathSafety.EncodePathForUrl("資料\\a b#.txt"));

            // Port 1 on loopback answers nothing and PauseAll holds the queue, so only queuing is
            // tested; the return value counts jobs queued, skipping the climbing path with one
            // warning.
            var engine = new TransferEngine(new ApiClient("http://127.0.0.1:1"));
            engine.PauseAll();
            var items = new List<RemoteFileItem> { new RemoteFileItem { RelativePath = "../evil.txt" }, new RemoteFileItem { RelativePath = "ok/fine.txt" } };
            Assert.Equal(1, engine.EnqueueDownloads(items, "", target, out List<string> warnings));
            Assert.Single(warnings);
        }

        [Fact]
        public void DownloadNeedsFreeSpaceAboveTheReserve()
        {
            string target = Path.Combine(Dir("down"), "f.bin");
            // With a zero reserve, 1 KiB fits, while half of long.MaxValue exceeds any disk and
            // gives local_disk_full; a reserve of a billion MB then makes even 1 KiB fail.
            AppConfig.Initialize(new[] { "--reserve-mb", "0" });
            PathSafety.CheckLocalDownloadDestination(target, 1024, 0);
            var ex = Assert.Throws<UserFriendlyException>(() => PathSafety.CheckLocalDownloadDestination(target, long.MaxValue / 2, 0));
            Assert.Equal("local_disk_full", ex.ErrorCode);
            AppConfig.Initialize(new[] { "--reserve-mb", "1000000000" });
            Assert.Throws<UserFriendlyException>(() => PathSafety.CheckLocalDownloadDestination(target, 1024, 0));
        }
    }
}
