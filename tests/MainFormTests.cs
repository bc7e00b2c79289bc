/*
 * Runs MainForm end to end against a local HTTP server, checking what it shows, what it writes
 * beside the exe and how it reacts to toolbar buttons, keys, system menu commands and page
 * messages. The constructor clears the two settings files and starts an HttpListener whose
 * background thread answers every request with one small page naming the request path, counting
 * requests in _requests. Navigations finish through BeginInvoke on the form's thread, so each test
 * pumps the message loop with Pump until the form reaches the expected state. Settle lets late
 * callbacks run before the test checks that nothing changed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using VisitRecordApp;
using Xunit;

// Each test drives MainForm as Program starts it, with its files beside the exe and a web server on 127.0.0.1.
public class MainFormTests : IDisposable
{
    /// <summary>
    /// MainForm is expected to read the server list and the window state from these files beside
    /// the exe; xUnit builds a new instance per test, so the deletes in the constructor give each
    /// test a fresh start.
    /// </summary>
    static readonly string UrlFile = Path.Combine(AppContext.BaseDirectory, "server_url.txt");
    static readonly string StateFile = Path.Combine(AppContext.BaseDirectory, "window_state.json");
    readonly HttpListener _server = new HttpListener();
    readonly string _url;
    /// <summary>
    /// Incremented on the listener thread with Interlocked and read by tests to tell that a reload
    /// really reached the server.
    /// </summary>
    int _requests;
    MainForm _form;

    public MainFormTests()
    {
        File.Delete(UrlFile);
        File.Delete(StateFile);
        int port = FreePort();
        // The app URL adds /app/ while the listener prefix is the root, so any path is answered
        // and echoed in the body, which lets AtServer check that /app/ was requested.
        _url = $"http://127.0.0.1:{port}/app/";
        _server.Prefixes.Add($"http://127.0.0.1:{port}/");
        _server.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        _form?.Close();
        _form?.Dispose();
        _server.Close();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // GetContext throws once Dispose closes the listener, and that ends the thread.
            try { ctx = _server.GetContext(); } catch { return; }
            Interlocked.Increment(ref _requests);
            // Every path gets the same page; its title is what the form is expected to put into
            // its caption, as in 訪問一覧 - マルチユーザー版.
            byte[] body = Encoding.UTF8.GetBytes($"<html><head><title>訪問一覧</title></head><body>記録 {ctx.Request.Url.AbsolutePath}</body></html>");
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }

    static int FreePort()
    {
        // Port 0 lets the system pick a free port; stopping at once leaves nothing listening
        // there, which ClosedPortShowsErrorStatusAndErrorPage relies on.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static void Pump(Func<bool> done, int ms = 10000)
    {
        // Runs queued UI work every 10 ms until done holds or ms runs out; the final assert turns
        // a timeout into a test failure.
        var until = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    static void Settle()
    {
        // About 300 ms of pumping with no condition, so callbacks that could still arrive run
        // before the test's last checks.
        for (int i = 0; i < 30; i++) { Application.DoEvents(); Thread.Sleep(10); }
    }

    static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
    {
        // Depth-first in Controls order and returns the first match, so Status, Toolbar and Page
        // take the first Label, Panel and WebView2 found in the form.
        foreach (Control c in root.Controls)
        {
            if (c is T t && (match == null || match(t))) return t;
            var inner = Find(c, match);
            if (inner != null) return inner;
        }
        return null;
    }

    MainForm Start()
    {
        _form = new MainForm();
        _form.Show();
        // Ready once the browser exists and the status label has moved past 初期化中...
        Pump(() => Web != null && Status != "初期化中...");
        return _form;
    }

    CoreWebView2 Web => Find<WebView2>(_form).CoreWebView2;
    string Status => Find<Label>(_form).Text;
    string Page => Find<WebView2>(_form).Text;
    Panel Toolbar => Find<Panel>(_form);
    Button ToolbarButton(string text) => Find<Button>(_form, b => b.Text.Contains(text));

    void WriteServerUrl(string url) => File.WriteAllText(UrlFile, url + "\n");

    /// <summary>
    /// OnKeyDown and WndProc are protected, so reflection calls them directly, as a key press or a
    /// system menu choice would.
    /// </summary>
    void Protected(string method, params object[] args) =>
        _form.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_form, args);

    void Key(Keys key) => Protected("OnKeyDown", new KeyEventArgs(key));

    /// <summary>
    /// 0x0112 is WM_SYSCOMMAND with the command id in wParam; the tests expect 4098 to toggle the
    /// toolbar, 4099 to reload and 4097 to open the URL setup page.
    /// </summary>
    void SysCommand(int id) => Protected("WndProc", Message.Create(_form.Handle, 0x0112, (IntPtr)id, IntPtr.Zero));

    /// <summary>
    /// True only when the status names the app URL and the page shows the server's echo of /app/.
    /// </summary>
    bool AtServer => Status == "🌐 接続中: " + _url && Page.Contains("記録 /app/");

    [Fact]
    public void StartOpensWindowWithToolbarAndStatus()
    {
        Start();
        Assert.True(_form.Visible);
        Assert.Equal("訪問記録WEBアプリ（マルチユーザー版）", _form.Text);
        foreach (string text in new[] { "更新", "トップ", "接続先URL", "ブラウザ", "隠す" })
            Assert.NotNull(ToolbarButton(text));
        Assert.True(Toolbar.Visible);
    }

    [Fact]
    public void WithoutServerUrlFileTheSetupPageShows()
    {
        Start();
        Pump(() => Page.Contains("接続先サーバーURL"));
        Assert.Equal("⚙️ 接続先サーバーURLの設定", Status);
        Assert.DoesNotContain("キャンセルして戻る", Page);
    }

    [Fact]
    public void SaveUrlWritesFileAndNavigates()
    {
        Start();
        // The URL has surrounding spaces and a file name; the saved and visited URL is expected to
        // be trimmed and cut back to its folder, the /app/ URL.
        Web.PostWebMessageFromPage("{\"type\":\"saveUrl\",\"url\":\"  " + _url + "api.php \"}");
        Pump(() => AtServer);
        // The file is expected to hold two comment lines, whose wording is ignored, and then the
        // URL.
        Assert.Equal(new[] { "# ", "# ", _url }, File.ReadAllLines(UrlFile).Select(l => l.StartsWith("#") ? "# " : l));
        Pump(() => _form.Text == "訪問一覧 - マルチユーザー版");
        // A second save, to a port with no server; after one message pass the file and Source are
        // still expected to hold the first URL.
        Web.PostWebMessageFromPage("{\"type\":\"saveUrl\",\"url\":\"http://127.0.0.1:1/\"}");
        Application.DoEvents();
        Assert.Equal(_url, File.ReadAllLines(UrlFile).Last());
        Assert.Equal(_url, Web.Source);
    }

    [Fact]
    public void CancelGoesBackToSavedServer()
    {
        WriteServerUrl(_url);
        Start();
        Pump(() => AtServer);
        ToolbarButton("接続先URL").PerformClick();
        Pump(() => Page.Contains("キャンセルして戻る"));
        Web.PostWebMessageFromPage("{\"type\":\"cancel\"}");
        Pump(() => AtServer);
    }

    [Fact]
    public void StartWithServerUrlFileNavigatesToFirstValidUrl()
    {
        // Comment, empty, blank and ftp lines are expected to be skipped; the first http line,
        // trimmed and cut to its folder, wins over the later one.
        File.WriteAllText(UrlFile, "# 接続先\n\n   \nftp://127.0.0.1/\n  " + _url + "api.php  \nhttp://127.0.0.1:1/other/\n");
        Start();
        Pump(() => AtServer);
        Assert.Equal(_url, Web.Source);
        Pump(() => _form.Text == "訪問一覧 - マルチユーザー版");
    }

    [Fact]
    public void ClosedPortShowsErrorStatusAndErrorPage()
    {
        // Nothing listens on the freshly released port, so the browser reports CannotConnect,
        // which both the status and the error page are expected to name.
        WriteServerUrl($"http://127.0.0.1:{FreePort()}/app/");
        Start();
        Pump(() => Page.Contains("サーバーに接続できませんでした"));
        Settle();
        Assert.Equal("⚠️ 接続エラー (CannotConnect)", Status);
        Assert.Contains("CannotConnect", Page);
    }

    [Fact]
    public void CanceledNavigationShowsNoErrorPage()
    {
        WriteServerUrl(_url);
        Start();
        Pump(() => AtServer);
        ToolbarButton("トップ").PerformClick();
        ToolbarButton("トップ").PerformClick(); // the first navigation ends as OperationCanceled
        // With a 100 ms limit this checks that the status shows the reload sign while the second
        // navigation runs.
        Pump(() => Status.StartsWith("🔄"), 100);
        Pump(() => AtServer);
        // Lets any late completion arrive; AtServer still holding afterwards shows the canceled
        // navigation produced no error page.
        Settle();
        Assert.True(AtServer);
    }

    [Fact]
    public void ToolbarButtonsAndKeys()
    {
        WriteServerUrl(_url);
        Start();
        Pump(() => AtServer);

        // Each reload must reach the server again, so the request count is checked along with the
        // page.
        int before = _requests;
        ToolbarButton("更新").PerformClick();
        Pump(() => _requests == before + 1 && AtServer);
        Key(Keys.F5);
        Pump(() => _requests == before + 2 && AtServer);

        ToolbarButton("接続先URL").PerformClick();
        Pump(() => Page.Contains("保存してアプリを開く"));
        ToolbarButton("トップ").PerformClick();
        Pump(() => AtServer);

        ToolbarButton("隠す").PerformClick();
        Assert.False(Toolbar.Visible);
        Key(Keys.F11);
        Assert.True(Toolbar.Visible);
    }

    [Fact]
    public void SystemMenuCommands()
    {
        WriteServerUrl(_url);
        Start();
        Pump(() => AtServer);

        SysCommand(4098);
        Assert.False(Toolbar.Visible);
        SysCommand(4098);
        Assert.True(Toolbar.Visible);

        int before = _requests;
        SysCommand(4099);
        Pump(() => _requests == before + 1 && AtServer);

        SysCommand(4097);
        Pump(() => Page.Contains("保存してアプリを開く") && Status == "⚙️ 接続先サーバーURLの設定");
    }

    [Fact]
    public void WindowStateIsWrittenOnCloseAndRestored()
    {
        Start();
        _form.Bounds = new Rectangle(30, 40, 700, 600);
        // The toolbar starts shown, so F11 hides it; closing is expected to write both the bounds
        // and that toolbar state.
        Key(Keys.F11);
        _form.Close();
        Assert.True(File.Exists(StateFile));

        Start();
        Assert.Equal(new Rectangle(30, 40, 700, 600), _form.Bounds);
        Assert.False(Toolbar.Visible);
    }

    [Fact]
    public void WindowStateRestoreRules()
    {
        var forms = new System.Collections.Generic.List<MainForm>();
        // Writes or deletes the state file before constructing, since restoring is expected to
        // happen in the constructor; the forms are never shown.
        MainForm Restored(string json)
        {
            if (json == null) File.Delete(StateFile); else File.WriteAllText(StateFile, json);
            forms.Add(new MainForm());
            return forms.Last();
        }

        var missing = Restored(null);
        Assert.Equal(new Size(1180, 820), missing.Size);
        Assert.Equal(FormStartPosition.CenterScreen, missing.StartPosition);

        var broken = Restored("{ not json");
        Assert.Equal(new Size(1180, 820), broken.Size);
        Assert.Equal(FormStartPosition.CenterScreen, broken.StartPosition);

        var small = Restored("{\"Left\":10,\"Top\":10,\"Width\":100,\"Height\":100,\"ShowToolbar\":false}");
        // A saved 100 by 100 is raised to 420 by 560 while the saved position is kept.
        Assert.Equal(new Size(420, 560), small.Size);
        Assert.Equal(FormStartPosition.Manual, small.StartPosition);
        Assert.Equal(new Point(10, 10), small.Location);
        Assert.False(Find<Panel>(small).Visible);

        var offScreen = Restored("{\"Left\":50000,\"Top\":50000,\"Width\":800,\"Height\":600}");
        // A position far off every screen falls back to centering.
        Assert.Equal(FormStartPosition.CenterScreen, offScreen.StartPosition);

        var maximized = Restored("{\"Left\":10,\"Top\":10,\"Width\":800,\"Height\":600,\"IsMaximized\":true}");
        Assert.Equal(FormWindowState.Maximized, maximized.WindowState);
        forms.ForEach(f => f.Dispose());
    }

    [Fact]
    public void NewWindowGoesToExternalBrowserAndPermissionsAreAllowed()
    {
        WriteServerUrl(_url);
        Start();
        // A non-empty URL is expected to be marked handled by the form, an empty one left
        // unhandled.
        Assert.True(Web.RequestNewWindow(_url + "print.html"));
        Assert.False(Web.RequestNewWindow(""));

        Assert.Equal(CoreWebView2PermissionState.Allow, Web.RequestPermission(CoreWebView2PermissionKind.Geolocation));
        Assert.Equal(CoreWebView2PermissionState.Allow, Web.RequestPermission(CoreWebView2PermissionKind.Camera));
        // Geolocation and camera are expected to be allowed, while the microphone request is left
        // at Default.
        Assert.Equal(CoreWebView2PermissionState.Default, Web.RequestPermission(CoreWebView2PermissionKind.Microphone));
    }

    [Fact]
    public void BadMessagesChangeNothing()
    {
        Start();
        Pump(() => Page.Contains("保存してアプリを開く"));

        Web.PostWebMessageFromPage("{ not json");
        Web.PostWebMessageFromPage("{\"type\":\"cancel\"}"); // no saved server to go back to

        string warning = null;
        // The saveUrl below shows a modal box and PostWebMessageFromPage does not return until it
        // closes; this Timer ticks inside that modal loop, records the box's caption and closes
        // it.
        var closer = new System.Windows.Forms.Timer { Interval = 200 };
        closer.Tick += (_, _) =>
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm));
            if (box != null) { warning = box.Text; box.Close(); }
        };
        closer.Start();
        Web.PostWebMessageFromPage("{\"type\":\"saveUrl\",\"url\":\"ftp://127.0.0.1/app/\"}");
        closer.Stop();

        Assert.Equal("URL確認", warning);
        // A rejected URL is expected to write no file and leave the setup page and status in
        // place.
        Assert.False(File.Exists(UrlFile));
        Settle();
        Assert.Equal("⚙️ 接続先サーバーURLの設定", Status);
        Assert.Contains("保存してアプリを開く", Page);
    }
}
