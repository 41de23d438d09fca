using System;
using System.IO;
using System.Linq;
using Elvivia.Trade;
using Xunit;

public class TradeRuleTests
{
    static string Url(string json, string league = "") =>
        "https://pathofexile.tw/trade/search" + (league == "" ? "" : "/" + league) + "?q=" + Uri.EscapeDataString(json);
    static TradeSearch Search(string json, string league = "") { Assert.True(TradeUrls.TrySearch(Url(json, league), out var s, out _)); return s; }
    static readonly TradeItemCatalog Items = TradeItemCatalog.LoadBundled(AppDomain.CurrentDomain.BaseDirectory);
    static readonly RareAffixCatalog Stats = RareAffixCatalog.LoadBundled(AppDomain.CurrentDomain.BaseDirectory);
    static string Query(TradeSearch s) => Uri.UnescapeDataString(s.EncodedQuery);

    [Fact]
    public void OptionsAndRequestsParse()
    {
        string url = Url("{\"query\":{\"type\":\"Coral Ring\"}}");
        var options = TradeOptions.Parse(new[] { "--url", url, "--parent", "42" });
        Assert.Equal(42, options.ParentPid);
        Assert.Equal("Coral Ring", options.Search.ItemLabel);
        Assert.Null(options.RequestPath);
        // Each bad set breaks one rule: no --parent, --url twice, parent 0, another host, a
        // relative request path, a UNC request path.
        foreach (var bad in new[] {
            new[] { "--url", url }, new[] { "--url", url, "--url", url }, new[] { "--url", url, "--parent", "0" },
            new[] { "--url", "https://evil.example/trade/search?q=%7B%7D", "--parent", "4" },
            new[] { "--url", url, "--parent", "4", "--request", "relative.txt" },
            new[] { "--url", url, "--parent", "4", "--request", @"\\server\share\r.txt" } })
            Assert.Throws<ArgumentException>(() => TradeOptions.Parse(bad));

        // A leading BOM and CRLF line ends are accepted; with no third line there are no affixes.
        Assert.True(TradeRequest.TryParse("\uFEFF7\r\n" + url + "\r\n", out var plain));
        Assert.Equal(7, plain.Generation);
        Assert.Null(plain.Affixes);
        Assert.True(TradeRequest.TryParse("8\n" + url + "\n{\"version\":1,\"rarity\":\"rare\",\"language\":\"en\",\"itemClass\":\"Rings\",\"mods\":[]}\n", out var rare));
        Assert.Empty(rare.Affixes.Mods);
        // Refused: generation 0, a non-number, a URL with no query, affixes "{}", and a generation
        // past long.MaxValue (9,223,372,036,854,775,807).
        foreach (var bad in new[] { "0\n" + url, "x\n" + url, "1\nhttps://pathofexile.tw/trade/search", "1\n" + url + "\n{}", "99999999999999999999\n" + url })
            Assert.False(TradeRequest.TryParse(bad, out _));
    }

    [Fact]
    public void TrackerAcceptsOnlyNewerOrChangedRequests()
    {
        TradeRequest Make(long generation, string type) { TradeRequest.TryParse(generation + "\n" + Url("{\"query\":{\"type\":\"" + type + "\"}}"), out var r); return r; }
        var tracker = new RequestTracker();
        // Same generation and query is a repeat; a changed query at the same generation passes; a
        // lower generation never does; a higher one passes even with an old query.
        Assert.True(tracker.Accept(Make(5, "A")));
        Assert.False(tracker.Accept(Make(5, "A")));
        Assert.True(tracker.Accept(Make(5, "B")));
        Assert.False(tracker.Accept(Make(4, "C")));
        Assert.True(tracker.Accept(Make(6, "B")));
    }

    [Fact]
    public void LeagueListSeasonAndSelection()
    {
        // Four levels up from the build output to the stubs folder.
        var leagues = LeagueService.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/trade-leagues/leagues.json")));
        Assert.Equal(new[] { "Settlers", "Hardcore Settlers", "Standard", "Hardcore" }, leagues.Select(l => l.Id));
        Assert.Equal("Settlers", LeaguePolicy.CurrentSeason(leagues).Id);
        // Without its leading season entry no other league, hardcore included, is taken as
        // current.
        Assert.Null(LeaguePolicy.CurrentSeason(leagues.Skip(1)));
        // An unknown realm, or a body without "result", is refused.
        Assert.Throws<InvalidDataException>(() => LeagueService.Parse("{\"result\":[{\"id\":\"X\",\"realm\":\"xbox\"}]}"));
        Assert.Throws<InvalidDataException>(() => LeagueService.Parse("{\"leagues\":[]}"));

        var selection = new LeagueSelection();
        var search = Search("{\"query\":{\"type\":\"Coral Ring\"}}");
        // Nothing resolves until a league is chosen.
        Assert.Null(selection.Resolve(search));
        selection.OfficialSeason("Settlers");
        Assert.Equal("https://pathofexile.tw/trade/search/Settlers?q=" + search.EncodedQuery, selection.Resolve(search).Url.AbsoluteUri);
        // A manual choice is trimmed and outranks a later official season.
        selection.Manual(" Standard ");
        selection.OfficialSeason("Settlers");
        Assert.Equal("Standard", selection.Resolve(search).League);
        Assert.Throws<ArgumentException>(() => selection.Manual("a/b"));
        selection.Auto();
        Assert.Null(selection.Selected);
    }

