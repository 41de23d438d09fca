extern alias reader;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Elvivia.Core;
using JalbeLio.LocalRuntime;
using Xunit;
using Reader = reader::Elvivia.Ultimatum;

public class UltimatumTests
{
    // Not a multiple of 128, so a double would not hold it.
    const long Started = 638711232001234567;

    /// <summary>
    /// Renders a snapshot with the reader's own protocol and parses it back, the same path the app
    /// takes at run time.
    /// </summary>
    static UltimatumTrade.Snap Rendered()
    {
        var options = new Reader.Options(4321, Started, "/tmp/1.ini", "s_1");
        var inventory = new InventoryUiSnapshot(0x110000, true, true, true, 0x120000, null, false, 0, false, 0, true, 0x140000, false, 0, null, null,
            new InventoryUiProjection(1920, 1080, 1), new[] { new InventoryUiTarget(0x200000, 0x210000, 0x220000, 7, "Metadata/Items/Ultimatum/ItemisedTrial", 1, false, 2, 3, 1, 1, 0,
                new InventoryUiBounds(1400, 700, 52.5f, 52.5f)) }, new string[0]) { CursorState = 0, InteractionBlocked = false };
        var vendor = new VendorUiSnapshot(0x110000, true, true, 0x150000, 0x140000, true, 0, false, new VendorUiProjection(1920, 1080, 1),
            new VendorUiTarget(0x400000, 0x140000, true, "接受", new VendorUiBounds(100, 950, 160, 45)), 0, false, 0, false, true, null, new string[0])
        {
            OfferedItems = new VendorOfferItem[0], OfferItemsComplete = true, RewardItemsComplete = true,
            RewardItems = new[] { new VendorOfferItem(0x310000, 0x320000, "Metadata/Items/Currency/CurrencyDuplicate", 1) { Width = 1, Height = 1, ItemState = 0, Bounds = new VendorUiBounds(100, 100, 52, 52) } }
        };
        var choices = new[] { ("ShieldingMonsters", "巨盾怪物"), ("CantLeaveArea", "受限競技場"), ("UnluckyCrits", "不幸運暴擊") }
            .Select((c, i) => new Reader.EncounterChoice(c.Item1, "Row" + i, c.Item2, "", i == 1, new VendorUiBounds(600 + 200 * i, 400, 180, 60))).ToList();
        var snapshot = new Reader.Snapshot(DateTimeOffset.UtcNow, 0x110000, "HideoutGrand", inventory, vendor, Reader.Hover.Unknown("hover_not_item"))
            { Encounter = new Reader.Encounter(true, choices, new VendorUiBounds(860, 700, 200, 50)) };
        return UltimatumTrade.ParseIni(Reader.Protocol.Render(options, snapshot, "", "", false, 0));
    }

