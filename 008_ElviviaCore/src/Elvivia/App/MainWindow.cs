using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Elvivia.Core;
using Elvivia.Pages;

namespace Elvivia
{
    /// <summary>
    /// The main window: game-window choice and connection at the top right, the licence line and
    /// serial activation, the left navigation (the gate page until connected), the status bar,
    /// alerts and toasts.
    /// </summary>
    public sealed class MainWindow : Window
    {
        readonly Engine engine;
        readonly ComboBox windows = new ComboBox { Width = 300 };
        readonly Button connect = Ui.Button("連接 POE", "\uE71B", true);
        readonly TextBlock status = Ui.Text("就緒"), hideout = Ui.Note("", 0), license = Ui.Note("", 0);
        readonly ListBox navigation = new ListBox { Width = 170, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        readonly ContentControl page = new ContentControl();
        readonly Dictionary<string, Func<UIElement>> pages = new Dictionary<string, Func<UIElement>>();

        public MainWindow(Engine engine)
        {
            this.engine = engine;
            Title = "CSOOO專業輔助 — ELVIVIA"; Width = 1180; Height = 820; MinWidth = 960; MinHeight = 640;
            Background = new SolidColorBrush(Color.FromRgb(21, 26, 33));
            engine.OwnWindowActive = () => IsActive;
            pages["開始"] = () => new GatePage();
            pages["藥水"] = PotionPage; pages["定時操作"] = TimedPage; pages["自動 ++"] = PlusPage; pages["快捷鍵"] = KeysPage;
            pages["藏身處暫停"] = HideoutPage; pages["一鍵存倉"] = StashPage; pages["製作專區"] = CraftPage;
            pages["自動通牒"] = UltimatumPage; pages["五換一"] = TradeAutomationPage;
            pages["永恆珠寶"] = () => new TimelessPage(engine); pages["拓荒助手"] = () => new LevelingPage(engine); pages["Ctrl+C 查價"] = () => new TradePage(engine);
            navigation.SelectionChanged += (_, _) => ShowPage(navigation.SelectedItem as string);

            var refresh = Ui.Button("重新整理", "\uE72C");
            refresh.Click += (_, _) => RefreshWindows();
            connect.Click += (_, _) => { if (engine.Connected) engine.Disconnect(); else engine.Connect(windows.SelectedItem as PoeWindow); };
            var serial = Ui.Field("", "輸入雲端授權序號", true); serial.Width = 260;
            var activate = Ui.Button("啟用序號", "\uE8D7");
            activate.Click += async (_, _) => { await RuntimeLicense.Client.ActivateAsync(serial.Text); ShowLicense(); };

            var top = new DockPanel { Margin = new Thickness(16, 12, 16, 8) };
            var gameBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            gameBar.Children.Add(Ui.Label("遊戲視窗", 70)); gameBar.Children.Add(windows); gameBar.Children.Add(refresh); gameBar.Children.Add(connect);
            DockPanel.SetDock(gameBar, Dock.Right); top.Children.Add(gameBar);
            var licenseBar = new StackPanel();
            licenseBar.Children.Add(license);
            var activation = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
            activation.Children.Add(serial); activation.Children.Add(activate); licenseBar.Children.Add(activation);
            top.Children.Add(licenseBar);

            var bottom = new StackPanel { Margin = new Thickness(16, 6, 16, 10) };
            bottom.Children.Add(status); bottom.Children.Add(hideout);
            var root = new DockPanel();
            DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(bottom, Dock.Bottom); DockPanel.SetDock(navigation, Dock.Left);
            root.Children.Add(top); root.Children.Add(bottom); root.Children.Add(navigation);
            root.Children.Add(new ScrollViewer { Content = page, Padding = new Thickness(16, 0, 16, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;

            engine.Status += text => Dispatcher.BeginInvoke(new Action(() => SetStatus(text)));
            engine.HideoutStatus += text => Dispatcher.BeginInvoke(new Action(() => hideout.Text = text));
            engine.VitalsChanged += vitals => Dispatcher.BeginInvoke(new Action(() => hideout.ToolTip = vitals.Known ? "生命 " + vitals.Life + "／魔力 " + vitals.Mana : vitals.Reason));
            engine.ConnectionChanged += (connected, message) => Dispatcher.BeginInvoke(new Action(() => Connection(connected, message)));
            engine.Toast += (title, message, ok) => Dispatcher.BeginInvoke(new Action(() => SetStatus(title + "：" + message)));
            engine.PlusChanged += on => Dispatcher.BeginInvoke(new Action(() => SetStatus(on ? "自動 ++ 已開啟" : "自動 ++ 已關閉")));
            engine.StashChanged += busy => Dispatcher.BeginInvoke(new Action(() => SetStatus(busy ? "一鍵存倉進行中…" : "一鍵存倉已結束")));
            engine.AlertRequested += (title, body, seconds, info) => Dispatcher.BeginInvoke(new Action(() => ShowAlert(title, body, seconds, info)));
            engine.HideAlertRequested += () => Dispatcher.BeginInvoke(new Action(() => alert?.Close()));
            engine.ExitRequested += () => Dispatcher.BeginInvoke(new Action(Close));
            engine.Trade.StatusChanged += text => Dispatcher.BeginInvoke(new Action(() => SetStatus(text)));
            engine.Trade.ReadKeywords = () => Ultimatum.KeywordsText(engine.Settings);
            Loaded += async (_, _) => { RefreshWindows(); Connection(false, "尚未連接 POE"); await RuntimeLicense.Client.InitializeAsync(); ShowLicense(); };
            Closed += (_, _) => engine.Shutdown();
        }

        public void SetStatus(string text) { status.Text = text; }

        void ShowLicense() { license.Text = "授權：" + LicenseStatus.Current().StatusText; }

        void RefreshWindows()
        {
            try { windows.ItemsSource = engine.RefreshWindows(); windows.SelectedIndex = engine.Windows.Count > 0 ? 0 : -1; }
            catch (Exception ex) { SetStatus("無法列出遊戲視窗：" + ex.Message); }
            SetStatus(engine.Windows.Count > 0 ? "找到 " + engine.Windows.Count + " 個 POE 視窗" : "沒有找到 POE，請先開啟遊戲後按「重新整理」");
        }

        /// <summary>
        /// Until connected only the gate page shows; connecting unlocks every feature page.
        /// </summary>
        void Connection(bool connected, string message)
        {
            SetStatus(message);
            connect.Content = connected ? "斷開連接" : "連接 POE";
            navigation.ItemsSource = connected ? pages.Keys.Skip(1).ToList() : new List<string> { "開始" };
            navigation.SelectedIndex = 0;
        }

        void ShowPage(string? name) { if (name != null && pages.TryGetValue(name, out var build)) page.Content = build(); }

        Window? alert;
        void ShowAlert(string title, string body, double seconds, bool info)
        {
            alert?.Close();
            alert = new Window { Owner = this, Title = title, Width = 420, SizeToContent = SizeToContent.Height, Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Background, Content = new Border { Padding = new Thickness(18), Child = Ui.Text(body, 14) } };
            alert.Show();
            var shown = alert;
            if (seconds > 0) Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() => shown.Close())));
        }

        static StackPanel Stack(params UIElement[] children) { var stack = new StackPanel(); foreach (var child in children) stack.Children.Add(child); return stack; }

        UIElement PotionPage()
        {
            var body = new StackPanel();
            foreach (var row in engine.Flasks)
            {
                var toggle = Ui.Toggle(row.Label);
                toggle.IsChecked = row.Enabled;
                toggle.Click += (_, _) => SetStatus(engine.SetPotion(row, toggle.IsChecked == true));
                Ui.Watch(row, "Enabled", () => toggle.IsChecked = row.Enabled);
                var mode = Ui.Combo(new[] { "間隔", "生命低於", "魔力低於" }, row.Mode).TwoWay(Selector.SelectedIndexProperty, row, "Mode");
                var unit = Ui.Combo(new[] { "點", "％" }, row.Unit).TwoWay(Selector.SelectedIndexProperty, row, "Unit");
                body.Children.Add(Ui.Row((toggle, 200), (mode, 110), (Ui.Field(row.Threshold, "數值門檻").TwoWay(TextBox.TextProperty, row, "Threshold"), 90), (unit, 70),
                    (Ui.Label("間隔秒"), 60), (Ui.Field(row.Interval, "0.1 到 3600 秒").TwoWay(TextBox.TextProperty, row, "Interval"), 80)));
            }
            body.Children.Add(Ui.Note("勾選後才開始；只在指定 POE 於前景、區域已核實時喝藥水。"));
            return Ui.Card("藥水", body);
        }

        UIElement TimedPage()
        {
            var body = new StackPanel();
            foreach (var row in engine.Timed)
            {
                var toggle = Ui.Toggle("定時 " + row.Number);
                toggle.IsChecked = row.Enabled;
                toggle.Click += (_, _) => SetStatus(engine.SetTimed(row, toggle.IsChecked == true));
                Ui.Watch(row, "Enabled", () => toggle.IsChecked = row.Enabled);
                body.Children.Add(Ui.Row((toggle, 160), (Ui.Field(row.OutputText, "按鍵或 左鍵／右鍵／滾輪中鍵").TwoWay(TextBox.TextProperty, row, "OutputText"), 160),
                    (Ui.Label("每隔秒數"), 80), (Ui.Field(row.Seconds).TwoWay(TextBox.TextProperty, row, "Seconds"), 80)));
            }
            return Ui.Card("定時按鍵與滑鼠", body);
        }

        UIElement PlusPage()
        {
            var keywords = Ui.Field(engine.KeywordText, "以逗號分隔", true);
            var path = Ui.Field(engine.LogPath, "留白時自動尋找 Client.txt", true);
            var toggle = Ui.Toggle("自動回覆 ++", engine.KeyConfig["plus"]);
            toggle.IsChecked = engine.PlusEnabled;
            toggle.Click += (_, _) => engine.SetPlus(toggle.IsChecked == true);
            engine.PlusChanged += on => Dispatcher.BeginInvoke(new Action(() => toggle.IsChecked = on));
            var apply = Ui.Button("套用並儲存", "\uE74E", true);
            apply.Click += (_, _) => SetStatus(engine.ApplySettings(keywords.Text, path.Text) ? "關鍵字與日誌路徑已儲存" : "設定未儲存");
            return Ui.Card("聊天關鍵字自動 ++", Stack(toggle, Ui.Row((Ui.Label("關鍵字"), 90), (keywords, 0)), Ui.Row((Ui.Label("日誌路徑"), 90), (path, 0)), apply));
        }

        UIElement KeysPage()
        {
            var fields = new Dictionary<string, KeyField>();
            var body = new StackPanel();
            foreach (var action in Engine.ShortcutActions.Concat(Engine.FlaskActions).Concat(new[] { "skill" }))
            {
                var field = new KeyField(Engine.ShortcutActions.Contains(action)) { Key = engine.KeyConfig.TryGetValue(action, out var key) ? key : "" };
                fields[action] = field;
                body.Children.Add(Ui.Row((Ui.Label(action), 140), (field, 200)));
            }
            var apply = Ui.Button("套用並儲存", "\uE74E", true);
            apply.Click += (_, _) => { var error = engine.ApplyKeys(fields.ToDictionary(f => f.Key, f => f.Value.Key)); SetStatus(error == "" ? "按鍵已儲存；藥水與定時操作需重新勾選" : error); };
            body.Children.Add(apply);
            return Ui.Card("快捷鍵與藥水按鍵", body);
        }

        UIElement HideoutPage()
        {
            var toggle = Ui.Toggle("在藏身處暫停藥水與定時操作");
            toggle.IsChecked = engine.Reader.HideoutEnabled;
            toggle.Click += (_, _) => engine.SetHideoutEnabled(toggle.IsChecked == true);
            return Ui.Card("藏身處暫停", Stack(toggle, Ui.Note("以唯讀方式判斷目前區域，不會送出任何按鍵。")));
        }

        UIElement StashPage()
        {
            var run = Ui.Button("一鍵存倉", "\uE7B8", true);
            run.Click += async (_, _) => await engine.StashAll();
            return Ui.Card("一鍵存倉", Stack(Ui.Note("先開啟倉庫與背包；保留欄數在設定「製作／存倉保留欄」。", 0), run));
        }

        UIElement CraftPage()
        {
            var output = Ui.Note("", 8);
            string Identity() => " --pid " + engine.Selected.Pid + " --started " + engine.Selected.Started + " --currency-source stash";
            var list = Ui.Button("讀取背包", "\uE8FD");
            list.Click += async (_, _) =>
            {
                var result = Craft.ParseList(await Craft.Run(engine.BaseDir, "--list 1" + Identity(), Path.Combine(Craft.WorkDir, "list.ini")));
                output.Text = result.Message != "" ? result.Message : string.Join("\n", result.Items.Select(i => i.Position + "　" + i.Rarity + "　" + i.Base + "　" + i.Mods));
            };
            var diag = Ui.Button("功能檢測", "\uE9D9");
            diag.Click += async (_, _) =>
            {
                var result = Craft.ParseDiag(await Craft.Run(engine.BaseDir, "--diag 1" + Identity(), Path.Combine(Craft.WorkDir, "diag.ini")));
                output.Text = result.Title + "\n" + result.Detail + "\n" + string.Join("\n", result.Rows.Select(r => (r.Ok ? "✔ " : "✖ ") + r.Name + "：" + r.Reason));
            };
            var mode = Ui.Combo(Craft.FixedModes, 0);
            var targets = Ui.Field("0,0", "格子 欄,列；多件以 ; 分隔", true);
            var rules = new TextBox { Style = Ui.S("Field"), Height = 90, AcceptsReturn = true, HorizontalContentAlignment = HorizontalAlignment.Left, ToolTip = "每行一條目標詞綴，例如 +# 最大生命" };
            var start = Ui.Button("開始洗裝", "\uE768", true);
            start.Click += (_, _) =>
            {
                var input = new Craft.PlanInput { Targets = targets.Text.Trim(), Mode = new[] { "magic", "rare", "map" }[Math.Max(0, mode.SelectedIndex)],
                    Rules = rules.Text.Split('\n').Select(l => l.Trim()).Where(l => l != "").Select(l => new CraftRule { Text = l }).ToList() };
                string error = Craft.RuleBoundsError(input.Rules);
                if (error != "") { SetStatus(error); return; }
                Directory.CreateDirectory(Craft.WorkDir);
                string plan = Path.Combine(Craft.WorkDir, "plan.txt"), stop = Path.Combine(Craft.WorkDir, "craft.stop"), status = Path.Combine(Craft.WorkDir, "craft.ini");
                File.WriteAllText(plan, Craft.BuildPlan(input).Plan);
                try { File.Delete(stop); } catch { }
                Craft.Start(engine.BaseDir, "--plan \"" + plan + "\" --stop \"" + stop + "\" --parent " + System.Diagnostics.Process.GetCurrentProcess().Id + Identity() + " --out \"" + status + "\"", stop);
                SetStatus("製作模組已啟動；移動滑鼠或 Esc 可中止。");
            };
            return Ui.Card("製作專區", Stack(Ui.Row((list, 120), (diag, 120)), Ui.Row((Ui.Label("模式"), 60), (mode, 220), (Ui.Label("目標格"), 60), (targets, 0)), rules, start, output));
        }

        UIElement UltimatumPage()
        {
            var toggle = Ui.Button("開始／停止自動通牒", "\uE768", true);
            var state = Ui.Note(engine.Ult.State);
            toggle.Click += async (_, _) => { var run = engine.Ult.Toggle(); state.Text = engine.Ult.State; await run; state.Text = engine.Ult.State; };
            return Ui.Card("自動通牒", Stack(Ui.Note("依儲存的詞綴順序自動選擇通牒詞綴；快捷鍵 " + Keys.Display(engine.KeyConfig["ultimatumAuto"]) + "。", 0), toggle, state));
        }

        UIElement TradeAutomationPage()
        {
            var start = Ui.Button("開始五換一", "\uE768", true);
            start.Click += async (_, _) => await engine.Trade.Start();
            var stop = Ui.Button("停止", "\uE71A");
            stop.Click += (_, _) => engine.Trade.Stop();
            return Ui.Card("五換一", Stack(Ui.Note("開啟 NPC 販賣視窗與背包後按開始；接受由你手動按。", 0), Ui.Row((start, 140), (stop, 100))));
        }
    }
}
