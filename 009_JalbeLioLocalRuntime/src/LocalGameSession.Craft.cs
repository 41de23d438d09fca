using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Elvivia.Craft;
using Ui = JalbeLio.LocalRuntime.RecoveredLayout.Ui;
using CraftLayout = JalbeLio.LocalRuntime.RecoveredLayout.Craft;

namespace JalbeLio.LocalRuntime;

/// <summary>
/// The reads CraftWorker makes: the backpack with its mods, the open stash page's currency and the
/// cursor state, over the scanned (or restored) layout.
/// </summary>
public sealed partial class LocalGameSession
{
    /// <summary>
    /// The game global of the current layout, 0 when none is known; CraftWorker caches it per process.
    /// </summary>
    public long CraftGlobal => layout?.GameGlobalAddress ?? 0;

    /// <summary>
    /// Takes a cached game global when its chain still leads to an in-game UI root.
    /// </summary>
    public bool CraftRestoreGlobal(long global)
    {
        var restored = Follow(global, new SignatureResult(RecoveredLayout.GameGlobal.Name, null, 0, false, 0, "沿用快取位置"),
            new SignatureResult(RecoveredLayout.AccountName.Name, null, 0, false, 0, "未要求帳號名稱"), null, null,
            new List<string> { "結構位置沿用同一程序的快取。" }, CancellationToken.None);
        if (restored.GameUiRoot == null) return false;
        layout = restored;
        return true;
    }

    public byte? CraftCursorState() =>
        new RecoveredWorldReader.Reader(Memory, CancellationToken.None).Byte(Layout(CancellationToken.None).GameUiRoot, Ui.CursorState);

    /// <summary>
    /// Backpack items, or null when the backpack is closed or its list cannot be read whole.
    /// </summary>
    public List<CraftItem>? CraftBackpack()
    {
        var reader = new RecoveredWorldReader.Reader(Memory, CancellationToken.None);
        long? ui = Layout(CancellationToken.None).GameUiRoot;
        long? panel = reader.Pointer(ui, Ui.InventoryPanel);
        if (!Visible(reader, panel)) return null;
        return Items(reader, ui, reader.Pointer(panel, Ui.InventoryGrid), true);
    }

    /// <summary>
    /// Currency stacks on the open stash page; empty when the stash is closed or unreadable.
    /// </summary>
    public List<CraftCurrency> CraftStashCurrency()
    {
        var reader = new RecoveredWorldReader.Reader(Memory, CancellationToken.None);
        long? ui = Layout(CancellationToken.None).GameUiRoot;
        long? panel = reader.Pointer(ui, Ui.StashPanel);
        var items = Visible(reader, panel) ? Items(reader, ui, reader.Pointer(panel, CraftLayout.StashGrid), false) : null;
        return (items ?? new List<CraftItem>()).Where(i => i.Quantity is > 0)
            .Select(i => new CraftCurrency(i.Metadata.Substring(i.Metadata.LastIndexOf('/') + 1), i.Quantity!.Value, i.CenterX, i.CenterY)).ToList();
    }

    private static bool Visible(RecoveredWorldReader.Reader reader, long? widget) =>
        reader.Byte(widget, Ui.Visible) is byte flags && (flags & Ui.VisibleBit) != 0;

    private static float? Float(RecoveredWorldReader.Reader reader, long? address, int offset) =>
        reader.Bytes(address, offset, 4) is byte[] raw ? BitConverter.ToSingle(raw, 0) : null;

    private static List<CraftItem>? Items(RecoveredWorldReader.Reader reader, long? ui, long? grid, bool withMods)
    {
        float scale = Float(reader, ui, Ui.UiScale) is float s && s > 0 ? s : 1;
        if (reader.Pointer(grid, Ui.ItemsBegin) is not long begin || reader.Pointer(grid, Ui.ItemsEnd) is not long end ||
            end < begin || (end - begin) % 8 != 0 || (end - begin) / 8 > Ui.MaximumItems) return null;
        var items = new List<CraftItem>();
        for (long slot = begin; slot < end; slot += 8)
        {
            long? widget = reader.Pointer(slot, 0), item = reader.Pointer(widget, Ui.WidgetItem);
            string? metadata = reader.Unicode(reader.Pointer(item, Ui.ItemMetadata, 2));
            if (metadata == null || reader.Int32(widget, Ui.WidgetGridX) is not int x || reader.Int32(widget, Ui.WidgetGridY) is not int y ||
                Float(reader, widget, Ui.PositionX) is not float left || Float(reader, widget, Ui.PositionY) is not float top ||
                Float(reader, widget, Ui.SizeX) is not float width || Float(reader, widget, Ui.SizeY) is not float height) return null;
            long? mods = reader.Pointer(item, CraftLayout.ModsComponent);
            items.Add(new CraftItem(x, y, reader.Int32(item, Ui.ItemWidth) ?? 1, reader.Int32(item, Ui.ItemHeight) ?? 1, metadata,
                reader.Int32(mods, CraftLayout.Rarity) ?? -1, reader.Int32(item, Ui.ItemQuantity),
                (long)((left + width / 2) * scale), (long)((top + height / 2) * scale), withMods ? Mods(reader, mods) : new List<ModText>()));
        }
        return items;
    }

    private static List<ModText> Mods(RecoveredWorldReader.Reader reader, long? component)
    {
        var mods = new List<ModText>();
        if (reader.Pointer(component, CraftLayout.ExplicitBegin) is not long begin || reader.Pointer(component, CraftLayout.ExplicitEnd) is not long end ||
            end < begin || (end - begin) / CraftLayout.ModRecordSize > CraftLayout.MaximumMods) return mods;
        for (long record = begin; record + CraftLayout.ModRecordSize <= end; record += CraftLayout.ModRecordSize)
        {
            long? row = reader.Pointer(record, CraftLayout.ModRow);
            byte? kind = reader.Byte(row, CraftLayout.ModKind);
            mods.Add(new ModText(reader.Unicode(reader.Pointer(row, CraftLayout.ModId, 2)) ?? "", kind == 1 ? "prefix" : kind == 2 ? "suffix" : "other",
                reader.Int32(row, CraftLayout.ModTier) ?? 0, reader.Unicode(reader.Pointer(row, CraftLayout.ModName, 2)) ?? "", ""));
        }
        return mods;
    }
}
