/*
 * Polls the keyboard and mouse every 16 ms on the UI dispatcher and acts only while the foreground
 * window belongs to the game process that the controller reports. Each tick passes the Tab,
 * middle-button, PageUp and PageDown readings through the shared `ExileHotkeyState`. The result
 * decides whether to show the overlay, how far to page its layout clues, and whether to invoke the
 * middle-click callback. The overlay is a click-through, non-activating top-most window placed
 * inside the game's client area. It shows the area, route step, build hint and a page of layout
 * images. A separate nearly transparent window over its title row takes drags, which are stored as
 * fractions in the settings and saved on release. Call `Start` after construction; `Dispose` stops
 * the polling and closes the overlay.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Elvivia.Leveling
{
    internal sealed class ExileGameHotkeys : IDisposable
    {
        /// <summary>
        /// Read on every tick for the game process id, its start value and the feature settings, so
        /// changes to these take effect on the next poll.
        /// </summary>
        private readonly LevelingController controller;
        private readonly System.Action<nint> onMiddleClick;
        /// <summary>
        /// Carries hotkey state between ticks; its `Sample` result supplies the `Shown`, `Scroll`
        /// and `MiddleClick` values used below.
        /// </summary>
        private readonly ExileHotkeyState state = new ExileHotkeyState();
        /// <summary>
        /// Input priority with a 16 ms interval gives roughly 60 polls a second, and `Tick` runs on
        /// the dispatcher thread, so it may touch WPF windows directly.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer(DispatcherPriority.Input)
        { Interval = TimeSpan.FromMilliseconds(16) };
        /// <summary>
        /// Created lazily on the first shown sample, reused afterwards, and closed only in
        /// `Dispose`.
        /// </summary>
        private ExileTabOverlay? overlay;
        private bool disposed;

        internal ExileGameHotkeys(LevelingController controller, System.Action<nint> onMiddleClick)
        {
            this.controller = controller;
            this.onMiddleClick = onMiddleClick;
            timer.Tick += Tick;
        }

        internal void Start()
        {
            // After `Dispose` the timer stays stopped because the handler has already been
            // detached.
            if (!disposed) timer.Start();
        }

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")]
        private static extern nint GetForegroundWindow();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(nint window, out uint pid);
        /// <summary>
        /// The high bit 0x8000 of `GetAsyncKeyState` means the key or button is down at the moment
        /// of the call.
        /// </summary>
        private static bool Down(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;

        // Shift, Ctrl, Alt or either Windows key is held.
        private static bool Modified()
            => Down(16) || Down(17) || Down(18) || Down(91) || Down(92);

        private void Tick(object? sender, System.EventArgs args)
        {
            int target = controller.HotkeyGamePid;
            long start = controller.HotkeyGameStart;
            var game = IntPtr.Zero;
            // With no positive pid or start value, or with both features off, `game` stays zero,
            // so every input below reads as released.
            if (target > 0 && start > 0
                && (controller.Settings.TabOverlayEnabled || controller.Settings.VendorMiddleEnabled))
            {
                // Focus identity is owned by the controller's current run; never
                // accept a caller-supplied HWND as part of the hotkey state.
                var window = GetForegroundWindow();
                // `GetWindowThreadProcessId` returns 0 on failure; the window counts as the game
                // only when its owning process id matches the controller's.
                if (window != IntPtr.Zero
                    && GetWindowThreadProcessId(window, out uint pid) != 0
                    && pid == (uint)target)
                    game = window;
            }
            // Virtual keys 0x09 Tab, 0x04 middle mouse button, 0x21 PageUp and 0x22 PageDown are
            // forced false unless the game is foreground.
            bool tab = game != IntPtr.Zero && Down(0x09), middle = game != IntPtr.Zero && Down(0x04);
            bool pageUp = game != IntPtr.Zero && Down(0x21), pageDown = game != IntPtr.Zero && Down(0x22);
            // The modifier flag passed to `Sample` is true only when a modifier is held together
            // with one of these four inputs, so a modifier alone never sets it.
            bool pageKey = tab || middle || pageUp || pageDown;
            // Keep one target sample for the whole polling cycle. The overlay
            // and middle-click may only operate while the PoE window is
            // foreground; a background game must not own either side effect.
            var sample = state.Sample(game, target, start, tab,
                middle, pageKey && Modified(), controller.Settings.TabOverlayEnabled,
                controller.Settings.VendorMiddleEnabled, pageUp, pageDown);
            // Foreground is checked again because focus can change between the first query and
            // here; the overlay is then refreshed but kept hidden.
            if (sample.Shown)
            {
                overlay ??= new ExileTabOverlay();
                overlay.Refresh(controller, sample.Scroll);
                if (GetForegroundWindow() == game) overlay.Reveal(game);
                else overlay.Conceal();
            }
            else overlay?.Conceal();
            // The callback also requires a fresh foreground match, so a click sampled just before
            // focus left the game is dropped.
            if (sample.MiddleClick && GetForegroundWindow() == game) onMiddleClick(game);
        }

        public void Dispose()
        {
            // Repeated calls return here. Stopping the timer before detaching `Tick` and closing
            // the overlay means no tick can reach a closed window.
            if (disposed) return;
            disposed = true;
            timer.Stop();
            timer.Tick -= Tick;
            overlay?.Close();
            overlay = null;
        }
    }

    // The common tooltip/overlay pattern: click-through, no focus, top-most.
    internal sealed class ExileTabOverlay : Window
    {
        /// <summary>
        /// Clue images are paged four at a time, so 10 clues make 3 pages.
        /// </summary>
        private const int CluesPerPage = 4;
        private readonly TextBlock zone = LevelingWindow.Text("", 18, LevelingWindow.Gold, System.Windows.FontWeights.SemiBold);
        private readonly TextBlock route = LevelingWindow.Text("", 15, LevelingWindow.Ink);
        private readonly TextBlock gems = LevelingWindow.Text("", 14, LevelingWindow.Gold);
        private readonly TextBlock clueCaption = LevelingWindow.Text("", 13, LevelingWindow.Muted);
        private readonly System.Windows.Controls.Primitives.UniformGrid clues
            = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1 };
        /// <summary>
        /// Zero-based page index into `areaClues`; reset to 0 whenever the area changes.
        /// </summary>
        private int cluePage;
        private string[] areaClues = System.Array.Empty<string>();
        /// <summary>
        /// The `last*` fields cache what the labels were built from, so `Refresh` can skip
        /// rebuilding text when nothing changed.
        /// </summary>
        private string? lastArea;
        private string? lastMessage;
        private CampaignStep? lastStep;
        private PobSkillSet? lastSet;
        private PobBuild? lastBuild;
        private nint handle;
        /// <summary>
        /// Starting at `int.MinValue` guarantees the first `Reveal` always calls `SetWindowPos`.
        /// </summary>
        private int previousLeft = int.MinValue, previousTop = int.MinValue;
        private System.Windows.Window? dragHandle;
        private readonly System.Windows.Controls.DockPanel titleRow = new System.Windows.Controls.DockPanel();
        private readonly TextBlock dragHint = LevelingWindow.Text("拖曳移動", 12, LevelingWindow.Muted);
        private LevelingController? controller;
        /// <summary>
        /// `dragging` spans from a left press on the handle to its release; `moved` becomes true
        /// once the cursor leaves the press point and marks the settings for saving.
        /// </summary>
        private bool dragging, moved;
        /// <summary>
        /// `grabX` and `grabY` are the cursor's offset from the overlay's top-left at the press, so
        /// the window keeps its position under the cursor while dragged.
        /// </summary>
        private int startCursorX, startCursorY, grabX, grabY;

        internal ExileTabOverlay()
        {
            Title = "ELVIVIA 拓荒提示";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = 452;
            ShowActivated = false;
            ShowInTaskbar = false;
            Focusable = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;

            var panel = new System.Windows.Controls.StackPanel();
            titleRow.Margin = new System.Windows.Thickness(0, 0, 0, 5);
            dragHint.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            dragHint.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            System.Windows.Controls.DockPanel.SetDock(dragHint, System.Windows.Controls.Dock.Right);
            titleRow.Children.Add(dragHint);
            zone.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
            titleRow.Children.Add(zone);
            panel.Children.Add(titleRow);
            foreach (var text in new[] { route, gems, clueCaption })
            {
                text.Margin = new System.Windows.Thickness(0, 0, 0, 5);
                text.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
                panel.Children.Add(text);
            }
            route.MaxHeight = 86;
            gems.MaxHeight = 72;
            panel.Children.Add(clues);
            Content = new System.Windows.Controls.Border
            {
                Background = LevelingWindow.Brush("#EF15202A"),
                BorderBrush = LevelingWindow.Gold, BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(13), Child = panel
            };
            // Once the HWND exists, extended style index -20 (`GWL_EXSTYLE`) gains
            // `WS_EX_TRANSPARENT`, `WS_EX_NOACTIVATE` and `WS_EX_TOOLWINDOW`; clicks fall through
            // to the game, which is why dragging needs a separate window.
            SourceInitialized += (_, _) =>
            {
                handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                SetWindowLongPtr(handle, -20,
                    new IntPtr(((IntPtr)GetWindowLongPtr(handle, -20)).ToInt64() | 0x20 | 0x08000000 | 0x80));
            };
            // Closing mid-drag still persists a moved position.
            Closing += (_, _) => FinishDrag();
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        private static extern nint GetWindowLongPtr(nint hwnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(nint hwnd, out Box rect);
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(nint hwnd, out Box rect);
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out ScreenPoint point);
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(nint hwnd, ref ScreenPoint point);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            nint hwnd, nint after, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Field order matches the Win32 `RECT` and `POINT` layouts that the imported calls write
        /// into.
        /// </summary>
        private struct Box { internal int Left, Top, Right, Bottom; }
        private struct ScreenPoint { internal int X, Y; }

        /// <summary>
        /// Clues reload only on an area change or a nonzero page step; the text labels rebuild only
        /// when the area, step, message, build or skill set differs from the cached values.
        /// </summary>
        internal void Refresh(LevelingController controller, int pageDelta = 0)
        {
            this.controller = controller;
            // An unknown area maps to an empty string, so it compares equal across ticks instead
            // of rebuilding each time.
            string area = controller.AreaKnown ? controller.AreaId : "";
            bool changedArea = area != lastArea;
            if (changedArea || pageDelta != 0) SetClues(area, changedArea, pageDelta);
            var step = controller.CurrentStep;
            if (!changedArea && step == lastStep && controller.AreaMessage == lastMessage
                && controller.ImportedPob == lastBuild
                && controller.SelectedPobSet == lastSet) return;
            string message = controller.AreaKnown ? controller.AreaMessage : "等待遊戲區域資料";
            // When the area is known and the message equals the fixed text compared here, the
            // title shows the area id instead of that message.
            zone.Text = controller.AreaKnown && message == "目前區域未列入路線。"
                ? "目前區域　" + area : message;
            route.Text = controller.SelectedAct.Title + " · " + step.Title;
            // The objective is the first non-empty trimmed line of the step detail that does not
            // begin with the bracketed prefix; it is null when no line qualifies, and only the
            // step title is shown.
            string objective = step.Detail.Split('\n').Select(s => s.Trim()).FirstOrDefault(
                s => s.Length > 0 && !s.StartsWith("【天賦點】", System.StringComparison.Ordinal));
            if (objective != null) route.Text += "\n" + objective;
            gems.Text = controller.PobHint(step);
            // The hint line is collapsed when empty so it leaves no blank gap.
            gems.Visibility = gems.Text.Length == 0
                ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Caches are updated only after a full rebuild, keeping them consistent with the
            // displayed text.
            lastArea = area;
            lastStep = step;
            lastSet = controller.SelectedPobSet;
            lastBuild = controller.ImportedPob;
            lastMessage = controller.AreaMessage;
        }

        private void SetClues(string area, bool changedArea, int pageDelta)
        {
            try
            {
                // A new area returns to the first page; an empty area leaves the clue list empty.
                if (changedArea)
                {
                    cluePage = 0;
                    areaClues = System.Array.Empty<string>();
                    if (area.Length > 0) areaClues = ExileLayouts.BuiltInRootClues(area);
                }
                else
                {
                    // PageDown/PageUp is ignored while all clues already fit on one page.
                    if (areaClues.Length <= CluesPerPage) return;
                    // Ceiling division. `Math.Sign` makes any step move exactly one page, and
                    // adding `pages` keeps the modulus non-negative: with 10 clues, page 0 and a
                    // negative delta give (0 − 1 + 3) % 3 = 2, wrapping to the last page.
                    int pages = (areaClues.Length + CluesPerPage - 1) / CluesPerPage;
                    cluePage = (cluePage + System.Math.Sign(pageDelta) + pages) % pages;
                }
                clues.Children.Clear();
                clueCaption.Text = "";
                if (areaClues.Length != 0)
                {
                    // For 10 clues on page 2, `first` is 8 and `last` is min(12, 10) = 10, so the
                    // caption reads 9–10 of 10.
                    int first = cluePage * CluesPerPage;
                    int last = System.Math.Min(first + CluesPerPage, areaClues.Length);
                    // With fewer than four clues, the grid uses only as many columns as there are
                    // images.
                    clues.Columns = System.Math.Min(CluesPerPage, areaClues.Length);
                    clueCaption.Text = areaClues.Length <= CluesPerPage
                        ? "本區的候選布局"
                        : $"候選布局 {first + 1}–{last}／{areaClues.Length}　PgUp 上一頁／PgDn 下一頁";
                    foreach (string source in areaClues.Skip(first).Take(CluesPerPage))
                    {
                        var item = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(2) };
                        item.Children.Add(new System.Windows.Controls.Image
                        {
                            Source = ExileLayouts.ReadImage(source, 240),
                            Height = 78, Stretch = System.Windows.Media.Stretch.Uniform
                        });
                        var label = LevelingWindow.Text(ExileLayouts.LayoutKey(source), 12, LevelingWindow.Muted);
                        label.TextAlignment = System.Windows.TextAlignment.Center;
                        item.Children.Add(label);
                        clues.Children.Add(item);
                    }
                }
                else clueCaption.Text = area.Length == 0 ? "" : "這個區域沒有內建布局圖。";
            }
            catch (System.Exception ex)
                when (ex is System.IO.IOException || ex is System.FormatException
                    || ex is System.NotSupportedException)
            {
                // Only I/O, format and not-supported errors are caught here; the partly filled
                // grid is cleared and an error caption is shown, while other exceptions propagate
                // to the caller.
                clues.Children.Clear();
                clueCaption.Text = "本區的布局圖片無法載入。";
            }
            // The caption takes no space when it has no text.
            clueCaption.Visibility = clueCaption.Text.Length == 0
                ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        // SWP_NOACTIVATE|SWP_NOZORDER|SWP_NOSIZE. TopMost is already set.
        internal void Reveal(nint game)
        {
            // The client rect's `Right` and `Bottom` are its width and height in physical pixels;
            // a failed call or an empty client area, such as a minimized game, hides the overlay.
            if (!GetClientRect(game, out var board) || board.Right <= 0 || board.Bottom <= 0)
            {
                Conceal();
                return;
            }
            var origin = new ScreenPoint();
            // Converts the client origin (0,0) to screen coordinates, which anchor every position
            // below.
            if (!ClientToScreen(game, ref origin))
            {
                Conceal();
                return;
            }
            // Creates the HWND before `SetWindowPos` needs `handle`.
            if (handle == IntPtr.Zero)
                new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();

            // Client sizes are physical pixels while WPF sizes are device-independent; at 150%
            // scaling, `DpiScaleX` is 1.5.
            double dpiX = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
            double dpiY = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleY;
            // For a 1920×1080 client at 1.5 scale, the inset is min(16, 160) = 16, the width is
            // min(452, 1888 / 1.5) = 452, and `MaxHeight` is 1080 / 1.5 × 0.88 = 633.6.
            int inset = System.Math.Min(16, board.Right / 12);
            double width = System.Math.Max(1, System.Math.Min(452, (board.Right - 2 * inset) / dpiX));
            double height = System.Math.Max(1, board.Bottom / dpiY * 0.88);
            if (System.Math.Abs(Width - width) > 0.01) Width = width;
            if (System.Math.Abs(MaxHeight - height) > 0.01) MaxHeight = height;

            var content = (System.Windows.FrameworkElement)Content;
            content.Measure(new System.Windows.Size(width, height));
            // Measuring first yields the real content height. With the numbers above, `maxLeft` is
            // 1920 − ceil(678) = 1242, and `maxTop` uses the smaller of the desired height and the
            // height cap.
            int maxLeft = System.Math.Max(0, board.Right - (int)System.Math.Ceiling(width * dpiX));
            int maxTop = System.Math.Max(0, board.Bottom - (int)System.Math.Ceiling(
                System.Math.Min(height, content.DesiredSize.Height) * dpiY));
            // The drag is applied before the position is computed, so the fractions it stores take
            // effect on this same reveal.
            if (dragging && GetCursorPos(out var cursor))
                UpdateDragPosition((GetAsyncKeyState(0x01) & 0x8000) != 0,
                    cursor.X, cursor.Y, origin.X, origin.Y, maxLeft, maxTop);
            // A stored fraction scales across the free range, so 0.5 gives origin + 621. Without
            // one, the overlay sits at the right edge minus the inset, at origin + 1226.
            int left = origin.X + (controller?.Settings.TabOverlayX is double fractionX
                ? (int)System.Math.Round(fractionX * maxLeft)
                : System.Math.Max(0, maxLeft - inset));
            // The default top is min(`maxTop`, min(55, `Bottom` / 12)), which is 55 for a
            // 1080-pixel-tall client.
            int top = origin.Y + (controller?.Settings.TabOverlayY is double fractionY
                ? (int)System.Math.Round(fractionY * maxTop)
                : System.Math.Min(maxTop, System.Math.Min(55, board.Bottom / 12)));
            // Moves only when hidden or when the position changed, with `SWP_NOSIZE`,
            // `SWP_NOZORDER` and `SWP_NOACTIVATE`; if the move fails, the overlay is hidden.
            if (!IsVisible || left != previousLeft || top != previousTop)
            {
                if (!SetWindowPos(handle, IntPtr.Zero, left, top, 0, 0, 0x0010 | 0x0004 | 0x0001))
                {
                    Conceal();
                    return;
                }
                previousLeft = left;
                previousTop = top;
            }
            // `ShowActivated` is false, so showing the overlay does not take focus from the game.
            if (!IsVisible) Show();
            SyncDragHandle();
        }

        // A nearly transparent window laid over the title row takes the drag
        // without activating.
        private void SyncDragHandle()
        {
            // Until the title row has been laid out there is nothing to cover, and a later
            // `Reveal` retries.
            if (titleRow.ActualWidth <= 0 || titleRow.ActualHeight <= 0) return;
            if (dragHandle == null)
            {
                // An alpha of 1 keeps the window practically invisible but still hit-testable,
                // whereas fully transparent pixels of a transparent window let clicks through.
                dragHandle = new System.Windows.Window
                {
                    Owner = this, Title = "拓荒提示標題列", ShowInTaskbar = false, ShowActivated = false,
                    Focusable = false, Topmost = true, WindowStyle = System.Windows.WindowStyle.None,
                    ResizeMode = System.Windows.ResizeMode.NoResize, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Width = 1, Height = 1, AllowsTransparency = true,
                    Cursor = System.Windows.Input.Cursors.SizeAll,
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(1, 0, 0, 0))
                };
                nint dragPanel = new System.Windows.Interop.WindowInteropHelper(dragHandle).EnsureHandle();
                // Unlike the overlay, this window omits `WS_EX_TRANSPARENT`, so it receives the
                // mouse, yet stays non-activating and out of the taskbar.
                SetWindowLongPtr(dragPanel, -20,
                    new IntPtr(((IntPtr)GetWindowLongPtr(dragPanel, -20)).ToInt64() | 0x08000000 | 0x80));
                // Routes this window's messages to `HandleDragMessage`.
                System.Windows.Interop.HwndSource.FromHwnd(dragPanel)
                    .AddHook(HandleDragMessage);
            }
            var topLeft = titleRow.PointToScreen(new System.Windows.Point(0, 0));
            var bottomRight = titleRow.PointToScreen(new System.Windows.Point(
                titleRow.ActualWidth, titleRow.ActualHeight));
            // Flooring the corner and ceiling the far edge make the handle cover the whole title
            // row in physical pixels.
            int x = (int)System.Math.Floor(topLeft.X), y = (int)System.Math.Floor(topLeft.Y);
            int width = (int)System.Math.Ceiling(bottomRight.X) - x;
            int height = (int)System.Math.Ceiling(bottomRight.Y) - y;
            if (!dragHandle.IsVisible) dragHandle.Show();
            nint handle = new System.Windows.Interop.WindowInteropHelper(dragHandle).Handle;
            // Resizes or moves the handle only when its current rect differs, without activating
            // it or changing its z-order.
            if (!GetWindowRect(handle, out var current) || current.Left != x
                || current.Top != y || current.Right != x + width
                || current.Bottom != y + height)
                SetWindowPos(handle, IntPtr.Zero, x, y, width, height, 0x0004 | 0x0010);
        }

        // The handle never takes activation; a left press starts the drag.
        private nint HandleDragMessage(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
        {
            // Returning `MA_NOACTIVATE` (3) for `WM_MOUSEACTIVATE` keeps a click on the handle
            // from pulling focus away from the game.
            const int MouseActivate = 0x0021, LButtonDown = 0x0201, NoActivate = 3;
            if (message == MouseActivate)
            {
                handled = true;
                return new IntPtr(NoActivate);
            }
            // There is no mouse capture here; after the press, cursor movement is tracked by
            // polling in `Reveal`.
            if (message == LButtonDown && GetCursorPos(out var cursor))
            {
                BeginDrag(cursor.X, cursor.Y);
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void BeginDrag(int cursorX, int cursorY)
        {
            // A drag needs a controller to store settings in and a visible overlay whose rect
            // defines the grab offset.
            if (controller == null || !IsVisible || !GetWindowRect(handle, out var windowRect)) return;
            startCursorX = cursorX; startCursorY = cursorY;
            // A press at (1500, 200) on an overlay whose top-left is (1400, 180) gives a grab
            // offset of (100, 20).
            grabX = cursorX - windowRect.Left; grabY = cursorY - windowRect.Top;
            dragging = true; moved = false;
        }

        // The left button is sampled on each reveal, so releasing it ends the drag.
        private void UpdateDragPosition(bool leftDown, int cursorX, int cursorY, int originX, int originY,
            int rangeX, int rangeY)
        {
            if (!dragging || controller == null) return;
            // A press and release without cursor movement writes no settings and so triggers no
            // save.
            if (cursorX != startCursorX || cursorY != startCursorY || moved)
            {
                var settings = controller.Settings;
                // The fraction is the new window left, relative to the client, over the free
                // range. With a grab offset of 100, origin 0 and range 1242, a cursor at 1342
                // gives 1.0. A zero range keeps the stored value or defaults to the right or top
                // edge.
                double fractionX = rangeX <= 0 ? settings.TabOverlayX ?? 1
                    : (double)(cursorX - grabX - originX) / rangeX;
                double fractionY = rangeY <= 0 ? settings.TabOverlayY ?? 0
                    : (double)(cursorY - grabY - originY) / rangeY;
                // Clamped to 0..1, so a drag beyond the client edge pins the overlay to that edge.
                settings.TabOverlayX = System.Math.Max(0, System.Math.Min(1, fractionX));
                settings.TabOverlayY = System.Math.Max(0, System.Math.Min(1, fractionY));
                moved = true;
            }
            // Releasing the left button ends the drag on the same poll that applies the final
            // position.
            if (!leftDown) FinishDrag();
        }

        private void FinishDrag()
        {
            // Saves only when the position changed. The hint shows the normal text on success and
            // an error text on I/O, access or argument failures; other exceptions propagate.
            dragging = false;
            if (!moved || controller == null) return;
            moved = false;
            try { controller.Save(); dragHint.Text = "拖曳移動"; }
            catch (System.Exception ex)
                when (ex is System.IO.IOException || ex is System.UnauthorizedAccessException
                    || ex is System.ArgumentException)
            { dragHint.Text = "位置暫時無法儲存"; }
        }

        internal void Conceal()
        {
            // The drag is finished first so a moved position is saved even when the overlay hides
            // mid-drag; the handle is hidden along with the overlay.
            FinishDrag();
            if (dragHandle?.IsVisible == true) dragHandle.Hide();
            if (IsVisible) Hide();
        }
    }
}
