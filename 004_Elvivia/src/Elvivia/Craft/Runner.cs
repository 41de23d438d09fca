using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Elvivia.CloudHelpers;
using JalbeLio.LocalRuntime;

namespace Elvivia.Craft;

/// <summary>
/// The craft loop and the one-click stash: reads the backpack, decides, and clicks currency onto
/// the target items through the helper gate's owned inputs, writing progress to the status file.
/// </summary>
internal sealed class Runner
{
    private const ushort Shift = 0x10, Control = 0x11, Alt = 0x12, KeyC = 0x43, Escape = 0x1B;
    private readonly LocalGameSession game;
    private readonly int pid;
    private readonly ModTextCache cache;
    private readonly Status status;
    private readonly Plan plan;
    private readonly string stop;
    private readonly int parent;
    private Native.Point? placed;
    private string? held;
    private bool shiftDown;
    private string reason = "";

    internal Runner(LocalGameSession game, int pid, ModTextCache cache, Status status, Plan plan, string stop, int parent)
    {
        this.game = game; this.pid = pid; this.cache = cache; this.status = status; this.plan = plan; this.stop = stop; this.parent = parent;
    }

    /// <summary>
    /// One line per mod: kind, tier and the best known text (read, learned, or the affix name).
    /// </summary>
    internal static string Describe(List<ModText> mods, ModTextCache cache) =>
        string.Join("；", mods.Select(m => (m.Kind == "prefix" ? "前綴" : m.Kind == "suffix" ? "後綴" : "其他") + (m.Tier > 0 ? " T" + m.Tier : "") + " " +
            (m.Text.Length > 0 ? m.Text : cache.Get(m.Id) ?? (m.Name.Length > 0 ? m.Name : m.Id))));

    /// <summary>
    /// Whether the item already reaches the plan: right rarity, no Bad rule hit, enough positive
    /// rules with every required one, enough matched prefixes and suffixes, and for maps the
    /// quantity threshold.
    /// </summary>
    internal static bool Goal(Plan plan, CraftItem item)
    {
        bool rarity = plan.Mode == "magic" ? item.Rarity == 1 : item.Rarity == 2;
        if (!rarity || plan.Bad.Any(rule => item.Mods.Any(rule.Matches))) return false;
        var positive = plan.Rules.Where(rule => item.Mods.Any(rule.Matches)).ToList();
        int need = plan.Rules.Count == 0 ? 0 : plan.Need <= 0 ? plan.Rules.Count : Math.Min(plan.Need, plan.Rules.Count);
        if (positive.Count < need || plan.Rules.Any(rule => rule.Required && !positive.Contains(rule))) return false;
        var hits = item.Mods.Where(mod => plan.Rules.Any(rule => rule.Matches(mod))).ToList();
        if (hits.Count(m => m.Kind == "prefix") < plan.NeedPrefix || hits.Count(m => m.Kind == "suffix") < plan.NeedSuffix) return false;
        return plan.Mode != "map" || plan.MinQuant <= 0 || MapQuantity(item) >= plan.MinQuant;
    }

    /// <summary>
    /// The item quantity a map's mods add, read from their "物品數量" / "Item Quantity" lines.
    /// </summary>
    internal static int MapQuantity(CraftItem item) => item.Mods.SelectMany(m => m.Text.Split(new[] { " / " }, StringSplitOptions.None))
        .Where(line => line.Contains("物品數量") || line.IndexOf("Item Quantity", StringComparison.OrdinalIgnoreCase) >= 0)
        .Select(line => Regex.Match(line, @"\d+")).Where(m => m.Success).Sum(m => int.Parse(m.Value, CultureInfo.InvariantCulture));

    /// <summary>
    /// Why work on this item ends now, or null to use another orb: the stop file or the user, the
    /// parent's exit, the goal reached (the last orb counts), then the orb limit.
    /// </summary>
    internal static string? Decide(Plan plan, CraftItem item, int used, bool stopRequested, bool parentAlive) =>
        stopRequested ? "stop" : !parentAlive ? "parent" : Goal(plan, item) ? "met" : used >= plan.MaxOrbs ? "max" : null;

    /// <summary>
    /// The currency for the item's next step in the plan's mode.
    /// </summary>
    internal static string NextCurrency(Plan plan, CraftItem item) => plan.Mode switch
    {
        "magic" when item.Rarity == 0 => plan.UseTransmute ? "CurrencyUpgradeToMagic" : throw new InvalidOperationException("目標是白裝，但未允許使用蛻變石。"),
        "magic" when item.Rarity == 1 => plan.UseAug && item.Mods.Count < 2 ? "CurrencyAddModToMagic" : "CurrencyRerollMagic",
        "rare" when item.Rarity == 0 => "CurrencyUpgradeToRare",
        "rare" when item.Rarity == 1 => "CurrencyUpgradeMagicToRare",
        "rare" or "map" when item.Rarity == 2 => "CurrencyRerollRare",
        "map" when item.Rarity == 0 => "CurrencyUpgradeToRare",
        "essence" => item.Rarity == 0 ? plan.Essence : "CurrencyConvertToNormal",
        "map" when item.Rarity == 1 => "CurrencyConvertToNormal",
        _ => throw new InvalidOperationException("這件物品的稀有度不能用此模式製作。")
    };

