using System;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.Json;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace VisitRecordApp
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
#if NETCOREAPP3_0_OR_GREATER
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
            Application.Run(new MainForm());
        }
    }

    // 前回終了時のウィンドウ位置・サイズを保存する設定オブジェクト
    public class WindowStateConfig
    {
        public int Left { get; set; } = -1;
        public int Top { get; set; } = -1;
        public int Width { get; set; } = 1180;
        public int Height { get; set; } = 820;
        public bool IsMaximized { get; set; }
        public bool ShowToolbar { get; set; } = true;
    }

    public class MainForm : Form
    {
        // ファイル配置用パス設定
        private readonly string _baseDir;
        private readonly string _serverUrlFile;
        private readonly string _windowStateFile;
        private readonly string _userDataDir;

        // UI部品
        private Panel _toolbarPanel;
        private Label _statusLabel;
        private WebView2 _webView;

        private string _serverUrl = string.Empty;
        private bool _isShowingSetup;
        private bool _isShowingError;

        public MainForm()
        {
            _baseDir = AppContext.BaseDirectory;
            _serverUrlFile = Path.Combine(_baseDir, "server_url.txt");
            _windowStateFile = Path.Combine(_baseDir, "window_state.json");
            _userDataDir = Path.Combine(_baseDir, "WebView2Data");

            Text = "訪問記録WEBアプリ（マルチユーザー版）";
            MinimumSize = new Size(420, 560);
            KeyPreview = true;

            // アイコンファイルがあれば読み込む（なければ標準アイコン）
            string iconPath = Path.Combine(_baseDir, "app.ico");
            if (File.Exists(iconPath))
            {
                try { Icon = new Icon(iconPath); } catch { }
            }

            InitializeLayout();
            RestoreWindowState();
            _serverUrl = LoadServerUrl();

            Load += async (_, _) => await InitializeWebViewAsync();
            FormClosing += (_, _) => SaveWindowState();
            KeyDown += MainForm_KeyDown;
        }

        // ---------------------------------------------------------------------
        // WM_SYSCOMMAND (システムメニュー) のフック用
        // ---------------------------------------------------------------------
        private const int WM_SYSCOMMAND = 0x0112;
        private const int MF_STRING = 0x0000;
        private const int MF_SEPARATOR = 0x0800;
        private const int SYSMENU_SETTINGS_ID = 4096 + 1;
        private const int SYSMENU_TOOLBAR_ID = 4096 + 2;
        private const int SYSMENU_RELOAD_ID = 4096 + 3;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IntPtr sysMenu;
            try { sysMenu = GetSystemMenu(this.Handle, false); }
            catch (EntryPointNotFoundException) { return; } // user32.dll のない環境（Mono など）
            if (sysMenu != IntPtr.Zero)
            {
                AppendMenu(sysMenu, MF_SEPARATOR, 0, string.Empty);
                AppendMenu(sysMenu, MF_STRING, SYSMENU_SETTINGS_ID, "接続先サーバーURLの設定...");
                AppendMenu(sysMenu, MF_STRING, SYSMENU_TOOLBAR_ID, "上部ツールバーの表示/非表示 (F11)");
                AppendMenu(sysMenu, MF_STRING, SYSMENU_RELOAD_ID, "画面を再読み込み (F5)");
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            if (m.Msg == WM_SYSCOMMAND)
            {
                int cmd = m.WParam.ToInt32();
                if (cmd == SYSMENU_SETTINGS_ID)
                {
                    ShowSetupPage();
                }
                else if (cmd == SYSMENU_TOOLBAR_ID)
                {
                    _toolbarPanel.Visible = !_toolbarPanel.Visible;
                }
                else if (cmd == SYSMENU_RELOAD_ID)
                {
                    ReloadCurrent();
                }
            }
        }

        // ---------------------------------------------------------------------
        // 画面構成の組み立て
        // ---------------------------------------------------------------------
        private void InitializeLayout()
        {
            _toolbarPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.FromArgb(245, 240, 230),
                Padding = new Padding(8, 4, 8, 4)
            };

            _toolbarPanel.Paint += (_, e) =>
            {
                using (var p = new Pen(Color.FromArgb(215, 206, 190), 1f))
                {
                    e.Graphics.DrawLine(p, 0, _toolbarPanel.Height - 1, _toolbarPanel.Width, _toolbarPanel.Height - 1);
                }
            };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            var btnReload = CreateToolbarButton("🔄 更新", "再読み込み (F5)", (_, _) => ReloadCurrent());
            var btnHome = CreateToolbarButton("🏠 トップ", "サーバーのトップ画面へ戻る", (_, _) => NavigateToServer());
            var btnSettings = CreateToolbarButton("⚙️ 接続先URL", "接続先サーバーURLを変更", (_, _) => ShowSetupPage());
            var btnExternal = CreateToolbarButton("↗ ブラウザ", "既定のブラウザで開く", (_, _) => OpenInExternalBrowser());
            var btnHideBar = CreateToolbarButton("▲ 隠す", "ツールバーを隠す（F11で再表示）", (_, _) => _toolbarPanel.Visible = false);

            buttons.Controls.Add(btnReload);
            buttons.Controls.Add(btnHome);
            buttons.Controls.Add(btnSettings);
            buttons.Controls.Add(btnExternal);
            buttons.Controls.Add(btnHideBar);

            _statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Yu Gothic UI", 9f, FontStyle.Regular),
                ForeColor = Color.FromArgb(85, 78, 68),
                AutoEllipsis = true,
                Text = "初期化中..."
            };

            _toolbarPanel.Controls.Add(_statusLabel);
            _toolbarPanel.Controls.Add(buttons);

            _webView = new WebView2 { Dock = DockStyle.Fill };

            Controls.Add(_webView);
            Controls.Add(_toolbarPanel);
        }

        private Button CreateToolbarButton(string text, string tooltip, EventHandler onClick)
        {
            var btn = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 26,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(255, 252, 246),
                ForeColor = Color.FromArgb(65, 58, 50),
                Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Regular),
                Cursor = Cursors.Hand,
                Margin = new Padding(3, 0, 0, 0),
                Padding = new Padding(6, 0, 6, 0)
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(205, 195, 178);
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(236, 228, 214);
            btn.Click += onClick;
            new ToolTip().SetToolTip(btn, tooltip);
            return btn;
        }

        // ---------------------------------------------------------------------
        // WebView2 の初期化と制御
        // ---------------------------------------------------------------------
        private async Task InitializeWebViewAsync()
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(null, _userDataDir);
                await _webView.EnsureCoreWebView2Async(env);

                var settings = _webView.CoreWebView2.Settings;
                settings.AreDefaultContextMenusEnabled = true;
                settings.AreDevToolsEnabled = true;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = true;

                // 位置情報・カメラ権限要求は自動許可（スマホ撮影等の予備対応）
                _webView.CoreWebView2.PermissionRequested += (_, e) =>
                {
                    if (e.PermissionKind == CoreWebView2PermissionKind.Geolocation ||
                        e.PermissionKind == CoreWebView2PermissionKind.Camera)
                    {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                };

                // 別画面や target="_blank" リンクは新しいWebView2に開かず、外部ブラウザに開く
                _webView.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Uri))
                    {
                        e.Handled = true;
                        LaunchExternalUrl(e.Uri);
                    }
                };

                // Web画面からのメッセージ受信（接続先URL保存・キャンセル）
                _webView.CoreWebView2.WebMessageReceived += (_, e) =>
                {
                    if (IsValidHttpUrl(e.Source)) return; // 設定・エラー画面（NavigateToString）以外のページからは受け付けない
                    HandleWebMessage(e.WebMessageAsJson);
                };

                // 画面タイトルが変わったらウィンドウタイトルにも反映
                _webView.CoreWebView2.DocumentTitleChanged += (_, _) =>
                {
                    string pageTitle = _webView.CoreWebView2.DocumentTitle;
                    if (!string.IsNullOrWhiteSpace(pageTitle))
                    {
                        Text = pageTitle + " - マルチユーザー版";
                    }
                };

                _webView.CoreWebView2.NavigationCompleted += (_, e) =>
                {
                    if (_isShowingSetup || _isShowingError) return;

                    if (e.IsSuccess)
                    {
                        _statusLabel.Text = "🌐 接続中: " + _serverUrl;
                    }
                    else
                    {
                        // ユーザー操作（F5やRedirectの取消など）以外をエラー表示
                        if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                        {
                            _statusLabel.Text = "⚠️ 接続エラー (" + e.WebErrorStatus.ToString() + ")";
                            ShowErrorPage(e.WebErrorStatus.ToString());
                        }
                    }
                };

                if (IsValidHttpUrl(_serverUrl))
                {
                    NavigateToServer();
                }
                else
                {
                    ShowSetupPage();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Microsoft Edge WebView2 ランタイムの初期化に失敗しました。\n\n" +
                    "Windows Update を実行するか、Microsoft 公式サイトから「WebView2 ランタイム」をインストールしてください。\n\n" +
                    "詳細: " + ex.Message,
                    "起動エラー", MessageBoxButtons.OK, MessageBoxIcon.Error
                );
            }
        }

        // Web画面側から window.chrome.webview.postMessage(...) で送られるJSONを解釈する
        private void HandleWebMessage(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string type = root.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";

                if (type == "saveUrl")
                {
                    string inputUrl = root.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                    string normalized = NormalizeServerUrl(inputUrl);

                    if (!IsValidHttpUrl(normalized))
                    {
                        MessageBox.Show("http:// または https:// で始まる正しいURLを入力してください。", "URL確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    _serverUrl = normalized;
                    SaveServerUrl(_serverUrl);
                    NavigateToServer();
                }
                else if (type == "cancel")
                {
                    if (IsValidHttpUrl(_serverUrl))
                    {
                        NavigateToServer();
                    }
                }
            }
            catch { }
        }

        private void NavigateToServer()
        {
            if (_webView?.CoreWebView2 == null) return;
            if (!IsValidHttpUrl(_serverUrl))
            {
                ShowSetupPage();
                return;
            }

            _isShowingSetup = false;
            _isShowingError = false;
            _statusLabel.Text = "🔄 接続しています: " + _serverUrl;
            _webView.CoreWebView2.Navigate(_serverUrl);
        }

        private void ReloadCurrent()
        {
            if (_webView?.CoreWebView2 == null) return;
            if (_isShowingSetup)
            {
                ShowSetupPage();
            }
            else
            {
                _webView.CoreWebView2.Reload();
            }
        }

        private void OpenInExternalBrowser()
        {
            string target = _serverUrl;
            if (!_isShowingSetup && _webView?.CoreWebView2 != null && IsValidHttpUrl(_webView.CoreWebView2.Source))
            {
                target = _webView.CoreWebView2.Source;
            }

            if (IsValidHttpUrl(target))
            {
                LaunchExternalUrl(target);
            }
        }

        private static void LaunchExternalUrl(string url)
        {
            if (!IsValidHttpUrl(url)) return;
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F11)
            {
                _toolbarPanel.Visible = !_toolbarPanel.Visible;
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.F5)
            {
                ReloadCurrent();
                e.Handled = true;
            }
        }

        // ---------------------------------------------------------------------
        // server_url.txt の読み書き
        // ---------------------------------------------------------------------
        private string LoadServerUrl()
        {
            try
            {
                if (!File.Exists(_serverUrlFile)) return string.Empty;

                var lines = File.ReadAllLines(_serverUrlFile, Encoding.UTF8);
                foreach (string raw in lines)
                {
                    string line = raw.Trim();
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;

                    string normalized = NormalizeServerUrl(line);
                    if (IsValidHttpUrl(normalized))
                    {
                        return normalized;
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        private void SaveServerUrl(string url)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# 訪問記録WEBアプリ（マルチユーザー版）接続先サーバーURL");
                sb.AppendLine("# このファイルにURLを記載して配布すると、起動時に自動で接続します。");
                sb.AppendLine(url);
                File.WriteAllText(_serverUrlFile, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                MessageBox.Show("server_url.txt の保存に失敗しました: " + ex.Message, "保存エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private static string NormalizeServerUrl(string input)
        {
            // api.php まで含まれていたら自動でトリム
            string url = (input ?? string.Empty).Trim();
            if (url.EndsWith("/api.php", StringComparison.OrdinalIgnoreCase))
            {
                url = url.Substring(0, url.Length - "api.php".Length);
            }
            return url;
        }

        private static bool IsValidHttpUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        // ---------------------------------------------------------------------
        // ウィンドウ位置・サイズの保存と復元
        // ---------------------------------------------------------------------
        private void RestoreWindowState()
        {
            try
            {
                if (!File.Exists(_windowStateFile))
                {
                    StartPosition = FormStartPosition.CenterScreen;
                    Size = new Size(1180, 820);
                    return;
                }

                string json = File.ReadAllText(_windowStateFile, Encoding.UTF8);
                var cfg = JsonSerializer.Deserialize<WindowStateConfig>(json);
                if (cfg == null) return;

                _toolbarPanel.Visible = cfg.ShowToolbar;

                int w = Math.Max(MinimumSize.Width, cfg.Width);
                int h = Math.Max(MinimumSize.Height, cfg.Height);
                Size = new Size(w, h);

                if (cfg.Left != -1 || cfg.Top != -1) // -1/-1 は未保存（負の座標は左・上のモニター）
                {
                    Rectangle r = new Rectangle(cfg.Left, cfg.Top, w, h);
                    bool visibleOnScreen = false;
                    foreach (Screen s in Screen.AllScreens)
                    {
                        if (s.WorkingArea.IntersectsWith(r))
                        {
                            visibleOnScreen = true;
                            break;
                        }
                    }

                    if (visibleOnScreen)
                    {
                        StartPosition = FormStartPosition.Manual;
                        Location = new Point(cfg.Left, cfg.Top);
                    }
                    else
                    {
                        StartPosition = FormStartPosition.CenterScreen;
                    }
                }
                else
                {
                    StartPosition = FormStartPosition.CenterScreen;
                }

                if (cfg.IsMaximized)
                {
                    WindowState = FormWindowState.Maximized;
                }
            }
            catch
            {
                StartPosition = FormStartPosition.CenterScreen;
                Size = new Size(1180, 820);
            }
        }

        private void SaveWindowState()
        {
            try
            {
                Rectangle bounds = (WindowState == FormWindowState.Normal) ? Bounds : RestoreBounds;
                WindowStateConfig cfg = new WindowStateConfig
                {
                    Left = bounds.Left,
                    Top = bounds.Top,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    IsMaximized = (WindowState == FormWindowState.Maximized),
                    ShowToolbar = _toolbarPanel.Visible
                };
                string json = JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_windowStateFile, json, new UTF8Encoding(false));
            }
            catch { }
        }

        // ---------------------------------------------------------------------
        // サーバーURL入力画面の表示
        // ---------------------------------------------------------------------
        private void ShowSetupPage()
        {
            if (_webView?.CoreWebView2 == null) return;
            _isShowingSetup = true;
            _statusLabel.Text = "⚙️ 接続先サーバーURLの設定";

            string escapedUrl = WebUtility.HtmlEncode(_serverUrl);
            string cancelBtnHtml = IsValidHttpUrl(_serverUrl)
                ? "<button type=\"button\" class=\"btn-sub\" onclick=\"cancelSetup()\">キャンセルして戻る</button>"
                : "";

            string html = $@"<!DOCTYPE html>
<html lang=""ja"">
<head>
<meta charset=""UTF-8"">
<style>
  body {{
    margin: 0;
    padding: 24px;
    font-family: 'Yu Gothic UI', 'Meiryo', sans-serif;
    background: linear-gradient(135deg, #f8f4ec 0%, #ede6d6 100%);
    color: #3e3830;
    display: flex;
    justify-content: center;
    align-items: center;
    min-height: calc(100vh - 48px);
  }}
  .card {{
    background: #fffdf9;
    border: 1px solid #d8cebe;
    border-radius: 16px;
    box-shadow: 0 10px 30px rgba(62, 56, 48, 0.10);
    max-width: 580px;
    width: 100%;
    padding: 32px 36px;
  }}
  .badge {{
    display: inline-block;
    background: #e6efe8;
    color: #2f5d3e;
    font-size: 12px;
    font-weight: bold;
    padding: 4px 12px;
    border-radius: 999px;
    margin-bottom: 10px;
  }}
  h1 {{
    margin: 0 0 10px 0;
    font-size: 22px;
    color: #2d2822;
  }}
  p {{
    margin: 0 0 18px 0;
    font-size: 14px;
    line-height: 1.65;
    color: #5a5247;
  }}
  label {{
    display: block;
    font-weight: bold;
    font-size: 14px;
    margin-bottom: 8px;
    color: #3e3830;
  }}
  input[type=""url""] {{
    width: 100%;
    box-sizing: border-box;
    padding: 12px 14px;
    font-size: 15px;
    border: 2px solid #cbbda6;
    border-radius: 10px;
    background: #ffffff;
    color: #2d2822;
    outline: none;
    transition: border-color 0.2s;
  }}
  input[type=""url""]:focus {{
    border-color: #4f7f63;
  }}
  .hint {{
    margin-top: 8px;
    font-size: 12.5px;
    color: #776d5f;
  }}
  .btn-row {{
    margin-top: 24px;
    display: flex;
    gap: 12px;
    flex-wrap: wrap;
  }}
  button {{
    cursor: pointer;
    border: none;
    border-radius: 10px;
    padding: 12px 22px;
    font-size: 15px;
    font-weight: bold;
    transition: transform 0.05s, opacity 0.2s;
  }}
  button:active {{ transform: scale(0.98); }}
  .btn-primary {{
    background: #4f7f63;
    color: #ffffff;
    flex: 1;
  }}
  .btn-primary:hover {{ opacity: 0.92; }}
  .btn-sub {{
    background: #eae3d5;
    color: #4a4238;
  }}
  .btn-sub:hover {{ opacity: 0.88; }}
  .note-box {{
    margin-top: 24px;
    padding: 14px 16px;
    background: #f6f1e7;
    border-left: 4px solid #8fa998;
    border-radius: 8px;
    font-size: 12.5px;
    line-height: 1.6;
    color: #554d42;
  }}
</style>
</head>
<body>
  <div class=""card"">
    <div class=""badge"">Windows デスクトップクライアント</div>
    <h1>訪問記録WEBアプリ（マルチユーザー版）</h1>
    <p>サーバーに設置したマルチユーザー版「訪問記録WEBアプリ」のURLを入力してください。<br>保存したURLは同じフォルダ内の <code>server_url.txt</code> に記録され、次回から自動で開きます。</p>

    <form onsubmit=""saveUrl(event)"">
      <label for=""urlInput"">接続先サーバーURL</label>
      <input type=""url"" id=""urlInput"" placeholder=""https://example.com/visit/"" value=""{escapedUrl}"" required autofocus>
      <div class=""hint"">※ <code>index.html</code> を配置したフォルダのURL（または <code>index.html</code> までのURL）を入力してください。</div>

      <div class=""btn-row"">
        <button type=""submit"" class=""btn-primary"">保存してアプリを開く</button>
        {cancelBtnHtml}
      </div>
    </form>

    <div class=""note-box"">
      <strong>💡 チームメンバーへの配布方法</strong><br>
      一度URLを保存すると、実行ファイルと同じフォルダの <code>server_url.txt</code> にURLが書き込まれます。このフォルダごと他のPCへコピーして配布すれば、受け取った方は初期設定なしですぐに共有データへアクセスできます。
    </div>
  </div>

  <script>
    function saveUrl(e) {{
      e.preventDefault();
      const url = document.getElementById('urlInput').value.trim();
      window.chrome.webview.postMessage({{ type: 'saveUrl', url: url }});
    }}
    function cancelSetup() {{
      window.chrome.webview.postMessage({{ type: 'cancel' }});
    }}
  </script>
</body>
</html>";

            _webView.CoreWebView2.NavigateToString(html);
        }

        private void ShowErrorPage(string errorCode)
        {
            if (_webView?.CoreWebView2 == null) return;
            _isShowingError = true;
            string escapedUrl = WebUtility.HtmlEncode(_serverUrl);
            string escapedErr = WebUtility.HtmlEncode(errorCode);

            string html = $@"<!DOCTYPE html>
<html lang=""ja"">
<head>
<meta charset=""UTF-8"">
<style>
  body {{
    margin: 0;
    padding: 24px;
    font-family: 'Yu Gothic UI', 'Meiryo', sans-serif;
    background: #f8f4ec;
    color: #3e3830;
    display: flex;
    justify-content: center;
    align-items: center;
    min-height: calc(100vh - 48px);
  }}
  .card {{
    background: #fffdf9;
    border: 1px solid #dec9c4;
    border-radius: 16px;
    box-shadow: 0 10px 28px rgba(0,0,0,0.08);
    max-width: 540px;
    width: 100%;
    padding: 30px 34px;
  }}
  h1 {{
    margin: 0 0 12px 0;
    font-size: 20px;
    color: #a33b32;
  }}
  p {{
    font-size: 14px;
    line-height: 1.65;
    color: #554d42;
  }}
  .url-box {{
    background: #f4efe6;
    padding: 10px 12px;
    border-radius: 8px;
    font-family: Consolas, monospace;
    font-size: 13px;
    word-break: break-all;
    margin: 12px 0 20px 0;
  }}
  .btn-row {{
    display: flex;
    gap: 12px;
  }}
  button {{
    cursor: pointer;
    border: none;
    border-radius: 10px;
    padding: 11px 20px;
    font-size: 14px;
    font-weight: bold;
  }}
  .btn-retry {{
    background: #4f7f63;
    color: #fff;
  }}
  .btn-cfg {{
    background: #e7dfd0;
    color: #3e3830;
  }}
</style>
</head>
<body>
  <div class=""card"">
    <h1>⚠️ サーバーに接続できませんでした</h1>
    <p>インターネット接続を確認するか、接続先URLが正しいか確認してください。<br>エラーコード: <code>{escapedErr}</code></p>
    <div class=""url-box"">{escapedUrl}</div>
    <div class=""btn-row"">
      <button class=""btn-retry"" onclick=""location.href='{escapedUrl}'"">再接続する</button>
      <button class=""btn-cfg"" onclick=""window.chrome.webview.postMessage({{ type: 'cancel' }});"">上部バー「⚙️ 接続先URL」から変更</button>
    </div>
  </div>
</body>
</html>";

            _webView.CoreWebView2.NavigateToString(html);
        }
    }
}
