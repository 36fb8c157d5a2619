using System;
using System.IO;
using System.Linq;

namespace QuickSupportV3
{
    public static class RustDeskLauncher
    {
        /// <summary>
        /// RustDesk keeps one file per remote PC it has connected to, named by that PC's ID, in
        /// %APPDATA%\RustDesk\config\peers; the newest file is the PC used last.
        /// </summary>
        public static string DetectLatestRemoteId()
        {
            try
            {
                var peers = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "RustDesk", "config", "peers");
                if (!Directory.Exists(peers))
                    return "";
                var latest = new DirectoryInfo(peers).GetFiles("*.toml")
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault();
                return latest == null ? "" : AppConfig.NormalizeRustDeskId(Path.GetFileNameWithoutExtension(latest.Name));
            }
            catch
            {
                return "";
            }
        }
    }
}