    [Fact]
    public void RenderedSnapshotParsesAsTheTradeAutomationReadsIt()
    {
        var snap = Rendered();
        Assert.Equal("ready", UltimatumTrade.Text(snap, "State", "Status"));
        Assert.True(UltimatumTrade.Answers(snap, 4321, Started, "s_1"));
        // A start time off by only 7 ticks must fail, which is why Started keeps full long
        // precision.
        Assert.False(UltimatumTrade.Answers(snap, 4321, Started - 7, "s_1"));
        UltimatumTrade.RequireVendor(snap);
        // A run starts only with the offer and reward lists empty.
        Assert.Throws<InvalidOperationException>(() => UltimatumTrade.RequireVendor(snap, true));
        var item = UltimatumTrade.Items(snap).Single();
        // Ids are written as decimal longs, and the zero-based column 2, row 3 is shown as the
        // third column and fourth row.
        Assert.Equal((((long)0x220000).ToString(), ((long)0x210000).ToString(), "第 3 欄 4 列", 1400.0, 52.5), (item.Id, item.Widget, item.Slot, item.X, item.W));
        Assert.True(Ultimatum.IsCandidate(item));
        var reward = UltimatumTrade.Items(snap, "Reward").Single();
        Assert.Equal("卡蘭德的魔鏡", reward.TrialReward);
        Assert.Empty(UltimatumTrade.Items(snap, "Offer"));
        // Memory cannot read the trial yet, so the plan asks for the copied text of the item.
        var plan = UltimatumTrade.MemoryPlan(snap, new Dictionary<string, string>(), new List<string>());
        Assert.Equal("memory_unknown", plan.Skipped.Single().Result.Reason);
        // A verified copy of that item's text makes it eligible at its tier.
        var verified = new Dictionary<string, string> { [UltimatumTrade.Identity(UltimatumTrade.Items(snap).Single())] = "物品種類: 其它\n稀有度: 通貨\n最後通牒雕刻\n--------\n需求獻祭: 神聖石 x1\n--------\n70% 更多怪物生命" };
        // Remainders are keyed by tier; 70% more monster life is tier 70.
        Assert.Single(UltimatumTrade.MemoryPlan(snap, verified, new List<string>()).Remainders[70]);
        // A snapshot without the vendor section is refused, and so is a repeated key.
        Assert.Throws<InvalidOperationException>(() => UltimatumTrade.RequireVendor(UltimatumTrade.ParseIni("[Inventory]\r\nOpen=1\r\n")));
        Assert.Throws<InvalidOperationException>(() => UltimatumTrade.ParseIni("[State]\r\nA=1\r\nA=2\r\n"));
    }

    [Fact]
    public void EncounterChoicesFollowTheSavedOrder()
    {
        var choices = UltimatumAuto.Choices(Rendered());
        Assert.Equal(new[] { "ShieldingMonsters", "CantLeaveArea", "UnluckyCrits" }, choices.Select(c => c.Id));
        // CantLeaveArea ranks first by default but is greyed out, so UnluckyCrits is chosen.
        Assert.Equal("UnluckyCrits", Ultimatum.Choose(choices, Ultimatum.CompleteOrder(new string[0])).Id);
        // A saved order puts ShieldingMonsters first; CompleteOrder appends the rest.
        Assert.Equal("ShieldingMonsters", Ultimatum.Choose(choices, Ultimatum.CompleteOrder(new[] { "ShieldingMonsters" })).Id);
        Assert.Empty(UltimatumAuto.Choices(UltimatumTrade.ParseIni("[Encounter]\r\nOpen=0\r\nCount=0\r\n")));
        // The page saves its whole order joined by commas, and SavedOrder completes what it reads.
        var reordered = Enumerable.Reverse(Ultimatum.CompleteOrder(new string[0])).ToList();
        // A full order passes through CompleteOrder unchanged.
        Assert.Equal(reordered, Ultimatum.CompleteOrder(string.Join(",", reordered).Split(',')));
        // The five-for-one page saves the typed keywords as one "|" line.
        var typed = Ultimatum.RewardKeywords("魔血\r\n卡蘭德 | 魔血");
        // Keywords split on newlines and "|", are trimmed, and are deduplicated.
        Assert.Equal(new[] { "魔血", "卡蘭德" }, Ultimatum.RewardKeywords(string.Join("|", typed)));
    }

    [Fact]
    public void OpenEncounterIsAnsweredWithClicks()
    {
        var auto = new UltimatumAuto((Engine)FormatterServices.GetUninitializedObject(typeof(Engine)));
        // As the engine's checks: an ultimatum action under way blocks every send but its own.
        auto.CanUseGame = (hwnd, ultimatumAction) => ultimatumAction || !auto.Acting;
        var clicks = new List<(double, double)>();
        // Every click must happen while Acting is set.
        auto.ClickAt = (hwnd, x, y) => { Assert.True(auto.Acting); clicks.Add((x, y)); return Task.CompletedTask; };
        auto.Act(Rendered(), Ultimatum.CompleteOrder(new string[0])).Wait();
        // UnluckyCrits (third slot) and then the accept button, each at its centre.
        Assert.Equal(new[] { (1090.0, 430.0), (960.0, 725.0) }, clicks);
        Assert.False(auto.Acting);
        auto.Act(Rendered(), Ultimatum.CompleteOrder(new string[0])).Wait();
        // Acting on the same snapshot again adds no clicks.
        Assert.Equal(2, clicks.Count);
    }

