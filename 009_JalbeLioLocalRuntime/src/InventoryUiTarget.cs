namespace JalbeLio.LocalRuntime;

/// <summary>
/// Camera size is whole units; UiScale is a float, as in VendorUiProjection.
/// </summary>
public sealed record InventoryUiProjection(int CameraWidth, int CameraHeight, float UiScale);

/// <summary>
/// Client-area position and size of one inventory cell, unrounded.
/// </summary>
public sealed record InventoryUiBounds(float ClientX, float ClientY, float Width, float Height);

/// <summary>
/// One item in an inventory grid: the slot, its widget and item, the item's identity, its grid
/// cell and size, and where it is drawn.
/// </summary>
public sealed record InventoryUiTarget(
    long SlotAddress,
    long WidgetAddress,
    long ItemAddress,
    uint EntityId,
    string MetadataPath,
    int? Quantity,
    bool IsHovered,
    int GridX,
    int GridY,
    int Width,
    int Height,
    byte SlotState,
    InventoryUiBounds Bounds);

/// <summary>
/// Life and mana of the player entity; a part that could not be read is null.
/// </summary>
public sealed record PlayerVitals(
    long? PlayerAddress,
    int? LifeCurrent,
    int? LifeMaximum,
    int? LifeReserved,
    int? ManaCurrent,
    int? ManaMaximum,
    int? ManaReserved);
