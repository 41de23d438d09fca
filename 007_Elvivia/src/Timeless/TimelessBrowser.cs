using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Elvivia.Timeless
{
    /// <summary>
    /// The embedded browser as the form uses it, so a test can hand in its own.
    /// </summary>
    interface ITimelessBrowser : IDisposable
    {
        Control Control { get; }
        Uri Source { get; }
        bool CanGoBack { get; }
        bool CanGoForward { get; }
        event Action<string> Status;
        event Action HistoryChanged;
        event Action<string> ExternalLink;
        Task InitializeAsync(string profilePath);
        void Navigate(Uri uri);
        void GoBack();
        void GoForward();
        void Reload();
        void SetZoom(double factor);
    }

    /// <summary>
    /// WebView2 kept on the tool's own pages: other addresses are cancelled and raised as external
    /// links, and new windows never open inside it.
    /// </summary>
    sealed class TimelessBrowser : ITimelessBrowser
    {
        readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
        readonly CoreWebView2EnvironmentOptions options;
        public event Action<string> Status;
        public event Action HistoryChanged;
        public event Action<string> ExternalLink;

        internal TimelessBrowser(CoreWebView2EnvironmentOptions options) { this.options = options; }

        public Control Control { get { return view; } }
        public Uri Source { get { return view.CoreWebView2 != null ? view.Source : null; } }
        public bool CanGoBack { get { return view.CoreWebView2 != null && view.CanGoBack; } }
        public bool CanGoForward { get { return view.CoreWebView2 != null && view.CanGoForward; } }

        public async Task InitializeAsync(string profilePath)
        {
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profilePath, options);
            await view.EnsureCoreWebView2Async(environment);
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.NavigationStarting += (_, e) =>
            {
                if (TimelessPolicy.IsInternal(e.Uri)) { Status?.Invoke("正在載入永恆珠寶…"); return; }
                e.Cancel = true; ExternalLink?.Invoke(e.Uri);
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Pop-ups stay out of the embedded view: own pages replace the current one, others
                // go to the default browser.
                e.Handled = true;
                if (TimelessPolicy.IsInternal(e.Uri)) core.Navigate(e.Uri); else ExternalLink?.Invoke(e.Uri);
            };
            core.HistoryChanged += (_, __) => HistoryChanged?.Invoke();
            core.NavigationCompleted += (_, e) => Status?.Invoke(e.IsSuccess
                ? "內嵌網站：poe-timeless-jewels.pages.dev · 已載入"
                : "頁面載入失敗（" + e.WebErrorStatus + "），請按「重新載入」。");
        }

        public void Navigate(Uri uri) { if (TimelessPolicy.IsInternal(uri.AbsoluteUri)) view.Source = uri; }
        public void GoBack() { view.GoBack(); }
        public void GoForward() { view.GoForward(); }
        public void Reload() { view.Reload(); }
        public void SetZoom(double factor) { view.ZoomFactor = factor; }
        public void Dispose() { view.Dispose(); }
    }
}