    [Fact]
    public void ReaderSessionIsRenewedBeforeItsLimit()
    {
        var auto = new UltimatumAuto((Engine)FormatterServices.GetUninitializedObject(typeof(Engine)));
        string dir = Path.Combine(Path.GetTempPath(), "elvivia-ult-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        void Set(string name, object value) => typeof(UltimatumAuto).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(auto, value);
        var read = typeof(UltimatumAuto).GetMethod("ReadSnapshot", BindingFlags.Instance | BindingFlags.NonPublic);
        // The test process stands in as a live worker, with the request counter one below 10000.
        Set("dir", dir); Set("worker", Process.GetCurrentProcess()); Set("number", 9999);
        Assert.Null(((Task<UltimatumTrade.Snap>)read.Invoke(auto, null)).Result);
        // The counter is bumped before it is written; no reply arrives, so the read gives null.
        Assert.Equal("10000", File.ReadAllText(Path.Combine(dir, "request.txt")));
        // The next request would pass the reader's limit: that session is stopped instead.
        Assert.Null(((Task<UltimatumTrade.Snap>)read.Invoke(auto, null)).Result);
        Assert.True(File.Exists(Path.Combine(dir, "stop.flag")));
        // The stopped session's last request is left as it was.
        Assert.Equal("10000", File.ReadAllText(Path.Combine(dir, "request.txt")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void InscribedUltimatumsClassifyAndGroup()
    {
        string Text(int life, string reward = "神聖石") => "物品種類: 其它\n稀有度: 通貨\n最後通牒雕刻\n--------\n需求獻祭: " + reward + " x1\n--------\n" + life + "% 更多怪物生命";
        Assert.Equal(("eligible", 30), (Ultimatum.Classify(Text(30), new List<string>()).Reason, Ultimatum.Classify(Text(30), new List<string>()).Tier));
        Assert.Equal("protected", Ultimatum.Classify(Text(30, "魔血"), new List<string> { "魔血" }).Reason);
        // 45% is not a known tier, and full-width digits are not parsed.
        Assert.Equal("unknown_tier", Ultimatum.Classify(Text(45), new List<string>()).Reason);
        Assert.Equal("unknown_tier", Ultimatum.Classify(Text(30).Replace("30%", "３０%"), new List<string>()).Reason);
        // Read from memory, the tier comes from the reward map; a reward it lacks gives no text.
        UltItem Read(string rewardId) => new UltItem { TrialKnown = true, TrialSacrifice = "神聖石", TrialSacrificeCount = "1", TrialReward = "獎勵", TrialRewardId = rewardId };
        Assert.Equal(70, Ultimatum.Classify(Ultimatum.MemoryText(Read("Unique2")), new List<string>()).Tier);
        Assert.Equal("", Ultimatum.MemoryText(Read("NoSuchReward")));
        Assert.Equal("not_ultimatum", Ultimatum.Classify("稀有度: 通貨\n混沌石\n--------\n堆疊數量: 1/10", new List<string>()).Reason);
        var items = Enumerable.Range(0, 7).Select(i => new UltItem { Id = (70000 + i).ToString(), X = i * 50, Y = 10, Text = Text(120) }).ToList();
        // Id 70000 now appears twice, and both copies are skipped; the six left form one group
        // with one left over.
        items.Add(new UltItem { Id = "70000", X = 900, Y = 10, Text = Text(120) });
        var plan = Ultimatum.Plan(items, new List<string>());
        Assert.Single(plan.Groups);
        Assert.Equal(120, plan.Groups[0].Tier);
        Assert.Equal(2, plan.Skipped.Count(s => s.Result.Reason == "duplicate"));
        Assert.Equal(1, plan.Remaining);
    }
}