    internal int Run()
    {
        status.Set("State", "running"); status.Set("Total", plan.Targets.Count.ToString(CultureInfo.InvariantCulture)); status.Flush();
        int met = 0, index = 0;
        try
        {
            foreach (var (x, y) in plan.Targets)
            {
                index++;
                string outcome = Craft(x, y, index);
                status.Log("第 " + index + " 件（" + (x + 1) + " 欄 " + (y + 1) + " 列）：" + (outcome == "met" ? "已達成" : outcome == "max" ? "已用完通貨上限" : "已停止"));
                if (outcome == "met") met++;
                if (outcome is "stop" or "parent") return Finish("stopped", "已停止：" + reason + "（達成 " + met + "/" + plan.Targets.Count + " 件）");
                if (plan.Step) break;
            }
            return Finish("done", "完成：達成 " + met + "/" + plan.Targets.Count + " 件。");
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) { return Finish("error", ex.Message); }
        finally { Release(); }
    }

    private string Craft(int x, int y, int index)
    {
        for (int used = 0; ; used++)
        {
            var items = game.CraftBackpack() ?? throw new InvalidOperationException("背包沒有開啟或無法讀取，請打開背包。");
            var item = Learn(items.FirstOrDefault(i => i.GridX == x && i.GridY == y)
                ?? throw new InvalidOperationException("找不到第 " + (x + 1) + " 欄 " + (y + 1) + " 列的物品。"));
            status.Set("Progress", index + "/" + plan.Targets.Count); status.Set("Used", used.ToString(CultureInfo.InvariantCulture));
            status.Set("Item", Describe(item.Mods, cache)); status.Flush();
            // Step mode uses at most one orb per run.
            var decision = Decide(plan, item, used, StopRequested(), ParentAlive()) ?? (plan.Step && used > 0 ? "max" : null);
            // Attempts is what the craft page records in its history for a met item.
            if (decision == "met") { status.Set("Attempts", used.ToString(CultureInfo.InvariantCulture)); status.Flush(); }
            if (decision != null) return decision;
            var currency = NextCurrency(plan, item);
            var stack = CraftCurrencyStock.Read(plan.CurrencySource, game.CraftStashCurrency, () => items).FirstOrDefault(c => c.Metadata == currency)
                ?? throw new InvalidOperationException("找不到可用的通貨：" + currency);
            Apply(stack, item, currency);
        }
    }

    /// <summary>
    /// Picks the currency up (or keeps the copy still held under Shift) and clicks it onto the item.
    /// </summary>
    private void Apply(CraftCurrency stack, CraftItem item, string currency)
    {
        if (!CraftHoldPolicy.CanReuse(held, currency, game.CraftCursorState()))
        {
            ReleaseShift(); held = null;
            MoveTo(stack.CenterX, stack.CenterY);
            CraftHoldPolicy.PickThenHold(plan.Shift, () => Click(Native.RightDown, Native.RightUp), () => WaitCursor(2), () =>
                { HelperGate.InputDown(Shift, () => Native.Key(Shift, true), () => Native.Key(Shift, false)); shiftDown = true; });
            held = currency;
        }
        MoveTo(item.CenterX, item.CenterY);
        Click(Native.LeftDown, Native.LeftUp);
        Thread.Sleep(120);
        if (!CraftHoldPolicy.PreserveCopy(plan.Shift, held != null, shiftDown, game.CraftCursorState())) { ReleaseShift(); held = null; }
    }

    /// <summary>
    /// Moves every backpack item outside the rightmost kept columns into the open stash with Ctrl+click.
    /// </summary>
    internal int StashAll(int columns)
    {
        status.Set("State", "running"); status.Flush();
        try
        {
            var items = (game.CraftBackpack() ?? throw new InvalidOperationException("背包沒有開啟或無法讀取，請打開背包與倉庫。"))
                .Where(i => Stashable(i, columns)).OrderBy(i => i.GridX).ThenBy(i => i.GridY).ToList();
            int moved = 0;
            foreach (var item in items)
            {
                if (StopRequested() || !ParentAlive()) return Finish("stopped", "已停止：" + reason + "（已存入 " + moved + " 件）");
                MoveTo(item.CenterX, item.CenterY);
                HelperGate.InputDown(Control, () => Native.Key(Control, true), () => Native.Key(Control, false));
                try { Click(Native.LeftDown, Native.LeftUp); } finally { HelperGate.InputUp(Control); }
                moved++;
                Thread.Sleep(60);
            }
            var left = game.CraftBackpack()?.Count(i => Stashable(i, columns));
            return Finish("done", "已存入 " + moved + " 件物品" + (left > 0 ? "，背包仍有 " + left + " 件未存入（倉庫可能已滿）。" : "。"));
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) { return Finish("error", ex.Message); }
        finally { Release(); }
    }

