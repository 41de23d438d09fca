using System.Collections.Generic;

namespace Elvivia.Craft
{
    /// <summary>
    /// One mod of an item: its id, prefix/suffix/other kind, tier (0 unknown), affix name and text.
    /// The text is "" until it is learned from the game's advanced copy.
    /// </summary>
    public sealed record ModText(string Id, string Kind, int Tier, string Name, string Text);

    /// <summary>
    /// A backpack item: grid cell and size, metadata path, rarity (0 normal to 3 unique), stack
    /// quantity, centre in client pixels, and its explicit mods.
    /// </summary>
    public sealed record CraftItem(int GridX, int GridY, int Width, int Height, string Metadata, int Rarity, int? Quantity,
        long CenterX, long CenterY, List<ModText> Mods);

    /// <summary>
    /// A currency stack by id (the last metadata segment), its quantity and centre in client pixels.
    /// </summary>
    public sealed record CraftCurrency(string Metadata, int Quantity, long CenterX, long CenterY);
}