    [Fact]
    public void ItemCatalogGemAndNameLookups()
    {
        // Unique name and base type must belong together, and names are checked in the given
        // language only.
        Assert.True(Items.IsKnown(Search("{\"query\":{\"name\":\"Andvarius\",\"type\":\"Gold Ring\"}}"), "en"));
        Assert.False(Items.IsKnown(Search("{\"query\":{\"name\":\"Andvarius\",\"type\":\"Coral Ring\"}}"), "en"));
        Assert.True(Items.IsKnown(Search("{\"query\":{\"type\":\"珊瑚戒指\"}}"), "zh-TW"));
        Assert.False(Items.IsKnown(Search("{\"query\":{\"type\":\"珊瑚戒指\"}}"), "en"));

        Assert.True(TradeGemQuery.TryCreate(Search("{\"query\":{\"type\":\"Arc of Surging\"}}"), Items, "en", out var gem, out var gemName));
        Assert.Equal("Arc of Surging", gemName);
        // The gem query carries a discriminator for this name.
        Assert.Contains("\"discriminator\":\"alt_x\"", Query(gem));
        // Spaces around the dot are dropped and the dot becomes a middle dot.
        Assert.True(TradeGemQuery.TryCreate(Search("{\"query\":{\"term\":\"電弧 . 湧動\"}}"), Items, "zh-TW", out _, out var zhGem));
        Assert.Equal("電弧·湧動", zhGem);
        Assert.False(TradeGemQuery.TryCreate(Search("{\"query\":{\"type\":\"Coral Ring\"}}"), Items, "en", out _, out _));

        // Case and doubled spaces are ignored when matching exactly.
        Assert.True(TradeNameFallback.TryExact(Search("{\"query\":{\"term\":\"coral  ring\"}}"), Items, "en", out var exact, out var exactName));
        Assert.Equal("Coral Ring", exactName);
        Assert.Contains("\"type\":\"Coral Ring\"", Query(exact));
        // The fallback strips the leading "Superior" to reach a known base.
        Assert.True(TradeNameFallback.TryCreate(Search("{\"query\":{\"type\":\"Superior Vaal Regalia\"}}"), Items, "en", out var shorter, out var shortName));
        Assert.Equal("Vaal Regalia", shortName);
        Assert.DoesNotContain("Superior", Query(shorter));
        // A name already known has nothing shorter to fall back to.
        Assert.False(TradeNameFallback.TryCreate(Search("{\"query\":{\"type\":\"Coral Ring\"}}"), Items, "en", out _, out _));
    }

    static RareAffixMetadata Metadata(string json) { Assert.True(RareAffixMetadata.TryParse(json, out var m)); return m; }

    [Fact]
    public void AffixMetadataRules()
    {
        var viscera = Metadata("{\"version\":2,\"mode\":\"fallback\",\"rarity\":\"\",\"language\":\"zh-TW\",\"itemClass\":\"臟器\",\"category\":\"viscera.leg\",\"mods\":[{\"text\":\"+45 最大生命\",\"kind\":\"any\"}]}");
        // The ".leg" suffix on the category still counts as viscera.
        Assert.True(viscera.IsFallback && viscera.IsViscera && viscera.ValidFallback());
        var rare = Metadata("{\"version\":1,\"rarity\":\"rare\",\"language\":\"en\",\"itemClass\":\"\",\"mods\":[{\"text\":\"+1 to maximum Life\",\"kind\":\"crafted\"}]}");
        Assert.True(!rare.IsFallback && rare.ValidFallback());
        // A version 1 rare stops being valid once marked as a fallback.
        Assert.False((rare with { IsFallback = true }).ValidFallback());
        // Refused: version 1 magic, version 2 magic without fallback mode, an unsupported
        // language, the "x" mod of kind "any" in version 1, a non-object, truncated JSON.
        foreach (var bad in new[] {
            "{\"version\":1,\"rarity\":\"magic\",\"language\":\"en\",\"itemClass\":\"\",\"mods\":[]}",
            "{\"version\":2,\"rarity\":\"magic\",\"language\":\"en\",\"itemClass\":\"Rings\",\"mods\":[]}",
            "{\"version\":1,\"rarity\":\"rare\",\"language\":\"fr\",\"itemClass\":\"\",\"mods\":[]}",
            "{\"version\":1,\"rarity\":\"rare\",\"language\":\"en\",\"itemClass\":\"\",\"mods\":[{\"text\":\"x\",\"kind\":\"any\"}]}",
            "[1]", "{" })
            Assert.False(RareAffixMetadata.TryParse(bad, out _));
    }

