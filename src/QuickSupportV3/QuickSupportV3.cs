/*
 * Collects the client's startup settings and a few shared WinForms helpers. AppConfig.Initialize
 * must run before the other AppConfig properties are read. It chooses the gateway URL from the
 * environment, two files and the command line. It also chooses the access code and RustDesk ID
 * from code files, arguments, a per-user DPAPI-encrypted session file and local detection. The
 * same normalizers serve parsing, saving and display, so each path yields one canonical form.
 * IconFactory builds a 20-pixel image list whose keys KeyForFileName returns, and the small sealed
 * classes carry drag data and node tags for the file views.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace QuickSupportV3
{
    /// <summary>
    /// Static settings store: every property has a private setter, so after Initialize the values
    /// change only through Initialize itself, while the session helpers touch only the file on
    /// disk.
    /// </summary>
    public static class AppConfig
    {
        public const string AppVersion = "3.0";
        /// <summary>
        /// 對外分發給客戶前改為 false。
        /// </summary>
        public const bool IsTestBuild = false;
        /// <summary>
        /// 客戶端預設連的代碼閘道。
        /// </summary>
        public static string DefaultProductionServerUrl
        {
            get { return BuildConfig.DefaultGatewayUrl; }
        }
        /// <summary>
        /// Starts at the build default; Initialize overwrites it only when a candidate parses as an
        /// absolute http or https URL, so a bad source leaves the previous value in place.
        /// </summary>
        public static string ServerBaseUrl { get; private set; } = BuildConfig.DefaultGatewayUrl;
        public static string InitialAccessCode { get; private set; } = "";
        public static string InitialRustDeskId { get; private set; } = "";
        public static string InitialLocalDir { get; private set; } = "";
        /// <summary>
        /// True unless the command line carries --no-auto-connect; nothing else in this class turns
        /// it off.
        /// </summary>
        public static bool AutoConnectOnLaunch { get; private set; } = true;
        /// <summary>
        /// Set when the chosen ID equals the one found by RustDeskLauncher.DetectLatestRemoteId, or
        /// when that detected ID was used because nothing else supplied one.
        /// </summary>
        public static bool IsRustDeskIdAutoDetected { get; private set; }
        /// <summary>
        /// True only when the ID came from the saved session file, not from the command line or
        /// detection.
        /// </summary>
        public static bool IsRustDeskIdFromSaved { get; private set; }
        /// <summary>未設定 null 表示使用 <see cref="RemoteFileControl.LocalDownloadReserveBytes"/> 預設值。</summary>
        public static long? LocalDownloadReserveBytesOverride { get; private set; }

        /// <summary>
        /// Matches 8 digits, then two groups of 4 taken from the digits 2 to 9 and the letters
        /// other than I, L and O. The lookarounds reject a match glued to other letters or digits,
        /// so a 9-digit prefix does not match. IgnoreCase lets lowercase input through; callers
        /// uppercase the result.
        /// </summary>
        private static readonly Regex AccessCodeRegex = new Regex(
            @"(?<![A-Za-z0-9])\d{8}-[23456789ABCDEFGHJKMNPQRSTUVWXYZ]{4}-[23456789ABCDEFGHJKMNPQRSTUVWXYZ]{4}(?![A-Za-z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// 每個使用者一份的資料目錄（會話保存、記錄檔）。
        /// 位於 %LOCALAPPDATA%\QuanoTecQuickSupportV3。
        /// </summary>
        public static string DataDirectory
        {
            get
            {
                // Resolved under the current user's local application data folder, so each Windows
                // account gets its own directory.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "QuanoTecQuickSupportV3");
                // Runs on every read of the property; CreateDirectory does nothing when the folder
                // exists, so callers may write into the path at once.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// 會話保存檔（DPAPI 加密）：每個 Windows 帳號各自一份，不會在同台電腦的其他使用者間共用。
        /// </summary>
        private static string SessionFilePath =>
            Path.Combine(DataDirectory, "session.dat");

        /// <summary>
        /// Fills every Initial* property and the server URL in a fixed order; for the URL the last
        /// valid source wins, for the code an argument beats code.txt and both beat the saved
        /// session. Call once at startup, before anything reads these properties.
        /// </summary>
        public static void Initialize(string[] args)
        {
            // Resets to the default first, so a second call does not keep a URL from an earlier
            // run of this method.
            ServerBaseUrl = DefaultProductionServerUrl;
            var envServer = Environment.GetEnvironmentVariable("QUICKSUPPORT_SERVER");
            if (!string.IsNullOrWhiteSpace(envServer))
                SetServerUrl(envServer);
            // gateway.ini is read before server-override.txt, so a valid URL in the override file
            // replaces the one from gateway.ini, and a --server argument later replaces both.
            TryLoadGatewayFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "gateway.ini"));
            TryLoadGatewayFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server-override.txt"));

            // code.txt：放在 exe 同目錄的驗證碼檔
            var codeFile = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "code.txt");
            // Read errors are swallowed, and an empty file leaves the code unset so later sources
            // can still supply one.
            if (File.Exists(codeFile))
            {
                try
                {
                    var fileCode = File.ReadAllText(codeFile, Encoding.UTF8).Trim();
                    if (!string.IsNullOrWhiteSpace(fileCode))
                        InitialAccessCode = NormalizeCode(fileCode);
                }
                catch { }
            }

            // Options are scanned left to right; a repeated option keeps its last value. A
            // value-taking flag in last position has no value to read, so it is ignored.
            if (args != null)
            {
                for (int i = 0; i < args.Length; i++)
                {
                    // A null entry becomes an empty string so the comparisons below never see
                    // null.
                    var arg = args[i] ?? "";
                    if (string.Equals(arg, "--server", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        // The pre-increment consumes the value slot so the URL is not re-read as
                        // an option on the next pass.
                        SetServerUrl(args[++i]);
                        continue;
                    }
                    if (string.Equals(arg, "--code", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        InitialAccessCode = NormalizeCode(args[++i]);
                        continue;
                    }
                    if (string.Equals(arg, "--rustdesk-id", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        InitialRustDeskId = NormalizeRustDeskId(args[++i]);
                        continue;
                    }
                    if (string.Equals(arg, "--local-dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        InitialLocalDir = args[++i];
                        continue;
                    }
                    if (string.Equals(arg, "--no-auto-connect", StringComparison.OrdinalIgnoreCase))
                    {
                        AutoConnectOnLaunch = false;
                        continue;
                    }
                    if (string.Equals(arg, "--reserve-mb", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    {
                        // Megabytes are converted to bytes, so 512 becomes 536,870,912. A negative
                        // or non-numeric value leaves the override null, and the next line still
                        // skips that value.
                        if (long.TryParse(args[i + 1], out long mb) && mb >= 0)
                            LocalDownloadReserveBytesOverride = mb * 1024 * 1024;
                        i++;
                        continue;
                    }
                    // 向下相容：無旗標參數若為 .qscode / .txt 檔也視為驗證碼檔
                    if (!arg.StartsWith("-") && File.Exists(arg))
                    {
                        // Only .qscode and .txt files count; any other existing file named without
                        // a leading dash is ignored.
                        if (arg.EndsWith(".qscode", StringComparison.OrdinalIgnoreCase) ||
                            arg.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                var fileCode = File.ReadAllText(arg, Encoding.UTF8).Trim();
                                if (!string.IsNullOrWhiteSpace(fileCode))
                                    InitialAccessCode = NormalizeCode(fileCode);
                            }
                            catch { }
                        }
                    }
                }
            }

            // Both lookups run after the arguments so they can only fill gaps; each returns empty
            // strings rather than null when nothing is found.
            var (savedCode, savedRemoteId) = LoadSavedSession();
            var detectedRemoteId = RustDeskLauncher.DetectLatestRemoteId();

            // The saved code is a fallback: it is used only when neither code.txt nor the
            // arguments produced one.
            if (string.IsNullOrEmpty(InitialAccessCode) && !string.IsNullOrEmpty(savedCode))
                InitialAccessCode = savedCode;

            // ID priority is argument, then saved session, then detection; the flags record which
            // source won and whether it agrees with detection.
            if (string.IsNullOrEmpty(InitialRustDeskId))
            {
                if (!string.IsNullOrEmpty(savedRemoteId))
                {
                    InitialRustDeskId = savedRemoteId;
                    IsRustDeskIdFromSaved = true;
                    // The saved ID is still flagged as auto-detected when detection returns the
                    // same value, ignoring case.
                    if (!string.IsNullOrEmpty(detectedRemoteId)
                        && string.Equals(savedRemoteId, detectedRemoteId, StringComparison.OrdinalIgnoreCase))
                        IsRustDeskIdAutoDetected = true;
                }
                else if (!string.IsNullOrEmpty(detectedRemoteId))
                {
                    InitialRustDeskId = detectedRemoteId;
                    IsRustDeskIdAutoDetected = true;
                }
            }
            else if (!string.IsNullOrEmpty(detectedRemoteId)
                     && string.Equals(InitialRustDeskId, detectedRemoteId, StringComparison.OrdinalIgnoreCase))
            {
                // An ID given as an argument keeps its source, but is marked auto-detected when it
                // equals the detected one.
                IsRustDeskIdAutoDetected = true;
            }
        }

        /// <summary>
        /// Uses the first meaningful line only: blank lines and lines starting with # or ; are
        /// skipped, a key=value line with an unrecognised key is skipped, and the scan stops at the
        /// first recognised key or bare line.
        /// </summary>
        private static void TryLoadGatewayFromFile(string path)
        {
            if (!File.Exists(path))
                return;
            try
            {
                foreach (var rawLine in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = rawLine.Trim();
                    // A line starting with # or ; is treated as a comment and never parsed.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#") || line.StartsWith(";"))
                        continue;
                    var eq = line.IndexOf('=');
                    // A line with = at position 1 or later is treated as key=value. Keys compare
                    // case-insensitively, so SERVER=… and url=… are accepted the same as
                    // gateway_url.
                    if (eq > 0)
                    {
                        var key = line.Substring(0, eq).Trim().ToLowerInvariant();
                        var val = line.Substring(eq + 1).Trim();
                        if (key == "gateway_url" || key == "server" || key == "url")
                        {
                            SetServerUrl(val);
                            return;
                        }
                        continue;
                    }
                    // A line with no = is taken as the URL itself.
                    SetServerUrl(line);
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Blank input and anything that is not an absolute http or https URI are ignored, leaving
        /// ServerBaseUrl unchanged.
        /// </summary>
        private static void SetServerUrl(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return;
            // Trailing slashes are removed so callers can append paths that start with /.
            var trimmed = raw.Trim().TrimEnd('/');
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) &&
                (uri.Scheme == "https" || uri.Scheme == "http"))
            {
                ServerBaseUrl = trimmed;
            }
        }

        /// <summary>
        /// 即使複製內容含暱稱、RustDesk ID、服務資訊等其他文字，仍只擷取格式符合
        /// 「8 數字-4 英數-4 英數」的驗證碼。
        /// </summary>
        public static bool TryExtractFormattedCode(string raw, out string code)
        {
            // The out value is empty on every failing path, so callers can read it without
            // checking the result first.
            code = "";
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            // Match returns the first code in the text; any later codes are ignored.
            var m = AccessCodeRegex.Match(raw);
            if (m.Success)
            {
                // Uppercased so that a lowercase copy and the printed form compare equal; for
                // example 12345678-abcd-efgh becomes 12345678-ABCD-EFGH.
                code = m.Value.ToUpperInvariant();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Used on every path that takes in a code: code.txt, arguments, code-file arguments,
        /// saving and loading.
        /// </summary>
        public static string NormalizeCode(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";
            // A well-formed code anywhere in the text wins; otherwise the first non-blank line is
            // uppercased as-is, so free-form codes are still accepted.
            if (TryExtractFormattedCode(raw, out string extracted))
                return extracted;
            // Carriage returns are dropped before splitting, so Windows and Unix line endings
            // behave the same.
            var lines = raw.Replace("\r", "").Split('\n');
            foreach (var line in lines)
            {
                var t = line.Trim();
                if (!string.IsNullOrEmpty(t))
                    return t.ToUpperInvariant();
            }
            return "";
        }

        /// <summary>
        /// Removes every whitespace character, not only the ends, so 123 456 789 becomes 123456789
        /// and the grouped display form round-trips back to the stored form.
        /// </summary>
        public static string NormalizeRustDeskId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return "";
            var sb = new StringBuilder();
            var t = raw.Trim();
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (!char.IsWhiteSpace(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 在畫面上顯示 RustDesk ID 時，純數字且長度 6–15 才用「每 3 碼空一格」分組；
        /// 否則原樣顯示（尊重自訂 ID）。複製時使用 <see cref="NormalizeRustDeskId"/>。
        /// </summary>
        public static string FormatRustDeskIdDisplay(string raw)
        {
            // Normalizes first, so input that is already grouped is regrouped from scratch rather
            // than spaced twice.
            var n = NormalizeRustDeskId(raw);
            if (string.IsNullOrEmpty(n))
                return "";
            // Grouping applies only to 6 to 15 ASCII digits; a shorter, longer or non-digit ID is
            // returned unspaced.
            bool digitsOnly = n.Length >= 6 && n.Length <= 15;
            if (digitsOnly)
            {
                foreach (char c in n)
                {
                    if (c < '0' || c > '9')
                    {
                        digitsOnly = false;
                        break;
                    }
                }
            }
            if (!digitsOnly)
                return n;
            var sb = new StringBuilder();
            for (int i = 0; i < n.Length; i++)
            {
                // A space goes before every index that is a multiple of 3, counted from the left,
                // so 1234567 becomes 123 456 7.
                if (i > 0 && i % 3 == 0)
                    sb.Append(' ');
                sb.Append(n[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Stores the normalized code and ID as two lines, encrypted with DPAPI for the current
        /// user. Any failure is swallowed, so a failed save shows up only as nothing being restored
        /// next launch.
        /// </summary>
        public static void SaveSession(string code, string rustDeskId)
        {
            try
            {
                var normalizedCode = NormalizeCode(code ?? "");
                var normalizedId = NormalizeRustDeskId(rustDeskId ?? "");
                // With nothing to store, the existing file is deleted, so a stale session is not
                // restored next time.
                if (string.IsNullOrEmpty(normalizedCode) && string.IsNullOrEmpty(normalizedId))
                {
                    ClearSavedSession();
                    return;
                }
                var payload = (normalizedCode ?? "") + "\n" + (normalizedId ?? "");
                // No extra entropy is passed, so any process running as the same Windows user can
                // decrypt the file, and other accounts cannot.
                var bytes = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(payload),
                    null,
                    DataProtectionScope.CurrentUser);
                File.WriteAllBytes(SessionFilePath, bytes);
            }
            catch { }
        }

        /// <summary>
        /// Returns two empty strings when the file is missing or cannot be read, decrypted or
        /// decoded, so callers test for empty strings rather than catching errors.
        /// </summary>
        public static (string code, string rustDeskId) LoadSavedSession()
        {
            try
            {
                if (!File.Exists(SessionFilePath))
                    return ("", "");
                var enc = File.ReadAllBytes(SessionFilePath);
                var dec = ProtectedData.Unprotect(
                    enc,
                    null,
                    DataProtectionScope.CurrentUser);
                var payload = Encoding.UTF8.GetString(dec).Replace("\r", "").Split('\n');
                // Both fields are normalized again on load, so a file written by any path still
                // yields canonical values.
                var code = payload.Length > 0 ? NormalizeCode(payload[0]) : "";
                var id = payload.Length > 1 ? NormalizeRustDeskId(payload[1]) : "";
                return (code, id);
            }
            catch
            {
                return ("", "");
            }
        }

        /// <summary>
        /// Errors such as a locked file are ignored, so the file may still exist after this
        /// returns.
        /// </summary>
        public static void ClearSavedSession()
        {
            try
            {
                if (File.Exists(SessionFilePath))
                    File.Delete(SessionFilePath);
            }
            catch { }
        }
    }

    /// <summary>
    /// Draws the file-view icons in code as 20×20 bitmaps, so no image resources are needed.
    /// </summary>
    public static class IconFactory
    {
        /// <summary>
        /// The keys here must match the strings returned by KeyForFileName; folder, up and drive
        /// are never returned by it and must be chosen by the caller.
        /// </summary>
        public static ImageList CreateFileIcons()
        {
            return new ImageList
            {
                ImageSize = new Size(20, 20),
                ColorDepth = ColorDepth.Depth32Bit,
                Images =
                {
                    { "folder", DrawFolder(Color.FromArgb(245, 180, 50), Color.FromArgb(217, 145, 22)) },
                    { "up", DrawUpArrow() },
                    { "drive", DrawDrive() },
                    { "video", DrawFileDoc(Color.FromArgb(124, 58, 237), "▶") },
                    { "image", DrawFileDoc(Color.FromArgb(16, 185, 129), "■") },
                    { "archive", DrawFileDoc(Color.FromArgb(234, 88, 12), "Z") },
                    { "doc", DrawFileDoc(Color.FromArgb(37, 99, 235), "≡") },
                    { "file", DrawFileDoc(Color.FromArgb(100, 116, 139), "") }
                }
            };
        }

        /// <summary>
        /// Chooses an icon key by extension alone, ignoring case. Only the last extension counts,
        /// so a .tar.gz file maps through .gz to archive, and a name with no extension maps to
        /// file.
        /// </summary>
        public static string KeyForFileName(string fileName)
        {
            var ext = (Path.GetExtension(fileName) ?? "").ToLowerInvariant();
            switch (ext)
            {
                case ".mp4":
                case ".mov":
                case ".mkv":
                case ".mxf":
                case ".avi":
                case ".wmv":
                case ".webm":
                case ".prores":
                    return "video";
                case ".png":
                case ".psd":
                case ".jpg":
                case ".bmp":
                case ".tif":
                case ".exr":
                case ".webp":
                case ".jpeg":
                case ".tiff":
                    return "image";
                case ".tar":
                case ".zip":
                case ".rar":
                case ".7z":
                case ".gz":
                    return "archive";
                case ".pdf":
                case ".txt":
                case ".doc":
                case ".xls":
                case ".csv":
                case ".docx":
                case ".xlsx":
                case ".json":
                case ".md":
                    return "doc";
                default:
                    return "file";
            }
        }

        /// <summary>
        /// The tab strip and the body overlap by one pixel row so they read as one shape; only the
        /// body gets the outline.
        /// </summary>
        private static Bitmap DrawFolder(Color fill, Color border)
        {
            var bmp = new Bitmap(20, 20);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(fill))
                using (var pen = new Pen(border, 1.2f))
                {
                    g.FillRectangle(brush, 2, 4, 7, 3);
                    g.FillRectangle(brush, 2, 6, 16, 11);
                    g.DrawRectangle(pen, 2, 6, 16, 11);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Draws an arrow pointing up, made of three round-capped strokes that meet at (10, 5).
        /// </summary>
        private static Bitmap DrawUpArrow()
        {
            var bmp = new Bitmap(20, 20);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var pen = new Pen(Color.FromArgb(71, 85, 105), 2f))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(pen, 10, 15, 10, 5);
                    g.DrawLine(pen, 5, 10, 10, 5);
                    g.DrawLine(pen, 15, 10, 10, 5);
                }
            }
            return bmp;
        }

        private static Bitmap DrawDrive()
        {
            var bmp = new Bitmap(20, 20);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var brush = new SolidBrush(Color.FromArgb(226, 232, 240)))
                using (var pen = new Pen(Color.FromArgb(71, 85, 105), 1.3f))
                using (var led = new SolidBrush(Color.FromArgb(16, 185, 129)))
                {
                    g.FillRectangle(brush, 2, 6, 16, 9);
                    g.DrawRectangle(pen, 2, 6, 16, 9);
                    g.FillEllipse(led, 13, 9, 3, 3);
                }
            }
            return bmp;
        }

        /// <summary>
        /// Draws a white page with an accent outline and a 4-pixel header band. The glyph only
        /// picks the inner mark, and an empty glyph leaves the page plain.
        /// </summary>
        private static Bitmap DrawFileDoc(Color accent, string glyph)
        {
            var bmp = new Bitmap(20, 20);
            using (var g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var pageBrush = new SolidBrush(Color.White))
                using (var pen = new Pen(accent, 1.3f))
                {
                    g.FillRectangle(pageBrush, 4, 2, 12, 16);
                    g.DrawRectangle(pen, 4, 2, 12, 16);
                }
                using (var headerBrush = new SolidBrush(accent))
                {
                    g.FillRectangle(headerBrush, 4, 2, 12, 4);
                }
                if (!string.IsNullOrEmpty(glyph))
                {
                    using (var pen = new Pen(accent, 1.4f))
                    using (var glyphBrush = new SolidBrush(accent))
                    {
                        // The glyph is compared as an exact string and never drawn as text. The
                        // triangle and square strings get shapes, and any other non-empty string,
                        // including Z and ≡, gets three lines.
                        if (glyph == "▶")
                        {
                            g.FillPolygon(glyphBrush, new[]
                            {
                                new Point(8, 8),
                                new Point(8, 15),
                                new Point(14, 11)
                            });
                        }
                        else if (glyph == "■")
                        {
                            g.FillRectangle(glyphBrush, 7, 8, 6, 6);
                        }
                        else
                        {
                            // Lines fall at y = 8, 11 and 14: the loop stops once y reaches 17.
                            for (int y = 8; y <= 14; y += 3)
                                g.DrawLine(pen, 7, y, 13, y);
                        }
                    }
                }
            }
            return bmp;
        }
    }

    /// <summary>
    /// Stands in for MessageBox with a larger font and a scrollable read-only text area, returning
    /// the DialogResult of the clicked button.
    /// </summary>
    internal static class LargeMessageBox
    {
        /// <summary>
        /// YesNo and OKCancel give two buttons; every other buttons value, such as YesNoCancel,
        /// falls back to a single OK button. The icon argument is accepted to match the MessageBox
        /// signature.
        /// </summary>
        public static DialogResult Show(
            IWin32Window owner,
            string text,
            string title,
            MessageBoxButtons buttons = MessageBoxButtons.OK,
            MessageBoxIcon icon = MessageBoxIcon.None)
        {
            using (var form = new Form
            {
                Text = title,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new Size(660, 340),
                Font = new Font("Microsoft JhengHei UI", 12f)
            })
            {
                var textBox = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = SystemColors.Control,
                    Text = text,
                    Dock = DockStyle.Fill,
                    ScrollBars = ScrollBars.Vertical,
                    TabStop = false
                };
                var panel = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 58,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(10)
                };
                // The panel lays out right to left, so the first button added sits at the far
                // right, and No or Cancel ends up right of Yes or OK.
                Action<string, DialogResult> addButton = (label, result) =>
                {
                    var b = new Button { Text = label, Width = 110, Height = 36, DialogResult = result };
                    panel.Controls.Add(b);
                    // No or Cancel becomes the Escape button and Yes or OK becomes the Enter
                    // button, so the keyboard works as in a standard message box.
                    if (result == DialogResult.Cancel || result == DialogResult.No)
                        form.CancelButton = b;
                    if (result == DialogResult.OK || result == DialogResult.Yes)
                        form.AcceptButton = b;
                };
                if (buttons == MessageBoxButtons.YesNo)
                {
                    addButton("否", DialogResult.No);
                    addButton("是", DialogResult.Yes);
                }
                else if (buttons == MessageBoxButtons.OKCancel)
                {
                    addButton("取消", DialogResult.Cancel);
                    addButton("確定", DialogResult.OK);
                }
                else
                {
                    addButton("確定", DialogResult.OK);
                }
                form.Padding = new Padding(18);
                // The Fill text box is added before the bottom panel, so the panel claims its
                // strip first and the text takes the rest of the window.
                form.Controls.Add(textBox);
                form.Controls.Add(panel);
                // Closing with the title-bar button returns Cancel even when only OK is shown, so
                // callers should not assume OK.
                return form.ShowDialog(owner);
            }
        }
    }

    /// <summary>
    /// Double buffering cuts flicker when many rows are repainted, such as during large folder
    /// refreshes.
    /// </summary>
    internal sealed class DoubleBufferedListView : ListView
    {
        public DoubleBufferedListView()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
    }

    /// <summary>
    /// Carries local paths through a drag operation; the list is stored as given.
    /// </summary>
    internal sealed class LocalDragPayload
    {
        public List<string> Paths { get; }
        public LocalDragPayload(List<string> paths) { Paths = paths; }
    }

    /// <summary>
    /// Carries remote items through a drag, plus the prefix to strip from each path to get paths
    /// relative to the folder being shown.
    /// </summary>
    internal sealed class RemoteDragPayload
    {
        public List<RemoteFileItem> Files { get; }
        /// <summary>與 RemoteFileControl.RemoteTreePath 相同前綴；遞迴清單用來算出相對路徑。</summary>
        public string StripPrefix { get; }
        public RemoteDragPayload(List<RemoteFileItem> files, string stripPrefix)
        {
            Files = files;
            // Null is stored as empty, so users of the prefix never need a null check.
            StripPrefix = stripPrefix ?? "";
        }
    }

    /// <summary>
    /// Attached to remote list or tree entries: FullPath locates the entry, IsParent marks the
    /// go-up row, and FileItem holds the listing data for that entry.
    /// </summary>
    internal sealed class RemoteNodeTag
    {
        public string FullPath { get; set; } = "";
        public bool IsParent { get; set; }
        public bool IsFolder { get; set; }
        public RemoteFileItem FileItem { get; set; }
    }

    /// <summary>
    /// The local counterpart: IsDriveList marks entries shown at the drive level, and IsDirectory
    /// separates folders from files.
    /// </summary>
    internal sealed class LocalNodeTag
    {
        public string FullPath { get; set; } = "";
        public bool IsParent { get; set; }
        public bool IsDriveList { get; set; }
        public bool IsDirectory { get; set; }
    }
}
