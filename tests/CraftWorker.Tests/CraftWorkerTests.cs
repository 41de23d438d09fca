using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elvivia.Craft;
using Xunit;

public class CraftWorkerTests : IDisposable
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "elvivia-craft-" + Guid.NewGuid().ToString("N"));
    public CraftWorkerTests() { Directory.CreateDirectory(folder); }
    public void Dispose() { Directory.Delete(folder, true); }
    string Out => Path.Combine(folder, "status.ini");

    static Dictionary<string, string> Status(string path) => File.ReadAllLines(path).Where(l => l.Contains("="))
        .GroupBy(l => l.Substring(0, l.IndexOf('='))).ToDictionary(g => g.Key, g => g.First().Substring(g.First().IndexOf('=') + 1));

    [Fact]
    public void StatsListExplicitTexts()
    {
        Assert.Equal(0, Program.Run(new[] { "--stats", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "trade-stats-zh.json"), "--out", Out }));
        var lines = File.ReadAllLines(Out);
        Assert.Contains("+# 最大生命", lines);
        Assert.Contains("獲得 #% 物理傷害的額外火焰傷害 / 獲得 #% 物理傷害的額外冰冷傷害", lines);
        Assert.DoesNotContain("+# 最大生命總和", lines);
        Assert.Equal(lines.Length, lines.Distinct().Count());
        string none = Path.Combine(folder, "none.json");
        File.WriteAllText(none, "{\"result\":[{\"id\":\"implicit\",\"entries\":[{\"id\":\"implicit.x\",\"text\":\"+# to Life\"}]}]}");
        Assert.Equal(1, Program.Run(new[] { "--stats", none, "--out", Out }));
    }

    [Fact]
    public void SelfTestPasses()
    {
        Assert.Equal(0, Program.Run(new[] { "--selftest", "1", "--out", Out }));
        Assert.Matches(@"^PASS (\d+)/\1", File.ReadAllText(Out));
    }

    [Fact]
    public void GameModesStopAtTheGameLookup()
    {
        foreach (var mode in new[] { new[] { "--list", "1" }, new[] { "--diag", "1" }, new[] { "--stashall", "2", "--stop", Path.Combine(folder, "stop") },
            new[] { "--plan", Path.Combine(folder, "plan.txt"), "--stop", Path.Combine(folder, "stop") } })
        foreach (var source in new[] { new string[0], new[] { "--currency-source", "backpack" } })
        {
            // Engine.StashAll and Engine.AutoDiag pass no currency source: the default one is used.
            Assert.Equal(1, Program.Run(mode.Concat(source).Concat(new[] { "--pid", "4321", "--started", "638000000000000000", "--out", Out }).ToArray()));
            Assert.Equal("error", Status(Out)["State"]);
            Assert.Equal("選定的 POE 已關閉或程序身分已變更。", Status(Out)["Message"]);
        }
        Assert.Equal(1, Program.Run(new[] { "--list", "1", "--pid", "4321", "--started", "638000000000000000", "--out", Out, "--currency-source" }));
        Assert.Equal("缺少通貨來源。", Status(Out)["Message"]);
        Assert.Equal(2, Program.Run(new[] { "--list", "1", "--pid", "4321" }));
        Assert.Equal(2, Program.Run(new[] { "--list", "1", "--out", "status.ini" }));
    }

    Plan Load(string text) { string path = Path.Combine(folder, "plan.txt"); File.WriteAllText(path, text, new UTF8Encoding(false)); return Plan.Load(path); }

    [Fact]
    public void PlansLoadWithTheirLimits()
    {
        var plan = Load("\uFEFFTargets=1,2;3;5,0\nMaxOrbs=9000\nMinQuant=-3\nNeedPrefix=7\nMode=odd\nRule1=S|+# 最大生命|50||\nBad1=S|怪物反射 #% 元素傷害|||\nRule2=\n");
        Assert.Equal(new[] { (1, 2), (5, 0) }, plan.Targets);
        Assert.Equal((5000, 0, 3, "magic"), (plan.MaxOrbs, plan.MinQuant, plan.NeedPrefix, plan.Mode));
        Assert.Single(plan.Rules);
        Assert.Single(plan.Bad);
        Assert.Equal((4, 1), Load("GridX=4\nGridY=1\nRule1=Life >= 80 T<=2\n").Targets.Single());
        Assert.Equal("請至少選擇一件要洗的物品。", Assert.Throws<InvalidDataException>(() => Load("Rule1=S|x|||\n")).Message);
        Assert.Equal("請至少設定一條目標詞綴。", Assert.Throws<InvalidDataException>(() => Load("Targets=0,0\nMode=rare\n")).Message);
        Assert.Equal(60, Load("Targets=0,0\nMode=map\nMinQuant=60\n").MinQuant);
        Assert.Equal("請選擇要用的精髓。", Assert.Throws<InvalidDataException>(() => Load("Targets=0,0\nMode=essence\nEssence=Bad-Name\nRule1=S|x|||\n")).Message);
        Assert.Throws<FormatException>(() => Load("Targets=0,0\nMaxOrbs=many\nRule1=S|x|||\n"));
    }

    static ModText Mod(string text, string kind = "prefix", int tier = 3) => new ModText("Id" + text.GetHashCode(), kind, tier, "名", text);

    [Fact]
    public void RulesParseAndMatch()
    {
        var plain = CraftRule.Parse("最大生命 >= 80 T<=2");
        Assert.Equal(("最大生命", (double?)80, (int?)2), (plain.Keyword, plain.Min, plain.MaxTier));
        Assert.True(plain.Matches(Mod("+85 最大生命", tier: 1)));
        Assert.False(plain.Matches(Mod("+85 最大生命", tier: 3)));
        Assert.False(plain.Matches(Mod("+70 最大生命", tier: 1)));
        var range = CraftRule.Parse("S|+# 最大生命|50|90|0|R");
        Assert.True(range.Required && range.MaxTier == null);
        Assert.True(range.Matches(Mod("+90 最大生命")));
        Assert.False(range.Matches(Mod("+91 最大生命")));
        Assert.True(CraftRule.Parse("S|增加 #% 攻擊速度 (部分)|||").Matches(Mod("增加 12% 攻擊速度")));
        Assert.Null(CraftRule.Parse("S||1|2|3"));
        Assert.Null(CraftRule.Parse("S|x|1"));
        Assert.Null(CraftRule.Parse("   "));
    }

    [Fact]
    public void AdvancedCopyBlocks()
    {
        var blocks = AdvancedCopy.Parse("物品種類: 戒指\r\n--------\r\n{ 前綴屬性 \"健壯的\"（階層：2）}\r\n+85(80-89) 最大生命\r\n(生命)\r\n{ 後綴屬性 \"冰冷之\" (Tier: 4) }\r\n+30(24-35)% 冰冷抗性\r\n--------\r\n{ 隱性屬性 \"無\" }\r\n附加");
        Assert.Equal(new[] { ("prefix", 2, "健壯的", "+85 最大生命"), ("suffix", 4, "冰冷之", "+30% 冰冷抗性"), ("other", 0, "無", "附加") },
            blocks.Select(b => (b.Kind, b.Tier, b.Name, b.Text)));
        Assert.Empty(AdvancedCopy.Parse("+85 最大生命\n"));
    }

    static CraftItem Item(int x, int y, string metadata, int? quantity, int width = 1, int rarity = 0, params ModText[] mods) =>
        new CraftItem(x, y, width, 1, metadata, rarity, quantity, 100 + x, 200 + y, mods.ToList());

    [Fact]
    public void CurrencyStacksAndHoldPolicy()
    {
        var backpack = new List<CraftItem> {
            Item(3, 0, "Metadata/Items/Currency/CurrencyRerollRare", 10), Item(0, 1, "Metadata/Items/Currency/CurrencyRerollRare", 5),
            Item(1, 0, "Metadata/Items/Currency/CurrencyEssenceGreed4", 2), Item(2, 0, "Metadata/Items/Currency/CurrencyDuplicate", 1),
            Item(4, 0, "Metadata/Items/Currency/CurrencyRerollMagic", 3, width: 2), Item(12, 0, "Metadata/Items/Currency/CurrencyRerollMagic", 3),
            Item(5, 0, "Metadata/Items/Armours/Ring", null) };
        var stacks = CraftCurrencyStock.Read(CurrencySource.Backpack, () => throw new InvalidOperationException(), () => backpack);
        Assert.Equal(new[] { "CurrencyEssenceGreed4", "CurrencyRerollRare", "CurrencyRerollRare" }, stacks.Select(s => s.Metadata));
        Assert.Equal(new Dictionary<string, int> { ["CurrencyEssenceGreed4"] = 2, ["CurrencyRerollRare"] = 15 }, CraftCurrencyStock.Totals(stacks));
        Assert.Empty(CraftCurrencyStock.Read(CurrencySource.Backpack, () => null, () => null));
        Assert.Single(CraftCurrencyStock.Read(CurrencySource.Stash, () => new List<CraftCurrency> { new("CurrencyRerollRare", 3, 5, 5), new("CurrencyRerollRare", 0, 5, 5) }, () => null));
        Assert.Throws<InvalidDataException>(() => CraftCurrencyStock.ParseSource("inventory"));

        Assert.True(CraftHoldPolicy.CanReuse("CurrencyRerollRare", "CurrencyRerollRare", 2));
        Assert.False(CraftHoldPolicy.CanReuse("CurrencyRerollRare", "CurrencyRerollRare", 0));
        Assert.False(CraftHoldPolicy.PreserveCopy(true, true, false, 2));
        var steps = new List<string>();
        CraftHoldPolicy.PickThenHold(true, () => steps.Add("pick"), () => true, () => steps.Add("shift"));
        Assert.Equal(new[] { "pick", "shift" }, steps);
        Assert.Throws<InvalidOperationException>(() => CraftHoldPolicy.PickThenHold(true, () => { }, () => false, () => steps.Add("never")));
        Assert.Equal(2, steps.Count);
    }

    [Fact]
    public void RunnerStopsForTheRightReason()
    {
        var plan = Load("Targets=0,0\nMode=rare\nMaxOrbs=3\nNeed=1\nRule1=S|+# 最大生命|80||\nRule2=S|+#% 冰冷抗性|||\nBad1=S|無法回復生命|||\n");
        var rolling = Item(0, 0, "Metadata/Items/Rings/Ring1", null, rarity: 2, mods: Mod("+60 最大生命"));
        var met = rolling with { Mods = new List<ModText> { Mod("+85 最大生命"), Mod("+30% 冰冷抗性", "suffix") } };
        var bad = met with { Mods = met.Mods.Append(Mod("你無法回復生命", "suffix")).ToList() };
        Assert.Null(Runner.Decide(plan, rolling, 2, false, true));
        Assert.Equal("max", Runner.Decide(plan, rolling, 3, false, true));
        Assert.Equal("met", Runner.Decide(plan, met, 3, false, true));
        Assert.Null(Runner.Decide(plan, bad, 1, false, true));
        Assert.Equal("stop", Runner.Decide(plan, met, 0, true, false));
        Assert.Equal("parent", Runner.Decide(plan, met, 0, false, false));
        Assert.False(Runner.Goal(plan, met with { Rarity = 1 }));
        Assert.Equal("CurrencyRerollRare", Runner.NextCurrency(plan, rolling));
        Assert.Equal("CurrencyUpgradeToRare", Runner.NextCurrency(plan, rolling with { Rarity = 0 }));

        var required = Load("Targets=0,0\nMode=magic\nNeed=1\nNeedSuffix=1\nRule1=S|+# 最大生命||||R\nRule2=S|+#% 冰冷抗性|||\n");
        var magic = met with { Rarity = 1 };
        Assert.True(Runner.Goal(required, magic));
        Assert.False(Runner.Goal(required, magic with { Mods = new List<ModText> { Mod("+30% 冰冷抗性", "suffix") } }));
        Assert.False(Runner.Goal(required, magic with { Mods = new List<ModText> { Mod("+85 最大生命") } }));
        Assert.Equal("CurrencyAddModToMagic", Runner.NextCurrency(required, magic with { Mods = new List<ModText> { Mod("+85 最大生命") } }));
        Assert.Equal("CurrencyRerollMagic", Runner.NextCurrency(required, magic));

        var map = Load("Targets=0,0\nMode=map\nMinQuant=60\nBad1=S|怪物反射 #% 元素傷害|||\n");
        var rolled = Item(0, 0, "Metadata/Items/Maps/MapWorldsStrand", null, rarity: 2, mods: new[] { Mod("增加 35% 物品數量 / 增加 20% 物品稀有度"), Mod("增加 30% 物品數量", "suffix") });
        Assert.Equal(65, Runner.MapQuantity(rolled));
        Assert.True(Runner.Goal(map, rolled));
        Assert.False(Runner.Goal(map, rolled with { Rarity = 1 }));
        Assert.False(Runner.Goal(map, rolled with { Mods = rolled.Mods.Append(Mod("怪物反射 18% 元素傷害")).ToList() }));
        Assert.Equal("前綴 T3 +85 最大生命；後綴 T3 +30% 冰冷抗性", Runner.Describe(met.Mods, new ModTextCache(Path.Combine(folder, "mods.tsv"))));

        // A multi-line stop message stays one LogN entry of the status section.
        var status = new Status(Out);
        status.Log("無法複製物品詞綴\r\n已停止");
        status.Flush();
        Assert.Equal(3, File.ReadAllLines(Out).Length);
        Assert.EndsWith(" 無法複製物品詞綴  已停止", Status(Out)["Log1"]);
    }

    [Fact]
    public void StashAllKeepsTheRightmostColumns()
    {
        var wide = Item(8, 0, "Metadata/Items/Armours/BodyArmours/BodyStr1", null, width: 2);
        Assert.True(Runner.Stashable(wide, 2));
        Assert.False(Runner.Stashable(wide, 3));
        Assert.False(Runner.Stashable(wide with { GridX = 10 }, 2));
        Assert.True(Runner.Stashable(wide with { GridX = 10 }, 0));
        Assert.False(Runner.Stashable(Item(0, 0, "Metadata/Items/Rings/Ring1", null), 12));
    }
}
