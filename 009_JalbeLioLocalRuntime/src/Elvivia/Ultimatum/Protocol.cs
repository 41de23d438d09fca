using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using JalbeLio.LocalRuntime;

namespace Elvivia.Ultimatum;

/// <summary>
/// What the hovered widget is, when it is exactly one known item; otherwise Known is false and
/// Reason says why.
/// </summary>
internal sealed record Hover(bool Known, string Kind, long? Widget, long? Item, float X, float Y, float W, float H, string Reason)
{
    internal static Hover Unknown(string reason) => new(false, "", null, null, 0, 0, 0, 0, reason);
}

/// <summary>
/// One verified read: when sampling began, the game global, the area, both panels and the hover.
/// </summary>
internal sealed record Snapshot(DateTimeOffset Captured, long GameGlobal, string Area, InventoryUiSnapshot Inventory, VendorUiSnapshot Vendor, Hover Hover)
{
    /// <summary>
    /// The encounter panel's choices, when the panel was read.
    /// </summary>
    internal Encounter? Encounter { get; init; }
    internal long ReadMs { get; init; }
    internal int MemoryReads { get; init; }
}

/// <summary>
/// One offered ultimatum modifier: its ids and texts, whether it is greyed out, where it is drawn.
/// </summary>
internal sealed record EncounterChoice(string Id, string RowId, string Name, string Description, bool Gray, VendorUiBounds Bounds);

/// <summary>
/// The ultimatum encounter panel: open or not, its choices and its accept button.
/// </summary>
internal sealed record Encounter(bool Open, IReadOnlyList<EncounterChoice> Choices, VendorUiBounds? Accept);

/// <summary>
/// A read that gives no snapshot; Retryable marks a moment of change that a new read may pass.
/// </summary>
internal sealed class SnapshotReadException : Exception
{
    internal string Code { get; }
    internal bool Retryable { get; }
    internal SnapshotReadException(string code, bool retryable, string message) : base(message) { Code = code; Retryable = retryable; }
}

