using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using JalbeLio.LocalRuntime;
using Ui = JalbeLio.LocalRuntime.RecoveredLayout.Ui;

namespace Elvivia.Ultimatum;

/// <summary>
/// Reads the inventory and the vendor panels in one VerifiedReadPass: every identity value read is
/// watched, and the pass must read the same bytes again before the snapshot is given out.
/// </summary>
internal sealed class SnapshotReader
{
    /// <summary>
    /// Highest address accepted for a read or a pointer value.
    /// </summary>
    private const long HighestAddress = 0x00007FFFFFFFFFFF;
    private readonly VerifiedReadPass pass;
    private SnapshotReader(VerifiedReadPass pass) { this.pass = pass; }

    internal static Snapshot Read(LocalGameSession game, CancellationToken token)
    {
        // Captured before the first memory read, so the snapshot is never newer than its data.
        var captured = DateTimeOffset.UtcNow;
        var watch = Stopwatch.StartNew();
        var world = game.ReadWorld(token);
        var layout = game.Layout(token);
        // Not being in game may pass, so a new read is allowed.
        if (world.IsInGame != true || world.AreaId == null) throw new SnapshotReadException("not_in_game", true, "角色尚未進入可讀取的區域。");
        if (layout.GameUiRoot is not long ui || layout.GameGlobalAddress is not long global)
            throw new SnapshotReadException("layout_unavailable", false, "POE 介面結構尚未唯一核實。");
        var counting = new CountingMemoryAccessor(game.Memory);
        // The pass is limited to 8000 reads and 1 MiB of bytes in total, including the re-reads
        // done by Stable.
        var reader = new SnapshotReader(new VerifiedReadPass(counting, token, 8000, 1 << 20));
        // The first hover sample is taken before any panel read and the second after them all, so
        // the two samples bracket the read.
        var firstHover = reader.Hovered(ui);
        var scale = reader.Float(ui, Ui.UiScale);
        // The projection needs both camera sizes and a positive scale. Without it, bounds use
        // scale 1.
        var projection = reader.Int(layout.InGameState, Ui.CameraWidth) is int width && reader.Int(layout.InGameState, Ui.CameraHeight) is int height && scale is float s && s > 0
            ? new InventoryUiProjection(width, height, s) : null;
        var player = reader.Pointer(reader.Pointer(reader.Pointer(layout.InGameState, 0x218), 0x980), 0x10);
        var (inventoryPanel, inventoryOpen) = reader.Panel(ui, Ui.InventoryPanel);
        var (vendorPanel, vendorOpen) = reader.Panel(ui, Ui.VendorPanel);
        // A closed inventory passes a null grid, so targets is null and the inventory is reported
        // as incomplete.
        var targets = reader.Grid(inventoryOpen ? reader.Pointer(inventoryPanel, Ui.InventoryGrid) : null, projection?.UiScale ?? 1);
        var offers = vendorOpen ? reader.Offers(reader.Pointer(vendorPanel, Ui.OfferGrid), projection?.UiScale ?? 1) : null;
        var rewards = vendorOpen ? reader.Offers(reader.Pointer(vendorPanel, Ui.RewardGrid), projection?.UiScale ?? 1) : null;
        var button = vendorOpen ? reader.Pointer(vendorPanel, Ui.ConfirmButton) : null;
        // The confirmation exists only when its bounds read whole; visibility is kept separately.
        VendorUiTarget? confirmation = button is long b && reader.Bounds(b, projection?.UiScale ?? 1) is VendorUiBounds bounds
            ? new VendorUiTarget(b, vendorPanel ?? 0, reader.Visible(b), reader.Text(b) ?? "", bounds) : null;
        var (stash, stashOpen) = reader.Panel(ui, Ui.StashPanel);
        var (guild, guildOpen) = reader.Panel(ui, Ui.GuildStashPanel);
        var (trade, tradeOpen) = reader.Panel(ui, Ui.TradePanel);
        var (_, chatOpen) = reader.Panel(ui, Ui.ChatPanel);
        // IsComplete is true only when the grid was read whole.
        var inventory = new InventoryUiSnapshot(player, targets != null, true, inventoryOpen, inventoryPanel, null, stashOpen, stash, guildOpen, guild,
            vendorOpen, vendorPanel, tradeOpen, trade, null, null, projection, targets ?? new List<InventoryUiTarget>(), new List<string>())
            { CursorState = reader.Byte(ui, Ui.CursorState), InteractionBlocked = chatOpen, InteractionBlockReason = chatOpen ? "chat" : "" };
        // The vendor is complete only when both the offer list and the reward list were read.
        var vendor = new VendorUiSnapshot(player, offers != null && rewards != null, true, ui, vendorPanel, vendorOpen, null, null,
            new VendorUiProjection(projection?.CameraWidth ?? 0, projection?.CameraHeight ?? 0, projection?.UiScale ?? 0), confirmation,
            null, null, null, null, true, null, new List<string>())
            { OfferedItems = offers, RewardItems = rewards, OfferItemsComplete = offers != null, RewardItemsComplete = rewards != null };
        // The encounter is read inside the same pass, so its identity bytes are also checked by
        // Stable.
        var encounter = reader.Encounter(ui, projection?.UiScale ?? 1);
        var secondHover = reader.Hovered(ui);
        var hover = SnapshotComparison.ResolveStableHover(firstHover.Widget, firstHover.Item, secondHover.Widget, secondHover.Item, inventory, vendor);
        // Any watched identity byte that changed during the pass makes the whole snapshot retryable.
        if (!reader.pass.Stable()) throw new SnapshotReadException("snapshot_unstable", true, "介面正在更新。");
        return new Snapshot(captured, global, world.AreaId, inventory, vendor, hover) { Encounter = encounter, ReadMs = watch.ElapsedMilliseconds, MemoryReads = counting.Calls };
    }

