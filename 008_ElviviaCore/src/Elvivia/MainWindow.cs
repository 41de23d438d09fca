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
            // "開始" must stay the first key, because Connection drops the first key to list the
            // feature pages.
            pages["開始"] = () => new GatePage();
            pages["藥水"] = PotionPage; pages["定時操作"] = TimedPage; pages["自動 ++"] = PlusPage; pages["快捷鍵"] = KeysPage;
            pages["藏身處暫停"] = HideoutPage; pages["一鍵存倉"] = StashPage; pages["製作專區"] = CraftPage;
            pages["自動通牒"] = UltimatumPage; pages["五換一"] = TradeAutomationPage;
            pages["永恆珠寶"] = () => new TimelessPage(engine); pages["拓荒助手"] = () => new LevelingPage(engine); pages["Ctrl+C 查價"] = () => new TradePage(engine);
            navigation.SelectionChanged += (_, _) => ShowPage(navigation.SelectedItem as string);

            var refresh = Ui.Button("重新整理", "\uE72C");
            refresh.Click += (_, _) => RefreshWindows();
            // The same button disconnects when connected and otherwise connects the selected
            // window, which may be null.
            connect.Click += (_, _) => { if (engine.Connected) engine.Disconnect(); else engine.Connect(windows.SelectedItem as PoeWindow); };
            var serial = Ui.Field("", "輸入雲端授權序號", true); serial.Width = 260;
            var activate = Ui.Button("啟用序號", "\uE8D7");
            activate.Click += async (_, _) => { await RuntimeLicense.Client.ActivateAsync(serial.Text); ShowLicense(); };

            var skill = new KeyField(false) { Key = engine.KeyConfig["skill"], Width = 80 };
            var saveSkill = Ui.Button("儲存技能鍵", "\uE74E");
            saveSkill.Click += (_, _) => SaveSkill(skill.Key);

            var top = new DockPanel { Margin = new Thickness(16, 12, 16, 8) };
            var gameBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            gameBar.Children.Add(Ui.Label("技能鍵", 50)); gameBar.Children.Add(skill); gameBar.Children.Add(saveSkill);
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

            // Engine events are posted to the dispatcher, so they may be raised on any thread.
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
            // The window list and licence load only after the window is shown. The licence line
            // updates once InitializeAsync finishes.
            Loaded += async (_, _) => { RefreshWindows(); Connection(false, "尚未連接 POE"); await RuntimeLicense.Client.InitializeAsync(); ShowLicense(); };
            Closed += (_, _) => engine.Shutdown();
        }

        public void SetStatus(string text) { status.Text = text; }

        /// <summary>
        /// The skill key belongs to the top bar: it is saved with the whole [按鍵設定] table, which
        /// the keys page then keeps.
        /// </summary>
        void SaveSkill(string key)
        {
            try
            {
                // The whole key table is validated with only "skill" replaced. KeyConfig changes
                // only after the write succeeds, so a failed save leaves the keys in memory as
                // they were.
                var clean = Engine.ValidateKeys(new Dictionary<string, string>(engine.KeyConfig) { ["skill"] = key });
                engine.Settings.WriteBatch(clean.Select(kv => ("按鍵設定", kv.Key, kv.Value)), "key-settings");
                engine.KeyConfig = clean;
                SetStatus("技能鍵已儲存：" + Keys.Display(clean["skill"]));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException) { SetStatus("技能鍵未儲存：" + ex.Message); }
        }

        /// <summary>The potion, timed and "++" rows are saved together by Engine.ApplySettings.</summary>
        Button ApplySettings()
        {
            var apply = Ui.Button("套用並儲存", "\uE74E", true);
            // This passes the engine's current keyword text and log path, so these pages save them
            // unchanged.
            apply.Click += (_, _) => SetStatus(engine.ApplySettings(engine.KeywordText, engine.LogPath) ? "設定已套用並儲存" : "設定未儲存");
            return apply;
        }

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
            // Setting index 0 raises SelectionChanged, which shows the first allowed page.
            navigation.ItemsSource = connected ? pages.Keys.Skip(1).ToList() : new List<string> { "開始" };
            navigation.SelectedIndex = 0;
        }

        /// <summary>
        /// Every selection builds a new page, so no page keeps state between visits.
        /// </summary>
        void ShowPage(string? name) { if (name != null && pages.TryGetValue(name, out var build)) page.Content = build(); }

        Window? alert;
        void ShowAlert(string title, string body, double seconds, bool info)
        {
            // Only one alert exists at a time, and a new one closes the previous one.
            alert?.Close();
            alert = new Window { Owner = this, Title = title, Width = 420, SizeToContent = SizeToContent.Height, Topmost = true, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = Background, Content = new Border { Padding = new Thickness(18), Child = Ui.Text(body, 14) } };
            alert.Show();
            // Captured so the delayed close targets this alert, not a later one stored in the
            // field.
            var shown = alert;
            // With zero or negative seconds the alert stays until HideAlertRequested or a newer
            // alert closes it.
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
                // This keeps the checkbox in step when the engine changes Enabled itself.
                Ui.Watch(row, "Enabled", () => toggle.IsChecked = row.Enabled);
                var mode = Ui.Combo(new[] { "間隔", "生命低於", "魔力低於" }, row.Mode).TwoWay(Selector.SelectedIndexProperty, row, "Mode");
                var unit = Ui.Combo(new[] { "點", "％" }, row.Unit).TwoWay(Selector.SelectedIndexProperty, row, "Unit");
                body.Children.Add(Ui.Row((toggle, 200), (mode, 110), (Ui.Field(row.Threshold, "數值門檻").TwoWay(TextBox.TextProperty, row, "Threshold"), 90), (unit, 70),
                    (Ui.Label("間隔秒"), 60), (Ui.Field(row.Interval, "0.1 到 3600 秒").TwoWay(TextBox.TextProperty, row, "Interval"), 80)));
            }
            body.Children.Add(Ui.Note("勾選後才開始；只在指定 POE 於前景、區域已核實時喝藥水。"));
            body.Children.Add(ApplySettings());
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
            body.Children.Add(ApplySettings());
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
            foreach (var action in Engine.ShortcutActions.Concat(Engine.FlaskActions))
            {
                // Only shortcut actions get a KeyField built with true. A key missing from the
                // table shows as blank.
                var field = new KeyField(Engine.ShortcutActions.Contains(action)) { Key = engine.KeyConfig.TryGetValue(action, out var key) ? key : "" };
                fields[action] = field;
                body.Children.Add(Ui.Row((Ui.Label(action), 140), (field, 200)));
            }
            var apply = Ui.Button("套用並儲存", "\uE74E", true);
            // An empty string from ApplyKeys means success. Potions and timed rows must then be
            // ticked again.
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
            Directory.CreateDirectory(Craft.WorkDir);
            var output = Ui.Note("", 8);
            var sources = new[] { "stash", "backpack" };
            var source = Ui.Combo(new[] { "倉庫目前頁面", "角色背包" }, 0, "通貨來源");
            // An index of -1 falls back to "stash". The worker receives the selected game window's
            // pid and start time.
            string Identity() => " --pid " + engine.Selected.Pid + " --started " + engine.Selected.Started + " --currency-source " + sources[Math.Max(0, source.SelectedIndex)];
            // The fixed modes, then one per essence that the last backpack read found.
            var essences = new List<(string Id, string Score)>();
            var mode = Ui.Combo(Craft.FixedModes, 0);
            // With no selection, the first fixed mode is used.
            string Mode() => Craft.ModeKey(Math.Max(0, mode.SelectedIndex), essences);
            var list = Ui.Button("讀取背包", "\uE8FD");
            list.Click += async (_, _) =>
            {
                var result = Craft.ParseList(await Craft.Run(engine.BaseDir, "--list 1" + Identity(), Path.Combine(Craft.WorkDir, "list.ini")));
                if (!result.Ok) { output.Text = result.Message; return; }
                // The mode index is kept across the rebuild when it still exists, otherwise the
                // first fixed mode is chosen.
                int chosen = mode.SelectedIndex;
                essences.Clear(); essences.AddRange(result.Essences);
                mode.ItemsSource = Craft.FixedModes.Concat(essences.Select(e => Craft.EssenceName(e.Id) + " ×" + e.Score)).ToArray();
                mode.SelectedIndex = chosen < mode.Items.Count ? chosen : 0;
                output.Text = string.Join("\n", result.Items.Select(i => i.Position + "　" + i.Rarity + "　" + i.Base + "　" + i.Mods)) + "\n" + Craft.CurrencyText(result, Mode() != "magic");
            };
            var diag = Ui.Button("功能檢測", "\uE9D9");
            diag.Click += async (_, _) =>
            {
                var result = Craft.ParseDiag(await Craft.Run(engine.BaseDir, "--diag 1" + Identity(), Path.Combine(Craft.WorkDir, "diag.ini")));
                output.Text = result.Title + "\n" + result.Detail + "\n" + string.Join("\n", result.Rows.Select(r => (r.Ok ? "✔ " : "✖ ") + r.Name + "：" + r.Reason));
            };
            var targets = Ui.Field("0,0", "格子 欄,列；多件以 ; 分隔", true);

            // Rules are picked from the worker's stat texts and kept in the settings.
            var rules = Craft.ParseRules(engine.Settings.Read("製作", "詞綴規則", ""));
            void SaveRules()
            {
                try { engine.Settings.WriteBatch(new[] { ("製作", "詞綴規則", Craft.SaveRules(rules)) }, "craft-rules"); }
                catch (IOException ex) { SetStatus("詞綴規則未儲存：" + ex.Message); }
            }
            var stats = new List<CraftStat>();
            var query = Ui.Field("", "搜尋詞綴，例如 生命 或 抗性", true);
            var found = new ListBox { Height = 160, DisplayMemberPath = "TextValue" };
            // At most 300 matches are listed.
            void ShowStats() => found.ItemsSource = Craft.Filter(stats, query.Text).Take(300).ToList();
            query.TextChanged += (_, _) => ShowStats();
            TextBox BoundField(string tip)
            {
                var field = Ui.Field("", tip);
                // The red text is only a hint. Adding a rule checks the bounds again through
                // BoundsError.
                field.TextChanged += (_, _) => field.Foreground = Craft.ValidBound(field.Text) ? Ui.B("B.Ink") : Brushes.IndianRed;
                return field;
            }
            var min = BoundField("最小值，留白不限"); var max = BoundField("最大值，留白不限");
            var tiers = new[] { "", "1", "2", "3", "4", "5" };
            var tier = Ui.Combo(tiers.Select(Craft.TierText).ToArray(), 0, "階層");
            var role = Ui.Combo(new[] { "目標", "必要", "排除" }, 0);
            var ruleList = new StackPanel();
            void ShowRules()
            {
                ruleList.Children.Clear();
                foreach (var rule in rules)
                {
                    var on = new CheckBox { IsChecked = rule.Enabled, VerticalAlignment = VerticalAlignment.Center };
                    on.Click += (_, _) =>
                    {
                        // Magic mode allows two enabled rules; the third is refused.
                        if (on.IsChecked == true && !Craft.CanEnableRule(Mode(), rules, rule)) { on.IsChecked = false; SetStatus(Craft.SelectionError(Mode(), rules.Where(r => r.Enabled).Append(rule))); return; }
                        rule.Enabled = on.IsChecked == true; SaveRules();
                    };
                    var remove = Ui.Button("移除", "\uE74D");
                    remove.Click += (_, _) => { rules.Remove(rule); SaveRules(); ShowRules(); };
                    ruleList.Children.Add(Ui.Row((on, 30), (Ui.Text(rule.Display + "　" + string.Join(" ", new[] { rule.MinText, rule.MaxText, rule.TierText }.Where(t => t != ""))), 0), (remove, 90)));
                }
            }
            var add = Ui.Button("加入詞綴", "\uE710");
            add.Click += (_, _) =>
            {
                if (!(found.SelectedItem is CraftStat stat)) { SetStatus("請先在清單中選擇詞綴"); return; }
                string error = Craft.BoundsError(min.Text, max.Text);
                if (error != "") { SetStatus(error); return; }
                var rule = new CraftRule { Text = stat.Text, Min = min.Text.Trim(), Max = max.Text.Trim(), Tier = tiers[Math.Max(0, tier.SelectedIndex)], Required = role.SelectedIndex == 1, Bad = role.SelectedIndex == 2 };
                // A new rule starts unticked when the current mode allows no further enabled rule.
                rule.Enabled = Craft.CanEnableRule(Mode(), rules);
                if (!rule.Enabled) SetStatus("改造最多選 2 個詞綴；新詞綴先不勾選。");
                rules.Add(rule); SaveRules(); ShowRules();
            };
            ShowRules();

            var need = Ui.Field("1", "需命中幾條；0 為全部"); var maxOrbs = Ui.Field("50", "每件最多用幾顆通貨");
            var needPrefix = Ui.Field("0", "至少命中幾條前綴"); var needSuffix = Ui.Field("0", "至少命中幾條後綴"); var minQuant = Ui.Field("0", "地圖物品數量門檻（%）");
            var step = Ui.Toggle("單步"); var aug = Ui.Toggle("使用增幅石"); var transmute = Ui.Toggle("使用蛻變石"); var shift = Ui.Toggle("按住 Shift 連續使用");
            aug.IsChecked = true; transmute.IsChecked = true; shift.IsChecked = true;
            Craft.PlanInput Input() => new Craft.PlanInput
            {
                Targets = targets.Text.Trim(), CurrencySource = sources[Math.Max(0, source.SelectedIndex)], Mode = Mode(), Rules = rules.Where(r => r.Enabled).ToList(),
                Need = need.Text.Trim(), MaxOrbs = maxOrbs.Text.Trim(), NeedPrefix = needPrefix.Text.Trim(), NeedSuffix = needSuffix.Text.Trim(), MinQuant = minQuant.Text.Trim(),
                Step = step.IsChecked == true, UseAug = aug.IsChecked == true, UseTransmute = transmute.IsChecked == true, Shift = shift.IsChecked == true,
            };
            var summary = Ui.Note("");
            var check = Ui.Button("檢查條件", "\uE9D9");
            check.Click += (_, _) => summary.Text = Craft.StopSummary(Input());
            var start = Ui.Button("開始洗裝", "\uE768", true);
            start.Click += async (_, _) =>
            {
                // Stashing and crafting share the worker, so neither starts while the other runs.
                if (engine.CraftBusy || engine.Stashing) { SetStatus("製作或一鍵存倉進行中，請稍候。"); return; }
                var input = Input();
                summary.Text = Craft.StopSummary(input);
                string error = Craft.SelectionError(input.Mode, input.Rules);
                if (error == "") error = Craft.RuleBoundsError(input.Rules);
                if (error != "") { SetStatus(error); return; }
                var (plan, signature) = Craft.BuildPlan(input);
                string planFile = Path.Combine(Craft.WorkDir, "plan.txt"), stop = Path.Combine(Craft.WorkDir, "craft.stop"), status = Path.Combine(Craft.WorkDir, "craft.ini");
                File.WriteAllText(planFile, plan);
                // Old stop and status files go first, so a leftover stop marker cannot end the new
                // run and old progress is never shown as this run's.
                try { File.Delete(stop); } catch { }
                try { File.Delete(status); } catch { }
                // Busy is set before the worker starts and cleared in finally, whatever the
                // outcome.
                engine.CraftBusy = true; start.IsEnabled = false;
                try
                {
                    // This process's id goes as --parent along with the stop-file path.
                    using (var process = Craft.Start(engine.BaseDir, "--plan \"" + planFile + "\" --stop \"" + stop + "\" --parent " + System.Diagnostics.Process.GetCurrentProcess().Id + Identity() + " --out \"" + status + "\"", stop))
                    {
                        SetStatus("製作模組已啟動；移動滑鼠或 Esc 可中止。");
                        // Progress is reread from the status file every 250 ms until the worker
                        // exits.
                        while (!process.HasExited)
                        {
                            await Task.Delay(250);
                            output.Text = "進度 " + Craft.Read(status, "Progress") + "・本件已用 " + Craft.Read(status, "Used", "0") + " 顆\n" + Craft.Read(status, "Item");
                        }
                    }
                    string message = Craft.Read(status, "Message", "製作模組沒有回應。");
                    // The attempt count goes to the history only when the worker reported "done".
                    string history = Craft.Read(status, "State") == "done" ? Craft.HistoryAdd(signature, Craft.Read(status, "Attempts")) : "";
                    output.Text = message + (history != "" ? "\n" + history : "");
                    SetStatus("製作專區：" + message);
                    Craft.DoneSound();
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception) { SetStatus("製作模組無法執行：" + ex.Message); }
                finally { engine.CraftBusy = false; start.IsEnabled = true; }
            };
            var card = Ui.Card("製作專區", Stack(Ui.Row((list, 120), (diag, 120), (Ui.Label("通貨來源"), 70), (source, 160)),
                Ui.Row((Ui.Label("模式"), 60), (mode, 260), (Ui.Label("目標格"), 60), (targets, 0)),
                query, found, Ui.Row((Ui.Label("最小"), 40), (min, 80), (Ui.Label("最大"), 40), (max, 80), (tier, 110), (role, 90), (add, 120)), ruleList,
                Ui.Row((Ui.Label("需命中"), 50), (need, 50), (Ui.Label("最多顆數"), 70), (maxOrbs, 60), (Ui.Label("前綴"), 40), (needPrefix, 40), (Ui.Label("後綴"), 40), (needSuffix, 40), (Ui.Label("地圖數量"), 70), (minQuant, 50)),
                Ui.Row((step, 90), (aug, 130), (transmute, 130), (shift, 0)), Ui.Row((check, 120), (start, 140)), summary, output));
            card.Loaded += async (_, _) => { stats = await Craft.Stats(engine.BaseDir); ShowStats(); };
            return card;
        }

        UIElement UltimatumPage()
        {
            var toggle = Ui.Button("開始／停止自動通牒", "\uE768", true);
            var state = Ui.Note(engine.Ult.State);
            // Toggle returns the running task, so the state is shown once at the start and again
            // when it ends.
            toggle.Click += async (_, _) => { var run = engine.Ult.Toggle(); state.Text = engine.Ult.State; await run; state.Text = engine.Ult.State; };
            var hotkey = new KeyField(true) { Key = engine.KeyConfig["ultimatumAuto"] };
            var saveKey = Ui.Button("儲存快捷鍵", "\uE74E");
            saveKey.Click += (_, _) => { var error = engine.SetUltimatumHotkey(hotkey.Key); SetStatus(error == "" ? "自動通牒快捷鍵已儲存" : error); };
            // The modifier order, first chosen first; saved as version 3, which SavedOrder reads.
            var order = Ultimatum.SavedOrder(engine.Settings);
            var list = new ListBox { Height = 260 };
            void Show(int selected) { list.ItemsSource = order.Select(id => Ultimatum.ModifierById(id).Label).ToList(); list.SelectedIndex = selected; }
            void Move(int by)
            {
                // Nothing moves without a selection or past either end.
                int at = list.SelectedIndex, to = at + by;
                if (at < 0 || to < 0 || to >= order.Count) return;
                (order[at], order[to]) = (order[to], order[at]);
                Show(to);
            }
            Show(0);
            var up = Ui.Button("上移", "\uE70E"); up.Click += (_, _) => Move(-1);
            var down = Ui.Button("下移", "\uE70D"); down.Click += (_, _) => Move(1);
            var saveOrder = Ui.Button("儲存順序", "\uE74E", true);
            saveOrder.Click += (_, _) =>
            {
                // Order and version are written in one batch, so SavedOrder never sees one without
                // the other.
                try { engine.Settings.WriteBatch(new[] { ("自動通牒", "詞綴順序", string.Join(",", order)), ("自動通牒", "詞綴順序版本", "3") }, "ultimatum-order"); SetStatus("詞綴順序已儲存"); }
                catch (IOException ex) { SetStatus("詞綴順序未儲存：" + ex.Message); }
            };
            return Ui.Card("自動通牒", Stack(Ui.Note("依儲存的詞綴順序自動選擇通牒詞綴。", 0), toggle, state, Ui.Row((Ui.Label("快捷鍵"), 60), (hotkey, 160), (saveKey, 120)),
                Ui.Note("詞綴順序（越上面越優先選擇）"), list, Ui.Row((up, 100), (down, 100), (saveOrder, 120))));
        }

        UIElement TradeAutomationPage()
        {
            var start = Ui.Button("開始五換一", "\uE768", true);
            start.Click += async (_, _) => await engine.Trade.Start();
            var stop = Ui.Button("停止", "\uE71A");
            stop.Click += (_, _) => engine.Trade.Stop();
            // The kept-reward keywords: an item whose reward names one is never traded.
            var keywords = Ui.Field(Ultimatum.KeywordsText(engine.Settings), "以 | 分隔；留白使用預設", true);
            var saveKeywords = Ui.Button("儲存關鍵字", "\uE74E");
            saveKeywords.Click += (_, _) =>
            {
                // The typed text is normalised before saving, then reread, so the field shows what
                // was stored.
                try { engine.Settings.WriteBatch(new[] { ("自動通牒", "獎勵關鍵字", string.Join("|", Ultimatum.RewardKeywords(keywords.Text))) }, "reward-keywords"); keywords.Text = Ultimatum.KeywordsText(engine.Settings); SetStatus("保留關鍵字已儲存"); }
                catch (IOException ex) { SetStatus("保留關鍵字未儲存：" + ex.Message); }
            };
            var state = Ui.Note(engine.Trade.Busy ? "執行中" : "待命");
            var plan = Ui.Note("");
            Action<bool> busy = on => Dispatcher.BeginInvoke(new Action(() => { state.Text = on ? "執行中" : "待命"; start.IsEnabled = !on; }));
            Action<bool> finished = done => Dispatcher.BeginInvoke(new Action(() => state.Text = done ? "已完成" : "已中止"));
            Action<UltPlan> planned = p => Dispatcher.BeginInvoke(new Action(() => plan.Text = PlanText(p)));
            // Unsubscribed on Unloaded, so a rebuilt page does not leave handlers on a discarded
            // card.
            engine.Trade.BusyChanged += busy; engine.Trade.Finished += finished; engine.Trade.PlanChanged += planned;
            var card = Ui.Card("五換一", Stack(Ui.Note("開啟 NPC 販賣視窗與背包後按開始；接受由你手動按。", 0), Ui.Row((start, 140), (stop, 100)),
                Ui.Row((Ui.Label("保留關鍵字"), 90), (keywords, 0), (saveKeywords, 120)), state, plan));
            card.Unloaded += (_, _) => { engine.Trade.BusyChanged -= busy; engine.Trade.Finished -= finished; engine.Trade.PlanChanged -= planned; };
            return card;
        }

        /// <summary>The counts, the groups by tier and every skipped item with its reason.</summary>
        static string PlanText(UltPlan p)
        {
            // The header line, then one line per tier group, each kept item with its matched
            // keyword, and each skipped item with its reason.
            var lines = new List<string> { "共 " + p.Total + " 件：可交換 " + p.Eligible + "、保留 " + p.Protected + "、略過 " + p.SkippedCount + "、已分組 " + p.Grouped + "、剩餘 " + p.Remaining };
            lines.AddRange(p.Groups.Select(g => "怪物生命 " + g.Tier + "%：" + string.Join("、", g.Items.Select(i => i.Slot))));
            lines.AddRange(p.Kept.Select(k => "保留 " + k.Item.Slot + "：" + k.Result.Matched));
            lines.AddRange(p.Skipped.Select(k => "略過 " + k.Item.Slot + "：" + Ultimatum.ReasonText(k.Result.Reason)));
            return string.Join("\n", lines);
        }
    }
}