/// <summary>
/// The snapshot INI that the main window's UltimatumTrade parses.
/// </summary>
internal static class Protocol
{
    static string Invariant(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    static string Flag(bool? value) => value == true ? "1" : "0";

    /// <summary>
    /// A value stays on its own line and cannot open a section: line breaks become spaces and
    /// brackets become parentheses.
    /// </summary>
    internal static string Clean(string? value) =>
        (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace('[', '(').Replace(']', ')');

    internal static string RenderError(Options options, SnapshotReadException error, long readMs) =>
        Render(options, null, error.Message, error.Code, error.Retryable, readMs);

    /// <summary>
    /// A snapshot gives Status=ready with its panels; without one the status is unknown and no
    /// target section is written.
    /// </summary>
    internal static string Render(Options options, Snapshot? snapshot, string reason, string code, bool retryable, long readMs)
    {
        var text = new StringBuilder();
        void Section(string name) => text.Append('[').Append(name).Append("]\r\n");
        void Key(string key, object? value) => text.Append(key).Append('=').Append(Clean(Convert.ToString(value, CultureInfo.InvariantCulture))).Append("\r\n");
        Section("State");
        Key("Protocol", 1);
        Key("Status", snapshot == null ? "unknown" : "ready");
        Key("Code", code); Key("Retryable", retryable ? "1" : "0"); Key("Reason", reason);
        Key("Pid", options.Pid); Key("Started", options.Started); Key("Session", options.Session);
        Key("Ticks", snapshot?.Captured.UtcDateTime.Ticks ?? DateTime.UtcNow.Ticks);
        Key("ReadMs", snapshot?.ReadMs ?? readMs); Key("MemoryReads", snapshot?.MemoryReads ?? 0);
        if (snapshot == null) return text.ToString();
        var inventory = snapshot.Inventory; var vendor = snapshot.Vendor; var projection = inventory.Projection;
        Key("Global", snapshot.GameGlobal); Key("Player", inventory.PlayerAddress); Key("Area", snapshot.Area);
        Key("CameraWidth", projection?.CameraWidth); Key("CameraHeight", projection?.CameraHeight);
        Key("UiScale", projection == null ? "" : Invariant(projection.UiScale));
        Key("CursorState", inventory.CursorState); Key("InteractionBlocked", Flag(inventory.InteractionBlocked));
        Key("StashOpen", Flag(inventory.IsStashOpen)); Key("GuildStashOpen", Flag(inventory.IsGuildStashOpen)); Key("TradeOpen", Flag(inventory.IsTradeOpen));
        var targets = inventory.Targets ?? Array.Empty<InventoryUiTarget>();
        Section("Inventory");
        Key("Open", Flag(inventory.IsInventoryOpen)); Key("Complete", Flag(inventory.IsComplete)); Key("Stable", Flag(inventory.IsStable));
        Key("Address", inventory.InventoryAddress); Key("Count", targets.Count);
        for (int i = 0; i < targets.Count; i++)
        {
            var t = targets[i];
            Section("Item" + (i + 1));
            Item(Key, t.ItemAddress, t.WidgetAddress, t.MetadataPath, t.Quantity, t.SlotState, t.Width, t.Height, t.Bounds.ClientX, t.Bounds.ClientY, t.Bounds.Width, t.Bounds.Height);
            Key("GridX", t.GridX); Key("GridY", t.GridY);
            Key("TrialKnown", 0);
        }
        Section("Vendor");
        Key("Open", Flag(vendor.IsVendorOpen)); Key("Complete", Flag(vendor.IsComplete)); Key("Stable", Flag(vendor.IsStable)); Key("Address", vendor.VendorAddress);
        Key("OfferComplete", Flag(vendor.OfferItemsComplete)); Key("RewardComplete", Flag(vendor.RewardItemsComplete));
        // An unread list is "unknown", never zero items.
        Key("OfferCount", vendor.OfferedItems?.Count.ToString(CultureInfo.InvariantCulture) ?? "unknown");
        Key("RewardCount", vendor.RewardItems?.Count.ToString(CultureInfo.InvariantCulture) ?? "unknown");
        foreach (var (kind, list) in new[] { ("Offer", vendor.OfferedItems), ("Reward", vendor.RewardItems) })
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var v = list[i];
                Section(kind + (i + 1));
                Item(Key, v.ItemAddress, v.WidgetAddress, v.MetadataPath, v.Quantity, v.ItemState, v.Width, v.Height, v.Bounds?.ClientX, v.Bounds?.ClientY, v.Bounds?.Width, v.Bounds?.Height);
                if (kind == "Reward") { Key("TrialReward", RewardCatalog.LookupMetadata(v.MetadataPath)); Key("TrialRewardId", v.MetadataPath); }
            }
        var accept = vendor.Confirmation;
        Section("Accept");
        Key("Known", accept is { IsVisible: true } ? "1" : "0");
        Key("Enabled", vendor.ConfirmationEnabled is bool enabled ? (enabled ? "1" : "0") : "unknown");
        if (accept != null) { Key("X", Invariant(accept.Bounds.ClientX)); Key("Y", Invariant(accept.Bounds.ClientY)); Key("W", Invariant(accept.Bounds.Width)); Key("H", Invariant(accept.Bounds.Height)); }
        var hover = snapshot.Hover;
        Section("Hover");
        Key("Known", hover.Known ? "1" : "0"); Key("Kind", hover.Kind); Key("Item", hover.Item); Key("Widget", hover.Widget);
        Key("X", Invariant(hover.X)); Key("Y", Invariant(hover.Y)); Key("W", Invariant(hover.W)); Key("H", Invariant(hover.H)); Key("Reason", hover.Reason);
        if (snapshot.Encounter is not Encounter encounter) return text.ToString();
        Section("Encounter");
        Key("Open", encounter.Open ? "1" : "0"); Key("Count", encounter.Choices.Count);
        if (encounter.Accept is VendorUiBounds button) { Key("X", Invariant(button.ClientX)); Key("Y", Invariant(button.ClientY)); Key("W", Invariant(button.Width)); Key("H", Invariant(button.Height)); }
        for (int i = 0; i < encounter.Choices.Count; i++)
        {
            var c = encounter.Choices[i];
            Section("Choice" + (i + 1));
            Key("Id", c.Id); Key("RowId", c.RowId); Key("Name", c.Name); Key("Desc", c.Description); Key("Gray", c.Gray ? "1" : "0");
            Key("X", Invariant(c.Bounds.ClientX)); Key("Y", Invariant(c.Bounds.ClientY)); Key("W", Invariant(c.Bounds.Width)); Key("H", Invariant(c.Bounds.Height));
        }
        return text.ToString();
    }

    static void Item(Action<string, object?> key, long item, long widget, string metadata, int? quantity, byte? state, int width, int height, float? x, float? y, float? w, float? h)
    {
        key("Item", item); key("Widget", widget); key("Metadata", metadata); key("Quantity", quantity); key("ItemState", state);
        key("Width", width); key("Height", height);
        key("X", x is float fx ? Invariant(fx) : ""); key("Y", y is float fy ? Invariant(fy) : ""); key("W", w is float fw ? Invariant(fw) : ""); key("H", h is float fh ? Invariant(fh) : "");
    }

    /// <summary>
    /// UTF-16 with a byte order mark, written beside the target and moved over it whole.
    /// </summary>
    internal static void Write(string path, string text)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text, new UnicodeEncoding(false, true));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}