    /// <summary>
    /// Addresses below 0x10000 are rejected, as is any span whose end would pass HighestAddress.
    /// Such calls return null without a memory read.
    /// </summary>
    private byte[]? Raw(long? address, int offset, int count, bool watch = true) =>
        address is long a && a >= 0x10000 && a <= HighestAddress - offset - count ? pass.Read(a + offset, count, watch) : null;
    private long? Pointer(long? address, int offset)
    {
        var raw = Raw(address, offset, 8);
        long value = raw == null ? 0 : BitConverter.ToInt64(raw, 0);
        // A pointer counts only when it is 8-byte aligned and in range, so a zero or an unreadable
        // value gives null.
        return value >= 0x10000 && value <= HighestAddress && (value & 7) == 0 ? value : null;
    }
    private int? Int(long? address, int offset) => Raw(address, offset, 4) is byte[] raw ? BitConverter.ToInt32(raw, 0) : null;
    private float? Float(long? address, int offset) => Raw(address, offset, 4) is byte[] raw ? BitConverter.ToSingle(raw, 0) : null;
    private byte? Byte(long? address, int offset) => Raw(address, offset, 1) is byte[] raw ? raw[0] : null;
    private bool Visible(long? widget) => Byte(widget, Ui.Visible) is byte flags && (flags & Ui.VisibleBit) != 0;
    private (long?, bool) Panel(long ui, int offset) { var panel = Pointer(ui, offset); return (panel, Visible(panel)); }
    private string? Text(long? owner, int offset = Ui.Text) =>
        Pointer(owner, offset) is long text && pass.NullTerminated(text, 255, 2) is byte[] raw ? Encoding.Unicode.GetString(raw) : null;

    /// <summary>
    /// The hovered widget and its item, read fresh (unwatched) so two samples can be compared.
    /// </summary>
    private (long? Widget, long? Item) Hovered(long ui)
    {
        // These reads are unwatched, so a moving cursor never makes the pass unstable, and each
        // sample reads fresh bytes.
        var raw = Raw(ui, Ui.HoveredWidget, 8, false);
        long? widget = raw == null ? null : BitConverter.ToInt64(raw, 0);
        // A widget value below 0x10000 is not followed.
        var item = widget is long w && w >= 0x10000 ? Raw(w, Ui.WidgetItem, 8, false) : null;
        return (widget, item == null ? null : BitConverter.ToInt64(item, 0));
    }

    /// <summary>
    /// A size of zero or less gives no bounds. Positions and sizes are multiplied by the UI scale.
    /// </summary>
    private VendorUiBounds? Bounds(long widget, float scale) =>
        Float(widget, Ui.PositionX) is float x && Float(widget, Ui.PositionY) is float y && Float(widget, Ui.SizeX) is float w && Float(widget, Ui.SizeY) is float h && w > 0 && h > 0
            ? new VendorUiBounds(x * scale, y * scale, w * scale, h * scale) : null;

