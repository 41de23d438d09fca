/*
 * Immutable record for one vendor offer: widget and item addresses, metadata path, optional
 * quantity, plus init-only details.
 */
namespace JalbeLio.LocalRuntime;

public sealed record VendorOfferItem(
    long WidgetAddress,
    long ItemAddress,
    string MetadataPath,
    int? Quantity)
{
    public uint? EntityId { get; init; }

    public byte? ItemState { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>
    /// Null when no bounds were supplied.
    /// </summary>
    public VendorUiBounds? Bounds { get; init; }
}