internal static class SnapshotComparison
{
    static bool Same<T>(IReadOnlyList<T>? a, IReadOnlyList<T>? b) => a is null ? b is null : b is not null && a.SequenceEqual(b);

    /// <summary>
    /// Same open panels, context, projection and targets, compared by value.
    /// </summary>
    internal static bool InventorySame(InventoryUiSnapshot a, InventoryUiSnapshot b) =>
        a with { Targets = null, Notes = null } == b with { Targets = null, Notes = null } && Same(a.Targets, b.Targets);

    internal static bool VendorSame(VendorUiSnapshot a, VendorUiSnapshot b) =>
        a with { OfferedItems = null, RewardItems = null, Notes = null } == b with { OfferedItems = null, RewardItems = null, Notes = null }
        && Same(a.OfferedItems, b.OfferedItems) && Same(a.RewardItems, b.RewardItems);

    /// <summary>
    /// Known only when the widget and item name exactly one drawn item in the inventory, the
    /// offer list or the reward list.
    /// </summary>
    internal static Hover ResolveHover(long? widget, long? item, InventoryUiSnapshot inventory, VendorUiSnapshot vendor)
    {
        if (widget == null || item == null) return Hover.Unknown("hover_unreadable");
        var matches = (inventory.Targets ?? Array.Empty<InventoryUiTarget>())
            .Where(t => t.WidgetAddress == widget && t.ItemAddress == item).Select(t => (Kind: "inventory", X: t.Bounds.ClientX, Y: t.Bounds.ClientY, W: t.Bounds.Width, H: t.Bounds.Height))
            .Concat(new[] { (Kind: "offer", Items: vendor.OfferedItems), (Kind: "reward", Items: vendor.RewardItems) }.SelectMany(list => (list.Items ?? Array.Empty<VendorOfferItem>())
                .Where(v => v.WidgetAddress == widget && v.ItemAddress == item && v.Bounds != null)
                .Select(v => (list.Kind, X: v.Bounds!.ClientX, Y: v.Bounds.ClientY, W: v.Bounds.Width, H: v.Bounds.Height)))).ToList();
        if (matches.Count != 1) return Hover.Unknown(matches.Count == 0 ? "hover_not_item" : "hover_ambiguous");
        var m = matches[0];
        return new Hover(true, m.Kind, widget, item, m.X, m.Y, m.W, m.H, "");
    }

    /// <summary>
    /// Two samples taken around the read must name the same widget and item before either counts.
    /// </summary>
    internal static Hover ResolveStableHover(long? firstWidget, long? firstItem, long? secondWidget, long? secondItem,
        InventoryUiSnapshot inventory, VendorUiSnapshot vendor)
    {
        if (firstWidget == null || firstItem == null || secondWidget == null || secondItem == null) return Hover.Unknown("hover_unreadable");
        if (firstWidget != secondWidget || firstItem != secondItem) return Hover.Unknown("hover_settling");
        return ResolveHover(secondWidget, secondItem, inventory, vendor);
    }
}
