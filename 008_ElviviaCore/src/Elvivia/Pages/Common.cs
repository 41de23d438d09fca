/*
 * Provides the WPF building blocks shared by the app's pages. KeyField is a read-only text box
 * that turns a key press into a key string, with "^", "!" and "+" prefixes for Ctrl, Alt and
 * Shift. GatePage and the ToolPage subclasses build their cards from Ui helpers, and the tool
 * pages pass the strings returned by engine calls to the main window's status bar. Ui looks up
 * styles and brushes by key in the application resources, so every named resource must exist
 * there. It also creates controls and wires up bindings.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Elvivia.Controls;
using Elvivia.Core;
using WinKey = System.Windows.Input.Key;

namespace Elvivia.Pages;

public sealed class KeyField : TextBox
{
    /// <summary>
    /// Never null, because the Key setter turns null into "". An empty string means no key is
    /// assigned.
    /// </summary>
    private string key = "";
    /// <summary>
    /// When true, the Ctrl/Alt/Shift prefixes are recorded, and a bare Backspace or Delete clears
    /// the key.
    /// </summary>
    private readonly bool modifiers;

    public string Key
    {
        get => key;
        // Text always follows key: an empty key shows the placeholder, and any other key shows the
        // Keys.Display form.
        set { key = value ?? ""; Text = key == "" ? "（未設定）" : Keys.Display(key); }
    }

    public KeyField(bool allowModifiers)
    {
        modifiers = allowModifiers;
        Style = Ui.S("Field");
        // Read-only, so typed characters never reach Text. The value changes only through OnKey or
        // the Key setter.
        IsReadOnly = true;
        Cursor = Cursors.Hand;
        IsReadOnlyCaretVisible = false;
        ToolTip = allowModifiers ? "點一下，再按想要的按鍵或組合鍵；Backspace 清除" : "點一下，再按想要的按鍵";
        // PreviewKeyDown runs before the TextBox handles the key, so OnKey can take over every key
        // press.
        PreviewKeyDown += OnKey;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // Marked handled up front so the TextBox ignores the key. Only the Tab branch gives it
        // back.
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // arrives as System with SystemKey F.
        var k = e.Key == WinKey.System ? e.SystemKey : e.Key;
        // A modifier or Windows key pressed alone is ignored, so the field waits for the real key
        // that goes with it.
        if (k is WinKey.LeftCtrl or WinKey.RightCtrl or WinKey.LeftAlt or WinKey.RightAlt or WinKey.LeftShift or WinKey.RightShift
            || k is >= WinKey.LWin and <= WinKey.RWin or >= WinKey.LeftAlt and <= WinKey.RightAlt)
            return;

        // Clearing happens only in modifier mode and only with no modifier held. Ctrl+Backspace is
        // recorded as a combination instead.
        if (modifiers && k is WinKey.Back or WinKey.Delete && Keyboard.Modifiers == ModifierKeys.None) { Key = ""; return; }
        if (k == WinKey.Tab) { e.Handled = false; return; }     // let Tab leave the field

        // Converts the WPF key to a Win32 virtual-key code and then to a name. An empty name
        // leaves Key unchanged and shows a status message.
        var name = Keys.Name(KeyInterop.VirtualKeyFromKey(k));
        if (name == "") { Ui.Main?.SetStatus("這個鍵無法使用，請換一個一般按鍵"); return; }
        // Single-character names are lowercased, so "A" becomes "a" even when Shift is held.
        // Longer names are kept as they are.
        if (name.Length == 1) name = name.ToLowerInvariant();
        var prefix = "";
        if (modifiers)
        {
            var m = Keyboard.Modifiers;
            // The prefix order is fixed as Ctrl, Alt, Shift, so Ctrl+Shift+A gives "^+a".
            prefix = (m.HasFlag(ModifierKeys.Control) ? "^" : "") + (m.HasFlag(ModifierKeys.Alt) ? "!" : "")
                     + (m.HasFlag(ModifierKeys.Shift) ? "+" : "");
        }
        Key = prefix + name;
    }
}

public sealed class GatePage : StackPanel
{
    public GatePage()
    {
        var body = new StackPanel();
        body.Children.Add(Ui.Text("歡迎使用 ELVIVIA 專業輔助", 17));
        var steps = new TextBlock
        {
            Style = Ui.S("T.Muted"), FontSize = 13.5, LineHeight = 26, Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "1. 先開啟 Path of Exile 並進入遊戲。\n" +
                   "2. 在右上角「遊戲視窗」選擇要輔助的 POE（沒有出現就按「重新整理」）。\n" +
                   "3. 按「連接 POE」，左側的功能就會解鎖。",
        };
        body.Children.Add(steps);
        // A null title gives the card no header text.
        Children.Add(Ui.Card(null, body));
    }
}

/// <summary>The three independent tool pages: Timeless, Leveling and Ctrl+C item lookup.</summary>
public abstract class ToolPage : StackPanel
{
    protected static UIElement Bullets(params string[] lines)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        foreach (var line in lines)
        {
            // The bullet is docked left and 18 wide. The text is the last child, so it fills the
            // remaining width and wraps inside it.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var mark = new TextBlock { Text = "•", Style = Ui.S("T.Base"), Foreground = Ui.B("B.Gold"), Width = 18 };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            row.Children.Add(new TextBlock { Text = line, Style = Ui.S("T.Muted"), TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>
    /// Builds a primary-style button aligned left instead of stretched, with the click handler
    /// already attached.
    /// </summary>
    protected static Button Action(string text, string icon, RoutedEventHandler click)
    {
        var b = Ui.Button(text, icon, true);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Padding = new Thickness(22, 0, 22, 0);
        b.Margin = new Thickness(0, 8, 0, 0);
        b.Click += click;
        return b;
    }

    protected static void Report(string message)
    {
        // An empty message means there is nothing to report, so the status stays as it is. Nothing
        // happens when the main window is not a MainWindow.
        if (message != "") Ui.Main?.SetStatus(message);
    }
}

public sealed class TimelessPage : ToolPage
{
    public TimelessPage(Engine engine)
    {
        var body = new StackPanel();
        body.Children.Add(Bullets("開啟程式內的繁體中文永恆珠寶工具，在獨立的小視窗裡查詢。",
            "視窗已經開著時，按下面的按鈕會把它叫回前景。", "斷開 POE 連接時會先收起；主程式結束時一起關閉。"));
        // OpenTimeless returns a message string, which goes straight to the status bar.
        body.Children.Add(Action("開啟永恆珠寶視窗", "\uE734", (_, _) =>
            Report(engine.Tools.OpenTimeless())));
        Children.Add(Ui.Card("永恆珠寶查詢", body));
    }
}

public sealed class LevelingPage : ToolPage
{
    public LevelingPage(Engine engine)
    {
        var body = new StackPanel();
        body.Children.Add(Bullets(
            "開啟拓荒助手後，切回已連接的 PoE 視窗即可使用以下快捷鍵。",
            "Tab 切換拓荒提示與本區布局。超過四張時，按 PgDn 看下一頁，按 PgUp 看上一頁。",
            "滑鼠中鍵查看 PoB 商店寶石。先在「匯入我的 PoB」選好技能組並套用，再到城鎮、藏身處或圖書館的 NPC 商店使用。"));
        // Both buttons open the same leveling tool, each on a different initial view.
        body.Children.Add(Action("開啟拓荒助手", "\uE7C1", (_, _) =>
            Report(engine.Tools.OpenLeveling(LevelingView.Route))));
        body.Children.Add(Action("匯入我的 PoB", "\uE8B5", (_, _) =>
            Report(engine.Tools.OpenLeveling(LevelingView.Pob))));
        Children.Add(Ui.Card("拓荒助手", body));
    }
}

public sealed class TradePage : ToolPage
{
    public TradePage(Engine engine)
    {
        var body = new StackPanel();
        var toggle = Ui.Toggle("啟用 POE 內 Ctrl+C 物品查價");
        // The toggle starts from the saved state. Changing it has no effect until "套用並儲存" is
        // clicked.
        toggle.IsChecked = engine.Capture.Enabled;
        toggle.Margin = new Thickness(0, 0, 0, 14);
        body.Children.Add(toggle);
        body.Children.Add(Bullets(
            "先選擇並連接 POE。滑鼠指著物品，按 Ctrl+C 後會開啟台服交易市集小視窗。",
            "預設自動取得最新一般賽季；可在查價視窗切換聯盟。其他程式的 Ctrl+C 不受影響。",
            "傳奇查同名物品，稀有裝備帶入可辨識詞綴；查價視窗會顯示未辨識的詞綴，可在官方市集調整條件。"));
        body.Children.Add(Action("套用並儲存", "\uE74E", (_, _) =>
        {
            // The shared Applying flag turns away a click while another apply is in progress.
            if (engine.Applying) { Report("正在套用設定，請稍後再試"); return; }
            var enabled = toggle.IsChecked == true;
            try
            {
                // The flag is set inside the try, so the finally block clears it even when
                // SaveEnabled throws.
                engine.Applying = true;
                engine.Capture.SaveEnabled(enabled);
                Report(enabled ? "Ctrl+C 查價已開啟：僅選定 POE 的前景視窗生效" : "Ctrl+C 物品查價已關閉");
            }
            catch (Exception ex)
            {
                Report("查價設定未完成：" + ex.Message);
            }
            finally
            {
                engine.Applying = false;
            }
            // Runs after the flag is cleared. Capture starts only when the box is checked and the
            // engine says the connection allows features.
            if (enabled && engine.ConnectionAllowsFeatures) engine.Capture.Start();
        }));
        Children.Add(Ui.Card("Ctrl+C 物品查價", body));
    }
}

/// <summary>Presentation helpers: style lookups, layout builders and the like.</summary>
public static class Ui
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource has
    /// another type.
    /// </summary>
    public static Style S(string key) => (Style)Application.Current.FindResource(key);
    public static Brush B(string key) => (Brush)Application.Current.FindResource(key);

    public static HeaderedContentControl Card(string title, object content) =>
        new() { Style = S("Card"), Header = title, Content = content };

    /// <summary>
    /// A width of NaN leaves the label auto-sized.
    /// </summary>
    public static TextBlock Label(string text, double width = double.NaN, TextAlignment align = TextAlignment.Left) =>
        new()
        {
            Text = text, Style = S("T.Muted"), Width = width, TextAlignment = align,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        };

    public static TextBlock Note(string text, double top = 6) => new()
    {
        Text = text, Style = S("T.Subtle"), Margin = new Thickness(0, top, 0, 0), TextWrapping = TextWrapping.Wrap,
    };

    public static TextBlock Text(string text, double size = 13) => new()
    {
        Text = text, Style = S("T.Base"), FontSize = size, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static Border Divider() => new()
    {
        Height = 1, Background = B("B.Border"), Margin = new Thickness(0, 2, 0, 10),
    };

    /// <summary>One grid row: each cell gets its own column, later cells a left gap.</summary>
    public static Grid Row(params (UIElement el, double width)[] cells)
    {
        // The 8-pixel bottom margin spaces out stacked rows.
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        int i = 0;
        foreach (var (el, width) in cells)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            { Width = width > 0 ? new GridLength(width) : new GridLength(1, GridUnitType.Star) });
            // Every cell after the first gets an 8-pixel left gap. Its top and bottom margins are
            // kept, and its right margin is set to 0.
            if (el is FrameworkElement fe && i > 0) fe.Margin = new Thickness(8, fe.Margin.Top, 0, fe.Margin.Bottom);
            Grid.SetColumn(el, i++);
            grid.Children.Add(el);
        }
        return grid;
    }

    public static ComboBox Combo(string[] items, int index, string tip = "")
    {
        var combo = new ComboBox { Style = S("Combo"), ItemsSource = items, SelectedIndex = index };
        if (tip != "") combo.ToolTip = tip;
        return combo;
    }

    public static TextBox Field(string text, string tip = "", bool left = false)
    {
        var box = new TextBox { Style = S("Field"), Text = text };
        if (left) box.HorizontalContentAlignment = HorizontalAlignment.Left;
        if (tip != "") box.ToolTip = tip;
        return box;
    }

    /// <summary>
    /// The icon string is stored in Tag, and Content holds only the text.
    /// </summary>
    public static Button Button(string text, string icon, bool primary = false, double width = double.NaN) => new()
    {
        Style = S(primary ? "Btn.Primary" : "Btn.Ghost"), Content = text, Tag = icon, Width = width,
    };

    public static CheckBox Toggle(string label, string key = "")
    {
        var box = new CheckBox { Style = S("Toggle") };
        SetToggleLabel(box, label, key);
        return box;
    }

    /// <summary>Label plus an inline keycap beside the text.</summary>
    public static void SetToggleLabel(CheckBox box, string label, string key)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new TextBlock { Text = label, Style = S("T.Base"), VerticalAlignment = VerticalAlignment.Center });
        // With an empty key, only the label is shown.
        if (key != "") stack.Children.Add(Keycap.Make(key));
        box.Content = stack;
    }

    /// <summary>Disabled unless the named bound field is true — keeps sub-options honest.</summary>
    public static T EnabledBy<T>(this T el, object source, string path) where T : FrameworkElement
    {
        // OneWay binding: the element's IsEnabled follows the bound value on the source and never
        // writes back to it.
        el.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding(path)
        { Source = source, Mode = System.Windows.Data.BindingMode.OneWay });
        return el;
    }

    public static T TwoWay<T>(this T el, DependencyProperty dp, object source, string path) where T : FrameworkElement
    {
        // The PropertyChanged trigger pushes each change to the source at once, instead of on the
        // control's default update trigger.
        el.SetBinding(dp, new System.Windows.Data.Binding(path)
        {
            Source = source, Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
        });
        return el;
    }

    public static void Watch(INotifyPropertyChanged source, string property, Action action) =>
        source.PropertyChanged += (_, e) => { if (e.PropertyName == property) action(); };

    /// <summary>
    /// Null when no main window is set or it is not a MainWindow, which is why callers use "?.".
    /// </summary>
    public static MainWindow Main => Application.Current.MainWindow as MainWindow;
}