    /// <summary>
    /// The widgets of one item list, or null when the list cannot be read whole.
    /// </summary>
    private List<long>? Widgets(long? grid)
    {
        // A null grid gives null. A readable grid with no begin pointer counts as an empty list.
        if (Pointer(grid, Ui.ItemsBegin) is not long begin) return grid == null ? null : new List<long>();
        // An end below begin, a span that is not a multiple of 8, or more than MaximumItems slots
        // gives null.
        if (Pointer(grid, Ui.ItemsEnd) is not long end || end < begin || (end - begin) % 8 != 0 || (end - begin) / 8 > Ui.MaximumItems) return null;
        var widgets = new List<long>();
        for (long slot = begin; slot < end; slot += 8)
            if (Pointer(slot, 0) is long widget) widgets.Add(widget); else return null;
        return widgets;
    }

    /// <summary>
    /// The encounter panel's choices; null when a choice cannot be read whole.
    /// </summary>
    private Encounter? Encounter(long ui, float scale)
    {
        var (panel, open) = Panel(ui, Ui.UltimatumPanel);
        // A closed panel is reported as closed with no choices, which is different from an
        // unreadable panel.
        if (!open) return new Encounter(false, new List<EncounterChoice>(), null);
        if (Widgets(Pointer(panel, Ui.ChoiceList)) is not List<long> widgets) return null;
        var choices = new List<EncounterChoice>();
        foreach (var widget in widgets)
        {
            var row = Pointer(widget, Ui.ChoiceRow);
            // A choice without a row or bounds makes the whole encounter unreadable. Missing texts
            // become empty strings.
            if (row == null || Bounds(widget, scale) is not VendorUiBounds bounds) return null;
            choices.Add(new EncounterChoice(Text(row, Ui.RowModifierId) ?? "", Text(row, Ui.RowId) ?? "", Text(row, Ui.RowName) ?? "",
                Text(row, Ui.RowDescription) ?? "", Byte(widget, Ui.ChoiceGray) is byte gray && gray != 0, bounds));
        }
        var accept = Pointer(panel, Ui.UltimatumAccept);
        return new Encounter(true, choices, accept is long a ? Bounds(a, scale) : null);
    }

    private List<InventoryUiTarget>? Grid(long? grid, float scale)
    {
        if (Widgets(grid) is not List<long> widgets) return null;
        var result = new List<InventoryUiTarget>();
        foreach (var widget in widgets)
        {
            var item = Pointer(widget, Ui.WidgetItem);
            // Each inventory item needs an item, metadata, bounds and a grid position; one failure
            // discards the grid.
            if (item is not long i || Text(i, Ui.ItemMetadata) is not string metadata || Bounds(widget, scale) is not VendorUiBounds b ||
                Int(widget, Ui.WidgetGridX) is not int x || Int(widget, Ui.WidgetGridY) is not int y) return null;
            // An unreadable entity id becomes 0, and an unreadable size becomes 1 by 1.
            result.Add(new InventoryUiTarget(grid!.Value, widget, i, (uint)(Int(i, Ui.ItemEntityId) ?? 0), metadata, Int(i, Ui.ItemQuantity), false, x, y,
                Int(i, Ui.ItemWidth) ?? 1, Int(i, Ui.ItemHeight) ?? 1, Byte(widget, Ui.WidgetState) ?? 0, new InventoryUiBounds(b.ClientX, b.ClientY, b.Width, b.Height)));
        }
        return result;
    }

    private List<VendorOfferItem>? Offers(long? grid, float scale)
    {
        if (Widgets(grid) is not List<long> widgets) return null;
        var result = new List<VendorOfferItem>();
        foreach (var widget in widgets)
        {
            // An offer needs an item and metadata; its bounds may be null.
            if (Pointer(widget, Ui.WidgetItem) is not long item || Text(item, Ui.ItemMetadata) is not string metadata) return null;
            result.Add(new VendorOfferItem(widget, item, metadata, Int(item, Ui.ItemQuantity))
            {
                EntityId = (uint?)Int(item, Ui.ItemEntityId), ItemState = Byte(widget, Ui.WidgetState),
                Width = Int(item, Ui.ItemWidth) ?? 1, Height = Int(item, Ui.ItemHeight) ?? 1, Bounds = Bounds(widget, scale)
            });
        }
        return result;
    }
}
