// Stand-in for the Windows WebView2 browser (Microsoft.Web.WebView2), compiled only where that browser
// cannot run. It fetches pages over HTTP and shows their text with the tags stripped; it runs no page
// script, so what a page or its user would do is one public call each (PostWebMessageFromPage,
// RequestNewWindow, RequestPermission).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public WebView2()
        {
            BackColor = System.Drawing.Color.White;
            ResizeRedraw = true;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored and the returned task is already complete, so
            // CoreWebView2 is set before the caller awaits; the real control sets it up
            // asynchronously with the given environment. Each call here also makes a new
            // CoreWebView2.
            CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // Only the user data folder is acted on, by creating it; browserExecutableFolder is
            // ignored here, whereas the real method looks for the browser runtime there.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// The values are kept but nothing here reads them, so menus, dev tools, status bar and zoom
    /// are unaffected; the real browser applies them.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved, OperationCanceled, ErrorHttpInvalidServerResponse }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
        public string Source { get; internal set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2
    {
        private readonly Control _view;
        private int _navigationId;
        private string _html;

        internal CoreWebView2(Control view) { _view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public string DocumentTitle { get; private set; } = string.Empty;

        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        // A real HTTP GET; the answer is shown on the UI thread. A navigation started later cancels this one.
        public void Navigate(string uri)
        {
            int id = ++_navigationId;
            var client = new WebClient { Encoding = Encoding.UTF8 };
            client.DownloadStringTaskAsync(uri).ContinueWith(t => _view.BeginInvoke((Action)(() =>
            {
                client.Dispose();
                if (id != _navigationId) Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
                else if (t.IsFaulted) Complete(false, ErrorStatus(t.Exception.GetBaseException()));
                else Show(uri, null, t.Result);
            })));
        }

        public void NavigateToString(string htmlContent)
        {
            int id = ++_navigationId;
            _view.BeginInvoke((Action)(() =>
            {
                if (id != _navigationId) Complete(false, CoreWebView2WebErrorStatus.OperationCanceled);
                else Show("about:blank", htmlContent, htmlContent);
            }));
        }

        public void Reload()
        {
            if (_html != null) NavigateToString(_html);
            else Navigate(Source);
        }

        // What the page's script does with window.chrome.webview.postMessage(message).
        public void PostWebMessageFromPage(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = json, Source = Source });
        }

        // A page's window.open(uri) or target="_blank" link; true when the host handled it.
        public bool RequestNewWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        // A page's request for a permission; the state the host set.
        public CoreWebView2PermissionState RequestPermission(CoreWebView2PermissionKind kind)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = kind };
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        private void Show(string source, string html, string page)
        {
            _html = html;
            Source = source;
            Match title = Regex.Match(page, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string newTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : (html == null ? source : string.Empty);
            string text = Regex.Replace(page, @"<(style|script|title)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(Regex.Replace(text, @"<[^>]*>", " "), @"[ \t\r\n]+", " ");
            _view.Text = WebUtility.HtmlDecode(text).Trim();
            _view.Invalidate();
            if (newTitle != DocumentTitle)
            {
                DocumentTitle = newTitle;
                DocumentTitleChanged?.Invoke(this, null);
            }
            Complete(true, CoreWebView2WebErrorStatus.Unknown);
        }

        private void Complete(bool success, CoreWebView2WebErrorStatus status)
        {
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success, WebErrorStatus = status });
        }

        private static CoreWebView2WebErrorStatus ErrorStatus(Exception ex)
        {
            switch ((ex as WebException)?.Status)
            {
                case WebExceptionStatus.ConnectFailure: return CoreWebView2WebErrorStatus.CannotConnect;
                case WebExceptionStatus.NameResolutionFailure: return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case WebExceptionStatus.Timeout: return CoreWebView2WebErrorStatus.Timeout;
                case WebExceptionStatus.ProtocolError: return CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                default: return CoreWebView2WebErrorStatus.Unknown;
            }
        }
    }
}
