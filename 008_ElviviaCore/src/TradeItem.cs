/*
 * Holds what is read from a copied item's text and the trade query built from it; every string
 * starts empty rather than null.
 */
namespace Elvivia.Core {
    public sealed class TradeItem {
        public bool Unidentified; public string Raw = ""; public string Name = ""; public string Type = ""; public string BaseType = "";
        public string Rarity = ""; public string RarityText = ""; public string ItemClass = ""; public string Language = ""; public string QueryMode = "";
        public string Summary = ""; public string QueryJson = ""; public string Url = ""; public string AffixMetadataJson = "";
    }
}
