using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuickSupportV3
{
    public sealed class MainForm : Form
    {
        private readonly TextBox _codeBox = new TextBox { Width = 230 };
        private readonly TextBox _idBox = new TextBox { Width = 160 };
        private readonly Label _idNote = new Label { AutoSize = true, ForeColor = Color.DimGray, Margin = new Padding(0, 8, 12, 0) };
        private readonly Button _connectButton = new Button { Text = "連線", Width = 90, Height = 30 };
        private readonly Label _infoLabel = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(8, 6, 0, 0), Text = "尚未連線。請輸入驗證碼後按「連線」。" };
        private readonly RemoteFileControl _files = new RemoteFileControl { Dock = DockStyle.Fill };
        private TransferEngine _engine;

        public MainForm()
        {
            Text = "QuickSupport 檔案傳輸 v" + AppConfig.AppVersion;
            ClientSize = new Size(1180, 760);
            Font = new Font("Microsoft JhengHei UI", 10f);
            StartPosition = FormStartPosition.CenterScreen;

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(6, 6, 6, 0), WrapContents = false };
            top.Controls.Add(new Label { Text = "驗證碼", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            top.Controls.Add(_codeBox);
            top.Controls.Add(new Label { Text = "RustDesk ID", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            top.Controls.Add(_idBox);
            top.Controls.Add(_idNote);
            top.Controls.Add(_connectButton);

            Controls.Add(_files);
            Controls.Add(_infoLabel);
            Controls.Add(top);

            _codeBox.Text = AppConfig.InitialAccessCode;
            _idBox.Text = AppConfig.FormatRustDeskIdDisplay(AppConfig.InitialRustDeskId);
            if (AppConfig.IsRustDeskIdAutoDetected)
                _idNote.Text = "（已自動偵測）";
            else if (AppConfig.IsRustDeskIdFromSaved)
                _idNote.Text = "（上次使用）";

            // Pasted text may hold a nickname, the ID and more; only the code is kept.
            _codeBox.TextChanged += (s, e) =>
            {
                if (AppConfig.TryExtractFormattedCode(_codeBox.Text, out string code) && code != _codeBox.Text)
                {
                    _codeBox.Text = code;
                    _codeBox.SelectionStart = code.Length;
                }
            };
            _idBox.Leave += (s, e) => _idBox.Text = AppConfig.FormatRustDeskIdDisplay(_idBox.Text);
            _connectButton.Click += (s, e) => ConnectAsync();
            Shown += (s, e) =>
            {
                if (AppConfig.AutoConnectOnLaunch && !string.IsNullOrWhiteSpace(_codeBox.Text))
                    ConnectAsync();
            };
        }

        /// <summary>連線流程：健康檢查、伺服器資訊、遠端清單；成功後記住驗證碼與 ID。</summary>
        internal static (ApiClient api, ServerInfo info, List<RemoteFileItem> files) Connect(string code, string rustDeskId, CancellationToken ct)
        {
            var api = new ApiClient(AppConfig.ServerBaseUrl)
            {
                AccessCode = AppConfig.NormalizeCode(code),
                RustDeskId = AppConfig.NormalizeRustDeskId(rustDeskId)
            };
            if (!api.CheckHealth(ct))
                throw new UserFriendlyException("無法連上租用電腦傳輸服務，請檢查網路或稍後再試。", "health_failed");
            var info = api.GetInfo(ct);
            var files = api.ListFiles(ct);
            AppConfig.SaveSession(api.AccessCode, api.RustDeskId);
            return (api, info, files);
        }

        private async void ConnectAsync()
        {
            string code = _codeBox.Text, id = _idBox.Text;
            if (string.IsNullOrWhiteSpace(code))
            {
                LargeMessageBox.Show(this, "請先輸入驗證碼。", "無法連線", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            _connectButton.Enabled = false;
            _infoLabel.Text = "連線中…";
            try
            {
                var result = await Task.Run(() => Connect(code, id, CancellationToken.None));
                _engine?.Shutdown();
                _engine = new TransferEngine(result.api);
                _files.Attach(result.api, _engine, result.files);
                var info = result.info;
                _infoLabel.Text = string.Format("已連線：{0}　可上傳空間：{1}　驗證碼日期：{2}",
                    info.PcLabel, PathSafety.FormatSize(Math.Max(0, info.FreeBytes - info.ReserveBytes)), info.CodeDate);
            }
            catch (Exception ex)
            {
                _infoLabel.Text = "連線失敗。";
                LargeMessageBox.Show(this, ApiClient.ToFriendlyErrorMessage(ex), "連線失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _connectButton.Enabled = true;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_engine != null && _engine.HasActiveTransfers &&
                LargeMessageBox.Show(this, "仍有檔案正在傳輸。關閉後進度會保留，下次可續傳。\n確定要關閉嗎？", "確認關閉",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
            _engine?.Shutdown();
            base.OnFormClosing(e);
        }
    }
}
