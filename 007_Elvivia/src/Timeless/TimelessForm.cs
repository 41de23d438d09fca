/*
 * Hosts one embedded browser for a fixed home page and ties the window's life to a parent checked
 * through a callback. Once the form is shown, a timer polls the parent, and InitializeBrowserAsync
 * builds the browser through OpenEmbeddedAsync. If the runtime is missing, it releases the
 * control, runs the injected installer and retries once. Any other failure shows the notice panel
 * with recovery buttons. The flags closed, initializing, ready and exiting are shared by every
 * handler, and Shutdown runs once to release the token, timer, browser and icon.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Elvivia.Timeless
{
    sealed class TimelessForm : Form
    {
        /// <summary>
        /// The combo box items are built from this array in the same order, so SelectedIndex maps
        /// straight to an entry: index 2 gives 150, which becomes a zoom factor of 1.5.
        /// </summary>
        static readonly int[] ZoomPercentages = { 100, 125, 150, 175, 200, 225, 250, 275, 300 };
        /// <summary>
        /// OpenExternal recognizes this page by comparing AbsoluteUri, which lets it pass without
        /// the link policy checks.
        /// </summary>
        static readonly Uri RuntimeDownloadPage = new Uri("https://developer.microsoft.com/microsoft-edge/webview2/#download-section");

        /// <summary>
        /// Checked before every setup step, external open and close decision; once it returns
        /// false, PollParent closes the form.
        /// </summary>
        readonly Func<bool> parentAlive;
        readonly Func<ITimelessBrowser> factory;
        readonly Action<Uri> openExternal;
        readonly Func<CancellationToken, Task> installRuntime;
        /// <summary>
        /// Null after ReleaseBrowser; event handlers compare against this field by reference, so
        /// events from a replaced instance are ignored.
        /// </summary>
        ITimelessBrowser browser;
        /// <summary>
        /// Set only by Shutdown; async code rechecks it after each await because it can resume
        /// after the window is gone.
        /// </summary>
        bool closed;
        /// <summary>
        /// Set by PollParent or by a close that gets through, after which OnFormClosing no longer
        /// turns closes into Hide.
        /// </summary>
        bool exiting;
        /// <summary>
        /// Stops a second InitializeBrowserAsync from starting while the first is awaiting, for
        /// example after repeated reload or retry clicks.
        /// </summary>
        bool initializing;
        /// <summary>
        /// True only once the home page has been requested; navigation buttons use the browser only
        /// while it is set, otherwise reload and home restart setup.
        /// </summary>
        bool ready;
        readonly Icon windowIcon = LoadWindowIcon();
        /// <summary>
        /// The token is passed to the runtime installer and cancelled in Shutdown.
        /// </summary>
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        readonly System.Windows.Forms.Timer parentTimer = new System.Windows.Forms.Timer { Interval = 300 };
        readonly Panel content = new Panel { Dock = DockStyle.Fill };
        readonly Label status = new Label
        {
            Dock = DockStyle.Bottom, Height = 46, Padding = new Padding(12, 8, 12, 5), AutoEllipsis = true
        };
        /// <summary>
        /// The two 50% rows around the message and button rows center them vertically.
        /// </summary>
        readonly TableLayoutPanel notice = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(18)
        };
        readonly Label message = new Label
        {
            Anchor = AnchorStyles.None, AutoSize = true, TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0, 0, 0, 12),
            Text = "正在準備繁體中文永恆珠寶工具…"
        };
        readonly FlowLayoutPanel recoveryActions = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Anchor = AnchorStyles.None,
            Visible = false, WrapContents = true
        };
        readonly Button useBrowser = new Button { Text = "用預設瀏覽器開啟永恆珠寶", AutoSize = true };
        readonly Button runtimeDownload = new Button
        {
            Text = "前往微軟下載 WebView2", AutoSize = true, Visible = false
        };
        readonly Button retryInline = new Button { Text = "重新載入", AutoSize = true };
        /// <summary>
        /// Back and forward stay disabled until HistoryChanged reports history from the current
        /// browser.
        /// </summary>
        readonly Button back = new Button { Text = "返回", AutoSize = true, Enabled = false };
        readonly Button forward = new Button { Text = "前進", AutoSize = true, Enabled = false };
        readonly Button reload = new Button { Text = "重新載入", AutoSize = true };
        readonly Button home = new Button { Text = "回到首頁", AutoSize = true };
        readonly Button external = new Button { Text = "瀏覽器開啟", AutoSize = true };
        readonly CheckBox top = new CheckBox { Text = "置頂", AutoSize = true, Checked = false };
        readonly ComboBox zoom = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        /// <summary>
        /// Optional delegates left null fall back to a TimelessBrowser, a shell launch of the URI,
        /// and WebView2RuntimeInstaller.InstallAsync.
        /// </summary>
        internal TimelessForm(Func<bool> parentAlive, Func<ITimelessBrowser> factory = null,
                              Action<Uri> openExternal = null, Func<CancellationToken, Task> installRuntime = null)
        {
            this.parentAlive = parentAlive;
            this.factory = factory ?? (() => new TimelessBrowser(null));
            this.openExternal = openExternal ?? (uri => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }));
            this.installRuntime = installRuntime ?? WebView2RuntimeInstaller.InstallAsync;
            Text = "CSOOO專業輔助 — 永恆珠寶（繁體中文）";
            this.Icon = windowIcon;
            Font = new Font("Microsoft JhengHei UI", 10F); AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.FromArgb(21, 26, 33); ForeColor = Color.FromArgb(233, 237, 243);
            ClientSize = new Size(1400, 900); MinimumSize = new Size(760, 520); TopMost = false;

            var tools = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(9),
                WrapContents = true, BackColor = Color.FromArgb(30, 38, 48)
            };
            foreach (int percent in ZoomPercentages) zoom.Items.Add(percent + "%");
            // Starts at index 0, which is 100% and matches the 1.0 fallback in SelectedZoom.
            zoom.SelectedIndex = Array.IndexOf(ZoomPercentages, 100);
            var zoomPanel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false };
            zoomPanel.Controls.Add(new Label { Text = "頁面大小", AutoSize = true, Anchor = AnchorStyles.Left });
            zoomPanel.Controls.Add(zoom);
            tools.Controls.AddRange(new Control[] { back, forward, reload, home, external, top, zoomPanel });
            // Applies to the seven direct toolbar children; top's margin is then overridden.
            foreach (Control control in tools.Controls) control.Margin = new Padding(4, 3, 4, 3);
            top.Margin = new Padding(12, 7, 4, 3); top.ForeColor = Color.FromArgb(217, 183, 124);
            foreach (var button in new[] { back, forward, reload, home, external, useBrowser, runtimeDownload, retryInline })
            {
                button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(43, 50, 61);
                button.ForeColor = ForeColor; button.FlatAppearance.BorderColor = Color.FromArgb(90, 101, 116);
            }
            zoom.ForeColor = Color.FromArgb(24, 28, 34); zoom.BackColor = Color.White;
            // Sizing needs a handle for CreateGraphics, so it runs when the handle is created and
            // again on font changes.
            zoom.HandleCreated += (_, __) => SizeZoomSelector();
            zoom.FontChanged += (_, __) => SizeZoomSelector();
            // Runtimes without per-monitor DPI events (Mono) keep the first size.
            try { FollowDpi(); } catch (TypeLoadException) { }

            notice.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            notice.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            notice.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            notice.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            notice.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            recoveryActions.Controls.AddRange(new Control[] { useBrowser, runtimeDownload, retryInline });
            notice.Controls.Add(message, 0, 1); notice.Controls.Add(recoveryActions, 0, 2);
            notice.ClientSizeChanged += (_, __) =>
            {
                // Caps message and buttons at the inner width so long text wraps; height 0 means
                // no height cap. For example, 800 minus 36 padding minus a 6 margin gives 758, and
                // Math.Max keeps the width at 1 or more.
                Size available = new Size(Math.Max(1, notice.ClientSize.Width - notice.Padding.Horizontal -
                    recoveryActions.Margin.Horizontal), 0);
                message.MaximumSize = available; recoveryActions.MaximumSize = available;
            };
            content.Controls.Add(notice);
            // Controls added later dock first, so tools takes the top, status the bottom, and
            // content fills the rest.
            Controls.Add(content); Controls.Add(status); Controls.Add(tools);

            back.Click += (_, __) => { if (ready) browser?.GoBack(); };
            forward.Click += (_, __) => { if (ready) browser?.GoForward(); };
            // When not ready, reload and home restart setup, which returns at once if setup is
            // already running.
            reload.Click += async (_, __) => { if (ready) browser?.Reload(); else await InitializeBrowserAsync(); };
            home.Click += async (_, __) => { if (ready) browser?.Navigate(TimelessPolicy.Home); else await InitializeBrowserAsync(); };
            // Toolbar opens pass true, which also lets internal pages go out to the default
            // browser.
            external.Click += (_, __) => OpenExternal(browser?.Source ?? TimelessPolicy.Home, true);
            useBrowser.Click += (_, __) => OpenExternal(TimelessPolicy.Home, true);
            runtimeDownload.Click += (_, __) => OpenExternal(RuntimeDownloadPage, true);
            retryInline.Click += async (_, __) => await InitializeBrowserAsync();
            top.CheckedChanged += (_, __) => TopMost = top.Checked;
            zoom.SelectedIndexChanged += (_, __) => browser?.SetZoom(SelectedZoom);
            parentTimer.Tick += (_, __) => PollParent();

            Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Uses the working area of the screen under the cursor and clamps the minimum size so
            // small screens still fit; the outer minus client size gives the border size passed to
            // InitialBounds.
            MinimumSize = new Size(Math.Min(760, work.Width), Math.Min(520, work.Height));
            StartPosition = FormStartPosition.Manual;
            Bounds = TimelessPolicy.InitialBounds(work, new Size(Width - ClientSize.Width, Height - ClientSize.Height));
            WindowState = FormWindowState.Maximized;
            // Parent polling and browser setup wait until the form is first shown.
            Shown += async (_, __) => { parentTimer.Start(); await InitializeBrowserAsync(); };
            // Dispose also calls Shutdown, and the closed flag keeps it to a single run.
            FormClosed += (_, __) => Shutdown();
            status.Text = "內嵌網站：poe-timeless-jewels.pages.dev · 需要網路連線";
        }

        /// <summary>
        /// Returns 1.0 when nothing is selected (index -1).
        /// </summary>
        private double SelectedZoom => zoom.SelectedIndex >= 0 && zoom.SelectedIndex < ZoomPercentages.Length ? ZoomPercentages[zoom.SelectedIndex] / 100.0 : 1.0;

        internal async Task InitializeBrowserAsync()
        {
            // Returning when closed, busy, ready or orphaned keeps repeated clicks from ever
            // building two browsers.
            if (closed || initializing || ready || !parentAlive()) return;
            initializing = true;
            recoveryActions.Visible = false; runtimeDownload.Visible = false;
            status.Text = message.Text = "正在準備繁體中文永恆珠寶工具…"; notice.Visible = true; notice.BringToFront();
            bool installing = false;
            try
            {
                // The filter sends only runtime-missing errors, raised while the window and parent
                // live, into the install path; everything else goes to the outer catch.
                try
                {
                    await OpenEmbeddedAsync();
                }
                catch (Exception first) when (IsRuntimeUnavailable(first) && !closed && parentAlive())
                {
                    // The old control is released before the runtime install; the browser reopens only after it.
                    ReleaseBrowser();
                    // Stays true only while the installer runs, so an installer exception is
                    // reported as an incomplete install.
                    installing = true;
                    status.Text = "正在安裝 Microsoft Edge WebView2 Runtime…";
                    message.Text = status.Text + "\r\n安裝完成後會自動開啟永恆珠寶，請保持網路連線。";
                    // Shutdown cancels this token through lifetime.
                    await installRuntime(lifetime.Token);
                    installing = false;
                    // The retry runs only while the parent lives and the window is open.
                    if (closed || !parentAlive()) { PollParent(); return; }
                    status.Text = message.Text = "正在使用 WebView2 開啟永恆珠寶…";
                    // A failure in this second attempt reaches the outer catch with installing
                    // false, so IsRuntimeUnavailable alone decides the message.
                    await OpenEmbeddedAsync();
                }
            }
            catch (Exception error)
            {
                // Once the form is closed or the parent is gone, errors are not shown; PollParent
                // closes the form if needed.
                if (closed || !parentAlive()) { PollParent(); return; }
                ready = false;
                // Drops the half-built browser so the next attempt gets a fresh one from the
                // factory.
                ReleaseBrowser(); back.Enabled = forward.Enabled = false;
                // A failed install takes the same recovery path as a missing runtime.
                bool runtimeMissing = installing || IsRuntimeUnavailable(error);
                message.Text = runtimeMissing
                    ? "WebView2 尚未就緒。請檢查網路後按「重試自動安裝」，或先用預設瀏覽器開啟永恆珠寶。"
                    : "內嵌工具未能啟動。請按「重新載入」，或用預設瀏覽器開啟永恆珠寶。";
                status.Text = (installing ? "WebView2 自動安裝未完成：" : "內嵌工具未能啟動：") + error.Message;
                // The retry button always calls InitializeBrowserAsync, which takes the install
                // path again if the runtime is still missing.
                retryInline.Text = runtimeMissing ? "重試自動安裝" : "重新載入";
                runtimeDownload.Visible = runtimeMissing; recoveryActions.Visible = true; notice.Visible = true; notice.BringToFront();
            }
            finally { initializing = false; }
        }

        /// <summary>
        /// Publishes the new browser in the field before any await, wires its events, places its
        /// control behind the notice, and waits up to 15 seconds for setup.
        /// </summary>
        private async Task OpenEmbeddedAsync()
        {
            ITimelessBrowser current = browser = factory();
            // Each handler captures current and does nothing once the form is closed or another
            // instance has replaced it.
            current.Status += text => { if (!closed && ReferenceEquals(browser, current)) status.Text = text; };
            current.HistoryChanged += () => { if (!closed && ReferenceEquals(browser, current)) { back.Enabled = current.CanGoBack; forward.Enabled = current.CanGoForward; } };
            current.ExternalLink += raw => { if (!closed && ReferenceEquals(browser, current) && Uri.TryCreate(raw, UriKind.Absolute, out Uri uri)) OpenExternal(uri, false); };
            content.Controls.Add(current.Control);
            // Sent behind the notice so the loading message stays on top until ready.
            current.Control.SendToBack();
            Task setup = current.InitializeAsync(TimelessPolicy.ProfilePath);
            if (await Task.WhenAny(setup, Task.Delay(15000)) != setup)
            {
                // On timeout, setup keeps running; this continuation observes a later fault so it
                // does not go unobserved.
                setup.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                throw new TimeoutException("內嵌瀏覽器啟動逾時");
            }
            // Rethrows any setup exception to InitializeBrowserAsync.
            await setup;
            if (closed || !parentAlive()) { PollParent(); return; }
            // Applies the chosen zoom before the first navigation.
            current.SetZoom(SelectedZoom);
            current.Navigate(TimelessPolicy.Home);
            // Set once Navigate is called, without waiting for the page to load.
            ready = true;
            notice.Visible = false; current.Control.BringToFront();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void FollowDpi() { DpiChanged += (_, __) => SizeZoomSelector(); }

        /// <summary>
        /// Width is the widest label plus arrow room (the larger of scroll bar width and font
        /// height) plus 8 px scaled by DPI; at 144 DPI the extra is ceil(12) = 12. The parent panel
        /// then gets a minimum height that fits the box and its margins.
        /// </summary>
        private void SizeZoomSelector()
        {
            if (!zoom.IsHandleCreated) return;
            using (Graphics graphics = zoom.CreateGraphics())
            {
                int longest = 0;
                foreach (int percent in ZoomPercentages) longest = Math.Max(longest,
                    TextRenderer.MeasureText(graphics, percent + "%", zoom.Font).Width);
                zoom.Width = longest + Math.Max(SystemInformation.VerticalScrollBarWidth, zoom.Font.Height) +
                              (int)Math.Ceiling(8F * graphics.DpiX / 96F);
                if (zoom.Parent != null) zoom.Parent.MinimumSize = new Size(0,
                    Math.Max(zoom.Height, zoom.PreferredHeight) + zoom.Margin.Vertical);
            }
        }

        private static bool IsRuntimeUnavailable(Exception error)
        {
            // Walks the InnerException chain, so a wrapped runtime-missing error is still found;
            // only the first inner exception of each level is followed.
            for (Exception scan = error; scan != null; scan = scan.InnerException)
                if (scan is WebView2RuntimeNotFoundException) return true;
            return false;
        }

        private void ReleaseBrowser()
        {
            // The field is cleared before disposal so handlers of the old instance fail their
            // reference check; with nothing held, the call does nothing.
            ITimelessBrowser current = browser; browser = null;
            if (current == null) return;
            content.Controls.Remove(current.Control); current.Dispose();
        }

        private void OpenExternal(Uri uri, bool explicitToolbar)
        {
            // A page link (explicitToolbar false) opens only if IsExternalLink accepts it. A
            // toolbar open also accepts internal URLs and the download page. Nothing opens once
            // the form is closed or the parent is gone.
            bool runtimeDownload = explicitToolbar && uri.AbsoluteUri == RuntimeDownloadPage.AbsoluteUri;
            if (closed || !parentAlive() ||
                (!runtimeDownload && (!explicitToolbar || !TimelessPolicy.IsInternal(uri.AbsoluteUri)) &&
                 !TimelessPolicy.IsExternalLink(uri.AbsoluteUri))) return;
            // A failed shell launch is caught and its message shown in the status bar.
            try { openExternal(uri); status.Text = runtimeDownload ? "已開啟微軟下載頁。請選 Evergreen Bootstrapper，完成安裝後回來按「重新載入」。" : "已在預設瀏覽器開啟連結。"; }
            catch (Exception error) { status.Text = "無法開啟瀏覽器：" + error.Message; }
        }

        private static Icon LoadWindowIcon()
        {
            // A missing resource throws. A clone is returned so the stream and source icon can be
            // disposed here; Shutdown disposes the clone.
            using (Stream stream = typeof(TimelessForm).Assembly.GetManifestResourceStream("Elvivia.Timeless.app.ico") ??
                throw new InvalidOperationException("找不到 ELVIVIA 圖示。"))
            using (Icon source = new Icon(stream))
            {
                return (Icon)source.Clone();
            }
        }

        internal void PollParent()
        {
            // Called by the timer and after async steps; exiting makes OnFormClosing let this
            // Close through instead of hiding.
            if (!closed && !parentAlive())
            {
                exiting = true; Close();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A user close while the parent lives only hides the window, so it can be shown again;
            // any other close marks exiting so later closes pass.
            if (!exiting && e.CloseReason == CloseReason.UserClosing && parentAlive())
            {
                e.Cancel = true; Hide(); return;
            }
            exiting = true; base.OnFormClosing(e);
        }

        private void Shutdown()
        {
            if (closed) return;
            closed = true; ready = false;
            // Cancels before disposing so a running installer sees cancellation; the timer is
            // stopped so PollParent no longer runs.
            lifetime.Cancel();
            lifetime.Dispose();
            parentTimer.Stop(); parentTimer.Dispose(); ReleaseBrowser(); windowIcon.Dispose();
        }

        /// <summary>
        /// Shutdown also runs here, so resources are released even if the form is disposed without
        /// FormClosed.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) Shutdown(); base.Dispose(disposing); }
    }
}