    /// <summary>
    /// Whether an item lies wholly left of the rightmost kept columns of the 12-column backpack;
    /// an item reaching into a kept column stays.
    /// </summary>
    internal static bool Stashable(CraftItem item, int columns) => item.GridX + item.Width <= 12 - Math.Min(12, Math.Max(0, columns));

    /// <summary>
    /// Fills mod texts from the cache, and copies the item's advanced text once when some are unknown.
    /// </summary>
    private CraftItem Learn(CraftItem item)
    {
        var mods = item.Mods.Select(m => m.Text.Length > 0 || cache.Get(m.Id) is not string known ? m : m with { Text = known }).ToList();
        if (mods.All(m => m.Text.Length > 0)) return item with { Mods = mods };
        MoveTo(item.CenterX, item.CenterY);
        Thread.Sleep(150);
        string copied = Copy();
        var blocks = AdvancedCopy.Parse(copied);
        foreach (var kind in new[] { "prefix", "suffix" })
        {
            var ofKind = blocks.Where(b => b.Kind == kind).ToList();
            var modsOfKind = mods.Where(m => m.Kind == kind).ToList();
            for (int i = 0; i < modsOfKind.Count; i++)
            {
                var block = ofKind.FirstOrDefault(b => b.Name == modsOfKind[i].Name) ?? (i < ofKind.Count ? ofKind[i] : null);
                if (block == null) continue;
                cache.Put(modsOfKind[i].Id, block.Text);
                mods[mods.IndexOf(modsOfKind[i])] = modsOfKind[i] with { Text = block.Text, Tier = modsOfKind[i].Tier > 0 ? modsOfKind[i].Tier : block.Tier };
            }
        }
        return item with { Mods = mods };
    }

    private string Copy()
    {
        System.Windows.Forms.Clipboard.Clear();
        HelperGate.InputDown(Control, () => Native.Key(Control, true), () => Native.Key(Control, false));
        HelperGate.InputDown(Alt, () => Native.Key(Alt, true), () => Native.Key(Alt, false));
        try { Native.Key(KeyC, true); Native.Key(KeyC, false); }
        finally { HelperGate.InputUp(Alt); HelperGate.InputUp(Control); }
        for (int i = 0; i < 20; i++)
        {
            Thread.Sleep(25);
            if (System.Windows.Forms.Clipboard.ContainsText()) return System.Windows.Forms.Clipboard.GetText();
        }
        throw new InvalidOperationException("無法複製物品詞綴，已停止。");
    }

    private void MoveTo(long clientX, long clientY)
    {
        IntPtr window;
        using (var process = Process.GetProcessById(pid)) window = process.MainWindowHandle;
        var point = new Native.Point { X = checked((int)clientX), Y = checked((int)clientY) };
        if (window == IntPtr.Zero || !Native.ClientToScreen(window, ref point)) throw new InvalidOperationException("找不到遊戲視窗，已停止。");
        HelperGate.Require();
        Native.SetCursorPos(point.X, point.Y);
        placed = point;
        Thread.Sleep(40);
    }

    private static void Click(uint down, uint up)
    {
        HelperGate.Require();
        Native.Mouse(down); Thread.Sleep(25); Native.Mouse(up);
    }

    private bool WaitCursor(byte state)
    {
        for (int i = 0; i < 20; i++) { if (game.CraftCursorState() == state) return true; Thread.Sleep(25); }
        return false;
    }

    /// <summary>
    /// The stop file, Esc, or the mouse moved away from where the loop put it.
    /// </summary>
    private bool StopRequested()
    {
        if (stop.Length > 0 && File.Exists(stop)) reason = "收到停止要求";
        else if ((Native.GetAsyncKeyState(Escape) & 0x8000) != 0) reason = "按下 Esc";
        else if (placed is Native.Point p && Native.GetCursorPos(out var now) && (Math.Abs(now.X - p.X) > 3 || Math.Abs(now.Y - p.Y) > 3)) reason = "滑鼠已移動";
        else return false;
        return true;
    }

    private bool ParentAlive()
    {
        if (parent <= 0) return true;
        try { using var process = Process.GetProcessById(parent); if (!process.HasExited) return true; }
        catch (ArgumentException) { }
        reason = "主程式已結束";
        return false;
    }

    private void ReleaseShift() { if (shiftDown) { HelperGate.InputUp(Shift); shiftDown = false; } }
    private void Release() { ReleaseShift(); HelperGate.ReleaseInputs(); }

    private int Finish(string state, string message)
    {
        status.Set("State", state); status.Set("Message", message); status.Log(message); status.Flush();
        return state == "error" ? 1 : 0;
    }
}
