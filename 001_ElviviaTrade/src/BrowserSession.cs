using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Elvivia.Trade
{
    internal enum NavigationOutcome { Ignore, Ready, Failed, Interrupted }

    /// <summary>
    /// WebView2 kept on the official trade site and its sign-in pages; every navigation is
    /// followed by a NavigationTracker and reported once.
    /// </summary>
    internal sealed class WebViewTradeBrowser : IDisposable
    {
        readonly NavigationTracker tracker = new NavigationTracker();
        /// <summary>
        /// Hidden until its engine is ready, so the form's own message shows until then.
        /// </summary>
        internal WebView2 View { get; } = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        internal string RequestedSearch { get; private set; }
        internal event Action<NavigationOutcome, string> NavigationResult;
        internal event Action<string> Blocked;

        internal async Task InitializeAsync(string profile)
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, profile);
            await View.EnsureCoreWebView2Async(environment);
            var core = View.CoreWebView2;
            View.Visible = true;
            core.Settings.AreDevToolsEnabled = false;
            core.NavigationStarting += (_, e) =>
            {
                bool allowed = TradeUrls.CanNavigate(e.Uri);
                if (!tracker.Starting(e.NavigationId, allowed) || allowed) return;
                e.Cancel = true; Blocked?.Invoke("已阻擋非官方頁面：" + TradeUrls.NavigationTargetLabel(e.Uri));
            };
            core.DOMContentLoaded += (_, e) => tracker.DocumentReady(e.NavigationId);
            core.NavigationCompleted += (_, e) =>
            {
                var outcome = tracker.Complete(e.NavigationId, e.IsSuccess, e.WebErrorStatus.ToString(), e.HttpStatusCode);
                if (outcome == NavigationOutcome.Ignore) return;
                NavigationResult?.Invoke(outcome, outcome == NavigationOutcome.Ready ? "官方交易頁已載入。"
                    : outcome == NavigationOutcome.Interrupted ? "頁面載入中斷，可按「重新載入」。"
                    : "官方交易頁載入失敗（" + (e.HttpStatusCode >= 400 ? "HTTP " + e.HttpStatusCode : e.WebErrorStatus.ToString()) + "），可按「重新載入」。");
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Pop-ups never open: allowed pages replace the current one, others are blocked.
                e.Handled = true;
                if (TradeUrls.CanNavigate(e.Uri)) core.Navigate(e.Uri);
                else Blocked?.Invoke("已阻擋非官方頁面：" + TradeUrls.NavigationTargetLabel(e.Uri));
            };
        }

        internal void Navigate(string url)
        {
            tracker.BeginRequest(); RequestedSearch = url; View.CoreWebView2.Navigate(url);
        }

        public void Dispose() { View.Dispose(); }
    }

    /// <summary>
    /// Starts the browser within a time limit and holds the search asked for before it is ready.
    /// </summary>
    internal sealed class BrowserSession : IDisposable
    {
        readonly WebViewTradeBrowser browser;
        TradeSearch pending;
        bool disposed;
        internal event Action Changed;
        internal string Error { get; private set; }
        internal bool Ready { get; private set; }

        internal BrowserSession(WebViewTradeBrowser browser) { this.browser = browser; }

        internal async Task InitializeAsync(string profile, TimeSpan timeout)
        {
            try
            {
                var setup = browser.InitializeAsync(profile);
                if (await Task.WhenAny(setup, Task.Delay(timeout)) != setup)
                {
                    _ = setup.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    throw new TimeoutException("內嵌瀏覽器啟動逾時");
                }
                await setup;
                if (disposed) return;
                Ready = true;
                if (pending != null) Navigate(pending, true);
            }
            catch (Exception e) { Error = e.Message; }
            if (!disposed) Changed?.Invoke();
        }

        /// <summary>
        /// The same search is not loaded again unless forced.
        /// </summary>
        internal void Navigate(TradeSearch search, bool force)
        {
            if (disposed) return;
            if (!Ready) { pending = search; return; }
            pending = null;
            var url = search.Url.AbsoluteUri;
            if (force || browser.RequestedSearch != url) browser.Navigate(url);
        }

        internal void ClearPending() { pending = null; }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true; Ready = false; pending = null; browser.Dispose();
        }
    }
}