    [Fact]
    public void ResolverMatchesAmbiguousUnmatchedAndFallback()
    {
        var ring = Search("{\"query\":{\"status\":{\"option\":\"online\"},\"type\":\"Coral Ring\"}}", "Settlers");
        var result = RareAffixResolver.Resolve(ring, Metadata("{\"version\":1,\"rarity\":\"rare\",\"language\":\"en\",\"itemClass\":\"Rings\",\"mods\":[" +
            "{\"text\":\"Gain 10% of Physical Damage as Extra Fire Damage\",\"kind\":\"explicit\"},{\"text\":\"Gain 12% of Physical Damage as Extra Cold Damage\",\"kind\":\"explicit\"}," +
            "{\"text\":\"+20 to maximum Life\",\"kind\":\"implicit\"},{\"text\":\"+25 to maximum Life\",\"kind\":\"explicit\"},{\"text\":\"+25 to maximum Life\",\"kind\":\"explicit\"}," +
            "{\"text\":\"Totally new affix\",\"kind\":\"explicit\"}]}"), Stats);
        // Six lines with one unknown: five match and the result is not Complete.
        Assert.Equal(5, result.MatchedCount);
        Assert.Equal(new[] { "Totally new affix" }, result.Unmatched);
        Assert.False(result.Complete);
        string query = Query(result.Search);
        Assert.Contains("explicit.stat_1671749203", query);
        Assert.Contains("implicit.stat_3299347043", query);
        // The two identical +25 lines add one explicit filter, not two.
        Assert.Equal(1, query.Split(new[] { "explicit.stat_3299347043" }, StringSplitOptions.None).Length - 1);
        // Rare rarity is added and the league from the URL carries over.
        Assert.Contains("\"rarity\":{\"option\":\"rare\"}", query);
        Assert.Equal("Settlers", result.Search.League);

        var viscera = Search("{\"query\":{\"status\":{\"option\":\"online\"},\"type\":\"臟器\"}}");
        var fallback = RareAffixResolver.Resolve(viscera, Metadata("{\"version\":2,\"mode\":\"fallback\",\"rarity\":\"\",\"language\":\"zh-TW\",\"itemClass\":\"臟器\",\"category\":\"viscera\",\"mods\":[{\"text\":\"+30 最大生命\",\"kind\":\"any\"}]}"), Stats);
        // One ambiguous line still counts as complete in fallback mode.
        Assert.True(fallback.IsFallback && fallback.Complete);
        Assert.Single(fallback.Ambiguous);
        // The fallback drops the item type and uses a count group, keeping the online status.
        Assert.Contains("\"type\":\"count\"", Query(fallback.Search));
        Assert.DoesNotContain("臟器", Query(fallback.Search));
        Assert.Contains("\"status\":{\"option\":\"online\"}", Query(fallback.Search));

        var none = RareAffixResolver.Resolve(viscera, Metadata("{\"version\":2,\"mode\":\"fallback\",\"rarity\":\"magic\",\"language\":\"en\",\"itemClass\":\"Rings\",\"mods\":[{\"text\":\"Nothing here\",\"kind\":\"explicit\"}]}"), Stats);
        // Nothing matched, so the original search object comes back unchanged.
        Assert.Same(viscera, none.Search);
        // Rarity "gem" throws rather than returning a result.
        Assert.Throws<InvalidDataException>(() => RareAffixResolver.Resolve(viscera, Metadata("{\"version\":2,\"mode\":\"fallback\",\"rarity\":\"gem\",\"language\":\"en\",\"itemClass\":\"Rings\",\"mods\":[]}"), Stats));
    }

    [Fact]
    public void NavigationTrackerOutcomes()
    {
        var tracker = new NavigationTracker();
        tracker.BeginRequest();
        Assert.True(tracker.Starting(1, true));
        // Id 2 never started, so its completion is ignored.
        Assert.Equal(NavigationOutcome.Ignore, tracker.Complete(2, true, "", 200));
        Assert.Equal(NavigationOutcome.Ready, tracker.Complete(1, true, "", 200));
        // A 404 after a success still reports Failed.
        Assert.Equal(NavigationOutcome.Failed, tracker.Complete(1, true, "", 404));
        Assert.True(tracker.DocumentReady(1));
        // An abort after DocumentReady is Interrupted; for id 4, which never reached it, the first
        // abort is Failed.
        Assert.Equal(NavigationOutcome.Interrupted, tracker.Complete(1, false, "ConnectionAborted", 200));
        tracker.BeginRequest();
        // After BeginRequest the old id 1 cannot start again.
        Assert.False(tracker.Starting(1, true));
        Assert.True(tracker.Starting(3, false));
        // Id 3 started with false, so its completion is ignored.
        Assert.Equal(NavigationOutcome.Ignore, tracker.Complete(3, true, "", 200));
        Assert.True(tracker.Starting(4, true));
        Assert.Equal(NavigationOutcome.Failed, tracker.Complete(4, false, "ConnectionAborted", 200));
        Assert.Equal(NavigationOutcome.Interrupted, tracker.Complete(4, false, "OperationCanceled", 0));
    }
}
