/*
 * Holds one immutable reading of inventory UI state: which panels are open, their addresses, the
 * stash page position, projection, targets and notes.
 */
using System.Collections.Generic;

namespace JalbeLio.LocalRuntime;

/// <summary>
/// Only the first three values are required; the others default to null when omitted.
/// </summary>
public sealed record InventoryUiSnapshot(
    long? PlayerAddress,
    bool IsComplete,
    bool IsStable,
    bool? IsInventoryOpen = null,
    long? InventoryAddress = null,
    long? GridAddress = null,
    bool? IsStashOpen = null,
    long? StashAddress = null,
    bool? IsGuildStashOpen = null,
    long? GuildStashAddress = null,
    bool? IsVendorOpen = null,
    long? VendorAddress = null,
    bool? IsTradeOpen = null,
    long? TradeAddress = null,
    long? StashPageContainerAddress = null,
    int? StashPageIndex = null,
    InventoryUiProjection? Projection = null,
    IReadOnlyList<InventoryUiTarget>? Targets = null,
    IReadOnlyList<string>? Notes = null)
{
    /// <summary>
    /// This and the members below are not constructor parameters, so they are set only through
    /// object initializers or with-expressions.
    /// </summary>
    public long? StashPageAddress { get; init; }

    public long? StashPageContentAddress { get; init; }

    public bool? InteractionBlocked { get; init; }

    public string? InteractionBlockReason { get; init; } = "";

    public byte? CursorState { get; init; }
}
