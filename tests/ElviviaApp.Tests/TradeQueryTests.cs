using System;
using Elvivia.Core;
using Xunit;

public class TradeQueryTests
{
    /// <summary>
    /// The implicit line carries a roll range, and the item ends with a note line.
    /// </summary>
    const string Rare = "物品種類: 戒指\n稀有度: 稀有\n災難 圈環\n珊瑚戒指\n--------\n物品等級: 80\n--------\n+20(15-25) 最大生命 (implicit)\n--------\n+45 最大生命\n+30% 火焰抗性\n--------\n備註: ~price 1 chaos";

    [Fact]
    public void CopiedItemsBecomeOfficialSearches()
    {
        var rare = TradeQuery.Parse(Rare);
        Assert.Equal(("rare", "type", "珊瑚戒指", "zh-TW"), (rare.Rarity, rare.QueryMode, rare.Type, rare.Language));
        Assert.StartsWith("https://pathofexile.tw/trade/search?q=", rare.Url);
        Assert.Contains("\"version\":1", rare.AffixMetadataJson);
        // The roll range is dropped and the implicit kind is kept.
        Assert.Contains("{\"kind\":\"implicit\",\"text\":\"+20 最大生命\"}", rare.AffixMetadataJson);
        // The note line is not part of the metadata.
        Assert.DoesNotContain("price", rare.AffixMetadataJson);

        var unique = TradeQuery.Parse("Item Class: Rings\nRarity: Unique\nAndvarius\nGold Ring\n--------\nItem Level: 80\n--------\n+30% increased Rarity of Items found");
        Assert.Equal(("unique", "name-and-type", "en"), (unique.Rarity, unique.QueryMode, unique.Language));
        Assert.Contains("\"version\":2", unique.AffixMetadataJson);

        var magic = TradeQuery.Parse("物品種類: 戒指\n稀有度: 魔法\n健壯的 珊瑚戒指\n--------\n物品等級: 70\n--------\n+30 最大生命");
        Assert.Equal(("magic", "term"), (magic.Rarity, magic.QueryMode));
        // The magic item's first line goes into the term, percent-encoded as JSON inside the URL.
        Assert.Contains("%22term%22%3A%22%E5%81%A5", magic.Url);

        var gem = TradeQuery.Parse("物品種類: 技能寶石\n稀有度: 寶石\n電弧\n--------\n等級: 20\n--------\n品質: +20%");
        // Gems carry no affix metadata.
        Assert.Equal(("gem", ""), (gem.Rarity, gem.AffixMetadataJson));
        Assert.Contains("%22gem%22", gem.Url);

        // Refused in turn: a missing base-type line, two items pasted together, and an unknown
        // rarity.
        Assert.Throws<TradeQuery.TradeException>(() => TradeQuery.Parse("稀有度: 稀有\n只有一行\n--------\n物品等級: 80"));
        Assert.Throws<TradeQuery.TradeException>(() => TradeQuery.Parse(Rare + "\n物品種類: 戒指\n稀有度: 稀有"));
        Assert.Throws<TradeQuery.TradeException>(() => TradeQuery.Parse("物品種類: 戒指\n稀有度: 任務\nx\n--------\n物品等級: 1"));
    }

    [Fact]
    public void RequestPayloadCarriesGenerationUrlAndMetadata()
    {
        var rare = TradeQuery.Parse(Rare);
        // The payload is newline-terminated lines: generation, URL, then the metadata if given.
        Assert.Equal("3\n" + rare.Url + "\n" + rare.AffixMetadataJson + "\n", TradeQuery.RequestPayload(rare.Url, 3, rare.AffixMetadataJson));
        Assert.Equal("4\n" + rare.Url + "\n", TradeQuery.RequestPayload(rare.Url, 4));
        // Refused: a foreign host, generation 0, and metadata with a line break, which would break
        // the line framing.
        Assert.Throws<TradeQuery.TradeException>(() => TradeQuery.RequestPayload("https://example.com/trade/search?q=x", 1));
        Assert.Throws<TradeQuery.TradeException>(() => TradeQuery.RequestPayload(rare.Url, 0));
        Assert.Throws<TradeQuery.TradeException>(() => TradeQuery.RequestPayload(rare.Url, 1, "line\nbreak"));
    }
}
