using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuickSupportV3
{
    /// <summary>本機窗格、租用電腦窗格與傳輸清單；拖放即上傳或下載。</summary>
    public sealed class RemoteFileControl : UserControl
    {
        /// <summary>下載時本機磁碟至少保留的空間（--reserve-mb 可覆蓋）。</summary>
        public const long LocalDownloadReserveBytes = 1L * 1024 * 1024 * 1024;

        private readonly ImageList _icons = IconFactory.CreateFileIcons();
        internal readonly DoubleBufferedListView LocalList = NewList();
        internal readonly DoubleBufferedListView RemoteList = NewList();
        internal readonly DoubleBufferedListView TransferList = NewList();
        private readonly Label _localPathLabel = new Label { Dock = DockStyle.Top, Height = 24, AutoEllipsis = true };
        private readonly Label _remotePathLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Dictionary<string, ListViewItem> _rows = new Dictionary<string, ListViewItem>();
        private List<RemoteFileItem> _remoteFiles = new List<RemoteFileItem>();
        private ApiClient _api;
        private TransferEngine _engine;

        /// <summary>目前顯示的遠端資料夾（"" 為根目錄）。</summary>
        public string RemoteTreePath { get; private set; } = "";

        /// <summary>本機窗格目前的資料夾；null 表示磁碟清單。</summary>
        internal string LocalDir { get; private set; }

        public RemoteFileControl()
        {
            foreach (var list in new[] { LocalList, RemoteList })
            {
                list.SmallImageList = _icons;
                list.Columns.Add("名稱", 220);
                list.Columns.Add("大小", 90, HorizontalAlignment.Right);
                list.Columns.Add("修改時間", 140);
                list.AllowDrop = true;
            }
            foreach (var col in new[] { "檔案", "方向", "狀態", "進度", "速度", "剩餘時間" })
                TransferList.Columns.Add(col, col == "狀態" ? 360 : col == "檔案" ? 220 : 100);

            var remoteHeader = new Panel { Dock = DockStyle.Top, Height = 28 };
            var refresh = new Button { Text = "重新整理", Dock = DockStyle.Right, Width = 90 };
            refresh.Click += (s, e) => RefreshRemote();
            remoteHeader.Controls.Add(_remotePathLabel);
            remoteHeader.Controls.Add(refresh);

            var panes = new SplitContainer { Dock = DockStyle.Fill };
            panes.Panel1.Controls.Add(LocalList);
            panes.Panel1.Controls.Add(_localPathLabel);
            panes.Panel1.Controls.Add(new Label { Text = "本機電腦（拖曳到右側上傳）", Dock = DockStyle.Top, Height = 24, Font = new Font(Font, FontStyle.Bold) });
            panes.Panel2.Controls.Add(RemoteList);
            panes.Panel2.Controls.Add(remoteHeader);
            panes.Panel2.Controls.Add(new Label { Text = "租用電腦（拖曳到左側下載）", Dock = DockStyle.Top, Height = 24, Font = new Font(Font, FontStyle.Bold) });

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38 };
            AddButton(buttons, "全部暫停", () => _engine?.PauseAll());
            AddButton(buttons, "全部繼續", () => _engine?.ResumeAll());
            AddButton(buttons, "重試失敗", () => _engine?.RetryFailed());
            AddButton(buttons, "暫停／繼續", () => ForSelectedJobs(id => _engine.PauseOrResumeJob(id)));
            AddButton(buttons, "移除", () => ForSelectedJobs(id => _engine.RemoveJob(id)));
            AddButton(buttons, "清除已完成", () => _engine?.ClearCompleted());
            var transfers = new Panel { Dock = DockStyle.Bottom, Height = 230 };
            transfers.Controls.Add(TransferList);
            transfers.Controls.Add(buttons);

            Controls.Add(panes);
            Controls.Add(transfers);

            LocalList.DoubleClick += (s, e) => OpenLocal(SelectedTags<LocalNodeTag>(LocalList).FirstOrDefault());
            RemoteList.DoubleClick += (s, e) => OpenRemote(SelectedTags<RemoteNodeTag>(RemoteList).FirstOrDefault());
            LocalList.ItemDrag += (s, e) =>
            {
                var paths = SelectedTags<LocalNodeTag>(LocalList).Where(t => !t.IsParent && LocalDir != null).Select(t => t.FullPath).ToList();
                if (paths.Count > 0) LocalList.DoDragDrop(new LocalDragPayload(paths), DragDropEffects.Copy);
            };
            RemoteList.ItemDrag += (s, e) =>
            {
                var payload = BuildRemotePayload(SelectedTags<RemoteNodeTag>(RemoteList));
                if (payload.Files.Count > 0) RemoteList.DoDragDrop(payload, DragDropEffects.Copy);
            };
            RemoteList.DragEnter += (s, e) => e.Effect = _engine != null && (e.Data.GetDataPresent(typeof(LocalDragPayload)) || e.Data.GetDataPresent(DataFormats.FileDrop)) ? DragDropEffects.Copy : DragDropEffects.None;
            LocalList.DragEnter += (s, e) => e.Effect = _engine != null && LocalDir != null && e.Data.GetDataPresent(typeof(RemoteDragPayload)) ? DragDropEffects.Copy : DragDropEffects.None;
            RemoteList.DragDrop += (s, e) =>
            {
                var paths = (e.Data.GetData(typeof(LocalDragPayload)) as LocalDragPayload)?.Paths ?? (e.Data.GetData(DataFormats.FileDrop) as string[])?.ToList();
                if (paths != null) Upload(paths);
            };
            LocalList.DragDrop += (s, e) =>
            {
                if (e.Data.GetData(typeof(RemoteDragPayload)) is RemoteDragPayload payload) Download(payload);
            };

            ShowLocal(Directory.Exists(AppConfig.InitialLocalDir) ? AppConfig.InitialLocalDir : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        }

        public void Attach(ApiClient api, TransferEngine engine, List<RemoteFileItem> files)
        {
            _api = api;
            _engine = engine;
            engine.QueueChanged += () => OnUi(RebuildTransfers);
            engine.JobUpdated += job => OnUi(() => UpdateRow(job));
            engine.JobCompleted += job => OnUi(() =>
            {
                if (job.Direction == TransferDirection.Upload) RefreshRemote();
                else if (LocalDir != null) ShowLocal(LocalDir);
            });
            engine.AuthExpired += message => OnUi(() => LargeMessageBox.Show(FindForm(),
                message + "\n\n所有傳輸已暫停，進度已保留。請向客服取得新的驗證碼後重新連線。", "驗證碼已失效", MessageBoxButtons.OK, MessageBoxIcon.Warning));
            engine.PermanentErrorAlert += (name, message) => OnUi(() => LargeMessageBox.Show(FindForm(),
                "「" + name + "」傳輸失敗：\n" + message, "傳輸失敗", MessageBoxButtons.OK, MessageBoxIcon.Error));
            RemoteTreePath = "";
            SetRemoteFiles(files);
            RebuildTransfers();
        }

        internal void Upload(List<string> paths)
        {
            _engine.EnqueueUploads(paths, RemoteTreePath, out List<string> warnings);
            ShowWarnings(warnings);
        }

        internal void Download(RemoteDragPayload payload)
        {
            _engine.EnqueueDownloads(payload.Files, payload.StripPrefix, LocalDir, out List<string> warnings);
            ShowWarnings(warnings);
        }

        /// <summary>選取的檔案，加上選取的資料夾底下所有檔案；相對路徑從目前遠端資料夾算起。</summary>
        internal RemoteDragPayload BuildRemotePayload(IEnumerable<RemoteNodeTag> tags)
        {
            var files = new List<RemoteFileItem>();
            foreach (var tag in tags.Where(t => !t.IsParent))
            {
                if (tag.IsFolder)
                    files.AddRange(_remoteFiles.Where(f => f.RelativePath.StartsWith(tag.FullPath + "/", StringComparison.OrdinalIgnoreCase)));
                else if (tag.FileItem != null)
                    files.Add(tag.FileItem);
            }
            return new RemoteDragPayload(files, RemoteTreePath);
        }

        internal void SetRemoteFiles(List<RemoteFileItem> files)
        {
            _remoteFiles = files ?? new List<RemoteFileItem>();
            ShowRemote(RemoteTreePath);
        }

        /// <summary>伺服器只給檔案路徑；資料夾由路徑的下一段推得。</summary>
        internal void ShowRemote(string folder)
        {
            RemoteTreePath = PathSafety.NormalizeRelativePath(folder);
            string prefix = RemoteTreePath.Length == 0 ? "" : RemoteTreePath + "/";
            var folders = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<ListViewItem>();
            if (RemoteTreePath.Length > 0)
            {
                int cut = RemoteTreePath.LastIndexOf('/');
                items.Add(Row("..", "up", "", "", new RemoteNodeTag { IsParent = true, IsFolder = true, FullPath = cut < 0 ? "" : RemoteTreePath.Substring(0, cut) }));
            }
            var fileRows = new List<ListViewItem>();
            foreach (var f in _remoteFiles.Where(f => f.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase))
            {
                string rest = f.RelativePath.Substring(prefix.Length);
                int slash = rest.IndexOf('/');
                if (slash >= 0)
                    folders[rest.Substring(0, slash)] = prefix + rest.Substring(0, slash);
                else
                    fileRows.Add(Row(rest, IconFactory.KeyForFileName(rest), PathSafety.FormatSize(f.Size), f.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                        new RemoteNodeTag { FullPath = f.RelativePath, FileItem = f }));
            }
            items.AddRange(folders.Select(kv => Row(kv.Key, "folder", "", "", new RemoteNodeTag { FullPath = kv.Value, IsFolder = true })));
            items.AddRange(fileRows);
            Fill(RemoteList, items);
            _remotePathLabel.Text = "位置：/" + RemoteTreePath;
        }

        internal void ShowLocal(string dir)
        {
            var items = new List<ListViewItem>();
            try
            {
                if (dir == null)
                {
                    foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
                        items.Add(Row(d.Name, "drive", PathSafety.FormatSize(d.AvailableFreeSpace) + " 可用", "", new LocalNodeTag { FullPath = d.RootDirectory.FullName, IsDirectory = true }));
                }
                else
                {
                    var info = new DirectoryInfo(dir);
                    items.Add(Row("..", "up", "", "", info.Parent == null
                        ? new LocalNodeTag { IsParent = true, IsDriveList = true }
                        : new LocalNodeTag { IsParent = true, IsDirectory = true, FullPath = info.Parent.FullName }));
                    foreach (var sub in info.GetDirectories().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                        items.Add(Row(sub.Name, "folder", "", sub.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), new LocalNodeTag { FullPath = sub.FullName, IsDirectory = true }));
                    foreach (var file in info.GetFiles().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                        items.Add(Row(file.Name, IconFactory.KeyForFileName(file.Name), PathSafety.FormatSize(file.Length), file.LastWriteTime.ToString("yyyy-MM-dd HH:mm"), new LocalNodeTag { FullPath = file.FullName }));
                }
            }
            catch (Exception ex)
            {
                LargeMessageBox.Show(FindForm(), "無法開啟資料夾：" + ex.Message, "本機資料夾", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            LocalDir = dir;
            Fill(LocalList, items);
            _localPathLabel.Text = dir ?? "本機磁碟";
        }

        private void OpenLocal(LocalNodeTag tag)
        {
            if (tag == null) return;
            if (tag.IsDriveList) ShowLocal(null);
            else if (tag.IsDirectory) ShowLocal(tag.FullPath);
        }

        private void OpenRemote(RemoteNodeTag tag)
        {
            if (tag != null && tag.IsFolder) ShowRemote(tag.FullPath);
        }

        private async void RefreshRemote()
        {
            var api = _api;
            if (api == null) return;
            try
            {
                SetRemoteFiles(await Task.Run(() => api.ListFiles(CancellationToken.None)));
            }
            catch (Exception ex)
            {
                LargeMessageBox.Show(FindForm(), ApiClient.ToFriendlyErrorMessage(ex), "無法取得遠端清單", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void RebuildTransfers()
        {
            _rows.Clear();
            TransferList.BeginUpdate();
            TransferList.Items.Clear();
            foreach (var job in _engine.SnapshotJobs())
            {
                var row = new ListViewItem(new string[6]) { Tag = job.JobId };
                _rows[job.JobId] = row;
                TransferList.Items.Add(row);
                UpdateRow(job);
            }
            TransferList.EndUpdate();
        }

        private void UpdateRow(TransferJob job)
        {
            if (!_rows.TryGetValue(job.JobId, out ListViewItem row)) return;
            double percent = job.TotalBytes > 0 ? 100.0 * job.TransferredBytes / job.TotalBytes : (job.Status == TransferStatus.Completed ? 100 : 0);
            row.SubItems[0].Text = job.DisplayName;
            row.SubItems[1].Text = job.Direction == TransferDirection.Upload ? "上傳" : "下載";
            row.SubItems[2].Text = job.StatusText;
            row.SubItems[3].Text = percent.ToString("0.0") + "%";
            row.SubItems[4].Text = job.SpeedBytesPerSec > 0 ? PathSafety.FormatSize((long)job.SpeedBytesPerSec) + "/s" : "";
            row.SubItems[5].Text = job.EstimatedRemaining.HasValue ? job.EstimatedRemaining.Value.ToString(@"hh\:mm\:ss") : "";
        }

        private void ForSelectedJobs(Action<string> action)
        {
            if (_engine == null) return;
            foreach (var id in TransferList.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList())
                action(id);
        }

        private void ShowWarnings(List<string> warnings)
        {
            if (warnings.Count > 0)
                LargeMessageBox.Show(FindForm(), string.Join("\n", warnings), "部分項目未加入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        private void OnUi(Action action)
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
        }

        private static DoubleBufferedListView NewList()
        {
            return new DoubleBufferedListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
        }

        private static void AddButton(FlowLayoutPanel panel, string text, Action action)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 30 };
            b.Click += (s, e) => action();
            panel.Controls.Add(b);
        }

        private static ListViewItem Row(string name, string icon, string size, string modified, object tag)
        {
            return new ListViewItem(new[] { name, size, modified }) { ImageKey = icon, Tag = tag };
        }

        private static IEnumerable<T> SelectedTags<T>(ListView list) where T : class
        {
            return list.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag as T).Where(t => t != null);
        }

        private static void Fill(ListView list, List<ListViewItem> items)
        {
            list.BeginUpdate();
            list.Items.Clear();
            list.Items.AddRange(items.ToArray());
            list.EndUpdate();
        }
    }
}
